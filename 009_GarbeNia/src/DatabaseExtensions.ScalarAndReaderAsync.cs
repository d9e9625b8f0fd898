/*
 * Async extension methods on the Entity Framework Database run raw SQL over its DbConnection. They
 * return results in four ways: through a reader callback, as a raw scalar, as a scalar cast or
 * converted to T, or as an XmlReader over text gathered from result rows. Each group funnels into
 * a core method that takes an Action<DbCommand> to configure a command created from
 * Database.Connection. The other overloads build that action from command text, optional
 * parameters, a CommandType and an optional transaction, and fill in what is omitted with null
 * parameters, CommandType.Text and no transaction. ExecuteScalarAsAsync and ExecuteScalarToAsync
 * sit on top of ExecuteScalarAsync and differ only in how they turn the returned object into T.
 */
using System;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;

namespace Z.EntityFramework.Extensions;

public static partial class DatabaseExtensions
{
    /// <summary>
    /// Fullest reader overload: every shorter ExecuteReaderAsync overload below ends here. It turns
    /// its arguments into a command-configuring lambda and passes that, with readerAction, to the
    /// overload that takes an Action&lt;DbCommand&gt;.
    /// </summary>
    public static Task ExecuteReaderAsync(this System.Data.Entity.Database @this, string cmdText, DbParameter[] parameters, CommandType commandType, DbTransaction transaction, Func<DbDataReader, Task> readerAction, CancellationToken cancellationToken = default(CancellationToken))
    {
        // The lambda runs only once that overload creates a command, so cmdText, parameters,
        // commandType and transaction are captured here and applied later to the fresh command.
        return ExecuteReaderAsync(@this, cmd =>
        {
            cmd.CommandText = cmdText;
            // A null array means the command runs with no parameters. Adding the same DbParameter
            // instances to a second command while they still belong to another command's
            // collection is rejected by common providers.
            if (parameters != null)
            {
                cmd.Parameters.AddRange(parameters);
            }
            cmd.CommandType = commandType;
            cmd.Transaction = transaction;
        }, readerAction, cancellationToken);
    }

    /// <summary>
    /// Text-only shortcut: no parameters, CommandType.Text, no transaction. The overloads that
    /// follow each supply one or two of these and default the rest the same way.
    /// </summary>
    public static Task ExecuteReaderAsync(this System.Data.Entity.Database @this, string cmdText, Func<DbDataReader, Task> readerAction, CancellationToken cancellationToken = default(CancellationToken))
    {
        return ExecuteReaderAsync(@this, cmdText, null, CommandType.Text, null, readerAction, cancellationToken);
    }

    public static Task ExecuteReaderAsync(this System.Data.Entity.Database @this, string cmdText, DbTransaction transaction, Func<DbDataReader, Task> readerAction, CancellationToken cancellationToken = default(CancellationToken))
    {
        return ExecuteReaderAsync(@this, cmdText, null, CommandType.Text, transaction, readerAction, cancellationToken);
    }

    public static Task ExecuteReaderAsync(this System.Data.Entity.Database @this, string cmdText, CommandType commandType, Func<DbDataReader, Task> readerAction, CancellationToken cancellationToken = default(CancellationToken))
    {
        return ExecuteReaderAsync(@this, cmdText, null, commandType, null, readerAction, cancellationToken);
    }

    public static Task ExecuteReaderAsync(this System.Data.Entity.Database @this, string cmdText, CommandType commandType, DbTransaction transaction, Func<DbDataReader, Task> readerAction, CancellationToken cancellationToken = default(CancellationToken))
    {
        return ExecuteReaderAsync(@this, cmdText, null, commandType, transaction, readerAction, cancellationToken);
    }

    public static Task ExecuteReaderAsync(this System.Data.Entity.Database @this, string cmdText, DbParameter[] parameters, Func<DbDataReader, Task> readerAction, CancellationToken cancellationToken = default(CancellationToken))
    {
        return ExecuteReaderAsync(@this, cmdText, parameters, CommandType.Text, null, readerAction, cancellationToken);
    }

