using System;
using System.Data.Common;
using System.Data.Entity;
using System.Data.Entity.Core.Objects;
using System.Linq;
using System.Linq.Expressions;

namespace Z.EntityFramework.Extensions
{
    /// <summary>
    /// Deletes in one statement the rows a query selects:
    /// DELETE FROM table WHERE EXISTS (SELECT 1 FROM (the query's keys) WHERE the keys match).
    /// </summary>
    public class BatchDelete
    {
        /// <summary>Receives the command before it executes.</summary>
        public Action<DbCommand> Executing { get; set; }

        /// <summary>The command timeout, in seconds; 0 keeps the context's.</summary>
        public int BatchTimeout { get; set; }

        public int Execute<T>(IQueryable<T> query) where T : class
        {
            var objectQuery = InterceptionContextFactory.GetObjectQuery((IQueryable)query);
            var target = QueryTarget.Resolve(query, typeof(T));

            // The keys of the selected rows, read by the query's own SQL.
            var keySql = InterceptionContextFactory.GetCommandText(objectQuery, false);

            var command = InterceptionContextFactory.CreateStoreCommand(objectQuery.Context);
            command.CommandText = "DELETE FROM " + target.TableName + " WHERE EXISTS (SELECT 1 FROM (" + keySql.Item1 + ") AS zzz_keys WHERE " + target.KeyJoin(target.TableName, "zzz_keys") + ")";
            command.AddParameters(keySql.Item2);

            return QueryTarget.Run(objectQuery.Context, command, BatchTimeout, Executing);
        }
    }
}
