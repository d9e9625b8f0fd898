/*
 * Sets the provider-specific type property of a DbParameter, such as FbDbType or NpgsqlDbType,
 * without a compile-time reference to the provider. On its first call each setter takes the loaded
 * provider assembly from ProviderAssemblies and finds the provider's enum and parameter types by
 * full name. It then builds an expression tree equivalent to (p, v) =>
 * ((ProviderParameter)p).TypeProperty = (ProviderEnum)v, compiles it and caches it in a static
 * field. Later calls only invoke the cached delegate. The seven setters share this shape and
 * differ only in the assembly, the type names and the property name.
 */
using System;
using System.Data.Common;
using System.Linq.Expressions;
using ReflectionHelpers;

internal class ProviderParameterSetters
{
    /// <summary>
    /// One cached delegate per provider; each is null until the matching setter first runs and is
    /// never reset.
    /// </summary>
    private static Action<DbParameter, object> _setMySqlDbType;
    private static Action<DbParameter, object> _setDevartMySqlType;
    private static Action<DbParameter, object> _setNpgsqlDbType;
    private static Action<DbParameter, object> _setOracleDbType;
    private static Action<DbParameter, object> _setOracleManagedDbType;
    private static Action<DbParameter, object> _setDevartOracleDbType;
    private static Action<DbParameter, object> _setFirebirdDbType;

    /// <summary>
    /// If the Firebird assembly is not loaded, the assembly is null and GetType throws
    /// NullReferenceException. The field stays null, so the next call tries the whole build again.
    /// </summary>
    public static void SetFirebirdDbType(DbParameter instance, object value)
    {
        if (_setFirebirdDbType == null)
        {
            var type = ProviderAssemblies.GetFirebirdAssembly();
            var typeEnum = type.GetType("FirebirdSql.Data.FirebirdClient.FbDbType");
            var typeObj = type.GetType("FirebirdSql.Data.FirebirdClient.FbParameter");

            var exInstance = Expression.Parameter(typeof(DbParameter));
            var exValue = Expression.Parameter(typeof(object));

            // Casting the DbParameter to FbParameter throws InvalidCastException at call time if a
            // parameter from another provider is passed.
            var exFbParameter = Expression.Convert(exInstance, typeObj);
            // Converting object to an enum is an unboxing conversion, so value must be a boxed
            // provider enum value; null throws when unboxed.
            var exDbType = Expression.Convert(exValue, typeEnum);

            // The property is looked up on the runtime type of this first instance rather than on
            // typeObj, and the compiled delegate keeps it for every later call.
            var propine = instance.GetType().GetPropertyCore("FbDbType");
            var exBody = Expression.Assign(Expression.Property(exFbParameter, propine), exDbType);

            // The two parameter expressions passed here must be the same objects used in the body,
            // or Compile fails with unbound parameters.
            var exLambda = Expression.Lambda<Action<DbParameter, object>>(exBody, exInstance, exValue);
            _setFirebirdDbType = exLambda.Compile();
        }

        _setFirebirdDbType(instance, value);
    }
    
    /// <summary>
    /// Same build as SetFirebirdDbType against MySql.Data, assigning MySqlParameter.MySqlDbType.
    /// </summary>
    public static void SetMySqlDbType(DbParameter instance, object value)
    {
        if (_setMySqlDbType == null)
        {
            var type = ProviderAssemblies.GetMySqlAssembly();
            var typeEnum = type.GetType("MySql.Data.MySqlClient.MySqlDbType");
            var typeObj = type.GetType("MySql.Data.MySqlClient.MySqlParameter");

            var exInstance = Expression.Parameter(typeof(DbParameter));
            var exValue = Expression.Parameter(typeof(object));

            var exMySqlParameter = Expression.Convert(exInstance, typeObj);
            var exDbType = Expression.Convert(exValue, typeEnum);

            var propine = instance.GetType().GetPropertyCore("MySqlDbType");
            var exBody = Expression.Assign(Expression.Property(exMySqlParameter, propine), exDbType);

            var exLambda = Expression.Lambda<Action<DbParameter, object>>(exBody, exInstance, exValue);
            _setMySqlDbType = exLambda.Compile();
        }

        _setMySqlDbType(instance, value);
    }
    
    /// <summary>
    /// Devart's MySQL provider names both its enum and its property MySqlType, not MySqlDbType, so
    /// this setter is separate from SetMySqlDbType.
    /// </summary>
    public static void SetDevartMySqlType(DbParameter instance, object value)
    {
        if (_setDevartMySqlType == null)
        {
            var type = ProviderAssemblies.GetDevartMySqlAssembly();
            var typeEnum = type.GetType("Devart.Data.MySql.MySqlType");
            var typeObj = type.GetType("Devart.Data.MySql.MySqlParameter");

            var exInstance = Expression.Parameter(typeof(DbParameter));
            var exValue = Expression.Parameter(typeof(object));

            var exMySqlParameter = Expression.Convert(exInstance, typeObj);
            var exDbType = Expression.Convert(exValue, typeEnum);

            var propine = instance.GetType().GetPropertyCore("MySqlType");
            var exBody = Expression.Assign(Expression.Property(exMySqlParameter, propine), exDbType);

            var exLambda = Expression.Lambda<Action<DbParameter, object>>(exBody, exInstance, exValue);
            _setDevartMySqlType = exLambda.Compile();
        }

        _setDevartMySqlType(instance, value);
    }