    public static Task ExecuteReaderAsync(this System.Data.Entity.Database @this, string cmdText, DbParameter[] parameters, DbTransaction transaction, Func<DbDataReader, Task> readerAction, CancellationToken cancellationToken = default(CancellationToken))
    {
        return ExecuteReaderAsync(@this, cmdText, parameters, CommandType.Text, transaction, readerAction, cancellationToken);
    }

    public static Task ExecuteReaderAsync(this System.Data.Entity.Database @this, string cmdText, DbParameter[] parameters, CommandType commandType, Func<DbDataReader, Task> readerAction, CancellationToken cancellationToken = default(CancellationToken))
    {
        return ExecuteReaderAsync(@this, cmdText, parameters, commandType, null, readerAction, cancellationToken);
    }

    /// <summary>
    /// Core scalar method that every scalar overload in this group reaches. It creates a command on
    /// the Database's connection, lets commandFactory fill it in, opens the connection if needed
    /// and returns the provider's first-column, first-row value as an object.
    /// </summary>
    public static async Task<object> ExecuteScalarAsync(this System.Data.Entity.Database @this, Action<DbCommand> commandFactory, CancellationToken cancellationToken = default(CancellationToken))
    {
        // The using block disposes the command when the method completes or throws, but it leaves
        // the connection alone.
        using (DbCommand command = @this.Connection.CreateCommand())
        {
            // The factory runs before the state check, so the check below looks at whatever
            // connection the command holds after configuration, not necessarily @this.Connection.
            commandFactory(command);

            // The connection is opened only when it is exactly Closed; an Open connection is
            // reused as is. A connection opened here is not closed by this method, so it remains
            // open on the Database for later calls.
            if (command.Connection.State == ConnectionState.Closed)
            {
                await command.Connection.OpenAsync(cancellationToken);
            }

            // The provider returns null when the query yields no rows and DBNull.Value when the
            // first cell is SQL NULL; this method passes either one through unchanged.
            return await command.ExecuteScalarAsync(cancellationToken);
        }
    }

    /// <summary>
    /// Fullest scalar overload, reached by all the shorter ExecuteScalarAsync overloads below.
    /// Omitted arguments arrive as null parameters, CommandType.Text and a null transaction.
    /// </summary>
    public static Task<object> ExecuteScalarAsync(this System.Data.Entity.Database @this, string cmdText, DbParameter[] parameters, CommandType commandType, DbTransaction transaction, CancellationToken cancellationToken = default(CancellationToken))
    {
        return ExecuteScalarAsync(@this, cmd =>
        {
            cmd.CommandText = cmdText;
            if (parameters != null)
            {
                cmd.Parameters.AddRange(parameters);
            }
            cmd.CommandType = commandType;
            cmd.Transaction = transaction;
        }, cancellationToken);
    }

    /// <summary>
    /// Plain text query with no parameters or transaction, for example "SELECT COUNT(*) FROM T",
    /// which yields the count boxed as the provider's numeric type.
    /// </summary>
    public static Task<object> ExecuteScalarAsync(this System.Data.Entity.Database @this, string cmdText, CancellationToken cancellationToken = default(CancellationToken))
    {
        return ExecuteScalarAsync(@this, cmdText, null, CommandType.Text, null, cancellationToken);
    }

    public static Task<object> ExecuteScalarAsync(this System.Data.Entity.Database @this, string cmdText, DbTransaction transaction, CancellationToken cancellationToken = default(CancellationToken))
    {
        return ExecuteScalarAsync(@this, cmdText, null, CommandType.Text, transaction, cancellationToken);
    }

