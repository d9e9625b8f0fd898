/*
 * Provides an ADO.NET connection that carries a DbContext but does no database work. Open and
 * Close only flip an in-memory state flag. Beginning a transaction returns a transaction object
 * whose Commit and Rollback do nothing. Creating a command returns a command object that stores
 * the settings assigned to it, but throws NotImplementedException when it is executed, prepared or
 * cancelled.
 */
using System;
using Microsoft.EntityFrameworkCore;
using System.Data;
using System.Data.Common;

namespace Z.EntityFramework.Extensions;

internal class ContextDbConnection : DbConnection
{
    public DbContext Context;

    /// <summary>
    /// Backs the State property and starts as Closed, so State reports Closed until Open is called.
    /// Open and Close are the only members here that change it, and being internal it can also be
    /// set directly from the same assembly.
    /// </summary>
    internal ConnectionState CurrentState = ConnectionState.Closed;

    private string connectionString;

    private readonly string database;

    private readonly string dataSource;

    private readonly string serverVersion;

    public ContextDbConnection(DbContext context) => Context = context;

    /// <summary>
    /// The requested isolation level is ignored, and each call returns a new transaction object
    /// whose Commit and Rollback return without any effect.
    /// </summary>
    protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel) => new StubDbTransaction();

    /// <summary>
    /// Does nothing, so Database returns the same value before and after this call.
    /// </summary>
    public override void ChangeDatabase(string databaseName) { }

    public override void Close() => CurrentState = ConnectionState.Closed;

    public override void Open() => CurrentState = ConnectionState.Open;

    public override string ConnectionString
    {
        get => connectionString;
        set => connectionString = value;
    }

    public override string Database => database;

    public override ConnectionState State => CurrentState;

    public override string DataSource => dataSource;

    public override string ServerVersion => serverVersion;

    /// <summary>
    /// Each call returns a new command with no connection assigned. The command keeps whatever
    /// properties are set on it, but any execute call throws.
    /// </summary>
    protected override DbCommand CreateDbCommand() => new StubDbCommand();
}

internal class StubDbCommand : DbCommand
{
    private string commandText;

    private int commandTimeout;

    private CommandType commandType;

    /// <summary>
    /// Starts at None, while every other field starts at its type's default value.
    /// </summary>
    private UpdateRowSource updatedRowSource = UpdateRowSource.None;

    private DbConnection connection;

    private readonly DbParameterCollection parameters;

    private DbTransaction transaction;

    private bool designTimeVisible;

    public override void Cancel() => throw new NotImplementedException();

    public override int ExecuteNonQuery() => throw new NotImplementedException();

    public override object ExecuteScalar() => throw new NotImplementedException();

    public override void Prepare() => throw new NotImplementedException();

    public override string CommandText
    {
        get => commandText;
        set => commandText = value;
    }

    public override int CommandTimeout
    {
        get => commandTimeout;
        set => commandTimeout = value;
    }

    public override CommandType CommandType
    {
        get => commandType;
        set => commandType = value;
    }

    public override UpdateRowSource UpdatedRowSource
    {
        get => updatedRowSource;
        set => updatedRowSource = value;
    }

    protected override DbConnection DbConnection
    {
        get => connection;
        set => connection = value;
    }

    protected override DbParameterCollection DbParameterCollection => parameters;

    protected override DbTransaction DbTransaction
    {
        get => transaction;
        set => transaction = value;
    }

    public override bool DesignTimeVisible
    {
        get => designTimeVisible;
        set => designTimeVisible = value;
    }

    protected override DbParameter CreateDbParameter() => throw new NotImplementedException();

    protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior) => throw new NotImplementedException();
}

internal class StubDbTransaction : DbTransaction
{
    private readonly DbConnection connection;
    private readonly IsolationLevel isolationLevel;

    /// <summary>
    /// Neither Commit nor Rollback touches a connection or keeps state, so either can be called any
    /// number of times, in any order.
    /// </summary>
    public override void Commit() { }

    public override void Rollback() { }

    protected override DbConnection DbConnection => connection;

    public override IsolationLevel IsolationLevel => isolationLevel;
}
