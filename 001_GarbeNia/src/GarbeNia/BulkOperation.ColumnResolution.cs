/*
 * Turns the column options of a bulk operation, each given as an expression over entity members,
 * into column mappings held on the shared Context, and binds those mappings to columns of the
 * destination table schema. The merge helpers convert an expression into member paths and then
 * flag or collect the entries of Context.AllColumns whose member matches one of those paths. The
 * Resolve methods handle input, output, primary-key and delete-key columns, and each wraps any
 * failure in a new exception that carries the cause as its inner exception. For primary and delete
 * keys, a column name is chosen from ColumnNameMappings, from a mapping attribute or from the path
 * itself, then looked up with FindColumn, and an existing mapping is reused or a new one is added.
 * FindColumn reads its name dictionaries from Context.InformationSchemaTable, so the schema must
 * be available before these methods run.
 */
using System;
using System.Collections.Generic;

using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using GarbeNia.Internal;
using GarbeNia.Internal.InformationSchema;

namespace GarbeNia
{
    public partial class BulkOperation : IDisposable

    {
        /// <summary>
        /// Collects into Context.MergeMatchedOrColumns each column of Context.AllColumns whose
        /// member text equals a path from the merge-matched-or expression. Columns without a
        /// PropertyInfo never match, so only member-bound columns can be collected.
        /// </summary>
        private void CollectMergeMatchedOrColumns()
        {
            foreach (PropertyAccessor item in ExpressionExtensions2.ToMemberPaths(MergeMatchedAndOneNotConditionExpressionValue))
            {
                // A new closure is made for each path, so the Where predicate compares against
                // that path alone.
                InsertClosure closure = new InsertClosure();
                closure.Path = item;

                foreach (ColumnMapping2 column in Context.AllColumns.Where(closure.IsMatch))
                {
                    Context.MergeMatchedOrColumns.Add(column);
                }
            }
        }

        /// <summary>
        /// Same matching as the method above, but it uses the merge-matched-and expression and adds
        /// the matching columns to Context.MergeMatchedAndColumns.
        /// </summary>
        private void CollectMergeMatchedAndColumns()
        {
            foreach (PropertyAccessor item in ExpressionExtensions2.ToMemberPaths(MergeMatchedAndConditionExpressionValue))
            {
                OutputClosure closure = new OutputClosure();
                closure.Path = item;

                foreach (ColumnMapping2 column in Context.AllColumns.Where(closure.IsMatch))
                {
                    Context.MergeMatchedAndColumns.Add(column);
                }
            }
        }

        /// <summary>
        /// Sets IgnoreOnMergeInsert on every column whose member matches a path in the expression.
        /// The flag is only set here and never cleared, so a column that matches once stays
        /// ignored.
        /// </summary>
        private void FlagIgnoreOnMergeInsertColumns()
        {
            foreach (PropertyAccessor item in ExpressionExtensions2.ToMemberPaths(IgnoreOnMergeInsertExpressionValue))
            {
                UpdateClosure closure = new UpdateClosure();
                closure.Path = item;

                foreach (ColumnMapping2 column in Context.AllColumns.Where(closure.IsMatch))
                {
                    column.IgnoreOnMergeInsert = true;
                }
            }
        }

        /// <summary>
        /// Works like FlagIgnoreOnMergeInsertColumns, but it sets IgnoreOnMergeUpdate from the
        /// ignore-on-merge-update expression.
        /// </summary>
        private void FlagIgnoreOnMergeUpdateColumns()
        {
            foreach (PropertyAccessor item in ExpressionExtensions2.ToMemberPaths(IgnoreOnMergeUpdateExpressionValue))
            {
                SetClosure closure = new SetClosure();
                closure.Path = item;

                foreach (ColumnMapping2 column in Context.AllColumns.Where(closure.IsMatch))
                {
                    column.IgnoreOnMergeUpdate = true;
                }
            }
        }

