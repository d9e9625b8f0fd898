/*
 * Adds no members to DefaultBulkExecutor; SchemaCacheRegistry assigns it to kbj.
 */
using System.Data.SqlClient;

internal class CacheEntryFactory : DefaultBulkExecutor
{
}
