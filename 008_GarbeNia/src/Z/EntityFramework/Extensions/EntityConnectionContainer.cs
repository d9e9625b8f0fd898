/*
 * Wraps a DbContext's connection and current transaction so bulk code can open the connection,
 * create commands tied to that transaction and close it again. Open or OpenAsync records whether
 * the connection was closed, and Dispose closes it only in that case, so a connection the caller
 * had already opened stays open.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Data.Entity;
using System.Threading;
using System.Threading.Tasks;

namespace Z.EntityFramework.Extensions;

public class EntityConnectionContainer : IDisposable
{
  internal bool OpenedConnection= false ;

  private DbContext _context;

  private DbConnection _connection;

  private DbTransaction _transaction;

  public EntityConnectionContainer(DbContext context)
  {
    this.Context = context;
    this.Connection = context.Database.Connection;
    this.Transaction = DatabaseExtensions.GetDbTransaction(context.Database);
  }

  public DbContext Context
  {
    get => this._context;
    internal set => this._context = value;
  }

  public DbConnection Connection
  {
    get => this._connection;
    internal set => this._connection = value;
  }

  public DbTransaction Transaction
  {
    get => this._transaction;
    internal set => this._transaction = value;
  }

  public ConnectionState State => this.Connection.State;

  public void Open()
  {
    // Only Closed counts; any other state leaves the connection untouched and OpenedConnection
    // false.
    this.OpenedConnection = (this.Connection.State == ConnectionState.Closed);

    if (this.OpenedConnection)
    {
      DbContextExtensions.OpenConnection(this.Connection, this.Context);
    }
  }

  public Task OpenAsync(CancellationToken cancellationToken = default (CancellationToken))
  {
    this.OpenedConnection = (this.Connection.State == ConnectionState.Closed);

    if (this.OpenedConnection)
    {
      return DbContextExtensions.OpenConnectionAsync(this.Connection, this.Context, cancellationToken);
    }

    // Connection already usable, so a completed task is returned.
    return Task.FromResult<bool>(true);
  }

  public DbCommand CreateCommand()
  {
    DbCommand command = this.Connection.CreateCommand();
    // Each command is enlisted in the transaction captured at construction, not one begun on the
    // context later.
    command.Transaction = this.Transaction;
    return command;
  }

  public void Dispose()
  {
    if (this.OpenedConnection)
    {
      DbContextExtensions.CloseConnection(this.Connection, this.Context);
    }
  }
}
