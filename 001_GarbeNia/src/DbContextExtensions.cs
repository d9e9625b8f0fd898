using GarbeNia;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Z.EntityFramework.Extensions;

public static partial class DbContextExtensions {
        #region BulkDelete

        /// <summary>
        /// Bulk deletes all entities with a matching key in the database
        /// </summary>
        /// <typeparam name="T">The type of entity being bulk deleted.</typeparam>
        /// <param name="this">The DbContext this method extends.</param>
        /// <param name="entities">The entities to delete in database.</param>
        public static void BulkDelete<T>(this DbContext @this, IEnumerable<object> entities)
            where T : class
        {
            // The cast selects the Action overload. A bare null would be ambiguous between the
            // Action and BulkOperationOptions overloads.
            BulkDelete<T>(@this, entities, (Action<BulkOperation<T>>)null);
        }

        /// <summary>
        /// Bulk deletes all entities with a matching key in the database.
        /// </summary>
        /// <typeparam name="T">The type of entity being bulk deleted.</typeparam>
        /// <param name="this">The DbContext this method extends.</param>
        /// <param name="entities">The entities to delete in database.</param>
        /// <param name="options">The generic method that can be use to changed the Bulk Delete settings between BeginTransaction and Commit.</param>
        public static void BulkDelete<T>(this DbContext @this, IEnumerable<object> entities,
            Action<BulkOperation<T>> options)
            where T : class
        {
            BulkOperation<T> operation = new BulkOperation<T>();

            // The callback runs here on a throwaway operation only so UseStream can be read before
            // a path is chosen. The same callback is passed on and runs again on the operation
            // each path builds. It must therefore give the same settings every time, and must not
            // rely on running only once.
            if (options != null) options(operation);

            if (operation.UseStream)
            {
                // Stream path: the entities go to ExecuteInBatches without being materialized
                // here. It also gets the configured operation, the raw callback and both delete
                // hooks, and each lambda call runs one delete through the dispatcher.
                BulkOperationExtensions2.ExecuteInBatches(@this, entities, operation, options, (ctx, entityList, op, opt) =>
                {
                    return BulkOperationDispatcher.BulkDelete<T>(ctx, entityList, op, opt, false);
                },
                EFCoreConfig.PreBulkDelete,
                EFCoreConfig.PostBulkDelete,
                true);
            }
            else
            {
                // Materialized once so the type check, both hooks and the dispatcher all work on
                // the same items. A lazy or single-use sequence is enumerated only here on this
                // path.
                var entityList = entities.ToList();
                // Enumerable.All is true for an empty list, so an empty input takes this typed
                // path and never reaches the mixed-type dispatcher.
                if (entityList.All(entity => entity is T))
                {
                    // Every item is a T, so the call goes to the overload that takes
                    // IEnumerable<T>. That overload gets the caller's original callback, not the
                    // operation configured above. This path returns before the hooks and
                    // dispatcher below run in this method.
                    BulkDelete(@this, entityList.Cast<T>(), options);
                    return;
                }

                // The hook gets the whole materialized list in one call, including items that are
                // not T. It runs before the dispatcher.
                if (EFCoreConfig.PreBulkDelete != null)
                {
                    EFCoreConfig.PreBulkDelete(@this, entityList);
                }

                // Wraps the caller's callback for the dispatcher. UseStream is forced on first and
                // the caller's settings are applied after it, so the caller's values win if both
                // set the same property.
                Action<BulkOperation<T>> opt = opts =>
                {
                    opts.UseStream = true;
                    if (options != null)
                    {
                        options(opts);
                    }
                };

                // The flag goes on the operation configured above, which the dispatcher receives
                // together with the wrapping callback. The dispatcher is told the list holds more
                // than one entity type.
                operation.HasMixedEntityTypes = true;
                BulkOperationDispatcher.BulkDelete<T>(@this, entityList, operation, opt, false);

                // Runs only when the dispatcher returns normally; an exception from the dispatcher
                // skips this hook. It receives the same list instance as the pre hook.
                if (EFCoreConfig.PostBulkDelete != null)
                {
                    EFCoreConfig.PostBulkDelete(@this, entityList);
                }
            }

            operation.Dispose();
        }

        /// <summary>
        /// Bulk deletes all entities with a matching key in the database
        /// </summary>
        /// <param name="this">The DbContext this method extends.</param>
        /// <param name="type">The type of entities being deleted.</param>
        /// <param name="entities">The entities to delete in database.</param>
        public static void BulkDelete(this DbContext @this, Type type, IEnumerable<object> entities)
        {
            // The cast selects the Action overload. A bare null would be ambiguous with the
            // BulkOperationOptions overload.
            BulkDelete(@this, type, entities, (Action<BulkOperation>)null);
        }

