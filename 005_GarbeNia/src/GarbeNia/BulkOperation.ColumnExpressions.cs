/*
 * Turns member-selection lambdas into column mappings and per-mapping flags on Context.
 * ResolveColumnMappings walks the members of LambdaInputExpression. For each one it either reuses
 * the mappings that already match or binds a new ColumnMapping2 to a destination column, adding it
 * to Context.Mappings and Context.InputMappings; if that fails it can expand a class-typed
 * property into its own properties. The Has* predicates report which lambda options are set. The
 * Mark* methods flag the mappings a lambda names, the AddOn*InputColumns methods flag every
 * mapping a lambda does not name, and RemoveIgnoredOutputColumns rebuilds Context.OutputMappings.
 * All of these read Context.Mappings when they are called, so they only act on mappings added
 * before that call.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.Linq;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Security.Cryptography;
using GarbeNia.Internal;

namespace GarbeNia
{
    /// <summary>Class for bulk operation execution.</summary>
    public partial class BulkOperation : IDisposable
    {
        /// <summary>
        /// For each member path of LambdaInputExpression, a new mapping is created only when no
        /// existing mapping matches the path. Existing matches are instead appended to
        /// InputMappings by the loop at the end of the body. Any exception that leaves the outer
        /// try, including one rethrown from the inner catch, is wrapped once with a generic
        /// message.
        /// </summary>
        private void ResolveColumnMappings()
        {
            try
            {
                foreach (var member in MemberPathExtensions.ToMemberPaths(LambdaInputExpression))
                {
                    // The filter carries the current member so that its methods can serve as
                    // predicates for Any here and for Where in the final loop of this body.
                    var keyed = new KeyedFilter();
                    keyed.key = member;

                    // When a mapping for this member already exists, this whole block is skipped
                    // and control reaches the InputMappings loop below.
                    if (!Context.Mappings.Any(keyed.MatchesKey))
                    {
                        // The member path string is both the key into ColumnMap and the
                        // last-resort column name.
                        var path = keyed.key.ToString();
                        // For a nested path this is the innermost member, so any column attribute
                        // is read from the leaf property and not from its parent.
                        var memberInfo = keyed.key.Members.Last();
                        string columnName = null;

                        // Name precedence: an explicit ColumnMap entry keyed by the path string
                        // comes first. Next is the column attribute name, but only if
                        // TryResolveColumn finds it in the destination; otherwise the path string
                        // itself is used. For example, an attribute naming a column the
                        // destination lacks falls through to the path.
                        if (ColumnMap != null && ColumnMap.ContainsKey(path))
                        {
                            columnName = ColumnMap[path];
                        }
                        else if (!TryGetColumnAttributeName(memberInfo, out columnName) || !TryResolveColumn(columnName, Context.IsDestinationCaseSensitive, IgnoreCaseFallback, false))
                        {
                            // The fallback name is not checked here. If it matches no destination
                            // column, the failure surfaces while the mapping is built and is
                            // handled by the catch below.
                            columnName = path;
                        }

                        try
                        {
                            // The matcher holds the new mapping so that its Matches method can
                            // test Context.Mappings for an equivalent entry before adding.
                            var matcher = new ColumnSetMatcher();
                            var column = FindColumn(columnName, Context.IsDestinationCaseSensitive, IgnoreCaseFallback, false);

                            matcher.column10 = new ColumnMapping2
                            {
                                Accessor = Context.Iterator.AsAccessor(keyed.key),
                                DestinationColumn = column,
                                Direction = ColumnMappingDirectionType.None
                            };
                            // These values are copied from the resolved destination column. The
                            // staging name reuses the escaped destination name, so staging and
                            // destination refer to the column by the same text.
                            matcher.column10.DestinationName = matcher.column10.DestinationColumn.Name;
                            matcher.column10.DestinationEscapedName = matcher.column10.DestinationColumn.EscapedName;
                            matcher.column10.StagingName = matcher.column10.DestinationEscapedName;
                            matcher.column10.Collation = matcher.column10.DestinationColumn.Collation;

                            // When an equivalent mapping already exists, the new one is discarded
                            // and is added to neither list.
                            if (!Context.Mappings.Any(matcher.Matches))
                            {
                                Context.Mappings.Add(matcher.column10);
                                Context.InputMappings.Add(matcher.column10);
                            }

                            // Skips the final loop of this body, which would append to
                            // InputMappings every mapping matching this key, including the one
                            // just added.
                            continue;
                        }
                        catch
                        {
                            // Nested expansion runs only when AllowNestedMapping is on, the path
                            // has at least one member, and the leaf is a property whose type
                            // passes IsClassCore and is not string. The failed top-level lookup is
                            // then replaced by one mapping per property of that type.
                            if (AllowNestedMapping
                                && keyed.key.Members != null
                                && keyed.key.Members.Length != 0
                                && keyed.key.Members.Last() is PropertyInfo
                                && CoreExtensions.IsClassCore(((PropertyInfo)keyed.key.Members.Last()).PropertyType)
                                && ((PropertyInfo)keyed.key.Members.Last()).PropertyType != typeof(string))
                            {
                                // Type.GetProperties() with no arguments returns only public
                                // properties, so non-public members of the nested type are never
                                // mapped.
                                var properties = ((PropertyInfo)keyed.key.Members.Last()).PropertyType.GetProperties();

                                foreach (var property in properties)
                                {
                                    var altMatcher = new ColumnSetAltMatcher();

                                    // Properties for which HasSingleMatchingAttribute returns true
                                    // get no mapping at all.
                                    if (HasSingleMatchingAttribute(property))
                                    {
                                        continue;
                                    }

                                    string nestedColumnName = "";
                                    // The nested path is the parent path string plus a dot and the
                                    // property name, for example a parent path "Address" and
                                    // property "City" give "Address.City". It is both the
                                    // ColumnMap key and the last-resort column name.
                                    var nestedPath = keyed.key.ToString() + "." + property.Name;

                                    // Same name precedence as for top-level members. Unlike the
                                    // top-level case, a nested property whose name cannot be
                                    // resolved is skipped, so one unmatched property does not stop
                                    // the others.
                                    if (ColumnMap != null && ColumnMap.ContainsKey(nestedPath))
                                    {
                                        nestedColumnName = ColumnMap[nestedPath];
                                    }
                                    else if (!TryGetColumnAttributeName(property, out nestedColumnName) || !TryResolveColumn(nestedColumnName, Context.IsDestinationCaseSensitive, IgnoreCaseFallback, false))
                                    {
                                        nestedColumnName = keyed.key.ToString() + "." + property.Name;

                                        // If even the dotted path matches no destination column,
                                        // the property is skipped without an error.
                                        if (!TryResolveColumn(nestedColumnName, Context.IsDestinationCaseSensitive, IgnoreCaseFallback, false))
                                        {
                                            continue;
                                        }
                                    }

                                    // The accessor is built from the dotted path string through
                                    // ForPath, not from a member path object as for top-level
                                    // members.
                                    altMatcher.column11 = new ColumnMapping2
                                    {
                                        Accessor = Context.Iterator.ForPath(nestedPath),
                                        DestinationColumn = FindColumn(nestedColumnName, Context.IsDestinationCaseSensitive, IgnoreCaseFallback, false),
                                        Direction = ColumnMappingDirectionType.None
                                    };
                                    altMatcher.column11.DestinationName = altMatcher.column11.DestinationColumn.Name;
                                    altMatcher.column11.DestinationEscapedName = altMatcher.column11.DestinationColumn.EscapedName;
                                    altMatcher.column11.StagingName = altMatcher.column11.DestinationEscapedName;
                                    altMatcher.column11.Collation = altMatcher.column11.DestinationColumn.Collation;

                                    // The same duplicate check as at the top level applies, so
                                    // re-running resolution does not add a second mapping for the
                                    // same nested column.
                                    if (!Context.Mappings.Any(altMatcher.Matches))
                                    {
                                        Context.Mappings.Add(altMatcher.column11);
                                        Context.InputMappings.Add(altMatcher.column11);
                                    }
                                }

                                // Once the expansion is attempted, the original exception is
                                // dropped whatever ContinueOnError says, even if no nested
                                // property produced a mapping.
                                continue;
                            }

                            // Without nested expansion, the failure is rethrown unless
                            // ContinueOnError is set. In that case the member is dropped silently
                            // and gets no mapping.
                            if (!ContinueOnError)
                            {
                                // The rethrow keeps the original stack trace; the outer catch then
                                // wraps it.
                                throw;
                            }

                            continue;
                        }
                    }

                    // This runs only for members that were already mapped on entry. InputMappings
                    // is not checked for an existing entry, so a mapping matched again on a later
                    // pass is appended again.
                    foreach (var mapping in Context.Mappings.Where(keyed.MatchesKeyCopy))
                    {
                        Context.InputMappings.Add(mapping);
                    }
                }
            }
            catch (Exception ex)
            {
                // Every failure in resolution, including one from ToMemberPaths, reaches the
                // caller as this one exception type, with the cause kept as InnerException.
                throw new Exception("An error occured while resolving ColumnInput expression or name. See the inner exception for details.", ex);
            }
        }

        /// <summary>
        /// Each Has* predicate only tests whether its lambda option was assigned; it does not
        /// inspect the expression or check that it selects any member.
        /// </summary>
        private bool HasInputExpression()
        {
            return LambdaInputExpression != null;
        }

        private bool HasIgnoreOnMergeInsertExpression()
        {
            return LambdaIgnoreOnMergeInsertExpression != null;
        }

        private bool HasIgnoreOnMergeUpdateExpression()
        {
            return LambdaIgnoreOnMergeUpdateExpression != null;
        }

        private bool HasIgnoreOnSynchronizeUpdateExpression()
        {
            return LambdaIgnoreOnSynchronizeUpdateExpression != null;
        }

        private bool HasIgnoreOnSynchronizeInsertExpression()
        {
            return LambdaIgnoreOnSynchronizeInsertExpression != null;
        }

        private bool HasIgnoreOnInsertExpression()
        {
            return LambdaIgnoreOnInsertExpression != null;
        }

        private bool HasCoalesceDestinationOnMergeUpdateExpression()
        {
            return LambdaCoalesceDestinationOnMergeUpdateExpression != null;
        }

        private bool HasCoalesceDestinationOnUpdateExpression()
        {
            return LambdaCoalesceDestinationOnUpdateExpression != null;
        }

        private bool HasIgnoreColumnOutputExpression()
        {
            return LambdaIgnoreColumnOutputExpression != null;
        }

        private bool HasIgnoreOnMergeMatchedAndConditionExpression()
        {
            return LambdaIgnoreOnMergeMatchedAndConditionExpression != null;
        }

        private bool HasOnMergeInsertInputExpression()
        {
            return LambdaOnMergeInsertInputExpression != null;
        }

        private bool HasOnSynchronizeUpdateInputExpression()
        {
            return LambdaOnSynchronizeUpdateInputExpression != null;
        }

        private bool HasOnSynchronizeInsertInputExpression()
        {
            return LambdaOnSynchronizeInsertInputExpression != null;
        }

        private bool HasOnMergeUpdateInputExpression()
        {
            return LambdaOnMergeUpdateInputExpression != null;
        }

        private bool HasIgnoreOnMergeMatchedAndOneNotConditionExpression()
        {
            return LambdaIgnoreOnMergeMatchedAndOneNotConditionExpression != null;
        }

        private bool HasIgnoreOnDeleteMatchedAndConditionExpression()
        {
            return LambdaIgnoreOnDeleteMatchedAndConditionExpression != null;
        }

        private bool HasCoalesceOnUpdateExpression()
        {
            return LambdaCoalesceOnUpdateExpression != null;
        }

        private bool HasCoalesceOnMergeUpdateExpression()
        {
            return LambdaCoalesceOnMergeUpdateExpression != null;
        }

        private bool HasCoalesceOnSynchronizeUpdateExpression()
        {
            return LambdaCoalesceOnSynchronizeUpdateExpression != null;
        }

        private bool HasInputOutputExpression()
        {
            return LambdaInputOutputExpression != null;
        }

        private bool HasIgnoreOnDeleteMatchedAndOneNotConditionExpression()
        {
            return LambdaIgnoreOnDeleteMatchedAndOneNotConditionExpression != null;
        }

        private bool HasIgnoreOnSynchronizeMatchedAndConditionExpression()
        {
            return LambdaIgnoreOnSynchronizeMatchedAndConditionExpression != null;
        }

        private bool HasIgnoreOnSynchronizeMatchedAndOneNotConditionExpression()
        {
            return LambdaIgnoreOnSynchronizeMatchedAndOneNotConditionExpression != null;
        }

        private bool HasUpdateMatchedAndOneNotConditionExpression()
        {
            return LambdaUpdateMatchedAndOneNotConditionExpression != null;
        }

        private bool HasMergeMatchedAndOneNotConditionExpression()
        {
            return LambdaMergeMatchedAndOneNotConditionExpression != null;
        }

        private bool HasMergeMatchedAndConditionExpression()
        {
            return LambdaMergeMatchedAndConditionExpression != null;
        }

        private bool HasDeleteMatchedAndConditionExpression()
        {
            return LambdaDeleteMatchedAndConditionExpression != null;
        }

        private bool HasSynchronizeMatchedAndOneNotConditionExpression()
        {
            return LambdaSynchronizeMatchedAndOneNotConditionExpression != null;
        }

        private bool HasIgnoreOnUpdateMatchedAndConditionExpression()
        {
            return LambdaIgnoreOnUpdateMatchedAndConditionExpression != null;
        }

        private bool HasUpdateMatchedAndConditionExpression()
        {
            return LambdaUpdateMatchedAndConditionExpression != null;
        }

        private bool HasSynchronizeMatchedAndConditionExpression()
        {
            return LambdaSynchronizeMatchedAndConditionExpression != null;
        }

        private bool HasDeleteMatchedAndOneNotConditionExpression()
        {
            return LambdaDeleteMatchedAndOneNotConditionExpression != null;
        }

        private bool HasCoalesceDestinationOnSynchronizeUpdateExpression()
        {
            return LambdaCoalesceDestinationOnSynchronizeUpdateExpression != null;
        }

        private bool HasColumnStagingTableFormulaExpression()
        {
            return LambdaColumnStagingTableFormulaExpression != null;
        }


        /// <summary>
        /// This predicate tests ColumnOutputExpression, not a Lambda-prefixed field.
        /// </summary>
        private bool HasColumnOutputExpression()
        {
            return ColumnOutputExpression != null;
        }

        /// <summary>
        /// Unlike the other predicates this one is internal, so code elsewhere in the assembly can
        /// call it. It reports whether LambdaPrimaryKeyExpression is set.
        /// </summary>
        internal bool HasCustomExpression()
        {
            return LambdaPrimaryKeyExpression != null;
        }

        private bool HasSynchronizeDeleteKeySubsetExpression()
        {
            return LambdaSynchronizeDeleteKeySubsetExpression != null;
        }

        /// <summary>
        /// For each member path, every matching mapping gets the flag set. A member with no
        /// matching mapping is ignored silently, unlike the AddOn* methods, which throw. Flags are
        /// only ever set to true here, never cleared.
        /// </summary>
        private void MarkMergeInsertFlags()
        {
            foreach (var member in MemberPathExtensions.ToMemberPaths(LambdaIgnoreOnMergeInsertExpression))
            {
                var filter = new MergeInsertFilter();
                filter.member = member;

                foreach (var mapping in Context.Mappings.Where(filter.Matches))
                {
                    mapping.IgnoreOnMergeInsert = true;
                }
            }
        }

        private void MarkMergeUpdateFlags()
        {
            foreach (var member in MemberPathExtensions.ToMemberPaths(LambdaIgnoreOnMergeUpdateExpression))
            {
                var filter = new MergeUpdateFilter();
                filter.member = member;

                foreach (var mapping in Context.Mappings.Where(filter.Matches))
                {
                    mapping.IgnoreOnMergeUpdate = true;
                }
            }
        }

        /// <summary>
        /// Follows the same pattern as the other Mark* methods, using the filter class shown here
        /// to match mappings.
        /// </summary>
        private void MarkSynchronizeUpdateFlags()
        {
            foreach (var member in MemberPathExtensions.ToMemberPaths(LambdaIgnoreOnSynchronizeUpdateExpression))
            {
                var filter = new SyncInsertFilter();
                filter.member = member;

                foreach (var mapping in Context.Mappings.Where(filter.Matches))
                {
                    mapping.IgnoreOnSynchronizeUpdate = true;
                }
            }
        }

        /// <summary>
        /// Follows the same pattern, setting IgnoreOnSynchronizeInsert on every mapping the filter
        /// matches.
        /// </summary>
        private void MarkSynchronizeInsertFlags()
        {
            foreach (var member in MemberPathExtensions.ToMemberPaths(LambdaIgnoreOnSynchronizeInsertExpression))
            {
                var filter = new SyncUpdateFilter();
                filter.member = member;

                foreach (var mapping in Context.Mappings.Where(filter.Matches))
                {
                    mapping.IgnoreOnSynchronizeInsert = true;
                }
            }
        }

        /// <summary>
        /// Flags the matching mappings IgnoreOnUpdate; the mapping lists stay unchanged.
        /// </summary>
        private void MarkIgnoreOnUpdateFlags()
        {
            foreach (var member in MemberPathExtensions.ToMemberPaths(LambdaIgnoreOnUpdateExpression))
            {
                var filter = new RemoveFilter();
                filter.member = member;

                foreach (var mapping in Context.Mappings.Where(filter.Matches))
                {
                    mapping.IgnoreOnUpdate = true;
                }
            }
        }

        /// <summary>
        /// Follows the same pattern, setting IgnoreOnInsert on every mapping the filter matches for
        /// each member path.
        /// </summary>
        private void MarkIgnoreOnInsertFlags()
        {
            foreach (var member in MemberPathExtensions.ToMemberPaths(LambdaIgnoreOnInsertExpression))
            {
                var filter = new FlagFilter();
                filter.member = member;

                foreach (var mapping in Context.Mappings.Where(filter.Matches))
                {
                    mapping.IgnoreOnInsert = true;
                }
            }
        }

        /// <summary>
        /// Works as the inverse of the Mark* methods: the members listed in the lambda stay active
        /// for merge insert, and every other mapping is flagged. For example, with mappings A, B
        /// and C and a lambda naming only A, B and C get IgnoreOnMergeInsert set and A is left as
        /// it was.
        /// </summary>
        private void AddOnMergeInsertInputColumns()
        {
            var builder = new OnMergeInsertBuilder();
            var members = MemberPathExtensions.ToMemberPaths(LambdaOnMergeInsertInputExpression);
            // The builder collects the named mappings; its Contains method then decides which
            // mappings are flagged.
            builder.columns = new List<ColumnMapping2>();

            foreach (var member in members)
            {
                var item = new MergeInsertItem();
                item.member = member;

                var matches = Context.Mappings.Where(item.Matches).ToList();
                // For the insert variants, the member must also match a column from
                // GetOutputColumns; the update variants check GetNonIdentityColumns instead.
                var outputColumn = GetOutputColumns().FirstOrDefault(item.MatchesColumn);

                // Each named member must match at least one mapping, otherwise the whole call
                // fails with the member path in the message.
                if (matches.Count == 0)
                {
                    throw new Exception("Oops! a column `" + item.member.ToString() + "` has been specified but was not found for the option 'OnMergeInsertInputExpression'.");
                }

                if (outputColumn == null)
                {
                    throw new Exception("Oops! a column `" + item.member.ToString() + "` has been specified but was invalid  for the option 'OnMergeInsertInputExpression'.");
                }

                // All matching mappings are kept when one member matches several, for example
                // after nested expansion.
                foreach (var mapping in matches)
                {
                    builder.columns.Add(mapping);
                }
            }

            // Flags are set only after every member has passed validation, so a throw above leaves
            // no IgnoreOnMergeInsert flag set by this call. The mappings not named are the ignored ones.
            foreach (var mapping in Context.Mappings.Where(x => !builder.Contains(x)))
            {
                mapping.IgnoreOnMergeInsert = true;
            }
        }

        /// <summary>
        /// Follows the same pattern as the merge insert version, but validates against
        /// GetNonIdentityColumns and flags IgnoreOnSynchronizeUpdate.
        /// </summary>
        private void AddOnSynchronizeUpdateInputColumns()
        {
            var builder = new OnSynchronizeUpdateBuilder();
            var members = MemberPathExtensions.ToMemberPaths(LambdaOnSynchronizeUpdateInputExpression);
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

            // Only true is ever assigned, so a mapping flagged earlier, for example by
            // MarkSynchronizeUpdateFlags, stays flagged even when this lambda names it.
            foreach (var mapping in Context.Mappings.Where(x => !builder.Contains(x)))
            {
                mapping.IgnoreOnSynchronizeUpdate = true;
            }
        }

        /// <summary>
        /// Follows the same pattern, validating against GetOutputColumns and flagging
        /// IgnoreOnSynchronizeInsert on every mapping the lambda does not name.
        /// </summary>
        private void AddOnSynchronizeInsertInputColumns()
        {
            var builder = new OnSynchronizeInsertBuilder();
            var members = MemberPathExtensions.ToMemberPaths(LambdaOnSynchronizeInsertInputExpression);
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

            foreach (var mapping in Context.Mappings.Where(x => !builder.Contains(x)))
            {
                mapping.IgnoreOnSynchronizeInsert = true;
            }
        }

        /// <summary>
        /// Follows the same pattern, validating against GetNonIdentityColumns and flagging
        /// IgnoreOnMergeUpdate on every mapping the lambda does not name.
        /// </summary>
        private void AddOnMergeUpdateInputColumns()
        {
            var builder = new OnMergeUpdateBuilder();
            var members = MemberPathExtensions.ToMemberPaths(LambdaOnMergeUpdateInputExpression);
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

            // As in the other AddOn* methods, flags are set only after every member has passed
            // validation.
            foreach (var mapping in Context.Mappings.Where(x => !builder.Contains(x)))
            {
                mapping.IgnoreOnMergeUpdate = true;
            }
        }

        /// <summary>
        /// Rebuilds Context.OutputMappings from scratch: every identity or output mapping,
        /// minus those matching a member of LambdaIgnoreColumnOutputExpression.
        /// </summary>
        private void RemoveIgnoredOutputColumns()
        {
            var members = MemberPathExtensions.ToMemberPaths(LambdaIgnoreColumnOutputExpression);

            // Clearing first makes repeated calls give the same result instead of piling up
            // entries. For example, 5 included mappings with 2 matched by LambdaIgnoreColumnOutputExpression leave 3.
            Context.OutputMappings.Clear();
            // A mapping qualifies if it is an identity, or if its direction is Output, InputOutput
            // or FormulaOutput. Mappings with direction None are included only when they are
            // identities.
            Context.OutputMappings.AddRange(Context.Mappings.Where(x => x.IsIdentity || x.Direction == ColumnMappingDirectionType.Output || x.Direction == ColumnMappingDirectionType.InputOutput || x.Direction == ColumnMappingDirectionType.FormulaOutput));

            foreach (var member in members)
            {
                var filter = new ResetFilter();
                filter.member = member;

                // Matching is done against all of Context.Mappings, so a matched mapping that was
                // never added to OutputMappings is simply passed to Remove.
                foreach (var mapping in Context.Mappings.Where(filter.Matches))
                {
                    Context.OutputMappings.Remove(mapping);
                }
            }
        }
    }
}
