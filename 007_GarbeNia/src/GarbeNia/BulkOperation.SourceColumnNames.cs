/*
 * Collects the column names a bulk operation reads from its source, choosing where to look by what
 * the source is. With no source data it reflects over the entity type; otherwise it reads the
 * columns of a DataTable, of the first DataRow's table or of a data reader, the keys of the first
 * dynamic row, or the public members of the sequence's element type or first element. The branches
 * are tried in a fixed order and only the first that matches adds names. Names are not
 * deduplicated, and an empty or unmatched source yields an empty list.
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
    public partial class BulkOperation : IDisposable
    {
        /// <summary>
        /// Returns names in discovery order, with properties before fields wherever reflection is
        /// used.
        /// </summary>
        private List<string> GetColumnNames()
        {
            List<string> dataBinds = new List<string>();
            // The runtime type of this metadata object picks the first three branches; if it is
            // null while source data exists, nothing is added and the list comes back empty.
            BulkDataWriter dataSource = Context.Metadata;

            if (SourceData == null)
            {
                // With no source data, the names are the entity type's public properties and
                // fields.
                PropertyInfo[]? properties = EntityType.GetProperties();
                FieldInfo[]? fields = EntityType.GetFields();

                // NOTE: Properties from EF Entity does not have index params
                foreach (var p in properties)
                {
                    // Indexers are skipped because they have index parameters; a property declared
                    // as this[int i] has one and is left out.
                    if (p.GetIndexParameters().Length == 0)
                    {
                        dataBinds.Add(p.Name);
                    }
                }

                // Fields are appended after all properties, so a type with properties A, B and
                // field C yields A, B, C.
                foreach (var field in fields)
                {
                    dataBinds.Add(field.Name);
                }
            }
            else
            {
                if (dataSource != null)
                {
                    // These cursor type checks run before any test on SourceData, so a table, row
                    // or reader source never reaches the reflection branches below.
                    if (dataSource is DataTableCursor)
                    {
                        DataTable dt = ((DataTableCursor)dataSource).Table;
                        for (int i = 0; i < dt.Columns.Count; i++)
                        {
                            dataBinds.Add(dt.Columns[i].ColumnName);
                        }
                    }
                    else if (dataSource is DataRowCursor)
                    {
                        // The column set comes from the table that owns the first row; with no
                        // rows nothing is added.
                        DataRow? first = ((DataRowCursor)dataSource).SourceRows.FirstOrDefault();
                        if (first != null)
                        {
                            DataTable dt = first.Table;
                            for (int i = 0; i < dt.Columns.Count; i++)
                            {
                                dataBinds.Add(dt.Columns[i].ColumnName);
                            }
                        }
                    }
                    else if (dataSource is DataReaderCursor)
                    {
                        // Names are taken by ordinal from 0 to FieldCount - 1, using the reader's
                        // schema without reading any row.
                        IDataReader dr = ((DataReaderCursor)dataSource).Reader;
                        for (int i = 0; i < dr.FieldCount; i++)
                        {
                            dataBinds.Add(dr.GetName(i));
                        }
                    }
                    else if (SourceData is IList<ExpandoObject>)
                    {
                        // ReSharper disable once PossibleMultipleEnumeration
                        ExpandoObject? first = ((IList<ExpandoObject>)dataSource.CurrentItem).FirstOrDefault();
                        // Only the first object's keys are used, so members that appear only in
                        // later rows are not collected.
                        if (first != null)
                        {
                            // ReSharper disable once PossibleMultipleEnumeration
                            IDictionary<string, object?> dictionary = first;
                            // An ExpandoObject is read through its IDictionary<string, object?>
                            // view, whose keys are the member names.
                            dataBinds.AddRange(dictionary.Keys);
                        }
                    }
                    else if (SourceData is IEnumerable<ExpandoObject>)
                    {
                        // ReSharper disable once PossibleMultipleEnumeration
                        var firstObj = ((IEnumerable<object>)dataSource.CurrentItem).FirstOrDefault();
                        // The sequence is read as IEnumerable<object>, which covariance allows for
                        // an ExpandoObject sequence; null means the sequence is empty.
                        if (firstObj != null)
                        {
                            // This cast holds because SourceData was just tested as an
                            // ExpandoObject sequence.
                            ExpandoObject first = (ExpandoObject)firstObj;

                            // ReSharper disable once PossibleMultipleEnumeration
                            IDictionary<string, object?> dictionary = first;
                            dataBinds.AddRange(dictionary.Keys);
                        }
                    }
                    else if (SourceData.GetType().IsGenericTypeCore())
                    {
                        // The element type is taken as the first generic argument, except for the
                        // select-many case handled next.
                        Type? genericType = SourceData.GetType().GetGenericArguments()[0];

                        // Manage LINQ "select many" queries
                        if (SourceData.GetType().Name.StartsWith("<SelectManyIterator>") && SourceData.GetType().GetGenericArguments().Length > 1)
                        {
                            // Select the second entity that should be the origin entity type
                            genericType = SourceData.GetType().GetGenericArguments()[1];
                        }


                        // Dapper rows are recognised by type name alone, and their columns are the
                        // keys of the first row viewed as a dictionary.
                        if (genericType!.Name == "DapperRow")
                        {
                            // If the underlying type is dynamic
                            // ReSharper disable once PossibleMultipleEnumeration
                            var enumerable = dataSource.CurrentItem as IEnumerable<object>;
                            if (enumerable != null)
                            {
                                var dapperRow = enumerable.FirstOrDefault();
                                if (dapperRow != null && dapperRow is IDictionary<string, object?>)
                                {
                                    var dictionary = (IDictionary<string, object?>)dapperRow;

                                    // ReSharper disable once PossibleNullReferenceException
                                    dataBinds.AddRange(dictionary.Keys);
                                }
                                else
                                {
                                    // This also fires when the sequence is empty, since
                                    // FirstOrDefault then returns null.
                                    throw new Exception("Oops! The 'DapperRow' is null or not a IDictionary.");
                                }
                            }
                            else
                            {
                                throw new Exception("Oops! The 'DapperRow' cannot be converted to an IEnumerable.");
                            }
                        }
                        else if (genericType != typeof(object) && // Can be object when return dynamic
                                 genericType != typeof(ExpandoObject) && // Can be ExpandoObject when return dynamic
                                 !genericType.Name.StartsWith_InvariantCulture_Core("<>") &&
                                 !genericType.FullName.StartsWith_InvariantCulture_Core("System.") &&
                                 !SourceData.ToString().Contains("__AnonymousType"))
                        {
                            // Reached only for a named element type: not object, not
                            // ExpandoObject, not starting with "<>", not in a System namespace,
                            // and not an anonymous type by the source's string form; its public
                            // non-indexer properties and fields become the columns.
                            PropertyInfo[]? properties = genericType.GetProperties();
                            var fields = genericType.GetFields();

                            // NOTE: Properties from EF Entity does not have index params
                            foreach (var p in properties)
                            {
                                if (p.GetIndexParameters().Length == 0)
                                {
                                    dataBinds.Add(p.Name);
                                }
                            }

                            foreach (var field in fields)
                            {
                                dataBinds.Add(field.Name);
                            }
                        }
                        else if (SourceData is IEnumerable<object>) // IEnumerable<object> allow to do a Dynamic query with Dapper
                        {
                            // Generic sources whose element type was excluded above fall back to
                            // the first element's runtime type, such as a List<object> of
                            // anonymous objects.
                            var first = ((IEnumerable<object>)dataSource.CurrentItem).FirstOrDefault();

                            if (first != null)
                            {
                                // A first element that is an ExpandoObject contributes its keys;
                                // any other object contributes its public members.
                                if (first is ExpandoObject)
                                {
                                    var dictionary = (IDictionary<string, object?>)first;

                                    dataBinds.AddRange(dictionary.Keys);
                                }
                                else
                                {
                                    // The runtime type of the first element is used, so a derived
                                    // element exposes the derived type's members too.
                                    var properties = first.GetType().GetProperties();
                                    var fields = first.GetType().GetFields();

                                    foreach (var p in properties)
                                    {
                                        if (p.GetIndexParameters().Length == 0)
                                        {
                                            dataBinds.Add(p.Name);
                                        }
                                    }

                                    foreach (var field in fields)
                                    {
                                        dataBinds.Add(field.Name);
                                    }
                                }
                            }
                        }
                    }
                    // Manage Dynamic query with ADO.NET
                    else if (SourceData is IEnumerable<object>)
                    {
                        // ReSharper disable once PossibleMultipleEnumeration
                        var first = ((IEnumerable<object>)dataSource.CurrentItem).FirstOrDefault();

                        // Handles sources that reach here without matching the generic-type test
                        // but still enumerate as objects; an empty sequence adds nothing.
                        if (first != null)
                        {
                            // As in the generic branch, dynamic rows give their keys and typed
                            // rows give their reflected members.
                            if (first is ExpandoObject)
                            {
                                var expandoObject = (IDictionary<string, object?>)first;

                                // ReSharper disable once PossibleNullReferenceException
                                dataBinds.AddRange(expandoObject.Keys);
                            }
                            else
                            {
                                // Calling GetType through dynamic still yields the element's
                                // runtime type, the same result as first.GetType().
                                dynamic firstObj = first;

                                PropertyInfo[] properties = firstObj.GetType().GetProperties();
                                FieldInfo[] fields = firstObj.GetType().GetFields();

                                foreach (var p in properties)
                                {
                                    // Indexers are excluded here as in every reflection path,
                                    // keeping only properties that map to a single value.
                                    if (p.GetIndexParameters().Length == 0)
                                    {
                                        dataBinds.Add(p.Name);
                                    }
                                }

                                foreach (var field in fields)
                                {
                                    dataBinds.Add(field.Name);
                                }
                            }
                        }
                    }
                }
            }

            // The list can be empty, for example when the source has no rows, no branch matched or
            // the metadata was null.
            return dataBinds;
        }
   }
}
