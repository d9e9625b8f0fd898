/*
 * Adds no members to BulkExecutor2; ProviderRegistry assigns it as ColumnReader.
 */
using System.Data.SqlClient;

internal class ProviderCacheEntryFactory : BulkExecutor2
{
}
