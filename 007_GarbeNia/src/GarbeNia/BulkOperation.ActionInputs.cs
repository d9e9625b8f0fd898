using System;
using System.Collections.Generic;
using System.Linq;

namespace GarbeNia
{
    public partial class BulkOperation : IDisposable
    {
        /// <summary>
        /// Determines whether ignore on delete matched and one not condition names is not null and has items.
        /// </summary>
        /// <returns>
        /// true if ignore on delete matched and one not condition names is not null and has items; otherwise, false.
        /// </returns>
        private bool HasIgnoreOnDeleteMatchedAndOneNotCondition()
        {
            return IgnoreOnDeleteMatchedAndOneNotConditionNames != null && IgnoreOnDeleteMatchedAndOneNotConditionNames.Count > 0;
        }

        /// <summary>
        /// Flags every sized column named in CoalesceDestinationOnSynchronizeUpdateNames. Names
        /// that match no column are skipped silently, with no error. A null list throws when
        /// enumerated.
        /// </summary>
        void ApplyCoalesceDestinationOnSynchronizeUpdate()
        {
            foreach (var coalesceDestinationOnSynchronizeUpdateName in CoalesceDestinationOnSynchronizeUpdateNames)
            {
                // Names match regardless of case, so "CustomerID" matches a column named
                // "customerid". Every column with that name is flagged, not just the first. A null
                // name or column name throws here.
                foreach (var column in Context.SizedColumns.Where(x => coalesceDestinationOnSynchronizeUpdateName.ToLowerInvariant() == x.CollationName.ToLowerInvariant()))
                {
                    column.CoalesceDestinationOnSynchronizeUpdate = true;
                }
            }
        }

        /// <summary>
        /// Determines whether on merge insert input names is not null and more on merge insert input names.
        /// </summary>
        /// <returns>
        /// true if on merge insert input names is not null and has more on merge insert input names; otherwise, false.
        /// </returns>
        private bool HasOnMergeInsertInputs()
        {
            return OnMergeInsertInputNames != null && OnMergeInsertInputNames.Count > 0;
        }

        /// <summary>
        /// Determines whether on synchronize update input names is not null and more on synchronize update input names.
        /// </summary>
        /// <returns>
        /// true if on synchronize update input names is not null and has more on synchronize update input names; otherwise, false.
        /// </returns>
        private bool HasOnSyncUpdateInputs()
        {
            return OnSynchronizeUpdateInputNames != null && OnSynchronizeUpdateInputNames.Count > 0;
        }

        /// <summary>
        /// Determines whether on synchronize insert input names not null and more than zero.
        /// </summary>
        /// <returns>
        /// true if on synchronize insert input names is not null and has more on synchronize insert input names; otherwise, false.
        /// </returns>
        private bool HasOnSyncInsertInputs()
        {
            return OnSynchronizeInsertInputNames != null && OnSynchronizeInsertInputNames.Count > 0;
        }

        /// <summary>
        /// Determines whether is on merge update input names not null and more than zero.
        /// </summary>
        /// <returns>
        /// true if on merge update input names is not null and on merge update input names is more than zero; otherwise, false.
        /// </returns>
        private bool HasOnMergeUpdateInputs()
        {
            return OnMergeUpdateInputNames != null && OnMergeUpdateInputNames.Count > 0;
        }

        /// <summary>
        /// Uses the same case-insensitive matching as the other coalesce routines. Unknown names
        /// are ignored.
        /// </summary>
        void ApplyCoalesceDestinationOnMergeUpdate()
        {
            foreach (var coalesceDestinationOnMergeUpdateName in CoalesceDestinationOnMergeUpdateNames)
            {
                foreach (var column in Context.SizedColumns.Where(x => coalesceDestinationOnMergeUpdateName.ToLowerInvariant() == x.CollationName.ToLowerInvariant()))
                {
                    column.CoalesceDestinationOnMergeUpdate = true;
                }
            }
        }

