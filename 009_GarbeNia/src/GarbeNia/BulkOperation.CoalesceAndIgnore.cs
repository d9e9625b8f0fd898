/*
 * Translates lists of column names into per-column flags and into the membership of the Context
 * column lists (Parameters, Commands, Filters, Projections, Joins). A name matches a column when
 * it equals that column's DefaultExpression among Context.Chunks. The Mark methods set one boolean
 * on every matching column and skip names that match nothing, while the Collect and Remove methods
 * add matches to, or drop them from, one list. The Reset methods rebuild a list from the
 * non-computed columns and then take the named ones out. The Apply methods treat their names as a
 * list of columns to keep: each name must exist and be a valid source column or an exception is
 * thrown, and every other column is then flagged.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Linq.Expressions;
using System.Data.Common;

namespace GarbeNia
{
    public partial class BulkOperation : IDisposable
    {
        /// <summary>
        /// Every column whose DefaultExpression equals a listed name is flagged, including several columns sharing
        /// one name. A null name list throws on enumeration.
        /// </summary>
        private void MarkCoalesceDestinationOnSynchronizeUpdate()
        {
            foreach (string name in this.CoalesceDestinationOnSynchronizeUpdateNames)
            {
                // String == compares ordinally and is case-sensitive, so "Name" does not match
                // "name".
                foreach (var column in this.Context.Chunks.Where(c => c.DefaultExpression == name))
                {
                    // This only ever sets the flag to true and never clears it, so a second call
                    // with the same list gives the same result as one call.
                    column.IsTracked = true;
                }
            }
        }

        /// <summary>
        /// `is null == false` parses as `(x is null) == false`; &amp;&amp; short-circuits, so Count
        /// is never read when the list is null, and an empty list also returns false.
        /// </summary>
        private bool HasOnMergeInsertInputNames()
        {
            return this.OnMergeInsertInputNames is null == false && this.OnMergeInsertInputNames.Count > 0;
        }

        /// <summary>
        /// Uses the same test as above: false for a null list or one with zero names.
        /// </summary>
        private bool HasOnSynchronizeUpdateInputNames()
        {
            return this.OnSynchronizeUpdateInputNames is null == false && this.OnSynchronizeUpdateInputNames.Count > 0;
        }

        private bool HasOnSynchronizeInsertInputNames()
        {
            return this.OnSynchronizeInsertInputNames is null == false && this.OnSynchronizeInsertInputNames.Count > 0;
        }

        private bool HasOnMergeUpdateInputNames()
        {
            return this.OnMergeUpdateInputNames is null == false && this.OnMergeUpdateInputNames.Count > 0;
        }

        /// <summary>
        /// Follows the same pattern as the synchronize variant, but the flag it sets is
        /// IsNaturalKey; a null name list throws when the foreach starts.
        /// </summary>
        private void MarkCoalesceDestinationOnMergeUpdate()
        {
            foreach (string name in this.CoalesceDestinationOnMergeUpdateNames)
            {
                foreach (var column in this.Context.Chunks.Where(c => c.DefaultExpression == name))
                {
                    column.IsNaturalKey = true;
                }
            }
        }

        /// <summary>
        /// A name that matches no column is skipped without error, unlike the Apply methods further
        /// down.
        /// </summary>
        private void MarkCoalesceDestinationOnUpdate()
        {
            foreach (string name in this.CoalesceDestinationOnUpdateNames)
            {
                foreach (var column in this.Context.Chunks.Where(c => c.DefaultExpression == name))
                {
                    column.IsInput = true;
                }
            }
        }

        private void MarkCoalesceOnSynchronizeUpdate()
        {
            foreach (string name in this.CoalesceOnSynchronizeUpdateNames)
            {
                foreach (var column in this.Context.Chunks.Where(c => c.DefaultExpression == name))
                {
                    column.IsMatched = true;
                }
            }
        }

        private void MarkCoalesceOnMergeUpdate()
        {
            foreach (string name in this.CoalesceOnMergeUpdateNames)
            {
                foreach (var column in this.Context.Chunks.Where(c => c.DefaultExpression == name))
                {
                    column.IsVersion = true;
                }
            }
        }

        private void MarkCoalesceOnUpdate()
        {
            foreach (string name in this.CoalesceOnUpdateNames)
            {
                foreach (var column in this.Context.Chunks.Where(c => c.DefaultExpression == name))
                {
                    column.IsOutput = true;
                }
            }
        }

        /// <summary>
        /// Nothing checks whether a column is already in Parameters, so a name listed twice adds
        /// its columns twice.
        /// </summary>
        private void CollectDeleteMatchedAndCondition()
        {
            foreach (string name in this.DeleteMatchedAndConditionNames)
            {
                IEnumerable<BulkColumnInfo> columns = this.Context.Chunks.Where(c => c.DefaultExpression == name);

                foreach (var column in columns)
                {
                    // ResetIgnoreOnDeleteMatchedAndCondition clears Parameters, so anything added
                    // here before that reset runs is discarded.
                    this.Context.Parameters.Add(column);
                }
            }
        }

        /// <summary>
        /// Appends matches to Commands. ResetIgnoreOnDeleteMatchedAndOneNotCondition clears
        /// Commands, so the order of the two calls decides whether these additions survive.
        /// </summary>
        private void CollectDeleteMatchedAndOneNotCondition()
        {
            foreach (string name in this.DeleteMatchedAndOneNotConditionNames)
            {
                IEnumerable<BulkColumnInfo> columns = this.Context.Chunks.Where(c => c.DefaultExpression == name);

                foreach (var column in columns)
                {
                    this.Context.Commands.Add(column);
                }
            }
        }

        /// <summary>
        /// A name with no matching column makes no Remove call, so Filters is left as it was for
        /// that name.
        /// </summary>
        private void RemoveIgnoreColumnOutput()
        {
            foreach (string name in this.IgnoreColumnOutputNames)
            {
                IEnumerable<BulkColumnInfo> columns = this.Context.Chunks.Where(c => c.DefaultExpression == name);

                foreach (var column in columns)
                {
                    this.Context.Filters.Remove(column);
                }
            }
        }

        private void MarkIgnoreOnInsert()
        {
            foreach (string name in this.IgnoreOnInsertNames)
            {
                foreach (var column in this.Context.Chunks.Where(c => c.DefaultExpression == name))
                {
                    column.SkipOnUpdate = true;
                }
            }
        }

        /// <summary>
        /// Writes the same IsReadOnly flag that ApplyOnMergeInsertInputs sets on columns that are
        /// not kept, so a column ends up read-only if either method marks it.
        /// </summary>
        private void MarkIgnoreOnMergeInsert()
        {
            foreach (string name in this.IgnoreOnMergeInsertNames)
            {
                foreach (var column in this.Context.Chunks.Where(c => c.DefaultExpression == name))
                {
                    column.IsReadOnly = true;
                }
            }
        }

        /// <summary>
        /// Rebuilds Parameters from scratch: first every non-key column, then the named
        /// ones are dropped. Names matching no column are silently ignored, unlike the Apply
        /// methods, which throw.
        /// </summary>
        private void ResetIgnoreOnDeleteMatchedAndCondition()
        {
            // The name list is read before Parameters is cleared; a null list throws only after
            // Parameters has already been rebuilt.
            var names = this.IgnoreOnDeleteMatchedAndConditionNames;
            this.Context.Parameters.Clear();
            // Computed columns never enter Parameters here, whether or not they are named.
            this.Context.Parameters.AddRange(this.Context.Chunks.Where(c => !c.IsComputed));

            // Example: Chunks A, B (computed), C with names ["C"] gives Parameters = [A].
            foreach (string name in names) // remove specified when in input
            {
                foreach (var column in this.Context.Chunks.Where(c => c.DefaultExpression == name))
                {
                    this.Context.Parameters.Remove(column);
                }
            }
        }

        /// <summary>
        /// Follows the same clear, refill and remove sequence, but for Projections; anything
        /// already in Projections is replaced.
        /// </summary>
        private void ResetIgnoreOnMergeMatchedAndCondition()
        {
            var names = this.IgnoreOnMergeMatchedAndConditionNames;
            this.Context.Projections.Clear();
            this.Context.Projections.AddRange(this.Context.Chunks.Where(c => !c.IsComputed));

            foreach (string name in names)
            {
                foreach (var column in this.Context.Chunks.Where(c => c.DefaultExpression == name))
                {
                    this.Context.Projections.Remove(column);
                }
            }
        }

        /// <summary>
        /// Rebuilds Commands in the same way, discarding whatever
        /// CollectDeleteMatchedAndOneNotCondition added earlier.
        /// </summary>
        private void ResetIgnoreOnDeleteMatchedAndOneNotCondition()
        {
            var names = this.IgnoreOnDeleteMatchedAndOneNotConditionNames;
            this.Context.Commands.Clear();
            this.Context.Commands.AddRange(this.Context.Chunks.Where(c => !c.IsComputed));

            foreach (string name in names)
            {
                foreach (var column in this.Context.Chunks.Where(c => c.DefaultExpression == name))
                {
                    this.Context.Commands.Remove(column);
                }
            }
        }

        /// <summary>
        /// Rebuilds Joins from the non-computed columns, minus every column whose DefaultExpression
        /// is listed.
        /// </summary>
        private void ResetIgnoreOnMergeMatchedAndOneNotCondition()
        {
            var names = this.IgnoreOnMergeMatchedAndOneNotConditionNames;
            this.Context.Joins.Clear();
            this.Context.Joins.AddRange(this.Context.Chunks.Where(c => !c.IsComputed));

            foreach (string name in names)
            {
                foreach (var column in this.Context.Chunks.Where(c => c.DefaultExpression == name))
                {
                    this.Context.Joins.Remove(column);
                }
            }
        }

        /// <summary>
        /// Every name is validated before any flag is set, so an exception leaves all columns
        /// unchanged.
        /// </summary>
        private void ApplyOnMergeInsertInputs()
        {
            var srcs = new List<BulkColumnInfo>();
            foreach (var nameKeep in this.OnMergeInsertInputNames)
            {
                // src collects every column with this name, while dest is only the first match
                // among GetNonMatchingSourceColumns, used here purely as an existence check.
                var src = this.Context.Chunks.Where(c => c.DefaultExpression == nameKeep).ToList();
                var dest = this.GetNonMatchingSourceColumns().FirstOrDefault(c => c.DefaultExpression == nameKeep);
                // The not-found check comes first, so a name missing from Chunks reports "not
                // found" even though dest is null as well.
                if (src.Count == 0)
                {
                    throw new Exception("Oops! a column `" + nameKeep + "` has been specified but was not found for the option 'OnMergeInsertInputNames'.");
                }
                if (dest == null)
                {
                    throw new Exception("Oops! a column `" + nameKeep + "` has been specified but was invalid  for the option 'OnMergeInsertInputNames'.");
                }

                foreach (var item in src)
                {
                    srcs.Add(item);
                }
            }

            // Example: Chunks A, B, C with names ["A"] marks B and C read-only. With an empty list
            // srcs stays empty and every column is flagged.
            foreach (var item in this.Context.Chunks.Where(n => !srcs.Contains(n)))
            {
                item.IsReadOnly = true;
            }
        }

        /// <summary>
        /// Validates each name against GetMappableSourceColumns instead of the non-matching set,
        /// then sets IsForeignKey on every column that is not kept.
        /// </summary>
        private void ApplyOnSynchronizeUpdateInputs()
        {
            var srcs = new List<BulkColumnInfo>();
            foreach (var nameKeep in this.OnSynchronizeUpdateInputNames)
            {
                var src = this.Context.Chunks.Where(c => c.DefaultExpression == nameKeep).ToList();
                var dest = this.GetMappableSourceColumns().FirstOrDefault(c => c.DefaultExpression == nameKeep);
                if (src.Count == 0)
                {
                    throw new Exception("Oops! a column `" + nameKeep + "` has been specified but was not found for the option 'OnSynchronizeUpdateInputNames'.");
                }
                if (dest == null)
                {
                    throw new Exception("Oops! a column `" + nameKeep + "` has been specified but was invalid  for the option 'OnSynchronizeUpdateInputNames'.");
                }

                foreach (var item in src)
                {
                    srcs.Add(item);
                }
            }

            foreach (var item in this.Context.Chunks.Where(n => !srcs.Contains(n)))
            {
                item.IsForeignKey = true;
            }
        }

        /// <summary>
        /// Validates each name against GetNonMatchingSourceColumns, as the merge-insert variant
        /// does, and sets IsIndexed on the columns that are not kept.
        /// </summary>
        private void ApplyOnSynchronizeInsertInputs()
        {
            var srcs = new List<BulkColumnInfo>();
            foreach (var nameKeep in this.OnSynchronizeInsertInputNames)
            {
                var src = this.Context.Chunks.Where(c => c.DefaultExpression == nameKeep).ToList();
                var dest = this.GetNonMatchingSourceColumns().FirstOrDefault(c => c.DefaultExpression == nameKeep);
                if (src.Count == 0)
                {
                    throw new Exception("Oops! a column `" + nameKeep + "` has been specified but was not found for the option 'OnSynchronizeInsertInputNames'.");
                }
                if (dest == null)
                {
                    throw new Exception("Oops! a column `" + nameKeep + "` has been specified but was invalid  for the option 'OnSynchronizeInsertInputNames'.");
                }

                foreach (var item in src)
                {
                    srcs.Add(item);
                }
            }

            foreach (var item in this.Context.Chunks.Where(n => !srcs.Contains(n)))
            {
                item.IsIndexed = true;
            }
        }

        /// <summary>
        /// Validates against GetMappableSourceColumns and sets IsUnique on columns outside the kept
        /// set; a null name list throws on enumeration.
        /// </summary>
        private void ApplyOnMergeUpdateInputs()
        {
            var srcs = new List<BulkColumnInfo>();
            foreach (var nameKeep in this.OnMergeUpdateInputNames)
            {
                var src = this.Context.Chunks.Where(c => c.DefaultExpression == nameKeep).ToList();
                var dest = this.GetMappableSourceColumns().FirstOrDefault(c => c.DefaultExpression == nameKeep);
                if (src.Count == 0)
                {
                    throw new Exception("Oops! a column `" + nameKeep + "` has been specified but was not found for the option 'OnMergeUpdateInputNames'.");
                }
                if (dest == null)
                {
                    throw new Exception("Oops! a column `" + nameKeep + "` has been specified but was invalid  for the option 'OnMergeUpdateInputNames'.");
                }

                foreach (var item in src)
                {
                    srcs.Add(item);
                }
            }

            foreach (var item in this.Context.Chunks.Where(n => !srcs.Contains(n)))
            {
                item.IsUnique = true;
            }
        }

        /// <summary>
        /// Sets the same IsUnique flag as ApplyOnMergeUpdateInputs, so the columns flagged after
        /// both run are the union of the two sets.
        /// </summary>
        private void MarkIgnoreOnMergeUpdate()
        {
            foreach (string name in this.IgnoreOnMergeUpdateNames)
            {
                foreach (var column in this.Context.Chunks.Where(c => c.DefaultExpression == name))
                {
                    column.IsUnique = true;
                }
            }
        }
    }
}
