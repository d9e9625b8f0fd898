/*
 * Keeps a destination table in step with a bulk source and runs the per-batch INSERT, UPDATE,
 * MERGE and DELETE commands, turning their result sets into audit entries and written-back
 * identity values. For synchronization, SyncBulkOperationGetIndentityColumns must run first: it
 * sets up the key tables on the BulkContext and reads the destination's keys.
 * ProcessSynchronizeAction then reads those tables to pick the destination rows that have no
 * matching source key, and removes or soft-deletes them through a nested BulkOperation. The
 * Set*Parameters overrides hand command building to the shared Pipeline builder. The
 * Apply*OutputMapping overrides run the built command and pass its DataSet on to
 * RecordAuditEntries and WriteBackIndexValues.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Security.Cryptography;
using System.Data.Common;
using System.Data.SqlTypes;
using System.Linq.Expressions;
using System.Transactions;
using System.Threading;
using GarbeNia;

/// <summary>
/// Overrides the BulkExecutor steps for synchronization and for each bulk action, and keeps one
/// BulkCommandBuilder that builds the commands those steps run.
/// </summary>
internal class SqlBulkSynchronizer : BulkExecutor
{
    /// <summary>
    /// Prepares the three tables that ProcessSynchronizeAction compares and stores them on
    /// parameters. SynchronizeSourceTable and SynchronizeIdentityTable are only given columns here,
    /// while SynchronizeDestinationTable is filled from the database.
    /// </summary>
    public override void SyncBulkOperationGetIndentityColumns(BulkContext parameters)
    {
        // Identity columns are handled only when the context has at least one identity mapping;
        // the same test decides the identity table, the extra SELECT columns and the later
        // filtering.
        bool hasInsertIdentity = parameters.BulkOperation.Context.IdentityMappings.Count > 0;

        DataTable table = new DataTable();
        // The source key table gets one column per primary key mapping, named with the formatted
        // destination name, in mapping order.
        parameters.SynchronizeSourceTable = table;
        foreach (ColumnMapping2 column in parameters.BulkOperation.Context.PrimaryKeyMappings)
        {
            table.Columns.Add(column.FormattedDestinationName);
        }

        if (hasInsertIdentity)
        {
            DataTable identityTable = new DataTable();
            foreach (ColumnMapping2 column in parameters.BulkOperation.Context.IdentityMappings)
            {
                // Identity columns are named with SubsetPrefix so they match the aliases in the
                // SELECT below and cannot clash with primary key column names.
                identityTable.Columns.Add(BulkSubsetOperationBase.SubsetPrefix + column.DestinationName);
            }
            parameters.SynchronizeIdentityTable = identityTable;
        }

        // The @(Model...) tokens are plain placeholders replaced by string substitution below, not
        // SQL parameters. The DestinationTable alias lets a filter formula refer to the table by
        // that name.
        string sql = "SELECT DISTINCT @(Model.PrimaryKeys) FROM @(Model.DestinationTable) DestinationTable @(Model.DestinationTableFilterFormula)";
        // With primary keys A and B and one identity mapping C, keys becomes "A, B, C AS "
        // followed by SubsetPrefix and C, using formatted names for the selected columns. Without
        // identity mappings it is just the primary key list.
        string keys = string.Join(", ", parameters.BulkOperation.Context.PrimaryKeyMappings.Select(x => x.FormattedDestinationName)) + (!hasInsertIdentity ? "" : ", " + string.Join(", ", parameters.BulkOperation.Context.IdentityMappings.Select(x => x.FormattedDestinationName + " AS " + BulkSubsetOperationBase.SubsetPrefix + x.DestinationName)));
        // A WHERE clause is added only when a delete filter formula is set, so the whole
        // destination table is read otherwise.
        string filter = string.IsNullOrEmpty(parameters.BulkOperation.SynchronizeDeleteDestinationTableFilterFormula) ? "" : "WHERE " + parameters.BulkOperation.SynchronizeDeleteDestinationTableFilterFormula;

        // Table name and filter formula are inserted into the SQL text as they are, with no
        // quoting or escaping applied here.
        sql = sql.Replace("@(Model.PrimaryKeys)", keys)
              .Replace("@(Model.DestinationTable)", parameters.BulkOperation.Context.DestinationTableName)
              .Replace("@(Model.DestinationTableFilterFormula)", filter);

        var command = parameters.ConnectionScope.Connection.CreateCommand();
        // The query joins the operation's current transaction, so it sees rows already written in
        // that transaction.
        command.Transaction = parameters.Transaction;

        command.CommandText = sql;
        command.CommandTimeout = parameters.BulkOperation.Context.CommandTimeout;

        // The result has the primary key columns first and then the prefixed identity columns,
        // which is the column order ProcessSynchronizeAction expects.
        DataTable dtIdentity = FillDataTable(command, parameters.BulkOperation);
        parameters.SynchronizeDestinationTable = dtIdentity;
    }

    /// <summary>
    /// Finds the destination rows to remove, then deletes them, or updates them with the
    /// soft-delete formula when one is set. It reads the tables that
    /// SyncBulkOperationGetIndentityColumns stored on parameters and fails on a cast if that method
    /// has not run.
    /// </summary>
    public override void ProcessSynchronizeAction(BulkContext parameters)
    {
        // old1 holds the source keys and new1 holds the destination rows. Both are compared by a
        // string key built from their columns.
        DataTable old1 = (DataTable)parameters.SynchronizeSourceTable;
        DataTable new1 = (DataTable)parameters.SynchronizeDestinationTable;

        DataTable old2 = null;
        bool hasInsertIdentity = parameters.BulkOperation.Context.IdentityMappings.Count > 0;
        if (hasInsertIdentity)
        {
            old2 = (DataTable)parameters.SynchronizeIdentityTable;
        }

        // Maps each destination primary key string to its row. Whatever is left after source keys
        // are removed is the set of candidate deletions.
        var commandPKs = new Dictionary<string, DataRow>();

        if (new1.Rows.Count > 0)
        {
            foreach (DataRow row in new1.Rows)
            {
                var values = new List<string>();
                foreach (DataColumn col in new1.Columns)
                {
                    // Prefixed identity columns are skipped so that the key uses only the primary
                    // key columns, in the same order as the source key table.
                    if (!hasInsertIdentity || !parameters.BulkOperation.Context.IdentityMappings.Select(x => BulkSubsetOperationBase.SubsetPrefix + x.DestinationName).Contains(col.ColumnName, StringComparer.OrdinalIgnoreCase))
                    {
                        // DBNull and an empty string both become "", so the two cannot be told
                        // apart in the key.
                        values.Add(row[col] != DBNull.Value ? row[col].ToString() : "");
                    }
                }
                // Rows whose key values are all null or empty are never added, so they are never
                // deleted.
                if (!string.IsNullOrEmpty(string.Join("", values)))
                {
                    // Values are joined with ";zzz;" so that, for example, ("1","23") gives
                    // "1;zzz;23" and ("12","3") gives "12;zzz;3", which stay distinct.
                    // Dictionary.Add throws if two destination rows produce the same key.
                    var key = string.Join(";zzz;", values);
                    commandPKs.Add(key, row);
                }
            }

            // Source keys are only compared when the destination returned rows. A source key with
            // no destination match does nothing, because Remove ignores missing keys.
            foreach (DataRow row in old1.Rows)
            {
                var values = new List<string>();
                foreach (DataColumn col in old1.Columns)
                {
                    values.Add(row[col] != DBNull.Value ? row[col].ToString() : "");
                }
                if (!string.IsNullOrEmpty(string.Join("", values)))
                {
                    var key = string.Join(";zzz;", values);
                    // Removing a source key leaves that destination row in place, since it still
                    // exists in the source.
                    commandPKs.Remove(key);
                }
            }
        }

        // A destination row becomes a candidate for deletion only when its key was not found in
        // the source.
        var rowsToDelete = commandPKs.Select(x => x.Value).ToList();

        // With identity mappings, deletion is further limited to destination rows whose identity
        // values appear in the identity table.
        if (hasInsertIdentity)
        {
            // commandPKs2 groups destination rows by their identity-value key. commandPKs2Keys
            // holds the identity keys read from SynchronizeIdentityTable.
            var commandPKs2 = new Dictionary<string, List<DataRow>>();
            var commandPKs2Keys = new HashSet<string>();

            if (new1.Rows.Count > 0)
            {
                foreach (DataRow row in new1.Rows)
                {
                    var values = new List<string>();
                    foreach (DataColumn col in new1.Columns)
                    {
                        // Only the prefixed identity columns make up this key, in destination
                        // column order. Rows sharing the same identity values are kept together in
                        // one group.
                        if (parameters.BulkOperation.Context.IdentityMappings.Select(x => BulkSubsetOperationBase.SubsetPrefix + x.DestinationName).Contains(col.ColumnName, StringComparer.OrdinalIgnoreCase))
                        {
                            values.Add(row[col] != DBNull.Value ? row[col].ToString() : "");
                        }
                    }
                    List<DataRow> tempRows = null;
                    var key = string.Join(";zzz;", values);
                    if (commandPKs2.TryGetValue(key, out tempRows))
                    {
                        tempRows.Add(row);
                    }
                    else
                    {
                        commandPKs2.Add(key, new List<DataRow> { row });
                    }
                }
            }

            if (old2.Rows.Count > 0)
            {
                foreach (DataRow row in old2.Rows)
                {
                    var values = new List<string>();
                    foreach (DataColumn col in old2.Columns)
                    {
                        values.Add(row[col] != DBNull.Value ? row[col].ToString() : "");
                    }
                    var key = string.Join(";zzz;", values);
                    // A HashSet already ignores duplicate keys, so the Contains test only skips a
                    // redundant Add.
                    if (!commandPKs2Keys.Contains(key))
                    {
                        commandPKs2Keys.Add(key);
                    }
                }
            }

            // Each group whose identity key is absent from the identity table has all its rows
            // taken out of rowsToDelete. Example: destination rows with identity 5 and 7 and an
            // identity table holding only 5 leave just the row with 5 as a deletion candidate.
            foreach (var item in commandPKs2)
            {
                if (!commandPKs2Keys.Contains(item.Key))
                {
                    foreach (var row in item.Value)
                    {
                        rowsToDelete.Remove(row);
                    }
                }
            }
        }

        // A soft-delete formula turns the removal into a bulk update over rowsToDelete. Otherwise
        // the rows are deleted outright.
        if (!string.IsNullOrEmpty(parameters.BulkOperation.SynchronizeSoftDeleteFormula))
        {
            // The nested operation reuses the connection, transaction and batch size, so its
            // changes commit or roll back together with the outer operation.
            var bulk = new GarbeNia.BulkOperation();
            bulk.Transaction = parameters.Transaction;
            bulk.Connection = parameters.ConnectionScope.Connection;
            bulk.BatchSize = parameters.BulkOperation.BatchSize;
            bulk.SynchronizeSoftDeleteFormula = parameters.BulkOperation.SynchronizeSoftDeleteFormula;
            bulk.DataSource = rowsToDelete;
            bulk.InternalOptions.IsBulkUpdateFromSynchronizeSoftDelete = true;
            bulk.DestinationTableName = parameters.BulkOperation.Context.DestinationTableName;
            // Mappings come from the destination columns minus the prefixed identity aliases, so
            // they match only the primary key columns and rows are located by those keys.
            foreach (DataColumn col in new1.Columns)
            {
                if (!hasInsertIdentity || !parameters.BulkOperation.Context.IdentityMappings.Select(x => BulkSubsetOperationBase.SubsetPrefix + x.DestinationName).Contains(col.ColumnName, StringComparer.OrdinalIgnoreCase))
                {
                    bulk.ColumnMappings.Add(col.ColumnName, true);
                }
            }
            bulk.BulkUpdate();
        }
        else
        {
            // This hard-delete branch builds the same nested operation without the soft-delete
            // formula and flag.
            var bulk = new GarbeNia.BulkOperation();
            bulk.Connection = parameters.ConnectionScope.Connection;
            bulk.DataSource = rowsToDelete;
            bulk.DestinationTableName = parameters.BulkOperation.Context.DestinationTableName;
            bulk.Transaction = parameters.Transaction;
            bulk.BatchSize = parameters.BulkOperation.BatchSize;
            foreach (DataColumn col in new1.Columns)
            {
                if (!hasInsertIdentity || !parameters.BulkOperation.Context.IdentityMappings.Select(x => BulkSubsetOperationBase.SubsetPrefix + x.DestinationName).Contains(col.ColumnName, StringComparer.OrdinalIgnoreCase))
                {
                    bulk.ColumnMappings.Add(col.ColumnName, true);
                }
            }
            // When rowsToDelete is empty the nested operation is still called, with an empty data
            // source.
            bulk.BulkDelete();
        }
    }

    public void BeforeBulkOperation(BulkOperation bulkOperation)
    {
    }
    /// <summary>
    /// Waits for the batch delay of the bulk operation.
    /// </summary>
    /// <param name="context"></param>
    /// <param name="bulkOperation"></param>
    public void PauseBetweenBatches(BulkContext context, BulkOperation bulkOperation)
    {
        bool isAsync = false;

        if (!isAsync)
        {
            // Blocks the calling thread for BatchDelayValue; Thread.Sleep takes this value in
            // milliseconds.
            System.Threading.Thread.Sleep(bulkOperation.BatchDelayValue);
        }
    }

    /// <summary>
    /// Reads the DataSet returned by one batch command and updates row counters and audit entries
    /// according to the action name. Row values are read from columns named after each mapping's
    /// destination name, with the suffix "_zzzinserted" for new values and "_zzzdeleted" for old
    /// values.
    /// </summary>
    public void RecordAuditEntries(BulkOperation bulkOperation, DataSet er, string actionTypeName)
    {
        // For INSERT, each result table stands for one inserted row and only its first row is
        // read. The counters go up even when a table is empty.
        if (actionTypeName == "INSERT")
        {
            for (int i = 0; i < er.Tables.Count; i++)
            {
                bulkOperation.AddRowsAffected(BulkOperation.RowCountKind.Total, 1);
                bulkOperation.AddRowsAffected(BulkOperation.RowCountKind.Inserted, 1);

                // An empty result table gives no audit entry, but it has already been counted
                // above.
                DataRow item = er.Tables[i].Rows.Count > 0 ? er.Tables[i].Rows[0] : null;
                if (item != null)
                {
                    var audit = new AuditEntry
                    {
                        TableName = bulkOperation.Context.DestinationTableName,
                        Date = DateTime.Now,
                        Action = AuditActionType.Insert,
                        Values = new List<AuditEntryItem>()
                    };
                    foreach (var col in bulkOperation.Context.AllMappings)
                    {
                        // The indexer throws if the result set has no column with this name for a
                        // mapping.
                        var newValue = item[col.DestinationName + "_zzzinserted"];

                        audit.Values.Add(new AuditEntryItem
                        {
                            ColumnName = col.DestinationName,
                            NewValue = newValue
                        });
                    }

                    // An entry is added to AuditBag only when AuditDisabled is true; otherwise the
                    // entry is built and then dropped.
                    if (bulkOperation.AuditDisabled)
                    {
                        bulkOperation.AuditBag.Add(audit);
                    }
                }
            }
        }
        else if (actionTypeName == "UPDATE")
        {
            // UPDATE results come in pairs: table 2i holds the old values and table 2i+1 the new
            // ones. With 5 tables, 5 / 2 = 2 pairs are read and the last table is ignored.
            for (int i = 0; i < er.Tables.Count / 2; i++)
            {
                bulkOperation.AddRowsAffected(BulkOperation.RowCountKind.Total, 1);
                bulkOperation.AddRowsAffected(BulkOperation.RowCountKind.Updated, 1);
                // An entry is built only when both halves of a pair have a row. The counters are
                // updated either way.
                DataRow itemBefore = er.Tables[i * 2].Rows.Count > 0 ? er.Tables[i * 2].Rows[0] : null;
                DataRow itemAfter = er.Tables[(i * 2) + 1].Rows.Count > 0 ? er.Tables[(i * 2) + 1].Rows[0] : null;
                if (itemBefore != null && itemAfter != null)
                {
                    var audit = new AuditEntry
                    {
                        TableName = bulkOperation.Context.DestinationTableName,
                        Date = DateTime.Now,
                        Action = AuditActionType.Update,
                        Values = new List<AuditEntryItem>()
                    };
                    foreach (var col in bulkOperation.Context.AllMappings)
                    {
                        var newValue = itemAfter[col.DestinationName + "_zzzinserted"];
                        var oldValue = itemBefore[col.DestinationName + "_zzzdeleted"];

                        audit.Values.Add(new AuditEntryItem
                        {
                            ColumnName = col.DestinationName,
                            OldValue = oldValue,
                            NewValue = newValue,
                        });

                    }

                    if (bulkOperation.AuditDisabled)
                    {
                        bulkOperation.AuditBag.Add(audit);
                    }
                }
            }
        }
        else if (actionTypeName == "MERGE")
        {
            // MERGE uses the same before and after table pairs as UPDATE, but counts a row only
            // when the after table has one.
            for (int i = 0; i < er.Tables.Count / 2; i++)
            {
                DataRow itemBefore = er.Tables[i * 2].Rows.Count > 0 ? er.Tables[i * 2].Rows[0] : null;
                DataRow itemAfter = er.Tables[(i * 2) + 1].Rows.Count > 0 ? er.Tables[(i * 2) + 1].Rows[0] : null;
                if (itemAfter != null)
                {
                    // A missing before row means the merge inserted the row; otherwise it updated
                    // an existing one. That choice sets both the counter and which values are
                    // recorded.
                    var actionType = itemBefore == null ? AuditActionType.Insert : AuditActionType.Update;
                    bulkOperation.AddRowsAffected(BulkOperation.RowCountKind.Total, 1);
                    if (actionType == AuditActionType.Update)
                    {
                        bulkOperation.AddRowsAffected(BulkOperation.RowCountKind.Updated, 1);
                    }
                    else
                    {
                        bulkOperation.AddRowsAffected(BulkOperation.RowCountKind.Inserted, 1);
                    }

                    var audit = new AuditEntry
                    {
                        TableName = bulkOperation.Context.DestinationTableName,
                        Date = DateTime.Now,
                        Action = actionType,
                        Values = new List<AuditEntryItem>()
                    };
                    if (actionType == AuditActionType.Insert)
                    {
                        foreach (var col in bulkOperation.Context.AllMappings)
                        {
                            var newValue = itemAfter[col.DestinationName + "_zzzinserted"];

                            audit.Values.Add(new AuditEntryItem
                            {
                                ColumnName = col.DestinationName,

                                NewValue = newValue
                            });
                        }
                    }
                    else
                    {
                        foreach (var col in bulkOperation.Context.AllMappings)
                        {
                            var oldValue = itemBefore[col.DestinationName + "_zzzdeleted"];
                            var newValue = itemAfter[col.DestinationName + "_zzzinserted"];

                            audit.Values.Add(new AuditEntryItem
                            {
                                ColumnName = col.DestinationName,
                                OldValue = oldValue,
                                NewValue = newValue

                            });

                        }
                    }
                    if (bulkOperation.AuditDisabled)
                    {
                        bulkOperation.AuditBag.Add(audit);
                    }
                }
            }
        }
        else if (actionTypeName == "DELETE")
        {
            // For DELETE, each table stands for one deleted row and only the old values are
            // recorded.
            for (int i = 0; i < er.Tables.Count; i++)
            {
                bulkOperation.AddRowsAffected(BulkOperation.RowCountKind.Total, 1);
                bulkOperation.AddRowsAffected(BulkOperation.RowCountKind.Deleted, 1);

                DataRow itemBefore = er.Tables[i].Rows.Count > 0 ? er.Tables[i].Rows[0] : null;
                if (itemBefore != null)
                {
                    var audit = new AuditEntry
                    {
                        TableName = bulkOperation.Context.DestinationTableName,
                        Date = DateTime.Now,
                        Action = AuditActionType.Delete,
                        Values = new List<AuditEntryItem>()
                    };
                    foreach (var col in bulkOperation.Context.AllMappings)
                    {
                        var oldValue = itemBefore[col.DestinationName + "_zzzdeleted"];

                        audit.Values.Add(new AuditEntryItem
                        {
                            ColumnName = col.DestinationName,
                            OldValue = oldValue
                        });
                    }

                    if (bulkOperation.AuditDisabled)
                    {
                        bulkOperation.AuditBag.Add(audit);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Each call returns a new BulkConnectionOpener for the operation; its connection and
    /// transaction are what the synchronizer's commands use.
    /// </summary>
    public override DisposableConnection CreateConnectionScope(BulkContext parameters)
    {
        return new BulkConnectionOpener(parameters.BulkOperation);
    }

    /// <summary>
    /// Runs the command through a data adapter and returns every result set as a separate table.
    /// The audit and write-back steps read these tables by position.
    /// </summary>
    public virtual DataSet ExecuteCommandWithDataSet(DbCommand cmd, GarbeNia.BulkOperation bulkOperation)
    {
        DataSet rt = new DataSet();
        if (bulkOperation.HasActionCallbacks())
        {
            bulkOperation.LogExecutingCommand(cmd);
        }

        // The adapter is disposed in the finally block even when Fill throws. The exception still
        // propagates, and the "executed" log entry is then skipped.
        DbDataAdapter dr = DataAdapterFactory.CreateSqliteAdapter(cmd);
        try
        {
            dr.Fill(rt);
        }
        finally
        {
            if (dr != null)
            {
                dr.Dispose();
            }
        }

        // The logged outcome is the number of result tables, not the number of rows.
        if (bulkOperation.HasActionCallbacks())
        {
            bulkOperation.LogExecutedCommand(cmd, rt.Tables.Count.ToString() + " tables");
        }
        return rt;
    }

    /// <summary>
    /// Like ExecuteCommandWithDataSet, but loads only the first result set into a single table and
    /// logs its row count.
    /// </summary>
    public virtual DataTable FillDataTable(DbCommand cmd, GarbeNia.BulkOperation bulkOperation, int commandTimeout = 0)
    {
        DataTable table = new DataTable();

        if (bulkOperation.HasActionCallbacks())
        {
            bulkOperation.LogExecutingCommand(cmd);
        }

        DbDataAdapter dr = DataAdapterFactory.CreateSqliteAdapter(cmd);
        try
        {
            dr.Fill(table);
        }
        finally
        {
            if (dr != null)
            {
                dr.Dispose();
            }
        }

        if (bulkOperation.HasActionCallbacks())
        {
            bulkOperation.LogExecutedCommand(cmd, table.Rows.Count.ToString() + " rows");
        }

        return table;
    }


    /// <summary>
    /// Runs the command without reading results and returns the affected-row count reported by
    /// ExecuteNonQuery, which is logged when callbacks are set.
    /// </summary>
    public virtual int ExecuteCommand(DbCommand cmd, GarbeNia.BulkOperation bulkOperation, int commandTimeout = 0)
    {
        if (bulkOperation.HasActionCallbacks())
        {
            bulkOperation.LogExecutingCommand(cmd);
        }

        int result = cmd.ExecuteNonQuery();

        if (bulkOperation.HasActionCallbacks())
        {
            bulkOperation.LogExecutedCommand(cmd, result.ToString());
        }
        return result;
    }



    /// <summary>
    /// Copies generated values from the command's result sets back into the caller's data source.
    /// Each result row must have a ZZZ_Index column that gives the source row position.
    /// </summary>
    internal void WriteBackIndexValues(BulkContext parameters, DataSet response, string actionTypeName, bool hasAuditTables)
    {
        int tableIndex = 0;

        List<DataRow> results = new List<DataRow>();

        if (actionTypeName == "INSERT")
        {
            for (int i = tableIndex; i < response.Tables.Count; i++)
            {
                // Each table contributes at most its first row; empty tables are skipped.
                var item = response.Tables[i].Rows.Count > 0 ? response.Tables[i].Rows[0] : null;
                if (item != null)
                {
                    results.Add(item);
                }
            }
        }
        else if (actionTypeName == "UPDATE" || actionTypeName == "MERGE")
        {
            // With audit tables the results come in before and after pairs, so only the after
            // tables (odd positions) carry the new values.
            if (hasAuditTables)
            {
                for (int i = tableIndex; i < response.Tables.Count / 2; i++)
                {
                    // With 4 tables, i runs over 0 and 1 and reads tables 1 and 3.
                    var item = response.Tables[(i * 2) + 1].Rows.Count > 0 ? response.Tables[(i * 2) + 1].Rows[0] : null;
                    if (item != null)
                    {
                        results.Add(item);
                    }
                }
            }
            else
            {
                // Without audit tables, every table is read. Any other action name, such as
                // "DELETE", leaves results empty, so nothing is written back.
                for (int i = 0; i < response.Tables.Count; i++)
                {
                    var item = response.Tables[i].Rows.Count > 0 ? response.Tables[i].Rows[0] : null;
                    if (item != null)
                    {
                        results.Add(item);
                    }
                }
            }
        }

        var bulkOperation = parameters.BulkOperation;

        foreach (var item in results)
        {
            // Convert.ToInt32 throws if ZZZ_Index is DBNull or not numeric.
            var index = Convert.ToInt32(item["ZZZ_Index"]);

            foreach (var item1 in bulkOperation.Context.OutputIdentityMappings)
            {
                object value = item[item1.DestinationName + "_zzzinserted"];

                // Writes the value into column SourceIndex of data source row index; for example,
                // index 3 and SourceIndex 0 set the first mapped column of the fourth row.
                parameters.DataSource.SetValue(index, item1.SourceIndex, value);
            }
        }
    }

    /// <summary>
    /// Has the shared Pipeline build the delete command; PrepareDeleteCommand then fills its
    /// parameter values for each batch.
    /// </summary>
    public override void SetDeleteKeyParameters(BulkContext parameters, DbCommand command)
    {
        Pipeline.BuildDeleteCommand(parameters, command);
    }

    public override void PrepareDeleteCommand(BulkContext parameters, DbCommand command)
    {
        Pipeline.AssignDeleteParameterValues(parameters, command);
    }

    public override void BulkOperationBulkDelete(BulkContext parameters, DbCommand command)
    {
        DataSet response = null;
        // Takes the fast path when no row validation is needed and there is nothing to write back,
        // running the command without reading result sets.
        if (!parameters.BulkOperation.RequiresRowsAffectedValidation && (parameters.BulkOperation.Context.OutputIdentityMappings.Count <= 0 || parameters.BulkOperation.ActionType == GarbeNia.BulkOperationActionType.Delete))
        {
            ExecuteCommand(command, parameters.BulkOperation);
            return;
        }

        // Result sets are read only when they are needed for auditing or for identity write-back.
        response = ExecuteCommandWithDataSet(command, parameters.BulkOperation);

        if (parameters.BulkOperation.RequiresRowsAffectedValidation)
        {
            RecordAuditEntries(parameters.BulkOperation, response, "DELETE");
        }
        // The write-back is skipped for Delete actions. When it runs, the "DELETE" action name
        // means WriteBackIndexValues collects no rows.
        if (parameters.BulkOperation.Context.OutputIdentityMappings.Count > 0 && parameters.BulkOperation.ActionType != GarbeNia.BulkOperationActionType.Delete)
        {
            WriteBackIndexValues(parameters, response, "DELETE", parameters.BulkOperation.RequiresRowsAffectedValidation);
        }
    }

    public override void SetInsertKeyParameters(BulkContext parameters, DbCommand command)
    {
        Pipeline.BuildInsertCommand(parameters, command);
    }

    public override void SetInsertValueParameters(BulkContext parameters, DbCommand command)
    {
        Pipeline.AssignInsertParameterValues(parameters, command);
    }

    /// <summary>
    /// Runs the insert command, then records audit entries and writes generated identity values
    /// back to the source rows when the operation asks for them.
    /// </summary>
    public override void ApplyInsertOutputMapping(BulkContext parameters, DbCommand command)
    {
        DataSet response = null;
        if (!parameters.BulkOperation.RequiresRowsAffectedValidation && (parameters.BulkOperation.Context.OutputIdentityMappings.Count <= 0 || parameters.BulkOperation.ActionType == GarbeNia.BulkOperationActionType.Delete))
        {
            ExecuteCommand(command, parameters.BulkOperation);
            return;
        }

        response = ExecuteCommandWithDataSet(command, parameters.BulkOperation);

        if (parameters.BulkOperation.RequiresRowsAffectedValidation)
        {
            RecordAuditEntries(parameters.BulkOperation, response, "INSERT");
        }
        if (parameters.BulkOperation.Context.OutputIdentityMappings.Count > 0 && parameters.BulkOperation.ActionType != GarbeNia.BulkOperationActionType.Delete)
        {
            WriteBackIndexValues(parameters, response, "INSERT", parameters.BulkOperation.RequiresRowsAffectedValidation);
        }
    }

    public override void SetMergeKeyParameters(BulkContext parameters, DbCommand command)
    {
        Pipeline.BuildMergeCommand(parameters, command);
    }

    public override void SetMergeValueParameters(BulkContext parameters, DbCommand command)
    {
        Pipeline.AssignMergeParameterValues(parameters, command);
    }

    /// <summary>
    /// Same flow as the insert step, but the audit reads before and after table pairs and tells
    /// inserts from updates by whether the before row is present.
    /// </summary>
    public override void ApplyMergeOutputMapping(BulkContext parameters, DbCommand command)
    {
        DataSet response = null;
        if (!parameters.BulkOperation.RequiresRowsAffectedValidation && (parameters.BulkOperation.Context.OutputIdentityMappings.Count <= 0 || parameters.BulkOperation.ActionType == GarbeNia.BulkOperationActionType.Delete))
        {
            ExecuteCommand(command, parameters.BulkOperation);
            return;
        }

        response = ExecuteCommandWithDataSet(command, parameters.BulkOperation);

        if (parameters.BulkOperation.RequiresRowsAffectedValidation)
        {
            RecordAuditEntries(parameters.BulkOperation, response, "MERGE");
        }
        if (parameters.BulkOperation.Context.OutputIdentityMappings.Count > 0 && parameters.BulkOperation.ActionType != GarbeNia.BulkOperationActionType.Delete)
        {
            WriteBackIndexValues(parameters, response, "MERGE", parameters.BulkOperation.RequiresRowsAffectedValidation);
        }
    }

    public override void SetUpdateKeyParameters(BulkContext parameters, DbCommand command)
    {
        Pipeline.BuildUpdateCommand(parameters, command);
    }

    public override void SetUpdateValueParameters(BulkContext parameters, DbCommand command)
    {
        Pipeline.AssignUpdateParameterValues(parameters, command);
    }

    /// <summary>
    /// Same flow for updates. Write-back takes the after table of each pair when audit tables are
    /// present, and every table otherwise.
    /// </summary>
    public override void ApplyUpdateOutputMapping(BulkContext parameters, DbCommand command)
    {
        DataSet response = null;
        if (!parameters.BulkOperation.RequiresRowsAffectedValidation && (parameters.BulkOperation.Context.OutputIdentityMappings.Count <= 0 || parameters.BulkOperation.ActionType == GarbeNia.BulkOperationActionType.Delete))
        {
            ExecuteCommand(command, parameters.BulkOperation);
            return;
        }

        response = ExecuteCommandWithDataSet(command, parameters.BulkOperation);

        if (parameters.BulkOperation.RequiresRowsAffectedValidation)
        {
            RecordAuditEntries(parameters.BulkOperation, response, "UPDATE");
        }
        if (parameters.BulkOperation.Context.OutputIdentityMappings.Count > 0 && parameters.BulkOperation.ActionType != GarbeNia.BulkOperationActionType.Delete)
        {
            WriteBackIndexValues(parameters, response, "UPDATE", parameters.BulkOperation.RequiresRowsAffectedValidation);
        }
    }

    /// <summary>
    /// A single builder instance is shared by every Set*Parameters call of this synchronizer.
    /// </summary>
    internal BulkCommandBuilder Pipeline = new BulkCommandBuilder();
}
