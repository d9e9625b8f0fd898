/*
 * Calls SetValue on a SQL Server Compact updatable record through a delegate compiled once from an
 * expression tree, so callers need only an IDataRecord and no compile-time reference to the
 * SqlServerCe assembly.
 */
using System;
using System.Data;
using System.Linq.Expressions;
using System.Reflection;
using GarbeNia.Internal;

internal class SqlCeRecordAccessors
{
    private static Action<IDataRecord, int, object> _setValue;

    public static void SetRecordValue(IDataRecord i, int s, object @as)
    {
        // The delegate is built on the first call and cached. The method is resolved from that
        // first record's runtime type, and every later call reuses it.
        if (_setValue == null)
        {
            Assembly ass = AssemblyResolver.GetSqlCeAssembly();
            Type Rs = ass.GetType("System.Data.SqlServerCe.SqlCeUpdatableRecord");
            MethodInfo GetMethodCore = i.GetType().GetMethodCore("SetValue", [typeof(int), typeof(object)])!;
            ParameterExpression p1 = Expression.Parameter(typeof(IDataRecord));
            // If the record is not a SqlCeUpdatableRecord, this cast throws InvalidCastException
            // when the delegate runs.
            UnaryExpression p11 = Expression.Convert(p1, Rs);
            ParameterExpression p2 = Expression.Parameter(typeof(int));
            ParameterExpression p3 = Expression.Parameter(typeof(object));
            _setValue = Expression.Lambda<Action<IDataRecord, int, object>>(Expression.Call(p11, GetMethodCore, p2, p3), p1, p2, p3).Compile();
        }
        _setValue(i, s, @as);
    }
}
