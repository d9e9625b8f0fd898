/*
 * Detects whether an IQueryable comes from Entity Framework Core or Entity Framework 6 by the
 * namespace of its runtime type, then teaches an EvalContext that provider's query helper types.
 * The two Is...Query checks also record the first EF assembly seen in
 * EvalManager.DefaultContext.CustomCacheKey and throw when a query from an assembly with a
 * different full name arrives later. The Register...Provider methods use reflection and dynamic to
 * walk the provider's non-public fields and properties to the DbContext, find the database
 * provider's assembly from it, and register function and extension types found there by full name.
 * No reflection result is cached, so each call repeats every lookup.
 */
using System;
using System.Data.Common;
using System.Linq;
using System.Reflection;
using Z.Expressions;

/// <summary>
/// All members are static and the class keeps no state of its own; the only shared state it reads
/// or writes is DisableAutoRegisterEntityFramework and CustomCacheKey on
/// EvalManager.DefaultContext.
/// </summary>
internal class EntityFrameworkRegistrar
{
    /// <summary>
    /// Returns true when the query's runtime type name starts with "Microsoft.EntityFrameworkCore".
    /// Unless auto-registration is disabled, the first matching call stores that type's assembly
    /// full name as the cache key and asks the passed context to register EF Core. Exceptions from
    /// that registration are swallowed, but the key stays set, so later calls never retry the
    /// registration.
    /// </summary>
    internal static bool IsEfCoreQuery(IQueryable query, EvalContext context)
    {
        bool isDbContext;
        // The property pattern { } is only a null test; FullName can be null for some constructed
        // or generic-parameter types.
        if (query.GetType().FullName is { })
        {
            isDbContext = query.GetType().FullName!.StartsWith("Microsoft.EntityFrameworkCore");
        }
        else
        {
            // should never happen
            isDbContext = false;
        }

        // specific for Entity Framework Core
        if (isDbContext)
        {
            if (!EvalManager.DefaultContext.DisableAutoRegisterEntityFramework)
            {
                var assemblyName = query.GetType().Assembly;
                // An empty key means no EF assembly has been recorded yet. The key is written
                // before the registration call, so it is recorded even if registration then
                // throws.
                if (String.IsNullOrEmpty(EvalManager.DefaultContext.CustomCacheKey))
                {
                    try
                    {
                        EvalManager.DefaultContext.CustomCacheKey = assemblyName.FullName!;

                        // try to register Entity Framework Core by default
                        context.RegisterEntityFrameworkCoreAssembly(query);
                    }
                    catch
                    {
                    }
                }
                else if (!EvalManager.DefaultContext.CustomCacheKey.Equals(assemblyName.FullName))
                {
                    // Reached when the recorded key is a different assembly full name. The
                    // comparison is ordinal, so two EF Core assemblies differing only in version
                    // text trigger it. A non-empty key set anywhere else also triggers it.
                    throw new Exception("Oops! Multiple version of EF Core is currently used in your project. This scenario is currently unsupported. You can disable the auto registration with \"EvalManager.DefaultContext.DisableAutoRegisterEntityFramework = true\"");
                }
            }
        }

        return isDbContext;
    }

    /// <summary>
    /// Registers the EF Core helper types first. For a non-in-memory provider, it then finds the
    /// provider assembly through the DbContext's IDatabaseCreator service and adds that provider's
    /// extension types. A provider name outside the switch gets only the EF Core registration.
    /// Reflection failures in the helpers propagate to the caller.
    /// </summary>
    internal static void RegisterEfCoreProvider(IQueryable query, EvalContext context)
    {
        var assembly = query.GetType().Assembly;

        RegisterEfCoreFunctions(context, assembly);

        if (!IsInMemoryProvider(query, assembly))
        {
            var closestAssembly = ResolveDatabaseCreatorAssembly(GetStateManagerContext(query, assembly), assembly);
            // Only the simple assembly name is compared, so the version, culture and key token of
            // the provider assembly make no difference.
            var openProvider = closestAssembly.GetName().Name;
            switch (openProvider)
            {
                case "Microsoft.EntityFrameworkCore.SqlServer":
                    RegisterSqlServerExtensions(context, closestAssembly);
                    break;
                case "Npgsql.EntityFrameworkCore.PostgreSQL":
                    RegisterNpgsqlExtensions(context, closestAssembly);
                    break;
                case "Pomelo.EntityFrameworkCore.MySql":
                    RegisterMySqlExtensions(context, closestAssembly);
                    break;
            }
        }
    }

