/*
 * Resolves the destination table name for an entity type. A table configured through
 * DapperPlusManager for the type and tableName is normalized for PostgreSQL or SQL Server, and
 * returned unchanged for other providers. With no configured table, an empty BulkOperation over
 * the type is bound to the connection and transaction and asked to resolve its destination table.
 * ConnectionScope opens the connection for that lookup when it was closed and closes it afterward.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using GarbeNia;

namespace SelnoRen.Plus
{
    internal class DestinationTableName
    {
        internal static string GetTableName(Type type, IDbConnection connection, string tableName, IDbTransaction transaction, ProviderType provider)
        {
            var customTable = DapperPlusManager.Entity(type, tableName).GetTable();

            if (string.IsNullOrEmpty(customTable))
            {
                using (var connection2 = new ConnectionScope(connection))
                {
                    var bulkOperation = new BulkOperation();

                    // The element type is known only at run time, so List<type> is built through
                    // reflection. The empty list gives the operation its entity type without any
                    // rows.
                    var listType = typeof(List<>).MakeGenericType(type);

                    bulkOperation.DataSource = Activator.CreateInstance(listType);
                    return GetTable(connection2, transaction, bulkOperation);
                }
            }

            // Normalization applies only to a configured name. The name resolved by the
            // BulkOperation is returned directly from inside the using block.
            if (provider == ProviderType.PostgreSql)
            {
                customTable = new PostgreSqlSchemaReader().NormalizeName(customTable);
            }
            else if (provider == ProviderType.SqlServer)
            {
                customTable = new SchemaLoader().NormalizeName(customTable);
            }

            return customTable;
        }

        /// <summary>
        /// Same steps as GetTableName, with the type given as a generic argument instead of a Type.
        /// </summary>
        internal static string GetTableNameFor<T>(IDbConnection connection, string tableName, IDbTransaction transaction, ProviderType provider) where T : class
        {
            var customTable = DapperPlusManager.Entity<T>(tableName).GetTable();

            if (string.IsNullOrEmpty(customTable))
            {
                using (var connection2 = new ConnectionScope(connection))
                {
                    var bulkOperation = new BulkOperation<T>();

                    bulkOperation.DataSource = new List<T>();
                    return GetTable(connection2, transaction, bulkOperation);
                }
            }

            if (provider == ProviderType.PostgreSql)
            {
                customTable = new PostgreSqlSchemaReader().NormalizeName(customTable);
            }
            else if (provider == ProviderType.SqlServer)
            {
                customTable = new SchemaLoader().NormalizeName(customTable);
            }

            return customTable;
        }

        internal static string GetTable(ConnectionScope connection, IDbTransaction transaction, BulkOperation bulkOperation)
        {
            bulkOperation.escapeTableName = true;

            // The operation needs a DbConnection, so any other IDbConnection is rejected.
            var dbConnection = connection.Connection as DbConnection;

            if (dbConnection != null)
            {
                bulkOperation.Connection = dbConnection;
            }
            else
            {
                throw new Exception("Oops! The current InnerConnection is not a DbConnection.");
            }

            // A null transaction is allowed and leaves the operation without one. A non-null
            // transaction that is not a DbTransaction throws.
            var dbTransaction = transaction as DbTransaction;

            if (dbTransaction != null)
            {
                bulkOperation.Transaction = dbTransaction;
            }
            else if (transaction != null)
            {
                throw new Exception("Oops! The current transaction is not a DbTransaction.");
            }

            return bulkOperation.ResolveDestinationTable().Name;
        }
    }
}
