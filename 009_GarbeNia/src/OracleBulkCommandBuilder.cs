/*
 * Builds Oracle DELETE, INSERT and UPDATE statements with array binding, so one command execution
 * handles every row of a batch. Each Prepare method renames the columns in Context.Overrides to
 * P_0, P_1 and so on, then builds and caches its SQL on the instance. It then creates one named
 * parameter per bound column plus output parameters for the RETURNING clause, and sets CommandText
 * with the mapped table name. A matching Bind method later fills each parameter with an array
 * holding one value per row. It records the row count in Context.ColumnOrdinal, which
 * ConfigureArrayBinding then reads to size the output arrays, so Bind must run after Prepare and
 * before execution.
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
/// Holds per-instance caches of generated SQL, so one instance should serve batches that share the
/// same column setup: the first batch's columns fix the cached text for all later calls.
/// </summary>
internal class OracleBulkCommandBuilder
{
    /// <summary>
    /// Templates are filled by plain string.Replace on their @(Model.X) placeholders.
    /// DestinationTableName is left in the cached text and replaced on every Prepare call, so the
    /// cache does not depend on the mapped table name.
    /// </summary>
    internal const string DeleteCommandTemplate = "DELETE @(Model.OracleDeleteTableHint) FROM @(Model.DestinationTableName) WHERE @(Model.PrimaryKeyStagingJoin)";
    internal const string InsertCommandTemplate = "INSERT @(Model.OracleInsertTableHint) INTO @(Model.DestinationTableName) (@(Model.InsertColumnNames)) VALUES(@(Model.ParameterNames))";
    internal const string InsertReturningCommandTemplate = "INSERT @(Model.OracleInsertTableHint) INTO @(Model.DestinationTableName) (@(Model.InsertColumnNames)) VALUES(@(Model.ParameterNames)) RETURNING @(Model.ReturningName)";
    internal const string InsertDefaultCommandTemplate = "INSERT @(Model.OracleInsertTableHint) INTO @(Model.DestinationTableName) (@(Model.FirstColumn)) VALUES (default)";
    internal const string InsertDefaultReturningCommandTemplate = "INSERT @(Model.OracleInsertTableHint) INTO @(Model.DestinationTableName) (@(Model.FirstColumn)) VALUES (default) RETURNING @(Model.ReturningName)";
    internal const string UpdateCommandTemplate = "UPDATE @(Model.OracleUpdateTableHint) @(Model.DestinationTableName) SET @(Model.UpdateSetNameAndParameter) WHERE @(Model.PrimaryKeyStagingJoin)";
    internal const string UpdateReturningCommandTemplate = "UPDATE @(Model.OracleUpdateTableHint) @(Model.DestinationTableName) SET @(Model.UpdateSetNameAndParameter) WHERE @(Model.PrimaryKeyStagingJoin) RETURNING @(Model.ReturningName)";
    /// <summary>
    /// The second line of each update template starts with --, so Oracle reads only the UPDATE
    /// statement. Its placeholders are still filled by the same Replace chain.
    /// </summary>
    internal const string UpdateReturningInsertCommandTemplate = "UPDATE @(Model.OracleUpdateTableHint) @(Model.DestinationTableName) SET @(Model.UpdateSetNameAndParameter) WHERE @(Model.PrimaryKeyStagingJoin) RETURNING @(Model.ReturningName)\r\n--INSERT @(Model.OracleInsertTableHint) INTO @(Model.DestinationTableName) (@(Model.InsertColumnNames)) VALUES(@(Model.ParameterNames))";
    internal const string UpdateReturningInsertReturningCommandTemplate = "UPDATE @(Model.OracleUpdateTableHint) @(Model.DestinationTableName) SET @(Model.UpdateSetNameAndParameter) WHERE @(Model.PrimaryKeyStagingJoin) RETURNING @(Model.ReturningName)\r\n--INSERT @(Model.OracleInsertTableHint) INTO @(Model.DestinationTableName) (@(Model.InsertColumnNames)) VALUES(@(Model.ParameterNames)) RETURNING @(Model.ReturningName)";

    /// <summary>
    /// Maps a parameter and a numeric type code onto the provider's own parameter type. It is a
    /// public field, so callers can swap in another setter before any Prepare call.
    /// </summary>
    public Action<DbParameter, object> ParameterTypeSetter;
    /// <summary>
    /// Caches that are filled on first use, and never cleared in the shown code. UpdateSql and
    /// UpdateOnlySql both rely on the shared UpdateSetClause cache through BuildUpdateSetClause.
    /// </summary>
    public string DeleteSql;
    public string InsertSql;
    public string UpdateSql;
    public string UpdateOnlySql;
    public string CachedValuesSql;
    public string CachedSqlFragment;
    public string CachedWhereSql;
    public string UpdateSetClause;
    /// <summary>
    /// Oracle bind marker put in front of every parameter name. The SQL builders write ":"
    /// literally, so the two stay in step only while this keeps its default.
    /// </summary>
    public string ParameterPrefix = ":";
    /// <summary>
    /// Type code passed to ParameterTypeSetter for the is-updated output parameter.
    /// </summary>
    public int ParameterDbTypeCode = 112;
    /// <summary>
    /// Output parameters are named with this prefix plus the index of the column in
    /// Context.Filters. For example, index 1 gives :ZZZOUTPUT_1, the same name
    /// BuildOutputParameterName writes into the RETURNING clause.
    /// </summary>
    public string OutputParameterPrefix = "ZZZOUTPUT_";
    public string IsUpdatedParameterName = "DRALAVEL_IS_UPDATED";

    public OracleBulkCommandBuilder()
    {
        ParameterTypeSetter = new Action<DbParameter, object>(DbParameterBinder.SetOracleDbType);
    }

    /// <summary>
    /// Creates one input parameter per column, named ParameterPrefix + SourceName. With Overrides
    /// renamed, a column with SourceName P_0 gets the parameter :P_0, sized from the schema column
    /// and typed through ParameterTypeSetter. It adds no values; the Bind methods assign the arrays
    /// later.
    /// </summary>
    public void BindCommandParameters(BulkBatch batch, DbCommand command, List<BulkColumnInfo> columns)
    {
        // For these provider types the parameters are added to the command returned by
        // CommandFactory.UnwrapCommand, which the local variable holds from here on.
        if (batch.Operation.Provider == ProviderType.HibernatingRhinosAppenderOracle
            || batch.Operation.Provider == ProviderType.HibernatingRhinosAppenderOracleManaged
            || batch.Operation.Provider == ProviderType.HibernatingRhinosAppenderOracleDevArt)
        {
            command = CommandFactory.UnwrapCommand(command);
        }

        // Binding by name is needed because the generated SQL can use one parameter more than
        // once, as in "CODE = :P_1 OR (CODE IS NULL AND :P_1 IS NULL)". The SQL order also differs
        // from the order of the parameter collection. A custom provider delegate takes precedence
        // over the reflection fallback.
        if (batch.Operation.CustomProvider != null && batch.Operation.CustomProvider.SetBindByName != null)
        {
            batch.Operation.CustomProvider.SetBindByName(command, true);
        }
        else
        {
            // Reflection looks for a BindByName property first and then for PassParametersByName,
            // so drivers that use either name are covered.
            PropertyInfo bindByName = CoreExtensions.GetPropertyCore(command.GetType(), "BindByName");
            if (bindByName == null)
            {
                bindByName = CoreExtensions.GetPropertyCore(command.GetType(), "PassParametersByName");
            }
            bindByName.SetValue(command, true, null);
        }

        foreach (BulkColumnInfo column in columns)
        {
            if (column.SourceName == "DRALAVEL_INDEX")
            {
                // This is a return, not a continue. Columns listed after the DRALAVEL_INDEX column
                // get no parameter, so that column must come last in the list.
                return;
            }

            string name = column.SourceName;
            DbParameter parameter = command.CreateParameter();
            parameter.ParameterName = ParameterPrefix + name;
            parameter.Size = column.SchemaColumn.Size;
            ParameterTypeSetter(parameter, column.SchemaColumn.DbType);
            command.Parameters.Add(parameter);
        }
    }

    /// <summary>
    /// Adds one Output parameter per column in Context.Filters, plus the is-updated flag when
    /// asked. These are the targets of the RETURNING ... INTO list built by BuildReturningClause,
    /// and each name and its position must match that list.
    /// </summary>
    public void AddOutputParameters(BulkBatch batch, DbCommand command, bool includeIsUpdated = false)
    {
        for (int index = 0; index < batch.Operation.Context.Filters.Count; index++)
        {
            BulkColumnInfo column = batch.Operation.Context.Filters[index];
            // Names come from the index, not the column, so :ZZZOUTPUT_0 always belongs to
            // Filters[0].
            string name = OutputParameterPrefix + index.ToString();
            DbParameter parameter = command.CreateParameter();
            parameter.ParameterName = ParameterPrefix + name;
            parameter.Size = column.SchemaColumn.Size;
            parameter.Direction = ParameterDirection.Output;
            ParameterTypeSetter(parameter, column.SchemaColumn.DbType);
            command.Parameters.Add(parameter);
        }

        // Only PrepareUpdateCommand passes true, because only its RETURNING clause (built with
        // includeIsUpdated) writes into :DRALAVEL_IS_UPDATED.
        if (includeIsUpdated)
        {
            string name = IsUpdatedParameterName;
            DbParameter parameter = command.CreateParameter();
            parameter.ParameterName = ParameterPrefix + name;
            parameter.Direction = ParameterDirection.Output;
            ParameterTypeSetter(parameter, ParameterDbTypeCode);
            command.Parameters.Add(parameter);
        }
    }

    /// <summary>
    /// Deletes rows that match the columns in Context.Warnings. Only those columns are bound,
    /// because the WHERE clause is the only part of the DELETE that uses parameters.
    /// </summary>
    public void PrepareDeleteCommand(BulkBatch batch, DbCommand command)
    {
        // Renames every override column except DRALAVEL_INDEX to a short positional name. For
        // example, [Name, Price, DRALAVEL_INDEX] becomes [P_0, P_1, DRALAVEL_INDEX]. This must run
        // before the SQL is built and parameters are bound, since both read SourceName, and it
        // mutates the shared column objects.
        for (int index = 0; index < batch.Operation.Context.Overrides.Count; index++)
        {
            if (batch.Operation.Context.Overrides[index].SourceName != "DRALAVEL_INDEX")
            {
                batch.Operation.Context.Overrides[index].SourceName = "P_" + index.ToString();
            }
        }

        // The join is built once. Later batches reuse DeleteSql even if their hint setting or
        // column lists differ.
        if (string.IsNullOrEmpty(DeleteSql))
        {
            string sql = DeleteCommandTemplate;
            sql = sql.Replace("@(Model.PrimaryKeyStagingJoin)", BuildPrimaryKeyStagingJoin(batch)).Replace("@(Model.OracleDeleteTableHint)", batch.Operation.OracleDeleteTableHintSqlSetting);
            DeleteSql = sql;
        }

        BindCommandParameters(batch, command, batch.Operation.Context.Warnings);
        // The cached text keeps its table placeholder, so each call can target Context.MappedName.
        command.CommandText = DeleteSql.Replace("@(Model.DestinationTableName)", batch.Operation.Context.MappedName);
    }

    /// <summary>
    /// Inserts the batch rows. The column source is Overrides when InsertIfNotExists is set and
    /// ChildTables otherwise, and BindInsertArrayValues must choose the same source so every value
    /// array has a parameter.
    /// </summary>
    public void PrepareInsertCommand(BulkBatch batch, DbCommand command)
    {
        for (int index = 0; index < batch.Operation.Context.Overrides.Count; index++)
        {
            if (batch.Operation.Context.Overrides[index].SourceName != "DRALAVEL_INDEX")
            {
                batch.Operation.Context.Overrides[index].SourceName = "P_" + index.ToString();
            }
        }

        if (string.IsNullOrEmpty(InsertSql))
        {
            BulkOperation operation = batch.Operation;
            // A RETURNING clause is added when output columns exist or AuditEnabled is set. With
            // AuditEnabled set and no output columns, BuildReturningClause throws.
            bool hasReturning = operation.AuditEnabled || operation.Context.Filters.Count > 0;
            string sql;

            // With no ChildTables columns, the statement inserts only a default value into one
            // column, so each row still produces a new record.
            if (operation.Context.ChildTables.Count > 0)
            {
                sql = hasReturning ? InsertReturningCommandTemplate : InsertCommandTemplate;
            }
            else
            {
                sql = hasReturning ? InsertDefaultReturningCommandTemplate : InsertDefaultCommandTemplate;
                // The identity column is preferred, so the database generates its value. Otherwise
                // the first table column takes the default.
                Column firstColumn = batch.Operation.Context.TargetTable.IdentityColumn;
                if (firstColumn == null)
                {
                    firstColumn = batch.Operation.Context.TargetTable.Columns[0];
                }
                sql = sql.Replace("@(Model.FirstColumn)", firstColumn.EscapedName);
            }

            // BuildInsertColumnNames and BuildParameterNames apply the same source and filters, so
            // the n-th column name lines up with the n-th value expression.
            sql = sql.Replace("@(Model.InsertColumnNames)", BuildInsertColumnNames(batch)).Replace("@(Model.ParameterNames)", BuildParameterNames(batch)).Replace("@(Model.OracleInsertTableHint)", batch.Operation.OracleInsertTableHintSqlSetting);
            if (hasReturning)
            {
                sql = sql.Replace("@(Model.ReturningName)", BuildReturningClause(batch, false));
            }
            InsertSql = sql;
        }

        // The choice of list here must match BindInsertArrayValues, which reads the same
        // InsertIfNotExists flag.
        BindCommandParameters(batch, command, batch.Operation.InsertIfNotExists ? batch.Operation.Context.Overrides : batch.Operation.Context.ChildTables);
        AddOutputParameters(batch, command, false);
        command.CommandText = InsertSql.Replace("@(Model.DestinationTableName)", batch.Operation.Context.MappedName);
    }

    /// <summary>
    /// Builds an UPDATE whose RETURNING clause always ends with "1 INTO :DRALAVEL_IS_UPDATED". For
    /// each row, the array-bound flag then reads 1 when the row matched and stays null otherwise.
    /// The insert hints come from the Oracle merge settings.
    /// </summary>
    public void PrepareUpdateCommand(BulkBatch batch, DbCommand command)
    {
        for (int index = 0; index < batch.Operation.Context.Overrides.Count; index++)
        {
            if (batch.Operation.Context.Overrides[index].SourceName != "DRALAVEL_INDEX")
            {
                batch.Operation.Context.Overrides[index].SourceName = "P_" + index.ToString();
            }
        }

        if (string.IsNullOrEmpty(UpdateSql))
        {
            bool hasReturning = batch.Operation.AuditEnabled || batch.Operation.Context.Filters.Count > 0;
            // Both templates carry RETURNING on the UPDATE line and differ only on the second
            // line.
            string sql = hasReturning ? UpdateReturningInsertReturningCommandTemplate : UpdateReturningInsertCommandTemplate;
            sql = sql.Replace("@(Model.PrimaryKeyStagingJoin)", BuildPrimaryKeyStagingJoin(batch))
                .Replace("@(Model.UpdateSetNameAndParameter)", BuildUpdateSetClause(batch))
                .Replace("@(Model.InsertColumnNames)", BuildInsertColumnNames(batch))
                .Replace("@(Model.ParameterNames)", BuildParameterNames(batch))
                .Replace("@(Model.OracleInsertTableHint)", batch.Operation.OracleMergeInsertTableHintSqlSetting)
                .Replace("@(Model.OracleUpdateTableHint)", batch.Operation.OracleMergeUpdateTableHintSqlSetting);

            if (hasReturning)
            {
                // BuildReturningClause runs with includeIsUpdated true, so even with no Filters
                // and AuditEnabled set it does not throw. With zero Filters the clause is "1 INTO
                // :DRALAVEL_IS_UPDATED".
                sql = sql.Replace("@(Model.ReturningName)", BuildReturningClause(batch, true)).Replace("@(Model.ArrayBindingInitialize)", BuildArrayBindingInitialize(batch));
            }
            else
            {
                sql = sql.Replace("@(Model.ReturningName)", BuildReturningClause(batch, true));
            }
            UpdateSql = sql;
        }

        // SET-clause columns (Batches) and match columns (Warnings) are bound in two passes, each
        // adding its own parameters.
        BindCommandParameters(batch, command, batch.Operation.Context.Batches);
        BindCommandParameters(batch, command, batch.Operation.Context.Warnings);
        // true adds :DRALAVEL_IS_UPDATED, which the RETURNING clause above writes into.
        // BindUpdateArrayValues must then also pass true to give it an output array.
        AddOutputParameters(batch, command, true);
        command.CommandText = UpdateSql.Replace("@(Model.DestinationTableName)", batch.Operation.Context.MappedName);
    }

    /// <summary>
    /// Plain UPDATE that returns only Filters columns, with no is-updated flag. When there are no
    /// Filters and no audit, it has no RETURNING clause at all.
    /// </summary>
    public void PrepareUpdateOnlyCommand(BulkBatch batch, DbCommand command)
    {
        for (int index = 0; index < batch.Operation.Context.Overrides.Count; index++)
        {
            if (batch.Operation.Context.Overrides[index].SourceName != "DRALAVEL_INDEX")
            {
                batch.Operation.Context.Overrides[index].SourceName = "P_" + index.ToString();
            }
        }

        if (string.IsNullOrEmpty(UpdateOnlySql))
        {
            BulkOperation operation = batch.Operation;
            bool hasReturning = operation.AuditEnabled || operation.Context.Filters.Count > 0;
            string sql = hasReturning ? UpdateReturningCommandTemplate : UpdateCommandTemplate;
            sql = sql.Replace("@(Model.PrimaryKeyStagingJoin)", BuildPrimaryKeyStagingJoin(batch))
                .Replace("@(Model.UpdateSetNameAndParameter)", BuildUpdateSetClause(batch))
                .Replace("@(Model.OracleUpdateTableHint)", batch.Operation.OracleUpdateTableHintSqlSetting);

            if (hasReturning)
            {
                // With includeIsUpdated false, BuildReturningClause throws when AuditEnabled is
                // set and Filters is empty.
                sql = sql.Replace("@(Model.ReturningName)", BuildReturningClause(batch, false)).Replace("@(Model.ArrayBindingInitialize)", BuildArrayBindingInitialize(batch));
            }
            UpdateOnlySql = sql;
        }

        BindCommandParameters(batch, command, batch.Operation.Context.Batches);
        BindCommandParameters(batch, command, batch.Operation.Context.Warnings);
        AddOutputParameters(batch, command, false);
        command.CommandText = UpdateOnlySql.Replace("@(Model.DestinationTableName)", batch.Operation.Context.MappedName);
    }

    /// <summary>
    /// Turns the batch rows into one array per column and stores each array as the Value of the
    /// parameter named ParameterPrefix + SourceName. Those parameters must already exist, created
    /// by the matching Prepare method.
    /// </summary>
    public void BindArrayValues(BulkBatch batch, DbCommand command, List<BulkColumnInfo> columns)
    {
        // DRALAVEL_INDEX is dropped wherever it sits, because BindCommandParameters never creates
        // a parameter for it.
        columns = columns.Where(x => x.SourceName != "DRALAVEL_INDEX").ToList();

        Dictionary<BulkColumnInfo, List<object>> values = new Dictionary<BulkColumnInfo, List<object>>();
        foreach (BulkColumnInfo column in columns)
        {
            values.Add(column, new List<object>());
        }

        int rowCount = 0;
        // Reads one row per index, from EndIndex up to StartIndex inclusive, with one MoveNext per
        // row. For example, EndIndex 0 and StartIndex 2 read three rows. If EndIndex is greater
        // than StartIndex, no row is read and every array is empty.
        for (int index = batch.EndIndex; index <= batch.StartIndex; index++)
        {
            batch.ColumnMappings.MoveNext();
            foreach (BulkColumnInfo column in columns)
            {
                object value = batch.ColumnMappings.GetValue(column.Converter);
                // DBNull becomes a plain null inside the array, so each element is either a value
                // or null.
                if (value == DBNull.Value)
                {
                    values[column].Add(null);
                }
                else
                {
                    values[column].Add(value);
                }
            }
            rowCount++;
        }

        foreach (BulkColumnInfo column in columns)
        {
            string name = ParameterPrefix + column.SourceName;
            command.Parameters[name].Value = values[column].ToArray();
        }

        // The row count is stored here so ConfigureArrayBinding, which runs next, can size its
        // output arrays to the same length as the input arrays.
        batch.Operation.Context.ColumnOrdinal = rowCount;
    }

    /// <summary>
    /// Prepares the output parameters for array binding. Each one gets an array of
    /// Context.ColumnOrdinal DBNull slots, one per row, which the driver fills from the RETURNING
    /// clause.
    /// </summary>
    public void ConfigureArrayBinding(BulkBatch batch, DbCommand command, bool includeIsUpdated = false)
    {
        for (int index = 0; index < batch.Operation.Context.Filters.Count; index++)
        {
            string name = ParameterPrefix + OutputParameterPrefix + index.ToString();
            DbParameter parameter = command.Parameters[name];
            // ArrayBindSize is looked up by reflection and set only on providers that expose it.
            // Elsewhere only the value array is assigned.
            PropertyInfo arrayBindSize = CoreExtensions.GetPropertyCore(parameter.GetType(), "ArrayBindSize");

            if (arrayBindSize != null)
            {
                // For example, with 3 rows and a column size of 50, Size becomes 3 and
                // ArrayBindSize becomes [50, 50, 50], a per-row buffer size.
                parameter.Size = batch.Operation.Context.ColumnOrdinal;
                int[] sizes = Enumerable.Range(0, batch.Operation.Context.ColumnOrdinal).Select(x => batch.Operation.Context.Filters[index].SchemaColumn.Size).ToArray();
                arrayBindSize.SetValue(parameter, sizes, null);
            }

            object[] outputValues = new object[batch.Operation.Context.ColumnOrdinal];
            for (int row = 0; row < batch.Operation.Context.ColumnOrdinal; row++)
            {
                outputValues[row] = DBNull.Value;
            }

            // The direction changes from the Output set in AddOutputParameters to InputOutput, so
            // the DBNull array is sent as the initial value of each slot.
            parameter.Direction = ParameterDirection.InputOutput;
            command.Parameters[name].Value = outputValues;
        }

        // Must be false unless :DRALAVEL_IS_UPDATED was added, because the lookup below expects
        // that parameter.
        if (includeIsUpdated)
        {
            string name = ParameterPrefix + IsUpdatedParameterName;
            DbParameter parameter = command.Parameters[name];
            parameter.Direction = ParameterDirection.InputOutput;

            object[] outputValues = new object[batch.Operation.Context.ColumnOrdinal];
            for (int row = 0; row < outputValues.Length; row++)
            {
                outputValues[row] = DBNull.Value;
            }

            parameter.Value = outputValues;
        }
    }

    public void BindPrimaryKeyArrayValues(BulkBatch batch, DbCommand command)
    {
        BindArrayValues(batch, command, batch.Operation.Context.Warnings);
    }

    /// <summary>
    /// Uses the same InsertIfNotExists choice of columns as PrepareInsertCommand, and configures no
    /// is-updated flag.
    /// </summary>
    public void BindInsertArrayValues(BulkBatch batch, DbCommand command)
    {
        BindArrayValues(batch, command, batch.Operation.InsertIfNotExists ? batch.Operation.Context.Overrides : batch.Operation.Context.ChildTables);
        ConfigureArrayBinding(batch, command, false);
    }

    public void BindUpdateArrayValues(BulkBatch batch, DbCommand command)
    {
        // Union drops entries that equal ones already taken from Batches, so a column in both
        // lists gets one value array.
        List<BulkColumnInfo> columns = batch.Operation.Context.Batches.Union(batch.Operation.Context.Warnings).ToList();
        BindArrayValues(batch, command, columns);
        // true matches PrepareUpdateCommand, the only Prepare method that adds the is-updated
        // parameter.
        ConfigureArrayBinding(batch, command, true);
    }

    /// <summary>
    /// Same values as BindUpdateArrayValues but with no is-updated array. It fits a command
    /// prepared with AddOutputParameters(..., false), such as PrepareUpdateOnlyCommand.
    /// </summary>
    public void BindMergeArrayValues(BulkBatch batch, DbCommand command)
    {
        List<BulkColumnInfo> columns = batch.Operation.Context.Batches.Union(batch.Operation.Context.Warnings).ToList();
        BindArrayValues(batch, command, columns);
        ConfigureArrayBinding(batch, command, false);
    }

    /// <summary>
    /// Produces "cols INTO params" for RETURNING. For example, Filters with Collation ID and VER
    /// give "ID, VER INTO :ZZZOUTPUT_0, :ZZZOUTPUT_1". With includeIsUpdated the result is "ID,
    /// VER, 1 INTO :ZZZOUTPUT_0, :ZZZOUTPUT_1, :DRALAVEL_IS_UPDATED".
    /// </summary>
    public string BuildReturningClause(BulkBatch batch, bool includeIsUpdated = false)
    {
        List<BulkColumnInfo> outputColumns = batch.Operation.Context.Filters;
        if (outputColumns.Count == 0 && batch.Operation.AuditEnabled && !includeIsUpdated)
        {
            throw new Exception("Oops! The UseAudit feature is not supported for Oracle yet.");
        }

        // The two lists are built in the same order, so the n-th returned column goes into the
        // n-th output parameter. Index-based names tie each output parameter to its Filters
        // position.
        List<string> names = outputColumns.Select(x => x.Collation).ToList();
        List<string> parameters = outputColumns.Select(new Func<BulkColumnInfo, int, string>(BuildOutputParameterName)).ToList();

        if (includeIsUpdated)
        {
            names.Add("1");
            parameters.Add(":" + IsUpdatedParameterName);
        }

        return string.Join(", ", names) + " INTO " + string.Join(", ", parameters);
    }

    /// <summary>
    /// Emits one line per Filters column. A line is ":ZZZOUTPUT_n := 0;" when the column's type
    /// code is 107, and an empty line otherwise.
    /// </summary>
    public string BuildArrayBindingInitialize(BulkBatch batch)
    {
        List<string> lines = batch.Operation.Context.Filters.Select(new Func<BulkColumnInfo, int, string>(BuildOutputInitializer)).ToList();
        return string.Join(Environment.NewLine, lines);
    }

    /// <summary>
    /// Lists the insert target columns by Collation. Its source and filters must stay identical to
    /// those in BuildParameterNames, or the column list and the VALUES list will no longer line up.
    /// </summary>
    public string BuildInsertColumnNames(BulkBatch batch)
    {
        IEnumerable<BulkColumnInfo> columns;
        // Overrides are used only for an Insert action with InsertIfNotExists set. Entries whose
        // DefaultExpression is DRALAVEL_INDEX are left out.
        if (batch.Operation.ActionType != BulkOperationActionType.Insert || !batch.Operation.InsertIfNotExists)
        {
            columns = batch.Operation.Context.ChildTables;
        }
        else
        {
            columns = batch.Operation.Context.Overrides.Where(x => x.DefaultExpression != "DRALAVEL_INDEX");
        }

        // Per action: Insert drops SkipOnUpdate and IgnoreOnInsert columns, Merge drops IsReadOnly
        // and IgnoreOnMergeInsert columns, and Synchronize drops IsIndexed and
        // IgnoreOnSynchronizeInsert columns. Other actions keep every column.
        return string.Join(", ", columns.Where(column =>
        {
            if (batch.Operation.ActionType == BulkOperationActionType.Insert)
            {
                if (column.SkipOnUpdate || (column.Mapping != null && column.Mapping.IgnoreOnInsert))
                {
                    return false;
                }
            }
            if (batch.Operation.ActionType == BulkOperationActionType.Merge)
            {
                if (column.IsReadOnly || (column.Mapping != null && column.Mapping.IgnoreOnMergeInsert))
                {
                    return false;
                }
            }
            if (batch.Operation.ActionType == BulkOperationActionType.Synchronize)
            {
                if (column.IsIndexed)
                {
                    return false;
                }
                return column.Mapping == null || !column.Mapping.IgnoreOnSynchronizeInsert;
            }
            return true;
        }).Select(x => x.Collation));
    }

    /// <summary>
    /// Builds the VALUES list in the same order as BuildInsertColumnNames, using ":" + SourceName
    /// or the column's insert formula. For example, columns P_0 and P_1 with no formula give ":P_0,
    /// :P_1".
    /// </summary>
    public string BuildParameterNames(BulkBatch batch)
    {
        IEnumerable<BulkColumnInfo> source;
        if (batch.Operation.ActionType != BulkOperationActionType.Insert || !batch.Operation.InsertIfNotExists)
        {
            source = batch.Operation.Context.ChildTables;
        }
        else
        {
            source = batch.Operation.Context.Overrides.Where(x => x.DefaultExpression != "DRALAVEL_INDEX");
        }

        List<BulkColumnInfo> columns = source.Where(column =>
        {
            if (batch.Operation.ActionType == BulkOperationActionType.Insert)
            {
                if (column.SkipOnUpdate || (column.Mapping != null && column.Mapping.IgnoreOnInsert))
                {
                    return false;
                }
            }
            if (batch.Operation.ActionType == BulkOperationActionType.Merge)
            {
                if (column.IsReadOnly || (column.Mapping != null && column.Mapping.IgnoreOnMergeInsert))
                {
                    return false;
                }
            }
            if (batch.Operation.ActionType == BulkOperationActionType.Synchronize)
            {
                if (column.IsIndexed)
                {
                    return false;
                }
                return column.Mapping == null || !column.Mapping.IgnoreOnSynchronizeInsert;
            }
            return true;
        }).ToList();

        // Rewrites the staging references in an insert formula into bind parameters, in four
        // spellings, quoted and unquoted, by DefaultExpression or Collation. For example,
        // "StagingTable.Price * 2", with Price bound as P_1, becomes ":P_1 * 2".
        foreach (BulkColumnInfo column in columns.Where(x => x.Mapping != null && !string.IsNullOrEmpty(x.Mapping.FormulaInsert)))
        {
            column.Mapping.FormulaInsert = column.Mapping.FormulaInsert;
            foreach (BulkColumnInfo other in columns)
            {
                column.Mapping.FormulaInsert = column.Mapping.FormulaInsert.Replace("StagingTable." + other.DefaultExpression, ":" + other.SourceName);
                column.Mapping.FormulaInsert = column.Mapping.FormulaInsert.Replace("\"StagingTable.\"" + other.Collation, ":" + other.SourceName);
                column.Mapping.FormulaInsert = column.Mapping.FormulaInsert.Replace("\"StagingTable.\"" + other.DefaultExpression, ":" + other.SourceName);
                column.Mapping.FormulaInsert = column.Mapping.FormulaInsert.Replace("StagingTable." + other.Collation, ":" + other.SourceName);
            }
            // Remaining double quotes become single quotes. The rewrite is stored back into
            // Mapping.FormulaInsert, so a later call works on the already rewritten text.
            column.Mapping.FormulaInsert = column.Mapping.FormulaInsert.Replace("\"", "'");
        }

        return string.Join(", ", columns.Select(x => x.Mapping != null && !string.IsNullOrEmpty(x.Mapping.FormulaInsert) ? x.Mapping.FormulaInsert : ":" + x.SourceName));
    }

    /// <summary>
    /// Builds the WHERE condition for the DELETE, UPDATE and MERGE templates with an empty staging
    /// alias. Only the Insert branch of BuildJoinCondition uses the alias.
    /// </summary>
    public string BuildPrimaryKeyStagingJoin(BulkBatch batch)
    {
        return BuildJoinCondition(batch, "");
    }

    /// <summary>
    /// Joins the match columns in Context.Warnings with AND, then appends extra conditions that
    /// depend on the action. For Insert, both sides are qualified with the mapped table name and
    /// the given alias. For other actions, each column is compared with its own bind parameter.
    /// </summary>
    public string BuildJoinCondition(BulkBatch batch, string stagingAlias)
    {
        string condition;

        if (batch.Operation.ActionType == BulkOperationActionType.Insert)
        {
            // The null-tolerant form is used only when there is more than one match column and the
            // null check is not disabled, and then only for columns whose schema is marked
            // isUpdatable. A single match column always gets plain equality.
            if (!batch.Operation.DisablePrimaryKeyNullCheck && batch.Operation.Context.Warnings.Count > 1)
            {
                condition = string.Join(" AND ", batch.Operation.Context.Warnings.Select(x =>
                {
                    if (x.SchemaColumn != null && x.SchemaColumn.isUpdatable)
                    {
                        return "(" + batch.Operation.Context.MappedName + "." + x.Collation + " = " + stagingAlias + "." + x.Collation
                            + " OR (" + batch.Operation.Context.MappedName + "." + x.Collation + "  IS NULL AND " + stagingAlias + "." + x.Collation + " IS NULL))";
                    }
                    return batch.Operation.Context.MappedName + "." + x.Collation + " = " + stagingAlias + "." + x.Collation;
                }));
            }
            else
            {
                condition = string.Join(" AND ", batch.Operation.Context.Warnings.Select(x => batch.Operation.Context.MappedName + "." + x.Collation + " = " + stagingAlias + "." + x.Collation));
            }
        }
        else if (!batch.Operation.DisablePrimaryKeyNullCheck && batch.Operation.Context.Warnings.Count > 1)
        {
            // For example, with match columns ID (P_0) and CODE (P_1, isUpdatable) this gives "ID
            // = :P_0 AND (CODE = :P_1 OR (CODE IS NULL AND :P_1 IS NULL))".
            condition = string.Join(" AND ", batch.Operation.Context.Warnings.Select(x =>
            {
                if (x.SchemaColumn != null && x.SchemaColumn.isUpdatable)
                {
                    return "(" + x.Collation + " = :" + x.SourceName + " OR (" + x.Collation + " IS NULL AND :" + x.SourceName + " IS NULL))";
                }
                return x.Collation + " = :" + x.SourceName;
            }));
        }
        else
        {
            condition = string.Join(" AND ", batch.Operation.Context.Warnings.Select(x => x.Collation + " = :" + x.SourceName));
        }

        // For Update, the Groupings columns must match null-safely as well. The Orderings columns
        // are OR'd together, so a row is touched only when at least one of them differs from its
        // parameter, with a null on just one side counting as a difference.
        if (batch.Operation.ActionType == BulkOperationActionType.Update)
        {
            if (batch.Operation.Context.Groupings.Count > 0)
            {
                condition = condition + " AND " + string.Join(" AND ", batch.Operation.Context.Groupings.Select(x => string.Format("(({0} IS NULL AND :{1} IS NULL) OR {0} = :{1})", x.Collation, x.SourceName)));
            }
            if (batch.Operation.Context.Orderings.Count > 0)
            {
                condition = condition + " AND (" + string.Join(" OR ", batch.Operation.Context.Orderings.Select(x => string.Format("(({0} IS NULL AND :{1} IS NOT NULL) OR ({0} IS NOT NULL AND :{1} IS NULL) OR {0} <> :{1})", x.Collation, x.SourceName))) + ")";
            }
        }
        else if (batch.Operation.ActionType == BulkOperationActionType.Delete)
        {
            // Delete uses the same pattern: Parameters columns must be equal or both null, and at
            // least one Commands column must differ.
            if (batch.Operation.Context.Parameters.Count > 0)
            {
                condition = condition + " AND " + string.Join(" AND ", batch.Operation.Context.Parameters.Select(x => string.Format("(({0} IS NULL AND :{1} IS NULL) OR {0} = :{1})", x.Collation, x.SourceName)));
            }
            if (batch.Operation.Context.Commands.Count > 0)
            {
                condition = condition + " AND (" + string.Join(" OR ", batch.Operation.Context.Commands.Select(x => string.Format("(({0} IS NULL AND :{1} IS NOT NULL) OR ({0} IS NOT NULL AND :{1} IS NULL) OR {0} <> :{1})", x.Collation, x.SourceName))) + ")";
            }
            if (!string.IsNullOrEmpty(batch.Operation.DeleteMatchedAndFormula))
            {
                string formula = batch.Operation.DeleteMatchedAndFormula;
                // Staging references become the bind parameters of their columns (P_0, P_1, ...),
                // and destination references become bare column names, the quoted prefix first
                // so no quote marks are left behind.
                foreach (BulkColumnInfo column in batch.Operation.Context.Overrides)
                {
                    formula = formula.Replace("StagingTable." + column.DefaultExpression, ":" + column.SourceName);
                    formula = formula.Replace("\"StagingTable.\"" + column.Collation, ":" + column.SourceName);
                    formula = formula.Replace("\"StagingTable.\"" + column.DefaultExpression, ":" + column.SourceName);
                    formula = formula.Replace("StagingTable." + column.Collation, ":" + column.SourceName);
                }
                // Destination references are stripped to bare column names. With no alias in the
                // DELETE statement, these resolve against the target table.
                formula = formula.Replace("\"DestinationTable.\"", "");
                formula = formula.Replace("DestinationTable.", "");
                condition = condition + " AND (" + formula + ")";
            }
        }

        return condition;
    }

    /// <summary>
    /// Builds the SET list once and caches it in UpdateSetClause. PrepareUpdateCommand and
    /// PrepareUpdateOnlyCommand share this cache, and the text built on the first call is reused
    /// even if the action type differs later.
    /// </summary>
    public string BuildUpdateSetClause(BulkBatch batch)
    {
        if (string.IsNullOrEmpty(UpdateSetClause))
        {
            // Per action: Update drops SkipOnDelete and IgnoreOnUpdate columns, Merge drops
            // IsUnique and IgnoreOnMergeUpdate columns, and Synchronize drops IsForeignKey and
            // IgnoreOnSynchronizeUpdate columns. Other actions keep every column.
            List<BulkColumnInfo> columns = batch.Operation.Context.Batches.Where(column =>
            {
                if (batch.Operation.ActionType == BulkOperationActionType.Update)
                {
                    if (column.SkipOnDelete || (column.Mapping != null && column.Mapping.IgnoreOnUpdate))
                    {
                        return false;
                    }
                }
                if (batch.Operation.ActionType == BulkOperationActionType.Merge)
                {
                    if (column.IsUnique || (column.Mapping != null && column.Mapping.IgnoreOnMergeUpdate))
                    {
                        return false;
                    }
                }
                if (batch.Operation.ActionType == BulkOperationActionType.Synchronize)
                {
                    if (column.IsForeignKey)
                    {
                        return false;
                    }
                    return column.Mapping == null || !column.Mapping.IgnoreOnSynchronizeUpdate;
                }
                return true;
            }).ToList();

            foreach (BulkColumnInfo column in columns.Where(x => x.Mapping != null && !string.IsNullOrEmpty(x.Mapping.FormulaUpdate)))
            {
                column.Mapping.FormulaUpdate = column.Mapping.FormulaUpdate;
                foreach (BulkColumnInfo other in columns)
                {
                    column.Mapping.FormulaUpdate = column.Mapping.FormulaUpdate.Replace("StagingTable." + other.DefaultExpression, ":" + other.SourceName);
                    column.Mapping.FormulaUpdate = column.Mapping.FormulaUpdate.Replace("\"StagingTable.\"" + other.Collation, ":" + other.SourceName);
                    column.Mapping.FormulaUpdate = column.Mapping.FormulaUpdate.Replace("\"StagingTable.\"" + other.DefaultExpression, ":" + other.SourceName);
                    column.Mapping.FormulaUpdate = column.Mapping.FormulaUpdate.Replace("StagingTable." + other.Collation, ":" + other.SourceName);
                    // Destination references become the bare Collation of the column, so the
                    // formula reads the current row value. Like the insert rewrite, this mutates
                    // Mapping.FormulaUpdate in place.
                    column.Mapping.FormulaUpdate = column.Mapping.FormulaUpdate.Replace("DestinationTable." + other.DefaultExpression, other.Collation);
                    column.Mapping.FormulaUpdate = column.Mapping.FormulaUpdate.Replace("\"DestinationTable.\"" + other.Collation, other.Collation);
                    column.Mapping.FormulaUpdate = column.Mapping.FormulaUpdate.Replace("\"DestinationTable.\"" + other.DefaultExpression, other.Collation);
                    column.Mapping.FormulaUpdate = column.Mapping.FormulaUpdate.Replace("DestinationTable." + other.Collation, other.Collation);
                }
            }

            UpdateSetClause = string.Join(", ", columns.Select(column =>
            {
                // A formula takes precedence over both coalesce rules and is used as written, with
                // its references already rewritten.
                if (column.Mapping != null && !string.IsNullOrEmpty(column.Mapping.FormulaUpdate))
                {
                    return column.Collation + " = " + column.Mapping.FormulaUpdate;
                }

                BulkOperation operation = batch.Operation;
                // The parameter comes first, so a null value in the batch keeps the existing
                // value. For a column NAME bound as P_2 this gives "NAME = COALESCE(:P_2, NAME)".
                if ((column.Mapping != null && column.Mapping.FormulaType == ColumnMappingFormulaType.UpdateIfNotNull)
                    || (operation.ActionType == BulkOperationActionType.Update && operation.OnUpdateUseCoalesce)
                    || (operation.ActionType == BulkOperationActionType.Merge && operation.OnMergeUpdateUseCoalesce)
                    || (operation.ActionType == BulkOperationActionType.Synchronize && operation.OnSynchronizeUpdateUseCoalesce)
                    || (operation.ActionType == BulkOperationActionType.Update && column.IsOutput)
                    || (operation.ActionType == BulkOperationActionType.Merge && column.IsVersion)
                    || (operation.ActionType == BulkOperationActionType.Synchronize && column.IsMatched))
                {
                    return column.Collation + " = COALESCE(:" + column.SourceName + ", " + column.Collation + ")";
                }

                // The destination comes first, so only a null in the table gets filled. For
                // example, "NAME = COALESCE(NAME, :P_2)" never overwrites a non-null NAME.
                if ((operation.ActionType == BulkOperationActionType.Update && operation.OnUpdateUseCoalesceDestination)
                    || (operation.ActionType == BulkOperationActionType.Merge && operation.OnMergeUpdateUseCoalesceDestination)
                    || (operation.ActionType == BulkOperationActionType.Synchronize && operation.OnSynchronizeUpdateUseCoalesceDestination)
                    || (operation.ActionType == BulkOperationActionType.Update && column.IsInput)
                    || (operation.ActionType == BulkOperationActionType.Merge && column.IsNaturalKey)
                    || (operation.ActionType == BulkOperationActionType.Synchronize && column.IsTracked))
                {
                    return column.Collation + " = COALESCE(" + column.Collation + ", :" + column.SourceName + ")";
                }

                // Default form, which always overwrites, including with null.
                return column.Collation + " = :" + column.SourceName;
            }));
        }

        return UpdateSetClause;
    }

    /// <summary>
    /// Used as a Select with index so the n-th Filters column yields :ZZZOUTPUT_n, the same name
    /// AddOutputParameters creates. It writes ":" literally rather than ParameterPrefix.
    /// </summary>
    private string BuildOutputParameterName(BulkColumnInfo column, int index)
    {
        return ":" + OutputParameterPrefix + index.ToString();
    }

    /// <summary>
    /// Yields an initializer line only for columns whose DbType converts to 107. Every other column
    /// yields an empty string, which still adds a line when joined.
    /// </summary>
    private string BuildOutputInitializer(BulkColumnInfo column, int index)
    {
        if (System.Convert.ToInt32(column.SchemaColumn.DbType) == 107)
        {
            return string.Concat(new object[]
            {
                ":",
                OutputParameterPrefix,
                index,
                " := 0;"
            });
        }
        return "";
    }
}