        void ApplyCoalesceDestinationOnUpdate()
        {
            foreach (var coalesceDestinationOnUpdateName in CoalesceDestinationOnUpdateNames)
            {
                foreach (var column in Context.SizedColumns.Where(x => coalesceDestinationOnUpdateName.ToLowerInvariant() == x.CollationName.ToLowerInvariant()))
                {
                    column.CoalesceDestinationOnUpdate = true;
                }
            }
        }

        void ApplySyncCoalesce()
        {
            foreach (var coalesceOnSynchronizeUpdateName in CoalesceOnSynchronizeUpdateNames)
            {
                foreach (var column in Context.SizedColumns.Where(x => coalesceOnSynchronizeUpdateName.ToLowerInvariant() == x.CollationName.ToLowerInvariant()))
                {
                    column.CoalesceOnSynchronizeUpdate = true;
                }
            }
        }

        void ApplyMergeCoalesce()
        {
            foreach (var coalesceOnMergeUpdateName in CoalesceOnMergeUpdateNames)
            {
                foreach (var column in Context.SizedColumns.Where(x => coalesceOnMergeUpdateName.ToLowerInvariant() == x.CollationName.ToLowerInvariant()))
                {
                    column.CoalesceOnMergeUpdate = true;
                }
            }
        }

        void ApplyCoalesceOnUpdate()
        {
            foreach (var coalesceOnUpdateName in CoalesceOnUpdateNames)
            {
                foreach (var column in Context.SizedColumns.Where(x => coalesceOnUpdateName.ToLowerInvariant() == x.CollationName.ToLowerInvariant()))
                {
                    column.CoalesceOnUpdate = true;
                }
            }
        }

        /// <summary>
        /// Appends to DeleteMatchedAndConditionColumns without clearing it first. A repeated name, or a second
        /// call, adds the same column again.
        /// </summary>
        void CollectDeleteMatchedRows()
        {
            foreach (var deleteMatchedAndConditionName in DeleteMatchedAndConditionNames)
            {
                foreach (var column in Context.SizedColumns.Where(x => deleteMatchedAndConditionName.ToLowerInvariant() == x.CollationName.ToLowerInvariant()))
                {
                    Context.DeleteMatchedAndConditionColumns.Add(column);
                }
            }
        }

        /// <summary>
        /// Appends to DeleteMatchedAndOneNotConditionColumns without clearing it first, so duplicates can build up just
        /// as in CollectDeleteMatchedRows.
        /// </summary>
        void CollectDeleteMatchedNotRows()
        {
            foreach (var deleteMatchedAndOneNotConditionName in DeleteMatchedAndOneNotConditionNames)
            {
                foreach (var column in Context.SizedColumns.Where(x => deleteMatchedAndOneNotConditionName.ToLowerInvariant() == x.CollationName.ToLowerInvariant()))
                {
                    Context.DeleteMatchedAndOneNotConditionColumns.Add(column);
                }
            }
        }

        /// <summary>
        /// Removes each named column from DefaultColumns. A name whose column is not in
        /// DefaultColumns has no effect.
        /// </summary>
        void RemoveIgnoreColumnOutputRows()
        {
            foreach (var ignoreColumnOutputName in IgnoreColumnOutputNames)
            {
                foreach (var column in Context.SizedColumns.Where(x => ignoreColumnOutputName.ToLowerInvariant() == x.CollationName.ToLowerInvariant()))
                {
                    // List.Remove drops only the first occurrence, so a column added twice stays
                    // once.
                    Context.DefaultColumns.Remove(column);
                }
            }
        }

        void MarkIgnoreOnInsertColumns()
        {
            foreach (var ignoreOnInsertName in IgnoreOnInsertNames)
            {
                foreach (var column in Context.SizedColumns.Where(x => ignoreOnInsertName.ToLowerInvariant() == x.CollationName.ToLowerInvariant()))
                {
                    column.IgnoreOnInsert = true;
                }
            }
        }

