namespace GarbeNia
{
    using System;
    using System.Collections.Generic;
    using System.Data;

    public partial class BulkOperationOptions : IDisposable
    {
        #region Properties

        internal bool UseInternalTransactionValue = true;


        /// <summary>
        /// Gets or sets the schema name of the temp table.
        /// </summary>
        /// <returns>Returns the schema name used by the temp table.</returns>
        public string TemporaryTableSchemaName
        {
            get { return this.TemporaryTableSchemaNameValue; }
            set
            {
                this.TemporaryTableSchemaNameValue = value;
                // Each assignment adds one more callback and never replaces an earlier one, so
                // setting this property twice records two actions. The backing field and the
                // replayed action both take the same value.
                this.ActionCallbacks.Add(i => i.TemporaryTableSchemaName = value);
            }
        }


        /// <summary>
        /// Gets or sets the UsePermanentTable value. The default is false.
        /// </summary>
        /// <returns>Returns the UsePermanentTable value to use the storage instead of temporary table.</returns>
        public bool UsePermanentTable
        {
            get { return this.PermanentTableFlag; }
            set
            {
                this.PermanentTableFlag = value;
                this.ActionCallbacks.Add(i => i.UsePermanentTable = value);
            }
        }


        /// <summary>
        /// Gets or sets the TemporaryTableUseSameName value. The default is false.
        /// </summary>
        /// <returns>Returns the TemporaryTableUseSameName value to use the same name of the original table for the temporary table.</returns>
        public bool TemporaryTableUseSameName
        {
            get { return this.SameTableNameFlag; }
            set
            {
                this.SameTableNameFlag = value;
                this.ActionCallbacks.Add(i => i.TemporaryTableUseSameName = value);
            }
        }


        /// <summary>
        /// Gets or sets the name of the temp table.
        /// </summary>
        /// <returns>Returns the name used by the temp table rather than ##TemporaryDestinationOf[DestinationTable].
        /// This allows you to customize and to avoid name collision against an existing temporary table.</returns>
        public string TemporaryTableName
        {
            // The getter and setter use this backing field to store the temporary table name. Null
            // is recorded and replayed like any other value.
            get { return this.TemporaryTableNameValue; }
            set
            {
                this.TemporaryTableNameValue = value;
                this.ActionCallbacks.Add(i => i.TemporaryTableName = value);
            }
        }


        /// <summary>
        /// Gets or sets the TemporaryTableCreate value.
        /// </summary>
        /// <returns>Returns the TemporaryTableCreate value to create a new temporary (or permanent) table schema if it doesn't exist in the database.</returns>
        public bool TemporaryTableCreate
        {
            get { return this.CreateTempTableFlag; }
            set
            {
                this.CreateTempTableFlag = value;
                this.ActionCallbacks.Add(i => i.TemporaryTableCreate = value);
            }
        }


        /// <summary>
        /// Gets or sets the TemporaryTableCreateAndDrop value.
        /// </summary>
        /// <returns>Returns the TemporaryTableCreateAndDrop value to create the temporary (or permanent) table 
        /// and deleted on the dispose of the BulkOperation object.</returns>
        public bool TemporaryTableCreateAndDrop
        {
            get { return this.CreateAndDropFlag; }
            set
            {
                this.CreateAndDropFlag = value;
                this.ActionCallbacks.Add(i => i.TemporaryTableCreateAndDrop = value);
            }
        }


        /// <summary>
        /// Gets or sets the TemporaryTablePersist value.
        /// </summary>
        /// <returns>Returns the TemporaryTablePersist value to keep the table when the BulkOperation object is disposed.</returns>
        public bool TemporaryTablePersist
        {
            get { return this.PersistTempTable; }
            set
            {
                this.PersistTempTable = value;
                this.ActionCallbacks.Add(i => i.TemporaryTablePersist = value);
            }
        }


        /// <summary>
        /// Gets or sets the TemporaryTableIsMemory value. The default is false.
        /// </summary>
        /// <returns>Returns the TemporaryTableIsMemory value to use a memory optimized temporary table.</returns>
        public bool TemporaryTableIsMemory
        {
            // The backing field only stores this flag.
            get { return this.TemporaryTableIsMemoryValue; }
            set
            {
                this.TemporaryTableIsMemoryValue = value;
                this.ActionCallbacks.Add(i => i.TemporaryTableIsMemory = value);
            }
        }


        /// <summary>
        /// Gets or sets the Transaction object to use.
        /// </summary>
        /// <returns>Returns <see cref="System.Data.Common.DbTransaction">DbTransaction</see> class (SqlTransaction for example) of the actual transaction.</returns>
        public System.Data.Common.DbTransaction Transaction
        {
            // The getter returns the stored reference, and the setter records the same reference
            // to pass to the operation. These options do not create, commit or dispose the
            // transaction.
            get { return this.ActiveTransaction; }
            set
            {
                this.ActiveTransaction = value;
                this.ActionCallbacks.Add(i => i.Transaction = value);
            }
        }


        /// <summary>
        /// Gets or sets a value determining how the BulkCopy object must use the underlying transaction if defined.
        /// </summary>
        /// <returns>Returns internal transaction behavior to use.</returns>
        public InternalTransactionType InternalTransaction
        {
            get { return this.InternalTransactionKind; }
            set
            {
                this.InternalTransactionKind = value;
                this.ActionCallbacks.Add(i => i.InternalTransaction = value);
            }
        }

