using Microsoft.EntityFrameworkCore;

namespace Z.EntityFramework.Extensions;

public class DbCommandInterceptionContext : DbInterceptionContext
{
    internal DbCommandInterceptionContext(DbContext dbContext, bool isAsync) : base(dbContext, isAsync)
    {
    }
}
