using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.Linq;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Security.Cryptography;
using GarbeNia.Extensions;
using GarbeNia.Internal;

namespace GarbeNia
{
    /// <summary>Class for bulk operation execution.</summary>
    public partial class BulkOperation : IDisposable
    {
        /// <summary>
        /// Builds Context.Mappings and Context.InputMappings from the members named by
        /// ColumnInputLambda. A member that already has a mapping is not resolved again; its
        /// existing mappings are only added to InputMappings.
        /// </summary>
        private void ResolveColumnMappings()
        {
            try
            {
                // Every failure in this loop, including one rethrown from the inner catch, is
                // wrapped by the outer catch into a single exception that keeps the cause as inner
                // exception.
                foreach (var member in MemberPathExtensions.ToMemberPaths(ColumnInputLambda))
                {
                    var keyed = new KeyedFilter();
                    keyed.key = member;

                    if (!Context.Mappings.Any(keyed.MatchesKey))
                    {
                        // The member path string is both the key into ColumnNameOverrides and the
                        // last-resort column name.
                        var path = keyed.key.ToString();
                        var memberInfo = keyed.key.Members.Last();
                        string columnName = null;

                        // Column name order: a caller override for the exact path, then the
                        // member's column attribute name if it resolves to a real column, else the
                        // path itself.
                        if (ColumnNameOverrides != null && ColumnNameOverrides.ContainsKey(path))
                        {
                            columnName = ColumnNameOverrides[path];
                        }
                        else if (!TryGetColumnAttributeName(memberInfo, out columnName) || !TryResolveColumn(columnName, Context.Columns, CaseSensitive2, false))
                        {
                            columnName = path;
                        }

                        // Any exception thrown while finding the column or building the mapping is
                        // handled by the catch below. A null column from FindColumn would throw at
                        // the first dereference and end up there too.
                        try
                        {
                            var matcher = new ColumnSetMatcher();
                            var column = FindColumn(columnName, Context.Columns, CaseSensitive2, false);

                            matcher.column10 = new ColumnMapping2
                            {
                                Source = Context.AccessorFactory.Create(keyed.key),
                                DestinationColumn = column,
                                Direction = ColumnMappingDirectionType.None
                            };
                            matcher.column10.DestinationName = matcher.column10.DestinationColumn.Name;
                            matcher.column10.DestinationEscapedName = matcher.column10.DestinationColumn.EscapedName;
                            matcher.column10.DestinationSqlName = matcher.column10.DestinationEscapedName;
                            matcher.column10.Collation = matcher.column10.DestinationColumn.Collation;

                            // When an equal mapping already exists, the new one is dropped and
                            // neither collection changes.
                            if (!Context.Mappings.Any(matcher.Matches))
                            {
                                Context.Mappings.Add(matcher.column10);
                                Context.InputMappings.Add(matcher.column10);
                            }

                            // Skips the tail loop, which only handles members that were already
                            // mapped before this call.
                            continue;
                        }
                        catch
                        {
                            // A member with no column of its own may be a nested object. Only a
                            // property whose type passes IsClassCore and is not string is expanded
                            // into its child properties.
                            if (AllowNestedMapping
                                && keyed.key.Members != null
                                && keyed.key.Members.Length != 0
                                && keyed.key.Members.Last() is PropertyInfo
                                && CoreExtensions.IsClassCore(((PropertyInfo)keyed.key.Members.Last()).PropertyType)
                                && ((PropertyInfo)keyed.key.Members.Last()).PropertyType != typeof(string))
                            {
                                // Type.GetProperties returns only public properties, so non-public
                                // children are never mapped.
                                var properties = ((PropertyInfo)keyed.key.Members.Last()).PropertyType.GetProperties();

                                foreach (var property in properties)
                                {
                                    var altMatcher = new ColumnSetAltMatcher();

                                    // Children carrying that attribute are excluded from nested
                                    // mapping.
                                    if (HasSingleMatchingAttribute(property))
                                    {
                                        continue;
                                    }

                                    string nestedColumnName = "";
                                    // Nested paths are built as "Parent.Child"; this same string
                                    // is used for the override lookup and the accessor.
                                    var nestedPath = keyed.key.ToString() + "." + property.Name;

                                    if (ColumnNameOverrides != null && ColumnNameOverrides.ContainsKey(nestedPath))
                                    {
                                        nestedColumnName = ColumnNameOverrides[nestedPath];
                                    }
                                    else if (!TryGetColumnAttributeName(memberInfo, out nestedColumnName) || !TryResolveColumn(nestedColumnName, Context.Columns, CaseSensitive2, false))
                                    {
                                        nestedColumnName = keyed.key.ToString() + "." + property.Name;

                                        // A child with no matching column is skipped silently,
                                        // even when ContinueOnError is false.
                                        if (!TryResolveColumn(nestedColumnName, Context.Columns, CaseSensitive2, false))
                                        {
                                            continue;
                                        }
                                    }

                                    altMatcher.column11 = new ColumnMapping2
                                    {
                                        Source = Context.AccessorFactory.Create(nestedPath),
                                        DestinationColumn = FindColumn(nestedColumnName, Context.Columns, CaseSensitive2, false),
                                        Direction = ColumnMappingDirectionType.None
                                    };
                                    altMatcher.column11.DestinationName = altMatcher.column11.DestinationColumn.Name;
                                    altMatcher.column11.DestinationEscapedName = altMatcher.column11.DestinationColumn.EscapedName;
                                    altMatcher.column11.DestinationSqlName = altMatcher.column11.DestinationEscapedName;
                                    altMatcher.column11.Collation = altMatcher.column11.DestinationColumn.Collation;

                                    if (!Context.Mappings.Any(altMatcher.Matches))
                                    {
                                        Context.Mappings.Add(altMatcher.column11);
                                        Context.InputMappings.Add(altMatcher.column11);
                                    }
                                }

                                // Once nested expansion runs, the original error is discarded,
                                // even if no child property mapped.
                                continue;
                            }

                            // Without ContinueOnError the original exception is rethrown and then
                            // wrapped by the outer catch.
                            if (!ContinueOnError)
                            {
                                throw;
                            }

                            continue;
                        }
                    }

                    // Reached only when the member was already mapped before this call; every
                    // mapping that matches it is added to InputMappings.
                    foreach (var mapping in Context.Mappings.Where(keyed.MatchesKeyCopy))
                    {
                        Context.InputMappings.Add(mapping);
                    }
                }
            }
            catch (Exception ex)
            {
                throw new Exception("An error occured while resolving ColumnInput expression or name. See the inner exception for details.", ex);
            }
        }

