/*
 * Turns rows from an ADO.NET data reader into objects in four ways. It can match column names to
 * the public instance properties and fields of T, follow an explicit column-to-member map, use the
 * scalar accessors of a schema entity mapping, or build dynamic ExpandoObject rows. The list
 * methods loop Read or ReadAsync to the end and collect every row before returning. The
 * single-record methods use only the reader's current row and never advance it, so the caller must
 * call Read first. The reflection paths convert each value with
 * ObjectConversionExtensions.ConvertToType, while the schema and expando paths store the reader's
 * raw values.
 */
using System;
using System.Collections;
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

internal static class EntityReaderMapper
{
    /// <summary>
    /// Reads the reader to its end and returns the rows in one List, so nothing is deferred. A
    /// member is set only when a column has exactly its name, compared case-sensitively by the
    /// HashSet. Members with no matching column keep whatever new T() gave them. Properties are
    /// assigned before fields on each row.
    /// </summary>
    internal static IEnumerable<T> MapRows<T>(this IDataReader @this)
        where T : new()
    {
        var list = new List<T>();
        // The column names are gathered once before the loop, because every row of a single result
        // set shares the same schema.
        var columnNames = new HashSet<string>(Enumerable.Range(0, @this.FieldCount).Select(@this.GetName));
        var type = typeof(T);
        var props = type.GetProperties(BindingFlags.Instance | BindingFlags.Public);
        var fields = type.GetFields(BindingFlags.Instance | BindingFlags.Public);

        while (@this.Read())
        {
            var obj = new T();
            foreach (var propX in props)
            {
                if (!columnNames.Contains(propX.Name))
                {
                    continue;
                }
                
                var requiredType = propX.PropertyType;
                // The value is read by column name and converted to the property's declared type
                // before assignment.
                propX.SetValue(obj, ObjectConversionExtensions.ConvertToType(@this[propX.Name], requiredType), null);
            }
            foreach (var fieldX in fields)
            {
                if (!columnNames.Contains(fieldX.Name))
                {
                    continue;
                }

                var requiredType = fieldX.FieldType;
                fieldX.SetValue(obj, ObjectConversionExtensions.ConvertToType(@this[fieldX.Name], requiredType));
            }
            list.Add(obj);
        }

        return list;
    }
    /// <summary>
    /// Uses the same matching rules as MapRows, but awaits ReadAsync with the token so the wait for
    /// each row can be cancelled. Reflection and assignment still run synchronously for each row.
    /// </summary>
    internal static async Task<IEnumerable<T>> MapRowsAsync<T>(this DbDataReader @this, CancellationToken token = default(CancellationToken))
        where T : new()
    {
        var list = new List<T>();
        var columnNames = new HashSet<string>(Enumerable.Range(0, @this.FieldCount).Select(@this.GetName));
        var type = typeof(T);
        var props = type.GetProperties(BindingFlags.Instance | BindingFlags.Public);
        var fields = type.GetFields(BindingFlags.Instance | BindingFlags.Public);

        // ConfigureAwait(false) lets the continuation run without returning to the caller's
        // synchronization context.
        while (await @this.ReadAsync(token).ConfigureAwait(false))
        {
            var obj = new T();
            foreach (var propX in props)
            {
                if (!columnNames.Contains(propX.Name))
                {
                    continue;
                }

                var requiredType = propX.PropertyType;
                propX.SetValue(obj, ObjectConversionExtensions.ConvertToType(@this[propX.Name], requiredType), null);
            }

            foreach (var fieldX in fields)
            {
                if (!columnNames.Contains(fieldX.Name))
                {
                    continue;
                }

                var requiredType = fieldX.FieldType;
                fieldX.SetValue(obj, ObjectConversionExtensions.ConvertToType(@this[fieldX.Name], requiredType));
            }

            list.Add(obj);
        }

        return list;
    }
    /// <summary>
    /// Each tuple pairs Item1, a column name, with Item2, a member name. Members not named in the
    /// map are skipped, and so are mapped columns that are absent from the result.
    /// </summary>
    internal static IEnumerable<T> MapRowsWithColumnMap<T>(this IDataReader @this, IEnumerable<Tuple<string, string>> propertyMappings)
        where T : new()
    {
        var type = typeof(T);
        var props = type.GetProperties(BindingFlags.Instance | BindingFlags.Public);
        var fields = type.GetFields(BindingFlags.Instance | BindingFlags.Public);

        var list = new List<T>();

        var columnNames = new HashSet<string>(Enumerable.Range(0, @this.FieldCount).Select(@this.GetName));
        // The dictionary is keyed by member name, so ("cust_id", "CustomerId") gives
        // mappings["CustomerId"] = "cust_id". Two tuples with the same Item2 make ToDictionary
        // throw before any row is read.
        var mappings = propertyMappings.ToDictionary(x => x.Item2, x => x.Item1);
        while (@this.Read())
        {
            var obj = new T();
            foreach (var propX in props)
            {
                if (!mappings.ContainsKey(propX.Name))
                {
                    continue;
                }
                // The member is set only if the column its mapping names is present in this
                // reader's result.
                if (columnNames.Contains(mappings[propX.Name]))
                {
                    var requiredType = propX.PropertyType;
                    propX.SetValue(obj, ObjectConversionExtensions.ConvertToType(@this[mappings[propX.Name]], requiredType), null);
                }
            }

            foreach (var fieldX in fields)
            {
                if (!mappings.ContainsKey(fieldX.Name))
                {
                    continue;
                }

                if (columnNames.Contains(mappings[fieldX.Name]))
                {
                    var requiredType = fieldX.FieldType;
                    fieldX.SetValue(obj, ObjectConversionExtensions.ConvertToType(@this[mappings[fieldX.Name]], requiredType));
                }
            }

            list.Add(obj);
        }

        return list;
    }
    /// <summary>
    /// Hands each row to MapRecordToEntity, so the schema mapping decides which columns are used
    /// and how values are stored.
    /// </summary>
    internal static async Task<IEnumerable<T>> MapRowsWithMappingAsync<T>(this DbDataReader @this, SchemaEntityType entityType, CancellationToken token = default(CancellationToken))
        where T : new()
    {
        var list = new List<T>();

        while (await @this.ReadAsync(token).ConfigureAwait(false))
        {
            var obj = new T();
            MapRecordToEntity(obj, @this, entityType);

            list.Add(obj);
        }

        return list;
    }
    /// <summary>
    /// This is the synchronous version of MapRowsWithMappingAsync and calls Read until the reader
    /// is exhausted.
    /// </summary>
    internal static IEnumerable<T> MapRowsByMapping<T>(this IDataReader @this, SchemaEntityType entityType)
        where T : new()
    {
        var list = new List<T>();

        while (@this.Read())
        {
            var obj = new T();
            MapRecordToEntity(obj, @this, entityType);

            list.Add(obj);
        }

        return list;
    }
    /// <summary>
    /// Sets values through the scalar accessors of the entity's mapping fragment instead of through
    /// reflection on T. The column-name set is rebuilt on every call, which means once per row in
    /// the list methods. No ConvertToType step is applied here, so each accessor receives the raw
    /// reader value.
    /// </summary>
    internal static void MapRecordToEntity<T>(T obj, IDataReader @this, SchemaEntityType entityType)
    {
        var columnNames = new HashSet<string>(Enumerable.Range(0, @this.FieldCount).Select(@this.GetName));
        foreach (var mapping in entityType.EntityTypeMapping.MappingFragment.ScalarAccessors)
        {
            // Accessors whose column is missing from the result are skipped, so a partial
            // projection still maps the columns it does contain.
            if (!columnNames.Contains(mapping.ColumnName))
            {
                continue;
            }
            mapping.SetValue(obj, @this[mapping.ColumnName]);
        }
    }
    /// <summary>
    /// Maps only the row the reader is positioned on, using the same name matching as MapRows. Read
    /// is not called here.
    /// </summary>
    internal static T MapRecord<T>(this IDataReader @this)
        where T : new()
    {
        var type = typeof(T);
        var props = type.GetProperties(BindingFlags.Instance | BindingFlags.Public);
        var fields = type.GetFields(BindingFlags.Instance | BindingFlags.Public);

        var obj = new T();
        var columnNames = new HashSet<string>(Enumerable.Range(0, @this.FieldCount).Select(@this.GetName));

        foreach (var propX in props)
        {
            if(!columnNames.Contains(propX.Name))
            {
                continue;
            }

            var requiredType = propX.PropertyType;
            propX.SetValue(obj, ObjectConversionExtensions.ConvertToType(@this[propX.Name], requiredType), null);
        }

        foreach (var fieldX in fields)
        {
            if(!columnNames.Contains(fieldX.Name))
            {
                continue;
            }

            var requiredType = fieldX.FieldType;
            fieldX.SetValue(obj, ObjectConversionExtensions.ConvertToType(@this[fieldX.Name], requiredType));
        }

        return obj;
    }
    /// <summary>
    /// Applies the column-to-member map of MapRowsWithColumnMap to the current row only. A
    /// duplicate member name in the map throws when the dictionary is built.
    /// </summary>
    internal static T MapRecordWithColumnMap<T>(this IDataReader @this, IEnumerable<Tuple<string, string>> propertyMappings)
        where T : new()
    {
        var type = typeof(T);
        var props = type.GetProperties(BindingFlags.Instance | BindingFlags.Public);
        var fields = type.GetFields(BindingFlags.Instance | BindingFlags.Public);

        var obj = new T();

        var columnNames = new HashSet<string>(Enumerable.Range(0, @this.FieldCount).Select(@this.GetName));
        var mappings = propertyMappings.ToDictionary(x => x.Item2, x => x.Item1);

        foreach (var propX in props)
        {
            if (!mappings.ContainsKey(propX.Name))
            {
                continue;
            }

            if (columnNames.Contains(mappings[propX.Name]))
            {
                var requiredType = propX.PropertyType;
                propX.SetValue(obj, ObjectConversionExtensions.ConvertToType(@this[mappings[propX.Name]], requiredType), null);
            }
        }

        foreach (var fieldX in fields)
        {
            if (!mappings.ContainsKey(fieldX.Name))
            {
                continue;
            }

            if (columnNames.Contains(mappings[fieldX.Name]))
            {
                var requiredType = fieldX.FieldType;
                fieldX.SetValue(obj, ObjectConversionExtensions.ConvertToType(@this[mappings[fieldX.Name]], requiredType));
            }
        }

        return obj;
    }
    /// <summary>
    /// Creates a single T and fills it from the current row through MapRecordToEntity.
    /// </summary>
    internal static T MapRecordByMapping<T>(this IDataReader @this, SchemaEntityType entityType)
        where T : new()
    {
        var obj = new T();
        
        MapRecordToEntity(obj, @this, entityType);

        return obj;
    }
    /// <summary>
    /// Copies every column of the current row into an ExpandoObject keyed by column name, keeping
    /// the raw values and adding them in column order. Two columns with the same name make the
    /// second Add throw, because ExpandoObject's dictionary rejects duplicate keys.
    /// </summary>
    internal static dynamic ToExpando(this IDataReader @this)
    {
        // The map is keyed by ordinal, and each entry is a pair whose Value is the column name.
        // For example, index 0 maps to the pair (0, "Id"), so indexNameMap[0].Value is "Id".
        var indexNameMap =
            Enumerable.Range(0, @this.FieldCount)
                .Select(i => new KeyValuePair<int, string>(i, @this.GetName(i)))
                .ToDictionary(p => p.Key);

        // The cast to IDictionary lets members be added by runtime name, and each one then appears
        // as a property on the dynamic object.
        var expando = (IDictionary<string, object>)new ExpandoObject();

        Enumerable.Range(0, @this.FieldCount)
            .ToList()
            .ForEach(i => expando.Add(indexNameMap[i].Value, @this[i]));

        return expando;
    }
    /// <summary>
    /// Builds one ExpandoObject per remaining row, taking column names once up front.
    /// </summary>
    internal static IEnumerable<dynamic> ToExpandoList(this IDataReader @this)
    {
        var indexNameMap =
            Enumerable.Range(0, @this.FieldCount)
                .Select(i => new KeyValuePair<int, string>(i, @this.GetName(i)))
                .ToDictionary(p => p.Key);
        System.Collections.Generic.List<dynamic> expandoList = new List<dynamic>();
        while (@this.Read())
        {
            var expando = (IDictionary<string, object>)new ExpandoObject();

            Enumerable.Range(0, @this.FieldCount)
                .ToList()
                .ForEach(i => expando.Add(indexNameMap[i].Value, @this[i]));

            expandoList.Add(expando);
        }

        return expandoList;
    }
    /// <summary>
    /// This is the cancellable async version of ToExpandoList. Only the row reads are awaited, and
    /// building each expando is synchronous.
    /// </summary>
    internal static async Task<IEnumerable<dynamic>> ToExpandoListAsync(this DbDataReader @this, CancellationToken token = default(CancellationToken))
    {
        var indexNameMap =
            Enumerable.Range(0, @this.FieldCount)
                .Select(i => new KeyValuePair<int, string>(i, @this.GetName(i)))
                .ToDictionary(p => p.Key);
        System.Collections.Generic.List<dynamic> expandoList = new List<dynamic>();

        while (await @this.ReadAsync(token).ConfigureAwait(false))
        {
            var expando = (IDictionary<string, object>)new ExpandoObject();

            Enumerable.Range(0, @this.FieldCount)
                .ToList()
                .ForEach(i => expando.Add(indexNameMap[i].Value, @this[i]));

            expandoList.Add(expando);
        }

        return expandoList;
    }
}
