/*
 * Builds the bulk context's per-operation column lists and per-column coalesce flags from lambda
 * expressions. Each method turns its lambda into member paths with
 * MemberPathExtensions.ToMemberPaths, then matches each path's ToString text against SourceName in
 * Context.Mappings. Reset methods clear a context list in place and refill it with the eligible
 * columns minus the matched ones. Collect methods append the matched columns to a context list,
 * and Mark methods set one boolean on the matched mappings. Because a flag is set on the
 * ColumnMapping2 object itself, it shows through Mappings and every list holding that column, and
 * for any one list its Reset must run before its Collect or the Collect result is cleared.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Linq.Expressions;

namespace GarbeNia
{
    public partial class BulkOperation : IDisposable
    {
        /// <summary>
        /// Rebuilds MergeMatchedAndConditionMappings as every Mappings column with UseBulkColumn true and IsTechnicalIdentity false, minus the columns matched
        /// by LambdaIgnoreOnMergeMatchedAndConditionExpression. With eligible A, B, C and a filter picking B, MergeMatchedAndConditionMappings ends as A, C. An
        /// empty filter leaves all eligible columns.
        /// </summary>
        private void ResetIgnoreOnMergeMatchedAndConditionFromExpression()
        {
            // If ToMemberPaths yields no paths, the loop below removes nothing and the list ends
            // as every eligible column.
            var lstProperties = MemberPathExtensions.ToMemberPaths(LambdaIgnoreOnMergeMatchedAndConditionExpression);
            // This is the context's own list object, not a copy, so the Clear and AddRange below
            // change the context's state directly.
            var lstColumnMappings = this.Context.MergeMatchedAndConditionMappings;

            // The list is cleared in place rather than replaced, so other holders of this MergeMatchedAndConditionMappings
            // reference see the rebuilt contents.
            lstColumnMappings.Clear();
            // Eligibility is fixed here: a column with UseBulkColumn false or IsTechnicalIdentity
            // true never enters through this step, whatever the lambda names. AddRange enumerates
            // the Where at once, so the list reflects Mappings as it is at this moment.
            lstColumnMappings.AddRange(this.Context.Mappings.Where(x => x.UseBulkColumn == true && x.IsTechnicalIdentity == false));

            // For a path that matches no SourceName the inner loop runs zero times, so an unknown
            // name in the lambda is passed over without any error.
            foreach (var item in lstProperties)
            {
                // A member path is matched to columns by SourceName, so one path can remove several
                // columns. A matched column that was never eligible makes Remove a no-op.
                foreach (var column in this.Context.Mappings.Where(x => x.SourceName == item.ToString()))
                {
                    // List.Remove drops only the first equal entry. This leaves no copies only
                    // while Mappings holds each column once.
                    lstColumnMappings.Remove(column);
                }
            }
        }

        /// <summary>
        /// Same rebuild as ResetIgnoreOnMergeMatchedAndConditionFromExpression, for MergeMatchedAndOneNotConditionMappings. It clears anything CollectMergeMatchedAndOneNotConditionFromExpression added earlier,
        /// so to keep both results this must run before that append.
        /// </summary>
        private void ResetIgnoreOnMergeMatchedAndOneNotConditionFromExpression()
        {
            // This reads the ignore lambda, while
            // CollectMergeMatchedAndOneNotConditionFromExpression reads
            // LambdaMergeMatchedAndOneNotConditionExpression, so one lambda removes from the same
            // list the other adds to.
            var lstProperties = MemberPathExtensions.ToMemberPaths(LambdaIgnoreOnMergeMatchedAndOneNotConditionExpression);
            var lstColumnMappings = this.Context.MergeMatchedAndOneNotConditionMappings;

            // Example: with eligible A, B, C, an ignore lambda naming A and a Collect naming D,
            // calling this first gives B, C, D; calling the Collect first gives B, C.
            lstColumnMappings.Clear();
            lstColumnMappings.AddRange(this.Context.Mappings.Where(x => x.UseBulkColumn == true && x.IsTechnicalIdentity == false));

            foreach (var item in lstProperties)
            {
                foreach (var column in this.Context.Mappings.Where(x => x.SourceName == item.ToString()))
                {
                    lstColumnMappings.Remove(column);
                }
            }
        }

        /// <summary>
        /// Same rebuild for DeleteMatchedAndConditionMappings. Running CollectDeleteMatchedAndConditionFromExpression before it loses that append.
        /// </summary>
        private void ResetIgnoreOnDeleteMatchedAndConditionFromExpression()
        {
            var lstProperties = MemberPathExtensions.ToMemberPaths(LambdaIgnoreOnDeleteMatchedAndConditionExpression);
            // After this rebuild the list holds eligible columns only; an ineligible column can
            // reach DeleteMatchedAndConditionMappings only through
            // CollectDeleteMatchedAndConditionFromExpression run afterward.
            var lstColumnMappings = this.Context.DeleteMatchedAndConditionMappings;

            lstColumnMappings.Clear();
            lstColumnMappings.AddRange(this.Context.Mappings.Where(x => x.UseBulkColumn == true && x.IsTechnicalIdentity == false));

            foreach (var item in lstProperties)
            {
                foreach (var column in this.Context.Mappings.Where(x => x.SourceName == item.ToString()))
                {
                    lstColumnMappings.Remove(column);
                }
            }
        }

        /// <summary>
        /// Only ever sets CoalesceOnUpdate to true; columns not matched keep whatever value they already had.
        /// Running it again changes nothing further.
        /// </summary>
        private void MarkCoalesceOnUpdateFromExpression()
        {
            // A path matching no mapping changes nothing, and a path matching two mappings that
            // share a SourceName flags both.
            var lstProperties = MemberPathExtensions.ToMemberPaths(LambdaCoalesceOnUpdateExpression);

            foreach (var item in lstProperties)
            {
                foreach (var column in this.Context.Mappings.Where(x => x.SourceName == item.ToString()))
                {
                    // The flag goes on the mapping object itself, so it is seen through Mappings
                    // and through every context list that already holds this column.
                    column.CoalesceOnUpdate = true;
                }
            }
        }

        /// <summary>
        /// Sets CoalesceOnMergeUpdate to true on each mapping whose SourceName matches a path from
        /// LambdaCoalesceOnMergeUpdateExpression. Nothing here clears the flag, so dropping a
        /// member from the lambda and calling again does not undo an earlier mark.
        /// </summary>
        private void MarkCoalesceOnMergeUpdateFromExpression()
        {
            var lstProperties = MemberPathExtensions.ToMemberPaths(LambdaCoalesceOnMergeUpdateExpression);

            foreach (var item in lstProperties)
            {
                foreach (var column in this.Context.Mappings.Where(x => x.SourceName == item.ToString()))
                {
                    column.CoalesceOnMergeUpdate = true;
                }
            }
        }

        /// <summary>
        /// Synchronize counterpart of MarkCoalesceOnUpdateFromExpression: flags the mappings
        /// matched by LambdaCoalesceOnSynchronizeUpdateExpression without regard to UseBulkColumn
        /// or IsTechnicalIdentity.
        /// </summary>
        private void MarkCoalesceOnSynchronizeUpdateFromExpression()
        {
            var lstProperties = MemberPathExtensions.ToMemberPaths(LambdaCoalesceOnSynchronizeUpdateExpression);

            foreach (var item in lstProperties)
            {
                foreach (var column in this.Context.Mappings.Where(x => x.SourceName == item.ToString()))
                {
                    column.CoalesceOnSynchronizeUpdate = true;
                }
            }
        }

        /// <summary>
        /// Sets CoalesceDestinationOnUpdate, a flag separate from CoalesceOnUpdate and driven by a
        /// different lambda, so one column can end with either, both or neither.
        /// </summary>
        private void MarkCoalesceDestinationOnUpdateFromExpression()
        {
            var lstProperties = MemberPathExtensions.ToMemberPaths(LambdaCoalesceDestinationOnUpdateExpression);

            foreach (var item in lstProperties)
            {
                foreach (var column in this.Context.Mappings.Where(x => x.SourceName == item.ToString()))
                {
                    column.CoalesceDestinationOnUpdate = true;
                }
            }

        }

        /// <summary>
        /// Merge counterpart of MarkCoalesceDestinationOnUpdateFromExpression; repeated calls only
        /// set CoalesceDestinationOnMergeUpdate to true again.
        /// </summary>
        private void MarkCoalesceDestinationOnMergeUpdateFromExpression()
        {
            var lstProperties = MemberPathExtensions.ToMemberPaths(LambdaCoalesceDestinationOnMergeUpdateExpression);

            foreach (var item in lstProperties)
            {
                foreach (var column in this.Context.Mappings.Where(x => x.SourceName == item.ToString()))
                {
                    column.CoalesceDestinationOnMergeUpdate = true;
                }
            }
        }

        /// <summary>
        /// Same rebuild for DeleteMatchedAndOneNotConditionMappings. Running CollectDeleteMatchedAndOneNotConditionFromExpression before it loses that append.
        /// </summary>
        private void ResetIgnoreOnDeleteMatchedAndOneNotConditionFromExpression()
        {
            var lstProperties = MemberPathExtensions.ToMemberPaths(LambdaIgnoreOnDeleteMatchedAndOneNotConditionExpression);
            var lstColumnMappings = this.Context.DeleteMatchedAndOneNotConditionMappings;

            lstColumnMappings.Clear();
            // An ineligible column named in the ignore lambda is still looked up below, but Remove
            // does not find it and returns false without error.
            lstColumnMappings.AddRange(this.Context.Mappings.Where(x => x.UseBulkColumn == true && x.IsTechnicalIdentity == false));

            foreach (var item in lstProperties)
            {
                foreach (var column in this.Context.Mappings.Where(x => x.SourceName == item.ToString()))
                {
                    lstColumnMappings.Remove(column);
                }
            }
        }

        /// <summary>
        /// Same rebuild for SynchronizeMatchedAndConditionMappings. Running CollectSynchronizeMatchedAndConditionFromExpression before it loses that append.
        /// </summary>
        private void ResetIgnoreOnSynchronizeMatchedAndConditionFromExpression()
        {
            var lstProperties = MemberPathExtensions.ToMemberPaths(LambdaIgnoreOnSynchronizeMatchedAndConditionExpression);
            var lstColumnMappings = this.Context.SynchronizeMatchedAndConditionMappings;

            lstColumnMappings.Clear();
            lstColumnMappings.AddRange(this.Context.Mappings.Where(x => x.UseBulkColumn == true && x.IsTechnicalIdentity == false));

            foreach (var item in lstProperties)
            {
                // String == is ordinal, so a path whose text differs from SourceName only in
                // letter case matches nothing and its column stays in the list.
                foreach (var column in this.Context.Mappings.Where(x => x.SourceName == item.ToString()))
                {
                    lstColumnMappings.Remove(column);
                }
            }
        }

        /// <summary>
        /// Same rebuild for SynchronizeMatchedAndOneNotConditionMappings. Running CollectSynchronizeMatchedAndOneNotConditionFromExpression before it loses that append.
        /// </summary>
        private void ResetIgnoreOnSynchronizeMatchedAndOneNotConditionFromExpression()
        {
            var lstProperties = MemberPathExtensions.ToMemberPaths(LambdaIgnoreOnSynchronizeMatchedAndOneNotConditionExpression);
            var lstColumnMappings = this.Context.SynchronizeMatchedAndOneNotConditionMappings;

            lstColumnMappings.Clear();
            lstColumnMappings.AddRange(this.Context.Mappings.Where(x => x.UseBulkColumn == true && x.IsTechnicalIdentity == false));

            foreach (var item in lstProperties)
            {
                foreach (var column in this.Context.Mappings.Where(x => x.SourceName == item.ToString()))
                {
                    lstColumnMappings.Remove(column);
                }
            }
        }

        /// <summary>
        /// Appends the columns matched by LambdaUpdateMatchedAndOneNotConditionExpression to UpdateMatchedAndOneNotConditionMappings, with no eligibility check on UseBulkColumn
        /// or IsTechnicalIdentity. Nothing is deduplicated, so a second call or a repeated path adds the same
        /// column again.
        /// </summary>
        private void CollectUpdateMatchedAndOneNotConditionFromExpression()
        {
            var lstProperties = MemberPathExtensions.ToMemberPaths(LambdaUpdateMatchedAndOneNotConditionExpression);

            // Matches are gathered in a local list and appended in one AddRange, so if the lookup
            // throws partway the context list is left as it was.
            var lstDbColumn = new List<ColumnMapping2>();

            foreach (var item in lstProperties)
            {
                foreach (var column in this.Context.Mappings.Where(x => x.SourceName == item.ToString()))
                {
                    // Example: a lambda yielding paths B and B adds column B twice; two mappings
                    // sharing SourceName B also add two entries.
                    lstDbColumn.Add(column);
                }
            }

            this.Context.UpdateMatchedAndOneNotConditionMappings.AddRange(lstDbColumn);
        }

        /// <summary>
        /// Appends to MergeMatchedAndOneNotConditionMappings, which ResetIgnoreOnMergeMatchedAndOneNotConditionFromExpression clears and refills. Calling this after that rebuild
        /// keeps both sets of columns.
        /// </summary>
        private void CollectMergeMatchedAndOneNotConditionFromExpression()
        {
            // Columns added here skip the UseBulkColumn and IsTechnicalIdentity filter the Reset
            // step applies, so a technical identity column named in this lambda does enter the
            // list.
            var lstProperties = MemberPathExtensions.ToMemberPaths(LambdaMergeMatchedAndOneNotConditionExpression);

            var lstColumnMappings = new List<ColumnMapping2>();
            foreach (var item in lstProperties)
            {
                foreach (var column in this.Context.Mappings.Where(x => x.SourceName == item.ToString()))
                {
                    lstColumnMappings.Add(column);
                }
            }

            // The new columns land after the current contents, in path order, and within one path
            // in Mappings order.
            this.Context.MergeMatchedAndOneNotConditionMappings.AddRange(lstColumnMappings);
        }

        /// <summary>
        /// Appends to MergeMatchedAndConditionMappings after whatever ResetIgnoreOnMergeMatchedAndConditionFromExpression left there. Running ResetIgnoreOnMergeMatchedAndConditionFromExpression afterward
        /// discards these columns.
        /// </summary>
        private void CollectMergeMatchedAndConditionFromExpression()
        {
            var lstProperties = MemberPathExtensions.ToMemberPaths(LambdaMergeMatchedAndConditionExpression);

            var lstColumnMappings = new List<ColumnMapping2>();
            foreach (var item in lstProperties)
            {
                foreach (var column in this.Context.Mappings.Where(x => x.SourceName == item.ToString()))
                {
                    lstColumnMappings.Add(column);
                }
            }

            this.Context.MergeMatchedAndConditionMappings.AddRange(lstColumnMappings);
        }

        /// <summary>
        /// Appends the columns matched by LambdaDeleteMatchedAndConditionExpression to
        /// DeleteMatchedAndConditionMappings, after whatever the rebuild left there, with no
        /// eligibility check and no deduplication.
        /// </summary>
        private void CollectDeleteMatchedAndConditionFromExpression()
        {
            var lstProperties = MemberPathExtensions.ToMemberPaths(LambdaDeleteMatchedAndConditionExpression);

            var lstColumnMappings = new List<ColumnMapping2>();
            foreach (var item in lstProperties)
            {
                foreach (var column in this.Context.Mappings.Where(x => x.SourceName == item.ToString()))
                {
                    lstColumnMappings.Add(column);
                }
            }

            this.Context.DeleteMatchedAndConditionMappings.AddRange(lstColumnMappings);
        }

        /// <summary>
        /// Appends to SynchronizeMatchedAndOneNotConditionMappings. With eligible A, B, C, the
        /// reset ignoring C and this lambda naming C, the list ends as A, B, C, so a column can be
        /// ignored and re-added in one setup.
        /// </summary>
        private void CollectSynchronizeMatchedAndOneNotConditionFromExpression()
        {
            var lstProperties = MemberPathExtensions.ToMemberPaths(LambdaSynchronizeMatchedAndOneNotConditionExpression);

            var lstColumnMappings = new List<ColumnMapping2>();
            foreach (var item in lstProperties)
            {
                foreach (var column in this.Context.Mappings.Where(x => x.SourceName == item.ToString()))
                {
                    lstColumnMappings.Add(column);
                }
            }

            this.Context.SynchronizeMatchedAndOneNotConditionMappings.AddRange(lstColumnMappings);
        }

        /// <summary>
        /// Same rebuild for UpdateMatchedAndConditionMappings. Running CollectUpdateMatchedAndConditionFromExpression before it loses that append.
        /// </summary>
        private void ResetIgnoreOnUpdateMatchedAndConditionFromExpression()
        {
            var lstProperties = MemberPathExtensions.ToMemberPaths(LambdaIgnoreOnUpdateMatchedAndConditionExpression);
            var lstColumnMappings = this.Context.UpdateMatchedAndConditionMappings;

            lstColumnMappings.Clear();
            // This is the same eligibility filter the other rebuilds use; changing it in one place
            // alone would give the update list a different base set of columns from the merge,
            // delete and synchronize lists.
            lstColumnMappings.AddRange(this.Context.Mappings.Where(x => x.UseBulkColumn == true && x.IsTechnicalIdentity == false));

            foreach (var item in lstProperties)
            {
                foreach (var column in this.Context.Mappings.Where(x => x.SourceName == item.ToString()))
                {
                    lstColumnMappings.Remove(column);
                }
            }
        }

        /// <summary>
        /// Appends the columns matched by LambdaUpdateMatchedAndConditionExpression to
        /// UpdateMatchedAndConditionMappings. After
        /// ResetIgnoreOnUpdateMatchedAndConditionFromExpression with eligible A, B, C and an ignore
        /// on B, a lambda naming B leaves A, C, B.
        /// </summary>
        private void CollectUpdateMatchedAndConditionFromExpression()
        {
            var lstProperties = MemberPathExtensions.ToMemberPaths(LambdaUpdateMatchedAndConditionExpression);

            var lstColumnMappings = new List<ColumnMapping2>();
            foreach (var item in lstProperties)
            {
                foreach (var column in this.Context.Mappings.Where(x => x.SourceName == item.ToString()))
                {
                    lstColumnMappings.Add(column);
                }
            }

            this.Context.UpdateMatchedAndConditionMappings.AddRange(lstColumnMappings);
        }

        /// <summary>
        /// Appends to SynchronizeMatchedAndConditionMappings without a reset. With the list at A, B
        /// and a lambda naming A, one call gives A, B, A and a second gives A, B, A, A.
        /// </summary>
        private void CollectSynchronizeMatchedAndConditionFromExpression()
        {
            var lstProperties = MemberPathExtensions.ToMemberPaths(LambdaSynchronizeMatchedAndConditionExpression);

            var lstColumnMappings = new List<ColumnMapping2>();
            foreach (var item in lstProperties)
            {
                foreach (var column in this.Context.Mappings.Where(x => x.SourceName == item.ToString()))
                {
                    lstColumnMappings.Add(column);
                }
            }

            this.Context.SynchronizeMatchedAndConditionMappings.AddRange(lstColumnMappings);
        }

        /// <summary>
        /// Appends to DeleteMatchedAndOneNotConditionMappings; a path naming no mapped SourceName
        /// adds nothing and raises no error.
        /// </summary>
        private void CollectDeleteMatchedAndOneNotConditionFromExpression()
        {
            var lstProperties = MemberPathExtensions.ToMemberPaths(LambdaDeleteMatchedAndOneNotConditionExpression);

            var lstColumnMappings = new List<ColumnMapping2>();
            foreach (var item in lstProperties)
            {
                foreach (var column in this.Context.Mappings.Where(x => x.SourceName == item.ToString()))
                {
                    lstColumnMappings.Add(column);
                }
            }

            this.Context.DeleteMatchedAndOneNotConditionMappings.AddRange(lstColumnMappings);
        }

        /// <summary>
        /// Synchronize counterpart of the other CoalesceDestination markers: sets
        /// CoalesceDestinationOnSynchronizeUpdate to true on the matched mappings and never to
        /// false.
        /// </summary>
        private void MarkCoalesceDestinationOnSynchronizeUpdateFromExpression()
        {
            var lstProperties = MemberPathExtensions.ToMemberPaths(LambdaCoalesceDestinationOnSynchronizeUpdateExpression);

            foreach (var item in lstProperties)
            {
                foreach (var column in this.Context.Mappings.Where(x => x.SourceName == item.ToString()))
                {
                    // Every mapping sharing the SourceName is flagged, including ones the Reset
                    // steps keep out of the operation lists.
                    column.CoalesceDestinationOnSynchronizeUpdate = true;
                }
            }
        }
    }
}
