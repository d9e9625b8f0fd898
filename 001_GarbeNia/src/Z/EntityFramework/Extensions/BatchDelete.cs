using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Storage;

namespace Z.EntityFramework.Extensions
{
    /// <summary>
    /// Deletes the rows a query selects with one DELETE statement on the database, without loading
    /// them; EF Core translates the query (ExecuteDelete). On MySQL and MariaDB, whose servers do
    /// not all accept the aliased DELETE EF Core writes, the statement deletes by key from the
    /// query's own SQL instead: DELETE FROM t WHERE (keys) IN (SELECT keys FROM (query) AS s).
    /// </summary>
    public class BatchDelete
    {
        public int Execute<T>(IQueryable<T> query) where T : class
        {
            var context = QueryExtensions.GetDbContext(query);
            if (!BulkOperationExtensions2.IsMySqlProvider(context))
            {
                return query.ExecuteDelete();
            }

            using (var scope = new OpenedConnectionScope(context, false))
            using (var command = CreateMySqlCommand(query, context, scope.connection))
            {
                return command.ExecuteNonQuery();
            }
        }

        public async Task<int> ExecuteAsync<T>(IQueryable<T> query, CancellationToken cancellationToken) where T : class
        {
            var context = QueryExtensions.GetDbContext(query);
            if (!BulkOperationExtensions2.IsMySqlProvider(context))
            {
                return await query.ExecuteDeleteAsync(cancellationToken).ConfigureAwait(false);
            }

            using (var scope = new OpenedConnectionScope(context, false))
            using (var command = CreateMySqlCommand(query, context, scope.connection))
            {
                return await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
            }
        }

        private static DbCommand CreateMySqlCommand<T>(IQueryable<T> query, DbContext context, DbConnection connection) where T : class
        {
            var entityType = context.Model.FindEntityType(typeof(T)) ?? throw new Exception("Oops! The entity type '" + typeof(T).Name + "' could not be found in the current DbContext model.");
            var key = entityType.FindPrimaryKey() ?? throw new Exception("Oops! DeleteFromQuery needs a key on the entity type '" + typeof(T).Name + "'.");
            var table = StoreObjectIdentifier.Table(RelationalEntityTypeExtensions.GetTableName(entityType), entityType.GetSchema());
            var keyColumns = key.Properties.Select(x => "`" + x.GetColumnName(table) + "`").ToList();
            var keyList = string.Join(", ", keyColumns);

            var relationalCommand = QueryExtensions.GetRelationalCommand(query, out var queryContext);

            var command = connection.CreateCommand();
            command.Transaction = context.Database.CurrentTransaction?.GetDbTransaction();
            var timeout = context.Database.GetCommandTimeout();
            if (timeout.HasValue)
            {
                command.CommandTimeout = timeout.Value;
            }

            // The derived table lets MySQL read the table it deletes from, and keeps a LIMIT of the
            // query inside a subquery of IN.
            command.CommandText = "DELETE FROM " + BulkOperationExtensions2.GetFullTableName(entityType, false).Split('.').Select(x => "`" + x + "`").Aggregate((a, b) => a + "." + b)
                + " WHERE (" + keyList + ") IN (SELECT " + keyList + " FROM (" + relationalCommand.CommandText + ") AS ZZZ_Query)";
            command.ApplyParameters(queryContext, relationalCommand.Parameters.ToList(), context, false, false);

            return command;
        }
    }
}
