/*
 * Sets provider-specific properties (decimal precision and scale, UDT type name, and native type
 * enums) on DbParameter instances whose concrete types come from provider assemblies located at
 * run time rather than referenced at compile time. Each public method builds, on its first call,
 * an expression tree that casts the incoming DbParameter to the provider's parameter type and
 * assigns one property, compiles it to a delegate, and keeps it in a static field that later calls
 * reuse. The SQL Server methods hold two delegates each and pick between the
 * Microsoft.Data.SqlClient and System.Data.SqlClient parameter types by asking the operation's
 * context. The other providers hold one delegate each, and no setter depends on another, so they
 * may be called in any order.
 */
using GarbeNia;
using GarbeNia.Internal;
using System;
using System.Data;
using System.Data.Common;
using System.Linq.Expressions;
using System.Reflection;

/// <summary>
/// Static holder of compiled property setters, one lazily filled field per provider property,
/// shared by every caller in the process.
/// </summary>
internal class ProviderParameterBinders
{
    #region SQL Server

    /// <summary>
    /// Compiled setter for Microsoft.Data.SqlClient parameters. It stays null until the first call
    /// takes that branch, then is reused for every later call on that branch.
    /// </summary>
    private static Action<DbParameter, byte, byte> sqlserverPpsSetter;
    /// <summary>
    /// Counterpart of the field above for System.Data.SqlClient parameters, filled only when the
    /// context reports that the Microsoft client is not in use.
    /// </summary>
    private static Action<DbParameter, byte, byte> sqlserverPpsV45Setter;

    /// <summary>
    /// Sets both Precision and Scale through one compiled delegate whose block holds two
    /// assignments, so each call performs a single cast-and-assign without reflection once the
    /// delegate exists.
    /// </summary>
    public static void SetSqlDecimalParameter(BulkOperation operation, DbParameter instance, byte scale, byte precision)
    {
        // The context answers this per call, but each branch caches its own delegate, so a process
        // that uses both clients ends up holding both setters.
        if (operation.Context.UsesMicrosoftSqlClient(operation))
        {
            if (sqlserverPpsSetter == null)
            {
                // GetType returns null when the name is not found in the located assembly, and the
                // expression building below then throws. Because the field is still null, the next
                // call retries the whole build.
                Type parameterType = ProviderAssemblyLocator.GetSqlClientAssembly(operation).GetType("Microsoft.Data.SqlClient.SqlParameter");
                // Property metadata is taken from the provider parameter type itself, so the
                // assignments below bind to that type's setters and not to DbParameter's.
                PropertyInfo properyInfo1 = parameterType.GetPropertyCore("Precision");
                PropertyInfo properyInfo0 = parameterType.GetPropertyCore("Scale");
                // Lambda inputs are the parameter typed as DbParameter, then two bytes, matching
                // the Action signature stored in the field.
                ParameterExpression parameter = Expression.Parameter(typeof(DbParameter));
                ParameterExpression parameterInfo0 = Expression.Parameter(typeof(byte));
                ParameterExpression parameterInfo1 = Expression.Parameter(typeof(byte));

                // Expression.Convert compiles to a cast. An instance that is not this provider's
                // parameter type fails with an InvalidCastException when the delegate runs, not
                // while it is built.
                MemberExpression expression0 = Expression.Property(Expression.Convert(parameter, parameterType), properyInfo1);
                MemberExpression expression1 = Expression.Property(Expression.Convert(parameter, parameterType), properyInfo0);

                // The block runs its two assignments in order. Compile happens once per branch,
                // and the field then short-circuits the null check on later calls.
                sqlserverPpsSetter = Expression.Lambda<Action<DbParameter, byte, byte>>(Expression.Block(Expression.Assign(expression0, parameterInfo0), Expression.Assign(expression1, parameterInfo1)), parameter, parameterInfo0, parameterInfo1).Compile();
            }

            // Arguments pass positionally to the lambda parameters in the order they were declared
            // above.
            sqlserverPpsSetter(instance, scale, precision);
        }
        else
        {
            if (sqlserverPpsV45Setter == null)
            {
                // Same construction as the Microsoft branch, but resolving the
                // System.Data.SqlClient parameter type from whichever assembly the locator returns
                // for this operation.
                Type parameterType = ProviderAssemblyLocator.GetSqlClientAssembly(operation).GetType("System.Data.SqlClient.SqlParameter");
                PropertyInfo properyInfo1 = parameterType.GetPropertyCore("Precision");
                PropertyInfo properyInfo0 = parameterType.GetPropertyCore("Scale");
                ParameterExpression parameter = Expression.Parameter(typeof(DbParameter));
                ParameterExpression parameterInfo0 = Expression.Parameter(typeof(byte));
                ParameterExpression parameterInfo1 = Expression.Parameter(typeof(byte));

                MemberExpression expression0 = Expression.Property(Expression.Convert(parameter, parameterType), properyInfo1);
                MemberExpression expression1 = Expression.Property(Expression.Convert(parameter, parameterType), properyInfo0);

                sqlserverPpsV45Setter = Expression.Lambda<Action<DbParameter, byte, byte>>(Expression.Block(Expression.Assign(expression0, parameterInfo0), Expression.Assign(expression1, parameterInfo1)), parameter, parameterInfo0, parameterInfo1).Compile();
            }

            sqlserverPpsV45Setter(instance, scale, precision);
        }
    }

