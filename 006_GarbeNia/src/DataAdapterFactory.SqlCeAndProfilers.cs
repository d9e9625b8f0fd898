/*
 * Creates SQL Server CE adapters and wraps existing adapters in profiling adapters from two
 * optional libraries. Each method builds a constructor delegate by reflection on its first call
 * and caches it in its own static field. The wrap methods compile a lambda that passes the given
 * adapter straight to the wrapper's constructor, which takes a DbDataAdapter. So the result is a
 * new adapter around the one supplied, and the two wrappers can be nested by calling one with the
 * other's result.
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
  public static DbDataAdapter CreateSqlCeAdapter()
  {
    if (SqlCeFactory == null)
    {
      Assembly assemblySqlServerCe = ProviderAssemblies.GetSqlServerCeAssembly();

      Type typeSqlCeDataAdapter = assemblySqlServerCe.GetType("System.Data.SqlServerCe.SqlCeDataAdapter");

      {
        var lambda = Expression.Lambda<Func<DbDataAdapter>>
        (
            Expression.New(typeSqlCeDataAdapter)
        );

        SqlCeFactory = lambda.Compile();
      }
    }

    return SqlCeFactory();
  }

  /// <summary>
  /// Create data adapter.
  /// </summary>
  /// <param name="value">DbDataAdapter value.</param>
  /// <returns>DbDataAdapter object.</returns>
  public static DbDataAdapter WrapWithGlimpse(DbDataAdapter value)
  {
    if (GlimpseFactory == null)
    {
      ParameterExpression param;

      Assembly assemblyGlimpse = ProviderAssemblies.GetGlimpseAssembly();

      Type typeGlimpse = assemblyGlimpse.GetType("Glimpse.Ado.AlternateType.GlimpseDbDataAdapter");

      {
        param = Expression.Parameter(typeof(DbDataAdapter));

        // The same parameter expression is used both as the constructor argument and as the
        // lambda's parameter, so the delegate forwards its input unchanged.
        var lambda = Expression.Lambda<Func<DbDataAdapter, DbDataAdapter>>
        (
            Expression.New(typeGlimpse.GetConstructor(new[] { typeof(DbDataAdapter) }), param), param
        );

        GlimpseFactory = lambda.Compile();
      }
    }

    return GlimpseFactory(value);
  }

  /// <summary>
  /// Create data adapter.
  /// </summary>
  /// <param name="value">DbDataAdapter value.</param>
  /// <returns>DbDataAdapter object.</returns>
  public static DbDataAdapter WrapWithProfiler(DbDataAdapter value)
  {
    if (ProfilerFactory == null)
    {
      ParameterExpression param;

      Assembly assemblyProfiler = ProviderAssemblies.GetProfilerAssembly();

      Type typeEFProf = assemblyProfiler.GetType("HibernatingRhinos.Profiler.Appender.ProfiledDataAccess.ProfiledDbDataAdapter");

      {
        param = Expression.Parameter(typeof(DbDataAdapter));

        var lambda = Expression.Lambda<Func<DbDataAdapter, DbDataAdapter>>
        (
            Expression.New(typeEFProf.GetConstructor(new[] { typeof(DbDataAdapter) }), param), param
        );

        ProfilerFactory = lambda.Compile();
      }
    }

    // The wrapper never sees a null check here, so a null adapter is passed straight to the
    // profiler's constructor.
    return ProfilerFactory(value);
  }
}
