using System;
using System.Collections.Generic;
using System.Text;

namespace GarbeNia
{
    /// <summary>
    /// Represents a BulkOperationOptions.
    /// </summary>
    public partial class BulkOperationOptions : IDisposable
    {
        /// <summary>
        /// Gets or sets the log dump.
        /// </summary>
        /// <value>The log dump.</value>
        public StringBuilder LogDump
        {
            // The getter returns only the stored field. It does not read back anything from an
            // operation the callbacks have already run against.
            get { return LogDumpBuffer; }
            set
            {
                LogDumpBuffer = value;
                // Each assignment appends another callback and never replaces an earlier one.
                // Setting this twice queues two callbacks, both holding their own captured value,
                // so the list grows with every set.
                Callbacks.Add(x => x.LogDump = value);
            }
        }              

        /// <summary>
        /// Gets or sets a value indicating whether to use LogDump.
        /// </summary>
        /// <value><c>true</c> if using; otherwise, <c>false</c>.</value>
        public bool UseLogDump
        {
            get { return LogDumpEnabled; }
            set
            {
                LogDumpEnabled = value;
                Callbacks.Add(x => x.UseLogDump = value);
            }
        }

        /// <summary>
        /// Gets or sets the add log executing.
        /// </summary>
        /// <value>The add log executing.</value>
        public Action<object, StringBuilder> AddLogExecuting { 
            get { return LogExecutingHandler; }
            set
            {
                LogExecutingHandler = value;
                Callbacks.Add(x =>
                {
                    // The target is bound at runtime through dynamic, so the callback compiles
                    // against any object. A target that has no matching settable member fails with
                    // a RuntimeBinderException when the callback runs, not when this property is
                    // set.
                    dynamic batch = x;
                    // The handler is captured as it was at set time. A null handler is passed
                    // along unchanged.
                    dynamic customValue = value;
                    batch.AddLogExecuting = customValue;
                });
            }
        }

        /// <summary>
        /// Gets or sets the add log executed.
        /// </summary>
        /// <value>The add log executed.</value>
        public Action<object, StringBuilder> AddLogExecuted {
            get { return LogExecutedHandler; }
            set
            {
                LogExecutedHandler = value;
                Callbacks.Add(x =>
                {
                    dynamic batch = x;
                    dynamic customValue = value;
                    batch.AddLogExecuted = customValue;
                });
            }
        }

