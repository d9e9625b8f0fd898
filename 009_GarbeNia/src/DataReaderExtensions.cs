/*
 * Turns rows from an ADO.NET data reader into objects: either instances of a type T that has a
 * parameterless constructor, or ExpandoObject dictionaries keyed by column name. The list methods
 * loop over Read or ReadAsync and buffer every row in a List before returning, so the reader is
 * fully consumed. The single-object methods read only the current row and expect the caller to
 * have already advanced the reader. The reflection variants match T's public instance properties
 * and fields against column names, either directly or through an alias table, and convert each
 * value with ObjectExtensions.ConvertToType. The schema variants all go through MapIntoSchema
 * instead.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Dynamic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Z.EntityFramework.Extensions.Core.Mapping;
using Z.EntityFramework.Extensions.Core.SchemaObjectModel;

internal static class DataReaderExtensions
{
    #region MapToList (Sync/Async)

    #region DbDataReader MapToList

    /// <summary>
    /// Names must match exactly and case-sensitively, because the column set uses the default
    /// string comparer: a property Name is filled only from a column named Name, not NAME. Members
    /// with no matching column keep whatever new T() gave them, and columns with no matching member
    /// are ignored.
    /// </summary>
    internal static IEnumerable<T> MapToList<T>(this IDataReader propertiesInfo) where T : new()
    {
        Type type = typeof(T);
        PropertyInfo[] propertiesPropertyInfos = type.GetProperties(BindingFlags.Instance | BindingFlags.Public);
        FieldInfo[] fieldsPropertyInfos = type.GetFields(BindingFlags.Instance | BindingFlags.Public);
        List<T> data = new List<T>();

        // Column names are read once, before the loop, because they are the same for every row.
        // The lookup inside the loop still goes through the reader's own name indexer.
        HashSet<string> columnNames = new HashSet<string>(Enumerable.Range(0, propertiesInfo.FieldCount).Select(propertiesInfo.GetName));

        while (propertiesInfo.Read())
        {
            T item = new T();

            foreach (PropertyInfo info in propertiesPropertyInfos)
            {
                if (columnNames.Contains(info.Name))
                {
                    Type infoType = info.PropertyType;
                    // The reader indexer returns the raw column value, including DBNull for SQL
                    // NULL. ConvertToType receives that value with the member's declared type and
                    // produces the value that is assigned.
                    info.SetValue(item, ObjectExtensions.ConvertToType(propertiesInfo[info.Name], infoType), null);
                }
            }

            foreach (FieldInfo info in fieldsPropertyInfos)
            {
                if (columnNames.Contains(info.Name))
                {
                    Type infoType = info.FieldType;
                    info.SetValue(item, ObjectExtensions.ConvertToType(propertiesInfo[info.Name], infoType));
                }
            }

            data.Add(item);
        }

        return data;
    }

    /// <summary>
    /// Does the same mapping as MapToList, but fetches rows with ReadAsync so cancellationToken can
    /// stop the loop between rows. Assigning members for each row is still synchronous.
    /// </summary>
    internal static async Task<IEnumerable<T>> MapToListAsync<T>(this DbDataReader dbDataReader, CancellationToken cancellationToken = default(CancellationToken)) where T : new()
    {
        Type type = typeof (T);
        PropertyInfo[] propertiesInfo = type.GetProperties(BindingFlags.Instance | BindingFlags.Public);
        FieldInfo[] fieldsInfo = type.GetFields(BindingFlags.Instance | BindingFlags.Public);
        List<T> data = new List<T>();

        HashSet<string> columnNames = new HashSet<string>(Enumerable.Range(0, dbDataReader.FieldCount).Select(dbDataReader.GetName));

        // ConfigureAwait(false) lets the loop resume on any thread, since nothing after the await
        // needs the caller's context.
        while (await dbDataReader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            T item = new T();

            foreach (PropertyInfo info in propertiesInfo)
            {
                if (columnNames.Contains(info.Name))
                {
                    Type infoType = info.PropertyType;
                    info.SetValue(item, ObjectExtensions.ConvertToType(dbDataReader[info.Name], infoType), null);
                }
            }

            foreach (FieldInfo info in fieldsInfo)
            {
                if (columnNames.Contains(info.Name))
                {
                    Type infoType = info.FieldType;
                    info.SetValue(item, ObjectExtensions.ConvertToType(dbDataReader[info.Name], infoType));
                }
            }

            data.Add(item);
        }

        return data;
    }

    #endregion DbDataReader MapToList

    #region DbDataReader MapToList With resultMapping

    /// <summary>
    /// Each resultMapping pair is (column, member): Item2 is the member name that is looked up, and
    /// Item1 is the column it reads. For example, ("cust_id", "CustomerId") fills CustomerId from
    /// column cust_id. Members without a pair are skipped, even when a column shares their name.
    /// </summary>
    internal static IEnumerable<T> MapToListWithAliases<T>(this IDataReader propertiesInfo, IEnumerable<Tuple<string, string>> resultMapping) where T : new()
    {
        Type type = typeof(T);
        PropertyInfo[] propertiesPropertyInfos = type.GetProperties(BindingFlags.Instance | BindingFlags.Public);
        FieldInfo[] fieldsPropertyInfos = type.GetFields(BindingFlags.Instance | BindingFlags.Public);
        List<T> data = new List<T>();

        HashSet<string> columnNames = new HashSet<string>(Enumerable.Range(0, propertiesInfo.FieldCount).Select(propertiesInfo.GetName));

        // ToDictionary throws ArgumentException if two pairs name the same member. One column may
        // still feed several members.
        var resultDictMapping = resultMapping.ToDictionary(x => x.Item2, x => x.Item1);

        while (propertiesInfo.Read())
        {
            T item = new T();

            foreach (PropertyInfo info in propertiesPropertyInfos)
            {
                if (!resultDictMapping.ContainsKey(info.Name))
                    continue;

                // If a pair's column is absent from this result set, the member keeps its default
                // value instead of the indexer being called with an unknown name.
                if (columnNames.Contains(resultDictMapping[info.Name]))
                {
                    Type infoType = info.PropertyType;
                    info.SetValue(item, ObjectExtensions.ConvertToType(propertiesInfo[resultDictMapping[info.Name]], infoType), null);
                }
            }

            foreach (FieldInfo info in fieldsPropertyInfos)
            {
                if (!resultDictMapping.ContainsKey(info.Name))
                    continue;

                if (columnNames.Contains(resultDictMapping[info.Name]))
                {
                    Type infoType = info.FieldType;
                    info.SetValue(item, ObjectExtensions.ConvertToType(propertiesInfo[resultDictMapping[info.Name]], infoType));
                }
            }

            data.Add(item);
        }

        return data;
    }

    #endregion DbDataReader MapToList With resultMapping

    #region DbDataReader MapToList With entity mapping

    /// <summary>
    /// The schema's scalar accessors decide which columns are read and how they are set, instead of
    /// reflection over T.
    /// </summary>
    internal static async Task<IEnumerable<T>> MapToListWithSchemaAsync<T>(this DbDataReader dbDataReader, SchemaEntityType schemaEntityType, CancellationToken cancellationToken = default(CancellationToken)) where T : new()
    {
        List<T> data = new List<T>();

        while (await dbDataReader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            T item = new T();
            MapIntoSchema(item, dbDataReader, schemaEntityType);
            data.Add(item);
        }

        return data;
    }

    internal static IEnumerable<T> MapToListWithSchema<T>(this IDataReader dataReader, SchemaEntityType schemaEntityType) where T : new()
    {
        List<T> data = new List<T>();

        while (dataReader.Read())
        {
            T item = new T();
            MapIntoSchema(item, dataReader, schemaEntityType);
            data.Add(item);
        }

        return data;
    }

    #endregion DbDataReader MapToList With entity mapping

    #endregion MapToList (Sync/Async)

    #region MapToObject / Expando

    #region IDataReader MapToObject

    /// <summary>
    /// Reads only the row the reader is currently on and never calls Read, so the caller must
    /// advance the reader first. Whether the reader is positioned on a row is not checked here.
    /// </summary>
    internal static T MapToObject<T>(this IDataReader propertiesInfo) where T : new()
    {
        Type type = typeof(T);
        PropertyInfo[] propertiesPropertyInfos = type.GetProperties(BindingFlags.Instance | BindingFlags.Public);
        FieldInfo[] fieldsPropertyInfos = type.GetFields(BindingFlags.Instance | BindingFlags.Public);

        T item = new T();

        HashSet<string> columnNames = new HashSet<string>(Enumerable.Range(0, propertiesInfo.FieldCount).Select(propertiesInfo.GetName));

        foreach (PropertyInfo pInfo in propertiesPropertyInfos)
        {
            if (columnNames.Contains(pInfo.Name))
            {
                Type infoType = pInfo.PropertyType;
                pInfo.SetValue(item, ObjectExtensions.ConvertToType(propertiesInfo[pInfo.Name], infoType), null);
            }
        }

        foreach (FieldInfo fInfo in fieldsPropertyInfos)
        {
            if (columnNames.Contains(fInfo.Name))
            {
                Type infoType = fInfo.FieldType;
                fInfo.SetValue(item, ObjectExtensions.ConvertToType(propertiesInfo[fInfo.Name], infoType));
            }
        }

        return item;
    }

    /// <summary>
    /// Single-row form of MapToListWithAliases. It uses the same (column, member) pair order and
    /// has MapToObject's precondition that the reader is already on a row.
    /// </summary>
    internal static T MapToObjectWithAliases<T>(this IDataReader propertiesInfo, IEnumerable<Tuple<string, string>> resultMapping) where T : new()
    {
        Type type = typeof(T);
        PropertyInfo[] propertiesPropertyInfos = type.GetProperties(BindingFlags.Instance | BindingFlags.Public);
        FieldInfo[] fieldsPropertyInfos = type.GetFields(BindingFlags.Instance | BindingFlags.Public);

        T item = new T();

        HashSet<string> columnNames = new HashSet<string>(Enumerable.Range(0, propertiesInfo.FieldCount).Select(propertiesInfo.GetName));

        Dictionary<string, string> resultDictMapping = resultMapping.ToDictionary(x => x.Item2, x => x.Item1);

        foreach (PropertyInfo info in propertiesPropertyInfos)
        {
            if (!resultDictMapping.ContainsKey(info.Name))
                continue;

            if (columnNames.Contains(resultDictMapping[info.Name]))
            {
                Type infoType = info.PropertyType;
                info.SetValue(item, ObjectExtensions.ConvertToType(propertiesInfo[resultDictMapping[info.Name]], infoType), null);
            }
        }

        foreach (FieldInfo info in fieldsPropertyInfos)
        {
            if (!resultDictMapping.ContainsKey(info.Name))
                continue;

            if (columnNames.Contains(resultDictMapping[info.Name]))
            {
                Type infoType = info.FieldType;
                info.SetValue(item, ObjectExtensions.ConvertToType(propertiesInfo[resultDictMapping[info.Name]], infoType));
            }
        }

        return item;
    }

    internal static T MapToObjectWithSchema<T>(this IDataReader propertiesInfo, SchemaEntityType schemaEntityType) where T : new()
    {
        var item = new T();

        MapIntoSchema(item, propertiesInfo, schemaEntityType);

        return item;
    }

    /// <summary>
    /// Shared by every schema-based method. It rebuilds the column set on each call, so in the list
    /// methods it runs once per row. Each scalar accessor whose ColumnName exists in the reader
    /// receives the raw indexer value, and any conversion is left to the accessor's SetValue. T is
    /// unconstrained here because the callers create the item.
    /// </summary>
    internal static void MapIntoSchema<T>(T item, IDataReader dataReader, SchemaEntityType schemaEntityType)
    {
        var columnNames = new HashSet<string>(Enumerable.Range(0, dataReader.FieldCount).Select(dataReader.GetName));

        foreach (ScalarAccessorMapping scalarAccessorMapping in schemaEntityType.EntityTypeMapping.MappingFragment.ScalarAccessors)
        {
            if (columnNames.Contains(scalarAccessorMapping.ColumnName))
            {
                scalarAccessorMapping.SetValue(item, dataReader[scalarAccessorMapping.ColumnName]);
            }
        }
    }

    #endregion IDataReader MapToObject

    #region IDataReader Expando

    /// <summary>
    /// Builds one ExpandoObject from the current row without calling Read. Each column becomes a
    /// key holding its raw value, so SQL NULL appears as DBNull.Value. Because Add is used, a
    /// result set with two columns of the same name, such as two joined Id columns, throws
    /// ArgumentException.
    /// </summary>
    internal static dynamic ToExpando(this IDataReader propertiesInfo)
    {
        // Maps each ordinal to an (ordinal, name) pair so that names are fetched once up front.
        // Only the name part is used later.
        Dictionary<int, KeyValuePair<int, string>> columnNameDictionary = Enumerable.Range(0, propertiesInfo.FieldCount)
            .Select(i => new KeyValuePair<int, string>(i, propertiesInfo.GetName(i)))
            .ToDictionary(x => x.Key);
        
        dynamic item = new ExpandoObject();
        // Casting to IDictionary allows keys chosen at run time, which dynamic member syntax
        // cannot express.
        var expandoDict = (IDictionary<string, object>)item;

        Enumerable.Range(0, propertiesInfo.FieldCount).ToList().ForEach(i => expandoDict.Add(columnNameDictionary[i].Value, propertiesInfo[i]));

        return item;
    }

    /// <summary>
    /// Applies ToExpando's per-row construction to every remaining row. Column names are resolved
    /// once, because they are the same for all rows of one result set.
    /// </summary>
    internal static IEnumerable<dynamic> ToExpandoList(this IDataReader propertiesInfo)
    {
        Dictionary<int, KeyValuePair<int, string>> columnNameDictionary = Enumerable.Range(0, propertiesInfo.FieldCount)
            .Select(i => new KeyValuePair<int, string>(i, propertiesInfo.GetName(i)))
            .ToDictionary(x => x.Key);

        List<dynamic> data = new List<dynamic>();

        while (propertiesInfo.Read())
        {
            dynamic item = new ExpandoObject();
            var expandoDict = (IDictionary<string, object>)item;

            Enumerable.Range(0, propertiesInfo.FieldCount).ToList().ForEach(i => expandoDict.Add(columnNameDictionary[i].Value, propertiesInfo[i]));

            data.Add(item);
        }

        return data;
    }

    #region DbDataReader Expando

    /// <summary>
    /// Async counterpart of ToExpandoList. Only the row fetch is awaited and can be cancelled;
    /// building each expando stays synchronous.
    /// </summary>
    internal static async Task<IEnumerable<dynamic>> ToExpandoListAsync(this DbDataReader propertiesInfo, CancellationToken cancellationToken = default(CancellationToken))
    {
        Dictionary<int, KeyValuePair<int, string>> columnNameDictionary = Enumerable.Range(0, propertiesInfo.FieldCount)
            .Select(i => new KeyValuePair<int, string>(i, propertiesInfo.GetName(i)))
            .ToDictionary(x => x.Key);

        List<dynamic> data = new List<dynamic>();

        while (await propertiesInfo.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            dynamic item = new ExpandoObject();
            var expandoDict = (IDictionary<string, object>)item;

            Enumerable.Range(0, propertiesInfo.FieldCount).ToList().ForEach(i => expandoDict.Add(columnNameDictionary[i].Value, propertiesInfo[i]));

            data.Add(item);
        }

        return data;
    }

    #endregion DbDataReader Expando

    #endregion IDataReader Expando

    #endregion MapToObject / Expando
}
