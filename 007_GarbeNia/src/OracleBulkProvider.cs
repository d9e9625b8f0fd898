/*
 * Runs Oracle bulk delete, insert, update and merge commands through array binding: each parameter
 * holds an array of values, and the context's ColumnCount sets how many array elements one
 * execution sends. The stored CommandSettingsStore builds the command text and binds the
 * parameters. Each Finish method then runs the command through ExecuteBulkCommand, adds the
 * reported counts to the operation, and copies generated column values from output parameters back
 * onto the source items. Insert-if-not-exists stages the rows in a private temporary table and
 * copies only the missing ones. Merge runs a second pass over rows that the first pass did not
 * update, and synchronize is refused.
 */
using GarbeNia;
using GarbeNia.Internal;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Reflection;

internal class OracleBulkProvider : BulkExecutor
{
    /// <summary>
    /// Builds and binds every command for this provider. It also supplies ParameterPrefix, which is
    /// used to find output and flag parameters by name, so the prefix must match the one used when
    /// binding.
    /// </summary>
    internal CommandSettingsStore Helper = new CommandSettingsStore();

    #region Base - Create Connection Handle

    public override ConnectionHolder CreateConnectionHandle(BulkContext context)
    {
        // The opener is tied to the operation, not to the whole context.
        return new ProviderConnectionOpener(context.Operation);
    }

    #endregion Base - Create Connection Handle

    #region Base - Create Command

    /// <summary>
    /// Creates a command on the same connection that shares the transaction and timeout, so extra
    /// statements join the same unit of work as the original.
    /// </summary>
    public DbCommand CreateMatchingCommand(DbCommand command)
    {
        var sqlCommand = command.Connection.CreateCommand();
        sqlCommand.Transaction = command.Transaction;
        sqlCommand.CommandTimeout = command.CommandTimeout;

        return sqlCommand;
    }

    #endregion Base - Create Command

    #region Base - Execute Non Query

    /// <summary>
    /// Sets the array bind count to ColumnCount before executing. There are three paths: a custom
    /// provider delegate, a wrapped command's inner command for the listed provider types, or the
    /// command's own ArrayBindCount property found by reflection. When ColumnCount is 0 nothing is
    /// set, and the command runs as a plain statement, such as the create and drop statements
    /// below. For example, ColumnCount 50 makes one ExecuteNonQuery send 50 rows. Logging wraps the
    /// execution, and the driver's affected count is returned unchanged.
    /// </summary>
    public virtual int ExecuteBulkCommand(DbCommand command, BulkOperation context, int retryCount = 0)
    {
        if (context.Context.ColumnCount != 0)
        {
            if (context.CustomProvider != null && context.CustomProvider.SetArrayBindCount != null)
            {
                context.CustomProvider.SetArrayBindCount(command, context.Context.ColumnCount);
            }
            else if (context.Provider == ProviderType.HibernatingRhinosAppenderOracle
                     || context.Provider == ProviderType.HibernatingRhinosAppenderOracleManaged
                     || context.Provider == ProviderType.HibernatingRhinosAppenderOracleDevArt)
            {
                // For these provider types the command given here wraps the driver command, so the
                // property has to be set on the inner command, where it exists.
                DbCommand innerCommand = CommandCloner.GetInnerCommand(command);
                CoreExtensions.GetPropertyCore(innerCommand.GetType(), "ArrayBindCount").SetValue(innerCommand, context.Context.ColumnCount, null);
            }
            else
            {
                CoreExtensions.GetPropertyCore(command.GetType(), "ArrayBindCount").SetValue(command, context.Context.ColumnCount, null);
            }
        }

        if (context.IsLoggingEnabled())
        {
            context.LogCommandExecuting(command);
        }

        int numberOfRowAffected = command.ExecuteNonQuery();

        if (context.IsLoggingEnabled())
        {
            context.LogCommandExecuted(command, numberOfRowAffected.ToString());
        }

        return numberOfRowAffected;
    }

    #endregion Base - Execute Non Query

    #region OutputDataTableQuery

