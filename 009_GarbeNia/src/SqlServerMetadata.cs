/*
 * Supplies SQL Server table metadata and bracket-quoting helpers to the bulk subset operation it
 * derives from. GetTable uses a connection from ServerConnectionSetup to read column definitions
 * from an empty result set, then reads index membership from INFORMATION_SCHEMA and groups it per
 * index, filling one Table object. GetColumns hands the current operation to a
 * BasicOperationRunner, and SetColumns passes batches to a BulkOperationExecutor2; both objects
 * are created once per instance and reused across calls.
 */
using System;
using System.Collections.Generic;
using System.Data;
using GarbeNia;
using GarbeNia.Internal;
using GarbeNia.Internal.InformationSchema;
using System.Linq;
using System.Data.Common;
using System.Data.Entity;
using Z.EntityFramework.Extensions;

// ReSharper disable once CheckNamespace
internal class SqlServerMetadata : BulkSubsetOperationBase
{
    /// <summary>
    /// Context also returns this instance, so SetColumns and any caller of Context work with the
    /// same executor.
    /// </summary>
    private readonly BulkOperationExecutor2 _writer = new BulkOperationExecutor2();
    private readonly BasicOperationRunner _reader = new BasicOperationRunner();


    internal override Table GetTable()
    {
        var table = new Table { Name = Operation.Context.MappedName };
        using (var sqlConnectionContext = new ServerConnectionSetup(Operation))
        {
            using (var command = sqlConnectionContext.Connection.CreateCommand())
            {
                // columns definition
                command.Transaction = Operation.Transaction;
                // TOP 0 returns no rows, only the result shape, so the schema table describes
                // every column without reading any data.
                command.CommandText = "SELECT TOP 0 * FROM " + SqlServerMetadata.QuoteQualifiedName(Operation.Context.MappedName) + ";";
                // KeyInfo asks the provider to add key information to the schema table, and the
                // IsKey column read below depends on it.
                using (var dr = command.ExecuteReader(CommandBehavior.KeyInfo))
                {
                    foreach (DataRow dataRow in dr.GetSchemaTable_Core().Rows)
                    {
                        var column = new Column
                        {
                            // ReSharper disable once UseStringInterpolation
                            EscapedName = "[" + dataRow["ColumnName"] + "]",
                            Name = dataRow["ColumnName"].ToString(),
                            Ordinal = Convert.ToInt32(dataRow["ColumnOrdinal"]),
                            Size = Convert.ToInt32(dataRow["ColumnSize"]),
                            IsPrimaryKey = Convert.ToBoolean(dataRow["IsKey"]),
                            IsIdentity = Convert.ToBoolean(dataRow["IsIdentity"]),
                            DbType = dataRow["ProviderType"]
                        };

                        // If more than one column reports identity, the last one read is kept.
                        if (column.IsIdentity)
                        {
                            table.IdentityColumn = column;
                        }

                        if (column.IsPrimaryKey)
                        {
                            table.PrimaryKeys.Add(column);
                        }

                        table.Columns.Add(column);
                    }
                }

                // primary key name
                var sqlPrimaryKey = @"
                    SELECT A.INDEX_NAME, B.COLUMN_NAME, B.ORDINAL_POSITION, PRIMARY_KEY AS IsPrimaryKey, [UNIQUE] AS IsUnique
                    FROM INFORMATION_SCHEMA.INDEXES AS A
                    INNER JOIN INFORMATION_SCHEMA.COLUMNS AS B ON  A.COLUMN_NAME = B.COLUMN_NAME  and A.TABLE_NAME = B.TABLE_NAME 
                    WHERE A.TABLE_NAME = '@(Model.DestinationTableName)'
                    ORDER BY INDEX_NAME, ORDINAL_POSITION
                    ";

                // Replaces the quoted placeholder with a real parameter, so the table name is sent
                // as a value and not pasted into the SQL text.
                sqlPrimaryKey = sqlPrimaryKey.Replace("'@(Model.DestinationTableName)'", "@DestinationTableName");

                command.CommandText = sqlPrimaryKey;
                var tableNameParameter = command.CreateParameter();
                tableNameParameter.ParameterName = "@DestinationTableName";
                // A null mapped name is sent as DBNull, because ADO.NET treats a null parameter
                // value as not supplied, not as SQL NULL.
                tableNameParameter.Value = (object)Operation.Context.MappedName ?? DBNull.Value;
                command.Parameters.Add(tableNameParameter);
                using (var dr2 = command.ExecuteReader())
                {
                    // indexes
                    table.Indexes = new List<NumericConstants>();
                    NumericConstants index = null;

                    while (dr2.Read())
                    {
                        var indexName = dr2.GetString(dr2.GetOrdinal("INDEX_NAME"));
                        string columnName = dr2.GetString(dr2.GetOrdinal("COLUMN_NAME"));
                        bool isPrimaryKey = dr2.GetBoolean(dr2.GetOrdinal("IsPrimaryKey"));
                        bool isUnique = dr2.GetBoolean(dr2.GetOrdinal("IsUnique"));

                        // Rows arrive sorted by index name, then by ordinal position, so each
                        // change of name starts a new index. For example, rows PK_A/Id, PK_A/Code
                        // and IX_B/Name give two indexes, one with two columns and one with a
                        // single column.
                        if (index == null || index.Prefix != indexName)
                        {
                            index = new NumericConstants {Prefix = indexName, IsCached = isPrimaryKey, IsStrict = isUnique, Tokens = new List<string>()};
                            table.Indexes.Add(index);

                            // This loop sets table.PrimaryKey only from an index flagged as
                            // primary key; if no index is flagged, this loop leaves it unset.
                            if (index.IsCached)
                                table.PrimaryKey = index;
                        }

                        index.Tokens.Add(columnName);
                    }
                }
            }

            foreach (var column in table.Columns)
            {
                // As SQL Compact is not case sensitive, we want to keep only one column, the first one
                table.ColumnsDictionary.Add(column.Name, column);
                if (table.ColumnsDictionaryInsensitive.ContainsKey(column.Name))
                    table.DuplicateColumnNames.Add(column.Name);
                else
                    table.ColumnsDictionaryInsensitive.Add(column.Name, column);
            }
        }

        return table;
    }

