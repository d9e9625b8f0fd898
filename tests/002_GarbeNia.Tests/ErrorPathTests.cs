using System;
using System.Data;
using System.Data.Common;
using SelnoRen.Plus;
using Xunit;

namespace GarbeNia.Tests;

public class ErrorPathTests
{
    [Fact]
    public void Update_merge_and_delete_need_a_key()
    {
        using var connection = Db.SQLite();
        var row = new p002_nokey { Name = "x", Age = 1 };

        foreach (Action action in new Action[] { () => connection.BulkUpdate(row), () => connection.BulkMerge(row), () => connection.BulkDelete(row) })
        {
            var exception = Assert.Throws<Exception>(action);
            Assert.Equal("An error occured, no primary key could be found or resolved.", exception.Message);
        }
    }

    [Fact]
    public void A_missing_table_is_reported()
    {
        using var connection = Db.SQLite();

        var exception = Assert.Throws<Exception>(() => connection.BulkInsert(new p002_missing()));

        Assert.Equal("An error occured while retrieving the InformationSchemaTable information. See the inner exception for details.", exception.Message);
        Assert.Contains("no such table: p002_missing", exception.InnerException.Message);
    }

    [Fact]
    public void An_unknown_provider_is_refused()
    {
        using var connection = new p002_UnknownConnection();

        var exception = Assert.Throws<Exception>(() => connection.BulkInsert(new p002_customer()));

        Assert.Equal("The Provider could not be resolved. You must explicitly set the Provider.", exception.Message);
    }

    [Fact]
    public void A_Single_action_refuses_several_rows()
    {
        using var connection = Db.SQLite();

        var exception = Assert.Throws<Exception>(() => connection.UseBulkOptions(x => x.SetSingle()).BulkInsert(null, Jobs.Customers("G", 2)));

        Assert.StartsWith("Oops! Single[Action] is limited to one row.", exception.Message);
        Assert.Empty(Db.Customers(connection));
    }

    [Fact]
    public void A_chunked_action_stops_when_its_stream_has_no_batch_left()
    {
        using var reader = new DataTable().CreateDataReader();
        var source = new DataReaderSource(reader);
        source.MoveNext();
        var chunked = new OperationContext { Stage = StageKind.Chunked, Source = source, BatchSize = 10, GroupActions = new() };

        Assert.True(new BulkOperationExecutor2().TryExecuteBatched(new() { chunked }));
    }

    /// <summary>An open connection of a type no provider matches; it runs no command.</summary>
    private sealed class p002_UnknownConnection : DbConnection
    {
        public override string ConnectionString { get; set; } = "";
        public override string Database => "p002";
        public override string DataSource => "p002";
        public override string ServerVersion => "1";
        public override ConnectionState State => ConnectionState.Open;
        public override void ChangeDatabase(string databaseName) { }
        public override void Close() { }
        public override void Open() { }
        protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel) => throw new NotSupportedException();
        protected override DbCommand CreateDbCommand() => throw new NotSupportedException();
    }
}
