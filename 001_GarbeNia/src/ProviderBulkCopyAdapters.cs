/*
 * Builds, caches and runs compiled expression-tree delegates that create and drive bulk-load
 * objects from database provider assemblies reached only by reflection: SqlClient, MySqlConnector,
 * Oracle Data Access, Devart Oracle and PostgreSQL loaders, and a binary importer. Each public
 * method checks its static delegate field, builds the delegate from reflected types on the first
 * call and reuses it afterwards, so the types seen on that first call fix the delegate for the
 * process. The SQL Server and MySQL methods only return bulk-copy objects. The Oracle and Devart
 * methods run a whole load from an IDataReader whose ordinals follow the ColumnMapping2 array.
 */
#pragma warning disable MSG0030 // Usage of obsolete methods and/or classes is discouraged.

#region using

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

#endregion

/// <summary>
/// All state is static: each field below starts null and is assigned when its method first builds
/// the delegate, after which every call, from any BulkOperation, shares it.
/// </summary>
internal class ProviderBulkCopyAdapters
{
    /// <summary>
    /// Factory for Microsoft.Data.SqlClient bulk copies, kept apart from the System.Data.SqlClient
    /// factory below because the two assemblies define different SqlBulkCopy types behind the same
    /// delegate signature.
    /// </summary>
    private static Func<DbConnection, int, DbTransaction, object>? funcCreateNewSqlBulkCopy;

    private static Func<DbConnection, int, DbTransaction, object>? funcCreateLegacySqlBulkCopy;

    private static Func<DbConnection, DbTransaction, object>? funcCreateNewMySqlConnectorBulkCopy;

    /// <summary>
    /// Runs an entire Oracle Data Access load: creates the bulk copy, sets the table, adds one
    /// mapping per array element and writes the reader.
    /// </summary>
    private static Action<DbConnection, string, ColumnMapping2[], IDataReader>?
        funcBulkInsertNewOracleConnection;

    private static Func<DbConnection, string, ColumnMapping2[], IDataReader, object>? funcBulkCopyNewDevartOracleConnection;

    /// <summary>
    /// SetValue(name, value) and NextRow() on the Devart Oracle loader; they are compiled in the
    /// same block as the loader factory, so they are set whenever that factory is.
    /// </summary>
    private static Action<object, string, object>? funcAddValueToListRow;

    private static Action<object>? funcAddNextRowToListDevartOracleConnection;

    private static Func<DbConnection, string, ColumnMapping2[], IDataReader, object>?
        funcBulkCopyNewDevartNpgsqlConnection;

    private static Action<object, string, object>? funcSetValueToListDevartRow;

    private static Action<object>? funcNextRowDevartNpgsqlConnection;

    /// <summary>
    /// Adds a MySqlConnector column mapping built from an ordinal, a destination column name and an
    /// optional expression.
    /// </summary>
    private static Action<object, int, string, string>? funcNewMySqlConnectionAddColumnMapping;

    /// <summary>
    /// The binary-import delegates from here on bind to the concrete type of the first connection
    /// or importer object they are built from.
    /// </summary>
    private static Func<DbConnection, string, IDisposable>? funcBeginBinaryImport;

    private static Action<object>? funcStartRow;

    private static Action<object, object, int>? funcWriteObject;

    private static Action<object, object, string>? funcWriteString;

    private static Action<object>? funcWriteNull;

    /// <summary>
    /// Caches the NpgsqlDbType enum type itself, not a delegate, looked up in the connection's own
    /// assembly.
    /// </summary>
    private static Type? funcGetRuntimeType;