    /// <summary>
    /// Follows EntityQueryProvider._queryCompiler._queryContextFactory. The factory counts as
    /// in-memory only when it is not a relational factory and its type name is exactly
    /// "InMemoryQueryContextFactory". Any other non-relational factory returns false. The
    /// null-forgiving operators mean a missing field ends in a NullReferenceException.
    /// </summary>
    internal static bool IsInMemoryProvider(IQueryable query, Assembly assembly)
    {
        var entityQueryProvider = assembly.GetType("Microsoft.EntityFrameworkCore.Query.Internal.EntityQueryProvider");
        var queryCompiler = entityQueryProvider!.GetField("_queryCompiler", BindingFlags.NonPublic | BindingFlags.Instance)!.
            GetValue(query.Provider);

        var queryContextFactory = queryCompiler!.GetType().GetField("_queryContextFactory", BindingFlags.NonPublic | BindingFlags.Instance)!.
            GetValue(queryCompiler)!;
        var queryContextFactoryAssembly = queryContextFactory.GetType().Assembly;

        // The relational factory type is searched in the factory's own assembly under two
        // namespaces, and the first hit wins; if both miss, isRelational is false.
        var relqFactoryType = queryContextFactoryAssembly.GetType("Microsoft.EntityFrameworkCore.Query.Internal.RelationalQueryContextFactory") ??
                              queryContextFactoryAssembly.GetType("Microsoft.EntityFrameworkCore.Query.RelationalQueryContextFactory");
        // IsAssignableFrom is true both for the relational factory type itself and for any
        // subclass, such as a provider-specific factory.
        var isRelational = relqFactoryType != null && relqFactoryType.IsAssignableFrom(queryContextFactory.GetType());

        return !isRelational &&
               queryContextFactory!.GetType().Name == "InMemoryQueryContextFactory";
    }

    /// <summary>
    /// Returns the DbContext held by the state manager (its Context), not the state manager
    /// itself.
    /// </summary>
    internal static object GetStateManagerContext(IQueryable query, Assembly assembly)
    {
        // Holds the resolved IStateManager; each of the three branches below assigns it.
        object stateManager = null;

        Type entityQueryProvider = assembly.GetType("Microsoft.EntityFrameworkCore.Query.Internal.EntityQueryProvider");
        Type stateManagerType = assembly.GetType("Microsoft.EntityFrameworkCore.ChangeTracking.Internal.IStateManager");
        var queryContextDependencyType = assembly.GetType("Microsoft.EntityFrameworkCore.Query.QueryContextDependencies");
        var queryContextFactoryType = assembly.GetType("Microsoft.EntityFrameworkCore.Query.QueryContextFactory");

        var queryCompiler = entityQueryProvider!.GetField("_queryCompiler", BindingFlags.NonPublic | BindingFlags.Instance)!.
            GetValue(query.Provider);

        object queryContextFactory = queryCompiler!.GetType().GetField("_queryContextFactory", BindingFlags.NonPublic | BindingFlags.Instance)!.
            GetValue(queryCompiler)!;

        var queryContextFactoryAssembly = queryContextFactory.GetType().Assembly;
        var relqFactoryType = queryContextFactoryAssembly.GetType("Microsoft.EntityFrameworkCore.Query.Internal.RelationalQueryContextFactory") ??
                              queryContextFactoryAssembly.GetType("Microsoft.EntityFrameworkCore.Query.RelationalQueryContextFactory");

