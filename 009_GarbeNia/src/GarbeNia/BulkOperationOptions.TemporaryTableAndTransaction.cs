namespace GarbeNia
{
    using System;
    using System.Data;
    using System.Data.Common;

    /// <summary>Represents bulk operation option configuration.</summary>
    public partial class BulkOperationOptions : IDisposable
    {
        /// <summary>Gets or sets a value indicating whether this [synchronize ignore update]. Default is False.</summary>
        public bool SynchronizeIgnoreUpdate
        {
            // The getter returns the stored field, not the state of the operation. It shows the
            // last assigned value even before any queued action has run.
            get => SynchronizeIgnoreUpdateSetting;

            set
            {
                SynchronizeIgnoreUpdateSetting = value;
                // Each assignment appends another action and never replaces an earlier one.
                // Setting this twice queues two calls, and the lambda captures the value given to
                // that particular set. Any later value wins only if the actions run in the order
                // they were added.
                PostOperationActions.Add(delegate(BulkOperation bulk) { bulk.SynchronizeIgnoreUpdate = value; });
            }
        }

        /// <summary>Gets or sets a value indicating whether this [synchronize ignore insert]. Default is False.</summary>
        public bool SynchronizeIgnoreInsert
        {
            get => SynchronizeIgnoreInsertSetting;

            set
            {
                SynchronizeIgnoreInsertSetting = value;
                PostOperationActions.Add(delegate(BulkOperation bulk) { bulk.SynchronizeIgnoreInsert = value; });
            }
        }

        /// <summary>Gets or sets the query hint for merge statement when SQL Server is used. Default is NULL.</summary>
        /// <value>The query hint.</value>
        public string QueryHint
        {
            get => QueryHintSetting;

            set
            {
                QueryHintSetting = value;
                // An empty string is passed to the operation as null, so "" and null both mean no
                // hint. The getter still returns the raw value as assigned, so it can report ""
                // while the operation receives null.
                PostOperationActions.Add(delegate(BulkOperation bulk) { bulk.QueryHint = string.IsNullOrEmpty(value) ? null : value; });
            }
        }

        /// <summary>Gets or sets the value indicating the "TemporaryTableBatchByTable" flag. Default is 1000. Set to 0 to disable.</summary>
        /// <value>The value indicating the "TemporaryTableBatchByTable" flag.</value>
        /// <remarks>This is how many rows we want to send to the database between each iteration. If we did not do this, we would send all rows to the database and make the tables huge. This could have many exceptions (for example, the log file can grow incredibly).</remarks>
        public int TemporaryTableBatchByTable
        {
            get => TemporaryTableBatchByTableSetting;

            set
            {
                TemporaryTableBatchByTableSetting = value;
                PostOperationActions.Add(delegate(BulkOperation bulk)
                {
                    // Zero is passed through unchanged. Per the summary, 0 disables per-table
                    // batching, so no value is rejected here.
                    bulk.TemporaryTableBatchByTable = value;
                });
            }
        }

        /// <summary>Gets or sets the value indicating the "TemporaryTableInsertBatchSize" flag. Default is 0. Set to 0 to disable.</summary>
        /// <value>The value indicating the "TemporaryTableInsertBatchSize" flag.</value>
        public int TemporaryTableInsertBatchSize
        {
            get => TemporaryTableInsertBatchSizeSetting;

            set
            {
                TemporaryTableInsertBatchSizeSetting = value;
                PostOperationActions.Add(delegate(BulkOperation bulk)
                {
                    // Zero is passed through unchanged and means disabled, per the summary. With
                    // the default of 0, nothing is queued unless this setter is actually called.
                    bulk.TemporaryTableInsertBatchSize = value;
                });
            }
        }

        /// <summary>Gets or sets the value indicating the minimum number of records required to use the temporary table. Default is 10. Set to 0 to disable.</summary>
        /// <value>The value indicating the minimum number of records required to use the temporary table.</value>
        /// <remarks>An update or a delete between 1 and 9 will not use a temporaryTable as it is not needed.</remarks>
        public int TemporaryTableMinRecord
        {
            get => TemporaryTableMinRecordSetting;

            set
            {
                TemporaryTableMinRecordSetting = value;
                // With the value 10, an operation on 1 to 9 rows skips the temporary table. Zero
                // is forwarded as is and disables the threshold.
                PostOperationActions.Add(delegate(BulkOperation bulk) { bulk.TemporaryTableMinRecord = value; });
            }
        }

        /// <summary>Gets or sets a value indicating whether [temporary table use table lock].</summary>
        /// <value><c>true</c> if [temporary table use table lock]; otherwise, <c>false</c>.</value>
        public bool TemporaryTableUseTableLock
        {
            get => TemporaryTableUseTableLockSetting;

            set
            {
                TemporaryTableUseTableLockSetting = value;
                PostOperationActions.Add(delegate(BulkOperation bulk)
                {
                    bulk.TemporaryTableUseTableLock = value;
                });
            }
        }

        /// <summary>Gets or sets a value indicating whether [use table lock]. Default is True.</summary>
        /// <value><c>true</c> if [use table lock]; otherwise, <c>false</c>.</value>
        public bool UseTableLock
        {
            get => UseTableLockSetting;

            set
            {
                UseTableLockSetting = value;
                // The documented default of True is not applied by this setter. A setting only
                // reaches the operation once it has been assigned.
                PostOperationActions.Add(delegate(BulkOperation bulk) { bulk.UseTableLock = value; });
            }
        }

        /// <summary>Gets or sets the table hint SQL. Default is NULL.</summary>
        /// <value>The table hint SQL.</value>
        public string TableHintSql
        {
            get => TableHintSqlSetting;

            set
            {
                TableHintSqlSetting = value;
                // As with QueryHint, an empty string reaches the operation as null, but the getter
                // keeps returning the unnormalized value.
                PostOperationActions.Add(delegate(BulkOperation bulk) { bulk.TableHintSql = string.IsNullOrEmpty(value) ? null : value; });
            }
        }

        /// <summary>Gets or sets the name of the schema used for the temporary table. Default is NULL.</summary>
        /// <value>The name of the schema used for the temporary table.</value>
        public string TemporaryTableSchemaName
        {
            get => TemporaryTableSchemaNameSetting;

            set
            {
                TemporaryTableSchemaNameSetting = value;
                // An empty schema name is sent as null. The stored value that the getter reads is
                // not normalized.
                PostOperationActions.Add(delegate(BulkOperation bulk) { bulk.TemporaryTableSchemaName = string.IsNullOrEmpty(value) ? null : value; });
            }
        }

        /// <summary>Gets or sets the option value indicating to use a permanent table instead of a temporary or memory table. Default is FALSE.</summary>
        /// <value>The value indicating to use a permanent table instead of a temporary or memory table.</value>
        public bool UsePermanentTable
        {
            get => UsePermanentTableSetting;

            set
            {
                UsePermanentTableSetting = value;
                // This flag and TemporaryTableIsMemory are forwarded independently. Setting both
                // queues two actions, and nothing here resolves the conflict between them.
                PostOperationActions.Add(delegate(BulkOperation bulk) { bulk.UsePermanentTable = value; });
            }
        }

        /// <summary>Gets or sets the value indicating whether to uses the same table name for the temporary table. Default is FALSE.</summary>
        /// <value>The value indicating whether to uses the same tame for the temporary table.</value>
        public bool TemporaryTableUseSameName
        {
            get => TemporaryTableUseSameNameSetting;

            set
            {
                TemporaryTableUseSameNameSetting = value;
                PostOperationActions.Add(delegate(BulkOperation bulk) { bulk.TemporaryTableUseSameName = value; });
            }
        }

        /// <summary>Gets or sets the value indicating the name for the temporary table name. Default is NULL.</summary>
        /// <value>The value indicating the name for the temporary table name.</value>
        public string TemporaryTableName
        {
            get => TemporaryTableNameSetting;

            set
            {
                TemporaryTableNameSetting = value;
                // An empty name becomes null for the operation. The getter returns whatever was
                // assigned, including "".
                PostOperationActions.Add(delegate(BulkOperation bulk) { bulk.TemporaryTableName = string.IsNullOrEmpty(value) ? null : value; });
            }
        }

        /// <summary>Gets or sets a value indicating whether to "temporaryTableCreate" flag. Default is True.</summary>
        /// <value><c>true</c> if [temporary table create]; otherwise, <c>false</c>.</value>
        public bool TemporaryTableCreate
        {
            get => TemporaryTableCreateSetting;

            set
            {
                TemporaryTableCreateSetting = value;
                // This is forwarded on its own, separately from TemporaryTableCreateAndDrop. Each
                // setter queues its own action.
                PostOperationActions.Add(delegate(BulkOperation bulk) { bulk.TemporaryTableCreate = value; });
            }
        }

        /// <summary>Gets or sets a value indicating whether [temporary table create and drop]. Default is TRUE.</summary>
        /// <value><c>true</c> if [temporary table create and drop]; otherwise, <c>false</c>.</value>
        public bool TemporaryTableCreateAndDrop
        {
            get => TemporaryTableCreateAndDropSetting;

            set
            {
                TemporaryTableCreateAndDropSetting = value;
                PostOperationActions.Add(delegate(BulkOperation bulk) { bulk.TemporaryTableCreateAndDrop = value; });
            }
        }

        /// <summary>Gets or sets a value indicating whether to use a permanent table for temporary table . Default is TRUE.</summary>
        /// <value><c>true</c> if [temporary table persist]; otherwise, <c>false</c>.</value>
        public bool TemporaryTablePersist
        {
            get => TemporaryTablePersistSetting;

            set
            {
                TemporaryTablePersistSetting = value;
                // This is forwarded unchanged. It works alongside TemporaryTableCreateAndDrop and
                // UsePermanentTable, which are queued separately.
                PostOperationActions.Add(delegate(BulkOperation bulk) { bulk.TemporaryTablePersist = value; });
            }
        }

        /// <summary>Gets or sets the value indicating if we want to use a memory table instead of a temporary table. This is used to circumvent some cases where a TemporaryTable cannot be create and dropped without locking the table.</summary>
        /// <value>The value indicating if we want to use a memory table instead of a temporary table.</value>
        public bool TemporaryTableIsMemory
        {
            get => TemporaryTableIsMemorySetting;

            set
            {
                TemporaryTableIsMemorySetting = value;
                // Only the flag is forwarded here. Which table kind wins when other table options
                // are also set is decided when the operation runs the queued actions.
                PostOperationActions.Add(delegate(BulkOperation bulk) { bulk.TemporaryTableIsMemory = value; });
            }
        }

        /// <summary>Gets or sets the value indicating the external transaction.</summary>
        /// <value>The value indicating the external transaction.</value>
        public DbTransaction Transaction
        {
            get => ActiveTransaction;

            set
            {
                ActiveTransaction = value;
                // The transaction object itself is captured and handed to the operation when the
                // action runs. It must still be open and usable at that point, not just at
                // assignment time.
                PostOperationActions.Add(delegate(BulkOperation bulk) { bulk.Transaction = value; });
            }
        }

        /// <summary>Gets or sets an enum indicating the transaction type. Default is internal.</summary>
        /// <value>An enum indicating the transaction type.</value>
        public InternalTransactionType InternalTransaction
        {
            get => TransactionMode;

            set
            {
                TransactionMode = value;
                // This is forwarded unchanged. How it interacts with an external Transaction set
                // on the same options depends on the order in which the two actions are applied.
                PostOperationActions.Add(delegate(BulkOperation bulk) { bulk.InternalTransaction = value; });
            }
        }

        /// <summary>Gets or sets the value indicating the transaction isolation level. Default is NULL.</summary>
        /// <value>The value indicating the transaction isolation level</value>
        public IsolationLevel? TransactionIsolationLevel
        {
            get => IsolationLevelSetting;

            set
            {
                IsolationLevelSetting = value;
                // Null is a real value here and is forwarded as is. Assigning null queues an
                // action that sets the operation's isolation level to null, rather than skipping
                // the call.
                PostOperationActions.Add(delegate(BulkOperation bulk) { bulk.TransactionIsolationLevel = value; });
            }
        }

        /// <summary>Gets or sets the value indicating the RetryCount. Default 0.</summary>
        /// <value>The RetryCount.</value>
        public int RetryCount
        {
            get => RetryCountSetting;

            set
            {
                RetryCountSetting = value;
                // No range check is done here. Negative values are stored and forwarded exactly as
                // given.
                PostOperationActions.Add(delegate(BulkOperation bulk) { bulk.RetryCount = value; });
            }
        }

        /// <summary>Gets or sets the value indicating the RetryInterval. Default none.</summary>
        /// <value>The RetryInterval.</value>
        public TimeSpan RetryInterval
        {
            get => RetryIntervalSetting;

            set
            {
                RetryIntervalSetting = value;
                // The TimeSpan is forwarded unchanged, including TimeSpan.Zero or negative spans.
                // This setting only matters when RetryCount allows a retry.
                PostOperationActions.Add(delegate(BulkOperation bulk) { bulk.RetryInterval = value; });
            }
        }

        /// <summary>Gets or sets a value indicating whether to do do not use a temporary table to do a delete or an insert. Default is false.</summary>
        /// <value><c>true</c> if [unsafe mode]; otherwise, <c>false</c>.</value>
        public bool UnsafeMode
        {
            get => UnsafeModeSetting;

            set
            {
                UnsafeModeSetting = value;
                // This is forwarded as a plain flag. Like every other setter, it queues a new
                // action on each assignment, even when the value is unchanged.
                PostOperationActions.Add(delegate(BulkOperation bulk) { bulk.UnsafeMode = value; });
            }
        }
    }
}
