using System.Collections.Generic;
using System.Data;

namespace BulkLibrary.BulkOperations
{
    public partial class BulkOperation : System.IDisposable
    {
        internal void ExecuteOperation()
        {
            // -1 marks the count as unknown until a write reports the rows it affected.
            this.RowsAffected = -1;
            // The log buffer and stopwatch are created only once and reused by later operations on
            // this instance.
            if (this.LogSqlEnabled)
            {
                if (this.LogBuffer == null)
                {
                    this.LogBuffer = new System.Text.StringBuilder();
                }
            }

            if (this.UseStopwatchForSqlExecutingTime)
            {
                if (this.SqlStopwatch == null)
                {
                    this.SqlStopwatch = new System.Diagnostics.Stopwatch();
                }
            }

            this.InitializeMappingContext();
            this.CreateAccessorIterator();
            this.ValidateBatchDelayInterval();
            this.ValidateBatchSize();
            this.ValidateBatchTimeout();
            // The destination name is resolved only when none was given, and validated in both
            // cases.
            if (!this.HasDestinationTableName())
            {
                this.ResolveDestinationTableName();
            }

            this.ValidateDestinationTableName();
            this.ValidateTransactionExclusive();
            // The parallel check differs by transaction ownership: an internal transaction checks
            // operation parallelism, an external one checks parallelism against that transaction.
            if (this.UsesInternalTransaction())
            {
                this.ValidateByOperationParallel();
            }
            else
            {
                this.ValidateExternalTransactionParallel();
            }

            this.ValidateConnectionPresent();
            this.ValidateExclusiveConnection();
            if (this.cuk())
            {
                this.ValidateDynamicConnection();
            }

            if (this.cum())
            {
                this.ValidateConnectionName();
                this.cup();
                if (this.cun())
                {
                    this.DetectProviderFromConfig();
                }
            }

            if (this.cul())
            {
                this.ValidateConnectionOpen();
            }

            if (!this.cuo())
            {
                if (this.cuj())
                {
                    this.TryOpenSqlServer();
                }
                else
                {
                    this.ResolveProvider2();
                }
            }

            this.InitializeProviderOperation();
            this.ApplyNameResolution();
            // The schema key is loaded first because the cache lookup and the cache store both
            // depend on it.
            this.LoadSchemaTableKey();
            // On a cache miss the freshly loaded schema is stored so later operations on the same
            // key can reuse it.
            if (this.ResolveCachedSchema())
            {
                this.GetCachedSchemaTable();
            }
            else
            {
                this.LoadSchemaTable();
                this.CacheSchemaTable();
            }

            this.cqv();
            this.cqy();
            if (this.cqt())
            {
                if (this.cqf())
                {
                    this.cqm();
                }

                if (this.cqg())
                {
                    this.cqn();
                }

                if (this.HasExpressionMappings())
                {
                    this.ResolveMappingsByAttribute();
                }

                if (this.HasNameMappings())
                {
                    this.ResolveMappingsByName();
                }
            }

            if (this.cnz())
            {
                this.ValidateColumnInput();
            }

            if (this.cob())
            {
                this.ResolvePrimaryKeys();
            }

            this.cqr();
            this.cqd();
            this.cqc();
            if (!this.HasMappings())
            {
                if (this.IsByNameMapping())
                {
                    this.MapColumnsByName();
                }
            }

            // The matching result is kept only in a local, so primary key validation below runs
            // whether or not the columns matched.
            if (this.ShouldSelectIdentity())
            {
                if (!this.HasOutputColumns())
                {
                    bool fiu;
                    if (!this.MatchPrimaryKeys())
                    {
                        fiu = this.MarkMatchedColumns();
                    }
                    else
                    {
                        fiu = true;
                    }
                }

                this.ValidatePrimaryKeys();
                // When the bulk update cannot proceed the method returns here, so the batch
                // settings, the OnPreparing, OnExecuting and OnCompleted events and the audit
                // collection are all skipped.
                if (!this.CanBulkUpdate())
                {
                    return;
                }
            }

            this.crb();
            this.crd();
            // A zero batch size means the default of 10000 rows per batch; any other value is used
            // as given.
            this.Context.gzd = this.BatchSize2 == 0 ? 10000 : this.BatchSize2;
            // A zero timeout falls back to the connection's own timeout, or 15 seconds when no
            // connection is set; for example, BatchTimeoutValue 0 with ConnectionTimeout 30 gives
            // 30.
            this.Context.gze = this.BatchTimeoutValue == 0 ? this.Connection2 != null ? this.Connection2.ConnectionTimeout : 15 : this.BatchTimeoutValue;
            // NoTimeout overrides any computed timeout, since zero is passed on as the batch
            // timeout value.
            if (this.NoTimeout)
            {
                this.Context.gze = 0;
            }

            if (this.OnPreparing != null)
            {
                this.OnPreparing(this);
            }

            System.Collections.Generic.List<BulkOperationContext> fcz = this.ProviderOperationInstance.GetSubsetItems();
            this.ProviderOperationInstance.SetSubsetItems(fcz);
            // Audit entries are replaced unless appending is requested and a list already exists,
            // so a null list is created even in append mode.
            if (this.can)
            {
                if (!this.AuditAppend || this.AuditEntries == null)
                {
                    this.AuditEntries = System.Linq.Enumerable.ToList(this.AuditBag);
                }
                else
                {
                    this.AuditEntries.AddRange(System.Linq.Enumerable.ToList(this.AuditBag));
                }
            }

            // The check is on OnExecuting, but the callback invoked is BulkOperationExecuted.
            if (this.OnExecuting != null)
            {
                this.BulkOperationExecuted(this);
            }

            if (this.OnCompleted != null)
            {
                this.OnCompleted(this);
            }
        }