        /// <summary>
        /// Bulk deletes all entities with a matching key in the database.
        /// </summary>
        /// <param name="this">The DbContext this method extends.</param>
        /// <param name="type">The type of entities being deleted.</param>
        /// <param name="entities">The entities to delete in database.</param>
        /// <param name="options">The generic method that can be use to changed the Bulk Delete settings between BeginTransaction and Commit.</param>
        public static void BulkDelete(this DbContext @this, Type type, IEnumerable<object> entities,
            Action<BulkOperation> options)
        {
            // Runtime-type entry: the type and the Delete action kind go to BulkOperationInvoker.
            // The stream check, hooks and mixed-type handling written above are not called from
            // this method.
            BulkOperationInvoker.ExecuteBulkOperation(@this, type, entities, options,
                BulkOperationActionType.Delete);
        }

        /// <summary>
        /// Bulk deletes all entities with a matching key in the database
        /// </summary>
        /// <typeparam name="T">The type of entity being bulk deleted.</typeparam>
        /// <param name="this">The DbContext this method extends.</param>
        /// <param name="entities">The entities to delete in database.</param>
        /// <param name="options">The options to use when performing the bulk operation.</param>
        public static void BulkDelete<T>(this DbContext @this, IEnumerable<object> entities,
            BulkOperationOptions<T> options)
            where T : class
        {
            // The callback built from the options is cast to the generic delegate type so the
            // Action overload, which holds the real logic, is chosen.
            BulkDelete(@this, entities, (Action<BulkOperation<T>>)options.CreateCoreCallback());
        }

        /// <summary>
        /// Bulk deletes all entities with a matching key in the database.
        /// </summary>
        /// <param name="this">The DbContext this method extends.</param>
        /// <param name="type">The type of entities being deleted.</param>
        /// <param name="entities">The entities to delete in database.</param>
        /// <param name="options">The options to use when performing the bulk operation.</param>
        public static void BulkDelete(this DbContext @this, Type type, IEnumerable<object> entities,
            BulkOperationOptions options)
        {
            // EnsureNonGenericOptions runs before the callback is built, so it runs before any
            // entity is handed on.
            options.EnsureNonGenericOptions();
            BulkDelete(@this, type, entities, options.CreateCoreCallback());
        }

        /// <summary>
        /// Bulk deletes all entities with a matching key in the database
        /// </summary>
        /// <typeparam name="T">The type of entity being bulk deleted.</typeparam>
        /// <param name="this">The DbContext this method extends.</param>
        /// <param name="entities">The entities to delete in database.</param>
        public static Task BulkDeleteAsync<T>(this DbContext @this, IEnumerable<object> entities)
            where T : class
        {
            // CancellationToken.None can never be cancelled. The null cast picks the Action
            // overload over the one taking options plus a token.
            return BulkDeleteAsync<T>(@this, entities, (Action<BulkOperation<T>>)null, CancellationToken.None);
        }

        /// <summary>
        /// Bulk deletes all entities with a matching key in the database
        /// </summary>
        /// <typeparam name="T">The type of entity being bulk deleted.</typeparam>
        /// <param name="this">The DbContext this method extends.</param>
        /// <param name="entities">The entities to delete in database.</param>
        /// <param name="cancellationToken">A <see cref="T:System.Threading.CancellationToken"></see> token to observe while waiting for the task to complete.</param>
        public static Task BulkDeleteAsync<T>(this DbContext @this, IEnumerable<object> entities, CancellationToken cancellationToken)
            where T : class
        {
            return BulkDeleteAsync<T>(@this, entities, (Action<BulkOperation<T>>)null, cancellationToken);
        }

        /// <summary>
        /// Bulk deletes all entities with a matching key in the database.
        /// </summary>
        /// <typeparam name="T">The type of entity being bulk deleted.</typeparam>
        /// <param name="this">The DbContext this method extends.</param>
        /// <param name="entities">The entities to delete in database.</param>
        /// <param name="options">The generic method that can be use to changed the Bulk Delete settings between BeginTransaction and Commit.</param>
        public static Task BulkDeleteAsync<T>(this DbContext @this, IEnumerable<object> entities,
            Action<BulkOperation<T>> options)
            where T : class
        {
            return BulkDeleteAsync<T>(@this, entities, options, CancellationToken.None);
        }

        /// <summary>
        /// Bulk deletes all entities with a matching key in the database
        /// </summary>
        /// <typeparam name="T">The type of entity being bulk deleted.</typeparam>
        /// <param name="this">The DbContext this method extends.</param>
        /// <param name="entities">The entities to delete in database.</param>
        /// <param name="options">The generic method that can be use to changed the Bulk Delete settings between BeginTransaction and Commit.</param>
        /// <param name="cancellationToken">A <see cref="T:System.Threading.CancellationToken"></see> token to observe while waiting for the task to complete. </param>
        public static Task BulkDeleteAsync<T>(this DbContext @this, IEnumerable<object> entities,
            Action<BulkOperation<T>> options, CancellationToken cancellationToken)
            where T : class
        {
            // The lambda takes the effective callback and returns a parameterless action that
            // calls the synchronous BulkDelete with it. That synchronous call is the only
            // operation work this method hands to the async helper, together with the callback and
            // the token.
            return BulkOperationExtensions.RunBulkOperationAsync<T>(@this, (act) => () => BulkDelete(@this, entities, act), options, cancellationToken);
        }