    /// <summary>
    /// Copies generated values from a result table back to the source items. ZZZ_INDEX in each row
    /// gives the item's position in CurrentData. Each default column is read from a result column
    /// named after its CollationName with "_zzzinserted" appended.
    /// </summary>
    internal void ReadBackInsertedValues(BulkContext context, DataTable table)
    {
        var bulkOperation = context.Operation;

        foreach (DataRow row in table.Rows)
        {
            int insertIndex = Convert.ToInt32(row["ZZZ_INDEX"]);

            foreach (ColumnMappingState columnMapping in bulkOperation.Context.DefaultColumns)
            {
                object outputValue = row[columnMapping.CollationName + "_zzzinserted"];

                context.CurrentData.SetValue(insertIndex, columnMapping.Reference, outputValue);
            }
        }
    }

    #endregion OutputDataTableQuery

    #region Output Param Query

    /// <summary>
    /// Reads one output parameter per default column, named prefix + "ZZZOUTPUT_" + column
    /// position. Each holds an array for the current batch only, so item i maps to element i -
    /// CurrentIndex. For example, with CurrentIndex 100 and MaxIndex 149, element 0 goes to item
    /// 100 and element 49 goes to item 149; the upper bound is inclusive. A null element is stored
    /// as DBNull.
    /// </summary>
    internal void ReadOutputParameters(BulkContext context, DbCommand command)
    {
        for (int i = context.CurrentIndex; i <= context.MaxIndex; i++)
        {
            for (int j = 0; j < context.Operation.Context.DefaultColumns.Count; j++)
            {
                ColumnMappingState columnMapping = context.Operation.Context.DefaultColumns[j];
                string paramName = Helper.ParameterPrefix + "ZZZOUTPUT_" + j;

                var value = command.Parameters[paramName].Value;

                object result = ((dynamic)value)[i - context.CurrentIndex];

                if (result == null)
                {
                    context.CurrentData.SetValue(i, columnMapping.Reference, DBNull.Value);
                    continue;
                }

                // Values without a Value property are treated as plain CLR values. Provider value
                // types are read through their IsNull and Value properties.
                var propertyValue = CoreExtensions.GetPropertyCore(result.GetType(), "Value");
                var propertyIsNull = CoreExtensions.GetPropertyCore(result.GetType(), "IsNull");

                if (propertyValue == null)
                {
                    // This branch applies only to a schema column whose DbType equals 19 and a
                    // decimal result. The target member type comes from the last member of the
                    // accessor chain.
                    if (columnMapping.SchemaColumn != null && object.Equals(columnMapping.SchemaColumn.DbType, 19)
                        && result != null && result.GetType() == typeof(decimal)
                        && columnMapping.Reference != null && columnMapping.Reference.GetType() == typeof(MemberAccessor)
                        && ((MemberAccessor)(object)columnMapping.Reference).Members != null
                        && ((MemberAccessor)(object)columnMapping.Reference).Members.Length != 0)
                    {
                        var accessor = (MemberAccessor)(object)columnMapping.Reference;
                        MemberInfo memberInfo = accessor.Members[accessor.Members.Length - 1];

                        var memberType = (memberInfo is PropertyInfo ? ((PropertyInfo)memberInfo).PropertyType : (memberInfo is FieldInfo ? ((FieldInfo)memberInfo).FieldType : typeof(object)));

                        var propertyAsString = result.ToString();

                        // If the member is an int or a long and the value fits exactly, map it as such
                        if (memberType == typeof(int))
                        {
                            // The round-trip text check narrows only exact integers. Decimal 42
                            // gives "42" and becomes int 42. Decimal 42.0 gives "42.0", which
                            // int.TryParse rejects, and 3000000000 overflows int; both stay
                            // decimal.
                            if (int.TryParse(propertyAsString, out int newIntVal) && propertyAsString == newIntVal.ToString())
                            {
                                result = newIntVal;
                            }
                        }
                        else if (memberType == typeof(long))
                        {
                            if (long.TryParse(propertyAsString, out long newLongVal) && propertyAsString == newLongVal.ToString())
                            {
                                result = newLongVal;
                            }
                        }
                    }

                    context.CurrentData.SetValue(i, columnMapping.Reference, result);
                    continue;
                }

                // A null provider value becomes DBNull instead of the wrapped default.
                if (Convert.ToBoolean(propertyIsNull.GetValue(result, null)))
                {
                    context.CurrentData.SetValue(i, columnMapping.Reference, DBNull.Value);
                    continue;
                }

                var propertyValueGet = propertyValue.GetValue(result, null);

                context.CurrentData.SetValue(i, columnMapping.Reference, propertyValueGet);
            }
        }
    }

