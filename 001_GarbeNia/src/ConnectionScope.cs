/*
 * Opens a database connection for an async scope only if it is closed, and remembers that, so
 * CloseAsync and Dispose close only a connection the scope took over. Callers construct it with a
 * cancellation token, call one OpenAsync overload, then close or dispose it. The context and
 * connection fields set by OpenAsync decide how CloseAsync closes.
 */
using Z.EntityFramework.Extensions;
using Microsoft.EntityFrameworkCore;
using System;
using System.Data;
using System.Data.Common;
using System.Threading;
using System.Threading.Tasks;

#nullable disable

internal class ConnectionScope : IDisposable
{
  public DbConnection connection;
  public DbContext context;
  public bool connectionOpened;
  public CancellationToken cancellationToken;

  public ConnectionScope(CancellationToken cancellationToken)
  {
    this.cancellationToken = cancellationToken;
  }

  public async Task OpenAsync(DbContext context, bool keepOpen = false)
  {
    this.context = context;
    this.connection = this.context.Database.GetDbConnection();
    // A connection that is not closed belongs to someone else, so the method returns before the
    // flag is set and CloseAsync leaves it open.
    if (this.connection.State != ConnectionState.Closed)
      return;
    try
    {
      // The flag is set before the open attempt and also when keepOpen skips opening, so the scope
      // counts the connection as its own either way.
      this.connectionOpened = true;
      if (!keepOpen)
        await this.context.Database.OpenConnectionAsync(this.cancellationToken).ConfigureAwait(false);
    }
    catch (Exception ex1) when (ex1.Message == "Cannot access a disposed object.\r\nObject name: 'Transaction'.")
    {
      // Errors whose message names a disposed Transaction are rethrown as
      // InvalidOperationException, with the original as inner exception.
      throw new InvalidOperationException("The transaction associated with the current connection has completed but has not been disposed.  The transaction must be disposed before the connection can be used to execute SQL statements.", ex1);
    }
  }

  public async Task OpenAsync(ContextDbConnection connection, bool keepOpen = false)
  {
    this.connection = connection;
    if (this.connection.State != ConnectionState.Closed)
      return;
    try
    {
      this.connectionOpened = true;
      if (!keepOpen)
        await connection.OpenAsync(this.cancellationToken).ConfigureAwait(false);
    }
    catch (Exception ex1) when (ex1.Message == "Cannot access a disposed object.\r\nObject name: 'Transaction'.")
    {
      throw new InvalidOperationException("The transaction associated with the current connection has completed but has not been disposed.  The transaction must be disposed before the connection can be used to execute SQL statements.", ex1);
    }
  }

  public void Dispose()
  {
    // Dispose blocks until the async close finishes.
    Task task = this.CloseAsync();
    Task.WaitAll(task);
  }

  public async Task CloseAsync()
  {
    if (!this.connectionOpened)
      return;
    if (this.connection.State != ConnectionState.Closed)
    {
      // Only the context overload sets context, so a context-opened connection is closed through
      // the same Database facade and a bare connection is closed directly.
      if (this.context != null)
        await this.context.Database.CloseConnectionAsync().ConfigureAwait(false);
      else
        this.connection.Close();
    }
  }
}