        /// <summary>
        /// Resolves the same expression twice, first through AddInputMappings and then through
        /// AddOutputMappings. If the input pass fails, the output pass is never attempted. The
        /// expression is converted to member paths again for the second pass instead of reusing the
        /// first sequence.
        /// </summary>
        private void ResolveColumnInputOutput()
        {
            bool success = false;
            Exception ex = null;

            try
            {
                IEnumerable<PropertyAccessor> columns = ExpressionExtensions2.ToMemberPaths(ColumnInputOutputExpressionValue);
                success = AddInputMappings(columns);
            }
            catch (Exception exception)
            {
                ex = exception;
            }

            // A false return with no exception also reaches this throw, and in that case the inner
            // exception is null.
            if (success != true)
            {
                throw new Exception("An error occured while resolving ColumnInputOutput expression or name. See the inner exception for details.", ex);
            }

            bool outputSuccess = false;
            Exception outputEx = null;

            try
            {
                IEnumerable<PropertyAccessor> columns = ExpressionExtensions2.ToMemberPaths(ColumnInputOutputExpressionValue);
                outputSuccess = AddOutputMappings(columns);
            }
            catch (Exception exception)
            {
                outputEx = exception;
            }

            if (outputSuccess != true)
            {
                throw new Exception("An error occured while resolving ColumnInputOutput expression or name. See the inner exception for details.", outputEx);
            }
        }

        /// <summary>
        /// Maps the ColumnInput expression through MapInputMembers. It follows the same rule as
        /// above: a thrown exception or a false result both end in a wrapped exception.
        /// </summary>
        private void ResolveColumnInput()
        {
            bool success = false;
            Exception ex = null;

            try
            {
                IEnumerable<PropertyAccessor> columns = ExpressionExtensions2.ToMemberPaths(ColumnInputExpressionValue);
                success = MapInputMembers(columns);
            }
            catch (Exception exception)
            {
                ex = exception;
            }

            if (success != true)
            {
                throw new Exception("An error occured while resolving ColumnInput expression or name. See the inner exception for details.", ex);
            }
        }

        /// <summary>
        /// Maps the ColumnOutput expression through MapOutputMembers and reports failure in the
        /// same wrapped way.
        /// </summary>
        private void ResolveColumnOutput()
        {
            bool success = false;
            Exception ex = null;

            try
            {
                IEnumerable<PropertyAccessor> columns = ExpressionExtensions2.ToMemberPaths(ColumnOutputExpressionValue);
                success = MapOutputMembers(columns);
            }
            catch (Exception exception)
            {
                ex = exception;
            }

            if (success != true)
            {
                throw new Exception("An error occured while resolving ColumnOutput expression or name. See the inner exception for details.", ex);
            }
        }