        /// <summary>
        /// Bulk deletes all entities with a matching key in the database
        /// </summary>
        /// <param name="this">The DbContext this method extends.</param>
        /// <param name="type">The type of entities being deleted.</param>
        /// <param name="entities">The entities to delete in database.</param>
        public static Task BulkDeleteAsync(this DbContext @this, Type type, IEnumerable<object> entities)
        {
            // CancellationToken.None can never be cancelled. The null cast resolves the overload
            // ambiguity with BulkOperationOptions.
            return BulkDeleteAsync(@this, type, entities, (Action<BulkOperation>)null, CancellationToken.None);
        }

        /// <summary>
        /// Bulk deletes all entities with a matching key in the database
        /// </summary>
        /// <param name="this">The DbContext this method extends.</param>
        /// <param name="type">The type of entities being deleted.</param>
        /// <param name="entities">The entities to delete in database.</param>
        /// <param name="cancellationToken">A <see cref="T:System.Threading.CancellationToken"></see> token to observe while waiting for the task to complete.</param>
        public static Task BulkDeleteAsync(this DbContext @this, Type type, IEnumerable<object> entities,
            CancellationToken cancellationToken)
        {
            return BulkDeleteAsync(@this, type, entities, (Action<BulkOperation>)null, cancellationToken);
        }

        /// <summary>
        /// Bulk deletes all entities with a matching key in the database.
        /// </summary>
        /// <param name="this">The DbContext this method extends.</param>
        /// <param name="type">The type of entities being deleted.</param>
        /// <param name="entities">The entities to delete in database.</param>
        /// <param name="options">The generic method that can be use to changed the Bulk Delete settings between BeginTransaction and Commit.</param>
        public static Task BulkDeleteAsync(this DbContext @this, Type type, IEnumerable<object> entities,
            Action<BulkOperation> options)
        {
            return BulkDeleteAsync(@this, type, entities, options, CancellationToken.None);
        }

        /// <summary>
        /// Bulk deletes all entities with a matching key in the database.
        /// </summary>
        /// <param name="this">The DbContext this method extends.</param>
        /// <param name="type">The type of entities being deleted.</param>
        /// <param name="entities">The entities to delete in database.</param>
        /// <param name="options">The generic method that can be use to changed the Bulk Delete settings between BeginTransaction and Commit.</param>
        /// <param name="cancellationToken">A <see cref="T:System.Threading.CancellationToken"></see> token to observe while waiting for the task to complete.</param>
        public static Task BulkDeleteAsync(this DbContext @this, Type type, IEnumerable<object> entities,
            Action<BulkOperation> options, CancellationToken cancellationToken)
        {
            // Runtime-type async entry: the token and the Delete action kind go to the invoker.
            return BulkOperationInvoker.ExecuteBulkOperationAsync(@this, type, entities, options, cancellationToken,
                BulkOperationActionType.Delete);
        }

        /// <summary>
        /// Bulk deletes all entities with a matching key in the database
        /// </summary>
        /// <typeparam name="T">The type of entity being bulk deleted.</typeparam>
        /// <param name="this">The DbContext this method extends.</param>
        /// <param name="entities">The entities to delete in database.</param>
        /// <param name="options">The options to use when performing the bulk operation.</param>
        public static Task BulkDeleteAsync<T>(this DbContext @this, IEnumerable<object> entities,
            BulkOperationOptions<T> options)
            where T : class
        {
            // EnsureNonGenericOptions is called only by the Type-based overloads. Generic options
            // go straight to CreateCoreCallback.
            return BulkDeleteAsync<T>(@this, entities, options.CreateCoreCallback(), CancellationToken.None);
        }

        /// <summary>
        /// Bulk deletes all entities with a matching key in the database
        /// </summary>
        /// <typeparam name="T">The type of entity being bulk deleted.</typeparam>
        /// <param name="this">The DbContext this method extends.</param>
        /// <param name="entities">The entities to delete in database.</param>
        /// <param name="options">The options to use when performing the bulk operation.</param>
        /// <param name="cancellationToken">A <see cref="T:System.Threading.CancellationToken"></see> token to observe while waiting for the task to complete.</param>
        public static Task BulkDeleteAsync<T>(this DbContext @this, IEnumerable<object> entities,
            BulkOperationOptions<T> options, CancellationToken cancellationToken)
            where T : class
        {
            return BulkDeleteAsync<T>(@this, entities, options.CreateCoreCallback(), cancellationToken);
        }

