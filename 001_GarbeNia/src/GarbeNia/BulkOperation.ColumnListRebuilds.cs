/*
 * Builds the column lists that Context keeps for the delete, update, merge and synchronize
 * matching conditions, all drawn from Context.AllColumns and matched to the caller's expressions
 * by property name alone. Flag methods set a boolean on each column that an expression names, and
 * flags are only ever set to true. Rebuild methods clear one list, refill it with every column
 * whose chosen flag is false, then remove the columns named by an ignore expression. Append
 * methods then add the columns named by a condition expression to the same list, so the order must
 * be flag, then rebuild, then append. The Validate methods resolve the column input and output
 * member lists and turn a false result or a thrown exception into one Exception that wraps the
 * cause.
 */
using System;
using System.Linq;
using System.Linq.Expressions;

// ReSharper disable once CheckNamespace

namespace GarbeNia
{
    public partial class BulkOperation : IDisposable
    {
        /// <summary>
        /// Rebuilds DeleteMatchedAndColumnsByExpression from scratch. It starts from every column in AllColumns without
        /// IgnoreOnUpdate, then drops any column named by IgnoreOnDeleteMatchedAndConditionExpressionValue. Example: AllColumns {Id,
        /// Name, Price}, Id flagged, IgnoreOnDeleteMatchedAndConditionExpressionValue selects Price, result {Name}. FlagIgnoreOnUpdateColumns
        /// must run first, since it sets the flag read here.
        /// </summary>
        private void RebuildDeleteMatchedAndColumnsByExpression()
        {
            // The member paths are read before the list is cleared. Below, only each path's Name
            // is compared with a column's PropertyInfo.Name, so every column whose property has
            // that name matches, whatever type declares it.
            var properties = ExpressionExtensions2.ToMemberPaths(IgnoreOnDeleteMatchedAndConditionExpressionValue);
            // Clearing first discards anything AppendDeleteMatchedAndColumnsByExpression added earlier, so appends must run
            // after this rebuild.
            Context.DeleteMatchedAndColumnsByExpression.Clear();

            // The flag is read once, at this moment. Setting IgnoreOnUpdate on a column later
            // leaves it in the list until the next rebuild.
            Context.DeleteMatchedAndColumnsByExpression.AddRange(Context.AllColumns.Where(column => !column.IgnoreOnUpdate));

            foreach (var memberPath in properties)
            {
                // For every member path this scans all of AllColumns, so the work grows as paths
                // times columns. A name that matches no column removes nothing and raises no
                // error.
                foreach (var property in Context.AllColumns.Where(x => x.PropertyInfo.Name == memberPath.Name))
                {
                    // A column that the filter above already left out is not in the list, so a
                    // column that is both flagged and pruned ends up absent either way.
                    Context.DeleteMatchedAndColumnsByExpression.Remove(property);
                }
            }
        }
        /// <summary>
        /// Same rebuild for DeleteMatchedOrColumnsByExpression, filtered on IgnoreOnSynchronizeInsert, which FlagIgnoreOnSynchronizeInsertColumns sets from
        /// IgnoreOnSynchronizeInsertExpressionValue.
        /// </summary>
        private void RebuildDeleteMatchedOrColumnsByExpression()
        {
            var properties = ExpressionExtensions2.ToMemberPaths(IgnoreOnDeleteMatchedAndOneNotConditionExpressionValue);
            // Clearing makes the rebuild repeatable: two calls in a row give the same list. The
            // Append methods differ, because each of their calls grows the list again.
            Context.DeleteMatchedOrColumnsByExpression.Clear();

            // Example: with AllColumns {Id, Name, Price} and IgnoreOnSynchronizeInsert set on
            // Name, this gives {Id, Price} before the prune loop runs.
            Context.DeleteMatchedOrColumnsByExpression.AddRange(Context.AllColumns.Where(column => !column.IgnoreOnSynchronizeInsert));

            foreach (var memberPath in properties)
            {
                foreach (var property in Context.AllColumns.Where(x => x.PropertyInfo.Name == memberPath.Name))
                {
                    Context.DeleteMatchedOrColumnsByExpression.Remove(property);
                }
            }
        }
        /// <summary>
        /// Same rebuild for UpdateMatchedAndColumnsByExpression, filtered on IgnoreOnSynchronizeUpdate (set from IgnoreOnSynchronizeUpdateExpressionValue) and
        /// pruned by IgnoreOnUpdateMatchedAndConditionExpressionValue.
        /// </summary>
        private void RebuildUpdateMatchedAndColumnsByExpression()
        {
            var properties = ExpressionExtensions2.ToMemberPaths(IgnoreOnUpdateMatchedAndConditionExpressionValue);
            Context.UpdateMatchedAndColumnsByExpression.Clear();

            // FlagIgnoreOnSynchronizeUpdateColumns sets this flag, so it has to run before this
            // rebuild for IgnoreOnSynchronizeUpdateExpressionValue to have any effect on the list.
            Context.UpdateMatchedAndColumnsByExpression.AddRange(Context.AllColumns.Where(column => !column.IgnoreOnSynchronizeUpdate));

            foreach (var memberPath in properties)
            {
                foreach (var property in Context.AllColumns.Where(x => x.PropertyInfo.Name == memberPath.Name))
                {
                    Context.UpdateMatchedAndColumnsByExpression.Remove(property);
                }
            }
        }
        /// <summary>
        /// Same rebuild for UpdateMatchedOrColumnsByExpression, filtered on CoalesceDestinationOnMergeUpdate (set from CoalesceDestinationOnMergeUpdateExpressionValue) and
        /// pruned by IgnoreOnUpdateMatchedAndOneNotConditionExpressionValue.
        /// </summary>
        private void RebuildUpdateMatchedOrColumnsByExpression()
        {
            var properties = ExpressionExtensions2.ToMemberPaths(IgnoreOnUpdateMatchedAndOneNotConditionExpressionValue);
            Context.UpdateMatchedOrColumnsByExpression.Clear();

            // The filter here is CoalesceDestinationOnMergeUpdate rather than an ignore flag, so
            // the columns marked by FlagCoalesceDestinationOnMergeUpdateColumns are left out of
            // this list.
            Context.UpdateMatchedOrColumnsByExpression.AddRange(Context.AllColumns.Where(column => !column.CoalesceDestinationOnMergeUpdate));

            foreach (var memberPath in properties)
            {
                foreach (var property in Context.AllColumns.Where(x => x.PropertyInfo.Name == memberPath.Name))
                {
                    Context.UpdateMatchedOrColumnsByExpression.Remove(property);
                }
            }
        }
        /// <summary>
        /// Sets IgnoreOnUpdate on each column whose property name matches a member of
        /// IgnoreOnUpdateExpressionValue. Flags are only ever set to true here, so repeated calls add to
        /// earlier flags and never clear them.
        /// </summary>
        private void FlagIgnoreOnUpdateColumns()
        {
            // If the expression names a property that no column has, the inner loop runs zero
            // times and no column changes.
            var properties = ExpressionExtensions2.ToMemberPaths(IgnoreOnUpdateExpressionValue);
            foreach (var memberPath in properties)
            {
                foreach (var property in Context.AllColumns.Where(x => x.PropertyInfo.Name == memberPath.Name))
                {
                    property.IgnoreOnUpdate = true;
                }
            }
        }
        /// <summary>
        /// Marks the columns named by IgnoreOnSynchronizeInsertExpressionValue with
        /// IgnoreOnSynchronizeInsert. RebuildDeleteMatchedOrColumnsByExpression reads that flag to
        /// leave them out, so this must run first. Flags are only set here, never cleared.
        /// </summary>
        private void FlagIgnoreOnSynchronizeInsertColumns()
        {
            var properties = ExpressionExtensions2.ToMemberPaths(IgnoreOnSynchronizeInsertExpressionValue);
            foreach (var memberPath in properties)
            {
                foreach (var property in Context.AllColumns.Where(x => x.PropertyInfo.Name == memberPath.Name))
                {
                    property.IgnoreOnSynchronizeInsert = true;
                }
            }
        }
        /// <summary>
        /// Marks the columns named by IgnoreOnSynchronizeUpdateExpressionValue with
        /// IgnoreOnSynchronizeUpdate. This is the filter that
        /// RebuildUpdateMatchedAndColumnsByExpression reads, so this method must run before that
        /// rebuild, and a later call only adds more flags.
        /// </summary>
        private void FlagIgnoreOnSynchronizeUpdateColumns()
        {
            var properties = ExpressionExtensions2.ToMemberPaths(IgnoreOnSynchronizeUpdateExpressionValue);
            foreach (var memberPath in properties)
            {
                foreach (var property in Context.AllColumns.Where(x => x.PropertyInfo.Name == memberPath.Name))
                {
                    property.IgnoreOnSynchronizeUpdate = true;
                }
            }
        }
        /// <summary>
        /// Marks the columns named by CoalesceDestinationOnMergeUpdateExpressionValue.
        /// RebuildUpdateMatchedOrColumnsByExpression leaves out every marked column, so this must
        /// run before that rebuild.
        /// </summary>
        private void FlagCoalesceDestinationOnMergeUpdateColumns()
        {
            var properties = ExpressionExtensions2.ToMemberPaths(CoalesceDestinationOnMergeUpdateExpressionValue);
            foreach (var memberPath in properties)
            {
                foreach (var property in Context.AllColumns.Where(x => x.PropertyInfo.Name == memberPath.Name))
                {
                    property.CoalesceDestinationOnMergeUpdate = true;
                }
            }
        }
        /// <summary>
        /// Sets CoalesceOnMergeUpdate from CoalesceOnMergeUpdateExpressionValue by property name, in the same way as
        /// FlagIgnoreOnUpdateColumns.
        /// </summary>
        private void FlagCoalesceOnMergeUpdateColumns()
        {
            var properties = ExpressionExtensions2.ToMemberPaths(CoalesceOnMergeUpdateExpressionValue);
            foreach (var memberPath in properties)
            {
                foreach (var property in Context.AllColumns.Where(x => x.PropertyInfo.Name == memberPath.Name))
                {
                    property.CoalesceOnMergeUpdate = true;
                }
            }
        }
        /// <summary>
        /// Same rebuild for MergeMatchedAndColumnsByExpression, filtered on ExcludeFromMergeMatchedAnd and pruned by IgnoreOnMergeMatchedAndConditionExpressionValue.
        /// </summary>
        private void RebuildMergeMatchedAndColumnsByExpression()
        {
            var properties = ExpressionExtensions2.ToMemberPaths(IgnoreOnMergeMatchedAndConditionExpressionValue);
            Context.MergeMatchedAndColumnsByExpression.Clear();

            // Nothing in this file sets ExcludeFromMergeMatchedAnd, so the filter uses whatever
            // value each column already holds at this moment.
            Context.MergeMatchedAndColumnsByExpression.AddRange(Context.AllColumns.Where(column => !column.ExcludeFromMergeMatchedAnd));

            foreach (var memberPath in properties)
            {
                foreach (var property in Context.AllColumns.Where(x => x.PropertyInfo.Name == memberPath.Name))
                {
                    Context.MergeMatchedAndColumnsByExpression.Remove(property);
                }
            }
        }
        /// <summary>
        /// Same rebuild for MergeMatchedOrColumnsByExpression, filtered on IgnoreOnMergeInsert and pruned by IgnoreOnMergeMatchedAndOneNotConditionExpressionValue.
        /// </summary>
        private void RebuildMergeMatchedOrColumnsByExpression()
        {
            var properties = ExpressionExtensions2.ToMemberPaths(IgnoreOnMergeMatchedAndOneNotConditionExpressionValue);
            Context.MergeMatchedOrColumnsByExpression.Clear();

            // Example: with AllColumns {Id, Name, Price}, IgnoreOnMergeInsert on Id and the prune
            // expression selecting Name, the list ends as {Price}.
            Context.MergeMatchedOrColumnsByExpression.AddRange(Context.AllColumns.Where(column => !column.IgnoreOnMergeInsert));

            foreach (var memberPath in properties)
            {
                foreach (var property in Context.AllColumns.Where(x => x.PropertyInfo.Name == memberPath.Name))
                {
                    Context.MergeMatchedOrColumnsByExpression.Remove(property);
                }
            }
        }
        /// <summary>
        /// Same rebuild for SynchronizeMatchedAndColumnsByExpression, filtered on ExcludeFromSynchronizeMatchedAnd and pruned by IgnoreOnSynchronizeMatchedAndConditionExpressionValue.
        /// </summary>
        private void RebuildSynchronizeMatchedAndColumnsByExpression()
        {
            var properties = ExpressionExtensions2.ToMemberPaths(IgnoreOnSynchronizeMatchedAndConditionExpressionValue);
            Context.SynchronizeMatchedAndColumnsByExpression.Clear();

            // Nothing in this file sets ExcludeFromSynchronizeMatchedAnd, so only the value each
            // column already carries decides whether it is included.
            Context.SynchronizeMatchedAndColumnsByExpression.AddRange(Context.AllColumns.Where(column => !column.ExcludeFromSynchronizeMatchedAnd));

            foreach (var memberPath in properties)
            {
                foreach (var property in Context.AllColumns.Where(x => x.PropertyInfo.Name == memberPath.Name))
                {
                    Context.SynchronizeMatchedAndColumnsByExpression.Remove(property);
                }
            }
        }
        /// <summary>
        /// Adds every column named by DeleteMatchedAndConditionExpressionValue and ignores both the IgnoreOnUpdate filter
        /// and the prune step, so it can bring back a pruned column. There is no duplicate check: a
        /// column already in DeleteMatchedAndColumnsByExpression is added again.
        /// </summary>
        private void AppendDeleteMatchedAndColumnsByExpression()
        {
            // Example: if the rebuild left {Name} and this condition selects Name and Price, the
            // list becomes {Name, Name, Price}. Price comes back even if it was pruned, and Name
            // now appears twice.
            var properties = ExpressionExtensions2.ToMemberPaths(DeleteMatchedAndConditionExpressionValue);
            foreach (var memberPath in properties)
            {
                foreach (var property in Context.AllColumns.Where(x => x.PropertyInfo.Name == memberPath.Name))
                {
                    Context.DeleteMatchedAndColumnsByExpression.Add(property);
                }
            }
        }
        /// <summary>
        /// Resolves ColumnAddOrUpdateInputMembers through MapInputMembers and turns both kinds of
        /// failure, a false result or a thrown exception, into one Exception. When MapInputMembers
        /// returns false without throwing, the inner exception is null.
        /// </summary>
        private void ValidateColumnAddOrUpdateInput()
        {
            bool success = false;
            Exception innerException = null;
            try
            {
                success = MapInputMembers(ColumnAddOrUpdateInputMembers);
            }
            catch (Exception ex)
            {
                innerException = ex;
            }
            if (!success)
            {
                throw new Exception("An error occured while resolving ColumnAddOrUpdateInput expression or name (Bulk). See the inner exception for details.", innerException);
            }
        }
        /// <summary>
        /// Resolves ColumnAddOrUpdateInputOutputMembers twice: first through AddInputMappings, then
        /// through AddOutputMappings. It throws at the first phase that returns false or throws,
        /// wrapping that phase's own exception.
        /// </summary>
        private void ValidateColumnAddOrUpdateInputOutput()
        {
            bool success = false;
            Exception innerException = null;
            try
            {
                success = AddInputMappings(ColumnAddOrUpdateInputOutputMembers);
            }
            catch (Exception ex)
            {
                innerException = ex;
            }
            if (!success)
            {
                throw new Exception("An error occured while resolving ColumnAddOrUpdateInputOutput expression or name (Bulk). See the inner exception for details.", innerException);
            }
            // The output phase runs only after the input phase has succeeded. Both phases throw
            // the same message, so the inner exception and stack trace, not the text, show which
            // phase failed.
            bool outputSuccess = false;
            Exception outputException = null;
            try
            {
                outputSuccess = AddOutputMappings(ColumnAddOrUpdateInputOutputMembers);
            }
            catch (Exception ex)
            {
                outputException = ex;
            }
            if (!outputSuccess)
            {
                throw new Exception("An error occured while resolving ColumnAddOrUpdateInputOutput expression or name (Bulk). See the inner exception for details.", outputException);
            }
        }
        /// <summary>
        /// Same pattern as ValidateColumnAddOrUpdateInput, applied to
        /// ColumnAddOrUpdateOutputMembers through MapOutputMembers. A false result with no
        /// exception throws with a null inner exception.
        /// </summary>
        private void ValidateColumnAddOrUpdateOutput()
        {
            bool success = false;
            Exception innerException = null;
            try
            {
                success = MapOutputMembers(ColumnAddOrUpdateOutputMembers);
            }
            catch (Exception ex)
            {
                innerException = ex;
            }
            if (!success)
            {
                throw new Exception("An error occured while resolving ColumnAddOrUpdateOutput expression or name (EFE). See the inner exception for details.", innerException);
            }
        }
        /// <summary>
        /// Like AppendDeleteMatchedAndColumnsByExpression, but for UpdateMatchedAndColumnsByExpression. It must run after RebuildUpdateMatchedAndColumnsByExpression, and it
        /// can add a column twice.
        /// </summary>
        private void AppendUpdateMatchedAndColumnsByExpression()
        {
            var properties = ExpressionExtensions2.ToMemberPaths(UpdateMatchedAndConditionExpressionValue);
            foreach (var memberPath in properties)
            {
                foreach (var property in Context.AllColumns.Where(x => x.PropertyInfo.Name == memberPath.Name))
                {
                    Context.UpdateMatchedAndColumnsByExpression.Add(property);
                }
            }
        }
        /// <summary>
        /// Adds the columns named by DeleteMatchedAndOneNotConditionExpressionValue to
        /// DeleteMatchedOrColumnsByExpression with no filter and no duplicate check. It must follow
        /// RebuildDeleteMatchedOrColumnsByExpression, whose Clear would otherwise drop these
        /// additions.
        /// </summary>
        private void AppendDeleteMatchedOrColumnsByExpression()
        {
            var properties = ExpressionExtensions2.ToMemberPaths(DeleteMatchedAndOneNotConditionExpressionValue);
            foreach (var memberPath in properties)
            {
                foreach (var property in Context.AllColumns.Where(x => x.PropertyInfo.Name == memberPath.Name))
                {
                    Context.DeleteMatchedOrColumnsByExpression.Add(property);
                }
            }
        }
        /// <summary>
        /// Adds the columns named by UpdateMatchedAndOneNotConditionExpressionValue to
        /// UpdateMatchedOrColumnsByExpression. The CoalesceDestinationOnMergeUpdate filter is
        /// skipped, so a coalesced column can still enter the list here. This must run after
        /// RebuildUpdateMatchedOrColumnsByExpression.
        /// </summary>
        private void AppendUpdateMatchedOrColumnsByExpression()
        {
            var properties = ExpressionExtensions2.ToMemberPaths(UpdateMatchedAndOneNotConditionExpressionValue);
            foreach (var memberPath in properties)
            {
                foreach (var property in Context.AllColumns.Where(x => x.PropertyInfo.Name == memberPath.Name))
                {
                    Context.UpdateMatchedOrColumnsByExpression.Add(property);
                }
            }
        }
        /// <summary>
        /// Adds the columns named by SynchronizeMatchedAndConditionExpressionValue to
        /// SynchronizeMatchedAndColumnsByExpression, bypassing both the
        /// ExcludeFromSynchronizeMatchedAnd filter and the prune step. This must run after
        /// RebuildSynchronizeMatchedAndColumnsByExpression.
        /// </summary>
        private void AppendSynchronizeMatchedAndColumnsByExpression()
        {
            var properties = ExpressionExtensions2.ToMemberPaths(SynchronizeMatchedAndConditionExpressionValue);
            foreach (var memberPath in properties)
            {
                foreach (var property in Context.AllColumns.Where(x => x.PropertyInfo.Name == memberPath.Name))
                {
                    Context.SynchronizeMatchedAndColumnsByExpression.Add(property);
                }
            }
        }
        /// <summary>
        /// Same rebuild for SynchronizeMatchedOrColumnsByExpression, filtered on IgnoreOnMergeUpdate and pruned by
        /// IgnoreOnSynchronizeMatchedAndOneNotConditionExpressionValue.
        /// </summary>
        private void RebuildSynchronizeMatchedOrColumnsByExpression()
        {
            var properties = ExpressionExtensions2.ToMemberPaths(IgnoreOnSynchronizeMatchedAndOneNotConditionExpressionValue);
            Context.SynchronizeMatchedOrColumnsByExpression.Clear();

            // Nothing in this file sets IgnoreOnMergeUpdate, so this filter uses whatever value
            // each column carries when the rebuild runs.
            Context.SynchronizeMatchedOrColumnsByExpression.AddRange(Context.AllColumns.Where(column => !column.IgnoreOnMergeUpdate));

            foreach (var memberPath in properties)
            {
                foreach (var property in Context.AllColumns.Where(x => x.PropertyInfo.Name == memberPath.Name))
                {
                    Context.SynchronizeMatchedOrColumnsByExpression.Remove(property);
                }
            }
        }
        /// <summary>
        /// Like AppendDeleteMatchedAndColumnsByExpression, but for SynchronizeMatchedOrColumnsByExpression. It must run after RebuildSynchronizeMatchedOrColumnsByExpression, or the
        /// Clear there discards these additions.
        /// </summary>
        private void AppendSynchronizeMatchedOrColumnsByExpression()
        {
            var properties = ExpressionExtensions2.ToMemberPaths(SynchronizeMatchedAndOneNotConditionExpressionValue);
            foreach (var memberPath in properties)
            {
                foreach (var property in Context.AllColumns.Where(x => x.PropertyInfo.Name == memberPath.Name))
                {
                    // Every call adds these columns again, so calling this method twice without a
                    // rebuild in between doubles each appended entry.
                    Context.SynchronizeMatchedOrColumnsByExpression.Add(property);
                }
            }
        }
    }
}
