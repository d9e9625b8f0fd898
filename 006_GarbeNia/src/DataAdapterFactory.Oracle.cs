/*
 * Creates Oracle data adapters from one of two providers, each loaded through its own
 * ProviderAssemblies getter. Each method keeps a separate cached constructor delegate in
 * OracleFactory or DevartOracleFactory. The two caches never share a delegate, so the first call
 * to each method pays its own lookup and compile.
 */
using System;
using System.Data.Common;
using System.Data.SqlClient;
using System.Linq.Expressions;
using System.Reflection;

internal partial class DataAdapterFactory
{
  /// <summary>
  /// Create data adapter.
  /// </summary>
  /// <returns>DbDataAdapter object.</returns>
  public static DbDataAdapter CreateOracleAdapter()
  {
    if (OracleFactory == null)
    {
      Assembly assemblyOracleDataAccess = ProviderAssemblies.GetOracleDataAccessAssembly();

      // Assembly.GetType returns null when the name is not found, and Expression.New then throws
      // before anything is cached.
      Type typeOracleDataAdapter = assemblyOracleDataAccess.GetType("Oracle.DataAccess.Client.OracleDataAdapter");

      {
        var lambda = Expression.Lambda<Func<DbDataAdapter>>
        (
            Expression.New(typeOracleDataAdapter)
        );

        OracleFactory = lambda.Compile();
      }
    }

    return OracleFactory();
  }

  /// <summary>
  /// Create data adapter.
  /// </summary>
  /// <returns>DbDataAdapter object.</returns>
  public static DbDataAdapter CreateDevartOracleAdapter()
  {
    if (DevartOracleFactory == null)
    {
      Assembly assemblyDevartOracle = ProviderAssemblies.GetDevartOracleAssembly();

      // This is the same short type name as the other provider's adapter but in a different
      // namespace and assembly, so each cache holds its own delegate.
      Type typeOracleDataAdapter = assemblyDevartOracle.GetType("Devart.Data.Oracle.OracleDataAdapter");

      {
        var lambda = Expression.Lambda<Func<DbDataAdapter>>
        (
            Expression.New(typeOracleDataAdapter)
        );

        DevartOracleFactory = lambda.Compile();
      }
    }

    return DevartOracleFactory();
  }
}