    public static Task<object> ExecuteScalarAsync(this System.Data.Entity.Database @this, string cmdText, CommandType commandType, CancellationToken cancellationToken = default(CancellationToken))
    {
        return ExecuteScalarAsync(@this, cmdText, null, commandType, null, cancellationToken);
    }

    public static Task<object> ExecuteScalarAsync(this System.Data.Entity.Database @this, string cmdText, CommandType commandType, DbTransaction transaction, CancellationToken cancellationToken = default(CancellationToken))
    {
        return ExecuteScalarAsync(@this, cmdText, null, commandType, transaction, cancellationToken);
    }

    public static Task<object> ExecuteScalarAsync(this System.Data.Entity.Database @this, string cmdText, DbParameter[] parameters, CancellationToken cancellationToken = default(CancellationToken))
    {
        return ExecuteScalarAsync(@this, cmdText, parameters, CommandType.Text, null, cancellationToken);
    }

    public static Task<object> ExecuteScalarAsync(this System.Data.Entity.Database @this, string cmdText, DbParameter[] parameters, DbTransaction transaction, CancellationToken cancellationToken = default(CancellationToken))
    {
        return ExecuteScalarAsync(@this, cmdText, parameters, CommandType.Text, transaction, cancellationToken);
    }

    public static Task<object> ExecuteScalarAsync(this System.Data.Entity.Database @this, string cmdText, DbParameter[] parameters, CommandType commandType, CancellationToken cancellationToken = default(CancellationToken))
    {
        return ExecuteScalarAsync(@this, cmdText, parameters, commandType, null, cancellationToken);
    }

    /// <summary>
    /// Casts the raw scalar straight to T with no conversion. For a value type T the boxed value
    /// must already be exactly that type, so a boxed int read as long throws InvalidCastException.
    /// A null or DBNull result fails for value types as well; ExecuteScalarToAsync is the
    /// converting alternative.
    /// </summary>
    public static async Task<T> ExecuteScalarAsAsync<T>(this System.Data.Entity.Database @this, Action<DbCommand> commandFactory, CancellationToken cancellationToken = default(CancellationToken))
    {
        return (T) await ExecuteScalarAsync(@this, commandFactory, cancellationToken);
    }

    /// <summary>
    /// Fullest ExecuteScalarAsAsync overload, built the same way as the other families' fullest
    /// overloads. The shorter overloads below supply the same defaults.
    /// </summary>
    public static Task<T> ExecuteScalarAsAsync<T>(this System.Data.Entity.Database @this, string cmdText, DbParameter[] parameters, CommandType commandType, DbTransaction transaction, CancellationToken cancellationToken = default(CancellationToken))
    {
        return ExecuteScalarAsAsync<T>(@this, cmd =>
        {
            cmd.CommandText = cmdText;
            if (parameters != null)
            {
                cmd.Parameters.AddRange(parameters);
            }
            cmd.CommandType = commandType;
            cmd.Transaction = transaction;
        }, cancellationToken);
    }

    /// <summary>
    /// The shortest cast form, with the same no-conversion rule as the core method above.
    /// </summary>
    public static Task<T> ExecuteScalarAsAsync<T>(this System.Data.Entity.Database @this, string cmdText, CancellationToken cancellationToken = default(CancellationToken))
    {
        return ExecuteScalarAsAsync<T>(@this, cmdText, null, CommandType.Text, null, cancellationToken);
    }

    public static Task<T> ExecuteScalarAsAsync<T>(this System.Data.Entity.Database @this, string cmdText, DbTransaction transaction, CancellationToken cancellationToken = default(CancellationToken))
    {
        return ExecuteScalarAsAsync<T>(@this, cmdText, null, CommandType.Text, transaction, cancellationToken);
    }

    public static Task<T> ExecuteScalarAsAsync<T>(this System.Data.Entity.Database @this, string cmdText, CommandType commandType, CancellationToken cancellationToken = default(CancellationToken))
    {
        return ExecuteScalarAsAsync<T>(@this, cmdText, null, commandType, null, cancellationToken);
    }

