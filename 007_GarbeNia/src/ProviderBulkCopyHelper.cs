/*
 * Creates and drives provider-specific bulk-load objects for SQL Server, MySQL, Oracle and
 * PostgreSQL without compile-time references to those provider assemblies. It finds their types by
 * name and compiles expression-tree delegates that construct them or call their members. Each
 * delegate is built on the first call of its method, stored in a static field and reused by every
 * later call, so the provider types bound on that first call stay fixed for the process. The SQL
 * Server and MySQL methods only create or configure a bulk copy object and return it to the
 * caller. The Oracle and PostgreSQL loader methods run the whole write from an IDataReader whose
 * column order must match the given ColumnMappingState array. The Npgsql methods wrap a binary
 * import begun on the connection, where a caller starts each row and then writes each value,
 * formatted value or null.
 */
using System;
using System.Collections.Generic;

using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Threading;
using System.Transactions;
using GarbeNia;
using GarbeNia.Internal;

// ReSharper disable RedundantIfElseBlock
// ReSharper disable RedundantTernaryExpression
// ReSharper disable ArgumentsStyleAnonymousFunction
// ReSharper disable ArgumentsStyleOther
// ReSharper disable ArgumentsStyleLiteral
internal class ProviderBulkCopyHelper
{
    #region SqlBulkCopy Constructor

    /// <summary>
    /// Compiled constructor for the Microsoft.Data.SqlClient bulk copy type; it stays null until
    /// the first call that takes that branch of CreateSqlBulkCopy.
    /// </summary>
    private static Func<DbConnection, Int32, DbTransaction, Object> microsoftSqlBulkCopyFactory;
    /// <summary>
    /// Same for System.Data.SqlClient; the branch is chosen per call, so both caches can be filled
    /// in one process.
    /// </summary>
    private static Func<DbConnection, Int32, DbTransaction, Object> systemSqlBulkCopyFactory;

    /// <summary>
    /// Returns a new SqlBulkCopy as object, built from the connection, an integer converted to the
    /// provider's SqlBulkCopyOptions enum, and the transaction. A true result from
    /// EnsureProviderLoaded selects the Microsoft.Data.SqlClient type names and false selects
    /// System.Data.SqlClient, both looked up in the assembly AssemblyResolver returns for the
    /// operation.
    /// </summary>
    public static object CreateSqlBulkCopy(BulkOperation bulkOperation, DbConnection connection, int copyOptions, DbTransaction transaction)
    {
        if (bulkOperation.Context.EnsureProviderLoaded(bulkOperation))
        {
            if (microsoftSqlBulkCopyFactory == null)
            {
                // Types are resolved only once; later calls reuse the compiled factory without
                // resolving the assembly again.
                var assembly = AssemblyResolver.GetSqlClientAssembly(bulkOperation);

                Type sqlBulkCopyType = assembly.GetType("Microsoft.Data.SqlClient.SqlBulkCopy");
                Type sqlConnectionType = assembly.GetType("Microsoft.Data.SqlClient.SqlConnection");
                Type sqlBulkCopyOptionsType = assembly.GetType("Microsoft.Data.SqlClient.SqlBulkCopyOptions");
                Type sqlTransactionType = assembly.GetType("Microsoft.Data.SqlClient.SqlTransaction");

                var connectionParameter = Expression.Parameter(typeof(DbConnection));
                // Expression.Convert casts when the factory runs, so a connection of another class
                // throws InvalidCastException at that point, not while the delegate is being
                // built.
                UnaryExpression connectionBody = Expression.Convert(connectionParameter, sqlConnectionType);

                var copyOptionsParameter = Expression.Parameter(typeof(Int32));
                // Converting an Int32 to the enum keeps the numeric value as is, so passing 5
                // yields the enum value 5, whatever flags that combines.
                UnaryExpression copyOptionsBody = Expression.Convert(copyOptionsParameter, sqlBulkCopyOptionsType);

                var transactionParameter = Expression.Parameter(typeof(DbTransaction));
                UnaryExpression transactionBody = Expression.Convert(transactionParameter, sqlTransactionType);

                ConstructorInfo[] constructors = sqlBulkCopyType.GetConstructors();

                // Single requires exactly one public three-parameter constructor and throws if
                // there are none or several; arguments are bound in the order connection, options,
                // transaction.
                microsoftSqlBulkCopyFactory = Expression.Lambda<Func<DbConnection, Int32, DbTransaction, Object>>(
                        Expression.New(constructors.Single(i => i.GetParameters().Length == 3), connectionBody, copyOptionsBody, transactionBody),
                        connectionParameter,
                        copyOptionsParameter,
                        transactionParameter)
                    .Compile();
            }

            return microsoftSqlBulkCopyFactory(connection, copyOptions, transaction);
        }
        else
        {
            // This branch mirrors the one above step for step and differs only in the namespace of
            // the four types.
            if (systemSqlBulkCopyFactory == null)
            {
                var assembly = AssemblyResolver.GetSqlClientAssembly(bulkOperation);

                Type sqlBulkCopyType = assembly.GetType("System.Data.SqlClient.SqlBulkCopy");
                Type sqlConnectionType = assembly.GetType("System.Data.SqlClient.SqlConnection");
                Type sqlBulkCopyOptionsType = assembly.GetType("System.Data.SqlClient.SqlBulkCopyOptions");
                Type sqlTransactionType = assembly.GetType("System.Data.SqlClient.SqlTransaction");

                var connectionParameter = Expression.Parameter(typeof(DbConnection));
                UnaryExpression connectionBody = Expression.Convert(connectionParameter, sqlConnectionType);

                var copyOptionsParameter = Expression.Parameter(typeof(Int32));
                UnaryExpression copyOptionsBody = Expression.Convert(copyOptionsParameter, sqlBulkCopyOptionsType);

                var transactionParameter = Expression.Parameter(typeof(DbTransaction));
                UnaryExpression transactionBody = Expression.Convert(transactionParameter, sqlTransactionType);

                ConstructorInfo[] constructors = sqlBulkCopyType.GetConstructors();

                systemSqlBulkCopyFactory = Expression.Lambda<Func<DbConnection, Int32, DbTransaction, Object>>(
                    Expression.New(constructors.Single(i => i.GetParameters().Length == 3), connectionBody, copyOptionsBody, transactionBody),
                    connectionParameter,
                    copyOptionsParameter,
                    transactionParameter)
                    .Compile();
            }

            return systemSqlBulkCopyFactory(connection, copyOptions, transaction);
        }
    }