        void MarkIgnoreOnMergeInsertColumns()
        {
            foreach (var ignoreOnMergeInsertName in IgnoreOnMergeInsertNames)
            {
                foreach (var column in Context.SizedColumns.Where(x => ignoreOnMergeInsertName.ToLowerInvariant() == x.CollationName.ToLowerInvariant()))
                {
                    column.IgnoreOnMergeInsert = true;
                }
            }
        }

        /// <summary>
        /// Resets DeleteMatchedAndConditionColumns to the primary-key columns minus any named in
        /// IgnoreOnDeleteMatchedAndConditionNames.
        /// </summary>
        void RebuildIgnoreOnDeleteMatchedRows()
        {
            var list = IgnoreOnDeleteMatchedAndConditionNames;
            // The clear must come before seeding, or keys from an earlier call would be added a
            // second time.
            Context.DeleteMatchedAndConditionColumns.Clear();
            // The keys are seeded before the removals so the named keys can be taken back out.
            // With keys Id and TenantId and the name "tenantid", only Id remains.
            Context.DeleteMatchedAndConditionColumns.AddRange(Context.SizedColumns.Where(x => x.IsPrimaryKey));
            // A name that matches a non-key column finds nothing to remove and changes nothing.
            foreach (var ignoreOnDeleteMatchedAndConditionName in list)
            {
                foreach (var column in Context.SizedColumns.Where(x => ignoreOnDeleteMatchedAndConditionName.ToLowerInvariant() == x.CollationName.ToLowerInvariant()))
                {
                    Context.DeleteMatchedAndConditionColumns.Remove(column);
                }
            }
        }

        /// <summary>
        /// Same rebuild as RebuildIgnoreOnDeleteMatchedRows, applied to MergeMatchedAndConditionColumns.
        /// </summary>
        void RebuildIgnoreOnMergeMatchedRows()
        {
            var list = IgnoreOnMergeMatchedAndConditionNames;
            Context.MergeMatchedAndConditionColumns.Clear();
            Context.MergeMatchedAndConditionColumns.AddRange(Context.SizedColumns.Where(x => x.IsPrimaryKey));
            foreach (var ignoreOnMergeMatchedAndConditionName in list)
            {
                foreach (var column in Context.SizedColumns.Where(x => ignoreOnMergeMatchedAndConditionName.ToLowerInvariant() == x.CollationName.ToLowerInvariant()))
                {
                    Context.MergeMatchedAndConditionColumns.Remove(column);
                }
            }
        }

        /// <summary>
        /// Same rebuild as RebuildIgnoreOnDeleteMatchedRows, applied to DeleteMatchedAndOneNotConditionColumns.
        /// </summary>
        void RebuildIgnoreOnDeleteMatchedNotRows()
        {
            var list = IgnoreOnDeleteMatchedAndOneNotConditionNames;
            Context.DeleteMatchedAndOneNotConditionColumns.Clear();
            Context.DeleteMatchedAndOneNotConditionColumns.AddRange(Context.SizedColumns.Where(x => x.IsPrimaryKey));
            foreach (var ignoreOnDeleteMatchedAndOneNotConditionName in list)
            {
                foreach (var column in Context.SizedColumns.Where(x => ignoreOnDeleteMatchedAndOneNotConditionName.ToLowerInvariant() == x.CollationName.ToLowerInvariant()))
                {
                    Context.DeleteMatchedAndOneNotConditionColumns.Remove(column);
                }
            }
        }

        /// <summary>
        /// Same rebuild as RebuildIgnoreOnDeleteMatchedRows, applied to MergeMatchedAndOneNotConditionColumns.
        /// </summary>
        void RebuildIgnoreOnMergeMatchedNotRows()
        {
            var list = IgnoreOnMergeMatchedAndOneNotConditionNames;
            Context.MergeMatchedAndOneNotConditionColumns.Clear();
            Context.MergeMatchedAndOneNotConditionColumns.AddRange(Context.SizedColumns.Where(x => x.IsPrimaryKey));
            foreach (var ignoreOnMergeMatchedAndOneNotConditionName in list)
            {
                foreach (var column in Context.SizedColumns.Where(x => ignoreOnMergeMatchedAndOneNotConditionName.ToLowerInvariant() == x.CollationName.ToLowerInvariant()))
                {
                    Context.MergeMatchedAndOneNotConditionColumns.Remove(column);
                }
            }
        }

