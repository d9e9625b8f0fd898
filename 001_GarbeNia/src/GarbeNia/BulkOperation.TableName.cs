/*
 * Helpers of the bulk operation that work out the destination table name and its column mappings,
 * and prepare the data source. The attribute readers find data-annotation attributes by comparing
 * their full type name as a string, so an attribute type matches by name alone. The table name
 * comes from the original data source, an annotated element type or EntityType, and is stored in
 * Context.TableName, where schema prefixing, escaping and formatting rewrite it in place.
 * Read-only DataTable columns are unlocked and later relocked through the list kept in
 * Context.UnlockedColumns. AddColumnMappings fills Context.InputColumns and Context.AllColumns
 * from source column names.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;
using System.ComponentModel.DataAnnotations.Schema;
using GarbeNia.Internal;
using GarbeNia.Internal.InformationSchema;
using System.Text;

namespace GarbeNia
{
    public partial class BulkOperation
    {
        /// <summary>
        /// Reads DatabaseGeneratedAttribute by reflection on its DatabaseGeneratedOption property
        /// and returns the enum value as text, for example "Identity". Inherited attributes are
        /// ignored because GetCustomAttributes is called with false. Exactly one matching attribute
        /// is required, so zero or two of them both give false with a null value. A null option or
        /// an option whose text is empty also gives false.
        /// </summary>
        internal static bool TryGetIdentityOption(MemberInfo member, out string value)
        {
            var attribute = member.GetCustomAttributes(false).Where(q => q.GetType().FullName == "System.ComponentModel.DataAnnotations.Schema.DatabaseGeneratedAttribute").ToArray();

            if (attribute.Length == 1)
            {
                var at = attribute[0];
                var prop = at.GetType().GetProperty("DatabaseGeneratedOption");
                if (prop != null)
                {
                    var v = prop.GetValue(at, null);
                    if (v != null && !string.IsNullOrEmpty(v.ToString()))
                    {
                        value = v.ToString();
                        return true;
                    }
                }
            }

            value = null;
            return false;
        }

        /// <summary>
        /// Returns the Name of a single ColumnAttribute on the member. It follows the same rules as
        /// TryGetIdentityOption: the attribute is matched by full type name, inherited attributes
        /// are not read, and a missing, duplicated or empty name gives false and null.
        /// </summary>
        internal static bool TryGetColumnAttributeName(MemberInfo member, out string value)
        {
            var attribute = member.GetCustomAttributes(false).Where(q => q.GetType().FullName == "System.ComponentModel.DataAnnotations.Schema.ColumnAttribute").ToArray();

            if (attribute.Length == 1)
            {
                var at = attribute[0];
                var prop = at.GetType().GetProperty("Name");
                if (prop != null)
                {
                    var v = prop.GetValue(at, null);
                    if (v != null && !string.IsNullOrEmpty(v.ToString()))
                    {
                        value = v.ToString();
                        return true;
                    }
                }
            }

            value = null;
            return false;
        }

        /// <summary>
        /// Instance counterpart of TryGetColumnAttributeName with identical logic. A member without
        /// a usable ColumnAttribute name yields false and a null value.
        /// </summary>
        private bool TryGetAttributeName(MemberInfo member, out string value)
        {
            var attribute = member.GetCustomAttributes(false).Where(q => q.GetType().FullName == "System.ComponentModel.DataAnnotations.Schema.ColumnAttribute").ToArray();

            if (attribute.Length == 1)
            {
                var at = attribute[0];
                var prop = at.GetType().GetProperty("Name");
                if (prop != null)
                {
                    var v = prop.GetValue(at, null);
                    if (v != null && !string.IsNullOrEmpty(v.ToString()))
                    {
                        value = v.ToString();
                        return true;
                    }
                }
            }

            value = null;
            return false;
        }

        /// <summary>
        /// A member counts as not mapped only when exactly one NotMappedAttribute, found by full
        /// type name, is declared directly on it.
        /// </summary>
        private bool HasNotMappedAttribute(MemberInfo member)
        {
            var attribute = member.GetCustomAttributes(false).Where(q => q.GetType().FullName == "System.ComponentModel.DataAnnotations.Schema.NotMappedAttribute").ToArray();

            return attribute.Length == 1;
        }

        /// <summary>
        /// Nothing happens when there are no source mappings or when the source is neither a
        /// DataTable nor a sequence of DataRow. In those cases Context.UnlockedColumns keeps its
        /// earlier value.
        /// </summary>
        private void UnlockReadOnlyColumns()
        {
            if (Context.SourceMappings.Count > 0)
            {
                if (DataSource is DataTable)
                {
                    DataTable dt = (DataTable)DataSource;
                    // The list is replaced, not appended to, so it holds only the columns unlocked
                    // by this call. LockReadOnlyColumns later relocks exactly these.
                    Context.UnlockedColumns = new List<DataColumn>();

                    foreach (ColumnMapping2 i in Context.SourceMappings)
                    {
                        if (i.Mapping != null)
                        {
                            // A source name takes priority over the ordinal, and the ordinal is
                            // used only when SourceName is null.
                            var source = (i.Mapping.SourceName != null) ? dt.Columns[i.Mapping.SourceName] : dt.Columns[i.Mapping.SourceOrdinal];
                            // Only columns that were read-only are unlocked and recorded, so
                            // columns that were already writable stay writable after relocking.
                            if (source.ReadOnly)
                            {
                                source.ReadOnly = false;
                                Context.UnlockedColumns.Add(source);
                            }
                        }
                    }
                }
                else if (DataSource is IEnumerable<DataRow>)
                {
                    Context.UnlockedColumns = new List<DataColumn>();
                    // The table is taken from the first row, so the sequence must contain at least
                    // one row. First throws on an empty sequence.
                    DataTable dt = ((IEnumerable<DataRow>)DataSource).First().Table;

                    foreach (ColumnMapping2 i in Context.SourceMappings)
                    {
                        if (i.Mapping != null)
                        {
                            var source =  (i.Mapping.SourceName != null) ? dt.Columns[i.Mapping.SourceName] : dt.Columns[i.Mapping.SourceOrdinal];
                            if (source.ReadOnly)
                            {
                                source.ReadOnly = false;
                                Context.UnlockedColumns.Add(source);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Sets ReadOnly back to true on each column that UnlockReadOnlyColumns recorded. It does
        /// nothing if unlocking never ran.
        /// </summary>
        private void LockReadOnlyColumns()
        {
            if (Context.UnlockedColumns != null)
            {
                foreach (var i in Context.UnlockedColumns)
                {
                    i.ReadOnly = true;
                }
            }
        }

        private void CreateAccessorIterator()
        {
            bool flag = false;
            Exception exception = null;
            try
            {
                // A null DataSource gives an empty ObjectRecordSource instead of an error. Any
                // other value is converted by ObjectRecordSource.Create.
                Context.DataSource = DataSource == null ? new ObjectRecordSource() : ObjectRecordSource.Create(DataSource);
                flag = true;
            }
            catch (Exception e)
            {
                exception = e;
            }

            // A conversion failure is rethrown as a generic Exception, and the original failure is
            // kept as InnerException.
            if (!flag)
            {
                throw new Exception("An error occured while converting the DataSource to AccessorIterator. See the inner exception for details.", exception);
            }
        }

        private void ValidateDataSource()
        {
            if (DataSource == null)
            {
                throw new Exception("The DataSource property cannot be null. You must specify a valid DataSource.");
            }
        }

        /// <summary>
        /// Builds a description of the source and iterator and always ends by throwing it. For an
        /// ObjectRecordSource it runs the iterator to the end and reports each position whose
        /// Current is null, so the iterator is consumed by this call.
        /// </summary>
        private void ThrowIteratorDiagnostics()
        {
            StringBuilder sb = new StringBuilder();

            sb.AppendLine("Original DataSource Type: " + DataSource.GetType().FullName);
            sb.AppendLine("IteratorType: " + Context.DataSource.GetType().FullName);
            sb.AppendLine("IsStreaming: " + Context.DataSource.IsStreaming.ToString());
            if (Context.DataSource is ObjectRecordSource)
            {
                ObjectRecordSource rasIterator = (ObjectRecordSource)Context.DataSource;
                while (rasIterator.MoveNext())
                {
                    if (rasIterator.Current == null)
                    {
                        sb.AppendLine("Iterator Null Value At: " + rasIterator.CurrentIndex);

                        if (rasIterator.Values != null)
                        {
                            // Values is indexed by CurrentIndex, which assumes the value list is
                            // aligned with the iterator's positions.
                            object value = rasIterator.Values[rasIterator.CurrentIndex];
                            sb.AppendLine("ValueList IsNull? " + (value == null));
                        }
                    }
                }
            }

            throw new Exception(sb.ToString());
        }

        /// <summary>
        /// Context.TableName is both input and output, so a second call would combine the schema
        /// with the name already produced by the first call.
        /// </summary>
        private void ApplySchemaName()
        {
            Context.TableName = Mapper.BuildSubsetName(DestinationSchemaName, Context.TableName);
        }

        /// <summary>
        /// Like ApplySchemaName, this escapes the current Context.TableName in place, so repeated
        /// calls act on already-escaped text.
        /// </summary>
        private void NormalizeTableName()
        {
            Context.TableName = Mapper.EscapeValue(Context.TableName);
        }

        private bool HasDestinationTableName()
        {
            return !string.IsNullOrEmpty(Context.TableName);
        }

        /// <summary>
        /// Context.DataSource must already be set by CreateAccessorIterator, because OriginalSource
        /// is read from it whenever DataSource is not null.
        /// </summary>
        private void ResolveDestinationTableName()
        {
            string tableName = "";

            if (DataSource != null)
            {
                object ao = Context.DataSource.OriginalSource;
                if (ao is DataTable) { 
                    tableName = ((DataTable) ao).TableName;
                } else if (ao is IList<DataRow>) { 
                    tableName = ((IList<DataRow>) ao).First().Table.TableName;
                } 
                else if (DataSource.GetType().IsGenericTypeCore())
                {
                    Type iteratorType = DataSource.GetType().GetGenericArgumentsCore()[0];
                    if (iteratorType != typeof(object) && iteratorType != typeof(System.Dynamic.ExpandoObject))
                    {
                        if (!iteratorType.Name.StartsWith_InvariantCulture_Core("<>"))
                        {
                            if (!iteratorType.FullName.StartsWith_InvariantCulture_Core("System."))
                            {
                                string tt;
                                string sn;
                                bool found = TryGetAttributeNameAndSchema(iteratorType, out tt, out sn);
                                if (found)
                                {
                                    // With a schema "sales" and a table "Orders" found in the
                                    // annotations, the result is "sales.Orders". A table name
                                    // alone gives "Orders". A schema without a table name throws.
                                    if (!string.IsNullOrEmpty(sn) && !string.IsNullOrEmpty(tt))
                                    {
                                        tableName = sn + "." + tt;
                                    }
                                    else if (!string.IsNullOrEmpty(tt))
                                    {
                                        tableName = tt;
                                    }
                                    else if (!string.IsNullOrEmpty(sn))
                                    {
                                        throw new Exception("Oops! A schema name has been found in the DataAnnoation but not table name. The table name is mandatory.");
                                    }
                                }
                                else
                                {
                                    // When no annotation is found, the bare type name is used
                                    // without a namespace.
                                    tableName = iteratorType.Name;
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

            // An empty result leaves Context.TableName as it was, so a name that was already set
            // is not overwritten.
            if (!string.IsNullOrEmpty(tableName))
            {
                Context.TableName = tableName;

                if (ResolveTableNames)
                {
                    ResolveTableNameMapping();
                }
            }
        }

        private void ValidateDestinationTableName()
        {
            if (string.IsNullOrEmpty(Context.TableName))
            {
                throw new Exception("The DestinationTableName cannot be null or empty. You must specify a valid DestinationTableName.");
            }
        }

        /// <summary>
        /// IsTableNameFormatted is true only when TableNameUtility.FormatTableName returns text
        /// that differs, by exact comparison, from Context.TableName.
        /// </summary>
        private void ResolveTableNameMapping()
        {
            Context.FormattedTableName = TableNameUtility.FormatTableName(Context.TableName, true);

            Context.IsTableNameFormatted = !Context.TableName.Equals(Context.FormattedTableName);
        }

        /// <summary>
        /// Runs only when IgnoreErrors is set. For a DataTable it replaces each string column whose
        /// destination type is Bit with a bool column that has the same name.
        /// </summary>
        private void PrepareDataTableColumns()
        {
            if (IgnoreErrors)
            {
                if (DataSource is IRowSource)
                {
                    ((IRowSource)DataSource).MapColumns(Context.AllColumns);
                }
                else if (DataSource is DataTable)
                {
                    DataTable dt = (DataTable)DataSource;

                    foreach (ColumnMapping2 m in Context.AllColumns)
                    {
                        var dataTableColumn = dt.Columns[m.Binding.ToString()];

                        if (m.Column.DbType != null && m.Column.DbType.Equals(System.Data.SqlDbType.Bit) && dataTableColumn.DataType == typeof(string))
                        {
                            // A GUID string is used as a temporary column name so that it does not
                            // collide with an existing column.
                            Guid g = Guid.NewGuid();

                            string newBoolColumnName = g.ToString();
                            dt.Columns.Add(newBoolColumnName, typeof(bool));

                            foreach (DataRow row in dt.Rows)
                            {
                                if (row[dataTableColumn] != DBNull.Value)
                                {
                                    string v = row[dataTableColumn].ToString();
                                    int intVal;
                                    // Numeric text converts as zero to false and any other number
                                    // to true, so "2" becomes true. Other text goes to
                                    // Convert.ToBoolean, so "True" works and "yes" throws.
                                    if (int.TryParse(v, out intVal))
                                    {
                                        row[newBoolColumnName] = Convert.ToBoolean(intVal);
                                    }
                                    else
                                    {
                                        row[newBoolColumnName] = Convert.ToBoolean(v);
                                    }
                                }
                                else
                                {
                                    row[newBoolColumnName] = System.DBNull.Value;
                                }
                            }

                            // Removing the old column and renaming the new one keeps the original
                            // name. The converted column now sits at the end of the table, so its
                            // ordinal changes.
                            dt.Columns.Remove(dataTableColumn);

                            dt.Columns[newBoolColumnName].ColumnName = dataTableColumn.ColumnName;
                        }
                    }
                }
            }
        }

        private void ResolveRowsAffectedValidation()
        {
            // The flag is combined with its own previous value, so once it is true it stays true.
            Context.ValidateRowsAffected = Context.ValidateRowsAffected || UseRowsAffected || ForceRowsAffectedValidation;
        }

        internal bool ShouldApplyRowCheck()
        {
            // A row check is needed if any one of these five conditions holds.
            return HasIdentityColumn || IsColumnsFromMetadata || HasKeyColumns || HasComputedColumns || DefaultRowCheck;
        }

        internal bool HasGraphOperations()
        {
            // Graph operations run only on a top-level operation that has at least one of them.
            // They also need either no identity, computed or key columns, or no
            // IncludeGraphOperationBuilder. For example, a root operation with an identity column
            // and a builder set returns false.
            return GraphParent == null && GraphOperations != null && GraphOperations.Count > 0 && ((!HasIdentityColumn && !HasComputedColumns && !HasKeyColumns) || IncludeGraphOperationBuilder == null);
        }

        private bool AddColumnMappings(IEnumerable<string> columnNames)
        {
            foreach (var mapping in columnNames)
            {
                string value = mapping;

                // ColumnNameMappings renames the destination lookup only. SourceKey is still built from
                // the original source name.
                if (ColumnNameMappings != null && ColumnNameMappings.ContainsKey(value))
                    value = ColumnNameMappings[value];

                try
                {
                    // The destination column is looked up by the possibly renamed value, with the
                    // context's case sensitivity and an optional case-insensitive fallback.
                    var column = FindColumn(value, Context.IsDestinationCaseSensitive, FallbackToCaseInsensitive, false);

                    // The binding is built from the original source name, while the names and type
                    // come from the destination column. The staging name reuses the escaped name.
                    var columnMapping = new ColumnMapping2 { Binding = Context.DataSource.CreateBinding(mapping), Column = column, Direction = ColumnMappingDirectionType.Input };
                    columnMapping.Name = columnMapping.Column.Name;
                    columnMapping.EscapedName = columnMapping.Column.EscapedName;
                    columnMapping.StagingName = columnMapping.EscapedName;
                    columnMapping.TypeDeclaration = columnMapping.Column.TypeDeclaration;

                    // A duplicate name, compared case-insensitively, is skipped, so the first
                    // mapping wins. InputColumns and AllColumns are always updated together.
                    if (!Context.AllColumns.Any(q => string.Equals(q.Name, columnMapping.Name, StringComparison.OrdinalIgnoreCase)))
                    {
                        Context.InputColumns.Add(columnMapping);
                        Context.AllColumns.Add(columnMapping);
                    }
                }
                catch
                {
                    // When ThrowOnError is true, a column that cannot be mapped is skipped
                    // silently. Otherwise the error is rethrown.
                    if (!ThrowOnError)
                        throw;
                }
            }

            // Always returns true. Skipped columns are not reported through the return value.
            return true;
        }
    }
}