    /// <summary>
    /// Returns a SqlBulkCopy as object, using Microsoft.Data.SqlClient or System.Data.SqlClient
    /// type names according to the context flag. Both branches load the assembly through
    /// AssemblyLoader and compile a call to the three-parameter constructor (connection, options,
    /// transaction).
    /// </summary>
    public static object? CreateSqlClientBulkCopy(BulkOperation bulkOperation, DbConnection connection, int options,
        DbTransaction? transaction)
    {
        // The flag is read on every call. Each branch has its own cache, so a change of the flag
        // between calls selects the other delegate instead of rebuilding either one.
        if (bulkOperation.Context.UseMicrosoftDataSqlClient)
        {
            if (funcCreateNewSqlBulkCopy is null)
            {
                var assembly = AssemblyLoader.GetSqlClientAssembly(bulkOperation);
                var bulkCopyType = assembly.GetType("Microsoft.Data.SqlClient.SqlBulkCopy")!;
                var connectionType = assembly.GetType("Microsoft.Data.SqlClient.SqlConnection")!;
                var optionsType = assembly.GetType("Microsoft.Data.SqlClient.SqlBulkCopyOptions")!;
                var transactionType = assembly.GetType("Microsoft.Data.SqlClient.SqlTransaction")!;

                // The parameters are typed DbConnection, int and DbTransaction, so callers need no
                // provider types at compile time. The Convert nodes cast to the provider types
                // when the delegate runs, and the int becomes the SqlBulkCopyOptions enum value
                // with the same number.
                var connectionParameter = Expression.Parameter(typeof(DbConnection));
                var connectionExpression = Expression.Convert(connectionParameter, connectionType);

                var optionsParameter = Expression.Parameter(typeof(int));
                var optionsExpression = Expression.Convert(optionsParameter, optionsType);

                var transactionParameter = Expression.Parameter(typeof(DbTransaction));
                var transactionExpression = Expression.Convert(transactionParameter, transactionType);

                // Single throws if the type has zero or several public three-parameter
                // constructors, so the mismatch surfaces on first use.
                var constructorInfo = bulkCopyType.GetConstructors().Single(i => i.GetParameters().Length == 3);

                funcCreateNewSqlBulkCopy = Expression.Lambda<Func<DbConnection, int, DbTransaction, object>>(
                    Expression.New(constructorInfo,
                        [connectionExpression, optionsExpression, transactionExpression]), connectionParameter,
                    optionsParameter, transactionParameter).Compile();
            }

            // A null transaction is passed through; the null-forgiving operator only silences the
            // warning, and a cast of null to SqlTransaction stays null inside the expression.
            return funcCreateNewSqlBulkCopy(connection, options, transaction!);
        }

        // Legacy path, reached when UseMicrosoftDataSqlClient is false; it mirrors the block above
        // with System.Data.SqlClient type names.
        if (funcCreateLegacySqlBulkCopy is null)
        {
            var legacyAssembly = AssemblyLoader.GetSqlClientAssembly(bulkOperation);
            var legacyBulkCopyType = legacyAssembly.GetType("System.Data.SqlClient.SqlBulkCopy")!;
            var legacyConnectionType = legacyAssembly.GetType("System.Data.SqlClient.SqlConnection")!;
            var legacyOptionsType = legacyAssembly.GetType("System.Data.SqlClient.SqlBulkCopyOptions")!;
            var legacyTransactionType = legacyAssembly.GetType("System.Data.SqlClient.SqlTransaction")!;

            var connectionParameter = Expression.Parameter(typeof(DbConnection));
            var connectionExpression = Expression.Convert(connectionParameter, legacyConnectionType);

            var optionsParameter = Expression.Parameter(typeof(int));
            var optionsExpression = Expression.Convert(optionsParameter, legacyOptionsType);

            var transactionParameter = Expression.Parameter(typeof(DbTransaction));
            var transactionExpression = Expression.Convert(transactionParameter, legacyTransactionType);

            var constructorInfo = legacyBulkCopyType.GetConstructors().Single(i => i.GetParameters().Length == 3);

            funcCreateLegacySqlBulkCopy = Expression.Lambda<Func<DbConnection, int, DbTransaction, object>>(
                Expression.New(constructorInfo,
                    [connectionExpression, optionsExpression, transactionExpression]), connectionParameter,
                optionsParameter, transactionParameter).Compile();
        }

        return funcCreateLegacySqlBulkCopy(connection, options, transaction!);
    }

    /// <summary>
    /// Creates a MySqlConnector MySqlBulkCopy through its two-parameter (connection, transaction)
    /// constructor. It resolves the types from the assembly of the connection object itself rather
    /// than through AssemblyLoader, so the first connection passed must come from that assembly.
    /// </summary>
    public static object? CreateMySqlBulkCopy(BulkOperation bulkOperation, DbConnection connection,
        DbTransaction transaction)
    {
        if (funcCreateNewMySqlConnectorBulkCopy is null)
        {
            var assembly = connection.GetType().Assembly;
            var bulkCopyType = assembly.GetType("MySqlConnector.MySqlBulkCopy")!;
            var connectionType = assembly.GetType("MySqlConnector.MySqlConnection")!;
            var transactionType = assembly.GetType("MySqlConnector.MySqlTransaction")!;

            var connectionParameter = Expression.Parameter(typeof(DbConnection));
            var connectionExpression = Expression.Convert(connectionParameter, connectionType);

            var transactionParameter = Expression.Parameter(typeof(DbTransaction));
            var transactionExpression = Expression.Convert(transactionParameter, transactionType);

            var constructorInfo = bulkCopyType.GetConstructors().Single(i => i.GetParameters().Length == 2);

            funcCreateNewMySqlConnectorBulkCopy = Expression.Lambda<Func<DbConnection, DbTransaction, object>>(
                Expression.New(constructorInfo,
                    [connectionExpression, transactionExpression]), connectionParameter,
                transactionParameter).Compile();
        }

        return funcCreateNewMySqlConnectorBulkCopy(connection, transaction);
    }

