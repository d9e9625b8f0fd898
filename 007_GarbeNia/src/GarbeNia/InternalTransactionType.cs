namespace GarbeNia
{
    /// <summary>
    /// The transaction a bulk operation opens itself: none (zero), one around the whole operation,
    /// one per batch, or one per thread of a parallel operation.
    /// </summary>
    public enum InternalTransactionType
    {
        None,
        ByOperation,
        ByBatch,
        ByThread
    }
}
