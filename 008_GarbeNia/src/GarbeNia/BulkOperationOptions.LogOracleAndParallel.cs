/*
 * Holds bulk-operation settings for logging, merge ignore flags, Oracle table hint SQL, parallel
 * batching and PostgreSQL insert options, each in a backing field of this options object. Every
 * setter does the same two things: it writes the value to its field so the getter returns it at
 * once, and it appends a binder's Apply method to PendingCallbacks as an Action<BulkOperation>.
 * Getters only read fields and queue nothing. PendingCallbacks thus gains one callback per
 * assignment, in assignment order, for later use with a BulkOperation.
 */
using System;
using System.Text;

namespace GarbeNia
{
    public partial class BulkOperationOptions : IDisposable
    {
        /// <summary>
        /// The getter returns the StringBuilder reference held in LogBuffer, so text appended to
        /// that builder after the set is visible here and to any callback holding the same
        /// reference.
        /// </summary>
        public StringBuilder LogDump
        {
            get
            {
                return this.LogBuffer;
            }
            set
            {
                // A new binder for each assignment keeps each queued callback tied to the value of
                // that assignment, so assigning twice leaves two callbacks, the older one still
                // holding the older value.
                var locals = new LogDumpBinder();
                locals.Value = value;
                this.LogBuffer = locals.Value;
                // PendingCallbacks must already exist here, since Add on a null list throws
                // NullReferenceException, and by then the field has already been written.
                this.PendingCallbacks.Add(new Action<BulkOperation>(locals.Apply));
            }
        }

        /// <summary>
        /// Reads and writes LogEnabled; assigning false still queues a callback, so false is
        /// carried along the same way as true.
        /// </summary>
        public bool UseLogDump
        {
            get
            {
                return this.LogEnabled;
            }
            set
            {
                var locals = new UseLogDumpBinder();
                locals.Value = value;
                this.LogEnabled = locals.Value;
                this.PendingCallbacks.Add(new Action<BulkOperation>(locals.Apply));
            }
        }

        /// <summary>
        /// Any delegate taking an object and a StringBuilder is stored, and null is queued like any
        /// other handler.
        /// </summary>
        public Action<object, StringBuilder> AddLogExecuting
        {
            get
            {
                return this.AddLogExecutingHandler;
            }
            set
            {
                var locals = new AddLogExecutingBinder();
                locals.Value = value;
                this.AddLogExecutingHandler = locals.Value;
                this.PendingCallbacks.Add(new Action<BulkOperation>(locals.Apply));
            }
        }

        /// <summary>
        /// Storage is HasIdentityColumn, so the getter returns whatever that field holds.
        /// </summary>
        public bool IgnoreOnMergeUpdate
        {
            get
            {
                return this.HasIdentityColumn;
            }
            set
            {
                var locals = new IgnoreOnMergeUpdateBinder();
                locals.Value = value;
                this.HasIdentityColumn = locals.Value;
                this.PendingCallbacks.Add(new Action<BulkOperation>(locals.Apply));
            }
        }

        /// <summary>
        /// Storage is HasComputedColumn; the getter reads that field directly.
        /// </summary>
        public bool IgnoreOnMergeInsert
        {
            get
            {
                return this.HasComputedColumn;
            }
            set
            {
                var locals = new IgnoreOnMergeInsertBinder();
                locals.Value = value;
                this.HasComputedColumn = locals.Value;
                this.PendingCallbacks.Add(new Action<BulkOperation>(locals.Apply));
            }
        }

        /// <summary>
        /// Storage is IsTableEmpty, read and written by this property.
        /// </summary>
        public bool TestExecuteAsync
        {
            get
            {
                return this.IsTableEmpty;
            }
            set
            {
                var locals = new TestExecuteAsyncBinder();
                locals.Value = value;
                this.IsTableEmpty = locals.Value;
                this.PendingCallbacks.Add(new Action<BulkOperation>(locals.Apply));
            }
        }

