/*
 * Holds the static delegate caches that every part of this partial class fills lazily, and creates
 * Firebird adapters with the same lookup-and-compile pattern. Each field belongs to exactly one
 * method, which assigns it on its first successful call.
 */
using System;
using System.Data.Common;
using System.Linq.Expressions;

internal partial class DataAdapterFactory
{
  /// <summary>
  /// The delegate signature follows what the constructor needs: no input for plain adapters, a
  /// DbCommand for SQLite, and an adapter for the wrappers.
  /// </summary>
  private static Func<DbCommand, DbDataAdapter> SQLiteFactory;
  private static Func<DbDataAdapter> MySqlFactory;
  private static Func<DbDataAdapter> DevartMySqlFactory;
  private static Func<DbDataAdapter> SqlCeFactory;
  private static Func<DbDataAdapter, DbDataAdapter> GlimpseFactory;
  private static Func<DbDataAdapter, DbDataAdapter> ProfilerFactory;
  private static Func<DbDataAdapter> NpgsqlFactory;
  private static Func<DbDataAdapter> OracleFactory;
  private static Func<DbDataAdapter> DevartOracleFactory;
  private static Func<DbDataAdapter> FirebirdFactory;

  /// <summary>
  /// Create data adapter.
  /// </summary>
  /// <returns>DbDataAdapter object.</returns>
  public static DbDataAdapter CreateFirebirdAdapter()
  {
    if (FirebirdFactory == null)
    {
      // The assembly and the type lookup are chained here, so a missing type reaches
      // Expression.New as null and throws.
      Type TypeFbDataAdapter = ProviderAssemblies.GetFirebirdAssembly().GetType("FirebirdSql.Data.FirebirdClient.FbDataAdapter");

      {
        var lambda = Expression.Lambda<Func<DbDataAdapter>>
        (
            Expression.New(TypeFbDataAdapter)
        );

        FirebirdFactory = lambda.Compile();
      }
    }

    return FirebirdFactory();
  }
}
