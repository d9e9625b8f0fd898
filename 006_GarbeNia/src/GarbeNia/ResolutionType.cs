/*
 * Names resolution strategies; Smart, declared first, is 0 and therefore the default.
 */
namespace GarbeNia
{
    public enum ResolutionType
    {
        Smart,
        TemporaryTable,
        WorkingTable
    }
}
