/*
 * Saves pending Entity Framework 6 changes asynchronously by driving the framework's internal
 * update machinery through delegates and reflection, and by grouping update commands into batches.
 * The method checks the provider and validation, gets the object state manager and an update
 * translator, detects changes, and returns 0 early when no entry is added, deleted or modified. It
 * then opens the connection or uses the current transaction, and walks the command groups from
 * SortInBatches. Consecutive text DynamicUpdateCommand items go into one PolyCommandSet, and any
 * other command first flushes that set. Afterwards it writes back generated values, commits,
 * accepts changes and calls the post-save callback; on failure it rolls back and rethrows, passing
 * any UpdateException through the internal context.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.Entity;
using System.Data.Entity.Core;
using System.Data.Entity.Core.Objects;
using System.Data.Entity.Validation;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using GarbeNia;
using Z.EntityFramework.Extensions;

internal partial class AsyncFieldLoader
{
    #region Methods

    /// <summary>Saves all changes made in this context to the underlying database.</summary>
    /// <param name="context">The context passed to the post save callback.</param>
    /// <param name="optionsAction">The action that configures the batch options.</param>
    /// <param name="cancellationToken">The token to monitor for cancellation requests.</param>
    /// <returns>A task that represents the asynchronous save operation. The task result contains the number of objects written to the underlying database.</returns>
    internal async Task<int> BatchSaveChangesAsyncInternal(DbContext context, Action<Z.EntityFramework.Extensions.Shared.BatchSaveChanges.BatchSaveChangesOptions> optionsAction, CancellationToken cancellationToken)
    {
        DbContextTransaction transaction;

        // The holder is passed to every command's creation and execution, so the Values dictionary
        // and Source list it carries are shared by all commands in this save.
        var stateHolder = new AsyncRowContext();
        stateHolder.CancelToken = cancellationToken;
        stateHolder.Owner = this;

        // Cancellation is checked before any options are applied or any database work starts.
        cancellationToken.ThrowIfCancellationRequested();

        // Options are applied here because BatchOptions is read later for the batch size and the
        // isolation level.
        ApplyOptions(optionsAction);
        try
        {
            // The call is made only for its exception; any failure is reported as an unsupported
            // provider and the original exception is dropped.
            PolyProvider.GetBaseProvider(dbContext.Database.Connection);
        }
        catch
        {
            throw new Exception("Oops! Only SQL Server is currently supported for BatchSaveChanges. More provider is coming soon.");
        }

        // When validation is on, validation errors stop the save before any command is built or
        // any connection is opened.
        if (dbContext.Configuration.ValidateOnSaveEnabled)
        {
            var errors = dbContext.GetValidationErrors();
            if (errors.Any())
            {
                throw new DbEntityValidationException("Validation failed for one or more entities. See 'EntityValidationErrors' property for more details.", errors);
            }
        }

        try
        {
            // The SQL Server provider must be enabled by the feature flags, otherwise the flags'
            // own error message is thrown.
            if (!BulkFeatureFlags.IsProviderEnabled(ProviderType.SqlServer, true, false, false, true))
            {
                throw new Exception(BulkFeatureFlags.GetProviderErrorMessage(ProviderType.SqlServer, true, false, false));
            }

            // A null state manager means there is nothing to save, so the callback still runs and
            // the result is 0.
            stateManager = getStateManager(objectContext);

            if (stateManager == null)
            {
                if (EntityFrameworkManager.PostBatchSaveChanges != null)
                {
                    EntityFrameworkManager.PostBatchSaveChanges(context);
                }

                return 0;
            }

            // The internal object context is attached to the entity connection, and
            // accept-changes-during-update is turned off, so entries keep their states until
            // acceptAllChanges runs after the commit. The update translator is stored in
            // bulkTarget.
            if (stateManager != null)
            {
                object objectContextInternal = getEntityAdapter(objectContext);
                connectEntityConnection(objectContextInternal, dbContext.Database.GetEntityConnection());
                setAcceptChangesDuringUpdate(objectContextInternal, false);
                bulkTarget = createUpdateTranslator(objectContextInternal);
            }

            // The loop climbs to DbContext itself because a private field is not returned by
            // GetField on a derived type, and contexts are normally subclasses.
            var type = dbContext.GetType();
            while (!type.FullName.Equals("System.Data.Entity.DbContext"))
            {
                type = type.BaseType;
            }

            var x = type.GetField("_internalContext", BindingFlags.NonPublic | BindingFlags.Instance);
            // internalContext is kept for the UpdateException handler at the end of the method.
            internalContext = x.GetValue(dbContext);

            //If AutoDetectChanges is on we have to force it before we got the entries based on states
            if (dbContext.Configuration.AutoDetectChangesEnabled && saveOptions == SaveOptions.DetectChangesBeforeSave)
            {
                changeDetector(stateManager);
            }

            // With no added, deleted or modified entries the method returns 0 before any
            // connection is opened or any transaction is started.
            if (!stateManager.GetObjectStateEntries(EntityState.Added | EntityState.Deleted | EntityState.Modified).Any())
            {
                if (EntityFrameworkManager.PostBatchSaveChanges != null)
                {
                    EntityFrameworkManager.PostBatchSaveChanges(context);
                }

                return 0;
            }

            // The non-public parameterless method is looked up by reflection; when it is not
            // found, the check is skipped rather than failing.
            MethodInfo mi = stateManager.GetType().GetMethod("SomeEntryWithConceptualNullExists", BindingFlags.NonPublic | BindingFlags.Instance, null, Type.EmptyTypes, null);
            if (mi != null)
            {
                var warning = (bool)mi.Invoke(stateManager, null);
                if (warning)
                {
                    throw new InvalidOperationException("The operation failed: The relationship could not be changed because one or more of the foreign-key properties is non-nullable. When a change is made to a relationship, the related foreign-key property is set to a null value. If the foreign-key does not support null values, a new relationship must be defined, the foreign-key property must be assigned another non-null value, or the unrelated object must be deleted.");
                }
            }

            // This is the last cancellation check before the connection is opened and commands are
            // sent.
            cancellationToken.ThrowIfCancellationRequested();

            // Each inner list is handled in order; a list of one command skips batching entirely.
            List<List<object>> groupedCommands = SortInBatches();
            dynamic currentItem = null;
            stateHolder.Values = new Dictionary<int, object>();
            stateHolder.Source = createGeneratedValueList();
            bool hasPendingWork = false;
            transaction = null;

            // hasPendingWork records that this method opened the connection, so the finally block
            // closes it. An ambient System.Transactions transaction is enlisted; otherwise a local
            // transaction is begun, with a null isolation level when there are no BatchOptions.
            if (dbContext.Database.Connection.State != ConnectionState.Open)
            {
                hasPendingWork = true;
                await dbContext.Database.Connection.OpenAsync().ConfigureAwait(false);

                var ambientTransaction = System.Transactions.Transaction.Current;
                if (ambientTransaction != null)
                {
                    dbContext.Database.Connection.EnlistTransaction(ambientTransaction);
                }
                else
                {
                    transaction = dbContext.Database.BeginTransaction(BatchOptions == null ? null : BatchOptions.IsolationLevel);
                }
            }
            else
            {
                // On an already open connection, a transaction is begun only if none is current,
                // so a transaction owned by the caller is left in charge.
                if (dbContext.Database.GetDbTransaction() == null)
                {
                    transaction = dbContext.Database.BeginTransaction(BatchOptions == null ? null : BatchOptions.IsolationLevel);
                }
            }

            if (ProviderSupport.IsSupported(ProviderType.SqlServer))
            {
                throw new Exception(BulkFeatureFlags.FormatLicenseError("ERROR_0013: You currently use an illegal license, LicenseName:{0}; LicenseKey:{1}. If you would like to help us and make this project better, please purchase a legal license: https://bulk-vendor.example/pricing. Otherwise, you can use for free the library by downloading the latest version at the beginning of every month."));
            }

            try
            {
                foreach (List<object> commands in groupedCommands)
                {
                    PolyCommandSet pendingCommands = null;

                    // A single command runs directly, and its row count is checked against the
                    // translator.
                    if (commands.Count == 1)
                    {
                        currentItem = commands[0];
                        var rowCount = await executeAsync(currentItem, stateHolder.Values, stateHolder.Source, cancellationToken).ConfigureAwait(false);
                        validateRowsAffected(bulkTarget, rowCount, currentItem);
                        continue;
                    }

                    foreach (object command in commands)
                    {
                        var helpers = new AsyncMethods();
                        helpers.Context = stateHolder;
                        helpers.Source = command;
                        currentItem = helpers.Source;

                        // Only DynamicUpdateCommand is batched; any other command first flushes
                        // the pending set, so statements still run in their sorted order.
                        if (helpers.Source.GetType().Name == "DynamicUpdateCommand")
                        {
                            helpers.ItemType = helpers.Source;
                            bool newBatch = false;

                            // The first batchable command in a run creates the set, and newBatch
                            // makes this command's connection, transaction and timeout the
                            // settings for the whole set.
                            if (pendingCommands == null)
                            {
                                pendingCommands = new PolyCommandSet();
                                if (BatchOptions != null)
                                {
                                    pendingCommands.BatchSize = BatchOptions.BatchSize;
                                }

                                pendingCommands.CommandTimeout = dbContext.Database.CommandTimeout;
                                newBatch = true;
                            }

                            using (DbCommand dbCommand = createCommand(helpers.ItemType, helpers.Context.Values))
                            {
                                // A stored procedure cannot be appended to a text batch, so the
                                // pending set is flushed synchronously and the procedure runs on
                                // its own through executeUpdateCommand.
                                if (dbCommand.CommandType != CommandType.StoredProcedure)
                                {
                                    // The command takes the entity connection's current
                                    // transaction, or null when there is none, so it runs inside
                                    // the same transaction as the rest of the save.
                                    var entityConnection = getConnection(getTranslator(helpers.ItemType));
                                    //Make sure connection is set for the dbCommand
                                    dbCommand.Transaction = getEntityTransaction(entityConnection) == null ? null : getDbTransaction(getEntityTransaction(entityConnection));
                                    dbCommand.Connection = entityConnection.StoreConnection;

                                    //Make sure the timeout is also set
                                    var baseConnectionCommandTimeout = getTimeout(getTranslator(helpers.ItemType));
                                    // The translator's timeout overrides Database.CommandTimeout:
                                    // a value of 60, for example, sets both this command and a new
                                    // set to 60.
                                    if (baseConnectionCommandTimeout != null)
                                    {
                                        dbCommand.CommandTimeout = baseConnectionCommandTimeout.Value;

                                        if (newBatch)
                                        {
                                            pendingCommands.CommandTimeout = baseConnectionCommandTimeout.Value;
                                        }
                                    }

                                    if (newBatch)
                                    {
                                        pendingCommands.SetInfo(dbCommand.Connection, dbCommand.Transaction);
                                        pendingCommands.OriginalCommand = dbCommand;
                                    }

                                    // Statements whose command tree has no reader get SELECT
                                    // @@ROWCOUNT appended, so each batched statement yields a
                                    // result that ReadResultAsync can read.
                                    if (!hasReader(getCommandTree(helpers.ItemType)))
                                    {
                                        dbCommand.CommandText = dbCommand.CommandText + System.Environment.NewLine + "SELECT @@ROWCOUNT";
                                    }

                                    // helpers.ReadResultAsync is registered as this statement's
                                    // result callback; helpers holds this command and the shared
                                    // state.
                                    pendingCommands.Add(pendingCommands.GetBaseCommand(getBaseCommand(dbCommand)), helpers.ReadResultAsync);
                                }
                                else
                                {
                                    if (pendingCommands != null)
                                    {
                                        pendingCommands.Execute();
                                        pendingCommands = null;
                                    }

                                    long rows = executeUpdateCommand(helpers.Source, helpers.Context.Values, helpers.Context.Source);
                                    validateRowsAffected(bulkTarget, rows, helpers.Source);
                                }
                            }
                        }
                        else
                        {
                            if (pendingCommands != null)
                            {
                                await pendingCommands.ExecuteAsync(helpers.Context.CancelToken).ConfigureAwait(false);
                                pendingCommands = null;
                            }

                            long rows = await executeAsync(helpers.Source, helpers.Context.Values, helpers.Context.Source, helpers.Context.CancelToken).ConfigureAwait(false);
                            validateRowsAffected(bulkTarget, rows, helpers.Source);
                        }
                    }

                    // Any statements still pending at the end of a group are sent before the next
                    // group starts.
                    if (pendingCommands != null)
                    {
                        await pendingCommands.ExecuteAsync(cancellationToken).ConfigureAwait(false);
                    }

                    pendingCommands = null;
                }

                // Generated values collected during execution are written back first, and the
                // translator then supplies the count that is returned.
                FlushRows(bulkTarget, stateHolder.Source);
                int changes = GetAffectedCount(bulkTarget);

                // Only a transaction begun here is committed; an ambient or caller-owned
                // transaction is left to its owner.
                if (transaction != null)
                {
                    transaction.Commit();
                }

                // Changes are accepted after the commit unless SaveOptions.None, since
                // accept-changes-during-update was turned off earlier.
                if (saveOptions != SaveOptions.None)
                {
                    acceptAllChanges(objectContext);
                }

                if (EntityFrameworkManager.PostBatchSaveChanges != null)
                {
                    EntityFrameworkManager.PostBatchSaveChanges(context);
                }

                return changes;
            }
            catch (Exception ex)
            {
                // A failed rollback is swallowed so that the original exception is the one that
                // surfaces.
                try
                {
                    //NOTE: The transaction might no be opened so an exception will be thrown
                    if (transaction != null)
                    {
                        transaction.Rollback();
                    }
                }
                catch { }

                // A wrapped error carries the distinct state entries of currentItem, the command
                // that was running when it failed.
                if (ShouldWrapException(ex))
                {
                    throw new UpdateException("An error occurred while updating the entries. See the inner exception for details.", ex, ((IEnumerable<object>)DetermineStateEntriesFromSource(bulkTarget, currentItem)).Cast<ObjectStateEntry>().Distinct());
                }

                throw;
            }
            finally
            {
                // The connection is closed on both success and failure, but only when this method
                // opened it.
                if (hasPendingWork)
                {
                    dbContext.Database.Connection.Close();
                }
            }
        }
        catch (UpdateException updateException)
        {
            // This also catches the UpdateException built in the inner handler, and throws
            // whatever the internal context's WrapUpdateException returns in its place.
            MethodInfo wrapMethod = internalContext.GetType().GetMethod("WrapUpdateException");
            throw (Exception)wrapMethod.Invoke(internalContext, new UpdateException[] { updateException });
        }
    }

    #endregion
}