        private bool HasInputExpression()
        {
            return ColumnInputLambda != null;
        }

        private bool HasMergeInsertExpression()
        {
            return MergeInsertLambda != null;
        }

        private bool HasSynchronizeUpdateExpression()
        {
            return SynchronizeUpdateLambda != null;
        }

        private bool HasMergeUpdateExpression()
        {
            return MergeUpdateLambda != null;
        }

        private bool HasSynchronizeInsertExpression()
        {
            return SynchronizeInsertLambda != null;
        }

        private bool HasDeleteExpression()
        {
            return DeleteLambda != null;
        }

        private bool HasMatchExpression()
        {
            return FlagFilterFive != null;
        }

        private bool HasOnMatchExpression()
        {
            return FlagFilterFour != null;
        }

        private bool HasTargetExpression()
        {
            return TargetLambda != null;
        }

        private bool HasSourceExpression()
        {
            return RebuildFilterOne != null;
        }

        private bool HasIdentityExpression()
        {
            return OnMergeInsertInputLambda != null;
        }

        private bool HasKeyExpression2()
        {
            return OnSynchronizeUpdateInputLambda != null;
        }

        private bool HasPartitionExpression()
        {
            return OnSynchronizeInsertInputLambda != null;
        }

        private bool HasOrderExpression()
        {
            return OnMergeUpdateInputLambda != null;
        }

