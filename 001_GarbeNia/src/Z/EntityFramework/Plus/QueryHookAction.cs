using System;
using System.Data.Common;
using Microsoft.EntityFrameworkCore;

namespace Z.EntityFramework.Plus;

/// <summary>A hook that runs a user action with the command and its context.</summary>
internal sealed class QueryHookAction : BaseQueryHookAction
{
    private readonly string key = "QueryHookAction;" + Guid.NewGuid().ToString("N");

    private readonly Action<DbCommand, DbContext> action;

    private readonly Type elementType;

    internal QueryHookAction(Type elementType, Action<DbCommand, DbContext> action)
    {
        this.elementType = elementType;
        this.action = action;
    }

    public override string GetKey() => key;

    public override bool IsOf(Type type) => type.IsAssignableFrom(elementType);

    internal void Execute(DbCommand command, DbContext context) => action(command, context);
}
