/*
 * Decides whether local infile loading can be used for the destination table, caches that answer
 * on the table, and then builds the batch plan from it. The check runs only while no answer is
 * cached. The connection must expose AllowLoadLocalInfile as true, its assembly must contain
 * MySqlConnector.MySqlBulkCopy, and the server variable local_infile must read ON.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using GarbeNia;

internal class LocalInfileDetector
{
    public List<OperationContext> Execute(BulkOperation bulkOperation)
    {
        var local_infile_result = false;

        // The answer is stored on DestinationTable.LocalInfile, so the probe runs only while it is
        // unset and later calls reuse it.
        if (!bulkOperation.context.DestinationTable.LocalInfile.HasValue)
        {
            if (bulkOperation.Connection != null)
            {
                PropertyInfo propertyInfo = bulkOperation.Connection.GetType().GetProperty("AllowLoadLocalInfile", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);

                // A connection type that has no such property counts as not allowed.
                bool allowed = propertyInfo != null && (bool)propertyInfo.GetValue(bulkOperation.Connection, null);

                local_infile_result = allowed && bulkOperation.Connection.GetType().Assembly.GetType("MySqlConnector.MySqlBulkCopy") != null;

                if (local_infile_result)
                {
                    // The flag is reset so that an exception or an empty result from the query
                    // below leaves it false.
                    local_infile_result = false;

                    try
                    {
                        // Run: SHOW VARIABLES LIKE 'local_infile';

                        var command = bulkOperation.Connection.CreateCommand();
                        command.CommandText = "SHOW VARIABLES LIKE 'local_infile';";

                        using var reader = command.ExecuteReader();
                        if (reader.Read())
                        {
                            // Value ON -> local_infile_result
                            local_infile_result = string.Equals(reader.GetString(reader.GetOrdinal("Value")), "ON", StringComparison.OrdinalIgnoreCase);
                        }
                    }
                    // If the variable cannot be read, the setting is not used.
                    catch { }
                }
            }

            // A null connection or any failed check stores false here.
            bulkOperation.context.DestinationTable.LocalInfile = local_infile_result;
        }

        // The cached flag is passed as BulkCopyDisabled, and every plan built here has parallel
        // execution and staging turned off.
        return new BatchPlanner
        {
            Operation = bulkOperation,
            BulkCopyDisabled = bulkOperation.context.DestinationTable.LocalInfile.Value,
            ParallelDisabled = true,
            StagingEnabled = false
        }.Execute();
    }
}
