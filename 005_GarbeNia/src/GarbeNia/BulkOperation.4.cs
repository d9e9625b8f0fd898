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
        /// Every mapping whose destination name equals a member of the identity expression is
        /// flagged. One identity member can therefore flag several mappings.
        /// </summary>
        private void FlagMatchingColumns()
        {
            foreach (var mapPropery in MemberPathExtensions.ToMemberPaths(IdentityExpression))
            {
                foreach (var synchoMap in Context.AllColumnMappings.Where(x => x.DestinationName == mapPropery.Name))
                {
                    synchoMap.IsExcludeCheck = true;
                }
            }
        }

        /// <summary>
        /// The same expression is parsed twice, once to register inputs and once to register
        /// outputs. Each pass reports its own failure, and a false result without an exception
        /// still throws with a null inner exception.
        /// </summary>
        private void ValidateColumnInputOutput()
        {
            var ok = false;
            Exception oops = null;
            IEnumerable<MemberAccessor> _columnExpression;
            try
            {
                _columnExpression = MemberPathExtensions.ToMemberPaths(ColumnInputOutputExpression2);
                ok = AddInputMappings2(_columnExpression);
            }
            catch (Exception ex1)
            {
                oops = ex1;
            }
            if (!ok)
                throw new Exception("An error occured while resolving ColumnInputOutput expression or name. See the inner exception for details.", oops);

            var ok2 = false;
            Exception oops2 = null;
            try
            {
                IEnumerable<MemberAccessor> _columnExpression2 = MemberPathExtensions.ToMemberPaths(ColumnInputOutputExpression2);
                ok2 = AddOutputMappings2(_columnExpression2);
            }
            catch (Exception ex1)
            {
                oops2 = ex1;
            }
            if (!ok2)
                throw new Exception("An error occured while resolving ColumnInputOutput expression or name. See the inner exception for details.", oops2);
        }

        private void ValidateColumnInput()
        {
            var ok = false;
            Exception oops = null;
            try
            {
                var _columnExpression = MemberPathExtensions.ToMemberPaths(ColumnInputExpression2);
                ok = AddInputPropertyMappings(_columnExpression);
            }
            catch (Exception ex1)
            {
                oops = ex1;
            }
            if (!ok)
                throw new Exception("An error occured while resolving ColumnInput expression or name. See the inner exception for details.", oops);
        }
        private void ValidateColumnOutput()
        {
            var ok = false;
            Exception oops = null;
            try
            {
                var _columnExpression = MemberPathExtensions.ToMemberPaths(ColumnOutputExpression);
                ok = AddOutputPropertyMappings(_columnExpression);
            }
            catch (Exception ex1)
            {
                oops = ex1;
            }
            if (!ok)
                throw new Exception("An error occured while resolving ColumnOutput expression or name. See the inner exception for details.", oops);
        }

        private void ResolvePrimaryKeys()
        {
            MemberInfo propertyInfo = default(MemberInfo);
            Column c = default(Column);
            var columnFound = false;

            var ok = false;
            Exception oops = null;
            try
            {
                foreach (var item in MemberPathExtensions.ToMemberPaths(PrimaryKeyExpression))
                {
                    var entry = item;
                    var mapColumName = entry.ToString();
                    propertyInfo = entry.Members.Last();
                    string name = null;
                    if (_dicMatchColumns != null && _dicMatchColumns.ContainsKey(mapColumName))
                        name = _dicMatchColumns[mapColumName];
                    else if (_dicMatchColumns != null && _dicMatchColumns.Keys.Count(x => IsMatchingColumnKey(x, mapColumName)) == 1)
                    {
                        var matchingKey = _dicMatchColumns.Keys.Single(x => IsMatchingColumnKey(x, mapColumName));
                        entry = new MemberAccessor(matchingKey);
                        name = _dicMatchColumns[matchingKey];
                    }
                    else if (TryGetColumnAttributeName(propertyInfo, out name) == false || TryResolveColumn(name, Context.UseSmartMatchNames, CaseSensitive2, false) == false)
                        name = mapColumName;

                    var valueEntry = Context.AccessorFactory.GetAccessor(entry);
                    c = FindColumn(name, Context.UseSmartMatchNames, CaseSensitive2, false);

                    columnFound = false;
                    // loop on existing mapping
                    foreach (var colMatch in Context.MappingColumnList)
                    {
                        // Existing mappings are matched on both column identity and accessor path,
                        // so the same column reached through a different member becomes a separate
                        // mapping.
                        if (colMatch.Column == c && colMatch.Value.ToString() == valueEntry.ToString())
                        {
                            columnFound = true;
                            // This guard keeps a column that appears twice in the key expression
                            // from being added to PrimaryKeyColumnList twice.
                            if (!colMatch.IsPrimaryKey)
                            {
                                colMatch.IsPrimaryKey = true;
                                Context.PrimaryKeyColumnList.Add(colMatch);
                                break;
                            }
                            break;
                        }
                    }

                    // Add a new mapping
                    if (!columnFound)
                    {
                        // Direction None marks a mapping created only to serve as a key, not as
                        // mapped input or output.
                        var column = new ColumnMapping2 { Value = valueEntry, Column = c, Direction = ColumnMappingDirectionType.None };
                        column.DestinationName = column.Column.Name;
                        column.DestinationEscapedName = column.Column.EscapedName;
                        column.TargetName = column.DestinationEscapedName;
                        column.Collation = column.Column.Collation;

                        Context.AllColumnMappings.Add(column);

                        // When missing columns must throw, a key-only mapping is kept out of
                        // MappingColumnList. It is still recorded in AllColumnMappings and used as
                        // a key.
                        if (!ThrowIfMissingColumn)
                            Context.MappingColumnList.Add(column);

                        Context.PrimaryKeyColumnList.Add(column);
                    }
                }

                ok = true;
            }
            catch (Exception ex1)
            {
                oops = ex1;
            }
            if (!ok)
                throw new Exception("An error occured while resolving ColumnPrimaryKey expression or name. See the inner exception for details.", oops);
        }
        private void ResolveSynchronizeDeleteKeys()
        {
            var ok = false;
            Exception oops = null;
            try
            {
                foreach (var entry in MemberPathExtensions.ToMemberPaths(SynchronizeDeleteKeyExpression))
                {
                    var mapColumName = entry.ToString();
                    var propertyInfo = entry.Members.Last();
                    string name = null;
                    // Unlike primary keys, there is no loose key match here. Only an exact
                    // configured name, then the attribute, then the member path are tried.
                    if (_dicMatchColumns != null && _dicMatchColumns.ContainsKey(mapColumName))
                        name = _dicMatchColumns[mapColumName];
                    else if (TryGetColumnAttributeName(propertyInfo, out name) == false || TryResolveColumn(name, Context.UseSmartMatchNames, CaseSensitive2, false) == false)
                        name = mapColumName;

                    var valueEntry = Context.AccessorFactory.GetAccessor(entry);
                    var c = FindColumn(name, Context.UseSmartMatchNames, CaseSensitive2, false);

                    var columnFound = false;
                    // loop on existing mapping
                    foreach (var colMatch in Context.MappingColumnList)
                    {
                        if (colMatch.Column == c && colMatch.Value.ToString() == valueEntry.ToString())
                        {
                            columnFound = true;
                            // The Contains check keeps the delete-key list free of duplicates when
                            // a member is listed more than once.
                            if (!Context.SynchronizeDestroyColumnList.Contains(colMatch))
                            {
                                Context.SynchronizeDestroyColumnList.Add(colMatch);
                                break;
                            }
                            break;
                        }
                    }

                    // Add a new mapping
                    if (!columnFound)
                    {
                        var column = new ColumnMapping2 { Value = valueEntry, Column = c, Direction = ColumnMappingDirectionType.None };
                        column.DestinationName = column.Column.Name;
                        column.DestinationEscapedName = column.Column.EscapedName;
                        column.TargetName = column.DestinationEscapedName;
                        column.Collation = column.Column.Collation;

                        Context.AllColumnMappings.Add(column);

                        if (!ThrowIfMissingColumn)
                            Context.MappingColumnList.Add(column);

                        Context.SynchronizeDestroyColumnList.Add(column);
                    }
                }

                ok = true;
            }
            catch (Exception ex1)
            {
                oops = ex1;
            }
            if (!ok)
                throw new Exception("An error occured while resolving SynchronizeDeletekey expression. See the inner exception for details.", oops);
        }


        private bool HasExpressionMappings()
        {
            // True when at least one mapping was declared by expression; the name and ordinal
            // checks below work the same way.
            return (Context.MatchingColumnExpressionList.Count > 0);
        }
        private bool HasNameMappings()
        {
            return (Context.MatchingColumnNameList.Count > 0);
        }
        private bool HasOrdinalMappings()
        {
            return (Context.MatchingColumnOrdinalList.Count > 0);
        }

        /// <summary>
        /// True when no column mappings have been declared at all.
        /// </summary>
        private bool IsColumnListEmpty()
        {
            return (Context.ColumnList.Count == 0);
        }

        private void ResolveMappingsByColumn()
        {
            var ok = false;
            Exception oops = null;

            try
            {
                var columnByExpression = new Dictionary<string, Column>();

                // Add throws on a repeated column name, so a schema with duplicate names fails
                // here before any compare column is resolved.
                foreach (var column in Context.DescriptiveTable.Columns)
                {
                    columnByExpression.Add(column.Name, column);
                }

                foreach (var item in Context.SynchronizeCompareColumns)
                {
                    if (columnByExpression.ContainsKey(item.DestinationName) == false)
                    {
                        throw new Exception(String.Format("The following column could not be found in the table schema: '{0}'", item.DestinationName));
                    }
                    else
                    {
                        item.Column = columnByExpression[item.DestinationName];
                    }
                }

                ok = true;
            }
            catch (Exception ex1)
            {
                oops = ex1;
            }

            if (!ok)
                throw new InvalidOperationException("An error occured while resolving a column expression. See the inner exception for details.", oops);
        }

        private void ResolveMappingsByLowerCaseName()
        {
            var ok = false;
            Exception oops = null;

            try
            {
                var columnByExpression = new Dictionary<string, Column>();
                var duplicatedColumn = new HashSet<string>();

                foreach (var column in Context.DescriptiveTable.Columns)
                {
                    // Names that collide after invariant lowercasing, such as "Id" and "ID", are
                    // recorded as duplicates. Any mapping to one of them throws instead of binding
                    // to whichever came first.
                    var columnName = column.Name.ToLower_InvariantCulture_Core();
                    if (columnByExpression.ContainsKey(columnName))
                    {
                        duplicatedColumn.Add(columnName);
                    }
                    else
                    {
                        columnByExpression.Add(columnName, column);
                    }
                }

                foreach (var item in Context.ColumnList)
                {
                    var itemName = item.DestinationName.ToLower_InvariantCulture_Core();
                    if (duplicatedColumn.Contains(itemName))
                    {
                        throw new Exception(String.Format("The following column could not be found or has been found more than once in the table schema: '{0}'", item.DestinationName));
                    }
                    else if (columnByExpression.ContainsKey(itemName) == false)
                    {
                        throw new Exception(String.Format("The following column could not be found or has been found more than once in the table schema: '{0}'", item.DestinationName));
                    }
                    else
                    {
                        item.Column = columnByExpression[itemName];
                    }
                }

                ok = true;
            }
            catch (Exception ex1)
            {
                oops = ex1;
            }

            if (!ok)
                throw new InvalidOperationException("An error occured while resolving a column expression. See the inner exception for details.", oops);
        }

        /// <summary>
        /// This turns every lookup failure, including ambiguity, into false, so callers can fall
        /// back to another name instead of aborting.
        /// </summary>
        private bool TryResolveColumn(string name, bool useSmartMatchNames, bool recurseParent, bool returnNullIfMissing)
        {
            try
            {
                return FindColumn(name, useSmartMatchNames, recurseParent, returnNullIfMissing) != null;
            }
            catch
            {
                return false;
            }
        }

        private Column FindColumn(string name, bool useSmartMatchNames, bool recurseParent, bool returnNullIfMissing)
        {
            // The normalized name follows the instance-wide UseSmartMatchNames setting, not the
            // useSmartMatchNames argument. With it on, "Address.Zip_Code" becomes
            // "AddressZipCode"; with it off, the dots become underscores, giving
            // "Address_Zip_Code".
            string smartMatchName = UseSmartMatchNames ? name.Replace(".", "").Replace("_", "").Replace(" ", "") : name.Replace(".", "_");


            Dictionary<string, Column> prefixMatchColumns;
            Dictionary<string, Column> smartMatchColumns;
            HashSet<string> duplicationList;

            prefixMatchColumns = Context.DescriptiveTable.ListPrefixMatchColumn(this);
            smartMatchColumns = Context.DescriptiveTable.ListPrefixSmartMatchColumn(this);
            duplicationList = Context.DescriptiveTable.ListPrefixSmartMatchDuplication(this);


            // The argument only picks the lookup order. Exact and normalized prefix matches come
            // first, then, only when recurseParent is set, the smart-match table. Without
            // recurseParent, a miss always throws, whatever returnNullIfMissing says.
            if (useSmartMatchNames)
            {
                if (prefixMatchColumns.ContainsKey(name))
                    return prefixMatchColumns[name];
                if (prefixMatchColumns.ContainsKey(smartMatchName))
                    return prefixMatchColumns[smartMatchName];

                if (recurseParent)
                {
                    // A normalized name that several columns share counts as missing, so no column
                    // is picked arbitrarily. The message is the same one used for a truly missing
                    // column.
                    if (duplicationList.Contains(smartMatchName)) throw new Exception(BuildMissingColumnMessage(name));
                    if (!smartMatchColumns.ContainsKey(name)) throw new Exception(BuildMissingColumnMessage(name));

                    return smartMatchColumns[name];
                }

                throw new Exception(BuildMissingColumnMessage(name));
            }


            if (smartMatchColumns.ContainsKey(name))
            {
                // Even an exact hit in the smart-match table is rejected when its normalized form
                // is ambiguous.
                if (duplicationList.Contains(smartMatchName)) throw new Exception(BuildMissingColumnMessage(name));

                return smartMatchColumns[name];
            }

            if (UseSmartMatchNames && smartMatchColumns.ContainsKey(smartMatchName))
            {

                if (duplicationList.Contains(smartMatchName)) throw new Exception(BuildMissingColumnMessage(name));

                return smartMatchColumns[smartMatchName];
            }

            // This is the only path that returns null. Every other miss or ambiguity throws, so
            // callers passing false may dereference the result.
            if (returnNullIfMissing)
                return null;

            throw new Exception(BuildMissingColumnMessage(name));
        }

        /// <summary>
        /// The entity and table lines are appended only when known, so the message may be just the
        /// column name.
        /// </summary>
        private string BuildMissingColumnMessage(string name)
        {
            string message = "Missing Column : " + name;
            if (ElementType != null)
                message += "\nOn entity : " + ElementType.Name;
            if (!string.IsNullOrEmpty(Context.TableName))
                message += "\nOn Table : " + Context.TableName;

            return message;
        }



        private void ApplyMappingNames()
        {
            var ok = false;
            Exception oops = null;
            try
            {
                foreach (var item in Context.ExplicitMatchingList)
                {
                    // With no alias, the raw column name is used here, while the other resolvers
                    // use the escaped name.
                    item.TargetName = String.IsNullOrEmpty((item.Mapping.DestinationAlias)) ? item.Column.Name : item.Mapping.DestinationAlias;
                    item.Collation = item.Column.Collation;
                }
                ok = true;
            }
            catch (Exception ex1)
            {
                oops = ex1;
            }
            if (!ok)
                throw new InvalidOperationException("An error occured while resolving mapping by expression. See the inner exception for details.", oops);
        }
        private void ResolveMappingsByAttribute()
        {
            var ok = false;
            Exception oops = null;
            try
            {
                foreach (var item in Context.MatchingColumnExpressionList)
                {
                    // Reference equality means no separate destination was given, so the source
                    // expression doubles as the destination.
                    var expression = (object)item.Mapping.SourceExpression == (object)item.Mapping.DestinationExpression ? item.Mapping.SourceExpression : item.Mapping.DestinationExpression;
                    var expressionType = expression.Type;
                    // For enum-typed expressions, the attribute is read from the enum field named
                    // by the last path segment, not from the type.
                    var attributes = !expressionType.IsEnumCore() ? expressionType.GetCustomAttributesCore(false).Where(x => x.GetType() == typeof(MappingAttribute)).ToArray()
                        : expressionType.GetFieldCore(expression.ToString().Split('.').Last()).GetCustomAttributes(false).Where(x => x.GetType() == typeof(MappingAttribute)).ToArray();

                    // Only a single MappingAttribute is honoured. Zero or several attributes fall
                    // back to name matching from the expression path.
                    if (attributes.Length == 1)
                    {
                        var attribute = attributes[0];
                        var nameProperty = attribute.GetType().GetPropertyCore("Name");
                        if (nameProperty != null)
                        {
                            var nameObject = nameProperty.GetValue(attribute, null);
                            if (nameObject != null)
                            {
                                var name = nameObject.ToString();
                                if (!String.IsNullOrEmpty(name))
                                {
                                    try
                                    {
                                        item.Column = FindColumn(name, item.UseSmartMatchNames, CaseSensitive2, false);
                                        item.DestinationName = item.Column.Name;
                                        item.DestinationEscapedName = item.Column.EscapedName;
                                        item.TargetName = String.IsNullOrEmpty((item.Mapping.DestinationAlias)) ? item.DestinationEscapedName : item.Mapping.DestinationAlias;
                                        item.Collation = item.Column.Collation;
                                        continue;
                                    }
                                    catch (Exception)
                                    {
                                    }
                                }
                            }
                        }
                    }

                    var itemExpressionPropertyName = (object)item.Mapping.SourceExpression == (object)item.Mapping.DestinationExpression ? item.Value.ToString() : MemberPathExtensions.ToMemberPath(item.Mapping.DestinationExpression).ToString();
                    item.Column = FindColumn(itemExpressionPropertyName, item.UseSmartMatchNames, CaseSensitive2, false);
                    item.DestinationName = item.Column.Name;
                    item.DestinationEscapedName = item.Column.EscapedName;
                    item.TargetName = String.IsNullOrEmpty((item.Mapping.DestinationAlias)) ? item.DestinationEscapedName : item.Mapping.DestinationAlias;
                    item.Collation = item.Column.Collation;
                }
                ok = true;
            }
            catch (Exception ex1)
            {
                oops = ex1;
            }
            if (!ok)
                throw new Exception("An error occured while resolving mapping by expression. See the inner exception for details.", oops);
        }
        private void ResolveMappingsByName()
        {
            var ok = false;
            Exception oops = null;
            try
            {
                var toRemove = new List<ColumnMapping2>();

                foreach (var item in Context.MatchingColumnNameList)
                {

                    item.Column = FindColumn(item.Mapping.DestinationName, item.UseSmartMatchNames, CaseSensitive2, item.RecurseFindForeignKey);
                    // A null column can only come back when RecurseFindForeignKey allowed a null
                    // result. Such entries are collected and dropped after the loop, because
                    // removing them during the foreach would invalidate the enumerator.
                    if (item.Column != null || item.RecurseFindForeignKey == false)
                    {
                        item.DestinationName = item.Column.Name;
                        item.DestinationEscapedName = item.Column.EscapedName;
                        item.TargetName = String.IsNullOrEmpty((item.Mapping.DestinationAlias)) ? item.DestinationEscapedName : item.Mapping.DestinationAlias;
                    }
                    else
                    {
                        toRemove.Add(item);
                    }
                }

                if (toRemove.Count > 0)
                {
                    toRemove.ForEach(x => Context.MatchingColumnNameList.Remove(x));
                }
                ok = true;
            }
            catch (Exception ex1)
            {
                oops = ex1;
            }
            if (!ok)
                throw new Exception("An error occured while resolving mapping by name. See the inner exception for details", oops);
        }
        private void ResolveMappingsByOrdinal()
        {
            var ok = false;
            Exception oops = null;
            try
            {
                foreach (var item in Context.MatchingColumnOrdinalList)
                {
                    // An out-of-range ordinal throws from the indexer and is reported as a
                    // mapping-by-ordinal error.
                    item.Column = Context.DescriptiveTable.Columns[item.Mapping.DestinationOrdinal];
                    item.DestinationName = item.Column.Name;
                    item.DestinationEscapedName = item.Column.EscapedName;
                    item.TargetName = String.IsNullOrEmpty((item.Mapping.DestinationAlias)) ? item.DestinationEscapedName : item.Mapping.DestinationAlias;
                    item.Collation = item.Column.Collation;
                }
                ok = true;
            }
            catch (Exception ex1)
            {
                oops = ex1;
            }
            if (!ok)
                throw new InvalidOperationException("An error occured while resolving mapping by ordinal. See the inner exception for details.", oops);
        }

    }
}
