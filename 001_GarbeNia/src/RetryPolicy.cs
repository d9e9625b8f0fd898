using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Threading;
using GarbeNia;
using GarbeNia.Internal.InformationSchema;

/// <summary>
/// The SQL Server dialect: its schema reader (cached by server, database and table), its quoting,
/// the executor that runs the batches (Executor) and the planner that makes them (Planner). It also holds
/// the retry of transient errors shared by the SQL Server executors.
/// </summary>
internal class RetryPolicy : BulkOperationBase
{
    internal SqlBulkOperationExecutor Executor = new SqlBulkOperationExecutor();

    internal TempTableSelector Planner = new TempTableSelector();

    internal override BulkExecutor4 BatchExecutor => Executor;

    internal override List<BulkBatch> PlanBatches()
    {
        return Planner.Execute(Operation);
    }

    internal override void RunBatches(List<BulkBatch> columns)
    {
        Executor.Execute(columns);
    }

    internal override string GetSchemaCacheKey()
    {
        return BuildCacheKey(Operation.Context.TableName);
    }

    internal override Table GetTable()
    {
        return LoadTable(false, Operation.Context.TableName);
    }

    internal override void Refresh()
    {
    }

    internal override string QuoteIdentifier(string name)
    {
        return "[" + name + "]";
    }

    /// <summary>Each dotted part not already bracketed is bracketed: dbo.Orders gives [dbo].[Orders].</summary>
    internal override string EscapeValue(string name)
    {
        return string.Join(".", name.Split('.').Select(x => x.StartsWith("[") ? x : "[" + x + "]"));
    }

    internal override string BuildSubsetName(string schema, string table)
    {
        schema = schema.Trim();
        return (schema.StartsWith("[") ? schema : "[" + schema + "]") + "." + table;
    }

    /// <summary>The cache key of a table: this dialect, the server, the database and the quoted name.</summary>
    internal string BuildCacheKey(string tableName)
    {
        using (var holder = new ConnectionInitializer11(Operation))
        {
            return GetType().FullName + ";" + holder.Connection.DataSource + "." + holder.Connection.Database + "." + EscapeValue(tableName);
        }
    }

    /// <summary>
    /// Reads the tables from the database and caches them; with excludeCached, tables already in
    /// the cache are skipped and null is returned when none is left to read.
    /// </summary>
    internal Table LoadTable(bool excludeCached, params string[] tableNames)
    {
        if (excludeCached)
        {
            tableNames = tableNames.Where(x => !InformationSchemaManager.TableCache.ContainsKey(BuildCacheKey(x))).ToArray();
        }

        if (tableNames.Length == 0)
        {
            return null;
        }

        Table first = null;

        using (var holder = new ConnectionInitializer11(Operation))
        {
            foreach (var tableName in tableNames)
            {
                var table = ReadTable(holder.Connection, tableName);
                first ??= table;

                if (!Operation.DisableInformationSchemaCache)
                {
                    InformationSchemaManager.TableCache.AddOrUpdate(BuildCacheKey(tableName), table, (key, oldValue) => table);
                }
            }
        }

        return first;
    }

    private const string ColumnsSql = @"SELECT c.name AS ColumnName, t.name AS TypeName, c.max_length AS MaxLength, c.precision AS Precision, c.scale AS Scale,
       c.is_nullable AS IsNullable, c.is_identity AS IsIdentity, c.is_computed AS IsComputed, c.column_id AS Ordinal,
       CASE WHEN EXISTS (SELECT 1 FROM sys.index_columns ic INNER JOIN sys.indexes i ON i.object_id = ic.object_id AND i.index_id = ic.index_id
                         WHERE i.is_primary_key = 1 AND ic.object_id = c.object_id AND ic.column_id = c.column_id) THEN 1 ELSE 0 END AS IsPrimaryKey,
       OBJECT_DEFINITION(c.default_object_id) AS DefaultValue, c.collation_name AS Collation,
       (SELECT COUNT(*) FROM sys.triggers tr WHERE tr.parent_id = c.object_id) AS TriggerCount,
       CAST(OBJECTPROPERTY(c.object_id, 'TableTemporalType') AS INT) AS TemporalType,
       CAST(SERVERPROPERTY('EngineEdition') AS INT) AS EngineEdition
FROM sys.columns c
INNER JOIN sys.types t ON t.user_type_id = c.user_type_id
WHERE c.object_id = OBJECT_ID(@tableName)
ORDER BY c.column_id";

