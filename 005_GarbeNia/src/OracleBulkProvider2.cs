/*
 * Runs Oracle bulk delete, insert, merge and update work. For each kind of operation, a Before
 * hook builds the SQL through the shared OracleHelper and an On hook binds the array parameters.
 * An After hook then runs the command through ExecuteBulkCommand and adds the affected row count
 * to the operation's totals. Values the database sends back arrive in array output parameters and
 * are written into the source items through context.Iterator. Insert-if-not-exists stages the rows
 * in a private temporary table, and merge re-runs its statement for rows the first pass left
 * unchanged, then restores the command before output values are read back.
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

/// <summary />
internal class OracleBulkProvider2 : BulkOperationProcessor
{
    /// <summary>
    /// Builds every command text and parameter set for the hooks below, and supplies
    /// ParameterPrefix2, which begins the ZZZ parameter names that this class looks up by name.
    /// </summary>
    internal OracleBulkCommandBuilder OracleHelper = new OracleBulkCommandBuilder();

    /// <summary />
    public override DisposableConnection CreateConnectionScope(BulkOperationContext context)
    {
        return new BackupConnectionInitializer(context.BulkOperation);
    }

    /// <summary />
    public DbCommand CreateCommandCopy(DbCommand command)
    {
        // The new command shares the source command's connection, transaction and timeout but has
        // no text or parameters, so the caller must fill those in.
        DbCommand newCommand = command.Connection.CreateCommand();

        newCommand.Transaction = command.Transaction;
        newCommand.CommandTimeout = command.CommandTimeout;

        return newCommand;
    }

    /// <summary />
    public virtual int ExecuteBulkCommand(DbCommand command, BulkOperation bulk, int arrayBindCount = 0)
    {
        // for oracle array update
        if (bulk.Context.ArrayBindCount != 0)
        {
            // if there is a custom provider for returning the array bind count
            if (bulk.CustomProvider != null && bulk.CustomProvider.SetArrayBindCount != null)
            {
                // The custom delegate takes priority, so a caller-supplied provider decides how
                // the batch size reaches the command.
                bulk.CustomProvider.SetArrayBindCount(command, bulk.Context.ArrayBindCount);
            }
            else if (bulk.Provider == ProviderType.HibernatingRhinosAppenderOracle
                     || bulk.Provider == ProviderType.HibernatingRhinosAppenderOracleManaged
                     || bulk.Provider == ProviderType.HibernatingRhinosAppenderOracleDevArt)
            {
                // For these provider types the command is first unwrapped and ArrayBindCount is
                // set on the inner command through reflection, because the inner command is the
                // one that owns the property.
                DbCommand innerCommand = DbCommandUnwrapper.UnwrapCommand(command);
                PropertyInfo propertyArrayBindCount = innerCommand.GetType().GetPropertyCore("ArrayBindCount");

                propertyArrayBindCount.SetValue(innerCommand, bulk.Context.ArrayBindCount, null);
            }
            else
            {
                // Any other provider gets ArrayBindCount set by reflection directly on the command
                // as given.
                PropertyInfo propertyArrayBindCount = command.GetType().GetPropertyCore("ArrayBindCount");

                propertyArrayBindCount.SetValue(command, bulk.Context.ArrayBindCount, null);
            }
        }

        // Logging happens only when a stopwatch is required, and the executed entry carries the
        // affected row count as text.
        if (bulk.IsStopwatchRequired())
        {
            bulk.LogExecutingCommand(command);
        }

        // The value returned is ExecuteNonQuery's row count, which the After hooks add to the
        // operation's totals.
        int result = command.ExecuteNonQuery();

        if (bulk.IsStopwatchRequired())
        {
            bulk.LogExecutedCommand(command, result.ToString());
        }

        return result;
    }

    /// <summary />
    internal void ApplyInsertedValues(BulkOperationContext context, DataTable dataTable)
    {
        BulkOperation bulkOperation = context.BulkOperation;

        // Each row carries ZZZ_INDEX, the position of its source item, so the values go back to
        // the right item whatever order the rows arrive in.
        foreach (DataRow dataRow in dataTable.Rows)
        {
            int index = Convert.ToInt32(dataRow["ZZZ_INDEX"]);

            foreach (ColumnMapping2 columnInfo in bulkOperation.Context.OutputMappings)
            {
                // An output column is read under its destination name plus a suffix; for example,
                // DestinationName "ID" is read from column "ID_zzzinserted".
                object value = dataRow[columnInfo.DestinationName + "_zzzinserted"];
                context.Iterator.SetValue(index, columnInfo.Accessor, value);
            }
        }
    }

    /// <summary />
    internal void ReadOutputParameters(BulkOperationContext context, DbCommand dbCommand)
    {
        // The loop covers item positions from RowCount through BatchOffset inclusive, and each
        // array element sits at index minus RowCount. For example, RowCount 100 and BatchOffset
        // 149 copy array elements 0 to 49 into items 100 to 149.
        for (int index = context.RowCount; index <= context.BatchOffset; index++)
        {
            for (int columnIndex = 0; columnIndex < context.BulkOperation.Context.OutputMappings.Count; columnIndex++)
            {
                ColumnMapping2 columnMapping = context.BulkOperation.Context.OutputMappings[columnIndex];
                // The output array for the n-th output mapping is bound under the prefix plus
                // "ZZZOUTPUT_" plus n, so the mapping order here must match the order used when
                // the parameters were created.
                string tempParameterName = OracleHelper.ParameterPrefix2 + "ZZZOUTPUT_" + columnIndex.ToString();

                dynamic values = dbCommand.Parameters[tempParameterName].Value;
                object input = values[index - context.RowCount];

                // A null array element is stored as DBNull.Value rather than null.
                if (input == null)
                {
                    context.Iterator.SetValue(index, columnMapping.Accessor, DBNull.Value);
                }
                else
                {
                    var valueProperty = input.GetType().GetPropertyCore("Value");
                    var isNullProperty = input.GetType().GetPropertyCore("IsNull");
                    // An element without a Value property is a plain CLR value and is stored as
                    // is, apart from the decimal narrowing below. Elements with a Value property
                    // are unpacked through Value and IsNull instead.
                    if (valueProperty == null)
                    {
                        if (columnMapping.DestinationColumn != null)
                        {
                            // Decimal
                            if (Equals(columnMapping.DestinationColumn.DbType, 19) && input != null && input.GetType() == typeof(decimal))
                            {
                                if (columnMapping.Accessor != null)
                                {
                                    if (columnMapping.Accessor.GetType() == typeof(MemberAccessor))
                                    {
                                        var memberInfos = (columnMapping.Accessor as MemberAccessor);
                                        if (memberInfos.Members != null && memberInfos.Members.Length > 0)
                                        {
                                            var lastMember = memberInfos.Members[memberInfos.Members.Length - 1];
                                            // The type of the last member in the accessor chain is
                                            // the type of the target field or property; when that
                                            // member is neither a property nor a field, object is
                                            // used and no conversion happens.
                                            var memberType = lastMember is PropertyInfo ? ((PropertyInfo)lastMember).PropertyType :
                                                             lastMember is FieldInfo ? ((FieldInfo)lastMember).FieldType :
                                                             typeof(object);

                                            // Int32
                                            var value = input.ToString();
                                            if (memberType == typeof(int))
                                            {
                                                int int32Value;
                                                // The conversion applies only when the decimal's
                                                // text parses and round-trips exactly. For example,
                                                // 42m gives "42", which becomes int 42, while 42.0m
                                                // gives "42.0", which fails to parse and stays a
                                                // decimal.
                                                if (int.TryParse(value, out int32Value) && value == int32Value.ToString())
                                                {
                                                    input = int32Value;
                                                }
                                            }

                                            // Int64
                                            if (memberType == typeof(long))
                                            {
                                                long int64Value;
                                                if (long.TryParse(value, out int64Value) && value == int64Value.ToString())
                                                {
                                                    input = int64Value;
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }

                        context.Iterator.SetValue(index, columnMapping.Accessor, input);
                    }
                    else
                    {
                        // For provider value types, IsNull is checked before Value is read, so a
                        // null database value is stored as DBNull.Value.
                        if (Convert.ToBoolean(isNullProperty.GetValue(input, null)))
                        {
                            context.Iterator.SetValue(index, columnMapping.Accessor, DBNull.Value);
                        }
                        else
                        {
                            var value = valueProperty.GetValue(input, null);
                            context.Iterator.SetValue(index, columnMapping.Accessor, value);
                        }
                    }
                }
            }
        }
    }

    /// <summary />
    public override void BeforeDelete(BulkOperationContext context, DbCommand dbCommand)
    {
        OracleHelper.BuildDeleteCommand(context, dbCommand);
    }

    /// <summary />
    public override void OnDelete(BulkOperationContext context, DbCommand dbCommand)
    {
        OracleHelper.SetDeleteParameters(context, dbCommand);
    }

    /// <summary />
    public override void AfterDelete(BulkOperationContext context, DbCommand dbCommand)
    {
        // A delete adds the same count to both the Total and the Deleted tallies.
        int rowsAffected = ExecuteBulkCommand(dbCommand, context.BulkOperation);
        context.BulkOperation.AddRowsAffected(BulkOperation.OperationKind.Total, rowsAffected);
        context.BulkOperation.AddRowsAffected(BulkOperation.OperationKind.Deleted, rowsAffected);
    }

    /// <summary />
    public override void BeforeInsert(BulkOperationContext context, DbCommand dbCommand)
    {
        OracleHelper.BuildInsertCommand(context, dbCommand);
    }

    /// <summary />
    public override void OnInsert(BulkOperationContext context, DbCommand dbCommand)
    {
        OracleHelper.SetInsertParameters(context, dbCommand);
    }

    /// <summary />
    public void ReadBackIfRowsInserted(BulkOperationContext context, DbCommand dbCommand)
    {
        // Output values are read back only when output mappings exist and the action is not a
        // delete.
        if (context.BulkOperation.Context.OutputMappings.Count > 0 && context.BulkOperation.Action != BulkOperationActionType.Delete)
        {
            ReadOutputParameters(context, dbCommand);
        }
    }

    /// <summary />
    public override void AfterInsert(BulkOperationContext context, DbCommand dbCommand)
    {
        // Insert-if-not-exists takes over the whole step and returns early, so the direct
        // execution and output read-back below are skipped on that path.
        if (context.BulkOperation.InsertIfNotExists)
        {
            ExecuteInsertIfNotExists(context, dbCommand);
            return;
        }

        // UseAudit also turns on the read-back call, but ReadBackIfRowsInserted still reads
        // nothing when there are no output mappings.
        bool hasOutput = context.BulkOperation.UseAudit || context.BulkOperation.Context.OutputMappings.Count > 0;

        int rowsAffected = ExecuteBulkCommand(dbCommand, context.BulkOperation);
        context.BulkOperation.AddRowsAffected(BulkOperation.OperationKind.Total, rowsAffected);
        context.BulkOperation.AddRowsAffected(BulkOperation.OperationKind.Inserted, rowsAffected);

        if (hasOutput)
        {
            ReadBackIfRowsInserted(context, dbCommand);
        }
    }

    /// <summary />
    public void ExecuteInsertIfNotExists(BulkOperationContext context, DbCommand dbCommand)
    {
        // need private temporary table due to concurrency and bulk insert
        string newTableName = "ORA$PTT_Z" + Guid.NewGuid().ToString().Replace("-", "").ToUpper();

        DbCommand commandInsertTemp = dbCommand.Connection.CreateCommand();
        commandInsertTemp.Transaction = dbCommand.Transaction;

        var columnsWhere = context.BulkOperation.Context.StagingColumns.Where(x => x.SourceName != "ZZZ_INDEX").ToList();
        if (columnsWhere.Any(x => x.DestinationColumn == null || x.DestinationColumn.ClientName == null))
        {
            throw new Exception("Oops! One or more columns type is still not supported for the `InsertIfNotExists` options. " + ExceptionMessage.PleaseReportTheIssue39());
        }

        string insertTmpColumns = string.Join("," + Environment.NewLine, columnsWhere.Select(x => "\"" + x.DestinationColumn.Name + "\" " + x.DestinationColumn.ClientName));

        // The table name uses the ORA$PTT_ prefix that Oracle's default setting requires for
        // private temporary tables. Its columns are the staging columns except ZZZ_INDEX, typed by
        // each column's ClientName. ON COMMIT PRESERVE DEFINITION keeps the table across commits
        // until the DROP at the end of this method.
        commandInsertTemp.CommandText = "\r\ncreate private temporary table " + newTableName + " (\r\n" + insertTmpColumns + "\r\n)\r\nON COMMIT PRESERVE DEFINITION";
        ExecuteBulkCommand(commandInsertTemp, context.BulkOperation);

        string originalCommandCommandText = dbCommand.CommandText;
        // This is a plain text replacement, so every occurrence of the destination table name in
        // the prepared insert is redirected to the temporary table, and the original text is
        // restored once that insert has run.
        dbCommand.CommandText = dbCommand.CommandText.Replace(context.BulkOperation.Context.DestinationTableName, newTableName);

        if (!string.IsNullOrEmpty(context.BulkOperation.OracleInsertTableHintSql))
        {
            // The insert table hint is stripped for the temporary-table insert and is applied only
            // to the final insert below.
            dbCommand.CommandText = dbCommand.CommandText.Replace(context.BulkOperation.OracleInsertTableHintSql, "");
        }

        // Insert To temp
        ExecuteBulkCommand(dbCommand, context.BulkOperation);

        dbCommand.CommandText = originalCommandCommandText;

        // Insert to final
        DbCommand execInsertTable = dbCommand.Connection.CreateCommand();
        execInsertTable.Transaction = dbCommand.Transaction;

        // Identity columns and columns marked IgnoreOnInsert are left out, so they are neither
        // copied nor selected.
        var columns = context.BulkOperation.Context.InsertColumns.Where(x => !x.IsIdentity && (x.Mapping == null || !x.Mapping.IgnoreOnInsert));
        string spInsert = string.Join(",", columns.Select(x => x.DestinationEscapedName));

        // The condition joins the temporary table to the destination on the primary key, so the
        // NOT EXISTS filter drops staged rows whose key already exists.
        string condition = OracleHelper.BuildPrimaryKeyJoinCore(context, newTableName);

        execInsertTable.CommandText = "\r\n                INSERT " + context.BulkOperation.OracleInsertTableHintSql + " INTO " + context.BulkOperation.Context.DestinationTableName + " (" + spInsert + ")\r\n                SELECT " + spInsert + " FROM " + newTableName + "\r\n                WHERE NOT EXISTS (SELECT " + context.BulkOperation.OracleSelectInsertIfNotExistsTableHintSql + " 1 FROM " + context.BulkOperation.Context.DestinationTableName + " WHERE " + condition + ")";

        // Only this final insert counts toward the affected rows; the create, staging insert and
        // drop run through ExecuteBulkCommand without counting.
        int rowsAffected = ExecuteBulkCommand(execInsertTable, context.BulkOperation);
        context.BulkOperation.AddRowsAffected(BulkOperation.OperationKind.Total, rowsAffected);
        context.BulkOperation.AddRowsAffected(BulkOperation.OperationKind.Inserted, rowsAffected);

        DbCommand commandDropTableAfter = dbCommand.Connection.CreateCommand();
        commandDropTableAfter.Transaction = dbCommand.Transaction;
        commandDropTableAfter.CommandText = "DROP TABLE " + newTableName;
        ExecuteBulkCommand(commandDropTableAfter, context.BulkOperation);
    }

    /// <summary />
    public override void BeforeMerge(BulkOperationContext context, DbCommand dbCommand)
    {
        OracleHelper.BuildUpdateCommand(context, dbCommand);
    }

    /// <summary />
    public override void OnMerge(BulkOperationContext context, DbCommand dbCommand)
    {
        OracleHelper.SetMergeParameters(context, dbCommand);
    }

    /// <summary />
    public void ReadBackIfRowsUpdated(BulkOperationContext context, DbCommand dbCommand)
    {
        if (context.BulkOperation.Context.OutputMappings.Count > 0 && context.BulkOperation.Action != BulkOperationActionType.Delete)
        {
            ReadOutputParameters(context, dbCommand);
        }
    }

    /// <summary />
    public override void AfterMerge(BulkOperationContext context, DbCommand dbCommand)
    {
        bool hasOutput = context.BulkOperation.UseAudit || context.BulkOperation.Context.OutputMappings.Count > 0;

        int rowsAffected = ExecuteBulkCommand(dbCommand, context.BulkOperation);
        context.BulkOperation.AddRowsAffected(BulkOperation.OperationKind.Total, rowsAffected);
        context.BulkOperation.AddRowsAffected(BulkOperation.OperationKind.Updated, rowsAffected);

        List<Array> listArrayData = new List<Array>();

        // Every parameter value is assumed to be an array. The list keeps the original full-batch
        // arrays in parameter order, so they can be restored after the second pass.
        foreach (DbParameter dbParameter in dbCommand.Parameters)
        {
            listArrayData.Add((Array)dbParameter.Value);
        }

        var newIndexes = new List<int>();
        var isUpdatedValues = (IEnumerable)dbCommand.Parameters[OracleHelper.ParameterPrefix2 + "ZZZ_IS_UPDATED"].Value;
        int isUpdatedIndex = 0;

        // A row counts as not updated when its flag is null, DBNull, decimal zero, or a provider
        // value reporting IsNull or IsZero. For example, flags [1, 0, null, 1] give newIndexes [1,
        // 2].
        foreach (var isUpdated in isUpdatedValues)
        {
            if (isUpdated == null || isUpdated == DBNull.Value)
            {
                newIndexes.Add(isUpdatedIndex);
            }
            else if (isUpdated is decimal)
            {
                if ((decimal)isUpdated == 0)
                {
                    newIndexes.Add(isUpdatedIndex);
                }
            }
            else
            {
                dynamic dynamicIsUpdated = isUpdated;
                if (dynamicIsUpdated.IsNull || dynamicIsUpdated.IsZero)
                {
                    newIndexes.Add(isUpdatedIndex);
                }
            }

            isUpdatedIndex++;
        }

        if (newIndexes.Count > 0)
        {
            string originalCommandText = dbCommand.CommandText;
            int originalArrayBindCount = context.BulkOperation.Context.ArrayBindCount;

            // row major -> column major
            List<List<object>> newData = new List<List<object>>();
            foreach (var arrayData in listArrayData) // For all column
            {
                List<object> columnData = new List<object>();
                for (int i = 0; i < newIndexes.Count; i++) // For each row
                {
                    columnData.Add(arrayData.GetValue(newIndexes[i]));
                }
                newData.Add(columnData);
            }

            // Assign values to array bind
            for (int i = 0; i < dbCommand.Parameters.Count; i++)
            {
                // Each parameter now holds only the values for rows that were not updated, in
                // newIndexes order.
                dbCommand.Parameters[i].Value = newData[i].ToArray();
            }

            // The bind count shrinks to the number of rows left so the re-run binds only those
            // rows; the original count is restored afterwards.
            context.BulkOperation.Context.ArrayBindCount = newIndexes.Count;

            if ((!string.IsNullOrEmpty(context.BulkOperation.OracleMergeInsertTableHintSql) && context.BulkOperation.OracleMergeInsertTableHintSql.Contains("--"))
                || (!string.IsNullOrEmpty(context.BulkOperation.OracleMergeUpdateTableHintSql) && context.BulkOperation.OracleMergeUpdateTableHintSql.Contains("--")))
            {
                throw new Exception("Oops! The 'OracleMergeInsertTableHint' or 'OracleMergeUpdateTableHint' cannot contain '--'. Inline comments are automatically replaced by our library.");
            }
            // Prefixing "--" turns the first line into a comment, and stripping every other "--"
            // makes any text that followed those markers live SQL. The hint check above is needed
            // because a "--" inside a hint would be stripped here as well.
            dbCommand.CommandText = "--" + dbCommand.CommandText.Replace("--", "");

            var removeParameters = new List<Tuple<int, DbParameter>>();

            // Only the second line of the rewritten text is checked to decide which parameters the
            // re-run statement still references.
            var originalSql = dbCommand.CommandText.Split(new[] { Environment.NewLine }, StringSplitOptions.None)[1];

            for (int i = 0; i < dbCommand.Parameters.Count; i++)
            {
                var param = dbCommand.Parameters[i];
                bool isOutputParameter = param.ParameterName.StartsWith_InvariantCulture_Core(OracleHelper.ParameterPrefix2 + "ZZZ");

                // A ZZZ parameter is kept when its name appears in that line. Any other parameter
                // is kept when its name is followed by a comma or a closing parenthesis.
                // Everything else is checked against the resolved insert formulas before being
                // removed.
                if (!isOutputParameter || originalSql.IndexOf_InvariantCulture_Core(param.ParameterName) != -1)
                {
                    if (isOutputParameter
                        || originalSql.IndexOf_InvariantCulture_Core(param.ParameterName + ",") != -1
                        || originalSql.IndexOf_InvariantCulture_Core(param.ParameterName + ")") != -1)
                    {
                        continue;
                    }
                }

                if (context.BulkOperation.Context.ColumnMappings != null)
                {
                    // A parameter that a column's resolved insert formula refers to stays bound
                    // even when the first line does not name it.
                    if (context.BulkOperation.Context.ColumnMappings.Any(x => !string.IsNullOrEmpty(x.FormulaInsertResolved) && x.FormulaInsertResolved.Contains(param.ParameterName)))
                    {
                        continue;
                    }
                }

                removeParameters.Add(new Tuple<int, DbParameter>(i, param));
            }

            foreach (var removeParameter in removeParameters)
            {
                // Parameters are removed by reference, and their original positions are recorded
                // so they can be put back.
                dbCommand.Parameters.Remove(removeParameter.Item2);
            }

            rowsAffected = ExecuteBulkCommand(dbCommand, context.BulkOperation);
            context.BulkOperation.AddRowsAffected(BulkOperation.OperationKind.Total, rowsAffected);
            // Rows written by the re-run are counted as inserted, on top of the updated count from
            // the first pass.
            context.BulkOperation.AddRowsAffected(BulkOperation.OperationKind.Inserted, rowsAffected);

            // Insert removed params again
            foreach (var removeParameter in removeParameters)
            {
                // The removals were recorded in ascending position order, so inserting them back
                // in that same order rebuilds the original parameter order that listArrayData is
                // indexed by.
                dbCommand.Parameters.Insert(removeParameter.Item1, removeParameter.Item2);
            }

            // Map back values to corresponding indexes
            for (int i = 0; i < dbCommand.Parameters.Count; i++)
            {
                var dbParameter = dbCommand.Parameters[i];
                var oldData = listArrayData[i];

                // Only ZZZ parameters carry values back from the re-run. Element j of the compact
                // array is written to original position newIndexes[j]; for example, with
                // newIndexes [1, 3], element 0 goes to row 1 and element 1 to row 3.
                if (dbParameter.ParameterName.StartsWith_InvariantCulture_Core(OracleHelper.ParameterPrefix2 + "ZZZ"))
                {
                    Array newArray = (Array)dbParameter.Value;
                    for (int j = 0; j < newIndexes.Count; j++)
                    {
                        int originalIndex = newIndexes[j];
                        object changedValue = newArray.GetValue(j);

                        oldData.SetValue(changedValue, originalIndex);
                    }
                }
                // Every parameter gets its full-batch array back, so ReadOutputParameters sees one
                // element per row in the batch.
                dbParameter.Value = oldData;
            }

            // The restored text and bind count leave the command as it was built for the full
            // batch.
            dbCommand.CommandText = originalCommandText;
            context.BulkOperation.Context.ArrayBindCount = originalArrayBindCount;
        }

        if (hasOutput)
        {
            ReadBackIfRowsUpdated(context, dbCommand);
        }
    }

    /// <summary />
    public override void OnItemStarting(BulkOperationContext context)
    {
        throw new Exception("BulkSynchronize is not yet supported for Oracle.");
    }

    /// <summary />
    public override void BeforeUpdate(BulkOperationContext context, DbCommand dbCommand)
    {
        // Update pairs the update-only command text with the parameters from
        // SetSynchronizeParameters, and AfterUpdate runs it.
        OracleHelper.BuildUpdateOnlyCommand(context, dbCommand);
    }

    /// <summary />
    public override void OnUpdate(BulkOperationContext context, DbCommand dbCommand)
    {
        OracleHelper.SetSynchronizeParameters(context, dbCommand);
    }

    /// <summary />
    public void ReadBackIfRowsMerged(BulkOperationContext context, DbCommand dbCommand)
    {
        if (context.BulkOperation.Context.OutputMappings.Count > 0 && context.BulkOperation.Action != BulkOperationActionType.Delete)
        {
            ReadOutputParameters(context, dbCommand);
        }
    }

    /// <summary />
    public override void AfterUpdate(BulkOperationContext context, DbCommand dbCommand)
    {
        bool hasOutput = context.BulkOperation.UseAudit || context.BulkOperation.Context.OutputMappings.Count > 0;
        // An update adds the same count to both the Total and the Updated tallies before any
        // output values are read back.
        int rowsAffected = ExecuteBulkCommand(dbCommand, context.BulkOperation);
        context.BulkOperation.AddRowsAffected(BulkOperation.OperationKind.Total, rowsAffected);
        context.BulkOperation.AddRowsAffected(BulkOperation.OperationKind.Updated, rowsAffected);

        if (hasOutput)
        {
            ReadBackIfRowsMerged(context, dbCommand);
        }
    }
}
