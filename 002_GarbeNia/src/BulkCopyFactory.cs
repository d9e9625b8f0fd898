/*
 * Builds and caches delegates that create and drive bulk-load objects from several ADO.NET
 * providers, whose types are looked up by name at run time instead of being referenced directly.
 * It covers SqlBulkCopy from either SQL Server client, MySqlConnector's MySqlBulkCopy and its
 * column mappings, Oracle.DataAccess's OracleBulkCopy, Devart's Oracle and PostgreSQL loaders, and
 * Npgsql's binary importer. Each member compiles an expression tree on its first call and keeps
 * the delegate in a static field, so later calls skip reflection. The Oracle writer and the two
 * Devart loaders pull rows from an IDataReader themselves. The Npgsql members each wrap one
 * importer call, so the caller orders them: begin the import, then start each row and write or
 * null each value.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using GarbeNia;
using GarbeNia.Internal;

/// <summary>
/// Has only static members. Each cache is a plain static field set without locking, so concurrent
/// first calls may each compile a delegate, and the assignment that runs last is the one kept.
/// </summary>
internal class BulkCopyFactory
{
    /// <summary>
    /// One constructor delegate per SQL Server client, kept apart because the two clients declare
    /// their types in different namespaces.
    /// </summary>
    private static Func<DbConnection, int, DbTransaction, object> microsoftSqlBulkCopyFactory;
    private static Func<DbConnection, int, DbTransaction, object> systemSqlBulkCopyFactory;
    /// <summary>
    /// Returns the client's SqlBulkCopy as object. options is the integer value of
    /// SqlBulkCopyOptions; the compiled delegate converts it to that enum, so callers pass flags
    /// without referencing the client assembly.
    /// </summary>
    public static object CreateSqlBulkCopy(BulkOperation bulkOperation, DbConnection connection, int options, DbTransaction transaction)
    {
        // The operation's context picks the client: true uses Microsoft.Data.SqlClient, false uses
        // System.Data.SqlClient.
        switch (bulkOperation.context.IsMicrosoftDataSqlClient(bulkOperation))
        {
            case true:
            {
                // Built only while the field is null; after that the delegate keeps the types
                // resolved on this first call, whatever operation a later call passes.
                if (microsoftSqlBulkCopyFactory == null)
                {
                    var assembly = AssemblyResolver.GetSqlClientAssembly(bulkOperation);
                    var bulkCopyType = assembly.GetType("Microsoft.Data.SqlClient.SqlBulkCopy");
                    var connectionType = assembly.GetType("Microsoft.Data.SqlClient.SqlConnection");
                    var optionsEnumType = assembly.GetType("Microsoft.Data.SqlClient.SqlBulkCopyOptions");
                    var transactionType = assembly.GetType("Microsoft.Data.SqlClient.SqlTransaction");

                    var connectionParam = Expression.Parameter(typeof(DbConnection));
                    var intParam = Expression.Parameter(typeof(int));
                    var transactionParam = Expression.Parameter(typeof(DbTransaction));

                    // These Convert nodes downcast the DbConnection and DbTransaction to the
                    // client's own types and turn the int into the options enum, so a connection
                    // from another provider throws InvalidCastException when the delegate runs.
                    var castedConnection = Expression.Convert(connectionParam, connectionType);
                    var castedOptions = Expression.Convert(intParam, optionsEnumType);
                    var castedTransaction = Expression.Convert(transactionParam, transactionType);

                    // Single needs exactly one three-parameter constructor and throws
                    // InvalidOperationException if there are none or several.
                    var ctor = bulkCopyType.GetConstructors()
                        .Single(c => c.GetParameters().Length == 3); // (SqlConnection, SqlBulkCopyOptions, SqlTransaction)

                    // Compiles to the equivalent of (c, o, t) => new SqlBulkCopy((SqlConnection)c,
                    // (SqlBulkCopyOptions)o, (SqlTransaction)t), returned as object.
                    microsoftSqlBulkCopyFactory = Expression.Lambda<Func<DbConnection, int, DbTransaction, object>>(
                        Expression.New(ctor, castedConnection, castedOptions, castedTransaction),
                        connectionParam, intParam, transactionParam).Compile();
                }

                return microsoftSqlBulkCopyFactory(connection, options, transaction);
            }
            default:
            {
                // Same construction as the branch above, using the System.Data.SqlClient type
                // names and a separate cache field.
                if (systemSqlBulkCopyFactory == null)
                {
                    var assembly = AssemblyResolver.GetSqlClientAssembly(bulkOperation);
                    var bulkCopyType = assembly.GetType("System.Data.SqlClient.SqlBulkCopy");
                    var connectionType = assembly.GetType("System.Data.SqlClient.SqlConnection");
                    var optionsEnumType = assembly.GetType("System.Data.SqlClient.SqlBulkCopyOptions");
                    var transactionType = assembly.GetType("System.Data.SqlClient.SqlTransaction");

                    var connectionParam = Expression.Parameter(typeof(DbConnection));
                    var intParam = Expression.Parameter(typeof(int));
                    var transactionParam = Expression.Parameter(typeof(DbTransaction));

                    var castedConnection = Expression.Convert(connectionParam, connectionType);
                    var castedOptions = Expression.Convert(intParam, optionsEnumType);
                    var castedTransaction = Expression.Convert(transactionParam, transactionType);

                    var ctor = bulkCopyType.GetConstructors()
                        .Single(c => c.GetParameters().Length == 3); // (SqlConnection, SqlBulkCopyOptions, SqlTransaction)

                    systemSqlBulkCopyFactory = Expression.Lambda<Func<DbConnection, int, DbTransaction, object>>(
                        Expression.New(ctor, castedConnection, castedOptions, castedTransaction),
                        connectionParam, intParam, transactionParam).Compile();
                }

                return systemSqlBulkCopyFactory(connection, options, transaction);
            }
        }
    }

    private static Func<DbConnection, DbTransaction, object> mySqlBulkCopyFactory;
    /// <summary>
    /// Creates a MySqlBulkCopy bound to the connection and transaction. The types come from the
    /// connection's own assembly, so the first connection passed decides which types are cached.
    /// </summary>
    public static object CreateMySqlBulkCopy(BulkOperation bulkOperation, DbConnection connection, DbTransaction transaction)
    {
        
        if (mySqlBulkCopyFactory == null)
        {
            var assembly = connection.GetType().Assembly;
            var bulkCopyType = assembly.GetType("MySqlConnector.MySqlBulkCopy");
            var connectionType = assembly.GetType("MySqlConnector.MySqlConnection");
            var transactionType = assembly.GetType("MySqlConnector.MySqlTransaction");
            
            var connectionParam = Expression.Parameter(typeof(DbConnection));
            var transactionParam = Expression.Parameter(typeof(DbTransaction));
            
            var castedConnection = Expression.Convert(connectionParam, connectionType);
            var castedTransaction = Expression.Convert(transactionParam, transactionType);
            
            // Selects the only two-parameter constructor; Single throws unless there is exactly
            // one.
            var ctor = bulkCopyType.GetConstructors()
                .Single(c => c.GetParameters().Length == 2); // (MySqlConnection, MySqlTransaction)
            
            mySqlBulkCopyFactory = Expression.Lambda<Func<DbConnection, DbTransaction, object>>(
                Expression.New(ctor, castedConnection, castedTransaction),
                connectionParam, transactionParam).Compile();
        }
        
        return mySqlBulkCopyFactory(connection, transaction);
    }

    private static Action<object, int, string, string> mySqlAddColumnMapping;
    /// <summary>
    /// Adds one MySqlBulkCopyColumnMapping(ordinal, columnName, expressionColumnMappings) to the
    /// bulk copy's ColumnMappings, so it is called once per mapped column before any write.
    /// bulkCopy must be an object from CreateMySqlBulkCopy, because the delegate casts it to
    /// MySqlBulkCopy.
    /// </summary>
    public static void NewMySqlConnectionAddColumnMapping(BulkOperation bulkOperation,
        DbConnection connection, object bulkCopy, int ordinal, string columnName, string expressionColumnMappings)
    {
        if (mySqlAddColumnMapping == null)
        {
            var assembly = connection.GetType().Assembly;
            var bulkCopyType = assembly.GetType("MySqlConnector.MySqlBulkCopy");
            var columnMappingType = assembly.GetType("MySqlConnector.MySqlBulkCopyColumnMapping");

            var bulkParam = Expression.Parameter(typeof(object));
            var indexParam = Expression.Parameter(typeof(int));
            var nameParam = Expression.Parameter(typeof(string));
            var exprParam = Expression.Parameter(typeof(string));

            var castedBulkCopy = Expression.Convert(bulkParam, bulkCopyType);

            // new MySqlBulkCopyColumnMapping(index, nombre, expr)
            var ctor = columnMappingType.GetConstructors()
                .Single(c => c.GetParameters().Length == 3);

            var newMapping = Expression.New(ctor, indexParam, nameParam, exprParam);

            // bulkCopy.ColumnMappings
            var propColumnMappings = bulkCopyType.GetProperty("ColumnMappings", BindingFlags.Public | BindingFlags.Instance);
            var mappingsExpr = Expression.Property(castedBulkCopy, propColumnMappings);

            // mappings.Add(expr)
            var addMethod = propColumnMappings.PropertyType.GetMethod("Add", new[] { columnMappingType });
            var addCall = Expression.Call(mappingsExpr, addMethod, newMapping);

            // The compiled delegate does ((MySqlBulkCopy)b).ColumnMappings.Add(new
            // MySqlBulkCopyColumnMapping(i, n, e)).
            mySqlAddColumnMapping = Expression.Lambda<Action<object, int, string, string>>(addCall,
                bulkParam, indexParam, nameParam, exprParam).Compile();
        }

        mySqlAddColumnMapping(bulkCopy, ordinal, columnName, expressionColumnMappings);
    }

    /// <summary>
    /// Compiled once. In one call it creates the Oracle bulk copy, sets the table, maps every
    /// ordinal to a name and writes the whole reader.
    /// </summary>
    private static Action<DbConnection, string, ColumnMapping2[], IDataReader> oracleBulkCopyWriter;
    /// <summary>
    /// Loads every row from attributesDb into tableName through OracleBulkCopy. Source column i of
    /// the generated reader is mapped to the name derived from attributes[i], so the array order
    /// defines both sides of each mapping.
    /// </summary>
    public static void CreateOracleBulkCopy(DbConnection connection, string tableName, ColumnMapping2[] attributes, AccessorIteratorBase attributesDb, OperationContext configurationPropertyInternal)
    {
        if (oracleBulkCopyWriter == null)
        {
            var assembly = AssemblyResolver.GetOracleDataAccessAssembly();
            var connectionType = assembly.GetType("Oracle.DataAccess.Client.OracleConnection");
            var bulkType = assembly.GetType("Oracle.DataAccess.Client.OracleBulkCopy");

            var conn = Expression.Parameter(typeof(DbConnection));
            var castedConn = Expression.Convert(conn, connectionType);
            var tName = Expression.Parameter(typeof(string));
            var attrs = Expression.Parameter(typeof(ColumnMapping2[]));
            var reader = Expression.Parameter(typeof(IDataReader));

            var blockExpressions = new List<Expression>();
            var blockVars = new List<ParameterExpression>();

            // The constructor takes only the connection; no transaction is passed to the bulk
            // copy.
            var ctor = bulkType.GetConstructor([connectionType]);
            var bulk = Expression.Parameter(bulkType, "bulkCopy");
            blockExpressions.Add(Expression.Assign(bulk, Expression.New(ctor, castedConn)));
            blockVars.Add(bulk);

            var destinationTableNameProp = bulkType.GetProperty("DestinationTableName");
            blockExpressions.Add(Expression.Assign(Expression.Property(bulk, destinationTableNameProp), tName));

            var mappingsProp = bulkType.GetProperty("ColumnMappings");
            var mappings = Expression.Property(bulk, mappingsProp);
            var addMethod = mappingsProp.PropertyType.GetMethod("Add", [typeof(int), typeof(string)]);

            // The loop counter also serves as the source ordinal passed to ColumnMappings.Add(int,
            // string).
            var loopVar = Expression.Parameter(typeof(int));
            blockVars.Add(loopVar);
            blockExpressions.Add(Expression.Assign(loopVar, Expression.Constant(0)));

            var lengthProp = typeof(ColumnMapping2[]).GetProperty(nameof(Array.Length));
            var condition = Expression.LessThan(loopVar, Expression.Property(attrs, lengthProp));
            var increment = Expression.PostIncrementAssign(loopVar);

            var loopBody = new List<Expression>();
            var current = Expression.Parameter(typeof(ColumnMapping2));
            blockVars.Add(current);
            // Stores attrs[i] in the block variable. The same assignment node is reused below as
            // an argument, where it evaluates to the element just assigned.
            var assignCurrent = Expression.Assign(current, Expression.ArrayIndex(attrs, loopVar));
            loopBody.Add(assignCurrent);

            // Each mapping's destination name is what this static helper returns for the current
            // ColumnMapping2.
            var bindBy = typeof(BulkOperationReflection).GetMethod(nameof(BulkOperationReflection.Get_InternalColumnMapping_DestinationColumn_TemporaryName));
            loopBody.Add(Expression.Call(mappings, addMethod, loopVar, Expression.Call(null, bindBy, assignCurrent)));
            loopBody.Add(increment);

            var breakLabel = Expression.Label();
            // Expression trees have no for statement, so this Loop node tests i < attrs.Length and
            // breaks to breakLabel once it is false. With an empty array it breaks at once, and
            // WriteToServer runs with no mappings added.
            var loop = Expression.Loop(
                Expression.IfThenElse(
                    condition,
                    Expression.Block(loopBody),
                    Expression.Break(breakLabel)
                ),
                breakLabel
            );
            blockExpressions.Add(loop);

            // The IDataReader overload of WriteToServer runs after all mappings have been added.
            var writeMethodDataReader = bulkType.GetMethod("WriteToServer", [typeof(IDataReader)]);
            blockExpressions.Add(Expression.Call(bulk, writeMethodDataReader, reader));

            oracleBulkCopyWriter = Expression.Lambda<Action<DbConnection, string, ColumnMapping2[], IDataReader>>(
                Expression.Block(blockVars, blockExpressions),
                conn, tName, attrs, reader
            ).Compile();
        }

        // Finds the column whose destination type is LONG. If several columns have that type, the
        // scan keeps only the last index.
        var idxLongRaw = -1;
        for (int i = 0; i < attributes.Length; i++)
        {
            if (attributes[i].DestinationColumn != null && attributes[i].DestinationColumn.DataTypeName == "LONG")
            {
                idxLongRaw = i;
            }
        }

        // Moves that column to the end of the array: [A, B(LONG), C] becomes [A, C, B]. The reader
        // below is built from the reordered array, so reader ordinals and mapping ordinals still
        // agree as 0→A, 1→C, 2→B.
        if (idxLongRaw != -1)
        {
            ColumnMapping2 longRawAttribute = attributes[idxLongRaw];
            // Works on a new list, so the caller's array keeps its order and only the local
            // reference changes.
            List<ColumnMapping2> lista = [.. attributes];
            lista.RemoveAt(idxLongRaw);
            lista.Add(longRawAttribute);
            attributes = lista.ToArray();
        }
        
        // The reader's columns follow the order of attributes, and it observes the operation's
        // cancellation token.
        var dataReader = attributesDb.ToDataReader(attributes.Select(x => x.Accessor), configurationPropertyInternal.BulkOperation.CancellationToken);

        oracleBulkCopyWriter(connection, tableName, attributes, dataReader);
    }

    /// <summary>
    /// Three delegates for Devart's OracleLoader: one creates and opens a loader, one sets a named
    /// value on the current row, and one moves to the next row. All three are built together, so
    /// the null check on the factory alone guards them.
    /// </summary>
    private static Func<DbConnection, string, ColumnMapping2[], IDataReader, object> devartOracleLoaderFactory;
    private static Action<object, string, object> devartOracleSetValue;
    private static Action<object> devartOracleNextRow;
    /// <summary>
    /// Feeds every row of dataReader into tableName through OracleLoader. For each row it sets each
    /// column by name, then calls NextRow. Reader column i must correspond to attributes[i].
    /// </summary>
    public static void LoadDevartOracle(DbConnection connection, string tableName, ColumnMapping2[] attributes, IDataReader dataReader)
    {
        if (devartOracleLoaderFactory == null)
        {
            var assembly = AssemblyResolver.GetDevartOracleAssembly();
            var connectionType = assembly.GetType("Devart.Data.Oracle.OracleConnection");
            var bulkType = assembly.GetType("Devart.Data.Oracle.OracleLoader");

            var conn = Expression.Parameter(typeof(DbConnection));
            var tName = Expression.Parameter(typeof(string));
            var attrs = Expression.Parameter(typeof(ColumnMapping2[]));
            var reader = Expression.Parameter(typeof(IDataReader));

            var castedConn = Expression.Convert(conn, connectionType);

            // Looks up the OracleLoader constructor that takes the table name and an
            // OracleConnection.
            var ctor = bulkType.GetConstructor([typeof(string), connectionType]); 
            var openMethod = bulkType.GetMethod("Open");
            var createColumnsMethod = bulkType.GetMethod("CreateColumns");

            var bulk = Expression.Parameter(bulkType, "bulkCopy");

            var blockVars = new List<ParameterExpression>();
            var methodCallExpressions = new List<Expression>();

            // The block runs in this order: construct the loader, call CreateColumns, then call
            // Open. Its last expression, the loader itself, is the block's value and so the
            // delegate's return value.
            methodCallExpressions.Add(Expression.Assign(bulk, Expression.New(ctor, tName, castedConn)));
            blockVars.Add(bulk);
            methodCallExpressions.Add(Expression.Call(bulk, createColumnsMethod));
            methodCallExpressions.Add(Expression.Call(bulk, openMethod));
            methodCallExpressions.Add(bulk);

            devartOracleLoaderFactory = Expression.Lambda<Func<DbConnection, string, ColumnMapping2[], IDataReader, object>>(
                Expression.Block(blockVars, methodCallExpressions),
                conn, tName, attrs, reader
            ).Compile();

            var loaderParam = Expression.Parameter(typeof(object));
            var columnNameParam = Expression.Parameter(typeof(string));
            var valueParam = Expression.Parameter(typeof(object));
            var castedLoader = Expression.Convert(loaderParam, bulkType);
            var setValueMethod = bulkType.GetMethod("SetValue", [typeof(string), typeof(object)]);

            devartOracleSetValue = Expression.Lambda<Action<object, string, object>>(
                Expression.Call(castedLoader, setValueMethod, columnNameParam, valueParam),
                loaderParam, columnNameParam, valueParam
            ).Compile();

            var nextRowLoaderParam = Expression.Parameter(typeof(object));
            var castedNextRowLoader = Expression.Convert(nextRowLoaderParam, bulkType);
            // Type.EmptyTypes selects the NextRow overload that takes no parameters.
            var nextRowMethod = bulkType.GetMethod("NextRow", Type.EmptyTypes);

            devartOracleNextRow = Expression.Lambda<Action<object>>(
                Expression.Call(castedNextRowLoader, nextRowMethod),
                nextRowLoaderParam
            ).Compile();
        }

        
        // The cast requires the loader to implement IDisposable. The using declaration disposes it
        // when the method exits, after the last NextRow, and also when a row throws.
        using var devartLoader = (IDisposable)devartOracleLoaderFactory(connection, tableName, attributes, dataReader);
        {
            while (dataReader.Read())
            {
                // The if and do-while together visit indices 0 to attributes.Length - 1, like a
                // for loop, and set nothing when the array is empty. NextRow is still called once
                // per row.
                var i = 0;

                if (i < attributes.Length)
                {
                    do
                    {
                        var propertyKeyValue = attributes[i];
                        var value = dataReader.GetValue(i);

                        // Guid values are sent as the 16-byte array from Guid.ToByteArray, which
                        // uses .NET's mixed byte order.
                        if (value is Guid theGuid)
                        {
                            value = theGuid.ToByteArray();
                        }

                        // Values are set by column name, so the names in DestinationColumn.hnx must match the
                        // loader's columns.
                        devartOracleSetValue(devartLoader, propertyKeyValue.DestinationColumn.hnx, value);
                        i++;
                    } while (i < attributes.Length);
                }

                devartOracleNextRow(devartLoader);
            }
        }
    }

    /// <summary>
    /// The same trio of create, set-value and next-row delegates, built for Devart's PgSqlLoader.
    /// </summary>
    private static Func<DbConnection, string, ColumnMapping2[], IDataReader, object> pgSqlLoaderFactory;
    private static Action<object, string, object> pgSqlSetValue;
    private static Action<object> pgSqlNextRow;
    /// <summary>
    /// PostgreSQL counterpart of LoadDevartOracle: it runs the same create, set and next-row cycle,
    /// turns spatial values into text, and picks each column name according to hasSchemaPrefix.
    /// </summary>
    public static void LoadPostgreSql(DbConnection connection, string tableName, ColumnMapping2[] attributes, IDataReader dataReader, bool hasSchemaPrefix)
    {
        if (pgSqlLoaderFactory == null)
        {
            var assembly = AssemblyResolver.GetDevartPgSqlAssembly();
            var connectionType = assembly.GetType("Devart.Data.PostgreSql.PgSqlConnection");
            var bulkType = assembly.GetType("Devart.Data.PostgreSql.PgSqlLoader");

            var conn = Expression.Parameter(typeof(DbConnection));
            var tName = Expression.Parameter(typeof(string));
            var attrs = Expression.Parameter(typeof(ColumnMapping2[]));
            var reader = Expression.Parameter(typeof(IDataReader));

            var castedConn = Expression.Convert(conn, connectionType);

            var ctor = bulkType.GetConstructor([typeof(string), connectionType]);

            var createColumnsMethod = bulkType.GetMethod("CreateColumns");
            var openMethod = bulkType.GetMethod("Open");

            var bulk = Expression.Parameter(bulkType, "bulkCopy");

            var blockVars = new List<ParameterExpression>();
            var methodCallExpressions = new List<Expression>();

            methodCallExpressions.Add(Expression.Assign(bulk, Expression.New(ctor, tName, castedConn)));
            blockVars.Add(bulk);
            methodCallExpressions.Add(Expression.Call(bulk, createColumnsMethod));
            methodCallExpressions.Add(Expression.Call(bulk, openMethod));
            methodCallExpressions.Add(bulk);

            pgSqlLoaderFactory = Expression.Lambda<Func<DbConnection, string, ColumnMapping2[], IDataReader, object>>(
                Expression.Block(blockVars, methodCallExpressions),
                conn, tName, attrs, reader
            ).Compile();

            var loaderParam = Expression.Parameter(typeof(object));
            var columnNameParam = Expression.Parameter(typeof(string));
            var valueParam = Expression.Parameter(typeof(object));
            var castedLoader = Expression.Convert(loaderParam, bulkType);
            var setValueMethod = bulkType.GetMethod("SetValue", [typeof(string), typeof(object)]);

            pgSqlSetValue = Expression.Lambda<Action<object, string, object>>(
                Expression.Call(castedLoader, setValueMethod, columnNameParam, valueParam),
                loaderParam, columnNameParam, valueParam
            ).Compile();

            var nextRowLoaderParam = Expression.Parameter(typeof(object));
            var castedNextRowLoader = Expression.Convert(nextRowLoaderParam, bulkType);
            var nextRowMethod = bulkType.GetMethod("NextRow", Type.EmptyTypes);

            pgSqlNextRow = Expression.Lambda<Action<object>>(
                Expression.Call(castedNextRowLoader, nextRowMethod),
                nextRowLoaderParam
            ).Compile();
        }


        using var devartLoader = (IDisposable)pgSqlLoaderFactory(connection, tableName, attributes, dataReader);
        {
            // These MethodInfo caches last only for this call. Each is resolved from the first
            // geometry or geography value met and then reused for later values.
            MethodInfo gettextMethodInfo = null;
            MethodInfo astextMethodInfo = null;

            while (dataReader.Read())
            {
                var i = 0;
                if (i < attributes.Length)
                {
                    do
                    {
                        var propertyKeyValue = attributes[i];
                        var value = dataReader.GetValue(i);

                        // The branch is chosen by the lower-cased type name. A type named
                        // SqlGeography becomes "sqlgeography" and takes the second branch,
                        // "geometry" is tested first, and DBNull becomes "dbnull", which matches
                        // neither and passes through unchanged.
                        var typeName = value.GetType().Name;
                        typeName = typeName.ToLower(CultureInfo.InvariantCulture);

                        if (typeName.Contains("geometry"))
                        {
                            if (gettextMethodInfo == null)
                            {
                                gettextMethodInfo = value.GetType().GetMethod("AsText", BindingFlags.Instance | BindingFlags.Public);
                            }
                            // If the type has no public instance AsText method, the value is
                            // passed on unchanged.
                            if (gettextMethodInfo != null)
                            {
                                value = gettextMethodInfo.Invoke(value, []);
                            }
                        }
                        else if (typeName.Contains("geography"))
                        {
                            if (astextMethodInfo == null)
                            {
                                astextMethodInfo = value.GetType().GetMethod("AsText", BindingFlags.Instance | BindingFlags.Public);
                            }
                            if (astextMethodInfo != null)
                            {
                                value = astextMethodInfo.Invoke(value, []);
                            }
                        }

                        // When the table name has a schema prefix, the escaped column name is
                        // used. Otherwise the plain name from StagingName is used.
                        pgSqlSetValue(devartLoader,
                            hasSchemaPrefix ? propertyKeyValue.DestinationColumn.EscapedName : propertyKeyValue.StagingName,
                            value);

                        i++;
                    } while (i < attributes.Length);
                }

                pgSqlNextRow(devartLoader);
            }
        }
    }

    /// <summary>
    /// Caches the NpgsqlDbType enum type.
    /// </summary>
    private static Type npgsqlDbTypeEnum;
    public static Type GetNpgsqlDbType(DbConnection connection)
    {
        // Looked up in the connection's assembly. A null result is never kept, because ?? assigns
        // it and the next call tests null again, so a missing type is looked up again on every
        // call.
        return npgsqlDbTypeEnum ?? (npgsqlDbTypeEnum = connection.GetType().Assembly.GetType("NpgsqlTypes" + "." + "NpgsqlDbType"));
    }
    /// <summary>
    /// Cached delegate that calls the connection's BeginBinaryImport(copyFromCommand). The importer
    /// it returns is passed as object to the Invoke members below.
    /// </summary>
    private static Func<DbConnection, string, IDisposable> beginBinaryImport;
    public static IDisposable GetBeginBinaryImport(DbConnection connection, string copyFromCommand)
    {
        if (beginBinaryImport == null)
        {
            // The method is found on the concrete type of the first connection passed, and the
            // compiled cast binds the delegate to that type.
            var beginBinaryImportMethodInfo = connection.GetType().GetMethodCore("BeginBinaryImport");
            var connectionType = connection.GetType();
            var parameterConnection = Expression.Parameter(typeof(DbConnection));
            var parameterCopyFromCommand = Expression.Parameter(typeof(string));
            var callMethodCall = Expression.Call(Expression.Convert(parameterConnection, connectionType), beginBinaryImportMethodInfo, parameterCopyFromCommand);
            
            beginBinaryImport = Expression.Lambda<Func<DbConnection, string, IDisposable>>(callMethodCall, parameterConnection, parameterCopyFromCommand).Compile();
        }

        return beginBinaryImport(connection, copyFromCommand);
    }

    /// <summary>
    /// Each Invoke member below takes the importer as object and caches a delegate bound to the
    /// importer type seen on its first call. StartRow begins a row before that row's values are
    /// written.
    /// </summary>
    private static Action<object> startRow;
    public static void InvokeStartRow(object npgsqlBinaryImporter)
    {
        if (startRow == null)
        {
            var methodInfo = npgsqlBinaryImporter.GetType().GetMethodCore("StartRow");
            var objectType = npgsqlBinaryImporter.GetType();
            var parameterObject = Expression.Parameter(typeof(object));
            var methodCall = Expression.Call(Expression.Convert(parameterObject, objectType), methodInfo);
            
            startRow = Expression.Lambda<Action<object>>(methodCall, parameterObject).Compile();
        }

        startRow(npgsqlBinaryImporter);
    }
    
    /// <summary>
    /// Write delegate for values whose type is given as an int, converted to the Write overload's
    /// second parameter type.
    /// </summary>
    private static Action<object, object, int> writeWithIntType;
    public static void InvokeWriteInt(object npgsqlBinaryImporter, object value, int npgsqlDbType)
    {
        if (writeWithIntType == null)
        {
            var methods = npgsqlBinaryImporter.GetType().GetMethodsCore();
            // Takes the first two-parameter Write in the order GetMethodsCore returns and closes
            // its generic parameter with object, so every value goes through Write<object>.
            var method = methods.First(x => x.Name == "Write" && x.GetParameters().Length == 2);
            method = method.MakeGenericMethod(typeof(object));

            var npgsqlBinaryImporterType = npgsqlBinaryImporter.GetType();
            
            var parameterNpgsqlBinaryImporter = Expression.Parameter(typeof(object));
            var parameterObject = Expression.Parameter(typeof(object));
            var parameterInteger = Expression.Parameter(typeof(int));
            
            var typeCasted = Expression.Convert(parameterNpgsqlBinaryImporter, npgsqlBinaryImporterType);
            var typeParameter = method.GetParameters()[1].ParameterType;
            // The int is converted to whatever the second parameter's type is. For an enum such as
            // NpgsqlDbType, this picks the member with the same numeric value.
            var castedParameter = Expression.Convert(parameterInteger, typeParameter);

            var methodCall = Expression.Call(typeCasted, method, parameterObject, castedParameter);
            
            writeWithIntType = Expression.Lambda<Action<object, object, int>>(methodCall, parameterNpgsqlBinaryImporter, parameterObject, parameterInteger).Compile();
        }

        writeWithIntType(npgsqlBinaryImporter, value, npgsqlDbType);
    }
    
    private static Action<object, object, string> writeWithStringType;
    /// <summary>
    /// Write delegate for values whose type is given by name as a string.
    /// </summary>
    public static void InvokeWriteString(object npgsqlBinaryImporter, object value, string npgsqlDbType)
    {
        if (writeWithStringType == null)
        {
            var methods = npgsqlBinaryImporter.GetType().GetMethodsCore();
            // Takes the second two-parameter Write in the order GetMethodsCore returns. The
            // compiled call passes a string as its second argument, so that overload's second
            // parameter must accept string or Expression.Call throws.
            var method = methods.Where(x => x.Name == "Write" && x.GetParameters().Length == 2).Skip(1).FirstOrDefault();


            method = method.MakeGenericMethod(typeof(object));

            var npgsqlBinaryImporterType = npgsqlBinaryImporter.GetType();
            
            var parameterNpgsqlBinaryImporter = Expression.Parameter(typeof(object));
            var parameterObject = Expression.Parameter(typeof(object));
            var parameterInteger = Expression.Parameter(typeof(string));
            
            var typeCasted = Expression.Convert(parameterNpgsqlBinaryImporter, npgsqlBinaryImporterType);

            var methodCall = Expression.Call(typeCasted, method, parameterObject, parameterInteger);
            
            writeWithStringType = Expression.Lambda<Action<object, object, string>>(methodCall, parameterNpgsqlBinaryImporter, parameterObject, parameterInteger).Compile();
        }

        writeWithStringType(npgsqlBinaryImporter, value, npgsqlDbType);
    }
    
    /// <summary>
    /// Calls the importer's WriteNull for the current column of the row being written.
    /// </summary>
    private static Action<object> writeNull;
    public static void InvokeWriteNull(object npgsqlBinaryImporter)
    {
        if (writeNull == null)
        {
            var methodInfo = npgsqlBinaryImporter.GetType().GetMethodCore("WriteNull");
            var npgsqlBinaryImporterType = npgsqlBinaryImporter.GetType();
            var parameterObject = Expression.Parameter(typeof(object));
            var methodCall = Expression.Call(Expression.Convert(parameterObject, npgsqlBinaryImporterType), methodInfo);
            
            writeNull = Expression.Lambda<Action<object>>(methodCall, parameterObject).Compile();
        }

        writeNull(npgsqlBinaryImporter);
    }
}
