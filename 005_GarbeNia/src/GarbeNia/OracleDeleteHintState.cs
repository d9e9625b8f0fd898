namespace GarbeNia
{
    /// <summary>
    /// Holds a value given to BulkOperationOptions.OracleDeleteTableHintSql until the queued callback copies it onto
    /// the operation.
    /// </summary>
    internal class OracleDeleteHintState
    {
        internal string OracleDeleteTableHintSql2;

        internal void ApplyOracleDeleteTableHintSql(BulkOperation bulkOperation)
        {
            bulkOperation.OracleDeleteTableHintSql = OracleDeleteTableHintSql2;
        }
    }
}