    /// <summary>
    /// Cached UdtTypeName setter for Microsoft.Data.SqlClient parameters.
    /// </summary>
    private static Action<DbParameter, string> sqlserverUtyvantSetter;
    /// <summary>
    /// Cached UdtTypeName setter for System.Data.SqlClient parameters.
    /// </summary>
    private static Action<DbParameter, string> sqlserverUtyvantV45Setter;

    /// <summary>
    /// Assigns the user-defined type name on a SQL Server parameter through a compiled string
    /// setter, choosing the cache by the same client test as the decimal setter.
    /// </summary>
    public static void SetSqlUdtTypeName(BulkOperation operation, DbParameter instance, string value)
    {
        if (operation.Context.UsesMicrosoftSqlClient(operation))
        {
            if (sqlserverUtyvantSetter == null)
            {
                Type parameterType = ProviderAssemblyLocator.GetSqlClientAssembly(operation).GetType("Microsoft.Data.SqlClient.SqlParameter");

                // The property is looked up on the runtime type of the first instance passed in,
                // not on parameterType. Expression.Property accepts it because the instance is
                // expected to be that parameter type, so the cast below matches the declaring
                // type.
                PropertyInfo properyInfo0 = GarbeNia.Internal.CoreExtensions.GetPropertyCore(instance.GetType(), "UdtTypeName");

                ParameterExpression parameter = Expression.Parameter(typeof(DbParameter));
                ParameterExpression parameterInfo0 = Expression.Parameter(typeof(string));

                MemberExpression expression0 = Expression.Property(Expression.Convert(parameter, parameterType), properyInfo0);

                sqlserverUtyvantSetter = Expression.Lambda<Action<DbParameter, string>>(Expression.Assign(expression0, parameterInfo0), parameter, parameterInfo0).Compile();
            }

            // Once compiled, the delegate is reused even for later instances, since the cache is
            // not keyed by instance type.
            sqlserverUtyvantSetter(instance, value);
        }
        else
        {
            if (sqlserverUtyvantV45Setter == null)
            {
                Type parameterType = ProviderAssemblyLocator.GetSqlClientAssembly(operation).GetType("System.Data.SqlClient.SqlParameter");

                // Older System.Data.SqlClient parameter types may not expose UdtTypeName, so the
                // lookup can come back null on this branch.
                PropertyInfo properyInfo0 = GarbeNia.Internal.CoreExtensions.GetPropertyCore(instance.GetType(), "UdtTypeName");
                // Failing with an explicit message here replaces the less descriptive argument
                // error Expression.Property would raise for a null PropertyInfo. The cache stays
                // empty, so every call repeats the lookup and throws again.
                if (properyInfo0 == null)
                {
                    throw new Exception("Oops! Udt is not supported on this platform. System.Data.SqlClient v4.5 or greater must be used.");
                }

                ParameterExpression parameter = Expression.Parameter(typeof(DbParameter));
                ParameterExpression parameterInfo0 = Expression.Parameter(typeof(string));

                MemberExpression expression0 = Expression.Property(Expression.Convert(parameter, parameterType), properyInfo0);

                sqlserverUtyvantV45Setter = Expression.Lambda<Action<DbParameter, string>>(Expression.Assign(expression0, parameterInfo0), parameter, parameterInfo0).Compile();
            }

            sqlserverUtyvantV45Setter(instance, value);
        }
    }