        /// <summary>
        /// Marks each member of the primary-key expression as a key column and creates a mapping
        /// when no existing one matches. Any failure is rethrown as one exception with the cause
        /// inside, including the case where FindColumn cannot find the chosen name.
        /// </summary>
        private void ResolvePrimaryKey()
        {
            string columnName;
            MemberInfo property;
            Column tableColumn;
            bool find;


            bool success = false;
            Exception ex = null;

            try
            {
                IEnumerable<PropertyAccessor> columns = ExpressionExtensions2.ToMemberPaths(ColumnPrimaryKeyExpressionValue);
                foreach (PropertyAccessor item in columns)
                {
                    NameLookupState lookup = new NameLookupState();
                    PropertyAccessor path = item;

                    // The path's text serves as the ColumnNameMappings key, as the fallback column
                    // name and as the name given to AddSelfHierarchyKey.
                    lookup.Name = path.ToString();
                    // The last member of the path is used for the attribute lookup. For a path
                    // Customer.Id this is the Id member.
                    property = path.Members.Last();
                    columnName = null;

                    // The column name is chosen in this order: an exact ColumnNameMappings key,
                    // then the one key that matches loosely, then a mapping attribute name that
                    // resolves to a column, and finally the member path itself.
                    if (ColumnNameMappings != null && ColumnNameMappings.ContainsKey(lookup.Name))
                    {
                        columnName = ColumnNameMappings[lookup.Name];
                    }
                    else if (ColumnNameMappings != null && ColumnNameMappings.Keys.Count(lookup.MatchesKey) == 1)
                    {
                        // Single uses the same comparison as the count, so it finds that one key.
                        // The path is rebuilt from the key's spelling, so the binding below is
                        // created from the key.
                        string key = ColumnNameMappings.Keys.Single(lookup.MatchesSingleKey);
                        path = new PropertyAccessor(key);
                        columnName = ColumnNameMappings[key];
                    }
                    else if (!TryGetAttributeName(property, out columnName) || !TryFindColumn(columnName, Context.IsDestinationCaseSensitive, FallbackToCaseInsensitive, false))
                    {
                        columnName = lookup.Name;
                    }

                    global::ColumnBinding binding = Context.DataSource.CreateBinding(path);
                    // returnNullIfNotFound is false, so a name with no column throws here, and the
                    // catch below wraps that exception.
                    tableColumn = FindColumn(columnName, Context.IsDestinationCaseSensitive, FallbackToCaseInsensitive, false);

                    find = false;
                    // A mapping counts as existing when it holds the same Column instance and its
                    // binding has the same text as the new binding. The first such mapping wins.
                    foreach (ColumnMapping2 column in Context.AllColumns)
                    {
                        if (ReferenceEquals(column.Column, tableColumn) && column.Binding.ToString() == binding.ToString())
                        {
                            find = true;

                            // A mapping that is already a key is left alone, so a path listed
                            // twice does not add it to PrimaryKeyColumns or call
                            // AddSelfHierarchyKey again.
                            if (column.IsPrimaryKey)
                            {
                                break;
                            }

                            column.IsPrimaryKey = true;
                            Context.PrimaryKeyColumns.Add(column);
                            // Receives lookup.Name, the original path text, even when the path was
                            // rebuilt from a mapping key. Its last flag is false here and true for
                            // a newly created mapping.
                            AddSelfHierarchyKey(lookup.Name, true, false);
                            break;
                        }
                    }

                    if (find != true)
                    {
                        // The new mapping has direction None and copies its name, escaped name and
                        // type declaration from the schema column. Its StagingName starts out as
                        // the escaped name.
                        ColumnMapping2 columnMapping = new ColumnMapping2()
                        {
                            Binding = binding,
                            Column = tableColumn,
                            Direction = ColumnMappingDirectionType.None
                        };
                        columnMapping.Name = columnMapping.Column.Name;
                        columnMapping.EscapedName = columnMapping.Column.EscapedName;
                        columnMapping.StagingName = columnMapping.EscapedName;
                        columnMapping.TypeDeclaration = columnMapping.Column.TypeDeclaration;
                        Context.ComparableColumns.Add(columnMapping);

                        // The new mapping goes into AllColumns only when ExcludeIdentityColumns is
                        // false, but it always goes into ComparableColumns and PrimaryKeyColumns.
                        if (!ExcludeIdentityColumns)
                        {
                            Context.AllColumns.Add(columnMapping);
                        }

                        Context.PrimaryKeyColumns.Add(columnMapping);
                        AddSelfHierarchyKey(lookup.Name, true, true);
                    }
                }
                success = true;
            }
            catch (Exception exception)
            {
                ex = exception;
            }

            if (success != true)
            {
                throw new Exception("An error occured while resolving ColumnPrimaryKey expression or name. See the inner exception for details.", ex);
            }
        }

        /// <summary>
        /// Resolves the synchronize-delete key columns using the same lookup and reuse steps as
        /// ResolvePrimaryKey. The mappings are collected in ComparableColumnsSynchronizeDelete, and
        /// no key flag is set and AddSelfHierarchyKey is not called.
        /// </summary>
        private void ResolveSynchronizeDeleteKey()
        {
            string columnName;
            MemberInfo property;
            Column tableColumn;
            bool find;

            bool success = false;
            Exception ex = null;

            try
            {
                IEnumerable<PropertyAccessor> columns = ExpressionExtensions2.ToMemberPaths(ColumnSynchronizeDeleteKeySubsetExpressionValue);
                foreach (PropertyAccessor item in columns)
                {
                    string itemName = item.ToString();
                    property = item.Members.Last();
                    columnName = null;

                    // Unlike the primary key, only an exact ColumnNameMappings key is used here.
                    // There is no loose key match.
                    if (ColumnNameMappings != null && ColumnNameMappings.ContainsKey(itemName))
                    {
                        columnName = ColumnNameMappings[itemName];
                    }
                    else if (!TryGetAttributeName(property, out columnName) || !TryFindColumn(columnName, Context.IsDestinationCaseSensitive, FallbackToCaseInsensitive, false))
                    {
                        columnName = itemName;
                    }

                    // The binding is built from the original path, because this method has no
                    // branch that rebuilds it from a mapping key.
                    global::ColumnBinding binding = Context.DataSource.CreateBinding(item);
                    tableColumn = FindColumn(columnName, Context.IsDestinationCaseSensitive, FallbackToCaseInsensitive, false);

                    find = false;
                    foreach (ColumnMapping2 column in Context.AllColumns)
                    {
                        if (ReferenceEquals(column.Column, tableColumn) && column.Binding.ToString() == binding.ToString())
                        {
                            find = true;

                            // The Contains check keeps a path listed twice from adding the same
                            // mapping to the delete-key list a second time.
                            if (Context.ComparableColumnsSynchronizeDelete.Contains(column))
                            {
                                break;
                            }

                            Context.ComparableColumnsSynchronizeDelete.Add(column);
                            break;
                        }
                    }

                    if (find != true)
                    {
                        // New mapping built like the primary-key one. It is added to AllColumns
                        // only when ExcludeIdentityColumns is false.
                        ColumnMapping2 comparableColumn = new ColumnMapping2()
                        {
                            Binding = binding,
                            Column = tableColumn,
                            Direction = ColumnMappingDirectionType.None
                        };
                        comparableColumn.Name = comparableColumn.Column.Name;
                        comparableColumn.EscapedName = comparableColumn.Column.EscapedName;
                        comparableColumn.StagingName = comparableColumn.EscapedName;
                        comparableColumn.TypeDeclaration = comparableColumn.Column.TypeDeclaration;
                        Context.ComparableColumns.Add(comparableColumn);

                        if (!ExcludeIdentityColumns)
                        {
                            Context.AllColumns.Add(comparableColumn);
                        }

                        Context.ComparableColumnsSynchronizeDelete.Add(comparableColumn);
                    }
                }
                success = true;
            }
            catch (Exception exception)
            {
                ex = exception;
            }

            if (success != true)
            {
                throw new Exception("An error occured while resolving SynchronizeDeletekey expression. See the inner exception for details.", ex);
            }
        }

