/*
 * Turns configured member-path expressions into column mappings and per-mapping flags for a bulk
 * operation. ResolveColumnInputs walks each path of the staging-table formula expression and
 * resolves it to a schema column through ColumnNameOverrides, the member's column name or the
 * dotted path. It records each new mapping in both Context.SizedColumns and
 * Context.ForeignKeyColumns, and when mapping fails and IgnoreMappingErrors is set, it expands a
 * class-typed property into its child properties. The Has* methods report whether each optional
 * expression was supplied. The Flag* methods and RemoveMatchingColumns look up mappings already
 * present in Context.SizedColumns for each path of one expression, then set a flag on them or
 * remove them from Context.DefaultColumns.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using GarbeNia.Internal;
using GarbeNia.Internal.InformationSchema;

namespace GarbeNia
{
    public partial class BulkOperation : IDisposable
    {
        #region Methods

        // ResolveColumnInputs
        private void ResolveColumnInputs()
        {
            // After is set only when every path has been processed. Any exception escaping the
            // loop, including one rethrown from the mapping fallback below, is held in
            // exceptionInner. It is surfaced once at the end, wrapped in a general exception whose
            // InnerException is the original.
            var After = false;
            System.Exception exceptionInner = null;
            try
            {
                // Each member path of ColumnStagingTableFormulaExpressionValue is handled in turn,
                // and a path with no mapping yet gets one created.
                foreach (var memberPath in LambdaExpressionExtensions.GetMemberPaths(ColumnStagingTableFormulaExpressionValue))
                {
                    // sourceState carries the current path into the predicates used with Any and
                    // Where below, so those lookups compare against this path alone.
                    var sourceState = new ColumnSourceState();
                    sourceState.Target = memberPath;

                    // When a mapping for this target already exists, creation is skipped and
                    // control falls through to the ForeignKeyColumns loop at the end of the
                    // iteration.
                    if (!Context.SizedColumns.Any(sourceState.MatchesTargetName))
                    {
                        // The full dotted path is the key into ColumnNameOverrides and the last
                        // fallback name, while TryGetColumnName inspects only the last member; for
                        // a path such as Order.Total, it is Total whose column name is looked up.
                        var path = sourceState.Target.ToString();
                        var member = sourceState.Target.Members.Last();
                        string columnName = null;

                        // An explicit entry in ColumnNameOverrides for the full path wins over name lookup.
                        // Otherwise the member's own column name is used only if it exists in the
                        // table, else the dotted path itself (for example "Address.City") is tried
                        // as the column name.
                        if (ColumnNameOverrides != null && ColumnNameOverrides.ContainsKey(path))
                        {
                            columnName = ColumnNameOverrides[path];
                        }
                        else if (!TryGetColumnName(member, out columnName) || !TryFindColumn(columnName, Context.IsTempTable, CaseSensitive2, false))
                        {
                            // The dotted-path fallback is taken without a TryFindColumn probe; it
                            // is resolved by the lookup below, and any exception from that try
                            // block goes to the catch.
                            columnName = path;
                        }

                        try
                        {
                            var newState = new NewColumnMappingState();
                            // Context.IsTempTable and CaseSensitive2 are passed exactly as for the
                            // TryFindColumn probe above, so the probe and this lookup use the same
                            // settings.
                            Column column = FindColumn(columnName, Context.IsTempTable, CaseSensitive2, false);
                            // The mapping pairs an accessor created from the member path with the
                            // resolved schema column and starts with direction None; the four name
                            // fields below are all copied from that schema column.
                            newState.Reference = new ColumnMappingState
                            {
                                Reference = Context.Metadata.CreateAccessor(sourceState.Target),
                                SchemaColumn = column,
                                Direction = ColumnMappingDirectionType.None
                            };
                            newState.Reference.CollationName = newState.Reference.SchemaColumn.Name;
                            newState.Reference.DbTypeName = newState.Reference.SchemaColumn.EscapedName;
                            // ColumnName is read from DbTypeName, so it gets the escaped name
                            // assigned on the line before; swapping these two lines would change
                            // what ColumnName holds.
                            newState.Reference.ColumnName = newState.Reference.DbTypeName;
                            newState.Reference.DataTypeName = newState.Reference.SchemaColumn.Alias;

                            // A mapping that newState.Matches already finds in SizedColumns is not
                            // added again, so this step puts no duplicate into either list.
                            if (!Context.SizedColumns.Any(newState.Matches))
                            {
                                Context.SizedColumns.Add(newState.Reference);
                                Context.ForeignKeyColumns.Add(newState.Reference);
                            }

                            // The continue skips the ForeignKeyColumns loop below. A new mapping
                            // was already added there by the add above, and when an equal one
                            // already existed, nothing is added to ForeignKeyColumns for this
                            // path.
                            continue;
                        }
                        catch
                        {
                            // The fallback applies only when IgnoreMappingErrors is set and the
                            // path ends in a property (not a field) whose type passes IsClassCore
                            // and is not string. In that case, the type's public properties are
                            // mapped one level deep instead of the property itself. For example, a
                            // failed Customer.Address path is retried as Customer.Address.Street,
                            // Customer.Address.City and so on.
                            if (IgnoreMappingErrors
                                && sourceState.Target.Members != null
                                && sourceState.Target.Members.Length != 0
                                && sourceState.Target.Members.Last() is PropertyInfo lastProperty
                                && CoreExtensions.IsClassCore(lastProperty.PropertyType)
                                && lastProperty.PropertyType != typeof(string))
                            {
                                // map each property of the complex type
                                foreach (var property in lastProperty.PropertyType.GetProperties())
                                {
                                    var nestedState = new NestedMappingState();
                                    // A property for which HasSingleMatchingAttribute returns true
                                    // is left out of the expansion and gets no mapping.
                                    if (HasSingleMatchingAttribute(property))
                                    {
                                        continue;
                                    }

                                    var nestedColumnName = "";
                                    // nestedPath is the parent's full path plus the child name, so
                                    // Customer.Address and City give Customer.Address.City; it
                                    // serves as both the override key and the accessor path.
                                    var nestedPath = sourceState.Target.ToString() + "." + property.Name;

                                    // Same precedence as for the parent: a ColumnNameOverrides entry for the
                                    // child path comes first.
                                    if (ColumnNameOverrides != null && ColumnNameOverrides.ContainsKey(nestedPath))
                                    {
                                        nestedColumnName = ColumnNameOverrides[nestedPath];
                                    }
                                    else if (!TryGetColumnName(property, out nestedColumnName) || !TryFindColumn(nestedColumnName, Context.IsTempTable, CaseSensitive2, false))
                                    {
                                        // Unlike the parent path, the dotted fallback is probed
                                        // here. A child with neither an overridden nor a findable
                                        // column is skipped without error, so a complex type may
                                        // end up with only some of its properties mapped.
                                        nestedColumnName = sourceState.Target.ToString() + "." + property.Name;
                                        if (!TryFindColumn(nestedColumnName, Context.IsTempTable, CaseSensitive2, false))
                                        {
                                            continue;
                                        }
                                    }

                                    // There is no inner try around this block. An exception from
                                    // CreateAccessor or FindColumn here leaves the catch, reaches
                                    // the outer handler, and fails the whole call wrapped in the
                                    // final exception.
                                    nestedState.Reference = new ColumnMappingState
                                    {
                                        Reference = Context.Metadata.CreateAccessor(nestedPath),
                                        SchemaColumn = FindColumn(nestedColumnName, Context.IsTempTable, CaseSensitive2, false),
                                        Direction = ColumnMappingDirectionType.None
                                    };
                                    nestedState.Reference.CollationName = nestedState.Reference.SchemaColumn.Name;
                                    nestedState.Reference.DbTypeName = nestedState.Reference.SchemaColumn.EscapedName;
                                    nestedState.Reference.ColumnName = nestedState.Reference.DbTypeName;
                                    nestedState.Reference.DataTypeName = nestedState.Reference.SchemaColumn.Alias;

                                    // This is the same duplicate guard as for the parent, applied
                                    // to each child mapping separately.
                                    if (!Context.SizedColumns.Any(nestedState.Matches))
                                    {
                                        Context.SizedColumns.Add(nestedState.Reference);
                                        Context.ForeignKeyColumns.Add(nestedState.Reference);
                                    }
                                }

                                // After the expansion, the parent path is finished: it gets no
                                // mapping of its own, and the ForeignKeyColumns loop below is
                                // skipped for it.
                                continue;
                            }

                            if (!ThrowOnError)
                            {
                                throw;
                            }

                            continue;
                        }
                    }

                    // This loop is reached only for a path whose mapping already existed before
                    // this iteration, because every branch inside the creation block ends in
                    // continue or a throw. Each SizedColumns entry passing MatchesTargetNameAgain
                    // is appended, so a path listed twice appends the same entries twice.
                    foreach (var existingColumn in Context.SizedColumns.Where(sourceState.MatchesTargetNameAgain))
                    {
                        Context.ForeignKeyColumns.Add(existingColumn);
                    }
                }

                After = true;
            }
            catch (System.Exception exception)
            {
                exceptionInner = exception;
            }

            // After stays false whenever the catch ran, so this throw carries the captured
            // exception as its inner exception.
            if (!After)
            {
                throw new System.Exception("An error occured while resolving ColumnInput expression or name. See the inner exception for details.", exceptionInner);
            }
        }

        // HasColumnStagingTableFormulaExpression
        private bool HasColumnStagingTableFormulaExpression()
        {
            // Each Has* method reports only whether one optional expression or lambda was
            // assigned. None inspects the contents, so an expression that yields no member paths
            // still counts as present.
            return ColumnStagingTableFormulaExpressionValue != null;
        }


        // HasCoalesceDestinationOnSynchronizeUpdateExpression
        private bool HasCoalesceDestinationOnSynchronizeUpdateExpression()
        {
            // The coalesce checks test the same Lambda* members that the matching Flag*Coalesce*
            // methods read further down.
            return LambdaCoalesceDestinationOnSynchronizeUpdateExpression != null;
        }


        // HasCoalesceDestinationOnUpdateExpression
        private bool HasCoalesceDestinationOnUpdateExpression()
        {
            return LambdaCoalesceDestinationOnUpdateExpression != null;
        }


        // HasCoalesceOnSynchronizeUpdateExpression
        private bool HasCoalesceOnSynchronizeUpdateExpression()
        {
            return LambdaCoalesceOnSynchronizeUpdateExpression != null;
        }


        // HasCoalesceOnUpdateExpression
        private bool HasCoalesceOnUpdateExpression()
        {
            return LambdaCoalesceOnUpdateExpression != null;
        }


        // HasIgnoreOnInsertExpression
        private bool HasIgnoreOnInsertExpression()
        {
            // This checks IgnoreOnInsertExpressionValue, the expression whose paths
            // FlagIgnoreOnInsertColumns walks.
            return IgnoreOnInsertExpressionValue != null;
        }


        // HasCoalesceOnMergeUpdateExpression
        private bool HasCoalesceOnMergeUpdateExpression()
        {
            return CoalesceOnMergeUpdateExpressionValue != null;
        }


        // HasCoalesceDestinationOnMergeUpdateExpression
        private bool HasCoalesceDestinationOnMergeUpdateExpression()
        {
            return CoalesceDestinationOnMergeUpdateExpressionValue != null;
        }


        // HasIgnoreOnDeleteMatchedAndConditionExpression
        private bool HasIgnoreOnDeleteMatchedAndConditionExpression()
        {
            return IgnoreOnDeleteMatchedAndConditionExpressionValue != null;
        }


        // HasIgnoreOnDeleteMatchedAndOneNotConditionExpression
        private bool HasIgnoreOnDeleteMatchedAndOneNotConditionExpression()
        {
            return IgnoreOnDeleteMatchedAndOneNotConditionExpressionValue != null;
        }


        // HasOnMergeInsertInputExpression
        private bool HasOnMergeInsertInputExpression()
        {
            // The four *InputExpression checks test the lambdas read by FlagMergeInsertColumns,
            // FlagSyncUpdateColumns, FlagSyncInsertColumns and FlagMergeUpdateColumns.
            return LambdaOnMergeInsertInputExpression != null;
        }


        // HasOnSynchronizeUpdateInputExpression
        private bool HasOnSynchronizeUpdateInputExpression()
        {
            return LambdaOnSynchronizeUpdateInputExpression != null;
        }


        // HasOnSynchronizeInsertInputExpression
        private bool HasOnSynchronizeInsertInputExpression()
        {
            return LambdaOnSynchronizeInsertInputExpression != null;
        }


        // HasOnMergeUpdateInputExpression
        private bool HasOnMergeUpdateInputExpression()
        {
            return LambdaOnMergeUpdateInputExpression != null;
        }


        // HasIgnoreOnUpdateMatchedAndConditionExpression
        private bool HasIgnoreOnUpdateMatchedAndConditionExpression()
        {
            return IgnoreOnUpdateMatchedAndConditionExpressionValue != null;
        }


        // HasIgnoreOnUpdateMatchedAndOneNotConditionExpression
        private bool HasIgnoreOnUpdateMatchedAndOneNotConditionExpression()
        {
            return IgnoreOnUpdateMatchedAndOneNotConditionExpressionValue != null;
        }


        // HasIgnoreOnUpdateExpression
        private bool HasIgnoreOnUpdateExpression()
        {
            return IgnoreOnUpdateExpressionValue != null;
        }


        // HasIgnoreOnSynchronizeInsertExpression
        private bool HasIgnoreOnSynchronizeInsertExpression()
        {
            return IgnoreOnSynchronizeInsertExpressionValue != null;
        }


        // HasIgnoreOnSynchronizeUpdateExpression
        private bool HasIgnoreOnSynchronizeUpdateExpression()
        {
            return IgnoreOnSynchronizeUpdateExpressionValue != null;
        }


        // HasInputOutputExpression
        private bool HasInputOutputExpression()
        {
            return InputOutputExpressionValue != null;
        }


        // HasIgnoreOnMergeMatchedAndConditionExpression
        private bool HasIgnoreOnMergeMatchedAndConditionExpression()
        {
            return IgnoreOnMergeMatchedAndConditionExpressionValue != null;
        }


        // HasIgnoreOnMergeMatchedAndOneNotConditionExpression
        private bool HasIgnoreOnMergeMatchedAndOneNotConditionExpression()
        {
            return IgnoreOnMergeMatchedAndOneNotConditionExpressionValue != null;
        }


        // HasIgnoreOnSynchronizeMatchedAndConditionExpression
        private bool HasIgnoreOnSynchronizeMatchedAndConditionExpression()
        {
            return IgnoreOnSynchronizeMatchedAndConditionExpressionValue != null;
        }


        // HasDeleteMatchedAndConditionExpression
        private bool HasDeleteMatchedAndConditionExpression()
        {
            return DeleteMatchedAndConditionExpressionValue != null;
        }


        // HasUpdateMatchedAndConditionExpression
        private bool HasUpdateMatchedAndConditionExpression()
        {
            return UpdateMatchedAndConditionExpressionValue != null;
        }


        // HasDeleteMatchedAndOneNotConditionExpression
        private bool HasDeleteMatchedAndOneNotConditionExpression()
        {
            return DeleteMatchedAndOneNotConditionExpressionValue != null;
        }


        // HasUpdateMatchedAndOneNotConditionExpression
        private bool HasUpdateMatchedAndOneNotConditionExpression()
        {
            return UpdateMatchedAndOneNotConditionExpressionValue != null;
        }


        // HasSynchronizeMatchedAndConditionExpression
        private bool HasSynchronizeMatchedAndConditionExpression()
        {
            return SynchronizeMatchedAndConditionExpressionValue != null;
        }


        // HasIgnoreOnSynchronizeMatchedAndOneNotConditionExpression
        private bool HasIgnoreOnSynchronizeMatchedAndOneNotConditionExpression()
        {
            return IgnoreOnSynchronizeMatchedAndOneNotConditionExpressionValue != null;
        }


        // HasSynchronizeMatchedAndOneNotConditionExpression
        private bool HasSynchronizeMatchedAndOneNotConditionExpression()
        {
            return SynchronizeMatchedAndOneNotConditionExpressionValue != null;
        }


        // HasMergeMatchedAndOneNotConditionExpression
        private bool HasMergeMatchedAndOneNotConditionExpression()
        {
            return MergeMatchedAndOneNotConditionExpressionValue != null;
        }


        // HasMergeMatchedAndConditionExpression
        private bool HasMergeMatchedAndConditionExpression()
        {
            return MergeMatchedAndConditionExpressionValue != null;
        }


        // HasIgnoreOnMergeInsertExpression
        private bool HasIgnoreOnMergeInsertExpression()
        {
            return IgnoreOnMergeInsertExpressionValue != null;
        }


        // HasIgnoreOnMergeUpdateExpression
        private bool HasIgnoreOnMergeUpdateExpression()
        {
            return IgnoreOnMergeUpdateExpressionValue != null;
        }


        // HasInputExpression
        private bool HasInputExpression()
        {
            return InputExpressionValue != null;
        }


        // HasColumnOutputExpression
        private bool HasColumnOutputExpression()
        {
            return ColumnOutputExpressionValue != null;
        }


        // HasColumnPrimaryKeyExpression
        internal bool HasColumnPrimaryKeyExpression()
        {
            // Unlike the other Has* checks, this one is internal, so it can be called from
            // elsewhere in the assembly.
            return ColumnPrimaryKeyExpressionValue != null;
        }


        // HasColumnSynchronizeDeleteKeySubsetExpression
        private bool HasColumnSynchronizeDeleteKeySubsetExpression()
        {
            return ColumnSynchronizeDeleteKeySubsetExpressionValue != null;
        }


        // FlagCoalesceDestinationOnSynchronizeUpdateColumns
        private void FlagCoalesceDestinationOnSynchronizeUpdateColumns()
        {
            // For each path, every SizedColumns mapping accepted by closure.MatchesKey gets
            // CoalesceDestinationOnSynchronizeUpdate. A path that matches nothing is passed over
            // without an error.
            foreach (var memberPath in LambdaExpressionExtensions.GetMemberPaths(LambdaCoalesceDestinationOnSynchronizeUpdateExpression))
            {
                var closure = new KeyPredicateA();
                closure.Key = memberPath;

                foreach (var columnMapping in Context.SizedColumns.Where(closure.MatchesKey))
                {
                    columnMapping.CoalesceDestinationOnSynchronizeUpdate = true;
                }
            }
        }


        // FlagCoalesceDestinationOnUpdateColumns
        private void FlagCoalesceDestinationOnUpdateColumns()
        {
            // Same pattern as FlagCoalesceDestinationOnSynchronizeUpdateColumns, applied to the paths in LambdaCoalesceDestinationOnUpdateExpression.
            foreach (var memberPath in LambdaExpressionExtensions.GetMemberPaths(LambdaCoalesceDestinationOnUpdateExpression))
            {
                var closure = new KeyPredicateB();
                closure.Key = memberPath;

                foreach (var columnMapping in Context.SizedColumns.Where(closure.MatchesKey))
                {
                    // Only mappings already in SizedColumns can receive the flag; a mapping added
                    // to that list afterwards stays unflagged.
                    columnMapping.CoalesceDestinationOnUpdate = true;
                }
            }
        }


        // FlagCoalesceOnSynchronizeUpdateColumns
        private void FlagCoalesceOnSynchronizeUpdateColumns()
        {
            // Same pattern as FlagCoalesceDestinationOnSynchronizeUpdateColumns, applied to the paths in LambdaCoalesceOnSynchronizeUpdateExpression.
            foreach (var memberPath in LambdaExpressionExtensions.GetMemberPaths(LambdaCoalesceOnSynchronizeUpdateExpression))
            {
                var closure = new KeyPredicateC();
                closure.Key = memberPath;

                foreach (var columnMapping in Context.SizedColumns.Where(closure.MatchesKey))
                {
                    // The flag is only ever set to true here, so nothing in this method clears a
                    // flag left by an earlier call.
                    columnMapping.CoalesceOnSynchronizeUpdate = true;
                }
            }
        }


        // FlagCoalesceOnUpdateColumns
        private void FlagCoalesceOnUpdateColumns()
        {
            // Same pattern as FlagCoalesceDestinationOnSynchronizeUpdateColumns, applied to the paths in LambdaCoalesceOnUpdateExpression.
            foreach (var memberPath in LambdaExpressionExtensions.GetMemberPaths(LambdaCoalesceOnUpdateExpression))
            {
                var closure = new KeyPredicateD();
                closure.Key = memberPath;

                foreach (var columnMapping in Context.SizedColumns.Where(closure.MatchesKey))
                {
                    // A mapping matched by two different paths is simply set twice, with the same
                    // result as once.
                    columnMapping.CoalesceOnUpdate = true;
                }
            }
        }


        // RemoveMatchingColumns
        private void RemoveMatchingColumns()
        {
            // Each SizedColumns mapping that matches a path of IgnoreColumnOutputExpressionValue
            // is passed to DefaultColumns.Remove. SizedColumns itself is not modified by this
            // method, so the mapping keeps its other flags there.
            foreach (var memberPath in LambdaExpressionExtensions.GetMemberPaths(IgnoreColumnOutputExpressionValue))
            {
                var closure = new KeyPredicateE();
                closure.Key = memberPath;

                foreach (var columnMapping in Context.SizedColumns.Where(closure.MatchesKey))
                {
                    Context.DefaultColumns.Remove(columnMapping);
                }
            }
        }


        // FlagIgnoreOnInsertColumns
        private void FlagIgnoreOnInsertColumns()
        {
            // Sets IgnoreOnInsert on every mapping matching a path in IgnoreOnInsertExpressionValue. A path
            // that matches nothing is ignored rather than reported.
            foreach (var memberPath in LambdaExpressionExtensions.GetMemberPaths(IgnoreOnInsertExpressionValue))
            {
                var closure = new KeyPredicateF();
                closure.Key = memberPath;

                foreach (var columnMapping in Context.SizedColumns.Where(closure.MatchesKey))
                {
                    columnMapping.IgnoreOnInsert = true;
                }
            }
        }


        // FlagMergeInsertColumns
        private void FlagMergeInsertColumns()
        {
            var state = new ExcludedRowFilterD();
            // Each listed path is first validated and its mappings collected into state.ExcludedRows. The
            // flag is applied only after the whole list has passed, so a bad path aborts before
            // any mapping is changed.
            var columnNameList = LambdaExpressionExtensions.GetMemberPaths(LambdaOnMergeInsertInputExpression);
            // ExcludedRows is created before the loop, so the filter used at the end sees the
            // mappings collected from every path.
            state.ExcludedRows = new List<ColumnMappingState>();

            foreach (var columnName in columnNameList)
            {
                var itemState = new KeyFilterA();
                itemState.Key = columnName;

                // ToList materialises the matches so that Count can be tested and the same list
                // reused for collecting, without enumerating SizedColumns a second time.
                var columnMappings = Context.SizedColumns.Where(itemState.MatchesKey).ToList();
                // The path must also have an entry in GetExcludedEntities accepted by
                // MatchesKeyAgain, so a path can have mappings and still be rejected as invalid.
                var validColumn = GetExcludedEntities().FirstOrDefault(itemState.MatchesKeyAgain);

                // The not-found check runs first, so a path with no mapping is reported as not
                // found even if it would also fail the validity check.
                if (columnMappings.Count == 0)
                {
                    throw new System.Exception($"Oops! a column `{itemState.Key}` has been specified but was not found for the option 'OnMergeInsertInputExpression'.");
                }

                if (validColumn == null)
                {
                    throw new System.Exception($"Oops! a column `{itemState.Key}` has been specified but was invalid  for the option 'OnMergeInsertInputExpression'.");
                }

                // A path listed twice adds its mappings to ExcludedRows twice.
                foreach (var columnMapping in columnMappings)
                {
                    state.ExcludedRows.Add(columnMapping);
                }
            }

            // IgnoreOnMergeInsert goes to each SizedColumns mapping that state.IsNotExcluded
            // accepts, once ExcludedRows holds the mappings of every listed path.
            foreach (var columnMapping in Context.SizedColumns.Where(state.IsNotExcluded))
            {
                columnMapping.IgnoreOnMergeInsert = true;
            }
        }


        // FlagSyncUpdateColumns
        private void FlagSyncUpdateColumns()
        {
            // This follows the same validate-then-flag sequence as FlagMergeInsertColumns for
            // LambdaOnSynchronizeUpdateInputExpression and ends in IgnoreOnSynchronizeUpdate.
            // Here, validity is checked against GetIncludedEntities instead of
            // GetExcludedEntities.
            var filter = new ExcludedRowFilter();
            var columnNameList = LambdaExpressionExtensions.GetMemberPaths(LambdaOnSynchronizeUpdateInputExpression);
            filter.ExcludedRows = new List<ColumnMappingState>();

            foreach (var columnName in columnNameList)
            {
                var keyFilter = new KeyFilterA();
                keyFilter.Key = columnName;

                var columnMappings = Context.SizedColumns.Where(keyFilter.MatchesKey).ToList();
                var validColumn = GetIncludedEntities().FirstOrDefault(keyFilter.MatchesKeyAgain);

                if (columnMappings.Count == 0)
                {
                    // Either exception leaves ExcludedRows partly filled, but the flag loop has
                    // not run yet, so this call changes no IgnoreOnSynchronizeUpdate value.
                    throw new System.Exception($"Oops! a column `{keyFilter.Key}` has been specified but was not found for the option 'OnSynchronizeUpdateInputExpression'.");
                }

                if (validColumn == null)
                {
                    throw new System.Exception($"Oops! a column `{keyFilter.Key}` has been specified but was invalid  for the option 'OnSynchronizeUpdateInputExpression'.");
                }

                foreach (var columnMapping in columnMappings)
                {
                    filter.ExcludedRows.Add(columnMapping);
                }
            }

            foreach (var columnMapping in Context.SizedColumns.Where(filter.IsNotExcluded))
            {
                columnMapping.IgnoreOnSynchronizeUpdate = true;
            }
        }


        // FlagSyncInsertColumns
        private void FlagSyncInsertColumns()
        {
            // This is the same sequence for LambdaOnSynchronizeInsertInputExpression. It validates
            // against GetExcludedEntities as the merge-insert version does and ends in
            // IgnoreOnSynchronizeInsert.
            var filter = new ExcludedRowFilterB();
            var columnNameList = LambdaExpressionExtensions.GetMemberPaths(LambdaOnSynchronizeInsertInputExpression);
            filter.ExcludedRows = new List<ColumnMappingState>();

            foreach (var columnName in columnNameList)
            {
                var keyFilter = new KeyFilterB();
                keyFilter.Key = columnName;

                var columnMappings = Context.SizedColumns.Where(keyFilter.MatchesKey).ToList();
                // GetExcludedEntities is called again for every path; its result is not kept
                // between iterations.
                var validColumn = GetExcludedEntities().FirstOrDefault(keyFilter.MatchesKeyAgain);

                if (columnMappings.Count == 0)
                {
                    throw new System.Exception($"Oops! a column `{keyFilter.Key}` has been specified but was not found for the option 'OnSynchronizeInsertInputExpression'.");
                }

                if (validColumn == null)
                {
                    throw new System.Exception($"Oops! a column `{keyFilter.Key}` has been specified but was invalid  for the option 'OnSynchronizeInsertInputExpression'.");
                }

                foreach (var columnMapping in columnMappings)
                {
                    filter.ExcludedRows.Add(columnMapping);
                }
            }

            // With an empty path list, neither exception can occur, and this loop still runs with
            // an empty ExcludedRows.
            foreach (var columnMapping in Context.SizedColumns.Where(filter.IsNotExcluded))
            {
                columnMapping.IgnoreOnSynchronizeInsert = true;
            }
        }


        // FlagMergeUpdateColumns
        private void FlagMergeUpdateColumns()
        {
            // This is the same sequence for LambdaOnMergeUpdateInputExpression. It validates
            // against GetIncludedEntities like the synchronize-update version and ends in
            // IgnoreOnMergeUpdate.
            var filter = new ExcludedRowFilterC();
            var columnNameList = LambdaExpressionExtensions.GetMemberPaths(LambdaOnMergeUpdateInputExpression);
            filter.ExcludedRows = new List<ColumnMappingState>();

            foreach (var columnName in columnNameList)
            {
                var keyFilter = new KeyFilterC();
                keyFilter.Key = columnName;

                var columnMappings = Context.SizedColumns.Where(keyFilter.MatchesKey).ToList();
                var validColumn = GetIncludedEntities().FirstOrDefault(keyFilter.MatchesKeyAgain);

                if (columnMappings.Count == 0)
                {
                    throw new System.Exception($"Oops! a column `{keyFilter.Key}` has been specified but was not found for the option 'OnMergeUpdateInputExpression'.");
                }

                if (validColumn == null)
                {
                    throw new System.Exception($"Oops! a column `{keyFilter.Key}` has been specified but was invalid  for the option 'OnMergeUpdateInputExpression'.");
                }

                foreach (var columnMapping in columnMappings)
                {
                    filter.ExcludedRows.Add(columnMapping);
                }
            }

            foreach (var columnMapping in Context.SizedColumns.Where(filter.IsNotExcluded))
            {
                // As in the other Flag* methods, the flag is only set and never cleared, so a
                // mapping flagged by an earlier call keeps it.
                columnMapping.IgnoreOnMergeUpdate = true;
            }
        }
        #endregion
    }
}
