/*
 * Runs Oracle bulk delete, insert, update and merge batches as array-bound DbCommands and copies
 * returned output values back onto the source entities. Apart from ApplySynchronizeCommand, which
 * executes, the command and options overrides hand SQL preparation and parameter binding to the
 * shared Operations builder. The result overrides, ApplySynchronizeCommand and the
 * insert-if-not-exists path execute through ExecuteBatch and record affected-row counts on the
 * batch's operation. ExecuteBatch reads Context.ArrayBindCount at each call, so code that
 * re-executes with a smaller row set changes that shared count first and restores it afterwards.
 * When output columns are configured, ReadOutputValues reads the ZZZOUTPUT_ array parameters after
 * execution and writes each element through batch.Mappings.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using GarbeNia;
using GarbeNia.Internal;

/// <summary>
/// Oracle-specific executor plugged into BulkExecutor4; its Operations builder holds no per-batch
/// state, so one instance serves every batch.
/// </summary>
internal class OracleBulkProvider : BulkExecutor4
{
    /// <summary>
    /// Builds the connection context from the batch's operation alone; nothing else from the batch
    /// is passed on.
    /// </summary>
    public override ConnectionHolder CreateConnectionContext(BulkBatch batch)
    {
        return new ConnectionInitializer04(batch.Operation);
    }

    /// <summary>
    /// Returns an empty command on the same connection that shares the source command's transaction
    /// and timeout; text and parameters are not copied, so the caller must set them.
    /// </summary>
    public DbCommand CreateCommand(DbCommand command)
    {
        DbCommand newCommand = command.Connection.CreateCommand();
        newCommand.Transaction = command.Transaction;
        newCommand.CommandTimeout = command.CommandTimeout;
        return newCommand;
    }

    /// <summary>
    /// Sets the array-bind row count, runs the command as a non-query and returns the provider's
    /// affected-row count, logging before and after when the operation asks for it.
    /// </summary>
    public virtual int ExecuteBatch(DbCommand cmd, BulkOperation bulk, int start = 0)
    {
        // A count of zero leaves the command's array binding untouched.
        if (bulk.Context.ArrayBindCount != 0)
        {
            // A user-supplied setter takes precedence over both reflection paths below.
            if (bulk.CustomProvider != null && bulk.CustomProvider.SetArrayBindCount != null)
            {
                bulk.CustomProvider.SetArrayBindCount(cmd, bulk.Context.ArrayBindCount);
            }
            else if (bulk.Provider == ProviderType.HibernatingRhinosAppenderOracle || bulk.Provider == ProviderType.HibernatingRhinosAppenderOracleDevArt || bulk.Provider == ProviderType.HibernatingRhinosAppenderOracleManaged)
            {
                // For these provider types the command is first unwrapped, and ArrayBindCount is
                // set by reflection on the inner command rather than on cmd.
                DbCommand oracleCmd = CommandUnwrapper.UnwrapCommand(cmd);
                oracleCmd.GetType().GetPropertyCore("ArrayBindCount").SetValue(oracleCmd, bulk.Context.ArrayBindCount, null);
            }
            else
            {
                // Any other provider gets the property set by reflection on cmd's own runtime
                // type.
                cmd.GetType().GetPropertyCore("ArrayBindCount").SetValue(cmd, bulk.Context.ArrayBindCount, null);
            }
        }

        // Execute
        if (bulk.IsLoggingRequired())
        {
            bulk.LogCommandExecuting(cmd);
        }

        int result = cmd.ExecuteNonQuery();

        if (bulk.IsLoggingRequired())
        {
            bulk.LogCommandCompleted(cmd, result.ToString());
        }

        return result;
    }

    /// <summary>
    /// Copies returned values from a result table into entities: each row's ZZZ_INDEX column gives
    /// the entity position, and each output column is read from its name plus the '_zzzinserted'
    /// suffix, e.g. output column ID comes from ID_zzzinserted.
    /// </summary>
    internal void CopyRowValues(BulkBatch batch, DataTable dataTable)
    {
        var bulk = batch.Operation;
        foreach (DataRow dataRow in dataTable.Rows)
        {
            var index = Convert.ToInt32(dataRow["ZZZ_INDEX"]);
            foreach (ColumnMapping2 mapping in bulk.Context.OutputColumns)
            {
                var value = dataRow[mapping.Name + "_zzzinserted"];
                batch.Mappings.SetValue(index, mapping.Binding, value);
            }
        }
    }

    /// <summary>
    /// Rows run from batch.RowCount through batch.BatchNumber inclusive, and the array element read
    /// is the offset from RowCount; e.g. RowCount 100 and BatchNumber 102 map entities 100, 101 and
    /// 102 to elements 0, 1 and 2.
    /// </summary>
    internal void ReadOutputValues(BulkBatch batch, DbCommand dbCommand)
    {
        for (int index = batch.RowCount; index <= batch.BatchNumber; index++)
        {
            for (int i = 0; i < batch.Operation.Context.OutputColumns.Count; i++)
            {
                var mapping = batch.Operation.Context.OutputColumns[i];
                // Output column i is looked up as ZZZOUTPUT_i with the builder's prefix, so its
                // position in OutputColumns must match the position used when the parameters were
                // bound.
                string parameterName = Operations.ParameterPrefix + "ZZZOUTPUT_" + i.ToString();
                object parameterValue = dbCommand.Parameters[parameterName].Value;
                // The parameter value is indexed dynamically, so whatever indexable array type the
                // provider returns is accepted.
                object entity = ((dynamic)parameterValue)[index - batch.RowCount];
                if (entity == null)
                {
                    batch.Mappings.SetValue(index, mapping.Binding, DBNull.Value);
                    continue;
                }
                // Provider-specific values expose Value and IsNull properties; a plain CLR value
                // has neither and takes the first branch.
                var p = entity.GetType().GetPropertyCore("Value");
                var pNull = entity.GetType().GetPropertyCore("IsNull");
                if (p == null)
                {
                    // When the column's DbType equals 19, the value came back as a decimal and the
                    // last member of the binding's path is int or long, the decimal is narrowed to
                    // that member's type before it is stored.
                    if (mapping.Column != null && object.Equals(mapping.Column.DbType, 19) && entity != null && entity.GetType() == typeof(decimal) && mapping.Binding != null && mapping.Binding.GetType() == typeof(PropertyAccessor) && ((PropertyAccessor)mapping.Binding).Members != null && ((PropertyAccessor)mapping.Binding).Members.Length != 0)
                    {
                        var m = mapping.Binding as PropertyAccessor;
                        var mi = m.Members[m.Members.Length - 1];
                        var type = mi is System.Reflection.PropertyInfo ? ((System.Reflection.PropertyInfo)mi).PropertyType : mi is System.Reflection.FieldInfo ? ((System.Reflection.FieldInfo)mi).FieldType : typeof(object);
                        var value = entity.ToString();

                        if (type == typeof(int))
                        {
                            if (int.TryParse(value, out int valueInt))
                            {
                                // Narrowing happens only on an exact string round trip: decimal 42
                                // gives "42", parses to 42 and compares equal; 3000000000 fails
                                // int.TryParse and stays decimal.
                                if (value == valueInt.ToString())
                                {
                                    entity = valueInt;
                                }
                            }
                        }

                        // Checked independently of the int case; for an int member the type test
                        // simply fails.
                        if (type == typeof(long))
                        {
                            if (long.TryParse(value, out long valueLong))
                            {
                                if (value == valueLong.ToString())
                                {
                                    entity = valueLong;
                                }
                            }
                        }
                    }
                    batch.Mappings.SetValue(index, mapping.Binding, entity);
                }
                else if (Convert.ToBoolean(pNull.GetValue(entity, null)))
                {
                    //NULL
                    batch.Mappings.SetValue(index, mapping.Binding, DBNull.Value);
                }
                else
                {
                    // Non-null provider values are unwrapped through their Value property before
                    // storing.
                    object value = p.GetValue(entity, null);
                    batch.Mappings.SetValue(index, mapping.Binding, value);
                }
            }
        }
    }

    public override void ApplyDeleteCommand(BulkBatch batch, DbCommand dbCommand)
    {
        Operations.PrepareDeleteCommand(batch, dbCommand);
    }

    public override void ApplyDeleteOptions(BulkBatch batch, DbCommand dbCommand)
    {
        Operations.BindDeleteParameters(batch, dbCommand);
    }

    /// <summary>
    /// Runs the delete once and records the same count under both Total and Deleted.
    /// </summary>
    public override void ApplyDeleteResult(BulkBatch batch, DbCommand dbCommand)
    {
        int result = ExecuteBatch(dbCommand, batch.Operation, 0);
        batch.Operation.RecordRowsAffected(BulkOperation.AffectedKind.Total, result);
        batch.Operation.RecordRowsAffected(BulkOperation.AffectedKind.Deleted, result);
    }

    public override void ApplyInsertCommand(BulkBatch batch, DbCommand dbCommand)
    {
        Operations.PrepareInsertCommand(batch, dbCommand);
    }

    public override void ApplyInsertOptions(BulkBatch batch, DbCommand dbCommand)
    {
        Operations.BindInsertParameters(batch, dbCommand);
    }

    /// <summary>
    /// Reads output values back only when output columns exist; delete operations never read back
    /// even if columns are configured.
    /// </summary>
    public void ReadBackIfNeeded(BulkBatch batch, DbCommand dbCommand)
    {
        if (batch.Operation.Context.OutputColumns.Count > 0 && batch.Operation.ActionType != BulkOperationActionType.Delete)
        {
            ReadOutputValues(batch, dbCommand);
        }
    }

    /// <summary>
    /// Routes to the insert-if-not-exists path when requested; otherwise executes the prepared
    /// command once and records its count as both Total and Inserted.
    /// </summary>
    public override void ApplySynchronizeCommand(BulkBatch batch, DbCommand dbCommand)
    {
        if (batch.Operation.InsertIfNotExists)
        {
            RunInsertIfNotExists(batch, dbCommand);
        }
        else
        {
            // Computed before execution; with audit on but no output columns, ReadBackIfNeeded
            // still finds nothing to read.
            bool trackEntities = batch.Operation.UseAudit || batch.Operation.Context.OutputColumns.Count > 0;
            int result = ExecuteBatch(dbCommand, batch.Operation, 0);
            batch.Operation.RecordRowsAffected(BulkOperation.AffectedKind.Total, result);
            batch.Operation.RecordRowsAffected(BulkOperation.AffectedKind.Inserted, result);
            if (trackEntities)
            {
                ReadBackIfNeeded(batch, dbCommand);
            }
        }
    }

    /// <summary>
    /// Stages the batch in a private temporary table, inserts into the real table only rows whose
    /// keys are not already there, then drops the staging table. The name starts with Oracle's
    /// default private temporary table prefix and appends a hyphen-free upper-case GUID, giving a
    /// fresh name on each call.
    /// </summary>
    public void RunInsertIfNotExists(BulkBatch batch, DbCommand dbCommand)
    {
        const string tableName = "ORA$PTT_Z";
        string tableName2 = tableName + Guid.NewGuid().ToString().Replace("-", "").ToUpper();
        var tmpCommand = dbCommand.Connection.CreateCommand();
        tmpCommand.Transaction = dbCommand.Transaction;

        // ZZZ_INDEX is excluded from the staged columns.
        var columnMappings = batch.Operation.Context.InsertColumnsWithIdentity.Where(c => c.Name != "ZZZ_INDEX");
        // Each staged column needs its database type text in Column.ObjectName to build the CREATE
        // statement, so a column without it aborts before anything is created.
        if (columnMappings.Any(c => c.Column == null || c.Column.ObjectName == null))
        {
            throw new Exception("Oops! One or more columns type is still not supported for the `InsertIfNotExists` options. " + ExceptionMessage.PleaseReportTheIssue39());
        }

        string columns = string.Join("," + Environment.NewLine, columnMappings.Select(c => "\"" + c.Column.Name + "\" " + c.Column.ObjectName));
        // ON COMMIT PRESERVE DEFINITION keeps the table defined across a commit within the
        // session, so the DROP at the end is what removes it.
        tmpCommand.CommandText = $"\r\ncreate private temporary table {tableName2} (\r\n{columns}\r\n)\r\nON COMMIT PRESERVE DEFINITION";
        ExecuteBatch(tmpCommand, batch.Operation, 0);

        string commandText = dbCommand.CommandText;
        // The prepared insert is redirected to the staging table by replacing every occurrence of
        // the target table name in its text; the original text is saved and restored right after
        // so the command is left as prepared.
        dbCommand.CommandText = dbCommand.CommandText.Replace(batch.Operation.Context.TableName, tableName2);

        // The insert hint is stripped from the staging insert only; the final INSERT below still
        // carries it.
        if (!string.IsNullOrEmpty(batch.Operation.OracleInsertTableHintSql))
        {
            dbCommand.CommandText = dbCommand.CommandText.Replace(batch.Operation.OracleInsertTableHintSql, "");
        }
        ExecuteBatch(dbCommand, batch.Operation, 0);

        dbCommand.CommandText = commandText;

        var insertCommand = dbCommand.Connection.CreateCommand();
        insertCommand.Transaction = dbCommand.Transaction;

        // Only columns not ignored on insert, either on the column itself or on its mapping, are
        // copied from staging to target.
        string columnWithoutIgnoreInsert = string.Join(",", batch.Operation.Context.AllColumns.Where(c => !c.IgnoreOnInsert && (c.Mapping == null || !c.Mapping.IgnoreOnInsert)).Select(c => c.EscapedName));
        // Built against the staging table name and used inside NOT EXISTS to skip rows whose keys
        // already exist in the target.
        string keyCondition = Operations.BuildKeyCondition(batch, tableName2);

        // Can't use wildcard "*"
        insertCommand.CommandText =
            $"\r\n                INSERT {batch.Operation.OracleInsertTableHintSql} INTO {batch.Operation.Context.TableName} ({columnWithoutIgnoreInsert})\r\n                SELECT {columnWithoutIgnoreInsert} FROM {tableName2}\r\n                WHERE NOT EXISTS (SELECT {batch.Operation.OracleSelectInsertIfNotExistsTableHintSql} 1 FROM {batch.Operation.Context.TableName} WHERE {keyCondition})";
        // Only rows actually inserted are counted; staged rows skipped by NOT EXISTS add nothing.
        int count = ExecuteBatch(insertCommand, batch.Operation, 0);
        batch.Operation.RecordRowsAffected(BulkOperation.AffectedKind.Total, count);
        batch.Operation.RecordRowsAffected(BulkOperation.AffectedKind.Inserted, count);

        var deleteDbCommand = dbCommand.Connection.CreateCommand();
        deleteDbCommand.Transaction = dbCommand.Transaction;
        deleteDbCommand.CommandText = "DROP TABLE " + tableName2;
        ExecuteBatch(deleteDbCommand, batch.Operation, 0);
    }

    public override void ApplyMergeCommand(BulkBatch batch, DbCommand dbCommand)
    {
        Operations.PrepareUpdateCommand(batch, dbCommand);
    }

    public override void ApplyMergeOptions(BulkBatch batch, DbCommand dbCommand)
    {
        Operations.BindMergeParameters(batch, dbCommand);
    }

    public void ReadBackAfterInsert(BulkBatch batch, DbCommand dbCommand)
    {
        if (batch.Operation.Context.OutputColumns.Count > 0 && batch.Operation.ActionType != BulkOperationActionType.Delete)
        {
            ReadOutputValues(batch, dbCommand);
        }
    }

    /// <summary>
    /// Runs the merge, counted as Updated, then re-runs the same arrays for rows the merge reported
    /// as not updated, counted as Inserted, and writes their outputs back into the full arrays.
    /// Every parameter value must be an array, since each is cast to Array and rebuilt row by row.
    /// </summary>
    public override void ApplyMergeResult(BulkBatch batch, DbCommand dbCommand)
    {
        bool trackEntities = batch.Operation.UseAudit || batch.Operation.Context.OutputColumns.Count > 0;
        int count = ExecuteBatch(dbCommand, batch.Operation, 0);
        batch.Operation.RecordRowsAffected(BulkOperation.AffectedKind.Total, count);
        batch.Operation.RecordRowsAffected(BulkOperation.AffectedKind.Updated, count);

        // Snapshot of every parameter's full-batch array in parameter order; it is put back after
        // the second run.
        List<Array> oldArrayValues = new List<Array>();
        foreach (var item in dbCommand.Parameters)
        {
            var p = (DbParameter)item;
            oldArrayValues.Add((Array)p.Value);
        }

        List<int> removeIndexes = new List<int>();
        int index = 0;
        // ZZZ_IS_UPDATED holds one flag per row; null, DBNull, decimal zero, or a provider value
        // whose IsNull or IsZero is true marks a row that was not updated.
        var isUpdate = (IEnumerable)dbCommand.Parameters[Operations.ParameterPrefix + "ZZZ_IS_UPDATED"].Value;
        foreach (var item in isUpdate)
        {
            var isUpdateValue = item;
            if (isUpdateValue == null || isUpdateValue == DBNull.Value)
            {
                removeIndexes.Add(index);
            }
            else if (isUpdateValue is decimal)
            {
                if ((decimal)isUpdateValue == 0)
                {
                    removeIndexes.Add(index);
                }
            }
            else if (((dynamic)isUpdateValue).IsNull || ((dynamic)isUpdateValue).IsZero)
            {
                removeIndexes.Add(index);
            }

            index++;
        }

        // With no such rows the second pass is skipped and the arrays stay as executed.
        if (removeIndexes.Count > 0)
        {
            string commandText = dbCommand.CommandText;
            int arrayBindCount = batch.Operation.Context.ArrayBindCount;

            // Each parameter's array is rebuilt to hold only the not-updated rows in their
            // original order; e.g. removeIndexes [1, 3] turns {a, b, c, d} into {b, d}.
            var newArrayValues = new List<List<object>>();
            foreach (var value in oldArrayValues)
            {
                var values = new List<object>();
                for (int i = 0; i < removeIndexes.Count; i++)
                {
                    values.Add(value.GetValue(removeIndexes[i]));
                }
                newArrayValues.Add(values);
            }

            for (int position = 0; position < dbCommand.Parameters.Count; position++)
            {
                dbCommand.Parameters[position].Value = newArrayValues[position].ToArray();
            }

            // ExecuteBatch reads this count, so it must match the shortened arrays before the
            // second run.
            batch.Operation.Context.ArrayBindCount = removeIndexes.Count;

            // Every '--' is removed from the text below, so a hint containing '--' would be
            // altered; such hints are refused first.
            if ((!string.IsNullOrEmpty(batch.Operation.OracleMergeInsertTableHintSql) && batch.Operation.OracleMergeInsertTableHintSql.Contains("--")) || (!string.IsNullOrEmpty(batch.Operation.OracleMergeUpdateTableHintSql) && batch.Operation.OracleMergeUpdateTableHintSql.Contains("--")))
            {
                throw new Exception("Oops! The 'OracleMergeInsertTableHint' or 'OracleMergeUpdateTableHint' cannot contain '--'. Inline comments are automatically replaced by our library.");
            }

            // The leading '--' turns the command's first line into a comment, leaving the lines
            // after it to run.
            dbCommand.CommandText = "--" + dbCommand.CommandText.Replace("--", "");

            var parametersToRemove = new List<Tuple<int, DbParameter>>();
            // The line after the commented one decides which parameters the shortened command
            // still references.
            var validColumnNames = dbCommand.CommandText.Split(new[] { Environment.NewLine }, StringSplitOptions.None)[1];

            for (int i = 0; i < dbCommand.Parameters.Count; i++)
            {
                var parameter = dbCommand.Parameters[i];
                bool isOutputParameter = parameter.ParameterName.StartsWith_InvariantCulture_Core(Operations.ParameterPrefix + "ZZZ");

                // ZZZ-prefixed parameters are kept when their name appears anywhere in that line.
                if (isOutputParameter && validColumnNames.IndexOf_InvariantCulture_Core(parameter.ParameterName) != -1)
                {
                    continue;
                }
                // Other parameters are matched with a trailing ',' or ')' so that P1 is not kept
                // merely because P10 appears.
                if (!isOutputParameter && (validColumnNames.IndexOf_InvariantCulture_Core(parameter.ParameterName + ",") != -1 || validColumnNames.IndexOf_InvariantCulture_Core(parameter.ParameterName + ")") != -1))
                {
                    continue;
                }

                if (batch.Operation.Context.ColumnMappingUserDefined != null)
                {
                    // Check if value exists in one of the columns
                    if (batch.Operation.Context.ColumnMappingUserDefined.Any(c => !string.IsNullOrEmpty(c.FormulaInsert) && c.FormulaInsert.Contains(parameter.ParameterName)))
                    {
                        continue;
                    }
                }

                parametersToRemove.Add(new Tuple<int, DbParameter>(i, parameter));
            }

            foreach (var tuple in parametersToRemove)
            {
                // Parameters the shortened text no longer references are taken off the command for
                // this run.
                dbCommand.Parameters.Remove(tuple.Item2);
            }

            count = ExecuteBatch(dbCommand, batch.Operation, 0);
            batch.Operation.RecordRowsAffected(BulkOperation.AffectedKind.Total, count);
            batch.Operation.RecordRowsAffected(BulkOperation.AffectedKind.Inserted, count);

            foreach (var tuple in parametersToRemove)
            {
                // Reinserting in ascending original index restores the exact parameter order,
                // which the positional restore below relies on.
                dbCommand.Parameters.Insert(tuple.Item1, tuple.Item2);
            }

            // Each parameter gets its full array back; for ZZZ output parameters, element j of the
            // second run is first copied to row removeIndexes[j], e.g. element 0 to row 1 and
            // element 1 to row 3.
            for (int i = 0; i < dbCommand.Parameters.Count; i++)
            {
                var parameter = dbCommand.Parameters[i];
                var oldValue = oldArrayValues[i];
                if (parameter.ParameterName.StartsWith_InvariantCulture_Core(Operations.ParameterPrefix + "ZZZ"))
                {
                    var value = (Array)parameter.Value;
                    for (int j = 0; j < removeIndexes.Count; j++)
                    {
                        int k = removeIndexes[j];
                        var jValue = value.GetValue(j);
                        oldValue.SetValue(jValue, k);
                    }
                }
                parameter.Value = oldValue;
            }

            // Text and bind count are restored so ReadBackAfterInsert and any later reuse see the
            // full batch.
            dbCommand.CommandText = commandText;
            batch.Operation.Context.ArrayBindCount = arrayBindCount;
        }

        if (trackEntities)
        {
            ReadBackAfterInsert(batch, dbCommand);
        }
    }

    public override void OnPrepare(BulkBatch batch)
    {
        throw new Exception("BulkSynchronize is not yet supported for Oracle.");
    }

    public override void ApplyUpdateCommand(BulkBatch batch, DbCommand dbCommand)
    {
        Operations.PrepareUpdateOnlyCommand(batch, dbCommand);
    }

    public override void ApplyUpdateOptions(BulkBatch batch, DbCommand dbCommand)
    {
        Operations.BindSynchronizeParameters(batch, dbCommand);
    }

    public void ReadBackAfterMerge(BulkBatch batch, DbCommand dbCommand)
    {
        if (batch.Operation.Context.OutputColumns.Count > 0 && batch.Operation.ActionType != BulkOperationActionType.Delete)
        {
            ReadOutputValues(batch, dbCommand);
        }
    }

    /// <summary>
    /// Runs the update once, records the count as Total and Updated, and reads output values back
    /// when audit or output columns are enabled.
    /// </summary>
    public override void ApplyUpdateResult(BulkBatch batch, DbCommand dbCommand)
    {
        bool trackEntities = batch.Operation.UseAudit || batch.Operation.Context.OutputColumns.Count > 0;
        int count = ExecuteBatch(dbCommand, batch.Operation, 0);
        batch.Operation.RecordRowsAffected(BulkOperation.AffectedKind.Total, count);
        batch.Operation.RecordRowsAffected(BulkOperation.AffectedKind.Updated, count);
        if (trackEntities)
        {
            ReadBackAfterMerge(batch, dbCommand);
        }
    }

    /// <summary>
    /// Shared builder that prepares and binds every command and supplies the parameter prefix used
    /// to find output parameters by name.
    /// </summary>
    internal BulkCommandBuilder3 Operations = new BulkCommandBuilder3();
}
