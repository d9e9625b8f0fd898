/*
 * Prepares a bulk operation's source data and destination metadata, keeping shared state in
 * `context`. `CreateValueIterator` wraps `DataSource` in an `AccessorIterator` as
 * `context.Source`. `ResolveDestinationTableName` reads `context.Source.Source` and
 * `BuildColumnMappings` calls `context.Source.CreateAccessor`, so both need that iterator first.
 * Table names come from a `DataTable`, the first `DataRow`'s table, a generic element type and its
 * attributes, or `EntityType`, and can then be escaped or schema-qualified.
 * `PrepareColumnsForDataTable` temporarily clears `ReadOnly` on source columns named by output
 * mappings, and `LockReadOnlyColumns` sets it back from the list it records.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Dynamic;
using System.Linq;
using GarbeNia.Internal;
using GarbeNia.Internal.InformationSchema;

namespace GarbeNia
{
    public partial class BulkOperation
    {
        /// <summary>
        /// Attributes match by simple type name "TableAttribute", so one from any namespace counts.
        /// Exactly one must be present: zero or several give false. Inherited attributes are not
        /// read. The `Name` property is read by reflection, and a missing property, a null value or
        /// an empty string also gives false with `name` left null.
        /// </summary>
        internal static bool TryGetNameAttribute(System.Reflection.MemberInfo member, out string name)
        {
            name = null;
            object[] attributes = member.GetCustomAttributes(false);
            object[] matches = attributes.Where(it => it.GetType().Name == "TableAttribute").ToArray();
            if (matches.Length != 1)
            {
                return false;
            }
            object attribute = matches[0];
            System.Reflection.PropertyInfo nameProperty = attribute.GetType().GetProperty("Name");
            if (nameProperty != null)
            {
                object value = nameProperty.GetValue(attribute, null);
                if (!(value is null))
                {
                    if (!string.IsNullOrEmpty(value.ToString()))
                    {
                        name = value.ToString();
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Uses the same rules as `TryGetNameAttribute`: one attribute named "TableAttribute", read
        /// through its `Name` property, with false and a null `name` when there is no single match
        /// or no non-empty value.
        /// </summary>
        private bool TryGetNameAttributeValue(System.Reflection.MemberInfo member, out string name)
        {
            name = null;
            object[] attributes = member.GetCustomAttributes(false);
            object[] matches = attributes.Where(it => it.GetType().Name == "TableAttribute").ToArray();
            if (matches.Length != 1)
            {
                return false;
            }
            object attribute = matches[0];
            System.Reflection.PropertyInfo nameProperty = attribute.GetType().GetProperty("Name");
            if (nameProperty != null)
            {
                object value = nameProperty.GetValue(attribute, null);
                if (!(value is null))
                {
                    if (!string.IsNullOrEmpty(value.ToString()))
                    {
                        name = value.ToString();
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// True only when exactly one attribute's simple type name is "IgnoreAttribute"; none, or
        /// two or more, give false. Inherited attributes are not read.
        /// </summary>
        private bool HasSingleAttribute(System.Reflection.MemberInfo member)
        {
            object[] attributes = member.GetCustomAttributes(false);
            object[] matches = attributes.Where(it => it.GetType().Name == "IgnoreAttribute").ToArray();
            return matches.Length == 1;
        }

        /// <summary>
        /// Does nothing unless there are output mappings and the source is a `DataTable` or a
        /// sequence of `DataRow`. A `DataColumn` marked `ReadOnly` rejects changes to rows already
        /// in its table, and clearing the flag lets later code assign to these columns. Each column
        /// is found by `SourceName` when set, otherwise by `SourceOrdinal`.
        /// </summary>
        private void PrepareColumnsForDataTable()
        {
            System.Data.DataTable table = default;
            if (context.OutputMappings.Count > 0)
            {
                if (DataSource is DataTable)
                {
                    // The list is replaced on each call, so `LockReadOnlyColumns` restores only
                    // the columns unlocked by the most recent call.
                    context.UnlockedReadOnlyColumns = new List<System.Data.DataColumn>();
                    table = (System.Data.DataTable)DataSource;
                    using (IEnumerator<ColumnMapping2> enumerator = context.OutputMappings.GetEnumerator())
                        while (enumerator.MoveNext())
                        {
                            ColumnMapping2 mapping = enumerator.Current;
                            if (mapping.ColumnMapping != null)
                            {
                                System.Data.DataColumn column = (mapping.ColumnMapping.SourceName != null) ? table.Columns[mapping.ColumnMapping.SourceName] : table.Columns[mapping.ColumnMapping.SourceOrdinal];
                                // Only columns that were read-only are recorded in context.UnlockedReadOnlyColumns, so
                                // LockReadOnlyColumns restores exactly those and leaves writable
                                // columns writable.
                                if (column.ReadOnly)
                                {
                                    column.ReadOnly = false;
                                    context.UnlockedReadOnlyColumns.Add(column);
                                }
                            }
                        }
                }
                else if (DataSource is IEnumerable<DataRow>)
                {
                    context.UnlockedReadOnlyColumns = new List<System.Data.DataColumn>();
                    // The first row's `Table` stands for every row. `First` throws
                    // `InvalidOperationException` when the sequence is empty.
                    table = ((IEnumerable<System.Data.DataRow>)DataSource).First().Table;
                    using (IEnumerator<ColumnMapping2> enumerator = context.OutputMappings.GetEnumerator())
                        while (enumerator.MoveNext())
                        {
                            ColumnMapping2 mapping = enumerator.Current;
                            if (mapping.ColumnMapping != null)
                            {
                                System.Data.DataColumn column = (mapping.ColumnMapping.SourceName != null) ? table.Columns[mapping.ColumnMapping.SourceName] : table.Columns[mapping.ColumnMapping.SourceOrdinal];
                                if (column.ReadOnly)
                                {
                                    column.ReadOnly = false;
                                    context.UnlockedReadOnlyColumns.Add(column);
                                }
                            }
                        }
                }
            }
        }

        /// <summary>
        /// Sets `ReadOnly` back to true for each recorded column. When `PrepareColumnsForDataTable`
        /// never created the list, for example with no output mappings, nothing happens.
        /// </summary>
        private void LockReadOnlyColumns()
        {
            if (context.UnlockedReadOnlyColumns != null)
            {
                using (List<DataColumn>.Enumerator enumerator = context.UnlockedReadOnlyColumns.GetEnumerator())
                    while (enumerator.MoveNext())
                    {
                        enumerator.Current.ReadOnly = true;
                    }

            }
        }

        /// <summary>
        /// If `CreateIterator` throws, `context.Source` keeps its previous value. The error is
        /// rethrown as a general `Exception` whose inner exception is the original.
        /// </summary>
        private void CreateValueIterator()
        {
            bool succeeded = false; Exception error = null;
            try
            {
                if (DataSource == null)
                {
                    // With no data source, an empty AccessorIterator is used, so later code can
                    // always read context.Source without a null check.
                    var iterator = new AccessorIterator();
                    context.Source = iterator;
                }
                else
                {
                    context.Source = AccessorIterator.CreateIterator(DataSource);
                }
                succeeded = true;
            }
            catch (Exception ex)
            {
                error = ex;
            }
            if (!succeeded)
            {
                throw new Exception("An error occured while converting the DataSource to AccessorIterator. See the inner exception for details.", error);
            }
        }

        private void ValidateDataSourceNotNull()
        {
            if (DataSource == null)
            {
                throw new Exception("The DataSource property cannot be null. You must specify a valid DataSource.");
            }
        }

        /// <summary>
        /// Builds a diagnostic report and then throws it as the exception message. The report holds
        /// the source type, the streaming flag and the iterator type. For an `AccessorIterator` it
        /// also walks the remaining items and records each position whose current item is null.
        /// `DataSource` and `context.Source` must be set, and the walk uses up the iterator.
        /// </summary>
        private void ThrowIteratorDiagnostics()
        {
            var builder = new System.Text.StringBuilder();
            builder.AppendLine("Original DataSource Type: " + DataSource.GetType().FullName);
            builder.AppendLine("IsStreaming: " + context.Source.IsStreaming2.ToString());
            builder.AppendLine("IteratorType: " + context.Source.GetType().FullName);
            AccessorIteratorBase iteratorBase = context.Source;
            if (iteratorBase is AccessorIterator)
            {
                AccessorIterator iterator = (AccessorIterator)iteratorBase;
                while (iterator.MoveNext())
                {
                    if (iterator.currentItem is null)
                    {
                        builder.AppendLine("Iterator Null Value At: " + iterator.Position.ToString());
                        if (iterator.SourceList != null)
                        {
                            // Reads the underlying list entry at the same position, showing
                            // whether the null comes from the list itself.
                            object value = iterator.SourceList[iterator.Position];
                            builder.AppendLine("ValueList IsNull? " + (value is null).ToString());
                        }
                    }
                }
            }
            throw new Exception(builder.ToString());
        }

        /// <summary>
        /// The combined schema and table name overwrites `context.DestinationTableName`, so this
        /// must run after the table name is resolved.
        /// </summary>
        private void QuoteSchemaName()
        {
            context.DestinationTableName = BulkWriter.BuildSubsetName(DestinationSchemaName, context.DestinationTableName);
        }

        private void QuoteTableName()
        {
            context.DestinationTableName = BulkWriter.NormalizeName(context.DestinationTableName);
        }

        private bool HasDestinationTableName()
        {
            return (!string.IsNullOrEmpty(context.DestinationTableName));
        }

        /// <summary>
        /// `DataTable` and `IList&lt;DataRow&gt;` are tested on the iterator's wrapped source, but
        /// the generic case tests `DataSource`'s own type. An element type's attributes take
        /// precedence over its name. For example, `List&lt;Customer&gt;` without attributes yields
        /// "Customer". Name "Orders" with schema "dbo" yields "dbo.Orders", and name "Orders" alone
        /// yields "Orders". A schema without a name throws. When no name results,
        /// `context.DestinationTableName` keeps its earlier value and no escaping is done.
        /// </summary>
        private void ResolveDestinationTableName()
        {
            string tableName = "";
            if (!(DataSource is null))
            {
                object source = context.Source.Source;
                if (source is DataTable)
                {
                    tableName = ((System.Data.DataTable)source).TableName;
                }
                else if (source is IList<DataRow>)
                {
                    // An empty row list makes `First` throw `InvalidOperationException`.
                    tableName = ((IList<DataRow>)source).AsEnumerable().First().Table.TableName;
                }
                else if (DataSource.GetType().IsGenericTypeCore())
                {
                    // Only the first generic argument is used. For `List<Customer>` this is
                    // `Customer`; `object` and `ExpandoObject` elements give no name.
                    System.Type elementType = DataSource.GetType().GetGenericArgumentsCore()[0];
                    if (elementType != typeof(object))
                    {
                        if (elementType != typeof(ExpandoObject))
                        {
                            // Compiler-generated types, such as anonymous types whose names start
                            // with "<>", and types from System namespaces give no table name. In
                            // that case context.DestinationTableName is left unchanged.
                            if (!elementType.Name.StartsWith_InvariantCulture_Core("<>"))
                            {
                                if (!elementType.FullName.StartsWith_InvariantCulture_Core("System."))
                                {
                                    string name, schemaName;
                                    if (!TryGetNameAndSchemaAttributes(elementType, out name, out schemaName))
                                    {
                                        tableName = elementType.Name;
                                    }
                                    else if (!string.IsNullOrEmpty(schemaName) && !string.IsNullOrEmpty(name))
                                    {
                                        tableName = ($"{schemaName}.{name}");
                                    }
                                    else if (!string.IsNullOrEmpty(name))
                                    {
                                        tableName = name;
                                    }
                                    else if (!string.IsNullOrEmpty(schemaName))
                                    {
                                        throw new Exception("Oops! A schema name has been found in the DataAnnoation but not table name. The table name is mandatory.");
                                    }
                                }
                            }
                        }
                    }
                }
            }
            else
            {
                // With no `DataSource`, the table name comes from `EntityType`, which must then be
                // set.
                tableName = EntityType.Name;
            }
            if (!string.IsNullOrEmpty(tableName))
            {
                context.DestinationTableName = tableName;
                // Escaping is done only when `escapeTableName` is set. The unescaped name stays in
                // `context.DestinationTableName`.
                if (escapeTableName)
                {
                    ResolveEscapedTableName();
                }
            }
        }

        private void ValidateDestinationTableName()
        {
            if ((string.IsNullOrEmpty(context.DestinationTableName)))
            {
                throw new Exception("The DestinationTableName cannot be null or empty. You must specify a valid DestinationTableName.");
            }
        }

        private void ResolveEscapedTableName()
        {
            // The escaped form is kept separately, so code needing the raw name still has it.
            context.EscapedDestinationTableName = NameEscaper.EscapeTableName(context.DestinationTableName, true);
            // IsDestinationTableNameEscaped records whether escaping changed the name, comparing the original with the
            // escaped value using ordinal string equality.
            context.IsDestinationTableNameEscaped = context.DestinationTableName.Equals(context.EscapedDestinationTableName) == false;
        }

        /// <summary>
        /// Runs only when `cpu` is set. An `IBulkValueSource` converts its own columns, and the
        /// method returns. For a `DataTable`, each staging column mapped to a `Bit` destination
        /// whose source column holds strings is replaced by a `bool` column of the same name. The
        /// replacement is added last, so the column's ordinal position changes.
        /// </summary>
        private void ConvertBitColumns()
        {
            string tempColumnName; int number = default;
            if (cpu)
            {
                if (DataSource is IBulkValueSource)
                {
                    ((IBulkValueSource)DataSource).ConvertColumns(context.StagingColumns);
                    return;
                }
                if (DataSource is DataTable)
                {
                    System.Data.DataTable table = (System.Data.DataTable)DataSource;
                    using (List<ColumnMapping2>.Enumerator enumerator = context.StagingColumns.GetEnumerator())
                    {
                        while (enumerator.MoveNext())
                        {
                            ColumnMapping2 mapping = enumerator.Current;
                            // The source column is looked up by the accessor's string form, which
                            // must equal a column name in the table.
                            System.Data.DataColumn column = table.Columns[mapping.Accessor.ToString()];
                            if (mapping.DestinationColumn.DbType != null)
                            {
                                if (mapping.DestinationColumn.DbType.Equals(System.Data.SqlDbType.Bit))
                                {
                                    if (column.DataType == typeof(string))
                                    {
                                        // A new GUID gives the temporary column a name that is
                                        // very unlikely to match an existing column.
                                        tempColumnName = System.Guid.NewGuid().ToString();
                                        table.Columns.Add(tempColumnName, typeof(bool));
                                        foreach (DataRow row in table.Rows)
                                        {
                                            string text = row[column].ToString();
                                            // Integer text is tried first: "0" gives false, and
                                            // "1" or "5" give true. A `DBNull` value becomes the
                                            // empty string and fails the parse, so it reaches the
                                            // null branch.
                                            if (int.TryParse(text, out number))
                                            {
                                                row[tempColumnName] = Convert.ToBoolean(number);
                                            }
                                            else if (row[column] != DBNull.Value)
                                            {
                                                // Non-numeric text must be "True" or "False" in any
                                                // letter case; other text such as "yes" makes
                                                // `Convert.ToBoolean` throw `FormatException`.
                                                row[tempColumnName] = Convert.ToBoolean(text);
                                            }
                                            else
                                            {
                                                row[tempColumnName] = DBNull.Value;
                                            }
                                        }
                                        // The removed column object still holds its name, which is
                                        // then given to the replacement column.
                                        table.Columns.Remove(column);
                                        table.Columns[tempColumnName].ColumnName = column.ColumnName;
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        private void ResolveRowsAffectedValidation()
        {
            // Once context.HasCustomKey is true, it stays true. Otherwise it is forced on by jqj, or else takes
            // ForceRowsAffectedValidation.
            context.HasCustomKey = (((context.HasCustomKey) || (true == jqj)) ? true : ForceRowsAffectedValidation);
        }

        /// <summary>
        /// Each source name may be translated through `PropertyToColumnNames` and is then matched
        /// against the destination columns. This uses `context.DestinationCaseSensitive` and
        /// `AllowIgnoreCaseFallback`. Each match becomes an input mapping added to both
        /// `context.ColumnMappings` and `context.InputMappings`.
        /// </summary>
        private bool BuildColumnMappings(IEnumerable<string> names)
        {
            GarbeNia.Internal.InformationSchema.Column column = default;
            foreach (string name in names)
            {
                string key = name;
                if (PropertyToColumnNames != null)
                {
                    if (PropertyToColumnNames.ContainsKey(key))
                    {
                        // Names found in PropertyToColumnNames are translated to another column name before lookup.
                        // The mapping still keeps the untranslated name for reading values from
                        // the iterator.
                        key = PropertyToColumnNames[key];
                    }
                }
                try
                {
                    column = FindColumn(key, context.DestinationCaseSensitive, AllowIgnoreCaseFallback, false);
                    // The accessor reads values by the source name, while the mapping's names come
                    // from the destination column found.
                    var mapping = new ColumnMapping2() { Accessor = context.Source.CreateAccessor(name), DestinationColumn = column, Direction = ColumnMappingDirectionType.Input };
                    mapping.Name = mapping.DestinationColumn.Name;
                    mapping.DestinationName = mapping.DestinationColumn.EscapedName;
                    // The staging name is set to the escaped destination name, the same value as
                    // `DestinationName`.
                    mapping.StagingName = mapping.DestinationName;
                    mapping.ColumnNameSource = mapping.DestinationColumn.hnx;
                    // When two source names resolve to the same destination column, the first one
                    // seen is kept and later ones are dropped. For example, "Id" and "ID" under
                    // case-insensitive lookup keep only "Id". Columns are compared with `==`.
                    if (!context.InputMappings.Any(it => it.DestinationColumn == mapping.DestinationColumn))
                    {
                        context.ColumnMappings.Add(mapping);
                        context.InputMappings.Add(mapping);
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
    }
}