    #endregion

    #region SqlBulkCopy Constructor [MySql]

    /// <summary>
    /// Compiled (connection, transaction) constructor for the MySqlConnector bulk copy, bound to
    /// the assembly of the first connection passed in.
    /// </summary>
    private static Func<DbConnection, DbTransaction, Object> mySqlBulkCopyFactory;

    /// <summary>
    /// Unlike the SQL Server path, the types come from the connection object's own assembly, so the
    /// first connection must come from MySqlConnector; otherwise the type lookups return null and
    /// building the delegate throws.
    /// </summary>
    public static object CreateMySqlBulkCopy(BulkOperation bulkOperation, DbConnection connection, DbTransaction transaction)
    {
        if (mySqlBulkCopyFactory == null)
        {
            var assembly = connection.GetType().Assembly;

            Type mySqlBulkCopyType = assembly.GetType("MySqlConnector.MySqlBulkCopy");
            Type mySqlConnectionType = assembly.GetType("MySqlConnector.MySqlConnection");
            Type mySqlTransactionType = assembly.GetType("MySqlConnector.MySqlTransaction");

            var connectionParameter = Expression.Parameter(typeof(DbConnection));
            UnaryExpression connectionBody = Expression.Convert(connectionParameter, mySqlConnectionType);

            var transactionParameter = Expression.Parameter(typeof(DbTransaction));
            UnaryExpression transactionBody = Expression.Convert(transactionParameter, mySqlTransactionType);

            ConstructorInfo[] constructors = mySqlBulkCopyType.GetConstructors();

            // Single requires exactly one two-parameter constructor, whose arguments are bound as
            // connection then transaction; every call returns a new instance.
            mySqlBulkCopyFactory = Expression.Lambda<Func<DbConnection, DbTransaction, Object>>(
                    Expression.New(constructors.Single(i => i.GetParameters().Length == 2), connectionBody, transactionBody),
                    connectionParameter,
                    transactionParameter)
                .Compile();
        }

        return mySqlBulkCopyFactory(connection, transaction);
    }

    #endregion

    #region NewMySqlConnectionAddColumnMapping(AddColumnMapping)

    /// <summary>
    /// Compiled call that adds one column mapping to a bulk copy passed in as object.
    /// </summary>
    private static Action<object, Int32, String, String> mySqlAddColumnMapping;

