/*
 * Sets provider-specific properties on DbParameter objects without a compile-time reference to any
 * provider assembly. These are SQL Server precision, scale, UDT type name and SqlDbType, the type
 * enums of the MySQL, PostgreSQL, Oracle and Firebird providers, and the Npgsql DataTypeName. On
 * its first call, each public method resolves the provider's parameter type (and enum type, where
 * needed) by full name through AssemblyResolver. It then builds an expression tree that casts the
 * DbParameter and assigns the property, compiles it, and stores the delegate in a static field.
 * Later calls only invoke that delegate. The three SQL Server methods check EnsureProviderLoaded
 * on every call to choose between two separate caches.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Linq.Expressions;
using System.Reflection.Emit;
using GarbeNia;
using GarbeNia.Internal;

internal class ProviderParameterSetters
{
    /// <summary>
    /// Compiled setters, one per provider property. Each stays null until its method first builds
    /// successfully and is then reused for every later call. Nothing here resets them, so a
    /// delegate stays bound to the types and PropertyInfo found on that first build.
    /// </summary>
    static Action<DbParameter, byte, byte> microsoftSqlPrecisionScaleSetter;
    static Action<DbParameter, byte, byte> systemSqlPrecisionScaleSetter;
    static Action<DbParameter, string> microsoftSqlUdtTypeNameSetter;
    static Action<DbParameter, object> microsoftSqlDbTypeSetter;
    static Action<DbParameter, string> systemSqlUdtTypeNameSetter;
    static Action<DbParameter, object> systemSqlDbTypeSetter;
    static Action<DbParameter, object> mySqlDbTypeSetter;
    static Action<DbParameter, object> devartMySqlTypeSetter;
    static Action<DbParameter, object> mySqlConnectorDbTypeSetter;
    static Action<DbParameter, object> npgsqlDbTypeSetter;
    static Action<DbParameter, string> npgsqlDataTypeNameSetter;
    static Action<DbParameter, object> devartPgSqlTypeSetter;
    static Action<DbParameter, object> oracleDbTypeSetter;
    static Action<DbParameter, object> oracleManagedDbTypeSetter;
    static Action<DbParameter, object> devartOracleDbTypeSetter;
    static Action<DbParameter, object> firebirdDbTypeSetter;


    /// <summary>
    /// Writes both values in one delegate call with no range check here. For example, prec 18 and
    /// scale 4 are assigned to Precision and Scale as 18 and 4.
    /// </summary>
    public static void SetPrecisionAndScale(BulkOperation bulkOperation, DbParameter parameter, byte prec, byte scale)
    {
        // Checked on every call, not just when building: true selects the Microsoft.Data.SqlClient
        // cache and false the System.Data.SqlClient cache, and each is built and kept on its own.
        if (bulkOperation.Context.EnsureProviderLoaded(bulkOperation))
        {
            if (microsoftSqlPrecisionScaleSetter == null)
            {
                // The type is looked up in whatever assembly GetSqlClientAssembly returns for this
                // operation; if the name isn't found, GetType yields null and the
                // Expression.Convert below throws ArgumentNullException.
                var type = AssemblyResolver.GetSqlClientAssembly(bulkOperation).GetType("Microsoft.Data.SqlClient.SqlParameter");
                var parameterParam = Expression.Parameter(typeof(DbParameter));
                var precisionValue = Expression.Parameter(typeof(byte));
                var val = Expression.Parameter(typeof(byte));

                // Casting inside the delegate lets callers pass the base DbParameter; a parameter
                // that isn't, or doesn't derive from, this SqlParameter makes the compiled
                // delegate throw InvalidCastException when invoked.
                var convert = Expression.Convert(parameterParam, type);

                // Precision and Scale are read from the resolved SqlParameter type itself, whereas
                // the other setters here take the property from the runtime type of the first
                // parameter passed in.
                var precisionProperty = type.GetPropertyCore("Precision");
                var member0 = Expression.Property(convert, precisionProperty);

                var scaleProperty = type.GetPropertyCore("Scale");
                var member1 = Expression.Property(convert, scaleProperty);

                // The block performs the two assignments in order, Precision before Scale, and the
                // lambda's parameter order (parameter, precision, scale) matches the Invoke call
                // below.
                microsoftSqlPrecisionScaleSetter = Expression.Lambda<Action<DbParameter, byte, byte>>(Expression.Block(Expression.Assign(member0, precisionValue), Expression.Assign(member1, val)), parameterParam, precisionValue, val)
                    .Compile();
            }

            microsoftSqlPrecisionScaleSetter.Invoke(parameter, prec, scale);
        }
        else
        {
            // Same construction against System.Data.SqlClient.SqlParameter, kept in its own field
            // so the two SQL Server providers never share a delegate.
            if (systemSqlPrecisionScaleSetter == null)
            {
                var type = AssemblyResolver.GetSqlClientAssembly(bulkOperation).GetType("System.Data.SqlClient.SqlParameter");
                var parameterParam = Expression.Parameter(typeof(DbParameter));
                var precisionValue = Expression.Parameter(typeof(byte));
                var val = Expression.Parameter(typeof(byte));

                var convert = Expression.Convert(parameterParam, type);

                var precisionProperty = type.GetPropertyCore("Precision");
                var member0 = Expression.Property(convert, precisionProperty);

                var scaleProperty = type.GetPropertyCore("Scale");
                var member1 = Expression.Property(convert, scaleProperty);


                systemSqlPrecisionScaleSetter = Expression.Lambda<Action<DbParameter, byte, byte>>(Expression.Block(Expression.Assign(member0, precisionValue), Expression.Assign(member1, val)), parameterParam, precisionValue, val)
                    .Compile();
            }

            systemSqlPrecisionScaleSetter.Invoke(parameter, prec, scale);
        }
    }


    /// <summary>
    /// Chooses the Microsoft or System cache the same way as SetPrecisionAndScale; udt is handed to
    /// the delegate without any check.
    /// </summary>
    public static void SetUdtTypeName(BulkOperation bulkOperation, DbParameter parameter, string udt)
    {
        if (bulkOperation.Context.EnsureProviderLoaded(bulkOperation))
        {
            if (microsoftSqlUdtTypeNameSetter == null)
            {
                var type = AssemblyResolver.GetSqlClientAssembly(bulkOperation).GetType("Microsoft.Data.SqlClient.SqlParameter");
                // The PropertyInfo comes from the runtime type of the parameter passed on this
                // first call, while the cast targets the resolved SqlParameter type; the compiled
                // delegate keeps that PropertyInfo for all later calls.
                var udtTypeNameProperty = parameter.GetType().GetPropertyCore("UdtTypeName");
                var parameterParam = Expression.Parameter(typeof(DbParameter));
                var val = Expression.Parameter(typeof(string));

                var convert = Expression.Convert(parameterParam, type);
                var member = Expression.Property(convert, udtTypeNameProperty);


                microsoftSqlUdtTypeNameSetter = Expression.Lambda<Action<DbParameter, string>>(Expression.Assign(member, val), parameterParam, val)
                    .Compile();
            }

            microsoftSqlUdtTypeNameSetter.Invoke(parameter, udt);
        }
        else
        {
            if (systemSqlUdtTypeNameSetter == null)
            {
                var type = AssemblyResolver.GetSqlClientAssembly(bulkOperation).GetType("System.Data.SqlClient.SqlParameter");

                var udtTypeNameProperty = parameter.GetType().GetPropertyCore("UdtTypeName");
                // A missing UdtTypeName property becomes an explicit exception before any
                // expression is built, so no delegate is cached and the next call repeats the
                // lookup.
                if (udtTypeNameProperty == null)
                {
                    throw new Exception(
                        "Oops! Udt is not supported on this platform. System.Data.SqlClient v4.5 or greater must be used.");
                }

                var parameterParam = Expression.Parameter(typeof(DbParameter));

                var convert = Expression.Convert(parameterParam, type);
                var member = Expression.Property(convert, udtTypeNameProperty);

                var val = Expression.Parameter(typeof(string));


                systemSqlUdtTypeNameSetter = Expression.Lambda<Action<DbParameter, string>>(Expression.Assign(member, val), parameterParam, val)
                    .Compile();
            }

            systemSqlUdtTypeNameSetter.Invoke(parameter, udt);
        }
    }


    /// <summary>
    /// The delegate unboxes value to System.Data.SqlDbType, so callers pass that enum boxed, for
    /// example SqlDbType.Decimal; a value that can't be unboxed to it throws InvalidCastException
    /// at invoke time.
    /// </summary>
    public static void SetSqlDbType(BulkOperation bulkOperation, DbParameter parameter, object value)
    {
        if (bulkOperation.Context.EnsureProviderLoaded(bulkOperation))
        {
            if (microsoftSqlDbTypeSetter == null)
            {
                var assembly = AssemblyResolver.GetSqlClientAssembly(bulkOperation);
                var sqlDbType = typeof(SqlDbType);
                var type = assembly.GetType("Microsoft.Data.SqlClient.SqlParameter");

                var sqlDbTypeProperty = parameter.GetType().GetPropertyCore("SqlDbType");
                var parameterParam = Expression.Parameter(typeof(DbParameter));
                var valueParam = Expression.Parameter(typeof(object));

                var convert = Expression.Convert(parameterParam, type);
                var member = Expression.Property(convert, sqlDbTypeProperty);
                // The target enum is System.Data.SqlDbType from System.Data itself rather than a
                // type resolved from the provider assembly, so both SQL Server branches cast to
                // the same enum.
                var cast = Expression.Convert(valueParam, sqlDbType);


                microsoftSqlDbTypeSetter = Expression.Lambda<Action<DbParameter, object>>(Expression.Assign(member, cast), parameterParam,
                    valueParam).Compile();
            }

            microsoftSqlDbTypeSetter.Invoke(parameter, value);
        }
        else
        {
            if (systemSqlDbTypeSetter == null)
            {
                var assembly = AssemblyResolver.GetSqlClientAssembly(bulkOperation);
                var sqlDbType = typeof(SqlDbType);
                var type = assembly.GetType("System.Data.SqlClient.SqlParameter");

                var sqlDbTypeProperty = parameter.GetType().GetPropertyCore("SqlDbType");
                var parameterParam = Expression.Parameter(typeof(DbParameter));
                var valueParam = Expression.Parameter(typeof(object));

                var convert = Expression.Convert(parameterParam, type);
                var member = Expression.Property(convert, sqlDbTypeProperty);
                var cast = Expression.Convert(valueParam, sqlDbType);


                systemSqlDbTypeSetter = Expression.Lambda<Action<DbParameter, object>>(Expression.Assign(member, cast), parameterParam,
                    valueParam).Compile();
            }

            systemSqlDbTypeSetter.Invoke(parameter, value);
        }
    }


    /// <summary>
    /// Takes no BulkOperation, so there is no branching: both the FbParameter type and the FbDbType
    /// enum come from GetFirebirdAssembly, and one cache serves every caller.
    /// </summary>
    public static void SetFirebirdDbType(DbParameter parameter, object value)
    {
        if (firebirdDbTypeSetter == null)
        {
            var assembly = AssemblyResolver.GetFirebirdAssembly();
            var fbDbType = assembly.GetType("FirebirdSql.Data.FirebirdClient.FbDbType");
            var type = assembly.GetType("FirebirdSql.Data.FirebirdClient.FbParameter");

            // If building throws anywhere before the assignment below, the field stays null and
            // the next call repeats all of these lookups.
            var dbTypeProperty = parameter.GetType().GetPropertyCore("FbDbType");
            var parameterParam = Expression.Parameter(typeof(DbParameter));
            var valueParam = Expression.Parameter(typeof(object));

            var convert = Expression.Convert(parameterParam, type);
            var member = Expression.Property(convert, dbTypeProperty);
            // value is unboxed to FbDbType inside the delegate; callers pass the enum boxed as
            // object because this code has no compile-time access to that type.
            var cast = Expression.Convert(valueParam, fbDbType);


            firebirdDbTypeSetter = Expression.Lambda<Action<DbParameter, object>>(Expression.Assign(member, cast), parameterParam,
                valueParam).Compile();
        }

        firebirdDbTypeSetter.Invoke(parameter, value);
    }


    /// <summary>
    /// Resolves MySqlDbType and MySqlParameter by their MySql.Data.MySqlClient names from
    /// GetMySqlAssembly and caches the setter in mySqlDbTypeSetter.
    /// </summary>
    public static void SetMySqlDbType(DbParameter parameter, object value)
    {
        if (mySqlDbTypeSetter == null)
        {
            var assembly = AssemblyResolver.GetMySqlAssembly();
            var mySqlDbType = assembly.GetType("MySql.Data.MySqlClient.MySqlDbType");
            var type = assembly.GetType("MySql.Data.MySqlClient.MySqlParameter");

            var mySqlDbTypeProperty = parameter.GetType().GetPropertyCore("MySqlDbType");
            var parameterParam = Expression.Parameter(typeof(DbParameter));
            var valueParam = Expression.Parameter(typeof(object));

            var convert = Expression.Convert(parameterParam, type);
            var member = Expression.Property(convert, mySqlDbTypeProperty);
            var cast = Expression.Convert(valueParam, mySqlDbType);


            mySqlDbTypeSetter = Expression.Lambda<Action<DbParameter, object>>(Expression.Assign(member, cast), parameterParam,
                valueParam).Compile();
        }

        mySqlDbTypeSetter.Invoke(parameter, value);
    }


    /// <summary>
    /// Sets the MySqlType property of Devart.Data.MySql.MySqlParameter; the property name and enum
    /// type differ from SetMySqlDbType, so it builds and caches its own delegate.
    /// </summary>
    public static void SetDevartMySqlType(DbParameter parameter, object value)
    {
        if (devartMySqlTypeSetter == null)
        {
            var assembly = AssemblyResolver.GetDevartMySqlAssembly();
            var mySqlType = assembly.GetType("Devart.Data.MySql.MySqlType");
            var type = assembly.GetType("Devart.Data.MySql.MySqlParameter");

            var mySqlTypeProperty = parameter.GetType().GetPropertyCore("MySqlType");
            var parameterParam = Expression.Parameter(typeof(DbParameter));
            var valueParam = Expression.Parameter(typeof(object));

            var convert = Expression.Convert(parameterParam, type);
            var member = Expression.Property(convert, mySqlTypeProperty);
            var cast = Expression.Convert(valueParam, mySqlType);


            devartMySqlTypeSetter = Expression.Lambda<Action<DbParameter, object>>(Expression.Assign(member, cast), parameterParam,
                valueParam).Compile();
        }

        devartMySqlTypeSetter.Invoke(parameter, value);
    }


    /// <summary>
    /// The property name matches SetMySqlDbType, but the types live in the MySqlConnector namespace
    /// of a different assembly, so this keeps its own resolved types and cache.
    /// </summary>
    public static void SetMySqlConnectorDbType(DbParameter parameter, object value)
    {
        if (mySqlConnectorDbTypeSetter == null)
        {
            var assembly = AssemblyResolver.GetMySqlConnectorAssembly();
            var mySqlDbType = assembly.GetType("MySqlConnector.MySqlDbType");
            var type = assembly.GetType("MySqlConnector.MySqlParameter");

            var mySqlDbTypeProperty = parameter.GetType().GetPropertyCore("MySqlDbType");
            var parameterParam = Expression.Parameter(typeof(DbParameter));
            var valueParam = Expression.Parameter(typeof(object));

            var convert = Expression.Convert(parameterParam, type);
            var member = Expression.Property(convert, mySqlDbTypeProperty);
            var cast = Expression.Convert(valueParam, mySqlDbType);


            mySqlConnectorDbTypeSetter = Expression.Lambda<Action<DbParameter, object>>(Expression.Assign(member, cast), parameterParam,
                valueParam).Compile();
        }

        mySqlConnectorDbTypeSetter.Invoke(parameter, value);
    }


    /// <summary>
    /// The enum comes from the NpgsqlTypes namespace and the parameter type from Npgsql, both in
    /// the assembly that GetNpgsqlAssembly returns.
    /// </summary>
    public static void SetNpgsqlDbType(DbParameter parameter, object value)
    {
        if (npgsqlDbTypeSetter == null)
        {
            var assembly = AssemblyResolver.GetNpgsqlAssembly();
            var npgsqlDbType = assembly.GetType("NpgsqlTypes.NpgsqlDbType");
            var type = assembly.GetType("Npgsql.NpgsqlParameter");

            var npgsqlDbTypeProperty = parameter.GetType().GetPropertyCore("NpgsqlDbType");
            var parameterParam = Expression.Parameter(typeof(DbParameter));
            var valueParam = Expression.Parameter(typeof(object));

            var convert = Expression.Convert(parameterParam, type);
            var member = Expression.Property(convert, npgsqlDbTypeProperty);
            var cast = Expression.Convert(valueParam, npgsqlDbType);


            npgsqlDbTypeSetter = Expression.Lambda<Action<DbParameter, object>>(Expression.Assign(member, cast), parameterParam,
                valueParam).Compile();
        }

        npgsqlDbTypeSetter.Invoke(parameter, value);
    }


    /// <summary>
    /// Uses the same parameter cast as SetNpgsqlDbType but keeps its own cache; the value is a
    /// string, so there is no unboxing and udt reaches DataTypeName unchanged.
    /// </summary>
    public static void SetNpgsqlDataTypeName(DbParameter parameter, string udt)
    {
        if (npgsqlDataTypeNameSetter == null)
        {
            var type = AssemblyResolver.GetNpgsqlAssembly().GetType("Npgsql.NpgsqlParameter");
            var udtTypeNameProperty = parameter.GetType().GetPropertyCore("DataTypeName");

            var parameterParam = Expression.Parameter(typeof(DbParameter));

            var convert = Expression.Convert(parameterParam, type);
            var member = Expression.Property(convert, udtTypeNameProperty);

            var val = Expression.Parameter(typeof(string));


            npgsqlDataTypeNameSetter = Expression.Lambda<Action<DbParameter, string>>(Expression.Assign(member, val), parameterParam,
                val).Compile();
        }

        npgsqlDataTypeNameSetter.Invoke(parameter, udt);
    }


    /// <summary>
    /// Despite the npgsql-named locals, the types are PgSqlType and PgSqlParameter from
    /// GetDevartPostgreSqlAssembly, and the property set is PgSqlType.
    /// </summary>
    public static void SetDevartPgSqlType(DbParameter parameter, object value)
    {
        if (devartPgSqlTypeSetter == null)
        {
            var assembly = AssemblyResolver.GetDevartPostgreSqlAssembly();
            var npgsqlDbType = assembly.GetType("Devart.Data.PostgreSql.PgSqlType");
            var type = assembly.GetType("Devart.Data.PostgreSql.PgSqlParameter");

            var npgsqlDbTypeProperty = parameter.GetType().GetPropertyCore("PgSqlType");
            var parameterParam = Expression.Parameter(typeof(DbParameter));
            var valueParam = Expression.Parameter(typeof(object));

            var convert = Expression.Convert(parameterParam, type);
            var member = Expression.Property(convert, npgsqlDbTypeProperty);
            var cast = Expression.Convert(valueParam, npgsqlDbType);


            devartPgSqlTypeSetter = Expression.Lambda<Action<DbParameter, object>>(Expression.Assign(member, cast), parameterParam,
                valueParam).Compile();
        }

        devartPgSqlTypeSetter.Invoke(parameter, value);
    }


    /// <summary>
    /// Resolves the parameter and enum types from the Oracle.DataAccess.Client namespace; the
    /// lookup order doesn't matter, since both are used only after both are found.
    /// </summary>
    public static void SetOracleDbType(DbParameter parameter, object value)
    {
        if (oracleDbTypeSetter == null)
        {
            var assembly = AssemblyResolver.GetOracleAssembly();
            var type = assembly.GetType("Oracle.DataAccess.Client.OracleParameter");
            var oracleDbType = assembly.GetType("Oracle.DataAccess.Client.OracleDbType");

            var oracleDbTypeProperty = parameter.GetType().GetPropertyCore("OracleDbType");
            var parameterParam = Expression.Parameter(typeof(DbParameter));
            var valueParam = Expression.Parameter(typeof(object));

            var convert = Expression.Convert(parameterParam, type);
            var member = Expression.Property(convert, oracleDbTypeProperty);
            var cast = Expression.Convert(valueParam, oracleDbType);


            oracleDbTypeSetter = Expression.Lambda<Action<DbParameter, object>>(Expression.Assign(member, cast), parameterParam,
                valueParam).Compile();
        }

        oracleDbTypeSetter.Invoke(parameter, value);
    }


    /// <summary>
    /// Uses the same OracleDbType property name, but the types come from
    /// Oracle.ManagedDataAccess.Client, so a parameter from another Oracle provider fails the cast
    /// inside this delegate.
    /// </summary>
    public static void SetOracleManagedDbType(DbParameter parameter, object value)
    {
        if (oracleManagedDbTypeSetter == null)
        {
            var assembly = AssemblyResolver.GetOracleManagedDataAccessAssembly();
            var type = assembly.GetType("Oracle.ManagedDataAccess.Client.OracleParameter");
            var oracleDbType = assembly.GetType("Oracle.ManagedDataAccess.Client.OracleDbType");

            var oracleDbTypeProperty = parameter.GetType().GetPropertyCore("OracleDbType");
            var parameterParam = Expression.Parameter(typeof(DbParameter));
            var valueParam = Expression.Parameter(typeof(object));

            var convert = Expression.Convert(parameterParam, type);
            var member = Expression.Property(convert, oracleDbTypeProperty);
            var cast = Expression.Convert(valueParam, oracleDbType);


            oracleManagedDbTypeSetter = Expression.Lambda<Action<DbParameter, object>>(Expression.Assign(member, cast), parameterParam,
                valueParam).Compile();
        }

        oracleManagedDbTypeSetter.Invoke(parameter, value);
    }


    /// <summary>
    /// A third Oracle variant, with types from GetDevartOracleAssembly; each Oracle setter has its
    /// own field, so building one never affects the others.
    /// </summary>
    public static void SetDevartOracleDbType(DbParameter parameter, object value)
    {
        if (devartOracleDbTypeSetter == null)
        {
            var assembly = AssemblyResolver.GetDevartOracleAssembly();
            var type = assembly.GetType("Devart.Data.Oracle.OracleParameter");
            var oracleDbType = assembly.GetType("Devart.Data.Oracle.OracleDbType");

            var oracleDbTypeProperty = parameter.GetType().GetPropertyCore("OracleDbType");
            var parameterParam = Expression.Parameter(typeof(DbParameter));
            var valueParam = Expression.Parameter(typeof(object));

            var convert = Expression.Convert(parameterParam, type);
            var member = Expression.Property(convert, oracleDbTypeProperty);
            var cast = Expression.Convert(valueParam, oracleDbType);


            devartOracleDbTypeSetter = Expression.Lambda<Action<DbParameter, object>>(Expression.Assign(member, cast), parameterParam,
                valueParam).Compile();
        }

        // Every call after the first reaches only this line; a parameter that isn't a
        // Devart.Data.Oracle.OracleParameter throws InvalidCastException here rather than at build
        // time.
        devartOracleDbTypeSetter.Invoke(parameter, value);
    }
}
