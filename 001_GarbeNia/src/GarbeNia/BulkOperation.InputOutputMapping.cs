/*
 * Builds the column mappings between source members or plain names and destination columns, for
 * input and for output. Each method walks its list, picks a destination column name from
 * ColumnNameMappings, from a member's attribute name or from the member path, and resolves it with
 * FindColumn using Context.IsDestinationCaseSensitive and FallbackToCaseInsensitive. It then pairs
 * that column with a binding from Context.DataSource in a ColumnMapping2 and appends the pair to
 * Context.AllColumns and to Context.InputColumns or Context.OutputColumns. The member-based
 * methods can expand a class-typed property into its child properties when its own lookup throws
 * and IgnoreErrors is set. All methods only append to the shared Context lists, so repeated calls
 * accumulate mappings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using GarbeNia.Internal;
using GarbeNia.Internal.InformationSchema;

namespace GarbeNia
{
    /// <summary>
    /// Represents a BulkOperation.
    /// </summary>
    public partial class BulkOperation : IDisposable
    {
        /// <summary>
        /// Maps each property accessor to an input column. Name resolution goes in this order: an
        /// explicit ColumnNameMappings entry keyed by the full member path, then an attribute name
        /// if that name resolves to a column, and otherwise the path itself.
        /// </summary>
        private bool MapInputMembers(IEnumerable<PropertyAccessor> list)
        {            
            foreach (var item in list)
            {
                // The path string is both the ColumnNameMappings key and the last-resort column
                // name, so a nested accessor is looked up by its full path.
                var path = item.ToString();
                // Only the innermost member carries the attribute that TryGetAttributeName reads;
                // for a nested path, the outer members' attributes are not consulted.
                var memberInfo = item.Members.Last();
                string name = null;

                if (ColumnNameMappings != null && ColumnNameMappings.ContainsKey(path))
                {
                    name = ColumnNameMappings[path];
                }
                else
                {
                    // Value was not in mapping dictionary, try to map from property name
                    if (!(TryGetAttributeName(memberInfo, out name) && TryFindColumn(name, Context.IsDestinationCaseSensitive, FallbackToCaseInsensitive, false)))
                    {
                        // Reached when there is no attribute name or the attribute name matches no
                        // column. The path is then used as is, and FindColumn below decides
                        // whether it exists.
                        name = path;
                    }
                }

                // A name that resolves to no column makes FindColumn throw. The catch block below
                // then either expands the member into its child properties or handles the failure.
                try
                {
                    // Whatever name was chosen above goes through the same lookup. That includes a
                    // ColumnNameMappings value, which is not pre-checked with TryFindColumn.
                    var column = FindColumn(name, Context.IsDestinationCaseSensitive, FallbackToCaseInsensitive, false);

                    var columnMapping = new ColumnMapping2()
                    {
                        Binding = Context.DataSource.CreateBinding(item),
                        Column = column,
                        EscapedName = column.EscapedName,
                        DataType = column.ClrType,
                        Direction = ColumnMappingDirectionType.Input,
                    };

                    // Deduplicates by binding. A member already bound as input is not added a
                    // second time, so calling this twice with the same accessors leaves AllColumns
                    // and InputColumns unchanged on the second pass.
                    if (!Context.InputColumns.Any(x => x.Binding != null && x.Binding.Equals(columnMapping.Binding)))
                    {
                        // The staging name is the destination's escaped name, and Name is the
                        // unescaped column name. Both are set only on mappings that are actually
                        // added.
                        columnMapping.StagingName = columnMapping.EscapedName;
                        columnMapping.Name = column.Name;

                        Context.AllColumns.Add(columnMapping);
                        Context.InputColumns.Add(columnMapping);
                    }
                }
                catch
                {
                    // Child expansion is tried only when IgnoreErrors is set and the accessor has
                    // at least one member. The last member must also be a property; a field yields
                    // null here.
                    var propertyInfo = IgnoreErrors && item.Members != null && item.Members.Length != 0
                        ? item.Members.Last() as PropertyInfo
                        : null;

                    // Expansion applies only to class-typed properties other than string. The
                    // string test is needed because string is a class, and its own properties
                    // (such as Length) are not columns.
                    if (propertyInfo != null && CoreExtensions.IsClassCore(propertyInfo.PropertyType) && propertyInfo.PropertyType != typeof(string))
                    {
                        // Only the public properties that Type.GetProperties returns are
                        // considered. Each child is mapped independently, so some children can map
                        // while others are skipped.
                        var childProperties = propertyInfo.PropertyType.GetProperties();

                        foreach (var property in childProperties)
                        {
                            // A child carrying the not-mapped attribute that HasNotMappedAttribute
                            // checks is never bound, even when a column of a matching name exists.
                            if (!HasNotMappedAttribute(property))
                            {
                                var childName = "";
                                // The child key joins the parent path and the property name with a
                                // dot. For example, accessor "Address" with property "Zip" gives
                                // "Address.Zip". This key is used both for the mapping lookup and
                                // for the data-source binding.
                                var key = item.ToString() + "." + property.Name;

                                // An explicit mapping for the child is trusted without
                                // TryFindColumn. If that column is missing, FindColumn below
                                // throws from inside this catch block and that exception
                                // propagates.
                                if (ColumnNameMappings != null && ColumnNameMappings.ContainsKey(key))
                                {
                                    childName = ColumnNameMappings[key];
                                }
                                else
                                {
                                    // Value was not in mapping dictionary, try to map from property name
                                    if (!(TryGetAttributeName(property, out childName) &&
                                        TryFindColumn(childName, Context.IsDestinationCaseSensitive, FallbackToCaseInsensitive, false)))
                                    {
                                        // Falls back to the dotted path as the column name, for
                                        // example "Address.Zip".
                                        childName = item.ToString() + "." + property.Name;

                                        // A child with no matching column is silently skipped
                                        // rather than raising, so a partly matching nested type
                                        // still maps its matching children.
                                        if (!TryFindColumn(childName, Context.IsDestinationCaseSensitive, FallbackToCaseInsensitive, false))
                                        {
                                            continue;
                                        }
                                    }
                                }

                                // The binding is made from the dotted key string, not from a
                                // property accessor. Lookup of the child value therefore depends
                                // on how the data source resolves such a path.
                                var columnMapping = new ColumnMapping2()
                                {
                                    Binding = Context.DataSource.CreateBinding(key),
                                    Column = FindColumn(childName, Context.IsDestinationCaseSensitive, FallbackToCaseInsensitive, false),
                                    Direction = ColumnMappingDirectionType.Input,
                                };

                                columnMapping.EscapedName = columnMapping.Column.EscapedName;
                                columnMapping.DataType = columnMapping.Column.ClrType;

                                // The same binding-based duplicate check as for top-level members
                                // keeps a child mapping from being added twice.
                                if (!Context.InputColumns.Any(x => x.Binding != null && x.Binding.Equals(columnMapping.Binding)))
                                {
                                    columnMapping.StagingName = columnMapping.EscapedName;
                                    columnMapping.Name = columnMapping.Column.Name;

                                    Context.AllColumns.Add(columnMapping);
                                    Context.InputColumns.Add(columnMapping);
                                }
                            }
                        }
                    }
                    else if (!ThrowOnError)
                    {
                        throw;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Maps plain output names to output columns. A name is translated through
        /// ColumnNameMappings only when an entry exists. The binding is always created from the
        /// original name, so the data source and the destination may use different names.
        /// </summary>
        private bool MapOutputNames(IEnumerable<string> list)
        {
            ColumnMapping2 columnMappingOutput = default(ColumnMapping2);

            foreach (var item in list)
            {
                var name = item;

                if (ColumnNameMappings != null)
                {
                    if (ColumnNameMappings.ContainsKey(name))
                    {
                        name = ColumnNameMappings[name];
                    }
                }

                try
                {
                    var column = FindColumn(name, Context.IsDestinationCaseSensitive, FallbackToCaseInsensitive, false);

                    columnMappingOutput = new ColumnMapping2()
                    {
                        Binding = Context.DataSource.CreateBinding(item),
                        Column = column,
                        EscapedName = column.EscapedName,
                        DataType = column.ClrType,
                        Direction = ColumnMappingDirectionType.Output,
                    };

                    columnMappingOutput.Name = column.Name;
                    columnMappingOutput.StagingName = columnMappingOutput.EscapedName;

                    // Output mappings here are appended without a duplicate-binding check, so a
                    // name listed twice produces two output mappings.
                    Context.AllColumns.Add(columnMappingOutput);
                    Context.OutputColumns.Add(columnMappingOutput);
                }
                catch
                {
                    if (!ThrowOnError)
                    {
                        throw;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Output counterpart of MapInputMembers, with the same name resolution and the same
        /// child-property expansion. No duplicate-binding check is made before adding to
        /// OutputColumns, either for top-level or child members.
        /// </summary>
        private bool MapOutputMembers(IEnumerable<PropertyAccessor> list)
        {
            ColumnMapping2 columnMappingOutput = default(ColumnMapping2);

            foreach (var item in list)
            {
                // The member path is the mapping key. For example, with ColumnNameMappings
                // {"Address.City": "CityName"}, the accessor "Address.City" resolves to column
                // "CityName".
                var name = item.ToString();
                var memberInformation = item.Members.Last();

                if (ColumnNameMappings != null && ColumnNameMappings.ContainsKey(name))
                {
                    name = ColumnNameMappings[name];
                }
                else
                {
                    // Value was not in mapping dictionary, try to map from property name
                    if (!(TryGetAttributeName(memberInformation, out name) && TryFindColumn(name, Context.IsDestinationCaseSensitive, FallbackToCaseInsensitive, false)))
                    {
                        // Recomputes the path because the out parameter of TryGetAttributeName may
                        // have overwritten name with an attribute value that matched no column.
                        name = item.ToString();
                    }
                }

                try
                {
                    var column = FindColumn(name, Context.IsDestinationCaseSensitive, FallbackToCaseInsensitive, false);

                    columnMappingOutput = new ColumnMapping2()
                    {
                        Binding = Context.DataSource.CreateBinding(item),
                        Column = column,
                        EscapedName = column.EscapedName,
                        DataType = column.ClrType,
                        Direction = ColumnMappingDirectionType.Output,
                    };

                    columnMappingOutput.Name = column.Name;
                    columnMappingOutput.StagingName = columnMappingOutput.EscapedName;

                    Context.AllColumns.Add(columnMappingOutput);
                    Context.OutputColumns.Add(columnMappingOutput);
                }
                catch
                {
                    // As on the input side, expansion needs IgnoreErrors and a property as the
                    // last member.
                    var propertyInfo = IgnoreErrors && item.Members != null && item.Members.Length != 0
                        ? item.Members.Last() as PropertyInfo
                        : null;

                    if (propertyInfo != null && CoreExtensions.IsClassCore(propertyInfo.PropertyType) && propertyInfo.PropertyType != typeof(string))
                    {
                        var childProperties = propertyInfo.PropertyType.GetProperties();

                        foreach (var property in childProperties)
                        {
                            if (!HasNotMappedAttribute(property))
                            {
                                var childName = "";
                                // The key uses the same dotted "parent.child" form as input
                                // expansion, so one ColumnNameMappings entry can serve both
                                // directions.
                                var key = item.ToString() + "." + property.Name;

                                if (ColumnNameMappings != null && ColumnNameMappings.ContainsKey(key))
                                {
                                    childName = ColumnNameMappings[key];
                                }
                                else
                                {
                                    // Value was not in mapping dictionary, try to map from property name
                                    if (!(TryGetAttributeName(property, out childName) &&
                                        TryFindColumn(childName, Context.IsDestinationCaseSensitive, FallbackToCaseInsensitive, false)))
                                    {
                                        // A child that has no explicit mapping and no matching
                                        // attribute column is tried under its dotted path. It is
                                        // skipped when that path also fails to resolve.
                                        childName = item.ToString() + "." + property.Name;

                                        if (!TryFindColumn(childName, Context.IsDestinationCaseSensitive, FallbackToCaseInsensitive, false))
                                        {
                                            continue;
                                        }
                                    }
                                }

                                // Reuses the method-level variable. Each child gets a fresh
                                // ColumnMapping2 instance, so earlier mappings already added to
                                // the lists are not altered.
                                columnMappingOutput = new ColumnMapping2()
                                {
                                    Binding = Context.DataSource.CreateBinding(key),
                                    Column = FindColumn(childName, Context.IsDestinationCaseSensitive, FallbackToCaseInsensitive, false),
                                    Direction = ColumnMappingDirectionType.Output,
                                };

                                columnMappingOutput.EscapedName = columnMappingOutput.Column.EscapedName;
                                columnMappingOutput.DataType = columnMappingOutput.Column.ClrType;
                                columnMappingOutput.Name = columnMappingOutput.Column.Name;
                                columnMappingOutput.StagingName = columnMappingOutput.EscapedName;

                                Context.AllColumns.Add(columnMappingOutput);
                                Context.OutputColumns.Add(columnMappingOutput);
                            }
                        }
                    }
                    else if (!ThrowOnError)
                    {
                        throw;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Maps plain input names to input columns. ColumnNameMappings may rename a name for the
        /// column lookup, while the binding keeps the original name. Duplicate bindings are skipped
        /// as in MapInputMembers.
        /// </summary>
        private bool MapInputNames(IEnumerable<string> list)
        {
            foreach (var item in list)
            {
                // Unlike the member-based methods, no attribute lookup happens here. A name
                // without a mapping entry must match a column directly.
                var name = item;

                if (ColumnNameMappings != null)
                {
                    if (ColumnNameMappings.ContainsKey(name))
                    {
                        name = ColumnNameMappings[name];
                    }
                }

                try
                {
                    var column = FindColumn(name, Context.IsDestinationCaseSensitive, FallbackToCaseInsensitive, false);

                    ColumnMapping2 columnMapping = new ColumnMapping2()
                    {
                        Binding = Context.DataSource.CreateBinding(item),
                        Column = column,
                        EscapedName = column.EscapedName,
                        DataType = column.ClrType,
                        Direction = ColumnMappingDirectionType.Input,
                    };

                    // The check compares bindings rather than column names, so two different
                    // source names mapped to the same column are both added.
                    if (!Context.InputColumns.Any(x => x.Binding != null && x.Binding.Equals(columnMapping.Binding)))
                    {
                        columnMapping.StagingName = columnMapping.EscapedName;
                        columnMapping.Name = column.Name;

                        Context.AllColumns.Add(columnMapping);
                        Context.InputColumns.Add(columnMapping);
                    }
                }
                catch
                {
                    if (!ThrowOnError)
                    {
                        throw;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Same as MapOutputNames, except that it skips a name whose binding is already in
        /// OutputColumns. Repeated output names therefore yield a single mapping.
        /// </summary>
        private bool MapOutputNamesToColumns(IEnumerable<string> list)
        {
            foreach (var item in list)
            {
                var name = item;

                if (ColumnNameMappings != null)
                {
                    if (ColumnNameMappings.ContainsKey(name))
                    {
                        name = ColumnNameMappings[name];
                    }
                }

                try
                {
                    var column = FindColumn(name, Context.IsDestinationCaseSensitive, FallbackToCaseInsensitive, false);

                    ColumnMapping2 columnMapping = new ColumnMapping2()
                    {
                        Binding = Context.DataSource.CreateBinding(item),
                        Column = column,
                        EscapedName = column.EscapedName,
                        DataType = column.ClrType,
                        Direction = ColumnMappingDirectionType.Output,
                    };

                    if (!Context.OutputColumns.Any(x => x.Binding != null && x.Binding.Equals(columnMapping.Binding)))
                    {
                        columnMapping.StagingName = columnMapping.EscapedName;
                        columnMapping.Name = column.Name;

                        Context.AllColumns.Add(columnMapping);
                        Context.OutputColumns.Add(columnMapping);
                    }
                }
                catch
                {
                    if (!ThrowOnError)
                    {
                        throw;
                    }
                }
            }

            // Every path that returns yields true. A mapping failure shows up only as a rethrown
            // exception.
            return true;
        }
    }
}
