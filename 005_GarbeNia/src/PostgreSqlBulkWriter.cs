/*
 * Loads a batch of items into PostgreSQL with binary COPY, either straight into the destination
 * table or into a staging table, and then runs the insert, update, delete, merge and synchronize
 * commands that Helper builds. Each After* hook decides whether its command can run as a plain
 * non-query or must return result tables. It needs result tables whenever auditing
 * (IsValidationRequired) or output mappings are on. Result rows carry a position column (zzz_index
 * or ZZZ_Index) that ties each row to the item at that position in context.Iterator, and
 * AfterMerge rebuilds that position for rows that come back without it. Those rows then go to
 * WriteAuditEntries, which turns $action into counters and AuditBag entries, and to
 * WriteOutputValues, which pushes *_zzzinserted values back into the source items.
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
using GarbeNia.Internal.InformationSchema;

/// <summary>
/// The PostgreSQL side of BulkOperationProcessor. The override hooks are entered from the base
/// pipeline, and the ExecuteDataSet, ExecuteDataTable and ExecuteNonQuery helpers wrap each command
/// with optional logging and unprepare.
/// </summary>
internal class PostgreSqlBulkWriter : BulkOperationProcessor
{
    internal ParameterBinderBase2 Helper = new ParameterBinderBase2();

    /// <summary>
    /// Fills old values that the main result table lacks. Each audit column with the _zzzdeleted
    /// suffix is copied from the dtResult row with the same position into the table row. For
    /// example, a table row at position 5 takes Name_zzzdeleted from the dtResult row whose
    /// position is 5. Table rows with no partner in dtResult are left unchanged.
    /// </summary>
    internal void CopyMissingValues(BulkOperationContext context, DataTable dtResult, DataTable table)
    {

        var mapping = new Dictionary<int, DataRow>();
        var zzzIndexColumnName = "zzz_index";

        // The position column may come back in lower or upper case, and both tables must use the
        // same spelling; otherwise the method throws.
        if (!(dtResult.Columns.Contains(zzzIndexColumnName) && table.Columns.Contains(zzzIndexColumnName)))
        {
            zzzIndexColumnName = "ZZZ_Index";
            if (!(dtResult.Columns.Contains(zzzIndexColumnName) && table.Columns.Contains(zzzIndexColumnName)))
            {
                throw new Exception("Oops! The internal column `zzz_index` has not been found." + ExceptionMessage.PleaseReportTheIssue());
            }
        }

        foreach (DataRow item in dtResult.Rows)
        {
            // Dictionary.Add throws ArgumentException when two dtResult rows carry the same
            // position, so positions in dtResult must be unique.
            mapping.Add(Convert.ToInt32(item[zzzIndexColumnName]), item);
        }

        // Audit names longer than 63 characters are resolved against table's own columns, so they
        // must exist there under their full name or their truncated name.
        var list = BuildOutputColumns(context, table, "_zzzdeleted", context.BulkOperation.Context.AuditColumns);

        foreach (DataRow item in table.Rows)
        {
            DataRow itemResult = null;
            if (mapping.TryGetValue(Convert.ToInt32(item[zzzIndexColumnName]), out itemResult))
            {
                foreach (var item2 in list)
                {
                    item[item2.Item1] = itemResult[item2.Item1];
                }
            }
        }
    }

    /// <summary>
    /// Pairs each mapping's result column name (DestinationName plus suffix) with the accessor that
    /// reads or writes that member. Names of up to 63 characters are taken as they are, without
    /// checking table. Longer names must exist in table either in full or cut to their first 63
    /// characters, which matches how PostgreSQL truncates identifiers that are too long.
    /// </summary>
    internal List<Tuple<string, IAccessor>> BuildOutputColumns(BulkOperationContext context, DataTable table, string suffix, List<ColumnMapping2> listColumnAttribute)
    {
        string outputColumnName;
        bool columnFound;

        var bulkOperation = context.BulkOperation;
        var output = new List<Tuple<string, IAccessor>>();

        foreach (var item in listColumnAttribute)
        {
            columnFound = false;
            outputColumnName = item.DestinationName + suffix;
            if (outputColumnName.Length <= 63)
            {
                output.Add(new Tuple<string, IAccessor>(outputColumnName, item.Accessor));
            }
            else
            {
                // A long name that already exists in full needs no truncation.
                foreach (DataColumn column in table.Columns)
                {
                    if (column.ColumnName.Equals(outputColumnName))
                    {
                        columnFound = true;
                        break;
                    }
                }
                if (columnFound)
                {
                    output.Add(new Tuple<string, IAccessor>(outputColumnName, item.Accessor));
                    continue;
                }

                // Example: a 60-character DestinationName plus _zzzdeleted (11 characters) gives
                // 71 characters, so the search uses only its first 63.
                var outputColumnName2 = outputColumnName.Substring(0, 63);
                foreach (DataColumn column in table.Columns)
                {
                    if (column.ColumnName.Equals(outputColumnName2))
                    {
                        // Two long names that share their first 63 characters would read the same
                        // column, so the second one is rejected.
                        if (output.Any(x => x.Item1.Equals(outputColumnName2)))
                        {
                            throw new Exception("Oops! The following outputted column name '" + outputColumnName2 + "' ('" + outputColumnName + "' truncated to 63 characters) has been found more than once. " + ExceptionMessage.ContactUsForMoreInformation());
                        }

                        output.Add(new Tuple<string, IAccessor>(outputColumnName.Substring(0, 63), item.Accessor));
                        columnFound = true;
                        break;
                    }
                }
                if (!columnFound)
                {
                    throw new Exception("Oops! The following outputted name '" + outputColumnName2 + "' ('" + outputColumnName + "' truncated to 63 characters) has not been found. " + ExceptionMessage.ContactUsForMoreInformation());
                }
                // Auditing is refused for any name that had to be truncated; this check is reached
                // only after the truncated name has been found in table.
                if (bulkOperation.UseAudit)
                {
                    throw new Exception("Oops! The audit features is not supported when the column name '" + outputColumnName + "' is more than 63 characters. " + ExceptionMessage.ContactUsForMoreInformation());
                }
            }
        }
        return output;
    }

    public void OnBulkOperationStarted(BulkOperation bulkOperation)
    {
    }

    /// <summary>
    /// delayResult is always false here, so the thread always sleeps for BatchDelayInterval.
    /// </summary>
    public void SleepForDelay(BulkOperationContext context, BulkOperation bulkOperation)
    {
        var delayResult = false;
        if (!delayResult)
        {
            System.Threading.Thread.Sleep(bulkOperation.BatchDelayInterval);
        }
    }

    /// <summary>
    /// Reads the $action column of each result row. NOACTION rows are skipped and add nothing to
    /// the counters. Every other row adds one to Total, and one to Inserted, Updated or Deleted
    /// when its action matches one of those. INSERT takes new values from *_zzzinserted, DELETE
    /// takes old values from *_zzzdeleted, and UPDATE takes both; each value is keyed by the plain
    /// destination name. Date is the local time at which the row is read.
    /// </summary>
    public void WriteAuditEntries(BulkOperation bulkOperation, DataTable table)
    {
        DataRow dataRow;
        foreach (var item in table.Rows)
        {
            dataRow = (DataRow)item;

            AuditEntry auditEntry = null;
            {
                if (dataRow["$action"].ToString() == "NOACTION")
                {
                    continue;
                }
                bulkOperation.AddRowsAffected(BulkOperation.OperationKind.Total, 1);
                if (dataRow["$action"].ToString() == "INSERT")
                {
                    bulkOperation.AddRowsAffected(BulkOperation.OperationKind.Inserted, 1);
                    auditEntry = new AuditEntry()
                    {
                        TableName = bulkOperation.Context.DestinationTableName,
                        Date = DateTime.Now,
                        Action = AuditActionType.Insert,
                        Values = new List<AuditEntryItem>()
                    };
                    // Inserts, like updates and deletes, use AuditColumns.
                    foreach (var column in bulkOperation.Context.AuditColumns)
                    {
                        var val = dataRow[column.DestinationName + "_zzzinserted"];
                        auditEntry.Values.Add(new AuditEntryItem() { ColumnName = column.DestinationName, NewValue = val });
                    }
                }
                else if (dataRow["$action"].ToString() == "UPDATE")
                {
                    bulkOperation.AddRowsAffected(BulkOperation.OperationKind.Updated, 1);
                    auditEntry = new AuditEntry()
                    {
                        TableName = bulkOperation.Context.DestinationTableName,
                        Date = DateTime.Now,
                        Action = AuditActionType.Update,
                        Values = new List<AuditEntryItem>()
                    };
                    foreach (var column in bulkOperation.Context.AuditColumns)
                    {
                        var newValue = dataRow[column.DestinationName + "_zzzinserted"];
                        var oldValue = dataRow[column.DestinationName + "_zzzdeleted"];
                        auditEntry.Values.Add(new AuditEntryItem() { ColumnName = column.DestinationName, OldValue = oldValue, NewValue = newValue });
                    }
                }
                else if (dataRow["$action"].ToString() == "DELETE")
                {
                    bulkOperation.AddRowsAffected(BulkOperation.OperationKind.Deleted, 1);
                    auditEntry = new AuditEntry()
                    {
                        TableName = bulkOperation.Context.DestinationTableName,
                        Date = DateTime.Now,
                        Action = AuditActionType.Delete,
                        Values = new List<AuditEntryItem>()
                    };
                    foreach (var column in bulkOperation.Context.AuditColumns)
                    {
                        var val = dataRow[column.DestinationName + "_zzzdeleted"];
                        auditEntry.Values.Add(new AuditEntryItem() { ColumnName = column.DestinationName, OldValue = val });
                    }
                }
            }
            bulkOperation.AuditBag.Add(auditEntry);
        }
    }

    /// <summary>
    /// The other methods reach the database through context.ConnectionScope.Connection, which comes
    /// from the scope returned here.
    /// </summary>
    public override DisposableConnection CreateConnectionScope(BulkOperationContext context)
    {
        return new DefaultConnectionInitializer(context.BulkOperation);
    }

    /// <summary>
    /// Copies straight into the destination table, using the scope's connection and the active
    /// transaction.
    /// </summary>
    public virtual void ExecuteBulkCopyDirect(BulkOperationContext context)
    {
        ExecuteBinaryImport(context, context.ConnectionScope.Connection, context.ActiveTransaction);
    }

    /// <summary>
    /// Streams every item into DestinationTableName with COPY ... FROM STDIN BINARY. Identity
    /// columns are included only when InsertKeepIdentity is set. All columns are checked first, so
    /// a column without a usable type fails before any data is sent. Each value is then written
    /// with a type code that is resolved per column and cached, and the import is finished by
    /// reflection.
    /// </summary>
    public void ExecuteBinaryImport(BulkOperationContext context, DbConnection dbConnection, DbTransaction transaction)
    {
        var bulkOperation = context.BulkOperation;
        var columns = bulkOperation.InsertKeepIdentity ? bulkOperation.Context.InsertColumnsWithIdentity : bulkOperation.Context.InsertColumns;

        // A DbType whose text is "Int" is rejected, and so is a type code of int.MinValue (none
        // specified) when the column also has no UdtTypeName, because neither can be written
        // below.
        foreach (var item in columns)
        {
            var dataType = item.DestinationColumn.DbType;
            if (dataType != null)
            {
                if (dataType.ToString() == "Int")
                {
                    throw new Exception("Oops! One of the PostgreSQL columns has an unexpected `dbType == \"Int\"` value. " + ExceptionMessage.PleaseReportTheIssue40());
                }
            }

            if (item.DestinationColumn.NpgsqlDbType == int.MinValue)
            {
                if (string.IsNullOrEmpty(item.DestinationColumn.UdtTypeName))
                {
                    throw new Exception("Oops! One of the PostgreSQL columns has no specified NpgsqlDbType. " + ExceptionMessage.PleaseReportTheIssue40());
                }
            }
        }

        var tableName = bulkOperation.Context.DestinationTableName;
        // The order of this list is the order in which the reader yields values, so columns[i]
        // below describes field i.
        var destinationColumns = string.Join(",", columns.Select(x => x.DestinationColumn.EscapedName));

        var dbCopyCommandText = $"COPY {tableName} ({destinationColumns}) FROM STDIN BINARY";

        var npgsqlBinaryImporter = BulkCopyBinder.BeginNpgsqlBinaryImport(dbConnection, dbCopyCommandText);

        // IsConnectionKindTwo turns on the enum-to-underlying-type conversion and
        // IsConnectionKindOne turns on the NodaTime remapping; both are read once for each import.
        var useEnumUnderlyingType = CoreExtensions.IsConnectionKindTwo(dbConnection);
        var useNodaTimeMapping = CoreExtensions.IsConnectionKindOne(dbConnection);

        // A zero TimeSpan means no timeout was set, so the importer keeps its own default. The
        // Timeout property is found by reflection, and if it is absent the method throws instead
        // of ignoring the option.
        if (bulkOperation.PostgreSqlBinaryImportTimeout != default(TimeSpan))
        {
            var info = npgsqlBinaryImporter.GetType().GetProperty("Timeout", BindingFlags.Public | BindingFlags.Instance);
            if (info != null)
            {
                info.SetValue(npgsqlBinaryImporter, bulkOperation.PostgreSqlBinaryImportTimeout, null);
            }
            else
            {
                throw new Exception("Oops! The `PostgreSqlBinaryImportTimeout` option is currently incompatible with your PostgreSQL version (only available for PostgreSQL 9.4 or higher). No Timeout property has been found for the BinaryImport class." + ExceptionMessage.PleaseReportTheIssue11());
            }
        }

        // Timing starts before any row is streamed and ends after the importer is disposed, so it
        // covers writing as well as Commit or Complete.
        if (bulkOperation.IsStopwatchRequired())
        {
            bulkOperation.BeginSqlExecution(npgsqlBinaryImporter);
        }

        // The importer is disposed after Commit or Complete has been invoked; if reading or
        // writing throws first, it is disposed without either being called.
        using (npgsqlBinaryImporter)
        {
        var dataReader = context.Iterator.ToDataReader(columns.Select(x => x.Accessor), bulkOperation.CancellationToken);
        // Caches, for each field, the CLR type last seen and the type code chosen for it. The
        // resolution below therefore runs only for the first non-null value of a field, or when
        // that field's CLR type changes.
        var fieldType = new Tuple<Type, int>[dataReader.FieldCount];
        for (int i = 0; i < dataReader.FieldCount; i++)
        {
            fieldType[i] = null;
        }

        while (dataReader.Read())
        {
            // Every row starts with StartNpgsqlRow and then writes exactly FieldCount values,
            // nulls included, so the values stay aligned with the column list in the COPY command.
            BulkCopyBinder.StartNpgsqlRow(npgsqlBinaryImporter);
            for (int i = 0; i < dataReader.FieldCount; i++)
            {
                var value = dataReader.GetValue(i);

                if (value != null && value != DBNull.Value)
                {
                    var valueType = value.GetType();

                    if (valueType != null && (fieldType[i] == null || (fieldType[i].Item1 != valueType)))
                    {
                        var dbType = columns[i].DestinationColumn;

                        var NpgsqlDbType = dbType.NpgsqlDbType;

                        // A column with no DbType is written with its UdtTypeName instead of a
                        // type code. This path does not fill the cache, so every such value takes
                        // it again.
                        if ((dbType.DbType == null))
                        {
                            var udtTypeName = dbType.UdtTypeName;

                            BulkCopyBinder.WriteNpgsqlString(npgsqlBinaryImporter, value, udtTypeName);

                            continue;
                        }

                        // A DateTime in a column with type code 26 is converted to UTC first, and
                        // a DateTime whose Kind is Unspecified is treated as local by
                        // ToUniversalTime. It is never cached, so each value is converted on its
                        // own.
                        if (NpgsqlDbType == 26)
                        {
                            if (value is DateTime)
                            {
                                BulkCopyBinder.WriteNpgsqlInt(npgsqlBinaryImporter, ((DateTime)value).ToUniversalTime(), NpgsqlDbType);
                                continue;
                            }
                        }

                        // When this option is on, an enum is converted to its underlying integral
                        // type and written uncached. For example, a byte-based enum is written as
                        // a byte.
                        if (useEnumUnderlyingType)
                        {
                            if (valueType.IsEnum)
                            {
                                var valueTypeUnderlyingType = Enum.GetUnderlyingType(valueType);
                                value = Convert.ChangeType(value, valueTypeUnderlyingType);

                                BulkCopyBinder.WriteNpgsqlInt(npgsqlBinaryImporter, value, NpgsqlDbType);
                                continue;
                            }
                        }

                        // Without that option, an enum is cast to int only when the column's code
                        // is 9. Other enums fall through to the general write below and are
                        // cached.
                        if (valueType.IsEnum && NpgsqlDbType == 9)
                        {
                            value = (int)value;

                            BulkCopyBinder.WriteNpgsqlInt(npgsqlBinaryImporter, value, NpgsqlDbType);
                            continue;
                        }

                        // NodaTime values are recognised by their full type name. Instant is
                        // written with code 26 and LocalDateTime with code 21. LocalDate must
                        // already have code 7, and any other NodaTime type is rejected. The
                        // remapped code is the one that gets cached.
                        if (useNodaTimeMapping && valueType.FullName.StartsWith("NodaTime.", StringComparison.OrdinalIgnoreCase))
                        {
                            if (valueType.Name.Equals("Instant", StringComparison.OrdinalIgnoreCase))
                            {
                                NpgsqlDbType = 26;
                            }
                            else if (valueType.Name.Equals("LocalDateTime", StringComparison.OrdinalIgnoreCase))
                            {
                                NpgsqlDbType = 21;
                            }
                            else if (valueType.Name.Equals("LocalDate", StringComparison.OrdinalIgnoreCase))
                            {
                                if (NpgsqlDbType != 7)
                                {
                                    throw new Exception("Oops! The LocalDate must be mapped correctly. The current DbType is '" + dbType.DbType.ToString() + "', when '7' was expecting. You can find more information here: https://github.com/npgsql/npgsql/issues/2623#issuecomment-627622215");
                                }
                            }
                            else
                            {
                                throw new Exception("Oops! The current type `" + valueType.FullName + "` is not yet supported." + ExceptionMessage.PleaseReportTheIssue2());
                            }

                        }

                        // General case: the value is written with the resolved code, and the
                        // (type, code) pair is stored so later values of the same type skip
                        // straight to the cached write.
                        BulkCopyBinder.WriteNpgsqlInt(npgsqlBinaryImporter, value, NpgsqlDbType);
                        fieldType[i] = new Tuple<Type, int>(valueType, NpgsqlDbType);
                        continue;
                    }
                    // Cache hit: the value has the same CLR type as the last cached value in this
                    // field, so the stored code is reused.
                    BulkCopyBinder.WriteNpgsqlInt(npgsqlBinaryImporter, value, fieldType[i].Item2);
                }
                else
                {
                    BulkCopyBinder.WriteNpgsqlNull(npgsqlBinaryImporter);
                }
            }
        }
        // The finishing method is looked up by name, trying Commit first and then Complete, so
        // importers that expose either one work; if neither is present the method throws.
        var methodInfo = CoreExtensions.GetMethodCore(npgsqlBinaryImporter.GetType(), "Commit");
        if (methodInfo == null)
        {
            methodInfo = CoreExtensions.GetMethodCore(npgsqlBinaryImporter.GetType(), "Complete");
        }
        if (methodInfo != null)
        {
            methodInfo.Invoke(npgsqlBinaryImporter, new object[] { });
        }
        else
        {
            throw new Exception("Oops! No “Commit” or “Complete” method was found when performing a PostgreSQL BinaryImport (ExecuteBulkCopyTableDirect)." + ExceptionMessage.PleaseReportTheIssue());
        }
        }
        if (bulkOperation.IsStopwatchRequired())
        {
            bulkOperation.EndSqlExecution();
        }
    }

    /// <summary>
    /// Runs cmd through a data adapter and returns each result set as its own table, in order;
    /// AfterMerge and AfterUpdate rely on that order. With stopwatch logging on, the command is
    /// logged before it runs and the table count after. When UsePostgreSqlUnprepare is set,
    /// InvokeUnprepare is applied first.
    /// </summary>
    public virtual DataSet ExecuteDataSet(DbCommand cmd, BulkOperation bulkOperation, int i = 0)
    {
        var dataSet = new DataSet();
        if (bulkOperation.IsStopwatchRequired())
        {
            bulkOperation.LogExecutingCommand(cmd);
        }

        if (bulkOperation.UsePostgreSqlUnprepare)
        {
            OracleProviderCompat.InvokeUnprepare(cmd);
        }

        using (var da = DataAdapterFactory.CreateNpgsqlAdapter())
        {
            da.SelectCommand = cmd;
            da.Fill(dataSet);
        }

        if (bulkOperation.IsStopwatchRequired())
        {
            bulkOperation.LogExecutedCommand(cmd, dataSet.Tables.Count.ToString() + " tables");
        }
        return dataSet;
    }

    /// <summary>
    /// Works like ExecuteDataSet, except that Fill(DataTable) loads only the first result set; the
    /// log reports its row count.
    /// </summary>
    public virtual DataTable ExecuteDataTable(DbCommand cmd, BulkOperation bulkOperation, int i = 0)
    {
        var dataTable = new DataTable();
        if (bulkOperation.IsStopwatchRequired())
        {
            bulkOperation.LogExecutingCommand(cmd);
        }

        if (bulkOperation.UsePostgreSqlUnprepare)
        {
            OracleProviderCompat.InvokeUnprepare(cmd);
        }

        using (var da = DataAdapterFactory.CreateNpgsqlAdapter())
        {
            da.SelectCommand = cmd;
            da.Fill(dataTable);
        }

        if (bulkOperation.IsStopwatchRequired())
        {
            bulkOperation.LogExecutedCommand(cmd, dataTable.Rows.Count.ToString() + " rows");
        }
        return dataTable;
    }

    /// <summary>
    /// Returns the provider's affected-row count. With TestExecuteAsync the call goes through
    /// ExecuteNonQueryAsync and blocks on .Result, so an error arrives wrapped in an
    /// AggregateException rather than directly.
    /// </summary>
    public virtual int ExecuteNonQuery(DbCommand cmd, BulkOperation bulkOperation, int i = 0)
    {
        if (bulkOperation.IsStopwatchRequired())
        {
            bulkOperation.LogExecutingCommand(cmd);
        }

        if (bulkOperation.UsePostgreSqlUnprepare)
        {
            OracleProviderCompat.InvokeUnprepare(cmd);
        }

        int numberOfRowsAffected;
        if(bulkOperation.TestExecuteAsync)
        {
            numberOfRowsAffected = ExecuteNonQueryAsync(cmd, bulkOperation, i).Result;
        }
        else
        {
            numberOfRowsAffected = cmd.ExecuteNonQuery();
        }

        if (bulkOperation.IsStopwatchRequired())
        {
            bulkOperation.LogExecutedCommand(cmd, numberOfRowsAffected.ToString());
        }
        return numberOfRowsAffected;
    }

    /// <summary>
    /// ConfigureAwait(false) keeps the continuation off the caller's context, which matters because
    /// ExecuteNonQuery blocks on this task.
    /// </summary>
    public async Task<int> ExecuteNonQueryAsync(DbCommand cmd, BulkOperation bulkOperation, int i = 0)
    {
        return await cmd.ExecuteNonQueryAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Stages the current items into the temporary table named by context.TableName.
    /// </summary>
    public virtual void ExecuteTemporaryInsert(BulkOperationContext context)
    {
        InsertIntoTemporaryTable(context, context.ConnectionScope.Connection, context.ActiveTransaction, 0);
    }

    /// <summary>
    /// Uses the same streaming COPY as ExecuteBinaryImport, with three differences: it targets
    /// context.TableName using each column's StagingName, it picks the column set by action, and
    /// columns flagged IsJsonB are written with code 36. It always returns true, and failures
    /// surface as exceptions.
    /// </summary>
    public bool InsertIntoTemporaryTable(BulkOperationContext context, DbConnection dbConnection, DbTransaction transaction, int index = 0)
    {
        var bulkOperation = context.BulkOperation;
        // Delete stages only key columns, and DeleteKeyMappings take priority when there are any.
        // All other actions stage StagingColumns.
        var columns = bulkOperation.Action == BulkOperationActionType.Delete ? bulkOperation.Context.DeleteKeyMappings.Count > 0 ? bulkOperation.Context.DeleteKeyMappings : bulkOperation.Context.PrimaryKeyMappings : bulkOperation.Context.StagingColumns;

        // Uses the same per-column checks as the direct import, so a column without a usable type
        // fails before the staging COPY starts.
        foreach (var item in columns)
            {
            var dataType = item.DestinationColumn.DbType;
            if (dataType != null)
            {
                if (dataType.ToString() == "Int")
                {
                    throw new Exception("Oops! One of the PostgreSQL columns has an unexpected `dbType == \"Int\"` value. " + ExceptionMessage.PleaseReportTheIssue40());
                }
            }

            if (item.DestinationColumn.NpgsqlDbType == int.MinValue)
            {
                if (string.IsNullOrEmpty(item.DestinationColumn.UdtTypeName))
                {
                    throw new Exception("Oops! One of the PostgreSQL columns has no specified NpgsqlDbType. " + ExceptionMessage.PleaseReportTheIssue40());
                }
            }
            }

        var tableName = context.TableName;
        var destinationColumns = string.Join(",", columns.Select(x => x.StagingName));

        // The staging table receives the same binary format, and the columns are listed by
        // StagingName in the order the reader yields them.
        var dbCopyCommandText = $"COPY {tableName} ({destinationColumns}) FROM STDIN BINARY";

        var npgsqlBinaryImporter = BulkCopyBinder.BeginNpgsqlBinaryImport(dbConnection, dbCopyCommandText);

        var useEnumUnderlyingType = CoreExtensions.IsConnectionKindTwo(dbConnection);
        var useNodaTimeMapping = CoreExtensions.IsConnectionKindOne(dbConnection);

        // A timeout of zero leaves the importer's default in place; a missing Timeout property
        // throws.
        if (bulkOperation.PostgreSqlBinaryImportTimeout != default(TimeSpan))
        {
            var info = npgsqlBinaryImporter.GetType().GetProperty("Timeout", BindingFlags.Public | BindingFlags.Instance);
            if (info != null)
            {
                info.SetValue(npgsqlBinaryImporter, bulkOperation.PostgreSqlBinaryImportTimeout, null);
            }
            else
            {
                throw new Exception("Oops! The `PostgreSqlBinaryImportTimeout` option is currently incompatible with your PostgreSQL version (only available for PostgreSQL 9.4 or higher). No Timeout property has been found for the BinaryImport class.");
            }
        }

        if (bulkOperation.IsStopwatchRequired())
        {
            bulkOperation.BeginSqlExecution(npgsqlBinaryImporter);
        }

        using (npgsqlBinaryImporter)
        {
        var dataReader = context.Iterator.ToDataReader(columns.Select(x => x.Accessor), bulkOperation.CancellationToken);
        // A per-field cache of (CLR type, type code), filled only by the general write path below.
        var fieldType = new Tuple<Type, int>[dataReader.FieldCount];
        for (int i = 0; i < dataReader.FieldCount; i++)
        {
            fieldType[i] = null;
        }

        while (dataReader.Read())
        {
            // Each staged row writes exactly one value or null per staging column.
            BulkCopyBinder.StartNpgsqlRow(npgsqlBinaryImporter);
            for (int i = 0; i < dataReader.FieldCount; i++)
            {
                var value = dataReader.GetValue(i);

                if (value != null && value != DBNull.Value)
                {
                    var valueType = value.GetType();

                    if (valueType != null && (fieldType[i] == null || (fieldType[i].Item1 != valueType)))
                    {
                        var dbType = columns[i].DestinationColumn;
                        var NpgsqlDbType = dbType.NpgsqlDbType;

                        // The UDT path, the DateTime-to-UTC path and the two enum paths below do
                        // not fill the cache, so they are taken again for every value.
                        if ((dbType.DbType == null))
                        {
                            var udtTypeName = dbType.UdtTypeName;

                            BulkCopyBinder.WriteNpgsqlString(npgsqlBinaryImporter, value, udtTypeName);

                            continue;
                        }

                        if (NpgsqlDbType == 26)
                        {
                            if (value is DateTime)
                            {
                                BulkCopyBinder.WriteNpgsqlInt(npgsqlBinaryImporter, ((DateTime)value).ToUniversalTime(), NpgsqlDbType);
                                continue;
                            }
                        }

                        if (useEnumUnderlyingType)
                        {
                            if (valueType.IsEnum)
                            {
                                var valueTypeUnderlyingType = Enum.GetUnderlyingType(valueType);
                                value = Convert.ChangeType(value, valueTypeUnderlyingType);

                                BulkCopyBinder.WriteNpgsqlInt(npgsqlBinaryImporter, value, NpgsqlDbType);
                                continue;
                            }
                        }

                        if (valueType.IsEnum && NpgsqlDbType == 9)
                        {
                            value = (int)value;

                            BulkCopyBinder.WriteNpgsqlInt(npgsqlBinaryImporter, value, NpgsqlDbType);
                            continue;
                        }

                        // NodaTime remapping takes precedence: a NodaTime value in a column
                        // flagged IsJsonB keeps the remapped code and is not written with code 36.
                        if (useNodaTimeMapping && valueType.FullName.StartsWith("NodaTime.", StringComparison.OrdinalIgnoreCase))
                        {
                            if (valueType.Name.Equals("Instant", StringComparison.OrdinalIgnoreCase))
                            {
                                NpgsqlDbType = 26;
                            }
                            else if (valueType.Name.Equals("LocalDateTime", StringComparison.OrdinalIgnoreCase))
                            {
                                NpgsqlDbType = 21;
                            }
                            else if (valueType.Name.Equals("LocalDate", StringComparison.OrdinalIgnoreCase))
                            {
                                if (NpgsqlDbType != 7)
                                {
                                    throw new Exception("Oops! The LocalDate must be mapped correctly. The current DbType is '" + dbType.DbType.ToString() + "', when '7' was expecting. You can find more information here: https://github.com/npgsql/npgsql/issues/2623#issuecomment-627622215");
                                }
                            }
                            else
                            {
                                throw new Exception("Oops! The current type `" + valueType.FullName + "` is not yet supported." + ExceptionMessage.PleaseReportTheIssue2());
                            }

                        }
                        else if (dbType.IsJsonB)
                        {
                            NpgsqlDbType = 36;
                        }

                        BulkCopyBinder.WriteNpgsqlInt(npgsqlBinaryImporter, value, NpgsqlDbType);
                        fieldType[i] = new Tuple<Type, int>(valueType, NpgsqlDbType);
                        continue;
                    }
                    BulkCopyBinder.WriteNpgsqlInt(npgsqlBinaryImporter, value, fieldType[i].Item2);
                }
                else
                {
                    BulkCopyBinder.WriteNpgsqlNull(npgsqlBinaryImporter);
                }
            }
        }
        // Commit is tried first and then Complete; the importer is disposed by the using block
        // after whichever one runs.
        var methodInfo = CoreExtensions.GetMethodCore(npgsqlBinaryImporter.GetType(), "Commit");
        if (methodInfo == null)
        {
            methodInfo = CoreExtensions.GetMethodCore(npgsqlBinaryImporter.GetType(), "Complete");
        }
        if (methodInfo != null)
        {
            methodInfo.Invoke(npgsqlBinaryImporter, new object[] { });
        }
        else
        {
            throw new Exception("Oops! No “Commit” or “Complete” method was found when performing a PostgreSQL BinaryImport (ExecuteTemporaryTableInsert)." + ExceptionMessage.PleaseReportTheIssue());
        }
        }
        if (bulkOperation.IsStopwatchRequired())
        {
            bulkOperation.EndSqlExecution();
        }

        return true;
    }

    /// <summary>
    /// Pushes database-generated values back into the source items. For each row other than
    /// NOACTION, ZZZ_Index gives the item's position in context.Iterator, and each *_zzzinserted
    /// column is written through its accessor. Only the upper-case ZZZ_Index spelling is read, so
    /// the insert, update and merge paths add that column before calling here.
    /// </summary>
    internal void WriteOutputValues(BulkOperationContext context, DataTable table)
    {
        var bulkOperation = context.BulkOperation;
        var insertedColumns = BuildOutputColumns(context, table, "_zzzinserted", bulkOperation.Context.OutputMappings);

        foreach (DataRow dataRow in table.Rows)
        {
            if (dataRow["$action"].ToString() == "NOACTION")
            {
                continue;
            }

            var i = Convert.ToInt32(dataRow["ZZZ_Index"]);
            foreach (var item in insertedColumns)
            {
                var replacedValue = dataRow[item.Item1];

                context.Iterator.SetValue(i, item.Item2, replacedValue);
            }
        }
    }

    /// <summary>
    /// The default item path copies straight into the destination table with no staging.
    /// </summary>
    public override void OnItemDefault(BulkOperationContext context)
    {
        ExecuteBulkCopyDirect(context);
    }

    public override void BeforeDelete(BulkOperationContext context, DbCommand cmd)
    {
        Helper.PrepareDeleteCommand(context, cmd);
    }

    public override void OnDelete(BulkOperationContext context, DbCommand cmd)
    {
        Helper.SetDeleteParameterValues(context, cmd);
    }

    /// <summary>
    /// Post-processes delete results. It keeps them as StagingTable when a concurrency column
    /// exists and audits them when auditing is on. It writes outputs only for actions other than
    /// Delete, so a pure delete never writes back to the items.
    /// </summary>
    public override void AfterDeleteData(BulkOperationContext context, DataTable schemaTable)
    {
        if (context.BulkOperation.Context.HasConcurrencyColumn)
        {
            context.StagingTable = schemaTable;
        }

        if (context.BulkOperation.IsValidationRequired)
        {
            WriteAuditEntries(context.BulkOperation, schemaTable);
        }

        if (context.BulkOperation.Context.OutputMappings.Count > 0 && context.BulkOperation.Action != BulkOperationActionType.Delete)
        {
            WriteOutputValues(context, schemaTable);
        }
    }

    /// <summary>
    /// Rows are read back only when auditing or a concurrency column needs them; otherwise the
    /// command runs as a non-query.
    /// </summary>
    public override void AfterDelete(BulkOperationContext context, DbCommand cmd)
    {
        if (context.BulkOperation.IsValidationRequired || context.BulkOperation.Context.HasConcurrencyColumn)
        {
            var dataTable = ExecuteDataTable(cmd, context.BulkOperation, 0);
            AfterDeleteData(context, dataTable);
            return;
        }

        ExecuteNonQuery(cmd, context.BulkOperation, 0);
    }

    public override void BeforeInsert(BulkOperationContext context, DbCommand cmd)
    {
        Helper.PrepareInsertCommand(context, cmd);
    }

    public override void OnInsert(BulkOperationContext context, DbCommand cmd)
    {
        Helper.SetInsertParameterValues(context, cmd);
    }

    /// <summary>
    /// Insert results carry no position column, so positions are assigned by order. With RowCount
    /// 100 and three result rows, ZZZ_Index becomes 100, 101 and 102. This relies on the rows
    /// coming back in the same order in which the items were staged.
    /// </summary>
    public override void AfterInsertData(BulkOperationContext context, DataTable schemaTable)
    {
        if (context.BulkOperation.IsValidationRequired)
        {
            WriteAuditEntries(context.BulkOperation, schemaTable);
        }

        if (context.BulkOperation.Context.OutputMappings.Count > 0 && context.BulkOperation.Action != BulkOperationActionType.Delete)
        {
            schemaTable.Columns.Add("ZZZ_Index");
            for (int i = 0; i < schemaTable.Rows.Count; i++)
            {
                schemaTable.Rows[i]["ZZZ_Index"] = context.RowCount + i;
            }
            WriteOutputValues(context, schemaTable);
        }
    }

    /// <summary>
    /// When IsInsertAsMerge is set and auditing or output is needed, the work is handed to
    /// AfterMerge. IsInsertAsMerge without either falls through to the plain non-query at the end.
    /// </summary>
    public override void AfterInsert(BulkOperationContext context, DbCommand cmd)
    {
        var hasOutput = context.BulkOperation.Context.OutputMappings.Count > 0 && context.BulkOperation.Action != BulkOperationActionType.Delete;

        if (context.BulkOperation.IsInsertAsMerge)
        {
            if (context.BulkOperation.IsValidationRequired || hasOutput)
            {
                AfterMerge(context, cmd);
                return;
            }
        }

        DataTable dataTable;
        if (context.BulkOperation.IsValidationRequired || hasOutput)
        {
            dataTable = ExecuteDataTable(cmd, context.BulkOperation, 0);
            AfterInsertData(context, dataTable);
            return;
        }
        ExecuteNonQuery(cmd, context.BulkOperation, 0);
    }

    public override void BeforeMerge(BulkOperationContext context, DbCommand cmd)
    {
        Helper.PrepareMergeCommand(context, cmd);
    }

    public override void OnMerge(BulkOperationContext context, DbCommand cmd)
    {
        Helper.SetMergeParameterValues(context, cmd);
    }

    /// <summary>
    /// Reads the merge results and gives each returned row its item position. When there is more
    /// than one result set, the first is externalTable and the last holds rows without positions.
    /// These rows get positions either from externalTable's index set or by filling gaps against
    /// the main table, and are then appended to the main table. The combined table then feeds
    /// concurrency staging, auditing and output write-back.
    /// </summary>
    public override void AfterMerge(BulkOperationContext context, DbCommand cmd)
    {
        DataTable table = null;
        DataTable externalTable = null;
        DataTable insertPlusMergePlusOutputTable = null;
        int dataRowsIndex = 0;
        int outputRowIndex = 0;

        var bulkOperation = context.BulkOperation;

        // Fast path: with no auditing and no output mapping (or with a Delete action), the command
        // runs as a non-query and no results are read.
        if (!(bulkOperation.IsValidationRequired || bulkOperation.Context.OutputMappings.Count > 0 && bulkOperation.Action != BulkOperationActionType.Delete))
        {
            ExecuteNonQuery(cmd, bulkOperation, 0);
            return;
        }

        var dataSet = ExecuteDataSet(cmd, bulkOperation, 0);

        // With up to two result sets the first one is the main table; with three or more the
        // second one is.
        if (dataSet.Tables.Count <= 2)
        {
            table = dataSet.Tables[0];
        }
        else
        {
            table = dataSet.Tables[1];
        }

        // insertCounterFilter applies only to an Insert that has an
        // InsertStagingTableFilterFormula.
        var insertCounterFilter = bulkOperation.Action == BulkOperationActionType.Insert && !string.IsNullOrEmpty(bulkOperation.InsertStagingTableFilterFormula);
        if (dataSet.Tables.Count > 1)
        {
            // A matched-and formula or condition mapping on Merge or Synchronize, or the insert
            // filter, makes positions come from the ZZZ_Index values listed in externalTable
            // instead of from the main table.
            var hasMatchedCondition = (bulkOperation.Action == BulkOperationActionType.Merge && (!string.IsNullOrEmpty(bulkOperation.MergeMatchedAndFormula) || bulkOperation.Context.MergeMatchedAndConditionMappings.Count > 0 || bulkOperation.Context.MergeMatchedAndOneNotConditionMappings.Count > 0))
                || (bulkOperation.Action == BulkOperationActionType.Synchronize && (!string.IsNullOrEmpty(bulkOperation.SynchronizeMatchedAndFormula) || bulkOperation.Context.SynchronizeMatchedAndConditionMappings.Count > 0 || bulkOperation.Context.SynchronizeMatchedAndOneNotConditionMappings.Count > 0));
            var useIndexSet = hasMatchedCondition | insertCounterFilter;

            externalTable = dataSet.Tables[0];
            insertPlusMergePlusOutputTable = dataSet.Tables[dataSet.Tables.Count - 1];
            // Rows of the last result set carry no position, so ZZZ_Index is added here and filled
            // by one of the loops below.
            insertPlusMergePlusOutputTable.Columns.Add("ZZZ_Index", typeof(int));

            // context.RowCount is the first position that the loops below consider.
            var outputFullLength = context.RowCount;
            try
            {
                if (useIndexSet)
                {
                    var externalHashSet = new HashSet<int>();
                    for (int i = 0; i < externalTable.Rows.Count; i++)
                    {
                        externalHashSet.Add(Convert.ToInt32(externalTable.Rows[i]["ZZZ_Index"]));
                    }

                    var externalQueueLength = outputFullLength + externalTable.Rows.Count + insertPlusMergePlusOutputTable.Rows.Count;

                    if (insertPlusMergePlusOutputTable.Rows.Count > 0)
                    {
                        // Positions RowCount through BatchOffset inclusive that appear in
                        // externalTable are handed out in ascending order. With RowCount 0,
                        // BatchOffset 4 and external positions {1, 3}, output rows 0 and 1 get 1
                        // and 3. If the output rows run out while matching positions remain, the
                        // loop throws.
                        if (insertCounterFilter)
                        {
                            for (int i = outputFullLength; i <= context.BatchOffset; i++)
                            {
                                if (externalHashSet.Contains(i))
                                {
                                    if (insertPlusMergePlusOutputTable.Rows.Count == outputRowIndex)
                                    {
                                        throw new Exception("Oops! More rows than expected has been returned when using the option `InsertStagingTableFilterFormula`." + ExceptionMessage.PleaseReportTheIssue40());
                                    }

                                    insertPlusMergePlusOutputTable.Rows[outputRowIndex]["ZZZ_Index"] = i;
                                    outputRowIndex += 1;
                                }
                            }
                        }
                        else
                        {
                            // Without the filter, output rows take the positions absent from
                            // externalTable. With RowCount 0, external {1} and two output rows,
                            // the loop runs up to 3 and assigns 0 and 2. Running past the last
                            // output row raises IndexOutOfRangeException, which the outer catch
                            // rethrows with the primary-key message.
                            for (int i = outputFullLength; i < externalQueueLength; i++)
                            {
                                if (!externalHashSet.Contains(i))
                                {
                                    insertPlusMergePlusOutputTable.Rows[outputRowIndex]["ZZZ_Index"] = i;
                                    outputRowIndex += 1;
                                }
                            }
                        }
                    }
                }
                else
                {
                    // Gap-filling against the main table: its rows, sorted by ZZZ_Index, are
                    // walked alongside i. A position already present in table is consumed, and a
                    // missing one goes to the next output row. With RowCount 0, table positions
                    // {1} and two output rows, the bound is 3: i=0 is missing and goes to output
                    // row 0, i=1 matches and is consumed, and i=2 goes to output row 1.
                    var externalQueueLength = outputFullLength + table.Rows.Count + insertPlusMergePlusOutputTable.Rows.Count;
                    var selectDataRows = table.Select("", "ZZZ_Index");

                    try
                    {
                        for (int i = outputFullLength; i < externalQueueLength; i++)
                        {
                            // Sorted rows whose position equals i-1 are stepped past before i is
                            // examined, so a position repeated in table is not matched a second
                            // time.
                            while (dataRowsIndex != outputFullLength && (dataRowsIndex < selectDataRows.Length && Convert.ToInt32(selectDataRows[dataRowsIndex]["ZZZ_Index"]) == i - 1))
                            {
                                dataRowsIndex += 1;
                            }

                            // Assignments stop once consumed rows plus assigned output rows reach
                            // the bound.
                            if (dataRowsIndex + outputRowIndex < externalQueueLength)
                            {
                                if (dataRowsIndex < selectDataRows.Length && Convert.ToInt32(selectDataRows[dataRowsIndex]["ZZZ_Index"]) == i)
                                {
                                    dataRowsIndex += 1;
                                }
                                else
                                {
                                    insertPlusMergePlusOutputTable.Rows[outputRowIndex]["ZZZ_Index"] = i;
                                    outputRowIndex += 1;
                                }
                            }
                        }
                    }
                    catch (IndexOutOfRangeException ex)
                    {
                        if (bulkOperation.Context.HasConcurrencyColumn)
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

            // With the insert filter, the main table may lack columns that the output table has.
            // They are added before ImportRow, which copies only the values of columns both tables
            // share.
            if (insertCounterFilter)
            {
                foreach (DataColumn item in insertPlusMergePlusOutputTable.Columns)
                {
                    if (!table.Columns.Contains(item.ColumnName))
                    {
                        table.Columns.Add(item.ColumnName, item.DataType);
                    }
                }
            }

            // The output rows, now carrying positions, are appended to the main table, so the
            // audit and output steps below work on one combined table.
            foreach (DataRow item in insertPlusMergePlusOutputTable.Rows)
            {
                table.ImportRow(item);
            }

            // Only with three or more result sets is externalTable separate from table, so only
            // then are old values copied across.
            if (dataSet.Tables.Count > 2)
            {
                if (bulkOperation.IsValidationRequired && externalTable.Rows.Count > 0 && table.Rows.Count > 0)
                {
                    CopyMissingValues(context, externalTable, table);
                }
            }
        }

        // The combined table becomes StagingTable when a concurrency column exists, as in the
        // update and delete paths.
        if (bulkOperation.Context.HasConcurrencyColumn)
        {
            context.StagingTable = table;
        }

        if (bulkOperation.IsValidationRequired)
        {
            WriteAuditEntries(bulkOperation, table);
        }

        if (bulkOperation.Context.OutputMappings.Count > 0 && bulkOperation.Action != BulkOperationActionType.Delete)
        {
            WriteOutputValues(context, table);
        }
    }

    public override void OnItemStarting(BulkOperationContext context)
    {
        // This command runs under BulkOperation.Transaction and not ActiveTransaction. The finally block
        // disposes it even when execution or audit throws.
        DbCommand cmd = context.ConnectionScope.Connection.CreateCommand();
        try
        {
            cmd.Transaction = context.BulkOperation.Transaction;
            cmd.CommandTimeout = context.BulkOperation.Context.BatchTimeout;

            // Helper appends the synchronize delete statement, and
            // SetFullIndexRangeParameterValues binds its index-range parameters on the same
            // command.
            Helper.AddSynchronizeDeleteCommand(context, cmd);
            Helper.SetFullIndexRangeParameterValues(context, cmd);

            // With auditing on, the affected rows are read back and audited; otherwise the
            // statement runs as a non-query.
            if (context.BulkOperation.IsValidationRequired)
            {
                DataTable dataTable = ExecuteDataTable(cmd, context.BulkOperation, 0);
                if (context.BulkOperation.IsValidationRequired)
                {
                    WriteAuditEntries(context.BulkOperation, dataTable);
                }
            }
            else
            {
                ExecuteNonQuery(cmd, context.BulkOperation, 0);
            }
        }
        finally
        {
            if (cmd != null)
            {
                cmd.Dispose();
            }
        }
    }

    /// <summary>
    /// Sets the active transaction and the batch timeout, then has Helper add the temporary-table
    /// creation SQL; the command is returned without being executed.
    /// </summary>
    public override DbCommand PrepareInsertCommand(BulkOperationContext context, DbCommand cmd)
    {
        cmd.Transaction = context.ActiveTransaction;
        cmd.CommandTimeout = context.BulkOperation.Context.BatchTimeout;

        Helper.AddCreateTemporaryTable(context, cmd);

        return cmd;
    }

    /// <summary>
    /// Creates a command on the scope's connection and delegates to the overload above; the caller
    /// owns the command and disposes it.
    /// </summary>
    public override DbCommand PrepareInsertCommand(BulkOperationContext context)
    {
        DbCommand cmd = context.ConnectionScope.Connection.CreateCommand();

        cmd.Transaction = context.ActiveTransaction;
        cmd.CommandTimeout = context.BulkOperation.Context.BatchTimeout;

        return PrepareInsertCommand(context, cmd);
    }

    /// <summary>
    /// Uses a fresh command only to collect SQL text: the unique-index statement, a newline, then
    /// the cluster statement. That command is never executed here.
    /// </summary>
    public string BuildCommandText(BulkOperationContext context)
    {
        DbCommand cmd = context.ConnectionScope.Connection.CreateCommand();

        Helper.AddCreateUniqueIndexTemporaryTable(context, cmd);

        cmd.CommandText += Environment.NewLine;

        Helper.AddClusterTemporaryTable(context, cmd);

        return cmd.CommandText;
    }

    /// <summary>
    /// Creates the temporary table. The index and cluster statements are appended, so all of them
    /// run in one ExecuteNonQuery call, unless the table is marked IsSqlAzure,
    /// DisableTemporaryTableClusteredIndex is set, or the transaction runs at Snapshot isolation.
    /// </summary>
    public override void OnPassThrough(BulkOperationContext context)
    {
        bool snapshotIsolation = false;

        using (var cmd = PrepareInsertCommand(context))
        {
            snapshotIsolation = cmd.Transaction != null && cmd.Transaction.IsolationLevel == System.Data.IsolationLevel.Snapshot;

            if ((!context.BulkOperation.Context.Table.IsSqlAzure))
            {
                if ((!context.BulkOperation.DisableTemporaryTableClusteredIndex))
                {
                    if ((!snapshotIsolation))
                    {
                        cmd.CommandText += Environment.NewLine;
                        cmd.CommandText += BuildCommandText(context);
                    }
                }
            }

            ExecuteNonQuery(cmd, context.BulkOperation, 0);
        }
    }

    /// <summary>
    /// Sets the transaction and timeout, then has Helper add the drop of the temporary table.
    /// </summary>
    public override DbCommand PrepareUpdateCommand(BulkOperationContext context, DbCommand cmd)
    {
        cmd.Transaction = context.ActiveTransaction;
        cmd.CommandTimeout = context.BulkOperation.Context.BatchTimeout;

        Helper.AddDropTemporaryTable(context, cmd);

        return cmd;
    }

    public override DbCommand PrepareUpdateCommand(BulkOperationContext context)
    {
        DbCommand cmd = context.ConnectionScope.Connection.CreateCommand();

        cmd.Transaction = context.ActiveTransaction;
        cmd.CommandTimeout = context.BulkOperation.Context.BatchTimeout;

        return PrepareUpdateCommand(context, cmd);
    }

    /// <summary>
    /// Drops the temporary table in a single non-query.
    /// </summary>
    public override void OnSelectItem(BulkOperationContext context)
    {
        using (DbCommand cmd = PrepareUpdateCommand(context))
        {
            ExecuteNonQuery(cmd, context.BulkOperation, 0);
        }
    }

    /// <summary>
    /// Per-row step that stages items into the temporary table through the binary COPY.
    /// </summary>
    public override void OnRowItem(BulkOperationContext context)
    {
        ExecuteTemporaryInsert(context);
    }

    public override void BeforeUpdate(BulkOperationContext context, DbCommand cmd)
    {
        Helper.PrepareUpdateCommand(context, cmd);
    }

    public override void OnUpdate(BulkOperationContext context, DbCommand cmd)
    {
        Helper.SetUpdateParameterValues(context, cmd);
    }

    /// <summary>
    /// Update results carry their position as lower-case zzz_index. It is copied into an added
    /// ZZZ_Index column because WriteOutputValues reads only that spelling. A missing zzz_index is
    /// an error only when outputs are needed.
    /// </summary>
    public override void AfterUpdateData(BulkOperationContext context, DataTable schemaTable)
    {
        if (context.BulkOperation.Context.HasConcurrencyColumn)
        {
            context.StagingTable = schemaTable;
        }

        if (context.BulkOperation.IsValidationRequired)
        {
            WriteAuditEntries(context.BulkOperation, schemaTable);
        }

        if (context.BulkOperation.Context.OutputMappings.Count > 0 && context.BulkOperation.Action != BulkOperationActionType.Delete)
        {
            if (!schemaTable.Columns.Contains("zzz_index"))
            {
                throw new Exception("Oops! The internal column `zzz_index` has not been found." + ExceptionMessage.PleaseReportTheIssue());
            }

            schemaTable.Columns.Add("ZZZ_Index");
            for (int i = 0; i < schemaTable.Rows.Count; i++)
            {
                schemaTable.Rows[i]["ZZZ_Index"] = schemaTable.Rows[i]["zzz_index"];
            }
            WriteOutputValues(context, schemaTable);
        }
    }

    /// <summary>
    /// With auditing on and exactly two result sets, the second set is the main table and the first
    /// supplies old values through CopyMissingValues. Otherwise the first result set is used as it
    /// is.
    /// </summary>
    public override void AfterUpdate(BulkOperationContext context, DbCommand cmd)
    {
        if (context.BulkOperation.IsValidationRequired || context.BulkOperation.Context.OutputMappings.Count > 0 && context.BulkOperation.Action != BulkOperationActionType.Delete)
        {
            var dataSet = ExecuteDataSet(cmd, context.BulkOperation, 0);
            var dataTable = dataSet.Tables[0];

            if (context.BulkOperation.IsValidationRequired && dataSet.Tables.Count == 2)
            {
                dataTable = dataSet.Tables[1];
                CopyMissingValues(context, dataSet.Tables[0], dataTable);
            }

            AfterUpdateData(context, dataTable);
            return;
        }

        ExecuteNonQuery(cmd, context.BulkOperation, 0);
    }
}
