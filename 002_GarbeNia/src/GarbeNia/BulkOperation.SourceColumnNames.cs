/*
 * Builds the list of source column names for a bulk operation, either from the entity type or from
 * whatever context.Source wraps. When DataSource is null, the entity's public non-indexer
 * properties and public fields are listed. Otherwise, names come from one of these: a DataTable's
 * columns, the first DataRow's table, a data reader's field names, the keys of the first
 * ExpandoObject or DapperRow, or reflection over the element type or the first element's runtime
 * type. In the reflection paths properties come before fields, and names are added in discovery
 * order.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Dynamic;
using System.Linq;
using System.Reflection;
using GarbeNia.Internal;

#region

// ReSharper disable InvertIf
// ReSharper disable PossibleMultipleEnumeration

#endregion

namespace GarbeNia
{
    public partial class BulkOperation
    {
        #region Private methods

        /// <summary>
        /// Returns an empty list when DataSource is set but context.Source is null, because neither
        /// outer branch runs.
        /// </summary>
        private List<string> GetColumnNames()
        {
            var columns = new List<string>();
            // DataSource decides which shape the default branch expects, while sourceData.Source
            // supplies the rows actually read, so both must hold the same kind of collection.
            var sourceData = context.Source;

            if (DataSource == null)
            {
                var properties = EntityType.GetProperties();
                var fields = EntityType.GetFields();

                foreach (var propertyInfo in properties)
                {
                    // Skips indexers such as this[int], which would otherwise be listed under the
                    // name "Item".
                    if (propertyInfo.GetIndexParameters().Length > 0) continue;

                    columns.Add(propertyInfo.Name);
                }

                // Public fields follow all properties, so a type with property A and field B
                // yields ["A", "B"].
                foreach (var f in fields)
                {
                    columns.Add(f.Name);
                }
            }
            else if (sourceData != null)
            {
                // Switches on the runtime type of the wrapper held in context.Source, and the
                // first matching case wins.
                switch (sourceData)
                {
                    case DataTableReader dataTableReader:
                        {
                            foreach (DataColumn col in dataTableReader.Table.Columns)
                            {
                                columns.Add(col.ColumnName);
                            }

                            break;
                        }
                    case DataRowListReader dataRowListReader:
                        {
                            // Column names come from the table of the first row only, and an empty
                            // row list yields no columns.
                            if (dataRowListReader.Rows.FirstOrDefault() is { } boo)
                            {
                                var dataTable = boo.Table;

                                foreach (DataColumn col in dataTable.Columns)
                                {
                                    columns.Add(col.ColumnName);
                                }
                            }

                            break;
                        }
                    case DataReaderSource dataReaderSource:
                        {
                            var dataReader = dataReaderSource.Reader;
                            // Reads names by ordinal from 0 to FieldCount - 1, keeping the
                            // reader's column order; a reader with FieldCount 0 adds nothing.
                            for (int i = 0; i < dataReader.FieldCount; i++)
                            {
                                 columns.Add(dataReader.GetName(i));    
                            }

                            break;
                        }
                    default:
                        {
                            // ExpandoObject sources are checked before the generic-type path,
                            // where ExpandoObject element types are excluded from reflection.
                            if (DataSource is IList<ExpandoObject>)
                            {
                                if (((IList<ExpandoObject>)sourceData.Source).FirstOrDefault() is { } expObj1)
                                {
                                    var dictionary1 = (IDictionary<string, object>) expObj1;
                                    // Only the first object's keys are used, so a key that appears
                                    // only in later objects does not become a column.
                                    columns.AddRange(dictionary1.Keys);
                                }
                            }
                            else if (DataSource is IEnumerable<ExpandoObject>)
                            {
                                // For an empty sequence FirstOrDefault returns null, the cast of
                                // null succeeds, and the pattern fails, so no columns are added.
                                if ((ExpandoObject)((IEnumerable<object>)sourceData.Source).FirstOrDefault() is { } expObj2)
                                {
                                    var dictionary1 = (IDictionary<string, object>)expObj2;
                                    columns.AddRange(dictionary1.Keys);
                                }
                            }
                            else if (DataSource.GetType().IsGenericTypeCore())
                            {
                                // Takes the first generic argument as the element type, so
                                // List<Customer> gives Customer.
                                var type = DataSource.GetType().GenericTypeArguments[0];

                                // For a SelectMany iterator with two generic arguments, the second
                                // one is the result element type, so it replaces the source
                                // element type.
                                if (DataSource.GetType().Name.StartsWith("<SelectManyIterator>") 
                                    && DataSource.GetType().GetGenericArguments().Length > 1)
                                    type = DataSource.GetType().GenericTypeArguments[1];

                                // The match is by type name alone. The first row must be readable
                                // as an IDictionary<string, object>, so an empty sequence or a
                                // non-dictionary first row throws instead of returning no columns.
                                if (type.Name == "DapperRow")
                                {
                                    if (sourceData.Source is IEnumerable<object> rows)
                                    {
                                        var obj = rows.FirstOrDefault();

                                        if (obj is not null && obj is IDictionary<string, object>)
                                        {
                                            var dapperDictionary = (IDictionary<string, object>)obj;
                                            columns.AddRange(dapperDictionary.Keys);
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
                                else if (type != typeof(object))
                                {
                                    // A type is reflected here only if it passes four tests: it is
                                    // not ExpandoObject, its name does not start with "<>", its
                                    // full name does not start with "System.", and DataSource's
                                    // ToString does not mention __AnonymousType.
                                    if (type != typeof(ExpandoObject))
                                    {
                                        if (!type.Name.StartsWith_InvariantCulture_Core("<>"))
                                        {
                                            if (!type.FullName.StartsWith_InvariantCulture_Core("System."))
                                            {
                                                if (!DataSource.ToString().Contains("__AnonymousType"))
                                                {
                                                    var properties = type.GetProperties();
                                                    var fields = type.GetFields();

                                                    foreach (var propertyInfo in properties)
                                                    {
                                                        if (propertyInfo.GetIndexParameters().Length > 0) continue;

                                                        columns.Add(propertyInfo.Name);
                                                    }

                                                    foreach (var f in fields)
                                                    {
                                                        columns.Add(f.Name);
                                                    }

                                                    // Leaves the switch, so the first-element fallback
                                                    // below does not run after the declared type has
                                                    // been reflected.
                                                    break;
                                                }
                                            }
                                        }
                                    }

                                    // Types that fail any of the four tests fall through to here
                                    // and use the first element's runtime type instead, which
                                    // covers anonymous types.
                                    if (DataSource is  IEnumerable<object>)
                                    {
                                        var obj = ((IEnumerable<object>)sourceData.Source).FirstOrDefault();

                                        // An empty sequence leaves the list empty.
                                        if (obj == null) break;

                                        // An ExpandoObject element contributes its dictionary keys
                                        // instead of its own CLR members.
                                        if (obj is ExpandoObject)
                                        {
                                            var dictionary = (IDictionary<string, object>)obj;
                                            columns.AddRange(dictionary.Keys);
                                        }
                                        else
                                        {
                                            var properties = obj.GetType().GetProperties();
                                            var fields = obj.GetType().GetFields();

                                            foreach (var propertyInfo in properties)
                                            {
                                                if (propertyInfo.GetIndexParameters().Length > 0) continue;

                                                columns.Add(propertyInfo.Name);
                                            }

                                            foreach (var f in fields)
                                                columns.Add(f.Name);
                                        }
                                    }
                                }
                                else if (DataSource is  IEnumerable<object>)
                                {
                                    var obj = ((IEnumerable<object>)sourceData.Source).FirstOrDefault();

                                    if (obj != null)
                                    {
                                        if (obj is ExpandoObject)
                                        {
                                            var dictionary = (IDictionary<string, object>)obj;
                                            columns.AddRange(dictionary.Keys);
                                        }
                                        else
                                        {
                                            var properties = obj.GetType().GetProperties();
                                            var fields = obj.GetType().GetFields();

                                            foreach (var propertyInfo in properties)
                                            {
                                                if (propertyInfo.GetIndexParameters().Length > 0) continue;

                                                columns.Add(propertyInfo.Name);
                                            }

                                            foreach (var f in fields)
                                                columns.Add(f.Name);
                                        }
                                    }
                                }
                            }

                            // A generic source that is not an IEnumerable<object>, or a
                            // non-generic source that matches none of the tests, ends here with no
                            // columns.
                            break;
                        }
                }
            }

            // The list may be empty.
            return columns;
        }

        #endregion
    }
}
