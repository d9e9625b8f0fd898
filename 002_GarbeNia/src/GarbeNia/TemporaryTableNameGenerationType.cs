namespace GarbeNia
{
    public enum TemporaryTableNameGenerationType
    {
        Default,
        Sequence,
        Guid,
        HashGuid,
        Unique,
    }
}
