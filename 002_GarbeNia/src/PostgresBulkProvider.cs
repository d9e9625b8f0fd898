/*
 * Runs the PostgreSQL side of a bulk operation. It streams source rows with a binary COPY, either
 * straight into the destination table or into a temporary staging table. It builds and runs the
 * SQL that acts on staged rows, and turns any rows that SQL returns into result tables, audit
 * entries and values written back into the source. Each action has a Prepare/Bind pair that
 * appends SQL through the shared Commands builder and an After method that runs the command,
 * fetching rows only when audit or output is requested. Returned rows are tied back to source
 * items through an integer ordinal column, ZZZ_Index, which WriteBackOutputValues uses as the
 * index into context.Source.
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
/// Its only instance state is the Commands builder; every other value comes in through
/// OperationContext and its BulkOperation.
/// </summary>
internal class PostgresBulkProvider : BulkOperationExecutor2
{
    /// <summary>
    /// Integer type codes compared with DestinationColumn.NpgsqlDbType and passed to the row
    /// writer. A column left at NpgsqlDbTypeUnspecified passes validation only when it carries a
    /// UdtTypeName.
    /// </summary>
    private const int NpgsqlDbTypeUnspecified = int.MinValue;
    private const int NpgsqlDbTypeDate = 7;
    private const int NpgsqlDbTypeInteger = 9;
    private const int NpgsqlDbTypeTimestamp = 21;
    private const int NpgsqlDbTypeTimestampTz = 26;
    private const int NpgsqlDbTypeJsonb = 36;

    /// <summary>
    /// One SQL builder shared by every Prepare, Bind and Build method below; each call appends
    /// statements to the command it is given.
    /// </summary>
    internal SqlStatementBuilder Commands = new SqlStatementBuilder();

    /// <summary>
    /// Copies the old-value audit columns (audit column name plus "_zzzdeleted") from dataMerge
    /// into the dataMain row that has the same index value. Rows rebuilt from merged output then
    /// keep the values that existed before the change. Rows of dataMain with no counterpart in
    /// dataMerge are left untouched.
    /// </summary>
    internal void CopyExistingColumnValues(OperationContext context, DataTable dataMerge, DataTable dataMain)
    {
        var dictMerge = new Dictionary<int, DataRow>();

        // Both tables must carry the index under the same spelling: the lowercase name is tried
        // first, then "ZZZ_Index", and if neither is present in both tables the method throws.
        var zzz_index = "zzz_index";
        if (!dataMerge.Columns.Contains(zzz_index) || !dataMain.Columns.Contains(zzz_index))
        {
            zzz_index = "ZZZ_Index";
            if (!dataMerge.Columns.Contains(zzz_index) || !dataMain.Columns.Contains(zzz_index))
                throw new Exception("Oops! The internal column `zzz_index` has not been found." + ExceptionMessage.PleaseReportTheIssue());
        }

        // Dictionary.Add throws on a repeated index value, so dataMerge must hold at most one row
        // per source ordinal.
        foreach (DataRow row in dataMerge.Rows)
            dictMerge.Add(Convert.ToInt32(row[zzz_index]), row);

        // Names are resolved against dataMain, so a long name that was truncated there is read
        // under the same truncated name from dataMerge too.
        var matchColumns = BuildColumnMappings(context, dataMain, "_zzzdeleted", context.BulkOperation.context.ColumnsAudit);

        foreach (DataRow row in dataMain.Rows)
        {
            DataRow rowMerge = null;
            if (dictMerge.TryGetValue(Convert.ToInt32(row[zzz_index]), out rowMerge))
            {
                foreach (var matchColumn in matchColumns)
                    row[matchColumn.Item1] = rowMerge[matchColumn.Item1];
            }
        }
    }

    /// <summary>
    /// Works out, for each mapped column, the name under which its value appears in the returned
    /// table (column name plus suffix) and pairs that name with the column's accessor. Names of 63
    /// characters or fewer are added as they are, without checking that the table contains them.
    /// Only longer names are searched for, because the server may have cut them to 63 characters.
    /// </summary>
    internal List<Tuple<string, Accessor>> BuildColumnMappings(OperationContext context, DataTable data, string suffix, List<ColumnMapping2> columns)
    {
        var bulk = context.BulkOperation;
        var result = new List<Tuple<string, Accessor>>();
        foreach (var column in columns)
        {
            var name = column.Name + suffix;
            if (name.Length > 63)
            {
                var found = false;

                foreach (DataColumn dataColumn in data.Columns)
                {
                    if (dataColumn.ColumnName.Equals(name))
                    {
                        found = true;
                        break;
                    }
                }

                // An exact match of the full long name wins and skips both the truncated search
                // and the audit restriction below.
                if (found)
                {
                    result.Add(new Tuple<string, Accessor>(name, column.Accessor));
                    continue;
                }

                // Example: a 60-character column name plus "_zzzinserted" gives 72 characters, so
                // the search then uses only the first 63 of them.
                var nameTruncated = name.Substring(0, 63);

                // Postgres identifiers are limited to 63 bytes, so the outputted column may have been truncated
                foreach (DataColumn dataColumn in data.Columns)
                {
                    if (dataColumn.ColumnName.Equals(nameTruncated))
                    {
                        // Two long names that share their first 63 characters would map to the
                        // same returned column, so the second one throws instead of silently
                        // reading the first one's value.
                        if (result.Any(e => e.Item1.Equals(nameTruncated)))
                            throw new Exception($"Oops! The following outputted column name '{nameTruncated}' ('{name}' truncated to 63 characters) has been found more than once. {ExceptionMessage.ContactUsForMoreInformation()}");

                        result.Add(new Tuple<string, Accessor>(nameTruncated, column.Accessor));
                        found = true;
                    }
                }

                if (!found)
                    throw new Exception($"Oops! The following outputted name '{nameTruncated}' ('{name}' truncated to 63 characters) has not been found. {ExceptionMessage.ContactUsForMoreInformation()}");

                // Audit is refused for any name that needed the truncated search, even after the
                // column was found.
                if (bulk.UseAudit)
                    throw new Exception("Oops! The audit features is not supported when the column name '" + name + "' is more than 63 characters. " + ExceptionMessage.ContactUsForMoreInformation());
            }
            else
            {
                result.Add(new Tuple<string, Accessor>(name, column.Accessor));
            }
        }
        return result;
    }

    public void ClearPendingState(BulkOperation bulk)
    {
    }

    public void PauseBeforeRetry(OperationContext context, BulkOperation bulk)
    {
        // BatchDelayInterval is passed straight to Thread.Sleep, so it blocks the calling thread and is
        // read as milliseconds.
        Thread.Sleep(bulk.BatchDelayInterval);
    }

    /// <summary>
    /// Turns each returned row into an AuditEntry according to its "$action" value and counts it in
    /// the operation's affected-row totals. INSERT rows take new values from the "_zzzinserted"
    /// columns of ColumnsAuditInsert. UPDATE rows take old and new values for ColumnsAudit. DELETE
    /// rows take only old values from the "_zzzdeleted" columns.
    /// </summary>
    public void AddAuditEntries(BulkOperation bulk, DataTable data)
    {
        foreach (DataRow row in data.Rows)
        {
            AuditEntry entry = null;

            // NOACTION rows are neither counted nor audited.
            if (row["$action"].ToString() == "NOACTION")
                continue;

            // Every other row adds one to the overall count; the action-specific count is added in
            // its branch below.
            bulk.SetRowsAffected(NotificationType.CurrentTableRowsAffected, 1);

            if (row["$action"].ToString() == "INSERT")
            {
                bulk.SetRowsAffected(NotificationType.CurrentTableRowsAffectedInserted, 1);
                // Date is the local clock time when the entry is built, not a value returned by
                // the database.
                entry = new AuditEntry { TableName = bulk.context.DestinationTableName, Date = DateTime.Now, Action = AuditActionType.Insert, Values = new List<AuditEntryItem>() };

                foreach (var column in bulk.context.ColumnsAuditInsert)
                {
                    var newValue = row[column.Name + "_zzzinserted"];
                    entry.Values.Add(new AuditEntryItem { ColumnName = column.Name, NewValue = newValue });
                }
            }
            else if (row["$action"].ToString() == "UPDATE")
            {
                bulk.SetRowsAffected(NotificationType.CurrentTableRowsAffectedUpdated, 1);
                entry = new AuditEntry { TableName = bulk.context.DestinationTableName, Date = DateTime.Now, Action = AuditActionType.Update, Values = new List<AuditEntryItem>() };

                foreach (var column in bulk.context.ColumnsAudit)
                {
                    var oldValue = row[column.Name + "_zzzdeleted"];
                    var newValue = row[column.Name + "_zzzinserted"];
                    entry.Values.Add(new AuditEntryItem { ColumnName = column.Name, OldValue = oldValue, NewValue = newValue });
                }
            }
            else if (row["$action"].ToString() == "DELETE")
            {
                bulk.SetRowsAffected(NotificationType.CurrentTableRowsAffectedDeleted, 1);
                entry = new AuditEntry { TableName = bulk.context.DestinationTableName, Date = DateTime.Now, Action = AuditActionType.Delete, Values = new List<AuditEntryItem>() };

                foreach (var column in bulk.context.ColumnsAudit)
                {
                    var oldValue = row[column.Name + "_zzzdeleted"];
                    entry.Values.Add(new AuditEntryItem { ColumnName = column.Name, OldValue = oldValue });
                }
            }

            bulk.AuditEntries.Add(entry);
        }
    }

    /// <summary>
    /// Each operation gets a new connection opener built from its bulk operation.
    /// </summary>
    public override DisposableConnectionBase CreateSessionContext(OperationContext context)
    {
        return new ResolvingConnectionOpener(context.BulkOperation);
    }

    /// <summary>
    /// Uses the connection and transaction already held by the context.
    /// </summary>
    public virtual void RunBinaryImport(OperationContext context)
    {
        ExecuteBinaryImport(context, context.ConnectionScope.Connection, context.Transaction);
    }

    /// <summary>
    /// Streams the source rows straight into the destination table with a binary COPY, then commits
    /// the import. Column types are checked before the import starts. For each value, the writer
    /// type is chosen by the rules in the loop below, and the choice is cached per column for later
    /// values of the same CLR type.
    /// </summary>
    public void ExecuteBinaryImport(OperationContext context, DbConnection connection, DbTransaction transaction)
    {
        var bulk = context.BulkOperation;
        // The chosen list fixes both the COPY column order and the reader's field order, so index
        // i refers to the same column in both.
        var columns = context.BulkOperation.IsKeepIdentity ? bulk.context.InsertColumnsWithIdentity : bulk.context.InsertColumns;

        // Fails before any data is sent: a DbType whose text is "Int" is rejected, and a column
        // with no NpgsqlDbType must at least name a UdtTypeName.
        foreach (var cInfo in columns)
        {
            object dbType = cInfo.DestinationColumn.DbType;

            if (dbType is not null)
            {
                if (dbType.ToString() == "Int")
                    throw new Exception("Oops! One of the PostgreSQL columns has an unexpected `dbType == \"Int\"` value. " + ExceptionMessage.PleaseReportTheIssue40());
            }
            if (cInfo.DestinationColumn.NpgsqlDbType == NpgsqlDbTypeUnspecified)
            {
                if (string.IsNullOrEmpty(cInfo.DestinationColumn.UdtTypeName))
                    throw new Exception("Oops! One of the PostgreSQL columns has no specified NpgsqlDbType. " + ExceptionMessage.PleaseReportTheIssue40());
            }
        }

        var tmpName = bulk.context.DestinationTableName;
        string list = string.Join(",", columns.Select(cInfo => cInfo.DestinationColumn.EscapedName));

        // Example: escaped names a and b on table t give "COPY t (a,b) FROM STDIN BINARY"; the
        // table and column names are inserted exactly as stored.
        var sql = string.Format(@"COPY {0} ({1}) FROM STDIN BINARY", tmpName, list);

        var binaryImport = BulkCopyFactory.GetBeginBinaryImport(connection, sql);

        // These two connection checks switch on the enum-to-underlying-type branch and the
        // NodaTime branch in the row loop below.
        var useUnderlyingEnum = CoreExtensions.IsEnumCodeSmallConnection(connection);
        var isNodaTime = CoreExtensions.IsEnumCodeLargeConnection(connection);

        // Timeout is found by name on the importer's runtime type. A non-default option on an
        // importer with no public Timeout property throws rather than being ignored.
        if (bulk.PostgreSqlBinaryImportTimeout != default)
        {
            var propertyTimeout = binaryImport.GetType().GetProperty("Timeout", BindingFlags.Instance | BindingFlags.Public);
            if (propertyTimeout != null)
            {
                propertyTimeout.SetValue(binaryImport, bulk.PostgreSqlBinaryImportTimeout, null);
            }
            else
            {
                throw new Exception("Oops! The `PostgreSqlBinaryImportTimeout` option is currently incompatible with your PostgreSQL version (only available for PostgreSQL 9.4 or higher). No Timeout property has been found for the BinaryImport class." + ExceptionMessage.PleaseReportTheIssue11());
            }
        }

        // The timing hooks wrap the whole import: one runs before any row is written and one after
        // the importer is disposed.
        if (bulk.ShouldUseStopwatchTiming())
            bulk.CheckInternalExecutionPerforming(binaryImport);

        using (binaryImport)
        {
            // The reader yields one field per column accessor, in the same order as columns.
            var reader = context.Source.ToDataReader(columns.Select(e => e.Accessor), context.BulkOperation.CancellationToken);

            // Commit is looked up first and Complete is the fallback. The lookup happens here, but
            // a missing method only throws after all rows have been written.
            var methodCore = CoreExtensions.GetMethodCore(binaryImport.GetType(), "Commit");
            if (methodCore == null)
                methodCore = CoreExtensions.GetMethodCore(binaryImport.GetType(), "Complete");

            // Per-column cache of the last CLR type written together with its chosen type code.
            // Only the general path at the end of the loop fills it, so UdtTypeName, DateTime and
            // enum values are decided again for every value.
            var types = new Tuple<Type, int>[reader.FieldCount];

            while (reader.Read())
            {
                BulkCopyFactory.InvokeStartRow(binaryImport);

                for (var i = 0; i < reader.FieldCount; i++)
                {
                    var value = reader.GetValue(i);

                    // Null and DBNull skip every rule and reach WriteNull at the bottom of the
                    // loop.
                    if (value is not null && value != DBNull.Value)
                    {
                        var type = value.GetType();
                        if (type is not null)
                        {
                            var column = columns[i].DestinationColumn;

                            // Cache hit: a value of the same CLR type as the cached one skips
                            // every rule below. Example: if a column's first value was a string
                            // written on the general path, later strings reuse that code, while a
                            // value of another type runs the rules again and replaces the entry.
                            var type_dbType = types[i];
                            if (type_dbType is not null)
                            {
                                if (type_dbType.Item1 == type)
                                {
                                    BulkCopyFactory.InvokeWriteInt(binaryImport, value, type_dbType.Item2);
                                    continue;
                                }
                            }

                            var pgType = column.NpgsqlDbType;

                            // A column without DbType goes to the string writer with the column's
                            // UdtTypeName as its type, whatever the value's CLR type.
                            if (column.DbType is null)
                            {
                                var stringDbType = column.UdtTypeName;
                                BulkCopyFactory.InvokeWriteString(binaryImport, value, stringDbType);
                                continue;
                            }
                            // Only DateTime values get this conversion; other values for such a
                            // column continue to the rules below. ToUniversalTime leaves Utc
                            // values unchanged and shifts Local ones.
                            if (pgType == NpgsqlDbTypeTimestampTz)
                            {
                                if (value is DateTime d)
                                {
                                    // an unspecified Kind is converted to UTC for a "TimestampTZ" column
                                    BulkCopyFactory.InvokeWriteInt(binaryImport, d.ToUniversalTime(), pgType);
                                    continue;
                                }
                            }

                            // When this flag is set, any enum is written as its underlying
                            // integral value, whatever the column type. Example: a byte-backed
                            // enum member with value 3 is written as the byte 3.
                            if (useUnderlyingEnum)
                            {
                                if (type.IsEnum)
                                {
                                    var underlyingType = Enum.GetUnderlyingType(type);
                                    value = Convert.ChangeType(value, underlyingType);
                                    BulkCopyFactory.InvokeWriteInt(binaryImport, value, pgType);
                                    continue;
                                }
                            }

                            // Without the flag, only enums bound for an integer column are
                            // converted, using a direct unboxing cast to int.
                            if (type.IsEnum && pgType == NpgsqlDbTypeInteger)
                            {
                                value = (int)value;
                                BulkCopyFactory.InvokeWriteInt(binaryImport, value, pgType);
                                continue;
                            }

                            // NodaTime values are recognised by type name, case-insensitively.
                            // Instant is written as TimestampTz and LocalDateTime as Timestamp,
                            // whatever the column's own code. LocalDate keeps the column code, and
                            // any other NodaTime type throws.
                            if (isNodaTime && type.FullName.StartsWith("NodaTime.", StringComparison.OrdinalIgnoreCase))
                            {
                                if (type.Name.Equals("Instant", StringComparison.OrdinalIgnoreCase))
                                {
                                    pgType = NpgsqlDbTypeTimestampTz;
                                }
                                else if (type.Name.Equals("LocalDateTime", StringComparison.OrdinalIgnoreCase))
                                {
                                    pgType = NpgsqlDbTypeTimestamp;
                                }
                                else if (type.Name.Equals("LocalDate", StringComparison.OrdinalIgnoreCase))
                                {
                                    // LocalDate is accepted only when the column is already typed
                                    // as Date.
                                    if (pgType != NpgsqlDbTypeDate)
                                        throw new Exception("Oops! The LocalDate must be mapped correctly. The current DbType is '" + column.DbType.ToString() + "', when '" + NpgsqlDbTypeDate + "' was expecting. You can find more information here: https://github.com/npgsql/npgsql/issues/2623#issuecomment-627622215");
                                }
                                else
                                {
                                    throw new Exception("Oops! The current type `" + type.FullName + "` is not yet supported." + ExceptionMessage.PleaseReportTheIssue2());
                                }
                            }

                            // General path: write with the column's code, or with the NodaTime
                            // override, and remember the type and code pair for this column.
                            BulkCopyFactory.InvokeWriteInt(binaryImport, value, pgType);
                            types[i] = new Tuple<Type, int>(type, pgType);
                            continue;
                        }
                    }

                    BulkCopyFactory.InvokeWriteNull(binaryImport);
                }
            }

            // The import is committed only after every row has been written. If no commit method
            // exists, the throw happens inside the using block, so the importer is still disposed.
            if (methodCore is not null)
                methodCore.Invoke(binaryImport, Array.Empty<object>());
            else
                throw new Exception("Oops! No “Commit” or “Complete” method was found when performing a PostgreSQL BinaryImport (ExecuteBulkCopyTableDirect)." + ExceptionMessage.PleaseReportTheIssue());
        }

        if (bulk.ShouldUseStopwatchTiming())
            bulk.CheckInternalExecutionPerformed(binaryImport);
    }

    /// <summary>
    /// Runs a command that returns several result sets and loads each one into its own table of a
    /// new DataSet, with optional logging around the call.
    /// </summary>
    public virtual DataSet FetchDataSet(DbCommand command, BulkOperation bo, int overloading = 0)
    {
        var dataSet = new DataSet();

        if (bo.ShouldUseStopwatchTiming())
            bo.Log_AddLogExecutingSqlCommand(command);

        // When UsePostgreSqlUnprepare is set, unprepare runs on the command before the adapter
        // executes it.
        if (bo.UsePostgreSqlUnprepare)
            FeatureFlags.ExecuteUnprepare(command);

        var dataAdapter = ProviderAdapterFactory.CreateNpgsqlAdapter();

        try
        {
            dataAdapter.SelectCommand = command;

            // Fill adds one DataTable per result set returned by the command.
            dataAdapter.Fill(dataSet);
        }
        finally
        {
            // The adapter is disposed even if Fill throws; the command stays owned by the caller.
            dataAdapter?.Dispose();
        }

        if (bo.ShouldUseStopwatchTiming())
            bo.Log_AddLogExecutedSqlCommand(command, dataSet.Tables.Count + " tables");

        return dataSet;
    }

    /// <summary>
    /// Same steps as FetchDataSet, but the result is loaded into a single DataTable and the log
    /// reports a row count instead of a table count.
    /// </summary>
    public virtual DataTable FetchDataTable(DbCommand command, BulkOperation bo, int overloading = 0)
    {
        var dataTable = new DataTable();

        if (bo.ShouldUseStopwatchTiming())
            bo.Log_AddLogExecutingSqlCommand(command);

        if (bo.UsePostgreSqlUnprepare)
            FeatureFlags.ExecuteUnprepare(command);

        var dataAdapter = ProviderAdapterFactory.CreateNpgsqlAdapter();
        try
        {
            dataAdapter.SelectCommand = command;

            dataAdapter.Fill(dataTable);
        }
        finally
        {
            dataAdapter?.Dispose();
        }

        if (bo.ShouldUseStopwatchTiming())
            bo.Log_AddLogExecutedSqlCommand(command, dataTable.Rows.Count + " rows");

        return dataTable;
    }

    /// <summary>
    /// Runs a non-query with the same logging and unprepare steps as the fetch methods, and returns
    /// the affected-row count reported by the provider.
    /// </summary>
    public virtual int ExecuteCommand(DbCommand command, BulkOperation bo, int overloading = 0)
    {
        if (bo.ShouldUseStopwatchTiming())
            bo.Log_AddLogExecutingSqlCommand(command);

        if (bo.UsePostgreSqlUnprepare)
            FeatureFlags.ExecuteUnprepare(command);

        // With TestExecuteAsync, the async path is waited on through .Result, which blocks the
        // thread and wraps any failure in an AggregateException.
        var result = bo.TestExecuteAsync ? ExecuteCommandAsync(command, bo, overloading).Result : command.ExecuteNonQuery();

        if (bo.ShouldUseStopwatchTiming())
            bo.Log_AddLogExecutedSqlCommand(command, result.ToString());

        return result;
    }

    /// <summary>
    /// Only executes the command; when it is called from ExecuteCommand, logging and unprepare have
    /// already been done there.
    /// </summary>
    public async Task<int> ExecuteCommandAsync(DbCommand command, BulkOperation bo, int overloading = 0)
    {
        return await command.ExecuteNonQueryAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Uses the context's connection and transaction, like RunBinaryImport.
    /// </summary>
    public virtual void RunTemporaryTableInsert(OperationContext context)
    {
        ExecuteTemporaryTableInsert(context, context.ConnectionScope.Connection, context.Transaction, 0);
    }

    /// <summary>
    /// Streams source rows into the temporary staging table with a binary COPY. It uses the same
    /// per-value type rules as ExecuteBinaryImport, plus a JSONB rule. It always returns true;
    /// failures surface as exceptions.
    /// </summary>
    public bool ExecuteTemporaryTableInsert(OperationContext context, DbConnection connection, DbTransaction transaction, int overloading = 0)
    {
        var bulk = context.BulkOperation;
        // A delete stages only key columns: DeleteKeyColumns when any are set, otherwise
        // PrimaryKeyColumns. Every other action stages StagingColumns.
        var columns = bulk.ActionType == BulkOperationActionType.Delete ?
            bulk.context.DeleteKeyColumns.Count > 0 ? bulk.context.DeleteKeyColumns : bulk.context.PrimaryKeyColumns
            : bulk.context.StagingColumns;

        foreach (var cInfo in columns)
        {
            var column = cInfo.DestinationColumn;

            object dbType = column.DbType;

            if (dbType is not null)
            {
                if (dbType.ToString() == "Int")
                    throw new Exception("Oops! One of the PostgreSQL columns has an unexpected `dbType == \"Int\"` value. " + ExceptionMessage.PleaseReportTheIssue40());
            }
            if (cInfo.DestinationColumn.NpgsqlDbType == NpgsqlDbTypeUnspecified)
            {
                if (string.IsNullOrEmpty(cInfo.DestinationColumn.UdtTypeName))
                    throw new Exception("Oops! One of the PostgreSQL columns has no specified NpgsqlDbType. " + ExceptionMessage.PleaseReportTheIssue40());
            }
        }

        var tmpName = context.TemporaryTableName;
        // Staging names are used instead of escaped destination names, because the COPY target is
        // the temporary table.
        var list = string.Join(",", columns.Select(cInfo => cInfo.StagingName));

        var sql = string.Format(@"COPY {0} ({1}) FROM STDIN BINARY", tmpName, list);

        var binaryImport = BulkCopyFactory.GetBeginBinaryImport(connection, sql);

        var useUnderlyingEnum = CoreExtensions.IsEnumCodeSmallConnection(connection);
        var isNodaTime = CoreExtensions.IsEnumCodeLargeConnection(connection);

        if (bulk.PostgreSqlBinaryImportTimeout != default)
        {
            var propertyTimeout = binaryImport.GetType().GetProperty("Timeout", BindingFlags.Instance | BindingFlags.Public);
            if (propertyTimeout != null)
            {
                propertyTimeout.SetValue(binaryImport, bulk.PostgreSqlBinaryImportTimeout, null);
            }
            else
            {
                throw new Exception("Oops! The `PostgreSqlBinaryImportTimeout` option is currently incompatible with your PostgreSQL version (only available for PostgreSQL 9.4 or higher). No Timeout property has been found for the BinaryImport class.");
            }
        }
        if (bulk.ShouldUseStopwatchTiming())
            bulk.CheckInternalExecutionPerforming(binaryImport);

        using (binaryImport)
        {
            var reader = context.Source.ToDataReader(columns.Select(cInfo => cInfo.Accessor), context.BulkOperation.CancellationToken);

            // Same per-column cache as in ExecuteBinaryImport: only the general path at the end of
            // the loop fills it.
            var types = new Tuple<Type, int>[reader.FieldCount];

            while (reader.Read())
            {
                BulkCopyFactory.InvokeStartRow(binaryImport);

                for (var i = 0; i < reader.FieldCount; i++)
                {
                    var value = reader.GetValue(i);

                    if (value is not null && value != DBNull.Value)
                    {
                        var type = value.GetType();
                        if (type is not null)
                        {
                            var column = columns[i].DestinationColumn;
                            var type_dbType = types[i];
                            if (type_dbType is not null)
                            {
                                if (type_dbType.Item1 == type)
                                {
                                    BulkCopyFactory.InvokeWriteInt(binaryImport, value, type_dbType.Item2);
                                    continue;
                                }
                            }

                            var pgType = column.NpgsqlDbType;

                            if (column.DbType is null)
                            {
                                var stringDbType = column.UdtTypeName;
                                BulkCopyFactory.InvokeWriteString(binaryImport, value, stringDbType);
                                continue;
                            }
                            if (pgType == NpgsqlDbTypeTimestampTz)
                            {
                                if (value is DateTime d)
                                {
                                    // an unspecified Kind is converted to UTC for a "TimestampTZ" column
                                    BulkCopyFactory.InvokeWriteInt(binaryImport, d.ToUniversalTime(), pgType);
                                    continue;
                                }
                            }

                            if (useUnderlyingEnum)
                            {
                                if (type.IsEnum)
                                {
                                    var underlyingType = Enum.GetUnderlyingType(type);
                                    value = Convert.ChangeType(value, underlyingType);
                                    BulkCopyFactory.InvokeWriteInt(binaryImport, value, pgType);
                                    continue;
                                }
                            }

                            if (type.IsEnum && pgType == NpgsqlDbTypeInteger)
                            {
                                value = (int)value;
                                BulkCopyFactory.InvokeWriteInt(binaryImport, value, pgType);
                                continue;
                            }

                            if (isNodaTime && type.FullName.StartsWith("NodaTime.", StringComparison.OrdinalIgnoreCase))
                            {
                                if (type.Name.Equals("Instant", StringComparison.OrdinalIgnoreCase))
                                {
                                    pgType = NpgsqlDbTypeTimestampTz;
                                }
                                else if (type.Name.Equals("LocalDateTime", StringComparison.OrdinalIgnoreCase))
                                {
                                    pgType = NpgsqlDbTypeTimestamp;
                                }
                                else if (type.Name.Equals("LocalDate", StringComparison.OrdinalIgnoreCase))
                                {
                                    if (pgType != NpgsqlDbTypeDate)
                                        throw new Exception("Oops! The LocalDate must be mapped correctly. The current DbType is '" + column.DbType.ToString() + "', when '" + NpgsqlDbTypeDate + "' was expecting. You can find more information here: https://github.com/npgsql/npgsql/issues/2623#issuecomment-627622215");
                                }
                                else
                                {
                                    throw new Exception("Oops! The current type `" + type.FullName + "` is not yet supported." + ExceptionMessage.PleaseReportTheIssue2());
                                }
                            }
                            else if (column.IsJsonB)
                            {
                                pgType = NpgsqlDbTypeJsonb;
                            }

                            BulkCopyFactory.InvokeWriteInt(binaryImport, value, pgType);
                            types[i] = new Tuple<Type, int>(type, pgType);
                            continue;
                        }
                    }

                    BulkCopyFactory.InvokeWriteNull(binaryImport);
                }
            }

            // Unlike ExecuteBinaryImport, the commit method is looked up only after all rows have
            // been written.
            var methodCore = CoreExtensions.GetMethodCore(binaryImport.GetType(), "Commit");
            if (methodCore == null)
                methodCore = CoreExtensions.GetMethodCore(binaryImport.GetType(), "Complete");

            if (methodCore is not null)
                methodCore.Invoke(binaryImport, Array.Empty<object>());
            else
                throw new Exception("Oops! No “Commit” or “Complete” method was found when performing a PostgreSQL BinaryImport (ExecuteTemporaryTableInsert)." + ExceptionMessage.PleaseReportTheIssue());
        }

        if (bulk.ShouldUseStopwatchTiming())
            bulk.CheckInternalExecutionPerformed(binaryImport);

        return true;
    }

    /// <summary>
    /// Copies output values from returned rows back into the source items. For each mapped output
    /// column it reads the "_zzzinserted" column and stores the value at the ordinal held in
    /// ZZZ_Index. The data must already carry ZZZ_Index, which the result handlers add or fill
    /// before calling here.
    /// </summary>
    internal void WriteBackOutputValues(OperationContext context, DataTable data)
    {
        var bulk = context.BulkOperation;

        var matchColumns = BuildColumnMappings(context, data, "_zzzinserted", bulk.context.OutputMappings);

        foreach (DataRow row in data.Rows)
        {
            if (row["$action"].ToString() == "NOACTION")
                continue;

            // ZZZ_Index is the item's position in context.Source. Convert.ToInt32 also accepts the
            // string-typed column that OnInsertResult adds.
            var index = Convert.ToInt32(row["ZZZ_Index"]);

            foreach (var matchColumn in matchColumns)
            {
                var value = row[matchColumn.Item1];
                context.Source.SetValue(index, matchColumn.Item2, value);
            }
        }
    }

    /// <summary>
    /// With no SQL action, rows are copied directly into the destination table.
    /// </summary>
    public override void OnNoneAction(OperationContext context)
    {
        RunBinaryImport(context);
    }

    /// <summary>
    /// The delete SQL is assembled in two steps: the delete statement here, then the staging
    /// operation in BindDeleteParameters.
    /// </summary>
    public override void PrepareDeleteCommand(OperationContext context, DbCommand command)
    {
        Commands.AppendDeleteCommand(context, command);
    }

    public override void BindDeleteParameters(OperationContext context, DbCommand command)
    {
        Commands.AppendStagingOperation(context, command);
    }

    /// <summary>
    /// Stores the returned rows as the result table, records audit entries, and writes output
    /// values back. The write-back never runs for a Delete action.
    /// </summary>
    public override void OnDeleteResult(OperationContext context, DataTable data)
    {
        if (context.BulkOperation.context.HasOutputDataTable)
            context.ResultTable = data;

        if (context.BulkOperation.UseAudit)
            AddAuditEntries(context.BulkOperation, data);

        if (context.BulkOperation.context.OutputMappings.Count > 0 && context.BulkOperation.ActionType != BulkOperationActionType.Delete)
            WriteBackOutputValues(context, data);
    }

    /// <summary>
    /// Rows are fetched only for audit or an output data table; output mappings alone lead to a
    /// plain non-query here.
    /// </summary>
    public override void AfterDeleteCommand(OperationContext context, DbCommand command)
    {
        if (context.BulkOperation.UseAudit || context.BulkOperation.context.HasOutputDataTable)
        {
            var data = FetchDataTable(command, context.BulkOperation, 0);
            OnDeleteResult(context, data);
            return;
        }

        ExecuteCommand(command, context.BulkOperation, 0);
    }

    public override void PrepareInsertCommand(OperationContext context, DbCommand command)
    {
        Commands.AppendInsertCommand(context, command);
    }

    public override void BindInsertParameters(OperationContext context, DbCommand command)
    {
        Commands.AppendSourceOperation(context, command);
    }

    /// <summary>
    /// Handles rows returned by an insert. It records audit entries and, when output mappings
    /// apply, numbers the rows by position so their values can be written back.
    /// </summary>
    public override void OnInsertResult(OperationContext context, DataTable data)
    {
        if (context.BulkOperation.UseAudit)
            AddAuditEntries(context.BulkOperation, data);

        var hasOutputIdentity = context.BulkOperation.context.OutputMappings.Count > 0 && context.BulkOperation.ActionType != BulkOperationActionType.Delete;
        if (hasOutputIdentity)
        {
            // Added without a type, so the column holds strings; WriteBackOutputValues converts
            // them back with Convert.ToInt32.
            data.Columns.Add("ZZZ_Index");

            for (var i = 0; i < data.Rows.Count; i++)
            {
                // Rows are matched to source items by position alone, so the returned row order
                // must follow the source order. Example: StartIndex 100 and three rows give
                // ordinals 100, 101 and 102.
                data.Rows[i]["ZZZ_Index"] = context.StartIndex + i;
            }

            WriteBackOutputValues(context, data);
        }
    }

    /// <summary>
    /// Output is needed for audit, or for output mappings on a non-delete action. With
    /// UseMergeOutputForInsert, that case goes through AfterMergeCommand and its multi-table
    /// handling instead.
    /// </summary>
    public override void AfterInsertCommand(OperationContext context, DbCommand command)
    {
        var needOutput = context.BulkOperation.UseAudit
            || context.BulkOperation.context.OutputMappings.Count > 0 && context.BulkOperation.ActionType != BulkOperationActionType.Delete;

        if (context.BulkOperation.UseMergeOutputForInsert && needOutput)
        {
            AfterMergeCommand(context, command);
            return;
        }

        if (needOutput)
        {
            var data = FetchDataTable(command, context.BulkOperation, 0);
            OnInsertResult(context, data);
            return;
        }

        ExecuteCommand(command, context.BulkOperation, 0);
    }

    public override void PrepareMergeCommand(OperationContext context, DbCommand command)
    {
        Commands.AppendMergeCommand(context, command);
    }

    public override void BindMergeParameters(OperationContext context, DbCommand command)
    {
        Commands.AppendTargetOperation(context, command);
    }

    /// <summary>
    /// Reads the result sets of the command and rebuilds one table, table0, in which each row
    /// carries its source ordinal in ZZZ_Index. Result set 0 (dtori) holds rows that already have
    /// ordinals; the last set (dtmerged) holds rows that do not. The ordinals left unused in the
    /// range starting at StartIndex are given to the dtmerged rows in order, and those rows are
    /// then appended to table0 before the result table, audit and write-back steps.
    /// </summary>
    public override void AfterMergeCommand(OperationContext context, DbCommand command)
    {
        DataTable table0 = null, dtori = null, dtmerged = null;
        var index = 0;
        var dataTableIndex = 0;

        if (context.BulkOperation.UseAudit || context.BulkOperation.context.OutputMappings.Count > 0 && context.BulkOperation.ActionType != BulkOperationActionType.Delete)
        {
            var dataSet = FetchDataSet(command, context.BulkOperation, 0);

            // With more than two result sets, the second one is the table that is completed and
            // returned; with one or two, the first one is.
            table0 = dataSet.Tables[0];
            if (dataSet.Tables.Count > 2)
                table0 = dataSet.Tables[1];

            var hasInsertStagingTableFilterFormula = context.BulkOperation.ActionType == BulkOperationActionType.Insert && !string.IsNullOrEmpty(context.BulkOperation.InsertStagingTableFilterFormula);

            // A single result set is used as it was returned, with no ordinal assignment.
            if (dataSet.Tables.Count > 1)
            {
                var hasCustomConditions = false;

                if (context.BulkOperation.ActionType == BulkOperationActionType.Merge)
                {
                    hasCustomConditions = !string.IsNullOrEmpty(context.BulkOperation.MergeInsertWhere) ||
                                          context.BulkOperation.context.MergeInsertCustomColumns.Count > 0 ||
                                          context.BulkOperation.context.MergeInsertCustomColumnsValue.Count > 0;
                }
                else if (context.BulkOperation.ActionType == BulkOperationActionType.Synchronize)
                {
                    hasCustomConditions = !string.IsNullOrEmpty(context.BulkOperation.SynchronizeInsertWhere) ||
                                          context.BulkOperation.context.SynchronizeInsertCustomColumns.Count > 0 ||
                                          context.BulkOperation.context.SynchronizeInsertCustomColumnsValue.Count > 0;
                }

                // Custom insert conditions for Merge or Synchronize, or a staging filter formula
                // on Insert, switch assignment to the set of ordinals found in dtori. Otherwise
                // table0's sorted ordinals are walked.
                var hasOutputRows = hasCustomConditions | hasInsertStagingTableFilterFormula;

                dtori = dataSet.Tables[0];
                dtmerged = dataSet.Tables[dataSet.Tables.Count - 1];
                // Typed int, unlike the column added in OnInsertResult; Add throws if the last
                // result set already has a column of exactly this name.
                dtmerged.Columns.Add("ZZZ_Index", typeof(int));
                index = 0;
                dataTableIndex = 0;

                // left is the ordinal of this batch's first source item; ordinals are searched
                // upward from it.
                var left = context.StartIndex;

                try
                {
                    if (hasOutputRows)
                    {
                        var set = new HashSet<int>();
                        for (var i = 0; i < dtori.Rows.Count; i++)
                            set.Add(Convert.ToInt32(dtori.Rows[i]["ZZZ_Index"]));

                        // right counts one ordinal per row in dtori and per row in dtmerged,
                        // starting at left, and bounds the search in the loop without a filter
                        // formula.
                        var right = left + dtori.Rows.Count + dtmerged.Rows.Count;

                        if (dtmerged.Rows.Count > 0)
                        {
                            // With a staging filter formula, the loop below walks left through
                            // EndIndex inclusive instead of stopping at right.
                            if (hasInsertStagingTableFilterFormula)
                            {
                                // With a staging filter formula, only ordinals found in dtori
                                // receive a merged row, taken in ascending order. The loop covers
                                // left through EndIndex inclusive. More matches than
                                // merged rows throws rather than indexing past dtmerged.
                                for (var i = left; i <= context.EndIndex; i++)
                                {
                                    if (set.Contains(i))
                                    {
                                        if (dtmerged.Rows.Count == dataTableIndex)
                                            throw new Exception("Oops! More rows than expected has been returned when using the option `InsertStagingTableFilterFormula`." + ExceptionMessage.PleaseReportTheIssue40());

                                        dtmerged.Rows[dataTableIndex]["ZZZ_Index"] = i;
                                        dataTableIndex++;
                                    }
                                }
                            }
                            else
                            {
                                // Ordinals missing from dtori go to dtmerged rows in order.
                                // Example: left 0, dtori ordinals {0, 2} and two merged rows make
                                // right 4, so ordinals 1 and 3 go to merged rows 0 and 1. More
                                // gaps than merged rows index past dtmerged, and the outer catch
                                // reports it.
                                for (var i = left; i < right; i++)
                                {
                                    if (set.Contains(i))
                                        continue;

                                    dtmerged.Rows[dataTableIndex]["ZZZ_Index"] = i;
                                    dataTableIndex++;
                                }
                            }
                        }
                    }
                    else
                    {
                        // Without custom conditions, table0's ordinals are walked in ascending
                        // order, and each ordinal not present in table0 is given to the next
                        // dtmerged row.
                        var right = left + table0.Rows.Count + dtmerged.Rows.Count;
                        var rows = table0.Select("", "ZZZ_Index");

                        try
                        {
                            for (var number = left; number < right; number++)
                            {
                                // Rows that repeat the ordinal just matched are stepped over, so a
                                // duplicate does not consume another ordinal; the skip does not
                                // run while index equals left.
                                while (index != left && (index < rows.Length && Convert.ToInt32(rows[index]["ZZZ_Index"]) == number - 1))
                                    index++;

                                // No row is matched or assigned once index plus dataTableIndex
                                // reaches right. Example: left 0, table0 ordinals [0, 2] and two
                                // merged rows: 0 matches, 1 goes to merged row 0, 2 matches and 3
                                // goes to merged row 1.
                                if (index + dataTableIndex < right)
                                {
                                    if (index < rows.Length && Convert.ToInt32(rows[index]["ZZZ_Index"]) == number)
                                        index++;
                                    else
                                    {
                                        dtmerged.Rows[dataTableIndex]["ZZZ_Index"] = number;
                                        dataTableIndex++;
                                    }
                                }
                            }
                        }
                        catch (IndexOutOfRangeException ex)
                        {
                            // Running out of dtmerged rows means the returned row count did not
                            // fit. With an output data table this becomes a concurrency message;
                            // otherwise the same exception goes on to the outer catch.
                            if (context.BulkOperation.context.HasOutputDataTable)
                                throw new Exception("Oops! A concurrency error happened and a wrong number of rows has been returned.", ex);

                            throw;
                        }
                    }
                }
                catch (IndexOutOfRangeException)
                {
                    // Any IndexOutOfRangeException that reaches here is reported as a duplicate
                    // primary key problem. The concurrency exception above is not of this type and
                    // passes through.
                    throw new Exception("Oops! Please make sure that all primary keys are unique in the list provided to our bulk method." + ExceptionMessage.ContactUsForMoreInformation());
                }

                // ImportRow fills only columns that already exist in table0, so with a staging
                // filter formula, columns that only dtmerged has are added first.
                if (hasInsertStagingTableFilterFormula)
                {
                    foreach (DataColumn column in dtmerged.Columns)
                    {
                        if (!table0.Columns.Contains(column.ColumnName))
                            table0.Columns.Add(column.ColumnName, column.DataType);
                    }
                }

                // With exactly two result sets, table0 is dtori, so the merged rows are appended
                // to the first result set itself.
                foreach (DataRow rowMerge in dtmerged.Rows)
                {
                    table0.ImportRow(rowMerge);
                }

                // With three or more sets, old-value audit columns are copied from dtori into the
                // table0 rows that share an ordinal, including the rows just imported.
                if (dataSet.Tables.Count > 2)
                {
                    if (context.BulkOperation.UseAudit && dtori.Rows.Count > 0 && table0.Rows.Count > 0)
                        CopyExistingColumnValues(context, dtori, table0);
                }
            }

            // The result table, audit entries and write-back all read the completed table0.
            if (context.BulkOperation.context.HasOutputDataTable)
                context.ResultTable = table0;

            if (context.BulkOperation.UseAudit)
                AddAuditEntries(context.BulkOperation, table0);

            if (context.BulkOperation.context.OutputMappings.Count > 0 && context.BulkOperation.ActionType != BulkOperationActionType.Delete)
            {
                WriteBackOutputValues(context, table0);
                return;
            }
        }
        else
        {
            ExecuteCommand(command, context.BulkOperation, 0);
        }
    }

    /// <summary>
    /// Runs, in one command, the SQL from AppendSynchronizeCommand followed by
    /// AppendUnboundedIndexRangeQuery. With audit, the returned rows become audit entries;
    /// otherwise only the affected count is taken.
    /// </summary>
    public override void OnActionStarting(OperationContext context)
    {
        var command = context.ConnectionScope.Connection.CreateCommand();
        try
        {
            // Like the other builders, this command uses context.Transaction.
            command.Transaction = context.Transaction;
            command.CommandTimeout = context.BulkOperation.context.CommandTimeout;

            Commands.AppendSynchronizeCommand(context, command);
            Commands.AppendUnboundedIndexRangeQuery(context, command);

            if (context.BulkOperation.UseAudit)
            {
                var table = FetchDataTable(command, context.BulkOperation, 0);
                AddAuditEntries(context.BulkOperation, table);
            }
            else
            {
                ExecuteCommand(command, context.BulkOperation, 0);
            }
        }
        finally
        {
            // The command is disposed whether or not execution throws.
            if (command != null)
                command.Dispose();
        }
    }

    /// <summary>
    /// Sets transaction and timeout on the given command and appends the temporary-table creation
    /// SQL to it.
    /// </summary>
    public override DbCommand BuildInsertCommand(OperationContext context, DbCommand command)
    {
        command.Transaction = context.Transaction;
        command.CommandTimeout = context.BulkOperation.context.CommandTimeout;

        Commands.AppendCreateTempTable(context, command);

        return command;
    }

    /// <summary>
    /// Creates the command on the context's connection; the caller owns it and must dispose it.
    /// </summary>
    public override DbCommand BuildInsertCommand(OperationContext context)
    {
        var command = context.ConnectionScope.Connection.CreateCommand();

        command.Transaction = context.Transaction;
        command.CommandTimeout = context.BulkOperation.context.CommandTimeout;

        return BuildInsertCommand(context, command);
    }

    /// <summary>
    /// Builds the unique index and cluster statements on a scratch command and returns only their
    /// text, joined by a newline, for appending to another command.
    /// </summary>
    public string GetTemporaryIndexScript(OperationContext context)
    {
        var command = context.ConnectionScope.Connection.CreateCommand();

        Commands.AppendUniqueIndexStatement(context, command);
        command.CommandText += Environment.NewLine;
        Commands.AppendClusterStatement(context, command);

        return command.CommandText;
    }

    /// <summary>
    /// Creates the temporary table and, when allowed, its index in a single command batch.
    /// </summary>
    public override void OnInsertAction(OperationContext context)
    {
        var needSnapshotIsolation = false;
        var command = BuildInsertCommand(context);
        try
        {
            // Snapshot isolation is read from the command's transaction; a command without a
            // transaction counts as not snapshot.
            needSnapshotIsolation = command.Transaction is not null && command.Transaction.IsolationLevel == System.Data.IsolationLevel.Snapshot;

            // The index script is appended only when the destination is not SQL Azure, the
            // clustered index is not disabled and the transaction is not snapshot. If any of these
            // fails, only the create-table SQL is sent.
            if (!context.BulkOperation.context.DestinationTable.IsSqlAzure)
            {
                if (!context.BulkOperation.DisableTemporaryTableClusteredIndex)
                {
                    if (!needSnapshotIsolation)
                    {
                        command.CommandText += Environment.NewLine;
                        command.CommandText += GetTemporaryIndexScript(context);
                    }
                }
            }

            ExecuteCommand(command, context.BulkOperation, 0);
        }
        finally
        {
            command?.Dispose();
        }
    }

    /// <summary>
    /// The command built for this step carries only the drop-table SQL from AppendDropTable.
    /// </summary>
    public override DbCommand BuildMergeCommand(OperationContext context, DbCommand command)
    {
        command.Transaction = context.Transaction;
        command.CommandTimeout = context.BulkOperation.context.CommandTimeout;

        Commands.AppendDropTable(context, command);

        return command;
    }

    public override DbCommand BuildMergeCommand(OperationContext context)
    {
        var command = context.ConnectionScope.Connection.CreateCommand();

        command.Transaction = context.Transaction;
        command.CommandTimeout = context.BulkOperation.context.CommandTimeout;

        return BuildMergeCommand(context, command);
    }

    /// <summary>
    /// Runs the drop-table command and disposes it even if execution fails.
    /// </summary>
    public override void OnMergeAction(OperationContext context)
    {
        var command = BuildMergeCommand(context);
        try
        {
            ExecuteCommand(command, context.BulkOperation, 0);
        }
        finally
        {
            command?.Dispose();
        }
    }

    /// <summary>
    /// Copy stages the source rows into the temporary table rather than the destination.
    /// </summary>
    public override void OnCopyAction(OperationContext context)
    {
        RunTemporaryTableInsert(context);
    }

    /// <summary>
    /// The update SQL is assembled in two steps: the update statement here, then the default
    /// operation in BindUpdateParameters.
    /// </summary>
    public override void PrepareUpdateCommand(OperationContext context, DbCommand command)
    {
        Commands.AppendUpdateCommand(context, command);
    }

    public override void BindUpdateParameters(OperationContext context, DbCommand command)
    {
        Commands.AppendDefaultOperation(context, command);
    }

    /// <summary>
    /// Stores and audits the returned rows. For output mappings on a non-delete action, it then
    /// copies the lowercase zzz_index values into a new ZZZ_Index column, which
    /// WriteBackOutputValues reads.
    /// </summary>
    public override void OnUpdateResult(OperationContext context, DataTable data)
    {
        if (context.BulkOperation.context.HasOutputDataTable)
            context.ResultTable = data;

        if (context.BulkOperation.UseAudit)
            AddAuditEntries(context.BulkOperation, data);

        if (context.BulkOperation.context.OutputMappings.Count > 0 && context.BulkOperation.ActionType != BulkOperationActionType.Delete)
        {
            // The ordinal must come back in a lowercase zzz_index column; without it the values
            // cannot be mapped to source items, so the method throws.
            if (!data.Columns.Contains("zzz_index"))
                throw new Exception("Oops! The internal column `zzz_index` has not been found." + ExceptionMessage.PleaseReportTheIssue());

            data.Columns.Add("ZZZ_Index");

            for (var i = 0; i < data.Rows.Count; i++)
            {
                data.Rows[i]["ZZZ_Index"] = data.Rows[i]["zzz_index"];
            }

            WriteBackOutputValues(context, data);
        }
    }

    /// <summary>
    /// Fetches rows only for audit or output mappings on a non-delete action; otherwise the update
    /// runs as a non-query.
    /// </summary>
    public override void AfterUpdateCommand(OperationContext context, DbCommand command)
    {
        if (context.BulkOperation.UseAudit || context.BulkOperation.context.OutputMappings.Count > 0 && context.BulkOperation.ActionType != BulkOperationActionType.Delete)
        {
            var dataSet = FetchDataSet(command, context.BulkOperation, 0);

            var data = dataSet.Tables[0];

            // With audit and exactly two result sets, the second holds the updated rows and the
            // first supplies the old values, which are copied across by ordinal before the result
            // is handled.
            if (context.BulkOperation.UseAudit && dataSet.Tables.Count == 2)
            {
                data = dataSet.Tables[1];
                CopyExistingColumnValues(context, dataSet.Tables[0], data);
            }

            OnUpdateResult(context, data);
        }
        else
        {
            ExecuteCommand(command, context.BulkOperation, 0);
        }
    }
}