        /// <summary>
        /// Bulk deletes all entities with a matching key in the database.
        /// </summary>
        /// <param name="this">The DbContext this method extends.</param>
        /// <param name="type">The type of entities being deleted.</param>
        /// <param name="entities">The entities to delete in database.</param>
        /// <param name="options">The options to use when performing the bulk operation.</param>
        public static Task BulkDeleteAsync(this DbContext @this, Type type, IEnumerable<object> entities,
            BulkOperationOptions options)
        {
            // Same order as the synchronous overload: the options are checked first, then the
            // callback is built.
            options.EnsureNonGenericOptions();
            return BulkDeleteAsync(@this, type, entities, options.CreateCoreCallback(), CancellationToken.None);
        }

        /// <summary>
        /// Bulk deletes all entities with a matching key in the database.
        /// </summary>
        /// <param name="this">The DbContext this method extends.</param>
        /// <param name="type">The type of entities being deleted.</param>
        /// <param name="entities">The entities to delete in database.</param>
        /// <param name="options">The options to use when performing the bulk operation.</param>
        /// <param name="cancellationToken">A <see cref="T:System.Threading.CancellationToken"></see> token to observe while waiting for the task to complete.</param>
        public static Task BulkDeleteAsync(this DbContext @this, Type type, IEnumerable<object> entities,
            BulkOperationOptions options, CancellationToken cancellationToken)
        {
            // Same order as the synchronous overload: the options are checked first, then the
            // callback is built.
            options.EnsureNonGenericOptions();
            return BulkDeleteAsync(@this, type, entities, options.CreateCoreCallback(), cancellationToken);
        }

        #endregion

        #region BulkInsertOptimized

        /// <summary>
        /// Bulk inserts entities into database.
        /// </summary>
        /// <typeparam name="T">The type of entity being bulk inserted.</typeparam>
        /// <param name="this">The DbContext this method extends.</param>
        /// <param name="entities">The entities to insert in database.</param>
        /// <returns>
        /// BulkOptimizedAnalysis
        /// </returns>
        public static BulkOptimizedAnalysis BulkInsertOptimized<T>(this DbContext @this, IEnumerable<object> entities)
            where T : class
        {
            // The cast selects the Action overload. A bare null would be ambiguous with the
            // BulkOperationOptions overload.
            return BulkInsertOptimized<T>(@this, entities, (Action<BulkOperation<T>>)null);
        }

        /// <summary>
        /// Bulk inserts entities into database.
        /// </summary>
        /// <typeparam name="T">The type of entity being bulk inserted.</typeparam>
        /// <param name="this">The DbContext this method extends.</param>
        /// <param name="entities">The entities to insert in database.</param>
        /// <param name="options">The generic method that can be use to changed the Bulk Insert settings between BeginTransaction and Commit.</param>
        /// <returns>
        /// BulkOptimizedAnalysis
        /// </returns>
        public static BulkOptimizedAnalysis BulkInsertOptimized<T>(this DbContext @this, IEnumerable<object> entities,
            Action<BulkOperation<T>> options)
            where T : class
        {
            BulkOperation<T> operation = new BulkOperation<T>();
            // Stays null unless a path assigns it, so the method returns null when
            // ExecuteInBatches never invokes its callback.
            BulkOptimizedAnalysis info = null;

            // As in BulkDelete, the callback runs here only to read UseStream and runs again
            // further down. It must give the same answer on every call.
            if (options != null) options(operation);

            if (operation.UseStream)
            {
                // Stream path: the entities go to ExecuteInBatches with the configured
                // operation, the raw callback and the insert hooks. The optimized insert shares
                // its hooks with BulkInsert.
                BulkOperationExtensions2.ExecuteInBatches(@this, entities, operation, options, (ctx, entityList, bulk, opt) =>
                    {
                        // The analysis leaves through the captured info rather than the lambda's
                        // return value, which is always null. If the callback runs more than once,
                        // each run overwrites info and only the last result is returned.
                        info = BulkOperationDispatcher.BulkInsertOptimized<T>(ctx, entityList, bulk, opt, false);
                        return null;
                    },
                    EFCoreConfig.PreBulkInsert,
                    EFCoreConfig.PostBulkInsert,
                    true);
            }
            else
            {
                // Materialized once so the type check, both hooks and the dispatcher share one
                // list and one enumeration.
                var entityList = entities.ToList();
                // Enumerable.All is true for an empty list, so an empty input goes to the typed
                // overload.
                if (entityList.All(entity => entity is T))
                {
                    // Every item is a T, so the typed overload's analysis is returned as is. The
                    // hooks and dispatcher below do not run in this method.
                    return BulkInsertOptimized(@this, entityList.Cast<T>(), options);
                }

                if (EFCoreConfig.PreBulkInsert != null)
                {
                    EFCoreConfig.PreBulkInsert(@this, entityList);
                }

                // UseStream is set before the caller's settings are applied, so the caller's
                // callback runs last and its values win.
                Action<BulkOperation<T>> opt = opts =>
                {
                    opts.UseStream = true;
                    if (options != null)
                    {
                        options(opts);
                    }
                };

                // Flags the configured operation for the dispatcher: the list holds more than one
                // entity type.
                operation.HasMixedEntityTypes = true;
                // The analysis for the mixed list comes back from the dispatcher and is returned
                // once the post hook has run.
                info = BulkOperationDispatcher.BulkInsertOptimized<T>(@this, entityList, operation, opt, false);

                if (EFCoreConfig.PostBulkInsert != null)
                {
                    // Runs only when the dispatcher returns normally. It receives the same list
                    // instance as the pre hook.
                    EFCoreConfig.PostBulkInsert(@this, entityList);
                }
            }

            operation.Dispose();
            // The value is null if no path assigned it.
            return info;
        }

