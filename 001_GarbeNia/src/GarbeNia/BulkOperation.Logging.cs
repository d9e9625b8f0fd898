/*
 * Builds text log entries around connection opening, command execution, retries, errors and bulk
 * copies, and keeps per-table counts of affected rows. Each logging method composes one block in a
 * fresh StringBuilder. The AddLogExecuting or AddLogExecuted hook may append to it first, then
 * fixed lines follow, and the finished string is appended to LogDump when UseLogDump is set and
 * passed to Log when Log is not null. When UseStopwatchForSqlExecutingTime is set,
 * LogCommandExecuting and LogCopyStarting start one shared stopwatch, and the completion, retry
 * and error methods stop it, so each start must be followed by a stop before the next start.
 * RecordRowsAffected adds each count both to the entry for Context.TableName and to the overall
 * ResultInfo totals.
 */
using System;
using System.Data.Common;
using System.Diagnostics;
using System.Text;

// ReSharper disable once CheckNamespace
// ReSharper disable once CheckNamespace
namespace GarbeNia;

public partial class BulkOperation : IDisposable
{
    /// <summary>
    /// Writes the before executing command log.
    /// </summary>
    /// <param name="dbCommand">The database command.</param>
    /// <exception cref="Exception">Oops! The StopwatchForSqlExecutingTime is already running.</exception>
    internal void LogCommandExecuting(DbCommand dbCommand)
    {
        var log = "";

        // LogDump is created on first use and only appended to here, so it grows across every
        // logged step until something outside these methods replaces it.
        if (UseLogDump)
        {
            if (LogDump == null)
            {
                LogDump = new StringBuilder();
            }
        }

        if (UseStopwatchForSqlExecutingTime)
        {
            if (StopwatchForSqlExecutingTime == null)
            {
                StopwatchForSqlExecutingTime = new Stopwatch();
            }

            // A second start without a Completed, Retry or Error call in between means two
            // overlapping measurements, so this throws instead of timing them together.
            if (StopwatchForSqlExecutingTime.IsRunning)
            {
                throw new Exception("Oops! The StopwatchForSqlExecutingTime is already running.");
            }

            // Stopwatch.Start resumes from the elapsed time already recorded and does not reset
            // it, so with no Reset elsewhere the elapsed time adds up across commands: 40 ms, then
            // 25 ms, reads 65 ms.
            StopwatchForSqlExecutingTime.Start();
        }

        var logInfo = new StringBuilder();

        //BeforeExecuting
        if (AddLogExecuting != null)
        {
            // The hook runs before the fixed lines, so whatever it appends opens the block; here
            // it receives the command, while other methods pass a connection, an exception or the
            // copied object.
            AddLogExecuting(dbCommand, logInfo);
        }

        logInfo.AppendLine("-- Executing Command:");
        logInfo.AppendLine(dbCommand.CommandText);
        foreach (DbParameter parameter in dbCommand.Parameters)
        {
            // One line per parameter, for example "-- @id: 5 (Type = Int32, Size = 0)"; a null
            // Value concatenates as an empty string, leaving nothing after the colon.
            logInfo.AppendLine("-- " + parameter.ParameterName + ": " + parameter.Value + " (Type = " + parameter.DbType + ", Size = " + parameter.Size + ")");
        }

        logInfo.AppendLine("-- CommandTimeout:" + dbCommand.CommandTimeout);
        // DateTime.Now gives local time, and it is read after the hook and parameter lines have
        // been built.
        logInfo.AppendLine("-- Executing at " + DateTime.Now);
        log = logInfo.ToString();

        if (UseLogDump)
        {
            LogDump.Append(log);
        }

        // The same text goes to the buffer, then to Log.
        if (Log != null)
        {
            Log(log);
        }
    }

