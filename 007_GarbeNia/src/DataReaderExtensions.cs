using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Dynamic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Data.Common;
using System.Threading.Tasks;
using Z.EntityFramework.Extensions.Core.Mapping;
using Z.EntityFramework.Extensions.Core.SchemaObjectModel;

#if Z_EF7 || Z_EF8 || Z_EF9 || Z_EF10 || Z_EF11 || Z_EF12 || Z_EF_LIGHT
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Storage;
#else
using System.Data.Entity;
using System.Data.Entity.Core.EntityClient;
using System.Data.Entity.Infrastructure;
#endif

internal static class DataReaderExtensions
{
    #region Build IEnumerable<TResult>
    internal static IEnumerable<TResult> MapReaderToList<TResult>(this IDataReader reader) where TResult : new()
    {
        List<TResult> list = new List<TResult>();

        #region Build a HashSet of all provided column name
        // ReSharper disable once AssignNullToNotNullAttribute
        HashSet<string> columnNames = new HashSet<string>(Enumerable.Range(0, reader.FieldCount).Select(reader.GetName));
        #endregion

        #region Mapp each properties and fields
        Type type = typeof(TResult);
        var properties = type.GetProperties(BindingFlags.Instance | BindingFlags.Public);
        var fields = type.GetFields(BindingFlags.Instance | BindingFlags.Public);
        #endregion

        while (reader.Read())
        {
            var item = new TResult();

            #region Assign each properties and fields
            foreach (var property in properties)
            {
                if (columnNames.Contains(property.Name))
                {
                    Type columnType = property.PropertyType;
                    // ReSharper disable once PossibleNullReferenceException
                    property.SetValue(item, ObjectExtensions.ConvertToType(reader[property.Name], columnType), null);
                }
            }
            foreach (var field in fields)
            {
                if (columnNames.Contains(field.Name))
                {
                    Type columnType = field.FieldType;
                    field.SetValue(item, ObjectExtensions.ConvertToType(reader[field.Name], columnType));
                }
            }
            #endregion

            list.Add(item);
        }

        return list;
    }
    #endregion

    #region Build IEnumerable<TResult>
    internal static IEnumerable<TResult> MapReaderWithColumnMapToList<TResult>(this IDataReader reader, IEnumerable<Tuple<string, string>> properyMappings) where TResult : new()
    {
        #region Mapp each properties and fields
        Type type = typeof(TResult);
        var properties = type.GetProperties(BindingFlags.Instance | BindingFlags.Public);
        var fields = type.GetFields(BindingFlags.Instance | BindingFlags.Public);
        #endregion

        List<TResult> list = new List<TResult>();

        #region Build a HashSet of all provided column name
        // ReSharper disable once AssignNullToNotNullAttribute
        HashSet<string> columnNames = new HashSet<string>(Enumerable.Range(0, reader.FieldCount).Select(reader.GetName));

        var columnMappings = properyMappings.ToDictionary(key => key.Item2, value => value.Item1);
        #endregion

        while (reader.Read())
        {
            var item = new TResult();

            #region Assign each properties and fields
            foreach (var property in properties)
            {
                if (columnMappings.ContainsKey(property.Name) && columnNames.Contains(columnMappings[property.Name]))
                {
                    Type columnType = property.PropertyType;
                    // ReSharper disable once PossibleNullReferenceException
                    property.SetValue(item, ObjectExtensions.ConvertToType(reader[columnMappings[property.Name]], columnType), null);
                }
            }
            foreach (var field in fields)
            {
                if (columnMappings.ContainsKey(field.Name) && columnNames.Contains(columnMappings[field.Name]))
                {
                    Type columnType = field.FieldType;
                    field.SetValue(item, ObjectExtensions.ConvertToType(reader[columnMappings[field.Name]], columnType));
                }
            }
            #endregion

            list.Add(item);
        }

        return list;
    }
    #endregion

