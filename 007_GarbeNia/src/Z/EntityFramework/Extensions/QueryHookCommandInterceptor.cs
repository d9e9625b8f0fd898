/*
 * Runs registered query hooks just before Entity Framework sends a non-query, reader or scalar
 * command, using the first DbContext on the interception context. String parameters that start
 * with QueryHookManager.operations are treated as hook keys and looked up in
 * QueryHookManager.hookFindByKey. Each hook in the matching list is executed with the command and
 * the context. The Executed callbacks do nothing.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.Entity;
using System.Data.Entity.Infrastructure.Interception;
using System.Data.Entity.Migrations.History;
using System.Linq;

namespace Z.EntityFramework.Extensions  {
    public class QueryHookCommandInterceptor : IDbCommandInterceptor  {
        public void NonQueryExecuting(DbCommand command, DbCommandInterceptionContext<int> interceptionContext)  {
            HookExecuting(command, interceptionContext.DbContexts.FirstOrDefault());
        }

        public void NonQueryExecuted(DbCommand command, DbCommandInterceptionContext<int> interceptionContext)  {
        }


        public void ReaderExecuting(DbCommand command, DbCommandInterceptionContext<DbDataReader> interceptionContext)  {
            HookExecuting(command, interceptionContext.DbContexts.FirstOrDefault());
        }

        public void ReaderExecuted(DbCommand command, DbCommandInterceptionContext<DbDataReader> interceptionContext)  {
        }


        public void ScalarExecuting(DbCommand command, DbCommandInterceptionContext<object> interceptionContext)  {
            HookExecuting(command, interceptionContext.DbContexts.FirstOrDefault());
        }

        public void ScalarExecuted(DbCommand command, DbCommandInterceptionContext<object> interceptionContext)  {
        }


        public void HookExecuting(DbCommand command, DbContext dbContext)  {
            // Skips commands that have no context, commands issued by the migrations history
            // context, and commands without parameters, since the hook keys travel only as
            // parameter values.
            if (dbContext == null || (dbContext is HistoryContext) || command.Parameters.Count <= 0)  {
                return;
            }


            var hookTagList = new List<string>();
            foreach (var param in command.Parameters)  {
                var dbParam = (DbParameter)param;
                if (!(dbParam.Value is string))  {
                    continue;
                }

                var value = dbParam.Value.ToString();
                if (value.StartsWith(QueryHookManager.operations, System.StringComparison.Ordinal))  {
                    hookTagList.Add(value);
                }
            }

            // All keys are gathered before any hook runs, and a key found in two parameters runs
            // its hooks twice.
            foreach (var tag in hookTagList)  {
                // Execute hook
                List<IQueryHook> hookList;
                if (!QueryHookManager.hookFindByKey.TryGetValue(tag, out hookList))  {
                    // A parameter value that looks like a key but has no registered hooks stops
                    // the command by throwing.
                    throw new Exception("Oops! Something has gone wrong. The hook id has been found but the key has already been disposed.");
                }

                hookList.ForEach(i => i.Execute(command, dbContext));
            }
        }
    }
}
