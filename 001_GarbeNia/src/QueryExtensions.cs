/*
 * Turns EF Core queryables and relational parameters into provider-level objects outside EF Core's
 * normal execution path, reading private EF Core and provider members by name through reflection.
 * GetProviderType identifies the provider from the context. GetSelectExpressionAndCommand runs a
 * queryable through EF Core's compilation stages to get its SelectExpression, IRelationalCommand
 * and executor. CreateDbCommand, ConfigureParameter and AddParameter build commands and parameters
 * that carry the context's transaction, timeout, type mappings and the converter delegate that
 * GetValueConverter returns. For bulk operations, the key-selection methods turn explicit names, a
 * member expression or the key column mappings into a Select over those columns, recording each
 * (column, property) pair in a caller's list.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Query;
using Microsoft.EntityFrameworkCore.Query.Internal;
using Microsoft.EntityFrameworkCore.Query.SqlExpressions;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.EntityFrameworkCore.Storage.Internal;
using GarbeNia;
using Z.EntityFramework.Extensions;

/// <summary>
///     A set of private methods to support the internal implementation of the EF Core extensions methods.
/// </summary>
internal static partial class QueryExtensions
{
    /// <summary>
    /// Builds one provider parameter for an EF Core relational parameter and appends it to
    /// dbCommand. The steps run in a fixed order, and each sees the value the previous one left.
    /// ConfigureParameter sets the name, DbType and value, with null as DBNull. SQL Server
    /// HierarchyId values are then adjusted, and the converter method and delegate, as
    /// GetValueConverter returns them, rewrite the value. Last, PostgreSQL enum values become their
    /// underlying integer.
    /// </summary>
    public static void AddParameter(this DbCommand dbCommand, DbContext context, IRelationalParameter parameter, object? paramValue, string paramName, MethodInfo? zRelationalParamValueConverter, object? zRelationalParamValueConverterInstance, bool isSqlServer, bool isPostgreSql, bool isOracle, bool isDevartOracle)
    {
        // Create the parameter
        var dbParameter = dbCommand.CreateParameter();
        // Oracle and Devart Oracle share one flag, so ConfigureParameter applies the same Oracle
        // type rules to both.
        dbParameter.ConfigureParameter(parameter, paramValue, paramName, context, isOracle | isDevartOracle, isPostgreSql);

        if (isSqlServer)
        {
            // The cheap Name test comes first. Only a value whose type is named HierarchyId
            // reaches the full-name and assembly checks below, which choose between two different
            // handlings.
            if (dbParameter.Value != null && dbParameter.Value.GetType().Name == "HierarchyId")
            {
                Type type = dbParameter.Value.GetType();
                // A HierarchyId from the EntityFrameworkCore.SqlServer.HierarchyId.Abstractions
                // assembly is replaced by the result of PropertyZInfo.HierarchyIdGetLabel. A type
                // with the same full name from any other assembly keeps its value and instead gets
                // the SQL Server UDT type name set on the parameter.
                if (type.FullName == "Microsoft.EntityFrameworkCore.HierarchyId"
                    && type.Assembly.FullName!.Contains("EntityFrameworkCore.SqlServer.HierarchyId.Abstractions"))
                {
                    dbParameter.Value = PropertyZInfo.HierarchyIdGetLabel(dbParameter.Value, type);
                }
                else if (type.FullName == "Microsoft.EntityFrameworkCore.HierarchyId")
                {
                    ParameterBinding.SetUdtType(dbParameter, "HierarchyId");
                }
            }
        }

        // The converter runs on dbParameter.Value as ConfigureParameter left it. It may therefore
        // receive DBNull.Value, or a Guid already turned into a byte array for Oracle.
        if (zRelationalParamValueConverter != null)
        {
            try
            {
                // The delegate's Invoke method is called through reflection, with the delegate as
                // target and the current value as the single argument.
                dbParameter.Value = zRelationalParamValueConverter.Invoke(zRelationalParamValueConverterInstance, new [] { dbParameter.Value });
            }
            catch (Exception)
            {
                // If the converter throws and the value is a lazy LINQ Select iterator, the
                // iterator is materialized into a List and used as the value. The converter is not
                // called again on that list. Any other failure, or a failed ToList, rethrows the
                // converter's original exception.
                bool hasBeenConverted = false;
                if (dbParameter.Value != null)
                {
                    Type type = dbParameter.Value.GetType();
                    // Select iterators are internal types, so they are recognized by a full-name
                    // prefix and a name containing Iterator rather than by a type test.
                    if (type.FullName!.StartsWith("System.Linq.Enumerable+Select")
                        && type.Name.Contains("Iterator"))
                    {
                        try
                        {
                            // The dynamic cast lets Enumerable.ToList bind to the iterator's
                            // runtime element type. The result is a List of that element type, not
                            // a List of object.
                            dbParameter.Value = Enumerable.ToList((dynamic)dbParameter.Value);
                            hasBeenConverted = true;
                        }
                        catch
                        {
                        }
                    }
                }

                if (!hasBeenConverted)
                    throw;
            }
        }

        // Bug fix for PostgreSql (ConvertToProvider with Enum value for example, the type Enum is not supported by Npgsql so need to convert as integer)
        if (isPostgreSql)
        {
            // Value may be null here. ConfigureParameter turns a null value into
            // DBNull, but a converter may still return null.
            Type? valueType = dbParameter.Value?.GetType();
            // Example: an int-backed enum with value 3 becomes the Int32 3, and a byte-backed enum
            // becomes a Byte. Non-enum values pass through unchanged.
            if (valueType != null && valueType.IsEnum)
            {
                Type type2 = Enum.GetUnderlyingType(valueType);
                dbParameter.Value = Convert.ChangeType(dbParameter.Value, type2);
            }
        }

        // The parameter is added only after every adjustment, so a throw above leaves the
        // command's parameter collection as it was.
        dbCommand.Parameters.Add(dbParameter);
    }

    /// <summary>
    /// Identifies the database provider from the assembly name of the context's IDatabaseCreator
    /// service, which each provider implements in its own assembly.
    /// </summary>
    public static ProviderType GetProviderType(this DbContext context)
    {
        var dBContextProvider = context.Database.GetService<IDatabaseCreator>().GetType().GetTypeInfo().Assembly.GetName().Name;

        var providerType = ProviderType.None;
        // Several MySQL providers map to MySql and both Oracle providers map to Oracle, so callers
        // cannot tell them apart from the result alone.
        if (dBContextProvider == "Microsoft.EntityFrameworkCore.SqlServer")
        {
            providerType = ProviderType.SqlServer;
        }
        else if (dBContextProvider == "Npgsql.EntityFrameworkCore.PostgreSQL")
        {
            providerType = ProviderType.PostgreSql;
        }
        else if (dBContextProvider == "MySql.Data.EntityFrameworkCore" || dBContextProvider == "MySql.EntityFrameworkCore" || dBContextProvider == "Pomelo.EntityFrameworkCore.MySql" ||
                 dBContextProvider == "Microting.EntityFrameworkCore.MySql" || dBContextProvider == "Devart.Data.MySql.Entity.EFCore") 
        {
            providerType = ProviderType.MySql;
        }
        else if (dBContextProvider == "Microsoft.EntityFrameworkCore.Sqlite")
        {
            providerType = ProviderType.SQLite;
        }
        else if (dBContextProvider == "Oracle.EntityFrameworkCore" || dBContextProvider == "Devart.Data.Oracle.Entity.EFCore")
        {
            providerType = ProviderType.Oracle;
        }
        else if (BulkOperationExtensions2.IsInMemoryProvider(context))
        {
            // The in-memory test runs only after every provider name fails to match. A provider
            // matching neither a name nor that test throws, so the None starting value is never
            // returned.
            providerType = ProviderType.EFCoreInMemory;
        }
        else
        {
            throw new Exception("TODO");
        }

        return providerType;
    }


    /// <summary>
    /// Returns a copy of the lambda in which each reference to its own parameter is replaced by a
    /// constant holding value, plus the number of replacements. Example: for x =&gt; set.Where(y
    /// =&gt; y.Id == x.Id) and a value v, x.Id reads from the constant v and the count is 1. A
    /// count of 0 shows the body never used x. The new lambda still declares the original
    /// parameter, so its signature matches the input.
    /// </summary>
    public static (Expression<Func<T, IQueryable<T>>> NewExpression, int Count) ReplaceWithConstant<T>(this Expression<Func<T, IQueryable<T>>> expression, object value)
    {
        // Create a new constant expression with the parameter value
        ConstantExpression newValue = Expression.Constant(value);

        // Create a visitor to replace the expression
        ParameterReplacer visitor = new ParameterReplacer(expression.Parameters[0], newValue);

        // Replace the parameter with the new value in the lambda body
        var newBody = visitor.Visit(expression.Body);

        // return count
        var count = visitor.ReplacementCount;

        // Create the new lambda expression with the original parameter
        return (Expression.Lambda<Func<T, IQueryable<T>>>(newBody, expression.Parameters[0]), count);
    }

    // Helpers
    internal class ParameterReplacer : ExpressionVisitor
    {
        /// <summary>
        /// Counts the nodes replaced across the whole traversal. It is never reset, so a reused
        /// instance keeps adding to it.
        /// </summary>
        internal int ReplacementCount;
        private readonly Expression _targetParameter;
        private readonly Expression _replacementValue;

        public ParameterReplacer(Expression targetParameter, Expression replacementValue)
        {
            _targetParameter = targetParameter;
            _replacementValue = replacementValue;
        }

        /// <summary>
        /// Visit is the entry point for every node, including those the base visitor reaches while
        /// recursing. Each occurrence of the parameter anywhere in the tree is therefore
        /// intercepted and counted.
        /// </summary>
        public override Expression Visit(Expression node)
        {
            // Reference equality: only this exact ParameterExpression object matches, so an inner
            // lambda's parameter of the same name or type is left alone.
            if (node == _targetParameter)
            {
                ReplacementCount++;
                return _replacementValue;
            }

            // Non-matching nodes go to the base visitor, which rebuilds a node only when one of
            // its children changed.
            return base.Visit(node);
        }
    }

    /// <summary>
    ///     Returns an <see cref="IQueryable" />. This method call the Select method with the column names
    ///     or with the column expression
    /// </summary>
    /// <typeparam name="T0"></typeparam>
    /// <param name="queryable"></param>
    /// <param name="bulkOperation"></param>
    /// <param name="columnNames"></param>
    /// <param name="columnNameExpression"></param>
    /// <param name="columnNameExpressionType"></param>
    /// <returns></returns>
    internal static IQueryable CreateQueryFilterQuery<T0>(
        this IQueryable<T0> queryable,
        BulkOperation<T0> bulkOperation,
        List<string>? columnNames,
        Expression<Func<T0, object>>? columnNameExpression,
        QueryFilterMode columnNameExpressionType)
        where T0 : class
    {
        // A mode other than None or Select returns the queryable unchanged, typed as the
        // non-generic IQueryable.
        var queryableSelect = (IQueryable)queryable;

        if (columnNameExpressionType != QueryFilterMode.None)
        {
            if (columnNameExpressionType == QueryFilterMode.Select)
            {
                try
                {
                    // Select mode projects through the caller's expression, so
                    // columnNameExpression must be non-null here. A failure while building the
                    // Select is rethrown with the original exception as the inner exception.
                    queryableSelect = queryable.Select(columnNameExpression!);
                }
                catch (Exception ex)
                {
                    throw new Exception("Oops! One or more column has not been found for the method 'CreateQueryFilterQuery' (type: Select).", ex);
                }
            }
        }
        else
        {
            try
            {
                // None mode selects by property names through BuildPropertySelectQuery. A name
                // without a matching public property makes Expression.Property throw, which
                // surfaces here as the column-not-found message.
                queryableSelect = queryable.BuildPropertySelectQuery(columnNames!);
            }
            catch (Exception ex)
            {
                throw new Exception("Oops! One or more column has not been found for the method 'CreateQueryFilterQuery' (type: SelectByName).", ex);
            }
        }


        return queryableSelect;
    }

    /// <summary>
    /// Chooses the key columns that filter the bulk operation, in order of precedence:
    /// QueryFilterPrimaryKeyNames, then QueryFilterPrimaryKeyExpression, then the general key
    /// selection of SelectColumnFromPrimaryKey. Besides returning the projected query, each branch
    /// appends the chosen (column name, property name) pairs to columnNameAndPropertyNames.
    /// </summary>
    public static IQueryable ApplyPrimaryKeyFilter<T0>(
        this IQueryable<T0> queryable,
        BulkOperation<T0> bulkOperation,
        List<(string ColumnName, string PropertyName)> columnNameAndPropertyNames,
        EntityTypeZInfo zInfo)
        where T0 : class
    {
        IQueryable? queryAction;

        if (bulkOperation.HasQueryFilterPrimaryKeyNames())
        {
            AddPrimaryKeyColumnNames(columnNameAndPropertyNames, bulkOperation.QueryFilterPrimaryKeyNames, zInfo);

            queryAction = queryable.CreateQueryFilterQuery(
                bulkOperation,
                bulkOperation.QueryFilterPrimaryKeyNames,
                null, QueryFilterMode.None);
        }
        else if (bulkOperation.HasQueryFilterPrimaryKeyExpression())
        {
            // Member names read from the expression only record the column names. The projection
            // itself uses the expression as given.
            var columnNames = ExpressionTextHelper.GetMemberNames(bulkOperation.QueryFilterPrimaryKeyExpression).ToList();

            AddPrimaryKeyColumnNames(columnNameAndPropertyNames, columnNames, zInfo);

            queryAction = queryable.CreateQueryFilterQuery(
                bulkOperation,
                null,
                bulkOperation.QueryFilterPrimaryKeyExpression,
                QueryFilterMode.Select);
        }
        else
        {
            queryAction = queryable.SelectColumnFromPrimaryKey(bulkOperation, columnNameAndPropertyNames, zInfo);
        }

        return queryAction;
    }

    /// <summary>
    /// Same order of choices as ApplyPrimaryKeyFilter, one level down: explicit
    /// ColumnPrimaryKeyNames win, then ColumnPrimaryKeyExpression. Otherwise the key columns come
    /// from the operation's column mappings.
    /// </summary>
    public static IQueryable SelectColumnFromPrimaryKey<T0>(
        this IQueryable<T0> queryable,
        BulkOperation<T0> bulkOperation,
        List<(string ColumnName, string PropertyName)> columnNameAndPropertyNames,
        EntityTypeZInfo zInfo)
        where T0 : class
    {
        IQueryable? queryAction;

        if (bulkOperation.HasPrimaryKeyNames())
        {
            AddPrimaryKeyColumnNames(columnNameAndPropertyNames, bulkOperation.ColumnPrimaryKeyNames, zInfo);

            queryAction = queryable.CreateQueryFilterQuery(
                bulkOperation,
                bulkOperation.ColumnPrimaryKeyNames,
                null, QueryFilterMode.None);
        }
        else if (bulkOperation.HasColumnPrimaryKeyExpression())
        {
            var columnNames = ExpressionTextHelper.GetMemberNames(bulkOperation.ColumnPrimaryKeyExpression).ToList();

            AddPrimaryKeyColumnNames(columnNameAndPropertyNames, columnNames, zInfo);

            queryAction = queryable.CreateQueryFilterQuery(
                bulkOperation,
                null,
                bulkOperation.ColumnPrimaryKeyExpression,
                QueryFilterMode.Select);
        }
        else
        {
            // Default: Column Mapping property including Primary key / without concurrency
            var columnMappings = bulkOperation.ColumnMappings.Where(o => o.IsPrimaryKey && !o.IsConcurrencyColumn).ToList();

            // An entity with no non-concurrency key mapping cannot be filtered by key, so it is
            // rejected before any projection is built.
            if (columnMappings.Count() == 0)
                throw new Exception("Oops! Keyless entity is not supported for the 'SelectColumnFromPrimaryKey' method");

            List<IProperty> properties = new();

            foreach (var columnMapping in columnMappings)
            {
                // Each mapping's column name is resolved against the property's declaring entity
                // type, and the pair is appended as soon as it is read.
                PropertyZInfo zProperty = bulkOperation.ColumnMappingsDic[columnMapping].Property;
                properties.Add(zProperty.InnerProperty);

                columnNameAndPropertyNames.Add((zProperty.GetColumnName(zProperty.DeclaringEntityType), zProperty.InnerProperty.Name));
            }

            // Shadow properties have no CLR property, while the projection below is built by
            // property name. By the time this throws, pairs for every key mapping are already in
            // columnNameAndPropertyNames.
            if (properties.Any(o => PublicExtensions.ToZInfo(o).IsShadowProperty))
            {
                throw new Exception("Oops! Shadow property is not supported for the 'SelectColumnFromPrimaryKey' method");
            }

            // Paths from GetPropertyPath become the names that reach BuildPropertySelectQuery
            // through None mode.
            queryAction = queryable.CreateQueryFilterQuery(
                bulkOperation,
                properties.Select(o => BulkOperationExtensions2.GetPropertyPath(o, false)).ToList(),
                null,
                QueryFilterMode.None);

        }

        return queryAction;
    }

    /// <summary>
    /// Appends a (column, property) pair for each non-derived property whose path appears in
    /// primaryKeyPropertyNames. The pairs follow the entity's property order, not the order of the
    /// names. Matching uses BulkOperationExtensions2.PropertyPath, so names must be given in that
    /// path form.
    /// </summary>
    public static void AddPrimaryKeyColumnNames(List<(string ColumnName, string PropertyName)> columnNameAndPropertyNames, List<string> primaryKeyPropertyNames, EntityTypeZInfo zInfo)
    {
        var allProperties = zInfo.PropertiesWithDerivedFalse;

        var properties = allProperties.Where(o => primaryKeyPropertyNames.Contains(BulkOperationExtensions2.PropertyPath(o))).ToList();

        foreach (var property in properties)
        {
            var columnName = PublicExtensions.ToZInfo(property).GetColumnName(zInfo);
            // A matched property without a column name for this entity type stops the operation
            // with an error naming the property.
            if (columnName == null)
                throw new Exception($"Oops! No column name has been found for the property '{property.Name}'; Method: SelectColumnFromPrimaryKey_AddColumnName");

            columnNameAndPropertyNames.Add((columnName, property.Name));
        }


        // The comparison counts the whole list, not just the pairs this call added, so the list
        // must arrive empty for it to hold. Example: names Id and Code, with only Id on the
        // entity, add one pair. Since 2 differs from 1, the message lists Code as missing.
        if (primaryKeyPropertyNames.Count != columnNameAndPropertyNames.Count)
        {
            // Missing names are recomputed against all non-derived properties. A name given twice
            // makes the counts differ while this list comes out empty.
            var missingPropertyNames = string.Join(",", primaryKeyPropertyNames.Where(name => !allProperties.Any(o => name == BulkOperationExtensions2.PropertyPath(o))).ToList());
            throw new Exception($"Oops! The following property names '{missingPropertyNames}' has not been found in the entity type '{zInfo.InnerEntityType.Name}'.");
        }

    }

    /// <summary>
    /// Guard for features that need a real database. methodName appears only in the error message.
    /// </summary>
    public static void EnsureNotInMemory<T0>(this IQueryable<T0> queyrable, string methodName)
    {
        if (IsUsingInMemoryDatabase(queyrable, methodName))
            throw new Exception($"Oops! The feature {methodName} is not supported for 'InMemory' context.");
    }

    /// <summary>
    /// True when the query runs on the EF Core in-memory provider, whose connection is only a
    /// stand-in; the feature name is the one the caller reports for such a context.
    /// </summary>
    public static bool IsUsingInMemoryDatabase<T0>(this IQueryable<T0> queryable, string methodName)
    {
        // Resolves the context through GetDbContext, so the queryable must come from an EF Core
        // EntityQueryProvider.
        return BulkOperationExtensions2.IsInMemoryProvider(GetDbContext(queryable));
    }

    /// <summary>
    /// The DbContext the query was built on: EntityQueryProvider keeps its query compiler in a
    /// private field, and every query context that compiler's factory creates carries the context.
    /// </summary>
    public static DbContext GetDbContext<T0>(this IQueryable<T0> queryable)
    {
        return GetDbContext((IQueryable)queryable);
    }

    public static DbContext GetDbContext(this IQueryable queryable)
    {
        // Reads EntityQueryProvider's private _queryCompiler field. A provider of any other type
        // makes GetValue fail, so only EF Core queryables are accepted.
        var queryCompiler = typeof(EntityQueryProvider).GetField("_queryCompiler", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(queryable.Provider)!;
        var queryContextFactory = (IQueryContextFactory)PublicMethods.GetQueryContextFactory(queryCompiler);
        // A fresh query context is created only to read its Context, leaving the queryable's own
        // state untouched.
        return queryContextFactory.Create().Context;
    }

    /// <summary>
    /// Walks the parameter's type mapping by reflection: RelationalTypeMapping, then its Converter,
    /// then that converter's ConvertToProvider delegate. The delegate is returned with its Invoke
    /// method for AddParameter to call. When the mapping type has a Converter property but no
    /// ConvertToProvider can be read from its value, such as a null converter, SpatialConverter is
    /// tried the same way. When nothing is found, both items come back null, which AddParameter
    /// treats as no converter.
    /// </summary>
    public static (MethodInfo Method, object Converter) GetValueConverter(this IRelationalParameter param)
    {
        object? converterInstance = null;
        // Properties are looked up by name on the runtime type with public and non-public flags,
        // so any parameter class exposing RelationalTypeMapping works.
        var fi = param.GetType().GetProperty("RelationalTypeMapping", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.FlattenHierarchy);
        MethodInfo? method = null;

        if (fi != null)
        {
            var mapping = fi.GetValue(param);

            PropertyInfo? converterP = mapping?.GetType().GetProperty("Converter", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.FlattenHierarchy);
            if (converterP != null)
            {
                var converter = converterP.GetValue(mapping);
                var convertToProviderP = converter?.GetType().GetProperty("ConvertToProvider", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.FlattenHierarchy);
                if (convertToProviderP != null)
                {
                    converterInstance = convertToProviderP.GetValue(converter);

                    method = converterInstance?.GetType().GetMethod("Invoke", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.FlattenHierarchy);
                }
                else
                {
                    // This fallback runs only when the Converter property exists. A mapping type
                    // without a Converter property never reaches SpatialConverter.
                    PropertyInfo? spatialConverterP = mapping?.GetType().GetProperty("SpatialConverter", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.FlattenHierarchy);

                    if (spatialConverterP != null)
                    {
                        var spatialConverter = spatialConverterP.GetValue(mapping);
                        var spatialConvertToProviderP = spatialConverter?.GetType().GetProperty("ConvertToProvider", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.FlattenHierarchy);

                        if (spatialConvertToProviderP != null)
                        {
                            converterInstance = spatialConvertToProviderP.GetValue(spatialConverter);

                            method = converterInstance?.GetType().GetMethod("Invoke", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.FlattenHierarchy);
                        }
                    }
                }
            }
        }

        return (method, converterInstance)!;
    }

    /// <summary>
    /// Runs the whole compilation in GetSelectExpressionAndCommand, including building the command,
    /// and keeps only the SelectExpression.
    /// </summary>
    public static SelectExpression? GetSelectExpression(this IQueryable queryable) => queryable.GetSelectExpressionAndCommand(out _).Item1;
    
    /// <summary>
    /// Repeats EF Core's query compilation by hand through private members: parameter extraction,
    /// preprocessing, translation, postprocessing, shaped-query compilation, runtime parameter
    /// insertion and constant inlining. It then compiles the result, calls it with a fresh query
    /// context to get the executor, and asks the executor's command resolver for the command. It
    /// returns the translated SelectExpression, the command and the executor. context receives the
    /// query context whose Parameters hold the extracted values.
    /// </summary>
    public static (SelectExpression?, IRelationalCommand?, object?) GetSelectExpressionAndCommand(this IQueryable queryable, out RelationalQueryContext? context)
    {
        var queryCompiler = typeof(EntityQueryProvider).GetField("_queryCompiler", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(queryable.Provider)!;
        var db = (RelationalDatabase)PublicMethods.GetDatabase(queryCompiler);
        var queryContextFactory = (IQueryContextFactory)PublicMethods.GetQueryContextFactory(queryCompiler);

        // Use temporary new context to not impact the querabality of this queryable.
        context = (RelationalQueryContext)queryContextFactory.Create();
        // The evaluatable-expression filter decides which parts of the tree the funcletizer may
        // evaluate on the client.
        var filter = (IEvaluatableExpressionFilter)typeof(QueryCompiler).GetField("_evaluatableExpressionFilter", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(queryCompiler)!;

        // DatabaseDependencies is a non-public property of Database. It supplies the
        // QueryCompilationContextFactory used twice below.
        var dependency = (DatabaseDependencies)typeof(Microsoft.EntityFrameworkCore.Storage.Database).GetProperty("Dependencies", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(db)!;

        // This first compilation context is used only for the Logger the funcletizer needs.
        var loggerCompilationContext = dependency.QueryCompilationContextFactory.Create(async: false);
        // ExtractParameters evaluates captured variables and stores their values in
        // context.Parameters. That same dictionary later goes to the command resolver, so the
        // command carries these values.
        Expression expression = new ExpressionTreeFuncletizer(context.Context.Model, filter, context.GetType(), false, loggerCompilationContext.Logger).ExtractParameters(queryable.Expression, (Dictionary<string, object?>)context.Parameters, true, false);

        // A separate compilation context drives the pipeline. Its private factory fields supply
        // the same visitors EF Core itself would use.
        var queryCompilationContext = dependency.QueryCompilationContextFactory.Create(async: false);

        var queryTranslationPreprocessorFactory = (IQueryTranslationPreprocessorFactory)typeof(QueryCompilationContext).GetField("_queryTranslationPreprocessorFactory", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(queryCompilationContext)!;
        var queryableMethodTranslatingExpressionVisitorFactory = (IQueryableMethodTranslatingExpressionVisitorFactory)typeof(QueryCompilationContext).GetField("_queryableMethodTranslatingExpressionVisitorFactory", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(queryCompilationContext)!;
        var queryTranslationPostprocessorFactory = (IQueryTranslationPostprocessorFactory)typeof(QueryCompilationContext).GetField("_queryTranslationPostprocessorFactory", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(queryCompilationContext)!;
        var shapedQueryCompilingExpressionVisitorFactory = (IShapedQueryCompilingExpressionVisitorFactory)typeof(QueryCompilationContext).GetField("_shapedQueryCompilingExpressionVisitorFactory", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(queryCompilationContext)!;
        // InsertRuntimeParameters is non-public, so it is fetched here and invoked after
        // shaped-query compilation.
        MethodInfo insertRuntimeParametersMethod = typeof(QueryCompilationContext).GetMethod("InsertRuntimeParameters", BindingFlags.NonPublic | BindingFlags.Instance)!;

        // The stages run in EF Core's own order, because each expects the form produced by the one
        // before.
        expression = queryTranslationPreprocessorFactory.Create(queryCompilationContext).Process(expression);
        expression = queryableMethodTranslatingExpressionVisitorFactory.Create(queryCompilationContext).Translate(expression);

        // Translation of a queryable yields a ShapedQueryExpression, and its QueryExpression is
        // later read as the SelectExpression.
        var shapedQueryExpression = (ShapedQueryExpression)expression;
        if (shapedQueryExpression.ResultCardinality != ResultCardinality.Enumerable)
        {
            // ResultCardinality has no setter, so its auto-property backing field is written
            // directly. A query ending in First, Single or similar then compiles as a sequence
            // query.
            shapedQueryExpression.GetType().GetField("<ResultCardinality>k__BackingField", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public)!.SetValue(shapedQueryExpression, ResultCardinality.Enumerable);
        }

        expression = queryTranslationPostprocessorFactory.Create(queryCompilationContext).Process(expression);
        expression = shapedQueryCompilingExpressionVisitorFactory.Create(queryCompilationContext).Visit(expression);
        expression = (Expression)insertRuntimeParametersMethod.Invoke(queryCompilationContext, [expression])!;

        var compilationDependencies = (QueryCompilationContextDependencies)queryCompilationContext.GetType().GetProperty("Dependencies", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public)!.GetValue(queryCompilationContext)!;
        expression = compilationDependencies.LiftableConstantProcessor.InlineConstants(expression, false);

        // SelfCompile is generic over the final expression's type. It is closed over
        // expression.Type by reflection and called with the compilation context.
        var func = typeof(PublicMethods).GetMethod("SelfCompile", BindingFlags.Public | BindingFlags.Static)!.MakeGenericMethod(expression.Type).Invoke(null, [expression, queryCompilationContext])!;
        // The SelectExpression comes from the shaped query as it stood after translation and the
        // cardinality change.
        var selectExpression = (SelectExpression)shapedQueryExpression.QueryExpression;

        // Calling the compiled delegate with the query context returns the executor object. This
        // method only reads the executor's fields and never enumerates it.
        dynamic queryExecutor = ((dynamic)func)(context);
        FieldInfo resolverField = ((Type)queryExecutor.GetType()).GetField("_relationalCommandResolver", BindingFlags.NonPublic | BindingFlags.Instance)!;
        // The resolver is a private field of the executor type, read by name.
        var relationalCommandResolver = (RelationalCommandResolver)resolverField.GetValue(queryExecutor);

        // The resolver receives the parameter values extracted earlier, so the command matches
        // this queryable's current values.
        IRelationalCommand rc = (IRelationalCommand)relationalCommandResolver((Dictionary<string, object?>)context.Parameters);

        // In Delete IRelationalParameter are not longer wrapped in a TypeMappedRelationalParameter, so those are now added twice
        // This can cause issue with stored procedure for example that would not take any output parameter since the DbCommand would have duplicate
        if (rc.Parameters.Any(o => rc.Parameters.Any(x => x != o && x.InvariantName.Equals(o.InvariantName, StringComparison.OrdinalIgnoreCase))))
        {
            // Only the two Oracle providers, identified by the assembly of the command type, are
            // checked further. For other providers, duplicated names pass through untouched.
            string typeName = rc.GetType().GetTypeInfo().Assembly.GetName().Name!;

            // This ticket handled the issue for Oracle 
            // https://github.com/dotnet/efcore/issues/35360
            if (typeName == "Devart.Data.Oracle.Entity.EFCore" || typeName == "Oracle.EntityFrameworkCore")
            {

                foreach (var newParameter in rc.Parameters)
                {
                    // Only two TypeMappedRelationalParameter entries with the same name, compared
                    // ignoring case, raise an error. Duplicates of other parameter kinds are
                    // allowed.
                    if (newParameter is TypeMappedRelationalParameter newP)
                    {

                        // find dupicated 
                        foreach (var ps in rc.Parameters.Where(o => o != newParameter).ToList())
                        {
                            if (ps is TypeMappedRelationalParameter p)
                            {
                                if (p.Name.Equals(newP.Name, StringComparison.OrdinalIgnoreCase))
                                {
                                    throw new Exception($"Oops! The same parameter name has been found multiple times. ParameterName = {newP.Name}. {ExceptionMessage.ContactUsForMoreInformation()}");
                                }
                            }
                        }
                    }
                }
            }
        }

        return (selectExpression, rc, queryExecutor);
    }

    public static IRelationalCommand GetRelationalCommand(this IQueryable queryable, out RelationalQueryContext? context)
        => GetSelectExpressionAndCommand(queryable, out context).Item2!;

    /// <summary>
    /// Runs the caller's action on the queryable, then compiles the query. It returns the command
    /// and hands back the query context and executor as out values.
    /// </summary>
    public static IRelationalCommand? CaptureRelationalCommand(
        this IQueryable queryable,
        Action<IQueryable> action,
        out RelationalQueryContext? context,
        out object queryExecutor)
    {
        (SelectExpression?, IRelationalCommand?, object?) result;

        // The action sees the queryable before any unwrapping below.
        action(queryable);

        queryExecutor = null!;

        // Any IOrderedQueryable, not only a LinqKit wrapper, goes through
        // PublicMethods.GetInnerForLinqKit before compilation.
        if (queryable is IOrderedQueryable) // LinqKit
            queryable = PublicMethods.GetInnerForLinqKit(queryable);

        result = queryable.GetSelectExpressionAndCommand(out context);
        queryExecutor = result.Item3!;

        return result.Item2;
    }

    /// <summary>
    /// Projects the queryable onto the named public properties by building a Select call as an
    /// expression, compiling it and invoking it on the queryable. One name yields an IQueryable of
    /// that property's type, and several yield an IQueryable of a Tuple over them. A name with no
    /// public property makes type.GetProperty return null, and Expression.Property then throws.
    /// </summary>
    internal static IQueryable BuildPropertySelectQuery<T0>(
        this IQueryable<T0> queryable,
        List<string> propertyNames)
    {
        var type = typeof(T0);

        if (propertyNames.Count == 1)
        {
            var parameter = Expression.Parameter(typeof(IQueryable<T0>));
            var parameter2 = Expression.Parameter(type);
            var memberExpression = Expression.Property(parameter2, type.GetProperty(propertyNames[0])!);
            var propertyOrFieldType = memberExpression.Type;

            var lambda = Expression.Lambda(memberExpression, parameter2);
            // The chosen Select overload is the one whose selector is Expression<Func<T,
            // TResult>>. Its second parameter's first generic argument is a Func with two type
            // arguments, while the indexed overload's Func has three.
            var selectMethod = typeof(Queryable).GetMethods().First(o => o.Name == "Select" && o.GetParameters().Length == 2 && o.GetParameters()[1].ParameterType.GetGenericArguments()[0].GetGenericArguments().Length == 2).MakeGenericMethod(type, propertyOrFieldType);
            // The wrapper lambda takes IQueryable<T0> and returns object. Compiling and invoking
            // it calls Queryable.Select on this queryable, which appends the projection to its
            // expression tree.
            return (IQueryable)Expression.Lambda<Func<IQueryable<T0>, object>>(Expression.Call(selectMethod, parameter, lambda), parameter).Compile().Invoke(queryable);
        }
        else
        {
            var param = Expression.Parameter(type);

            // Example: names Id and Code, on an entity with an int Id and a string Code, give x =>
            // new Tuple<int, string>(x.Id, x.Code).
            var tupleExpression = BuildTupleExpression(propertyNames.Select((name, i) =>
                new Tuple<string, Expression>(name, Expression.Property(param, type.GetProperty(propertyNames[i])!))).ToList());

            var lambdaExpression = Expression.Lambda(tupleExpression, param);

            var selectMethod = typeof(Queryable).GetMethods().First(o => o.Name == "Select" && o.GetParameters().Length == 2 && o.GetParameters()[1].ParameterType.GetGenericArguments()[0].GetGenericArguments().Length == 2);
            var parameter = Expression.Parameter(typeof(IQueryable<T0>));
            return (IQueryable)Expression.Lambda<Func<IQueryable<T0>, object>>(Expression.Call(selectMethod.MakeGenericMethod(type, tupleExpression.Type), parameter, lambdaExpression), parameter).Compile().Invoke(queryable);
        }
    }

    /// <summary>
    /// Creates a command on the context's connection that uses the context's current transaction
    /// and command timeout.
    /// </summary>
    public static DbCommand CreateDbCommand(this DbContext context)
    {
        DbCommand dbCommand;

        if (context.Database.ProviderName == "Devart.Data.Oracle.Entity.EFCore")
        {
            // Devart Oracle commands come from the OracleConnection returned by the provider's
            // static GetOracleConnection extension. That extension is found by name in the
            // connection type's assembly and invoked by reflection.
            var extensionType = context.Database.GetDbConnection().GetType().Assembly.GetType("Microsoft.EntityFrameworkCore.OracleRelationalDatabaseFacadeExtensions")!;
            var getOracleConnectionMethod = extensionType.GetMethod("GetOracleConnection", BindingFlags.Static | BindingFlags.Public);

            var oracleConnection = getOracleConnectionMethod!.Invoke(extensionType, [context.Database]);
            dbCommand = ((dynamic)oracleConnection!).CreateCommand();
        }
        else
        {
            dbCommand = context.Database.GetDbConnection().CreateCommand();
        }

        // When an EF transaction is current, its DbTransaction is attached so the command runs
        // inside it.
        var trans = context.Database.GetService<IRelationalConnection>().CurrentTransaction;
        if (trans != null)
            dbCommand.Transaction = trans.GetDbTransaction();

        // A null timeout leaves the provider's default in place.
        var commandTimeout = context.Database.GetCommandTimeout();
        if (commandTimeout.HasValue)
            dbCommand.CommandTimeout = commandTimeout.Value;

        return dbCommand;
    }

    /// <summary>
    /// Looks up a type by full name in the assembly that defines type. Assembly.GetType returns
    /// null when no such type exists there.
    /// </summary>
    internal static Type? GetTypeFromAssembly(this Type type, string name) => type.Assembly.GetType(name);


    /// <summary>
    /// Sets a DbParameter's name, DbType and value from an EF Core relational parameter. Only
    /// TypeMappedRelationalParameter carries a mapping; any other parameter gets just the name and
    /// the value, with null as DBNull.Value. The value is written last, so every change made below
    /// takes effect.
    /// </summary>
    public static void ConfigureParameter(this DbParameter @this, IRelationalParameter parameter, object? paramValue, string paramName, DbContext? context, bool isOracle, bool isPostgreSql)
    {
        @this.ParameterName = paramName;
        var value = paramValue ?? DBNull.Value;

        if (parameter is TypeMappedRelationalParameter typedParameter)
        {
            var typeInfo = typeof(TypeMappedRelationalParameter).GetProperty("RelationalTypeMapping", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public);

            if (typeInfo != null)
            {
                RelationalTypeMapping mapping = (RelationalTypeMapping)typeInfo.GetValue(typedParameter)!;

                // With no mapping on the parameter but a context available, a mapping is found
                // from paramValue's runtime type. The lookup goes through the type-mapping source
                // held privately by the SQL generator factory, so paramValue must be non-null on
                // this path.
                if (mapping == null && context != null)
                {
                    var sqlGeneratorFactory = context.GetService<IQuerySqlGeneratorFactory>();
                    var typeMappingSource = (RelationalTypeMappingSource)sqlGeneratorFactory.GetType().GetField("_typeMappingSource", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(sqlGeneratorFactory)!;
                    mapping = typeMappingSource.FindMapping(paramValue!.GetType())!;

                    if (mapping.DbType != null)
                    {
                        @this.DbType = mapping.DbType.Value;

                        // Only this looked-up path applies the mapping's converter. On the other
                        // path, ConfigureParameter applies none, and AddParameter applies the
                        // converter it is given afterwards.
                        if (mapping.Converter != null
                            && mapping.Converter.ConvertToProvider != null)
                            value = mapping.Converter.ConvertToProvider(value)!;
                    }
                }
                else if (mapping.DbType != null)
                {

                    var dbType = mapping.DbType.Value;

                    // Among the listed Oracle DbTypes, only Guid is converted; each of the others
                    // throws an error naming the type.
                    if (isOracle
                        && (dbType == DbType.Currency
                            || dbType == DbType.SByte
                            || dbType == DbType.UInt16
                            || dbType == DbType.UInt32
                            || dbType == DbType.UInt64
                            || dbType == DbType.VarNumeric
                            || dbType == DbType.Guid
                            || dbType == DbType.Xml
                            || dbType == DbType.DateTime2))
                    {
                        if (dbType == DbType.Guid)
                        {
                            @this.DbType = DbType.Binary;
                            // Guid.ToByteArray gives the 16 bytes sent as Binary. A null value
                            // stays DBNull.
                            value = paramValue == null ? DBNull.Value : ((Guid)paramValue).ToByteArray();
                        }
                        else
                        {
                            var typeString = dbType.ToString();
                            throw new Exception($"Oops! The following type is currently unsupported in Oracle: '{typeString}'." + ExceptionMessage.PleaseReportTheIssue37());
                        }
                    }
                    // Identify PostgreSql column type (Specially for "Citext" which is a custom type)
                    else if (isPostgreSql && mapping.StoreType.Equals("citext", StringComparison.OrdinalIgnoreCase))
                    {
                        // For a citext store type, both the DbType and the provider-specific
                        // NpgsqlDbType property are set, the latter found on the runtime parameter
                        // type. Without that property, an error is thrown.
                        @this.DbType = dbType;

                        //// 'NpgsqlDbType' class is only available from <Npgsql Package 7.0.0.0>, but BulkOperation is compiled with an NpgSql version below 7.0.0.0
                        var npgsqlDbTypeProperty = @this.GetType().GetProperty("NpgsqlDbType", BindingFlags.Instance | BindingFlags.Public);

                        if (npgsqlDbTypeProperty != null)
                        {
                            // Npgsql package nuget version 7.0.0 need to be installed
                            npgsqlDbTypeProperty.SetValue(@this, 51); // NpgsqlDbType.Citext
                        }
                        else
                        {
                            throw new Exception($"Oops! The following class 'NpgsqlDbType' was not found from the assembly when trying to solve the 'citext' column type.");
                        }
                    }
                    else
                    {
                        // Every other mapped parameter takes the mapping's DbType.
                        @this.DbType = dbType;
                    }

                }
            }
        }

        // The value is the original with null as DBNull, the looked-up converter's result, or an
        // Oracle Guid's byte array.
        @this.Value = value;
    }

    #region Expression helpers

    /// <summary>
    /// A Tuple construction over the given values, nested through the last slot when there are
    /// more than seven (Tuple&lt;T1..T7, Tuple&lt;...&gt;&gt;).
    /// </summary>
    internal static NewExpression BuildTupleExpression(List<Tuple<string, Expression>> items)
    {
        // Example: nine values give Tuple<T1..T7, Tuple<T8, T9>>, and eight give Tuple<T1..T7,
        // Tuple<T8>>, since the rest always goes into a nested tuple.
        var values = items.Select(x => x.Item2).ToList();
        if (values.Count <= 7)
        {
            var types = values.Select(x => x.Type).ToArray();
            // Tuple arity matches the value count. An empty list names System.Tuple`0, which does
            // not exist, so Type.GetType returns null and this line throws.
            var tupleType = Type.GetType("System.Tuple`" + types.Length)!.MakeGenericType(types);
            return Expression.New(tupleType.GetConstructor(types)!, values);
        }

        // Items past the seventh are built recursively, so any count above seven nests as deeply
        // as needed, seven values per level.
        var rest = BuildTupleExpression(items.Skip(7).ToList());
        var head = values.Take(7).ToList();
        head.Add(rest);
        var allTypes = head.Select(x => x.Type).ToArray();
        var type8 = typeof(Tuple<,,,,,,,>).MakeGenericType(allTypes);
        return Expression.New(type8.GetConstructor(allTypes)!, head);
    }

    /// <summary>
    /// Returns the property or field of a member access made directly on rootParamter, after
    /// UnwrapConvert. x =&gt; x.Name passes. x =&gt; x.Address.City fails because its access is on
    /// x.Address, and a method call or constant fails the first check. Every failure throws the
    /// same message.
    /// </summary>
    internal static MemberInfo GetMemberInfo(this Expression @this, ParameterExpression rootParamter)
    {
        MemberExpression? memberExpression = @this.UnwrapConvert() as MemberExpression;
        if (memberExpression == null)
        {
            throw new Exception("Invalid expression.");
        }
        if (memberExpression.Expression != rootParamter)
        {
            throw new Exception("Invalid expression.");
        }
        PropertyInfo? propertyInfo = memberExpression.Member as PropertyInfo;
        FieldInfo? fieldInfo = memberExpression.Member as FieldInfo;
        if (propertyInfo == null && fieldInfo == null)
        {
            throw new Exception("Invalid expression.");
        }
        // A property takes precedence; the field is returned only when the member is not a
        // property.
        return (MemberInfo?)propertyInfo?? fieldInfo!;
    }

    #endregion
}