        // Reads the factory's dependencies through a non-public Dependencies property when one
        // exists, otherwise through the _dependencies field, otherwise through a non-public
        // StateManager property on QueryContextFactory. The ! here requires the relational factory
        // type to have been found.
        var dependenciesField = relqFactoryType!.GetField("_dependencies", BindingFlags.NonPublic | BindingFlags.Instance);
        var dependencyProp = relqFactoryType!.GetProperty("Dependencies", BindingFlags.NonPublic | BindingFlags.Instance);

        // With only NonPublic | Instance in the flags, a public Dependencies property is not
        // matched, and the field branch is tried instead.
        if (dependencyProp is not null)
        {
            // Dependencies
            var dependencyValue = dependencyProp.GetValue(queryContextFactory, new object[0]);
            var value = queryContextDependencyType!.GetProperty("StateManager", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public)!.
                GetValue(dependencyValue, new object[0]);

            // StateManager may be the IStateManager itself or a wrapper around it. When it is a
            // wrapper, its Value member is read through dynamic binding at run time.
            if (stateManagerType.IsAssignableFrom(value.GetType()))
            {
                stateManager = value;
            }
            else
            {
                stateManager = ((dynamic)value).Value;
            }
        }
        else if (dependenciesField is not null)
        {
            // _dependencies
            var v = dependenciesField.GetValue(queryContextFactory);
            var value = queryContextDependencyType!.GetProperty("StateManager", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public)!.
                GetValue(v, new object[0]);

            if (stateManagerType.IsAssignableFrom(value.GetType()))
            {
                stateManager = value;
            }
            else
            {
                stateManager = ((dynamic)value).Value;
            }
        }
        else
        {
            var v = queryContextFactoryType!.GetProperty("StateManager", BindingFlags.NonPublic | BindingFlags.Instance)!.
                GetValue(queryContextFactory, new object[0]);

            if (stateManagerType.IsAssignableFrom(v.GetType()))
            {
                stateManager = v;
            }
            else
            {
                stateManager = ((dynamic)v).Value;
            }
        }

        // Returns the state manager's Context, the DbContext, bound at run time through dynamic.
        return ((dynamic)stateManager!).Context;
    }

    /// <summary>
    /// Performs context.Database.GetService&lt;IDatabaseCreator&gt;() by reflection. The static
    /// generic extension method is invoked with the DatabaseFacade as its single argument; Invoke
    /// ignores the target for a static method. The creator's concrete type lives in the provider
    /// package, so its assembly names the provider used by the switch in RegisterEfCoreProvider.
    /// </summary>
    internal static Assembly ResolveDatabaseCreatorAssembly(object context, Assembly openAssembly)
    {
        Type iDatabaseCreatorType = openAssembly.GetType("Microsoft.EntityFrameworkCore.Storage.IDatabaseCreator")!;
        // .Database.GetService<IDatabaseCreator>()
        var dbType = openAssembly.GetType("Microsoft.EntityFrameworkCore.DbContext");
        var databaseProp = dbType!.GetProperty("Database")!;
        var dbExtensionType = openAssembly.GetType("Microsoft.EntityFrameworkCore.Infrastructure.AccessorExtensions")!;
        // Picks the one-parameter GetService overload; First throws InvalidOperationException if
        // there is none.
        var dbGetServiceMethodInfo =
            dbExtensionType.GetMethods().Where(m => m.Name == "GetService" && m.GetParameters().Length == 1).First();
        var value = databaseProp.GetValue(context)!;
        var creator = dbGetServiceMethodInfo.MakeGenericMethod(iDatabaseCreatorType).Invoke(value, new[] { value });
        return creator!.GetType().Assembly;
    }

    /// <summary>
    /// Registers EF as a type, DbFunctions through RegisterStaticMethod, and DbFunctionsExtensions
    /// and EntityFrameworkQueryableExtensions as extension-method holders. All four are looked up
    /// by full name in the EF Core assembly.
    /// </summary>
    internal static void RegisterEfCoreFunctions(EvalContext context, Assembly assembly)
    {
        Type efType = assembly.GetType("Microsoft.EntityFrameworkCore.EF")!;
        context.RegisterType(efType);

        var dbFunctionType = assembly.GetType("Microsoft.EntityFrameworkCore.DbFunctions")!;
        context.RegisterStaticMethod(dbFunctionType);

        var dbFunctionExtensionsType = assembly.GetType("Microsoft.EntityFrameworkCore.DbFunctionsExtensions")!;
        context.RegisterExtensionMethod(dbFunctionExtensionsType);

        var entityFrameworkQueryableExtensions = assembly.GetType("Microsoft.EntityFrameworkCore.EntityFrameworkQueryableExtensions")!;
        context.RegisterExtensionMethod(entityFrameworkQueryableExtensions);
    }

