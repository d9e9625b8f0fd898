/*
 * Stores a bulk operation's column-selection options as lambda expressions and turns them into
 * changes on the column descriptors held in Context. Four of the options are also exposed through
 * typed public properties. Each resolution pass reads the member paths of one expression through
 * ExpressionExtensions2.ToMemberPaths and matches them against Context.InputColumns. The
 * staging-formula pass creates descriptors and appends them to InputColumns and
 * ColumnInputListSort. The other passes only read InputColumns, so they must run after it is
 * filled: some set boolean flags on matching descriptors, one prunes SelectedColumnList, and four
 * flag every column the expression does not name.
 */
namespace GarbeNia
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Linq.Expressions;
    using System.Reflection;
    using GarbeNia.Internal;
    using GarbeNia.Internal.InformationSchema;

    public partial class BulkOperation : IDisposable
    {
        /// <summary>
        /// Passed together with Context.IsDestinationCaseSensitive to every FindColumn and
        /// TryFindColumn call in this part, so SQL column lookups for expression paths follow the
        /// same case rules.
        /// </summary>
        internal bool FallbackToCaseInsensitive;
        /// <summary>
        /// Each LambdaExpression field below holds one user-supplied member selector; null means
        /// the option is not set, which is what the matching Has predicate tests.
        /// </summary>
        internal LambdaExpression ColumnInputExpressionValue;
        internal LambdaExpression ColumnInputOutputExpressionValue;
        internal LambdaExpression ColumnOutputExpressionValue;
        internal LambdaExpression ColumnPrimaryKeyExpressionValue;
        internal LambdaExpression ColumnSynchronizeDeleteKeySubsetExpressionValue;
        internal LambdaExpression IgnoreColumnOutputExpressionValue;
        internal LambdaExpression IgnoreOnMergeInsertExpressionValue;
        internal LambdaExpression IgnoreOnMergeUpdateExpressionValue;
        internal LambdaExpression IgnoreOnSynchronizeInsertExpressionValue;
        internal LambdaExpression IgnoreOnSynchronizeUpdateExpressionValue;
        internal LambdaExpression IgnoreOnInsertExpressionValue;
        internal LambdaExpression IgnoreOnUpdateExpressionValue;
        internal LambdaExpression MergeMatchedAndConditionExpressionValue;
        internal LambdaExpression MergeMatchedAndOneNotConditionExpressionValue;
        internal LambdaExpression UpdateMatchedAndConditionExpressionValue;
        internal LambdaExpression UpdateMatchedAndOneNotConditionExpressionValue;
        internal LambdaExpression DeleteMatchedAndConditionExpressionValue;
        internal LambdaExpression DeleteMatchedAndOneNotConditionExpressionValue;
        internal LambdaExpression SynchronizeMatchedAndConditionExpressionValue;
        internal LambdaExpression SynchronizeMatchedAndOneNotConditionExpressionValue;
        internal LambdaExpression IgnoreOnMergeMatchedAndConditionExpressionValue;
        internal LambdaExpression IgnoreOnMergeMatchedAndOneNotConditionExpressionValue;
        internal LambdaExpression IgnoreOnDeleteMatchedAndConditionExpressionValue;
        internal LambdaExpression IgnoreOnDeleteMatchedAndOneNotConditionExpressionValue;
        internal LambdaExpression IgnoreOnUpdateMatchedAndConditionExpressionValue;
        internal LambdaExpression IgnoreOnUpdateMatchedAndOneNotConditionExpressionValue;
        internal LambdaExpression IgnoreOnSynchronizeMatchedAndConditionExpressionValue;
        internal LambdaExpression IgnoreOnSynchronizeMatchedAndOneNotConditionExpressionValue;
        internal LambdaExpression CoalesceOnMergeUpdateExpressionValue;
        internal LambdaExpression CoalesceDestinationOnMergeUpdateExpressionValue;
        internal LambdaExpression CoalesceOnSynchronizeUpdateExpressionValue;
        internal LambdaExpression CoalesceDestinationOnSynchronizeUpdateExpressionValue;
        internal LambdaExpression CoalesceOnUpdateExpressionValue;
        internal LambdaExpression CoalesceDestinationOnUpdateExpressionValue;
        internal LambdaExpression OnMergeUpdateInputExpressionValue;
        internal LambdaExpression OnMergeInsertInputExpressionValue;
        internal LambdaExpression OnSynchronizeUpdateInputExpressionValue;
        internal LambdaExpression OnSynchronizeInsertInputExpressionValue;
        internal LambdaExpression ColumnStagingTableFormulaExpressionValue;
        /// <summary>
        /// Read only in the catch of ResolveStagingTableFormulaColumns, where it allows a failed
        /// class-typed property to be expanded into its sub-properties.
        /// </summary>
        internal bool IgnoreErrors;
        /// <summary>
        /// Also read only in that catch: the failure of a path is rethrown when this is false, and
        /// dropped when it is true.
        /// </summary>
        internal bool ThrowOnError;
        /// <summary>
        /// Shared mapping state: InputColumns, ColumnInputListSort, SelectedColumnList, DataSource
        /// and the destination case flag all come from here, so every pass in this part reads or
        /// writes the same lists.
        /// </summary>
        internal MappingContext Context;
        /// <summary>
        /// Gets or sets the update input expression.
        /// </summary>
        /// <value>
        /// The update input expression.
        /// </value>
        public Expression<Func<object,object>> OnMergeUpdateInputExpression { get { return OnMergeUpdateInputExpressionValue as Expression<Func<object,object>>; } set { OnMergeUpdateInputExpressionValue = value; } }

        /// <summary>
        /// Gets or sets the inset input expression.
        /// </summary>
        /// <value>
        /// The inset input expression.
        /// </value>
        public Expression<Func<object,object>> OnMergeInsertInputExpression { get { return OnMergeInsertInputExpressionValue as Expression<Func<object,object>>; } set { OnMergeInsertInputExpressionValue = value; } }
        /// <summary>
        /// Gets or sets the update input expression.
        /// </summary>
        /// <value>
        /// The update input expression.
        /// </value>
        public Expression<Func<object,object>> OnSynchronizeUpdateInputExpression { get { return OnSynchronizeUpdateInputExpressionValue as Expression<Func<object,object>>; } set { OnSynchronizeUpdateInputExpressionValue = value; } }

        /// <summary>
        /// Gets or sets the inset input expression.
        /// </summary>
        /// <value>
        /// The inset input expression.
        /// </value>
        public Expression<Func<object,object>> OnSynchronizeInsertInputExpression { get { return OnSynchronizeInsertInputExpressionValue as Expression<Func<object,object>>; } set { OnSynchronizeInsertInputExpressionValue = value; } }
        /// <summary>
        /// Resolves each member path of ColumnStagingTableFormulaExpressionValue to a SQL column and appends the
        /// descriptors to ColumnInputListSort in expression order. Any failure is wrapped in one
        /// generic exception whose inner exception holds the cause.
        /// </summary>
        void ResolveStagingTableFormulaColumns()
        {
            // Declared once and reassigned on each loop iteration before it is read, so no value
            // carries over between paths.
            Column sqlColumn = null;
            // Becomes true only when the whole loop finishes; any earlier exception leaves it
            // false and triggers the wrapping throw at the end.
            bool isOk = false;
            Exception exception = null;

            try
            {
                // Each item is a member path whose Members array and ToString text are used below:
                // the text is the mapping key, and the last member is the property that gets
                // mapped.
                foreach (var column in ExpressionExtensions2.ToMemberPaths(ColumnStagingTableFormulaExpressionValue))
                {
                    // A property already described in InputColumns is not resolved again; each of
                    // its existing descriptors is appended to ColumnInputListSort, so the sort
                    // list keeps the expression's order even for columns mapped earlier.
                    if (Context.InputColumns.Any(c => c.PropertyInfo == column))
                    {
                        foreach (var existingColumn in Context.InputColumns.Where(c => c.PropertyInfo == column))
                        {
                            Context.ColumnInputListSort.Add(existingColumn);
                        }
                        continue;
                    }

                    // The path text serves both as the key into ColumnNameMappings and as the
                    // last-resort SQL column name.
                    string mappingPath = column.ToString();
                    MemberInfo propMemberInfo = column.Members.Last();
                    string sqlColumnInput = null;

                    // Check if any column mapping
                    if (ColumnNameMappings != null && ColumnNameMappings.ContainsKey(mappingPath))
                    {
                        sqlColumnInput = ColumnNameMappings[mappingPath];
                    }
                    else if (!TryGetAttributeName(propMemberInfo, out sqlColumnInput) || !TryFindColumn(sqlColumnInput, Context.IsDestinationCaseSensitive, FallbackToCaseInsensitive, false))
                    {
                        // Name precedence is explicit mapping, then attribute name, then path
                        // text. The attribute name is kept only if TryFindColumn finds it, so an
                        // attribute naming a missing column falls back to the path text instead.
                        sqlColumnInput = mappingPath;
                    }

                    try
                    {
                        // Any exception from this lookup or from building the descriptor goes to
                        // the catch below rather than straight to the outer handler.
                        sqlColumn = FindColumn(sqlColumnInput, Context.IsDestinationCaseSensitive, FallbackToCaseInsensitive, false);

                        // Direction None marks the descriptor as neither input nor output; it is
                        // created here only to take part in the staging formula.
                        var columnMapping = new ColumnMapping2()
                        {
                            PropertyInfo = Context.DataSource.GetMemberExpression(column),
                            Column = sqlColumn,
                            Direction = ColumnMappingDirectionType.None,
                        };
                        columnMapping.Name = columnMapping.Column.Name;
                        columnMapping.EscapedName = columnMapping.Column.EscapedName;
                        // The staging name reuses the escaped destination name, so the staging
                        // table column carries the same identifier as the destination column.
                        columnMapping.StagingName = columnMapping.EscapedName;
                        columnMapping.TypeDeclaration = columnMapping.Column.TypeDeclaration;

                        // Deduplicates by SQL column name. If another descriptor already targets
                        // the same column, the new one is added to neither list, so it is also
                        // missing from ColumnInputListSort. Descriptors with a null Column never
                        // block an add.
                        if (!Context.InputColumns.Any(c => c.Column != null && c.Column.Name == sqlColumn.Name))
                        {
                            Context.InputColumns.Add(columnMapping);
                            Context.ColumnInputListSort.Add(columnMapping);
                        }
                    }
                    catch
                    {
                        // Expansion happens only when IgnoreErrors is set and the path ends in a
                        // property whose type passes IsClassCore and is not string, for example a
                        // nested object holding several scalar properties.
                        if (IgnoreErrors && column.Members != null && column.Members.Length > 0 && column.Members.Last() is PropertyInfo && ((PropertyInfo)column.Members.Last()).PropertyType.IsClassCore() && ((PropertyInfo)column.Members.Last()).PropertyType != typeof(string))
                        {
                            // Every public property of the nested type is tried as its own column;
                            // those with the not-mapped attribute are skipped.
                            foreach (var subProperty in ((PropertyInfo)column.Members.Last()).PropertyType.GetProperties())
                            {
                                if (HasNotMappedAttribute(subProperty)) continue;

                                var subProperty2 = "";


                                // The key is the parent path text plus a dot plus the sub-property
                                // name; for example, path text P and a property City give the key
                                // P.City.
                                string subMappingKey = column.ToString() + "." + subProperty.Name;
                                if (ColumnNameMappings != null && ColumnNameMappings.ContainsKey(subMappingKey))
                                {
                                    subProperty2 = ColumnNameMappings[subMappingKey];
                                }
                                else if (!TryGetAttributeName(subProperty, out subProperty2) || !TryFindColumn(subProperty2, Context.IsDestinationCaseSensitive, FallbackToCaseInsensitive, false))
                                {
                                    // Same precedence as the top level, except that the path-text
                                    // fallback must also exist in the destination; otherwise the
                                    // sub-property is skipped with no error.
                                    subProperty2 = column.ToString() + "." + subProperty.Name;
                                    if (!TryFindColumn(subProperty2, Context.IsDestinationCaseSensitive, FallbackToCaseInsensitive, false))
                                        continue;
                                }

                                var sqlColumn2 = new ColumnMapping2()
                                {
                                    PropertyInfo = Context.DataSource.GetMemberExpression(subMappingKey),
                                    Column = FindColumn(subProperty2, Context.IsDestinationCaseSensitive, FallbackToCaseInsensitive, false),
                                    Direction = ColumnMappingDirectionType.None,
                                };
                                sqlColumn2.Name = sqlColumn2.Column.Name;
                                sqlColumn2.EscapedName = sqlColumn2.Column.EscapedName;
                                sqlColumn2.StagingName = sqlColumn2.EscapedName;
                                sqlColumn2.TypeDeclaration = sqlColumn2.Column.TypeDeclaration;

                                // Stricter than the top-level check: a descriptor counts as a
                                // duplicate only if it targets the same SQL column and also ends
                                // in the same final member.
                                if (!Context.InputColumns.Any(c => c.Column != null && c.Column.Name == sqlColumn2.Column.Name
                                    && c.PropertyInfo != null && c.PropertyInfo.Members.ElementAt(c.PropertyInfo.Members.Length - 1) == sqlColumn2.PropertyInfo.Members.ElementAt(sqlColumn2.PropertyInfo.Members.Length - 1)))
                                {
                                    Context.InputColumns.Add(sqlColumn2);
                                    Context.ColumnInputListSort.Add(sqlColumn2);
                                }
                            }
                            // After an expansion the path counts as handled even if no
                            // sub-property matched, so the original failure is never rethrown.
                            continue;
                        }

                        // Rethrowing sends the exception to the outer catch, which records it so
                        // that the method ends in the wrapping exception.
                        if (!ThrowOnError)
                        {
                            throw;
                        }
                    }
                }

                isOk = true;
            }
            catch (Exception ex)
            {
                // Captured rather than thrown here, so every failure is reported through the
                // single wrapping exception below.
                exception = ex;
            }

            // Reached on success too; it throws only when the loop did not complete.
            if (!isOk)
                throw new Exception("An error occured while resolving ColumnInput expression or name. See the inner exception for details.", exception);
        }
        /// <summary>
        /// Each predicate below only reports whether its expression field was set; none checks
        /// whether the expression selects any members. The primary-key predicate is the only one
        /// visible outside this class.
        /// </summary>
        bool HasColumnStagingTableFormulaExpression() => ColumnStagingTableFormulaExpressionValue != null;
        bool HasCoalesceDestinationOnSynchronizeUpdateExpression() => CoalesceDestinationOnSynchronizeUpdateExpressionValue != null;
        bool HasCoalesceDestinationOnUpdateExpression() => CoalesceDestinationOnUpdateExpressionValue != null;
        bool HasCoalesceOnSynchronizeUpdateExpression() => CoalesceOnSynchronizeUpdateExpressionValue != null;
        bool HasCoalesceOnUpdateExpression() => CoalesceOnUpdateExpressionValue != null;
        bool HasIgnoreOnInsertExpression() => IgnoreOnInsertExpressionValue != null;
        bool HasCoalesceOnMergeUpdateExpression() => CoalesceOnMergeUpdateExpressionValue != null;
        bool HasCoalesceDestinationOnMergeUpdateExpression() => CoalesceDestinationOnMergeUpdateExpressionValue != null;
        bool HasIgnoreOnDeleteMatchedAndConditionExpression() => IgnoreOnDeleteMatchedAndConditionExpressionValue != null;
        bool HasIgnoreOnDeleteMatchedAndOneNotConditionExpression() => IgnoreOnDeleteMatchedAndOneNotConditionExpressionValue != null;
        bool HasOnMergeInsertInputExpression() => OnMergeInsertInputExpressionValue != null;
        bool HasOnSynchronizeUpdateInputExpression() => OnSynchronizeUpdateInputExpressionValue != null;
        bool HasOnSynchronizeInsertInputExpression() => OnSynchronizeInsertInputExpressionValue != null;
        bool HasOnMergeUpdateInputExpression() => OnMergeUpdateInputExpressionValue != null;
        bool HasIgnoreOnUpdateMatchedAndConditionExpression() => IgnoreOnUpdateMatchedAndConditionExpressionValue != null;
        bool HasIgnoreOnUpdateMatchedAndOneNotConditionExpression() => IgnoreOnUpdateMatchedAndOneNotConditionExpressionValue != null;
        bool HasIgnoreOnUpdateExpression() => IgnoreOnUpdateExpressionValue != null;
        bool HasIgnoreOnSynchronizeInsertExpression() => IgnoreOnSynchronizeInsertExpressionValue != null;
        bool HasIgnoreOnSynchronizeUpdateExpression() => IgnoreOnSynchronizeUpdateExpressionValue != null;
        bool HasColumnInputOutputExpression() => ColumnInputOutputExpressionValue != null;
        bool HasIgnoreOnMergeMatchedAndConditionExpression() => IgnoreOnMergeMatchedAndConditionExpressionValue != null;
        bool HasIgnoreOnMergeMatchedAndOneNotConditionExpression() => IgnoreOnMergeMatchedAndOneNotConditionExpressionValue != null;
        bool HasIgnoreOnSynchronizeMatchedAndConditionExpression() => IgnoreOnSynchronizeMatchedAndConditionExpressionValue != null;
        bool HasDeleteMatchedAndConditionExpression() => DeleteMatchedAndConditionExpressionValue != null;
        bool HasUpdateMatchedAndConditionExpression() => UpdateMatchedAndConditionExpressionValue != null;
        bool HasDeleteMatchedAndOneNotConditionExpression() => DeleteMatchedAndOneNotConditionExpressionValue != null;
        bool HasUpdateMatchedAndOneNotConditionExpression() => UpdateMatchedAndOneNotConditionExpressionValue != null;
        bool HasSynchronizeMatchedAndConditionExpression() => SynchronizeMatchedAndConditionExpressionValue != null;
        bool HasIgnoreOnSynchronizeMatchedAndOneNotConditionExpression() => IgnoreOnSynchronizeMatchedAndOneNotConditionExpressionValue != null;
        bool HasSynchronizeMatchedAndOneNotConditionExpression() => SynchronizeMatchedAndOneNotConditionExpressionValue != null;
        bool HasMergeMatchedAndOneNotConditionExpression() => MergeMatchedAndOneNotConditionExpressionValue != null;
        bool HasMergeMatchedAndConditionExpression() => MergeMatchedAndConditionExpressionValue != null;
        bool HasIgnoreOnMergeInsertExpression() => IgnoreOnMergeInsertExpressionValue != null;
        bool HasIgnoreOnMergeUpdateExpression() => IgnoreOnMergeUpdateExpressionValue != null;
        bool HasColumnInputExpression() => ColumnInputExpressionValue != null;
        bool HasColumnOutputExpression() => ColumnOutputExpressionValue != null;
        internal bool HasColumnPrimaryKeyExpression() => ColumnPrimaryKeyExpressionValue != null;
        bool HasColumnSynchronizeDeleteKeySubsetExpression() => ColumnSynchronizeDeleteKeySubsetExpressionValue != null;
        /// <summary>
        /// Flags the input columns whose property path text equals a path in
        /// CoalesceDestinationOnSynchronizeUpdateExpressionValue. Paths with no descriptor are ignored silently. This must run after
        /// InputColumns is filled.
        /// </summary>
        void FlagCoalesceDestinationOnSynchronizeUpdateColumns()
        {
            // Matching is by path text, so any descriptor whose PropertyInfo prints the same text
            // is flagged, even if it is a different object, and several descriptors can match one
            // path.
            foreach (var columnName in ExpressionExtensions2.ToMemberPaths(CoalesceDestinationOnSynchronizeUpdateExpressionValue))
            {
                //Try to get column
                foreach (var column in Context.InputColumns.Where(x => x.PropertyInfo != null && x.PropertyInfo.ToString() == columnName.ToString()))
                {
                    //Set property flag
                    column.CoalesceDestinationOnSynchronizeUpdateByExpression = true;
                }
            }
        }
        /// <summary>
        /// Same pattern, for CoalesceDestinationOnUpdateExpressionValue. Unknown paths are ignored and flags
        /// are only ever set, never cleared.
        /// </summary>
        void FlagCoalesceDestinationOnUpdateColumns()
        {
            // Same text match as the other flag passes; a descriptor with a null PropertyInfo is
            // never flagged.
            foreach (var columnName in ExpressionExtensions2.ToMemberPaths(CoalesceDestinationOnUpdateExpressionValue))
            {
                //Try to get column
                foreach (var column in Context.InputColumns.Where(x => x.PropertyInfo != null && x.PropertyInfo.ToString() == columnName.ToString()))
                {
                    //Set property flag
                    column.CoalesceDestinationOnUpdateByExpression = true;
                }
            }
        }
        /// <summary>
        /// Same pattern, flagging the columns named by CoalesceOnSynchronizeUpdateExpressionValue.
        /// </summary>
        void FlagCoalesceOnSynchronizeUpdateColumns()
        {
            // Running this pass more than once has the same effect as running it once, because it
            // only sets the flag to true.
            foreach (var columnName in ExpressionExtensions2.ToMemberPaths(CoalesceOnSynchronizeUpdateExpressionValue))
            {
                //Try to get column
                foreach (var column in Context.InputColumns.Where(x => x.PropertyInfo != null && x.PropertyInfo.ToString() == columnName.ToString()))
                {
                    //Set property flag
                    column.CoalesceOnSynchronizeUpdateByExpression = true;
                }
            }
        }
        /// <summary>
        /// Same pattern, flagging the columns named by CoalesceOnUpdateExpressionValue.
        /// </summary>
        void FlagCoalesceOnUpdateColumns()
        {
            // Every InputColumns descriptor whose path text equals a selected path gets the flag,
            // including ones added by the staging-formula pass.
            foreach (var columnName in ExpressionExtensions2.ToMemberPaths(CoalesceOnUpdateExpressionValue))
            {
                //Try to get column
                foreach (var column in Context.InputColumns.Where(x => x.PropertyInfo != null && x.PropertyInfo.ToString() == columnName.ToString()))
                {
                    //Set property flag
                    column.CoalesceOnUpdateByExpression = true;
                }
            }
        }
        /// <summary>
        /// Drops the descriptors named by IgnoreColumnOutputExpressionValue from SelectedColumnList only.
        /// InputColumns keeps them, so the flags set by the other passes still apply.
        /// </summary>
        void RemoveExcludedColumns()
        {
            // Matching uses the same path-text rule as the flag passes.
            foreach (var columnName in ExpressionExtensions2.ToMemberPaths(IgnoreColumnOutputExpressionValue))
            {
                //Try to get column
                foreach (var column in Context.InputColumns.Where(x => x.PropertyInfo != null && x.PropertyInfo.ToString() == columnName.ToString()))
                {
                    // Only SelectedColumnList changes, so a removed descriptor keeps any flags set
                    // on it and stays in InputColumns for later passes.
                    Context.SelectedColumnList.Remove(column);
                }
            }
        }
        /// <summary>
        /// Same pattern, flagging the columns named by IgnoreOnInsertExpressionValue.
        /// </summary>
        void FlagIgnoreOnInsertColumns()
        {
            // Paths that match no descriptor are skipped silently, unlike the whitelist passes,
            // which throw.
            foreach (var columnName in ExpressionExtensions2.ToMemberPaths(IgnoreOnInsertExpressionValue))
            {
                //Try to get column
                foreach (var column in Context.InputColumns.Where(x => x.PropertyInfo != null && x.PropertyInfo.ToString() == columnName.ToString()))
                {
                    //Set property flag
                    column.IgnoreOnInsertByExpression = true;
                }
            }
        }
        /// <summary>
        /// Treats OnMergeInsertInputExpressionValue as a whitelist. Every input column it does not name gets
        /// IgnoreOnMergeInsertInput. Example: with inputs A, B and C and an expression selecting B,
        /// both A and C are flagged. If the expression names no paths, every column is flagged.
        /// </summary>
        void ResolveMergeInsertColumns()
        {
            // Collects every descriptor named by the expression; after the loop, everything
            // outside this list is flagged.
            var columns = new List<ColumnMapping2>();

            foreach (var columnName in ExpressionExtensions2.ToMemberPaths(OnMergeInsertInputExpressionValue))
            {
                // Every descriptor in InputColumns needs a non-null PropertyInfo here, because
                // this filter calls ToString on it without a check.
                var listGivenColumns = Context.InputColumns.Where(c => c.PropertyInfo.ToString() == columnName.ToString()).ToList();
                // The validity check compares only the final member of each path, so a path passes
                // if any insertable column ends in the same member, even when its full path
                // differs.
                var givenColumn = GetInsertableColumns().FirstOrDefault(c => c.PropertyInfo.Members.ElementAt(c.PropertyInfo.Members.Length - 1) == columnName.Members.ElementAt(columnName.Members.Length - 1));

                // Checked first: a path with no descriptor at all gives the not-found error before
                // the validity check runs, so a single path can fail in two distinct ways.
                if (listGivenColumns.Count == 0)
                {
                    throw new Exception("Oops! a column `" + columnName.ToString() + "` has been specified but was not found for the option 'OnMergeInsertInputExpression'.");
                }
                if (givenColumn == null)
                {
                    throw new Exception("Oops! a column `" + columnName.ToString() + "` has been specified but was invalid  for the option 'OnMergeInsertInputExpression'.");
                }
                // One path can name several descriptors; all of them are kept off the ignore list.
                foreach (var column in listGivenColumns)
                {
                    columns.Add(column);
                }
            }
            // The flag is only ever set to true, never cleared, so a column that was already
            // ignored stays ignored even if the expression names it.
            var temp = Context.InputColumns;
            foreach (var column in temp.Where(c => !columns.Contains(c)))
            {
                column.IgnoreOnMergeInsert = true;
            }
        }
        /// <summary>
        /// Whitelist for synchronize updates, with the same steps as ResolveMergeInsertColumns
        /// except that names are validated against GetUpdatableColumns and excluded columns get
        /// IgnoreOnSynchronizeUpdate. Example: with inputs A, B and C and an expression selecting A
        /// and C, only B is flagged.
        /// </summary>
        void ResolveSynchronizeUpdateColumns()
        {
            var columns = new List<ColumnMapping2>();

            foreach (var columnName in ExpressionExtensions2.ToMemberPaths(OnSynchronizeUpdateInputExpressionValue))
            {
                // As in the merge-insert pass, this filter calls ToString on PropertyInfo without
                // a null check.
                var listGivenColumns = Context.InputColumns.Where(c => c.PropertyInfo.ToString() == columnName.ToString()).ToList();
                // Validates against updatable columns, so a path naming a column that exists but
                // cannot be updated gives the invalid error.
                var givenColumn = GetUpdatableColumns().FirstOrDefault(c => c.PropertyInfo.Members.ElementAt(c.PropertyInfo.Members.Length - 1) == columnName.Members.ElementAt(columnName.Members.Length - 1));

                if (listGivenColumns.Count == 0)
                {
                    throw new Exception("Oops! a column `" + columnName.ToString() + "` has been specified but was not found for the option 'OnSynchronizeUpdateInputExpression'.");
                }
                if (givenColumn == null)
                {
                    throw new Exception("Oops! a column `" + columnName.ToString() + "` has been specified but was invalid  for the option 'OnSynchronizeUpdateInputExpression'.");
                }
                foreach (var column in listGivenColumns)
                {
                    columns.Add(column);
                }
            }
            var temp = Context.InputColumns;
            // Membership is decided by List.Contains on the descriptors collected above; an
            // expression with no paths leaves the list empty and flags every column.
            foreach (var column in temp.Where(c => !columns.Contains(c)))
            {
                column.IgnoreOnSynchronizeUpdate = true;
            }
        }
        /// <summary>
        /// Whitelist for synchronize inserts: same steps as ResolveMergeInsertColumns, validating
        /// against GetInsertableColumns and setting IgnoreOnSynchronizeInsert on every input column
        /// the expression does not name.
        /// </summary>
        void ResolveSynchronizeInsertColumns()
        {
            var columns = new List<ColumnMapping2>();

            foreach (var columnName in ExpressionExtensions2.ToMemberPaths(OnSynchronizeInsertInputExpressionValue))
            {
                // Path-text match; every descriptor needs a non-null PropertyInfo when this runs.
                var listGivenColumns = Context.InputColumns.Where(c => c.PropertyInfo.ToString() == columnName.ToString()).ToList();
                // Compares final members only, so the validity check accepts any insertable column
                // that ends in the same member.
                var givenColumn = GetInsertableColumns().FirstOrDefault(c => c.PropertyInfo.Members.ElementAt(c.PropertyInfo.Members.Length - 1) == columnName.Members.ElementAt(columnName.Members.Length - 1));

                if (listGivenColumns.Count == 0)
                {
                    throw new Exception("Oops! a column `" + columnName.ToString() + "` has been specified but was not found for the option 'OnSynchronizeInsertInputExpression'.");
                }
                if (givenColumn == null)
                {
                    throw new Exception("Oops! a column `" + columnName.ToString() + "` has been specified but was invalid  for the option 'OnSynchronizeInsertInputExpression'.");
                }
                foreach (var column in listGivenColumns)
                {
                    columns.Add(column);
                }
            }
            var temp = Context.InputColumns;
            // Descriptors added to InputColumns after this pass are not flagged, so it must run
            // once all input columns exist.
            foreach (var column in temp.Where(c => !columns.Contains(c)))
            {
                column.IgnoreOnSynchronizeInsert = true;
            }
        }
        /// <summary>
        /// Whitelist for merge updates: validated against GetUpdatableColumns, and every input
        /// column the expression does not name gets IgnoreOnMergeUpdate. Example: inputs A, B and C
        /// with an expression selecting B flag A and C.
        /// </summary>
        void ResolveMergeUpdateColumns()
        {
            var columns = new List<ColumnMapping2>();

            foreach (var columnName in ExpressionExtensions2.ToMemberPaths(OnMergeUpdateInputExpressionValue))
            {
                // Same path-text match as the other whitelist passes, with the same non-null
                // PropertyInfo requirement.
                var listGivenColumns = Context.InputColumns.Where(c => c.PropertyInfo.ToString() == columnName.ToString()).ToList();
                var givenColumn = GetUpdatableColumns().FirstOrDefault(c => c.PropertyInfo.Members.ElementAt(c.PropertyInfo.Members.Length - 1) == columnName.Members.ElementAt(columnName.Members.Length - 1));

                // Throws on the first unknown path, so any columns already collected for earlier
                // paths are discarded and no flags are set.
                if (listGivenColumns.Count == 0)
                {
                    throw new Exception("Oops! a column `" + columnName.ToString() + "` has been specified but was not found for the option 'OnMergeUpdateInputExpression'.");
                }
                if (givenColumn == null)
                {
                    throw new Exception("Oops! a column `" + columnName.ToString() + "` has been specified but was invalid  for the option 'OnMergeUpdateInputExpression'.");
                }
                foreach (var column in listGivenColumns)
                {
                    columns.Add(column);
                }
            }
            var temp = Context.InputColumns;
            // Flags every input column the expression does not name.
            foreach (var column in temp.Where(c => !columns.Contains(c)))
            {
                column.IgnoreOnMergeUpdate = true;
            }
        }
    }
}
