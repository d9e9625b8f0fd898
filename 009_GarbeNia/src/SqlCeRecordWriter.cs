/*
 * Sets a column value on a SQL Server Compact updatable record through a delegate that is compiled
 * on the first call and reused on later calls.
 */
using System;
using System.Data;
using System.Linq.Expressions;
using GarbeNia.Internal;

internal class SqlCeRecordWriter
{
    /// <summary>
    /// Cached compiled setter, which stays null until the first SetRecordValue call builds it.
    /// </summary>
    private static Action<IDataRecord, int, object> SetValue;

    public static void SetRecordValue(IDataRecord item, int s, object par)
    {
        if (SetValue == null)
        {
            Type type = ProviderAssemblies.GetSqlServerCeAssembly().GetType("System.Data.SqlServerCe.SqlCeUpdatableRecord");

            var par1 = Expression.Parameter(typeof(IDataRecord));
            var method = CoreExtensions.GetMethodCore(item.GetType(), "SetValue", new[] { typeof(int), typeof(object) });

            // The cast lets the call bind to the provider's record type while the delegate still
            // accepts any IDataRecord.
            var newType = Expression.Convert(par1, type);
            var parNum = Expression.Parameter(typeof(int));
            var par0 = Expression.Parameter(typeof(object));
            var call = Expression.Call(newType, method, parNum, par0);
            SetValue = Expression.Lambda<Action<IDataRecord, int, object>>(call, par1, parNum, par0).Compile();
        }
        SetValue(item, s, par);
    }
}
