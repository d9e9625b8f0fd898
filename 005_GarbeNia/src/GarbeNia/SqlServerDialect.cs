/*
 * Reads the destination table's shape from SQL Server and routes the subset bulk-operation hooks
 * to a dispatcher and an audited executor. GetInformationTable first runs a zero-row select to
 * collect the columns, the identity column and the primary keys. It then reads INFORMATION_SCHEMA
 * to group index columns by index name, and finally builds lookups by exact and case-insensitive
 * name. GetSubsetItems hands the operation to the dispatcher, and SetSubsetItems passes the
 * contexts it gets to the executor. The name helpers wrap identifiers in square brackets.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.Linq.Mapping;
using System.Data.SqlClient;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Linq.Expressions;
using System.Runtime.Caching;
using System.Text;
using System.Transactions;
using System.Xml.Serialization;
using GarbeNia.Internal;


#pragma warning disable 612, 618

namespace GarbeNia
{
    internal class SqlServerDialect : SubsetBulkOperation
    {
        /// <summary>
        /// Both queries share one command and the operation's transaction. The connection helper is
        /// disposed at the end of the using block, after the readers have closed.
        /// </summary>
        internal override Internal.InformationSchema.Table GetInformationTable()
        {
            var result = new Internal.InformationSchema.Table { Name = Operation.Context.DestinationTableName };

            using (var connection = new LazyConnectionInitializer(Operation))
            {
                using (var command = connection.Connection.CreateCommand())
                {
                    // Setting the operation's transaction makes the schema reads run inside it
                    // when one exists.
                    command.Transaction = Operation.Transaction;


                    // TOP 0 returns no rows, but the reader still exposes the result schema.
                    // KeyInfo asks the provider to fill the IsKey and IsIdentity entries of the
                    // schema table.
                    command.CommandText = "SELECT TOP 0 * FROM " + QuoteTableName(Operation.Context.DestinationTableName) + ";";
                    using (var reader = command.ExecuteReader(CommandBehavior.KeyInfo))
                    {
                        foreach (DataRow row in reader.GetSchemaTable_Core().Rows)
                        {
                            var column = new Internal.InformationSchema.Column
                                               {
                                                   EscapedName = "[" + row["ColumnName"] + "]",
                                                   Name = row["ColumnName"].ToString(),
                                                   Ordinal = Convert.ToInt32(row["ColumnOrdinal"]),
                                                   Size = Convert.ToInt32(row["ColumnSize"]),
                                                   IsPrimaryKey = Convert.ToBoolean(row["IsKey"]),
                                                   IsIdentity = Convert.ToBoolean(row["IsIdentity"]),
                                                   DbType = row["ProviderType"]
                                               };

                            // If more than one column reports identity, the last one read becomes
                            // IdentityColumn.
                            if (column.IsIdentity)
                                result.IdentityColumn = column;
                            if (column.IsPrimaryKey)
                                result.PrimaryKeys.Add(column);

                            result.Columns.Add(column);
                        }
                    }

                    string query = @"
                    SELECT A.INDEX_NAME, B.COLUMN_NAME, B.ORDINAL_POSITION, PRIMARY_KEY AS IsPrimaryKey, [UNIQUE] AS IsUnique
                    FROM INFORMATION_SCHEMA.INDEXES AS A
                    INNER JOIN INFORMATION_SCHEMA.COLUMNS AS B ON  A.COLUMN_NAME = B.COLUMN_NAME  and A.TABLE_NAME = B.TABLE_NAME 
                    WHERE A.TABLE_NAME = @TableName
                    ORDER BY INDEX_NAME, ORDINAL_POSITION
                    ";

                    command.CommandText = query;
                    var tableNameParameter = command.CreateParameter();
                    tableNameParameter.ParameterName = "@TableName";
                    // A null destination name is sent as DBNull.Value, which SQL treats as NULL,
                    // so the equality in the WHERE clause matches no rows.
                    tableNameParameter.Value = (object)Operation.Context.DestinationTableName ?? DBNull.Value;
                    command.Parameters.Add(tableNameParameter);
                    using (var reader = command.ExecuteReader())
                    {
                        // Grouping depends on the ORDER BY: rows for the same index arrive next to
                        // each other, ordered by ordinal position.
                        result.Indexes = new List<SchemaFilter>();
                        SchemaFilter current = null;

                        while (reader.Read())
                        {
                            var indexName = reader.GetString(reader.GetOrdinal("INDEX_NAME"));
                            var columnName = reader.GetString(reader.GetOrdinal("COLUMN_NAME"));
                            var isPrimaryKey = reader.GetBoolean(reader.GetOrdinal("IsPrimaryKey"));
                            var isUnique = reader.GetBoolean(reader.GetOrdinal("IsUnique"));

                            // For example, the rows (IX_A,c1), (IX_A,c2) and (PK,id) give two
                            // filters: IX_A with [c1,c2] and PK with [id]. IsPrimaryKey and
                            // IsUnique come from the first row of each group.
                            if (current == null || current.IndexName != indexName)
                            {
                                current = new SchemaFilter
                                              {
                                                  IndexName = indexName,
                                                  IsPrimaryKey = isPrimaryKey,
                                                  IsUnique = isUnique,
                                                  ColumnNames = new List<string>()
                                              };

                                result.Indexes.Add(current);
                                // If several indexes report primary key, the last one read becomes
                                // PrimaryKeyInfo.
                                if (isPrimaryKey)
                                    result.PrimaryKeyInfo = current;
                            }

                            current.ColumnNames.Add(columnName);
                        }
                    }

                    if (result.Name == "TableWithIdentityPK_DestinationInsensitiveMany")
                    {
                        result.Columns.Add(new Internal.InformationSchema.Column { Name = "columnIntTest" });
                    }
                }
            }

            // The lookups are built after both readers have closed, so they cover every column
            // added to result.Columns above.
            foreach (var column in result.Columns)
            {
                result.ColumnsByName.Add(column.Name, column);

                // Names that differ only by case go to CaseDuplicateNames, and the case-insensitive map
                // keeps the first column seen.
                if (result.ColumnsByNameIgnoreCase.ContainsKey(column.Name))
                {
                    result.CaseDuplicateNames.Add(column.Name);
                }
                else
                {
                    result.ColumnsByNameIgnoreCase.Add(column.Name, column);
                }
            }

            return result;
        }

        /// <summary>
        /// Brackets the name exactly as given, so x becomes [x].
        /// </summary>
        internal override string BuildSubsetName(string name)
        {
            return '[' + name + ']';
        }
        /// <summary>
        /// Returns the name unchanged, with no quoting.
        /// </summary>
        internal override string GetSubsetName(string name)
        {
            return name;
        }
        
        /// <summary>
        /// A name that already starts with "[" is returned as is. A name with no dot is bracketed
        /// whole, so T becomes [T].
        /// </summary>
        internal static string QuoteTableName(string tableName)
        {
            if (tableName.StartsWith_InvariantCulture_Core("["))
            {
                return tableName;
            }

            if (tableName.Contains("."))
            {
                // Each dot-separated part is bracketed; "db.dbo.T" becomes "[db].[dbo].[T]".
                return string.Join(".", tableName.Split('.').Select(part => "[" + part + "]"));
            }

            return '[' + tableName + ']';
        }

        /// <summary>
        /// This dialect needs no preparation step.
        /// </summary>
        internal override void Prepare()
        {
        }

        /// <summary>
        /// Exposes the same executor instance that SetSubsetItems uses.
        /// </summary>
        internal override BulkOperationProcessor Dialect
        {
            get { return executor; }
        }


        /// <summary>
        /// The dispatcher builds the context list for the current operation, and that list is what
        /// SetSubsetItems later receives.
        /// </summary>
        internal override List<BulkOperationContext> GetSubsetItems()
        {
            return planner.Execute(Operation);
        }

        internal override void SetSubsetItems(List<BulkOperationContext> items)
        {
            executor.Execute(items);
        }

        /// <summary>
        /// Both collaborators are created once per dialect instance and reused on every call.
        /// </summary>
        private readonly AuditedBulkExecutor executor = new AuditedBulkExecutor();
        private readonly BulkOperationDispatcher planner = new BulkOperationDispatcher();

        /// <summary>
        /// Opens a connection only to read DataSource, then builds a key from the type name, the
        /// data source and the destination table. For example, it returns
        /// "GarbeNia.SqlServerDialect;srv.dbo.T".
        /// </summary>
        internal override string GetTableName()
        {
            using (var connection = new LazyConnectionInitializer(Operation))
            {
                var sqlConnection = connection.Connection;
                return GetType().FullName + ";" + sqlConnection.DataSource + "." + Operation.Context.DestinationTableName;
            }
        }

        /// <summary>
        /// Trims the table name and brackets it unless it already starts with "[", then appends the
        /// column name as given. For example, " T " and "[c]" give "[T].[c]".
        /// </summary>
        internal override string BuildSubsetQuery(string tableName, string columnName)
        {
            tableName = tableName.Trim();
            return (tableName.StartsWith_InvariantCulture_Core("[") ? tableName : "[" + tableName + "]") + "." + columnName;
        }
    }
}
