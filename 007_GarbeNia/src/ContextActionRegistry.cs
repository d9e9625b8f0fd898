/*
 * Maps each DbContext to its own list of actions, and the weak table lets the list be collected
 * along with its context.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Runtime.CompilerServices;

internal static class ContextActionRegistry  {
    public static ConditionalWeakTable<DbContext, List<Action<DbContext>>> ContextActions { get; set; }

    static ContextActionRegistry()  {
        ContextActions = new ConditionalWeakTable<DbContext, List<Action<DbContext>>>();
    }

    public static List<Action<DbContext>> GetContextActions(DbContext ctx)  {
        List<Action<DbContext>> actionsList;
        // The first call for a context stores an empty list, and later calls return that same list
        // for callers to add to.
        if (!ContextActions.TryGetValue(ctx, out actionsList))  {
            actionsList = new List<Action<DbContext>>();
            ContextActions.Add(ctx, actionsList);
        }

        return actionsList;
    }
}