    /// <summary>
    /// Cached SqlDbType setter for Microsoft.Data.SqlClient parameters, taking the enum value boxed
    /// as object.
    /// </summary>
    private static Action<DbParameter, object> sqlserverStypeSetter;
    /// <summary>
    /// Cached SqlDbType setter for System.Data.SqlClient parameters.
    /// </summary>
    private static Action<DbParameter, object> sqlserverStypeV45Setter;

    /// <summary>
    /// Assigns SqlDbType on a SQL Server parameter. The value arrives as object so callers need no
    /// compile-time reference to the provider type, and the delegate unboxes it.
    /// </summary>
    public static void SetSqlDbType(BulkOperation operation, DbParameter instance, object value)
    {
        if (operation.Context.UsesMicrosoftSqlClient(operation))
        {
            if (sqlserverStypeSetter == null)
            {
                System.Reflection.Assembly assembly = ProviderAssemblyLocator.GetSqlClientAssembly(operation);
                // Both SQL Server branches use System.Data.SqlDbType as the target enum, since
                // both client parameter types expose their SqlDbType property with that type.
                Type enumType = typeof(SqlDbType);
                Type parameterType = assembly.GetType("Microsoft.Data.SqlClient.SqlParameter");
                PropertyInfo properyInfo = instance.GetType().GetPropertyCore("SqlDbType");

                ParameterExpression parameter = Expression.Parameter(typeof(DbParameter));
                ParameterExpression parameterValue = Expression.Parameter(typeof(object));

                MemberExpression expression = Expression.Property(Expression.Convert(parameter, parameterType), properyInfo);
                // Converting object to an enum compiles to an unbox. A null value or a boxed value
                // of an unrelated type throws when the delegate is invoked.
                UnaryExpression parameterExpression = Expression.Convert(parameterValue, enumType);

                sqlserverStypeSetter = Expression.Lambda<Action<DbParameter, object>>(Expression.Assign(expression, parameterExpression), parameter, parameterValue).Compile();
            }

            // Invokes the cached delegate. Errors from a mismatched instance or value surface here
            // rather than during the build.
            sqlserverStypeSetter(instance, value);
        }
        else
        {
            if (sqlserverStypeV45Setter == null)
            {
                System.Reflection.Assembly assembly = ProviderAssemblyLocator.GetSqlClientAssembly(operation);
                // Same enum as the Microsoft branch, since only the parameter type differs between
                // the two clients.
                Type enumType = typeof(SqlDbType);
                Type parameterType = assembly.GetType("System.Data.SqlClient.SqlParameter");
                PropertyInfo properyInfo = instance.GetType().GetPropertyCore("SqlDbType");

                ParameterExpression parameter = Expression.Parameter(typeof(DbParameter));
                ParameterExpression parameterValue = Expression.Parameter(typeof(object));

                MemberExpression expression = Expression.Property(Expression.Convert(parameter, parameterType), properyInfo);
                UnaryExpression parameterExpression = Expression.Convert(parameterValue, enumType);

                sqlserverStypeV45Setter = Expression.Lambda<Action<DbParameter, object>>(Expression.Assign(expression, parameterExpression), parameter, parameterValue).Compile();
            }

            sqlserverStypeV45Setter(instance, value);
        }
    }

