/*
 * Derives, from the option expressions set on this operation, which mapped columns each
 * matched-row clause of delete, update, merge and synchronize work uses, and which mappings carry
 * ignore flags. Rebuild methods reset a context column list to the non-output mappings and then
 * remove the columns an expression selects. Append methods add the columns another expression
 * selects to the same lists, so each must run after its rebuild. Mark methods only set boolean
 * flags on the mapping objects. All three kinds pair members with mappings through
 * MemberScope.IsMatch, which compares accessor paths as text, and they share
 * this.context.ColumnMappings and the column lists held on context.
 */
namespace GarbeNia
{
    using System.Collections.Generic;
    using System.Data;
    using System.Linq;

    public partial class BulkOperation
    {
        /// <summary>
        /// Rebuilds DeleteMatchedAndConditionExpressionColumns from scratch as the filtered ColumnMappings columns minus every column
        /// IgnoreOnDeleteMatchedAndConditionLambda selects. Example: ColumnMappings holds A, B and C, all passing the filter, and
        /// the expression selects B, so DeleteMatchedAndConditionExpressionColumns ends as A, C. A second call gives the same list, and it
        /// drops anything AppendDeleteMatchedAndConditionExpressionColumns added earlier.
        /// </summary>
        private void RebuildDeleteMatchedAndConditionExpressionColumns()
        {
            // The members come only from the option expression. If it selects nothing, the loop
            // below never runs and the list stays as the full filtered copy made next.
            var columns = ExpressionMemberExtensions.GetMembers(this.IgnoreOnDeleteMatchedAndConditionLambda);
            // Clearing first makes repeated calls give the same result. Without it, each call's
            // AddRange would stack another copy of every filtered mapping onto the list.
            this.context.DeleteMatchedAndConditionExpressionColumns.Clear();
            // Only mappings that pass IsNotOutputDirection seed the list, so an output-direction
            // column never enters through a rebuild, whatever the expression selects.
            this.context.DeleteMatchedAndConditionExpressionColumns.AddRange(this.context.ColumnMappings.Where(AttributeFilters2.Instance.IsNotOutputDirection));

            foreach (var col in columns)
            {
                // Each selected member gets its own scope, whose IsMatch method carries that
                // member into Where as the predicate.
                var scope = new RebuildDeleteMatchedAndConditionScope();
                scope.Member = col;

                // Matches are looked up in ColumnMappings, not DeleteMatchedAndConditionExpressionColumns, so removing from DeleteMatchedAndConditionExpressionColumns inside this loop
                // leaves the enumerated sequence untouched. A matched column the filter left out
                // is not in DeleteMatchedAndConditionExpressionColumns, so removing it changes nothing.
                foreach (var remove in this.context.ColumnMappings.Where(scope.IsMatch))
                {
                    // If several mappings print the same accessor path as the member, all of them
                    // match and each is removed in turn.
                    this.context.DeleteMatchedAndConditionExpressionColumns.Remove(remove);
                }
            }
        }

        /// <summary>
        /// Same rebuild as RebuildDeleteMatchedAndConditionExpressionColumns for DeleteMatchedAndOneNotConditionExpressionColumns with IgnoreOnDeleteMatchedAndOneNotConditionLambda; AppendDeleteMatchedAndOneNotConditionExpressionColumns must run
        /// after it.
        /// </summary>
        private void RebuildDeleteMatchedAndOneNotConditionExpressionColumns()
        {
            var columns = ExpressionMemberExtensions.GetMembers(this.IgnoreOnDeleteMatchedAndOneNotConditionLambda);
            this.context.DeleteMatchedAndOneNotConditionExpressionColumns.Clear();
            // Seeded through the same IsNotOutputDirection filter as the other rebuilds, so every
            // rebuilt list starts from one column set before its own expression trims it.
            this.context.DeleteMatchedAndOneNotConditionExpressionColumns.AddRange(this.context.ColumnMappings.Where(AttributeFilters2.Instance.IsNotOutputDirection));

            foreach (var col in columns)
            {
                var scope = new RebuildDeleteMatchedAndOneNotConditionScope();
                scope.Member = col;

                // Example: the expression yields a member printing as Name, and the mapping whose
                // accessor prints as Name is dropped from this list only.
                // DeleteMatchedAndConditionExpressionColumns and the other lists keep it.
                foreach (var remove in this.context.ColumnMappings.Where(scope.IsMatch))
                {
                    this.context.DeleteMatchedAndOneNotConditionExpressionColumns.Remove(remove);
                }
            }
        }