    internal override string QuoteName(string i)
    {
        return '[' + i + ']';
    }

    internal override string ToSubsetTableName(string i)
    {
        return i;
    }

    /// <summary>
    /// Names that already start with a bracket are returned unchanged; otherwise the schema and
    /// table are bracketed. For example, 'dbo.Orders' gives '[dbo].[Orders]' and 'Orders' gives
    /// '[Orders]'. Only the first two dot-separated parts are used.
    /// </summary>
    internal static string QuoteQualifiedName(string i)
    {
        if (i.StartsWith_InvariantCulture_Core("["))
            return i;

        // take care of schema
        if (i.Contains("."))
        {
            string schema = i.Split('.')[0];
            string tableName = i.Split('.')[1];

            return '[' + schema + ']' + '.' + '[' + tableName + ']';
        }

        return '[' + i + ']';
    }

    internal override void Initialize()
    {
    }


    internal override BulkOperationExecutor Context
    {
        get
        {
            return _writer;
        }
    }

    internal override List<BulkBatch> GetColumns()
    {
        // Returns whatever batches the reader runner builds for the current Operation.
        return _reader.Execute(Operation);
    }

    internal override void SetColumns(List<BulkBatch> i)
    {
        _writer.Execute(i);
    }

    internal override string GetSchemaName()
    {
        using (var sqlConnectionContext = new ServerConnectionSetup(Operation))
        {
            var connectionInternal = sqlConnectionContext.Connection;
            // The connection is used only for its DataSource. For this class the key looks like
            // 'SqlServerMetadata;server.dbo.Orders'.
            var connectionKey = this.GetType().FullName + ";" + connectionInternal.DataSource + "." + Operation.Context.MappedName;
            return connectionKey;
        }
    }

    /// <summary>
    /// Trims the schema and brackets it unless it already starts with '[', then appends the name
    /// unchanged: ' dbo ' with 'Orders' gives '[dbo].Orders'.
    /// </summary>
    internal override string BuildQualifiedName(string i, string s)
    {
        i = i.Trim();
        var escapedSchema = i.StartsWith_InvariantCulture_Core("[") ? i : "[" + i + "]";
        var escapedName = escapedSchema + "." + s;
        return escapedName;
    }
}
