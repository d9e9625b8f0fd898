/*
 * Registers query hook actions per DbContext and marks queries so one interceptor can find them.
 * The static constructor installs a single command interceptor and creates the weak per-context
 * cache. Hook stores an action under its key, adjusts EF Core's diagnostics logger, and tags the
 * query with HookPrefix plus that key. ResetSuppressCommandExecuteExpiration uses reflection to
 * find the context's RelationalCommandDiagnosticsLogger and overwrite its private suppression
 * field. The first deadline computed is kept in SuppressExpiration.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using Z.EntityFramework.Extensions;

namespace Z.EntityFramework.Plus;

public static class QueryHookManager
{
    /// <summary>
    /// Set only by the first successful reset and never cleared here. While it is in the future,
    /// each Hook call resets the logger field again.
    /// </summary>
    internal static DateTimeOffset? SuppressExpiration;

    private static DbCommandInterceptor hookCommandInterceptor = null!;

    /// <summary>
    /// Text placed before the action key in the query tag; the key follows it directly.
    /// </summary>
    public static string HookPrefix = "DRALAVELQueryHook;";

    /// <summary>
    /// Entries are weakly keyed by context, so a context's action dictionary lives no longer than
    /// the context itself.
    /// </summary>
    private static ConditionalWeakTable<DbContext, ConcurrentDictionary<string, BaseQueryHookAction>> cacheWeakHookActionDictionary;

    /// <summary>
    /// Runs once per type initialization, so exactly one interceptor instance is added to
    /// DbInterception.
    /// </summary>
    static QueryHookManager()
    {
        hookCommandInterceptor = new QueryHookCommandInterceptor();
        DbInterception.Add(hookCommandInterceptor);

        cacheWeakHookActionDictionary = new ConditionalWeakTable<DbContext, ConcurrentDictionary<string, BaseQueryHookAction>>();
    }

    public static ConditionalWeakTable<DbContext, ConcurrentDictionary<string, BaseQueryHookAction>> CacheWeakHookActionDictionary
    {
        get => cacheWeakHookActionDictionary;
        set => cacheWeakHookActionDictionary = value;
    }

    /// <summary>
    /// Creates an empty dictionary the first time a context is seen.
    /// </summary>
    public static ConcurrentDictionary<string, BaseQueryHookAction> AddOrGetHookActionDictionary(DbContext context)
    {
        return CacheWeakHookActionDictionary.GetOrCreateValue(context);
    }

    /// <summary>
    /// GetOrAdd keeps the first action registered for a key on a context, so a later action with
    /// the same key is discarded.
    /// </summary>
    public static IQueryable<T> Hook<T>(IQueryable<T> query, BaseQueryHookAction hookAction)
    {
        var key = hookAction.GetKey();

        var context = QueryExtensions.GetDbContext(query);

        AddOrGetHookActionDictionary(context).GetOrAdd(key, hookAction);

        // True while no deadline exists yet, or while the recorded deadline is still ahead of now.
        if (!SuppressExpiration.HasValue || SuppressExpiration.GetValueOrDefault() > DateTimeOffset.Now)
        {
            ResetSuppressCommandExecuteExpiration(context);
        }

        // The check comes after registration and the reset, so an InMemory context still gets the
        // action stored before the exception.
        if (BulkOperationExtensions2.IsInMemoryProvider(context))
        {
            throw new Exception("Oops! the provider `InMemory` doesn't support extension methods that require a query hook (using an interceptor), such as `BulkRead`, `WhereBulkContains`.");
        }
        
        // TagWith writes the prefix and key into the generated SQL as a comment, which is how the
        // key travels with the command.
        return query.TagWith(HookPrefix + key);
    }

    /// <summary>
    /// Enumerates the provider's private ResolvedServices until a value of type
    /// RelationalCommandDiagnosticsLogger appears. If the enumeration ends first, nothing is
    /// changed.
    /// </summary>
    public static void ResetSuppressCommandExecuteExpiration(DbContext context)
    {
        var serviceProvider = context.Database.GetInfrastructure<IServiceProvider>();

        var dictionaryServiceResolver = serviceProvider.GetType().GetProperty("ResolvedServices", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(serviceProvider);

        var enumerator = (System.Collections.IEnumerator)dictionaryServiceResolver.GetType().GetMethod("GetEnumerator").Invoke(dictionaryServiceResolver, null);

        enumerator.MoveNext();

        var property = enumerator.Current.GetType().GetProperty("Value", BindingFlags.Instance | BindingFlags.Public);

        object value = property.GetValue(enumerator.Current);
        while (value == null || value.GetType() != typeof(Microsoft.EntityFrameworkCore.Diagnostics.Internal.RelationalCommandDiagnosticsLogger))
        {
            if (!enumerator.MoveNext())
            {
                break;
            }

            value = property.GetValue(enumerator.Current);
        }

        if (value != null && value.GetType() == typeof(Microsoft.EntityFrameworkCore.Diagnostics.Internal.RelationalCommandDiagnosticsLogger))
        {
            var internalValue = (Microsoft.EntityFrameworkCore.Diagnostics.Internal.RelationalCommandDiagnosticsLogger)value;

            var field = internalValue.GetType().GetField("_suppressCommandExecuteExpiration", BindingFlags.Instance | BindingFlags.NonPublic);

            // On the first call only, the deadline is the later of the field's value plus 1 second
            // and now plus 2 seconds.
            if (!SuppressExpiration.HasValue)
            {
                var fieldValue = ((DateTimeOffset)field.GetValue(internalValue)).AddSeconds(1);

                var defaultValue = DateTimeOffset.Now.AddSeconds(2);

                SuppressExpiration = fieldValue > defaultValue ? fieldValue : defaultValue;
            }

            // Runs on every call that finds the logger, not just the first one.
            field.SetValue(internalValue, DateTimeOffset.MinValue);
        }
    }
}