    /// <summary>
    /// Writes the after executing command log.
    /// </summary>
    /// <param name="dbCommand">The DB command.</param>
    /// <param name="result">The execution result.</param>
    internal void LogCommandCompleted(DbCommand dbCommand, string result)
    {
        var log = "";

        // This stops the stopwatch without a null check, so it relies on LogCommandExecuting
        // having created it when the flag is on; the same holds for LogDump further down.
        if (UseStopwatchForSqlExecutingTime)
        {
            StopwatchForSqlExecutingTime.Stop();
        }

        var logInfo = new StringBuilder();

        //AfterExecuting
        if (AddLogExecuted != null)
        {
            AddLogExecuted(dbCommand, logInfo);
        }

        logInfo.AppendLine("-- Completed at " + DateTime.Now);
        logInfo.AppendLine("-- Result: " + result);
        // The two blank lines end the block and separate it from the next entry in LogDump.
        logInfo.AppendLine();

        logInfo.AppendLine();
        log = logInfo.ToString();

        if (UseLogDump)
        {
            LogDump.Append(log);
        }

        if (Log != null)
        {
            Log(log);
        }
    }

    /// <summary>
    /// Writes when an On Error version the executing command result log.
    /// </summary>
    /// <param name="dbException">The DB exception.</param>
    /// <param name="delay">The delay.</param>
    internal void LogRetry(DbException dbException, TimeSpan delay)
    {
        var log = "";
        // Stopping here, and in the error methods, ends the measurement begun by
        // LogCommandExecuting so that the retried command can start it again without the "already
        // running" exception.
        if (UseStopwatchForSqlExecutingTime)
        {
            if (StopwatchForSqlExecutingTime != null)
            {
                StopwatchForSqlExecutingTime.Stop();
            }
        }

        var logInfo = new StringBuilder();
        //AfterExecuting
        if (AddLogExecuted != null)
        {
            // AddLogExecuted receives the exception here, not the command, so a hook must handle
            // several argument types.
            AddLogExecuted(dbException, logInfo);
        }

        logInfo.AppendLine("-- Failed with error: " + dbException.Message);
        // The delay is written in milliseconds, so a 1.5 second TimeSpan appears as "1500ms".
        logInfo.AppendLine("-- Retry in: " + delay.TotalMilliseconds + "ms");
        logInfo.AppendLine();
        logInfo.AppendLine();

        log = logInfo.ToString();

        if (UseLogDump)
        {
            LogDump.Append(log);
        }

        if (Log != null)
        {
            Log(log);
        }
    }

    /// <summary>
    /// Writes when executing command result log.
    /// </summary>
    /// <param name="dbException">The DB exception.</param>
    internal void LogCommandError(DbException dbException)
    {
        var log = "";
        if (UseStopwatchForSqlExecutingTime)
        {
            if (StopwatchForSqlExecutingTime != null)
            {
                StopwatchForSqlExecutingTime.Stop();
            }
        }

        var logInfo = new StringBuilder();
        //AfterExecuting
        if (AddLogExecuted != null)
        {
            AddLogExecuted(dbException, logInfo);
        }

        // Unlike LogRetry, no delay line is written, and unlike LogException the inner exception
        // is not shown.
        logInfo.AppendLine("-- Failed with error: " + dbException.Message);
        logInfo.AppendLine();
        logInfo.AppendLine();
        log = logInfo.ToString();

        if (UseLogDump)
        {
            LogDump.Append(log);
        }

        if (Log != null)
        {
            Log(log);
        }
    }

    /// <summary>
    /// Writes when a general error occurs.
    /// </summary>
    /// <param name="exception">The exception.</param>
    internal void LogException(Exception exception)
    {
        var log = "";

        if (UseStopwatchForSqlExecutingTime)
        {
            if (StopwatchForSqlExecutingTime != null)
            {
                StopwatchForSqlExecutingTime.Stop();
            }
        }

        var logInfo = new StringBuilder();
        //AfterExecuting
        if (AddLogExecuted != null)
        {
            AddLogExecuted(exception, logInfo);
        }

        logInfo.AppendLine("-- Failed with error: " + exception.Message);
        // Only the first level of InnerException is written; deeper nested exceptions are not.
        if (exception.InnerException != null)
        {
            logInfo.AppendLine("-- Inner Exception: " + exception.InnerException.Message);
        }

        logInfo.AppendLine();
        logInfo.AppendLine();
        log = logInfo.ToString();

        if (UseLogDump)
        {
            LogDump.Append(log);
        }

        if (Log != null)
        {
            Log(log);
        }
    }

