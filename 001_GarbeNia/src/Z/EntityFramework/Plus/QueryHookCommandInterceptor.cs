using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using Z.EntityFramework.Extensions;

namespace Z.EntityFramework.Plus;

/// <summary>
/// Runs the hook actions of a tagged query just before its command executes: the command text
/// carries the hook keys as tag comments ("-- " + QueryHookManager.HookPrefix + key).
/// QueryHookManager adds it to DbInterception, so it sees the commands of every context.
/// </summary>
internal sealed class QueryHookCommandInterceptor : DbCommandInterceptor
{
    public override void NonQueryExecuting(DbCommand command, DbCommandInterceptionContext interceptionContext)
    {
        InterceptorForAllExecuting(command, interceptionContext.DbContext, true, false, interceptionContext.IsAsync);
    }

    public override void ReaderExecuting(DbCommand command, DbCommandInterceptionContext interceptionContext)
    {
        InterceptorForAllExecuting(command, interceptionContext.DbContext, false, false, interceptionContext.IsAsync);
    }

    public override void ScalarExecuting(DbCommand command, DbCommandInterceptionContext interceptionContext)
    {
        InterceptorForAllExecuting(command, interceptionContext.DbContext, false, true, interceptionContext.IsAsync);
    }

    /// <summary>
    /// Finds the hook keys tagged in the command text and runs the actions stored for them on the
    /// context; the WhereBulkContains builders then rewrite the command text together, one table
    /// builder each. The other flags are kept for the callers that run a command by hand.
    /// </summary>
    internal static void InterceptorForAllExecuting(DbCommand command, DbContext context, bool isNonQuery, bool isScalar, bool isAsync)
    {
        var commandText = command.CommandText;
        if (context == null || string.IsNullOrEmpty(commandText) || commandText.IndexOf(QueryHookManager.HookPrefix, StringComparison.Ordinal) < 0)
        {
            return;
        }

        var actions = QueryHookManager.AddOrGetHookActionDictionary(context);
        var keys = new List<string>();
        foreach (var rawLine in commandText.Split('\n'))
        {
            var line = rawLine.Trim();
            var index = line.IndexOf(QueryHookManager.HookPrefix, StringComparison.Ordinal);
            if (line.StartsWith("--") && index >= 0)
            {
                keys.Add(line.Substring(index + QueryHookManager.HookPrefix.Length).Trim());
            }
        }

        var commandTableBuilders = new List<QueryHookCommandTableBuilder>();
        foreach (var key in keys.Distinct())
        {
            if (!actions.TryGetValue(key, out var action))
            {
                throw new Exception("Oops! Something has gone wrong. The hook id has been found but the key has already been disposed.");
            }

            switch (action)
            {
                case InterceptorCommandExecutingBuilder executing:
                    executing.Action?.Invoke(command);
                    break;
                case QueryHookAction hook:
                    hook.Execute(command, context);
                    break;
                case WhereBulkContainsBuilder whereBulkContains:
                    var entityType = whereBulkContains.ResolveEntityType(context, whereBulkContains.Entities);
                    commandTableBuilders.Add(new QueryHookCommandTableBuilder { SchemaName = entityType.GetSchema() ?? entityType.GetViewSchema(), TableName = entityType.GetTableName() ?? entityType.GetViewName(), WhereBulkContainsBuilder = whereBulkContains });
                    break;
                default:
                    throw new NotSupportedException("Oops! The query hook '" + action.GetType().Name + "' is only supported by SQL Server (table hints and temporal tables).");
            }
        }

        if (commandTableBuilders.Count > 0)
        {
            command.CommandText = commandTableBuilders[0].WhereBulkContainsBuilder.WhereBulkContains(context, command.CommandText, commandTableBuilders, false, false, isNonQuery);
        }
    }
}