    internal static void RegisterSqlServerExtensions(EvalContext context, Assembly closestAssembly)
    {
        // GetExportedTypes lists only public types, and full names are unique within an assembly,
        // so SingleOrDefault yields one type or null. A null result is skipped without error.
        var sqlServerDbFunctionsExtensionsType = closestAssembly.GetExportedTypes().SingleOrDefault(a => a.FullName.Equals("Microsoft.EntityFrameworkCore.SqlServerDbFunctionsExtensions"));
        if (sqlServerDbFunctionsExtensionsType != null)
        {
            context.RegisterExtensionMethod(sqlServerDbFunctionsExtensionsType);
        }
    }

    internal static void RegisterMySqlExtensions(EvalContext context, Assembly closestAssembly)
    {
        // The lookup uses the Microsoft.EntityFrameworkCore namespace even though it searches the
        // MySQL provider's assembly.
        var mySqlDbFunctionsExtensionsType = closestAssembly.GetExportedTypes().SingleOrDefault(a => a.FullName.Equals("Microsoft.EntityFrameworkCore.MySqlDbFunctionsExtensions"));
        if (mySqlDbFunctionsExtensionsType != null)
        {
            context.RegisterExtensionMethod(mySqlDbFunctionsExtensionsType);
        }
    }

    /// <summary>
    /// Registers up to two types, the general function extensions and the full-text search
    /// extensions. Each is optional and independent of the other.
    /// </summary>
    internal static void RegisterNpgsqlExtensions(EvalContext context, Assembly closestAssembly)
    {
        var npgsqlDbFunctionsExtensionsType = closestAssembly.GetExportedTypes().SingleOrDefault(a => a.FullName.Equals("Microsoft.EntityFrameworkCore.NpgsqlDbFunctionsExtensions"));
        if (npgsqlDbFunctionsExtensionsType != null)
        {
            context.RegisterExtensionMethod(npgsqlDbFunctionsExtensionsType);
        }

        var npgsqlFullTextSearchExtensionsType = closestAssembly.GetExportedTypes().SingleOrDefault(a => a.FullName.Equals("Microsoft.EntityFrameworkCore.NpgsqlFullTextSearchDbFunctionsExtensions"));
        if (npgsqlFullTextSearchExtensionsType != null)
        {
            context.RegisterExtensionMethod(npgsqlFullTextSearchExtensionsType);
        }
    }

    /// <summary>
    /// Entity Framework 6 counterpart of IsEfCoreQuery, matching type names that start with
    /// "System.Data.Entity". It shares the same CustomCacheKey, so if an EF Core assembly was
    /// recorded first, an EF6 query throws here, and the reverse also holds.
    /// </summary>
    internal static bool IsEf6Query(IQueryable query, EvalContext context)
    {
        bool isDbContext;
        if (query.GetType().FullName is { })
        {
            isDbContext = query.GetType().FullName!.StartsWith("System.Data.Entity");
        }
        else
        {
            // should never happen
            isDbContext = false;
        }

        // specific for Entity Framework
        if (isDbContext)
        {
            if (!EvalManager.DefaultContext.DisableAutoRegisterEntityFramework)
            {
                var assemblyName = query.GetType().Assembly;
                // The key is set before the registration call, as in the EF Core path, so a failed
                // registration is never retried.
                if (String.IsNullOrEmpty(EvalManager.DefaultContext.CustomCacheKey))
                {
                    try
                    {
                        EvalManager.DefaultContext.CustomCacheKey = assemblyName.FullName!;

                        // try to register Entity Framework by default
                        context.RegisterEntityFrameworkAssembly(query);
                    }
                    catch
                    {
                    }
                }
                else if (!EvalManager.DefaultContext.CustomCacheKey.Equals(assemblyName.FullName))
                {
                    throw new Exception("Oops! Multiple version of EF Core is currently used in your project. This scenario is currently unsupported. You can disable the auto registration with \"EvalManager.DefaultContext.DisableAutoRegisterEntityFramework = true\"");
                }
            }
        }

        return isDbContext;
    }

