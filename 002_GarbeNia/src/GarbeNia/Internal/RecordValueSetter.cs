/*
 * Sets a column value on an IDataRecord by calling the record's SetValue method through a delegate
 * compiled from an expression tree. The delegate is built on the first call and kept in a static
 * field for later calls.
 */
using System;
using System.Data;
using System.Linq.Expressions;
using System.Reflection;

namespace GarbeNia.Internal;

internal class RecordValueSetter
{
    private static Action<IDataRecord, int, object> setter; // compiled SetValue call on the updatable record

    public static void SetRecordValue(IDataRecord record, int ordinal, object value)
    {
        if (setter == null)
        {
            Type recordType = AssemblyResolver.GetSqlCeAssembly().GetType("System.Data.SqlServerCe.SqlCeUpdatableRecord");
            ParameterExpression recordParameter = Expression.Parameter(typeof(IDataRecord));
            // SetValue is looked up on the runtime type of the first record passed, so later
            // records must match that type.
            MethodInfo setValueMethod = CoreExtensions.GetMethodCore(record.GetType(), "SetValue", new Type[] { typeof(int), typeof(object) });

            // The cast makes the delegate throw InvalidCastException when a record is not the
            // updatable record type.
            UnaryExpression typedRecord = Expression.Convert(recordParameter, recordType);
            ParameterExpression ordinalParameter = Expression.Parameter(typeof(int));
            ParameterExpression valueParameter = Expression.Parameter(typeof(object));
            setter = Expression.Lambda<Action<IDataRecord, int, object>>(
                Expression.Call(typedRecord, setValueMethod, ordinalParameter, valueParameter),
                new ParameterExpression[] { recordParameter, ordinalParameter, valueParameter }).Compile();
        }

        setter(record, ordinal, value);
    }
}
