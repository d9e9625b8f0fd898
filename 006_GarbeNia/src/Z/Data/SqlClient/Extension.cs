namespace Z.Data.SqlClient
{
  using System.Data.Common;
  using System.Data.SqlClient;
  using System.Diagnostics.CodeAnalysis;
  using System.Reflection;
  using ReflectionHelpers;

  /// <summary>
  ///   Provides advanced function for wide range of purpose. This class doesn´t support all data providers (like
  ///   Linq.Provider) and
  ///   isn´t 100% portable but it use the same API than our standard extensions.
  /// </summary>
  [ExcludeFromCodeCoverage]
  public static class Extension
{
  /// <summary>
  /// Copies every parameter setting through the non-public SqlParameter.CopyTo, which has no public
  /// counterpart. If that method is missing at runtime, the lookup returns null and Invoke throws
  /// NullReferenceException.
  /// </summary>
  public static SqlParameter Clone(this SqlParameter @this)
  {
    var sqlParameterClone = new SqlParameter();

    typeof(SqlParameter)
      .GetMethodCore("CopyTo", BindingFlags.NonPublic | BindingFlags.Instance, null, new[] {typeof(DbParameter)},
        null)
      .Invoke(@this, new object[] {sqlParameterClone});

    return sqlParameterClone;
  }
  }
}