    /// <summary>
    /// Appends one MySqlBulkCopyColumnMapping to the bulk copy's ColumnMappings collection. The
    /// delegate casts the object to MySqlBulkCopy, constructs the three-argument mapping and passes
    /// it to Add.
    /// </summary>
    public static void NewMySqlConnectionAddColumnMapping(BulkOperation bulkOperation, DbConnection connection,
        object bulkCopy, int ordinal, string columnName, string? expressionColumnMappings)
    {
        if (funcNewMySqlConnectionAddColumnMapping is null)
        {
            var assembly = connection.GetType().Assembly;
            var bulkCopyType = assembly.GetType("MySqlConnector.MySqlBulkCopy")!;
            var columnMappingType = assembly.GetType("MySqlConnector.MySqlBulkCopyColumnMapping")!;

            var bulkCopyParameter = Expression.Parameter(typeof(object));
            var bulkCopyExpression = Expression.Convert(bulkCopyParameter, bulkCopyType);

            var ordinalParameter = Expression.Parameter(typeof(int));
            var columnNameParameter = Expression.Parameter(typeof(string));
            var expressionParameter = Expression.Parameter(typeof(string));

            var constructorInfo = columnMappingType.GetConstructors().Single(i => i.GetParameters().Length == 3);

            var newExpression = Expression.New(constructorInfo,
                [ordinalParameter, columnNameParameter, expressionParameter]);

            var propertyInfo = bulkCopyType.GetProperty("ColumnMappings", BindingFlags.Instance | BindingFlags.Public)!;

            var columnMappingsExpression = Expression.Property(bulkCopyExpression, propertyInfo);

            // GetMethod with an explicit parameter type selects Add(MySqlBulkCopyColumnMapping)
            // even when the collection exposes other Add overloads.
            var methodInfo = propertyInfo.PropertyType.GetMethod("Add", [columnMappingType])!;

            funcNewMySqlConnectionAddColumnMapping = Expression.Lambda<Action<object, int, string, string>>(
                Expression.Call(columnMappingsExpression, methodInfo, newExpression), bulkCopyParameter,
                ordinalParameter, columnNameParameter, expressionParameter).Compile();
        }

        // A null expression string is forwarded as null; the operator only silences the nullable
        // warning.
        funcNewMySqlConnectionAddColumnMapping(bulkCopy, ordinal, columnName,
            expressionColumnMappings!);
    }

