using System;
using System.Collections.Generic;
using GarbeNia;

internal partial class BulkSqlBuilder
{
    private sealed partial class ActionContext
    {
        /// <summary>
        /// Returns false when the current action would leave this column out of the INSERT column
        /// list. For Insert, Merge and Synchronize this happens when either the action's
        /// default-value flag on i or the matching IgnoreOn…Insert flag on its ColumnMapping is
        /// set. A null ColumnMapping counts as not ignored. Any other action type returns true. For
        /// example, a Merge with IsMergeDefaultValue set gives false.
        /// </summary>
        internal bool IsInsertable(ColumnMapping2 i)
        {
            var bulkOperation = Context.BulkOperation;

            return !(bulkOperation.ActionType == BulkOperationActionType.Insert && (i.IsDefaultValue || i.ColumnMapping?.IgnoreOnInsert == true)
                    || bulkOperation.ActionType == BulkOperationActionType.Merge && (i.IsMergeDefaultValue || i.ColumnMapping?.IgnoreOnMergeInsert == true)
                    || bulkOperation.ActionType == BulkOperationActionType.Synchronize && (i.IsSynchronizeDefaultValue || i.ColumnMapping?.IgnoreOnSynchronizeInsert == true));
        }

        /// <summary>
        /// Builds the SQL expression inserted for column i. A non-empty InsertFormula on the
        /// mapping wins outright. Otherwise the staging column is used as is, unless NULL
        /// resolution applies, in which case it is wrapped in a CASE that substitutes a default SQL
        /// expression.
        /// </summary>
        internal string BuildInsertDefault(ColumnMapping2 i)
        {
            var bulkOperation = Context.BulkOperation;

            // Direct Value
            if (i.ColumnMapping != null && !string.IsNullOrEmpty(i.ColumnMapping.InsertFormula))
            {
                return i.ColumnMapping.InsertFormula;
            }

            // The mapping's own Null setting forces NULL resolution. When the mapping is absent or
            // set to Default, the bulk operation's setting decides. For example, bulk Null with no
            // mapping gives true, and bulk Null with a mapping set to Default also gives true.
            var useNullResolution = bulkOperation.DefaultValueResolution == DefaultValueResolutionType.Null
                                    && (i.ColumnMapping == null || i.ColumnMapping.DefaultValueResolution == DefaultValueResolutionType.Default)
                                    || i.ColumnMapping != null && i.ColumnMapping.DefaultValueResolution == DefaultValueResolutionType.Null;

            if (!useNullResolution)
            {
                // With no NULL resolution the staging column name is emitted unchanged, so NULLs
                // are inserted as NULL.
                return i.StagingName;
            }

            // NULL is Expected
            if ((i.ColumnMapping == null || string.IsNullOrEmpty(i.ColumnMapping.DefaultValueSql))
                && i.DestinationColumn.DefaultValueSql == "DRALAVEL_NO_DEFAULT")
            {
                // When the mapping gives no DefaultValueSql and the destination column carries
                // this marker value, there is no default to substitute, so the staging value is
                // passed through.
                return i.StagingName;
            }

            // Picks the effective resolution with the same precedence as useNullResolution: a
            // mapping set to Default defers to the bulk operation.
            var defaultValueResolution = i.ColumnMapping == null || i.ColumnMapping.DefaultValueResolution == DefaultValueResolutionType.Default
                ? bulkOperation.DefaultValueResolution
                : i.ColumnMapping.DefaultValueResolution;

            if (defaultValueResolution == DefaultValueResolutionType.Null)
            {
                // The mapping's DefaultValueSql takes precedence over the destination column's.
                // Example: StagingName Col1 with logic GETDATE() gives "CASE WHEN Col1 IS NULL
                // THEN GETDATE() ELSE Col1 END".
                var logic = i.ColumnMapping != null && !string.IsNullOrEmpty(i.ColumnMapping.DefaultValueSql) ? i.ColumnMapping.DefaultValueSql : i.DestinationColumn.DefaultValueSql;
                return $"CASE WHEN {i.StagingName} IS NULL THEN {logic} ELSE {i.StagingName} END";
            }

            // Oops
            throw new Exception("Oops! There is a logic error in the default value resolution: " + defaultValueResolution);
        }
    }

