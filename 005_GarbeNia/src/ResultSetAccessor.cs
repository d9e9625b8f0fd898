/*
 * Calls members of a result-set type that exists only in a provider assembly located at run time,
 * with callers holding only DbDataReader references. On first use, each method builds an
 * expression tree that converts the reader to that result-set type and calls the named method,
 * then compiles the tree and caches it in a static field. Later calls reuse the cached delegate.
 * Enum-typed arguments, the seek and insert options, are passed as int and converted inside the
 * delegate, so callers need no reference to the provider's enums.
 */
using GarbeNia.Internal;
using System;
using System.Data;
using System.Data.Common;
using System.Linq.Expressions;

internal class ResultSetAccessor
{
    /// <summary>
    /// Compiled call sites, each null until its method first runs. Nothing resets them, so the
    /// first successful lookup holds for the life of the process.
    /// </summary>
    private static Func<DbDataReader, int, object[], bool> _funcSqlCeResultSet_Seek;
    
    private static Action<DbDataReader> _funcSqlCeResultSet_Delete;
    
    private static Action<DbDataReader> _funcSqlCeResultSet_Update;
    
    private static Func<DbDataReader, IDataRecord> _funcSqlCeResultSet_CreateRecord;
    
    private static Action<DbDataReader, IDataRecord, int> _funcSqlCeResultSet_Insert;
    
    private static Action<DbDataReader, int, object> _funcSqlCeResultSet_SetValue;
    
    /// <summary>
    /// Returns the provider's Seek result for keyValues. index carries the numeric value of the
    /// seek-options enum and is converted to that enum inside the delegate, so passing 0 selects
    /// whichever member has the value 0.
    /// </summary>
    public static bool Seek(DbDataReader instance, int index, object[] keyValues)
    {
        if ((ResultSetAccessor._funcSqlCeResultSet_Seek == null))
        {
            System.Reflection.Assembly assembly = ProviderAssemblyLocator.GetSqlServerCeAssembly();
            System.Type type = assembly.GetType("System.Data.SqlServerCe.SqlCeResultSet");
            System.Type typeIndex = assembly.GetType("System.Data.SqlServerCe.DbSeekOptions");
            // The method is resolved by name and parameter types from the runtime type of the
            // first instance passed. The call still converts every later instance to the
            // result-set type, so a later reader that cannot be converted makes the delegate throw
            // InvalidCastException.
            System.Reflection.MethodInfo method = instance.GetType().GetMethodCore("Seek", new[] { typeIndex, typeof(object[]) });
            ParameterExpression parameterExpressionInstance = Expression.Parameter(typeof(DbDataReader));
            UnaryExpression unaryExpressionInstance = Expression.Convert(parameterExpressionInstance, type);
            ParameterExpression parameterExpressionIndex = Expression.Parameter(typeof(int));
            UnaryExpression unaryExpressionIndex = Expression.Convert(parameterExpressionIndex, typeIndex);
            ParameterExpression parameterExpressionKeyValues = Expression.Parameter(typeof(object[]));
            ResultSetAccessor._funcSqlCeResultSet_Seek = Expression.Lambda<Func<DbDataReader, int, object[], bool>>(Expression.Call(unaryExpressionInstance, method, unaryExpressionIndex, parameterExpressionKeyValues), parameterExpressionInstance, parameterExpressionIndex, parameterExpressionKeyValues).Compile();
        }
        return ResultSetAccessor._funcSqlCeResultSet_Seek(instance, index, keyValues);
    }
    
    /// <summary>
    /// Calls the result set's parameterless Delete. As in Seek, the method is taken from the first
    /// instance's runtime type.
    /// </summary>
    public static void Delete(DbDataReader instance)
    {
        if ((ResultSetAccessor._funcSqlCeResultSet_Delete == null))
        {
            System.Type type = ProviderAssemblyLocator.GetSqlServerCeAssembly().GetType("System.Data.SqlServerCe.SqlCeResultSet");
            System.Reflection.MethodInfo method = instance.GetType().GetMethodCore("Delete");
            ParameterExpression parameterExpressionInstance = Expression.Parameter(typeof(DbDataReader));
            ResultSetAccessor._funcSqlCeResultSet_Delete = Expression.Lambda<Action<DbDataReader>>(Expression.Call(Expression.Convert(parameterExpressionInstance, type), method), parameterExpressionInstance).Compile();
        }
        ResultSetAccessor._funcSqlCeResultSet_Delete(instance);
    }
    
    /// <summary>
    /// Calls the result set's parameterless Update, resolved the same way as Delete.
    /// </summary>
    public static void Update(DbDataReader instance)
    {
        if ((ResultSetAccessor._funcSqlCeResultSet_Update == null))
        {
            System.Type type = ProviderAssemblyLocator.GetSqlServerCeAssembly().GetType("System.Data.SqlServerCe.SqlCeResultSet");
            System.Reflection.MethodInfo method = instance.GetType().GetMethodCore("Update");
            ParameterExpression parameterExpressionInstance = Expression.Parameter(typeof(DbDataReader));
            ResultSetAccessor._funcSqlCeResultSet_Update = Expression.Lambda<Action<DbDataReader>>(Expression.Call(Expression.Convert(parameterExpressionInstance, type), method), parameterExpressionInstance).Compile();
        }
        ResultSetAccessor._funcSqlCeResultSet_Update(instance);
    }
    
