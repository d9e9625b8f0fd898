/*
 * Builds text log entries for the database steps of a bulk operation: bulk copies, commands,
 * connection opening, errors, retries and free messages. Each method formats one block in a local
 * StringBuilder and sends the same string to the SqlBuilder buffer when IsBuffering is set, and to
 * ErrorWriter and LogWriter whenever they are set. When UseStopwatchForSqlExecutingTime is set,
 * the executing methods start SqlStopwatch and the completed, error and retry methods stop it, so
 * every start needs a stop before the next start. Because Start is never paired with Reset, the
 * elapsed time adds up over all timed steps.
 */
using System;
using System.Data.Common;
using System.Diagnostics;
using System.Linq;
using System.Text;

namespace GarbeNia
{
    public partial class BulkOperation : IDisposable
    {
        #region Internal LogExecuteBulkCopy

        /// <summary>
        /// bulkCopy is read through dynamic, so any object with DestinationTableName and
        /// BulkCopyTimeout members works; a missing member fails only at run time with a binder
        /// exception.
        /// </summary>
        internal void Log_AddLogExecutingBulkCopy(object bulkCopy)
        {
            if (IsBuffering)
            {
                // The buffer is created lazily and only when buffering is on; the Append calls
                // below and in the completed methods expect it to exist by then.
                if (SqlBuilder == null) SqlBuilder = new StringBuilder();
            }

            if (UseStopwatchForSqlExecutingTime)
            {
                if (SqlStopwatch == null) SqlStopwatch = new Stopwatch();
                // Throws when an earlier executing entry was never followed by a completed or
                // error entry, because that would leave the stopwatch running.
                if (SqlStopwatch.IsRunning) throw new Exception("Oops! The StopwatchForSqlExecutingTime is already running.");
                SqlStopwatch.Start();
            }

            var line = new StringBuilder();
            // CommandLogWriter gets the bulk copy object and the line buffer before the standard
            // text is added, so anything it writes leads the entry.
            if (CommandLogWriter != null) CommandLogWriter(bulkCopy, line);

            line.AppendLine("SqlBulkCopy: " + ((dynamic)bulkCopy).DestinationTableName);
            line.AppendLine("-- BulkCopyTimeout:" + ((dynamic)bulkCopy).BulkCopyTimeout);
            line.AppendLine("Executing at " + DateTime.Now);

            var log = line.ToString();
            if (IsBuffering) SqlBuilder.Append(log);
            // ErrorWriter receives every entry, not only failures, exactly like LogWriter.
            if (ErrorWriter != null) ErrorWriter(log);
            if (LogWriter != null) LogWriter(log);
        }

        internal void Log_AddLogExecutedBulkCopy(object bulkCopy)
        {
            // There is no null check here, so when timing is on, Log_AddLogExecutingBulkCopy must
            // already have created and started SqlStopwatch.
            if (UseStopwatchForSqlExecutingTime) SqlStopwatch.Stop();

            var line = new StringBuilder();
            line.AppendLine("Completed at " + DateTime.Now);
            line.AppendLine();
            line.AppendLine();

            var log = line.ToString();

            // SqlBuilder is not created here; it is expected to exist from the matching executing
            // call.
            if (IsBuffering) SqlBuilder.Append(log);
            if (ErrorWriter != null) ErrorWriter(log);
            if (LogWriter != null) LogWriter(log);
        }

        #endregion

        #region Internal Log

        /// <summary>
        ///     Executing command.
        /// </summary>
        internal void LogExecutingCommand(DbCommand i)
        {
            if (IsBuffering)
            {
                if (SqlBuilder == null) SqlBuilder = new StringBuilder();
            }

            if (UseStopwatchForSqlExecutingTime)
            {
                if (SqlStopwatch == null) SqlStopwatch = new Stopwatch();
                if (SqlStopwatch.IsRunning) throw new Exception("Oops! The StopwatchForSqlExecutingTime is already running.");
                SqlStopwatch.Start();
            }

            var line = new StringBuilder();
            if (CommandLogWriter != null) CommandLogWriter(i, line);
            line.AppendLine("-- Executing Command:");
            line.AppendLine(i.CommandText);

            // Writes one line per parameter, for example "-- @Id: 5 (Type = Int32, Size = 0)"; a
            // null Value concatenates as empty text.
            foreach (DbParameter item in i.Parameters)
                line.AppendLine("-- " + item.ParameterName + ": " + item.Value + " (Type = " + item.DbType + ", Size = " + item.Size + ")");

            line.AppendLine("-- CommandTimeout:" + i.CommandTimeout);
            line.AppendLine("-- Executing at " + DateTime.Now);

            var log = line.ToString();
            if (IsBuffering) SqlBuilder.Append(log);
            if (ErrorWriter != null) ErrorWriter(log);
            if (LogWriter != null) LogWriter(log);
        }

        /// <summary>
        ///     Execution completed.
        /// </summary>
        internal void LogExecutedCommand(DbCommand i, string s)
        {
            // There is no null check, so when timing is on, LogExecutingCommand must have run
            // first and created the stopwatch.
            if (UseStopwatchForSqlExecutingTime) SqlStopwatch.Stop();

            var line = new StringBuilder();
            line.AppendLine("-- Completed at " + DateTime.Now);
            // s is the caller's result text, written unchanged.
            line.AppendLine("-- Result: " + s);
            line.AppendLine();
            line.AppendLine();

            var log = line.ToString();

            if (IsBuffering) SqlBuilder.Append(log);
            if (ErrorWriter != null) ErrorWriter(log);
            if (LogWriter != null) LogWriter(log);
        }