    #endregion Output Param Query

    #region Delete

    public override void PrepareDeleteCommand(BulkContext context, DbCommand command)
    {
        Helper.PrepareDeleteCommand(context, command);
    }

    public override void BindDeleteParameters(BulkContext context, DbCommand command)
    {
        Helper.BindDeleteParameters(context, command);
    }

    public override void FinishDeleteCommand(BulkContext context, DbCommand command)
    {
        // The single array-bound execution reports the total for the whole batch, and that total
        // counts as both affected and deleted.
        int number = ExecuteBulkCommand(command, context.Operation, 0);

        context.Operation.AddAffectedRows(BulkOperation.AffectedRowKind.Affected, number);
        context.Operation.AddAffectedRows(BulkOperation.AffectedRowKind.Deleted, number);
    }

    #endregion Delete

    #region Insert

    public override void PrepareInsertCommand(BulkContext context, DbCommand command)
    {
        Helper.PrepareInsertCommand(context, command);
    }

    public override void BindInsertParameters(BulkContext context, DbCommand command)
    {
        Helper.BindInsertParameters(context, command);
    }

    public void ReadOutputValuesIfAny(BulkContext context, DbCommand command)
    {
        // Reads output values only when generated columns exist and the action is not a delete.
        if (context.Operation.Context.DefaultColumns.Count > 0 && context.Operation.ActionType != BulkOperationActionType.Delete)
        {
            ReadOutputParameters(context, command);
        }
    }

    public override void FinishInsertCommand(BulkContext context, DbCommand command)
    {
        // Insert-if-not-exists replaces the normal insert path completely, including the output
        // value read.
        if (context.Operation.InsertIfNotExists)
        {
            ExecuteInsertIfNotExists(context, command);
            return;
        }

        // Output parameters are read when generated columns exist or IsAuditEnabled is set. The read
        // itself still requires at least one generated column.
        bool mustUpdate = context.Operation.IsAuditEnabled || context.Operation.Context.DefaultColumns.Count > 0;

        // The count is added before output values are read, so it is recorded even if reading the
        // output parameters fails.
        int number = ExecuteBulkCommand(command, context.Operation, 0);

        context.Operation.AddAffectedRows(BulkOperation.AffectedRowKind.Affected, number);
        context.Operation.AddAffectedRows(BulkOperation.AffectedRowKind.Inserted, number);

        if (mustUpdate)
        {
            ReadOutputValuesIfAny(context, command);
        }
    }

    #endregion Insert

    #region Merge Insert If Not Exists

