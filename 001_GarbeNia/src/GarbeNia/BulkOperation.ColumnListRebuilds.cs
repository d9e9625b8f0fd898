using System;
using System.Linq;
using System.Linq.Expressions;

// ReSharper disable once CheckNamespace

namespace GarbeNia
{
    public partial class BulkOperation : IDisposable
    {
        /// <summary>
        /// Rebuilds IrgColumns from scratch. It starts from every column in AllColumns without
        /// IsIptFlagged, then drops any column named by IgnoreOnDeleteMatchedAndConditionExpressionValue. Example: AllColumns {Id,
        /// Name, Price}, Id flagged, IgnoreOnDeleteMatchedAndConditionExpressionValue selects Price, result {Name}. FlagIptMatches
        /// must run first, since it sets the flag read here.
        /// </summary>
        private void RebuildIrgAndPrune()
        {
            var properties = ExpressionExtensions2.ToMemberPaths(IgnoreOnDeleteMatchedAndConditionExpressionValue);
            // Clearing first discards anything AppendIrgMatches added earlier, so appends must run
            // after this rebuild.
            Context.IrgColumns.Clear();

            Context.IrgColumns.AddRange(Context.AllColumns.Where(column => !column.IgnoreOnUpdate));

            foreach (var memberPath in properties)
            {
                // Matching is by property name only, so one selected member removes every column
                // in AllColumns that has that name.
                foreach (var property in Context.AllColumns.Where(x => x.PropertyInfo.Name == memberPath.Name))
                {
                    Context.IrgColumns.Remove(property);
                }
            }
        }
        /// <summary>
        /// Same rebuild for IrhColumns, filtered on IsIpwFlagged, which FlagIpwMatches sets from
        /// IgnoreOnSynchronizeInsertExpressionValue.
        /// </summary>
        private void RebuildIrhAndPrune()
        {
            var properties = ExpressionExtensions2.ToMemberPaths(IgnoreOnDeleteMatchedAndOneNotConditionExpressionValue);
            Context.IrhColumns.Clear();

            Context.IrhColumns.AddRange(Context.AllColumns.Where(column => !column.IgnoreOnSynchronizeInsert));

            foreach (var memberPath in properties)
            {
                foreach (var property in Context.AllColumns.Where(x => x.PropertyInfo.Name == memberPath.Name))
                {
                    Context.IrhColumns.Remove(property);
                }
            }
        }
        /// <summary>
        /// Same rebuild for IreColumns, filtered on IsIpxFlagged (set from IgnoreOnSynchronizeUpdateExpressionValue) and
        /// pruned by IgnoreOnUpdateMatchedAndConditionExpressionValue.
        /// </summary>
        private void RebuildIreAndPrune()
        {
            var properties = ExpressionExtensions2.ToMemberPaths(IgnoreOnUpdateMatchedAndConditionExpressionValue);
            Context.IreColumns.Clear();

            Context.IreColumns.AddRange(Context.AllColumns.Where(column => !column.IgnoreOnSynchronizeUpdate));

            foreach (var memberPath in properties)
            {
                foreach (var property in Context.AllColumns.Where(x => x.PropertyInfo.Name == memberPath.Name))
                {
                    Context.IreColumns.Remove(property);
                }
            }
        }
        /// <summary>
        /// Same rebuild for IrfColumns, filtered on IsIqcFlagged (set from CoalesceDestinationOnMergeUpdateExpressionValue) and
        /// pruned by IgnoreOnUpdateMatchedAndOneNotConditionExpressionValue.
        /// </summary>
        private void RebuildIrfAndPrune()
        {
            var properties = ExpressionExtensions2.ToMemberPaths(IgnoreOnUpdateMatchedAndOneNotConditionExpressionValue);
            Context.IrfColumns.Clear();

            Context.IrfColumns.AddRange(Context.AllColumns.Where(column => !column.CoalesceDestinationOnMergeUpdate));

            foreach (var memberPath in properties)
            {
                foreach (var property in Context.AllColumns.Where(x => x.PropertyInfo.Name == memberPath.Name))
                {
                    Context.IrfColumns.Remove(property);
                }
            }
        }
        /// <summary>
        /// Sets IsIptFlagged on each column whose property name matches a member of
        /// IgnoreOnUpdateExpressionValue. Flags are only ever set to true here, so repeated calls add to
        /// earlier flags and never clear them.
        /// </summary>
        private void FlagIptMatches()
        {
            var properties = ExpressionExtensions2.ToMemberPaths(IgnoreOnUpdateExpressionValue);
            foreach (var memberPath in properties)
            {
                foreach (var property in Context.AllColumns.Where(x => x.PropertyInfo.Name == memberPath.Name))
                {
                    property.IgnoreOnUpdate = true;
                }
            }
        }
        private void FlagIpwMatches()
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
        private void FlagIpxMatches()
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
        private void FlagIqcMatches()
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
        /// Sets IsIqbFlagged from CoalesceOnMergeUpdateExpressionValue by property name, in the same way as
        /// FlagIptMatches.
        /// </summary>
        private void FlagIqbMatches()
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
        /// Same rebuild for IrcColumns, filtered on IsIprFlagged and pruned by IgnoreOnMergeMatchedAndConditionExpressionValue.
        /// </summary>
        private void RebuildIrcAndPrune()
        {
            var properties = ExpressionExtensions2.ToMemberPaths(IgnoreOnMergeMatchedAndConditionExpressionValue);
            Context.IrcColumns.Clear();

            Context.IrcColumns.AddRange(Context.AllColumns.Where(column => !column.IsIprFlagged));

            foreach (var memberPath in properties)
            {
                foreach (var property in Context.AllColumns.Where(x => x.PropertyInfo.Name == memberPath.Name))
                {
                    Context.IrcColumns.Remove(property);
                }
            }
        }
        /// <summary>
        /// Same rebuild for IrdColumns, filtered on IsIpuFlagged and pruned by IgnoreOnMergeMatchedAndOneNotConditionExpressionValue.
        /// </summary>
        private void RebuildIrdAndPrune()
        {
            var properties = ExpressionExtensions2.ToMemberPaths(IgnoreOnMergeMatchedAndOneNotConditionExpressionValue);
            Context.IrdColumns.Clear();

            Context.IrdColumns.AddRange(Context.AllColumns.Where(column => !column.IgnoreOnMergeInsert));

            foreach (var memberPath in properties)
            {
                foreach (var property in Context.AllColumns.Where(x => x.PropertyInfo.Name == memberPath.Name))
                {
                    Context.IrdColumns.Remove(property);
                }
            }
        }
        /// <summary>
        /// Same rebuild for IriColumns, filtered on IsIqaFlagged and pruned by IgnoreOnSynchronizeMatchedAndConditionExpressionValue.
        /// </summary>
        private void RebuildIriAndPrune()
        {
            var properties = ExpressionExtensions2.ToMemberPaths(IgnoreOnSynchronizeMatchedAndConditionExpressionValue);
            Context.IriColumns.Clear();

            Context.IriColumns.AddRange(Context.AllColumns.Where(column => !column.IsIqaFlagged));

            foreach (var memberPath in properties)
            {
                foreach (var property in Context.AllColumns.Where(x => x.PropertyInfo.Name == memberPath.Name))
                {
                    Context.IriColumns.Remove(property);
                }
            }
        }
        /// <summary>
        /// Adds every column named by DeleteMatchedAndConditionExpressionValue and ignores both the IsIptFlagged filter
        /// and the prune step, so it can bring back a pruned column. There is no duplicate check: a
        /// column already in IrgColumns is added again.
        /// </summary>
        private void AppendIrgMatches()
        {
            var properties = ExpressionExtensions2.ToMemberPaths(DeleteMatchedAndConditionExpressionValue);
            foreach (var memberPath in properties)
            {
                foreach (var property in Context.AllColumns.Where(x => x.PropertyInfo.Name == memberPath.Name))
                {
                    Context.IrgColumns.Add(property);
                }
            }
        }
        /// <summary>
        /// Wraps any failure of MapInputMembers in one exception. A false return with no exception
        /// also throws, and then the inner exception is null.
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
            // The output mapping is tried only after the input mapping has succeeded. Each step
            // throws its own wrapped exception, so the inner exception shows which step failed.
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
        /// Same wrapping for MapOutputMembers, including the throw on a plain false return.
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
        /// Like AppendIrgMatches, but for IreColumns. It must run after RebuildIreAndPrune, and it
        /// can add a column twice.
        /// </summary>
        private void AppendIreMatches()
        {
            var properties = ExpressionExtensions2.ToMemberPaths(UpdateMatchedAndConditionExpressionValue);
            foreach (var memberPath in properties)
            {
                foreach (var property in Context.AllColumns.Where(x => x.PropertyInfo.Name == memberPath.Name))
                {
                    Context.IreColumns.Add(property);
                }
            }
        }
        private void AppendIrhMatches()
        {
            var properties = ExpressionExtensions2.ToMemberPaths(DeleteMatchedAndOneNotConditionExpressionValue);
            foreach (var memberPath in properties)
            {
                foreach (var property in Context.AllColumns.Where(x => x.PropertyInfo.Name == memberPath.Name))
                {
                    Context.IrhColumns.Add(property);
                }
            }
        }
        private void AppendIrfMatches()
        {
            var properties = ExpressionExtensions2.ToMemberPaths(UpdateMatchedAndOneNotConditionExpressionValue);
            foreach (var memberPath in properties)
            {
                foreach (var property in Context.AllColumns.Where(x => x.PropertyInfo.Name == memberPath.Name))
                {
                    Context.IrfColumns.Add(property);
                }
            }
        }
        private void AppendIriMatches()
        {
            var properties = ExpressionExtensions2.ToMemberPaths(SynchronizeMatchedAndConditionExpressionValue);
            foreach (var memberPath in properties)
            {
                foreach (var property in Context.AllColumns.Where(x => x.PropertyInfo.Name == memberPath.Name))
                {
                    Context.IriColumns.Add(property);
                }
            }
        }
        /// <summary>
        /// Same rebuild for IrjColumns, filtered on IsIpvFlagged and pruned by
        /// IgnoreOnSynchronizeMatchedAndOneNotConditionExpressionValue.
        /// </summary>
        private void RebuildIrjAndPrune()
        {
            var properties = ExpressionExtensions2.ToMemberPaths(IgnoreOnSynchronizeMatchedAndOneNotConditionExpressionValue);
            Context.IrjColumns.Clear();

            Context.IrjColumns.AddRange(Context.AllColumns.Where(column => !column.IgnoreOnMergeUpdate));

            foreach (var memberPath in properties)
            {
                foreach (var property in Context.AllColumns.Where(x => x.PropertyInfo.Name == memberPath.Name))
                {
                    Context.IrjColumns.Remove(property);
                }
            }
        }
        /// <summary>
        /// Like AppendIrgMatches, but for IrjColumns. It must run after RebuildIrjAndPrune, or the
        /// Clear there discards these additions.
        /// </summary>
        private void AppendIrjMatches()
        {
            var properties = ExpressionExtensions2.ToMemberPaths(SynchronizeMatchedAndOneNotConditionExpressionValue);
            foreach (var memberPath in properties)
            {
                foreach (var property in Context.AllColumns.Where(x => x.PropertyInfo.Name == memberPath.Name))
                {
                    Context.IrjColumns.Add(property);
                }
            }
        }
    }
}
