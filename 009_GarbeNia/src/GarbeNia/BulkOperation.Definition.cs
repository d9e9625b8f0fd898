/*
 * Turns the configured column-name lists into flags and subsets over the mapping list
 * Context.Chunks, matching each name against a chunk's DefaultExpression. Mark methods set a flag
 * on matching chunks. Rebuild methods refill a Context list with every non-computed chunk and then
 * drop the listed ones. Collect methods append matching chunks to a Context list, and Resolve
 * methods turn a failed or throwing mapping step into an Exception that carries the cause. Every
 * name loop only sees chunks already in Context.Chunks, so mappings must be resolved first, and a
 * null list makes its foreach throw, which is what the Has checks guard.
 */
using System;
using System.Linq;

namespace GarbeNia
{
    public partial class BulkOperation : IDisposable
    {
        #region Handle Definition

        /// <summary>
        /// Matching chunks get IsIndexed set to true. This code never clears the flag, so it stays
        /// set across repeated calls, and a name that matches several chunks flags all of them.
        /// </summary>
        private void MarkSynchronizeInsertIgnored()
        {
            foreach (var conditionName in IgnoreOnSynchronizeInsertNames)
            {
                foreach (var item in Context.Chunks.Where(x => x.DefaultExpression == conditionName))
                {
                    item.IsIndexed = true;
                }
            }
        }

        /// <summary>
        /// Context.Results is rebuilt from scratch: Clear drops whatever an earlier run or
        /// CollectSynchronizeMatchedMappings added, so calling that Collect method before this one
        /// loses its additions.
        /// </summary>
        private void RebuildSynchronizeMatchedIgnoreList()
        {
            Context.Results.Clear();
            // Chunks with IsComputed set never enter the list. This includes existing key mappings
            // flagged by ResolveColumnPrimaryKeyNames, so they stay out even if no name lists
            // them.
            Context.Results.AddRange(Context.Chunks.Where(x => !x.IsComputed));

            // For example, with non-computed chunks A, B and C and a list naming B's
            // DefaultExpression, Results ends as A and C. A listed name that matches nothing, or
            // only a computed chunk, leaves the list unchanged.
            foreach (var conditionName in IgnoreOnSynchronizeMatchedAndConditionNames)
            {
                foreach (var item in Context.Chunks.Where(x => x.DefaultExpression == conditionName))
                {
                    Context.Results.Remove(item);
                }
            }
        }

        /// <summary>
        /// Works like RebuildSynchronizeMatchedIgnoreList, but on Context.Errors with the OneNot
        /// name list. It clears what CollectSynchronizeMatchedOneNotMappings appended, so the order
        /// of the two calls decides the final content.
        /// </summary>
        private void RebuildSynchronizeMatchedOneNotIgnoreList()
        {
            Context.Errors.Clear();
            Context.Errors.AddRange(Context.Chunks.Where(x => !x.IsComputed));

            foreach (var conditionName in IgnoreOnSynchronizeMatchedAndOneNotConditionNames)
            {
                foreach (var item in Context.Chunks.Where(x => x.DefaultExpression == conditionName))
                {
                    Context.Errors.Remove(item);
                }
            }
        }

        /// <summary>
        /// The marker for these names is IsForeignKey, set to true and not reset anywhere in this
        /// code.
        /// </summary>
        private void MarkSynchronizeUpdateIgnored()
        {
            foreach (var conditionName in IgnoreOnSynchronizeUpdateNames)
            {
                foreach (var item in Context.Chunks.Where(x => x.DefaultExpression == conditionName))
                {
                    item.IsForeignKey = true;
                }
            }
        }

        /// <summary>
        /// Names in IgnoreOnUpdateNames are recorded through the SkipOnDelete flag of each matching
        /// chunk.
        /// </summary>
        private void MarkUpdateIgnored()
        {
            foreach (var conditionName in IgnoreOnUpdateNames)
            {
                foreach (var item in Context.Chunks.Where(x => x.DefaultExpression == conditionName))
                {
                    item.SkipOnDelete = true;
                }
            }
        }

