/*
 * Calls SQL Server CE result-set operations on readers typed only as DbDataReader, with no
 * compile-time reference to the provider. Each public method looks up the provider type and method
 * by name on its first call. It then compiles a lambda that casts the reader (and any enum or
 * record arguments) to the provider types, and caches it in a static field. A typical sequence is
 * to Seek or read to a row, then SetRecordValue and UpdateRecord, or DeleteRecord. Inserting new
 * rows means calling CreateRecord, filling the record, and passing it to InsertRecord. Each cache
 * is built once per process and reused for every reader.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Linq.Expressions;
using System.Reflection;
using System.Text;
using ReflectionHelpers;

internal class SqlCeResultSetAccessor
{
  /// <summary>
  /// One delegate per operation; each stays null until its first successful compile and is shared
  /// by all later calls.
  /// </summary>
  private static Func<DbDataReader, int, object[], bool> SeekFunc;
  private static Action<DbDataReader> DeleteAction;
  private static Action<DbDataReader> UpdateAction;
  private static Func<DbDataReader, IDataRecord> CreateRecordFunc;
  private static Action<DbDataReader, IDataRecord, int> InsertAction;
  private static Action<DbDataReader, int, object> SetValueAction;

  /// <summary>
  /// Seek row.
  /// </summary>
  /// <param name="value">DbDataReader value.</param>
  /// <param name="options">Options.</param>
  /// <param name="keys">Keys.</param>
  /// <returns>True if row is found, otherwise false.</returns>
  public static bool SeekRecord(DbDataReader value, int options, object[] keys)
  {
    if (SeekFunc == null)
    {
      Assembly assemblySqlServerCe = ProviderAssemblies.GetSqlServerCeAssembly();
      Type typeSqlCeResultSet = assemblySqlServerCe.GetType("System.Data.SqlServerCe.SqlCeResultSet");
      Type typeDbSeekOptions = assemblySqlServerCe.GetType("System.Data.SqlServerCe.DbSeekOptions");

      // The method is resolved on the runtime type of the first reader passed, and the cached
      // delegate keeps using that MethodInfo for every later reader.
      MethodInfo method = CoreExtensions.GetMethodCore(value.GetType(), "Seek", new Type[] { typeDbSeekOptions, typeof(object[]) });

      ParameterExpression param = Expression.Parameter(typeof(DbDataReader));
      var unaryExp = Expression.Convert(param, typeSqlCeResultSet);

      ParameterExpression parameterOptions = Expression.Parameter(typeof(int));
      // Converting the int to the enum keeps the provider's enum out of the public signature;
      // callers pass the enum's numeric value.
      var unaryExp1 = Expression.Convert(parameterOptions, typeDbSeekOptions);

      ParameterExpression parameterKeys = Expression.Parameter(typeof(object[]));

      // The instance is the cast reader, so a reader that is not a SqlCeResultSet throws
      // InvalidCastException on each call, not only the first.
      var lambda = Expression.Lambda<Func<DbDataReader, int, object[], bool>>(Expression.Call(unaryExp, method, unaryExp1, parameterKeys), param, parameterOptions, parameterKeys);
      SeekFunc = lambda.Compile();
    }

    // The bool returned is the provider's Seek result, passed through unchanged.
    return SeekFunc(value, options, keys);
  }

  /// <summary>
  /// Delete current row.
  /// </summary>
  /// <param name="value">DbDataReader value.</param>
  public static void DeleteRecord(DbDataReader value)
  {
    if (DeleteAction == null)
    {
      Assembly assemblySqlServerCe = ProviderAssemblies.GetSqlServerCeAssembly();
      Type typeSqlCeResultSet = assemblySqlServerCe.GetType("System.Data.SqlServerCe.SqlCeResultSet");

      // The empty type array selects the parameterless overload of Delete.
      MethodInfo method = CoreExtensions.GetMethodCore(value.GetType(), "Delete", new Type[] { });

      ParameterExpression param = Expression.Parameter(typeof(DbDataReader));
      var unaryExp = Expression.Convert(param, typeSqlCeResultSet);

      var lambda = Expression.Lambda<Action<DbDataReader>>(Expression.Call(unaryExp, method), param);
      DeleteAction = lambda.Compile();
    }

    DeleteAction(value);
  }

  /// <summary>
  /// Update current row.
  /// </summary>
  /// <param name="value">DbDataReader value.</param>
  public static void UpdateRecord(DbDataReader value)
  {
    if (UpdateAction == null)
    {
      Assembly assemblySqlServerCe = ProviderAssemblies.GetSqlServerCeAssembly();
      Type typeSqlCeResultSet = assemblySqlServerCe.GetType("System.Data.SqlServerCe.SqlCeResultSet");

      // As with Delete, the parameterless Update overload is chosen by the empty type array.
      MethodInfo method = CoreExtensions.GetMethodCore(value.GetType(), "Update", new Type[] { });

      ParameterExpression param = Expression.Parameter(typeof(DbDataReader));
      var unaryExp = Expression.Convert(param, typeSqlCeResultSet);

      var lambda = Expression.Lambda<Action<DbDataReader>>(Expression.Call(unaryExp, method), param);
      UpdateAction = lambda.Compile();
    }

    UpdateAction(value);
  }

  /// <summary>
  /// Create record from DbDataReader.
  /// </summary>
  /// <param name="value">DbDataReader value.</param>
  /// <returns>IDataRecord object.</returns>
  public static IDataRecord CreateRecord(DbDataReader value)
  {
    if (CreateRecordFunc == null)
    {
      Assembly assemblySqlServerCe = ProviderAssemblies.GetSqlServerCeAssembly();
      Type typeSqlCeResultSet = assemblySqlServerCe.GetType("System.Data.SqlServerCe.SqlCeResultSet");

      // The record returned is typed as IDataRecord; InsertRecord and SqlCeUpdatableRecordAccessor
      // cast it back to the provider's record type.
      MethodInfo method = CoreExtensions.GetMethodCore(value.GetType(), "CreateRecord", new Type[] { });

      ParameterExpression param = Expression.Parameter(typeof(DbDataReader));
      var unaryExp = Expression.Convert(param, typeSqlCeResultSet);

      var lambda = Expression.Lambda<Func<DbDataReader, IDataRecord>>(Expression.Call(unaryExp, method), param);
      CreateRecordFunc = lambda.Compile();
    }

    return CreateRecordFunc(value);
  }

  /// <summary>
  /// Insert record.
  /// </summary>
  /// <param name="value">DbDataReader value.</param>
  /// <param name="record">IDataRecord object.</param>
  /// <param name="options">Integer options.</param>
  public static void InsertRecord(DbDataReader value, IDataRecord record, int options)
  {
    if (InsertAction == null)
    {
      Assembly assemblySqlServerCe = ProviderAssemblies.GetSqlServerCeAssembly();
      Type typeSqlCeResultSet = assemblySqlServerCe.GetType("System.Data.SqlServerCe.SqlCeResultSet");
      Type typeSqlCeUpdatableRecord = assemblySqlServerCe.GetType("System.Data.SqlServerCe.SqlCeUpdatableRecord");
      Type typeDbInsertOptions = assemblySqlServerCe.GetType("System.Data.SqlServerCe.DbInsertOptions");

      // Unlike the other methods, Insert is looked up on the provider's result-set type itself
      // rather than on the reader's runtime type, because its signature needs two provider types.
      MethodInfo method = CoreExtensions.GetMethodCore(typeSqlCeResultSet, "Insert", new Type[] { typeSqlCeUpdatableRecord, typeDbInsertOptions });

      ParameterExpression paramValue = Expression.Parameter(typeof(DbDataReader));
      var unaryValue = Expression.Convert(paramValue, typeSqlCeResultSet);

      ParameterExpression paramRecord = Expression.Parameter(typeof(IDataRecord));
      // The record must be the provider's updatable record, such as one from CreateRecord, or the
      // cast throws on each call.
      var unaryRecord = Expression.Convert(paramRecord, typeSqlCeUpdatableRecord);

      ParameterExpression paramOptions = Expression.Parameter(typeof(int));
      // As with Seek, the options arrive as the enum's integer value and are converted here.
      var unaryOptions = Expression.Convert(paramOptions, typeDbInsertOptions);

      var lambda = Expression.Lambda<Action<DbDataReader, IDataRecord, int>>(Expression.Call(unaryValue, method, unaryRecord, unaryOptions), paramValue, paramRecord, paramOptions);
      InsertAction = lambda.Compile();
    }

    InsertAction(value, record, options);
  }

  /// <summary>
  /// Set DbDataReader value.
  /// </summary>
  /// <param name="value">DbDataReader value.</param>
  /// <param name="ordinal">Value ordinal.</param>
  /// <param name="parameter">Object parameter value.</param>
  public static void SetRecordValue(DbDataReader value, int ordinal, object parameter)
  {
    if (SetValueAction == null)
    {
      Assembly assemblySqlServerCe = ProviderAssemblies.GetSqlServerCeAssembly();
      Type typeSqlCeResultSet = assemblySqlServerCe.GetType("System.Data.SqlServerCe.SqlCeResultSet");

      // SetValue takes the ordinal and a boxed value, so no provider types appear in this
      // signature and no argument conversion is needed.
      MethodInfo method = CoreExtensions.GetMethodCore(value.GetType(), "SetValue", new Type[] { typeof(int), typeof(object) });

      ParameterExpression param = Expression.Parameter(typeof(DbDataReader));
      var unaryExp = Expression.Convert(param, typeSqlCeResultSet);

      ParameterExpression parameterOrdinal = Expression.Parameter(typeof(int));
      ParameterExpression parameterParameter = Expression.Parameter(typeof(object));

      var lambda = Expression.Lambda<Action<DbDataReader, int, object>>(Expression.Call(unaryExp, method, parameterOrdinal, parameterParameter), param, parameterOrdinal, parameterParameter);
      SetValueAction = lambda.Compile();
    }

    // This writes only to the reader's current row; UpdateRecord is what makes the change part of
    // the result set.
    SetValueAction(value, ordinal, parameter);
  }
}
