/*
 * Builds SQL text fragments for a bulk operation from the column mappings in its context. It
 * covers the staging column definition list, the extra WHERE conditions for insert, merge and
 * synchronize, and the update assignment list. Each fragment is computed once and stored in a
 * Cached* field on this builder, so later calls return the stored text. Nested helper classes
 * supply the predicates and column-to-SQL selectors passed to Where and Select. They read the
 * current action type to decide which ignore flags apply.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using GarbeNia;

internal partial class BulkSqlBuilder
{
    /// <summary>
    /// Returns "name type" pairs joined by ", ", for example "Id int, Name nvarchar(50)", built
    /// from each mapping's StagingName and destination DataTypeName. Delete uses its own cache and
    /// every other action type gets the insert column list. Because the cache is tested with
    /// IsNullOrEmpty, an empty list is rebuilt on each call. A filled cache is returned whatever
    /// operationContext is passed later.
    /// </summary>
    public string BuildActionColumnList(OperationContext operationContext)
    {
        var bulkOperation = operationContext.BulkOperation;

        // Delete
        if (bulkOperation.ActionType == BulkOperationActionType.Delete)
        {
            if (string.IsNullOrEmpty(CachedDeleteColumns))
            {
                // A delete only needs the key to find rows, so primary keys are preferred; with
                // none, every staging column is used.
                List<ColumnMapping2> deleteColumns = bulkOperation.context.PrimaryKeyColumns.Count > 0
                    ? bulkOperation.context.PrimaryKeyColumns
                    : bulkOperation.context.StagingColumns;

                CachedDeleteColumns = string.Join(", ",
                    deleteColumns.Select(x => x.StagingName + " " + x.DestinationColumn.DataTypeName));
            }

            return CachedDeleteColumns;
        }

        if (string.IsNullOrEmpty(CachedInsertColumns))
        {
            CachedInsertColumns = string.Join(", ",
                bulkOperation.context.InsertColumns.Select(x => x.StagingName + " " + x.DestinationColumn.DataTypeName));
        }

        return CachedInsertColumns;
    }

    /// <summary>
    /// Returns text that starts with " AND" so it can be appended to an existing WHERE clause, or
    /// "" when nothing applies. The caches are tested against null, so an empty result is stored
    /// and not rebuilt. Insert, Merge and Synchronize each have their own cache; any other action
    /// type throws.
    /// </summary>
    public string BuildMatchFilter(OperationContext operationContext)
    {
        var bulkOperation = operationContext.BulkOperation;

        // Insert
        if (bulkOperation.ActionType == BulkOperationActionType.Insert)
        {
            // The same pattern repeats for each action. First comes an optional duplicate-key row
            // filter, then an optional user formula, and null is turned into "" last.
            if (CachedInsertFilter == null)
            {
                // The row filter is only built when duplicate keys are allowed and there are
                // filter columns to test.
                if (bulkOperation.AllowDuplicateKeys && bulkOperation.context.FilterColumns.Count > 0)
                {
                    var keyContext = new AndClauseContext();
                    // The action check is always false inside this branch, so the choice depends
                    // only on InsertUseCustomKeys: custom key mappings when it is set, delete key
                    // columns otherwise.
                    keyContext.keyColumns = bulkOperation.ActionType != BulkOperationActionType.Insert || !bulkOperation.InsertUseCustomKeys
                        ? bulkOperation.context.DeleteKeyColumns
                        : bulkOperation.context.KeyMappings;

                    // If any filter column is not a key column according to ContainsKeyColumn, no
                    // row filter is added.
                    if (bulkOperation.context.FilterColumns.All(keyContext.ContainsKeyColumn))
                    {
                        StringBuilder whereBuilder = new StringBuilder();
                        // With filter columns A and B this yields " AND (ZZZ_Row_Number = 1 OR (",
                        // then "StagingTable.A IS NULL AND StagingTable.B IS NULL", then "))". It
                        // keeps the first numbered row, or rows whose filter columns are all NULL.
                        whereBuilder.AppendLine(" AND (ZZZ_Row_Number = 1 OR (");
                        whereBuilder.AppendLine(string.Join(" AND ",
                            bulkOperation.context.FilterColumns.Select(x => "StagingTable." + x.StagingName + " IS NULL")));
                        whereBuilder.AppendLine("))");
                        CachedInsertFilter = whereBuilder.ToString();
                    }
                }

                if (!string.IsNullOrEmpty(bulkOperation.InsertNotMatchedAndFormula))
                {
                    // When no row filter was built the cache is still null, and concatenating null
                    // adds nothing, so the result is just " AND ( formula ) ".
                    CachedInsertFilter = CachedInsertFilter + " AND ( " + bulkOperation.InsertNotMatchedAndFormula + " ) ";
                }
                else
                {
                    // Stores "" instead of null so the null test above stops the work being
                    // repeated.
                    CachedInsertFilter = CachedInsertFilter ?? "";
                }
            }

            return CachedInsertFilter;
        }

        // Merge
        if (bulkOperation.ActionType == BulkOperationActionType.Merge)
        {
            if (CachedMergeFilter == null)
            {
                if (bulkOperation.AllowDuplicateKeys && bulkOperation.context.FilterColumns.Count > 0)
                {
                    var matchFinder = new MatchColumnFinder();
                    // Within the Merge branch this reduces to MergeUseCustomKeys alone, choosing
                    // key mappings when it is set.
                    matchFinder.keyColumns = bulkOperation.ActionType != BulkOperationActionType.Merge || !bulkOperation.MergeUseCustomKeys
                        ? bulkOperation.context.DeleteKeyColumns
                        : bulkOperation.context.KeyMappings;

                    // As for insert, every filter column must pass ContainsMatchColumn or only the
                    // formula part is used.
                    if (bulkOperation.context.FilterColumns.All(matchFinder.ContainsMatchColumn))
                    {
                        StringBuilder whereBuilder = new StringBuilder();
                        whereBuilder.AppendLine(" AND (ZZZ_Row_Number = 1 OR (");
                        whereBuilder.AppendLine(string.Join(" AND ",
                            bulkOperation.context.FilterColumns.Select(x => "StagingTable." + x.StagingName + " IS NULL")));
                        whereBuilder.AppendLine("))");
                        CachedMergeFilter = whereBuilder.ToString();
                    }
                }

                if (!string.IsNullOrEmpty(bulkOperation.MergeNotMatchedAndFormula))
                {
                    CachedMergeFilter = CachedMergeFilter + " AND ( " + bulkOperation.MergeNotMatchedAndFormula + " ) ";
                }
                else
                {
                    CachedMergeFilter = CachedMergeFilter ?? "";
                }
            }

            return CachedMergeFilter;
        }

        // Synchronize
        if (bulkOperation.ActionType == BulkOperationActionType.Synchronize)
        {
            if (CachedSynchronizeFilter == null)
            {
                if (bulkOperation.AllowDuplicateKeys && bulkOperation.context.FilterColumns.Count > 0)
                {
                    var synchronizeContext = new SynchronizeClauseContext();
                    // Within the Synchronize branch only SynchronizeUseCustomKeys decides between
                    // key mappings and delete key columns.
                    synchronizeContext.keyColumns = bulkOperation.ActionType != BulkOperationActionType.Synchronize || !bulkOperation.SynchronizeUseCustomKeys
                        ? bulkOperation.context.DeleteKeyColumns
                        : bulkOperation.context.KeyMappings;

                    if (bulkOperation.context.FilterColumns.All(synchronizeContext.ContainsUniqueColumn))
                    {
                        StringBuilder whereBuilder = new StringBuilder();
                        whereBuilder.AppendLine(" AND (ZZZ_Row_Number = 1 OR (");
                        whereBuilder.AppendLine(string.Join(" AND ",
                            bulkOperation.context.FilterColumns.Select(x => "StagingTable." + x.StagingName + " IS NULL")));
                        whereBuilder.AppendLine("))");
                        CachedSynchronizeFilter = whereBuilder.ToString();
                    }
                }

                if (!string.IsNullOrEmpty(bulkOperation.SynchronizeNotMatchedAndFormula))
                {
                    CachedSynchronizeFilter = CachedSynchronizeFilter + " AND ( " + bulkOperation.SynchronizeNotMatchedAndFormula + " ) ";
                }
                else
                {
                    CachedSynchronizeFilter = CachedSynchronizeFilter ?? "";
                }
            }

            return CachedSynchronizeFilter;
        }

        // Reached for every action type other than Insert, Merge and Synchronize, Delete included.
        throw new System.Exception("Unsupported Action!!!");
    }

    /// <summary>
    /// Keeps only source columns accepted by IsUpdatable, turns each into text with
    /// BuildUpdateAssignment and joins them with ", ". The select context is created on every call,
    /// even when the cached text is returned.
    /// </summary>
    public string BuildSourceColumnList(OperationContext operationContext)
    {
        var selectContext = new ColumnSelectContext();
        selectContext.context = operationContext;

        if (string.IsNullOrEmpty(CachedSourceColumns))
        {
            CachedSourceColumns = string.Join(", ",
                selectContext.context.BulkOperation.context.SourceColumns
                    .Where(selectContext.IsUpdatable)
                    .Select(selectContext.BuildUpdateAssignment));
        }

        return CachedSourceColumns;
    }

    /// <summary>
    /// Predicate for Where that tells whether a column takes part in the update half of a merge or
    /// synchronize.
    /// </summary>
    private sealed class ColumnActiveFilter
    {
        public BulkOperation Operation;

        internal bool IsActiveColumn(ColumnMapping2 column)
        {
            // A merge column flagged IgnoreOnMergeUpdate falls through to the Synchronize test,
            // which fails, so it returns false. Insert, Update and Delete always return false.
            if (Operation.ActionType == BulkOperationActionType.Merge && !column.IgnoreOnMergeUpdate)
            {
                return true;
            }

            if (Operation.ActionType == BulkOperationActionType.Synchronize)
            {
                return !column.IgnoreOnSynchronizeUpdate;
            }

            return false;
        }
    }

    /// <summary>
    /// The column-to-SQL selectors that BuildFilterSql, BuildSelectColumns and the OUTPUT lists
    /// pass to Select. Destination columns are read through the DestinationTable alias and staged
    /// values through the StagingTable alias.
    /// </summary>
    private sealed class DelegateCache
    {
        /// <summary>
        /// The selectors hold no state, so one shared instance serves every caller.
        /// </summary>
        public static readonly DelegateCache Instance = new DelegateCache();

        /// <summary>
        /// Plain equality, so a row whose key is NULL on both sides does not match here, unlike
        /// BuildEqualityClause.
        /// </summary>
        internal string BuildMatchClause(ColumnMapping2 x) => "DestinationTable." + x.DestinationName + " = StagingTable." + x.StagingName;

        internal string BuildUpdateEqualityClause(ColumnMapping2 x) => BuildEqualityClause(x);
        internal string BuildMergeEqualityClause(ColumnMapping2 x) => BuildEqualityClause(x);
        internal string BuildSynchronizeEqualityClause(ColumnMapping2 x) => BuildEqualityClause(x);
        internal string BuildDeleteEqualityClause(ColumnMapping2 x) => BuildEqualityClause(x);

        internal string BuildUpdateChangeClause(ColumnMapping2 x) => BuildChangeClause(x);
        internal string BuildMergeChangeClause(ColumnMapping2 x) => BuildChangeClause(x);
        internal string BuildSynchronizeChangeClause(ColumnMapping2 x) => BuildChangeClause(x);
        internal string BuildDeleteChangeClause(ColumnMapping2 x) => BuildChangeClause(x);

        internal string GetDestinationColumnName(ColumnMapping2 x) => x.DestinationName;
        internal string GetDestinationColumnNameForInsert(ColumnMapping2 x) => x.DestinationName;

        /// <summary>
        /// Suffixes the output column with the mapping's Name. A column named Price, for example,
        /// comes back as [Price_zzzinserted], and from GetDeletedColumnAliased as
        /// [Price_zzzdeleted].
        /// </summary>
        internal string GetDestinationColumnAliased(ColumnMapping2 x) => "INSERTED." + x.DestinationName + " AS [" + x.Name + "_zzzinserted]";
        internal string GetDeletedColumnAliased(ColumnMapping2 x) => "DELETED." + x.DestinationName + " AS [" + x.Name + "_zzzdeleted]";

        /// <summary>Equal values, or NULL on both sides.</summary>
        private static string BuildEqualityClause(ColumnMapping2 x)
            => string.Format("((DestinationTable.{0} IS NULL AND StagingTable.{1} IS NULL) OR DestinationTable.{0} = StagingTable.{1})", x.DestinationName, x.StagingName);

        /// <summary>Different values, counting NULL against a value as a difference.</summary>
        private static string BuildChangeClause(ColumnMapping2 x)
            => string.Format("((DestinationTable.{0} IS NULL AND StagingTable.{1} IS NOT NULL) OR (DestinationTable.{0} IS NOT NULL AND StagingTable.{1} IS NULL) OR DestinationTable.{0} <> StagingTable.{1})", x.DestinationName, x.StagingName);
    }

    /// <summary>
    /// Insert-side column predicates for Where. A column is left out when either its own flag or
    /// the flag on its linked ColumnMapping says to ignore it for the current action.
    /// </summary>
    private sealed class FilterContext
    {
        public OperationContext Context;

        /// <summary>
        /// For Update, Delete or any other action no flag is checked and the column is kept. For
        /// Synchronize the result is returned directly, because no later check follows.
        /// </summary>
        internal bool IsInsertable(ColumnMapping2 column)
        {
            var actionType = Context.BulkOperation.ActionType;

            if (actionType == BulkOperationActionType.Insert)
            {
                if (column.IgnoreOnInsert)
                    return false;

                if (column.ColumnMapping != null && column.ColumnMapping.IgnoreOnInsert)
                    return false;
            }

            if (actionType == BulkOperationActionType.Merge)
            {
                if (column.IgnoreOnMergeInsert)
                    return false;

                if (column.ColumnMapping != null && column.ColumnMapping.IgnoreOnMergeInsert)
                    return false;
            }

            if (actionType == BulkOperationActionType.Synchronize)
            {
                if (column.IgnoreOnSynchronizeInsert)
                    return false;

                return column.ColumnMapping == null || !column.ColumnMapping.IgnoreOnSynchronizeInsert;
            }

            return true;
        }

        /// <summary>
        /// Applies the same checks in the same order as IsInsertable, so both give the same answer
        /// for the same column and action.
        /// </summary>
        internal bool IsInsertableCheck(ColumnMapping2 column)
        {
            var actionType = Context.BulkOperation.ActionType;

            if (actionType == BulkOperationActionType.Insert)
            {
                if (column.IgnoreOnInsert)
                    return false;

                if (column.ColumnMapping != null && column.ColumnMapping.IgnoreOnInsert)
                    return false;
            }

            if (actionType == BulkOperationActionType.Merge)
            {
                if (column.IgnoreOnMergeInsert)
                    return false;

                if (column.ColumnMapping != null && column.ColumnMapping.IgnoreOnMergeInsert)
                    return false;
            }

            if (actionType == BulkOperationActionType.Synchronize)
            {
                if (column.IgnoreOnSynchronizeInsert)
                    return false;

                return column.ColumnMapping == null || !column.ColumnMapping.IgnoreOnSynchronizeInsert;
            }

            return true;
        }
    }

    private sealed partial class ActionContext
    {
        public OperationContext Context;
    }
}
