/*
 * Builds the SQL text that a bulk batch needs: the temporary table's CREATE and cleanup
 * statements, the key join conditions for each action, the staging column lists, the not-matched
 * filters and the SET list of an update. Each Build method first checks a string field on the
 * builder and composes text only when that field is empty (or null, in BuildNotMatchedCondition),
 * so the first call on an instance fixes the text and later calls return it even if the batch
 * differs. The create and cleanup text keep the @(Model.TemporaryTableName) placeholder
 * unreplaced; only the column placeholder is filled in here. BuildPrimaryKeyCondition and
 * GetPrimaryKeyFormula work together, the first choosing per action whether each key column goes
 * through the second. Action types a method does not handle end in a thrown Exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using GarbeNia;
using GarbeNia.Internal.InformationSchema;

internal partial class BulkCommandBuilder2
{
    /// <summary>
    /// Composes the text once and stores it in CreateTableSql, so a later call with different
    /// includeDeletedColumns or includeInsertedColumns flags still gets the first call's text back.
    /// </summary>
    public string BuildTempTableCreateSql(BulkBatch bulk, bool includeDeletedColumns, bool includeInsertedColumns)
    {
        // CREATE
        if (string.IsNullOrEmpty(this.CreateTableSql))
        {
            // Three variants. The IsSqlAzure branch adds a clustered primary key on ZZZ_Index. The
            // UseTableVariable branch declares a table variable, where the extra leading @ makes the
            // substituted name a variable name. Otherwise a plain table is created.
            string sql = (bulk.Operation.Context.InformationSchemaTable.IsSqlAzure) ? "CREATE TABLE @(Model.TemporaryTableName) ( @(Model.TemporaryTableColumnCreate) CONSTRAINT [PK_@(Model.TemporaryTableNamePK)] PRIMARY KEY CLUSTERED ( ZZZ_Index ASC) );" :
                         (bulk.Operation.Context.InformationSchemaTable.UseTableVariable) ? "DECLARE @@(Model.TemporaryTableName) TABLE ( @(Model.TemporaryTableColumnCreate) );" :
                         "CREATE TABLE @(Model.TemporaryTableName) ( @(Model.TemporaryTableColumnCreate) );";

            // The order of entries added to this list is the column order of the declared table:
            // [$action], ZZZ_Index, then deleted columns, then inserted columns.
            List<string> columns = new List<string>();

            // Always the first column, whatever flags are passed.
            columns.Add("[$action] VARCHAR(100) NULL");

            // ZZZ_Index
            columns.Add(bulk.Operation.Context.InformationSchemaTable.IsSqlAzure ? "ZZZ_Index INT NOT NULL" : "ZZZ_Index INT NULL");

            // No deleted columns are added when OutputDeletedColumns is null, even if the flag is set.
            if (includeDeletedColumns)
            {
                // A null OutputDeletedColumns adds nothing here, so the table then has no
                // deleted-side columns at all.
                if (bulk.Operation.Context.OutputDeletedColumns != null)
                {
                    // When UseDeletedMarker is set, a single ZZZ_Deleted marker is used even if OutputDeletedColumns lists
                    // columns. An empty OutputDeletedColumns also falls back to that marker.
                    if (bulk.Operation.Context.UseDeletedMarker)
                    {
                        columns.Add("ZZZ_Deleted INT NULL");
                    }
                    else if (bulk.Operation.Context.OutputDeletedColumns.Count > 0)
                    {
                        // Adds one declaration per deleted output column, in the list's order.
                        columns.AddRange(bulk.Operation.Context.OutputDeletedColumns.Select<ColumnMapping2, string>(DelegateCache.SelectorFactory.DeletedColumnDeclaration));
                    }
                    else
                    {
                        columns.Add("ZZZ_Deleted INT NULL");
                    }
                }
            }

            // Handled after the deleted block, so inserted-side columns always follow deleted-side
            // ones in the declaration.
            if (includeInsertedColumns)
            {
                // As on the deleted side, a null OutputInsertedColumns adds nothing, and this
                // holds in the UseDeletedMarker case too.
                if (bulk.Operation.Context.OutputInsertedColumns != null)
                {
                    // When UseDeletedMarker is set, the inserted columns come from StagingInsertedColumns rather than from
                    // OutputInsertedColumns.
                    if (bulk.Operation.Context.UseDeletedMarker)
                    {
                        // One declaration per entry of StagingInsertedColumns, which is a list of
                        // Column rather than ColumnMapping2, so a different selector is used.
                        columns.AddRange(bulk.Operation.Context.StagingInsertedColumns.Select<Column, string>(DelegateCache.SelectorFactory.InsertedSchemaColumnDeclaration));
                    }
                    else if (bulk.Operation.Context.OutputInsertedColumns.Count > 0)
                    {
                        columns.AddRange(bulk.Operation.Context.OutputInsertedColumns.Select<ColumnMapping2, string>(DelegateCache.SelectorFactory.InsertedColumnDeclaration));
                    }
                    else
                    {
                        // An empty OutputInsertedColumns adds a single ZZZ_Inserted marker, the
                        // counterpart of the ZZZ_Deleted fallback above.
                        columns.Add("ZZZ_Inserted INT NULL");
                    }
                }
            }

            // The columns are joined with ", ". With no output columns this gives "[$action]
            // VARCHAR(100) NULL, ZZZ_Index INT NULL", with ZZZ_Index NOT NULL in the IsSqlAzure case.
            sql = sql.Replace("@(Model.TemporaryTableColumnCreate)", string.Join(", ", columns));
            // Stored so later calls skip the whole build; the table name placeholder is still
            // present in this text.
            this.CreateTableSql = sql;
        }

        return this.CreateTableSql;
    }

    /// <summary>
    /// Composed on the first call and kept in CleanupSql; the bulk argument is read only on that
    /// call.
    /// </summary>
    public string BuildTempTableCleanupSql(BulkBatch bulk)
    {
        // DROP
        if (string.IsNullOrEmpty(this.CleanupSql))
        {
            // A table variable cannot be dropped, so in the UseTableVariable case its rows are deleted instead.
            string sql = (bulk.Operation.Context.InformationSchemaTable.UseTableVariable) ? "DELETE FROM @@(Model.TemporaryTableName);" : "DROP TABLE @(Model.TemporaryTableName);";
            this.CleanupSql = sql;
        }
        return this.CleanupSql;
    }

    /// <summary>
    /// Each action type keeps its own field, so a builder can hold Insert, Update, Delete, Merge
    /// and Synchronize conditions at the same time. With no key columns and no extra formula the
    /// result is an empty string, which is not kept, so it is rebuilt on each call.
    /// </summary>
    public string BuildPrimaryKeyCondition(BulkBatch bulk)
    {
        // Composite keys compare null-safely, honouring per-action key formulas.
        Func<ColumnMapping2, string> nullSafeKey = column => GetPrimaryKeyFormula(bulk, column);

        // $IDENTIFIER with Primary Key
        if (bulk.Operation.ActionType == BulkOperationActionType.Insert)
        {
            if (string.IsNullOrEmpty(this.InsertPrimaryKeyCondition))
            {
                // Only with more than one key column and DisablePrimaryKeyNullCheck unset does
                // each column go through GetPrimaryKeyFormula; a single key column, or the check
                // disabled, uses the per-action selector, so mapping formulas are not consulted
                // then.
                if (!bulk.Operation.DisablePrimaryKeyNullCheck && bulk.Operation.Context.PrimaryKeyColumns.Count > 1)
                {
                    // For keys A and B this gives "<A condition> AND <B condition>", each from
                    // GetPrimaryKeyFormula.
                    this.InsertPrimaryKeyCondition = string.Join(" AND ", bulk.Operation.Context.PrimaryKeyColumns.Select<ColumnMapping2, string>(nullSafeKey));
                }
                else
                {
                    this.InsertPrimaryKeyCondition = string.Join(" AND ", bulk.Operation.Context.PrimaryKeyColumns.Select<ColumnMapping2, string>(DelegateCache.SelectorFactory.InsertKeyEquality));
                }

                if (!string.IsNullOrEmpty(bulk.Operation.InsertPrimaryKeyAndFormula))
                {
                    // The user formula is appended in parentheses, for example "<keys> AND ( x > 0
                    // )". With an empty key list the result begins with " AND (".
                    this.InsertPrimaryKeyCondition += " AND ( " + bulk.Operation.InsertPrimaryKeyAndFormula + " )";
                }
            }

            return this.InsertPrimaryKeyCondition;
        }
        else if (bulk.Operation.ActionType == BulkOperationActionType.Update)
        {
            // Same steps as the Insert branch, reading the Update fields and selector.
            if (string.IsNullOrEmpty(this.UpdatePrimaryKeyCondition))
            {
                if (!bulk.Operation.DisablePrimaryKeyNullCheck && bulk.Operation.Context.PrimaryKeyColumns.Count > 1)
                {
                    this.UpdatePrimaryKeyCondition = string.Join(" AND ", bulk.Operation.Context.PrimaryKeyColumns.Select<ColumnMapping2, string>(nullSafeKey));
                }
                else
                {
                    this.UpdatePrimaryKeyCondition = string.Join(" AND ", bulk.Operation.Context.PrimaryKeyColumns.Select<ColumnMapping2, string>(DelegateCache.SelectorFactory.UpdateKeyEquality));
                }

                if (!string.IsNullOrEmpty(bulk.Operation.UpdatePrimaryKeyAndFormula))
                {
                    this.UpdatePrimaryKeyCondition += " AND ( " + bulk.Operation.UpdatePrimaryKeyAndFormula + " )";
                }
            }

            return this.UpdatePrimaryKeyCondition;
        }
        else if (bulk.Operation.ActionType == BulkOperationActionType.Delete)
        {
            // Same steps as the Insert branch, reading the Delete fields and selector.
            if (string.IsNullOrEmpty(this.DeletePrimaryKeyCondition))
            {
                if (!bulk.Operation.DisablePrimaryKeyNullCheck && bulk.Operation.Context.PrimaryKeyColumns.Count > 1)
                {
                    this.DeletePrimaryKeyCondition = string.Join(" AND ", bulk.Operation.Context.PrimaryKeyColumns.Select<ColumnMapping2, string>(nullSafeKey));
                }
                else
                {
                    this.DeletePrimaryKeyCondition = string.Join(" AND ", bulk.Operation.Context.PrimaryKeyColumns.Select<ColumnMapping2, string>(DelegateCache.SelectorFactory.DeleteKeyEquality));
                }

                if (!string.IsNullOrEmpty(bulk.Operation.DeletePrimaryKeyAndFormula))
                {
                    this.DeletePrimaryKeyCondition += " AND ( " + bulk.Operation.DeletePrimaryKeyAndFormula + " )";
                }
            }

            return this.DeletePrimaryKeyCondition;
        }
        else if (bulk.Operation.ActionType == BulkOperationActionType.Merge)
        {
            // Same steps as the Insert branch, reading the Merge fields and selector.
            if (string.IsNullOrEmpty(this.MergePrimaryKeyCondition))
            {
                if (!bulk.Operation.DisablePrimaryKeyNullCheck && bulk.Operation.Context.PrimaryKeyColumns.Count > 1)
                {
                    this.MergePrimaryKeyCondition = string.Join(" AND ", bulk.Operation.Context.PrimaryKeyColumns.Select<ColumnMapping2, string>(nullSafeKey));
                }
                else
                {
                    this.MergePrimaryKeyCondition = string.Join(" AND ", bulk.Operation.Context.PrimaryKeyColumns.Select<ColumnMapping2, string>(DelegateCache.SelectorFactory.MergeKeyEquality));
                }

                if (!string.IsNullOrEmpty(bulk.Operation.MergePrimaryKeyAndFormula))
                {
                    this.MergePrimaryKeyCondition += " AND ( " + bulk.Operation.MergePrimaryKeyAndFormula + " )";
                }
            }

            return this.MergePrimaryKeyCondition;
        }
        else if (bulk.Operation.ActionType == BulkOperationActionType.Synchronize)
        {
            // Unlike the other actions, Synchronize appends no extra user formula to its key
            // condition.
            if (string.IsNullOrEmpty(this.SynchronizePrimaryKeyCondition))
            {
                if (!bulk.Operation.DisablePrimaryKeyNullCheck && bulk.Operation.Context.PrimaryKeyColumns.Count > 1)
                {
                    this.SynchronizePrimaryKeyCondition = string.Join(" AND ", bulk.Operation.Context.PrimaryKeyColumns.Select<ColumnMapping2, string>(nullSafeKey));
                }
                else
                {
                    this.SynchronizePrimaryKeyCondition = string.Join(" AND ", bulk.Operation.Context.PrimaryKeyColumns.Select<ColumnMapping2, string>(DelegateCache.SelectorFactory.SynchronizeKeyEquality));
                }
            }

            return this.SynchronizePrimaryKeyCondition;
        }

        // Reached for any action type not matched above.
        throw new Exception("Unsupported Action!!!");
    }

    /// <summary>
    /// Insert has no per-property formula branch, so for Insert this always falls back to ColumnNameFormatter.FormatAndCondition.
    /// </summary>
    public string GetPrimaryKeyFormula(BulkBatch bulk, ColumnMapping2 property)
    {
        // Stays empty for Insert and for any action type not listed below, which leads to the
        // default condition.
        string jsonIdentifierKeyFormula = "";

        // A column with no Mapping never has a per-action formula and always gets the default
        // condition.
        if (property.Mapping != null)
        {
            if (bulk.Operation.ActionType == BulkOperationActionType.Delete)
            {
                jsonIdentifierKeyFormula = property.Mapping.FormulaPrimaryKeyDelete;
            }
            else if (bulk.Operation.ActionType == BulkOperationActionType.Merge)
            {
                jsonIdentifierKeyFormula = property.Mapping.FormulaPrimaryKeyMerge;
            }
            else if (bulk.Operation.ActionType == BulkOperationActionType.Update)
            {
                jsonIdentifierKeyFormula = property.Mapping.FormulaPrimaryKeyUpdate;
            }
            else if (bulk.Operation.ActionType == BulkOperationActionType.Synchronize)
            {
                jsonIdentifierKeyFormula = property.Mapping.FormulaPrimaryKeySynchronize;
            }
        }

        string syntax;

        // A null formula from the Mapping counts as empty here too.
        if (string.IsNullOrEmpty(jsonIdentifierKeyFormula))
        {
            // The same formatter is used for subset columns in BuildSourceKeyCondition.
            syntax = ColumnNameFormatter.FormatAndCondition(property);
        }
        else
        {
            // A per-action formula replaces the default comparison and is compared against the
            // destination column named by EscapedName.
            syntax = $"DestinationTable.{property.EscapedName} = {jsonIdentifierKeyFormula}";
        }

        // Only reached through BuildPrimaryKeyCondition when there is more than one key column and
        // the null check is on.
        return syntax;
    }

    /// <summary>
    /// Valid only for Synchronize; any other action throws before the cached field is even looked
    /// at.
    /// </summary>
    public string BuildSourceKeyCondition(BulkBatch bulk)
    {
        if (bulk.Operation.ActionType != BulkOperationActionType.Synchronize)
        {
            throw new Exception("Unsupported Action!!!");
        }

        // Kept in SourceKeyCondition once non-empty; an empty result, such as with no subset
        // columns and no formula, is rebuilt on each call.
        if (string.IsNullOrEmpty(this.SourceKeyCondition))
        {
            // A non-empty ColumnSynchronizeDeleteKeySubsetFormula replaces the generated condition entirely.
            if (!string.IsNullOrEmpty(bulk.Operation.ColumnSynchronizeDeleteKeySubsetFormula))
            {
                this.SourceKeyCondition = bulk.Operation.ColumnSynchronizeDeleteKeySubsetFormula;
            }
            else if (bulk.Operation.Context.SubsetColumns.Count > 1)
            {
                // With more than one subset column each goes through
                // ColumnNameFormatter.FormatAndCondition, the same rule GetPrimaryKeyFormula uses
                // by default.
                this.SourceKeyCondition = string.Join(" AND ", bulk.Operation.Context.SubsetColumns.Select<ColumnMapping2, string>(ColumnNameFormatter.FormatAndCondition));
            }
            else
            {
                // Zero or one subset column uses the SubsetKeyEquality selector; zero columns
                // joins to an empty string.
                this.SourceKeyCondition = string.Join(" AND ", bulk.Operation.Context.SubsetColumns.Select<ColumnMapping2, string>(DelegateCache.SelectorFactory.SubsetKeyEquality));
            }
        }

        return this.SourceKeyCondition;
    }

    /// <summary>
    /// Delete has its own field. Every other action type, not only Insert, reads and fills the
    /// single InsertStagingColumnList.
    /// </summary>
    public string BuildColumnList(BulkBatch bulk)
    {
        if (bulk.Operation.ActionType == BulkOperationActionType.Delete)
        {
            if (string.IsNullOrEmpty(this.DeleteColumnList))
            {
                // Explicit delete columns in DeleteKeyColumns take precedence. DeleteColumns is used only when DeleteKeyColumns is
                // empty.
                List<ColumnMapping2> deleteColumns = bulk.Operation.Context.DeleteKeyColumns.Count > 0 ? bulk.Operation.Context.DeleteKeyColumns : bulk.Operation.Context.DeleteColumns;
                // Names are joined with ", " in the list's order, for example "A, B".
                this.DeleteColumnList = string.Join(", ", deleteColumns.Select<ColumnMapping2, string>(DelegateCache.SelectorFactory.DeleteColumnName));
            }

            return this.DeleteColumnList;
        }

        // Built from InputColumns, so its content does not depend on which non-Delete action calls
        // first.
        if (string.IsNullOrEmpty(this.InsertStagingColumnList))
        {
            this.InsertStagingColumnList = string.Join(", ", bulk.Operation.Context.InputColumns.Select<ColumnMapping2, string>(DelegateCache.SelectorFactory.InsertColumnName));
        }

        return this.InsertStagingColumnList;
    }

    /// <summary>
    /// Shares the DeleteColumnList and InsertStagingColumnList cache fields with BuildColumnList.
    /// Whichever method runs first on an instance fixes the text both return, even though their
    /// selectors differ.
    /// </summary>
    public string BuildColumnListCopy(BulkBatch bulk)
    {
        // Same precedence of DeleteKeyColumns over DeleteColumns as BuildColumnList.
        if (bulk.Operation.ActionType == BulkOperationActionType.Delete)
        {
            if (string.IsNullOrEmpty(this.DeleteColumnList))
            {
                List<ColumnMapping2> deleteColumns = bulk.Operation.Context.DeleteKeyColumns.Count > 0 ? bulk.Operation.Context.DeleteKeyColumns : bulk.Operation.Context.DeleteColumns;
                // Uses the copy-specific selector, but only when the shared field is still empty.
                this.DeleteColumnList = string.Join(", ", deleteColumns.Select<ColumnMapping2, string>(DelegateCache.SelectorFactory.DeleteColumnNameForCopy));
            }

            return this.DeleteColumnList;
        }

        if (string.IsNullOrEmpty(this.InsertStagingColumnList))
        {
            // Likewise uses the copy-specific selector only on a still-empty shared field.
            this.InsertStagingColumnList = string.Join(", ", bulk.Operation.Context.InputColumns.Select<ColumnMapping2, string>(DelegateCache.SelectorFactory.InsertColumnNameForCopy));
        }

        return this.InsertStagingColumnList;
    }

    /// <summary>
    /// Handles Insert, Merge and Synchronize; Update, Delete and any other action throw.
    /// </summary>
    public string BuildNotMatchedCondition(BulkBatch bulk)
    {
        if (bulk.Operation.ActionType == BulkOperationActionType.Insert)
        {
            // The check is for null rather than empty, so the empty string stored below counts as
            // built and is not recomputed.
            if (this.InsertNotMatchedFilter == null)
            {
                // The row-number filter is emitted only when EnableRowNumber is set, there is at least one key
                // column, and every key column satisfies the closure predicate. Otherwise only the
                // user formula, if any, is used.
                if (bulk.Operation.EnableRowNumber && bulk.Operation.Context.PrimaryKeyColumns.Count > 0)
                {
                    // With InsertKeepIdentity the key columns are tested against all columns, else
                    // against the input columns.
                    var sentColumns = (bulk.Operation.ActionType == BulkOperationActionType.Insert && bulk.Operation.InsertKeepIdentity) ? bulk.Operation.Context.AllColumns : bulk.Operation.Context.InputColumns;

                    // The row-number filter needs every key column to be found by Contains in the
                    // chosen list; one key column missing from it leaves the filter out.
                    if (bulk.Operation.Context.PrimaryKeyColumns.All(sentColumns.Contains))
                    {
                        StringBuilder sb = new StringBuilder();
                        // AppendLine adds a line break after each piece, giving " AND
                        // (ZZZ_Row_Number = 1 OR (", the key tests joined with " AND ", then "))".
                        sb.AppendLine(" AND (ZZZ_Row_Number = 1 OR (");
                        sb.AppendLine(string.Join(" AND ", bulk.Operation.Context.PrimaryKeyColumns.Select<ColumnMapping2, string>(DelegateCache.SelectorFactory.InsertKeyIsNull)));
                        sb.AppendLine("))");
                        this.InsertNotMatchedFilter = sb.ToString();
                    }
                }

                if (!string.IsNullOrEmpty(bulk.Operation.InsertNotMatchedAndFormula))
                {
                    // When no row-number filter was built the field is null, and concatenation
                    // treats it as empty, giving " AND ( <formula> ) ".
                    this.InsertNotMatchedFilter = this.InsertNotMatchedFilter + " AND ( " + bulk.Operation.InsertNotMatchedAndFormula + " ) ";
                }
                else
                {
                    // Turns a still-null field into an empty string so the null check above treats
                    // the work as done.
                    this.InsertNotMatchedFilter = this.InsertNotMatchedFilter ?? "";
                }
            }

            return this.InsertNotMatchedFilter;
        }

        if (bulk.Operation.ActionType == BulkOperationActionType.Merge)
        {
            // Same steps as the Insert branch, reading the Merge flags, formula and MergeKeyIsNull
            // selector.
            if (this.MergeNotMatchedFilter == null)
            {
                if (bulk.Operation.EnableRowNumber && bulk.Operation.Context.PrimaryKeyColumns.Count > 0)
                {
                    // MergeKeepIdentity selects all columns, the same way InsertKeepIdentity does.
                    var sentColumns = (bulk.Operation.ActionType == BulkOperationActionType.Merge && bulk.Operation.MergeKeepIdentity) ? bulk.Operation.Context.AllColumns : bulk.Operation.Context.InputColumns;

                    if (bulk.Operation.Context.PrimaryKeyColumns.All(sentColumns.Contains))
                    {
                        StringBuilder sb = new StringBuilder();
                        sb.AppendLine(" AND (ZZZ_Row_Number = 1 OR (");
                        sb.AppendLine(string.Join(" AND ", bulk.Operation.Context.PrimaryKeyColumns.Select<ColumnMapping2, string>(DelegateCache.SelectorFactory.MergeKeyIsNull)));
                        sb.AppendLine("))");
                        this.MergeNotMatchedFilter = sb.ToString();
                    }
                }

                if (!string.IsNullOrEmpty(bulk.Operation.MergeNotMatchedAndFormula))
                {
                    this.MergeNotMatchedFilter = this.MergeNotMatchedFilter + " AND ( " + bulk.Operation.MergeNotMatchedAndFormula + " ) ";
                }
                else
                {
                    this.MergeNotMatchedFilter = this.MergeNotMatchedFilter ?? "";
                }
            }

            return this.MergeNotMatchedFilter;
        }

        if (bulk.Operation.ActionType == BulkOperationActionType.Synchronize)
        {
            // Same steps as the Insert branch, reading the Synchronize flags, formula and
            // SynchronizeKeyIsNull selector.
            if (this.SynchronizeNotMatchedFilter == null)
            {
                if (bulk.Operation.EnableRowNumber && bulk.Operation.Context.PrimaryKeyColumns.Count > 0)
                {
                    // SynchronizeKeepIdentity selects all columns, the same way InsertKeepIdentity does.
                    var sentColumns = (bulk.Operation.ActionType == BulkOperationActionType.Synchronize && bulk.Operation.SynchronizeKeepIdentity) ? bulk.Operation.Context.AllColumns : bulk.Operation.Context.InputColumns;

                    if (bulk.Operation.Context.PrimaryKeyColumns.All(sentColumns.Contains))
                    {
                        StringBuilder sb = new StringBuilder();
                        sb.AppendLine(" AND (ZZZ_Row_Number = 1 OR (");
                        sb.AppendLine(string.Join(" AND ", bulk.Operation.Context.PrimaryKeyColumns.Select<ColumnMapping2, string>(DelegateCache.SelectorFactory.SynchronizeKeyIsNull)));
                        sb.AppendLine("))");
                        this.SynchronizeNotMatchedFilter = sb.ToString();
                    }
                }

                if (!string.IsNullOrEmpty(bulk.Operation.SynchronizeNotMatchedAndFormula))
                {
                    this.SynchronizeNotMatchedFilter = this.SynchronizeNotMatchedFilter + " AND ( " + bulk.Operation.SynchronizeNotMatchedAndFormula + " ) ";
                }
                else
                {
                    this.SynchronizeNotMatchedFilter = this.SynchronizeNotMatchedFilter ?? "";
                }
            }

            return this.SynchronizeNotMatchedFilter;
        }

        // Reached for Update, Delete and any other action type.
        throw new Exception("Unsupported Action!!!");
    }

    /// <summary>
    /// The SET list of an update: each update column not ignored for the action, set from its
    /// formula, a COALESCE when asked, or the staging value.
    /// </summary>
    public string BuildComputedColumnList(BulkBatch bulk)
    {
        // Captured by both lambdas below, which read it when the list is built.
        var operation = bulk.Operation;

        // A column is left out when either its own ignore flag or its Mapping's flag for the
        // current action is set; Insert, Delete and any other action keep every column.
        Func<ColumnMapping2, bool> isUpdated = column =>
        {
            switch (operation.ActionType)
            {
                case BulkOperationActionType.Update:
                    return !column.IgnoreOnUpdate && (column.Mapping == null || !column.Mapping.IgnoreOnUpdate);
                case BulkOperationActionType.Merge:
                    return !column.IgnoreOnMergeUpdate && (column.Mapping == null || !column.Mapping.IgnoreOnMergeUpdate);
                case BulkOperationActionType.Synchronize:
                    return !column.IgnoreOnSynchronizeUpdate && (column.Mapping == null || !column.Mapping.IgnoreOnSynchronizeUpdate);
                default:
                    return true;
            }
        };

        // Precedence is a non-empty ResolvedFormulaUpdate, then a COALESCE keeping the destination
        // value when the staging value is null, then a COALESCE filling only a null destination,
        // then a plain assignment.
        Func<ColumnMapping2, string> setValue = column =>
        {
            var destination = "DestinationTable." + column.EscapedName;
            var staging = "StagingTable." + column.StagingName;

            // A formula wins over all COALESCE flags, so those flags have no effect on a column
            // with one.
            if (column.Mapping != null && !string.IsNullOrEmpty(column.Mapping.ResolvedFormulaUpdate))
            {
                return destination + " = " + column.Mapping.ResolvedFormulaUpdate;
            }

            var actionType = operation.ActionType;
            // The UpdateIfNotNull formula type applies whatever the action; the other flags count
            // only for their own action, at either the operation or the column level.
            bool useCoalesce = (column.Mapping != null && column.Mapping.FormulaType == ColumnMappingFormulaType.UpdateIfNotNull)
                || (actionType == BulkOperationActionType.Update && (operation.OnUpdateUseCoalesce || column.CoalesceOnUpdate))
                || (actionType == BulkOperationActionType.Merge && (operation.OnMergeUpdateUseCoalesce || column.CoalesceOnMergeUpdate))
                || (actionType == BulkOperationActionType.Synchronize && (operation.OnSynchronizeUpdateUseCoalesce || column.CoalesceOnSynchronizeUpdate));
            if (useCoalesce)
            {
                // For column Name with a null staging value, "DestinationTable.Name =
                // COALESCE(StagingTable.Name, DestinationTable.Name)" leaves the stored value as
                // it was.
                return destination + " = COALESCE(" + staging + ", " + destination + ")";
            }

            bool useCoalesceDestination = (actionType == BulkOperationActionType.Update && (operation.OnUpdateUseCoalesceDestination || column.CoalesceDestinationOnUpdate))
                || (actionType == BulkOperationActionType.Merge && (operation.OnMergeUpdateUseCoalesceDestination || column.CoalesceDestinationOnMergeUpdate))
                || (actionType == BulkOperationActionType.Synchronize && (operation.OnSynchronizeUpdateUseCoalesceDestination || column.CoalesceDestinationOnSynchronizeUpdate));
            if (useCoalesceDestination)
            {
                // Checked only when the first COALESCE does not apply, so with both flags set the
                // staging value takes precedence.
                return destination + " = COALESCE(" + destination + ", " + staging + ")";
            }

            return destination + " = " + staging;
        };

        // An empty result is not cached and is recomputed on each call.
        if (string.IsNullOrEmpty(this.ComputedColumnList))
        {
            // Assignments follow the order of UpdateColumns, joined with ", "; no updatable
            // columns gives an empty string.
            this.ComputedColumnList = string.Join(", ", operation.Context.UpdateColumns.Where(isUpdated).Select(setValue));
        }

        return this.ComputedColumnList;
    }
}