        private bool HasFilterExpression()
        {
            return RebuildFilterTwo != null;
        }

        private bool HasGroupExpression()
        {
            return RebuildFilterThree != null;
        }

        private bool HasUpdateExpression()
        {
            return FlagFilterOne != null;
        }

        private bool HasInsertExpression()
        {
            return FlagFilterTwo != null;
        }

        private bool HasValueExpression()
        {
            return FlagFilterThree != null;
        }

        private bool HasNameExpression()
        {
            return ColumnInputOutputExpression2 != null;
        }

        private bool HasTypeExpression()
        {
            return RebuildFilterFour != null;
        }

        private bool HasLabelExpression()
        {
            return RebuildFilterFive != null;
        }

        private bool HasCountExpression()
        {
            return RebuildFilterSix != null;
        }

        private bool HasLimitExpression()
        {
            return AppendFilterOne != null;
        }

        private bool HasOffsetExpression()
        {
            return AppendFilterTwo != null;
        }

        private bool HasRowExpression()
        {
            return AppendFilterThree != null;
        }

        private bool HasColumnExpression()
        {
            return AppendFilterFour != null;
        }

        private bool HasSchemaExpression()
        {
            return AppendFilterFive != null;
        }

        private bool HasTableExpression()
        {
            return RebuildFilterSeven != null;
        }

        private bool HasViewExpression()
        {
            return AppendFilterSix != null;
        }

        private bool HasProcedureExpression()
        {
            return AppendFilterSeven != null;
        }

        private bool HasTriggerExpression()
        {
            return AppendFilterEight != null;
        }

        private bool HasIndexExpression()
        {
            return FlagFilterSix != null;
        }

        private bool HasConstraintExpression()
        {
            return IdentityExpression != null;
        }

        private bool HasSequenceExpression()
        {
            return ColumnInputExpression2 != null;
        }

        private bool HasRoutineExpression()
        {
            return ColumnOutputExpression != null;
        }

        internal bool HasCustomExpression()
        {
            return PrimaryKeyExpression != null;
        }

        private bool HasExtraExpression()
        {
            return SynchronizeDeleteKeyExpression != null;
        }

        /// <summary>
        /// The Mark* methods only set flags to true and never clear them. A member with no matching
        /// mapping is ignored without error.
        /// </summary>
        private void MarkMergeInsertFlags()
        {
            foreach (var member in MemberPathExtensions.ToMemberPaths(MergeInsertLambda))
            {
                var filter = new MergeInsertFilter();
                filter.member = member;

                foreach (var mapping in Context.Mappings.Where(filter.Matches))
                {
                    mapping.MergeInsertFlag = true;
                }
            }
        }

        private void MarkMergeUpdateFlags()
        {
            foreach (var member in MemberPathExtensions.ToMemberPaths(SynchronizeUpdateLambda))
            {
                var filter = new MergeUpdateFilter();
                filter.member = member;

                foreach (var mapping in Context.Mappings.Where(filter.Matches))
                {
                    mapping.MergeUpdateFlag = true;
                }
            }
        }

        private void MarkSynchronizeUpdateFlags()
        {
            foreach (var member in MemberPathExtensions.ToMemberPaths(MergeUpdateLambda))
            {
                var filter = new SyncInsertFilter();
                filter.member = member;

                foreach (var mapping in Context.Mappings.Where(filter.Matches))
                {
                    mapping.SynchronizeUpdateFlag = true;
                }
            }
        }

        private void MarkSynchronizeInsertFlags()
        {
            foreach (var member in MemberPathExtensions.ToMemberPaths(SynchronizeInsertLambda))
            {
                var filter = new SyncUpdateFilter();
                filter.member = member;

                foreach (var mapping in Context.Mappings.Where(filter.Matches))
                {
                    mapping.SynchronizeInsertFlag = true;
                }
            }
        }