        /// <summary>
        ///     Execution failed with error message, retrying in xx ms.
        /// </summary>
        internal void LogRetryAfterError(DbException i, TimeSpan s)
        {
            // Stopping is null-checked because a failure can be logged before any executing entry
            // has created the stopwatch.
            if (UseStopwatchForSqlExecutingTime)
                if (SqlStopwatch != null) SqlStopwatch.Stop();

            var line = new StringBuilder();

            line.AppendLine("-- Failed with error: " + i.Message);
            // The delay is written in milliseconds, so a TimeSpan of 1.5 seconds gives "-- Retry
            // in: 1500ms".
            line.AppendLine("-- Retry in: " + s.TotalMilliseconds + "ms");
            line.AppendLine();
            line.AppendLine();

            var log = line.ToString();

            if (IsBuffering) SqlBuilder.Append(log);
            if (ErrorWriter != null) ErrorWriter(log);
            if (LogWriter != null) LogWriter(log);
        }

        /// <summary>
        ///     Execution failed with error message.
        /// </summary>
        internal void LogDbError(DbException i)
        {
            if (UseStopwatchForSqlExecutingTime)
                if (SqlStopwatch != null) SqlStopwatch.Stop();

            var line = new StringBuilder();

            line.AppendLine("-- Failed with error: " + i.Message);
            line.AppendLine();
            line.AppendLine();

            var log = line.ToString();

            if (IsBuffering) SqlBuilder.Append(log);
            if (ErrorWriter != null) ErrorWriter(log);
            if (LogWriter != null) LogWriter(log);
        }

        /// <summary>
        ///     Execution failed with error message.
        /// </summary>
        internal void LogError(Exception i)
        {
            if (IsBuffering)
            {
                // Unlike the DbException methods, this one creates the buffer itself, so it can be
                // the first entry written.
                if (SqlBuilder == null) SqlBuilder = new StringBuilder();
            }

            if (UseStopwatchForSqlExecutingTime)
                if (SqlStopwatch != null) SqlStopwatch.Stop();

            var line = new StringBuilder();

            line.AppendLine("-- Failed with error: " + i.Message);
            // Only the first level of inner exception is written; deeper nested exceptions are
            // not.
            if (i.InnerException != null)
                line.AppendLine("-- Inner Exception: " + i.InnerException.Message);
            line.AppendLine();
            line.AppendLine();

            var log = line.ToString();

            if (IsBuffering) SqlBuilder.Append(log);
            if (ErrorWriter != null) ErrorWriter(log);
            if (LogWriter != null) LogWriter(log);
        }

        #endregion

        #region Internal Log Connection

        /// <summary>
        ///     Opening connection.
        /// </summary>
        internal void LogOpeningConnection(DbConnection i)
        {
            // Stops any running timing before the connection entry, so the time spent opening the
            // connection is not added to SqlStopwatch.
            if (UseStopwatchForSqlExecutingTime)
                if (SqlStopwatch != null) SqlStopwatch.Stop();

            if (IsBuffering)
            {
                if (SqlBuilder == null) SqlBuilder = new StringBuilder();
            }

            var line = new StringBuilder();
            if (CommandLogWriter != null) CommandLogWriter(i, line);

            string connectionString;
            try
            {
                // The connection string is parsed so that the Password and Pwd keys can be removed
                // before logging, while all other keys are kept.
                var connectionStringBuilder = new DbConnectionStringBuilder { ConnectionString = i.ConnectionString };
                connectionStringBuilder.Remove("Password");
                connectionStringBuilder.Remove("Pwd");
                connectionString = connectionStringBuilder.ConnectionString;
            }
            catch (ArgumentException)
            {
                // When the string cannot be parsed, an empty value is logged instead of the raw
                // text, so a password in it is not written out.
                connectionString = "";
            }

            line.AppendLine("Opening connection: " + connectionString);
            line.AppendLine("Executing at " + DateTime.Now);
            var log = line.ToString();
            if (IsBuffering) SqlBuilder.Append(log);
            if (ErrorWriter != null) ErrorWriter(log);
            if (LogWriter != null) LogWriter(log);
        }

        /// <summary>
        ///     Opening completed.
        /// </summary>
        internal void LogOpenedConnection(DbConnection i)
        {
            if (UseStopwatchForSqlExecutingTime)
                if (SqlStopwatch != null) SqlStopwatch.Stop();

            var line = new StringBuilder();
            line.AppendLine("Completed at " + DateTime.Now);
            line.AppendLine();
            line.AppendLine();

            var log = line.ToString();

            if (IsBuffering) SqlBuilder.Append(log);
            if (ErrorWriter != null) ErrorWriter(log);
            if (LogWriter != null) LogWriter(log);
        }

        /// <summary>
        ///     Log a custom line.
        /// </summary>
        internal void LogMessage(string i)
        {
            if (IsBuffering)
            {
                if (SqlBuilder == null) SqlBuilder = new StringBuilder();
            }

            var line = new StringBuilder();
            // The custom text is placed between "---" lines and followed by two blank lines, which
            // separates it from the neighbouring entries in the buffer.
            line.AppendLine("---");
            line.AppendLine(i);
            line.AppendLine("---");
            line.AppendLine();
            line.AppendLine();
            var log = line.ToString();
            if (IsBuffering) SqlBuilder.Append(log);
            if (ErrorWriter != null) ErrorWriter(log);
            if (LogWriter != null) LogWriter(log);
        }

        #endregion
    }
}
