using System;
using System.Collections.Concurrent;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Reflection;
using GarbeNia;

/// <summary>
/// Reaches the bulk-load APIs of the database clients (SqlBulkCopy, MySqlBulkCopy, Npgsql binary
/// import, the Devart loaders, OracleBulkCopy) by reflection, from the assembly of the connection
/// in use, so no client library is referenced at build time.
/// </summary>
internal static class BulkCopyBinder
{
    private static readonly ConcurrentDictionary<string, MethodInfo> NpgsqlWriteMethods = new ConcurrentDictionary<string, MethodInfo>();

    #region SQL Server

    /// <summary>
    /// A SqlBulkCopy of the client the connection belongs to (System.Data.SqlClient or
    /// Microsoft.Data.SqlClient), built with the given SqlBulkCopyOptions value.
    /// </summary>
    public static object CreateSqlBulkCopy(BulkOperation operation, DbConnection connection, int options, DbTransaction transaction)
    {
        var clientNamespace = connection.GetType().Namespace;
        var assembly = connection.GetType().Assembly;
        var bulkCopyType = assembly.GetType(clientNamespace + ".SqlBulkCopy");
        var optionsType = assembly.GetType(clientNamespace + ".SqlBulkCopyOptions");
        if (bulkCopyType == null || optionsType == null)
            throw new Exception("Oops! No SqlBulkCopy type has been found for the connection type '" + connection.GetType().FullName + "'.");

        return Activator.CreateInstance(bulkCopyType, connection, Enum.ToObject(optionsType, options), transaction);
    }

    #endregion

    #region MySQL

    /// <summary>A MySqlConnector MySqlBulkCopy on the connection, in the transaction when there is one.</summary>
    public static object CreateMySqlBulkCopy(BulkOperation operation, DbConnection connection, DbTransaction transaction)
    {
        var bulkCopyType = connection.GetType().Assembly.GetType("MySqlConnector.MySqlBulkCopy");
        if (bulkCopyType == null)
            throw new Exception("Oops! The MySqlBulkCopy type has not been found. It requires MySqlConnector 1.0 or later.");

        return Activator.CreateInstance(bulkCopyType, connection, transaction);
    }

    /// <summary>Adds a MySqlBulkCopyColumnMapping (source ordinal, destination column, optional expression) to the bulk copy.</summary>
    public static void NewMySqlConnectionAddColumnMapping(BulkOperation operation, DbConnection connection, object bulkCopy, int sourceOrdinal, string destinationColumn, string expression)
    {
        var mappingType = connection.GetType().Assembly.GetType("MySqlConnector.MySqlBulkCopyColumnMapping");
        var mapping = Activator.CreateInstance(mappingType, sourceOrdinal, destinationColumn, expression);
        var columnMappings = bulkCopy.GetType().GetProperty("ColumnMappings").GetValue(bulkCopy, null);
        columnMappings.GetType().GetMethod("Add", new[] { mappingType }).Invoke(columnMappings, new[] { mapping });
    }

    #endregion

    #region Npgsql

    /// <summary>The NpgsqlTypes.NpgsqlDbType enum of the connection's client, or null when the connection is not Npgsql.</summary>
    public static Type ResolveNpgsqlDbType(DbConnection connection)
    {
        return connection == null ? null : connection.GetType().Assembly.GetType("NpgsqlTypes.NpgsqlDbType");
    }

    /// <summary>Starts a binary COPY: NpgsqlConnection.BeginBinaryImport(copyFromCommand).</summary>
    public static IDisposable BeginNpgsqlBinaryImport(DbConnection connection, string copyFromCommand)
    {
        var method = connection.GetType().GetMethod("BeginBinaryImport", new[] { typeof(string) });
        return (IDisposable)method.Invoke(connection, new object[] { copyFromCommand });
    }

    public static void StartNpgsqlRow(IDisposable importer)
    {
        importer.GetType().GetMethod("StartRow", Type.EmptyTypes).Invoke(importer, null);
    }

    public static void WriteNpgsqlNull(IDisposable importer)
    {
        importer.GetType().GetMethod("WriteNull", Type.EmptyTypes).Invoke(importer, null);
    }

    /// <summary>Writes a value typed by its PostgreSQL data type name: Write&lt;T&gt;(T value, string dataTypeName).</summary>
    public static void WriteNpgsqlString(IDisposable importer, object value, string dataTypeName)
    {
        GetNpgsqlWriteMethod(importer, value.GetType(), typeof(string)).Invoke(importer, new[] { value, dataTypeName });
    }

