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
        internal static bool TryGetIdentityOption(MemberInfo member, out string value)
        {
            // The attribute is matched by full type name instead of by type, so a matching name
            // from any assembly counts. Inherited attributes are ignored, and zero or several
            // matches return false.
            var attribute = member.GetCustomAttributes(false).Where(q => q.GetType().FullName == "System.ComponentModel.DataAnnotations.Schema.TableAttribute").ToArray();

            if (attribute.Length == 1)
            {
                var at = attribute[0];
                var prop = at.GetType().GetProperty("DatabaseGeneratedOption");
                if (prop != null)
                {
                    var v = prop.GetValue(at, null);
                    // A null or empty value is treated the same as no value.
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

        internal static bool TryGetColumnAttributeName(MemberInfo member, out string value)
        {
            var attribute = member.GetCustomAttributes(false).Where(q => q.GetType().FullName == "System.ComponentModel.DataAnnotations.Schema.TableAttribute").ToArray();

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

        private bool TryGetAttributeName(MemberInfo member, out string value)
        {
            var attribute = member.GetCustomAttributes(false).Where(q => q.GetType().FullName == "System.ComponentModel.DataAnnotations.Schema.TableAttribute").ToArray();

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

        private bool HasKeyAttribute(MemberInfo member)
        {
            var attribute = member.GetCustomAttributes(false).Where(q => q.GetType().FullName == "System.ComponentModel.DataAnnotations.Schema.TableAttribute").ToArray();

            return attribute.Length == 1;
        }

        private void UnlockReadOnlyColumns()
        {
            // Only DataTable and IEnumerable<DataRow> sources are unlocked. Only columns that were
            // read-only are recorded, so LockReadOnlyColumns restores those and leaves the rest as
            // they were.
            if (Context.SourceMappings.Count > 0)
            {
                if (SourceData is DataTable)
                {
                    DataTable dt = (DataTable)SourceData;
                    Context.UnlockedColumns = new List<DataColumn>();

                    foreach (ColumnMapping2 i in Context.SourceMappings)
                    {
                        if (i.SourceColumn != null)
                        {
                            // SourceName takes precedence over SourceOrdinal when both are set.
                            var source = (i.SourceColumn.SourceName != null) ? dt.Columns[i.SourceColumn.SourceName] : dt.Columns[i.SourceColumn.SourceOrdinal];
                            if (source.ReadOnly)
                            {
                                source.ReadOnly = false;
                                Context.UnlockedColumns.Add(source);
                            }
                        }
                    }
                }
                else if (SourceData is IEnumerable<DataRow>)
                {
                    Context.UnlockedColumns = new List<DataColumn>();
                    // All rows are assumed to share the table of the first row. First() throws on
                    // an empty sequence.
                    DataTable dt = ((IEnumerable<DataRow>)SourceData).First().Table;

                    foreach (ColumnMapping2 i in Context.SourceMappings)
                    {
                        if (i.SourceColumn != null)
                        {
                            var source =  (i.SourceColumn.SourceName != null) ? dt.Columns[i.SourceColumn.SourceName] : dt.Columns[i.SourceColumn.SourceOrdinal];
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
                // A null source gets an empty ObjectRecordSource, and any failure during
                // conversion is rethrown with the original exception as its inner exception.
                Context.Iterator = SourceData == null ? new ObjectRecordSource() : ObjectRecordSource.Create(SourceData);
                flag = true;
            }
            catch (Exception e)
            {
                exception = e;
            }

            if (!flag)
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

        private void ThrowIteratorDiagnostics()
        {
            StringBuilder sb = new StringBuilder();

            sb.AppendLine("Original DataSource Type: " + DataSource.GetType().FullName);
            sb.AppendLine("IteratorType: " + Context.Iterator.GetType().FullName);
            sb.AppendLine("IsStreaming: " + Context.Iterator.IsStreaming.ToString());
            if (Context.Iterator is ObjectRecordSource)
            {
                ObjectRecordSource rasIterator = (ObjectRecordSource)Context.Iterator;
                // Reading exhausts the iterator. That is acceptable only because this method
                // always ends by throwing.
                while (rasIterator.Read())
                {
                    if (rasIterator.Current == null)
                    {
                        sb.AppendLine("Iterator Null Value At: " + rasIterator.Position);

                        if (rasIterator.Values != null)
                        {
                            // Values is indexed by the iterator's current Position.
                            object value = rasIterator.Values[rasIterator.Position];
                            sb.AppendLine("ValueList IsNull? " + (value == null));
                        }
                    }
                }
            }

            throw new Exception(sb.ToString());
        }

        private void ApplySchemaName()
        {
            Context.TableName = Mapper.BuildSubsetName(DestinationSchemaName, Context.TableName);
        }

        private void NormalizeTableName()
        {
            Context.TableName = Mapper.EscapeValue(Context.TableName);
        }

        private bool HasDestinationTableName()
        {
            return !string.IsNullOrEmpty(Context.TableName);
        }

        private void ResolveDestinationTableName()
        {
            string tableName = "";

            if (SourceData != null)
            {
                object ao = Context.Iterator.OriginalSource;
                // The DataTable and DataRow checks use the iterator's OriginalSource, while the
                // generic check uses SourceData.
                if (ao is DataTable) { 
                    tableName = ((DataTable) ao).TableName;
                } else if (ao is IList<DataRow>) { 
                    tableName = ((IList<DataRow>) ao).First().Table.TableName;
                } 
                else if (SourceData.GetType().IsGenericTypeCore())
                {
                    // The first generic argument is the element type, so List<Customer> yields
                    // Customer. Object, ExpandoObject, names starting with "<>" and types under
                    // "System." give no name.
                    Type iteratorType = SourceData.GetType().GetGenericArgumentsCore()[0];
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
                                    if (!string.IsNullOrEmpty(sn) && !string.IsNullOrEmpty(tt))
                                    {
                                        // Schema "sales" and table "Order" give "sales.Order". A
                                        // match where both parts are empty leaves the name empty.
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
                                    // With no attribute, the type name is used as the table name
                                    // as it stands.
                                    tableName = iteratorType.Name;
                                }
                            }
                        }
                    }
                }
            }
            else
            {
                // A null SourceData falls back to EntityType.Name.
                tableName = EntityType.Name;
            }

            // An empty result leaves any TableName already in the context unchanged.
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

        private void ResolveTableNameMapping()
        {
            Context.FormattedTableName = TableNameUtility.FormatTableName(Context.TableName, true);

            // This compares the names ordinally and case-sensitively, so a change in casing alone
            // counts as formatted.
            Context.IsTableNameFormatted = !Context.TableName.Equals(Context.FormattedTableName);
        }

        private void PrepareDataTableColumns()
        {
            // This conversion runs only when IgnoreErrors is set, and it changes the caller's
            // DataTable in place.
            if (IgnoreErrors)
            {
                if (SourceData is IRowProvider)
                {
                    ((IRowProvider)SourceData).PrepareColumns(Context.DestinationMappings);
                }
                else if (SourceData is DataTable)
                {
                    DataTable dt = (DataTable)SourceData;

                    foreach (ColumnMapping2 m in Context.DestinationMappings)
                    {
                        var dataTableColumn = dt.Columns[m.SourceKey.ToString()];

                        // A string source column bound to a Bit destination is rebuilt as a bool
                        // column, row by row. DBNull values stay DBNull.
                        if (m.Column.DbType != null && m.Column.DbType.Equals(System.Data.SqlDbType.Bit) && dataTableColumn.DataType == typeof(string))
                        {
                            // A GUID is used as the temporary column name so it cannot clash with
                            // an existing column while both columns exist.
                            Guid g = Guid.NewGuid();

                            string newBoolColumnName = g.ToString();
                            dt.Columns.Add(newBoolColumnName, typeof(bool));

                            foreach (DataRow row in dt.Rows)
                            {
                                if (row[dataTableColumn] != DBNull.Value)
                                {
                                    string v = row[dataTableColumn].ToString();
                                    int intVal;
                                    // Integers are tried first, so "0" gives false and any other
                                    // integer (for example "2") gives true. Other text goes
                                    // through Convert.ToBoolean(string), which accepts only "true"
                                    // or "false" in any case and throws FormatException otherwise.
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

                            // The old column is removed before the rename because column names in
                            // a DataTable must be unique. The converted column keeps the original
                            // name but now sits last, so its ordinal changes.
                            dt.Columns.Remove(dataTableColumn);

                            dt.Columns[newBoolColumnName].ColumnName = dataTableColumn.ColumnName;
                        }
                    }
                }
            }
        }

        private void ResolveRowsAffectedValidation()
        {
            // This only turns validation on and never clears a value already set.
            Context.ValidateRowsAffected = Context.ValidateRowsAffected || RowsAffectedRequired || ForceRowsAffectedValidation;
        }

        internal bool ShouldApplyRowCheck()
        {
            return HasIdentityColumn || IsColumnsFromMetadata || HasKeyColumns || HasComputedColumns || DefaultRowCheck;
        }

        internal bool HasGraphOperations()
        {
            // Only the root operation (no GraphParent) reports graph operations.
            return GraphParent == null && GraphOperations != null && GraphOperations.Count > 0 && ((!HasIdentityColumn && !HasComputedColumns && !HasKeyColumns) || IncludeGraphOperationBuilder == null);
        }

        private bool AddColumnMappings(IEnumerable<string> columnNames)
        {
            foreach (var mapping in columnNames)
            {
                string value = mapping;

                // ColumnNameMap renames the destination lookup only. SourceKey is still built from
                // the original source name.
                if (ColumnNameMap != null && ColumnNameMap.ContainsKey(value))
                    value = ColumnNameMap[value];

                try
                {
                    var column = FindColumn(value, Context.Columns, CaseSensitive2, false);

                    var columnMapping = new ColumnMapping2 { SourceKey = Context.Iterator.GetSourceKey(mapping), Column = column, Direction = ColumnMappingDirectionType.Input };
                    columnMapping.Name = columnMapping.Column.Name;
                    columnMapping.EscapedName = columnMapping.Column.EscapedName;
                    columnMapping.FormattedName = columnMapping.EscapedName;
                    columnMapping.TypeDeclaration = columnMapping.Column.TypeDeclaration;

                    // A duplicate name, compared case-insensitively, is skipped, so the first
                    // mapping wins. InputMappings and AllMappings are always updated together.
                    if (!Context.AllMappings.Any(q => string.Equals(q.Name, columnMapping.Name, StringComparison.OrdinalIgnoreCase)))
                    {
                        Context.InputMappings.Add(columnMapping);
                        Context.AllMappings.Add(columnMapping);
                    }
                }
                catch
                {
                    // When ThrowOnError is false, a column that cannot be mapped is skipped
                    // silently. The method returns true in every case.
                    if (ThrowOnError)
                        throw;
                }
            }

            return true;
        }
    }
}