        /// <summary>
        /// Same rebuild as RebuildDeleteMatchedAndConditionExpressionColumns for UpdateMatchedAndConditionExpressionColumns with CoalesceOnSynchronizeUpdateLambda; AppendUpdateMatchedAndConditionExpressionColumns must
        /// run after it.
        /// </summary>
        private void RebuildUpdateMatchedAndConditionExpressionColumns()
        {
            // The members come from CoalesceOnSynchronizeUpdateLambda rather than an ignore
            // expression, so the columns that lambda selects are the ones left out of
            // UpdateMatchedAndConditionExpressionColumns.
            var columns = ExpressionMemberExtensions.GetMembers(this.CoalesceOnSynchronizeUpdateLambda);
            this.context.UpdateMatchedAndConditionExpressionColumns.Clear();
            this.context.UpdateMatchedAndConditionExpressionColumns.AddRange(this.context.ColumnMappings.Where(AttributeFilters2.Instance.IsNotOutputDirection));

            foreach (var col in columns)
            {
                var scope = new RebuildUpdateMatchedAndConditionScope();
                scope.Member = col;

                // Trims only UpdateMatchedAndConditionExpressionColumns. ColumnMappings itself is
                // never changed by a rebuild.
                foreach (var remove in this.context.ColumnMappings.Where(scope.IsMatch))
                {
                    this.context.UpdateMatchedAndConditionExpressionColumns.Remove(remove);
                }
            }
        }

        /// <summary>
        /// Same rebuild as RebuildDeleteMatchedAndConditionExpressionColumns for UpdateMatchedAndOneNotConditionExpressionColumns with IgnoreOnUpdateMatchedAndOneNotConditionLambda; AppendUpdateMatchedAndOneNotConditionExpressionColumns
        /// must run after it.
        /// </summary>
        private void RebuildUpdateMatchedAndOneNotConditionExpressionColumns()
        {
            var columns = ExpressionMemberExtensions.GetMembers(this.IgnoreOnUpdateMatchedAndOneNotConditionLambda);
            this.context.UpdateMatchedAndOneNotConditionExpressionColumns.Clear();
            // Starts from the filtered mappings, so columns that
            // IgnoreOnUpdateMatchedAndOneNotConditionLambda never names all stay in the list.
            this.context.UpdateMatchedAndOneNotConditionExpressionColumns.AddRange(this.context.ColumnMappings.Where(AttributeFilters2.Instance.IsNotOutputDirection));

            foreach (var col in columns)
            {
                var scope = new RebuildUpdateMatchedAndOneNotConditionScope();
                scope.Member = col;

                // A selected member that matches no mapping removes nothing and raises no error.
                foreach (var remove in this.context.ColumnMappings.Where(scope.IsMatch))
                {
                    this.context.UpdateMatchedAndOneNotConditionExpressionColumns.Remove(remove);
                }
            }
        }

