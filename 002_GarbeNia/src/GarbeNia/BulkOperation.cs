/*
 * Runs bulk delete, insert, merge, synchronize and update actions against a destination table.
 * Each public Bulk method sets ActionType and calls Execute, which runs a fixed pipeline over the
 * shared context object: validate options, resolve the connection and provider, load the
 * destination schema from cache or database, resolve column mappings and ignore flags, build the
 * column lists, then let BulkWriter plan and run the actions. ResolveDestinationTable and
 * DetectProvider reuse early parts of that pipeline without writing rows. The conversion helpers
 * replace context.Source with an in-memory list or table.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Diagnostics;
using System.Linq;
using System.Text;
using GarbeNia.Internal.InformationSchema;

namespace GarbeNia;

public partial class BulkOperation : IDisposable
{
    #region Constructors and actions

    public BulkOperation()
    {
    }

    /// <summary>
    /// Stores the connection only; it is not opened here. DetectProvider throws while Connection is
    /// null.
    /// </summary>
    public BulkOperation(DbConnection connection)
    {
        Connection = connection;
    }

    /// <summary>Deletes the rows of DataSource from the destination table.</summary>
    public virtual void BulkDelete()
    {
        ActionType = BulkOperationActionType.Delete;
        // ActionType must be set before Execute because Execute branches on it: Delete skips
        // output auto-mapping, and Synchronize is never skipped for an empty source.
        Execute();
    }

    /// <summary>Inserts the rows of DataSource into the destination table.</summary>
    public virtual void BulkInsert()
    {
        ActionType = BulkOperationActionType.Insert;
        Execute();
    }

    /// <summary>Sets DataSource, then inserts its rows.</summary>
    public virtual void BulkInsert(object datasource)
    {
        // DataSource stays assigned after the call, so a later parameterless action on this
        // instance reuses it.
        DataSource = datasource;
        BulkInsert();
    }

    /// <summary>Updates the rows of DataSource that exist and inserts the others.</summary>
    public virtual void BulkMerge()
    {
        ActionType = BulkOperationActionType.Merge;
        Execute();
    }

    /// <summary>Merges the rows of DataSource and deletes the destination rows it does not hold.</summary>
    public virtual void BulkSynchronize()
    {
        ActionType = BulkOperationActionType.Synchronize;
        Execute();
    }

    /// <summary>Updates the rows of DataSource in the destination table.</summary>
    public virtual void BulkUpdate()
    {
        ActionType = BulkOperationActionType.Update;
        Execute();
    }

    public void Dispose()
    {
        // Only drops the DataSource reference; the connection is neither closed nor disposed here.
        DataSource = null;
    }

    /// <summary>Marks the operation as a Single action, which works on one row.</summary>
    public void SetSingle()
    {
        IsSingleAction = true;
    }

    #endregion

    #region Methods

    internal void Execute()
    {
        // Cleared so a count from an earlier run on this instance does not survive; a run that
        // returns early at CanSkipEmptyRows leaves it at -1 as far as this method goes.
        RowsAffected = -1;

        // The ??= builds the builder and stopwatch once and reuses them across runs on the same
        // instance.
        if (NotificationsEnabled)
            _internalExecutionPerformedStringBuilder ??= new StringBuilder();

        if (UseStopwatchForSqlExecutingTime)
            _stopwatchForSqlExecutingTime ??= new Stopwatch();

        // Must run first: every later step reads or writes context.
        InitializeContext();

        CreateValueIterator();
        ValidateBatchDelay();
        ValidateBatchSize();
        ValidateBatchTimeout();

        // An explicit table name is kept; only a missing one is resolved, and both paths are then
        // validated.
        if (HasDestinationTableName() == false)
            ResolveDestinationTableName();

        ValidateDestinationTableName();
        ValidateTransactionExclusive();

        if (HasInternalTransaction())
            ValidateByOperationParallel();
        else
            ValidateExternalTransactionParallel();

        ValidateConnectionSpecified();
        ValidateExclusiveConnection();

        if (IsBulkEnabled())
            ValidateConnectionSource();

        // With a connection name the connection string is loaded from configuration, and the
        // provider comes from configuration only when a provider name is also set.
        if (HasConnectionName())
        {
            ValidateConnectionNameExists();
            LoadConnectionString();

            if (HasProviderName())
                ResolveProviderFromConfig();
        }

        if (HasConnection())
            ValidateConnectionOpen();

        // The same provider fallback appears in ResolveDestinationTable and PrepareMappings: a set
        // connection string selects the SQL Server resolver, anything else goes to
        // ResolveProvider.
        if (HasProvider() == false)
        {
            if (HasConnectionStringSet())
                ResolveSqlServerProvider();
            else
                ResolveProvider();
        }

        SetProviderWriter();

        QuoteTableName();
        LoadSchemaKey();

        // LoadSchemaKey must run first, since the cache lookup and CacheSchemaTable both use its
        // key; a miss loads the schema and stores it for later runs.
        if (TryLoadSchemaFromCache())
            GetCachedSchemaTable();
        else
        {
            LoadSchemaTable();
            CacheSchemaTable();
        }

        CollectColumnMappings();
        ResolveColumnMappings();

        // The specific resolvers run only when mappings were collected; with none, name
        // auto-mapping may apply below.
        if (HasColumnMappings())
        {
            if (HasColumnExpressions())
                ResolveColumnExpressions();

            if (HasColumnNames())
                ResolveColumnNames();

            if (HasDestinationMappings())
                ResolveMappingByAttributes();

            if (HasDestinationNameMappings())
                ResolveMappingsByName();
        }

        if (HasColumnInputLambda())
            ResolveColumnInput();

        if (HasPrimaryKeyExpression())
            ResolvePrimaryKeys();

        ValidateSourceNames();
        ValidateDestinationResolved();
        ValidateDestinationUnique();

        // Auto-mapping by name happens only when no mapping survived resolution and MappingType is
        // ByName; the other mapping types are not consulted here.
        if (HasColumnMappings2() == false)
        {
            if (IsNameMapping())
                ResolveByName();
        }

        // Auto-mapped identity columns come back into the source (AutoMapOutputDirection).
        if (AutoMapOutputDirection && ActionType != BulkOperationActionType.Delete)
            MarkFirstUnmappedColumn();

        // The ignore options flag the resolved mappings an action leaves out, by expression and
        // by name.
        if (HasIgnoreOnUpdateLambda())
            MarkIgnoreOnUpdateByExpression();

        if (HasIgnoreOnMergeInsertLambda())
            MarkIgnoreOnMergeInsertByExpression();

        if (HasIgnoreOnMergeUpdateLambda())
            MarkIgnoreOnMergeUpdateByExpression();

        if (HasIgnoreOnUpdate())
            MarkIgnoredUpdate();

        if (HasIgnoreOnMergeUpdate())
            MarkIgnoreOnMergeUpdate();

        if (HasIgnoreOnSynchronizeUpdate())
            MarkIgnoredSynchronizeUpdate();

        // Actions that stage rows need a key: declared primary keys come first, then mapped keys,
        // then an identity column, and ThrowIfNoPrimaryKey rejects the run if none was found.
        if (RequiresTemporaryTable())
        {
            if (HasPrimaryKeyColumns() == false)
            {
                if (MapPrimaryKeys() == false)
                    TryMarkIdentityColumn();
            }

            ThrowIfNoPrimaryKey();

            // An empty source ends the run here, before the Executing and Executed events and
            // audit collection; Synchronize continues with zero rows.
            if (CanSkipEmptyRows())
                return;
        }

        // The insert, update and output lists are taken before the row index joins the inputs,
        // so only the staging rows carry it.
        CollectIdentityInsertColumns();
        ClassifyInputColumns();
        BuildInsertColumns();
        BuildDeleteColumns();
        AddIndexMapping();

        BuildMergeColumnList();
        BuildStagingColumns();

        // Zero means unset; for example, BatchSize 0 gives batches of 10000 rows.
        context.BatchSize = BatchSize == 0 ? 10000 : BatchSize;

        // For example, BatchTimeout 0 with a connection whose ConnectionTimeout is 30 gives 30;
        // with no connection it gives 15; NoTimeout then forces 0 whatever was chosen.
        context.CommandTimeout = BatchTimeout == 0
            ? (Connection != null ? Connection.ConnectionTimeout : 15)
            : BatchTimeout;

        if (NoTimeout)
            context.CommandTimeout = 0;

        // Raised after all setup and validation, just before any rows are written.
        if (BulkOperationExecuting != null)
            BulkOperationExecuting(this);

        // The writer first plans the action list from the prepared context, then runs it.
        var actions = BulkWriter.PlanActions();
        BulkWriter.RunActions(actions);

        if (AuditEnabled)
        {
            // The audit list is replaced unless KeepAuditLog is on and a list exists; for example,
            // two runs of 3 entries each give 6 entries with KeepAuditLog, otherwise 3.
            if (KeepAuditLog == false || AuditEntries2 == null)
                AuditEntries2 = AuditBag.ToList();
            else
                AuditEntries2.AddRange(AuditBag.ToList());
        }

        // BulkOperationExecuted fires before AfterOperationAction, and both fire only after the
        // actions finished without throwing.
        if (BulkOperationExecuted != null)
            BulkOperationExecuted(this);

        if (AfterOperationAction != null)
            AfterOperationAction(this);
    }

    /// <summary>
    /// Resolves the destination table the way Execute does (name, provider, schema) without
    /// running an action, so callers can name the table (TruncateTable, CreateTable).
    /// </summary>
    internal Table ResolveDestinationTable()
    {
        // Skips the batch, transaction, connection and mapping validations of Execute and only
        // settles the table, provider and schema.
        InitializeContext();
        CreateValueIterator();

        if (HasDestinationTableName() == false)
            ResolveDestinationTableName();

        ValidateDestinationTableName();

        if (HasProvider() == false)
        {
            if (HasConnectionStringSet())
                ResolveSqlServerProvider();
            else
                ResolveProvider();
        }

        SetProviderWriter();

        QuoteTableName();
        LoadSchemaKey();

        if (TryLoadSchemaFromCache())
            GetCachedSchemaTable();
        else
        {
            LoadSchemaTable();
            CacheSchemaTable();
        }

        return context.DestinationTable;
    }

    internal ProviderType DetectProvider()
    {
        if (Connection == null)
            throw new Exception("Yo oublie pas de set la connection seul truc utile pour check une connection xD");

        InitializeContext();

        // PrepareMappings settles only the provider here; Unknown after that means detection
        // failed.
        PrepareMappings();

        if (Provider == ProviderType.Unknown)
            throw new Exception("Oops! We’re unable to correctly detect your provider. Please contact us with a minimal reproducible example.");

        return Provider;
    }

    internal void PrepareMappings()
    {
        // A provider already set is left as is; after the SQL Server resolver the method returns
        // without calling ResolveProvider.
        if (HasProvider() == false)
        {
            if (HasConnectionStringSet())
            {
                ResolveSqlServerProvider();
                return;
            }

            ResolveProvider();
        }
    }

    #region Other

    #region CanSkipEmptyRows

    private bool CanSkipEmptyRows()
    {
        // True only when there are zero rows and the action is not Synchronize.
        return context.Source.Count == 0 &&
               ActionType != BulkOperationActionType.Synchronize;
    }

    #endregion

    #region IsEnumerableObjectSource

    private bool IsEnumerableObjectSource()
    {
        // Requires the streaming flag and a DataSource that is a sequence of reference objects.
        return context.Source.IsStreaming2 && DataSource is IEnumerable<object>;
    }

    #endregion

    #region IsSourceFlagged

    private bool IsSourceFlagged()
    {
        return context.Source.IsStreaming2;
    }

    #endregion

    #region CanProceed

    private bool CanProceed()
    {
        // True only when the operation is not parallel.
        return IsParallel == false;
    }

    #endregion

    #region ConvertToMemory

    private void ConvertEnumerableToMemory()
    {
        var success = false;

        Exception exception = null;

        try
        {
            // DataRow is tested first because a DataRow sequence also matches IEnumerable<object>
            // through covariance. ToList enumerates the whole source once into memory.
            if (DataSource is IEnumerable<DataRow> ienumerableDataRow)
                context.Source = AccessorIterator.FromDataRows(ienumerableDataRow.ToList());
            else
            if (DataSource is IEnumerable<object> ienu)
                context.Source = AccessorIterator.FromList<object>(ienu.ToList());
            else
                throw new Exception("Unsupported DataSource Type. The DataSource cannot be converted to a Memory DataSource.");

            success = true;
        }
        catch (Exception ex)
        {
            // Any failure, including the unsupported-type exception, is rethrown below wrapped as
            // the inner exception.
            exception = ex;
        }

        if (success == false)
            throw new Exception("An error occured while converting the IEnumerable DataSource to a List. Enumerable are not supported yet unless it can be converted to a list. See the inner exception for details.", exception);
    }

    private void ConvertDataSourceToMemory()
    {
        var success = false;

        Exception exception = null;

        try
        {
            // A reader is read to its end into a DataTable and replaced by a DataTableReader over
            // that table, so the original reader is consumed.
            if (DataSource is IDataReader dataReader)
            {
                var table = new DataTable();

                table.Load(dataReader);

                context.Source = new DataTableReader(table);
            }
            else
            if (DataSource is IEnumerable<DataRow> ienumerableDataRow)
                context.Source = AccessorIterator.FromDataRows(ienumerableDataRow.ToList());
            else
            if (DataSource is IEnumerable ienu)
                context.Source = AccessorIterator.FromList<object>(((IEnumerable<object>)ienu).ToList());
            else
                throw new Exception("Unsupported DataSource Type. The DataSource cannot be converted to a Memory DataSource.");

            success = true;
        }
        catch (Exception ex)
        {
            exception = ex;
        }

        if (success == false)
            throw new Exception("An error occured while converting the DataSource to a Memory DataSource. A Memory DataSource is required when using parallel operation or limiting the temporary table size. See the inner exception for details.", exception);
    }

    #endregion

    private bool HasColumnMappings2()
    {
        // Counts the mappings present in context after the resolvers have run.
        return context.ColumnMappings.Count > 0;
    }

    #region IsIndexerNameMapping

    private bool IsIndexerNameMapping()
    {
        // Reports whether MappingType is ByIndexerName; Execute does not branch on it.
        return MappingType == AutoMapType.ByIndexerName;
    }

    #endregion

    #region IsNameMapping

    private bool IsNameMapping()
    {
        return MappingType == AutoMapType.ByName;
    }

    #endregion

    #region IsOrdinalMapping

    private bool IsOrdinalMapping()
    {
        return MappingType == AutoMapType.ByOrdinal;
    }

    #endregion

    #endregion

    #endregion
}
