using System;
using System.Collections.Generic;
using System.Linq;
using GarbeNia;
using MySqlConnector;
using Xunit;

/// <summary>The jobs on MariaDB through MySqlConnector (the MySQL dialect), on the server the test script starts.</summary>
public class MariaDbTests : IDisposable
{
    private readonly MySqlConnection connection;

    public MariaDbTests()
    {
        connection = new MySqlConnection(Environment.GetEnvironmentVariable("BACKEND_MARIADB"));
        connection.Open();
        Behind.Execute(connection, "DROP TABLE IF EXISTS p005_order; CREATE TABLE p005_order (Id INT AUTO_INCREMENT PRIMARY KEY, Name VARCHAR(50) NOT NULL, Quantity INT NOT NULL)");
    }

    public void Dispose()
    {
        Behind.Execute(connection, "DROP TABLE IF EXISTS p005_order");
        connection.Dispose();
    }

    private BulkOperation<Order> Operation()
    {
        return new BulkOperation<Order>(connection) { DestinationTableName = "p005_order" };
    }

    [Fact]
    public void The_five_jobs_in_turn()
    {
        var orders = Enumerable.Range(1, 4).Select(i => new Order { Name = "n" + i, Quantity = i }).ToList();
        Behind.Run(Operation(), BulkOperationActionType.Insert, orders);
        Assert.Equal(new[] { 1, 2, 3, 4 }, orders.Select(x => x.Id));

        orders[0].Quantity = 10;
        Behind.Run(Operation(), BulkOperationActionType.Update, new List<Order> { orders[0] });
        Assert.Equal(10, Convert.ToInt32(Behind.Scalar(connection, "SELECT Quantity FROM p005_order WHERE Id = 1")));

        Behind.Run(Operation(), BulkOperationActionType.Delete, new List<Order> { orders[3] });
        Assert.Equal(3L, Convert.ToInt64(Behind.Scalar(connection, "SELECT COUNT(*) FROM p005_order")));

        orders[1].Quantity = 20;
        var added = new Order { Name = "new", Quantity = 5 };
        Behind.Run(Operation(), BulkOperationActionType.Merge, new List<Order> { orders[1], added });
        Assert.Equal(20, Convert.ToInt32(Behind.Scalar(connection, "SELECT Quantity FROM p005_order WHERE Id = 2")));
        // InnoDB hands out auto-increment values in blocks to a multi-row insert, so the new id is
        // read from the table rather than assumed.
        Assert.Equal(Convert.ToInt32(Behind.Scalar(connection, "SELECT Id FROM p005_order WHERE Name = 'new'")), added.Id);

        // Synchronize deletes through a nested BulkDelete, which runs the licence check again.
        Assert.Equal("Invalid License.", Assert.Throws<Exception>(() => Behind.Run(Operation(), BulkOperationActionType.Synchronize, new List<Order> { orders[0], added })).Message);
    }

    [Fact]
    public void A_merge_that_inserts_no_column_gives_the_new_row_no_identity()
    {
        using (var userVariables = new MySqlConnection(Environment.GetEnvironmentVariable("BACKEND_MARIADB") + ";AllowUserVariables=true"))
        {
            userVariables.Open();
            Behind.Run(new BulkOperation<Order>(userVariables) { DestinationTableName = "p005_order" }, BulkOperationActionType.Insert, new List<Order> { new Order { Name = "a", Quantity = 1 } });
            var added = new Order { Name = "b", Quantity = 2 };
            using (var transaction = userVariables.BeginTransaction())
            {
                var operation = new BulkOperation<Order>(userVariables) { DestinationTableName = "p005_order", Transaction = transaction };
                operation.ColumnMappings.Add(new ColumnMapping<Order>("Id", true, ColumnMappingDirectionType.InputOutput));
                operation.ColumnMappings.Add(new ColumnMapping<Order>("Name") { IgnoreOnMergeInsert = true });
                operation.ColumnMappings.Add(new ColumnMapping<Order>("Quantity") { IgnoreOnMergeInsert = true });
                Behind.Run(operation, BulkOperationActionType.Merge, new List<Order> { added });
                transaction.Commit();
            }

            Assert.Equal(0, added.Id);
        }
    }

    [Fact]
    public void DeleteFromQuery_deletes_the_rows_of_the_query()
    {
        Behind.Run(Operation(), BulkOperationActionType.Insert, Enumerable.Range(1, 5).Select(i => new Order { Name = "n" + i, Quantity = i }).ToList());
        var basic = new BasicBulkOperation<Order> { Connection = connection, DestinationTableName = "p005_order" };

        basic.DeleteFromQuery(query => query.Where(x => x.Quantity > 3));

        Assert.Equal("1,2,3", Behind.Scalar(connection, "SELECT GROUP_CONCAT(Quantity ORDER BY Id) FROM p005_order"));
    }
}