        /// <summary>
        /// Sets IgnoreOnUpdate on each ColumnMappings column that IgnoreOnUpdateLambda selects. Flags are only
        /// ever set to true here, so one set by an earlier call stays set, and an expression
        /// selecting nothing marks nothing.
        /// </summary>
        private void MarkIgnoreOnUpdateByExpression()
        {
            // Each member yielded here triggers a full scan of ColumnMappings, so the work grows
            // as members times mappings.
            foreach (var col in ExpressionMemberExtensions.GetMembers(this.IgnoreOnUpdateLambda))
            {
                var scope = new IgnoreOnUpdateScope();
                scope.Member = col;

                // Every mapping whose accessor text equals the member's is flagged. A member
                // matching no mapping is passed over without notice.
                foreach (var dbColumn in this.context.ColumnMappings.Where(scope.IsMatch))
                {
                    // Assigning through the foreach variable means ColumnMapping2 is a reference
                    // type. The flag therefore shows on the same object wherever it sits,
                    // including any expression column list that holds it.
                    dbColumn.IgnoreOnUpdate = true;
                }
            }
        }

        /// <summary>
        /// Same marking as MarkIgnoreOnUpdateByExpression, setting IgnoreOnSynchronizeInsertFromExpression for columns IgnoreOnSynchronizeInsertLambda selects.
        /// </summary>
        private void MarkIgnoreOnSynchronizeInsertByExpression()
        {
            // Members come from IgnoreOnSynchronizeInsertLambda. An empty selection leaves every
            // flag as it was.
            foreach (var col in ExpressionMemberExtensions.GetMembers(this.IgnoreOnSynchronizeInsertLambda))
            {
                var scope = new IgnoreOnSynchronizeInsertScope();
                scope.Member = col;

                foreach (var dbColumn in this.context.ColumnMappings.Where(scope.IsMatch))
                {
                    // Writes IgnoreOnSynchronizeInsertFromExpression, a property separate from
                    // IgnoreOnInsert, so this expression and CoalesceOnMergeUpdateLambda never set
                    // the same flag.
                    dbColumn.IgnoreOnSynchronizeInsertFromExpression = true;
                }
            }
        }

        /// <summary>
        /// Same marking as MarkIgnoreOnUpdateByExpression, setting IgnoreOnSynchronizeUpdateFromExpression for columns IgnoreOnSynchronizeUpdateLambda selects.
        /// </summary>
        private void MarkIgnoreOnSynchronizeUpdateByExpression()
        {
            foreach (var col in ExpressionMemberExtensions.GetMembers(this.IgnoreOnSynchronizeUpdateLambda))
            {
                var scope = new IgnoreOnSynchronizeUpdateScope();
                scope.Member = col;

                foreach (var dbColumn in this.context.ColumnMappings.Where(scope.IsMatch))
                {
                    // Writes IgnoreOnSynchronizeUpdateFromExpression, not IgnoreOnUpdate, so the
                    // synchronize-update marking and the plain update marking stay independent.
                    dbColumn.IgnoreOnSynchronizeUpdateFromExpression = true;
                }
            }
        }

        /// <summary>
        /// Same marking as MarkIgnoreOnUpdateByExpression, setting IgnoreOnUpdate for columns CoalesceDestinationOnMergeUpdateLambda selects.
        /// </summary>
        private void MarkIgnoreOnUpdateByCoalesceDestinationOnMergeUpdate()
        {
            // Members come from CoalesceDestinationOnMergeUpdateLambda. The flag written below is
            // the one MarkIgnoreOnUpdateByExpression also writes.
            foreach (var col in ExpressionMemberExtensions.GetMembers(this.CoalesceDestinationOnMergeUpdateLambda))
            {
                var scope = new IgnoreOnUpdateByCoalesceDestinationOnMergeUpdateScope();
                scope.Member = col;

                foreach (var dbColumn in this.context.ColumnMappings.Where(scope.IsMatch))
                {
                    // Since both methods only ever set IgnoreOnUpdate to true, a column selected
                    // by either ends flagged, and the order in which the two run does not change
                    // the result.
                    dbColumn.IgnoreOnUpdate = true;
                }
            }
        }

