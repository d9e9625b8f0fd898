/*
 * Builds Oracle SQL text and binds array parameters so that one command can run a delete, insert,
 * update or update-with-insert over a whole batch of rows. A Prepare method renames each column
 * mapping's StagingName to P_index, fills a SQL template from the context, caches the result on
 * the instance, and creates one named parameter per bound mapping plus output parameters. A Bind
 * method then reads the batch rows into one object array per parameter and sets ArrayBindCount.
 * The output-parameter setup depends on that count, so a Prepare call must come before its
 * matching Bind call on the same command. The cached SQL and SET clause are built once and then
 * reused, so each instance serves a single operation shape.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Reflection;
using GarbeNia.Internal;
using GarbeNia;

/// <summary>
/// Holds per-instance caches, so the SQL built from the first context is reused for later calls,
/// with only the destination table name filled in again each time.
/// </summary>
internal class OracleBulkSqlBuilder {
    /// <summary>
    /// Placeholders of the form @(Model.X) are filled by plain string Replace, not by a template
    /// engine, so each placeholder must match its Replace call exactly.
    /// </summary>
    internal const string DeleteSqlTemplate = @"DELETE @(Model.OracleDeleteTableHint) FROM @(Model.DestinationTableName) WHERE @(Model.PrimaryKeyStagingJoin)";

    internal const string InsertSqlTemplate = @"INSERT @(Model.OracleInsertTableHint) INTO @(Model.DestinationTableName) (@(Model.InsertColumnNames)) VALUES(@(Model.ParameterNames))";

    /// <summary>
    /// The RETURNING part becomes "COLS INTO :params" from BuildReturningClause, and Oracle writes
    /// the returned values into the output parameters added by AddCommandParameters.
    /// </summary>
    internal const string InsertReturningSqlTemplate = @"INSERT @(Model.OracleInsertTableHint) INTO @(Model.DestinationTableName) (@(Model.InsertColumnNames)) VALUES(@(Model.ParameterNames)) RETURNING @(Model.ReturningName)";

    /// <summary>
    /// Used when no column is mapped for insert: it inserts the DEFAULT value into a single column,
    /// which is the identity column when one exists and otherwise the table's first column.
    /// </summary>
    internal const string InsertDefaultSqlTemplate = @"INSERT @(Model.OracleInsertTableHint) INTO @(Model.DestinationTableName) (@(Model.FirstColumn)) VALUES (default)";

    internal const string InsertDefaultReturningSqlTemplate = @"INSERT @(Model.OracleInsertTableHint) INTO @(Model.DestinationTableName) (@(Model.FirstColumn)) VALUES (default) RETURNING @(Model.ReturningName)";

    internal const string UpdateSqlTemplate = @"UPDATE @(Model.OracleUpdateTableHint) @(Model.DestinationTableName) SET @(Model.UpdateSetNameAndParameter) WHERE @(Model.PrimaryKeyStagingJoin)";

    internal const string UpdateReturningSqlTemplate = @"UPDATE @(Model.OracleUpdateTableHint) @(Model.DestinationTableName) SET @(Model.UpdateSetNameAndParameter) WHERE @(Model.PrimaryKeyStagingJoin) RETURNING @(Model.ReturningName)";

    internal const string UpdateReturningWithInsertSqlTemplate = "UPDATE @(Model.OracleUpdateTableHint) @(Model.DestinationTableName) SET @(Model.UpdateSetNameAndParameter) WHERE @(Model.PrimaryKeyStagingJoin) RETURNING @(Model.ReturningName)\r\n"
        + "--INSERT @(Model.OracleInsertTableHint) INTO @(Model.DestinationTableName) (@(Model.InsertColumnNames)) VALUES(@(Model.ParameterNames))";

    internal const string UpdateReturningWithInsertReturningSqlTemplate = "UPDATE @(Model.OracleUpdateTableHint) @(Model.DestinationTableName) SET @(Model.UpdateSetNameAndParameter) WHERE @(Model.PrimaryKeyStagingJoin) RETURNING @(Model.ReturningName)\r\n"
        + "--INSERT @(Model.OracleInsertTableHint) INTO @(Model.DestinationTableName) (@(Model.InsertColumnNames)) VALUES(@(Model.ParameterNames)) RETURNING @(Model.ReturningName)";

    /// <summary>
    /// Applies a provider type code (passed as object) to a parameter; every input and output
    /// parameter created here goes through it.
    /// </summary>
    public Action<DbParameter, object> BindValueAction;
    /// <summary>
    /// The cached SQL strings keep the @(Model.DestinationTableName) placeholder, which is filled
    /// in on every Prepare call; an empty value means the text has not been built yet.
    /// </summary>
    public string CachedDeleteSql;
    public string CachedInsertSql;
    public string CachedUpdateWithInsertSql;
    public string CachedUpdateSql;
    public string CachedMergeSql;
    public string CachedSynchronizeSql;
    public string CachedSynchronizeUpdateSql;
    /// <summary>
    /// Shared by PrepareUpdateCommand and PrepareUpdateWithInsertCommand through
    /// BuildUpdateSetClause, so both commands get the same SET list.
    /// </summary>
    public string CachedUpdateSetClause;

    /// <summary>
    /// Used for the parameter names added to command.Parameters, while several SQL fragments write
    /// ":" directly, so the two only line up while this stays ":".
    /// </summary>
    public string ParameterPrefix = ":";
    /// <summary>
    /// Provider type code applied to the ZZZ_IS_UPDATED output parameter, which has no column
    /// mapping to take a type from.
    /// </summary>
    public int DefaultOutputDbType = 112;
    /// <summary>
    /// Output parameters are named by position, e.g. the second output mapping becomes
    /// :ZZZOUTPUT_1, both here and in ReturnParameterName.
    /// </summary>
    public string OutputParameterPrefix = "ZZZOUTPUT_";
    public string IsUpdatedColumnName = "ZZZ_IS_UPDATED";

    public OracleBulkSqlBuilder() {
        BindValueAction = ProviderParameterSetters.SetOracleDataAccessDbType;
    }

    /// <summary>
    /// Creates one typed, sized input parameter per mapping, named ParameterPrefix + StagingName,
    /// so it matches the ":P_n" references in the SQL; values are set later by BindArrayParameters.
    /// </summary>
    public void BindParameters(OperationContext operationContext, DbCommand command, List<ColumnMapping2> filteredMappings) {
        DbParameter p = null;
        var bulkOperation = operationContext.BulkOperation;

        // For these three provider types the command is swapped for the provider command from
        // CommandFactory, so binding settings and parameters go onto that command rather than onto
        // the one passed in.
        if (bulkOperation.Provider == ProviderType.HibernatingRhinosAppenderOracle || bulkOperation.Provider == ProviderType.HibernatingRhinosAppenderOracleManaged || bulkOperation.Provider == ProviderType.HibernatingRhinosAppenderOracleDevArt) {
            command = CommandFactory.GetProviderCommand(command);
        } // if

        // ODP.NET's "OracleCommand" class must use "BindByName".
        if (bulkOperation.CustomProvider?.SetBindByName != null) {
            bulkOperation.CustomProvider.SetBindByName(command, true);
        }
        else {
            // Without a custom setter, the command type must expose a BindByName or
            // PassParametersByName property, set here through reflection so that no provider
            // assembly has to be referenced.
            PropertyInfo oracleBindByName = command.GetType().GetPropertyCore("BindByName");
            if (oracleBindByName == null) {
                oracleBindByName = command.GetType().GetPropertyCore("PassParametersByName");
            }

            oracleBindByName.SetValue(command, true, null);
        } // if

        foreach (ColumnMapping2 columnMapping in filteredMappings) {
            if (columnMapping.StagingName == "ZZZ_INDEX") { // identity field
                return;
            } // if
            var name = columnMapping.StagingName;
            p = command.CreateParameter();
            p.ParameterName = ParameterPrefix + name;
            p.Size = columnMapping.DestinationColumn.Size;
            // DbType is handed over as the destination column's provider type code, and Size comes
            // from the destination column so that string and binary values are not cut short.
            BindValueAction(p, columnMapping.DestinationColumn.DbType);
            command.Parameters.Add(p);
        } // foreach
    } // BindParameters

    /// <summary>
    /// Adds one Output parameter per output mapping, in list order, plus an optional ZZZ_IS_UPDATED
    /// flag; the order and names must match the INTO list that BuildReturningClause produces.
    /// </summary>
    public void AddCommandParameters(OperationContext operationContext, DbCommand command, bool isUpdatedParam = false) {
        DbParameter o = null;
        var outputMappings = operationContext.BulkOperation.context.OutputMappings;

        for (int i = 0; i < outputMappings.Count; i++) {
            var columnMapping = outputMappings[i];
            var name = OutputParameterPrefix + i;
            o = command.CreateParameter();
            o.ParameterName = ParameterPrefix + name;
            o.Size = columnMapping.DestinationColumn.Size;
            o.Direction = ParameterDirection.Output;
            BindValueAction(o, columnMapping.DestinationColumn.DbType);
            command.Parameters.Add(o);
        } // for

        if (isUpdatedParam) {
            o = command.CreateParameter();
            o.ParameterName = ParameterPrefix + IsUpdatedColumnName;
            o.Direction = ParameterDirection.Output;
            BindValueAction(o, DefaultOutputDbType);
            command.Parameters.Add(o);
        }

    } // AddCommandParameters

    /// <summary>
    /// Renames staging names, builds and caches the DELETE text on first use, and binds only the
    /// match-target mappings, since they are the only parameters the WHERE clause uses.
    /// </summary>
    public void PrepareDeleteCommand(OperationContext operationContext, DbCommand command) {
        var bulkOperation = operationContext.BulkOperation;

        // Staging names are derived from each mapping's position, so mappings [A, ZZZ_INDEX, B]
        // become P_0, ZZZ_INDEX, P_2; this must run before any SQL is built or parameters are
        // bound, since both read StagingName.
        for (var i = 0; i < bulkOperation.context.ColumnMappings.Count; i++) {
            if (bulkOperation.context.ColumnMappings[i].StagingName != "ZZZ_INDEX") {
                bulkOperation.context.ColumnMappings[i].StagingName = "P_" + i;
            } // if
        } // for

        if (string.IsNullOrEmpty(CachedDeleteSql)) {
            var operationString = DeleteSqlTemplate;

            operationString = operationString.Replace("@(Model.PrimaryKeyStagingJoin)", BuildPrimaryKeyJoin(operationContext))
                .Replace("@(Model.OracleDeleteTableHint)", bulkOperation.OracleDeleteTableHint);
            CachedDeleteSql = operationString;
        } // if

        BindParameters(operationContext, command, bulkOperation.context.MatchTargetMappings);
        command.CommandText = CachedDeleteSql.Replace("@(Model.DestinationTableName)", bulkOperation.context.DestinationTableName);
    } // PrepareDeleteCommand

    public void PrepareInsertCommand(OperationContext operationContext, DbCommand command) {
        var bulkOperation = operationContext.BulkOperation;

        for (var i = 0; i < bulkOperation.context.ColumnMappings.Count; i++) {
            if (bulkOperation.context.ColumnMappings[i].StagingName != "ZZZ_INDEX") {
                bulkOperation.context.ColumnMappings[i].StagingName = "P_" + i;
            } // if
        } // for

        if (string.IsNullOrEmpty(CachedInsertSql)) {
            var operationString = "";

            // Output columns or UseAudit switch to the RETURNING template, which makes
            // BuildReturningClause run and, with UseAudit and no output mappings, throw.
            bool hasCallbackInsertSelectOutput = bulkOperation.UseAudit || bulkOperation.context.OutputMappings.Count > 0;

            if (bulkOperation.context.InsertTargetMappings.Count > 0) {
                operationString = (hasCallbackInsertSelectOutput ? InsertReturningSqlTemplate : InsertSqlTemplate);
            } else {
                operationString = (hasCallbackInsertSelectOutput ? InsertDefaultReturningSqlTemplate : InsertDefaultSqlTemplate);
                // With no insert mappings, the identity column is preferred and otherwise
                // Columns[0] is used, so the table must have at least one column.
                var firstInsertColumn = bulkOperation.context.DestinationTable.IdentityColumn ?? bulkOperation.context.DestinationTable.Columns[0];
                operationString = operationString.Replace("@(Model.FirstColumn)", firstInsertColumn.EscapedName);
            } // if

            // Column names and values are built from the same filtered mapping list, which keeps
            // them lined up by position in the INSERT.
            operationString = operationString.Replace("@(Model.InsertColumnNames)", BuildInsertColumnNames(operationContext))
                .Replace("@(Model.ParameterNames)", BuildParameterNames(operationContext))
                .Replace("@(Model.OracleInsertTableHint)", bulkOperation.OracleInsertTableHint);
            if (hasCallbackInsertSelectOutput) {
                operationString = operationString.Replace("@(Model.ReturningName)", BuildReturningClause(operationContext, false));
            } // if

            CachedInsertSql = operationString;
        } // if

        // With InsertIfNotExists, every column mapping is bound rather than only the insert
        // targets, matching the list that BuildInsertColumnNames and BuildParameterNames use for
        // an Insert action.
        BindParameters(operationContext, command, (bulkOperation.InsertIfNotExists ? bulkOperation.context.ColumnMappings : bulkOperation.context.InsertTargetMappings));
        AddCommandParameters(operationContext, command, false);
        var s = CachedInsertSql.Replace("@(Model.DestinationTableName)", bulkOperation.context.DestinationTableName);

        command.CommandText = s;
    } // PrepareInsertCommand

    /// <summary>
    /// Builds an UPDATE whose RETURNING clause also fills the ZZZ_IS_UPDATED flag (returned as 1
    /// for each row that was updated), so the caller can tell which rows matched, and binds update,
    /// match and output parameters in that order.
    /// </summary>
    public void PrepareUpdateWithInsertCommand(OperationContext operationContext, DbCommand command) {
        var bulkOperation = operationContext.BulkOperation;

        for (int i = 0; i < bulkOperation.context.ColumnMappings.Count; i++) {
            if (bulkOperation.context.ColumnMappings[i].StagingName != "ZZZ_INDEX") {
                bulkOperation.context.ColumnMappings[i].StagingName = "P_" + i;
            } // if
        } // for

        if (string.IsNullOrEmpty(CachedUpdateWithInsertSql)) {
            var hasCallbackInsertSelectOutput = bulkOperation.UseAudit || bulkOperation.context.OutputMappings.Count > 0;
            // Both branches use the update-with-insert template and call BuildReturningClause with
            // isUpdatedParam true, so the flag is returned even when there are no output mappings
            // and UseAudit does not throw.
            var operationString = hasCallbackInsertSelectOutput ? UpdateReturningWithInsertReturningSqlTemplate : UpdateReturningWithInsertSqlTemplate;

            operationString = operationString.Replace("@(Model.PrimaryKeyStagingJoin)", BuildPrimaryKeyJoin(operationContext))
                .Replace("@(Model.UpdateSetNameAndParameter)", BuildUpdateSetClause(operationContext))
                .Replace("@(Model.InsertColumnNames)", BuildInsertColumnNames(operationContext))
                .Replace("@(Model.ParameterNames)", BuildParameterNames(operationContext))
                .Replace("@(Model.OracleInsertTableHint)", bulkOperation.OracleMergeInsertTableHint)
                .Replace("@(Model.OracleUpdateTableHint)", bulkOperation.OracleMergeUpdateTableHint);

            if (hasCallbackInsertSelectOutput) {
                operationString = operationString.Replace("@(Model.ReturningName)", BuildReturningClause(operationContext, true))
                    .Replace("@(Model.ArrayBindingInitialize)", BuildArrayBindingInitialize(operationContext));
            } else {
                operationString = operationString.Replace("@(Model.ReturningName)", BuildReturningClause(operationContext, true));
            }

            CachedUpdateWithInsertSql = operationString;

        } // if

        // Update mappings are bound before match mappings, and output parameters come last through
        // AddCommandParameters with the flag enabled.
        BindParameters(operationContext, command, bulkOperation.context.MergeUpdateMappings);
        BindParameters(operationContext, command, bulkOperation.context.MatchTargetMappings);
        AddCommandParameters(operationContext, command, true);
        command.CommandText = CachedUpdateWithInsertSql.Replace("@(Model.DestinationTableName)", bulkOperation.context.DestinationTableName);
    } // PrepareUpdateWithInsertCommand

    public void PrepareUpdateCommand(OperationContext operationContext, DbCommand command) {
        var bulkOperation = operationContext.BulkOperation;

        for (int i = 0; i < bulkOperation.context.ColumnMappings.Count; i++) {
            if (bulkOperation.context.ColumnMappings[i].StagingName != "ZZZ_INDEX") {
                bulkOperation.context.ColumnMappings[i].StagingName = "P_" + i;
            } // if
        } // for

        // The update SQL is built once; the set clause comes from the shared
        // CachedUpdateSetClause, and the WHERE clause comes from the key join plus any update
        // match conditions.
        if (string.IsNullOrEmpty(CachedUpdateSql)) {
            var hasCallbackInsertSelectOutput = bulkOperation.UseAudit || bulkOperation.context.OutputMappings.Count > 0;
            var operationString = (hasCallbackInsertSelectOutput ? UpdateReturningSqlTemplate : UpdateSqlTemplate);

            operationString = operationString.Replace("@(Model.PrimaryKeyStagingJoin)", BuildPrimaryKeyJoin(operationContext))
                .Replace("@(Model.UpdateSetNameAndParameter)", BuildUpdateSetClause(operationContext))
                .Replace("@(Model.OracleUpdateTableHint)", bulkOperation.OracleUpdateTableHint);
            if (hasCallbackInsertSelectOutput) {
                operationString = operationString.Replace("@(Model.ReturningName)", BuildReturningClause(operationContext, false))
                    .Replace("@(Model.ArrayBindingInitialize)", BuildArrayBindingInitialize(operationContext));
            }

            CachedUpdateSql = operationString;

        } // if

        BindParameters(operationContext, command, bulkOperation.context.MergeUpdateMappings);
        BindParameters(operationContext, command, bulkOperation.context.MatchTargetMappings);
        AddCommandParameters(operationContext, command, false);
        command.CommandText = CachedUpdateSql.Replace("@(Model.DestinationTableName)", bulkOperation.context.DestinationTableName);
    } // PrepareUpdateCommand

    /// <summary>
    /// Reads rows StartIndex through EndIndex inclusive from BatchRecords, collecting each column
    /// into its own list, and assigns each list as an object array to the parameter created earlier
    /// under the same name.
    /// </summary>
    public void BindArrayParameters(OperationContext operationContext, DbCommand command, List<ColumnMapping2> filteredMappings) {
        // ZZZ_INDEX is left out because no input parameter is created for it, and a lookup by its
        // name would fail.
        filteredMappings = filteredMappings.Where(columnMapping => columnMapping.StagingName != "ZZZ_INDEX").ToList();

        var values = new Dictionary<ColumnMapping2, List<object>>();
        foreach (var columnMapping in filteredMappings) {
            values.Add(columnMapping, new List<object>());
        } // foreach

        var rowCount = 0;
        // Both bounds are included, so StartIndex 10 and EndIndex 14 read five rows and set
        // ArrayBindCount to 5; BatchRecords must be positioned just before StartIndex, since each
        // pass advances it once.
        for (var rowIndex = operationContext.StartIndex; rowIndex <= operationContext.EndIndex; rowIndex++) {
            operationContext.BatchRecords.MoveNext();
            foreach (var columnMapping in filteredMappings) {
                var value = operationContext.BatchRecords.GetValue(columnMapping.Accessor);
                // DBNull values are stored as plain null inside the array.
                if (value == DBNull.Value) {
                    values[columnMapping].Add(null);
                } else {
                    values[columnMapping].Add(value);
                }
            } // foreach
            rowCount++;
        } // for

        foreach (var columnMapping in filteredMappings) {
            var name = ParameterPrefix + columnMapping.StagingName;
            // The indexer lookup requires that a Prepare method has already added this parameter;
            // the array length becomes the row count for every bound column.
            command.Parameters[name].Value = values[columnMapping].ToArray();
        } // foreach

        operationContext.BulkOperation.context.ArrayBindCount = rowCount;
    } // BindArrayParameters

    /// <summary>
    /// Sizes each output parameter for array binding using ArrayBindCount, so it must run after
    /// BindArrayParameters for the same batch.
    /// </summary>
    public void BindArrayOutputParameter(OperationContext operationContext, DbCommand command, bool isUpdatedParam = false) {
        var context = operationContext.BulkOperation.context;

        for (var index = 0; index < context.OutputMappings.Count; index++) {
            var name = ParameterPrefix + OutputParameterPrefix + index;
            var parameter = command.Parameters[name];
            // ArrayBindSize is found by reflection; when the parameter type lacks it, only
            // Direction and Value are set.
            var arrayBindSize = parameter.GetType().GetPropertyCore("ArrayBindSize");

            if (arrayBindSize != null) {
                parameter.Size = context.ArrayBindCount;
                var outputIndex = index;
                // Every row gets the column's declared size, e.g. 3 rows of a size 50 column give
                // [50, 50, 50].
                var sizes = Enumerable.Range(0, context.ArrayBindCount).Select(x => context.OutputMappings[outputIndex].DestinationColumn.Size).ToArray();
                arrayBindSize.SetValue(parameter, sizes, null);
            } // if

            // A DBNull per row gives the output array the batch length, and InputOutput direction
            // makes the provider accept that array as the value.
            var outputValues = new object[context.ArrayBindCount];
            for (var i = 0; i < context.ArrayBindCount; i++) {
                outputValues[i] = DBNull.Value;
            } // for

            parameter.Direction = ParameterDirection.InputOutput;
            command.Parameters[name].Value = outputValues;
        } // for

        if (isUpdatedParam) {
            var name = ParameterPrefix + IsUpdatedColumnName;
            var parameter = command.Parameters[name];
            parameter.Direction = ParameterDirection.InputOutput;

            var updatedValues = new object[context.ArrayBindCount];
            for (var i = 0; i < updatedValues.Length; i++) {
                updatedValues[i] = DBNull.Value;
            } // for

            parameter.Value = updatedValues;
        } // if
    } // BindArrayOutputParameter

    public void BindDeleteValues(OperationContext operationContext, DbCommand command) {
        BindArrayParameters(operationContext, command, operationContext.BulkOperation.context.MatchTargetMappings);
    } // BindDeleteValues

    public void BindInsertValues(OperationContext operationContext, DbCommand command) {
        var bulkOperation = operationContext.BulkOperation;
        BindArrayParameters(operationContext, command, bulkOperation.InsertIfNotExists ? bulkOperation.context.ColumnMappings : bulkOperation.context.InsertTargetMappings);
        BindArrayOutputParameter(operationContext, command, false);
    } // BindInsertValues

    /// <summary>
    /// Union drops mappings that appear in both lists, so a column that is both updated and matched
    /// gets one value array; the is-updated flag is prepared here, while BindSynchronizeParameters
    /// leaves it out.
    /// </summary>
    public void BindMergeParameters(OperationContext operationContext, DbCommand command) {
        var mappings = operationContext.BulkOperation.context.MergeUpdateMappings.Union(operationContext.BulkOperation.context.MatchTargetMappings).ToList();
        BindArrayParameters(operationContext, command, mappings);
        BindArrayOutputParameter(operationContext, command, true);
    } // BindMergeParameters

    public void BindSynchronizeParameters(OperationContext operationContext, DbCommand command) {
        var mappings = operationContext.BulkOperation.context.MergeUpdateMappings.Union(operationContext.BulkOperation.context.MatchTargetMappings).ToList();
        BindArrayParameters(operationContext, command, mappings);
        BindArrayOutputParameter(operationContext, command, false);
    } // BindSynchronizeParameters

    /// <summary>
    /// Produces "A, B INTO :ZZZOUTPUT_0, :ZZZOUTPUT_1" from the output mappings, and with
    /// isUpdatedParam appends the constant 1 and :ZZZ_IS_UPDATED, e.g. one output column gives "A,
    /// 1 INTO :ZZZOUTPUT_0, :ZZZ_IS_UPDATED".
    /// </summary>
    public string BuildReturningClause(OperationContext operationContext, bool isUpdatedParam = false) {
        var bulkOperation = operationContext.BulkOperation;
        var mappingColumns = bulkOperation.context.OutputMappings;
        // With no output columns, UseAudit is rejected only when no update flag is being returned,
        // because otherwise the clause would be an empty " INTO " list.
        if (mappingColumns.Count == 0) {
            if (bulkOperation.UseAudit && !isUpdatedParam) {
                throw new Exception("Oops! The UseAudit feature is not supported for Oracle yet.");
            } // if
        }

        var params1 = (from columnMapping in mappingColumns select columnMapping.DestinationName).ToList();
        var params2 = mappingColumns.Select((columnMapping, i) => ReturnParameterName(columnMapping, i)).ToList();

        if (isUpdatedParam) {
            params1.Add("1");
            params2.Add(":" + IsUpdatedColumnName);
        } // if

        var returning = string.Join(", ", params1) + " INTO " + string.Join(", ", params2);
        return returning;
    } // BuildReturningClause

    /// <summary>
    /// Joins, one per line, the per-column initializers from ArrayBindingInitializer for every
    /// output mapping.
    /// </summary>
    public string BuildArrayBindingInitialize(OperationContext operationContext) {
        var mappingColumns = operationContext.BulkOperation.context.OutputMappings;
        var params1 = mappingColumns.Select((columnMapping, i) => ArrayBindingInitializer(columnMapping, i)).ToList();
        var arrayInit = string.Join(Environment.NewLine, params1);

        return arrayInit;
    } // BuildArrayBindingInitialize

    /// <summary>
    /// For an Insert action with InsertIfNotExists, all column mappings except ZZZ_INDEX are used,
    /// and in every other case only the insert targets are; ShouldIncludeInsertColumn then removes
    /// ignored columns.
    /// </summary>
    public string BuildInsertColumnNames(OperationContext operationContext) {
        var bulkOperation = operationContext.BulkOperation;
        IEnumerable<ColumnMapping2> mappings = (bulkOperation.ActionType != BulkOperationActionType.Insert || !bulkOperation.InsertIfNotExists)
                       ? bulkOperation.context.InsertTargetMappings
                       : bulkOperation.context.ColumnMappings.Where(x => x.DestinationName != "ZZZ_INDEX");

        var param1 = (from columnMapping in mappings where ShouldIncludeInsertColumn(operationContext, columnMapping) select columnMapping.DestinationName).ToList();

        var returning = string.Join(", ", param1);

        return returning;
    } // BuildInsertColumnNames

    /// <summary>
    /// Produces the VALUES list in the same order as BuildInsertColumnNames: ":P_n" for plain
    /// columns and the resolved formula text for columns with an InsertFormula.
    /// </summary>
    public string BuildParameterNames(OperationContext operationContext) {
        var bulkOperation = operationContext.BulkOperation;
        IEnumerable<ColumnMapping2> mappings = (bulkOperation.ActionType != BulkOperationActionType.Insert || !bulkOperation.InsertIfNotExists)
                       ? bulkOperation.context.InsertTargetMappings
                       : bulkOperation.context.ColumnMappings.Where(x => x.DestinationName != "ZZZ_INDEX");

        var insertMappings = (from columnMapping in mappings where ShouldIncludeInsertColumn(operationContext, columnMapping) select columnMapping).ToList();
        var formulaList = insertMappings.Where(x => x.ColumnMapping != null && !string.IsNullOrEmpty(x.ColumnMapping.InsertFormula));

        // Staging references inside a formula are rewritten to bind parameters, e.g.
        // "StagingTable.Price * 2" with Price staged as P_3 becomes ":P_3 * 2"; the result is
        // stored on the shared ColumnMapping as ResolvedFormulaInsert.
        foreach (var columnMapping in formulaList) {
            var formula = columnMapping.ColumnMapping;
            formula.ResolvedFormulaInsert = formula.InsertFormula;
            foreach (var columnMapping1 in insertMappings) {
                formula.ResolvedFormulaInsert = formula.ResolvedFormulaInsert.Replace("StagingTable." + columnMapping1.DestinationName, ":" + columnMapping1.StagingName);
                formula.ResolvedFormulaInsert = formula.ResolvedFormulaInsert.Replace("\"StagingTable.\"" + columnMapping1.DestinationName, ":" + columnMapping1.StagingName);
                formula.ResolvedFormulaInsert = formula.ResolvedFormulaInsert.Replace("\"StagingTable.\"" + columnMapping1.DestinationName, ":" + columnMapping1.StagingName);
                formula.ResolvedFormulaInsert = formula.ResolvedFormulaInsert.Replace("StagingTable." + columnMapping1.DestinationName, ":" + columnMapping1.StagingName);
            } // foreach
            // Any remaining double quotes become single quotes, so quoted values in a formula
            // reach the SQL as Oracle string literals.
            formula.ResolvedFormulaInsert = formula.ResolvedFormulaInsert.Replace("\"", "'");
        } // foreach

        var returning = string.Join(", ", from columnMapping in insertMappings select columnMapping.ColumnMapping == null || string.IsNullOrEmpty(columnMapping.ColumnMapping.InsertFormula) ? ":" + columnMapping.StagingName : columnMapping.ColumnMapping.ResolvedFormulaInsert);
        return returning;
    } // BuildParameterNames

    public string BuildPrimaryKeyJoin(OperationContext operationContext) {
        return BuildPrimaryKeyJoinWithAlias(operationContext, "");
    } // BuildPrimaryKeyJoin

    /// <summary>
    /// Builds the WHERE condition that matches destination rows to the bound key parameters, then
    /// adds action-specific conditions for Update and Delete.
    /// </summary>
    public string BuildPrimaryKeyJoinWithAlias(OperationContext operationContext, string stagingTableAlias) {
        var bulkOperation = operationContext.BulkOperation;
        var context = bulkOperation.context;
        string primaryKeyJoinString;

        // The Insert branch produces table.column comparisons against the staging alias instead of
        // bind parameters.
        if (bulkOperation.ActionType == BulkOperationActionType.Insert) {
            if (!bulkOperation.DisablePrimaryKeyNullCheck && context.MatchTargetMappings.Count > 1) {
                primaryKeyJoinString = string.Join(" AND ", from columnMapping in context.MatchTargetMappings select BuildPrimaryKeyNullSafeClause(operationContext, stagingTableAlias, columnMapping));
            } else {
                primaryKeyJoinString = string.Join(" AND ", from columnMapping in context.MatchTargetMappings select BuildPrimaryKeyEqualsClause(operationContext, stagingTableAlias, columnMapping));
            } // if
        } else if (!bulkOperation.DisablePrimaryKeyNullCheck && context.MatchTargetMappings.Count > 1) {
            primaryKeyJoinString = string.Join(" AND ", from columnMapping in context.MatchTargetMappings select BuildPrimaryKeyMatch(columnMapping));
        } else {
            primaryKeyJoinString = string.Join(" AND ", from columnMapping in context.MatchTargetMappings select columnMapping.DestinationName + " = :" + columnMapping.StagingName);
        } // if

        if (bulkOperation.ActionType == BulkOperationActionType.Update) {
            if (context.UpdateMatchTargetMappings.Count > 0) {
                // Each UpdateMatchTargetMappings column must be equal to its parameter, with two
                // nulls also counting as equal.
                primaryKeyJoinString = primaryKeyJoinString + " AND " + string.Join(" AND ", from columnMapping in context.UpdateMatchTargetMappings select string.Format("(({0} IS NULL AND :{1} IS NULL) OR {0} = :{1})", columnMapping.DestinationName, columnMapping.StagingName));
            } // if

            if (context.UpdateMatchTargetMappingsOr.Count > 0) {
                // The OR group keeps only rows where at least one listed column differs from its
                // parameter, with null against non-null counting as a difference, so unchanged
                // rows are not updated.
                primaryKeyJoinString = primaryKeyJoinString + " AND (" + string.Join(" OR ", from columnMapping in context.UpdateMatchTargetMappingsOr select string.Format("(({0} IS NULL AND :{1} IS NOT NULL) OR ({0} IS NOT NULL AND :{1} IS NULL) OR {0} <> :{1})", columnMapping.DestinationName, columnMapping.StagingName)) + ")";
            }
        } else if (bulkOperation.ActionType == BulkOperationActionType.Delete) {
            if (context.DeleteMatchTargetMappings.Count > 0) {
                primaryKeyJoinString = primaryKeyJoinString + " AND " + string.Join(" AND ", from columnMapping in context.DeleteMatchTargetMappings select string.Format("(({0} IS NULL AND :{1} IS NULL) OR {0} = :{1})", columnMapping.DestinationName, columnMapping.StagingName));
            } // if

            if (context.DeleteMatchTargetMappingsOr.Count > 0) {
                primaryKeyJoinString = primaryKeyJoinString + " AND (" + string.Join(" OR ", from columnMapping in context.DeleteMatchTargetMappingsOr select string.Format("(({0} IS NULL AND :{1} IS NOT NULL) OR ({0} IS NOT NULL AND :{1} IS NULL) OR {0} <> :{1})", columnMapping.DestinationName, columnMapping.StagingName)) + ")";
            } // if

            // Staging references in the extra delete formula become bind parameters and
            // DestinationTable prefixes are stripped, because the DELETE names the destination
            // table only once, without an alias.
            if (!string.IsNullOrEmpty(bulkOperation.DeleteMatchedAndFormula)) {
                var formula = bulkOperation.DeleteMatchedAndFormula;

                foreach (var stagingMapping in context.ColumnMappings) {
                    formula = formula.Replace("\"StagingTable.\"" + stagingMapping.DestinationName, ":" + stagingMapping.StagingName);
                    formula = formula.Replace("StagingTable." + stagingMapping.DestinationName, ":" + stagingMapping.StagingName);
                } // foreach
                formula = formula.Replace("\"DestinationTable.\"", "");
                formula = formula.Replace("DestinationTable.", "");

                primaryKeyJoinString = primaryKeyJoinString + " AND (" + formula + ")";
            } // if
        } // if

        return primaryKeyJoinString;
    } // BuildPrimaryKeyJoinWithAlias

    /// <summary>
    /// Built on first call and cached; formulas resolve staging references to ":P_n" and strip
    /// DestinationTable prefixes down to bare column names, because the UPDATE names the table
    /// without an alias.
    /// </summary>
    public string BuildUpdateSetClause(OperationContext operationContext) {
        if (string.IsNullOrEmpty(CachedUpdateSetClause)) {
            var updateSetMappings = (from columnMapping in operationContext.BulkOperation.context.MergeUpdateMappings where ShouldIncludeUpdateColumn(operationContext, columnMapping) select columnMapping).ToList();

            foreach (var columnMapping in updateSetMappings.Where(x => x.ColumnMapping != null && !string.IsNullOrEmpty(x.ColumnMapping.UpdateFormula))) {
                var formula = columnMapping.ColumnMapping;
                formula.ResolvedFormulaUpdate = formula.UpdateFormula;
                foreach (var columnMapping1 in updateSetMappings) {
                    formula.ResolvedFormulaUpdate = formula.ResolvedFormulaUpdate.Replace("StagingTable." + columnMapping1.DestinationName, ":" + columnMapping1.StagingName);
                    formula.ResolvedFormulaUpdate = formula.ResolvedFormulaUpdate.Replace("\"StagingTable.\"" + columnMapping1.DestinationName, ":" + columnMapping1.StagingName);
                    formula.ResolvedFormulaUpdate = formula.ResolvedFormulaUpdate.Replace("\"StagingTable.\"" + columnMapping1.DestinationName, ":" + columnMapping1.StagingName);
                    formula.ResolvedFormulaUpdate = formula.ResolvedFormulaUpdate.Replace("StagingTable." + columnMapping1.DestinationName, ":" + columnMapping1.StagingName);
                    formula.ResolvedFormulaUpdate = formula.ResolvedFormulaUpdate.Replace("DestinationTable." + columnMapping1.DestinationName, columnMapping1.DestinationName);
                    formula.ResolvedFormulaUpdate = formula.ResolvedFormulaUpdate.Replace("\"DestinationTable.\"" + columnMapping1.DestinationName, columnMapping1.DestinationName);
                    formula.ResolvedFormulaUpdate = formula.ResolvedFormulaUpdate.Replace("\"DestinationTable.\"" + columnMapping1.DestinationName, columnMapping1.DestinationName);
                    formula.ResolvedFormulaUpdate = formula.ResolvedFormulaUpdate.Replace("DestinationTable." + columnMapping1.DestinationName, columnMapping1.DestinationName);
                } // foreach
            } // foreach

            CachedUpdateSetClause = string.Join(", ", from columnMapping in updateSetMappings select BuildUpdateAssignment(operationContext, columnMapping));
        } // if
        return CachedUpdateSetClause;
    } // BuildUpdateSetClause

    /// <summary>
    /// Excludes columns flagged to be ignored for the current action, either on the mapping or on
    /// its ColumnMapping; Synchronize checks both flags directly, and actions with no rule include
    /// every column.
    /// </summary>
    private static bool ShouldIncludeInsertColumn(OperationContext operationContext, ColumnMapping2 columnMapping) {
        var actionType = operationContext.BulkOperation.ActionType;
        var formula = columnMapping.ColumnMapping;

        if (actionType == BulkOperationActionType.Insert) {
            if (columnMapping.IgnoreOnInsert || (formula != null && formula.IgnoreOnInsert)) {
                return false;
            } // if
        } // if

        if (actionType == BulkOperationActionType.Merge) {
            if (columnMapping.IgnoreOnMergeInsert || (formula != null && formula.IgnoreOnMergeInsert)) {
                return false;
            } // if
        } // if

        if (actionType == BulkOperationActionType.Synchronize) {
            return !columnMapping.IgnoreOnSynchronizeInsert && (formula == null || !formula.IgnoreOnSynchronizeInsert);
        } // if

        return true;
    } // ShouldIncludeInsertColumn

    private static bool ShouldIncludeUpdateColumn(OperationContext operationContext, ColumnMapping2 columnMapping) {
        var actionType = operationContext.BulkOperation.ActionType;
        var formula = columnMapping.ColumnMapping;

        if (actionType == BulkOperationActionType.Update) {
            if (columnMapping.IgnoreOnUpdate || (formula != null && formula.IgnoreOnUpdate)) {
                return false;
            } // if
        } // if

        if (actionType == BulkOperationActionType.Merge) {
            if (columnMapping.IgnoreOnMergeUpdate || (formula != null && formula.IgnoreOnMergeUpdate)) {
                return false;
            } // if
        } // if

        if (actionType == BulkOperationActionType.Synchronize) {
            return !columnMapping.IgnoreOnSynchronizeUpdate && (formula == null || !formula.IgnoreOnSynchronizeUpdate);
        } // if

        return true;
    } // ShouldIncludeUpdateColumn

    /// <summary>
    /// Precedence is: update formula first, then COALESCE(parameter, column), which keeps the
    /// existing value when the incoming one is null, then COALESCE(column, parameter), which fills
    /// only a null existing value, and plain assignment otherwise.
    /// </summary>
    private static string BuildUpdateAssignment(OperationContext operationContext, ColumnMapping2 columnMapping) {
        var bulkOperation = operationContext.BulkOperation;
        var actionType = bulkOperation.ActionType;
        var formula = columnMapping.ColumnMapping;
        var name = columnMapping.DestinationName;
        var parameterName = columnMapping.StagingName;

        if (formula != null && !string.IsNullOrEmpty(formula.UpdateFormula)) {
            return name + " = " + formula.ResolvedFormulaUpdate;
        } // if

        if ((formula != null && formula.FormulaType == ColumnMappingFormulaType.UpdateIfNotNull)
            || (actionType == BulkOperationActionType.Update && bulkOperation.OnUpdateUseCoalesce)
            || (actionType == BulkOperationActionType.Merge && bulkOperation.OnMergeUpdateUseCoalesce)
            || (actionType == BulkOperationActionType.Synchronize && bulkOperation.OnSynchronizeUpdateUseCoalesce)
            || (actionType == BulkOperationActionType.Update && columnMapping.UseCoalesceOnUpdate)
            || (actionType == BulkOperationActionType.Merge && columnMapping.UseCoalesceOnMergeUpdate)
            || (actionType == BulkOperationActionType.Synchronize && columnMapping.UseCoalesceOnSynchronizeUpdate)) {
            return $"{name} = COALESCE(:{parameterName}, {name})";
        } // if

        if ((actionType == BulkOperationActionType.Update && bulkOperation.OnUpdateUseCoalesceDestination)
            || (actionType == BulkOperationActionType.Merge && bulkOperation.OnMergeUpdateUseCoalesceDestination)
            || (actionType == BulkOperationActionType.Synchronize && bulkOperation.OnSynchronizeUpdateUseCoalesceDestination)
            || (actionType == BulkOperationActionType.Update && columnMapping.UseCoalesceDestinationOnUpdate)
            || (actionType == BulkOperationActionType.Merge && columnMapping.UseCoalesceDestinationOnMergeUpdate)
            || (actionType == BulkOperationActionType.Synchronize && columnMapping.UseCoalesceDestinationOnSynchronizeUpdate)) {
            return $"{name} = COALESCE({name}, :{parameterName})";
        } // if

        return name + " = :" + parameterName;
    } // BuildUpdateAssignment

    /// <summary>
    /// A nullable key column adds an IS NULL pair so that two nulls compare equal, while a
    /// non-nullable one uses plain equality.
    /// </summary>
    private static string BuildPrimaryKeyNullSafeClause(OperationContext operationContext, string stagingTableAlias, ColumnMapping2 columnMapping) {
        var tableName = operationContext.BulkOperation.context.DestinationTableName;
        var name = columnMapping.DestinationName;

        if (columnMapping.DestinationColumn != null && columnMapping.DestinationColumn.IsNullable) {
            return $"({tableName}.{name} = {stagingTableAlias}.{name} OR ({tableName}.{name}  IS NULL AND {stagingTableAlias}.{name} IS NULL))";
        } // if

        return $"{tableName}.{name} = {stagingTableAlias}.{name}";
    } // BuildPrimaryKeyNullSafeClause

    private static string BuildPrimaryKeyEqualsClause(OperationContext operationContext, string stagingTableAlias, ColumnMapping2 columnMapping) {
        var tableName = operationContext.BulkOperation.context.DestinationTableName;
        var name = columnMapping.DestinationName;

        return $"{tableName}.{name} = {stagingTableAlias}.{name}";
    } // BuildPrimaryKeyEqualsClause

    /// <summary>
    /// Same null-safe rule as BuildPrimaryKeyNullSafeClause, but it compares against the
    /// ":StagingName" bind parameter instead of a staging alias column.
    /// </summary>
    private static string BuildPrimaryKeyMatch(ColumnMapping2 columnMapping) {
        if (columnMapping.DestinationColumn != null && columnMapping.DestinationColumn.IsNullable) {
            return "(" + columnMapping.DestinationName + " = :" + columnMapping.StagingName + " OR (" + columnMapping.DestinationName + " IS NULL AND :" + columnMapping.StagingName + " IS NULL))";
        } // if

        return columnMapping.DestinationName + " = :" + columnMapping.StagingName;
    } // BuildPrimaryKeyMatch

    private string ReturnParameterName(ColumnMapping2 c, int i) {
        return ":" + OutputParameterPrefix + i;
    } // ReturnParameterName

    /// <summary>
    /// Only output columns with provider type code 107 get an initializer that sets them to 0; all
    /// other columns return an empty string.
    /// </summary>
    private string ArrayBindingInitializer(ColumnMapping2 c, int i) {
        if (Convert.ToInt32(c.DestinationColumn.DbType) == 107) {
            return ":" + OutputParameterPrefix + i + " := 0;";
        } // if

        return "";
    } // ArrayBindingInitializer
} // OracleBulkSqlBuilder
