/*
 * Synchronous counterpart of the async scope. The constructor opens a closed connection, through
 * the context's Database facade or directly, and marks it as owned. Dispose closes it only if this
 * scope marked it and it is still open. An already open connection is never marked, so disposing
 * the scope leaves it as it was.
 */
using Z.EntityFramework.Extensions;
using Microsoft.EntityFrameworkCore;
using System;
using System.Data;
using System.Data.Common;

#nullable disable

internal class OpenedConnectionScope : IDisposable
{
  public DbConnection connection;
  public DbContext context;
  public bool connectionOpened;

  public OpenedConnectionScope(DbContext context, bool keepOpen = false)
  {
    this.context = context;
    this.connection = this.context.Database.GetDbConnection();
    if (this.connection.State != ConnectionState.Closed)
      return;
    try
    {
      this.connectionOpened = true;
      // With keepOpen the connection stays closed but is still flagged, so Dispose only closes it
      // if something else opened it meanwhile.
      if (keepOpen)
        return;
      this.context.Database.OpenConnection();
    }
    catch (Exception ex1) when (ex1.Message == "Cannot access a disposed object.\r\nObject name: 'Transaction'.")
    {
      throw new InvalidOperationException("The transaction associated with the current connection has completed but has not been disposed.  The transaction must be disposed before the connection can be used to execute SQL statements.", ex1);
    }
  }

  public OpenedConnectionScope(DbConnection connection, bool keepOpen = false)
  {
    this.connection = connection;
    if (this.connection.State != ConnectionState.Closed)
      return;
    try
    {
      this.connectionOpened = true;
      if (keepOpen)
        return;
      connection.Open();
    }
    catch (Exception ex1) when (ex1.Message == "Cannot access a disposed object.\r\nObject name: 'Transaction'.")
    {
      throw new InvalidOperationException("The transaction associated with the current connection has completed but has not been disposed.  The transaction must be disposed before the connection can be used to execute SQL statements.", ex1);
    }
  }

  public void Dispose()
  {
    // An already closed connection is skipped, so disposing twice or after an outside close does
    // nothing.
    if (!this.connectionOpened || this.connection.State == ConnectionState.Closed)
      return;
    if (this.context != null)
      this.context.Database.CloseConnection();
    else
      this.connection.Close();
  }
}