        /// <summary>
        /// Storage is IsMerged; assigning the same value again still adds another callback.
        /// </summary>
        public bool UseOracleGlobalSequenceIndexTable
        {
            get
            {
                return this.IsMerged;
            }
            set
            {
                var locals = new UseOracleGlobalSequenceIndexTableBinder();
                locals.Value = value;
                this.IsMerged = locals.Value;
                this.PendingCallbacks.Add(new Action<BulkOperation>(locals.Apply));
            }
        }

        /// <summary>
        /// Hint text is stored as given, with no check for null, empty or content, and a callback
        /// is queued in every case.
        /// </summary>
        public string OracleInsertTableHintSql
        {
            get
            {
                return this.OracleInsertTableHintSqlText;
            }
            set
            {
                var locals = new OracleInsertTableHintSqlBinder();
                locals.Value = value;
                this.OracleInsertTableHintSqlText = locals.Value;
                this.PendingCallbacks.Add(new Action<BulkOperation>(locals.Apply));
            }
        }

        /// <summary>
        /// Storage is IndexName, so the getter returns IndexName.
        /// </summary>
        public string OracleSelectInsertIfNotExistsTableHintSql
        {
            get
            {
                return this.IndexName;
            }
            set
            {
                var locals = new OracleSelectInsertIfNotExistsTableHintSqlBinder();
                locals.Value = value;
                this.IndexName = locals.Value;
                this.PendingCallbacks.Add(new Action<BulkOperation>(locals.Apply));
            }
        }

        /// <summary>
        /// Update hint text is stored unchecked in OracleUpdateTableHintSqlText.
        /// </summary>
        public string OracleUpdateTableHintSql
        {
            get
            {
                return this.OracleUpdateTableHintSqlText;
            }
            set
            {
                var locals = new OracleUpdateTableHintSqlBinder();
                locals.Value = value;
                this.OracleUpdateTableHintSqlText = locals.Value;
                this.PendingCallbacks.Add(new Action<BulkOperation>(locals.Apply));
            }
        }

        /// <summary>
        /// Delete hint text is stored unchecked in OracleDeleteTableHintSqlText.
        /// </summary>
        public string OracleDeleteTableHintSql
        {
            get
            {
                return this.OracleDeleteTableHintSqlText;
            }
            set
            {
                var locals = new OracleDeleteTableHintSqlBinder();
                locals.Value = value;
                this.OracleDeleteTableHintSqlText = locals.Value;
                this.PendingCallbacks.Add(new Action<BulkOperation>(locals.Apply));
            }
        }

        /// <summary>
        /// Merge insert hint text is stored unchecked in OracleMergeInsertTableHintSqlText.
        /// </summary>
        public string OracleMergeInsertTableHintSql
        {
            get
            {
                return this.OracleMergeInsertTableHintSqlText;
            }
            set
            {
                var locals = new OracleMergeInsertTableHintSqlBinder();
                locals.Value = value;
                this.OracleMergeInsertTableHintSqlText = locals.Value;
                this.PendingCallbacks.Add(new Action<BulkOperation>(locals.Apply));
            }
        }

        /// <summary>
        /// Merge update hint text is stored unchecked in OracleMergeUpdateTableHintSqlText; like
        /// the other hint properties, each set adds its own callback.
        /// </summary>
        public string OracleMergeUpdateTableHintSql
        {
            get
            {
                return this.OracleMergeUpdateTableHintSqlText;
            }
            set
            {
                var locals = new OracleMergeUpdateTableHintSqlBinder();
                locals.Value = value;
                this.OracleMergeUpdateTableHintSqlText = locals.Value;
                this.PendingCallbacks.Add(new Action<BulkOperation>(locals.Apply));
            }
        }

        /// <summary>
        /// Storage is forceSelectOutputFlag.
        /// </summary>
        public bool ForceSelectOutput
        {
            get
            {
                return this.forceSelectOutputFlag;
            }
            set
            {
                var locals = new ForceSelectOutputBinder();
                locals.Value = value;
                this.forceSelectOutputFlag = locals.Value;
                this.PendingCallbacks.Add(new Action<BulkOperation>(locals.Apply));
            }
        }