    /// <summary>
    /// Runs an Oracle.DataAccess bulk copy in one call. The first call compiles a block that
    /// creates OracleBulkCopy(connection), sets DestinationTableName, loops over the mapping array
    /// adding (index, temporary destination name) pairs, then calls WriteToServer(reader).
    /// </summary>
    public static void BulkCopyOracleDataAccess(DbConnection connection, string tableName,
        ColumnMapping2[] columnMappings, ColumnSource columnSource, BulkBatch batch)
    {
        if (funcBulkInsertNewOracleConnection is null)
        {
            var assembly = AssemblyLoader.GetOracleDataAccessAssembly();
            var connectionType = assembly.GetType("Oracle.DataAccess.Client.OracleConnection")!;
            var bulkCopyType = assembly.GetType("Oracle.DataAccess.Client.OracleBulkCopy")!;

            var connectionParameter = Expression.Parameter(typeof(DbConnection));
            var connectionExpression = Expression.Convert(connectionParameter, connectionType);

            var tableNameParameter = Expression.Parameter(typeof(string));
            var columnsParameter = Expression.Parameter(typeof(ColumnMapping2[]));

            var dataReaderParameter = Expression.Parameter(typeof(IDataReader));
            // expressions collects the block's statements in order and parameterExpressions its
            // local variables; both are fed to Expression.Block at the end.
            var expressions = new List<Expression>();

            var parameterExpressions = new List<ParameterExpression>();

            // OracleBulkCopy is created through its constructor that takes the provider's
            // OracleConnection; the DbConnection parameter is cast to that type when the delegate
            // runs.
            var constructorInfo = bulkCopyType.GetConstructor([connectionType])!;
            var newExpression = Expression.New(constructorInfo, [connectionExpression]);

            var bulkCopyVariable = Expression.Parameter(bulkCopyType, "bulkCopy");

            var bulkCopyAssignExpression = Expression.Assign(bulkCopyVariable, newExpression);

            expressions.Add(bulkCopyAssignExpression);
            parameterExpressions.Add(bulkCopyVariable);

            var tableNameProperty = bulkCopyType.GetProperty("DestinationTableName")!;

            var tableNameExpression = Expression.Property(bulkCopyVariable, tableNameProperty);

            expressions.Add(Expression.Assign(tableNameExpression, tableNameParameter));

            var columnMappingsProperty = bulkCopyType.GetProperty("ColumnMappings")!;

            var columnMappingsExpression = Expression.Property(bulkCopyVariable, columnMappingsProperty);

            var addMethod = columnMappingsProperty.PropertyType.GetMethod("Add", [typeof(int), typeof(string)])!;

            // Block-local loop counter. Its assignment to 0 is a statement in the block, so it is
            // reset on every run of the delegate.
            var ordinalVariable = Expression.Parameter(typeof(int));

            parameterExpressions.Add(ordinalVariable);

            var ordinalAssignExpression = Expression.Assign(ordinalVariable, Expression.Constant(0));

            expressions.Add(ordinalAssignExpression);

            var lengthProperty = typeof(ColumnMapping2[]).GetProperty("Length")!;

            // Loop shape: if ordinal < columns.Length run the body, else break. With an empty
            // array the loop exits at once and WriteToServer runs with no mappings added.
            var loopConditionExpression = Expression.LessThan(ordinalVariable,
                Expression.Property(columnsParameter, lengthProperty));

            var ordinalIncrementExpression = Expression.PostIncrementAssign(ordinalVariable);

            var loopExpressions = new List<Expression>();

            var columnMappingVariable = Expression.Parameter(typeof(ColumnMapping2));

            parameterExpressions.Add(columnMappingVariable);

            var columnMappingAssignExpression = Expression.Assign(columnMappingVariable,
                Expression.ArrayIndex(columnsParameter, ordinalVariable));

            loopExpressions.Add(columnMappingAssignExpression);

            var temporaryNameMethod =
                typeof(BulkOperationReflection).GetMethod("Get_InternalColumnMapping_DestinationColumn_TemporaryName")!;

            // The assignment expression itself is the argument, so the current mapping is stored
            // in the local and handed to the static helper in one step. The returned name becomes
            // the destination column for mapping number ordinal.
            var temporaryNameExpression = Expression.Call(null, temporaryNameMethod, columnMappingAssignExpression);

            loopExpressions.Add(Expression.Call(columnMappingsExpression, addMethod, ordinalVariable,
                temporaryNameExpression));

            // The increment is the body's last statement, so Add sees the pre-increment ordinal:
            // for three mappings it adds 0, 1 and 2, and then 3 fails the condition.
            loopExpressions.Add(ordinalIncrementExpression);

            var breakLabel = Expression.Label();

            var loopBodyExpression = Expression.IfThenElse(loopConditionExpression, Expression.Block(loopExpressions),
                Expression.Break(breakLabel));

            // Expression.Loop repeats the IfThenElse until Break jumps to breakLabel, which is
            // placed just after the loop.
            var loopExpression = Expression.Loop(loopBodyExpression, breakLabel);

            expressions.Add(loopExpression);

            var writeToServerExpression = Expression.Call(bulkCopyVariable,
                bulkCopyType.GetMethod("WriteToServer", [typeof(IDataReader)])!, dataReaderParameter);

            expressions.Add(writeToServerExpression);

            funcBulkInsertNewOracleConnection = Expression.Lambda<Action<DbConnection, string, ColumnMapping2[],
                    IDataReader>>(Expression.Block(parameterExpressions, expressions), connectionParameter,
                tableNameParameter,
                columnsParameter, dataReaderParameter).Compile();
        }

        // Finds the mapping whose column SQL type is LONG. If several match, the index of the last
        // one wins and only that one is moved.
        int? longColumnIndex = null;
        for (var i = 0; i < columnMappings.Length; i++)
        {
            var columnMapping = columnMappings[i];

            if (columnMapping.Column != null && columnMapping.Column.SqlType == "LONG")
            {
                longColumnIndex = i;
            }
        }

        // Moves that mapping to the end, e.g. [A, B(LONG), C] becomes [A, C, B], so B is added
        // with ordinal 2. Reordering comes before the reader is made, so reader ordinals and
        // mapping ordinals still line up.
        if (longColumnIndex is not null)
        {
            var longColumnMapping = columnMappings[longColumnIndex.Value];
            var list = columnMappings.ToList();

            list.RemoveAt(longColumnIndex.Value);
            list.Add(longColumnMapping);

            columnMappings = list.ToArray();
        }

        // The reader is built from the bindings in the reordered sequence. The compiled loop maps
        // reader ordinal i to the temporary name of columnMappings[i], so the two orders must stay
        // the same.
        var dataReader = columnSource.CreateDataReader(columnMappings.Select(c => c.Binding),
            batch.Operation.ReaderOptions);

        funcBulkInsertNewOracleConnection(connection, tableName, columnMappings, dataReader);
    }

