namespace GarbeNia
{
    /// <summary>
    /// Holds a value given to BulkOperationOptions.OracleMergeUpdateTableHintSql until the queued callback copies it onto
    /// the operation.
    /// </summary>
    internal class OracleMergeUpdateHintState
    {
        internal string OracleMergeUpdateTableHintSql2;

        internal void ApplyOracleMergeUpdateTableHintSql(BulkOperation bulkOperation)
        {
            bulkOperation.OracleMergeUpdateTableHintSql = OracleMergeUpdateTableHintSql2;
        }
    }
}
