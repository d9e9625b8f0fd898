/*
 * Routes bulk synchronize, update and save-entries calls from a DbContext into configured
 * BulkOperation<T> instances. Each path builds or reuses an operation, applies the caller's
 * options delegate, and checks the option combinations. It then prepares the operation for the
 * entity type and list, and runs it inside an OpenedConnectionScope after the variable-limit
 * check. BulkSaveEntries turns EF Core modification commands into entity lists and sends them to
 * insert, update or delete, chosen by the state of the first command.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Update;
using Microsoft.EntityFrameworkCore.Update.Internal;

using GarbeNia;
using Z.EntityFramework.Extensions;
using EntityState = Microsoft.EntityFrameworkCore.EntityState;
using IEntityType = Microsoft.EntityFrameworkCore.Metadata.IEntityType;

internal static partial class BulkOperationDispatcher
{
    /// <summary>
    /// The context is set before the options delegate runs, so the callback can read it.
    /// ForceUseSpecificType is set afterwards, so the parameter wins over anything the callback
    /// sets. Graph and stream options are rejected before Prepare touches the list.
    /// </summary>
    internal static void BulkSynchronize<T>(Microsoft.EntityFrameworkCore.DbContext @this, Microsoft.EntityFrameworkCore.Metadata.IEntityType entityType, System.Collections.Generic.IEnumerable<object> list, System.Action<GarbeNia.BulkOperation<T>> options, bool forceSpecificTypeMapping = false)
         where T : class
    {
        using (var bulkOperation = new BulkOperation<T>())
        {
            bulkOperation.OriginalContext = @this;

            if (options != null)
            {
                options(bulkOperation);
            }

            bulkOperation.ForceUseSpecificType = forceSpecificTypeMapping;

            if ((bulkOperation.LegacyIncludeGraph == true) || (bulkOperation.IncludeGraph == true))
            {
                throw new Exception(@"Oops! The `BulkDelete` and `BulkSynchronize` methods do not support the IncludeGraph option.");
            }

            if (bulkOperation.UseStream)
            {
                throw new Exception("Oops! The 'UseStream' option is not compatible with the 'BulkSynchronize' method.");
            }

            BulkOperationExtensions2.Prepare<T>(bulkOperation, @this, entityType, list, BulkOperationActionType.Synchronize);

            // The scope's connection is assigned before the variable-limit check and the
            // synchronize, and both of those run inside the scope.
            using (var con = new OpenedConnectionScope(bulkOperation.OriginalContext, false))
            {
                bulkOperation.Connection = con.connection;

                BulkTarget.ThrowIfHasMoreThanVariableLimit(bulkOperation);

                bulkOperation.BulkSynchronize();
            }
        }
    }

    /// <summary>
    /// An optionsInstance from the caller is used as is and never disposed here. Without one, a
    /// fresh instance is configured through options and disposed by this method once its settings
    /// have been read. The method returns the operations produced by the overload it delegates to.
    /// </summary>
    internal static System.Collections.Generic.List<GarbeNia.BulkOperation> BulkUpdate<T>(Microsoft.EntityFrameworkCore.DbContext @this, System.Collections.Generic.IEnumerable<object> entities, GarbeNia.BulkOperation<T> optionsInstance, System.Action<GarbeNia.BulkOperation<T>> options, bool isBulkSaveChanges = false)
        where T : class
    {
        bool isAsync = false;
        bool userOptionsOwnsInstance = false;
        bool legacyIncludeGraph = false;
        bool useModificationCommands = false;

        List<Microsoft.EntityFrameworkCore.Update.ModificationCommand> modificationCommands = null;
        IEqualityComparer<object> dictionaryEqualityComparer = null;
        bool userOptionsIsBulkSaveChanges = false;
        bool fallbackToClassicBulkInsert = false;
        bool isTPT = false;
        Microsoft.EntityFrameworkCore.Metadata.IEntityType entityType = null;
        EntityTypeZInfo entityInfo = default(EntityTypeZInfo);
        List<BulkOperation> outputResults = new List<BulkOperation>();
        // The sequence is materialized once. An empty list returns the empty result before options
        // run or the context is used.
        List<object> entityList = entities.ToList();
        if (entityList.Count == 0)
            return outputResults;

        BulkOperation<T> bulkOperation = null;

        if (optionsInstance != null)
        {
            bulkOperation = optionsInstance;
        }
        else
        {
            bulkOperation = new BulkOperation<T>();

            if (options != null)
            {
                options(bulkOperation);
            }

            userOptionsOwnsInstance = true;
        }

        // Settings are copied into locals because the instance may be disposed below, before they
        // are used.
        legacyIncludeGraph = bulkOperation.LegacyIncludeGraph;
        useModificationCommands = bulkOperation.UsesModificationCommands;
        modificationCommands = bulkOperation.ModificationCommands;
        dictionaryEqualityComparer = bulkOperation.DictionaryEqualityComparer;
        isAsync = bulkOperation.IncludeGraph;
        userOptionsIsBulkSaveChanges = bulkOperation.IsBulkSaveChanges;
        fallbackToClassicBulkInsert = bulkOperation.IncludeGraphOperationBuilder != null;

        bulkOperation.OriginalContext = @this;

        entityType = BulkOperationExtensions2.ResolveEntityType<T>(@this, entityList, modificationCommands);

        entityInfo = entityType.ToZInfo();

        // TPT handling applies only when modification commands are in use.
        isTPT = useModificationCommands && entityInfo.IsTPT;

        if (isTPT)
        {
            // The first command picks the concrete TPT type, so this relies on
            // modificationCommands holding at least one command.
            entityInfo = entityInfo.GetEntityTypeInfoFromModificationCommandForTpt(modificationCommands[0]);
            entityType = entityInfo.InnerEntityType;
        }

        // Any one of these three conditions sends the whole list through the entity-type overload
        // in a single call, where options are applied again to a new instance.
        bool useTPTloop = isBulkSaveChanges || legacyIncludeGraph || isTPT;

        if (useTPTloop)
        {
            if (userOptionsOwnsInstance)
            {
                bulkOperation.Dispose();
                bulkOperation = null;
            }

            List<BulkOperation> results = null;

            results = BulkUpdate<T>(@this, entityType, entityList, options, null, false);

            if (results != null)
            {
                outputResults.AddRange(results);
            }
        }
        else
        {
            // Create groups the entities into selectors. It receives the operation before that
            // operation may be disposed just below.
            SavingSelectorSet info = BulkOperationFactory.Create<T>(@this, entityInfo, dictionaryEqualityComparer, entityList, BulkOperationActionType.Update, bulkOperation, isAsync, useModificationCommands && (modificationCommands != null), false);

            if (userOptionsOwnsInstance)
            {
                bulkOperation.Dispose();
                bulkOperation = null;
            }

            bool shouldFallbackToClassicBulkInsert = false;

            // A single group holding a single selector can be updated directly with that
            // selector's entity type and entities.
            if ((info.Threshold == 1) && info.SelectorGroups[0].Count() == 1)
            {
                // This is true unless both IncludeGraph (held in isAsync) and a graph builder are
                // set, and then only when the selector's CLR type equals T. Example: with T =
                // object, a Customer selector, IncludeGraph and a builder, the result is false, so
                // the set goes to the dispatcher.
                shouldFallbackToClassicBulkInsert = !(isAsync && fallbackToClassicBulkInsert) || (info.SelectorGroups[0].Single().EntityType.ClrType == typeof(T));

                if (shouldFallbackToClassicBulkInsert)
                {
                    SavingSelector entityInfoSavingSelector = info.SelectorGroups[0].Single();
                    List<BulkOperation> results = BulkUpdate<T>(@this, entityInfoSavingSelector.EntityType, entityInfoSavingSelector.Entities, options, entityInfoSavingSelector, false);

                    if (results != null)
                    {
                        outputResults.AddRange(results);
                    }
                }
            }

            if (!shouldFallbackToClassicBulkInsert)
            {
                // The dispatcher path is refused for modification-command and save-changes calls,
                // which are expected to have ended in the direct path.
                if (useModificationCommands || userOptionsIsBulkSaveChanges)
                    throw new Exception($"ERROR_33: Oops! the error occured in the bulk operations." + ExceptionMessage.PleaseReportTheIssue39());

                BulkOperationRunner2.DispatchBulkOperation<T>(@this, info, BulkOperationActionType.Update, bulkOperation, options, false);
            }

            // The selectors let go of their entities so state from this call does not carry into
            // the next one.
            info.Selectors.ForEach(x => x.Entities = null);
            info.SelectorGroups = null;
            info = null;
        }

        return outputResults;
    }

    /// <summary>
    /// This overload always creates and disposes its own operation. DoNotUse_IsBulkUpdate and
    /// SavingSelector are set before options, so the callback sees them and can change them.
    /// Normally it returns a one-element list holding the operation it ran.
    /// </summary>
    internal static System.Collections.Generic.List<GarbeNia.BulkOperation> BulkUpdate<T>(Microsoft.EntityFrameworkCore.DbContext @this, Microsoft.EntityFrameworkCore.Metadata.IEntityType entityType, System.Collections.Generic.IEnumerable<object> list, System.Action<GarbeNia.BulkOperation<T>> options, SavingSelector savingSelector = null, bool forceSpecificTypeMapping = false)
        where T : class
    {
        List<BulkOperation> outputResults = null;

        using (BulkOperation<T> bulkOperation = new BulkOperation<T>())
        {
            bulkOperation.OriginalContext = @this;
            bulkOperation.InternalOptions.DoNotUse_IsBulkUpdate = true;
            bulkOperation.SavingSelector = savingSelector;

            if (options != null)
            {
                options(bulkOperation);
            }

            bulkOperation.ForceUseSpecificType = forceSpecificTypeMapping;

            if (bulkOperation.LegacyIncludeGraph)
            {
                // The legacy strategy saves the same graph: it runs as IncludeGraph.
                return BulkUpdate<T>(@this, list, null, AsIncludeGraph(options), false);
            }

            // The audit graph is initialized only when there are no modification commands and the
            // selector's set asks to overwrite.
            if (bulkOperation.ModificationCommands == null)
            {
                if (bulkOperation.SavingSelector != null)
                {
                    if (bulkOperation.SavingSelector.SelectorSet.ShouldOverwrite)
                    {
                        bulkOperation.InitializeAuditIncludeGraph();
                    }
                }
            }

            bulkOperation.ModelEntityType = entityType;

            // With a graph builder and a CLR type other than T, the work is re-dispatched through
            // a generic method closed over the real type. Example: T = object and a Customer
            // entity give BulkUpdateCastWithSavingSelector<Customer, object>.
            if (bulkOperation.IncludeGraphOperationBuilder != null)
            {
                Type type = entityType.ClrType;

                if (type != typeof(T))
                {
                    List<BulkOperation> results = null;

                    if (!bulkOperation.UsesModificationCommands && bulkOperation.ModificationCommands == null)
                    {
                        MethodInfo method = typeof(Z.EntityFramework.Extensions.PublicInternalBulkOperationManager).GetMethod(nameof(PublicInternalBulkOperationManager.BulkUpdateCastWithSavingSelector), BindingFlags.Public | BindingFlags.Static).MakeGenericMethod(type, typeof(T));

                        try
                        {
                            // MethodInfo.Invoke wraps thrown exceptions in
                            // TargetInvocationException. A concurrency exception is rethrown
                            // unwrapped so callers can catch it by its own type, and any other
                            // exception is rethrown still wrapped.
                            results = (List<BulkOperation>)method.Invoke(null, new object[] { bulkOperation, @this, entityType, list, savingSelector, forceSpecificTypeMapping });
                        }
                        catch (TargetInvocationException ex)
                        {
                            if (ex.InnerException is DbBulkOperationConcurrencyException)
                                throw ex.InnerException;

                            throw;
                        }

                        return results;
                    }

                    // When modification commands are involved, the cast variant without a saving
                    // selector is used. It receives only the operation, the context and the list.
                    MethodInfo castMethod = typeof(Z.EntityFramework.Extensions.PublicInternalBulkOperationManager).GetMethod(nameof(PublicInternalBulkOperationManager.BulkUpdateCast), BindingFlags.Public | BindingFlags.Static).MakeGenericMethod(type);

                    try
                    {
                        results = (List<BulkOperation>)castMethod.Invoke(null, new object[] { bulkOperation, @this, list });
                    }
                    catch (TargetInvocationException ex)
                    {
                        if (ex.InnerException is DbBulkOperationConcurrencyException)
                            throw ex.InnerException;

                        throw;
                    }

                    return results;
                }

                // When the CLR type matches T, the builder configures this same operation in place
                // before Prepare.
                bulkOperation.IncludeGraphOperationBuilder(bulkOperation);
            }

            BulkOperationExtensions2.Prepare<T>(bulkOperation, @this, entityType, list, BulkOperationActionType.Update);

            // The EF Core in-memory provider gets a connection wrapped around InMemoryContext.
            // Other providers open a scope on the original context.
            using (var con = bulkOperation.IsEFCoreInMemory ? new OpenedConnectionScope(new ContextDbConnection(bulkOperation.InMemoryContext), false) : new OpenedConnectionScope(bulkOperation.OriginalContext, false))
            {
                bulkOperation.Connection = con.connection;

                BulkTarget.ThrowIfHasMoreThanVariableLimit(bulkOperation);

                bulkOperation.BulkUpdate();
            }

            // Only the normal path reaches this line. The early returns above hand back their own
            // lists.
            outputResults = new List<BulkOperation> { bulkOperation };
        }

        return outputResults;
    }

    public static IEnumerable<ModificationCommandBatch> CreateCommandBatches(CommandBatchPreparer preparer, object currentValue, List<IUpdateEntry> entries)
    {
        // EF Core's own batching of the entries: commands sorted so that principals come before
        // their dependents. Enumeration starts only when the result is iterated.
        return preparer.BatchCommands(entries, (IUpdateAdapter)currentValue);
    }

    /// <summary>
    /// The first command's state picks the operation for the whole list, so all commands are taken
    /// to share one state, and the list must hold at least one command. A state other than Added,
    /// Modified or Deleted leaves outputResults null, and nothing is appended.
    /// </summary>
    public static void BulkSaveEntries(DbContext @this, List<ModificationCommand> modificationCommands, List<BulkBatch> outputBinded, List<ModificationCommand> deleteModificationCommands, Action<BulkOperation<object>> options)
    {
        BulkCommandsAssigner assigner = new BulkCommandsAssigner();
        assigner.Callback = options;
        assigner.Commands = modificationCommands;

        List<object> entityList = new List<object>();
        // assigner.Apply stands in for the caller's options on each operation. It carries the
        // stored callback and the commands into it.
        Action<BulkOperation<object>> commandOptions = new Action<BulkOperation<object>>(assigner.Apply);

        foreach (var modificationCommand in assigner.Commands)
        {
            // For owned types, the resolved entry is used to obtain the entity that gets saved.
            IUpdateEntry entry = BulkOperationExtensions2.ResolveOwnedEntry(modificationCommand.Entries);

            entityList.Add(entry.ToEntityEntry().Entity);
        }

        List<BulkOperation> outputResults = null;

        if (assigner.Commands[0].EntityState == EntityState.Added)
        {
            // The trailing true marks a save-changes call. In BulkUpdate, that flag forces the
            // entity-type overload path.
            outputResults = BulkInsert<object>(@this, entityList, null, commandOptions, true, false);
        }
        else if (assigner.Commands[0].EntityState == EntityState.Modified)
        {
            outputResults = BulkUpdate<object>(@this, entityList, null, commandOptions, true);
        }
        else if (assigner.Commands[0].EntityState == EntityState.Deleted)
        {
            outputResults = BulkDelete<object>(@this, entityList, null, commandOptions, true);
        }

        if (outputResults != null)
        {
            // Only operations that report data rows contribute. Their batches are flattened and
            // appended to the caller's outputBinded, which is not cleared first.
            outputBinded.AddRange(outputResults.Where(new Func<BulkOperation, bool>(DelegateCache.Instance.HasDataRows)).SelectMany(new Func<BulkOperation, IEnumerable<BulkBatch>>(DelegateCache.Instance.GetDataRows)));
        }
    }
}
