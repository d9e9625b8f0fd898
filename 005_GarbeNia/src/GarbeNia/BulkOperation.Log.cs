/*
 * Builds human-readable trace text around bulk copies, commands, connection opens, errors and
 * free-form messages, and sends each finished block to up to three sinks: the LogDump buffer when
 * UseLogDump is set, then AttachedLog, then Log. The "executing" methods lazily create the shared
 * buffer and stopwatch and start the stopwatch; the "executed" and failure methods stop it, so
 * calls are expected in executing-then-completed pairs. Each block ends with two blank lines so
 * consecutive entries stay visually separated in the dump.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Text;
using System.Diagnostics;

namespace GarbeNia
{
    public partial class BulkOperation : IDisposable
    {
        #region Log

        /// <summary>
        /// The argument is dynamic, so DestinationTableName and BulkCopyTimeout are bound at
        /// runtime; an object lacking either member fails when the text is built, after the
        /// stopwatch has already been started.
        /// </summary>
        internal void Log_AddLogExecutingBulkCopy(dynamic bulkCopy)
        {
            if (this.UseLogDump)
            {
                // The buffer is created here, so any later completed or failure call that appends
                // to LogDump depends on an earlier executing call having run while UseLogDump was
                // set.
                if (this.LogDump == null)
                    this.LogDump = new StringBuilder();
            }

            if (this.UseStopwatchForSqlExecutingTime)
            {
                if (this.StopwatchForSqlExecutingTime == null)
                    this.StopwatchForSqlExecutingTime = new Stopwatch();
                // Starting an already running stopwatch would merge two operations into one
                // measurement, so a second executing call without a stop in between is rejected.
                if (this.StopwatchForSqlExecutingTime.IsRunning)
                    throw new Exception("Oops! The StopwatchForSqlExecutingTime is already running.");
                this.StopwatchForSqlExecutingTime.Start();
            }

            var sb = new StringBuilder();
            // The caller's hook writes first, so whatever it adds appears above the standard lines
            // of this entry.
            if (this.AddLogExecuting != null)
            {
                this.AddLogExecuting(bulkCopy, sb);
            }

            sb.AppendLine("SqlBulkCopy: " + bulkCopy.DestinationTableName);
            sb.AppendLine("-- BulkCopyTimeout:" + bulkCopy.BulkCopyTimeout);
            sb.AppendLine("Executing at " + DateTime.Now.ToString());

            var log = sb.ToString();

            if (this.UseLogDump)
                this.LogDump.Append(log);

            // Both callbacks receive the same finished text as the buffer. Each one is invoked
            // even when UseLogDump is false.
            if (this.AttachedLog != null)
                this.AttachedLog(log);

            if (this.Log != null)
                this.Log(log);
        }

        /// <summary>
        /// Stops the stopwatch without a null check, which assumes Log_AddLogExecutingBulkCopy ran
        /// first with the same settings and created it.
        /// </summary>
        internal void Log_AddLogExecutedBulkCopy(object bulkCopy)
        {
            if (this.UseStopwatchForSqlExecutingTime)
            {
                this.StopwatchForSqlExecutingTime.Stop();
            }

            var sb = new StringBuilder();

            // Only a timestamp is written; the table name is not repeated, so the entry reads as
            // the tail of the preceding executing block.
            sb.AppendLine("Completed at " + DateTime.Now.ToString());

            sb.AppendLine();
            sb.AppendLine();

            var log = sb.ToString();

            if (this.UseLogDump)
                this.LogDump.Append(log);

            if (this.AttachedLog != null)
                this.AttachedLog(log);

            if (this.Log != null)
                this.Log(log);
        }

        /// <summary>
        /// Same flow as the bulk copy variant: prepare buffer and stopwatch, let the hook write,
        /// then record the SQL text, every parameter and the timeout.
        /// </summary>
        internal void LogExecutingCommand(System.Data.Common.DbCommand command)
        {
            if (this.UseLogDump)
            {
                if (this.LogDump == null)
                    this.LogDump = new StringBuilder();
            }

            if (this.UseStopwatchForSqlExecutingTime)
            {
                if (this.StopwatchForSqlExecutingTime == null)
                    this.StopwatchForSqlExecutingTime = new Stopwatch();
                if (this.StopwatchForSqlExecutingTime.IsRunning)
                    throw new Exception("Oops! The StopwatchForSqlExecutingTime is already running.");
                this.StopwatchForSqlExecutingTime.Start();
            }

            var sb = new StringBuilder();
            if (this.AddLogExecuting != null)
            {
                this.AddLogExecuting(command, sb);
            }

            sb.AppendLine("-- Executing Command:");
            sb.AppendLine(command.CommandText);

            foreach (var p in command.Parameters)
            {
                // Each parameter is cast to DbParameter, so a provider collection holding other
                // element types throws here.
                var parameter = (DbParameter)p;
                // A null Value concatenates as empty text, e.g. "-- @id:  (Type = Int32, Size =
                // 0)".
                sb.AppendLine("-- " + parameter.ParameterName + ": " + parameter.Value + " (Type = " + parameter.DbType + ", Size = " + parameter.Size + ")");
            }

            sb.AppendLine("-- CommandTimeout:" + command.CommandTimeout.ToString());
            sb.AppendLine("-- Executing at " + DateTime.Now.ToString());

            var log = sb.ToString();

            if (this.UseLogDump)
                this.LogDump.Append(log);

            if (this.AttachedLog != null)
                this.AttachedLog(log);

            if (this.Log != null)
                this.Log(log);
        }

        /// <summary>
        /// The result string is supplied by the caller and written verbatim; as with the bulk copy
        /// completion, the stopwatch and buffer must already exist.
        /// </summary>
        internal void LogExecutedCommand(DbCommand command, string result)
        {
            if (this.UseStopwatchForSqlExecutingTime)
            {
                this.StopwatchForSqlExecutingTime.Stop();
            }

            var sb = new StringBuilder();
            sb.AppendLine("-- Completed at " + DateTime.Now.ToString());
            sb.AppendLine("-- Result: " + result);
            sb.AppendLine();
            sb.AppendLine();

            var log = sb.ToString();

            if (this.UseLogDump)
                this.LogDump.Append(log);

            if (this.AttachedLog != null)
                this.AttachedLog(log);

            if (this.Log != null)
                this.Log(log);
        }

        /// <summary>
        /// Failure paths check the stopwatch for null because an error can be logged before any
        /// executing call created it.
        /// </summary>
        internal void LogRetryingAfterError(DbException d, TimeSpan timeSpentOnError)
        {
            if (this.UseStopwatchForSqlExecutingTime)
            {
                if (this.StopwatchForSqlExecutingTime != null)
                    this.StopwatchForSqlExecutingTime.Stop();
            }

            var sb = new StringBuilder();

            sb.AppendLine("-- Failed with error: " + d.Message);
            // The delay is printed in milliseconds, so a TimeSpan of 1.5 seconds yields "-- Retry
            // in: 1500ms".
            sb.AppendLine("-- Retry in: " + timeSpentOnError.TotalMilliseconds.ToString() + "ms");
            sb.AppendLine();
            sb.AppendLine();

            var log = sb.ToString();

            if (this.UseLogDump)
                this.LogDump.Append(log);

            if (this.AttachedLog != null)
                this.AttachedLog(log);

            if (this.Log != null)
                this.Log(log);
        }

        /// <summary>
        /// Same as the retry entry but without a delay line, for an error that ends the operation.
        /// </summary>
        internal void LogFailedCommand(DbException d)
        {
            if (this.UseStopwatchForSqlExecutingTime)
            {
                if (this.StopwatchForSqlExecutingTime != null)
                    this.StopwatchForSqlExecutingTime.Stop();
            }

            var sb = new StringBuilder();

            sb.AppendLine("-- Failed with error: " + d.Message);
            sb.AppendLine();
            sb.AppendLine();

            var log = sb.ToString();

            if (this.UseLogDump)
                this.LogDump.Append(log);

            if (this.AttachedLog != null)
                this.AttachedLog(log);

            if (this.Log != null)
                this.Log(log);
        }

        /// <summary>
        /// Accepts any exception rather than only DbException; the text uses the value locally
        /// named result but returns nothing.
        /// </summary>
        internal void LogException(Exception d)
        {
            string result;

            if (this.UseStopwatchForSqlExecutingTime)
            {
                if (this.StopwatchForSqlExecutingTime != null)
                    this.StopwatchForSqlExecutingTime.Stop();
            }

            var sb = new StringBuilder();

            sb.AppendLine("-- Failed with error: " + d.Message);
            // Only one level of inner exception is written; deeper nested causes are not followed.
            if (d.InnerException != null)
                sb.AppendLine("-- Inner Exception: " + d.InnerException.Message);
            sb.AppendLine();
            sb.AppendLine();

            result = sb.ToString();

            if (this.UseLogDump)
                this.LogDump.Append(result);

            if (this.AttachedLog != null)
                this.AttachedLog(result);

            if (this.Log != null)
                this.Log(result);
        }

        /// <summary>
        /// Stops any running measurement and starts none, so time spent opening the connection is
        /// not added to the stopwatch by this call.
        /// </summary>
        internal void LogOpeningConnection(DbConnection connection)
        {
            string result;

            if (this.UseStopwatchForSqlExecutingTime)
            {
                if (this.StopwatchForSqlExecutingTime != null)
                    this.StopwatchForSqlExecutingTime.Stop();
            }

            if (this.UseLogDump)
            {
                if (this.LogDump == null)
                    this.LogDump = new StringBuilder();
            }

            var sb = new StringBuilder();

            if (this.AddLogExecuting != null)
            {
                this.AddLogExecuting(connection, sb);
            }

            // The connection string passes through RemoveCredentials first, so no password entry
            // reaches the buffer or the callbacks.
            sb.AppendLine("Opening connection: " + RemoveCredentials(connection.ConnectionString));
            sb.AppendLine("Executing at " + DateTime.Now.ToString());

            result = sb.ToString();

            if (this.UseLogDump)
                this.LogDump.Append(result);

            if (this.AttachedLog != null)
                this.AttachedLog(result);

            if (this.Log != null)
                this.Log(result);
        }

        /// <summary>
        /// Parses the string with the generic DbConnectionStringBuilder, whose keys compare
        /// case-insensitively, and drops both common password keys; for "Server=a;Pwd=b" only the
        /// Server entry remains.
        /// </summary>
        private static string RemoveCredentials(string connectionString)
        {
            try
            {
                var builder = new DbConnectionStringBuilder();
                builder.ConnectionString = connectionString;
                builder.Remove("Password");
                builder.Remove("Pwd");
                return builder.ConnectionString;
            }
            catch (ArgumentException)
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Mirrors LogOpeningConnection with a completion timestamp; the null check lets it run
        /// even if no SQL stopwatch was ever created.
        /// </summary>
        internal void LogConnectionOpened(DbConnection connection)
        {
            if (this.UseStopwatchForSqlExecutingTime)
            {
                if (this.StopwatchForSqlExecutingTime != null)
                    this.StopwatchForSqlExecutingTime.Stop();
            }

            var sb = new StringBuilder();
            sb.AppendLine("Completed at " + DateTime.Now.ToString());
            sb.AppendLine();
            sb.AppendLine();

            var log = sb.ToString();

            if (this.UseLogDump)
                this.LogDump.Append(log);

            if (this.AttachedLog != null)
                this.AttachedLog(log);

            if (this.Log != null)
                this.Log(log);
        }

        /// <summary>
        /// Writes an arbitrary caller message without touching the stopwatch, so it can be
        /// interleaved between an executing and a completed call without affecting timing.
        /// </summary>
        internal void LogMessageBlock(string target)
        {
            if (this.UseLogDump)
            {
                if (this.LogDump == null)
                    this.LogDump = new StringBuilder();
            }

            var sb = new StringBuilder();
            // The dashed lines above and below set the message apart from the SQL entries around
            // it in the dump.
            sb.AppendLine("---");
            sb.AppendLine(target);
            sb.AppendLine("---");
            sb.AppendLine();
            sb.AppendLine();

            var log = sb.ToString();

            if (this.UseLogDump)
                this.LogDump.Append(log);

            if (this.AttachedLog != null)
                this.AttachedLog(log);

            if (this.Log != null)
                this.Log(log);
        }

        #endregion Log
    }
}
