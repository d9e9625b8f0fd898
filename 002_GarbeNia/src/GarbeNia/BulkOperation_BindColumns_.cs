/*
 * Turns the public column-name lists into state on the shared context mapping set, which the rest
 * of the bulk operation reads. Most helpers match each listed name against ColumnName in
 * context.ColumnInfos, then set a boolean flag on every matching ColumnMapping2 or add or remove
 * it in one of the context's column lists. The Rebuild… helpers start from the primary-key and
 * output-generated mappings and subtract the named ones. The Validate… helpers treat the
 * …InputNames lists as whitelists keyed on InputName and flag every other mapping as ignored. The
 * private Has… methods report whether a list is non-null and non-empty.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace GarbeNia
{
    public partial class BulkOperation : IDisposable
    {
        /// <summary>
        /// Shared mapping set that every helper below reads and changes: its ColumnInfos are the
        /// lookup source, and its flags, condition lists and output list hold the results. It must
        /// be assigned, with ColumnInfos filled, before any helper runs.
        /// </summary>
        internal ColumnMappingSet context;

        /// <summary>
        /// Matched against ColumnName by MarkIgnoreOnMergeInsert; the comparison is ordinal and
        /// case-sensitive, and a name that matches no mapping is skipped without error.
        /// </summary>
        public List<string> IgnoreOnMergeInsertNames
        {
            get;
            set;
        }

        public List<string> IgnoreOnMergeUpdateNames
        {
            get;
            set;
        }

        /// <summary>
        /// Read by MarkIgnoreOnInsert, which sets IsIgnoreOnInsert on every mapping whose
        /// ColumnName equals one of these names.
        /// </summary>
        public List<string> IgnoreOnInsertNames
        {
            get;
            set;
        }

        /// <summary>
        /// Read by CollectDeleteMatchedCondition, which appends the matching mappings to
        /// context.DeleteMatchedAndCondition without clearing it first.
        /// </summary>
        public List<string> DeleteMatchedAndConditionNames
        {
            get;
            set;
        }

        /// <summary>
        /// OneNot counterpart, appended to context.DeleteMatchedAndOneNotCondition by
        /// CollectDeleteMatchedOneNotCondition.
        /// </summary>
        public List<string> DeleteMatchedAndOneNotConditionNames
        {
            get;
            set;
        }

        /// <summary>
        /// Names taken out of the key-and-generated default that
        /// RebuildIgnoreOnMergeMatchedCondition puts into
        /// context.IgnoreColumnsForOnMergeMatchedAndCondition.
        /// </summary>
        public List<string> IgnoreOnMergeMatchedAndConditionNames
        {
            get;
            set;
        }

        public List<string> IgnoreOnMergeMatchedAndOneNotConditionNames
        {
            get;
            set;
        }

        /// <summary>
        /// Names taken out of the default set by RebuildIgnoreOnDeleteMatchedCondition;
        /// HasIgnoreOnDeleteMatchedAndConditionNames reports whether this list holds any names.
        /// </summary>
        public List<string> IgnoreOnDeleteMatchedAndConditionNames
        {
            get;
            set;
        }

        public List<string> IgnoreOnDeleteMatchedAndOneNotConditionNames
        {
            get;
            set;
        }

        /// <summary>
        /// Each Coalesce list feeds the Mark… method of the same kind, which sets one flag per
        /// matched mapping; the Destination variants set the separate IsCoalesceDestination… flags.
        /// </summary>
        public List<string> CoalesceOnMergeUpdateNames
        {
            get;
            set;
        }

        public List<string> CoalesceDestinationOnMergeUpdateNames
        {
            get;
            set;
        }

        public List<string> CoalesceOnSynchronizeUpdateNames
        {
            get;
            set;
        }

        public List<string> CoalesceDestinationOnSynchronizeUpdateNames
        {
            get;
            set;
        }

        public List<string> CoalesceOnUpdateNames
        {
            get;
            set;
        }

        public List<string> CoalesceDestinationOnUpdateNames
        {
            get;
            set;
        }

        /// <summary>
        /// The four …InputNames lists are whitelists keyed on InputName: the Validate… methods
        /// below reject unknown names and flag every other mapping as ignored for that operation.
        /// </summary>
        public List<string> OnMergeUpdateInputNames
        {
            get;
            set;
        }

        public List<string> OnMergeInsertInputNames
        {
            get;
            set;
        }

        public List<string> OnSynchronizeUpdateInputNames
        {
            get;
            set;
        }

        public List<string> OnSynchronizeInsertInputNames
        {
            get;
            set;
        }

        /// <summary>
        /// Read by RemoveIgnoreColumnOutput, which takes the named mappings out of
        /// context.ColumnInfosOutput.
        /// </summary>
        public List<string> IgnoreColumnOutputNames
        {
            get;
            set;
        }

        /// <summary>
        /// True only for a non-null list with at least one name; the other Has… methods apply the
        /// same rule to their own lists.
        /// </summary>
        private bool HasIgnoreOnDeleteMatchedAndConditionNames()
        {
            return this.IgnoreOnDeleteMatchedAndConditionNames != null &&
                   this.IgnoreOnDeleteMatchedAndConditionNames.Count > 0;
        }

        private bool HasIgnoreOnDeleteMatchedAndOneNotConditionNames()
        {
            return this.IgnoreOnDeleteMatchedAndOneNotConditionNames != null &&
                   this.IgnoreOnDeleteMatchedAndOneNotConditionNames.Count > 0;
        }

        /// <summary>
        /// Sets IsCoalesceDestinationOnSynchronizeUpdate on every mapping whose ColumnName equals a
        /// listed name, so a name shared by two mappings flags both. The list must not be null,
        /// because foreach over null throws NullReferenceException. Flags are only set to true here
        /// and never cleared.
        /// </summary>
        private void MarkCoalesceDestinationSyncUpdate()
        {
            foreach (string columnName in this.CoalesceDestinationOnSynchronizeUpdateNames)
            {
                foreach (ColumnMapping2 columnInfo in this.context.ColumnInfos.Where(ci => ci.ColumnName == columnName))
                {
                    columnInfo.IsCoalesceDestinationOnSynchronizeUpdate = true;
                }
            }
        }

        private bool HasOnMergeInsertInputNames()
        {
            return this.OnMergeInsertInputNames != null &&
                   this.OnMergeInsertInputNames.Count > 0;
        }

        private bool HasOnSynchronizeUpdateInputNames()
        {
            return this.OnSynchronizeUpdateInputNames != null &&
                   this.OnSynchronizeUpdateInputNames.Count > 0;
        }

        private bool HasOnSynchronizeInsertInputNames()
        {
            return this.OnSynchronizeInsertInputNames != null &&
                   this.OnSynchronizeInsertInputNames.Count > 0;
        }

        private bool HasOnMergeUpdateInputNames()
        {
            return this.OnMergeUpdateInputNames != null &&
                   this.OnMergeUpdateInputNames.Count > 0;
        }

        /// <summary>
        /// Same lookup as MarkCoalesceDestinationSyncUpdate; the flag set is
        /// IsCoalesceDestinationOnMergeUpdate.
        /// </summary>
        private void MarkCoalesceDestinationMergeUpdate()
        {
            foreach (string columnName in this.CoalesceDestinationOnMergeUpdateNames)
            {
                foreach (ColumnMapping2 columnInfo in this.context.ColumnInfos.Where(ci => ci.ColumnName == columnName))
                {
                    columnInfo.IsCoalesceDestinationOnMergeUpdate = true;
                }
            }
        }

        /// <summary>
        /// Same lookup again; the flag set is IsCoalesceDestinationOnUpdate.
        /// </summary>
        private void MarkCoalesceDestinationUpdate()
        {
            foreach (string columnName in this.CoalesceDestinationOnUpdateNames)
            {
                foreach (ColumnMapping2 columnInfo in this.context.ColumnInfos.Where(ci => ci.ColumnName == columnName))
                {
                    columnInfo.IsCoalesceDestinationOnUpdate = true;
                }
            }
        }

        private void MarkCoalesceSyncUpdate()
        {
            foreach (string columnName in this.CoalesceOnSynchronizeUpdateNames)
            {
                foreach (ColumnMapping2 columnInfo in this.context.ColumnInfos.Where(ci => ci.ColumnName == columnName))
                {
                    columnInfo.IsCoalesceOnSynchronizeUpdate = true;
                }
            }
        }

        private void MarkCoalesceMergeUpdate()
        {
            foreach (string columnName in this.CoalesceOnMergeUpdateNames)
            {
                foreach (ColumnMapping2 columnInfo in this.context.ColumnInfos.Where(ci => ci.ColumnName == columnName))
                {
                    columnInfo.IsCoalesceOnMergeUpdate = true;
                }
            }
        }

        /// <summary>
        /// As with the other Mark… methods, a listed name that matches no ColumnName changes
        /// nothing, and the list must not be null.
        /// </summary>
        private void MarkCoalesceUpdate()
        {
            foreach (string columnName in this.CoalesceOnUpdateNames)
            {
                foreach (ColumnMapping2 columnInfo in this.context.ColumnInfos.Where(ci => ci.ColumnName == columnName))
                {
                    columnInfo.IsCoalesceOnUpdate = true;
                }
            }
        }

        /// <summary>
        /// Appends each matched mapping to context.DeleteMatchedAndCondition. Nothing is cleared
        /// first, so these mappings join whatever the list already holds, whereas
        /// RebuildIgnoreOnDeleteMatchedCondition replaces the list's contents.
        /// </summary>
        private void CollectDeleteMatchedCondition()
        {
            foreach (string columnName in this.DeleteMatchedAndConditionNames)
            {
                foreach (ColumnMapping2 columnInfo in this.context.ColumnInfos.Where(ci => ci.ColumnName == columnName))
                {
                    this.context.DeleteMatchedAndCondition.Add(columnInfo);
                }
            }
        }

        private void CollectDeleteMatchedOneNotCondition()
        {
            foreach (string columnName in this.DeleteMatchedAndOneNotConditionNames)
            {
                foreach (ColumnMapping2 columnInfo in this.context.ColumnInfos.Where(ci => ci.ColumnName == columnName))
                {
                    this.context.DeleteMatchedAndOneNotCondition.Add(columnInfo);
                }
            }
        }

        /// <summary>
        /// Removes the matched mappings from context.ColumnInfosOutput but leaves them in
        /// ColumnInfos, so the other helpers still see them.
        /// </summary>
        private void RemoveIgnoreColumnOutput()
        {
            foreach (string columnName in this.IgnoreColumnOutputNames)
            {
                foreach (ColumnMapping2 columnInfo in this.context.ColumnInfos.Where(ci => ci.ColumnName == columnName))
                {
                    this.context.ColumnInfosOutput.Remove(columnInfo);
                }
            }
        }

        private void MarkIgnoreOnInsert()
        {
            foreach (string columnName in this.IgnoreOnInsertNames)
            {
                foreach (ColumnMapping2 columnInfo in this.context.ColumnInfos.Where(ci => ci.ColumnName == columnName))
                {
                    columnInfo.IsIgnoreOnInsert = true;
                }
            }
        }

        private void MarkIgnoreOnMergeInsert()
        {
            foreach (string columnName in this.IgnoreOnMergeInsertNames)
            {
                foreach (ColumnMapping2 columnInfo in this.context.ColumnInfos.Where(ci => ci.ColumnName == columnName))
                {
                    columnInfo.IsIgnoreOnMergeInsert = true;
                }
            }
        }

        /// <summary>
        /// Resets context.DeleteMatchedAndCondition to every mapping that is output-generated or a
        /// primary key, then drops the listed names. Example: with mappings Id (primary key),
        /// CreatedAt (output-generated) and Name, the list ["CreatedAt"] leaves only Id, and
        /// listing Name changes nothing because it was never added. Clearing first makes repeated
        /// calls give the same result and discards anything already in the list, including mappings
        /// appended by CollectDeleteMatchedCondition.
        /// </summary>
        private void RebuildIgnoreOnDeleteMatchedCondition()
        {
            this.context.DeleteMatchedAndCondition.Clear();
            this.context.DeleteMatchedAndCondition.AddRange(this.context.ColumnInfos.Where(ci => ci.IsOutputGenerated || ci.IsPrimaryKey));
            foreach (string columnName in this.IgnoreOnDeleteMatchedAndConditionNames)
            {
                foreach (ColumnMapping2 columnInfo in this.context.ColumnInfos.Where(ci => ci.ColumnName == columnName))
                {
                    this.context.DeleteMatchedAndCondition.Remove(columnInfo);
                }
            }
        }

        /// <summary>
        /// Same reset-then-remove rule as RebuildIgnoreOnDeleteMatchedCondition, applied to
        /// context.IgnoreColumnsForOnMergeMatchedAndCondition.
        /// </summary>
        private void RebuildIgnoreOnMergeMatchedCondition()
        {
            this.context.IgnoreColumnsForOnMergeMatchedAndCondition.Clear();
            this.context.IgnoreColumnsForOnMergeMatchedAndCondition.AddRange(this.context.ColumnInfos.Where(ci => ci.IsOutputGenerated || ci.IsPrimaryKey));
            foreach (string columnName in this.IgnoreOnMergeMatchedAndConditionNames)
            {
                foreach (ColumnMapping2 columnInfo in this.context.ColumnInfos.Where(ci => ci.ColumnName == columnName))
                {
                    this.context.IgnoreColumnsForOnMergeMatchedAndCondition.Remove(columnInfo);
                }
            }
        }

        /// <summary>
        /// Same reset-then-remove rule, applied to context.DeleteMatchedAndOneNotCondition with the
        /// OneNot ignore list.
        /// </summary>
        private void RebuildIgnoreOnDeleteMatchedOneNotCondition()
        {
            this.context.DeleteMatchedAndOneNotCondition.Clear();
            this.context.DeleteMatchedAndOneNotCondition.AddRange(this.context.ColumnInfos.Where(ci => ci.IsOutputGenerated || ci.IsPrimaryKey));
            foreach (string columnName in this.IgnoreOnDeleteMatchedAndOneNotConditionNames)
            {
                foreach (ColumnMapping2 columnInfo in this.context.ColumnInfos.Where(ci => ci.ColumnName == columnName))
                {
                    this.context.DeleteMatchedAndOneNotCondition.Remove(columnInfo);
                }
            }
        }

        /// <summary>
        /// Same reset-then-remove rule, applied to
        /// context.IgnoreColumnsForOnMergeMatchedAndOneNotCondition.
        /// </summary>
        private void RebuildIgnoreOnMergeMatchedOneNotCondition()
        {
            this.context.IgnoreColumnsForOnMergeMatchedAndOneNotCondition.Clear();
            this.context.IgnoreColumnsForOnMergeMatchedAndOneNotCondition.AddRange(this.context.ColumnInfos.Where(ci => ci.IsOutputGenerated || ci.IsPrimaryKey));
            foreach (string columnName in this.IgnoreOnMergeMatchedAndOneNotConditionNames)
            {
                foreach (ColumnMapping2 columnInfo in this.context.ColumnInfos.Where(ci => ci.ColumnName == columnName))
                {
                    this.context.IgnoreColumnsForOnMergeMatchedAndOneNotCondition.Remove(columnInfo);
                }
            }
        }

        /// <summary>
        /// Treats OnMergeInsertInputNames as a whitelist. Each name must match the InputName of at
        /// least one mapping in context.ColumnInfos, or it throws "not found". It must also match
        /// an entry of GetOutputMappings() by InputName, ColumnName or property name, or it throws
        /// "invalid". Once every name passes, each mapping not collected gets IsIgnoreOnMergeInsert
        /// = true. Example: with mappings A, B and C and inputs ["A"], B and C are flagged. An
        /// empty list collects nothing and flags every mapping.
        /// </summary>
        private void ValidateOnMergeInsertInputs()
        {
            List<ColumnMapping2> columnInfos = new List<ColumnMapping2>();

            foreach (string inputName in this.OnMergeInsertInputNames)
            {
                List<ColumnMapping2> inputColumnInfos =
                    this.context.ColumnInfos.Where(ci => ci.InputName == inputName).ToList();

                ColumnMapping2 foundColumnInfo =
                    this.GetOutputMappings().FirstOrDefault(ci => ci.InputName == inputName || ci.ColumnName == inputName || ci.PropertyInfo.Name == inputName);

                // This check runs before the "invalid" one, so a name that matches neither source
                // reports "not found".
                if (inputColumnInfos.Count == 0)
                {
                    throw new Exception("Oops! a column `" + inputName + "` has been specified but was not found for the option 'OnMergeInsertInputNames'.");
                }

                if (foundColumnInfo == null)
                {
                    throw new Exception("Oops! a column `" + inputName + "` has been specified but was invalid  for the option 'OnMergeInsertInputNames'.");
                }

                // Every mapping sharing the InputName is kept, not only the one found by the
                // lookup above.
                foreach (ColumnMapping2 inputColumnInfo in inputColumnInfos)
                {
                    columnInfos.Add(inputColumnInfo);
                }
            }

            // Only mappings collected above escape the flag; the flag is set here but never reset.
            foreach (ColumnMapping2 columnInfo in this.context.ColumnInfos.Where(ci => !columnInfos.Contains(ci)))
            {
                columnInfo.IsIgnoreOnMergeInsert = true;
            }
        }

        /// <summary>
        /// Same whitelist as ValidateOnMergeInsertInputs, but names are checked against
        /// GetPrimaryMappings(), and the excluded mappings get IsIgnoreOnSynchronizeUpdate.
        /// </summary>
        private void ValidateOnSynchronizeUpdateInputs()
        {
            List<ColumnMapping2> columnInfos = new List<ColumnMapping2>();

            foreach (string inputName in this.OnSynchronizeUpdateInputNames)
            {
                List<ColumnMapping2> inputColumnInfos =
                    this.context.ColumnInfos.Where(ci => ci.InputName == inputName).ToList();

                ColumnMapping2 foundColumnInfo =
                    this.GetPrimaryMappings().FirstOrDefault(ci => ci.InputName == inputName || ci.ColumnName == inputName || ci.PropertyInfo.Name == inputName);

                if (inputColumnInfos.Count == 0)
                {
                    throw new Exception("Oops! a column `" + inputName + "` has been specified but was not found for the option 'OnSynchronizeUpdateInputNames'.");
                }

                if (foundColumnInfo == null)
                {
                    throw new Exception("Oops! a column `" + inputName + "` has been specified but was invalid  for the option 'OnSynchronizeUpdateInputNames'.");
                }

                foreach (ColumnMapping2 inputColumnInfo in inputColumnInfos)
                {
                    columnInfos.Add(inputColumnInfo);
                }
            }

            foreach (ColumnMapping2 columnInfo in this.context.ColumnInfos.Where(ci => !columnInfos.Contains(ci)))
            {
                columnInfo.IsIgnoreOnSynchronizeUpdate = true;
            }
        }

        /// <summary>
        /// Checks names against GetOutputMappings(), as the merge-insert validator does, and flags
        /// the remaining mappings IsIgnoreOnSynchronizeInsert.
        /// </summary>
        private void ValidateOnSynchronizeInsertInputs()
        {
            List<ColumnMapping2> columnInfos = new List<ColumnMapping2>();

            foreach (string inputName in this.OnSynchronizeInsertInputNames)
            {
                List<ColumnMapping2> inputColumnInfos =
                    this.context.ColumnInfos.Where(ci => ci.InputName == inputName).ToList();

                ColumnMapping2 foundColumnInfo =
                    this.GetOutputMappings().FirstOrDefault(ci => ci.InputName == inputName || ci.ColumnName == inputName || ci.PropertyInfo.Name == inputName);

                if (inputColumnInfos.Count == 0)
                {
                    throw new Exception("Oops! a column `" + inputName + "` has been specified but was not found for the option 'OnSynchronizeInsertInputNames'.");
                }

                if (foundColumnInfo == null)
                {
                    throw new Exception("Oops! a column `" + inputName + "` has been specified but was invalid  for the option 'OnSynchronizeInsertInputNames'.");
                }

                foreach (ColumnMapping2 inputColumnInfo in inputColumnInfos)
                {
                    columnInfos.Add(inputColumnInfo);
                }
            }

            foreach (ColumnMapping2 columnInfo in this.context.ColumnInfos.Where(ci => !columnInfos.Contains(ci)))
            {
                columnInfo.IsIgnoreOnSynchronizeInsert = true;
            }
        }
        /// <summary>
        /// Update-side twin of ValidateOnMergeInsertInputs: names must be found in
        /// GetPrimaryMappings(), and every mapping outside the whitelist gets
        /// IsIgnoreOnMergeUpdate.
        /// </summary>
        private void ValidateOnMergeUpdateInputs()
        {
            List<ColumnMapping2> columnInfos = new List<ColumnMapping2>();

            foreach (string inputName in this.OnMergeUpdateInputNames)
            {
                List<ColumnMapping2> inputColumnInfos =
                    this.context.ColumnInfos.Where(ci => ci.InputName == inputName).ToList();

                ColumnMapping2 foundColumnInfo =
                    this.GetPrimaryMappings().FirstOrDefault(ci => ci.InputName == inputName || ci.ColumnName == inputName || ci.PropertyInfo.Name == inputName);

                if (inputColumnInfos.Count == 0)
                {
                    throw new Exception("Oops! a column `" + inputName + "` has been specified but was not found for the option 'OnMergeUpdateInputNames'.");
                }

                if (foundColumnInfo == null)
                {
                    throw new Exception("Oops! a column `" + inputName + "` has been specified but was invalid  for the option 'OnMergeUpdateInputNames'.");
                }

                foreach (ColumnMapping2 inputColumnInfo in inputColumnInfos)
                {
                    columnInfos.Add(inputColumnInfo);
                }
            }

            // The flag lands on the shared ColumnMapping2 objects in context, so any later step
            // that reads IsIgnoreOnMergeUpdate sees it.
            foreach (ColumnMapping2 columnInfo in this.context.ColumnInfos.Where(ci => !columnInfos.Contains(ci)))
            {
                columnInfo.IsIgnoreOnMergeUpdate = true;
            }
        }
    }
}
