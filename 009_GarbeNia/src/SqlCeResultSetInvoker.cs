/*
 * Calls SQL Server Compact result-set operations on a DbDataReader through delegates compiled at
 * run time, with no compile-time reference to the SqlServerCe assembly. On its first call, each
 * method loads that assembly through ProviderAssemblies and builds an expression tree that casts
 * the reader parameter to SqlCeResultSet. It then compiles the tree into a delegate stored in a
 * static field, which every later call reuses. Option arguments are passed as int and converted to
 * the provider's enum types inside the delegate, so callers pass the enum's underlying value.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Linq.Expressions;
using System.Reflection;

internal class SqlCeResultSetInvoker
{
	/// <summary>
	/// Each field holds the compiled delegate for one result-set method. It stays null until the
	/// matching Invoke method first runs and is never reset afterwards.
	/// </summary>
	private static Func<DbDataReader, int, object[], bool> seekInvoker;
	private static Action<DbDataReader> deleteInvoker;
	private static Action<DbDataReader> updateInvoker;
	private static Func<DbDataReader, IDataRecord> createRecordInvoker;
	private static Action<DbDataReader, IDataRecord, int> insertInvoker;
	private static Action<DbDataReader, int, object> setValueInvoker;

	public static bool InvokeSeek(DbDataReader reader, int seekOptions, object[] values)
	{
		if (seekInvoker == null)
		{
			Assembly assembly = ProviderAssemblies.GetSqlServerCeAssembly();
			Type resultSetType = assembly.GetType("System.Data.SqlServerCe.SqlCeResultSet");
			Type seekOptionsType = assembly.GetType("System.Data.SqlServerCe.DbSeekOptions");
			// The method is looked up on the runtime type of the reader passed on the first call,
			// while the call target is that reader cast to SqlCeResultSet. The method found must
			// be callable on SqlCeResultSet, or Expression.Call throws while the delegate is being
			// built.
			MethodInfo seekMethod = GarbeNia.Internal.CoreExtensions.GetMethodCore(reader.GetType(), "Seek", new Type[] { seekOptionsType, typeof(object[]) });
			ParameterExpression readerParameter = Expression.Parameter(typeof(DbDataReader));
			// The cast throws InvalidCastException when a reader is not a SqlCeResultSet, so only
			// readers from that provider may be passed.
			UnaryExpression resultSet = Expression.Convert(readerParameter, resultSetType);
			ParameterExpression optionsParameter = Expression.Parameter(typeof(int));
			// An int-to-enum conversion does no range check, so an int outside the defined members
			// still becomes a DbSeekOptions value and is handed to Seek as-is.
			UnaryExpression options = Expression.Convert(optionsParameter, seekOptionsType);
			ParameterExpression valuesParameter = Expression.Parameter(typeof(object[]));
			seekInvoker = Expression.Lambda<Func<DbDataReader, int, object[], bool>>(
				Expression.Call(resultSet, seekMethod, options, valuesParameter),
				new ParameterExpression[] { readerParameter, optionsParameter, valuesParameter }).Compile();
		}
		// Seek's bool result is returned unchanged; every call after the first goes straight to
		// this line.
		return seekInvoker.Invoke(reader, seekOptions, values);
	}

	public static void InvokeDelete(DbDataReader reader)
	{
		if (deleteInvoker == null)
		{
			Type resultSetType = ProviderAssemblies.GetSqlServerCeAssembly().GetType("System.Data.SqlServerCe.SqlCeResultSet");
			ParameterExpression readerParameter = Expression.Parameter(typeof(DbDataReader));
			// As with Seek, the method is looked up on the first reader's runtime type, here with
			// an empty parameter list.
			MethodInfo deleteMethod = GarbeNia.Internal.CoreExtensions.GetMethodCore(reader.GetType(), "Delete", new Type[0]);
			deleteInvoker = Expression.Lambda<Action<DbDataReader>>(
				Expression.Call(Expression.Convert(readerParameter, resultSetType), deleteMethod),
				new ParameterExpression[] { readerParameter }).Compile();
		}
		deleteInvoker.Invoke(reader);
	}

	public static void InvokeUpdate(DbDataReader reader)
	{
		if (updateInvoker == null)
		{
			Type resultSetType = ProviderAssemblies.GetSqlServerCeAssembly().GetType("System.Data.SqlServerCe.SqlCeResultSet");
			ParameterExpression readerParameter = Expression.Parameter(typeof(DbDataReader));
			MethodInfo updateMethod = GarbeNia.Internal.CoreExtensions.GetMethodCore(reader.GetType(), "Update", new Type[0]);
			updateInvoker = Expression.Lambda<Action<DbDataReader>>(
				Expression.Call(Expression.Convert(readerParameter, resultSetType), updateMethod),
				new ParameterExpression[] { readerParameter }).Compile();
		}
		updateInvoker.Invoke(reader);
	}

	public static IDataRecord InvokeCreateRecord(DbDataReader reader)
	{
		if (createRecordInvoker == null)
		{
			Type resultSetType = ProviderAssemblies.GetSqlServerCeAssembly().GetType("System.Data.SqlServerCe.SqlCeResultSet");
			MethodInfo createRecordMethod = GarbeNia.Internal.CoreExtensions.GetMethodCore(reader.GetType(), "CreateRecord", new Type[0]);
			ParameterExpression readerParameter = Expression.Parameter(typeof(DbDataReader));
			// The lambda's return type is IDataRecord, so CreateRecord's return type must be
			// assignable to IDataRecord, or building the lambda throws.
			createRecordInvoker = Expression.Lambda<Func<DbDataReader, IDataRecord>>(
				Expression.Call(Expression.Convert(readerParameter, resultSetType), createRecordMethod),
				new ParameterExpression[] { readerParameter }).Compile();
		}
		return createRecordInvoker.Invoke(reader);
	}

	public static void InvokeInsert(DbDataReader reader, IDataRecord record, int insertOptions)
	{
		if (insertInvoker == null)
		{
			Assembly assembly = ProviderAssemblies.GetSqlServerCeAssembly();
			Type resultSetType = assembly.GetType("System.Data.SqlServerCe.SqlCeResultSet");
			Type updatableRecordType = assembly.GetType("System.Data.SqlServerCe.SqlCeUpdatableRecord");
			Type insertOptionsType = assembly.GetType("System.Data.SqlServerCe.DbInsertOptions");
			ParameterExpression readerParameter = Expression.Parameter(typeof(DbDataReader));
			// Unlike the other methods, Insert is looked up on SqlCeResultSet itself, by its exact
			// (SqlCeUpdatableRecord, DbInsertOptions) signature.
			MethodInfo insertMethod = GarbeNia.Internal.CoreExtensions.GetMethodCore(resultSetType, "Insert", new Type[] { updatableRecordType, insertOptionsType });
			UnaryExpression resultSet = Expression.Convert(readerParameter, resultSetType);
			ParameterExpression recordParameter = Expression.Parameter(typeof(IDataRecord));
			// The record arrives as IDataRecord and is cast to SqlCeUpdatableRecord, so it must be
			// an instance of that type or the delegate throws. insertOptions is converted to
			// DbInsertOptions in the same way Seek converts its options.
			UnaryExpression updatableRecord = Expression.Convert(recordParameter, updatableRecordType);
			ParameterExpression optionsParameter = Expression.Parameter(typeof(int));
			UnaryExpression options = Expression.Convert(optionsParameter, insertOptionsType);
			insertInvoker = Expression.Lambda<Action<DbDataReader, IDataRecord, int>>(
				Expression.Call(resultSet, insertMethod, updatableRecord, options),
				new ParameterExpression[] { readerParameter, recordParameter, optionsParameter }).Compile();
		}
		insertInvoker.Invoke(reader, record, insertOptions);
	}

	public static void InvokeSetValue(DbDataReader reader, int ordinal, object value)
	{
		if (setValueInvoker == null)
		{
			Type resultSetType = ProviderAssemblies.GetSqlServerCeAssembly().GetType("System.Data.SqlServerCe.SqlCeResultSet");
			ParameterExpression readerParameter = Expression.Parameter(typeof(DbDataReader));
			// SetValue(int, object) is bound here. The ordinal and value pass through unchecked,
			// so range and type validation is left to the result set.
			MethodInfo setValueMethod = GarbeNia.Internal.CoreExtensions.GetMethodCore(reader.GetType(), "SetValue", new Type[] { typeof(int), typeof(object) });
			UnaryExpression resultSet = Expression.Convert(readerParameter, resultSetType);
			ParameterExpression ordinalParameter = Expression.Parameter(typeof(int));
			ParameterExpression valueParameter = Expression.Parameter(typeof(object));
			setValueInvoker = Expression.Lambda<Action<DbDataReader, int, object>>(
				Expression.Call(resultSet, setValueMethod, ordinalParameter, valueParameter),
				new ParameterExpression[] { readerParameter, ordinalParameter, valueParameter }).Compile();
		}
		setValueInvoker.Invoke(reader, ordinal, value);
	}
}