    /// <summary>
    /// Loads rows through a Devart OracleLoader. The compiled factory creates the loader for
    /// tableName on the connection, prepares and opens it, and returns it. The loop then pushes
    /// each value by column name and ends each row with NextRow.
    /// </summary>
    public static void LoadDevartOracle(DbConnection connection, string tableName,
        ColumnMapping2[] columnMappings, IDataReader dataReader)
    {
        if (funcBulkCopyNewDevartOracleConnection is null)
        {
            var assembly = AssemblyLoader.GetDevartOracleAssembly();
            var connectionType = assembly.GetType("Devart.Data.Oracle.OracleConnection")!;
            var loaderType = assembly.GetType("Devart.Data.Oracle.OracleLoader")!;

            var connectionParameter = Expression.Parameter(typeof(DbConnection), "connection");
            var connectionExpression = Expression.Convert(connectionParameter, connectionType);

            var tableNameParameter = Expression.Parameter(typeof(string), "tableName");
            var columnsParameter = Expression.Parameter(typeof(ColumnMapping2[]), "columns");

            var dataReaderParameter = Expression.Parameter(typeof(IDataReader), "dataReader");
            var expressions = new List<Expression>();

            var parameterExpressions = new List<ParameterExpression>();

            // Devart loader constructor taking (table name, connection); the table name comes
            // straight from the caller.
            var constructorInfo = loaderType.GetConstructor([typeof(string), connectionType])!;

            var newExpression = Expression.New(constructorInfo, [tableNameParameter, connectionExpression]);

            var loaderVariable = Expression.Parameter(loaderType, "bulkCopy");

            var loaderAssignExpression = Expression.Assign(loaderVariable, newExpression);

            expressions.Add(loaderAssignExpression);
            parameterExpressions.Add(loaderVariable);

            // The block runs CreateColumns and then Open before returning, so the caller receives
            // a loader that is already open for rows.
            var createColumnsMethod = loaderType.GetMethod("CreateColumns")!;

            var createColumnsExpression = Expression.Call(loaderVariable, createColumnsMethod);

            expressions.Add(createColumnsExpression);

            var openMethod = loaderType.GetMethod("Open")!;

            var openExpression = Expression.Call(loaderVariable, openMethod);

            expressions.Add(openExpression);

            // The loader variable is the block's last expression, which makes it the block's value
            // and therefore the factory's return value.
            expressions.Add(loaderVariable);

            funcBulkCopyNewDevartOracleConnection =
                Expression.Lambda<Func<DbConnection, string, ColumnMapping2[], IDataReader, object>>(
                    Expression.Block(parameterExpressions, expressions), connectionParameter,
                    tableNameParameter, columnsParameter, dataReaderParameter).Compile();

            // SetValue and NextRow are compiled in the same branch, which is why the row loop can
            // use them with the null-forgiving operator after checking only the factory field.
            var setValueLoaderParameter = Expression.Parameter(typeof(object));
            var setValueNameParameter = Expression.Parameter(typeof(string));
            var setValueValueParameter = Expression.Parameter(typeof(object));
            var setValueLoaderExpression = Expression.Convert(setValueLoaderParameter, loaderType);

            var setValueMethod = loaderType.GetMethod("SetValue", [typeof(string), typeof(object)])!;

            funcAddValueToListRow = Expression.Lambda<Action<object, string, object>>(
                Expression.Call(setValueLoaderExpression, setValueMethod, setValueNameParameter,
                    setValueValueParameter), setValueLoaderParameter, setValueNameParameter,
                setValueValueParameter).Compile();

            var nextRowLoaderParameter = Expression.Parameter(typeof(object));

            var nextRowLoaderExpression = Expression.Convert(nextRowLoaderParameter, loaderType);

            var nextRowMethod = loaderType.GetMethod("NextRow", Array.Empty<Type>())!;

            funcAddNextRowToListDevartOracleConnection =
                Expression.Lambda<Action<object>>(Expression.Call(nextRowLoaderExpression, nextRowMethod),
                    nextRowLoaderParameter).Compile();
        }

        // The object is cast to IDisposable so the using declaration disposes the loader when the
        // method exits, also after an exception in the row loop. The cast throws
        // InvalidCastException if the loader type does not implement IDisposable.
        using var loader = (IDisposable)funcBulkCopyNewDevartOracleConnection(connection, tableName, columnMappings,
            dataReader);

        // Reader column i is written under columnMappings[i].Column.Alias, so the reader must
        // yield its columns in mapping order.
        while (dataReader.Read())
        {
            for (var i = 0; i < columnMappings.Length; i++)
            {
                var columnMapping = columnMappings[i];
                var value = dataReader.GetValue(i);

                // Guid values are sent as the 16-byte array from Guid.ToByteArray, in that
                // method's byte order.
                if (value is Guid guid)
                {
                    value = guid.ToByteArray();
                }

                funcAddValueToListRow!(loader, columnMapping.Column.Alias, value);
            }

            funcAddNextRowToListDevartOracleConnection!(loader);
        }
    }

