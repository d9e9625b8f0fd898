using System;
using System.Collections.Generic;
using Microsoft.EntityFrameworkCore.Diagnostics;

namespace Z.EntityFramework.Extensions;

/// <summary>Hands EF Core's transaction events (started, used, committed, rolled back, disposed, error) to the interceptor.</summary>
public class InternalDbTransactionInterceptorObserver : IObserver<KeyValuePair<string, object>>
{
    private readonly DbTransactionInterceptor interceptor;

    public InternalDbTransactionInterceptorObserver(DbTransactionInterceptor interceptor)
    {
        this.interceptor = interceptor;
    }

    public void OnNext(KeyValuePair<string, object> value)
    {
        // A finished transaction no longer gives its connection, so the context alone decides.
        if (!(value.Value is TransactionEventData data) || !interceptor.Accepts(data.Context, null))
        {
            return;
        }

        var interceptionContext = new DbTransactionInterceptionContext(data.Context, data.IsAsync);
        if (value.Key == RelationalEventId.TransactionStarted.Name)
        {
            interceptor.Started(data.Transaction, interceptionContext);
        }
        else if (value.Key == RelationalEventId.TransactionUsed.Name)
        {
            interceptor.Used(data.Transaction, interceptionContext);
        }
        else if (value.Key == RelationalEventId.TransactionCommitted.Name)
        {
            interceptor.Committed(data.Transaction, interceptionContext);
        }
        else if (value.Key == RelationalEventId.TransactionRolledBack.Name)
        {
            interceptor.RolledBack(data.Transaction, interceptionContext);
        }
        else if (value.Key == RelationalEventId.TransactionDisposed.Name)
        {
            interceptor.Disposed(data.Transaction, interceptionContext);
        }
        else if (value.Key == RelationalEventId.TransactionError.Name && data is TransactionErrorEventData error)
        {
            interceptor.Error(data.Transaction, interceptionContext, error.Exception);
        }
    }

    public void OnCompleted()
    {
    }

    public void OnError(Exception error)
    {
    }
}