    /// <summary>
    /// The delegate casts bulkCopy to the bulk copy type found on the first call, so bulkCopy must
    /// be an instance of that type, such as one returned by CreateMySqlBulkCopy.
    /// </summary>
    public static void NewMySqlConnectionAddColumnMapping(BulkOperation bulkOperation, DbConnection connection, object bulkCopy, Int32 ordinal, String columnName, String expressionColumnMappings)
    {
        if (mySqlAddColumnMapping == null)
        {
            var assembly = connection.GetType().Assembly;
            Type mySqlBulkCopyType = assembly.GetType("MySqlConnector.MySqlBulkCopy");
            Type mySqlBulkCopyColumnMappingType = assembly.GetType("MySqlConnector.MySqlBulkCopyColumnMapping");

            var mySqlBulkCopyParameter = Expression.Parameter(typeof(object));
            UnaryExpression mySqlBulkCopyBody = Expression.Convert(mySqlBulkCopyParameter, mySqlBulkCopyType);

            var ordinalParameter = Expression.Parameter(typeof(int));

            var columnNameParameter = Expression.Parameter(typeof(string));

            var expressionColumnMappingsParameter = Expression.Parameter(typeof(string));

            ConstructorInfo[] constructors = mySqlBulkCopyColumnMappingType.GetConstructors();

            // Add is looked up on the declared type of ColumnMappings with the mapping type as its
            // single parameter, so the call binds to that collection's own overload.
            var methodAddColumnMapping = mySqlBulkCopyType
                .GetProperty("ColumnMappings", BindingFlags.Public | BindingFlags.Instance)
                .PropertyType.GetMethod("Add", new Type[] {mySqlBulkCopyColumnMappingType});
            var columnMappingsProperty = mySqlBulkCopyType.GetProperty("ColumnMappings", BindingFlags.Public | BindingFlags.Instance);
            var columnMappingsBody = Expression.Property(mySqlBulkCopyBody, columnMappingsProperty);

            // The compiled lambda is bulkCopy.ColumnMappings.Add(new mapping(ordinal, columnName,
            // expression)), and the three-parameter mapping constructor receives the arguments in
            // that order.
            mySqlAddColumnMapping = Expression.Lambda<Action<object, int, string, string>>(
                Expression.Call(
                    columnMappingsBody,
                    methodAddColumnMapping,
                    Expression.New(constructors.Single(i => i.GetParameters().Length == 3), ordinalParameter, columnNameParameter, expressionColumnMappingsParameter)
                ),
                mySqlBulkCopyParameter,
                ordinalParameter,
                columnNameParameter,
                expressionColumnMappingsParameter)
            .Compile();
        }

        mySqlAddColumnMapping(bulkCopy, ordinal, columnName, expressionColumnMappings);
    }

    #endregion

    #region WriteToServer (Oracle)

    /// <summary>
    /// Compiled body that creates an Oracle bulk copy on the connection, maps columns by position,
    /// sets the table and writes the whole reader in one call.
    /// </summary>
    private static Action<DbConnection, string, ColumnMappingState[], IDataReader> oracleBulkCopyWriter;

