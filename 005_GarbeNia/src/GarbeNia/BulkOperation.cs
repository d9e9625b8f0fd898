using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using GarbeNia.Internal;

namespace GarbeNia
{
    public partial class BulkOperation : IDisposable
    {
        /// <summary>
        /// Returns the column or member names in source order. Duplicates are not removed, so a
        /// property and a field with the same name both appear. An empty source yields an empty
        /// list, except for DapperRow sources, which throw.
        /// </summary>
        private List<string> GetRowFieldNames()
        {
            var result = new List<string>();
            var entityTyped = this.ElementType;

            // Without rows, names come from the element type's public properties followed by its
            // public fields.
            if (this.Source == null)
            {
                var propertieInfoList = entityTyped.GetProperties();
                var fieldsInfoList = entityTyped.GetFields();

                foreach (var prop in propertieInfoList)
                {
                    // Indexers have parameters and cannot map to a single column, so they are
                    // skipped.
                    if (!prop.GetIndexParameters().Any())
                    {
                        result.Add(prop.Name);
                    }
                }

                foreach (var field in fieldsInfoList)
                {
                    result.Add(field.Name);
                }
            }
            else
            {
                var rowIterator = this.Context.RowIterator;

                // A source without a row iterator produces no names.
                if (rowIterator != null)
                {
                    var dataTableCursor = rowIterator as DataTableCursor;
                    var dataRowCursor = rowIterator as DataRowCursor;
                    var dataReaderWrapper = rowIterator as DataReaderWrapper;

                    if (dataTableCursor != null)
                    {
                        var dataTable = dataTableCursor.Table;
                        for (int i = 0; i < dataTable.Columns.Count; i++)
                        {
                            result.Add(dataTable.Columns[i].ColumnName);
                        }
                    }
                    else if (dataRowCursor != null)
                    {
                        // Only the first row is read. Its Table gives the columns shared by the
                        // rows, and no rows gives no names.
                        var dataRow = dataRowCursor.RowEnumerable.FirstOrDefault();
                        if (dataRow != null)
                        {
                            var table = dataRow.Table;
                            for (int i = 0; i < table.Columns.Count; i++)
                            {
                                result.Add(table.Columns[i].ColumnName);
                            }
                        }
                    }
                    else if (dataReaderWrapper != null)
                    {
                        var dataReader = dataReaderWrapper.DataReader;
                        // Names are read from the reader's schema, so no row is consumed.
                        for (int i = 0; i < dataReader.FieldCount; i++)
                        {
                            result.Add(dataReader.GetName(i));
                        }
                    }
                    else
                    {
                        var expandoObject = this.Source as IList<ExpandoObject>;
                        var expandoEnumerableObject = this.Source as IEnumerable<ExpandoObject>;

                        var isGenericType = this.Source.GetType().IsGenericTypeCore();

                        // The IList<ExpandoObject> check must come before
                        // IEnumerable<ExpandoObject>, because every list also matches the
                        // enumerable test.
                        if (expandoObject != null)
                        {
                            // Names come from the first expando's keys only. Members added only to
                            // later rows are not listed.
                            var item = ((IList<ExpandoObject>)rowIterator.Items).FirstOrDefault();
                            if (item != null)
                            {
                                var dictionary = (IDictionary<string, object>)item;
                                result.AddRange(dictionary.Keys);
                            }
                        }
                        else if (expandoEnumerableObject != null)
                        {
                            var item = (ExpandoObject)((IEnumerable<object>)rowIterator.Items).FirstOrDefault();
                            if (item != null)
                            {
                                var dictionary = (IDictionary<string, object>)item;
                                result.AddRange(dictionary.Keys);
                            }
                        }
                        else
                        {
                            if (isGenericType)
                            {
                                var entityType = this.Source.GetType().GetGenericArguments()[0];

                                // Check if it's a SelectManyIterator (result from SelectMany)
                                // to retrieve the original type using T, TResult.
                                if (this.Source.GetType().Name.StartsWith("<SelectManyIterator>") && this.Source.GetType().GetGenericArguments().Length > 1)
                                {
                                    entityType = this.Source.GetType().GetGenericArguments()[1];
                                }

                                if (entityType.Name == "DapperRow")
                                {
                                    var dapperTableAsIEnumerable = rowIterator.Items as IEnumerable<dynamic>;
                                    if (dapperTableAsIEnumerable != null)
                                    {
                                        var dapperFirstRowAsDictionary = dapperTableAsIEnumerable.FirstOrDefault() as IDictionary<string, dynamic>;
                                        if (dapperFirstRowAsDictionary != null)
                                        {
                                            result.AddRange(dapperFirstRowAsDictionary.Keys);
                                        }
                                        else
                                        {
                                            throw new Exception("Oops! The 'DapperRow' is null or not a IDictionary.");
                                        }
                                    }
                                    else
                                    {
                                        throw new Exception("Oops! The 'DapperRow' cannot be converted to an IEnumerable.");
                                    }
                                }
                                else if (entityType != typeof(object) && entityType != typeof(ExpandoObject) && !entityType.Name.StartsWith_InvariantCulture_Core("<>")
                                    && !entityType.FullName.StartsWith_InvariantCulture_Core("System.") && !(this.Source.ToString().Contains("__AnonymousType")))
                                {
                                    var propertieInfoList = entityType.GetProperties();
                                    var fieldsInfoList = entityType.GetFields();
                                    foreach (var prop in propertieInfoList)
                                    {
                                        if (!prop.GetIndexParameters().Any())
                                        {
                                            result.Add(prop.Name);
                                        }
                                    }

                                    foreach (var field in fieldsInfoList)
                                    {
                                        result.Add(field.Name);
                                    }
                                }
                                else if (this.Source is IEnumerable<object>)
                                {
                                    var item = ((IEnumerable<object>)rowIterator.Items).FirstOrDefault();
                                    if (item is ExpandoObject)
                                    {
                                        var dictionary = (IDictionary<string, object>)item;
                                        result.AddRange(dictionary.Keys);
                                    }
                                    else if (item != null)
                                    {
                                        var propertiesInfo = item.GetType().GetProperties();
                                        var fieldsInfo = item.GetType().GetFields();
                                        foreach (var prop in propertiesInfo)
                                        {
                                            if (!prop.GetIndexParameters().Any())
                                            {
                                                result.Add(prop.Name);
                                            }
                                        }

                                        foreach (var field in fieldsInfo)
                                        {
                                            result.Add(field.Name);
                                        }
                                    }
                                }
                            }
                            else if (this.Source is IEnumerable<object>)
                            {
                                var item = ((IEnumerable<object>)rowIterator.Items).FirstOrDefault();
                                if (item is ExpandoObject)
                                {
                                    var dictionary = (IDictionary<string, object>)item;
                                    result.AddRange(dictionary.Keys);
                                }
                                else if (item != null)
                                {
                                    var propertiesInfo = item.GetType().GetProperties();
                                    var fieldsInfo = item.GetType().GetFields();
                                    foreach (var prop in propertiesInfo)
                                    {
                                        if (!prop.GetIndexParameters().Any())
                                        {
                                            result.Add(prop.Name);
                                        }
                                    }

                                    foreach (var field in fieldsInfo)
                                    {
                                        result.Add(field.Name);
                                    }
                                }
                            }
                        }
                    }
                }
            }

            return result;
        }
    }
}
