/*
 * Detects whether an IQueryable comes from EF Core or EF6 by checking the prefix of its runtime
 * type name. On the first such query, it registers that framework's query types and functions with
 * an EvalContext so expressions can call them. The two Try methods share one field,
 * EvalManager.DefaultContext.EntityFrameworkAssemblyFullName: the first framework assembly seen
 * fixes its full name, and a later query from an assembly with a different full name throws. The
 * Register…Provider methods reach the database provider through private fields and properties,
 * read by reflection and dynamic binding. They add provider-specific function types only for
 * providers they recognise by name.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using Microsoft.CSharp.RuntimeBinder;
using System.Data.Common;

namespace Z.Expressions
{
  internal class EntityFrameworkIntegration
  {
    /// <summary>
    /// Returns whether the query's runtime type name starts with the EF Core namespace, whether or
    /// not registration runs or succeeds. Registration happens only when auto-registration is
    /// enabled and no framework assembly name has been recorded yet.
    /// </summary>
    internal static bool TryAutoRegisterEfCore(IQueryable source, EvalContext context)
    {
      string @typeName = source.GetType().FullName;

      bool @isEfCore =
        typeName != null
        && typeName.StartsWith("Microsoft.EntityFrameworkCore");

      if (@isEfCore && !EvalManager.DefaultContext.DisableAutoRegisterEntityFramework)
      {
        Assembly @provider = source.GetType().Assembly;

        if (string.IsNullOrEmpty(EvalManager.DefaultContext.EntityFrameworkAssemblyFullName))
        {
          try
          {
            // The name is stored before registering. If RegisterEntityFrameworkCore throws, the
            // empty catch leaves the name recorded, so later queries from the same assembly skip
            // registration and do not retry it.
            EvalManager.DefaultContext.EntityFrameworkAssemblyFullName = @provider.FullName;
            context.RegisterEntityFrameworkCore(source);
          }
          catch
          {
          }
        }
        else if (!EvalManager.DefaultContext.EntityFrameworkAssemblyFullName.Equals(@provider.FullName))
        {
          // Reached when a query's framework assembly full name differs from the recorded one, for
          // example because of a different version. EF6 queries write the same field, so a process
          // that sees both frameworks also ends up here.
          throw new Exception("Oops! Multiple version of EF Core is currently used in your project. This scenario is currently unsupported. You can disable the auto registration with \"EvalManager.DefaultContext.DisableAutoRegisterEntityFramework = true\"");
        }
      }

      return @isEfCore;
    }

    /// <summary>
    /// Registers the general EF Core functions first. Unless the query runs on the in-memory
    /// provider, it then finds the database provider's assembly through the database creator
    /// service and adds function extensions for it. Only the three assembly simple names in the
    /// switch get extra registrations; any other name adds nothing more.
    /// </summary>
    internal static void RegisterEfCoreProvider(IQueryable source, EvalContext context)
    {
      Assembly @provider = source.GetType().Assembly;

      EntityFrameworkIntegration.RegisterEfFunctions(context, @provider);

      if (!EntityFrameworkIntegration.IsInMemoryProvider(source, @provider))
      {
        Assembly @databaseAssembly = EntityFrameworkIntegration.GetDatabaseServiceAssembly(EntityFrameworkIntegration.GetStateManager(source, @provider), @provider);

        switch (@databaseAssembly.GetName().Name)
        {
          case "Microsoft.EntityFrameworkCore.SqlServer":
            EntityFrameworkIntegration.RegisterSqlServerExtensions(context, @databaseAssembly);
            break;
          case "Npgsql.EntityFrameworkCore.PostgreSQL":
            EntityFrameworkIntegration.RegisterNpgsqlExtensions(context, @databaseAssembly);
            break;
          case "Pomelo.EntityFrameworkCore.MySql":
            EntityFrameworkIntegration.RegisterMySqlExtensions(context, @databaseAssembly);
            break;
        }
      }
    }

    /// <summary>
    /// Reads the non-public _queryCompiler of the query provider, then that compiler's
    /// _queryContextFactory. A factory assignable to the relational query context factory type
    /// means the result is false. Otherwise the result is whether the factory's type name is
    /// exactly InMemoryQueryContextFactory.
    /// </summary>
    internal static bool IsInMemoryProvider(IQueryable source, Assembly provider)
    {
      object @queryCompiler = provider.GetType("Microsoft.EntityFrameworkCore.Query.Internal.EntityQueryProvider").GetField("_queryCompiler", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(source.Provider);

      object @queryContextFactory = @queryCompiler.GetType().GetField("_queryContextFactory", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(@queryCompiler);

      Assembly @factoryAssembly = @queryContextFactory.GetType().Assembly;

      // The relational type is looked up under the Internal namespace first and the public Query
      // namespace second. When neither exists, @type is null and the factory counts as
      // non-relational.
      Type @type = @factoryAssembly.GetType("Microsoft.EntityFrameworkCore.Query.Internal.RelationalQueryContextFactory") ?? @factoryAssembly.GetType("Microsoft.EntityFrameworkCore.Query.RelationalQueryContextFactory");

      bool @isRelational =
        @type != null
        && @type.IsAssignableFrom(@queryContextFactory.GetType());

      if (!@isRelational)
        return @queryContextFactory.GetType().Name == "InMemoryQueryContextFactory";

      return false;
    }

    /// <summary>
    /// Walks from the query provider to its query context factory and then to a state manager
    /// object. Three places are tried in order: a non-public _dependencies field on the relational
    /// factory type, a non-public Dependencies property on that type, and a non-public StateManager
    /// property on QueryContextFactory. The method returns the Context of the resolved object,
    /// which RegisterEfCoreProvider passes on as the database context.
    /// </summary>
    internal static object GetStateManager(IQueryable source, Assembly provider)
    {
      {
        Type @entityQueryProviderType = provider.GetType("Microsoft.EntityFrameworkCore.Query.Internal.EntityQueryProvider");

        Type @stateManagerType = provider.GetType("Microsoft.EntityFrameworkCore.ChangeTracking.Internal.IStateManager");

        Type @dependenciesType = provider.GetType("Microsoft.EntityFrameworkCore.Query.QueryContextDependencies");

        Type @queryContextFactoryType = provider.GetType("Microsoft.EntityFrameworkCore.Query.QueryContextFactory");

        dynamic @queryCompiler = @entityQueryProviderType.GetField("_queryCompiler", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(source.Provider);

        dynamic @queryContextFactory = @queryCompiler.GetType().GetField("_queryContextFactory", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(@queryCompiler);

        Assembly @factoryAssembly = @queryContextFactory.GetType().Assembly;

        Type @type = @factoryAssembly.GetType("Microsoft.EntityFrameworkCore.Query.Internal.RelationalQueryContextFactory") ?? @factoryAssembly.GetType("Microsoft.EntityFrameworkCore.Query.RelationalQueryContextFactory");

        dynamic @stateManager = (dynamic)null;

        dynamic @resolvedStateManager = (dynamic)null;

        // The field and the Dependencies property are looked up on the relational factory type
        // found above, but their values are read from the actual factory instance.
        FieldInfo @dependenciesField = @type.GetField("_dependencies", BindingFlags.NonPublic | BindingFlags.Instance);

        switch (@dependenciesField != null)
        {
          case true:
            {
              dynamic @dependencies = @dependenciesField.GetValue(@queryContextFactory);

              @stateManager = @dependenciesType.GetProperty("StateManager", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance).GetValue(@dependencies, new object[0]);


              // The object is used directly when it implements IStateManager. Otherwise it is
              // treated as a wrapper, and its Value is read through dynamic binding.
              if (@stateManagerType.IsAssignableFrom(@stateManager.GetType()))
                @resolvedStateManager = @stateManager;

              if (@resolvedStateManager == null)
              {

                @resolvedStateManager = @stateManager.Value;
              }
              break;
            }
          default:
            {
              // Reached only when the _dependencies field is absent. The Dependencies property is
              // tried next, and the StateManager property of the base factory type last.
              PropertyInfo @dependenciesProperty = @type.GetProperty("Dependencies", BindingFlags.NonPublic | BindingFlags.Instance);

              switch (@dependenciesProperty != null)
              {
                case true:
                  {
                    dynamic @dependencies = @dependenciesProperty.GetValue(@queryContextFactory, null);

                    @stateManager = @dependenciesType.GetProperty("StateManager", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance).GetValue(@dependencies, new object[0]);

                    break;
                  }
                default:
                  {
                    @stateManager = @queryContextFactoryType.GetProperty("StateManager", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(@queryContextFactory, new object[0]);

                    break;
                  }
              }


              // Same resolution as in the field branch: use the object itself if it implements
              // IStateManager, otherwise read its Value.
              if (@stateManagerType.IsAssignableFrom(@stateManager.GetType()))
                @resolvedStateManager = @stateManager;

              if (@resolvedStateManager == null)
              {

                @resolvedStateManager = @stateManager.Value;
              }
              break;
            }
        }

        return @resolvedStateManager.Context;
      }
    }

    /// <summary>
    /// Reads the context's Database property and calls the generic
    /// GetService&lt;IDatabaseCreator&gt; on it through reflection. The runtime type of the
    /// returned service comes from the database provider, so its assembly identifies which provider
    /// is in use.
    /// </summary>
    internal static Assembly GetDatabaseServiceAssembly(object dbcontext, Assembly assembly)
    {
      Type @databaseCreatorType = assembly.GetType("Microsoft.EntityFrameworkCore.Storage.IDatabaseCreator");

      Type @dbContextType = assembly.GetType("Microsoft.EntityFrameworkCore.DbContext");

      Type @accessorExtensionsType = assembly.GetType("Microsoft.EntityFrameworkCore.Infrastructure.AccessorExtensions");

      object @database = @dbContextType.GetProperty("Database").GetValue(@dbcontext, new object[0]);

      // GetService is a static extension method, so Invoke ignores its target argument and the
      // database facade is passed as the method's only parameter.
      return
        @accessorExtensionsType.GetMethod("GetService")
        .MakeGenericMethod(new[] { @databaseCreatorType })
        .Invoke(@database, new object[]
        {
          @database
        })
        .GetType().Assembly;
    }

    /// <summary>
    /// Looks up four types by full name in the EF Core assembly. EF is registered as a type,
    /// DbFunctions for its static methods, and DbFunctionsExtensions and
    /// EntityFrameworkQueryableExtensions as sources of extension methods.
    /// </summary>
    internal static void RegisterEfFunctions(EvalContext context, Assembly assembly)
    {
      Type @typedEF = assembly.GetType("Microsoft.EntityFrameworkCore.EF");

      context.RegisterType(new[] { @typedEF });

      Type @dbFunctionsType = assembly.GetType("Microsoft.EntityFrameworkCore.DbFunctions");

      context.RegisterStaticMethod(new[] { @dbFunctionsType });

      Type @dbFunctionsExtensionsType = assembly.GetType("Microsoft.EntityFrameworkCore.DbFunctionsExtensions");

      context.RegisterExtensionMethod(new[] { @dbFunctionsExtensionsType });

      Type @type = assembly.GetType("Microsoft.EntityFrameworkCore.EntityFrameworkQueryableExtensions");

      context.RegisterExtensionMethod(new[] { @type });
    }

    /// <summary>
    /// Scans the provider assembly's exported types for one exact full name. SingleOrDefault yields
    /// null when the type is absent, and then nothing is registered.
    /// </summary>
    internal static void RegisterSqlServerExtensions(EvalContext context, Assembly assembly)
    {
      Type @sqlServerType = (from x in assembly.GetExportedTypes()
                      where x.FullName.Equals("Microsoft.EntityFrameworkCore.SqlServerDbFunctionsExtensions")
                      select x)
      .SingleOrDefault();

      if (@sqlServerType != null)
        context.RegisterExtensionMethod(new[] { @sqlServerType });
    }

    /// <summary>
    /// Same lookup pattern as the SQL Server case, using the MySql extensions type name against the
    /// assembly found for that provider.
    /// </summary>
    internal static void RegisterMySqlExtensions(EvalContext context, Assembly assembly)
    {
      Type @mySqlType = (from x in assembly.GetExportedTypes()
                      where x.FullName.Equals("Microsoft.EntityFrameworkCore.MySqlDbFunctionsExtensions")
                      select x)
      .SingleOrDefault();

      if (@mySqlType != null)
        context.RegisterExtensionMethod(new[] { @mySqlType });
    }

    /// <summary>
    /// Runs two independent lookups against the same assembly. Each type found is registered on its
    /// own, so a missing full-text type does not block the general extensions.
    /// </summary>
    internal static void RegisterNpgsqlExtensions(EvalContext context, Assembly assembly)
    {
      Type @npgsqlType = (from x in assembly.GetExportedTypes()
                      where x.FullName.Equals("Microsoft.EntityFrameworkCore.NpgsqlDbFunctionsExtensions")
                      select x)
      .SingleOrDefault();

      if (@npgsqlType != null)
        context.RegisterExtensionMethod(new[] { @npgsqlType });

      Type @npgsqlFullTextType = (from x in assembly.GetExportedTypes()
                      where x.FullName.Equals("Microsoft.EntityFrameworkCore.NpgsqlFullTextSearchDbFunctionsExtensions")
                      select x)
      .SingleOrDefault();

      if (@npgsqlFullTextType != null)
        context.RegisterExtensionMethod(new[] { @npgsqlFullTextType });
    }

    /// <summary>
    /// Mirrors TryAutoRegisterEfCore for runtime types under System.Data.Entity. Because it reads
    /// and writes the same recorded assembly name, whichever framework registers first fixes the
    /// name for both.
    /// </summary>
    internal static bool TryAutoRegisterEf6(IQueryable source, EvalContext context)
    {
      string @typeName = source.GetType().FullName;

      bool @isEf6 =
        typeName != null
        && typeName.StartsWith("System.Data.Entity");

      if (@isEf6 && !EvalManager.DefaultContext.DisableAutoRegisterEntityFramework)
      {
        Assembly @provider = source.GetType().Assembly;

        if (string.IsNullOrEmpty(EvalManager.DefaultContext.EntityFrameworkAssemblyFullName))
        {
          try
          {
            // As in the EF Core path, the name is recorded before registration, so a swallowed
            // failure is not retried on later queries.
            EvalManager.DefaultContext.EntityFrameworkAssemblyFullName = @provider.FullName;
            context.RegisterEntityFramework6(source);
          }
          catch
          {
          }
        }
        else if (!EvalManager.DefaultContext.EntityFrameworkAssemblyFullName.Equals(@provider.FullName))
        {
          throw new Exception("Oops! Multiple version of EF Core is currently used in your project. This scenario is currently unsupported. You can disable the auto registration with \"EvalManager.DefaultContext.DisableAutoRegisterEntityFramework = true\"");
        }
      }

      return @isEf6;
    }

    /// <summary>
    /// Registers QueryableExtensions from the EF6 assembly, then unwraps the query to its object
    /// context. It creates a command on the store connection only to inspect the command's runtime
    /// type. SQL functions from the metadata's provider assembly are registered only when none of
    /// the type checks match.
    /// </summary>
    internal static void RegisterEf6Provider(IQueryable source, EvalContext context)
    {
      Assembly @provider = source.GetType().Assembly;

      EntityFrameworkIntegration.RegisterEf6QueryableExtensions(context, @provider);

      object @dbContext = EntityFrameworkIntegration.GetDbContext(source, @provider);

      DbCommand @command = EntityFrameworkIntegration.GetDbCommand(@dbContext);

      // The checks are substring or exact-name tests on the command type. For example, a type
      // named PgSqlCommand sets both @isPgSql and @isNpgsql, while NpgsqlCommand sets only
      // @isNpgsql.
      bool @isMySql = @command.GetType().FullName.Contains("MySql");
      bool @isSqlCe = @command.GetType().Name == "SqlCeCommand";
      bool @isOracle = @command.GetType().Namespace.Contains("Oracle");
      bool @isPgSql = @command.GetType().Name == "PgSqlCommand";
      bool @isNpgsql = @isPgSql || @command.GetType().Name == "NpgsqlCommand";
      bool @isHana = @command.GetType().Namespace.Contains("Hana");
      bool @isEffort = @command.GetType().FullName.Contains("Effort");

      // The provider assembly is read from metadata before the check, even though it is only used
      // when no check matched.
      Assembly @providerAssembly = EntityFrameworkIntegration.GetProviderAssemblyFromMetadata(@dbContext);

      if (!(@isMySql || @isSqlCe || @isOracle || @isPgSql || @isNpgsql || @isHana || @isEffort))
      {
        EntityFrameworkIntegration.RegisterEf6SqlFunctions(context, @providerAssembly);
      }
    }

    /// <summary>
    /// Connection and StoreConnection are resolved at runtime through dynamic binding on the object
    /// passed in, and the command comes from that store connection.
    /// </summary>
    public static DbCommand GetDbCommand(object context)
    {
      dynamic @objectContext = context;

      return
        @objectContext.Connection
        .StoreConnection
        .CreateCommand();
    }

    /// <summary>
    /// Unwraps the query to its underlying object query, then reads Context through the property
    /// declared on the object's base type.
    /// </summary>
    internal static object GetDbContext(IQueryable query, Assembly assembly)
    {
      object @internalQuery = EntityFrameworkIntegration.UnwrapObjectQuery(query, assembly);

      return @internalQuery.GetType().BaseType.GetProperty("Context").GetValue(@internalQuery, null);
    }

    /// <summary>
    /// Returns an exact ObjectQuery unchanged. For an exact DbQuery, it returns the ObjectQuery of
    /// its non-public InternalQuery. Other types are tried in order for an InternalQuery property,
    /// an inner field, and an InnerQuery property, recursing into wrapped queries until one
    /// resolves; it throws when none applies.
    /// </summary>
    internal static object UnwrapObjectQuery(IQueryable query, Assembly assembly)
    {
      Type @objectQueryType = assembly.GetType("System.Data.Entity.Core.Objects.ObjectQuery");

      // The comparison is on the exact runtime type, so subclasses fall through to the checks
      // below.
      if (query.GetType() == @objectQueryType)
        return query;

      Type @typeDbQuery = assembly.GetType("System.Data.Entity.Infrastructure.DbQuery");

      if (query.GetType() != @typeDbQuery)
      {
        PropertyInfo @propertyInfo = query.GetType().GetProperty("InternalQuery", BindingFlags.NonPublic | BindingFlags.Instance);

        if (@propertyInfo == null)
        {
          FieldInfo @fieldInfo = query.GetType().GetField("inner", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.IgnoreCase);

          if (@fieldInfo != null)
          {
            IQueryable @left = @fieldInfo.GetValue(query) as IQueryable;

            // The reference comparison stops recursion when a wrapper exposes itself as its inner
            // query, which would otherwise recurse without end.
            if (@left != null && (object)query != @left)
              return EntityFrameworkIntegration.UnwrapObjectQuery(@left, assembly);
          }

          PropertyInfo @innerQueryProperty = query.GetType().GetProperty("InnerQuery", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);

          if (@innerQueryProperty != null)
          {
            IQueryable @left = @innerQueryProperty.GetValue(query, null) as IQueryable;

            if (@left != null && (object)query != @left)
              return EntityFrameworkIntegration.UnwrapObjectQuery(@left, assembly);
          }

          throw new Exception("NO MESSAGE!");
        }

        object @internalQuery = @propertyInfo.GetValue(query, null);

        return @internalQuery.GetType().GetProperty("ObjectQuery", BindingFlags.Public | BindingFlags.Instance).GetValue(@internalQuery, null);
      }

      object @dbQueryInternalQuery = query.GetType().GetProperty("InternalQuery", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(query, null);

      return @dbQueryInternalQuery.GetType().GetProperty("ObjectQuery", BindingFlags.Public | BindingFlags.Instance).GetValue(@dbQueryInternalQuery, null);
    }

    /// <summary>
    /// Reads the non-public _itemsSSpace field of the metadata workspace, takes its Value, and
    /// picks the first item. It then reads that item's non-public ProviderManifest and returns the
    /// assembly of the manifest's runtime type.
    /// </summary>
    internal static Assembly GetProviderAssemblyFromMetadata(object objectContext)
    {
      dynamic @metadataWorkspace = ((dynamic)objectContext).MetadataWorkspace;

      dynamic @itemsSSpaceField = @metadataWorkspace.GetType().GetField("_itemsSSpace", BindingFlags.NonPublic | BindingFlags.Instance);

      dynamic @itemsSSpace = @itemsSSpaceField.GetValue(@metadataWorkspace);

      dynamic @firstItem = System.Linq.Enumerable.FirstOrDefault(@itemsSSpace.Value);

      dynamic @providerManifestProperty = @firstItem.GetType().GetProperty("ProviderManifest", BindingFlags.NonPublic | BindingFlags.Instance);

      dynamic @providerManifest = @providerManifestProperty.GetValue(@firstItem, null);

      return @providerManifest.GetType().Assembly;
    }

    /// <summary>
    /// QueryableExtensions is registered as a type, not through RegisterExtensionMethod as the EF
    /// Core extension classes are.
    /// </summary>
    internal static void RegisterEf6QueryableExtensions(EvalContext context, Assembly assembly)
    {
      Type @queryableExtensionsType = assembly.GetType("System.Data.Entity.QueryableExtensions");

      context.RegisterType(new[] { @queryableExtensionsType });
    }

    /// <summary>
    /// Looks up SqlFunctions by exact full name among the provider assembly's exported types and
    /// registers it as a type only when found.
    /// </summary>
    internal static void RegisterEf6SqlFunctions(EvalContext context, Assembly assembly)
    {
      Type @sqlFunctionsType = (from x in assembly.GetExportedTypes()
                      where x.FullName.Equals("System.Data.Entity.SqlServer.SqlFunctions")
                      select x)
      .SingleOrDefault();

      if (@sqlFunctionsType != null)
        context.RegisterType(new[] { @sqlFunctionsType });
    }
  }
}
