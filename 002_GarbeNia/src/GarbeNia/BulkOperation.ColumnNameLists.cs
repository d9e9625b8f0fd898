using System;
using System.Collections.Generic;
using System.Linq;

using GarbeNia.Internal.InformationSchema;

namespace GarbeNia
{
    /// <summary>Represents a bulk operation.</summary>
    public partial class BulkOperation : IDisposable
    {

        internal bool UseDefaultMapping;

        internal bool AutoMapColumns;

        /// <summary>
        /// Synchronizes the ignore on synchronize insert names.
        /// </summary>
        private void MarkIgnoredSynchronizeInsert()
        {
            // Every mapping whose DestinationName equals the name with ordinal, case-sensitive string
            // equality is flagged. Names with no match are ignored. A null list throws, so guard
            // with HasIgnoreOnSynchronizeInsert.
            foreach(string ignoreOnSynchronizeInsertName in IgnoreOnSynchronizeInsertNames)
            {
                foreach(ColumnMapping2 mapping in context.MappingColumns.Where(variable => variable.DestinationName == ignoreOnSynchronizeInsertName))
                {
                    mapping.IgnoreOnSynchronizeInsert = true;
                }
            }
        }

        /// <summary>
        /// Synchronizes the ignore on synchronize matched and condition names.
        /// </summary>
        private void FilterSynchronizeMatchedAndCondition()
        {
            List<string> ignoreOnSynchronizeMatchedAndConditionNames = IgnoreOnSynchronizeMatchedAndConditionNames;
            // The list is rebuilt from scratch on each call, so running it twice gives the same
            // result rather than stacking entries.
            context.CompleteSynchronizeMatchedAndConditionNames.Clear();
            // Output-only mappings never take part in this condition. Input and input/output
            // mappings do.
            context.CompleteSynchronizeMatchedAndConditionNames.AddRange(context.MappingColumns
                .Where(variable => variable.Direction != ColumnMappingDirectionType.Output));

            // A foreach over a null list throws, so call this only when
            // HasIgnoreOnSynchronizeMatchedAndCondition is true. Names that match no mapping are
            // skipped without error.
            foreach(string ignoreOnSynchronizeMatchedAndConditionName in ignoreOnSynchronizeMatchedAndConditionNames)
            {
                foreach(ColumnMapping2 mapping in context.MappingColumns.Where(variable => variable.DestinationName == ignoreOnSynchronizeMatchedAndConditionName))
                {
                    // Remove drops one occurrence per call. A mapping not in the list, such as an
                    // output mapping, is a no-op.
                    context.CompleteSynchronizeMatchedAndConditionNames.Remove(mapping);
                }
            }
        }

        /// <summary>
        /// Synchronizes the ignore on synchronize matched and one not condition names.
        /// </summary>
        private void FilterSynchronizeMatchedAndOneNotCondition()
        {
            List<string> ignoreOnSynchronizeMatchedAndOneNotConditionNames = IgnoreOnSynchronizeMatchedAndOneNotConditionNames;
            // The list is rebuilt from scratch, as in FilterSynchronizeMatchedAndCondition.
            context.CompleteSynchronizeMatchedAndOneNotConditionNames.Clear();
            context.CompleteSynchronizeMatchedAndOneNotConditionNames.AddRange(context.MappingColumns
                .Where(variable => variable.Direction != ColumnMappingDirectionType.Output));

            // A null ignore list throws here. Guard with
            // HasIgnoreOnSynchronizeMatchedAndOneNotCondition.
            foreach(string ignoreOnSynchronizeMatchedAndOneNotConditionName in ignoreOnSynchronizeMatchedAndOneNotConditionNames)
            {
                foreach(ColumnMapping2 mapping in context.MappingColumns.Where(variable =>
                    variable.DestinationName == ignoreOnSynchronizeMatchedAndOneNotConditionName))
                {
                    context.CompleteSynchronizeMatchedAndOneNotConditionNames.Remove(mapping);
                }
            }
        }

