/*
 * Builds readable trace text for bulk copies, database commands, connection opens, retries and
 * failures, and sends each entry to as many as three sinks: the `_LogDump` buffer when
 * `CaptureSql` is set, `DebugWriter` and `LogCallback`. The bulk copy and command "executing"
 * methods start an optional `Stopwatch`. Their "executed" counterparts, the retry and failure
 * methods and both connection methods stop it. So calls must pair: starting while it still runs
 * throws. Entries may begin with text from `LogFormatter`, carry timestamps from `DateTime.Now`,
 * and the closing entries end with two blank lines that separate operations in the dump.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Linq;
using System.Text;

namespace GarbeNia
{
    public partial class BulkOperation
    {
        /// <summary>
        /// For debug/logging only.
        /// </summary>
        internal void Log_AddLogExecutingBulkCopy(object bulkCopy)
        {
            String log;

            // The dump buffer is created lazily and only when capturing. The matching "executed"
            // call later appends to it without creating it.
            if (CaptureSql)
            {
                if (_LogDump == null)
                {
                    _LogDump = new StringBuilder();
                }
            }

            if (UseStopwatchForSqlExecutingTime)
            {
                if (ExecutionTimer == null)
                {
                    ExecutionTimer = new Stopwatch();
                }

                // A second start without the matching stop, such as two executing calls in a row,
                // throws instead of merging two operations into one measured time.
                if (ExecutionTimer.IsRunning)
                {
                    throw new Exception("Oops! The StopwatchForSqlExecutingTime is already running.");
                }

                ExecutionTimer.Start();
            }

            var sb = new StringBuilder();

            // The formatter writes first, so its text comes before the standard lines below.
            if (LogFormatter != null)
            {
                LogFormatter(bulkCopy, sb);
            }

            // `bulkCopy` is typed as object, so `dynamic` binding reads `DestinationTableName` and
            // `BulkCopyTimeout` at runtime. An object lacking either member throws a runtime
            // binder exception here.
            sb.AppendLine("SqlBulkCopy: " + ((dynamic) bulkCopy).DestinationTableName);
            sb.AppendLine("-- BulkCopyTimeout:" + ((dynamic) bulkCopy).BulkCopyTimeout);
            sb.AppendLine("Executing at " + DateTime.Now);

            log = sb.ToString();

            // The same string goes to every enabled sink, in this order: dump, debug writer,
            // callback.
            if (CaptureSql)
            {
                _LogDump.Append(log);
            }

            if (DebugWriter != null)
            {
                DebugWriter(log);
            }

            if (LogCallback != null)
            {
                LogCallback(log);
            }
        }

        /// <summary>
        /// For debug/logging only.
        /// </summary>
        internal void Log_AddLogExecutedBulkCopy(object bulkCopy)
        {
            // There is no null check here, so this relies on `Log_AddLogExecutingBulkCopy` having
            // created `ExecutionTimer` while the stopwatch option was on.
            if (UseStopwatchForSqlExecutingTime)
            {
                ExecutionTimer.Stop();
            }

            var sb = new StringBuilder();
            sb.AppendLine("Completed at " + DateTime.Now);
            // The two blank lines close the entry, so the next operation's text starts after a
            // visible gap.
            sb.AppendLine();
            sb.AppendLine();
            var log = sb.ToString();

            if (CaptureSql)
            {
                // `_LogDump` is expected to exist already, created by the preceding executing
                // call.
                _LogDump.Append(log);
            }

            if (DebugWriter != null)
            {
                DebugWriter(log);
            }

            if (LogCallback != null)
            {
                LogCallback(log);
            }
        }

        /// <summary>
        /// For debug/logging only.
        /// </summary>
        internal void LogExecutingCommand(DbCommand command)
        {
            string log;

            if (CaptureSql)
            {
                if (_LogDump == null)
                {
                    _LogDump = new StringBuilder();
                }
            }

            if (UseStopwatchForSqlExecutingTime)
            {
                if (ExecutionTimer == null)
                {
                    ExecutionTimer = new Stopwatch();
                }

                if (ExecutionTimer.IsRunning)
                {
                    throw new Exception("Oops! The StopwatchForSqlExecutingTime is already running.");
                }

                ExecutionTimer.Start();
            }

            var sb = new StringBuilder();

            if (LogFormatter != null)
            {
                LogFormatter(command, sb);
            }

            sb.AppendLine("-- Executing Command:");
            sb.AppendLine(command.CommandText);

            // Each parameter gets one line. String concatenation turns a null value into empty
            // text, e.g. "-- @Id: 5 (Type = Int32, Size = 0)".
            foreach (DbParameter parameter in command.Parameters)
            {
                sb.AppendLine("-- " + parameter.ParameterName + ": " + parameter.Value + " (Type = " + parameter.DbType +
                              ", Size = " + parameter.Size + ")");
            }

            // The timeout is the command's own setting in seconds, recorded as configured rather
            // than measured.
            sb.AppendLine("-- CommandTimeout:" + command.CommandTimeout);
            sb.AppendLine("-- Executing at " + DateTime.Now);

            log = sb.ToString();

            if (CaptureSql)
            {
                _LogDump.Append(log);
            }

            if (DebugWriter != null)
            {
                DebugWriter(log);
            }

            if (LogCallback != null)
            {
                LogCallback(log);
            }
        }

        /// <summary>
        /// For debug/logging only.
        /// </summary>
        internal void LogExecutedCommand(DbCommand command, string result)
        {
            string log;

            if (UseStopwatchForSqlExecutingTime)
            {
                // Like the bulk copy counterpart, this stops without a null check and so depends
                // on `LogExecutingCommand` having run first.
                ExecutionTimer.Stop();
            }

            var sb = new StringBuilder();
            sb.AppendLine("-- Completed at " + DateTime.Now);
            // `result` is appended exactly as the caller passes it. A null prints as an empty
            // result.
            sb.AppendLine("-- Result: " + result);
            sb.AppendLine();
            sb.AppendLine();
            log = sb.ToString();

            if (CaptureSql)
            {
                _LogDump.Append(log);
            }

            if (DebugWriter != null)
            {
                DebugWriter(log);
            }

            if (LogCallback != null)
            {
                LogCallback(log);
            }
        }

        /// <summary>
        /// For debug/logging only.
        /// </summary>
        internal void LogRetry(DbException exception, TimeSpan retryInterval)
        {
            string log;

            // The timer is null-checked here, so a retry can be logged even when no executing call
            // ever created a timer.
            if (UseStopwatchForSqlExecutingTime)
            {
                if (ExecutionTimer != null)
                {
                    ExecutionTimer.Stop();
                }
            }

            var sb = new StringBuilder();
            sb.AppendLine("-- Failed with error: " + exception.Message);
            // `TotalMilliseconds` keeps fractions. For example, a 1.5 second interval prints
            // "Retry in: 1500ms", and 250.5 ms prints "250.5ms".
            sb.AppendLine("-- Retry in: " + retryInterval.TotalMilliseconds + "ms");
            sb.AppendLine();
            sb.AppendLine();
            log = sb.ToString();

            if (CaptureSql)
            {
                _LogDump.Append(log);
            }

            if (DebugWriter != null)
            {
                DebugWriter(log);
            }

            if (LogCallback != null)
            {
                LogCallback(log);
            }
        }

        /// <summary>
        /// For debug/logging only.
        /// </summary>
        internal void LogFailedCommand(DbException exception)
        {
            string log;

            // As in `LogRetry`, stopping is guarded, so a failure logged before any timer existed
            // does not throw.
            if (UseStopwatchForSqlExecutingTime)
            {
                if (ExecutionTimer != null)
                {
                    ExecutionTimer.Stop();
                }
            }

            var sb = new StringBuilder();
            sb.AppendLine("-- Failed with error: " + exception.Message);
            sb.AppendLine();
            sb.AppendLine();
            log = sb.ToString();

            if (CaptureSql)
            {
                _LogDump.Append(log);
            }

            if (DebugWriter != null)
            {
                DebugWriter(log);
            }

            if (LogCallback != null)
            {
                LogCallback(log);
            }
        }

        /// <summary>
        /// For debug/logging only.
        /// </summary>
        internal void LogException(Exception exception)
        {
            string log;

            if (UseStopwatchForSqlExecutingTime)
            {
                if (ExecutionTimer != null)
                {
                    ExecutionTimer.Stop();
                }
            }

            var sb = new StringBuilder();
            sb.AppendLine("-- Failed with error: " + exception.Message);
            // Only the first level of inner exception is written. Deeper nested causes are not
            // walked.
            if (exception.InnerException != null)
            {
                sb.AppendLine("-- Inner Exception: " + exception.InnerException.Message);
            }
            sb.AppendLine();
            sb.AppendLine();
            log = sb.ToString();

            if (CaptureSql)
            {
                _LogDump.Append(log);
            }

            if (DebugWriter != null)
            {
                DebugWriter(log);
            }

            if (LogCallback != null)
            {
                LogCallback(log);
            }
        }

        /// <summary>
        /// For debug/logging only.
        /// </summary>
        internal void LogOpeningConnection(DbConnection connection)
        {
            string log;

            // Opening a connection stops any running timer rather than starting one. A measurement
            // in progress therefore ends at the point the connection is opened.
            if (UseStopwatchForSqlExecutingTime)
            {
                if (ExecutionTimer != null)
                {
                    ExecutionTimer.Stop();
                }
            }

            // The buffer is created here as well, because a connection can be logged before any
            // command.
            if (CaptureSql)
            {
                if (_LogDump == null)
                {
                    _LogDump = new StringBuilder();
                }
            }

            var sb = new StringBuilder();

            if (LogFormatter != null)
            {
                LogFormatter(connection, sb);
            }

            // The `Password` and `Pwd` keys are removed before the string is logged, so those
            // credentials stay out of every sink. `DbConnectionStringBuilder` matches keys
            // case-insensitively, and `Remove` on an absent key simply returns false.
            var connectionStringBuilder = new DbConnectionStringBuilder();
            connectionStringBuilder.ConnectionString = connection.ConnectionString;
            connectionStringBuilder.Remove("Password");
            connectionStringBuilder.Remove("Pwd");

            // After the removals, the builder regenerates the connection string from its remaining
            // keys, so quoting or spacing may differ from the original.
            sb.AppendLine("Opening connection: " + connectionStringBuilder.ConnectionString);
            sb.AppendLine("Executing at " + DateTime.Now);

            log = sb.ToString();
            
            if (CaptureSql)
            {
                _LogDump.Append(log);
            }

            if (DebugWriter != null)
            {
                DebugWriter(log);
            }

            if (LogCallback != null)
            {
                LogCallback(log);
            }
        }

        /// <summary>
        /// For debug/logging only.
        /// Event is fired after the connection object is opened.
        /// </summary>
        internal void LogOpenedConnection(DbConnection connection)
        {
            string log;

            // The timer is stopped again after opening. Since `LogOpeningConnection` starts
            // nothing, this only ends a timer that some other call left running.
            if (UseStopwatchForSqlExecutingTime)
            {
                if (ExecutionTimer != null)
                {
                    ExecutionTimer.Stop();
                }
            }

            var sb = new StringBuilder();
            // This entry carries just the completion time. It does not repeat the connection
            // string written by `LogOpeningConnection`.
            sb.AppendLine("Completed at " + DateTime.Now);
            sb.AppendLine();
            sb.AppendLine();
            log = sb.ToString();

            if (CaptureSql)
            {
                _LogDump.Append(log);
            }

            if (DebugWriter != null)
            {
                DebugWriter(log);
            }

            if (LogCallback != null)
            {
                LogCallback(log);
            }
        }
        
        /// <summary>
        /// For debug/logging only.
        /// </summary>
        internal void LogMessage(String logStatement)
        { 
            // A free-form message never touches the stopwatch, so it can be logged between an
            // executing and an executed call without affecting the timing.
            if (CaptureSql)
            {
                if (_LogDump == null)
                {
                    _LogDump = new StringBuilder();
                }
            }

            var sb = new StringBuilder();
            // Dashed lines frame the message text, setting it apart from command and connection
            // entries in the dump.
            sb.AppendLine("---");
            sb.AppendLine(logStatement);
            sb.AppendLine("---");
            sb.AppendLine();
            sb.AppendLine();
            string log = sb.ToString();

            if (CaptureSql)
            {
                _LogDump.Append(log);
            }

            if (DebugWriter != null)
            {
                DebugWriter(log);
            }

            if (LogCallback != null)
            {
                LogCallback(log);
            }
        }
    }
}
