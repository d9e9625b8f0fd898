/*
 * Builds the list of column or member names that a bulk operation can map, taken from whichever
 * source is available. With no DataSource, the public non-indexed properties and public fields of
 * EntityType are used. Otherwise the shape of Context.DataSource picks the path: table columns,
 * the first row's table columns, reader field names, the keys of the first dynamic item, or the
 * members of a generic element type or of the first item. Names come back in discovery order,
 * properties before fields, with no deduplication.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Dynamic;
using System.Linq;
using System.Reflection;
using GarbeNia.Internal;

namespace GarbeNia;

#nullable disable
public partial class BulkOperation : IDisposable
{
    /// <summary>
    /// Returns an empty list when no branch matches, when DataSource is set but Context.DataSource
    /// is null, or when the first row or item is null.
    /// </summary>
    private List<string> GetMemberNames()
    {
        List<string> columnNames = new List<string>();
        ColumnSource dataSource = Context.DataSource;

        if (DataSource == null)
        {
            // Without binding flags, GetProperties and GetFields return public members, both
            // instance and static.
            PropertyInfo[] propertyInfos = EntityType.GetProperties();
            FieldInfo[] fieldInfos = EntityType.GetFields();

            foreach (PropertyInfo propertyInfo in propertyInfos)
            {
                // Indexers take index parameters and have no single value to map to a column, so
                // they are skipped.
                if (propertyInfo.GetIndexParameters().Length == 0)
                {
                    columnNames.Add(propertyInfo.Name);
                }
            }

            foreach (FieldInfo fieldInfo in fieldInfos)
            {
                columnNames.Add(fieldInfo.Name);
            }

            return columnNames;
        }

        // This point is reached only when DataSource is set.
        if (dataSource == null)
        {
            return columnNames;
        }

        if (dataSource is DataTableSource dataTableSource)
        {
            for (int i = 0; i < dataTableSource.Table.Columns.Count; i++)
            {
                columnNames.Add(dataTableSource.Table.Columns[i].ColumnName);
            }
        }
        else if (dataSource is DataRowSource dataRowsSource)
        {
            // A set of DataRows has no schema of its own, so the first row's Table supplies the
            // column names, and an empty set yields none.
            DataRow dataRow = dataRowsSource.Rows.FirstOrDefault();

            if (dataRow != null)
            {
                DataTable dataTable = dataRow.Table;

                for (int i = 0; i < dataTable.Columns.Count; i++)
                {
                    columnNames.Add(dataTable.Columns[i].ColumnName);
                }
            }
        }
        else if (dataSource is DataReaderSource dataReaderSource)
        {
            IDataReader dataReader = dataReaderSource.Reader;

            // GetName reads each field name by ordinal and does not advance the reader.
            for (int i = 0; i < dataReader.FieldCount; i++)
            {
                columnNames.Add(dataReader.GetName(i));
            }
        }
        else if (DataSource is IList<ExpandoObject>)
        {
            // Only the first item is inspected. An ExpandoObject is an IDictionary<string,
            // object>, so an item with Id and Name yields ["Id", "Name"], and keys that appear
            // only on later items are not added.
            ExpandoObject item = ((IList<ExpandoObject>)dataSource.Items).FirstOrDefault();

            if (item != null)
            {
                IDictionary<string, object> properties = item;
                columnNames.AddRange(properties.Keys);
            }
        }
        else if (DataSource is IEnumerable<ExpandoObject>)
        {
            ExpandoObject item = (ExpandoObject)((IEnumerable<object>)dataSource.Items).FirstOrDefault();

            if (item != null)
            {
                IDictionary<string, object> properties = item;
                columnNames.AddRange(properties.Keys);
            }
        }
        else if (DataSource.GetType().IsGenericTypeCore())
        {
            // The first generic argument is taken as the element type, so List<Customer> gives
            // Customer.
            Type type = DataSource.GetType().GetGenericArguments()[0];

            // For a type whose name starts with "<SelectManyIterator>" and that has more than one
            // generic argument, the second argument is used instead of the first.
            if (DataSource.GetType().Name.StartsWith("<SelectManyIterator>", StringComparison.Ordinal) && DataSource.GetType().GetGenericArguments().Length > 1)
            {
                type = DataSource.GetType().GetGenericArguments()[1];
            }

            // Rows of a type named "DapperRow" are read through their dictionary keys. Unlike the
            // other branches, an empty sequence or a first row that is not a dictionary throws
            // instead of returning an empty list.
            if (type.Name == "DapperRow")
            {
                if (dataSource.Items is not IEnumerable<object> items)
                {
                    throw new Exception("Oops! The 'DapperRow' cannot be converted to an IEnumerable.");
                }

                dynamic item = items.FirstOrDefault();

                if (item == null || item is not IDictionary<string, object>)
                {
                    throw new Exception("Oops! The 'DapperRow' is null or not a IDictionary.");
                }

                columnNames.AddRange(((IDictionary<string, object>)item).Keys);
            }
            else if (type != typeof(object) && type != typeof(ExpandoObject) && !type.Name.StartsWith_InvariantCulture_Core("<>") && !type.FullName.StartsWith_InvariantCulture_Core("System.") && !DataSource.ToString().Contains("__AnonymousType"))
            {
                PropertyInfo[] propertyInfos = type.GetProperties();
                FieldInfo[] fieldInfos = type.GetFields();

                foreach (PropertyInfo propertyInfo in propertyInfos)
                {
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
            else if (DataSource is IEnumerable<object>)
            {
                // Reading the members of the first item's runtime type still yields names for
                // sequences typed as object or holding anonymous objects.
                dynamic item = ((IEnumerable<object>)dataSource.Items).FirstOrDefault();

                if (item != null)
                {
                    if (item is ExpandoObject)
                    {
                        IDictionary<string, object> properties = (IDictionary<string, object>)item;
                        columnNames.AddRange(properties.Keys);
                    }
                    else
                    {
                        dynamic itemType = item.GetType();
                        PropertyInfo[] propertyInfos = itemType.GetProperties();
                        FieldInfo[] fieldInfos = itemType.GetFields();

                        foreach (PropertyInfo propertyInfo in propertyInfos)
                        {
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
        else if (DataSource is IEnumerable<object>)
        {
            // This branch covers sources that are not generic types but still implement
            // IEnumerable<object>, such as a Customer[] array through covariance.
            dynamic item = ((IEnumerable<object>)dataSource.Items).FirstOrDefault();

            if (item != null)
            {
                if (item is ExpandoObject)
                {
                    IDictionary<string, object> properties = (IDictionary<string, object>)item;
                    columnNames.AddRange(properties.Keys);
                }
                else
                {
                    dynamic itemType = item.GetType();
                    PropertyInfo[] propertyInfos = itemType.GetProperties();
                    FieldInfo[] fieldInfos = itemType.GetFields();

                    foreach (PropertyInfo propertyInfo in propertyInfos)
                    {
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

        return columnNames;
    }
}
