/*
 * Carries out Oracle bulk insert, update, merge and delete steps for a BaseActionExecutor
 * pipeline. SqlBuilder writes SQL into a DbCommand, and the helpers run it through ExecuteNonQuery
 * or ExecuteDataTable, which log when Log or Verbose is set. Helpers that reuse the caller's
 * command save and restore its CommandText so the main statement's text survives; helpers for the
 * identity table work on a CloneCommand copy instead. Results read back carry DRALAVEL_INDEX,
 * DRALAVEL_action and per-column _zzzinserted/_zzzdeleted values, which feed audit entries and
 * write generated keys back into the entities. Names of tables created here are kept in
 * ColumnNameCache so error cleanup can truncate and drop them.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Threading;
using GarbeNia;

internal class OracleBulkResolver : BaseActionExecutor
{
    /// <summary>
    /// One builder instance serves every call on this resolver. Each builder method rewrites the
    /// CommandText of the command it is given, which is why callers either restore the text
    /// afterwards or pass a clone.
    /// </summary>
    internal BulkSqlBuilder3 SqlBuilder = new BulkSqlBuilder3();

    /// <summary>
    /// Runs the output query that SqlBuilder builds from the current command and returns its rows.
    /// The caller's statement text is put back afterwards, so the same command can then run the
    /// main statement.
    /// </summary>
    public DataTable QueryDataTableWithPreamble(BulkOperationContext action, DbCommand command)
    {
        String textTemp = command.CommandText;

        SqlBuilder.BuildDeleteOutputQuery(action, command);
        DataTable dataTable = ExecuteDataTable(command, action.Operation);
        command.CommandText = textTemp;

        return dataTable;
    }

    /// <summary>
    /// Drops the named table through the caller's command. CommandText is left holding the drop
    /// text, because the error cleanup loop only calls this after ExecuteCleanupSqlText and needs
    /// no restore.
    /// </summary>
    public void ExecuteSqlText(BulkOperationContext action, DbCommand command, String tableName)
    {
        SqlBuilder.DropTempTable(action, command, tableName);
        ExecuteNonQuery(command, action.Operation);
    }

    /// <summary>
    /// Truncates the named table. During error cleanup this runs before ExecuteSqlText, so each
    /// table is emptied and then dropped.
    /// </summary>
    public void ExecuteCleanupSqlText(BulkOperationContext action, DbCommand command, String tableName)
    {
        SqlBuilder.TruncateTempTable(action, command, tableName);
        ExecuteNonQuery(command, action.Operation);
    }

    /// <summary>
    /// Creates the identity table on a cloned command, so the caller's CommandText is not touched.
    /// The table name is then recorded in ColumnNameCache, so ResolveErrorDropTemporaryTable can
    /// drop it if a later step throws.
    /// </summary>
    public void ExecuteAndTrackNewTable(BulkOperationContext action, DbCommand command)
    {
        command = CloneCommand(command);
        SqlBuilder.CreateIdentityTable(action, command);
        // Runs on the clone directly rather than through ExecuteNonQuery, so this statement is not
        // logged.
        command.ExecuteNonQuery();
        action.ColumnNameCache.Value.Add(action.SequenceIndexTableName);
    }

    /// <summary>
    /// Reads the rows that the sequence-based insert or merge wrote into the identity table. The
    /// caller's command keeps its text because the select runs on a clone.
    /// </summary>
    public DataTable QueryClonedCommandTable(BulkOperationContext action, DbCommand command)
    {
        command = CloneCommand(command);
        SqlBuilder.SelectIdentityInserted(action, command);
        return ExecuteDataTable(command, action.Operation);
    }

    /// <summary>
    /// Empties the identity table on a clone. ResolveInsert and ResolveMerge choose this path when
    /// UseOracleGlobalSequenceIndexTable is set, so the shared table stays in place for later use.
    /// </summary>
    public void ExecuteClonedCommand(BulkOperationContext action, DbCommand command)
    {
        command = CloneCommand(command);
        SqlBuilder.TruncateIdentityTable(action, command);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Drops the identity tables on a clone. This is the path for a per-operation identity table,
    /// the one that ExecuteAndTrackNewTable created.
    /// </summary>
    public void ExecuteClonedNonQuery(BulkOperationContext action, DbCommand command)
    {
        command = CloneCommand(command);
        SqlBuilder.DropIdentityTables(action, command);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Runs the follow-up insert that SqlBuilder builds from the current command, then restores the
    /// original text. ResolveMerge calls this after the main statement when no sequence is
    /// involved.
    /// </summary>
    public void ExecuteRestoringCommandText(BulkOperationContext action, DbCommand command)
    {
        String textTemp = command.CommandText;

        SqlBuilder.BuildInsertNotExistsCommand(action, command);
        ExecuteNonQuery(command, action.Operation);
        command.CommandText = textTemp;
    }

    /// <summary>
    /// Sequence-path counterpart of ExecuteRestoringCommandText: it runs the insert-all variant
    /// after the main merge statement and then restores the command text.
    /// </summary>
    public void ExecutePreparedNonQuery(BulkOperationContext action, DbCommand command)
    {
        String textTemp = command.CommandText;

        SqlBuilder.BuildInsertAllNotExistsCommand(action, command);
        ExecuteNonQuery(command, action.Operation);
        command.CommandText = textTemp;
    }

    /// <summary>
    /// Selects the merge output after both the main statement and the insert have run. The returned
    /// table becomes dtExtra in ProcessMergeResults, the table that identity values and WorkTable
    /// come from.
    /// </summary>
    public DataTable QueryWithPreparedText(BulkOperationContext action, DbCommand command)
    {
        String textTemp = command.CommandText;

        SqlBuilder.SelectMergeOutputUnion(action, command);
        DataTable dataTable = ExecuteDataTable(command, action.Operation);
        command.CommandText = textTemp;

        return dataTable;
    }

    /// <summary>
    /// Truncates the temporary table and restores CommandText. ResolveTemporaryTableDrop relies on
    /// that restore: the drop text it prepared is still on the command for its next ExecuteNonQuery
    /// call.
    /// </summary>
    public void ExecuteDropNonQuery(BulkOperationContext action, DbCommand command)
    {
        String textTemp = command.CommandText;

        SqlBuilder.TruncateTempTableCommand(action, command);
        ExecuteNonQuery(command, action.Operation);
        command.CommandText = textTemp;
    }

    /// <summary>
    /// Reads the updated rows after the update has run. ProcessUpdateResults uses this table for
    /// WorkTable, for identity write-back and as target rows for auditing.
    /// </summary>
    public DataTable QueryPreparedTable(BulkOperationContext action, DbCommand command)
    {
        String textTemp = command.CommandText;

        SqlBuilder.SelectUpdatedOutput(action, command);
        DataTable dataTable = ExecuteDataTable(command, action.Operation);
        command.CommandText = textTemp;

        return dataTable;
    }

    /// <summary>
    /// Reads old values before the main statement runs. ResolveUpdate and ResolveMerge call this
    /// only when IncludeAudit is set, and its rows become the source side of the audit pairs.
    /// </summary>
    public DataTable QueryPreparedTableAfter(BulkOperationContext action, DbCommand command)
    {
        String textTemp = command.CommandText;

        SqlBuilder.SelectUpdatedDeletedOutput(action, command);
        DataTable dataTable = ExecuteDataTable(command, action.Operation);
        command.CommandText = textTemp;

        return dataTable;
    }

    public void OnPreRun(BulkOperation bulkOperation)
    {
    }

    /// <summary>
    /// Blocks the calling thread for RetryInterval; no asynchronous wait is involved.
    /// </summary>
    public void WaitBetweenRetries(BulkOperationContext action, BulkOperation bulkOperation)
    {
        Thread.Sleep(bulkOperation.RetryInterval);
    }

    /// <summary>
    /// Builds one AuditEntry per result row from a single table that holds both old and new values
    /// side by side.
    /// </summary>
    public void BuildAuditEntries(BulkOperation bulkOperation, DataTable dt)
    {
        // Each row becomes one entry, chosen by its DRALAVEL_action value. A row with any other
        // action value adds a null entry to AuditEntries.
        foreach (DataRow row in dt.Rows)
        {
            AuditEntry auditEntry = null;

            if (row["DRALAVEL_action"].ToString() == "INSERT")
            {
                // Insert entries take only new values, read from the ColumnsResultInsert columns
                // with the _zzzinserted suffix.
                auditEntry = new AuditEntry() { TableName = bulkOperation.InternalAction.TableName, Date = DateTime.Now, Action = AuditActionType.Insert, Values = new List<AuditEntryItem>() };

                foreach (ColumnDescriptor column in bulkOperation.InternalAction.ColumnsResultInsert)
                {
                    object newValue = row[column.Formula + "_zzzinserted"];
                    auditEntry.Values.Add(new AuditEntryItem() { ColumnName = column.Formula, NewValue = newValue });
                }
            }
            else if (row["DRALAVEL_action"].ToString() == "UPDATE")
            {
                // Update entries pair each ColumnsResultUpdate column's _zzzdeleted value (old)
                // with its _zzzinserted value (new), all from the same row.
                auditEntry = new AuditEntry() { TableName = bulkOperation.InternalAction.TableName, Date = DateTime.Now, Action = AuditActionType.Update, Values = new List<AuditEntryItem>() };

                foreach (ColumnDescriptor column in bulkOperation.InternalAction.ColumnsResultUpdate)
                {
                    object oldValue = row[column.Formula + "_zzzdeleted"];
                    object newValue = row[column.Formula + "_zzzinserted"];
                    auditEntry.Values.Add(new AuditEntryItem() { ColumnName = column.Formula, OldValue = oldValue, NewValue = newValue });
                }
            }
            else if (row["DRALAVEL_action"].ToString() == "DELETE")
            {
                // Delete entries reuse ColumnsResultUpdate as their column list but read only the
                // old, _zzzdeleted value.
                auditEntry = new AuditEntry() { TableName = bulkOperation.InternalAction.TableName, Date = DateTime.Now, Action = AuditActionType.Delete, Values = new List<AuditEntryItem>() };

                foreach (ColumnDescriptor column in bulkOperation.InternalAction.ColumnsResultUpdate)
                {
                    object oldValue = row[column.Formula + "_zzzdeleted"];
                    auditEntry.Values.Add(new AuditEntryItem() { ColumnName = column.Formula, OldValue = oldValue });
                }
            }

            bulkOperation.AuditEntries.Add(auditEntry);
        }
    }

    /// <summary>
    /// Builds audit entries from two tables: old values come from the source row and new values
    /// from the matched target row.
    /// </summary>
    public void BuildAuditEntriesFromDataSet(BulkOperation bulkOperation, DataSet ds)
    {
        // Table 0 holds the source rows and the optional table 1 holds the target rows. The two
        // are matched on DRALAVEL_INDEX.
        DataTable firstDataTable = ds.Tables[0];
        DataTable extraDataTable = ds.Tables.Count > 1 ? ds.Tables[1] : null;
        // pairs keeps first-table order for the output, and pairsByIndex lets a target row reach
        // every source row that shares its index.
        List<RowPair<DataRow, DataRow>> pairs = new List<RowPair<DataRow, DataRow>>();
        Dictionary<int, List<RowPair<DataRow, DataRow>>> pairsByIndex = new Dictionary<int, List<RowPair<DataRow, DataRow>>>();

        foreach (DataRow row in firstDataTable.Rows)
        {
            int index = System.Convert.ToInt32(row["DRALAVEL_INDEX"]);

            // Source rows with a repeated index each get their own pair, and all of those pairs
            // receive the same target. Example: indexes 3,3,5 in table 0 and 3,7 in table 1 give
            // pairs (3a,t3), (3b,t3), (5,null) and (t7,t7).
            if (!pairsByIndex.ContainsKey(index))
            {
                RowPair<DataRow, DataRow> pair = new RowPair<DataRow, DataRow>(row);
                pairs.Add(pair);
                pairsByIndex.Add(index, new List<RowPair<DataRow, DataRow>>() { pair });
            }
            else
            {
                List<RowPair<DataRow, DataRow>> list = pairsByIndex[index];
                RowPair<DataRow, DataRow> pair = new RowPair<DataRow, DataRow>(row);
                pairs.Add(pair);
                list.Add(pair);
            }
        }

        if (extraDataTable != null)
        {
            foreach (DataRow row in extraDataTable.Rows)
            {
                int index = System.Convert.ToInt32(row["DRALAVEL_INDEX"]);

                if (pairsByIndex.ContainsKey(index))
                {
                    foreach (RowPair<DataRow, DataRow> pair in pairsByIndex[index])
                    {
                        // Overwrites any target set earlier, so when table 1 repeats an index, the
                        // last of those rows wins.
                        pair.Target = row;
                    }

                    continue;
                }

                // A target row with no source of its own becomes a pair whose source and target
                // are both that row, so its DRALAVEL_action decides its entry.
                pairs.Add(new RowPair<DataRow, DataRow>(row, row));
            }
        }

        foreach (RowPair<DataRow, DataRow> pair in pairs)
        {
            DataRow source = pair.Source;
            DataRow target = pair.Target;
            AuditEntry auditEntry = null;

            // Only INSERT and UPDATE get entries here; any other action value adds a null entry. A
            // source row with no matching target keeps a null Target.
            if (source["DRALAVEL_action"].ToString() == "INSERT")
            {
                auditEntry = new AuditEntry() { TableName = bulkOperation.InternalAction.TableName, Date = DateTime.Now, Action = AuditActionType.Insert, Values = new List<AuditEntryItem>() };

                foreach (ColumnDescriptor column in bulkOperation.InternalAction.ColumnsResultInsert)
                {
                    object newValue = source[column.Formula + "_zzzinserted"];
                    auditEntry.Values.Add(new AuditEntryItem() { ColumnName = column.Formula, NewValue = newValue });
                }
            }
            else if (source["DRALAVEL_action"].ToString() == "UPDATE")
            {
                auditEntry = new AuditEntry() { TableName = bulkOperation.InternalAction.TableName, Date = DateTime.Now, Action = AuditActionType.Update, Values = new List<AuditEntryItem>() };

                foreach (ColumnDescriptor column in bulkOperation.InternalAction.ColumnsResultUpdate)
                {
                    object oldValue = source[column.Formula + "_zzzdeleted"];
                    object newValue = target[column.Formula + "_zzzinserted"];
                    auditEntry.Values.Add(new AuditEntryItem() { ColumnName = column.Formula, OldValue = oldValue, NewValue = newValue });
                }
            }

            bulkOperation.AuditEntries.Add(auditEntry);
        }
    }

    /// <summary>
    /// Each call returns a new connection holder built from the operation;
    /// ResolveErrorDropTemporaryTable disposes the one it receives.
    /// </summary>
    public override ConnectionHolder GetConnectionContainer(BulkOperationContext action)
    {
        return new StringConnectionOpenerThree(action.Operation);
    }

    /// <summary>
    /// The copy shares the connection, transaction and timeout but no text or parameters, so the
    /// SqlBuilder method that follows must supply complete SQL.
    /// </summary>
    public DbCommand CloneCommand(DbCommand command)
    {
        DbCommand clone = command.Connection.CreateCommand();
        clone.Transaction = command.Transaction;
        clone.CommandTimeout = command.CommandTimeout;
        return clone;
    }

    public virtual void ExecuteBulkCopyTableDirect(BulkOperationContext action)
    {
        ExecuteBulkCopyTableDirect(action, action.Schema.Connection, action.Transaction);
    }

    /// <summary>
    /// A null connection falls back to the schema's connection. Entities are written straight into
    /// the target table using the ColumnsTableDirect columns.
    /// </summary>
    public virtual void ExecuteBulkCopyTableDirect(BulkOperationContext action, DbConnection connection, DbTransaction transaction)
    {
        BulkOperation bulkOperation = action.Operation;

        if (connection == null)
        {
            connection = action.Schema.Connection;
        }

        BulkLoaders.WriteWithOracleBulkCopy(connection, bulkOperation.InternalAction.TableName, bulkOperation.InternalAction.ColumnsTableDirect.ToArray(), action.Entities);
    }

    /// <summary>
    /// nbRetry counts retries already made and is handed back through the lambda, so
    /// InvokeWithRetry can stop after its limit.
    /// </summary>
    public virtual DataTable ExecuteDataTable(DbCommand command, BulkOperation bulkOperation, int nbRetry = 0)
    {
        try
        {
            DataTable dt = new DataTable();

            if (bulkOperation.Log != null || bulkOperation.Verbose)
            {
                bulkOperation.LogCommandStart(command);
            }

            // The adapter only fills dt from SelectCommand; it is disposed, but the command stays
            // open for the caller to reuse.
            using (DbDataAdapter adapter = DataAdapterFactory.CreateOracleAdapter())
            {
                adapter.SelectCommand = command;
                adapter.Fill(dt);
            }

            if (bulkOperation.Log != null || bulkOperation.Verbose)
            {
                bulkOperation.LogCommandComplete(command, dt.Rows.Count + " rows");
            }

            return dt;
        }
        catch (SqlException ex)
        {
            // A transient error re-enters this same method with the next retry count; any other
            // error is logged, when logging is on, and rethrown unchanged.
            if (TransientErrorExtensions.IsTransient(ex))
            {
                return SqlServerBulkProvider2.InvokeWithRetry<DataTable>(bulkOperation, nbRetry, ex, (i) => ExecuteDataTable(command, bulkOperation, i));
            }

            if (bulkOperation.Log != null || bulkOperation.Verbose)
            {
                bulkOperation.LogSqlExceptionComplete(ex);
            }

            throw;
        }
    }

    /// <summary>
    /// Unlike ExecuteDataTable, this has no retry path: any exception from the command goes
    /// straight to the caller.
    /// </summary>
    public virtual int ExecuteNonQuery(DbCommand command, BulkOperation bulkOperation, int nbRetry = 0)
    {
        if (bulkOperation.Log != null || bulkOperation.Verbose)
        {
            bulkOperation.LogCommandStart(command);
        }

        int affected = command.ExecuteNonQuery();

        if (bulkOperation.Log != null || bulkOperation.Verbose)
        {
            // Logs the affected-row count, which is the value that ExecuteNonQuery on the command
            // reports.
            bulkOperation.LogCommandComplete(command, affected.ToString());
        }

        return affected;
    }

    public virtual void ExecuteTemporaryTableInsert(BulkOperationContext action)
    {
        ExecuteTemporaryTableInsert(action, action.Schema.Connection, action.Transaction, 0);
    }

    /// <summary>
    /// An insert operation loads ColumnsInput, and every other action type loads
    /// ColumnsInputAllowIdentity, so identity values reach the temporary table for update, merge
    /// and delete. Rows go to BaseTableName, the temporary table, and the method always returns
    /// true.
    /// </summary>
    public virtual bool ExecuteTemporaryTableInsert(BulkOperationContext action, DbConnection connection, DbTransaction transaction, int nbRetry = 0)
    {
        BulkOperation bulkOperation = action.Operation;

        List<ColumnDescriptor> columns;

        if (bulkOperation.ActionType == BulkOperationActionType.Insert)
        {
            columns = bulkOperation.InternalAction.ColumnsInput;
        }
        else
        {
            columns = bulkOperation.InternalAction.ColumnsInputAllowIdentity;
        }

        if (connection == null)
        {
            connection = action.Schema.Connection;
        }

        BulkLoaders.WriteWithOracleBulkCopy(connection, action.BaseTableName, columns.ToArray(), action.Entities);

        return true;
    }

    /// <summary>
    /// Writes generated values back into the entities, one SetValue per identity column per row. An
    /// empty table changes nothing.
    /// </summary>
    internal void ApplyGeneratedKeys(BulkOperationContext action, DataTable dt)
    {
        BulkOperation bulkOperation = action.Operation;

        foreach (DataRow row in dt.Rows)
        {
            // DRALAVEL_INDEX is the row's position in action.Entities. It is how generated values
            // find their way back to the right entity.
            int index = System.Convert.ToInt32(row["DRALAVEL_INDEX"]);
            foreach (ColumnDescriptor column in bulkOperation.InternalAction.ColumnsIdentity)
            {
                object identityValue = row[column.Formula + "_zzzinserted"];
                action.Entities.SetValue(index, column.Accessor, identityValue);
            }
        }
    }

    public override void ResolveBulkCopyTableDirect(BulkOperationContext action)
    {
        ExecuteBulkCopyTableDirect(action);
    }

    public override void ResolveCommandDelete(BulkOperationContext action, DbCommand command)
    {
        SqlBuilder.BuildDeleteCommand(action, command);
    }

    public override void ResolveParameterDelete(BulkOperationContext action, DbCommand command)
    {
        SqlBuilder.BindBatchParameters(action, command);
    }

    /// <summary>
    /// WorkTable gets the captured rows only when UseDataExecuted is set. Generated keys are
    /// skipped when the action type is Delete, even if identity columns exist.
    /// </summary>
    public override void ResolveDeleteExecuted(BulkOperationContext action, DataTable dt)
    {
        if (action.Operation.InternalAction.UseDataExecuted)
        {
            action.WorkTable = dt;
        }

        if (action.Operation.IncludeAudit)
        {
            BuildAuditEntries(action.Operation, dt);
        }

        if (action.Operation.InternalAction.ColumnsIdentity.Count > 0 && action.Operation.ActionType != BulkOperationActionType.Delete)
        {
            ApplyGeneratedKeys(action, dt);
        }
    }

    /// <summary>
    /// The output query runs first and its rows are kept, and then the main statement runs on the
    /// restored text. Without audit or UseDataExecuted, only the main statement runs.
    /// </summary>
    public override void ResolveDelete(BulkOperationContext action, DbCommand command)
    {
        if (action.Operation.IncludeAudit || action.Operation.InternalAction.UseDataExecuted)
        {
            DataTable dt = QueryDataTableWithPreamble(action, command);
            ExecuteNonQuery(command, action.Operation);
            ResolveDeleteExecuted(action, dt);
        }
        else
        {
            ExecuteNonQuery(command, action.Operation);
        }
    }

    /// <summary>
    /// Each tracked table is truncated and then dropped. A failure on one table is swallowed so the
    /// rest are still attempted.
    /// </summary>
    public override void ResolveErrorDropTemporaryTable(BulkOperationContext action)
    {
        using (ConnectionHolder cn = GetConnectionContainer(action))
        {
            using (DbCommand command = cn.Connection.CreateCommand())
            {
                // The new command takes the action's transaction, although the connection comes
                // from the new holder.
                command.CommandTimeout = action.Operation.InternalAction.CommandTimeout;
                command.Transaction = action.Transaction;

                foreach (string strTableName in action.ColumnNameCache.Value)
                {
                    try
                    {
                        ExecuteCleanupSqlText(action, command, strTableName);
                        ExecuteSqlText(action, command, strTableName);
                    }
                    catch (Exception)
                    {
                        // Not Mandatory
                    }
                }
            }
        }
    }

    public override void ResolveCommandInsert(BulkOperationContext action, DbCommand command)
    {
        SqlBuilder.BuildInsertCommand(action, command);
    }

    public override void ResolveParameterInsert(BulkOperationContext action, DbCommand command)
    {
        SqlBuilder.BindRowParameters(action, command);
    }

    /// <summary>
    /// Unlike ResolveDeleteExecuted, this never sets WorkTable.
    /// </summary>
    public override void ResolveInsertExecuted(BulkOperationContext action, DataTable dt)
    {
        if (action.Operation.IncludeAudit)
        {
            BuildAuditEntries(action.Operation, dt);
        }

        if (action.Operation.InternalAction.ColumnsIdentity.Count > 0 && action.Operation.ActionType != BulkOperationActionType.Delete)
        {
            ApplyGeneratedKeys(action, dt);
        }
    }

    /// <summary>
    /// The sequence path needs both a sequence name and some output (audit or identity columns);
    /// without output, the sequence name alone does not choose it.
    /// </summary>
    public override void ResolveInsert(BulkOperationContext action, DbCommand command)
    {
        bool hasOutput = action.Operation.IncludeAudit || action.Operation.InternalAction.ColumnsIdentity.Count > 0;
        bool useSequence = !string.IsNullOrEmpty(action.Operation.InternalAction.SequenceInfo.SequenceName) && hasOutput;

        if (useSequence)
        {
            if (!action.Operation.UseOracleGlobalSequenceIndexTable)
            {
                // A per-operation identity table is created and tracked before the insert runs.
                // With the global table, none is created here.
                ExecuteAndTrackNewTable(action, command);
            }

            ExecuteNonQuery(command, action.Operation);
            // Generated values are read from the identity table after the insert, and before that
            // table is emptied or dropped.
            DataTable dt = QueryClonedCommandTable(action, command);

            if (action.Operation.UseOracleGlobalSequenceIndexTable)
            {
                ExecuteClonedCommand(action, command);
            }
            else
            {
                ExecuteClonedNonQuery(action, command);
            }

            ResolveInsertExecuted(action, dt);
            return;
        }

        // Output is requested but no sequence is set: the insert runs and an empty table is handed
        // on, so no audit entries are added and no keys are applied.
        if (hasOutput)
        {
            ExecuteNonQuery(command, action.Operation);
            DataTable dataTableInserted = new DataTable();
            ResolveInsertExecuted(action, dataTableInserted);
            return;
        }

        ExecuteNonQuery(command, action.Operation);
    }

    public override void ResolveCommandMerge(BulkOperationContext action, DbCommand command)
    {
        SqlBuilder.BuildUpdateCommand(action, command);
    }

    public override void ResolveParameterMerge(BulkOperationContext action, DbCommand command)
    {
        SqlBuilder.BindKeyParameters(action, command);
    }

    /// <summary>
    /// dtExtra holds the merged output. It feeds WorkTable, the audit target rows and the identity
    /// write-back, while firstDataTable supplies only the audit source rows.
    /// </summary>
    public void ProcessMergeResults(BulkOperationContext action, DataTable firstDataTable, DataTable dtExtra)
    {
        if (action.Operation.InternalAction.UseDataExecuted)
        {
            action.WorkTable = dtExtra;
        }

        if (action.Operation.IncludeAudit)
        {
            DataSet dataSet = new DataSet();
            dataSet.Tables.Add(firstDataTable);
            dataSet.Tables.Add(dtExtra);

            BuildAuditEntriesFromDataSet(action.Operation, dataSet);
        }

        // Unlike ResolveDeleteExecuted and ProcessUpdateResults, this applies keys without
        // checking the action type.
        if (action.Operation.InternalAction.ColumnsIdentity.Count > 0)
        {
            ApplyGeneratedKeys(action, dtExtra);
        }
    }

    /// <summary>
    /// Runs in this order on the sequence path: old-value audit read, main statement, insert-all
    /// step, merged output read, then identity-table cleanup. The audit read has to come before the
    /// statement changes the rows.
    /// </summary>
    public override void ResolveMerge(BulkOperationContext action, DbCommand command)
    {
        bool hasOutput = action.Operation.IncludeAudit || action.Operation.InternalAction.ColumnsIdentity.Count > 0;
        bool useSequence = !string.IsNullOrEmpty(action.Operation.InternalAction.SequenceInfo.SequenceName) && hasOutput;

        if (useSequence)
        {
            if (!action.Operation.UseOracleGlobalSequenceIndexTable)
            {
                ExecuteAndTrackNewTable(action, command);
            }

            // Stays an empty table when audit is off; BuildAuditEntriesFromDataSet is only reached
            // when IncludeAudit is set.
            DataTable dataTableInserted = new DataTable();

            if (action.Operation.IncludeAudit)
            {
                dataTableInserted = QueryPreparedTableAfter(action, command);
            }

            ExecuteNonQuery(command, action.Operation);
            ExecutePreparedNonQuery(action, command);
            DataTable dataTableUpdated = QueryWithPreparedText(action, command);

            if (action.Operation.UseOracleGlobalSequenceIndexTable)
            {
                ExecuteClonedCommand(action, command);
            }
            else
            {
                ExecuteClonedNonQuery(action, command);
            }

            ProcessMergeResults(action, dataTableInserted, dataTableUpdated);
            return;
        }

        // Without a sequence, the main statement and the follow-up insert run, with or without
        // output requested, and no output is read back.
        ExecuteNonQuery(command, action.Operation);
        ExecuteRestoringCommandText(action, command);
    }

    public override void ResolvePostAction(BulkOperationContext action)
    {
        // Do Nothing
    }

    public override void ResolvePostBatchAction(BulkOperationContext action)
    {
        // Do Nothing
    }

    public override void ResolvePreAction(BulkOperationContext action)
    {
        // Do Nothing
    }

    public override void ResolvePreBatchAction(BulkOperationContext action)
    {
        // Do Nothing
    }

    /// <summary>
    /// Every call throws, so synchronize operations cannot run through this resolver.
    /// </summary>
    public override void ResolveSynchronize(BulkOperationContext action)
    {
        throw new Exception("BulkSynchronize is not yet supported for Oracle.");
    }

    /// <summary>
    /// Changes and returns the same command object it was given: the transaction, the timeout and
    /// the create-table text.
    /// </summary>
    public override DbCommand GetCommandTemporaryTableCreate(BulkOperationContext action, DbCommand command)
    {
        DbCommand dbCommand = command;

        dbCommand.Transaction = action.Transaction;
        command.CommandTimeout = action.Operation.InternalAction.CommandTimeout;
        SqlBuilder.CreateTempTableCommand(action, command);

        return dbCommand;
    }

    public override DbCommand GetCommandTemporaryTableCreate(BulkOperationContext action)
    {
        DbCommand command = action.Schema.Connection.CreateCommand();
        command.Transaction = action.Transaction;
        command.CommandTimeout = action.Operation.InternalAction.CommandTimeout;

        return GetCommandTemporaryTableCreate(action, command);
    }

    /// <summary>
    /// The created table is recorded only after its create statement succeeds, so error cleanup
    /// handles only tables that exist.
    /// </summary>
    public override void ResolveTemporaryTableCreate(BulkOperationContext action)
    {
        using (DbCommand command = GetCommandTemporaryTableCreate(action))
        {
            ExecuteNonQuery(command, action.Operation);
            action.ColumnNameCache.Value.Add(action.BaseTableName);
        }
    }

    public override DbCommand GetCommandTemporaryTableDrop(BulkOperationContext action, DbCommand command)
    {
        DbCommand dbCommand = command;

        dbCommand.Transaction = action.Transaction;
        command.CommandTimeout = action.Operation.InternalAction.CommandTimeout;
        SqlBuilder.DropTempTableCommand(action, command);

        return dbCommand;
    }

    public override DbCommand GetCommandTemporaryTableDrop(BulkOperationContext action)
    {
        DbCommand command = action.Schema.Connection.CreateCommand();
        command.Transaction = action.Transaction;
        command.CommandTimeout = action.Operation.InternalAction.CommandTimeout;

        return GetCommandTemporaryTableDrop(action, command);
    }

    /// <summary>
    /// The drop command first truncates, with its text restored by ExecuteDropNonQuery, and then
    /// runs the drop. After that the table name leaves the cleanup list.
    /// </summary>
    public override void ResolveTemporaryTableDrop(BulkOperationContext action)
    {
        using (DbCommand command = GetCommandTemporaryTableDrop(action))
        {
            ExecuteDropNonQuery(action, command);
            ExecuteNonQuery(command, action.Operation);
            action.ColumnNameCache.Value.Remove(action.BaseTableName);
        }
    }

    public override void ResolveTemporaryTableInsert(BulkOperationContext action)
    {
        ExecuteTemporaryTableInsert(action);
    }

    public override void ResolveCommandUpdate(BulkOperationContext action, DbCommand command)
    {
        SqlBuilder.BuildUpdateMergeCommand(action, command);
    }

    public override void ResolveParameterUpdate(BulkOperationContext action, DbCommand command)
    {
        SqlBuilder.BindValueParameters(action, command);
    }

    /// <summary>
    /// dataTableInserted holds the old values read before the update, and dataTableUpdated holds
    /// the rows read after it.
    /// </summary>
    public void ProcessUpdateResults(BulkOperationContext action, DataTable dataTableInserted, DataTable dataTableUpdated)
    {
        if (action.Operation.InternalAction.UseDataExecuted)
        {
            action.WorkTable = dataTableUpdated;
        }

        if (action.Operation.IncludeAudit)
        {
            DataSet dataSet = new DataSet();
            dataSet.Tables.Add(dataTableInserted);
            dataSet.Tables.Add(dataTableUpdated);

            BuildAuditEntriesFromDataSet(action.Operation, dataSet);
        }

        if (action.Operation.InternalAction.ColumnsIdentity.Count > 0 && action.Operation.ActionType != BulkOperationActionType.Delete)
        {
            ApplyGeneratedKeys(action, dataTableUpdated);
        }
    }

    /// <summary>
    /// With audit or identity columns, the update is wrapped by a read before it (only when audit
    /// is on) and a read after it. Otherwise only the statement runs.
    /// </summary>
    public override void ResolveUpdate(BulkOperationContext action, DbCommand command)
    {
        if (action.Operation.IncludeAudit || action.Operation.InternalAction.ColumnsIdentity.Count > 0)
        {
            DataTable dataTableInserted = new DataTable();

            if (action.Operation.IncludeAudit)
            {
                dataTableInserted = QueryPreparedTableAfter(action, command);
            }

            ExecuteNonQuery(command, action.Operation);
            DataTable dataTableUpdated = QueryPreparedTable(action, command);
            ProcessUpdateResults(action, dataTableInserted, dataTableUpdated);
        }
        else
        {
            ExecuteNonQuery(command, action.Operation);
        }
    }

    /// <summary>
    /// Pairs an audit source row with its target row; Target stays null until a target row with the
    /// same index is found.
    /// </summary>
    public class RowPair<TSource, TTarget>
    {
        public TSource Source;
        public TTarget Target;

        public RowPair()
        {
        }

        public RowPair(TSource source)
        {
            Source = source;
        }

        public RowPair(TSource source, TTarget target)
        {
            Source = source;
            Target = target;
        }
    }
}
