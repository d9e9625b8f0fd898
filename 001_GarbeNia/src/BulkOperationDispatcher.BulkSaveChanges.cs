/*
 * Saves a DbContext's tracked changes through the bulk path instead of the regular SaveChanges
 * pipeline. BulkSaveChanges reads a few flags from the caller's options and rejects IncludeGraph
 * without a builder. It hands the in-memory provider to plain SaveChanges, collects the entries to
 * save from the StateManager and opens the connection. It then runs ExecuteBulkSaveChanges inside
 * the concurrency detector's critical section, wrapped either in its own transaction or in a
 * savepoint of an existing one. BuildModificationBatches splits an EF ModificationCommandBatch
 * into command lists by table, state and column shape, with self-referencing hierarchies
 * controlling when Added commands may be regrouped. DelegateCache keeps lazily created delegates
 * in static fields so the LINQ calls reuse one instance each.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking.Internal;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.EntityFrameworkCore.Update;

internal static partial class BulkOperationDispatcher
{
    /// <summary>
    /// connectionContext, when given, is the context whose connection gets opened, and its presence
    /// alone disables the internal transaction below.
    /// </summary>
    internal static void BulkSaveChanges(DbContext context, Action<GarbeNia.BulkOperation> options, DbContext connectionContext = null)
    {
        bool acceptAllChangesOnSuccess;
        bool skipInternalTransaction = false;
        bool includeGraphWithoutBuilder = false;
        // The options delegate runs here against a throwaway BulkOperation only to read three
        // flags before it is disposed; the same delegate is passed on unchanged to
        // SaveWithConcurrencyLock.
        using (GarbeNia.BulkOperation bulkOperation = new GarbeNia.BulkOperation())
        {
            if (options != null)
            {
                options.Invoke(bulkOperation);
            }
            acceptAllChangesOnSuccess = bulkOperation.AcceptAllChangesOnSuccess;
            skipInternalTransaction = bulkOperation.SkipInternalTransaction;
            // Only IncludeGraph without a builder is rejected: IncludeGraph = true with
            // IncludeGraphBuilder = null throws, while IncludeGraph = true with a builder set
            // passes.
            includeGraphWithoutBuilder = bulkOperation.IncludeGraph && (object)bulkOperation.IncludeGraphBuilder == null;
        }
        if (includeGraphWithoutBuilder)
        {
            throw new Exception("Oops! The option IncludeGraph is not compatible with BulkSaveChanges method as it always includes the graph. To solve this problem, remove the option IncludeGraph = true from your BulkSaveChanges call.");
        }
        // For the in-memory provider the options run once more, only to reject IncludeGraphUpdate
        // and IncludeGraphMerge, and then the ordinary SaveChanges does all the work with no
        // transaction or savepoint handling here.
        if (BulkOperationExtensions2.IsInMemoryProvider(context))
        {
            using (GarbeNia.BulkOperation inMemoryOperation = new GarbeNia.BulkOperation())
            {
                if (options != null)
                {
                    options.Invoke(inMemoryOperation);
                }
                if (inMemoryOperation.IncludeGraphUpdate || inMemoryOperation.IncludeGraphMerge)
                {
                    throw new Exception("Oops! The 'IncludeGraph' feature doesn't work with 'BulkUpdate' and 'BulkMerge' NMemory provider.");
                }
            }
            context.SaveChanges();
            return;
        }
        // Returning before any state-manager work means a context without changes never opens a
        // connection.
        if (!context.ChangeTracker.HasChanges())
        {
            return;
        }
        StateManager stateManager = BulkOperationExtensions2.GetStateManager(context);
        List<InternalEntityEntry> entries = BulkOperationExtensions2.GetEntriesToSave(stateManager);
        // Entries can be empty even when HasChanges is true, so this second check also returns
        // before a connection is opened.
        if (entries.Count == 0)
        {
            return;
        }
        try
        {
            // connectionScope.connectionOpened is read in the savepoint branch, and
            // connectionScope.connection is used to check the connection is still open before
            // savepoint cleanup.
            using (OpenedConnectionScope connectionScope = new OpenedConnectionScope(connectionContext ?? context, false))
            {
                // The internal transaction is used only when every condition holds: auto
                // transactions are not Never, no separate connection context was given, EF has no
                // current transaction, no System.Transactions transaction is enlisted or ambient,
                // and SkipInternalTransaction is off. If any one fails, the caller's transaction,
                // if any, is used instead.
                bool useInternalTransaction = context.Database.AutoTransactionBehavior != AutoTransactionBehavior.Never
                    && connectionContext == null
                    && context.Database.CurrentTransaction == null
                    && System.Transactions.TransactionsDatabaseFacadeExtensions.GetEnlistedTransaction(context.Database) == null
                    && System.Transactions.Transaction.Current == null
                    && !skipInternalTransaction;
                if (useInternalTransaction)
                {
                    // Commit happens only after SaveWithConcurrencyLock returns; any exception
                    // rolls back and is rethrown, and the outer catch then discards
                    // store-generated values.
                    IDbContextTransaction transaction = context.Database.BeginTransaction();
                    try
                    {
                        SaveWithConcurrencyLock(context, stateManager, entries, options);
                        transaction.Commit();
                    }
                    catch
                    {
                        transaction.Rollback();
                        throw;
                    }
                }
                else
                {
                    bool savepointCreated = false;
                    // A savepoint is created only when connectionOpened is false, the current
                    // transaction supports savepoints and AutoSavepointsEnabled is true; otherwise
                    // a failure leaves the enclosing transaction's state to the caller.
                    if (!connectionScope.connectionOpened)
                    {
                        IDbContextTransaction currentTransaction = context.Database.CurrentTransaction;
                        bool supportsSavepoints = currentTransaction != null && currentTransaction.SupportsSavepoints;
                        if (supportsSavepoints && context.Database.AutoSavepointsEnabled)
                        {
                            context.Database.CurrentTransaction.CreateSavepoint("__EFESavePoint");
                            savepointCreated = true;
                        }
                    }
                    try
                    {
                        SaveWithConcurrencyLock(context, stateManager, entries, options);
                    }
                    catch
                    {
                        // Rolling back to the savepoint is attempted only while the connection is
                        // open and the transaction still exists. Its own exceptions are swallowed
                        // so that the original error is the one rethrown.
                        if (savepointCreated && connectionScope.connection.State == ConnectionState.Open && context.Database.CurrentTransaction != null)
                        {
                            try
                            {
                                context.Database.CurrentTransaction.RollbackToSavepoint("__EFESavePoint");
                            }
                            catch
                            {
                            }
                        }
                        throw;
                    }
                    finally
                    {
                        // The release runs on success and after a rollback-to alike, under the
                        // same open-connection and transaction checks, and ignores its own errors.
                        if (savepointCreated && connectionScope.connection.State == ConnectionState.Open && context.Database.CurrentTransaction != null)
                        {
                            try
                            {
                                context.Database.CurrentTransaction.ReleaseSavepoint("__EFESavePoint");
                            }
                            catch
                            {
                            }
                        }
                    }
                }
                // AcceptChanges runs only after a successful save, and after the commit when the
                // internal transaction is used. With the flag off, the entries keep their current
                // states.
                if (acceptAllChangesOnSuccess)
                {
                    entries.ForEach(DelegateCache.AcceptChangesAction ??= DelegateCache.Instance.AcceptEntryChanges);
                }
            }
        }
        catch
        {
            // On any failure, including one from the connection scope or AcceptChanges, each entry
            // drops its store-generated values before the exception is rethrown.
            foreach (InternalEntityEntry entry in entries)
            {
                entry.DiscardStoreGeneratedValues();
            }
            throw;
        }
    }

    /// <summary>
    /// Walks the commands in order and keeps a run open while the schema, table and EntityState
    /// match the previous command. Within a run, commands are grouped by column key, and a run's
    /// groups are appended to the result when it closes. Two Added commands for one table with the
    /// same key share a list. With no self-hierarchy types, startNewBatch turns false inside a run,
    /// so the second command joins the first.
    /// </summary>
    public static List<List<ModificationCommand>> BuildModificationBatches(ModificationCommandBatch batch, GarbeNia.BulkOperation bulkOperation)
    {
        List<List<ModificationCommand>> batches = new List<List<ModificationCommand>>();
        Dictionary<string, List<ModificationCommand>> batchesByKey = new Dictionary<string, List<ModificationCommand>>();
        List<ModificationCommand> currentBatch = null;
        string currentSchema = null;
        string currentTable = null;
        List<IEntityType> previousEntityTypes = new List<IEntityType>();
        EntityState currentState = EntityState.Unchanged;
        List<IEntityType> selfHierarchyTypes = GetEntityTypesToSave(batch);
        foreach (ModificationCommand command in batch.ModificationCommands.Cast<ModificationCommand>())
        {
            // The key joins one token per column with ';', so only commands with the same columns
            // in the same order and with the same read and write flags share a group.
            string columnKey = string.Join(";", command.ColumnModifications.Select(DelegateCache.ColumnStateKeySelector ??= DelegateCache.Instance.BuildColumnKey));
            bool startNewBatch = true;
            // Inside an open run, startNewBatch is true only when the whole expression holds. When
            // bulkOperation is null, SkipTypeGrouping or IncludeGraphMerge is set, or the state is
            // not Added, the command stays in the run.
            if (currentBatch != null && currentSchema == command.Schema && currentTable == command.TableName && currentState == command.EntityState)
            {
                startNewBatch = bulkOperation != null
                    && !bulkOperation.SkipTypeGrouping
                    && !bulkOperation.IncludeGraphMerge
                    && command.EntityState == EntityState.Added
                    && selfHierarchyTypes != null
                    && CanBatchCommand(command, selfHierarchyTypes, previousEntityTypes, batchesByKey, columnKey);
            }
            if (startNewBatch)
            {
                // Flushes each column-key group of the run being closed before a new run is
                // started.
                foreach (KeyValuePair<string, List<ModificationCommand>> pair in batchesByKey)
                {
                    batches.Add(pair.Value);
                }
                currentBatch = new List<ModificationCommand>();
                // The new dictionary is seeded with this command's key, so the TryGetValue below
                // finds currentBatch and adds the command to it.
                batchesByKey = new Dictionary<string, List<ModificationCommand>>() { { columnKey, currentBatch } };
                currentSchema = command.Schema;
                currentTable = command.TableName;
                currentState = command.EntityState;
            }
            if (selfHierarchyTypes != null)
            {
                // previousEntityTypes is replaced after the grouping decision, so CanBatchCommand
                // for the next command sees this command's entity types.
                previousEntityTypes = command.Entries.Select(DelegateCache.EntityTypeSelector ??= DelegateCache.Instance.GetEntityType).ToList();
            }
            if (batchesByKey.TryGetValue(columnKey, out List<ModificationCommand> commands))
            {
                commands.Add(command);
            }
            else
            {
                batchesByKey.Add(columnKey, new List<ModificationCommand>() { command });
            }
        }
        // The last run is never closed inside the loop, so its groups are flushed here; an empty
        // batch yields an empty list.
        foreach (KeyValuePair<string, List<ModificationCommand>> pair in batchesByKey)
        {
            batches.Add(pair.Value);
        }
        return batches;
    }

    /// <summary>
    /// Returns null when no entity type in the batch is part of a self-hierarchy; otherwise it
    /// returns the list of those that are. ApplySelfHierarchy must mutate the infos before the Any
    /// check reads IsSelfHierarchy.
    /// </summary>
    internal static List<IEntityType> GetEntityTypesToSave(ModificationCommandBatch batch)
    {
        List<IEntityType> selfHierarchyTypes = null;
        List<Z.EntityFramework.Extensions.EntityTypeZInfo> infos = batch.ModificationCommands
            .SelectMany(DelegateCache.CommandEntityTypeSelector ??= DelegateCache.Instance.GetCommandEntityTypes)
            .Distinct()
            .ToList();
        infos.ForEach(DelegateCache.EntityTypeInfoAction ??= DelegateCache.Instance.ApplySelfHierarchy);
        if (infos.Any(DelegateCache.EntityTypeInfoPredicate ??= DelegateCache.Instance.HasSelfHierarchy))
        {
            selfHierarchyTypes = new List<IEntityType>();
            foreach (Z.EntityFramework.Extensions.EntityTypeZInfo info in infos)
            {
                if (info.IsSelfHierarchy)
                {
                    selfHierarchyTypes.Add(info.InnerEntityType);
                }
            }
        }
        return selfHierarchyTypes;
    }

    /// <summary>
    /// Returns true only when a self-hierarchy type appears in this command or the previous one,
    /// and the current run already has groups but none with this column key. With a run holding key
    /// "A", a self-hierarchy command with key "B" returns true and closes the run, while a second
    /// "A" returns false and joins it.
    /// </summary>
    internal static bool CanBatchCommand(ModificationCommand command, List<IEntityType> selfHierarchyTypes, List<IEntityType> previousEntityTypes, Dictionary<string, List<ModificationCommand>> batchesByKey, string columnKey)
    {
        bool result = false;
        var commandEntityTypes = command.Entries.Select(DelegateCache.EntryEntityTypeSelector ??= DelegateCache.Instance.GetEntityType2).ToList();
        if (selfHierarchyTypes.Count > 0)
        {
            if (selfHierarchyTypes.Any(commandEntityTypes.Contains) || selfHierarchyTypes.Any(previousEntityTypes.Contains))
            {
                if (batchesByKey.Count != 0 && !batchesByKey.ContainsKey(columnKey))
                {
                    result = true;
                }
            }
        }
        return result;
    }

    /// <summary>
    /// Entering the detector's critical section for the whole execution lets EF's concurrency
    /// detector flag any other operation on the same context meanwhile. The returned count is
    /// ignored by BulkSaveChanges.
    /// </summary>
    internal static int SaveWithConcurrencyLock(DbContext context, StateManager stateManager, IReadOnlyList<InternalEntityEntry> entries, Action<GarbeNia.BulkOperation> options)
    {
        using (ConcurrencyDetectorAccessor.Invoke(stateManager).EnterCriticalSection())
        {
            return ExecuteBulkSaveChanges(context, stateManager, entries, options);
        }
    }

    /// <summary>
    /// Works through accessor delegates on the batch's internal state. It throws once the raw SQL
    /// command has been built. It records the current command text length and result-set mapping
    /// count, resets pending parameters to zero and then appends the command. Each call that does
    /// not throw returns true.
    /// </summary>
    public static bool ConsumeCommandBatch(ReaderModificationCommandBatch batch, IReadOnlyModificationCommand command)
    {
        if (RawSqlCommandFactory.Invoke(batch) != null)
        {
            throw new InvalidOperationException(RelationalStrings.ModificationCommandBatchAlreadyComplete);
        }
        SetCommandTextLength.Invoke(batch, CommandTextBuilderFactory.Invoke(batch).Length);
        SetCommandResultSetCount.Invoke(batch, ResultSetMappingsAccessor.Invoke(batch).Count);
        SetPendingParameters.Invoke(batch, 0);
        CommandsAccessor.Invoke(batch).Add(command);
        return true;
    }

    [Serializable]
    private sealed partial class DelegateCache
    {
        /// <summary>
        /// Each field starts null and is assigned on first use by a ??= at its call site, pointing
        /// at a method of Instance.
        /// </summary>
        public static Func<IColumnModification, bool> WriteColumnPredicate;
        public static Func<GarbeNia.BulkOperation, bool> HasDataRowsPredicate;
        public static Func<GarbeNia.BulkOperation, IEnumerable<BulkBatch>> DataRowsSelector;
        public static Func<ResultSetMapping, bool> HasOutputMappingPredicate;
        public static Func<BulkBatch, bool> IsMatchedColumnPredicate;
        public static Func<BulkBatch, string> ColumnNameSelector;
        public static Func<BulkBatch, bool> IsSpecialKindPredicate;
        public static Func<BulkBatch, bool> IsInsertOrUpdateKindPredicate;
        public static Func<BulkBatch, bool> IsNotSpecialKindPredicate;
        public static Func<BulkBatch, bool> IsPrimaryKeyKindPredicate;
        public static Func<BulkBatch, bool> IsLookupKindPredicate;
        public static Func<BulkBatch, bool> IsKindSixPredicate;
        public static Func<BulkBatch, bool> IsKindSixAltPredicate;
        public static Func<IColumnModification, bool> IsReadColumnPredicate;
        public static Func<IColumnModification, TypeMaterializationInfo> MaterializationInfoSelector;
        public static Action<InternalEntityEntry> AcceptChangesAction;
        public static Func<IColumnModification, string> ColumnStateKeySelector;
        public static Func<IUpdateEntry, IEntityType> EntityTypeSelector;
        public static Func<IUpdateEntry, Z.EntityFramework.Extensions.EntityTypeZInfo> EntityTypeInfoSelector;
        public static Func<IReadOnlyModificationCommand, IEnumerable<Z.EntityFramework.Extensions.EntityTypeZInfo>> CommandEntityTypeSelector;
        public static Action<Z.EntityFramework.Extensions.EntityTypeZInfo> EntityTypeInfoAction;
        public static Func<Z.EntityFramework.Extensions.EntityTypeZInfo, bool> EntityTypeInfoPredicate;
        public static Func<IUpdateEntry, IEntityType> EntryEntityTypeSelector;
        /// <summary>
        /// The single object whose instance methods back every cached delegate.
        /// </summary>
        public static readonly DelegateCache Instance = new DelegateCache();

        internal bool IsWriteColumn(IColumnModification column)
        {
            return column.IsWrite;
        }

        internal bool HasDataRows(GarbeNia.BulkOperation bulkOperation)
        {
            return bulkOperation.DataRows != null;
        }

        internal IEnumerable<BulkBatch> GetDataRows(GarbeNia.BulkOperation bulkOperation)
        {
            return bulkOperation.DataRows;
        }

        internal bool HasOutputFlag(ResultSetMapping mapping)
        {
            // HasFlag with the combined value is true only when both HasResultRow and
            // NotLastInResultSet are set.
            return mapping.HasFlag(ResultSetMapping.HasResultRow | ResultSetMapping.NotLastInResultSet);
        }

        internal bool IsCreateTemporaryTable(BulkBatch column)
        {
            return column.Options == ColumnKind.CreateTemporaryTable;
        }

        /// <summary>
        /// Despite the member name, the value returned is the batch's TableName.
        /// </summary>
        internal string GetColumnName(BulkBatch column)
        {
            return column.TableName;
        }

        internal bool IsGroupOrChunk(BulkBatch column)
        {
            return column.Options == ColumnKind.Group || column.Options == ColumnKind.Chunk;
        }

        internal bool IsCopyOrCreateTemporaryTable(BulkBatch column)
        {
            return column.Options == ColumnKind.CopyToTemporaryTable || column.Options == ColumnKind.CreateTemporaryTable;
        }

        internal bool IsNotTemporaryTableStep(BulkBatch column)
        {
            return column.Options != ColumnKind.CopyToTemporaryTable && column.Options != ColumnKind.CreateTemporaryTable && column.Options != ColumnKind.DropTemporaryTable;
        }

        internal bool IsCopyCreateTemporaryTableOrBulkCopy(BulkBatch column)
        {
            // True for the three ColumnKind steps that move data in: create and copy to the
            // temporary table, and BulkCopy.
            return column.Options == ColumnKind.CopyToTemporaryTable || column.Options == ColumnKind.CreateTemporaryTable || column.Options == ColumnKind.BulkCopy;
        }

        internal bool IsDirectOrFromTemporaryTable(BulkBatch column)
        {
            return column.Options == ColumnKind.Direct || column.Options == ColumnKind.FromTemporaryTable;
        }

        internal bool IsDropTemporaryTable(BulkBatch column)
        {
            return column.Options == ColumnKind.DropTemporaryTable;
        }

        internal bool IsDropTemporaryTableToRun(BulkBatch column)
        {
            // Same test as IsDropTemporaryTable, kept as a separate delegate target.
            return column.Options == ColumnKind.DropTemporaryTable;
        }

        internal bool IsReadColumn(IColumnModification column)
        {
            return column.IsRead;
        }

        internal TypeMaterializationInfo CreateMaterializationInfo(IColumnModification column)
        {
            // Builds the reader mapping from the property's CLR type, the property, the column's
            // type mapping and its nullability.
            return new TypeMaterializationInfo(column.Property.ClrType, column.Property, column.TypeMapping, column.IsNullable);
        }

        internal void AcceptEntryChanges(InternalEntityEntry entry)
        {
            entry.AcceptChanges();
        }

        internal string BuildColumnKey(IColumnModification column)
        {
            // A column "Name" that is written but not read gives "NameZZZFalseZZZTrue".
            return column.ColumnName + "ZZZ" + column.IsRead.ToString() + "ZZZ" + column.IsWrite.ToString();
        }

        internal IEntityType GetEntityType(IUpdateEntry entry)
        {
            return entry.EntityType;
        }

        internal Z.EntityFramework.Extensions.EntityTypeZInfo GetZInfo(IUpdateEntry entry)
        {
            return Z.EntityFramework.Extensions.PublicExtensions.ToZInfo(entry.EntityType);
        }

        internal IEntityType GetEntityType2(IUpdateEntry entry)
        {
            return entry.EntityType;
        }

        /// <summary>
        /// A type is also in a self-hierarchy when one of its derived types holds a foreign key to
        /// the hierarchy.
        /// </summary>
        internal void ApplySelfHierarchy(Z.EntityFramework.Extensions.EntityTypeZInfo info)
        {
            // An already true flag is kept. Otherwise only foreign keys declared on derived types
            // are checked, and a principal that is the type itself or one of its base types
            // counts.
            info.IsSelfHierarchy = info.IsSelfHierarchy || info.InnerEntityType.GetDerivedTypes().SelectMany(x => x.GetDeclaredForeignKeys()).Any(x => x.PrincipalEntityType.IsAssignableFrom(info.InnerEntityType));
        }

        internal bool HasSelfHierarchy(Z.EntityFramework.Extensions.EntityTypeZInfo info)
        {
            return info.IsSelfHierarchy;
        }

        internal IEnumerable<Z.EntityFramework.Extensions.EntityTypeZInfo> GetCommandEntityTypes(IReadOnlyModificationCommand command)
        {
            // Yields one info per entry of the command, so duplicates across commands are removed
            // by the Distinct in GetEntityTypesToSave.
            return command.Entries.Select(EntityTypeInfoSelector ??= Instance.GetZInfo);
        }
    }
}
