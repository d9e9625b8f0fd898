namespace GarbeNia
{
    /// <summary>
    /// A typed column mapping seen without its entity type: it hands on the ColumnMapping it
    /// writes to.
    /// </summary>
    public interface ColumnMappingBase
    {
        object InternalAdvanced { get; }
    }
}
