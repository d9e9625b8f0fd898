/*
 * Keeps a list of actions for each DbContext, keyed weakly so that an entry lasts only while its
 * context is reachable; GetContextActions returns that list and registers an empty one the first
 * time a context is asked for.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Runtime.CompilerServices;

internal static class ContextActionRegistry
{
    static ConditionalWeakTable<DbContext, List<Action<DbContext>>> _actionPerContext = new ConditionalWeakTable<DbContext, List<Action<DbContext>>>();

    public static ConditionalWeakTable<DbContext, List<Action<DbContext>>> ContextActions
    {
        get { return _actionPerContext; }
        set { _actionPerContext = value; }
    }

    public static List<Action<DbContext>> GetContextActions(DbContext context)
    {
        List<Action<DbContext>> result;
        if (!ContextActions.TryGetValue(context, out result))
        {
            result = new List<Action<DbContext>>();
            // Callers get this same list later, so actions they add stay attached to the context.
            ContextActions.Add(context, result);
        }

        return result;
    }
}