        /// <summary>
        /// Bulk inserts entities into database.
        /// </summary>
        /// <param name="this">The DbContext this method extends.</param>
        /// <param name="type">The type of entities being inserted.</param>
        /// <param name="entities">The entities to insert in database.</param>
        /// <returns>
        /// BulkOptimizedAnalysis
        /// </returns>
        public static BulkOptimizedAnalysis BulkInsertOptimized(this DbContext @this, Type type, IEnumerable<object> entities)
        {
            // The cast selects the Action overload. A bare null would be ambiguous with the
            // BulkOperationOptions overload.
            return BulkInsertOptimized(@this, type, entities, (Action<BulkOperation>)null);
        }

        /// <summary>
        /// Bulk inserts entities into database.
        /// </summary>
        /// <param name="this">The DbContext this method extends.</param>
        /// <param name="type">The type of entities being inserted.</param>
        /// <param name="entities">The entities to insert in database.</param>
        /// <param name="options">The generic method that can be use to changed the Bulk Insert settings between BeginTransaction and Commit.</param>
        /// <returns>
        /// BulkOptimizedAnalysis
        /// </returns>
        public static BulkOptimizedAnalysis BulkInsertOptimized(this DbContext @this, Type type,
            IEnumerable<object> entities,
            Action<BulkOperation> options)
        {
            // Runtime-type entry: the analysis comes from BulkOperationInvoker with the Insert
            // action kind. The typed code above is not called from this method.
            return BulkOperationInvoker.AnalyzeBulkOptimized(@this, type, entities, options,
                BulkOperationActionType.Insert);
        }

        /// <summary>
        /// Bulk inserts entities into database.
        /// </summary>
        /// <typeparam name="T">The type of entity being bulk inserted.</typeparam>
        /// <param name="this">The DbContext this method extends.</param>
        /// <param name="entities">The entities to inserted in database.</param>
        /// <param name="options">The options to use when performing the bulk operation.</param>
        /// <returns>
        /// BulkOptimizedAnalysis
        /// </returns>
        public static BulkOptimizedAnalysis BulkInsertOptimized<T>(this DbContext @this, IEnumerable<object> entities,
            BulkOperationOptions<T> options)
            where T : class
        {
            // The cast picks the Action overload, which holds the stream and hook logic.
            return BulkInsertOptimized(@this, entities, (Action<BulkOperation<T>>)options.CreateCoreCallback());
        }

        /// <summary>
        /// Bulk inserts entities into database.
        /// </summary>
        /// <param name="this">The DbContext this method extends.</param>
        /// <param name="type">The type of entities being inserted.</param>
        /// <param name="entities">The entities to inserted in database.</param>
        /// <param name="options">The options to use when performing the bulk operation.</param>
        /// <returns>
        /// BulkOptimizedAnalysis
        /// </returns>
        public static BulkOptimizedAnalysis BulkInsertOptimized(this DbContext @this, Type type,
            IEnumerable<object> entities,
            BulkOperationOptions options)
        {
            // The options are checked before the callback is built.
            options.EnsureNonGenericOptions();
            return BulkInsertOptimized(@this, type, entities, options.CreateCoreCallback());
        }

        #endregion

        #region BulkInsert

        /// <summary>
        /// Bulk inserts entities into database.
        /// </summary>
        /// <typeparam name="T">The type of entity being bulk inserted.</typeparam>
        /// <param name="this">The DbContext this method extends.</param>
        /// <param name="entities">The entities to insert in database.</param>
        public static void BulkInsert<T>(this DbContext @this, IEnumerable<object> entities)
            where T : class
        {
            // The cast selects the Action overload. A bare null would be ambiguous with the
            // BulkOperationOptions overload.
            BulkInsert<T>(@this, entities, (Action<BulkOperation<T>>)null);
        }

