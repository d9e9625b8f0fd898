/*
 * Names ways to generate temporary table names; Guid is 0, the default.
 */
namespace GarbeNia
{
    public enum TemporaryTableNameGenerationType
    {
        Guid,
        Sequence,
        HashGuid
    }
}
