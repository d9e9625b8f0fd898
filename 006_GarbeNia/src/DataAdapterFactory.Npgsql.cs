/*
 * Creates Npgsql data adapters the same way: the adapter type is found by name once, and a
 * compiled constructor delegate is cached in NpgsqlFactory for every later call.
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
  public static DbDataAdapter CreateNpgsqlAdapter()
  {
    if (NpgsqlFactory == null)
    {
      Assembly assemblyNpgsql = ProviderAssemblies.GetNpgsqlAssembly();

      Type typeNpgsqlDataAdapter = assemblyNpgsql.GetType("Npgsql.NpgsqlDataAdapter");

      {
        // The lambda returns the provider type as DbDataAdapter, and Expression.Lambda accepts
        // this because the type is reference-assignable to DbDataAdapter.
        var lambda = Expression.Lambda<Func<DbDataAdapter>>
        (
            Expression.New(typeNpgsqlDataAdapter)
        );

        NpgsqlFactory = lambda.Compile();
      }
    }

    return NpgsqlFactory();
  }
}