    /// <summary>
    /// Each Resolve method forwards to owner.BuildPrimaryKeyFormula with the stored context. Both
    /// fields must be assigned before any call.
    /// </summary>
    private sealed class DefaultValueResolver
    {
        public BulkSqlBuilder owner;
        public OperationContext context;

        internal string ResolveValueForInsert(ColumnMapping2 i)
        {
            return owner.BuildPrimaryKeyFormula(context, i);
        }

        internal string ResolveValueForUpdate(ColumnMapping2 i)
        {
            return owner.BuildPrimaryKeyFormula(context, i);
        }

        internal string ResolveValueForMerge(ColumnMapping2 i)
        {
            return owner.BuildPrimaryKeyFormula(context, i);
        }

        internal string ResolveValueForSynchronize(ColumnMapping2 i)
        {
            return owner.BuildPrimaryKeyFormula(context, i);
        }

        internal string ResolveValueForDelete(ColumnMapping2 i)
        {
            return owner.BuildPrimaryKeyFormula(context, i);
        }
    }

    private sealed class JoinState
    {
        public BulkSqlBuilder owner;
        public OperationContext context;

        /// <summary>
        /// Same delegation as DefaultValueResolver. owner and context must be set first.
        /// </summary>
        internal string ResolveValue(ColumnMapping2 i)
        {
            return owner.BuildPrimaryKeyFormula(context, i);
        }
    }

    private sealed class AndClauseContext
    {
        public List<ColumnMapping2> keyColumns;

        /// <summary>
        /// Returns true when any key column maps to the same column as i. An empty list always gives
        /// false.
        /// </summary>
        internal bool ContainsKeyColumn(ColumnMapping2 i)
        {
            // A fresh predicate object carries i into List.Exists, which stops at the first key
            // column that matches.
            var predicate = new KeyMatchPredicate();
            predicate.target = i;
            return keyColumns.Exists(predicate.MatchesKeyColumn);
        }
    }

    private sealed class KeyMatchPredicate
    {
        public ColumnMapping2 target;

        internal bool MatchesKeyColumn(ColumnMapping2 i)
        {
            // Compares object identity, not names. Two distinct column objects describing the same
            // destination column do not match.
            return ReferenceEquals(target.DestinationColumn, i.DestinationColumn);
        }
    }

    private sealed class MatchColumnFinder
    {
        public List<ColumnMapping2> keyColumns;

        /// <summary>
        /// Returns true when any entry in keyColumns shares i's DestinationColumn instance. An
        /// empty list gives false.
        /// </summary>
        internal bool ContainsMatchColumn(ColumnMapping2 i)
        {
            var predicate = new MatchColumnPredicate();
            predicate.target = i;
            return keyColumns.Exists(predicate.MatchesMatchColumn);
        }
    }

    private sealed class MatchColumnPredicate
    {
        public ColumnMapping2 target;

        internal bool MatchesMatchColumn(ColumnMapping2 i)
        {
            // Same identity test as KeyMatchPredicate.
            return ReferenceEquals(target.DestinationColumn, i.DestinationColumn);
        }
    }

    private sealed class SynchronizeClauseContext
    {
        public List<ColumnMapping2> keyColumns;

        /// <summary>
        /// Returns true when keyColumns holds an entry with the same DestinationColumn instance as
        /// i. An empty list gives false.
        /// </summary>
        internal bool ContainsUniqueColumn(ColumnMapping2 i)
        {
            var predicate = new UniqueColumnPredicate();
            predicate.target = i;
            return keyColumns.Exists(predicate.MatchesUniqueColumn);
        }
    }

    private sealed class UniqueColumnPredicate
    {
        public ColumnMapping2 target;

        internal bool MatchesUniqueColumn(ColumnMapping2 i)
        {
            // Identity comparison of the DestinationColumn references.
            return ReferenceEquals(target.DestinationColumn, i.DestinationColumn);
        }
    }

    private sealed class ColumnSelectContext
    {
        public OperationContext context;

