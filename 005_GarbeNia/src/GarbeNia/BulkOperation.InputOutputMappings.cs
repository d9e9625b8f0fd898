/*
 * Builds the column mappings for a bulk operation by turning plain names or member accessors into
 * ColumnMapping2 entries, each tied to a destination table column returned by FindColumn. Input
 * methods add to Context.InputMappings and output methods to Context.OutputMappings, and every one
 * also adds the same instance to the shared Context.Mappings list. When ColumnMap is set, a name
 * is looked up in it first; the accessor-based methods also read a column attribute and, with
 * AllowNestedMapping, can expand a complex property into child paths such as Parent.Child when the
 * parent itself has no column. A column that cannot be found is either skipped under
 * ContinueOnError or rethrown, and every method returns true when it returns at all.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.Linq;
using System.Data.SqlClient;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.Caching;
using GarbeNia.Internal;
using GarbeNia.Internal.InformationSchema;

namespace GarbeNia
{
    public partial class
        BulkOperation: IDisposable
    {
        /// <summary>
        /// Maps each member accessor to a table column as an input mapping. The column name is
        /// chosen in this order: an exact ColumnMap entry for the member path, then the
        /// member's column attribute name if that column resolves, then the member path itself. If
        /// an accessor is already covered by an existing input mapping, it is skipped. Always
        /// returns true; when a column cannot be found, the failure is swallowed or rethrown as
        /// described in the catch block.
        /// </summary>
        private bool AddInputPropertyMappings(IEnumerable<MemberAccessor> accessors)
        {
            // Reused across iterations, but every branch below assigns it before it is read, so no
            // name carries over from the previous accessor.
            var columnName = default(string);
            foreach (var accessor in accessors)
            {
                // The accessor's string form is both the ColumnMap key and the last-resort column
                // name.
                var memberPath = accessor.ToString();

                // Only the deepest member of the chain is checked for a column attribute, so an
                // attribute on an intermediate member is never read.
                MemberInfo member = accessor.Members.Last();

                // A ColumnMap entry always wins, even over an attribute. Its value is passed
                // to FindColumn without first checking that the column exists, so a bad entry ends
                // up in the catch block.
                if (ColumnMap != null)
                {
                    if (ColumnMap.ContainsKey(memberPath))
                    {
                        columnName = ColumnMap[memberPath];
                    }
                    else if (!TryGetColumnAttributeName(member, out columnName) || !TryResolveColumn(columnName, Context.IsDestinationCaseSensitive, IgnoreCaseFallback, false))
                    {
                        // Reached when there is no attribute or its name does not resolve; the
                        // path is then tried as-is, and if it names no column FindColumn fails
                        // below and the catch decides what happens.
                        columnName = memberPath;
                    }
                }
                else if (!TryGetColumnAttributeName(member, out columnName) || !TryResolveColumn(columnName, Context.IsDestinationCaseSensitive, IgnoreCaseFallback, false))
                {
                    columnName = memberPath;
                }

                // Everything that can fail for a missing column sits inside this try, so the catch
                // sees FindColumn failures as well as any error from building the accessor.
                try
                {
                    // The matcher wraps the new mapping so that its Matches method can be passed
                    // to Any as a predicate over the existing input mappings.
                    var matcher = new ColumnNameMatcher
                    {
                        column2 = new ColumnMapping2
                        {
                            Accessor = Context.Iterator.AsAccessor(accessor),
                            DestinationColumn = FindColumn(columnName, Context.IsDestinationCaseSensitive, IgnoreCaseFallback, false),
                            Direction =
                                    ColumnMappingDirectionType.
                                        Input
                        }
                    };
                    // These copies must follow the initializer because they read
                    // DestinationColumn, which is set only there.
                    matcher.column2.DestinationEscapedName = matcher.column2.DestinationColumn.EscapedName;
                    matcher.column2.DestinationName = matcher.column2.DestinationColumn.Name;
                    // The staging column takes the destination's escaped name, so both sides share
                    // one identifier.
                    matcher.column2.StagingName = matcher.column2.DestinationEscapedName;
                    matcher.column2.Collation = matcher.column2.DestinationColumn.Collation;

                    // An accessor whose mapping ColumnNameMatcher reports as matching an existing
                    // input mapping is dropped silently: it is neither added nor reported as an
                    // error.
                    if (Context.InputMappings.Any(matcher.Matches))
                    {
                        continue;
                    }

                    // The same instance goes into both lists, so a later change to the entry is
                    // visible through either list.
                    Context.Mappings.Add(matcher.column2);
                    Context.InputMappings.Add(matcher.column2);
                }
                catch
                {
                    // The catch first tries to treat the accessor as a complex property whose
                    // children map to columns; ContinueOnError decides only if that branch is not
                    // taken.
                    if (AllowNestedMapping)
                    {
                        if (accessor.Members != null && accessor.Members.Length > 0)
                        {
                            // Expansion requires the last member to be a property whose type
                            // passes IsClassCore and is not string; fields and other members fall
                            // through to the ContinueOnError check.
                            if (accessor.Members.Last() is PropertyInfo && CoreExtensions.IsClassCore(((PropertyInfo) (accessor.Members.Last())).PropertyType) && ((PropertyInfo) (accessor.Members.Last())).PropertyType != typeof(string))
                            {
                                // GetProperties without flags returns the type's public
                                // properties, and each one is a candidate child column.
                                var properties = ((PropertyInfo) (accessor.Members.Last())).PropertyType.GetProperties();

                                for (var index = 0; index < properties.Length; index++)
                                {
                                    var property = properties[index];
                                    // Children for which HasSingleMatchingAttribute returns true
                                    // are not mapped here.
                                    if (HasSingleMatchingAttribute(property))
                                    {
                                        continue;
                                    }

                                    // The attribute is read from the child property. Unlike the
                                    // top-level path, a child that resolves to no column is skipped
                                    // silently instead of throwing. Because the map-hit branch
                                    // does not check the mapped name, an unknown mapped column
                                    // still throws from FindColumn, and that throw is not caught
                                    // inside this loop.
                                    var nestedColumnName = string.Empty;
                                    // Example: if the accessor's string form is Address, the child
                                    // City gives Address.City; with ColumnMap {Address.City:
                                    // CityName} the map hit yields CityName, while a child Street
                                    // with no entry and no attribute becomes Address.Street and is
                                    // skipped unless such a column exists.
                                    var nestedPath = accessor + "." + property.Name;

                                    if (ColumnMap != null)
                                    {
                                        if (ColumnMap.ContainsKey(nestedPath))
                                        {
                                            nestedColumnName = ColumnMap[nestedPath];
                                        }
                                        else if (!TryGetColumnAttributeName(property, out nestedColumnName) || !TryResolveColumn(nestedColumnName, Context.IsDestinationCaseSensitive, IgnoreCaseFallback, false))
                                        {
                                            // The fallback is the same dotted path, checked with
                                            // TryResolveColumn first so that a missing column
                                            // skips only this child.
                                            nestedColumnName = accessor + "." + property.Name;
                                            if (!TryResolveColumn(nestedColumnName, Context.IsDestinationCaseSensitive, IgnoreCaseFallback, false))
                                            {
                                                continue;
                                            }
                                        }
                                    }
                                    else if (!TryGetColumnAttributeName(property, out nestedColumnName) || !TryResolveColumn(nestedColumnName, Context.IsDestinationCaseSensitive, IgnoreCaseFallback, false))
                                    {
                                        nestedColumnName = accessor + "." + property.Name;
                                        if (!TryResolveColumn(nestedColumnName, Context.IsDestinationCaseSensitive, IgnoreCaseFallback, false))
                                        {
                                            continue;
                                        }
                                    }

                                    // The nested accessor is built from the path string through
                                    // ForPath, because only the parent's MemberAccessor was
                                    // supplied.
                                    var nestedMatcher = new ColumnTypeMatcher
                                    {
                                        column3 = new ColumnMapping2
                                        {
                                            Accessor = Context.Iterator.
                                                     ForPath(nestedPath),
                                            DestinationColumn = FindColumn(nestedColumnName, Context.IsDestinationCaseSensitive, IgnoreCaseFallback, false),
                                            Direction =
                                                                                ColumnMappingDirectionType.Input
                                        }
                                    };
                                    nestedMatcher.column3.DestinationEscapedName = nestedMatcher.column3.DestinationColumn.EscapedName;
                                    nestedMatcher.column3.DestinationName = nestedMatcher.column3.DestinationColumn.Name;
                                    nestedMatcher.column3.StagingName = nestedMatcher.column3.DestinationEscapedName;
                                    nestedMatcher.column3.Collation = nestedMatcher.column3.DestinationColumn.Collation;

                                    // Children get the same duplicate check against existing input
                                    // mappings, this time through ColumnTypeMatcher.
                                    if (Context.InputMappings.Any(nestedMatcher.Matches))
                                    {
                                        continue;
                                    }

                                    Context.Mappings.Add(nestedMatcher.column3);
                                    Context.InputMappings.Add(nestedMatcher.column3);
                                }

                                // Once expansion has run, the parent accessor counts as handled:
                                // no mapping is made for the parent itself and ContinueOnError is
                                // not consulted, even if no child mapped.
                                continue;
                            }
                        }
                    }

                    // With ContinueOnError set, an accessor that cannot be mapped is skipped and
                    // the remaining accessors are still processed.
                    if (ContinueOnError)
                    {
                        continue;
                    }

                    // Rethrowing ends the loop, but mappings already added for earlier accessors
                    // stay in Context.
                    throw;
                }
            }

            return true;
        }

        /// <summary>
        /// Maps plain names to output columns so their values are read back from the table. Only an
        /// exact ColumnMap key renames a column; no attribute lookup is done. The accessor is
        /// still built from the original name, so renaming changes the column only, not the value
        /// read. There is no duplicate check, so a name listed twice adds two output mappings.
        /// </summary>
        private bool AddOutputMappings(IEnumerable<string> names)
        {
            var mapping = default(ColumnMapping2);

            foreach (var name in names)
            {
                // The column name starts as the given name and is replaced only by an exact
                // ColumnMap key match.
                var columnName = name;

                if (ColumnMap != null)
                {
                    if (ColumnMap.ContainsKey(columnName))
                    {
                        columnName = ColumnMap[columnName];
                    }
                }

                try
                {
                    // A name that resolves to no column fails here, before anything is added to
                    // either list.
                    var column = FindColumn(columnName, Context.IsDestinationCaseSensitive, IgnoreCaseFallback, false);
                    mapping = new ColumnMapping2
                    {
                        Accessor = Context.Iterator.ForPath(name),
                        DestinationColumn = column,
                        Direction =
                                    ColumnMappingDirectionType.
                                        Output
                    };
                    // These copies read the DestinationColumn set just above, and the staging name
                    // reuses the escaped destination name.
                    mapping.DestinationEscapedName = mapping.DestinationColumn.EscapedName;
                    mapping.DestinationName = mapping.DestinationColumn.Name;
                    mapping.StagingName = mapping.DestinationEscapedName;
                    mapping.Collation = mapping.DestinationColumn.Collation;
                    // OutputMappings is filled first, then Mappings, and both receive the same
                    // instance.
                    Context.OutputMappings.Add(mapping);
                    Context.Mappings.Add(mapping);
                }
                catch
                {
                    // ContinueOnError skips only this name; otherwise the exception propagates,
                    // and output mappings added for earlier names remain.
                    if (ContinueOnError)
                    {
                        continue;
                    }

                    throw;
                }
            }

            return true;
        }

        /// <summary>
        /// Output counterpart of AddInputPropertyMappings, with the same column-name order
        /// (ColumnMap entry, resolved attribute name, member path) and the same nested expansion.
        /// Mappings go to OutputMappings, no duplicate check is made, and ContinueOnError is never
        /// consulted, so any failure that nested expansion does not absorb is rethrown.
        /// </summary>
        private bool AddOutputPropertyMappings(IEnumerable<MemberAccessor> accessors)
        {
            // Every branch below assigns this before it is read.
            var columnName = default(string);
            foreach (var accessor in accessors)
            {
                var memberPath = accessor.ToString();

                MemberInfo member = accessor.Members.Last();

                // As on the input side, a ColumnMap hit is used without checking it, so an unknown
                // mapped name fails in FindColumn below.
                if (ColumnMap != null)
                {
                    if (ColumnMap.ContainsKey(memberPath))
                    {
                        columnName = ColumnMap[memberPath];
                    }
                    else if (!TryGetColumnAttributeName(member, out columnName) || !TryResolveColumn(columnName, Context.IsDestinationCaseSensitive, IgnoreCaseFallback, false))
                    {
                        columnName = memberPath;
                    }
                }
                else if (!TryGetColumnAttributeName(member, out columnName) || !TryResolveColumn(columnName, Context.IsDestinationCaseSensitive, IgnoreCaseFallback, false))
                {
                    columnName = memberPath;
                }

                try
                {
                    // FindColumn runs before the mapping exists, so a missing column jumps
                    // straight to the catch with nothing added.
                    var column = FindColumn(columnName, Context.IsDestinationCaseSensitive, IgnoreCaseFallback, false);
                    var mapping = new ColumnMapping2
                    {
                        Accessor = Context.Iterator.AsAccessor(accessor),
                        DestinationColumn = column,
                        Direction =
                                    ColumnMappingDirectionType.
                                        Output
                    };
                    mapping.DestinationEscapedName = mapping.DestinationColumn.EscapedName;
                    mapping.DestinationName = mapping.DestinationColumn.Name;
                    mapping.StagingName = mapping.DestinationEscapedName;
                    mapping.Collation = mapping.DestinationColumn.Collation;

                    // No matcher is consulted, so repeated accessors produce repeated output
                    // mappings.
                    Context.OutputMappings.Add(mapping);
                    Context.Mappings.Add(mapping);
                }
                catch
                {
                    // Nested expansion is the only recovery here; without AllowNestedMapping every
                    // failure is rethrown.
                    if (AllowNestedMapping)
                    {
                        if (accessor.Members != null && accessor.Members.Length > 0)
                        {
                            // Same condition as on the input side: the last member must be a
                            // non-string property whose type passes IsClassCore.
                            if (accessor.Members.Last() is PropertyInfo && CoreExtensions.IsClassCore(((PropertyInfo) (accessor.Members.Last())).PropertyType) && ((PropertyInfo) (accessor.Members.Last())).PropertyType != typeof(string))
                            {
                                var properties = ((PropertyInfo) (accessor.Members.Last())).PropertyType.GetProperties();

                                for (var index = 0; index < properties.Length; index++)
                                {
                                    var property = properties[index];
                                    if (HasSingleMatchingAttribute(property))
                                    {
                                        continue;
                                    }

                                    var nestedColumnName = string.Empty;
                                    // Children follow the input-side naming rules: a child whose
                                    // fallback path names no column is skipped, while an unknown
                                    // ColumnMap target throws out of the catch.
                                    var nestedPath = accessor + "." + property.Name;
                                    if (ColumnMap != null)
                                    {
                                        if (ColumnMap.ContainsKey(nestedPath))
                                        {
                                            nestedColumnName = ColumnMap[nestedPath];
                                        }
                                        else if (!TryGetColumnAttributeName(property, out nestedColumnName) || !TryResolveColumn(nestedColumnName, Context.IsDestinationCaseSensitive, IgnoreCaseFallback, false))
                                        {
                                            nestedColumnName = accessor + "." + property.Name;
                                            if (!TryResolveColumn(nestedColumnName, Context.IsDestinationCaseSensitive, IgnoreCaseFallback, false))
                                            {
                                                continue;
                                            }
                                        }
                                    }
                                    else if (!TryGetColumnAttributeName(property, out nestedColumnName) || !TryResolveColumn(nestedColumnName, Context.IsDestinationCaseSensitive, IgnoreCaseFallback, false))
                                    {
                                        nestedColumnName = accessor + "." + property.Name;
                                        if (!TryResolveColumn(nestedColumnName, Context.IsDestinationCaseSensitive, IgnoreCaseFallback, false))
                                        {
                                            continue;
                                        }
                                    }

                                    // The nested mapping is built with ForPath on the dotted path
                                    // and added without a duplicate check.
                                    var nestedMapping = new ColumnMapping2
                                    {
                                        Accessor = Context.Iterator.ForPath(nestedPath),
                                        DestinationColumn = FindColumn(nestedColumnName, Context.IsDestinationCaseSensitive, IgnoreCaseFallback, false),
                                        Direction =
                                                                                ColumnMappingDirectionType.Output
                                    };
                                    nestedMapping.DestinationEscapedName = nestedMapping.DestinationColumn.EscapedName;
                                    nestedMapping.DestinationName = nestedMapping.DestinationColumn.Name;
                                    nestedMapping.StagingName = nestedMapping.DestinationEscapedName;
                                    nestedMapping.Collation = nestedMapping.DestinationColumn.Collation;

                                    Context.OutputMappings.Add(nestedMapping);
                                    Context.Mappings.Add(nestedMapping);
                                }

                                // The parent counts as handled once expansion has run, even when
                                // every child was skipped.
                                continue;
                            }
                        }
                    }

                    // Reached when expansion does not apply; the exception is rethrown whatever
                    // ContinueOnError says.
                    throw;
                }
            }

            return true;
        }

        /// <summary>
        /// Maps plain names to input columns. Only an exact ColumnMap key renames the column, and
        /// the accessor is still built from the original name. A name whose mapping
        /// ColumnSchemaMatcher reports as matching an existing input mapping is skipped, and
        /// missing columns are skipped under ContinueOnError and rethrown otherwise.
        /// </summary>
        private bool AddInputMappings(IEnumerable<string> names)
        {
            var column = default(Internal.InformationSchema.Column);
            foreach (var name in names)
            {
                // Example: with names [Total] and ColumnMap {Total: OrderTotal}, FindColumn looks
                // up OrderTotal while ForPath(Total) below still reads the Total value.
                var columnName = name;

                if (ColumnMap != null)
                {
                    if (ColumnMap.ContainsKey(name))
                    {
                        columnName = ColumnMap[name];
                    }
                }

                try
                {
                    // Resolution fails here, before any mapping is built, so a missing column adds
                    // nothing.
                    column = FindColumn(columnName, Context.IsDestinationCaseSensitive, IgnoreCaseFallback, false);

                    var matcher = new ColumnSchemaMatcher
                    {
                        column4 = new ColumnMapping2
                        {
                            Accessor = Context.Iterator.ForPath(name),
                            DestinationColumn = column,
                            Direction =
                                                        ColumnMappingDirectionType.
                                                            Input
                        }
                    };
                    // Copied after the initializer because these read DestinationColumn; the
                    // staging name reuses the escaped destination name.
                    matcher.column4.DestinationEscapedName = matcher.column4.DestinationColumn.EscapedName;
                    matcher.column4.DestinationName = matcher.column4.DestinationColumn.Name;
                    matcher.column4.StagingName = matcher.column4.DestinationEscapedName;
                    matcher.column4.Collation = matcher.column4.DestinationColumn.Collation;

                    // A name whose mapping matches an existing input mapping is dropped without
                    // error.
                    if (Context.InputMappings.Any(matcher.Matches))
                    {
                        continue;
                    }

                    // Mappings and InputMappings both receive the same instance.
                    Context.Mappings.Add(matcher.column4);
                    Context.InputMappings.Add(matcher.column4);
                }
                catch
                {
                    // ContinueOnError skips only this name; otherwise the exception ends the loop
                    // and earlier mappings stay.
                    if (ContinueOnError)
                    {
                        continue;
                    }

                    throw;
                }
            }

            return true;
        }

        /// <summary>
        /// Same as AddOutputMappings, except that each new output mapping is first compared with
        /// the existing output mappings through ColumnOrderMatcher and dropped if any matches;
        /// input mappings are not checked. Missing columns are skipped under ContinueOnError and
        /// rethrown otherwise.
        /// </summary>
        private bool AddOutputMappingsUnique(IEnumerable<string> names)
        {
            var column = default(Internal.InformationSchema.Column);
            foreach (var name in names)
            {
                var columnName = name;

                if (ColumnMap != null)
                {
                    if (ColumnMap.ContainsKey(columnName))
                    {
                        columnName = ColumnMap[columnName];
                    }
                }

                try
                {
                    // The lookup uses the possibly renamed column name, while the accessor below
                    // keeps the original name.
                    column = FindColumn(columnName, Context.IsDestinationCaseSensitive, IgnoreCaseFallback, false);

                    var matcher = new ColumnOrderMatcher
                    {
                        column5 = new ColumnMapping2
                        {
                            Accessor = Context.Iterator.ForPath(name),
                            DestinationColumn = column,
                            Direction =
                                                        ColumnMappingDirectionType.
                                                            Output
                        }
                    };
                    matcher.column5.DestinationEscapedName = matcher.column5.DestinationColumn.EscapedName;
                    matcher.column5.DestinationName = matcher.column5.DestinationColumn.Name;
                    matcher.column5.StagingName = matcher.column5.DestinationEscapedName;
                    matcher.column5.Collation = matcher.column5.DestinationColumn.Collation;

                    // Only OutputMappings is searched, so a name already mapped for input can
                    // still be added as output.
                    if (Context.OutputMappings.Any(matcher.Matches))
                    {
                        continue;
                    }

                    // Unlike AddOutputMappings, Mappings is filled before OutputMappings; both
                    // receive the same instance.
                    Context.Mappings.Add(matcher.column5);
                    Context.OutputMappings.Add(matcher.column5);
                }
                catch
                {
                    // ContinueOnError skips only this name; otherwise the exception propagates
                    // with earlier additions kept.
                    if (ContinueOnError)
                    {
                        continue;
                    }

                    throw;
                }
            }

            return true;
        }
    }
}
