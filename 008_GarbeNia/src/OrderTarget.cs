/// <summary>
/// Two-state switch whose default value, zero, is Off.
/// </summary>
internal enum OrderTarget {
    Off,
    On,
}
