using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using GarbeNia;
using Xunit;

/// <summary>UseAudit on the servers: each update, merge and delete fills AuditEntries and ResultInfo.</summary>
public class AuditServerTests
{
    [Fact]
    public void PostgreSql()
    {
        using (var connection = new Npgsql.NpgsqlConnection(Environment.GetEnvironmentVariable("BACKEND_PGSQL")))
        {
            connection.Open();
            Check(connection, "DROP TABLE IF EXISTS p005_audit; CREATE TABLE p005_audit (\"Id\" SERIAL PRIMARY KEY, \"Name\" TEXT NOT NULL, \"Quantity\" INTEGER NOT NULL)");
        }
    }

    [Fact]
    public void MariaDb()
    {
        using (var connection = new MySqlConnector.MySqlConnection(Environment.GetEnvironmentVariable("BACKEND_MARIADB")))
        {
            connection.Open();
            Check(connection, "DROP TABLE IF EXISTS p005_audit; CREATE TABLE p005_audit (Id INT AUTO_INCREMENT PRIMARY KEY, Name VARCHAR(50) NOT NULL, Quantity INT NOT NULL)");
        }
    }

    private static void Check(DbConnection connection, string createTable)
    {
        Behind.Execute(connection, createTable);
        Behind.Run(new BulkOperation<Order>(connection) { DestinationTableName = "p005_audit" }, BulkOperationActionType.Insert, Enumerable.Range(1, 3).Select(i => new Order { Name = "n" + i, Quantity = i }).ToList());

        var expected = new[] { AuditActionType.Update, AuditActionType.Update, AuditActionType.Delete };
        var actions = new[] { BulkOperationActionType.Update, BulkOperationActionType.Merge, BulkOperationActionType.Delete };
        for (int i = 0; i < actions.Length; i++)
        {
            var operation = new BulkOperation<Order>(connection) { DestinationTableName = "p005_audit", UseAudit = true };
            Behind.Run(operation, actions[i], new List<Order> { new Order { Id = 1, Name = "x", Quantity = 20 + i }, new Order { Id = 2, Name = "y", Quantity = 30 + i } });

            Assert.Equal(2, operation.AuditEntries.Count);
            Assert.All(operation.AuditEntries, x => Assert.Equal(expected[i], x.Action));
            Assert.Equal(2, operation.ResultInfo.RowsAffected);
        }

        Behind.Execute(connection, "DROP TABLE p005_audit");
    }
}
