namespace GarbeNia
{
    /// <summary>
    /// How a bulk operation reaches its rows. Smart (zero) lets the operation choose; WorkingTable
    /// runs the statement directly on the source rows without a temporary table.
    /// </summary>
    public enum ResolutionType
    {
        Smart,
        WorkingTable
    }
}