    /// <summary>
    /// Runs in three steps on the same connection and transaction. First the batch is inserted into
    /// a session-private temporary table by reusing the normal insert command. Then the target is
    /// filled with INSERT ... SELECT for rows that match no existing target row under the join
    /// condition from Helper. Finally the temporary table is dropped. Only the second step adds to
    /// the affected and inserted counts.
    /// </summary>
    public void ExecuteInsertIfNotExists(BulkContext context, DbCommand command)
    {
        // Oracle private temporary table names must start with the configured prefix, ORA$PTT_ by
        // default, so the random suffix is appended to it.
        const string tempTableName = "ORA$PTT_Z";

        // Create temp table name
        var tableName = tempTableName + Guid.NewGuid().ToString().Replace("-", "").ToUpper();

        var createTableCommand = command.Connection.CreateCommand();
        createTableCommand.Transaction = command.Transaction;

        // Check that every column type is supported
        var columns = context.Operation.Context.AddedColumns.Where(c => c.CollationName != "ZZZ_INDEX");

        // Each staged column needs a schema type definition to write the CREATE statement, so the
        // whole operation stops before anything runs if one is missing.
        if (columns.Any(c => c.SchemaColumn == null || c.SchemaColumn.TypeDefinition == null))
        {
            throw new Exception("Oops! One or more columns type is still not supported for the `InsertIfNotExists` options. " + ExceptionMessage.PleaseReportTheIssue39());
        }

        // Column names are double-quoted so their case and spelling match the target exactly.
        var columnsQuery = string.Join("," + System.Environment.NewLine, columns.Select(c => "\"" + c.SchemaColumn.Name + "\" " + c.SchemaColumn.TypeDefinition));

        // ON COMMIT PRESERVE DEFINITION keeps the table alive across commits until the explicit
        // DROP at the end.
        createTableCommand.CommandText = $@"
create private temporary table {tableName} (
{columnsQuery}
)
ON COMMIT PRESERVE DEFINITION";

        // Create temp table to buffurize data before copy
        ExecuteBulkCommand(createTableCommand, context.Operation, 0);

        // Fill temporary table
        string mergeCommandInit = command.CommandText;

        // Every occurrence of the target name in the insert text is redirected to the temporary
        // table. The original text is kept so it can be restored after the fill.
        command.CommandText = command.CommandText.Replace(context.Operation.Context.TargetName, tableName);

        if (!string.IsNullOrEmpty(context.Operation.OracleInsertTableHintSql))
        {
            // The insert hint is written for the target table, so it is removed when filling the
            // temporary table, and it is added again in the final INSERT.
            command.CommandText = command.CommandText.Replace(context.Operation.OracleInsertTableHintSql, "");
        }

        ExecuteBulkCommand(command, context.Operation, 0);

        // Restored before the copy step so the caller's command keeps its original text for later
        // batches.
        command.CommandText = mergeCommandInit;

        // Insert rows that do not exist yet
        var insertCommand = command.Connection.CreateCommand();
        insertCommand.Transaction = command.Transaction;

        // The copied columns are the skipped columns that neither the column nor its mapping marks
        // IgnoreOnInsert. The same list is used for both the INSERT and the SELECT column lists.
        var selectColumns = context.Operation.Context.SkippedColumns.Where(c => !c.IgnoreOnInsert && (c.Mapping == null || !c.Mapping.IgnoreOnInsert));
        var selectColumnsQuery = string.Join(",", selectColumns.Select(c => c.DbTypeName));

        var joinWhere = Helper.OuptutParamQueryJoinWhere(context, tableName);

        insertCommand.CommandText = $@"
                INSERT {context.Operation.OracleInsertTableHintSql} INTO {context.Operation.Context.TargetName} ({selectColumnsQuery})
                SELECT {selectColumnsQuery} FROM {tableName}
                WHERE NOT EXISTS (SELECT {context.Operation.OracleSelectInsertIfNotExistsTableHintSql} 1 FROM {context.Operation.Context.TargetName} WHERE {joinWhere})";

        // ColumnCount is still the batch size, so array binding is also set on this command, even
        // though it has no parameters.
        var rowAffected = ExecuteBulkCommand(insertCommand, context.Operation, 0);

        context.Operation.AddAffectedRows(BulkOperation.AffectedRowKind.Affected, rowAffected);
        context.Operation.AddAffectedRows(BulkOperation.AffectedRowKind.Inserted, rowAffected);

        var queryDrop = command.Connection.CreateCommand();
        queryDrop.Transaction = command.Transaction;
        // The drop also goes through ExecuteBulkCommand, so it is logged like the other
        // statements.
        queryDrop.CommandText = "DROP TABLE " + tableName;

        ExecuteBulkCommand(queryDrop, context.Operation, 0);
    }

    #endregion Merge Insert If Not Exists

    #region Merge

    public override void PrepareMergeCommand(BulkContext context, DbCommand command)
    {
        Helper.PrepareMergeCommand(context, command);
    }

    public override void BindMergeParameters(BulkContext context, DbCommand command)
    {
        Helper.BindMergeParameters(context, command);
    }

    /// <summary>
    /// Same guard as the insert path. Output values are read only when default columns exist and
    /// the action is not a delete.
    /// </summary>
    public void ReadOutputValuesAfterMerge(BulkContext context, DbCommand command)
    {
        if (context.Operation.Context.DefaultColumns.Count > 0 && context.Operation.ActionType != BulkOperationActionType.Delete)
        {
            ReadOutputParameters(context, command);
        }
    }