        /// <summary>
        /// Synchronizes the ignore on synchronize update names.
        /// </summary>
        private void MarkIgnoredSynchronizeUpdate()
        {
            // Flags every exactly matching mapping. A null list throws, so guard with
            // HasIgnoreOnSynchronizeUpdate.
            foreach(string ignoreOnSynchronizeUpdateName in IgnoreOnSynchronizeUpdateNames)
            {
                foreach(ColumnMapping2 mapping in context.ColumnMappings.Where(variable => variable.Name == ignoreOnSynchronizeUpdateName))
                {
                    mapping.IgnoreOnSynchronizeUpdate = true;
                }
            }
        }

        /// <summary>
        /// Synchronizes the ignore on update names.
        /// </summary>
        private void MarkIgnoredUpdate()
        {
            // Flags every exactly matching mapping. A null list throws, so guard with
            // HasIgnoreOnUpdate.
            foreach(string ignoreOnUpdateName in IgnoreOnUpdateNames)
            {
                foreach(ColumnMapping2 mapping in context.ColumnMappings.Where(variable => variable.Name == ignoreOnUpdateName))
                {
                    mapping.IgnoreOnUpdate = true;
                }
            }
        }

        /// <summary>
        /// Synchronizes the ignore on merge update names.
        /// </summary>
        private void MarkIgnoreOnMergeUpdate()
        {
            // Flags every exactly matching mapping. A null list throws, so guard with
            // HasIgnoreOnMergeUpdate.
            foreach(string ignoreOnMergeUpdateName in IgnoreOnMergeUpdateNames)
            {
                foreach(ColumnMapping2 mapping in context.ColumnMappings.Where(variable => variable.Name == ignoreOnMergeUpdateName))
                {
                    mapping.IgnoreOnMergeUpdate = true;
                }
            }
        }

        /// <summary>
        /// Synchronizes the ignore on update matched and condition names.
        /// </summary>
        private void FilterUpdateMatchedAndCondition()
        {
            List<string> ignoreOnUpdateMatchedAndConditionNames = IgnoreOnUpdateMatchedAndConditionNames;
            // The list is rebuilt from the non-output mappings, then the ignored names are
            // removed.
            context.CompleteUpdateMatchedAndConditionNames.Clear();
            context.CompleteUpdateMatchedAndConditionNames.AddRange(context.MappingColumns
                .Where(variable => variable.Direction != ColumnMappingDirectionType.Output));

            // A null ignore list throws here. Guard with HasIgnoreOnUpdateMatchedAndCondition.
            foreach(string ignoreOnUpdateMatchedAndConditionName in ignoreOnUpdateMatchedAndConditionNames)
            {
                foreach(ColumnMapping2 mapping in context.MappingColumns.Where(variable => variable.DestinationName == ignoreOnUpdateMatchedAndConditionName))
                {
                    context.CompleteUpdateMatchedAndConditionNames.Remove(mapping);
                }
            }
        }

        /// <summary>
        /// Synchronizes the ignore on update matched and one not condition names.
        /// </summary>
        private void FilterUpdateMatchedAndOneNotCondition()
        {
            List<string> ignoreOnUpdateMatchedAndOneNotConditionNames = IgnoreOnUpdateMatchedAndOneNotConditionNames;
            // The list is rebuilt from the non-output mappings, then the ignored names are
            // removed.
            context.CompleteUpdateMatchedAndOneNotConditionNames.Clear();
            context.CompleteUpdateMatchedAndOneNotConditionNames.AddRange(context.MappingColumns
                .Where(variable => variable.Direction != ColumnMappingDirectionType.Output));

            // A null ignore list throws here. Guard with
            // HasIgnoreOnUpdateMatchedAndOneNotCondition.
            foreach(string ignoreOnUpdateMatchedAndOneNotConditionName in ignoreOnUpdateMatchedAndOneNotConditionNames)
            {
                foreach(ColumnMapping2 mapping in context.MappingColumns.Where(variable => variable.DestinationName == ignoreOnUpdateMatchedAndOneNotConditionName))
                {
                    context.CompleteUpdateMatchedAndOneNotConditionNames.Remove(mapping);
                }
            }
        }

