/*
 * Resolves a bulk operation's extra column options against its column mappings, and adds helpers
 * over EF Core metadata, providers and contexts. ResolveColumnExpressions checks six option
 * sources in a fixed order. For each member named there, it either adds an extended column with an
 * empty-flag property resolver, or gives the one existing mapping that direction, or throws. The
 * DbContext helpers find the entity type for a set of entities and tie an operation to a context's
 * transaction, timeout and logging. The remaining helpers recognise providers by name and build
 * table or view names, qualified by schema.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking.Internal;
using Microsoft.EntityFrameworkCore.Diagnostics.Internal;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Query;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.EntityFrameworkCore.Update;
using Microsoft.Extensions.Logging;
using GarbeNia;
using Z.EntityFramework.Extensions;
using Z.EntityFramework.Extensions.EFCore;

internal static partial class BulkOperationExtensions2
{
    #region Z.EntityFramework.EFCore

    #region BulkOperation

    /// <summary>
    /// Gives the same outcome as ResolveColumnsByExpression with InputOutput. Here the error is
    /// held in a local, and the wrapping exception is thrown after the try block instead of from
    /// inside the catch.
    /// </summary>
    internal static void ResolveInputOutputExpressionColumns<T>(this BulkOperation<T> @this)
        where T : class
    {
        var success = false;
        Exception error = null;

        try
        {
            // Each member path's ToString text is compared with a mapping's SourceName, so the
            // path text and the source name must be spelled the same for a match.
            foreach (var parameter in ExpressionExtensions2.ToMemberPaths(@this.ColumnAddOrUpdateInputOutputExpression))
            {
                var memberName = parameter.ToString();
                // ToList materialises the matches so the count can choose among three cases: a new
                // column, an update, or an ambiguity error.
                var selectedColumns = @this.ColumnMappings.Where(column => column.SourceName == memberName).ToList();

                if (selectedColumns.Count == 0)
                {
                    // NEW COLUMN
                    @this.ColumnMappingsExtended.Add(parameter);

                    // The resolver is added only when the key is missing, so a member listed twice
                    // keeps its first resolver and Dictionary.Add does not throw on the duplicate
                    // key.
                    if (!@this.PropertyResolvers.ContainsKey(memberName))
                        @this.PropertyResolvers.Add(memberName, new BulkPropertyResolver { Flags = ColumnFlags.None });
                }
                else if (selectedColumns.Count == 1)
                {
                    // UPDATE
                    selectedColumns.Single().Direction = ColumnMappingDirectionType.InputOutput;
                }
                else if (selectedColumns.Count > 1)
                {
                    // Two or more mappings with the same source name are ambiguous. This is thrown
                    // inside the try, so callers see it as the inner exception of the wrapping
                    // message.
                    throw new Exception(string.Format(ExceptionMessageCore.Unexpected_FoundMoreThanOneProperty, memberName));
                }
            }

            success = true;
        }
        catch (Exception ex)
        {
            error = ex;
        }

        // success stays false only when the catch ran, so error always holds the cause here.
        if (!success)
            throw new Exception("An error occured while resolving ColumnAddOrUpdateInputOutput expression or name (EFE). See the inner exception for details.", error);
    }

    /// <summary>
    /// Gives the same outcome as ResolveColumnsByName with Output, using the same flag-and-rethrow
    /// pattern as ResolveInputOutputExpressionColumns.
    /// </summary>
    internal static void ResolveOutputColumns<T>(this BulkOperation<T> @this)
        where T : class
    {
        var success = false;
        Exception error = null;

        try
        {
            // Names are matched by exact, case-sensitive string equality against SourceName.
            foreach (string mappingName in @this.ColumnAddOrUpdateOutputNames)
            {
                var selectedColumns = @this.ColumnMappings.Where(column => column.SourceName == mappingName).ToList();
                if (selectedColumns.Count == 0)
                {
                    // NEW COLUMN
                    @this.ColumnMappingNamesExtended.Add(mappingName);

                    if (!@this.PropertyResolvers.ContainsKey(mappingName))
                        @this.PropertyResolvers.Add(mappingName, new BulkPropertyResolver { Flags = ColumnFlags.None });
                }
                else if (selectedColumns.Count == 1)
                {
                    // UPDATE
                    selectedColumns.Single().Direction = ColumnMappingDirectionType.Output;
                }
                else if (selectedColumns.Count > 1)
                {
                    throw new Exception(string.Format(ExceptionMessageCore.Unexpected_FoundMoreThanOneProperty, mappingName));
                }
            }

            success = true;
        }
        catch (Exception ex)
        {
            error = ex;
        }

        if (!success)
            throw new Exception("An error occured while resolving ColumnAddOrUpdateOutput expression or name (Bulk). See the inner exception for details.", error);
    }

    /// <summary>
    /// The four one-line resolvers only pick the option source, the direction and the option name
    /// that goes into the error message.
    /// </summary>
    internal static void ResolveInputExpressionColumns<T>(this BulkOperation<T> @this) where T : class
        => ResolveColumnsByExpression(@this, @this.ColumnAddOrUpdateInputExpression, ColumnMappingDirectionType.Input, "ColumnAddOrUpdateInput");

    internal static void ResolveInputColumns<T>(this BulkOperation<T> @this) where T : class
        => ResolveColumnsByName(@this, @this.ColumnAddOrUpdateInputNames, ColumnMappingDirectionType.Input, "ColumnAddOrUpdateInput");

    internal static void ResolveInputOutputColumns<T>(this BulkOperation<T> @this) where T : class
        => ResolveColumnsByName(@this, @this.ColumnAddOrUpdateInputOutputNames, ColumnMappingDirectionType.InputOutput, "ColumnAddOrUpdateInputOutput");

    internal static void ResolveOutputExpressionColumns<T>(this BulkOperation<T> @this) where T : class
        => ResolveColumnsByExpression(@this, @this.ColumnAddOrUpdateOutputExpression, ColumnMappingDirectionType.Output, "ColumnAddOrUpdateOutput");

    /// <summary>
    /// Same rules as ResolveInputOutputExpressionColumns, for any direction: a member with no mapping is
    /// added as an extra column, a member with one mapping gets the direction, and a member with
    /// several mappings is an error.
    /// </summary>
    private static void ResolveColumnsByExpression<T>(BulkOperation<T> @this, System.Linq.Expressions.LambdaExpression expression, ColumnMappingDirectionType direction, string optionName) where T : class
    {
        try
        {
            // Any exception thrown while walking the expression or matching its members, including
            // the ambiguity error below, is caught and wrapped with the option name.
            foreach (var parameter in ExpressionExtensions2.ToMemberPaths(expression))
            {
                var memberName = parameter.ToString();
                var selectedColumns = @this.ColumnMappings.Where(column => column.SourceName == memberName).ToList();
                if (selectedColumns.Count == 0)
                {
                    @this.ColumnMappingsExtended.Add(parameter);
                    if (!@this.PropertyResolvers.ContainsKey(memberName))
                        @this.PropertyResolvers.Add(memberName, new BulkPropertyResolver { Flags = ColumnFlags.None });
                }
                else if (selectedColumns.Count == 1)
                {
                    // This overwrites any direction set earlier, so the last option source handled
                    // for a member decides its direction.
                    selectedColumns[0].Direction = direction;
                }
                else
                {
                    throw new Exception(string.Format(ExceptionMessageCore.Unexpected_FoundMoreThanOneProperty, memberName));
                }
            }
        }
        catch (Exception ex)
        {
            // With optionName "ColumnAddOrUpdateInput" the message reads "An error occured while
            // resolving ColumnAddOrUpdateInput expression or name (EFE)…", and the original
            // exception is kept as the inner exception.
            throw new Exception("An error occured while resolving " + optionName + " expression or name (EFE). See the inner exception for details.", ex);
        }
    }

    /// <summary>Same as ResolveColumnsByExpression, with the members given by name.</summary>
    private static void ResolveColumnsByName<T>(BulkOperation<T> @this, List<string> names, ColumnMappingDirectionType direction, string optionName) where T : class
    {
        try
        {
            foreach (var mappingName in names)
            {
                var selectedColumns = @this.ColumnMappings.Where(column => column.SourceName == mappingName).ToList();
                if (selectedColumns.Count == 0)
                {
                    // Name-based extra columns go to ColumnMappingNamesExtended, whereas
                    // expression-based ones go to ColumnMappingsExtended as member paths.
                    @this.ColumnMappingNamesExtended.Add(mappingName);
                    if (!@this.PropertyResolvers.ContainsKey(mappingName))
                        @this.PropertyResolvers.Add(mappingName, new BulkPropertyResolver { Flags = ColumnFlags.None });
                }
                else if (selectedColumns.Count == 1)
                {
                    selectedColumns[0].Direction = direction;
                }
                else
                {
                    throw new Exception(string.Format(ExceptionMessageCore.Unexpected_FoundMoreThanOneProperty, mappingName));
                }
            }
        }
        catch (Exception ex)
        {
            throw new Exception("An error occured while resolving " + optionName + " expression or name (Bulk). See the inner exception for details.", ex);
        }
    }

    /// <summary>
    /// The order matters because later sources overwrite earlier directions. For example, if "Name"
    /// appears in both ColumnAddOrUpdateInputNames and ColumnAddOrUpdateOutputNames and has one
    /// mapping, it ends up with Output.
    /// </summary>
    internal static void ResolveColumnExpressions<T>(this BulkOperation<T> @this)
        where T : class
    {
        if (@this.ColumnAddOrUpdateInputExpression != null)
            ResolveInputExpressionColumns(@this);

        // A name list runs only when it is non-null and non-empty, while an expression runs
        // whenever it is non-null.
        if (@this.ColumnAddOrUpdateInputNames != null && @this.ColumnAddOrUpdateInputNames.Count > 0)
            ResolveInputColumns(@this);

        if (@this.ColumnAddOrUpdateInputOutputExpression != null)
            ResolveInputOutputExpressionColumns(@this);

        if (@this.ColumnAddOrUpdateInputOutputNames != null && @this.ColumnAddOrUpdateInputOutputNames.Count > 0)
            ResolveInputOutputColumns(@this);

        if (@this.ColumnAddOrUpdateOutputExpression != null)
            ResolveOutputExpressionColumns(@this);

        if (@this.ColumnAddOrUpdateOutputNames != null && @this.ColumnAddOrUpdateOutputNames.Count > 0)
            ResolveOutputColumns(@this);
    }

    #endregion BulkOperation

    #region ColumnModification extension

    /// <summary>
    /// For Added commands, OnAdd and OnAddOrUpdate count as generated. For Modified commands,
    /// OnUpdate and OnAddOrUpdate count. Every other state returns false; for example, a Modified
    /// row with an OnAdd property gives false.
    /// </summary>
    public static bool IsGeneratedOnAddOrUpdate(this ColumnModification @this, ModificationCommand command)
    {
        if (command.EntityState == EntityState.Added)
        {
            if (@this.Property.ValueGenerated == ValueGenerated.OnAdd)
                return true;

            if (@this.Property.ValueGenerated == ValueGenerated.OnAddOrUpdate)
                return true;

            return false;
        }

        // Deleted, Unchanged and Detached commands have no generated values on this path.
        if (command.EntityState != EntityState.Modified)
            return false;

        if (@this.Property.ValueGenerated == ValueGenerated.OnAddOrUpdate)
            return true;

        return @this.Property.ValueGenerated == ValueGenerated.OnUpdate;
    }

    #endregion ColumnModification extension

    #region DbContext

    /// <summary>
    /// The type is looked up in this order: T, unless T is object, in which case the first entity's
    /// runtime type; then that runtime type's base chain; and finally the first modification
    /// command's entry, which overrides both when present.
    /// </summary>
    public static IEntityType ResolveEntityType<T>(this DbContext context, IEnumerable<object> entities, List<ModificationCommand> modificationCommands = null)
    {
        // First throws on an empty sequence, so callers must pass at least one entity.
        var firstEntity = entities.First();

        var modelZInfo = context.Model.ToZInfo();
        var entityType = typeof(T) != typeof(object)
            ? modelZInfo.FindEntityType(typeof(T))
            : modelZInfo.FindEntityType(firstEntity.GetType());

        if (entityType == null)
        {
            // The fallback walks the base chain of the first entity's runtime type, not of T, so a
            // proxy or an unmapped subclass can still resolve to a mapped ancestor.
            entityType = FindBaseEntityType(firstEntity.GetType(), modelZInfo);
        }

        if (modificationCommands != null)
        {
            // The result is replaced only when the first command has at least one entry. An empty
            // command list leaves the type found above unchanged.
            if (modificationCommands.Count > 0 && modificationCommands[0].Entries.Count > 0)
            {
                entityType = modificationCommands[0].Entries[0].EntityType;
            }
        }

        if (entityType == null)
        {
            // Anonymous types get their own message, because they can never be found in the model
            // without an explicit entity type.
            var isAnonymousType = ObjectExtensions.IsAnonymousType(typeof(T));

            if (isAnonymousType)
                throw new Exception("Oops! It looks like you used an anonymous type without specifying the entity type. An anonymous list is supported if you specify the corresponding entity type like `context.BulkInsert<EntitySimple>(anonymousList)` or `context.BulkInsert(typeof(EntitySimple), anonymousList)`.");

            throw new Exception(string.Format(ExceptionMessageCore.Unexpected_EntityType, typeof(T), entities.First().GetType()));
        }

        return entityType;
    }

    /// <summary>
    /// The walk starts with the type itself and climbs BaseType until a match is found or the chain
    /// ends. For example, with Manager : Employee and only Employee mapped, Manager misses and
    /// Employee is returned. If no ancestor is mapped, the result is null.
    /// </summary>
    internal static IEntityType? FindBaseEntityType(Type entityType, ModelZInfo modelZInfo)
    {
        IEntityType entityModel = null;
        var currentType = entityType;
        while ((currentType != null) && (entityModel == null))
        {
            entityModel = modelZInfo.FindEntityType(currentType);
            currentType = currentType.BaseType;
        }

        return entityModel;
    }

    /// <summary>
    /// Unlike ResolveEntityType, this helper never returns null: it tries a direct lookup, then the
    /// base chain, and then throws with the type's name.
    /// </summary>
    internal static IEntityType GetEntityTypeOrThrow(ModelZInfo modelZInfo, Type type)
    {
        var entityType = modelZInfo.FindEntityType(type);
        if (entityType == null)
        {
            entityType = FindBaseEntityType(type, modelZInfo);
            if (entityType == null)
                throw new Exception("Oops! The " + type.Name + " has not been found in the context.");
        }

        return entityType;
    }

    /// <summary>
    /// Ties an operation to a context: the original context, the in-memory flag and context, the
    /// context's current transaction and its command timeout (when the operation sets none), and
    /// the command log.
    /// </summary>
    internal static void AssignContext(BulkOperation @this, DbContext context)
    {
        // Each assignment below fills only a value the operation has not set, so settings chosen
        // by the caller take precedence over the context's.
        if (@this.OriginalContext == null)
            @this.OriginalContext = context;

        // An in-memory context returns early, so the operation takes no transaction, timeout or
        // command logging from it.
        if (IsInMemoryProvider(context))
        {
            @this.IsEFCoreInMemory = true;
            if (@this.InMemoryContext == null)
                @this.InMemoryContext = context;
            return;
        }

        if (@this.Transaction == null)
        {
            // The EF transaction is unwrapped to its underlying DbTransaction, so the bulk
            // commands can join the transaction the context already started.
            var currentTransaction = context.Database.CurrentTransaction;
            if (currentTransaction != null)
                @this.Transaction = Microsoft.EntityFrameworkCore.Storage.DbContextTransactionExtensions.GetDbTransaction(currentTransaction);
        }

        // A BatchTimeout of 0 is treated as unset. The context's command timeout is copied only
        // when one is configured.
        if (@this.BatchTimeout == 0)
        {
            var timeout = context.Database.GetCommandTimeout();
            if (timeout.HasValue)
                @this.BatchTimeout = timeout.Value;
        }

        if (@this.Log == null)
            @this.EnableCommandLogging(context);
    }

    internal static void EnableCommandLogging(this BulkOperation @this, DbContext context)
    {
        // Logging is skipped entirely when the config flag is set. Otherwise Log is assigned only
        // if the context's command logger exists and has Information enabled, so a disabled logger
        // adds no overhead.
        if (!EFCoreConfig.DisableAutoLoggingCommand)
        {
            var commandLogger = new CommandLogger();
            // The accessor is invoked on the DatabaseFacade and its result is cast to the command
            // diagnostics logger. A different result type makes the cast throw.
            commandLogger.DbCommandLogger = (DiagnosticsLogger<DbLoggerCategory.Database.Command>)BulkOperationDispatcher.CommandLoggerAccessor.Invoke(context.Database);
            if (commandLogger.DbCommandLogger.Logger != null && commandLogger.DbCommandLogger.Logger.IsEnabled(LogLevel.Information))
                @this.Log = commandLogger.LogCommand;
        }
    }

    #endregion DbContext

    #region DbConnectionAccessor extension

    public static DbConnection GetProviderDbConnection(this DbContext @this)
    {
        // For the two named Devart providers, the connection is fetched by reflection from a
        // facade extension class found in the same assembly as the connection type. Every other
        // provider uses GetDbConnection.
        if (@this.Database.ProviderName == "Devart.Data.Oracle.Entity.EFCore")
        {
            var assemblyContainingFacadeExtension = @this.Database.GetDbConnection().GetType().Assembly;
            var efFacadeExtensions = assemblyContainingFacadeExtension.GetType("Microsoft.EntityFrameworkCore.OracleRelationalDatabaseFacadeExtensions");
            var methodInfo = efFacadeExtensions.GetMethod("GetOracleConnection", BindingFlags.Public | BindingFlags.Static);

            // GetOracleConnection is static, so Invoke ignores its first argument, and the facade
            // itself is passed as the only parameter.
            return (DbConnection)methodInfo.Invoke(efFacadeExtensions, new object[] { @this.Database });
        }

        if (@this.Database.ProviderName == "Devart.Data.MySql.Entity.EFCore")
        {
            var assemblyContainingFacadeExtension = @this.Database.GetDbConnection().GetType().Assembly;
            var efFacadeExtensions = assemblyContainingFacadeExtension.GetType("Microsoft.EntityFrameworkCore.MySqlRelationalDatabaseFacadeExtensions");
            var methodInfo = efFacadeExtensions.GetMethod("GetMySqlConnection", BindingFlags.Public | BindingFlags.Static);

            return (DbConnection)methodInfo.Invoke(efFacadeExtensions, new object[] { @this.Database });
        }

        return @this.Database.GetDbConnection();
    }

    internal static ValueGenerationManager GetValueGenerationManager(this DbContext @this)
    {
        // Both service getters cast to concrete EF Core classes, so a replaced service
        // implementation makes the cast throw InvalidCastException.
        return (ValueGenerationManager)@this.Database.GetService<IValueGenerationManager>();
    }

    public static StateManager GetStateManager(this DbContext @this)
    {
        return (StateManager)@this.Database.GetService<IStateManager>();
    }

    #endregion DbConnectionAccessor extension

    #region Provider

    public static bool IsInMemoryProvider(this DbContext @this)
    {
        // In-memory and SQLite require an exact provider name, while Npgsql, MySql and Oracle
        // match any provider whose name contains that text.
        return @this.Database.ProviderName == "Microsoft.EntityFrameworkCore.InMemory";
    }

    public static bool IsNpgsqlProvider(this DbContext @this)
    {
        var database = @this.Database;
        if (database == null)
            return false;

        // Contains is case-sensitive, so a provider name such as
        // "Npgsql.EntityFrameworkCore.PostgreSQL" matches but a lowercase variant would not.
        return database.ProviderName.Contains("Npgsql");
    }

    public static bool IsMySqlProvider(this DbContext @this)
    {
        var database = @this.Database;
        if (database == null)
            return false;

        return database.ProviderName.Contains("MySql");
    }

    public static bool IsSqlServerProvider(this DbContext @this)
    {
        // SQL Server is recognised by the assembly of the registered IDatabaseCreator service
        // rather than by ProviderName.
        var driverAssembly = @this.Database.GetService<IDatabaseCreator>().GetType().Assembly.GetName();
        return driverAssembly?.Name == "Microsoft.EntityFrameworkCore.SqlServer";
    }

    public static bool IsOracleProvider(this DbContext @this)
    {
        var database = @this.Database;
        if (database == null)
            return false;

        return database.ProviderName.Contains("Oracle");
    }

    public static bool IsSqliteProvider(this DbContext @this)
    {
        if (@this.Database?.ProviderName == "Microsoft.EntityFrameworkCore.Sqlite")
            return true;

        return @this.Database?.ProviderName == "Devart.Data.SQLite.Entity.EFCore";
    }

    public static void ThrowIfInMemory(this DbContext @this)
    {
        // Bulk operations that run SQL use this guard to reject the in-memory provider, which has
        // no database to run it against.
        if (IsInMemoryProvider(@this))
            throw new Exception(ExceptionMessageCore.Unsupported_InMemory);
    }

    #endregion Provider

    #region EntityType extensions

    /// <summary>
    /// By default, the method climbs to the root of the hierarchy and gathers the properties of the
    /// root and of every type derived from it. So asking for any member of a TPH hierarchy returns
    /// the columns of the whole hierarchy.
    /// </summary>
    public static List<IProperty> GetAllProperties(this IEntityType @this, bool currentTypeOnly = false)
    {
        if (!currentTypeOnly)
        {
            while (@this.BaseType != null)
            {
                @this = @this.BaseType;
            }
        }

        var allProperties = new List<IProperty>();
        allProperties.AddRange(@this.GetProperties());

        if (!currentTypeOnly)
        {
            var derivedTypes = @this.GetDerivedTypes().ToList();
            if (derivedTypes.Count > 0)
            {
                foreach (var derivedType in derivedTypes)
                {
                    allProperties.AddRange(derivedType.GetProperties());
                }

                // Derived types repeat the properties they inherit, so Distinct removes those
                // repeats while keeping the first-seen order.
                allProperties = allProperties.Distinct().ToList();
            }
        }

        return allProperties;
    }

    public static string GetFullTableName(this IEntityType @this, bool onlyTableName = false)
    {
        // The table name is tried first, and the view name is used only when the type maps to no
        // table.
        var tableName = GetTableName(@this, onlyTableName);
        if (tableName == null)
            tableName = GetViewName(@this, onlyTableName);

        return tableName;
    }

    internal static string? GetTableName(this IEntityType @this, bool onlyTableName = false)
    {
        return GetQualifiedTableName(@this.ToZInfo(), onlyTableName);
    }

    internal static string GetViewName(this IEntityType @this, bool onlyTableName = false)
    {
        return GetQualifiedViewName(@this.ToZInfo(), onlyTableName);
    }

    internal static string? GetQualifiedTableName(this EntityTypeZInfo @this, bool onlyTableName = false)
    {
        // With schema "dbo" and table "Orders" this gives "dbo.Orders". An empty schema, or
        // onlyTableName set, gives "Orders". The result may be null when the type has no table.
        if (string.IsNullOrEmpty(@this.SchemaNameEF) || onlyTableName)
            return @this.TableNameEF;

        return @this.SchemaNameEF + "." + @this.TableNameEF;
    }

    internal static string GetQualifiedViewName(this EntityTypeZInfo @this, bool onlyTableName = false)
    {
        // This follows the same rule with the view's own schema and name.
        if (string.IsNullOrEmpty(@this.ViewSchemaEF) || onlyTableName)
            return @this.ViewNameEF;
        return @this.ViewSchemaEF + "." + @this.ViewNameEF;
    }

    #endregion EntityType extensions

    #region NavigationExtensions

    public static INavigation GetInverseNavigation(this INavigation @this)
    {
        // The navigation helpers only forward to the EF Core properties of the same meaning.
        return @this.Inverse;
    }

    public static IEntityType GetTargetEntityType(this INavigation @this)
    {
        return @this.TargetEntityType;
    }

    public static bool IsCollectionNavigation(this INavigation @this)
    {
        return @this.IsCollection;
    }

    #endregion NavigationExtensions

    #region Query

    public static IEntityType? GetEntityTypeForQuery<T>(this IModel @this, IQueryable<T> query)
    {
        // A direct lookup of T is tried first. The expression is inspected only when T itself is
        // not an entity type, for example a keyless projection type.
        var entityType = @this.ToZInfo().FindEntityType(typeof(T));
        if (entityType != null)
            return entityType;

        var expression = query.Expression;
        var methodCallExpression = expression as MethodCallExpression;
        // Only one method-call level is unwrapped. For set.Where(…) the first argument is the
        // query root, but a longer chain leaves a method call and no root is found.
        if (methodCallExpression != null)
            expression = methodCallExpression.Arguments.First();

        var queryRootExpression = expression as QueryRootExpression;
        if (queryRootExpression != null)
        {
            // When the root's element type equals T, the lookup above already failed, so it is not
            // repeated and the result stays null.
            if (queryRootExpression.ElementType != typeof(T))
                entityType = @this.FindEntityType(queryRootExpression.ElementType);
        }

        return entityType;
    }

    #endregion Query

    #endregion Z.EntityFramework.EFCore
}
