namespace GarbeNia
{
    /// <summary>
    /// How the name of a temporary table is made.
    /// </summary>
    public enum TemporaryTableNameGenerationType
    {
        Default,
        Guid,
        Sequence,
        HashGuid,
        GlobalTemporary,
    }
}
