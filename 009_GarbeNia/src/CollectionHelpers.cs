using System;
using System.Collections.Generic;
using System.Data;
using GarbeNia;

/// <summary>
/// Small lookups the model loader and the providers share: the last segment of a qualified name, a
/// dictionary read that gives the default on a miss, the CLR type of a model type name, the DbType of
/// a CLR type, and the column name of a mapped member.
/// </summary>
internal static class CollectionHelpers
{
    /// <summary>
    /// The text after the last separator, or the whole text when it has none. For example,
    /// "Model.Order" with "." gives "Order".
    /// </summary>
    internal static string ParseValue(string value, string separator)
    {
        var index = value.LastIndexOf(separator, StringComparison.InvariantCulture);
        return index == -1 ? value : value.Substring(index + separator.Length);
    }

    internal static TValue GetValueOrDefault<TKey, TValue>(Dictionary<TKey, TValue> dictionary, TKey key)
    {
        TValue value;
        return dictionary.TryGetValue(key, out value) ? value : default(TValue);
    }

    /// <summary>
    /// The CLR type of a conceptual primitive type name ("Int32", "Edm.String", ...), or of a CLR
    /// type name; defaultType when neither matches.
    /// </summary>
    internal static Type ResolveType(string typeName, Type defaultType)
    {
        var name = typeName.StartsWith("Edm.", StringComparison.InvariantCulture) ? typeName.Substring(4) : typeName;
        switch (name)
        {
            case "Binary": return typeof(byte[]);
            case "Time": return typeof(TimeSpan);
            case "Boolean":
            case "Byte":
            case "SByte":
            case "Int16":
            case "Int32":
            case "Int64":
            case "Single":
            case "Double":
            case "Decimal":
            case "String":
            case "Guid":
            case "DateTime":
            case "DateTimeOffset":
                return Type.GetType("System." + name);
        }
        return Type.GetType(typeName) ?? defaultType;
    }

    internal static DbType ToDbType(Type type)
    {
        type = Nullable.GetUnderlyingType(type) ?? type;
        if (type == typeof(byte[])) return DbType.Binary;
        if (type == typeof(Guid)) return DbType.Guid;
        if (type == typeof(TimeSpan)) return DbType.Time;
        if (type == typeof(DateTimeOffset)) return DbType.DateTimeOffset;
        if (type.IsEnum) type = Enum.GetUnderlyingType(type);
        switch (Type.GetTypeCode(type))
        {
            case TypeCode.Boolean: return DbType.Boolean;
            case TypeCode.Byte: return DbType.Byte;
            case TypeCode.SByte: return DbType.SByte;
            case TypeCode.Int16: return DbType.Int16;
            case TypeCode.UInt16: return DbType.UInt16;
            case TypeCode.Int32: return DbType.Int32;
            case TypeCode.UInt32: return DbType.UInt32;
            case TypeCode.Int64: return DbType.Int64;
            case TypeCode.UInt64: return DbType.UInt64;
            case TypeCode.Single: return DbType.Single;
            case TypeCode.Double: return DbType.Double;
            case TypeCode.Decimal: return DbType.Decimal;
            case TypeCode.DateTime: return DbType.DateTime;
            case TypeCode.Char:
            case TypeCode.String: return DbType.String;
            default: return DbType.Object;
        }
    }

    /// <summary>The column a member maps to: the operation's override for it, else its own name.</summary>
    internal static string ResolveColumnName(string propertyName, BulkOperation operation)
    {
        string columnName;
        if (operation.ColumnNameOverrides != null && operation.ColumnNameOverrides.TryGetValue(propertyName, out columnName))
        {
            return columnName;
        }
        return propertyName;
    }
}
