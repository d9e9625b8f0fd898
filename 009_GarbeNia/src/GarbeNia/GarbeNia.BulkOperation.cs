/*
 * Helpers for a bulk copy operation, covering table-name discovery, column preparation and
 * mapping. Table and key attributes are found by reflection through a substring match on the
 * attribute's type name. UnlockMappedColumns clears ReadOnly on mapped DataTable columns and
 * records them in Context.DataColumns, and RestoreReadOnlyColumns later re-locks exactly that
 * list. ConvertDataSourceToIterator must run before ResolveDestinationTableName, because the
 * latter reads Context.Options.Current. AddColumnMappings then pairs each source field with a
 * destination schema column, and the results accumulate in Context.Chunks and
 * Context.ParentTables.
 */
using GarbeNia.Internal;
using GarbeNia.Internal.InformationSchema;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Reflection;

namespace GarbeNia
{
    public partial class BulkOperation : IDisposable
    {
        /// <summary>
        /// Any attribute whose type's full name contains "TableAttribute" counts, whatever its
        /// namespace, and its public Name property is read by reflection. For example, one
        /// [Table("Orders")] yields "Orders" and true, while no matching attribute, two of them, or
        /// a null or empty Name yields false with dataAnnotation null.
        /// </summary>
        internal static bool TryGetNameAttribute(MemberInfo member, out string dataAnnotation)
        {
            object tableAttribute = null;
            PropertyInfo tableName = null;
            dataAnnotation = null;

            // Passing false asks for attributes declared on this member only, not ones it
            // inherits.
            object[] attributes = member.GetCustomAttributes(false);

            object[] attributesIs = attributes.Where(a => a.GetType().FullName.Contains("TableAttribute")).ToArray();

            // Both zero matches and more than one match are rejected, so the name is only taken
            // when it is unambiguous.
            if (attributesIs.Length != 1)
            {
                return false;
            }

            tableAttribute = attributesIs[0];

            if (tableName == null)
            {
                // GetProperty returns null when the attribute type has no public property called
                // Name, which ends the lookup with false.
                tableName = tableAttribute.GetType().GetProperty("Name");

                if (tableName == null)
                {
                    return false;
                }
            }

            object value = tableName.GetValue(tableAttribute, null);

            if (value != null)
            {
                // An empty string is treated the same as a missing value.
                if (!string.IsNullOrEmpty(value.ToString()))
                {
                    dataAnnotation = value.ToString();
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Follows the same steps as TryGetNameAttribute: exactly one attribute whose type name
        /// contains "TableAttribute", then its public Name property, returning true only for a
        /// non-empty string.
        /// </summary>
        bool TryGetSchemaAttribute(MemberInfo member, out string dataAnnotation)
        {
            object tableAttribute = null;
            PropertyInfo tableName = null;
            dataAnnotation = null;

            object[] attributes = member.GetCustomAttributes(false);

            object[] attributesIs = attributes.Where(a => a.GetType().FullName.Contains("TableAttribute")).ToArray();

            if (attributesIs.Length != 1)
            {
                return false;
            }

            tableAttribute = attributesIs[0];

            if (tableName == null)
            {
                tableName = tableAttribute.GetType().GetProperty("Name");

                if (tableName == null)
                {
                    return false;
                }
            }

            object value = tableName.GetValue(tableAttribute, null);

            if (value != null)
            {
                if (!string.IsNullOrEmpty(value.ToString()))
                {
                    dataAnnotation = value.ToString();
                    return true;
                }
            }

            return false;
        }

        bool HasUniqueAttribute(MemberInfo member)
        {
            object[] attributes = member.GetCustomAttributes(false);

            // This is true only when exactly one attribute whose type name contains "KeyAttribute",
            // other than a foreign-key attribute, is present, so a member with two such attributes
            // reports false.
            object[] attributesIs = attributes.Where(a => a.GetType().FullName.Contains("KeyAttribute") && !a.GetType().FullName.Contains("ForeignKeyAttribute")).ToArray();

            return attributesIs.Length == 1;
        }

        /// <summary>
        /// Only runs when Context.Filters has entries and the source is a DataTable or a sequence
        /// of DataRow. Each mapped column is located by SourceName when it has one, otherwise by
        /// SourceOrdinal. Columns already writable are not recorded, so RestoreReadOnlyColumns
        /// re-locks only the ones unlocked here.
        /// </summary>
        void UnlockMappedColumns()
        {
            if (this.Context.Filters.Count > 0)
            {
                if (RawDataSource is System.Data.DataTable)
                {
                    DataTable dataTable = ((System.Data.DataTable)RawDataSource);

                    // A new list replaces any earlier record, so only the columns unlocked by this
                    // call are restored later.
                    this.Context.DataColumns = new List<DataColumn>();

                    foreach (BulkColumnInfo column in this.Context.Filters)
                    {
                        if (column.Mapping != null)
                        {
                            // force to ignore the readonly condition
                            DataColumn dColumn = column.Mapping.SourceName != null ? dataTable.Columns[column.Mapping.SourceName] : dataTable.Columns[column.Mapping.SourceOrdinal];

                            if (dColumn.ReadOnly)
                            {
                                dColumn.ReadOnly = false;
                                this.Context.DataColumns.Add(dColumn);
                            }
                        }
                    }
                }
                else if (RawDataSource is IEnumerable<DataRow>)
                {
                    this.Context.DataColumns = new List<DataColumn>();

                    // Columns are looked up on the table of the first row, and First throws
                    // InvalidOperationException when the sequence has no rows.
                    DataTable dataTable = ((IEnumerable<DataRow>)RawDataSource).First().Table;

                    foreach (BulkColumnInfo column in this.Context.Filters)
                    {
                        if (column.Mapping != null)
                        {
                            // force to ignore the readonly condition
                            DataColumn dColumn = column.Mapping.SourceName != null ? dataTable.Columns[column.Mapping.SourceName] : dataTable.Columns[column.Mapping.SourceOrdinal];

                            if (dColumn.ReadOnly)
                            {
                                dColumn.ReadOnly = false;
                                this.Context.DataColumns.Add(dColumn);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Sets ReadOnly back on each column UnlockMappedColumns recorded. If that list was never
        /// created, because there were no filters or the source was of another kind, nothing
        /// happens.
        /// </summary>
        void RestoreReadOnlyColumns()
        {
            if (this.Context.DataColumns != null)
            {
                foreach (DataColumn column in this.Context.DataColumns)
                {
                    column.ReadOnly = true;
                }
            }
        }

        /// <summary>
        /// A null source gives an empty AccessorIterator, and anything else goes through
        /// AccessorIterator.Wrap. Any exception is rethrown as a general Exception with the
        /// original as InnerException, so callers get one message whatever the cause.
        /// </summary>
        void ConvertDataSourceToIterator()
        {
            bool isSucess = false;
            Exception exceptionKeeped = null;

            try
            {
                // works fine for empty list
                this.Context.Options = RawDataSource == null ? new AccessorIterator() : AccessorIterator.Wrap(RawDataSource);

                isSucess = true;
            }
            catch (Exception ex)
            {
                exceptionKeeped = ex;
            }

            if (!isSucess)
            {
                throw new Exception("An error occured while converting the DataSource to AccessorIterator. See the inner exception for details.", exceptionKeeped);
            }
        }

        void ValidateDataSourceNotNull()
        {
            if (RawDataSource == null)
            {
                throw new Exception("The DataSource property cannot be null. You must specify a valid DataSource.");
            }
        }

        /// <summary>
        /// Builds a text report of the source type, the streaming flag and the iterator type, and
        /// always finishes by throwing it as the exception message.
        /// </summary>
        void ThrowIteratorDiagnostics()
        {
            DataSource2 iteratorDataSource = this.Context.Options;

            StringBuilder sb = new StringBuilder();

            do
            {
                sb.AppendLine("Original DataSource Type: " + this.DataSource.GetType().FullName);
                sb.AppendLine("IsStreaming: " + this.Context.Options.IsStreaming);
                sb.AppendLine("IteratorType: " + this.Context.Options.GetType().FullName);

                if (iteratorDataSource is AccessorIterator)
                {
                    AccessorIterator accessorIterator = (AccessorIterator)iteratorDataSource;

                    // MoveNext advances the shared iterator from its current position, so the
                    // report covers only the items not yet read. For each null Current it records
                    // the position and whether the backing Items entry at that position is itself
                    // null.
                    while (accessorIterator.MoveNext())
                    {
                        if (accessorIterator.Current == null)
                        {
                            sb.AppendLine("Iterator Null Value At: " + accessorIterator.Position);

                            if (accessorIterator.Items != null)
                            {
                                object obj = accessorIterator.Items[accessorIterator.Position];

                                sb.AppendLine("ValueList IsNull? " + (obj == null));
                            }
                        }
                    }
                }
            } while (false);

            // This is reached even when no null item was found, in which case the message holds
            // only the three header lines.
            throw new Exception(sb.ToString());
        }

        void ApplyDestinationSchemaName()
        {
            // The combined result replaces MappedName, so a second call would combine the schema
            // with an already qualified name.
            this.Context.MappedName = this.Compiler.BuildQualifiedName(this.DestinationSchemaName, this.Context.MappedName);
        }

        void NormalizeDestinationTableName()
        {
            this.Context.MappedName = this.Compiler.ToSubsetTableName(this.Context.MappedName);
        }

        bool HasDestinationTableName()
        {
            bool isDestinationTableNameNotEmpty = !string.IsNullOrEmpty(this.Context.MappedName);
            return isDestinationTableNameNotEmpty;
        }

        /// <summary>
        /// The name is chosen from the source's kind. A DataTable gives its TableName, and a list
        /// of DataRow gives the first row's table name. A generic collection of a user type gives
        /// the attribute name or the type name, and a null source gives EntityType.Name. When no
        /// name is found, MappedName is left unchanged.
        /// </summary>
        void ResolveDestinationTableName()
        {
            string dest = "";

            if (this.RawDataSource != null)
            {
                // Reads the iterator built by ConvertDataSourceToIterator, which must already have
                // run.
                object iterator = this.Context.Options.Current;

                if (iterator is DataTable)
                {
                    dest = ((DataTable)iterator).TableName;
                }
                else if (iterator is IList<DataRow>)
                {
                    // First throws InvalidOperationException when the list is empty.
                    dest = ((IList<DataRow>)iterator).First().Table.TableName;
                }
                else if (this.RawDataSource.GetType().IsGenericTypeCore())
                {
                    // The first generic argument is used, so a List<Order> yields Order.
                    Type arg = this.RawDataSource.GetType().GetGenericArgumentsCore()[0];

                    if (arg != typeof(object) && arg != typeof(System.Dynamic.ExpandoObject))
                    {
                        // Type names starting with "<>", as anonymous types' do, produce no name.
                        if (!arg.Name.StartsWith_InvariantCulture_Core("<>"))
                        {
                            // Types in System namespaces, such as string in List<string>, produce
                            // no name.
                            if (!arg.FullName.StartsWith_InvariantCulture_Core("System."))
                            {
                                string tableName;
                                string tableSchema;
                                // With tableName "Orders" and tableSchema "sales" the result is
                                // "sales.Orders". A schema with no table name throws, and if both
                                // come back empty dest stays "".
                                if (TryGetNameAndSchemaAttributes(arg, out tableName, out tableSchema))
                                {
                                    if (!string.IsNullOrEmpty(tableSchema) && !string.IsNullOrEmpty(tableName))
                                    {
                                        dest = tableSchema + "." + tableName;
                                    }
                                    else if (!string.IsNullOrEmpty(tableName))
                                    {
                                        dest = tableName;
                                    }
                                    else if (!string.IsNullOrEmpty(tableSchema))
                                    {
                                        throw new Exception("Oops! A schema name has been found in the DataAnnoation but not table name. The table name is mandatory.");
                                    }
                                }
                                else
                                {
                                    // Name rather than FullName is used, so a type Shop.Order
                                    // gives "Order" with no namespace.
                                    dest = arg.Name;
                                }
                            }
                        }
                    }
                }
            }
            else
            {
                dest = EntityType.Name;
            }

            if (!string.IsNullOrEmpty(dest))
            { 
                this.Context.MappedName = dest;

                if (AutoResolveNames)
                {
                    // Only a non-empty name reaches this point, so ResolveTableMapping never runs
                    // on an empty MappedName from here.
                    ResolveTableMapping();
                }
            }
        }

        void ValidateDestinationTableName()
        {
            if (string.IsNullOrEmpty(this.Context.MappedName))
            {
                throw new Exception("The DestinationTableName cannot be null or empty. You must specify a valid DestinationTableName.");
            }
        }

        void ResolveTableMapping()
        {
            this.Context.DestinationName = SqlServerMetadata.QuoteQualifiedName(this.Context.MappedName);
            // ReplaceInNames is true whenever QuoteQualifiedName changed the text in any way.
            bool isBracketNamed = !this.Context.MappedName.Equals(this.Context.DestinationName);
            this.Context.ReplaceInNames = isBracketNamed;
        }

        /// <summary>
        /// Only acts when SuppressErrors is set. An IBulkWriter source hands the overrides to
        /// CollectNonStringColumns and stops there. For a DataTable, each string column whose
        /// destination is SqlDbType.Bit is replaced by a bool column under the same name.
        /// </summary>
        void ConvertColumnValues()
        {
            string identityNameFinalUsage = null;

            if (SuppressErrors)
            {
                if (RawDataSource is IBulkWriter)
                {
                    ((IBulkWriter)RawDataSource).CollectNonStringColumns(this.Context.Overrides);
                    return;
                }
                else if (RawDataSource is System.Data.DataTable)
                {
                    DataTable dt = (System.Data.DataTable)RawDataSource;

                    foreach (BulkColumnInfo m in this.Context.Overrides)
                    {
                        // The source column is looked up by the text that m.Converter's ToString
                        // returns.
                        DataColumn c = dt.Columns[m.Converter.ToString()];

                        if (m.SchemaColumn.DbType != null)
                        {
                            if (m.SchemaColumn.DbType.Equals(SqlDbType.Bit))
                            {
                                if (c.DataType == typeof(string))
                                {
                                    // A fresh GUID gives the temporary column a name that cannot
                                    // clash with existing columns while both columns coexist.
                                    Guid name = Guid.NewGuid();
                                    identityNameFinalUsage = name.ToString();

                                    dt.Columns.Add(identityNameFinalUsage, typeof(bool));

                                    foreach (DataRow row in dt.Rows)
                                    {
                                        int value = 0;

                                        string stringValue = row[c].ToString();
                                        if (row[c] != DBNull.Value)
                                        {
                                            // Integer text converts as nonzero to true, so "0"
                                            // becomes false and "1" or "2" become true. Other text
                                            // goes to Convert.ToBoolean, which accepts "True" or
                                            // "False" in any letter case and throws
                                            // FormatException for anything else.
                                            if (int.TryParse(stringValue, out value))
                                            {
                                                row[identityNameFinalUsage] = Convert.ToBoolean(value);
                                            }
                                            else
                                            {
                                                row[identityNameFinalUsage] = Convert.ToBoolean(stringValue);
                                            }
                                        }
                                        else
                                        {
                                            // DBNull is kept as DBNull rather than converted,
                                            // because Convert.ToBoolean of the empty text would
                                            // throw.
                                            row[identityNameFinalUsage] = DBNull.Value;
                                        }
                                    }

                                    // The original must be removed before the rename, since a
                                    // DataTable rejects two columns with the same name. The
                                    // converted column ends up in the last position, so ordinals
                                    // of later columns shift.
                                    dt.Columns.Remove(c);
                                    dt.Columns[identityNameFinalUsage].ColumnName = c.ColumnName;
                                }
                            }
                        }
                    }
                }
            }
        }

        void SetRowsAffectedValidation()
        {
            // Once IsTableResolved is true it stays true. SkipAudit or ForceRowsAffectedValidation
            // also force it on.
            this.Context.IsTableResolved = this.Context.IsTableResolved || SkipAudit || this.ForceRowsAffectedValidation;
        }

        /// <summary>
        /// Each field is renamed through ColumnNameOverrides and matched to a destination schema
        /// column via FindColumn. A BulkColumnInfo is built whose accessor still reads the original
        /// field, and it is added unless an equivalent entry exists. The method returns true
        /// whenever it does not throw.
        /// </summary>
        bool AddColumnMappings(IEnumerable<string> fields)
        {
            foreach (string propertyName in fields)
            {
                string destinationColumnName = propertyName;

                if (this.ColumnNameOverrides != null)
                {
                    // For example, an override of "CustomerId" to "CustId" makes the schema lookup
                    // use CustId while CreateAccessor below still reads CustomerId.
                    if (this.ColumnNameOverrides.ContainsKey(destinationColumnName))
                    {
                        destinationColumnName = this.ColumnNameOverrides[destinationColumnName];
                    }
                }

                try
                {
                    RowIdentityFilter filter = new RowIdentityFilter();
                    Internal.InformationSchema.Column dbColumn = null;

                    dbColumn = this.FindColumn(destinationColumnName, this.Context.UseIdentity, this.CaseSensitiveLookup, false);

                    filter.Reference = new BulkColumnInfo()
                    {
                        Converter = this.Context.Options.CreateAccessor(propertyName),
                        SchemaColumn = dbColumn,
                        Direction = ColumnMappingDirectionType.Input
                    };

                    // These copy the schema column's name, escaped name and CLR type name into the
                    // mapping. An exception here, from FindColumn or from CreateAccessor, lands in
                    // the catch below.
                    filter.Reference.DefaultExpression = filter.Reference.SchemaColumn.Name;
                    filter.Reference.Collation = filter.Reference.SchemaColumn.EscapedName;
                    filter.Reference.SourceName = filter.Reference.Collation;
                    filter.Reference.TargetName = filter.Reference.SchemaColumn.clrTypeName;

                    // An entry is skipped when filter.MatchesRow holds for any entry already in
                    // ParentTables. This keeps Chunks and ParentTables from receiving the same
                    // column twice.
                    if (!this.Context.ParentTables.Any(filter.MatchesRow))
                    {
                        this.Context.Chunks.Add(filter.Reference);
                        this.Context.ParentTables.Add(filter.Reference);
                    }
                }
                catch
                {
                    // With ContinueOnError set, a failing field is skipped silently and the loop
                    // goes on to the next one.
                    if (!this.ContinueOnError)
                    {
                        throw;
                    }
                }
            }

            return true;
        }
    }
}
