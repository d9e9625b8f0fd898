using System;
using System.Collections.Generic;
using System.Data.Entity.Core.Metadata.Edm;
using System.Data.Entity.Spatial;
using GarbeNia;

/// <summary>Name and type lookups of the entity data model.</summary>
internal static class TypeResolver
{
    /// <summary>The value under the key, or the type's default when the key is missing or the dictionary null.</summary>
    internal static TValue GetValueOrDefault<TKey, TValue>(Dictionary<TKey, TValue> dictionary, TKey key)
    {
        TValue value;
        return dictionary != null && key != null && dictionary.TryGetValue(key, out value) ? value : default(TValue);
    }

    /// <summary>The text after the last separator: GetLastPart("Model.Customer", ".") gives Customer.</summary>
    internal static string GetLastPart(string text, string separator)
    {
        if (text == null)
        {
            return null;
        }

        var index = text.LastIndexOf(separator, StringComparison.Ordinal);
        return index == -1 ? text : text.Substring(index + separator.Length);
    }

    /// <summary>
    /// The CLR type of an EDM primitive type: the primitive type's own CLR type when given, else
    /// the one its name (Int32, Edm.String...) names; null for a name that is no EDM primitive.
    /// </summary>
    internal static Type GetTypeFromName(string typeName, PrimitiveType primitiveType)
    {
        if (primitiveType != null)
        {
            return primitiveType.ClrEquivalentType;
        }

        switch (GetLastPart(typeName, "."))
        {
            case "Binary": return typeof(byte[]);
            case "Boolean": return typeof(bool);
            case "Byte": return typeof(byte);
            case "DateTime": return typeof(DateTime);
            case "DateTimeOffset": return typeof(DateTimeOffset);
            case "Decimal": return typeof(decimal);
            case "Double": return typeof(double);
            case "Geography": return typeof(DbGeography);
            case "Geometry": return typeof(DbGeometry);
            case "Guid": return typeof(Guid);
            case "Int16": return typeof(short);
            case "Int32": return typeof(int);
            case "Int64": return typeof(long);
            case "SByte": return typeof(sbyte);
            case "Single": return typeof(float);
            case "String": return typeof(string);
            case "Time": return typeof(TimeSpan);
            default: return null;
        }
    }

    /// <summary>The column a property is written to: its name mapped by the operation, else the property name.</summary>
    internal static string GetColumnName(string propertyName, BulkOperation operation)
    {
        string columnName;
        return operation.ColumnNameOverrides != null && operation.ColumnNameOverrides.TryGetValue(propertyName, out columnName) ? columnName : propertyName;
    }
}