    /// <summary>Writes a value typed by an NpgsqlDbType code: Write&lt;T&gt;(T value, NpgsqlDbType npgsqlDbType).</summary>
    public static void WriteNpgsqlInt(IDisposable importer, object value, int npgsqlDbType)
    {
        var enumType = importer.GetType().Assembly.GetType("NpgsqlTypes.NpgsqlDbType");
        GetNpgsqlWriteMethod(importer, value.GetType(), enumType).Invoke(importer, new[] { value, Enum.ToObject(enumType, npgsqlDbType) });
    }

    private static MethodInfo GetNpgsqlWriteMethod(IDisposable importer, Type valueType, Type typeArgumentKind)
    {
        var importerType = importer.GetType();
        return NpgsqlWriteMethods.GetOrAdd(importerType.AssemblyQualifiedName + ";" + valueType.AssemblyQualifiedName + ";" + typeArgumentKind.FullName, key =>
        {
            var write = importerType.GetMethods(BindingFlags.Public | BindingFlags.Instance)
                .First(x => x.Name == "Write" && x.IsGenericMethodDefinition && x.GetParameters().Length == 2 && x.GetParameters()[1].ParameterType == typeArgumentKind);
            return write.MakeGenericMethod(valueType);
        });
    }

    #endregion

    #region Devart and Oracle loaders

    /// <summary>
    /// Loads the reader into the table with Devart's PgSqlLoader. Into the destination table the
    /// loader columns take the escaped destination names; into a staging table, which the caller
    /// names in lower case, they take the plain lower-case names.
    /// </summary>
    public static void WritePgSqlLoader(DbConnection connection, string tableName, ColumnMapping2[] columns, IDataReader reader, bool isDestinationTable)
    {
        var names = columns.Select(x => isDestinationTable ? x.DestinationEscapedName : x.DestinationName.ToLowerInvariant()).ToArray();
        WriteLoader(connection, "Devart.Data.PostgreSql.PgSqlLoader", tableName, names, reader);
    }

    /// <summary>Loads the reader into the table with the Devart loader of the connection's client (OracleLoader, MySqlLoader…).</summary>
    public static void WriteDevartLoader(DbConnection connection, string tableName, ColumnMapping2[] columns, IDataReader reader)
    {
        var loaderTypeName = connection.GetType().FullName.Replace("Connection", "Loader");
        WriteLoader(connection, loaderTypeName, tableName, columns.Select(x => x.DestinationName).ToArray(), reader);
    }

    private static void WriteLoader(DbConnection connection, string loaderTypeName, string tableName, string[] columnNames, IDataReader reader)
    {
        var loaderType = connection.GetType().Assembly.GetType(loaderTypeName);
        if (loaderType == null)
            throw new Exception("Oops! The loader type '" + loaderTypeName + "' has not been found.");

        using (reader)
        using (var loader = (IDisposable)Activator.CreateInstance(loaderType))
        {
            dynamic dynamicLoader = loader;
            dynamicLoader.Connection = (dynamic)connection;
            dynamicLoader.TableName = tableName;
            foreach (var name in columnNames)
                dynamicLoader.Columns.Add(name);

            dynamicLoader.Open();
            try
            {
                while (reader.Read())
                {
                    for (int i = 0; i < columnNames.Length; i++)
                        dynamicLoader.SetValue(i, reader.GetValue(i));
                    dynamicLoader.NextRow();
                }
            }
            finally
            {
                dynamicLoader.Close();
            }
        }
    }

    /// <summary>
    /// Copies the rows into the table with Oracle.DataAccess' OracleBulkCopy, each column mapped
    /// from its reader ordinal to its destination name.
    /// </summary>
    public static void WriteOracleBulkCopy(DbConnection connection, string tableName, ColumnMapping2[] columns, AccessorIteratorBase rows, BulkOperationContext context)
    {
        var bulkCopyType = connection.GetType().Assembly.GetType(connection.GetType().Namespace + ".OracleBulkCopy");
        if (bulkCopyType == null)
            throw new Exception("Oops! The OracleBulkCopy type has not been found for the connection type '" + connection.GetType().FullName + "'.");

        using (var reader = rows.ToDataReader(columns.Select(x => x.Accessor), context.BulkOperation.CancellationToken))
        using (var bulkCopy = (IDisposable)Activator.CreateInstance(bulkCopyType, connection))
        {
            dynamic dynamicBulkCopy = bulkCopy;
            dynamicBulkCopy.DestinationTableName = tableName;
            dynamicBulkCopy.BulkCopyTimeout = context.BulkOperation.Context.BatchTimeout;
            for (int i = 0; i < columns.Length; i++)
                dynamicBulkCopy.ColumnMappings.Add(i, columns[i].DestinationName);
            dynamicBulkCopy.WriteToServer(reader);
        }
    }

    #endregion
}
