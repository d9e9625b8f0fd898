using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace GarbeNia
{
    public partial class BulkOperation : IDisposable
    {
        #region Lamba expression
        /// <summary>
        /// Each expression names entity members and is read by exactly one method below; each field
        /// holds the option of the same name (the storage behind its Lambda…Expression property).
        /// </summary>
        internal LambdaExpression IgnoreOnSynchronizeInsertLambda;
        internal LambdaExpression IgnoreOnSynchronizeUpdateLambda;
        internal LambdaExpression IgnoreOnUpdateLambda;
        internal LambdaExpression MergeMatchedAndOneNotConditionLambda;
        internal LambdaExpression UpdateMatchedAndConditionLambda;
        internal LambdaExpression UpdateMatchedAndOneNotConditionLambda;
        internal LambdaExpression DeleteMatchedAndConditionLambda;
        internal LambdaExpression DeleteMatchedAndOneNotConditionLambda;
        internal LambdaExpression SynchronizeMatchedAndConditionLambda;
        internal LambdaExpression SynchronizeMatchedAndOneNotConditionLambda;
        internal LambdaExpression IgnoreOnMergeMatchedAndConditionLambda;
        internal LambdaExpression IgnoreOnMergeMatchedAndOneNotConditionLambda;
        internal LambdaExpression IgnoreOnDeleteMatchedAndConditionLambda;
        internal LambdaExpression IgnoreOnDeleteMatchedAndOneNotConditionLambda;
        internal LambdaExpression IgnoreOnUpdateMatchedAndConditionLambda;
        internal LambdaExpression IgnoreOnUpdateMatchedAndOneNotConditionLambda;
        internal LambdaExpression IgnoreOnSynchronizeMatchedAndConditionLambda;
        internal LambdaExpression IgnoreOnSynchronizeMatchedAndOneNotConditionLambda;
        internal LambdaExpression CoalesceOnMergeUpdateLambda;
        internal LambdaExpression CoalesceDestinationOnMergeUpdateLambda;
        #endregion

        /// <summary>
        /// Rebuilds Context.Parameters as the chunks passing IsNotOutputForUpdate, minus every
        /// chunk a IgnoreOnDeleteMatchedAndConditionLambda member matches. Clearing first keeps a repeated call from appending a
        /// second copy.
        /// </summary>
        private void ApplyIgnoreOnDeleteMatchedAndConditionLambda()
        {
            IEnumerable<MemberAccessor> accessors = LambdaMemberExtensions.GetAccessors(IgnoreOnDeleteMatchedAndConditionLambda);
            Context.Parameters.Clear();
            Context.Parameters.AddRange(Context.Chunks.Where(x => !x.IsComputed));

            foreach (var accessor in accessors)
            {
                var filter = new KeyFinderFilter { ExpectedKey = accessor };
                // One accessor can match several chunks, and each of them is removed.
                foreach (var column in Context.Chunks.Where(filter.MatchesKey))
                {
                    Context.Parameters.Remove(column);
                }
            }
        }

        /// <summary>
        /// Same rebuild for Context.Commands, using IsNotOutputForInsert and
        /// IgnoreOnDeleteMatchedAndOneNotConditionLambda. ApplyDeleteMatchedAndOneNotConditionLambda appends to this list, so it must run after this or
        /// its additions are cleared.
        /// </summary>
        private void ApplyIgnoreOnDeleteMatchedAndOneNotConditionLambda()
        {
            IEnumerable<MemberAccessor> accessors = LambdaMemberExtensions.GetAccessors(IgnoreOnDeleteMatchedAndOneNotConditionLambda);
            Context.Commands.Clear();
            Context.Commands.AddRange(Context.Chunks.Where(x => !x.IsComputed));

            foreach (var accessor in accessors)
            {
                var filter = new KeyScanFilter { ExpectedKey = accessor };
                foreach (var column in Context.Chunks.Where(filter.MatchesKey))
                {
                    Context.Commands.Remove(column);
                }
            }
        }

        /// <summary>
        /// Same rebuild for Context.Groupings, using IsNotOutputForMerge and
        /// IgnoreOnUpdateMatchedAndConditionLambda. ApplyUpdateMatchedAndConditionLambda must run afterwards.
        /// </summary>
        private void ApplyIgnoreOnUpdateMatchedAndConditionLambda()
        {
            IEnumerable<MemberAccessor> accessors = LambdaMemberExtensions.GetAccessors(IgnoreOnUpdateMatchedAndConditionLambda);
            Context.Groupings.Clear();
            Context.Groupings.AddRange(Context.Chunks.Where(x => !x.IsComputed));

            foreach (var accessor in accessors)
            {
                var filter = new KeyProbeFilter { ExpectedKey = accessor };
                foreach (var column in Context.Chunks.Where(filter.MatchesKey))
                {
                    Context.Groupings.Remove(column);
                }
            }
        }

        /// <summary>
        /// Same rebuild for Context.Orderings, using IsNotOutputForSynchronize and
        /// IgnoreOnUpdateMatchedAndOneNotConditionLambda. ApplyUpdateMatchedAndOneNotConditionLambda must run afterwards.
        /// </summary>
        private void ApplyIgnoreOnUpdateMatchedAndOneNotConditionLambda()
        {
            IEnumerable<MemberAccessor> accessors = LambdaMemberExtensions.GetAccessors(IgnoreOnUpdateMatchedAndOneNotConditionLambda);
            Context.Orderings.Clear();
            Context.Orderings.AddRange(Context.Chunks.Where(x => !x.IsComputed));

            foreach (var accessor in accessors)
            {
                var filter = new KeyCheckFilter { ExpectedKey = accessor };
                foreach (var column in Context.Chunks.Where(filter.MatchesKey))
                {
                    Context.Orderings.Remove(column);
                }
            }
        }

        /// <summary>
        /// Only sets SkipOnDelete and never clears it, so a chunk marked by an earlier call stays
        /// marked. The other methods here that set a flag behave the same way.
        /// </summary>
        private void ApplyIgnoreOnUpdateLambda()
        {
            foreach (var accessor in LambdaMemberExtensions.GetAccessors(IgnoreOnUpdateLambda))
            {
                var filter = new KeyTestFilter { ExpectedKey = accessor };
                foreach (var column in Context.Chunks.Where(filter.MatchesKey))
                {
                    column.SkipOnDelete = true;
                }
            }
        }

        /// <summary>
        /// Marks chunks matched by IgnoreOnSynchronizeInsertLambda as indexed.
        /// </summary>
        private void ApplyIgnoreOnSynchronizeInsertLambda()
        {
            foreach (var accessor in LambdaMemberExtensions.GetAccessors(IgnoreOnSynchronizeInsertLambda))
            {
                var filter = new KeyGateFilter { ExpectedKey = accessor };
                foreach (var column in Context.Chunks.Where(filter.MatchesKey))
                {
                    column.IsIndexed = true;
                }
            }
        }

        /// <summary>
        /// Marks chunks matched by IgnoreOnSynchronizeUpdateLambda as foreign keys.
        /// </summary>
        private void ApplyIgnoreOnSynchronizeUpdateLambda()
        {
            foreach (var accessor in LambdaMemberExtensions.GetAccessors(IgnoreOnSynchronizeUpdateLambda))
            {
                var filter = new KeyHitFilter { ExpectedKey = accessor };
                foreach (var column in Context.Chunks.Where(filter.MatchesKey))
                {
                    column.IsForeignKey = true;
                }
            }
        }

        /// <summary>
        /// Marks chunks matched by CoalesceDestinationOnMergeUpdateLambda as natural keys.
        /// </summary>
        private void ApplyCoalesceDestinationOnMergeUpdateLambda()
        {
            foreach (var accessor in LambdaMemberExtensions.GetAccessors(CoalesceDestinationOnMergeUpdateLambda))
            {
                var filter = new KeyResolverFilter { ExpectedKey = accessor };
                foreach (var column in Context.Chunks.Where(filter.MatchesKey))
                {
                    column.IsNaturalKey = true;
                }
            }
        }

        /// <summary>
        /// Marks chunks matched by CoalesceOnMergeUpdateLambda as version columns.
        /// </summary>
        private void ApplyCoalesceOnMergeUpdateLambda()
        {
            foreach (var accessor in LambdaMemberExtensions.GetAccessors(CoalesceOnMergeUpdateLambda))
            {
                var filter = new KeySelectorFilter { ExpectedKey = accessor };
                foreach (var column in Context.Chunks.Where(filter.MatchesKey))
                {
                    column.IsVersion = true;
                }
            }
        }

        /// <summary>
        /// Same rebuild for Context.Projections, using IsNotOutputForDelete and
        /// IgnoreOnMergeMatchedAndConditionLambda. No method below appends to this list.
        /// </summary>
        private void ApplyIgnoreOnMergeMatchedAndConditionLambda()
        {
            IEnumerable<MemberAccessor> accessors = LambdaMemberExtensions.GetAccessors(IgnoreOnMergeMatchedAndConditionLambda);
            Context.Projections.Clear();
            Context.Projections.AddRange(Context.Chunks.Where(x => !x.IsComputed));

            foreach (var accessor in accessors)
            {
                var filter = new KeyMatcherFilter { ExpectedKey = accessor };
                foreach (var column in Context.Chunks.Where(filter.MatchesKey))
                {
                    Context.Projections.Remove(column);
                }
            }
        }

        /// <summary>
        /// Same rebuild for Context.Joins, using IsNotOutputForUpdateMatch and
        /// IgnoreOnMergeMatchedAndOneNotConditionLambda. ApplyMergeMatchedAndOneNotConditionLambda must run afterwards.
        /// </summary>
        private void ApplyIgnoreOnMergeMatchedAndOneNotConditionLambda()
        {
            IEnumerable<MemberAccessor> accessors = LambdaMemberExtensions.GetAccessors(IgnoreOnMergeMatchedAndOneNotConditionLambda);
            Context.Joins.Clear();
            Context.Joins.AddRange(Context.Chunks.Where(x => !x.IsComputed));

            foreach (var accessor in accessors)
            {
                var filter = new KeyCursorFilter { ExpectedKey = accessor };
                foreach (var column in Context.Chunks.Where(filter.MatchesKey))
                {
                    Context.Joins.Remove(column);
                }
            }
        }

        /// <summary>
        /// Same rebuild for Context.Results, using IsNotOutputForInsertMatch and
        /// IgnoreOnSynchronizeMatchedAndConditionLambda. ApplySynchronizeMatchedAndConditionLambda must run afterwards.
        /// </summary>
        private void ApplyIgnoreOnSynchronizeMatchedAndConditionLambda()
        {
            IEnumerable<MemberAccessor> accessors = LambdaMemberExtensions.GetAccessors(IgnoreOnSynchronizeMatchedAndConditionLambda);
            Context.Results.Clear();
            Context.Results.AddRange(Context.Chunks.Where(x => !x.IsComputed));

            foreach (var accessor in accessors)
            {
                var filter = new KeyIndexFilter { ExpectedKey = accessor };
                foreach (var column in Context.Chunks.Where(filter.MatchesKey))
                {
                    Context.Results.Remove(column);
                }
            }
        }

        /// <summary>
        /// Appends to Context.Parameters without clearing it and without checking what is already
        /// there, so it has to follow ApplyIgnoreOnDeleteMatchedAndConditionLambda. A chunk that the reset kept, or that two accessors
        /// match, is added again.
        /// </summary>
        private void ApplyDeleteMatchedAndConditionLambda()
        {
            foreach (var accessor in LambdaMemberExtensions.GetAccessors(DeleteMatchedAndConditionLambda))
            {
                var filter = new KeyRangeFilter { ExpectedKey = accessor };
                foreach (var column in Context.Chunks.Where(filter.MatchesKey))
                {
                    Context.Parameters.Add(column);
                }
            }
        }

        /// <summary>
        /// Appends to Context.Groupings the same way; it follows ApplyIgnoreOnUpdateMatchedAndConditionLambda.
        /// </summary>
        private void ApplyUpdateMatchedAndConditionLambda()
        {
            foreach (var accessor in LambdaMemberExtensions.GetAccessors(UpdateMatchedAndConditionLambda))
            {
                var filter = new KeyLocatorFilter { ExpectedKey = accessor };
                foreach (var column in Context.Chunks.Where(filter.MatchesKey))
                {
                    Context.Groupings.Add(column);
                }
            }
        }

        /// <summary>
        /// Appends to Context.Commands the same way; it follows ApplyIgnoreOnDeleteMatchedAndOneNotConditionLambda.
        /// </summary>
        private void ApplyDeleteMatchedAndOneNotConditionLambda()
        {
            foreach (var accessor in LambdaMemberExtensions.GetAccessors(DeleteMatchedAndOneNotConditionLambda))
            {
                var filter = new KeyTrackerFilter { ExpectedKey = accessor };
                foreach (var column in Context.Chunks.Where(filter.MatchesKey))
                {
                    Context.Commands.Add(column);
                }
            }
        }

        /// <summary>
        /// Appends to Context.Orderings the same way; it follows ApplyIgnoreOnUpdateMatchedAndOneNotConditionLambda.
        /// </summary>
        private void ApplyUpdateMatchedAndOneNotConditionLambda()
        {
            foreach (var accessor in LambdaMemberExtensions.GetAccessors(UpdateMatchedAndOneNotConditionLambda))
            {
                var filter = new KeyWatchFilter { ExpectedKey = accessor };
                foreach (var column in Context.Chunks.Where(filter.MatchesKey))
                {
                    Context.Orderings.Add(column);
                }
            }
        }

        /// <summary>
        /// Appends to Context.Results the same way; it follows ApplyIgnoreOnSynchronizeMatchedAndConditionLambda.
        /// </summary>
        private void ApplySynchronizeMatchedAndConditionLambda()
        {
            foreach (var accessor in LambdaMemberExtensions.GetAccessors(SynchronizeMatchedAndConditionLambda))
            {
                var filter = new KeySieveFilter { ExpectedKey = accessor };
                foreach (var column in Context.Chunks.Where(filter.MatchesKey))
                {
                    Context.Results.Add(column);
                }
            }
        }

        /// <summary>
        /// Same rebuild for Context.Errors, using IsNotOutputForMergeMatch and
        /// IgnoreOnSynchronizeMatchedAndOneNotConditionLambda. ApplySynchronizeMatchedAndOneNotConditionLambda must run afterwards.
        /// </summary>
        private void ApplyIgnoreOnSynchronizeMatchedAndOneNotConditionLambda()
        {
            IEnumerable<MemberAccessor> accessors = LambdaMemberExtensions.GetAccessors(IgnoreOnSynchronizeMatchedAndOneNotConditionLambda);
            Context.Errors.Clear();
            Context.Errors.AddRange(Context.Chunks.Where(x => !x.IsComputed));

            foreach (var accessor in accessors)
            {
                var filter = new KeyPickerFilter { ExpectedKey = accessor };
                foreach (var column in Context.Chunks.Where(filter.MatchesKey))
                {
                    Context.Errors.Remove(column);
                }
            }
        }

        /// <summary>
        /// Appends to Context.Errors the same way; it follows ApplyIgnoreOnSynchronizeMatchedAndOneNotConditionLambda.
        /// </summary>
        private void ApplySynchronizeMatchedAndOneNotConditionLambda()
        {
            foreach (var accessor in LambdaMemberExtensions.GetAccessors(SynchronizeMatchedAndOneNotConditionLambda))
            {
                var filter = new KeyHashFilter { ExpectedKey = accessor };
                foreach (var column in Context.Chunks.Where(filter.MatchesKey))
                {
                    Context.Errors.Add(column);
                }
            }
        }

        /// <summary>
        /// Appends to Context.Joins the same way; it follows ApplyIgnoreOnMergeMatchedAndOneNotConditionLambda.
        /// </summary>
        private void ApplyMergeMatchedAndOneNotConditionLambda()
        {
            foreach (var accessor in LambdaMemberExtensions.GetAccessors(MergeMatchedAndOneNotConditionLambda))
            {
                var filter = new KeyProjectionFilter { ExpectedKey = accessor };
                foreach (var column in Context.Chunks.Where(filter.MatchesKey))
                {
                    Context.Joins.Add(column);
                }
            }
        }
    }
}
