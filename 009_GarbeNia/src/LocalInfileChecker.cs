/*
 * Decides once per target table whether MySQL LOAD DATA LOCAL INFILE can be used, caches that flag
 * on the table, and then builds the bulk batches from it. The flag is true only when three checks
 * pass in turn: the connection's AllowLoadLocalInfile property is true, the connection's assembly
 * contains MySqlConnector.MySqlBulkCopy, and the server reports local_infile as ON.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Reflection;
using GarbeNia;

internal class LocalInfileChecker
{
    public List<BulkBatch> Execute(BulkOperation bulkOperation)
    {
        var isLoadLocalInfileAvailable = false;

        // A null flag means the check has not run yet; once the flag is set, later calls skip all
        // detection and reuse it.
        if (bulkOperation.Context.TargetTable.IsLoadLocalInfileAvailable == null)
        {

            if (bulkOperation.Connection != null)
            {
                // Reflection finds the property whether it is public or not, so a connection type
                // without this property leaves the flag false.
                var allowLoadLocalInfileProperty = bulkOperation.Connection.GetType()
                    .GetProperty("AllowLoadLocalInfile", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (allowLoadLocalInfileProperty != null)
                {
                    if ((bool) allowLoadLocalInfileProperty.GetValue(bulkOperation.Connection, null))
                    {
                        isLoadLocalInfileAvailable = bulkOperation.Connection.GetType().Assembly
                            .GetType("MySqlConnector.MySqlBulkCopy") != null;
                    }
                }

                if (isLoadLocalInfileAvailable)
                {
                    // Reset so that only a successful server check turns it back on; a failed
                    // query or a missing row leaves it false.
                    isLoadLocalInfileAvailable = false;
                    try
                    {
                        var command = bulkOperation.Connection.CreateCommand();
                        command.CommandText = "SHOW VARIABLES LIKE 'local_infile';";
                        using (var reader = command.ExecuteReader())
                        {
                            if (reader.Read())
                            {
                                isLoadLocalInfileAvailable =
                                    string.Equals(reader.GetString(reader.GetOrdinal("Value")), "ON", StringComparison.OrdinalIgnoreCase);
                            }
                        }
                    }
                    catch
                    {
                    }
                }
            }



            // The flag is cached even when Connection is null, so that case is stored as false.
            bulkOperation.Context.TargetTable.IsLoadLocalInfileAvailable = isLoadLocalInfileAvailable;
        }


        return new BulkActionBuilder
        {
            Operation = bulkOperation,
            IsBulkCopyDisabled = bulkOperation.Context.TargetTable.IsLoadLocalInfileAvailable.Value,
            ParallelEnabled = true,
            UseResolutionCheck = false,
        }.Execute();
    }
}