        /// <summary>
        /// Only reads the count of Context.ComparableColumnsColumnInput and resolves nothing
        /// itself.
        /// </summary>
        private bool HasUpdateColumns()
        {
            return Context.ComparableColumnsColumnInput.Count > 0;
        }

        /// <summary>
        /// Only reads the count of Context.ComparableColumnsColumnInputOutput.
        /// </summary>
        private bool HasInsertColumns()
        {
            return Context.ComparableColumnsColumnInputOutput.Count > 0;
        }

        /// <summary>
        /// Only reads the count of Context.ComparableColumnsColumnOutput.
        /// </summary>
        private bool HasSetColumns()
        {
            return Context.ComparableColumnsColumnOutput.Count > 0;
        }

        /// <summary>
        /// Returns true when Context.InputColumns is empty.
        /// </summary>
        private bool HasNoKeyColumns()
        {
            return Context.InputColumns.Count == 0;
        }

        /// <summary>
        /// Binds every mapping in AllColumns to the schema column with exactly the same name, using
        /// the dictionary's default ordinal comparison. A duplicate schema name makes Add throw,
        /// and so does a mapping name missing from the schema. Both cases surface as an
        /// InvalidOperationException with the cause inside.
        /// </summary>
        private void ResolveColumnsByName()
        {
            bool success = false;
            Exception ex = null;

            try
            {
                Dictionary<string, Column> columnsDict = new Dictionary<string, Column>();
                foreach (Column item in Context.InformationSchemaTable.Columns)
                {
                    columnsDict.Add(item.Name, item);
                }

                foreach (ColumnMapping2 columnZInfo in Context.AllColumns)
                {
                    if (!columnsDict.ContainsKey(columnZInfo.Name))
                    {
                        throw new Exception(string.Format("The following column could not be found in the table schema: '{0}'", columnZInfo.Name));
                    }

                    Column column = columnsDict[columnZInfo.Name];
                    columnZInfo.Column = column;
                }

                success = true;
            }
            catch (Exception exception)
            {
                ex = exception;
            }

            if (success != true)
            {
                throw new InvalidOperationException("An error occured while resolving a column expression. See the inner exception for details.", ex);
            }
        }

