/*
 * Exposes Seek, Delete, Update, CreateRecord, Insert and SetValue of a SQL Server Compact result
 * set to code that holds only a DbDataReader. Each wrapper builds an expression-tree lambda on its
 * first call. The lambda casts the reader to the SqlCeResultSet type loaded from the assembly,
 * converts any int option argument to the matching enum and calls the method. The compiled
 * delegate is cached in a static field for later calls. Insert expects a record that casts to
 * SqlCeUpdatableRecord, the same type SqlCeRecordAccessors.SetRecordValue writes to.
 */
using System;
using System.Data.Common;
using System.Data;
using System.Linq.Expressions;
using System.Reflection;
using GarbeNia.Internal;

internal class SqlCeResultSetAccessors
{
    /// <summary>
    /// Each field stays null until its wrapper's first call and then holds that wrapper's compiled
    /// delegate. No field is ever reset afterwards.
    /// </summary>
    private static Func<DbDataReader, int, object[], bool> _seek;
    private static Action<DbDataReader> _delete;
    private static Action<DbDataReader> _update;
    private static Func<DbDataReader, IDataRecord> _createRecord;
    private static Action<DbDataReader, IDataRecord, int> _insert;
    private static Action<DbDataReader, int, object> _setValue;
    public static bool Seek(DbDataReader i, int s, object[] @as)
    {
        if (_seek == null)
        {
            Assembly ass = AssemblyResolver.GetSqlCeAssembly();
            Type Dr = ass.GetType("System.Data.SqlServerCe.SqlCeResultSet");
            Type Dcs = ass.GetType("System.Data.SqlServerCe.DbSeekOptions");
            // The overload is looked up on the runtime type of the first reader passed in, with
            // DbSeekOptions and an object array as parameter types.
            MethodInfo GetMethodCore = i.GetType().GetMethodCore("Seek", [Dcs, typeof(Object[])]);
            ParameterExpression p1 = Expression.Parameter(typeof(DbDataReader));
            // If the reader is not a SqlCeResultSet, this cast throws InvalidCastException when
            // the delegate runs, not while it is built.
            UnaryExpression p11 = Expression.Convert(p1, Dr);
            ParameterExpression p2 = Expression.Parameter(typeof(int));
            // Converting int to the enum lets callers pass the option's numeric value without the
            // enum type. For example, s = 1 reaches Seek as (DbSeekOptions)1.
            UnaryExpression p21 = Expression.Convert(p2, Dcs);
            ParameterExpression p3 = Expression.Parameter(typeof(Object[]));
            _seek = Expression.Lambda<Func<DbDataReader, int, object[], bool>>(Expression.Call(p11, GetMethodCore, p21, p3), p1, p2, p3).Compile();
        }
        return _seek(i, s, @as);
    }

    public static void Delete(DbDataReader i)
    {
        if (_delete == null)
        {
            Assembly ass = AssemblyResolver.GetSqlCeAssembly();
            Type Dr = ass.GetType("System.Data.SqlServerCe.SqlCeResultSet");
            // Delete and Update differ only in the method name: a parameterless call on the cast
            // reader.
            MethodInfo GetMethodCore = i.GetType().GetMethodCore("Delete", [])!;
            ParameterExpression p1 = Expression.Parameter(typeof(DbDataReader));
            UnaryExpression p11 = Expression.Convert(p1, Dr);
            _delete = Expression.Lambda<Action<DbDataReader>>(Expression.Call(p11, GetMethodCore), p1).Compile();
        }
        _delete(i);
    }
    public static void Update(DbDataReader i)
    {
        if (_update == null)
        {
            Assembly ass = AssemblyResolver.GetSqlCeAssembly();
            Type Dr = ass.GetType("System.Data.SqlServerCe.SqlCeResultSet");
            MethodInfo GetMethodCore = i.GetType().GetMethodCore("Update", [])!;
            ParameterExpression p1 = Expression.Parameter(typeof(DbDataReader));
            UnaryExpression p11 = Expression.Convert(p1, Dr);
            _update = Expression.Lambda<Action<DbDataReader>>(Expression.Call(p11, GetMethodCore), p1).Compile();
        }
        _update(i);
    }
    public static IDataRecord CreateRecord(DbDataReader i)
    {
        if (_createRecord == null)
        {
            Assembly ass = AssemblyResolver.GetSqlCeAssembly();
            Type Dr = ass.GetType("System.Data.SqlServerCe.SqlCeResultSet");
            MethodInfo GetMethodCore = i.GetType().GetMethodCore("CreateRecord", [])!;
            ParameterExpression p1 = Expression.Parameter(typeof(DbDataReader));
            UnaryExpression p11 = Expression.Convert(p1, Dr);
            // The result is typed as IDataRecord, so callers need no SqlCe types to hold it before
            // filling and inserting it.
            _createRecord = Expression.Lambda<Func<DbDataReader, IDataRecord>>(Expression.Call(p11, GetMethodCore), p1).Compile();
        }
        return _createRecord(i);
    }
    public static void Insert(DbDataReader i, IDataRecord s, int @as)
    {
        if (_insert == null)
        {
            Assembly ass = AssemblyResolver.GetSqlCeAssembly();
            Type Dr = ass.GetType("System.Data.SqlServerCe.SqlCeResultSet");
            Type Rs = ass.GetType("System.Data.SqlServerCe.SqlCeUpdatableRecord");
            Type Ds = ass.GetType("System.Data.SqlServerCe.DbInsertOptions");
            // Unlike the other wrappers, this one resolves the method on the SqlCeResultSet type
            // from the assembly rather than on the reader's runtime type. Its parameter types are
            // the updatable record and DbInsertOptions.
            MethodInfo GetMethodCore = Dr.GetMethodCore("Insert", [Rs, Ds])!;
            ParameterExpression p1 = Expression.Parameter(typeof(DbDataReader));
            UnaryExpression p11 = Expression.Convert(p1, Dr);
            ParameterExpression p2 = Expression.Parameter(typeof(IDataRecord));
            // When the delegate runs, the record must cast to SqlCeUpdatableRecord, and the int is
            // converted to DbInsertOptions just as Seek converts its option.
            UnaryExpression p21 = Expression.Convert(p2, Rs);
            ParameterExpression p3 = Expression.Parameter(typeof(int));
            UnaryExpression p31 = Expression.Convert(p3, Ds);
            _insert = Expression.Lambda<Action<DbDataReader, IDataRecord, int>>(Expression.Call(p11, GetMethodCore, p21, p31), p1, p2, p3).Compile();
        }
        _insert(i, s, @as);
    }
    public static void SetValue(DbDataReader i, int s, object @as)
    {
        if (_setValue == null)
        {
            Assembly ass = AssemblyResolver.GetSqlCeAssembly();
            Type Dr = ass.GetType("System.Data.SqlServerCe.SqlCeResultSet");
            // Writes column s of the reader's current row. The index and value pass through
            // unconverted; only the reader is cast.
            MethodInfo GetMethodCore = i.GetType().GetMethodCore("SetValue", [typeof(int), typeof(object)])!;
            ParameterExpression p1 = Expression.Parameter(typeof(DbDataReader));
            UnaryExpression p11 = Expression.Convert(p1, Dr);
            ParameterExpression p2 = Expression.Parameter(typeof(int));
            ParameterExpression p3 = Expression.Parameter(typeof(object));
            _setValue = Expression.Lambda<Action<DbDataReader, int, object>>(Expression.Call(p11, GetMethodCore, p2, p3), p1, p2, p3).Compile();
        }
        _setValue(i, s, @as);
    }
}