    /// <summary>
    /// Writes when opening connection.
    /// </summary>
    /// <param name="dbConnection">The DB connection.</param>
    internal void LogConnectionOpening(DbConnection dbConnection)
    {
        var log = "";

        // Opening a connection stops any running measurement and starts none, so time spent
        // opening is not part of the SQL time.
        if (UseStopwatchForSqlExecutingTime)
        {
            if (StopwatchForSqlExecutingTime != null)
            {
                StopwatchForSqlExecutingTime.Stop();
            }
        }

        if (UseLogDump)
        {
            if (LogDump == null)
            {
                LogDump = new StringBuilder();
            }
        }

        var logInfo = new StringBuilder();

        //BeforeExecuting
        if (AddLogExecuting != null)
        {
            AddLogExecuting(dbConnection, logInfo);
        }

        // The connection string passes through HideConnectionSecrets first, so the raw password is
        // not written to LogDump or Log.
        logInfo.AppendLine("Opening connection: " + HideConnectionSecrets(dbConnection.ConnectionString));
        logInfo.AppendLine("Executing at " + DateTime.Now);
        log = logInfo.ToString();

        if (UseLogDump)
        {
            LogDump.Append(log);
        }

        if (Log != null)
        {
            Log(log);
        }
    }

    /// <summary>
    /// Replaces the password of a connection string before it is written to the log.
    /// </summary>
    /// <param name="connectionString">The connection string.</param>
    /// <returns>The connection string without its password.</returns>
    private static string HideConnectionSecrets(string connectionString)
    {
        try
        {
            // Assigning ConnectionString parses the key/value pairs and throws ArgumentException
            // on malformed input, which the catch below handles.
            var builder = new DbConnectionStringBuilder { ConnectionString = connectionString };
            // Both spellings are checked; for "Server=x;Pwd=abc" the Pwd value becomes "*****" and
            // Server stays as it was.
            foreach (var key in new[] { "Password", "Pwd" })
            {
                if (builder.ContainsKey(key))
                {
                    builder[key] = "*****";
                }
            }

            // The string is rebuilt from the builder, so its formatting can differ from the input
            // even when no key was masked.
            return builder.ConnectionString;
        }
        catch (ArgumentException)
        {
            // When the string cannot be parsed, an empty string is logged rather than the unmasked
            // original.
            return string.Empty;
        }
    }

    /// <summary>
    /// Writes when the connection is completed.
    /// </summary>
    /// <param name="dbConnection">The DB connection.</param>
    internal void LogConnectionCompleted(DbConnection dbConnection)
    {
        var log = "";

        if (UseStopwatchForSqlExecutingTime)
        {
            if (StopwatchForSqlExecutingTime != null)
            {
                StopwatchForSqlExecutingTime.Stop();
            }
        }

        var logInfo = new StringBuilder();

        //AfterExecuting
        if (AddLogExecuted != null)
        {
            AddLogExecuted(dbConnection, logInfo);
        }

        logInfo.AppendLine("Completed at " + DateTime.Now);
        logInfo.AppendLine();
        logInfo.AppendLine();
        log = logInfo.ToString();

        if (UseLogDump)
        {
            LogDump.Append(log);
        }

        if (Log != null)
        {
            Log(log);
        }
    }

    /// <summary>
    /// Writes the message defined in parameter.
    /// </summary>
    /// <param name="message">The message.</param>
    internal void LogMessage(string message)
    {
        // LogMessage neither touches the stopwatch nor calls either hook; it only frames the
        // message.
        if (UseLogDump)
        {
            if (LogDump == null)
            {
                LogDump = new StringBuilder();
            }
        }

        var logInfo = new StringBuilder();
        // The dash lines set off the free-text message from the command and connection blocks
        // around it.
        logInfo.AppendLine("---");
        logInfo.AppendLine(message);
        logInfo.AppendLine("---");
        logInfo.AppendLine();
        logInfo.AppendLine();

        var log = logInfo.ToString();

        if (UseLogDump)
        {
            LogDump.Append(log);
        }

        if (Log != null)
        {
            Log(log);
        }
    }