    public static Task<T> ExecuteScalarAsAsync<T>(this System.Data.Entity.Database @this, string cmdText, CommandType commandType, DbTransaction transaction, CancellationToken cancellationToken = default(CancellationToken))
    {
        return ExecuteScalarAsAsync<T>(@this, cmdText, null, commandType, transaction, cancellationToken);
    }

    public static Task<T> ExecuteScalarAsAsync<T>(this System.Data.Entity.Database @this, string cmdText, DbParameter[] parameters, CancellationToken cancellationToken = default(CancellationToken))
    {
        return ExecuteScalarAsAsync<T>(@this, cmdText, parameters, CommandType.Text, null, cancellationToken);
    }

    public static Task<T> ExecuteScalarAsAsync<T>(this System.Data.Entity.Database @this, string cmdText, DbParameter[] parameters, DbTransaction transaction, CancellationToken cancellationToken = default(CancellationToken))
    {
        return ExecuteScalarAsAsync<T>(@this, cmdText, parameters, CommandType.Text, transaction, cancellationToken);
    }

    public static Task<T> ExecuteScalarAsAsync<T>(this System.Data.Entity.Database @this, string cmdText, DbParameter[] parameters, CommandType commandType, CancellationToken cancellationToken = default(CancellationToken))
    {
        return ExecuteScalarAsAsync<T>(@this, cmdText, parameters, commandType, null, cancellationToken);
    }

    /// <summary>
    /// Converting scalar: it maps an empty result to default(T) and otherwise changes the value's
    /// type, so a provider's numeric type need not match T.
    /// </summary>
    public static async Task<T> ExecuteScalarToAsync<T>(this System.Data.Entity.Database @this, Action<DbCommand> commandFactory, CancellationToken cancellationToken = default(CancellationToken))
    {
        object value = await ExecuteScalarAsync(@this, commandFactory, cancellationToken);

        // Both "no row" (null) and "SQL NULL" (DBNull.Value) give default(T): null for reference
        // and Nullable types, 0 for int, false for bool.
        if (value == null || value == DBNull.Value)
        {
            return default(T);
        }

        // Nullable<U> is unwrapped because Convert.ChangeType cannot target Nullable types. For T
        // = int?, targetType is int.
        Type targetType = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
        // Worked case: T = int? and value = boxed long 5. ChangeType produces a boxed int 5, which
        // unboxes to int? 5. A value that cannot be converted throws, for example a string that
        // does not parse (InvalidCastException, FormatException or OverflowException).
        return (T) Convert.ChangeType(value, targetType);
    }

    /// <summary>
    /// Fullest ExecuteScalarToAsync overload; the overloads that follow fill in defaults as in the
    /// other families.
    /// </summary>
    public static Task<T> ExecuteScalarToAsync<T>(this System.Data.Entity.Database @this, string cmdText, DbParameter[] parameters, CommandType commandType, DbTransaction transaction, CancellationToken cancellationToken = default(CancellationToken))
    {
        return ExecuteScalarToAsync<T>(@this, cmd =>
        {
            cmd.CommandText = cmdText;
            if (parameters != null)
            {
                cmd.Parameters.AddRange(parameters);
            }
            cmd.CommandType = commandType;
            cmd.Transaction = transaction;
        }, cancellationToken);
    }

    /// <summary>
    /// Null-safe numeric read, for example ExecuteScalarToAsync&lt;int&gt;("SELECT MAX(Id) FROM T")
    /// gives 0 on an empty table instead of throwing.
    /// </summary>
    public static Task<T> ExecuteScalarToAsync<T>(this System.Data.Entity.Database @this, string cmdText, CancellationToken cancellationToken = default(CancellationToken))
    {
        return ExecuteScalarToAsync<T>(@this, cmdText, null, CommandType.Text, null, cancellationToken);
    }

