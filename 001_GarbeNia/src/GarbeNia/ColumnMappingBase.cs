namespace GarbeNia
{
    /// <summary>A column mapping wrapper that hands on the mapping it holds.</summary>
    internal interface ColumnMappingBase
    {
        object InternalAdvanced { get; }
    }
}
