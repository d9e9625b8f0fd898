using System;
using System.Collections.Generic;
using System.Linq;
using GarbeNia;
using Microsoft.Data.Sqlite;
using Xunit;

/// <summary>The five jobs on SQLite through Microsoft.Data.Sqlite (the InformationSchemaBuilder dialect).</summary>
public class MicrosoftSqliteTests
{
    [Fact]
    public void The_five_jobs_in_turn()
    {
        using (var connection = new SqliteConnection("Data Source=:memory:"))
        {
            connection.Open();
            Behind.Execute(connection, "CREATE TABLE p005_order (Id INTEGER PRIMARY KEY, Name TEXT NOT NULL, Quantity INTEGER NOT NULL)");
            Func<BulkOperation<Order>> operation = () => new BulkOperation<Order>(connection) { DestinationTableName = "p005_order" };

            var orders = Enumerable.Range(1, 4).Select(i => new Order { Name = "n" + i, Quantity = i }).ToList();
            Behind.Run(operation(), BulkOperationActionType.Insert, orders);
            Assert.Equal(new[] { 1, 2, 3, 4 }, orders.Select(x => x.Id));

            orders[0].Quantity = 10;
            Behind.Run(operation(), BulkOperationActionType.Update, new List<Order> { orders[0] });
            Assert.Equal(10L, Behind.Scalar(connection, "SELECT Quantity FROM p005_order WHERE Id = 1"));

            Behind.Run(operation(), BulkOperationActionType.Delete, new List<Order> { orders[3] });
            Assert.Equal(3L, Behind.Scalar(connection, "SELECT COUNT(*) FROM p005_order"));

            orders[1].Quantity = 20;
            var added = new Order { Name = "new", Quantity = 5 };
            Behind.Run(operation(), BulkOperationActionType.Merge, new List<Order> { orders[1], added });
            Assert.Equal(20L, Behind.Scalar(connection, "SELECT Quantity FROM p005_order WHERE Id = 2"));
            // Without AUTOINCREMENT SQLite gives the next rowid after the largest one left (3).
            Assert.Equal(4, added.Id);

            // Synchronize deletes through a nested BulkDelete, which runs the licence check again.
            Assert.Equal("Invalid License.", Assert.Throws<Exception>(() => Behind.Run(operation(), BulkOperationActionType.Synchronize, new List<Order> { orders[0], added })).Message);
        }
    }
}
