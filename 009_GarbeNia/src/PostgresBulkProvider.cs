/*
 * Runs the PostgreSQL side of bulk operations. It streams mapped rows into tables with binary
 * COPY, calling the connection's import API through reflection, and it executes the generated
 * statements. Each command goes through hook pairs: a Before hook builds SQL with the shared
 * SqlStatementBuilder, an After hook binds parameters, and a Finish hook executes the command.
 * When row counts or output values are needed, the Finish hook loads the result into a DataTable
 * or DataSet. Returned rows carry an `$action` text and a row index column (`zzz_index` or
 * `ZZZ_Index`) that points back into batch.Mappings, plus `_zzzinserted` and `_zzzdeleted` columns
 * holding new and old values. WriteAuditEntries counts and audits those rows before
 * ApplyOutputValues copies values back into the mapped source.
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
/// The only instance state is the statement builder, so every other method works only from the
/// batch, operation, command and tables passed to it.
/// </summary>
internal class PostgresBulkProvider : BulkOperationExecutor
{
    /// <summary>
    /// Shared by all Before/After hooks and by the temporary-table commands. Every SQL text this
    /// class runs, except the COPY commands, is produced through this builder.
    /// </summary>
    internal SqlStatementBuilder CommandHelper = new SqlStatementBuilder();

    /// <summary>
    /// Copies the `_zzzdeleted` values of the context's primary keys from sourceTable rows into the
    /// targetTable rows that share the same index value. It is used when a statement returns a
    /// separate result set holding the old rows. Target rows without a partner keep their own
    /// values, and source rows without a partner are ignored. Example: if source row index 5 has
    /// Id_zzzdeleted = 7, the target row with index 5 gets Id_zzzdeleted = 7.
    /// </summary>
    internal void RestoreUnchangedColumns(BulkBatch batch, DataTable sourceTable, DataTable targetTable)
    {
        // Keyed by the integer index value. A duplicate index in sourceTable makes Dictionary.Add
        // throw an ArgumentException.
        Dictionary<int, DataRow> sourceRows = new Dictionary<int, DataRow>();

        // The lower-case spelling is tried first. Both tables must carry the same spelling: one
        // table with each spelling ends in the exception below.
        string indexColumn = "zzz_index";
        if (!sourceTable.Columns.Contains(indexColumn) || !targetTable.Columns.Contains(indexColumn))
        {
            // UPPERCASE
            indexColumn = "ZZZ_Index";
            if (!sourceTable.Columns.Contains(indexColumn) || !targetTable.Columns.Contains(indexColumn))
            {
                throw new Exception("Oops! The internal column `zzz_index` has not been found." + ExceptionMessage.PleaseReportTheIssue());
            }
        }

        foreach (DataRow sourceRow in sourceTable.Rows)
        {
            // Convert.ToInt32 accepts the stored index whether it is held as a number or as
            // numeric text, but a DBNull cell throws an InvalidCastException.
            sourceRows.Add(Convert.ToInt32(sourceRow[indexColumn]), sourceRow);
        }

        // Resolves each key name plus the `_zzzdeleted` suffix to the name actually present in
        // targetTable, which may be cut to 63 characters. Example: key `Id` gives `Id_zzzdeleted`.
        List<Tuple<string, Accessor>> outputColumns = BuildOutputColumns(batch, targetTable, "_zzzdeleted", batch.Operation.Context.PrimaryKeys);

        foreach (DataRow targetRow in targetTable.Rows)
        {
            DataRow matchingRow = null;
            // Rows are paired only by index value, never by position, so the two tables may list
            // rows in different orders.
            if (sourceRows.TryGetValue(Convert.ToInt32(targetRow[indexColumn]), out matchingRow))
            {
                foreach (Tuple<string, Accessor> outputColumn in outputColumns)
                {
                    // Only the resolved column name (Item1) is used here. The Accessor in Item2
                    // matters only to ApplyOutputValues.
                    targetRow[outputColumn.Item1] = matchingRow[outputColumn.Item1];
                }
            }
        }
    }

    /// <summary>
    /// For each column, forms DefaultExpression plus suffix and returns that name as it appears in
    /// the table, paired with the column's Converter. Names of at most 63 characters are taken as
    /// they are, without looking at the table. Longer names are first searched in full, then by
    /// their first 63 characters, because returned names may be cut at that length, as the
    /// exception texts say. Example: a 60-character expression plus `_zzzinserted` (12 characters)
    /// gives 72 characters, so the column is looked up in full and then as its 63-character prefix.
    /// </summary>
    internal List<Tuple<string, Accessor>> BuildOutputColumns(BulkBatch batch, DataTable table, string suffix, List<BulkColumnInfo> columns)
    {
        // Declared outside the loop and reused. `found` is reset at the start of every long-name
        // check, so no result leaks from one column to the next.
        string columnName = default;
        bool found = default;
        BulkOperation operation = batch.Operation;
        List<Tuple<string, Accessor>> result = new List<Tuple<string, Accessor>>();
        foreach (var column in columns)
        {
            // A short name that is missing from the table is not caught here. It fails only later,
            // when a row is indexed by it.
            columnName = column.DefaultExpression + suffix;
            if (columnName.Length > 63)
            {
                found = false;
                foreach (DataColumn dataColumn in table.Columns)
                {
                    if (dataColumn.ColumnName.Equals(columnName))
                    {
                        found = true;
                        break;
                    }
                }

                // A long name found in full is accepted at once. The duplicate and audit checks
                // below apply only to the cut-name path.
                if (found)
                {
                    result.Add(new Tuple<string, Accessor>(columnName, column.Converter));
                    continue;
                }

                // look for the name truncated to 63 characters
                string truncatedName = columnName.Substring(0, 63);
                foreach (DataColumn dataColumn in table.Columns)
                {
                    if (dataColumn.ColumnName.Equals(truncatedName))
                    {
                        // Two long names that share the same first 63 characters would both map to
                        // one returned column, so a second match throws instead of copying the
                        // same value twice.
                        if (result.Any(x => x.Item1.Equals(truncatedName)))
                        {
                            throw new Exception("Oops! The following outputted column name '" + truncatedName + "' ('" + columnName + "' truncated to 63 characters) has been found more than once. " + ExceptionMessage.ContactUsForMoreInformation());
                        }

                        result.Add(new Tuple<string, Accessor>(columnName.Substring(0, 63), column.Converter));
                        found = true;
                    }
                }

                // Neither the full name nor the 63-character prefix is in the table.
                if (!found)
                {
                    throw new Exception("Oops! The following outputted name '" + truncatedName + "' ('" + columnName + "' truncated to 63 characters) has not been found. " + ExceptionMessage.ContactUsForMoreInformation());
                }

                // Reached only when the cut name was used. Audit entries read `_zzzinserted` and
                // `_zzzdeleted` columns by their full names, which a cut name cannot satisfy.
                if (operation.UseAudit)
                {
                    throw new Exception("Oops! The audit features is not supported when the column name '" + columnName + "' is more than 63 characters. " + ExceptionMessage.ContactUsForMoreInformation());
                }
            }
            else
            {
                result.Add(new Tuple<string, Accessor>(columnName, column.Converter));
            }
        }

        return result;
    }

    /// <summary>
    /// Hook with no work for this provider.
    /// </summary>
    public void PrepareBulkOperation(BulkOperation operation)
    {
        // Nothing for now
    }

    /// <summary>
    /// Blocks the calling thread for the operation's configured delay between batches; the batch
    /// itself is not read.
    /// </summary>
    public void WaitForDelay(BulkBatch batch, BulkOperation operation)
    {
        Thread.Sleep(operation.BatchDelayIntervalValue);
    }

    /// <summary>
    /// Turns each returned row into row counts and one AuditEntry, chosen by its `$action` text.
    /// NOACTION rows are skipped completely, so they add neither to counts nor to the bag. INSERT
    /// records the identity columns' new values, UPDATE records the primary keys' old and new
    /// values, and DELETE records the primary keys' old values. Entries are stamped with local
    /// DateTime.Now.
    /// </summary>
    public void WriteAuditEntries(BulkOperation operation, DataTable table)
    {
        foreach (DataRow row in table.Rows)
        {
            AuditEntry entry = null;
            // Exact, case-sensitive string comparisons on the text form of `$action`.
            if (row["$action"].ToString() == "NOACTION")
            {
                continue;
            }

            // Total grows for every row that is not NOACTION, before the kind-specific counter is
            // chosen.
            operation.AddRowsAffected(BulkOperation.RowOperationKind.Total, 1);
            if (row["$action"].ToString() == "INSERT")
            {
                operation.AddRowsAffected(BulkOperation.RowOperationKind.Inserted, 1);
                entry = new AuditEntry() { TableName = operation.Context.MappedName, Date = DateTime.Now, Action = AuditActionType.Insert, Values = new List<AuditEntryItem>() };
                // Inserted rows are described by Identities rather than PrimaryKeys. Each one
                // needs a `<expression>_zzzinserted` column under its full, uncut name.
                foreach (var column in operation.Context.Identities)
                {
                    var newValue = row[column.DefaultExpression + "_zzzinserted"];
                    entry.Values.Add(new AuditEntryItem() { ColumnName = column.DefaultExpression, NewValue = newValue });
                }
            }
            else if (row["$action"].ToString() == "UPDATE")
            {
                operation.AddRowsAffected(BulkOperation.RowOperationKind.Updated, 1);
                entry = new AuditEntry() { TableName = operation.Context.MappedName, Date = DateTime.Now, Action = AuditActionType.Update, Values = new List<AuditEntryItem>() };
                foreach (var column in operation.Context.PrimaryKeys)
                {
                    // Old and new values come from the same row, read from the `_zzzdeleted` and
                    // `_zzzinserted` copies of each key.
                    var oldValue = row[column.DefaultExpression + "_zzzdeleted"];
                    var newValue = row[column.DefaultExpression + "_zzzinserted"];
                    entry.Values.Add(new AuditEntryItem() { ColumnName = column.DefaultExpression, OldValue = oldValue, NewValue = newValue });
                }
            }
            else if (row["$action"].ToString() == "DELETE")
            {
                operation.AddRowsAffected(BulkOperation.RowOperationKind.Deleted, 1);
                entry = new AuditEntry() { TableName = operation.Context.MappedName, Date = DateTime.Now, Action = AuditActionType.Delete, Values = new List<AuditEntryItem>() };
                foreach (var column in operation.Context.PrimaryKeys)
                {
                    var oldValue = row[column.DefaultExpression + "_zzzdeleted"];
                    entry.Values.Add(new AuditEntryItem() { ColumnName = column.DefaultExpression, OldValue = oldValue });
                }
            }

            // One entry is added per counted row, in the order the rows were returned.
            operation.AuditBag.Add(entry);
        }
    }

    #region EFCoreBulk

    public override OwnedConnection CreateContext(BulkBatch batch)
    {
        // The returned object receives the operation and is built at once. Only its name,
        // LazyConnectionSetup, suggests when a connection is set up.
        return new LazyConnectionSetup(batch.Operation);
    }

    /// <summary>
    /// Virtual entry point used by ProcessKindZero. It runs the COPY into the mapped table on the
    /// batch's own connection.
    /// </summary>
    public virtual void ExecuteBulkCopy(BulkBatch batch)
    {
        ImportBinaryRows(batch, batch.Adapter.Connection, batch.Transaction);
    }

    /// <summary>
    /// Streams every row of batch.Mappings into the context's mapped table with `COPY ... FROM
    /// STDIN BINARY`, using BeginBinaryImport, StartRow, Write and WriteNull found by reflection.
    /// The chosen column list fixes both the COPY column order and the reader's field order, so
    /// field i is always written with columns[i]'s DbType. Each value passes through, in order,
    /// null handling, a UTC conversion, NodaTime type mapping and enum conversion before it is
    /// written. The import ends with Commit or Complete.
    /// </summary>
    public void ImportBinaryRows(BulkBatch batch, DbConnection connection, DbTransaction transaction)
    {
        bool convertEnums = default, useNodaTime = default;
        object dbType = default;
        string udtTypeName = default;
        BulkOperation operation = batch.Operation;
        // Uses SortKeys when InsertKeepIdentitySetting is on and ChildTables otherwise; their
        // SchemaColumn data drives each write.
        List<BulkColumnInfo> columns = (operation.InsertKeepIdentitySetting ? operation.Context.SortKeys : operation.Context.ChildTables);
        MethodInfo beginBinaryImport = CoreExtensions.GetMethodCore(connection.GetType(), "BeginBinaryImport");
        string tableName = operation.Context.MappedName;
        string columnNames = string.Join(",", columns.Select(x => x.SchemaColumn.EscapedName));
        // Example: a mapped name `public.t` with escaped names `"a"` and `"b"` gives `COPY
        // public.t ("a","b") FROM STDIN BINARY`.
        string copyCommand = string.Format(@"COPY {0} ({1}) FROM STDIN BINARY", tableName, columnNames);

        IDisposable importer = (IDisposable)beginBinaryImport.Invoke(connection, new object[] { copyCommand });
        MethodInfo startRow = CoreExtensions.GetMethodCore(importer.GetType(), "StartRow");
        // The first two-parameter Write overload takes (value, dbType), and the next one, if any,
        // takes (value, udtTypeName). Which overload counts as first follows the order
        // GetMethodsCore returns them in.
        MethodInfo writeMethod = CoreExtensions.GetMethodsCore(importer.GetType()).First(x => x.Name == "Write" && x.GetParameters().Length == 2);
        MethodInfo secondWriteMethod = CoreExtensions.GetMethodsCore(importer.GetType()).Where(x => x.Name == "Write" && x.GetParameters().Length == 2).Skip(1).FirstOrDefault();
        MethodInfo writeNull = CoreExtensions.GetMethodCore(importer.GetType(), "WriteNull");
        // Closing the generic methods over object lets any boxed value be passed through Invoke.
        MethodInfo write = writeMethod.MakeGenericMethod(new Type[] { typeof(object) });
        MethodInfo writeWithTypeName = (secondWriteMethod != null) ? secondWriteMethod.MakeGenericMethod(new Type[] { typeof(object) }) : null;

        // Two connection checks: the first enables enum-to-underlying-type conversion and the
        // second enables NodaTime handling for every value in this import.
        convertEnums = CoreExtensions.HasNpgsqlEnumValueB(connection);
        useNodaTime = CoreExtensions.HasNpgsqlEnumValueA(connection);

        // TimeSpan.Zero, the default, leaves the importer's own timeout untouched. Any other value
        // needs a public Timeout property on the importer, or the import stops before any row is
        // written.
        if (operation.PostgreSqlBinaryImportTimeout != default(TimeSpan))
        {
            PropertyInfo timeoutProperty = importer.GetType().GetProperty("Timeout", BindingFlags.Public | BindingFlags.Instance);
            if (timeoutProperty != null)
            {
                timeoutProperty.SetValue(importer, operation.PostgreSqlBinaryImportTimeout, null);
            }
            else
            {
                throw new Exception("Oops! The `PostgreSqlBinaryImportTimeout` option is currently incompatible with your PostgreSQL version (only available for PostgreSQL 9.4 or higher). No Timeout property has been found for the BinaryImport class." + ExceptionMessage.PleaseReportTheIssue11());
            }
        }

        // The timing log spans the whole import, from the first row to the commit.
        if (operation.IsSqlTimingEnabled())
        {
            operation.LogExecutionStart(importer);
        }

        using (importer)
        {
            // The reader produces one field per column Converter, in the same order as `columns`,
            // and observes the operation's cancellation.
            IDataReader reader = batch.Mappings.ToDataReader(columns.Select(x => x.Converter), batch.Operation.OperationCancellation);
            while (reader.Read())
            {
                // Every row must be opened with StartRow before any of its fields are written.
                startRow.Invoke(importer, new object[0]);
                for (int index = 0; index < reader.FieldCount; index++)
                {
                    object value = reader.GetValue(index);
                    dbType = columns[index].SchemaColumn.DbType;
                    udtTypeName = columns[index].SchemaColumn.UdtTypeName;

                    // A DbType whose text is `Int` is replaced by 9, the same value the enum check
                    // further down tests for, so both spellings reach that path.
                    if (dbType != null)
                    {
                        if (dbType.ToString() == @"Int")
                        {
                            dbType = 9;
                        }
                    }

                    // DBNull is written as a database null for any column type. A plain null (not
                    // DBNull) continues into the typed branches below.
                    if (value == DBNull.Value)
                    {
                        writeNull.Invoke(importer, new object[0]);
                    }
                    else if (dbType == null)
                    {
                        writeWithTypeName.Invoke(importer, new object[] { value, udtTypeName });
                    }
                    else
                    {
                        // A DateTime in a column with DbType 26 is sent in UTC and skips the
                        // remaining conversions for this field. ToUniversalTime treats Local and
                        // Unspecified kinds as local time; for example, 10:00 at UTC+2 becomes
                        // 08:00.
                        if (dbType.ToString() == @"26")
                        {
                            if (value is DateTime)
                            {
                                write.Invoke(importer, new object[] { ((DateTime)value).ToUniversalTime(), dbType });
                                continue;
                            }
                        }

                        // NodaTime types are recognised by their full name, without a compile-time
                        // reference. Instant switches the write to 26 and LocalDateTime to 21.
                        // LocalDate requires the column's DbType to be 7 already. Any other
                        // NodaTime type throws.
                        if (useNodaTime)
                        {
                            var valueType = (value != null) ? value.GetType() : typeof(object);

                            // Support for NodaTime
                            if (valueType.FullName.StartsWith("NodaTime."))
                            {
                                if (valueType.Name.Equals("Instant", StringComparison.OrdinalIgnoreCase))
                                {
                                    dbType = 26;
                                }
                                else if (valueType.Name.Equals("LocalDateTime", StringComparison.OrdinalIgnoreCase))
                                {
                                    dbType = 21;
                                }
                                else if (valueType.Name.Equals("LocalDate", StringComparison.OrdinalIgnoreCase))
                                {
                                    if (dbType.ToString() != @"7")
                                    {
                                        throw new Exception("Oops! The LocalDate must be mapped correctly. The current DbType is '" + dbType.ToString() + "', when '7' was expecting. You can find more information here: https://github.com/npgsql/npgsql/issues/2623#issuecomment-627622215");
                                    }
                                }
                                else
                                {
                                    throw new Exception("Oops! The current type `" + valueType.FullName + "` is not yet supported." + ExceptionMessage.PleaseReportTheIssue2());
                                }
                            }
                        }

                        // With enum conversion on, an enum is written as its underlying numeric
                        // type. For example, a byte-based enum value 3 becomes the byte 3.
                        if (value != null && convertEnums)
                        {
                            if (value.GetType().IsEnum)
                            {
                                Type underlyingType = Enum.GetUnderlyingType(value.GetType());
                                value = Convert.ChangeType(value, underlyingType);
                            }
                        }

                        // Without that conversion, an enum bound for DbType 9 is unboxed to int.
                        // This unboxing works for enums whose underlying type is int.
                        if (value != null)
                        {
                            if (dbType.ToString() == @"9") // Int
                            {
                                if (value.GetType().IsEnum)
                                {
                                    value = (int)value;
                                }
                            }
                        }

                        // The write that every field not handled by an earlier branch reaches.
                        write.Invoke(importer, new object[] { value, dbType });
                    }
                }
            }

            // The finishing method is named Commit on some importer types and Complete on others.
            // If neither exists, the importer is only disposed by the using block.
            MethodInfo commit = CoreExtensions.GetMethodCore(importer.GetType(), "Commit");
            if (commit == null)
            {
                commit = CoreExtensions.GetMethodCore(importer.GetType(), "Complete");
            }

            if (commit != null)
            {
                commit.Invoke(importer, new object[0]);
            }
        }

        // Skipped when the import throws, so a failed import logs a start without an end.
        if (operation.IsSqlTimingEnabled())
        {
            operation.LogExecutionEnd();
        }
    }

    /// <summary>
    /// Runs the command through a data adapter and fills one DataTable per returned result set. The
    /// merge and update paths use this to read their several outputs. The adapter is disposed here,
    /// but the command stays owned by the caller.
    /// </summary>
    public virtual DataSet ExecuteDataSet(DbCommand command, BulkOperation operation, int attempt = 0)
    {
        DataSet dataSet = new DataSet();
        if (operation.IsSqlTimingEnabled())
        {
            operation.LogExecutingCommand(command);
        }

        // When the option is on, the command is unprepared before it runs.
        if (operation.UsePostgreSqlUnprepare)
        {
            ProviderCompatibility.InvokeUnprepare(command);
        }

        using (var adapter = DataAdapterFactory.CreateNpgsqlAdapter())
        {
            adapter.SelectCommand = command;
            adapter.Fill(dataSet);
        }

        if (operation.IsSqlTimingEnabled())
        {
            // The log records how many result sets came back, for example `3 tables`.
            operation.LogExecutedCommand(command, dataSet.Tables.Count.ToString() + @" tables");
        }

        return dataSet;
    }

    /// <summary>
    /// Same flow as ExecuteDataSet, but it fills a single DataTable. DataAdapter.Fill(DataTable)
    /// loads only the first result set, and the log records its row count.
    /// </summary>
    public virtual DataTable ExecuteDataTable(DbCommand command, BulkOperation operation, int attempt = 0)
    {
        DataTable table = new DataTable();
        if (operation.IsSqlTimingEnabled())
        {
            operation.LogExecutingCommand(command);
        }

        if (operation.UsePostgreSqlUnprepare)
        {
            ProviderCompatibility.InvokeUnprepare(command);
        }

        using (var adapter = DataAdapterFactory.CreateNpgsqlAdapter())
        {
            adapter.SelectCommand = command;
            adapter.Fill(table);
        }

        if (operation.IsSqlTimingEnabled())
        {
            operation.LogExecutedCommand(command, table.Rows.Count.ToString() + @" rows");
        }

        return table;
    }

    /// <summary>
    /// Executes a statement whose rows are not needed, with the same logging and unprepare steps as
    /// the table readers, and returns the driver's affected-row count.
    /// </summary>
    public virtual int ExecuteNonQuery(DbCommand command, BulkOperation operation, int attempt = 0)
    {
        if (operation.IsSqlTimingEnabled())
        {
            operation.LogExecutingCommand(command);
        }

        if (operation.UsePostgreSqlUnprepare)
        {
            ProviderCompatibility.InvokeUnprepare(command);
        }

        int rowsAffected;
        // The test switch goes through the async path but blocks on .Result, so any failure
        // surfaces wrapped in an AggregateException instead of the plain driver exception.
        if (operation.TestExecuteAsync)
        {
            rowsAffected = ExecuteNonQueryAsync(command, operation, attempt).Result;
        }
        else
        {
            rowsAffected = command.ExecuteNonQuery();
        }

        if (operation.IsSqlTimingEnabled())
        {
            operation.LogExecutedCommand(command, rowsAffected.ToString());
        }

        return rowsAffected;
    }

    /// <summary>
    /// Only executes the command; logging and unprepare stay with ExecuteNonQuery.
    /// ConfigureAwait(false) keeps the continuation off the captured context, which lets the
    /// blocking .Result caller complete.
    /// </summary>
    public async Task<int> ExecuteNonQueryAsync(DbCommand command, BulkOperation operation, int attempt = 0)
    {
        return await command.ExecuteNonQueryAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Virtual entry point used by ProcessKindSeven. It copies into batch.TableName rather than the
    /// mapped table.
    /// </summary>
    public virtual void ExecuteBinaryImport(BulkBatch batch)
    {
        WriteBinaryRows(batch, batch.Adapter.Connection, batch.Transaction, 0);
    }

    /// <summary>
    /// Same COPY streaming as ImportBinaryRows, but aimed at batch.TableName and using SourceName
    /// for the column list. Delete operations send Sequences, or Fallbacks when Sequences is empty;
    /// every other action sends Overrides. It also writes DateTimeOffset values and jsonb columns
    /// specially. It returns true when the import finishes, and failures surface as exceptions.
    /// </summary>
    public bool WriteBinaryRows(BulkBatch batch, DbConnection connection, DbTransaction transaction, int attempt = 0)
    {
        bool convertEnums = default, useNodaTime = default;
        object dbType = default;
        string udtTypeName = default;
        BulkOperation operation = batch.Operation;
        List<BulkColumnInfo> columns = (operation.ActionType == BulkOperationActionType.Delete ? (operation.Context.Sequences.Count > 0 ? operation.Context.Sequences : operation.Context.Fallbacks) : operation.Context.Overrides);
        MethodInfo beginBinaryImport = CoreExtensions.GetMethodCore(connection.GetType(), "BeginBinaryImport");
        string tableName = batch.TableName;
        // Example: source names `a` and `b` with table `t1` give `COPY t1 (a,b) FROM STDIN
        // BINARY`. These names are joined without escaping.
        string columnNames = string.Join(",", columns.Select(x => x.SourceName));
        string copyCommand = string.Format(@"COPY {0} ({1}) FROM STDIN BINARY", tableName, columnNames);

        IDisposable importer = (IDisposable)beginBinaryImport.Invoke(connection, new object[] { copyCommand });
        MethodInfo startRow = CoreExtensions.GetMethodCore(importer.GetType(), "StartRow");
        MethodInfo writeMethod = CoreExtensions.GetMethodsCore(importer.GetType()).First(x => x.Name == "Write" && x.GetParameters().Length == 2);
        MethodInfo secondWriteMethod = CoreExtensions.GetMethodsCore(importer.GetType()).Where(x => x.Name == "Write" && x.GetParameters().Length == 2).Skip(1).FirstOrDefault();
        MethodInfo writeNull = CoreExtensions.GetMethodCore(importer.GetType(), "WriteNull");
        MethodInfo write = writeMethod.MakeGenericMethod(new Type[] { typeof(object) });
        MethodInfo writeWithTypeName = (secondWriteMethod != null) ? secondWriteMethod.MakeGenericMethod(new Type[] { typeof(object) }) : null;

        convertEnums = CoreExtensions.HasNpgsqlEnumValueB(connection);
        useNodaTime = CoreExtensions.HasNpgsqlEnumValueA(connection);

        if (operation.PostgreSqlBinaryImportTimeout != default(TimeSpan))
        {
            PropertyInfo timeoutProperty = importer.GetType().GetProperty("Timeout", BindingFlags.Public | BindingFlags.Instance);
            if (timeoutProperty != null)
            {
                timeoutProperty.SetValue(importer, operation.PostgreSqlBinaryImportTimeout, null);
            }
            else
            {
                throw new Exception("Oops! The `PostgreSqlBinaryImportTimeout` option is currently incompatible with your PostgreSQL version  (only available for PostgreSQL 9.4 or higher). No Timeout property has been found for the BinaryImport class.");
            }
        }

        if (operation.IsSqlTimingEnabled())
        {
            operation.LogExecutionStart(importer);
        }

        using (importer)
        {
            IDataReader reader = batch.Mappings.ToDataReader(columns.Select(x => x.Converter), batch.Operation.OperationCancellation);
            while (reader.Read())
            {
                startRow.Invoke(importer, new object[0]);
                for (int index = 0; index < reader.FieldCount; index++)
                {
                    object value = reader.GetValue(index);
                    dbType = columns[index].SchemaColumn.DbType;
                    udtTypeName = columns[index].SchemaColumn.UdtTypeName;

                    if (dbType != null)
                    {
                        if (dbType.ToString() == @"Int")
                        {
                            dbType = 9;
                        }
                    }

                    if (value == DBNull.Value)
                    {
                        writeNull.Invoke(importer, new object[0]);
                    }
                    else if (dbType == null)
                    {
                        writeWithTypeName.Invoke(importer, new object[] { value, udtTypeName });
                    }
                    else
                    {
                        // Under DbType 26, a DateTimeOffset is written unchanged with 26 given
                        // explicitly, while a DateTime is first converted to UTC. Both skip the
                        // rest of the pipeline.
                        if (dbType.ToString() == @"26")
                        {
                            if (value is DateTimeOffset)
                            {
                                write.Invoke(importer, new object[] { value, 26 });
                                continue;
                            }
                            else if (value is DateTime)
                            {
                                write.Invoke(importer, new object[] { ((DateTime)value).ToUniversalTime(), dbType });
                                continue;
                            }
                        }

                        if (useNodaTime)
                        {
                            var valueType = (value != null) ? value.GetType() : typeof(object);

                            // Support for NodaTime
                            if (valueType.FullName.StartsWith("NodaTime."))
                            {
                                if (valueType.Name.Equals("Instant", StringComparison.OrdinalIgnoreCase))
                                {
                                    dbType = 26;
                                }
                                else if (valueType.Name.Equals("LocalDateTime", StringComparison.OrdinalIgnoreCase))
                                {
                                    dbType = 21;
                                }
                                else if (valueType.Name.Equals("LocalDate", StringComparison.OrdinalIgnoreCase))
                                {
                                    if (dbType.ToString() != @"7")
                                    {
                                        throw new Exception("Oops! The LocalDate must be mapped correctly. The current DbType is '" + dbType.ToString() + "', when '7' was expecting. You can find more information here: https://github.com/npgsql/npgsql/issues/2623#issuecomment-627622215");
                                    }
                                }
                                else
                                {
                                    throw new Exception("Oops! The current type `" + valueType.FullName + "` is not yet supported." + ExceptionMessage.PleaseReportTheIssue2());
                                }
                            }
                        }

                        if (value != null && convertEnums)
                        {
                            if (value.GetType().IsEnum)
                            {
                                Type underlyingType = Enum.GetUnderlyingType(value.GetType());
                                value = Convert.ChangeType(value, underlyingType);
                            }
                        }

                        if (value != null)
                        {
                            if (dbType.ToString() == @"9") // Int
                            {
                                if (value.GetType().IsEnum)
                                {
                                    value = (int)value;
                                }
                            }
                        }

                        // Runs after the NodaTime and enum steps, so those conversions still
                        // apply. A column whose data type name is jsonb, in any letter case, is
                        // then always written with code 36 instead of its DbType.
                        if (columns[index].SchemaColumn.DataTypeName != null)
                        {
                            if (columns[index].SchemaColumn.DataTypeName.Equals("jsonb", StringComparison.OrdinalIgnoreCase))
                            {
                                write.Invoke(importer, new object[] { value, 36 });
                                continue;
                            }
                        }

                        write.Invoke(importer, new object[] { value, dbType });
                    }
                }
            }

            MethodInfo commit = CoreExtensions.GetMethodCore(importer.GetType(), "Commit");
            if (commit == null)
            {
                commit = CoreExtensions.GetMethodCore(importer.GetType(), "Complete");
            }

            if (commit != null)
            {
                commit.Invoke(importer, new object[0]);
            }
        }

        if (operation.IsSqlTimingEnabled())
        {
            operation.LogExecutionEnd();
        }

        // A completed import always returns true.
        return true;
    }

    /// <summary>
    /// Writes values produced by the database back into the source objects. For each affected row,
    /// ZZZ_Index gives the position in batch.Mappings, and each Filters column's `_zzzinserted`
    /// value is set there through that column's Accessor. The table must already contain ZZZ_Index.
    /// The insert and update loaders add it, and the merge path adds it to staging rows.
    /// </summary>
    internal void ApplyOutputValues(BulkBatch batch, DataTable table)
    {
        BulkOperation operation = batch.Operation;

        List<Tuple<string, Accessor>> outputColumns = BuildOutputColumns(batch, table, "_zzzinserted", operation.Context.Filters);

        foreach (DataRow row in table.Rows)
        {
            // NOACTION rows were returned without being written, so their source objects keep
            // their current values.
            if (row["$action"].ToString() != "NOACTION")
            {
                int index = Convert.ToInt32(row["ZZZ_Index"]);
                foreach (Tuple<string, Accessor> outputColumn in outputColumns)
                {
                    object value = row[outputColumn.Item1];
                    batch.Mappings.SetValue(index, outputColumn.Item2, value);
                }
            }
        }
    }

    /// <summary>
    /// Routes this kind of step to the mapped-table COPY.
    /// </summary>
    public override void ProcessKindZero(BulkBatch batch)
    {
        ExecuteBulkCopy(batch);
    }

    public override void BeforeDeleteCommand(BulkBatch batch, DbCommand command)
    {
        // The delete hook pair builds its SQL here and binds its parameters in AfterDeleteCommand.
        CommandHelper.BuildDeleteCommand(batch, command);
    }

    public override void AfterDeleteCommand(BulkBatch batch, DbCommand command)
    {
        CommandHelper.ApplyParametersForUpdate(batch, command);
    }

    /// <summary>
    /// Handles the rows returned by a delete-hook command. Audit and counting run before the
    /// write-back. Unlike the insert and update loaders, no ZZZ_Index column is added here, so the
    /// returned rows must already carry it for the write-back.
    /// </summary>
    public override void PrepareDeleteTable(BulkBatch batch, DataTable table)
    {
        if (batch.Operation.Context.IsTableResolved)
        {
            batch.Table = table;
        }

        if (batch.Operation.RequiresRowsAffected)
        {
            WriteAuditEntries(batch.Operation, table);
        }

        // Materialize
        if (batch.Operation.Context.Filters.Count > 0 && batch.Operation.ActionType != BulkOperationActionType.Delete)
        {
            ApplyOutputValues(batch, table);
        }
    }

    /// <summary>
    /// Rows are loaded only when they are counted or kept as batch.Table. Otherwise the statement
    /// runs without reading results, and its count is discarded.
    /// </summary>
    public override void FinishDeleteCommand(BulkBatch batch, DbCommand command)
    {
        if (batch.Operation.RequiresRowsAffected || batch.Operation.Context.IsTableResolved)
        {
            DataTable table = ExecuteDataTable(command, batch.Operation, 0);
            PrepareDeleteTable(batch, table);
        }
        else
        {
            ExecuteNonQuery(command, batch.Operation, 0);
        }
    }

    public override void BeforeInsertCommand(BulkBatch batch, DbCommand command)
    {
        CommandHelper.BuildInsertCommand(batch, command);
    }

    public override void AfterInsertCommand(BulkBatch batch, DbCommand command)
    {
        CommandHelper.ApplyParametersForInsert(batch, command);
    }

    /// <summary>
    /// Audits the returned rows, then copies output values back. The insert statement returns no
    /// index, so ZZZ_Index is numbered from batch.EndIndex in row order. This relies on rows coming
    /// back in batch order. Example: EndIndex 100 and three rows give 100, 101 and 102. The column
    /// has no declared type, so it holds strings that Convert.ToInt32 parses back.
    /// </summary>
    public override void OnInsertTableLoaded(BulkBatch batch, DataTable table)
    {
        if (batch.Operation.RequiresRowsAffected)
        {
            WriteAuditEntries(batch.Operation, table);
        }

        // Materialize
        if (batch.Operation.Context.Filters.Count > 0 && batch.Operation.ActionType != BulkOperationActionType.Delete)
        {
            table.Columns.Add("ZZZ_Index");

            int index = 0;
            for (; index < table.Rows.Count; index++)
            {
                table.Rows[index]["ZZZ_Index"] = batch.EndIndex + index;
            }

            ApplyOutputValues(batch, table);
        }
    }

    /// <summary>
    /// Insert commands flagged with HasNoActionOutput return several result sets, so when results
    /// are needed they are handled by the merge reader instead of a single table.
    /// </summary>
    public override void FinishInsertCommand(BulkBatch batch, DbCommand command)
    {
        if (batch.Operation.HasNoActionOutput)
        {
            if (batch.Operation.RequiresRowsAffected || (batch.Operation.Context.Filters.Count > 0 && batch.Operation.ActionType != BulkOperationActionType.Delete))
            {
                FinishMergeCommand(batch, command);
                return;
            }
        }

        // Results are read only for counting or for copying output values back; otherwise the
        // statement just runs.
        if (batch.Operation.RequiresRowsAffected || (batch.Operation.Context.Filters.Count > 0 && batch.Operation.ActionType != BulkOperationActionType.Delete))
        {
            var table = ExecuteDataTable(command, batch.Operation, 0);
            OnInsertTableLoaded(batch, table);
        }
        else
        {
            ExecuteNonQuery(command, batch.Operation, 0);
        }
    }

    public override void BeforeMergeCommand(BulkBatch batch, DbCommand command)
    {
        // The merge hook pair builds its SQL here and binds its parameters in AfterMergeCommand.
        CommandHelper.BuildMergeCommand(batch, command);
    }

    public override void AfterMergeCommand(BulkBatch batch, DbCommand command)
    {
        CommandHelper.ApplyParametersForDelete(batch, command);
    }

    /// <summary>
    /// Reads a merge-style result. With one result set it is the output. With two, the first holds
    /// rows returned with their index, and the second holds staging rows that need an index
    /// assigned. With three or more, the second is the output, the first supplies old key values,
    /// and the last is staging. Once staging rows have indexes they are appended to the output,
    /// which is then kept, audited and written back.
    /// </summary>
    public override void FinishMergeCommand(BulkBatch batch, DbCommand command)
    {
        if (batch.Operation.RequiresRowsAffected || (batch.Operation.Context.Filters.Count > 0 && batch.Operation.ActionType != BulkOperationActionType.Delete))
        {
            DataSet dataSet = ExecuteDataSet(command, batch.Operation, 0);
            DataTable outputTable = dataSet.Tables[0];
            // With three or more result sets, the second one is the output.
            if (dataSet.Tables.Count > 2)
            {
                outputTable = dataSet.Tables[1];
            }

            // With an `InsertStagingTableFilterFormula` filter, the staging rows are matched through the returned indexes
            bool useFilter = batch.Operation.ActionType == BulkOperationActionType.Insert && !string.IsNullOrEmpty(batch.Operation.InsertStagingTableFilterFormula);

            // A single result set already carries its indexes and needs no staging work.
            if (dataSet.Tables.Count > 1)
            {
                bool useIndexSet;
                if (batch.Operation.ActionType == BulkOperationActionType.Merge)
                {
                    // For Merge, indexes are matched as a set when a matched-and formula is set or
                    // when Joins or Projections are non-empty. Synchronize uses its own formula
                    // with Errors or Results. Other actions walk the sorted output instead.
                    useIndexSet = !string.IsNullOrEmpty(batch.Operation.MergeMatchedAndFormulaSetting) || batch.Operation.Context.Joins.Count > 0 || batch.Operation.Context.Projections.Count > 0;
                }
                else if (batch.Operation.ActionType == BulkOperationActionType.Synchronize)
                {
                    useIndexSet = !string.IsNullOrEmpty(batch.Operation.SynchronizeMatchedAndFormulaSetting) || batch.Operation.Context.Errors.Count > 0 || batch.Operation.Context.Results.Count > 0;
                }
                else
                {
                    useIndexSet = false;
                }

                useIndexSet |= useFilter;

                DataTable insertedTable = dataSet.Tables[0];
                DataTable stagingTable = dataSet.Tables[dataSet.Tables.Count - 1];
                // An int column, so indexes assigned below are stored as numbers.
                stagingTable.Columns.Add("ZZZ_Index", typeof(int));
                int outputPosition = 0;
                int stagingPosition = 0;

                int firstIndex = batch.EndIndex;

                try
                {
                    if (useIndexSet)
                    {
                        HashSet<int> returnedIndexes = new HashSet<int>();
                        for (int rowIndex = 0; rowIndex < insertedTable.Rows.Count; rowIndex++)
                        {
                            returnedIndexes.Add(Convert.ToInt32(insertedTable.Rows[rowIndex]["ZZZ_Index"]));
                        }

                        // Without a filter, every index from firstIndex up to lastIndex that the
                        // first result set did not return goes, in order, to the next staging row.
                        // Example: firstIndex 0, returned {0, 2} and two staging rows give
                        // lastIndex 4, so staging rows get 1 and 3.
                        int lastIndex = firstIndex + insertedTable.Rows.Count + stagingTable.Rows.Count;
                        if (stagingTable.Rows.Count > 0)
                        {
                            if (useFilter)
                            {
                                // With the insert filter formula, it is the returned indexes
                                // between firstIndex and batch.StartIndex inclusive that are
                                // handed to staging rows, in ascending order. More matches than
                                // staging rows throws.
                                for (int index = firstIndex; index <= batch.StartIndex; index++)
                                {
                                    if (returnedIndexes.Contains(index))
                                    {
                                        if (stagingTable.Rows.Count == stagingPosition)
                                        {
                                            throw new Exception("Oops! More rows than expected has been returned when using the option `InsertStagingTableFilterFormula`." + ExceptionMessage.PleaseReportTheIssue40());
                                        }

                                        stagingTable.Rows[stagingPosition]["ZZZ_Index"] = index;
                                        stagingPosition++;
                                    }
                                }
                            }
                            else
                            {
                                for (int index = firstIndex; index < lastIndex; index++)
                                {
                                    if (!returnedIndexes.Contains(index))
                                    {
                                        stagingTable.Rows[stagingPosition]["ZZZ_Index"] = index;
                                        stagingPosition++;
                                    }
                                }
                            }
                        }
                    }
                    else // Array
                    {
                        // Walks the output sorted by ZZZ_Index and hands every skipped index to
                        // the next staging row. Example: firstIndex 10, output indexes {10, 12}
                        // and one staging row give lastIndex 13. Index 10 matches the output,
                        // index 11 is missing so the staging row gets 11, and index 12 matches.
                        int lastIndex = firstIndex + outputTable.Rows.Count + stagingTable.Rows.Count;
                        var sortedRows = outputTable.Select("", "ZZZ_Index");
                        try
                        {
                            for (int index = firstIndex; index < lastIndex; index++)
                            {
                                // Steps past output rows that repeat the previous index, so
                                // duplicates are not counted as gaps.
                                while (outputPosition != firstIndex && (outputPosition < sortedRows.Length && Convert.ToInt32(sortedRows[outputPosition]["ZZZ_Index"]) == index - 1))
                                {
                                    outputPosition++;
                                }

                                if (outputPosition + stagingPosition < lastIndex)
                                {
                                    if (outputPosition < sortedRows.Length && Convert.ToInt32(sortedRows[outputPosition]["ZZZ_Index"]) == index)
                                    {
                                        outputPosition++;
                                    }
                                    else
                                    {
                                        stagingTable.Rows[stagingPosition]["ZZZ_Index"] = index;
                                        stagingPosition++;
                                    }
                                }
                            }
                        }
                        catch (IndexOutOfRangeException ex)
                        {
                            if (batch.Operation.Context.IsTableResolved)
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

                if (useFilter)
                {
                    // Merge column to staging table
                    foreach (DataColumn stagingColumn in stagingTable.Columns)
                    {
                        if (!outputTable.Columns.Contains(stagingColumn.ColumnName)) // zzz_index may already exist
                        {
                            outputTable.Columns.Add(stagingColumn.ColumnName, stagingColumn.DataType);
                        }
                    }
                }

                foreach (DataRow stagingRow in stagingTable.Rows)
                {
                    // Staging rows are appended after the returned rows, each now carrying its
                    // assigned ZZZ_Index.
                    outputTable.ImportRow(stagingRow);
                }

                if (dataSet.Tables.Count > 2) // Only with merge a potential output should be stored
                {
                    // Only when both tables have rows and counts are needed. Output rows then
                    // receive the primary keys' old values from the first result set, matched by
                    // index.
                    if (batch.Operation.RequiresRowsAffected && insertedTable.Rows.Count > 0 && outputTable.Rows.Count > 0)
                    {
                        RestoreUnchangedColumns(batch, insertedTable, outputTable);
                    }
                }
            }

            // The kept table already contains the appended staging rows.
            if (batch.Operation.Context.IsTableResolved)
            {
                batch.Table = outputTable;
            }

            if (batch.Operation.RequiresRowsAffected)
            {
                // Counting happens before write-back, the same order used by the delete and update
                // loaders.
                WriteAuditEntries(batch.Operation, outputTable);
            }

            // Materialize
            if (batch.Operation.Context.Filters.Count > 0 && batch.Operation.ActionType != BulkOperationActionType.Delete)
            {
                ApplyOutputValues(batch, outputTable);
            }
        }
        else
        {
            // No counts or write-back needed, so the statement runs without reading results.
            ExecuteNonQuery(command, batch.Operation, 0);
        }
    }

    /// <summary>
    /// Runs the builder's soft-delete statement over the full range with the operation-level
    /// transaction and timeout. Returned rows are read only to record counts and audit entries.
    /// </summary>
    public override void ProcessSynchronizeOperation(BulkBatch batch)
    {
        using (DbCommand command = batch.Adapter.Connection.CreateCommand())
        {
            command.Transaction = batch.Operation.Transaction;
            command.CommandTimeout = batch.Operation.Context.Timeout;
            CommandHelper.BuildSoftDeleteCommand(batch, command);
            CommandHelper.BindFullRangeParameters(batch, command);

            if (batch.Operation.RequiresRowsAffected)
            {
                DataTable table = ExecuteDataTable(command, batch.Operation, 0);
                if (batch.Operation.RequiresRowsAffected)
                {
                    WriteAuditEntries(batch.Operation, table);
                }
            }
            else
            {
                ExecuteNonQuery(command, batch.Operation, 0);
            }
        }
    }

    /// <summary>
    /// Fills the given command with the temporary-table creation SQL, using the batch's transaction
    /// and the context timeout.
    /// </summary>
    public override DbCommand BuildUpdateCommand(BulkBatch batch, DbCommand command)
    {
        command.Transaction = batch.Transaction;
        command.CommandTimeout = batch.Operation.Context.Timeout;
        CommandHelper.CreateTemporaryTable(batch, command);
        return command;
    }

    /// <summary>
    /// Creates the command on the batch's connection; the caller disposes it.
    /// </summary>
    public override DbCommand BuildUpdateCommand(BulkBatch batch)
    {
        DbCommand command = batch.Adapter.Connection.CreateCommand();
        command.Transaction = batch.Transaction;
        command.CommandTimeout = batch.Operation.Context.Timeout;
        return BuildUpdateCommand(batch, command);
    }

    /// <summary>
    /// Uses a fresh command only as a text buffer. It returns the unique-index SQL, then a newline,
    /// then the clustered-index SQL, and never executes anything.
    /// </summary>
    public string BuildTempTableSql(BulkBatch batch)
    {
        DbCommand command = batch.Adapter.Connection.CreateCommand();
        CommandHelper.AppendUniqueIndexCommand(batch, command);
        command.CommandText += Environment.NewLine;
        CommandHelper.AppendClusterIndexCommand(batch, command);
        return command.CommandText;
    }

    /// <summary>
    /// Creates the temporary table in one statement. Index SQL is appended only when the target is
    /// not SqlAzure, the clustered index is not disabled and the transaction is not Snapshot. No
    /// transaction counts as not Snapshot.
    /// </summary>
    public override void ProcessKindFour(BulkBatch batch)
    {
        bool isSnapshot = false;
        using (DbCommand command = BuildUpdateCommand(batch))
        {
            isSnapshot = command.Transaction != null && command.Transaction.IsolationLevel == IsolationLevel.Snapshot;

            if (!batch.Operation.Context.TargetTable.IsSqlAzure)
            {
                if (!batch.Operation.DisableTemporaryTableClusteredIndex)
                {
                    if (!isSnapshot)
                    {
                        command.CommandText += Environment.NewLine;
                        command.CommandText += BuildTempTableSql(batch);
                    }
                }
            }

            ExecuteNonQuery(command, batch.Operation, 0);
        }
    }

    /// <summary>
    /// Fills the given command with the builder's temporary-table drop SQL.
    /// </summary>
    public override DbCommand BuildDeleteCommand(BulkBatch batch, DbCommand command)
    {
        command.Transaction = batch.Transaction;
        command.CommandTimeout = batch.Operation.Context.Timeout;
        CommandHelper.DropTemporaryTable(batch, command);
        return command;
    }

    public override DbCommand BuildDeleteCommand(BulkBatch batch)
    {
        DbCommand command = batch.Adapter.Connection.CreateCommand();
        command.Transaction = batch.Transaction;
        command.CommandTimeout = batch.Operation.Context.Timeout;
        return BuildDeleteCommand(batch, command);
    }

    /// <summary>
    /// Drops the temporary table with a freshly built command, ignoring the affected-row count.
    /// </summary>
    public override void ProcessKindSix(BulkBatch batch)
    {
        using (DbCommand command = BuildDeleteCommand(batch))
        {
            ExecuteNonQuery(command, batch.Operation, 0);
        }
    }

    /// <summary>
    /// Routes this kind of step to the batch-table COPY.
    /// </summary>
    public override void ProcessKindSeven(BulkBatch batch)
    {
        ExecuteBinaryImport(batch);
    }

    public override void BeforeUpdateCommand(BulkBatch batch, DbCommand command)
    {
        // The update hook pair builds its SQL here and binds its parameters in AfterUpdateCommand.
        CommandHelper.BuildUpdateCommand(batch, command);
    }

    public override void AfterUpdateCommand(BulkBatch batch, DbCommand command)
    {
        CommandHelper.ApplyParametersForMerge(batch, command);
    }

    /// <summary>
    /// Keeps, audits and writes back the rows returned by an update. The statement's lower-case
    /// `zzz_index` column is copied into a new `ZZZ_Index` column, which ApplyOutputValues reads.
    /// If the lower-case column is missing, the method throws before any value is copied back.
    /// </summary>
    public override void OnUpdateTableLoaded(BulkBatch batch, DataTable table)
    {
        if (batch.Operation.Context.IsTableResolved)
        {
            batch.Table = table;
        }

        if (batch.Operation.RequiresRowsAffected)
        {
            WriteAuditEntries(batch.Operation, table);
        }

        // Materialize
        if (batch.Operation.Context.Filters.Count > 0 && batch.Operation.ActionType != BulkOperationActionType.Delete)
        {
            if (!table.Columns.Contains("zzz_index"))
            {
                throw new Exception("Oops! The internal column `zzz_index` has not been found." + ExceptionMessage.PleaseReportTheIssue());
            }

            table.Columns.Add("ZZZ_Index");

            int index = 0;
            for (; index < table.Rows.Count; index++)
            {
                table.Rows[index]["ZZZ_Index"] = table.Rows[index]["zzz_index"];
            }

            ApplyOutputValues(batch, table);
        }
    }

    public override void FinishUpdateCommand(BulkBatch batch, DbCommand command)
    {
        // Results are loaded only for counting or for write-back; otherwise the statement runs as
        // a plain command.
        if (batch.Operation.RequiresRowsAffected || (batch.Operation.Context.Filters.Count > 0 && batch.Operation.ActionType != BulkOperationActionType.Delete))
        {
            DataSet dataSet = ExecuteDataSet(command, batch.Operation, 0);
            DataTable table = dataSet.Tables[0];
            // When counting and exactly two result sets come back, the second one is the output,
            // and the first supplies old key values matched by index. In every other case the
            // first result set is used unchanged.
            if (batch.Operation.RequiresRowsAffected && dataSet.Tables.Count == 2)
            {
                table = dataSet.Tables[1];
                RestoreUnchangedColumns(batch, dataSet.Tables[0], table);
            }

            OnUpdateTableLoaded(batch, table);
        }
        else
        {
            ExecuteNonQuery(command, batch.Operation, 0);
        }
    }

    #endregion
}
