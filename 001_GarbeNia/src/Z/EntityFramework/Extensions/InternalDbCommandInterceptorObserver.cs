using System;
using System.Collections.Generic;
using Microsoft.EntityFrameworkCore.Diagnostics;

namespace Z.EntityFramework.Extensions;

/// <summary>Hands EF Core's CommandExecuting and CommandExecuted events to the interceptor's handler for the kind of execution.</summary>
public class InternalDbCommandInterceptorObserver : IObserver<KeyValuePair<string, object>>
{
    private readonly DbCommandInterceptor interceptor;

    public InternalDbCommandInterceptorObserver(DbCommandInterceptor interceptor)
    {
        this.interceptor = interceptor;
    }

    public void OnNext(KeyValuePair<string, object> value)
    {
        var isExecuting = value.Key == RelationalEventId.CommandExecuting.Name;
        if (!(isExecuting || value.Key == RelationalEventId.CommandExecuted.Name) || !(value.Value is CommandEventData data) || !interceptor.Accepts(data.Context, data.Command.Connection))
        {
            return;
        }

        var interceptionContext = new DbCommandInterceptionContext(data.Context, data.IsAsync);
        switch (data.ExecuteMethod)
        {
            case DbCommandMethod.ExecuteNonQuery:
                if (isExecuting) interceptor.NonQueryExecuting(data.Command, interceptionContext);
                else interceptor.NonQueryExecuted(data.Command, interceptionContext);
                break;
            case DbCommandMethod.ExecuteScalar:
                if (isExecuting) interceptor.ScalarExecuting(data.Command, interceptionContext);
                else interceptor.ScalarExecuted(data.Command, interceptionContext);
                break;
            default:
                if (isExecuting) interceptor.ReaderExecuting(data.Command, interceptionContext);
                else interceptor.ReaderExecuted(data.Command, interceptionContext);
                break;
        }
    }

    public void OnCompleted()
    {
    }

    public void OnError(Exception error)
    {
    }
}
