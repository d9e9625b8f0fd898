namespace GarbeNia
{
    /// <summary>
    /// How a bulk operation stages its rows: straight into the destination, or through a working table.
    /// </summary>
    public enum ResolutionType
    {
        None,
        WorkingTable,
    }
}
