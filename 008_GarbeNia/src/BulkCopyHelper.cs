/*
 * Bulk-loads rows into SQL Server, MySQL, Oracle and PostgreSQL by reaching provider types through
 * reflection and compiling expression-tree delegates that call their constructors and methods.
 * Each delegate is built on the first call, kept in a static field, and reused by later calls, so
 * those calls skip the reflection. The SQL Server and MySQL methods only create a bulk-copy
 * object, or add a mapping to one, and the caller drives the copy. The Oracle and loader-based
 * methods run the whole load themselves: they open a writer or loader and stream every row of an
 * IDataReader into it. The nested cache holds the constructor filters and the column selector as
 * shared delegates.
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

internal class BulkCopyHelper {
		/// <summary>
		/// Compiled constructor for the SqlBulkCopy type in Microsoft.Data.SqlClient; it is null
		/// until the first call that takes that branch.
		/// </summary>
		private static Func<DbConnection, int, DbTransaction, object> microsoftSqlBulkCopyFactory;
		/// <summary>
		/// Compiled constructor for the SqlBulkCopy type in System.Data.SqlClient, kept apart from
		/// the Microsoft one because the two assemblies define distinct types.
		/// </summary>
		private static Func<DbConnection, int, DbTransaction, object> systemSqlBulkCopyFactory;
		private static Func<DbConnection, DbTransaction, object> mySqlBulkCopyFactory;
		/// <summary>
		/// One compiled delegate does the whole Oracle.DataAccess copy: it creates the bulk copy,
		/// sets the table and column mappings, then writes the reader.
		/// </summary>
		private static Action<DbConnection, string, ColumnMapping2[], IDataReader> oracleBulkCopyWriter;
		/// <summary>
		/// The loader factory, SetValue and NextRow delegates are built together, so when the
		/// factory is non-null the other two are set as well.
		/// </summary>
		private static Func<DbConnection, string, ColumnMapping2[], IDataReader, object> devartOracleLoaderFactory;
		private static Action<object, string, object> devartOracleSetValue;
		private static Action<object> devartOracleNextRow;
		/// <summary>
		/// Same trio as the Oracle loader fields, built against the PostgreSQL loader types.
		/// </summary>
		private static Func<DbConnection, string, ColumnMapping2[], IDataReader, object> pgSqlLoaderFactory;
		private static Action<object, string, object> pgSqlSetValue;
		private static Action<object> pgSqlNextRow;
		/// <summary>
		/// Adds one column mapping to a MySqlConnector bulk copy that is passed in as a plain
		/// object.
		/// </summary>
		private static Action<object, int, string, string> mySqlAddColumnMapping;

		/// <summary>
		/// Returns a provider SqlBulkCopy typed as object. copyOptions carries the integer value of
		/// SqlBulkCopyOptions and is cast to the enum inside the compiled delegate.
		/// </summary>
		public static object CreateSqlBulkCopy(BulkOperation bulkOperation, DbConnection connection, int copyOptions, DbTransaction
			transaction) {
			// The context decides which client assembly the connection belongs to, and so which
			// cached factory is used.
			if (bulkOperation.Context.IsMicrosoftDataSqlClient(bulkOperation)) {
				if (microsoftSqlBulkCopyFactory == null) {
					Assembly assembly = AssemblyLoader.GetSqlClientAssembly(bulkOperation);
					Type bulkCopyType = assembly.GetType("Microsoft.Data.SqlClient.SqlBulkCopy");
					Type connectionType = assembly.GetType("Microsoft.Data.SqlClient.SqlConnection");
					Type optionsType = assembly.GetType("Microsoft.Data.SqlClient.SqlBulkCopyOptions");
					Type transactionType = assembly.GetType("Microsoft.Data.SqlClient.SqlTransaction");

					ParameterExpression connectionParameter = Expression.Parameter(typeof(DbConnection));
					// Expression.Convert casts at call time, so a connection or transaction of
					// another provider type throws InvalidCastException when the delegate runs.
					UnaryExpression convertedConnection = Expression.Convert(connectionParameter, connectionType);
					ParameterExpression optionsParameter = Expression.Parameter(typeof(int));
					UnaryExpression convertedOptions = Expression.Convert(optionsParameter, optionsType);
					ParameterExpression transactionParameter = Expression.Parameter(typeof(DbTransaction));
					UnaryExpression convertedTransaction = Expression.Convert(transactionParameter, transactionType);

					// Single keeps the one public constructor with exactly three parameters and
					// throws InvalidOperationException if there are none or several.
					ConstructorInfo[] constructors = bulkCopyType.GetConstructors();
					Func<ConstructorInfo, bool> filter = CtorFilterCache.SqlCtorFilter;
					// The filter delegate is created once from the cache singleton and stored for
					// every later lookup.
					if (filter == null) {
						filter = new Func<ConstructorInfo, bool>(CtorFilterCache.Instance.MatchesSqlCtor);
						CtorFilterCache.SqlCtorFilter = filter;
					}
					// The compiled lambda amounts to (c, o, t) => new
					// SqlBulkCopy((SqlConnection)c, (SqlBulkCopyOptions)o, (SqlTransaction)t).
					microsoftSqlBulkCopyFactory = Expression.Lambda<Func<DbConnection, int, DbTransaction,
						object>>(Expression.New(constructors.Single(filter), new Expression[] {convertedConnection, convertedOptions, convertedTransaction
						}), new ParameterExpression[] {connectionParameter, optionsParameter, transactionParameter}).Compile();
				}
				return microsoftSqlBulkCopyFactory.Invoke(connection, copyOptions, transaction);
			} else {
				// Same construction as the Microsoft branch, with type names from the
				// System.Data.SqlClient namespace.
				if (systemSqlBulkCopyFactory == null) {
					Assembly assembly = AssemblyLoader.GetSqlClientAssembly(bulkOperation);
					Type bulkCopyType = assembly.GetType("System.Data.SqlClient.SqlBulkCopy");
					Type connectionType = assembly.GetType("System.Data.SqlClient.SqlConnection");
					Type optionsType = assembly.GetType("System.Data.SqlClient.SqlBulkCopyOptions");
					Type transactionType = assembly.GetType("System.Data.SqlClient.SqlTransaction");

					ParameterExpression connectionParameter = Expression.Parameter(typeof(DbConnection));
					UnaryExpression convertedConnection = Expression.Convert(connectionParameter, connectionType);
					ParameterExpression optionsParameter = Expression.Parameter(typeof(int));
					UnaryExpression convertedOptions = Expression.Convert(optionsParameter, optionsType);
					ParameterExpression transactionParameter = Expression.Parameter(typeof(DbTransaction));
					UnaryExpression convertedTransaction = Expression.Convert(transactionParameter, transactionType);

					ConstructorInfo[] constructors = bulkCopyType.GetConstructors();
					Func<ConstructorInfo, bool> filter = CtorFilterCache.LegacySqlCtorFilter;
					if (filter == null) {
						filter = new Func<ConstructorInfo, bool>(CtorFilterCache.Instance.MatchesLegacySqlCtor);
						CtorFilterCache.LegacySqlCtorFilter = filter;
					}
					systemSqlBulkCopyFactory = Expression.Lambda<Func<DbConnection, int, DbTransaction,
						object>>(Expression.New(constructors.Single(filter), new Expression[] {convertedConnection, convertedOptions, convertedTransaction
						}), new ParameterExpression[] {connectionParameter, optionsParameter, transactionParameter}).Compile();
				}
				return systemSqlBulkCopyFactory.Invoke(connection, copyOptions, transaction);
			}
		}

		public static object CreateMySqlBulkCopy(BulkOperation bulkOperation, DbConnection connection, DbTransaction transaction) {
			if (mySqlBulkCopyFactory == null) {
				// The types are taken from the connection's own assembly, so the connection must
				// come from the assembly that defines MySqlConnector.MySqlConnection.
				Assembly assembly = connection.GetType().Assembly;
				Type bulkCopyType = assembly.GetType("MySqlConnector.MySqlBulkCopy");
				Type connectionType = assembly.GetType("MySqlConnector.MySqlConnection");
				Type transactionType = assembly.GetType("MySqlConnector.MySqlTransaction");

				ParameterExpression connectionParameter = Expression.Parameter(typeof(DbConnection));
				ParameterExpression transactionParameter = Expression.Parameter(typeof(DbTransaction));
				UnaryExpression convertedConnection = Expression.Convert(connectionParameter, connectionType);
				UnaryExpression convertedTransaction = Expression.Convert(transactionParameter, transactionType);

				// The filter keeps the one constructor with two parameters, fed the converted
				// connection and transaction.
				ConstructorInfo[] constructors = bulkCopyType.GetConstructors();
				Func<ConstructorInfo, bool> filter = CtorFilterCache.MySqlCtorFilter;
				if (filter == null) {
					filter = new Func<ConstructorInfo, bool>(CtorFilterCache.Instance.MatchesMySqlCtor);
					CtorFilterCache.MySqlCtorFilter = filter;
				}
				mySqlBulkCopyFactory = Expression.Lambda<Func<DbConnection, DbTransaction, object
					>>(Expression.New(constructors.Single(filter), new Expression[] {convertedConnection, convertedTransaction}
					), new ParameterExpression[] {connectionParameter, transactionParameter}).Compile();
			}
			return mySqlBulkCopyFactory.Invoke(connection, transaction);
		}

		/// <summary>
		/// Adds a mapping that ties a source ordinal to a destination column name plus an
		/// expression string, through a delegate compiled on the first call.
		/// </summary>
		public static void NewMySqlConnectionAddColumnMapping(BulkOperation bulkOperation
			, DbConnection connection, object bulkCopy, int ordinal, string columnName, string
			 expressionColumnMappings) {
			if (mySqlAddColumnMapping == null) {
				Assembly assembly = connection.GetType().Assembly;
				Type bulkCopyType = assembly.GetType("MySqlConnector.MySqlBulkCopy");
				Type mappingType = assembly.GetType("MySqlConnector.MySqlBulkCopyColumnMapping");

				ParameterExpression bulkCopyParameter = Expression.Parameter(typeof(object));
				UnaryExpression convertedBulkCopy = Expression.Convert(bulkCopyParameter, bulkCopyType);
				ParameterExpression ordinalParameter = Expression.Parameter(typeof(int));
				ParameterExpression columnNameParameter = Expression.Parameter(typeof(string));
				ParameterExpression expressionParameter = Expression.Parameter(typeof(string));

				// The mapping constructor is chosen as the one with exactly three parameters,
				// which receive the ordinal, column name and expression in that order.
				ConstructorInfo[] constructors = mappingType.GetConstructors();
				Func<ConstructorInfo, bool> filter = CtorFilterCache.PgSqlCtorFilter;
				if (filter == null) {
					filter = new Func<ConstructorInfo, bool>(CtorFilterCache.Instance.MatchesPgSqlCtor);
					CtorFilterCache.PgSqlCtorFilter = filter;
				}
				NewExpression newMapping = Expression.New(constructors.Single(filter), new Expression[] {ordinalParameter, columnNameParameter,
					expressionParameter});

				// ColumnMappings is looked up as a public instance property, and Add is resolved
				// on its declared type with the mapping type as its single argument.
				PropertyInfo columnMappingsProperty = bulkCopyType.GetProperty("ColumnMappings", BindingFlags.Instance | BindingFlags.Public
					);
				MemberExpression columnMappings = Expression.Property(convertedBulkCopy, columnMappingsProperty);
				MethodInfo addMethod = columnMappingsProperty.PropertyType.GetMethod("Add", new Type[] {mappingType});

				// The compiled lambda amounts to (b, o, n, e) =>
				// ((MySqlBulkCopy)b).ColumnMappings.Add(new MySqlBulkCopyColumnMapping(o, n, e)).
				mySqlAddColumnMapping = Expression.Lambda<Action<object, int, string, string
					>>(Expression.Call(columnMappings, addMethod, new Expression[] {newMapping}), new ParameterExpression[]
					 {bulkCopyParameter, ordinalParameter, columnNameParameter, expressionParameter}).Compile();
			}
			mySqlAddColumnMapping.Invoke(bulkCopy, ordinal, columnName, expressionColumnMappings);
		}

		/// <summary>
		/// Copies the reader's rows into tableName through Oracle.DataAccess. A LONG column is
		/// moved to the end of the mappings before the reader is created.
		/// </summary>
		public static void BuildOracleBulkWriter(DbConnection connection, string tableName, ColumnMapping2[] mappings, BulkDataReaderFactory dataReaderFactory, BulkContext context) {
			if (oracleBulkCopyWriter == null) {
				Assembly assembly = AssemblyLoader.GetOracleDataAccessAssembly();
				Type connectionType = assembly.GetType("Oracle.DataAccess.Client.OracleConnection");
				Type bulkCopyType = assembly.GetType("Oracle.DataAccess.Client.OracleBulkCopy");

				ParameterExpression connectionParameter = Expression.Parameter(typeof(DbConnection));
				UnaryExpression convertedConnection = Expression.Convert(connectionParameter, connectionType);
				ParameterExpression tableNameParameter = Expression.Parameter(typeof(string));
				ParameterExpression mappingsParameter = Expression.Parameter(typeof(ColumnMapping2[]));
				ParameterExpression readerParameter = Expression.Parameter(typeof(IDataReader));
				List<Expression> expressions = new List<Expression>();
				List<ParameterExpression> variables = new List<ParameterExpression>();

				// The bulk copy is built with the constructor that takes only the connection, and
				// it lives in a block-local variable of the compiled delegate.
				NewExpression newBulkCopy = Expression.New(bulkCopyType.GetConstructor(new Type[] {connectionType}), new Expression[] {convertedConnection});
				ParameterExpression bulkCopyVariable = Expression.Parameter(bulkCopyType, "bulkCopy");
				BinaryExpression assignBulkCopy = Expression.Assign(bulkCopyVariable, newBulkCopy);
				expressions.Add(assignBulkCopy);
				variables.Add(bulkCopyVariable);

				PropertyInfo destinationTableNameProperty = bulkCopyType.GetProperty("DestinationTableName");
				MemberExpression destinationTableName = Expression.Property(bulkCopyVariable, destinationTableNameProperty);
				expressions.Add(Expression.Assign(destinationTableName, tableNameParameter));

				PropertyInfo columnMappingsProperty = bulkCopyType.GetProperty("ColumnMappings");
				MemberExpression columnMappings = Expression.Property(bulkCopyVariable, columnMappingsProperty);
				MethodInfo addMethod = columnMappingsProperty.PropertyType.GetMethod("Add", new Type[] {typeof(int), typeof(string)});

				// The loop built below is the expression form of: for (i = 0; i < mappings.Length;
				// i++) ColumnMappings.Add(i, temporary name of mappings[i]).
				ParameterExpression indexVariable = Expression.Parameter(typeof(int));
				variables.Add(indexVariable);
				BinaryExpression assignIndex = Expression.Assign(indexVariable, Expression.Constant(0));
				expressions.Add(assignIndex);

				PropertyInfo lengthProperty = typeof(ColumnMapping2[]).GetProperty("Length");
				BinaryExpression condition = Expression.LessThan(indexVariable, Expression.Property(mappingsParameter, lengthProperty));
				UnaryExpression increment = Expression.PostIncrementAssign(indexVariable);
				List<Expression> loopBody = new List<Expression>();

				ParameterExpression columnVariable = Expression.Parameter(typeof(ColumnMapping2));
				variables.Add(columnVariable);
				BinaryExpression assignColumn = Expression.Assign(columnVariable, Expression.ArrayIndex(mappingsParameter, indexVariable));
				loopBody.Add(assignColumn);

				// Each destination is the temporary name from BulkOperationReflection, so reader
				// ordinal i feeds the column that mapping i names.
				MethodInfo temporaryNameMethod = typeof(BulkOperationReflection).GetMethod("Get_InternalColumnMapping_DestinationColumn_TemporaryName");
				MethodCallExpression temporaryName = Expression.Call(temporaryNameMethod, assignColumn);
				loopBody.Add(Expression.Call(columnMappings, addMethod, indexVariable, temporaryName));
				loopBody.Add(increment);

				// Expression.Loop has no condition of its own; the IfThenElse jumps to breakLabel
				// once the index reaches the array length.
				LabelTarget breakLabel = Expression.Label();
				GotoExpression breakLoop = Expression.Break(breakLabel);
				LoopExpression loop = Expression.Loop(Expression.IfThenElse(condition, Expression.Block(loopBody), breakLoop), breakLabel);
				expressions.Add(loop);

				MethodInfo writeToServerMethod = bulkCopyType.GetMethod("WriteToServer", new Type[] {typeof(IDataReader)});
				expressions.Add(Expression.Call(bulkCopyVariable, writeToServerMethod, new Expression[] {readerParameter}));

				// Passing the variables to Expression.Block makes the bulk copy, index and current
				// column locals of each invocation.
				oracleBulkCopyWriter = Expression.Lambda<Action<DbConnection, string, ColumnMapping2[], IDataReader>>(Expression.Block(variables, expressions),
					new ParameterExpression[] {connectionParameter, tableNameParameter, mappingsParameter, readerParameter}).Compile();
			}

			// Every mapping is scanned, and a later LONG column overwrites an earlier match, so
			// only the last one is moved. Example: A, B(LONG), C becomes A, C, B.
			int longColumnIndex = -1;
			for (int index = 0; index < mappings.Length; index++) {
				ColumnMapping2 mapping = mappings[index];
				if (mapping.DestinationColumn != null && mapping.DestinationColumn.DataType == "LONG") {
					longColumnIndex = index;
				}
			}
			if (longColumnIndex != -1) {
				ColumnMapping2 longColumn = mappings[longColumnIndex];
				// ToList copies the array, so the caller's array keeps its order and only the
				// local variable points to the reordered one.
				List<ColumnMapping2> reordered = mappings.ToList();
				reordered.RemoveAt(longColumnIndex);
				reordered.Add(longColumn);
				mappings = reordered.ToArray();
			}

			// The selector projects each mapping to its Accessor, which the data reader uses as
			// the source of that column.
			Func<ColumnMapping2, ValueAccessor> selector = CtorFilterCache.ColumnMetadataSelector;
			if (selector == null) {
				selector = new Func<ColumnMapping2, ValueAccessor>(CtorFilterCache.Instance.SelectSourceColumn);
				CtorFilterCache.ColumnMetadataSelector = selector;
			}
			// The reader is built from the reordered mappings, so its column i matches mapping i
			// in the writer's Add(i, name) calls.
			IDataReader reader = dataReaderFactory.CreateDataReader(mappings.Select(selector), context.BulkOperation.OperationCancellationToken);
			oracleBulkCopyWriter.Invoke(connection, tableName, mappings, reader);
		}

		/// <summary>
		/// Streams the reader through the Oracle loader row by row. Reader column i must correspond
		/// to mappings[i].
		/// </summary>
		public static void ExecuteDevartLoad(DbConnection connection, string tableName, ColumnMapping2[] mappings, IDataReader reader) {
			if (devartOracleLoaderFactory == null) {
				Assembly assembly = AssemblyLoader.GetDevartOracleAssembly();
				Type connectionType = assembly.GetType("Devart.Data.Oracle.OracleConnection");
				Type loaderType = assembly.GetType("Devart.Data.Oracle.OracleLoader");

				ParameterExpression connectionParameter = Expression.Parameter(typeof(DbConnection));
				UnaryExpression convertedConnection = Expression.Convert(connectionParameter, connectionType);
				ParameterExpression tableNameParameter = Expression.Parameter(typeof(string));
				ParameterExpression mappingsParameter = Expression.Parameter(typeof(ColumnMapping2[]));
				ParameterExpression readerParameter = Expression.Parameter(typeof(IDataReader));
				List<Expression> expressions = new List<Expression>();
				List<ParameterExpression> variables = new List<ParameterExpression>();

				// The loader is constructed from the table name and the converted connection, in
				// that parameter order.
				NewExpression newLoader = Expression.New(loaderType.GetConstructor(new Type[] {typeof(
					string), connectionType}), new Expression[] {tableNameParameter, convertedConnection});
				ParameterExpression loaderVariable = Expression.Parameter(loaderType, "bulkCopy");
				BinaryExpression assignLoader = Expression.Assign(loaderVariable, newLoader);
				expressions.Add(assignLoader);
				variables.Add(loaderVariable);

				// CreateColumns and then Open run before the loader is handed back, and the
				// block's last expression, the loader variable, is the factory's return value.
				MethodInfo createColumnsMethod = loaderType.GetMethod("CreateColumns");
				expressions.Add(Expression.Call(loaderVariable, createColumnsMethod));
				MethodInfo openMethod = loaderType.GetMethod("Open");
				expressions.Add(Expression.Call(loaderVariable, openMethod));
				expressions.Add(loaderVariable);

				devartOracleLoaderFactory = Expression.Lambda<Func<DbConnection, string, ColumnMapping2[], IDataReader, object>>(Expression.Block(variables, expressions),
					new ParameterExpression[] {connectionParameter, tableNameParameter, mappingsParameter, readerParameter}).Compile();

				// SetValue is resolved by its exact (string, object) signature and wrapped so the
				// caller can pass the loader as object.
				ParameterExpression loaderParameter = Expression.Parameter(typeof(object));
				ParameterExpression nameParameter = Expression.Parameter(typeof(string));
				ParameterExpression valueParameter = Expression.Parameter(typeof(object));
				UnaryExpression convertedLoader = Expression.Convert(loaderParameter, loaderType);
				MethodInfo setValueMethod = loaderType.GetMethod("SetValue", new Type[] {typeof(string), typeof(object)});
				devartOracleSetValue = Expression.Lambda<Action<object, string, object>>(Expression.Call(convertedLoader, setValueMethod, nameParameter, valueParameter),
					new ParameterExpression[] {loaderParameter, nameParameter, valueParameter}).Compile();

				ParameterExpression rowLoaderParameter = Expression.Parameter(typeof(object));
				UnaryExpression convertedRowLoader = Expression.Convert(rowLoaderParameter, loaderType);
				// An empty type array selects the parameterless NextRow overload.
				MethodInfo nextRowMethod = loaderType.GetMethod("NextRow", new Type[0]);
				devartOracleNextRow = Expression.Lambda<Action<object>>(Expression.Call(convertedRowLoader, nextRowMethod),
					new ParameterExpression[] {rowLoaderParameter}).Compile();
			}

			// The using block disposes the loader even if reading or a SetValue call throws.
			IDisposable loader = (IDisposable)devartOracleLoaderFactory.Invoke(connection, tableName, mappings, reader);
			using (loader) {
				while (reader.Read()) {
					for (int index = 0; index < mappings.Length; index++) {
						ColumnMapping2 mapping = mappings[index];
						// Values are read by mapping position, not by name, so the reader must
						// present its columns in mapping order.
						object value = reader.GetValue(index);
						// A Guid is sent as the 16 bytes that Guid.ToByteArray returns rather than
						// as a Guid object.
						if (value is Guid) {
							Guid guid = (Guid)value;
							value = guid.ToByteArray();
						}
						devartOracleSetValue.Invoke(loader, mapping.DestinationColumn.Name, value);
					}
					// NextRow is called once per reader row, after every mapped column has been
					// set.
					devartOracleNextRow.Invoke(loader);
				}
			}
		}

		/// <summary>
		/// Streams the reader through the PostgreSQL loader. Spatial values are turned into text
		/// first, and useEscapedNames picks which form of the destination column name is passed to
		/// SetValue.
		/// </summary>
		public static void ExecutePgSqlLoad(DbConnection connection, string tableName, ColumnMapping2[] mappings, IDataReader reader, bool
			 useEscapedNames) {
			if (pgSqlLoaderFactory == null) {
				Assembly assembly = AssemblyLoader.GetDevartPostgreSqlAssembly();
				Type connectionType = assembly.GetType("Devart.Data.PostgreSql.PgSqlConnection");
				Type loaderType = assembly.GetType("Devart.Data.PostgreSql.PgSqlLoader");

				ParameterExpression connectionParameter = Expression.Parameter(typeof(DbConnection));
				UnaryExpression convertedConnection = Expression.Convert(connectionParameter, connectionType);
				ParameterExpression tableNameParameter = Expression.Parameter(typeof(string));
				ParameterExpression mappingsParameter = Expression.Parameter(typeof(ColumnMapping2[]));
				ParameterExpression readerParameter = Expression.Parameter(typeof(IDataReader));
				List<Expression> expressions = new List<Expression>();
				List<ParameterExpression> variables = new List<ParameterExpression>();

				NewExpression newLoader = Expression.New(loaderType.GetConstructor(new Type[] {typeof(
					string), connectionType}), new Expression[] {tableNameParameter, convertedConnection});
				ParameterExpression loaderVariable = Expression.Parameter(loaderType, "bulkCopy");
				BinaryExpression assignLoader = Expression.Assign(loaderVariable, newLoader);
				expressions.Add(assignLoader);
				variables.Add(loaderVariable);

				MethodInfo createColumnsMethod = loaderType.GetMethod("CreateColumns");
				expressions.Add(Expression.Call(loaderVariable, createColumnsMethod));
				MethodInfo openMethod = loaderType.GetMethod("Open");
				expressions.Add(Expression.Call(loaderVariable, openMethod));
				expressions.Add(loaderVariable);

				pgSqlLoaderFactory = Expression.Lambda<Func<DbConnection, string, ColumnMapping2[], IDataReader, object>>(Expression.Block(variables, expressions),
					new ParameterExpression[] {connectionParameter, tableNameParameter, mappingsParameter, readerParameter}).Compile();

				ParameterExpression loaderParameter = Expression.Parameter(typeof(object));
				ParameterExpression nameParameter = Expression.Parameter(typeof(string));
				ParameterExpression valueParameter = Expression.Parameter(typeof(object));
				UnaryExpression convertedLoader = Expression.Convert(loaderParameter, loaderType);
				MethodInfo setValueMethod = loaderType.GetMethod("SetValue", new Type[] {typeof(string), typeof(object)});
				pgSqlSetValue = Expression.Lambda<Action<object, string, object>>(Expression.Call(convertedLoader, setValueMethod, nameParameter, valueParameter),
					new ParameterExpression[] {loaderParameter, nameParameter, valueParameter}).Compile();

				ParameterExpression rowLoaderParameter = Expression.Parameter(typeof(object));
				UnaryExpression convertedRowLoader = Expression.Convert(rowLoaderParameter, loaderType);
				MethodInfo nextRowMethod = loaderType.GetMethod("NextRow", new Type[0]);
				pgSqlNextRow = Expression.Lambda<Action<object>>(Expression.Call(convertedRowLoader, nextRowMethod),
					new ParameterExpression[] {rowLoaderParameter}).Compile();
			}

			// The loader is created and opened by the compiled factory, in the same way as the
			// Oracle loader.
			IDisposable loader = (IDisposable)pgSqlLoaderFactory.Invoke(connection, tableName, mappings, reader);
			// The AsText lookups are cached per call: the first geometry-named value fixes the
			// method reused for every later geometry-named value, and the same holds for
			// geography.
			MethodInfo geometryAsText = null;
			MethodInfo geographyAsText = null;
			using (loader) {
				while (reader.Read()) {
					for (int index = 0; index < mappings.Length; index++) {
						ColumnMapping2 mapping = mappings[index];
						object value = reader.GetValue(index);
						// The match uses the runtime type name in invariant lower case. Example: a
						// type named MyGeometry becomes "mygeometry" and takes the geometry
						// branch, which is checked before geography.
						string typeName = value.GetType().Name;
						typeName = typeName.ToLower(CultureInfo.InvariantCulture);
						if (typeName.Contains("geometry")) {
							if (geometryAsText == null) {
								geometryAsText = value.GetType().GetMethod("AsText", BindingFlags.Instance | BindingFlags.Public);
							}
							// If the type has no public instance AsText, the value is passed to
							// SetValue unchanged.
							if (geometryAsText != null) {
								value = geometryAsText.Invoke(value, new object[0]);
							}
						} else if (typeName.Contains("geography")) {
							if (geographyAsText == null) {
								geographyAsText = value.GetType().GetMethod("AsText", BindingFlags.Instance | BindingFlags.Public);
							}
							if (geographyAsText != null) {
								value = geographyAsText.Invoke(value, new object[0]);
							}
						}
						// EscapedName comes from the destination column, while the other case uses
						// the mapping's own DestinationName.
						pgSqlSetValue.Invoke(loader, useEscapedNames ? mapping.DestinationColumn.EscapedName : mapping.DestinationName, value);
					}
					pgSqlNextRow.Invoke(loader);
				}
			}
		}

		/// <summary>
		/// Holds the delegates used above, each created lazily from the single Instance and then
		/// reused from its static field.
		/// </summary>
		[Serializable]
		private sealed class CtorFilterCache {
			public static Func<ConstructorInfo, bool> SqlCtorFilter;
			public static Func<ConstructorInfo, bool> LegacySqlCtorFilter;
			public static Func<ConstructorInfo, bool> MySqlCtorFilter;
			public static Func<ConstructorInfo, bool> PgSqlCtorFilter;
			public static Func<ColumnMapping2, ValueAccessor> ColumnMetadataSelector;
			public static readonly CtorFilterCache Instance = new CtorFilterCache();

			/// <summary>
			/// Each filter tests only the parameter count, so the choice relies on the type having
			/// exactly one public constructor of that arity.
			/// </summary>
			internal bool MatchesSqlCtor(ConstructorInfo constructor) {
				return constructor.GetParameters().Length == 3;
			}

			internal bool MatchesLegacySqlCtor(ConstructorInfo constructor) {
				return constructor.GetParameters().Length == 3;
			}

			internal bool MatchesMySqlCtor(ConstructorInfo constructor) {
				return constructor.GetParameters().Length == 2;
			}

			internal bool MatchesPgSqlCtor(ConstructorInfo constructor) {
				return constructor.GetParameters().Length == 3;
			}

			/// <summary>
			/// Used as the selector that turns the mappings into the value accessors handed to the
			/// data reader factory.
			/// </summary>
			internal ValueAccessor SelectSourceColumn(ColumnMapping2 mapping) {
				return mapping.Accessor;
			}
		}
}