    public static Task<T> ExecuteScalarToAsync<T>(this System.Data.Entity.Database @this, string cmdText, DbTransaction transaction, CancellationToken cancellationToken = default(CancellationToken))
    {
        return ExecuteScalarToAsync<T>(@this, cmdText, null, CommandType.Text, transaction, cancellationToken);
    }

    public static Task<T> ExecuteScalarToAsync<T>(this System.Data.Entity.Database @this, string cmdText, CommandType commandType, CancellationToken cancellationToken = default(CancellationToken))
    {
        return ExecuteScalarToAsync<T>(@this, cmdText, null, commandType, null, cancellationToken);
    }

    public static Task<T> ExecuteScalarToAsync<T>(this System.Data.Entity.Database @this, string cmdText, CommandType commandType, DbTransaction transaction, CancellationToken cancellationToken = default(CancellationToken))
    {
        return ExecuteScalarToAsync<T>(@this, cmdText, null, commandType, transaction, cancellationToken);
    }

    public static Task<T> ExecuteScalarToAsync<T>(this System.Data.Entity.Database @this, string cmdText, DbParameter[] parameters, CancellationToken cancellationToken = default(CancellationToken))
    {
        return ExecuteScalarToAsync<T>(@this, cmdText, parameters, CommandType.Text, null, cancellationToken);
    }

    public static Task<T> ExecuteScalarToAsync<T>(this System.Data.Entity.Database @this, string cmdText, DbParameter[] parameters, DbTransaction transaction, CancellationToken cancellationToken = default(CancellationToken))
    {
        return ExecuteScalarToAsync<T>(@this, cmdText, parameters, CommandType.Text, transaction, cancellationToken);
    }

    public static Task<T> ExecuteScalarToAsync<T>(this System.Data.Entity.Database @this, string cmdText, DbParameter[] parameters, CommandType commandType, CancellationToken cancellationToken = default(CancellationToken))
    {
        return ExecuteScalarToAsync<T>(@this, cmdText, parameters, commandType, null, cancellationToken);
    }

    /// <summary>
    /// Runs the command and concatenates column 0 of every row into one string, then returns an
    /// XmlReader over that in-memory text. Because all data is copied first, the command and data
    /// reader can be disposed before the caller reads the XML.
    /// </summary>
    public static async Task<XmlReader> ExecuteXmlReaderAsync(this System.Data.Entity.Database @this, Action<DbCommand> commandFactory, CancellationToken cancellationToken = default(CancellationToken))
    {
        using (DbCommand command = @this.Connection.CreateCommand())
        {
            commandFactory(command);

            // Same open rule as ExecuteScalarAsync: only a Closed connection is opened, and it is
            // left open afterwards.
            if (command.Connection.State == ConnectionState.Closed)
            {
                await command.Connection.OpenAsync(cancellationToken);
            }

            // The buffer accumulates fragments across rows, so XML split over several rows is
            // rejoined in row order.
            var xml = new StringBuilder();

            // The data reader is disposed before the XmlReader is built, which frees the command
            // for disposal at the end of the outer using.
            using (DbDataReader reader = await command.ExecuteReaderAsync(cancellationToken))
            {
                // All rows are read; only the first column of each is used, and later columns are
                // ignored.
                while (await reader.ReadAsync(cancellationToken))
                {
                    // SQL NULL cells are skipped rather than appended. If every row is NULL or
                    // there are no rows, the XmlReader wraps an empty string.
                    if (!reader.IsDBNull(0))
                    {
                        // GetString requires the column to be string-typed; other column types
                        // make the provider throw here.
                        xml.Append(reader.GetString(0));
                    }
                }
            }

            // Fragment conformance accepts several top-level elements, e.g. rows "<a>1</a><a" and
            // ">2</a>" join into "<a>1</a><a>2</a>", which has two roots. Prohibiting DTDs makes
            // the reader throw on a DOCTYPE instead of processing it.
            var settings = new XmlReaderSettings
            {
                ConformanceLevel = ConformanceLevel.Fragment,
                DtdProcessing = DtdProcessing.Prohibit
            };

            // The XmlReader is created over a StringReader and parses lazily. Malformed XML
            // therefore surfaces as XmlException when the caller reads, not when this task
            // completes.
            return XmlReader.Create(new StringReader(xml.ToString()), settings);
        }
    }