        /// <summary>
        /// Same marking as MarkIgnoreOnUpdateByExpression, setting IgnoreOnInsert for columns CoalesceOnMergeUpdateLambda
        /// selects.
        /// </summary>
        private void MarkIgnoreOnInsertByCoalesceOnMergeUpdate()
        {
            // Members come from CoalesceOnMergeUpdateLambda, which this method uses to mark
            // inserts rather than updates.
            foreach (var col in ExpressionMemberExtensions.GetMembers(this.CoalesceOnMergeUpdateLambda))
            {
                var scope = new IgnoreOnInsertByCoalesceOnMergeUpdateScope();
                scope.Member = col;

                foreach (var dbColumn in this.context.ColumnMappings.Where(scope.IsMatch))
                {
                    // Only true is written, so a mapping already flagged for insert by other code
                    // stays flagged.
                    dbColumn.IgnoreOnInsert = true;
                }
            }
        }

        /// <summary>
        /// Same rebuild as RebuildDeleteMatchedAndConditionExpressionColumns for MergeMatchedAndConditionExpressionColumns with IgnoreOnMergeMatchedAndConditionLambda.
        /// </summary>
        private void RebuildMergeMatchedAndConditionExpressionColumns()
        {
            var columns = ExpressionMemberExtensions.GetMembers(this.IgnoreOnMergeMatchedAndConditionLambda);
            this.context.MergeMatchedAndConditionExpressionColumns.Clear();
            // The list is rebuilt from the filtered mappings each call, so an earlier trim or
            // addition does not survive.
            this.context.MergeMatchedAndConditionExpressionColumns.AddRange(this.context.ColumnMappings.Where(AttributeFilters2.Instance.IsNotOutputDirection));

            foreach (var col in columns)
            {
                var scope = new RebuildMergeMatchedAndConditionScope();
                scope.Member = col;

                // Matches are taken from ColumnMappings, so removing from
                // MergeMatchedAndConditionExpressionColumns does not disturb the sequence being
                // enumerated.
                foreach (var remove in this.context.ColumnMappings.Where(scope.IsMatch))
                {
                    this.context.MergeMatchedAndConditionExpressionColumns.Remove(remove);
                }
            }
        }

        /// <summary>
        /// Same rebuild as RebuildDeleteMatchedAndConditionExpressionColumns for MergeMatchedAndOneNotConditionExpressionColumns with IgnoreOnMergeMatchedAndOneNotConditionLambda; AppendMergeMatchedAndOneNotConditionExpressionColumns must run
        /// after it.
        /// </summary>
        private void RebuildMergeMatchedAndOneNotConditionExpressionColumns()
        {
            var columns = ExpressionMemberExtensions.GetMembers(this.IgnoreOnMergeMatchedAndOneNotConditionLambda);
            this.context.MergeMatchedAndOneNotConditionExpressionColumns.Clear();
            // Cleared and reseeded on every call, which also wipes anything
            // AppendMergeMatchedAndOneNotConditionExpressionColumns added before.
            this.context.MergeMatchedAndOneNotConditionExpressionColumns.AddRange(this.context.ColumnMappings.Where(AttributeFilters2.Instance.IsNotOutputDirection));

            foreach (var col in columns)
            {
                var scope = new RebuildMergeMatchedAndOneNotConditionScope();
                scope.Member = col;

                // Each mapping printing the member's accessor path is removed from this merge list
                // only.
                foreach (var remove in this.context.ColumnMappings.Where(scope.IsMatch))
                {
                    this.context.MergeMatchedAndOneNotConditionExpressionColumns.Remove(remove);
                }
            }
        }

        /// <summary>
        /// Same rebuild as RebuildDeleteMatchedAndConditionExpressionColumns for SynchronizeMatchedAndConditionExpressionColumns with IgnoreOnSynchronizeMatchedAndConditionLambda; AppendSynchronizeMatchedAndConditionExpressionColumns must
        /// run after it.
        /// </summary>
        private void RebuildSynchronizeMatchedAndConditionExpressionColumns()
        {
            var columns = ExpressionMemberExtensions.GetMembers(this.IgnoreOnSynchronizeMatchedAndConditionLambda);
            this.context.SynchronizeMatchedAndConditionExpressionColumns.Clear();
            // Starts from the non-output mappings, and
            // IgnoreOnSynchronizeMatchedAndConditionLambda then trims it.
            this.context.SynchronizeMatchedAndConditionExpressionColumns.AddRange(this.context.ColumnMappings.Where(AttributeFilters2.Instance.IsNotOutputDirection));

            foreach (var col in columns)
            {
                var scope = new RebuildSynchronizeMatchedAndConditionScope();
                scope.Member = col;

                // Lookup through ColumnMappings means a matched column the filter excluded is
                // simply not found in the list, and its removal is a no-op.
                foreach (var remove in this.context.ColumnMappings.Where(scope.IsMatch))
                {
                    this.context.SynchronizeMatchedAndConditionExpressionColumns.Remove(remove);
                }
            }
        }