    /// <summary>
    /// Writes before copying log.
    /// </summary>
    /// <param name="objectType">Type of the object.</param>
    internal void LogCopyStarting(object objectType)
    {
        var log = "";

        if (UseLogDump)
        {
            if (LogDump == null)
            {
                LogDump = new StringBuilder();
            }
        }

        if (UseStopwatchForSqlExecutingTime)
        {
            if (StopwatchForSqlExecutingTime == null)
            {
                StopwatchForSqlExecutingTime = new Stopwatch();
            }

            // Same rule as in LogCommandExecuting: a copy cannot start timing while a command or
            // another copy is still being timed.
            if (StopwatchForSqlExecutingTime.IsRunning)
            {
                throw new Exception("Oops! The StopwatchForSqlExecutingTime is already running.");
            }

            StopwatchForSqlExecutingTime.Start();
        }

        var logInfo = new StringBuilder();

        //BeforeExecuting
        if (AddLogExecuting != null)
        {
            AddLogExecuting(objectType, logInfo);
        }

        // The table name comes from Context, not from objectType, which is passed only to the
        // hook.
        logInfo.AppendLine("Copy : " + Context.TableName);
        logInfo.AppendLine("Executing at " + DateTime.Now);
        log = logInfo.ToString();

        if (UseLogDump)
        {
            LogDump.Append(log);
        }

        if (Log != null)
        {
            Log(log);
        }
    }

    /// <summary>
    /// Writes after copying log.
    /// </summary>
    /// <param name="objectType">Type of the object.</param>
    internal void LogCopyCompleted(object objectType)
    {
        var log = "";

        if (UseStopwatchForSqlExecutingTime)
        {
            // Like LogCommandCompleted, this stops without a null check and expects
            // LogCopyStarting to have created the stopwatch.
            StopwatchForSqlExecutingTime.Stop();
        }

        var logInfo = new StringBuilder();

        //AfterExecuting
        if (AddLogExecuted != null)
        {
            AddLogExecuted(objectType, logInfo);
        }

        logInfo.AppendLine("Completed at " + DateTime.Now);
        logInfo.AppendLine();
        logInfo.AppendLine();
        log = logInfo.ToString();

        if (UseLogDump)
        {
            LogDump.Append(log);
        }

        if (Log != null)
        {
            Log(log);
        }
    }

    /// <summary>
    /// What a call to RecordRowsAffected counts: every affected row (Total) or one kind of change.
    /// </summary>
    internal enum AffectedKind
    {
        Total,
        Inserted,
        Updated,
        Deleted,
        SoftDeleted,
    }

    /// <summary>
    /// Sets the results info.
    /// </summary>
    /// <param name="operationType">Type of the operation.</param>
    /// <param name="rowsAffected">The rows affected.</param>
    internal void RecordRowsAffected(GarbeNia.BulkOperation.AffectedKind operationType, int rowsAffected = 1)
    {
        ResultInfo resultInfo = null;

        // A table's entry is created on its first recorded count, with EntityType, and is reused
        // by every later call for the same Context.TableName.
        if (!this.ResultInfo.ResultByTableName.TryGetValue(Context.TableName, out resultInfo))
        {
            resultInfo = new ResultInfo { Type = EntityType };
            this.ResultInfo.ResultByTableName.Add(Context.TableName, resultInfo);
        }

        // Each case adds to the table entry and to the overall total together, so with one table
        // the two stay equal; calling with Inserted and 3 twice gives 6 in both. A value outside
        // the listed kinds adds nothing, though the table entry is still created.
        switch (operationType)
        {
            // Total is a separate counter and is not the sum of the kind counters. Recording
            // Inserted does not raise RowsAffected.
            case AffectedKind.Total:
                resultInfo.RowsAffected += rowsAffected;
                this.ResultInfo.RowsAffected += rowsAffected;
                break;
            case AffectedKind.Inserted:
                resultInfo.RowsAffectedInserted += rowsAffected;
                this.ResultInfo.RowsAffectedInserted += rowsAffected;
                break;
            case AffectedKind.Updated:
                resultInfo.RowsAffectedUpdated += rowsAffected;
                this.ResultInfo.RowsAffectedUpdated += rowsAffected;
                break;
            case AffectedKind.Deleted:
                resultInfo.RowsAffectedDeleted += rowsAffected;
                this.ResultInfo.RowsAffectedDeleted += rowsAffected;
                break;
            case AffectedKind.SoftDeleted:
                resultInfo.RowsAffectedSoftDeleted += rowsAffected;
                this.ResultInfo.RowsAffectedSoftDeleted += rowsAffected;
                break;
        }
    }
}
