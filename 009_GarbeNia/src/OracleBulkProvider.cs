using Microsoft.CSharp.RuntimeBinder;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using GarbeNia;
using GarbeNia.Internal;
using Z.EntityFramework.Extensions;
#pragma warning disable CS1591

internal class OracleBulkProvider : BulkOperationExecutor
{
    internal OracleBulkCommandBuilder Statements = new OracleBulkCommandBuilder();

    #region Commands

    #region NewCommand

    /// <summary>
    /// Create a new connection context.
    /// </summary>
    /// <param name="context">The bulk argument.</param>
    /// <returns>Return the new connection context.</returns>
    public override OwnedConnection CreateContext(BulkBatch context)
    {
        return new EntityConnectionSetup(context.Operation);
    }

    /// <summary>
    /// Create a new command.
    /// </summary>
    /// <param name="cmd">The command argument.</param>
    /// <returns>Return the new command.</returns>
    public DbCommand CloneCommand(DbCommand cmd)
    {
        DbCommand newCommand = cmd.Connection.CreateCommand();
        newCommand.Transaction = cmd.Transaction;
        newCommand.CommandTimeout = cmd.CommandTimeout;
        return newCommand;
    }

    #endregion

    #region ExecuteNonQuery

    /// <summary>
    /// Execute a command.
    /// </summary>
    /// <param name="cmd">The command argument.</param>
    /// <param name="bulk">The bulk argument.</param>
    /// <param name="executeOption">The executeOption argument.</param>
    /// <returns>Return the number of rows affected.</returns>
    public virtual int ExecuteBulkCommand(DbCommand cmd, BulkOperation bulk, int executeOption = 0)
    {
        // SET ARRAY BIND COUNT
        if (bulk.Context.ColumnOrdinal != 0)
        {
            // CUSTOM PROVIDER
            if (bulk.CustomProvider != null && bulk.CustomProvider.SetArrayBindCount != null)
            {
                bulk.CustomProvider.SetArrayBindCount(cmd, bulk.Context.ColumnOrdinal);
            }
            else if (bulk.Provider == ProviderType.HibernatingRhinosAppenderOracle
                || bulk.Provider == ProviderType.HibernatingRhinosAppenderOracleManaged
                || bulk.Provider == ProviderType.HibernatingRhinosAppenderOracleDevArt)
            {
                // Wrapped commands do not expose ArrayBindCount themselves, so it is set on the
                // underlying provider command.
                DbCommand providerCommand = CommandFactory.UnwrapCommand(cmd);

                CoreExtensions.GetPropertyCore(providerCommand.GetType(), "ArrayBindCount").SetValue(providerCommand, bulk.Context.ColumnOrdinal, null);
            }
            else
            {
                CoreExtensions.GetPropertyCore(cmd.GetType(), "ArrayBindCount").SetValue(cmd, bulk.Context.ColumnOrdinal, null);
            }
        }

        // LOG COMMAND
        if (bulk.IsSqlTimingEnabled())
        {
            bulk.LogExecutingCommand(cmd);
        }

        int rowAffected = cmd.ExecuteNonQuery();

        if (bulk.IsSqlTimingEnabled())
        {
            bulk.LogExecutedCommand(cmd, rowAffected.ToString());
        }

        return rowAffected;
    }

    #endregion

    #region Far methods

    internal void CopyInsertedValues(BulkBatch c, System.Data.DataTable t)
    {
        var bulk = c.Operation;

        #region Rows

        var rows = t.Rows.GetEnumerator();

        while (rows.MoveNext())
        {
            var row = (DataRow)rows.Current;

            // DRALAVEL_INDEX holds the position of the source entity in the batch, which is where each
            // output value is copied back.
            int index = Convert.ToInt32(row["DRALAVEL_INDEX"]);

            #region Columns

            foreach (var col in bulk.Context.Filters)
            {
                // Each output column is read under its name with the "_zzzinserted" suffix.
                object value = row[col.DefaultExpression + "_zzzinserted"];

                // output value
                c.Mappings.SetValue(index, col.Converter, value);
            }

            #endregion
        }

        #endregion
    }

