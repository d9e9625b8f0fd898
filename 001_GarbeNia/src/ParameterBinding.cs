using System;
using System.Data;
using System.Data.Common;
using System.Reflection;

/// <summary>
/// Sets the provider's own type on a parameter (SqlDbType, NpgsqlDbType, MySqlDbType, OracleDbType
/// and the others), read by name so no driver is referenced. The type comes as the numeric code
/// the schema reader stored, or as the enum itself.
/// </summary>
internal static class ParameterBinding
{
    private static readonly string[] ProviderTypeProperties = { "NpgsqlDbType", "MySqlDbType", "OracleDbType", "SqlDbType", "SqliteType", "PgSqlType", "FbDbType", "SQLiteType" };

    public static void SetDbType(DbParameter parameter, object dbType)
    {
        if (dbType == null)
        {
            return;
        }

        if (dbType is DbType genericType)
        {
            parameter.DbType = genericType;
            return;
        }

        foreach (var name in ProviderTypeProperties)
        {
            var property = parameter.GetType().GetProperty(name, BindingFlags.Instance | BindingFlags.Public);
            if (property != null && property.CanWrite && property.PropertyType.IsEnum)
            {
                property.SetValue(parameter, dbType.GetType() == property.PropertyType ? dbType : Enum.ToObject(property.PropertyType, Convert.ToInt32(dbType)));
                return;
            }
        }
    }

    /// <summary>
    /// A new parameter of the command's provider with the same name, value, type, direction, size,
    /// precision and scale; a provider-specific type (SqlDbType, NpgsqlDbType...) is copied too.
    /// </summary>
    public static DbParameter Clone(DbParameter parameter, DbCommand command)
    {
        if (parameter is ICloneable cloneable)
        {
            return (DbParameter)cloneable.Clone();
        }

        var clone = command.CreateParameter();
        clone.ParameterName = parameter.ParameterName;
        clone.DbType = parameter.DbType;
        clone.Direction = parameter.Direction;
        clone.IsNullable = parameter.IsNullable;
        clone.Size = parameter.Size;
        clone.Precision = parameter.Precision;
        clone.Scale = parameter.Scale;
        clone.SourceColumn = parameter.SourceColumn;
        clone.Value = parameter.Value;
        return clone;
    }

    /// <summary>The type by name: UdtTypeName for SQL Server, DataTypeName for PostgreSQL.</summary>
    public static void SetTypeName(DbParameter parameter, string typeName)
    {
        var property = parameter.GetType().GetProperty("UdtTypeName") ?? parameter.GetType().GetProperty("DataTypeName");
        property?.SetValue(parameter, typeName);
    }

    /// <summary>A user-defined type of SQL Server (geography, geometry, hierarchyid).</summary>
    public static void SetUdtType(DbParameter parameter, string udtTypeName)
    {
        SetDbType(parameter, SqlDbType.Udt);
        SetTypeName(parameter, udtTypeName);
    }

    public static void SetPrecisionScale(DbParameter parameter, byte precision, byte scale)
    {
        parameter.Precision = precision;
        parameter.Scale = scale;
    }
}
