/*
 * Builds Oracle-style bulk DELETE, INSERT and UPDATE commands that send a whole batch of rows in
 * one execution through array-bound parameters. For each command kind, a Prepare method renames
 * input columns to P_n staging names and fills the @(Model.X) markers of a SQL template once into
 * a cached string. It then adds named input and output parameters and sets CommandText,
 * substituting the table name on every call. A matching Bind method then reads the batch's rows
 * into per-column arrays through ExecuteArrayBinding, which records the row count that
 * BindArrayParameters uses to size the output arrays. Prepare must run before Bind, since Bind
 * finds parameters by the names Prepare gave them.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Reflection;
using GarbeNia;
using GarbeNia.Internal;

/// <summary>
/// Each instance holds cached SQL strings and a cached set clause that are filled once and never
/// cleared here, so one instance should serve batches of one operation with unchanged columns and
/// options.
/// </summary>
internal class BulkCommandBuilder3
{
    /// <summary>
    /// Templates are filled with plain string.Replace on their @(Model.X) markers.
    /// DestinationTableName stays in the cached text and is replaced again on each Prepare call.
    /// </summary>
    internal const string DeleteStagingTemplate = "DELETE @(Model.OracleDeleteTableHint) FROM @(Model.DestinationTableName) WHERE @(Model.PrimaryKeyStagingJoin)";

    internal const string InsertTemplate = "INSERT @(Model.OracleInsertTableHint) INTO @(Model.DestinationTableName) (@(Model.InsertColumnNames)) VALUES(@(Model.ParameterNames))";

    /// <summary>
    /// RETURNING ... INTO copies values of the affected rows into output bind parameters;
    /// BindArrayParameters gives those parameters one slot per batch row.
    /// </summary>
    internal const string InsertReturningTemplate = "INSERT @(Model.OracleInsertTableHint) INTO @(Model.DestinationTableName) (@(Model.InsertColumnNames)) VALUES(@(Model.ParameterNames)) RETURNING @(Model.ReturningName)";

    /// <summary>
    /// Used when there are no input columns: naming one column with VALUES (default) inserts a row
    /// in which every column takes its default.
    /// </summary>
    internal const string InsertDefaultTemplate = "INSERT @(Model.OracleInsertTableHint) INTO @(Model.DestinationTableName) (@(Model.FirstColumn)) VALUES (default)";

    internal const string InsertDefaultReturningTemplate = "INSERT @(Model.OracleInsertTableHint) INTO @(Model.DestinationTableName) (@(Model.FirstColumn)) VALUES (default) RETURNING @(Model.ReturningName)";

    internal const string UpdateTemplate = "UPDATE @(Model.OracleUpdateTableHint) @(Model.DestinationTableName) SET @(Model.UpdateSetNameAndParameter) WHERE @(Model.PrimaryKeyStagingJoin)";

    internal const string UpdateReturningTemplate = "UPDATE @(Model.OracleUpdateTableHint) @(Model.DestinationTableName) SET @(Model.UpdateSetNameAndParameter) WHERE @(Model.PrimaryKeyStagingJoin) RETURNING @(Model.ReturningName)";

    /// <summary>
    /// The second line starts with --, so the INSERT text after it is an SQL comment and only the
    /// UPDATE runs.
    /// </summary>
    internal const string UpdateWithInsertCommentTemplate = "UPDATE @(Model.OracleUpdateTableHint) @(Model.DestinationTableName) SET @(Model.UpdateSetNameAndParameter) WHERE @(Model.PrimaryKeyStagingJoin) RETURNING @(Model.ReturningName)\r\n--INSERT @(Model.OracleInsertTableHint) INTO @(Model.DestinationTableName) (@(Model.InsertColumnNames)) VALUES(@(Model.ParameterNames))";

    internal const string UpdateReturningWithInsertCommentTemplate = "UPDATE @(Model.OracleUpdateTableHint) @(Model.DestinationTableName) SET @(Model.UpdateSetNameAndParameter) WHERE @(Model.PrimaryKeyStagingJoin) RETURNING @(Model.ReturningName)\r\n--INSERT @(Model.OracleInsertTableHint) INTO @(Model.DestinationTableName) (@(Model.InsertColumnNames)) VALUES(@(Model.ParameterNames)) RETURNING @(Model.ReturningName)";

    /// <summary>
    /// Called for every parameter this class creates, with the column's DbType (or OutputDbType),
    /// to set the provider-specific parameter type.
    /// </summary>
    public Action<DbParameter, object> ParameterBinder;

    /// <summary>The prefix used on parameter names.</summary>
    public string ParameterPrefix = ":";

    /// <summary>
    /// Handed to ParameterBinder as the type of the is-updated output parameter, in place of a
    /// column DbType.
    /// </summary>
    public int OutputDbType = 112;

    /// <summary>The prefix used on output parameter names. The index is attached to it.</summary>
    public string OutputParameterPrefix = "ZZZOUTPUT_";

    /// <summary>The parameter name that receives the update flag of the returning clause.</summary>
    public string IsUpdatedColumnName = "ZZZ_IS_UPDATED";

    /// <summary>
    /// The cached SQL fields are built from the first batch that reaches each Prepare method and
    /// are reused for later batches without being rebuilt.
    /// </summary>
    public string CachedDeleteSql;

    public string CachedInsertSql;

    public string CachedUpdateSql;

    public string CachedUpdateOnlySql;

    public string CachedMergeSql;

    public string CachedSynchronizeSql;

    public string CachedSelectSql;

    /// <summary>
    /// Shared by the update and update-only paths: whichever runs first fills it, and
    /// BuildUpdateSetClause returns it unchanged afterwards.
    /// </summary>
    public string CachedSetClause;


    public BulkCommandBuilder3()
    {
        // Default binder; callers may replace the field after construction.
        ParameterBinder = ParameterBinding.SetDbType;
    }


    public void PrepareDeleteCommand(BulkBatch c, DbCommand command)
    {
        // Staging names are reassigned on every call, not only when the SQL is built, so parameter
        // names always match the cached text. Example: input columns ID, NAME become P_0, P_1; a
        // ZZZ_INDEX column keeps its name but still uses up its index.
        for (int i = 0; i < c.Operation.Context.InputColumns.Count; i++)
        {
            if ((c.Operation.Context.InputColumns[i].StagingName == "ZZZ_INDEX") == false)
            {
                c.Operation.Context.InputColumns[i].StagingName = "P_" + i.ToString();
            }
        }

        // The key join reads the staging names set above, so the renaming must happen before this
        // build.
        if (string.IsNullOrEmpty(this.CachedDeleteSql))
        {
            string sql = DeleteStagingTemplate;
            sql = sql.
                Replace("@(Model.PrimaryKeyStagingJoin)", BuildPrimaryKeyJoin(c)).
                Replace("@(Model.OracleDeleteTableHint)", c.Operation.OracleDeleteTableHintSql);

            this.CachedDeleteSql = sql;
        }

        // A delete binds only the key columns, matching the :P_n names used in the WHERE join.
        AddInputParameters(c, command, c.Operation.Context.PrimaryKeyColumns);
        // The cached text is left untouched; only the returned CommandText carries the table name.
        command.CommandText = this.CachedDeleteSql.Replace("@(Model.DestinationTableName)", c.Operation.Context.TableName);
    }


    public void PrepareInsertCommand(BulkBatch c, DbCommand command)
    {
        for (int i = 0; i < c.Operation.Context.InputColumns.Count; i++)
        {
            if ((c.Operation.Context.InputColumns[i].StagingName == "ZZZ_INDEX") == false)
            {
                c.Operation.Context.InputColumns[i].StagingName = "P_" + i.ToString();
            }
        }

        if (string.IsNullOrEmpty(this.CachedInsertSql))
        {
            BulkOperation bo = c.Operation;
            // Any output column or audit request switches to a template with a RETURNING clause.
            bool b = bo.UseAudit || bo.Context.OutputColumns.Count > 0;

            string sql;
            if (bo.Context.InputColumns.Count > 0)
            {
                sql = (b ? InsertReturningTemplate : InsertTemplate);
            }
            else
            {
                sql = (b ? InsertDefaultReturningTemplate : InsertDefaultTemplate);

                // An insert without columns still needs one column name: the first key, else the first column.
                GarbeNia.Internal.InformationSchema.Column cd = c.Operation.Context.InformationSchemaTable.IdentityColumn;
                // With no identity column, the first column of the table is used, so the table
                // must have at least one column.
                if (cd == null)
                {
                    cd = c.Operation.Context.InformationSchemaTable.Columns[0];
                }

                sql = sql.Replace("@(Model.FirstColumn)", cd.EscapedName);
            }

            // The default templates have no column-list or parameter markers, so with no input
            // columns these replacements change nothing.
            sql = sql.
                Replace("@(Model.InsertColumnNames)", BuildInsertColumnNames(c)).
                Replace("@(Model.ParameterNames)", BuildParameterNames(c)).
                Replace("@(Model.OracleInsertTableHint)", c.Operation.OracleInsertTableHintSql);

            if (b)
            {
                // Insert returns only the output columns, with no is-updated flag.
                sql = sql.Replace("@(Model.ReturningName)", BuildReturningClause(c, false));
            }

            this.CachedInsertSql = sql;
        }

        // Both branches of the condition pass the same input column list.
        AddInputParameters(c, command, c.Operation.InsertIfNotExists ? c.Operation.Context.InputColumns : c.Operation.Context.InputColumns);

        // Output parameters are named :ZZZOUTPUT_0, :ZZZOUTPUT_1 and so on, in output-column
        // order, matching the INTO list of the returning clause.
        AddRowParameters(c, command, false);

        command.CommandText = this.CachedInsertSql.Replace("@(Model.DestinationTableName)", c.Operation.Context.TableName);
    }


    public void PrepareUpdateCommand(BulkBatch c, DbCommand command)
    {
        for (int i = 0; i < c.Operation.Context.InputColumns.Count; i++)
        {
            if ((c.Operation.Context.InputColumns[i].StagingName == "ZZZ_INDEX") == false)
            {
                c.Operation.Context.InputColumns[i].StagingName = "P_" + i.ToString();
            }
        }

        if (string.IsNullOrEmpty(this.CachedUpdateSql))
        {
            bool auditOutput = c.Operation.UseAudit || c.Operation.Context.OutputColumns.Count > 0;

            // Both update templates end in RETURNING, so even without audit or output columns the
            // command still returns the is-updated flag.
            string sql = (auditOutput ? UpdateReturningWithInsertCommentTemplate : UpdateWithInsertCommentTemplate);

            sql = sql.
                Replace("@(Model.PrimaryKeyStagingJoin)", BuildPrimaryKeyJoin(c)).
                Replace("@(Model.UpdateSetNameAndParameter)", BuildUpdateSetClause(c)).
                Replace("@(Model.InsertColumnNames)", BuildInsertColumnNames(c)).
                Replace("@(Model.ParameterNames)", BuildParameterNames(c)).
                Replace("@(Model.OracleInsertTableHint)", c.Operation.OracleInsertTableHintSql).
                Replace("@(Model.OracleUpdateTableHint)", c.Operation.OracleUpdateTableHintSql);

            if (auditOutput)
            {
                sql = sql.
                    Replace("@(Model.ReturningName)", BuildReturningClause(c, true)).
                    Replace("@(Model.ArrayBindingInitialize)", BuildArrayBindingInitialize(c));
            }
            else
            {
                // With includeIsUpdated true, the clause never throws. With no output columns it
                // is "1 INTO :ZZZ_IS_UPDATED".
                sql = sql.
                    Replace("@(Model.ReturningName)", BuildReturningClause(c, true));
            }

            this.CachedUpdateSql = sql;
        }

        // Update columns and key columns are added separately; bind-by-name, set in
        // AddInputParameters, makes their order relative to the SQL irrelevant.
        AddInputParameters(c, command, c.Operation.Context.UpdateColumns);
        AddInputParameters(c, command, c.Operation.Context.PrimaryKeyColumns);
        // Passing true adds :ZZZ_IS_UPDATED, which the returning clause built above always names.
        AddRowParameters(c, command, true);

        command.CommandText = this.CachedUpdateSql.Replace("@(Model.DestinationTableName)", c.Operation.Context.TableName);
    }


    public void PrepareUpdateOnlyCommand(BulkBatch c, DbCommand command)
    {
        for (int i = 0; i < c.Operation.Context.InputColumns.Count; i++)
        {
            if ((c.Operation.Context.InputColumns[i].StagingName == "ZZZ_INDEX") == false)
            {
                c.Operation.Context.InputColumns[i].StagingName = "P_" + i.ToString();
            }
        }

        if (string.IsNullOrEmpty(this.CachedUpdateOnlySql))
        {
            BulkOperation bo = c.Operation;
            bool auditOutput = bo.UseAudit || bo.Context.OutputColumns.Count > 0;

            // Unlike the update path, the plain template has no RETURNING clause and no
            // ReturningName marker.
            string sql = (auditOutput ? UpdateReturningTemplate : UpdateTemplate);

            sql = sql.
                Replace("@(Model.PrimaryKeyStagingJoin)", BuildPrimaryKeyJoin(c)).
                Replace("@(Model.UpdateSetNameAndParameter)", BuildUpdateSetClause(c)).
                Replace("@(Model.OracleUpdateTableHint)", c.Operation.OracleUpdateTableHintSql);

            if (auditOutput)
            {
                // Here the flag is left out, so audit without any output columns reaches the
                // exception in BuildReturningClause.
                sql = sql.
                    Replace("@(Model.ReturningName)", BuildReturningClause(c, false)).
                    Replace("@(Model.ArrayBindingInitialize)", BuildArrayBindingInitialize(c));
            }

            this.CachedUpdateOnlySql = sql;
        }

        AddInputParameters(c, command, c.Operation.Context.UpdateColumns);
        AddInputParameters(c, command, c.Operation.Context.PrimaryKeyColumns);
        AddRowParameters(c, command, false);

        command.CommandText = this.CachedUpdateOnlySql.Replace("@(Model.DestinationTableName)", c.Operation.Context.TableName);
    }


    /// <summary>
    /// Builds the "columns INTO parameters" tail of a RETURNING clause by pairing each output
    /// column's escaped name with a positional output parameter, optionally adding a constant flag.
    /// </summary>
    public string BuildReturningClause(BulkBatch c, bool includeIsUpdated = false)
    {
        List<ColumnMapping2> ao = c.Operation.Context.OutputColumns;
        // Audit without output columns is rejected only when no is-updated flag is requested.
        if (ao.Count == 0 && c.Operation.UseAudit && (includeIsUpdated == false))
        {
            throw new Exception("Oops! The UseAudit feature is not supported for Oracle yet.");
        }

        List<string> aomn = ao.Select(i => i.EscapedName).ToList();
        // Example: output columns ID and VERSION with includeIsUpdated true give "ID, VERSION, 1
        // INTO :ZZZOUTPUT_0, :ZZZOUTPUT_1, :ZZZ_IS_UPDATED" (with their escaped names). These
        // names match AddRowParameters only while ParameterPrefix is ":".
        List<string> aomp = ao.Select((i, j) => ":" + OutputParameterPrefix + j.ToString()).ToList();
        if (includeIsUpdated)
        {
            // Each row the UPDATE changes returns the constant 1 into the flag parameter, whose
            // slots BindArrayParameters starts as DBNull.
            aomn.Add("1");
            aomp.Add(":" + IsUpdatedColumnName);
        }

        return string.Join(", ", aomn) + " INTO " + string.Join(", ", aomp);
    }


    public string BuildArrayBindingInitialize(BulkBatch c)
    {
        // Output columns whose DbType converts to 107 produce ":ZZZOUTPUT_i := 0;" and all others
        // produce an empty string. The joined result therefore keeps one line per output column,
        // some of them blank.
        List<string> s = c.Operation.Context.OutputColumns.Select((p, i) => Convert.ToInt32(p.Column.DbType) == 107 ? ":" + OutputParameterPrefix + i.ToString() + " := 0;" : "").ToList();

        return string.Join(System.Environment.NewLine, s);
    }


    public string BuildInsertColumnNames(BulkBatch c)
    {
        IEnumerable<ColumnMapping2> l;
        // Only an Insert with InsertIfNotExists drops the ZZZ_INDEX column from the list.
        if (c.Operation.ActionType != BulkOperationActionType.Insert || c.Operation.InsertIfNotExists == false)
        {
            l = c.Operation.Context.InputColumns;
        }
        else
        {
            l = c.Operation.Context.InputColumns.Where(x => x.Name != "ZZZ_INDEX");
        }

        // A column is left out when the column or its mapping has the ignore flag for the current
        // action (insert, merge-insert or synchronize-insert); the remaining escaped names are
        // comma-joined.
        return string.Join(", ", l.Where(i => ((c.Operation.ActionType == BulkOperationActionType.Insert && (i.IgnoreOnInsert || (i.Mapping != null && i.Mapping.IgnoreOnInsert))) || (c.Operation.ActionType == BulkOperationActionType.Merge && (i.IgnoreOnMergeInsert || (i.Mapping != null && i.Mapping.IgnoreOnMergeInsert))) || (c.Operation.ActionType == BulkOperationActionType.Synchronize && (i.IgnoreOnSynchronizeInsert || (i.Mapping != null && i.Mapping.IgnoreOnSynchronizeInsert)))) == false).Select(i => i.EscapedName));
    }


    public string BuildParameterNames(BulkBatch c)
    {
        IEnumerable<ColumnMapping2> l;
        if (c.Operation.ActionType != BulkOperationActionType.Insert || c.Operation.InsertIfNotExists == false)
        {
            l = c.Operation.Context.InputColumns;
        }
        else
        {
            l = c.Operation.Context.InputColumns.Where(x => x.Name != "ZZZ_INDEX");
        }

        // Uses the same two filters as BuildInsertColumnNames, so each value lines up by position
        // with its column name.
        List<ColumnMapping2> columns = l.Where(i => ((c.Operation.ActionType == BulkOperationActionType.Insert && (i.IgnoreOnInsert || (i.Mapping != null && i.Mapping.IgnoreOnInsert))) || (c.Operation.ActionType == BulkOperationActionType.Merge && (i.IgnoreOnMergeInsert || (i.Mapping != null && i.Mapping.IgnoreOnMergeInsert))) || (c.Operation.ActionType == BulkOperationActionType.Synchronize && (i.IgnoreOnSynchronizeInsert || (i.Mapping != null && i.Mapping.IgnoreOnSynchronizeInsert)))) == false).ToList();

        // For columns with an insert formula, the resolved text is written back onto the mapping
        // object, so it is recomputed on every call.
        foreach (ColumnMapping2 cm in columns.Where(x => x.Mapping != null && string.IsNullOrEmpty(x.Mapping.FormulaInsert) == false))
        {
            cm.Mapping.ResolvedFormulaInsert = cm.Mapping.FormulaInsert;

            foreach (ColumnMapping2 y in columns)
            {
                // Example: a formula "StagingTable.PRICE * 2", where PRICE has staging name P_1,
                // becomes ":P_1 * 2". Each reference is tried bare and quoted, by name and by
                // escaped name.
                cm.Mapping.ResolvedFormulaInsert = cm.Mapping.ResolvedFormulaInsert.Replace("StagingTable." + y.Name, ":" + y.StagingName);
                cm.Mapping.ResolvedFormulaInsert = cm.Mapping.ResolvedFormulaInsert.Replace("\"StagingTable.\"" + y.EscapedName, ":" + y.StagingName);
                cm.Mapping.ResolvedFormulaInsert = cm.Mapping.ResolvedFormulaInsert.Replace("\"StagingTable.\"" + y.Name, ":" + y.StagingName);
                cm.Mapping.ResolvedFormulaInsert = cm.Mapping.ResolvedFormulaInsert.Replace("StagingTable." + y.EscapedName, ":" + y.StagingName);
            }

            // After references are resolved, any remaining double quotes become single quotes.
            cm.Mapping.ResolvedFormulaInsert = cm.Mapping.ResolvedFormulaInsert.Replace("\"", "'");
        }

        // Columns with a formula contribute the resolved formula; the others contribute ":" plus
        // their staging name, e.g. ":P_0".
        return string.Join(", ", columns.Select(i => (i.Mapping != null && string.IsNullOrEmpty(i.Mapping.FormulaInsert) == false) ? i.Mapping.ResolvedFormulaInsert : ":" + i.StagingName));
    }


    public void AddInputParameters(BulkBatch c, DbCommand command, List<ColumnMapping2> columns)
    {
        DbParameter p;

        if (c.Operation.Provider == ProviderType.HibernatingRhinosAppenderOracle || c.Operation.Provider == ProviderType.HibernatingRhinosAppenderOracleManaged || c.Operation.Provider == ProviderType.HibernatingRhinosAppenderOracleDevArt)
        {
            // For these providers the command is replaced by its unwrapped inner command, so
            // bind-by-name and the new parameters apply to that inner command.
            command = CommandUnwrapper.UnwrapCommand(command);
        }

        // Binding by name lets parameters be matched to the SQL by name rather than by the order
        // in which they were added. A custom provider hook takes priority over reflection.
        if (c.Operation.CustomProvider != null && c.Operation.CustomProvider.SetBindByName != null)
        {
            c.Operation.CustomProvider.SetBindByName(command, true);
        }
        else
        {
            PropertyInfo pi = CoreExtensions.GetPropertyCore(command.GetType(), "BindByName");
            if (pi == null)
            {
                pi = CoreExtensions.GetPropertyCore(command.GetType(), "PassParametersByName");
            }

            // The command type must expose BindByName or PassParametersByName; otherwise pi is
            // null and this call throws.
            pi.SetValue(command, true, null);
        }

        foreach (ColumnMapping2 y in columns)
        {
            if (y.StagingName == "ZZZ_INDEX")
            {
                return;
            }

            string qm = y.StagingName;
            p = command.CreateParameter();
            // The parameter name is ParameterPrefix plus the staging name, e.g. ":P_0", matching
            // the names written into the SQL text.
            p.ParameterName = ParameterPrefix + qm;
            // Size comes from the schema column; the value is set later by ExecuteArrayBinding.
            p.Size = y.Column.Size;
            ParameterBinder(p, y.Column.DbType);

            command.Parameters.Add(p);
        }
    }


    public void AddRowParameters(BulkBatch c, DbCommand command, bool addIsUpdated = false)
    {
        DbParameter p;
        // One output parameter per output column, numbered by its position in OutputColumns, the
        // same numbering BuildReturningClause uses.
        for (int i = 0; i < c.Operation.Context.OutputColumns.Count; i++)
        {
            ColumnMapping2 cm = c.Operation.Context.OutputColumns[i];
            string name = OutputParameterPrefix + i.ToString();
            p = command.CreateParameter();
            p.ParameterName = ParameterPrefix + name;
            p.Size = cm.Column.Size;
            p.Direction = ParameterDirection.Output;
            ParameterBinder(p, cm.Column.DbType);

            command.Parameters.Add(p);
        }

        if (addIsUpdated)
        {
            // The flag parameter has no column, so it gets no Size and its type comes from
            // OutputDbType.
            string name = IsUpdatedColumnName;
            p = command.CreateParameter();
            p.ParameterName = ParameterPrefix + name;
            p.Direction = ParameterDirection.Output;
            ParameterBinder(p, OutputDbType);

            command.Parameters.Add(p);
        }
    }


    public void BindArrayParameters(BulkBatch c, DbCommand command, bool bindIsUpdated = false)
    {
        DbParameter p;
        // Must follow ExecuteArrayBinding, which sets ArrayBindCount, and Prepare*, which added
        // the parameters found here by name.
        for (int index = 0; index < c.Operation.Context.OutputColumns.Count; index++)
        {
            string name = ParameterPrefix + OutputParameterPrefix + index.ToString();
            p = command.Parameters[name];
            // ArrayBindSize is looked up by reflection, so it is set only for parameter types that
            // have it.
            PropertyInfo arrayBindSize = CoreExtensions.GetPropertyCore(p.GetType(), "ArrayBindSize");
            if (arrayBindSize != null)
            {
                // ArrayBindCount is the row count from ExecuteArrayBinding, so the input binding must run
                // before this method.
                p.Size = c.Operation.Context.ArrayBindCount;
                // Example: three rows and a column size of 20 give Size 3 and ArrayBindSize {20,
                // 20, 20}.
                int[] arrayBindSizes = Enumerable.Range(0, c.Operation.Context.ArrayBindCount).Select(x => c.Operation.Context.OutputColumns[index].Column.Size).ToArray();
                arrayBindSize.SetValue(p, arrayBindSizes, null);
            }

            // Each row's output slot starts as DBNull and is sent in as well as read back, because
            // the direction is InputOutput.
            object[] values = new object[c.Operation.Context.ArrayBindCount];
            for (int j = 0; j < c.Operation.Context.ArrayBindCount; j++)
            {
                values[j] = DBNull.Value;
            }

            p.Direction = ParameterDirection.InputOutput;
            command.Parameters[name].Value = values;
        }

        // The flag array gets one DBNull slot per row, but no ArrayBindSize.
        if (bindIsUpdated)
        {
            string name = ParameterPrefix + IsUpdatedColumnName;
            p = command.Parameters[name];
            p.Direction = ParameterDirection.InputOutput;
            object[] values = new object[c.Operation.Context.ArrayBindCount];
            for (int j = 0; j < values.Length; j++)
            {
                values[j] = DBNull.Value;
            }

            p.Value = values;
        }
    }


    public void BindDeleteParameters(BulkBatch c, DbCommand command)
    {
        // Delete binds only key values, matching PrepareDeleteCommand.
        ExecuteArrayBinding(c, command, c.Operation.Context.PrimaryKeyColumns);
    }


    public void BindInsertParameters(BulkBatch c, DbCommand command)
    {
        // Input values are bound first because that step sets the row count BindArrayParameters
        // needs.
        ExecuteArrayBinding(c, command, c.Operation.InsertIfNotExists ? c.Operation.Context.InputColumns : c.Operation.Context.InputColumns);
        BindArrayParameters(c, command, false);
    }


    public void BindMergeParameters(BulkBatch c, DbCommand command)
    {
        // Union lists each column once, by the column type's equality, before values are read.
        List<ColumnMapping2> columns = c.Operation.Context.UpdateColumns.Union(c.Operation.Context.PrimaryKeyColumns).ToList();
        ExecuteArrayBinding(c, command, columns);
        // Passing true also binds :ZZZ_IS_UPDATED, so the command must have been prepared with
        // that parameter added.
        BindArrayParameters(c, command, true);
    }


    public void BindSynchronizeParameters(BulkBatch c, DbCommand command)
    {
        List<ColumnMapping2> columns = c.Operation.Context.UpdateColumns.Union(c.Operation.Context.PrimaryKeyColumns).ToList();
        ExecuteArrayBinding(c, command, columns);
        BindArrayParameters(c, command, false);
    }


    public void ExecuteArrayBinding(BulkBatch c, DbCommand command, List<ColumnMapping2> columns)
    {
        // ZZZ_INDEX columns have no input parameter, so no values are collected for them.
        columns = columns.Where(x => x.StagingName != "ZZZ_INDEX").ToList();

        Dictionary<ColumnMapping2, List<object>> values = new Dictionary<ColumnMapping2, List<object>>();
        foreach (ColumnMapping2 cm in columns)
        {
            values.Add(cm, new List<object>());
        }

        int rowCount = 0;
        // Both bounds are inclusive: RowCount 0 and BatchNumber 99 read 100 rows, and rowCount
        // ends at 100.
        for (int row = c.RowCount; row <= c.BatchNumber; row++)
        {
            // The reader advances once per row before values are read, so each call consumes
            // exactly that range of rows.
            c.Destination.MoveNext();

            foreach (ColumnMapping2 cm in columns)
            {
                object value = c.Destination.GetValue(cm.Binding);
                if (value == DBNull.Value)
                {
                    // DBNull is replaced with null in the value arrays.
                    values[cm].Add(null);
                }
                else
                {
                    values[cm].Add(value);
                }
            }

            rowCount++;
        }

        foreach (ColumnMapping2 cm in columns)
        {
            string name = ParameterPrefix + cm.StagingName;
            // Each parameter's value becomes an object array with one element per row, in reading
            // order.
            command.Parameters[name].Value = values[cm].ToArray();
        }

        c.Operation.Context.ArrayBindCount = rowCount;
    }


    public string BuildPrimaryKeyJoin(BulkBatch c)
    {
        // Calls BuildKeyCondition with an empty alias; only the Insert branch uses the alias.
        return BuildKeyCondition(c, "");
    }


    public string BuildKeyCondition(BulkBatch c, string stagingAlias)
    {
        BulkOperation bo = c.Operation;
        string destination = bo.Context.TableName;
        // The null-aware form is used only for composite keys, and only when the null check is not
        // disabled.
        bool ns = bo.DisablePrimaryKeyNullCheck == false && bo.Context.PrimaryKeyColumns.Count > 1;
        string sql;

        // For Insert, the condition compares the destination table with the alias instead of bind
        // parameters.
        if (bo.ActionType == BulkOperationActionType.Insert)
        {
            if (ns)
            {
                // Nullable key columns also match when both sides are NULL, because "=" alone is
                // never true for NULLs.
                sql = string.Join(" AND ", bo.Context.PrimaryKeyColumns.Select(col => (col.Column != null && col.Column.IsNullable) ?
                    "(" + destination + "." + col.EscapedName + " = " + stagingAlias + "." + col.EscapedName + " OR (" + destination + "." + col.EscapedName + "  IS NULL AND " + stagingAlias + "." + col.EscapedName + " IS NULL))" :
                    destination + "." + col.EscapedName + " = " + stagingAlias + "." + col.EscapedName));
            }
            else
            {
                sql = string.Join(" AND ", bo.Context.PrimaryKeyColumns.Select(col => destination + "." + col.EscapedName + " = " + stagingAlias + "." + col.EscapedName));
            }
        }
        else if (ns)
        {
            sql = string.Join(" AND ", bo.Context.PrimaryKeyColumns.Select(col => SqlFilterBuilder.BuildEqualityClause(col)));
        }
        else
        {
            // Example: key ID with staging name P_0 gives "ID = :P_0"; a two-column key with the
            // check disabled gives "ID = :P_0 AND CODE = :P_1".
            sql = string.Join(" AND ", bo.Context.PrimaryKeyColumns.Select(col => col.EscapedName + " = :" + col.StagingName));
        }

        if (bo.ActionType == BulkOperationActionType.Update)
        {
            if (bo.Context.UpdateMatchedAndColumnsByExpression.Count > 0)
            {
                // Match columns narrow the update: each must be equal, through
                // BuildEqualityClause, on top of the key condition.
                sql = sql + " AND " + string.Join(" AND ", bo.Context.UpdateMatchedAndColumnsByExpression.Select(col => SqlFilterBuilder.BuildEqualityClause(col)));
            }

            if (bo.Context.UpdateMatchedOrColumnsByExpression.Count > 0)
            {
                // The OR group lets a row through if any listed column differs.
                sql = sql + " AND (" + string.Join(" OR ", bo.Context.UpdateMatchedOrColumnsByExpression.Select(col => SqlFilterBuilder.BuildInequalityClause(col))) + ")";
            }
        }
        else if (bo.ActionType == BulkOperationActionType.Delete)
        {
            if (bo.Context.DeleteMatchedAndColumnsByExpression.Count > 0)
            {
                sql = sql + " AND " + string.Join(" AND ", bo.Context.DeleteMatchedAndColumnsByExpression.Select(col => SqlFilterBuilder.BuildEqualityClause(col)));
            }

            if (bo.Context.DeleteMatchedOrColumnsByExpression.Count > 0)
            {
                sql = sql + " AND (" + string.Join(" OR ", bo.Context.DeleteMatchedOrColumnsByExpression.Select(col => SqlFilterBuilder.BuildInequalityClause(col))) + ")";
            }

            // Example: "StagingTable.QTY > DestinationTable.QTY", with QTY at staging name P_2,
            // becomes " AND (:P_2 > QTY)".
            if (string.IsNullOrEmpty(bo.DeleteMatchedAndFormula) == false)
            {
                string formula = bo.DeleteMatchedAndFormula;
                // Staging references become the bind parameters of their columns (P_0, P_1, …),
                // and destination references lose their prefix, the quoted prefix first so no
                // quote marks are left behind.
                foreach (ColumnMapping2 y in bo.Context.InputColumns)
                {
                    formula = formula.Replace("StagingTable." + y.Name, ":" + y.StagingName);
                    formula = formula.Replace("\"StagingTable.\"" + y.EscapedName, ":" + y.StagingName);
                    formula = formula.Replace("\"StagingTable.\"" + y.Name, ":" + y.StagingName);
                    formula = formula.Replace("StagingTable." + y.EscapedName, ":" + y.StagingName);
                }
                formula = formula.Replace("\"DestinationTable.\"", "");
                formula = formula.Replace("DestinationTable.", "");

                sql = sql + " AND (" + formula + ")";
            }
        }

        return sql;
    }


    public string BuildUpdateSetClause(BulkBatch c)
    {
        // Built only when empty; later calls return the cached clause regardless of their batch or
        // action type.
        if (string.IsNullOrEmpty(this.CachedSetClause))
        {
            // A column is kept unless it, or its mapping, carries the ignore flag for the current
            // action's update kind.
            List<ColumnMapping2> wh = c.Operation.Context.UpdateColumns.Where(i =>
                (c.Operation.ActionType != BulkOperationActionType.Update || (i.IgnoreOnUpdate == false && (i.Mapping == null || (i.Mapping.IgnoreOnUpdate == false)))) &&
                (c.Operation.ActionType != BulkOperationActionType.Merge || (i.IgnoreOnMergeUpdate == false && (i.Mapping == null || (i.Mapping.IgnoreOnMergeUpdate == false)))) &&
                (c.Operation.ActionType != BulkOperationActionType.Synchronize || (i.IgnoreOnSynchronizeUpdate == false && (i.Mapping == null || (i.Mapping.IgnoreOnSynchronizeUpdate == false))))).ToList();

            foreach (ColumnMapping2 cm in wh.Where(x => x.Mapping != null && string.IsNullOrEmpty(x.Mapping.FormulaUpdate) == false))
            {
                cm.Mapping.ResolvedFormulaUpdate = cm.Mapping.FormulaUpdate;

                foreach (ColumnMapping2 y in wh)
                {
                    cm.Mapping.ResolvedFormulaUpdate = cm.Mapping.ResolvedFormulaUpdate.Replace("StagingTable." + y.Name, ":" + y.StagingName);
                    cm.Mapping.ResolvedFormulaUpdate = cm.Mapping.ResolvedFormulaUpdate.Replace("\"StagingTable.\"" + y.EscapedName, ":" + y.StagingName);
                    cm.Mapping.ResolvedFormulaUpdate = cm.Mapping.ResolvedFormulaUpdate.Replace("\"StagingTable.\"" + y.Name, ":" + y.StagingName);
                    cm.Mapping.ResolvedFormulaUpdate = cm.Mapping.ResolvedFormulaUpdate.Replace("StagingTable." + y.EscapedName, ":" + y.StagingName);
                    // In update formulas, destination references become the bare escaped column
                    // name, so they refer to the row being updated.
                    cm.Mapping.ResolvedFormulaUpdate = cm.Mapping.ResolvedFormulaUpdate.Replace("DestinationTable." + y.Name, y.EscapedName);
                    cm.Mapping.ResolvedFormulaUpdate = cm.Mapping.ResolvedFormulaUpdate.Replace("\"DestinationTable.\"" + y.EscapedName, y.EscapedName);
                    cm.Mapping.ResolvedFormulaUpdate = cm.Mapping.ResolvedFormulaUpdate.Replace("\"DestinationTable.\"" + y.Name, y.EscapedName);
                    cm.Mapping.ResolvedFormulaUpdate = cm.Mapping.ResolvedFormulaUpdate.Replace("DestinationTable." + y.EscapedName, y.EscapedName);
                }
            }

            // Precedence for each column: a formula wins, then COALESCE with the parameter first,
            // then COALESCE with the destination first, then plain assignment. Example: QTY at P_2
            // with coalesce on gives "QTY = COALESCE(:P_2, QTY)", which keeps the stored value
            // when the incoming value is null.
            this.CachedSetClause = string.Join(", ", wh.Select(i =>
                    (i.Mapping != null && (string.IsNullOrEmpty(i.Mapping.FormulaUpdate) == false)) ? i.EscapedName + " = " + i.Mapping.ResolvedFormulaUpdate :
                    ((i.Mapping != null) && (i.Mapping.FormulaType == ColumnMappingFormulaType.UpdateIfNotNull)) ||
                    (c.Operation.ActionType == BulkOperationActionType.Update && c.Operation.OnUpdateUseCoalesce) ||
                    (c.Operation.ActionType == BulkOperationActionType.Merge && c.Operation.OnMergeUpdateUseCoalesce) ||
                    (c.Operation.ActionType == BulkOperationActionType.Synchronize && c.Operation.OnSynchronizeUpdateUseCoalesce) ||
                    (c.Operation.ActionType == BulkOperationActionType.Update && i.CoalesceOnUpdate) ||
                    (c.Operation.ActionType == BulkOperationActionType.Merge && i.CoalesceOnMergeUpdate) ||
                    (c.Operation.ActionType == BulkOperationActionType.Synchronize && i.CoalesceOnSynchronizeUpdate) ?
                    i.EscapedName + " = COALESCE(:" + i.StagingName + ", " + i.EscapedName + ")" : // "I.ColumnName = COALESCE(:NameParameter, I.ColumnName)"
                    ((c.Operation.ActionType == BulkOperationActionType.Update && c.Operation.OnUpdateUseCoalesceDestination) ||
                    (c.Operation.ActionType == BulkOperationActionType.Merge && c.Operation.OnMergeUpdateUseCoalesceDestination) ||
                    (c.Operation.ActionType == BulkOperationActionType.Synchronize && c.Operation.OnSynchronizeUpdateUseCoalesceDestination) ||
                    (c.Operation.ActionType == BulkOperationActionType.Update && i.CoalesceDestinationOnUpdate) ||
                    (c.Operation.ActionType == BulkOperationActionType.Merge && i.CoalesceDestinationOnMergeUpdate) ||
                    (c.Operation.ActionType == BulkOperationActionType.Synchronize && i.CoalesceDestinationOnSynchronizeUpdate)) ?
                    i.EscapedName + " = COALESCE(" + i.EscapedName + ", :" + i.StagingName + ")" : // "I.ColumnName = COALESCE(I.ColumnName, :NameParameter)"
                    i.EscapedName + " = :" + i.StagingName // "I.ColumnName = :NameParameter"
                ));
        }

        return CachedSetClause;
    }
}
