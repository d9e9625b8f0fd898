/*
 * Turns one bulk batch into PostgreSQL command text and binds its parameters. Each Build*Command
 * method picks a template from the operation's action and options, fills the parts that do not
 * depend on the batch, and stores the result in a Cached* field. On every call it then substitutes
 * this batch's staging source, destination name and output table names. ApplyStagingSource decides
 * where staged rows come from: in BatchOptions.Batch mode, parameter SELECTs joined by UNION ALL;
 * otherwise a ZZZ_Index range of a temporary table. The matching ApplyParameters call must follow,
 * because it only sets values on parameters the staging step created, looked up by name.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Text;
using GarbeNia;
using GarbeNia.Internal;

partial class SqlStatementBuilder
{
    /// <summary>
    /// Written by AppendUniqueIndexCommand and read by AppendClusterIndexCommand, so the unique
    /// index must be appended first on the same builder instance; until then it is null.
    /// </summary>
    private string TemporaryIndexName;

    /// <summary>
    /// Appends a CLUSTER statement on ZZZ_Index. It uses the same IndexName as the unique index;
    /// with a temporary-table schema set, that is the Guid drawn by AppendUniqueIndexCommand.
    /// </summary>
    public void AppendClusterIndexCommand(BulkBatch batch, DbCommand command)
    {
        var commandText = ClusterIndexTemplate;
        // Removing the dots turns a qualified name into a single identifier part: without a
        // temporary-table schema, "tmp.t1" yields the index INDEX_tmpt1, the same name
        // AppendUniqueIndexCommand produced for that table.
        var tableName1 = batch.TableName.Replace(".", "");
        commandText = commandText.Replace("@(Model.TemporaryTableName)", batch.TableName)
            .Replace("@(Model.IndexName)", string.IsNullOrEmpty(batch.Operation.TemporaryTableSchemaName) ? tableName1 : TemporaryIndexName);

        // Appends rather than assigns, so the CLUSTER statement runs after whatever the command
        // already holds, including the CREATE UNIQUE INDEX it names.
        command.CommandText += commandText;
    }

    /// <summary>
    /// Appends a CREATE UNIQUE INDEX on the temporary table's ZZZ_Index column and records the
    /// generated name for the later cluster step.
    /// </summary>
    public void AppendUniqueIndexCommand(BulkBatch batch, DbCommand command)
    {
        var commandText = CreateUniqueIndexTemplate;
        var tableName1 = batch.TableName.Replace(".", "");
        // A new Guid is drawn on every call, with dashes replaced by underscores so the result
        // stays one identifier. It is drawn even when the schema-less name is used, and a second
        // call replaces the name the cluster step will read.
        TemporaryIndexName = "QuaroRix_" + Guid.NewGuid().ToString().Replace("-", "_");
        commandText = commandText.Replace("@(Model.TemporaryTableName)", batch.TableName)
            .Replace("@(Model.IndexName)", string.IsNullOrEmpty(batch.Operation.TemporaryTableSchemaName) ? tableName1 : TemporaryIndexName);

        command.CommandText += commandText;
    }

    /// <summary>
    /// Returns the columns the INSERT writes, in list order. BuildInsertStagingNames repeats the
    /// same list choice and the same filter, so the two lists line up position by position; change
    /// them together or values land in the wrong columns.
    /// </summary>
    public List<BulkColumnInfo> GetInsertColumns(BulkBatch batch)
    {
        var operation = batch.Operation;

        // Per-action exclusions: Insert drops SkipOnUpdate columns and those mapped
        // IgnoreOnInsert. Merge drops IsReadOnly columns and IgnoreOnMergeInsert ones. Synchronize
        // keeps only columns that are not IsIndexed and not IgnoreOnSynchronizeInsert. Update and
        // Delete keep every column.
        Func<BulkColumnInfo, bool> isInsertable = c =>
        {
            if (operation.ActionType == BulkOperationActionType.Insert && (c.SkipOnUpdate || (c.Mapping != null && c.Mapping.IgnoreOnInsert)))
            {
                return false;
            }

            if (operation.ActionType == BulkOperationActionType.Merge && (c.IsReadOnly || (c.Mapping != null && c.Mapping.IgnoreOnMergeInsert)))
            {
                return false;
            }

            if (operation.ActionType == BulkOperationActionType.Synchronize)
            {
                return !c.IsIndexed && (c.Mapping == null || !c.Mapping.IgnoreOnSynchronizeInsert);
            }

            return true;
        };

        List<BulkColumnInfo> list;

        // Each keep-identity setting is checked only for its own action, so a Merge ignores
        // InsertKeepIdentitySetting. When the setting applies, candidates come from
        // Context.SortKeys, otherwise from Context.ChildTables.
        if ((operation.ActionType == BulkOperationActionType.Merge && operation.MergeKeepIdentitySetting)
            || (operation.ActionType == BulkOperationActionType.Synchronize && operation.SynchronizeKeepidentitySetting)
            || (operation.ActionType == BulkOperationActionType.Insert && operation.InsertKeepIdentitySetting))
        {
            list = operation.Context.SortKeys.Where(isInsertable).ToList();
        }
        else
        {
            list = operation.Context.ChildTables.Where(isInsertable).ToList();
        }

        return list;
    }

    /// <summary>
    /// Builds a DELETE ... USING over the staged rows, matching on the primary-key join followed
    /// directly by the extra match condition.
    /// </summary>
    public void BuildDeleteCommand(BulkBatch batch, DbCommand command)
    {
        if (string.IsNullOrEmpty(CachedDeleteCommand))
        {
            var operation = batch.Operation;
            // Output is needed when rows affected are required or Context.IsTableResolved is set.
            // The RETURNING form then reports ZZZ_Index and the OutputDeleted key columns.
            var hasValueToOutput = operation.RequiresRowsAffected || operation.Context.IsTableResolved;
            var commandText = hasValueToOutput ? DeleteUsingReturningTemplate : DeleteUsingTemplate;
            commandText = commandText.Replace("@(Model.PrimaryKeyStagingJoin)", BuildPrimaryKeyJoin(batch))
                .Replace("@(Model.ResolveSqlMergeMatchedAndColumn)", BuildMergeMatchCondition(batch));

            if (hasValueToOutput)
                commandText = commandText.Replace("@(Model.OutputDeleted)", BuildOutputDeletedColumns(batch));
            // The cached text still contains @(Model.StagingTable) and
            // @(Model.DestinationTableName). Later batches reuse it, so options read above are
            // fixed after the first call on this builder.
            CachedDeleteCommand = commandText;
        }

        // Per-batch substitution: the staging source, which also adds this batch's parameters,
        // then the table names. Each output name is TableName plus "z": "tmp.t1" gives "tmp.t1z",
        // and the PK form, with dots removed, "tmpt1z".
        command.CommandText = ApplyStagingSource(batch, command, CachedDeleteCommand)
            .Replace("@(Model.DestinationTableName)", batch.Operation.Context.MappedName)
            .Replace("@(Model.OutputTableName)", batch.TableName + "z")
            .Replace("@(Model.OutputTableNamePK)", batch.TableName.Replace(".", "") + "z");
    }

    /// <summary>
    /// Builds the INSERT for a batch from one of four templates: column list or VALUES (DEFAULT)
    /// rows, each with or without RETURNING. A NOACTION SELECT may be prepended. Option checks only
    /// run on the first call, when the text is built and cached.
    /// </summary>
    public void BuildInsertCommand(BulkBatch batch, DbCommand command)
    {
        string output;

        if (string.IsNullOrEmpty(CachedInsertCommand))
        {
            var operation = batch.Operation;
            // Output is needed for rows affected or when Context.Filters has entries; this decides
            // between the RETURNING and the plain templates.
            var hasValueToOutput = operation.RequiresRowsAffected || operation.Context.Filters.Count > 0;
            var insertStagingNames = BuildInsertStagingNames(batch);
            // An empty staging-name list means no column is insertable, which switches to the
            // VALUES (DEFAULT) templates below.
            var hasNoInsertColumns = insertStagingNames.Length == 0;

            // ON CONFLICT DO NOTHING needs a column list and no output. Because output is ruled
            // out here, the comma-separated key list that BuildPrimaryKeyJoin returns under this
            // option never reaches the ON clause of the NOACTION SELECT built below.
            if (operation.UsePostgreSqlInsertOnConflictDoNothing && (hasNoInsertColumns || hasValueToOutput))
            {
                throw new Exception("Oops! the `UsePostgreSqlInsertOnConflictDoNothing` option cannot be used when there is no column to insert or column values to output.");
            }

            // ON CONFLICT names the key columns, so every key in Context.Warnings must be one of
            // the insert columns. GetInsertColumns is evaluated again for each key checked.
            if (operation.UsePostgreSqlInsertOnConflictDoNothing && !operation.Context.Warnings.All(c => GetInsertColumns(batch).Contains(c)))
            {
                throw new Exception("Oops! The `UsePostgreSqlInsertOnConflictDoNothing` option requires all key columns to be included in the insert. If your table has an identity column, make sure to enable `InsertKeepIdentity = true`.");
            }

            if (!hasNoInsertColumns)
            {
                output = hasValueToOutput
                    ? InsertReturningTemplate
                    : InsertTemplate;
            }
            else
            {
                output = hasValueToOutput
                    ? InsertValuesReturningTemplate
                    : InsertValuesTemplate;

                // The VALUES templates have no @(Model.WhereNotExists) slot, so a not-exists test
                // could not be expressed there.
                if (operation.InsertIfNotExistsSetting)
                {
                    throw new Exception("Oops! The option `InsertIfNotExists` cannot be used if there is no columns to insert and our library need to output values.");
                }
            }

            // InsertIfNotExists with output: a SELECT tagged NOACTION runs before the INSERT and
            // reports staged rows whose key already exists, so rows skipped by the not-exists test
            // still produce output. HasNoActionOutput records that this SELECT is present.
            if (operation.InsertIfNotExistsSetting && hasValueToOutput && !hasNoInsertColumns)
            {
                operation.HasNoActionOutput = true;

                output = SelectNoActionTemplate + " " + output;

                // At this point only the prepended SELECT holds this placeholder; the INSERT's own
                // key test arrives below through @(Model.WhereNotExists) with the join already
                // expanded.
                output = output.Replace("@(Model.PrimaryKeyStagingJoin)", BuildPrimaryKeyJoin(batch));
            }
            else if (!string.IsNullOrEmpty(operation.InsertStagingTableFilterFormula) && hasValueToOutput)
            {
                if (hasNoInsertColumns)
                {
                    throw new Exception("Oops! The option `InsertStagingTableFilterFormula` cannot be used if there is no columns to insert and our library need to output values.");
                }

                operation.HasNoActionOutput = true;

                // With a staging filter formula and output, the prepended SELECT lists the staged
                // rows chosen by the same formula, tagged NOACTION, in ZZZ_Index order.
                output = SelectNoActionFilteredTemplate.Replace("@(Model.FormulaWhereFilter)", operation.InsertStagingTableFilterFormula) + " " + output;
            }

            var insertColumns = output.Replace("@(Model.InsertColumnNames)", BuildInsertColumnNames(batch));

            // A staging filter formula takes the place of the conflict clause, so when a formula
            // is set, InsertIfNotExists adds no not-exists or ON CONFLICT test.
            var whereNotExits = insertColumns.Replace("@(Model.WhereNotExists)",
                string.IsNullOrEmpty(operation.InsertStagingTableFilterFormula)
                    ? BuildInsertConflictClause(batch)
                    : Environment.NewLine + "WHERE " + operation.InsertStagingTableFilterFormula);
            var insertValues = whereNotExits.Replace("@(Model.InsertStagingNames)", insertStagingNames);

            var overriding = "";
            // If both overriding options are set, SYSTEM VALUE wins because it is tested first; if
            // neither is set, the placeholder is removed.
            if (operation.UsePostgreSqlInsertOverridingSystemValue)
            {
                overriding = OverridingSystemValueKeyword;
            }
            else if (operation.UsePostgreSqlInsertOverridingUserValue)
            {
                overriding = OverridingUserValueKeyword;
            }
            var command1 = insertValues.Replace("@(Model.Overriding)", overriding);
            // The flag is recorded together with the cache, so later calls know they must rebuild
            // the DEFAULT list, whose length depends on each batch.
            if (hasNoInsertColumns)
            {
                UsesEmptyValueInsert = true;
            }

            if (hasValueToOutput)
            {
                command1 = command1.Replace("@(Model.OutputInserted)", BuildOutputInsertedColumns(batch));
            }

            CachedInsertCommand = command1;
        }

        var outputText = CachedInsertCommand;

        if (UsesEmptyValueInsert)
        {
            // The count is inclusive from EndIndex up to StartIndex: EndIndex 10 and StartIndex 12
            // give 3 and "(DEFAULT), (DEFAULT), (DEFAULT)". A count of zero or less leaves the
            // list empty.
            var rowCount = batch.StartIndex - batch.EndIndex + 1;
            var sb = new StringBuilder();
            for (var insertIndex = 0; insertIndex < rowCount; insertIndex++)
            {
                if (insertIndex > 0)
                {
                    sb.Append(", ");
                }
                sb.Append("(DEFAULT)");
            }
            outputText = outputText.Replace("@(Model.EmptyValueList)", sb.ToString());
        }

        // The staging source replaces every @(Model.StagingTable) in the text, including the one
        // in a prepended SELECT, so all statements read the same rows and parameters.
        command.CommandText = ApplyStagingSource(batch, command, outputText)
            .Replace("@(Model.DestinationTableName)", batch.Operation.Context.MappedName)
            .Replace("@(Model.OutputTableName)", batch.TableName + "z")
            .Replace("@(Model.OutputTableNamePK)", batch.TableName.Replace(".", "") + "z");
    }

    /// <summary>
    /// Builds a merge as an UPDATE followed by an INSERT, or just one of them, depending on which
    /// update and insert columns exist. The ON CONFLICT options swap in single-statement forms, and
    /// the first call validates every option combination.
    /// </summary>
    public void BuildMergeCommand(BulkBatch batch, DbCommand command)
    {
        string commandText;

        if (string.IsNullOrEmpty(CachedMergeCommand))
        {
            var operation = batch.Operation;
            var hasValueToOutput = operation.RequiresRowsAffected || operation.Context.Filters.Count > 0;
            // MergeActionChecker decides whether any SET column applies. The insert side is read
            // from the built name list, so an empty list counts as nothing to insert.
            var hasUpdateColumns = MergeActionChecker.HasEffectiveMappings(batch);
            var outputWithoutUpdate = !hasUpdateColumns && hasValueToOutput;
            var insertColumnNames = BuildInsertColumnNames(batch);
            var hasInsertColumns = true;

            // The ignore-insert switch is per action: SynchronizeIgnoreInsert for Synchronize and
            // IgnoreOnMergeInsert for Merge. Either one turns the merge into update only.
            if (insertColumnNames.Length == 0
                || (operation.ActionType == BulkOperationActionType.Synchronize && operation.SynchronizeIgnoreInsert)
                || (operation.ActionType == BulkOperationActionType.Merge && operation.IgnoreOnMergeInsert))
            {
                hasInsertColumns = false;
            }

            // These checks mean the ON CONFLICT templates are only chosen when no output is
            // needed. That is why the RETURNING branches below never have to consider them.
            if (operation.UsePostgreSqlInsertOnConflictDoNothing && (!hasInsertColumns || hasValueToOutput))
            {
                throw new Exception("Oops! the `UsePostgreSqlInsertOnConflictDoNothing` option cannot be used when there is no column to insert or column values to output.");
            }

            if (operation.UsePostgreSqlInsertOnConflictDoNothing && !operation.Context.Warnings.All(c => GetInsertColumns(batch).Contains(c)))
            {
                throw new Exception("Oops! The `UsePostgreSqlInsertOnConflictDoNothing` option requires all key columns to be included in the insert. If your table has an identity column, make sure to enable `MergeKeepIdentity = true` or `SynchronizeKeepIdentity = true`.");
            }

            if (operation.UsePostgreOnMergeSqlInsertOnConflictDoUpdate && (!hasInsertColumns || hasValueToOutput))
            {
                throw new Exception("Oops! the `UsePostgreOnMergeSqlInsertOnConflictDoUpdate` option cannot be used when there is no column to insert or column values to output.");
            }

            if (operation.UsePostgreOnMergeSqlInsertOnConflictDoUpdate && !operation.Context.Warnings.All(c => GetInsertColumns(batch).Contains(c)))
            {
                throw new Exception("Oops! The `UsePostgreOnMergeSqlInsertOnConflictDoUpdate` option requires all key columns to be included in the insert. If your table has an identity column, make sure to enable `MergeKeepIdentity = true` or `SynchronizeKeepIdentity = true`.");
            }

            // Together with the check above it, DO UPDATE survives only when both update and
            // insert columns exist, so InsertOnConflictUpdateTemplate is reachable only from the
            // first branch below.
            if (operation.UsePostgreOnMergeSqlInsertOnConflictDoUpdate && !hasUpdateColumns && hasInsertColumns)
            {
                throw new Exception("Oops! the `UsePostgreOnMergeSqlInsertOnConflictDoUpdate` option cannot be used when there is no column to update.");
            }

            // Template matrix: update and insert give update-then-insert, insert only gives an
            // ordered insert, update only gives an update, and neither throws. When output is
            // needed, the RETURNING variant always replaces the chosen one. If both ON CONFLICT
            // options are set, DO UPDATE wins because it is assigned last.
            if (hasUpdateColumns && hasInsertColumns)
            {
                var mergeTemplate = UpdateThenInsertTemplate;

                if (operation.UsePostgreSqlInsertOnConflictDoNothing)
                {
                    mergeTemplate = UpdateThenInsertOnConflictNothingTemplate;
                }

                if (operation.UsePostgreOnMergeSqlInsertOnConflictDoUpdate)
                {
                    mergeTemplate = InsertOnConflictUpdateTemplate;
                }

                commandText = hasValueToOutput
                    ? UpdateThenInsertReturningTemplate
                    : mergeTemplate;
            }
            else if (!hasUpdateColumns && hasInsertColumns)
            {
                var insertTemplate = InsertNotExistsOrderedTemplate;

                if (operation.UsePostgreSqlInsertOnConflictDoNothing)
                {
                    insertTemplate = InsertOnConflictDoNothingOrderedTemplate;
                }

                commandText = hasValueToOutput
                    ? InsertNotExistsOrderedReturningTemplate
                    : insertTemplate;
            }
            else if (hasUpdateColumns && !hasInsertColumns)
            {
                commandText = hasValueToOutput
                    ? UpdateReturningTemplate
                    : UpdateOnlyTemplate;
            }
            else
            {
                throw new Exception("A BulkMerge requires either columns to UPDATE or column to INSERT.");
            }

            // When update columns exist, a SELECT of the matching rows is prepended for rows
            // affected. It is also prepended for output when a matched formula, Context.Joins or
            // Context.Projections add conditions to the UPDATE's WHERE. Because it runs first, it
            // sees those rows before they change.
            if (!outputWithoutUpdate)
            {
                if (operation.RequiresRowsAffected
                    || (hasValueToOutput && (!string.IsNullOrEmpty(operation.MergeMatchedAndFormulaSetting) || operation.Context.Joins.Count > 0 || operation.Context.Projections.Count > 0)))
                {
                    commandText = SelectUpdatedOutputTemplate + Environment.NewLine + commandText;
                }
            }
            else
            {
                // Output with inserts but no updates: matched rows are reported by a prepended
                // SELECT. It is tagged UPDATE with the inserted-column values when
                // ForceOutputFromUnmodifiedRow is set, otherwise NOACTION.
                commandText = (operation.ForceOutputFromUnmodifiedRow
                    ? SelectUpdatedOutputInsertedTemplate
                    : SelectNoActionTemplate) + " " + commandText;
            }

            // Placeholders that share a prefix do not match each other, because each one includes
            // its closing parenthesis. BuildOnConflictKeyList stays null unless an ON CONFLICT
            // option is set, and String.Replace with a null replacement removes the placeholder.
            commandText = commandText.Replace("@(Model.PrimaryKeyStagingJoin)", BuildPrimaryKeyJoin(batch))
                .Replace("@(Model.PrimaryKeyStagingJoinUsePostgreSqlInsertOnConflictDoNothing)", BuildOnConflictKeyList(batch))
                .Replace("@(Model.UpdateSetStagingNames)", BuildUpdateSetColumns(batch))
                .Replace("@(Model.InsertColumnNames)", insertColumnNames)
                .Replace("@(Model.InsertStagingNames)", BuildInsertStagingNames(batch))
                .Replace("@(Model.ResolveSqlMergeMatchedAndColumn)", BuildMergeMatchCondition(batch));

            var overriding = "";
            if (operation.UsePostgreSqlInsertOverridingSystemValue)
            {
                overriding = OverridingSystemValueKeyword;
            }
            else if (operation.UsePostgreSqlInsertOverridingUserValue)
            {
                overriding = OverridingUserValueKeyword;
            }
            commandText = commandText.Replace("@(Model.Overriding)", overriding);

            if (hasValueToOutput)
            {
                commandText = commandText.Replace("@(Model.OutputDeleted)", BuildOutputDeletedColumns(batch)).Replace("@(Model.OutputInserted)", BuildOutputInsertedColumns(batch));
            }
            // As with insert and delete, the options read on the first call fix the text for every
            // later batch on this builder.
            CachedMergeCommand = commandText;
        }

        command.CommandText = ApplyStagingSource(batch, command, CachedMergeCommand)
            .Replace("@(Model.DestinationTableName)", batch.Operation.Context.MappedName)
            .Replace("@(Model.OutputTableName)", batch.TableName + "z")
            .Replace("@(Model.OutputTableNamePK)", batch.TableName.Replace(".", "") + "z");
    }

    /// <summary>
    /// Builds an UPDATE ... FROM the staged rows, with the RETURNING form when rows affected are
    /// needed or Context.Filters has entries.
    /// </summary>
    public void BuildUpdateCommand(BulkBatch batch, DbCommand command)
    {
        if (string.IsNullOrEmpty(CachedUpdateCommand))
        {
            var operation = batch.Operation;
            var hasValueToOutput = operation.RequiresRowsAffected || operation.Context.Filters.Count > 0;
            var commandText = hasValueToOutput ? UpdateFromStagingReturningTemplate : UpdateFromStagingTemplate;

            // The prepended SELECT runs before the UPDATE in the same command text, so it returns
            // each matched row with its ZZZ_Index as it was before the change.
            if (operation.RequiresRowsAffected)
            {
                commandText = SelectUpdatedRowsTemplate + Environment.NewLine + commandText;
            }

            commandText = commandText.Replace("@(Model.PrimaryKeyStagingJoin)", BuildPrimaryKeyJoin(batch))
                .Replace("@(Model.UpdateSetStagingNames)", BuildUpdateSetColumns(batch))
                .Replace("@(Model.ResolveSqlMergeMatchedAndColumn)", BuildMergeMatchCondition(batch));

            if (hasValueToOutput)
            {
                commandText = commandText.Replace("@(Model.OutputDeleted)", BuildOutputDeletedColumns(batch)).Replace("@(Model.OutputInserted)", BuildOutputInsertedColumns(batch));
            }
            CachedUpdateCommand = commandText;
        }

        command.CommandText = ApplyStagingSource(batch, command, CachedUpdateCommand)
            .Replace("@(Model.DestinationTableName)", batch.Operation.Context.MappedName)
            .Replace("@(Model.OutputTableName)", batch.TableName + "z")
            .Replace("@(Model.OutputTableNamePK)", batch.TableName.Replace(".", "") + "z");
    }

    /// <summary>
    /// Each per-action entry point uses the same routine; the action matters only inside
    /// BindRowParameters, which picks the column list from it.
    /// </summary>
    public void ApplyParametersForUpdate(BulkBatch batch, DbCommand command)
    {
        ApplyParameters(batch, command);
    }

    public void ApplyParametersForInsert(BulkBatch batch, DbCommand command)
    {
        ApplyParameters(batch, command);
    }

    public void ApplyParametersForDelete(BulkBatch batch, DbCommand command)
    {
        ApplyParameters(batch, command);
    }

    /// <summary>
    /// Must run after this batch's command text is built, because both binders look up, by name,
    /// the parameters that the staging step created. Batch mode binds one value per row and column;
    /// any other configuration only sets the two ZZZ_Index bounds.
    /// </summary>
    public void ApplyParameters(BulkBatch batch, DbCommand command)
    {
        if (batch.Configuration == BatchOptions.Batch)
        {
            BindRowParameters(batch, command);
            return;
        }

        BindIndexRangeParameters(batch, command);
    }

    /// <summary>
    /// Parameter names must match the ones created in BuildInlineStagingSource for the same index
    /// and column; the names are indexed by absolute row when CommandParameterAddRowIndexSetting is set, otherwise by
    /// row offset within the batch.
    /// </summary>
    public void BindRowParameters(BulkBatch batch, DbCommand command)
    {
        var operation = batch.Operation;
        // This must be the same list BuildInlineStagingSource used, because the column position i2
        // is part of each parameter name. Delete uses Context.Sequences when it has entries, else
        // Context.Fallbacks; other actions use Context.Overrides.
        var listColumns = batch.Operation.ActionType == BulkOperationActionType.Delete ? (operation.Context.Sequences.Count > 0 ? operation.Context.Sequences : operation.Context.Fallbacks) : operation.Context.Overrides;

        // Two capability checks on the connection: the first controls enum conversion below, the
        // second controls how NodaTime values set the parameter type.
        var convertEnumToUnderlying = CoreExtensions.HasNpgsqlEnumValueB(command.Connection);
        var hasNpgsqlDbType = CoreExtensions.HasNpgsqlEnumValueA(command.Connection);

        // Rows run from EndIndex up to StartIndex inclusive, the same span the staging SELECTs
        // were generated for.
        for (var i1 = batch.EndIndex; i1 <= batch.StartIndex; i1++)
        {
            // ColumnMappings advances one row per index, so when binding starts it must be
            // positioned just before this batch's first row.
            batch.ColumnMappings.MoveNext();

            for (var i2 = 0; i2 < listColumns.Count; i2++)
            {
                var column = listColumns[i2];
                // For prefix "p", no row-index setting, EndIndex 10, row 11, column 2 and an empty
                // suffix, the name is "@p1_2". With CommandParameterAddRowIndexSetting it is
                // "@p11_2".
                var parameterName = "@" + batch.Operation.CommandParameterPrefixSetting + (batch.Operation.CommandParameterAddRowIndexSetting ? i1.ToString() : (i1 - batch.EndIndex).ToString()) + "_" + i2 + batch.Operation.CommandParameterSuffix;
                var value = batch.ColumnMappings.GetValue(column.Converter);

                // An enum value becomes its underlying numeric type when the first check passes
                // and the schema column is either absent or carries a DbType.
                if (value != null && convertEnumToUnderlying)
                {
                    if (value.GetType().IsEnum && (column.SchemaColumn == null || column.SchemaColumn.DbType != null))
                    {
                        var enumType = Enum.GetUnderlyingType(value.GetType());
                        value = Convert.ChangeType(value, enumType);
                    }
                }

                if (value != null && column.SchemaColumn.DbType != null && column.SchemaColumn.DbType.ToString() == "9")
                {
                    if (value.GetType().IsEnum)
                    {
                        value = (int)value;
                    }
                }

                // Null is typed as object, so the namespace test below always has a name to read.
                var type = value == null ? typeof(object) : value.GetType();

                // NodaTime values are recognised by namespace and type name, so the code needs no
                // compile-time reference to those types.
                if (type.FullName.StartsWith("NodaTime."))
                {
                    if (hasNpgsqlDbType)
                    {
                        // NpgsqlDbType is read through dynamic, so it is resolved at run time on
                        // the provider's parameter object. The type is reset only when it differs
                        // from the code for Instant (26), LocalDateTime (21) or LocalDate (7). Any
                        // other NodaTime type throws.
                        var position = (int)((dynamic)command.Parameters[parameterName]).NpgsqlDbType;

                        if (type.Name.Equals("Instant", StringComparison.OrdinalIgnoreCase))
                        {
                            if (26 != position)
                                ParameterDbTypeSetter(command.Parameters[parameterName], 26);
                        }
                        else if (type.Name.Equals("LocalDateTime", StringComparison.OrdinalIgnoreCase))
                        {
                            if (21 != position)
                                ParameterDbTypeSetter(command.Parameters[parameterName], 21);
                        }
                        else if (type.Name.Equals("LocalDate", StringComparison.OrdinalIgnoreCase))
                        {
                            if (7 != position)
                                ParameterDbTypeSetter(command.Parameters[parameterName], 7);
                        }
                        else
                        {
                            throw new Exception("Oops! The current type `" + type.FullName + "` is not yet supported." + ExceptionMessage.PleaseReportTheIssue2());
                        }
                    }
                    else
                    {
                        // Without that capability, the schema column's DbType is applied instead,
                        // if present and different from the parameter's current type.
                        if (column.SchemaColumn.DbType != null)
                        {
                            var pos1 = (int)column.SchemaColumn.DbType;
                            if (pos1 != (int)((dynamic)command.Parameters[parameterName]).NpgsqlDbType)
                                ParameterDbTypeSetter(command.Parameters[parameterName], (int)column.SchemaColumn.DbType);
                        }
                    }
                }

                // A DateTimeOffset whose parameter carries code 21 is switched to code 26 before
                // the value is set. In both branches null is bound as DBNull.Value.
                if (value is DateTimeOffset)
                {
                    if ((int)((dynamic)command.Parameters[parameterName]).NpgsqlDbType == 21)
                        ParameterDbTypeSetter(command.Parameters[parameterName], 26);

                    command.Parameters[parameterName].Value = value ?? DBNull.Value;
                }
                else
                {
                    command.Parameters[parameterName].Value = value ?? DBNull.Value;
                }
            }
        }
    }

    /// <summary>
    /// Sets the two bounds that BuildIndexRangeSource declared, so the staging query reads
    /// ZZZ_Index from EndIndex to StartIndex inclusive. EndIndex 100 and StartIndex 199 select 100
    /// rows.
    /// </summary>
    public void BindIndexRangeParameters(BulkBatch batch, DbCommand command)
    {
        var operation = batch.Operation;

        // The names must be built exactly as in BuildIndexRangeSource. With
        // CommandParameterAddRowIndexSetting, prefix "p" and EndIndex 100 they are
        // "@p100_IndexStart" and "@p100_IndexEnd".
        var parameterStart1 = "@" + operation.CommandParameterPrefixSetting + (operation.CommandParameterAddRowIndexSetting ? batch.EndIndex.ToString() + "_" : "") + "IndexStart" + operation.CommandParameterSuffix;
        var parameterEnd1 = "@" + operation.CommandParameterPrefixSetting + (operation.CommandParameterAddRowIndexSetting ? batch.EndIndex.ToString() + "_" : "") + "IndexEnd" + operation.CommandParameterSuffix;

        command.Parameters[parameterStart1].Value = batch.EndIndex;
        command.Parameters[parameterEnd1].Value = batch.StartIndex;
    }

    /// <summary>
    /// Sets the same two parameters to 0 and int.MaxValue, so every temporary-table row with a
    /// non-negative ZZZ_Index is read, whatever the batch bounds. The names still depend on
    /// EndIndex when the row-index setting is on.
    /// </summary>
    public void BindFullRangeParameters(BulkBatch batch, DbCommand command)
    {
        var operation = batch.Operation;

        var parameterStart1 = "@" + operation.CommandParameterPrefixSetting + (operation.CommandParameterAddRowIndexSetting ? batch.EndIndex.ToString() + "_" : "") + "IndexStart" + operation.CommandParameterSuffix;
        var parameterEnd1 = "@" + operation.CommandParameterPrefixSetting + (operation.CommandParameterAddRowIndexSetting ? batch.EndIndex.ToString() + "_" : "") + "IndexEnd" + operation.CommandParameterSuffix;

        command.Parameters[parameterStart1].Value = 0;
        command.Parameters[parameterEnd1].Value = int.MaxValue;
    }

    public void ApplyParametersForMerge(BulkBatch batch, DbCommand command)
    {
        ApplyParameters(batch, command);
    }

    /// <summary>
    /// Returns the text that templates place directly after the primary-key join, so a non-empty
    /// result starts with " AND". It is built once into CachedJoinCondition; an empty result never
    /// fills the cache and is rebuilt on each call.
    /// </summary>
    public string BuildMergeMatchCondition(BulkBatch batch)
    {
        if (string.IsNullOrEmpty(CachedJoinCondition))
        {
            var context = batch.Operation.Context;

            // Context.Partitions add a null-safe equality for every action: values must be equal
            // or both NULL. One partition with Collation and SourceName "Region" gives " AND (
            // (DestinationTable.Region = StagingTable.Region OR (DestinationTable.Region IS NULL
            // AND StagingTable.Region IS NULL)) ) ".
            CachedJoinCondition = string.Join(" AND ", context.Partitions.Select(i => "(DestinationTable." + i.Collation + " = StagingTable." + i.SourceName + " OR (DestinationTable." + i.Collation + " IS NULL AND StagingTable." + i.SourceName + " IS NULL))"));

            if (!string.IsNullOrEmpty(CachedJoinCondition))
                CachedJoinCondition = " AND ( " + CachedJoinCondition + " ) ";

            if (batch.Operation.ActionType == BulkOperationActionType.Merge)
            {
                // For Merge, Context.Joins become OR-ed, null-aware inequality tests, so a matched
                // row qualifies only if at least one listed column differs. Context.Projections
                // are AND-ed null-safe equalities that must all hold.
                if (context.Joins.Count > 0)
                    CachedJoinCondition += " AND (" + string.Join(" OR ", context.Joins.Select(i => $"((DestinationTable.{i.Collation} IS NULL AND StagingTable.{i.SourceName} IS NOT NULL) OR (DestinationTable.{i.Collation} IS NOT NULL AND StagingTable.{i.SourceName} IS NULL) OR DestinationTable.{i.Collation} <> StagingTable.{i.SourceName})")) + ")";

                if (context.Projections.Count > 0)
                    CachedJoinCondition += " AND (" + string.Join(" AND ", context.Projections.Select(i => $"((DestinationTable.{i.Collation} IS NULL AND StagingTable.{i.SourceName} IS NULL) OR DestinationTable.{i.Collation} = StagingTable.{i.SourceName})")) + ")";

                // The matched formula is inserted verbatim in parentheses; DestinationTable and
                // StagingTable are the aliases in scope where it lands.
                if (!string.IsNullOrEmpty(batch.Operation.MergeMatchedAndFormulaSetting))
                    CachedJoinCondition = CachedJoinCondition + " AND ( " + batch.Operation.MergeMatchedAndFormulaSetting + " ) ";
            }
            else if (batch.Operation.ActionType == BulkOperationActionType.Update)
            {
                // Update applies the same two patterns with Context.Orderings (any differs) and
                // Context.Groupings (all equal), then UpdateMatchedAndFormulaSetting.
                if (context.Orderings.Count > 0)
                    CachedJoinCondition += " AND (" + string.Join(" OR ", context.Orderings.Select(i => $"((DestinationTable.{i.Collation} IS NULL AND StagingTable.{i.SourceName} IS NOT NULL) OR (DestinationTable.{i.Collation} IS NOT NULL AND StagingTable.{i.SourceName} IS NULL) OR DestinationTable.{i.Collation} <> StagingTable.{i.SourceName})")) + ")";

                if (context.Groupings.Count > 0)
                    CachedJoinCondition += " AND (" + string.Join(" AND ", context.Groupings.Select(i => $"((DestinationTable.{i.Collation} IS NULL AND StagingTable.{i.SourceName} IS NULL) OR DestinationTable.{i.Collation} = StagingTable.{i.SourceName})")) + ")";

                if (!string.IsNullOrEmpty(batch.Operation.UpdateMatchedAndFormulaSetting))
                    CachedJoinCondition = CachedJoinCondition + " AND ( " + batch.Operation.UpdateMatchedAndFormulaSetting + " ) ";
            }
            else if (batch.Operation.ActionType == BulkOperationActionType.Delete)
            {
                // Delete uses Context.Commands for the any-differs test and Context.Parameters for
                // the all-equal test, then DeleteMatchedAndFormulaSetting.
                if (context.Commands.Count > 0)
                    CachedJoinCondition += " AND (" + string.Join(" OR ", context.Commands.Select(i => $"((DestinationTable.{i.Collation} IS NULL AND StagingTable.{i.SourceName} IS NOT NULL) OR (DestinationTable.{i.Collation} IS NOT NULL AND StagingTable.{i.SourceName} IS NULL) OR DestinationTable.{i.Collation} <> StagingTable.{i.SourceName})")) + ")";

                if (context.Parameters.Count > 0)
                    CachedJoinCondition += " AND (" + string.Join(" AND ", context.Parameters.Select(i => $"((DestinationTable.{i.Collation} IS NULL AND StagingTable.{i.SourceName} IS NULL) OR DestinationTable.{i.Collation} = StagingTable.{i.SourceName})")) + ")";

                if (!string.IsNullOrEmpty(batch.Operation.DeleteMatchedAndFormulaSetting))
                    CachedJoinCondition = CachedJoinCondition + " AND ( " + batch.Operation.DeleteMatchedAndFormulaSetting + " ) ";
            }
            else if (batch.Operation.ActionType == BulkOperationActionType.Synchronize)
            {
                // Synchronize uses Context.Errors and Context.Results the same way. Insert gets no
                // action-specific part, only the partition condition.
                if (context.Errors.Count > 0)
                    CachedJoinCondition += " AND (" + string.Join(" OR ", context.Errors.Select(i => $"((DestinationTable.{i.Collation} IS NULL AND StagingTable.{i.SourceName} IS NOT NULL) OR (DestinationTable.{i.Collation} IS NOT NULL AND StagingTable.{i.SourceName} IS NULL) OR DestinationTable.{i.Collation} <> StagingTable.{i.SourceName})")) + ")";

                if (context.Results.Count > 0)
                    CachedJoinCondition += " AND (" + string.Join(" AND ", context.Results.Select(i => $"((DestinationTable.{i.Collation} IS NULL AND StagingTable.{i.SourceName} IS NULL) OR DestinationTable.{i.Collation} = StagingTable.{i.SourceName})")) + ")";

                if (!string.IsNullOrEmpty(batch.Operation.SynchronizeMatchedAndFormulaSetting))
                    CachedJoinCondition = CachedJoinCondition + " AND ( " + batch.Operation.SynchronizeMatchedAndFormulaSetting + " ) ";
            }
        }

        return CachedJoinCondition;
    }

    public string ApplyStagingSource(BulkBatch batch, DbCommand command, string commandText)
    {
        // Both paths add parameters to the command as well as rewriting the text, so this must run
        // once for each command text built for the batch.
        commandText = batch.Configuration == BatchOptions.Batch ? BuildInlineStagingSource(batch, command, commandText) : BuildIndexRangeSource(batch, command, commandText);
        return commandText;
    }

    /// <summary>
    /// Each staged row becomes one SELECT of parameters aliased to the columns' SourceName, and the
    /// rows are joined by UNION ALL. Parameters are created here with a type and size but no value;
    /// BindRowParameters supplies the values by name.
    /// </summary>
    public virtual string BuildInlineStagingSource(BulkBatch batch, DbCommand command, string commandText)
    {
        var operation = batch.Operation;
        var listColumns = batch.Operation.ActionType == BulkOperationActionType.Delete ? (operation.Context.Sequences.Count > 0 ? operation.Context.Sequences : operation.Context.Fallbacks) : operation.Context.Overrides;
        var selects = new List<string>();
        var hasNpgsqlDbType = CoreExtensions.HasNpgsqlEnumValueA(command.Connection);

        for (var i1 = batch.EndIndex; i1 <= batch.StartIndex; i1++)
        {
            var query = new List<string>();

            for (var i2 = 0; i2 < listColumns.Count; i2++)
            {
                var column = listColumns[i2];
                // The naming must stay identical to BindRowParameters, or the binder will not find
                // these parameters.
                var columnValue = "@" + batch.Operation.CommandParameterPrefixSetting + (batch.Operation.CommandParameterAddRowIndexSetting ? i1.ToString() : (i1 - batch.EndIndex).ToString()) + "_" + i2 + batch.Operation.CommandParameterSuffix;
                var temp1 = "";
                var temp2 = "";

                // json and jsonb columns wrap the parameter in a CAST: "CAST(@p0_3 AS jsonb) AS
                // Payload".
                if (column.SchemaColumn != null && column.SchemaColumn.DataTypeName != null)
                {
                    if (column.SchemaColumn.DataTypeName.Equals("json", StringComparison.OrdinalIgnoreCase))
                    {
                        temp1 = "CAST(";
                        temp2 = " AS json)";
                    }
                    else if (column.SchemaColumn.DataTypeName.Equals("jsonb", StringComparison.OrdinalIgnoreCase))
                    {
                        temp1 = "CAST(";
                        temp2 = " AS jsonb)";
                    }
                }

                query.Add(temp1 + columnValue + temp2 + " AS " + column.SourceName);

                var param = command.CreateParameter();
                param.ParameterName = columnValue;

                // When HasNpgsqlEnumValueA is false and UsePostgreSqlTimeZone is off, a schema
                // DbType whose text is "26" is set as code 21. Otherwise the schema DbType is
                // used, and when there is none the data type name comes from UdtTypeName.
                if (!hasNpgsqlDbType && !batch.Operation.UsePostgreSqlTimeZone && column.SchemaColumn.DbType != null && column.SchemaColumn.DbType.ToString() == "26")
                {
                    ParameterDbTypeSetter(param, 21);
                }
                else if (column.SchemaColumn.DbType != null)
                {
                    ParameterDbTypeSetter(param, column.SchemaColumn.DbType);
                }
                else
                {
                    DbParameterBinder.SetNpgsqlDataTypeName(param, column.SchemaColumn.UdtTypeName);
                }

                param.Size = column.SchemaColumn.Size;

                command.Parameters.Add(param);
            }

            var select = "SELECT " + string.Join(", ", query);
            selects.Add(select);
        }

        // Two rows of columns A and B with prefix "p" give "SELECT @p0_0 AS A, @p0_1 AS B", then a
        // line break and "UNION ALL SELECT @p1_0 AS A, @p1_1 AS B".
        var select1 = string.Join(Environment.NewLine + "UNION ALL ", selects);

        // Deduplication applies to every action except a plain Insert, which gets it only with
        // InsertIfNotExists or an insert key or staging filter formula. It also needs
        // AllowDuplicateKeysSetting and at least one key in Context.Warnings, whose SourceName
        // values form the PARTITION BY list.
        if (operation.ActionType != BulkOperationActionType.Insert || operation.InsertIfNotExists || !string.IsNullOrEmpty(operation.InsertPrimaryKeyAndFormulaSetting) || !string.IsNullOrEmpty(operation.InsertStagingTableFilterFormulaSetting))
        {
            if (operation.AllowDuplicateKeysSetting && operation.Context.Warnings.Count > 0)
            {
                select1 = RowNumberDedupeTemplate.Replace("@(Model.StagingTableTemplate)", select1)
                    .Replace("@(Model.PrimaryKeysName)", string.Join(",", operation.Context.Warnings.Select(c => c.SourceName)));
            }
        }

        // Replace fills every occurrence, so templates that read the staging rows twice embed the
        // same SELECT twice and share its parameters.
        commandText = commandText.Replace("@(Model.StagingTable)", select1);
        return commandText;
    }

    /// <summary>
    /// Reads staged rows from the temporary table named by batch.TableName, limited to an inclusive
    /// ZZZ_Index range. The bounds are parameters added here without values and set later by
    /// BindIndexRangeParameters or BindFullRangeParameters.
    /// </summary>
    public string BuildIndexRangeSource(BulkBatch batch, DbCommand command, string commandText)
    {
        var operation = batch.Operation;
        var parameterStart = "@" + operation.CommandParameterPrefixSetting + (operation.CommandParameterAddRowIndexSetting ? batch.EndIndex.ToString() + "_" : "") + "IndexStart" + operation.CommandParameterSuffix;
        var parameterEnd = "@" + operation.CommandParameterPrefixSetting + (operation.CommandParameterAddRowIndexSetting ? batch.EndIndex.ToString() + "_" : "") + "IndexEnd" + operation.CommandParameterSuffix;

        var select = SelectIndexRangeTemplate;

        if (operation.ActionType != BulkOperationActionType.Insert || operation.InsertIfNotExists || !string.IsNullOrEmpty(operation.InsertPrimaryKeyAndFormulaSetting) || !string.IsNullOrEmpty(operation.InsertStagingTableFilterFormulaSetting))
        {
            if (operation.AllowDuplicateKeysSetting && operation.Context.Warnings.Count > 0)
            {
                // The dedupe wrapper goes in before the table name and bounds are substituted; the
                // replacements below run over the whole text, so they reach the wrapped query too.
                select = RowNumberDedupeTemplate.Replace("@(Model.StagingTableTemplate)", select)
                    .Replace("@(Model.PrimaryKeysName)", string.Join(",", operation.Context.Warnings.Select(c => c.SourceName)));
            }
        }

        commandText = commandText.Replace("@(Model.StagingTable)", select)
            .Replace("@(Model.TemporaryTableName)", batch.TableName)
            .Replace("@(Model.IndexStart)", parameterStart)
            .Replace("@(Model.IndexEnd)", parameterEnd);

        // Both bounds are Int32 parameters, matching the integer ZZZ_Index they are compared with.
        var indexParameter = command.CreateParameter();
        indexParameter.ParameterName = parameterStart;
        indexParameter.DbType = DbType.Int32;
        command.Parameters.Add(indexParameter);
        var indexParameterEnd = command.CreateParameter();
        indexParameterEnd.ParameterName = parameterEnd;
        indexParameterEnd.DbType = DbType.Int32;
        command.Parameters.Add(indexParameterEnd);
        return commandText;
    }

    /// <summary>
    /// Removes, or soft-deletes, destination rows whose key has no match among the staged rows.
    /// When SynchronizeSoftDeleteFormula is set, it emits an UPDATE that applies that formula
    /// instead of a DELETE. Unlike the other builders it is not cached and it appends to the
    /// command.
    /// </summary>
    public void BuildSoftDeleteCommand(BulkBatch batch, DbCommand command)
    {
        var operation = batch.Operation;
        var isSoftDelete = !string.IsNullOrEmpty(batch.Operation.SynchronizeSoftDeleteFormula);
        var deleteAsOutput = operation.RequiresRowsAffected;
        var hasAnotherDeleteSubset = operation.Context.Notices.Count > 0 || !string.IsNullOrEmpty(operation.ColumnSynchronizeDeleteKeySubsetFormulaSetting);

        if (isSoftDelete && deleteAsOutput)
        {
            throw new Exception("Oops! some options such as `Audit`, `UseRowAffected` are not yet compatible with `SynchronizeSoftDeleteFormula`.");
        }

        // Soft delete picks an UPDATE, with or without the subset, and never returns rows. Hard
        // delete picks a DELETE, with or without the subset, each with a RETURNING form for rows
        // affected. The subset applies when Context.Notices has entries or a subset formula is
        // set.
        var updateDelete = isSoftDelete
            ? (hasAnotherDeleteSubset ? UpdateWithSubsetTemplate : UpdateNotExistsTemplate)
            : hasAnotherDeleteSubset
                ? (deleteAsOutput ? DeleteWithSubsetReturningTemplate : DeleteWithSubsetTemplate)
                : (deleteAsOutput ? DeleteNotExistsReturningTemplate : DeleteNotExistsTemplate);

        // BuildPrimaryKeyJoin returns the cached string. Strings are immutable, so the append
        // below changes only this local copy, not CachedSynchronizePrimaryKeyJoin.
        var primaryKey = BuildPrimaryKeyJoin(batch);

        if (operation.ActionType == BulkOperationActionType.Synchronize)
        {
            if (!string.IsNullOrEmpty(batch.Operation.SynchronizePrimaryKeyAndFormulaDelete))
            {
                primaryKey += " AND ( " + batch.Operation.SynchronizePrimaryKeyAndFormulaDelete + " )";
            }
        }

        if (isSoftDelete)
        {
            updateDelete = updateDelete.Replace("@(Model.Formula)", batch.Operation.SynchronizeSoftDeleteFormula);
        }

        // A destination filter formula becomes " AND ( formula )" after the key tests; with none,
        // the placeholder is removed.
        updateDelete = updateDelete.Replace("@(Model.DestinationTableName)", operation.Context.MappedName)
            .Replace("@(Model.PrimaryKeyStagingJoin)", primaryKey)
            .Replace("@(Model.DestinationTableFilterFormula)", string.IsNullOrEmpty(operation.SynchronizeDeleteDestinationTableFilterFormula) ? "" : " AND ( " + operation.SynchronizeDeleteDestinationTableFilterFormula + " )");

        if (hasAnotherDeleteSubset)
        {
            updateDelete = updateDelete.Replace("@(Model.PrimaryKeyStagingJoinSubset)", BuildSubsetFilter(batch));
        }

        // In the subset templates the NOT EXISTS and EXISTS subqueries both receive this one
        // staging source, and its parameters are added once.
        updateDelete = ApplyStagingSource(batch, command, updateDelete);

        if (deleteAsOutput)
        {
            updateDelete = updateDelete.Replace("@(Model.OutputDeleted)", BuildOutputDeletedColumns(batch));
        }

        command.CommandText += updateDelete;
    }

    /// <summary>
    /// Appends the staging-table DDL. Outside the SQL Azure case it is CREATE TEMP TABLE ... AS
    /// SELECT ... FROM the destination LIMIT 0, which takes column types from the selected
    /// expressions and copies no rows.
    /// </summary>
    public void CreateTemporaryTable(BulkBatch batch, DbCommand command)
    {
        var commandText = batch.Operation.Context.TargetTable.IsSqlAzure ? CreateTempTableWithPrimaryKeyTemplate : CreateTempTableTemplate;

        // Column expressions come from BuildKeyColumnList; the PK placeholder gets the table name
        // without dots, as the keyed template's constraint name needs one identifier.
        commandText = commandText.Replace("@(Model.TemporaryTableName)", batch.TableName)
            .Replace("@(Model.TemporaryTableNamePK)", batch.TableName.Replace(".", ""))
            .Replace("@(Model.TemporaryTableColumnCreate)", BuildKeyColumnList(batch))
            .Replace("@(Model.DestinationTableName)", batch.Operation.Context.MappedName);

        command.CommandText += commandText;
    }

    /// <summary>
    /// Appends a DROP TABLE for batch.TableName, so it can follow the batch's other statements in
    /// one command.
    /// </summary>
    public void DropTemporaryTable(BulkBatch batch, DbCommand command)
    {
        var commandText = DropTempTableTemplate;
        commandText = commandText.Replace("@(Model.TemporaryTableName)", batch.TableName);
        command.CommandText += commandText;
    }
}