        /// <summary>
        /// Adds the columns DeleteMatchedAndConditionLambda selects to DeleteMatchedAndConditionExpressionColumns without clearing it. Nothing here
        /// checks whether a column is already present. Run it after RebuildDeleteMatchedAndConditionExpressionColumns, whose
        /// Clear would discard these additions.
        /// </summary>
        private void AppendDeleteMatchedAndConditionExpressionColumns()
        {
            // Example: the rebuild left A, C and this expression selects A and B, so the list
            // becomes A, C, A, B. A column the ignore expression removed comes back if selected
            // here.
            foreach (var col in ExpressionMemberExtensions.GetMembers(this.DeleteMatchedAndConditionLambda))
            {
                var scope = new AppendDeleteMatchedAndConditionScope();
                scope.Member = col;

                // Candidates come from the full ColumnMappings without the IsNotOutputDirection
                // filter, so an output-direction column can be added here.
                foreach (var add in this.context.ColumnMappings.Where(scope.IsMatch))
                {
                    // Add places each column after the rebuilt ones, in the order the members and
                    // then the mappings are enumerated.
                    this.context.DeleteMatchedAndConditionExpressionColumns.Add(add);
                }
            }
        }

        /// <summary>
        /// Same as AppendDeleteMatchedAndConditionExpressionColumns, adding UpdateMatchedAndConditionLambda's columns to UpdateMatchedAndConditionExpressionColumns after
        /// RebuildUpdateMatchedAndConditionExpressionColumns.
        /// </summary>
        private void AppendUpdateMatchedAndConditionExpressionColumns()
        {
            // Members come from UpdateMatchedAndConditionLambda. Matching mappings are appended
            // without any check for duplicates.
            foreach (var col in ExpressionMemberExtensions.GetMembers(this.UpdateMatchedAndConditionLambda))
            {
                var scope = new AppendUpdateMatchedAndConditionScope();
                scope.Member = col;

                foreach (var add in this.context.ColumnMappings.Where(scope.IsMatch))
                {
                    // Additions made here survive only until the next
                    // RebuildUpdateMatchedAndConditionExpressionColumns call clears the list.
                    this.context.UpdateMatchedAndConditionExpressionColumns.Add(add);
                }
            }
        }

        /// <summary>
        /// Same as AppendDeleteMatchedAndConditionExpressionColumns, adding DeleteMatchedAndOneNotConditionLambda's columns to DeleteMatchedAndOneNotConditionExpressionColumns after
        /// RebuildDeleteMatchedAndOneNotConditionExpressionColumns.
        /// </summary>
        private void AppendDeleteMatchedAndOneNotConditionExpressionColumns()
        {
            // Members come from DeleteMatchedAndOneNotConditionLambda. Every mapping whose
            // accessor text matches is appended, even if it is already present.
            foreach (var col in ExpressionMemberExtensions.GetMembers(this.DeleteMatchedAndOneNotConditionLambda))
            {
                var scope = new AppendDeleteMatchedAndOneNotConditionScope();
                scope.Member = col;

                foreach (var add in this.context.ColumnMappings.Where(scope.IsMatch))
                {
                    this.context.DeleteMatchedAndOneNotConditionExpressionColumns.Add(add);
                }
            }
        }

