using System;
using System.Data.Common;
using System.Data.Entity;

namespace Z.EntityFramework.Extensions
{
    /// <summary>A query hook that runs an action on the command about to execute.</summary>
    public class QueryHookExecuting : IQueryHook
    {
        private readonly Action<DbCommand, DbContext> action;

        public QueryHookExecuting(Action<DbCommand, DbContext> action)
        {
            this.action = action;
        }

        public void Execute(DbCommand command, DbContext context)
        {
            action(command, context);
        }
    }
}
