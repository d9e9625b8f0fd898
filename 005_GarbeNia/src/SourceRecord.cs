/// <summary>
/// Exposes one read-only object, InternalAdvanced, taken from a source record.
/// </summary>
internal interface SourceRecord
{
    object InternalAdvanced { get; }
}
