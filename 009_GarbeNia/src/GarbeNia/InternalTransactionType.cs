namespace GarbeNia
{
    /// <summary>
    /// The scope of the transaction a bulk operation opens itself.
    /// </summary>
    public enum InternalTransactionType
    {
        None,
        ByOperation,
        ByBatch,
        ByThread,
    }
}
