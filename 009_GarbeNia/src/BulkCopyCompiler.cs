/*
 * Creates bulk-copy and bulk-loader objects for several database providers, whose types are found
 * by name through reflection on an assembly and never referenced directly. Each provider path
 * builds an expression tree on first use, compiles it into a delegate and stores it in a static
 * field, so later calls skip the reflection and run the cached delegate. SQL Server and MySQL
 * callers get the constructed copier back as an object. The Oracle and Devart paths also map the
 * columns and push rows from an IDataReader themselves. In every path the order of matched columns
 * must match the ordinals of the reader's columns.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using GarbeNia;

/// <summary>
/// Holds no instance state. Every cache is a static delegate field that stays null until its first
/// call fills it, and it is never cleared afterwards.
/// </summary>
internal class BulkCopyCompiler
{
    /// <summary>
    /// Compiled constructor for the Microsoft.Data.SqlClient bulk copy, taking a connection, an int
    /// for the options and a transaction.
    /// </summary>
    private static Func<DbConnection, int, DbTransaction, object> NewSqlBulkCopy;
    /// <summary>
    /// Same constructor shape as NewSqlBulkCopy, but for the System.Data.SqlClient types, so each
    /// namespace keeps its own delegate.
    /// </summary>
    private static Func<DbConnection, int, DbTransaction, object> NewSystemSqlBulkCopy;

    /// <summary>
    /// Returns a new SqlBulkCopy as an object, built from the connection, the options flags as an
    /// int, and the transaction. Which client namespace is used depends on the operation's context.
    /// </summary>
    public static object InvokeSqlBulkCopyFactory(BulkOperation bulkOperation, DbConnection connection, int options, DbTransaction transaction)
    {
        // A true result from PrepareOperation selects the Microsoft.Data.SqlClient types and false
        // selects System.Data.SqlClient. Both branches build their types from the same resolved
        // assembly.
        if (bulkOperation.Context.PrepareOperation(bulkOperation))
        {
            if (NewSqlBulkCopy == null)
            {
                // The assembly is only resolved while the cache is empty. The types it yields on
                // that first call stay fixed for every later operation.
                Assembly assembly = ProviderAssemblies.ResolveSqlClientAssembly(bulkOperation);

                Type sqlBulkCopyType = assembly.GetType("Microsoft.Data.SqlClient.SqlBulkCopy");
                Type sqlConnectionType = assembly.GetType("Microsoft.Data.SqlClient.SqlConnection");
                Type sqlBulkCopyOptionsType = assembly.GetType("Microsoft.Data.SqlClient.SqlBulkCopyOptions");
                Type sqlTransactionType = assembly.GetType("Microsoft.Data.SqlClient.SqlTransaction");

                // Each typed parameter is cast to the provider type inside the tree, so callers
                // can pass the base DbConnection and DbTransaction. The int is converted to the
                // SqlBulkCopyOptions enum in the same way.
                ParameterExpression con = Expression.Parameter(typeof(DbConnection));
                UnaryExpression conConvert = Expression.Convert(con, sqlConnectionType);
                ParameterExpression optP = Expression.Parameter(typeof(int));
                UnaryExpression optConvert = Expression.Convert(optP, sqlBulkCopyOptionsType);
                ParameterExpression t = Expression.Parameter(typeof(DbTransaction));
                UnaryExpression tConvert = Expression.Convert(t, sqlTransactionType);
                // Single throws if the bulk-copy type has no constructor with exactly three
                // parameters, or more than one. The chosen constructor receives the converted
                // connection, options and transaction in that order.
                NewSqlBulkCopy = Expression.Lambda<Func<DbConnection, int, DbTransaction, object>>(
                    Expression.New(
                        sqlBulkCopyType.GetConstructors().Single(c => c.GetParameters().Length == 3),
                        conConvert, optConvert, tConvert
                    ),
                    con, optP, t
                ).Compile();
            }

            // A connection or transaction of the wrong provider type fails here, in the compiled
            // cast, and not while the tree is being built.
            return NewSqlBulkCopy(connection, options, transaction);
        }
        else
        {
            // Mirrors the branch above, but uses the System.Data.SqlClient type names and fills
            // the separate NewSystemSqlBulkCopy cache.
            if (NewSystemSqlBulkCopy == null)
            {
                Assembly assembly = ProviderAssemblies.ResolveSqlClientAssembly(bulkOperation);

                Type sqlBulkCopyType = assembly.GetType("System.Data.SqlClient.SqlBulkCopy");
                Type sqlConnectionType = assembly.GetType("System.Data.SqlClient.SqlConnection");
                Type sqlBulkCopyOptionsType = assembly.GetType("System.Data.SqlClient.SqlBulkCopyOptions");
                Type sqlTransactionType = assembly.GetType("System.Data.SqlClient.SqlTransaction");

                ParameterExpression con = Expression.Parameter(typeof(DbConnection));
                UnaryExpression conConvert = Expression.Convert(con, sqlConnectionType);
                ParameterExpression optP = Expression.Parameter(typeof(int));
                UnaryExpression optConvert = Expression.Convert(optP, sqlBulkCopyOptionsType);
                ParameterExpression t = Expression.Parameter(typeof(DbTransaction));
                UnaryExpression tConvert = Expression.Convert(t, sqlTransactionType);
                NewSystemSqlBulkCopy = Expression.Lambda<Func<DbConnection, int, DbTransaction, object>>(
                    Expression.New(
                        sqlBulkCopyType.GetConstructors().Single(c => c.GetParameters().Length == 3),
                        conConvert, optConvert, tConvert
                    ),
                    con, optP, t
                ).Compile();
            }

            // Returns the System.Data.SqlClient copier with the same argument order as the other
            // branch.
            return NewSystemSqlBulkCopy(connection, options, transaction);
        }
    }

    /// <summary>
    /// Compiled MySqlConnector bulk-copy constructor taking a connection and a transaction, with no
    /// options argument.
    /// </summary>
    private static Func<DbConnection, DbTransaction, object> NewMySqlBulkCopy;

    /// <summary>
    /// Returns a new MySqlBulkCopy as an object for the given connection and transaction, and
    /// compiles the constructor on the first call.
    /// </summary>
    public static object CreateMySqlBulkCopy(BulkOperation bulkOperation, DbConnection connection, DbTransaction transaction)
    {
        if (NewMySqlBulkCopy == null)
        {
            // The MySqlConnector types are read from the assembly of the connection's runtime
            // type. The connection passed on the first call decides which assembly every later
            // call uses.
            Assembly assembly = connection.GetType().Assembly;

            Type mySqlBulkCopyType = assembly.GetType("MySqlConnector.MySqlBulkCopy");
            Type mySqlConnectionType = assembly.GetType("MySqlConnector.MySqlConnection");
            Type mySqlTransactionType = assembly.GetType("MySqlConnector.MySqlTransaction");

            ParameterExpression con = Expression.Parameter(typeof(DbConnection));
            UnaryExpression conConvert = Expression.Convert(con, mySqlConnectionType);
            ParameterExpression t = Expression.Parameter(typeof(DbTransaction));
            UnaryExpression tConvert = Expression.Convert(t, mySqlTransactionType);
            // Single requires exactly one two-parameter constructor on MySqlBulkCopy.
            NewMySqlBulkCopy = Expression.Lambda<Func<DbConnection, DbTransaction, object>>(
                Expression.New(
                    mySqlBulkCopyType.GetConstructors().Single(c => c.GetParameters().Length == 2),
                    conConvert, tConvert
                ),
                con, t
            ).Compile();
        }

        return NewMySqlBulkCopy(connection, transaction);
    }

    /// <summary>
    /// Compiled action that adds one column mapping to a bulk copy passed as an object. Its
    /// arguments are the source ordinal, the destination column name and the expression string.
    /// </summary>
    private static Action<object, int, string, string> MySqlAddColumnMapping;

    /// <summary>
    /// Adds one mapping to the ColumnMappings collection of a bulk copy returned by
    /// CreateMySqlBulkCopy. The action is compiled on the first call, using the connection's
    /// assembly.
    /// </summary>
    public static void NewMySqlConnectionAddColumnMapping(BulkOperation bulkOperation, DbConnection connection, object bulkCopy, int ordinal, string columnName, string expressionColumnMappings)
    {
        if (MySqlAddColumnMapping == null)
        {
            Assembly assembly = connection.GetType().Assembly;

            Type mySqlBulkCopyType = assembly.GetType("MySqlConnector.MySqlBulkCopy");
            Type mySqlBulkCopyColumnMappingType = assembly.GetType("MySqlConnector.MySqlBulkCopyColumnMapping");

            ParameterExpression o = Expression.Parameter(typeof(object));
            // The bulk copy comes in as an object and is cast back to MySqlBulkCopy before its
            // ColumnMappings property is read.
            UnaryExpression oConvert = Expression.Convert(o, mySqlBulkCopyType);
            ParameterExpression argOrdinal = Expression.Parameter(typeof(int));
            ParameterExpression argName = Expression.Parameter(typeof(string));
            ParameterExpression argValue = Expression.Parameter(typeof(string));

            // Builds a new MySqlBulkCopyColumnMapping from the three-parameter constructor, fed
            // directly from the ordinal, name and expression parameters in that order.
            NewExpression mySqlBulkCopyColumnMappingNew = Expression.New(mySqlBulkCopyColumnMappingType.GetConstructors().Single(c => c.GetParameters().Length == 3), argOrdinal, argName, argValue);

            PropertyInfo columnMappingsProperty = mySqlBulkCopyType.GetProperty("ColumnMappings", BindingFlags.Public | BindingFlags.Instance);
            MemberExpression columnMappingsMember = Expression.Property(oConvert, columnMappingsProperty);

            // The Add overload is chosen by its single MySqlBulkCopyColumnMapping parameter,
            // looked up on the property's declared type.
            MethodInfo columnMappingsAdd = columnMappingsProperty.PropertyType.GetMethod("Add", new Type[] { mySqlBulkCopyColumnMappingType });

            MySqlAddColumnMapping = Expression.Lambda<Action<object, int, string, string>>(
                Expression.Call(
                    columnMappingsMember,
                    columnMappingsAdd,
                    mySqlBulkCopyColumnMappingNew
                ),
                o, argOrdinal, argName, argValue
            ).Compile();
        }

        // One call adds one mapping, so a caller mapping three columns calls this three times with
        // ordinals 0, 1 and 2.
        MySqlAddColumnMapping(bulkCopy, ordinal, columnName, expressionColumnMappings);
    }

    /// <summary>
    /// Compiled Oracle.DataAccess routine that creates an OracleBulkCopy, sets the table, maps
    /// every matched column by index and writes the whole reader.
    /// </summary>
    private static Action<DbConnection, string, BulkColumnInfo[], IDataReader> OracleBulkCopy;

    /// <summary>
    /// Writes one batch to an Oracle table. It may reorder the matched columns first, then builds a
    /// reader from the source in that final order so that mapping ordinals and reader ordinals
    /// agree.
    /// </summary>
    public static void WriteOracleBulkCopy(DbConnection connection, string destinationTableName, BulkColumnInfo[] matchedColumns, DataSource2 dataSource, BulkBatch batch)
    {
        if (OracleBulkCopy == null)
        {
            // Unlike the MySQL path, the Oracle assembly comes from ProviderAssemblies and not
            // from the connection's type.
            Assembly assembly = ProviderAssemblies.GetOracleDataAccessAssembly();

            Type oracleConnectionType = assembly.GetType("Oracle.DataAccess.Client.OracleConnection");
            Type oracleBulkCopyType = assembly.GetType("Oracle.DataAccess.Client.OracleBulkCopy");

            ParameterExpression con = Expression.Parameter(typeof(DbConnection));
            UnaryExpression conConvert = Expression.Convert(con, oracleConnectionType);
            ParameterExpression d = Expression.Parameter(typeof(string));
            ParameterExpression matchedColumnsP = Expression.Parameter(typeof(BulkColumnInfo[]));
            ParameterExpression bulkReaderP = Expression.Parameter(typeof(IDataReader));

            // body collects the statements of the compiled block in execution order.
            // paramVariables holds the block's local variables: the bulk copy, the loop counter
            // and the current column.
            List<Expression> body = new List<Expression>();
            List<ParameterExpression> paramVariables = new List<ParameterExpression>();

            // Uses the constructor that takes only an OracleConnection. The transaction and
            // options are not passed to this copier.
            NewExpression newOracleBulkCopyInitialize = Expression.New(oracleBulkCopyType
                .GetConstructor(new Type[] { oracleConnectionType }), conConvert);

            ParameterExpression bulkCopy = Expression.Parameter(oracleBulkCopyType, "bulkCopy");
            BinaryExpression bulkCopyAssignBulkCopyExpression = Expression.Assign(bulkCopy, newOracleBulkCopyInitialize);
            body.Add(bulkCopyAssignBulkCopyExpression);

            paramVariables.Add(bulkCopy);

            PropertyInfo destinationTableNameInfo = oracleBulkCopyType.GetProperty("DestinationTableName");
            MemberExpression bulkInsertTableName = Expression.Property(bulkCopy, destinationTableNameInfo);
            // The destination table name comes from the delegate's string parameter on each call,
            // not from the first call's value.
            BinaryExpression bulkInsertTableNameAssign = Expression.Assign(bulkInsertTableName, d);
            body.Add(bulkInsertTableNameAssign);

            PropertyInfo columnsInfo = oracleBulkCopyType.GetProperty("ColumnMappings");
            MemberExpression bulkInsertColumn = Expression.Property(bulkCopy, columnsInfo);
            MethodInfo columnsAddInfo = columnsInfo.PropertyType.GetMethod("Add", new Type[] { typeof(int), typeof(string) });

            // The counter is a block variable reset to 0 on every run. It serves both as the array
            // index and as the source ordinal passed to ColumnMappings.Add.
            ParameterExpression counter = Expression.Parameter(typeof(int));
            paramVariables.Add(counter);
            body.Add(Expression.Assign(counter, Expression.Constant(0)));

            // The loop runs while the counter is below matchedColumns.Length, so an empty array
            // adds no mappings and goes straight to WriteToServer.
            BinaryExpression counterCondition = Expression.LessThan(counter, Expression.Property(matchedColumnsP, typeof(BulkColumnInfo[]).GetProperty("Length")));
            UnaryExpression counterIndexAssign = Expression.PostIncrementAssign(counter);
            List<Expression> innerContent = new List<Expression>();

            ParameterExpression objctToBeAdded = Expression.Parameter(typeof(BulkColumnInfo));
            paramVariables.Add(objctToBeAdded);
            // Stores matchedColumns[counter] in the block variable for this pass of the loop.
            BinaryExpression assignObjctToBeAdded = Expression.Assign(objctToBeAdded, Expression.ArrayIndex(matchedColumnsP, counter));
            innerContent.Add(assignObjctToBeAdded);

            MethodInfo get_InternalColumnMapping_DestinationColumn_TemporaryNameInfo = typeof(BulkOperationReflection).GetMethod("Get_InternalColumnMapping_DestinationColumn_TemporaryName");
            // The assignment expression itself is passed as the argument, so the column is
            // assigned again and its value goes to BulkOperationReflection's temporary-name
            // getter.
            MethodCallExpression get_InternalColumnMapping_DestinationColumn_TemporaryNameCall = Expression.Call(null, get_InternalColumnMapping_DestinationColumn_TemporaryNameInfo, assignObjctToBeAdded);

            // Calls ColumnMappings.Add(counter, temporaryName), which maps source ordinal i to the
            // destination column returned for matchedColumns[i].
            innerContent.Add(Expression.Call(
                bulkInsertColumn,
                columnsAddInfo,
                counter,
                get_InternalColumnMapping_DestinationColumn_TemporaryNameCall
            ));

            innerContent.Add(counterIndexAssign);

            LabelTarget returnTargetLabel = Expression.Label();

            // Each pass either runs the body and increments the counter, or breaks to the label
            // once the condition fails. Expression.Loop has no condition of its own.
            ConditionalExpression condition = Expression.IfThenElse(
                counterCondition,
                Expression.Block(innerContent),
                Expression.Break(returnTargetLabel)
            );

            LoopExpression interMatchedLoop = Expression.Loop(condition, returnTargetLabel);
            body.Add(interMatchedLoop);

            MethodInfo methodInfo = oracleBulkCopyType.GetMethod("WriteToServer", new Type[] { typeof(IDataReader) });
            // After every mapping is added, the whole reader is written in one WriteToServer call.
            body.Add(Expression.Call(bulkCopy, methodInfo, bulkReaderP));

            OracleBulkCopy = Expression.Lambda<Action<DbConnection, string, BulkColumnInfo[], IDataReader>>(
                Expression.Block(paramVariables, body),
                con, d, matchedColumnsP, bulkReaderP
            ).Compile();
        }

        // Finds a column whose schema tableSchema is "LONG". Columns without a SchemaColumn are
        // skipped, and if several match, the last index wins because each match overwrites the
        // previous one.
        int varchar2MatchColumn = -1;
        for (int i = 0; i < matchedColumns.Length; i++)
        {
            BulkColumnInfo indexMap = matchedColumns[i];
            if (indexMap.SchemaColumn != null)
            {
                if (indexMap.SchemaColumn.tableSchema == "LONG")
                {
                    varchar2MatchColumn = i;
                }
            }
        }

        // Moves the found column to the end and keeps the order of the others. For example, [A,
        // B(LONG), C] becomes [A, C, B].
        if (varchar2MatchColumn != -1)
        {
            BulkColumnInfo columnMap = matchedColumns[varchar2MatchColumn];
            List<BulkColumnInfo> columnMappings = matchedColumns.ToList();

            columnMappings.RemoveAt(varchar2MatchColumn);
            columnMappings.Add(columnMap);

            matchedColumns = columnMappings.ToArray();
        }

        // The reader is built from the reordered array's converters, so in the example reader
        // ordinal 2 carries B and the compiled loop maps ordinal 2 to B's destination.
        IDataReader bulkReader = dataSource.ToDataReader(matchedColumns.Select(c => c.Converter), batch.Operation.OperationCancellation);

        OracleBulkCopy(connection, destinationTableName, matchedColumns, bulkReader);
    }

    /// <summary>
    /// Compiled Devart OracleLoader factory. It constructs the loader with the table name and
    /// connection, calls CreateColumns and Open, and returns the open loader.
    /// </summary>
    private static Func<DbConnection, string, BulkColumnInfo[], IDataReader, object> SqlLoaderBulkCopy;
    /// <summary>
    /// Compiled call to the loader's SetValue(string, object), which sets one column of the current
    /// row by name.
    /// </summary>
    private static Action<object, string, object> SetValue;
    /// <summary>
    /// Compiled call to the loader's NextRow(), which moves the loader past the row that has just
    /// been filled.
    /// </summary>
    private static Action<object> NextRow;

    /// <summary>
    /// Streams every row of the reader into a Devart OracleLoader, setting values by schema column
    /// name. Reader ordinal i must match matchedColumns[i].
    /// </summary>
    public static void WriteDevartOracleLoader(DbConnection connection, string destinationTableName, BulkColumnInfo[] matchedColumns, IDataReader bulkReader)
    {
        // SetValue and NextRow are compiled in the same branch, so this one null check covers all
        // three delegates.
        if (SqlLoaderBulkCopy == null)
        {
            Assembly assembly = ProviderAssemblies.GetDevartOracleAssembly();

            Type SqlLoaderConnectionType = assembly.GetType("Devart.Data.Oracle.OracleConnection");
            Type SqlLoaderBulkCopyType = assembly.GetType("Devart.Data.Oracle.OracleLoader");

            ParameterExpression con = Expression.Parameter(typeof(DbConnection));
            UnaryExpression conConvert = Expression.Convert(con, SqlLoaderConnectionType);
            ParameterExpression d = Expression.Parameter(typeof(string));
            ParameterExpression matchedColumnsP = Expression.Parameter(typeof(BulkColumnInfo[]));
            ParameterExpression bulkReaderP = Expression.Parameter(typeof(IDataReader));

            List<Expression> body = new List<Expression>();
            List<ParameterExpression> paramVariables = new List<ParameterExpression>();

            // The constructor takes the table name first and then the connection, matching the
            // order of d and conConvert.
            NewExpression newSqlLoaderBulkCopyInitialize = Expression.New(SqlLoaderBulkCopyType
                .GetConstructor(new Type[] { typeof(string), SqlLoaderConnectionType }), d, conConvert);

            ParameterExpression bulkCopy = Expression.Parameter(SqlLoaderBulkCopyType, "bulkCopy");
            BinaryExpression bulkCopyAssignBulkCopyExpression = Expression.Assign(bulkCopy, newSqlLoaderBulkCopyInitialize);
            body.Add(bulkCopyAssignBulkCopyExpression);

            paramVariables.Add(bulkCopy);

            // CreateColumns runs before Open, so the loader's columns are defined from the table
            // before loading starts.
            MethodInfo columnsMethod = SqlLoaderBulkCopyType.GetMethod("CreateColumns");
            MethodCallExpression columns = Expression.Call(bulkCopy, columnsMethod);
            body.Add(columns);

            MethodInfo openMethod = SqlLoaderBulkCopyType.GetMethod("Open");
            MethodCallExpression openMethodCall = Expression.Call(bulkCopy, openMethod);
            body.Add(openMethodCall);

            // The variable as the last expression of the block becomes its value, which is how the
            // factory returns the loader as an object.
            body.Add(bulkCopy);

            SqlLoaderBulkCopy = Expression.Lambda<Func<DbConnection, string, BulkColumnInfo[], IDataReader, object>>(
                Expression.Block(paramVariables, body),
                con, d, matchedColumnsP, bulkReaderP
            ).Compile();

            ParameterExpression objCounter = Expression.Parameter(typeof(object));
            ParameterExpression columnCounter = Expression.Parameter(typeof(string));
            ParameterExpression valueCounter = Expression.Parameter(typeof(object));
            UnaryExpression setValueObjConvert = Expression.Convert(objCounter, SqlLoaderBulkCopyType);
            MethodInfo setValueInfo = SqlLoaderBulkCopyType.GetMethod("SetValue", new Type[] { typeof(string), typeof(object) });
            SetValue = Expression.Lambda<Action<object, string, object>>(
                Expression.Call(setValueObjConvert, setValueInfo, columnCounter, valueCounter),
                objCounter, columnCounter, valueCounter
                ).Compile();

            ParameterExpression objStatus = Expression.Parameter(typeof(object));
            UnaryExpression statusObjConvert = Expression.Convert(objStatus, SqlLoaderBulkCopyType);
            MethodInfo nextRowInfo = SqlLoaderBulkCopyType.GetMethod("NextRow", Type.EmptyTypes);
            NextRow = Expression.Lambda<Action<object>>(
                    Expression.Call(statusObjConvert, nextRowInfo),
                    objStatus
                ).Compile();
        }

        // The loader is used through IDisposable, so it is disposed when the loop ends or throws.
        // An empty reader still opens and disposes a loader without adding any rows.
        using (IDisposable bulkCopy = (IDisposable)SqlLoaderBulkCopy(connection, destinationTableName, matchedColumns, bulkReader))
        {
            while (bulkReader.Read())
            {
                for (int i = 0; i < matchedColumns.Length; i++)
                {
                    BulkColumnInfo columnMapping = matchedColumns[i];
                    object value = bulkReader.GetValue(i);
                    // A Guid value is passed on as its 16-byte ToByteArray form. Every other value
                    // passes through unchanged.
                    if (value is Guid)
                    {
                        Guid guidValue = (Guid)value;
                        value = guidValue.ToByteArray();
                    }
                    // Uses SchemaColumn.Name, which requires every matched column to have a
                    // SchemaColumn here.
                    SetValue(bulkCopy, columnMapping.SchemaColumn.Name, value);
                }
                // Advances once per reader row, after all columns of that row have been set.
                NextRow(bulkCopy);
            }
        }
    }

    /// <summary>
    /// Devart PgSqlLoader counterparts of the OracleLoader delegates, cached in their own fields.
    /// </summary>
    private static Func<DbConnection, string, BulkColumnInfo[], IDataReader, object> PostgreBulkCopy;
    private static Action<object, string, object> SetValue2;
    private static Action<object> NextRow2;

    /// <summary>
    /// Streams reader rows into a Devart PgSqlLoader. useEscapedName chooses between the schema
    /// column's escaped name and the source name as the loader column key.
    /// </summary>
    public static void WriteDevartPgSqlLoader(DbConnection connection, string destinationTableName, BulkColumnInfo[] matchedColumns, IDataReader bulkReader, bool useEscapedName)
    {
        if (PostgreBulkCopy == null)
        {
            // Built exactly like the OracleLoader path, with a string and connection constructor
            // followed by CreateColumns and Open, using the PostgreSql assembly.
            Assembly assembly = ProviderAssemblies.GetDevartPostgreSqlAssembly();

            Type PostgreConnectionType = assembly.GetType("Devart.Data.PostgreSql.PgSqlConnection");
            Type PostgreBulkCopyType = assembly.GetType("Devart.Data.PostgreSql.PgSqlLoader");

            ParameterExpression con = Expression.Parameter(typeof(DbConnection));
            UnaryExpression conConvert = Expression.Convert(con, PostgreConnectionType);
            ParameterExpression d = Expression.Parameter(typeof(string));
            ParameterExpression matchedColumnsP = Expression.Parameter(typeof(BulkColumnInfo[]));
            ParameterExpression bulkReaderP = Expression.Parameter(typeof(IDataReader));

            List<Expression> body = new List<Expression>();
            List<ParameterExpression> paramVariables = new List<ParameterExpression>();

            NewExpression newPostgreBulkCopyInitialize = Expression.New(PostgreBulkCopyType
                .GetConstructor(new Type[] { typeof(string), PostgreConnectionType }), d, conConvert);

            ParameterExpression bulkCopy = Expression.Parameter(PostgreBulkCopyType, "bulkCopy");
            BinaryExpression bulkCopyAssignBulkCopyExpression = Expression.Assign(bulkCopy, newPostgreBulkCopyInitialize);
            body.Add(bulkCopyAssignBulkCopyExpression);

            paramVariables.Add(bulkCopy);

            MethodInfo columnsMethod = PostgreBulkCopyType.GetMethod("CreateColumns");
            MethodCallExpression columns = Expression.Call(bulkCopy, columnsMethod);
            body.Add(columns);

            MethodInfo openMethod = PostgreBulkCopyType.GetMethod("Open");
            MethodCallExpression openMethodCall = Expression.Call(bulkCopy, openMethod);
            body.Add(openMethodCall);

            body.Add(bulkCopy);

            PostgreBulkCopy = Expression.Lambda<Func<DbConnection, string, BulkColumnInfo[], IDataReader, object>>(
                Expression.Block(paramVariables, body),
                con, d, matchedColumnsP, bulkReaderP
            ).Compile();

            ParameterExpression objCounter = Expression.Parameter(typeof(object));
            ParameterExpression columnCounter = Expression.Parameter(typeof(string));
            ParameterExpression valueCounter = Expression.Parameter(typeof(object));
            UnaryExpression setValueObjConvert = Expression.Convert(objCounter, PostgreBulkCopyType);
            MethodInfo setValueInfo = PostgreBulkCopyType.GetMethod("SetValue", new Type[] { typeof(string), typeof(object) });
            SetValue2 = Expression.Lambda<Action<object, string, object>>(
                Expression.Call(setValueObjConvert, setValueInfo, columnCounter, valueCounter),
                objCounter, columnCounter, valueCounter
                ).Compile();

            ParameterExpression objStatus = Expression.Parameter(typeof(object));
            UnaryExpression statusObjConvert = Expression.Convert(objStatus, PostgreBulkCopyType);
            MethodInfo nextRowInfo = PostgreBulkCopyType.GetMethod("NextRow", Type.EmptyTypes);
            NextRow2 = Expression.Lambda<Action<object>>(
                    Expression.Call(statusObjConvert, nextRowInfo),
                    objStatus
                ).Compile();
        }

        using (IDisposable bulkCopy = (IDisposable)PostgreBulkCopy(connection, destinationTableName, matchedColumns, bulkReader))
        {
            // These AsText lookups are local to one call. Each is resolved from the first matching
            // value's type and then reused for the rest of the rows.
            MethodInfo asText = null;
            MethodInfo asGeomText = null;
            while (bulkReader.Read())
            {
                for (int i = 0; i < matchedColumns.Length; i++)
                {
                    BulkColumnInfo columnMapping = matchedColumns[i];
                    object value = bulkReader.GetValue(i);
                    // The runtime type name is lowercased with the invariant culture, so a type
                    // named Geometry and one named GEOMETRY both match "geometry".
                    string type = value.GetType().Name;
                    type = type.ToLower(System.Globalization.CultureInfo.InvariantCulture);
                    if (type.Contains("geometry"))
                    {
                        if (asText == null)
                        {
                            asText = value.GetType().GetMethod("AsText", BindingFlags.Public | BindingFlags.Instance);
                        }
                        // If the type has no public AsText method, the value is passed on
                        // unchanged.
                        if (asText != null)
                        {
                            // Replaces the spatial value with whatever AsText returns, invoked
                            // with no arguments.
                            value = asText.Invoke(value, new object[0]);
                        }
                    }
                    else
                    {
                        // Checked only when the name lacks "geometry", so a name containing both
                        // words takes the geometry path.
                        if (type.Contains("geography"))
                        {
                            if (asGeomText == null)
                            {
                                asGeomText = value.GetType().GetMethod("AsText", BindingFlags.Public | BindingFlags.Instance);
                            }
                            if (asGeomText != null)
                            {
                                value = asGeomText.Invoke(value, new object[0]);
                            }
                        }
                    }
                    // With useEscapedName set, a column is keyed by SchemaColumn.EscapedName.
                    // Otherwise it is keyed by SourceName, which needs no schema column.
                    SetValue2(bulkCopy, useEscapedName ? columnMapping.SchemaColumn.EscapedName : columnMapping.SourceName, value);
                }
                // Ends the current row once all matched columns have been set.
                NextRow2(bulkCopy);
            }
        }
    }
}
