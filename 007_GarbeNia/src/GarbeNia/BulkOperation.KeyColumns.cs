/*
 * Resolves the member paths of the bulk operation's configuration expressions, and its mapping
 * lists, to columns of Context.SchemaTable. It then flags or registers the resulting
 * ColumnMappingState objects in the Context collections. Expressions become member paths through
 * LambdaExpressionExtensions.GetMemberPaths, and each path or name goes through FindColumn.
 * FindColumn searches dictionaries built from the schema table and either returns a Column,
 * returns null when a missing property is allowed, or throws. The Validate and Resolve methods and
 * ApplyMappingNames catch any failure and rethrow it wrapped with a message naming the setting
 * being resolved. The key methods either mark a matching mapping already in
 * Context.ReadOnlyColumns or create a new one, while the name and attribute passes fill
 * SchemaColumn and the naming fields of mappings that already exist.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using GarbeNia.Internal.InformationSchema;
using GarbeNia.Internal;

namespace GarbeNia
{
    /// <summary>
    /// This class represents a bulk operation which insert, update or delete a list of entities on the DbContext. Inherited from IDisposable.
    /// </summary>
    public partial class BulkOperation
        : IDisposable
    {
        /// <summary>
        /// Every column selected by the concurrency expression is added to MergeMatchedAndConditionColumns. A
        /// member that matches several columns adds each of them.
        /// </summary>
        private void AddMergeMatchedAndConditionColumns()
        {
            var itemList = LambdaExpressionExtensions.GetMemberPaths(MergeMatchedAndConditionExpressionValue);

            foreach (var item in itemList)
            {
                var state = new ExpressionMatchState { Key = item };
                // A column is selected when the state's MatchesKey returns true for it; the same
                // column can be added again if several member paths select it.
                var columns = Context.SizedColumns.Where(state.MatchesKey);

                foreach (var column in columns)
                {
                    Context.MergeMatchedAndConditionColumns.Add(column);
                }
            }
        }

        /// <summary>
        /// Sets IgnoreOnMergeInsert on every column in Context.SizedColumns that a member path of
        /// IgnoreOnMergeInsertExpressionValue selects through KeyPredicateV.MatchesKey; columns are
        /// only ever switched on here, never cleared.
        /// </summary>
        private void FlagIgnoreOnMergeInsertColumns()
        {
            var itemList = LambdaExpressionExtensions.GetMemberPaths(IgnoreOnMergeInsertExpressionValue);

            foreach (var item in itemList)
            {
                var state = new KeyPredicateV { Key = item };
                var columns = Context.SizedColumns.Where(state.MatchesKey);

                foreach (var column in columns)
                {
                    column.IgnoreOnMergeInsert = true;
                }
            }
        }

        /// <summary>
        /// Same pattern as FlagIgnoreOnMergeInsertColumns, but it uses KeyPredicateW and sets
        /// IgnoreOnMergeUpdate from IgnoreOnMergeUpdateExpressionValue.
        /// </summary>
        private void FlagIgnoreOnMergeUpdateColumns()
        {
            var itemList = LambdaExpressionExtensions.GetMemberPaths(IgnoreOnMergeUpdateExpressionValue);

            foreach (var item in itemList)
            {
                var state = new KeyPredicateW { Key = item };
                var columns = Context.SizedColumns.Where(state.MatchesKey);

                foreach (var column in columns)
                {
                    column.IgnoreOnMergeUpdate = true;
                }
            }
        }

        private void ValidateInputOutputExpressions()
        {
            bool isAdded = false;
            Exception exception = null;

            IEnumerable<MemberAccessor> itemList;

            // Both phases read InputOutputExpressionValue. Each phase fails unless its mapping step
            // returns true, and the step's exception, if any, is attached as the inner exception.
            // A false return with no exception produces a null inner exception.
            try
            {
                itemList = LambdaExpressionExtensions.GetMemberPaths(InputOutputExpressionValue);
                isAdded = MapInputColumns(itemList);
            }
            catch (Exception ex)
            {
                exception = ex;
            }

            // The input phase must succeed before the output phase starts, so a failure here
            // leaves the output columns unmapped.
            if (!isAdded)
            {
                throw new Exception("An error occured while resolving ColumnInputOutput expression or name. See the inner exception for details.", exception);
            }


            bool isRemoved = false;
            Exception exception2 = null;

            try
            {
                // The member paths are read again from the same expression rather than reused from
                // the first phase.
                IEnumerable<MemberAccessor> itemList2 = LambdaExpressionExtensions.GetMemberPaths(InputOutputExpressionValue);
                isRemoved = MapOutputColumns(itemList2);
            }
            catch (Exception ex)
            {
                exception2 = ex;
            }

            if (!isRemoved)
            {
                throw new Exception("An error occured while resolving ColumnInputOutput expression or name. See the inner exception for details.", exception2);
            }
        }

        /// <summary>
        /// Maps the member paths of InputExpressionValue through AddInputMappings; a false result
        /// or any exception becomes one wrapped exception.
        /// </summary>
        private void ValidateInputExpression()
        {
            bool isAdded = false;
            Exception exception = null;

            try
            {
                var itemList = LambdaExpressionExtensions.GetMemberPaths(InputExpressionValue);
                isAdded = AddInputMappings(itemList);
            }
            catch (Exception ex)
            {
                exception = ex;
            }

            if (!isAdded)
            {
                throw new Exception("An error occured while resolving ColumnInput expression or name. See the inner exception for details.", exception);
            }
        }

        /// <summary>
        /// Maps the member paths of ColumnOutputExpressionValue through AddOutputMappings, with the
        /// same wrap-on-failure rule as ValidateInputExpression.
        /// </summary>
        private void ValidateOutputExpression()
        {
            bool isOk = false;
            Exception exception = null;

            try
            {
                var itemList = LambdaExpressionExtensions.GetMemberPaths(ColumnOutputExpressionValue);
                isOk = AddOutputMappings(itemList);
            }
            catch (Exception ex)
            {
                exception = ex;
            }

            if (!isOk)
            {
                throw new Exception("An error occured while resolving ColumnOutput expression or name. See the inner exception for details.", exception);
            }
        }

        /// <summary>
        /// Each member path is resolved to a schema column and flagged as a primary key. A name
        /// from ColumnNameOverrides wins, then a single attribute key that starts with the path, then
        /// the column name read from the member, and finally the path text itself.
        /// </summary>
        private void ResolvePrimaryKeys()
        {
            bool isAdded = false;
            Exception exception = null;

            try
            {
                var itemList = LambdaExpressionExtensions.GetMemberPaths(ColumnPrimaryKeyExpressionValue);

                foreach (var item in itemList)
                {
                    var matcher = new PrefixMatcher();
                    var path = item;

                    // The full path text, for example "Address.City", is both the lookup key into
                    // ColumnNameOverrides and the last-resort column name.
                    matcher.Prefix = path.ToString();
                    MemberInfo propertyDeclaringType = path.Members.Last();
                    string propertyValue = null;

                    if (ColumnNameOverrides != null && ColumnNameOverrides.ContainsKey(matcher.Prefix))
                    {
                        propertyValue = ColumnNameOverrides[matcher.Prefix];
                    }
                    else if (ColumnNameOverrides != null && ColumnNameOverrides.Keys.Count(matcher.StartsWithPrefix) == 1)
                    {
                        var newFullPropertyName = ColumnNameOverrides.Keys.Single(matcher.StartsWithPrefixAgain);
                        // The path is rebuilt from the override key, so the accessor created below
                        // refers to that key and not to the expression's original path.
                        path = new MemberAccessor(newFullPropertyName);
                        propertyValue = ColumnNameOverrides[newFullPropertyName];
                    }
                    else
                    {
                        // If the member yields no column name, or that name matches no column, the
                        // path text is tried instead; the FindColumn call below then throws if
                        // that also fails, and the exception is wrapped.
                        if (!TryGetColumnName(propertyDeclaringType, out propertyValue) || !TryFindColumn(propertyValue, Context.IsTempTable, CaseSensitive2, false))
                        {
                            propertyValue = matcher.Prefix;
                        }
                    }

                    var destinationNameSource = Context.Metadata.CreateAccessor(path);

                    Column column = FindColumn(propertyValue, Context.IsTempTable, CaseSensitive2, false);
                    bool exist = false;

                    // An existing mapping counts as the same only when both the schema column and
                    // the accessor text match; the same column reached through another path gets a
                    // new mapping.
                    foreach (var map in Context.ReadOnlyColumns)
                    {
                        if (map.SchemaColumn == column)
                        {
                            if (map.Reference.ToString() == destinationNameSource.ToString())
                            {
                                exist = true;

                                // A mapping that is already a primary key is left alone, so a
                                // repeated key path does not add it to Context.ConvertedColumns
                                // twice.
                                if (map.IsPrimaryKey)
                                {
                                    break;
                                }

                                map.IsPrimaryKey = true;
                                Context.ConvertedColumns.Add(map);
                                break;
                            }
                        }
                    }

                    if (!exist)
                    {
                        // Direction None marks a mapping created only to carry the key; it is
                        // registered in the general lists as well as in Context.ConvertedColumns.
                        var mapping = new ColumnMappingState()
                        {
                            Reference = destinationNameSource,
                            SchemaColumn = column,
                            Direction = ColumnMappingDirectionType.None
                        };

                        // CollationName holds the unescaped schema name, which
                        // ResolveMappedColumns and ResolveMappedColumnsInsensitive later use as
                        // their lookup key.
                        mapping.CollationName = mapping.SchemaColumn.Name;
                        mapping.DbTypeName = mapping.SchemaColumn.EscapedName;
                        mapping.ColumnName = mapping.DbTypeName;
                        mapping.DataTypeName = mapping.SchemaColumn.Alias;

                        Context.SizedColumns.Add(mapping);
                        Context.ReadOnlyColumns.Add(mapping);
                        Context.ConvertedColumns.Add(mapping);
                    }
                }

                isAdded = true;
            }
            catch (Exception ex)
            {
                exception = ex;
            }

            if (!isAdded)
            {
                throw new Exception("An error occured while resolving ColumnPrimaryKey expression or name. See the inner exception for details.", exception);
            }
        }

        /// <summary>
        /// Resolves ColumnSynchronizeDeleteKeySubsetExpressionValue the same way ResolvePrimaryKeys
        /// resolves keys, except that there is no prefix match against override keys and the result
        /// goes into Context.MatchedColumns instead of being flagged IsPrimaryKey.
        /// </summary>
        private void ResolveSynchronizeDeleteKeys()
        {
            bool isOk = false;
            Exception exception = null;

            try
            {
                var itemList = LambdaExpressionExtensions.GetMemberPaths(ColumnSynchronizeDeleteKeySubsetExpressionValue);

                foreach (var path in itemList)
                {
                    var fullPath = path.ToString();

                    MemberInfo propertyDeclaringType = path.Members.Last();
                    string propertyValue = null;

                    if (ColumnNameOverrides != null && ColumnNameOverrides.ContainsKey(fullPath))
                    {
                        propertyValue = ColumnNameOverrides[fullPath];
                    }
                    else
                    {
                        if (!TryGetColumnName(propertyDeclaringType, out propertyValue) || !TryFindColumn(propertyValue, Context.IsTempTable, CaseSensitive2, false))
                        {
                            propertyValue = fullPath;
                        }
                    }

                    var destinationNameSource = Context.Metadata.CreateAccessor(path);

                    Column column = FindColumn(propertyValue, Context.IsTempTable, CaseSensitive2, false);
                    bool exist = false;

                    foreach (var map in Context.ReadOnlyColumns)
                    {
                        if (map.SchemaColumn == column)
                        {
                            if (map.Reference.ToString() == destinationNameSource.ToString())
                            {
                                exist = true;

                                // The Contains check keeps a mapping that several paths select
                                // from being added to Context.MatchedColumns more than once.
                                if (Context.MatchedColumns.Contains(map))
                                {
                                    break;
                                }

                                Context.MatchedColumns.Add(map);
                                break;
                            }
                        }
                    }

                    if (!exist)
                    {
                        var mapping = new ColumnMappingState()
                        {
                            Reference = destinationNameSource,
                            SchemaColumn = column,
                            Direction = ColumnMappingDirectionType.None
                        };

                        mapping.CollationName = mapping.SchemaColumn.Name;
                        mapping.DbTypeName = mapping.SchemaColumn.EscapedName;
                        mapping.ColumnName = mapping.DbTypeName;
                        mapping.DataTypeName = mapping.SchemaColumn.Alias;

                        Context.SizedColumns.Add(mapping);
                        Context.ReadOnlyColumns.Add(mapping);
                        Context.MatchedColumns.Add(mapping);
                    }
                }

                isOk = true;
            }
            catch (Exception ex)
            {
                exception = ex;
            }

            if (!isOk)
            {
                throw new Exception("An error occured while resolving SynchronizeDeletekey expression. See the inner exception for details.", exception);
            }
        }

        private bool HasDestinationExpressionMappings()
        {
            return (Context.DestinationExpressionMappings.Count > 0);
        }

        private bool HasDestinationNameMappings()
        {
            return (Context.DestinationNameMappings.Count > 0);
        }

        private bool HasDestinationOrdinalMappings()
        {
            return (Context.DestinationOrdinalMappings.Count > 0);
        }

        /// <summary>
        /// Returns true when the list is empty, the reverse sense of the three Has methods above.
        /// </summary>
        private bool HasNoCaseInsensitiveMappings()
        {
            return (Context.CaseInsensitiveMappings.Count == 0);
        }

        /// <summary>
        /// Assigns each mapping in Context.CaseSensitiveMappings the schema column whose name
        /// equals its CollationName exactly.
        /// </summary>
        private void ResolveMappedColumns()
        {
            bool isAdded = false;
            Exception exception = null;

            try
            {
                var columns = new Dictionary<string, Column>();

                foreach (var column in Context.SchemaTable.Columns)
                {
                    // Dictionary.Add throws on a duplicate column name, and that exception is
                    // wrapped like a missing column.
                    columns.Add(column.Name, column);
                }

                foreach (var mapping in Context.CaseSensitiveMappings)
                {
                    if (!columns.ContainsKey(mapping.CollationName))
                    {
                        throw new Exception(string.Format("The following column could not be found in the table schema: '{0}'", mapping.CollationName));
                    }

                    mapping.SchemaColumn = columns[mapping.CollationName];
                }

                isAdded = true;
            }
            catch (Exception ex)
            {
                exception = ex;
            }

            if (!isAdded)
            {
                throw new InvalidOperationException("An error occured while resolving a column expression. See the inner exception for details.", exception);
            }
        }

        private void ResolveMappedColumnsInsensitive()
        {
            bool isAdded = false;
            Exception exception = null;

            try
            {
                var columns = new Dictionary<string, Column>();
                var columnsRemove = new HashSet<string>();

                foreach (var column in Context.SchemaTable.Columns)
                {
                    // Names that differ only in case collide here; for example, "Id" and "ID" both
                    // become "id", the first is kept in columns and "id" is recorded in
                    // columnsRemove.
                    string columnLower = column.Name.ToLower_InvariantCulture_Core();

                    if (columns.ContainsKey(columnLower))
                    {
                        columnsRemove.Add(columnLower);
                    }
                    else
                    {
                        columns.Add(columnLower, column);
                    }
                }

                foreach (var mapping in Context.CaseInsensitiveMappings)
                {
                    var columnNameLower = mapping.CollationName.ToLower_InvariantCulture_Core();

                    // A mapping whose lowered name is ambiguous fails even though one candidate
                    // remains in columns, because no single column can be chosen.
                    if (columnsRemove.Contains(columnNameLower))
                    {
                        throw new Exception(string.Format("The following column could not be found or has been found more than once in the table schema: '{0}'", mapping.CollationName));
                    }

                    if (!columns.ContainsKey(columnNameLower))
                    {
                        throw new Exception(string.Format("The following column could not be found or has been found more than once in the table schema: '{0}'", mapping.CollationName));
                    }

                    mapping.SchemaColumn = columns[columnNameLower];
                }

                isAdded = true;
            }
            catch (Exception ex)
            {
                exception = ex;
            }

            if (!isAdded)
            {
                throw new InvalidOperationException("An error occured while resolving a column expression. See the inner exception for details.", exception);
            }
        }

        /// <summary>
        /// Turns any exception from FindColumn into false, and also returns false when FindColumn
        /// returns null.
        /// </summary>
        private bool TryFindColumn(string propertyName, bool hasSmartNamesMatchNames, bool existsExactColumnMatch, bool allowMissingProperty)
        {
            try
            {
                return FindColumn(propertyName, hasSmartNamesMatchNames, existsExactColumnMatch, allowMissingProperty) != null;
            }
            catch
            {
                return false;
            }
        }

        private Column FindColumn(string propertyName, bool hasSmartNamesMatchNames, bool existsExactColumnMatch, bool allowMissingProperty)
        {
            // With UseSmartMatchNames, "Address.City_Name" becomes "AddressCityName"; without it,
            // it becomes "Address_City_Name".
            string propertyNameSmartMatch = (UseSmartMatchNames) ? propertyName.Replace(".", "").Replace("_", "").Replace(" ", "") : propertyName.Replace(".", "_");

            // The three lookups are rebuilt from Context.SchemaTable on every call, and each
            // receives this operation as an argument.
            Dictionary<string, Column> primaryKeys = Context.SchemaTable.GetColumnPrimaryKeySmart(this);
            Dictionary<string, Column> autoincrements = Context.SchemaTable.GetAvailableColumns(this);
            HashSet<string> computedColumns = Context.SchemaTable.GetColumnComputedSmart(this);

            // In this branch primary keys are searched first, by the raw name and then by the
            // converted name, and an unmatched name always throws whatever allowMissingProperty
            // is.
            if (hasSmartNamesMatchNames)
            {
                if (primaryKeys.ContainsKey(propertyName)) { return primaryKeys[propertyName]; }
                if (primaryKeys.ContainsKey(propertyNameSmartMatch)) { return primaryKeys[propertyNameSmartMatch]; }

                if (existsExactColumnMatch)
                {
                    // Only the raw name is looked up in autoincrements here, and a name whose
                    // converted form is a computed column is rejected.
                    if (computedColumns.Contains(propertyNameSmartMatch)) { throw new Exception(BuildMissingColumnMessage(propertyName)); }
                    if (!autoincrements.ContainsKey(propertyName)) { throw new Exception(BuildMissingColumnMessage(propertyName)); }
                    return autoincrements[propertyName];
                }

                throw new Exception(BuildMissingColumnMessage(propertyName));
            }

            // The computed-column check uses the converted name even when the raw name matched.
            if (autoincrements.ContainsKey(propertyName))
            {
                if (computedColumns.Contains(propertyNameSmartMatch)) { throw new Exception(BuildMissingColumnMessage(propertyName)); }
                return autoincrements[propertyName];
            }

            // The converted name is tried only when UseSmartMatchNames is on, since otherwise it
            // is the underscore form used only for the computed check.
            if (UseSmartMatchNames && autoincrements.ContainsKey(propertyNameSmartMatch))
            {
                if (computedColumns.Contains(propertyNameSmartMatch)) { throw new Exception(BuildMissingColumnMessage(propertyName)); }
                return autoincrements[propertyNameSmartMatch];
            }

            // This is the only path that returns null, so callers pass true only when they can
            // handle a missing column.
            if (allowMissingProperty) return null;
            throw new Exception(BuildMissingColumnMessage(propertyName));
        }

        /// <summary>
        /// For a property "Name" on an entity type "Customer" and a target "Customers", this gives
        /// "Missing Column : Name", "On entity : Customer" and "On Table : Customers" on three
        /// lines; either of the last two is left out when it is unknown.
        /// </summary>
        private string BuildMissingColumnMessage(string propertyName)
        {
            string message = "Missing Column : " + propertyName;

            if (EntityType != null)
            {
                message += "\nOn entity : " + EntityType.Name;
            }

            if (!string.IsNullOrEmpty(Context.TargetName))
            {
                message += "\nOn Table : " + Context.TargetName;
            }

            return message;
        }

        /// <summary>
        /// Sets ColumnName and DataTypeName for each mapping in Context.AddedColumns; unlike the
        /// expression and name passes, the fallback here is the unescaped schema name rather than
        /// EscapedName.
        /// </summary>
        private void ApplyMappingNames()
        {
            bool isAdded = false;
            Exception exception = null;

            try
            {
                foreach (var column in Context.AddedColumns)
                {
                    // using custom name mapping since it has been specified
                    column.ColumnName = (string.IsNullOrEmpty(column.Mapping.CustomPropertyName)) ? column.SchemaColumn.Name : column.Mapping.CustomPropertyName;
                    column.DataTypeName = column.SchemaColumn.Alias;
                }

                isAdded = true;
            }
            catch (Exception ex)
            {
                exception = ex;
            }

            if (!isAdded)
            {
                throw new InvalidOperationException("An error occured while resolving mapping by expression. See the inner exception for details.", exception);
            }
        }

        /// <summary>
        /// Resolves each expression mapping in Context.DestinationExpressionMappings, first through
        /// a naming attribute on the expression's type or enum field, then through the member path
        /// when no usable attribute exists or its name fails.
        /// </summary>
        private void ResolveMappingsByAttributes()
        {
            bool isAdded = false;
            Exception exception = null;

            try
            {
                foreach (var column in Context.DestinationExpressionMappings)
                {
                    // When destination and source expressions are the same object that one is
                    // used; otherwise the source expression decides the attributes.
                    LambdaExpression expression = column.Mapping.DestinationExpression == column.Mapping.SourceExpression ? column.Mapping.DestinationExpression : column.Mapping.SourceExpression;
                    Type expressionType = expression.Type;
                    object[] customAttributes;

                    if (!expressionType.IsEnumCore())
                    {
                        customAttributes = expressionType.GetCustomAttributesCore(false)
                            .Where(ColumnMatchCache.AttributePredicates.IsTypeMappingAttribute)
                            .ToArray();
                    }
                    else
                    {
                        // For an enum the attributes sit on the field, whose name is taken as the
                        // text after the last '.' of the expression's string form.
                        var fieldName = expression.ToString().Split('.').Last();
                        customAttributes = expressionType.GetFieldCore(fieldName).GetCustomAttributes(false)
                            .Where(ColumnMatchCache.AttributePredicates.IsFieldMappingAttribute)
                            .ToArray();
                    }

                    // The attribute is used only when exactly one qualifying attribute is present
                    // and its Name property reads as a non-empty string.
                    if (customAttributes.Length == 1)
                    {
                        var attribute = customAttributes[0];
                        PropertyInfo nameProperty = attribute.GetType().GetPropertyCore("Name");

                        if (nameProperty != null)
                        {
                            var nameValue = nameProperty.GetValue(attribute, null);

                            if (nameValue != null)
                            {
                                var attributeName = nameValue.ToString();

                                if (!string.IsNullOrEmpty(attributeName))
                                {
                                    try
                                    {
                                        column.SchemaColumn = FindColumn(attributeName, column.IsNullable, CaseSensitive2, false);
                                        column.CollationName = column.SchemaColumn.Name;
                                        column.DbTypeName = column.SchemaColumn.EscapedName;
                                        column.ColumnName = (string.IsNullOrEmpty(column.Mapping.CustomPropertyName)) ? column.DbTypeName : column.Mapping.CustomPropertyName;
                                        column.DataTypeName = column.SchemaColumn.Alias;
                                        // A successful attribute match skips the path-based lookup
                                        // below; a failing one is swallowed so that the path-based
                                        // lookup is tried instead.
                                        continue;
                                    }
                                    catch (Exception)
                                    {
                                    }
                                }
                            }
                        }
                    }

                    // The same expression-choice rule as above picks the name: the mapping's
                    // Reference text when both expressions match, otherwise the member path of the
                    // source expression.
                    string expressionColumnName = column.Mapping.DestinationExpression == column.Mapping.SourceExpression
                        ? column.Reference.ToString()
                        : LambdaExpressionExtensions.GetMemberPath(column.Mapping.SourceExpression).ToString();

                    column.SchemaColumn = FindColumn(expressionColumnName, column.IsNullable, CaseSensitive2, false);
                    column.CollationName = column.SchemaColumn.Name;
                    column.DbTypeName = column.SchemaColumn.EscapedName;
                    column.ColumnName = (string.IsNullOrEmpty(column.Mapping.CustomPropertyName)) ? column.DbTypeName : column.Mapping.CustomPropertyName;
                    column.DataTypeName = column.SchemaColumn.Alias;
                }

                isAdded = true;
            }
            catch (Exception ex)
            {
                exception = ex;
            }

            if (!isAdded)
            {
                throw new Exception("An error occured while resolving mapping by expression. See the inner exception for details.", exception);
            }
        }

        /// <summary>
        /// Detaches the mapping from every Context list it could be in, so later steps no longer
        /// see it.
        /// </summary>
        private void HandleMissingColumn(ColumnMappingState column)
        {
            // An optional mapping whose column the table lacks takes no part in the operation.
            foreach (var list in new[] { Context.SizedColumns, Context.ConcurrencyColumns, Context.ForeignKeyColumns, Context.DefaultColumns, Context.SourceNameMappings, Context.SourceOrdinalMappings, Context.SourceExpressionMappings, Context.ConstantValueMappings, Context.ValueFactoryMappings, Context.DestinationNameMappings, Context.DestinationOrdinalMappings, Context.DestinationExpressionMappings, Context.FormulaColumns, Context.ConvertedColumns, Context.ReadOnlyColumns })
            {
                list.Remove(column);
            }
        }

        private void ResolveMappingsByName()
        {
            bool isAdded = false;
            Exception exception = null;

            try
            {
                var missingColumns = new List<ColumnMappingState>();

                foreach (var column in Context.DestinationNameMappings)
                {
                    // The last argument, IsDefaultSet, lets FindColumn return null instead of
                    // throwing, so only mappings with IsDefaultSet can be missing from the table.
                    column.SchemaColumn = FindColumn(column.Mapping.DestinationName, column.IsNullable, CaseSensitive2, column.IsDefaultSet);

                    if (column.SchemaColumn == null)
                    {
                        if (column.IsDefaultSet)
                        {
                            // Removal is deferred until after the loop, because
                            // HandleMissingColumn also removes from
                            // Context.DestinationNameMappings, the collection being enumerated.
                            missingColumns.Add(column);
                            continue;
                        }
                    }

                    column.CollationName = column.SchemaColumn.Name;
                    column.DbTypeName = column.SchemaColumn.EscapedName;
                    column.ColumnName = (string.IsNullOrEmpty(column.Mapping.CustomPropertyName)) ? column.DbTypeName : column.Mapping.CustomPropertyName;
                }

                if (missingColumns.Count > 0)
                {
                    // Each collected mapping is removed from all Context lists only after every
                    // name has been resolved.
                    missingColumns.ForEach(HandleMissingColumn);
                }

                isAdded = true;
            }
            catch (Exception ex)
            {
                exception = ex;
            }

            if (!isAdded)
            {
                throw new System.Exception("An error occured while resolving mapping by name. See the inner exception for details", exception);
            }
        }
    }
}
