/*
 * Runs the PostgreSQL side of a bulk operation. It builds and executes delete, insert, update,
 * merge and synchronize commands, streams entity rows into the main table or a working table with
 * binary COPY, and maps returned rows back into audit entries and entity output values. Command
 * text and parameters come from the shared commandBuilder field. Each Resolve* override either
 * fetches a result table or runs a plain non-query, depending on whether audit logging or output
 * columns need returned rows. Fetched tables then pass through the matching *Executed method,
 * which stores the work table, writes audit entries and pushes output values back to entities by
 * ZZZ_Index.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Reflection;
using System.Threading;
using ReflectionHelpers;
using GarbeNia;

internal class PostgresBulkResolver : BaseActionExecutor
{
    /// <summary>
    /// One builder instance serves every Resolve* and GetCommand* call on this resolver; each
    /// Build*, Prepare* and Append* call receives the DbCommand it should fill.
    /// </summary>
    private readonly BulkCommandBuilder2 commandBuilder = new BulkCommandBuilder2();

    #region Action Process

    public void PrepareOperation(BulkOperation action)
    {
        // does nothing
    }

    public void WaitBetweenBatches(BulkOperationContext action, BulkOperation bulkOperation)
    {
        // Blocks the calling thread between batches for whatever CommandSleep holds, so a zero
        // value adds no real delay.
        Thread.Sleep(bulkOperation.CommandSleep);
    }

    /// <summary>
    /// Produces exactly one entry in AuditEntries per row of executed, in row order, so the entry
    /// count always equals the row count. Insert rows record every column's new value, update rows
    /// record key columns with old and new values, delete rows record key columns with old values
    /// only, and any other action value adds a null entry.
    /// </summary>
    public void WriteAuditEntries(BulkOperation action, DataTable executed)
    {
        foreach (DataRow row in executed.Rows)
        {
            // The returned table must carry a "$action" column. The comparison is exact and
            // case-sensitive, so a lower-case "insert" falls through to the null entry below.
            if (row["$action"].ToString() == "INSERT")
            {
                AuditEntry ae = new AuditEntry();
                ae.TableName = action.MainEntity.TableName;
                // DateTime.Now is local time and is read separately for each row, so entries from
                // one batch can carry slightly different timestamps.
                ae.Date = DateTime.Now;
                ae.Action = AuditActionType.Insert;

                ae.Values = new List<AuditEntryItem>();
                // Inserts walk all Columns, not just the keys. For columns Id and Name, the row
                // must contain Id_zzzinserted and Name_zzzinserted, and both values are recorded.
                foreach (ColumnDescriptor cp in action.MainEntity.Columns)
                {
                    object value = row[cp.Formula + "_zzzinserted"];
                    ae.Values.Add(new AuditEntryItem() { ColumnName = cp.Formula, NewValue = value });
                }

                action.AuditEntries.Add(ae);
                continue;
            }
            if (row["$action"].ToString() == "UPDATE")
            {
                AuditEntry ae = new AuditEntry();
                ae.TableName = action.MainEntity.TableName;
                ae.Date = DateTime.Now;
                ae.Action = AuditActionType.Update;

                ae.Values = new List<AuditEntryItem>();
                // Updates record only key columns, each with its "_zzzdeleted" and "_zzzinserted"
                // value, so changes to non-key columns do not appear in the entry.
                foreach (ColumnDescriptor cp in action.MainEntity.ColumnsKey)
                {
                    object valueOld = row[cp.Formula + "_zzzdeleted"];
                    object valueNew = row[cp.Formula + "_zzzinserted"];
                    ae.Values.Add(new AuditEntryItem() { ColumnName = cp.Formula, OldValue = valueOld, NewValue = valueNew });
                }

                action.AuditEntries.Add(ae);
                continue;
            }
            if (row["$action"].ToString() == "DELETE")
            {
                AuditEntry ae = new AuditEntry();
                ae.TableName = action.MainEntity.TableName;
                ae.Date = DateTime.Now;
                ae.Action = AuditActionType.Delete;

                ae.Values = new List<AuditEntryItem>();
                foreach (ColumnDescriptor cp in action.MainEntity.ColumnsKey)
                {
                    // A deleted row has no new value, so NewValue keeps its default.
                    object value = row[cp.Formula + "_zzzdeleted"];
                    ae.Values.Add(new AuditEntryItem() { ColumnName = cp.Formula, OldValue = value });
                }

                action.AuditEntries.Add(ae);
                continue;
            }

            // Unrecognised action values still add an entry, keeping the one-entry-per-row rule.
            action.AuditEntries.Add(null);
        }
    }

    #endregion

    #region Action Helper

    #region Connection and Transaction

    /// <summary>
    /// Gets the <see cref="DbConnection" /> and <see cref="DbTransaction" /> based on the <see cref="BulkOperation" />.
    /// </summary>
    /// <param name="action">The action, that holds the bulk operation.</param>
    /// <returns>
    /// The database connection and transaction inside the <see cref="ConnectionHolder" /> object.
    /// </returns>
    public override ConnectionHolder GetConnectionContainer(BulkOperationContext action)
    {
        // Builds a new connection holder from the operation on every call; nothing is cached here.
        return new StringConnectionOpenerSix(action.Operation);
    }

    #endregion

    #region Bulk Copy Table Direct

    /// <summary>
    /// Direct copy reuses the connection and transaction already held by the context. It is
    /// virtual, so a subclass can replace how the direct copy runs.
    /// </summary>
    public virtual void ExecuteBulkCopyTableDirect(BulkOperationContext action)
    {
        BulkCopyRows(action, action.Schema.Connection, action.Transaction);
    }

    /// <summary>
    /// Streams every entity straight into the main table through the connection's binary importer.
    /// The COPY column list and the data reader are both built from ColumnsDirectInsert, so reader
    /// field j always matches ColumnsDirectInsert[j].
    /// </summary>
    public void BulkCopyRows(BulkOperationContext action, DbConnection cn, DbTransaction ts)
    {
        BulkOperation bulkOperation = action.Operation;

        // The importer is reached only through reflection, so the runtime connection type must
        // expose a BeginBinaryImport method.
        System.Reflection.MethodInfo methodBeginBinaryImport = CoreExtensions.GetMethodCore(cn.GetType(), "BeginBinaryImport");

        string tableName = bulkOperation.MainEntity.TableName;
        string columnNames = string.Join(",", bulkOperation.MainEntity.ColumnsDirectInsert.Select(i => i.Column.ColumnNameFull));
        // Example: table public.orders with columns id and name gives "COPY public.orders
        // (id,name) FROM STDIN BINARY". Names are inserted verbatim, so any quoting must already
        // be in TableName and ColumnNameFull.
        string sql = string.Format("COPY {0} ({1}) FROM STDIN BINARY", tableName, columnNames);

        // The string array serves as the argument array holding the single COPY statement. The
        // returned importer is disposed in the finally block below.
        IDisposable ts2 = (IDisposable)methodBeginBinaryImport.Invoke(cn, new string[] { sql });

        // StartRow must be invoked once before each row's column values are written.
        System.Reflection.MethodInfo methodDbBinaryImporterWrite = ts2.GetType().GetMethodCore("StartRow");

        // Picks the first method named Write that takes two parameters. MakeGenericMethod below
        // requires that method to be generic and throws InvalidOperationException if it is not.
        System.Reflection.MethodInfo methodDbBinaryImporterSendWriteBuffer = ts2.GetType().GetMethodsCore().First(i => i.Name == "Write" && i.GetParameters().Length == 2);

        // WriteNull writes a database NULL for the current column.
        System.Reflection.MethodInfo methodDbBinaryImporterSendWriteBuffer2 = ts2.GetType().GetMethodCore("WriteNull");

        // Closing Write over object means every value is passed boxed, and the second argument
        // decides how the importer encodes it.
        System.Reflection.MethodInfo methodDbBinaryImporterSendWriteBuffer3 = methodDbBinaryImporterSendWriteBuffer.MakeGenericMethod(typeof(Object));

        try
        {
            // The reader yields one record per entity, reading values through the accessors in
            // ColumnsDirectInsert order.
            var dr = action.Entities.ToDataReader(bulkOperation.MainEntity.ColumnsDirectInsert.Select(i => i.Accessor));
            while (dr.Read())
            {
                // An empty argument array works here because StartRow takes no parameters.
                methodDbBinaryImporterWrite.Invoke(ts2, new Type[0]);
                for (int j = 0; j < dr.FieldCount; j++)
                {
                    object value = dr.GetValue(j);
                    // When the column's type value prints as "Int", it is replaced with the number
                    // 9 before being handed to Write; any other value passes through unchanged.
                    object valueType = bulkOperation.MainEntity.ColumnsDirectInsert[j].Column.TypeInt;

                    if (valueType.ToString() == "Int")
                    {
                        valueType = 9;
                    }

                    // Only DBNull.Value takes the WriteNull path. A plain null reference goes to
                    // Write like any other value.
                    if (value == DBNull.Value)
                    {
                        methodDbBinaryImporterSendWriteBuffer2.Invoke(ts2, new object[0]);
                    }
                    else
                    {
                        methodDbBinaryImporterSendWriteBuffer3.Invoke(ts2, new object[] { dr.GetValue(j), valueType });
                    }
                }
            }
        }
        finally
        {
            // Dispose runs even when a write throws, so the importer is released on failure as
            // well as on success.
            if (ts2 != null)
                ts2.Dispose();
        }
    }

    #endregion

    #region Command Execution

    /// <summary>
    /// Loads every result set the command returns into a new DataSet, one table per result set;
    /// merge relies on this because its command can return several. Logging runs before and after
    /// only when a callback is set or LogInfo is true, and the completion message reports the table
    /// count, for example "2 tables".
    /// </summary>
    public DataSet FetchDataSet(DbCommand dbCommand, BulkOperation bulkOperation, int dialectTranslationStep = 0)
    {
        DataSet dt = new DataSet();

        Action<string> logCallback = bulkOperation.LogCallback;

        if (logCallback != null || bulkOperation.LogInfo)
        {
            bulkOperation.LogCommandStart(dbCommand);
        }

        // The adapter is disposed right after Fill. Fill opens the connection if it is closed and
        // restores the closed state afterwards.
        using (DbDataAdapter adapter = DataAdapterFactory.CreateNpgsqlAdapter())
        {
            adapter.SelectCommand = dbCommand;

            adapter.Fill(dt);
        }

        if (bulkOperation.LogCallback != null || bulkOperation.LogInfo)
        {
            bulkOperation.LogCommandComplete(dbCommand, dt.Tables.Count + " tables");
        }

        return dt;
    }

    /// <summary>
    /// Returns the command's rows as a single DataTable; Fill(DataTable) loads only the first
    /// result set. The completion log reports the row count, for example "3 rows".
    /// </summary>
    public DataTable FetchDataTable(DbCommand dbCommand, BulkOperation bulkOperation, int dialectTranslationStep = 0)
    {
        DataTable dt = new DataTable();

        Action<string> logCallback = bulkOperation.LogCallback;

        if (logCallback != null || bulkOperation.LogInfo)
        {
            bulkOperation.LogCommandStart(dbCommand);
        }

        using (DbDataAdapter adapter = DataAdapterFactory.CreateNpgsqlAdapter())
        {
            adapter.SelectCommand = dbCommand;

            adapter.Fill(dt);
        }

        if (bulkOperation.LogCallback != null || bulkOperation.LogInfo)
        {
            bulkOperation.LogCommandComplete(dbCommand, dt.Rows.Count + " rows");
        }

        return dt;
    }

    /// <summary>
    /// Runs the command as a non-query and returns the affected-row count, which is also logged as
    /// text when logging is on.
    /// </summary>
    public int ExecuteCommand(DbCommand dbCommand, BulkOperation bulkOperation, int dialectTranslationStep = 0)
    {
        Action<string> logCallback = bulkOperation.LogCallback;

        if (logCallback != null || bulkOperation.LogInfo)
        {
            bulkOperation.LogCommandStart(dbCommand);
        }

        int rows;
        // ExecuteNonQuery returns -1 for statements that report no affected rows, which matters to
        // the Synchronize loop's "> 0" test.
        rows = dbCommand.ExecuteNonQuery();

        if (bulkOperation.LogCallback != null || bulkOperation.LogInfo)
        {
            bulkOperation.LogCommandComplete(dbCommand, rows.ToString());
        }

        return rows;
    }

    #endregion

    #region Command Temporary Table Insert

    /// <summary>
    /// Performs the <see cref="DbCommand" /> execution using the <see cref="BulkOperationActionType.TemporaryTableInsert" /> action type.
    /// </summary>
    /// <param name="action">The <see cref="BulkOperationContext" /> that the current execution is performed.</param>
    public virtual void ExecuteTemporaryTableInsert(BulkOperationContext action)
    {
        // Copies into the working table over the context's own connection and transaction.
        BulkCopyTemporaryRows(action, action.Schema.Connection, action.Transaction, 0);
    }

    /// <summary>
    /// Uses the same binary COPY streaming as BulkCopyRows, but targets the working table named by
    /// action.BaseTableName and chooses its column list by action type. It always returns true; any
    /// failure surfaces as an exception instead.
    /// </summary>
    public bool BulkCopyTemporaryRows(BulkOperationContext action, DbConnection cn, DbTransaction ts, int dialectTranslationStep = 0)
    {
        BulkOperation bulkOperation = action.Operation;

        BulkOperationActionType actionType = bulkOperation.ActionType;

        List<ColumnDescriptor> keyColumnInfos;
        // A Delete only needs key columns in the working table; every other action type copies the
        // full working-table column set.
        if (actionType == BulkOperationActionType.Delete)
            keyColumnInfos = bulkOperation.MainEntity.ColumnsTemporaryTableKey;
        else
            keyColumnInfos = bulkOperation.MainEntity.ColumnsTemporaryTable;

        System.Reflection.MethodInfo methodBeginBinaryImport = CoreExtensions.GetMethodCore(cn.GetType(), "BeginBinaryImport");

        string tableName = action.BaseTableName;
        // Uses SourceName rather than Column.ColumnNameFull, since these are the working table's
        // column names.
        string columnNames = string.Join(",", keyColumnInfos.Select(i2 => i2.SourceName));
        string sql = string.Format("COPY {0} ({1}) FROM STDIN BINARY", tableName, columnNames);

        IDisposable ts2 = (IDisposable)methodBeginBinaryImport.Invoke(cn, new string[] { sql });

        System.Reflection.MethodInfo methodDbBinaryImporterWrite = ts2.GetType().GetMethodCore("StartRow");

        System.Reflection.MethodInfo methodDbBinaryImporterSendWriteBuffer = ts2.GetType().GetMethodsCore().First(i3 => i3.Name == "Write" && i3.GetParameters().Length == 2);

        System.Reflection.MethodInfo methodDbBinaryImporterSendWriteBuffer2 = ts2.GetType().GetMethodCore("WriteNull");

        System.Reflection.MethodInfo methodDbBinaryImporterSendWriteBuffer3 = methodDbBinaryImporterSendWriteBuffer.MakeGenericMethod(typeof(Object));

        try
        {
            var dr = action.Entities.ToDataReader(keyColumnInfos.Select(i2 => i2.Accessor));
            while (dr.Read())
            {
                methodDbBinaryImporterWrite.Invoke(ts2, new Type[0]);
                for (int j = 0; j < dr.FieldCount; j++)
                {
                    object value = dr.GetValue(j);
                    // The reader is built from keyColumnInfos, so field j and keyColumnInfos[j]
                    // always refer to the same column.
                    object valueType = keyColumnInfos[j].Column.TypeInt;

                    if (valueType.ToString() == "Int")
                    {
                        valueType = 9;
                    }


                    if (value == DBNull.Value)
                    {
                        methodDbBinaryImporterSendWriteBuffer2.Invoke(ts2, new object[0]);
                    }
                    else
                    {
                        if (valueType.ToString() == "25")
                        {
                            methodDbBinaryImporterSendWriteBuffer3.Invoke(ts2, new object[] { dr.GetValue(j), valueType });
                        }
                        else
                        {
                            methodDbBinaryImporterSendWriteBuffer3.Invoke(ts2, new object[] { dr.GetValue(j), valueType });
                        }
                    }
                }
            }
        }
        finally
        {
            if (ts2 != null)
                ts2.Dispose();
        }

        return true;
    }

    #endregion

    #region automationMapping

    /// <summary>
    /// Writes each returned row's output column values back into the entity at position ZZZ_Index.
    /// For example, a row with ZZZ_Index 12 and Id_zzzinserted 501 sets entity 12's Id to 501.
    /// </summary>
    internal void AssignIndexValues(BulkOperationContext action, DataTable executed)
    {
        BulkOperation bulkOperation = action.Operation;

        foreach (DataRow rowDataTable in executed.Rows)
        {
            // Convert.ToInt32 accepts both the integer column from merge and the untyped column
            // added by insert and update. A DBNull index throws InvalidCastException.
            int Index = Convert.ToInt32(rowDataTable["ZZZ_Index"]);

            foreach (var column in bulkOperation.MainEntity.ColumnsOutput)
            {
                object value = rowDataTable[column.Formula + "_zzzinserted"];
                action.Entities.SetValue(Index, column.Accessor, value);
            }
        }
    }

    #endregion

    #endregion

    /// <summary>
    /// Routed through the virtual ExecuteBulkCopyTableDirect so a subclass override takes effect
    /// here too.
    /// </summary>
    public override void ResolveBulkCopyTableDirect(BulkOperationContext action)
    {
        ExecuteBulkCopyTableDirect(action);
    }

    #region Command Delete

    /// <summary>
    /// Resolves the command text for the current <see cref="BulkOperationActionType.Delete" /> <see cref="BulkOperationContext" /> object.
    /// </summary>
    /// <param name="action">The <see cref="BulkOperationContext" /> that the current command text is resolved.</param>
    public override void ResolveCommandDelete(BulkOperationContext action, DbCommand command)
    {
        // The delete statement text comes entirely from the shared builder.
        commandBuilder.BuildDeleteCommand(action, command);
    }

    /// <summary>
    /// Resolves the parameters for the current <see cref="BulkOperationActionType.Delete" /> <see cref="BulkOperationContext" /> object.
    /// </summary>
    /// <param name="action">The <see cref="BulkOperationContext" /> that the current parameters are resolved.</param>
    public override void ResolveParameterDelete(BulkOperationContext action, DbCommand command)
    {
        commandBuilder.PrepareInsertParameters(action, command);
    }

    /// <summary>
    /// Resolves the values after the <see cref="BulkOperationActionType.Delete" /> has been executed.
    /// </summary>
    /// <param name="action">The <see cref="BulkOperationContext" /> that contains the executed data.</param>
    /// <param name="dt">The <see cref="DataTable" /> that contains the executed data.</param>
    public override void ResolveDeleteExecuted(BulkOperationContext action, DataTable dt)
    {
        // Stores the table as the work table only when the entity returns output. Index assignment
        // is skipped whenever the operation's type is Delete.
        if (action.Operation.MainEntity.IsReturningOutput)
        {
            action.WorkTable = dt;
        }

        if (action.Operation.EnableAuditLog)
        {
            WriteAuditEntries(action.Operation, dt);
        }

        if (action.Operation.MainEntity.ColumnsOutput.Count > 0)
        {
            if (action.Operation.ActionType != BulkOperationActionType.Delete)
            {
                AssignIndexValues(action, dt);
            }
        }
    }

    public override void ResolveDelete(BulkOperationContext action, DbCommand command)
    {
        // Rows are fetched only when audit logging or returned output needs them; otherwise the
        // command runs as a non-query and nothing is read back.
        if (action.Operation.EnableAuditLog || action.Operation.MainEntity.IsReturningOutput)
        {
            DataTable executed = FetchDataTable(command, action.Operation);

            ResolveDeleteExecuted(action, executed);
        }
        else
        {
            ExecuteCommand(command, action.Operation);
        }
    }

    #endregion

    #region Command Insert

    /// <summary>
    /// Resolves the command text for the current <see cref="BulkOperationActionType.Insert" /> <see cref="BulkOperationContext" /> object.
    /// </summary>
    /// <param name="action">The <see cref="BulkOperationContext" /> that the current command text is resolved.</param>
    public override void ResolveCommandInsert(BulkOperationContext action, DbCommand command)
    {
        // The insert statement text comes entirely from the shared builder.
        commandBuilder.BuildInsertCommand(action, command);
    }

    /// <summary>
    /// Resolves the parameters for the current <see cref="BulkOperationActionType.Insert" /> <see cref="BulkOperationContext" /> object.
    /// </summary>
    /// <param name="action">The <see cref="BulkOperationContext" /> that the current parameters are resolved.</param>
    public override void ResolveParameterInsert(BulkOperationContext action, DbCommand command)
    {
        commandBuilder.PrepareUpdateParameters(action, command);
    }

    /// <summary>
    /// Resolves the values after the <see cref="BulkOperationActionType.Insert" /> has been executed.
    /// </summary>
    /// <param name="action">The <see cref="BulkOperationContext" /> that contains the executed data.</param>
    /// <param name="dt">The <see cref="DataTable" /> that contains the executed data.</param>
    public override void ResolveInsertExecuted(BulkOperationContext action, DataTable dt)
    {
        // Unlike the delete, update and merge paths, this method never sets WorkTable.
        if (action.Operation.EnableAuditLog)
        {
            WriteAuditEntries(action.Operation, dt);
        }

        if (action.Operation.MainEntity.ColumnsOutput.Count > 0)
        {
            if (action.Operation.ActionType != BulkOperationActionType.Delete)
            {
                // The column is added without a type. Returned rows are numbered from
                // action.EndIndex, so with EndIndex 100 three rows get 100, 101 and 102. The
                // mapping relies on returned rows arriving in the same order the entities were
                // sent.
                dt.Columns.Add("ZZZ_Index");

                for (int ii = 0; ii < dt.Rows.Count; ii++)
                {
                    dt.Rows[ii]["ZZZ_Index"] = action.EndIndex + ii;
                }

                AssignIndexValues(action, dt);
            }
        }
    }

    public override void ResolveInsert(BulkOperationContext action, DbCommand command)
    {
        // This condition mirrors the checks in ResolveInsertExecuted, so rows are read back only
        // when audit logging or output assignment will use them.
        if (action.Operation.EnableAuditLog
            || (action.Operation.MainEntity.ColumnsOutput.Count > 0 && action.Operation.ActionType != BulkOperationActionType.Delete))
        {
            DataTable executed = FetchDataTable(command, action.Operation);
            ResolveInsertExecuted(action, executed);
        }
        else
        {
            ExecuteCommand(command, action.Operation);
        }
    }

    #endregion

    #region Command Merge

    /// <summary>
    /// Resolves the command text for the current <see cref="BulkOperationActionType.Merge" /> <see cref="BulkOperationContext" /> object.
    /// </summary>
    /// <param name="action">The <see cref="BulkOperationContext" /> that the current command text is resolved.</param>
    public override void ResolveCommandMerge(BulkOperationContext action, DbCommand command)
    {
        // The merge statement text comes entirely from the shared builder.
        commandBuilder.BuildMergeCommand(action, command);
    }

    /// <summary>
    /// Resolves the parameters for the current <see cref="BulkOperationActionType.Merge" /> <see cref="BulkOperationContext" /> object.
    /// </summary>
    /// <param name="action">The <see cref="BulkOperationContext" /> that the current parameters are resolved.</param>
    public override void ResolveParameterMerge(BulkOperationContext action, DbCommand command)
    {
        commandBuilder.PrepareDeleteParameters(action, command);
    }

    /// <summary>
    /// Executes the <see cref="BulkOperationActionType.Merge" /> command and resolves the returned values.
    /// </summary>
    /// <param name="action">The <see cref="BulkOperationContext" /> that the merge is performed for.</param>
    /// <param name="command">The <see cref="DbCommand" /> to execute.</param>
    public override void ResolveMerge(BulkOperationContext action, DbCommand command)
    {
        if (action.Operation.EnableAuditLog
            || (action.Operation.MainEntity.ColumnsOutput.Count > 0 && action.Operation.ActionType != BulkOperationActionType.Delete))
        {
            // The merge command can return one, two or more result sets, so all of them are
            // loaded.
            DataSet retValues = FetchDataSet(command, action.Operation);
            System.Data.DataTable dt = retValues.Tables[0];

            // With one table, dt is that table and the merge step below is skipped. With two
            // tables, dt is the first and dt2 the second. With three or more, dt is the second and
            // dt2 the last.
            if (retValues.Tables.Count > 2)
                dt = retValues.Tables[1];

            if (retValues.Tables.Count > 1)
            {

                // dt2's rows arrive without an index and get one here, each filling the next gap
                // left by the indexes already present in dt.
                DataTable dt2 = retValues.Tables[retValues.Tables.Count - 1];

                dt2.Columns.Add("ZZZ_Index", typeof(int));

                int iRowDataSetSource = 0;
                int iRowDataSetTarget = 0;
                int iRowInicial = action.EndIndex;
                // Example: EndIndex 10, dt rows indexed 11 and 13, and 3 rows in dt2 give the
                // range 10 to 14. Index 10 goes to dt2[0], 11 is skipped, 12 goes to dt2[1], 13 is
                // skipped and 14 goes to dt2[2].
                int iRowFinal = iRowInicial + dt.Rows.Count + dt2.Rows.Count;

                // An empty filter returns all rows, sorted ascending by ZZZ_Index, which lets a
                // single forward pass match the gaps.
                var foo = dt.Select("", "ZZZ_Index");

                for (int i = iRowInicial; i < iRowFinal; i++)
                {
                    if (iRowDataSetSource < foo.Length && Convert.ToInt32(foo[iRowDataSetSource]["ZZZ_Index"]) == i)
                    {
                        iRowDataSetSource++;
                        continue;
                    }

                    dt2.Rows[iRowDataSetTarget]["ZZZ_Index"] = i;
                    iRowDataSetTarget++;
                }

                // After this loop dt holds both sets of rows, so the work table, audit entries and
                // index assignment below all see every row.
                foreach (DataRow row in dt2.Rows)
                {
                    dt.ImportRow(row);
                }
            }

            if (action.Operation.MainEntity.IsReturningOutput)
            {
                action.WorkTable = dt;
            }

            if (action.Operation.EnableAuditLog)
            {
                WriteAuditEntries(action.Operation, dt);
            }

            if (action.Operation.MainEntity.ColumnsOutput.Count > 0)
            {
                if (action.Operation.ActionType != BulkOperationActionType.Delete)
                {
                    AssignIndexValues(action, dt);
                }
            }

        }
        else
        {
            ExecuteCommand(command, action.Operation);
        }
    }

    #endregion

    #region Command Synchronize

    /// <summary>
    /// Performs the <see cref="DbCommand" /> execution using the <see cref="BulkOperationActionType.Synchronize" /> action type.
    /// </summary>
    /// <param name="action">The <see cref="BulkOperationContext" /> that the current execution is performed.</param>
    public override void ResolveSynchronize(BulkOperationContext action)
    {
        // Builds a batched delete covering the full index range, then repeats it. With audit
        // logging on, it repeats while the returned table has more than one row; otherwise it
        // repeats while ExecuteNonQuery reports more than zero rows, so a -1 result also stops it.
        // The command is disposed when the loop ends.
        using (DbCommand command = action.Schema.Connection.CreateCommand())
        {
            command.Transaction = action.Operation.Transaction;
            command.CommandTimeout = action.Operation.MainEntity.CommandTimeout;

            commandBuilder.BuildBatchedDeleteCommand(action, command);
            commandBuilder.AssignFullIndexRange(action, command);

            bool firstRun = true;
            // The loop body runs at least once because firstRun starts true; each pass resets it
            // before deciding whether to repeat.
            for (; firstRun;)
            {
                firstRun = false;

                if (action.Operation.EnableAuditLog)
                {
                    DataTable dt = FetchDataTable(command, action.Operation);

                    if (action.Operation.EnableAuditLog)
                    {
                        WriteAuditEntries(action.Operation, dt);
                    }

                    firstRun = (dt.Rows.Count > 1);
                }
                else
                {
                    firstRun = (ExecuteCommand(command, action.Operation) > 0);
                }
            }
        }
    }

    #endregion

    #region Command Temporary Table Create

    /// <summary>
    /// Gets the command for the current <see cref="BulkOperationActionType.TemporaryTableCreate" /> <see cref="BulkOperationContext" /> object.
    /// </summary>
    /// <param name="action">The <see cref="BulkOperationContext" /> that the command text is resolved.</param>
    /// <returns>The command.</returns>
    public override DbCommand GetCommandTemporaryTableCreate(BulkOperationContext action, DbCommand command)
    {
        // Sets the context's transaction and the entity timeout on the caller's command, then has
        // the builder add the create-table text.
        command.Transaction = action.Transaction;

        command.CommandTimeout = action.Operation.MainEntity.CommandTimeout;

        commandBuilder.AppendCreateTempTable(action, command);

        return command;
    }

    /// <summary>
    /// Creates a fresh command on the context's connection. The caller owns it and must dispose it,
    /// as ResolveTemporaryTableCreate does with using.
    /// </summary>
    public override DbCommand GetCommandTemporaryTableCreate(BulkOperationContext action)
    {
        var connection = action.Schema.Connection;
        DbCommand command = connection.CreateCommand();

        command.Transaction = action.Transaction;
        command.CommandTimeout = action.Operation.MainEntity.CommandTimeout;

        return GetCommandTemporaryTableCreate(action, command);
    }

    /// <summary>
    /// Executes the command for the current <see cref="BulkOperationActionType.TemporaryTableCreate" /> <see cref="BulkOperationContext" /> object.
    /// </summary>
    /// <param name="action">The <see cref="BulkOperationContext" /> that the command is executed for.</param>
    public override void ResolveTemporaryTableCreate(BulkOperationContext action)
    {
        // The command is disposed after it runs, even if execution throws.
        using (var command = GetCommandTemporaryTableCreate(action))
        {
            ExecuteCommand(command, action.Operation);
        }
    }

    #endregion

    #region Command Temporary Table Drop

    /// <summary>
    /// Gets the command for the current <see cref="BulkOperationActionType.TemporaryTableDrop" /> <see cref="BulkOperationContext" /> object.
    /// </summary>
    /// <param name="action">The <see cref="BulkOperationContext" /> that the command text is resolved.</param>
    /// <returns>The command.</returns>
    public override DbCommand GetCommandTemporaryTableDrop(BulkOperationContext action, DbCommand command)
    {
        // Sets the context's transaction and the entity timeout on the caller's command, then has
        // the builder add the drop-table text.
        command.Transaction = action.Transaction;

        command.CommandTimeout = action.Operation.MainEntity.CommandTimeout;

        commandBuilder.AppendDropTempTable(action, command);

        return command;
    }

    /// <summary>
    /// Creates a fresh command on the context's connection. The caller owns it and must dispose it,
    /// as ResolveTemporaryTableDrop does with using.
    /// </summary>
    public override DbCommand GetCommandTemporaryTableDrop(BulkOperationContext action)
    {
        var connection = action.Schema.Connection;
        DbCommand command = connection.CreateCommand();

        command.Transaction = action.Transaction;
        command.CommandTimeout = action.Operation.MainEntity.CommandTimeout;

        return GetCommandTemporaryTableDrop(action, command);
    }


    /// <summary>
    /// Executes the command for the current <see cref="BulkOperationActionType.TemporaryTableDrop" /> <see cref="BulkOperationContext" /> object.
    /// </summary>
    /// <param name="action">The <see cref="BulkOperationContext" /> that the command is executed for.</param>
    public override void ResolveTemporaryTableDrop(BulkOperationContext action)
    {
        // The command is disposed after it runs, even if execution throws.
        using (var command = GetCommandTemporaryTableDrop(action))
        {
            ExecuteCommand(command, action.Operation);
        }
    }

    /// <summary>
    /// Goes through the virtual ExecuteTemporaryTableInsert so subclass overrides apply.
    /// </summary>
    public override void ResolveTemporaryTableInsert(BulkOperationContext action)
    {
        ExecuteTemporaryTableInsert(action);
    }

    #endregion

    #region Command Update

    /// <summary>
    /// Resolves the command text for the current <see cref="BulkOperationActionType.Update" /> <see cref="BulkOperationContext" /> object.
    /// </summary>
    /// <param name="action">The <see cref="BulkOperationContext" /> that the current command text is resolved.</param>
    public override void ResolveCommandUpdate(BulkOperationContext action, DbCommand command)
    {
        // The update statement text comes entirely from the shared builder.
        commandBuilder.BuildUpdateOnlyCommand(action, command);
    }

    /// <summary>
    /// Resolves the parameters for the current <see cref="BulkOperationActionType.Update" /> <see cref="BulkOperationContext" /> object.
    /// </summary>
    /// <param name="action">The <see cref="BulkOperationContext" /> that the current parameters are resolved.</param>
    public override void ResolveParameterUpdate(BulkOperationContext action, DbCommand command)
    {
        commandBuilder.PrepareMergeParameters(action, command);
    }

    /// <summary>
    /// Resolves the values after the <see cref="BulkOperationActionType.Update" /> has been executed.
    /// </summary>
    /// <param name="action">The <see cref="BulkOperationContext" /> that contains the executed data.</param>
    /// <param name="dt">The <see cref="DataTable" /> that contains the executed data.</param>
    public override void ResolveUpdateExecuted(BulkOperationContext action, DataTable dt)
    {
        // Matches ResolveInsertExecuted except that the returned table also becomes the work table
        // when the entity returns output.
        if (action.Operation.MainEntity.IsReturningOutput)
        {
            action.WorkTable = dt;
        }

        if (action.Operation.EnableAuditLog)
        {
            WriteAuditEntries(action.Operation, dt);
        }

        if (action.Operation.MainEntity.ColumnsOutput.Count > 0)
        {
            if (action.Operation.ActionType != BulkOperationActionType.Delete)
            {
                // Numbering is the same as for inserts: returned row ii maps to entity EndIndex +
                // ii, so rows must come back in sent order.
                dt.Columns.Add("ZZZ_Index");

                for (int ii = 0; ii < dt.Rows.Count; ii++)
                {
                    dt.Rows[ii]["ZZZ_Index"] = action.EndIndex + ii;
                }

                AssignIndexValues(action, dt);
            }
        }
    }

    public override void ResolveUpdate(BulkOperationContext action, DbCommand command)
    {
        // The same fetch condition as ResolveInsert decides whether returned rows are read or the
        // command runs as a non-query.
        if (action.Operation.EnableAuditLog
            || (action.Operation.MainEntity.ColumnsOutput.Count > 0 && action.Operation.ActionType != BulkOperationActionType.Delete))
        {
            DataTable executed = FetchDataTable(command, action.Operation);
            ResolveUpdateExecuted(action, executed);
        }
        else
        {
            ExecuteCommand(command, action.Operation);
        }
    }

    #endregion
}
