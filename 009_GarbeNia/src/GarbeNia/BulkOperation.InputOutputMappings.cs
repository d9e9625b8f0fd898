/*
 * Turns member paths or column names into BulkColumnInfo mappings for BulkOperation, resolving
 * each against the table schema and appending it to the shared Context collections. Every mapping
 * goes into Context.Chunks; input mappings also go into Context.ParentTables and output mappings
 * into Context.Filters, and duplicates, where checked, are recognised by the escaped column name
 * held in Collation. Names resolve in a fixed order: an entry in ColumnNameOverrides wins, then a
 * schema attribute on the member if TryFindColumn finds that column, and otherwise the key itself.
 * Failures are rethrown unless ContinueOnError is set, and the two nested methods can first expand
 * a failing class-typed property into its own properties when SuppressErrors is set. Every method
 * returns true or throws.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.Entity.Infrastructure;
using System.Linq;
using System.Reflection;
using Z.EntityFramework.Extensions;
using System.Data.SqlClient;
using System.Runtime.CompilerServices;
using GarbeNia.Internal;
using GarbeNia.Internal.InformationSchema;

namespace GarbeNia {
    public partial class BulkOperation : IDisposable {
        /// <summary>
        /// Maps each member path as an input column; the key is the accessor's string form and the
        /// last member supplies the schema attribute. Returns true even when items were skipped or
        /// their errors swallowed.
        /// </summary>
        private bool AddNestedInputMappings(IEnumerable<MemberAccessor> propertyMappingsItem) {
            foreach (var item in propertyMappingsItem) {
                string key;
                MemberInfo property;
                GarbeNia.Internal.InformationSchema.Column tableColumn;

                key = item.ToString();
                property = item.Members.Last();
                string columnName = null;

                // The override is taken as is, without checking that the column exists, while the
                // attribute name is used only when TryFindColumn finds it. If the attribute is
                // absent or names an unknown column, the lookup falls back to the key string.
                if (ColumnNameOverrides != null && ColumnNameOverrides.ContainsKey(key))
                    columnName = ColumnNameOverrides[key];
                else if (!TryGetSchemaAttribute(property, out columnName) || !TryFindColumn(columnName, Context.UseIdentity, CaseSensitiveLookup, false))
                    columnName = key;

                try {
                    // Anything thrown from here to the end of the try, including by FindColumn,
                    // lands in the catch below.
                    tableColumn = FindColumn(columnName, Context.UseIdentity, CaseSensitiveLookup, false);

                    var columnMapping = new BulkColumnInfo() {
                        Converter = Context.Options.CreateAccessor(item),
                        SchemaColumn = tableColumn,
                        Direction = ColumnMappingDirectionType.Input
                    };
                    // The plain name feeds DefaultExpression, while the escaped name serves as
                    // both Collation and SourceName; Collation is the value the duplicate checks
                    // compare.
                    columnMapping.DefaultExpression = columnMapping.SchemaColumn.Name;
                    columnMapping.Collation = columnMapping.SchemaColumn.EscapedName;
                    columnMapping.SourceName = columnMapping.Collation;
                    columnMapping.TargetName = columnMapping.SchemaColumn.clrTypeName;

                    // A column already in ParentTables is skipped, so two paths that resolve to
                    // the same column yield one input mapping and the first one wins. The check
                    // runs after the mapping is built, so the skipped mapping is simply discarded.
                    if (Context.ParentTables.Any(x => x.Collation == columnMapping.Collation))
                        continue;

                    // Chunks and ParentTables are kept in step here: each accepted input mapping
                    // is added to both.
                    Context.Chunks.Add(columnMapping);
                    Context.ParentTables.Add(columnMapping);
                }
                catch {
                    // With SuppressErrors, a failing member whose last part is a class-typed
                    // property other than string is replaced by one mapping for each suitable
                    // property of that type.
                    if (SuppressErrors) {
                        if (item.Members != null && item.Members.Length > 0) {
                            if (item.Members.Last() is PropertyInfo && (item.Members.Last() as PropertyInfo).PropertyType.IsClassCore() && (item.Members.Last() as PropertyInfo).PropertyType != typeof(string)) {
                                // GetProperties with no arguments returns only the public
                                // properties of the property's declared type.
                                PropertyInfo[] navProperties = ((PropertyInfo)item.Members.Last()).PropertyType.GetProperties();
                                for (int i = 0; i < navProperties.Length; i++) {
                                    var navProperty = navProperties[i];

                                    // Properties for which HasUniqueAttribute is true are left out
                                    // of the expansion.
                                    if (!HasUniqueAttribute(navProperty)) {
                                        string asName = "";
                                        // Child keys join the parent key and the property name
                                        // with a dot, so key Address and property City give
                                        // Address.City.
                                        var navPropKey = item.ToString() + "." + navProperty.Name;

                                        if (ColumnNameOverrides != null && ColumnNameOverrides.ContainsKey(navPropKey)) {
                                            asName = ColumnNameOverrides[navPropKey];
                                        } else if (!TryGetSchemaAttribute(navProperty, out asName) || !TryFindColumn(asName, Context.UseIdentity, CaseSensitiveLookup, false)) {
                                            asName = item.ToString() + "." + navProperty.Name;
                                            if (!TryFindColumn(asName, Context.UseIdentity, CaseSensitiveLookup, false))
                                                continue;
                                        }

                                        // Unlike the outer path, the accessor is built from the
                                        // dotted key string rather than from a MemberAccessor.
                                        // This FindColumn runs inside the catch block, so if it
                                        // throws, the exception leaves the method whatever
                                        // ContinueOnError says.
                                        var columnMapping = new BulkColumnInfo() {
                                            Converter = Context.Options.CreateAccessor(navPropKey),
                                            SchemaColumn = FindColumn(asName, Context.UseIdentity, CaseSensitiveLookup, false),
                                            Direction = ColumnMappingDirectionType.Input
                                        };
                                        columnMapping.DefaultExpression = columnMapping.SchemaColumn.Name;
                                        columnMapping.Collation = columnMapping.SchemaColumn.EscapedName;
                                        columnMapping.SourceName = columnMapping.Collation;
                                        columnMapping.TargetName = columnMapping.SchemaColumn.clrTypeName;

                                        // Same duplicate rule as above: a column already in
                                        // ParentTables, from any earlier item, is not added again.
                                        if (Context.ParentTables.Any(x => x.Collation == columnMapping.Collation))
                                            continue;

                                        Context.Chunks.Add(columnMapping);
                                        Context.ParentTables.Add(columnMapping);
                                    }
                                }
                                // Once expanded, the original failure is dropped and the loop
                                // moves on, so ContinueOnError is not consulted for this item.
                                continue;
                            }
                        }
                    }

                    // Reached when expansion does not apply; the exception is swallowed only if
                    // ContinueOnError is set, and the item then contributes no mapping.
                    if (!ContinueOnError)
                        throw;
                }

            }


            return true;
        }

        /// <summary>
        /// Maps plain column names as output columns. The override changes only the column looked
        /// up: with an override from Total to OrderTotal, the accessor is created for Total while
        /// the schema column is OrderTotal.
        /// </summary>
        private bool AddOutputMappings(IEnumerable<string> additionalColumns) {
            foreach (var item in additionalColumns) {
                var key = item;

                if (ColumnNameOverrides != null && ColumnNameOverrides.ContainsKey(key))
                    key = ColumnNameOverrides[key];

                try {
                    var tableColumn = FindColumn(key, Context.UseIdentity, CaseSensitiveLookup, false);

                    var columnMapping = new BulkColumnInfo() {
                        Converter = Context.Options.CreateAccessor(item),
                        SchemaColumn = tableColumn,
                        Direction = ColumnMappingDirectionType.Output
                    };
                    columnMapping.DefaultExpression = columnMapping.SchemaColumn.Name;
                    columnMapping.Collation = columnMapping.SchemaColumn.EscapedName;
                    columnMapping.SourceName = columnMapping.Collation;
                    columnMapping.TargetName = columnMapping.SchemaColumn.clrTypeName;

                    // No duplicate check here, so a column listed twice gives two entries in both
                    // Chunks and Filters.
                    Context.Chunks.Add(columnMapping);
                    Context.Filters.Add(columnMapping);
                }
                catch {
                    if (!ContinueOnError)
                        throw;
                }
            }

            return true;
        }

        /// <summary>
        /// Same name resolution and error handling as AddNestedInputMappings, but mappings are
        /// Output, go to Context.Filters, and are added without any duplicate check by Collation.
        /// </summary>
        private bool AddNestedOutputMappings(IEnumerable<MemberAccessor> propertyMappingsItem) {
            foreach (var item in propertyMappingsItem) {
                var key = item.ToString();
                MemberInfo property = item.Members.Last();
                string dataColumn = null;

                if (ColumnNameOverrides != null && ColumnNameOverrides.ContainsKey(key))
                    dataColumn = ColumnNameOverrides[key];
                else if (!TryGetSchemaAttribute(property, out dataColumn) || !TryFindColumn(dataColumn, Context.UseIdentity, CaseSensitiveLookup, false))
                    dataColumn = key;

                try {
                    // Any exception from this lookup or the mapping setup below is handled by the
                    // catch, which may expand the property before deciding whether to rethrow.
                    var tableColumn = FindColumn(dataColumn, Context.UseIdentity, CaseSensitiveLookup, false);


                    var columnMapping = new BulkColumnInfo() {
                        Converter = Context.Options.CreateAccessor(item),
                        SchemaColumn = tableColumn,
                        Direction = ColumnMappingDirectionType.Output
                    };
                    columnMapping.DefaultExpression = columnMapping.SchemaColumn.Name;
                    columnMapping.Collation = columnMapping.SchemaColumn.EscapedName;
                    columnMapping.SourceName = columnMapping.Collation;
                    columnMapping.TargetName = columnMapping.SchemaColumn.clrTypeName;

                    Context.Chunks.Add(columnMapping);
                    Context.Filters.Add(columnMapping);
                } catch {
                    if (SuppressErrors) {
                        if (item.Members != null && item.Members.Length > 0) {
                            if (item.Members.Last() is PropertyInfo && (item.Members.Last() as PropertyInfo).PropertyType.IsClassCore() && (item.Members.Last() as PropertyInfo).PropertyType != typeof(string)) {
                                PropertyInfo[] navProperties = ((PropertyInfo)item.Members.Last()).PropertyType.GetProperties();
                                for (int i = 0; i < navProperties.Length; i++) {
                                    var navProperty = navProperties[i];

                                    if (!HasUniqueAttribute(navProperty)) {
                                        // Despite its name, tableName holds a column name,
                                        // resolved the same way as in the input expansion.
                                        string tableName = "";
                                        var navPropKey = item.ToString() + "." + navProperty.Name;


                                        if (ColumnNameOverrides != null && ColumnNameOverrides.ContainsKey(navPropKey)) {
                                            tableName = ColumnNameOverrides[navPropKey];
                                        } else if (!TryGetSchemaAttribute(navProperty, out tableName) || !TryFindColumn(tableName, Context.UseIdentity, CaseSensitiveLookup, false)) {
                                            tableName = item.ToString() + "." + navProperty.Name;
                                            // Child properties whose dotted key matches no column
                                            // are skipped quietly rather than failing the whole
                                            // expansion.
                                            if (!TryFindColumn(tableName, Context.UseIdentity, CaseSensitiveLookup, false))
                                                continue;
                                        }

                                        var columnMapping = new BulkColumnInfo() {
                                            Converter = Context.Options.CreateAccessor(navPropKey),
                                            SchemaColumn = FindColumn(tableName, Context.UseIdentity, CaseSensitiveLookup, false),
                                            Direction = ColumnMappingDirectionType.Output
                                        };
                                        columnMapping.DefaultExpression = columnMapping.SchemaColumn.Name;
                                        columnMapping.Collation = columnMapping.SchemaColumn.EscapedName;
                                        columnMapping.SourceName = columnMapping.Collation;
                                        columnMapping.TargetName = columnMapping.SchemaColumn.clrTypeName;

                                        Context.Chunks.Add(columnMapping);
                                        Context.Filters.Add(columnMapping);
                                    }
                                }
                                // After expansion the original exception is discarded, as in the
                                // input version.
                                continue;
                            }
                        }
                    }

                    if (!ContinueOnError)
                        throw;
                }
            }
            return true;
        }

        /// <summary>
        /// Maps plain names as input columns; as in AddOutputMappings, the override affects only
        /// the schema lookup and the accessor is created from the original name.
        /// </summary>
        private bool AddInputMappings(IEnumerable<string> keepIdentityKeepNulls) {

            foreach (var item in keepIdentityKeepNulls) {
                var key = item;
                if (ColumnNameOverrides != null && ColumnNameOverrides.ContainsKey(item))
                    key = ColumnNameOverrides[item];

                try {
                    var dataColumn = FindColumn(key, Context.UseIdentity, CaseSensitiveLookup, false);

                    var columnMapping = new BulkColumnInfo() {
                        Converter = Context.Options.CreateAccessor(item),
                        SchemaColumn = dataColumn,
                        Direction = ColumnMappingDirectionType.Input
                    };
                    columnMapping.DefaultExpression = columnMapping.SchemaColumn.Name;
                    columnMapping.Collation = columnMapping.SchemaColumn.EscapedName;
                    columnMapping.SourceName = columnMapping.Collation;
                    columnMapping.TargetName = columnMapping.SchemaColumn.clrTypeName;

                    // Because all input methods share ParentTables, a column already added by this
                    // or another input method is skipped here too.
                    if (Context.ParentTables.Any(x => x.Collation == columnMapping.Collation))
                        continue;

                    Context.Chunks.Add(columnMapping);
                    Context.ParentTables.Add(columnMapping);
                } catch {
                    if (!ContinueOnError) {
                        throw;
                    }
                }
            }


            return true;
        }

        /// <summary>
        /// Like AddOutputMappings, but a column already in Filters, including one added by the
        /// other output methods, is skipped, so this call never adds a second mapping for the same
        /// Collation.
        /// </summary>
        private bool AddUniqueOutputMappings(IEnumerable<string> ignoreIdentityIgnoreNulls) {

            foreach (var item in ignoreIdentityIgnoreNulls) {
                var key = item;

                if (ColumnNameOverrides != null && ColumnNameOverrides.ContainsKey(key))
                    key = ColumnNameOverrides[key];

                try {
                    var dataColumn = FindColumn(key, Context.UseIdentity, CaseSensitiveLookup, false);

                    var columnMapping = new BulkColumnInfo() {
                        Converter = Context.Options.CreateAccessor(item),
                        SchemaColumn = dataColumn,
                        Direction = ColumnMappingDirectionType.Output
                    };
                    columnMapping.DefaultExpression = columnMapping.SchemaColumn.Name;
                    columnMapping.Collation = columnMapping.SchemaColumn.EscapedName;
                    columnMapping.SourceName = columnMapping.Collation;
                    columnMapping.TargetName = columnMapping.SchemaColumn.clrTypeName;

                    if (Context.Filters.Any(x => x.Collation == columnMapping.Collation))
                        continue;

                    Context.Chunks.Add(columnMapping);
                    Context.Filters.Add(columnMapping);
                } catch {
                    // A failed name leaves no trace in Chunks or Filters when ContinueOnError lets
                    // the loop go on.
                    if (!ContinueOnError) {
                        throw;
                    }
                }
            }

            return true;
        }
    }
}
