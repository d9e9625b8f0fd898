using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Diagnostics;
using Microsoft.EntityFrameworkCore;

namespace Z.EntityFramework.Extensions;

/// <summary>
/// Base of the interceptors. EF Core reports every command, connection and transaction event to
/// its diagnostic listener; once the interceptor is added (DbInterception.Add, or BindTo for one
/// context), its Observer receives those events and calls the interceptor's handlers.
/// </summary>
public abstract class BaseInterceptor<TObserver> : IObserver<DiagnosticListener> where TObserver : IObserver<KeyValuePair<string, object>>
{
    public TObserver Observer { get; protected set; }

    /// <summary>The connection of the bound context; null when the interceptor sees every context.</summary>
    public DbConnection Connection { get; private set; }

    /// <summary>The bound context; null when the interceptor sees every context.</summary>
    public DbContext Context { get; private set; }

    /// <summary>From now on the handlers run for the events of this context and connection only.</summary>
    public void BindTo(DbConnection connection, DbContext context)
    {
        Connection = connection;
        Context = context;
        DbInterception.Add(this);
    }

    /// <summary>An event belongs to the interceptor when it is unbound, or when it comes from the bound context (on its connection, when the event names one).</summary>
    internal bool Accepts(DbContext context, DbConnection connection)
    {
        return Context == null || (context == Context && (connection == null || connection == Connection));
    }

    void IObserver<DiagnosticListener>.OnNext(DiagnosticListener listener)
    {
        if (listener.Name == DbLoggerCategory.Name)
        {
            listener.Subscribe(Observer);
        }
    }

    void IObserver<DiagnosticListener>.OnCompleted()
    {
    }

    void IObserver<DiagnosticListener>.OnError(Exception error)
    {
    }
}
