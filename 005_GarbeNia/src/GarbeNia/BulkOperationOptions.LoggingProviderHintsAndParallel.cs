using System;
using System.Data.Common;
using System.Diagnostics;
using System.Linq;
using System.Linq.Expressions;
using System.Text;
using GarbeNia;

namespace GarbeNia
{
    /// <summary>Represents the <see cref="BulkOperation"/> options.</summary>
    public partial class BulkOperationOptions : IDisposable
    {
        /// <summary>
        /// Formula used to create a temporary table used to synchronize.
        /// </summary>
        public string ColumnSynchronizeDeleteKeySubsetFormula
        {
            get { return ColumnSynchronizeDeleteKeySubsetFormulaValue; }
            set
            {
                // Each set creates its own binder, so the queued callback keeps the value from
                // this call even if the property is set again before the callbacks run.
                ColumnSynchronizeDeleteKeySubsetFormulaBinder binder = new ColumnSynchronizeDeleteKeySubsetFormulaBinder();
                binder.ColumnSynchronizeDeleteKeySubsetFormula2 = value;
                // The getter returns ColumnSynchronizeDeleteKeySubsetFormulaValue, so reading the property reflects the last set
                // even before any callback has been applied.
                ColumnSynchronizeDeleteKeySubsetFormulaValue = binder.ColumnSynchronizeDeleteKeySubsetFormula2;
                // Every set appends a callback and nothing is ever removed, so setting the
                // property twice queues two callbacks, which run in the order they were added.
                ActionCallbacks.Add(binder.ApplyColumnSynchronizeDeleteKeySubsetFormula);
            }
        }

        /// <summary>
        /// The base version always throws; a derived options type must override it before any code
        /// path that builds a query through these options.
        /// </summary>
        internal virtual IQueryable BuildQuery(ExecutionResult tracking)
        {
            // A plain Exception is thrown, so callers cannot tell this case apart by exception
            // type.
            throw new Exception("Not implemented");
        }

        /// <summary>
        /// Like BuildQuery, this always throws unless a derived type overrides it, and it ignores
        /// its arguments.
        /// </summary>
        internal virtual DbCommand CreateDbCommand(ExecutionResult tracking, Type[] entityType, LambdaExpression selectPredicate)
        {
            throw new Exception("Not implemented");
        }

        /// <summary>
        /// A flag indicating whether the <see cref="StopwatchForSqlExecutingTime"/>
        /// is used to log only the SQL Executing Time.
        /// </summary>
        public bool UseStopwatchForSqlExecutingTime
        {
            get { return UseStopwatchForSqlExecutingTimeValue; }
            set
            {
                // The flag is stored in UseStopwatchForSqlExecutingTimeValue and read back from it, so the getter returns
                // the value most recently set.
                StopwatchFlagState binder = new StopwatchFlagState();
                binder.UseStopwatchForSqlExecutingTime2 = value;
                UseStopwatchForSqlExecutingTimeValue = binder.UseStopwatchForSqlExecutingTime2;
                // A null stopwatch is not rejected here; whatever was passed in is queued as is.
                ActionCallbacks.Add(binder.ApplyUseStopwatchForSqlExecutingTime);
            }
        }

        /// <summary>
        /// Use the stopwatch to log only the SQL Executing Time.
        /// </summary>
        public Stopwatch StopwatchForSqlExecutingTime
        {
            get { return SqlExecutionTimer; }
            set
            {
                // This stopwatch shares nothing with UseStopwatchForSqlExecutingTime; the two are
                // stored and queued independently.
                StopwatchForSqlExecutingTimeBinder binder = new StopwatchForSqlExecutingTimeBinder();
                binder.StopwatchForSqlExecutingTime2 = value;
                SqlExecutionTimer = binder.StopwatchForSqlExecutingTime2;
                // The same Stopwatch instance is held by both the field and the binder.
                ActionCallbacks.Add(binder.ApplyStopwatchForSqlExecutingTime);
            }
        }

