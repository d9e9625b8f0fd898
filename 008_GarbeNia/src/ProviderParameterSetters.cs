/*
 * Sets provider-specific properties on DbParameter objects whose concrete types are reached only
 * through reflection: precision and scale, a UDT type name, a PostgreSQL data type name, or a
 * provider type enum. Each public method owns one or two static delegate fields. The first call
 * loads the provider assembly through AssemblyLoader and finds the property with
 * CoreExtensions.GetPropertyCore. It then builds an expression tree that casts the DbParameter to
 * the provider's parameter type and assigns the property, compiles it and stores the delegate.
 * Later calls only run the stored delegate, so the reflection and compile cost is paid once per
 * field. The SQL Server methods pick a branch on every call, based on whether the operation's
 * context reports Microsoft.Data.SqlClient.
 */
using System;
using System.Text;
using Z.EntityFramework.Extensions;
using System.Data.Common;
using System.Linq.Expressions;
using GarbeNia;

// ReSharper disable once CheckNamespace
internal class ProviderParameterSetters
{
    /// <summary>
    /// Compiled setter for the Microsoft.Data.SqlClient branch. It stays null until the first
    /// SetPrecisionScale call that takes that branch, and it then assigns Precision followed by
    /// Scale.
    /// </summary>
    private static Action<DbParameter, byte, byte> microsoftPrecisionScaleSetter = null;
    /// <summary>
    /// Matching setter for the System.Data.SqlClient branch. Each delegate casts to a different
    /// SqlParameter type, so the two are stored separately and one is never run on the other
    /// client's parameters.
    /// </summary>
    private static Action<DbParameter, byte, byte> systemPrecisionScaleSetter = null;
    /// <summary>
    /// Writes Precision and Scale on a SQL Server parameter without a compile-time reference to
    /// either client library. For example, a first call with precision 18 and scale 2 compiles the
    /// branch's delegate and then writes 18 and 2. A second call on the same branch skips straight
    /// to the delegate.
    /// </summary>
    public static void SetPrecisionScale(BulkOperation operation, DbParameter parameter, byte precision, byte scale)
    {
        // Only a result of exactly true selects the Microsoft client. False, or any other value
        // the comparison does not treat as true, falls to the System.Data.SqlClient branch.
        if (operation.Context.IsMicrosoftDataSqlClient(operation) == true)
        {
            if (microsoftPrecisionScaleSetter == null)
            {
                // The parameter type is resolved from the assembly that AssemblyLoader returns for
                // this operation. If that assembly has no type of this name, GetType yields null
                // and building the cast below throws.
                Type parameterType = AssemblyLoader.GetSqlClientAssembly(operation).GetType("Microsoft.Data.SqlClient.SqlParameter");
                System.Reflection.PropertyInfo precisionProperty = GarbeNia.Internal.CoreExtensions.GetPropertyCore(parameterType, "Precision");
                System.Reflection.PropertyInfo scaleProperty = GarbeNia.Internal.CoreExtensions.GetPropertyCore(parameterType, "Scale");
                // The delegate accepts the base DbParameter and casts inside the tree, so callers
                // can pass any DbParameter reference. A parameter whose concrete type is not this
                // SqlParameter fails with an InvalidCastException when the delegate runs, not when
                // it is built.
                ParameterExpression parameterExpression = System.Linq.Expressions.Expression.Parameter(typeof(DbParameter));
                UnaryExpression convertedParameter = System.Linq.Expressions.Expression.Convert(parameterExpression, parameterType);
                MemberExpression precisionMember = System.Linq.Expressions.Expression.Property(convertedParameter, precisionProperty);
                MemberExpression scaleMember = System.Linq.Expressions.Expression.Property(convertedParameter, scaleProperty);
                ParameterExpression precisionValue = System.Linq.Expressions.Expression.Parameter(typeof(byte));
                ParameterExpression scaleValue = System.Linq.Expressions.Expression.Parameter(typeof(byte));
                // The block writes Precision before Scale within a single delegate call. Both
                // inputs are bytes, matching the properties, so no conversion node is needed.
                microsoftPrecisionScaleSetter = System.Linq.Expressions.Expression.Lambda<Action<DbParameter, byte, byte>>(System.Linq.Expressions.Expression.Block(System.Linq.Expressions.Expression.Assign(precisionMember, precisionValue), System.Linq.Expressions.Expression.Assign(scaleMember, scaleValue)), parameterExpression, precisionValue, scaleValue).Compile();
            }
            // Runs on every call, including the first, after the cache check has guaranteed the
            // delegate exists.
            microsoftPrecisionScaleSetter(parameter, precision, scale);
        }
        else
        {
            if (systemPrecisionScaleSetter == null)
            {
                // Mirrors the Microsoft branch but names System.Data.SqlClient.SqlParameter. This
                // name must exist in the assembly the same loader call returns for this operation.
                Type parameterType = AssemblyLoader.GetSqlClientAssembly(operation).GetType("System.Data.SqlClient.SqlParameter");
                System.Reflection.PropertyInfo precisionProperty = GarbeNia.Internal.CoreExtensions.GetPropertyCore(parameterType, "Precision");
                System.Reflection.PropertyInfo scaleProperty = GarbeNia.Internal.CoreExtensions.GetPropertyCore(parameterType, "Scale");
                ParameterExpression parameterExpression = System.Linq.Expressions.Expression.Parameter(typeof(DbParameter));
                UnaryExpression convertedParameter = System.Linq.Expressions.Expression.Convert(parameterExpression, parameterType);
                MemberExpression precisionMember = System.Linq.Expressions.Expression.Property(convertedParameter, precisionProperty);
                MemberExpression scaleMember = System.Linq.Expressions.Expression.Property(convertedParameter, scaleProperty);
                ParameterExpression precisionValue = System.Linq.Expressions.Expression.Parameter(typeof(byte));
                ParameterExpression scaleValue = System.Linq.Expressions.Expression.Parameter(typeof(byte));
                // Stored once here, so every later call on this branch reuses the same compiled
                // assignment of Precision then Scale.
                systemPrecisionScaleSetter = System.Linq.Expressions.Expression.Lambda<Action<DbParameter, byte, byte>>(System.Linq.Expressions.Expression.Block(System.Linq.Expressions.Expression.Assign(precisionMember, precisionValue), System.Linq.Expressions.Expression.Assign(scaleMember, scaleValue)), parameterExpression, precisionValue, scaleValue).Compile();
            }
            systemPrecisionScaleSetter(parameter, precision, scale);
        }
    }
    /// <summary>
    /// Cached UdtTypeName setters, one per SQL Server client. Each takes the type name as a string,
    /// so the value needs no conversion inside the delegate.
    /// </summary>
    private static Action<DbParameter, string> microsoftUdtTypeNameSetter = null;
    private static Action<DbParameter, string> systemUdtTypeNameSetter = null;
    /// <summary>
    /// Assigns the UDT type name on a SQL Server parameter. It uses the same per-call client choice
    /// and one-time compile as SetPrecisionScale.
    /// </summary>
    public static void SetUdtTypeName(BulkOperation operation, DbParameter parameter, string udtTypeName)
    {
        if (operation.Context.IsMicrosoftDataSqlClient(operation) == true)
        {
            if (microsoftUdtTypeNameSetter == null)
            {
                Type parameterType = AssemblyLoader.GetSqlClientAssembly(operation).GetType("Microsoft.Data.SqlClient.SqlParameter");
                // The property is looked up on the runtime type of the parameter passed in this
                // first call, while the cast target comes from the loaded assembly. The compiled
                // delegate keeps this property for all later calls.
                System.Reflection.PropertyInfo udtProperty = GarbeNia.Internal.CoreExtensions.GetPropertyCore(parameter.GetType(), "UdtTypeName");
                ParameterExpression parameterExpression = System.Linq.Expressions.Expression.Parameter(typeof(DbParameter));
                UnaryExpression convertedParameter = System.Linq.Expressions.Expression.Convert(parameterExpression, parameterType);
                ParameterExpression valueExpression = System.Linq.Expressions.Expression.Parameter(typeof(string));
                microsoftUdtTypeNameSetter = System.Linq.Expressions.Expression.Lambda<Action<DbParameter, string>>(System.Linq.Expressions.Expression.Assign(System.Linq.Expressions.Expression.Property(convertedParameter, udtProperty), valueExpression), parameterExpression, valueExpression).Compile();
            }
            // The string is assigned unchanged, including null or empty values.
            microsoftUdtTypeNameSetter(parameter, udtTypeName);
        }
        else
        {
            if (systemUdtTypeNameSetter == null)
            {
                Type parameterType = AssemblyLoader.GetSqlClientAssembly(operation).GetType("System.Data.SqlClient.SqlParameter");
                System.Reflection.PropertyInfo udtProperty = GarbeNia.Internal.CoreExtensions.GetPropertyCore(parameter.GetType(), "UdtTypeName");
                // GetPropertyCore returning null means the parameter type exposes no UdtTypeName
                // property. The delegate is then never stored, so every later call on this branch
                // repeats the lookup and throws again.
                if (udtProperty == null) throw new Exception("Oops! Udt is not supported on this platform. System.Data.SqlClient v4.5 or greater must be used.");
                ParameterExpression parameterExpression = System.Linq.Expressions.Expression.Parameter(typeof(DbParameter));
                UnaryExpression convertedParameter = System.Linq.Expressions.Expression.Convert(parameterExpression, parameterType);
                ParameterExpression valueExpression = System.Linq.Expressions.Expression.Parameter(typeof(string));
                systemUdtTypeNameSetter = System.Linq.Expressions.Expression.Lambda<Action<DbParameter, string>>(System.Linq.Expressions.Expression.Assign(System.Linq.Expressions.Expression.Property(convertedParameter, udtProperty), valueExpression), parameterExpression, valueExpression).Compile();
            }
            // Reached only once the property was found and the delegate compiled.
            systemUdtTypeNameSetter(parameter, udtTypeName);
        }
    }
    /// <summary>
    /// Cached SqlDbType setters, one per SQL Server client. The value arrives as object and is
    /// converted inside the delegate to System.Data.SqlDbType.
    /// </summary>
    private static Action<DbParameter, object> microsoftSqlDbTypeSetter = null;
    private static Action<DbParameter, object> systemSqlDbTypeSetter = null;
    /// <summary>
    /// Sets SqlDbType on a SQL Server parameter. Taking object lets callers pass the enum value
    /// without the method being tied to a client-specific signature.
    /// </summary>
    public static void SetSqlDbType(BulkOperation operation, DbParameter parameter, object sqlDbType)
    {
        if (operation.Context.IsMicrosoftDataSqlClient(operation) == true)
        {
            if (microsoftSqlDbTypeSetter == null)
            {
                var assembly = AssemblyLoader.GetSqlClientAssembly(operation);
                // SqlDbType comes from System.Data in both branches, so only the parameter type
                // differs between them.
                Type enumType = typeof(System.Data.SqlDbType);
                Type parameterType = assembly.GetType("Microsoft.Data.SqlClient.SqlParameter");
                // Looked up on the first parameter's runtime type. The compiled delegate then
                // keeps that property for every later parameter handled by this branch.
                System.Reflection.PropertyInfo typeProperty = GarbeNia.Internal.CoreExtensions.GetPropertyCore(parameter.GetType(), "SqlDbType");
                ParameterExpression parameterExpression = System.Linq.Expressions.Expression.Parameter(typeof(DbParameter));
                UnaryExpression convertedParameter = System.Linq.Expressions.Expression.Convert(parameterExpression, parameterType);
                ParameterExpression valueExpression = System.Linq.Expressions.Expression.Parameter(typeof(object));
                // Converting object to the enum type unboxes the value. sqlDbType must therefore
                // be a boxed value that unboxes to SqlDbType, for example SqlDbType.Decimal passed
                // as object.
                UnaryExpression convertedValue = System.Linq.Expressions.Expression.Convert(valueExpression, enumType);
                microsoftSqlDbTypeSetter = System.Linq.Expressions.Expression.Lambda<Action<DbParameter, object>>(System.Linq.Expressions.Expression.Assign(System.Linq.Expressions.Expression.Property(convertedParameter, typeProperty), convertedValue), parameterExpression, valueExpression).Compile();
            }
            // Runs the cached assignment. A mismatched parameter or value surfaces here as a cast
            // failure from inside the delegate.
            microsoftSqlDbTypeSetter(parameter, sqlDbType);
        }
        else
        {
            if (systemSqlDbTypeSetter == null)
            {
                var assembly = AssemblyLoader.GetSqlClientAssembly(operation);
                // Same enum as the Microsoft branch, since SqlDbType belongs to System.Data and
                // not to either client assembly.
                Type enumType = typeof(System.Data.SqlDbType);
                Type parameterType = assembly.GetType("System.Data.SqlClient.SqlParameter");
                System.Reflection.PropertyInfo typeProperty = GarbeNia.Internal.CoreExtensions.GetPropertyCore(parameter.GetType(), "SqlDbType");
                ParameterExpression parameterExpression = System.Linq.Expressions.Expression.Parameter(typeof(DbParameter));
                UnaryExpression convertedParameter = System.Linq.Expressions.Expression.Convert(parameterExpression, parameterType);
                ParameterExpression valueExpression = System.Linq.Expressions.Expression.Parameter(typeof(object));
                UnaryExpression convertedValue = System.Linq.Expressions.Expression.Convert(valueExpression, enumType);
                systemSqlDbTypeSetter = System.Linq.Expressions.Expression.Lambda<Action<DbParameter, object>>(System.Linq.Expressions.Expression.Assign(System.Linq.Expressions.Expression.Property(convertedParameter, typeProperty), convertedValue), parameterExpression, valueExpression).Compile();
            }
            // Runs the System.Data.SqlClient delegate built above, or the one stored on an earlier
            // call.
            systemSqlDbTypeSetter(parameter, sqlDbType);
        }
    }
    /// <summary>
    /// Single cached setter for the Firebird provider. There is no branch choice, so one field is
    /// enough.
    /// </summary>
    private static Action<DbParameter, object> firebirdDbTypeSetter = null;
    /// <summary>
    /// Unlike the SQL Server methods, this takes no operation: the assembly comes from a
    /// parameterless loader call. dbType must be a boxed FbDbType value.
    /// </summary>
    public static void SetFirebirdDbType(DbParameter parameter, object dbType)
    {
        if (firebirdDbTypeSetter == null)
        {
            var assembly = AssemblyLoader.GetFirebirdAssembly();
            // The enum and the parameter type both come from the provider assembly, because
            // neither can be named at compile time. A value from a different assembly's enum will
            // not unbox to this type.
            Type enumType = assembly.GetType("FirebirdSql.Data.FirebirdClient.FbDbType");
            Type parameterType = assembly.GetType("FirebirdSql.Data.FirebirdClient.FbParameter");
            // The property is found on the first parameter's runtime type, and the delegate keeps
            // it for later calls.
            System.Reflection.PropertyInfo typeProperty = GarbeNia.Internal.CoreExtensions.GetPropertyCore(parameter.GetType(), "FbDbType");
            ParameterExpression parameterExpression = System.Linq.Expressions.Expression.Parameter(typeof(DbParameter));
            UnaryExpression convertedParameter = System.Linq.Expressions.Expression.Convert(parameterExpression, parameterType);
            ParameterExpression valueExpression = System.Linq.Expressions.Expression.Parameter(typeof(object));
            UnaryExpression convertedValue = System.Linq.Expressions.Expression.Convert(valueExpression, enumType);
            firebirdDbTypeSetter = System.Linq.Expressions.Expression.Lambda<Action<DbParameter, object>>(System.Linq.Expressions.Expression.Assign(System.Linq.Expressions.Expression.Property(convertedParameter, typeProperty), convertedValue), parameterExpression, valueExpression).Compile();
        }
        // Every call after the first goes straight here.
        firebirdDbTypeSetter(parameter, dbType);
    }
    /// <summary>
    /// Cached setter for MySql.Data parameters, built on the first SetMySqlDbType call.
    /// </summary>
    private static Action<DbParameter, object> mySqlDbTypeSetter = null;
    /// <summary>
    /// dbType must be a boxed MySqlDbType value from the MySql.Data assembly, since the delegate
    /// unboxes to that enum.
    /// </summary>
    public static void SetMySqlDbType(DbParameter parameter, object dbType)
    {
        if (mySqlDbTypeSetter == null)
        {
            var assembly = AssemblyLoader.GetMySqlDataAssembly();
            Type enumType = assembly.GetType("MySql.Data.MySqlClient.MySqlDbType");
            Type parameterType = assembly.GetType("MySql.Data.MySqlClient.MySqlParameter");
            // The property name matches the one MySqlConnector uses, but this delegate casts to
            // MySql.Data's parameter type, so the two are cached in separate fields.
            System.Reflection.PropertyInfo typeProperty = GarbeNia.Internal.CoreExtensions.GetPropertyCore(parameter.GetType(), "MySqlDbType");
            ParameterExpression parameterExpression = System.Linq.Expressions.Expression.Parameter(typeof(DbParameter));
            UnaryExpression convertedParameter = System.Linq.Expressions.Expression.Convert(parameterExpression, parameterType);
            ParameterExpression valueExpression = System.Linq.Expressions.Expression.Parameter(typeof(object));
            UnaryExpression convertedValue = System.Linq.Expressions.Expression.Convert(valueExpression, enumType);
            mySqlDbTypeSetter = System.Linq.Expressions.Expression.Lambda<Action<DbParameter, object>>(System.Linq.Expressions.Expression.Assign(System.Linq.Expressions.Expression.Property(convertedParameter, typeProperty), convertedValue), parameterExpression, valueExpression).Compile();
        }
        mySqlDbTypeSetter(parameter, dbType);
    }
    /// <summary>
    /// Cached setter for the Devart MySQL provider, whose type property is named MySqlType rather
    /// than MySqlDbType.
    /// </summary>
    private static Action<DbParameter, object> devartMySqlTypeSetter = null;
    /// <summary>
    /// dbType must unbox to the MySqlType enum in the Devart assembly returned by the loader.
    /// </summary>
    public static void SetDevartMySqlType(DbParameter parameter, object dbType)
    {
        if (devartMySqlTypeSetter == null)
        {
            var assembly = AssemblyLoader.GetDevartMySqlAssembly();
            Type enumType = assembly.GetType("Devart.Data.MySql.MySqlType");
            Type parameterType = assembly.GetType("Devart.Data.MySql.MySqlParameter");
            System.Reflection.PropertyInfo typeProperty = GarbeNia.Internal.CoreExtensions.GetPropertyCore(parameter.GetType(), "MySqlType");
            ParameterExpression parameterExpression = System.Linq.Expressions.Expression.Parameter(typeof(DbParameter));
            UnaryExpression convertedParameter = System.Linq.Expressions.Expression.Convert(parameterExpression, parameterType);
            ParameterExpression valueExpression = System.Linq.Expressions.Expression.Parameter(typeof(object));
            UnaryExpression convertedValue = System.Linq.Expressions.Expression.Convert(valueExpression, enumType);
            devartMySqlTypeSetter = System.Linq.Expressions.Expression.Lambda<Action<DbParameter, object>>(System.Linq.Expressions.Expression.Assign(System.Linq.Expressions.Expression.Property(convertedParameter, typeProperty), convertedValue), parameterExpression, valueExpression).Compile();
        }
        // Runs the cached delegate, which casts the parameter to the Devart MySqlParameter type.
        devartMySqlTypeSetter(parameter, dbType);
    }
    /// <summary>
    /// Cached setter for MySqlConnector parameters. It stays separate from mySqlDbTypeSetter
    /// because the enum and parameter types live in a different assembly and namespace.
    /// </summary>
    private static Action<DbParameter, object> mySqlConnectorDbTypeSetter = null;
    public static void SetMySqlConnectorDbType(DbParameter parameter, object dbType)
    {
        if (mySqlConnectorDbTypeSetter == null)
        {
            var assembly = AssemblyLoader.GetMySqlConnectorAssembly();
            // These types sit directly in the MySqlConnector namespace, unlike MySql.Data's
            // MySql.Data.MySqlClient namespace.
            Type enumType = assembly.GetType("MySqlConnector.MySqlDbType");
            Type parameterType = assembly.GetType("MySqlConnector.MySqlParameter");
            System.Reflection.PropertyInfo typeProperty = GarbeNia.Internal.CoreExtensions.GetPropertyCore(parameter.GetType(), "MySqlDbType");
            ParameterExpression parameterExpression = System.Linq.Expressions.Expression.Parameter(typeof(DbParameter));
            UnaryExpression convertedParameter = System.Linq.Expressions.Expression.Convert(parameterExpression, parameterType);
            ParameterExpression valueExpression = System.Linq.Expressions.Expression.Parameter(typeof(object));
            UnaryExpression convertedValue = System.Linq.Expressions.Expression.Convert(valueExpression, enumType);
            mySqlConnectorDbTypeSetter = System.Linq.Expressions.Expression.Lambda<Action<DbParameter, object>>(System.Linq.Expressions.Expression.Assign(System.Linq.Expressions.Expression.Property(convertedParameter, typeProperty), convertedValue), parameterExpression, valueExpression).Compile();
        }
        // Runs the cached assignment of MySqlDbType on a MySqlConnector parameter.
        mySqlConnectorDbTypeSetter(parameter, dbType);
    }
    /// <summary>
    /// Cached NpgsqlDbType setter, built once from the assembly returned by GetNpgsqlAssembly.
    /// </summary>
    private static Action<DbParameter, object> npgsqlDbTypeSetter = null;
    public static void SetNpgsqlDbType(DbParameter parameter, object dbType)
    {
        if (npgsqlDbTypeSetter == null)
        {
            var assembly = AssemblyLoader.GetNpgsqlAssembly();
            // The enum sits in the NpgsqlTypes namespace but is resolved from the same assembly as
            // the parameter type.
            Type enumType = assembly.GetType("NpgsqlTypes.NpgsqlDbType");
            Type parameterType = assembly.GetType("Npgsql.NpgsqlParameter");
            System.Reflection.PropertyInfo typeProperty = GarbeNia.Internal.CoreExtensions.GetPropertyCore(parameter.GetType(), "NpgsqlDbType");
            ParameterExpression parameterExpression = System.Linq.Expressions.Expression.Parameter(typeof(DbParameter));
            UnaryExpression convertedParameter = System.Linq.Expressions.Expression.Convert(parameterExpression, parameterType);
            ParameterExpression valueExpression = System.Linq.Expressions.Expression.Parameter(typeof(object));
            UnaryExpression convertedValue = System.Linq.Expressions.Expression.Convert(valueExpression, enumType);
            npgsqlDbTypeSetter = System.Linq.Expressions.Expression.Lambda<Action<DbParameter, object>>(System.Linq.Expressions.Expression.Assign(System.Linq.Expressions.Expression.Property(convertedParameter, typeProperty), convertedValue), parameterExpression, valueExpression).Compile();
        }
        // dbType must unbox to NpgsqlTypes.NpgsqlDbType, or the delegate throws here.
        npgsqlDbTypeSetter(parameter, dbType);
    }
    /// <summary>
    /// Separate Npgsql setter for the string DataTypeName property. It shares the assembly with
    /// SetNpgsqlDbType, but its cast and assignment are compiled on their own.
    /// </summary>
    private static Action<DbParameter, string> npgsqlDataTypeNameSetter = null;
    /// <summary>
    /// Writes a PostgreSQL type name as a string. No enum conversion is involved, so the value is
    /// assigned as given.
    /// </summary>
    public static void SetNpgsqlDataTypeName(DbParameter parameter, string dataTypeName)
    {
        if (npgsqlDataTypeNameSetter == null)
        {
            Type parameterType = AssemblyLoader.GetNpgsqlAssembly().GetType("Npgsql.NpgsqlParameter");
            // The property is looked up on the first call's parameter type, and later calls reuse
            // that lookup through the compiled delegate.
            System.Reflection.PropertyInfo nameProperty = GarbeNia.Internal.CoreExtensions.GetPropertyCore(parameter.GetType(), "DataTypeName");
            ParameterExpression parameterExpression = System.Linq.Expressions.Expression.Parameter(typeof(DbParameter));
            UnaryExpression convertedParameter = System.Linq.Expressions.Expression.Convert(parameterExpression, parameterType);
            ParameterExpression valueExpression = System.Linq.Expressions.Expression.Parameter(typeof(string));
            npgsqlDataTypeNameSetter = System.Linq.Expressions.Expression.Lambda<Action<DbParameter, string>>(System.Linq.Expressions.Expression.Assign(System.Linq.Expressions.Expression.Property(convertedParameter, nameProperty), valueExpression), parameterExpression, valueExpression).Compile();
        }
        npgsqlDataTypeNameSetter(parameter, dataTypeName);
    }
    /// <summary>
    /// Cached setter for the Devart PostgreSQL provider, which names its type property PgSqlType.
    /// </summary>
    private static Action<DbParameter, object> devartPgSqlTypeSetter = null;
    /// <summary>
    /// dbType must unbox to Devart.Data.PostgreSql.PgSqlType from the loaded assembly.
    /// </summary>
    public static void SetDevartPgSqlType(DbParameter parameter, object dbType)
    {
        if (devartPgSqlTypeSetter == null)
        {
            var assembly = AssemblyLoader.GetDevartPostgreSqlAssembly();
            Type enumType = assembly.GetType("Devart.Data.PostgreSql.PgSqlType");
            Type parameterType = assembly.GetType("Devart.Data.PostgreSql.PgSqlParameter");
            System.Reflection.PropertyInfo typeProperty = GarbeNia.Internal.CoreExtensions.GetPropertyCore(parameter.GetType(), "PgSqlType");
            ParameterExpression parameterExpression = System.Linq.Expressions.Expression.Parameter(typeof(DbParameter));
            UnaryExpression convertedParameter = System.Linq.Expressions.Expression.Convert(parameterExpression, parameterType);
            ParameterExpression valueExpression = System.Linq.Expressions.Expression.Parameter(typeof(object));
            UnaryExpression convertedValue = System.Linq.Expressions.Expression.Convert(valueExpression, enumType);
            devartPgSqlTypeSetter = System.Linq.Expressions.Expression.Lambda<Action<DbParameter, object>>(System.Linq.Expressions.Expression.Assign(System.Linq.Expressions.Expression.Property(convertedParameter, typeProperty), convertedValue), parameterExpression, valueExpression).Compile();
        }
        devartPgSqlTypeSetter(parameter, dbType);
    }
    /// <summary>
    /// Cached setter for the unmanaged Oracle provider, in the Oracle.DataAccess.Client namespace.
    /// </summary>
    private static Action<DbParameter, object> oracleDbTypeSetter = null;
    /// <summary>
    /// dbType must unbox to that namespace's OracleDbType. The managed provider's enum of the same
    /// simple name is a different type.
    /// </summary>
    public static void SetOracleDbType(DbParameter parameter, object dbType)
    {
        if (oracleDbTypeSetter == null)
        {
            var assembly = AssemblyLoader.GetOracleDataAccessAssembly();
            Type enumType = assembly.GetType("Oracle.DataAccess.Client.OracleDbType");
            Type parameterType = assembly.GetType("Oracle.DataAccess.Client.OracleParameter");
            System.Reflection.PropertyInfo typeProperty = GarbeNia.Internal.CoreExtensions.GetPropertyCore(parameter.GetType(), "OracleDbType");
            ParameterExpression parameterExpression = System.Linq.Expressions.Expression.Parameter(typeof(DbParameter));
            UnaryExpression convertedParameter = System.Linq.Expressions.Expression.Convert(parameterExpression, parameterType);
            ParameterExpression valueExpression = System.Linq.Expressions.Expression.Parameter(typeof(object));
            UnaryExpression convertedValue = System.Linq.Expressions.Expression.Convert(valueExpression, enumType);
            oracleDbTypeSetter = System.Linq.Expressions.Expression.Lambda<Action<DbParameter, object>>(System.Linq.Expressions.Expression.Assign(System.Linq.Expressions.Expression.Property(convertedParameter, typeProperty), convertedValue), parameterExpression, valueExpression).Compile();
        }
        oracleDbTypeSetter(parameter, dbType);
    }
    /// <summary>
    /// Cached setter for the managed Oracle provider. It is kept apart from oracleDbTypeSetter
    /// because its enum and parameter types come from a different assembly and namespace.
    /// </summary>
    private static Action<DbParameter, object> oracleManagedDbTypeSetter = null;
    public static void SetOracleManagedDbType(DbParameter parameter, object dbType)
    {
        if (oracleManagedDbTypeSetter == null)
        {
            // Loaded through its own AssemblyLoader method. Each Oracle provider therefore
            // resolves its types from its own assembly.
            var assembly = AssemblyLoader.GetOracleManagedDataAccessAssembly();
            Type enumType = assembly.GetType("Oracle.ManagedDataAccess.Client.OracleDbType");
            Type parameterType = assembly.GetType("Oracle.ManagedDataAccess.Client.OracleParameter");
            System.Reflection.PropertyInfo typeProperty = GarbeNia.Internal.CoreExtensions.GetPropertyCore(parameter.GetType(), "OracleDbType");
            ParameterExpression parameterExpression = System.Linq.Expressions.Expression.Parameter(typeof(DbParameter));
            UnaryExpression convertedParameter = System.Linq.Expressions.Expression.Convert(parameterExpression, parameterType);
            ParameterExpression valueExpression = System.Linq.Expressions.Expression.Parameter(typeof(object));
            UnaryExpression convertedValue = System.Linq.Expressions.Expression.Convert(valueExpression, enumType);
            oracleManagedDbTypeSetter = System.Linq.Expressions.Expression.Lambda<Action<DbParameter, object>>(System.Linq.Expressions.Expression.Assign(System.Linq.Expressions.Expression.Property(convertedParameter, typeProperty), convertedValue), parameterExpression, valueExpression).Compile();
        }
        // Runs the cached delegate, which casts to
        // Oracle.ManagedDataAccess.Client.OracleParameter.
        oracleManagedDbTypeSetter(parameter, dbType);
    }
    /// <summary>
    /// Cached setter for the Devart Oracle provider, the third OracleDbType setter in this class,
    /// each bound to a different assembly.
    /// </summary>
    private static Action<DbParameter, object> devartOracleDbTypeSetter = null;
    /// <summary>
    /// dbType must unbox to Devart.Data.Oracle.OracleDbType. Values from either other Oracle
    /// provider's enum are distinct types.
    /// </summary>
    public static void SetDevartOracleDbType(DbParameter parameter, object dbType)
    {
        if (devartOracleDbTypeSetter == null)
        {
            var assembly = AssemblyLoader.GetDevartOracleAssembly();
            Type enumType = assembly.GetType("Devart.Data.Oracle.OracleDbType");
            Type parameterType = assembly.GetType("Devart.Data.Oracle.OracleParameter");
            System.Reflection.PropertyInfo typeProperty = GarbeNia.Internal.CoreExtensions.GetPropertyCore(parameter.GetType(), "OracleDbType");
            ParameterExpression parameterExpression = System.Linq.Expressions.Expression.Parameter(typeof(DbParameter));
            UnaryExpression convertedParameter = System.Linq.Expressions.Expression.Convert(parameterExpression, parameterType);
            ParameterExpression valueExpression = System.Linq.Expressions.Expression.Parameter(typeof(object));
            UnaryExpression convertedValue = System.Linq.Expressions.Expression.Convert(valueExpression, enumType);
            devartOracleDbTypeSetter = System.Linq.Expressions.Expression.Lambda<Action<DbParameter, object>>(System.Linq.Expressions.Expression.Assign(System.Linq.Expressions.Expression.Property(convertedParameter, typeProperty), convertedValue), parameterExpression, valueExpression).Compile();
        }
        // Every call after the first reaches here directly, reusing the compiled cast and
        // assignment.
        devartOracleDbTypeSetter(parameter, dbType);
    }
}
