/*
 * Creates MySQL data adapters without a compile-time reference to either MySQL provider. Each
 * method asks ProviderAssemblies for the provider assembly and looks up its adapter type by full
 * name. It then compiles a call to the parameterless constructor into a delegate and keeps it in a
 * static field of the partial class. Reflection and compilation therefore run only on the first
 * call, and every later call just invokes the cached delegate.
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
  public static DbDataAdapter CreateMySqlAdapter()
  {
    // The field stays null until Compile succeeds, so a failed first attempt is repeated on the
    // next call.
    if (MySqlFactory == null)
    {
      Assembly assemblyMySql = ProviderAssemblies.GetMySqlAssembly();

      Type typeMySqlDataAdapter = assemblyMySql.GetType("MySql.Data.MySqlClient.MySqlDataAdapter");

      {
        var lambda = Expression.Lambda<Func<DbDataAdapter>>
        (
            Expression.New(typeMySqlDataAdapter)
        );

        MySqlFactory = lambda.Compile();
      }
    }

    return MySqlFactory();
  }

  /// <summary>
  /// Create data adapter.
  /// </summary>
  /// <returns>DbDataAdapter object.</returns>
  public static DbDataAdapter CreateDevartMySqlAdapter()
  {
    if (DevartMySqlFactory == null)
    {
      Assembly assemblyDevartMySql = ProviderAssemblies.GetDevartMySqlAssembly();

      Type typeMySqlDataAdapter = assemblyDevartMySql.GetType("Devart.Data.MySql.MySqlDataAdapter");

      {
        // Expression.New needs a public parameterless constructor, and it throws if GetType
        // returned null because the type was not found.
        var lambda = Expression.Lambda<Func<DbDataAdapter>>
        (
            Expression.New(typeMySqlDataAdapter)
        );

        DevartMySqlFactory = lambda.Compile();
      }
    }

    return DevartMySqlFactory();
  }
}