        /// <summary>
        /// The method used to log.
        /// <para>Method with 1 string argument : the log</para>
        /// </summary>
        public Action<string> Log
        {
            get { return LogCallback; }
            set
            {
                // A null Log delegate is accepted and queued like any other value.
                LogBinder binder = new LogBinder();
                binder.Log2 = value;
                LogCallback = binder.Log2;
                ActionCallbacks.Add(binder.ApplyLog);
            }
        }

        /// <summary>The log dump used when activate logging.</summary>
        public StringBuilder LogDump
        {
            get { return LogBuffer; }
            set
            {
                // The StringBuilder reference is stored, not copied, so appending to it later
                // changes what the getter returns.
                LogDumpBinder binder = new LogDumpBinder();
                binder.LogDump2 = value;
                LogBuffer = binder.LogDump2;
                ActionCallbacks.Add(binder.ApplyLogDump);
            }
        }

        /// <summary>A flag indicating whether to use the log dump.</summary>
        public bool UseLogDump
        {
            get { return UseLogDumpValue; }
            set
            {
                // This flag is kept in UseLogDumpValue; LogDump and AddLogExecuting are set separately
                // and are not checked here.
                UseLogDumpBinder binder = new UseLogDumpBinder();
                binder.UseLogDump2 = value;
                UseLogDumpValue = binder.UseLogDump2;
                ActionCallbacks.Add(binder.ApplyUseLogDump);
            }
        }

        /// <summary>
        /// Method used to add log to log dump before the command is executed.
        /// </summary>
        public Action<object, StringBuilder> AddLogExecuting
        {
            get { return AddLogExecutingValue; }
            set
            {
                // A null AddLogExecuting delegate is accepted and queued like any other value.
                AddLogExecutingBinder binder = new AddLogExecutingBinder();
                binder.AddLogExecuting2 = value;
                AddLogExecutingValue = binder.AddLogExecuting2;
                ActionCallbacks.Add(binder.ApplyAddLogExecuting);
            }
        }

        /// <summary>
        /// A flag indicating whether to ignore the update part of a merge.
        /// </summary>
        public bool IgnoreOnMergeUpdate
        {
            get { return IgnoreOnMergeUpdateValue; }
            set
            {
                // The update flag is stored in IgnoreOnMergeUpdateValue and the insert flag in
                // IgnoreOnMergeInsertValue, so each can be set without affecting the other.
                IgnoreOnMergeUpdateBinder binder = new IgnoreOnMergeUpdateBinder();
                binder.IgnoreOnMergeUpdate2 = value;
                IgnoreOnMergeUpdateValue = binder.IgnoreOnMergeUpdate2;
                ActionCallbacks.Add(binder.ApplyIgnoreOnMergeUpdate);
            }
        }

        /// <summary>
        /// A flag indicating whether to ignore the insert part of a merge.
        /// </summary>
        public bool IgnoreOnMergeInsert
        {
            get { return IgnoreOnMergeInsertValue; }
            set
            {
                IgnoreOnMergeInsertBinder binder = new IgnoreOnMergeInsertBinder();
                binder.IgnoreOnMergeInsert2 = value;
                IgnoreOnMergeInsertValue = binder.IgnoreOnMergeInsert2;
                ActionCallbacks.Add(binder.ApplyIgnoreOnMergeInsert);
            }
        }

        /// <summary>A flag used to test the async execution.</summary>
        public bool TestExecuteAsync
        {
            get { return TestExecuteAsyncValue; }
            set
            {
                // The value is kept in TestExecuteAsyncValue, which the getter reads.
                TestExecuteAsyncBinder binder = new TestExecuteAsyncBinder();
                binder.TestExecuteAsync2 = value;
                TestExecuteAsyncValue = binder.TestExecuteAsync2;
                ActionCallbacks.Add(binder.ApplyTestExecuteAsync);
            }
        }

