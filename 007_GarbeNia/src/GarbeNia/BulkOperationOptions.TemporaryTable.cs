using System;
using System.Data;
using System.Data.Common;

namespace GarbeNia
{
    public partial class BulkOperationOptions : IDisposable
    {
        /// <summary>
        /// Gets or sets a value indicating whether we should insert or ignore row not already in the table.
        /// </summary>
        /// <value>
        ///   <c>true</c> to insert or ignore row not already in the table; otherwise, <c>false</c>.
        /// </value>
        public bool SynchronizeIgnoreInsert
        {
            get { return this.SynchronizeIgnoreInsertValue; }
            set
            {
                // The value is copied into a local before the delegate is built, so the queued
                // action applies the value given in this call. Later writes to the property do not
                // change what this entry applies.
                bool captured = value;
                // Every set adds one more entry and never replaces an earlier one. Setting this
                // property twice queues two actions, and if they run in queue order the last one
                // wins. Setting the same value again still grows the queue.
                this.PostOperationActions.Add(delegate(BulkOperation operation)
                {
                    operation.SynchronizeIgnoreInsert = captured;
                });
                // The action is queued before the value is stored. If adding to the queue throws,
                // the getter keeps returning the previous value, so the stored value and the queue
                // stay in step.
                this.SynchronizeIgnoreInsertValue = value;
            }
        }

        /// <summary>
        /// Gets or sets the query hint like WITH(HOLDLOCK).
        /// </summary>
        /// <value>
        /// The query hint.
        /// </value>
        public string QueryHint
        {
            // The getter returns only the value stored on these options. It reflects nothing that
            // an operation did with the queued value.
            get { return this.QueryHintValue; }
            set
            {
                // Null and empty strings are queued as they are, with no check, and passed to the
                // operation unchanged.
                string captured = value;
                this.PostOperationActions.Add(delegate(BulkOperation operation)
                {
                    operation.QueryHint = captured;
                });
                this.QueryHintValue = value;
            }
        }

        /// <summary>
        /// Gets or sets the batch size to divide a table to batch multiple operations (ex: Join and Update should never be used against the same id in that order). Use a value <![CDATA[<=]]> 0 to disable this option.
        /// </summary>
        /// <value>
        /// The temporary table batch by table.
        /// </value>
        public int TemporaryTableBatchByTable
        {
            get { return this.TemporaryTableBatchByTableValue; }
            set
            {
                // Values of zero or below are stored and queued without being rejected. The
                // summary above treats zero or below as turning this option off.
                int captured = value;
                this.PostOperationActions.Add(delegate(BulkOperation operation)
                {
                    operation.TemporaryTableBatchByTable = captured;
                });
                this.TemporaryTableBatchByTableValue = value;
            }
        }

        /// <summary>
        /// Gets or sets the number of records for each SqlBulkCopy batch when using a temporary table.
        /// </summary>
        /// <value>
        /// The size of the temporary table insert batch.
        /// </value>
        public int TemporaryTableInsertBatchSize
        {
            get { return this.TemporaryTableInsertBatchSizeValue; }
            set
            {
                // This value is not range-checked here. Zero or negative sizes reach the operation
                // as they are.
                int captured = value;
                this.PostOperationActions.Add(delegate(BulkOperation operation)
                {
                    operation.TemporaryTableInsertBatchSize = captured;
                });
                this.TemporaryTableInsertBatchSizeValue = value;
            }
        }

        /// <summary>
        /// Gets or sets the minimum record required to use a temporary table created in TempDb. Otherwise the primary key constraint is used to update/insert/delete your data.
        /// </summary>
        /// <value>
        /// The minimum record for a temporary table.
        /// </value>
        public int TemporaryTableMinRecord
        {
            get { return this.TemporaryTableMinRecordValue; }
            set
            {
                // Negative numbers are accepted. Any limit on the minimum record count is applied
                // by the operation, not here.
                int captured = value;
                this.PostOperationActions.Add(delegate(BulkOperation operation)
                {
                    operation.TemporaryTableMinRecord = captured;
                });
                this.TemporaryTableMinRecordValue = value;
            }
        }