        /// <summary>
        /// Same as AppendDeleteMatchedAndConditionExpressionColumns, adding UpdateMatchedAndOneNotConditionLambda's columns to UpdateMatchedAndOneNotConditionExpressionColumns after
        /// RebuildUpdateMatchedAndOneNotConditionExpressionColumns.
        /// </summary>
        private void AppendUpdateMatchedAndOneNotConditionExpressionColumns()
        {
            // Members come from UpdateMatchedAndOneNotConditionLambda and are matched against the
            // unfiltered mappings.
            foreach (var col in ExpressionMemberExtensions.GetMembers(this.UpdateMatchedAndOneNotConditionLambda))
            {
                var scope = new AppendUpdateMatchedAndOneNotConditionScope();
                scope.Member = col;

                foreach (var add in this.context.ColumnMappings.Where(scope.IsMatch))
                {
                    this.context.UpdateMatchedAndOneNotConditionExpressionColumns.Add(add);
                }
            }
        }

        /// <summary>
        /// Same as AppendDeleteMatchedAndConditionExpressionColumns, adding SynchronizeMatchedAndConditionLambda's columns to SynchronizeMatchedAndConditionExpressionColumns after RebuildSynchronizeMatchedAndConditionExpressionColumns.
        /// </summary>
        private void AppendSynchronizeMatchedAndConditionExpressionColumns()
        {
            // Members come from SynchronizeMatchedAndConditionLambda. A column selected twice by
            // the expression is appended twice.
            foreach (var col in ExpressionMemberExtensions.GetMembers(this.SynchronizeMatchedAndConditionLambda))
            {
                var scope = new AppendSynchronizeMatchedAndConditionScope();
                scope.Member = col;

                foreach (var add in this.context.ColumnMappings.Where(scope.IsMatch))
                {
                    this.context.SynchronizeMatchedAndConditionExpressionColumns.Add(add);
                }
            }
        }

        /// <summary>
        /// Same rebuild as RebuildDeleteMatchedAndConditionExpressionColumns for SynchronizeMatchedAndOneNotConditionExpressionColumns with IgnoreOnSynchronizeMatchedAndOneNotConditionLambda; AppendSynchronizeMatchedAndOneNotConditionExpressionColumns must
        /// run after it.
        /// </summary>
        private void RebuildSynchronizeMatchedAndOneNotConditionExpressionColumns()
        {
            var columns = ExpressionMemberExtensions.GetMembers(this.IgnoreOnSynchronizeMatchedAndOneNotConditionLambda);
            this.context.SynchronizeMatchedAndOneNotConditionExpressionColumns.Clear();
            // Reseeded from the non-output mappings, which discards any earlier append to this
            // list.
            this.context.SynchronizeMatchedAndOneNotConditionExpressionColumns.AddRange(this.context.ColumnMappings.Where(AttributeFilters2.Instance.IsNotOutputDirection));

            foreach (var col in columns)
            {
                var scope = new RebuildSynchronizeMatchedAndOneNotConditionScope();
                scope.Member = col;

                // All mappings with the member's accessor text are removed from this synchronize
                // list only.
                foreach (var remove in this.context.ColumnMappings.Where(scope.IsMatch))
                {
                    this.context.SynchronizeMatchedAndOneNotConditionExpressionColumns.Remove(remove);
                }
            }
        }

        /// <summary>
        /// Same as AppendDeleteMatchedAndConditionExpressionColumns, adding SynchronizeMatchedAndOneNotConditionLambda's columns to SynchronizeMatchedAndOneNotConditionExpressionColumns after
        /// RebuildSynchronizeMatchedAndOneNotConditionExpressionColumns.
        /// </summary>
        private void AppendSynchronizeMatchedAndOneNotConditionExpressionColumns()
        {
            // Members come from SynchronizeMatchedAndOneNotConditionLambda and are appended after
            // whatever the rebuild left.
            foreach (var col in ExpressionMemberExtensions.GetMembers(this.SynchronizeMatchedAndOneNotConditionLambda))
            {
                var scope = new AppendSynchronizeMatchedAndOneNotConditionScope();
                scope.Member = col;

                foreach (var add in this.context.ColumnMappings.Where(scope.IsMatch))
                {
                    this.context.SynchronizeMatchedAndOneNotConditionExpressionColumns.Add(add);
                }
            }
        }