        /// <summary>
        /// A flag indicating whether to disable the locking for MySQL.
        /// </summary>
        public bool MySqlDisableLocking
        {
            get { return MySqlDisableLockingValue; }
            set
            {
                // The value is kept in MySqlDisableLockingValue, which the getter reads.
                MySqlDisableLockingBinder binder = new MySqlDisableLockingBinder();
                binder.MySqlDisableLocking2 = value;
                MySqlDisableLockingValue = binder.MySqlDisableLocking2;
                ActionCallbacks.Add(binder.ApplyMySqlDisableLocking);
            }
        }

        /// <summary>
        /// A flag used to create a global sequence index table.
        /// </summary>
        public bool UseOracleGlobalSequenceIndexTable
        {
            get { return UseOracleGlobalSequenceIndexTableValue; }
            set
            {
                // The value is kept in UseOracleGlobalSequenceIndexTableValue, which the getter reads.
                OracleSequenceState binder = new OracleSequenceState();
                binder.UseOracleGlobalSequenceIndexTable2 = value;
                UseOracleGlobalSequenceIndexTableValue = binder.UseOracleGlobalSequenceIndexTable2;
                ActionCallbacks.Add(binder.ApplyUseOracleGlobalSequenceIndexTable);
            }
        }

        /// <summary>
        /// The query hint to insert for Oracle.
        /// </summary>
        public string OracleInsertTableHintSql
        {
            get { return OracleInsertTableHintSqlValue; }
            set
            {
                // The hint text is stored as given; null or empty strings are not checked here.
                OracleInsertHintState binder = new OracleInsertHintState();
                binder.OracleInsertTableHintSql2 = value;
                OracleInsertTableHintSqlValue = binder.OracleInsertTableHintSql2;
                ActionCallbacks.Add(binder.ApplyOracleInsertTableHintSql);
            }
        }

        /// <summary>
        /// The query hint to insert if not exists for Oracle.
        /// </summary>
        public string OracleSelectInsertIfNotExistsTableHintSql
        {
            get { return OracleSelectInsertIfNotExistsTableHintSqlValue; }
            set
            {
                // Each Oracle hint has its own binder type and field, so setting one hint leaves
                // the others unchanged.
                OracleSelectHintState binder = new OracleSelectHintState();
                binder.OracleSelectInsertIfNotExistsTableHintSql2 = value;
                OracleSelectInsertIfNotExistsTableHintSqlValue = binder.OracleSelectInsertIfNotExistsTableHintSql2;
                ActionCallbacks.Add(binder.ApplyOracleSelectInsertIfNotExistsTableHintSql);
            }
        }

        /// <summary>
        /// The query hint to update for Oracle.
        /// </summary>
        public string OracleUpdateTableHintSql
        {
            get { return OracleUpdateTableHintSqlValue; }
            set
            {
                OracleUpdateHintState binder = new OracleUpdateHintState();
                binder.OracleUpdateTableHintSql2 = value;
                OracleUpdateTableHintSqlValue = binder.OracleUpdateTableHintSql2;
                ActionCallbacks.Add(binder.ApplyOracleUpdateTableHintSql);
            }
        }

        /// <summary>
        /// The query hint to delete for Oracle.
        /// </summary>
        public string OracleDeleteTableHintSql
        {
            get { return OracleDeleteTableHintSqlValue; }
            set
            {
                OracleDeleteHintState binder = new OracleDeleteHintState();
                binder.OracleDeleteTableHintSql2 = value;
                OracleDeleteTableHintSqlValue = binder.OracleDeleteTableHintSql2;
                ActionCallbacks.Add(binder.ApplyOracleDeleteTableHintSql);
            }
        }