        /// <summary>
        /// Synchronizes the merge matched and condition names.
        /// </summary>
        private void CollectMergeMatchedAndCondition()
        {
            // Appends without clearing, so a repeated name or a second call adds the same mapping
            // again. A name matching two mappings adds both. A null list throws.
            foreach(string mergeMatchedAndConditionName in MergeMatchedAndConditionNames)
            {
                foreach(ColumnMapping2 mapping in context.MappingColumns.Where(variable => variable.DestinationName == mergeMatchedAndConditionName))
                {
                    context.CompleteMergeMatchedAndConditionNames.Add(mapping);
                }
            }
        }

        /// <summary>
        /// Synchronizes the merge matched and one not condition names.
        /// </summary>
        private void CollectMergeMatchedAndOneNotCondition()
        {
            // Appends without clearing, like CollectMergeMatchedAndCondition.
            foreach(string mergeMatchedAndOneNotConditionName in MergeMatchedAndOneNotConditionNames)
            {
                foreach(ColumnMapping2 mapping in context.MappingColumns.Where(variable => variable.DestinationName == mergeMatchedAndOneNotConditionName))
                {
                    context.CompleteMergeMatchedAndOneNotConditionNames.Add(mapping);
                }
            }
        }

        /// <summary>
        /// Synchronizes the column input names.
        /// </summary>
        private void ResolveColumnInputNames()
        {
            bool result = false;
            Exception exception = null;

            try
            {
                List<string> columnInputNames = ColumnInputNames;

                result = BuildColumnMappings(columnInputNames);
            }
            catch(Exception ex)
            {
                exception = ex;
            }

            // A helper that returns false without throwing also lands here. In that case the inner
            // exception is null.
            if(result == false)
            {
                throw new Exception("An error occured while resolving ColumnInput expression or name. See the inner exception for details.", exception);
            }
        }

        /// <summary>
        /// Synchronizes the column input output names.
        /// </summary>
        private void ResolveColumnInputOutputNames()
        {
            bool result = false;
            Exception exception = null;
            try
            {
                List<string> columnInputOutputNames = ColumnInputOutputNames;
                // Input mappings for these names are added first. Output mappings are added only
                // after that step succeeds.
                result = AddInputNameMappings(columnInputOutputNames);
            }
            catch(Exception ex)
            {
                exception = ex;
            }

            if(result == false)
            {
                throw new Exception("An error occured while resolving ColumnInputOutput expression or name. See the inner exception for details.", exception);
            }

            // The second step is reset so that its own outcome decides whether it throws. The
            // first step's true result cannot carry over.
            result = false;
            exception = null;
            try
            {
                List<string> columnInputOutputNames = ColumnInputOutputNames;
                result = AddOutputColumnMappings(columnInputOutputNames);
            }
            catch(Exception ex)
            {
                exception = ex;
            }

            if(result == false)
            {
                throw new Exception("An error occured while resolving ColumnInputOutput expression or name. See the inner exception for details.", exception);
            }
        }

        /// <summary>
        /// Synchronizes the column output names.
        /// </summary>
        private void ResolveColumnOutputNames()
        {
            bool result = false;
            Exception exception = null;

            try
            {
                List<string> columnOutputNames = ColumnOutputNames;
                result = AddOutputNameMappings(columnOutputNames);
            }
            catch(Exception ex)
            {
                exception = ex;
            }

            // This throws both when AddOutputNameMappings returns false and when it throws.
            if(result == false)
            {
                throw new Exception("An error occured while resolving ColumnOutput expression or name. See the inner exception for details.", exception);
            }
        }

