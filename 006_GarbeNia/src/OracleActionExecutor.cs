/*
 * Runs Oracle bulk delete, insert, update and merge commands with array binding, where one
 * execution processes many rows because each parameter holds an array and ArrayBindCount gives its
 * length. BulkCommandBuilder writes the command text and binds the arrays; the Resolve methods
 * then execute and, when output columns exist, copy the returned output arrays back onto the
 * entities. Merge runs twice: after the first execution it keeps the rows whose update flag is
 * null or zero, shrinks every array to them, runs the remaining statement, and splices internal
 * output values back before reading outputs.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Reflection;
using GarbeNia;

#nullable disable

internal class OracleActionExecutor : BaseActionExecutor
{
    /// <summary>
    /// Builds command text and binds parameter arrays; its parameterPrefix also forms the output
    /// and flag parameter names read here.
    /// </summary>
    internal BulkCommandBuilder BulkHelper = new BulkCommandBuilder();

    public override ConnectionHolder GetConnectionContainer(BulkOperationContext action)
        => new StringConnectionOpenerThree(action.Operation);

    /// <summary>
    /// Creates a blank command on the same connection that shares the source's transaction and
    /// timeout; text and parameters are not copied.
    /// </summary>
    public DbCommand CreateMatchingCommand(DbCommand command)
    {
        DbCommand newCommand = command.Connection.CreateCommand();
        newCommand.Transaction = command.Transaction;
        newCommand.CommandTimeout = command.CommandTimeout;
        return newCommand;
    }

    public virtual int ExecuteNonQuery(DbCommand command, BulkOperation bulkOperation, int nbRetry = 0)
    {
        // A count of zero skips array binding and leaves the command's ArrayBindCount untouched.
        int arrayBindCount = bulkOperation.InternalInfo.ArrayBindCount;
        if (arrayBindCount != 0)
        {
            // A custom provider's SetArrayBindCount delegate takes precedence; the listed wrapped
            // provider types are unwrapped first, since ArrayBindCount is looked up by reflection
            // on the inner command's type; any other command gets it set by reflection on its own
            // type.
            if (bulkOperation.CustomProvider != null && bulkOperation.CustomProvider.SetArrayBindCount != null)
            {
                bulkOperation.CustomProvider.SetArrayBindCount(command, bulkOperation.InternalInfo.ArrayBindCount);
            }
            else if (bulkOperation.Provider == ProviderType.HibernatingRhinosAppenderOracle
                || bulkOperation.Provider == ProviderType.HibernatingRhinosAppenderOracleManaged
                || bulkOperation.Provider == ProviderType.HibernatingRhinosAppenderOracleDevArt)
            {
                DbCommand innerCommand = SqlCeCommandHelper.UnwrapCommand(command);
                ReflectionHelpers.CoreExtensions.GetPropertyCore(innerCommand.GetType(), "ArrayBindCount").SetValue(innerCommand, bulkOperation.InternalInfo.ArrayBindCount, null);
            }
            else
            {
                ReflectionHelpers.CoreExtensions.GetPropertyCore(command.GetType(), "ArrayBindCount").SetValue(command, bulkOperation.InternalInfo.ArrayBindCount, null);
            }
        }

        // Logging brackets execution and only runs when a log action is set or log dumping is
        // enabled; the completion entry carries the affected-row count.
        if (bulkOperation.LogAction != null || bulkOperation.IsLogDumpEnabled)
            bulkOperation.LogCommandStart(command);

        int returnResult = command.ExecuteNonQuery();

        if (bulkOperation.LogAction != null || bulkOperation.IsLogDumpEnabled)
            bulkOperation.LogCommandComplete(command, returnResult.ToString());

        return returnResult;
    }

    internal void ApplyInsertedValues(BulkOperationContext context, DataTable table)
    {
        BulkOperation bulkOperation = context.Operation;
        foreach (DataRow row in table.Rows)
        {
            // DRALAVEL_INDEX maps a result row back to its entity position.
            int index = Convert.ToInt32(row["DRALAVEL_INDEX"]);
            foreach (ColumnDescriptor column in bulkOperation.InternalInfo.OutputColumns)
            {
                // Each output column's value comes from the result column named by its formula
                // with the _zzzinserted suffix, so formula ID reads ID_zzzinserted.
                object value = row[column.Formula + "_zzzinserted"];
                context.Entities.SetValue(index, column.Accessor, value);
            }
        }
    }

    internal void ReadOutputParameters(BulkOperationContext context, DbCommand command)
    {
        // Entities from EndIndex up to StartIndex inclusive are read, and each output array is
        // indexed relative to EndIndex: with EndIndex 100 and StartIndex 149, entity 120 takes
        // element 20 of each array.
        for (int index = context.EndIndex; index <= context.StartIndex; index++)
        {
            for (int columnIndex = 0; columnIndex < context.Operation.InternalInfo.OutputColumns.Count; columnIndex++)
            {
                ColumnDescriptor column = context.Operation.InternalInfo.OutputColumns[columnIndex];
                // Output column n is bound as the prefix plus ZZZOUTPUT_n, so its position in
                // OutputColumns must match how the builder named it.
                string parameterName = BulkHelper.parameterPrefix + "ZZZOUTPUT_" + columnIndex;
                dynamic values = command.Parameters[parameterName].Value;
                object value = values[index - context.EndIndex];

                // A null element becomes DBNull.Value on the entity.
                if (value == null)
                {
                    context.Entities.SetValue(index, column.Accessor, DBNull.Value);
                }
                else
                {
                    // Provider-specific values expose Value and IsNull: a type without a Value
                    // property is stored as is, a null one as DBNull.Value, otherwise the
                    // unwrapped Value is stored.
                    PropertyInfo valueProperty = ReflectionHelpers.CoreExtensions.GetPropertyCore(value.GetType(), "Value");
                    PropertyInfo isNullProperty = ReflectionHelpers.CoreExtensions.GetPropertyCore(value.GetType(), "IsNull");

                    if (valueProperty == null)
                        context.Entities.SetValue(index, column.Accessor, value);
                    else if (Convert.ToBoolean(isNullProperty.GetValue(value, null)))
                        context.Entities.SetValue(index, column.Accessor, DBNull.Value);
                    else
                        context.Entities.SetValue(index, column.Accessor, valueProperty.GetValue(value, null));
                }
            }
        }
    }

    public override void ResolveCommandDelete(BulkOperationContext action, DbCommand command)
        => BulkHelper.BuildDeleteCommand(action, command);

    public override void ResolveParameterDelete(BulkOperationContext action, DbCommand command)
        => BulkHelper.BindDeleteArrays(action, command);

    public override void ResolveDelete(BulkOperationContext action, DbCommand command)
    {
        ExecuteNonQuery(command, action.Operation);
    }

    public override void ResolveCommandInsert(BulkOperationContext action, DbCommand command)
        => BulkHelper.BuildInsertCommand(action, command);

    public override void ResolveParameterInsert(BulkOperationContext action, DbCommand command)
        => BulkHelper.BindInsertArrays(action, command);

    public void ProcessInsertOutputs(BulkOperationContext context, DbCommand command)
    {
        // Outputs are read only when output columns exist and the operation is not a delete.
        if (context.Operation.InternalInfo.OutputColumns.Count > 0 && context.Operation.ActionType != BulkOperationActionType.Delete)
            ReadOutputParameters(context, command);
    }

    public override void ResolveInsert(BulkOperationContext action, DbCommand command)
    {
        // ReturnsOutputValues alone makes hasOutputValues true, but ProcessInsertOutputs reads
        // nothing unless OutputColumns is non-empty.
        bool hasOutputValues = action.Operation.ReturnsOutputValues || action.Operation.InternalInfo.OutputColumns.Count > 0;
        ExecuteNonQuery(command, action.Operation);
        if (hasOutputValues)
            ProcessInsertOutputs(action, command);
    }

    public override void ResolveCommandMerge(BulkOperationContext action, DbCommand command)
        => BulkHelper.BuildUpsertCommand(action, command);

    public override void ResolveParameterMerge(BulkOperationContext action, DbCommand command)
        => BulkHelper.BindMergeArrays(action, command);

    public void ProcessMergeOutputs(BulkOperationContext context, DbCommand command)
    {
        if (context.Operation.InternalInfo.OutputColumns.Count > 0 && context.Operation.ActionType != BulkOperationActionType.Delete)
            ReadOutputParameters(context, command);
    }

    public override void ResolveMerge(BulkOperationContext action, DbCommand command)
    {
        bool hasOutputValues = action.Operation.ReturnsOutputValues || action.Operation.InternalInfo.OutputColumns.Count > 0;
        // The first execution runs with every row bound; afterwards DRALAVEL_IS_UPDATED holds one
        // flag per row.
        ExecuteNonQuery(command, action.Operation);

        // Each parameter's full array is kept by position before anything is filtered; every
        // parameter value must be an Array here, and these arrays are restored after the insert
        // pass.
        var originalValues = new List<Array>();
        foreach (DbParameter parameter in command.Parameters)
            originalValues.Add((Array)parameter.Value);

        // Rows that were not updated by the first pass still have to be inserted.
        var rowsToInsert = new List<int>();
        IEnumerator isUpdatedValues = ((IEnumerable)command.Parameters[BulkHelper.parameterPrefix + "DRALAVEL_IS_UPDATED"].Value).GetEnumerator();
        // A row counts as not updated when its flag is null, DBNull, a decimal zero, or a provider
        // value whose IsNull or IsZero is true; decimal flags 1, 0 and null give rows 1 and 2.
        for (int index = 0; isUpdatedValues.MoveNext(); index++)
        {
            object current = isUpdatedValues.Current;
            if (current == null || current == DBNull.Value)
            {
                rowsToInsert.Add(index);
            }
            else if (current is decimal)
            {
                if ((decimal)current == decimal.Zero)
                    rowsToInsert.Add(index);
            }
            else if (((dynamic)current).IsNull || ((dynamic)current).IsZero)
            {
                rowsToInsert.Add(index);
            }
        }

        if (rowsToInsert.Count > 0)
        {
            string originalCommandText = command.CommandText;
            int originalArrayBindCount = action.Operation.InternalInfo.ArrayBindCount;

            // Each parameter array is cut to the rows to insert in the same order, so with rows 1
            // and 2 every array keeps its elements 1 and 2 and ArrayBindCount becomes 2.
            var filteredValues = new List<List<object>>();
            foreach (Array values in originalValues)
            {
                var rowValues = new List<object>();
                for (int i = 0; i < rowsToInsert.Count; i++)
                    rowValues.Add(values.GetValue(rowsToInsert[i]));
                filteredValues.Add(rowValues);
            }

            for (int i = 0; i < command.Parameters.Count; i++)
                command.Parameters[i].Value = filteredValues[i].ToArray();

            action.Operation.InternalInfo.ArrayBindCount = rowsToInsert.Count;
            // In SQL -- starts a line comment: every existing -- is stripped and one is put in
            // front, so the first line is disabled and the lines after it run.
            command.CommandText = "--" + command.CommandText.Replace("--", "");

            var removedParameters = new List<Tuple<int, DbParameter>>();
            // Parameters not used on the second line are removed for this run: internal DRALAVEL
            // ones need only appear in the line, while others must be followed by a comma or
            // closing parenthesis so a name such as p1 does not match inside p10.
            string insertLine = command.CommandText.Split(new[] { Environment.NewLine }, StringSplitOptions.None)[1];
            string internalPrefix = BulkHelper.parameterPrefix + "DRALAVEL";
            for (int i = 0; i < command.Parameters.Count; i++)
            {
                DbParameter parameter = command.Parameters[i];
                bool isInternal = ReflectionHelpers.CoreExtensions.StartsWith_InvariantCulture_Core(parameter.ParameterName, internalPrefix);
                if (isInternal && ReflectionHelpers.CoreExtensions.IndexOf_InvariantCulture_Core(insertLine, parameter.ParameterName) == -1
                    || !isInternal
                        && ReflectionHelpers.CoreExtensions.IndexOf_InvariantCulture_Core(insertLine, parameter.ParameterName + ",") == -1
                        && ReflectionHelpers.CoreExtensions.IndexOf_InvariantCulture_Core(insertLine, parameter.ParameterName + ")") == -1)
                {
                    // The original position is kept so the parameter can be put back where it was.
                    removedParameters.Add(new Tuple<int, DbParameter>(i, parameter));
                }
            }

            foreach (var removed in removedParameters)
                command.Parameters.Remove(removed.Item2);

            ExecuteNonQuery(command, action.Operation);

            // Reinserting in ascending position order restores the original parameter order, which
            // keeps parameter i aligned with originalValues[i] below.
            foreach (var removed in removedParameters)
                command.Parameters.Insert(removed.Item1, removed.Item2);

            for (int i = 0; i < command.Parameters.Count; i++)
            {
                DbParameter parameter = command.Parameters[i];
                Array values = originalValues[i];
                // For internal parameters the insert pass's values are copied into the full array
                // at the inserted rows' positions, so outputs from both passes end up in one
                // array; other parameters just get their full array back.
                if (ReflectionHelpers.CoreExtensions.StartsWith_InvariantCulture_Core(parameter.ParameterName, internalPrefix))
                {
                    Array insertedValues = (Array)parameter.Value;
                    for (int j = 0; j < rowsToInsert.Count; j++)
                        values.SetValue(insertedValues.GetValue(j), rowsToInsert[j]);
                }
                parameter.Value = values;
            }

            // Text and ArrayBindCount are restored so the output reading that follows sees the
            // full row range.
            command.CommandText = originalCommandText;
            action.Operation.InternalInfo.ArrayBindCount = originalArrayBindCount;
        }

        if (hasOutputValues)
            ProcessMergeOutputs(action, command);
    }

    /// <summary>
    /// Synchronize always throws for this executor.
    /// </summary>
    public override void ResolveSynchronize(BulkOperationContext action)
        => throw new Exception("BulkSynchronize is not yet supported for Oracle.");

    public override void ResolveCommandUpdate(BulkOperationContext action, DbCommand command)
        => BulkHelper.BuildUpdateCommand(action, command);

    public override void ResolveParameterUpdate(BulkOperationContext action, DbCommand command)
        => BulkHelper.BindUpdateArrays(action, command);

    public void ProcessUpdateOutputs(BulkOperationContext context, DbCommand command)
    {
        if (context.Operation.InternalInfo.OutputColumns.Count > 0 && context.Operation.ActionType != BulkOperationActionType.Delete)
            ReadOutputParameters(context, command);
    }

    public override void ResolveUpdate(BulkOperationContext action, DbCommand command)
    {
        bool hasOutputValues = action.Operation.ReturnsOutputValues || action.Operation.InternalInfo.OutputColumns.Count > 0;
        // Update runs once; outputs are read under the same conditions as insert.
        ExecuteNonQuery(command, action.Operation);
        if (hasOutputValues)
            ProcessUpdateOutputs(action, command);
    }
}
