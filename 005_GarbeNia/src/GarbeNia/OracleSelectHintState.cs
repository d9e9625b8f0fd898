namespace GarbeNia
{
    /// <summary>
    /// Holds a value given to BulkOperationOptions.OracleSelectInsertIfNotExistsTableHintSql until the queued callback copies it onto
    /// the operation.
    /// </summary>
    internal class OracleSelectHintState
    {
        internal string OracleSelectInsertIfNotExistsTableHintSql2;

        internal void ApplyOracleSelectInsertIfNotExistsTableHintSql(BulkOperation bulkOperation)
        {
            bulkOperation.OracleSelectInsertIfNotExistsTableHintSql = OracleSelectInsertIfNotExistsTableHintSql2;
        }
    }
}
