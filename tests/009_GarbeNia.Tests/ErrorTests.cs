using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SQLite;
using GarbeNia;
using Xunit;

/// <summary>The error paths the jobs rest on end in the library's own message.</summary>
public class ErrorTests
{
    [Fact]
    public void A_key_that_matches_no_column_is_reported_by_name()
    {
        using (var connection = new SQLiteConnection("Data Source=:memory:"))
        {
            connection.Open();
            Behind.Execute(connection, "CREATE TABLE p009_row (Id INTEGER PRIMARY KEY, Name TEXT, Score INT)");
            var operation = new BulkOperation<ServerTests.Row>(connection) { DestinationTableName = "p009_row" };
            operation.ColumnMappings.Add(new ColumnMapping<ServerTests.Row>("Missing", true));

            var error = Assert.Throws<Exception>(() => Behind.Run(operation, BulkOperationActionType.Update, new List<ServerTests.Row> { new ServerTests.Row { Id = 1 } }));
            Assert.Equal("An error occured while resolving mapping by name. See the inner exception for details", error.Message);
            Assert.StartsWith("Missing Column : Missing", error.InnerException.Message);
        }
    }

    [Fact]
    public void A_connection_of_an_unknown_provider_is_refused()
    {
        var operation = new BulkOperation<ServerTests.Row>(new UnknownConnection()) { DestinationTableName = "p009_row" };
        var error = Assert.Throws<Exception>(() => Behind.Run(operation, BulkOperationActionType.Insert, new List<ServerTests.Row> { new ServerTests.Row() }));
        Assert.Equal("The Provider could not be resolved. You must explicitly set the Provider.", error.Message);
    }

    [Fact]
    public void An_entity_type_outside_the_model_is_refused()
    {
        using (var db = new SqliteDatabase())
        using (var ctx = db.CreateContext())
        {
            var error = Assert.Throws<Exception>(() => BulkWriteHelper.InvokeBulkInsert(new Behind<ServerTests.Row>(ctx), ctx, new List<ServerTests.Row> { new ServerTests.Row() }));
            Assert.StartsWith("Oops! We could not find the entityType 'Row'.", error.Message);
        }
    }

    /// <summary>An open connection of a provider the engine does not know.</summary>
    private class UnknownConnection : DbConnection
    {
        public override string ConnectionString { get; set; }
        public override string Database { get { return ""; } }
        public override string DataSource { get { return ""; } }
        public override string ServerVersion { get { return ""; } }
        public override ConnectionState State { get { return ConnectionState.Open; } }
        public override void ChangeDatabase(string databaseName) { }
        public override void Close() { }
        public override void Open() { }
        protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel) { throw new NotSupportedException(); }
        protected override DbCommand CreateDbCommand() { throw new NotSupportedException(); }
    }
}