        /// <summary>
        /// Names the columns to keep for the merge insert and sets IgnoreOnMergeInsert on every other sized
        /// column. Each name must match a sized column and an entry from GetExcludedEntities(), or
        /// the routine throws. With columns A, B, C and names ["b"], A and C are flagged. An empty
        /// list flags all columns.
        /// </summary>
        void MarkOnMergeInsertInputs()
        {
            var columnTemps = new List<ColumnMappingState>();
            foreach (var onMergeInsertInputName in this.OnMergeInsertInputNames)
            {
                var factorColumns = Context.SizedColumns.Where(x => onMergeInsertInputName.ToLowerInvariant() == x.CollationName.ToLowerInvariant()).ToList();
                // This lookup is what separates a name that exists but is invalid from one that is
                // absent from SizedColumns.
                var factorColumn = GetExcludedEntities().FirstOrDefault(x => onMergeInsertInputName.ToLowerInvariant() == x.CollationName.ToLowerInvariant());

                // The existence check runs first, so an unknown name reports "not found" rather
                // than "invalid".
                if (factorColumns.Count == 0)
                {
                    throw new Exception("Oops! a column `" + onMergeInsertInputName.ToString() + "` has been specified but was not found for the option 'OnMergeInsertInputNames'.");
                }
                // A throw partway through leaves the flags untouched, because flags are only set
                // after every name passes.
                if (factorColumn == null)
                {
                    throw new Exception("Oops! a column `" + onMergeInsertInputName.ToString() + "` has been specified but was invalid  for the option 'OnMergeInsertInputNames'.");
                }

                // Every case-insensitive match is kept. A repeated name adds duplicates, which do
                // not change the Contains check below.
                foreach (var factorColumn1 in factorColumns)
                {
                    columnTemps.Add(factorColumn1);
                }
            }
            // This runs only after all names are validated, and it flags the complement of the
            // named columns. Contains uses the default equality of ColumnMappingState.
            foreach (var ignoreOnMergeInsertName in Context.SizedColumns.Where(x => !columnTemps.Contains(x)))
            {
                ignoreOnMergeInsertName.IgnoreOnMergeInsert = true;
            }
        }

        /// <summary>
        /// Same pattern as MarkOnMergeInsertInputs, but names are checked against
        /// GetIncludedEntities(). Every unnamed column gets IgnoreOnSynchronizeUpdate set.
        /// </summary>
        void MarkOnSyncUpdateInputs()
        {
            var columnTemps = new List<ColumnMappingState>();
            foreach (var onSynchronizeUpdateInputName in this.OnSynchronizeUpdateInputNames)
            {
                var factorColumns = Context.SizedColumns.Where(x => onSynchronizeUpdateInputName.ToLowerInvariant() == x.CollationName.ToLowerInvariant()).ToList();
                var factorColumn = GetIncludedEntities().FirstOrDefault(x => onSynchronizeUpdateInputName.ToLowerInvariant() == x.CollationName.ToLowerInvariant());

                if (factorColumns.Count == 0)
                {
                    throw new Exception("Oops! a column `" + onSynchronizeUpdateInputName.ToString() + "` has been specified but was not found for the option 'OnSynchronizeUpdateInputNames'.");
                }
                if (factorColumn == null)
                {
                    throw new Exception("Oops! a column `" + onSynchronizeUpdateInputName.ToString() + "` has been specified but was invalid  for the option 'OnSynchronizeUpdateInputNames'.");
                }

                foreach (var factorColumn1 in factorColumns)
                {
                    columnTemps.Add(factorColumn1);
                }
            }
            foreach (var ignoreOnSynchronizeUpdateName in Context.SizedColumns.Where(x => !columnTemps.Contains(x)))
            {
                ignoreOnSynchronizeUpdateName.IgnoreOnSynchronizeUpdate = true;
            }
        }

