/*
 * Mutable bag of settings for inserting TEntity rows; it only holds values and runs no logic of
 * its own.
 */
using System;
using System.Data.Common;
using System.Linq.Expressions;

namespace Z.EntityFramework.Extensions
{
    public class BatchInsert<TEntity>
        where TEntity : class
    {
        public string DatabaseName { get; set; }
        public string SchemaName { get; set; }
        public string TableName { get; set; }
        public Expression<Func<TEntity, object>> SelectExpression { get; set; }
        public Type TableType { get; set; }
        /// <summary>
        /// Callback that takes a DbCommand; it stays null unless a caller sets it.
        /// </summary>
        public Action<DbCommand> Executing { get; set; }
    }
}
