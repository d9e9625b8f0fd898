using System;
using System.Collections.Generic;
using Microsoft.EntityFrameworkCore.Diagnostics;

namespace Z.EntityFramework.Extensions;

/// <summary>Hands EF Core's connection opening, opened, closing and closed events to the interceptor.</summary>
public class InternalDbConnectionInterceptorObserver : IObserver<KeyValuePair<string, object>>
{
    private readonly DbConnectionInterceptor interceptor;

    public InternalDbConnectionInterceptorObserver(DbConnectionInterceptor interceptor)
    {
        this.interceptor = interceptor;
    }

    public void OnNext(KeyValuePair<string, object> value)
    {
        if (!(value.Value is ConnectionEventData data) || !interceptor.Accepts(data.Context, data.Connection))
        {
            return;
        }

        var interceptionContext = new DbConnectionInterceptionContext(data.Context, data.IsAsync);
        if (value.Key == RelationalEventId.ConnectionOpening.Name)
        {
            interceptor.Opening(data.Connection, interceptionContext);
        }
        else if (value.Key == RelationalEventId.ConnectionOpened.Name)
        {
            interceptor.Opened(data.Connection, interceptionContext);
        }
        else if (value.Key == RelationalEventId.ConnectionClosing.Name)
        {
            interceptor.Closing(data.Connection, interceptionContext);
        }
        else if (value.Key == RelationalEventId.ConnectionClosed.Name)
        {
            interceptor.Closed(data.Connection, interceptionContext);
        }
    }

    public void OnCompleted()
    {
    }

    public void OnError(Exception error)
    {
    }
}
