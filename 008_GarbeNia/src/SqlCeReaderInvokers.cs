/// <summary>
/// Calls members of the SQL Server Compact result set type, SqlCeResultSet, on an object held only
/// as a DbDataReader. It uses delegates compiled from LINQ expressions, so no compile-time
/// reference to that assembly is needed. Each Invoke method builds its delegate on the first call,
/// caches it in a static field, and reuses it afterward. Option arguments arrive as int and are
/// converted inside the delegate to the provider's enum types. The reader passed to any method must
/// be a SqlCeResultSet at run time, because every delegate casts it to that type.
/// </summary>
internal class SqlCeReaderInvokers
{
    /// <summary>
    /// Cached delegate for SqlCeResultSet.Seek, taking the options as int.
    /// </summary>
    private static global::System.Func<global::System.Data.Common.DbDataReader, int, object[], bool> seekInvoker;
    /// <summary>
    /// Returns the bool produced by Seek. The values array is passed through unchanged to Seek's
    /// object[] parameter.
    /// </summary>
    public static bool InvokeSeek(global::System.Data.Common.DbDataReader reader, int seekOptions, object[] values)
    {
        if (seekInvoker == null)
        {
            global::System.Reflection.Assembly assembly = AssemblyLoader.GetSqlCeAssembly();
            global::System.Type resultSetType = assembly.GetType("System.Data.SqlServerCe.SqlCeResultSet");
            global::System.Type seekOptionsType = assembly.GetType("System.Data.SqlServerCe.DbSeekOptions");
            // The method is looked up on the first reader's runtime type, and that MethodInfo is
            // then reused for every later reader.
            global::System.Reflection.MethodInfo seekMethod = global::GarbeNia.Internal.CoreExtensions.GetMethodCore(reader.GetType(), "Seek", new global::System.Type[] { seekOptionsType, typeof(object[]) });
            global::System.Linq.Expressions.ParameterExpression readerParameter = global::System.Linq.Expressions.Expression.Parameter(typeof(global::System.Data.Common.DbDataReader));
            global::System.Linq.Expressions.UnaryExpression convertedReader = global::System.Linq.Expressions.Expression.Convert(readerParameter, resultSetType);
            global::System.Linq.Expressions.ParameterExpression optionsParameter = global::System.Linq.Expressions.Expression.Parameter(typeof(int));
            // An int-to-enum conversion keeps the numeric value, so callers pass the integer value
            // of the DbSeekOptions member they want.
            global::System.Linq.Expressions.UnaryExpression convertedOptions = global::System.Linq.Expressions.Expression.Convert(optionsParameter, seekOptionsType);
            global::System.Linq.Expressions.ParameterExpression valuesParameter = global::System.Linq.Expressions.Expression.Parameter(typeof(object[]));
            // The call is made on the cast reader, so the MethodInfo found on the runtime type
            // must be callable on SqlCeResultSet.
            global::System.Linq.Expressions.MethodCallExpression call = global::System.Linq.Expressions.Expression.Call(convertedReader, seekMethod, convertedOptions, valuesParameter);
            seekInvoker = global::System.Linq.Expressions.Expression.Lambda<global::System.Func<global::System.Data.Common.DbDataReader, int, object[], bool>>(call, readerParameter, optionsParameter, valuesParameter).Compile();
        }
        return seekInvoker.Invoke(reader, seekOptions, values);
    }
    /// <summary>
    /// Cached delegate for the parameterless Delete method.
    /// </summary>
    private static global::System.Action<global::System.Data.Common.DbDataReader> deleteInvoker;
    public static void InvokeDelete(global::System.Data.Common.DbDataReader reader)
    {
        if (deleteInvoker == null)
        {
            global::System.Type resultSetType = AssemblyLoader.GetSqlCeAssembly().GetType("System.Data.SqlServerCe.SqlCeResultSet");
            global::System.Linq.Expressions.ParameterExpression readerParameter = global::System.Linq.Expressions.Expression.Parameter(typeof(global::System.Data.Common.DbDataReader));
            // The empty Type array selects the overload of Delete that takes no arguments.
            global::System.Reflection.MethodInfo deleteMethod = global::GarbeNia.Internal.CoreExtensions.GetMethodCore(reader.GetType(), "Delete", new global::System.Type[0]);
            global::System.Linq.Expressions.MethodCallExpression call = global::System.Linq.Expressions.Expression.Call(global::System.Linq.Expressions.Expression.Convert(readerParameter, resultSetType), deleteMethod);
            deleteInvoker = global::System.Linq.Expressions.Expression.Lambda<global::System.Action<global::System.Data.Common.DbDataReader>>(call, readerParameter).Compile();
        }
        deleteInvoker.Invoke(reader);
    }
    /// <summary>
    /// Cached delegate for the parameterless Update method, built the same way as the Delete
    /// invoker.
    /// </summary>
    private static global::System.Action<global::System.Data.Common.DbDataReader> updateInvoker;
    public static void InvokeUpdate(global::System.Data.Common.DbDataReader reader)
    {
        if (updateInvoker == null)
        {
            global::System.Type resultSetType = AssemblyLoader.GetSqlCeAssembly().GetType("System.Data.SqlServerCe.SqlCeResultSet");
            global::System.Reflection.MethodInfo updateMethod = global::GarbeNia.Internal.CoreExtensions.GetMethodCore(reader.GetType(), "Update", new global::System.Type[0]);
            global::System.Linq.Expressions.ParameterExpression readerParameter = global::System.Linq.Expressions.Expression.Parameter(typeof(global::System.Data.Common.DbDataReader));
            global::System.Linq.Expressions.MethodCallExpression call = global::System.Linq.Expressions.Expression.Call(global::System.Linq.Expressions.Expression.Convert(readerParameter, resultSetType), updateMethod);
            updateInvoker = global::System.Linq.Expressions.Expression.Lambda<global::System.Action<global::System.Data.Common.DbDataReader>>(call, readerParameter).Compile();
        }
        updateInvoker.Invoke(reader);
    }
    /// <summary>
    /// Cached delegate for CreateRecord, which returns the record as IDataRecord.
    /// </summary>
    private static global::System.Func<global::System.Data.Common.DbDataReader, global::System.Data.IDataRecord> createRecordInvoker;
    public static global::System.Data.IDataRecord InvokeCreateRecord(global::System.Data.Common.DbDataReader reader)
    {
        if (createRecordInvoker == null)
        {
            global::System.Type resultSetType = AssemblyLoader.GetSqlCeAssembly().GetType("System.Data.SqlServerCe.SqlCeResultSet");
            global::System.Linq.Expressions.ParameterExpression readerParameter = global::System.Linq.Expressions.Expression.Parameter(typeof(global::System.Data.Common.DbDataReader));
            global::System.Reflection.MethodInfo createRecordMethod = global::GarbeNia.Internal.CoreExtensions.GetMethodCore(reader.GetType(), "CreateRecord", new global::System.Type[0]);
            // Lambda compilation requires CreateRecord's return type to be assignable to
            // IDataRecord; otherwise building the lambda throws.
            global::System.Linq.Expressions.MethodCallExpression call = global::System.Linq.Expressions.Expression.Call(global::System.Linq.Expressions.Expression.Convert(readerParameter, resultSetType), createRecordMethod);
            createRecordInvoker = global::System.Linq.Expressions.Expression.Lambda<global::System.Func<global::System.Data.Common.DbDataReader, global::System.Data.IDataRecord>>(call, readerParameter).Compile();
        }
        return createRecordInvoker.Invoke(reader);
    }
    /// <summary>
    /// Cached delegate for Insert, taking the record as IDataRecord and the options as int.
    /// </summary>
    private static global::System.Action<global::System.Data.Common.DbDataReader, global::System.Data.IDataRecord, int> insertInvoker;
    public static void InvokeInsert(global::System.Data.Common.DbDataReader reader, global::System.Data.IDataRecord record, int insertOptions)
    {
        if (insertInvoker == null)
        {
            global::System.Reflection.Assembly assembly = AssemblyLoader.GetSqlCeAssembly();
            global::System.Type resultSetType = assembly.GetType("System.Data.SqlServerCe.SqlCeResultSet");
            global::System.Type updatableRecordType = assembly.GetType("System.Data.SqlServerCe.SqlCeUpdatableRecord");
            global::System.Type insertOptionsType = assembly.GetType("System.Data.SqlServerCe.DbInsertOptions");
            // Unlike the other lookups, Insert is found on SqlCeResultSet itself rather than on
            // the reader's runtime type, with the parameter types (SqlCeUpdatableRecord,
            // DbInsertOptions).
            global::System.Reflection.MethodInfo insertMethod = global::GarbeNia.Internal.CoreExtensions.GetMethodCore(resultSetType, "Insert", new global::System.Type[] { updatableRecordType, insertOptionsType });
            global::System.Linq.Expressions.ParameterExpression readerParameter = global::System.Linq.Expressions.Expression.Parameter(typeof(global::System.Data.Common.DbDataReader));
            global::System.Linq.Expressions.UnaryExpression convertedReader = global::System.Linq.Expressions.Expression.Convert(readerParameter, resultSetType);
            global::System.Linq.Expressions.ParameterExpression recordParameter = global::System.Linq.Expressions.Expression.Parameter(typeof(global::System.Data.IDataRecord));
            // The record must be a SqlCeUpdatableRecord at run time, or this cast throws
            // InvalidCastException when the delegate runs.
            global::System.Linq.Expressions.UnaryExpression convertedRecord = global::System.Linq.Expressions.Expression.Convert(recordParameter, updatableRecordType);
            global::System.Linq.Expressions.ParameterExpression optionsParameter = global::System.Linq.Expressions.Expression.Parameter(typeof(int));
            // As with the seek options, the int keeps its numeric value when converted to
            // DbInsertOptions.
            global::System.Linq.Expressions.UnaryExpression convertedOptions = global::System.Linq.Expressions.Expression.Convert(optionsParameter, insertOptionsType);
            global::System.Linq.Expressions.MethodCallExpression call = global::System.Linq.Expressions.Expression.Call(convertedReader, insertMethod, convertedRecord, convertedOptions);
            insertInvoker = global::System.Linq.Expressions.Expression.Lambda<global::System.Action<global::System.Data.Common.DbDataReader, global::System.Data.IDataRecord, int>>(call, readerParameter, recordParameter, optionsParameter).Compile();
        }
        insertInvoker.Invoke(reader, record, insertOptions);
    }
    /// <summary>
    /// Cached delegate for SetValue(int, object), used to write a column value by ordinal.
    /// </summary>
    private static global::System.Action<global::System.Data.Common.DbDataReader, int, object> setValueInvoker;
    public static void InvokeSetValue(global::System.Data.Common.DbDataReader reader, int ordinal, object value)
    {
        if (setValueInvoker == null)
        {
            global::System.Type resultSetType = AssemblyLoader.GetSqlCeAssembly().GetType("System.Data.SqlServerCe.SqlCeResultSet");
            global::System.Reflection.MethodInfo setValueMethod = global::GarbeNia.Internal.CoreExtensions.GetMethodCore(reader.GetType(), "SetValue", new global::System.Type[] { typeof(int), typeof(object) });
            global::System.Linq.Expressions.ParameterExpression readerParameter = global::System.Linq.Expressions.Expression.Parameter(typeof(global::System.Data.Common.DbDataReader));
            global::System.Linq.Expressions.UnaryExpression convertedReader = global::System.Linq.Expressions.Expression.Convert(readerParameter, resultSetType);
            global::System.Linq.Expressions.ParameterExpression ordinalParameter = global::System.Linq.Expressions.Expression.Parameter(typeof(int));
            global::System.Linq.Expressions.ParameterExpression valueParameter = global::System.Linq.Expressions.Expression.Parameter(typeof(object));
            // The ordinal and value are passed without conversion because SetValue's parameter
            // types are exactly int and object.
            global::System.Linq.Expressions.MethodCallExpression call = global::System.Linq.Expressions.Expression.Call(convertedReader, setValueMethod, ordinalParameter, valueParameter);
            setValueInvoker = global::System.Linq.Expressions.Expression.Lambda<global::System.Action<global::System.Data.Common.DbDataReader, int, object>>(call, readerParameter, ordinalParameter, valueParameter).Compile();
        }
        setValueInvoker.Invoke(reader, ordinal, value);
    }
}
