namespace GarbeNia
{
    /// <summary>
    /// Holds a value given to BulkOperationOptions.UseOracleGlobalSequenceIndexTable until the queued callback copies it onto
    /// the operation.
    /// </summary>
    internal class OracleSequenceState
    {
        internal bool UseOracleGlobalSequenceIndexTable2;

        internal void ApplyUseOracleGlobalSequenceIndexTable(BulkOperation bulkOperation)
        {
            bulkOperation.UseOracleGlobalSequenceIndexTable = UseOracleGlobalSequenceIndexTable2;
        }
    }
}
