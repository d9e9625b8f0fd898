namespace GarbeNia
{
    using System.Collections.Generic;
    using System.Data;
    using System.Linq;

    public partial class BulkOperation
    {
        /// <summary>
        /// Rebuilds DeleteMatchedAndConditionExpressionColumns from scratch as the filtered hff columns minus every column
        /// IgnoreOnDeleteMatchedAndConditionLambda selects. Example: hff holds A, B and C, all passing the filter, and
        /// the expression selects B, so DeleteMatchedAndConditionExpressionColumns ends as A, C. A second call gives the same list, and it
        /// drops anything AppendToHeo added earlier.
        /// </summary>
        private void ReplaceHeoAndRemove()
        {
            var columns = ExpressionMemberExtensions.GetMembers(this.IgnoreOnDeleteMatchedAndConditionLambda);
            // Clearing before AddRange keeps a repeat call from listing each column twice.
            this.context.DeleteMatchedAndConditionExpressionColumns.Clear();
            this.context.DeleteMatchedAndConditionExpressionColumns.AddRange(this.context.ColumnMappings.Where(AttributeFilters2.Instance.IsNotOutputDirection));

            foreach (var col in columns)
            {
                var scope = new KeyFilterScope11();
                scope.Member = col;

                // Matches are looked up in hff, not DeleteMatchedAndConditionExpressionColumns, so removing from DeleteMatchedAndConditionExpressionColumns inside this loop
                // leaves the enumerated sequence untouched. A matched column the filter left out
                // is not in DeleteMatchedAndConditionExpressionColumns, so removing it changes nothing.
                foreach (var remove in this.context.ColumnMappings.Where(scope.IsMatch))
                {
                    this.context.DeleteMatchedAndConditionExpressionColumns.Remove(remove);
                }
            }
        }

        /// <summary>
        /// Same rebuild as ReplaceHeoAndRemove for DeleteMatchedAndOneNotConditionExpressionColumns with IgnoreOnDeleteMatchedAndOneNotConditionLambda; AppendToHep must run
        /// after it.
        /// </summary>
        private void ReplaceHepAndRemove()
        {
            var columns = ExpressionMemberExtensions.GetMembers(this.IgnoreOnDeleteMatchedAndOneNotConditionLambda);
            this.context.DeleteMatchedAndOneNotConditionExpressionColumns.Clear();
            this.context.DeleteMatchedAndOneNotConditionExpressionColumns.AddRange(this.context.ColumnMappings.Where(AttributeFilters2.Instance.IsNotOutputDirection));

            foreach (var col in columns)
            {
                var scope = new KeyFilterScope12();
                scope.Member = col;

                foreach (var remove in this.context.ColumnMappings.Where(scope.IsMatch))
                {
                    this.context.DeleteMatchedAndOneNotConditionExpressionColumns.Remove(remove);
                }
            }
        }

        /// <summary>
        /// Same rebuild as ReplaceHeoAndRemove for UpdateMatchedAndConditionExpressionColumns with CoalesceOnSynchronizeUpdateLambda; AppendToHem must
        /// run after it.
        /// </summary>
        private void ReplaceHemAndRemove()
        {
            var columns = ExpressionMemberExtensions.GetMembers(this.CoalesceOnSynchronizeUpdateLambda);
            this.context.UpdateMatchedAndConditionExpressionColumns.Clear();
            this.context.UpdateMatchedAndConditionExpressionColumns.AddRange(this.context.ColumnMappings.Where(AttributeFilters2.Instance.IsNotOutputDirection));

            foreach (var col in columns)
            {
                var scope = new KeyFilterScope13();
                scope.Member = col;

                foreach (var remove in this.context.ColumnMappings.Where(scope.IsMatch))
                {
                    this.context.UpdateMatchedAndConditionExpressionColumns.Remove(remove);
                }
            }
        }

        /// <summary>
        /// Same rebuild as ReplaceHeoAndRemove for UpdateMatchedAndOneNotConditionExpressionColumns with IgnoreOnUpdateMatchedAndOneNotConditionLambda; AppendToHen
        /// must run after it.
        /// </summary>
        private void ReplaceHenAndRemove()
        {
            var columns = ExpressionMemberExtensions.GetMembers(this.IgnoreOnUpdateMatchedAndOneNotConditionLambda);
            this.context.UpdateMatchedAndOneNotConditionExpressionColumns.Clear();
            this.context.UpdateMatchedAndOneNotConditionExpressionColumns.AddRange(this.context.ColumnMappings.Where(AttributeFilters2.Instance.IsNotOutputDirection));

            foreach (var col in columns)
            {
                var scope = new KeyFilterScope14();
                scope.Member = col;

                foreach (var remove in this.context.ColumnMappings.Where(scope.IsMatch))
                {
                    this.context.UpdateMatchedAndOneNotConditionExpressionColumns.Remove(remove);
                }
            }
        }

        /// <summary>
        /// Sets IgnoreOnUpdate on each hff column that IgnoreOnUpdateLambda selects. Flags are only
        /// ever set to true here, so one set by an earlier call stays set, and an expression
        /// selecting nothing marks nothing.
        /// </summary>
        private void MarkIgnoreOnUpdateByExpression()
        {
            foreach (var col in ExpressionMemberExtensions.GetMembers(this.IgnoreOnUpdateLambda))
            {
                var scope = new KeyFilterScope15();
                scope.Member = col;

                foreach (var dbColumn in this.context.ColumnMappings.Where(scope.IsMatch))
                {
                    dbColumn.IgnoreOnUpdate = true;
                }
            }
        }

        /// <summary>
        /// Same marking as MarkIgnoreOnUpdateByExpression, setting IgnoreOnSynchronizeInsertFromExpression for columns IgnoreOnSynchronizeInsertLambda selects.
        /// </summary>
        private void MarkEditedFlagRows()
        {
            foreach (var col in ExpressionMemberExtensions.GetMembers(this.IgnoreOnSynchronizeInsertLambda))
            {
                var scope = new EditedFlagScope();
                scope.Member = col;

                foreach (var dbColumn in this.context.ColumnMappings.Where(scope.IsMatch))
                {
                    dbColumn.IgnoreOnSynchronizeInsertFromExpression = true;
                }
            }
        }

        /// <summary>
        /// Same marking as MarkIgnoreOnUpdateByExpression, setting IgnoreOnSynchronizeUpdateFromExpression for columns IgnoreOnSynchronizeUpdateLambda selects.
        /// </summary>
        private void MarkArchivedFlagRows()
        {
            foreach (var col in ExpressionMemberExtensions.GetMembers(this.IgnoreOnSynchronizeUpdateLambda))
            {
                var scope = new ArchivedFlagScope();
                scope.Member = col;

                foreach (var dbColumn in this.context.ColumnMappings.Where(scope.IsMatch))
                {
                    dbColumn.IgnoreOnSynchronizeUpdateFromExpression = true;
                }
            }
        }

        /// <summary>
        /// Same marking as MarkIgnoreOnUpdateByExpression, setting hdk for columns CoalesceDestinationOnMergeUpdateLambda selects.
        /// </summary>
        private void MarkLockedFlagRows()
        {
            foreach (var col in ExpressionMemberExtensions.GetMembers(this.CoalesceDestinationOnMergeUpdateLambda))
            {
                var scope = new KeyFilterScope18();
                scope.Member = col;

                foreach (var dbColumn in this.context.ColumnMappings.Where(scope.IsMatch))
                {
                    dbColumn.IgnoreOnUpdate = true;
                }
            }
        }

        /// <summary>
        /// Same marking as MarkIgnoreOnUpdateByExpression, setting hdj for columns CoalesceOnMergeUpdateLambda
        /// selects.
        /// </summary>
        private void MarkStaleFlagRows()
        {
            foreach (var col in ExpressionMemberExtensions.GetMembers(this.CoalesceOnMergeUpdateLambda))
            {
                var scope = new KeyFilterScope19();
                scope.Member = col;

                foreach (var dbColumn in this.context.ColumnMappings.Where(scope.IsMatch))
                {
                    dbColumn.IgnoreOnInsert = true;
                }
            }
        }

        /// <summary>
        /// Same rebuild as ReplaceHeoAndRemove for MergeMatchedAndConditionExpressionColumns with IgnoreOnMergeMatchedAndConditionLambda.
        /// </summary>
        private void ReplaceHekAndRemove()
        {
            var columns = ExpressionMemberExtensions.GetMembers(this.IgnoreOnMergeMatchedAndConditionLambda);
            this.context.MergeMatchedAndConditionExpressionColumns.Clear();
            this.context.MergeMatchedAndConditionExpressionColumns.AddRange(this.context.ColumnMappings.Where(AttributeFilters2.Instance.IsNotOutputDirection));

            foreach (var col in columns)
            {
                var scope = new KeyFilterScope20();
                scope.Member = col;

                foreach (var remove in this.context.ColumnMappings.Where(scope.IsMatch))
                {
                    this.context.MergeMatchedAndConditionExpressionColumns.Remove(remove);
                }
            }
        }

        /// <summary>
        /// Same rebuild as ReplaceHeoAndRemove for MergeMatchedAndOneNotConditionExpressionColumns with IgnoreOnMergeMatchedAndOneNotConditionLambda; AppendToHel must run
        /// after it.
        /// </summary>
        private void ReplaceHelAndRemove()
        {
            var columns = ExpressionMemberExtensions.GetMembers(this.IgnoreOnMergeMatchedAndOneNotConditionLambda);
            this.context.MergeMatchedAndOneNotConditionExpressionColumns.Clear();
            this.context.MergeMatchedAndOneNotConditionExpressionColumns.AddRange(this.context.ColumnMappings.Where(AttributeFilters2.Instance.IsNotOutputDirection));

            foreach (var col in columns)
            {
                var scope = new KeyFilterScope21();
                scope.Member = col;

                foreach (var remove in this.context.ColumnMappings.Where(scope.IsMatch))
                {
                    this.context.MergeMatchedAndOneNotConditionExpressionColumns.Remove(remove);
                }
            }
        }

        /// <summary>
        /// Same rebuild as ReplaceHeoAndRemove for SynchronizeMatchedAndConditionExpressionColumns with IgnoreOnSynchronizeMatchedAndConditionLambda; AppendToHeq must
        /// run after it.
        /// </summary>
        private void ReplaceHeqAndRemove()
        {
            var columns = ExpressionMemberExtensions.GetMembers(this.IgnoreOnSynchronizeMatchedAndConditionLambda);
            this.context.SynchronizeMatchedAndConditionExpressionColumns.Clear();
            this.context.SynchronizeMatchedAndConditionExpressionColumns.AddRange(this.context.ColumnMappings.Where(AttributeFilters2.Instance.IsNotOutputDirection));

            foreach (var col in columns)
            {
                var scope = new KeyFilterScope22();
                scope.Member = col;

                foreach (var remove in this.context.ColumnMappings.Where(scope.IsMatch))
                {
                    this.context.SynchronizeMatchedAndConditionExpressionColumns.Remove(remove);
                }
            }
        }

        /// <summary>
        /// Adds the columns DeleteMatchedAndConditionLambda selects to DeleteMatchedAndConditionExpressionColumns without clearing it. Nothing here
        /// checks whether a column is already present. Run it after ReplaceHeoAndRemove, whose
        /// Clear would discard these additions.
        /// </summary>
        private void AppendToHeo()
        {
            foreach (var col in ExpressionMemberExtensions.GetMembers(this.DeleteMatchedAndConditionLambda))
            {
                var scope = new AppendHeoScope();
                scope.Member = col;

                foreach (var add in this.context.ColumnMappings.Where(scope.IsMatch))
                {
                    this.context.DeleteMatchedAndConditionExpressionColumns.Add(add);
                }
            }
        }

        /// <summary>
        /// Same as AppendToHeo, adding UpdateMatchedAndConditionLambda's columns to UpdateMatchedAndConditionExpressionColumns after
        /// ReplaceHemAndRemove.
        /// </summary>
        private void AppendToHem()
        {
            foreach (var col in ExpressionMemberExtensions.GetMembers(this.UpdateMatchedAndConditionLambda))
            {
                var scope = new AppendHemScope();
                scope.Member = col;

                foreach (var add in this.context.ColumnMappings.Where(scope.IsMatch))
                {
                    this.context.UpdateMatchedAndConditionExpressionColumns.Add(add);
                }
            }
        }

        /// <summary>
        /// Same as AppendToHeo, adding DeleteMatchedAndOneNotConditionLambda's columns to DeleteMatchedAndOneNotConditionExpressionColumns after
        /// ReplaceHepAndRemove.
        /// </summary>
        private void AppendToHep()
        {
            foreach (var col in ExpressionMemberExtensions.GetMembers(this.DeleteMatchedAndOneNotConditionLambda))
            {
                var scope = new AppendHepScope();
                scope.Member = col;

                foreach (var add in this.context.ColumnMappings.Where(scope.IsMatch))
                {
                    this.context.DeleteMatchedAndOneNotConditionExpressionColumns.Add(add);
                }
            }
        }

        /// <summary>
        /// Same as AppendToHeo, adding UpdateMatchedAndOneNotConditionLambda's columns to UpdateMatchedAndOneNotConditionExpressionColumns after
        /// ReplaceHenAndRemove.
        /// </summary>
        private void AppendToHen()
        {
            foreach (var col in ExpressionMemberExtensions.GetMembers(this.UpdateMatchedAndOneNotConditionLambda))
            {
                var scope = new AppendHenScope();
                scope.Member = col;

                foreach (var add in this.context.ColumnMappings.Where(scope.IsMatch))
                {
                    this.context.UpdateMatchedAndOneNotConditionExpressionColumns.Add(add);
                }
            }
        }

        /// <summary>
        /// Same as AppendToHeo, adding SynchronizeMatchedAndConditionLambda's columns to SynchronizeMatchedAndConditionExpressionColumns after ReplaceHeqAndRemove.
        /// </summary>
        private void AppendToHeq()
        {
            foreach (var col in ExpressionMemberExtensions.GetMembers(this.SynchronizeMatchedAndConditionLambda))
            {
                var scope = new AppendHeqScope();
                scope.Member = col;

                foreach (var add in this.context.ColumnMappings.Where(scope.IsMatch))
                {
                    this.context.SynchronizeMatchedAndConditionExpressionColumns.Add(add);
                }
            }
        }

        /// <summary>
        /// Same rebuild as ReplaceHeoAndRemove for SynchronizeMatchedAndOneNotConditionExpressionColumns with IgnoreOnSynchronizeMatchedAndOneNotConditionLambda; AppendToHer must
        /// run after it.
        /// </summary>
        private void ReplaceHerAndRemove()
        {
            var columns = ExpressionMemberExtensions.GetMembers(this.IgnoreOnSynchronizeMatchedAndOneNotConditionLambda);
            this.context.SynchronizeMatchedAndOneNotConditionExpressionColumns.Clear();
            this.context.SynchronizeMatchedAndOneNotConditionExpressionColumns.AddRange(this.context.ColumnMappings.Where(AttributeFilters2.Instance.IsNotOutputDirection));

            foreach (var col in columns)
            {
                var scope = new KeyFilterScope28();
                scope.Member = col;

                foreach (var remove in this.context.ColumnMappings.Where(scope.IsMatch))
                {
                    this.context.SynchronizeMatchedAndOneNotConditionExpressionColumns.Remove(remove);
                }
            }
        }

        /// <summary>
        /// Same as AppendToHeo, adding SynchronizeMatchedAndOneNotConditionLambda's columns to SynchronizeMatchedAndOneNotConditionExpressionColumns after
        /// ReplaceHerAndRemove.
        /// </summary>
        private void AppendToHer()
        {
            foreach (var col in ExpressionMemberExtensions.GetMembers(this.SynchronizeMatchedAndOneNotConditionLambda))
            {
                var scope = new AppendHerScope();
                scope.Member = col;

                foreach (var add in this.context.ColumnMappings.Where(scope.IsMatch))
                {
                    this.context.SynchronizeMatchedAndOneNotConditionExpressionColumns.Add(add);
                }
            }
        }

        /// <summary>
        /// Same as AppendToHeo, adding MergeMatchedAndOneNotConditionLambda's columns to MergeMatchedAndOneNotConditionExpressionColumns after
        /// ReplaceHelAndRemove.
        /// </summary>
        private void AppendToHel()
        {
            foreach (var col in ExpressionMemberExtensions.GetMembers(this.MergeMatchedAndOneNotConditionLambda))
            {
                var scope = new AppendHelScope();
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
            public MemberAccessor Member;

            internal bool IsMatch(ColumnMapping2 mapping) => mapping.Accessor.ToString() == Member.ToString();
        }

        private sealed class AppendHelScope : MemberScope { }
        private sealed class AppendHemScope : MemberScope { }
        private sealed class AppendHenScope : MemberScope { }
        private sealed class AppendHeoScope : MemberScope { }
        private sealed class AppendHepScope : MemberScope { }
        private sealed class AppendHeqScope : MemberScope { }
        private sealed class AppendHerScope : MemberScope { }
        private sealed class ArchivedFlagScope : MemberScope { }
        private sealed class EditedFlagScope : MemberScope { }
        private sealed class KeyFilterScope11 : MemberScope { }
        private sealed class KeyFilterScope12 : MemberScope { }
        private sealed class KeyFilterScope13 : MemberScope { }
        private sealed class KeyFilterScope14 : MemberScope { }
        private sealed class KeyFilterScope15 : MemberScope { }
        private sealed class KeyFilterScope18 : MemberScope { }
        private sealed class KeyFilterScope19 : MemberScope { }
        private sealed class KeyFilterScope20 : MemberScope { }
        private sealed class KeyFilterScope21 : MemberScope { }
        private sealed class KeyFilterScope22 : MemberScope { }
        private sealed class KeyFilterScope28 : MemberScope { }
    }
}
