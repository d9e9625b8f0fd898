/*
 * Runs Oracle bulk delete, insert, update and merge statements by setting the command's
 * ArrayBindCount to the batch row count, so each bound parameter carries one array of values and
 * one execution covers the whole batch. Building the SQL and binding the arrays go to the Helpers
 * builder; the Execute and Apply methods run the batch, add its row count to the operation's
 * totals, and copy returned output arrays back into the source items. InsertIfNotExists goes
 * through a private temporary table: create it, fill it with the prepared insert, copy the missing
 * rows into the destination, then drop it. A merge runs once, then reruns its statement only for
 * the rows its ZZZ_IS_UPDATED output marks as not updated, and afterwards restores the parameters,
 * command text and RowCount. BulkSynchronize throws.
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

internal class OracleBulkProvider : BulkExecutor
{
    /// <summary>
    /// Shared builder that supplies ParameterPrefix and prepares and binds every command this
    /// provider runs.
    /// </summary>
    internal OracleBulkCommandBuilder Helpers = new OracleBulkCommandBuilder();

    public override DisposableConnection CreateConnectionScope(BulkContext context)
    {
        return new EffortConnectionOpener(context.Operation);
    }

    /// <summary>
    /// Gives a blank command on the same connection, transaction and timeout; neither CommandText
    /// nor parameters are copied.
    /// </summary>
    public DbCommand CloneCommand(DbCommand command)
    {
        DbCommand clone = command.Connection.CreateCommand();
        clone.Transaction = command.Transaction;
        clone.CommandTimeout = command.CommandTimeout;
        return clone;
    }

    /// <summary>
    /// Every statement in this class runs through here, so array binding, logging and the returned
    /// count stay the same for all of them.
    /// </summary>
    public virtual int ExecuteBatch(DbCommand command, BulkOperation operation, int batchIndex = 0)
    {
        // With a RowCount of zero, ArrayBindCount is left as it is and the command runs with
        // whatever binding it already has.
        if (operation.Context.RowCount != 0)
        {
            // A custom provider's SetArrayBindCount delegate takes priority over the built-in
            // reflection paths.
            if (operation.CustomProvider != null && operation.CustomProvider.SetArrayBindCount != null)
            {
                operation.CustomProvider.SetArrayBindCount(command, operation.Context.RowCount);
            }
            else if (operation.Provider == ProviderType.HibernatingRhinosAppenderOracle
                     || operation.Provider == ProviderType.HibernatingRhinosAppenderOracleManaged
                     || operation.Provider == ProviderType.HibernatingRhinosAppenderOracleDevArt)
            {
                // For these wrapper provider types, ArrayBindCount is set on the inner command
                // that UnwrapCommand returns, not on the wrapper, and it is set by property name
                // through reflection.
                DbCommand innerCommand = CommandAccessors.UnwrapCommand(command);
                CoreExtensions.GetPropertyCore(innerCommand.GetType(), "ArrayBindCount").SetValue(innerCommand, operation.Context.RowCount, null);
            }
            else
            {
                CoreExtensions.GetPropertyCore(command.GetType(), "ArrayBindCount").SetValue(command, operation.Context.RowCount, null);
            }
        }

        // The executing and executed log calls are made only when action callbacks are registered;
        // the executed call gets the row count as text.
        if (operation.HasActionCallbacks())
            operation.LogExecutingCommand(command);

        int rowsAffected = command.ExecuteNonQuery();

        if (operation.HasActionCallbacks())
            operation.LogExecutedCommand(command, rowsAffected.ToString());

        return rowsAffected;
    }

    /// <summary>
    /// Each DataTable row carries ZZZ_INDEX, the position of its source item, plus one
    /// "_zzzinserted" column per output column; for example, ZZZ_INDEX 3 with output column Id
    /// writes row["Id_zzzinserted"] into source item 3.
    /// </summary>
    internal void ApplyInsertedValues(BulkContext context, DataTable table)
    {
        BulkOperation operation = context.Operation;

        foreach (DataRow row in table.Rows)
        {
            int index = Convert.ToInt32(row["ZZZ_INDEX"]);

            foreach (ColumnMapping2 column in operation.Context.OutputColumns)
            {
                object value = row[column.ColumnName + "_zzzinserted"];
                context.Source.SetValue(index, column.Accessor, value);
            }
        }
    }

    /// <summary>
    /// Output parameters hold one array element per row of the current slice, so row rowIndex is at
    /// rowIndex - StartIndex; EndIndex is inclusive. With StartIndex 100, row 102 of the second
    /// output column reads element 2 of the parameter named prefix + "ZZZOUTPUT_1".
    /// </summary>
    internal void ReadOutputParameters(BulkContext context, DbCommand command)
    {
        for (int rowIndex = context.StartIndex; rowIndex <= context.EndIndex; rowIndex++)
        {
            for (int columnIndex = 0; columnIndex < context.Operation.Context.OutputColumns.Count; columnIndex++)
            {
                ColumnMapping2 column = context.Operation.Context.OutputColumns[columnIndex];
                string parameterName = Helpers.ParameterPrefix + "ZZZOUTPUT_" + columnIndex.ToString();
                object parameterValue = command.Parameters[parameterName].Value;

                // The parameter value's type depends on the provider, so it is indexed through
                // dynamic rather than a fixed array type.
                object value = ((dynamic)parameterValue)[rowIndex - context.StartIndex];

                if (value == null)
                {
                    context.Source.SetValue(rowIndex, column.Accessor, DBNull.Value);
                    continue;
                }

                // Provider-specific value types expose Value and IsNull; a plain CLR value has no
                // Value property and is written as it is.
                PropertyInfo valueProperty = CoreExtensions.GetPropertyCore(value.GetType(), "Value");
                PropertyInfo isNullProperty = CoreExtensions.GetPropertyCore(value.GetType(), "IsNull");

                if (valueProperty == null)
                {
                    // When DbType equals 19, the value is a decimal and the accessor is a
                    // MemberAccessor, the decimal may be narrowed to the int or long type of the
                    // last member in the accessor chain.
                    if (column.Column != null
                        && object.Equals(column.Column.DbType, 19)
                        && value.GetType() == typeof(decimal)
                        && column.Accessor != null
                        && column.Accessor.GetType() == typeof(MemberAccessor)
                        && ((MemberAccessor)(object)column.Accessor).Members != null
                        && ((MemberAccessor)(object)column.Accessor).Members.Length != 0)
                    {
                        var accessor = (object)column.Accessor as MemberAccessor;
                        MemberInfo member = accessor.Members[accessor.Members.Length - 1];
                        Type memberType = member is PropertyInfo ? ((PropertyInfo)member).PropertyType
                            : member is FieldInfo ? ((FieldInfo)member).FieldType
                            : typeof(object);

                        string text = value.ToString();
                        int intValue;
                        long longValue;

                        // The text round trip keeps any value that int or long cannot show
                        // exactly: "42" becomes 42, but a text such as "42.0", or a number outside
                        // the range, fails the comparison and stays a decimal.
                        if (memberType == typeof(int) && int.TryParse(text, out intValue) && text == intValue.ToString())
                        {
                            value = intValue;
                        }
                        else if (memberType == typeof(long) && long.TryParse(text, out longValue) && text == longValue.ToString())
                        {
                            value = longValue;
                        }
                    }

                    context.Source.SetValue(rowIndex, column.Accessor, value);
                }
                else if (Convert.ToBoolean(isNullProperty.GetValue(value, null)))
                {
                    context.Source.SetValue(rowIndex, column.Accessor, DBNull.Value);
                }
                else
                {
                    object innerValue = valueProperty.GetValue(value, null);
                    context.Source.SetValue(rowIndex, column.Accessor, innerValue);
                }
            }
        }
    }

    public override void SetDeleteKeyParameters(BulkContext context, DbCommand command)
    {
        // The builder's PrepareDeleteCommand is called from this key-parameter step.
        Helpers.PrepareDeleteCommand(context, command);
    }

    public override void PrepareDeleteCommand(BulkContext context, DbCommand command)
    {
        // The builder's BindDeleteArrays is called from this prepare step.
        Helpers.BindDeleteArrays(context, command);
    }

    public override void ExecuteDelete(BulkContext context, DbCommand command)
    {
        // The single batch count goes into both the Affected and the Deleted totals.
        int rowsAffected = ExecuteBatch(command, context.Operation, 0);
        context.Operation.AddRowsAffected(BulkOperation.RowCountKind.Affected, rowsAffected);
        context.Operation.AddRowsAffected(BulkOperation.RowCountKind.Deleted, rowsAffected);
    }

    public override void SetInsertKeyParameters(BulkContext context, DbCommand command)
    {
        Helpers.PrepareInsertCommand(context, command);
    }

    public override void SetInsertValueParameters(BulkContext context, DbCommand command)
    {
        Helpers.BindInsertArrays(context, command);
    }

    public void ReadOutputForInsert(BulkContext context, DbCommand command)
    {
        // Output arrays are read only when output columns exist and the action is not Delete.
        if (context.Operation.Context.OutputColumns.Count > 0 && context.Operation.ActionType != BulkOperationActionType.Delete)
        {
            ReadOutputParameters(context, command);
        }
    }

    public override void ApplyInsertOutputMapping(BulkContext context, DbCommand command)
    {
        // The InsertIfNotExists path returns at once, so the output parameters are not read for it
        // and it does its own row counting.
        if (context.Operation.InsertIfNotExists)
        {
            InsertIfNotExistsViaTemp(context, command);
            return;
        }

        // The flag is taken before execution; when AuditDisabled is set but there are no output
        // columns, ReadOutputForInsert still reads nothing.
        bool readOutput = context.Operation.AuditDisabled || context.Operation.Context.OutputColumns.Count > 0;

        int rowsAffected = ExecuteBatch(command, context.Operation, 0);
        context.Operation.AddRowsAffected(BulkOperation.RowCountKind.Affected, rowsAffected);
        context.Operation.AddRowsAffected(BulkOperation.RowCountKind.Inserted, rowsAffected);

        if (readOutput)
            ReadOutputForInsert(context, command);
    }

    public void InsertIfNotExistsViaTemp(BulkContext context, DbCommand command)
    {
        BulkOperation operation = context.Operation;

        string prefix = "ORA$PTT_Z";
        // The name is the prefix plus the GUID's 32 hex digits in upper case; ORA$PTT_ is Oracle's
        // default prefix for private temporary tables, and the GUID keeps parallel calls from
        // clashing.
        string tableName = prefix + Guid.NewGuid().ToString().Replace("-", "").ToUpper();

        DbCommand createCommand = command.Connection.CreateCommand();
        createCommand.Transaction = command.Transaction;

        // ZZZ_INDEX is left out, so the temporary table has only the real table columns.
        IEnumerable<ColumnMapping2> tableColumns = operation.Context.TableColumns.Where(x => x.ColumnName != "ZZZ_INDEX");

        // Each column needs a known Oracle type to write its definition; one missing type stops
        // the whole operation with an exception.
        if (tableColumns.Any(x => x.Column == null || x.Column.OracleType == null))
            throw new Exception("Oops! One or more columns type is still not supported for the `InsertIfNotExists` options. " + ExceptionMessage.PleaseReportTheIssue39());

        string columnDefinitions = string.Join("," + Environment.NewLine, tableColumns.Select(x => "\"" + x.Column.Name + "\" " + x.Column.OracleType));

        // PRESERVE DEFINITION keeps the private temporary table through a commit, so the following
        // statements can still use it.
        createCommand.CommandText = "\r\ncreate private temporary table " + tableName + " (\r\n" + columnDefinitions + "\r\n)\r\nON COMMIT PRESERVE DEFINITION";
        ExecuteBatch(createCommand, operation, 0);

        string originalCommandText = command.CommandText;
        // The prepared insert is redirected to the temporary table by replacing every occurrence
        // of the destination name in its text, and the original text is put back once it has run.
        command.CommandText = command.CommandText.Replace(operation.Context.DestinationTableName, tableName);

        // The destination insert hint is stripped from the text aimed at the temporary table.
        if (!string.IsNullOrEmpty(operation.OracleInsertTableHintSql))
            command.CommandText = command.CommandText.Replace(operation.OracleInsertTableHintSql, "");

        ExecuteBatch(command, operation, 0);

        // The temporary table's insert count is not added to the totals; only the final copy below
        // is counted.
        command.CommandText = originalCommandText;

        // Insert the temporary table rows that are not yet in the destination
        DbCommand insertCommand = command.Connection.CreateCommand();
        insertCommand.Transaction = command.Transaction;

        // Identity columns and columns mapped with IgnoreOnInsert are not copied, so the database
        // generates or skips them.
        IEnumerable<ColumnMapping2> insertColumns = operation.Context.InsertColumns.Where(x => !x.IsIdentity && (x.Mapping == null || !x.Mapping.IgnoreOnInsert));
        string columnList = string.Join(",", insertColumns.Select(x => x.DestinationName));

        // The builder gives the primary key match between the temporary table and the destination
        // that NOT EXISTS uses to skip rows already present.
        string joinCondition = Helpers.BuildPrimaryKeyJoinWithAlias(context, tableName);

        insertCommand.CommandText = "\r\n                INSERT " + operation.OracleInsertTableHintSql + " INTO " + operation.Context.DestinationTableName + " (" + columnList + ")\r\n                SELECT " + columnList + " FROM " + tableName + "\r\n                WHERE NOT EXISTS (SELECT " + operation.OracleSelectInsertIfNotExistsTableHintSql + " 1 FROM " + operation.Context.DestinationTableName + " WHERE " + joinCondition + ")";

        int rowsAffected = ExecuteBatch(insertCommand, operation, 0);
        operation.AddRowsAffected(BulkOperation.RowCountKind.Affected, rowsAffected);
        operation.AddRowsAffected(BulkOperation.RowCountKind.Inserted, rowsAffected);

        // Drop
        DbCommand dropCommand = command.Connection.CreateCommand();
        dropCommand.Transaction = command.Transaction;
        // Dropping the table ends its use in this session once the copy has run.
        dropCommand.CommandText = "DROP TABLE " + tableName;
        ExecuteBatch(dropCommand, operation, 0);
    }

    public override void PrepareMergeCommand(BulkContext context, DbCommand command)
    {
        Helpers.PrepareMergeCommand(context, command);
    }

    public override void SetMergeValueParameters(BulkContext context, DbCommand command)
    {
        Helpers.BindMergeArrays(context, command);
    }

    public void ReadOutputForMerge(BulkContext context, DbCommand command)
    {
        if (context.Operation.Context.OutputColumns.Count > 0 && context.Operation.ActionType != BulkOperationActionType.Delete)
        {
            ReadOutputParameters(context, command);
        }
    }

    public override void ApplyMergeOutputMapping(BulkContext context, DbCommand command)
    {
        BulkOperation operation = context.Operation;
        bool readOutput = operation.AuditDisabled || operation.Context.OutputColumns.Count > 0;

        int rowsAffected = ExecuteBatch(command, operation, 0);
        operation.AddRowsAffected(BulkOperation.RowCountKind.Affected, rowsAffected);
        operation.AddRowsAffected(BulkOperation.RowCountKind.Updated, rowsAffected);

        // Each parameter's array is saved in parameter order, so positions can be matched again
        // after the parameters are filtered and reinserted.
        var originalValues = new List<Array>();
        foreach (DbParameter parameter in command.Parameters)
            originalValues.Add((Array)parameter.Value);

        // Rows that were not updated must be inserted
        var insertedIndexes = new List<int>();
        // ZZZ_IS_UPDATED holds one flag per row. Null, DBNull, a decimal zero, or a provider value
        // that is null or zero marks the row for insert; for example, flags [1, 0, null] give
        // insertedIndexes [1, 2].
        IEnumerator isUpdatedValues = ((IEnumerable)command.Parameters[Helpers.ParameterPrefix + "ZZZ_IS_UPDATED"].Value).GetEnumerator();
        int index = 0;

        while (isUpdatedValues.MoveNext())
        {
            object current = isUpdatedValues.Current;

            if (current == null || current == DBNull.Value)
            {
                insertedIndexes.Add(index);
            }
            else if (current is decimal)
            {
                if ((decimal)current == decimal.Zero)
                    insertedIndexes.Add(index);
            }
            else
            {
                dynamic flag = current;
                if (flag.IsNull || flag.IsZero)
                    insertedIndexes.Add(index);
            }

            index++;
        }

        if (insertedIndexes.Count > 0)
        {
            string originalCommandText = command.CommandText;
            int originalRowCount = operation.Context.RowCount;

            var insertedValues = new List<List<object>>();
            // Each saved array is compacted to the marked rows: [a, b, c] with indexes [1, 2]
            // becomes [b, c].
            foreach (Array values in originalValues)
            {
                var list = new List<object>();
                for (int i = 0; i < insertedIndexes.Count; i++)
                    list.Add(values.GetValue(insertedIndexes[i]));
                insertedValues.Add(list);
            }

            for (int i = 0; i < command.Parameters.Count; i++)
                command.Parameters[i].Value = insertedValues[i].ToArray();

            // RowCount shrinks to the number of marked rows, so the rerun binds only that many
            // elements.
            operation.Context.RowCount = insertedIndexes.Count;

            // The next step removes every "--" from the text, so a hint containing "--" would be
            // changed; such hints are rejected first.
            if ((!string.IsNullOrEmpty(operation.OracleMergeInsertTableHintSql) && operation.OracleMergeInsertTableHintSql.Contains("--"))
                || (!string.IsNullOrEmpty(operation.OracleMergeUpdateTableHintSql) && operation.OracleMergeUpdateTableHintSql.Contains("--")))
            {
                throw new Exception("Oops! The 'OracleMergeInsertTableHint' or 'OracleMergeUpdateTableHint' cannot contain '--'. Inline comments are automatically replaced by our library.");
            }

            // After the "--" are removed, the added prefix makes the first line an SQL line
            // comment, and the line at index 1 is used as the insert line.
            command.CommandText = "--" + command.CommandText.Replace("--", "");

            var removedParameters = new List<Tuple<int, DbParameter>>();
            string insertLine = command.CommandText.Split(new string[] { Environment.NewLine }, StringSplitOptions.None)[1];

            // An internal prefix+ZZZ parameter is kept only if it appears in the insert line; any
            // other parameter is kept if it appears there followed by "," or ")", or if an insert
            // formula refers to it. All the others are removed so the command binds only
            // placeholders it still uses.
            for (int i = 0; i < command.Parameters.Count; i++)
            {
                DbParameter parameter = command.Parameters[i];
                bool isInternal = CoreExtensions.StartsWith_InvariantCulture_Core(parameter.ParameterName, Helpers.ParameterPrefix + "ZZZ");

                if (!isInternal || CoreExtensions.IndexOf_InvariantCulture_Core(insertLine, parameter.ParameterName) != -1)
                {
                    if (isInternal
                        || CoreExtensions.IndexOf_InvariantCulture_Core(insertLine, parameter.ParameterName + ",") != -1
                        || CoreExtensions.IndexOf_InvariantCulture_Core(insertLine, parameter.ParameterName + ")") != -1)
                    {
                        continue;
                    }
                }

                if (operation.Context.ColumnMappings != null
                    && operation.Context.ColumnMappings.Any(x => !string.IsNullOrEmpty(x.FormulaInsert) && x.ReservedInsertFormula.Contains(parameter.ParameterName)))
                {
                    continue;
                }

                removedParameters.Add(new Tuple<int, DbParameter>(i, parameter));
            }

            // Parameters are removed after the scan and later reinserted in ascending original
            // order, so each goes back to its original position.
            foreach (Tuple<int, DbParameter> removed in removedParameters)
                command.Parameters.Remove(removed.Item2);

            rowsAffected = ExecuteBatch(command, operation, 0);
            operation.AddRowsAffected(BulkOperation.RowCountKind.Affected, rowsAffected);
            operation.AddRowsAffected(BulkOperation.RowCountKind.Inserted, rowsAffected);

            foreach (Tuple<int, DbParameter> removed in removedParameters)
                command.Parameters.Insert(removed.Item1, removed.Item2);

            // Each parameter gets its full-length array back; for internal ZZZ parameters, the
            // rerun's compacted results are spread back to their rows: with indexes [1, 2] and
            // returned [x, y], values[1] = x and values[2] = y.
            for (int i = 0; i < command.Parameters.Count; i++)
            {
                DbParameter parameter = command.Parameters[i];
                Array values = originalValues[i];

                if (CoreExtensions.StartsWith_InvariantCulture_Core(parameter.ParameterName, Helpers.ParameterPrefix + "ZZZ"))
                {
                    Array returnedValues = (Array)parameter.Value;
                    for (int j = 0; j < insertedIndexes.Count; j++)
                    {
                        int rowIndex = insertedIndexes[j];
                        object value = returnedValues.GetValue(j);
                        values.SetValue(value, rowIndex);
                    }
                }

                parameter.Value = values;
            }

            // Text and RowCount are restored so later reads and callers see the whole batch again.
            command.CommandText = originalCommandText;
            operation.Context.RowCount = originalRowCount;
        }

        // Outputs are read from the restored full arrays, which now cover the updated and the
        // inserted rows.
        if (readOutput)
            ReadOutputForMerge(context, command);
    }

    public override void ExecuteSynchronize(BulkContext context)
    {
        throw new Exception("BulkSynchronize is not yet supported for Oracle.");
    }

    public override void SetUpdateKeyParameters(BulkContext context, DbCommand command)
    {
        // The builder's PrepareUpdateCommand is called from this key-parameter step.
        Helpers.PrepareUpdateCommand(context, command);
    }

    public override void SetUpdateValueParameters(BulkContext context, DbCommand command)
    {
        // Value arrays for update are bound through the builder's BindSynchronizeArrays.
        Helpers.BindSynchronizeArrays(context, command);
    }

    public void ReadOutputForUpsert(BulkContext context, DbCommand command)
    {
        if (context.Operation.Context.OutputColumns.Count > 0 && context.Operation.ActionType != BulkOperationActionType.Delete)
        {
            ReadOutputParameters(context, command);
        }
    }

    public override void ApplyUpdateOutputMapping(BulkContext context, DbCommand command)
    {
        bool readOutput = context.Operation.AuditDisabled || context.Operation.Context.OutputColumns.Count > 0;

        // The single batch count goes into both the Affected and the Updated totals before any
        // output is read.
        int rowsAffected = ExecuteBatch(command, context.Operation, 0);
        context.Operation.AddRowsAffected(BulkOperation.RowCountKind.Affected, rowsAffected);
        context.Operation.AddRowsAffected(BulkOperation.RowCountKind.Updated, rowsAffected);

        if (readOutput)
            ReadOutputForUpsert(context, command);
    }
}
