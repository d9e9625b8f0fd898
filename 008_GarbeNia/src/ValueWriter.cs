using System;
using System.Data;
using System.Linq.Expressions;
using System.Reflection;

#if !EFCORE
/// <summary>
/// Sets values on an <see cref="IDataRecord"/> through a compiled delegate.
/// </summary>
internal class ValueWriter
{
    private static Action<IDataRecord, int, object> _setValue;

    /// <summary>
    /// Sets the specified value for the column at the specified index.
    /// </summary>
    public static void SetValueFromRecord(IDataRecord record, int index, object value)
    {
        if (_setValue == null)
        {
            var type = AssemblyLoader.GetSqlServerCeAssembly().GetType("System.Data.SqlServerCe.SqlCeUpdatableRecord");

            MethodInfo setValueMethod = GarbeNia.Internal.CoreExtensions.GetMethodCore(record.GetType(), "SetValue", new Type[] { typeof(int), typeof(object) });

            var p1 = Expression.Parameter(typeof(IDataRecord));
            var dr = Expression.Convert(p1, type);

            var p2 = Expression.Parameter(typeof(int));
            var p3 = Expression.Parameter(typeof(object));

            var body = Expression.Call(dr, setValueMethod, p2, p3);

            _setValue = Expression.Lambda<Action<IDataRecord, int, object>>(body, p1, p2, p3).Compile();
        }

        _setValue(record, index, value);
    }
}
#endif
