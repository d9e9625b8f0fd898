using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Linq;
using GarbeNia;
using Xunit;

/// <summary>Options that change what lands, and the engine's own error messages (System.Data.SQLite).</summary>
public class SqliteOptionTests : IDisposable
{
    private readonly SQLiteConnection connection;

    public SqliteOptionTests()
    {
        connection = new SQLiteConnection("Data Source=:memory:");
        connection.Open();
        Behind.Execute(connection, "CREATE TABLE p005_order (Id INTEGER PRIMARY KEY, Name TEXT, Quantity INTEGER NOT NULL DEFAULT 7)");
        Behind.Execute(connection, "CREATE TABLE p005_product (Code TEXT NOT NULL, Name TEXT, Quantity INTEGER)");
    }

    public void Dispose()
    {
        connection.Dispose();
    }

    private List<Order> Seed(int count)
    {
        var orders = Enumerable.Range(1, count).Select(i => new Order { Name = "n" + i, Quantity = i }).ToList();
        Behind.Run(new BulkOperation<Order>(connection) { DestinationTableName = "p005_order" }, BulkOperationActionType.Insert, orders);
        return orders;
    }

    [Fact]
    public void ColumnInputExpression_writes_only_the_columns_it_names()
    {
        var operation = new BulkOperation<Order>(connection) { DestinationTableName = "p005_order" };
        operation.ColumnInputExpression = x => new { x.Name };

        Behind.Run(operation, BulkOperationActionType.Insert, new List<Order> { new Order { Name = "a", Quantity = 99 } });

        Assert.Equal(7L, Behind.Scalar(connection, "SELECT Quantity FROM p005_order"));
        Assert.Equal("a", Behind.Scalar(connection, "SELECT Name FROM p005_order"));
    }

    [Fact]
    public void ColumnMappings_map_source_names_to_other_columns()
    {
        var operation = new BulkOperation(connection) { DestinationTableName = "p005_order" };
        operation.ColumnMappings.Add(new ColumnMapping("Name", "Name"));
        operation.ColumnMappings.Add(new ColumnMapping("Quantity", "Quantity"));

        Behind.Run(operation, BulkOperationActionType.Insert, new List<Order> { new Order { Name = "a", Quantity = 3 } });

        Assert.Equal(3L, Behind.Scalar(connection, "SELECT Quantity FROM p005_order WHERE Name = 'a'"));
    }

    [Fact]
    public void ColumnPrimaryKeyExpression_matches_rows_on_another_key()
    {
        Behind.Execute(connection, "INSERT INTO p005_product VALUES ('A', 'old', 1), ('B', 'old', 2)");
        var operation = new BulkOperation<Product>(connection) { DestinationTableName = "p005_product" };
        operation.ColumnPrimaryKeyExpression = x => x.Code;

        Behind.Run(operation, BulkOperationActionType.Merge, new List<Product> { new Product { Code = "B", Name = "new", Quantity = 20 }, new Product { Code = "C", Name = "added", Quantity = 3 } });

        Assert.Equal("old", Behind.Scalar(connection, "SELECT Name FROM p005_product WHERE Code = 'A'"));
        Assert.Equal(20L, Behind.Scalar(connection, "SELECT Quantity FROM p005_product WHERE Code = 'B'"));
        Assert.Equal("added", Behind.Scalar(connection, "SELECT Name FROM p005_product WHERE Code = 'C'"));
    }

    [Fact]
    public void BulkUpdate_matches_rows_on_a_text_primary_key()
    {
        Behind.Execute(connection, "CREATE TABLE p005_coded (Code TEXT PRIMARY KEY, Name TEXT)");
        Behind.Execute(connection, "INSERT INTO p005_coded VALUES ('A', 'old'), ('B', 'old')");

        Behind.Run(new BulkOperation<Product>(connection) { DestinationTableName = "p005_coded" }, BulkOperationActionType.Update, new List<Product> { new Product { Code = "B", Name = "new" } });

        Assert.Equal("new", Behind.Scalar(connection, "SELECT Name FROM p005_coded WHERE Code = 'B'"));
        Assert.Equal("old", Behind.Scalar(connection, "SELECT Name FROM p005_coded WHERE Code = 'A'"));
    }

    [Fact]
    public void ColumnMappings_given_as_expressions_write_their_members()
    {
        var operation = new BulkOperation<Order>(connection) { DestinationTableName = "p005_order" };
        operation.ColumnMappings.Add(x => x.Name);

        Behind.Run(operation, BulkOperationActionType.Insert, new List<Order> { new Order { Name = "a", Quantity = 99 } });

        Assert.Equal("a", Behind.Scalar(connection, "SELECT Name FROM p005_order"));
        Assert.Equal(7L, Behind.Scalar(connection, "SELECT Quantity FROM p005_order"));
    }