        /// <summary>
        /// (SQL Server 2005 and lower) Gets or sets a value indicating whether temporary table has an index.
        /// </summary>
        /// <value>
        ///   <c>true</c> if temporary table use table lock; otherwise, <c>false</c>.
        /// </value>
        public bool TemporaryTableUseTableLock
        {
            get { return this.TemporaryTableUseTableLockValue; }
            set
            {
                bool captured = value;
                this.PostOperationActions.Add(delegate(BulkOperation operation)
                {
                    operation.TemporaryTableUseTableLock = captured;
                });
                this.TemporaryTableUseTableLockValue = value;
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether destination table is used as TABLOCK.
        /// </summary>
        /// <value>
        ///   <c>true</c> if use table lock; otherwise, <c>false</c>.
        /// </value>
        public bool UseTableLock
        {
            get { return this.UseTableLockValue; }
            set
            {
                bool captured = value;
                this.PostOperationActions.Add(delegate(BulkOperation operation)
                {
                    operation.UseTableLock = captured;
                });
                this.UseTableLockValue = value;
            }
        }

        /// <summary>
        /// Gets or sets the custom table hint. This option has priotiry over all other hint option. Use DatabaseFacade.ExecuteSqlCommand to use file hint in your query.
        /// </summary>
        /// <value>
        /// The table hint SQL.
        /// </value>
        public string TableHintSql
        {
            get { return this.TableHintSqlValue; }
            set
            {
                // This text is queued exactly as written and is not validated or escaped here. It
                // carries through to the operation's table hint unchanged.
                string captured = value;
                this.PostOperationActions.Add(delegate(BulkOperation operation)
                {
                    operation.TableHintSql = captured;
                });
                this.TableHintSqlValue = value;
            }
        }

        /// <summary>
        /// Gets or sets the schema name used for the temporary or permanent table.
        /// </summary>
        /// <value>
        /// The name of the temporary table schema.
        /// </value>
        public string TemporaryTableSchemaName
        {
            get { return this.TemporaryTableSchemaNameValue; }
            set
            {
                // A null schema name is queued as null, which leaves the choice of schema to the
                // operation.
                string captured = value;
                this.PostOperationActions.Add(delegate(BulkOperation operation)
                {
                    operation.TemporaryTableSchemaName = captured;
                });
                this.TemporaryTableSchemaNameValue = value;
            }
        }

        /// <summary>
        /// Gets or sets if a permanent table is used instead of a temporary table.
        /// </summary>
        /// <value>
        ///   <c>true</c> to use a permanent table; otherwise, <c>false</c>.
        /// </value>
        public bool UsePermanentTable
        {
            get { return this.UsePermanentTableValue; }
            set
            {
                bool captured = value;
                this.PostOperationActions.Add(delegate(BulkOperation operation)
                {
                    operation.UsePermanentTable = captured;
                });
                this.UsePermanentTableValue = value;
            }
        }

        /// <summary>
        /// Gets or sets a value that indicates whether the same temporary table name is used. This option is used only with a temporary table created in TempDb.
        /// </summary>
        /// <value>
        ///   <c>true</c> if [use same name]; otherwise, <c>false</c>.
        /// </value>
        public bool TemporaryTableUseSameName
        {
            get { return this.TemporaryTableUseSameNameValue; }
            set
            {
                bool captured = value;
                this.PostOperationActions.Add(delegate(BulkOperation operation)
                {
                    operation.TemporaryTableUseSameName = captured;
                });
                this.TemporaryTableUseSameNameValue = value;
            }
        }

        /// <summary>
        /// Gets or sets the name of the temporary table. If empty, a random name is generated.
        /// </summary>
        /// <value>
        /// The name of the temporary table.
        /// </value>
        public string TemporaryTableName
        {
            get { return this.TemporaryTableNameValue; }
            set
            {
                // The summary says an empty name leads to a random name being generated. That
                // happens on the operation side, because this setter only records and queues the
                // string.
                string captured = value;
                this.PostOperationActions.Add(delegate(BulkOperation operation)
                {
                    operation.TemporaryTableName = captured;
                });
                this.TemporaryTableNameValue = value;
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether to create temporary table when needed (performance is slower).
        /// </summary>
        /// <value>
        ///   <c>true</c> to create temporary table; otherwise, <c>false</c>.
        /// </value>
        public bool TemporaryTableCreate
        {
            get { return this.TemporaryTableCreateValue; }
            set
            {
                bool captured = value;
                this.PostOperationActions.Add(delegate(BulkOperation operation)
                {
                    operation.TemporaryTableCreate = captured;
                });
                this.TemporaryTableCreateValue = value;
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether to create and drop the temporary table when needed.
        /// </summary>
        /// <value>
        ///   <c>true</c> to create and drop; otherwise, <c>false</c>.
        /// </value>
        public bool TemporaryTableCreateAndDrop
        {
            get { return this.TemporaryTableCreateAndDropValue; }
            set
            {
                bool captured = value;
                // This flag and TemporaryTableCreate are stored and queued independently. No
                // combination of the two is prevented here.
                this.PostOperationActions.Add(delegate(BulkOperation operation)
                {
                    operation.TemporaryTableCreateAndDrop = captured;
                });
                this.TemporaryTableCreateAndDropValue = value;
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether to persist temporary table in the database (performance is slower). Experimental feature.
        /// </summary>
        /// <value>
        ///   <c>true</c> to persist temporary table; otherwise, <c>false</c>.
        /// </value>
        public bool TemporaryTablePersist
        {
            get { return this.TemporaryTablePersistValue; }
            set
            {
                bool captured = value;
                this.PostOperationActions.Add(delegate(BulkOperation operation)
                {
                    operation.TemporaryTablePersist = captured;
                });
                this.TemporaryTablePersistValue = value;
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether to persist temporary table as MEMORY (performance is slower). Experimental feature.
        /// </summary>
        /// <value>
        ///   <c>true</c> to persist temporary table; otherwise, <c>false</c>.
        /// </value>
        public bool TemporaryTableIsMemory
        {
            get { return this.TemporaryTableIsMemoryValue; }
            set
            {
                bool captured = value;
                this.PostOperationActions.Add(delegate(BulkOperation operation)
                {
                    operation.TemporaryTableIsMemory = captured;
                });
                this.TemporaryTableIsMemoryValue = value;
            }
        }

        /// <summary>
        /// Gets or sets the transaction used to perform operations on the database.
        /// </summary>
        /// <value>
        /// The transaction.
        /// </value>
        public DbTransaction Transaction
        {
            get { return this.Transaction2; }
            set
            {
                // Only the reference is captured, so the queued action hands the operation the
                // same transaction object. It must still be usable, neither committed nor
                // disposed, when the actions are applied.
                DbTransaction captured = value;
                // Setting null queues a null transaction, which clears any transaction set earlier
                // once the actions run in order.
                this.PostOperationActions.Add(delegate(BulkOperation operation)
                {
                    operation.Transaction = captured;
                });
                this.Transaction2 = value;
            }
        }

        /// <summary>
        /// Gets or sets the value to specify the internal transaction used to perform operations on the database.
        /// </summary>
        /// <value>
        /// The internal transaction.
        /// </value>
        public InternalTransactionType InternalTransaction
        {
            get { return this.InternalTransactionMode; }
            set
            {
                // Whatever enum value is given is queued, including values outside the named
                // members, because C# enums do not restrict the underlying integer.
                InternalTransactionType captured = value;
                this.PostOperationActions.Add(delegate(BulkOperation operation)
                {
                    operation.InternalTransaction = captured;
                });
                this.InternalTransactionMode = value;
            }
        }

        /// <summary>
        /// Gets or sets the isolation level for the transaction.
        /// </summary>
        /// <value>
        /// The transaction isolation level.
        /// </value>
        public IsolationLevel? TransactionIsolationLevel
        {
            get { return this.IsolationLevel; }
            set
            {
                // Null is a valid value here and is queued as null. This lets a later set undo an
                // isolation level chosen earlier.
                IsolationLevel? captured = value;
                this.PostOperationActions.Add(delegate(BulkOperation operation)
                {
                    operation.TransactionIsolationLevel = captured;
                });
                this.IsolationLevel = value;
            }
        }

        /// <summary>
        /// Gets or sets the number of retries in case of deadlock.
        /// </summary>
        /// <value>
        /// The retry count.
        /// </value>
        public int RetryCount
        {
            get { return this.RetryCountValue; }
            set
            {
                // Zero or negative retry counts are passed on unchanged. How they are read is left
                // to the operation.
                int captured = value;
                this.PostOperationActions.Add(delegate(BulkOperation operation)
                {
                    operation.RetryCount = captured;
                });
                this.RetryCountValue = value;
            }
        }

        /// <summary>
        /// Gets or sets the retry interval.
        /// </summary>
        /// <value>
        /// The retry interval.
        /// </value>
        public TimeSpan RetryInterval
        {
            get { return this.RetryIntervalValue; }
            set
            {
                // The TimeSpan is copied by value, so later changes to the caller's variable
                // cannot reach the queued action. Negative or zero intervals are not rejected
                // here.
                TimeSpan captured = value;
                this.PostOperationActions.Add(delegate(BulkOperation operation)
                {
                    operation.RetryInterval = captured;
                });
                this.RetryIntervalValue = value;
            }
        }
    }
}
