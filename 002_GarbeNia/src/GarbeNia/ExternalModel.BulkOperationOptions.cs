/*
 * Holds settings for a bulk operation and records each one so it can be applied later to a
 * BulkOperation. Every public property setter writes its backing field and appends a lambda that
 * assigns the same value to the same-named property on the operation. InvokeConfigurationActions
 * then runs the recorded lambdas against a given operation in the order they were added. The
 * internal fields declared after the properties only carry initial values and record no action, so
 * replay does not copy them to the operation.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using IsolationLevel = System.Data.IsolationLevel;

namespace GarbeNia
{
    // PUBLIC PROPERTIES
    public partial class BulkOperationOptions : IDisposable
    {
        internal InternalTransactionType internalTransactionKind;
        internal int retryAttempts;
        internal TimeSpan retryDelay;
        internal bool temporaryTableCreateAndDropFlag;
        internal bool temporaryTableCreateFlag;
        internal bool temporaryTableIsMemoryFlag;
        internal bool temporaryTablePersistFlag;
        internal DbTransaction transactionHandle;
        internal IsolationLevel? transactionIsolation;
        internal bool unsafeModeEnabled;
        internal bool validateDestinationMapped;
        internal bool validateSourceMapped;

        /// <summary>
        /// Like every property in this class, the setter updates the backing field, so the getter
        /// reflects the change at once. It also queues a lambda that captures the assigned value
        /// and later sets this property on a BulkOperation.
        /// </summary>
        public bool TemporaryTableCreate
        {
            get
            {
                return this.temporaryTableCreateFlag;
            }
            set
            {
                this.temporaryTableCreateFlag = value;
                // Every assignment appends another action, even if the same value is set again.
                // Setting true and then false queues two actions, and replay runs both in that
                // order, so the operation ends with false.
                this.BulkOperationActions.Add(o => o.TemporaryTableCreate = value);
            }
        }

        public bool TemporaryTableCreateAndDrop
        {
            get
            {
                return this.temporaryTableCreateAndDropFlag;
            }
            set
            {
                this.temporaryTableCreateAndDropFlag = value;
                this.BulkOperationActions.Add(o => o.TemporaryTableCreateAndDrop = value);
            }
        }

        public bool TemporaryTablePersist
        {
            get
            {
                return this.temporaryTablePersistFlag;
            }
            set
            {
                this.temporaryTablePersistFlag = value;
                this.BulkOperationActions.Add(o => o.TemporaryTablePersist = value);
            }
        }

        public bool TemporaryTableIsMemory
        {
            get
            {
                return this.temporaryTableIsMemoryFlag;
            }
            set
            {
                this.temporaryTableIsMemoryFlag = value;
                this.BulkOperationActions.Add(o => o.TemporaryTableIsMemory = value);
            }
        }

        /// <summary>
        /// DbTransaction is a class, so the field and the queued lambda both hold a reference to
        /// the same transaction object. Replay passes that same object to the operation, not a
        /// copy.
        /// </summary>
        public DbTransaction Transaction
        {
            get
            {
                return this.transactionHandle;
            }
            set
            {
                this.transactionHandle = value;
                this.BulkOperationActions.Add(o => o.Transaction = value);
            }
        }

        public InternalTransactionType InternalTransaction
        {
            get
            {
                return this.internalTransactionKind;
            }
            set
            {
                this.internalTransactionKind = value;
                this.BulkOperationActions.Add(o => o.InternalTransaction = value);
            }
        }

        /// <summary>
        /// The type is nullable, so assigning null is recorded and replayed like any other value.
        /// Replay then sets the operation's isolation level to null.
        /// </summary>
        public IsolationLevel? TransactionIsolationLevel
        {
            get
            {
                return this.transactionIsolation;
            }
            set
            {
                this.transactionIsolation = value;
                this.BulkOperationActions.Add(o => o.TransactionIsolationLevel = value);
            }
        }

        /// <summary>
        /// No range check is made here. A negative or zero count is stored and replayed to the
        /// operation exactly as given.
        /// </summary>
        public int RetryCount
        {
            get
            {
                return this.retryAttempts;
            }
            set
            {
                this.retryAttempts = value;
                this.BulkOperationActions.Add(o => o.RetryCount = value);
            }
        }

        public TimeSpan RetryInterval
        {
            get
            {
                return this.retryDelay;
            }
            set
            {
                this.retryDelay = value;
                this.BulkOperationActions.Add(o => o.RetryInterval = value);
            }
        }

        public bool UnsafeMode
        {
            get
            {
                return this.unsafeModeEnabled;
            }
            set
            {
                this.unsafeModeEnabled = value;
                this.BulkOperationActions.Add(o => o.UnsafeMode = value);
            }
        }

        public bool ValidateAllSourceMapped
        {
            get
            {
                return this.validateSourceMapped;
            }
            set
            {
                this.validateSourceMapped = value;
                this.BulkOperationActions.Add(o => o.ValidateAllSourceMapped = value);
            }
        }

        public bool ValidateAllDestinationMapped
        {
            get
            {
                return this.validateDestinationMapped;
            }
            set
            {
                this.validateDestinationMapped = value;
                this.BulkOperationActions.Add(o => o.ValidateAllDestinationMapped = value);
            }
        }

        /// <summary>
        /// Fields from here on have initializers only and no recording lambda. Changing them does
        /// not reach an operation through InvokeConfigurationActions.
        /// </summary>
        internal bool enableDefaults = true;

        internal DefaultValueResolutionType defaultValueResolution = DefaultValueResolutionType.None;

        private InternalOptions internalOptions = new InternalOptions();

        /// <summary>
        /// Each options instance creates its own mapping collection, so mappings added here are not
        /// shared with other instances.
        /// </summary>
        internal ColumnMappingCollection ColumnMappingList = new ColumnMappingCollection();

        internal int bulkBatchSize = 25;

        internal bool autoMapOutputDirection = true;

        internal int BatchPerTask = 1;
        internal ResultInfo ResultDetails = new ResultInfo();

        internal int TemporaryTableMinRecordValue = 11;

        internal bool TemporaryTableUseTableLockValue = true;

        /// <summary>
        /// The actions run in the order their setters were called, so for a property set more than
        /// once, the last assignment decides the operation's value. Calling this on two operations
        /// applies the same recorded settings to both.
        /// </summary>
        private void InvokeConfigurationActions(BulkOperation operation)
        {
            foreach (var action in BulkOperationActions)
            {
                action(operation);
            }
        }
    }
}
