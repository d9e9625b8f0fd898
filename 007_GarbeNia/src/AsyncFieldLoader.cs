/*
 * Saves a context's pending Entity Framework changes by driving its update pipeline through static
 * delegates. Runs of consecutive dynamic update commands are grouped into a PolyCommandSet so that
 * several statements reach SQL Server together. ExecuteBatchSave checks the provider and the
 * entities, detects changes, gets the ordered command batches from SortInBatches, and opens a
 * connection and transaction if needed. It then runs each batch, flushes the collected results,
 * commits and accepts changes. The call shares state through instance fields it sets
 * (stateManager, bulkTarget, internalContext) and through one BatchSaveState, whose result
 * collections every command reads and writes. ExecuteBatchSaveAsync starts an async state machine
 * over the same instance.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Data;
using System.Data.Common;
using System.Data.Entity;
using System.Data.Entity.Core;
using System.Data.Entity.Core.Common.CommandTrees;
using System.Data.Entity.Core.EntityClient;
using System.Data.Entity.Core.Metadata.Edm;
using System.Data.Entity.Core.Objects;
using System.Data.Entity.Validation;
using System.Data.Entity.Infrastructure;
using System.Data.Entity.Infrastructure.Interception;
using System.Runtime.CompilerServices;
using GarbeNia;
using Z.EntityFramework.Extensions;
using Z.EntityFramework.Extensions.Shared.BatchSaveChanges;
using System.Threading.Tasks;
using System.Threading;

internal partial class AsyncFieldLoader
{
    /// <summary>
    /// Stays null on a fresh instance until ApplyOptions finds a global factory or a callback,
    /// which is why readers below use BatchOptions?. or test for null first.
    /// </summary>
    private Z.EntityFramework.Extensions.Shared.BatchSaveChanges.BatchSaveChangesOptions batchOptions;
    /// <summary>
    /// Holds the same text that ExecuteBatchSave throws when an entry with a conceptual null
    /// foreign key is found.
    /// </summary>
    private const string relationshipNullMessage = "The operation failed: The relationship could not be changed because one or more of the foreign-key properties is non-nullable. When a change is made to a relationship, the related foreign-key property is set to a null value. If the foreign-key does not support null values, a new relationship must be defined, the foreign-key property must be assigned another non-null value, or the unrelated object must be deleted.";
    private readonly System.Action<GarbeNia.BulkOperation> bulkOperationCallback;
    private readonly System.Data.Entity.DbContext dbContext;
    private readonly System.Data.Entity.Core.Objects.ObjectContext objectContext;
    private System.Action<GarbeNia.BulkOperation> configureOperation;
    private System.Data.Entity.Core.Objects.ObjectStateManager stateManager;
    private object bulkTarget;
    private object internalContext;
    private GarbeNia.BulkOperation bulkOperation;
    private static bool initialized;
    private static bool delegatesBound;
    /// <summary>
    /// Static delegates shared by every instance. Most take or return plain object, so the save
    /// path can call members of the state manager, update translator and command objects without
    /// naming their types here.
    /// </summary>
    private static System.Func<System.Data.Entity.Infrastructure.IObjectContextAdapter, System.Data.Entity.Core.Objects.ObjectStateManager> getStateManager;
    private static System.Func<System.Data.Entity.Infrastructure.IObjectContextAdapter, object> getEntityAdapter;
    private static System.Func<object, object> createUpdateTranslator;
    private static System.Func<System.Data.Entity.Core.Metadata.Edm.StructuralType, object> getMembers;
    private static System.Func<object, System.Data.Entity.Core.Metadata.Edm.StructuralType> getStructuralType;
    private static System.Action<object, System.Data.Entity.Core.EntityClient.EntityConnection> connectEntityConnection;
    private static System.Action<System.Data.Entity.Core.Objects.ObjectStateManager> changeDetector;
    private static System.Func<object, object> getModifiedFields;
    private static System.Func<object, System.Data.Entity.Core.Metadata.Edm.EntitySet> getEntitySet;
    private static System.Func<object, byte> getOperator;
    private static System.Func<object, object> getCurrentValues;
    private static System.Func<object, object> getOriginalValues;
    private static System.Func<object, System.Data.Entity.Core.Common.CommandTrees.DbModificationCommandTree> getModificationTree;
    private static System.Func<System.Data.Entity.Core.Metadata.Edm.EdmProperty, bool> isKeyMember;
    private static System.Func<object, object, object> createGeneratedValuePair;
    private static System.Func<object, int, object> getUnmodifiedMemberValue;
    private static System.Func<object> createGeneratedValueList;
    private static System.Func<object, int> getIndexFunc;
    private static System.Action<object, object> backPropagateServerGen;
    private static System.Action<object> acceptChanges;
    private static System.Func<object, System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<int, System.Data.Entity.Core.Common.CommandTrees.DbSetClause>>> getInputIdentifiers;
    private static System.Func<System.Data.Entity.Core.Common.CommandTrees.DbModificationCommandTree, System.Collections.Generic.Dictionary<System.Data.Entity.Core.Common.CommandTrees.DbSetClause, System.Data.Entity.Core.Common.CommandTrees.DbSetClause>, System.Data.Entity.Core.Common.CommandTrees.DbModificationCommandTree> cloneTreeWithClauses;
    private static System.Func<System.Data.Entity.Core.Common.CommandTrees.DbExpression, System.Data.Entity.Core.Common.CommandTrees.DbExpression, System.Data.Entity.Core.Common.CommandTrees.DbSetClause> createSetClause;
    private static System.Action<object, bool> setAcceptChangesDuringUpdate;
    private static System.Type cachedType;
    private static System.Action<object, System.Collections.Generic.Dictionary<int, object>, object> executeFunctionCommand;
    private static System.Action<object> pullModifiedEntries;
    private static System.Action<object> pullUnchangedEntries;
    private static System.Action<object> validateConstraints;
    private static System.Action<object> validateGraphAcyclic;
    private static System.Func<object, System.Collections.Generic.IEnumerable<object>> produceDynamicCommands;
    private static System.Func<object, System.Collections.Generic.IEnumerable<object>> produceFunctionCommands;
    private static System.Func<object, System.Collections.IEnumerable, System.Collections.IEnumerable, object> combineEnumerables;
    private static System.Func<object, object> getVertexSet;
    private static System.Func<object, object> getEdgeMap;
    private static System.Func<object, object> getInDegreeMap;
    private static System.Reflection.MethodInfo tryTopologicalSortMethod;
    private static System.Func<object, System.Collections.IEnumerable, System.Exception> buildException;
    private static System.Reflection.MethodInfo sortMethod;
    internal static System.Func<System.Data.Common.DbCommand, System.Data.Entity.Infrastructure.Interception.DbInterceptionContext, System.Data.Entity.Infrastructure.Interception.DbDispatchers, System.Data.Common.DbCommand> InterceptCommand;
    private static System.Action<object, long, object> validateRowsAffected;
    private static System.Func<object, System.Collections.Generic.Dictionary<int, object>, object, long> executeUpdateCommand;
    private static System.Func<object, System.Collections.Generic.Dictionary<int, object>, System.Data.Common.DbCommand> createCommand;
    private static System.Func<object, object> getTranslator;
    private static System.Func<object, System.Data.Entity.Core.EntityClient.EntityConnection> getConnection;
    private static System.Func<object, System.Nullable<int>> getTimeout;
    private static System.Func<object, System.Data.Entity.Core.Common.CommandTrees.DbModificationCommandTree> getCommandTree;
    private static System.Func<object, object> getUpdateCommandCurrentValues;
    private static System.Func<System.Data.Entity.Core.EntityClient.EntityConnection, System.Data.Entity.Core.EntityClient.EntityTransaction> getEntityTransaction;
    private static System.Func<System.Data.Entity.Core.EntityClient.EntityTransaction, System.Data.Common.DbTransaction> getDbTransaction;
    private static System.Func<System.Data.Entity.Core.Common.CommandTrees.DbModificationCommandTree, bool> hasReader;
    private static System.Func<object, System.Data.Common.DbCommand> getBaseCommand;
    private static System.Func<object, System.Data.Entity.Core.Metadata.Edm.MetadataWorkspace> getMetadataWorkspace;
    private static System.Func<System.Data.Entity.Core.Metadata.Edm.EdmType, object> getAllStructuralMembers;
    private static System.Func<System.Data.Entity.Core.Metadata.Edm.TypeUsage, bool> isSpatialType;
    private static System.Func<System.Data.Entity.Core.Metadata.Edm.MetadataWorkspace, System.Data.Common.DbDataReader, System.Data.Entity.Core.Metadata.Edm.TypeUsage, int, object> getSpatialValue;
    private static System.Func<System.Data.Entity.Core.Metadata.Edm.MetadataWorkspace, System.Data.Common.DbDataReader, System.Data.Entity.Core.Metadata.Edm.TypeUsage, int, System.Threading.CancellationToken, System.Threading.Tasks.Task<object>> getSpatialValueAsync;
    private static System.Func<object, System.Data.Entity.Core.Metadata.Edm.StructuralType> getStructuralType2;
    private static System.Func<object, int, object> getMemberValue;
    private static System.Action<object, object, object> addGeneratedValue;
    private static System.Func<object, int> getIdentifier;
    private static System.Func<int> getNullIdentifier;
    /// <summary>
    /// Used after the command loop: FlushRows hands the collected results to the translator,
    /// GetAffectedCount gives the method's return value, and DetermineStateEntriesFromSource
    /// supplies the entries attached to a wrapped UpdateException.
    /// </summary>
    internal static System.Func<object, System.Data.Entity.Infrastructure.Interception.DbInterceptionContext> InterceptionContextOf;
    internal static System.Func<object, System.Data.Entity.Infrastructure.Interception.DbDispatchers> DbDispatchersOf;
    internal static System.Action<object, object> FlushRows;
    internal static System.Func<object, int> GetAffectedCount;
    internal static System.Func<object, object, object> DetermineStateEntriesFromSource;
    private static System.Func<object, System.Collections.Generic.Dictionary<int, object>, object, System.Threading.CancellationToken, System.Threading.Tasks.Task<long>> executeAsync;
    private static System.Action<System.Data.Entity.Core.Objects.ObjectContext> acceptAllChanges;

    private Z.EntityFramework.Extensions.Shared.BatchSaveChanges.BatchSaveChangesOptions BatchOptions
    {
        get
        {
            return batchOptions;
        }
        set
        {
            batchOptions = value;
        }
    }

    /// <summary>
    /// Builds a new options object only when a global factory or a per-call callback exists. The
    /// factory runs first so the callback can override what it set. When both are null,
    /// BatchOptions keeps its previous value.
    /// </summary>
    public void ApplyOptions(Action<Z.EntityFramework.Extensions.Shared.BatchSaveChanges.BatchSaveChangesOptions> options)
    {
        if (EntityFrameworkManager.BatchSaveChangesOptionsFactory != null || options != null)
        {
            BatchOptions = new BatchSaveChangesOptions();
            if (EntityFrameworkManager.BatchSaveChangesOptionsFactory != null)
            {
                EntityFrameworkManager.BatchSaveChangesOptionsFactory(BatchOptions);
            }
            if (options != null)
            {
                options(BatchOptions);
            }
        }

    }
    /// <summary>
    /// Returns the translator's affected-row count. Returns 0 without touching the database when
    /// there is no state manager or no Added, Deleted or Modified entry. An UpdateException raised
    /// anywhere inside goes through the internal context's WrapUpdateException before it leaves.
    /// </summary>
    public int ExecuteBatchSave(Action<BatchSaveChangesOptions> options)
    {
        // Tracks the command most recently started, so that on failure the state entries of that
        // command can be attached to the UpdateException.
        dynamic lastCommand = null;
        // Set only when this method opens the connection, so the finally block closes a connection
        // only if it was opened here.
        var isConnectionOpened = false;
        DbContextTransaction trans = null;
        var batchState = new BatchSaveState();
        batchState.Owner = this;

        ApplyOptions(options);

        try
        {
            // GetBaseProvider is used only as a check here: any exception means the connection's
            // provider is not accepted.
            PolyProvider.GetBaseProvider(dbContext.Database.Connection);
        }
        catch(Exception ex)
        {
            // A failure whose message names the Microsoft.Data.SqlClient connection type is
            // rethrown as is. Any other failure is replaced by the generic SQL Server-only
            // message.
            if (ex.Message.Contains("Microsoft.Data.SqlClient.SqlConnection"))
            {
                throw ex;
            }

            throw new Exception("Oops! Only SQL Server is currently supported for BatchSaveChanges. More provider is coming soon.");
        }

        try
        {
            if (!BulkFeatureFlags.IsProviderEnabled(ProviderType.SqlServer, true, false, false, true))
            {
                throw new Exception(BulkFeatureFlags.GetProviderErrorMessage(ProviderType.SqlServer, true, false, false));
            }

            // Validation runs before any database work, so invalid entities abort the save with
            // the collected errors and nothing is sent.
            if (dbContext.Configuration.ValidateOnSaveEnabled)
            {
                var validationErrors = dbContext.GetValidationErrors();
                if (validationErrors.Any())
                {
                    throw new DbEntityValidationException("Validation failed for one or more entities. See 'EntityValidationErrors' property for more details.", validationErrors);
                }
            }

            // A null state manager means there is nothing to save, so 0 is returned before a
            // connection or transaction is touched.
            stateManager = getStateManager(objectContext);
            if (stateManager == null)
            {
                return 0;
            }

            // The context state gets the entity connection and a false flag from
            // setAcceptChangesDuringUpdate. Changes are accepted explicitly by acceptAllChanges
            // after commit. The translator built from it becomes bulkTarget, which receives row
            // counts, results and error lookups.
            var contextState = getEntityAdapter(objectContext);
            connectEntityConnection(contextState, Z.EntityFramework.Extensions.DatabaseExtensions.GetEntityConnection(dbContext.Database));
            setAcceptChangesDuringUpdate(contextState, false);
            bulkTarget = createUpdateTranslator(contextState);

            var type = dbContext.GetType();

            // GetField with NonPublic|Instance does not return private fields declared on base
            // classes, so the loop climbs to DbContext itself, where _internalContext lives.
            // dbContext is typed DbContext, so the loop always reaches it.
            while (type.FullName != "System.Data.Entity.DbContext")
            {
                type = type.BaseType;
            }

            var ctxField = type.GetField("_internalContext", BindingFlags.NonPublic | BindingFlags.Instance);
            // The internal context is needed only by the outer catch, to wrap UpdateException.
            internalContext = ctxField.GetValue(dbContext);

            // Change detection runs only when AutoDetectChanges is on and saveOptions equals
            // DetectChangesBeforeSave.
            if (dbContext.Configuration.AutoDetectChangesEnabled && saveOptions == SaveOptions.DetectChangesBeforeSave)
            {
                changeDetector(stateManager);
            }

            // With no Added, Deleted or Modified entry, the method returns 0 before sorting
            // commands or opening anything.
            if (!stateManager.GetObjectStateEntries(EntityState.Added | EntityState.Deleted | EntityState.Modified).Any())
            {
                return 0;
            }

            // The non-public parameterless method is found by reflection. If it is not found, the
            // conceptual-null check is skipped rather than failing.
            var methodSomeEntryWithConceptualNullExists = stateManager.GetType().GetMethod("SomeEntryWithConceptualNullExists", BindingFlags.Instance | BindingFlags.NonPublic, null, new Type[0], null);
            if (methodSomeEntryWithConceptualNullExists != null && (bool)methodSomeEntryWithConceptualNullExists.Invoke(stateManager, null))
            {
                throw new InvalidOperationException("The operation failed: The relationship could not be changed because one or more of the foreign-key properties is non-nullable. When a change is made to a relationship, the related foreign-key property is set to a null value. If the foreign-key does not support null values, a new relationship must be defined, the foreign-key property must be assigned another non-null value, or the unrelated object must be deleted.");
            }

            // Each inner list is one batch. Batches run in list order, and commands within a batch
            // in their order.
            var commands = SortInBatches();

            // Both collections are passed to every command's creation and execution, so values
            // recorded by one command are available to the commands after it.
            batchState.ResultsByKey = new Dictionary<int, object>();
            batchState.Results = createGeneratedValueList();

            // A closed connection is opened here, then enlisted in the ambient System.Transactions
            // transaction if there is one, or given a new transaction. An open connection without
            // a transaction also gets one. When the caller already owns a transaction, trans stays
            // null, so commit and rollback are left to the caller.
            if (dbContext.Database.Connection.State != ConnectionState.Open)
            {
                isConnectionOpened = true;
                dbContext.Database.Connection.Open();

                var ambientTransaction = System.Transactions.Transaction.Current;
                if (ambientTransaction != null)
                {
                    dbContext.Database.Connection.EnlistTransaction(ambientTransaction);
                }
                else
                {
                    // The isolation level is null when no options were applied.
                    trans = Z.EntityFramework.Extensions.DatabaseExtensions.BeginTransaction(dbContext.Database, BatchOptions?.IsolationLevel);
                }
            }
            else if (Z.EntityFramework.Extensions.DatabaseExtensions.GetDbTransaction(dbContext.Database) == null)
            {
                trans = Z.EntityFramework.Extensions.DatabaseExtensions.BeginTransaction(dbContext.Database, BatchOptions?.IsolationLevel);
            }

            if (ProviderSupport.IsSupported(ProviderType.SqlServer))
            {
                throw new Exception(BulkFeatureFlags.FormatLicenseError("ERROR_0013: You currently use an illegal license, LicenseName:{0}; LicenseKey:{1}. If you would like to help us and make this project better, please purchase a legal license: https://vendor.example/pricing. Otherwise, you can use for free the library by downloading the latest version at the beginning of every month."));
            }

            try
            {
                for (int i = 0; i < commands.Count; i++)
                {
                    var cmds = commands[i];
                    PolyCommandSet cmdSet = null;

                    // A batch holding a single command is executed directly and its row count
                    // checked by validateRowsAffected. No PolyCommandSet is built for it.
                    if (cmds.Count == 1)
                    {
                        lastCommand = cmds[0];
                        var rowsAffectedSingle = executeUpdateCommand(lastCommand, batchState.ResultsByKey, batchState.Results);
                        validateRowsAffected(bulkTarget, rowsAffectedSingle, lastCommand);
                        continue;
                    }

                    // In larger batches, DynamicUpdateCommand instances are appended to the
                    // current set. Any other command first flushes the pending set, so statements
                    // still run in sorted order.
                    foreach (var cmd in cmds)
                    {
                        var pair = new CommandContextPair();
                        pair.Context = batchState;
                        pair.Key = cmd;
                        lastCommand = pair.Key;

                        // The command's runtime type name decides whether it can join a set. Every
                        // other type takes the single-execution path below.
                        if (pair.Key.GetType().Name == "DynamicUpdateCommand")
                        {
                            pair.ItemType = pair.Key;
                            bool isNewPolyCommand = false;
                            // A set is created lazily for the first dynamic command after a flush.
                            // It starts with the options' BatchSize and the Database
                            // CommandTimeout, and the translator's timeout replaces that timeout
                            // when one is set.
                            if (cmdSet == null)
                            {
                                cmdSet = new PolyCommandSet();
                                if (BatchOptions != null)
                                {
                                    cmdSet.BatchSize = BatchOptions.BatchSize;
                                }
                                cmdSet.CommandTimeout = dbContext.Database.CommandTimeout;
                                isNewPolyCommand = true;
                            }

                            using (var command = createCommand(pair.ItemType, pair.Context.ResultsByKey))
                            {
                                // Stored procedure commands are not added to the set. The pending
                                // set is executed first and the procedure then runs on its own,
                                // which keeps the statements in order.
                                if (command.CommandType != CommandType.StoredProcedure)
                                {
                                    var entityConnection = getConnection(getTranslator(pair.ItemType));
                                    // The command joins the entity connection's store transaction,
                                    // or no transaction when the entity connection has none.
                                    command.Transaction = getEntityTransaction(entityConnection) == null ? null : getDbTransaction(getEntityTransaction(entityConnection));
                                    command.Connection = entityConnection.StoreConnection;

                                    var commandTimeout = getTimeout(getTranslator(pair.ItemType));
                                    if (commandTimeout.HasValue)
                                    {
                                        command.CommandTimeout = getTimeout(getTranslator(pair.ItemType)).Value;
                                        if (isNewPolyCommand)
                                        {
                                            cmdSet.CommandTimeout = getTimeout(getTranslator(pair.ItemType)).Value;
                                        }
                                    }
                                    // Only the first command of a new set supplies the connection,
                                    // transaction and original command that the set uses.
                                    if (isNewPolyCommand)
                                    {
                                        cmdSet.SetInfo(command.Connection, command.Transaction);
                                        cmdSet.OriginalCommand = command;
                                    }

                                    // When the command tree has no reader, SELECT @@ROWCOUNT is
                                    // appended so the batched statement returns its own affected
                                    // count. For example, an UPDATE text becomes the UPDATE
                                    // followed by a newline and SELECT @@ROWCOUNT.
                                    if (!hasReader(getCommandTree(pair.ItemType)))
                                    {
                                        command.CommandText = command.CommandText + Environment.NewLine + "SELECT @@ROWCOUNT";
                                    }
                                    // pair.MapRow goes in with the command. Each pair carries the
                                    // shared batchState and its own command.
                                    cmdSet.Add(cmdSet.GetBaseCommand(getBaseCommand(command)), pair.MapRow);
                                }
                                else
                                {
                                    if (cmdSet != null)
                                    {
                                        cmdSet.Execute();
                                        cmdSet = null;
                                    }

                                    var rowsAffectedStored = executeUpdateCommand(pair.Key, pair.Context.ResultsByKey, pair.Context.Results);
                                    validateRowsAffected(bulkTarget, rowsAffectedStored, pair.Key);
                                }

                                // Skips the single-execution path below, which only non-dynamic
                                // commands take.
                                continue;
                            }

                        }

                        // A non-dynamic command in a multi-command batch flushes the pending set
                        // first, then runs alone and has its row count validated.
                        if (cmdSet != null)
                        {
                            cmdSet.Execute();
                            cmdSet = null;
                        }
                        var rowsAffected = executeUpdateCommand(pair.Key, pair.Context.ResultsByKey, pair.Context.Results);
                        validateRowsAffected(bulkTarget, rowsAffected, pair.Key);
                    }
                    // Executes whatever set is still pending when the batch ends. cmdSet is reset
                    // to null at the start of the next batch.
                    if (cmdSet != null)
                    {
                        cmdSet.Execute();
                    }
                }
                // Results are flushed before the affected count is read and before the transaction
                // owned here commits.
                FlushRows(bulkTarget, batchState.Results);
                var rowAffectedCount = GetAffectedCount(bulkTarget);
                if (trans != null)
                {
                    trans.Commit();
                }

                // Changes are accepted only after a successful commit, and not at all when
                // saveOptions is None.
                if (this.saveOptions != SaveOptions.None)
                {
                    acceptAllChanges(this.objectContext);
                }

                return rowAffectedCount;
            }
            catch (Exception ex)
            {
                // A failing rollback is swallowed so the original exception is the one that
                // propagates.
                try
                {
                    if (trans != null)
                    {
                        trans.Rollback();
                    }
                }
                catch
                {
                }

                // Exceptions that qualify are wrapped in an UpdateException whose entries come
                // from lastCommand, with duplicates removed.
                if (ShouldWrapException(ex))
                {
                    throw new System.Data.Entity.Core.UpdateException("An error occurred while updating the entries. See the inner exception for details.", ex, ((IEnumerable<object>)DetermineStateEntriesFromSource(bulkTarget, lastCommand)).Cast<System.Data.Entity.Core.Objects.ObjectStateEntry>().Distinct());
                }

                throw;
            }
            finally
            {
                // Runs on success and on failure, but closes the connection only if this method
                // opened it.
                if (isConnectionOpened)
                {
                    this.dbContext.Database.Connection.Close();
                }
            }
        }
        catch (System.Data.Entity.Core.UpdateException ex)
        {
            // WrapUpdateException is looked up by reflection on the internal context, and the
            // exception it returns is thrown instead of the UpdateException.
            var wrapUpdateException = internalContext.GetType().GetMethod("WrapUpdateException");
            throw (Exception)wrapUpdateException.Invoke(internalContext, new System.Data.Entity.Core.UpdateException[] { ex });
        }
    }

    /// <summary>
    /// Hand-built async entry point. State -1 marks the machine as not started. Start runs it
    /// synchronously up to its first await, and the builder's task carries the final row count or
    /// exception.
    /// </summary>
    [AsyncStateMachine(typeof(AsyncBatchSaveStateMachine))]
    public Task<int> ExecuteBatchSaveAsync(DbContext context, Action<BatchSaveChangesOptions> options, CancellationToken cancellationToken)
    {
        AsyncBatchSaveStateMachine stateMachine = new AsyncBatchSaveStateMachine();
        stateMachine.TaskBuilder = AsyncTaskMethodBuilder<int>.Create();
        stateMachine.Context = context;
        stateMachine.OptionsAction = options;
        stateMachine.CancelToken = cancellationToken;
        stateMachine.Owner = this;
        stateMachine.State = -1;
        stateMachine.TaskBuilder.Start<AsyncBatchSaveStateMachine>(ref stateMachine);
        return stateMachine.TaskBuilder.Task;
    }
    
    /// <summary>
    /// Only recoverable exceptions are wrapped. UpdateException and ProviderIncompatibleException
    /// are excluded, so they pass through unchanged and are never wrapped twice.
    /// </summary>
    public static bool ShouldWrapException(Exception ex)
    {
        if (!IsRecoverable(ex))
        {
            return false;
        }
        return (!(ex is System.Data.Entity.Core.UpdateException) && !(ex is System.Data.Entity.Core.ProviderIncompatibleException));
    }
}
