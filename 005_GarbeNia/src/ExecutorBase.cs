/*
 * Carries out the database side of a bulk operation and of synchronize-delete. The Before* and On*
 * hooks pass the command to the shared Statements builder. Each After* hook then either runs the
 * command for a count or reads its result sets, which feed row counts, audit entries and
 * database-generated values copied back into the source rows. Synchronize-delete shares state
 * through the context: OnItemStarting must run first, putting a source-key table in Result, an
 * optional subset table in CustomState and the destination keys in ScratchState. OnSynchronized
 * reads all three and deletes or soft-deletes, through a nested BulkOperation, the destination
 * rows whose keys are not in the source.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Threading;
using GarbeNia;

internal class ExecutorBase : BulkOperationProcessor
{
    /// <summary>
    /// One builder instance serves every Before* and On* hook of this executor.
    /// </summary>
    internal BulkSqlBuilder2 Statements = new BulkSqlBuilder2();

    /// <summary>
    /// Reads the distinct key values now in the destination table, narrowed by the optional filter
    /// formula, so OnSynchronized can compare them with the source keys.
    /// </summary>
    public override void OnItemStarting(BulkOperationContext context)
    {
        BulkOperation bulkOperation = context.BulkOperation;
        // SynchronizeDeleteKeySubsetMappings limits synchronize-delete to destination rows whose subset values
        // also occur in the source (see OnSynchronized).
        bool hasKeySubset = bulkOperation.Context.SynchronizeDeleteKeySubsetMappings.Count > 0;

        DataTable sourceKeys = new DataTable();
        // context.Result starts as an empty table of source keys with one column per primary key.
        // It is read in OnSynchronized, so its columns must stay in PrimaryKeyMappings order to
        // line up with the destination columns selected below.
        context.Result = sourceKeys;

        foreach (ColumnMapping2 column in bulkOperation.Context.PrimaryKeyMappings)
        {
            sourceKeys.Columns.Add(column.DestinationName);
        }

        if (hasKeySubset)
        {
            // Subset columns get SubsetPrefix so their names differ from key columns with the same
            // destination name in the query below.
            DataTable subsetKeys = new DataTable();

            foreach (ColumnMapping2 column in bulkOperation.Context.SynchronizeDeleteKeySubsetMappings)
            {
                subsetKeys.Columns.Add(SubsetBulkOperation.SubsetPrefix + column.DestinationName);
            }

            context.CustomState = subsetKeys;
        }

        // The placeholders are filled by plain string replacement, not parameters, so the table
        // name and filter formula go into the SQL as written. For keys Id, Code, subset Region,
        // table Orders and filter "IsActive = 1", the result is "SELECT DISTINCT Id, Code, Region
        // AS <prefix>Region FROM Orders DestinationTable WHERE IsActive = 1".
        string sql = "SELECT DISTINCT @(Model.PrimaryKeys) FROM @(Model.DestinationTable) DestinationTable @(Model.DestinationTableFilterFormula)";

        // Key columns come first in PrimaryKeyMappings order, then the prefixed subset columns.
        // OnSynchronized depends on that order so its joined key strings line up with the
        // source-key table.
        string selectColumns = string.Join(", ", bulkOperation.Context.PrimaryKeyMappings.Select(x => x.DestinationName));
        selectColumns = selectColumns + (hasKeySubset
            ? ", " + string.Join(", ", bulkOperation.Context.SynchronizeDeleteKeySubsetMappings.Select(x => x.DestinationName + " AS " + SubsetBulkOperation.SubsetPrefix + x.DestinationName))
            : "");

        // An empty or null formula leaves no WHERE clause, so every destination row is read.
        string filter = string.IsNullOrEmpty(bulkOperation.SynchronizeDeleteDestinationTableFilterFormula)
            ? ""
            : "WHERE " + bulkOperation.SynchronizeDeleteDestinationTableFilterFormula;

        sql = sql.Replace("@(Model.PrimaryKeys)", selectColumns)
                 .Replace("@(Model.DestinationTable)", bulkOperation.Context.DestinationTableName)
                 .Replace("@(Model.DestinationTableFilterFormula)", filter);

        // The command joins the active transaction and uses the batch timeout of the operation.
        DbCommand dbCommand = context.ConnectionScope.Connection.CreateCommand();
        dbCommand.CommandTimeout = bulkOperation.Context.BatchTimeout;
        dbCommand.Transaction = context.ActiveTransaction;
        dbCommand.CommandText = sql;

        DataTable destinationKeys = FillDataTable(dbCommand, bulkOperation, 0);
        context.ScratchState = destinationKeys;
    }

    /// <summary>
    /// Finds the destination rows to remove by building a string key for each destination row, then
    /// removing every key that also occurs among the source keys. What remains is narrowed by
    /// subset when subset mappings exist, and is then deleted, or updated through the soft-delete
    /// formula.
    /// </summary>
    public override void OnSynchronized(BulkOperationContext context)
    {
        BulkOperation bulkOperation = context.BulkOperation;
        DataTable sourceKeys = (DataTable)context.Result;
        DataTable destinationKeys = (DataTable)context.ScratchState;
        DataTable subsetKeys = null;
        bool hasKeySubset = bulkOperation.Context.SynchronizeDeleteKeySubsetMappings.Count > 0;

        if (hasKeySubset)
        {
            // The subset table comes from CustomState, which OnItemStarting sets only when subset
            // mappings exist.
            subsetKeys = (DataTable)context.CustomState;
        }

        // Maps each destination key string to its row. After the source keys are removed from it,
        // only destination rows with no matching source row remain.
        Dictionary<string, DataRow> rowsByKey = new Dictionary<string, DataRow>();

        // An empty destination table skips both loops and leaves nothing to remove.
        if (destinationKeys.Rows.Count > 0)
        {
            foreach (DataRow dataRow in destinationKeys.Rows)
            {
                List<string> values = new List<string>();

                foreach (DataColumn column in destinationKeys.Columns)
                {
                    // Subset columns are left out so the destination key has the same parts, in
                    // the same order, as the source key, which holds primary key columns only.
                    if (hasKeySubset && bulkOperation.Context.SynchronizeDeleteKeySubsetMappings.Select(x => SubsetBulkOperation.SubsetPrefix + x.DestinationName).Contains(column.ColumnName, StringComparer.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    // DBNull becomes an empty part, and values are compared through ToString. Null
                    // and an empty string therefore give the same key part, and an int 5 matches a
                    // string "5".
                    values.Add(dataRow[column] != DBNull.Value ? dataRow[column].ToString() : "");
                }

                // A row whose key parts are all null or empty gets no key. Such destination rows
                // are never marked for removal.
                if (!string.IsNullOrEmpty(string.Join("", values)))
                {
                    // For Id 5 and Code "A" the key is "5;dralavel;A". The separator keeps "5"+"A"
                    // from being confused with a single value "5A".
                    string key = string.Join(";dralavel;", values);
                    // Dictionary.Add throws ArgumentException if two destination rows give the
                    // same key string.
                    rowsByKey.Add(key, dataRow);
                }
            }

            foreach (DataRow dataRow in sourceKeys.Rows)
            {
                List<string> values = new List<string>();

                foreach (DataColumn column in sourceKeys.Columns)
                {
                    values.Add(dataRow[column] != DBNull.Value ? dataRow[column].ToString() : "");
                }

                if (!string.IsNullOrEmpty(string.Join("", values)))
                {
                    string key = string.Join(";dralavel;", values);
                    // Remove does nothing for a key that is not present, so source rows that do
                    // not yet exist in the destination have no effect.
                    rowsByKey.Remove(key);
                }
            }
        }

        List<DataRow> rowsToRemove = rowsByKey.Select(x => x.Value).ToList();

        if (hasKeySubset)
        {
            // Groups every destination row, not only those marked for removal, by the joined
            // values of its subset columns.
            Dictionary<string, List<DataRow>> rowsBySubset = new Dictionary<string, List<DataRow>>();
            HashSet<string> subsetValues = new HashSet<string>();

            if (destinationKeys.Rows.Count > 0)
            {
                foreach (DataRow dataRow in destinationKeys.Rows)
                {
                    List<string> values = new List<string>();

                    foreach (DataColumn column in destinationKeys.Columns)
                    {
                        if (bulkOperation.Context.SynchronizeDeleteKeySubsetMappings.Select(x => SubsetBulkOperation.SubsetPrefix + x.DestinationName).Contains(column.ColumnName, StringComparer.OrdinalIgnoreCase))
                        {
                            values.Add(dataRow[column] != DBNull.Value ? dataRow[column].ToString() : "");
                        }
                    }

                    List<DataRow> groupRows = null;
                    string key = string.Join(";dralavel;", values);

                    if (rowsBySubset.TryGetValue(key, out groupRows))
                    {
                        groupRows.Add(dataRow);
                    }
                    else
                    {
                        rowsBySubset.Add(key, new List<DataRow> { dataRow });
                    }
                }
            }

            // Gathers the distinct subset value keys held in the subset table. A destination group
            // is kept for removal only if its key is among them.
            if (subsetKeys.Rows.Count > 0)
            {
                foreach (DataRow dataRow in subsetKeys.Rows)
                {
                    List<string> values = new List<string>();

                    foreach (DataColumn column in subsetKeys.Columns)
                    {
                        values.Add(dataRow[column] != DBNull.Value ? dataRow[column].ToString() : "");
                    }

                    string key = string.Join(";dralavel;", values);

                    if (!subsetValues.Contains(key))
                    {
                        subsetValues.Add(key);
                    }
                }
            }

            // Drops from rowsToRemove every row in a group whose subset value is missing from
            // subsetValues. Example: if the destination has regions N and S and the subset table
            // holds only N, all S rows are spared and only unmatched N rows are removed. An empty
            // subset table spares every row.
            foreach (KeyValuePair<string, List<DataRow>> pair in rowsBySubset)
            {
                if (!subsetValues.Contains(pair.Key))
                {
                    foreach (DataRow dataRow in pair.Value)
                    {
                        rowsToRemove.Remove(dataRow);
                    }
                }
            }
        }

        // With a soft-delete formula, the rows are updated through a nested bulk update instead of
        // deleted. The return stops the hard delete below from also running.
        if (!string.IsNullOrEmpty(bulkOperation.SynchronizeSoftDeleteFormula))
        {
            BulkOperation bulkUpdate = new BulkOperation();
            bulkUpdate.InternalOptions.IsBulkUpdateFromSynchronizeSoftDelete = true;
            bulkUpdate.SynchronizeSoftDeleteFormula = bulkOperation.SynchronizeSoftDeleteFormula;
            bulkUpdate.DataSource = rowsToRemove;
            bulkUpdate.Connection = context.ConnectionScope.Connection;
            bulkUpdate.Transaction = context.ActiveTransaction;
            bulkUpdate.BatchSize = bulkOperation.BatchSize;
            bulkUpdate.DestinationTableName = bulkOperation.Context.DestinationTableName;

            // Only the primary key columns are mapped. The subset columns remain in the DataRows
            // but are not mapped.
            foreach (DataColumn column in destinationKeys.Columns)
            {
                if (hasKeySubset && bulkOperation.Context.SynchronizeDeleteKeySubsetMappings.Select(x => SubsetBulkOperation.SubsetPrefix + x.DestinationName).Contains(column.ColumnName, StringComparer.OrdinalIgnoreCase))
                {
                    continue;
                }

                ColumnMappingExtensions.Add(bulkUpdate.ColumnMappings, column.ColumnName, true);
            }

            bulkUpdate.BulkUpdate();
            return;
        }

        // The nested delete uses the same connection, transaction and batch size as the outer
        // operation, so its changes belong to the outer transaction.
        BulkOperation bulkDelete = new BulkOperation();
        bulkDelete.DataSource = rowsToRemove;
        bulkDelete.Connection = context.ConnectionScope.Connection;
        bulkDelete.Transaction = context.ActiveTransaction;
        bulkDelete.BatchSize = bulkOperation.BatchSize;
        bulkDelete.DestinationTableName = bulkOperation.Context.DestinationTableName;

        foreach (DataColumn column in destinationKeys.Columns)
        {
            if (hasKeySubset && bulkOperation.Context.SynchronizeDeleteKeySubsetMappings.Select(x => SubsetBulkOperation.SubsetPrefix + x.DestinationName).Contains(column.ColumnName, StringComparer.OrdinalIgnoreCase))
            {
                continue;
            }

            ColumnMappingExtensions.Add(bulkDelete.ColumnMappings, column.ColumnName, true);
        }

        bulkDelete.BulkDelete();
    }

    public void OnBeforeBulk(BulkOperation bulkOperation)
    {
    }

    /// <summary>
    /// Blocks the calling thread between batches.
    /// </summary>
    public void WaitBetweenBatches(BulkOperationContext context, BulkOperation bulkOperation)
    {
        // BatchDelayInterval is passed straight to Thread.Sleep and is read as milliseconds.
        Thread.Sleep(bulkOperation.BatchDelayInterval);
    }

    /// <summary>
    /// The sql argument is an action name compared exactly, not SQL text. INSERT and DELETE results
    /// hold one table per affected row, and UPDATE and MERGE hold old/new table pairs. Only the
    /// first row of each table is read. Row counts are added here, so this is the only place in
    /// this class where affected rows are counted.
    /// </summary>
    public void RecordAuditEntries(BulkOperation bulkOperation, DataSet ds, string sql)
    {
        if (sql == "INSERT")
        {
            for (int i = 0; i < ds.Tables.Count; i++)
            {
                // Total and Inserted grow once per table, even when that table has no row and no
                // audit entry is made.
                bulkOperation.AddRowsAffected(BulkOperation.OperationKind.Total, 1);
                bulkOperation.AddRowsAffected(BulkOperation.OperationKind.Inserted, 1);

                DataRow dr = ds.Tables[i].Rows.Count > 0 ? ds.Tables[i].Rows[0] : null;

                if (dr != null)
                {
                    AuditEntry auditEntry = new AuditEntry();
                    auditEntry.TableName = bulkOperation.Context.DestinationTableName;
                    auditEntry.Date = DateTime.Now;
                    auditEntry.Action = AuditActionType.Insert;
                    auditEntry.Values = new List<AuditEntryItem>();

                    foreach (ColumnMapping2 column in bulkOperation.Context.AuditColumns)
                    {
                        // Each audited column is read from its "_zzzinserted" result column, which
                        // holds the new value.
                        object value = dr[column.DestinationName + "_zzzinserted"];
                        auditEntry.Values.Add(new AuditEntryItem { ColumnName = column.DestinationName, NewValue = value });
                    }

                    // The entry is always built, but it is stored only when UseAudit is
                    // set.
                    if (bulkOperation.UseAudit)
                    {
                        bulkOperation.AuditBag.Add(auditEntry);
                    }
                }
            }

            return;
        }

        if (sql == "UPDATE")
        {
            // Tables are read in pairs: the even table holds the old row and the odd table the new
            // one. With 6 tables, i runs 0 to 2 over the pairs (0,1), (2,3) and (4,5). An odd last
            // table is not read.
            for (int i = 0; i < ds.Tables.Count / 2; i++)
            {
                bulkOperation.AddRowsAffected(BulkOperation.OperationKind.Total, 1);
                bulkOperation.AddRowsAffected(BulkOperation.OperationKind.Updated, 1);

                DataRow drOld = ds.Tables[i * 2].Rows.Count > 0 ? ds.Tables[i * 2].Rows[0] : null;
                DataRow drNew = ds.Tables[i * 2 + 1].Rows.Count > 0 ? ds.Tables[i * 2 + 1].Rows[0] : null;

                // The counts above are added for every pair, but an entry is built only when both
                // the old and the new row are present.
                if (drOld != null && drNew != null)
                {
                    AuditEntry auditEntry = new AuditEntry();
                    auditEntry.TableName = bulkOperation.Context.DestinationTableName;
                    auditEntry.Date = DateTime.Now;
                    auditEntry.Action = AuditActionType.Update;
                    auditEntry.Values = new List<AuditEntryItem>();

                    foreach (ColumnMapping2 column in bulkOperation.Context.AuditColumns)
                    {
                        // Old values come from the "_zzzdeleted" columns of the old row, and new
                        // values from the "_zzzinserted" columns of the new row.
                        object oldValue = drOld[column.DestinationName + "_zzzdeleted"];
                        object newValue = drNew[column.DestinationName + "_zzzinserted"];

                        auditEntry.Values.Add(new AuditEntryItem { ColumnName = column.DestinationName, OldValue = oldValue, NewValue = newValue });
                    }

                    if (bulkOperation.UseAudit)
                    {
                        bulkOperation.AuditBag.Add(auditEntry);
                    }
                }
            }

            return;
        }

        if (sql == "MERGE")
        {
            // Uses the same old/new pairing as UPDATE. A pair with no new row is skipped
            // completely and is neither counted nor audited.
            for (int i = 0; i < ds.Tables.Count / 2; i++)
            {
                DataRow drOld = ds.Tables[i * 2].Rows.Count > 0 ? ds.Tables[i * 2].Rows[0] : null;
                DataRow drNew = ds.Tables[i * 2 + 1].Rows.Count > 0 ? ds.Tables[i * 2 + 1].Rows[0] : null;

                if (drNew != null)
                {
                    AuditActionType action;

                    // A missing old row means the merge inserted the row. Otherwise it updated an
                    // existing row.
                    if (drOld == null)
                    {
                        action = AuditActionType.Insert;
                    }
                    else
                    {
                        action = AuditActionType.Update;
                    }

                    bulkOperation.AddRowsAffected(BulkOperation.OperationKind.Total, 1);

                    if (action == AuditActionType.Update)
                    {
                        bulkOperation.AddRowsAffected(BulkOperation.OperationKind.Updated, 1);
                    }
                    else
                    {
                        bulkOperation.AddRowsAffected(BulkOperation.OperationKind.Inserted, 1);
                    }

                    AuditEntry auditEntry = new AuditEntry();
                    auditEntry.TableName = bulkOperation.Context.DestinationTableName;
                    auditEntry.Date = DateTime.Now;
                    auditEntry.Action = action;
                    auditEntry.Values = new List<AuditEntryItem>();

                    // An inserted row has only new values. An updated row records each column's
                    // old and new value.
                    if (action == AuditActionType.Insert)
                    {
                        foreach (ColumnMapping2 column in bulkOperation.Context.AuditColumns)
                        {
                            object insertedValue = drNew[column.DestinationName + "_zzzinserted"];

                            auditEntry.Values.Add(new AuditEntryItem { ColumnName = column.DestinationName, NewValue = insertedValue });
                        }
                    }
                    else
                    {
                        foreach (ColumnMapping2 column in bulkOperation.Context.AuditColumns)
                        {
                            object deletedValue = drOld[column.DestinationName + "_zzzdeleted"];
                            object insertedValue = drNew[column.DestinationName + "_zzzinserted"];

                            auditEntry.Values.Add(new AuditEntryItem { ColumnName = column.DestinationName, OldValue = deletedValue, NewValue = insertedValue });
                        }
                    }

                    if (bulkOperation.UseAudit)
                    {
                        bulkOperation.AuditBag.Add(auditEntry);
                    }
                }
            }

            return;
        }

        if (sql == "DELETE")
        {
            // One table per deleted row. Each table is counted as deleted even if it is empty.
            for (int i = 0; i < ds.Tables.Count; i++)
            {
                bulkOperation.AddRowsAffected(BulkOperation.OperationKind.Total, 1);
                bulkOperation.AddRowsAffected(BulkOperation.OperationKind.Deleted, 1);

                DataRow dr = ds.Tables[i].Rows.Count > 0 ? ds.Tables[i].Rows[0] : null;

                if (dr != null)
                {
                    AuditEntry auditEntry = new AuditEntry();
                    auditEntry.TableName = bulkOperation.Context.DestinationTableName;
                    auditEntry.Date = DateTime.Now;
                    auditEntry.Action = AuditActionType.Delete;
                    auditEntry.Values = new List<AuditEntryItem>();

                    foreach (ColumnMapping2 column in bulkOperation.Context.AuditColumns)
                    {
                        // Deleted rows have only old values, read from the "_zzzdeleted" columns.
                        object deletedValue = dr[column.DestinationName + "_zzzdeleted"];

                        auditEntry.Values.Add(new AuditEntryItem { ColumnName = column.DestinationName, OldValue = deletedValue });
                    }

                    if (bulkOperation.UseAudit)
                    {
                        bulkOperation.AuditBag.Add(auditEntry);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Hands the bulk operation to ConnectionInitializerAlt2, which is returned as the connection
    /// scope.
    /// </summary>
    public override DisposableConnection CreateConnectionScope(BulkOperationContext context)
    {
        return new ConnectionInitializerAlt2(context.BulkOperation);
    }

    /// <summary>
    /// Executes the command and loads each of its result sets into its own table of a new DataSet.
    /// Logging before and after runs only when IsStopwatchRequired is true, and the after-log
    /// reports the table count.
    /// </summary>
    public virtual DataSet FillDataSet(DbCommand dbCommand, BulkOperation bulkOperation)
    {
        DataSet valueActual = new DataSet();

        if (bulkOperation.IsStopwatchRequired())
        {
            bulkOperation.LogExecutingCommand(dbCommand);
        }

        // The adapter is disposed when Fill returns or throws. The command itself is not disposed
        // here.
        using (DbDataAdapter adapter = DataAdapterFactory.CreateSqliteAdapter(dbCommand))
        {
            adapter.Fill(valueActual);
        }

        if (bulkOperation.IsStopwatchRequired())
        {
            bulkOperation.LogExecutedCommand(dbCommand, valueActual.Tables.Count + " tables");
        }

        return valueActual;
    }

    /// <summary>
    /// Executes the command and loads its result into a single DataTable. When IsStopwatchRequired
    /// is true, the execution is logged and the row count is reported.
    /// </summary>
    public virtual DataTable FillDataTable(DbCommand dbCommand, BulkOperation bo, int stopCommandTimeoutConversionAtLevel = 0)
    {
        DataTable valueActual = new DataTable();

        if (bo.IsStopwatchRequired())
        {
            bo.LogExecutingCommand(dbCommand);
        }

        using (DbDataAdapter adapter = DataAdapterFactory.CreateSqliteAdapter(dbCommand))
        {
            adapter.Fill(valueActual);
        }

        if (bo.IsStopwatchRequired())
        {
            bo.LogExecutedCommand(dbCommand, valueActual.Rows.Count + " rows");
        }

        return valueActual;
    }

    /// <summary>
    /// Runs the command as a non-query and returns the count that ExecuteNonQuery reports, logging
    /// it when IsStopwatchRequired is true.
    /// </summary>
    public virtual int ExecuteCounted(DbCommand dbCommand, BulkOperation bo, int stopCommandTimeoutConversionAtLevel = 0)
    {
        if (bo.IsStopwatchRequired())
        {
            bo.LogExecutingCommand(dbCommand);
        }

        int result = dbCommand.ExecuteNonQuery();

        if (bo.IsStopwatchRequired())
        {
            bo.LogExecutedCommand(dbCommand, result.ToString());
        }

        return result;
    }

    /// <summary>
    /// Copies the values the database generated back into the source rows. Each result row carries
    /// ZZZ_Index, which is the position of its source row. Only INSERT, UPDATE and MERGE fill
    /// the list, so DELETE writes nothing back.
    /// </summary>
    internal void ApplyOutputValues(BulkOperationContext bulkOperationContext, DataSet ds, string sql, bool hasAuditTables)
    {
        int index;
        List<DataRow> dataRowResultList = new List<DataRow>();
        DataRow dataRow;

        // For INSERT, each table holds at most one inserted row, and empty tables are skipped.
        if (sql == "INSERT")
        {
            for (index = 0; index < ds.Tables.Count; index++)
            {
                dataRow = ds.Tables[index].Rows.Count > 0 ? ds.Tables[index].Rows[0] : null;

                if (dataRow != null)
                {
                    dataRowResultList.Add(dataRow);
                }
            }
        }
        else if (sql == "UPDATE" || sql == "MERGE")
        {
            // With audit tables the results come in old/new pairs, so only the odd tables with new
            // values are taken. For example, 4 tables give tables 1 and 3. Without audit tables
            // each table holds one new row.
            if (hasAuditTables)
            {
                for (index = 0; index < ds.Tables.Count / 2; index++)
                {
                    dataRow = ds.Tables[index * 2 + 1].Rows.Count > 0
                        ? ds.Tables[index * 2 + 1].Rows[0]
                        : null;

                    if (dataRow != null)
                    {
                        dataRowResultList.Add(dataRow);
                    }
                }
            }
            else
            {
                for (index = 0; index < ds.Tables.Count; index++)
                {
                    dataRow = ds.Tables[index].Rows.Count > 0 ? ds.Tables[index].Rows[0] : null;

                    if (dataRow != null)
                    {
                        dataRowResultList.Add(dataRow);
                    }
                }
            }
        }

        BulkOperation bulkOperation = bulkOperationContext.BulkOperation;

        foreach (DataRow dr in dataRowResultList)
        {
            // ZZZ_Index is converted to an int position. The Iterator writes each output value
            // into the source row at that position through the column's Accessor.
            int rowIndex = Convert.ToInt32(dr["ZZZ_Index"]);

            foreach (ColumnMapping2 column in bulkOperation.Context.OutputMappings)
            {
                // Output values always come from the "_zzzinserted" columns, for UPDATE and MERGE
                // as well.
                object value = dr[column.DestinationName + "_zzzinserted"];
                bulkOperationContext.Iterator.SetValue(rowIndex, column.Accessor, value);
            }
        }
    }

    /// <summary>
    /// Sets up the delete command through the shared builder.
    /// </summary>
    public override void BeforeDelete(BulkOperationContext bulkOperationContext, DbCommand dbCommand)
    {
        Statements.PrepareDeleteCommand(bulkOperationContext, dbCommand);
    }

    /// <summary>
    /// Fills the key parameter values of the delete command through the shared builder.
    /// </summary>
    public override void OnDelete(BulkOperationContext bulkOperationContext, DbCommand dbCommand)
    {
        Statements.AssignKeyParameterValues(bulkOperationContext, dbCommand);
    }

    /// <summary>
    /// Executes the prepared delete command. Output values count only when the action is not
    /// Delete.
    /// </summary>
    public override void AfterDelete(BulkOperationContext bulkOperationContext, DbCommand dbCommand)
    {
        BulkOperation bulkOperation = bulkOperationContext.BulkOperation;
        bool hasOutput = bulkOperation.Context.OutputMappings.Count > 0 && bulkOperation.Action != BulkOperationActionType.Delete;

        // When results are needed, FillDataSet runs the command and reads its result sets;
        // otherwise ExecuteCounted runs it as a non-query. Either way, the command executes once.
        if (bulkOperation.IsValidationRequired || hasOutput)
        {
            DataSet ds = FillDataSet(dbCommand, bulkOperation);

            if (bulkOperation.IsValidationRequired)
            {
                RecordAuditEntries(bulkOperation, ds, "DELETE");
            }

            if (hasOutput)
            {
                ApplyOutputValues(bulkOperationContext, ds, "DELETE", bulkOperation.IsValidationRequired);
            }
        }
        else
        {
            ExecuteCounted(dbCommand, bulkOperation, 0);
        }
    }

    /// <summary>
    /// Sets up the insert command through the shared builder.
    /// </summary>
    public override void BeforeInsert(BulkOperationContext bulkOperationContext, DbCommand dbCommand)
    {
        Statements.PrepareInsertCommand(bulkOperationContext, dbCommand);
    }

    /// <summary>
    /// Fills the insert parameter values through the shared builder.
    /// </summary>
    public override void OnInsert(BulkOperationContext bulkOperationContext, DbCommand dbCommand)
    {
        Statements.AssignInsertParameterValues(bulkOperationContext, dbCommand);
    }

    /// <summary>
    /// Executes the insert the same way AfterDelete does, reading result sets only when audit or
    /// output values need them.
    /// </summary>
    public override void AfterInsert(BulkOperationContext bulkOperationContext, DbCommand dbCommand)
    {
        BulkOperation bulkOperation = bulkOperationContext.BulkOperation;
        bool hasOutput = bulkOperation.Context.OutputMappings.Count > 0 && bulkOperation.Action != BulkOperationActionType.Delete;

        if (bulkOperation.IsValidationRequired || hasOutput)
        {
            DataSet ds = FillDataSet(dbCommand, bulkOperation);

            if (bulkOperation.IsValidationRequired)
            {
                RecordAuditEntries(bulkOperation, ds, "INSERT");
            }

            if (hasOutput)
            {
                // IsValidationRequired tells ApplyOutputValues whether audit tables are present.
                // For INSERT, that flag does not change which tables are read.
                ApplyOutputValues(bulkOperationContext, ds, "INSERT", bulkOperation.IsValidationRequired);
            }
        }
        else
        {
            ExecuteCounted(dbCommand, bulkOperation, 0);
        }
    }

    /// <summary>
    /// Sets up the merge command through the shared builder.
    /// </summary>
    public override void BeforeMerge(BulkOperationContext bulkOperationContext, DbCommand dbCommand)
    {
        Statements.PrepareMergeCommand(bulkOperationContext, dbCommand);
    }

    /// <summary>
    /// Loads the merge command's values from the source data through the shared builder.
    /// </summary>
    public override void OnMerge(BulkOperationContext bulkOperationContext, DbCommand dbCommand)
    {
        Statements.AssignDataTableValues(bulkOperationContext, dbCommand);
    }

    /// <summary>
    /// Executes the merge. When results are read, audit entries classify each pair as an insert or
    /// an update.
    /// </summary>
    public override void AfterMerge(BulkOperationContext bulkOperationContext, DbCommand dbCommand)
    {
        BulkOperation bulkOperation = bulkOperationContext.BulkOperation;
        bool hasOutput = bulkOperation.Context.OutputMappings.Count > 0 && bulkOperation.Action != BulkOperationActionType.Delete;

        if (bulkOperation.IsValidationRequired || hasOutput)
        {
            DataSet ds = FillDataSet(dbCommand, bulkOperation);

            if (bulkOperation.IsValidationRequired)
            {
                RecordAuditEntries(bulkOperation, ds, "MERGE");
            }

            if (hasOutput)
            {
                // With audit on, the merge results come in old/new pairs and only the new tables
                // are copied back. Without audit, every table is copied back.
                ApplyOutputValues(bulkOperationContext, ds, "MERGE", bulkOperation.IsValidationRequired);
            }
        }
        else
        {
            ExecuteCounted(dbCommand, bulkOperation, 0);
        }
    }

    /// <summary>
    /// Sets up the update command through the shared builder.
    /// </summary>
    public override void BeforeUpdate(BulkOperationContext bulkOperationContext, DbCommand dbCommand)
    {
        Statements.PrepareUpdateCommand(bulkOperationContext, dbCommand);
    }

    /// <summary>
    /// Fills the update parameter values through the shared builder.
    /// </summary>
    public override void OnUpdate(BulkOperationContext bulkOperationContext, DbCommand dbCommand)
    {
        Statements.AssignUpdateParameterValues(bulkOperationContext, dbCommand);
    }

    /// <summary>
    /// Executes the update and, when needed, reads its result sets for auditing and output values.
    /// </summary>
    public override void AfterUpdate(BulkOperationContext bulkOperationContext, DbCommand dbCommand)
    {
        BulkOperation bulkOperation = bulkOperationContext.BulkOperation;
        bool hasOutput = bulkOperation.Context.OutputMappings.Count > 0 && bulkOperation.Action != BulkOperationActionType.Delete;

        if (bulkOperation.IsValidationRequired || hasOutput)
        {
            DataSet ds = FillDataSet(dbCommand, bulkOperation);

            if (bulkOperation.IsValidationRequired)
            {
                RecordAuditEntries(bulkOperation, ds, "UPDATE");
            }

            if (hasOutput)
            {
                // With audit on, the update results come in old/new pairs and only the new tables
                // are copied back.
                ApplyOutputValues(bulkOperationContext, ds, "UPDATE", bulkOperation.IsValidationRequired);
            }
        }
        else
        {
            ExecuteCounted(dbCommand, bulkOperation, 0);
        }
    }
}