        /// <summary>
        /// Same as AppendDeleteMatchedAndConditionExpressionColumns, adding MergeMatchedAndOneNotConditionLambda's columns to MergeMatchedAndOneNotConditionExpressionColumns after
        /// RebuildMergeMatchedAndOneNotConditionExpressionColumns.
        /// </summary>
        private void AppendMergeMatchedAndOneNotConditionExpressionColumns()
        {
            // Members come from MergeMatchedAndOneNotConditionLambda. Matching mappings, including
            // any the rebuild removed, are appended.
            foreach (var col in ExpressionMemberExtensions.GetMembers(this.MergeMatchedAndOneNotConditionLambda))
            {
                var scope = new AppendMergeMatchedAndOneNotConditionScope();
                scope.Member = col;

                foreach (var add in this.context.ColumnMappings.Where(scope.IsMatch))
                {
                    this.context.MergeMatchedAndOneNotConditionExpressionColumns.Add(add);
                }
            }
        }

        /// <summary>
        /// One member that an option expression selects, and the test that finds the mappings
        /// reading that member (same accessor path).
        /// </summary>
        private class MemberScope
        {
            /// <summary>
            /// Every caller sets this right after construction and before IsMatch reaches Where,
            /// because IsMatch reads it on each call.
            /// </summary>
            public MemberAccessor Member;

            /// <summary>
            /// Compares the text forms with string equality, computing both afresh on every call.
            /// Example: a mapping whose accessor prints as Name matches a member printing as Name,
            /// and any two accessors that print identically also match.
            /// </summary>
            internal bool IsMatch(ColumnMapping2 mapping) => mapping.Accessor.ToString() == Member.ToString();
        }

        /// <summary>
        /// These subclasses add no members, so each behaves exactly like MemberScope. Each one is
        /// used by a single method above.
        /// </summary>
        private sealed class AppendMergeMatchedAndOneNotConditionScope : MemberScope { }
        private sealed class AppendUpdateMatchedAndConditionScope : MemberScope { }
        private sealed class AppendUpdateMatchedAndOneNotConditionScope : MemberScope { }
        private sealed class AppendDeleteMatchedAndConditionScope : MemberScope { }
        private sealed class AppendDeleteMatchedAndOneNotConditionScope : MemberScope { }
        private sealed class AppendSynchronizeMatchedAndConditionScope : MemberScope { }
        private sealed class AppendSynchronizeMatchedAndOneNotConditionScope : MemberScope { }
        private sealed class IgnoreOnSynchronizeUpdateScope : MemberScope { }
        private sealed class IgnoreOnSynchronizeInsertScope : MemberScope { }
        private sealed class RebuildDeleteMatchedAndConditionScope : MemberScope { }
        private sealed class RebuildDeleteMatchedAndOneNotConditionScope : MemberScope { }
        private sealed class RebuildUpdateMatchedAndConditionScope : MemberScope { }
        private sealed class RebuildUpdateMatchedAndOneNotConditionScope : MemberScope { }
        private sealed class IgnoreOnUpdateScope : MemberScope { }
        private sealed class IgnoreOnUpdateByCoalesceDestinationOnMergeUpdateScope : MemberScope { }
        private sealed class IgnoreOnInsertByCoalesceOnMergeUpdateScope : MemberScope { }
        private sealed class RebuildMergeMatchedAndConditionScope : MemberScope { }
        private sealed class RebuildMergeMatchedAndOneNotConditionScope : MemberScope { }
        private sealed class RebuildSynchronizeMatchedAndConditionScope : MemberScope { }
        private sealed class RebuildSynchronizeMatchedAndOneNotConditionScope : MemberScope { }
    }
}