        /// <summary>
        /// Same pattern as MarkOnMergeInsertInputs, checked against GetExcludedEntities(). Every
        /// unnamed column gets IgnoreOnSynchronizeInsert set.
        /// </summary>
        void MarkOnSyncInsertInputs()
        {
            var columnTemps = new List<ColumnMappingState>();
            foreach (var onSynchronizeInsertInputName in this.OnSynchronizeInsertInputNames)
            {
                var factorColumns = Context.SizedColumns.Where(x => onSynchronizeInsertInputName.ToLowerInvariant() == x.CollationName.ToLowerInvariant()).ToList();
                var factorColumn = GetExcludedEntities().FirstOrDefault(x => onSynchronizeInsertInputName.ToLowerInvariant() == x.CollationName.ToLowerInvariant());

                if (factorColumns.Count == 0)
                {
                    throw new Exception("Oops! a column `" + onSynchronizeInsertInputName.ToString() + "` has been specified but was not found for the option 'OnSynchronizeInsertInputNames'.");
                }
                if (factorColumn == null)
                {
                    throw new Exception("Oops! a column `" + onSynchronizeInsertInputName.ToString() + "` has been specified but was invalid  for the option 'OnSynchronizeInsertInputNames'.");
                }

                foreach (var factorColumn1 in factorColumns)
                {
                    columnTemps.Add(factorColumn1);
                }
            }
            foreach (var ignoreOnSynchronizeInsertName in Context.SizedColumns.Where(x => !columnTemps.Contains(x)))
            {
                ignoreOnSynchronizeInsertName.IgnoreOnSynchronizeInsert = true;
            }
        }

        /// <summary>
        /// Same pattern as MarkOnMergeInsertInputs, checked against GetIncludedEntities(). Every
        /// unnamed column gets IgnoreOnMergeUpdate set.
        /// </summary>
        void MarkOnMergeUpdateInputs()
        {
            var columnTemps = new List<ColumnMappingState>();
            foreach (var onMergeUpdateInputName in this.OnMergeUpdateInputNames)
            {
                var factorColumns = Context.SizedColumns.Where(x => onMergeUpdateInputName.ToLowerInvariant() == x.CollationName.ToLowerInvariant()).ToList();
                var factorColumn = GetIncludedEntities().FirstOrDefault(x => onMergeUpdateInputName.ToLowerInvariant() == x.CollationName.ToLowerInvariant());

                if (factorColumns.Count == 0)
                {
                    throw new Exception("Oops! a column `" + onMergeUpdateInputName.ToString() + "` has been specified but was not found for the option 'OnMergeUpdateInputNames'.");
                }
                if (factorColumn == null)
                {
                    throw new Exception("Oops! a column `" + onMergeUpdateInputName.ToString() + "` has been specified but was invalid  for the option 'OnMergeUpdateInputNames'.");
                }

                foreach (var factorColumn1 in factorColumns)
                {
                    columnTemps.Add(factorColumn1);
                }
            }
            foreach (var ignoreOnMergeUpdateName in Context.SizedColumns.Where(x => !columnTemps.Contains(x)))
            {
                ignoreOnMergeUpdateName.IgnoreOnMergeUpdate = true;
            }
        }

        /// <summary>
        /// Sets IgnoreOnMergeUpdate, the same flag MarkOnMergeUpdateInputs sets, so flags from both routines
        /// add up on the same columns. Unknown names are ignored.
        /// </summary>
        void MarkIgnoreOnMergeUpdateColumns()
        {
            foreach (var ignoreOnMergeUpdateName in IgnoreOnMergeUpdateNames)
            {
                foreach (var column in Context.SizedColumns.Where(x => ignoreOnMergeUpdateName.ToLowerInvariant() == x.CollationName.ToLowerInvariant()))
                {
                    column.IgnoreOnMergeUpdate = true;
                }
            }
        }
    }
}
