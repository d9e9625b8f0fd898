using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Diagnostics;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;

namespace Z.EntityFramework.Plus;

/// <summary>
/// Runs the hook actions of a tagged query just before its command executes. EF Core has no
/// global interceptor list, so this observes EF Core's diagnostic listener: every
/// CommandExecuting event hands over the DbCommand and its context, and the command text carries
/// the hook keys as tag comments ("-- " + QueryHookManager.HookPrefix + key).
/// </summary>
internal sealed class QueryHookCommandInterceptor : IObserver<DiagnosticListener>, IObserver<KeyValuePair<string, object?>>
{
    private static readonly object registerLock = new object();

    private static QueryHookCommandInterceptor? instance;

    private static readonly string commandExecutingName = RelationalEventId.CommandExecuting.Name!;

    /// <summary>Subscribes once per process; later calls do nothing.</summary>
    internal static void Register()
    {
        if (instance != null)
        {
            return;
        }

        lock (registerLock)
        {
            if (instance != null)
            {
                return;
            }

            instance = new QueryHookCommandInterceptor();
            DiagnosticListener.AllListeners.Subscribe(instance);
        }
    }

    void IObserver<DiagnosticListener>.OnNext(DiagnosticListener listener)
    {
        if (listener.Name == DbLoggerCategory.Name)
        {
            listener.Subscribe(this);
        }
    }

    void IObserver<KeyValuePair<string, object?>>.OnNext(KeyValuePair<string, object?> value)
    {
        if (value.Key == commandExecutingName && value.Value is CommandEventData data && data.Context != null)
        {
            InterceptorForAllExecuting(data.Command, data.Context, false, false, false);
        }
    }

    void IObserver<DiagnosticListener>.OnCompleted()
    {
    }

    void IObserver<DiagnosticListener>.OnError(Exception error)
    {
    }

    void IObserver<KeyValuePair<string, object?>>.OnCompleted()
    {
    }

    void IObserver<KeyValuePair<string, object?>>.OnError(Exception error)
    {
    }

    /// <summary>
    /// Finds the hook keys tagged in the command text and runs the actions stored for them on the
    /// context. The flags are kept for the callers that run a command by hand; they change nothing.
    /// </summary>
    internal static void InterceptorForAllExecuting(DbCommand command, DbContext context, bool isNonQuery, bool isScalar, bool isAsync)
    {
        var commandText = command.CommandText;
        if (string.IsNullOrEmpty(commandText) || commandText.IndexOf(QueryHookManager.HookPrefix, StringComparison.Ordinal) < 0)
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
                default:
                    throw new NotSupportedException("Oops! The query hook '" + action.GetType().Name + "' is only supported by SQL Server (table hints and temporal tables).");
            }
        }
    }
}
