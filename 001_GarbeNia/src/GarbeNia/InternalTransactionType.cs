namespace GarbeNia
{
    public enum InternalTransactionType
    {
        None,
        ByOperation,
        ByBatch,
        ByThread,
    }
}