    /// <summary>
    /// The delegate maps reader ordinal i to the temporary name of columns[i], so the reader built
    /// below and the array passed to the delegate must share one order.
    /// </summary>
    public static void WriteOracleBulkCopy(DbConnection connection, string tableName, ColumnMappingState[] columns, BulkDataWriter dataWriter, BulkContext bulkContext)
    {
        if (oracleBulkCopyWriter == null)
        {
            var oracleAssembly = AssemblyResolver.GetOracleAssembly();
            var connectionType = oracleAssembly.GetType("Oracle.DataAccess.Client.OracleConnection");
            var bulkType = oracleAssembly.GetType("Oracle.DataAccess.Client.OracleBulkCopy");

            var connectionParameter = Expression.Parameter(typeof(DbConnection));
            var connectionExpression = Expression.Convert(connectionParameter, connectionType);

            var tableNameParameter = Expression.Parameter(typeof(string));
            var columnsParameter = Expression.Parameter(typeof(ColumnMappingState[]));

            var variables = new List<ParameterExpression>();
            // bulkCopy, the index and the current column are block locals of the compiled lambda,
            // collected in variables so that Expression.Block scopes them.
            var bulkCopyVariable = Expression.Parameter(bulkType, "bulkCopy");
            var variableAssignment = new List<Expression>();

            var conversionConstructor = bulkType.GetConstructor(new Type[] { connectionType });
            var createColumnsBody = Expression.New(conversionConstructor, new Expression[] { connectionExpression });
            var bulkVariableAssignment = Expression.Assign(bulkCopyVariable, createColumnsBody);
            variableAssignment.Add(bulkVariableAssignment);
            variables.Add(bulkCopyVariable);

            // add column mappings
            var columnMappingProperty = bulkType.GetProperty("ColumnMappings");
            var bulkCopyColumnMappingBody = Expression.Property(bulkCopyVariable, columnMappingProperty);

            // Uses the Add(int, string) overload, which maps a source ordinal to a destination
            // column name.
            var addMethod = columnMappingProperty.PropertyType.GetMethod("Add", new Type[] { typeof(Int32), typeof(String) });
            var indexVariable = Expression.Parameter(typeof(Int32));

            var indexAssignment = Expression.Assign(indexVariable, Expression.Constant(0));
            variableAssignment.Add(indexAssignment);
            variables.Add(indexVariable);

            var loopVariable = Expression.Parameter(typeof(ColumnMappingState));
            variables.Add(loopVariable);
            var loopColumnIndexProperty = typeof(ColumnMappingState[]).GetProperty("Length");
            // The loop runs while index < columns.Length; an empty array skips it, and
            // WriteToServer then runs with no mappings added.
            var loopConditionBody = Expression.LessThan(indexVariable, Expression.Property(columnsParameter, loopColumnIndexProperty));

            var loopColumnVariableAssignment = Expression.Assign(loopVariable, Expression.ArrayIndex(columnsParameter, indexVariable));

            var getTempNameMethod = typeof(BulkOperationReflection).GetMethod("Get_InternalColumnMapping_DestinationColumn_TemporaryName");

            var loopStatements = new List<Expression>();
            loopStatements.Add(loopColumnVariableAssignment);
            // The assignment expression itself is the argument, so its value, the current column,
            // goes to the static method that returns the destination temporary name.
            var temporaryNameBody = Expression.Call(getTempNameMethod, loopColumnVariableAssignment);
            loopStatements.Add(Expression.Call(bulkCopyColumnMappingBody, addMethod, indexVariable, temporaryNameBody));
            loopStatements.Add(Expression.PostIncrementAssign(indexVariable));

            Expression loopBlockBody = Expression.Block(loopStatements);
            LabelTarget breakLabel = Expression.Label();
            // Expression trees have no for statement, so this is a Loop around IfThenElse that
            // breaks on the label when the condition fails; with 3 columns it adds mappings 0, 1
            // and 2, then breaks when index reaches 3.
            Expression loopBody = Expression.Loop(
                Expression.IfThenElse(
                    loopConditionBody,
                    loopBlockBody,
                    Expression.Break(breakLabel)
                ),
                breakLabel
            );
            //end add column mapping

            var tableDestinationProperty = bulkType.GetProperty("DestinationTableName");
            var tableAssignment = Expression.Property(bulkCopyVariable, tableDestinationProperty);
            // The block runs its list in order: create, reset index, set DestinationTableName, run
            // the mapping loop, then WriteToServer.
            variableAssignment.Add(Expression.Assign(tableAssignment, tableNameParameter));

            variableAssignment.Add(loopBody);

            var writeToServerMethod = bulkType.GetMethod("WriteToServer", new Type[] { typeof(IDataReader) });

            var dataReaderParameter = Expression.Parameter(typeof(IDataReader));
            // WriteToServer(IDataReader) is the last statement, so the delegate returns only after
            // the reader has been consumed.
            variableAssignment.Add(Expression.Call(bulkCopyVariable, writeToServerMethod, dataReaderParameter));

            oracleBulkCopyWriter = Expression.Lambda<Action<DbConnection, string, ColumnMappingState[], IDataReader>>(
                    Expression.Block(variables, variableAssignment),
                    connectionParameter,
                    tableNameParameter,
                    columnsParameter,
                    dataReaderParameter
                )
                .Compile();
        }

        // Scans every column; if several have DataTypeName LONG, indexLong ends at the last of
        // them and only that one moves, and columns without a SchemaColumn never match.
        int indexLong = -1;
        for (int i = 0; i < columns.Length; i++)
        {
            var column = columns[i];
            if (column.SchemaColumn != null && column.SchemaColumn.DataTypeName == "LONG")
            {
                indexLong = i;
            }
        }

        if (indexLong != -1)
        {
            //Move this column to the end of the list
            var columnsOrder = columns[indexLong];
            // Example: [A, B(LONG), C] becomes [A, C, B]. The reordered array replaces the
            // parameter, so both the reader and the mappings use that order.
            var oneLess = columns.ToList();
            oneLess.RemoveAt(indexLong);
            oneLess.Add(columnsOrder);
            columns = oneLess.ToArray();
        }

        var columnsDataReader = columns.Select(i => i.Reference);
        // The reader yields each column's Reference in the reordered order and receives the
        // operation's cancellation token.
        IDataReader dataReader = dataWriter.ToDataReader(columnsDataReader, bulkContext.Operation.CancellationToken);
        oracleBulkCopyWriter(connection, tableName, columns, dataReader);
    }

    #endregion

    #region WriteToServer [Devart Loader]

