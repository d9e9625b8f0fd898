/*
 * Runs the PostgreSQL side of a bulk batch: it streams rows into the target table or a staging
 * table with binary COPY, runs the SQL that BulkSqlBuilder2 appends for insert, update, delete,
 * merge and synchronize steps, and maps returned rows back onto the source data. Steps that need
 * results load them with FillDataTable or FillDataSet; the rest go through ExecuteCommand. Loaded
 * tables go to WriteAuditEntries, which counts affected rows and fills the audit bag, and to
 * SetOutputValues, which writes output columns back by row index. Returned rows are tied to input
 * rows through an internal index column, and output columns carry _zzzinserted or _zzzdeleted
 * suffixes that can exceed PostgreSQL's 63-character identifier limit.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using GarbeNia;
using GarbeNia.Internal;

/// <summary>
/// Holds no per-batch state of its own besides the Helpers builder, so everything a step needs
/// arrives through the BulkBatch argument and its Operation.
/// </summary>
internal class BulkOperationExecutor3 : BulkExecutor4
{
    /// <summary>
    /// Provider type codes passed to WriteOrdinalValue; the COPY loops compare a column's code
    /// against these to choose special handling for timestamptz, integer enum columns, NodaTime
    /// values and jsonb.
    /// </summary>
    private const int NpgsqlDbTypeDate = 7;
    private const int NpgsqlDbTypeInteger = 9;
    private const int NpgsqlDbTypeTimestamp = 21;
    private const int NpgsqlDbTypeTimestampTz = 26;
    private const int NpgsqlDbTypeJsonb = 36;

    /// <summary>
    /// Appends the SQL text for each step; the Apply and Prepare overrides below delegate their
    /// command text to it rather than building SQL here.
    /// </summary>
    internal BulkSqlBuilder2 Helpers = new BulkSqlBuilder2();

    /// <summary>
    /// Copies the _zzzdeleted columns, the old values, from output rows into the rows of insert
    /// that carry the same internal index. Rows of insert with no matching index are left
    /// untouched. Both tables must contain the index column under the same spelling, checked as
    /// zzz_index first and ZZZ_Index second; if neither spelling is present in both tables, it
    /// throws.
    /// </summary>
    internal void CopyUnmatchedRowValues(BulkBatch batch, DataTable output, DataTable insert)
    {
        var tempDic = new Dictionary<int, DataRow>();
        var indexName = "zzz_index";
        if (!output.Columns.Contains(indexName) || !insert.Columns.Contains(indexName))
        {
            indexName = "ZZZ_Index";
            if (!output.Columns.Contains(indexName) || !insert.Columns.Contains(indexName))
            {
                throw new Exception("Oops! The internal column `zzz_index` has not been found." + ExceptionMessage.PleaseReportTheIssue());
            }
        }

        // Dictionary.Add throws on a repeated key, so output may hold at most one row per input
        // index.
        foreach (DataRow row in output.Rows)
        {
            tempDic.Add(Convert.ToInt32(row[indexName]), row);
        }

        // Names are resolved against insert's columns, so a truncated name must exist in the table
        // being written to, and output must contain the same column names for the copy below to
        // read them.
        var inColumns = BuildOutputColumnMappings(batch, insert, "_zzzdeleted", batch.Operation.Context.OutputDeletedColumns);
        foreach (DataRow row in insert.Rows)
        {
            DataRow output2 = null;
            if (tempDic.TryGetValue(Convert.ToInt32(row[indexName]), out output2))
            {
                foreach (var inCol in inColumns)
                {
                    row[inCol.Item1] = output2[inCol.Item1];
                }
            }
        }
    }

    /// <summary>
    /// Pairs each column in columnInfo2List with its name in the result table, which is the column
    /// name plus columnExtension, and with its binding. A name of 63 characters or fewer is used as
    /// is, without checking that the table has it. A longer name is used as is if insert has that
    /// exact column; otherwise its first 63 characters must match a column of insert. Example: a
    /// 60-character column plus _zzzinserted (12 characters) gives 72 characters, so the lookup
    /// falls back to the first 63.
    /// </summary>
    internal List<Tuple<string, ColumnBinding>> BuildOutputColumnMappings(BulkBatch batch, DataTable insert, string columnExtension, List<ColumnMapping2> columnInfo2List)
    {
        var setOp = batch.Operation;
        var inColumns = new List<Tuple<string, ColumnBinding>>();
        foreach (var o in columnInfo2List)
        {
            var hasColumn = false;

            var name = string.Concat(o.Name, columnExtension);
            const int columnNameMax = 63;
            // Short names skip every check below, so a missing short column only surfaces later,
            // when a row is indexed by that name.
            if (name.Length <= columnNameMax)
            {
                inColumns.Add(new Tuple<string, ColumnBinding>(name, o.Binding));
                continue;
            }

            foreach (DataColumn column in insert.Columns)
            {
                if (column.ColumnName.Equals(name))
                {
                    hasColumn = true;
                    break;
                }
            }

            if (hasColumn)
            {
                inColumns.Add(new Tuple<string, ColumnBinding>(name, o.Binding));
                continue;
            }

            var name2 = name.Substring(0, columnNameMax);

            foreach (DataColumn dc in insert.Columns)
            {
                if (!dc.ColumnName.Equals(name2))
                {
                    continue;
                }

                // A second column whose truncated name is already mapped would read the same
                // result column, so the duplicate is rejected instead of silently sharing values.
                if (inColumns.Any(x => x.Item1.Equals(name2)))
                {
                    throw new Exception($"Oops! The following outputted column name '{name}' ('{name2}' truncated to 63 characters) has been found more than once. " + ExceptionMessage.ContactUsForMoreInformation());
                }

                inColumns.Add(new Tuple<string, ColumnBinding>(name.Substring(0, columnNameMax), o.Binding));
                hasColumn = true;
            }

            // Neither the full name nor its 63-character prefix exists in insert, so no value can
            // be read for this column.
            if (!hasColumn)
            {
                throw new Exception($"Oops! The following outputted name '{name}' ('{name2}' truncated to 63 characters) has not been found. " + ExceptionMessage.ContactUsForMoreInformation());
            }

            // Reaching this point means the name was truncated; that is accepted only when audit
            // is off, and with UseAudit set the mapping is found and then rejected.
            if (!setOp.UseAudit)
            {
                continue;
            }

            throw new Exception("Oops! The audit features is not supported when the column name '" + name + "' is more than 63 characters. " + ExceptionMessage.ContactUsForMoreInformation());
        }

        return inColumns;
    }

    /// <summary>
    /// Empty hook; nothing is prepared when an operation starts.
    /// </summary>
    public void OnOperationStarted(BulkOperation setOp)
    {
    }

    /// <summary>
    /// Blocks the calling thread for the operation's BatchDelayInterval; the batch argument is not
    /// read.
    /// </summary>
    public void WaitForDelay(BulkBatch batch, BulkOperation setOp)
    {
        Thread.Sleep(setOp.BatchDelayInterval);
    }

    /// <summary>
    /// Reads the $action column of each returned row, updates the operation's affected-row counters
    /// and appends one AuditEntry per row to AuditBag. NOACTION rows are skipped entirely, neither
    /// counted nor audited. Every other row adds 1 to Total before its action is checked, so Total
    /// equals the sum of the inserted, updated and deleted counts only when every row carries one
    /// of those three actions.
    /// </summary>
    public void WriteAuditEntries(BulkOperation setOp, DataTable dt)
    {
        foreach (DataRow row in dt.Rows)
        {
            AuditEntry auditEntry = null;
            if (row["$action"].ToString() == "NOACTION")
            {
                continue;
            }

            setOp.RecordRowsAffected(BulkOperation.AffectedKind.Total, 1);

            // Inserts record only new values, taken from the "_zzzinserted" columns over the
            // OutputInsertedColumns list. Updates and deletes use OutputDeletedColumns instead.
            if (row["$action"].ToString() == "INSERT")
            {
                setOp.RecordRowsAffected(BulkOperation.AffectedKind.Inserted, 1);

                // Date is the local clock at the moment the row is processed, so entries from one
                // batch can differ slightly in time.
                auditEntry = new AuditEntry
                {
                    TableName = setOp.Context.TableName,
                    RawTableName = setOp.GetRawTableName(),
                    Date = DateTime.Now,
                    Action = AuditActionType.Insert,
                    Values = new List<AuditEntryItem>(),
                };

                foreach (var column in setOp.Context.OutputInsertedColumns)
                {
                    var newValue = row[column.Name + "_zzzinserted"];
                    auditEntry.Values.Add(new AuditEntryItem
                    {
                        ColumnName = column.Name,
                        NewValue = newValue
                    });
                }
            }
            else if (row["$action"].ToString() == "UPDATE")
            {
                // Each update item pairs the new _zzzinserted value with the old _zzzdeleted
                // value, so the result must carry both suffixes for every column in
                // OutputDeletedColumns.
                setOp.RecordRowsAffected(BulkOperation.AffectedKind.Updated, 1);

                auditEntry = new AuditEntry
                {
                    TableName = setOp.Context.TableName,
                    RawTableName = setOp.GetRawTableName(),
                    Date = DateTime.Now,
                    Action = AuditActionType.Update,
                    Values = new List<AuditEntryItem>(),
                };

                foreach (var column in setOp.Context.OutputDeletedColumns)
                {
                    object oldValue = null;
                    object newValue = null;

                    newValue = row[column.Name + "_zzzinserted"];
                    oldValue = row[column.Name + "_zzzdeleted"];

                    auditEntry.Values.Add(new AuditEntryItem
                    {
                        ColumnName = column.Name,
                        OldValue = oldValue,
                        NewValue = newValue
                    });
                }
            }
            else if (row["$action"].ToString() == "DELETE")
            {
                // Deletes record only old values, read from the _zzzdeleted columns; no new value
                // is set.
                setOp.RecordRowsAffected(BulkOperation.AffectedKind.Deleted, 1);

                auditEntry = new AuditEntry
                {
                    TableName = setOp.Context.TableName,
                    RawTableName = setOp.GetRawTableName(),
                    Date = DateTime.Now,
                    Action = AuditActionType.Delete,
                    Values = new List<AuditEntryItem>(),
                };

                foreach (var column in setOp.Context.OutputDeletedColumns)
                {
                    var oldValue = row[column.Name + "_zzzdeleted"];

                    auditEntry.Values.Add(new AuditEntryItem
                    {
                        ColumnName = column.Name,
                        OldValue = oldValue
                    });
                }
            }

            // An $action outside INSERT, UPDATE and DELETE that is not NOACTION leaves auditEntry
            // null, and that null is still added to the bag.
            setOp.AuditBag.Add(auditEntry);
        }
    }

    /// <summary>
    /// Supplies the connection wrapper for a batch, built from the batch's operation.
    /// </summary>
    public override ConnectionHolder CreateConnectionContext(BulkBatch batch)
    {
        return new ConnectionInitializer08(batch.Operation);
    }

    /// <summary>
    /// Copies the batch straight into the destination table on the batch's own connection and
    /// active transaction.
    /// </summary>
    public virtual void ExecuteBulkCopyDirect(BulkBatch batch)
    {
        ExecuteBulkCopyTableDirect(batch, batch.Context.Connection, batch.ActiveTransaction);
    }

    /// <summary>
    /// Streams every row of the batch into the destination table with PostgreSQL binary COPY. With
    /// InsertKeepIdentity all columns are sent, so identity values come from the data; otherwise
    /// only the input columns are sent. Columns are validated first, then a reader over the batch
    /// mappings yields values in the same order as the COPY column list, each value is written with
    /// a type code chosen for its column, and the import is finished by Commit or Complete, looked
    /// up by reflection.
    /// </summary>
    public void ExecuteBulkCopyTableDirect(BulkBatch batch, DbConnection connection, DbTransaction transaction)
    {
        var setOp = batch.Operation;
        var columnInfoToUse = batch.Operation.InsertKeepIdentity ? setOp.Context.AllColumns : setOp.Context.InputColumns;

        // Validation runs before COPY starts, so a bad column definition fails before any row is
        // sent; each column needs either a provider type code or a user-defined type name.
        foreach (var columnInfo in columnInfoToUse)
        {
            var dbType = columnInfo.Column.DbType;
            if (dbType != null)
            {
                if (dbType.ToString() == "Int")
                {
                    throw new Exception("Oops! One of the PostgreSQL columns has an unexpected `dbType == \"Int\"` value. " + ExceptionMessage.PleaseReportTheIssue40());
                }
            }

            // Int32.MinValue in NpgsqlDbType marks a column without a type code; only a
            // UdtTypeName can stand in for it.
            if (columnInfo.Column.NpgsqlDbType == Int32.MinValue && string.IsNullOrEmpty(columnInfo.Column.UdtTypeName))
            {
                throw new Exception("Oops! One of the PostgreSQL columns has no specified NpgsqlDbType. " + ExceptionMessage.PleaseReportTheIssue40());
            }
        }

        var tableName = setOp.Context.TableName;
        // Values are later written by position, so the order of this list must match the column
        // order of the reader built below.
        var strColumnInfoAll = string.Join(",", columnInfoToUse.Select(p => p.Column.EscapedName));

        var commandText = string.Format("COPY {0} ({1}) FROM STDIN BINARY", tableName, strColumnInfoAll);
        var writer = ProviderBulkCopyAdapters.GetBinaryImporter(connection, commandText);
        // Both flags are read once per copy; they decide whether NodaTime values get their own
        // type codes and whether enums are converted to their underlying type.
        var isNodaTime = CoreExtensions.IsNodaTimeConnection(connection);
        var isEnum = CoreExtensions.RequiresEnumConversion(connection);
        // A zero TimeSpan means no timeout was requested and the importer keeps its own; any other
        // value is set through a public Timeout property, and an importer without one is an error.
        if (setOp.PostgreSqlBinaryImportTimeout != default(TimeSpan))
        {
            var timeout = writer.GetType().GetProperty("Timeout", BindingFlags.Public | BindingFlags.Instance);
            if (timeout != null)
            {
                timeout.SetValue(writer, (setOp.PostgreSqlBinaryImportTimeout), null);
            }
            else
            {
                throw new Exception("Oops! The `PostgreSqlBinaryImportTimeout` option is currently incompatible with your PostgreSQL version (only available for PostgreSQL 9.4 or higher). No Timeout property has been found for the BinaryImport class." + ExceptionMessage.PleaseReportTheIssue11());
            }
        }

        if (setOp.IsLoggingRequired())
        {
            setOp.LogCopyStarting(writer);
        }

        using (writer)
        {
            var dr = batch.Mappings.CreateDataReader(columnInfoToUse.Select(x => x.Binding), batch.Operation.ReaderOptions);
            // map caches, per column, a CLR type and the type code last written for it. When
            // nothing is cached or the value has the cached type, the branches below run again;
            // when the value's type differs from the cached one, the cached code is reused with no
            // conversion. Only the final fall-through write stores an entry, so columns handled by
            // an early branch never get one.
            var map = new Tuple<Type, int>[dr.FieldCount];
            for (var i = 0; i < dr.FieldCount; i++)
            {
                map[i] = null;
            }

            while (dr.Read())
            {
                // Each row starts a new COPY row before its fields are written, one field per
                // reader column in order.
                ProviderBulkCopyAdapters.InvokeStartRow(writer);
                for (var i = 0; i < dr.FieldCount; i++)
                {
                    var value = dr.GetValue(i);
                    var columnInfo = columnInfoToUse[i].Column;
                    var mapped = map[i];

                    // Both null and DBNull are written as SQL NULL and leave the cache unchanged.
                    if (value == null || value == DBNull.Value)
                    {
                        ProviderBulkCopyAdapters.InvokeWriteNull(writer);
                    }
                    else
                    {
                        var type = value.GetType();
                        if (type != null && (mapped == null || mapped.Item1 == type))
                        {
                            var npgsqlDbType = columnInfo.NpgsqlDbType;
                            // A column with no DbType is written by its user-defined type name,
                            // which is the case the validation above allows for columns without a
                            // type code.
                            if (columnInfo.DbType == null)
                            {
                                ProviderBulkCopyAdapters.WriteNamedValue(writer, value, columnInfo.UdtTypeName);
                                continue;
                            }

                            // A DateTime going to a timestamptz column is converted to UTC first;
                            // ToUniversalTime treats a value of Unspecified kind as local time, so
                            // such values shift by the machine's UTC offset.
                            if (npgsqlDbType == NpgsqlDbTypeTimestampTz && value is DateTime dt)
                            {
                                ProviderBulkCopyAdapters.WriteOrdinalValue(writer, dt.ToUniversalTime(), npgsqlDbType);
                                continue;
                            }

                            // When the connection asks for enum conversion, an enum is sent as its
                            // underlying integral value with the column's own code; a byte-backed
                            // enum, for example, is sent as a byte.
                            if (isEnum && type.IsEnum)
                            {
                                var enumType = Enum.GetUnderlyingType(type);
                                value = Convert.ChangeType(value, enumType);
                                ProviderBulkCopyAdapters.WriteOrdinalValue(writer, value, npgsqlDbType);
                                continue;
                            }

                            // Otherwise an enum going into an integer column is cast to int; the
                            // cast unboxes the enum, which succeeds only when its underlying type
                            // is int.
                            if (type.IsEnum && npgsqlDbType == NpgsqlDbTypeInteger)
                            {
                                value = (int)value;
                                ProviderBulkCopyAdapters.WriteOrdinalValue(writer, value, npgsqlDbType);
                                continue;
                            }

                            // NodaTime values are recognised by type name only: Instant becomes
                            // timestamptz, LocalDateTime becomes timestamp, LocalDate must already
                            // target a date column, and any other NodaTime type is rejected.
                            if (isNodaTime && type.FullName.StartsWith("NodaTime.", StringComparison.OrdinalIgnoreCase))
                            {
                                if (type.Name.Equals("Instant", StringComparison.OrdinalIgnoreCase))
                                {
                                    npgsqlDbType = NpgsqlDbTypeTimestampTz;
                                }
                                else if (type.Name.Equals("LocalDateTime", StringComparison.OrdinalIgnoreCase))
                                {
                                    npgsqlDbType = NpgsqlDbTypeTimestamp;
                                }
                                else if (type.Name.Equals("LocalDate", StringComparison.OrdinalIgnoreCase))
                                {
                                    if (npgsqlDbType != NpgsqlDbTypeDate)
                                    {
                                        throw new Exception("Oops! The LocalDate must be mapped correctly. The current DbType is '" + columnInfo.DbType.ToString() + "', when '7' was expecting. You can find more information here: https://github.com/npgsql/npgsql/issues/2623#issuecomment-627622215");
                                    }
                                }
                                else
                                {
                                    throw new Exception("Oops! The current type `" + type.FullName + "` is not yet supported." + ExceptionMessage.PleaseReportTheIssue2());
                                }
                            }

                            // Values that no branch above handled are written with the column's
                            // code, possibly replaced by a NodaTime code, and that code is cached
                            // for the value's type.
                            ProviderBulkCopyAdapters.WriteOrdinalValue(writer, value, npgsqlDbType);
                            map[i] = new Tuple<Type, int>(type, npgsqlDbType);
                        }
                        else
                        {
                            // Reached only when the value's type differs from the cached one; the
                            // cached code is applied without any conversion.
                            ProviderBulkCopyAdapters.WriteOrdinalValue(writer, value, mapped.Item2);
                        }
                    }
                }
            }

            // Commit is tried first and Complete second, so either importer shape finishes the
            // same way; the call happens inside the using block, before the importer is disposed.
            var method = CoreExtensions.GetMethodCore(writer.GetType(), "Commit");
            if (method == null)
            {
                method = CoreExtensions.GetMethodCore(writer.GetType(), "Complete");
            }

            if (method != null)
            {
                method.Invoke(writer, new object[]
                {
                });
            }
            else
            {
                throw new Exception("Oops! No “Commit” or “Complete” method was found when performing a PostgreSQL BinaryImport (ExecuteBulkCopyTableDirect)." + ExceptionMessage.PleaseReportTheIssue());
            }
        }

        // Completion is logged after the using block, so the logger receives an importer that has
        // already been disposed.
        if (setOp.IsLoggingRequired())
        {
            setOp.LogCopyCompleted(writer);
        }
    }

    /// <summary>
    /// Runs cmd and loads every result set into a new DataSet, one table per set in order;
    /// ApplyMergeResult and ApplyUpdateResult pick tables by position and depend on that order.
    /// fromIndex is not read.
    /// </summary>
    public virtual DataSet FillDataSet(DbCommand cmd, BulkOperation setOp, int fromIndex = 0)
    {
        var ds = new DataSet();
        if (setOp.IsLoggingRequired())
        {
            setOp.LogCommandExecuting(cmd);
        }

        // With UsePostgreSqlUnprepare set, the command is unprepared before it runs, here and in
        // the other two execute helpers.
        if (setOp.UsePostgreSqlUnprepare)
        {
            FeatureFlags.Unprepare(cmd);
        }

        using (var adapter = AdapterFactory.CreateDataAdapter())
        {
            adapter.SelectCommand = cmd;
            adapter.Fill(ds);
        }

        if (setOp.IsLoggingRequired())
        {
            setOp.LogCommandCompleted(cmd, ds.Tables.Count.ToString() + " tables");
        }

        return ds;
    }

    /// <summary>
    /// Same logging and unprepare sequence as FillDataSet, but the rows are loaded into a single
    /// DataTable, and the log records a row count instead of a table count.
    /// </summary>
    public virtual DataTable FillDataTable(DbCommand cmd, BulkOperation setOp, int fromIndex = 0)
    {
        var dt = new DataTable();
        if (setOp.IsLoggingRequired())
        {
            setOp.LogCommandExecuting(cmd);
        }

        if (setOp.UsePostgreSqlUnprepare)
        {
            FeatureFlags.Unprepare(cmd);
        }

        using (var adapter = AdapterFactory.CreateDataAdapter())
        {
            adapter.SelectCommand = cmd;
            adapter.Fill(dt);
        }

        if (setOp.IsLoggingRequired())
        {
            setOp.LogCommandCompleted(cmd, dt.Rows.Count.ToString() + " rows");
        }

        return dt;
    }

    /// <summary>
    /// Runs cmd without reading rows and returns the count the provider reports. With
    /// TestExecuteAsync the async path is used and blocked on with Result; because
    /// ExecuteNonQueryAsync awaits with ConfigureAwait(false), its continuation does not need the
    /// caller's synchronization context.
    /// </summary>
    public virtual int ExecuteCommand(DbCommand cmd, BulkOperation setOp, int fromIndex = 0)
    {
        if (setOp.IsLoggingRequired())
        {
            setOp.LogCommandExecuting(cmd);
        }

        if (setOp.UsePostgreSqlUnprepare)
        {
            FeatureFlags.Unprepare(cmd);
        }

        int result;
        if (setOp.TestExecuteAsync)
        {
            result = ExecuteNonQueryAsync(cmd, setOp, fromIndex).Result;
        }
        else
        {
            result = cmd.ExecuteNonQuery();
        }

        if (setOp.IsLoggingRequired())
        {
            setOp.LogCommandCompleted(cmd, result.ToString());
        }

        return result;
    }

    /// <summary>
    /// setOp and fromIndex are accepted for signature symmetry and are not read.
    /// </summary>
    public async Task<int> ExecuteNonQueryAsync(DbCommand cmd, BulkOperation setOp, int fromIndex = 0)
    {
        return await cmd.ExecuteNonQueryAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Fills the batch's staging table on the batch's own connection and active transaction,
    /// starting at index 0.
    /// </summary>
    public virtual void ExecuteTemporaryTableInsert(BulkBatch batch)
    {
        PerformTemporaryTableInsert(batch, batch.Context.Connection, batch.ActiveTransaction, 0);
    }

    /// <summary>
    /// Same binary COPY as the direct copy, but into the batch's staging table, with staging column
    /// names. Deletes send only the key-like list DeleteKeyColumns, or DeleteColumns when DeleteKeyColumns is empty. Unlike the direct
    /// copy, jsonb columns get the jsonb type code.
    /// </summary>
    public bool PerformTemporaryTableInsert(BulkBatch batch, DbConnection connection, DbTransaction transaction, int fromIndex = 0)
    {
        var setOp = batch.Operation;
        var columnInfoToUse = setOp.ActionType == BulkOperationActionType.Delete
            ? (setOp.Context.DeleteKeyColumns.Count > 0 ? setOp.Context.DeleteKeyColumns : setOp.Context.DeleteColumns)
            : setOp.Context.TemporaryTableColumns;

        foreach (var columnInfo in columnInfoToUse)
        {
            var dbType = columnInfo.Column.DbType;
            if (dbType != null)
            {
                if (dbType.ToString() == "Int")
                {
                    throw new Exception("Oops! One of the PostgreSQL columns has an unexpected `dbType == \"Int\"` value. " + ExceptionMessage.PleaseReportTheIssue40());
                }
            }

            if (columnInfo.Column.NpgsqlDbType == Int32.MinValue && string.IsNullOrEmpty(columnInfo.Column.UdtTypeName))
            {
                throw new Exception("Oops! One of the PostgreSQL columns has no specified NpgsqlDbType. " + ExceptionMessage.PleaseReportTheIssue40());
            }
        }

        // batch.TableName names the staging table, and the column list uses StagingName, so both
        // must match the staging table as it was created.
        var tableName = batch.TableName;
        var strColumnInfoAll = string.Join(",", columnInfoToUse.Select(p => p.StagingName));

        var commandText = string.Format("COPY {0} ({1}) FROM STDIN BINARY", tableName, strColumnInfoAll);
        // From here the flow matches the direct copy: a timeout is set by reflection, logging
        // wraps the copy, and values are written through the same per-column cache.
        var writer = ProviderBulkCopyAdapters.GetBinaryImporter(connection, commandText);
        var isNodaTime = CoreExtensions.IsNodaTimeConnection(connection);
        var isEnum = CoreExtensions.RequiresEnumConversion(connection);
        if (setOp.PostgreSqlBinaryImportTimeout != default(TimeSpan))
        {
            var timeout = writer.GetType().GetProperty("Timeout", BindingFlags.Public | BindingFlags.Instance);
            if (timeout != null)
            {
                timeout.SetValue(writer, (setOp.PostgreSqlBinaryImportTimeout), null);
            }
            else
            {
                throw new Exception("Oops! The `PostgreSqlBinaryImportTimeout` option is currently incompatible with your PostgreSQL version (only available for PostgreSQL 9.4 or higher). No Timeout property has been found for the BinaryImport class.");
            }
        }

        if (setOp.IsLoggingRequired())
        {
            setOp.LogCopyStarting(writer);
        }

        using (writer)
        {
            var dr = batch.Mappings.CreateDataReader(columnInfoToUse.Select(x => x.Binding), batch.Operation.ReaderOptions);
            // Same cache as the direct copy: a value of a different type than the cached one
            // reuses the cached code, and only the fall-through write stores an entry.
            var map = new Tuple<Type, int>[dr.FieldCount];
            for (var i = 0; i < dr.FieldCount; i++)
            {
                map[i] = null;
            }

            while (dr.Read())
            {
                ProviderBulkCopyAdapters.InvokeStartRow(writer);
                for (var i = 0; i < dr.FieldCount; i++)
                {
                    var value = dr.GetValue(i);
                    var columnInfo = columnInfoToUse[i].Column;
                    var mapped = map[i];

                    if (value == null || value == DBNull.Value)
                    {
                        ProviderBulkCopyAdapters.InvokeWriteNull(writer);
                    }
                    else
                    {
                        var type = value.GetType();
                        if (type != null && (mapped == null || mapped.Item1 == type))
                        {
                            var npgsqlDbType = columnInfo.NpgsqlDbType;
                            // A column with no DbType is written by its user-defined type name,
                            // skipping every other branch.
                            if (columnInfo.DbType == null)
                            {
                                ProviderBulkCopyAdapters.WriteNamedValue(writer, value, columnInfo.UdtTypeName);
                                continue;
                            }

                            // A DateTime going to a timestamptz column is sent in UTC, with
                            // Unspecified values treated as local time by ToUniversalTime.
                            if (npgsqlDbType == NpgsqlDbTypeTimestampTz && value is DateTime dt)
                            {
                                ProviderBulkCopyAdapters.WriteOrdinalValue(writer, dt.ToUniversalTime(), npgsqlDbType);
                                continue;
                            }

                            if (isEnum && type.IsEnum)
                            {
                                var enumType = Enum.GetUnderlyingType(type);
                                value = Convert.ChangeType(value, enumType);
                                ProviderBulkCopyAdapters.WriteOrdinalValue(writer, value, npgsqlDbType);
                                continue;
                            }

                            // The unboxing cast to int succeeds only for enums whose underlying
                            // type is int.
                            if (type.IsEnum && npgsqlDbType == NpgsqlDbTypeInteger)
                            {
                                value = (int)value;
                                ProviderBulkCopyAdapters.WriteOrdinalValue(writer, value, npgsqlDbType);
                                continue;
                            }

                            if (isNodaTime && type.FullName.StartsWith("NodaTime.", StringComparison.OrdinalIgnoreCase))
                            {
                                if (type.Name.Equals("Instant", StringComparison.OrdinalIgnoreCase))
                                {
                                    npgsqlDbType = NpgsqlDbTypeTimestampTz;
                                }
                                else if (type.Name.Equals("LocalDateTime", StringComparison.OrdinalIgnoreCase))
                                {
                                    npgsqlDbType = NpgsqlDbTypeTimestamp;
                                }
                                else if (type.Name.Equals("LocalDate", StringComparison.OrdinalIgnoreCase))
                                {
                                    if (npgsqlDbType != NpgsqlDbTypeDate)
                                    {
                                        throw new Exception("Oops! The LocalDate must be mapped correctly. The current DbType is '" + columnInfo.DbType.ToString() + "', when '7' was expecting. You can find more information here: https://github.com/npgsql/npgsql/issues/2623#issuecomment-627622215");
                                    }
                                }
                                else
                                {
                                    throw new Exception("Oops! The current type `" + type.FullName + "` is not yet supported." + ExceptionMessage.PleaseReportTheIssue2());
                                }
                            }
                            else if (columnInfo.IsJsonB)
                            {
                                npgsqlDbType = NpgsqlDbTypeJsonb;
                            }

                            ProviderBulkCopyAdapters.WriteOrdinalValue(writer, value, npgsqlDbType);
                            map[i] = new Tuple<Type, int>(type, npgsqlDbType);
                        }
                        else
                        {
                            ProviderBulkCopyAdapters.WriteOrdinalValue(writer, value, mapped.Item2);
                        }
                    }
                }
            }

            // Commit is tried before Complete; the chosen method is invoked with no arguments
            // inside the using block.
            var method = CoreExtensions.GetMethodCore(writer.GetType(), "Commit");
            if (method == null)
            {
                method = CoreExtensions.GetMethodCore(writer.GetType(), "Complete");
            }

            if (method != null)
            {
                method.Invoke(writer, new object[]
                {
                });
            }
            else
            {
                throw new Exception("Oops! No “Commit” or “Complete” method was found when performing a PostgreSQL BinaryImport (ExecuteTemporaryTableInsert)." + ExceptionMessage.PleaseReportTheIssue());
            }
        }

        if (setOp.IsLoggingRequired())
        {
            setOp.LogCopyCompleted(writer);
        }

        // Always returns true; every failure is raised as an exception instead.
        return true;
    }

    /// <summary>
    /// Writes returned output values back into the batch's source rows. Rows with $action NOACTION
    /// are skipped; for every other row, ZZZ_Index selects the source row and each _zzzinserted
    /// column is set through its binding. The index must be spelled ZZZ_Index here, which is why
    /// the insert and update loaders add that column before calling this.
    /// </summary>
    internal void SetOutputValues(BulkBatch batch, DataTable output)
    {
        var setOp = batch.Operation;

        var inColumns = BuildOutputColumnMappings(batch, output, "_zzzinserted", setOp.Context.OutputColumns);
        foreach (DataRow row in output.Rows)
        {
            if (row["$action"].ToString() != "NOACTION")
            {
                // Convert.ToInt32 accepts both an int column and the untyped string column that
                // OnInsertTableLoaded and OnUpdateTableLoaded add.
                var currentIndex = Convert.ToInt32(row["ZZZ_Index"]);
                foreach (var inCol in inColumns)
                {
                    var val = row[inCol.Item1];
                    batch.Mappings.SetValue(currentIndex, inCol.Item2, val);
                }
            }
        }
    }

    /// <summary>
    /// Inserts take the direct COPY path into the destination table.
    /// </summary>
    public override void OnInsertStarted(BulkBatch batch)
    {
        ExecuteBulkCopyDirect(batch);
    }

    public override void ApplyDeleteCommand(BulkBatch batch, DbCommand cmd)
    {
        Helpers.AppendDeleteCommand(batch, cmd);
    }

    public override void ApplyDeleteOptions(BulkBatch batch, DbCommand cmd)
    {
        Helpers.AppendSynchronizeCommand(batch, cmd);
    }

    /// <summary>
    /// The returned table must already contain a ZZZ_Index column when output columns are set,
    /// because this loader does not add one.
    /// </summary>
    public override void OnDeleteTableLoaded(BulkBatch batch, DataTable dt)
    {
        // With KeepResultTable set, the result is kept on the batch for later use.
        if (batch.Operation.Context.KeepResultTable)
        {
            batch.BatchTable = dt;
        }

        // ForceOutput turns each returned row into an audit entry and updates the affected-row
        // counters.
        if (batch.Operation.ForceOutput)
        {
            WriteAuditEntries(batch.Operation, dt);
        }

        // Output values are written back only for non-delete actions, since deleted rows have
        // nothing new to return.
        if (batch.Operation.Context.OutputColumns.Count > 0 && batch.Operation.ActionType != BulkOperationActionType.Delete)
        {
            SetOutputValues(batch, dt);
        }
    }

    /// <summary>
    /// Rows are read only when ForceOutput or KeepResultTable needs them; otherwise the command
    /// runs as a non-query and its result is discarded.
    /// </summary>
    public override void ApplyDeleteResult(BulkBatch batch, DbCommand cmd)
    {
        if (batch.Operation.ForceOutput || batch.Operation.Context.KeepResultTable)
        {
            var dtOutput = FillDataTable(cmd, batch.Operation, 0);
            OnDeleteTableLoaded(batch, dtOutput);
        }
        else
        {
            ExecuteCommand(cmd, batch.Operation, 0);
        }
    }

    public override void ApplyInsertCommand(BulkBatch batch, DbCommand cmd)
    {
        Helpers.AppendInsertCommand(batch, cmd);
    }

    public override void ApplyInsertOptions(BulkBatch batch, DbCommand cmd)
    {
        Helpers.AppendSaveChangesCommand(batch, cmd);
    }

    /// <summary>
    /// Numbers the returned rows from batch.RowCount, so returned row i is matched to input row
    /// RowCount + i; with RowCount 100, the third returned row maps to input row 102. This holds
    /// only if rows come back in input order, one per input row. The index column is added without
    /// a type, so it holds strings that SetOutputValues parses.
    /// </summary>
    public override void OnInsertTableLoaded(BulkBatch batch, DataTable dt)
    {
        if (batch.Operation.ForceOutput)
        {
            WriteAuditEntries(batch.Operation, dt);
        }

        if (batch.Operation.Context.OutputColumns.Count > 0 && batch.Operation.ActionType != BulkOperationActionType.Delete)
        {
            dt.Columns.Add("ZZZ_Index");
            for (var i = 0; i < dt.Rows.Count; i++)
            {
                dt.Rows[i]["ZZZ_Index"] = batch.RowCount + i;
            }

            SetOutputValues(batch, dt);
        }
    }

    public override void ApplySynchronizeCommand(BulkBatch batch, DbCommand cmd)
    {
        var setOp = batch.Operation;
        // With SynchronizeUsesMergeResult, results that are needed go through the multi-table merge reader instead of a
        // single table.
        if (setOp.SynchronizeUsesMergeResult)
        {
            // && binds tighter than ||, so ForceOutput alone is enough to need results, while
            // output columns count only for non-delete actions; the same condition guards
            // ApplyMergeResult and ApplyUpdateResult.
            if (setOp.ForceOutput || setOp.Context.OutputColumns.Count > 0 && setOp.ActionType != BulkOperationActionType.Delete)
            {
                ApplyMergeResult(batch, cmd);
                return;
            }
        }

        if (setOp.ForceOutput || setOp.Context.OutputColumns.Count > 0 && setOp.ActionType != BulkOperationActionType.Delete)
        {
            var dtOutput = FillDataTable(cmd, setOp, 0);
            OnInsertTableLoaded(batch, dtOutput);
            return;
        }

        // Nothing needs to be read back, so the command runs as a non-query.
        ExecuteCommand(cmd, setOp, 0);
    }

    public override void ApplyMergeCommand(BulkBatch batch, DbCommand cmd)
    {
        Helpers.AppendMergeCommand(batch, cmd);
    }

    public override void ApplyMergeOptions(BulkBatch batch, DbCommand cmd)
    {
        Helpers.AppendUpsertCommand(batch, cmd);
    }

    /// <summary>
    /// Loads all result sets and, when there are several, numbers the rows of the last set with the
    /// input indexes that the first set does not cover, then appends them to the main table so
    /// audit and output see every row. With more than two sets the second set is the main table;
    /// otherwise the first one is.
    /// </summary>
    public override void ApplyMergeResult(BulkBatch batch, DbCommand cmd)
    {
        var setOp = batch.Operation;
        if (setOp.ForceOutput || setOp.Context.OutputColumns.Count > 0 && setOp.ActionType != BulkOperationActionType.Delete)
        {
            var ds = FillDataSet(cmd, setOp, 0);
            var table = ds.Tables[0];
            if (ds.Tables.Count > 2)
            {
                table = ds.Tables[1];
            }

            // The staging-table filter only affects inserts, and it changes both how the last set
            // is numbered and how its columns are merged below.
            var inSelectionFilter = setOp.ActionType == BulkOperationActionType.Insert && !string.IsNullOrEmpty(setOp.InsertStagingTableFilterFormula);
            if (ds.Tables.Count > 1)
            {
                // Merge or synchronize with extra match conditions, or an insert with a staging
                // filter, take the set-based numbering path; all other cases fill gaps in the
                // sorted main table.
                var hasTempTable = (setOp.ActionType == BulkOperationActionType.Merge && (!string.IsNullOrEmpty(setOp.MergeMatchedAndFormula) || setOp.Context.MergeMatchedOrColumnsByExpression.Count > 0 || setOp.Context.MergeMatchedAndColumnsByExpression.Count > 0))
                                   || (setOp.ActionType == BulkOperationActionType.Synchronize && (!string.IsNullOrEmpty(setOp.SynchronizeMatchedAndFormula) || setOp.Context.SynchronizeMatchedOrColumnsByExpression.Count > 0 || setOp.Context.SynchronizeMatchedAndColumnsByExpression.Count > 0))
                                   || inSelectionFilter;

                var output = ds.Tables[0];
                var tempTableIdentity = ds.Tables[ds.Tables.Count - 1];
                // The index column is added as int, so the assignments below store real integers
                // on the last set's rows.
                tempTableIdentity.Columns.Add("ZZZ_Index", typeof(int));
                int j = 0, k = 0;
                var startIndex = batch.RowCount;

                try
                {
                    if (hasTempTable)
                    {
                        var e = new HashSet<int>();
                        for (var i = 0; i < output.Rows.Count; i++)
                        {
                            e.Add(Convert.ToInt32(output.Rows[i]["ZZZ_Index"]));
                        }

                        // Indexes run from startIndex for as many rows as both sets hold. Example:
                        // startIndex 0, output indexes {0, 2} and two unmatched rows give endIndex
                        // 4, so rows receive indexes 1 and 3.
                        var endIndex = startIndex + output.Rows.Count + tempTableIdentity.Rows.Count;
                        if (tempTableIdentity.Rows.Count > 0)
                        {
                            if (inSelectionFilter)
                            {
                                // With the filter, only indexes present in the output set are
                                // handed out, in order, and receiving more of them than the last
                                // set has rows is an error.
                                for (var index = startIndex; index <= batch.BatchNumber; index++)
                                {
                                    if (!e.Contains(index))
                                    {
                                        continue;
                                    }

                                    if (tempTableIdentity.Rows.Count == k)
                                    {
                                        throw new Exception("Oops! More rows than expected has been returned when using the option `InsertStagingTableFilterFormula`." + ExceptionMessage.PleaseReportTheIssue40());
                                    }

                                    tempTableIdentity.Rows[k]["ZZZ_Index"] = index;
                                    k++;
                                }
                            }
                            else
                            {
                                for (var a = startIndex; a < endIndex; a++)
                                {
                                    if (e.Contains(a))
                                    {
                                        continue;
                                    }

                                    // Writing past the last row of the set throws
                                    // IndexOutOfRangeException, which the outer handler reports as
                                    // non-unique primary keys.
                                    tempTableIdentity.Rows[k]["ZZZ_Index"] = a;
                                    k++;
                                }
                            }
                        }
                    }
                    else
                    {
                        // Fills gaps in the sorted indexes of the main table. Example: startIndex
                        // 0, main indexes [0, 2] and one unmatched row give rows = 3; i=0 matches,
                        // i=1 is a gap assigned to unmatched row 0, i=2 matches.
                        var rows = startIndex + table.Rows.Count + tempTableIdentity.Rows.Count;
                        var sortedRows = table.Select("", "ZZZ_Index");
                        try
                        {
                            for (var i = startIndex; i < rows; i++)
                            {
                                // Skips further main-table entries that repeat the previous index,
                                // so a repeated index is not seen as a gap.
                                while (j != startIndex && j < sortedRows.Length && Convert.ToInt32(sortedRows[j]["ZZZ_Index"]) == i - 1)
                                {
                                    j++;
                                }

                                // Once matched plus assigned rows reach the total, remaining
                                // indexes are passed over.
                                if (j + k >= rows)
                                {
                                    continue;
                                }

                                if (j < sortedRows.Length && Convert.ToInt32(sortedRows[j]["ZZZ_Index"]) == i)
                                {
                                    j++;
                                }
                                else
                                {
                                    tempTableIdentity.Rows[k]["ZZZ_Index"] = i;
                                    k++;
                                }
                            }
                        }
                        catch (IndexOutOfRangeException ex)
                        {
                            // With KeepResultTable, a row count mismatch is reported as a
                            // concurrency error; the wrapped exception is not an
                            // IndexOutOfRangeException, so it passes through the outer handler
                            // unchanged.
                            if (setOp.Context.KeepResultTable)
                            {
                                throw new Exception("Oops! A concurrency error happened and a wrong number of rows has been returned.", ex);
                            }

                            // Rethrown index errors reach the outer handler, which reports them as
                            // non-unique primary keys.
                            throw;
                        }
                    }
                }
                catch (IndexOutOfRangeException)
                {
                    throw new Exception("Oops! Please make sure that all primary keys are unique in the list provided to our bulk method." + ExceptionMessage.ContactUsForMoreInformation());
                }

                // ImportRow keeps values only for columns the target table has, so with the filter
                // the last set's extra columns are added to the main table first.
                if (inSelectionFilter)
                {
                    foreach (DataColumn column in tempTableIdentity.Columns)
                    {
                        if (!table.Columns.Contains(column.ColumnName))
                        {
                            table.Columns.Add(column.ColumnName, column.DataType);
                        }
                    }
                }

                // Appends the newly numbered rows after the main table's own rows.
                foreach (DataRow row in tempTableIdentity.Rows)
                {
                    table.ImportRow(row);
                }

                // With three or more sets, old values from the first set are copied by index into
                // the main table when ForceOutput needs them for audit.
                if (ds.Tables.Count > 2)
                {
                    if (setOp.ForceOutput && output.Rows.Count > 0 && table.Rows.Count > 0)
                    {
                        CopyUnmatchedRowValues(batch, output, table);
                    }
                }
            }

            if (setOp.Context.KeepResultTable)
            {
                batch.BatchTable = table;
            }

            if (setOp.ForceOutput)
            {
                WriteAuditEntries(setOp, table);
            }

            if (setOp.Context.OutputColumns.Count > 0 && setOp.ActionType != BulkOperationActionType.Delete)
            {
                SetOutputValues(batch, table);
            }
        }
        else
        {
            ExecuteCommand(cmd, setOp, 0);
        }
    }

    /// <summary>
    /// Runs the synchronize delete step over the full key range on the operation's transaction.
    /// With ForceOutput the returned rows feed the audit entries; otherwise the command runs as a
    /// non-query.
    /// </summary>
    public override void OnPrepare(BulkBatch batch)
    {
        using (var cmd = batch.Context.Connection.CreateCommand())
        {
            cmd.Transaction = batch.Operation.Transaction;
            cmd.CommandTimeout = batch.Operation.Context.BatchTimeout;
            Helpers.AppendSynchronizeDeleteCommand(batch, cmd);
            Helpers.SetFullRangeParameters(batch, cmd);

            if (batch.Operation.ForceOutput)
            {
                var output = FillDataTable(cmd, batch.Operation, 0);
                if (batch.Operation.ForceOutput)
                {
                    WriteAuditEntries(batch.Operation, output);
                }
            }
            else
            {
                ExecuteCommand(cmd, batch.Operation, 0);
            }
        }
    }

    /// <summary>
    /// Sets the active transaction and batch timeout on cmd and appends the statement that creates
    /// the staging table.
    /// </summary>
    public override DbCommand PrepareOutputCommand(BulkBatch batch, DbCommand cmd)
    {
        cmd.Transaction = batch.ActiveTransaction;
        cmd.CommandTimeout = batch.Operation.Context.BatchTimeout;
        Helpers.AppendCreateTempTableCommand(batch, cmd);

        return cmd;
    }

    /// <summary>
    /// Creates a command on the batch connection and passes it to the other overload, which sets
    /// the same transaction and timeout again before appending the create statement.
    /// </summary>
    public override DbCommand PrepareOutputCommand(BulkBatch batch)
    {
        var cmd = batch.Context.Connection.CreateCommand();

        cmd.Transaction = batch.ActiveTransaction;
        cmd.CommandTimeout = batch.Operation.Context.BatchTimeout;

        return PrepareOutputCommand(batch, cmd);
    }

    /// <summary>
    /// Returns the unique-index and cluster-index statements separated by a newline; the command
    /// serves only as a text buffer and is not executed here.
    /// </summary>
    public string BuildCommandText(BulkBatch batch)
    {
        var cmd = batch.Context.Connection.CreateCommand();
        Helpers.AppendUniqueIndexCommand(batch, cmd);
        cmd.CommandText += Environment.NewLine;
        Helpers.AppendClusterIndexCommand(batch, cmd);
        return cmd.CommandText;
    }

    /// <summary>
    /// Creates the staging table for the batch and, when allowed, its indexes in the same command.
    /// </summary>
    public override void OnRawInsert(BulkBatch batch)
    {
        var isSnapshot = false;
        using (var cmd = PrepareOutputCommand(batch))
        {
            // Set if snapshot
            isSnapshot = cmd.Transaction != null && cmd.Transaction.IsolationLevel == IsolationLevel.Snapshot;

            // Index statements are added only when the Azure flag is unset, the clustered index is
            // not disabled and the transaction is not Snapshot; otherwise only the table is
            // created.
            if (!batch.Operation.Context.InformationSchemaTable.IsSqlAzure)
            {
                if (!batch.Operation.DisableTemporaryTableClusteredIndex)
                {
                    if (!isSnapshot)
                    {
                        cmd.CommandText += Environment.NewLine;
                        cmd.CommandText += BuildCommandText(batch);
                    }
                }
            }

            ExecuteCommand(cmd, batch.Operation, 0);
        }
    }

    /// <summary>
    /// Sets the active transaction and batch timeout on cmd and appends the statement that drops
    /// the staging table.
    /// </summary>
    public override DbCommand PrepareRawCommand(BulkBatch batch, DbCommand cmd)
    {
        cmd.Transaction = batch.ActiveTransaction;
        cmd.CommandTimeout = batch.Operation.Context.BatchTimeout;
        Helpers.AppendDropTableCommand(batch, cmd);

        return cmd;
    }

    public override DbCommand PrepareRawCommand(BulkBatch batch)
    {
        var cmd = batch.Context.Connection.CreateCommand();

        cmd.Transaction = batch.ActiveTransaction;
        cmd.CommandTimeout = batch.Operation.Context.BatchTimeout;
        return PrepareRawCommand(batch, cmd);
    }

    /// <summary>
    /// Runs the drop-table command built by PrepareRawCommand, removing the staging table once its
    /// rows are no longer needed.
    /// </summary>
    public override void OnRowsMerged(BulkBatch batch)
    {
        using (var cmd = PrepareRawCommand(batch))
        {
            ExecuteCommand(cmd, batch.Operation, 0);
        }
    }

    /// <summary>
    /// Loads the batch rows into the staging table with binary COPY.
    /// </summary>
    public override void OnRowsUpdated(BulkBatch batch)
    {
        ExecuteTemporaryTableInsert(batch);
    }

    public override void ApplyUpdateCommand(BulkBatch batch, DbCommand cmd)
    {
        Helpers.AppendUpdateCommand(batch, cmd);
    }

    public override void ApplyUpdateOptions(BulkBatch batch, DbCommand cmd)
    {
        Helpers.AppendOutputCommand(batch, cmd);
    }

    /// <summary>
    /// Copies the zzz_index values returned by the server into a new ZZZ_Index column, because
    /// SetOutputValues reads only that spelling; a result without zzz_index is rejected before
    /// anything is written back.
    /// </summary>
    public override void OnUpdateTableLoaded(BulkBatch batch, DataTable dt)
    {
        if (batch.Operation.Context.KeepResultTable)
        {
            batch.BatchTable = dt;
        }

        if (batch.Operation.ForceOutput)
        {
            WriteAuditEntries(batch.Operation, dt);
        }

        if (batch.Operation.Context.OutputColumns.Count > 0 && batch.Operation.ActionType != BulkOperationActionType.Delete)
        {
            if (!dt.Columns.Contains("zzz_index"))
            {
                throw new Exception("Oops! The internal column `zzz_index` has not been found." + ExceptionMessage.PleaseReportTheIssue());
            }

            dt.Columns.Add("ZZZ_Index");
            for (var i = 0; i < dt.Rows.Count; i++)
            {
                dt.Rows[i]["ZZZ_Index"] = dt.Rows[i]["zzz_index"];
            }

            SetOutputValues(batch, dt);
        }
    }

    /// <summary>
    /// With ForceOutput and exactly two result sets, the second set is the main result and the
    /// first supplies old values, copied in by index; with any other count, the first set is used
    /// alone.
    /// </summary>
    public override void ApplyUpdateResult(BulkBatch batch, DbCommand cmd)
    {
        var setOp = batch.Operation;
        if (setOp.ForceOutput || setOp.Context.OutputColumns.Count > 0 && setOp.ActionType != BulkOperationActionType.Delete)
        {
            var ds = FillDataSet(cmd, setOp, 0);
            var output = ds.Tables[0];
            if (setOp.ForceOutput && ds.Tables.Count == 2)
            {
                output = ds.Tables[1];
                CopyUnmatchedRowValues(batch, ds.Tables[0], output);
            }

            OnUpdateTableLoaded(batch, output);
            return;
        }

        // Nothing needs to be read back, so the update runs as a non-query.
        ExecuteCommand(cmd, setOp, 0);
    }
}
