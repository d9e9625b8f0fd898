/*
 * Builds and fills array-bound Oracle commands for bulk delete, insert and update. Each
 * Build*Command method renames the column mappings to P_0, P_1, ..., fills a SQL template once and
 * keeps it in a Cached*Sql field, binds one named parameter per column plus the output parameters,
 * then sets the command text with the destination table name. The Set*Parameters methods then read
 * rows from the context's BatchIterator into one object array per parameter, store the row count
 * in ArrayBindCount and size the output arrays from it, so a command must be built before its
 * values are set. The Build* string helpers produce the column lists, value lists, key conditions,
 * SET clause and RETURNING clause that go into the templates. The only state kept between calls is
 * the cached script text, so later calls on one instance reuse the text made for the first call's
 * mappings and options.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using GarbeNia;
using GarbeNia.Internal;

// ReSharper disable InconsistentNaming

internal class OracleBulkCommandBuilder
{
    #region Scripts

    /// <summary>
    /// Each template is filled by plain string Replace on its @(Model.…) tokens;
    /// @(Model.DestinationTableName) is left in the cached text and replaced on every build call,
    /// so one cached script can serve whatever table name the context holds at that moment.
    /// </summary>
    internal const string DeleteSql = "DELETE @(Model.OracleDeleteTableHint) FROM @(Model.DestinationTableName) WHERE @(Model.PrimaryKeyStagingJoin)";

    internal const string InsertSql = "INSERT @(Model.OracleInsertTableHint) INTO @(Model.DestinationTableName) (@(Model.InsertColumnNames)) VALUES(@(Model.ParameterNames))";

    internal const string InsertReturningSql = "INSERT @(Model.OracleInsertTableHint) INTO @(Model.DestinationTableName) (@(Model.InsertColumnNames)) VALUES(@(Model.ParameterNames)) RETURNING @(Model.ReturningName)";

    /// <summary>
    /// Used when there are no insert columns, giving text such as "INSERT hint INTO T (ID) VALUES
    /// (default)" with the identity column, or else the table's first column, as FirstColumn.
    /// </summary>
    internal const string InsertDefaultSql = "INSERT @(Model.OracleInsertTableHint) INTO @(Model.DestinationTableName) (@(Model.FirstColumn)) VALUES (default)";

    internal const string InsertDefaultReturningSql = "INSERT @(Model.OracleInsertTableHint) INTO @(Model.DestinationTableName) (@(Model.FirstColumn)) VALUES (default) RETURNING @(Model.ReturningName)";

    internal const string UpdateSql = "UPDATE @(Model.OracleUpdateTableHint) @(Model.DestinationTableName) SET @(Model.UpdateSetNameAndParameter) WHERE @(Model.PrimaryKeyStagingJoin)";

    internal const string UpdateReturningSql = "UPDATE @(Model.OracleUpdateTableHint) @(Model.DestinationTableName) SET @(Model.UpdateSetNameAndParameter) WHERE @(Model.PrimaryKeyStagingJoin) RETURNING @(Model.ReturningName)";

    internal const string UpdateWithInsertSql = "UPDATE @(Model.OracleUpdateTableHint) @(Model.DestinationTableName) SET @(Model.UpdateSetNameAndParameter) WHERE @(Model.PrimaryKeyStagingJoin) RETURNING @(Model.ReturningName)\r\n--INSERT @(Model.OracleInsertTableHint) INTO @(Model.DestinationTableName) (@(Model.InsertColumnNames)) VALUES(@(Model.ParameterNames))";

    internal const string UpdateReturningWithInsertReturningSql = "UPDATE @(Model.OracleUpdateTableHint) @(Model.DestinationTableName) SET @(Model.UpdateSetNameAndParameter) WHERE @(Model.PrimaryKeyStagingJoin) RETURNING @(Model.ReturningName)\r\n--INSERT @(Model.OracleInsertTableHint) INTO @(Model.DestinationTableName) (@(Model.InsertColumnNames)) VALUES(@(Model.ParameterNames)) RETURNING @(Model.ReturningName)";

    #endregion

    /// <summary>
    /// Receives each new parameter and a destination DbType value (or IsUpdatedDbType); the
    /// constructor sets it to ProviderParameterBinders.SetOracleDbType, and a caller can swap it
    /// before building commands.
    /// </summary>
    public Action<DbParameter, object> ParameterValueSetter;

    /// <summary>
    /// BuildDeleteCommand, BuildInsertCommand, BuildUpdateCommand and BuildUpdateOnlyCommand each
    /// fill their field on the first call and reuse it afterwards, and BuildUpdateSetClause does
    /// the same with CachedUpdateSetSql; an empty or null value means the script is built again.
    /// </summary>
    public string CachedDeleteSql;
    public string CachedInsertSql;
    public string CachedUpdateSql;
    public string CachedUpdateOnlySql;
    public string CachedMergeSql;
    public string CachedSynchronizeSql;
    public string CachedSelectSql;
    public string CachedUpdateSetSql;

    /// <summary>
    /// Prefixed to every parameter name this class creates and looks up; the SQL text built below
    /// writes ":" directly, so the two match only while this stays ":".
    /// </summary>
    public string ParameterPrefix2 = ":";

    /// <summary>
    /// Handed unchanged to ParameterValueSetter as the type of the ZZZ_IS_UPDATED output parameter.
    /// </summary>
    public int IsUpdatedDbType = 112;

    // Name of the Output Parameter Returning Values
    public string OutputParameterPrefix = "ZZZOUTPUT_";

    // Name of the Output Parameter
    public string IsUpdatedColumnName = "ZZZ_IS_UPDATED";

    #region Constructors

    public OracleBulkCommandBuilder()
    {
        ParameterValueSetter = ProviderParameterBinders.SetOracleDbType;
    }

    #endregion

    #region Get Scripts

    /// <summary>
    /// Adds one input parameter per column to the command, named ParameterPrefix2 plus the
    /// mapping's ParameterName, so the names must already be the P_n names set by the build
    /// methods.
    /// </summary>
    public void BindParameters(BulkOperationContext context, DbCommand command, List<ColumnMapping2> columns)
    {
        var operation = context.BulkOperation;

        // For the three provider types listed, the command is replaced by what
        // DbCommandUnwrapper.UnwrapCommand returns; the reassignment is local, so the binding flag
        // and the new parameters all go on the returned object, not on the caller's reference.
        if ((operation.Provider == ProviderType.HibernatingRhinosAppenderOracle) ||
            (operation.Provider == ProviderType.HibernatingRhinosAppenderOracleManaged) ||
            (operation.Provider == ProviderType.HibernatingRhinosAppenderOracleDevArt))
        {
            // This interface is specific for these assemblies
            command = DbCommandUnwrapper.UnwrapCommand(command);
        }

        // Binding by name lets the parameter collection be in a different order from the
        // placeholders in the SQL, as in the update builders that add update columns, then keys,
        // then outputs; a custom provider's own setter is used in place of reflection.
        if (operation.CustomProvider != null && operation.CustomProvider.SetBindByName != null)
        {
            operation.CustomProvider.SetBindByName(command, true);
        }
        else
        {
            // Reflection looks for a property named BindByName first and falls back to
            // PassParametersByName.
            var prop = CoreExtensions.GetPropertyCore(command.GetType(), "BindByName") ?? CoreExtensions.GetPropertyCore(command.GetType(), "PassParametersByName");
            prop.SetValue(command, true, null);
        }

        foreach (var mc in columns)
        {
            // The ZZZ_INDEX column is skipped; every other column in the list gets its parameter.
            if (mc.ParameterName == "ZZZ_INDEX")
            {
                continue;
            }

            var parameterName = mc.ParameterName;
            var param = command.CreateParameter();

            // Example: ParameterName "P_3" gives ":P_3", the same text the templates and helpers
            // write into the SQL.
            param.ParameterName = ParameterPrefix2 + parameterName;
            param.Size = mc.DestinationColumn.Size;
            ParameterValueSetter(param, mc.DestinationColumn.DbType);

            command.Parameters.Add(param);
        }
    }

    /// <summary>
    /// Adds the output parameters that the RETURNING ... INTO clause writes to; their names must
    /// match those from BuildReturningClause and SetArrayOutputValues, so all three walk
    /// OutputMappings in the same order.
    /// </summary>
    public void AddReturningParameters(BulkOperationContext context, DbCommand command, bool addIsUpdated = false)
    {
        // Outputs
        var outputColumns = context.BulkOperation.Context.OutputMappings;
        for (var i = 0; i < outputColumns.Count; i++)
        {
            var column = outputColumns[i];
            // Index-based names, e.g. two output mappings give ":ZZZOUTPUT_0" and ":ZZZOUTPUT_1";
            // with no output mappings the loop adds nothing.
            var paramName = OutputParameterPrefix + i;
            var param = command.CreateParameter();
            param.ParameterName = ParameterPrefix2 + paramName;
            param.Size = column.DestinationColumn.Size;
            param.Direction = ParameterDirection.Output;
            ParameterValueSetter(param, column.DestinationColumn.DbType);
            command.Parameters.Add(param);
        }

        // Among the build methods, only BuildUpdateCommand passes true, matching its
        // BuildReturningClause(context, true), which appends ":ZZZ_IS_UPDATED".
        if (addIsUpdated)
        {
            // This is the last parameter since always exists
            var paramName = IsUpdatedColumnName;
            var param = command.CreateParameter();
            param.ParameterName = ParameterPrefix2 + paramName;
            param.Direction = ParameterDirection.Output;
            ParameterValueSetter(param, IsUpdatedDbType);
            command.Parameters.Add(param);
        }
    }

    /// <summary>
    /// Builds an array-bound DELETE whose WHERE clause matches each row by key parameters plus any
    /// delete conditions or formula.
    /// </summary>
    public void BuildDeleteCommand(BulkOperationContext context, DbCommand command)
    {
        var operation = context.BulkOperation;
        var mappings = operation.Context.Mappings;
        // Every mapping except ZZZ_INDEX is renamed to "P_" plus its position, e.g. [Id,
        // ZZZ_INDEX, Name] becomes P_0, ZZZ_INDEX, P_2; this runs before the cache check on every
        // call because the cached text, BindParameters and SetArrayParameterValues all use these
        // names.
        for (var i = 0; i < mappings.Count; i++)
        {
            if (mappings[i].ParameterName != "ZZZ_INDEX")
            {
                mappings[i].ParameterName = "P_" + i;
            }
        }

        if (string.IsNullOrEmpty(CachedDeleteSql))
        {
            var delete = DeleteSql;
            delete = delete.
                Replace("@(Model.PrimaryKeyStagingJoin)", BuildPrimaryKeyStagingJoin(context)).
                Replace("@(Model.OracleDeleteTableHint)", operation.OracleDeleteTableHintSql);
            CachedDeleteSql = delete;
        }

        // Only the key columns get input parameters here; the matching SetDeleteParameters fills
        // the same list.
        BindParameters(context, command, operation.Context.PrimaryKeyMappings);
        command.CommandText = CachedDeleteSql.Replace("@(Model.DestinationTableName)", operation.Context.DestinationTableName);
    }

    /// <summary>
    /// Builds an array-bound INSERT, with a RETURNING clause when auditing is on or output mappings
    /// exist.
    /// </summary>
    public void BuildInsertCommand(BulkOperationContext context, DbCommand command)
    {
        var mappings = context.BulkOperation.Context.Mappings;
        for (var i = 0; i < mappings.Count; i++)
        {
            if (mappings[i].ParameterName != "ZZZ_INDEX")
            {
                mappings[i].ParameterName = "P_" + i;
            }
        }

        if (string.IsNullOrEmpty(CachedInsertSql))
        {
            var operation = context.BulkOperation;
            var hasIdentityReturning = operation.UseAudit || operation.Context.OutputMappings.Count > 0;

            string insert;
            // With no insert columns, a single column is set to its default so the statement stays
            // valid; the identity column is preferred over the first table column.
            if (operation.Context.InsertColumns.Count > 0)
            {
                insert = hasIdentityReturning ? InsertReturningSql : InsertSql;
            }
            else
            {
                insert = hasIdentityReturning ? InsertDefaultReturningSql : InsertDefaultSql;
                var firstColumn = context.BulkOperation.Context.Table.IdentityColumn ?? context.BulkOperation.Context.Table.Columns[0];
                insert = insert.Replace("@(Model.FirstColumn)", firstColumn.EscapedName);
            }

            insert = insert.
                Replace("@(Model.InsertColumnNames)", BuildInsertColumnNames(context)).
                Replace("@(Model.ParameterNames)", BuildParameterNames(context)).
                Replace("@(Model.OracleInsertTableHint)", context.BulkOperation.OracleInsertTableHintSql);

            // When auditing is on with no output mappings, BuildReturningClause throws here, so
            // that combination fails when the script is first built.
            if (hasIdentityReturning)
            {
                insert = insert.Replace("@(Model.ReturningName)", BuildReturningClause(context, false));
            }

            CachedInsertSql = insert;
        }

        // With InsertIfNotExists every mapping is bound, otherwise only the insert columns;
        // SetInsertParameters makes the same choice, so the parameter arrays line up with these
        // parameters.
        BindParameters(context, command, context.BulkOperation.InsertIfNotExists
                                             ? context.BulkOperation.Context.Mappings
                                             : context.BulkOperation.Context.InsertColumns);
        // Output parameters are always added; with no output mappings this adds none.
        AddReturningParameters(context, command, false);
        command.CommandText = CachedInsertSql.Replace("@(Model.DestinationTableName)", context.BulkOperation.Context.DestinationTableName);
    }

    /// <summary>
    /// Builds an array-bound UPDATE matched on keys whose RETURNING clause always includes the
    /// IsUpdated flag, using the merge hints rather than the plain update hints.
    /// </summary>
    public void BuildUpdateCommand(BulkOperationContext context, DbCommand command)
    {
        var mappings = context.BulkOperation.Context.Mappings;
        for (var i = 0; i < mappings.Count; i++)
        {
            if (mappings[i].ParameterName != "ZZZ_INDEX")
            {
                mappings[i].ParameterName = "P_" + i;
            }
        }

        #region Script

        // ReSharper disable once InvertIf
        if (string.IsNullOrEmpty(CachedUpdateSql))
        {
            // Both templates chosen below contain a RETURNING clause, so @(Model.ReturningName) is
            // filled in either branch.
            var hasIdentityReturning = context.BulkOperation.UseAudit || context.BulkOperation.Context.OutputMappings.Count > 0;

            string update = hasIdentityReturning ?
                UpdateReturningWithInsertReturningSql :
                UpdateWithInsertSql;

            update = update.
                Replace("@(Model.PrimaryKeyStagingJoin)", BuildPrimaryKeyStagingJoin(context)).
                Replace("@(Model.UpdateSetNameAndParameter)", BuildUpdateSetClause(context)).
                Replace("@(Model.InsertColumnNames)", BuildInsertColumnNames(context)).
                Replace("@(Model.ParameterNames)", BuildParameterNames(context)).
                Replace("@(Model.OracleInsertTableHint)", context.BulkOperation.OracleMergeInsertTableHintSql).
                Replace("@(Model.OracleUpdateTableHint)", context.BulkOperation.OracleMergeUpdateTableHintSql);

            if (hasIdentityReturning)
            {
                // With includeIsUpdated true the clause ends with "1 INTO ... :ZZZ_IS_UPDATED",
                // e.g. one output ID gives "ID, 1 INTO :ZZZOUTPUT_0, :ZZZ_IS_UPDATED", so each row
                // the UPDATE changes returns 1 into the flag array.
                update = update.
                    Replace("@(Model.ReturningName)", BuildReturningClause(context, true)).
                    Replace("@(Model.ArrayBindingInitialize)", BuildArrayBindInitialize(context));
            }
            else
            {
                update = update.
                    Replace("@(Model.ReturningName)", BuildReturningClause(context, true));
            }
            CachedUpdateSql = update;
        }

        // Parameters go in as update columns, then keys, then outputs and the flag; by-name
        // binding makes this order irrelevant to the SQL.
        BindParameters(context, command, context.BulkOperation.Context.UpdateColumns);
        BindParameters(context, command, context.BulkOperation.Context.PrimaryKeyMappings);
        AddReturningParameters(context, command, true);
        command.CommandText = CachedUpdateSql.Replace("@(Model.DestinationTableName)", context.BulkOperation.Context.DestinationTableName);

        #endregion
    }

    /// <summary>
    /// Builds a plain array-bound UPDATE matched on keys, with RETURNING only when auditing is on
    /// or output mappings exist, and no IsUpdated flag.
    /// </summary>
    public void BuildUpdateOnlyCommand(BulkOperationContext context, DbCommand command)
    {
        var mappings = context.BulkOperation.Context.Mappings;
        for (var i = 0; i < mappings.Count; i++)
        {
            if (mappings[i].ParameterName != "ZZZ_INDEX")
            {
                mappings[i].ParameterName = "P_" + i;
            }
        }

        #region Script

        // ReSharper disable once InvertIf
        if (string.IsNullOrEmpty(CachedUpdateOnlySql))
        {
            var operation = context.BulkOperation;
            var hasIdentityReturning = operation.UseAudit || operation.Context.OutputMappings.Count > 0;

            string update = hasIdentityReturning ?
                UpdateReturningSql :
                UpdateSql;

            update = update.
                Replace("@(Model.PrimaryKeyStagingJoin)", BuildPrimaryKeyStagingJoin(context)).
                Replace("@(Model.UpdateSetNameAndParameter)", BuildUpdateSetClause(context)).
                Replace("@(Model.OracleUpdateTableHint)", context.BulkOperation.OracleUpdateTableHintSql);

            // Without RETURNING the chosen template has no @(Model.ReturningName) token, so
            // nothing needs replacing in that case.
            if (hasIdentityReturning)
            {
                update = update.
                    Replace("@(Model.ReturningName)", BuildReturningClause(context, false)).
                    Replace("@(Model.ArrayBindingInitialize)", BuildArrayBindInitialize(context));
            }

            CachedUpdateOnlySql = update;
        }

        BindParameters(context, command, context.BulkOperation.Context.UpdateColumns);
        BindParameters(context, command, context.BulkOperation.Context.PrimaryKeyMappings);
        AddReturningParameters(context, command, false);
        command.CommandText = CachedUpdateOnlySql.Replace("@(Model.DestinationTableName)", context.BulkOperation.Context.DestinationTableName);

        #endregion
    }

    #endregion

    #region Bind Values

    /// <summary>
    /// Reads the rows of the current batch into one object array per column and assigns each array
    /// as the value of the parameter of the same name, so the command must already hold these
    /// parameters.
    /// </summary>
    public void SetArrayParameterValues(BulkOperationContext context, DbCommand command, List<ColumnMapping2> columns)
    {
        columns = columns.Where(c => c.ParameterName != "ZZZ_INDEX").ToList();

        // The dictionary is keyed by mapping, and Dictionary.Add throws on a repeated key; the
        // merge and synchronize callers remove repeats with Union before calling.
        var dictionaryColumnsValues = new Dictionary<ColumnMapping2, List<object>>();
        foreach (var mc in columns)
        {
            dictionaryColumnsValues.Add(mc, new List<object>());
        }

        var total = 0;
        // Both bounds are inclusive, e.g. RowCount 0 and BatchOffset 99 read 100 rows and leave
        // total at 100; each pass advances BatchIterator by one row.
        for (var row = context.RowCount; row <= context.BatchOffset; row++)
        {
            context.BatchIterator.MoveNext();

            foreach (var mc in columns)
            {
                var value = context.BatchIterator.GetValue(mc.Accessor);
                // DBNull.Value is stored as a null element, so every array keeps exactly one entry
                // per row.
                if (value == DBNull.Value)
                {
                    dictionaryColumnsValues[mc].Add(null);
                    continue;
                }

                dictionaryColumnsValues[mc].Add(value);
            }

            total++;
        }

        foreach (var mc in columns)
        {
            var parameterName = ParameterPrefix2 + mc.ParameterName;
            command.Parameters[parameterName].Value = dictionaryColumnsValues[mc].ToArray();
        }

        // The row count is stored on the context; SetArrayOutputValues reads it, so it must run
        // after this method.
        context.BulkOperation.Context.ArrayBindCount = total;
    }

    /// <summary>
    /// Prepares the output arrays that the RETURNING clause fills, one element per bound row, using
    /// the ArrayBindCount set by SetArrayParameterValues.
    /// </summary>
    public void SetArrayOutputValues(BulkOperationContext context, DbCommand command, bool setIsUpdated = false)
    {
        var operationContext = context.BulkOperation.Context;
        for (var k = 0; k < operationContext.OutputMappings.Count; k++)
        {
            var paramName = ParameterPrefix2 + OutputParameterPrefix + k;
            var param = command.Parameters[paramName];
            // Only parameter types that expose ArrayBindSize get per-element sizes, found through
            // reflection.
            var prop = CoreExtensions.GetPropertyCore(param.GetType(), "ArrayBindSize");
            if (prop != null)
            {
                // Example: ArrayBindCount 3 and a column Size of 50 give Size 3 and ArrayBindSize
                // [50, 50, 50].
                param.Size = operationContext.ArrayBindCount;
                var index = k;
                var arraySize = Enumerable.Range(0, operationContext.ArrayBindCount).Select(i => operationContext.OutputMappings[index].DestinationColumn.Size).ToArray();
                prop.SetValue(param, arraySize, null);
            }

            // Every element starts as DBNull.Value, so rows that return nothing keep DBNull; the
            // direction becomes InputOutput because the array is also sent in.
            var arraizeColumnsIdentity = new object[operationContext.ArrayBindCount];
            for (var i = 0; i < arraizeColumnsIdentity.Length; i++)
            {
                arraizeColumnsIdentity[i] = DBNull.Value;
            }
            param.Direction = ParameterDirection.InputOutput;
            command.Parameters[paramName].Value = arraizeColumnsIdentity;
        }

        // Same array as for the outputs, without ArrayBindSize; after execution, rows the UPDATE
        // changed hold the returned 1 while the rest stay DBNull.
        if (setIsUpdated)
        {
            // Bind the IsModified parameter
            var paramName = ParameterPrefix2 + IsUpdatedColumnName;
            var param = command.Parameters[paramName];
            param.Direction = ParameterDirection.InputOutput;
            var arraizeColumns = new object[operationContext.ArrayBindCount];
            for (var i = 0; i < arraizeColumns.Length; i++)
            {
                arraizeColumns[i] = DBNull.Value;
            }
            param.Value = arraizeColumns;
        }
    }

    #endregion

    #region Get Parameters Values

    /// <summary>
    /// Fills only the key arrays, matching the parameters that BuildDeleteCommand binds.
    /// </summary>
    public void SetDeleteParameters(BulkOperationContext context, DbCommand command)
    {
        SetArrayParameterValues(context, command, context.BulkOperation.Context.PrimaryKeyMappings);
    }

    public void SetInsertParameters(BulkOperationContext context, DbCommand command)
    {
        SetArrayParameterValues(context, command, context.BulkOperation.InsertIfNotExists ? context.BulkOperation.Context.Mappings : context.BulkOperation.Context.InsertColumns);
        SetArrayOutputValues(context, command, false);
    }

    /// <summary>
    /// true here matches the ZZZ_IS_UPDATED parameter that, among the build methods, only
    /// BuildUpdateCommand adds.
    /// </summary>
    public void SetMergeParameters(BulkOperationContext context, DbCommand command)
    {
        // Union keeps one entry per mapping, so a key that is also an update column is read once.
        var columns = context.BulkOperation.Context.UpdateColumns.Union(context.BulkOperation.Context.PrimaryKeyMappings).ToList();
        SetArrayParameterValues(context, command, columns);
        SetArrayOutputValues(context, command, true);
    }

    /// <summary>
    /// Sets the same input arrays as SetMergeParameters but leaves out the IsUpdated array.
    /// </summary>
    public void SetSynchronizeParameters(BulkOperationContext context, DbCommand command)
    {
        var columns = context.BulkOperation.Context.UpdateColumns.Union(context.BulkOperation.Context.PrimaryKeyMappings).ToList();
        SetArrayParameterValues(context, command, columns);
        SetArrayOutputValues(context, command, false);
    }

    #endregion

    #region Script Parts

    /// <summary>
    /// Returns "names INTO parameters" for the RETURNING clause, pairing the i-th output column
    /// with ":ZZZOUTPUT_i", e.g. outputs ID and VERSION give "ID, VERSION INTO :ZZZOUTPUT_0,
    /// :ZZZOUTPUT_1".
    /// </summary>
    public string BuildReturningClause(BulkOperationContext context, bool includeIsUpdated = false)
    {
        var outputColumns = context.BulkOperation.Context.OutputMappings;
        // Without output columns or the IsUpdated flag the clause would be an empty " INTO ", so
        // auditing without outputs is refused here.
        if (outputColumns.Count == 0 && context.BulkOperation.UseAudit && !includeIsUpdated)
        {
            throw new Exception("Oops! The UseAudit feature is not supported for Oracle yet.");
        }

        var names = outputColumns.Select(c => c.DestinationEscapedName).ToList();
        var parameters = outputColumns.Select((c, index) => ":" + OutputParameterPrefix + index).ToList();

        if (includeIsUpdated)
        {
            // The constant 1 is returned into :ZZZ_IS_UPDATED and is always the last pair,
            // matching the parameter order from AddReturningParameters.
            names.Add("1");
            parameters.Add(":" + IsUpdatedColumnName);
        }

        return string.Join(", ", names) + " INTO " + string.Join(", ", parameters);
    }

    /// <summary>
    /// Makes one ":ZZZOUTPUT_k := 0;" line for each output whose DbType converts to 107 and an
    /// empty line for each other output, joined by newlines.
    /// </summary>
    public string BuildArrayBindInitialize(BulkOperationContext context)
    {
        var lines = context.BulkOperation.Context.OutputMappings
            .Select((c, index) => Convert.ToInt32(c.DestinationColumn.DbType) == 107 ? ":" + OutputParameterPrefix + index + " := 0;" : "")
            .ToList();
        return string.Join(Environment.NewLine, lines);
    }

    /// <summary>
    /// Lists the escaped destination names of the inserted columns; it must pick and filter columns
    /// exactly as BuildParameterNames does, so the i-th column name pairs with the i-th value.
    /// </summary>
    public string BuildInsertColumnNames(BulkOperationContext context)
    {
        var operation = context.BulkOperation;
        IEnumerable<ColumnMapping2> source;
        // Only an Insert with InsertIfNotExists takes every mapping except ZZZ_INDEX; every other
        // case takes the insert columns.
        if (operation.Action != BulkOperationActionType.Insert || !operation.InsertIfNotExists)
        {
            source = operation.Context.InsertColumns;
        }
        else
        {
            source = operation.Context.Mappings.Where(c => c.DestinationName != "ZZZ_INDEX");
        }

        return string.Join(", ", source.Where(c => IsInsertColumn(operation, c)).Select(c => c.DestinationEscapedName));
    }

    /// <summary>
    /// Lists the VALUES expressions, ":P_n" for a plain column or the resolved insert formula for a
    /// column that has one.
    /// </summary>
    public string BuildParameterNames(BulkOperationContext context)
    {
        var operation = context.BulkOperation;
        IEnumerable<ColumnMapping2> source;
        if (operation.Action != BulkOperationActionType.Insert || !operation.InsertIfNotExists)
        {
            source = operation.Context.InsertColumns;
        }
        else
        {
            source = operation.Context.Mappings.Where(c => c.DestinationName != "ZZZ_INDEX");
        }

        // The list is materialised because the formula loop below walks it once per formula
        // column.
        var columns = source.Where(c => IsInsertColumn(operation, c)).ToList();

        // Staging references in a formula become bind parameters, e.g. "UPPER(StagingTable.NAME)"
        // with NAME as P_2 becomes "UPPER(:P_2)"; only columns in this filtered list are replaced,
        // and the result is stored on the shared Mapping object.
        foreach (var mc in columns.Where(c => c.Mapping != null && !string.IsNullOrEmpty(c.Mapping.FormulaInsert)))
        {
            mc.Mapping.FormulaInsertResolved = mc.Mapping.FormulaInsert;
            foreach (var other in columns)
            {
                mc.Mapping.FormulaInsertResolved = mc.Mapping.FormulaInsertResolved
                    .Replace("StagingTable." + other.DestinationName, ":" + other.ParameterName)
                    .Replace("\"StagingTable.\"" + other.DestinationEscapedName, ":" + other.ParameterName)
                    .Replace("\"StagingTable.\"" + other.DestinationName, ":" + other.ParameterName)
                    .Replace("StagingTable." + other.DestinationEscapedName, ":" + other.ParameterName);
            }
            // After the references are replaced, every remaining double quote becomes a single
            // quote.
            mc.Mapping.FormulaInsertResolved = mc.Mapping.FormulaInsertResolved.Replace("\"", "'");
        }

        return string.Join(", ", columns.Select(c => c.Mapping != null && !string.IsNullOrEmpty(c.Mapping.FormulaInsert)
            ? c.Mapping.FormulaInsertResolved
            : ":" + c.ParameterName));
    }

    public string BuildPrimaryKeyStagingJoin(BulkOperationContext context)
    {
        // The empty alias only appears in the Insert-action branch of BuildPrimaryKeyJoinCore; the
        // other branches compare columns with parameters.
        return BuildPrimaryKeyJoinCore(context, "");
    }

    /// <summary>
    /// Returns the WHERE conditions that match a row: the key conditions first, then the action's
    /// extra conditions, each appended with " AND ".
    /// </summary>
    public string BuildPrimaryKeyJoinCore(BulkOperationContext context, string stagingAlias)
    {
        var operation = context.BulkOperation;
        var primaryKeys = operation.Context.PrimaryKeyMappings;
        var tableName = operation.Context.DestinationTableName;
        string join;

        if (operation.Action == BulkOperationActionType.Insert)
        {
            // With several keys and the null check on, searchable key columns compare null-safely,
            // treating two NULLs as equal; a single key always gets plain equality.
            if (!operation.DisablePrimaryKeyNullCheck && primaryKeys.Count > 1)
            {
                join = string.Join(" AND ", primaryKeys.Select(c =>
                    c.DestinationColumn != null && c.DestinationColumn.IsSearchable
                        ? "(" + tableName + "." + c.DestinationEscapedName + " = " + stagingAlias + "." + c.DestinationEscapedName + " OR (" + tableName + "." + c.DestinationEscapedName + "  IS NULL AND " + stagingAlias + "." + c.DestinationEscapedName + " IS NULL))"
                        : tableName + "." + c.DestinationEscapedName + " = " + stagingAlias + "." + c.DestinationEscapedName));
            }
            else
            {
                join = string.Join(" AND ", primaryKeys.Select(c => tableName + "." + c.DestinationEscapedName + " = " + stagingAlias + "." + c.DestinationEscapedName));
            }
        }
        else if (!operation.DisablePrimaryKeyNullCheck && primaryKeys.Count > 1)
        {
            // Example with searchable keys A as P_0 and B as P_1: "(A = :P_0 OR (A IS NULL AND
            // :P_0 IS NULL)) AND (B = :P_1 OR (B IS NULL AND :P_1 IS NULL))".
            join = string.Join(" AND ", primaryKeys.Select(c =>
                c.DestinationColumn != null && c.DestinationColumn.IsSearchable
                    ? "(" + c.DestinationEscapedName + " = :" + c.ParameterName + " OR (" + c.DestinationEscapedName + " IS NULL AND :" + c.ParameterName + " IS NULL))"
                    : c.DestinationEscapedName + " = :" + c.ParameterName));
        }
        else
        {
            join = string.Join(" AND ", primaryKeys.Select(c => c.DestinationEscapedName + " = :" + c.ParameterName));
        }

        if (operation.Action == BulkOperationActionType.Update)
        {
            // Each column in this list must equal its parameter, with NULL equal to NULL, for the
            // row to be updated.
            if (operation.Context.UpdateMatchedAndConditionMappings.Count > 0)
            {
                join = join + " AND " + string.Join(" AND ", operation.Context.UpdateMatchedAndConditionMappings.Select(c =>
                    string.Format("(({0} IS NULL AND :{1} IS NULL) OR {0} = :{1})", c.DestinationEscapedName, c.ParameterName)));
            }

            // These are joined with OR inside one pair of parentheses, so the row is updated when
            // at least one listed column differs from its parameter, counting NULL against
            // non-NULL as a difference.
            if (operation.Context.UpdateMatchedAndOneNotConditionMappings.Count > 0)
            {
                join = join + " AND (" + string.Join(" OR ", operation.Context.UpdateMatchedAndOneNotConditionMappings.Select(c =>
                    string.Format("(({0} IS NULL AND :{1} IS NOT NULL) OR ({0} IS NOT NULL AND :{1} IS NULL) OR {0} <> :{1})", c.DestinationEscapedName, c.ParameterName))) + ")";
            }
        }
        else if (operation.Action == BulkOperationActionType.Delete)
        {
            // Same two condition kinds as for Update, taken from the delete lists.
            if (operation.Context.DeleteMatchedAndConditionMappings.Count > 0)
            {
                join = join + " AND " + string.Join(" AND ", operation.Context.DeleteMatchedAndConditionMappings.Select(c =>
                    string.Format("(({0} IS NULL AND :{1} IS NULL) OR {0} = :{1})", c.DestinationEscapedName, c.ParameterName)));
            }

            if (operation.Context.DeleteMatchedAndOneNotConditionMappings.Count > 0)
            {
                join = join + " AND (" + string.Join(" OR ", operation.Context.DeleteMatchedAndOneNotConditionMappings.Select(c =>
                    string.Format("(({0} IS NULL AND :{1} IS NOT NULL) OR ({0} IS NOT NULL AND :{1} IS NULL) OR {0} <> :{1})", c.DestinationEscapedName, c.ParameterName))) + ")";
            }

            if (!string.IsNullOrEmpty(operation.DeleteMatchedAndFormula))
            {
                // Staging references become the bind parameters of their columns (P_0, P_1, ...)
                // and destination references lose their prefix, the quoted prefix first, so the
                // formula reads unqualified destination columns.
                var formula = operation.DeleteMatchedAndFormula;
                foreach (var other in operation.Context.Mappings)
                {
                    formula = formula
                        .Replace("StagingTable." + other.DestinationName, ":" + other.ParameterName)
                        .Replace("\"StagingTable.\"" + other.DestinationEscapedName, ":" + other.ParameterName)
                        .Replace("\"StagingTable.\"" + other.DestinationName, ":" + other.ParameterName)
                        .Replace("StagingTable." + other.DestinationEscapedName, ":" + other.ParameterName);
                }
                formula = formula
                    .Replace("\"DestinationTable.\"", "")
                    .Replace("DestinationTable.", "");
                join = join + " AND (" + formula + ")";
            }
        }

        return join;
    }

    /// <summary>
    /// Builds the SET list once and keeps it in CachedUpdateSetSql, so later calls return the first
    /// call's text whatever the context holds.
    /// </summary>
    public string BuildUpdateSetClause(BulkOperationContext context)
    {
        var operation = context.BulkOperation;
        if (string.IsNullOrEmpty(CachedUpdateSetSql))
        {
            // Columns excluded by the action's ignore flags are dropped before any formula is
            // resolved.
            var columns = operation.Context.UpdateColumns.Where(c => IsUpdateColumn(operation, c)).ToList();

            // Staging references become parameters and destination references become bare escaped
            // names, e.g. "DestinationTable.QTY + StagingTable.QTY" with QTY as P_3 becomes
            // "<escaped QTY> + :P_3"; only columns in this list are replaced.
            foreach (var mc in columns.Where(c => c.Mapping != null && !string.IsNullOrEmpty(c.Mapping.FormulaUpdate)))
            {
                mc.Mapping.FormulaUpdateResolved = mc.Mapping.FormulaUpdate;
                foreach (var other in columns)
                {
                    mc.Mapping.FormulaUpdateResolved = mc.Mapping.FormulaUpdateResolved
                        .Replace("StagingTable." + other.DestinationName, ":" + other.ParameterName)
                        .Replace("\"StagingTable.\"" + other.DestinationEscapedName, ":" + other.ParameterName)
                        .Replace("\"StagingTable.\"" + other.DestinationName, ":" + other.ParameterName)
                        .Replace("StagingTable." + other.DestinationEscapedName, ":" + other.ParameterName)
                        .Replace("DestinationTable." + other.DestinationName, other.DestinationEscapedName)
                        .Replace("\"DestinationTable.\"" + other.DestinationEscapedName, other.DestinationEscapedName)
                        .Replace("\"DestinationTable.\"" + other.DestinationName, other.DestinationEscapedName)
                        .Replace("DestinationTable." + other.DestinationEscapedName, other.DestinationEscapedName);
                }
            }

            CachedUpdateSetSql = string.Join(", ", columns.Select(c => BuildUpdateValue(operation, c)));
        }

        return CachedUpdateSetSql;
    }

    #endregion

    #region Column Filters

    /// <summary>
    /// Returns false when the column or its Mapping carries the ignore flag for the current action
    /// (Insert, Merge insert or Synchronize insert); any other action keeps every column.
    /// </summary>
    private static bool IsInsertColumn(BulkOperation operation, ColumnMapping2 column)
    {
        if (operation.Action == BulkOperationActionType.Insert &&
            (column.IgnoreOnInsert || (column.Mapping != null && column.Mapping.IgnoreOnInsert)))
        {
            return false;
        }

        if (operation.Action == BulkOperationActionType.Merge &&
            (column.IgnoreOnMergeInsert || (column.Mapping != null && column.Mapping.IgnoreOnMergeInsert)))
        {
            return false;
        }

        if (operation.Action == BulkOperationActionType.Synchronize)
        {
            return !column.IgnoreOnSynchronizeInsert && (column.Mapping == null || !column.Mapping.IgnoreOnSynchronizeInsert);
        }

        return true;
    }

    /// <summary>
    /// Same rule as IsInsertColumn for the update flags: Update, Merge update and Synchronize
    /// update each check their own flag, and other actions keep every column.
    /// </summary>
    private static bool IsUpdateColumn(BulkOperation operation, ColumnMapping2 column)
    {
        if (operation.Action == BulkOperationActionType.Update &&
            (column.IgnoreOnUpdate || (column.Mapping != null && column.Mapping.IgnoreOnUpdate)))
        {
            return false;
        }

        if (operation.Action == BulkOperationActionType.Merge &&
            (column.IgnoreOnMergeUpdate || (column.Mapping != null && column.Mapping.IgnoreOnMergeUpdate)))
        {
            return false;
        }

        if (operation.Action == BulkOperationActionType.Synchronize)
        {
            return !column.IgnoreOnSynchronizeUpdate && (column.Mapping == null || !column.Mapping.IgnoreOnSynchronizeUpdate);
        }

        return true;
    }

    /// <summary>
    /// Picks the SET expression in order of precedence: a formula, then COALESCE with the parameter
    /// first, then COALESCE with the destination first, then plain assignment.
    /// </summary>
    private static string BuildUpdateValue(BulkOperation operation, ColumnMapping2 column)
    {
        if (column.Mapping != null && !string.IsNullOrEmpty(column.Mapping.FormulaUpdate))
        {
            // The formula check uses FormulaUpdate, but the resolved text written into the
            // SQL is FormulaUpdateResolved.
            return column.DestinationEscapedName + " = " + column.Mapping.FormulaUpdateResolved;
        }

        var action = operation.Action;

        // UpdateIfNotNull applies to every action; the other flags only for their own action, at
        // operation or column level, e.g. "NAME = COALESCE(:P_1, NAME)" keeps the stored value
        // when the new one is NULL.
        if ((column.Mapping != null && column.Mapping.FormulaType == ColumnMappingFormulaType.UpdateIfNotNull) ||
            (action == BulkOperationActionType.Update && operation.OnUpdateUseCoalesce) ||
            (action == BulkOperationActionType.Merge && operation.OnMergeUpdateUseCoalesce) ||
            (action == BulkOperationActionType.Synchronize && operation.OnSynchronizeUpdateUseCoalesce) ||
            (action == BulkOperationActionType.Update && column.CoalesceOnUpdate) ||
            (action == BulkOperationActionType.Merge && column.CoalesceOnMergeUpdate) ||
            (action == BulkOperationActionType.Synchronize && column.CoalesceOnSynchronizeUpdate))
        {
            return column.DestinationEscapedName + " = COALESCE(:" + column.ParameterName + ", " + column.DestinationEscapedName + ")";
        }

        // Reversed order, e.g. "NAME = COALESCE(NAME, :P_1)" writes the new value only when the
        // stored one is NULL.
        if ((action == BulkOperationActionType.Update && operation.OnUpdateUseCoalesceDestination) ||
            (action == BulkOperationActionType.Merge && operation.OnMergeUpdateUseCoalesceDestination) ||
            (action == BulkOperationActionType.Synchronize && operation.OnSynchronizeUpdateUseCoalesceDestination) ||
            (action == BulkOperationActionType.Update && column.CoalesceDestinationOnUpdate) ||
            (action == BulkOperationActionType.Merge && column.CoalesceDestinationOnMergeUpdate) ||
            (action == BulkOperationActionType.Synchronize && column.CoalesceDestinationOnSynchronizeUpdate))
        {
            return column.DestinationEscapedName + " = COALESCE(" + column.DestinationEscapedName + ", :" + column.ParameterName + ")";
        }

        return column.DestinationEscapedName + " = :" + column.ParameterName;
    }

    #endregion
}
