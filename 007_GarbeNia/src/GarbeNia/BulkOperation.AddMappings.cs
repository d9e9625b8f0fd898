/*
 * Builds ColumnMappingState entries that bind source members or plain names to columns of the
 * target table, each tagged Input or Output. Every method resolves a name first: from
 * ColumnNameOverrides, else from a column name read off the member, else the name itself. It then
 * fetches the column with FindColumn and copies the column's name fields into the mapping. Each
 * mapping goes into Context.SizedColumns and also into Context.ReadOnlyColumns (input) or
 * Context.DefaultColumns (output), so those lists must exist before any of these methods runs.
 * When a member lookup fails and IgnoreMappingErrors is set, a class-typed property is expanded
 * one level into its own properties.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using GarbeNia.Internal;
using GarbeNia.Internal.InformationSchema;

namespace GarbeNia
{
    public partial class BulkOperation
    {
        /// <summary>
        /// Maps each source member accessor to a destination column as an Input mapping. It does
        /// not stop at the first failure: each accessor is handled on its own, and a failed one
        /// either expands into sub-properties or reaches the rethrow check in the catch.
        /// </summary>
        private bool AddInputMappings(IEnumerable<MemberAccessor> listOfColumnsOrigen_UserInputCased)
        {
            foreach (MemberAccessor propOrigen in listOfColumnsOrigen_UserInputCased)
            {
                string propNameInDestinoUserCase = propOrigen.ToString();
                MemberInfo lastMember = propOrigen.Members.Last();
                string propNameInDestino = null;
                // An override is used as given, without checking that the column exists. A column
                // name read from the last member is kept only if TryFindColumn confirms the column
                // is there. Otherwise the accessor's string form is used. For example, a member
                // naming column "cust_id" maps to "cust_id" when that column exists, and to the
                // accessor string when it does not.
                if (ColumnNameOverrides != null && ColumnNameOverrides.ContainsKey(propNameInDestinoUserCase))
                {
                    propNameInDestino = ColumnNameOverrides[propNameInDestinoUserCase];
                }
                else if (!TryGetColumnName(lastMember, out propNameInDestino) || !TryFindColumn(propNameInDestino, Context.IsTempTable, CaseSensitive2, false))
                {
                    propNameInDestino = propNameInDestinoUserCase;
                }

                try
                {
                    // Any failure here, such as a name that matches no column, goes to the catch,
                    // where nested expansion may replace this mapping.
                    Column propInfoInDestino = FindColumn(propNameInDestino, Context.IsTempTable, CaseSensitive2, false);
                    ColumnMappingState propMapping = new ColumnMappingState()
                    {
                        Reference = Context.Metadata.CreateAccessor(propOrigen),
                        SchemaColumn = propInfoInDestino,
                        Direction = ColumnMappingDirectionType.Input
                    };
                    // These four fields all come from the schema column, not the source member.
                    // DbTypeName holds the escaped column name, and it is the key the duplicate
                    // checks compare.
                    propMapping.CollationName = propMapping.SchemaColumn.Name;
                    propMapping.DbTypeName = propMapping.SchemaColumn.EscapedName;
                    propMapping.ColumnName = propMapping.DbTypeName;
                    propMapping.DataTypeName = propMapping.SchemaColumn.Alias;
                    // A second member that resolves to the same escaped column is dropped, so the
                    // first one wins. SizedColumns and ReadOnlyColumns are only added to together,
                    // which keeps them in step for input mappings.
                    if (!Context.ReadOnlyColumns.Any(x => x.DbTypeName == propMapping.DbTypeName))
                    {
                        Context.SizedColumns.Add(propMapping);
                        Context.ReadOnlyColumns.Add(propMapping);
                    }
                }
                catch
                {
                    // Expansion happens only when the failing accessor ends in a property whose
                    // type passes IsClassCore and is not string. A field, a value-type property or
                    // an empty member chain skips straight to the rethrow check.
                    if (IgnoreMappingErrors)
                        if (propOrigen.Members != null)
                            if (propOrigen.Members.Length != 0)
                                if (propOrigen.Members.Last() is PropertyInfo)
                                    if (((PropertyInfo)propOrigen.Members.Last()).PropertyType.IsClassCore())
                                        if (((PropertyInfo)propOrigen.Members.Last()).PropertyType != typeof(string))
                                        {
                                            // GetProperties returns the public properties of the
                                            // nested type, and only this one level is walked;
                                            // deeper class-typed properties are not expanded
                                            // again.
                                            PropertyInfo[] props1 = ((PropertyInfo)propOrigen.Members.Last()).PropertyType.GetProperties();
                                            for (int i = 0; i < props1.Length; i++)
                                            {
                                                PropertyInfo prop1 = props1[i];
                                                // Properties for which HasSingleMatchingAttribute
                                                // returns true are left out of the expansion.
                                                if (HasSingleMatchingAttribute(prop1)) continue;
                                                string destinomappedPropName3 = "";
                                                // The dotted key joins the parent accessor's string
                                                // form with the property name, for example "Address"
                                                // and "City" give "Address.City". It is used both
                                                // for the override lookup and to build the accessor
                                                // below.
                                                string str = propOrigen + "." + prop1.Name;
                                                // Unlike the top-level path, a sub-property whose
                                                // attribute name and dotted name both match no
                                                // column is skipped, not treated as an error. Only
                                                // an override is taken without a TryFindColumn
                                                // check.
                                                if (ColumnNameOverrides != null && ColumnNameOverrides.ContainsKey(str))
                                                {
                                                    destinomappedPropName3 = ColumnNameOverrides[str];
                                                }
                                                else if (!TryGetColumnName(prop1, out destinomappedPropName3) || !TryFindColumn(destinomappedPropName3, Context.IsTempTable, CaseSensitive2, false))
                                                {
                                                    destinomappedPropName3 = propOrigen + "." + prop1.Name;
                                                    if (!TryFindColumn(destinomappedPropName3, Context.IsTempTable, CaseSensitive2, false))
                                                        continue;
                                                }

                                                // This FindColumn call runs inside the catch block,
                                                // not the try. If it fails, for example because an
                                                // override names a missing column, the exception
                                                // leaves the method whatever ThrowOnError and
                                                // IgnoreMappingErrors are set to.
                                                ColumnMappingState propMapping2 = new ColumnMappingState()
                                                {
                                                    Reference = Context.Metadata.CreateAccessor(str),
                                                    SchemaColumn = FindColumn(destinomappedPropName3, Context.IsTempTable, CaseSensitive2, false),
                                                    Direction = ColumnMappingDirectionType.Input
                                                };
                                                propMapping2.CollationName = propMapping2.SchemaColumn.Name;
                                                propMapping2.DbTypeName = propMapping2.SchemaColumn.EscapedName;
                                                propMapping2.ColumnName = propMapping2.DbTypeName;
                                                propMapping2.DataTypeName = propMapping2.SchemaColumn.Alias;
                                                if (!Context.ReadOnlyColumns.Any(x => x.DbTypeName == propMapping2.DbTypeName))
                                                {
                                                    Context.SizedColumns.Add(propMapping2);
                                                    Context.ReadOnlyColumns.Add(propMapping2);
                                                }
                                            }
                                            // Once the parent has been expanded, the rethrow check
                                            // is skipped. This holds even when no sub-property
                                            // matched a column, in which case the member adds no
                                            // mapping at all.
                                            continue;
                                        }
                    if (!ThrowOnError) throw;
                }
            }

            // The result is true whenever the loop finishes; failures surface only as exceptions,
            // never as false.
            return true;
        }

        /// <summary>
        /// Maps plain source names to Output mappings. The override only changes which column is
        /// looked up, while the accessor is built from the original name. For example, an override
        /// from "Total" to "total_amount" binds column total_amount to accessor "Total".
        /// </summary>
        private bool AddOutputColumns(IEnumerable<string> listOfColumnsOrigen_UserInputCased)
        {
            foreach (string origenPropertyName in listOfColumnsOrigen_UserInputCased)
            {
                string sourceColumnUserCase = origenPropertyName;
                if (ColumnNameOverrides != null)
                    if (ColumnNameOverrides.ContainsKey(sourceColumnUserCase))
                        sourceColumnUserCase = ColumnNameOverrides[sourceColumnUserCase];

                try
                {
                    Column sourceColumnInfo = FindColumn(sourceColumnUserCase, Context.IsTempTable, CaseSensitive2, false);
                    ColumnMappingState columnMap = new ColumnMappingState()
                    {
                        Reference = Context.Metadata.CreateAccessor(origenPropertyName),
                        SchemaColumn = sourceColumnInfo,
                        Direction = ColumnMappingDirectionType.Output
                    };
                    columnMap.CollationName = columnMap.SchemaColumn.Name;
                    columnMap.DbTypeName = columnMap.SchemaColumn.EscapedName;
                    columnMap.ColumnName = columnMap.DbTypeName;
                    columnMap.DataTypeName = columnMap.SchemaColumn.Alias;
                    // No duplicate check is made here, so the same column named twice yields two
                    // output mappings in both SizedColumns and DefaultColumns.
                    Context.SizedColumns.Add(columnMap);
                    Context.DefaultColumns.Add(columnMap);
                }
                catch
                {
                    if (!ThrowOnError) throw;
                }
            }

            return true;
        }

        /// <summary>
        /// Follows the same name resolution as AddInputMappings but produces Output mappings. These
        /// go into DefaultColumns, with no duplicate filtering.
        /// </summary>
        private bool AddOutputMappings(IEnumerable<MemberAccessor> listOfColumnsOrigen_UserInputCased)
        {
            foreach (MemberAccessor sourceColumn in listOfColumnsOrigen_UserInputCased)
            {
                // The accessor's string form is the key for ColumnNameOverrides, and it is also
                // the last fallback name when the member carries no usable column name.
                string sourceColumnUserCase = sourceColumn.ToString();
                MemberInfo lastMember = sourceColumn.Members.Last();
                string sourcemappedPropName = null;
                if (ColumnNameOverrides != null && ColumnNameOverrides.ContainsKey(sourceColumnUserCase))
                {
                    sourcemappedPropName = ColumnNameOverrides[sourceColumnUserCase];
                }
                else if (!TryGetColumnName(lastMember, out sourcemappedPropName) || !TryFindColumn(sourcemappedPropName, Context.IsTempTable, CaseSensitive2, false))
                {
                    sourcemappedPropName = sourceColumnUserCase;
                }

                try
                {
                    Column sourceColumnInfo = FindColumn(sourcemappedPropName, Context.IsTempTable, CaseSensitive2, false);
                    ColumnMappingState columnMap = new ColumnMappingState()
                    {
                        Reference = Context.Metadata.CreateAccessor(sourceColumn),
                        SchemaColumn = sourceColumnInfo,
                        Direction = ColumnMappingDirectionType.Output
                    };
                    columnMap.CollationName = columnMap.SchemaColumn.Name;
                    columnMap.DbTypeName = columnMap.SchemaColumn.EscapedName;
                    columnMap.ColumnName = columnMap.DbTypeName;
                    columnMap.DataTypeName = columnMap.SchemaColumn.Alias;
                    Context.SizedColumns.Add(columnMap);
                    Context.DefaultColumns.Add(columnMap);
                }
                catch
                {
                    // Same nested expansion as on the input side. As on input, a failure that is
                    // not expanded here is rethrown unless ThrowOnError is set.
                    if (IgnoreMappingErrors)
                        if (sourceColumn.Members != null)
                            if (sourceColumn.Members.Length != 0)
                                if (sourceColumn.Members.Last() is PropertyInfo)
                                    if (((PropertyInfo)sourceColumn.Members.Last()).PropertyType.IsClassCore())
                                        if (((PropertyInfo)sourceColumn.Members.Last()).PropertyType != typeof(string))
                                        {
                                            PropertyInfo[] props1 = ((PropertyInfo)sourceColumn.Members.Last()).PropertyType.GetProperties();
                                            for (int i = 0; i < props1.Length; i++)
                                            {
                                                PropertyInfo prop1 = props1[i];
                                                if (HasSingleMatchingAttribute(prop1)) continue;
                                                string sourceMappedPropName = "";
                                                string str = sourceColumn + "." + prop1.Name;
                                                if (ColumnNameOverrides != null && ColumnNameOverrides.ContainsKey(str))
                                                {
                                                    sourceMappedPropName = ColumnNameOverrides[str];
                                                }
                                                else if (!TryGetColumnName(prop1, out sourceMappedPropName) || !TryFindColumn(sourceMappedPropName, Context.IsTempTable, CaseSensitive2, false))
                                                {
                                                    sourceMappedPropName = sourceColumn + "." + prop1.Name;
                                                    if (!TryFindColumn(sourceMappedPropName, Context.IsTempTable, CaseSensitive2, false))
                                                        continue;
                                                }

                                                // The nested mappings here are not deduplicated
                                                // either. A sub-property that resolves to a column
                                                // already mapped adds a second entry.
                                                ColumnMappingState columnMap = new ColumnMappingState()
                                                {
                                                    Reference = Context.Metadata.CreateAccessor(str),
                                                    SchemaColumn = FindColumn(sourceMappedPropName, Context.IsTempTable, CaseSensitive2, false),
                                                    Direction = ColumnMappingDirectionType.Output
                                                };
                                                columnMap.CollationName = columnMap.SchemaColumn.Name;
                                                columnMap.DbTypeName = columnMap.SchemaColumn.EscapedName;
                                                columnMap.ColumnName = columnMap.DbTypeName;
                                                columnMap.DataTypeName = columnMap.SchemaColumn.Alias;
                                                Context.SizedColumns.Add(columnMap);
                                                Context.DefaultColumns.Add(columnMap);
                                            }
                                            continue;
                                        }

                    if (!ThrowOnError) throw;
                }
            }

            return true;
        }

        /// <summary>
        /// Maps plain destination names to Input mappings. As with the input member path, it skips
        /// any name whose escaped column is already in ReadOnlyColumns.
        /// </summary>
        private bool AddInputColumns(IEnumerable<string> listOfColumnsDestino_UserInputCased)
        {
            foreach (string columnDestinoUserCased in listOfColumnsDestino_UserInputCased)
            {
                string columnSource = columnDestinoUserCased;
                if (ColumnNameOverrides != null)
                    if (ColumnNameOverrides.ContainsKey(columnDestinoUserCased))
                    {
                        columnSource = ColumnNameOverrides[columnDestinoUserCased];
                    }
                try
                {
                    // The lookup uses the overridden name when there is one, while the accessor at
                    // the next step uses the name as passed in.
                    Column columnInfo = FindColumn(columnSource, Context.IsTempTable, CaseSensitive2, false);

                    ColumnMappingState columnMap = new ColumnMappingState()
                    {
                        Reference = Context.Metadata.CreateAccessor(columnDestinoUserCased),
                        SchemaColumn = columnInfo,
                        Direction = ColumnMappingDirectionType.Input
                    };
                    columnMap.CollationName = columnMap.SchemaColumn.Name;
                    columnMap.DbTypeName = columnMap.SchemaColumn.EscapedName;
                    columnMap.ColumnName = columnMap.DbTypeName;
                    columnMap.DataTypeName = columnMap.SchemaColumn.Alias;
                    // Because this check reads ReadOnlyColumns, it also catches columns added
                    // earlier by AddInputMappings, so mixing both input methods does not map a
                    // column twice.
                    if (!Context.ReadOnlyColumns.Any(x => x.DbTypeName == columnMap.DbTypeName))
                    {
                        Context.SizedColumns.Add(columnMap);
                        Context.ReadOnlyColumns.Add(columnMap);
                    }
                }
                catch
                {
                    if (!ThrowOnError) throw;
                }
            }

            return true;
        }

        /// <summary>
        /// Works like AddOutputColumns, except that a column already in DefaultColumns is skipped
        /// instead of added again.
        /// </summary>
        private bool AddOutputColumnsFromNames(IEnumerable<string> listOfColumnsOrigen_UserInputCased)
        {
            foreach (string propertyName in listOfColumnsOrigen_UserInputCased)
            {
                string sourceColumnUserCase = propertyName;
                if (ColumnNameOverrides != null)
                    if (ColumnNameOverrides.ContainsKey(sourceColumnUserCase))
                        sourceColumnUserCase = ColumnNameOverrides[sourceColumnUserCase];
                try
                {
                    Column columnInfo = FindColumn(sourceColumnUserCase, Context.IsTempTable, CaseSensitive2, false);
                    ColumnMappingState propMapping = new ColumnMappingState()
                    {
                        Reference = Context.Metadata.CreateAccessor(propertyName),
                        SchemaColumn = columnInfo,
                        Direction = ColumnMappingDirectionType.Output
                    };
                    propMapping.CollationName = propMapping.SchemaColumn.Name;
                    propMapping.DbTypeName = propMapping.SchemaColumn.EscapedName;
                    propMapping.ColumnName = propMapping.DbTypeName;
                    propMapping.DataTypeName = propMapping.SchemaColumn.Alias;
                    // The check compares escaped column names. Two different source names that
                    // resolve, through overrides, to the same column keep only the first, and any
                    // entry added earlier by AddOutputColumns or AddOutputMappings also blocks a
                    // new one.
                    if (!Context.DefaultColumns.Any(x => x.DbTypeName == propMapping.DbTypeName))
                    {
                        Context.SizedColumns.Add(propMapping);
                        Context.DefaultColumns.Add(propMapping);
                    }
                }
                catch
                {
                    if (!ThrowOnError) throw;
                }
            }

            return true;
        }
    }
}
