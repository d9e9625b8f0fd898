namespace GarbeNia
{
    /// <summary>
    /// How a temporary table name is made: a plain Guid name (zero), a Guid name starting with #
    /// (a SQL Server tempdb table), or a short sequence name that fits Oracle's 30 characters.
    /// </summary>
    internal enum TemporaryTableNameGenerationType
    {
        Default,
        HashGuid,
        Sequence
    }
}