    /// <summary>
    /// Same loader pattern as LoadDevartOracle, but for the Devart PgSqlLoader. It also converts
    /// spatial values to the result of their AsText method and picks the column name per call.
    /// </summary>
    public static void LoadPgSql(DbConnection connection, string tableName,
        ColumnMapping2[] columnMappings, IDataReader dataReader, bool escapeName)
    {
        if (funcBulkCopyNewDevartNpgsqlConnection is null)
        {
            var assembly = AssemblyLoader.GetDevartPostgreSqlAssembly();
            var connectionType = assembly.GetType("Devart.Data.PostgreSql.PgSqlConnection")!;
            var loaderType = assembly.GetType("Devart.Data.PostgreSql.PgSqlLoader")!;

            var connectionParameter = Expression.Parameter(typeof(DbConnection), "connection");
            var connectionExpression = Expression.Convert(connectionParameter, connectionType);

            var tableNameParameter = Expression.Parameter(typeof(string), "tableName");
            var columnsParameter = Expression.Parameter(typeof(ColumnMapping2[]), "columns");

            var dataReaderParameter = Expression.Parameter(typeof(IDataReader), "dataReader");
            var expressions = new List<Expression>();

            var parameterExpressions = new List<ParameterExpression>();

            var constructorInfo = loaderType.GetConstructor([typeof(string), connectionType])!;

            var newExpression = Expression.New(constructorInfo, [tableNameParameter, connectionExpression]);

            var loaderVariable = Expression.Parameter(loaderType, "bulkCopy");

            var loaderAssignExpression = Expression.Assign(loaderVariable, newExpression);

            expressions.Add(loaderAssignExpression);
            parameterExpressions.Add(loaderVariable);

            var createColumnsMethod = loaderType.GetMethod("CreateColumns")!;

            var createColumnsExpression = Expression.Call(loaderVariable, createColumnsMethod);

            expressions.Add(createColumnsExpression);

            var openMethod = loaderType.GetMethod("Open")!;

            var openExpression = Expression.Call(loaderVariable, openMethod);

            expressions.Add(openExpression);

            expressions.Add(loaderVariable);

            funcBulkCopyNewDevartNpgsqlConnection = Expression.Lambda<Func<DbConnection, string, ColumnMapping2[],
                IDataReader, object>>(Expression.Block(parameterExpressions, expressions), connectionParameter,
                tableNameParameter,
                columnsParameter, dataReaderParameter).Compile();

            var setValueLoaderParameter = Expression.Parameter(typeof(object));
            var setValueNameParameter = Expression.Parameter(typeof(string));
            var setValueValueParameter = Expression.Parameter(typeof(object));
            var setValueLoaderExpression = Expression.Convert(setValueLoaderParameter, loaderType);

            var setValueMethod = loaderType.GetMethod("SetValue", [typeof(string), typeof(object)])!;

            funcSetValueToListDevartRow = Expression.Lambda<Action<object, string, object>>(
                Expression.Call(setValueLoaderExpression, setValueMethod, setValueNameParameter,
                    setValueValueParameter), setValueLoaderParameter, setValueNameParameter,
                setValueValueParameter).Compile();

            var nextRowLoaderParameter = Expression.Parameter(typeof(object));

            var nextRowLoaderExpression = Expression.Convert(nextRowLoaderParameter, loaderType);

            var nextRowMethod = loaderType.GetMethod("NextRow", Array.Empty<Type>())!;

            funcNextRowDevartNpgsqlConnection =
                Expression.Lambda<Action<object>>(Expression.Call(nextRowLoaderExpression, nextRowMethod),
                    nextRowLoaderParameter).Compile();
        }

        using var loader = (IDisposable)funcBulkCopyNewDevartNpgsqlConnection(connection, tableName, columnMappings,
            dataReader);

        // Per-call caches of AsText. Each is looked up on the runtime type of the first
        // geometry-like or geography-like value and then reused for later values in this call.
        MethodInfo? geometryAsTextMethod = null;
        MethodInfo? geographyAsTextMethod = null;

        // Each reader row becomes one loader row: every mapped column is set by name, then NextRow
        // closes the row.
        while (dataReader.Read())
        {
            for (var i = 0; i < columnMappings.Length; i++)
            {
                var columnMapping = columnMappings[i];
                var value = dataReader.GetValue(i);
                // Spatial values are recognised by their CLR type name, lowercased with the
                // invariant culture, e.g. a type named MyGeometry becomes mygeometry and matches.
                // The geometry test runs first, so a name containing both words is treated as
                // geometry.
                var name = value.GetType().Name;

                name = name.ToLower(CultureInfo.InvariantCulture);

                if (name.Contains("geometry"))
                {
                    if (geometryAsTextMethod == null)
                    {
                        geometryAsTextMethod = value.GetType()
                            .GetMethod("AsText", BindingFlags.Instance | BindingFlags.Public);
                    }

                    // If the type has no public instance AsText, the value is passed on unchanged.
                    // The cache stays null in that case, so the lookup is repeated for the next
                    // such value.
                    if (geometryAsTextMethod != null)
                    {
                        // AsText is invoked with no arguments, and its return value replaces the
                        // original value before SetValue.
                        value = geometryAsTextMethod.Invoke(value, []);
                    }
                }
                else if (name.Contains("geography"))
                {
                    if (geographyAsTextMethod == null)
                    {
                        geographyAsTextMethod = value.GetType()
                            .GetMethod("AsText", BindingFlags.Instance | BindingFlags.Public);
                    }

                    if (geographyAsTextMethod != null)
                    {
                        value = geographyAsTextMethod.Invoke(value, []);
                    }
                }

                // escapeName selects the column's escaped name instead of the mapping's staging
                // name. value! only silences the warning for the case where AsText returned null.
                funcSetValueToListDevartRow!(loader,
                    escapeName ? columnMapping.Column.EscapedName : columnMapping.StagingName, value!);
            }

            funcNextRowDevartNpgsqlConnection!(loader);
        }
    }

