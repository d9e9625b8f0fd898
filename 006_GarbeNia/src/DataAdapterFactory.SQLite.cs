/*
 * Creates SQLite data adapters bound to a command. The compiled delegate takes a DbCommand, casts
 * it to the provider's command type and passes it to the adapter constructor that takes that type.
 * The delegate is built once and cached in SQLiteFactory.
 */
using System;
using System.Data.Common;
using System.Linq.Expressions;
using System.Reflection;
using System.Text;

internal partial class DataAdapterFactory
{
  /// <summary>
  /// Create data adapter.
  /// </summary>
  /// <param name="value">DbCommand value.</param>
  /// <returns>DbDataAdapter object.</returns>
  public static DbDataAdapter CreateSQLiteAdapter(DbCommand value)
  {
    if (SQLiteFactory == null)
    {
      ParameterExpression param;

      Assembly assemblySQLite = ProviderAssemblies.GetSQLiteAssembly();

      Type typeAssembly = assemblySQLite.GetType("System.Data.SQLite.SQLiteDataAdapter");

      Type typeParameter = assemblySQLite.GetType("System.Data.SQLite.SQLiteCommand");

      {
        param = Expression.Parameter(typeof(DbCommand));

        // The cast runs on every call, so a command from another provider throws
        // InvalidCastException at call time rather than when the delegate is built.
        var unaryExp = Expression.Convert(param, typeParameter);

        var lambda = Expression.Lambda<Func<DbCommand, DbDataAdapter>>
        (
            Expression.New(typeAssembly.GetConstructor(new[] { typeParameter }), unaryExp), param
        );

        SQLiteFactory = lambda.Compile();
      }
    }

    return SQLiteFactory(value);
  }
}