    /// <summary>
    /// Registers QueryableExtensions, then finds the ObjectContext and builds a store command only
    /// to inspect its type. SqlFunctions registration happens only when the command matches none of
    /// the six provider tests. For example, an NpgsqlCommand sets isNpgSql, so nothing more is
    /// registered.
    /// </summary>
    internal static void RegisterEf6Provider(IQueryable query, EvalContext context)
    {
        Assembly assembly = query.GetType().Assembly;

        RegisterEf6QueryableExtensions(context, assembly);

        object sqlContext = GetDbContext(query, assembly);

        // The command is created for its type only; it is never executed or disposed here.
        DbCommand command = CreateDbCommand(sqlContext);

        bool isMySql = command.GetType().FullName.Contains("MySql");
        bool isSQLCE = command.GetType().Name == "SqlCeCommand";
        bool isOracle = command.GetType().Namespace.Contains("Oracle");
        bool isNpgSql = command.GetType().Name == "PgSqlCommand" || command.GetType().Name == "NpgsqlCommand";
        bool isHanaDB = command.GetType().Namespace.Contains("Hana");
        bool isEffort = command.GetType().FullName.Contains("Effort");

        // The provider assembly is resolved before the provider check, so its reflection path
        // runs, and can throw, even for providers that end up skipped.
        Assembly closestAssembly = GetProviderAssembly(sqlContext);

        if (!(isMySql || isSQLCE || isOracle || isNpgSql || isHanaDB || isEffort))
        {
            RegisterProviderTypes(context, closestAssembly);
        }
    }

    /// <summary>
    /// Uses dynamic to go from context.Connection to its StoreConnection, the provider's own
    /// DbConnection, and asks that connection for a command. The cast throws if the result is not a
    /// DbCommand.
    /// </summary>
    public static DbCommand CreateDbCommand(object context)
    {
        var connection = ((dynamic)context).Connection;
        var command = connection.StoreConnection.CreateCommand();
        return (DbCommand)command;
    }

    /// <summary>
    /// Reads Context from the base type of the unwrapped query; for an ObjectQuery&lt;T&gt; that is
    /// the non-generic ObjectQuery, which declares it.
    /// </summary>
    internal static object GetDbContext(IQueryable query, Assembly assembly)
    {
        object internalQuery = GetInnerObjectQuery(query, assembly);
        return internalQuery.GetType().BaseType!.GetProperty("Context")!.GetValue(internalQuery, null);
    }

    /// <summary>
    /// Unwraps a query down to its ObjectQuery. An exact ObjectQuery is returned as is. An exact
    /// DbQuery goes through InternalQuery.ObjectQuery. Any other type tries a non-public
    /// InternalQuery property, then an "inner" field, then an InnerQuery property, recursing on
    /// wrapped queryables.
    /// </summary>
    internal static object GetInnerObjectQuery(IQueryable query, Assembly dataEntityAssembly)
    {
        Type objectQueryType = dataEntityAssembly.GetType("System.Data.Entity.Core.Objects.ObjectQuery");
        // The comparison is exact type equality, so a subclass such as ObjectQuery<T> does not
        // return here and falls through to the unwrapping paths.
        if (query.GetType() == objectQueryType)
        {
            return query;
        }

        Type dbQueryType = dataEntityAssembly.GetType("System.Data.Entity.Infrastructure.DbQuery");

        // Alias of query, used only by the DbQuery branch.
        IQueryable queryable = query;