    /// <summary>
    /// Looks up the NpgsqlTypes.NpgsqlDbType enum in the connection's assembly on first use. ??=
    /// skips the lookup once a type is cached; if the lookup returned null, the next call looks
    /// again.
    /// </summary>
    public static Type GetNpgsqlDbType(DbConnection connection)
    {
        funcGetRuntimeType ??= connection.GetType().Assembly.GetType("NpgsqlTypes.NpgsqlDbType")!;

        return funcGetRuntimeType;
    }

    /// <summary>
    /// Calls BeginBinaryImport(sqlCommand) on the connection through a delegate bound to the first
    /// connection's concrete type. The importer is returned as IDisposable so that callers can
    /// dispose it.
    /// </summary>
    public static IDisposable GetBinaryImporter(DbConnection connection, string sqlCommand)
    {
        if (funcBeginBinaryImport is null)
        {
            // GetMethodCore is a project helper. The method it finds must take a single string, to
            // match the one-element argument array below.
            var beginBinaryImportMethod = CoreExtensions.GetMethodCore(connection.GetType(), "BeginBinaryImport")!;

            var connectionType = connection.GetType();

            var connectionParameter = Expression.Parameter(typeof(DbConnection));
            var connectionExpression = Expression.Convert(connectionParameter, connectionType);

            var commandParameter = Expression.Parameter(typeof(string));

            var arguments = new ParameterExpression[1]
            {
                commandParameter
            };

            funcBeginBinaryImport = Expression.Lambda<Func<DbConnection, string, IDisposable>>(
                Expression.Call(connectionExpression, beginBinaryImportMethod, arguments), connectionParameter,
                commandParameter).Compile();
        }

        return funcBeginBinaryImport(connection, sqlCommand);
    }