        /// <summary>
        /// Synchronizes the synchronize matched and condition names.
        /// </summary>
        private void CollectSynchronizeMatchedAndCondition()
        {
            // Appends to the same list that FilterSynchronizeMatchedAndCondition clears and fills.
            // Whichever runs later decides the final content.
            foreach(string synchronizeMatchedAndConditionName in SynchronizeMatchedAndConditionNames)
            {
                foreach(ColumnMapping2 mapping in context.MappingColumns.Where(variable => variable.DestinationName == synchronizeMatchedAndConditionName))
                {
                    context.CompleteSynchronizeMatchedAndConditionNames.Add(mapping);
                }
            }
        }

        /// <summary>
        /// Synchronizes the synchronize matched and one not condition names.
        /// </summary>
        private void CollectSynchronizeMatchedAndOneNotCondition()
        {
            // Appends to the same list that FilterSynchronizeMatchedAndOneNotCondition clears and
            // fills. The order of the two calls matters.
            foreach(string synchronizeMatchedAndOneNotConditionName in SynchronizeMatchedAndOneNotConditionNames)
            {
                foreach(ColumnMapping2 mapping in context.MappingColumns.Where(variable => variable.DestinationName == synchronizeMatchedAndOneNotConditionName))
                {
                    context.CompleteSynchronizeMatchedAndOneNotConditionNames.Add(mapping);
                }
            }
        }

        /// <summary>
        /// Synchronizes the update matched and condition names.
        /// </summary>
        private void CollectUpdateMatchedAndCondition()
        {
            // Appends to the same list that FilterUpdateMatchedAndCondition clears and fills. The
            // order of the two calls matters.
            foreach(string updateMatchedAndConditionName in UpdateMatchedAndConditionNames)
            {
                foreach(ColumnMapping2 mapping in context.MappingColumns.Where(variable => variable.DestinationName == updateMatchedAndConditionName))
                {
                    context.CompleteUpdateMatchedAndConditionNames.Add(mapping);
                }
            }
        }

        /// <summary>
        /// Synchronizes the update matched and one not condition names.
        /// </summary>
        private void CollectUpdateMatchedAndOneNotCondition()
        {
            // Appends to the same list that FilterUpdateMatchedAndOneNotCondition clears and
            // fills. The order of the two calls matters.
            foreach(string updateMatchedAndOneNotConditionName in UpdateMatchedAndOneNotConditionNames)
            {
                foreach(ColumnMapping2 mapping in context.MappingColumns.Where(variable => variable.DestinationName == updateMatchedAndOneNotConditionName))
                {
                    context.CompleteUpdateMatchedAndOneNotConditionNames.Add(mapping);
                }
            }
        }

        /// <summary>
        /// Determines whether [is column primary key names not null or not empty].
        /// </summary>
        /// <returns>
        /// Returns <c>true</c> if [is column primary key names not null or not empty]; otherwise,
        /// <c>false</c>.
        /// </returns>
        internal bool HasColumnPrimaryKeys()
        {
            // Null and empty are treated alike, so an empty key list counts as no keys. The other
            // Has methods below follow the same rule.
            return ColumnPrimaryKeyNames != null && ColumnPrimaryKeyNames.Count > 0;
        }

        /// <summary>
        /// Determines whether [is column coalesce destination on merge update names not null or not empty].
        /// </summary>
        /// <returns>
        /// Returns <c>true</c> if [is column coalesce destination on merge update names null or not empty]; otherwise,
        /// <c>false</c>.
        /// </returns>
        private bool HasCoalesceDestinationOnMergeUpdate()
        {
            return CoalesceDestinationOnMergeUpdateNames != null && CoalesceDestinationOnMergeUpdateNames.Count > 0;
        }

        /// <summary>
        /// Determines whether [is column coalesce destination on update names not null or not empty].
        /// </summary>
        /// <returns>
        /// Returns <c>true</c> if [is column coalesce destination on update names null or not empty];
        /// otherwise, <c>false</c>.
        /// </returns>
        private bool HasCoalesceDestinationOnUpdate()
        {
            return CoalesceDestinationOnUpdateNames != null && CoalesceDestinationOnUpdateNames.Count > 0;
        }

