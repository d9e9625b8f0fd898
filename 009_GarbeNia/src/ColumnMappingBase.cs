/// <summary>
/// Exposes one untyped InternalAdvanced object for a column mapping and has no other members.
/// </summary>
internal interface ColumnMappingBase
{
    object InternalAdvanced { get; }
}
