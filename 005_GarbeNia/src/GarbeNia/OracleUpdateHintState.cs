namespace GarbeNia
{
    /// <summary>
    /// Holds a value given to BulkOperationOptions.OracleUpdateTableHintSql until the queued callback copies it onto
    /// the operation.
    /// </summary>
    internal class OracleUpdateHintState
    {
        internal string OracleUpdateTableHintSql2;

        internal void ApplyOracleUpdateTableHintSql(BulkOperation bulkOperation)
        {
            bulkOperation.OracleUpdateTableHintSql = OracleUpdateTableHintSql2;
        }
    }
}