    #endregion

    #region Firebird

    /// <summary>
    /// Cached FbDbType setter. It has a single branch because only one Firebird client assembly is
    /// located.
    /// </summary>
    private static Action<DbParameter, object> firebirdTypeSetter;

    /// <summary>
    /// Assigns the Firebird native type. The enum type is read from the Firebird assembly itself,
    /// so the value must be a boxed member of that enum, or of its underlying type, for the unbox
    /// to succeed.
    /// </summary>
    public static void SetFirebirdDbType(DbParameter instance, object value)
    {
        if (firebirdTypeSetter == null)
        {
            System.Reflection.Assembly assembly = ProviderAssemblyLocator.GetFirebirdClientAssembly();
            // Resolving the enum by name from the loaded assembly lets the conversion target the
            // provider's own enum without a compile-time reference.
            Type enumType = assembly.GetType("FirebirdSql.Data.FirebirdClient.FbDbType");
            Type parameterType = assembly.GetType("FirebirdSql.Data.FirebirdClient.FbParameter");
            // As in the SQL Server setters, the PropertyInfo comes from the first instance's
            // runtime type and is then fixed in the cached delegate.
            PropertyInfo properyInfo = instance.GetType().GetPropertyCore("FbDbType");

            ParameterExpression parameter = Expression.Parameter(typeof(DbParameter));
            ParameterExpression parameterValue = Expression.Parameter(typeof(object));

            MemberExpression expression = Expression.Property(Expression.Convert(parameter, parameterType), properyInfo);
            // Unboxes the object argument to the provider enum. If GetType above returned null,
            // building this node throws and nothing is cached.
            UnaryExpression parameterExpression = Expression.Convert(parameterValue, enumType);

            firebirdTypeSetter = Expression.Lambda<Action<DbParameter, object>>(Expression.Assign(expression, parameterExpression), parameter, parameterValue).Compile();
        }

        // Every later call skips reflection and runs only the compiled cast, unbox and assignment.
        firebirdTypeSetter(instance, value);
    }

    #endregion

    #region MySql

    /// <summary>
    /// Cached MySqlDbType setter for the MySql.Data client.
    /// </summary>
    private static Action<DbParameter, object> mysqlTypeSetter;

    /// <summary>
    /// Same lazy build-and-cache sequence as the Firebird setter, targeting the MySqlDbType
    /// property and enum of the MySql.Data client.
    /// </summary>
    public static void SetMySqlDbType(DbParameter instance, object value)
    {
        if (mysqlTypeSetter == null)
        {
            System.Reflection.Assembly assembly = ProviderAssemblyLocator.GetMySqlDataAssembly();
            Type enumType = assembly.GetType("MySql.Data.MySqlClient.MySqlDbType");
            Type parameterType = assembly.GetType("MySql.Data.MySqlClient.MySqlParameter");
            PropertyInfo properyInfo = instance.GetType().GetPropertyCore("MySqlDbType");

            ParameterExpression parameter = Expression.Parameter(typeof(DbParameter));
            ParameterExpression parameterValue = Expression.Parameter(typeof(object));

            MemberExpression expression = Expression.Property(Expression.Convert(parameter, parameterType), properyInfo);
            UnaryExpression parameterExpression = Expression.Convert(parameterValue, enumType);

            mysqlTypeSetter = Expression.Lambda<Action<DbParameter, object>>(Expression.Assign(expression, parameterExpression), parameter, parameterValue).Compile();
        }

        mysqlTypeSetter(instance, value);
    }

    /// <summary>
    /// Cached MySqlType setter for the Devart MySQL client, whose enum and property names differ
    /// from the other MySQL clients.
    /// </summary>
    private static Action<DbParameter, object> mysqlDevartTypeSetter;

