/*
 * Decides once per destination table whether MySqlConnector's bulk copy can be used, stores that
 * answer on Table.IsEnabled, and then hands the operation to a BulkOperationPlanner, which builds
 * the list of contexts. The check passes only when three things hold in turn: the connection has a
 * true AllowLoadLocalInfile property, its assembly contains MySqlConnector.MySqlBulkCopy, and the
 * server reports local_infile as ON.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using GarbeNia;

internal class LocalInfileChecker
{
    public List<BulkOperationContext> Execute(BulkOperation bulkOperation)
    {
        var result = default(bool);
        // This block runs only while the flag is still null, so later calls for the same table
        // reuse the stored answer and do not query the server again.
        if (bulkOperation.Context.Table.IsEnabled != null == false)
        {
            if (bulkOperation.Connection != null)
            {
                var allowLoadLocalInfileInfo = bulkOperation.Connection.GetType().GetProperty("AllowLoadLocalInfile", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                // Reflection means this code needs no compile-time reference to the driver; if the
                // property is missing, the result is false.
                if (allowLoadLocalInfileInfo != null && (bool)allowLoadLocalInfileInfo.GetValue(bulkOperation.Connection, null))
                {
                    result = bulkOperation.Connection.GetType().Assembly.GetType("MySqlConnector.MySqlBulkCopy") != null;
                }
                else
                {
                    result = false;
                }
                if (result)
                {
                    result = false;
                    // Any exception from creating or running the query is swallowed and leaves
                    // result false instead of ending the operation.
                    try
                    {
                        var command = bulkOperation.Connection.CreateCommand();
                        command.CommandText = "SHOW VARIABLES LIKE 'local_infile';";
                        using (var reader = command.ExecuteReader())
                        {
                            if (reader.Read())
                            {
                                // Only the first row is read, and "on" or "On" also pass; if no
                                // row comes back, the result stays false.
                                result = string.Equals(reader.GetString(reader.GetOrdinal("Value")), "ON", StringComparison.OrdinalIgnoreCase);
                            }
                        }
                    }
                    catch { }
                }
            }
            // A null connection also stores false here, so it is cached the same way as a real
            // check.
            bulkOperation.Context.Table.IsEnabled = result;
        }
        // The cached flag is passed unchanged as BulkCopyDisabled, and parallel execution is
        // always turned off for these plans.
        var bulkOperationHelper = new BulkOperationPlanner()
        {
            operation = bulkOperation,
            BulkCopyDisabled = bulkOperation.Context.Table.IsEnabled.Value,
            ParallelDisabled = true,
            SkipResolutionCheck = false,
        };
        return bulkOperationHelper.Execute();
    }
}