        /// <summary>
        /// Mirror of IsInsertable for the UPDATE side. A column is excluded when its own
        /// IgnoreOn…Update flag or its mapping's flag is set for the current action. Actions other
        /// than Update, Merge and Synchronize always return true.
        /// </summary>
        internal bool IsUpdatable(ColumnMapping2 i)
        {
            var bulkOperation = context.BulkOperation;

            return !(bulkOperation.ActionType == BulkOperationActionType.Update && (i.IgnoreOnUpdate || i.ColumnMapping?.IgnoreOnUpdate == true)
                    || bulkOperation.ActionType == BulkOperationActionType.Merge && (i.IgnoreOnMergeUpdate || i.ColumnMapping?.IgnoreOnMergeUpdate == true)
                    || bulkOperation.ActionType == BulkOperationActionType.Synchronize && (i.IgnoreOnSynchronizeUpdate || i.ColumnMapping?.IgnoreOnSynchronizeUpdate == true));
        }

        /// <summary>
        /// Branch order matters. An explicit UpdateFormula wins first, then staging-first
        /// coalescing, then destination-first coalescing, and finally a plain copy. If a column
        /// qualifies for both coalesce branches, the staging-first form is chosen.
        /// </summary>
        internal string BuildUpdateAssignment(ColumnMapping2 i)
        {
            var bulkOperation = context.BulkOperation;

            // Direct Value
            if (i.ColumnMapping != null && !string.IsNullOrEmpty(i.ColumnMapping.UpdateFormula))
            {
                // The formula is emitted verbatim after the destination name.
                return i.DestinationName + " = " + i.ColumnMapping.UpdateFormula;
            }
            // Use Coalesce
            else if (i.ColumnMapping != null && i.ColumnMapping.FormulaType == ColumnMappingFormulaType.UpdateIfNotNull
                     || (bulkOperation.ActionType == BulkOperationActionType.Update && bulkOperation.OnUpdateUseCoalesce // Update
                     || bulkOperation.ActionType == BulkOperationActionType.Merge && bulkOperation.OnMergeUpdateUseCoalesce // Merge 
                     || bulkOperation.ActionType == BulkOperationActionType.Synchronize && bulkOperation.OnSynchronizeUpdateUseCoalesce) // Synchronize
                     || bulkOperation.ActionType == BulkOperationActionType.Update && i.IsUpdateToDestination // Update
                     || bulkOperation.ActionType == BulkOperationActionType.Merge && i.IsMergeUpdateToDestination // Merge
                     || bulkOperation.ActionType == BulkOperationActionType.Synchronize && i.IsSynchronizeUpdateToDestination) // Synchronize
            {
                // Keeps the destination value when the staging value is NULL. For example, staging
                // NULL with destination 5 leaves 5, while staging 7 writes 7.
                return $"{i.DestinationName} = ISNULL(StagingTable.{i.StagingName}, DestinationTable.{i.DestinationName})";
            }
            // Use Coalesce Destination
            else if ((bulkOperation.ActionType == BulkOperationActionType.Update && bulkOperation.OnUpdateUseCoalesceDestination // Update
                     || bulkOperation.ActionType == BulkOperationActionType.Merge && bulkOperation.OnMergeUpdateUseCoalesceDestination // Merge 
                     || bulkOperation.ActionType == BulkOperationActionType.Synchronize && bulkOperation.OnSynchronizeUpdateUseCoalesceDestination) // Synchronize
                     || bulkOperation.ActionType == BulkOperationActionType.Update && i.IsUpdateToStaging // Update
                     || bulkOperation.ActionType == BulkOperationActionType.Merge && i.IsMergeUpdateToStaging // Merge
                     || bulkOperation.ActionType == BulkOperationActionType.Synchronize && i.IsSynchronizeUpdateToStaging) // Synchronize
            {
                // Reversed order: the existing destination value is kept unless it is NULL, and
                // only then is the staging value written. For example, destination NULL with
                // staging 7 writes 7, while destination 5 stays 5.
                return $"{i.DestinationName} = ISNULL(DestinationTable.{i.DestinationName}, StagingTable.{i.StagingName})";
            }
            // Use Default
            else
            {
                // Default case: the staging value overwrites the destination, including NULLs.
                return $"{i.DestinationName} = StagingTable.{i.StagingName}";
            }
        }
    }
}
