/// <summary>
/// Two-state switch; Off is zero and so is the default value.
/// </summary>
internal enum ToggleState
{
    Off,
    On,
}
