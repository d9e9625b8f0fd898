/*
 * Sets provider-specific properties on ADO.NET parameters while holding only DbParameter
 * references: SQL Server precision, scale, UDT type name and SqlDbType, plus the native type enums
 * of the Firebird, MySQL, PostgreSQL and Oracle clients. On its first call, each public method
 * resolves the provider's parameter type, and where needed its type enum, by name from an assembly
 * supplied by AssemblyResolver. It then builds an expression tree that casts the DbParameter,
 * converts the value and assigns the property, and compiles and caches that delegate in a static
 * field. Later calls skip reflection and invoke the cached delegate. Each SQL Server method keeps
 * two caches and picks one per call by whether the operation's context reports
 * Microsoft.Data.SqlClient.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Linq.Expressions;
using GarbeNia;
using GarbeNia.Internal;

/// <summary>
/// Holds only static state, so the delegate fields are shared by every BulkOperation in the
/// process. A delegate built during one operation is reused by all later calls that take the same
/// branch.
/// </summary>
internal class ProviderParameterSetters
{
    /// <summary>
    /// Each field caches one compiled setter and stays null until its method's first call. The SQL
    /// Server setters come in pairs, and the AsSystem variant serves the System.Data.SqlClient
    /// branch.
    /// </summary>
    private static Action<DbParameter, byte, byte> SetPrecisionAndScale;
    private static Action<DbParameter, byte, byte> SetPrecisionAndScaleAsSystem;
    private static Action<DbParameter, string> SetUdtTypeNameWithUdt;
    private static Action<DbParameter, object> SetSqlServerDbType;
    private static Action<DbParameter, string> SetUdtTypeNameWithUdtAsSystem;
    private static Action<DbParameter, object> SetSqlServerDbTypeAsSystem;
    /// <summary>
    /// MySQL has three caches, one for each client library, because each library exposes its own
    /// parameter type and its own enum.
    /// </summary>
    private static Action<DbParameter, object> MySqlDataDbTypeSetter;
    private static Action<DbParameter, object> DevartMySqlTypeSetter;
    private static Action<DbParameter, object> SetMySqlDbTypeAsMySqlConnector;
    /// <summary>
    /// PostgreSQL setters: the Npgsql enum, the Npgsql data type name, and the Devart PgSqlType
    /// enum.
    /// </summary>
    private static Action<DbParameter, object> SetPostgresDbType;
    private static Action<DbParameter, string> NpgsqlDataTypeNameSetter;
    private static Action<DbParameter, object> SetPostgresDbTypeAsDevart;
    /// <summary>
    /// Oracle setters for the unmanaged, managed and Devart clients, each bound to that client's
    /// own OracleDbType enum.
    /// </summary>
    private static Action<DbParameter, object> SetOracleDbType;
    private static Action<DbParameter, object> SetOracleDbTypeAsManaged;
    private static Action<DbParameter, object> DevartOracleDbTypeSetter;
    private static Action<DbParameter, object> SetFbDbType;

    /// <summary>
    /// Assigns Precision and Scale in one delegate call. For example, precision 18 and scale 4 make
    /// the parameter describe decimal(18,4). The parameter must be an instance of the SqlParameter
    /// type for the chosen branch; otherwise the compiled cast throws InvalidCastException.
    /// </summary>
    public static void SetSqlPrecisionAndScale(
        BulkOperation bulkOperation,
        DbParameter parameter,
        byte precision,
        byte scale)
    {
        // The branch decides both which cache is used and which SqlParameter type name is looked
        // up, so parameters of the two SQL Server clients never share a delegate.
        if (bulkOperation.context.IsMicrosoftDataSqlClient(bulkOperation))
        {
            // Null means no call has taken this branch yet. Once set, the field is never reset.
            if (SetPrecisionAndScale is null)
            {
                // Looking the type up by its full name keeps this code free of a compile-time
                // reference to the client assembly.
                var asmSqlParameterType = AssemblyResolver.GetSqlClientAssembly(bulkOperation).GetType("Microsoft.Data.SqlClient.SqlParameter");
                var p1 = Expression.Parameter(typeof(DbParameter));
                var p2 = Expression.Parameter(typeof(byte));
                var p3 = Expression.Parameter(typeof(byte));

                // Unlike the other setters in this class, Precision and Scale are found on the
                // resolved SqlParameter type rather than on the runtime type of the argument.
                var asmSqlParameterPrecisionProperty =
                    asmSqlParameterType.GetPropertyCore("Precision");
                var asmSqlParameterScaleProperty = asmSqlParameterType.GetPropertyCore("Scale");

                // The DbParameter argument is cast down to SqlParameter inside the tree, because
                // both properties are accessed through the provider type.
                var converted = Expression.Convert(p1, asmSqlParameterType);

                var convertedPrecisionProperty = Expression.Property(converted, asmSqlParameterPrecisionProperty);
                var convertedScaleProperty = Expression.Property(converted, asmSqlParameterScaleProperty);

                var assignExpr1 = Expression.Assign(convertedPrecisionProperty, p2);
                var assignExpr2 = Expression.Assign(convertedScaleProperty, p3);


                // The block runs the two assignments in order, Precision first and then Scale.
                var block = Expression.Block(assignExpr1, assignExpr2);

                // Compiling is the costly step. Storing the result means it runs once per branch
                // rather than once per parameter.
                SetPrecisionAndScale = Expression
                .Lambda<Action<DbParameter, byte, byte>>(block, p1, p2, p3)
                .Compile();
            }

            // This runs on every call, including the first, so the freshly compiled delegate also
            // applies to the current parameter.
            SetPrecisionAndScale(parameter, precision, scale);
        }
        else
        {
            // Same construction as the branch above, but for System.Data.SqlClient and with the
            // property accesses built inline.
            if (SetPrecisionAndScaleAsSystem is null)
            {
                var asmSqlParameterType = AssemblyResolver.GetSqlClientAssembly(bulkOperation).GetType("System.Data.SqlClient.SqlParameter");
                var p1 = Expression.Parameter(typeof(DbParameter));
                var p2 = Expression.Parameter(typeof(byte));
                var p3 = Expression.Parameter(typeof(byte));

                var asmSqlParameterPrecisionProperty =
                    asmSqlParameterType.GetPropertyCore("Precision");
                var asmSqlParameterScaleProperty = asmSqlParameterType.GetPropertyCore("Scale");

                var converted = Expression.Convert(p1, asmSqlParameterType);
                var assignExpr1 = Expression.Assign(Expression.Property(converted, asmSqlParameterPrecisionProperty), p2);
                var assignExpr2 = Expression.Assign(Expression.Property(converted, asmSqlParameterScaleProperty), p3);

                var block = Expression.Block(assignExpr1, assignExpr2);

                SetPrecisionAndScaleAsSystem = Expression
                    .Lambda<Action<DbParameter, byte, byte>>(block, p1, p2, p3)
                    .Compile();
            }

            SetPrecisionAndScaleAsSystem(parameter, precision, scale);
        }
    }

    /// <summary>
    /// Assigns SqlParameter.UdtTypeName, which names the user-defined SQL Server type the parameter
    /// carries. The string is passed through unchanged.
    /// </summary>
    public static void SetSqlUdtTypeName(BulkOperation bulkOperation, DbParameter parameter, string udtTypeName)
    {
        if (bulkOperation.context.IsMicrosoftDataSqlClient(bulkOperation))
        {
            if (SetUdtTypeNameWithUdt is null)
            {
                var asmSqlParameterType = AssemblyResolver.GetSqlClientAssembly(bulkOperation).GetType("Microsoft.Data.SqlClient.SqlParameter");
                var p1 = Expression.Parameter(typeof(DbParameter));
                var p2 = Expression.Parameter(typeof(string));

                var convertedParameter = Expression.Convert(p1, asmSqlParameterType);

                // The property is read from the runtime type of the parameter given on the first
                // call. The resulting delegate is then reused for every later parameter on this
                // branch.
                var asmUdtTypeName = parameter.GetType().GetPropertyCore("UdtTypeName");

                var assignExpr = Expression.Assign(Expression.Property(convertedParameter, asmUdtTypeName), p2);

                SetUdtTypeNameWithUdt = Expression
                    .Lambda<Action<DbParameter, string>>(assignExpr, p1, p2)
                    .Compile();
            }

            SetUdtTypeNameWithUdt(parameter, udtTypeName);
        }
        else
        {
            // In the System.Data.SqlClient branch the property is looked up before the tree is
            // built, so that its absence can be reported.
            if (SetUdtTypeNameWithUdtAsSystem is null)
            {
                var asmSqlParameterType = AssemblyResolver.GetSqlClientAssembly(bulkOperation).GetType("System.Data.SqlClient.SqlParameter");

                var asmUdtTypeName = parameter.GetType().GetPropertyCore("UdtTypeName");
                // A null property means the loaded System.Data.SqlClient has no UdtTypeName. The
                // exception is thrown before the cache is set, so each later call repeats the
                // lookup and throws again.
                if (asmUdtTypeName is null)
                    throw new Exception("Oops! Udt is not supported on this platform. System.Data.SqlClient v4.5 or greater must be used.");

                var p1 = Expression.Parameter(typeof(DbParameter));
                var convertedParameter = Expression.Convert(p1, asmSqlParameterType);
                var p2 = Expression.Parameter(typeof(string));
                var assignExpr = Expression.Assign(Expression.Property(convertedParameter, asmUdtTypeName), p2);

                SetUdtTypeNameWithUdtAsSystem = Expression
                    .Lambda<Action<DbParameter, string>>(assignExpr, p1, p2)
                    .Compile();
            }

            SetUdtTypeNameWithUdtAsSystem(parameter, udtTypeName);
        }
    }

    /// <summary>
    /// Assigns SqlDbType from a boxed value. Both branches convert to System.Data.SqlDbType,
    /// because both clients use that framework enum for this property.
    /// </summary>
    public static void SetSqlDbType(BulkOperation bulkOperation, DbParameter parameter, object value)
    {
        if (bulkOperation.context.IsMicrosoftDataSqlClient(bulkOperation))
        {
            if (SetSqlServerDbType is null)
            {
                var assemblyClient = AssemblyResolver.GetSqlClientAssembly(bulkOperation);
                var enumSqlDbType = typeof(System.Data.SqlDbType);
                var asmSqlParameterType = assemblyClient.GetType("Microsoft.Data.SqlClient.SqlParameter");
                var p1 = Expression.Parameter(typeof(DbParameter));
                var p2 = Expression.Parameter(typeof(object));

                var convertedParameter = Expression.Convert(p1, asmSqlParameterType);
                // Converting object to the enum unboxes the value at call time. A boxed SqlDbType
                // works, while null or a boxed value of an unrelated type such as string makes the
                // delegate throw.
                var convertedValue = Expression.Convert(p2, enumSqlDbType);
                // As in the UDT setter, the property comes from the runtime type of the first
                // caller's parameter, not from asmSqlParameterType.
                var asmSqlParameterSqlDbType = parameter.GetType().GetPropertyCore("SqlDbType");

                var assignExpr = Expression.Assign(Expression.Property(convertedParameter, asmSqlParameterSqlDbType), convertedValue);

                SetSqlServerDbType = Expression
                    .Lambda<Action<DbParameter, object>>(assignExpr, p1, p2)
                    .Compile();
            }

            SetSqlServerDbType(parameter, value);
        }
        else
        {
            // Identical to the branch above except for the SqlParameter type name resolved and the
            // cache filled.
            if (SetSqlServerDbTypeAsSystem is null)
            {
                var assemblyClient = AssemblyResolver.GetSqlClientAssembly(bulkOperation);
                var enumSqlDbType = typeof(System.Data.SqlDbType);
                var asmSqlParameterType = assemblyClient.GetType("System.Data.SqlClient.SqlParameter");
                var p1 = Expression.Parameter(typeof(DbParameter));
                var p2 = Expression.Parameter(typeof(object));

                var convertedParameter = Expression.Convert(p1, asmSqlParameterType);
                var convertedValue = Expression.Convert(p2, enumSqlDbType);
                var asmSqlParameterSqlDbType = parameter.GetType().GetPropertyCore("SqlDbType");

                var assignExpr = Expression.Assign(Expression.Property(convertedParameter, asmSqlParameterSqlDbType), convertedValue);

                SetSqlServerDbTypeAsSystem = Expression
                    .Lambda<Action<DbParameter, object>>(assignExpr, p1, p2)
                    .Compile();
            }

            SetSqlServerDbTypeAsSystem(parameter, value);
        }
    }

    /// <summary>
    /// Sets FbDbType. Unlike the SQL Server methods it takes no BulkOperation, so the Firebird
    /// assembly comes from AssemblyResolver alone and a single cache serves all calls.
    /// </summary>
    public static void SetFirebirdDbType(DbParameter parameter, object value)
    {
        if (SetFbDbType is null)
        {
            var assemblyClient = AssemblyResolver.GetFirebirdAssembly();
            // Both the enum and the parameter type come from the same resolved assembly, so the
            // value must be a boxed member of that assembly's FbDbType.
            var enumFbDbType = assemblyClient.GetType("FirebirdSql.Data.FirebirdClient.FbDbType");
            var fbParameterType = assemblyClient.GetType("FirebirdSql.Data.FirebirdClient.FbParameter");
            var p1 = Expression.Parameter(typeof(DbParameter));
            var p2 = Expression.Parameter(typeof(object));

            // Read from the argument's runtime type, so the first parameter passed decides which
            // PropertyInfo every later call uses.
            var propertyTypeParameter = parameter.GetType().GetPropertyCore("FbDbType");

            var convertedParameter = Expression.Convert(p1, fbParameterType);
            // The value is unboxed to FbDbType, so passing null makes the delegate throw.
            var convertedValue = Expression.Convert(p2, enumFbDbType);

            var assignExpr = Expression.Assign(Expression.Property(convertedParameter, propertyTypeParameter), convertedValue);

            SetFbDbType = Expression
                .Lambda<Action<DbParameter, object>>(assignExpr, p1, p2)
                .Compile();
        }

        // The parameter must be an FbParameter from that assembly; any other DbParameter fails the
        // cast inside the delegate.
        SetFbDbType(parameter, value);
    }

    /// <summary>
    /// Same pattern for MySql.Data: the value is unboxed to MySql.Data.MySqlClient.MySqlDbType and
    /// assigned to MySqlDbType.
    /// </summary>
    public static void SetMySqlDbType(DbParameter parameter, object value)
    {
        if (MySqlDataDbTypeSetter is null)
        {
            var assemblyClient = AssemblyResolver.GetMySqlDataAssembly();
            var enumMySqlDbType = assemblyClient.GetType("MySql.Data.MySqlClient.MySqlDbType");
            var mysqlParameterType = assemblyClient.GetType("MySql.Data.MySqlClient.MySqlParameter");
            var p1 = Expression.Parameter(typeof(DbParameter));
            var p2 = Expression.Parameter(typeof(object));

            var propertyTypeParameter = parameter.GetType().GetPropertyCore("MySqlDbType");

            var convertedParameter = Expression.Convert(p1, mysqlParameterType);
            var convertedValue = Expression.Convert(p2, enumMySqlDbType);

            var assignExpr = Expression.Assign(Expression.Property(convertedParameter, propertyTypeParameter), convertedValue);

            MySqlDataDbTypeSetter = Expression
                .Lambda<Action<DbParameter, object>>(assignExpr, p1, p2)
                .Compile();
        }

        MySqlDataDbTypeSetter(parameter, value);
    }

    /// <summary>
    /// Same property name as SetMySqlDbType but on the MySqlConnector types. It has a separate
    /// cache so the two clients' enums are never mixed.
    /// </summary>
    public static void SetMySqlConnectorDbType(DbParameter parameter, object value)
    {
        if (SetMySqlDbTypeAsMySqlConnector is null)
        {
            var assemblyClient = AssemblyResolver.GetMySqlConnectorAssembly();
            var enumMySqlDbType = assemblyClient.GetType("MySqlConnector.MySqlDbType");
            var mysqlParameterType = assemblyClient.GetType("MySqlConnector.MySqlParameter");
            var p1 = Expression.Parameter(typeof(DbParameter));
            var p2 = Expression.Parameter(typeof(object));

            var propertyTypeParameter = parameter.GetType().GetPropertyCore("MySqlDbType");

            var convertedParameter = Expression.Convert(p1, mysqlParameterType);
            var convertedValue = Expression.Convert(p2, enumMySqlDbType);

            var assignExpr = Expression.Assign(Expression.Property(convertedParameter, propertyTypeParameter), convertedValue);

            SetMySqlDbTypeAsMySqlConnector = Expression
                .Lambda<Action<DbParameter, object>>(assignExpr, p1, p2)
                .Compile();
        }

        SetMySqlDbTypeAsMySqlConnector(parameter, value);
    }

    /// <summary>
    /// Assigns Npgsql's DataTypeName string, which names the PostgreSQL type directly instead of
    /// going through the NpgsqlDbType enum. No conversion is compiled because the value is already
    /// a string.
    /// </summary>
    public static void SetNpgsqlDataTypeName(DbParameter parameter, string dataTypeName)
    {
        if (NpgsqlDataTypeNameSetter is null)
        {
            var npgsqlParameterType = AssemblyResolver.GetNpgsqlAssembly().GetType("Npgsql.NpgsqlParameter");
            var pDbParameter = Expression.Parameter(typeof(DbParameter));
            var pDataTypeName = Expression.Parameter(typeof(string));

            // Taken from the runtime type of the first parameter passed, and reused on every later
            // call.
            var dataTypeNameProperty = parameter.GetType().GetPropertyCore("DataTypeName");

            var convertedParameter = Expression.Convert(pDbParameter, npgsqlParameterType);

            var assignExpr = Expression.Assign(Expression.Property(convertedParameter, dataTypeNameProperty), pDataTypeName);

            NpgsqlDataTypeNameSetter = Expression
                .Lambda<Action<DbParameter, string>>(assignExpr, pDbParameter, pDataTypeName)
                .Compile();
        }

        NpgsqlDataTypeNameSetter(parameter, dataTypeName);
    }

    /// <summary>
    /// Assigns NpgsqlDbType. The enum is in the NpgsqlTypes namespace and the parameter type is in
    /// Npgsql, and both are resolved from the same assembly.
    /// </summary>
    public static void SetNpgsqlDbType(DbParameter parameter, object value)
    {
        if (SetPostgresDbType is null)
        {
            var assemblyClient = AssemblyResolver.GetNpgsqlAssembly();
            var enumNpgsqlDbType = assemblyClient.GetType("NpgsqlTypes.NpgsqlDbType");
            var npgsqlParameterType = assemblyClient.GetType("Npgsql.NpgsqlParameter");
            var pDbParameter = Expression.Parameter(typeof(DbParameter));
            var pObject = Expression.Parameter(typeof(object));

            var npgsqlDbTypePropertyParameter = parameter.GetType().GetPropertyCore("NpgsqlDbType");

            var convertedParameter = Expression.Convert(pDbParameter, npgsqlParameterType);

            var convertedValue = Expression.Convert(pObject, enumNpgsqlDbType);

            var assignExpr = Expression.Assign(Expression.Property(convertedParameter, npgsqlDbTypePropertyParameter), convertedValue);

            SetPostgresDbType = Expression
                .Lambda<Action<DbParameter, object>>(assignExpr, pDbParameter, pObject)
                .Compile();
        }

        SetPostgresDbType(parameter, value);
    }

    /// <summary>
    /// Devart PostgreSQL setter: the value is unboxed to Devart.Data.PostgreSql.PgSqlType and
    /// stored in the PgSqlType property.
    /// </summary>
    public static void SetDevartPgSqlType(DbParameter parameter, object value)
    {
        if (SetPostgresDbTypeAsDevart is null)
        {
            var assemblyClient = AssemblyResolver.GetDevartPgSqlAssembly();
            var enumNpgsqlDbType = assemblyClient.GetType("Devart.Data.PostgreSql.PgSqlType");
            var npgsqlParameterType = assemblyClient.GetType("Devart.Data.PostgreSql.PgSqlParameter");
            var pDbParameter = Expression.Parameter(typeof(DbParameter));
            var pObject = Expression.Parameter(typeof(object));

            var npgsqlDbTypePropertyParameter = parameter.GetType().GetPropertyCore("PgSqlType");

            var convertedParameter = Expression.Convert(pDbParameter, npgsqlParameterType);

            var convertedValue = Expression.Convert(pObject, enumNpgsqlDbType);

            var assignExpr = Expression.Assign(Expression.Property(convertedParameter, npgsqlDbTypePropertyParameter), convertedValue);

            SetPostgresDbTypeAsDevart = Expression
                .Lambda<Action<DbParameter, object>>(assignExpr, pDbParameter, pObject)
                .Compile();
        }

        SetPostgresDbTypeAsDevart(parameter, value);
    }

    /// <summary>
    /// Oracle.DataAccess setter. The enum and parameter types are resolved from that client's
    /// assembly, so an OracleParameter from Oracle.ManagedDataAccess passed here fails the cast.
    /// </summary>
    public static void SetOracleDataAccessDbType(DbParameter parameter, object value)
    {
        if (SetOracleDbType is null)
        {
            var assemblyClient = AssemblyResolver.GetOracleDataAccessAssembly();
            var enumOracleDbType = assemblyClient.GetType("Oracle.DataAccess.Client.OracleDbType");
            var orcParameterType = assemblyClient.GetType("Oracle.DataAccess.Client.OracleParameter");
            var p1 = Expression.Parameter(typeof(DbParameter));
            var p2 = Expression.Parameter(typeof(object));

            var propertyTypeParameter = parameter.GetType().GetPropertyCore("OracleDbType");

            var convertedParameter = Expression.Convert(p1, orcParameterType);
            var convertedValue = Expression.Convert(p2, enumOracleDbType);

            var assignExpr = Expression.Assign(Expression.Property(convertedParameter, propertyTypeParameter), convertedValue);

            SetOracleDbType = Expression
                .Lambda<Action<DbParameter, object>>(assignExpr, p1, p2)
                .Compile();
        }

        SetOracleDbType(parameter, value);
    }

    /// <summary>
    /// Same as SetOracleDataAccessDbType but for Oracle.ManagedDataAccess. It has its own cache
    /// because the two clients' OracleDbType enums are distinct types.
    /// </summary>
    public static void SetOracleManagedDbType(DbParameter parameter, object value)
    {
        if (SetOracleDbTypeAsManaged is null)
        {
            var assemblyClient = AssemblyResolver.GetOracleManagedDataAccessAssembly();
            var enumOracleDbType = assemblyClient.GetType("Oracle.ManagedDataAccess.Client.OracleDbType");
            var orcParameterType = assemblyClient.GetType("Oracle.ManagedDataAccess.Client.OracleParameter");
            var p1 = Expression.Parameter(typeof(DbParameter));
            var p2 = Expression.Parameter(typeof(object));

            var propertyTypeParameter = parameter.GetType().GetPropertyCore("OracleDbType");

            var convertedParameter = Expression.Convert(p1, orcParameterType);
            var convertedValue = Expression.Convert(p2, enumOracleDbType);

            var assignExpr = Expression.Assign(Expression.Property(convertedParameter, propertyTypeParameter), convertedValue);

            SetOracleDbTypeAsManaged = Expression
                .Lambda<Action<DbParameter, object>>(assignExpr, p1, p2)
                .Compile();
        }

        SetOracleDbTypeAsManaged(parameter, value);
    }

    /// <summary>
    /// Devart MySQL setter. The property is MySqlType rather than MySqlDbType, and values are
    /// unboxed to Devart.Data.MySql.MySqlType.
    /// </summary>
    public static void SetDevartMySqlType(DbParameter parameter, object value)
    {
        if (DevartMySqlTypeSetter is null)
        {
            var assemblyClient = AssemblyResolver.GetDevartMySqlAssembly();
            var enumMySqlType = assemblyClient.GetType("Devart.Data.MySql.MySqlType");
            var mySqlParameterType = assemblyClient.GetType("Devart.Data.MySql.MySqlParameter");
            var p1 = Expression.Parameter(typeof(DbParameter));
            var p2 = Expression.Parameter(typeof(object));

            var mySqlTypeProperty = parameter.GetType().GetPropertyCore("MySqlType");

            var convertedParameter = Expression.Convert(p1, mySqlParameterType);
            var convertedValue = Expression.Convert(p2, enumMySqlType);

            var assignExpr = Expression.Assign(Expression.Property(convertedParameter, mySqlTypeProperty), convertedValue);

            DevartMySqlTypeSetter = Expression
                .Lambda<Action<DbParameter, object>>(assignExpr, p1, p2)
                .Compile();
        }

        DevartMySqlTypeSetter(parameter, value);
    }

    /// <summary>
    /// Devart Oracle setter, assigning OracleDbType on Devart.Data.Oracle.OracleParameter with
    /// values unboxed to that assembly's own OracleDbType enum.
    /// </summary>
    public static void SetDevartOracleDbType(DbParameter parameter, object value)
    {
        if (DevartOracleDbTypeSetter is null)
        {
            var assemblyClient = AssemblyResolver.GetDevartOracleAssembly();
            var enumOracleDbType = assemblyClient.GetType("Devart.Data.Oracle.OracleDbType");
            var orcParameterType = assemblyClient.GetType("Devart.Data.Oracle.OracleParameter");
            var p1 = Expression.Parameter(typeof(DbParameter));
            var p2 = Expression.Parameter(typeof(object));

            var propertyTypeParameter = parameter.GetType().GetPropertyCore("OracleDbType");

            var convertedParameter = Expression.Convert(p1, orcParameterType);
            var convertedValue = Expression.Convert(p2, enumOracleDbType);

            var assignExpr = Expression.Assign(Expression.Property(convertedParameter, propertyTypeParameter), convertedValue);

            DevartOracleDbTypeSetter = Expression
                .Lambda<Action<DbParameter, object>>(assignExpr, p1, p2)
                .Compile();
        }

        // As in each setter here, the cached delegate runs on every call, including the call that
        // built it.
        DevartOracleDbTypeSetter(parameter, value);
    }
}
