/*
 * Prepares a bulk operation's source and destination by reading data-annotation attributes through
 * reflection, deriving and adjusting the destination table name, wrapping the source in an
 * AccessorIterator and building column mappings into Context. Attributes are matched by their full
 * type name as a string, so the annotations assembly never has to be referenced directly.
 * Read-only DataTable columns used by mappings are unlocked and recorded in Context.ColumnToReset,
 * which RestoreReadOnlyColumns later walks to lock them again. Context.Iterator is read by
 * ResolveDestinationTableName (when Source is set) and by BuildColumnMappings, so
 * CreateAccessorIterator must run before either of them.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Dynamic;
using System.Linq;
using System.Reflection;
using System.Text;
using GarbeNia.Internal;

namespace GarbeNia
{
    /// <summary>
    /// Represents a BulkOperation.
    /// </summary>
    public partial class BulkOperation : IDisposable
    {
        /// <summary>
        /// Succeeds only when exactly one DatabaseGeneratedAttribute is present and its
        /// DatabaseGeneratedOption property yields a non-empty string; because that property is an
        /// enum, the output is the member name, for example "Identity" or "Computed". Zero or
        /// several matching attributes both return false with a null value.
        /// </summary>
        internal static bool TryGetGeneratedOption(MemberInfo propi, out string value)
        {
            var attr = propi.GetCustomAttributes(false).Where(t => t.GetType().FullName == "System.ComponentModel.DataAnnotations.Schema.DatabaseGeneratedAttribute").ToArray();
            if (attr.Length == 1)
            {
                var attribute = attr[0];
                var pi = attribute.GetType().GetProperty("DatabaseGeneratedOption");
                if (pi != null)
                {
                    var val = pi.GetValue(attribute, null);
                    if (val != null)
                    {
                        if (!string.IsNullOrEmpty(val.ToString()))
                        {
                            value = val.ToString();
                            return true;
                        }
                    }
                }
            }

            value = null;
            return false;
        }

        internal static bool TryGetTableAttributeName(MemberInfo propi, out string value)
        {
            // Matching on the full type name string rather than typeof lets the check work without
            // a compile-time dependency on the attribute's assembly.
            var attr = propi.GetCustomAttributes(false).Where(t => t.GetType().FullName == "System.ComponentModel.DataAnnotations.Schema.TableAttribute").ToArray();
            if (attr.Length == 1)
            {
                var attribute = attr[0];
                var pi = attribute.GetType().GetProperty("Name");
                if (pi != null)
                {
                    var val = pi.GetValue(attribute, null);
                    if (val != null)
                    {
                        if (!string.IsNullOrEmpty(val.ToString()))
                        {
                            value = val.ToString();
                            return true;
                        }
                    }
                }
            }

            value = null;
            return false;
        }

        /// <summary>
        /// Same lookup as TryGetTableAttributeName, but for ColumnAttribute; a column attribute
        /// with a null or empty Name is treated as absent.
        /// </summary>
        private bool TryGetColumnAttributeName(MemberInfo propi, out string value)
        {
            var attr = propi.GetCustomAttributes(false).Where(t => t.GetType().FullName == "System.ComponentModel.DataAnnotations.Schema.ColumnAttribute").ToArray();
            if (attr.Length == 1)
            {
                var attribute = attr[0];
                var pi = attribute.GetType().GetProperty("Name");
                if (pi != null)
                {
                    var val = pi.GetValue(attribute, null);
                    if (val != null)
                    {
                        if (!string.IsNullOrEmpty(val.ToString()))
                        {
                            value = val.ToString();
                            return true;
                        }
                    }
                }
            }

            value = null;
            return false;
        }

        /// <summary>
        /// True only for exactly one RequiredAttribute, matched by full type name; inherited
        /// attributes are not considered because GetCustomAttributes is called with false.
        /// </summary>
        private bool HasSingleMatchingAttribute(MemberInfo propi)
        {
            var attrs = propi.GetCustomAttributes(false);
            var attr = attrs.Where(t => t.GetType().FullName == "System.ComponentModel.DataAnnotations.RequiredAttribute");
            return attr.ToArray().Length == 1;
        }

        /// <summary>
        /// Does nothing without mappings or when Source is neither a DataTable nor an IEnumerable
        /// of DataRow, and leaves ColumnToReset unchanged in those cases.
        /// </summary>
        private void UnlockReadOnlyColumns()
        {

                DataTable dataTable = null;

                if (Context.Mappings.Count > 0)
                {
                    if (Source is DataTable)
                    {
                        dataTable = (DataTable) Source;

                        Context.ColumnToReset = new List<DataColumn>();

                        foreach (var matching in Context.Mappings)
                        {
                            if (matching.Accessor != null)
                            {
                                // Each accessor is cast to DataColumnAccessor and resolved by name
                                // when ColumnName is set, otherwise by ordinal, so every mapping
                                // here must come from a DataRow-based iterator.
                                var column = ((DataColumnAccessor)matching.Accessor).ColumnName != null ? dataTable.Columns[((DataColumnAccessor)matching.Accessor).ColumnName] 
                                                                                 : dataTable.Columns[((DataColumnAccessor)matching.Accessor).ColumnOrdinal];
                                if (column.ReadOnly)
                                {
                                    column.ReadOnly = false;
                                    // Only columns that this call actually unlocked are recorded,
                                    // so restoring later does not mark columns read-only that were
                                    // already writable.
                                    Context.ColumnToReset.Add(column);
                                }
                            }
                        }
                    }
                    else
                    {
                        if (Source is IEnumerable<DataRow>)
                        {
                            Context.ColumnToReset = new List<DataColumn>();

                            var dataRows = (IEnumerable<DataRow>)Source;
                            // The table is taken from the first row, so an empty row sequence
                            // makes First throw InvalidOperationException.
                            dataTable = dataRows.First().Table;

                            foreach (var matching in Context.Mappings)
                            {
                                if (matching.Accessor != null)
                                {
                                    var column = ((DataColumnAccessor)matching.Accessor).ColumnName != null ? dataTable.Columns[((DataColumnAccessor)matching.Accessor).ColumnName] 
                                                                                     : dataTable.Columns[((DataColumnAccessor)matching.Accessor).ColumnOrdinal];
                                    if (column.ReadOnly)
                                    {
                                        column.ReadOnly = false;
                                        Context.ColumnToReset.Add(column);
                                    }
                                }
                            }
                        }
                    }
                }
        }

        /// <summary>
        /// Undoes UnlockReadOnlyColumns; safe to call when nothing was unlocked because
        /// ColumnToReset stays null then.
        /// </summary>
        private void RestoreReadOnlyColumns()
        {
            if (Context.ColumnToReset != null)
            {
                foreach (var item in Context.ColumnToReset)
                {
                    item.ReadOnly = true;
                }
            }
        }

        private void CreateAccessorIterator()
        {
            var success = false;
            Exception ex = null;

            try
            {
                // A null Source still yields an empty AccessorIterator so later steps can read
                // Context.Iterator without a null check.
                Context.Iterator = Source == null ? new AccessorIterator() : AccessorIterator.Create(Source);

                success = true;
            }
            catch (Exception e)
            {
                ex = e;
            }

            if (!success)
            {
                // Any conversion failure is rethrown as a general Exception with the original kept
                // as the inner exception.
                throw new Exception("An error occured while converting the DataSource to AccessorIterator. See the inner exception for details.", ex);
            }           
        }

        private void ValidateDataSource()
        {
            if (Source == null)
            {
                throw new Exception("The DataSource property cannot be null. You must specify a valid DataSource.");
            }
        }

        /// <summary>
        /// Always ends by throwing, with the message built from the iterator's streaming flag, the
        /// source type and every position whose current item is null.
        /// </summary>
        private void ThrowIteratorDiagnostics()
        {
            var sb = new StringBuilder();

            sb.AppendLine("IsStreaming: " + Context.Iterator.IsStreaming);
            var iterator = Context.Iterator;

            if (iterator is AccessorIterator)
            {
                sb.AppendLine("Original DataSource Type: " + DataSource.GetType().FullName);

                var entityIterator = (AccessorIterator) (object) iterator;
                sb.AppendLine("IteratorType: " + Context.Iterator.GetType().FullName);

                // Walking with MoveNext consumes the iterator, so it cannot be reused after this
                // diagnostic pass.
                while (entityIterator.MoveNext())
                {
                    if (entityIterator.CurrentItem == null)
                    {
                        sb.AppendLine("Iterator Null Value At: " + entityIterator.Position);

                        if (entityIterator.ItemList != null)
                        {
                            // ItemList is indexed by Position to report whether the underlying
                            // list entry itself is null or only the produced item.
                            var value = entityIterator.ItemList[entityIterator.Position];
                            sb.AppendLine("ValueList IsNull? " + (value == null));
                        }
                    }
                }               
            }

            throw new Exception(sb.ToString());
        }

        /// <summary>
        /// Replaces Context.DestinationTableName with the provider's result of combining
        /// DestinationSchemaName with the current name.
        /// </summary>
        private void ResolveSchemaName()
        {
                Context.DestinationTableName = ProviderOperationInstance.BuildSubsetQuery(DestinationSchemaName, Context.DestinationTableName);
        }

        /// <summary>
        /// Overwrites the stored table name in place with the provider's GetSubsetName result,
        /// unlike EscapeDestinationTableName which keeps both forms.
        /// </summary>
        private void ApplyNameResolution()
        {
            Context.DestinationTableName = ProviderOperationInstance.GetSubsetName(Context.DestinationTableName);
        }

        private bool HasDestinationTableName()
        {
            return !string.IsNullOrEmpty(Context.DestinationTableName);
        }

        /// <summary>
        /// Derives a table name from the source; if none can be derived the existing
        /// Context.DestinationTableName is left untouched.
        /// </summary>
        private void ResolveDestinationTableName()
        {
            var tableName = "";

            if (Source != null)
            {
                // The iterator's Source is inspected rather than the Source property, so the
                // DataTable and DataRow list checks see whatever the iterator holds.
                var originalSource = Context.Iterator.Source;

                if (originalSource is DataTable)
                {
                    tableName = ((DataTable) originalSource).TableName;
                }
                else if (originalSource is IList<DataRow>)
                {
                    // For a DataRow list the name comes from the first row's table; an empty list
                    // makes First throw.
                    tableName = ((IList<DataRow>) originalSource).First().Table.TableName;
                }
                else if (CoreExtensions.IsGenericTypeCore(Source.GetType()))
                {
                    // For a generic source the first type argument is taken, for example
                    // List<Customer> yields Customer.
                    var elementType = CoreExtensions.GetGenericArgumentsCore(Source.GetType())[0];

                    // Object, ExpandoObject, types whose name starts with "<>" and types under
                    // System. yield no name, leaving tableName empty.
                    if (elementType != typeof(object)
                        && elementType != typeof(ExpandoObject)
                        && !CoreExtensions.StartsWith_InvariantCulture_Core(elementType.Name, "<>")
                        && !CoreExtensions.StartsWith_InvariantCulture_Core(elementType.FullName, "System."))
                    {
                        string name;
                        string schema;

                        if (TryGetNameAndSchema(elementType, out name, out schema))
                        {
                            if (!string.IsNullOrEmpty(schema) && !string.IsNullOrEmpty(name))
                            {
                                // Example: schema "dbo" and name "Customer" produce
                                // "dbo.Customer".
                                tableName = schema + "." + name;
                            }
                            else if (!string.IsNullOrEmpty(name))
                            {
                                tableName = name;
                            }
                            else if (!string.IsNullOrEmpty(schema))
                            {
                                // A schema without a table name cannot form a valid destination,
                                // so this case is rejected instead of falling back to the type
                                // name.
                                throw new Exception("Oops! A schema name has been found in the DataAnnoation but not table name. The table name is mandatory.");
                            }
                        }
                        else
                        {
                            // Without annotation data the CLR type's short name is used, so
                            // Customer maps to table Customer.
                            tableName = elementType.Name;
                        }
                    }
                }
            }
            else
            {
                // With no Source, the table name comes from the ElementType property instead.
                tableName = ElementType.Name;
            }

            if (!string.IsNullOrEmpty(tableName))
            {
                Context.DestinationTableName = tableName;

                // EscapeDestinationTableName is called here only when SkipNameEscaping is true.
                if (SkipNameEscaping)
                {
                    EscapeDestinationTableName();
                }
            }
        }

        private void ValidateDestinationTableName()
        {
            if (string.IsNullOrEmpty(Context.DestinationTableName))
            {
                throw new Exception("The DestinationTableName cannot be null or empty. You must specify a valid DestinationTableName.");
            }
        }

        /// <summary>
        /// Stores the provider's GetSubsetName result separately and flags whether it differs from
        /// the raw name, keeping both values available.
        /// </summary>
        private void EscapeDestinationTableName()
        {
                Context.EscapedDestinationTableName = ProviderOperationInstance.GetSubsetName(Context.DestinationTableName);
                Context.IsDestinationTableNameRequiresEscape = !Context.DestinationTableName.Equals(Context.EscapedDestinationTableName);
        }

        /// <summary>
        /// Runs only with AllowNestedMapping; an IDataTableWriter source applies the mappings
        /// itself and the DataTable conversion below is skipped.
        /// </summary>
        private void ConfigureTargetColumns()
        {
            if (AllowNestedMapping)
            {
                if (Source is IDataTableWriter)
                {
                    ((IDataTableWriter) Source).ApplyMappings(Context.Mappings);
                    return;
                }

                if (Source is DataTable)
                {
                    var dataTable = (DataTable) Source;

                    foreach (var mapping in Context.Mappings)
                    {
                        // Columns are looked up by the accessor's ToString result, so that text
                        // must equal a column name in the table.
                        var column = dataTable.Columns[mapping.Accessor.ToString()];

                        // Converts a string column mapped to a Bit destination into a bool column
                        // so the values arrive typed.
                        if (mapping.DestinationColumn.DbType != null
                            && mapping.DestinationColumn.DbType.Equals(SqlDbType.Bit)
                            && column.DataType == typeof(string))
                        {
                            var guid = Guid.NewGuid();
                            var tempColumnName = guid.ToString();
                            // A new GUID string gives the temporary column a name that will not
                            // collide with existing columns.
                            dataTable.Columns.Add(tempColumnName, typeof(bool));

                            foreach (DataRow row in dataTable.Rows)
                            {
                                var value = row[column].ToString();
                                int intValue;

                                // DBNull is checked before parsing because ToString on DBNull
                                // gives an empty string, which neither parse path accepts.
                                if (row[column] == DBNull.Value)
                                {
                                    row[tempColumnName] = DBNull.Value;
                                }
                                else if (int.TryParse(value, out intValue))
                                {
                                    // Numeric text converts as zero false, anything else true, for
                                    // example "0" gives false and "2" gives true.
                                    row[tempColumnName] = Convert.ToBoolean(intValue);
                                }
                                else
                                {
                                    // Non-numeric text goes through Convert.ToBoolean, which
                                    // accepts "True" or "false" in any case and throws
                                    // FormatException otherwise.
                                    row[tempColumnName] = Convert.ToBoolean(value);
                                }
                            }

                            // The original column is removed and the bool column takes its name;
                            // since the new column was appended, it now sits at the end of the
                            // table.
                            dataTable.Columns.Remove(column);
                            dataTable.Columns[tempColumnName].ColumnName = column.ColumnName;
                        }
                    }
                }
            }
        }

        private void UpdateRowsAffectedValidation()
        {
            // Combined with OR, so once the flag is true in Context no later call turns it off.
            Context.ForceRowsAffectedValidation = Context.ForceRowsAffectedValidation || UseRowsAffected || ForceRowsAffectedValidation;
        }

        /// <summary>
        /// Always returns true; failures either throw or, with ContinueOnError, silently skip the
        /// column.
        /// </summary>
        private bool BuildColumnMappings(IEnumerable<string> columnsNames)
        {
            foreach (var columnName in columnsNames)
            {
                // Get the mapping columnName
                var destinationColumnName = columnName;

                // ColumnMap renames source columns to destination names, and columns not in the
                // map keep their own name.
                if (ColumnMap != null)
                {
                    if (ColumnMap.ContainsKey(destinationColumnName))
                    {
                        destinationColumnName = ColumnMap[destinationColumnName];
                    }
                }
                
                // Find the column.
                try
                {
                    var matcher = new ColumnKeyMatcher();

                    // The destination lookup uses the mapped name, while the accessor below still
                    // uses the original source name.
                    var column = FindColumn(destinationColumnName, Context.IsDestinationCaseSensitive, IgnoreCaseFallback, false);

                    // Map the column.
                    matcher.column2 = new ColumnMapping2
                    {
                        Accessor = Context.Iterator.ForPath(columnName),
                        DestinationColumn = column,
                        Direction = ColumnMappingDirectionType.Input
                    };

                    var matching = matcher.column2;
                    matching.DestinationName = matching.DestinationColumn.Name;
                    matching.DestinationEscapedName = matching.DestinationColumn.EscapedName;
                    // The staging name starts as the escaped destination name.
                    matching.StagingName = matching.DestinationEscapedName;
                    matching.Collation = matching.DestinationColumn.Collation;

                    // The mapping is added to both lists only when no existing mapping satisfies
                    // matcher.Matches, so repeated names are not added twice.
                    if (!Context.Mappings.Any(new Func<ColumnMapping2, bool>(matcher.Matches)))
                    {
                        Context.InputMappings.Add(matching);

                        Context.Mappings.Add(matching);
                    }
                }
                catch
                {
                    // With ContinueOnError a column that cannot be found or mapped is skipped and
                    // the loop moves on to the next name.
                    if (!ContinueOnError)
                    {
                        throw;
                    }
                }
            }

            return true;
        }
    }
}
