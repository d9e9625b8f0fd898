using System;
using System.Collections.Generic;
using System.Linq;
using GarbeNia;
using Npgsql;
using Xunit;

/// <summary>The five jobs on PostgreSQL through Npgsql (the PostgreSqlDialect), on the server the test script starts.</summary>
public class PostgreSqlTests
{
    [Fact]
    public void The_five_jobs_in_turn()
    {
        using (var connection = new NpgsqlConnection(Environment.GetEnvironmentVariable("BACKEND_PGSQL")))
        {
            connection.Open();
            Behind.Execute(connection, "DROP TABLE IF EXISTS p005_order; CREATE TABLE p005_order (\"Id\" SERIAL PRIMARY KEY, \"Name\" TEXT NOT NULL, \"Quantity\" INTEGER NOT NULL)");
            Func<BulkOperation<Order>> operation = () => new BulkOperation<Order>(connection) { DestinationTableName = "p005_order" };

            var orders = Enumerable.Range(1, 4).Select(i => new Order { Name = "n" + i, Quantity = i }).ToList();
            Behind.Run(operation(), BulkOperationActionType.Insert, orders);
            Assert.Equal(new[] { 1, 2, 3, 4 }, orders.Select(x => x.Id));

            orders[0].Quantity = 10;
            Behind.Run(operation(), BulkOperationActionType.Update, new List<Order> { orders[0] });
            Assert.Equal(10, Behind.Scalar(connection, "SELECT \"Quantity\" FROM p005_order WHERE \"Id\" = 1"));

            Behind.Run(operation(), BulkOperationActionType.Delete, new List<Order> { orders[3] });
            Assert.Equal(3L, Behind.Scalar(connection, "SELECT COUNT(*) FROM p005_order"));

            orders[1].Quantity = 20;
            var added = new Order { Name = "new", Quantity = 5 };
            Behind.Run(operation(), BulkOperationActionType.Merge, new List<Order> { orders[1], added });
            Assert.Equal(20, Behind.Scalar(connection, "SELECT \"Quantity\" FROM p005_order WHERE \"Id\" = 2"));
            Assert.Equal(5, added.Id);

            Behind.Run(operation(), BulkOperationActionType.Synchronize, new List<Order> { orders[0], added });
            Assert.Equal("1,5", Behind.Scalar(connection, "SELECT string_agg(\"Id\"::text, ',' ORDER BY \"Id\") FROM p005_order"));

            Behind.Execute(connection, "DROP TABLE p005_order");
        }
    }
}