        /// <summary>
        /// Gets or sets the transaction isolation level to use or to use for internal transaction.
        /// </summary>
        /// <returns>Returns an isolation level which is a kind of transaction lock.</returns>
        public Nullable<IsolationLevel> TransactionIsolationLevel
        {
            // Null is a valid value and is replayed as null, leaving the isolation level unset on
            // the operation.
            get { return this.IsolationLevelValue; }
            set
            {
                this.IsolationLevelValue = value;
                this.ActionCallbacks.Add(i => i.TransactionIsolationLevel = value);
            }
        }


        /// <summary>
        /// Gets or sets the retry count to use to reallay the operation.
        /// </summary>
        /// <returns>Returns the number of time to retry the operation.</returns>
        public int RetryCount
        {
            // The setter records the value as given, with no range check, so zero or a negative
            // number is passed through to the operation unchanged.
            get { return this.RetryAttempts; }
            set
            {
                this.RetryAttempts = value;
                this.ActionCallbacks.Add(i => i.RetryCount = value);
            }
        }


        /// <summary>
        /// Gets or sets the time between retry.
        /// </summary>
        /// <returns>Returns the time interval to wait before retrying an operation.</returns>
        public TimeSpan RetryInterval
        {
            // The setter records the value as given, with no range check, so TimeSpan.Zero or a
            // negative interval is passed through unchanged.
            get { return this.RetryDelay; }
            set
            {
                this.RetryDelay = value;
                this.ActionCallbacks.Add(i => i.RetryInterval = value);
            }
        }


        /// <summary>
        /// Gets or sets a value determining if the library must disable safe mode.
        /// </summary>
        /// <returns>Returns a value indicating if an external provider like SqlBulkCopy or FastMember must be used to increase performance.</returns>
        public bool UnsafeMode
        {
            // The backing field only stores the UnsafeMode
            // flag, which is replayed through the UnsafeMode property.
            get { return this.UnsafeModeValue; }
            set
            {
                this.UnsafeModeValue = value;
                this.ActionCallbacks.Add(i => i.UnsafeMode = value);
            }
        }


        /// <summary>
        /// Gets or sets a value determining if all the data from the source must be mapped to the destination.
        /// </summary>
        /// <returns>Returns true if all data from the source must be mapped; otherwise, false.</returns>
        public bool ValidateAllSourceMapped
        {
            // The backing field only stores the ValidateAllSourceMapped flag.
            get { return this.ValidateAllSourceMappedValue; }
            set
            {
                this.ValidateAllSourceMappedValue = value;
                this.ActionCallbacks.Add(i => i.ValidateAllSourceMapped = value);
            }
        }


        /// <summary>
        /// Gets or sets a value determining if all the data from the destination must be mapped from source.
        /// </summary>
        /// <returns>Returns true if all data from the destination must be mapped; otherwise, false.</returns>
        public bool ValidateAllDestinationMapped
        {
            // The backing field only stores the ValidateAllDestinationMapped flag.
            get { return this.ValidateAllDestinationMappedValue; }
            set
            {
                this.ValidateAllDestinationMappedValue = value;
                this.ActionCallbacks.Add(i => i.ValidateAllDestinationMapped = value);
            }
        }
        #endregion


        #region Internals

        /// <summary>
        /// Each options instance gets its own InternalOptions object.
        /// </summary>
        public BulkOperationOptions()
        {
            this.InternalSettings = new InternalOptions();
        }

        private InternalOptions InternalSettings;

        /// <summary>
        /// Holds the actions built up by the property setters. The setters and RunOptionActions use
        /// ActionCallbacks, not this field directly, so how the two are linked is not shown here.
        /// </summary>
        private List<Action<BulkOperation>> ActionList = new List<Action<BulkOperation>>();

        /// <summary>
        /// These internal defaults are set by field initializers. No property setters record them,
        /// so RunOptionActions never replays them.
        /// </summary>
        internal int CombineMaxCommandValue = 25;

        internal List<ColumnMapping> ColumnMappings2 = new List<ColumnMapping>();

        internal DefaultValueResolutionType DefaultResolution = DefaultValueResolutionType.None;

        internal bool AutoMapOutputDirectionValue = true;

        internal int ParallelBatchByTaskValue = 1;

        internal ResultInfo LastResult = new ResultInfo();

        internal int BatchByTableSetting = 11;

        internal bool TemporaryTableUseTableLockValue = true;

        /// <summary>
        /// Replays every recorded setter call on the operation in the order it was made. If a
        /// property was set more than once, each value is applied in turn, so the last assignment
        /// wins. If nothing was set, no action runs.
        /// </summary>
        void RunOptionActions(BulkOperation bulkOperation)
        {
            foreach (Action<BulkOperation> action in this.ActionCallbacks)
            {
                action(bulkOperation);
            }

            // Registered only after the replay, so the operation can hand its final state back
            // into these options through LoadFromOperation once it completes.
            bulkOperation.OnCompleted = this.ForwardOptions;
        }

        /// <summary>
        /// Kept as a named method so it can be assigned to OnCompleted. It copies the state of the
        /// finished operation back into these options.
        /// </summary>
        void ForwardOptions(BulkOperation b)
        {
            this.LoadFromOperation(b);
        }
        #endregion
    }
}
