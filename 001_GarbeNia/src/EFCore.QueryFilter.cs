/*
 * Finds which items of an in-memory list match an entity query, by copying the items to the
 * database and joining them with the query's SQL. ExecuteBoost unwraps and checks the query, then
 * calls ConfigProvider, which sets IsPostgreSql. That flag steers CreateCommand, the bulk copy and
 * CommandTextBuilder. CreateCommand turns a placeholder-projected query into a DbCommand. Its text
 * is then wrapped around the bulk-copied rows, and every ZZZ_Index the server returns is added to
 * MatchedIndexes. SourceQuery, BulkCopyItems and ColumnNames or KeySelector must be set before
 * ExecuteBoost runs.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Query;
using Microsoft.EntityFrameworkCore.Storage;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Reflection;
using GarbeNia;
using Z.EntityFramework.Extensions;
using Z.EntityFramework.Plus;

/// <summary>
/// Holds the inputs and results of one filter-list run; the work starts in ExecuteBoost.
/// </summary>
internal class BulkFilterQuery<T> : IDisposable where T : class
{
	public static bool SharedFlag { get; set; }

	public bool KeepOrder { get; set; }

	/// <summary>
	/// Set only by ConfigProvider, so it stays false until ExecuteBoost has run that check; later
	/// steps use it to choose PostgreSQL SQL and parameter handling.
	/// </summary>
	public bool IsPostgreSql;

	public List<object> BulkCopyItems { get; set; }

	public System.Linq.Expressions.LambdaExpression KeySelector { get; set; }

	public List<string> ColumnNames { get; set; }

	public System.Linq.IQueryable<T> SourceQuery { get; set; }

	/// <summary>
	/// ExecuteBoost appends to this list and never clears it, so a second run adds its indexes
	/// after the first run's.
	/// </summary>
	public System.Collections.Generic.List<int> MatchedIndexes { get; set; } = new System.Collections.Generic.List<int>();

	/// <summary>
	/// Drops the input references but keeps MatchedIndexes, so results stay readable after
	/// disposal.
	/// </summary>
	public void Dispose()
	{
		BulkCopyItems = null;
		ColumnNames = null;
		SourceQuery = null;
	}

	/// <summary>
	/// Chooses the builder by IsPostgreSql; the PostgreSQL builder takes neither includeContains
	/// nor viewDefinition.
	/// </summary>
	public string CommandTextBuilder(string schema, string tableName, string tableBulk, System.Collections.Generic.List<string> bulkOutputColumnFull, string command, bool includeTop, bool includeContains, bool containsContainsFilterList, System.Tuple<string, string> viewDefinition)
	{
		if (IsPostgreSql == true)
		{
			return Z.EntityFramework.Plus.WhereBulkContainsBuilder<T>.CommandTextBuilderPostgreSQL(schema, tableName, tableBulk, bulkOutputColumnFull, command, includeTop, false, containsContainsFilterList);
		}
		else
		{
			return Z.EntityFramework.Plus.WhereBulkContainsBuilder<T>.CommandTextBuilderSQL(schema, tableName, tableBulk, bulkOutputColumnFull, command, includeTop, false, includeContains, containsContainsFilterList, viewDefinition);
		}
	}

	/// <summary>
	/// The provider is named by the assembly defining the context's IDatabaseCreator. For example,
	/// the Npgsql assembly sets IsPostgreSql, and the listed MySQL, SQLite and Oracle assemblies
	/// throw. Any other name returns with no change.
	/// </summary>
	public void ConfigProvider(DbContext dbContext)
	{
		bool isMicroting = false, isPomelo = false, isMySql = false, isMicrosoftSqlite = false, isOracle = false, isOracleDevart = false, isMySqlDevart = false;
		System.Reflection.Assembly asm = dbContext.Database.GetService<IDatabaseCreator>().GetType().GetTypeInfo().Assembly;

		var providerName  = asm.GetName().Name;

		switch (providerName)
		{
			case "Npgsql.EntityFrameworkCore.PostgreSQL":
				IsPostgreSql = true;
				break;

			case "MySql.Data.EntityFrameworkCore":
			case "MySql.EntityFrameworkCore":
				isMySql = true;
				break;

			case "Pomelo.EntityFrameworkCore.MySql":
				isPomelo = true;
				break;

			case "Microting.EntityFrameworkCore.MySql":
				isMicroting = true;
				break;

			case "Microsoft.EntityFrameworkCore.Sqlite":
				isMicrosoftSqlite = true;
				break;

			case "Oracle.EntityFrameworkCore":
				isOracle = true;
				break;

			case "Devart.Data.Oracle.Entity.EFCore":
				isOracleDevart = true;
				break;

			case "Devart.Data.MySql.Entity.EFCore":
				isMySqlDevart = true;
				break;
		}

		if (isMicroting == true || isPomelo == true || isMySql == true || isMicrosoftSqlite == true || isOracle == true || isOracleDevart == true || isMySqlDevart == true)
		{
			throw new Exception("Oops! Only SQL Server and ProgreSQL providers is currently supported for `WhereBulkContains` and `WhereBulkNotContainsFilterList` methods.");
		}
	}

	public void ExecuteBoost()
	{
		bool hasQueryHook = false;
		// Unwrapping comes first, so the visitor and all later steps work on the inner query.
		SourceQuery = PublicMethods.GetInnerForLinqKit<T>(SourceQuery);

		QueryMethodVisitor visitor = new QueryMethodVisitor();
		visitor.Visit(SourceQuery.Expression);

		// A TagWith call makes the finished command pass through the query-hook interceptor before
		// it runs.
		if (visitor.TagWithApplied == true)
		{
			hasQueryHook = true;
		}
		// These checks come before any database work, so a rejected query opens no connection and
		// copies no items.
		if (visitor.TakeApplied == true)
		{
			throw new Exception("Oops! You cannot use the LINQ 'Take' method when using the 'WhereBulkContainsFilterList' and 'WhereBulkNotContainsFilterList' features.");
		}
		if (visitor.SkipApplied == true)
		{
			throw new Exception("Oops! You cannot use the LINQ 'Skip' method when using the 'WhereBulkContainsFilterList' and 'WhereBulkNotContainsFilterList' features.");
		}

		SourceQuery.Expression.ToString();
		QueryExtensions.EnsureNotInMemory<T>(SourceQuery, "WhereBulkContainsFilterList/WhereBulkNotContainsFilterList");

		DbContext dbContext = QueryExtensions.GetDbContext<T>(SourceQuery);
		ConfigProvider(dbContext);

		IEntityType entity;
		entity = BulkOperationExtensions2.GetEntityTypeForQuery<T>(dbContext.Model, SourceQuery);
		if (entity == null)
		{
			throw new Exception("Oops! No entity type has been found. You cannot select an anonymous type (or anything that's not an entity type) when using the 'WhereBulkContainsFilterList' or 'WhereBulkNotContainsFilterList' features.");
		}

		// Each row is projected to a constant placeholder string. CreateCommand finds that literal
		// in the generated SQL and swaps it for the bulk table's index column.
		var indexQuery = SourceQuery.Select(x => new { ZZZ_Index = "[ZZZ_Index]" }).Distinct();

		System.Collections.Generic.List<string> bulkColumns = new System.Collections.Generic.List<string>();
		System.Collections.Generic.List<string> outputColumns = new System.Collections.Generic.List<string>();
		// Fills bulkColumns and outputColumns from ColumnNames or KeySelector, for the copy and
		// the join.
		WhereBulkContainsBuilder<T>.ResolveKeyProperties(ColumnNames, KeySelector, bulkColumns, outputColumns, entity, null);

		EntityTypeZInfo entityInfo;
		entityInfo = entity.ToZInfo();

		string schema;
		string tableName;
		// Views are addressed by their view schema and name instead of a table's.
		if ((entityInfo != null) && (entityInfo.IsView == true))
		{
			schema = entity.GetViewSchema();
			tableName = entity.GetViewName();
		}
		else
		{
			schema = entity.GetSchema();
			tableName = entity.GetTableName();
		}

		Tuple<string, string> viewDefinition = null;
		// Only temporal tables get a view definition, which is passed on to the SQL Server
		// builder.
		if (entityInfo.HasSystemVersioningTemporalTable == true)
		{
			viewDefinition = entityInfo.ToViewDefinitionInfo(dbContext);
		}

		System.Data.Common.DbCommand command;
		command = CreateCommand(indexQuery, entity);

		// Records whether this method opened the connection, so the finally block closes only a
		// connection it opened and leaves a caller's connection open.
		bool isOpen;
		isOpen = false;
		try
		{
			if (dbContext.Database.GetDbConnection().State != ConnectionState.Open)
			{
				isOpen = true;
				dbContext.Database.OpenConnection();
			}

			System.Text.StringBuilder bulkOutputColumnFull;
			// The copy runs inside the try, so the connection opened above is closed even if
			// copying fails. The returned text names the copied data for the command text.
			bulkOutputColumnFull = WhereBulkContainsBuilder<T>.BulkCopy(dbContext, bulkColumns, BulkCopyItems, typeof(T), 1, !IsPostgreSql);

			// Wraps the rewritten query text with the bulk-table SQL, passing includeTop as true
			// and includeContains as false.
			command.CommandText = CommandTextBuilder(schema, tableName, bulkOutputColumnFull.ToString(), outputColumns, command.CommandText, true, false, true, viewDefinition);

			if (hasQueryHook == true)
			{
				QueryHookCommandInterceptor.InterceptorForAllExecuting(command, dbContext, true, false, false);
			}

			using (DbDataReader dataReader = command.ExecuteReader())
			{
				int index;
				// The column is read by name and as Int32, so the builder's index column must come
				// back as an integer.
				index = dataReader.GetOrdinal("ZZZ_Index");
				while (dataReader.Read())
				{
					MatchedIndexes.Add(dataReader.GetInt32(index));
				}
			}
		}
		finally
		{
			if (isOpen == true && dbContext.Database.GetDbConnection().State != ConnectionState.Closed)
			{
				dbContext.Database.CloseConnection();
			}
		}

	}

	/// <summary>
	/// Takes EF's relational command for the query, rewrites the placeholder projection and copies
	/// each parameter, converting values, into a new DbCommand.
	/// </summary>
	public System.Data.Common.DbCommand CreateCommand<TCommand>(System.Linq.IQueryable<TCommand> query, Microsoft.EntityFrameworkCore.Metadata.IEntityType entity) where TCommand : class
	{
		System.Reflection.MethodInfo method = null;
		object methodTarget = null;
		object value = null;
		string name = null;
		Microsoft.EntityFrameworkCore.DbContext ctx;
		ctx = QueryExtensions.GetDbContext<TCommand>(query);

		bool isPostgreSql;
		isPostgreSql = IsPostgreSql;

		bool isNotPostgreSql;
		isNotPostgreSql = !isPostgreSql;

		Microsoft.EntityFrameworkCore.Query.RelationalQueryContext queryContext;
		Microsoft.EntityFrameworkCore.Storage.IRelationalCommand rc = QueryExtensions.GetRelationalCommand(query, out queryContext);
		string sqlLog = rc.CommandText;
		System.Data.Common.DbCommand cmd;
		cmd = QueryExtensions.CreateDbCommand(QueryExtensions.GetDbContext<TCommand>(query));

		// SQL Server output contains N'[ZZZ_Index]' AS [ZZZ_Index], which becomes
		// [ZZZ_Index_FilterList] AS [ZZZ_Index]. PostgreSQL's form includes DISTINCT, which is
		// dropped with the literal. If neither text is found, the query is refused.
		if (sqlLog.IndexOf("N'[ZZZ_Index]' AS [ZZZ_Index]") != -1)
		{
			sqlLog = sqlLog.Replace("N'[ZZZ_Index]' AS [ZZZ_Index]", "[ZZZ_Index_FilterList] AS [ZZZ_Index]");
		}
		else if (sqlLog.IndexOf("DISTINCT '[ZZZ_Index]' AS \"ZZZ_Index\"") != -1)
		{
			sqlLog = sqlLog.Replace("DISTINCT '[ZZZ_Index]' AS \"ZZZ_Index\"", "\"ZZZ_Index_FilterList\" AS \"ZZZ_Index\"");
		}
		else
		{
			throw new Exception("Oops! The `WhereBulkContainsFilterList` or `WhereBulkNotContainsFilterList` features created an invalid query. " + GarbeNia.ExceptionMessage.PleaseReportTheIssue6());
		}

		cmd.CommandText = sqlLog;

		foreach (Microsoft.EntityFrameworkCore.Storage.IRelationalParameter parameter in rc.Parameters)
		{
			var (met, target) = QueryExtensions.GetValueConverter(parameter);
			method = met;
			methodTarget = target;

			name = Z.EntityFramework.Extensions.PublicExtensions.GetParameterName(parameter);

			// Values are looked up by invariant name. Names starting with __ef_filter come from
			// global query filters, and a missing one gets its own message.
			if (!queryContext.Parameters.TryGetValue(parameter.InvariantName, out value))
			{
				if (parameter.InvariantName.StartsWith("__ef_filter"))
				{
					throw new Exception("Please use 'IgnoreQueryFilters()'. The HasQueryFilter is not yet supported.");
				}

				throw new Exception("The following parameter could not be found: " + parameter);
			}

			System.Data.Common.DbParameter dbParameter;
			dbParameter = cmd.CreateParameter();
			QueryExtensions.ConfigureParameter(dbParameter, parameter, value, name, ctx, false, isPostgreSql);

			// HierarchyId values are adapted only for non-PostgreSQL providers.
			if (isNotPostgreSql == true)
			{
				if (dbParameter.Value != null)
				{
					if (dbParameter.Value.GetType().Name == "HierarchyId")
					{
						var valueType = dbParameter.Value.GetType();

						// The HierarchyId type is told apart by its defining assembly. The
						// abstractions package's value is converted, and any other value keeps its
						// object and gets the HierarchyId UDT type.
						if (valueType.FullName == "Microsoft.EntityFrameworkCore.HierarchyId" && valueType.Assembly.FullName.Contains("EntityFrameworkCore.SqlServer.HierarchyId.Abstractions"))
						{
							dbParameter.Value = PropertyZInfo.CreateHierarchyId(dbParameter.Value, valueType);
						}
						else if (valueType.FullName == "Microsoft.EntityFrameworkCore.HierarchyId")
						{
							BulkOperation bulkOperation = new BulkOperation()
							{
								Connection = ctx.Database.GetDbConnection()
							};

							ParameterBinding.SetUdtType(dbParameter, "HierarchyId");
						}
					}
				}
			}

			// The EF value converter runs on the value as it stands after the HierarchyId step.
			if (method != null)
			{
				dbParameter.Value = method.Invoke(methodTarget, new[] { dbParameter.Value });
			}

			Type type;
			// For PostgreSQL an enum value becomes its underlying type; for example, an int-backed
			// enum member is sent as its int value.
			if (isPostgreSql == true && dbParameter.Value != null)
			{
				// A null parameter value is left as it is.
				type = dbParameter.Value.GetType();
				if (type.IsEnum)
				{
					Type underlyingEnumType;
					underlyingEnumType = Enum.GetUnderlyingType(type);
					dbParameter.Value = Convert.ChangeType(dbParameter.Value, underlyingEnumType);
				}
			}

			cmd.Parameters.Add(dbParameter);
		}

		return cmd;
	}
}
