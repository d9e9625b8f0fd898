/*
 * Names the internal transaction scopes; None is 0, the default value.
 */
namespace GarbeNia
{
    public enum InternalTransactionType
    {
        None,
        ByOperation,
        ByBatch,
        ByThread
    }
}
