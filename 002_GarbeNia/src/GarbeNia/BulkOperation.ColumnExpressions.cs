/*
 * Builds column mappings from the member expressions of lambdas set on the bulk operation, then
 * flags those mappings for later steps. ResolveColumnInputs walks the members of
 * ColumnStagingTableFormulaLambda and picks a destination column name from PropertyToColumnNames,
 * from a name attribute or from the member path. It then appends ColumnMapping2 entries to
 * context.ColumnMappings and, when this.cpu is set, falls back to the nested properties of a
 * class-typed member. The Mark* and Configure* methods find mappings by comparing a member's
 * string form with the mapping Accessor's string form, so they rely on ResolveColumnInputs having
 * filled the mappings first. The Has* methods report whether each optional expression is set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using GarbeNia.Internal;

namespace GarbeNia
{
    /// <summary>Represents an import/export BulkOperation for SQL.</summary>
    public partial class BulkOperation : IDisposable
    {
        #region ResolveColumnInputs

        /// <summary>
        /// Turns each member of ColumnStagingTableFormulaLambda into column mappings in context.ColumnMappings and
        /// context.ColumnMappings, and expands nested class properties when needed.
        /// </summary>
        private void ResolveColumnInputs()
        {
            // Stays false unless the whole loop completes; the check at the end turns any escaped
            // failure into one wrapping exception.
            var hasResolved = false;
            // Set only by the outer catch, so whenever hasResolved is false this holds the cause
            // that becomes the inner exception.
            Exception lastException = null;

            try
            {
                // Each item is a member path of the lambda, and its ToString text is the key used
                // for every later match against mapping accessors.
                foreach (var item in ExpressionMemberExtensions.GetMembers(this.ColumnStagingTableFormulaLambda))
                {
                    var itemName = item.ToString();
                    // A member counts as already mapped when any existing mapping's Accessor
                    // prints the same text, whatever its destination column.
                    var hasMapping = this.context.ColumnMappings.Any(column => column.Accessor.ToString() == itemName);

                    if (hasMapping)
                    {
                        foreach (var existingMapping in this.context.ColumnMappings.Where(column => column.Accessor.ToString() == itemName))
                        {
                            this.context.ColumnMappings.Add(existingMapping);
                        }
                        // Already-mapped members skip column lookup entirely.
                        continue;
                    }

                    var expression = item.ToString();
                    // The final member of the path is the one whose name attribute is read.
                    var member = item.Members.Last();
                    string inspectorName = null;

                    // Name priority: an explicit PropertyToColumnNames entry keyed by the member
                    // text; else the attribute name, if TryResolveColumn accepts it; else the
                    // member text itself.
                    if (this.PropertyToColumnNames != null && this.PropertyToColumnNames.ContainsKey(expression))
                    {
                        inspectorName = this.PropertyToColumnNames[expression];
                    }
                    else if (!TryGetNameAttributeValue(member, out inspectorName) || !TryResolveColumn(inspectorName, this.context.DestinationCaseSensitive, this.AllowIgnoreCaseFallback, false))
                    {
                        // Reached when there is no attribute or its name does not resolve to a
                        // column, so the member path is then tried as the column name.
                        inspectorName = expression;
                    }

                    try
                    {
                        // If FindColumn or the accessor creation below throws, control moves to
                        // the catch, which tries the nested-property fallback.
                        var columnInformation = FindColumn(inspectorName, this.context.DestinationCaseSensitive, this.AllowIgnoreCaseFallback, false);

                        var mapping = new ColumnMapping2
                        {
                            Accessor = this.context.Source.CreateAccessor(item),
                            DestinationColumn = columnInformation,
                            Direction = ColumnMappingDirectionType.None
                        };
                        mapping.Name = mapping.DestinationColumn.Name;
                        mapping.DestinationName = mapping.DestinationColumn.EscapedName;
                        mapping.Name = mapping.DestinationName;
                        // The staging name uses the same escaped name as the destination.
                        mapping.StagingName = mapping.DestinationColumn.EscapedName;

                        // Matching is by destination column, so when two members resolve to the
                        // same column only the first one produces a mapping.
                        if (!this.context.ColumnMappings.Any(column => column.DestinationColumn == mapping.DestinationColumn))
                        {
                            this.context.ColumnMappings.Add(mapping);
                            this.context.ColumnMappings.Add(mapping);
                        }
                    }
                    catch
                    {
                        #region Deep complex property

                        // The fallback runs only when this.cpu is set, the path is non-empty and
                        // ends in a property whose type passes IsClassCore and is not string; any
                        // other failure skips to the rethrow check.
                        var members = item.Members;
                        if (this.cpu && members != null && members.Length != 0
                            && members.Last() is PropertyInfo property
                            && property.PropertyType.IsClassCore()
                            && property.PropertyType != typeof(string))
                        {
                            // Each public property of the nested type is a candidate column;
                            // GetProperties with no arguments also returns public static
                            // properties.
                            foreach (var deepProperty in property.PropertyType.GetProperties())
                            {
                                // Properties for which HasSingleAttribute is true get no mapping.
                                if (HasSingleAttribute(deepProperty))
                                    continue;

                                string deepInspectorName = "";
                                // The nested key appends the property name to the outer member
                                // text; a member printing as Customer with a property Name gives
                                // Customer.Name.
                                string deepExpression = item.ToString() + "." + deepProperty.Name;

                                // Same name priority as for top-level members: explicit
                                // PropertyToColumnNames entry first, then a resolvable attribute
                                // name, then the dotted path.
                                if (this.PropertyToColumnNames != null && this.PropertyToColumnNames.ContainsKey(deepExpression))
                                {
                                    deepInspectorName = this.PropertyToColumnNames[deepExpression];
                                }
                                else if (!TryGetNameAttributeValue(deepProperty, out deepInspectorName) || !TryResolveColumn(deepInspectorName, this.context.DestinationCaseSensitive, this.AllowIgnoreCaseFallback, false))
                                {
                                    // Unlike the top-level path, a dotted name that still does not
                                    // resolve is skipped here instead of failing the operation.
                                    deepInspectorName = item.ToString() + "." + deepProperty.Name;

                                    if (!TryResolveColumn(deepInspectorName, this.context.DestinationCaseSensitive, this.AllowIgnoreCaseFallback, false))
                                        continue;
                                }

                                // The accessor is built from the dotted string, not from a member
                                // expression, since no expression exists for the nested property.
                                var deepMapping = new ColumnMapping2
                                {
                                    Accessor = this.context.Source.CreateAccessor(deepExpression),
                                    DestinationColumn = FindColumn(deepInspectorName, this.context.DestinationCaseSensitive, this.AllowIgnoreCaseFallback, false),
                                    Direction = ColumnMappingDirectionType.None
                                };
                                deepMapping.Name = deepMapping.DestinationColumn.Name;
                                deepMapping.DestinationName = deepMapping.DestinationColumn.EscapedName;
                                deepMapping.Name = deepMapping.DestinationName;
                                deepMapping.StagingName = deepMapping.DestinationColumn.EscapedName;

                                // Same guard by destination column as above, so a nested property
                                // whose column is already mapped adds nothing.
                                if (!this.context.ColumnMappings.Any(column => column.DestinationColumn == deepMapping.DestinationColumn))
                                {
                                    this.context.ColumnMappings.Add(deepMapping);
                                    this.context.ColumnMappings.Add(deepMapping);
                                }
                            }

                            // Once the fallback has run, the outer member itself gets no mapping
                            // and raises no error, even if none of its properties matched.
                            continue;
                        }

                        #endregion

                        // When ThrowOnError is false the original exception is rethrown and
                        // wrapped by the outer catch; when it is true the member is dropped and
                        // the loop goes on.
                        if (!this.ThrowOnError)
                            throw;
                    }
                }

                hasResolved = true;
            }
            catch (Exception ex)
            {
                // Any exception from the loop, including a rethrown one, is kept here instead of
                // propagating directly.
                lastException = ex;
            }

            #region Exception
            // Callers see a single exception type for every resolution failure, with the real
            // cause as InnerException.
            if (!hasResolved)
            {
                throw new Exception("An error occured while resolving ColumnInput expression or name. See the inner exception for details.", lastException);
            }
            #endregion
        }

        #endregion

        /// <summary>
        /// Each Has* check reports whether its optional expression was set; a null expression means
        /// that option is off.
        /// </summary>
        private bool HasColumnStagingTableFormulaLambda()
        {
            return this.ColumnStagingTableFormulaLambda != null;
        }

        private bool HasCoalesceDestinationOnSynchronizeUpdateLambda()
        {
            return this.CoalesceDestinationOnSynchronizeUpdateLambda != null;
        }

        private bool HasCoalesceDestinationOnUpdateLambda()
        {
            return this.CoalesceDestinationOnUpdateLambda != null;
        }

        private bool HasCoalesceOnSynchronizeUpdateLambda()
        {
            return this.CoalesceOnSynchronizeUpdateLambda != null;
        }

        private bool HasCoalesceOnUpdateLambda()
        {
            return this.CoalesceOnUpdateLambda != null;
        }

        private bool HasIgnoreOnInsertLambda()
        {
            return this.IgnoreOnInsertLambda != null;
        }

        private bool HasCoalesceOnMergeUpdateLambda()
        {
            return this.CoalesceOnMergeUpdateLambda != null;
        }

        private bool HasCoalesceDestinationOnMergeUpdateLambda()
        {
            return this.CoalesceDestinationOnMergeUpdateLambda != null;
        }

        private bool HasIgnoreOnDeleteMatchedAndConditionLambda()
        {
            return this.IgnoreOnDeleteMatchedAndConditionLambda != null;
        }

        private bool HasIgnoreOnDeleteMatchedAndOneNotConditionLambda()
        {
            return this.IgnoreOnDeleteMatchedAndOneNotConditionLambda != null;
        }

        private bool HasMergeInsertInput()
        {
            return this.MergeInsertInput != null;
        }

        private bool HasSynchronizeUpdateInput()
        {
            return this.SynchronizeUpdateInput != null;
        }

        private bool HasSynchronizeInsertInput()
        {
            return this.SynchronizeInsertInput != null;
        }

        private bool HasMergeUpdateInput()
        {
            return this.MergeUpdateInput != null;
        }

        private bool HasCollationExpression()
        {
            return this.CollationExpression != null;
        }

        private bool HasIgnoreOnUpdateMatchedAndOneNotConditionLambda()
        {
            return this.IgnoreOnUpdateMatchedAndOneNotConditionLambda != null;
        }

        private bool HasIgnoreOnUpdateLambda()
        {
            return this.IgnoreOnUpdateLambda != null;
        }

        private bool HasIgnoreOnSynchronizeInsertLambda()
        {
            return this.IgnoreOnSynchronizeInsertLambda != null;
        }

        private bool HasIgnoreOnSynchronizeUpdateLambda()
        {
            return this.IgnoreOnSynchronizeUpdateLambda != null;
        }

        private bool HasColumnInputOutputLambda()
        {
            return this.ColumnInputOutputLambda != null;
        }

        private bool HasIgnoreOnMergeMatchedAndConditionLambda()
        {
            return this.IgnoreOnMergeMatchedAndConditionLambda != null;
        }

        private bool HasIgnoreOnMergeMatchedAndOneNotConditionLambda()
        {
            return this.IgnoreOnMergeMatchedAndOneNotConditionLambda != null;
        }

        private bool HasIgnoreOnSynchronizeMatchedAndConditionLambda()
        {
            return this.IgnoreOnSynchronizeMatchedAndConditionLambda != null;
        }

        private bool HasDeleteMatchedAndConditionLambda()
        {
            return this.DeleteMatchedAndConditionLambda != null;
        }

        private bool HasUpdateMatchedAndConditionLambda()
        {
            return this.UpdateMatchedAndConditionLambda != null;
        }

        private bool HasDeleteMatchedAndOneNotConditionLambda()
        {
            return this.DeleteMatchedAndOneNotConditionLambda != null;
        }

        private bool HasUpdateMatchedAndOneNotConditionLambda()
        {
            return this.UpdateMatchedAndOneNotConditionLambda != null;
        }

        private bool HasSynchronizeMatchedAndConditionLambda()
        {
            return this.SynchronizeMatchedAndConditionLambda != null;
        }

        private bool HasIgnoreOnSynchronizeMatchedAndOneNotConditionLambda()
        {
            return this.IgnoreOnSynchronizeMatchedAndOneNotConditionLambda != null;
        }

        private bool HasSynchronizeMatchedAndOneNotConditionLambda()
        {
            return this.SynchronizeMatchedAndOneNotConditionLambda != null;
        }

        private bool HasMergeMatchedAndOneNotConditionLambda()
        {
            return this.MergeMatchedAndOneNotConditionLambda != null;
        }

        private bool HasMergeMatchedAndConditionLambda()
        {
            return this.MergeMatchedAndConditionLambda != null;
        }

        private bool HasIgnoreOnMergeInsertLambda()
        {
            return this.IgnoreOnMergeInsertLambda != null;
        }

        private bool HasIgnoreOnMergeUpdateLambda()
        {
            return this.IgnoreOnMergeUpdateLambda != null;
        }

        private bool HasColumnInputLambda()
        {
            return this.ColumnInputLambda != null;
        }

        private bool HasColumnOutputLambda()
        {
            return this.ColumnOutputLambda != null;
        }

        /// <summary>
        /// Internal rather than private, so other types in the assembly can also test for a primary
        /// key expression.
        /// </summary>
        internal bool HasPrimaryKeyExpression()
        {
            return this.PrimaryKeyExpression != null;
        }

        private bool HasSynchronizeDeleteKeyExpression()
        {
            return this.SynchronizeDeleteKeyExpression != null;
        }

        /// <summary>
        /// Mapping is by the member's string form against the mapping's Accessor, so this must run after the
        /// mappings exist. Members with no mapping are ignored without error.
        /// </summary>
        private void MarkPrimaryKeyColumns()
        {
            // Members come from CoalesceDestinationOnSynchronizeUpdateLambda; every mapping that
            // shares a member's accessor text is flagged, and flags are only ever set to true, so
            // repeated calls change nothing.
            foreach (var item in ExpressionMemberExtensions.GetMembers(this.CoalesceDestinationOnSynchronizeUpdateLambda))
            {
                foreach (var mapping in this.context.ColumnMappings.Where(column => column.Accessor.ToString() == item.ToString()))
                {
                    mapping.IsPrimaryKey = true;
                }
            }
        }

        /// <summary>
        /// This matches by the Accessor string in the same way as the primary key marking, and
        /// unmapped members are skipped silently.
        /// </summary>
        private void MarkIdentityColumns()
        {
            // Members come from CoalesceDestinationOnUpdateLambda and set IsIdentity; no flag is
            // cleared, so earlier flags survive.
            foreach (var item in ExpressionMemberExtensions.GetMembers(this.CoalesceDestinationOnUpdateLambda))
            {
                foreach (var mapping in this.context.ColumnMappings.Where(column => column.Accessor.ToString() == item.ToString()))
                {
                    mapping.IsIdentity = true;
                }
            }
        }

        /// <summary>
        /// The computed flag is set on every mapping whose Accessor equals the member's string
        /// form.
        /// </summary>
        private void MarkComputedColumns()
        {
            // Members come from CoalesceOnSynchronizeUpdateLambda; all mappings that share a
            // member's accessor text get IsComputed.
            foreach (var item in ExpressionMemberExtensions.GetMembers(this.CoalesceOnSynchronizeUpdateLambda))
            {
                foreach (var mapping in this.context.ColumnMappings.Where(column => column.Accessor.ToString() == item.ToString()))
                {
                    mapping.IsComputed = true;
                }
            }
        }

        /// <summary>
        /// Sets IsIgnored on every mapping whose accessor text equals a member of
        /// CoalesceOnUpdateLambda; members with no mapping are skipped and nothing is cleared.
        /// </summary>
        private void MarkIgnoredColumns()
        {
            foreach (var item in ExpressionMemberExtensions.GetMembers(this.CoalesceOnUpdateLambda))
            {
                foreach (var mapping in this.context.ColumnMappings.Where(column => column.Accessor.ToString() == item.ToString()))
                {
                    mapping.IsIgnored = true;
                }
            }
        }

        /// <summary>
        /// Matching mappings are removed from FilteredMappings only, so context.ColumnMappings keeps
        /// them. Removing one that is absent has no effect.
        /// </summary>
        private void RemoveExcludedColumns()
        {
            // Members come from IgnoreColumnOutputLambda; the lookup runs over ColumnMappings, but
            // removal touches only FilteredMappings.
            foreach (var item in ExpressionMemberExtensions.GetMembers(this.IgnoreColumnOutputLambda))
            {
                foreach (var mapping in this.context.ColumnMappings.Where(column => column.Accessor.ToString() == item.ToString()))
                {
                    this.context.FilteredMappings.Remove(mapping);
                }
            }
        }

        /// <summary>
        /// Sets IsReadOnly on every mapping whose accessor text equals a member of
        /// IgnoreOnInsertLambda, leaving other mappings and flags as they were.
        /// </summary>
        private void MarkReadOnlyColumns()
        {
            foreach (var item in ExpressionMemberExtensions.GetMembers(this.IgnoreOnInsertLambda))
            {
                foreach (var mapping in this.context.ColumnMappings.Where(column => column.Accessor.ToString() == item.ToString()))
                {
                    mapping.IsReadOnly = true;
                }
            }
        }

        /// <summary>
        /// Checks each MergeInsertInput member against the mappings and the output mappings, then
        /// flags all matching mappings with IsOnMergeInsertInputExpression.
        /// </summary>
        private void ConfigureMergeInsert()
        {
            var inputMappings = new List<ColumnMapping2>();

            foreach (var item in ExpressionMemberExtensions.GetMembers(this.MergeInsertInput))
            {
                // Materialized so the count check below can tell a member with no mapping apart
                // from one with several.
                var matchedMappings = this.context.ColumnMappings.Where(column => column.Accessor.ToString() == item.ToString()).ToList();
                var outputMapping = GetOutputMappings().FirstOrDefault(column => column.Accessor.ToString() == item.ToString());

                // A member with no mapping at all is reported as not found, and the exception
                // stops the method before any flag is set.
                if (matchedMappings.Count == 0)
                {
                    throw new Exception("Oops! a column `" + item + "` has been specified but was not found for the option 'OnMergeInsertInputExpression'.");
                }

                // A member that is mapped but absent from GetOutputMappings is reported as invalid
                // instead.
                if (outputMapping == null)
                {
                    throw new Exception("Oops! a column `" + item + "` has been specified but was invalid  for the option 'OnMergeInsertInputExpression'.");
                }

                inputMappings.AddRange(matchedMappings);
            }

            // Flags are set only after every member passes both checks, so a failing member leaves
            // every flag unchanged.
            foreach (var mapping in this.context.ColumnMappings.Where(column => inputMappings.Contains(column)))
            {
                mapping.IsOnMergeInsertInputExpression = true;
            }
        }

        /// <summary>
        /// Same checks as the merge-insert case for SynchronizeUpdateInput, except that the second
        /// check requires a match in GetPrimaryMappings.
        /// </summary>
        private void ConfigureSynchronizeUpdate()
        {
            var inputMappings = new List<ColumnMapping2>();

            foreach (var item in ExpressionMemberExtensions.GetMembers(this.SynchronizeUpdateInput))
            {
                var matchedMappings = this.context.ColumnMappings.Where(column => column.Accessor.ToString() == item.ToString()).ToList();
                // Only the first primary mapping with matching accessor text is looked at; its
                // presence is all the check needs.
                var primaryMapping = GetPrimaryMappings().FirstOrDefault(column => column.Accessor.ToString() == item.ToString());

                if (matchedMappings.Count == 0)
                {
                    throw new Exception("Oops! a column `" + item + "` has been specified but was not found for the option 'OnSynchronizeUpdateInputExpression'.");
                }

                if (primaryMapping == null)
                {
                    throw new Exception("Oops! a column `" + item + "` has been specified but was invalid  for the option 'OnSynchronizeUpdateInputExpression'.");
                }

                inputMappings.AddRange(matchedMappings);
            }

            // Flags are applied only after all members validate, so an invalid member sets
            // nothing.
            foreach (var mapping in this.context.ColumnMappings.Where(column => inputMappings.Contains(column)))
            {
                mapping.IsOnSynchronizeUpdateInputExpression = true;
            }
        }

        /// <summary>
        /// Same checks as the merge-insert case for SynchronizeInsertInput, with the second check
        /// against GetOutputMappings.
        /// </summary>
        private void ConfigureSynchronizeInsert()
        {
            var inputMappings = new List<ColumnMapping2>();

            foreach (var item in ExpressionMemberExtensions.GetMembers(this.SynchronizeInsertInput))
            {
                var matchedMappings = this.context.ColumnMappings.Where(column => column.Accessor.ToString() == item.ToString()).ToList();
                var outputMapping = GetOutputMappings().FirstOrDefault(column => column.Accessor.ToString() == item.ToString());

                if (matchedMappings.Count == 0)
                {
                    throw new Exception("Oops! a column `" + item + "` has been specified but was not found for the option 'OnSynchronizeInsertInputExpression'.");
                }

                if (outputMapping == null)
                {
                    throw new Exception("Oops! a column `" + item + "` has been specified but was invalid  for the option 'OnSynchronizeInsertInputExpression'.");
                }

                inputMappings.AddRange(matchedMappings);
            }

            // Every mapping gathered from a member, including duplicates that share one accessor
            // text, gets IsOnSynchronizeInsertInputExpression.
            foreach (var mapping in this.context.ColumnMappings.Where(column => inputMappings.Contains(column)))
            {
                mapping.IsOnSynchronizeInsertInputExpression = true;
            }
        }

        /// <summary>
        /// Same checks for MergeUpdateInput, with the second check against GetPrimaryMappings; a
        /// member that fails throws before any mapping is flagged.
        /// </summary>
        private void ConfigureMergeUpdate()
        {
            var inputMappings = new List<ColumnMapping2>();

            foreach (var item in ExpressionMemberExtensions.GetMembers(this.MergeUpdateInput))
            {
                var matchedMappings = this.context.ColumnMappings.Where(column => column.Accessor.ToString() == item.ToString()).ToList();
                var primaryMapping = GetPrimaryMappings().FirstOrDefault(column => column.Accessor.ToString() == item.ToString());

                if (matchedMappings.Count == 0)
                {
                    throw new Exception("Oops! a column `" + item + "` has been specified but was not found for the option 'OnMergeUpdateInputExpression'.");
                }

                if (primaryMapping == null)
                {
                    throw new Exception("Oops! a column `" + item + "` has been specified but was invalid  for the option 'OnMergeUpdateInputExpression'.");
                }

                inputMappings.AddRange(matchedMappings);
            }

            // The flag is set only after the loop has validated every member, so a partial run
            // leaves no flags behind.
            foreach (var mapping in this.context.ColumnMappings.Where(column => inputMappings.Contains(column)))
            {
                mapping.IsOnMergeUpdateInputExpression = true;
            }
        }
    }
}