        /// <summary>
        /// Determines whether [is column coalesce on merge update names not null or not empty].
        /// </summary>
        /// <returns>
        /// Returns <c>true</c> if [is column coalesce on merge update names null or not empty]; otherwise,
        /// <c>false</c>.
        /// </returns>
        private bool HasCoalesceOnMergeUpdate()
        {
            return CoalesceOnMergeUpdateNames != null && CoalesceOnMergeUpdateNames.Count > 0;
        }

        /// <summary>
        /// Determines whether [is column coalesce on update names not null or not empty].
        /// </summary>
        /// <returns>
        /// Returns <c>true</c> if [is column coalesce on update names null or not empty]; otherwise,
        /// <c>false</c>.
        /// </returns>
        private bool HasCoalesceOnUpdate()
        {
            return CoalesceOnUpdateNames != null && CoalesceOnUpdateNames.Count > 0;
        }

        /// <summary>
        /// Determines whether [is delete matched and condition names not null or not empty].
        /// </summary>
        /// <returns>
        /// Returns <c>true</c> if [is delete matched and condition names not null or not empty]; otherwise,
        /// <c>false</c>.
        /// </returns>
        private bool HasDeleteMatchedAndCondition()
        {
            return DeleteMatchedAndConditionNames != null && DeleteMatchedAndConditionNames.Count > 0;
        }

        /// <summary>
        /// Determines whether [is delete matched and one not condition names not null or not empty].
        /// </summary>
        /// <returns>
        /// Returns <c>true</c> if [is delete matched and one not condition names not null or not empty];
        /// otherwise, <c>false</c>.
        /// </returns>
        private bool HasDeleteMatchedAndOneNotCondition()
        {
            return DeleteMatchedAndOneNotConditionNames != null && DeleteMatchedAndOneNotConditionNames.Count > 0;
        }

        /// <summary>
        /// Determines whether [is ignore on insert names not null or not empty].
        /// </summary>
        /// <returns>
        /// Returns <c>true</c> if [is ignore on insert names not null or not empty]; otherwise, <c>false</c>.
        /// </returns>
        private bool HasIgnoreOnInsert()
        {
            return IgnoreOnInsertNames != null && IgnoreOnInsertNames.Count > 0;
        }

        /// <summary>
        /// Determines whether [is ignore on merge insert names not null or not empty].
        /// </summary>
        /// <returns>
        /// Returns <c>true</c> if [is ignore on merge insert names not null or not empty]; otherwise,
        /// <c>false</c>.
        /// </returns>
        private bool HasIgnoreOnMergeInsert()
        {
            return IgnoreOnMergeInsertNames != null && IgnoreOnMergeInsertNames.Count > 0;
        }

        /// <summary>
        /// Determines whether [is ignore on merge matched and condition names not null or not empty].
        /// </summary>
        /// <returns>
        /// Returns <c>true</c> if [is ignore on merge matched and condition names not null or not empty]; otherwise,
        /// <c>false</c>.
        /// </returns>
        private bool HasIgnoreOnMergeMatchedAndCondition()
        {
            return IgnoreOnMergeMatchedAndConditionNames != null && IgnoreOnMergeMatchedAndConditionNames.Count > 0;
        }

        /// <summary>
        /// Determines whether [is ignore on merge matched and one not condition names not null or not empty].
        /// </summary>
        /// <returns>
        /// Returns <c>true</c> if [is ignore on merge matched and one not condition names not null or not empty]; otherwise,
        /// <c>false</c>.
        /// </returns>
        private bool HasIgnoreOnMergeMatchedAndOneNotCondition()
        {
            return IgnoreOnMergeMatchedAndOneNotConditionNames != null && IgnoreOnMergeMatchedAndOneNotConditionNames.Count > 0;
        }

        /// <summary>
        /// Determines whether [is ignore on merge update names not null or not empty].
        /// </summary>
        /// <returns>
        /// Returns <c>true</c> if [is ignore on merge update names not null or not empty]; otherwise,
        /// <c>false</c>.
        /// </returns>
        private bool HasIgnoreOnMergeUpdate()
        {
            return IgnoreOnMergeUpdateNames != null && IgnoreOnMergeUpdateNames.Count > 0;
        }