    /// <summary>
    /// Fullest ExecuteXmlReaderAsync overload; the shorter overloads below reach it with null
    /// parameters, CommandType.Text or no transaction where an argument is omitted.
    /// </summary>
    public static Task<XmlReader> ExecuteXmlReaderAsync(this System.Data.Entity.Database @this, string cmdText, DbParameter[] parameters, CommandType commandType, DbTransaction transaction, CancellationToken cancellationToken = default(CancellationToken))
    {
        return ExecuteXmlReaderAsync(@this, cmd =>
        {
            cmd.CommandText = cmdText;
            if (parameters != null)
            {
                cmd.Parameters.AddRange(parameters);
            }
            cmd.CommandType = commandType;
            cmd.Transaction = transaction;
        }, cancellationToken);
    }

    /// <summary>
    /// Text-only XML query with no parameters or transaction.
    /// </summary>
    public static Task<XmlReader> ExecuteXmlReaderAsync(this System.Data.Entity.Database @this, string cmdText, CancellationToken cancellationToken = default(CancellationToken))
    {
        return ExecuteXmlReaderAsync(@this, cmdText, null, CommandType.Text, null, cancellationToken);
    }

    public static Task<XmlReader> ExecuteXmlReaderAsync(this System.Data.Entity.Database @this, string cmdText, DbTransaction transaction, CancellationToken cancellationToken = default(CancellationToken))
    {
        return ExecuteXmlReaderAsync(@this, cmdText, null, CommandType.Text, transaction, cancellationToken);
    }

    public static Task<XmlReader> ExecuteXmlReaderAsync(this System.Data.Entity.Database @this, string cmdText, CommandType commandType, CancellationToken cancellationToken = default(CancellationToken))
    {
        return ExecuteXmlReaderAsync(@this, cmdText, null, commandType, null, cancellationToken);
    }

    public static Task<XmlReader> ExecuteXmlReaderAsync(this System.Data.Entity.Database @this, string cmdText, CommandType commandType, DbTransaction transaction, CancellationToken cancellationToken = default(CancellationToken))
    {
        return ExecuteXmlReaderAsync(@this, cmdText, null, commandType, transaction, cancellationToken);
    }

    public static Task<XmlReader> ExecuteXmlReaderAsync(this System.Data.Entity.Database @this, string cmdText, DbParameter[] parameters, CancellationToken cancellationToken = default(CancellationToken))
    {
        return ExecuteXmlReaderAsync(@this, cmdText, parameters, CommandType.Text, null, cancellationToken);
    }

    public static Task<XmlReader> ExecuteXmlReaderAsync(this System.Data.Entity.Database @this, string cmdText, DbParameter[] parameters, DbTransaction transaction, CancellationToken cancellationToken = default(CancellationToken))
    {
        return ExecuteXmlReaderAsync(@this, cmdText, parameters, CommandType.Text, transaction, cancellationToken);
    }

    /// <summary>
    /// Last convenience overload: it keeps the caller's parameters and command type and runs with
    /// no transaction.
    /// </summary>
    public static Task<XmlReader> ExecuteXmlReaderAsync(this System.Data.Entity.Database @this, string cmdText, DbParameter[] parameters, CommandType commandType, CancellationToken cancellationToken = default(CancellationToken))
    {
        return ExecuteXmlReaderAsync(@this, cmdText, parameters, commandType, null, cancellationToken);
    }
}
