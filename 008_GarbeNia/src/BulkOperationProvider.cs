/*
 * Wires the bulk provider to BulkOperationExecutor for writes and CodeLookup2 for reads.
 */
#pragma warning disable 1591
internal class BulkOperationProvider : SqlServerBulkProvider2 {public BulkOperationProvider() : base() {
        WriteExecutor = new BulkOperationExecutor();
        ReadExecutor = new CodeLookup2();
    }


}

#pragma warning restore 1591
