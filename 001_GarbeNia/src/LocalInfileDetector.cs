/*
 * Decides once per context whether the local-infile path is usable and caches the answer in
 * Context.IsInfileEnable. It then passes that answer to BatchActionPlanner, which builds the batch
 * list with parallel execution turned off.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Reflection;
using GarbeNia;
using Z.EntityFramework.Extensions;

internal class LocalInfileDetector
{
    public List<BulkBatch> Execute(BulkOperation bulkOperation)
    {
        bool isInfileEnable = false;
        // Detection runs only while the cached value is null; a stored true or false skips it.
        if (bulkOperation.Context.IsInfileEnable == null)
        {
            if (bulkOperation.Connection != null)
            {
                PropertyInfo propertyInfo = bulkOperation.Connection.GetType().GetProperty("AllowLoadLocalInfile", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

                // The connection's AllowLoadLocalInfile property is read by reflection, so a
                // connection type without it leaves the flag false.
                if (propertyInfo != null && (bool)propertyInfo.GetValue(bulkOperation.Connection, null))
                    isInfileEnable = bulkOperation.Connection.GetType().Assembly.GetType("MySqlConnector.MySqlBulkCopy") != null;

                if (isInfileEnable)
                {
                    // The flag is reset so that client support alone is not enough; the server
                    // must also report ON.
                    isInfileEnable = false;

                    // Any failure while running the query leaves the flag false instead of
                    // propagating.
                    try
                    {
                        var cmd = bulkOperation.Connection.CreateCommand();

                        cmd.CommandText = "SHOW VARIABLES LIKE 'local_infile';";

                        using (var rdr = cmd.ExecuteReader())
                        {
                            if (rdr.Read())
                            {
                                isInfileEnable = string.Equals(rdr.GetString(rdr.GetOrdinal("Value")), "ON", StringComparison.OrdinalIgnoreCase);
                            }
                        }
                    }
                    catch
                    { }
                }
            }
            // The result is cached even when it is false or Connection is null, so later calls on
            // this context never check again.
            bulkOperation.Context.IsInfileEnable = isInfileEnable;
        }

        List<BulkBatch> list = new BatchActionPlanner()
        {
            Operation = bulkOperation,
            DisableDirectCopy = bulkOperation.Context.IsInfileEnable.Value,
            DisableParallel = true,
            SkipTemporaryTable = false
        }.Execute();
        return list;
    }
}
