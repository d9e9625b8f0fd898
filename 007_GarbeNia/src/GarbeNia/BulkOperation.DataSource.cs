/*
 * Gathers the preparation steps of a bulk operation, all working through the shared Context
 * object. Attribute helpers read mapping metadata by reflection, matching the attribute's
 * namespace and looking up a property by name. CreateSourceIterator stores the source wrapper in
 * Context.Metadata, and ResolveDestinationTableName, BuildColumnMappings and
 * ThrowIteratorDiagnostics read it from there, so it has to exist first. The destination name is
 * then resolved, checked, and escaped into Context.ResolvedName. For DataTable sources,
 * UnlockSourceColumns clears ReadOnly on mapped columns and records them so that
 * LockDestinationColumns can set it back, and MapDataTableColumns may replace string columns with
 * boolean ones in place.
 */
namespace GarbeNia
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Data;
    using System.Data.SqlClient;
    using System.Dynamic;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Text;
    using System.Xml.Linq;
    using System.Xml.Serialization;
    using GarbeNia.Internal;
    using GarbeNia.Internal.InformationSchema;

    public partial class BulkOperation : IDisposable
    {
        /// <summary>
        /// Succeeds only when exactly one attribute from the LINQ to SQL or Entity Framework
        /// metadata namespaces sits on the member; zero or two or more such attributes give false.
        /// </summary>
        internal static bool TryGetDatabaseGeneratedValue(MemberInfo i, out string s)
        {
            object a = null;
            PropertyInfo ag = null;
            object[] o = i.GetCustomAttributes(false).Where(j => j.GetType().Namespace == "System.Data.Linq.Mapping" || j.GetType().Namespace == "System.Data.Entity.Core.Metadata.Edm").ToArray();
            if (o.Length == 1)
            {
                a = o[0];
                // The property is looked up by name on whatever attribute matched, so an attribute
                // without DatabaseGeneratedOption simply yields false.
                ag = a.GetType().GetProperty("DatabaseGeneratedOption");

                if (ag != null)
                {
                    var v = ag.GetValue(a, null);
                    if (v != null)
                    {
                        // A null value or text that converts to empty counts as not found, so s is
                        // only ever non-empty on success.
                        if (!string.IsNullOrEmpty(v.ToString()))
                        {
                            s = v.ToString();
                            return true;
                        }
                    }
                }
            }
            s = null;
            return false;
        }

        /// <summary>
        /// Uses the same single-attribute rule as TryGetDatabaseGeneratedValue, but reads the
        /// attribute's Name property.
        /// </summary>
        internal static bool TryGetTableName(MemberInfo i, out string s)
        {
            object a = null;
            PropertyInfo ag = null;
            object[] o = i.GetCustomAttributes(false).Where(j => j.GetType().Namespace == "System.Data.Linq.Mapping" || j.GetType().Namespace == "System.Data.Entity.Core.Metadata.Edm").ToArray();
            if (o.Length == 1)
            {
                a = o[0];
                ag = a.GetType().GetProperty("Name");

                if (ag != null)
                {
                    var v = ag.GetValue(a, null);
                    if (v != null)
                    {
                        if (!string.IsNullOrEmpty(v.ToString()))
                        {
                            s = v.ToString();
                            return true;
                        }
                    }
                }
            }
            s = null;
            return false;
        }

        private bool TryGetColumnName(MemberInfo i, out string s)
        {
            object a = null;
            PropertyInfo ag = null;
            // The second namespace here differs from the two table-level helpers, so an attribute
            // from System.Data.Entity.Core.Metadata.Edm is not read for column names.
            object[] o = i.GetCustomAttributes(false).Where(j => j.GetType().Namespace == "System.Data.Linq.Mapping" || j.GetType().Namespace == "System.Data.Entity.ModelConfiguration.Model").ToArray();
            if (o.Length == 1)
            {
                a = o[0];
                ag = a.GetType().GetProperty("Name");

                if (ag != null)
                {
                    var v = ag.GetValue(a, null);
                    if (v != null)
                    {
                        if (!string.IsNullOrEmpty(v.ToString()))
                        {
                            s = v.ToString();
                            return true;
                        }
                    }
                }
            }
            s = null;
            return false;
        }

        /// <summary>
        /// True only for exactly one DataAnnotations attribute; a member carrying two, such as Key
        /// and Column, gives false.
        /// </summary>
        private bool HasSingleMatchingAttribute(MemberInfo i)
        {
            var o = i.GetCustomAttributes(false).Where(j => j.GetType().Namespace == "System.ComponentModel.DataAnnotations").ToArray();
            return o.Length == 1;
        }

        private void UnlockSourceColumns()
        {
            // Only sources with default columns are touched; Context.DataColumns remains whatever
            // it was otherwise.
            if (Context.DefaultColumns.Count > 0)
            {
                if (SourceData is DataTable)
                {
                    DataTable t = (DataTable)SourceData;

                    Context.DataColumns = new List<DataColumn>();

                    foreach (var m in Context.DefaultColumns)
                    {
                        if (m.Mapping != null)
                        {
                            // A mapping given by name is looked up by name, and by ordinal only
                            // when SourceName is null.
                            var c = m.Mapping.SourceName != null ? t.Columns[m.Mapping.SourceName] : t.Columns[m.Mapping.SourceOrdinal];
                            // Only columns that were read-only are recorded, so relocking later
                            // restores exactly those and leaves writable columns alone.
                            if (c.ReadOnly)
                            {
                                c.ReadOnly = false;
                                Context.DataColumns.Add(c);
                            }
                        }
                    }
                }
                else if (SourceData is IEnumerable<DataRow>)
                {
                    Context.DataColumns = new List<DataColumn>();

                    // The DataTable is taken from the first row, so the sequence must contain at
                    // least one row.
                    var t = ((IEnumerable<DataRow>)SourceData).First().Table;
                    foreach (var m in Context.DefaultColumns)
                    {
                        if (m.Mapping != null)
                        {
                            var c = m.Mapping.SourceName != null ? t.Columns[m.Mapping.SourceName] : t.Columns[m.Mapping.SourceOrdinal];
                            if (c.ReadOnly)
                            {
                                c.ReadOnly = false;
                                Context.DataColumns.Add(c);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Sets ReadOnly again on the columns UnlockSourceColumns recorded; with no recorded list
        /// it does nothing.
        /// </summary>
        private void LockDestinationColumns()
        {
            if (Context.DataColumns != null)
            {
                foreach (var c in Context.DataColumns)
                {
                    c.ReadOnly = true;
                }
            }
        }

        private void CreateSourceIterator()
        {
            // Any failure, including one from AccessorIterator.Create, is rethrown as a general
            // exception that keeps the cause as its inner exception.
            bool success = false;
            Exception exception = null;
            try
            {
                // A null source still gets an empty iterator, so later code can read
                // Context.Metadata without a null check.
                Context.Metadata = SourceData == null ? new AccessorIterator() : AccessorIterator.Create(SourceData);
                success = true;
            }
            catch (Exception ex)
            {
                exception = ex;
            }

            if (!success)
            {
                throw new Exception("An error occured while converting the DataSource to AccessorIterator. See the inner exception for details.", exception);
            }
        }

        private void ValidateDataSource()
        {
            if (SourceData == null)
            {
                throw new Exception("The DataSource property cannot be null. You must specify a valid DataSource.");
            }
        }

        /// <summary>
        /// Always ends by throwing; the message carries the source type, the streaming flag, the
        /// iterator type, and for an AccessorIterator every position whose current item is null.
        /// </summary>
        private void ThrowIteratorDiagnostics()
        {
            StringBuilder sb = new StringBuilder();

            sb.AppendLine("Original DataSource Type: " + DataSource.GetType().FullName);
            sb.AppendLine("IsStreaming: " + Context.Metadata.IsStreaming2);
            sb.AppendLine("IteratorType: " + Context.Metadata.GetType().FullName);

            BulkDataWriter writer = Context.Metadata;

            if (writer is AccessorIterator)
            {
                AccessorIterator enumerator = (AccessorIterator)writer;

                // Walking with MoveNext advances the iterator itself, which is acceptable only
                // because the method throws afterwards.
                while (enumerator.MoveNext())
                {
                    if (enumerator.CurrentItem == null)
                    {
                        sb.AppendLine("Iterator Null Value At: " + enumerator.Position2);

                        if (enumerator.Items != null)
                        {
                            // Indexes Items with the same position, to show whether the null
                            // already exists in the underlying list.
                            object objectEnumerator = enumerator.Items[enumerator.Position2];
                            sb.AppendLine("ValueList IsNull? " + (objectEnumerator == null));
                        }
                    }
                }
            }

            throw new Exception(sb.ToString());
        }

        /// <summary>
        /// Replaces TargetName with what Executor.ComposeSubsetName returns for
        /// DestinationSchemaName and the current name.
        /// </summary>
        private void ApplySchemaName()
        {
            string destinationTableName = Context.TargetName;
            Context.TargetName = Executor.ComposeSubsetName(DestinationSchemaName, destinationTableName);
        }

        private void ApplyNameFormatting()
        {
            Context.TargetName = Executor.UnwrapSubsetName(Context.TargetName);
        }

        private bool HasDestinationTableName()
        {
            return !string.IsNullOrEmpty(Context.TargetName);
        }

        /// <summary>
        /// Picks a name from the source in order: a DataTable's TableName, the table of an
        /// IList&lt;DataRow&gt;'s first row, then the element type of a generic source; with no
        /// source it uses EntityType.Name.
        /// </summary>
        private void ResolveDestinationTableName()
        {
            string tableName = string.Empty;

            if (SourceData != null)
            {
                object enumerable = Context.Metadata.Source2;
                if (enumerable is DataTable)
                {
                    tableName = ((DataTable)enumerable).TableName;
                }
                else if (enumerable is IList<DataRow>)
                {
                    // First() needs a non-empty list here.
                    tableName = ((IList<DataRow>)enumerable).First().Table.TableName;
                }
                else if (SourceData.GetType().IsGenericTypeCore())
                {
                    // Only the first generic argument is considered, so for a List<Order> the type
                    // is Order.
                    var type = SourceData.GetType().GetGenericArgumentsCore()[0];
                    if (type != typeof(object))
                    {
                        if (type != typeof(ExpandoObject))
                        {
                            // Names starting with <>, such as anonymous types, and types under
                            // System. give no table name, which leaves the target name as it was.
                            if (!type.Name.StartsWith_InvariantCulture_Core("<>"))
                            {
                                if (!type.FullName.StartsWith_InvariantCulture_Core("System."))
                                {
                                    // If TryGetNameAndSchema reports schema sales and name Orders,
                                    // the name becomes sales.Orders; a name alone is used as it
                                    // is; a true result with neither leaves the name empty.
                                    if (TryGetNameAndSchema(type, out var name, out var schema))
                                    {
                                        if (!string.IsNullOrEmpty(schema) && !string.IsNullOrEmpty(name))
                                        {
                                            tableName = schema + "." + name;
                                        }
                                        else if (!string.IsNullOrEmpty(name))
                                        {
                                            tableName = name;
                                        }
                                        else if (!string.IsNullOrEmpty(schema))
                                        {
                                            throw new Exception("Oops! A schema name has been found in the DataAnnoation but not table name. The table name is mandatory.");
                                        }
                                    }
                                    else
                                    {
                                        // Without mapping information the plain type name is used,
                                        // so Order maps to a table named Order.
                                        tableName = type.Name;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            else
            {
                tableName = EntityType.Name;
            }

            // An empty result keeps any TargetName set earlier instead of clearing it.
            if (!string.IsNullOrEmpty(tableName))
            {
                Context.TargetName = tableName;
                // DisableDotCheckForEscapeTableName skips escaping, leaving ResolvedName and
                // IsPrefixed as they were.
                if (!DisableDotCheckForEscapeTableName)
                {
                    ComputeEscapedTableName();
                }
            }
        }

        private void ValidateDestinationTableName()
        {
            if (string.IsNullOrEmpty(Context.TargetName))
            {
                throw new Exception("The DestinationTableName cannot be null or empty. You must specify a valid DestinationTableName.");
            }
        }

        private void ComputeEscapedTableName()
        {
            // A dotted name holds a schema part, and only such a name is escaped part by part here.
            Context.ResolvedName = Context.TargetName.Contains(".") ? "[" + Context.TargetName.Replace(".", "].[") + "]" : Context.TargetName;
            // For dbo.Orders the resolved name is [dbo].[Orders] and IsPrefixed is true; for
            // Orders nothing changes and IsPrefixed is false.
            Context.IsPrefixed = !Context.TargetName.Equals(Context.ResolvedName);
        }

        /// <summary>
        /// Does anything only when IgnoreMappingErrors is true: an IBulkDataTarget source receives
        /// the added columns as its column order, and a DataTable source has string columns bound
        /// for bit destinations converted to bool.
        /// </summary>
        private void MapDataTableColumns()
        {
            if (IgnoreMappingErrors)
            {
                if (SourceData is IBulkDataTarget)
                {
                    ((IBulkDataTarget)SourceData).SetColumnOrder(Context.AddedColumns);
                }
                else if (SourceData is DataTable)
                {
                    DataTable table = (DataTable)SourceData;

                    foreach (var a in Context.AddedColumns)
                    {
                        // The source column is found by the text of the mapping's Reference.
                        DataColumn dataColumn = table.Columns[a.Reference.ToString()];
                        if (a.SchemaColumn.DbType != null)
                        {
                            if (a.SchemaColumn.DbType.Equals(SqlDbType.Bit))
                            {
                                if (dataColumn.DataType == typeof(string))
                                {
                                    // A fresh Guid gives the temporary column a name that cannot
                                    // collide with an existing column.
                                    Guid m = Guid.NewGuid();
                                    string rtl = m.ToString();

                                    table.Columns.Add(rtl, typeof(bool));
                                    foreach (DataRow row in table.Rows)
                                    {
                                        string s = row[dataColumn].ToString();

                                        // Null stays null; integer text converts by value, so 0
                                        // gives false and 1 or 5 gives true; other text must read
                                        // true or false in any case, else Convert.ToBoolean throws
                                        // a FormatException.
                                        if (row[dataColumn] == DBNull.Value)
                                        {
                                            row[rtl] = DBNull.Value;
                                        }
                                        else if (int.TryParse(s, out var r))
                                        {
                                            row[rtl] = Convert.ToBoolean(r);
                                        }
                                        else
                                        {
                                            row[rtl] = Convert.ToBoolean(s);
                                        }
                                    }
                                    // Removing the original and renaming the new column keeps the
                                    // name the mapping uses, but the column now sits last in the
                                    // table's column order.
                                    table.Columns.Remove(dataColumn);
                                    table.Columns[rtl].ColumnName = dataColumn.ColumnName;
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Can only turn the flag on: it stays true once set, and read-only mode or forced
        /// validation set it too.
        /// </summary>
        private void ConfigureRowsAffectedValidation()
        {
            Context.IsTransactional = Context.IsTransactional || IsReadOnlyMode || ForceRowsAffectedValidation;
        }

        /// <summary>
        /// For each source name, finds the destination column and records an input mapping; the
        /// return value is always true.
        /// </summary>
        private bool BuildColumnMappings(IEnumerable<string> details)
        {
            foreach (string i in details)
            {
                string b = i;

                if (ColumnNameOverrides != null)
                {
                    // An override changes only the destination lookup; for CustomerId mapped to
                    // CustId, the column CustId is searched while the accessor still reads
                    // CustomerId from the source.
                    if (ColumnNameOverrides.ContainsKey(b))
                    {
                        b = ColumnNameOverrides[b];
                    }
                }
                try
                {
                    Column column = FindColumn(b, Context.IsTempTable, CaseSensitive2, false);
                    var mapping = new ColumnMappingState() { Reference = Context.Metadata.CreateAccessor(i), SchemaColumn = column, Direction = ColumnMappingDirectionType.Input };

                    // The mapping's fields are filled from the schema column: Name into
                    // CollationName, EscapedName into both DbTypeName and ColumnName, and Alias
                    // into DataTypeName.
                    mapping.CollationName = mapping.SchemaColumn.Name;
                    mapping.DbTypeName = mapping.SchemaColumn.EscapedName;
                    mapping.ColumnName = mapping.DbTypeName;
                    mapping.DataTypeName = mapping.SchemaColumn.Alias;

                    // Compared without regard to case on DbTypeName, the first source name that
                    // reaches a destination column keeps it, and later ones are skipped.
                    if (Context.ReadOnlyColumns.Any(x => x.DbTypeName.Equals(mapping.DbTypeName, StringComparison.InvariantCultureIgnoreCase)))
                    {
                        continue;
                    }

                    // Each new mapping goes into both lists, and ReadOnlyColumns then acts as the
                    // duplicate check for later names.
                    Context.SizedColumns.Add(mapping);
                    Context.ReadOnlyColumns.Add(mapping);
                }
                catch
                {
                    // A failed lookup propagates when ThrowOnError is false; when it is true the
                    // name is skipped and left unmapped.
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