        /// <summary>
        /// Bulk inserts entities into database.
        /// </summary>
        /// <typeparam name="T">The type of entity being bulk inserted.</typeparam>
        /// <param name="this">The DbContext this method extends.</param>
        /// <param name="entities">The entities to insert in database.</param>
        /// <param name="options">The generic method that can be use to changed the Bulk Insert settings between BeginTransaction and Commit.</param>
        public static void BulkInsert<T>(this DbContext @this, IEnumerable<object> entities,
            Action<BulkOperation<T>> options)
            where T : class
        {
            BulkOperation<T> operation = new BulkOperation<T>();

            // As in BulkDelete, the callback runs here only to read UseStream and runs again
            // further down. It must give the same answer on every call.
            if (options != null) options(operation);

            if (operation.UseStream)
            {
                // Stream path: the entities go to ExecuteInBatches without being materialized
                // here. It also gets the configured operation, the raw callback and both insert
                // hooks.
                BulkOperationExtensions2.ExecuteInBatches(@this, entities, operation, options, (ctx, entityList, op, opt) =>
                {
                    return BulkOperationDispatcher.BulkInsert<T>(ctx, entityList, op, opt, false, false);
                }, EFCoreConfig.PreBulkInsert, EFCoreConfig.PostBulkInsert, true);
            }
            else
            {
                // Materialized once so the type check, both hooks and the dispatcher share one
                // list and one enumeration.
                var entityList = entities.ToList();
                // Enumerable.All is true for an empty list, so an empty input goes to the typed
                // overload and returns early.
                if (entityList.All(entity => entity is T))
                {
                    // Every item is a T, so the overload taking IEnumerable<T> gets the caller's
                    // original callback. The operation configured above is not passed on.
                    BulkInsert(@this, entityList.Cast<T>(), options);
                    return;
                }

                if (EFCoreConfig.PreBulkInsert != null)
                {
                    EFCoreConfig.PreBulkInsert(@this, entityList);
                }

                // UseStream is set before the caller's settings are applied, so the caller's
                // callback runs last and its values win.
                Action<BulkOperation<T>> opt = opts =>
                {
                    opts.UseStream = true;
                    if (options != null)
                    {
                        options(opts);
                    }
                };

                // Flags the configured operation for the dispatcher: the list holds more than one
                // entity type.
                operation.HasMixedEntityTypes = true;
                BulkOperationDispatcher.BulkInsert<T>(@this, entityList, operation, opt, false, false);

                if (EFCoreConfig.PostBulkInsert != null)
                {
                    // Runs only when the dispatcher returns normally. It receives the same list
                    // instance as the pre hook.
                    EFCoreConfig.PostBulkInsert(@this, entityList);
                }
            }

            operation.Dispose();
        }

        /// <summary>
        /// Bulk inserts entities into database.
        /// </summary>
        /// <param name="this">The DbContext this method extends.</param>
        /// <param name="type">The type of entities being inserted.</param>
        /// <param name="entities">The entities to insert in database.</param>
        public static void BulkInsert(this DbContext @this, Type type, IEnumerable<object> entities)
        {
            // The cast selects the Action overload. A bare null would be ambiguous with the
            // BulkOperationOptions overload.
            BulkInsert(@this, type, entities, (Action<BulkOperation>)null);
        }

        /// <summary>
        /// Bulk inserts entities into database.
        /// </summary>
        /// <param name="this">The DbContext this method extends.</param>
        /// <param name="type">The type of entities being inserted.</param>
        /// <param name="entities">The entities to insert in database.</param>
        /// <param name="options">The generic method that can be use to changed the Bulk Insert settings between BeginTransaction and Commit.</param>
        public static void BulkInsert(this DbContext @this, Type type, IEnumerable<object> entities,
            Action<BulkOperation> options)
        {
            // Runtime-type entry: the type and the Insert action kind go to BulkOperationInvoker.
            // The stream and hook logic above is not called from this method.
            BulkOperationInvoker.ExecuteBulkOperation(@this, type, entities, options,
                BulkOperationActionType.Insert);
        }

        /// <summary>
        /// Bulk inserts entities into database.
        /// </summary>
        /// <typeparam name="T">The type of entity being bulk inserted.</typeparam>
        /// <param name="this">The DbContext this method extends.</param>
        /// <param name="entities">The entities to inserted in database.</param>
        /// <param name="options">The options to use when performing the bulk operation.</param>
        public static void BulkInsert<T>(this DbContext @this, IEnumerable<object> entities,
            BulkOperationOptions<T> options)
            where T : class
        {
            // The cast picks the Action overload, which holds the stream and hook logic.
            BulkInsert(@this, entities, (Action<BulkOperation<T>>)options.CreateCoreCallback());
        }