    /// <summary>
    /// Factory that constructs the loader for a table name and connection, creates its columns and
    /// opens it, then returns it as object.
    /// </summary>
    private static Func<DbConnection, string, ColumnMappingState[], IDataReader, Object> devartLoaderFactory;
    /// <summary>
    /// Compiled loader.SetValue(columnName, value).
    /// </summary>
    private static Action<Object, string, object> devartSetValue;
    /// <summary>
    /// Compiled loader.NextRow().
    /// </summary>
    private static Action<Object> devartNextRow;

    /// <summary>
    /// Streams the reader row by row into the Oracle loader. Each value is set by its column's
    /// schema name and NextRow ends the row. The loader is disposed when the using block exits,
    /// including on exceptions.
    /// </summary>
    public static void WriteDevartOracleLoader(DbConnection connection, string tableName, ColumnMappingState[] columns, IDataReader dataReader)
    {
        if (devartLoaderFactory == null)
        {
            var devartAssembly = AssemblyResolver.GetDevartOracleAssembly();
            var connectionType = devartAssembly.GetType("Devart.Data.Oracle.OracleConnection");
            var loaderType = devartAssembly.GetType("Devart.Data.Oracle.OracleLoader");

            var connectionParameter = Expression.Parameter(typeof(DbConnection));
            var connectionBody = Expression.Convert(connectionParameter, connectionType);

            var tableNameParameter = Expression.Parameter(typeof(string));
            var columnsParameter = Expression.Parameter(typeof(ColumnMappingState[]));

            var dataReaderParameter = Expression.Parameter(typeof(IDataReader));

            var variables = new List<ParameterExpression>();
            var bulkCopyVariable = Expression.Parameter(loaderType, "bulkCopy");
            var variableAssignment = new List<Expression>();

            // Constructor taking (table name, connection), in that order.
            var conversionConstructor = loaderType.GetConstructor(new Type[] { typeof(string), connectionType });
            var conversionConstructorBody = Expression.New(conversionConstructor, new Expression[] { tableNameParameter, connectionBody });
            var bulkVariableAssignment = Expression.Assign(bulkCopyVariable, conversionConstructorBody);
            variableAssignment.Add(bulkVariableAssignment);
            variables.Add(bulkCopyVariable);

            // CreateColumns runs before Open, and both run inside the factory, so the caller gets
            // a loader ready for SetValue.
            var methodCreateColumns = loaderType.GetMethod("CreateColumns");
            variableAssignment.Add(Expression.Call(bulkCopyVariable, methodCreateColumns));

            var methodOpen = loaderType.GetMethod("Open");
            variableAssignment.Add(Expression.Call(bulkCopyVariable, methodOpen));

            // The last expression of a block is its value, so the lambda returns the loader.
            variableAssignment.Add(bulkCopyVariable);

            devartLoaderFactory = Expression.Lambda<Func<DbConnection, string, ColumnMappingState[], IDataReader, Object>>(
                    Expression.Block(variables, variableAssignment),
                    connectionParameter,
                    tableNameParameter,
                    columnsParameter,
                    dataReaderParameter
                )
                .Compile();

            // SetValue and NextRow take the loader as object and cast it to the loader type, so
            // they accept exactly what the factory returns.
            ParameterExpression loaderParameter = Expression.Parameter(typeof(Object));
            ParameterExpression columnNameParameter = Expression.Parameter(typeof(string));
            ParameterExpression columnValueParameter = Expression.Parameter(typeof(Object));
            var loaderBody = Expression.Convert(loaderParameter, loaderType);
            var methodSetValue = loaderType.GetMethod("SetValue", new Type[] { typeof(string), typeof(Object) });
            devartSetValue = Expression.Lambda<Action<Object, string, Object>>(
                    Expression.Call(loaderBody, methodSetValue, columnNameParameter, columnValueParameter),
                    loaderParameter,
                    columnNameParameter,
                    columnValueParameter
                )
                .Compile();

            ParameterExpression valueParameter = Expression.Parameter(typeof(Object));
            var objectToConvert = Expression.Convert(valueParameter, loaderType);
            var nextRowMethod = loaderType.GetMethod("NextRow", new Type[] { });
            devartNextRow = Expression.Lambda<Action<Object>>(
                    Expression.Call(objectToConvert, nextRowMethod),
                    valueParameter
                )
                .Compile();
        }

        // The cast requires the loader to implement IDisposable; otherwise InvalidCastException is
        // thrown before any row is read.
        using (var bulkCopy = (IDisposable)devartLoaderFactory(connection, tableName, columns, dataReader))
        {
            while (dataReader.Read())
            {
                for (int i = 0; i < columns.Length; i++)
                {
                    var column = columns[i];
                    // Reader ordinal i is paired with columns[i], so the reader's columns must
                    // follow the array's order.
                    var value = dataReader.GetValue(i);
                    if (value is Guid)
                    {
                        // A Guid is sent as the 16-byte array from Guid.ToByteArray, whose first
                        // eight bytes are ordered differently from the Guid's text form.
                        value = ((Guid)value).ToByteArray();
                    }
                    devartSetValue(bulkCopy, column.SchemaColumn.Name, value);
                }
                // NextRow closes the row after all its columns are set; a reader with no rows
                // writes nothing.
                devartNextRow(bulkCopy);
            }
        }
    }