        /// <summary>
        /// Binds only Context.InputColumns, matching names without case after lowering them with
        /// the invariant culture. A lowered schema name seen twice goes into the conflict set,
        /// while the dictionary keeps the first column. For example, schema columns "Id" and "ID"
        /// both lower to "id", so an input column named "id", "Id" or "ID" throws instead of
        /// picking one.
        /// </summary>
        private void ResolveColumnsIgnoringCase()
        {
            bool success = false;
            Exception ex = null;

            try
            {
                Dictionary<string, Column> columnsDict = new Dictionary<string, Column>();
                HashSet<string> columnMultipleConflicts = new HashSet<string>();
                foreach (Column item in Context.InformationSchemaTable.Columns)
                {
                    string itemNameLower = GarbeNia.Internal.CoreExtensions.ToLower_InvariantCulture_Core(item.Name);
                    if (columnsDict.ContainsKey(itemNameLower))
                    {
                        columnMultipleConflicts.Add(itemNameLower);
                    }
                    else
                    {
                        columnsDict.Add(itemNameLower, item);
                    }
                }

                foreach (ColumnMapping2 columnUserInput in Context.InputColumns)
                {
                    string columnName = GarbeNia.Internal.CoreExtensions.ToLower_InvariantCulture_Core(columnUserInput.Name);
                    // Conflicts are checked before the dictionary lookup, because the dictionary
                    // still holds the first of the clashing columns and would otherwise return it.
                    if (columnMultipleConflicts.Contains(columnName))
                    {
                        throw new Exception(string.Format("The following column could not be found or has been found more than once in the table schema: '{0}'", columnUserInput.Name));
                    }

                    if (!columnsDict.ContainsKey(columnName))
                    {
                        throw new Exception(string.Format("The following column could not be found or has been found more than once in the table schema: '{0}'", columnUserInput.Name));
                    }

                    Column column = columnsDict[columnName];
                    columnUserInput.Column = column;
                }

                success = true;
            }
            catch (Exception exception)
            {
                ex = exception;
            }

            if (success != true)
            {
                throw new InvalidOperationException("An error occured while resolving a column expression. See the inner exception for details.", ex);
            }
        }