        /// <summary>
        /// The query hint to merge-insert for Oracle.
        /// </summary>
        public string OracleMergeInsertTableHintSql
        {
            get { return OracleMergeInsertTableHintSqlValue; }
            set
            {
                OracleMergeInsertHintState binder = new OracleMergeInsertHintState();
                binder.OracleMergeInsertTableHintSql2 = value;
                OracleMergeInsertTableHintSqlValue = binder.OracleMergeInsertTableHintSql2;
                ActionCallbacks.Add(binder.ApplyOracleMergeInsertTableHintSql);
            }
        }

        /// <summary>
        /// The query hint to merge-update for Oracle.
        /// </summary>
        public string OracleMergeUpdateTableHintSql
        {
            get { return OracleMergeUpdateTableHintSqlValue; }
            set
            {
                OracleMergeUpdateHintState binder = new OracleMergeUpdateHintState();
                binder.OracleMergeUpdateTableHintSql2 = value;
                OracleMergeUpdateTableHintSqlValue = binder.OracleMergeUpdateTableHintSql2;
                ActionCallbacks.Add(binder.ApplyOracleMergeUpdateTableHintSql);
            }
        }

        /// <summary>
        /// A flag used to force the select output for each DML operation.
        /// </summary>
        public bool ForceSelectOutput
        {
            get { return ForceSelectOutputValue; }
            set
            {
                // The value is kept in ForceSelectOutputValue, which the getter reads.
                ForceSelectOutputBinder binder = new ForceSelectOutputBinder();
                binder.ForceSelectOutput2 = value;
                ForceSelectOutputValue = binder.ForceSelectOutput2;
                ActionCallbacks.Add(binder.ApplyForceSelectOutput);
            }
        }

        /// <summary>
        /// The number of task to launch in parallel when <see cref="UseParallel" /> is activated.
        /// </summary>
        public int ParallelBatchByTask
        {
            get { return ParallelBatchByTaskValue; }
            set
            {
                // No range check is made; zero or negative task counts are stored and queued as
                // given.
                BatchByTaskState binder = new BatchByTaskState();
                binder.ParallelBatchByTask2 = value;
                // The value is kept in ParallelBatchByTaskValue, which the getter reads.
                ParallelBatchByTaskValue = binder.ParallelBatchByTask2;
                ActionCallbacks.Add(binder.ApplyParallelBatchByTask);
            }
        }

        /// <summary>
        /// Limit used to choose between running sequentially or in parallel.
        /// </summary>
        public int ParallelMinBatch
        {
            get { return ParallelMinBatchValue; }
            set
            {
                // No range check is made; zero or negative values are stored and queued as given.
                MinBatchState binder = new MinBatchState();
                binder.ParallelMinBatch2 = value;
                ParallelMinBatchValue = binder.ParallelMinBatch2;
                ActionCallbacks.Add(binder.ApplyParallelMinBatch);
            }
        }

        /// <summary>
        /// Limit used to choose between running sequentially or in parallel.
        /// </summary>
        public int ParallelMinRecord
        {
            get { return ParallelMinRecordValue; }
            set
            {
                // ParallelMinRecord is stored in ParallelMinRecordValue, separately from
                // ParallelMinBatch.
                MinRecordState2 binder = new MinRecordState2();
                binder.ParallelMinRecord2 = value;
                ParallelMinRecordValue = binder.ParallelMinRecord2;
                ActionCallbacks.Add(binder.ApplyParallelMinRecord);
            }
        }

        /// <summary>
        /// A flag used to launch execution into parallel.
        /// </summary>
        public bool UseParallel
        {
            get { return UseParallelValue; }
            set
            {
                // Setting UseParallel does not change ParallelBatchByTask, ParallelMinBatch or
                // ParallelMinRecord; each is queued on its own.
                ParallelState binder = new ParallelState();
                binder.UseParallel2 = value;
                UseParallelValue = binder.UseParallel2;
                ActionCallbacks.Add(binder.ApplyUseParallel);
            }
        }
    }
}
