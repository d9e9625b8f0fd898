/*
 * Builds array-bound Oracle DELETE, INSERT, UPDATE and merge commands for a bulk operation. Each
 * Prepare method first renames the context's column parameters. It then fills a SQL template once,
 * caches the result on this instance, and creates input parameters from column metadata plus
 * output parameters for returned columns; the merge path also adds an is-updated flag. The
 * matching Bind method must run afterwards on the same command. It reads rows StartIndex through
 * EndIndex from the data source into one array per parameter and records the row count in
 * ArrayBindCount, and FinalizeArrayParameters then sizes the output arrays from that count. Both
 * halves rebuild parameter names the same way, so a naming change on one side must be made on the
 * other.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Reflection;
using GarbeNia;
using GarbeNia.Internal;
using GarbeNia.Internal.InformationSchema;

/// <summary>
/// Holds the cached SQL and SET clause for one operation shape. Each cache is filled only when
/// empty, so a builder reused for a context with different columns, flags or action type keeps
/// producing the first SQL. Only the destination table name is substituted on every call.
/// </summary>
internal class OracleBulkCommandBuilder
{
    /// <summary>
    /// The templates use @(Model.Name) slots that are filled with plain string Replace calls. The
    /// Prepare methods carry their own inline copies of these strings, so editing a constant alone
    /// does not change the generated SQL.
    /// </summary>
    internal const string DeleteTemplate =
        "DELETE @(Model.OracleDeleteTableHint) FROM @(Model.DestinationTableName) WHERE @(Model.PrimaryKeyStagingJoin)";

    internal const string InsertTemplate =
        "INSERT @(Model.OracleInsertTableHint) INTO @(Model.DestinationTableName) (@(Model.InsertColumnNames)) VALUES(@(Model.ParameterNames))";

    internal const string InsertReturningTemplate =
        "INSERT @(Model.OracleInsertTableHint) INTO @(Model.DestinationTableName) (@(Model.InsertColumnNames)) VALUES(@(Model.ParameterNames)) RETURNING @(Model.ReturningName)";

    internal const string InsertDefaultTemplate =
        "INSERT @(Model.OracleInsertTableHint) INTO @(Model.DestinationTableName) (@(Model.FirstColumn)) VALUES (default)";

    internal const string InsertDefaultReturningTemplate =
        "INSERT @(Model.OracleInsertTableHint) INTO @(Model.DestinationTableName) (@(Model.FirstColumn)) VALUES (default) RETURNING @(Model.ReturningName)";

    internal const string UpdateTemplate =
        "UPDATE @(Model.OracleUpdateTableHint) @(Model.DestinationTableName) SET @(Model.UpdateSetNameAndParameter) WHERE @(Model.PrimaryKeyStagingJoin)";

    internal const string UpdateReturningTemplate =
        "UPDATE @(Model.OracleUpdateTableHint) @(Model.DestinationTableName) SET @(Model.UpdateSetNameAndParameter) WHERE @(Model.PrimaryKeyStagingJoin) RETURNING @(Model.ReturningName)";

    /// <summary>
    /// In both merge templates the INSERT text sits on a second line that starts with "--", which
    /// Oracle SQL reads as a comment. The statement that runs is therefore the UPDATE with its
    /// RETURNING clause.
    /// </summary>
    internal const string UpdateReturningInsertTemplate =
        "UPDATE @(Model.OracleUpdateTableHint) @(Model.DestinationTableName) SET @(Model.UpdateSetNameAndParameter) WHERE @(Model.PrimaryKeyStagingJoin) RETURNING @(Model.ReturningName)\r\n--INSERT @(Model.OracleInsertTableHint) INTO @(Model.DestinationTableName) (@(Model.InsertColumnNames)) VALUES(@(Model.ParameterNames))";
    internal const string UpdateReturningInsertReturningTemplate = "UPDATE @(Model.OracleUpdateTableHint) @(Model.DestinationTableName) SET @(Model.UpdateSetNameAndParameter) WHERE @(Model.PrimaryKeyStagingJoin) RETURNING @(Model.ReturningName)\r\n--INSERT @(Model.OracleInsertTableHint) INTO @(Model.DestinationTableName) (@(Model.InsertColumnNames)) VALUES(@(Model.ParameterNames)) RETURNING @(Model.ReturningName)";
    /// <summary>
    /// Receives each newly created parameter together with a type value: a column DbType, or
    /// OutputDefaultValue for the is-updated flag. The constructor points it at
    /// ProviderParameterSetters.SetOracleDbType, and since the field is public it can be replaced.
    /// </summary>
    public Action<DbParameter, object> BindParameterValue;
    /// <summary>
    /// The caches are tested with string.IsNullOrEmpty, so an empty string counts as not built. The
    /// cached statements still contain the @(Model.DestinationTableName) slot, which each Prepare
    /// call replaces on a copy.
    /// </summary>
    public string CachedDeleteSql;
    public string CachedInsertSql;
    public string CachedMergeSql;
    public string CachedUpdateSql;
    public string CachedSynchronizeSql;
    public string CachedUpsertSql;
    public string CachedDeleteReturningSql;
    public string CachedUpdateSetClause;
    /// <summary>
    /// Prepended to every parameter name when parameters are created and again when BindArrayValues
    /// and FinalizeArrayParameters look them up. The SQL fragments write a literal ":" instead, so
    /// this value and the SQL text must stay equal.
    /// </summary>
    public string ParameterPrefix = ":";

    /// <summary>
    /// Passed to BindParameterValue as the type of the is-updated output parameter, in place of a
    /// column DbType.
    /// </summary>
    public int OutputDefaultValue = 112;

    /// <summary>
    /// Output parameters are named this prefix plus the column's zero-based position in
    /// OutputColumns, e.g. ZZZOUTPUT_0 and ZZZOUTPUT_1. AddRowParameters, FinalizeArrayParameters
    /// and GetOutputParameterName each rebuild the name this way.
    /// </summary>
    public string OutputParameterPrefix = "ZZZOUTPUT_";

    /// <summary>
    /// Name of the extra output parameter that the merge RETURNING clause fills with the constant 1
    /// for the rows its UPDATE changes.
    /// </summary>
    public string IsUpdatedParameterName = "ZZZ_IS_UPDATED";

    public OracleBulkCommandBuilder()
    {
        BindParameterValue = ProviderParameterSetters.SetOracleDbType;
    }

    /// <summary>
    /// Adds one input parameter per column, in list order, named ParameterPrefix plus ParameterName
    /// and sized and typed from the destination column. No values are set here; BindArrayValues
    /// sets them later by looking up the same names.
    /// </summary>
    public void BindInputParameters(BulkContext context, DbCommand command, List<ColumnMapping2> columns)
    {
        DbParameter parameter = null;
        // For these three provider types, the parameters and the by-name setting go onto the
        // command returned by CommandAccessors.UnwrapCommand rather than the one passed in.
        if (context.Operation.Provider == ProviderType.HibernatingRhinosAppenderOracle ||
            context.Operation.Provider == ProviderType.HibernatingRhinosAppenderOracleManaged ||
            context.Operation.Provider == ProviderType.HibernatingRhinosAppenderOracleDevArt) command = CommandAccessors.UnwrapCommand(command);
        // Binding by name lets one :P_n placeholder appear several times and in any order in the
        // SQL, as the null-safe key join and the COALESCE expressions need. A custom provider
        // delegate is used in preference to reflection.
        if ((context.Operation.CustomProvider != null) && (context.Operation.CustomProvider.SetBindByName != null))
            context.Operation.CustomProvider.SetBindByName(command, true);
        else
        {
            // Reflection looks first for a BindByName property and then for PassParametersByName.
            // If the command type has neither, SetValue is called on null and throws.
            PropertyInfo bindByName = command.GetType().GetPropertyCore("BindByName");
            if (bindByName == null) bindByName = command.GetType().GetPropertyCore("PassParametersByName");
            bindByName.SetValue(command, true, null);
        }

        foreach (ColumnMapping2 column in columns)
        {
            // The loop ends at the first column whose ParameterName is ZZZ_INDEX, so any columns
            // listed after it get no parameter.
            if (column.ParameterName == "ZZZ_INDEX") return;
            string name = column.ParameterName;
            parameter = command.CreateParameter();
            parameter.ParameterName = ParameterPrefix + name;
            parameter.Size = column.DestinationColumn.Size;
            BindParameterValue(parameter, column.DestinationColumn.DbType);
            command.Parameters.Add(parameter);
        }
    }

    /// <summary>
    /// Adds one Output parameter per entry in OutputColumns, in the same order the RETURNING INTO
    /// list uses. When addIsUpdated is set it also adds the is-updated flag; only
    /// PrepareMergeCommand passes true.
    /// </summary>
    public void AddRowParameters(BulkContext context, DbCommand command, bool addIsUpdated = false)
    {
        string name;
        DbParameter parameter;
        DbParameter isUpdatedParameter = null;
        // An empty OutputColumns list adds no output parameters, which matches a statement built
        // without a RETURNING clause.
        for (int index = 0; index < context.Operation.Context.OutputColumns.Count; index++)
        {
            ColumnMapping2 column = context.Operation.Context.OutputColumns[index];
            name = OutputParameterPrefix + index;
            parameter = command.CreateParameter();
            parameter.ParameterName = ParameterPrefix + name;
            parameter.Size = column.DestinationColumn.Size;
            parameter.Direction = ParameterDirection.Output;
            BindParameterValue(parameter, column.DestinationColumn.DbType);
            command.Parameters.Add(parameter);
        }

        if (addIsUpdated)
        {
            string isUpdatedName = IsUpdatedParameterName;
            isUpdatedParameter = command.CreateParameter();
            isUpdatedParameter.ParameterName = ParameterPrefix + isUpdatedName;
            isUpdatedParameter.Direction = ParameterDirection.Output;
            BindParameterValue(isUpdatedParameter, OutputDefaultValue);
            command.Parameters.Add(isUpdatedParameter);
        }
    }

    /// <summary>
    /// Builds the array-bound DELETE, whose WHERE clause compares the key columns with their
    /// parameters. Only the primary key columns receive input parameters.
    /// </summary>
    public void PrepareDeleteCommand(BulkContext context, DbCommand command)
    {
        string sql;
        // Renames every column except ZZZ_INDEX to P_ followed by its position in AllColumns, so
        // the third column becomes P_2. The index column's slot is skipped rather than closed up.
        // This runs on every call and before the SQL is built, because both the join text and the
        // parameters read ParameterName.
        for (int index = 0; index < context.Operation.Context.AllColumns.Count; index++)
            if (context.Operation.Context.AllColumns[index].ParameterName != "ZZZ_INDEX")
            {
                context.Operation.Context.AllColumns[index].ParameterName = "P_" + index;
            }

        if (string.IsNullOrEmpty(CachedDeleteSql))
        {
            sql = "DELETE @(Model.OracleDeleteTableHint) FROM @(Model.DestinationTableName) WHERE @(Model.PrimaryKeyStagingJoin)";
            // The table hint slot is filled from the operation's DbPrefix, while the table name
            // stays a slot so the cached text fits the current table.
            sql = (sql.Replace("@(Model.PrimaryKeyStagingJoin)", BuildPrimaryKeyJoin(context)))
                .Replace("@(Model.OracleDeleteTableHint)", context.Operation.DbPrefix);
            CachedDeleteSql = sql;
        }

        BindInputParameters(context, command, context.Operation.Context.PrimaryKeyColumns);
        command.CommandText = CachedDeleteSql.Replace("@(Model.DestinationTableName)", context.Operation.Context.FormattedTableName);
    }

    public void PrepareInsertCommand(BulkContext context, DbCommand command)
    {
        for (int index = 0; index < context.Operation.Context.AllColumns.Count; index++)
            if (context.Operation.Context.AllColumns[index].ParameterName != "ZZZ_INDEX")
            {
                context.Operation.Context.AllColumns[index].ParameterName = "P_" + index;
            }

        if (string.IsNullOrEmpty(CachedInsertSql))
        {
            BulkOperation operation = context.Operation;
            // A RETURNING clause is added when AuditDisabled is set or any output column is
            // requested. With AuditDisabled set and no output columns, BuildReturningIntoClause
            // throws while this SQL is being built.
            bool useReturning = (operation.AuditDisabled) || (operation.Context.OutputColumns.Count > 0);
            string sql;
            if (operation.Context.InsertColumns.Count > 0)
                sql = (useReturning)
                    ? "INSERT @(Model.OracleInsertTableHint) INTO @(Model.DestinationTableName) (@(Model.InsertColumnNames)) VALUES(@(Model.ParameterNames)) RETURNING @(Model.ReturningName)"
                    : "INSERT @(Model.OracleInsertTableHint) INTO @(Model.DestinationTableName) (@(Model.InsertColumnNames)) VALUES(@(Model.ParameterNames))";
            else
            {
                // With no insert columns, the statement inserts the default into a single column:
                // the identity column if the destination table has one, otherwise its first
                // column, as in INSERT INTO T (ID) VALUES (default).
                sql = (useReturning)
                    ? "INSERT @(Model.OracleInsertTableHint) INTO @(Model.DestinationTableName) (@(Model.FirstColumn)) VALUES (default) RETURNING @(Model.ReturningName)"
                    : "INSERT @(Model.OracleInsertTableHint) INTO @(Model.DestinationTableName) (@(Model.FirstColumn)) VALUES (default)";
                Column firstColumn = context.Operation.Context.DestinationTable.IdentityColumn ?? context.Operation.Context.DestinationTable.Columns[0];
                sql = sql.Replace("@(Model.FirstColumn)", firstColumn.EscapedName);
            }

            // Column names and VALUES entries come from the same column selection and filter, so
            // the n-th name pairs with the n-th parameter or formula. The insert hint slot is
            // filled from ColumnPrefix.
            sql = (((sql.Replace("@(Model.InsertColumnNames)", BuildInsertColumnNames(context)))
                .Replace("@(Model.ParameterNames)", BuildParameterNames(context)))
                .Replace("@(Model.OracleInsertTableHint)", context.Operation.ColumnPrefix));
            if (useReturning) sql = sql.Replace("@(Model.ReturningName)", BuildReturningIntoClause(context));
            CachedInsertSql = sql;
        }

        // Inputs come from AllColumns when InsertIfNotExists is set and from InsertColumns
        // otherwise; the RETURNING outputs are added after them. BindInsertArrays later uses the
        // same choice of list.
        BindInputParameters(context, command, (context.Operation.InsertIfNotExists) ? context.Operation.Context.AllColumns : context.Operation.Context.InsertColumns);
        AddRowParameters(context, command);
        command.CommandText = CachedInsertSql.Replace("@(Model.DestinationTableName)", context.Operation.Context.FormattedTableName);
    }

    /// <summary>
    /// Merge runs as an array-bound UPDATE that returns the output columns plus the constant 1 into
    /// the is-updated array. That array lets a caller tell which rows the UPDATE changed. Input
    /// parameters cover only the update and key columns.
    /// </summary>
    public void PrepareMergeCommand(BulkContext context, DbCommand command)
    {
        for (int index = 0; index < context.Operation.Context.AllColumns.Count; index++)
            if (context.Operation.Context.AllColumns[index].ParameterName != "ZZZ_INDEX")
            {
                context.Operation.Context.AllColumns[index].ParameterName = "P_" + index;
            }

        if (string.IsNullOrEmpty(CachedMergeSql))
        {
            // Both branches below pass true to BuildReturningIntoClause. Even without output
            // columns the clause therefore returns the is-updated flag, and the throw in that
            // method is never reached from here.
            bool useReturning = (context.Operation.AuditDisabled) || (context.Operation.Context.OutputColumns.Count > 0);
            string sql =
                (useReturning)
                    ? "UPDATE @(Model.OracleUpdateTableHint) @(Model.DestinationTableName) SET @(Model.UpdateSetNameAndParameter) WHERE @(Model.PrimaryKeyStagingJoin) RETURNING @(Model.ReturningName)\r\n--INSERT @(Model.OracleInsertTableHint) INTO @(Model.DestinationTableName) (@(Model.InsertColumnNames)) VALUES(@(Model.ParameterNames)) RETURNING @(Model.ReturningName)"
                    : "UPDATE @(Model.OracleUpdateTableHint) @(Model.DestinationTableName) SET @(Model.UpdateSetNameAndParameter) WHERE @(Model.PrimaryKeyStagingJoin) RETURNING @(Model.ReturningName)\r\n--INSERT @(Model.OracleInsertTableHint) INTO @(Model.DestinationTableName) (@(Model.InsertColumnNames)) VALUES(@(Model.ParameterNames))";
            // Here the insert hint slot is filled from BulkTableName and the update hint slot from
            // BulkSchemaName.
            sql = (((((sql.Replace("@(Model.PrimaryKeyStagingJoin)", BuildPrimaryKeyJoin(context))).Replace(
                        "@(Model.UpdateSetNameAndParameter)", BuildUpdateSetClause(context)))
                    .Replace("@(Model.InsertColumnNames)", BuildInsertColumnNames(context))).Replace("@(Model.ParameterNames)", BuildParameterNames(context)))
                .Replace("@(Model.OracleInsertTableHint)", context.Operation.BulkTableName)).Replace("@(Model.OracleUpdateTableHint)",
                context.Operation.BulkSchemaName);
            if (useReturning)
                sql = (sql.Replace("@(Model.ReturningName)", BuildReturningIntoClause(context, true)))
                    .Replace("@(Model.ArrayBindingInitialize)", BuildArrayBindingInitialize(context));
            else
                sql = (sql.Replace("@(Model.ReturningName)", BuildReturningIntoClause(context, true)));
            CachedMergeSql = sql;
        }

        // Update columns and key columns are bound as two lists, in that order, followed by the
        // outputs and the flag. BindMergeArrays later fills the union of the same two lists.
        BindInputParameters(context, command, context.Operation.Context.UpdateColumns);
        BindInputParameters(context, command, context.Operation.Context.PrimaryKeyColumns);
        AddRowParameters(context, command, true);
        command.CommandText = CachedMergeSql.Replace("@(Model.DestinationTableName)", context.Operation.Context.FormattedTableName);
    }

    /// <summary>
    /// The SET list comes from BuildUpdateSetClause, and the WHERE clause is the key join plus any
    /// matched-and conditions for Update. The update hint slot is filled from ColumnSuffix.
    /// </summary>
    public void PrepareUpdateCommand(BulkContext context, DbCommand command)
    {
        for (int index = 0; index < context.Operation.Context.AllColumns.Count; index++)
            if (context.Operation.Context.AllColumns[index].ParameterName != "ZZZ_INDEX")
            {
                context.Operation.Context.AllColumns[index].ParameterName = "P_" + index;
            }

        if (string.IsNullOrEmpty(CachedUpdateSql))
        {
            BulkOperation operation = context.Operation;
            bool useReturning = (operation.AuditDisabled) || (operation.Context.OutputColumns.Count > 0);
            string sql =
                (useReturning)
                    ? "UPDATE @(Model.OracleUpdateTableHint) @(Model.DestinationTableName) SET @(Model.UpdateSetNameAndParameter) WHERE @(Model.PrimaryKeyStagingJoin) RETURNING @(Model.ReturningName)"
                    : "UPDATE @(Model.OracleUpdateTableHint) @(Model.DestinationTableName) SET @(Model.UpdateSetNameAndParameter) WHERE @(Model.PrimaryKeyStagingJoin)";
            sql = ((sql.Replace("@(Model.PrimaryKeyStagingJoin)", BuildPrimaryKeyJoin(context))).Replace(
                    "@(Model.UpdateSetNameAndParameter)", BuildUpdateSetClause(context)))
                .Replace("@(Model.OracleUpdateTableHint)", context.Operation.ColumnSuffix);
            if (useReturning) sql = (sql.Replace("@(Model.ReturningName)", BuildReturningIntoClause(context))).Replace("@(Model.ArrayBindingInitialize)", BuildArrayBindingInitialize(context));
            CachedUpdateSql = sql;
        }

        BindInputParameters(context, command, context.Operation.Context.UpdateColumns);
        BindInputParameters(context, command, context.Operation.Context.PrimaryKeyColumns);
        AddRowParameters(context, command);
        command.CommandText = CachedUpdateSql.Replace("@(Model.DestinationTableName)", context.Operation.Context.FormattedTableName);
    }

    /// <summary>
    /// Reads rows StartIndex through EndIndex inclusive, so a range of 10 to 14 reads five rows.
    /// The data source is advanced before each read. Each column's values collect in a list with
    /// DBNull turned into null, and the list becomes that parameter's Value as an object array.
    /// </summary>
    public void BindArrayValues(BulkContext context, DbCommand command, List<ColumnMapping2> columns)
    {
        object value = null;
        // ZZZ_INDEX is dropped because BindInputParameters created no parameter for it to fill.
        columns = columns.Where(column => column.ParameterName != "ZZZ_INDEX").ToList();
        Dictionary<ColumnMapping2, List<object>> valuesByColumn = new Dictionary<ColumnMapping2, List<object>>();
        foreach (ColumnMapping2 column in columns)
            valuesByColumn.Add(column, new List<object>());
        int rowCount = 0;
        // Every row adds exactly one value to each column's list, so all input arrays have
        // rowCount entries.
        for (int rowIndex = context.StartIndex; rowIndex <= context.EndIndex; rowIndex++)
        {
            context.DataSource.MoveToNextRow();
            foreach (ColumnMapping2 column in columns)
            {
                value = context.DataSource.GetValue(column.SourceIndex);
                if (value == DBNull.Value) value = null;
                valuesByColumn[column].Add(value);
            }

            rowCount++;
        }

        foreach (ColumnMapping2 column in columns)
        {
            string parameterName = ParameterPrefix + column.ParameterName;
            // The name must match one created by BindInputParameters with the same prefix and
            // ParameterName, so the matching Prepare method has to run on this command first.
            command.Parameters[parameterName].Value = valuesByColumn[column].ToArray();
        }

        // FinalizeArrayParameters sizes every output array from this count, so it must equal the
        // length of each input array.
        context.Operation.Context.ArrayBindCount = rowCount;
    }

    /// <summary>
    /// For each output parameter, builds an array of ArrayBindCount DBNull entries and switches the
    /// direction to InputOutput. When the provider's parameter type has an ArrayBindSize property,
    /// Size becomes the row count and ArrayBindSize receives the column size once per row.
    /// </summary>
    public void FinalizeArrayParameters(BulkContext context, DbCommand command, bool addIsUpdated = false)
    {
        DbParameter parameter;
        PropertyInfo arrayBindSize;
        for (int index = 0; index < context.Operation.Context.OutputColumns.Count; index++)
        {
            string parameterName = ParameterPrefix + OutputParameterPrefix + index;
            parameter = command.Parameters[parameterName];
            arrayBindSize = parameter.GetType().GetPropertyCore("ArrayBindSize");
            if (arrayBindSize != null)
            {
                parameter.Size = context.Operation.Context.ArrayBindCount;
                // Every entry is the same destination column size; 3 rows of a column sized 50
                // give {50, 50, 50}.
                int[] sizes = Enumerable.Range(0, context.Operation.Context.ArrayBindCount)
                    .Select(row => context.Operation.Context.OutputColumns[index].DestinationColumn.Size)
                    .ToArray();
                arrayBindSize.SetValue(parameter, sizes, null);
            }

            object[] values = new object[context.Operation.Context.ArrayBindCount];
            for (int row = 0; row < context.Operation.Context.ArrayBindCount; row++)
                values[row] = DBNull.Value;
            parameter.Direction = ParameterDirection.InputOutput;
            command.Parameters[parameterName].Value = values;
        }

        // The is-updated flag gets the same DBNull array and InputOutput direction, but no
        // ArrayBindSize.
        if (addIsUpdated)
        {
            string isUpdatedName = ParameterPrefix + IsUpdatedParameterName;
            DbParameter isUpdatedParameter = command.Parameters[isUpdatedName];
            isUpdatedParameter.Direction = ParameterDirection.InputOutput;
            object[] isUpdatedValues = new object[context.Operation.Context.ArrayBindCount];
            for (int row = 0; row < isUpdatedValues.Length; row++)
                isUpdatedValues[row] = DBNull.Value;
            isUpdatedParameter.Value = isUpdatedValues;
        }
    }

    /// <summary>
    /// Reads only the key columns, the same list PrepareDeleteCommand bound. No output finalizing
    /// is needed, because the DELETE has no RETURNING clause.
    /// </summary>
    public void BindDeleteArrays(BulkContext context, DbCommand command)
    {
        BindArrayValues(context, command, context.Operation.Context.PrimaryKeyColumns);
    }

    /// <summary>
    /// Fills the same column list PrepareInsertCommand chose, then sizes the outputs.
    /// BindArrayValues must come first because it sets ArrayBindCount.
    /// </summary>
    public void BindInsertArrays(BulkContext context, DbCommand command)
    {
        BindArrayValues(context, command, (context.Operation.InsertIfNotExists) ? context.Operation.Context.AllColumns : context.Operation.Context.InsertColumns);
        FinalizeArrayParameters(context, command);
    }

    /// <summary>
    /// Union keeps one entry for a column found in both lists, as judged by the default equality
    /// comparer, so no parameter is filled twice.
    /// </summary>
    public void BindMergeArrays(BulkContext context, DbCommand command)
    {
        List<ColumnMapping2> columns = context.Operation.Context.UpdateColumns.Union(context.Operation.Context.PrimaryKeyColumns).ToList();
        BindArrayValues(context, command, columns);
        FinalizeArrayParameters(context, command, true);
    }

    /// <summary>
    /// Fills the same columns as merge but does not finalize an is-updated flag.
    /// </summary>
    public void BindSynchronizeArrays(BulkContext context, DbCommand command)
    {
        List<ColumnMapping2> columns = context.Operation.Context.UpdateColumns.Union(context.Operation.Context.PrimaryKeyColumns).ToList();
        BindArrayValues(context, command, columns);
        FinalizeArrayParameters(context, command);
    }

    /// <summary>
    /// Builds the "columns INTO parameters" text for RETURNING, pairing each output column's
    /// formatted name with :ZZZOUTPUT_ and its index. For outputs ID and CREATED with addIsUpdated
    /// set, the result is "ID, CREATED, 1 INTO :ZZZOUTPUT_0, :ZZZOUTPUT_1, :ZZZ_IS_UPDATED".
    /// </summary>
    public string BuildReturningIntoClause(BulkContext context, bool addIsUpdated = false)
    {
        List<ColumnMapping2> outputColumns = context.Operation.Context.OutputColumns;
        // Throws only when there is nothing to return (no output columns and no flag) and
        // AuditDisabled is set.
        if (outputColumns.Count == 0 && context.Operation.AuditDisabled && !addIsUpdated)
            throw new Exception("Oops! The UseAudit feature is not supported for Oracle yet.");
        List<string> columnNames = outputColumns.Select(column => column.DestinationNameFormatted).ToList();
        List<string> parameterNames = outputColumns.Select((column, index) => GetOutputParameterName(column, index)).ToList();
        if (addIsUpdated)
        {
            columnNames.Add("1");
            parameterNames.Add(":" + IsUpdatedParameterName);
        }

        return $"{string.Join(", ", columnNames)} INTO {string.Join(", ", parameterNames)}";
    }

    /// <summary>
    /// Produces one line per output column, joined with the platform newline. A line is empty
    /// unless GetOutputInitializer's type check matches.
    /// </summary>
    public string BuildArrayBindingInitialize(BulkContext context)
    {
        List<string> initializers = context.Operation.Context.OutputColumns.Select((column, index) => GetOutputInitializer(column, index)).ToList();
        return $"{String.Join(Environment.NewLine, initializers)}";
    }

    /// <summary>
    /// Uses AllColumns minus ZZZ_INDEX only for an Insert action with InsertIfNotExists, and
    /// InsertColumns otherwise. It then drops the columns ShouldIncludeInInsert rejects.
    /// BuildParameterNames repeats both steps so the two lists stay aligned.
    /// </summary>
    public string BuildInsertColumnNames(BulkContext context)
    {
        IEnumerable<ColumnMapping2> columns = (context.Operation.ActionType != BulkOperationActionType.Insert) ||
                                              (!context.Operation.InsertIfNotExists)
            ? context.Operation.Context.InsertColumns
            : context.Operation.Context.AllColumns.Where(column => column.DestinationName != "ZZZ_INDEX");
        return $"{string.Join(", ", columns.Where(column => ShouldIncludeInInsert(context, column)).Select(column => column.DestinationNameFormatted))}";
    }

    public string BuildParameterNames(BulkContext context)
    {
        IEnumerable<ColumnMapping2> columns = (context.Operation.ActionType != BulkOperationActionType.Insert) ||
                                              (!context.Operation.InsertIfNotExists)
            ? context.Operation.Context.InsertColumns
            : context.Operation.Context.AllColumns.Where(column => column.DestinationName != "ZZZ_INDEX");
        List<ColumnMapping2> parameterColumns = columns.Where(column => ShouldIncludeInInsert(context, column)).ToList();
        // A column with an insert formula gets the formula text in place of its parameter. Each
        // StagingTable reference to a listed column, quoted or plain, becomes that column's
        // parameter, so UPPER(StagingTable.NAME) with NAME as P_1 becomes UPPER(:P_1). Only
        // columns in this list can be referenced.
        foreach (ColumnMapping2 column in parameterColumns.Where(x => x.Mapping != null && !string.IsNullOrEmpty(x.Mapping.FormulaInsert)))
        {
            column.Mapping.FormulaInsertResolved = column.Mapping.FormulaInsert;
            foreach (ColumnMapping2 other in parameterColumns)
            {
                column.Mapping.FormulaInsertResolved = column.Mapping.FormulaInsertResolved.Replace("StagingTable." + other.DestinationName, ":" + other.ParameterName);
                column.Mapping.FormulaInsertResolved = column.Mapping.FormulaInsertResolved.Replace("\"StagingTable.\"" + other.DestinationNameFormatted, ":" + other.ParameterName);
                column.Mapping.FormulaInsertResolved = column.Mapping.FormulaInsertResolved.Replace("\"StagingTable.\"" + other.DestinationName, ":" + other.ParameterName);
                column.Mapping.FormulaInsertResolved = column.Mapping.FormulaInsertResolved.Replace("StagingTable." + other.DestinationNameFormatted, ":" + other.ParameterName);
            }

            // Every double quote left in the formula becomes a single quote, including quotes not
            // touched by the replacements above.
            column.Mapping.FormulaInsertResolved = column.Mapping.FormulaInsertResolved.Replace("\"", "'");
        }

        // The resolved formula was stored on the mapping above and is read back here in place of
        // ":" plus the parameter name.
        return $"{string.Join(", ", parameterColumns.Select(x => x.Mapping != null && !string.IsNullOrEmpty(x.Mapping.FormulaInsert) ? x.Mapping.FormulaInsertResolved : ":" + x.ParameterName))}";
    }

    /// <summary>
    /// Passes an empty alias, which only the Insert-action branch of BuildPrimaryKeyJoinWithAlias
    /// writes into the text.
    /// </summary>
    public string BuildPrimaryKeyJoin(BulkContext context)
    {
        return BuildPrimaryKeyJoinWithAlias(context, "");
    }

    /// <summary>
    /// For an Insert action, compares each destination-table key column with the same column under
    /// the alias. For other actions, compares each key column with its parameter. Update and Delete
    /// actions then append their extra matched-and conditions.
    /// </summary>
    public string BuildPrimaryKeyJoinWithAlias(BulkContext context, string alias)
    {
        string condition;
        List<ColumnMapping2> primaryKeys = context.Operation.Context.PrimaryKeyColumns;
        if (context.Operation.ActionType == BulkOperationActionType.Insert)
        {
            // The null-safe form is used only when there is more than one key column,
            // DisablePrimaryKeyNullCheck is off, and the column is marked updatable. Keys A
            // (updatable, P_0) and B (P_1) give "(A = :P_0 OR (A IS NULL AND :P_0 IS NULL)) AND B
            // = :P_1".
            if (!context.Operation.DisablePrimaryKeyNullCheck && primaryKeys.Count > 1)
                condition = string.Join(" AND ", primaryKeys.Select(j =>
                    j.DestinationColumn != null && j.DestinationColumn.IsUpdatable
                        ? "(" + context.Operation.Context.FormattedTableName + "." + j.DestinationNameFormatted + " = " + alias + "." + j.DestinationNameFormatted + " OR (" + context.Operation.Context.FormattedTableName + "." + j.DestinationNameFormatted + "  IS NULL AND " + alias + "." + j.DestinationNameFormatted + " IS NULL))"
                        : context.Operation.Context.FormattedTableName + "." + j.DestinationNameFormatted + " = " + alias + "." + j.DestinationNameFormatted));
            else
                condition = string.Join(" AND ", primaryKeys.Select(j =>
                    context.Operation.Context.FormattedTableName + "." + j.DestinationNameFormatted + " = " + alias + "." + j.DestinationNameFormatted));
        }
        else if (!context.Operation.DisablePrimaryKeyNullCheck && primaryKeys.Count > 1)
            condition = string.Join(" AND ", primaryKeys.Select(j =>
                j.DestinationColumn != null && j.DestinationColumn.IsUpdatable
                    ? "(" + j.DestinationNameFormatted + " = :" + j.ParameterName + " OR (" + j.DestinationNameFormatted + " IS NULL AND :" + j.ParameterName + " IS NULL))"
                    : j.DestinationNameFormatted + " = :" + j.ParameterName));
        else
            condition = string.Join(" AND ", primaryKeys.Select(j => j.DestinationNameFormatted + " = :" + j.ParameterName));
        // Matched-and columns must be equal or both null, e.g. ((STATUS IS NULL AND :P_3 IS NULL)
        // OR STATUS = :P_3). For the one-not columns at least one must differ, counting null
        // against non-null as a difference, and those tests are ORed inside one parenthesis.
        if (context.Operation.ActionType == BulkOperationActionType.Update)
        {
            if (context.Operation.Context.UpdateMatchedAndConditionColumns.Count > 0)
                condition = condition + " AND " + string.Join(" AND ",
                         context.Operation.Context.UpdateMatchedAndConditionColumns.Select(j =>
                             $"(({j.DestinationNameFormatted} IS NULL AND :{j.ParameterName} IS NULL) OR {j.DestinationNameFormatted} = :{j.ParameterName})"));
            if (context.Operation.Context.UpdateMatchedAndOneNotConditionColumns.Count > 0)
                condition = condition + " AND (" + string.Join(" OR ",
                         context.Operation.Context.UpdateMatchedAndOneNotConditionColumns.Select(j =>
                             $"(({j.DestinationNameFormatted} IS NULL AND :{j.ParameterName} IS NOT NULL) OR ({j.DestinationNameFormatted} IS NOT NULL AND :{j.ParameterName} IS NULL) OR {j.DestinationNameFormatted} <> :{j.ParameterName})")) + ")";
        }
        else if (context.Operation.ActionType == BulkOperationActionType.Delete)
        {
            // Delete applies the same two kinds of condition, built from its own column lists.
            if (context.Operation.Context.DeleteMatchedAndConditionColumns.Count > 0)
                condition = condition + " AND " + string.Join(" AND ",
                         context.Operation.Context.DeleteMatchedAndConditionColumns.Select(j =>
                             $"(({j.DestinationNameFormatted} IS NULL AND :{j.ParameterName} IS NULL) OR {j.DestinationNameFormatted} = :{j.ParameterName})"));
            if (context.Operation.Context.DeleteMatchedAndOneNotConditionColumns.Count > 0)
                condition = condition + " AND (" + string.Join(" OR ",
                         context.Operation.Context.DeleteMatchedAndOneNotConditionColumns.Select(j =>
                             $"(({j.DestinationNameFormatted} IS NULL AND :{j.ParameterName} IS NOT NULL) OR ({j.DestinationNameFormatted} IS NOT NULL AND :{j.ParameterName} IS NULL) OR {j.DestinationNameFormatted} <> :{j.ParameterName})")) + ")";
            // An empty formula adds nothing. Otherwise the rewritten formula is ANDed in
            // parentheses: DestinationTable.AGE > StagingTable.AGE, with AGE as P_2, adds AND (AGE
            // > :P_2).
            if ((!string.IsNullOrEmpty(context.Operation.DeleteMatchedAndFormula)))
            {
                string formula = context.Operation.DeleteMatchedAndFormula;
                // Staging references become this statement's parameters and destination references
                // lose their prefix. Quoted forms are replaced before plain ones.
                foreach (ColumnMapping2 column in context.Operation.Context.AllColumns.Where(x => x.ParameterName != "ZZZ_INDEX"))
                {
                    formula = formula.Replace("\"StagingTable.\"" + column.DestinationNameFormatted, ":" + column.ParameterName);
                    formula = formula.Replace("\"StagingTable.\"" + column.DestinationName, ":" + column.ParameterName);
                    formula = formula.Replace("StagingTable." + column.DestinationNameFormatted, ":" + column.ParameterName);
                    formula = formula.Replace("StagingTable." + column.DestinationName, ":" + column.ParameterName);
                }
                formula = formula.Replace("\"DestinationTable.\"", "");
                formula = formula.Replace("DestinationTable.", "");
                condition = condition + " AND (" + formula + ")";
            }
        }

        return condition;
    }

    /// <summary>
    /// Selects the UpdateColumns that ShouldIncludeInUpdate keeps and rewrites each update formula
    /// in them. Staging references become parameters and destination references become the
    /// formatted column name, so DestinationTable.QTY + StagingTable.QTY with QTY as P_4 becomes
    /// QTY + :P_4. Only columns in this list are rewritten, and no quote swap is done here.
    /// </summary>
    public string BuildUpdateSetClause(BulkContext context)
    {
        if (string.IsNullOrEmpty(CachedUpdateSetClause))
        {
            List<ColumnMapping2> columns = context.Operation.Context.UpdateColumns.Where(column => ShouldIncludeInUpdate(context, column)).ToList();
            foreach (ColumnMapping2 column in columns.Where(x => x.Mapping != null && !string.IsNullOrEmpty(x.Mapping.FormulaUpdate)))
            {
                column.Mapping.FormulaUpdateResolved = column.Mapping.FormulaUpdate;
                foreach (ColumnMapping2 other in columns)
                {
                    column.Mapping.FormulaUpdateResolved = column.Mapping.FormulaUpdateResolved.Replace("StagingTable." + other.DestinationName, ":" + other.ParameterName);
                    column.Mapping.FormulaUpdateResolved = column.Mapping.FormulaUpdateResolved.Replace("\"StagingTable.\"" + other.DestinationNameFormatted, ":" + other.ParameterName);
                    column.Mapping.FormulaUpdateResolved = column.Mapping.FormulaUpdateResolved.Replace("\"StagingTable.\"" + other.DestinationName, ":" + other.ParameterName);
                    column.Mapping.FormulaUpdateResolved = column.Mapping.FormulaUpdateResolved.Replace("StagingTable." + other.DestinationNameFormatted, ":" + other.ParameterName);
                    column.Mapping.FormulaUpdateResolved = column.Mapping.FormulaUpdateResolved.Replace("DestinationTable." + other.DestinationName, other.DestinationNameFormatted);
                    column.Mapping.FormulaUpdateResolved = column.Mapping.FormulaUpdateResolved.Replace("\"DestinationTable.\"" + other.DestinationNameFormatted, other.DestinationNameFormatted);
                    column.Mapping.FormulaUpdateResolved = column.Mapping.FormulaUpdateResolved.Replace("\"DestinationTable.\"" + other.DestinationName, other.DestinationNameFormatted);
                    column.Mapping.FormulaUpdateResolved = column.Mapping.FormulaUpdateResolved.Replace("DestinationTable." + other.DestinationNameFormatted, other.DestinationNameFormatted);
                }
            }

            // Cached like the SQL strings, and shared by the update and merge paths through the
            // same instance.
            CachedUpdateSetClause =
                $"{string.Join(", ", columns.Select(column => BuildUpdateSetExpression(context, column)))}";
        }

        return CachedUpdateSetClause;
    }

    private string GetOutputParameterName(ColumnMapping2 column, int index)
    {
        // Same name AddRowParameters created for position index, with a literal ":" in front.
        return ":" + OutputParameterPrefix + index;
    }

    private string GetOutputInitializer(ColumnMapping2 column, int index)
    {
        // Returns an assignment of zero to the indexed output parameter when the column's DbType
        // converts to 107, and an empty string otherwise.
        if (Convert.ToInt32(column.DestinationColumn.DbType) == 107) return ":" + OutputParameterPrefix + index + " := 0;";
        return "";
    }

    /// <summary>
    /// Drops a column flagged as ignored, on the column or on its mapping, for the current action's
    /// insert. For Synchronize the answer is decided inside that branch; for any other action a
    /// column that is not flagged is kept.
    /// </summary>
    private static bool ShouldIncludeInInsert(BulkContext context, ColumnMapping2 column)
    {
        if (context.Operation.ActionType == BulkOperationActionType.Insert)
        {
            if (column.IsIgnoredOnInsert || (column.Mapping != null && column.Mapping.IgnoreOnInsert)) return false;
        }

        if (context.Operation.ActionType == BulkOperationActionType.Merge)
        {
            if (column.IsIgnoredOnMergeInsert || (column.Mapping != null && column.Mapping.IgnoreOnMergeInsert)) return false;
        }

        if (context.Operation.ActionType == BulkOperationActionType.Synchronize)
        {
            if (column.IsIgnoredOnSynchronizeInsert) return false;
            return column.Mapping == null || !column.Mapping.IgnoreOnSynchronizeInsert;
        }

        return true;
    }

    /// <summary>
    /// Mirrors ShouldIncludeInInsert using the update flags for Update, Merge and Synchronize.
    /// </summary>
    private static bool ShouldIncludeInUpdate(BulkContext context, ColumnMapping2 column)
    {
        if (context.Operation.ActionType == BulkOperationActionType.Update)
        {
            if (column.IsIgnoredOnUpdate || (column.Mapping != null && column.Mapping.IgnoreOnUpdate)) return false;
        }

        if (context.Operation.ActionType == BulkOperationActionType.Merge)
        {
            if (column.IsIgnoredOnMergeUpdate || (column.Mapping != null && column.Mapping.IgnoreOnMergeUpdate)) return false;
        }

        if (context.Operation.ActionType == BulkOperationActionType.Synchronize)
        {
            if (column.IsIgnoredOnSynchronizeUpdate) return false;
            return column.Mapping == null || !column.Mapping.IgnoreOnSynchronizeUpdate;
        }

        return true;
    }

    /// <summary>
    /// Picks one SET expression, and the first matching rule wins. The order is: a formula; then
    /// COALESCE(:p, col), which keeps the current value when the incoming one is null; then
    /// COALESCE(col, :p), which writes only where the current value is null; otherwise a plain
    /// assignment. QTY with P_4 under OnUpdateUseCoalesce gives QTY = COALESCE(:P_4, QTY).
    /// </summary>
    private static string BuildUpdateSetExpression(BulkContext context, ColumnMapping2 column)
    {
        BulkOperation operation = context.Operation;
        // The test reads FormulaUpdateText, but the value written is FormulaUpdateResolved, which
        // BuildUpdateSetClause fills from FormulaUpdate.
        if (column.Mapping != null && !string.IsNullOrEmpty(column.Mapping.FormulaUpdateText))
            return column.DestinationNameFormatted + " = " + column.Mapping.FormulaUpdateResolved;

        if ((column.Mapping != null && column.Mapping.FormulaType == ColumnMappingFormulaType.UpdateIfNotNull)
            || (operation.ActionType == BulkOperationActionType.Update && operation.OnUpdateUseCoalesce)
            || (operation.ActionType == BulkOperationActionType.Merge && operation.OnMergeUpdateUseCoalesce)
            || (operation.ActionType == BulkOperationActionType.Synchronize && operation.OnSynchronizeUpdateUseCoalesce)
            || (operation.ActionType == BulkOperationActionType.Update && column.UseCoalesceOnUpdate)
            || (operation.ActionType == BulkOperationActionType.Merge && column.UseCoalesceOnMergeUpdate)
            || (operation.ActionType == BulkOperationActionType.Synchronize && column.UseCoalesceOnSynchronizeUpdate))
            return column.DestinationNameFormatted + " = COALESCE(:" + column.ParameterName + ", " + column.DestinationNameFormatted + ")";

        if ((operation.ActionType == BulkOperationActionType.Update && operation.OnUpdateUseCoalesceDestination)
            || (operation.ActionType == BulkOperationActionType.Merge && operation.OnMergeUpdateUseCoalesceDestination)
            || (operation.ActionType == BulkOperationActionType.Synchronize && operation.OnSynchronizeUpdateUseCoalesceDestination)
            || (operation.ActionType == BulkOperationActionType.Update && column.UseCoalesceDestinationOnUpdate)
            || (operation.ActionType == BulkOperationActionType.Merge && column.UseCoalesceDestinationOnMergeUpdate)
            || (operation.ActionType == BulkOperationActionType.Synchronize && column.UseCoalesceDestinationOnSynchronizeUpdate))
            return column.DestinationNameFormatted + " = COALESCE(" + column.DestinationNameFormatted + ", :" + column.ParameterName + ")";

        return column.DestinationNameFormatted + " = :" + column.ParameterName;
    }
}