        /// <summary>Gets or sets a value indicating whether [ignore on merge update].</summary>
        /// <value><c>true</c> if [ignore on merge update]; otherwise, <c>false</c>.</value>
        public bool IgnoreOnMergeUpdate
        {
            get { return MergeUpdateIgnored; }
            set
            {
                MergeUpdateIgnored = value;
                // The lambda captures this call's value, not the field. A later set queues a new
                // callback instead of changing this one.
                Callbacks.Add(x => x.IgnoreOnMergeUpdate = value);
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether [ignore on merge insert].
        /// </summary>
        /// <value><c>true</c> if [ignore on merge insert]; otherwise, <c>false</c>.</value>
        public bool IgnoreOnMergeInsert
        {
            get
            {
                return MergeInsertIgnored;
            }
            set
            {
                MergeInsertIgnored = value;
                Callbacks.Add(x => x.IgnoreOnMergeInsert = value);
            }
        }

        /// <summary>
        /// Gets or sets the dictionary equality comparer.
        /// </summary>
        /// <value>The dictionary equality comparer.</value>
        public IEqualityComparer<object> DictionaryEqualityComparer {
            get { return EqualityComparer; }
            set
            {
                EqualityComparer = value;
                // A null comparer is stored and forwarded as is, with no substitution here.
                Callbacks.Add(x => x.DictionaryEqualityComparer = value);
            }
        }

        /// <summary>
        /// Gets or sets the test execute async.
        /// </summary>
        /// <value>The test execute async.</value>
        public bool TestExecuteAsync {
            // Like the other flags, reading this gives the last value assigned, or the field's
            // default if the setter was never called.
            get { return TestExecuteAsyncValue; }
            set
            {
                TestExecuteAsyncValue = value;
                Callbacks.Add(x => x.TestExecuteAsync = value);
            }
        }

        /// <summary>Gets or sets a value indicating whether [my SQL disable locking].</summary>
        /// <value><c>true</c> if [my SQL disable locking]; otherwise, <c>false</c>.</value>
        public bool MySqlDisableLocking
        {
            get { return MySqlLockingDisabled; }
            set
            {
                MySqlLockingDisabled = value;
                Callbacks.Add(x => x.MySqlDisableLocking = value);
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether [use oracle global sequence index table].
        /// </summary>
        /// <value><c>true</c> if [use oracle global sequence index table]; otherwise, <c>false</c>.</value>
        public bool UseOracleGlobalSequenceIndexTable
        {
            get { return GlobalSequenceIndexEnabled; }
            set
            {
                GlobalSequenceIndexEnabled = value;
                Callbacks.Add(x => x.UseOracleGlobalSequenceIndexTable = value);
            }
        }

        /// <summary>
        /// Gets or sets the Oracle insert table hint SQL.
        /// </summary>
        /// <value>The Oracle insert table hint SQL.</value>
        public string OracleInsertTableHintSql
        {
            get { return OracleInsertHintSql; }
            set
            {
                OracleInsertHintSql = value;
                // The hint text is copied onto the operation verbatim. Null or empty strings are
                // forwarded without a check.
                Callbacks.Add(x => x.OracleInsertTableHintSql = value);
            }
        }

        /// <summary>
        /// Gets or sets the Oracle select insert if not exists table hint SQL.
        /// </summary>
        /// <value>The Oracle select insert if not exists table hint SQL.</value>
        public string OracleSelectInsertIfNotExistsTableHintSql
        {
            get { return OracleSelectInsertHintSql; }
            set
            {
                OracleSelectInsertHintSql = value;
                Callbacks.Add(x => x.OracleSelectInsertIfNotExistsTableHintSql = value);
            }
        }

        /// <summary>
        /// Gets or sets the Oracle update table hint SQL.
        /// </summary>
        /// <value>The Oracle update table hint SQL.</value>
        public string OracleUpdateTableHintSql
        {
            get { return OracleUpdateHintSql; }
            set
            {
                OracleUpdateHintSql = value;
                Callbacks.Add(x => x.OracleUpdateTableHintSql = value);
            }
        }

        /// <summary>
        /// Gets or sets the Oracle delete table hint SQL.
        /// </summary>
        /// <value>The Oracle delete table hint SQL.</value>
        public string OracleDeleteTableHintSql
        {
            get { return OracleDeleteHintSql; }
            set
            {
                OracleDeleteHintSql = value;
                Callbacks.Add(x => x.OracleDeleteTableHintSql = value);
            }
        }

        /// <summary>
        /// Gets or sets the Oracle merge insert table hint SQL.
        /// </summary>
        /// <value>The Oracle merge insert table hint SQL.</value>
        public string OracleMergeInsertTableHintSql
        {
            get { return OracleMergeInsertHintSql; }
            set
            {
                OracleMergeInsertHintSql = value;
                Callbacks.Add(x => x.OracleMergeInsertTableHintSql = value);
            }
        }

        /// <summary>
        /// Gets or sets the Oracle merge update table hint SQL.
        /// </summary>
        /// <value>The Oracle merge update table hint SQL.</value>
        public string OracleMergeUpdateTableHintSql
        {
            get { return OracleMergeUpdateHintSql; }
            set
            {
                OracleMergeUpdateHintSql = value;
                Callbacks.Add(x => x.OracleMergeUpdateTableHintSql = value);
            }
        }

        /// <summary>
        /// Forces the select output.
        /// </summary>
        /// <value>The force select output.</value>
        public bool ForceSelectOutput
        {
            get { return ForceSelectOutputValue; }
            set
            {
                ForceSelectOutputValue = value;
                Callbacks.Add(x => x.ForceSelectOutput = value);
            }
        }

        /// <summary>
        /// Gets or sets the parallel batch by task.
        /// </summary>
        /// <value>The parallel batch by task.</value>
        public int ParallelBatchByTask
        {
            get { return BatchByTaskCount; }
            set
            {
                BatchByTaskCount = value;
                // No range check is done here, so zero or negative counts reach the operation
                // unchanged.
                Callbacks.Add(x => x.ParallelBatchByTask = value);
            }
        }

        /// <summary>
        /// Gets or sets the parallel minimum batch.
        /// </summary>
        /// <value>The parallel minimum batch.</value>
        public int ParallelMinBatch
        {
            get { return ParallelMinBatchValue; }
            set
            {
                ParallelMinBatchValue = value;
                // No check is made here against ParallelBatchByTask or ParallelMinRecord. Each
                // parallel setting is forwarded on its own.
                Callbacks.Add(x => x.ParallelMinBatch = value);
            }
        }

        /// <summary>
        /// Gets or sets the parallel minimum record.
        /// </summary>
        /// <value>The parallel minimum record.</value>
        public int ParallelMinRecord
        {
            get { return ParallelMinRecordValue; }
            set
            {
                ParallelMinRecordValue = value;
                Callbacks.Add(x => x.ParallelMinRecord = value);
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether [use parallel].
        /// </summary>
        /// <value><c>true</c> if [use parallel]; otherwise, <c>false</c>.</value>
        public bool UseParallel
        {
            get { return UseParallelValue; }
            set
            {
                UseParallelValue = value;
                // The cast in each callback needs the callback's argument to be a BulkOperation.
                // Any other object makes the callback throw an InvalidCastException when it runs,
                // not when this property is set.
                Callbacks.Add(x => x.UseParallel = value);
            }
        }

        /// <summary>
        /// Use PostgreSQL option OVERRIDING SYSTEM VALUE on insert using columns marked as 'generated always'.
        /// </summary>
        /// <value>The PostgreSQL insert overriding system value.</value>
        public bool UsePostgreSqlInsertOverridingSystemValue
        {
            get { return UsePostgreSqlInsertOverridingSystemValueValue; }
            set
            {
                UsePostgreSqlInsertOverridingSystemValueValue = value;
                // Only the flag is forwarded here. This setter does not check which columns are
                // marked as generated always.
                Callbacks.Add(x => x.UsePostgreSqlInsertOverridingSystemValue = value);
            }
        }
    }
}