    private Table ReadTable(DbConnection connection, string tableName)
    {
        var table = new Table { Name = EscapeValue(tableName) };

        using (var command = connection.CreateCommand())
        {
            command.Transaction = Operation.Transaction;
            command.CommandText = ColumnsSql;
            var parameter = command.CreateParameter();
            parameter.ParameterName = "@tableName";
            parameter.Value = table.Name;
            command.Parameters.Add(parameter);

            using (var reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    var typeName = reader.GetString(reader.GetOrdinal("TypeName"));
                    var maxLength = Convert.ToInt32(reader["MaxLength"]);
                    var isUnicode = typeName.StartsWith("n", StringComparison.OrdinalIgnoreCase) && typeName != "numeric";
                    var column = new Column
                    {
                        Name = reader.GetString(reader.GetOrdinal("ColumnName")),
                        Ordinal = Convert.ToInt32(reader["Ordinal"]) - 1,
                        Size = maxLength == -1 ? -1 : isUnicode ? maxLength / 2 : maxLength,
                        Precision = Convert.ToInt32(reader["Precision"]),
                        Scale = Convert.ToInt32(reader["Scale"]),
                        IsNullable = Convert.ToBoolean(reader["IsNullable"]),
                        IsIdentity = Convert.ToBoolean(reader["IsIdentity"]),
                        IsPrimaryKey = Convert.ToInt32(reader["IsPrimaryKey"]) == 1,
                        DataTypeName = typeName,
                        DefaultValueSql = reader["DefaultValue"] as string,
                        Collation = reader["Collation"] as string
                    };

                    column.EscapedName = "[" + column.Name + "]";
                    column.SqlType = BuildSqlType(typeName, column.Size, column.Precision, column.Scale);
                    column.TypeDeclaration = column.SqlType + (column.IsNullable ? " NULL" : " NOT NULL");
                    column.IsUpdatable = !column.IsIdentity && !Convert.ToBoolean(reader["IsComputed"]) && typeName != "timestamp";
                    column.IsInsertable = column.IsUpdatable;

                    if (typeName == "geography" || typeName == "geometry" || typeName == "hierarchyid")
                    {
                        column.UdtTypeName = typeName;
                        column.DbType = SqlDbType.Udt;
                    }
                    else
                    {
                        column.DbType = ToSqlDbType(typeName);
                    }

                    table.Columns.Add(column);

                    if (column.IsIdentity)
                        table.IdentityColumn = column;

                    if (column.IsPrimaryKey)
                        table.PrimaryKeys.Add(column);

                    if (Convert.ToBoolean(reader["IsComputed"]))
                        table.HasComputedColumns = true;

                    table.HasTriggers = Convert.ToInt32(reader["TriggerCount"]) > 0;
                    table.IsSystemVersioned = reader["TemporalType"] != DBNull.Value && Convert.ToInt32(reader["TemporalType"]) == 2;
                    table.IsSqlAzure = Convert.ToInt32(reader["EngineEdition"]) == 5;
                    table.IsSqlAzureDw = Convert.ToInt32(reader["EngineEdition"]) == 6;
                }
            }
        }

        if (table.Columns.Count == 0)
        {
            throw new Exception("Oops! The destination table '" + tableName + "' has not been found.");
        }

        return table;
    }

    private static string BuildSqlType(string typeName, int size, int precision, int scale)
    {
        switch (typeName)
        {
            case "varchar":
            case "nvarchar":
            case "varbinary":
            case "char":
            case "nchar":
            case "binary":
                return typeName + "(" + (size == -1 ? "MAX" : size.ToString()) + ")";
            case "decimal":
            case "numeric":
                return typeName + "(" + precision + ", " + scale + ")";
            case "datetime2":
            case "datetimeoffset":
            case "time":
                return typeName + "(" + scale + ")";
            default:
                return typeName;
        }
    }

    private static SqlDbType ToSqlDbType(string typeName)
    {
        switch (typeName)
        {
            case "numeric": return SqlDbType.Decimal;
            case "rowversion": return SqlDbType.Timestamp;
            case "sql_variant": return SqlDbType.Variant;
            default:
                return Enum.TryParse<SqlDbType>(typeName, true, out var sqlDbType) ? sqlDbType : SqlDbType.Variant;
        }
    }

    /// <summary>
    /// Retries a transient error until the operation's RetryCount is used up, waiting
    /// RetryInterval before each new try; the last error is rethrown.
    /// </summary>
    internal static T Retry<T>(BulkOperation operation, int tryNumber, DbException exception, Func<int, T> retry)
    {
        if (tryNumber >= operation.RetryCount)
        {
            throw exception;
        }

        if (operation.IsLoggingRequired())
        {
            operation.LogRetry(exception, operation.RetryInterval);
        }

        Thread.Sleep(operation.RetryInterval);
        return retry(tryNumber + 1);
    }

    /// <summary>Values go through a converting reader when a column is a spatial or hierarchy type or a converter is registered.</summary>
    internal static bool RequiresConversion(BulkOperation operation, IEnumerable<ColumnMapping2> columns)
    {
        return BulkOperationManager.ValueConverts != null || columns.Any(x => x.Column != null && !string.IsNullOrEmpty(x.Column.UdtTypeName));
    }

    /// <summary>Identity and computed columns are never written by an update.</summary>
    internal static void ReinforceReadOnlyProperty(BulkOperation operation, List<ColumnMapping2> columns)
    {
        foreach (var column in columns.Where(x => x.IsReadOnly))
        {
            column.IgnoreOnUpdate = true;
            column.IgnoreOnMergeUpdate = true;
            column.IgnoreOnSynchronizeUpdate = true;
        }
    }
}
