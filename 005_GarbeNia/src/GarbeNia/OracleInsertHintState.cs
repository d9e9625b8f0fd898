namespace GarbeNia
{
    /// <summary>
    /// Holds a value given to BulkOperationOptions.OracleInsertTableHintSql until the queued callback copies it onto
    /// the operation.
    /// </summary>
    internal class OracleInsertHintState
    {
        internal string OracleInsertTableHintSql2;

        internal void ApplyOracleInsertTableHintSql(BulkOperation bulkOperation)
        {
            bulkOperation.OracleInsertTableHintSql = OracleInsertTableHintSql2;
        }
    }
}
