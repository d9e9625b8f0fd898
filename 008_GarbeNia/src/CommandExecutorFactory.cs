/*
 * Adds no members to StandardBulkRunner; CommandExecutorProvider uses it as bulkRunner.
 */
using System.Data.SqlClient;
using GarbeNia;

internal class CommandExecutorFactory : StandardBulkRunner
{
}