        /// <summary>
        /// Removes matches from Context.KeyMappings only; Context.Mappings and the other lists stay
        /// unchanged.
        /// </summary>
        private void RemoveMatchingColumns()
        {
            foreach (var member in MemberPathExtensions.ToMemberPaths(SourceKeyExpression))
            {
                var filter = new RemoveFilter();
                filter.member = member;

                foreach (var mapping in Context.Mappings.Where(filter.Matches))
                {
                    Context.KeyMappings.Remove(mapping);
                }
            }
        }

        private void MarkDeleteFlags()
        {
            foreach (var member in MemberPathExtensions.ToMemberPaths(DeleteLambda))
            {
                var filter = new FlagFilter();
                filter.member = member;

                foreach (var mapping in Context.Mappings.Where(filter.Matches))
                {
                    mapping.DeleteFlag = true;
                }
            }
        }

        /// <summary>
        /// Each listed member must match at least one mapping and also be one of
        /// GetOutputColumns(), otherwise this throws.
        /// </summary>
        private void AddOnMergeInsertInputColumns()
        {
            var builder = new OnMergeInsertBuilder();
            var members = MemberPathExtensions.ToMemberPaths(OnMergeInsertInputLambda);
            builder.columns = new List<ColumnMapping2>();

            foreach (var member in members)
            {
                var item = new MergeInsertItem();
                item.member = member;

                // ToList fixes the matches so the count check and the later loop see the same set.
                var matches = Context.Mappings.Where(item.Matches).ToList();
                var outputColumn = GetOutputColumns().FirstOrDefault(item.MatchesColumn);

                // The not-found check comes first, so a member with no mapping at all is reported
                // as not found rather than invalid.
                if (matches.Count == 0)
                {
                    throw new Exception("Oops! a column `" + item.member.ToString() + "` has been specified but was not found for the option 'OnMergeInsertInputExpression'.");
                }

                if (outputColumn == null)
                {
                    throw new Exception("Oops! a column `" + item.member.ToString() + "` has been specified but was invalid  for the option 'OnMergeInsertInputExpression'.");
                }

                foreach (var mapping in matches)
                {
                    builder.columns.Add(mapping);
                }
            }

            // Flags are set only after every member has passed validation, so a throw above leaves
            // no OnMergeInsertInput flag set by this call.
            foreach (var mapping in Context.Mappings.Where(builder.Contains))
            {
                mapping.OnMergeInsertInput = true;
            }
        }

        /// <summary>
        /// Same rules as AddOnMergeInsertInputColumns, except each member must be one of
        /// GetNonIdentityColumns().
        /// </summary>
        private void AddOnSynchronizeUpdateInputColumns()
        {
            var builder = new OnSynchronizeUpdateBuilder();
            var members = MemberPathExtensions.ToMemberPaths(OnSynchronizeUpdateInputLambda);
            builder.columns = new List<ColumnMapping2>();

            foreach (var member in members)
            {
                var item = new SynchronizeUpdateItem();
                item.member = member;

                var matches = Context.Mappings.Where(item.Matches).ToList();
                var inputColumn = GetNonIdentityColumns().FirstOrDefault(item.MatchesColumn);

                if (matches.Count == 0)
                {
                    throw new Exception("Oops! a column `" + item.member.ToString() + "` has been specified but was not found for the option 'OnSynchronizeUpdateInputExpression'.");
                }

                if (inputColumn == null)
                {
                    throw new Exception("Oops! a column `" + item.member.ToString() + "` has been specified but was invalid  for the option 'OnSynchronizeUpdateInputExpression'.");
                }

                foreach (var mapping in matches)
                {
                    builder.columns.Add(mapping);
                }
            }

            // Runs only after all members are validated; a failure above sets no
            // OnSynchronizeUpdateInput flag.
            foreach (var mapping in Context.Mappings.Where(builder.Contains))
            {
                mapping.OnSynchronizeUpdateInput = true;
            }
        }