    /// <summary>
    /// Npgsql keeps its enum in the NpgsqlTypes namespace while the parameter type sits in Npgsql,
    /// so the two GetType calls use different namespaces.
    /// </summary>
    public static void SetNpgsqlDbType(DbParameter instance, object value)
    {
        if (_setNpgsqlDbType == null)
        {
            var type = ProviderAssemblies.GetNpgsqlAssembly();
            var typeEnum = type.GetType("NpgsqlTypes.NpgsqlDbType");
            var typeObj = type.GetType("Npgsql.NpgsqlParameter");

            var exInstance = Expression.Parameter(typeof(DbParameter));
            var exValue = Expression.Parameter(typeof(object));

            var exNpgsqlParameter = Expression.Convert(exInstance, typeObj);
            var exDbType = Expression.Convert(exValue, typeEnum);

            var propine = instance.GetType().GetPropertyCore("NpgsqlDbType");
            var exBody = Expression.Assign(Expression.Property(exNpgsqlParameter, propine), exDbType);

            var exLambda = Expression.Lambda<Action<DbParameter, object>>(exBody, exInstance, exValue);
            _setNpgsqlDbType = exLambda.Compile();
        }

        _setNpgsqlDbType(instance, value);
    }

    /// <summary>
    /// The three Oracle setters all assign a property called OracleDbType, but each casts to a
    /// different provider's OracleParameter, so each keeps its own cached delegate.
    /// </summary>
    public static void SetOracleDbType(DbParameter instance, object value)
    {
        if (_setOracleDbType == null)
        {
            // Oracle.DataAccess is found with FirstOrDefault, so when several are loaded the first
            // match supplies these types.
            var type = ProviderAssemblies.GetOracleDataAccessAssembly();
            var typeEnum = type.GetType("Oracle.DataAccess.Client.OracleDbType");
            var typeObj = type.GetType("Oracle.DataAccess.Client.OracleParameter");

            var exInstance = Expression.Parameter(typeof(DbParameter));
            var exValue = Expression.Parameter(typeof(object));

            var exOracleParameter = Expression.Convert(exInstance, typeObj);
            var exDbType = Expression.Convert(exValue, typeEnum);

            var propine = instance.GetType().GetPropertyCore("OracleDbType");
            var exBody = Expression.Assign(Expression.Property(exOracleParameter, propine), exDbType);

            var exLambda = Expression.Lambda<Action<DbParameter, object>>(exBody, exInstance, exValue);
            _setOracleDbType = exLambda.Compile();
        }

        _setOracleDbType(instance, value);
    }

    /// <summary>
    /// Devart's Oracle types live directly in Devart.Data.Oracle, without a Client namespace.
    /// </summary>
    public static void SetDevartOracleDbType(DbParameter instance, object value)
    {
        if (_setDevartOracleDbType == null)
        {
            var type = ProviderAssemblies.GetDevartOracleAssembly();
            var typeEnum = type.GetType("Devart.Data.Oracle.OracleDbType");
            var typeObj = type.GetType("Devart.Data.Oracle.OracleParameter");

            var exInstance = Expression.Parameter(typeof(DbParameter));
            var exValue = Expression.Parameter(typeof(object));

            var exOracleParameter = Expression.Convert(exInstance, typeObj);
            var exDbType = Expression.Convert(exValue, typeEnum);

            var propine = instance.GetType().GetPropertyCore("OracleDbType");
            var exBody = Expression.Assign(Expression.Property(exOracleParameter, propine), exDbType);

            var exLambda = Expression.Lambda<Action<DbParameter, object>>(exBody, exInstance, exValue);
            _setDevartOracleDbType = exLambda.Compile();
        }

        _setDevartOracleDbType(instance, value);
    }

    /// <summary>
    /// Uses the managed Oracle client, which ProviderAssemblies also finds with FirstOrDefault.
    /// </summary>
    public static void SetOracleManagedDbType(DbParameter instance, object value)
    {
        if (_setOracleManagedDbType == null)
        {
            var type = ProviderAssemblies.GetOracleManagedAssembly();
            var typeEnum = type.GetType("Oracle.ManagedDataAccess.Client.OracleDbType");
            var typeObj = type.GetType("Oracle.ManagedDataAccess.Client.OracleParameter");

            var exInstance = Expression.Parameter(typeof(DbParameter));
            var exValue = Expression.Parameter(typeof(object));

            var exOracleParameter = Expression.Convert(exInstance, typeObj);
            var exDbType = Expression.Convert(exValue, typeEnum);

            var propine = instance.GetType().GetPropertyCore("OracleDbType");
            var exBody = Expression.Assign(Expression.Property(exOracleParameter, propine), exDbType);

            var exLambda = Expression.Lambda<Action<DbParameter, object>>(exBody, exInstance, exValue);
            _setOracleManagedDbType = exLambda.Compile();
        }

        // Every call after the first skips reflection and runs only the compiled cast-and-assign.
        _setOracleManagedDbType(instance, value);
    }
}
