using System;
using System.Data.Common;
using System.Linq.Expressions;

namespace Z.EntityFramework.Extensions
{
    /// <summary>The destination and columns of an insert from a query (InsertFromQuery).</summary>
    public class BatchInsert<T> where T : class
    {
        /// <summary>The table to insert into; null for the entity's own table.</summary>
        public string TableName { get; set; }

        /// <summary>An entity type whose table receives the rows, instead of a table name.</summary>
        public Type TableType { get; set; }

        public string DatabaseName { get; set; }

        public string SchemaName { get; set; }

        /// <summary>The columns of the query inserted: x => new { x.Name, x.Price }.</summary>
        public Expression<Func<T, object>> SelectExpression { get; set; }

        /// <summary>Receives the command before it executes.</summary>
        public Action<DbCommand> Executing { get; set; }
    }
}
