using Microsoft.EntityFrameworkCore;

namespace Z.EntityFramework.Extensions;

public class DbConnectionInterceptionContext : DbInterceptionContext
{
    internal DbConnectionInterceptionContext(DbContext dbContext, bool isAsync) : base(dbContext, isAsync)
    {
    }
}