    #endregion

    #region WriteToServer [PgSql Loader]

    /// <summary>
    /// Same three compiled members as the Oracle loader, here for the PostgreSQL loader type.
    /// </summary>
    private static Func<DbConnection, string, ColumnMappingState[], IDataReader, Object> pgSqlLoaderFactory;
    private static Action<Object, string, object> pgSqlSetValue;
    private static Action<Object> pgSqlNextRow;

    /// <summary>
    /// Same flow as the Oracle loader, with geometry and geography values turned to text first.
    /// useOriginalName picks the schema column's escaped name instead of ColumnName as the target
    /// name.
    /// </summary>
    public static void WritePgSqlLoader(DbConnection connection, string tableName, ColumnMappingState[] columns, IDataReader dataReader, bool useOriginalName)
    {
        if (pgSqlLoaderFactory == null)
        {
            // The assembly and types are resolved once, and the factory, SetValue and NextRow
            // delegates are all built in this same block.
            var npgSqlAssembly = AssemblyResolver.GetDevartPostgreSqlAssembly();
            var connectionType = npgSqlAssembly.GetType("Devart.Data.PostgreSql.PgSqlConnection");
            var loaderType = npgSqlAssembly.GetType("Devart.Data.PostgreSql.PgSqlLoader");
            var connectionParameter = Expression.Parameter(typeof(DbConnection));
            var connectionBody = Expression.Convert(connectionParameter, connectionType);

            var tableNameParameter = Expression.Parameter(typeof(string));
            var columnsParameter = Expression.Parameter(typeof(ColumnMappingState[]));

            var dataReaderParameter = Expression.Parameter(typeof(IDataReader));

            var variables = new List<ParameterExpression>();
            var bulkCopyVariable = Expression.Parameter(loaderType, "bulkCopy");
            var variableAssignment = new List<Expression>();

            var conversionConstructor = loaderType.GetConstructor(new Type[] { typeof(string), connectionType });
            var conversionConstructorBody = Expression.New(conversionConstructor, new Expression[] { tableNameParameter, connectionBody });
            var bulkVariableAssignment = Expression.Assign(bulkCopyVariable, conversionConstructorBody);
            variableAssignment.Add(bulkVariableAssignment);
            variables.Add(bulkCopyVariable);

            var methodCreateColumns = loaderType.GetMethod("CreateColumns");
            variableAssignment.Add(Expression.Call(bulkCopyVariable, methodCreateColumns));

            var methodOpen = loaderType.GetMethod("Open");
            variableAssignment.Add(Expression.Call(bulkCopyVariable, methodOpen));

            variableAssignment.Add(bulkCopyVariable);

            pgSqlLoaderFactory = Expression.Lambda<Func<DbConnection, string, ColumnMappingState[], IDataReader, Object>>(
                    Expression.Block(variables, variableAssignment),
                    connectionParameter,
                    tableNameParameter,
                    columnsParameter,
                    dataReaderParameter
                )
                .Compile();

            ParameterExpression loaderParameter = Expression.Parameter(typeof(object));
            ParameterExpression columnNameParameter = Expression.Parameter(typeof(string));
            ParameterExpression columnValueParameter = Expression.Parameter(typeof(object));
            var loaderBody = Expression.Convert(loaderParameter, loaderType);
            var methodSetValue = loaderType.GetMethod("SetValue", new Type[] { typeof(string), typeof(object) });
            pgSqlSetValue = Expression.Lambda<Action<Object, string, object>>(
                    Expression.Call(loaderBody, methodSetValue, columnNameParameter, columnValueParameter),
                    loaderParameter,
                    columnNameParameter,
                    columnValueParameter
                )
                .Compile();

            ParameterExpression valueParameter = Expression.Parameter(typeof(object));
            var objectToConvert = Expression.Convert(valueParameter, loaderType);
            var nextRowMethod = loaderType.GetMethod("NextRow", new Type[] { });
            pgSqlNextRow = Expression.Lambda<Action<Object>>(
                    Expression.Call(objectToConvert, nextRowMethod),
                    valueParameter
                )
                .Compile();
        }

        // The AsText methods are cached in locals for this call only and taken from the first
        // matching value's type, so every spatial value of one kind in a call must share that
        // type.
        MethodInfo convertFromGeometryToText = null;
        MethodInfo convertFromGeographyToText = null;
        using (var bulkCopy = (IDisposable)pgSqlLoaderFactory(connection, tableName, columns, dataReader))
        {
            while (dataReader.Read())
            {
                for (int i = 0; i < columns.Length; i++)
                {
                    var column = columns[i];
                    var value = dataReader.GetValue(i);
                    // Matching uses the lowercased runtime type name: a type named MyGeometry
                    // becomes mygeometry and contains geometry. Geometry is tested first, so a
                    // name containing both words takes the geometry branch.
                    var valueType = value.GetType().Name;
                    valueType = valueType.ToLower(CultureInfo.InvariantCulture);
                    if (valueType.Contains("geometry"))
                    {
                        if (convertFromGeometryToText == null) convertFromGeometryToText = value.GetType().GetMethod("AsText", BindingFlags.Instance | BindingFlags.Public);
                        // If the type has no public instance AsText, the value is passed on
                        // unchanged, and because the local stays null the lookup repeats for the
                        // next such value.
                        if (convertFromGeometryToText != null)
                        {
                            value = convertFromGeometryToText.Invoke(value, new object[] { });
                        }
                    }
                    else if (valueType.Contains("geography"))
                    {
                        if (convertFromGeographyToText == null) convertFromGeographyToText = value.GetType().GetMethod("AsText", BindingFlags.Instance | BindingFlags.Public);
                        if (convertFromGeographyToText != null)
                        {
                            value = convertFromGeographyToText.Invoke(value, new object[] { });
                        }
                    }
                    pgSqlSetValue(bulkCopy, useOriginalName ? column.SchemaColumn.EscapedName : column.ColumnName, value);
                }
                pgSqlNextRow(bulkCopy);
            }
        }
    }