        /// <summary>
        /// Context.Groupings gets the same clear-fill-remove pass, and CollectUpdateMatchedMappings
        /// appends to the same list. Run this one first or the collected entries are wiped.
        /// </summary>
        private void RebuildUpdateMatchedIgnoreList()
        {
            Context.Groupings.Clear();
            Context.Groupings.AddRange(Context.Chunks.Where(x => !x.IsComputed));

            foreach (var conditionName in IgnoreOnUpdateMatchedAndConditionNames)
            {
                foreach (var item in Context.Chunks.Where(x => x.DefaultExpression == conditionName))
                {
                    Context.Groupings.Remove(item);
                }
            }
        }

        /// <summary>
        /// Context.Orderings is rebuilt the same way and is also the list that
        /// CollectUpdateMatchedOneNotMappings appends to.
        /// </summary>
        private void RebuildUpdateMatchedOneNotIgnoreList()
        {
            Context.Orderings.Clear();
            Context.Orderings.AddRange(Context.Chunks.Where(x => !x.IsComputed));

            foreach (var conditionName in IgnoreOnUpdateMatchedAndOneNotConditionNames)
            {
                foreach (var item in Context.Chunks.Where(x => x.DefaultExpression == conditionName))
                {
                    Context.Orderings.Remove(item);
                }
            }
        }

        /// <summary>
        /// Appends without clearing or checking for duplicates, and nothing here clears
        /// Context.Projections. A name listed twice, or a second call, adds the same chunk again.
        /// </summary>
        private void CollectMergeMatchedMappings()
        {
            foreach (var conditionName in MergeMatchedAndConditionNames)
            {
                foreach (var item in Context.Chunks.Where(x => x.DefaultExpression == conditionName))
                {
                    Context.Projections.Add(item);
                }
            }
        }

        /// <summary>
        /// Context.Joins is only ever appended to here, so entries from earlier calls remain.
        /// </summary>
        private void CollectMergeMatchedOneNotMappings()
        {
            foreach (var conditionName in MergeMatchedAndOneNotConditionNames)
            {
                foreach (var item in Context.Chunks.Where(x => x.DefaultExpression == conditionName))
                {
                    Context.Joins.Add(item);
                }
            }
        }

        /// <summary>
        /// When AddColumnMappings returns false without throwing, exception is still null and the
        /// thrown Exception has no inner exception. When it throws, the original error is kept as
        /// the inner exception.
        /// </summary>
        private void ResolveColumnInputNames()
        {
            var isResolved = false;
            Exception exception = null;

            try
            {
                isResolved = AddColumnMappings(ColumnInputNames);
            }
            catch (Exception ex)
            {
                exception = ex;
            }

            if (!isResolved)
            {
                throw new Exception("An error occured while resolving ColumnInput expression or name. See the inner exception for details.", exception);
            }
        }

        /// <summary>
        /// Input mappings are resolved before output mappings from the same name list. If the input
        /// step fails, the output step is never attempted.
        /// </summary>
        private void ResolveColumnInputOutputNames()
        {
            var isResolved = false;
            Exception exception = null;

            try
            {
                isResolved = AddInputMappings(ColumnInputOutputNames);
            }
            catch (Exception ex)
            {
                exception = ex;
            }

            if (!isResolved)
            {
                throw new Exception("An error occured while resolving ColumnInputOutput expression or name. See the inner exception for details.", exception);
            }

            // Separate flag and exception variables keep a failure in the output step from being
            // reported with the input step's state.
            var isOutputResolved = false;
            Exception outputException = null;

            try
            {
                isOutputResolved = AddUniqueOutputMappings(ColumnInputOutputNames);
            }
            catch (Exception ex)
            {
                outputException = ex;
            }

            if (!isOutputResolved)
            {
                throw new Exception("An error occured while resolving ColumnInputOutput expression or name. See the inner exception for details.", outputException);
            }
        }

