using Microsoft.EntityFrameworkCore;
using System.Linq.Expressions;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Data;
using System.Data.Common;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading;
using System.Collections.Concurrent;
using System.IO;
using System.Collections;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using System.Text.Json;

namespace GarbeNia
{
    public partial class BulkOperation : IDisposable
    {
        internal void Execute()
        {
            // Reset on every run so a count left over from an earlier execution is never reported
            // for this one.
            RowsAffected = -1;

            if (UseLogDump)
            {
                LogDump ??= new StringBuilder();
            }

            if (UseStopwatchForSqlExecutingTime)
            {
                StopwatchForSqlExecutingTime ??= new Stopwatch();
            }

            InitializeSchemaState();

            ValidateOptions();
            ValidateBatchDelayInterval();
            ValidateBatchSize();
            ValidateBatchTimeout();

            if (!IsBatchValidationSkipped())
                ValidateBatchOptions();

            ValidateDataSource();
            InitializeEvents();

            // An existing transaction supplies the connection; otherwise the connection is
            // prepared directly. Both must happen before the connection checks below.
            if (IsTransactionEnabled())
                PrepareTransaction();
            else
                PrepareConnection();

            ValidateConnectionPresent();
            ValidateExclusiveConnection();

            if (HasConnectionSource())
                ValidateConnectionSource();

            if (HasConnectionName())
            {
                ValidateConnectionName();
                LoadConnectionString();

                if (HasConnectionProviderName())
                    ResolveProviderByName();
            }

            if (HasDbConnection())
                ValidateConnectionOpen();

            // The provider may already be resolved by name in the connection-name branch above;
            // otherwise it is detected here, after the connection is validated and opened if
            // required.
            if (!HasProvider())
            {
                if (HasConnectionStringValue())
                    ResolveProvider2();
                else
                    ResolveProvider();
            }

            InitializeMapping();

            PrepareInformationSchema();
            // The schema key must be computed before the in-memory lookup, because the same key is
            // used both to read and to store the cached schema.
            LoadInformationSchemaKey();

            if (HasInformationSchemaInMemory())
            {
                LoadInformationSchemaFromMemory();
            }
            else
            {
                // On a cache miss the schema is loaded from the database and then cached, so later
                // operations with the same key skip the query.
                LoadInformationSchema();
                CacheInformationSchema();
            }

            ResolveColumnMappings();
            ClassifyColumnMappings();

            if (HasColumnMappings())
            {
                if (HasColumnExpressions())
                    ResolveExpressionColumns();

                if (HasColumnNames())
                    ResolveColumnNames();

                if (NeedsExpressionMappingResolution())
                    ResolveMappingByExpression();

                if (NeedsNameMappingResolution())
                    ResolveMappingByName();
            }

            if (HasColumnFilters())
                ApplyColumnFilters();

            if (HasColumnOptions())
                ApplyColumnOptions();

            ValidateSourceNames();
            ValidateDestinationMappings();
            ValidateUniqueDestinations();

            // Name-based auto-mapping only runs when no explicit column expressions are pending,
            // so explicit mappings are never overridden.
            if (!HasPendingColumns())
            {
                if (IsByName())
                    ApplyNameAutoMap();
            }

            if (IsMemorySource())
            {
                if (!IsMemorySourceReady() && !TryConvertSource())
                    TryConvertSourceFallback();

                PrepareTemporaryTable();

                // Returning here skips command preparation, the batch settings, every callback and
                // the audit collection.
                if (!HasRowsToProcess())
                    return;
            }

            PrepareCommand();
            PrepareOutput();

            // A zero batch size means "not set" and falls back to 10000 rows per batch.
            Context.BatchSize = BatchSize == 0 ? 10000 : BatchSize;
            // A zero timeout falls back to the connection's own timeout, or to 15 seconds when no
            // connection object is held.
            Context.BatchTimeout = BatchTimeout == 0 ? (Connection != null ? Connection.ConnectionTimeout : 15) : BatchTimeout;

            // Checked after the defaults so that an unlimited timeout always wins and the batch
            // timeout ends up as 0, even when a timeout was set.
            if (UnlimitedTimeout)
                Context.BatchTimeout = 0;

            BulkOperationExecuting?.Invoke(this);

            var columns = Mapper.GetColumns();
            Mapper.SetColumns(columns);

            // Without list retention, or with no list yet, the audit list is replaced by a
            // snapshot of the bag. With retention and an existing list, entries are appended
            // instead.
            if (UseAudit && (!AuditRetainList || AuditEntries == null))
            {
                AuditEntries = AuditBag.ToList();
            }
            else if (UseAudit && AuditEntries != null && AuditRetainList)
            {
                AuditEntries.AddRange(AuditBag.ToList());
            }

            // Event
            if (BulkOperationExecuted != null)
                BulkOperationExecuted.Invoke(this);

            CompletedCallback?.Invoke(this);
        }