    #endregion

    #region NpsqlDbType enum

    /// <summary>
    /// The NpgsqlTypes.NpgsqlDbType enum type, looked up once from a connection's assembly.
    /// </summary>
    private static Type npgsqlDbType;

    /// <summary>
    /// If the connection's assembly has no such type, the lookup gives null, null is returned, and
    /// the lookup is tried again on the next call.
    /// </summary>
    public static Type GetNpgsqlDbType(DbConnection connection)
    {
        if (npgsqlDbType == null)
        {
            npgsqlDbType = connection.GetType().Assembly.GetType("NpgsqlTypes.NpgsqlDbType");
        }

        return npgsqlDbType;
    }

    #endregion

    #region MethodInfo BeginBinaryImport

    /// <summary>
    /// Compiled connection.BeginBinaryImport(sql) call, bound to the runtime type of the first
    /// connection.
    /// </summary>
    private static Func<DbConnection, string, IDisposable> beginBinaryImport;

    /// <summary>
    /// Starts a binary import for the given command text and returns the importer, which the caller
    /// then owns. Later calls must pass connections of the same type, because the delegate casts to
    /// it.
    /// </summary>
    public static IDisposable BeginNpgsqlBinaryImport(DbConnection connection, string sql)
    {
        if (beginBinaryImport == null)
        {
            Type connectionType = connection.GetType();
            var conversionMethod = GarbeNia.Internal.CoreExtensions.GetMethodCore(connection.GetType(), "BeginBinaryImport");

            var connectionParameter = Expression.Parameter(typeof(DbConnection));
            var connectionBody = Expression.Convert(connectionParameter, connectionType);

            var sqlParameter = Expression.Parameter(typeof(string));
            var args = new[] { sqlParameter };                             //setting the parameter of the Method
            // Expression.Lambda requires the method's return type to be assignable to IDisposable;
            // otherwise building the delegate throws.
            beginBinaryImport = Expression.Lambda<Func<DbConnection, string, IDisposable>>(
                    Expression.Call(connectionBody, conversionMethod, args), //setting the method to call
                    connectionParameter, //method's parameter
                    sqlParameter   //method's parameter
                )
                .Compile();
        }

        return beginBinaryImport(connection, sql);
    }

    #endregion

    #region MethodInfo StartRow

    /// <summary>
    /// Compiled StartRow call on the importer, bound to the first importer's runtime type.
    /// </summary>
    private static Action<Object> startRow;

