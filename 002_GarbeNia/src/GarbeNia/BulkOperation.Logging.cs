/*
 * Builds a text log of bulk operation steps and keeps per-table row counts for the result. Each
 * "executing" method builds an opening block and each "executed", failure or retry method builds a
 * closing block; the _onExecuting or _onExecuted callback writes into the block first. Each block
 * goes into the accumulated builder when notifications are enabled and is also passed to
 * ErrorHandler and ProgressHandler. The adaptor and command executing methods create the builder
 * and start the optional stopwatch, so they must run before the matching completion methods that
 * append to it and stop it. The rest of the class records rows affected, decides whether trigger
 * resolution applies, picks primary key columns for output and validates the parallel settings.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Data;
using System.Data.Common;
using GarbeNia.Internal.InformationSchema;
using System.Transactions;
using System.Text;
using System.Diagnostics;
using System.Linq;
using System.Linq.Expressions;

namespace GarbeNia
{
    /// <summary>Represents the base class for all bulk operations.</summary>
    public partial class BulkOperation : IDisposable
    {
        /// <summary>
        /// Set as the Type of each per-table ResultInfo that SetRowsAffected creates.
        /// </summary>
        internal Type EntityType;

        /// <summary>
        /// Receives every log block, the same text that is passed to ErrorHandler.
        /// </summary>
        internal Action<string> ProgressHandler;

        /// <summary>
        /// Receives every log block, including plain progress text, not only failures.
        /// </summary>
        internal Action<string> ErrorHandler;

        /// <summary>
        /// Accumulates all log blocks while NotificationsEnabled is true; created lazily by the
        /// executing and break methods.
        /// </summary>
        internal StringBuilder _internalExecutionPerformedStringBuilder;

        internal bool NotificationsEnabled;

        internal Stopwatch _stopwatchForSqlExecutingTime;

        /// <summary>
        /// Called with the connection, adaptor or command and the block's builder before the
        /// library adds its own lines, so callback text comes first in the block.
        /// </summary>
        internal Action<object, StringBuilder> _onExecuting;

        /// <summary>
        /// Called with the executed object and the closing block's builder before the completion
        /// time is appended.
        /// </summary>
        internal Action<object, StringBuilder> _onExecuted;

        /// <summary>
        /// One of the three conditions that make GetColumnPrimaryKeysFromTableOrMappedType resolve
        /// key columns.
        /// </summary>
        internal bool _forceSelectOutput;

        internal int _parallelMinBatch;

        internal int _parallelMinRecord;

        /// <summary>
        /// Returned as is by UseParallel.
        /// </summary>
        internal bool IsParallel;

        /// <summary>
        /// When true, ExecuteBulkUpdateOnkOnlyUpdateIfSynchronizeHasBeenPreformed returns true for
        /// Update actions.
        /// </summary>
        internal bool _isOnlyUpdateIfSynchronizeHasBeenPreformed;

        /// <summary>
        /// Decides which trigger kind counts in UseTriggerResolution and which branch
        /// ExecuteBulkUpdateOnkOnlyUpdateIfSynchronizeHasBeenPreformed takes.
        /// </summary>
        internal BulkOperationActionType ActionType;

        internal int _parallelBatchByTask;

        /// <summary>Gets or sets the database connection string.</summary>
        public string ConnectionString { get; set; }

        /// <summary>Gets or sets a boolean value which indicates if the Stopwatch must be used for the sql query execution.</summary>
        /// <eremarks><para><para>Use StopwatchForSqlExecutingTime property to retrieve the time elapsed.</para></para></eremarks>
        public bool UseStopwatchForSqlExecutingTime { get; set; }

        /// <summary>Gets the stopwatch instance for the sql query execution.</summary>
        /// <eremarks><para><para>Use UseStopwatchForSqlExecutingTime property to activate the Stopwatch.</para></para></eremarks>
        public Stopwatch StopwatchForSqlExecutingTime { get => _stopwatchForSqlExecutingTime; set => _stopwatchForSqlExecutingTime = value; }

        /// <summary>Gets or sets a boolean value which specify if the 'OUTPUT' part of SQL will be sent to Microsoft Sql Server even through the output is not required.</summary>
        public bool ForceSelectOutput { get; set; }

        /// <summary>Gets or sets the number of tasks that the operation will be separate in parallel.</summary>
        public int ParallelBatchByTask { get; set; }

        /// <summary>Gets or sets the minimum number of elements required per bacth.</summary>
        public int ParallelMinBatch { get; set; }

        /// <summary>Gets or sets the minimum number of elements in the list required to perform the operation in parallel.</summary>
        public int ParallelMinRecord { get; set; }

        /// <summary>Gets or sets the DbProvider.</summary>
        public ProviderType Provider { get; set; }

        /// <summary>Gets or sets a boolean value which indicates if the 'OUTPUT' part of SQL will be sent to Microsoft Sql Server even through the output is not required when Trigger exist on destination table.</summary>
        public bool ForceTriggerResolution { get; set; }

        /// <summary>Gets or sets the result information.</summary>
        public ResultInfo ResultInfo { get; set; }

        /// <summary>Gets or sets the rows affected.</summary>
        public int RowsAffected { get; set; }

        /// <summary>
        /// Writes the opening block for a connection: callback text, then the connection string
        /// without password keys, then the local start time.
        /// </summary>
        internal void CheckInternalExecutionPerforming(DbConnection connection)
        {
            string s = null;

            if (UseStopwatchForSqlExecutingTime && _stopwatchForSqlExecutingTime != null)
            {
                _stopwatchForSqlExecutingTime.Stop();
            }

            if (NotificationsEnabled)
            {
                if (_internalExecutionPerformedStringBuilder == null)
                {
                    _internalExecutionPerformedStringBuilder = new StringBuilder();
                }
            }

            var sbOnExecuting = new StringBuilder();

            _onExecuting?.Invoke(connection, sbOnExecuting);

            // Parsing the string into key/value pairs lets the password entries be removed by key
            // before logging; entries under any other key name remain in the logged text.
            var connectionStringBuilder = new DbConnectionStringBuilder { ConnectionString = connection.ConnectionString };
            connectionStringBuilder.Remove("Password");
            connectionStringBuilder.Remove("Pwd");

            sbOnExecuting.AppendLine("Opening connection: " + connectionStringBuilder.ConnectionString);
            sbOnExecuting.AppendLine("Executing at " + DateTime.Now);

            s = sbOnExecuting.ToString();

            if (NotificationsEnabled)
            {
                _internalExecutionPerformedStringBuilder.Append(s);
            }

            // The same text is sent to both handlers and to the builder, so all three sinks see
            // identical blocks.
            ErrorHandler?.Invoke(s);

            ProgressHandler?.Invoke(s);
        }

        /// <summary>
        /// Writes the closing block for a connection; the two trailing blank lines separate it from
        /// the next entry.
        /// </summary>
        internal void CheckInternalExecutionPerformed(DbConnection connection)
        {
            string s = null;

            if (UseStopwatchForSqlExecutingTime && _stopwatchForSqlExecutingTime != null)
            {
                _stopwatchForSqlExecutingTime.Stop();
            }

            var sbOnExecuted = new StringBuilder();

            _onExecuted?.Invoke(connection, sbOnExecuted);

            sbOnExecuted.AppendLine("Completed at " + DateTime.Now);
            sbOnExecuted.AppendLine();
            sbOnExecuted.AppendLine();

            s = sbOnExecuted.ToString();

            if (NotificationsEnabled)
            {
                // Relies on an earlier executing or break call having created the builder while
                // notifications are enabled.
                _internalExecutionPerformedStringBuilder.Append(s);
            }

            ErrorHandler?.Invoke(s);

            ProgressHandler?.Invoke(s);
        }

        /// <summary>
        /// Wraps a message between "---" lines; for message "Step 2" the block is "---", "Step 2",
        /// "---" and two blank lines.
        /// </summary>
        internal void AppendInternalExecutionPerformedStringBuilderBreak(string message)
        {
            if (NotificationsEnabled)
            {
                if (_internalExecutionPerformedStringBuilder == null)
                {
                    _internalExecutionPerformedStringBuilder = new StringBuilder();
                }
            }

            StringBuilder sb = new StringBuilder();
            sb.AppendLine("---");
            sb.AppendLine(message);
            sb.AppendLine("---");
            sb.AppendLine();
            sb.AppendLine();

            string s = sb.ToString();

            if (NotificationsEnabled)
            {
                _internalExecutionPerformedStringBuilder.Append(s);
            }

            ErrorHandler?.Invoke(s);

            ProgressHandler?.Invoke(s);
        }

        /// <summary>
        /// Opening block for an adaptor copy: starts the stopwatch when enabled, then logs the
        /// destination table name from context and the local start time.
        /// </summary>
        internal void CheckInternalExecutionPerforming(object adaptor)
        {
            string s = null;

            if (NotificationsEnabled)
            {
                if (_internalExecutionPerformedStringBuilder == null)
                {
                    _internalExecutionPerformedStringBuilder = new StringBuilder();
                }
            }

            if (UseStopwatchForSqlExecutingTime)
            {
                if (_stopwatchForSqlExecutingTime == null)
                {
                    _stopwatchForSqlExecutingTime = new Stopwatch();
                }

                // A running stopwatch means an earlier start had no matching stop; throwing keeps
                // one elapsed time from covering two executions.
                if (_stopwatchForSqlExecutingTime.IsRunning)
                {
                    throw new Exception("Oops! The StopwatchForSqlExecutingTime is already running.");
                }

                _stopwatchForSqlExecutingTime.Start();
            }

            var sbOnExecuting = new StringBuilder();

            _onExecuting?.Invoke(adaptor, sbOnExecuting);

            sbOnExecuting.AppendLine("Copy : " + context.DestinationTableName);
            sbOnExecuting.AppendLine("Executing at " + DateTime.Now);

            s = sbOnExecuting.ToString();

            if (NotificationsEnabled)
            {
                _internalExecutionPerformedStringBuilder.Append(s);
            }

            ErrorHandler?.Invoke(s);

            ProgressHandler?.Invoke(s);
        }

        /// <summary>
        /// Closing block for an adaptor copy; stops the stopwatch that the adaptor executing
        /// overload started.
        /// </summary>
        internal void CheckInternalExecutionPerformed(object adaptor)
        {
            string s = null;

            if (UseStopwatchForSqlExecutingTime)
            {
                _stopwatchForSqlExecutingTime.Stop();
            }

            var sbOnExecuted = new StringBuilder();

            _onExecuted?.Invoke(adaptor, sbOnExecuted);

            sbOnExecuted.AppendLine("Completed at " + DateTime.Now);
            sbOnExecuted.AppendLine();
            sbOnExecuted.AppendLine();

            s = sbOnExecuted.ToString();

            if (NotificationsEnabled)
            {
                _internalExecutionPerformedStringBuilder.Append(s);
            }

            ErrorHandler?.Invoke(s);

            ProgressHandler?.Invoke(s);
        }

        /// <summary>
        /// Logs a command as runnable SQL: its text, then one "--" comment line per parameter, the
        /// timeout and the start time, so the block can be pasted into a query window.
        /// </summary>
        internal void Log_AddLogExecutingSqlCommand(DbCommand command)
        {
            if (NotificationsEnabled && _internalExecutionPerformedStringBuilder == null)
            {
                _internalExecutionPerformedStringBuilder = new StringBuilder();
            }

            if (UseStopwatchForSqlExecutingTime)
            {
                // The stopwatch is created once and reused, so its elapsed time keeps growing
                // across commands unless it is reset elsewhere.
                _stopwatchForSqlExecutingTime ??= new Stopwatch();

                if (_stopwatchForSqlExecutingTime.IsRunning)
                {
                    throw new Exception("Oops! The StopwatchForSqlExecutingTime is already running.");
                }

                _stopwatchForSqlExecutingTime.Start();
            }

            var sb = new StringBuilder();

            _onExecuting?.Invoke(command, sb);

            sb.AppendLine(command.CommandText);

            foreach (DbParameter parameter in command.Parameters)
            {
                // For a parameter @Id with value 5, DbType Int32 and Size 0 this writes "-- @Id: 5
                // (Type = Int32, Size = 0)"; a null value adds nothing between the colon and the
                // bracket.
                sb.AppendLine("-- " + parameter.ParameterName + ": " + parameter.Value + " (Type = " + parameter.DbType + ", Size = " + parameter.Size + ")");
            }

            sb.AppendLine("-- CommandTimeout:" + command.CommandTimeout);
            sb.AppendLine("-- Executing at " + DateTime.Now);

            WriteLog(sb.ToString());
        }

        /// <summary>
        /// Closing block for a command, with the caller's result text appended after the completion
        /// time.
        /// </summary>
        internal void Log_AddLogExecutedSqlCommand(DbCommand command, string result)
        {
            if (UseStopwatchForSqlExecutingTime && _stopwatchForSqlExecutingTime != null)
            {
                _stopwatchForSqlExecutingTime.Stop();
            }

            var sb = new StringBuilder();

            _onExecuted?.Invoke(command, sb);

            sb.AppendLine("-- Completed at " + DateTime.Now);
            sb.AppendLine("-- Result: " + result);
            sb.AppendLine();
            sb.AppendLine();

            WriteLog(sb.ToString());
        }

        /// <summary>
        /// Logs a failed command with its message and only the first inner exception message;
        /// deeper inner exceptions are not logged.
        /// </summary>
        internal void Log_AddLogExecutedSqlCommandException(Exception exception)
        {
            if (UseStopwatchForSqlExecutingTime && _stopwatchForSqlExecutingTime != null)
            {
                _stopwatchForSqlExecutingTime.Stop();
            }

            var sb = new StringBuilder();
            sb.AppendLine("-- Failed with error: " + exception.Message);

            if (exception.InnerException != null)
            {
                sb.AppendLine("-- Inner Exception: " + exception.InnerException.Message);
            }

            sb.AppendLine();
            sb.AppendLine();

            WriteLog(sb.ToString());
        }

        /// <summary>
        /// Logs a transient failure before a retry; an interval of 1.5 seconds appears as "Retry
        /// in: 1500ms".
        /// </summary>
        internal void LogTransientRetry(DbException exception, TimeSpan retryInterval)
        {
            if (UseStopwatchForSqlExecutingTime && _stopwatchForSqlExecutingTime != null)
            {
                _stopwatchForSqlExecutingTime.Stop();
            }

            var sb = new StringBuilder();
            sb.AppendLine("-- Failed with error: " + exception.Message);
            sb.AppendLine("-- Retry in: " + retryInterval.TotalMilliseconds + "ms");
            sb.AppendLine();
            sb.AppendLine();

            WriteLog(sb.ToString());
        }

        /// <summary>
        /// Shared sink for the command log methods, sending one block to the builder (when
        /// notifications are enabled) and both handlers.
        /// </summary>
        private void WriteLog(string s)
        {
            if (NotificationsEnabled)
            {
                _internalExecutionPerformedStringBuilder.Append(s);
            }

            ErrorHandler?.Invoke(s);

            ProgressHandler?.Invoke(s);
        }

        /// <summary>
        /// Finds or creates the ResultInfo entry for the current destination table, then adds rows
        /// to both that entry and the overall ResultInfo. For example, inserts of 10 and then 5
        /// rows on one table give 15 on the table entry and 15 more on the totals. Values not
        /// listed in the switch still create the entry but change no count.
        /// </summary>
        internal void SetRowsAffected(NotificationType type, int rows = 1)
        {
            ResultInfo resultInfo = null;

            if (ResultInfo.ResultByTableName.TryGetValue(context.DestinationTableName, out resultInfo) == false)
            {
                resultInfo = new ResultInfo
                {
                    Type = EntityType
                };

                ResultInfo.ResultByTableName.Add(context.DestinationTableName, resultInfo);
            }

            switch (type)
            {
                case NotificationType.CurrentTableRowsAffected:
                    resultInfo.RowsAffected += rows;
                    ResultInfo.RowsAffected += rows;
                    break;

                case NotificationType.CurrentTableRowsAffectedInserted:
                    resultInfo.RowsAffectedInserted += rows;
                    ResultInfo.RowsAffectedInserted += rows;
                    break;

                case NotificationType.CurrentTableRowsAffectedUpdated:
                    resultInfo.RowsAffectedUpdated += rows;
                    ResultInfo.RowsAffectedUpdated += rows;
                    break;

                case NotificationType.CurrentTableRowsAffectedDeleted:
                    resultInfo.RowsAffectedDeleted += rows;
                    ResultInfo.RowsAffectedDeleted += rows;
                    break;

                case NotificationType.CurrentTableRowsAffectedSoftDeleted:
                    resultInfo.RowsAffectedSoftDeleted += rows;
                    ResultInfo.RowsAffectedSoftDeleted += rows;
                    break;
            }
        }

        /// <summary>
        /// Returns true when the table has a trigger matching the action or ForceTriggerResolution
        /// is set. Insert triggers count for Insert, Merge and Synchronize, update triggers for
        /// Update and delete triggers for Delete. A Merge on a table with only an update trigger
        /// therefore returns false, while forcing returns true for those five actions.
        /// </summary>
        internal bool UseTriggerResolution()
        {
            if (context.DestinationTable.HasInsertTrigger || ForceTriggerResolution)
            {
                if (ActionType == BulkOperationActionType.Insert || ActionType == BulkOperationActionType.Merge || ActionType == BulkOperationActionType.Synchronize)
                {
                    return true;
                }
            }

            if (context.DestinationTable.HasUpdateTrigger || ForceTriggerResolution)
            {
                if (ActionType == BulkOperationActionType.Update)
                {
                    return true;
                }
            }

            // The last check returns directly, so any other action type reaching it gives false.
            if (context.DestinationTable.HasDeleteTrigger || ForceTriggerResolution)
            {
                return ActionType == BulkOperationActionType.Delete;
            }

            return false;
        }

        /// <summary>
        /// Resolves context.ColumnsPrimaryKey only when output is forced globally, forced on this
        /// operation, or trigger resolution applies. It tries, in order: destination table keys
        /// when staging and table both have keys, staging key columns mapped to their destination,
        /// explicit primary key mappings, table keys, and finally all mapped staging columns.
        /// </summary>
        void GetColumnPrimaryKeysFromTableOrMappedType()
        {
            // The null check keeps UseTriggerResolution from being called without a destination
            // table.
            bool useTriggerResolution = context.DestinationTable != null && UseTriggerResolution();

            if (BulkOperationManager.ForceSelectOutput || _forceSelectOutput || useTriggerResolution)
            {
                // Non SQL Server providers return here and leave IsColumnsPrimaryKeyResolved
                // unchanged.
                if (Provider != ProviderType.SqlServer && Provider != ProviderType.MiniProfilerSqlServer && Provider != ProviderType.GlimpseSqlServer && Provider != ProviderType.HibernatingRhinosAppenderSqlServer)
                {
                    return;
                }

                if (context.StagingColumns.Count > 0 && context.StagingColumns.Any(x => x.IsPrimaryKey) && context.DestinationTable.Columns.Any(x => x.IsPrimaryKey))
                {
                    context.IsColumnsPrimaryKeyResolved = true;
                    context.ColumnsPrimaryKey = context.DestinationTable.Columns.Where(x => x.IsPrimaryKey).ToList();
                    return;
                }

                if (context.StagingColumns.Count > 0 && context.StagingColumns.Any(x => x.IsPrimaryKey))
                {
                    context.IsColumnsPrimaryKeyResolved = true;
                    context.ColumnsPrimaryKey = context.StagingColumns.Where(x => x.IsPrimaryKey).Select(x => x.DestinationColumn).ToList();
                    return;
                }

                // From here the keys count as resolved even if the resulting list ends up empty.
                context.IsColumnsPrimaryKeyResolved = true;

                if (context.PrimaryKeyMappings != null && context.PrimaryKeyMappings.Count > 0)
                {
                    context.ColumnsPrimaryKey = context.PrimaryKeyMappings.Select(x => x.DestinationColumn).ToList();
                    return;
                }

                context.ColumnsPrimaryKey = context.DestinationTable.Columns.Where(x => x.IsPrimaryKey).ToList();

                // For a table with no key that allows a mapped key, staging columns A and B both
                // mapped make A and B the key; if any staging column has no destination column,
                // the list stays empty.
                if (context.ColumnsPrimaryKey.Count == 0 && context.DestinationTable.AllowMappedPrimaryKey && context.StagingColumns.All(x => x.DestinationColumn != null))
                {
                    context.ColumnsPrimaryKey = context.StagingColumns.Select(x => x.DestinationColumn).ToList();
                }
            }
        }

        bool UseParallel()
        {
            return IsParallel;
        }

        /// <summary>
        /// Reads the internal _parallelBatchByTask field, not the public ParallelBatchByTask
        /// auto-property; 0 or less throws.
        /// </summary>
        void CheckParallelBatchByTask()
        {
            if (_parallelBatchByTask < 1)
            {
                throw new Exception("Invalid ParallelBatchByTask value. The value must be greater than Zero.");
            }
        }

        /// <summary>
        /// Zero is accepted here; only negative values throw.
        /// </summary>
        void CheckParallelMinBatch()
        {
            if (_parallelMinBatch < 0)
            {
                throw new Exception("Invalid ParallelMinBatch value. The value must be greater than or equal to Zero.");
            }
        }

        /// <summary>
        /// Zero is accepted; only a negative minimum record count throws.
        /// </summary>
        void CheckParallelMinRecord()
        {
            if (_parallelMinRecord < 0)
            {
                throw new Exception("Invalid ParallelMinRecord value. The value must be greater than or equal to Zero.");
            }
        }

        /// <summary>
        /// Returns true for every action except an Update whose compare columns contain no
        /// "SoftDeleted" accessor and whose synchronize flag is unset; that case returns the
        /// InternalOptions value. An empty compare list satisfies All, so it also returns the
        /// option value.
        /// </summary>
        bool ExecuteBulkUpdateOnkOnlyUpdateIfSynchronizeHasBeenPreformed()
        {
            if ((ActionType == BulkOperationActionType.Update
                && context.ColumnsCompare.All(x => x.Accessor.ToString() != "SoftDeleted")
                && !_isOnlyUpdateIfSynchronizeHasBeenPreformed))
            {
                return InternalOptions.IsBulkUpdateFromSynchronizeSoftDelete;
            }

            return true;
        }
    }
}
