using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Linq;
using GarbeNia;
using Xunit;

/// <summary>The jobs on SQLite through System.Data.SQLite (the ContextBase dialect).</summary>
public class SqliteTests : IDisposable
{
    private readonly SQLiteConnection connection;

    public SqliteTests()
    {
        connection = new SQLiteConnection("Data Source=:memory:");
        connection.Open();
        Behind.Execute(connection, "CREATE TABLE p005_order (Id INTEGER PRIMARY KEY, Name TEXT NOT NULL, Quantity INTEGER NOT NULL)");
    }

    public void Dispose()
    {
        connection.Dispose();
    }

    private BulkOperation<Order> Operation()
    {
        return new BulkOperation<Order>(connection) { DestinationTableName = "p005_order" };
    }

    private List<Order> Seed(int count)
    {
        var orders = Enumerable.Range(1, count).Select(i => new Order { Name = "n" + i, Quantity = i }).ToList();
        Behind.Run(Operation(), BulkOperationActionType.Insert, orders);
        return orders;
    }

    private List<Tuple<long, string, long>> Rows()
    {
        var rows = new List<Tuple<long, string, long>>();
        using (var command = connection.CreateCommand())
        {
            command.CommandText = "SELECT Id, Name, Quantity FROM p005_order ORDER BY Id";
            using (var reader = command.ExecuteReader())
                while (reader.Read())
                    rows.Add(Tuple.Create(reader.GetInt64(0), reader.GetString(1), reader.GetInt64(2)));
        }
        return rows;
    }

    [Fact]
    public void BulkInsert_from_objects_returns_the_identity_values()
    {
        var orders = Seed(30);

        Assert.Equal(30, Rows().Count);
        Assert.Equal(Enumerable.Range(1, 30), orders.Select(x => x.Id));
        Assert.Equal("n7", Rows().Single(x => x.Item1 == orders[6].Id).Item2);
    }

    [Fact]
    public void BulkInsert_from_a_DataTable_and_from_a_reader()
    {
        var table = new DataTable();
        table.Columns.Add("Name", typeof(string));
        table.Columns.Add("Quantity", typeof(int));
        table.Rows.Add("a", 1);
        table.Rows.Add("b", 2);

        Behind.Run(new BulkOperation(connection) { DestinationTableName = "p005_order" }, BulkOperationActionType.Insert, table);
        Behind.Run(new BulkOperation(connection) { DestinationTableName = "p005_order" }, BulkOperationActionType.Insert, table.CreateDataReader());

        Assert.Equal(new[] { "a", "b", "a", "b" }, Rows().Select(x => x.Item2));
    }

    [Fact]
    public void BulkUpdate_sets_the_rows_of_the_keys()
    {
        var orders = Seed(5);
        orders[1].Quantity = 20;
        orders[3].Name = "changed";

        Behind.Run(Operation(), BulkOperationActionType.Update, new List<Order> { orders[1], orders[3] });

        var rows = Rows();
        Assert.Equal(20, rows[1].Item3);
        Assert.Equal("changed", rows[3].Item2);
        Assert.Equal(1, rows[0].Item3);
    }

    [Fact]
    public void BulkDelete_removes_the_rows_of_the_keys()
    {
        var orders = Seed(5);

        Behind.Run(Operation(), BulkOperationActionType.Delete, new List<Order> { orders[0], orders[4] });

        Assert.Equal(new long[] { 2, 3, 4 }, Rows().Select(x => x.Item1));
    }

    [Fact]
    public void BulkMerge_updates_the_known_rows_and_inserts_the_others()
    {
        var orders = Seed(2);
        orders[0].Quantity = 100;
        var added = new Order { Name = "new", Quantity = 3 };

        Behind.Run(Operation(), BulkOperationActionType.Merge, new List<Order> { orders[0], added });

        var rows = Rows();
        Assert.Equal(3, rows.Count);
        Assert.Equal(100, rows[0].Item3);
        Assert.Equal(3, added.Id);
        Assert.Equal("new", rows[2].Item2);
    }

    [Fact]
    public void BulkSynchronize_stops_at_its_nested_delete_without_a_licence()
    {
        // The rows missing from the source are deleted by a nested BulkDelete, which runs the
        // licence check of Execute again: begun behind the outer check, it still refuses there,
        // before anything is written.
        var orders = Seed(4);
        var added = new Order { Name = "new", Quantity = 9 };

        var error = Assert.Throws<Exception>(() => Behind.Run(Operation(), BulkOperationActionType.Synchronize, new List<Order> { orders[1], orders[2], added }));

        Assert.Equal("Invalid License.", error.Message);
        Assert.Equal(4, Rows().Count);
    }
}
