namespace GarbeNia
{
    /// <summary>
    /// Values that represent InternalTransactionType.
    /// </summary>
    public enum InternalTransactionType
    {
        /// <summary>
        /// None is 0, so this is the default value of an uninitialized field.
        /// </summary>
        None,
        ByOperation,
        ByBatch,
        ByThread,
    }
}
