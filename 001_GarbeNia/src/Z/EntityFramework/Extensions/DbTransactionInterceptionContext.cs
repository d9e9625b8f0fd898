using Microsoft.EntityFrameworkCore;

namespace Z.EntityFramework.Extensions;

public class DbTransactionInterceptionContext : DbInterceptionContext
{
    internal DbTransactionInterceptionContext(DbContext dbContext, bool isAsync) : base(dbContext, isAsync)
    {
    }
}
