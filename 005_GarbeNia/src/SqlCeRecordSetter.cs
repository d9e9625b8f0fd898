/*
 * Sets a column value on a SQL Server CE updatable record through a delegate compiled once from an
 * expression tree and cached statically. The record type is found by name at runtime, and later
 * calls reuse the cached delegate.
 */
using System;
using System.Data;
using System.Linq.Expressions;
using System.Reflection;
using GarbeNia.Internal;

internal class SqlCeRecordSetter
{
    private static Action<IDataRecord, int, object> _SetValue;

    public static void SetRecordValue(IDataRecord reader, int index, object value)
    {
        if (_SetValue == null)
        {
            var type = ProviderAssemblyLocator.GetSqlServerCeAssembly().GetType("System.Data.SqlServerCe.SqlCeUpdatableRecord");

            // SetValue is resolved on the first reader's runtime type, so later readers must share
            // a compatible type.
            MethodInfo method = CoreExtensions.GetMethodCore(reader.GetType(), "SetValue", new Type[] { typeof(int), typeof(object) });

            var readerParameter = Expression.Parameter(typeof(IDataRecord));

            // If a later reader is not that record type, the cast throws InvalidCastException when
            // the delegate runs.
            UnaryExpression expressionReader = Expression.Convert(readerParameter, type);

            var indexParameter = Expression.Parameter(typeof(Int32));
            var valueParameter = Expression.Parameter(typeof(object));

            _SetValue = Expression.Lambda<Action<IDataRecord, int, object>>(
                    Expression.Call(expressionReader, method, indexParameter, valueParameter),
                    readerParameter, indexParameter, valueParameter)
                .Compile();
        }

        _SetValue(reader, index, value);
    }
}