        /// <summary>
        /// Same rules as AddOnMergeInsertInputColumns: each member must map and be one of
        /// GetOutputColumns().
        /// </summary>
        private void AddOnSynchronizeInsertInputColumns()
        {
            var builder = new OnSynchronizeInsertBuilder();
            var members = MemberPathExtensions.ToMemberPaths(OnSynchronizeInsertInputLambda);
            builder.columns = new List<ColumnMapping2>();

            foreach (var member in members)
            {
                var item = new SynchronizeInsertItem();
                item.member = member;

                var matches = Context.Mappings.Where(item.Matches).ToList();
                var outputColumn = GetOutputColumns().FirstOrDefault(item.MatchesColumn);

                if (matches.Count == 0)
                {
                    throw new Exception("Oops! a column `" + item.member.ToString() + "` has been specified but was not found for the option 'OnSynchronizeInsertInputExpression'.");
                }

                if (outputColumn == null)
                {
                    throw new Exception("Oops! a column `" + item.member.ToString() + "` has been specified but was invalid  for the option 'OnSynchronizeInsertInputExpression'.");
                }

                foreach (var mapping in matches)
                {
                    builder.columns.Add(mapping);
                }
            }

            // Runs only after all members are validated; a failure above sets no
            // OnSynchronizeInsertInput flag.
            foreach (var mapping in Context.Mappings.Where(builder.Contains))
            {
                mapping.OnSynchronizeInsertInput = true;
            }
        }

        /// <summary>
        /// Same rules as AddOnSynchronizeUpdateInputColumns: each member must map and be one of
        /// GetNonIdentityColumns().
        /// </summary>
        private void AddOnMergeUpdateInputColumns()
        {
            var builder = new OnMergeUpdateBuilder();
            var members = MemberPathExtensions.ToMemberPaths(OnMergeUpdateInputLambda);
            builder.columns = new List<ColumnMapping2>();

            foreach (var member in members)
            {
                var item = new MergeUpdateItem();
                item.member = member;

                var matches = Context.Mappings.Where(item.Matches).ToList();
                var inputColumn = GetNonIdentityColumns().FirstOrDefault(item.MatchesColumn);

                if (matches.Count == 0)
                {
                    throw new Exception("Oops! a column `" + item.member.ToString() + "` has been specified but was not found for the option 'OnMergeUpdateInputExpression'.");
                }

                if (inputColumn == null)
                {
                    throw new Exception("Oops! a column `" + item.member.ToString() + "` has been specified but was invalid  for the option 'OnMergeUpdateInputExpression'.");
                }

                foreach (var mapping in matches)
                {
                    builder.columns.Add(mapping);
                }
            }

            // Runs only after all members are validated; a failure above sets no
            // OnMergeUpdateInput flag.
            foreach (var mapping in Context.Mappings.Where(builder.Contains))
            {
                mapping.OnMergeUpdateInput = true;
            }
        }

        /// <summary>
        /// Rebuilds Context.OutputMappings from scratch: every mapping that passes IsIncluded,
        /// minus those matching a member of TargetLambda.
        /// </summary>
        private void ResetInputColumns()
        {
            var members = MemberPathExtensions.ToMemberPaths(TargetLambda);

            // Clearing first makes repeated calls give the same result instead of piling up
            // entries. For example, 5 included mappings with 2 matched by TargetLambda leave 3.
            Context.OutputMappings.Clear();
            Context.OutputMappings.AddRange(Context.Mappings.Where(DelegateCache.AttributePredicates.IsIncluded));

            foreach (var member in members)
            {
                var filter = new ResetFilter();
                filter.member = member;

                foreach (var mapping in Context.Mappings.Where(filter.Matches))
                {
                    // A member that matches no mapping removes nothing and raises no error.
                    Context.OutputMappings.Remove(mapping);
                }
            }
        }
    }
}