        /// <summary>
        /// Bulk inserts entities into database.
        /// </summary>
        /// <param name="this">The DbContext this method extends.</param>
        /// <param name="type">The type of entities being inserted.</param>
        /// <param name="entities">The entities to inserted in database.</param>
        /// <param name="options">The options to use when performing the bulk operation.</param>
        public static void BulkInsert(this DbContext @this, Type type, IEnumerable<object> entities,
            BulkOperationOptions options)
        {
            // The options are checked before the callback is built.
            options.EnsureNonGenericOptions();
            BulkInsert(@this, type, entities, options.CreateCoreCallback());
        }

        #endregion

        #region BulkInsertOptimizedAsync

        /// <summary>
        /// Bulk inserts entities into database.
        /// </summary>
        /// <typeparam name="T">The type of entity being bulk inserted.</typeparam>
        /// <param name="this">The DbContext this method extends.</param>
        /// <param name="entities">The entities to insert in database.</param>
        /// <returns>
        /// BulkOptimizedAnalysis
        /// </returns>
        public static Task<BulkOptimizedAnalysis> BulkInsertOptimizedAsync<T>(this DbContext @this,
            IEnumerable<object> entities)
            where T : class
        {
            // CancellationToken.None can never be cancelled. The null cast resolves the overload
            // ambiguity with BulkOperationOptions<T>.
            return BulkInsertOptimizedAsync<T>(@this, entities, (Action<BulkOperation<T>>)null, CancellationToken.None);
        }

        /// <summary>
        /// Bulk inserts entities into database.
        /// </summary>
        /// <typeparam name="T">The type of entity being bulk inserted.</typeparam>
        /// <param name="this">The DbContext this method extends.</param>
        /// <param name="entities">The entities to insert in database.</param>
        /// <param name="cancellationToken">A <see cref="T:System.Threading.CancellationToken"></see> token to observe while waiting for the task to complete.</param>
        /// <returns>
        /// BulkOptimizedAnalysis
        /// </returns>
        public static Task<BulkOptimizedAnalysis> BulkInsertOptimizedAsync<T>(this DbContext @this,
            IEnumerable<object> entities, CancellationToken cancellationToken)
            where T : class
        {
            return BulkInsertOptimizedAsync<T>(@this, entities, (Action<BulkOperation<T>>)null, cancellationToken);
        }

        /// <summary>
        /// Bulk inserts entities into database.
        /// </summary>
        /// <typeparam name="T">The type of entity being bulk inserted.</typeparam>
        /// <param name="this">The DbContext this method extends.</param>
        /// <param name="entities">The entities to insert in database.</param>
        /// <param name="options">The generic method that can be use to changed the Bulk Insert settings between BeginTransaction and Commit.</param>
        /// <returns>
        /// BulkOptimizedAnalysis
        /// </returns>
        public static Task<BulkOptimizedAnalysis> BulkInsertOptimizedAsync<T>(this DbContext @this,
            IEnumerable<object> entities,
            Action<BulkOperation<T>> options)
            where T : class
        {
            return BulkInsertOptimizedAsync<T>(@this, entities, options, CancellationToken.None);
        }

        /// <summary>
        /// Bulk inserts entities into database.
        /// </summary>
        /// <typeparam name="T">The type of entity being bulk inserted.</typeparam>
        /// <param name="this">The DbContext this method extends.</param>
        /// <param name="entities">The entities to insert in database.</param>
        /// <param name="options">The generic method that can be use to changed the Bulk Insert settings between BeginTransaction and Commit.</param>
        /// <param name="cancellationToken">A <see cref="T:System.Threading.CancellationToken"></see> token to observe while waiting for  the task to complete.</param>
        /// <returns>
        /// BulkOptimizedAnalysis
        /// </returns>
        public static Task<BulkOptimizedAnalysis> BulkInsertOptimizedAsync<T>(this DbContext @this,
            IEnumerable<object> entities,
            Action<BulkOperation<T>> options, CancellationToken cancellationToken)
            where T : class
        {
            // The lambda takes the effective callback and returns a parameterless action that
            // calls the synchronous BulkInsertOptimized. The async helper gets that factory, the
            // callback and the token.
            return BulkOperationExtensions.AnalyzeBulkOperationAsync<T>(@this, (act) => () => BulkInsertOptimized(@this, entities, act), options, cancellationToken);
        }

