/*
 * Two audit modes, one starting from all included, one from none.
 */
namespace GarbeNia
{
    public enum AuditModeType
    {
        IncludeAll,
        ExcludeAll,
    }
}
