using System;
using System.Diagnostics;

namespace Z.EntityFramework.Extensions;

/// <summary>The interceptors that see the events of every context.</summary>
public static class DbInterception
{
    /// <summary>Subscribes the interceptor to EF Core's diagnostic listener, now and whenever it is created again.</summary>
    public static void Add(IObserver<DiagnosticListener> interceptor)
    {
        DiagnosticListener.AllListeners.Subscribe(interceptor);
    }
}