    /// <summary>
    /// Calls StartRow() on the importer. The delegate casts the object to the concrete type seen on
    /// its first call, so later objects must be of that type.
    /// </summary>
    public static void InvokeStartRow(object bulkCopy)
    {
        if (funcStartRow is null)
        {
            var startRowMethod = CoreExtensions.GetMethodCore(bulkCopy.GetType(), "StartRow")!;

            var bulkCopyType = bulkCopy.GetType();

            var bulkCopyParameter = Expression.Parameter(typeof(object));
            var bulkCopyExpression = Expression.Convert(bulkCopyParameter, bulkCopyType);

            funcStartRow = Expression
                .Lambda<Action<object>>(Expression.Call(bulkCopyExpression, startRowMethod), bulkCopyParameter)
                .Compile();
        }

        funcStartRow(bulkCopy);
    }

    /// <summary>
    /// Writes one value: it takes the first two-parameter method named Write in the order
    /// GetMethodsCore returns, closes its generic parameter over object, and converts the int
    /// argument to that method's second parameter type.
    /// </summary>
    public static void WriteOrdinalValue(object bulkCopy, object value, int ordinal)
    {
        if (funcWriteObject is null)
        {
            var writeMethod = CoreExtensions.GetMethodsCore(bulkCopy.GetType())
                .First(i => i.Name == "Write" && i.GetParameters().Length == 2).MakeGenericMethod(typeof(object));

            var bulkCopyType = bulkCopy.GetType();

            var bulkCopyParameter = Expression.Parameter(typeof(object));
            var bulkCopyExpression = Expression.Convert(bulkCopyParameter, bulkCopyType);

            var valueParameter = Expression.Parameter(typeof(object));

            // When that parameter is an enum, Expression.Convert keeps the number, e.g. 3 becomes
            // the enum member whose underlying value is 3.
            var ordinalType = writeMethod.GetParameters()[1].ParameterType;

            var ordinalParameter = Expression.Parameter(typeof(int));
            var ordinalExpression = Expression.Convert(ordinalParameter, ordinalType);

            funcWriteObject = Expression.Lambda<Action<object, object, int>>(
                Expression.Call(bulkCopyExpression, writeMethod, valueParameter,
                    ordinalExpression), bulkCopyParameter,
                valueParameter, ordinalParameter).Compile();
        }

        funcWriteObject(bulkCopy, value, ordinal);
    }

    /// <summary>
    /// Like WriteOrdinalValue, but it skips the first matching Write and uses the second
    /// two-parameter Write in the same order, passing the type name as a string.
    /// </summary>
    public static void WriteNamedValue(object bulkCopy, object value, string typeName)
    {
        if (funcWriteString is null)
        {
            var writeMethod = CoreExtensions.GetMethodsCore(bulkCopy.GetType())
                .Where(i => i.Name == "Write" && i.GetParameters().Length == 2).Skip(1).FirstOrDefault()!
                .MakeGenericMethod(typeof(object));

            var bulkCopyType = bulkCopy.GetType();

            var bulkCopyParameter = Expression.Parameter(typeof(object));
            var bulkCopyExpression = Expression.Convert(bulkCopyParameter, bulkCopyType);

            var valueParameter = Expression.Parameter(typeof(object));
            var typeNameParameter = Expression.Parameter(typeof(string));

            funcWriteString = Expression.Lambda<Action<object, object, string>>(
                Expression.Call(bulkCopyExpression, writeMethod, valueParameter, typeNameParameter),
                bulkCopyParameter, valueParameter, typeNameParameter).Compile();
        }

        funcWriteString(bulkCopy, value, typeName);
    }

    /// <summary>
    /// Calls WriteNull() on the importer; like the other row delegates, it is bound to the runtime
    /// type seen on its first call.
    /// </summary>
    public static void InvokeWriteNull(object bulkCopy)
    {
        if (funcWriteNull is null)
        {
            var writeNullMethod = CoreExtensions.GetMethodCore(bulkCopy.GetType(), "WriteNull")!;

            var bulkCopyType = bulkCopy.GetType();

            var bulkCopyParameter = Expression.Parameter(typeof(object));
            var bulkCopyExpression = Expression.Convert(bulkCopyParameter, bulkCopyType);

            funcWriteNull = Expression.Lambda<Action<object>>(
                Expression.Call(bulkCopyExpression, writeNullMethod), bulkCopyParameter).Compile();
        }

        funcWriteNull(bulkCopy);
    }
}
