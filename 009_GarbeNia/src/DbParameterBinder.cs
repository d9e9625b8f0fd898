/*
 * Assigns provider-specific type information to a DbParameter without the code referencing the
 * client assemblies directly. This covers SqlDbType, precision and scale, UDT names, and the
 * native type enums of the Firebird, MySQL, PostgreSQL and Oracle clients. On its first call, each
 * public method loads the provider assembly through ProviderAssemblies and finds the parameter
 * type and property by name. It then compiles an expression tree that casts the DbParameter to
 * that concrete type and assigns the property, storing the delegate in a private static field that
 * every later call reuses. The SQL Server methods pick between System.Data.SqlClient and
 * Microsoft.Data.SqlClient delegates by the boolean that
 * operation.Context.PrepareOperation(operation) returns.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Linq.Expressions;
using System.Reflection;
using GarbeNia;
using GarbeNia.Internal;

/// <summary>
/// Holds no instance state. Every member is static, and each delegate field below is filled the
/// first time the matching method runs and is never cleared by this class.
/// </summary>
internal class DbParameterBinder
{
	/// <summary>
	/// Sets Precision and Scale on a SQL Server parameter in one delegate call. For example, a
	/// decimal(18,2) column passes precision 18 and scale 2, and the compiled block assigns
	/// Precision = 18 and then Scale = 2 on the parameter cast to the chosen client's SqlParameter
	/// type.
	/// </summary>
	public static void SetPrecisionAndScale(BulkOperation operation, DbParameter parameter, byte precision, byte scale)
	{
		// A false result routes to the System.Data.SqlClient delegate and a true result to the
		// Microsoft.Data.SqlClient one. Each is cached in its own field, so both can exist side by
		// side.
		if (!operation.Context.PrepareOperation(operation))
		{
			if (DbParameterBinder.systemSqlPrecisionScaleSetter == null)
			{
				// The assembly is resolved from the operation and the parameter type is looked up
				// by its full name. Here Precision and Scale are read from that resolved type
				// itself, not from the runtime type of the argument.
				Type type = ProviderAssemblies.ResolveSqlClientAssembly(operation).GetType("System.Data.SqlClient.SqlParameter");
				ParameterExpression parameterExpression = Expression.Parameter(typeof(DbParameter));
				PropertyInfo propertyCore = type.GetPropertyCore("Precision");
				PropertyInfo propertyCore2 = type.GetPropertyCore("Scale");
				ParameterExpression parameterExpression2 = Expression.Parameter(typeof(byte));
				ParameterExpression parameterExpression3 = Expression.Parameter(typeof(byte));
				// One Convert node feeds both property accesses, so the cast from DbParameter to
				// SqlParameter appears once in the tree.
				UnaryExpression unaryExpression = Expression.Convert(parameterExpression, type);
				MemberExpression left = Expression.Property(unaryExpression, propertyCore);
				MemberExpression left2 = Expression.Property(unaryExpression, propertyCore2);
				// The block runs the Precision assignment before the Scale assignment. The
				// lambda's parameter order (parameter, precision, scale) is the order the call
				// below must use.
				DbParameterBinder.systemSqlPrecisionScaleSetter = Expression.Lambda<Action<DbParameter, byte, byte>>(Expression.Block(Expression.Assign(left, parameterExpression2), Expression.Assign(left2, parameterExpression3)), new ParameterExpression[]
				{
					parameterExpression,
					parameterExpression2,
					parameterExpression3
				}).Compile();
			}
			// Runs on every call, including the first. The cast to SqlParameter happens inside the
			// delegate, so a parameter from another provider fails here rather than while the
			// delegate is built.
			DbParameterBinder.systemSqlPrecisionScaleSetter(parameter, precision, scale);
			return;
		}
		// Same construction as the branch above, but against Microsoft.Data.SqlClient.SqlParameter
		// and stored in its own field.
		if (DbParameterBinder.microsoftSqlPrecisionScaleSetter == null)
		{
			Type type2 = ProviderAssemblies.ResolveSqlClientAssembly(operation).GetType("Microsoft.Data.SqlClient.SqlParameter");
			PropertyInfo propertyCore3 = type2.GetPropertyCore("Precision");
			PropertyInfo propertyCore4 = type2.GetPropertyCore("Scale");
			ParameterExpression parameterExpression4 = Expression.Parameter(typeof(DbParameter));
			ParameterExpression parameterExpression5 = Expression.Parameter(typeof(byte));
			ParameterExpression parameterExpression6 = Expression.Parameter(typeof(byte));
			UnaryExpression unaryExpression2 = Expression.Convert(parameterExpression4, type2);
			MemberExpression left3 = Expression.Property(unaryExpression2, propertyCore3);
			MemberExpression left4 = Expression.Property(unaryExpression2, propertyCore4);
			DbParameterBinder.microsoftSqlPrecisionScaleSetter = Expression.Lambda<Action<DbParameter, byte, byte>>(Expression.Block(Expression.Assign(left3, parameterExpression5), Expression.Assign(left4, parameterExpression6)), new ParameterExpression[]
			{
				parameterExpression4,
				parameterExpression5,
				parameterExpression6
			}).Compile();
		}
		DbParameterBinder.microsoftSqlPrecisionScaleSetter(parameter, precision, scale);
	}

	/// <summary>
	/// Sets UdtTypeName on a SQL Server parameter. A true PrepareOperation result selects
	/// Microsoft.Data.SqlClient and a false one selects System.Data.SqlClient, the reverse order of
	/// the branches in SetPrecisionAndScale.
	/// </summary>
	public static void SetUdtTypeName(BulkOperation operation, DbParameter parameter, string udtTypeName)
	{
		if (operation.Context.PrepareOperation(operation))
		{
			if (DbParameterBinder.microsoftSqlUdtTypeNameSetter == null)
			{
				Type type = ProviderAssemblies.ResolveSqlClientAssembly(operation).GetType("Microsoft.Data.SqlClient.SqlParameter");
				// The UdtTypeName property comes from the runtime type of the parameter passed on
				// this first call, while the cast target comes from the resolved assembly. The
				// delegate built from them is reused for every later parameter.
				PropertyInfo propertyCore = parameter.GetType().GetPropertyCore("UdtTypeName");
				ParameterExpression parameterExpression = Expression.Parameter(typeof(DbParameter));
				ParameterExpression parameterExpression2 = Expression.Parameter(typeof(string));
				DbParameterBinder.microsoftSqlUdtTypeNameSetter = Expression.Lambda<Action<DbParameter, string>>(Expression.Assign(Expression.Property(Expression.Convert(parameterExpression, type), propertyCore), parameterExpression2), new ParameterExpression[]
				{
					parameterExpression,
					parameterExpression2
				}).Compile();
			}
			DbParameterBinder.microsoftSqlUdtTypeNameSetter(parameter, udtTypeName);
			return;
		}
		if (DbParameterBinder.systemSqlUdtTypeNameSetter == null)
		{
			Type type2 = ProviderAssemblies.ResolveSqlClientAssembly(operation).GetType("System.Data.SqlClient.SqlParameter");
			PropertyInfo propertyCore2 = parameter.GetType().GetPropertyCore("UdtTypeName");
			// A null property means the runtime parameter type exposes no UdtTypeName, so the
			// method throws before anything is cached. The field stays null, and every later call
			// repeats the lookup and throws again.
			if (propertyCore2 == null)
			{
				throw new Exception("Oops! Udt is not supported on this platform. System.Data.SqlClient v4.5 or greater must be used.");
			}
			ParameterExpression parameterExpression3 = Expression.Parameter(typeof(DbParameter));
			UnaryExpression arg = Expression.Convert(parameterExpression3, type2);
			ParameterExpression parameterExpression4 = Expression.Parameter(typeof(string));
			DbParameterBinder.systemSqlUdtTypeNameSetter = Expression.Lambda<Action<DbParameter, string>>(Expression.Assign(Expression.Property(arg, propertyCore2), parameterExpression4), new ParameterExpression[]
			{
				parameterExpression3,
				parameterExpression4
			}).Compile();
		}
		// udtTypeName is assigned exactly as given; the delegate does no checking of the string.
		DbParameterBinder.systemSqlUdtTypeNameSetter(parameter, udtTypeName);
	}

	/// <summary>
	/// Sets SqlDbType on a SQL Server parameter. dbType is typed object, but the delegate unboxes
	/// it to System.Data.SqlDbType, so callers pass a boxed value such as SqlDbType.Decimal. A
	/// value that cannot be unboxed to that enum makes the conversion fail when the delegate runs.
	/// </summary>
	public static void SetSqlDbType(BulkOperation operation, DbParameter parameter, object dbType)
	{
		if (operation.Context.PrepareOperation(operation))
		{
			if (DbParameterBinder.microsoftSqlDbTypeSetter == null)
			{
				Assembly assembly = ProviderAssemblies.ResolveSqlClientAssembly(operation);
				// Both SQL Server clients use the SqlDbType enum from System.Data, so the enum is
				// taken with typeof rather than looked up in the resolved assembly. Only the
				// parameter type differs between the two branches.
				Type type = typeof(SqlDbType);
				Type type2 = assembly.GetType("Microsoft.Data.SqlClient.SqlParameter");
				PropertyInfo propertyCore = parameter.GetType().GetPropertyCore("SqlDbType");
				ParameterExpression parameterExpression = Expression.Parameter(typeof(DbParameter));
				ParameterExpression parameterExpression2 = Expression.Parameter(typeof(object));
				DbParameterBinder.microsoftSqlDbTypeSetter = Expression.Lambda<Action<DbParameter, object>>(Expression.Assign(Expression.Property(Expression.Convert(parameterExpression, type2), propertyCore), Expression.Convert(parameterExpression2, type)), new ParameterExpression[]
				{
					parameterExpression,
					parameterExpression2
				}).Compile();
			}
			DbParameterBinder.microsoftSqlDbTypeSetter(parameter, dbType);
			return;
		}
		// Branch for a false PrepareOperation result. It builds the same delegate shape against
		// System.Data.SqlClient.SqlParameter and caches it separately.
		if (DbParameterBinder.systemSqlDbTypeSetter == null)
		{
			Assembly assembly2 = ProviderAssemblies.ResolveSqlClientAssembly(operation);
			Type type3 = typeof(SqlDbType);
			Type type4 = assembly2.GetType("System.Data.SqlClient.SqlParameter");
			// As in the other branch, the SqlDbType property is read from the runtime type of the
			// first parameter seen on this path.
			PropertyInfo propertyCore2 = parameter.GetType().GetPropertyCore("SqlDbType");
			ParameterExpression parameterExpression3 = Expression.Parameter(typeof(DbParameter));
			ParameterExpression parameterExpression4 = Expression.Parameter(typeof(object));
			DbParameterBinder.systemSqlDbTypeSetter = Expression.Lambda<Action<DbParameter, object>>(Expression.Assign(Expression.Property(Expression.Convert(parameterExpression3, type4), propertyCore2), Expression.Convert(parameterExpression4, type3)), new ParameterExpression[]
			{
				parameterExpression3,
				parameterExpression4
			}).Compile();
		}
		DbParameterBinder.systemSqlDbTypeSetter(parameter, dbType);
	}

	/// <summary>
	/// Sets FbDbType on a Firebird parameter. Unlike the SQL Server methods it takes no operation:
	/// the assembly comes from ProviderAssemblies.GetFirebirdAssembly, and there is a single
	/// delegate to cache.
	/// </summary>
	public static void SetFirebirdDbType(DbParameter parameter, object dbType)
	{
		if (DbParameterBinder.firebirdDbTypeSetter == null)
		{
			Assembly assembly = ProviderAssemblies.GetFirebirdAssembly();
			// The enum type is loaded from the provider assembly by name, and the delegate unboxes
			// dbType to it. dbType must therefore be a boxed value of that enum, or one that
			// unboxes to it.
			Type type = assembly.GetType("FirebirdSql.Data.FirebirdClient.FbDbType");
			Type type2 = assembly.GetType("FirebirdSql.Data.FirebirdClient.FbParameter");
			PropertyInfo propertyCore = parameter.GetType().GetPropertyCore("FbDbType");
			ParameterExpression parameterExpression = Expression.Parameter(typeof(DbParameter));
			ParameterExpression parameterExpression2 = Expression.Parameter(typeof(object));
			// Two conversions are compiled: DbParameter to FbParameter for the target, and object
			// to FbDbType for the value. Both are checked only when the delegate runs.
			DbParameterBinder.firebirdDbTypeSetter = Expression.Lambda<Action<DbParameter, object>>(Expression.Assign(Expression.Property(Expression.Convert(parameterExpression, type2), propertyCore), Expression.Convert(parameterExpression2, type)), new ParameterExpression[]
			{
				parameterExpression,
				parameterExpression2
			}).Compile();
		}
		DbParameterBinder.firebirdDbTypeSetter(parameter, dbType);
	}

	/// <summary>
	/// Sets MySqlDbType for a MySql.Data parameter. It follows the same load-once, compile-once
	/// pattern, with the enum and parameter types looked up by full name in that assembly.
	/// </summary>
	public static void SetMySqlDbType(DbParameter parameter, object dbType)
	{
		if (DbParameterBinder.mySqlDbTypeSetter == null)
		{
			Assembly assembly = ProviderAssemblies.GetMySqlDataAssembly();
			Type type = assembly.GetType("MySql.Data.MySqlClient.MySqlDbType");
			Type type2 = assembly.GetType("MySql.Data.MySqlClient.MySqlParameter");
			PropertyInfo propertyCore = parameter.GetType().GetPropertyCore("MySqlDbType");
			ParameterExpression parameterExpression = Expression.Parameter(typeof(DbParameter));
			ParameterExpression parameterExpression2 = Expression.Parameter(typeof(object));
			DbParameterBinder.mySqlDbTypeSetter = Expression.Lambda<Action<DbParameter, object>>(Expression.Assign(Expression.Property(Expression.Convert(parameterExpression, type2), propertyCore), Expression.Convert(parameterExpression2, type)), new ParameterExpression[]
			{
				parameterExpression,
				parameterExpression2
			}).Compile();
		}
		DbParameterBinder.mySqlDbTypeSetter(parameter, dbType);
	}

	/// <summary>
	/// Same pattern for the Devart.Data.MySql client, whose parameter property is MySqlType rather
	/// than MySqlDbType.
	/// </summary>
	public static void SetDevartMySqlType(DbParameter parameter, object dbType)
	{
		if (DbParameterBinder.devartMySqlTypeSetter == null)
		{
			Assembly assembly = ProviderAssemblies.GetDevartMySqlAssembly();
			Type type = assembly.GetType("Devart.Data.MySql.MySqlType");
			Type type2 = assembly.GetType("Devart.Data.MySql.MySqlParameter");
			PropertyInfo propertyCore = parameter.GetType().GetPropertyCore("MySqlType");
			ParameterExpression parameterExpression = Expression.Parameter(typeof(DbParameter));
			ParameterExpression parameterExpression2 = Expression.Parameter(typeof(object));
			DbParameterBinder.devartMySqlTypeSetter = Expression.Lambda<Action<DbParameter, object>>(Expression.Assign(Expression.Property(Expression.Convert(parameterExpression, type2), propertyCore), Expression.Convert(parameterExpression2, type)), new ParameterExpression[]
			{
				parameterExpression,
				parameterExpression2
			}).Compile();
		}
		DbParameterBinder.devartMySqlTypeSetter(parameter, dbType);
	}

	/// <summary>
	/// Same pattern for the MySqlConnector client. Its enum and parameter types live in the
	/// MySqlConnector namespace, so this delegate is separate from the MySql.Data one even though
	/// both assign a property named MySqlDbType.
	/// </summary>
	public static void SetMySqlConnectorDbType(DbParameter parameter, object dbType)
	{
		if (DbParameterBinder.mySqlConnectorDbTypeSetter == null)
		{
			Assembly assembly = ProviderAssemblies.GetMySqlConnectorAssembly();
			Type type = assembly.GetType("MySqlConnector.MySqlDbType");
			Type type2 = assembly.GetType("MySqlConnector.MySqlParameter");
			PropertyInfo propertyCore = parameter.GetType().GetPropertyCore("MySqlDbType");
			ParameterExpression parameterExpression = Expression.Parameter(typeof(DbParameter));
			ParameterExpression parameterExpression2 = Expression.Parameter(typeof(object));
			DbParameterBinder.mySqlConnectorDbTypeSetter = Expression.Lambda<Action<DbParameter, object>>(Expression.Assign(Expression.Property(Expression.Convert(parameterExpression, type2), propertyCore), Expression.Convert(parameterExpression2, type)), new ParameterExpression[]
			{
				parameterExpression,
				parameterExpression2
			}).Compile();
		}
		DbParameterBinder.mySqlConnectorDbTypeSetter(parameter, dbType);
	}

	/// <summary>
	/// Sets NpgsqlDbType. The enum is looked up in the NpgsqlTypes namespace and the parameter type
	/// in Npgsql, both inside the assembly from GetNpgsqlAssembly.
	/// </summary>
	public static void SetNpgsqlDbType(DbParameter parameter, object dbType)
	{
		if (DbParameterBinder.npgsqlDbTypeSetter == null)
		{
			Assembly assembly = ProviderAssemblies.GetNpgsqlAssembly();
			Type type = assembly.GetType("NpgsqlTypes.NpgsqlDbType");
			Type type2 = assembly.GetType("Npgsql.NpgsqlParameter");
			PropertyInfo propertyCore = parameter.GetType().GetPropertyCore("NpgsqlDbType");
			ParameterExpression parameterExpression = Expression.Parameter(typeof(DbParameter));
			ParameterExpression parameterExpression2 = Expression.Parameter(typeof(object));
			DbParameterBinder.npgsqlDbTypeSetter = Expression.Lambda<Action<DbParameter, object>>(Expression.Assign(Expression.Property(Expression.Convert(parameterExpression, type2), propertyCore), Expression.Convert(parameterExpression2, type)), new ParameterExpression[]
			{
				parameterExpression,
				parameterExpression2
			}).Compile();
		}
		DbParameterBinder.npgsqlDbTypeSetter(parameter, dbType);
	}

	/// <summary>
	/// Sets DataTypeName on an Npgsql parameter as a plain string, so no enum conversion is built.
	/// It uses the same assembly lookup as SetNpgsqlDbType but caches its own delegate.
	/// </summary>
	public static void SetNpgsqlDataTypeName(DbParameter parameter, string dataTypeName)
	{
		if (DbParameterBinder.npgsqlDataTypeNameSetter == null)
		{
			Type type = ProviderAssemblies.GetNpgsqlAssembly().GetType("Npgsql.NpgsqlParameter");
			PropertyInfo propertyCore = parameter.GetType().GetPropertyCore("DataTypeName");
			ParameterExpression parameterExpression = Expression.Parameter(typeof(DbParameter));
			ParameterExpression parameterExpression2 = Expression.Parameter(typeof(string));
			DbParameterBinder.npgsqlDataTypeNameSetter = Expression.Lambda<Action<DbParameter, string>>(Expression.Assign(Expression.Property(Expression.Convert(parameterExpression, type), propertyCore), parameterExpression2), new ParameterExpression[]
			{
				parameterExpression,
				parameterExpression2
			}).Compile();
		}
		DbParameterBinder.npgsqlDataTypeNameSetter(parameter, dataTypeName);
	}

	/// <summary>
	/// Sets PgSqlType on a Devart.Data.PostgreSql parameter using the same cached expression-tree
	/// setter.
	/// </summary>
	public static void SetDevartPgSqlType(DbParameter parameter, object dbType)
	{
		if (DbParameterBinder.devartPgSqlTypeSetter == null)
		{
			Assembly assembly = ProviderAssemblies.GetDevartPostgreSqlAssembly();
			Type type = assembly.GetType("Devart.Data.PostgreSql.PgSqlType");
			Type type2 = assembly.GetType("Devart.Data.PostgreSql.PgSqlParameter");
			PropertyInfo propertyCore = parameter.GetType().GetPropertyCore("PgSqlType");
			ParameterExpression parameterExpression = Expression.Parameter(typeof(DbParameter));
			ParameterExpression parameterExpression2 = Expression.Parameter(typeof(object));
			DbParameterBinder.devartPgSqlTypeSetter = Expression.Lambda<Action<DbParameter, object>>(Expression.Assign(Expression.Property(Expression.Convert(parameterExpression, type2), propertyCore), Expression.Convert(parameterExpression2, type)), new ParameterExpression[]
			{
				parameterExpression,
				parameterExpression2
			}).Compile();
		}
		DbParameterBinder.devartPgSqlTypeSetter(parameter, dbType);
	}

	/// <summary>
	/// Sets OracleDbType for the Oracle.DataAccess client. SetOracleManagedDbType and
	/// SetDevartOracleDbType assign a property with the same name, but each has its own enum and
	/// parameter type, so each needs its own delegate and field.
	/// </summary>
	public static void SetOracleDbType(DbParameter parameter, object dbType)
	{
		if (DbParameterBinder.oracleDbTypeSetter == null)
		{
			Assembly assembly = ProviderAssemblies.GetOracleDataAccessAssembly();
			Type type = assembly.GetType("Oracle.DataAccess.Client.OracleDbType");
			Type type2 = assembly.GetType("Oracle.DataAccess.Client.OracleParameter");
			PropertyInfo propertyCore = parameter.GetType().GetPropertyCore("OracleDbType");
			ParameterExpression parameterExpression = Expression.Parameter(typeof(DbParameter));
			ParameterExpression parameterExpression2 = Expression.Parameter(typeof(object));
			DbParameterBinder.oracleDbTypeSetter = Expression.Lambda<Action<DbParameter, object>>(Expression.Assign(Expression.Property(Expression.Convert(parameterExpression, type2), propertyCore), Expression.Convert(parameterExpression2, type)), new ParameterExpression[]
			{
				parameterExpression,
				parameterExpression2
			}).Compile();
		}
		DbParameterBinder.oracleDbTypeSetter(parameter, dbType);
	}

	/// <summary>
	/// Variant for Oracle.ManagedDataAccess.Client; identical in shape to SetOracleDbType but bound
	/// to that namespace's types.
	/// </summary>
	public static void SetOracleManagedDbType(DbParameter parameter, object dbType)
	{
		if (DbParameterBinder.oracleManagedDbTypeSetter == null)
		{
			Assembly assembly = ProviderAssemblies.GetOracleManagedDataAccessAssembly();
			Type type = assembly.GetType("Oracle.ManagedDataAccess.Client.OracleDbType");
			Type type2 = assembly.GetType("Oracle.ManagedDataAccess.Client.OracleParameter");
			PropertyInfo propertyCore = parameter.GetType().GetPropertyCore("OracleDbType");
			ParameterExpression parameterExpression = Expression.Parameter(typeof(DbParameter));
			ParameterExpression parameterExpression2 = Expression.Parameter(typeof(object));
			DbParameterBinder.oracleManagedDbTypeSetter = Expression.Lambda<Action<DbParameter, object>>(Expression.Assign(Expression.Property(Expression.Convert(parameterExpression, type2), propertyCore), Expression.Convert(parameterExpression2, type)), new ParameterExpression[]
			{
				parameterExpression,
				parameterExpression2
			}).Compile();
		}
		DbParameterBinder.oracleManagedDbTypeSetter(parameter, dbType);
	}

	/// <summary>
	/// Variant for the Devart.Data.Oracle client, cached in its own field.
	/// </summary>
	public static void SetDevartOracleDbType(DbParameter parameter, object dbType)
	{
		if (DbParameterBinder.devartOracleDbTypeSetter == null)
		{
			Assembly assembly = ProviderAssemblies.GetDevartOracleAssembly();
			Type type = assembly.GetType("Devart.Data.Oracle.OracleDbType");
			Type type2 = assembly.GetType("Devart.Data.Oracle.OracleParameter");
			PropertyInfo propertyCore = parameter.GetType().GetPropertyCore("OracleDbType");
			ParameterExpression parameterExpression = Expression.Parameter(typeof(DbParameter));
			ParameterExpression parameterExpression2 = Expression.Parameter(typeof(object));
			DbParameterBinder.devartOracleDbTypeSetter = Expression.Lambda<Action<DbParameter, object>>(Expression.Assign(Expression.Property(Expression.Convert(parameterExpression, type2), propertyCore), Expression.Convert(parameterExpression2, type)), new ParameterExpression[]
			{
				parameterExpression,
				parameterExpression2
			}).Compile();
		}
		DbParameterBinder.devartOracleDbTypeSetter(parameter, dbType);
	}

	/// <summary>
	/// Compiled setters, one per client and property. Each is null until its method's first call
	/// and is then reused for every later call.
	/// </summary>
	private static Action<DbParameter, byte, byte> microsoftSqlPrecisionScaleSetter;

	/// <summary>
	/// Counterpart of the field above for System.Data.SqlClient. Both fields may be filled in one
	/// process if PrepareOperation returns true for some operations and false for others.
	/// </summary>
	private static Action<DbParameter, byte, byte> systemSqlPrecisionScaleSetter;

	/// <summary>
	/// Built from the UdtTypeName property of the first parameter passed on the
	/// Microsoft.Data.SqlClient path.
	/// </summary>
	private static Action<DbParameter, string> microsoftSqlUdtTypeNameSetter;

	/// <summary>
	/// Takes the SqlDbType boxed as object and unboxes it inside the delegate; see SetSqlDbType.
	/// </summary>
	private static Action<DbParameter, object> microsoftSqlDbTypeSetter;

	/// <summary>
	/// Left null if the first System.Data.SqlClient parameter lacks UdtTypeName, because
	/// SetUdtTypeName throws before assigning it.
	/// </summary>
	private static Action<DbParameter, string> systemSqlUdtTypeNameSetter;

	private static Action<DbParameter, object> systemSqlDbTypeSetter;

	/// <summary>
	/// Unboxes dbType to the MySql.Data enum type; the MySqlConnector setter below uses a different
	/// enum type of the same simple name.
	/// </summary>
	private static Action<DbParameter, object> mySqlDbTypeSetter;

	private static Action<DbParameter, object> devartMySqlTypeSetter;

	private static Action<DbParameter, object> mySqlConnectorDbTypeSetter;

	private static Action<DbParameter, object> npgsqlDbTypeSetter;

	/// <summary>
	/// String-valued setter; unlike the neighbouring fields it does no enum unboxing.
	/// </summary>
	private static Action<DbParameter, string> npgsqlDataTypeNameSetter;

	private static Action<DbParameter, object> devartPgSqlTypeSetter;

	/// <summary>
	/// The three Oracle setters each target a different OracleParameter type, so a delegate built
	/// for one client cannot be used with another client's parameters.
	/// </summary>
	private static Action<DbParameter, object> oracleDbTypeSetter;

	private static Action<DbParameter, object> oracleManagedDbTypeSetter;

	private static Action<DbParameter, object> devartOracleDbTypeSetter;

	/// <summary>
	/// Filled by SetFirebirdDbType; like the other single-client fields, it does not depend on any
	/// operation or context.
	/// </summary>
	private static Action<DbParameter, object> firebirdDbTypeSetter;
}