    /// <summary>
    /// Assigns MySqlType on a Devart MySQL parameter, unboxing the value to the Devart enum
    /// resolved from that assembly.
    /// </summary>
    public static void SetDevartMySqlType(DbParameter instance, object value)
    {
        if (mysqlDevartTypeSetter == null)
        {
            System.Reflection.Assembly assembly = ProviderAssemblyLocator.GetDevartDataMySqlAssembly();
            Type enumType = assembly.GetType("Devart.Data.MySql.MySqlType");
            Type parameterType = assembly.GetType("Devart.Data.MySql.MySqlParameter");
            PropertyInfo properyInfo = instance.GetType().GetPropertyCore("MySqlType");

            ParameterExpression parameter = Expression.Parameter(typeof(DbParameter));
            ParameterExpression parameterValue = Expression.Parameter(typeof(object));

            MemberExpression expression = Expression.Property(Expression.Convert(parameter, parameterType), properyInfo);
            UnaryExpression parameterExpression = Expression.Convert(parameterValue, enumType);

            mysqlDevartTypeSetter = Expression.Lambda<Action<DbParameter, object>>(Expression.Assign(expression, parameterExpression), parameter, parameterValue).Compile();
        }

        mysqlDevartTypeSetter(instance, value);
    }

    /// <summary>
    /// Cached MySqlDbType setter for the MySqlConnector client. It is kept apart from the
    /// MySql.Data field because the two clients' parameter and enum types are distinct types.
    /// </summary>
    private static Action<DbParameter, object> mysqlMySqlConnectorTypeSetter;

    /// <summary>
    /// Same property name as the MySql.Data setter, but the types resolve inside the MySqlConnector
    /// namespace, so a delegate built for one client cannot be used with the other.
    /// </summary>
    public static void SetMySqlConnectorDbType(DbParameter instance, object value)
    {
        if (mysqlMySqlConnectorTypeSetter == null)
        {
            System.Reflection.Assembly assembly = ProviderAssemblyLocator.GetMySqlConnectorAssembly();
            Type enumType = assembly.GetType("MySqlConnector.MySqlDbType");
            Type parameterType = assembly.GetType("MySqlConnector.MySqlParameter");
            PropertyInfo properyInfo = instance.GetType().GetPropertyCore("MySqlDbType");

            ParameterExpression parameter = Expression.Parameter(typeof(DbParameter));
            ParameterExpression parameterValue = Expression.Parameter(typeof(object));

            MemberExpression expression = Expression.Property(Expression.Convert(parameter, parameterType), properyInfo);
            UnaryExpression parameterExpression = Expression.Convert(parameterValue, enumType);

            mysqlMySqlConnectorTypeSetter = Expression.Lambda<Action<DbParameter, object>>(Expression.Assign(expression, parameterExpression), parameter, parameterValue).Compile();
        }

        mysqlMySqlConnectorTypeSetter(instance, value);
    }

    #endregion

    #region PostgreSql

    /// <summary>
    /// Cached NpgsqlDbType setter for Npgsql parameters.
    /// </summary>
    private static Action<DbParameter, object> postgresqlTypeSetter;

    /// <summary>
    /// Assigns NpgsqlDbType, unboxing the value to the enum found in the NpgsqlTypes namespace of
    /// the Npgsql assembly, while the parameter type lives in the Npgsql namespace of that same
    /// assembly.
    /// </summary>
    public static void SetNpgsqlDbType(DbParameter instance, object value)
    {
        if (postgresqlTypeSetter == null)
        {
            System.Reflection.Assembly assembly = ProviderAssemblyLocator.GetNpgsqlAssembly();
            Type enumType = assembly.GetType("NpgsqlTypes.NpgsqlDbType");
            Type parameterType = assembly.GetType("Npgsql.NpgsqlParameter");
            PropertyInfo properyInfo = instance.GetType().GetPropertyCore("NpgsqlDbType");

            ParameterExpression parameter = Expression.Parameter(typeof(DbParameter));
            ParameterExpression parameterValue = Expression.Parameter(typeof(object));

            MemberExpression expression = Expression.Property(Expression.Convert(parameter, parameterType), properyInfo);
            UnaryExpression parameterExpression = Expression.Convert(parameterValue, enumType);

            postgresqlTypeSetter = Expression.Lambda<Action<DbParameter, object>>(Expression.Assign(expression, parameterExpression), parameter, parameterValue).Compile();
        }

        postgresqlTypeSetter(instance, value);
    }

