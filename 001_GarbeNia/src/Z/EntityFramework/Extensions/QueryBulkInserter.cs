/*
 * Copies the rows produced by a LINQ query into a database table with one INSERT ... SELECT
 * statement, so the rows are never loaded into memory. PrepareBatchInsert applies the caller's
 * options and detects the provider and its identifier quoting. It then calls ResolveTableName,
 * BuildSelectProjection and BuildInsertCommand in that order, and these share their results
 * through the instance fields (TableName, Entity, ProjectedQuery, OutputAlias, MappedProperties,
 * Command). The provider-generated SELECT is wrapped as a subquery whose columns are renamed to
 * indexed aliases, and the outer select picks them by index so the inserted values line up with
 * the insert column list. Execute and ExecuteAsync then run the prepared command, unless the
 * in-memory path has already saved the rows.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Query;
using Microsoft.EntityFrameworkCore.Storage;
using GarbeNia;

namespace Z.EntityFramework.Extensions
{
    /// <summary>
    /// Holds the state for one insert: PrepareBatchInsert fills the fields, and the later build
    /// steps and Execute read them.
    /// </summary>
    internal class QueryBulkInserter<T>
        where T : class
    {
        /// <summary>
        /// Placeholders in braces are replaced by BuildInsertCommand; {SelectStatement} receives
        /// the whole provider SELECT as a derived table.
        /// </summary>
        internal const string InsertTemplateWithAlias =
            "\r\n-- NOTE: The second select is added since Entity Framework generates the SQL, and we cannot guarantee column orders otherwise.\r\n" +
            "INSERT INTO {TableName} ({InsertColumnNames})\r\n" +
            "SELECT {SelectColumnNames}\r\n" +
            "FROM ({SelectStatement}) AS StagingTable\r\n";

        /// <summary>
        /// Same statement without AS before the derived-table alias; BuildInsertCommand switches to
        /// it only in the Oracle branch where the provider SQL has no " AS \"" alias form.
        /// </summary>
        internal const string InsertTemplate =
            "\r\n-- NOTE: The second select is added since Entity Framework generates the SQL, and we cannot guarantee column orders otherwise.\r\n" +
            "INSERT INTO {TableName} ({InsertColumnNames})\r\n" +
            "SELECT {SelectColumnNames}\r\n" +
            "FROM ({SelectStatement}) StagingTable\r\n";

        public string DatabaseName;
        public DbCommand Command;
        public DbContext Context;
        /// <summary>
        /// True when the selector body is an anonymous type; BuildSelectProjection and
        /// BuildInsertCommand then take the alias path and use member names as column names.
        /// </summary>
        public bool UsesBodyType;
        /// <summary>
        /// Set only when ResolveTableName derived the name from the model, which lets
        /// BuildInsertCommand translate member names into mapped column names through Entity.
        /// </summary>
        public bool TableNameResolved;
        public IQueryable<T> SourceQuery;
        public string SchemaName;
        private Expression<Func<T, object>> Selector;
        public IQueryable<object> ProjectedQuery;
        public string TableName;
        public bool IsSqlServer;
        public IEntityType Entity;
        /// <summary>
        /// Set when the query shape visitor reports a function call, and passed on to
        /// ExecuteNonQueryWithHooks.
        /// </summary>
        public bool IsUnboundedTake;
        public bool IsPostgres;
        public bool IsMySql;
        public bool IsDevartMySql;
        public bool IsPomeloMySql;
        public bool IsMicrotingMySql;
        public bool IsSqlite;
        public bool IsOracle;
        public bool IsDevartOracle;
        /// <summary>
        /// Only the Devart Oracle branch can set this, from the provider's own DisableQuoting
        /// workaround setting; when true, table, column and alias names are emitted unquoted.
        /// </summary>
        public bool IsQuotingDisabled;
        /// <summary>
        /// Marker alias in the provider's quoting, for example " AS [QUARORIX_ALIAS_1]" for SQL
        /// Server; BuildInsertCommand splits the generated SQL on it.
        /// </summary>
        public string AliasTemplate;
        /// <summary>
        /// Text that starts every alias; splitting on it recovers the alias names, and
        /// IdentifierOpenQuote is put back in front of each one.
        /// </summary>
        public string AliasQuoteStart;
        public string IdentifierOpenQuote;
        /// <summary>
        /// {ZZZiZZZ} is replaced by the column's zero-based position, giving each projected column
        /// its own alias.
        /// </summary>
        public string AliasIndexTemplate;
        /// <summary>
        /// Set by BuildProjectionExpression; BuildInsertCommand then takes column names from
        /// MappedProperties in the same order as the nested projection.
        /// </summary>
        public bool IsProjectionRebuilt;
        public List<IProperty> MappedProperties;
        public Type TableType;
        /// <summary>
        /// Set only by the in-memory path; Execute returns it without running any SQL, since
        /// Command stays unbuilt in that case.
        /// </summary>
        public int? PrecomputedRowCount;

        /// <summary>
        /// Name returned by the alias helpers; its column is cut out of the generated SQL before
        /// the insert is built.
        /// </summary>
        internal string OutputAlias;

        /// <summary>
        /// Prepares the command, lets the Executing callback see it, then runs it and returns the
        /// count of affected rows.
        /// </summary>
        public int Execute(IQueryable<T> query, Action<BatchInsert<T>> batchInsertBuilder)
        {
            var batchInsert = PrepareBatchInsert(query, batchInsertBuilder);

            // The in-memory path has already saved the entities and returned before
            // BuildInsertCommand, so there is no command to run.
            if (PrecomputedRowCount.HasValue)
            {
                return PrecomputedRowCount.Value;
            }

            // EXECUTING ACTION
            if (batchInsert.Executing != null)
            {
                // Called after the text and parameters are set, so the callback sees the final
                // command before it runs.
                batchInsert.Executing(Command);
            }

            return BulkOperationExtensions.ExecuteNonQueryWithHooks(Context, Command, IsUnboundedTake);
        }

        /// <summary>
        /// Same flow as Execute, except that the Executing callback runs synchronously and only the
        /// final execution is awaited.
        /// </summary>
        public Task<int> ExecuteAsync(IQueryable<T> query, Action<BatchInsert<T>> batchInsertBuilder,
            CancellationToken cancellationToken = default)
        {
            var batchInsert = PrepareBatchInsert(query, batchInsertBuilder);

            if (PrecomputedRowCount.HasValue)
            {
                return Task.FromResult(PrecomputedRowCount.Value);
            }

            // EXECUTING ACTION
            if (batchInsert.Executing != null)
            {
                batchInsert.Executing(Command);
            }

            return BulkOperationExtensions.ExecuteNonQueryWithHooksAsync(Context, Command, cancellationToken, IsUnboundedTake);
        }

        /// <summary>
        /// Validates the options, handles the in-memory provider directly, otherwise configures
        /// provider quoting and builds Command; returns the options so the callers can reach
        /// Executing.
        /// </summary>
        public BatchInsert<T> PrepareBatchInsert(IQueryable<T> query, Action<BatchInsert<T>> batchInsertBuilder)
        {
            var batchInsert = new BatchInsert<T>();

            // INNER query?
            query = PublicMethods.GetInnerForLinqKit(query);

            // The builder may be null; then SelectExpression stays null and the check below
            // throws.
            batchInsertBuilder?.Invoke(batchInsert);

            // TableType selects a mapped entity while TableName names the table directly, so only
            // one of them may be given.
            if (batchInsert.TableType != null && !string.IsNullOrEmpty(batchInsert.TableName))
            {
                throw new Exception("Oops! The 'TableType' cannot be specified when a 'TableName' is already specified.");
            }

            if (batchInsert.SelectExpression == null)
            {
                throw new Exception("Oops! The 'SelectExpression' cannot be null.");
            }

            // ResolveTableName joins these as Database.Schema.Table, so a database name with no
            // schema would leave an empty middle part.
            if (batchInsert.DatabaseName != null && string.IsNullOrEmpty(batchInsert.SchemaName))
            {
                throw new Exception("Oops! The 'SchemaName' must be specified when the database name is specified.");
            }

            var visitor = new QueryShapeVisitor();
            visitor.Visit(query.Expression);

            if (visitor.HasTakeWithoutSkip)
            {
                // Appends Take(int.MaxValue) when the visitor finds a Take with no Skip; the
                // earlier, smaller Take still limits the rows.
                query = query.Take(int.MaxValue);
            }

            if (visitor.HasFunctionCall)
            {
                IsUnboundedTake = true;
            }

            SourceQuery = query;
            DatabaseName = batchInsert.DatabaseName;
            SchemaName = batchInsert.SchemaName;
            TableName = batchInsert.TableName;
            Selector = batchInsert.SelectExpression;
            TableType = batchInsert.TableType;

            // No SQL is generated here: the projected objects are materialized, attached as Added
            // and saved through an operation context created from the query's DbContext.
            if (QueryExtensions.IsUsingInMemoryDatabase(query, "InsertFromQuery"))
            {
                var context = EFCoreConfig.CreateOperationContext(QueryExtensions.GetDbContext(query), new BulkOperation());
                var entities = query.AsNoTracking()
                    .Select(batchInsert.SelectExpression)
                    .ToList();

                // The unsupported-option check runs only when rows exist, so an empty result
                // ignores the options and records a count of zero.
                if (entities.Count > 0)
                {
                    var isSameTable = batchInsert.TableType == null || batchInsert.TableType == typeof(T);

                    if (!isSameTable || !string.IsNullOrEmpty(batchInsert.TableName) || !string.IsNullOrEmpty(batchInsert.SchemaName) || !string.IsNullOrEmpty(batchInsert.DatabaseName))
                    {
                        throw new Exception("Oops! This scenario is not yet support for InsertFromQuery + InMemory.");
                    }
                }

                foreach (var entity in entities)
                {
                    // Marking each entity Added makes SaveChanges insert it, even if the
                    // projection copied key values.
                    context.Attach(entity).State = EntityState.Added;
                }

                context.SaveChanges();

                PrecomputedRowCount = entities.Count;
                return batchInsert;
            }

            Context = QueryExtensions.GetDbContext(query);

            // An anonymous body type cannot be a mapped entity, so it decides both the table
            // lookup and the projection path taken later.
            UsesBodyType = ObjectExtensions.IsAnonymousType(batchInsert.SelectExpression.Body.Type);

            // The provider is identified by the assembly name of its IDatabaseCreator service;
            // each branch sets the provider flag and the four alias strings in that provider's
            // identifier quoting.
            var providerAssembly = Context.Database.GetService<IDatabaseCreator>().GetType().GetTypeInfo().Assembly;
            var databaseCreatorName = providerAssembly.GetName().Name;

            if (databaseCreatorName == "Microsoft.EntityFrameworkCore.SqlServer")
            {
                IsSqlServer = true;
                AliasTemplate = " AS [QUARORIX_ALIAS_1]";
                AliasIndexTemplate = " AS [QUARORIX_ALIAS_1_{ZZZiZZZ}]";
                AliasQuoteStart = " AS [";
                IdentifierOpenQuote = "[";
            }
            else if (databaseCreatorName == "Npgsql.EntityFrameworkCore.PostgreSQL")
            {
                IsPostgres = true;
                AliasTemplate = " AS \"QUARORIX_ALIAS_1\"";
                AliasIndexTemplate = " AS \"QUARORIX_ALIAS_1_{ZZZiZZZ}\"";
                AliasQuoteStart = " AS \"";
                IdentifierOpenQuote = "\"";
            }
            else if (databaseCreatorName == "MySql.Data.EntityFrameworkCore" ||
                databaseCreatorName == "MySql.EntityFrameworkCore")
            {
                IsMySql = true;
                AliasTemplate = " AS `QUARORIX_ALIAS_1`";
                AliasIndexTemplate = " AS `QUARORIX_ALIAS_1_{ZZZiZZZ}`";
                AliasQuoteStart = " AS `";
                IdentifierOpenQuote = "`";
            }
            else if (databaseCreatorName == "Pomelo.EntityFrameworkCore.MySql")
            {
                IsPomeloMySql = true;
                AliasTemplate = " AS `QUARORIX_ALIAS_1`";
                AliasIndexTemplate = " AS `QUARORIX_ALIAS_1_{ZZZiZZZ}`";
                AliasQuoteStart = " AS `";
                IdentifierOpenQuote = "`";
            }
            else if (databaseCreatorName == "Microting.EntityFrameworkCore.MySql")
            {
                IsMicrotingMySql = true;
                AliasTemplate = " AS `QUARORIX_ALIAS_1`";
                AliasIndexTemplate = " AS `QUARORIX_ALIAS_1_{ZZZiZZZ}`";
                AliasQuoteStart = " AS `";
                IdentifierOpenQuote = "`";
            }
            else if (databaseCreatorName == "Microsoft.EntityFrameworkCore.Sqlite")
            {
                IsSqlite = true;
                AliasTemplate = " AS \"QUARORIX_ALIAS_1\"";
                AliasIndexTemplate = " AS \"QUARORIX_ALIAS_1_{ZZZiZZZ}\"";
                AliasQuoteStart = " AS \"";
                IdentifierOpenQuote = "\"";
            }
            else if (databaseCreatorName == "Oracle.EntityFrameworkCore")
            {
                IsOracle = true;
                AliasTemplate = " AS \"QUARORIX_ALIAS_1\"";
                AliasIndexTemplate = " AS \"QUARORIX_ALIAS_1_{ZZZiZZZ}\"";
                AliasQuoteStart = " AS \"";
                IdentifierOpenQuote = "\"";
            }
            else if (databaseCreatorName == "Devart.Data.Oracle.Entity.EFCore")
            {
                IsDevartOracle = true;
                // The configuration type is looked up by reflection; if the provider assembly
                // lacks it, IsQuotingDisabled stays false and quoted aliases are used.
                var oracleEntityProviderConfigType =
                    providerAssembly.GetType("Devart.Data.Oracle.Entity.Configuration.OracleEntityProviderConfig");
                if (oracleEntityProviderConfigType != null)
                {
                    // WORKAROUND for Oracle
                    var oracleEntityProviderConfigInstance =
                        oracleEntityProviderConfigType.GetProperty("Instance", BindingFlags.Static | BindingFlags.Public)
                            .GetValue(oracleEntityProviderConfigType);

                    // Instance and Workarounds.DisableQuoting are read dynamically because the
                    // provider types are not referenced at compile time.
                    dynamic wt = oracleEntityProviderConfigInstance;
                    IsQuotingDisabled = (bool)wt.Workarounds.DisableQuoting;
                }

                if (IsQuotingDisabled)
                {
                    AliasTemplate = " AS QUARORIX_ALIAS_1";
                    AliasIndexTemplate = " AS QUARORIX_ALIAS_1_{ZZZiZZZ}";
                    AliasQuoteStart = " AS ";
                    IdentifierOpenQuote = "";
                }
                else
                {
                    AliasTemplate = " AS \"QUARORIX_ALIAS_1\"";
                    AliasIndexTemplate = " AS \"QUARORIX_ALIAS_1_{ZZZiZZZ}\"";
                    AliasQuoteStart = " AS \"";
                    IdentifierOpenQuote = "\"";
                }
            }
            else if (databaseCreatorName == "Devart.Data.MySql.Entity.EFCore")
            {
                IsDevartMySql = true;
                AliasTemplate = " AS `QUARORIX_ALIAS_1`";
                AliasIndexTemplate = " AS `QUARORIX_ALIAS_1_{ZZZiZZZ}`";
                AliasQuoteStart = " AS `";
                IdentifierOpenQuote = "`";
            }
            else
            {
                // Any other provider is rejected, since the alias strings that the SQL rewriting
                // depends on would be unset.
                throw new Exception(string.Format(ExceptionMessage.AutomaticAliasNotYetSupported, databaseCreatorName));
            }

            // INIT query
            ResolveTableName();
            BuildSelectProjection();
            BuildInsertCommand();

            return batchInsert;
        }

        /// <summary>
        /// Produces the fully qualified, provider-quoted target table name, either from the model
        /// or from a caller-supplied name.
        /// </summary>
        public void ResolveTableName()
        {
            if (string.IsNullOrEmpty(TableName))
            {
                Type entityClrType;

                if (TableType == null)
                {
                    // Anonymous projections insert into T's own table; otherwise the selector's
                    // result type picks it, so x => new Archive { ... } targets Archive's table.
                    entityClrType = UsesBodyType ? typeof(T) : Selector.Body.Type;
                }
                else
                {
                    entityClrType = TableType;
                }

                Entity = Context.Model.ToZInfo().FindEntityType(entityClrType);

                if (Entity == null)
                {
                    //compiled model
                    var nameSpace = typeof(T).FullName.Replace(typeof(T).Name, "");
                    // Fallback lookup by name: T's namespace prefix plus the target's simple name,
                    // e.g. T = Shop.Order and target Archive give "Shop.Archive".
                    Entity = Context.Model.GetEntityTypes().FirstOrDefault(q => q.Name == nameSpace + entityClrType.Name);
                }

                var entityType = Entity.ToZInfo();

                // DatabaseName/SchemaName is not null?
                if (!string.IsNullOrEmpty(DatabaseName) || !string.IsNullOrEmpty(SchemaName))
                {
                    if (!string.IsNullOrEmpty(DatabaseName))
                    {
                        TableName = DatabaseName + "." + SchemaName + ".";
                    }
                    else
                    {
                        TableName = SchemaName + ".";
                    }

                    if (IsSqlServer)
                    {
                        // Example: SchemaName "dbo" and table "Archive" give "dbo.[Archive]";
                        // adding DatabaseName "Db" gives "Db.dbo.[Archive]".
                        TableName = TableName + "[" + entityType.TableName + "]";
                    }
                    else if (IsPostgres)
                    {
                        TableName = TableName + "\"" + entityType.TableName + "\"";
                    }
                    else if (IsPomeloMySql || IsMySql || IsDevartMySql || IsMicrotingMySql)
                    {
                        TableName = TableName + "`" + entityType.TableName + "`";
                    }
                    else if (IsSqlite)
                    {
                        TableName = TableName + "\"" + entityType.TableName + "\"";
                    }
                    else if (IsOracle || IsDevartOracle)
                    {
                        if (IsQuotingDisabled)
                        {
                            TableName += entityType.TableName;
                        }
                        else
                        {
                            TableName = TableName + "\"" + entityType.TableName + "\"";
                        }
                    }
                }
                else
                {
                    // Without explicit names the model's schema is used where the provider has
                    // one; the MySQL and SQLite branches emit the table name alone.
                    if (IsSqlServer)
                    {
                        TableName = !string.IsNullOrEmpty(entityType.SchemaName)
                            ? $"[{entityType.SchemaName}].[{entityType.TableName}]"
                            : $"[{entityType.TableName}]";
                    }
                    else if (IsPostgres)
                    {
                        TableName = !string.IsNullOrEmpty(entityType.SchemaName)
                            ? $@"""{entityType.SchemaName}"".""{entityType.TableName}"""
                            : $@"""{entityType.TableName}""";
                    }
                    else if (IsPomeloMySql || IsMySql || IsDevartMySql || IsMicrotingMySql)
                    {
                        TableName = $"`{entityType.TableName}`";
                    }
                    else if (IsSqlite)
                    {
                        TableName = $@"""{entityType.TableName}""";
                    }
                    else if (IsOracle || IsDevartOracle)
                    {
                        if (IsQuotingDisabled)
                        {
                            TableName = string.IsNullOrEmpty(entityType.SchemaName) ? entityType.TableName : $"{entityType.SchemaName}.{entityType.TableName}";
                        }
                        else
                        {
                            TableName = !string.IsNullOrEmpty(entityType.SchemaName)
                                ? $@"""{entityType.SchemaName}"".""{entityType.TableName}"""
                                : $@"""{entityType.TableName}""";
                        }
                    }
                }

                // Guards against an empty table name before the flag below is set.
                if (string.IsNullOrEmpty(TableName))
                {
                    throw new Exception("Oops! the table name cannot be null or empty.");
                }

                // Tells BuildInsertCommand that Entity is set and can map member names to column
                // names.
                TableNameResolved = true;
            }
            else
            {
                // Add quote if needed
                if (IsPostgres)
                {
                    if (!TableName.Trim().StartsWith(@"""")) // not quoted yet
                    {
                        // A name with a dot is treated as already qualified and left alone, so
                        // "Orders" becomes "\"Orders\"" while "sales.Orders" is unchanged.
                        if (TableName.Contains(".") == false) // [database].[schema].[table]
                        {
                            TableName = "\"" + TableName + "\"";
                        }
                    }

                    if (string.IsNullOrEmpty(SchemaName) == false)
                    {
                        if (!SchemaName.Trim().StartsWith(@"""")) // not quoted yet
                        {
                            if (SchemaName.Contains(".") == false) // [database].[schema].[table]
                            {
                                SchemaName = "\"" + SchemaName + "\"";
                            }
                        }
                    }
                }

                // We already have a database?
                if (!string.IsNullOrEmpty(DatabaseName))
                {
                    // Example: "Db", "dbo" and "Orders" become "Db.dbo.Orders"; PrepareBatchInsert
                    // has already required SchemaName whenever DatabaseName is set.
                    TableName = DatabaseName + "." + SchemaName + "." + TableName;
                    return;
                }

                if (!string.IsNullOrEmpty(SchemaName))
                {
                    TableName = SchemaName + "." + TableName;
                }
            }
        }

        /// <summary>
        /// Chooses how the source query is projected, which also decides where BuildInsertCommand
        /// gets its column names.
        /// </summary>
        public void BuildSelectProjection()
        {
            if (UsesBodyType)
            {
                // Item1 is the rewritten selector that the query is projected with; Item2 is the
                // alias whose column BuildInsertCommand removes from the SQL.
                var result = LinqExtensions.GetAlias(Selector);
                OutputAlias = result.Item2;
                ProjectedQuery = SourceQuery.Select(result.Item1);
                return;
            }

            // x => x, or a member-init of a concrete class, is replaced by a projection of every
            // insertable mapped property; any other body uses the member-init alias helper.
            if (Selector.Body.NodeType == ExpressionType.Parameter ||
                Selector.Body is MemberInitExpression && Selector.Body.Type.IsClass && Selector.Body.Type != typeof(object))
            {
                var selector = BuildProjectionExpression(Selector);
                ProjectedQuery = SourceQuery.Select(selector);
                return;
            }

            var expandedResult = LinqExtensions.GetMemberInitAlias(Selector);
            OutputAlias = expandedResult.Item2;
            ProjectedQuery = SourceQuery.Select(expandedResult.Item1);
        }

        /// <summary>
        /// Builds a selector that yields all non-generated mapped properties of T as nested generic
        /// pairs, so any number of columns can be projected.
        /// </summary>
        public Expression<Func<T, object>> BuildProjectionExpression(Expression<Func<T, object>> selector)
        {
            IEntityType entity = null;
            var currentType = typeof(T);
            // Walks up the base types so that a T that is not mapped itself can still use a mapped
            // base class.
            while (currentType != null && entity == null)
            {
                entity = Context.Model.ToZInfo().FindEntityType(currentType);
                currentType = currentType.BaseType;
            }

            if (entity == null)
            {
                throw new Exception("No entity type has been found in the model for: '" + typeof(T).FullName + "'");
            }

            // Properties the store generates on add or on add-or-update are left out, so the
            // insert does not supply values for them.
            MappedProperties = entity.ToZInfo().PropertiesWithDerivedFalse
                .Where(p => (p.ValueGenerated != ValueGenerated.OnAdd)
                && (p.ValueGenerated != ValueGenerated.OnAddOrUpdate)).ToList();

            var parameter = selector.Parameters[0];

            // Each binding carries T's PropertyInfo, for the pair's generic arguments, and the
            // x.Property access expression.
            List<MemberAssignment> list = MappedProperties.Select(property =>
            {
                // access the property x.Description in x => x.Description
                var propertyInfo = typeof(T).GetProperty(BulkOperationExtensions2.GetPropertyPath(property, false));
                var memberXProperty = Expression.Property(parameter, propertyInfo);

                // create association x.Description
                return Expression.Bind(propertyInfo, memberXProperty);
            }).ToList();

            var resultType2 = LinqExtensions.GenericPairTemplate.GetType().GetGenericTypeDefinition();

            // Reversing makes the nesting follow the original order: properties A, B, C become C,
            // B, A; step 1 builds Pair(B, C) and step 2 builds Pair(A, Pair(B, C)).
            list.Reverse();

            Expression expr = null;

            // create the new expression with all the associations
            for (int ii = 1; ii < list.Count; ii++)
            {
                if (ii == 1)
                {
                    var firstArgGenericType = resultType2.MakeGenericType(new[] { ((PropertyInfo)list[ii].Member).PropertyType, ((PropertyInfo)list[ii - 1].Member).PropertyType });
                    expr = Expression.New(firstArgGenericType.GetConstructors()[0],
                        new List<Expression>
                        {
                            list[ii].Expression,
                            list[ii - 1].Expression,
                        },
                        new List<MemberInfo>
                        {
                            firstArgGenericType.GetProperties()[0],
                            firstArgGenericType.GetProperties()[1]
                        });
                    continue;
                }

                var nextGenericType = resultType2.MakeGenericType(new[] { ((PropertyInfo)list[ii].Member).PropertyType, expr.Type });
                expr = Expression.New(nextGenericType.GetConstructors()[0],
                    new List<Expression>
                    {
                        list[ii].Expression,
                        expr,
                    },
                    new List<MemberInfo>
                    {
                        nextGenericType.GetProperties()[0],
                        nextGenericType.GetProperties()[1]
                    });
            }

            var lambda = Expression.Lambda<Func<T, object>>(expr, selector.Parameters[0]);
            // BuildInsertCommand relies on this flag to read column names from MappedProperties,
            // which has the same order as the nesting.
            IsProjectionRebuilt = true;
            return lambda;
        }

        /// <summary>
        /// Turns the projected query's SQL into INSERT INTO table (columns) SELECT aliases FROM
        /// (provider SQL), then creates the command and copies the query parameters onto it.
        /// </summary>
        public void BuildInsertCommand()
        {
            var template = InsertTemplateWithAlias;
            var selectColumnNames = new List<string>();
            string selectColumns2 = "";
            var isAliasRewritten = false;

            // The query context is kept so its parameter values can be applied to the new command
            // at the end.
            var relationalCommand = ProjectedQuery.GetRelationalCommand(out RelationalQueryContext queryContext);
            var sql = relationalCommand.CommandText;

            if (OutputAlias != null)
            {
                // If the Oracle SQL has no " AS \"" aliases, the no-AS form is used; the split
                // marker then includes the QUARORIX_ALIAS_ prefix so it cannot match other quoted
                // identifiers.
                if (IsOracle && sql.IndexOf(AliasQuoteStart) == -1)
                {
                    AliasTemplate = " \"QUARORIX_ALIAS_1\"";
                    AliasIndexTemplate = " \"QUARORIX_ALIAS_1_{ZZZiZZZ}\"";
                    AliasQuoteStart = " \"QUARORIX_ALIAS_";
                    IdentifierOpenQuote = "\"";
                    isAliasRewritten = true;
                    template = InsertTemplate;
                }

                // Removes the OutputAlias column, from the last comma before its alias through the
                // end of the alias. For example "[a].[Id] AS [Q], [a].[Name] AS [Out] FROM"
                // becomes "[a].[Id] AS [Q] FROM", with Out as OutputAlias and Q standing for the
                // marker alias.
                string originalEntityAlias = AliasTemplate.Replace("QUARORIX_ALIAS_1", OutputAlias);
                var indexStartDiscard = sql.IndexOf(originalEntityAlias);
                var indexEndDiscard = sql.Substring(0, indexStartDiscard).LastIndexOf(",");
                sql = sql.Substring(0, indexEndDiscard) + sql.Substring(indexStartDiscard + originalEntityAlias.Length, sql.Length - (indexStartDiscard + originalEntityAlias.Length));
            }

            // Get destination column name
            var properties = BulkOperationExtensions.GetProjectionColumns(ProjectedQuery, OutputAlias);

            // Get source column name
            if (UsesBodyType)
            {
                // For anonymous projections the member names, expanded through the constructor
                // arguments, become the insert column names, so they must match the destination
                // columns.
                var newExpression = Selector.Body as NewExpression;

                var arguments = new List<LinqExtensions.ExpandedArgument>();
                LinqExtensions.AppendExpandedConstructorArguments(arguments, newExpression.Members.ToList(), newExpression.Arguments.ToList());

                selectColumnNames = arguments
                    .Select(c => c.Member.Name)
                    .ToList();
            }
            else
            {
                // The names come from the model in MappedProperties order, matching the pair
                // nesting built by BuildProjectionExpression.
                if (IsProjectionRebuilt)
                {
                    var array = new List<string>();
                    foreach (var property in MappedProperties)
                    {
                        var entityTypeProperty = property.ToZInfo();
                        array.Add(entityTypeProperty.ColumnName(entityTypeProperty.EscapeCharacter));
                    }

                    selectColumnNames = array;
                }
                else
                {
                    var selectColumns = (Selector.Body as MemberInitExpression).Bindings.Select(b => b.Member)
                        .ToList();
                    // With a model-resolved table each bound member is mapped to its column name;
                    // with a caller-supplied table the member names are used as column names
                    // directly.
                    if (TableNameResolved)
                    {
                        var array = new List<string>();
                        foreach (var property in selectColumns.Select(c => Entity.FindProperty(c.Name)).ToList())
                        {
                            var entityTypeProperty = property.ToZInfo();
                            array.Add(entityTypeProperty.ColumnName(entityTypeProperty.EscapeCharacter));
                        }

                        selectColumnNames = array;
                    }
                    else
                    {
                        selectColumnNames = selectColumns.Select(x => x.Name).ToList();
                    }
                }
            }

            // Splitting on AliasTemplate and re-joining with an indexed alias gives each projected
            // column a distinct name. Three columns that each carry " AS [QUARORIX_ALIAS_1]"
            // become QUARORIX_ALIAS_1_0, _1_0... in order _0, _1 and _2. The text after the last
            // match keeps no alias.
            var arrayList = sql.Split(new[] { AliasTemplate }, StringSplitOptions.RemoveEmptyEntries);
            StringBuilder buffer = new StringBuilder();
            for (int ii = 0; ii < arrayList.Length; ii++)
            {
                buffer.Append(arrayList[ii]);

                // Don't add an 'as' to the last column
                if (ii < arrayList.Length - 1)
                {
                    buffer.Append(AliasIndexTemplate.Replace("{ZZZiZZZ}", ii.ToString()));
                }
            }

            sql = buffer.ToString();

            // Multiple aliases?
            var columns = sql.Split(new[] { AliasQuoteStart }, StringSplitOptions.None).Skip(1).ToList();

            var selectColumnNames2 = columns.Select(i =>
            {
                // The alias ends at the first space or line break. For "QUARORIX_ALIAS_1_0], [b]"
                // the space is at 20, and Substring(0, 19) drops the comma; the +1 on a line-break
                // index offsets that minus one, so nothing is cut before a line break.
                int indexOfStatementEnds = i.IndexOf(' ');
                int indexOfNewLine = i.IndexOf(Environment.NewLine);

                if (indexOfNewLine != -1)
                {
                    indexOfStatementEnds = Math.Min(indexOfStatementEnds, indexOfNewLine + 1);
                }

                string alias = null;

                if (indexOfStatementEnds > -1)
                {
                    // found a statement end
                    alias = IdentifierOpenQuote + i.Substring(0, indexOfStatementEnds - 1).Trim();

                    // When the Oracle alias form was rewritten, AliasQuoteStart already holds the
                    // "QUARORIX_ALIAS_" prefix. The prefix is therefore missing from the split
                    // text and is re-inserted after the quote.
                    if (isAliasRewritten)
                    {
                        alias = alias.Substring(0, 1) + "QUARORIX_ALIAS_" + alias.Substring(1, alias.Length - 1);
                    }
                }

                return alias;
            }).ToList();

            // The loop walks a copy because items are removed from the list. Only the generated
            // QUARORIX aliases are kept, so entries from other " AS " occurrences cannot shift the
            // column indexes.
            foreach (var value in selectColumnNames2.ToList())
            {
                if (value == null || !value.Contains("QUARORIX"))
                {
                    selectColumnNames2.Remove(value);
                }
            }

            // The outer select list follows the projection columns, e.g. ColumnIndex values 2 and
            // 0 give "[QUARORIX_ALIAS_1_2], [QUARORIX_ALIAS_1_0]". The values pair with the insert
            // columns by position.
            selectColumns2 = string.Join(", ", properties.Select(c => selectColumnNames2[c.ColumnIndex]));

            // NOTE: Not exactly like Entity Framework, but it use the index in the select
            // statement to align the column names with the object, also table name do not need delimited.
            string insertColumnNames = "";

            // Insert column names are quoted per provider; the Oracle branch leaves them bare when
            // quoting is disabled, as in ResolveTableName.
            if (IsSqlServer)
            {
                insertColumnNames = string.Join(", ", selectColumnNames.Select(x => "[" + x + "]"));
            }
            else if (IsPostgres)
            {
                insertColumnNames = string.Join(", ", selectColumnNames.Select(x => "\"" + x + "\""));
            }
            else if (IsPomeloMySql || IsMySql || IsDevartMySql || IsMicrotingMySql)
            {
                insertColumnNames = string.Join(", ", selectColumnNames.Select(x => "`" + x + "`"));
            }
            else if (IsSqlite)
            {
                insertColumnNames = string.Join(", ", selectColumnNames.Select(x => "\"" + x + "\""));
            }
            else if (IsOracle || IsDevartOracle)
            {
                if (IsQuotingDisabled)
                {
                    insertColumnNames = string.Join(", ", selectColumnNames);
                }
                else
                {
                    insertColumnNames = string.Join(", ", selectColumnNames.Select(x => "\"" + x + "\""));
                }
            }

            // The rewritten provider SQL becomes the derived table, so its column order no longer
            // matters: the outer select names every value by alias.
            template = template
                .Replace("{TableName}", TableName)
                .Replace("{InsertColumnNames}", insertColumnNames)
                .Replace("{SelectColumnNames}", selectColumns2)
                .Replace("{SelectStatement}", sql);

            // The command is created from the context, and the original query's parameters are
            // applied so the placeholders in the embedded SQL still resolve.
            Command = QueryExtensions.CreateDbCommand(Context);
            Command.CommandText = template;

            // Add command parameter
            BulkOperationExtensions.ApplyParameters(Command, queryContext, relationalCommand.Parameters.ToList(), Context, IsOracle || IsDevartOracle, IsPostgres);
        }
    }
}