        if (query.GetType() != dbQueryType)
        {
            var internalQueryProperty = query.GetType().GetProperty("InternalQuery", BindingFlags.NonPublic | BindingFlags.Instance);
            if (internalQueryProperty != null)
            {
                var internalQueryValue = internalQueryProperty.GetValue(query, null);

                return internalQueryValue.GetType().GetProperty("ObjectQuery", BindingFlags.Public | BindingFlags.Instance).GetValue(internalQueryValue, null);
            }
            else
            {
                // IgnoreCase lets the name match "inner", "Inner" or "INNER", with any visibility.
                var internalQueryField = query.GetType().GetField("inner"
                    , BindingFlags.IgnoreCase | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
                if (internalQueryField != null)
                {
                    var ret = internalQueryField.GetValue(query) as IQueryable;
                    // The query != ret check stops a wrapper that returns itself from recursing
                    // forever; deeper cycles are not guarded against.
                    if (ret != null && query != ret)
                    {
                        return GetInnerObjectQuery(ret, dataEntityAssembly);
                    }
                }

                var innerQueryProperty = query.GetType().GetProperty("InnerQuery", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
                if (innerQueryProperty != null)
                {
                    var ret = innerQueryProperty.GetValue(query, null) as IQueryable;
                    if (ret != null && query != ret)
                    {
                        return GetInnerObjectQuery(ret, dataEntityAssembly);
                    }
                }

                // Reached when no route applies, or when each wrapped value found was null, not an
                // IQueryable, or the query itself.
                throw new Exception("NO MESSAGE!");
            }
        }
        else
        {
            // InternalQuery is non-public and declared on DbQuery, so it is looked up on that type
            // rather than on query.GetType().
            var internalQueryProperty = dataEntityAssembly.GetType("System.Data.Entity.Infrastructure.DbQuery").GetProperty("InternalQuery", BindingFlags.NonPublic | BindingFlags.Instance);
            var internalQueryValue = internalQueryProperty.GetValue(queryable, null);

            return internalQueryValue.GetType().GetProperty("ObjectQuery", BindingFlags.Instance | BindingFlags.Public).GetValue(internalQueryValue, null);
        }
    }

    /// <summary>
    /// Reads the workspace's private _itemsSSpace field, enumerates its Value and takes the first
    /// item's non-public ProviderManifest. The manifest's assembly identifies the provider. An
    /// empty collection gives null, and the next dynamic call then throws.
    /// </summary>
    internal static Assembly GetProviderAssembly(object context)
    {
        dynamic metadataWorkspace = ((dynamic)context).MetadataWorkspace;
        var itemsField = metadataWorkspace.GetType().GetField("_itemsSSpace", BindingFlags.Instance | BindingFlags.NonPublic);
        var items = itemsField.GetValue(metadataWorkspace);
        var firstItem = Enumerable.FirstOrDefault(items.Value);
        var providerManifestProperty = firstItem.GetType().GetProperty("ProviderManifest", BindingFlags.Instance | BindingFlags.NonPublic);
        var providerManifest = providerManifestProperty.GetValue(firstItem, null);
        return (Assembly)providerManifest.GetType().Assembly;
    }

    /// <summary>
    /// QueryableExtensions is registered with RegisterType, not RegisterExtensionMethod as in the
    /// EF Core path.
    /// </summary>
    internal static void RegisterEf6QueryableExtensions(EvalContext context, Assembly assembly)
    {
        var queryableExtensionsType = assembly.GetType("System.Data.Entity.QueryableExtensions")!;
        context.RegisterType(queryableExtensionsType);
    }

    /// <summary>
    /// Registers System.Data.Entity.SqlServer.SqlFunctions only when the provider assembly exports
    /// it; otherwise the method returns without effect.
    /// </summary>
    internal static void RegisterProviderTypes(EvalContext context, Assembly closestAssembly)
    {
        var sqlFunctionsType = closestAssembly.GetExportedTypes().SingleOrDefault(a => a.FullName.Equals("System.Data.Entity.SqlServer.SqlFunctions"));
        if (sqlFunctionsType != null)
        {
            context.RegisterType(sqlFunctionsType);
        }
    }
}