        /// <summary>
        /// Bulk inserts entities into database.
        /// </summary>
        /// <param name="this">The DbContext this method extends.</param>
        /// <param name="type">The type of entities being inserted.</param>
        /// <param name="entities">The entities to insert in database.</param>
        /// <returns>
        /// BulkOptimizedAnalysis
        /// </returns>
        public static Task<BulkOptimizedAnalysis> BulkInsertOptimizedAsync(this DbContext @this, Type type, IEnumerable<object> entities)
        {
            // CancellationToken.None can never be cancelled. The null cast resolves the overload
            // ambiguity with BulkOperationOptions.
            return BulkInsertOptimizedAsync(@this, type, entities, (Action<BulkOperation>)null, CancellationToken.None);
        }

        /// <summary>
        /// Bulk inserts entities into database.
        /// </summary>
        /// <param name="this">The DbContext this method extends.</param>
        /// <param name="type">The type of entities being inserted.</param>
        /// <param name="entities">The entities to insert in database.</param>
        /// <param name="cancellationToken">A <see cref="T:System.Threading.CancellationToken"></see> token to observe while waiting for the task to complete.</param>
        /// <returns>
        /// BulkOptimizedAnalysis
        /// </returns>
        public static Task<BulkOptimizedAnalysis> BulkInsertOptimizedAsync(this DbContext @this, Type type,
            IEnumerable<object> entities, CancellationToken cancellationToken)
        {
            return BulkInsertOptimizedAsync(@this, type, entities, (Action<BulkOperation>)null, cancellationToken);
        }

        /// <summary>
        /// Bulk inserts entities into database.
        /// </summary>
        /// <param name="this">The DbContext this method extends.</param>
        /// <param name="type">The type of entities being inserted.</param>
        /// <param name="entities">The entities to insert in database.</param>
        /// <param name="options">The generic method that can be use to changed the Bulk Insert settings between BeginTransaction and Commit.</param>
        /// <returns>
        /// BulkOptimizedAnalysis
        /// </returns>
        public static Task<BulkOptimizedAnalysis> BulkInsertOptimizedAsync(this DbContext @this, Type type,
            IEnumerable<object> entities,
            Action<BulkOperation> options)
        {
            return BulkInsertOptimizedAsync(@this, type, entities, options, CancellationToken.None);
        }

        /// <summary>
        /// Bulk inserts entities into database.
        /// </summary>
        /// <param name="this">The DbContext this method extends.</param>
        /// <param name="type">The type of entities being inserted.</param>
        /// <param name="entities">The entities to insert in database.</param>
        /// <param name="options">The generic method that can be use to changed the Bulk Insert settings between BeginTransaction and Commit.</param>
        /// <param name="cancellationToken">A <see cref="T:System.Threading.CancellationToken"></see> token to observe while waiting for the task to complete.</param>
        /// <returns>
        /// BulkOptimizedAnalysis
        /// </returns>
        public static Task<BulkOptimizedAnalysis> BulkInsertOptimizedAsync(this DbContext @this, Type type,
            IEnumerable<object> entities, Action<BulkOperation> options, CancellationToken cancellationToken)
        {
            // Runtime-type async entry: the token and the Insert action kind go to the invoker,
            // which produces the analysis.
            return BulkOperationInvoker.AnalyzeBulkOptimizedAsync(@this, type, entities, options, cancellationToken, BulkOperationActionType.Insert);
        }

        /// <summary>
        /// Bulk inserts entities into database.
        /// </summary>
        /// <typeparam name="T">The type of entity being bulk inserted.</typeparam>
        /// <param name="this">The DbContext this method extends.</param>
        /// <param name="entities">The entities to inserted in database.</param>
        /// <param name="options">The options to use when performing the bulk operation.</param>
        /// <returns>
        /// BulkOptimizedAnalysis
        /// </returns>
        public static Task<BulkOptimizedAnalysis> BulkInsertOptimizedAsync<T>(this DbContext @this,
            IEnumerable<object> entities,
            BulkOperationOptions<T> options)
            where T : class
        {
            return BulkInsertOptimizedAsync<T>(@this, entities, options.CreateCoreCallback(), CancellationToken.None);
        }

        /// <summary>
        /// Bulk inserts entities into database.
        /// </summary>
        /// <typeparam name="T">The type of entity being bulk inserted.</typeparam>
        /// <param name="this">The DbContext this method extends.</param>
        /// <param name="entities">The entities to inserted in database.</param>
        /// <param name="options">The options to use when performing the bulk operation.</param>
        /// <param name="cancellationToken">A <see cref="T:System.Threading.CancellationToken"></see> token to observe while waiting for the task to complete.</param>
        /// <returns>
        /// BulkOptimizedAnalysis
        /// </returns>
        public static Task<BulkOptimizedAnalysis> BulkInsertOptimizedAsync<T>(this DbContext @this,
            IEnumerable<object> entities,
            BulkOperationOptions<T> options, CancellationToken cancellationToken)
            where T : class
        {
            return BulkInsertOptimizedAsync<T>(@this, entities, options.CreateCoreCallback(), cancellationToken);
        }

        #endregion

    }
