using Microsoft.EntityFrameworkCore;

namespace Z.EntityFramework.Extensions;

/// <summary>What an interceptor's handler learns of the event beside the command, connection or transaction.</summary>
public class DbInterceptionContext
{
    internal DbInterceptionContext(DbContext dbContext, bool isAsync)
    {
        DbContext = dbContext;
        IsAsync = isAsync;
    }

    /// <summary>The context that raised the event, if any.</summary>
    public DbContext DbContext { get; }

    /// <summary>The operation runs asynchronously.</summary>
    public bool IsAsync { get; }
}