    /// <summary>
    /// Begins a new row; in Npgsql's binary import, a row's values are written after this call.
    /// </summary>
    public static void StartNpgsqlRow(Object loader)
    {
        if (startRow == null)
        {
            Type loaderType = loader.GetType();
            var conversionMethod = GarbeNia.Internal.CoreExtensions.GetMethodCore(loader.GetType(), "StartRow");
            var loaderParameter = Expression.Parameter(typeof(Object));

            startRow = Expression.Lambda<Action<Object>>(
                    Expression.Call(Expression.Convert(loaderParameter, loaderType), conversionMethod), //setting the method to call
                    loaderParameter //method's parameter
                )
                .Compile();
        }

        startRow(loader);
    }

    #endregion

    #region MethodInfo Write

    /// <summary>
    /// Compiled generic Write&lt;object&gt;(value, type) call.
    /// </summary>
    private static Action<Object, Object, Object> writeValue;

    /// <summary>
    /// The type argument is cast at call time to the Write method's second parameter type, so it
    /// must be of that type or the call throws InvalidCastException.
    /// </summary>
    public static void WriteNpgsqlValue(object loader, object value, object type)
    {
        if (writeValue == null)
        {
            Type loaderType = loader.GetType();
            // Takes the first public two-parameter method named Write in the order the reflection
            // helper returns, and closes its generic argument over object so values of any type go
            // through one compiled call.
            var conversionMethod = GarbeNia.Internal.CoreExtensions.GetMethodsCore(loader.GetType()).First(i => i.Name == "Write" && i.GetParameters().Length == 2).MakeGenericMethod(typeof(object));

            var loaderParameter = Expression.Parameter(typeof(object));
            UnaryExpression loaderBody = Expression.Convert(loaderParameter, loaderType);

            // The second parameter's type is read from the closed method, so the cast below
            // matches whatever that overload declares.
            var typeToConvert = conversionMethod.GetParameters()[1].ParameterType;

            var parameterValue = Expression.Parameter(typeof(Object));
            var parameterType = Expression.Parameter(typeof(Object));
            var parameterTypeBody = Expression.Convert(parameterType, typeToConvert);

            writeValue = Expression.Lambda<Action<object, object, object>>(
                    Expression.Call(loaderBody, conversionMethod, parameterValue, parameterTypeBody), //setting the method to call
                    loaderParameter,
                    parameterValue, //method's parameters
                    parameterType
                )
                .Compile();
        }

        writeValue(loader, value, type);
    }

    #endregion

    #region MethodInfo Write 2 (datetime)

    /// <summary>
    /// Compiled call to a second Write overload, passing (value, string).
    /// </summary>
    private static Action<Object, Object, string> writeString;

    /// <summary>
    /// Writes a value with a string as the second argument of the chosen Write overload, on the
    /// importer type bound by the first call.
    /// </summary>
    public static void WriteNpgsqlString(object loader, object value, string format)
    {
        if (writeString == null)
        {
            Type loaderType = loader.GetType();
            // Skip(1) takes the second two-parameter Write in the helper's order, so at least two
            // must exist, the second must be generic, and its second parameter must accept a
            // string, or the delegate cannot be built.
            var conversionMethod = GarbeNia.Internal.CoreExtensions.GetMethodsCore(loader.GetType()).Where(i => i.Name == "Write" && i.GetParameters().Length == 2).Skip(1).FirstOrDefault().MakeGenericMethod(typeof(object));

            var loaderParameter = Expression.Parameter(typeof(object));
            UnaryExpression loaderBody = Expression.Convert(loaderParameter, loaderType);

            var parameterValue = Expression.Parameter(typeof(Object));
            var parameterFormat = Expression.Parameter(typeof(string));

            writeString = Expression.Lambda<Action<object, object, string>>(
                    Expression.Call(loaderBody, conversionMethod, parameterValue, parameterFormat), //setting the method to call
                    loaderParameter,
                    parameterValue, //method's parameters
                    parameterFormat
                )
                .Compile();
        }

        writeString(loader, value, format);
    }

    #endregion

    #region MethodInfo WriteNull

    /// <summary>
    /// Compiled WriteNull call on the importer.
    /// </summary>
    private static Action<Object> writeNull;

    /// <summary>
    /// Writes a null for the next column of the current row; like the other importer helpers, it is
    /// bound to the first loader's runtime type.
    /// </summary>
    public static void WriteNpgsqlNull(Object loader)
    {
        if (writeNull == null)
        {
            Type loaderType = loader.GetType();
            var conversionMethod = GarbeNia.Internal.CoreExtensions.GetMethodCore(loader.GetType(), "WriteNull");
            var loaderParameter = Expression.Parameter(typeof(Object));

            writeNull = Expression.Lambda<Action<Object>>(
                    Expression.Call(Expression.Convert(loaderParameter, loaderType), conversionMethod), //setting the method to call
                    loaderParameter //method's parameter
                )
                .Compile();
        }

        writeNull(loader);
    }

    #endregion
}
