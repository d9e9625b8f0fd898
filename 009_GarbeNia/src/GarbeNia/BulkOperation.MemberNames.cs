/*
 * Works out the list of column names that a bulk operation maps, either by reflection over types
 * or from the schema of the data source. When no raw data source is set, the names come from the
 * public properties and fields of EntityType. Otherwise the method inspects Context.Options and
 * RawDataSource and reads names from one of these: a data table, the table of the first data row,
 * a data reader, the keys of the first dynamic object, or the members of the element type. Several
 * branches look only at the first element, so an empty source gives an empty list. The DapperRow
 * branch is the exception: there an empty source throws.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Dynamic;
using System.Linq;
using System.Reflection;
using GarbeNia.Internal;

namespace GarbeNia
{
    /// <summary>A bulk operation.</summary>
    /// <seealso cref="T:System.IDisposable"/>
    public partial class BulkOperation : IDisposable
    {
        /// <summary>
        /// Returns names in the order they are found: properties before fields, and schema columns
        /// by ordinal. Nothing here removes duplicates.
        /// </summary>
        private List<string> GetMemberNames()
        {
            List<string> columnNames = new List<string>();
            // Context.Options is matched against the reader wrapper types below, and its Current
            // value supplies the items for the dynamic and enumerable branches.
            DataSource2 source = Context.Options;

            if (RawDataSource == null)
            {
                foreach (PropertyInfo propertyInfo in EntityType.GetProperties())
                {
                    // Indexers have index parameters and cannot stand for a column, so they are
                    // skipped.
                    if (propertyInfo.GetIndexParameters().Length == 0)
                    {
                        columnNames.Add(propertyInfo.Name);
                    }
                }

                // GetFields() with no binding flags returns only public fields, so non-public
                // fields never become columns.
                foreach (FieldInfo fieldInfo in EntityType.GetFields())
                {
                    columnNames.Add(fieldInfo.Name);
                }
            }
            else if (source != null)
            {
                if (source is DataTableReader)
                {
                    var dataTable = ((DataTableReader) source).SourceTable;

                    for (int i = 0; i < dataTable.Columns.Count; i++)
                    {
                        columnNames.Add(dataTable.Columns[i].ColumnName);
                    }
                }
                else if (source is DataRowListReader)
                {
                    // Only the first row is examined, and its Table supplies the shared schema. An
                    // empty row list leaves the result empty.
                    DataRow dataRow = ((DataRowListReader) source).SourceRows.FirstOrDefault();

                    if (dataRow != null)
                    {
                        DataTable dataRowTableSchema = dataRow.Table;

                        for (int i = 0; i < dataRowTableSchema.Columns.Count; i++)
                        {
                            columnNames.Add(dataRowTableSchema.Columns[i].ColumnName);
                        }
                    }
                }
                else if (source is DataReaderWrapper)
                {
                    IDataReader dataReader = ((DataReaderWrapper) source).Reader;

                    // Names are read by ordinal, so the list follows the reader's column order.
                    for (int i = 0; i < dataReader.FieldCount; i++)
                    {
                        columnNames.Add(dataReader.GetName(i));
                    }
                }
                else if (RawDataSource is IList<ExpandoObject>)
                {
                    // The keys of the first ExpandoObject are taken as the schema for every item.
                    // Members that appear only in later items are not seen.
                    ExpandoObject expandoObjectList = ((IList<ExpandoObject>) source.Current).FirstOrDefault();

                    if (expandoObjectList != null)
                    {
                        var properties = (IDictionary<string, object>)expandoObjectList;
                        columnNames.AddRange(properties.Keys);
                    }
                }
                else if (RawDataSource is IEnumerable<ExpandoObject>)
                {
                    // The first item is cast to ExpandoObject, so a non-Expando first item throws
                    // InvalidCastException.
                    var expandoObject = (ExpandoObject)((IEnumerable<object>) source.Current).FirstOrDefault();

                    if (expandoObject != null)
                    {
                        var properties = (IDictionary<string, object>)expandoObject;
                        columnNames.AddRange(properties.Keys);
                    }
                }
                else
                {
                    // For a generic sequence such as List<Customer>, the first generic argument is
                    // taken as the element type.
                    if (RawDataSource.GetType().IsGenericTypeCore())
                    {
                        Type rawType = RawDataSource.GetType().GetGenericArguments()[0];

                        // For a SelectMany iterator with more than one generic argument, the
                        // second argument is used as the element type.
                        if (RawDataSource.GetType().Name.StartsWith("<SelectManyIterator>") && RawDataSource.GetType().GetGenericArguments().Length > 1)
                        {
                            rawType = RawDataSource.GetType().GetGenericArguments()[1];
                        }

                        // IEnumerable<IDictionary<string, object>>
                        if (rawType.Name == "DapperRow")
                        {
                            var list = source.Current as IEnumerable<object>;

                            if (list != null)
                            {
                                // An empty sequence leaves first null, and that case reaches the
                                // throw below.
                                dynamic first = list.FirstOrDefault();

                                if (first != null && first is IDictionary<string, object>)
                                {
                                    var properties = (IDictionary<string, object>)first;
                                    columnNames.AddRange(properties.Keys);
                                    return columnNames;
                                }
                                else
                                {
                                    throw new Exception("Oops! The 'DapperRow' is null or not a IDictionary.");
                                }
                            }
                            else
                            {
                                // The same throw happens when source.Current is not an
                                // IEnumerable<object>, for example a sequence of value types.
                                throw new Exception("Oops! The 'DapperRow' cannot be converted to an IEnumerable.");
                            }
                        }

                        // Only a named element type outside System.* is reflected here. Object,
                        // ExpandoObject and names starting with "<>" fall through to the first
                        // element below. Example: List<Customer> returns Customer's members, while
                        // List<object> falls through to its first item's runtime type.
                        if (rawType != typeof (object) && rawType != typeof (ExpandoObject)
                            && !rawType.Name.StartsWith_InvariantCulture_Core("<>") && !rawType.FullName.StartsWith_InvariantCulture_Core("System.") && !RawDataSource.ToString().Contains("__AnonymousType"))
                        {
                            foreach (PropertyInfo propertyInfo in rawType.GetProperties())
                            {
                                if (propertyInfo.GetIndexParameters().Length == 0)
                                {
                                    columnNames.Add(propertyInfo.Name);
                                }
                            }

                            foreach (FieldInfo fieldInfo in rawType.GetFields())
                            {
                                columnNames.Add(fieldInfo.Name);
                            }

                            // Returning here skips the per-item fallback, so subclass members on
                            // individual items are not added.
                            return columnNames;
                        }
                    }

                    // Fallback for sequences whose static element type could not be used. The
                    // first item defines the columns: its keys if it is an ExpandoObject,
                    // otherwise its runtime type's properties and fields.
                    if (RawDataSource is IEnumerable<object>)
                    {
                        dynamic objectValue = ((IEnumerable<object>) source.Current).FirstOrDefault();

                        if (objectValue != null)
                        {
                            if (objectValue is ExpandoObject)
                            {
                                var properties = (IDictionary<string, object>)objectValue;
                                columnNames.AddRange(properties.Keys);
                            }
                            else
                            {
                                // objectValue is dynamic, so GetType and the reflection calls bind
                                // at run time. The results are then stored in typed arrays.
                                dynamic objectValueType = objectValue.GetType();
                                PropertyInfo[] propertyInfos = objectValueType.GetProperties();
                                FieldInfo[] fieldInfos = objectValueType.GetFields();

                                foreach (PropertyInfo propertyInfo in propertyInfos)
                                {
                                    // As above, indexers on the runtime type are left out.
                                    if (propertyInfo.GetIndexParameters().Length == 0)
                                    {
                                        columnNames.Add(propertyInfo.Name);
                                    }
                                }

                                foreach (FieldInfo fieldInfo in fieldInfos)
                                {
                                    columnNames.Add(fieldInfo.Name);
                                }
                            }
                        }
                    }
                }
            }

            // Reached when RawDataSource is set but Context.Options is null, or when no branch
            // returned early.
            return columnNames;
        }
    }
}