        /// <summary>
        /// Uses the same pattern as ResolveColumnInputNames, applied to ColumnOutputNames through
        /// AddOutputMappings.
        /// </summary>
        private void ResolveColumnOutputNames()
        {
            var isResolved = false;
            Exception exception = null;

            try
            {
                isResolved = AddOutputMappings(ColumnOutputNames);
            }
            catch (Exception ex)
            {
                exception = ex;
            }

            if (!isResolved)
            {
                throw new Exception("An error occured while resolving ColumnOutput expression or name. See the inner exception for details.", exception);
            }
        }

        /// <summary>
        /// Adds to Context.Results, the list that RebuildSynchronizeMatchedIgnoreList clears, so
        /// these entries survive only if this runs after the rebuild.
        /// </summary>
        private void CollectSynchronizeMatchedMappings()
        {
            foreach (var conditionName in SynchronizeMatchedAndConditionNames)
            {
                foreach (var item in Context.Chunks.Where(x => x.DefaultExpression == conditionName))
                {
                    Context.Results.Add(item);
                }
            }
        }

        /// <summary>
        /// Appends to Context.Errors, which RebuildSynchronizeMatchedOneNotIgnoreList clears and
        /// refills.
        /// </summary>
        private void CollectSynchronizeMatchedOneNotMappings()
        {
            foreach (var conditionName in SynchronizeMatchedAndOneNotConditionNames)
            {
                foreach (var item in Context.Chunks.Where(x => x.DefaultExpression == conditionName))
                {
                    Context.Errors.Add(item);
                }
            }
        }

        /// <summary>
        /// Appends to Context.Groupings, the target of RebuildUpdateMatchedIgnoreList.
        /// </summary>
        private void CollectUpdateMatchedMappings()
        {
            foreach (var conditionName in UpdateMatchedAndConditionNames)
            {
                foreach (var item in Context.Chunks.Where(x => x.DefaultExpression == conditionName))
                {
                    Context.Groupings.Add(item);
                }
            }
        }

        /// <summary>
        /// Appends to Context.Orderings, the target of RebuildUpdateMatchedOneNotIgnoreList.
        /// </summary>
        private void CollectUpdateMatchedOneNotMappings()
        {
            foreach (var conditionName in UpdateMatchedAndOneNotConditionNames)
            {
                foreach (var item in Context.Chunks.Where(x => x.DefaultExpression == conditionName))
                {
                    Context.Orderings.Add(item);
                }
            }
        }

        /// <summary>
        /// Internal rather than private, so code outside this class can check for key names. Both
        /// null and an empty list count as having none.
        /// </summary>
        internal bool HasColumnPrimaryKeyNames()
        {
            return ColumnPrimaryKeyNames != null && ColumnPrimaryKeyNames.Count > 0;
        }

        /// <summary>
        /// Each of these Has checks treats a null list the same as an empty one, returning true
        /// only when at least one name is present.
        /// </summary>
        private bool HasCoalesceDestinationOnMergeUpdateNames()
        {
            return CoalesceDestinationOnMergeUpdateNames != null && CoalesceDestinationOnMergeUpdateNames.Count > 0;
        }

        private bool HasCoalesceDestinationOnUpdateNames()
        {
            return CoalesceDestinationOnUpdateNames != null && CoalesceDestinationOnUpdateNames.Count > 0;
        }

        private bool HasCoalesceOnMergeUpdateNames()
        {
            return CoalesceOnMergeUpdateNames != null && CoalesceOnMergeUpdateNames.Count > 0;
        }

        private bool HasCoalesceOnUpdateNames()
        {
            return CoalesceOnUpdateNames != null && CoalesceOnUpdateNames.Count > 0;
        }

        private bool HasDeleteMatchedAndConditionNames()
        {
            return DeleteMatchedAndConditionNames != null && DeleteMatchedAndConditionNames.Count > 0;
        }

        private bool HasDeleteMatchedAndOneNotConditionNames()
        {
            return DeleteMatchedAndOneNotConditionNames != null && DeleteMatchedAndOneNotConditionNames.Count > 0;
        }