    public override void FinishMergeCommand(BulkContext context, DbCommand command)
    {
        // Computed before the second pass so that pass's changes to ColumnCount and parameters do
        // not affect the decision.
        bool mustUpdate = context.Operation.IsAuditEnabled || context.Operation.Context.DefaultColumns.Count > 0;

        int rowAffected;

        // The first pass's count is recorded as updated rows.
        rowAffected = ExecuteBulkCommand(command, context.Operation, 0);

        context.Operation.AddAffectedRows(BulkOperation.AffectedRowKind.Affected, rowAffected);
        context.Operation.AddAffectedRows(BulkOperation.AffectedRowKind.Updated, rowAffected);

        List<Array> allDbValues = new List<Array>();

        // Keep all values
        foreach (DbParameter item in command.Parameters)
        {
            // Keeps each parameter's full-batch array, in parameter order. The second pass later
            // restores these arrays by position.
            allDbValues.Add((Array)item.Value);
        }

        // Get indexes of rows that were not updated
        var updatedIndexes = new List<int>();
        // ZZZ_IS_UPDATED is an output array with one flag per row. The flag can come back as null,
        // DBNull, a decimal, or a provider value type with IsNull and IsZero. For every type, a
        // null or zero flag marks a row that needs the second pass.
        IEnumerator isUpdatedParameterValues = ((IEnumerable)command.Parameters[Helper.ParameterPrefix + "ZZZ_IS_UPDATED"].Value).GetEnumerator();

        for (int i = 0; isUpdatedParameterValues.MoveNext(); i++)
        {
            if (isUpdatedParameterValues.Current == null || isUpdatedParameterValues.Current == DBNull.Value)
            {
                updatedIndexes.Add(i);
                continue;
            }

            if (isUpdatedParameterValues.Current is decimal)
            {
                if ((decimal)isUpdatedParameterValues.Current == decimal.Zero)
                {
                    updatedIndexes.Add(i);
                }

                continue;
            }

            // Provider specific value type
            if (((dynamic)isUpdatedParameterValues.Current).IsNull || ((dynamic)isUpdatedParameterValues.Current).IsZero)
            {
                updatedIndexes.Add(i);
            }
        }

        // Example: five rows where the flags for rows 1 and 3 are zero, giving the list [1, 3].
        // Every parameter array is cut to the elements at 1 and 3, and ColumnCount becomes 2, so
        // the second pass binds two rows.
        if (updatedIndexes.Count > 0)
        {
            string mergeCommandInit = command.CommandText;
            int rowAffectedInit = context.Operation.Context.ColumnCount;
            var newDbParameterValues = new List<List<object>>();

            // Make new values
            foreach (Array allDbValue in allDbValues)
            {
                var paramValues = new List<object>();

                for (int i = 0; i < updatedIndexes.Count; i++)
                {
                    paramValues.Add(allDbValue.GetValue(updatedIndexes[i]));
                }

                newDbParameterValues.Add(paramValues);
            }

            for (int i = 0; i < command.Parameters.Count; i++)
            {
                command.Parameters[i].Value = newDbParameterValues[i].ToArray();
            }

            context.Operation.Context.ColumnCount = updatedIndexes.Count;

            // The check must come before the rewrite below, because that rewrite deletes every
            // "--" in the text, including any inside a hint.
            if ((!string.IsNullOrEmpty(context.Operation.OracleMergeInsertTableHintSql) && context.Operation.OracleMergeInsertTableHintSql.Contains("--"))
                || (!string.IsNullOrEmpty(context.Operation.OracleMergeUpdateTableHintSql) && context.Operation.OracleMergeUpdateTableHintSql.Contains("--")))
            {
                throw new Exception("Oops! The 'OracleMergeInsertTableHint' or 'OracleMergeUpdateTableHint' cannot contain '--'. Inline comments are automatically replaced by our library.");
            }

            // Removing every "--" turns lines that were commented out into active SQL. The added
            // leading "--" then comments out the first line instead, which switches the statement
            // to its second-pass form.
            command.CommandText = "--" + command.CommandText.Replace("--", "");

            // The second line of the rewritten text is taken as the parameter definition line and
            // is used to decide which parameters the second pass still references.
            string paramDefinitionText = command.CommandText.Split(new string[] { System.Environment.NewLine }, System.StringSplitOptions.None)[1];

            var valuesToRemove = new List<Tuple<int, DbParameter>>();

            for (int i = 0; i < command.Parameters.Count; i++)
            {
                var parameter = command.Parameters[i];

                // A ZZZ parameter is kept if its name appears anywhere on that line. Any other
                // parameter is kept only if its name appears followed by a comma or a closing
                // parenthesis. A parameter that fails both tests is still kept if any
                // FormulaInsert mentions its name. All others are detached for the second pass.
                if (!parameter.ParameterName.StartsWith_InvariantCulture_Core(Helper.ParameterPrefix + "ZZZ") ||
                    paramDefinitionText.IndexOf_InvariantCulture_Core(parameter.ParameterName) != -1)
                {
                    if (parameter.ParameterName.StartsWith_InvariantCulture_Core(Helper.ParameterPrefix + "ZZZ")
                        || paramDefinitionText.IndexOf_InvariantCulture_Core(parameter.ParameterName + ",") != -1
                        || paramDefinitionText.IndexOf_InvariantCulture_Core(parameter.ParameterName + ")") != -1)
                    {
                        continue;
                    }
                }

                if (context.Operation.Context.ColumnMappingList != null)
                {
                    if (context.Operation.Context.ColumnMappingList.Any(x => !string.IsNullOrEmpty(x.FormulaInsert) && x.FormulaInsert.Contains(parameter.ParameterName)))
                    {
                        continue;
                    }
                }

                valuesToRemove.Add(new Tuple<int, DbParameter>(i, parameter));
            }

            foreach (var item in valuesToRemove)
            {
                command.Parameters.Remove(item.Item2);
            }

            rowAffected = ExecuteBulkCommand(command, context.Operation, 0);

            context.Operation.AddAffectedRows(BulkOperation.AffectedRowKind.Affected, rowAffected);
            context.Operation.AddAffectedRows(BulkOperation.AffectedRowKind.Inserted, rowAffected);

            // The detached parameters go back in ascending index order, which returns each one to
            // its original position. This keeps the parameter order lined up with allDbValues
            // again.
            foreach (var item in valuesToRemove)
            {
                command.Parameters.Insert(item.Item1, item.Item2);
            }

            // Each parameter gets its full-batch array back. For ZZZ parameters, second-pass
            // element i is written into the original array at position updatedIndexes[i]. In the
            // example, elements 0 and 1 land at rows 1 and 3, so the output read below sees values
            // for every row.
            for (int j = 0; j < command.Parameters.Count; j++)
            {
                var parameter = command.Parameters[j];
                var parameterValues = allDbValues[j];

                if (parameter.ParameterName.StartsWith_InvariantCulture_Core(Helper.ParameterPrefix + "ZZZ"))
                {
                    Array dbValues = (Array)parameter.Value;

                    for (int i = 0; i < updatedIndexes.Count; i++)
                    {
                        int index = updatedIndexes[i];
                        var value = dbValues.GetValue(i);

                        parameterValues.SetValue(value, index);
                    }
                }

                parameter.Value = parameterValues;
            }

            // Restoring the text and ColumnCount lets the same command serve the next batch.
            command.CommandText = mergeCommandInit;
            context.Operation.Context.ColumnCount = rowAffectedInit;
        }

        if (mustUpdate)
        {
            ReadOutputValuesAfterMerge(context, command);
        }
    }

