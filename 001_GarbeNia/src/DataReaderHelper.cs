using System;
using System.Data;
using System.Data.Common;
using GarbeNia;

/// <summary>
/// The SQL Server Compact result set (SqlCeResultSet) operations the change-tracking handler
/// uses, called by name on the reader ExecuteResultSet returns.
/// </summary>
internal static class DataReaderHelper
{
    /// <summary>Positions the result set on the index entry equal to the key; options is a DbSeekOptions value.</summary>
    public static bool Seek(DbDataReader reader, int options, object[] keyValues)
    {
        var seekOptionsType = AssemblyLoader.GetSqlServerCeAssembly().GetType("System.Data.SqlServerCe.DbSeekOptions");
        var method = reader.GetType().GetMethod("Seek", new[] { seekOptionsType, typeof(object[]) });
        return (bool)method.Invoke(reader, new object[] { Enum.ToObject(seekOptionsType, options), keyValues });
    }

    public static void Delete(DbDataReader reader)
    {
        reader.GetType().GetMethod("Delete", Type.EmptyTypes).Invoke(reader, null);
    }

    public static IDataRecord CreateRecord(DbDataReader reader)
    {
        return (IDataRecord)reader.GetType().GetMethod("CreateRecord", Type.EmptyTypes).Invoke(reader, null);
    }

    /// <summary>Inserts the record; options is a DbInsertOptions value (2 keeps the reader on the new row).</summary>
    public static void Insert(DbDataReader reader, IDataRecord record, int options)
    {
        var assembly = AssemblyLoader.GetSqlServerCeAssembly();
        var recordType = assembly.GetType("System.Data.SqlServerCe.SqlCeUpdatableRecord");
        var insertOptionsType = assembly.GetType("System.Data.SqlServerCe.DbInsertOptions");
        var method = reader.GetType().GetMethod("Insert", new[] { recordType, insertOptionsType });
        method.Invoke(reader, new object[] { record, Enum.ToObject(insertOptionsType, options) });
    }

    public static void SetValue(DbDataReader reader, int ordinal, object value)
    {
        reader.GetType().GetMethod("SetValue", new[] { typeof(int), typeof(object) }).Invoke(reader, new[] { ordinal, value ?? DBNull.Value });
    }

    public static void Update(DbDataReader reader)
    {
        reader.GetType().GetMethod("Update", Type.EmptyTypes).Invoke(reader, null);
    }
}
