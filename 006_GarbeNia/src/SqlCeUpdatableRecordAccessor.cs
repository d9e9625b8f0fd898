/*
 * Sets field values on SQL Server CE updatable records held only as IDataRecord, such as those
 * returned by SqlCeResultSetAccessor.CreateRecord. On the first call it finds SetValue by
 * reflection and compiles a delegate that casts the record and forwards the ordinal and value.
 * That delegate is cached in SetValueAction for every later call.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Linq.Expressions;
using System.Reflection;
using System.Text;
using ReflectionHelpers;

internal class SqlCeUpdatableRecordAccessor
{
  private static Action<IDataRecord, int, object> SetValueAction;

  /// <summary>
  /// Set IDataRecord value.
  /// </summary>
  /// <param name="value">IDataRecord value.</param>
  /// <param name="ordinal">Value ordinal.</param>
  /// <param name="parameter">Object parameter value.</param>
  public static void SetRecordValue(IDataRecord value, int ordinal, object parameter)
  {
    if (SetValueAction == null)
    {
      Assembly assemblySqlServerCe = ProviderAssemblies.GetSqlServerCeAssembly();
      Type typeSqlCeUpdatableRecord = assemblySqlServerCe.GetType("System.Data.SqlServerCe.SqlCeUpdatableRecord");

      // SetValue is found on the runtime type of the first record passed, and that method is
      // reused for every later record.
      MethodInfo method = CoreExtensions.GetMethodCore(value.GetType(), "SetValue", new Type[] { typeof(int), typeof(object) });

      ParameterExpression param = Expression.Parameter(typeof(IDataRecord));
      var unaryExp = Expression.Convert(param, typeSqlCeUpdatableRecord);

      ParameterExpression parameterOrdinal = Expression.Parameter(typeof(int));
      ParameterExpression parameterParameter = Expression.Parameter(typeof(object));

      // A record that is not an SqlCeUpdatableRecord fails the cast with InvalidCastException when
      // the delegate runs.
      var lambda = Expression.Lambda<Action<IDataRecord, int, object>>(Expression.Call(unaryExp, method, parameterOrdinal, parameterParameter), param, parameterOrdinal, parameterParameter);
      SetValueAction = lambda.Compile();
    }

    SetValueAction(value, ordinal, parameter);
  }
}
