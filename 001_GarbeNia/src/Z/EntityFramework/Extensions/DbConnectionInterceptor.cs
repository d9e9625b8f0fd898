using System.Data.Common;

namespace Z.EntityFramework.Extensions;

/// <summary>
/// Every handler is empty, so a subclass overrides only the events it needs.
/// </summary>
public class DbConnectionInterceptor : BaseInterceptor<InternalDbConnectionInterceptorObserver>
{
    public DbConnectionInterceptor()
    {
        Observer = new InternalDbConnectionInterceptorObserver(this);
    }

    public virtual void Opening(DbConnection connection, DbConnectionInterceptionContext interceptionContext)
    {
    }

    public virtual void Opened(DbConnection connection, DbConnectionInterceptionContext interceptionContext)
    {
    }

    public virtual void Closing(DbConnection connection, DbConnectionInterceptionContext interceptionContext)
    {
    }

    public virtual void Closed(DbConnection connection, DbConnectionInterceptionContext interceptionContext)
    {
    }
}
