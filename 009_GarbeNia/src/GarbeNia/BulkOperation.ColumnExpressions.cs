/*
 * Turns member-selecting lambdas into entries and flags on the shared Context.Chunks list of
 * BulkColumnInfo. LambdaMemberExtensions.GetAccessors extracts the members, and each one is
 * matched to chunks by comparing the string form of the chunk's Converter with the member's
 * string. ApplyColumnStagingTableFormulaLambda is the method here that creates chunks and
 * Dependencies entries; the other Apply methods only look up existing chunks, so a member matches
 * nothing until its chunk has been added. The four Apply*Columns methods check that every named
 * member exists, then flag every chunk that was not named. The Has* methods only report whether a
 * lambda is set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using GarbeNia.Internal;
using GarbeNia.Internal.InformationSchema;

namespace GarbeNia
{
    /// <summary>Represents a BulkOperation.</summary>
    public partial class BulkOperation
    {
        /// <summary>
        /// Maps each member selected by ColumnStagingTableFormulaLambda to a schema column and appends it to
        /// both Chunks and Dependencies. Every failure, including a rethrow from the inner catch,
        /// is wrapped by the outer catch at the end.
        /// </summary>
        private void ApplyColumnStagingTableFormulaLambda()
        {
            try
            {
                // Each accessor is one member path picked out by the lambda.
                foreach (var memberInput in LambdaMemberExtensions.GetAccessors(this.ColumnStagingTableFormulaLambda))
                {
                    // A member that already has a chunk is not mapped again: its existing chunks
                    // go into Dependencies, and continue skips name resolution and creation.
                    // Dependencies gets another entry each time, so selecting the same member
                    // twice adds its chunk twice.
                    if (this.Context.Chunks.Any(x => x.Converter.ToString() == memberInput.ToString()))
                    {
                        foreach (var existingColumn in this.Context.Chunks.Where(x => x.Converter.ToString() == memberInput.ToString()))
                            this.Context.Dependencies.Add(existingColumn);

                        continue;
                    }

                    string memberInputString = memberInput.ToString();
                    // Only the last member of the path supplies the schema attribute, so a nested
                    // path reads the attribute of its innermost member.
                    MemberInfo lambdaMemberInfo = memberInput.Members.Last();

                    string propertyForColumnMap = null;
                    // Column names are resolved in this order: an explicit ColumnNameOverrides
                    // entry keyed by the member path string, then the member's schema attribute if
                    // that column exists, then the member path string itself.
                    if (this.ColumnNameOverrides != null && this.ColumnNameOverrides.ContainsKey(memberInputString))
                    {
                        // An override is used even when no such column exists; in that case
                        // FindColumn below fails and the catch handles it.
                        propertyForColumnMap = this.ColumnNameOverrides[memberInputString];
                    }
                    else if (!TryGetSchemaAttribute(lambdaMemberInfo, out propertyForColumnMap)
                             || !TryFindColumn(propertyForColumnMap, this.Context.UseIdentity, this.CaseSensitiveLookup, false))
                    {
                        // This fallback is not checked with TryFindColumn, so an unknown name only
                        // shows up as a failure in the next block.
                        propertyForColumnMap = memberInputString;
                    }

                    try
                    {
                        // The filter keeps the new entry in Reference so that its Matches method
                        // can compare every existing chunk against it.
                        var mappingState = new ColumnPairFilter();
                        // Any exception from here to the end of the try, including a failed
                        // lookup, is handled by the catch below and not by the outer catch.
                        Column dbColumnMapping = FindColumn(propertyForColumnMap, this.Context.UseIdentity, this.CaseSensitiveLookup, false);

                        mappingState.Reference = new BulkColumnInfo
                        {
                            Converter = this.Context.Options.CreateAccessor(memberInput),
                            SchemaColumn = dbColumnMapping,
                            Direction = ColumnMappingDirectionType.None
                        };
                        // All four derived names come from the schema column and not from the
                        // member: Name becomes DefaultExpression, EscapedName becomes both
                        // Collation and SourceName, and clrTypeName becomes TargetName.
                        mappingState.Reference.DefaultExpression = mappingState.Reference.SchemaColumn.Name;
                        mappingState.Reference.Collation = mappingState.Reference.SchemaColumn.EscapedName;
                        mappingState.Reference.SourceName = mappingState.Reference.Collation;
                        mappingState.Reference.TargetName = mappingState.Reference.SchemaColumn.clrTypeName;

                        // Only one column per mapped schema column can exist
                        if (!this.Context.Chunks.Any(mappingState.Matches))
                        {
                            // Chunks and Dependencies are updated together. If a matching chunk
                            // already exists, the new entry is dropped and Dependencies is left
                            // unchanged.
                            this.Context.Chunks.Add(mappingState.Reference);
                            this.Context.Dependencies.Add(mappingState.Reference);
                        }
                    }
                    catch
                    {
                        // lastProperty is null when the path is empty or its last member is not a
                        // property, such as a field. That rules out the expansion branch.
                        PropertyInfo lastProperty = memberInput.Members != null && memberInput.Members.Length != 0
                            ? memberInput.Members.Last() as PropertyInfo
                            : null;

                        // Expansion into nested columns happens only when SuppressErrors is set
                        // and the member is a class-typed property other than string. Any other
                        // failure is swallowed only when ContinueOnError is set.
                        if (this.SuppressErrors
                            && lastProperty != null
                            && CoreExtensions.IsClassCore(lastProperty.PropertyType)
                            && lastProperty.PropertyType != typeof(string))
                        {
                            // Complex type: map each of its properties instead
                            foreach (var property in lastProperty.PropertyType.GetProperties())
                            {
                                // Properties that carry the unique attribute never get a nested
                                // column.
                                if (HasUniqueAttribute(property))
                                    continue;

                                // TryGetSchemaAttribute overwrites this value, so the empty string
                                // is only a starting value.
                                string columnName = "";
                                // One path serves as both the override key and the accessor path.
                                // It is the parent member's string followed by a dot and the
                                // property name.
                                string propertyPath = memberInput.ToString() + "." + property.Name;

                                // Nested names are resolved in the same order as top-level ones:
                                // override first, then a schema attribute that names an existing
                                // column, then the path string.
                                if (this.ColumnNameOverrides != null && this.ColumnNameOverrides.ContainsKey(propertyPath))
                                {
                                    columnName = this.ColumnNameOverrides[propertyPath];
                                }
                                else if (!TryGetSchemaAttribute(property, out columnName)
                                         || !TryFindColumn(columnName, this.Context.UseIdentity, this.CaseSensitiveLookup, false))
                                {
                                    // The path string is the last candidate name for a nested
                                    // property.
                                    columnName = memberInput.ToString() + "." + property.Name;

                                    // Unlike a top-level member, a nested property whose fallback
                                    // name matches no column is skipped quietly and does not fail
                                    // the operation.
                                    if (!TryFindColumn(columnName, this.Context.UseIdentity, this.CaseSensitiveLookup, false))
                                        continue;
                                }

                                // This entry removes duplicates with MatchesRow, while the
                                // top-level path uses ColumnPairFilter.Matches.
                                var syncState = new NestedForwardMappingEntry();
                                syncState.Reference = new BulkColumnInfo
                                {
                                    Converter = this.Context.Options.CreateAccessor(propertyPath),
                                    SchemaColumn = FindColumn(columnName, this.Context.UseIdentity, this.CaseSensitiveLookup, false),
                                    Direction = ColumnMappingDirectionType.None
                                };
                                syncState.Reference.DefaultExpression = syncState.Reference.SchemaColumn.Name;
                                syncState.Reference.Collation = syncState.Reference.SchemaColumn.EscapedName;
                                syncState.Reference.SourceName = syncState.Reference.Collation;
                                syncState.Reference.TargetName = syncState.Reference.SchemaColumn.clrTypeName;

                                // As with top-level members, a nested column is added to Chunks
                                // and Dependencies only when no existing chunk matches it.
                                if (!this.Context.Chunks.Any(syncState.MatchesRow))
                                {
                                    this.Context.Chunks.Add(syncState.Reference);
                                    this.Context.Dependencies.Add(syncState.Reference);
                                }
                            }
                        }
                        else if (!this.ContinueOnError)
                        {
                            // The rethrow leaves the inner catch and reaches the outer catch,
                            // which wraps it. The loop stops at the first such member, and chunks
                            // added for earlier members stay in place.
                            throw;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // The original exception is kept as InnerException, so callers must look there for
                // the real cause.
                throw new Exception("An error occured while resolving ColumnInput expression or name. See the inner exception for details.", ex);
            }
        }

        /// <summary>
        /// Each Has* method below only checks its lambda for null and reads no other state.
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

        private bool HasOnMergeInsertInputLambda()
        {
            return this.OnMergeInsertInputLambda != null;
        }

        private bool HasOnSynchronizeUpdateInputLambda()
        {
            return this.OnSynchronizeUpdateInputLambda != null;
        }

        private bool HasOnSynchronizeInsertInputLambda()
        {
            return this.OnSynchronizeInsertInputLambda != null;
        }

        private bool HasOnMergeUpdateInputLambda()
        {
            return this.OnMergeUpdateInputLambda != null;
        }

        private bool HasIgnoreOnUpdateMatchedAndConditionLambda()
        {
            return this.IgnoreOnUpdateMatchedAndConditionLambda != null;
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
        /// This check is internal, unlike its siblings, so other types in the assembly can call it.
        /// </summary>
        internal bool HasColumnPrimaryKeyLambda()
        {
            return this.ColumnPrimaryKeyLambda != null;
        }

        private bool HasColumnSynchronizeDeleteKeySubsetLambda()
        {
            return this.ColumnSynchronizeDeleteKeySubsetLambda != null;
        }

        /// <summary>
        /// Flags IsTracked on every chunk matched by a CoalesceDestinationOnSynchronizeUpdateLambda member. Members that
        /// match nothing are ignored without an error.
        /// </summary>
        private void ApplyCoalesceDestinationOnSynchronizeUpdateLambda()
        {
            foreach (var memberInput in LambdaMemberExtensions.GetAccessors(this.CoalesceDestinationOnSynchronizeUpdateLambda))
            {

                // Matching compares strings, so one member can flag several chunks. The flag is
                // only ever set to true and never cleared.
                foreach (var columnMapping in this.Context.Chunks.Where(x => x.Converter.ToString() == memberInput.ToString()))
                    columnMapping.IsTracked = true;
            }
        }

        /// <summary>
        /// Flags IsInput on chunks matched by CoalesceDestinationOnUpdateLambda members. Unmatched members are ignored.
        /// </summary>
        private void ApplyCoalesceDestinationOnUpdateLambda()
        {
            foreach (var memberInput in LambdaMemberExtensions.GetAccessors(this.CoalesceDestinationOnUpdateLambda))
            {

                // Only chunks that already exist when this runs can be flagged.
                foreach (var columnMapping in this.Context.Chunks.Where(x => x.Converter.ToString() == memberInput.ToString()))
                    columnMapping.IsInput = true;
            }
        }

        /// <summary>
        /// Flags IsMatched on chunks matched by CoalesceOnSynchronizeUpdateLambda members.
        /// </summary>
        private void ApplyCoalesceOnSynchronizeUpdateLambda()
        {
            foreach (var memberInput in LambdaMemberExtensions.GetAccessors(this.CoalesceOnSynchronizeUpdateLambda))
            {

                // Members are matched the same way as in the other flagging methods: by the string
                // form of the Converter.
                foreach (var columnMapping in this.Context.Chunks.Where(x => x.Converter.ToString() == memberInput.ToString()))
                    columnMapping.IsMatched = true;
            }
        }

        /// <summary>
        /// Sets IsOutput on every chunk whose Converter string equals a member of
        /// CoalesceOnUpdateLambda. Members that match no chunk are ignored.
        /// </summary>
        private void ApplyCoalesceOnUpdateLambda()
        {
            foreach (var memberInput in LambdaMemberExtensions.GetAccessors(this.CoalesceOnUpdateLambda))
            {

                foreach (var columnMapping in this.Context.Chunks.Where(x => x.Converter.ToString() == memberInput.ToString()))
                    columnMapping.IsOutput = true;
            }
        }

        /// <summary>
        /// For each member of IgnoreColumnOutputLambda, finds the matching chunks by Converter
        /// string and removes them from Context.Filters. Context.Chunks itself is left unchanged.
        /// </summary>
        private void RemoveExcludedColumns()
        {
            foreach (var memberInput in LambdaMemberExtensions.GetAccessors(this.IgnoreColumnOutputLambda))
            {

                foreach (var columnMapping in this.Context.Chunks.Where(x => x.Converter.ToString() == memberInput.ToString()))
                    this.Context.Filters.Remove(columnMapping);
            }
        }

        /// <summary>
        /// Flags SkipOnUpdate on chunks matched by IgnoreOnInsertLambda members.
        /// </summary>
        private void ApplyIgnoreOnInsertLambda()
        {
            foreach (var memberInput in LambdaMemberExtensions.GetAccessors(this.IgnoreOnInsertLambda))
            {

                // The flag set for insert-ignored members is SkipOnUpdate, as stated in the
                // summary.
                foreach (var columnMapping in this.Context.Chunks.Where(x => x.Converter.ToString() == memberInput.ToString()))
                    columnMapping.SkipOnUpdate = true;
            }
        }

        /// <summary>
        /// Flags by inverse selection. The chunks named by OnMergeInsertInputLambda are collected,
        /// and every other chunk gets IsReadOnly. Example: with chunks A, B and C and a lambda
        /// selecting A, only B and C are flagged. If the lambda yields no members, every chunk is
        /// flagged.
        /// </summary>
        private void ApplyMergeInsertColumns()
        {
            var scope = new ExcludedRowFilterList();
            IEnumerable<MemberAccessor> memberInputs = LambdaMemberExtensions.GetAccessors(this.OnMergeInsertInputLambda);
            // ExcludedRows must be set before the loop, because the filter's IsNotExcluded checks
            // candidates against this list.
            scope.ExcludedRows = new List<BulkColumnInfo>();

            foreach (var memberInput in memberInputs)
            {
                var item = new KeyEqualityPredicate { ExpectedKey = memberInput };
                // Two checks are made for each member: it must match at least one chunk, and it
                // must match one of the columns returned by GetNonMatchingSourceColumns.
                List<BulkColumnInfo> columnMappings = this.Context.Chunks.Where(item.MatchesKey).ToList();
                BulkColumnInfo sourceColumn = GetNonMatchingSourceColumns().FirstOrDefault(item.MatchesKeyDuplicate);

                // Validation throws at the first bad member. Flags are only written after the
                // loop, so a throw leaves no IsReadOnly flags from this call.
                if (columnMappings.Count == 0)
                    throw new Exception("Oops! a column `" + item.ExpectedKey.ToString() + "` has been specified but was not found for the option 'OnMergeInsertInputExpression'.");

                if (sourceColumn == null)
                    throw new Exception("Oops! a column `" + item.ExpectedKey.ToString() + "` has been specified but was invalid  for the option 'OnMergeInsertInputExpression'.");

                foreach (var columnMapping in columnMappings)
                    scope.ExcludedRows.Add(columnMapping);
            }

            // Every chunk not collected above is flagged, including chunks that no lambda ever
            // mentioned.
            foreach (var columnMapping in this.Context.Chunks.Where(scope.IsNotExcluded))
                columnMapping.IsReadOnly = true;
        }

        /// <summary>
        /// Works like the merge-insert version, but checks members against GetMappableSourceColumns
        /// and sets IsForeignKey on each chunk that was not named.
        /// </summary>
        private void ApplySynchronizeUpdateColumns()
        {
            var scope = new ExcludedRowFilter();
            IEnumerable<MemberAccessor> memberInputs = LambdaMemberExtensions.GetAccessors(this.OnSynchronizeUpdateInputLambda);
            scope.ExcludedRows = new List<BulkColumnInfo>();

            foreach (var memberInput in memberInputs)
            {
                var item = new KeyEqualityFilter { ExpectedKey = memberInput };
                List<BulkColumnInfo> columnMappings = this.Context.Chunks.Where(item.MatchesKey).ToList();
                // A member counts as invalid here when it matches a chunk but matches none of the
                // mappable source columns.
                BulkColumnInfo sourceColumn = GetMappableSourceColumns().FirstOrDefault(item.MatchesKeyDuplicate);

                if (columnMappings.Count == 0)
                    throw new Exception("Oops! a column `" + item.ExpectedKey.ToString() + "` has been specified but was not found for the option 'OnSynchronizeUpdateInputExpression'.");

                if (sourceColumn == null)
                    throw new Exception("Oops! a column `" + item.ExpectedKey.ToString() + "` has been specified but was invalid  for the option 'OnSynchronizeUpdateInputExpression'.");

                foreach (var columnMapping in columnMappings)
                    scope.ExcludedRows.Add(columnMapping);
            }

            // IsForeignKey is only set to true, so running this again never clears a flag from an
            // earlier run.
            foreach (var columnMapping in this.Context.Chunks.Where(scope.IsNotExcluded))
                columnMapping.IsForeignKey = true;
        }

        /// <summary>
        /// Works like the merge-insert version and uses the same GetNonMatchingSourceColumns check,
        /// but sets IsIndexed on each chunk that OnSynchronizeInsertInputLambda does not name.
        /// </summary>
        private void ApplySynchronizeInsertColumns()
        {
            var scope = new ExcludedRowPredicate();
            IEnumerable<MemberAccessor> memberInputs = LambdaMemberExtensions.GetAccessors(this.OnSynchronizeInsertInputLambda);
            scope.ExcludedRows = new List<BulkColumnInfo>();

            foreach (var memberInput in memberInputs)
            {
                var item = new KeyEqualityPredicate { ExpectedKey = memberInput };
                List<BulkColumnInfo> columnMappings = this.Context.Chunks.Where(item.MatchesKey).ToList();
                BulkColumnInfo sourceColumn = GetNonMatchingSourceColumns().FirstOrDefault(item.MatchesKeyDuplicate);

                if (columnMappings.Count == 0)
                    throw new Exception("Oops! a column `" + item.ExpectedKey.ToString() + "` has been specified but was not found for the option 'OnSynchronizeInsertInputExpression'.");

                if (sourceColumn == null)
                    throw new Exception("Oops! a column `" + item.ExpectedKey.ToString() + "` has been specified but was invalid  for the option 'OnSynchronizeInsertInputExpression'.");

                foreach (var columnMapping in columnMappings)
                    scope.ExcludedRows.Add(columnMapping);
            }

            // With chunks A, B and C and a lambda selecting B, only A and C get IsIndexed.
            foreach (var columnMapping in this.Context.Chunks.Where(scope.IsNotExcluded))
                columnMapping.IsIndexed = true;
        }

        /// <summary>
        /// Works like the synchronize-update version and uses the same GetMappableSourceColumns
        /// check, but sets IsUnique on each chunk that OnMergeUpdateInputLambda does not name.
        /// </summary>
        private void ApplyMergeUpdateColumns()
        {
            var scope = new ExcludedRowSelector();
            IEnumerable<MemberAccessor> memberInputs = LambdaMemberExtensions.GetAccessors(this.OnMergeUpdateInputLambda);
            scope.ExcludedRows = new List<BulkColumnInfo>();

            foreach (var memberInput in memberInputs)
            {
                var item = new KeyLookupFilter { ExpectedKey = memberInput };
                List<BulkColumnInfo> columnMappings = this.Context.Chunks.Where(item.MatchesKey).ToList();
                BulkColumnInfo sourceColumn = GetMappableSourceColumns().FirstOrDefault(item.MatchesKeyDuplicate);

                // A member that matches no chunk stops the method before any IsUnique flag is set.
                if (columnMappings.Count == 0)
                    throw new Exception("Oops! a column `" + item.ExpectedKey.ToString() + "` has been specified but was not found for the option 'OnMergeUpdateInputExpression'.");

                if (sourceColumn == null)
                    throw new Exception("Oops! a column `" + item.ExpectedKey.ToString() + "` has been specified but was invalid  for the option 'OnMergeUpdateInputExpression'.");

                foreach (var columnMapping in columnMappings)
                    scope.ExcludedRows.Add(columnMapping);
            }

            foreach (var columnMapping in this.Context.Chunks.Where(scope.IsNotExcluded))
                columnMapping.IsUnique = true;
        }
    }
}
