using Z.EntityFramework.Extensions;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Z.EntityFramework.Plus
{
    /// <summary>
    /// Provides extension methods to synchronize entity properties from database values.
    /// </summary>
    public static class SyncPropertiesFromDatabaseValuesExtensions
    {
        /// <summary>
        /// Apply all properties changed from the database to the entities passed in parameters. This allows updating
        /// the entities identifiers and computed values from the database after an insert or update.
        /// </summary>
        /// <typeparam name="T">General type constraint</typeparam>
        /// <param name="this">The DbContext instance</param>
        /// <param name="entities">The list of entity to synchronize properties</param>
        public static void SyncPropertiesFromDatabaseValues<T>(this DbContext @this, IEnumerable<T> entities) where T : class => SyncPropertiesFromDatabaseValues(@this, entities, (SyncPropertiesFromDatabaseValuesOptions<T>)null);

        /// <summary>
        /// Apply all properties changed from the database to the entities passed in parameters. This allows updating
        /// the entities identifiers and computed values from the database after an insert or update.
        /// </summary>
        /// <typeparam name="T">General type constraint</typeparam>
        /// <param name="this">The DbContext instance</param>
        /// <param name="entities">The list of entity to synchronize properties</param>
        /// <param name="options">The options</param>
        public static void SyncPropertiesFromDatabaseValues<T>(this DbContext @this, IEnumerable<T> entities, SyncPropertiesFromDatabaseValuesOptions<T> options) where T : class => DatabaseSyncHelper.Execute<T>(@this, entities, options, typeof(T));

        /// <summary>
        /// Apply all properties changed from the database to the entities passed in parameters. This allows updating
        /// the entities identifiers and computed values from the database after an insert or update.
        /// </summary>
        /// <typeparam name="T">General type constraint</typeparam>
        /// <param name="this">The DbContext instance</param>
        /// <param name="entities">The list of entity to synchronize properties</param>
        /// <param name="options">The options</param>
        public static void SyncPropertiesFromDatabaseValues<T>(this DbContext @this, IEnumerable<T> entities, Action<SyncPropertiesFromDatabaseValuesOptions<T>> options) where T : class
        {
            // Stays null when no configuration delegate is given, so the options overload gets
            // null, the same as the parameterless overload.
            SyncPropertiesFromDatabaseValuesOptions<T> localOptions = null;

            if (options != null)
            {
                // A fresh options object is made for each call and filled by the caller's delegate
                // before the sync runs. That way the delegate's settings apply only to this call.
                localOptions = new SyncPropertiesFromDatabaseValuesOptions<T>();
                options.Invoke(localOptions);
            }

            SyncPropertiesFromDatabaseValues(@this, entities, localOptions);
        }

        /// <summary>
        /// Apply all properties changed from the database to the entities passed in parameters. This allows updating
        /// the entities identifiers and computed values from the database after an insert or update.
        /// </summary>
        /// <typeparam name="T">General type constraint</typeparam>
        /// <param name="this">The DbContext instance</param>
        /// <param name="entities">The list of entity to synchronize properties</param>
        /// <param name="cancellationToken">The optional CancellationToken to observe.</param>
        public static Task SyncPropertiesFromDatabaseValuesAsync<T>(this DbContext @this, IEnumerable<T> entities, CancellationToken cancellationToken = default)
            where T : class =>
            SyncPropertiesFromDatabaseValuesAsync(@this, entities, (SyncPropertiesFromDatabaseValuesOptions<T>)null, cancellationToken);

        /// <summary>
        /// Apply all properties changed from the database to the entities passed in parameters. This allows updating
        /// the entities identifiers and computed values from the database after an insert or update.
        /// </summary>
        /// <typeparam name="T">General type constraint</typeparam>
        /// <param name="this">The DbContext instance</param>
        /// <param name="entities">The list of entity to synchronize properties</param>
        /// <param name="options">The options</param>
        /// <param name="cancellationToken">The optional CancellationToken to observe.</param>
        public static Task SyncPropertiesFromDatabaseValuesAsync<T>(this DbContext @this, IEnumerable<T> entities, SyncPropertiesFromDatabaseValuesOptions<T> options, CancellationToken cancellationToken = default)
            where T : class =>
            BulkOperationExtensions.SyncPropertiesAsync<T>(@this, optionsSync =>
                () =>
                {
                    // The work is wrapped as a delegate that SyncPropertiesAsync runs with its own
                    // options instance, and it goes back into the synchronous overload.
                    // Cancellation is therefore up to SyncPropertiesAsync; the inner synchronous
                    // call gets no token. A null options argument is replaced with defaults
                    // beforehand, so the async path never passes null there.
                    SyncPropertiesFromDatabaseValues(@this, entities, optionsSync);
                }, options ?? new SyncPropertiesFromDatabaseValuesOptions<T>(), cancellationToken);

        /// <summary>
        /// Apply all properties changed from the database to the entities passed in parameters. This allows updating
        /// the entities identifiers and computed values from the database after an insert or update.
        /// </summary>
        /// <typeparam name="T">General type constraint</typeparam>
        /// <param name="this">The DbContext instance</param>
        /// <param name="entities">The list of entity to synchronize properties</param>
        /// <param name="options">The options</param>
        /// <param name="cancellationToken">The optional CancellationToken to observe.</param>
        public static Task SyncPropertiesFromDatabaseValuesAsync<T>(this DbContext @this, IEnumerable<T> entities, Action<SyncPropertiesFromDatabaseValuesOptions<T>> options, CancellationToken cancellationToken = default)
            where T : class
        {
            // Builds options the same way as the synchronous Action overload. Because the delegate
            // is invoked right away on the calling thread, any exception it throws escapes before
            // a Task is returned.
            SyncPropertiesFromDatabaseValuesOptions<T> localOptions = null;

            if (options != null)
            {
                localOptions = new SyncPropertiesFromDatabaseValuesOptions<T>();
                options.Invoke(localOptions);
            }

            return SyncPropertiesFromDatabaseValuesAsync(@this, entities, localOptions, cancellationToken);
        }
    }
}