    internal void ApplyOutputParameters(BulkBatch c, DbCommand cmd)
    {
        // OUTPUT VALUE
        for (int index = c.EndIndex; index <= c.StartIndex; index++)
        {
            // Columns
            for (int i = 0; i < c.Operation.Context.Filters.Count; i++)
            {
                var col = c.Operation.Context.Filters[i];

                string paramOutputName = Statements.ParameterPrefix + "ZZZOUTPUT_" + i.ToString();

                // Get param value
                var values = cmd.Parameters[paramOutputName].Value;
                // Output arrays come back as provider-specific types, so indexing is done
                // dynamically instead of through a known array type.
                object value = ((dynamic)values)[index - c.EndIndex];

                if (value == null)
                {
                    // Set the value as is
                    c.Mappings.SetValue(index, col.Converter, DBNull.Value);

                    continue;
                }

                // A value with a "Value" property is a provider wrapper struct and is unwrapped
                // through IsNull and Value; a plain value is stored as is.
                var isValueProp = CoreExtensions.GetPropertyCore(value.GetType(), "Value");
                var isNullProp = CoreExtensions.GetPropertyCore(value.GetType(), "IsNull");

                if (isValueProp == null)
                {
                    // OutputValueWithType
                    if (col.SchemaColumn != null)
                    {
                        // An unsigned 32-bit column comes back as decimal; when the target member
                        // is int or long and the decimal text round-trips exactly, e.g. "42" to
                        // 42, it is converted so the member assignment matches its type; "42.0"
                        // stays decimal.
                        if (Equals(col.SchemaColumn.DbType, DbType.UInt32) && value != null && value.GetType() == typeof(decimal))
                        {
                            if (col.Converter != null && col.Converter.GetType() == typeof(MemberAccessor))
                            {
                                if (((MemberAccessor)col.Converter).Members != null && ((MemberAccessor)col.Converter).Members.Length > 0)
                                {
                                    var qmp = (col.Converter as MemberAccessor);
                                    var mr = qmp.Members[qmp.Members.Length - 1];
                                    var t = mr is System.Reflection.PropertyInfo ? ((System.Reflection.PropertyInfo)mr).PropertyType : mr is System.Reflection.FieldInfo ? ((System.Reflection.FieldInfo)mr).FieldType : typeof(object);

                                    var s = value.ToString();
                                    var parsedInt = 0;

                                    if (t == typeof(int))
                                    {
                                        if (int.TryParse(s, out parsedInt))
                                        {
                                            if (s == parsedInt.ToString())
                                            {
                                                value = parsedInt;
                                            }
                                        }
                                    }

                                    long objout;
                                    if (t == typeof(long))
                                    {
                                        if (long.TryParse(s, out objout))
                                        {
                                            if (s == objout.ToString())
                                            {
                                                value = objout;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }

                    // Set the value
                    c.Mappings.SetValue(index, col.Converter, value);
                }
                else
                {
                    // Check if value is null
                    if (Convert.ToBoolean(isNullProp.GetValue(value, null)))
                    {
                        // Set value at null
                        c.Mappings.SetValue(index, col.Converter, DBNull.Value);
                    }
                    else
                    {
                        // Get value
                        object realValue = isValueProp.GetValue(value, null);

                        // Set value
                        c.Mappings.SetValue(index, col.Converter, realValue);
                    }
                }
            }
        }
    }

    #endregion

    #region BulkDelete

    /// <summary>
    /// Create the sql query needed to delete data.
    /// </summary>
    /// <param name="c">Context.</param>
    /// <param name="cmd">Sql command to fill.</param>
    public override void BeforeDeleteCommand(BulkBatch c, DbCommand cmd)
    {
        Statements.PrepareDeleteCommand(c, cmd);
    }

    /// <summary>
    /// Bind the values needed to delete data.
    /// </summary>
    /// <param name="c">Context.</param>
    /// <param name="cmd">Sql command to fill.</param>
    public override void AfterDeleteCommand(BulkBatch c, DbCommand cmd)
    {
        Statements.BindPrimaryKeyArrayValues(c, cmd);
    }

    /// <summary>
    /// Execute the delete command.
    /// </summary>
    /// <param name="c">Context.</param>
    /// <param name="cmd">Sql command to execute.</param>
    public override void FinishDeleteCommand(BulkBatch c, DbCommand cmd)
    {
        var rowAffected = ExecuteBulkCommand(cmd, c.Operation);

        // A delete counts toward both the affected total and the deleted total.
        c.Operation.AddRowsAffected(BulkOperation.RowOperationKind.Total, rowAffected);
        c.Operation.AddRowsAffected(BulkOperation.RowOperationKind.Deleted, rowAffected);
    }

    #endregion

    #region BulkInsert

    /// <summary>
    /// Create the sql query needed to process and insert data.
    /// </summary>
    /// <param name="c">Context.</param>
    /// <param name="cmd">Sql command to fill.</param>
    public override void BeforeInsertCommand(BulkBatch c, DbCommand cmd)
    {
        Statements.PrepareInsertCommand(c, cmd);
    }

    /// <summary>
    /// Bind the values needed to insert data.
    /// </summary>
    /// <param name="c">Context.</param>
    /// <param name="cmd">Sql command to fill.</param>
    public override void AfterInsertCommand(BulkBatch c, DbCommand cmd)
    {
        Statements.BindInsertArrayValues(c, cmd);
    }

    /// <summary>
    /// Detect the output value of the inserted rows.
    /// </summary>
    /// <param name="c">Context.</param>
    /// <param name="cmd">Sql command.</param>
    public void ApplyOutputIfNeeded(BulkBatch c, DbCommand cmd)
    {
        // DETECT IDENTITY OUTPUT VALUE
        if (c.Operation.Context.Filters.Count > 0 && c.Operation.ActionType != BulkOperationActionType.Delete)
        {
            ApplyOutputParameters(c, cmd);
        }
    }

    /// <summary>
    /// Execute the insert command.
    /// </summary>
    /// <param name="c">Context.</param>
    /// <param name="cmd">Sql command to execute.</param>
    public override void FinishInsertCommand(BulkBatch c, DbCommand cmd)
    {
        if (c.Operation.InsertIfNotExists == true)
        {
            ExecuteInsertIfNotExists(c, cmd);

            return;
        }

        // Output values are copied back when audit is on or output columns exist;
        // ApplyOutputIfNeeded checks again that output columns exist.
        bool detectIdentityOutputValue = c.Operation.AuditEnabled == true || c.Operation.Context.Filters.Count > 0;

        var rowAffected = ExecuteBulkCommand(cmd, c.Operation);

        c.Operation.AddRowsAffected(BulkOperation.RowOperationKind.Total, rowAffected);
        c.Operation.AddRowsAffected(BulkOperation.RowOperationKind.Inserted, rowAffected);

        if (detectIdentityOutputValue == true)
        {
            ApplyOutputIfNeeded(c, cmd);
        }
    }

    /// <summary>
    /// Insert the rows that do not exist yet, through a temporary table.
    /// </summary>
    /// <param name="c">Context.</param>
    /// <param name="cmd">Sql command to execute.</param>
    public void ExecuteInsertIfNotExists(BulkBatch c, DbCommand cmd)
    {
        // Create a temporary table
        string tableName = "ORA$PTT_Z";

        // A new GUID per call gives each run its own temporary table name, so concurrent or
        // repeated runs in one session do not collide.
        tableName = tableName + Guid.NewGuid().ToString().Replace("-", "").ToUpper();

        DbCommand ddlCmd = cmd.Connection.CreateCommand();
        ddlCmd.Transaction = cmd.Transaction;

        var properties = c.Operation.Context.Overrides.Where(oo => oo.DefaultExpression != "DRALAVEL_INDEX");

        // Every column needs a known SQL type to build the temporary table, so unsupported types
        // fail before any statement runs.
        if (properties.Any(oo => oo.SchemaColumn == null || oo.SchemaColumn.tableSchema == null))
        {
            throw new Exception("Oops! One or more columns type is still not supported for the `InsertIfNotExists` options. " + ExceptionMessage.PleaseReportTheIssue39());
        }

        string columns = "," + Environment.NewLine;

        columns = string.Join(columns, properties.Select(oo => "\"" + oo.SchemaColumn.Name + "\" " + oo.SchemaColumn.tableSchema));

        // ON COMMIT PRESERVE DEFINITION keeps the table for the session across commits, which is
        // why it is dropped explicitly at the end.
        ddlCmd.CommandText = @"
create private temporary table " + tableName + @" (
" + columns + @"
)
ON COMMIT PRESERVE DEFINITION";

        ExecuteBulkCommand(ddlCmd, c.Operation);

        var tempSql = cmd.CommandText;

        // The prepared insert is redirected into the temporary table by replacing the mapped table
        // name, and any insert hint is removed because it targets the real table.
        cmd.CommandText = cmd.CommandText.Replace(c.Operation.Context.MappedName, tableName);
        if (!string.IsNullOrEmpty(c.Operation.OracleInsertTableHintSql))
        {
            cmd.CommandText = cmd.CommandText.Replace(c.Operation.OracleInsertTableHintSql, "");
        }

        ExecuteBulkCommand(cmd, c.Operation);

        DbCommand dmlCmd = cmd.Connection.CreateCommand();
        dmlCmd.Transaction = cmd.Transaction;

        // The original insert text is restored so later batches reuse the prepared statement
        // against the real table.
        cmd.CommandText = tempSql;

        var notMatchProperties = c.Operation.Context.ChildTables.Where(oo => oo.SkipOnUpdate == false && (oo.Mapping == null || oo.Mapping.IgnoreOnInsert == false));

        string columnsUpdate = ",";

        columnsUpdate = string.Join(columnsUpdate, notMatchProperties.Select(oo => oo.Collation));

        var insertIfNotExistsTable = Statements.BuildJoinCondition(c, tableName);

        // Only rows with no match in the destination under the join condition are copied, so
        // existing rows are left untouched.
        dmlCmd.CommandText = @"
                INSERT " + c.Operation.OracleInsertTableHintSql + " INTO " + c.Operation.Context.MappedName + " (" + columnsUpdate + @")
                SELECT " + columnsUpdate + " FROM " + tableName + @"
                WHERE NOT EXISTS (SELECT " + c.Operation.OracleSelectInsertIfNotExistsTableHintSql + " 1 FROM " + c.Operation.Context.MappedName + " WHERE " + insertIfNotExistsTable + ")";

        var rowAffected = ExecuteBulkCommand(dmlCmd, c.Operation);

        c.Operation.AddRowsAffected(BulkOperation.RowOperationKind.Total, rowAffected);
        c.Operation.AddRowsAffected(BulkOperation.RowOperationKind.Inserted, rowAffected);

        // Drop the temporary table
        var dropCmd = cmd.Connection.CreateCommand();
        dropCmd.Transaction = cmd.Transaction;
        dropCmd.CommandText = "DROP TABLE " + tableName;
        ExecuteBulkCommand(dropCmd, c.Operation);
    }

    #endregion

    #region BulkMerge

    /// <summary>
    /// Create the sql query needed to merge data.
    /// </summary>
    /// <param name="c">Context.</param>
    /// <param name="cmd">Sql command to fill.</param>
    public override void BeforeMergeCommand(BulkBatch c, DbCommand cmd)
    {
        Statements.PrepareUpdateCommand(c, cmd);
    }

    /// <summary>
    /// Bind the values needed to merge data.
    /// </summary>
    /// <param name="c">Context.</param>
    /// <param name="cmd">Sql command to fill.</param>
    public override void AfterMergeCommand(BulkBatch c, DbCommand cmd)
    {
        Statements.BindUpdateArrayValues(c, cmd);
    }

    /// <summary>
    /// Detect the output value of the merged rows.
    /// </summary>
    /// <param name="c">Context.</param>
    /// <param name="cmd">Sql command.</param>
    public void ApplyOutputAfterMerge(BulkBatch c, DbCommand cmd)
    {
        var bulk = c.Operation;

        // DETECT IDENTITY OUTPUT VALUE
        if (bulk.Context.Filters.Count > 0 && bulk.ActionType != BulkOperationActionType.Delete)
        {
            ApplyOutputParameters(c, cmd);
        }
    }

    /// <summary>
    /// Execute the merge command, then insert the rows that were not updated.
    /// </summary>
    /// <param name="c">Context.</param>
    /// <param name="cmd">Sql command to execute.</param>
    public override void FinishMergeCommand(BulkBatch c, DbCommand cmd)
    {
        // The condition is read before execution, because the merge path changes the bind count
        // and parameters in between.
        bool detectIdentityOutputValue = c.Operation.AuditEnabled == true || c.Operation.Context.Filters.Count > 0;

        int rowAffected = ExecuteBulkCommand(cmd, c.Operation);

        c.Operation.AddRowsAffected(BulkOperation.RowOperationKind.Total, rowAffected);
        c.Operation.AddRowsAffected(BulkOperation.RowOperationKind.Updated, rowAffected);

        // The full bound arrays are captured before any rewriting, because the second pass
        // compacts them and they must be restored and refilled afterwards.
        List<System.Array> values = new List<System.Array>();
        foreach (DbParameter param in cmd.Parameters)
            values.Add((System.Array)param.Value);

        // Convert "is_updated" array to the index of rows not updated.
        List<int> indexUpdated = new List<int>();

        // Each row's "is updated" flag is returned in one output array; a null or zero flag marks
        // a row the merge did not touch, which still has to be inserted.
        var isUpdated = ((IEnumerable)cmd.Parameters[Statements.ParameterPrefix + "DRALAVEL_IS_UPDATED"].Value).GetEnumerator();

        for (int i = 0; isUpdated.MoveNext(); i++)
        {
            if (isUpdated.Current == null || isUpdated.Current == DBNull.Value)
            {
                // add because null
                indexUpdated.Add(i);
            }
            else if (isUpdated.Current is decimal)
            {
                if ((decimal)isUpdated.Current == 0)
                {
                    // add because equal to 0
                    indexUpdated.Add(i);
                }
            }
            else
            {
                // Provider-specific decimal structs expose IsNull and IsZero instead of being a
                // plain decimal, so they are read dynamically.
                if (((dynamic)isUpdated.Current).IsNull || ((dynamic)isUpdated.Current).IsZero)
                {
                    // add because null or 0
                    indexUpdated.Add(i);
                }
            }
        }

        // The insert pass only runs when at least one row was not updated; otherwise the merge
        // result stands alone.
        if (indexUpdated.Count > 0)
        {
            var tempSql = cmd.CommandText;

            // The bind count is changed to the number of rows left for the insert pass, so the
            // original is saved to restore afterwards.
            var tempRowCount = c.Operation.Context.ColumnOrdinal;

            var valuesUpdated = new List<System.Collections.Generic.List<object>>();

            foreach (var value in values)
            {
                var temp = new System.Collections.Generic.List<object>();

                // Each parameter array is reduced to the rows not updated, keeping the same order
                // as indexUpdated, so element k of every array belongs to the same row.
                for (int i = 0; i < indexUpdated.Count; i++)
                {
                    temp.Add(value.GetValue(indexUpdated[i]));
                }

                valuesUpdated.Add(temp);
            }

            for (int i = 0; i < cmd.Parameters.Count; i++)
            {
                cmd.Parameters[i].Value = valuesUpdated[i].ToArray();
            }

            // The bind count must equal the length of the compacted arrays, or the provider would
            // read past their end.
            c.Operation.Context.ColumnOrdinal = indexUpdated.Count;

            //--------------------------------------------------------------------------------------------------------------------------------------

            // Remove parameters not needed
            if ((string.IsNullOrEmpty(c.Operation.OracleMergeInsertTableHintSql) == false && c.Operation.OracleMergeInsertTableHintSql.Contains("--") == true)
                || (string.IsNullOrEmpty(c.Operation.OracleMergeUpdateTableHintSql) == false && c.Operation.OracleMergeUpdateTableHintSql.Contains("--") == true))
            {
                throw new Exception("Oops! The 'OracleMergeInsertTableHint' or 'OracleMergeUpdateTableHint' cannot contain '--'. Inline comments are automatically replaced by our library.");
            }

            // Prefixing "--" and stripping every inline "--" turns the first line into a comment
            // marker, so any hint containing "--" would cut the statement short; the check above
            // rejects such hints before this runs.
            cmd.CommandText = "--" + cmd.CommandText.Replace("--", "");

            // The second line of the rewritten text holds the column list that decides which bound
            // parameters the insert still references.
            var columns = cmd.CommandText.Split(new string[] { Environment.NewLine }, StringSplitOptions.None)[1];

            var tempIndex = 0;

            var cmdParamToRemove = new System.Collections.Generic.List<Tuple<int, DbParameter>>();

            // Parameters are not removed inside this loop, so tempIndex stays aligned with the
            // original positions that are recorded for reinsertion after execution.
            while (tempIndex < cmd.Parameters.Count)
            {
                var parm = cmd.Parameters[tempIndex];

                // Internal "ZZZ" parameters are always kept; other parameters are kept only when
                // their name appears in the column list followed by "," or ")", which avoids
                // matching a name that is a prefix of a longer one.
                if (CoreExtensions.StartsWith_InvariantCulture_Core(parm.ParameterName, Statements.ParameterPrefix + "ZZZ") == false || CoreExtensions.IndexOf_InvariantCulture_Core(columns, parm.ParameterName) != -1)
                {
                    if (CoreExtensions.StartsWith_InvariantCulture_Core(parm.ParameterName, Statements.ParameterPrefix + "ZZZ") == true || CoreExtensions.IndexOf_InvariantCulture_Core(columns, parm.ParameterName + ",") != -1 || CoreExtensions.IndexOf_InvariantCulture_Core(columns, parm.ParameterName + ")") != -1) // keep parameters used by the statement
                    {
                        tempIndex++;

                        continue;
                    }
                }

                if (c.Operation.Context.ColumnMappings != null)
                {
                    // A parameter referenced only by an insert formula must stay bound even though
                    // the column list does not name it.
                    if (c.Operation.Context.ColumnMappings.Any(oo => string.IsNullOrEmpty(oo.FormulaInsert) == false && oo.DestinationFormulaText.Contains(parm.ParameterName) == true))
                    {
                        // parameters used by the Merge but not directly by the Update or Insert
                        tempIndex++;

                        continue;
                    }
                }

                cmdParamToRemove.Add(new Tuple<int, DbParameter>(tempIndex, parm));

                tempIndex++;
            }

            foreach (var mcr in cmdParamToRemove)
            {
                cmd.Parameters.Remove(mcr.Item2);
            }

            // Execute
            rowAffected = ExecuteBulkCommand(cmd, c.Operation);
            c.Operation.AddRowsAffected(BulkOperation.RowOperationKind.Total, rowAffected);
            c.Operation.AddRowsAffected(BulkOperation.RowOperationKind.Inserted, rowAffected);

            // Removed parameters go back at their recorded positions in ascending order, so each
            // insert lands where it was and values[i] again matches Parameters[i].
            foreach (var mcr in cmdParamToRemove)
            {
                cmd.Parameters.Insert(mcr.Item1, mcr.Item2);
            }

            for (int i = 0; i < cmd.Parameters.Count; i++)
            {
                var param = cmd.Parameters[i];
                var val = values[i];

                // Only the internal output arrays carry results from the insert; their compacted
                // entries are written back at the original row positions, e.g. indexUpdated {1,4}
                // puts entry 0 at row 1 and entry 1 at row 4.
                if (CoreExtensions.StartsWith_InvariantCulture_Core(param.ParameterName, Statements.ParameterPrefix + "ZZZ"))
                {
                    var paramValue = (System.Array)param.Value;

                    for (int o = 0; o < indexUpdated.Count; o++)
                    {
                        int j = indexUpdated[o];

                        var override_ = paramValue.GetValue(o);

                        val.SetValue(override_, j);
                    }
                }

                param.Value = val;
            }

            // The full statement and the original bind count are restored so the output step and
            // any later batch see the whole batch again.
            cmd.CommandText = tempSql;
            c.Operation.Context.ColumnOrdinal = tempRowCount;
        }

        //--------------------------------------------------------------------------------------------------------------------------------------

        // PERFORM BulkMerge on Detected Identity Output Value
        if (detectIdentityOutputValue == true)
        {
            ApplyOutputAfterMerge(c, cmd);
        }
    }

    #endregion

    #region CustomBulkSynchronize

    public override void ProcessSynchronizeOperation(BulkBatch c)
    {
        throw new Exception("BulkSynchronize is not yet supported for Oracle.");
    }

    #endregion

    #region CustomBulkUpdate

    /// <summary>
    /// Create the sql query needed to update data.
    /// </summary>
    /// <param name="c">Context.</param>
    /// <param name="cmd">Sql command to fill.</param>
    public override void BeforeUpdateCommand(BulkBatch c, DbCommand cmd)
    {
        Statements.PrepareUpdateOnlyCommand(c, cmd);
    }

    /// <summary>
    /// Bind the values needed to update data.
    /// </summary>
    /// <param name="c">Context.</param>
    /// <param name="cmd">Sql command to fill.</param>
    public override void AfterUpdateCommand(BulkBatch c, DbCommand cmd)
    {
        Statements.BindMergeArrayValues(c, cmd);
    }

    /// <summary>
    /// Detect the output value of the updated rows.
    /// </summary>
    /// <param name="c">Context.</param>
    /// <param name="cmd">Sql command.</param>
    public void ApplyOutputAfterUpdate(BulkBatch c, DbCommand cmd)
    {
        var bulk = c.Operation;

        // DETECT IDENTITY OUTPUT VALUE
        if (bulk.Context.Filters.Count > 0 && bulk.ActionType != BulkOperationActionType.Delete)
        {
            ApplyOutputParameters(c, cmd);
        }
    }

    /// <summary>
    /// Execute the update command.
    /// </summary>
    /// <param name="c">Context.</param>
    /// <param name="cmd">Sql command to execute.</param>
    public override void FinishUpdateCommand(BulkBatch c, DbCommand cmd)
    {
        bool detectIdentityOutputValue = c.Operation.AuditEnabled == true || c.Operation.Context.Filters.Count > 0;

        var rowAffected = ExecuteBulkCommand(cmd, c.Operation);

        c.Operation.AddRowsAffected(BulkOperation.RowOperationKind.Total, rowAffected);
        c.Operation.AddRowsAffected(BulkOperation.RowOperationKind.Updated, rowAffected);

        if (detectIdentityOutputValue == true)
        {
            ApplyOutputAfterUpdate(c, cmd);
        }
    }

    #endregion

    #endregion
}
#pragma warning restore CS1591