        /// <summary>
        /// The connection must be set before anything else, because provider detection depends on
        /// it.
        /// </summary>
        internal ProviderType ResolveProvider()
        {
            if (this.Connection2 == null)
            {
                throw new System.Exception("Yo oublie pas de set la connection seul truc utile pour check une connection xD");
            }

            this.InitializeMappingContext();
            this.PrepareTemporaryTable();
            // A provider still at its default value after detection is treated as undetected.
            if (this.Provider == default(ProviderType))
            {
                throw new System.Exception("Oops! We’re unable to correctly detect your provider. Please contact us with a minimal reproducible example.");
            }

            return this.Provider;
        }

        /// <summary>
        /// Detection is skipped when the check returns true; otherwise the SQL Server path returns
        /// before the general resolver runs, so only one of them is tried.
        /// </summary>
        internal void PrepareTemporaryTable()
        {
            if (!this.cuo())
            {
                if (this.cuj())
                {
                    this.TryOpenSqlServer();
                    return;
                }

                this.ResolveProvider2();
                return;
            }
        }

        private bool ShouldSkipEmptyRows()
        {
            // An empty source is skipped except for Synchronize, where the empty set still drives
            // the operation.
            return this.Context.gzc.Count == 0 && this.Action != BulkOperationActionType.Synchronize;
        }

        private bool IsEnumerableDataSource()
        {
            int fco;
            if (this.Context.gzc.ilq)
            {
                fco = 0;
            }
            else
            {
                fco = 1;
            }

            // This is true only for a source that is not already an in-memory list and is an
            // IEnumerable of object.
            return fco == 0 && this.Source is IEnumerable<object>;
        }

        private bool IsInMemoryList()
        {
            return this.Context.gzc.ilq;
        }

        private bool IsNotCancelled()
        {
            return !this.IsCancelled;
        }

        /// <summary>
        /// The whole enumerable is materialised into a list, so large sources are held fully in
        /// memory.
        /// </summary>
        private void ConvertToMemorySource()
        {
            bool ild = false;
            System.Exception dof = null;
            try
            {
                // DataRow sequences are checked first, so they are not treated as plain object
                // lists.
                if (this.Source is System.Collections.Generic.IEnumerable<System.Data.DataRow>)
                {
                    this.Context.gzc = AccessorIterator.FromDataRows(System.Linq.Enumerable.ToList((System.Collections.Generic.IEnumerable<System.Data.DataRow>)this.Source));
                }
                else
                {
                    if (this.Source is System.Collections.Generic.IEnumerable<object>)
                    {
                        this.Context.gzc = AccessorIterator.FromList<System.Object>(System.Linq.Enumerable.ToList((System.Collections.Generic.IEnumerable<System.Object>)this.Source));
                    }
                    else
                    {
                        throw new System.Exception("Unsupported DataSource Type. The DataSource cannot be converted to a Memory DataSource.");
                    }
                }

                ild = true;
            }
            catch (System.Exception _Exception)
            {
                dof = _Exception;
            }

            // Any failure, including the unsupported type case, is rethrown wrapped with the
            // original as the inner exception.
            if (!ild)
            {
                throw new System.Exception("An error occured while converting the IEnumerable DataSource to a List. Enumerable are not supported yet unless it can be converted to a list. See the inner exception for details.", dof);
            }
        }

        /// <summary>
        /// A reader is fully loaded into a DataTable, which consumes it, so it cannot be read again
        /// by the caller.
        /// </summary>
        private void ConvertReaderToMemorySource()
        {
            bool ild = false;
            System.Exception dof = null;
            try
            {
                if (this.Source is System.Data.IDataReader)
                {
                    System.Data.DataTable fbi = new DataTable();
                    fbi.Load((System.Data.IDataReader)this.Source);
                    this.Context.gzc = new DataTableCursor(fbi);
                }
                else
                {
                    if (this.Source is System.Collections.Generic.IEnumerable<System.Data.DataRow>)
                    {
                        this.Context.gzc = AccessorIterator.FromDataRows(System.Linq.Enumerable.ToList((System.Collections.Generic.IEnumerable<System.Data.DataRow>)this.Source));
                    }
                    else
                    {
                        // This branch accepts the non-generic IEnumerable but casts to IEnumerable
                        // of object, so a sequence of value types fails the cast and reaches the
                        // wrapped exception below.
                        if (this.Source is System.Collections.IEnumerable)
                        {
                            this.Context.gzc = AccessorIterator.FromList<System.Object>(System.Linq.Enumerable.ToList((System.Collections.Generic.IEnumerable<System.Object>)this.Source));
                        }
                        else
                        {
                            throw new System.Exception("Unsupported DataSource Type. The DataSource cannot be converted to a Memory DataSource.");
                        }
                    }
                }

                ild = true;
            }
            catch (System.Exception _Exception)
            {
                dof = _Exception;
            }

            if (!ild)
            {
                // This message says a memory source is required for parallel operation or a
                // limited temporary table size.
                throw new System.Exception("An error occured while converting the DataSource to a Memory DataSource. A Memory DataSource is required when using parallel operation or limiting the temporary table size. See the inner exception for details.", dof);
            }
        }

        private bool HasMappings()
        {
            return this.Context.han.Count > 0;
        }

        private bool IsByIndexerNameMapping()
        {
            return this.ColumnMapping == AutoMapType.ByIndexerName;
        }

        private bool IsByNameMapping()
        {
            return this.ColumnMapping == AutoMapType.ByName;
        }

        private bool IsByOrdinalMapping()
        {
            return this.ColumnMapping == AutoMapType.ByOrdinal;
        }
    }
}
