/*
 * Turns the member chains of ColumnInputExpression2 into ColumnMapping2 entries. Each chain is
 * resolved to a database column, and the mapping is added to Context.Cells and Context.Views. When
 * gpu is set, a class-typed property that has no column of its own is expanded into one mapping
 * per property of its type. The Has methods report whether each expression is set, and the Apply
 * methods set a flag on cells whose PropertyName equals a chain's string form. The Build methods
 * mark every cell the merge or synchronize expressions leave out as ignored for that step, and the
 * Apply and Build methods only see cells already in Context.Cells when they run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

namespace GarbeNia
{
    /// <summary>
    /// Represents a bulk operations class allowing to improve performance with bulk insert, update or delete.
    /// </summary>
    public partial class BulkOperation
    {
        #region Public Properties

        /// <summary>
        /// Gets or sets a expression used to indicate which column will be updated during a merge.
        /// </summary>
        /// <value>A expression used to indicate which column will be updated during a merge.</value>
        public Expression<Func<object, object>> OnMergeUpdateInputExpression { get; set; }

        /// <summary>
        /// Gets or sets a expression used to indicate which column will be inserted during a merge.
        /// </summary>
        /// <value>A expression used to indicate which column will be inserted during a merge.</value>
        public Expression<Func<object, object>> OnMergeInsertInputExpression { get; set; }

        /// <summary>
        /// Gets or sets a expression used to indicate which column will be updated during a synchronize.
        /// </summary>
        /// <value>A expression used to indicate which column will be updated during a synchronize.</value>
        public Expression<Func<object, object>> OnSynchronizeUpdateInputExpression { get; set; }

        /// <summary>
        /// Gets or sets a expression used to indicate which column will be inserted during a synchronize.
        /// </summary>
        /// <value>A expression used to indicate which column will be inserted during a synchronize.</value>
        public Expression<Func<object, object>> OnSynchronizeInsertInputExpression { get; set; }

        #endregion

        #region Private Method

        /// <summary>
        /// Any exception raised while walking the chains, including one rethrown by the inner
        /// catch, is caught below and rethrown as a general Exception that carries it as the inner
        /// exception.
        /// </summary>
        private void ResolveColumnInputs()
        {
            Internal.InformationSchema.Column column = null;
            var isSuccess = false;
            Exception exception = null;

            try
            {
                // Each chain is one selected member path, and its ToString text is the key
                // compared with PropertyName throughout this file.
                foreach (var member in LambdaMemberExtensions.ToMemberChains(ColumnInputExpression2))
                {
                    // A chain that already has cells is not looked up again: its existing cells
                    // are only added to Context.Views and the loop moves on.
                    if (Context.Cells.Any(x => x.PropertyName == member.ToString()))
                    {
                        foreach (var existingColumn in Context.Cells.Where(x => x.PropertyName == member.ToString()))
                        {
                            Context.Views.Add(existingColumn);
                        }
                        continue;
                    }

                    // memberName is the full chain text, while memberLastName is only the final
                    // member of the chain, which is the one that can carry its own column name.
                    var memberName = member.ToString();
                    var memberLastName = member.Members.Last();
                    string databaseName = null;

                    // Lookup priority: an mpt entry keyed by the full chain text wins; otherwise
                    // the name TryGetColumnName reads from the last member is used, but only if
                    // TryGetColumn finds that column; otherwise the full chain text is used. For
                    // example, if TryGetColumnName yields "CustName" but no such column exists,
                    // the out value is overwritten with memberName.
                    if (mpt != null && mpt.ContainsKey(memberName))
                        databaseName = mpt[memberName];
                    else if (!TryGetColumnName(memberLastName, out databaseName) || !TryGetColumn(databaseName, Context.IsTransactional, MatchCase, false))
                        databaseName = memberName;

                    // search information
                    try
                    {
                        // Uses the same arguments as the TryGetColumn probe; if the column is
                        // missing, the exception goes to the catch below, which handles
                        // class-typed properties and ContinueOnError.
                        column = GetColumn(databaseName, Context.IsTransactional, MatchCase, false);

                        // PropertyName comes from the provider's ResolvePropertyName rather than
                        // member.ToString(), so the text matches elsewhere in this file only find
                        // this cell when both produce the same text.
                        var bulkColumn = new ColumnMapping2
                        {
                            PropertyName = Context.Provider.ResolvePropertyName(member),
                            Column = column,
                            UseColumnMapping = ColumnMappingDirectionType.None
                        };
                        // The name, escaped name and provider type name are copied from the
                        // resolved column, and MappingName reuses the escaped name.
                        bulkColumn.ColumnName = bulkColumn.Column.Name;
                        bulkColumn.EscapedColumnName = bulkColumn.Column.EscapedName;
                        bulkColumn.MappingName = bulkColumn.EscapedColumnName;
                        bulkColumn.ColumnTypeName = bulkColumn.Column.ProviderTypeName;

                        // The duplicate guard compares upper-cased column names, so "Name" and
                        // "NAME" count as one column. When a match exists, the new mapping is
                        // dropped and is not added to Views either.
                        if (!Context.Cells.Any(x => x.Column.Name.ToUpper() == bulkColumn.Column.Name.ToUpper()))
                        {
                            Context.Cells.Add(bulkColumn);
                            Context.Views.Add(bulkColumn);
                        }
                    }
                    catch
                    {
                        // The expansion runs only when gpu is set and the last member is a
                        // PropertyInfo whose type IsClassCore accepts and is not string. Every
                        // other failure goes straight to the ContinueOnError check.
                        if (gpu)
                        {
                            // Many-To-One class property and not string
                            if (member.Members != null && member.Members.Length > 0 &&
                                member.Members.Last() is PropertyInfo && 
                                Internal.CoreExtensions.IsClassCore(((PropertyInfo)member.Members.Last()).PropertyType) &&
                                ((PropertyInfo)member.Members.Last()).PropertyType != typeof(string))
                            {
                                // Type.GetProperties() returns the public properties of the
                                // referenced type, and each one is tried as a nested column.
                                var properties = ((PropertyInfo)member.Members.Last()).PropertyType.GetProperties();

                                for (var i = 0; i < properties.Length; i++)
                                {
                                    var manyToOneMap = properties[i];

                                    // Properties for which HasExactlyOneAttribute returns true are
                                    // left out of the expansion.
                                    if (HasExactlyOneAttribute(manyToOneMap)) continue;

                                    var attributeColumnName = String.Empty;
                                    // For chain "Customer" and property City this gives
                                    // "Customer.City", which is both the mpt key and the text
                                    // passed to ResolvePropertyName.
                                    var attributeMemberName = member.ToString() + "." + manyToOneMap.Name;

                                    // Uses the same priority as the outer lookup, but the last
                                    // fallback must also exist as a column. If it does not, the
                                    // property is skipped with no error.
                                    if (mpt != null && mpt.ContainsKey(attributeMemberName))
                                        attributeColumnName = mpt[attributeMemberName];
                                    else if (!TryGetColumnName(manyToOneMap, out attributeColumnName) || !TryGetColumn(attributeColumnName, Context.IsTransactional, MatchCase, false))
                                    {
                                        attributeColumnName = member.ToString() + "." + manyToOneMap.Name;
                                        if (!TryGetColumn(attributeColumnName, Context.IsTransactional, MatchCase, false))
                                            continue;
                                    }

                                    // This call is not wrapped in its own try, so a failure here
                                    // reaches the outer catch and ends the whole resolve whatever
                                    // ContinueOnError says.
                                    column =
                                        GetColumn(attributeColumnName, Context.IsTransactional, MatchCase,
                                                  false);

                                    var bulkColumn = new ColumnMapping2
                                    {
                                        PropertyName = Context.Provider.ResolvePropertyName(attributeMemberName),
                                        Column = column,
                                        UseColumnMapping = ColumnMappingDirectionType.None
                                    };
                                    bulkColumn.ColumnName = bulkColumn.Column.Name;
                                    bulkColumn.EscapedColumnName = bulkColumn.Column.EscapedName;
                                    bulkColumn.MappingName = bulkColumn.EscapedColumnName;
                                    bulkColumn.ColumnTypeName = bulkColumn.Column.ProviderTypeName;

                                    // Uses the same case-insensitive guard as above, so two nested
                                    // properties that map to one column produce a single cell.
                                    if (!Context.Cells.Any(x => x.Column.Name.ToUpper() == bulkColumn.Column.Name.ToUpper()))
                                    {
                                        Context.Cells.Add(bulkColumn);
                                        Context.Views.Add(bulkColumn);
                                    }
                                }
                                // After expansion the loop continues without the ContinueOnError
                                // check, so the original lookup failure is dropped even if no
                                // nested property produced a cell.
                                continue;
                            }
                        }

                        // Without ContinueOnError the lookup error is rethrown and wrapped by the
                        // outer handler; with it, the member is skipped and gets no mapping.
                        if (!ContinueOnError) throw;
                    }
                }

                // Reached only when every chain has been processed, so a partial run always ends
                // in the wrapped exception below.
                isSuccess = true;
            }
            catch (Exception ex)
            {
                exception = ex;
            }

            if (!isSuccess)
                throw new Exception("An error occured while resolving ColumnInput expression or name. See the inner exception for details.", exception);
        }

        /// <summary>
        /// Each Has method only reports whether one expression is non-null; none of them inspects
        /// what the expression selects.
        /// </summary>
        private bool HasColumnInputExpression()
        {
            return ColumnInputExpression2 != null;
        }

        private bool HasReadOnlyColumnExpression()
        {
            return ExpressionMap32 != null;
        }

        private bool HasComputedColumnExpression()
        {
            return ComputedColumnExpression != null;
        }

        private bool HasIdentityColumnExpression()
        {
            return ExpressionMap31 != null;
        }

        private bool HasTimestampColumnExpression()
        {
            return ExpressionMap33 != null;
        }

        private bool HasDefaultColumnExpression()
        {
            return DefaultColumnExpression != null;
        }

        private bool HasOptionalInputAA()
        {
            return ExpressionMap29 != null;
        }

        private bool HasOptionalInputAB()
        {
            return ExpressionMap30 != null;
        }

        private bool HasOptionalInputU()
        {
            return ExpressionMap23 != null;
        }

        private bool HasOptionalInputV()
        {
            return ExpressionMap24 != null;
        }

        private bool HasMergeInsertInput()
        {
            return ExpressionMap36 != null;
        }

        private bool HasSyncUpdateInput()
        {
            return ExpressionMap37 != null;
        }

        private bool HasSyncInsertInput()
        {
            return ExpressionMap38 != null;
        }

        private bool HasMergeUpdateInput()
        {
            return ExpressionMap35 != null;
        }

        private bool HasOptionalInputW()
        {
            return ExpressionMap25 != null;
        }

        private bool HasOptionalInputX()
        {
            return ExpressionMap26 != null;
        }

        private bool HasOptionalInputJ()
        {
            return ExpressionMap12 != null;
        }

        private bool HasOptionalInputH()
        {
            return ExpressionMap09 != null;
        }

        private bool HasOptionalInputI()
        {
            return ExpressionMap10 != null;
        }

        private bool HasOptionalInputB()
        {
            return ColumnInputOutputExpression2 != null;
        }

        private bool HasOptionalInputS()
        {
            return ExpressionMap21 != null;
        }

        private bool HasOptionalInputT()
        {
            return ExpressionMap22 != null;
        }

        private bool HasOptionalInputY()
        {
            return ExpressionMap27 != null;
        }

        private bool HasOptionalInputO()
        {
            return ExpressionMap17 != null;
        }

        private bool HasOptionalInputM()
        {
            return ExpressionMap15 != null;
        }

        private bool HasOptionalInputP()
        {
            return ExpressionMap18 != null;
        }

        private bool HasOptionalInputN()
        {
            return ExpressionMap16 != null;
        }

        private bool HasOptionalInputQ()
        {
            return ExpressionMap19 != null;
        }

        private bool HasOptionalInputZ()
        {
            return ExpressionMap28 != null;
        }

        private bool HasOptionalInputR()
        {
            return ExpressionMap20 != null;
        }

        private bool HasOptionalInputL()
        {
            return ExpressionMap14 != null;
        }

        private bool HasOptionalInputK()
        {
            return ExpressionMap13 != null;
        }

        private bool HasOptionalInputF()
        {
            return ExpressionMap07 != null;
        }

        private bool HasOptionalInputG()
        {
            return ExpressionMap08 != null;
        }

        private bool HasOptionalInputA()
        {
            return ColumnInputExpression3 != null;
        }

        private bool HasOptionalInputC()
        {
            return ColumnOutputExpression2 != null;
        }

        /// <summary>
        /// This is the only Has method here declared internal rather than private, so other types
        /// in the assembly can call it.
        /// </summary>
        internal bool HasOptionalInputD()
        {
            return ExpressionMap04 != null;
        }

        private bool HasOptionalInputE()
        {
            return ExpressionMap05 != null;
        }

        /// <summary>
        /// Every cell whose PropertyName equals a chain's text gets the flag. A chain with no
        /// matching cell is ignored silently, unlike the Build methods, which throw.
        /// </summary>
        private void ApplyReadOnlyColumns()
        {
            var columns = LambdaMemberExtensions.ToMemberChains(ExpressionMap32);
            foreach (var item in columns)
            {
                foreach (var bulkColumn in Context.Cells.Where(x => x.PropertyName == item.ToString()))
                {
                    bulkColumn.IsReadOnly = true;
                }
            }
        }

        /// <summary>
        /// Follows the same matching as ApplyReadOnlyColumns and sets IsComputed; cells not named
        /// keep their current value.
        /// </summary>
        private void ApplyComputedColumns()
        {
            var columns = LambdaMemberExtensions.ToMemberChains(ComputedColumnExpression);
            foreach (var item in columns)
            {
                foreach (var bulkColumn in Context.Cells.Where(x => x.PropertyName == item.ToString()))
                {
                    bulkColumn.IsComputed = true;
                }
            }
        }

        /// <summary>
        /// Sets IsIdentity on the cells named by ExpressionMap31 and never clears the flag on other
        /// cells.
        /// </summary>
        private void ApplyIdentityColumns()
        {
            var columns = LambdaMemberExtensions.ToMemberChains(ExpressionMap31);
            foreach (var item in columns)
            {
                foreach (var bulkColumn in Context.Cells.Where(x => x.PropertyName == item.ToString()))
                {
                    bulkColumn.IsIdentity = true;
                }
            }
        }

        /// <summary>
        /// Sets IsTimestamp on the cells named by ExpressionMap33, using the same text match on
        /// PropertyName.
        /// </summary>
        private void ApplyTimestampColumns()
        {
            var columns = LambdaMemberExtensions.ToMemberChains(ExpressionMap33);
            foreach (var item in columns)
            {
                foreach (var bulkColumn in Context.Cells.Where(x => x.PropertyName == item.ToString()))
                {
                    bulkColumn.IsTimestamp = true;
                }
            }
        }

        /// <summary>
        /// Cells matched by the ExpressionMap06 chains are removed from Context.Parameters, while
        /// Context.Cells itself is left unchanged.
        /// </summary>
        private void RemoveExcludedColumns()
        {
            var columns = LambdaMemberExtensions.ToMemberChains(ExpressionMap06);
            foreach (var item in columns)
            {
                foreach (var bulkColumn in Context.Cells.Where(x => x.PropertyName == item.ToString()))
                {
                    Context.Parameters.Remove(bulkColumn);
                }
            }
        }

        /// <summary>
        /// Sets IsDefault on every cell whose PropertyName matches a DefaultColumnExpression chain.
        /// </summary>
        private void ApplyDefaultColumns()
        {
            var columns = LambdaMemberExtensions.ToMemberChains(DefaultColumnExpression);
            foreach (var item in columns)
            {
                foreach (var bulkColumn in Context.Cells.Where(x => x.PropertyName == item.ToString()))
                {
                    bulkColumn.IsDefault = true;
                }
            }
        }

        /// <summary>
        /// Each chain must match at least one cell and also appear among GetWritableColumns, or an
        /// exception naming the option is thrown. Every cell not collected is then flagged
        /// IgnoreOnMergeInsert. Example: with cells Id, Name and Price and an expression that
        /// selects only Name, Id and Price are flagged.
        /// </summary>
        private void BuildMergeInsertColumns()
        {
            var columns = LambdaMemberExtensions.ToMemberChains(ExpressionMap36);
            var inputColumns = new List<ColumnMapping2>();

            foreach (var item in columns)
            {
                var matchedColumns = Context.Cells.Where(x => x.PropertyName == item.ToString()).ToList();
                // Only the first writable match is checked, and only for null. A chain that
                // matches cells that are all non-writable throws the "invalid" message rather than
                // "not found".
                var validColumn = GetWritableColumns().FirstOrDefault(x => x.PropertyName == item.ToString());

                if (matchedColumns.Count == 0)
                    throw new Exception("Oops! a column `" + item.ToString() + "` has been specified but was not found for the option 'OnMergeInsertInputExpression'.");

                if (validColumn == null)
                    throw new Exception("Oops! a column `" + item.ToString() + "` has been specified but was invalid  for the option 'OnMergeInsertInputExpression'.");

                foreach (var bulkColumn in matchedColumns)
                {
                    inputColumns.Add(bulkColumn);
                }
            }

            // The flag is only ever set to true here, so a cell ignored by an earlier run stays
            // ignored even if a later expression selects it.
            foreach (var bulkColumn in Context.Cells.Where(x => !inputColumns.Contains(x)))
            {
                bulkColumn.IgnoreOnMergeInsert = true;
            }
        }

        /// <summary>
        /// Same shape as BuildMergeInsertColumns, but validity is checked against
        /// GetReadableColumns, and unselected cells get IgnoreOnSynchronizeUpdate.
        /// </summary>
        private void BuildSyncUpdateColumns()
        {
            var columns = LambdaMemberExtensions.ToMemberChains(ExpressionMap37);
            var inputColumns = new List<ColumnMapping2>();

            foreach (var item in columns)
            {
                var matchedColumns = Context.Cells.Where(x => x.PropertyName == item.ToString()).ToList();
                var validColumn = GetReadableColumns().FirstOrDefault(x => x.PropertyName == item.ToString());

                if (matchedColumns.Count == 0)
                    throw new Exception("Oops! a column `" + item.ToString() + "` has been specified but was not found for the option 'OnSynchronizeUpdateInputExpression'.");

                if (validColumn == null)
                    throw new Exception("Oops! a column `" + item.ToString() + "` has been specified but was invalid  for the option 'OnSynchronizeUpdateInputExpression'.");

                foreach (var bulkColumn in matchedColumns)
                {
                    inputColumns.Add(bulkColumn);
                }
            }

            foreach (var bulkColumn in Context.Cells.Where(x => !inputColumns.Contains(x)))
            {
                bulkColumn.IgnoreOnSynchronizeUpdate = true;
            }
        }

        /// <summary>
        /// Validates against GetWritableColumns like the merge insert variant and flags unselected
        /// cells with IgnoreOnSynchronizeInsert.
        /// </summary>
        private void BuildSyncInsertColumns()
        {
            var columns = LambdaMemberExtensions.ToMemberChains(ExpressionMap38);
            var inputColumns = new List<ColumnMapping2>();

            foreach (var item in columns)
            {
                var matchedColumns = Context.Cells.Where(x => x.PropertyName == item.ToString()).ToList();
                var validColumn = GetWritableColumns().FirstOrDefault(x => x.PropertyName == item.ToString());

                if (matchedColumns.Count == 0)
                    throw new Exception("Oops! a column `" + item.ToString() + "` has been specified but was not found for the option 'OnSynchronizeInsertInputExpression'.");

                if (validColumn == null)
                    throw new Exception("Oops! a column `" + item.ToString() + "` has been specified but was invalid  for the option 'OnSynchronizeInsertInputExpression'.");

                foreach (var bulkColumn in matchedColumns)
                {
                    inputColumns.Add(bulkColumn);
                }
            }

            foreach (var bulkColumn in Context.Cells.Where(x => !inputColumns.Contains(x)))
            {
                bulkColumn.IgnoreOnSynchronizeInsert = true;
            }
        }

        /// <summary>
        /// Validates against GetReadableColumns like the synchronize update variant and flags every
        /// cell not named by ExpressionMap35 with IgnoreOnMergeUpdate.
        /// </summary>
        private void BuildMergeUpdateColumns()
        {
            var columns = LambdaMemberExtensions.ToMemberChains(ExpressionMap35);
            var inputColumns = new List<ColumnMapping2>();

            foreach (var item in columns)
            {
                var matchedColumns = Context.Cells.Where(x => x.PropertyName == item.ToString()).ToList();
                var validColumn = GetReadableColumns().FirstOrDefault(x => x.PropertyName == item.ToString());

                if (matchedColumns.Count == 0)
                    throw new Exception("Oops! a column `" + item.ToString() + "` has been specified but was not found for the option 'OnMergeUpdateInputExpression'.");

                if (validColumn == null)
                    throw new Exception("Oops! a column `" + item.ToString() + "` has been specified but was invalid  for the option 'OnMergeUpdateInputExpression'.");

                foreach (var bulkColumn in matchedColumns)
                {
                    inputColumns.Add(bulkColumn);
                }
            }

            // Contains compares the collected mappings with each cell, so a cell matched by any
            // chain is exempt from the flag.
            foreach (var bulkColumn in Context.Cells.Where(x => !inputColumns.Contains(x)))
            {
                bulkColumn.IgnoreOnMergeUpdate = true;
            }
        }
        #endregion
    }
}
