using System;

namespace GarbeNia
{
    /// <summary>
    /// Holds a value given to BulkOperationOptions.PostgreSqlBinaryImportTimeout until the queued callback copies it onto
    /// the operation.
    /// </summary>
    internal class PostgreSqlBinaryImportTimeoutBinder
    {
        internal TimeSpan PostgreSqlBinaryImportTimeout2;

        internal void ApplyPostgreSqlBinaryImportTimeout(BulkOperation bulkOperation)
        {
            bulkOperation.PostgreSqlBinaryImportTimeout = PostgreSqlBinaryImportTimeout2;
        }
    }
}