        /// <summary>
        /// Determines whether [is ignore on synchronize insert names not null or not empty].
        /// </summary>
        /// <returns>
        /// Returns <c>true</c> if [is ignore on synchronize insert names not null or not empty]; otherwise,
        /// <c>false</c>.
        /// </returns>
        private bool HasIgnoreOnSynchronizeInsert()
        {
            return IgnoreOnSynchronizeInsertNames != null && IgnoreOnSynchronizeInsertNames.Count > 0;
        }

        /// <summary>
        /// Determines whether [is ignore on synchronize matched and condition names not null or not empty].
        /// </summary>
        /// <returns>
        /// Returns <c>true</c> if [is ignore on synchronize matched and condition names not null or not empty];
        /// otherwise, <c>false</c>.
        /// </returns>
        private bool HasIgnoreOnSynchronizeMatchedAndCondition()
        {
            return IgnoreOnSynchronizeMatchedAndConditionNames != null && IgnoreOnSynchronizeMatchedAndConditionNames.Count > 0;
        }

        /// <summary>
        /// Determines whether [is ignore on synchronize matched and one not condition names not null or not empty].
        /// </summary>
        /// <returns>
        /// Returns <c>true</c> if [is ignore on synchronize matched and one not condition names not null or not empty];
        /// otherwise, <c>false</c>.
        /// </returns>
        private bool HasIgnoreOnSynchronizeMatchedAndOneNotCondition()
        {
            return IgnoreOnSynchronizeMatchedAndOneNotConditionNames != null && IgnoreOnSynchronizeMatchedAndOneNotConditionNames.Count > 0;
        }

        /// <summary>
        /// Determines whether [is ignore on synchronize update names not null or not empty].
        /// </summary>
        /// <returns>
        /// Returns <c>true</c> if [is ignore on synchronize update names not null or not empty]; otherwise,
        /// <c>false</c>.
        /// </returns>
        private bool HasIgnoreOnSynchronizeUpdate()
        {
            return IgnoreOnSynchronizeUpdateNames != null && IgnoreOnSynchronizeUpdateNames.Count > 0;
        }

        /// <summary>
        /// Determines whether [is ignore on update names not null or not empty].
        /// </summary>
        /// <returns>
        /// Returns <c>true</c> if [is ignore on update names not null or not empty]; otherwise,
        /// <c>false</c>.
        /// </returns>
        private bool HasIgnoreOnUpdate()
        {
            return IgnoreOnUpdateNames != null && IgnoreOnUpdateNames.Count > 0;
        }

        /// <summary>
        /// Determines whether [is ignore on update matched and condition names not null or not empty].
        /// </summary>
        /// <returns>
        /// Returns <c>true</c> if [is ignore on update matched and condition names not null or not empty];
        /// otherwise, <c>false</c>.
        /// </returns>
        private bool HasIgnoreOnUpdateMatchedAndCondition()
        {
            return IgnoreOnUpdateMatchedAndConditionNames != null && IgnoreOnUpdateMatchedAndConditionNames.Count > 0;
        }

        /// <summary>
        /// Determines whether [is ignore on update matched and one not condition names not null or not empty].
        /// </summary>
        /// <returns>
        /// Returns <c>true</c> if [is ignore on update matched and one not condition names not null or not empty];
        /// otherwise, <c>false</c>.
        /// </returns>
        private bool HasIgnoreOnUpdateMatchedAndOneNotCondition()
        {
            return IgnoreOnUpdateMatchedAndOneNotConditionNames != null && IgnoreOnUpdateMatchedAndOneNotConditionNames.Count > 0;
        }

        /// <summary>
        /// Determines whether [is column input names not null or not empty].
        /// </summary>
        /// <returns>
        /// Returns <c>true</c> if [is column input names not null or not empty]; otherwise,
        /// <c>false</c>.
        /// </returns>
        private bool HasColumnInput()
        {
            return ColumnInputNames != null && ColumnInputNames.Count > 0;
        }

