/*
 * Runs the setup pipeline of a bulk operation. It prepares optional SQL capture and timing,
 * validates batch, table, transaction and connection settings, and resolves the provider and the
 * destination schema, either from a cache or by fetching it. It then builds column mappings and,
 * when a key lookup is required, matches primary keys before filling the merge and update columns.
 * Next it writes batch size and timeout into the shared Context, runs the executing hook, has the
 * Compiler reset its column batches, collects audit entries and raises the closing callbacks.
 * Helper predicates read Context, ActionType and AutoMap2. Two converters load RawDataSource into
 * an in-memory iterator in Context.Options and wrap any failure in an exception that keeps the
 * cause as inner exception.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Data.SqlTypes;
using System.Diagnostics;
using System.Linq;
using System.Linq.Expressions;
using System.Text;
using System.Threading;
using Z.EntityFramework.Extensions;
using Timer = System.Threading.Timer;

namespace GarbeNia
{
    public partial class BulkOperation : IDisposable
    {
        internal void Execute2()
        {
            // Resets RowsAffected before any step runs, so a value left from a previous call is
            // not kept.
            RowsAffected = -1;

            if (CaptureSql)
            {
                // The log buffer is created only when capture is on, and an existing buffer is
                // reused, so captured text can build up across calls.
                if (_LogDump == null)
                {
                    _LogDump = new StringBuilder();
                }
            }

            if (UseStopwatchForSqlExecutingTime)
            {
                if (ExecutionTimer == null)
                {
                    ExecutionTimer = new Stopwatch();
                }
            }

            InitializeSettings();
            // The data source is converted before the batch settings are validated.
            ConvertDataSourceToIterator();
            ValidateBatchDelayInterval();
            ValidateBatchSize();
            ValidateBatchTimeout();

            // A destination name is resolved only when none was given, and the name is validated
            // in both cases.
            if (!HasDestinationTableName())
            {
                ResolveDestinationTableName();
            }

            ValidateDestinationTableName();
            ValidateInternalTransactionExclusive();

            // Whether an internal transaction is present decides which of the two parallel checks
            // runs.
            if (HasInternalTransaction())
            {
                ValidateByOperationParallel();
            }
            else
            {
                ValidateExternalTransactionParallel();
            }

            ValidateConnectionPresent();
            ValidateExclusiveConnection();

            if (IsSchemaLoaded())
            {
                ValidateConnectionSource();
            }

            // A named connection string is first validated and loaded, and the provider is then
            // taken from configuration only if that entry has one.
            if (HasConnectionStringName())
            {
                ValidateConnectionName();
                LoadConnectionString();
                if (HasConnectionStringProvider())
                {
                    ResolveProviderFromConfig();
                }
            }

            if (HasSourceConnection())
            {
                ValidateConnectionOpen();
            }

            // A provider that is already set is kept; otherwise the presence of a sync connection
            // string chooses between the two resolvers.
            if (!HasProviderSet())
            {
                if (HasSyncConnectionString())
                {
                    ResolveProvider2();
                }
                else
                {
                    ResolveProvider();
                }
            }

            ResolveProviderOperation();
            NormalizeDestinationTableName();
            // The schema key is fetched before the cache lookup; on a miss the schema table is
            // fetched and then cached.
            FetchSchemaKey();

            if (LoadSchemaFromCache())
            {
                RestoreCachedTable();
            }
            else
            {
                FetchSchemaTable();
                CacheSchemaTable();
            }

            MergeColumnMappings();
            ResolveColumnMappings();

            // Expression, name, attribute and by-name mapping each run only when their own kind of
            // mapping is present.
            if (HasColumnMappings2())
            {
                if (HasExpressionMappings())
                {
                    ResolveExpressionColumns();
                }

                if (HasNameMappings())
                {
                    ResolveColumnNames();
                }

                if (HasInputColumns())
                {
                    ResolveMappingByAttributes();
                }

                if (HasOutputColumns())
                {
                    ResolveMappingByName();
                }
            }

            if (HasColumnInputLambda())
            {
                ResolveColumnInput();
            }

            if (HasColumnPrimaryKeyLambda())
            {
                ResolvePrimaryKeys();
            }

            ValidateSourceNameMappings();
            ValidateDestinationColumns();
            ValidateUniqueDestinations();

            // By-name auto-mapping runs only when Context.Chunks is still empty after the earlier
            // mapping steps.
            if (!HasColumnMappings())
            {
                if (IsAutoMapByName())
                {
                    ResolveByName();
                }
            }

            if (RequiresKeyLookup())
            {
                if (!HasMatchedRecords())
                {
                    // Identity records are matched only when matching by primary keys fails.
                    if (!MatchPrimaryKeys())
                    {
                        MatchIdentityRecords();
                    }
                }

                ValidatePrimaryKeys();

                if (!CanUseBulkUpdate())
                {
                    // Leaving here skips the merge and update columns, the batch settings, the
                    // Compiler step, the audit step and every callback, including Completed.
                    return;
                }
            }

            FillMergeColumns();
            FillUpdateColumns();

            // A zero batch size falls back to 10000, e.g. 0 gives 10000 and 500 stays 500.
            Context.BatchSize = BatchSize2 == 0 ? 10000 : BatchSize2;
            // With no timeout set, the connection's timeout is used, or 15 when Connection2 is
            // null, e.g. 0 with no connection gives 15, and 30 stays 30.
            Context.Timeout = BatchTimeoutValue == 0 ? Connection2 != null ? Connection2.ConnectionTimeout : 15 : BatchTimeoutValue;
            if (AllowDuplicates)
            {
                // AllowDuplicates overrides any timeout chosen above with 0.
                Context.Timeout = 0;
            }

            if (BulkOperationExecutingSetting != null)
            {
                BulkOperationExecutingSetting(this);
            }

            List<BulkBatch> columns = Compiler.GetColumns();
            Compiler.SetColumns(columns);

            // Without append mode, or with no list yet, the audit list is replaced by a snapshot
            // of AuditBag; in append mode the snapshot is added to the existing list.
            if (AuditEnabled && (!AuditAppendMode || AuditEntryList == null))
            {
                AuditEntryList = AuditBag.ToList();
            }
            else if (AuditEnabled && AuditEntryList != null && AuditAppendMode)
            {
                AuditEntryList.AddRange(AuditBag.ToList());
            }

            if (BulkOperationExecutedSetting != null)
            {
                BulkOperationExecuted(this);
            }
            // Completed is raised last, after the audit entries are in place.
            if (Completed != null)
            {
                Completed(this);
            }
        }

        #region Temporary Table Type Data Table

        private bool ShouldSkipEmpty()
        {
            // True for an empty Options set, except for Synchronize, which goes on even with no
            // rows.
            return Context.Options.Count == 0 && !(ActionType == BulkOperationActionType.Synchronize);
        }

        private bool IsEnumerableSource()
        {
            // True only for a streaming Options set whose raw source is a sequence of objects.
            return Context.Options.IsStreaming && RawDataSource is IEnumerable<object>;
        }

        private bool IsMemorySource()
        {
            return Context.Options.IsStreaming;
        }

        private bool IsIncomplete()
        {
            // True whenever the parallel setting is off.
            return !UseParallelSetting;
        }

        /// <summary>
        ///   Convert the enumerable DataSource in a Memory DataSource.
        /// </summary>
        private void ConvertEnumerableToMemory()
        {
            // Every exception in the try block, including the unsupported-type one, is caught and
            // rethrown wrapped as the inner exception of the message below.
            bool wellDone = false;
            Exception exception = null;
            try
            {
                if (RawDataSource is IEnumerable<DataRow>)
                {
                    // ToList reads the whole sequence into memory before the iterator is built.
                    Context.Options = AccessorIterator.FromDataRows(((IEnumerable<DataRow>)RawDataSource).ToList());
                }
                else if (RawDataSource is IEnumerable<object>)
                {
                    Context.Options = AccessorIterator.FromList<object>(((IEnumerable<object>)RawDataSource).ToList());
                }
                else
                {
                    throw new Exception("Unsupported DataSource Type. The DataSource cannot be converted to a Memory DataSource.");
                }

                wellDone = true;
            }
            catch (Exception ex)
            {
                exception = ex;
            }
            if (!wellDone)
            {
                throw new Exception(
                    "An error occured while converting the IEnumerable DataSource to a List. " +
                    "Enumerable are not supported yet unless it can be converted to a list. " +
                    "See the inner exception for details.", exception);
            }
        }

        /// <summary>
        ///   Convert the DataSource in a Memory DataSource.
        /// </summary>
        private void ConvertDataReaderToMemory()
        {
            bool wellDone = false;
            Exception exception = null;
            try
            {
                if (RawDataSource is IDataReader)
                {
                    DataTable dt = new DataTable();
                    // DataTable.Load reads the reader to its end, and a DataTableReader over the
                    // loaded table then stands in for it.
                    dt.Load((IDataReader)RawDataSource);

                    Context.Options = new DataTableReader(dt);
                }
                else if (RawDataSource is IEnumerable<DataRow>)
                {
                    Context.Options = AccessorIterator.FromDataRows(((IEnumerable<DataRow>)RawDataSource).ToList());
                }
                else if (RawDataSource is IEnumerable)
                {
                    Context.Options = AccessorIterator.FromList<object>(((IEnumerable<object>)RawDataSource).ToList());
                }
                else
                {
                    throw new Exception("Unsupported DataSource Type. The DataSource cannot be converted to a Memory DataSource.");
                }

                wellDone = true;
            }
            catch (Exception ex)
            {
                exception = ex;
            }
            if (!wellDone)
            {
                throw new Exception(
                    "An error occured while converting the DataSource to a Memory DataSource. " +
                    "A Memory DataSource is required when using parallel operation or limiting the temporary table size. " +
                    "See the inner exception for details.", exception);
            }
        }

        #endregion

        private bool HasColumnMappings()
        {
            // Column mappings count as present only when Context.Chunks has at least one entry.
            return Context.Chunks.Count > 0;
        }

        private bool IsAutoMapByIndexerName()
        {
            // Each AutoMap predicate compares AutoMap2 with one mode, so for any given value at
            // most one of them is true.
            return AutoMap2 == AutoMapType.ByIndexerName;
        }

        private bool IsAutoMapByName()
        {
            return AutoMap2 == AutoMapType.ByName;
        }

        private bool IsAutoMapByOrdinal()
        {
            return AutoMap2 == AutoMapType.ByOrdinal;
        }
    }
}
