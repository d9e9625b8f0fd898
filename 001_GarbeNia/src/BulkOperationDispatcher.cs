/*
 * Turns bulk insert, merge, synchronize and delete requests on an EF Core DbContext into executed
 * bulk operations. The entry points that take only an entity list copy the input into a list and
 * return early when it is empty. They resolve the entity type, then either call the overload that
 * takes an entity type directly or build a descriptor that groups the entities into saving
 * selectors. A lone selector goes to the entity-type overload, and anything else goes to the group
 * dispatch. Each entity-type overload creates its own BulkOperation<T>, applies the caller's
 * options, prepares the operation, opens a connection scope, checks the variable limit and
 * executes. Because every new BulkOperation<T> re-runs the caller's options callback, that
 * callback may run several times for one call.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Update;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using GarbeNia;
using Z.EntityFramework.Extensions;

internal static partial class BulkOperationDispatcher
{
    /// <summary>The caller's options, then IncludeGraph in place of the legacy graph strategy.</summary>
    internal static Action<BulkOperation<T>> AsIncludeGraph<T>(Action<BulkOperation<T>> options) where T : class
    {
        // The caller's options run first and the two flags are forced afterwards. A callback that
        // sets LegacyIncludeGraph therefore cannot undo the switch. This also stops the legacy
        // branch of the overloads below from being entered again on the recursive call.
        return operation =>
        {
            options?.Invoke(operation);
            operation.LegacyIncludeGraph = false;
            operation.IncludeGraph = true;
        };
    }

    /// <summary>
    /// Inserts the entities of one entity type with a fresh BulkOperation&lt;T&gt; that the using
    /// block owns. The result list holds that instance, and by the time the list is returned the
    /// instance has already been disposed. Legacy graphs, the update and merge routing flags, and a
    /// builder whose model type differs from T all leave this method early through other paths.
    /// </summary>
    internal static List<BulkOperation> BulkInsert<T>(this DbContext @this, IEntityType entityType, IEnumerable<object> list, Action<BulkOperation<T>>? options, SavingSelector? savingSelector = null, bool forceSpecificTypeMapping = false, bool isOptimized = false) where T : class
    {
        List<BulkOperation>? bulkOperations;

        using (var optionsInstance = new BulkOperation<T>())
        {
            optionsInstance.OriginalContext = @this;
            optionsInstance.SavingSelector = savingSelector;
            // The callback runs after OriginalContext and SavingSelector are set, so it sees them
            // and may replace them. ForceUseSpecificType is assigned after the callback, so the
            // argument always wins over anything the callback set.
            options?.Invoke(optionsInstance);

            optionsInstance.ForceUseSpecificType = forceSpecificTypeMapping;

            // The legacy graph restarts through the list-level BulkInsert with no options instance
            // and isBulkSaveChanges false. That call goes on to the descriptor path with
            // IncludeGraph set. The instance built here is disposed when the return leaves the
            // using block.
            if (optionsInstance.LegacyIncludeGraph)
            {
                if (optionsInstance.InternalBulkAction is not null)
                {
                    // The warning is raised only when an internal bulk action exists to carry it.
                    // Its show flag is cleared right before the warning call.
                    optionsInstance.InternalBulkAction.SetShowWarningForLegacyIncludeGraph(false);
                    optionsInstance.InternalBulkAction.WarningForLegacyIncludeGraph(typeof(T), "The option `IncludeGraphLegacy` uses an older and less efficient strategy, resulting in a considerable performance penalty. You can learn more about the improved performance of the new `IncludeGraph` option here: https://docs.example/v7-100-0-0-include-graph", false);
                }

                // The legacy strategy saves the same graph: it runs as IncludeGraph.
                return BulkInsert<T>(@this, list, null, AsIncludeGraph(options), false, isOptimized);
            }

            // Output mapping is turned off and foreign-key value tracking is disabled only for an
            // optimized insert that uses none of these features: a graph, a graph builder, forced
            // output selection, a selector set whose threshold is above 1, or concurrency. For
            // example, a plain optimized insert with no options gets both changes. The same insert
            // with ForceSelectOutput keeps its defaults.
            if (isOptimized)
            {
                if (!(optionsInstance.InternalIncludeGraph ||
                      optionsInstance.HasIncludeGraphOperationBuilder ||
                      optionsInstance.ForceSelectOutput ||
                      (optionsInstance.SavingSelector is not null && optionsInstance.SavingSelector.SelectorSet.Threshold > 1) ||
                      optionsInstance.EnableConcurrencyForBulkOperation))
                {
                    optionsInstance.AutoMapOutputDirection = false;
                    optionsInstance.InternalDisableSetUsedValueForForeignKey = true;
                }
            }

            // With the update routing flag set, the insert becomes a BulkUpdate. The configured
            // pre and post hooks wrap that call, and both hooks receive the same sequence that
            // BulkUpdate gets. The update's result is returned and the insert is never executed.
            if (optionsInstance.BulkUpdateType)
            {
                var entities = (IEnumerable<T>)list;

                if (EFCoreConfig.PreBulkUpdate is not null)
                {
                    EFCoreConfig.PreBulkUpdate.Invoke(@this, entities);
                }

                bulkOperations = BulkUpdate<T>(@this, entities, null, options, true);

                if (EFCoreConfig.PostBulkUpdate is not null)
                {
                    EFCoreConfig.PostBulkUpdate.Invoke(@this, entities);
                }

                return bulkOperations;
            }

            // This does the same as the update routing above, but for merge. It runs only when the
            // update flag is not set, because the update branch returns first.
            if (optionsInstance.BulkMergeType)
            {
                var entities = (IEnumerable<T>)list;

                if (EFCoreConfig.PreBulkMerge is not null)
                {
                    EFCoreConfig.PreBulkMerge.Invoke(@this, entities);
                }

                bulkOperations = BulkMerge<T>(@this, entities, null, options, true);

                if (EFCoreConfig.PostBulkMerge is not null)
                {
                    EFCoreConfig.PostBulkMerge.Invoke(@this, entities);
                }

                return bulkOperations;
            }


            // Audit tracking for the include graph is initialized only when there are no
            // modification commands and the selector set asks to overwrite.
            if (optionsInstance.ModificationCommands is null)
            {
                if (optionsInstance.SavingSelector is not null)
                {
                    if (optionsInstance.SavingSelector.SelectorSet.ShouldOverwrite)
                    {
                        optionsInstance.InitializeAuditIncludeGraph();
                    }
                }
            }

            // ModelEntityType must be assigned before the graph builder is invoked and before Prepare,
            // since both work from the options instance.
            optionsInstance.ModelEntityType = entityType;

            // A graph builder whose model CLR type differs from T cannot run on this
            // BulkOperation<T>. In that case the work is handed by reflection to a cast helper
            // that is closed over the model type. For example, if T is a base class and the model
            // type is a derived class, the helper is closed over the derived type.
            if (optionsInstance.IncludeGraphOperationBuilder is not null)
            {
                var entityClrType = entityType.ClrType;
                if (entityClrType != typeof(T))
                {
                    bulkOperations = null;
                    // The variant that takes a saving selector is used only when the insert
                    // routing flag is off and there is no parent selector. It is closed over both
                    // the model type and T, and its result is returned directly.
                    if (optionsInstance.BulkInsertType is false)
                    {
                        if (optionsInstance.ParentSavingSelector is null)
                        {
                            var method = typeof(PublicInternalBulkOperationManager)
                                .GetMethod(nameof(PublicInternalBulkOperationManager.BulkInsertCastWithSavingSelector),
                                    System.Reflection.BindingFlags.Static |
                                    System.Reflection.BindingFlags.Public)!
                                .MakeGenericMethod(entityClrType, typeof(T));
                            try
                            {
                                bulkOperations = (List<BulkOperation>?)method.Invoke(null, [optionsInstance, @this, entityType, list, savingSelector, forceSpecificTypeMapping]);
                                return bulkOperations!;
                            }
                            catch (System.Reflection.TargetInvocationException ex)
                            {
                                // The invoked method's exception comes wrapped in a
                                // TargetInvocationException. Concurrency exceptions are unwrapped
                                // so callers can catch them by their own type. Any other exception
                                // is rethrown still wrapped.
                                if (ex.InnerException is DbBulkOperationConcurrencyException)
                                {
                                    throw ex.InnerException;
                                }
                                else
                                {
                                    throw;
                                }
                            }
                        }
                    }

                    // In every other mismatch case, including when the variant above was skipped,
                    // the helper closed over the model type alone receives the configured
                    // instance, the context and the list.
                    var method2 = typeof(PublicInternalBulkOperationManager)
                        .GetMethod(nameof(PublicInternalBulkOperationManager.BulkInsertCast),
                            System.Reflection.BindingFlags.Static |
                            System.Reflection.BindingFlags.Public)!
                        .MakeGenericMethod(entityClrType);

                    try
                    {
                        bulkOperations = (List<BulkOperation>?)method2.Invoke(null, [optionsInstance, @this, list]);
                    }
                    catch (System.Reflection.TargetInvocationException ex)
                    {
                        if (ex.InnerException is DbBulkOperationConcurrencyException)
                        {
                            throw ex.InnerException;
                        }
                        else
                        {
                            throw;
                        }
                    }

                    return bulkOperations!;
                }

                // The model type matches T here, so the builder configures this instance in place
                // before Prepare reads it.
                optionsInstance.IncludeGraphOperationBuilder.Invoke(optionsInstance);
            }


            // Prepare binds the instance to the entity type and the list for an insert. This must
            // happen before the connection is assigned and before the limit check, since both work
            // on the prepared instance.
            BulkOperationExtensions2.Prepare(optionsInstance, @this, entityType, list, BulkOperationActionType.Insert);

            // An in-memory provider gets a connection wrapped around its in-memory context, and
            // any other provider gets the context's own connection. The scope stays open until the
            // using block ends, which is after the insert has run.
            using var conn = optionsInstance.IsEFCoreInMemory ? new OpenedConnectionScope(new ContextDbConnection(optionsInstance.InMemoryContext), false) : new OpenedConnectionScope(optionsInstance.OriginalContext, false);
            optionsInstance.Connection = conn.connection;

            // The variable limit is checked only after the connection is set and before any row is
            // sent.
            BulkTarget.ThrowIfHasMoreThanVariableLimit(optionsInstance);

            optionsInstance.BulkInsert();
            // The returned list holds only this instance, and the enclosing using block disposes
            // it before the return.
            bulkOperations = [optionsInstance];
        }

        return bulkOperations;
    }

    /// <summary>
    /// Merges a list of entities. It follows the same scheme as the list-level insert, with extra
    /// handling for TPT entity types, and it refuses the cases where a merge or deferred insert
    /// would need several selectors. An empty input returns an empty list and touches no database.
    /// </summary>
    internal static List<BulkOperation> BulkMerge<T>(this DbContext @this, IEnumerable<object> entities, BulkOperation<T>? optionsInstance, Action<BulkOperation<T>>? options, bool isBulkSaveChanges = false) where T : class
    {
        List<BulkOperation> bulkOperations = new();

        // The input is copied into a list once, so it is enumerated only once and can be indexed
        // by the later steps.
        var list = entities.ToList();

        if (list.Count == 0)
        {
            return bulkOperations;
        }

        var disposeOptionsInstance = false;
        BulkOperation<T>? optionsInstanceToUse;

        // An instance supplied by the caller is used as it is, and the options callback is not
        // applied to it. An instance created here has the callback applied, and this method
        // disposes it.
        if (optionsInstance is not null)
        {
            optionsInstanceToUse = optionsInstance;
        }
        else
        {
            optionsInstanceToUse = new();

            options?.Invoke(optionsInstanceToUse);
            disposeOptionsInstance = true;
        }

        #pragma warning disable CS0618 // Type or member is obsolete
        // Every flag needed later is read now, while the instance is alive. An instance created
        // here is disposed and set to null before the later branches use these values.
        var includeGraph = optionsInstanceToUse.LegacyIncludeGraph;
        #pragma warning restore CS0618 // Type or member is obsolete

        var isBulkMergeType = optionsInstanceToUse.BulkMergeType;
        var modificationCommands = optionsInstanceToUse.ModificationCommands;
        var equalityComparer = optionsInstanceToUse.DictionaryEqualityComparer;
        var supportMySqlReturning = optionsInstanceToUse.IncludeGraph;
        var isBulkInsertDeferred = optionsInstanceToUse.BulkInsertDeferred;

        var includeGraphOperationBuilder = optionsInstanceToUse.IncludeGraphOperationBuilder is not null;

        optionsInstanceToUse.OriginalContext = @this;

        // The entity type is resolved from the list and the modification commands. The TPT check
        // below reads the resulting metadata.
        var tableMapping = BulkOperationExtensions2.ResolveEntityType<T>(@this, list, modificationCommands);
        var entityTypeZInfo = tableMapping.ToZInfo();

        // TPT is handled only for the merge routing flag. In that case the concrete entity type
        // comes from the first modification command, so the commands must be present and
        // non-empty.
        var isTPT = isBulkMergeType && entityTypeZInfo.IsTPT;
        if (isTPT)
        {
            entityTypeZInfo = entityTypeZInfo.GetEntityTypeInfoFromModificationCommandForTpt(modificationCommands[0]);
            tableMapping = entityTypeZInfo.InnerEntityType;
        }

        // Save-changes calls, legacy graphs and TPT all bypass the descriptor. The locally created
        // instance is disposed first because the overload builds its own instance.
        if (isBulkSaveChanges || includeGraph || isTPT)
        {
            if (disposeOptionsInstance)
            {
                optionsInstanceToUse.Dispose();
                optionsInstanceToUse = null;
            }

            List<BulkOperation>? results = BulkMerge(@this, tableMapping, list, options: options, savingSelector: null, forceSpecificTypeMapping: false);

            if (results is not null)
            {
                bulkOperations.AddRange(results);
            }
        }
        else
        {
            // The descriptor is built while the options instance is still alive, because the
            // instance is passed in. Commands are treated as supplied only when the merge routing
            // flag is set and commands exist.
            var descriptor = BulkOperationFactory.Create(
                @this,
                entityTypeZInfo,
                equalityComparer,
                list,
                BulkOperationActionType.Merge,
                optionsInstanceToUse,
                supportMySqlReturning,
                isBulkMergeType && modificationCommands is not null,
                false
            );

            if (disposeOptionsInstance)
            {
                optionsInstanceToUse.Dispose();
                optionsInstanceToUse = null;
            }

            var isSingleSelectorMerged = false;

            // When there is one group holding one selector, the merge can run directly for that
            // selector's entities. For example, a list of a single entity type with no graph forms
            // one group with one selector. Two entity types lead to the dispatch instead.
            if (descriptor.Threshold == 1 && descriptor.SelectorGroups[0].Count() == 1)
            {
                // With IncludeGraph and a builder, the direct path is taken only when the
                // selector's CLR type is T. Otherwise the builder could not run on a
                // BulkOperation<T>.
                if (!(supportMySqlReturning && includeGraphOperationBuilder) ||
                    descriptor.SelectorGroups[0].Single().EntityType.ClrType == typeof(T))
                {
                    var savingSelector = descriptor.SelectorGroups[0].Single();
                    var results = BulkMerge(@this, savingSelector.EntityType, savingSelector.Entities, options: options, savingSelector: savingSelector, forceSpecificTypeMapping: false);

                    if (results is not null)
                    {
                        bulkOperations.AddRange(results);
                    }

                    isSingleSelectorMerged = true;
                }
            }

            if (!isSingleSelectorMerged)
            {
                // Merges routed from the update or merge flags, or from a deferred insert, must
                // reduce to a single selector. Any other shape throws here.
                if (isBulkMergeType || isBulkInsertDeferred)
                {
                    throw new Exception("ERROR_32: Oops! the error occured in the bulk operations." + ExceptionMessage.PleaseReportTheIssue39());
                }

                // The dispatch receives the options callback together with the instance. When this
                // method created the instance, the instance has been set to null by this point.
                BulkOperationRunner2.DispatchBulkOperation<T>(@this, descriptor, BulkOperationActionType.Merge, optionsInstanceToUse, options, false);
            }

            // Clears the per-selector entity lists and group references so the rows can be
            // collected once the merge is done.
            descriptor.Selectors.ForEach(x => x.Entities = null);
            descriptor.SelectorGroups = null;
            descriptor = null;
        }

        return bulkOperations;
    }


    /// <summary>
    /// Merges the entities of one entity type. It matches the entity-type insert overload step for
    /// step, except that it has no warning, no optimization switch and no update or merge routing.
    /// A type mismatch is handed to the merge cast helpers.
    /// </summary>
    internal static List<BulkOperation> BulkMerge<T>(this DbContext @this, IEntityType entityType, IEnumerable<object> list, Action<BulkOperation<T>>? options, SavingSelector? savingSelector = null, bool forceSpecificTypeMapping = false) where T : class
    {
        List<BulkOperation>? bulkOperations;

        using (var optionsInstance = new BulkOperation<T>())
        {
            optionsInstance.OriginalContext = @this;
            optionsInstance.SavingSelector = savingSelector;
            options?.Invoke(optionsInstance);

            optionsInstance.ForceUseSpecificType = forceSpecificTypeMapping;

            // The restart goes through the list-level BulkMerge with IncludeGraph set, and
            // isBulkSaveChanges is false so that the descriptor path is used.
            if (optionsInstance.LegacyIncludeGraph)
            {
                // The legacy strategy saves the same graph: it runs as IncludeGraph.
                return BulkMerge<T>(@this, list, null, AsIncludeGraph(options), false);
            }

            // As for insert, audit tracking for the graph is initialized only when there are no
            // commands and the selector set asks to overwrite.
            if (optionsInstance.ModificationCommands is null)
            {
                if (optionsInstance.SavingSelector is not null)
                {
                    if (optionsInstance.SavingSelector.SelectorSet.ShouldOverwrite)
                    {
                        optionsInstance.InitializeAuditIncludeGraph();
                    }
                }
            }

            // This has to be set before the builder runs and before Prepare, as it is for insert.
            optionsInstance.ModelEntityType = entityType;

            if (optionsInstance.IncludeGraphOperationBuilder is not null)
            {
                var entityClrType = entityType.ClrType;
                if (entityClrType != typeof(T))
                {
                    bulkOperations = null;
                    // The variant that takes a saving selector is gated on the merge routing flag
                    // being off and there being no parent selector.
                    if (optionsInstance.BulkMergeType is false)
                    {
                        if (optionsInstance.ParentSavingSelector is null)
                        {
                            var method = typeof(PublicInternalBulkOperationManager)
                                .GetMethod(nameof(PublicInternalBulkOperationManager.BulkMergeCastWithSavingSelector),
                                    System.Reflection.BindingFlags.Static |
                                    System.Reflection.BindingFlags.Public)!
                                .MakeGenericMethod(entityClrType, typeof(T));
                            try
                            {
                                bulkOperations = (List<BulkOperation>?)method.Invoke(null, [optionsInstance, @this, entityType, list, savingSelector, forceSpecificTypeMapping]);
                                return bulkOperations!;
                            }
                            catch (System.Reflection.TargetInvocationException ex)
                            {
                                // Concurrency exceptions are unwrapped so they keep their own
                                // type, and other exceptions stay wrapped.
                                if (ex.InnerException is DbBulkOperationConcurrencyException)
                                {
                                    throw ex.InnerException;
                                }
                                else
                                {
                                    throw;
                                }
                            }
                        }
                    }

                    // The fallback helper is closed over the model type only.
                    var method2 = typeof(PublicInternalBulkOperationManager)
                        .GetMethod(nameof(PublicInternalBulkOperationManager.BulkMergeCast),
                            System.Reflection.BindingFlags.Static |
                            System.Reflection.BindingFlags.Public)!
                        .MakeGenericMethod(entityClrType);

                    try
                    {
                        bulkOperations = (List<BulkOperation>?)method2.Invoke(null, [optionsInstance, @this, list]);
                    }
                    catch (System.Reflection.TargetInvocationException ex)
                    {
                        if (ex.InnerException is DbBulkOperationConcurrencyException)
                        {
                            throw ex.InnerException;
                        }
                        else
                        {
                            throw;
                        }
                    }

                    return bulkOperations!;
                }

                // The model type is T, so the builder configures this instance directly.
                optionsInstance.IncludeGraphOperationBuilder.Invoke(optionsInstance);
            }


            // Prepare binds the instance for a merge before the connection and the limit check.
            BulkOperationExtensions2.Prepare(optionsInstance, @this, entityType, list, BulkOperationActionType.Merge);

            // The connection comes from the in-memory context or from the original context, and
            // the scope closes after the merge has run.
            using var conn = optionsInstance.IsEFCoreInMemory ? new OpenedConnectionScope(new ContextDbConnection(optionsInstance.InMemoryContext), false) : new OpenedConnectionScope(optionsInstance.OriginalContext, false);
            optionsInstance.Connection = conn.connection;

            // The variable limit is checked before the merge executes.
            BulkTarget.ThrowIfHasMoreThanVariableLimit(optionsInstance);

            optionsInstance.BulkMerge();
            // The returned instance has been disposed by the time the using block ends.
            bulkOperations = [optionsInstance];
        }

        return bulkOperations;
    }

    /// <summary>
    /// Synchronizes a list of entities. It fails on the in-memory provider before looking at the
    /// input, so even an empty list throws there. A non-empty list is validated against its entity
    /// type and then passed to the entity-type overload.
    /// </summary>
    internal static void BulkSynchronize<T>(this DbContext @this, IEnumerable<object> entities, BulkOperation<T>? optionsInstance, Action<BulkOperation<T>>? options) where T : class
    {
        BulkOperationExtensions2.ThrowIfInMemory(@this);

        var list = entities.ToList();

        if (list.Count == 0)
        {
            return;
        }

        var entityType = BulkOperationExtensions2.ResolveEntityType<T>(@this, list, null);
        // These are the mapped properties with the derived flag false. The check below groups them
        // by name.
        var propertyMappings = entityType.ToZInfo().PropertiesWithDerivedFalse;

        var isTPTOrTPC = entityType.ToZInfo().IsTPT ||
                         entityType.ToZInfo().IsTPC;

        var errorMessage = "Oops! The BulkSynchronize is not compatible with TPH, TPT and TPC when the same property name is mapped more than once in different entity type.";

        // The call is rejected for TPT or TPC, and for any property name that appears more than
        // once. For example, two mappings that are both named Name form a group of count 2, which
        // makes this throw.
        if (isTPTOrTPC ||
            propertyMappings
                .GroupBy(x => x.Name)
                .Any(x => x.Count() > 1))
        {
            throw new Exception(errorMessage);
        }

        // The last argument is false, and only the validated list and the resolved entity type are
        // passed on.
        BulkSynchronize(@this, entityType, list, options, false);
    }


    /// <summary>
    /// Inserts entities of type T. An empty input returns an empty list without touching the
    /// database. As for a merge, the entities are grouped by entity type (and, with IncludeGraph,
    /// by graph level); a single group is inserted directly, several go through the selector
    /// dispatch in order.
    /// </summary>
    internal static List<BulkOperation> BulkInsert<T>(this DbContext @this, IEnumerable<object> entities, BulkOperation<T>? optionsInstance, Action<BulkOperation<T>>? options, bool isBulkSaveChanges, bool isOptimized) where T : class
    {
        List<BulkOperation> bulkOperations = new();

        // The input is enumerated once here, and the empty check and the grouping use this copy.
        var list = entities.ToList();

        if (list.Count == 0)
        {
            return bulkOperations;
        }

        var disposeOptionsInstance = false;
        BulkOperation<T>? optionsInstanceToUse;

        // A supplied instance is used as given, without the options callback. A new instance gets
        // the callback and is disposed by this method.
        if (optionsInstance is not null)
        {
            optionsInstanceToUse = optionsInstance;
        }
        else
        {
            optionsInstanceToUse = new();
            options?.Invoke(optionsInstanceToUse);
            disposeOptionsInstance = true;
        }

        #pragma warning disable CS0618 // Type or member is obsolete
        // These flags are read before a locally created instance is disposed.
        var includeGraph = optionsInstanceToUse.LegacyIncludeGraph;
        #pragma warning restore CS0618 // Type or member is obsolete

        var modificationCommands = optionsInstanceToUse.ModificationCommands;
        var equalityComparer = optionsInstanceToUse.DictionaryEqualityComparer;
        var isIncludeGraph = optionsInstanceToUse.IncludeGraph;
        var includeGraphOperationBuilder = optionsInstanceToUse.IncludeGraphOperationBuilder is not null;

        optionsInstanceToUse.OriginalContext = @this;

        var tableMapping = BulkOperationExtensions2.ResolveEntityType<T>(@this, list, modificationCommands);
        var entityTypeZInfo = tableMapping.ToZInfo();

        // Save-changes and legacy graphs go straight to the entity-type overload with no selector.
        // The isOptimized argument is passed through, so the optimization switch still applies.
        if (isBulkSaveChanges || includeGraph)
        {
            if (disposeOptionsInstance)
            {
                optionsInstanceToUse.Dispose();
            }

            List<BulkOperation>? results = BulkInsert(@this, tableMapping, list, options, null, false, isOptimized);

            if (results is not null)
            {
                bulkOperations.AddRange(results);
            }

            return bulkOperations;
        }

        // The descriptor groups the entities for the insert. It takes the IncludeGraph flag, and
        // it is told whether modification commands were supplied.
        var descriptor = BulkOperationFactory.Create(@this, entityTypeZInfo, equalityComparer, list, BulkOperationActionType.Insert, optionsInstanceToUse, isIncludeGraph, modificationCommands is not null, false);

        if (disposeOptionsInstance)
        {
            optionsInstanceToUse.Dispose();
            optionsInstanceToUse = null;
        }

        var isSingleSelectorInserted = false;

        // A single group holding one selector is inserted directly. With include graph and a
        // builder, this happens only when that selector's CLR type is T.
        if (descriptor.Threshold == 1 && descriptor.SelectorGroups[0].Count() == 1)
        {
            if (!(isIncludeGraph && includeGraphOperationBuilder) ||
                descriptor.SelectorGroups[0].Single().EntityType.ClrType == typeof(T))
            {
                var savingSelector = descriptor.SelectorGroups[0].Single();
                // The selector's own entity type and entities are used, and the selector is passed
                // along so that the options instance can see it.
                var results = BulkInsert(@this, savingSelector.EntityType, savingSelector.Entities, options, savingSelector, false, isOptimized);

                if (results is not null)
                {
                    bulkOperations.AddRange(results);
                }

                isSingleSelectorInserted = true;
            }
        }

        if (!isSingleSelectorInserted)
        {
            // Several groups or selectors go through the dispatch. Its operations are not added to
            // the returned list.
            BulkOperationRunner2.DispatchBulkOperation<T>(@this, descriptor, BulkOperationActionType.Insert, optionsInstanceToUse, options, false);
        }

        // The groups are cleared once the insert is done, so the descriptor no longer references
        // them.
        descriptor.SelectorGroups = null;

        return bulkOperations;
    }

    /// <summary>
    /// Inserts entities of type T like BulkInsert, then tells whether the insert could take the
    /// fastest path (a direct bulk copy) and, if not, which options prevented it.
    /// </summary>
    internal static BulkOptimizedAnalysis BulkInsertOptimized<T>(this DbContext @this, IEnumerable<object> entities, BulkOperation<T>? optionsInstance, Action<BulkOperation<T>>? options, bool isBulkSaveChanges) where T : class
    {
        // The insert runs with isOptimized true and with the analysis-carrying callback in place
        // of the caller's options.
        return AnalyzeInsertOptimized(optionsInstance, options, analyzedOptions => BulkInsert<T>(@this, entities, optionsInstance, analyzedOptions, isBulkSaveChanges, true));
    }

    /// <summary>
    /// The analysis of an optimized insert: the insert runs with options that carry the analysis,
    /// which the batch planner fills; then the result and the tips text are completed.
    /// </summary>
    internal static BulkOptimizedAnalysis AnalyzeInsertOptimized<T>(BulkOperation<T>? optionsInstance, Action<BulkOperation<T>>? options, Action<Action<BulkOperation<T>>> insert) where T : class
    {
        var analysis = new BulkOptimizedAnalysis();

        // The caller's options run first, and the analysis is attached last, so the callback
        // cannot replace it on any instance built downstream.
        Action<BulkOperation<T>> analyzedOptions = operation =>
        {
            options?.Invoke(operation);
            operation.OptimizedAnalysis = analysis;
        };

        // A supplied instance never has the callback applied by the list-level insert, so it
        // receives the analysis directly.
        if (optionsInstance is not null)
        {
            optionsInstance.OptimizedAnalysis = analysis;
        }

        // The analysis is read only after this call returns.
        insert(analyzedOptions);

        // No batch was planned (for example, no entity): nothing prevented the fastest path.
        if (!analysis.OptimizedFlag.HasValue)
        {
            analysis.SetOptimizedResult(true);
        }

        // The tips text is built only after the result is final, including the default set just
        // above.
        analysis.BuildTipsText();
        return analysis;
    }

    /// <summary>
    /// Deletes entities of type T. An empty input returns an empty list without touching the
    /// database. IncludeGraph is refused; the entities are grouped by entity type and each group
    /// is deleted by its key.
    /// </summary>
    internal static List<BulkOperation> BulkDelete<T>(this DbContext @this, IEnumerable<object> entities, BulkOperation<T>? optionsInstance, Action<BulkOperation<T>>? options, bool isBulkSaveChanges) where T : class
    {
        List<BulkOperation> bulkOperations = new();

        // The input is copied once, and an empty list returns before any option is applied.
        var list = entities.ToList();

        if (list.Count == 0)
        {
            return bulkOperations;
        }

        var disposeOptionsInstance = false;
        BulkOperation<T>? optionsInstanceToUse;

        // A supplied instance is used without the callback. A new instance gets the callback and
        // is disposed here.
        if (optionsInstance is not null)
        {
            optionsInstanceToUse = optionsInstance;
        }
        else
        {
            optionsInstanceToUse = new();
            options?.Invoke(optionsInstanceToUse);
            disposeOptionsInstance = true;
        }

        // Graph deletes are refused after the options are applied, so a callback that enables
        // either graph flag also throws.
        if (optionsInstanceToUse.LegacyIncludeGraph || optionsInstanceToUse.IncludeGraph)
        {
            throw new Exception(@"Oops! The `BulkDelete` and `BulkSynchronize` methods do not support the IncludeGraph option.");
        }

        var modificationCommands = optionsInstanceToUse.ModificationCommands;
        var equalityComparer = optionsInstanceToUse.DictionaryEqualityComparer;

        optionsInstanceToUse.OriginalContext = @this;

        var tableMapping = BulkOperationExtensions2.ResolveEntityType<T>(@this, list, modificationCommands);

        // Save-changes deletes skip the descriptor and go directly to the entity-type overload
        // with no selector.
        if (isBulkSaveChanges)
        {
            if (disposeOptionsInstance)
            {
                optionsInstanceToUse.Dispose();
            }

            bulkOperations.AddRange(BulkDelete(@this, tableMapping, list, options, null, false));
            return bulkOperations;
        }

        // The graph flag is passed as false, since graph options were refused above.
        var descriptor = BulkOperationFactory.Create(@this, tableMapping.ToZInfo(), equalityComparer, list, BulkOperationActionType.Delete, optionsInstanceToUse, false, modificationCommands is not null, false);

        if (disposeOptionsInstance)
        {
            optionsInstanceToUse.Dispose();
            optionsInstanceToUse = null;
        }

        // One group with one selector is deleted directly, and every other shape goes through the
        // dispatch with the callback.
        if (descriptor.Threshold == 1 && descriptor.SelectorGroups[0].Count() == 1)
        {
            var savingSelector = descriptor.SelectorGroups[0].Single();
            bulkOperations.AddRange(BulkDelete(@this, savingSelector.EntityType, savingSelector.Entities, options, savingSelector, false));
        }
        else
        {
            BulkOperationRunner2.DispatchBulkOperation<T>(@this, descriptor, BulkOperationActionType.Delete, optionsInstanceToUse, options, false);
        }

        descriptor.SelectorGroups = null;

        return bulkOperations;
    }

    /// <summary>Deletes the entities of one entity type by their key.</summary>
    internal static List<BulkOperation> BulkDelete<T>(this DbContext @this, IEntityType entityType, IEnumerable<object> list, Action<BulkOperation<T>>? options, SavingSelector? savingSelector = null, bool forceSpecificTypeMapping = false) where T : class
    {
        // It applies no legacy graph handling, no builder handling and no type-mismatch handling.
        // The instance it returns is disposed as the using block exits.
        using (var bulkOperation = new BulkOperation<T>())
        {
            bulkOperation.OriginalContext = @this;
            bulkOperation.SavingSelector = savingSelector;
            options?.Invoke(bulkOperation);

            bulkOperation.ForceUseSpecificType = forceSpecificTypeMapping;

            BulkOperationExtensions2.Prepare(bulkOperation, @this, entityType, list, BulkOperationActionType.Delete);

            // The connection scope ends before the return, after the delete has run.
            using (var con = bulkOperation.IsEFCoreInMemory ? new OpenedConnectionScope(new ContextDbConnection(bulkOperation.InMemoryContext), false) : new OpenedConnectionScope(bulkOperation.OriginalContext, false))
            {
                bulkOperation.Connection = con.connection;

                // The variable limit is checked after the connection is assigned and before the
                // delete is sent.
                BulkTarget.ThrowIfHasMoreThanVariableLimit(bulkOperation);

                bulkOperation.BulkDelete();
            }

            return new List<BulkOperation> { bulkOperation };
        }
    }
}
