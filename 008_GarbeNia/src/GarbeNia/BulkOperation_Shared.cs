/*
 * Builds the ordered list of column names for the current bulk source by looking either at the
 * entity type or at the data source itself. When DataSource2 is null, the names come from
 * EntityType's public members. Otherwise Context.Source decides the path: a DataTable, DataRow or
 * IDataReader wrapper supplies its column names. Other sources are read from the first item, or
 * from the generic item type of DataSource2, through reflection or dictionary keys. The result is
 * an empty list when nothing can be inspected, and the method throws only for an unusable
 * DapperRow source.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Dynamic;
using System.Linq;
using System.Reflection;
using GarbeNia.Internal;

namespace GarbeNia
{
    public partial class BulkOperation : IDisposable
    {
        #region Private Methods

        /// <summary>
        /// Names are returned in discovery order, with properties before fields, and are not
        /// deduplicated. If DataSource2 is set but Context.Source is null, none of the branches run
        /// and the list comes back empty.
        /// </summary>
        private List<string> GetColumnNames() {
            List<string> propertyNames = new List<string>();
            var objectCollection = this.Context.Source;

            // With no separate data source, the entity type itself defines the columns.
            if (this.DataSource2 == null)
            {
                var properties = this.EntityType.GetProperties();
                var fields = this.EntityType.GetFields();

                foreach (var propertyInfo in properties)
                {
                    // Indexers are skipped because they need arguments and cannot map to a single
                    // column value.
                    if (propertyInfo.GetIndexParameters().Length == 0)
                    {
                        propertyNames.Add(propertyInfo.Name);
                    }
                }

                foreach (var fieldInfo in fields)
                {
                    propertyNames.Add(fieldInfo.Name);
                }
            }
            else if (objectCollection != null)
            {
                // For table-backed readers the schema is available even with zero rows, so names
                // follow the table's column order.
                if (objectCollection is DataTableReader)
                {
                    DataTable dataTable = ((DataTableReader)objectCollection).table;
                    int count = dataTable.Columns.Count;

                    for (int i = 0; i < count; i++)
                    {
                        propertyNames.Add(dataTable.Columns[i].ColumnName);
                    }
                }
                else if (objectCollection is DataRowReader)
                {
                    // Only the first row is used to reach its parent table, so an empty row set
                    // yields no names.
                    DataRow dataRow = ((DataRowReader)objectCollection).rows.FirstOrDefault();
                    if (dataRow != null)
                    {
                        DataTable dataTable = dataRow.Table;
                        int count = dataTable.Columns.Count;

                        for (int i = 0; i < count; i++)
                        {
                            propertyNames.Add(dataTable.Columns[i].ColumnName);
                        }
                    }
                }
                else if (objectCollection is DataReaderAdapter)
                {
                    // Column names come from the reader's ordinals 0 through FieldCount minus one,
                    // so a reader with 3 fields gives 3 names.
                    IDataReader dataReader = ((DataReaderAdapter)objectCollection).reader;
                    int count = dataReader.FieldCount;

                    for (int i = 0; i < count; i++)
                    {
                        propertyNames.Add(dataReader.GetName(i));
                    }
                }
                else if (this.DataSource2 is IList<ExpandoObject>)
                {
                    // The type test is made on DataSource2, but the items are taken from
                    // Source.Current, and only the first ExpandoObject's keys define the columns;
                    // an empty list leaves the result empty.
                    ExpandoObject expandoObject = ((IList<ExpandoObject>)objectCollection.Current).FirstOrDefault();
                    if (expandoObject != null)
                    {
                        var dict = expandoObject as IDictionary<string, object>;
                        propertyNames.AddRange(dict.Keys);
                    }
                }
                else if (this.DataSource2 is IEnumerable<ExpandoObject>)
                {
                    // Same as the list case but for any sequence: the first element is cast to
                    // ExpandoObject and its dictionary keys become the columns.
                    ExpandoObject expandoObject = (ExpandoObject)((IEnumerable<object>)objectCollection.Current).FirstOrDefault();
                    if (expandoObject != null)
                    {
                        var dict = expandoObject as IDictionary<string, object>;
                        propertyNames.AddRange(dict.Keys);
                    }
                }
                else if (CoreExtensions.IsGenericTypeCore(this.DataSource2.GetType()))
                {
                    // For a generic sequence the first generic argument is taken as the item type.
                    var objectType = this.DataSource2.GetType().GetGenericArguments()[0];

                    // A SelectMany iterator carries the source type first and the projected type
                    // second, so for a type with arguments like (Order, Line) the second one,
                    // Line, is used.
                    if (this.DataSource2.GetType().Name.StartsWith("<SelectManyIterator>") && this.DataSource2.GetType().GetGenericArguments().Length > 1)
                    {
                        objectType = this.DataSource2.GetType().GetGenericArguments()[1];
                    }

                    // DapperRow items expose their columns only as dictionary keys, so the first
                    // row is read at run time and its keys are returned directly.
                    if (objectType.Name == "DapperRow")
                    {
                        if (objectCollection.Current is IEnumerable<object> sourceEnumerable)
                        {
                            dynamic row = sourceEnumerable.FirstOrDefault();
                            if (row != null && row is IDictionary<string, object>)
                            {
                                var dict = (IDictionary<string, object>)row;
                                propertyNames.AddRange(dict.Keys);
                                return propertyNames;
                            }

                            // An empty sequence also ends here, because FirstOrDefault returns
                            // null.
                            throw new Exception("Oops! The 'DapperRow' is null or not a IDictionary.");
                        }

                        throw new Exception("Oops! The 'DapperRow' cannot be converted to an IEnumerable.");
                    }
                    else if(objectType != typeof(object))
                    {
                        // Object and ExpandoObject item types carry no usable static members, so
                        // they fall through to the first-item inspection below.
                        if(objectType != typeof(ExpandoObject))
                        {
                            // Compiler-generated names starting with "<>", System types and
                            // anonymous types are also left to the run-time inspection; any other
                            // declared item type is reflected on without reading any item.
                            if(!CoreExtensions.StartsWith_InvariantCulture_Core(objectType.Name, "<>") && !CoreExtensions.StartsWith_InvariantCulture_Core(objectType.FullName, "System.") && !this.DataSource2.ToString().Contains("__AnonymousType"))
                            {
                                PropertyInfo[] properties = objectType.GetProperties();
                                FieldInfo[] fields = objectType.GetFields();

                                foreach (var propertyInfo in properties)
                                {
                                    if (propertyInfo.GetIndexParameters().Length == 0)
                                    {
                                        propertyNames.Add(propertyInfo.Name);
                                    }
                                }

                                foreach (var fieldInfo in fields)
                                {
                                    propertyNames.Add(fieldInfo.Name);
                                }

                                return propertyNames;
                            }
                        }
                    }

                    // Fallback for generic sources whose item type could not be used: the first
                    // element's run-time type, or its keys if it is an ExpandoObject, defines the
                    // columns.
                    if (this.DataSource2 is IEnumerable<object>)
                    {
                        dynamic obj = ((IEnumerable<object>)objectCollection.Current).FirstOrDefault();
                        if (obj != null)
                        {
                            if (obj is ExpandoObject)
                            {
                                var dict = (IDictionary<string, object>)obj;
                                propertyNames.AddRange(dict.Keys);
                            }
                            else
                            {
                                var type = obj.GetType();
                                PropertyInfo[] properties = type.GetProperties();
                                FieldInfo[] fields = type.GetFields();

                                foreach (PropertyInfo propertyInfo in properties)
                                {
                                    if (propertyInfo.GetIndexParameters().Length == 0)
                                    {
                                        propertyNames.Add(propertyInfo.Name);
                                    }
                                }

                                foreach (FieldInfo fieldInfo in fields)
                                {
                                    propertyNames.Add(fieldInfo.Name);
                                }
                            }
                        }
                    }
                }
                else if (this.DataSource2 is IEnumerable<object>)
                {
                    // Non-generic sources that still enumerate objects take the same first-element
                    // path, so a sequence whose first item is null or missing yields no names.
                    dynamic obj = ((IEnumerable<object>)objectCollection.Current).FirstOrDefault();
                    if (obj != null)
                    {
                        if (obj is ExpandoObject)
                        {
                            var dict = (IDictionary<string, object>)obj;
                            propertyNames.AddRange(dict.Keys);
                        }
                        else
                        {
                            Type type = obj.GetType();
                            PropertyInfo[] properties = type.GetProperties();
                            FieldInfo[] fields = type.GetFields();

                            foreach (PropertyInfo propertyInfo in properties)
                            {
                                if (propertyInfo.GetIndexParameters().Length == 0)
                                {
                                    propertyNames.Add(propertyInfo.Name);
                                }
                            }

                            foreach (FieldInfo fieldInfo in fields)
                            {
                                propertyNames.Add(fieldInfo.Name);
                            }
                        }
                    }
                }
            }

            // Reaching this point with an empty list means no branch could find a schema; callers
            // receive that list rather than an exception.
            return propertyNames;
        }
        #endregion
    }
}