        /// <summary>
        /// Storage is MaxDegreeOfParallelism, with no range check, so zero or negative values are
        /// kept and queued. For example, setting 4 and then 8 leaves the field at 8 and
        /// PendingCallbacks with two new entries, carrying 4 and then 8.
        /// </summary>
        public int ParallelBatchByTask
        {
            get
            {
                return this.MaxDegreeOfParallelism;
            }
            set
            {
                var locals = new ParallelBatchByTaskBinder();
                locals.Value = value;
                this.MaxDegreeOfParallelism = locals.Value;
                this.PendingCallbacks.Add(new Action<BulkOperation>(locals.Apply));
            }
        }

        /// <summary>
        /// ParallelMinBatchSize takes any int, including zero or negative, without validation.
        /// </summary>
        public int ParallelMinBatch
        {
            get
            {
                return this.ParallelMinBatchSize;
            }
            set
            {
                var locals = new ParallelMinBatchBinder();
                locals.Value = value;
                this.ParallelMinBatchSize = locals.Value;
                this.PendingCallbacks.Add(new Action<BulkOperation>(locals.Apply));
            }
        }

        /// <summary>
        /// ParallelMinRecordCount takes any int, including zero or negative, without validation.
        /// </summary>
        public int ParallelMinRecord
        {
            get
            {
                return this.ParallelMinRecordCount;
            }
            set
            {
                var locals = new ParallelMinRecordBinder();
                locals.Value = value;
                this.ParallelMinRecordCount = locals.Value;
                this.PendingCallbacks.Add(new Action<BulkOperation>(locals.Apply));
            }
        }

        /// <summary>
        /// Storage is HasRowCount; the getter reads that field.
        /// </summary>
        public bool UseParallel
        {
            get
            {
                return this.HasRowCount;
            }
            set
            {
                var locals = new UseParallelBinder();
                locals.Value = value;
                this.HasRowCount = locals.Value;
                this.PendingCallbacks.Add(new Action<BulkOperation>(locals.Apply));
            }
        }

        /// <summary>
        /// Storage is UsePostgreSqlInsertOverridingSystemValueFlag. It is set on its own, with no
        /// link to UsePostgreSqlInsertOverridingUserValue, so both can be true at once.
        /// </summary>
        public bool UsePostgreSqlInsertOverridingSystemValue
        {
            get
            {
                return this.UsePostgreSqlInsertOverridingSystemValueFlag;
            }
            set
            {
                var locals = new UsePostgreSqlInsertOverridingSystemValueBinder();
                locals.Value = value;
                this.UsePostgreSqlInsertOverridingSystemValueFlag = locals.Value;
                this.PendingCallbacks.Add(new Action<BulkOperation>(locals.Apply));
            }
        }

        /// <summary>
        /// Storage is NoLockWait, read and written by this property.
        /// </summary>
        public bool UsePostgreOnMergeSqlInsertOnConflictDoUpdate
        {
            get
            {
                return this.NoLockWait;
            }
            set
            {
                var locals = new UsePostgreOnMergeSqlInsertOnConflictDoUpdateBinder();
                locals.Value = value;
                this.NoLockWait = locals.Value;
                this.PendingCallbacks.Add(new Action<BulkOperation>(locals.Apply));
            }
        }

        /// <summary>
        /// Storage is ReleaseLock; like every setter here, it appends to PendingCallbacks on each
        /// assignment and never removes earlier entries.
        /// </summary>
        public bool UsePostgreSqlInsertOverridingUserValue
        {
            get
            {
                return this.ReleaseLock;
            }
            set
            {
                var locals = new UsePostgreSqlInsertOverridingUserValueBinder();
                locals.Value = value;
                this.ReleaseLock = locals.Value;
                this.PendingCallbacks.Add(new Action<BulkOperation>(locals.Apply));
            }
        }
    }
}
