/*
 * Loads bulk data into PostgreSQL with binary COPY streams and runs the insert, update, delete,
 * merge and synchronize commands that the BulkExecutor base calls. Source rows flow from
 * context.DataSource through a data reader into a `COPY ... FROM STDIN BINARY` writer, aimed at
 * either the target table or context.TemporaryTableName; every other SQL text comes from the
 * shared Hooks object. When audit validation or default columns need the results, the
 * Finish*Command methods read the returned rows into DataTables and give each row a ZZZ_Index
 * pointing back to its source position. The matching On*TableReady handler then records audit
 * entries and affected-row counts and writes generated values back into the source. Old values
 * must be copied into the result table by RestoreDeletedColumns before AddAuditEntries runs,
 * because the audit reads those copied columns.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using GarbeNia;
using GarbeNia.Internal;

/// <summary>
/// Its only state is Hooks. Every other member works from the BulkContext passed in, so one
/// instance can serve successive operations.
/// </summary>
internal class PostgreSqlBulkWriter : BulkExecutor
{
    /// <summary>
    /// Builds and binds the SQL for each statement this writer runs. Replacing it changes the
    /// command text for every action.
    /// </summary>
    internal CommandHooks Hooks = new CommandHooks();

    public PostgreSqlBulkWriter()
    {
    }

    #region Method Core

    /// <summary>
    /// Copies each mapped output column's "_zzzdeleted" value (its value before the change) from dt
    /// into the outputTable row with the same index. This lets audit entries for merge and update
    /// results report old values. Both tables must carry the same index column, and index values in
    /// dt must be unique, because Dictionary.Add throws on a duplicate key. Output rows with no
    /// matching dt row are left as they are.
    /// </summary>
    internal void RestoreDeletedColumns(BulkContext context, DataTable dt, DataTable outputTable)
    {
        Dictionary<int, DataRow> dict = new Dictionary<int, DataRow>();

        // The lower-case spelling is tried first, then ZZZ_Index, which this class adds itself
        // elsewhere. Both tables must use the same spelling, or the method throws.
        string zzzIndexColumnName = "zzz_index";
        if (dt.Columns.Contains(zzzIndexColumnName) == false || outputTable.Columns.Contains(zzzIndexColumnName) == false)
        {
            zzzIndexColumnName = "ZZZ_Index";

            if (dt.Columns.Contains(zzzIndexColumnName) == false || outputTable.Columns.Contains(zzzIndexColumnName) == false)
            {
                throw new Exception("Oops! The internal column `zzz_index` has not been found." + ExceptionMessage.PleaseReportTheIssue());
            }
        }

        foreach (DataRow row in dt.Rows)
        {
            // A non-numeric index value makes Convert.ToInt32 throw here.
            dict.Add(Convert.ToInt32(row[zzzIndexColumnName]), row);
        }

        // Names are resolved against outputTable's columns, and the same names are then used to
        // index dt below, so dt must have identically named columns.
        List<Tuple<string, ColumnValue>> getDeletedIndex =
            BuildColumnMappings(
                context,
                outputTable,
                "_zzzdeleted",
                context.Operation.Context.OutputColumns);

        foreach (DataRow outputRow in outputTable.Rows)
        {
            DataRow dtRow = null;
            if (dict.TryGetValue(Convert.ToInt32(outputRow[zzzIndexColumnName]), out dtRow))
            {
                foreach (var item in getDeletedIndex)
                {
                    outputRow[item.Item1] = dtRow[item.Item1];
                }
            }
        }
    }

    /// <summary>
    /// Returns one (result column name, source ColumnValue) pair per mapping, in mapping order,
    /// with each name formed as CollationName plus the suffix. PostgreSQL truncates identifiers to
    /// 63 characters, so longer names are looked up in dt first in full and then as their
    /// 63-character prefix. For example, a 55-character name plus "_zzzinserted" gives 67
    /// characters; if no 67-character column exists, its first 63 characters are matched instead.
    /// The method throws when a prefix is claimed twice, when no column is found, or when a long
    /// name is used with audit on.
    /// </summary>
    internal List<Tuple<string, ColumnValue>> BuildColumnMappings(BulkContext context,
        DataTable dt,
        string suffixName,
        List<ColumnMappingState> mappings)
    {
        BulkOperation bulk = context.Operation;
        List<Tuple<string, ColumnValue>> columnAddedList = new List<Tuple<string, ColumnValue>>();

        foreach (ColumnMappingState mapping in mappings)
        {
            string columnName = mapping.CollationName + suffixName;
            // Short names are accepted without checking dt. A missing column shows up only later,
            // when the DataRow indexer is used.
            if (columnName.Length <= 63)
            {
                columnAddedList.Add(new Tuple<string, ColumnValue>(columnName, mapping.Reference));
                continue;
            }

            bool columnNameValidated = false;
            foreach (DataColumn column in dt.Columns)
            {
                if (column.ColumnName.Equals(columnName))
                {
                    columnNameValidated = true;
                    break;
                }
            }

            if (columnNameValidated)
            {
                columnAddedList.Add(new Tuple<string, ColumnValue>(columnName, mapping.Reference));
                continue;
            }

            // This is the name PostgreSQL would have given the result column after cutting it to
            // the identifier limit.
            string truncatedName = columnName.Substring(0, 63);

            foreach (DataColumn column in dt.Columns)
            {
                if (column.ColumnName.Equals(truncatedName))
                {
                    // Two long mappings that share the same first 63 characters would read one
                    // column, so the second one throws instead of silently aliasing the first.
                    if (columnAddedList.Any(x => x.Item1.Equals(truncatedName)))
                    {
                        throw new Exception($"Oops! The following outputted column name '{truncatedName}' ('{columnName}' truncated to 63 characters) has been found more than once. {ExceptionMessage.ContactUsForMoreInformation()}");
                    }

                    // The stored name is the truncated one, so later lookups by Item1 hit the
                    // column that actually exists.
                    columnAddedList.Add(new Tuple<string, ColumnValue>(columnName.Substring(0, 63), mapping.Reference));
                    columnNameValidated = true;
                }
            }

            if (columnNameValidated == false)
            {
                throw new Exception($"Oops! The following outputted name '{truncatedName}'"
                                    + $" ('{columnName}' truncated to 63 characters) has not been found. {ExceptionMessage.ContactUsForMoreInformation()}");
            }

            // Audit is refused for long names even after a successful match. AddAuditEntries
            // builds column names from the full CollationName plus suffix, and those untruncated
            // names would not exist in the result table.
            if (bulk.UseAudit == false)
            {
                continue;
            }

            throw new Exception("Oops! The audit features is not supported when the column name '" + columnName + "' is more than 63 characters. " + ExceptionMessage.ContactUsForMoreInformation());
        }

        return columnAddedList;
    }

    public void Prepare(BulkOperation bulk)
    {
    }

    /// <summary>
    /// Blocks the calling thread for bulk.DelayIntervalValue, which is passed straight to
    /// Thread.Sleep. The local is zero, so the sleep runs on every call.
    /// </summary>
    public void WaitForDelay(BulkContext context, BulkOperation bulk)
    {
        int sleepModeMilliseconds = 0;

        if (sleepModeMilliseconds == 0)
        {
            System.Threading.Thread.Sleep(bulk.DelayIntervalValue);
        }
    }

    /// <summary>
    /// Walks result rows and uses the "$action" text to choose the counter and the audit shape.
    /// INSERT records "_zzzinserted" values for input columns. UPDATE records "_zzzdeleted" as the
    /// old value and "_zzzinserted" as the new value for output columns. DELETE records only old
    /// values. For example, rows INSERT, UPDATE and NOACTION add 2 to Affected, 1 each to Inserted
    /// and Updated, and two entries to AuditBag.
    /// </summary>
    public void AddAuditEntries(BulkOperation bulk, DataTable dt)
    {
        foreach (DataRow row in dt.Rows)
        {
            AuditEntry entry = null;

            // Rows the statement returned but did not change are neither counted nor audited.
            if (row["$action"].ToString() == "NOACTION") continue;

            bulk.AddAffectedRows(BulkOperation.AffectedRowKind.Affected, 1);

            if (row["$action"].ToString() == "INSERT")
            {
                bulk.AddAffectedRows(BulkOperation.AffectedRowKind.Inserted, 1);
                entry = new AuditEntry
                {
                    TableName = bulk.Context.TargetName,
                    Date = DateTime.Now,
                    Action = AuditActionType.Insert,
                    Values = new List<AuditEntryItem>()
                };

                foreach (var item in bulk.Context.InputColumns)
                {
                    // The full untruncated name is read here, which is why BuildColumnMappings
                    // forbids audit for names longer than 63 characters.
                    object value = row[item.CollationName + "_zzzinserted"];
                    entry.Values.Add(new AuditEntryItem
                    {
                        ColumnName = item.CollationName,
                        NewValue = value
                    });
                }
            }
            else if (row["$action"].ToString() == "UPDATE")
            {
                bulk.AddAffectedRows(BulkOperation.AffectedRowKind.Updated, 1);
                entry = new AuditEntry
                {
                    TableName = bulk.Context.TargetName,
                    Date = DateTime.Now,
                    Action = AuditActionType.Update,
                    Values = new List<AuditEntryItem>()
                };

                foreach (var item in bulk.Context.OutputColumns)
                {
                    // For merge and update results, the "_zzzdeleted" values are present because
                    // RestoreDeletedColumns copied them in beforehand.
                    object oldValue = row[item.CollationName + "_zzzdeleted"];
                    object newValue = row[item.CollationName + "_zzzinserted"];

                    entry.Values.Add(new AuditEntryItem
                    {
                        ColumnName = item.CollationName,
                        OldValue = oldValue,
                        NewValue = newValue
                    });
                }
            }
            else if (row["$action"].ToString() == "DELETE")
            {
                bulk.AddAffectedRows(BulkOperation.AffectedRowKind.Deleted, 1);
                entry = new AuditEntry
                {
                    TableName = bulk.Context.TargetName,
                    Date = DateTime.Now,
                    Action = AuditActionType.Delete,
                    Values = new List<AuditEntryItem>()
                };

                foreach (var item in bulk.Context.OutputColumns)
                {
                    object oldValue = row[item.CollationName + "_zzzdeleted"];

                    entry.Values.Add(new AuditEntryItem
                    {
                        ColumnName = item.CollationName,
                        OldValue = oldValue
                    });
                }
            }

            bulk.AuditBag.Add(entry);
        }
    }

    /// <summary>
    /// Later methods take their connection from context.ConnectionHandle.Connection, which is the
    /// handle returned here.
    /// </summary>
    public override ConnectionHolder CreateConnectionHandle(BulkContext context)
    {
        return new ScalarConnectionOpener(context.Operation);
    }

    /// <summary>
    /// Plain insert path: streams rows straight into the target table on the handle's connection
    /// inside the context transaction.
    /// </summary>
    public virtual void ExecuteBulkCopy(BulkContext context)
    {
        this.ExecuteBinaryImport(context, context.ConnectionHandle.Connection, context.Transaction);
    }

    /// <summary>
    /// Streams every source row into the target table through binary COPY. The reader is asked for
    /// columns in propertyMappings order, so reader ordinal i lines up with propertyMappings[i] and
    /// with the COPY column list. Each value is written exactly once per field: nulls as NULL,
    /// untyped values as text, and the rest typed after the time zone, NodaTime and enum
    /// adjustments. Commit or Complete is then invoked by reflection before the writer is disposed.
    /// </summary>
    public void ExecuteBinaryImport(BulkContext context,
        DbConnection cnn,
        DbTransaction transaction)
    {
        BulkOperation bulk = context.Operation;

        // The COPY column list follows the UseExpressionColumns option: ExpressionColumns when it
        // is set, SkippedColumns otherwise.
        List<ColumnMappingState> propertyMappings = bulk.UseExpressionColumns ? bulk.Context.ExpressionColumns : bulk.Context.SkippedColumns;
        string startValue = bulk.Context.TargetName;
        // Escaped names keep quoting intact. The join order fixes the field order of every binary
        // row.
        string columns = string.Join(",", propertyMappings.Select(x => x.SchemaColumn.EscapedName));
        string copyCommand = string.Format("COPY {0} ({1}) FROM STDIN BINARY", startValue, columns);

        // The writer is held as IDisposable, and all calls go through ProviderBulkCopyHelper or
        // reflection, so this code does not depend on a specific importer class.
        IDisposable writer = ProviderBulkCopyHelper.BeginNpgsqlBinaryImport(cnn, copyCommand);
        // Both flags are read once per import from the connection. The first turns enum values
        // into their underlying numbers; the second turns on the NodaTime checks.
        bool convertEnumToUnderlyingType = CoreExtensions.HasLargeProviderEnumValue(cnn);
        bool checkNodaTime = CoreExtensions.HasProviderEnumValue(cnn);

        // A zero TimeSpan leaves the writer's own timeout in place. Any other value must be
        // settable through a public Timeout property, otherwise the import fails before any row is
        // sent.
        if (bulk.PostgreSqlBinaryImportTimeout != default(TimeSpan))
        {
            PropertyInfo timeoutProperty = writer.GetType().GetProperty("Timeout", BindingFlags.Public | BindingFlags.Instance);
            if (timeoutProperty != null)
            {
                timeoutProperty.SetValue(writer, bulk.PostgreSqlBinaryImportTimeout, null);
            }
            else
            {
                throw new Exception(
                    "Oops! The `PostgreSqlBinaryImportTimeout` option is currently incompatible with your PostgreSQL version (only available for PostgreSQL 9.4 or higher). No Timeout property has been found for the BinaryImport class."
                    + ExceptionMessage.PleaseReportTheIssue11());
            }
        }

        if (bulk.IsLoggingEnabled())
        {
            bulk.StartLogging(writer);
        }

        // The using block disposes the writer even when a write throws part-way through a row.
        using (writer)
        {
            // The reader receives the operation's cancellation token along with the mapped column
            // references.
            IDataReader reader = context.DataSource.ToDataReader(propertyMappings.Select(x => x.Reference), bulk.CancellationToken);
            while (reader.Read())
            {
                // A binary COPY row must start with this call and then receive one value per COPY
                // column. Every branch below writes exactly one value and then continues, which
                // keeps the fields aligned.
                ProviderBulkCopyHelper.StartNpgsqlRow(writer);

                for (int i = 0; i < reader.FieldCount; i++)
                {
                    object value = reader.GetValue(i);
                    object dbType = propertyMappings[i].SchemaColumn.DbType;
                    string udtTypeName = propertyMappings[i].SchemaColumn.UdtTypeName;

                    if (dbType != null)
                    {
                        // The DbType is compared as text. The name "Int" is rewritten to 9, which
                        // the enum branch further down checks for.
                        if (dbType.ToString() == "Int")
                        {
                            dbType = 9;
                        }
                    }

                    // Nulls are written before any type checks, so the column's DbType does not
                    // matter for them.
                    if (value == DBNull.Value)
                    {
                        ProviderBulkCopyHelper.WriteNpgsqlNull(writer);
                        continue;
                    }

                    // A column with no DbType is sent as text together with its UDT type name.
                    if (dbType == null)
                    {
                        ProviderBulkCopyHelper.WriteNpgsqlString(writer, value, udtTypeName);
                        continue;
                    }

                    // DateTime values are converted with ToUniversalTime. A Local or Unspecified
                    // kind is treated as local time, and Utc is unchanged; for example, 10:00
                    // local at UTC+2 becomes 08:00.
                    if (dbType.ToString() == "26") //PostgreSQL timestamp with time zone
                    {
                        if (value is DateTime)
                        {
                            ProviderBulkCopyHelper.WriteNpgsqlValue(writer, ((DateTime)value).ToUniversalTime(), dbType);
                            continue;
                        }
                    }

                    // NodaTime values are recognised by their namespace prefix rather than by a
                    // type reference. Instant and LocalDateTime get new type codes, LocalDate
                    // passes only when its column's DbType is already 7, and any other NodaTime
                    // type throws. Values from other namespaces pass through unchanged.
                    if (checkNodaTime)
                    {
                        var type = value != null ? value.GetType() : typeof(object);
                        if (type.FullName.StartsWith("NodaTime."))
                        {
                            if (type.Name.Equals("Instant", StringComparison.OrdinalIgnoreCase))
                            {
                                dbType = 26; //PostgreSQL timestamp with time zone
                            }
                            else if (type.Name.Equals("LocalDateTime", StringComparison.OrdinalIgnoreCase))
                            {
                                dbType = 21;
                            }
                            else if (type.Name.Equals("LocalDate", StringComparison.OrdinalIgnoreCase))
                            {
                                if (dbType.ToString() != "7")
                                {
                                    throw new Exception($"Oops! The LocalDate must be mapped correctly. The current DbType is '{dbType.ToString()}', when '7' was expecting. You can find more information here: https://github.com/npgsql/npgsql/issues/2623#issuecomment-627622215"
                                    );
                                }
                            }
                            else
                            {
                                throw new Exception("Oops! The current type `" + type.FullName +
                                                    $"` is not yet supported.{ExceptionMessage.PleaseReportTheIssue2()}");
                            }
                        }
                    }

                    // The & evaluates both sides, but GetType inside is still reached only when
                    // value is non-null.
                    if (value != null & convertEnumToUnderlyingType)
                    {
                        if (value.GetType().IsEnum)
                        {
                            Type underlyingType = Enum.GetUnderlyingType(value.GetType());
                            // An enum becomes a value of its underlying numeric type; for example,
                            // an enum backed by long becomes a long.
                            value = Convert.ChangeType(value, underlyingType);
                        }
                    }

                    // The unbox to int succeeds for enums whose underlying type is int. When the
                    // conversion above is enabled, the value is already a number and this branch
                    // is skipped.
                    if (value != null)
                    {
                        if (dbType.ToString() == "9") //Int
                        {
                            if (value.GetType().IsEnum)
                            {
                                value = (int)value;
                            }
                        }
                    }

                    ProviderBulkCopyHelper.WriteNpgsqlValue(writer, value, dbType);
                }
            }

            // Commit is tried first and Complete second, and whichever exists is invoked with no
            // arguments. This happens inside the using block so it precedes Dispose, which
            // finishes the import without committing the streamed rows.
            var methodInfo = CoreExtensions.GetMethodCore(writer.GetType(), "Commit");
            if (methodInfo == null)
            {
                methodInfo = CoreExtensions.GetMethodCore(writer.GetType(), "Complete");
            }

            if (methodInfo != null)
            {
                methodInfo.Invoke(writer, new object[0]);
            }
            else
            {
                throw new Exception($"Oops! No “Commit” or “Complete” method was found when performing a PostgreSQL BinaryImport (ExecuteBulkCopyTableDirect)."
                                    + ExceptionMessage.PleaseReportTheIssue());
            }
        }

        // This pairs with the StartLogging call made before the rows were streamed.
        if (bulk.IsLoggingEnabled())
        {
            bulk.StopLogging();
        }
    }

    #endregion

    /// <summary>
    /// Runs the command through an Npgsql data adapter and returns one DataTable per result set.
    /// Merge and update use it because their statements return several results.
    /// </summary>
    public virtual DataSet QueryDataSet(DbCommand dbCommand,
        BulkOperation bulk,
        int sleepModeMilliseconds = 0)
    {
        DataSet dataSet = new DataSet();

        if (bulk.IsLoggingEnabled())
        {
            bulk.LogCommandExecuting(dbCommand);
        }

        // Unpreparing happens before the adapter executes the command, so the statement runs
        // unprepared.
        if (bulk.UsePostgreSqlUnprepare)
            CommandPreparer.Unprepare(dbCommand);

        // The adapter is disposed in finally, but the command is left to the caller.
        // DbDataAdapter.Fill opens a closed connection and closes it again afterwards.
        DbDataAdapter dataAdapter = DataAdapterFactory.CreateNpgsqlAdapter();
        try
        {
            dataAdapter.SelectCommand = dbCommand;
            dataAdapter.Fill(dataSet);
        }
        finally
        {
            if (dataAdapter != null)
            {
                dataAdapter.Dispose();
            }
        }

        if (bulk.IsLoggingEnabled())
        {
            bulk.LogCommandExecuted(dbCommand, dataSet.Tables.Count + " tables");
        }

        return dataSet;
    }

    /// <summary>
    /// Same flow as QueryDataSet, but Fill(DataTable) keeps only the first result set. The log
    /// records the row count.
    /// </summary>
    public virtual DataTable QueryDataTable(DbCommand dbCommand,
        BulkOperation bulk,
        int sleepModeMilliseconds = 0)
    {
        DataTable dataTable = new DataTable();

        if (bulk.IsLoggingEnabled())
        {
            bulk.LogCommandExecuting(dbCommand);
        }

        if (bulk.UsePostgreSqlUnprepare)
            CommandPreparer.Unprepare(dbCommand);

        DbDataAdapter dataAdapter = DataAdapterFactory.CreateNpgsqlAdapter();
        try
        {
            dataAdapter.SelectCommand = dbCommand;
            dataAdapter.Fill(dataTable);
        }
        finally
        {
            if (dataAdapter != null)
            {
                dataAdapter.Dispose();
            }
        }

        if (bulk.IsLoggingEnabled())
        {
            bulk.LogCommandExecuted(dbCommand, dataTable.Rows.Count + " rows");
        }

        return dataTable;
    }

    /// <summary>
    /// Returns the rows-affected count from the command. With TestExecuteAsync, the async path is
    /// blocked on via Result, so a failure arrives wrapped in an AggregateException instead of
    /// being thrown directly.
    /// </summary>
    public virtual int ExecuteNonQueryCommand(DbCommand dbCommand,
        BulkOperation bulk,
        int sleepModeMilliseconds = 0)
    {
        if (bulk.IsLoggingEnabled())
        {
            bulk.LogCommandExecuting(dbCommand);
        }

        if (bulk.UsePostgreSqlUnprepare)
            CommandPreparer.Unprepare(dbCommand);

        int row;
        if (bulk.TestExecuteAsync)
        {
            row = ExecuteNonQueryCommandAsync(dbCommand, bulk, sleepModeMilliseconds).Result;
        }
        else
        {
            row = dbCommand.ExecuteNonQuery();
        }

        if (bulk.IsLoggingEnabled())
        {
            bulk.LogCommandExecuted(dbCommand, row.ToString());
        }

        return row;
    }

    /// <summary>
    /// Neither logs nor unprepares. ConfigureAwait(false) means the continuation does not need the
    /// captured context, which the blocking Result call above relies on.
    /// </summary>
    public async Task<int> ExecuteNonQueryCommandAsync(DbCommand dbCommand,
        BulkOperation bulk,
        int sleepModeMilliseconds = 0)
    {
        return await dbCommand.ExecuteNonQueryAsync().ConfigureAwait(false);
    }

    #region Method Core

    /// <summary>
    /// Fills the staging table named in context.TemporaryTableName, which later merge or
    /// synchronize SQL reads from.
    /// </summary>
    public virtual void InsertIntoTemporaryTable(BulkContext context)
    {
        this.ExecuteTemporaryTableInsert(context, context.ConnectionHandle.Connection, context.Transaction, 0);
    }

    /// <summary>
    /// Binary COPY into the staging table, following the same per-value steps as
    /// ExecuteBinaryImport. It differs in four ways: how columns are chosen, the use of raw column
    /// names, DateTimeOffset values written as they are, and a jsonb override. It returns true
    /// whenever it finishes; every failure surfaces as an exception.
    /// </summary>
    public bool ExecuteTemporaryTableInsert(BulkContext context,
        DbConnection cnn,
        DbTransaction transaction,
        int sleepModeMilliseconds = 0)
    {
        BulkOperation bulk = context.Operation;

        // Delete loads AliasedColumns when there are any, otherwise ReorderedColumns. Every other
        // action loads AddedColumns.
        List<ColumnMappingState> propertyMappings = bulk.ActionType == BulkOperationActionType.Delete
            ? (bulk.Context.AliasedColumns.Count > 0 ? bulk.Context.AliasedColumns : bulk.Context.ReorderedColumns)
            : bulk.Context.AddedColumns;
        string startValue = context.TemporaryTableName;
        // Raw ColumnName is used here, not EscapedName, so staging column names must be valid
        // exactly as written.
        string columns = string.Join(",", propertyMappings.Select(x => x.ColumnName));
        string copyCommand = string.Format("COPY {0} ({1}) FROM STDIN BINARY", startValue, columns);

        IDisposable writer = ProviderBulkCopyHelper.BeginNpgsqlBinaryImport(cnn, copyCommand);
        bool convertEnumToUnderlyingType = CoreExtensions.HasLargeProviderEnumValue(cnn);
        bool checkNodaTime = CoreExtensions.HasProviderEnumValue(cnn);

        if (bulk.PostgreSqlBinaryImportTimeout != default(TimeSpan))
        {
            PropertyInfo timeoutProperty = writer.GetType().GetProperty("Timeout", BindingFlags.Public | BindingFlags.Instance);
            if (timeoutProperty != null)
            {
                timeoutProperty.SetValue(writer, bulk.PostgreSqlBinaryImportTimeout, null);
            }
            else
            {
                throw new Exception(
                    "Oops! The `PostgreSqlBinaryImportTimeout` option is currently incompatible with your PostgreSQL version  (only available for PostgreSQL 9.4 or higher). No Timeout property has been found for the BinaryImport class.");
            }
        }

        if (bulk.IsLoggingEnabled())
        {
            bulk.StartLogging(writer);
        }

        using (writer)
        {
            IDataReader reader = context.DataSource.ToDataReader(propertyMappings.Select(x => x.Reference), bulk.CancellationToken);
            while (reader.Read())
            {
                ProviderBulkCopyHelper.StartNpgsqlRow(writer);

                for (int i = 0; i < reader.FieldCount; i++)
                {
                    object value = reader.GetValue(i);
                    object dbType = propertyMappings[i].SchemaColumn.DbType;
                    string udtTypeName = propertyMappings[i].SchemaColumn.UdtTypeName;

                    if (dbType != null)
                    {
                        if (dbType.ToString() == "Int")
                        {
                            dbType = 9;
                        }
                    }

                    if (value == DBNull.Value)
                    {
                        ProviderBulkCopyHelper.WriteNpgsqlNull(writer);
                        continue;
                    }

                    if (dbType == null)
                    {
                        ProviderBulkCopyHelper.WriteNpgsqlString(writer, value, udtTypeName);
                        continue;
                    }

                    // A DateTimeOffset already carries its offset, so it is written unchanged with
                    // type 26.
                    if (dbType.ToString() == "26") //PostgreSQL timestamp with time zone
                    {
                        if (value is DateTimeOffset)
                        {
                            ProviderBulkCopyHelper.WriteNpgsqlValue(writer, value, 26);
                            continue;
                        }
                    }

                    if (dbType.ToString() == "26") //PostgreSQL timestamp with time zone
                    {
                        if (value is DateTime)
                        {
                            ProviderBulkCopyHelper.WriteNpgsqlValue(writer, ((DateTime)value).ToUniversalTime(), dbType);
                            continue;
                        }
                    }

                    if (checkNodaTime)
                    {
                        var type = value != null ? value.GetType() : typeof(object);
                        if (type.FullName.StartsWith("NodaTime."))
                        {
                            if (type.Name.Equals("Instant", StringComparison.OrdinalIgnoreCase))
                            {
                                dbType = 26; //PostgreSQL timestamp with time zone
                            }
                            else if (type.Name.Equals("LocalDateTime", StringComparison.OrdinalIgnoreCase))
                            {
                                dbType = 21;
                            }
                            else if (type.Name.Equals("LocalDate", StringComparison.OrdinalIgnoreCase))
                            {
                                if (dbType.ToString() != "7")
                                {
                                    throw new Exception($"Oops! The LocalDate must be mapped correctly. The current DbType is '{dbType.ToString()}', when '7' was expecting. You can find more information here: https://github.com/npgsql/npgsql/issues/2623#issuecomment-627622215"
                                    );
                                }
                            }
                            else
                            {
                                throw new Exception("Oops! The current type `" + type.FullName +
                                                    $"` is not yet supported.{ExceptionMessage.PleaseReportTheIssue2()}");
                            }
                        }
                    }

                    if (value != null & convertEnumToUnderlyingType)
                    {
                        if (value.GetType().IsEnum)
                        {
                            Type underlyingType = Enum.GetUnderlyingType(value.GetType());
                            value = Convert.ChangeType(value, underlyingType);
                        }
                    }

                    if (value != null)
                    {
                        if (dbType.ToString() == "9") //Int
                        {
                            if (value.GetType().IsEnum)
                            {
                                value = (int)value;
                            }
                        }
                    }

                    // Checked last, after all other conversions, so any non-null value in a jsonb
                    // column (compared case-insensitively) is written with type code 36 instead of
                    // the column's DbType.
                    if (propertyMappings[i].SchemaColumn.DataTypeName != null)
                    {
                        if (propertyMappings[i].SchemaColumn.DataTypeName.Equals("jsonb", StringComparison.OrdinalIgnoreCase))
                        {
                            ProviderBulkCopyHelper.WriteNpgsqlValue(writer, value, 36);
                            continue;
                        }
                    }

                    ProviderBulkCopyHelper.WriteNpgsqlValue(writer, value, dbType);
                }
            }

            var methodInfo = CoreExtensions.GetMethodCore(writer.GetType(), "Commit");
            if (methodInfo == null)
            {
                methodInfo = CoreExtensions.GetMethodCore(writer.GetType(), "Complete");
            }

            if (methodInfo != null)
            {
                methodInfo.Invoke(writer, new object[0]);
            }
            else
            {
                throw new Exception($"Oops! No “Commit” or “Complete” method was found when performing a PostgreSQL BinaryImport (ExecuteTemporaryTableInsert)."
                                    + ExceptionMessage.PleaseReportTheIssue());
            }
        }

        if (bulk.IsLoggingEnabled())
        {
            bulk.StopLogging();
        }

        return true;
    }

    /// <summary>
    /// Copies database-produced values for DefaultColumns back into the source. For each
    /// non-NOACTION row, every mapped "_zzzinserted" value is stored at the source position given
    /// by ZZZ_Index. For example, a row with ZZZ_Index 103 updates source item 103. The table must
    /// already have ZZZ_Index filled, which every caller arranges first.
    /// </summary>
    internal void ApplyInsertedValues(BulkContext context, DataTable dt)
    {
        BulkOperation bulk = context.Operation;
        List<Tuple<string, ColumnValue>> getInsertedIndex = BuildColumnMappings(context, dt, "_zzzinserted", bulk.Context.DefaultColumns);
        foreach (DataRow row in dt.Rows)
        {
            if (row["$action"].ToString() != "NOACTION")
            {
                int index = Convert.ToInt32(row["ZZZ_Index"]);
                foreach (var item in getInsertedIndex)
                {
                    var value = row[item.Item1];
                    context.DataSource.SetValue(index, item.Item2, value);
                }
            }
        }
    }

    #endregion

    #region Base Overrides

    /// <summary>
    /// Insert goes straight into the target table with binary COPY and needs no staging table.
    /// </summary>
    public override void OnInsertAction(BulkContext context)
    {
        this.ExecuteBulkCopy(context);
    }

    /// <summary>
    /// Prepare and bind steps for each action hand off entirely to Hooks.
    /// </summary>
    public override void PrepareDeleteCommand(BulkContext context, DbCommand command)
    {
        Hooks.PrepareDeleteCommand(context, command);
    }

    public override void BindDeleteParameters(BulkContext context, DbCommand command)
    {
        Hooks.BindDeleteParameters(context, command);
    }

    /// <summary>
    /// Runs in a fixed order: keep the rows for a transactional operation, audit them, then write
    /// default values back. The last step is skipped for a Delete action.
    /// </summary>
    public override void OnDeleteTableReady(BulkContext context, DataTable dt)
    {
        BulkOperation bulk = context.Operation;

        if (bulk.Context.IsTransactional)
            context.OutputTable = dt;

        if (bulk.RequiresRowsAffectedValidation)
            AddAuditEntries(bulk, dt);

        if (bulk.Context.DefaultColumns.Count > 0 && bulk.ActionType != BulkOperationActionType.Delete)
            ApplyInsertedValues(context, dt);
    }

    /// <summary>
    /// Rows are read only when audit or a transactional operation needs them. Otherwise the
    /// statement runs as a non-query.
    /// </summary>
    public override void FinishDeleteCommand(BulkContext context, DbCommand command)
    {
        BulkOperation bulk = context.Operation;

        if (bulk.RequiresRowsAffectedValidation || bulk.Context.IsTransactional)
        {
            DataTable outputTable = QueryDataTable(command, bulk, 0);
            OnDeleteTableReady(context, outputTable);
            return;
        }

        ExecuteNonQueryCommand(command, bulk, 0);
    }

    public override void PrepareInsertCommand(BulkContext context, DbCommand command)
    {
        Hooks.PrepareInsertCommand(context, command);
    }

    public override void BindInsertParameters(BulkContext context, DbCommand command)
    {
        Hooks.BindInsertParameters(context, command);
    }

    /// <summary>
    /// Insert results carry no index, so rows are numbered by position: row i gets CurrentIndex +
    /// i. With CurrentIndex 200 and three rows, they get 200, 201 and 202. This assumes rows come
    /// back in the order and number they were sent. Audit runs before the column is added.
    /// </summary>
    public override void OnInsertTableReady(BulkContext context, DataTable dt)
    {
        BulkOperation bulk = context.Operation;

        if (bulk.RequiresRowsAffectedValidation)
            AddAuditEntries(bulk, dt);

        if (bulk.Context.DefaultColumns.Count > 0 && bulk.ActionType != BulkOperationActionType.Delete)
        {
            dt.Columns.Add("ZZZ_Index");

            for (int i = 0; i < dt.Rows.Count; i++)
            {
                dt.Rows[i]["ZZZ_Index"] = context.CurrentIndex + i;
            }

            ApplyInsertedValues(context, dt);
        }
    }

    /// <summary>
    /// The &amp;&amp; binds tighter than ||, so results are needed when audit is on, or when there
    /// are default columns and the action is not Delete. Merge-based inserts hand their multi-table
    /// results to FinishMergeCommand.
    /// </summary>
    public override void FinishInsertCommand(BulkContext context, DbCommand command)
    {
        BulkOperation bulk = context.Operation;

        if (bulk.UseMergeForInsert)
        {
            if (bulk.RequiresRowsAffectedValidation ||
                bulk.Context.DefaultColumns.Count > 0 && bulk.ActionType != BulkOperationActionType.Delete)
            {
                FinishMergeCommand(context, command);
                return;
            }
        }

        if (bulk.RequiresRowsAffectedValidation ||
            bulk.Context.DefaultColumns.Count > 0 && bulk.ActionType != BulkOperationActionType.Delete)
        {
            DataTable outputTable = QueryDataTable(command, bulk, 0);
            OnInsertTableReady(context, outputTable);
            return;
        }

        ExecuteNonQueryCommand(command, bulk, 0);
    }

    public override void PrepareMergeCommand(BulkContext context, DbCommand command)
    {
        Hooks.PrepareMergeCommand(context, command);
    }

    public override void BindMergeParameters(BulkContext context, DbCommand command)
    {
        Hooks.BindMergeParameters(context, command);
    }

    /// <summary>
    /// Gives every returned row a source index. Tables[0] holds rows that already carry ZZZ_Index,
    /// and the last table holds rows without one. When there are more than two tables, Tables[1] is
    /// the output; otherwise it is Tables[0]. Rows in the last table receive the indexes not yet
    /// accounted for and are appended to the output table. Old values are then restored, and the
    /// audit and write-back run.
    /// </summary>
    public override void FinishMergeCommand(BulkContext context, DbCommand command)
    {
        BulkOperation bulk = context.Operation;

        if (bulk.RequiresRowsAffectedValidation ||
            bulk.Context.DefaultColumns.Count > 0 && bulk.ActionType != BulkOperationActionType.Delete)
        {
            DataSet dataSet = QueryDataSet(command, bulk, 0);

            DataTable outputTable = dataSet.Tables[0];
            if (dataSet.Tables.Count > 2)
                outputTable = dataSet.Tables[1];

            // The staging filter applies only to an insert with an
            // InsertStagingTableFilterFormula.
            bool useStagingFilter = bulk.ActionType == BulkOperationActionType.Insert && !string.IsNullOrEmpty(bulk.InsertStagingTableFilterFormula);

            if (dataSet.Tables.Count > 1)
            {
                bool hasCustomFilter;
                // Matched-and conditions on merge or synchronize can skip rows, so indexes are
                // tracked in a set rather than inferred from sorted order.
                if (bulk.ActionType == BulkOperationActionType.Merge &&
                    (!string.IsNullOrEmpty(bulk.MergeMatchedAndFormula) || bulk.Context.MergeMatchedAndOneNotConditionColumns.Count > 0 || bulk.Context.MergeMatchedAndConditionColumns.Count > 0))
                {
                    hasCustomFilter = true;
                }
                else if (bulk.ActionType == BulkOperationActionType.Synchronize)
                {
                    hasCustomFilter = !string.IsNullOrEmpty(bulk.SynchronizeMatchedAndFormula) || bulk.Context.SynchronizeMatchedAndOneNotConditionColumns.Count > 0 || bulk.Context.SynchronizeMatchedAndConditionColumns.Count > 0;
                }
                else
                {
                    hasCustomFilter = false;
                }

                // The | evaluates both sides, which gives the same result here as ||.
                bool useIndexSet = hasCustomFilter | useStagingFilter;

                DataTable indexedTable = dataSet.Tables[0];
                DataTable missingIndexTable = dataSet.Tables[dataSet.Tables.Count - 1];
                missingIndexTable.Columns.Add("ZZZ_Index", typeof(int));

                int outputIndex = 0;
                int missingIndex = 0;
                int startIndex = context.CurrentIndex;

                try
                {
                    if (useIndexSet)
                    {
                        HashSet<int> indexes = new HashSet<int>();
                        for (int i = 0; i < indexedTable.Rows.Count; i++)
                        {
                            indexes.Add(Convert.ToInt32(indexedTable.Rows[i]["ZZZ_Index"]));
                        }

                        // For example, with start 0, indexed rows 0, 2 and 4, and two rows to
                        // fill, endIndex is 5 and the loop below gives those rows 1 and 3.
                        int endIndex = startIndex + indexedTable.Rows.Count + missingIndexTable.Rows.Count;

                        if (missingIndexTable.Rows.Count > 0)
                        {
                            // With the staging filter, the missing rows receive, in order, the
                            // indexes that do appear in the set, scanning from startIndex through
                            // MaxIndex inclusive. For example, with start 10, MaxIndex 13 and the
                            // set {10, 12}, the two rows get 10 and 12.
                            if (useStagingFilter)
                            {
                                for (int index = startIndex; index <= context.MaxIndex; index++)
                                {
                                    if (indexes.Contains(index))
                                    {
                                        if (missingIndexTable.Rows.Count == missingIndex)
                                        {
                                            throw new Exception("Oops! More rows than expected has been returned when using the option `InsertStagingTableFilterFormula`." + ExceptionMessage.PleaseReportTheIssue40());
                                        }

                                        missingIndexTable.Rows[missingIndex]["ZZZ_Index"] = index;
                                        missingIndex++;
                                    }
                                }
                            }
                            else
                            {
                                // Gaps are given out in ascending order. More gaps than rows to
                                // fill makes Rows[missingIndex] throw, and that exception is
                                // reported as a duplicate-key error below.
                                for (int index = startIndex; index < endIndex; index++)
                                {
                                    if (!indexes.Contains(index))
                                    {
                                        missingIndexTable.Rows[missingIndex]["ZZZ_Index"] = index;
                                        missingIndex++;
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        // Walks the index range against the output sorted by ZZZ_Index: an output
                        // row with the current index is consumed, otherwise the index goes to the
                        // next missing row. For example, with start 0, output indexes 0, 1 and 3,
                        // and two missing rows, the missing rows get 2 and 4.
                        int endIndex = startIndex + outputTable.Rows.Count + missingIndexTable.Rows.Count;
                        DataRow[] sortedRows = outputTable.Select("", "ZZZ_Index");

                        try
                        {
                            for (int index = startIndex; index < endIndex; index++)
                            {
                                while (outputIndex != startIndex && outputIndex < sortedRows.Length && Convert.ToInt32(sortedRows[outputIndex]["ZZZ_Index"]) == index - 1)
                                {
                                    outputIndex++;
                                }

                                if (outputIndex + missingIndex < endIndex)
                                {
                                    if (outputIndex < sortedRows.Length && Convert.ToInt32(sortedRows[outputIndex]["ZZZ_Index"]) == index)
                                    {
                                        outputIndex++;
                                    }
                                    else
                                    {
                                        missingIndexTable.Rows[missingIndex]["ZZZ_Index"] = index;
                                        missingIndex++;
                                    }
                                }
                            }
                        }
                        catch (IndexOutOfRangeException ex)
                        {
                            if (bulk.Context.IsTransactional)
                            {
                                throw new Exception("Oops! A concurrency error happened and a wrong number of rows has been returned.", ex);
                            }

                            throw;
                        }
                    }
                }
                catch (IndexOutOfRangeException)
                {
                    throw new Exception("Oops! Please make sure that all primary keys are unique in the list provided to our bulk method." + ExceptionMessage.ContactUsForMoreInformation());
                }

                // Columns present only in the missing-row table are added first so that ImportRow,
                // which copies by column name, keeps their values.
                if (useStagingFilter)
                {
                    foreach (DataColumn column in missingIndexTable.Columns)
                    {
                        if (!outputTable.Columns.Contains(column.ColumnName))
                        {
                            outputTable.Columns.Add(column.ColumnName, column.DataType);
                        }
                    }
                }

                // After this, every row in outputTable carries a ZZZ_Index.
                foreach (DataRow row in missingIndexTable.Rows)
                {
                    outputTable.ImportRow(row);
                }

                // With three result tables, Tables[0] holds the old values, which must be copied
                // in before the audit below reads "_zzzdeleted".
                if (dataSet.Tables.Count > 2)
                {
                    if (bulk.RequiresRowsAffectedValidation && indexedTable.Rows.Count > 0 && outputTable.Rows.Count > 0)
                    {
                        RestoreDeletedColumns(context, indexedTable, outputTable);
                    }
                }
            }

            // The same ordered tail as the other table-ready handlers: keep, audit, then write
            // back.
            if (bulk.Context.IsTransactional)
                context.OutputTable = outputTable;

            if (bulk.RequiresRowsAffectedValidation)
                AddAuditEntries(bulk, outputTable);

            if (bulk.Context.DefaultColumns.Count > 0 && bulk.ActionType != BulkOperationActionType.Delete)
            {
                ApplyInsertedValues(context, outputTable);
            }
        }
        else
        {
            ExecuteNonQueryCommand(command, bulk, 0);
        }
    }

    /// <summary>
    /// Runs the start statement built by Hooks on its own command, which is disposed afterwards.
    /// When audit is on, the rows it returns are counted and audited.
    /// </summary>
    public override void OnActionStarting(BulkContext context)
    {
        BulkOperation bulk = context.Operation;

        using (DbCommand command = context.ConnectionHandle.Connection.CreateCommand())
        {
            command.Transaction = context.Transaction;
            command.CommandTimeout = bulk.Context.TimeoutSeconds;
            Hooks.PrepareStartCommand(context, command);
            Hooks.BindStartParameters(context, command);

            if (bulk.RequiresRowsAffectedValidation)
            {
                DataTable outputTable = QueryDataTable(command, bulk, 0);
                AddAuditEntries(bulk, outputTable);
            }
            else
            {
                ExecuteNonQueryCommand(command, bulk, 0);
            }
        }
    }

    /// <summary>
    /// Sets the transaction and timeout, then lets Hooks fill in the merge SQL. The caller owns the
    /// returned command.
    /// </summary>
    public override DbCommand BuildMergeCommand(BulkContext context, DbCommand command)
    {
        command.Transaction = context.Transaction;
        command.CommandTimeout = context.Operation.Context.TimeoutSeconds;
        Hooks.BuildMergeCommand(context, command);
        return command;
    }

    public override DbCommand BuildMergeCommand(BulkContext context)
    {
        DbCommand command = context.ConnectionHandle.Connection.CreateCommand();
        command.Transaction = context.Transaction;
        command.CommandTimeout = context.Operation.Context.TimeoutSeconds;
        return BuildMergeCommand(context, command);
    }

    /// <summary>
    /// The command serves only to collect the text that Hooks produce, clustered index SQL then
    /// analyze SQL; it is never executed here.
    /// </summary>
    public string BuildCommandText(BulkContext context)
    {
        DbCommand command = context.ConnectionHandle.Connection.CreateCommand();
        Hooks.BuildClusteredIndexCommand(context, command);
        command.CommandText += Environment.NewLine;
        Hooks.BuildAnalyzeCommand(context, command);
        return command.CommandText;
    }

    /// <summary>
    /// Clustered index and analyze SQL are appended to the merge batch unless the database is SQL
    /// Azure, the option is disabled, or the transaction runs under snapshot isolation. Everything
    /// is then executed as one non-query.
    /// </summary>
    public override void OnMergeAction(BulkContext context)
    {
        BulkOperation bulk = context.Operation;
        bool isSnapshot = false;

        using (DbCommand command = BuildMergeCommand(context))
        {
            isSnapshot = command.Transaction != null && command.Transaction.IsolationLevel == IsolationLevel.Snapshot;

            if (!bulk.Context.SchemaTable.IsSqlAzure && !bulk.DisableTemporaryTableClusteredIndex && !isSnapshot)
            {
                command.CommandText += Environment.NewLine;
                command.CommandText += BuildCommandText(context);
            }

            ExecuteNonQueryCommand(command, bulk, 0);
        }
    }

    /// <summary>
    /// Same pattern as BuildMergeCommand, using the update hooks.
    /// </summary>
    public override DbCommand BuildUpdateCommand(BulkContext context, DbCommand command)
    {
        command.Transaction = context.Transaction;
        command.CommandTimeout = context.Operation.Context.TimeoutSeconds;
        Hooks.BuildUpdateCommand(context, command);
        return command;
    }

    public override DbCommand BuildUpdateCommand(BulkContext context)
    {
        DbCommand command = context.ConnectionHandle.Connection.CreateCommand();
        command.Transaction = context.Transaction;
        command.CommandTimeout = context.Operation.Context.TimeoutSeconds;
        return BuildUpdateCommand(context, command);
    }

    public override void OnUpdateAction(BulkContext context)
    {
        using (DbCommand command = BuildUpdateCommand(context))
        {
            ExecuteNonQueryCommand(command, context.Operation, 0);
        }
    }

    /// <summary>
    /// Only loads the staging table; no synchronize SQL is executed in this method.
    /// </summary>
    public override void OnSynchronizeAction(BulkContext context)
    {
        this.InsertIntoTemporaryTable(context);
    }

    public override void PrepareUpdateCommand(BulkContext context, DbCommand command)
    {
        Hooks.PrepareUpdateCommand(context, command);
    }

    public override void BindUpdateParameters(BulkContext context, DbCommand command)
    {
        Hooks.BindUpdateParameters(context, command);
    }

    /// <summary>
    /// The update result must contain the lower-case zzz_index column from the query. Its values
    /// are copied into a new ZZZ_Index column, which ApplyInsertedValues reads, and the method
    /// throws when the column is absent.
    /// </summary>
    public override void OnUpdateTableReady(BulkContext context, DataTable dt)
    {
        BulkOperation bulk = context.Operation;

        if (bulk.Context.IsTransactional)
            context.OutputTable = dt;

        if (bulk.RequiresRowsAffectedValidation)
            AddAuditEntries(bulk, dt);

        if (bulk.Context.DefaultColumns.Count > 0 && bulk.ActionType != BulkOperationActionType.Delete)
        {
            if (!dt.Columns.Contains("zzz_index"))
            {
                throw new Exception("Oops! The internal column `zzz_index` has not been found." + ExceptionMessage.PleaseReportTheIssue());
            }

            dt.Columns.Add("ZZZ_Index");

            for (int i = 0; i < dt.Rows.Count; i++)
            {
                dt.Rows[i]["ZZZ_Index"] = dt.Rows[i]["zzz_index"];
            }

            ApplyInsertedValues(context, dt);
        }
    }

    /// <summary>
    /// When audit is on and exactly two tables come back, Tables[0] holds old values and Tables[1]
    /// the output. The old values are copied across before OnUpdateTableReady audits them;
    /// otherwise the first table is used as it is.
    /// </summary>
    public override void FinishUpdateCommand(BulkContext context, DbCommand command)
    {
        BulkOperation bulk = context.Operation;

        if (bulk.RequiresRowsAffectedValidation ||
            bulk.Context.DefaultColumns.Count > 0 && bulk.ActionType != BulkOperationActionType.Delete)
        {
            DataSet dataSet = QueryDataSet(command, bulk, 0);
            DataTable outputTable = dataSet.Tables[0];

            if (bulk.RequiresRowsAffectedValidation && dataSet.Tables.Count == 2)
            {
                outputTable = dataSet.Tables[1];
                RestoreDeletedColumns(context, dataSet.Tables[0], outputTable);
            }

            OnUpdateTableReady(context, outputTable);
            return;
        }

        ExecuteNonQueryCommand(command, bulk, 0);
    }

    #endregion
}
