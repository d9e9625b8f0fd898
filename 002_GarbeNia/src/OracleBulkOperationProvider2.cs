/*
 * Runs Oracle bulk insert, update, merge and delete batches by executing commands whose parameters
 * each hold one array per column, so a single ExecuteNonQuery processes a whole batch. For each
 * action, the Prepare and Bind hooks hand the work to the shared OracleBulkSqlBuilder. The After
 * hook executes the command through ExecuteWithArrayBind and records the affected row count. When
 * identity or output columns are requested, it then copies the output parameter arrays back into
 * the source rows. A merge runs a second pass on only the rows its first pass did not update, and
 * insert-if-not-exists stages the batch in a private temporary table before copying across the
 * rows that have no match in the destination.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Reflection;
using GarbeNia;
using GarbeNia.Internal;

/// <summary>
/// <para>The Bulk operation Provider for Oracle.</para>
/// </summary>
internal class OracleBulkOperationProvider2 : BulkOperationExecutor2
{
    /// <summary>
    /// Builds the command text and binds the column arrays for each action. Its ParameterPrefix is
    /// also used here to find internal parameters such as ZZZOUTPUT_n and ZZZ_IS_UPDATED by name,
    /// so those names must match what it generated.
    /// </summary>
    internal OracleBulkSqlBuilder SqlBuilder = new OracleBulkSqlBuilder();

    public override DisposableConnectionBase CreateSessionContext(OperationContext operationContext)
    {
        return new DefaultConnectionOpener(operationContext.BulkOperation);
    }

    /// <summary>
    /// Returns a fresh, empty command on the same connection that shares the source's transaction
    /// and timeout. The command text and parameters are not carried over.
    /// </summary>
    public DbCommand CreateCommandCopy(DbCommand sourceCommand)
    {
        var command = sourceCommand.Connection.CreateCommand();
        command.Transaction = sourceCommand.Transaction;
        command.CommandTimeout = sourceCommand.CommandTimeout;
        return command;
    }

    /// <summary>
    /// Sets the array bind count, the number of rows each array parameter carries, before
    /// executing, so that one ExecuteNonQuery covers the whole batch. When ArrayBindCount is zero,
    /// the command runs as an ordinary single execution. Returns the provider's affected-row count.
    /// </summary>
    public virtual int ExecuteWithArrayBind(DbCommand command, BulkOperation bulkOperation, int nbRow = 0)
    {
        if (bulkOperation.context.ArrayBindCount != 0)
        {
            // A caller-supplied setter takes priority over every built-in route.
            if (bulkOperation.CustomProvider != null && bulkOperation.CustomProvider.SetArrayBindCount != null)
            {
                bulkOperation.CustomProvider.SetArrayBindCount(command, bulkOperation.context.ArrayBindCount);
            }
            else if (bulkOperation.Provider == ProviderType.HibernatingRhinosAppenderOracle)
            {
                // For these provider types the property lives on the underlying provider command
                // returned by CommandFactory, not on the DbCommand passed in, so it is set through
                // reflection on that object.
                var hibernatingRhinosAppenderOracle = CommandFactory.GetProviderCommand(command);
                hibernatingRhinosAppenderOracle.GetType().GetPropertyCore("ArrayBindCount").SetValue(hibernatingRhinosAppenderOracle, bulkOperation.context.ArrayBindCount);
            }
            else if (bulkOperation.Provider == ProviderType.HibernatingRhinosAppenderOracleManaged)
            {
                var hibernatingRhinosAppenderOracleManaged = CommandFactory.GetProviderCommand(command);
                hibernatingRhinosAppenderOracleManaged.GetType().GetPropertyCore("ArrayBindCount").SetValue(hibernatingRhinosAppenderOracleManaged, bulkOperation.context.ArrayBindCount);
            }
            else if (bulkOperation.Provider == ProviderType.HibernatingRhinosAppenderOracleDevArt)
            {
                var hibernatingRhinosAppenderOracleDevArt = CommandFactory.GetProviderCommand(command);
                hibernatingRhinosAppenderOracleDevArt.GetType().GetPropertyCore("ArrayBindCount").SetValue(hibernatingRhinosAppenderOracleDevArt, bulkOperation.context.ArrayBindCount);
            }
            else
            {
                // Fallback: the command itself is expected to expose an ArrayBindCount property.
                var propertyInfo = command.GetType().GetPropertyCore("ArrayBindCount");
                propertyInfo.SetValue(command, bulkOperation.context.ArrayBindCount);
            }
        }

        // Logging wraps the execution on both sides only when stopwatch timing is enabled.
        if (bulkOperation.ShouldUseStopwatchTiming())
        {
            bulkOperation.Log_AddLogExecutingSqlCommand(command);
        }

        var result = command.ExecuteNonQuery();
        if (bulkOperation.ShouldUseStopwatchTiming())
        {
            bulkOperation.Log_AddLogExecutedSqlCommand(command, result.ToString());
        }

        return result;
    }

    /// <summary>
    /// Copies generated values from a result table back into the source. Each row's ZZZ_INDEX
    /// column gives the source row index, and each output mapping reads the column named after it
    /// plus the _zzzinserted suffix. For example, a row with ZZZ_INDEX 7 and mapping ID writes
    /// column ID_zzzinserted into source row 7.
    /// </summary>
    internal void ApplyInsertedIds(OperationContext operationContext, DataTable insertedTable)
    {
        var bulkOperation = operationContext.BulkOperation;
        var enumerator = insertedTable.Rows.GetEnumerator();
        try
        {
            while (enumerator.MoveNext())
            {
                var dataRow = (DataRow)enumerator.Current;
                var num = Convert.ToInt32(dataRow["ZZZ_INDEX"]);
                foreach (var columnMapping in bulkOperation.context.OutputMappings)
                {
                    var value = dataRow[columnMapping.Name + "_zzzinserted"];
                    operationContext.Source.SetValue(num, columnMapping.Accessor, value);
                }
            }
        }
        finally
        {
            // The enumerator is disposed only if it implements IDisposable, which mirrors what
            // foreach does.
            var disposable = enumerator as IDisposable;
            disposable?.Dispose();
        }
    }

    /// <summary>
    /// Fills the output-mapped members of source rows StartIndex through EndIndex inclusive from
    /// the output parameters' arrays. Array slot 0 corresponds to StartIndex, so with StartIndex
    /// 200, row 205 reads slot 5.
    /// </summary>
    internal void ReadOutputParameters(OperationContext operationContext, DbCommand command)
    {
        for (var i = operationContext.StartIndex; i <= operationContext.EndIndex; i++)
        {
            for (var num = 0; num < operationContext.BulkOperation.context.OutputMappings.Count; num++)
            {
                var columnMapping = operationContext.BulkOperation.context.OutputMappings[num];
                // Output parameters are named by their position in OutputMappings, so that order
                // must match the order used when the command was built.
                var paramName = SqlBuilder.ParameterPrefix + "ZZZOUTPUT_" + num.ToString();
                // Value is indexed dynamically because the array's element type depends on the
                // provider.
                dynamic values = command.Parameters[paramName].Value;
                object value = values[i - operationContext.StartIndex];
                // A null slot is written to the source as DBNull.Value.
                if (value == null)
                {
                    operationContext.Source.SetValue(i, columnMapping.Accessor, DBNull.Value);
                    continue;
                }

                // Provider value types expose Value and IsNull properties. Plain CLR values such
                // as decimal have no Value property and take the branch below.
                var propertyInfo = value.GetType().GetPropertyCore("Value");
                var propertyInfo2 = value.GetType().GetPropertyCore("IsNull");
                if (propertyInfo == null)
                {
                    // When the destination column's DbType equals 19 and the result came back as a
                    // decimal, the value is narrowed to the target member's int or long type if it
                    // converts exactly, so the setter receives the member's own type. Only a plain
                    // MemberAccessor qualifies, and its last member is the one being assigned.
                    if (columnMapping.DestinationColumn != null && object.Equals(columnMapping.DestinationColumn.DbType, 19) && value is decimal
                        && columnMapping.Accessor != null && columnMapping.Accessor.GetType() == typeof(MemberAccessor))
                    {
                        var memberAccessor = columnMapping.Accessor as MemberAccessor;
                        if (memberAccessor.Members is { Length: > 0 })
                        {
                            var value3 = memberAccessor.Members[memberAccessor.Members.Length - 1];
                            var type = value3 is PropertyInfo memberProperty ? memberProperty.PropertyType : value3 is FieldInfo memberField ? memberField.FieldType : typeof(object);
                            var text = value.ToString();
                            // This is a round-trip check. Decimal 42 has text "42", parses to 42
                            // and prints back as "42", so it becomes int 42. Text such as "42.5"
                            // fails to parse, and the decimal is kept.
                            if (type == typeof(int) && int.TryParse(text, out var num2) && text == num2.ToString())
                            {
                                value = num2;
                            }
                            else if (type == typeof(long) && long.TryParse(text, out var num3) && text == num3.ToString())
                            {
                                value = num3;
                            }
                        }
                    }

                    operationContext.Source.SetValue(i, columnMapping.Accessor, value);
                    continue;
                }

                // A provider null, where IsNull is true, is written as DBNull.Value rather than
                // unwrapped.
                var flag = Convert.ToBoolean(propertyInfo2.GetValue(value, null));
                if (flag)
                {
                    operationContext.Source.SetValue(i, columnMapping.Accessor, DBNull.Value);
                    continue;
                }

                var value4 = propertyInfo.GetValue(value, null);
                operationContext.Source.SetValue(i, columnMapping.Accessor, value4);
            }
        }
    }

    public override void PrepareDeleteCommand(OperationContext operationContext, DbCommand command)
    {
        SqlBuilder.PrepareDeleteCommand(operationContext, command);
    }

    public override void BindDeleteParameters(OperationContext operationContext, DbCommand command)
    {
        SqlBuilder.BindDeleteValues(operationContext, command);
    }

    public override void AfterDeleteCommand(OperationContext operationContext, DbCommand command)
    {
        // Delete reads no output, and the same count feeds both the general total and the deleted
        // total.
        var nbRow = ExecuteWithArrayBind(command, operationContext.BulkOperation);
        operationContext.BulkOperation.SetRowsAffected(NotificationType.CurrentTableRowsAffected, nbRow);
        operationContext.BulkOperation.SetRowsAffected(NotificationType.CurrentTableRowsAffectedDeleted, nbRow);
    }

    public override void PrepareInsertCommand(OperationContext operationContext, DbCommand command)
    {
        SqlBuilder.PrepareInsertCommand(operationContext, command);
    }

    public override void BindInsertParameters(OperationContext operationContext, DbCommand command)
    {
        SqlBuilder.BindInsertValues(operationContext, command);
    }

    /// <summary>
    /// Skips reading when there are no output mappings or the action is Delete; otherwise it
    /// delegates to ReadOutputParameters. ReadOutputAfterMerge and ReadOutputAfterUpsert apply the
    /// same guard.
    /// </summary>
    public void ReadOutputIfAny(OperationContext operationContext, DbCommand command)
    {
        if (operationContext.BulkOperation.context.OutputMappings.Count <= 0 || operationContext.BulkOperation.ActionType == BulkOperationActionType.Delete)
        {
            return;
        }

        ReadOutputParameters(operationContext, command);
    }

    public override void AfterInsertCommand(OperationContext operationContext, DbCommand command)
    {
        // Insert-if-not-exists takes a separate path and returns without reading output
        // parameters.
        if (operationContext.BulkOperation.InsertIfNotExists)
        {
            ExecuteInsertIfNotExistsViaTempTable(operationContext, command);
            return;
        }

        // The flag is computed up front, but output parameters are read only after ExecuteNonQuery
        // has filled them.
        var isIdentity = operationContext.BulkOperation.IsIdentity || operationContext.BulkOperation.context.OutputMappings.Count > 0;
        var nbRow = ExecuteWithArrayBind(command, operationContext.BulkOperation);
        operationContext.BulkOperation.SetRowsAffected(NotificationType.CurrentTableRowsAffected, nbRow);
        operationContext.BulkOperation.SetRowsAffected(NotificationType.CurrentTableRowsAffectedInserted, nbRow);
        if (isIdentity)
        {
            ReadOutputIfAny(operationContext, command);
        }
    }

    /// <summary>
    /// Stages the batch in a uniquely named private temporary table. It then inserts into the
    /// destination only the staged rows for which the NOT EXISTS condition finds no matching
    /// destination row, and finally drops the staging table. The reported count comes from that
    /// final INSERT ... SELECT, not from the staging insert.
    /// </summary>
    public void ExecuteInsertIfNotExistsViaTempTable(OperationContext operationContext, DbCommand command)
    {
        // Private temporary table names must start with the database's configured prefix, which
        // defaults to ORA$PTT_. An uppercase GUID suffix without hyphens keeps each call's table
        // distinct.
        var seed = "ORA$PTT_Z";
        var guid = Guid.NewGuid();
        var text = seed + guid.ToString().Replace("-", "").ToUpper();
        var dbCommand = command.Connection.CreateCommand();
        dbCommand.Transaction = command.Transaction;
        var enumerable = operationContext.BulkOperation.context.SourceColumns;
        // ZZZ_INDEX is an internal row-index column and is not part of the staged table.
        var source = enumerable.Where(i => i.Name != "ZZZ_INDEX");
        var source2 = source;
        // Every staged column needs a known destination type name to build the CREATE statement,
        // so a missing one aborts before anything is created.
        if (source2.Any(i => i.DestinationColumn == null || i.DestinationColumn.DataTypeName == null))
        {
            throw new Exception("Oops! One or more columns type is still not supported for the `InsertIfNotExists` options. " + ExceptionMessage.PleaseReportTheIssue39());
        }

        var separator = "," + Environment.NewLine;
        var enumerable2 = source;
        var arg = string.Join(separator, enumerable2.Select(i => "\"" + i.DestinationColumn.Name + "\" " + i.DestinationColumn.DataTypeName));
        // ON COMMIT PRESERVE DEFINITION keeps the table alive past a commit, so the DROP at the
        // end removes it explicitly.
        dbCommand.CommandText = $"\r\ncreate private temporary table {text} (\r\n{arg}\r\n)\r\nON COMMIT PRESERVE DEFINITION";
        ExecuteWithArrayBind(dbCommand, operationContext.BulkOperation);
        var commandText = command.CommandText;
        // The prepared insert is redirected to the staging table by replacing every occurrence of
        // the destination table name in its text. The insert table hint is removed as well. The
        // original text is saved and restored right after this array-bound execution.
        command.CommandText = command.CommandText.Replace(operationContext.BulkOperation.context.DestinationTableName, text);
        if (!string.IsNullOrEmpty(operationContext.BulkOperation.OracleInsertTableHintSql))
        {
            command.CommandText = command.CommandText.Replace(operationContext.BulkOperation.OracleInsertTableHintSql, "");
        }

        ExecuteWithArrayBind(command, operationContext.BulkOperation);
        command.CommandText = commandText;
        var insertCommand = command.Connection.CreateCommand();
        insertCommand.Transaction = command.Transaction;
        // Identity columns and columns marked IgnoreOnInsert are left out. The same list feeds
        // both the INSERT column list and the SELECT list, so their order matches.
        var enumerable3 = operationContext.BulkOperation.context.DestinationColumns.Where(i => !i.IsIdentity && (i.ColumnMapping == null || !i.ColumnMapping.IgnoreOnInsert));
        var includedColumns = string.Join(",", enumerable3.Select(i => i.DestinationName));
        // SqlBuilder builds this condition from the staging table name, and it forms the WHERE of
        // the NOT EXISTS test below.
        var arg2 = SqlBuilder.BuildPrimaryKeyJoinWithAlias(operationContext, text);
        insertCommand.CommandText = $"\r\n                INSERT {operationContext.BulkOperation.OracleInsertTableHintSql} INTO {operationContext.BulkOperation.context.DestinationTableName} ({includedColumns})\r\n                SELECT {includedColumns} FROM {text}\r\n                WHERE NOT EXISTS (SELECT {operationContext.BulkOperation.OracleSelectInsertIfNotExistsTableHintSql} 1 FROM {operationContext.BulkOperation.context.DestinationTableName} WHERE {arg2})";
        var num = ExecuteWithArrayBind(insertCommand, operationContext.BulkOperation);
        operationContext.BulkOperation.SetRowsAffected(NotificationType.CurrentTableRowsAffected, num);
        operationContext.BulkOperation.SetRowsAffected(NotificationType.CurrentTableRowsAffectedInserted, num);
        var dbCommand2 = command.Connection.CreateCommand();
        dbCommand2.Transaction = command.Transaction;
        dbCommand2.CommandText = "DROP TABLE " + text;
        ExecuteWithArrayBind(dbCommand2, operationContext.BulkOperation);
    }

    public override void PrepareMergeCommand(OperationContext operationContext, DbCommand command)
    {
        SqlBuilder.PrepareUpdateWithInsertCommand(operationContext, command);
    }

    public override void BindMergeParameters(OperationContext operationContext, DbCommand command)
    {
        SqlBuilder.BindMergeParameters(operationContext, command);
    }

    public void ReadOutputAfterMerge(OperationContext operationContext, DbCommand command)
    {
        if (operationContext.BulkOperation.context.OutputMappings.Count <= 0 || operationContext.BulkOperation.ActionType == BulkOperationActionType.Delete)
        {
            return;
        }

        ReadOutputParameters(operationContext, command);
    }

    /// <summary>
    /// Runs the merge once for the whole batch and counts the result as updated. The ZZZ_IS_UPDATED
    /// output array then marks which rows were not updated. If there are any, the command is run
    /// again for just those rows, with that result counted as inserted, and the results are merged
    /// back into the full-batch arrays before output is read.
    /// </summary>
    public override void AfterMergeCommand(OperationContext operationContext, DbCommand command)
    {
        var bulkOperation = operationContext.BulkOperation;
        var flag = bulkOperation.IsIdentity || bulkOperation.context.OutputMappings.Count > 0;
        var nbRow = ExecuteWithArrayBind(command, bulkOperation);
        bulkOperation.SetRowsAffected(NotificationType.CurrentTableRowsAffected, nbRow);
        bulkOperation.SetRowsAffected(NotificationType.CurrentTableRowsAffectedUpdated, nbRow);
        // Takes a snapshot of every parameter's full-batch array, in parameter order. The cast
        // requires every parameter to be array-bound, and index m here later lines up with
        // parameter m.
        var array2 = new List<Array>();
        foreach (var dbParameter2 in command.Parameters)
        {
            var dbParameter3 = (DbParameter)dbParameter2;
            array2.Add((Array)dbParameter3.Value);
        }

        var list2 = new List<int>();
        // A row counts as not updated when its flag is null, DBNull, decimal zero, or a provider
        // value whose IsNull or IsZero is true. For example, flags [1, 0, 1, null, 1] give indexes
        // [1, 3].
        var obj = ((IEnumerable)command.Parameters[SqlBuilder.ParameterPrefix + "ZZZ_IS_UPDATED"].Value).GetEnumerator();
        for (var index = 0; obj.MoveNext(); index++)
        {
            var current = obj.Current;
            if (current == null || current == DBNull.Value)
            {
                list2.Add(index);
            }
            else if (current is decimal decimalValue)
            {
                if (decimalValue == decimal.Zero)
                {
                    list2.Add(index);
                }
            }
            else
            {
                dynamic dynamicValue = current;
                if (dynamicValue.IsNull || dynamicValue.IsZero)
                {
                    list2.Add(index);
                }
            }
        }

        if (list2.Count > 0)
        {
            var commandText2 = command.CommandText;
            var bulkBatchSize = bulkOperation.context.ArrayBindCount;
            // Builds, for each parameter, a shorter list holding only the not-updated rows. With
            // indexes [1, 3], every parameter's array shrinks to its elements 1 and 3.
            var list3 = new List<List<object>>();
            var enumerator = array2.GetEnumerator();
            try
            {
                while (enumerator.MoveNext())
                {
                    var array3 = enumerator.Current;
                    var list4 = new List<object>();
                    for (var l = 0; l < list2.Count; l++)
                    {
                        list4.Add(array3.GetValue(list2[l]));
                    }

                    list3.Add(list4);
                }
            }
            finally
            {
                enumerator.Dispose();
            }

            for (var m = 0; m < command.Parameters.Count; m++)
            {
                command.Parameters[m].Value = list3[m].ToArray();
            }

            // The bind count must shrink to match the shorter arrays. The original batch size is
            // saved and restored at the end.
            bulkOperation.context.ArrayBindCount = list2.Count;
            // Hints containing "--" are rejected because every "--" in the command text is
            // stripped below, which would alter them.
            if ((!string.IsNullOrEmpty(bulkOperation.OracleMergeInsertTableHintSql) && bulkOperation.OracleMergeInsertTableHintSql.Contains("--"))
                || (!string.IsNullOrEmpty(bulkOperation.OracleMergeUpdateTableHintSql) && bulkOperation.OracleMergeUpdateTableHintSql.Contains("--")))
            {
                throw new Exception("Oops! The 'OracleMergeInsertTableHint' or 'OracleMergeUpdateTableHint' cannot contain '--'. Inline comments are automatically replaced by our library.");
            }

            // Stripping every "--" and then prefixing one turns the first line of the text into a
            // SQL line comment, so only the lines after it execute on this pass. The second line
            // is then scanned to find which parameters are still referenced.
            command.CommandText = "--" + command.CommandText.Replace("--", "");
            var list5 = new List<Tuple<int, DbParameter>>();
            var text2 = command.CommandText.Split(new string[] { Environment.NewLine }, StringSplitOptions.None)[1];
            int num2;
            // An internal ZZZ parameter is kept when its name appears in that line. Any other
            // parameter is kept when its name is followed by a comma or a closing parenthesis
            // there, or when an insert formula lists it. The rest are removed and recorded with
            // their original position.
            for (num2 = 0; num2 < command.Parameters.Count; num2++)
            {
                var parameter = command.Parameters[num2];
                var isInternalParameter = parameter.ParameterName.StartsWith_InvariantCulture_Core(SqlBuilder.ParameterPrefix + "ZZZ");
                if (!isInternalParameter || text2.IndexOf_InvariantCulture_Core(parameter.ParameterName) != -1)
                {
                    if (isInternalParameter || text2.IndexOf_InvariantCulture_Core(parameter.ParameterName + ",") != -1 || text2.IndexOf_InvariantCulture_Core(parameter.ParameterName + ")") != -1)
                    {
                        continue;
                    }
                }

                if (bulkOperation.context.ColumnMappings != null && bulkOperation.context.ColumnMappings.Any(i => !string.IsNullOrEmpty(i.FormulaInsert) && i.FormulaParameterNames.Contains(parameter.ParameterName)))
                {
                    continue;
                }

                list5.Add(new Tuple<int, DbParameter>(num2, parameter));
            }

            foreach (var item3 in list5)
            {
                // Removed before execution because the remaining statement does not reference
                // them.
                command.Parameters.Remove(item3.Item2);
            }

            nbRow = ExecuteWithArrayBind(command, bulkOperation);
            bulkOperation.SetRowsAffected(NotificationType.CurrentTableRowsAffected, nbRow);
            bulkOperation.SetRowsAffected(NotificationType.CurrentTableRowsAffectedInserted, nbRow);
            // Reinserted in ascending order of original index, so each lands back at its old
            // position and parameter m again matches array2[m].
            foreach (var item4 in list5)
            {
                command.Parameters.Insert(item4.Item1, item4.Item2);
            }

            // Restores each parameter's full-batch array. For internal ZZZ parameters, the values
            // the second pass wrote into the short array are first copied back to their original
            // rows; with indexes [1, 3], short slot 1 returns to row 3.
            for (num2 = 0; num2 < command.Parameters.Count; num2++)
            {
                var dbParameter = command.Parameters[num2];
                var array5 = array2[num2];
                if (dbParameter.ParameterName.StartsWith_InvariantCulture_Core(SqlBuilder.ParameterPrefix + "ZZZ"))
                {
                    var array4 = (Array)dbParameter.Value;
                    for (var n = 0; n < list2.Count; n++)
                    {
                        int index = list2[n];
                        var value = array4.GetValue(n);
                        array5.SetValue(value, index);
                    }
                }

                dbParameter.Value = array5;
            }

            // Text and bind count are restored, so the command and context are left as they were
            // before the second pass.
            command.CommandText = commandText2;
            bulkOperation.context.ArrayBindCount = bulkBatchSize;
        }

        // Output is read from the merged full-batch arrays, so both updated and inserted rows
        // receive their values.
        if (flag)
        {
            ReadOutputAfterMerge(operationContext, command);
        }
    }

    public override void OnActionStarting(OperationContext operationContext)
    {
        // Throws unconditionally.
        throw new Exception("BulkSynchronize is not yet supported for Oracle.");
    }

    public override void PrepareUpdateCommand(OperationContext operationContext, DbCommand command)
    {
        SqlBuilder.PrepareUpdateCommand(operationContext, command);
    }

    public override void BindUpdateParameters(OperationContext operationContext, DbCommand command)
    {
        SqlBuilder.BindSynchronizeParameters(operationContext, command);
    }

    public void ReadOutputAfterUpsert(OperationContext operationContext, DbCommand command)
    {
        if (operationContext.BulkOperation.context.OutputMappings.Count <= 0 || operationContext.BulkOperation.ActionType == BulkOperationActionType.Delete)
        {
            return;
        }

        ReadOutputParameters(operationContext, command);
    }

    /// <summary>
    /// Follows the same execute, count and read sequence as insert, but counts the rows as updated.
    /// </summary>
    public override void AfterUpdateCommand(OperationContext operationContext, DbCommand command)
    {
        var flag = operationContext.BulkOperation.IsIdentity || operationContext.BulkOperation.context.OutputMappings.Count > 0;
        var nbRow = ExecuteWithArrayBind(command, operationContext.BulkOperation);
        operationContext.BulkOperation.SetRowsAffected(NotificationType.CurrentTableRowsAffected, nbRow);
        operationContext.BulkOperation.SetRowsAffected(NotificationType.CurrentTableRowsAffectedUpdated, nbRow);
        if (flag)
        {
            ReadOutputAfterUpsert(operationContext, command);
        }
    }
}
