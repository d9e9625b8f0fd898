/*
 * Defines a transaction interceptor with six overridable event hooks, each empty by default, and
 * gives the inherited Observer an observer built around this instance.
 */
using System;
using System.Data.Common;

namespace Z.EntityFramework.Extensions;

public class DbTransactionInterceptor : BaseInterceptor<InternalDbTransactionInterceptorObserver>
{
    public DbTransactionInterceptor()
    {
        // The observer is handed this interceptor, so it is built in the constructor and stored in
        // the inherited Observer property.
        Observer = new InternalDbTransactionInterceptorObserver(this);
    }

    /// <summary>
    /// Every hook has an empty body, so a derived class overrides only the events it needs.
    /// </summary>
    public virtual void Committed(DbTransaction transaction, DbTransactionInterceptionContext interceptionContext)
    {
    }

    public virtual void Disposed(DbTransaction transaction, DbTransactionInterceptionContext interceptionContext)
    {
    }

    /// <summary>
    /// Also receives the exception, which the base ignores.
    /// </summary>
    public virtual void Error(DbTransaction transaction, DbTransactionInterceptionContext interceptionContext, Exception exception)
    {
    }

    public virtual void RolledBack(DbTransaction transaction, DbTransactionInterceptionContext interceptionContext)
    {
    }

    public virtual void Started(DbTransaction transaction, DbTransactionInterceptionContext interceptionContext)
    {
    }

    public virtual void Used(DbTransaction transaction, DbTransactionInterceptionContext interceptionContext)
    {
    }
}
