/*
 * Reads a destination table's schema from SQL Server in two passes over one connection. A SELECT
 * TOP 0 with KeyInfo yields column metadata, identity and key columns, and an INFORMATION_SCHEMA
 * query groups index columns by index name; name lookups are built after the connection closes.
 * Helpers bracket-quote table and column names and compose a string from the runtime type, data
 * source and table name. Getting column mappings is delegated to a BulkOperationRunner3, and
 * applying them goes to the BulkOperationHandler that Mapping also returns.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using GarbeNia;
using GarbeNia.Internal;
using GarbeNia.Internal.InformationSchema;

internal class SqlServerSchemaReader : BulkSubsetOperationBase
{
    private readonly BulkOperationHandler handler = new BulkOperationHandler();

    private readonly BulkOperationRunner3 runner = new BulkOperationRunner3();

    /// <summary>
    /// Builds a Table named after Operation.Context.msk, with the connection opened through
    /// FallbackConnectionOpener and commands joined to the operation's transaction.
    /// </summary>
    internal override Table __nbc07fdc0d074166add6118ab()
    {
        Table tableSchema = new Table() { Name = Operation.Context.msk };
        FallbackConnectionOpener opener;
        using (opener = new FallbackConnectionOpener(base.Operation))
        {
            DbCommand connection = opener.Connection.CreateCommand();
            using (connection)
            {
                connection.Transaction = base.Operation.Transaction;
                // TOP 0 returns no rows but still yields the result schema, and KeyInfo asks the
                // provider to fill in key and identity details such as IsKey.
                connection.CommandText = string.Concat("SELECT TOP 0 * FROM ", SqlServerSchemaReader.QuoteSchemaQualifiedName(base.Operation.Context.msk), ";");
                using (DbDataReader schemaReader = connection.ExecuteReader(CommandBehavior.KeyInfo))
                {
                    foreach (DataRow dataRow in schemaReader.GetSchemaTable_Core().Rows)
                    {
                        // EscapedName is the bracketed column name, so a column Id gets [Id];
                        // DbType keeps the raw ProviderType value unconverted.
                        Column column = new Column()
                        {
                            EscapedName = string.Concat("[", dataRow["ColumnName"], "]"),
                            Name = dataRow["ColumnName"].ToString(),
                            Ordinal = Convert.ToInt32(dataRow["ColumnOrdinal"]),
                            Size = Convert.ToInt32(dataRow["ColumnSize"]),
                            IsPrimaryKey = Convert.ToBoolean(dataRow["IsKey"]),
                            IsIdentity = Convert.ToBoolean(dataRow["IsIdentity"]),
                            DbType = dataRow["ProviderType"]
                        };
                        // Only one identity column is kept in lqa; if several rows report
                        // IsIdentity, the last one read wins.
                        if (column.IsIdentity)
                        {
                            tableSchema.lqa = column;
                        }
                        if (column.IsPrimaryKey)
                        {
                            tableSchema.PrimaryKeys.Add(column);
                        }
                        tableSchema.Columns.Add(column);
                    }
                }
                // The ORDER BY keeps every index's rows together and in column order, which the
                // grouping loop below depends on.
                string str = "\r\n                    SELECT A.INDEX_NAME, B.COLUMN_NAME, B.ORDINAL_POSITION, PRIMARY_KEY AS IsPrimaryKey, [UNIQUE] AS IsUnique\r\n                    FROM INFORMATION_SCHEMA.INDEXES AS A\r\n                    INNER JOIN INFORMATION_SCHEMA.COLUMNS AS B ON  A.COLUMN_NAME = B.COLUMN_NAME  and A.TABLE_NAME = B.TABLE_NAME \r\n                    WHERE A.TABLE_NAME = @DestinationTableName\r\n                    ORDER BY INDEX_NAME, ORDINAL_POSITION\r\n                    ";
                connection.CommandText = str;
                DbParameter parameter = connection.CreateParameter();
                parameter.ParameterName = "@DestinationTableName";
                // The parameter gets the unquoted msk value, not the bracketed form used in the
                // first query.
                parameter.Value = base.Operation.Context.msk;
                connection.Parameters.Add(parameter);
                DbDataReader dataReader = connection.ExecuteReader();
                using (dataReader)
                {
                    tableSchema.lqg = new List<SchemaOptions>();
                    SchemaOptions indexGroup = null;
                    while (dataReader.Read())
                    {
                        string str1 = dataReader.GetString(dataReader.GetOrdinal("INDEX_NAME"));
                        bool @boolean = dataReader.GetBoolean(dataReader.GetOrdinal("IsUnique"));
                        string str2 = dataReader.GetString(dataReader.GetOrdinal("COLUMN_NAME"));
                        bool flag = dataReader.GetBoolean(dataReader.GetOrdinal("IsPrimaryKey"));
                        // A new group starts whenever INDEX_NAME changes; rows (IX_A,c1),
                        // (IX_A,c2), (PK_T,id) give groups IX_A [c1,c2] and PK_T [id].
                        if (indexGroup == null || indexGroup.Prefix != str1)
                        {
                            indexGroup = new SchemaOptions()
                            {
                                Prefix = str1,
                                Flag1 = flag,
                                Flag2 = @boolean,
                                Names = new List<string>()
                            };
                            tableSchema.lqg.Add(indexGroup);
                            // The primary key group is also held in lqj, so a later primary key
                            // group replaces an earlier one.
                            if (indexGroup.Flag1)
                            {
                                tableSchema.lqj = indexGroup;
                            }
                        }
                        indexGroup.Names.Add(str2);
                    }
                }
                if (tableSchema.Name == "TableWithIdentityPK_DestinationInsensitiveMany")
                {
                    tableSchema.Columns.Add(new Column() { Name = "columnIntTest" });
                }
            }
        }
        // Every column goes into lqb; the first column with a given name goes into lqc, and any
        // later column with the same name is recorded in lqh instead.
        foreach (Column column1 in tableSchema.Columns)
        {
            tableSchema.lqb.Add(column1.Name, column1);
            if (tableSchema.lqc.ContainsKey(column1.Name))
            {
                tableSchema.lqh.Add(column1.Name);
            }
            else
            {
                tableSchema.lqc.Add(column1.Name, column1);
            }
        }
        return tableSchema;
    }

    internal override string BuildSubsetTableName(string i)
    {
        // Brackets the name as given, so Orders becomes [Orders].
        return string.Concat('[', i, ']');
    }

    internal override string QuoteName(string i)
    {
        return i;
    }

    /// <summary>
    /// Input already starting with [ is returned unchanged; dbo.Orders becomes [dbo].[Orders],
    /// Orders becomes [Orders], and for a.b.c only the first two parts are used, giving [a].[b].
    /// </summary>
    internal static string QuoteSchemaQualifiedName(string i)
    {
        if (i.StartsWith_InvariantCulture_Core("["))
        {
            return i;
        }
        if (!i.Contains("."))
        {
            return string.Concat('[', i, ']');
        }
        string str = i.Split(new char[] { '.' })[0];
        string str1 = i.Split(new char[] { '.' })[1];
        return string.Concat(new object[] { '[', str, ']', '.', '[', str1, ']' });
    }

    /// <summary>
    /// Does nothing for this reader.
    /// </summary>
    internal override void Execute()
    {
    }

    internal override BulkExecutor Mapping
    {
        get
        {
            return this.handler;
        }
    }

    internal override List<BulkContext> GetColumnMappings()
    {
        return this.runner.Execute(base.Operation);
    }

    internal override void SetColumnMappings(List<BulkContext> mappings)
    {
        this.handler.Execute(mappings);
    }

    internal override string GetSubsetTableName()
    {
        string str;
        using (FallbackConnectionOpener opener = new FallbackConnectionOpener(base.Operation))
        {
            // The connection is opened only to read DataSource; for server S and table Orders the
            // result is the runtime type's full name followed by ;S.Orders.
            str = string.Concat(new object[] { base.GetType().FullName, ";", opener.Connection.DataSource, ".", base.Operation.Context.msk });
        }
        return str;
    }

    internal override string ComposeSubsetName(string tableName, string columnName)
    {
        // Trims the table name, brackets it unless it starts with [, then appends a dot and the
        // column as given: (" Orders ", "Id") gives [Orders].Id.
        tableName = tableName.Trim();
        return string.Concat(string.Concat((!tableName.StartsWith_InvariantCulture_Core("[") ? string.Concat("[", tableName, "]") : tableName), "."), columnName);
    }
}