    #region Build IEnumerable<TResult> Async
    /// <summary>A System.Data.Common.DbDataReader extension method that converts the reader to a generic set of enumerable values.</summary>
    /// <typeparam name="TResult">Type of the result.</typeparam>
    /// <param name="this">The @this to act on.</param>
    /// <returns>@this as an IEnumerable&lt;TResult&gt;</returns>
    internal static async Task<IEnumerable<TResult>> MapReaderToListAsync<TResult>(this DbDataReader @this, CancellationToken cancellationToken = default(CancellationToken)) where TResult : new()
    {
        List<TResult> list = new List<TResult>();

        #region Mapp each properties and fields
        Type type = typeof(TResult);
        var properties = type.GetProperties(BindingFlags.Instance | BindingFlags.Public);
        var fields = type.GetFields(BindingFlags.Instance | BindingFlags.Public);
        #endregion

        #region Build a HashSet of all provided column name
        // ReSharper disable once AssignNullToNotNullAttribute
        HashSet<string> columnNames = new HashSet<string>(Enumerable.Range(0, @this.FieldCount).Select(@this.GetName));
        #endregion

        while (await @this.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            var item = new TResult();

            #region Assign each properties and fields
            foreach (var property in properties)
            {
                if (columnNames.Contains(property.Name))
                {
                    Type propertyType = property.PropertyType;
                    property.SetValue(item, ObjectExtensions.ConvertToType(@this[property.Name], propertyType), null);
                }
            }
            foreach (var field in fields)
            {
                if (columnNames.Contains(field.Name))
                {
                    Type fieldType = field.FieldType;
                    field.SetValue(item, ObjectExtensions.ConvertToType(@this[field.Name], fieldType));
                }
            }
            #endregion

            list.Add(item);
        }

        return list;
    }
    #endregion

    #region Build IEnumerable<dynamic>
    /// <summary>A System.Data.IDataReader extension method that converts the current row to a dynamic object.</summary>
    /// <param name="this">The @this to act on.</param>
    /// <returns>The current row as a dynamic object.</returns>
    internal static dynamic ReadExpando(this IDataReader @this)
    {
        // Dictionary of property index with column name
        var propertiesMapping = Enumerable.Range(0, @this.FieldCount).Select(x => new KeyValuePair<int, string>(x, @this.GetName(x))).ToDictionary(x => x.Key);

        dynamic item = new ExpandoObject();
        var dic = (IDictionary<string, object>)item;

        Enumerable.Range(0, @this.FieldCount).ToList().ForEach(x => dic.Add(propertiesMapping[x].Value, @this[x]));

        return item;
    }

    /// <summary>A System.Data.IDataReader extension method that converts this object to an enumerable dynamic object.</summary>
    /// <param name="this">The @this to act on.</param>
    /// <returns>@this as an IEnumerable&lt;dynamic&gt;</returns>
    internal static IEnumerable<dynamic> ReadExpandoList(this IDataReader @this)
    {
        // Dictionary of property index with column name
        var propertiesMapping = Enumerable.Range(0, @this.FieldCount).Select(x => new KeyValuePair<int, string>(x, @this.GetName(x))).ToDictionary(x => x.Key);

        List<dynamic> list = new List<dynamic>();
        while (@this.Read())
        {
            dynamic item = new ExpandoObject();
            var dic = (IDictionary<string, object>) item;

            Enumerable.Range(0, @this.FieldCount).ToList().ForEach(x => dic.Add(propertiesMapping[x].Value, @this[x]));

            list.Add(item);
        }

        return list;
    }

    /// <summary>A System.Data.Common.DbDataReader extension method that converts this object to an enumerable
    /// dynamic object asynchronously using Async/Await.</summary>
    /// <param name="this">The @this to act on.</param>
    /// <returns><see cref="Task"/> that represents the asynchronous read operation. The task result contains @this
    /// as an IEnumerable&lt;dynamic&gt;</returns>
    internal static async Task<IEnumerable<dynamic>> ReadExpandoListAsync(this DbDataReader @this, CancellationToken cancellationToken = default(CancellationToken))
    {
        // Dictionary of property index with column name
        var propertiesMapping = Enumerable.Range(0, @this.FieldCount).Select(x => new KeyValuePair<int, string>(x, @this.GetName(x))).ToDictionary(x => x.Key);

        List<dynamic> list = new List<dynamic>();
        while (await @this.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            dynamic item = new ExpandoObject();
            var dic = (IDictionary<string, object>)item;

            Enumerable.Range(0, @this.FieldCount).ToList().ForEach(x => dic.Add(propertiesMapping[x].Value, @this[x]));

            list.Add(item);
        }

        return list;
    }
    #endregion

    #region Build IEnumerable<TResult> (EntityCommand)
    internal static IEnumerable<TResult> MapReaderWithSchemaToList<TResult>(this IDataReader reader, SchemaEntityType schemaEntityTypeType) where TResult : new()
    {
        List<TResult> list = new List<TResult>();

        while (reader.Read())
        {
            var item = new TResult();

            SetSchemaValues(item, reader, schemaEntityTypeType);

            list.Add(item);
        }

        return list;
    }
    #endregion