    /// <summary>
    /// Returns what the result set's CreateRecord returns, typed as IDataRecord so that callers
    /// stay provider-neutral.
    /// </summary>
    public static IDataRecord CreateRecord(DbDataReader instance)
    {
        if ((ResultSetAccessor._funcSqlCeResultSet_CreateRecord == null))
        {
            System.Type type = ProviderAssemblyLocator.GetSqlServerCeAssembly().GetType("System.Data.SqlServerCe.SqlCeResultSet");
            System.Reflection.MethodInfo method = instance.GetType().GetMethodCore("CreateRecord");
            ParameterExpression parameterExpressionInstance = Expression.Parameter(typeof(DbDataReader));
            ResultSetAccessor._funcSqlCeResultSet_CreateRecord = Expression.Lambda<Func<DbDataReader, IDataRecord>>(Expression.Call(Expression.Convert(parameterExpressionInstance, type), method), parameterExpressionInstance).Compile();
        }
        return ResultSetAccessor._funcSqlCeResultSet_CreateRecord(instance);
    }
    
    /// <summary>
    /// Unlike the other methods, Insert is looked up on the result-set type from the assembly
    /// rather than on the instance's runtime type. record must have the updatable record type at
    /// run time, or the conversion throws InvalidCastException. options is the numeric value of the
    /// insert-options enum.
    /// </summary>
    public static void Insert(DbDataReader instance, IDataRecord record, int options)
    {
        if ((ResultSetAccessor._funcSqlCeResultSet_Insert == null))
        {
            System.Reflection.Assembly assembly = ProviderAssemblyLocator.GetSqlServerCeAssembly();
            System.Type type = assembly.GetType("System.Data.SqlServerCe.SqlCeResultSet");
            System.Type typeRecord = assembly.GetType("System.Data.SqlServerCe.SqlCeUpdatableRecord");
            System.Type typeOptions = assembly.GetType("System.Data.SqlServerCe.DbInsertOptions");
            System.Reflection.MethodInfo method = type.GetMethodCore("Insert", new[] { typeRecord, typeOptions });
            ParameterExpression parameterExpressionInstance = Expression.Parameter(typeof(DbDataReader));
            UnaryExpression unaryExpressionInstance = Expression.Convert(parameterExpressionInstance, type);
            ParameterExpression parameterExpressionRecord = Expression.Parameter(typeof(IDataRecord));
            UnaryExpression unaryExpressionRecord = Expression.Convert(parameterExpressionRecord, typeRecord);
            ParameterExpression parameterExpressionOptions = Expression.Parameter(typeof(int));
            UnaryExpression unaryExpressionOptions = Expression.Convert(parameterExpressionOptions, typeOptions);
            ResultSetAccessor._funcSqlCeResultSet_Insert = Expression.Lambda<Action<DbDataReader, IDataRecord, int>>(Expression.Call(unaryExpressionInstance, method, unaryExpressionRecord, unaryExpressionOptions), parameterExpressionInstance, parameterExpressionRecord, parameterExpressionOptions).Compile();
        }
        ResultSetAccessor._funcSqlCeResultSet_Insert(instance, record, options);
    }
    
    /// <summary>
    /// Calls SetValue(int, object) on the result set. index and value pass through with no
    /// conversion in the delegate; only the instance is converted.
    /// </summary>
    public static void SetValue(DbDataReader instance, int index, object value)
    {
        if ((ResultSetAccessor._funcSqlCeResultSet_SetValue == null))
        {
            System.Type type = ProviderAssemblyLocator.GetSqlServerCeAssembly().GetType("System.Data.SqlServerCe.SqlCeResultSet");
            System.Reflection.MethodInfo method = instance.GetType().GetMethodCore("SetValue", new[] { typeof(int), typeof(object) });
            ParameterExpression parameterExpressionInstance = Expression.Parameter(typeof(DbDataReader));
            UnaryExpression unaryExpressionInstance = Expression.Convert(parameterExpressionInstance, type);
            ParameterExpression parameterExpressionIndex = Expression.Parameter(typeof(int));
            ParameterExpression parameterExpressionValue = Expression.Parameter(typeof(object));
            ResultSetAccessor._funcSqlCeResultSet_SetValue = Expression.Lambda<Action<DbDataReader, int, object>>(Expression.Call(unaryExpressionInstance, method, parameterExpressionIndex, parameterExpressionValue), parameterExpressionInstance, parameterExpressionIndex, parameterExpressionValue).Compile();
        }
        ResultSetAccessor._funcSqlCeResultSet_SetValue(instance, index, value);
    }
}
