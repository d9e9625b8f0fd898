/*
 * Supplies each binder with a parameter-value setter delegate that is created once and reused from
 * a static cache.
 */
using System;
using System.Data.Common;

internal class DbParameterBinder : SqlStatementBuilder
{
    public DbParameterBinder()
    {
        Action<DbParameter, object> setter = CachedBinder.BinderAction;
        // The cache is null until a construction stores the delegate, and later instances reuse
        // that same delegate.
        if (setter == null)
        {
            setter = ProviderParameterSetters.SetDevartPgSqlType;
            CachedBinder.BinderAction = setter;
        }
        ParameterValueSetter = setter;
    }

    private static class CachedBinder
    {
        public static Action<DbParameter, object> BinderAction;
    }
}