    #region Build IEnumerable<TResult> Async (EntityCommand)
    internal static async Task<IEnumerable<TResult>> MapReaderWithSchemaToListAsync<TResult>(this DbDataReader reader, SchemaEntityType schemaEntityType, CancellationToken cancellationToken = default(CancellationToken)) where TResult : new()
    {
        List<TResult> list = new List<TResult>();

        while(await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            var item = new TResult();

            SetSchemaValues(item, reader, schemaEntityType);

            list.Add(item);
        }

        return list;

    }
    #endregion

    #region Build Rows
    internal static void SetSchemaValues<TResult>(TResult entity, IDataReader reader, SchemaEntityType schemaEntityType) 
    {
        // Mapp each column name
        var columnNames = new HashSet<string>(Enumerable.Range(0, reader.FieldCount).Select(reader.GetName));

        #region Assign each properties and fields
        foreach (var scalarAccessor in schemaEntityType.EntityTypeMapping.MappingFragment.ScalarAccessors)
        {
            if (columnNames.Contains(scalarAccessor.ColumnName))
            {
                scalarAccessor.SetValue(entity, reader[scalarAccessor.ColumnName]);
            }
        } 
        #endregion
    }
    #endregion

    #region Build T
    /// <summary>A System.Data.IDataReader extension method that converts the current row to a new item.</summary>
    /// <typeparam name="TResult">Type of the t result.</typeparam>
    /// <param name="this">The @this to act on.</param>
    /// <returns>@this as a TResult.</returns>
    internal static TResult MapReaderToObject<TResult>(this IDataReader @this) where TResult : new()
    {
        #region Mapp each properties and fields
        Type type = typeof(TResult);
        var properties = type.GetProperties(BindingFlags.Instance | BindingFlags.Public);
        var fields = type.GetFields(BindingFlags.Instance | BindingFlags.Public);
        #endregion

        TResult item = new TResult();

        #region Build a HashSet of all provided column name
        // ReSharper disable once AssignNullToNotNullAttribute
        HashSet<string> columnNames = new HashSet<string>(Enumerable.Range(0, @this.FieldCount).Select(@this.GetName));
        #endregion

        #region Assign each properties and fields
        foreach (var property in properties)
        {
            if (columnNames.Contains(property.Name))
            {
                Type propertyType = property.PropertyType;
                // ReSharper disable once PossibleNullReferenceException
                property.SetValue(item, ObjectExtensions.ConvertToType(@this[property.Name], propertyType), null);
            }
        }
        foreach (var field in fields)
        {
            if (columnNames.Contains(field.Name))
            {
                Type fieldType = field.FieldType;
                field.SetValue(item, ObjectExtensions.ConvertToType(@this[field.Name], fieldType));
            }
        }
        #endregion

        return item;
    }
    #endregion

    #region Build T
    internal static TResult MapReaderToObjectWithColumnMap<TResult>(this IDataReader reader, IEnumerable<Tuple<string, string>> properyMappings) where TResult : new()
    {
        #region Mapp each properties and fields
        Type type = typeof(TResult);
        var properties = type.GetProperties(BindingFlags.Instance | BindingFlags.Public);
        var fields = type.GetFields(BindingFlags.Instance | BindingFlags.Public);
        #endregion

        TResult item = new TResult();

        #region Build a HashSet of all provided column name
        // ReSharper disable once AssignNullToNotNullAttribute
        HashSet<string> columnNames = new HashSet<string>(Enumerable.Range(0, reader.FieldCount).Select(reader.GetName));

        var columnMappings = properyMappings.ToDictionary(key => key.Item2, value => value.Item1);

        #endregion

        #region Assign each properties and fields
        foreach (var property in properties)
        {
            if (columnMappings.ContainsKey(property.Name) && columnNames.Contains(columnMappings[property.Name]))
            {
                Type propertyType = property.PropertyType;
                // ReSharper disable once PossibleNullReferenceException
                property.SetValue(item, ObjectExtensions.ConvertToType(reader[columnMappings[property.Name]], propertyType), null);
            }
        }
        foreach (var field in fields)
        {
            if (columnMappings.ContainsKey(field.Name) && columnNames.Contains(columnMappings[field.Name]))
            {
                Type fieldType = field.FieldType;
                field.SetValue(item, ObjectExtensions.ConvertToType(reader[columnMappings[field.Name]], fieldType));
            }
        }
        #endregion

        return item;
    }
    #endregion

    #region Build T (EntityCommand)
    internal static TResult MapReaderToObjectWithSchema<TResult>(this IDataReader reader, SchemaEntityType schemaEntityType) where TResult : new()
    {
        TResult item = new TResult();
        SetSchemaValues(item, reader, schemaEntityType);

        return item;
    }
    #endregion
}