    /// <summary>
    /// Cached DataTypeName setter for Npgsql parameters. It takes a string, so no enum conversion
    /// is involved.
    /// </summary>
    private static Action<DbParameter, string> postgresqlTypeNpgsqlSetter;

    /// <summary>
    /// Assigns the textual data type name on an Npgsql parameter. The string passes straight into
    /// the assignment, so null is written as given.
    /// </summary>
    public static void SetNpgsqlDataTypeName(DbParameter instance, string value)
    {
        if (postgresqlTypeNpgsqlSetter == null)
        {
            Type parameterType = ProviderAssemblyLocator.GetNpgsqlAssembly().GetType("Npgsql.NpgsqlParameter");
            // The property comes from the runtime type of the first instance, and the Npgsql
            // parameter type is used only for the cast in the expression.
            PropertyInfo properyInfo = instance.GetType().GetPropertyCore("DataTypeName");

            ParameterExpression parameter = Expression.Parameter(typeof(DbParameter));
            ParameterExpression parameterValue = Expression.Parameter(typeof(string));

            MemberExpression expression = Expression.Property(Expression.Convert(parameter, parameterType), properyInfo);

            postgresqlTypeNpgsqlSetter = Expression.Lambda<Action<DbParameter, string>>(Expression.Assign(expression, parameterValue), parameter, parameterValue).Compile();
        }

        postgresqlTypeNpgsqlSetter(instance, value);
    }

    /// <summary>
    /// Cached PgSqlType setter for the Devart PostgreSQL client.
    /// </summary>
    private static Action<DbParameter, object> postgresqlPgSqlTypeSetter;

    /// <summary>
    /// Assigns PgSqlType on a Devart PostgreSQL parameter, unboxing to the Devart PgSqlType enum
    /// resolved from that assembly.
    /// </summary>
    public static void SetDevartPgSqlType(DbParameter instance, object value)
    {
        if (postgresqlPgSqlTypeSetter == null)
        {
            System.Reflection.Assembly assembly = ProviderAssemblyLocator.GetDevartDataPostgreSqlAssembly();
            Type enumType = assembly.GetType("Devart.Data.PostgreSql.PgSqlType");
            Type parameterType = assembly.GetType("Devart.Data.PostgreSql.PgSqlParameter");
            PropertyInfo properyInfo = instance.GetType().GetPropertyCore("PgSqlType");

            ParameterExpression parameter = Expression.Parameter(typeof(DbParameter));
            ParameterExpression parameterValue = Expression.Parameter(typeof(object));

            MemberExpression expression = Expression.Property(Expression.Convert(parameter, parameterType), properyInfo);
            UnaryExpression parameterExpression = Expression.Convert(parameterValue, enumType);

            postgresqlPgSqlTypeSetter = Expression.Lambda<Action<DbParameter, object>>(Expression.Assign(expression, parameterExpression), parameter, parameterValue).Compile();
        }

        postgresqlPgSqlTypeSetter(instance, value);
    }

    #endregion

    #region Oracle

    /// <summary>
    /// Cached OracleDbType setter for the unmanaged Oracle.DataAccess client.
    /// </summary>
    private static Action<DbParameter, object> oracleTypeSetter;

