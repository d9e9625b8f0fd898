/*
 * Runs bulk insert, update, delete and merge commands against MySQL and reconciles their results
 * with the caller's entities. Each Prepare and Bind override hands SQL building and parameter
 * binding to the shared CommandBuilder. The matching After override runs the command, either
 * plainly or by reading its result sets. Result sets feed CreateAuditEntries, which builds audit
 * entries and row counts, and ApplyInsertedValues, which writes output columns back into the
 * source entities by index. For synchronize, OnActionStarting loads the destination keys into the
 * OperationContext, and OnSynchronizeCompleted compares them with the source keys to hard-delete
 * or soft-delete the destination rows that no source row matched.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using GarbeNia;

/// <summary>
/// Represents a bulk operation for MySql.
/// </summary>
internal class MySqlBulkProcessor : BulkOperationExecutor2
{
    /// <summary>
    /// Builds the SQL text and binds the parameters for every Prepare and Bind override below; one
    /// instance serves all calls made on this processor.
    /// </summary>
    internal BulkCommandBuilder2 CommandBuilder = new BulkCommandBuilder2();

    /// <summary>
    /// Release the locks when the action failed.
    /// </summary>
    /// <param name="action">OperationContext</param>
    public override void OnActionFailed(OperationContext action)
    {
        // The connection comes from CreateSessionContext and is disposed when the using block
        // ends, so it is released even if unlocking throws.
        using (var connection = CreateSessionContext(action))
        {
            ReleaseLocks(action, connection);
        }
    }

    /// <summary>
    /// Release the named lock or unlock the tables.
    /// </summary>
    /// <param name="action">OperationContext</param>
    /// <param name="connection">Connection</param>
    public void ReleaseLocks(OperationContext action, DisposableConnectionBase connection)
    {
        // The command reuses the action's timeout and transaction, so the release runs inside the
        // same transaction as the bulk work.
        using (var cm = connection.Connection.CreateCommand())
        {
            cm.CommandTimeout = action.BulkOperation.context.CommandTimeout;
            cm.Transaction = action.Transaction;

            // UseNamedLock is nullable, and .Value throws InvalidOperationException when it holds
            // no value, so it must be set before this runs; when it is true, only the named lock
            // is released.
            if (action.UseNamedLock.Value)
            {
                try
                {
                    var lockName = cm.CreateParameter();
                    lockName.ParameterName = "@zzz_LockName";
                    // A null LockName is sent as DBNull rather than as a null parameter value.
                    lockName.Value = (object)action.LockName ?? DBNull.Value;
                    cm.Parameters.Add(lockName);
                    // SELECT ... INTO stores the RELEASE_LOCK result in a session variable, so the
                    // statement returns no result set for ExecuteNonQuery to leave unread.
                    cm.CommandText = "SELECT RELEASE_LOCK(@zzz_LockName) into @ZZZ_notPrint2;";
                    cm.ExecuteNonQuery();
                }
                catch (Exception ex)
                {
                    // A failure is rethrown, wrapped with the statement text, only while the
                    // connection is not closed; on a closed connection the exception is dropped
                    // and the method returns normally.
                    if (connection.Connection.State != ConnectionState.Closed)
                    {
                        throw new Exception("Oops! The following statement " + cm.CommandText + " failed. One or more tables may still be locked, and the connection remains open.", ex);
                    }
                }

                // Returning here keeps the named-lock path from also issuing UNLOCK TABLES.
                return;
            }

            try
            {
                // Table-lock path: any exception from UNLOCK TABLES is caught and not rethrown, so
                // this branch never throws past the using block.
                cm.CommandText = "UNLOCK TABLES;";
                cm.ExecuteNonQuery();
            }
            catch (Exception)
            {
            }
        }
    }

    /// <summary>
    /// Create the audit entries from the output tables.
    /// </summary>
    /// <param name="bo">BulkOperation</param>
    /// <param name="ds">DataSet</param>
    public void CreateAuditEntries(BulkOperation bo, DataSet ds)
    {
        // The first table holds one row per affected row, with $action, ZZZ_Index and the
        // _zzzdeleted or _zzzinserted columns. The optional second table supplies the _zzzinserted
        // values that pair with UPDATE rows.
        var firstTable = ds.Tables[0];
        var secondTable = ds.Tables.Count > 1 ? ds.Tables[1] : null;
        var pairs = new List<RowPair<DataRow, DataRow>>();
        // Pairs are grouped by ZZZ_Index so that a second-table row can be attached to every
        // first-table row sharing its index, while the pairs list keeps first-table order,
        // duplicates included.
        var pairsByIndex = new Dictionary<int, List<RowPair<DataRow, DataRow>>>();

        foreach (DataRow row in firstTable.Rows)
        {
            // Convert.ToInt32 throws on DBNull or non-numeric text, so every output row must carry
            // a numeric ZZZ_Index.
            var index = Convert.ToInt32(row["ZZZ_Index"]);
            // Both branches add one pair per row; they differ only in whether the index's list
            // already exists.
            if (!pairsByIndex.ContainsKey(index))
            {
                var pair = new RowPair<DataRow, DataRow>(row);
                pairs.Add(pair);
                pairsByIndex.Add(index, new List<RowPair<DataRow, DataRow>>() { pair });
            }
            else
            {
                var indexPairs = pairsByIndex[index];
                var pair = new RowPair<DataRow, DataRow>(row);
                pairs.Add(pair);
                indexPairs.Add(pair);
            }
        }

        if (secondTable != null)
        {
            foreach (DataRow row in secondTable.Rows)
            {
                var index = Convert.ToInt32(row["ZZZ_Index"]);
                // A matched second-table row becomes Second of every pair with that index. For
                // example, two first-table rows with index 5 both receive it. If the second table
                // has two rows with index 5, the later one overwrites the earlier.
                if (pairsByIndex.ContainsKey(index))
                {
                    foreach (var pair in pairsByIndex[index])
                    {
                        pair.Second = row;
                    }

                    continue;
                }

                // An unmatched second-table row that is not an UPDATE becomes its own pair, with
                // the row in First. An unmatched UPDATE row is dropped. A later second-table row
                // with the same index then falls into the ContainsKey branch above and becomes
                // that pair's Second.
                if (row["$action"].ToString() != "UPDATE")
                {
                    var pair = new RowPair<DataRow, DataRow>(row);
                    pairs.Add(pair);
                    pairsByIndex.Add(index, new List<RowPair<DataRow, DataRow>>() { pair });
                }
            }
        }

        foreach (var pair in pairs)
        {
            var row = pair.First;
            var secondRow = pair.Second;
            AuditEntry auditEntry = null;

            // Each pair counts as one affected row, even one whose $action matches none of the
            // branches below.
            bo.SetRowsAffected(NotificationType.CurrentTableRowsAffected, 1);

            // $action is compared exactly and case-sensitively against INSERT, UPDATE and DELETE.
            if (row["$action"].ToString() == "INSERT")
            {
                bo.SetRowsAffected(NotificationType.CurrentTableRowsAffectedInserted, 1);
                auditEntry = new AuditEntry() { TableName = bo.context.DestinationTableName, Date = DateTime.Now, Action = AuditActionType.Insert, Values = new List<AuditEntryItem>() };

                foreach (var columnMapping in bo.context.InsertAuditColumnMappings)
                {
                    // Inserts read new values from "<name>_zzzinserted" through
                    // InsertAuditColumnMappings, a separate list from the AuditColumnMappings used
                    // by updates and deletes.
                    var value = row[columnMapping.Name + "_zzzinserted"];
                    auditEntry.Values.Add(new AuditEntryItem() { ColumnName = columnMapping.Name, NewValue = value });
                }
            }
            else if (row["$action"].ToString() == "UPDATE")
            {
                // An update issued by a synchronize soft delete is counted and audited as
                // SoftDelete rather than Update.
                if (bo.InternalOptions.IsBulkUpdateFromSynchronizeSoftDelete)
                {
                    bo.SetRowsAffected(NotificationType.CurrentTableRowsAffectedSoftDeleted, 1);
                    auditEntry = new AuditEntry() { TableName = bo.context.DestinationTableName, Date = DateTime.Now, Action = AuditActionType.SoftDelete, Values = new List<AuditEntryItem>() };
                }
                else
                {
                    bo.SetRowsAffected(NotificationType.CurrentTableRowsAffectedUpdated, 1);
                    auditEntry = new AuditEntry() { TableName = bo.context.DestinationTableName, Date = DateTime.Now, Action = AuditActionType.Update, Values = new List<AuditEntryItem>() };
                }

                foreach (var columnMapping in bo.context.AuditColumnMappings)
                {
                    // The old value comes from the first-table row and the new value from its
                    // paired second-table row.
                    var oldValue = row[columnMapping.Name + "_zzzdeleted"];
                    // An UPDATE pair without a second-table row throws here, but only when
                    // AuditColumnMappings has at least one entry, because the check sits inside
                    // the loop.
                    if (secondRow == null)
                    {
                        throw new Exception("Oops! a null DataRow has been found in the method 'CreateAuditEntry.CreateAuditEntry'.");
                    }

                    var newValue = secondRow[columnMapping.Name + "_zzzinserted"];
                    auditEntry.Values.Add(new AuditEntryItem() { ColumnName = columnMapping.Name, OldValue = oldValue, NewValue = newValue });
                }
            }
            else if (row["$action"].ToString() == "DELETE")
            {
                bo.SetRowsAffected(NotificationType.CurrentTableRowsAffectedDeleted, 1);
                auditEntry = new AuditEntry() { TableName = bo.context.DestinationTableName, Date = DateTime.Now, Action = AuditActionType.Delete, Values = new List<AuditEntryItem>() };

                foreach (var columnMapping in bo.context.AuditColumnMappings)
                {
                    var oldValue = row[columnMapping.Name + "_zzzdeleted"];
                    auditEntry.Values.Add(new AuditEntryItem() { ColumnName = columnMapping.Name, OldValue = oldValue });
                }
            }

            // Row counts above are recorded whether or not auditing is on; only adding to AuditBag
            // depends on UseAudit. A row with any other action leaves auditEntry null, and that
            // null is added when UseAudit is set.
            if (bo.UseAudit)
            {
                bo.AuditBag.Add(auditEntry);
            }
        }
    }

    /// <summary>
    /// Returns the connection used by the session.
    /// </summary>
    /// <param name="action">OperationContext</param>
    /// <returns>The connection.</returns>
    public override DisposableConnectionBase CreateSessionContext(OperationContext action)
    {
        // A new ProviderConnectionOpener is built from the action's bulk operation on each call;
        // the caller owns it and must dispose it, as OnActionFailed does with using.
        return new ProviderConnectionOpener(action.BulkOperation);
    }

    /// <summary>
    /// Execute the SqlCommand with result.
    /// </summary>
    /// <param name="cmd">Command</param>
    /// <param name="bo">BulkOperation</param>
    /// <returns>The DataSet from cmd.ExecuteReader().</returns>
    public virtual DataSet ExecuteDataSet(DbCommand cmd, BulkOperation bo)
    {
        // ds is always a new, non-null DataSet despite the nullable annotation.
        DataSet? ds = new();
        // ShouldUseStopwatchTiming is checked before and after execution, and the before and after
        // log calls each depend on it.
        if (bo.ShouldUseStopwatchTiming())
        {
            bo.Log_AddLogExecutingSqlCommand(cmd);
        }

        // The reader is disposed as soon as Fill returns, before the completion log, so no open
        // reader remains on the command's connection for the next command.
        using (var reader = cmd.ExecuteReader())
        {
            MySqlDataAdapter.Fill(reader, ds);
        }

        if (bo.ShouldUseStopwatchTiming())
        {
            // The completion log records the number of result tables, for example "2 tables".
            bo.Log_AddLogExecutedSqlCommand(cmd, ds.Tables.Count + " tables");
        }

        return ds;
    }

    /// <summary>
    /// Execute the SqlCommand with result.
    /// </summary>
    /// <param name="cmd">Command</param>
    /// <param name="bo">BulkOperation</param>
    /// <returns>The DataTable from cmd.ExecuteReader().</returns>
    public virtual DataTable ExecuteDataTable(DbCommand cmd, BulkOperation bo)
    {
        // Same flow as ExecuteDataSet, but it fills a single DataTable and logs its row count, for
        // example "15 rows".
        DataTable? ds = new();
        if (bo.ShouldUseStopwatchTiming())
        {
            bo.Log_AddLogExecutingSqlCommand(cmd);
        }

        using (var reader = cmd.ExecuteReader())
        {
            MySqlDataAdapter.Fill(reader, ds);
        }

        if (bo.ShouldUseStopwatchTiming())
        {
            bo.Log_AddLogExecutedSqlCommand(cmd, ds.Rows.Count + " rows");
        }

        return ds;
    }

    /// <summary>
    /// Execute the SqlCommand.
    /// </summary>
    /// <param name="cmd">Command</param>
    /// <param name="bo">BulkOperation</param>
    /// <returns>The number of row affected using cmd.ExecuteNonQuery().</returns>
    public virtual int ExecuteCommand(DbCommand cmd, BulkOperation bo)
    {
        if (bo.ShouldUseStopwatchTiming())
        {
            bo.Log_AddLogExecutingSqlCommand(cmd);
        }

        // The affected-row count from ExecuteNonQuery is both logged as text and returned.
        var i = cmd.ExecuteNonQuery();

        if (bo.ShouldUseStopwatchTiming())
        {
            bo.Log_AddLogExecutedSqlCommand(cmd, i.ToString());
        }

        return i;
    }

    /// <summary>
    /// Copy the inserted values of the output into the entities.
    /// </summary>
    /// <param name="action">OperationContext</param>
    /// <param name="ds">DataSet</param>
    internal void ApplyInsertedValues(OperationContext action, DataSet ds)
    {
        DataRow row1;

        // With exactly two tables, the second holds the output rows; with any other count, the
        // first table is used.
        var dtData = ds.Tables.Count == 2 ? ds.Tables[1] : ds.Tables[0];

        // Callers rename the last table after the ActionType first, so with one or two tables this
        // branch is taken only after a Merge action.
        if (dtData.TableName == BulkOperationActionType.Merge.ToString())
        {
            DataTable dtAll = new();
            // With index tracking on, ResultTable is rebuilt as a list of every index seen, from
            // the first table and from each INSERT row. It is exposed through action, not read here.
            if (action.BulkOperation.context.UseIndexTracking)
            {
                dtAll.Columns.Add(new DataColumn("ZZZ_Index"));
                action.ResultTable = dtAll;
                foreach (DataRow drAll in ds.Tables[0].Rows)
                {
                    var index = Convert.ToInt32(drAll["ZZZ_Index"]);
                    row1 = dtAll.NewRow();
                    row1["ZZZ_Index"] = index;
                    dtAll.Rows.Add(row1);
                }
            }

            // Starts with every index in the inclusive range StartIndex to EndIndex; each UPDATE
            // row removes its own index, and the indexes left over receive the INSERT rows.
            var indexToInsert = new HashSet<int>();

            for (var index = action.StartIndex; index <= action.EndIndex; index++)
            {
                indexToInsert.Add(index);
            }

            List<DataRow> drData = new();
            foreach (DataRow dr in dtData.Rows)
            {
                // INSERT rows are only collected here, because their target index is known only
                // after every UPDATE row has been seen.
                if (dr["$action"].ToString() == "INSERT")
                {
                    drData.Add(dr);

                    if (action.BulkOperation.context.UseIndexTracking)
                    {
                        var index = Convert.ToInt32(dr["ZZZ_Index"]);

                        row1 = dtAll.NewRow();
                        row1["ZZZ_Index"] = index;
                        dtAll.Rows.Add(row1);
                    }
                }
                else if (dr["$action"].ToString() == "UPDATE")
                {
                    var index = Convert.ToInt32(dr["ZZZ_Index"]);
                    indexToInsert.Remove(index);

                    foreach (var columnMapping in action.BulkOperation.context.OutputMappings)
                    {
                        var value = dr[columnMapping.Name + "_zzzinserted"];
                        // An UPDATE row writes each "<name>_zzzinserted" value straight into the
                        // source entity at its own ZZZ_Index.
                        action.Source.SetValue(index, columnMapping.Accessor, value);
                    }
                }
            }

            // Indexes still in the set belong to source rows that no UPDATE row claimed. Sorted
            // ascending, they are paired positionally with the INSERT rows in output order. For
            // example, with StartIndex 0, EndIndex 3 and UPDATEs on indexes 1 and 2, INSERT row 0
            // writes to entity 0 and INSERT row 1 writes to entity 3.
            var indexOf = indexToInsert.ToList();
            indexOf = indexOf.OrderBy(i => i).ToList();

            // The loop runs over the INSERT rows. If there are more INSERT rows than remaining
            // indexes, indexOf[i] throws ArgumentOutOfRangeException; if there are fewer, the
            // highest leftover indexes are left untouched. With no leftover index, no INSERT row
            // is applied.
            if (indexOf.Count > 0)
            {
                for (var i = 0; i < drData.Count; i++)
                {
                    DataRow dr = drData[i];
                    var index = indexOf[i];

                    foreach (var columnMapping in action.BulkOperation.context.OutputMappings)
                    {
                        var value = dr[columnMapping.Name + "_zzzinserted"];
                        action.Source.SetValue(index, columnMapping.Accessor, value);
                    }
                }
            }
        }
        else
        {
            if (action.BulkOperation.context.UseIndexTracking)
            {
                // With index tracking, the output table itself becomes ResultTable; without it,
                // ResultTable is not assigned here.
                action.ResultTable = dtData;
                // For an update that returned two tables, the first table is the one exposed as
                // ResultTable, not the data table.
                if (ds.Tables.Count == 2 && action.BulkOperation.ActionType == BulkOperationActionType.Update)
                {
                    action.ResultTable = ds.Tables[0];
                }
            }

            // Rows with any other action, such as DELETE, are skipped but still advance i. For
            // example, a DELETE at row 0 followed by an INSERT at row 1 sends the insert to entity
            // StartIndex + 1.
            for (var i = 0; i < dtData.Rows.Count; i++)
            {
                row1 = dtData.Rows[i];

                if (row1["$action"].ToString() == "INSERT")
                {
                    // Outside a merge, an INSERT row is mapped by its position in the output. Row
                    // i goes to entity StartIndex + i, so the output order must match the batch
                    // order. UPDATE rows instead carry their own ZZZ_Index.
                    var index = action.StartIndex + i;

                    foreach (var columnMapping in action.BulkOperation.context.OutputMappings)
                    {
                        var value = row1[columnMapping.Name + "_zzzinserted"];
                        action.Source.SetValue(index, columnMapping.Accessor, value);
                    }
                }
                else if (row1["$action"].ToString() == "UPDATE")
                {
                    var index = Convert.ToInt32(row1["ZZZ_Index"]);

                    foreach (var columnMapping in action.BulkOperation.context.OutputMappings)
                    {
                        var value = row1[columnMapping.Name + "_zzzinserted"];
                        action.Source.SetValue(index, columnMapping.Accessor, value);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Prepare the delete command.
    /// </summary>
    /// <param name="action">OperationContext</param>
    /// <param name="cm">Command</param>
    public override void PrepareDeleteCommand(OperationContext action, DbCommand cm)
    {
        // Only the SQL text is built here; AfterDeleteCommand runs it.
        CommandBuilder.AppendDeleteCommand(action, cm);
    }

    /// <summary>
    /// Bind the delete parameters.
    /// </summary>
    /// <param name="action">OperationContext</param>
    /// <param name="cm">Command</param>
    public override void BindDeleteParameters(OperationContext action, DbCommand cm)
    {
        // Parameter binding for this command is handed to the shared CommandBuilder.
        CommandBuilder.BindMergeParameters(action, cm);
    }

    /// <summary>
    /// Execute the delete command.
    /// </summary>
    /// <param name="action">OperationContext</param>
    /// <param name="cm">Command</param>
    public override void AfterDeleteCommand(OperationContext action, DbCommand cm)
    {
        // Output needs at least one output mapping and, for a Delete action, index tracking as
        // well. For example, a Delete with two output mappings and no tracking gives hasOutput
        // false.
        var hasOutput = action.BulkOperation.context.OutputMappings.Count > 0 && (action.BulkOperation.ActionType != BulkOperationActionType.Delete || action.BulkOperation.context.UseIndexTracking);

        // Result sets are read only when auditing or output needs them; otherwise the command runs
        // as a plain non-query.
        if (action.BulkOperation.UseAudit || hasOutput)
        {
            DataSet? ds = ExecuteDataSet(cm, action.BulkOperation);

            if (action.BulkOperation.UseAudit)
            {
                CreateAuditEntries(action.BulkOperation, ds);
            }

            // With auditing but no output, the result set serves only the audit entries.
            if (!hasOutput)
            {
                return;
            }

            // Renaming the last table lets ApplyInsertedValues pick its Merge branch only for
            // merge actions.
            ds.Tables[ds.Tables.Count - 1].TableName = action.BulkOperation.ActionType.ToString();
            ApplyInsertedValues(action, ds);
            return;
        }

        // The affected-row count returned by ExecuteCommand is not used here.
        ExecuteCommand(cm, action.BulkOperation);
    }

    /// <summary>
    /// Prepare the insert command.
    /// </summary>
    /// <param name="action">OperationContext</param>
    /// <param name="cm">Command</param>
    public override void PrepareInsertCommand(OperationContext action, DbCommand cm)
    {
        // Only the SQL text is built here; AfterInsertCommand runs it.
        CommandBuilder.AppendInsertCommand(action, cm);
    }

    /// <summary>
    /// Bind the insert parameters.
    /// </summary>
    /// <param name="action">OperationContext</param>
    /// <param name="cm">Command</param>
    public override void BindInsertParameters(OperationContext action, DbCommand cm)
    {
        // Parameter binding for this command is handed to the shared CommandBuilder.
        CommandBuilder.BindUpdateParameters(action, cm);
    }

    /// <summary>
    /// Execute the insert command.
    /// </summary>
    /// <param name="action">OperationContext</param>
    /// <param name="cm">Command</param>
    public override void AfterInsertCommand(OperationContext action, DbCommand cm)
    {
        // && binds tighter than ||, so this reads UseAudit || (output mappings exist && action is
        // not Delete); unlike AfterDeleteCommand, index tracking plays no part.
        if (action.BulkOperation.UseAudit || action.BulkOperation.context.OutputMappings.Count > 0 && action.BulkOperation.ActionType != BulkOperationActionType.Delete)
        {
            DataSet? ds = ExecuteDataSet(cm, action.BulkOperation);

            if (action.BulkOperation.UseAudit)
            {
                CreateAuditEntries(action.BulkOperation, ds);
            }

            // This is the negation of the output half of the test above, so an audit-only run
            // stops after the audit entries.
            if (action.BulkOperation.context.OutputMappings.Count <= 0 || action.BulkOperation.ActionType == BulkOperationActionType.Delete)
            {
                return;
            }

            ds.Tables[ds.Tables.Count - 1].TableName = action.BulkOperation.ActionType.ToString();
            ApplyInsertedValues(action, ds);
            return;
        }

        ExecuteCommand(cm, action.BulkOperation);
    }

    /// <summary>
    /// Prepare the merge command.
    /// </summary>
    /// <param name="action">OperationContext</param>
    /// <param name="cm">Command</param>
    public override void PrepareMergeCommand(OperationContext action, DbCommand cm)
    {
        // Only the SQL text is built here; AfterMergeCommand runs it.
        CommandBuilder.AppendMergeCommand(action, cm);
    }

    /// <summary>
    /// Bind the merge parameters.
    /// </summary>
    /// <param name="action">OperationContext</param>
    /// <param name="cm">Command</param>
    public override void BindMergeParameters(OperationContext action, DbCommand cm)
    {
        // Parameter binding for this command is handed to the shared CommandBuilder.
        CommandBuilder.BindInsertParameters(action, cm);
    }

    /// <summary>
    /// Execute the merge command.
    /// </summary>
    /// <param name="action">OperationContext</param>
    /// <param name="cm">Command</param>
    public override void AfterMergeCommand(OperationContext action, DbCommand cm)
    {
        // A synchronize batch with no incoming rows (EndIndex of -1 or less) has nothing to
        // execute or reconcile, so it returns before running the command.
        if (action.BulkOperation.ActionType == BulkOperationActionType.Synchronize && action.EndIndex <= -1)
        {
            return;
        }

        // Same precedence as in AfterInsertCommand: UseAudit, or output mappings with a non-Delete
        // action.
        if (action.BulkOperation.UseAudit || action.BulkOperation.context.OutputMappings.Count > 0 && action.BulkOperation.ActionType != BulkOperationActionType.Delete)
        {
            DataSet? ds = ExecuteDataSet(cm, action.BulkOperation);

            var hasOutput = action.BulkOperation.context.OutputMappings.Count > 0;
            var needIndex = action.BulkOperation.UseAudit || action.BulkOperation.context.UseIndexTracking;
            // Change tracking applies when the destination has no identity column, or when
            // IsSingleKeyMatch is set and true; a null IsSingleKeyMatch counts as false.
            var changeTrackingEnabled = action.BulkOperation.context.DestinationTable.IdentityColumn == null
                                        || (action.IsSingleKeyMatch.HasValue && action.IsSingleKeyMatch.Value);

            var importOutput = false;

            // This pass reads the last two tables. The second-to-last lists the ZZZ_Index values
            // the merge changed, and the last is the output whose TOCHECK rows get resolved, so at
            // least two tables must be present.
            if ((needIndex || (hasOutput && action.BulkOperation.OutputInsertedOnly)) && changeTrackingEnabled)
            {
                var mergeChangedTable = ds.Tables[ds.Tables.Count - 2];
                var mergeOutputTable = ds.Tables[ds.Tables.Count - 1];

                var indexInMerge = new HashSet<int>();

                foreach (DataRow drInMerge in mergeChangedTable.Rows)
                {
                    indexInMerge.Add(Convert.ToInt32(drInMerge["ZZZ_Index"]));
                }

                foreach (DataRow drOutput in mergeOutputTable.Rows)
                {
                    // Only rows marked TOCHECK, in any letter case, are reclassified; other rows
                    // keep their action.
                    if (!drOutput["$action"].ToString().Equals("TOCHECK", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    var index = Convert.ToInt32(drOutput["ZZZ_Index"]);
                    // For example, if the changed table holds indexes 4 and 9, a TOCHECK row with
                    // index 4 becomes UPDATE and one with index 7 becomes INSERT.
                    if (indexInMerge.Contains(index))
                    { // in Merge
                        drOutput["$action"] = "UPDATE";
                    }
                    else
                    { // not in Merge
                        drOutput["$action"] = "INSERT";
                    }
                }

                // With OutputInsertedOnly, UPDATE rows are removed from the output, so both
                // auditing and ApplyInsertedValues see only inserts. The rows are collected first
                // and removed afterwards, because removing during the indexed loop would skip
                // rows.
                if (action.BulkOperation.OutputInsertedOnly)
                {
                    List<DataRow> updatedRows = new();
                    for (var i = 0; i < mergeOutputTable.Rows.Count; i++)
                    {
                        DataRow row = mergeOutputTable.Rows[i];
                        if (row["$action"].ToString() == "UPDATE")
                        {
                            updatedRows.Add(row);
                        }
                    }

                    // Remove the update
                    foreach (var row in updatedRows)
                    {
                        mergeOutputTable.Rows.Remove(row);
                    }
                }
            }
            else
            {
                // Without a change-tracking pass, the actions are reconciled by merging the
                // output rows (the inserted ones) into the merge table (the updated ones).
                importOutput = needIndex || hasOutput;

                // With a single result table, there is no separate output table to import, so the
                // import is skipped. Indexing Count - 2 would fail on a one-table set.
                if (importOutput && ds.Tables.Count == 1)
                {
                    importOutput = false;
                }
            }

            if (importOutput)
            {
                // The output rows are appended to the merge table, so one table carries both
                // updated and inserted rows.
                var mergeTable = ds.Tables[ds.Tables.Count - 2];
                var tableMergeOutput = ds.Tables[ds.Tables.Count - 1];
                // Removing the output table first leaves the merge table as the last table, which
                // the rename below and ApplyInsertedValues then use; ImportRow copies values into
                // columns with matching names.
                ds.Tables.Remove(tableMergeOutput);
                foreach (DataRow row in tableMergeOutput.Rows)
                {
                    mergeTable.ImportRow(row);
                }
            }

            // Auditing runs after reclassification or import, so entries reflect the resolved
            // INSERT and UPDATE actions.
            if (action.BulkOperation.UseAudit)
            {
                CreateAuditEntries(action.BulkOperation, ds);
            }

            if (action.BulkOperation.context.OutputMappings.Count > 0 && action.BulkOperation.ActionType != BulkOperationActionType.Delete)
            {
                // After an import the renamed table is the merge table; after the tracking pass it
                // is the output table.
                ds.Tables[ds.Tables.Count - 1].TableName = action.BulkOperation.ActionType.ToString();
                ApplyInsertedValues(action, ds);
                return;
            }
        }
        else
        {
            // Without auditing or output, the command runs as a plain non-query and its count is
            // not used.
            ExecuteCommand(cm, action.BulkOperation);
        }
    }

    /// <summary>
    /// Create the key tables and load the destination keys.
    /// </summary>
    /// <param name="action">OperationContext</param>
    public override void OnActionStarting(OperationContext action)
    {
        // Any subset key mapping switches on a second key table and the subset filtering in
        // OnSynchronizeCompleted.
        var use_subset = action.BulkOperation.context.SubsetKeyMappings.Count > 0;

        // SourceTable gets one column per primary key, named by destination name; this method only
        // creates its columns, and OnSynchronizeCompleted reads its rows.
        var outputTable = new DataTable();
        action.SourceTable = outputTable;
        foreach (var destinationColumn in action.BulkOperation.context.PrimaryKeyColumns)
        {
            outputTable.Columns.Add(destinationColumn.DestinationName);
        }

        if (use_subset)
        {
            var outputTableFull = new DataTable();
            foreach (var destinationColumn in action.BulkOperation.context.SubsetKeyMappings)
            {
                // Each subset column is named SubsetPrefix plus the mapping name, the same alias
                // the SELECT below gives it, so OnSynchronizeCompleted can recognise these columns
                // in the loaded destination table.
                outputTableFull.Columns.Add(BulkTableProvider.SubsetPrefix + destinationColumn.Name);
            }

            action.SubsetTable = outputTableFull;
        }

        // This loads the distinct destination keys, plus subset columns when present, optionally
        // restricted by the synchronize filter formula. OnSynchronizeCompleted later compares them
        // against the keys in SourceTable.
        var sql = "SELECT DISTINCT @(Model.PrimaryKeys) FROM @(Model.DestinationTable) AS DestinationTable @(Model.DestinationTableFilterFormula)";

        // For primary keys Id and Code, this becomes "Id, Code"; each subset mapping then appends
        // ", <destination name> AS <SubsetPrefix><name>".
        var sqlSelectColumns = string.Join(", ", action.BulkOperation.context.PrimaryKeyColumns.Select(i => i.DestinationName));
        if (use_subset)
        {
            sqlSelectColumns += ", " + string.Join(", ", action.BulkOperation.context.SubsetKeyMappings.Select(i => i.DestinationName + " AS " + BulkTableProvider.SubsetPrefix + i.Name));
        }

        // A null or empty filter formula replaces its placeholder with empty text, so the query
        // has no WHERE clause.
        var sqlFilter = string.IsNullOrEmpty(action.BulkOperation.SynchronizeDeleteDestinationTableFilterFormula) ? "" : "WHERE " + action.BulkOperation.SynchronizeDeleteDestinationTableFilterFormula;

        // The placeholders are filled by text replacement, not by parameters, so the key names,
        // table name and filter formula become part of the SQL text.
        sql = sql.Replace("@(Model.PrimaryKeys)", sqlSelectColumns).Replace("@(Model.DestinationTable)", action.BulkOperation.context.DestinationTableName).Replace("@(Model.DestinationTableFilterFormula)", sqlFilter);

        // The query runs on the action's connection scope inside the action's transaction, with
        // the operation's timeout.
        var cm = action.ConnectionScope.Connection.CreateCommand();
        cm.CommandTimeout = action.BulkOperation.context.CommandTimeout;
        cm.CommandText = sql;
        cm.Transaction = action.Transaction;

        DataTable? dt = ExecuteDataTable(cm, action.BulkOperation);
        // The loaded keys become DestinationTable, which OnSynchronizeCompleted later reads
        // alongside SourceTable and SubsetTable.
        action.DestinationTable = dt;
    }

    /// <summary>
    /// Delete or soft delete the destination rows that are not in the source.
    /// </summary>
    /// <param name="action">OperationContext</param>
    public override void OnSynchronizeCompleted(OperationContext action)
    {
        // The casts expect the DataTables set up in OnActionStarting; any other type throws
        // InvalidCastException.
        DataTable localTable = (DataTable)action.SourceTable;
        DataTable permanentTable = (DataTable)action.DestinationTable;
        DataTable? subsetTable = null;

        var filterOnSubset = action.BulkOperation.context.SubsetKeyMappings.Count > 0;
        if (filterOnSubset)
        {
            subsetTable = (DataTable)action.SubsetTable;
        }

        // Maps each destination row's joined key text to the row; the entries left after source
        // keys are removed are the rows to delete.
        Dictionary<string, DataRow> storeTable = new();
        if (permanentTable.Rows.Count > 0)
        {
            foreach (DataRow row in permanentTable.Rows)
            {
                var values = new List<string>();
                foreach (DataColumn col in permanentTable.Columns)
                {
                    // With a subset, the destination key is built only from the subset columns,
                    // while the source key below uses every localTable column. The two keys match
                    // only when those columns line up in order.
                    if (filterOnSubset && !action.BulkOperation.context.SubsetKeyMappings.Select(x => BulkTableProvider.SubsetPrefix + x.Name).Contains(col.ColumnName, StringComparer.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    // DBNull becomes an empty string, and the values are joined with ";zzz;" to
                    // form the key.
                    values.Add(row[col] != DBNull.Value ? row[col].ToString() : "");
                }

                // A row whose key values are all empty or null is skipped; for example, two empty
                // values join to "" and are never stored.
                if (!string.IsNullOrEmpty(string.Join("", values)))
                {
                    var key = string.Join(";zzz;", values);
                    // Two destination rows with the same joined key make Dictionary.Add throw
                    // ArgumentException.
                    storeTable.Add(key, row);
                }
            }
            foreach (DataRow row in localTable.Rows)
            {
                var values = new List<string>();
                foreach (DataColumn col in localTable.Columns)
                {
                    values.Add(row[col] != DBNull.Value ? row[col].ToString() : "");
                }

                if (!string.IsNullOrEmpty(string.Join("", values)))
                {
                    var key = string.Join(";zzz;", values);
                    // Remove does nothing for a key that is absent, so source keys with no
                    // destination row are ignored.
                    storeTable.Remove(key);
                }
            }
        }

        // For example, destination keys 1, 2, 3 and source keys 2, 3, 4 leave only the row for key
        // 1.
        var rowsToDelete = storeTable.Select(x => x.Value).ToList();

        if (filterOnSubset)
        {
            // With a subset, only destination rows whose subset values appear in SubsetTable may
            // be deleted. sourceKeys groups destination rows by their subset-column values, and
            // destKeys collects the value combinations found in SubsetTable.
            var sourceKeys = new Dictionary<string, List<DataRow>>();
            var destKeys = new HashSet<string>();

            if (permanentTable.Rows.Count > 0)
            {
                foreach (DataRow row in permanentTable.Rows)
                {
                    var values = new List<string>();
                    foreach (DataColumn col in permanentTable.Columns)
                    {
                        if (action.BulkOperation.context.SubsetKeyMappings.Select(x => BulkTableProvider.SubsetPrefix + x.Name).Contains(col.ColumnName, StringComparer.OrdinalIgnoreCase))
                        {
                            values.Add(row[col] != DBNull.Value ? row[col].ToString() : "");
                        }
                    }
                    // Unlike the first pass, rows whose subset values are all empty are not
                    // skipped here; they group under the empty key.
                    var key = string.Join(";zzz;", values);

                    List<DataRow> rows = null;
                    if (sourceKeys.TryGetValue(key, out rows))
                    {
                        rows.Add(row);
                    }
                    else
                    {
                        sourceKeys.Add(key, new List<DataRow>() { row });
                    }
                }
            }
            if (subsetTable.Rows.Count > 0)
            {
                foreach (DataRow row in subsetTable.Rows)
                {
                    var values = new List<string>();
                    foreach (DataColumn col in subsetTable.Columns)
                    {
                        values.Add(row[col] != DBNull.Value ? row[col].ToString() : "");
                    }
                    var key = string.Join(";zzz;", values);
                    if (!destKeys.Contains(key))
                    {
                        destKeys.Add(key);
                    }
                }
            }

            // Groups whose subset values are missing from SubsetTable have all their rows taken
            // out of rowsToDelete. For example, with destination rows in regions A and B and only
            // A in SubsetTable, the B rows are kept.
            foreach (var sourceKey in sourceKeys)
            {
                if (destKeys.Contains(sourceKey.Key))
                {
                    continue;
                }

                foreach (var row in sourceKey.Value)
                {
                    rowsToDelete.Remove(row);
                }
            }
        }

        // A non-empty soft-delete formula turns the deletion into a BulkUpdate flagged
        // IsBulkUpdateFromSynchronizeSoftDelete, which CreateAuditEntries counts as SoftDelete.
        if (!string.IsNullOrEmpty(action.BulkOperation.SynchronizeSoftDeleteFormula))
        {
            // The nested operation takes the parent's transaction, connection and batch size, and
            // uses the selected destination rows as its data source.
            var softDeleteOperation = new BulkOperation
            {
                Transaction = action.Transaction,
                DestinationTableName = action.BulkOperation.context.DestinationTableName,
                BatchSize = action.BulkOperation.BatchSize,
                DataSource = rowsToDelete,
                Connection = action.ConnectionScope.Connection,
                SynchronizeSoftDeleteFormula = action.BulkOperation.SynchronizeSoftDeleteFormula,
                InternalOptions =
                {
                    IsBulkUpdateFromSynchronizeSoftDelete = true
                }
            };

            // The parent's audit list, result info, notification builder and progress handler are
            // passed on only when the parent uses each of them.
            if (action.BulkOperation.UseAudit)
            {
                softDeleteOperation.UseAudit = true;
                softDeleteOperation.AuditEntries = action.BulkOperation.AuditEntries;
            }
            if (action.BulkOperation.UseRowsAffected)
            {
                softDeleteOperation.UseRowsAffected = true;
                softDeleteOperation.ResultInfo = action.BulkOperation.ResultInfo;
            }
            if (action.BulkOperation.NotificationsEnabled)
            {
                softDeleteOperation.NotificationsEnabled = true;
                softDeleteOperation._internalExecutionPerformedStringBuilder = action.BulkOperation._internalExecutionPerformedStringBuilder;
            }
            if (action.BulkOperation.ProgressHandler != null)
            {
                softDeleteOperation.ProgressHandler = action.BulkOperation.ProgressHandler;
            }

            // Every destination column is mapped, or with a subset only the prefixed subset
            // columns, so in that case the primary key columns are not mapped.
            foreach (DataColumn col in permanentTable.Columns)
            {
                if (filterOnSubset && !action.BulkOperation.context.SubsetKeyMappings.Select(x => BulkTableProvider.SubsetPrefix + x.Name).Contains(col.ColumnName, StringComparer.OrdinalIgnoreCase))
                {
                    continue;
                }

                softDeleteOperation.ColumnMappings.Add(col.ColumnName, true);
            }

            // use soft delete
            softDeleteOperation.BulkUpdate();
            // Returning here keeps the hard delete below from also running.
            return;
        }

        // Without a soft-delete formula, the same selected rows are hard-deleted through a nested
        // BulkDelete that shares the same parent settings.
        var bo = new BulkOperation()
        {
            Transaction = action.Transaction,
            DestinationTableName = action.BulkOperation.context.DestinationTableName,
            BatchSize = action.BulkOperation.BatchSize,
            DataSource = rowsToDelete,
            Connection = action.ConnectionScope.Connection,
        };

        if (action.BulkOperation.UseAudit)
        {
            bo.UseAudit = true;
            bo.AuditEntries = action.BulkOperation.AuditEntries;
        }

        if (action.BulkOperation.UseRowsAffected)
        {
            bo.UseRowsAffected = true;
            bo.ResultInfo = action.BulkOperation.ResultInfo;
        }

        if (action.BulkOperation.NotificationsEnabled)
        {
            bo.NotificationsEnabled = true;
            bo._internalExecutionPerformedStringBuilder = action.BulkOperation._internalExecutionPerformedStringBuilder;
        }

        if (action.BulkOperation.ProgressHandler != null)
        {
            bo.ProgressHandler = action.BulkOperation.ProgressHandler;
        }

        // The columns are chosen by the same rule as for the soft delete above.
        foreach (DataColumn col in permanentTable.Columns)
        {
            if (filterOnSubset && !action.BulkOperation.context.SubsetKeyMappings.Select(x => BulkTableProvider.SubsetPrefix + x.Name).Contains(col.ColumnName, StringComparer.OrdinalIgnoreCase))
            {
                continue;
            }

            bo.ColumnMappings.Add(col.ColumnName, true);
        }

        // hard delete
        bo.BulkDelete();
    }

    /// <summary>
    /// Prepare the update command.
    /// </summary>
    /// <param name="action">OperationContext</param>
    /// <param name="cm">Command</param>
    public override void PrepareUpdateCommand(OperationContext action, DbCommand cm)
    {
        // Only the SQL text is built here; AfterUpdateCommand runs it.
        CommandBuilder.AppendUpdateCommand(action, cm);
    }

    /// <summary>
    /// Bind the update parameters.
    /// </summary>
    /// <param name="action">OperationContext</param>
    /// <param name="cm">Command</param>
    public override void BindUpdateParameters(OperationContext action, DbCommand cm)
    {
        // Parameter binding for this command is handed to the shared CommandBuilder.
        CommandBuilder.BindDeleteParameters(action, cm);
    }

    /// <summary>
    /// Execute the update command.
    /// </summary>
    /// <param name="action">OperationContext</param>
    /// <param name="cm">Command</param>
    public override void AfterUpdateCommand(OperationContext action, DbCommand cm)
    {
        // Same precedence and flow as AfterInsertCommand: read result sets for auditing or output,
        // otherwise run a plain non-query.
        if (action.BulkOperation.UseAudit || action.BulkOperation.context.OutputMappings.Count > 0 && action.BulkOperation.ActionType != BulkOperationActionType.Delete)
        {
            DataSet? ds = ExecuteDataSet(cm, action.BulkOperation);

            if (action.BulkOperation.UseAudit)
            {
                CreateAuditEntries(action.BulkOperation, ds);
            }

            if (action.BulkOperation.context.OutputMappings.Count <= 0 || action.BulkOperation.ActionType == BulkOperationActionType.Delete)
            {
                return;
            }

            ds.Tables[ds.Tables.Count - 1].TableName = action.BulkOperation.ActionType.ToString();
            ApplyInsertedValues(action, ds);
            return;
        }

        ExecuteCommand(cm, action.BulkOperation);
    }

    /// <summary>
    /// A pair of values.
    /// </summary>
    public class RowPair<T0, T1>
    {
        /// <summary>
        /// Set by both non-default constructors; in CreateAuditEntries this is a first-table row,
        /// or an unmatched non-UPDATE second-table row.
        /// </summary>
        public T0 First;
        /// <summary>
        /// Stays at its default, null for DataRow, until a second-table row with the same ZZZ_Index
        /// is attached.
        /// </summary>
        public T1 Second;

        public RowPair()
        {
        }

        public RowPair(T0 first)
        {
            First = first;
        }

        public RowPair(T0 first, T1 second)
        {
            First = first;
            Second = second;
        }
    }
}
