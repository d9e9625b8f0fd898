/*
 * Binds user column mappings to columns of the destination table and fills in each mapping's
 * destination name, escaped name, staging name and collation. Key expressions (primary key and
 * delete subset) reuse a matching entry of Context.InputMappings, or else create a key-only
 * mapping and add it to Context.Mappings and the key list. Expression, name and ordinal mappings
 * are resolved through FindColumn or the table's column list, then read by the name and collation
 * steps. FindColumn does name matching through lookups that Context.Table supplies; it can use
 * exact, normalized and ignore-case forms. Each resolving step catches its own failure and
 * rethrows a general message with the cause as inner exception.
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
        /// Every mapping whose destination name equals a member of the staging table formula
        /// expression is flagged. One member can therefore flag several mappings.
        /// </summary>
        private void FlagMatchingColumns()
        {
            // Each member path of the staging formula is turned into its string form and compared
            // with ==, which is ordinal and case-sensitive, so a mapping named "customerid" is not
            // flagged by a path "CustomerID".
            foreach (var mapPropery in MemberPathExtensions.ToMemberPaths(LambdaColumnStagingTableFormulaExpression))
            {
                // The flag is only ever set to true here; mappings with no matching member keep
                // whatever value they had.
                foreach (var synchoMap in Context.Mappings.Where(x => x.DestinationName == mapPropery.ToString()))
                {
                    synchoMap.UseStagingTableFormula = true;
                }
            }
        }

        /// <summary>
        /// The input step runs first and a failure there stops before any output mapping is added;
        /// the expression is converted again for the output step rather than reusing the first
        /// result.
        /// </summary>
        private void ValidateColumnInputOutput()
        {
            // ok stays false both when a step throws and when the Add method returns false; in the
            // second case the wrapping exception has a null inner exception.
            var ok = false;
            Exception oops = null;
            IEnumerable<MemberAccessor> _columnExpression;
            try
            {
                _columnExpression = MemberPathExtensions.ToMemberPaths(LambdaInputOutputExpression);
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
                IEnumerable<MemberAccessor> _columnExpression2 = MemberPathExtensions.ToMemberPaths(LambdaInputOutputExpression);
                ok2 = AddOutputMappings2(_columnExpression2);
            }
            catch (Exception ex1)
            {
                oops2 = ex1;
            }
            if (!ok2)
                throw new Exception("An error occured while resolving ColumnInputOutput expression or name. See the inner exception for details.", oops2);
        }

        /// <summary>
        /// Same wrapping pattern for the input-only expression: a false result from
        /// AddInputPropertyMappings fails just like a thrown exception.
        /// </summary>
        private void ValidateColumnInput()
        {
            var ok = false;
            Exception oops = null;
            try
            {
                var _columnExpression = MemberPathExtensions.ToMemberPaths(LambdaInputExpression);
                ok = AddInputPropertyMappings(_columnExpression);
            }
            catch (Exception ex1)
            {
                oops = ex1;
            }
            if (!ok)
                throw new Exception("An error occured while resolving ColumnInput expression or name. See the inner exception for details.", oops);
        }
        /// <summary>
        /// Output-only counterpart, reading ColumnOutputExpression and adding output property
        /// mappings.
        /// </summary>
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

        /// <summary>
        /// Resolves each member of the primary key expression to a destination column and marks the
        /// mapping used for it as a key, reusing an existing input mapping when one already reads
        /// the same member into the same column.
        /// </summary>
        private void ResolvePrimaryKeys()
        {
            // These locals are declared once but reassigned on every pass, so nothing carries over
            // between key members.
            MemberInfo propertyInfo = default(MemberInfo);
            Column c = default(Column);
            var columnFound = false;

            var ok = false;
            Exception oops = null;
            try
            {
                foreach (var item in MemberPathExtensions.ToMemberPaths(LambdaPrimaryKeyExpression))
                {
                    var entry = item;
                    var mapColumName = entry.ToString();
                    // The last member of the path carries the column attribute, e.g. Zip for a
                    // path Address.Zip.
                    propertyInfo = entry.Members.Last();
                    string name = null;
                    // The destination name is chosen in order: an exact ColumnMap key, then a
                    // single ColumnMap key equal ignoring case, then a column attribute name that
                    // resolves to a table column, and finally the member path text itself.
                    if (ColumnMap != null && ColumnMap.ContainsKey(mapColumName))
                        name = ColumnMap[mapColumName];
                    else if (ColumnMap != null && ColumnMap.Keys.Count(x => IsMatchingColumnKey(x, mapColumName)) == 1)
                    {
                        // Count == 1 guarantees Single cannot throw; with keys "Id" and "ID" and a
                        // path "id", neither matches exactly and both match ignoring case, so this
                        // branch is skipped and the attribute or path is used.
                        var matchingKey = ColumnMap.Keys.Single(x => IsMatchingColumnKey(x, mapColumName));
                        // The entry is rebuilt from the map key, so the accessor below, and the
                        // comparison with existing mappings, use the key's spelling instead of the
                        // expression's.
                        entry = new MemberAccessor(matchingKey);
                        name = ColumnMap[matchingKey];
                    }
                    else if (TryGetColumnAttributeName(propertyInfo, out name) == false || TryResolveColumn(name, Context.IsDestinationCaseSensitive, IgnoreCaseFallback, false) == false)
                        name = mapColumName;

                    // The accessor's string form is what identifies an existing input mapping in
                    // the loop below.
                    var valueEntry = Context.Iterator.AsAccessor(entry);
                    // returnNullIfMissing is false, so an unknown name throws here and aborts the
                    // whole key resolution; a name taken from ColumnMap is not checked beforehand.
                    c = FindColumn(name, Context.IsDestinationCaseSensitive, IgnoreCaseFallback, false);

                    columnFound = false;
                    // loop on existing mapping
                    foreach (var colMatch in Context.InputMappings)
                    {
                        // An existing mapping matches only when it targets the same column and its
                        // accessor text is identical; the first match ends the search, so later
                        // duplicates in InputMappings are never marked.
                        if (colMatch.DestinationColumn == c && colMatch.Accessor.ToString() == valueEntry.ToString())
                        {
                            columnFound = true;
                            // This guard keeps a column that appears twice in the key expression
                            // from being added to PrimaryKeyMappings twice.
                            if (!colMatch.IsPrimaryKey)
                            {
                                colMatch.IsPrimaryKey = true;
                                Context.PrimaryKeyMappings.Add(colMatch);
                                break;
                            }
                            break;
                        }
                    }

                    // Add a new mapping
                    if (!columnFound)
                    {
                        // A key-only mapping copies name, escaped name and collation from the
                        // resolved column, and its staging name is the escaped destination name.
                        var column = new ColumnMapping2 { Accessor = valueEntry, DestinationColumn = c, Direction = ColumnMappingDirectionType.None };
                        column.DestinationName = column.DestinationColumn.Name;
                        column.DestinationEscapedName = column.DestinationColumn.EscapedName;
                        column.StagingName = column.DestinationEscapedName;
                        column.Collation = column.DestinationColumn.Collation;

                        // The new mapping always joins Context.Mappings, whichever way the
                        // InputMappings choice below goes.
                        Context.Mappings.Add(column);

                        // When missing columns must throw, a key-only mapping is kept out of
                        // InputMappings. It is still recorded in Mappings and used as
                        // a key.
                        if (!ThrowIfMissingColumn)
                            Context.InputMappings.Add(column);

                        // The key list gets the new mapping in both cases, so it can hold a
                        // mapping that InputMappings does not.
                        Context.PrimaryKeyMappings.Add(column);
                    }
                }

                // ok is set only after every key member resolved; one failure leaves earlier keys
                // already flagged and added.
                ok = true;
            }
            catch (Exception ex1)
            {
                oops = ex1;
            }
            if (!ok)
                throw new Exception("An error occured while resolving ColumnPrimaryKey expression or name. See the inner exception for details.", oops);
        }
        /// <summary>
        /// Works like ResolvePrimaryKeys for the delete key subset, but without the ignore-case
        /// ColumnMap fallback and without setting IsPrimaryKey; membership in the subset list is
        /// what records the key.
        /// </summary>
        private void ResolveSynchronizeDeleteKeys()
        {
            var ok = false;
            Exception oops = null;
            try
            {
                foreach (var entry in MemberPathExtensions.ToMemberPaths(LambdaSynchronizeDeleteKeySubsetExpression))
                {
                    var mapColumName = entry.ToString();
                    var propertyInfo = entry.Members.Last();
                    string name = null;
                    if (ColumnMap != null && ColumnMap.ContainsKey(mapColumName))
                        name = ColumnMap[mapColumName];
                    else if (TryGetColumnAttributeName(propertyInfo, out name) == false || TryResolveColumn(name, Context.IsDestinationCaseSensitive, IgnoreCaseFallback, false) == false)
                        name = mapColumName;

                    var valueEntry = Context.Iterator.AsAccessor(entry);
                    var c = FindColumn(name, Context.IsDestinationCaseSensitive, IgnoreCaseFallback, false);

                    var columnFound = false;
                    // loop on existing mapping
                    foreach (var colMatch in Context.InputMappings)
                    {
                        if (colMatch.DestinationColumn == c && colMatch.Accessor.ToString() == valueEntry.ToString())
                        {
                            columnFound = true;
                            // A list Contains check stands in for the IsPrimaryKey flag, so a
                            // member named twice in the subset expression adds its mapping only
                            // once.
                            if (!Context.SynchronizeDeleteKeySubsetMappings.Contains(colMatch))
                            {
                                Context.SynchronizeDeleteKeySubsetMappings.Add(colMatch);
                                break;
                            }
                            break;
                        }
                    }

                    // Add a new mapping
                    if (!columnFound)
                    {
                        // Built the same way as a key-only primary key mapping, with Direction
                        // None and names copied from the resolved column.
                        var column = new ColumnMapping2 { Accessor = valueEntry, DestinationColumn = c, Direction = ColumnMappingDirectionType.None };
                        column.DestinationName = column.DestinationColumn.Name;
                        column.DestinationEscapedName = column.DestinationColumn.EscapedName;
                        column.StagingName = column.DestinationEscapedName;
                        column.Collation = column.DestinationColumn.Collation;

                        Context.Mappings.Add(column);

                        // Same rule as for primary keys: with ThrowIfMissingColumn set, the new
                        // mapping stays out of InputMappings but still acts as a subset key.
                        if (!ThrowIfMissingColumn)
                            Context.InputMappings.Add(column);

                        Context.SynchronizeDeleteKeySubsetMappings.Add(column);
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


        /// <summary>
        /// Each of these checks reports whether a kind of user mapping exists by the count of its
        /// destination list.
        /// </summary>
        private bool HasExpressionMappings()
        {
            return (Context.DestinationExpressionMappings.Count > 0);
        }
        private bool HasNameMappings()
        {
            return (Context.DestinationNameMappings.Count > 0);
        }
        private bool HasOrdinalMappings()
        {
            return (Context.DestinationOrdinalMappings.Count > 0);
        }

        /// <summary>
        /// True when no mapping of any kind has been added to Context.Mappings.
        /// </summary>
        private bool IsColumnListEmpty()
        {
            return (Context.Mappings.Count == 0);
        }

        /// <summary>
        /// Binds each mapping by an exact, case-sensitive match of DestinationName against column
        /// names; only DestinationColumn is set, names and collation are left as they are.
        /// </summary>
        private void ResolveMappingsByColumn()
        {
            var ok = false;
            Exception oops = null;

            try
            {
                // The default string comparer is ordinal and case-sensitive, so "Id" and "ID" can
                // both be keys.
                var columnByExpression = new Dictionary<string, Column>();

                foreach (var column in Context.Table.Columns)
                {
                    // Dictionary.Add throws on a repeated column name; that exception is caught
                    // below and wrapped like a missing column.
                    columnByExpression.Add(column.Name, column);
                }

                foreach (var item in Context.Mappings)
                {
                    // The first unknown name stops the loop; mappings before it already have their
                    // column assigned.
                    if (columnByExpression.ContainsKey(item.DestinationName) == false)
                    {
                        throw new Exception(String.Format("The following column could not be found in the table schema: '{0}'", item.DestinationName));
                    }
                    else
                    {
                        item.DestinationColumn = columnByExpression[item.DestinationName];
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
        /// Same binding as ResolveMappingsByColumn, but both sides are lowered with the invariant
        /// culture before comparing.
        /// </summary>
        private void ResolveMappingsByLowerCaseName()
        {
            var ok = false;
            Exception oops = null;

            try
            {
                var columnByExpression = new Dictionary<string, Column>();
                var duplicatedColumn = new HashSet<string>();

                foreach (var column in Context.Table.Columns)
                {
                    var columnName = column.Name.ToLower_InvariantCulture_Core();
                    if (columnByExpression.ContainsKey(columnName))
                    {
                        // The first column of a colliding pair stays in the dictionary, but the
                        // lowered name is recorded here so any mapping that uses it is refused.
                        duplicatedColumn.Add(columnName);
                    }
                    else
                    {
                        columnByExpression.Add(columnName, column);
                    }
                }

                foreach (var item in Context.Mappings)
                {
                    var itemName = item.DestinationName.ToLower_InvariantCulture_Core();
                    // Example: columns "Code" and "CODE" both lower to "code", so a mapping named
                    // "Code" throws here even though one column matches it exactly.
                    if (duplicatedColumn.Contains(itemName))
                    {
                        throw new Exception(String.Format("The following column could not be found or has been found more than once in the table schema: '{0}'", item.DestinationName));
                    }
                    else if (columnByExpression.ContainsKey(itemName) == false)
                    {
                        // A name missing from the table gets the same message as an ambiguous one.
                        throw new Exception(String.Format("The following column could not be found or has been found more than once in the table schema: '{0}'", item.DestinationName));
                    }
                    else
                    {
                        item.DestinationColumn = columnByExpression[itemName];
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
        /// True when a ColumnMap key names the member path ignoring case, e.g. "customerid" for
        /// "CustomerID": the fallback when no key matches the path exactly.
        /// </summary>
        private static bool IsMatchingColumnKey(string key, string path)
        {
            // OrdinalIgnoreCase compares without regard to culture, so "customerid" matches
            // "CustomerID".
            return string.Equals(key, path, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns false both when FindColumn throws and when it returns null, so callers use it as
        /// a plain yes/no test of a name.
        /// </summary>
        private bool TryResolveColumn(string name, bool caseSensitive, bool fallBackToIgnoreCase, bool returnNullIfMissing)
        {
            try
            {
                return FindColumn(name, caseSensitive, fallBackToIgnoreCase, returnNullIfMissing) != null;
            }
            catch
            {
                return false;
            }
        }

        private Column FindColumn(string name, bool caseSensitive, bool fallBackToIgnoreCase, bool returnNullIfMissing)
        {
            // The normalized name follows the instance-wide UseSmartMatchNames setting, not the
            // caseSensitive argument. With it on, "Address.Zip_Code" becomes
            // "AddressZipCode"; with it off, the dots become underscores, giving
            // "Address_Zip_Code".
            string smartMatchName = UseSmartMatchNames ? name.Replace(".", "").Replace("_", "").Replace(" ", "") : name.Replace(".", "_");


            Dictionary<string, Column> columnsByName;
            Dictionary<string, Column> columnsByNameIgnoreCase;
            HashSet<string> caseDuplicateNames;

            // All three lookups come from Context.Table with this operation passed in; a name in
            // caseDuplicateNames makes every ignore-case match below throw.
            columnsByName = Context.Table.GetColumns(this);
            columnsByNameIgnoreCase = Context.Table.GetColumnsIgnoreCase(this);
            caseDuplicateNames = Context.Table.GetNames(this);


            // The caseSensitive argument only picks the lookup order. Exact and normalized matches in
            // columnsByName come first, then, only when fallBackToIgnoreCase is set, the ignore-case map. Without
            // fallBackToIgnoreCase, a miss always throws, whatever returnNullIfMissing says.
            if (caseSensitive)
            {
                // Example with UseSmartMatchNames off: a name "Address.Zip" is tried as is, then
                // as "Address_Zip".
                if (columnsByName.ContainsKey(name))
                    return columnsByName[name];
                if (columnsByName.ContainsKey(smartMatchName))
                    return columnsByName[smartMatchName];

                if (fallBackToIgnoreCase)
                {
                    // The ambiguity check uses the normalized form, but the lookup that follows
                    // uses the raw name only; the normalized form is not tried ignoring case in
                    // this branch.
                    if (caseDuplicateNames.Contains(smartMatchName)) throw new Exception(BuildMissingColumnMessage(name));
                    if (!columnsByNameIgnoreCase.ContainsKey(name)) throw new Exception(BuildMissingColumnMessage(name));

                    return columnsByNameIgnoreCase[name];
                }

                throw new Exception(BuildMissingColumnMessage(name));
            }


            // In the case-insensitive branch columnsByName is never consulted; the raw name is
            // looked up in the ignore-case map first.
            if (columnsByNameIgnoreCase.ContainsKey(name))
            {
                // Even an exact hit in the ignore-case map is rejected when its normalized form
                // is ambiguous.
                if (caseDuplicateNames.Contains(smartMatchName)) throw new Exception(BuildMissingColumnMessage(name));

                return columnsByNameIgnoreCase[name];
            }

            // The normalized form is tried ignoring case only with UseSmartMatchNames on, so with
            // it off "Address.Zip" is never retried as "Address_Zip" here.
            if (UseSmartMatchNames && columnsByNameIgnoreCase.ContainsKey(smartMatchName))
            {

                if (caseDuplicateNames.Contains(smartMatchName)) throw new Exception(BuildMissingColumnMessage(name));

                return columnsByNameIgnoreCase[smartMatchName];
            }

            // This is the only point where returnNullIfMissing is read; the case-sensitive branch
            // above ends in a throw on a miss.
            if (returnNullIfMissing)
                return null;

            throw new Exception(BuildMissingColumnMessage(name));
        }

        /// <summary>
        /// The entity and table lines are appended only when known, e.g. "Missing Column : Zip", a
        /// newline, "On entity : Customer", then the table line.
        /// </summary>
        private string BuildMissingColumnMessage(string name)
        {
            string message = "Missing Column : " + name;
            if (ElementType != null)
                message += "\nOn entity : " + ElementType.Name;
            if (!string.IsNullOrEmpty(Context.DestinationTableName))
                message += "\nOn Table : " + Context.DestinationTableName;

            return message;
        }



        /// <summary>
        /// Expects DestinationColumn and Mapping to be set on every entry already; a missing one
        /// throws a NullReferenceException, which is wrapped below.
        /// </summary>
        private void ApplyMappingNames()
        {
            var ok = false;
            Exception oops = null;
            try
            {
                foreach (var item in Context.Mappings)
                {
                    // Without an alias the staging name is the plain column Name, not the escaped
                    // name that the other resolvers use.
                    item.StagingName = String.IsNullOrEmpty((item.Mapping.DestinationAlias)) ? item.DestinationColumn.Name : item.Mapping.DestinationAlias;
                    item.Collation = item.DestinationColumn.Collation;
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
        /// <summary>
        /// Binds expression mappings, first by a MappingAttribute name found on the expression's
        /// type, or on its enum field, and otherwise by the member path of the expression.
        /// </summary>
        private void ResolveMappingsByAttribute()
        {
            var ok = false;
            Exception oops = null;
            try
            {
                foreach (var item in Context.DestinationExpressionMappings)
                {
                    var expression = item.Mapping.sourceExpression == item.Mapping.destinationExpression ? item.Mapping.sourceExpression : item.Mapping.destinationExpression;
                    // For an enum the attribute is read from the field named by the last dot
                    // segment of the expression text, e.g. the field Active for an expression
                    // ending in ".Active".
                    var expressionType = expression.Type;
                    // The type test is exact, so attributes derived from MappingAttribute are
                    // ignored.
                    var attributes = !expressionType.IsEnumCore() ? expressionType.GetCustomAttributesCore(false).Where(x => x.GetType() == typeof(MappingAttribute)).ToArray()
                        : expressionType.GetFieldCore(expression.ToString().Split('.').Last()).GetCustomAttributes(false).Where(x => x.GetType() == typeof(MappingAttribute)).ToArray();

                    // Exactly one attribute is required; none or several go straight to path
                    // resolution.
                    if (attributes.Length == 1)
                    {
                        var attribute = attributes[0];
                        // The Name is read by reflection; a missing property, a null value or an
                        // empty string all fall through to the path.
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
                                        // A name that FindColumn cannot resolve is dropped
                                        // silently by the empty catch, and the path resolution
                                        // below runs instead.
                                        item.DestinationColumn = FindColumn(name, item.IsDestinationCaseSensitive, IgnoreCaseFallback, false);
                                        item.DestinationName = item.DestinationColumn.Name;
                                        item.DestinationEscapedName = item.DestinationColumn.EscapedName;
                                        item.StagingName = String.IsNullOrEmpty((item.Mapping.DestinationAlias)) ? item.DestinationEscapedName : item.Mapping.DestinationAlias;
                                        item.Collation = item.DestinationColumn.Collation;
                                        // continue skips the path resolution once the attribute
                                        // name bound a column.
                                        continue;
                                    }
                                    catch (Exception)
                                    {
                                    }
                                }
                            }
                        }
                    }

                    // When source and destination are the same expression object, the mapping's
                    // accessor text is used; otherwise the member path of the destination
                    // expression.
                    var itemExpressionPropertyName = item.Mapping.sourceExpression == item.Mapping.destinationExpression ? item.Accessor.ToString() : MemberPathExtensions.ToMemberPath(item.Mapping.destinationExpression).ToString();
                    // Unlike the attribute attempt, a failure here is not caught locally and ends
                    // the whole step with the wrapped exception.
                    item.DestinationColumn = FindColumn(itemExpressionPropertyName, item.IsDestinationCaseSensitive, IgnoreCaseFallback, false);
                    item.DestinationName = item.DestinationColumn.Name;
                    item.DestinationEscapedName = item.DestinationColumn.EscapedName;
                    item.StagingName = String.IsNullOrEmpty((item.Mapping.DestinationAlias)) ? item.DestinationEscapedName : item.Mapping.DestinationAlias;
                    item.Collation = item.DestinationColumn.Collation;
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
        /// <summary>
        /// Binds name mappings through FindColumn, passing IsOptional as returnNullIfMissing so an
        /// optional name may come back unresolved.
        /// </summary>
        private void ResolveMappingsByName()
        {
            var ok = false;
            Exception oops = null;
            try
            {
                var toRemove = new List<ColumnMapping2>();

                foreach (var item in Context.DestinationNameMappings)
                {

                    // An optional mapping is dropped only when FindColumn returns null; if
                    // FindColumn throws, the whole step fails even for optional entries.
                    item.DestinationColumn = FindColumn(item.Mapping.DestinationName, item.IsDestinationCaseSensitive, IgnoreCaseFallback, item.IsOptional);
                    // A null column can only come back when IsOptional allowed a null
                    // result. Such entries are collected and dropped after the loop, because
                    // removing them during the foreach would invalidate the enumerator.
                    if (item.DestinationColumn != null || item.IsOptional == false)
                    {
                        item.DestinationName = item.DestinationColumn.Name;
                        item.DestinationEscapedName = item.DestinationColumn.EscapedName;
                        item.StagingName = String.IsNullOrEmpty((item.Mapping.DestinationAlias)) ? item.DestinationEscapedName : item.Mapping.DestinationAlias;
                    }
                    else
                    {
                        toRemove.Add(item);
                    }
                }

                if (toRemove.Count > 0)
                {
                    // Only DestinationNameMappings loses these entries; no other mapping list is
                    // changed here.
                    toRemove.ForEach(x => Context.DestinationNameMappings.Remove(x));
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
        /// <summary>
        /// Binds ordinal mappings by position in Context.Table.Columns, with no name matching at
        /// all.
        /// </summary>
        private void ResolveMappingsByOrdinal()
        {
            var ok = false;
            Exception oops = null;
            try
            {
                foreach (var item in Context.DestinationOrdinalMappings)
                {
                    // An ordinal that the Columns indexer rejects throws, and the exception is
                    // wrapped as an InvalidOperationException below.
                    item.DestinationColumn = Context.Table.Columns[item.Mapping.DestinationOrdinal];
                    item.DestinationName = item.DestinationColumn.Name;
                    item.DestinationEscapedName = item.DestinationColumn.EscapedName;
                    item.StagingName = String.IsNullOrEmpty((item.Mapping.DestinationAlias)) ? item.DestinationEscapedName : item.Mapping.DestinationAlias;
                    // Unlike name mappings, ordinal mappings copy the column collation here as
                    // well.
                    item.Collation = item.DestinationColumn.Collation;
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