    [Fact]
    public void FormulaUpdate_may_name_the_staging_table_in_brackets()
    {
        var orders = Seed(2);
        orders[0].Quantity = 10;
        var operation = new BulkOperation(connection) { DestinationTableName = "p005_order" };
        operation.ColumnMappings.Add(new ColumnMapping("Id", true));
        operation.ColumnMappings.Add(new ColumnMapping("Quantity") { FormulaUpdate = "[StagingTable].Quantity + DestinationTable.Quantity" });

        Behind.Run(operation, BulkOperationActionType.Update, new List<Order> { orders[0] });

        Assert.Equal(11L, Behind.Scalar(connection, "SELECT Quantity FROM p005_order WHERE Id = 1"));
    }

    [Fact]
    public void UseAudit_fills_AuditEntries()
    {
        var orders = Seed(2);
        orders[0].Quantity = 10;
        var operation = new BulkOperation<Order>(connection) { DestinationTableName = "p005_order", UseAudit = true };

        Behind.Run(operation, BulkOperationActionType.Update, new List<Order> { orders[0] });

        var entry = Assert.Single(operation.AuditEntries);
        Assert.Equal(AuditActionType.Update, entry.Action);
        var quantity = entry.Values.Single(x => x.ColumnName == "Quantity");
        Assert.Equal(1L, Convert.ToInt64(quantity.OldValue));
        Assert.Equal(10L, Convert.ToInt64(quantity.NewValue));
    }

    [Fact]
    public void UseRowsAffected_counts_the_rows_in_ResultInfo()
    {
        var orders = Seed(3);
        var operation = new BulkOperation<Order>(connection) { DestinationTableName = "p005_order", UseRowsAffected = true };

        Behind.Run(operation, BulkOperationActionType.Delete, orders.Take(2).ToList());

        Assert.Equal(2, operation.ResultInfo.RowsAffected);
        Assert.Equal(2, operation.ResultInfo.RowsAffectedDeleted);
    }

    [Fact]
    public void ColumnMappings_set_on_a_BasicBulkOperation_write_only_their_columns()
    {
        var basic = new BasicBulkOperation<Order> { Connection = connection, DestinationTableName = "p005_order" };
        basic.ColumnMappings = new List<BasicColumnMapping<Order>> { new BasicColumnMapping<Order>("Name") };

        Behind.Run(basic.Advanced, BulkOperationActionType.Insert, new List<Order> { new Order { Name = "a", Quantity = 99 } });

        Assert.Equal(7L, Behind.Scalar(connection, "SELECT Quantity FROM p005_order WHERE Name = 'a'"));
    }

    [Fact]
    public void A_missing_destination_table_ends_in_the_engine_message()
    {
        var operation = new BulkOperation<Order>(connection) { DestinationTableName = "p005_missing" };

        var error = Assert.Throws<Exception>(() => Behind.Run(operation, BulkOperationActionType.Insert, new List<Order> { new Order() }));

        Assert.Equal("An error occured while retrieving the InformationSchemaTable information. See the inner exception for details.", error.Message);
        Assert.Contains("p005_missing", error.InnerException.Message);
    }

    [Fact]
    public void A_key_that_matches_no_column_ends_in_the_engine_message()
    {
        var operation = new BulkOperation<Item>(connection) { DestinationTableName = "p005_order" };
        operation.ColumnPrimaryKeyExpression = x => x.Reference;

        var error = Assert.ThrowsAny<Exception>(() => Behind.Run(operation, BulkOperationActionType.Update, new List<Item> { new Item { Name = "a", Reference = 1 } }));

        Assert.Contains("Reference", error.ToString());
    }

    [Fact]
    public void An_unknown_provider_ends_in_the_engine_message()
    {
        var operation = new BulkOperation<Order>(new UnknownConnection()) { DestinationTableName = "p005_order" };

        var error = Assert.Throws<Exception>(() => Behind.Run(operation, BulkOperationActionType.Insert, new List<Order> { new Order() }));

        Assert.Equal("The Provider could not be resolved. You must explicitly set the Provider.", error.Message);
    }

    public class Product
    {
        public string Code { get; set; }
        public string Name { get; set; }
        public int Quantity { get; set; }
    }

    public class Item
    {
        public string Name { get; set; }
        public int Reference { get; set; }
    }

    /// <summary>A connection of no provider the engine knows.</summary>
    private class UnknownConnection : System.Data.Common.DbConnection
    {
        public override string ConnectionString { get; set; }
        public override string Database { get { return "none"; } }
        public override string DataSource { get { return "none"; } }
        public override string ServerVersion { get { return "0"; } }
        public override System.Data.ConnectionState State { get { return System.Data.ConnectionState.Open; } }
        public override void ChangeDatabase(string databaseName) { }
        public override void Close() { }
        public override void Open() { }
        protected override System.Data.Common.DbTransaction BeginDbTransaction(System.Data.IsolationLevel isolationLevel) { throw new NotSupportedException(); }
        protected override System.Data.Common.DbCommand CreateDbCommand() { throw new NotSupportedException(); }
    }
}
