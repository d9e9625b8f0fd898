namespace GarbeNia
{
    /// <summary>
    /// Holds a value given to BulkOperationOptions.OracleMergeInsertTableHintSql until the queued callback copies it onto
    /// the operation.
    /// </summary>
    internal class OracleMergeInsertHintState
    {
        internal string OracleMergeInsertTableHintSql2;

        internal void ApplyOracleMergeInsertTableHintSql(BulkOperation bulkOperation)
        {
            bulkOperation.OracleMergeInsertTableHintSql = OracleMergeInsertTableHintSql2;
        }
    }
}