        private bool HasIgnoreOnInsertNames()
        {
            return IgnoreOnInsertNames != null && IgnoreOnInsertNames.Count > 0;
        }

        private bool HasIgnoreOnMergeInsertNames()
        {
            return IgnoreOnMergeInsertNames != null && IgnoreOnMergeInsertNames.Count > 0;
        }

        private bool HasIgnoreOnMergeMatchedAndConditionNames()
        {
            return IgnoreOnMergeMatchedAndConditionNames != null && IgnoreOnMergeMatchedAndConditionNames.Count > 0;
        }

        private bool HasIgnoreOnMergeMatchedAndOneNotConditionNames()
        {
            return IgnoreOnMergeMatchedAndOneNotConditionNames != null && IgnoreOnMergeMatchedAndOneNotConditionNames.Count > 0;
        }

        private bool HasIgnoreOnMergeUpdateNames()
        {
            return IgnoreOnMergeUpdateNames != null && IgnoreOnMergeUpdateNames.Count > 0;
        }

        private bool HasIgnoreOnSynchronizeInsertNames()
        {
            return IgnoreOnSynchronizeInsertNames != null && IgnoreOnSynchronizeInsertNames.Count > 0;
        }

        private bool HasIgnoreOnSynchronizeMatchedAndConditionNames()
        {
            return IgnoreOnSynchronizeMatchedAndConditionNames != null && IgnoreOnSynchronizeMatchedAndConditionNames.Count > 0;
        }

        private bool HasIgnoreOnSynchronizeMatchedAndOneNotConditionNames()
        {
            return IgnoreOnSynchronizeMatchedAndOneNotConditionNames != null && IgnoreOnSynchronizeMatchedAndOneNotConditionNames.Count > 0;
        }

        private bool HasIgnoreOnSynchronizeUpdateNames()
        {
            return IgnoreOnSynchronizeUpdateNames != null && IgnoreOnSynchronizeUpdateNames.Count > 0;
        }

        private bool HasIgnoreOnUpdateNames()
        {
            return IgnoreOnUpdateNames != null && IgnoreOnUpdateNames.Count > 0;
        }

        private bool HasIgnoreOnUpdateMatchedAndConditionNames()
        {
            return IgnoreOnUpdateMatchedAndConditionNames != null && IgnoreOnUpdateMatchedAndConditionNames.Count > 0;
        }

        private bool HasIgnoreOnUpdateMatchedAndOneNotConditionNames()
        {
            return IgnoreOnUpdateMatchedAndOneNotConditionNames != null && IgnoreOnUpdateMatchedAndOneNotConditionNames.Count > 0;
        }

        private bool HasColumnInputNames()
        {
            return ColumnInputNames != null && ColumnInputNames.Count > 0;
        }

        private bool HasColumnInputOutputNames()
        {
            return ColumnInputOutputNames != null && ColumnInputOutputNames.Count > 0;
        }

        private bool HasMergeMatchedAndConditionNames()
        {
            return MergeMatchedAndConditionNames != null && MergeMatchedAndConditionNames.Count > 0;
        }

        private bool HasMergeMatchedAndOneNotConditionNames()
        {
            return MergeMatchedAndOneNotConditionNames != null && MergeMatchedAndOneNotConditionNames.Count > 0;
        }

        private bool HasColumnOutputNames()
        {
            return ColumnOutputNames != null && ColumnOutputNames.Count > 0;
        }

        private bool HasSynchronizeMatchedAndConditionNames()
        {
            return SynchronizeMatchedAndConditionNames != null && SynchronizeMatchedAndConditionNames.Count > 0;
        }

        private bool HasSynchronizeMatchedAndOneNotConditionNames()
        {
            return SynchronizeMatchedAndOneNotConditionNames != null && SynchronizeMatchedAndOneNotConditionNames.Count > 0;
        }