    #endregion Merge

    #region Base - Synchronize Transaction

    public override void OnActionStarting(BulkContext context)
    {
        // Every synchronize request fails here, before any command is built.
        throw new Exception("BulkSynchronize is not yet supported for Oracle.");
    }

    #endregion Base - Synchronize Transaction

    #region Update

    public override void PrepareUpdateCommand(BulkContext context, DbCommand command)
    {
        Helper.PrepareUpdateCommand(context, command);
    }

    public override void BindUpdateParameters(BulkContext context, DbCommand command)
    {
        Helper.BindUpdateParameters(context, command);
    }

    public void ReadOutputValuesAfterInsert(BulkContext context, DbCommand command)
    {
        if (context.Operation.Context.DefaultColumns.Count > 0 && context.Operation.ActionType != BulkOperationActionType.Delete)
        {
            ReadOutputParameters(context, command);
        }
    }

    public override void FinishUpdateCommand(BulkContext context, DbCommand command)
    {
        // The update path reads output values the same way as insert, after recording the updated
        // count.
        bool mustUpdate = context.Operation.IsAuditEnabled || context.Operation.Context.DefaultColumns.Count > 0;

        var rowAffected = ExecuteBulkCommand(command, context.Operation, 0);

        context.Operation.AddAffectedRows(BulkOperation.AffectedRowKind.Affected, rowAffected);
        context.Operation.AddAffectedRows(BulkOperation.AffectedRowKind.Updated, rowAffected);

        if (mustUpdate)
        {
            ReadOutputValuesAfterInsert(context, command);
        }
    }

    #endregion Update
}