        /// <summary>
        /// Throws when no connection is set, and also when the provider still cannot be identified
        /// after resolution.
        /// </summary>
        internal ProviderType DetectProvider()
        {
            if (Connection == null)
                throw new Exception("Yo oublie pas de set la connection seul truc utile pour check une connection xD");

            InitializeSchemaState();

            PrepareSession();

            if (Provider == ProviderType.Unknown)
                throw new Exception("Oops! We’re unable to correctly detect your provider. Please contact us with a minimal reproducible example.");

            return Provider;
        }

        internal void PrepareSession()
        {
            if (!HasProvider())
            {
                if (HasConnectionStringValue())
                    ResolveProvider2();
                else
                    ResolveProvider();
            }
        }

        /// <summary>
        /// An empty source counts as empty only for non-synchronize actions. A synchronize must
        /// still run with zero rows.
        /// </summary>
        private bool IsEmptyNonSyncOperation()
        {
            return Context.DataSource.Count == 0 && ActionType != BulkOperationActionType.Synchronize;
        }


        private bool IsEnumerableSourceInMemory()
        {
            return Context.DataSource.IsMemoryDataReader
                   && DataSource is IEnumerable<object>;
        }

        private bool IsMemorySource()
        {
            return Context.DataSource.IsMemoryDataReader;
        }

        private bool IsNotLocked()
        {
            return !SkipValidation;
        }

        /// <summary>
        /// Materializes the source with ToList so it is enumerated once. Any failure, including an
        /// unsupported type, is rethrown wrapped with the cause as the inner exception.
        /// </summary>
        private void ConvertDataRowsToMemory()
        {
            bool hasConverted = false;

            Exception innerException = null;
            try
            {
                if (DataSource is IEnumerable<DataRow>)
                    Context.DataSource = MemoryDataSourceFactory.Create(((IEnumerable<DataRow>)DataSource).ToList());
                else if (DataSource is IEnumerable<object>)
                    Context.DataSource = MemoryDataSourceFactory.Create<object>(((IEnumerable<object>)DataSource).ToList());
                else
                    throw new Exception("Unsupported DataSource Type. The DataSource cannot be converted to a Memory DataSource.");

                hasConverted = true;
            }
            catch (Exception ex)
            {
                innerException = ex;
            }

            if (!hasConverted)
                throw new Exception("An error occured while converting the IEnumerable DataSource to a List. Enumerable are not supported yet unless it can be converted to a list. See the inner exception for details.", innerException);
        }

        private void ConvertDataSourceToMemory()
        {
            bool hasConverted = false;

            Exception innerException = null;
            try
            {
                if (DataSource is IDataReader)
                {
                    DataTable dataTable = new DataTable();
                    // DataTable.Load reads the reader to its end, so the original reader cannot be
                    // read again afterwards.
                    dataTable.Load((IDataReader)DataSource);

                    Context.DataSource = new DataTableSource(dataTable);
                }
                else if (DataSource is IEnumerable<DataRow>)
                    Context.DataSource = MemoryDataSourceFactory.Create(((IEnumerable<DataRow>)DataSource).ToList());
                else if (DataSource is IEnumerable)
                    Context.DataSource = MemoryDataSourceFactory.Create<object>(((IEnumerable<object>)DataSource).ToList());
                else
                    throw new Exception("Unsupported DataSource Type. The DataSource cannot be converted to a Memory DataSource.");

                hasConverted = true;
            }
            catch (Exception ex)
            {
                innerException = ex;
            }

            if (!hasConverted)
                throw new Exception("An error occured while converting the DataSource to a Memory DataSource. A Memory DataSource is required when using parallel operation or limiting the temporary table size. See the inner exception for details.", innerException);
        }

        private bool HasPendingColumns()
        {
            return Context.ColumnInputExpressions.Count > 0;
        }

        private bool IsByIndexerName()
        {
            return AutoMapType == AutoMapType.ByIndexerName;
        }

        private bool IsByName()
        {
            return AutoMapType == AutoMapType.ByName;
        }

        private bool IsByOrdinal()
        {
            return AutoMapType == AutoMapType.ByOrdinal;
        }
    }
}