        /// <summary>
        /// Determines whether [is column input output names not null or not empty].
        /// </summary>
        /// <returns>
        /// Returns <c>true</c> if [is column input output names not null or not empty]; otherwise,
        /// <c>false</c>.
        /// </returns>
        private bool HasColumnInputOutput()
        {
            return ColumnInputOutputNames != null && ColumnInputOutputNames.Count > 0;
        }

        /// <summary>
        /// Determines whether [is column merge matched and condition names not null or not empty].
        /// </summary>
        /// <returns>
        /// Returns <c>true</c> if [is merge matched and condition names not null or not empty]; otherwise,
        /// <c>false</c>.
        /// </returns>
        private bool HasMergeMatchedAndCondition()
        {
            return MergeMatchedAndConditionNames != null && MergeMatchedAndConditionNames.Count > 0;
        }

        /// <summary>
        /// Determines whether [is column merge matched and one not condition names not null or not empty].
        /// </summary>
        /// <returns>
        /// Returns <c>true</c> if [is merge matched and one not condition names not null or not empty];
        /// otherwise, <c>false</c>.
        /// </returns>
        private bool HasMergeMatchedAndOneNotCondition()
        {
            return MergeMatchedAndOneNotConditionNames != null && MergeMatchedAndOneNotConditionNames.Count > 0;
        }

        /// <summary>
        /// Determines whether [is column output names not null or not empty].
        /// </summary>
        /// <returns>
        /// Returns <c>true</c> if [is column output names not null or not empty]; otherwise,
        /// <c>false</c>.
        /// </returns>
        private bool HasColumnOutput()
        {
            return ColumnOutputNames != null && ColumnOutputNames.Count > 0;
        }

        /// <summary>
        /// Determines whether [is column synchronize matched and condition names not null or not empty].
        /// </summary>
        /// <returns>
        /// Returns <c>true</c> if [is synchronize matched and condition names not null or not empty]; otherwise,
        /// <c>false</c>.
        /// </returns>
        private bool HasSynchronizeMatchedAndCondition()
        {
            return SynchronizeMatchedAndConditionNames != null && SynchronizeMatchedAndConditionNames.Count > 0;
        }

        /// <summary>
        /// Determines whether [is column synchronize matched and one not condition names not null or not empty].
        /// </summary>
        /// <returns>
        /// Returns <c>true</c> if [is synchronize matched and one not condition names not null or not empty];
        /// otherwise, <c>false</c>.
        /// </returns>
        private bool HasSynchronizeMatchedAndOneNotCondition()
        {
            return SynchronizeMatchedAndOneNotConditionNames != null && SynchronizeMatchedAndOneNotConditionNames.Count > 0;
        }

        /// <summary>
        /// Determines whether [is column update matched and condition names not null or not empty].
        /// </summary>
        /// <returns>
        /// Returns <c>true</c> if [is update matched and condition names not null or not empty]; otherwise,
        /// <c>false</c>.
        /// </returns>
        private bool HasUpdateMatchedAndCondition()
        {
            return UpdateMatchedAndConditionNames != null && UpdateMatchedAndConditionNames.Count > 0;
        }

        /// <summary>
        /// Determines whether [is column update matched and one not condition names not null or not empty].
        /// </summary>
        /// <returns>
        /// Returns <c>true</c> if [is update matched and one not condition names not null or not empty]; otherwise,
        /// <c>false</c>.
        /// </returns>
        private bool HasUpdateMatchedAndOneNotCondition()
        {
            return UpdateMatchedAndOneNotConditionNames != null && UpdateMatchedAndOneNotConditionNames.Count > 0;
        }

