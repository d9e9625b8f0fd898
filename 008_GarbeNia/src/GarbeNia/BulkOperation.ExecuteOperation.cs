/*
 * Runs one bulk operation as a fixed pipeline and provides helpers that turn the data source into
 * an in-memory provider. ExecuteOperation resets per-run state and validates the settings. It then
 * resolves the destination, connection and provider, loads or reuses cached schema data, builds
 * and checks column mappings, and finally sets Context timing values and invokes the hooks. The
 * order matters because later steps read what earlier ones stored on the instance and on the
 * shared Context. The conversion helpers replace Context.Provider with a list-backed or
 * table-backed provider and wrap any failure in one exception.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Text;
using System.Linq;
using System.Diagnostics;

namespace GarbeNia
{
    public partial class BulkOperation : IDisposable
    {
        /// <summary>
        /// Each step changes instance or Context state that later steps read, so the calls cannot
        /// be reordered freely. The method can also return early after the row-existence checks,
        /// and then no hooks or callbacks run.
        /// </summary>
        internal void ExecuteOperation()
        {

            // Reset to -1 at the start so that a count from an earlier run is not reported if this
            // run ends early.
            RowsAffected = -1;

            // A builder is created only when the operation is not buffering and none exists yet,
            // so an existing builder is reused across runs.
            if (!IsBuffering && SqlBuilder == null)
            {
                SqlBuilder = new StringBuilder();
            }

            // Created only once; later runs reuse the same Stopwatch instance.
            if (UseStopwatchForSqlExecutingTime && SqlStopwatch == null)
            {
                SqlStopwatch = new Stopwatch();
            }

            InitializeOperationState();

            CreateAccessorIterator();
            ValidateBatchDelayInterval();
            ValidateBatchSize();
            ValidateBatchTimeout();

            // The destination name is derived only when none was set, and it is validated in
            // either case.
            if (!HasDestinationName())
            {
                ResolveDestinationTableName();
            }

            ValidateDestinationTableName();
            ValidateInternalTransaction();

            // Parallel settings are checked against the internal transaction when one exists, and
            // otherwise against the external one.
            if (HasInternalTransaction())
            {
                ValidateByOperationTransactionParallel();
            }
            else
            {
                ValidateExternalTransactionParallel();
            }

            ValidateConnectionNotNull();
            ValidateExclusiveConnection();

            if (UsesTransaction())
            {
                ValidateConnectionSource();
            }

            // The named connection string is loaded before provider selection, and the fallback
            // below runs only if HasProvider still reports none after this block.
            if (HasConnectionStringName())
            {
                ValidateConnectionNameExists();
                LoadConnectionString();

                if (HasProviderName())
                {
                    ResolveProviderFromName();
                }
            }

            if (HasConnection())
            {
                ValidateConnectionOpen();
            }

            // Fallback order: ResolveSqlServerProvider when a connection string is present,
            // otherwise ResolveProvider.
            if (!HasProvider())
            {
                if (HasConnectionString())
                {
                    ResolveSqlServerProvider();
                }
                else
                {
                    ResolveProvider();
                }
            }

            CreateProviderAdapter();

            EscapeDestinationName();
            RetrieveInformationSchemaKey();

            // The schema comes from the cache when TryUseCachedSchema succeeds; otherwise it is
            // retrieved and then stored. RetrieveInformationSchemaKey runs first on both paths.
            if (TryUseCachedSchema())
            {
                GetCachedInformationSchemaTable();
            }
            else
            {
                RetrieveInformationSchemaTable();
                CacheInformationSchemaTable();
            }

            BuildColumnMappings();
            ResolveColumnMappings();

            // The four follow-up resolutions run only when mapping resolution produced mappings,
            // and each has its own check.
            if (HasResolvedMappings())
            {
                if (HasColumnExpressions())
                {
                    ResolveColumnExpressions();
                }

                if (HasNameMappings())
                {
                    ResolveColumnNames();
                }

                if (HasInputColumns())
                {
                    ResolveMappingByExpression();
                }

                if (HasOutputColumns())
                {
                    ResolveMappingByName();
                }
            }

            if (HasOptionalInputA())
            {
                ResolveColumnInput();
            }

            if (HasOptionalInputD())
            {
                ResolvePrimaryKeys();
            }

            // Validation runs after every mapping source has been resolved, so source names,
            // destination columns and duplicate destinations are checked on the final set.
            ValidateSourceNames();
            ValidateDestinationColumns();
            ValidateUniqueDestinations();

            // Automatic by-name mapping applies only when Context.Cells is empty and AutoMapMode
            // is ByName.
            if (!HasAdditionalMappings())
            {
                if (UsesNameMapping())
                {
                    ResolveByName();
                }
            }

            // Keys come from ResolvePrimaryKeys2, and ResolveConcurrencyColumn runs only when that
            // returns false. EnsurePrimaryKeyExists runs in both cases.
            if (ShouldCheckRowExists())
            {
                if (!HasUnresolvedKeys())
                {
                    if (!ResolvePrimaryKeys2())
                    {
                        ResolveConcurrencyColumn();
                    }
                }

                EnsurePrimaryKeyExists();

                if (!IsUpdateAllowed())
                {
                    // Returning here skips timeout setup, BeforeExecute, audit handling and both
                    // completion callbacks.
                    return;
                }
            }

            CollectMergedColumns();
            CollectStagingColumns();

            // Example: a BatchSize2 of 0 gives 10000, and a BatchSize2 of 500 keeps 500.
            Context.Timeout = BatchSize2 == 0 ? 10000 : BatchSize2;
            // Falls back from CommandTimeout to the connection's ConnectionTimeout, and to 15 when
            // Connection2 is null. For example, CommandTimeout 0 with no Connection2 gives 15, and
            // CommandTimeout 60 gives 60.
            Context.Retries = CommandTimeout == 0 ? ((Connection2 != null) ? Connection2.ConnectionTimeout : 15) : CommandTimeout;

            // Streaming overrides the value just computed with 0.
            if (EnableStreaming)
            {
                Context.Retries = 0;
            }

            // BeforeExecute sees the operation after all resolution and validation, so handlers
            // can inspect the final mappings and timing values.
            if (BeforeExecute != null)
            {
                BeforeExecute(this);
            }

            List<BulkContext> columnMappings = Escaper.GetColumnMappings();
            Escaper.SetColumnMappings(columnMappings);

            // ToList takes a snapshot of AuditBag. Without AppendAudit, or with no existing list,
            // AuditEntries2 is replaced. With AppendAudit and an existing list, the snapshot is
            // appended and earlier entries are kept.
            if (AuditDisabled)
            {
                if (!AppendAudit || AuditEntries2 == null)
                {
                    AuditEntries2 = AuditBag.ToList();
                }
                else if (AuditEntries2 != null && AppendAudit)
                {
                    AuditEntries2.AddRange(AuditBag.ToList());
                }
            }

            if (AfterExecute != null)
            {
                BulkOperationExecuted(this);
            }

            if (FinishedCallback != null)
            {
                FinishedCallback(this);
            }
        }

        /// <summary>
        /// True when the provider has no rows, except for Synchronize, which this check never
        /// skips.
        /// </summary>
        private bool ShouldSkipEmptyOperation()
        {
            return Context.Provider.Count == 0 && ActionType != BulkOperationActionType.Synchronize;
        }

        private bool IsEnumerableSource()
        {
            // Needs both a memory provider and a source typed as IEnumerable<object>. A DataRow
            // sequence also matches, because IEnumerable<T> is covariant for reference types.
            return Context.Provider.IsMemory && DataSource2 is IEnumerable<object>;
        }

        private bool IsDataSourceInMemory()
        {
            return Context.Provider.IsMemory;
        }

        private bool IsMemorySourceAllowed()
        {
            return !DisableMemorySource;
        }

        /// <summary>
        /// Any failure, including the unsupported-type exception thrown inside the try, is caught
        /// and rethrown wrapped, with the original as the inner exception.
        /// </summary>
        private void ConvertEnumerableToList()
        {
            var isLoaded = false;
            Exception error = null;

            try
            {
                // DataRow is tested first because an IEnumerable<DataRow> would also pass the
                // IEnumerable<object> test and would miss the DataRow-specific path.
                if (DataSource2 is IEnumerable<DataRow>)
                {
                    Context.Provider = AccessorIterator.FromDataRowList(((IEnumerable<DataRow>)DataSource2).ToList());
                }
                else if (DataSource2 is IEnumerable<object>)
                {
                    Context.Provider = AccessorIterator.FromList<object>(((IEnumerable<object>)DataSource2).ToList());
                }
                else
                {
                    throw new Exception("Unsupported DataSource Type. The DataSource cannot be converted to a Memory DataSource.");
                }

                isLoaded = true;
            }
            catch (Exception exception)
            {
                error = exception;
            }

            if (!isLoaded)
            {
                throw new Exception("An error occured while converting the IEnumerable DataSource to a List. Enumerable are not supported yet unless it can be converted to a list. See the inner exception for details.", error);
            }
        }

        private bool HasAdditionalMappings()
        {
            return Context.Cells.Count > 0;
        }

        /// <summary>
        /// Unlike ConvertEnumerableToList, this also accepts IDataReader sources, and it reports
        /// failures with a message about parallel operation and temporary table size.
        /// </summary>
        private void ConvertDataSourceToMemory()
        {
            var loaded = false;
            Exception error = null;

            try
            {
                if (DataSource2 is IDataReader)
                {
                    // DataTable.Load reads the whole reader into memory, which consumes the
                    // original reader; the new provider then reads from the loaded copy.
                    DataTable table = new DataTable();

                    table.Load((IDataReader)DataSource2);
                    Context.Provider = new DataTableReader(table);
                }
                else if (DataSource2 is IEnumerable<DataRow>)
                {
                    Context.Provider = AccessorIterator.FromDataRowList(((IEnumerable<DataRow>)DataSource2).ToList());
                }
                else if (DataSource2 is IEnumerable)
                {
                    Context.Provider = AccessorIterator.FromList<object>(((IEnumerable<object>)DataSource2).ToList());
                }
                else
                {
                    throw new Exception("Unsupported DataSource Type. The DataSource cannot be converted to a Memory DataSource.");
                }

                loaded = true;
            }
            catch (Exception exception)
            {
                error = exception;
            }

            if (!loaded)
            {
                throw new Exception("An error occured while converting the DataSource to a Memory DataSource. A Memory DataSource is required when using parallel operation or limiting the temporary table size. See the inner exception for details.", error);
            }
        }

        /// <summary>
        /// Each of the three mapping-mode checks compares AutoMapMode with one value, so at most
        /// one of them is true at a time.
        /// </summary>
        private bool UsesIndexerNameMapping()
        {
            return AutoMapMode == AutoMapType.ByIndexerName;
        }

        private bool UsesNameMapping()
        {
            return AutoMapMode == AutoMapType.ByName;
        }

        private bool UsesOrdinalMapping()
        {
            return AutoMapMode == AutoMapType.ByOrdinal;
        }
    }
}
