using System.Data.Common;

namespace Z.EntityFramework.Extensions;

/// <summary>
/// Every handler is empty, so a subclass overrides only the events it needs.
/// </summary>
public class DbCommandInterceptor : BaseInterceptor<InternalDbCommandInterceptorObserver>
{
    public DbCommandInterceptor()
    {
        Observer = new InternalDbCommandInterceptorObserver(this);
    }

    public virtual void NonQueryExecuting(DbCommand command, DbCommandInterceptionContext interceptionContext)
    {
    }

    public virtual void NonQueryExecuted(DbCommand command, DbCommandInterceptionContext interceptionContext)
    {
    }

    public virtual void ReaderExecuting(DbCommand command, DbCommandInterceptionContext interceptionContext)
    {
    }

    public virtual void ReaderExecuted(DbCommand command, DbCommandInterceptionContext interceptionContext)
    {
    }

    public virtual void ScalarExecuting(DbCommand command, DbCommandInterceptionContext interceptionContext)
    {
    }

    public virtual void ScalarExecuted(DbCommand command, DbCommandInterceptionContext interceptionContext)
    {
    }
}