        /// <summary>
        /// Synchronizes the column primary key.
        /// </summary>
        /// <exception cref="Exception">
        /// An error occured while resolving ColumnPrimaryKey expression or name. See the inner exception for details.
        /// </exception>
        private void ResolvePrimaryKeyColumns()
        {
            Column column;
            bool found;
            bool result = false;
            Exception exception = null;
            try
            {
                // Each name is resolved to a table column and then matched against the template
                // mappings. A match is flagged and recorded as a key, and a name with no match
                // gets a new mapping. Any exception in the loop is caught and rethrown wrapped
                // below, so callers see a single error type.
                foreach(string columnPrimaryKeyName in ColumnPrimaryKeyNames)
                {
                    // Only the column lookup goes through the property-to-column rename. The
                    // expression infos below are built from the name exactly as the caller gave
                    // it.
                    string columnName = columnPrimaryKeyName;

                    // Without a rename entry, the caller's name is used as the column name
                    // directly.
                    if(PropertyToColumnNames != null && PropertyToColumnNames.ContainsKey(columnName))
                    {
                        columnName = PropertyToColumnNames[columnName];
                    }

                    Accessor expressionInfos = context.Source.CreateAccessor(columnPrimaryKeyName);

                    // AllowIgnoreCaseFallback lets the table lookup fall back to ignoring case.
                    column = FindColumn(columnName, context.DestinationCaseSensitive, AllowIgnoreCaseFallback, false);

                    found = false;

                    // A template mapping matches only when it holds this exact Column instance and
                    // its input expression infos print the same text. An equal column held in a
                    // different object does not match.
                    foreach(ColumnMapping2 mapping in context.MappingTemplateColumns)
                    {
                        if(ReferenceEquals(mapping.DestinationColumn, column))
                        {
                            if(mapping.Accessor.ToString() == expressionInfos.ToString())
                            {
                                found = true;

                                // A mapping already flagged is neither flagged again nor added to
                                // MappingPrimaryKeys again. So a key name listed twice is recorded
                                // only once.
                                if(mapping.IsPrimaryKey)
                                {
                                    break;
                                }

                                // A matched key column is flagged IsPrimaryKey before it is added
                                // to the key list.
                                mapping.IsPrimaryKey = true;
                                context.MappingPrimaryKeys.Add(mapping);
                                break;
                            }
                        }
                    }

                    // No template held this column and expression, so a mapping is created with
                    // direction None. It joins the mapping and key lists but is not an input or
                    // output mapping.
                    if(found == false)
                    {
                        ColumnMapping2 mapping = new ColumnMapping2() {Accessor = expressionInfos, DestinationColumn = column, Direction = ColumnMappingDirectionType.None};

                        // All three names are taken from the column, not from the caller's string.
                        // Here DestinationName equals the column's escaped name.
                        mapping.ColumnAttributeName = mapping.DestinationColumn.Name;
                        mapping.DestinationName = mapping.DestinationColumn.EscapedName;

                        context.MappingColumns.Add(mapping);

                        // The new mapping becomes a template only when neither default nor
                        // automatic mapping is on. Otherwise it sits only in MappingColumns and
                        // MappingPrimaryKeys.
                        if(UseDefaultMapping == false && AutoMapColumns == false)
                        {
                            context.MappingTemplateColumns.Add(mapping);
                        }

                        context.MappingPrimaryKeys.Add(mapping);
                    }
                }

                // This is reached only after every key name has resolved. The first failure sets
                // nothing here, so the wrapper below is thrown.
                result = true;
            }
            catch(Exception ex)
            {
                exception = ex;
            }

            // The inner exception is the one caught during the loop.
            if(result == false)
            {
                throw new Exception("An error occured while resolving ColumnPrimaryKey expression or name. See the inner exception for details.",
                    exception);
            }
        }

        /// <summary>
        /// Determines whether [is column synchronize delete key subset names not null or not empty].
        /// </summary>
        /// <returns>
        /// Returns <c>true</c> if [is column synchronize delete key subset expressions not null or not empty]; otherwise,
        /// <c>false</c>.
        /// </returns>
        private bool HasColumnSynchronizeDeleteKeySubset()
        {
            // Null and empty are both reported as false.
            return ColumnSynchronizeDeleteKeySubsetNames != null && ColumnSynchronizeDeleteKeySubsetNames.Count > 0;
        }
    }
}