        /// <summary>
        /// Returns true only when FindColumn yields a column. Any exception from FindColumn is
        /// swallowed and reported as false, so a missing name gives false even when
        /// returnNullIfNotFound is false.
        /// </summary>
        private bool TryFindColumn(string name, bool caseSensitive, bool fallbackToInsensitive, bool returnNullIfNotFound)
        {
            try
            {
                return FindColumn(name, caseSensitive, fallbackToInsensitive, returnNullIfNotFound) != null;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Looks up a schema column by name. When nothing matches, it throws a message built by
        /// BuildMissingColumnMessage, unless returnNullIfNotFound lets it return null.
        /// </summary>
        private Column FindColumn(string name, bool caseSensitive, bool fallbackToInsensitive, bool returnNullIfNotFound)
        {
            // With UseSmartMatchNames on, dots, underscores and spaces are removed, so "Ship
            // To.Zip_Code" becomes "ShipToZipCode". With it off, only dots become underscores, so
            // "Address.City" becomes "Address_City", which matches a column named after the
            // flattened path.
            string nameSmart = UseSmartMatchNames ? name.Replace(".", "").Replace("_", "").Replace(" ", "") : name.Replace(".", "_");

            // All three lookups come from InformationSchemaTable and receive this operation. How
            // they are keyed is decided there.
            Dictionary<string, Column> columnsSensitive = Context.InformationSchemaTable.GetSchemaColumnSensitiveDictionary(this);
            Dictionary<string, Column> columns = Context.InformationSchemaTable.GetSchemaColumnInsensitiveDictionary(this);
            HashSet<string> columnConflictsInsensitive = Context.InformationSchemaTable.GetSchemaColumnConflictsInsensitiveList(this);

            // Case-sensitive search tries the exact name and then nameSmart. The fallback checks
            // the conflict set using nameSmart but looks up the unchanged name in the insensitive
            // dictionary. Without the fallback, a miss always throws, whatever
            // returnNullIfNotFound says.
            if (caseSensitive)
            {
                if (columnsSensitive.ContainsKey(name))
                {
                    return columnsSensitive[name];
                }

                if (columnsSensitive.ContainsKey(nameSmart))
                {
                    return columnsSensitive[nameSmart];
                }

                if (fallbackToInsensitive)
                {
                    if (columnConflictsInsensitive.Contains(nameSmart))
                    {
                        throw new Exception(BuildMissingColumnMessage(name));
                    }

                    if (!columns.ContainsKey(name))
                    {
                        throw new Exception(BuildMissingColumnMessage(name));
                    }

                    return columns[name];
                }

                throw new Exception(BuildMissingColumnMessage(name));
            }

            // Insensitive search tries the name first and then nameSmart, the latter only when
            // UseSmartMatchNames is on. A name that is in the conflict set throws rather than
            // choosing one of several columns.
            if (columns.ContainsKey(name))
            {
                if (columnConflictsInsensitive.Contains(nameSmart))
                {
                    throw new Exception(BuildMissingColumnMessage(name));
                }

                return columns[name];
            }

            if (UseSmartMatchNames && columns.ContainsKey(nameSmart))
            {
                if (columnConflictsInsensitive.Contains(nameSmart))
                {
                    throw new Exception(BuildMissingColumnMessage(name));
                }

                return columns[nameSmart];
            }

            // This is reached only in insensitive mode, after both lookups have missed.
            if (returnNullIfNotFound)
            {
                return null;
            }

            throw new Exception(BuildMissingColumnMessage(name));
        }

        /// <summary>
        /// Builds the error text, for example "Missing Column : Zip", with one extra line for the
        /// entity type and one for the table name when each is known.
        /// </summary>
        private string BuildMissingColumnMessage(string columnName)
        {
            string message = "Missing Column : " + columnName;
            if (EntityType != null)
            {
                message += "\nOn entity : " + EntityType.Name;
            }

            if (!string.IsNullOrEmpty(Context.TableName))
            {
                message += "\nOn Table : " + Context.TableName;
            }

            return message;
        }

        /// <summary>
        /// Sets each mapping's StagingName to Mapping.SourceName when that is non-empty, otherwise
        /// to the schema column's name, and copies the column's type declaration. It reads Column,
        /// so columns must already be bound, for example by ResolveColumnsByName. A null Mapping or
        /// Column throws and is wrapped.
        /// </summary>
        private void ResolveMappingNames()
        {
            bool success = false;
            Exception ex = null;

            try
            {
                foreach (ColumnMapping2 columnZInfo in Context.AllColumns)
                {
                    columnZInfo.StagingName = !string.IsNullOrEmpty(columnZInfo.Mapping.SourceName) ? columnZInfo.Mapping.SourceName : columnZInfo.Column.Name;

                    columnZInfo.TypeDeclaration = columnZInfo.Column.TypeDeclaration;

                }

                success = true;
            }
            catch (Exception exception)
            {
                ex = exception;
            }

            if (success != true)
            {
                throw new InvalidOperationException("An error occured while resolving mapping by expression. See the inner exception for details.", ex);
            }
        }

        /// <summary>
        /// The member a column option names, matched against a column's member path; one class per
        /// option (merge conditions, merge ignores) keeps the delegates apart.
        /// </summary>
        private sealed class InsertClosure
        {
            /// <summary>
            /// Must be set before IsMatch is used. Matching compares string forms only, so two
            /// members with the same text are treated as the same.
            /// </summary>
            public PropertyAccessor Path;

            /// <summary>
            /// A column with no PropertyInfo never matches.
            /// </summary>
            internal bool IsMatch(ColumnMapping2 column) => column.PropertyInfo != null && column.PropertyInfo.ToString() == Path.ToString();
        }

        /// <summary>
        /// Used by CollectMergeMatchedAndColumns and applies the same text comparison as
        /// InsertClosure.
        /// </summary>
        private sealed class OutputClosure
        {
            public PropertyAccessor Path;

            internal bool IsMatch(ColumnMapping2 column) => column.PropertyInfo != null && column.PropertyInfo.ToString() == Path.ToString();
        }

        /// <summary>
        /// Used by FlagIgnoreOnMergeInsertColumns and applies the same comparison.
        /// </summary>
        private sealed class UpdateClosure
        {
            public PropertyAccessor Path;

            internal bool IsMatch(ColumnMapping2 column) => column.PropertyInfo != null && column.PropertyInfo.ToString() == Path.ToString();
        }

        /// <summary>
        /// Used by FlagIgnoreOnMergeUpdateColumns and applies the same comparison.
        /// </summary>
        private sealed class SetClosure
        {
            public PropertyAccessor Path;

            internal bool IsMatch(ColumnMapping2 column) => column.PropertyInfo != null && column.PropertyInfo.ToString() == Path.ToString();
        }

        /// <summary>A member path looked up among the keys of ColumnNameMappings, without case.</summary>
        private sealed class NameLookupState
        {
            /// <summary>
            /// Set to the path text before either predicate runs.
            /// </summary>
            public string Name;

            /// <summary>
            /// Used by the Count in ResolvePrimaryKey to make sure exactly one key matches.
            /// </summary>
            internal bool MatchesKey(string key) => string.Equals(key, Name, StringComparison.OrdinalIgnoreCase);

            /// <summary>
            /// The same test as MatchesKey, used by Single to fetch that one key.
            /// </summary>
            internal bool MatchesSingleKey(string key) => string.Equals(key, Name, StringComparison.OrdinalIgnoreCase);
        }
    }
}
