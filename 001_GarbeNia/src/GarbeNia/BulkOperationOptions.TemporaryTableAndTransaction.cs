/*
 * Records temporary-table, transaction, retry and mapping-validation settings on an options object
 * so they can later be replayed onto a BulkOperation. Each public setter does two things: it
 * stores the value in a backing field that the getter returns, and it appends a closure to
 * Callbacks that will assign the same value to an operation. InvokeConfiguration runs those
 * closures in the order they were added, then installs ApplyFinalization as the operation's
 * completion hook, which hands the finished operation to LoadFromOperation. The fields further
 * down hold per-instance defaults. Each nested sealed class holds one value and has one method
 * that copies that value onto an operation, in the same one-argument shape that the Callbacks
 * entries are invoked with.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Reflection;

namespace GarbeNia
{
    public partial class BulkOperationOptions : IDisposable
    {
        /// <summary>
        /// Backing field for TemporaryTableSchemaName; it is null until the setter runs, and the
        /// getter returns it without consulting any operation.
        /// </summary>
        private string temporaryTableSchemaName;

        /// <summary>
        /// Specify temporary table schema for BulkCopyTemporary.
        /// </summary>
        public string TemporaryTableSchemaName
        {
            get { return temporaryTableSchemaName; }
            set
            {
                // The closure captures this call's value, so a later assignment does not change
                // it. Setting the property twice, first to "a" and then to "b", leaves two
                // entries; when they are replayed in order the operation ends with "b", which
                // matches what the getter returns.
                Callbacks.Add(operation =>
                {
                    operation.TemporaryTableSchemaName = value;
                });
                // The field is written after the callback is queued, but both writes happen in the
                // same call, so the getter and the replayed operation agree once the setter
                // returns.
                temporaryTableSchemaName = value;
            }
        }

        /// <summary>
        /// Indicate that a TemporaryTable is a permanent table.
        /// </summary>
        public bool UsePermanentTable
        {
            get { return UsePermanentTableValue; }
            set
            {
                // This setter follows the same pattern as the others in this file: it queues an
                // assignment for the operation and keeps a local copy for the getter. Toggling the
                // value true then false queues both entries, and replay leaves the operation at
                // false.
                Callbacks.Add(operation =>
                {
                    operation.UsePermanentTable = value;
                });
                UsePermanentTableValue = value;
            }
        }

        /// <summary>
        /// Determines whether the bulk operation will use the same temporary table name.
        /// </summary>
        public bool TemporaryTableUseSameName
        {
            get { return TemporaryTableUseSameNameValue; }
            set
            {
                Callbacks.Add(operation =>
                {
                    operation.TemporaryTableUseSameName = value;
                });
                TemporaryTableUseSameNameValue = value;
            }
        }

        /// <summary>
        /// Gets or sets the name of the temporary table.
        /// </summary>
        public string TemporaryTableName
        {
            get { return TemporaryTableNameValue; }
            set
            {
                // The name is passed through unchanged, so null or an empty string reaches the
                // operation exactly as it was given.
                Callbacks.Add(operation =>
                {
                    operation.TemporaryTableName = value;
                });
                TemporaryTableNameValue = value;
            }
        }

        /// <summary>
        /// Create a temporary table used for the bulk operation.
        /// </summary>
        public bool TemporaryTableCreate
        {
            get { return TemporaryTableCreateValue; }
            set
            {
                Callbacks.Add(operation =>
                {
                    operation.TemporaryTableCreate = value;
                });
                TemporaryTableCreateValue = value;
            }
        }

        /// <summary>
        /// Create a temporary table used for the bulk operation and drop it once the bulk operation is done.
        /// </summary>
        public bool TemporaryTableCreateAndDrop
        {
            get { return TemporaryTableCreateAndDropValue; }
            set
            {
                // This flag is queued separately from TemporaryTableCreate and
                // TemporaryTablePersist; nothing here keeps the three consistent with each other,
                // so each one replays whatever value was last assigned to it.
                Callbacks.Add(operation =>
                {
                    operation.TemporaryTableCreateAndDrop = value;
                });
                TemporaryTableCreateAndDropValue = value;
            }
        }

        /// <summary>
        /// Create a temporary table used for the bulk operation without the drop.
        /// </summary>
        public bool TemporaryTablePersist
        {
            get { return TemporaryTablePersistValue; }
            set
            {
                Callbacks.Add(operation =>
                {
                    operation.TemporaryTablePersist = value;
                });
                TemporaryTablePersistValue = value;
            }
        }

        /// <summary>
        /// Create a real temporary table used for the bulk operation.
        /// </summary>
        public bool TemporaryTableIsMemory
        {
            get { return TemporaryTableIsMemoryValue; }
            set
            {
                Callbacks.Add(operation =>
                {
                    operation.TemporaryTableIsMemory = value;
                });
                TemporaryTableIsMemoryValue = value;
            }
        }

        /// <summary>
        /// Gets or sets Transaction.
        /// </summary>
        public DbTransaction Transaction
        {
            // The getter returns the stored DbTransaction reference, not the operation's, so it
            // reflects only what was assigned through this options object.
            get { return ActiveTransaction; }
            set
            {
                // Only the reference is handed to the operation, so the operation and this options
                // object share the same transaction instance.
                Callbacks.Add(operation =>
                {
                    operation.Transaction = value;
                });
                ActiveTransaction = value;
            }
        }

        /// <summary>
        /// Gets or sets internal transaction mode.
        /// </summary>
        public InternalTransactionType InternalTransaction
        {
            get { return TransactionMode; }
            // The getter reads TransactionMode, which is the field the setter writes, so reading
            // back returns the last InternalTransactionType that was assigned.
            set
            {
                Callbacks.Add(operation =>
                {
                    operation.InternalTransaction = value;
                });
                TransactionMode = value;
            }
        }

        /// <summary>
        /// Gets or sets Retry Count.
        /// </summary>
        public int RetryCount
        {
            get { return RetryCountValue; }
            set
            {
                // No range check is made, so zero or negative counts are queued and stored as
                // given, and any interpretation is left to the operation.
                Callbacks.Add(operation =>
                {
                    operation.RetryCount = value;
                });
                RetryCountValue = value;
            }
        }

        /// <summary>
        /// Gets or sets Retry Interval.
        /// </summary>
        public TimeSpan RetryInterval
        {
            get { return RetryIntervalValue; }
            set
            {
                // The TimeSpan is queued as given, including TimeSpan.Zero or a negative interval.
                Callbacks.Add(operation =>
                {
                    operation.RetryInterval = value;
                });
                RetryIntervalValue = value;
            }
        }

        /// <summary>
        /// Gets or sets unsafe mode.
        /// </summary>
        public bool UnsafeMode
        {
            get { return UnsafeModeValue; }
            set
            {
                Callbacks.Add(operation =>
                {
                    operation.UnsafeMode = value;
                });
                UnsafeModeValue = value;
            }
        }

        /// <summary>
        /// Determine if the source instance must be always mapped to the destination.
        /// </summary>
        public bool ValidateAllSourceMapped
        {
            get { return ValidateAllSourceMappedValue; }
            set
            {
                // This setter and ValidateAllDestinationMapped below are independent flags, and
                // each replays only its own value onto the operation.
                Callbacks.Add(operation =>
                {
                    operation.ValidateAllSourceMapped = value;
                });
                ValidateAllSourceMappedValue = value;
            }
        }

        /// <summary>
        /// Determine if the destination must be always mapped to the source.
        /// </summary>
        public bool ValidateAllDestinationMapped
        {
            get { return ValidateAllDestinationMappedValue; }
            set
            {
                Callbacks.Add(operation =>
                {
                    operation.ValidateAllDestinationMapped = value;
                });
                ValidateAllDestinationMappedValue = value;
            }
        }

        /// <summary>
        /// These fields hold defaults for this instance and are not queued as callbacks here, so
        /// they reach an operation only through code that reads them directly.
        /// </summary>
        internal bool UseInternalTransactionValue = true;
        /// <summary>
        /// The list starts empty for each options instance, and entries must accept a
        /// BulkOperation.
        /// </summary>
        private List<Action<BulkOperation>> PostProcessors = new List<Action<BulkOperation>>();
        /// <summary>
        /// Default of 25 for this instance until something assigns a different value.
        /// </summary>
        internal int CombineMaxCommandValue = 25;
        internal List<ColumnMapping> columnMappings = new List<ColumnMapping>();
        internal DefaultValueResolutionType defaultValueResolution = DefaultValueResolutionType.None;
        internal bool AutoMapOutputDirectionValue = true;
        /// <summary>
        /// Key sets collapse duplicates, so adding the same accessor twice leaves one entry, with
        /// equality decided by PropertyAccessor's own Equals and GetHashCode.
        /// </summary>
        private HashSet<PropertyAccessor> primaryKeys = new HashSet<PropertyAccessor>();
        private HashSet<PropertyAccessor> foreignKeys = new HashSet<PropertyAccessor>();
        private HashSet<PropertyAccessor> alternateKeys = new HashSet<PropertyAccessor>();
        /// <summary>
        /// These sets use the default string comparer, which is ordinal and case-sensitive, so
        /// "Name" and "name" are kept as two separate entries.
        /// </summary>
        private HashSet<string> columnNames = new HashSet<string>();
        private HashSet<string> excludedColumns = new HashSet<string>();
        private HashSet<string> includedColumns = new HashSet<string>();
        internal bool acceptAllChanges = true;
        internal bool concurrencyDisabled = true;
        /// <summary>
        /// Default of 100000 for this instance.
        /// </summary>
        internal int StreamSizeValue = 100000;
        internal int BatchByTaskCount = 1;
        /// <summary>
        /// A ResultInfo object is created for each options instance, so separate options objects
        /// never share one by default.
        /// </summary>
        internal ResultInfo ResultInfoStore = new ResultInfo();
        /// <summary>
        /// Default of 11 for this instance.
        /// </summary>
        internal int TemporaryTableMinRecordValue = 11;
        internal bool TemporaryTableUseTableLockValue = true;

        /// <summary>
        /// Bulk options, available for all bulk operations.
        /// </summary>
        public BulkOperationOptions()
        {
        }

        /// <summary>
        /// Replays every queued setting onto the operation in insertion order, so for a property
        /// that was set more than once the last assignment wins. An options object with no setters
        /// called leaves the operation untouched apart from the completion hook.
        /// </summary>
        void InvokeConfiguration(BulkOperation operation)
        {
            // The loop enumerates Callbacks directly, so a callback must not add to Callbacks,
            // because changing a List while it is being enumerated throws.
            foreach (var callback in Callbacks)
            {
                callback(operation);
            }

            // The hook is assigned after the loop, so any CompletedCallback set by a replayed
            // callback is replaced here. Assigning it replaces any previous hook rather than
            // chaining onto it.
            operation.CompletedCallback = ApplyFinalization;
        }

        /// <summary>
        /// This is the completion hook installed by InvokeConfiguration; it matches the
        /// operation-taking delegate shape and just forwards the operation.
        /// </summary>
        void ApplyFinalization(BulkOperation operation)
        {
            LoadFromOperation(operation);
        }

        /// <summary>
        /// This is the first of many single-value holders. Each one stores a value in a public
        /// field, and its Apply method assigns that field to the matching BulkOperation property
        /// when it is called.
        /// </summary>
        private sealed class OracleUpdateHintState
        {
            public string UpdateTableHintSql;

            /// <summary>
            /// The field is read when this method runs, not when the object is created, so changing
            /// UpdateTableHintSql afterwards changes what is applied.
            /// </summary>
            internal void ApplyUpdateTableHintSql(BulkOperation operation)
            {
                operation.OracleUpdateTableHintSql = UpdateTableHintSql;
            }
        }

        /// <summary>
        /// The same pattern as above, targeting OracleDeleteTableHintSql; a null string is assigned
        /// unchanged.
        /// </summary>
        private sealed class DeleteTableHintCapture
        {
            public string DeleteTableHintSql;

            internal void ApplyDeleteTableHintSql(BulkOperation operation)
            {
                operation.OracleDeleteTableHintSql = DeleteTableHintSql;
            }
        }

        private sealed class MergeInsertTableHintCapture
        {
            public string MergeInsertTableHintSql;

            internal void ApplyMergeInsertTableHintSql(BulkOperation operation)
            {
                operation.OracleMergeInsertTableHintSql = MergeInsertTableHintSql;
            }
        }

        private sealed class MergeUpdateTableHintCapture
        {
            public string MergeUpdateTableHintSql;

            internal void ApplyMergeUpdateTableHintSql(BulkOperation operation)
            {
                operation.OracleMergeUpdateTableHintSql = MergeUpdateTableHintSql;
            }
        }

        private sealed class ForceSelectOutputCapture
        {
            public bool ForceSelectOutputValue;

            internal void ApplyForceSelectOutput(BulkOperation operation)
            {
                operation.ForceSelectOutput = ForceSelectOutputValue;
            }
        }

        /// <summary>
        /// These holders take plain ints; any value, including zero or negative numbers, is copied
        /// onto the operation without checks.
        /// </summary>
        private sealed class BatchByTaskState
        {
            public int ParallelBatchByTaskValue;

            internal void ApplyParallelBatchByTask(BulkOperation operation)
            {
                operation.ParallelBatchByTask = ParallelBatchByTaskValue;
            }
        }

        private sealed class MinBatchState
        {
            public int ParallelMinBatchValue;

            internal void ApplyParallelMinBatch(BulkOperation operation)
            {
                operation.ParallelMinBatch = ParallelMinBatchValue;
            }
        }

        private sealed class MinRecordState
        {
            public int ParallelMinRecordValue;

            internal void ApplyParallelMinRecord(BulkOperation operation)
            {
                operation.ParallelMinRecord = ParallelMinRecordValue;
            }
        }

        /// <summary>
        /// A bool holder; the default field value false is applied if nothing was assigned before
        /// the method runs.
        /// </summary>
        private sealed class ParallelState
        {
            public bool UseParallelValue;

            internal void ApplyUseParallel(BulkOperation operation)
            {
                operation.UseParallel = UseParallelValue;
            }
        }

        private sealed class OverridingState
        {
            public bool PostgreSqlOverridingSystemValue;

            internal void ApplyPostgreSqlOverridingSystemValue(BulkOperation operation)
            {
                operation.UsePostgreSqlInsertOverridingSystemValue = PostgreSqlOverridingSystemValue;
            }
        }

        private sealed class MergeUpdateState
        {
            public bool PostgreMergeConflictUpdate;

            internal void ApplyPostgreMergeConflictUpdate(BulkOperation operation)
            {
                operation.UsePostgreOnMergeSqlInsertOnConflictDoUpdate = PostgreMergeConflictUpdate;
            }
        }

        private sealed class OverridingUserValueState
        {
            public bool PostgreSqlOverridingUserValue;

            internal void ApplyPostgreSqlOverridingUserValue(BulkOperation operation)
            {
                operation.UsePostgreSqlInsertOverridingUserValue = PostgreSqlOverridingUserValue;
            }
        }

        /// <summary>
        /// A default TimeSpan field is TimeSpan.Zero, and that is what gets copied if the field was
        /// never set.
        /// </summary>
        private sealed class BinaryImportTimeoutState
        {
            public TimeSpan PostgreSqlBinaryImportTimeoutValue;

            internal void ApplyPostgreSqlBinaryImportTimeout(BulkOperation operation)
            {
                operation.PostgreSqlBinaryImportTimeout = PostgreSqlBinaryImportTimeoutValue;
            }
        }

        private sealed class ConflictDoNothingState
        {
            public bool PostgreSqlConflictDoNothing;

            internal void ApplyPostgreSqlConflictDoNothing(BulkOperation operation)
            {
                operation.UsePostgreSqlInsertOnConflictDoNothing = PostgreSqlConflictDoNothing;
            }
        }

        private sealed class PostgreSqlTimeZoneCapture
        {
            public bool PostgreSqlTimeZone;

            internal void ApplyPostgreSqlTimeZone(BulkOperation operation)
            {
                operation.UsePostgreSqlTimeZone = PostgreSqlTimeZone;
            }
        }

        private sealed class PostgreSqlIdentityCastCapture
        {
            public bool DisablePostgreSqlIdentityCast;

            internal void ApplyDisablePostgreSqlIdentityCast(BulkOperation operation)
            {
                operation.DisablePostgreSqlSpecializedCastForIdentity = DisablePostgreSqlIdentityCast;
            }
        }

        private sealed class InformationSchemaState
        {
            public bool PostgreSqlInformationSchema2;

            internal void ApplyPostgreSqlInformationSchema2(BulkOperation operation)
            {
                operation.UsePostgreSqlGetInformationSchema2 = PostgreSqlInformationSchema2;
            }
        }

        private sealed class PostgreSqlUnprepareCapture
        {
            public bool PostgreSqlUnprepare;

            internal void ApplyPostgreSqlUnprepare(BulkOperation operation)
            {
                operation.UsePostgreSqlUnprepare = PostgreSqlUnprepare;
            }
        }

        private sealed class AllowDuplicateKeysCapture
        {
            public bool AllowDuplicateKeysValue;

            internal void ApplyAllowDuplicateKeys(BulkOperation operation)
            {
                operation.AllowDuplicateKeys = AllowDuplicateKeysValue;
            }
        }

        private sealed class AllowUpdatePrimaryKeysCapture
        {
            public bool AllowUpdatePrimaryKeysValue;

            internal void ApplyAllowUpdatePrimaryKeys(BulkOperation operation)
            {
                operation.AllowUpdatePrimaryKeys = AllowUpdatePrimaryKeysValue;
            }
        }

        private sealed class InsertIfNotExistsCapture
        {
            public bool InsertIfNotExistsValue;

            internal void ApplyInsertIfNotExists(BulkOperation operation)
            {
                operation.InsertIfNotExists = InsertIfNotExistsValue;
            }
        }

        private sealed class PrimaryKeyNullCheckCapture
        {
            public bool DisablePrimaryKeyNullCheckValue;

            internal void ApplyDisablePrimaryKeyNullCheck(BulkOperation operation)
            {
                operation.DisablePrimaryKeyNullCheck = DisablePrimaryKeyNullCheckValue;
            }
        }

        /// <summary>
        /// This holder carries the ProviderType to the operation, and an unassigned field copies
        /// the enum's default value.
        /// </summary>
        private sealed class ProviderCapture
        {
            public ProviderType ProviderValue;

            internal void ApplyProvider(BulkOperation operation)
            {
                operation.Provider = ProviderValue;
            }
        }

        /// <summary>
        /// This copies an Assembly reference onto the operation, and a null value is assigned as
        /// null.
        /// </summary>
        private sealed class ProviderAssemblyCapture
        {
            public Assembly ProviderAssemblyValue;

            internal void ApplyProviderAssembly(BulkOperation operation)
            {
                operation.ProviderAssembly = ProviderAssemblyValue;
            }
        }

        private sealed class ResolutionCapture
        {
            public ResolutionType ResolutionValue;

            internal void ApplyResolution(BulkOperation operation)
            {
                operation.Resolution = ResolutionValue;
            }
        }

        private sealed class ForceTriggerResolutionCapture
        {
            public bool ForceTriggerResolutionValue;

            internal void ApplyForceTriggerResolution(BulkOperation operation)
            {
                operation.ForceTriggerResolution = ForceTriggerResolutionValue;
            }
        }

        private sealed class InformationSchemaCacheCapture
        {
            public bool DisableInformationSchemaCacheValue;

            internal void ApplyDisableInformationSchemaCache(BulkOperation operation)
            {
                operation.DisableInformationSchemaCache = DisableInformationSchemaCacheValue;
            }
        }

        /// <summary>
        /// This copies the ResultInfo reference itself, so the operation and the holder point to
        /// the same object.
        /// </summary>
        private sealed class ResultInfoCapture
        {
            public ResultInfo ResultInfoValue;

            internal void ApplyResultInfo(BulkOperation operation)
            {
                operation.ResultInfo = ResultInfoValue;
            }
        }

        /// <summary>
        /// This assigns RowsAffected on the operation, overwriting whatever count it held before.
        /// </summary>
        private sealed class RowsAffectedCapture
        {
            public int RowsAffectedValue;

            internal void ApplyRowsAffected(BulkOperation operation)
            {
                operation.RowsAffected = RowsAffectedValue;
            }
        }

        private sealed class UseRowsAffectedCapture
        {
            public bool UseRowsAffectedValue;

            internal void ApplyUseRowsAffected(BulkOperation operation)
            {
                operation.UseRowsAffected = UseRowsAffectedValue;
            }
        }

        private sealed class NoDuplicateKeyState
        {
            public bool ValidateNoDuplicateKeyValue;

            internal void ApplyValidateNoDuplicateKey(BulkOperation operation)
            {
                operation.ValidateNoDuplicateKey = ValidateNoDuplicateKeyValue;
            }
        }

        private sealed class ClusteredIndexState
        {
            public bool DisableTemporaryTableClusteredIndexValue;

            internal void ApplyDisableTemporaryTableClusteredIndex(BulkOperation operation)
            {
                operation.DisableTemporaryTableClusteredIndex = DisableTemporaryTableClusteredIndexValue;
            }
        }

        private sealed class TemporaryTableAppendSqlCapture
        {
            public string TemporaryTableAppendSqlValue;

            internal void ApplyTemporaryTableAppendSql(BulkOperation operation)
            {
                operation.TemporaryTableAppendSql = TemporaryTableAppendSqlValue;
            }
        }

        private sealed class DisableSqlBulkCopyDirectState
        {
            public bool DisableSqlBulkCopyDirectValue;

            internal void ApplyDisableSqlBulkCopyDirect(BulkOperation operation)
            {
                operation.DisableSqlBulkCopyDirect = DisableSqlBulkCopyDirectValue;
            }
        }

        private sealed class ForceOutputUnmodifiedState
        {
            public bool ForceOutputFromUnmodifiedRowValue;

            internal void ApplyForceOutputFromUnmodifiedRow(BulkOperation operation)
            {
                operation.ForceOutputFromUnmodifiedRow = ForceOutputFromUnmodifiedRowValue;
            }
        }

        private sealed partial class AutoTruncateSetter
        {
            /// <summary>
            /// The nullable bool keeps three distinct states, and null is passed through as null
            /// rather than being turned into false.
            /// </summary>
            public bool? AutoTruncateValue;

            /// <summary>
            /// Unlike the other holders, this method is named just Apply, and it assigns the
            /// nullable value directly to AutoTruncate.
            /// </summary>
            internal void Apply(BulkOperation operation)
            {
                operation.AutoTruncate = AutoTruncateValue;
            }
        }
    }
}