    /// <summary>
    /// Assigns OracleDbType on an Oracle.DataAccess parameter using that assembly's own enum and
    /// parameter types.
    /// </summary>
    public static void SetOracleDbType(DbParameter instance, object value)
    {
        if (oracleTypeSetter == null)
        {
            System.Reflection.Assembly assembly = ProviderAssemblyLocator.GetOracleDataAccessAssembly();
            Type enumType = assembly.GetType("Oracle.DataAccess.Client.OracleDbType");
            Type parameterType = assembly.GetType("Oracle.DataAccess.Client.OracleParameter");
            PropertyInfo properyInfo = instance.GetType().GetPropertyCore("OracleDbType");

            ParameterExpression parameter = Expression.Parameter(typeof(DbParameter));
            ParameterExpression parameterValue = Expression.Parameter(typeof(object));

            MemberExpression expression = Expression.Property(Expression.Convert(parameter, parameterType), properyInfo);
            UnaryExpression parameterExpression = Expression.Convert(parameterValue, enumType);

            oracleTypeSetter = Expression.Lambda<Action<DbParameter, object>>(Expression.Assign(expression, parameterExpression), parameter, parameterValue).Compile();
        }

        oracleTypeSetter(instance, value);
    }

    /// <summary>
    /// Cached OracleDbType setter for Oracle.ManagedDataAccess. It is separate from the unmanaged
    /// field because the enum and parameter types belong to a different namespace and assembly.
    /// </summary>
    private static Action<DbParameter, object> oracleManagedDataAccesTypeSetter;

    /// <summary>
    /// Same property name as the unmanaged Oracle setter, but every type comes from the managed
    /// assembly, so each Oracle client needs its own compiled delegate.
    /// </summary>
    public static void SetOracleManagedDbType(DbParameter instance, object value)
    {
        if (oracleManagedDataAccesTypeSetter == null)
        {
            System.Reflection.Assembly assembly = ProviderAssemblyLocator.GetOracleManagedDataAccessAssembly();
            Type enumType = assembly.GetType("Oracle.ManagedDataAccess.Client.OracleDbType");
            Type parameterType = assembly.GetType("Oracle.ManagedDataAccess.Client.OracleParameter");
            PropertyInfo properyInfo = instance.GetType().GetPropertyCore("OracleDbType");

            ParameterExpression parameter = Expression.Parameter(typeof(DbParameter));
            ParameterExpression parameterValue = Expression.Parameter(typeof(object));

            MemberExpression expression = Expression.Property(Expression.Convert(parameter, parameterType), properyInfo);
            UnaryExpression parameterExpression = Expression.Convert(parameterValue, enumType);

            oracleManagedDataAccesTypeSetter = Expression.Lambda<Action<DbParameter, object>>(Expression.Assign(expression, parameterExpression), parameter, parameterValue).Compile();
        }

        oracleManagedDataAccesTypeSetter(instance, value);
    }

    /// <summary>
    /// Cached OracleDbType setter for the Devart Oracle client.
    /// </summary>
    private static Action<DbParameter, object> oracleDevartTypeSetter;

    /// <summary>
    /// Assigns OracleDbType on a Devart Oracle parameter. The enum is resolved from the Devart
    /// assembly, so a value taken from another Oracle client's enum fails to unbox unless its boxed
    /// type is this enum's underlying type.
    /// </summary>
    public static void SetDevartOracleDbType(DbParameter instance, object value)
    {
        if (oracleDevartTypeSetter == null)
        {
            System.Reflection.Assembly assembly = ProviderAssemblyLocator.GetDevartDataOracleAssembly();
            Type enumType = assembly.GetType("Devart.Data.Oracle.OracleDbType");
            Type parameterType = assembly.GetType("Devart.Data.Oracle.OracleParameter");
            PropertyInfo properyInfo = instance.GetType().GetPropertyCore("OracleDbType");

            ParameterExpression parameter = Expression.Parameter(typeof(DbParameter));
            ParameterExpression parameterValue = Expression.Parameter(typeof(object));

            MemberExpression expression = Expression.Property(Expression.Convert(parameter, parameterType), properyInfo);
            UnaryExpression parameterExpression = Expression.Convert(parameterValue, enumType);

            oracleDevartTypeSetter = Expression.Lambda<Action<DbParameter, object>>(Expression.Assign(expression, parameterExpression), parameter, parameterValue).Compile();
        }

        // Runs the cached delegate, the same way every setter here ends after its one-time build.
        oracleDevartTypeSetter(instance, value);
    }

    #endregion
}
