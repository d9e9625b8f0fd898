/*
 * Lets code that holds only a DbDataReader call SQL Server Compact result-set operations without a
 * compile-time reference to that provider. Each public method works the same way on its first
 * call. It loads the assembly through AssemblyResolver and finds the target method by reflection.
 * It then builds an expression tree that casts the reader and its arguments to the provider types,
 * compiles it into a delegate and stores it in a static field. Later calls skip all of that and
 * invoke the cached delegate, which every caller in the process shares.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Linq.Expressions;
using GarbeNia.Internal;

internal class DataReaderAccessors
{
    /// <summary>
    /// Compiled delegate for SqlCeResultSet.Seek. It is null until the first SeekRow call builds
    /// it, and after that it is reused for every reader passed in.
    /// </summary>
    static Func<DbDataReader, int, object[], bool> seek;

    public static bool SeekRow(DbDataReader reader, int index, object[] keys)
    {
        if (seek == null)
        {
            var assemblyCurrent = AssemblyResolver.GetSqlCeAssembly();
            var sqlReader = assemblyCurrent.GetType("System.Data.SqlServerCe.SqlCeResultSet");
            var options = assemblyCurrent.GetType("System.Data.SqlServerCe.DbSeekOptions");

            // Seek is looked up on the runtime type of the first reader passed, with DbSeekOptions
            // and object[] as the parameter types. The compiled delegate stays bound to that
            // method from then on.
            var method = reader.GetType().GetMethodCore("Seek", options, typeof(object[]));
            var instance = Expression.Parameter(typeof(DbDataReader));
            // The cast to SqlCeResultSet happens inside the delegate, so a reader of any other
            // type throws InvalidCastException when the delegate runs.
            var convert = Expression.Convert(instance, sqlReader);
            var instanceIndex = Expression.Parameter(typeof(int));
            // The int argument becomes a DbSeekOptions value with the same underlying number.
            // Callers therefore pass the enum's integer value, and nothing here checks its range.
            var castIndex = Expression.Convert(instanceIndex, options);
            var instanceKeys = Expression.Parameter(typeof(object[]));
            seek = Expression.Lambda<Func<DbDataReader, int, object[], bool>>(Expression.Call(convert, method, castIndex, instanceKeys), instance, instanceIndex, instanceKeys).Compile();
        }

        // Returns Seek's boolean result unchanged.
        return seek(reader, index, keys);
    }

    static Action<DbDataReader> delete;

    /// <summary>
    /// Calls SqlCeResultSet.Delete on the reader through a parameterless delegate that is compiled
    /// once, in the same way as SeekRow's.
    /// </summary>
    public static void DeleteRow(DbDataReader reader)
    {
        if (delete == null)
        {
            var assemblyCurrent = AssemblyResolver.GetSqlCeAssembly();
            var sqlReader = assemblyCurrent.GetType("System.Data.SqlServerCe.SqlCeResultSet");

            var method = reader.GetType().GetMethodCore("Delete");
            var instance = Expression.Parameter(typeof(DbDataReader));
            var convert = Expression.Convert(instance, sqlReader);
            delete = Expression.Lambda<Action<DbDataReader>>(Expression.Call(convert, method), instance).Compile();
        }

        delete(reader);
    }

    static Action<DbDataReader> update;

    public static void UpdateRow(DbDataReader reader)
    {
        if (update == null)
        {
            var assemblyCurrent = AssemblyResolver.GetSqlCeAssembly();
            var sqlReader = assemblyCurrent.GetType("System.Data.SqlServerCe.SqlCeResultSet");

            var method = reader.GetType().GetMethodCore("Update");
            var instance = Expression.Parameter(typeof(DbDataReader));
            var convert = Expression.Convert(instance, sqlReader);
            update = Expression.Lambda<Action<DbDataReader>>(Expression.Call(convert, method), instance).Compile();
        }

        update(reader);
    }

    static Func<DbDataReader, IDataRecord> createRecord;

    /// <summary>
    /// Calls CreateRecord on the result set. The returned record has the SqlCeUpdatableRecord type
    /// that InsertRow casts its record argument back to.
    /// </summary>
    public static IDataRecord CreateDataRecord(DbDataReader reader)
    {
        if (createRecord == null)
        {
            var assemblyCurrent = AssemblyResolver.GetSqlCeAssembly();
            var sqlReader = assemblyCurrent.GetType("System.Data.SqlServerCe.SqlCeResultSet");

            var method = reader.GetType().GetMethodCore("CreateRecord");
            var instance = Expression.Parameter(typeof(DbDataReader));
            var convert = Expression.Convert(instance, sqlReader);
            createRecord = Expression.Lambda<Func<DbDataReader, IDataRecord>>(Expression.Call(convert, method), instance).Compile();
        }

        return createRecord(reader);
    }

    static Action<DbDataReader, IDataRecord, int> insert;

    public static void InsertRow(DbDataReader reader, IDataRecord record, int position)
    {
        if (insert == null)
        {
            var assemblyCurrent = AssemblyResolver.GetSqlCeAssembly();
            var sqlReader = assemblyCurrent.GetType("System.Data.SqlServerCe.SqlCeResultSet");
            var sqlRecord = assemblyCurrent.GetType("System.Data.SqlServerCe.SqlCeUpdatableRecord");
            var options = assemblyCurrent.GetType("System.Data.SqlServerCe.DbInsertOptions");

            // Unlike the other accessors, Insert is found on the SqlCeResultSet type itself rather
            // than on the reader's runtime type. Its parameter types are SqlCeUpdatableRecord and
            // DbInsertOptions.
            var method = sqlReader.GetMethodCore("Insert", sqlRecord, options);
            var instanceReader = Expression.Parameter(typeof(DbDataReader));
            var convertReader = Expression.Convert(instanceReader, sqlReader);
            var instanceRecord = Expression.Parameter(typeof(IDataRecord));
            var convertRecord = Expression.Convert(instanceRecord, sqlRecord);
            var instancePosition = Expression.Parameter(typeof(int));
            // position is converted to DbInsertOptions the same way SeekRow converts its index, so
            // it carries that enum's integer value.
            var castPosition = Expression.Convert(instancePosition, options);
            insert = Expression.Lambda<Action<DbDataReader, IDataRecord, int>>(Expression.Call(convertReader, method, convertRecord, castPosition), instanceReader, instanceRecord, instancePosition).Compile();
        }

        insert(reader, record, position);
    }

    static Action<DbDataReader, int, object> setValue;

    public static void SetRowValue(DbDataReader reader, int index, object value)
    {
        if (setValue == null)
        {
            var assemblyCurrent = AssemblyResolver.GetSqlCeAssembly();
            var sqlReader = assemblyCurrent.GetType("System.Data.SqlServerCe.SqlCeResultSet");

            // Example: SetRowValue(reader, 2, "x") runs ((SqlCeResultSet)reader).SetValue(2, "x"),
            // and the value goes through as object with no conversion here.
            var method = reader.GetType().GetMethodCore("SetValue", typeof(int), typeof(object));
            var instance = Expression.Parameter(typeof(DbDataReader));
            var convert = Expression.Convert(instance, sqlReader);
            var instanceIndex = Expression.Parameter(typeof(int));
            var instanceValue = Expression.Parameter(typeof(object));
            setValue = Expression.Lambda<Action<DbDataReader, int, object>>(Expression.Call(convert, method, instanceIndex, instanceValue), instance, instanceIndex, instanceValue).Compile();
        }

        setValue(reader, index, value);
    }
}