        private bool HasUpdateMatchedAndConditionNames()
        {
            return UpdateMatchedAndConditionNames != null && UpdateMatchedAndConditionNames.Count > 0;
        }

        private bool HasUpdateMatchedAndOneNotConditionNames()
        {
            return UpdateMatchedAndOneNotConditionNames != null && UpdateMatchedAndOneNotConditionNames.Count > 0;
        }

        /// <summary>
        /// Turns each key name into a chunk mapping. A name that already has a matching entry in
        /// Context.ParentTables reuses it and flags it IsComputed; any other name gets a new
        /// BulkColumnInfo. Any failure, including a column that FindColumn cannot resolve, is
        /// rethrown wrapped, and the loop stops at the first failing name.
        /// </summary>
        private void ResolveColumnPrimaryKeyNames()
        {
            var isResolved = false;
            Exception exception = null;

            try
            {
                foreach (var columnName in ColumnPrimaryKeyNames)
                {
                    // An override changes only the column looked up. For example, with key "Id"
                    // and override "Id" → "ProductId", FindColumn searches for "ProductId" while
                    // the accessor below is still created from "Id".
                    var sourceColumnName = columnName;
                    if (ColumnNameOverrides != null)
                    {
                        if (ColumnNameOverrides.ContainsKey(sourceColumnName))
                        {
                            sourceColumnName = ColumnNameOverrides[sourceColumnName];
                        }
                    }

                    var accessor = Context.Options.CreateAccessor(columnName);
                    var typeColumn = FindColumn(sourceColumnName, Context.UseIdentity, CaseSensitiveLookup, false);
                    var isMapped = false;

                    // A mapping counts as existing only when it points to the very same schema
                    // column object and its converter prints the same text as the new accessor.
                    // Equal names on different column objects do not match.
                    foreach (var existing in Context.ParentTables)
                    {
                        if (ReferenceEquals(existing.SchemaColumn, typeColumn) && existing.Converter.ToString() == accessor.ToString())
                        {
                            isMapped = true;
                            // The IsComputed check keeps a key listed twice from adding the same
                            // existing mapping to Context.Warnings a second time.
                            if (!existing.IsComputed)
                            {
                                existing.IsComputed = true;
                                Context.Warnings.Add(existing);
                            }

                            break;
                        }
                    }

                    if (!isMapped)
                    {
                        // The new mapping copies its names from the schema column. SourceName
                        // reuses the escaped name stored in Collation, and TargetName takes
                        // clrTypeName.
                        var mapping = new BulkColumnInfo { Converter = accessor, SchemaColumn = typeColumn, Direction = ColumnMappingDirectionType.None };
                        mapping.DefaultExpression = mapping.SchemaColumn.Name;
                        mapping.Collation = mapping.SchemaColumn.EscapedName;
                        mapping.SourceName = mapping.Collation;
                        mapping.TargetName = mapping.SchemaColumn.clrTypeName;
                        Context.Chunks.Add(mapping);

                        // With HasOutputs set, new key mappings stay out of Context.ParentTables.
                        // A repeated key name then finds no entry there and creates another chunk.
                        if (!HasOutputs)
                        {
                            Context.ParentTables.Add(mapping);
                        }

                        // Both new and newly flagged existing key mappings end up in
                        // Context.Warnings, so that list collects every key mapping this call
                        // produced or changed.
                        Context.Warnings.Add(mapping);
                    }
                }

                isResolved = true;
            }
            catch (Exception ex)
            {
                exception = ex;
            }

            if (!isResolved)
            {
                throw new Exception("An error occured while resolving ColumnPrimaryKey expression or name. See the inner exception for details.", exception);
            }
        }

        /// <summary>
        /// Reports false for both a null and an empty ColumnSynchronizeDeleteKeySubsetNames list.
        /// </summary>
        private bool HasColumnSynchronizeDeleteKeySubsetNames()
        {
            return ColumnSynchronizeDeleteKeySubsetNames != null && ColumnSynchronizeDeleteKeySubsetNames.Count > 0;
        }

        #endregion
    }
}
