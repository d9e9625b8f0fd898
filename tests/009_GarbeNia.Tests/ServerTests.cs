using System;
using System.Collections.Generic;
using System.Linq;
using GarbeNia;
using MySqlConnector;
using Npgsql;
using Xunit;

/// <summary>
/// No System.Data.Entity provider is served for PostgreSQL or MariaDB, so there the engine under the
/// EF layer runs the five jobs on a plain Npgsql / MySqlConnector connection, against the servers the
/// test script starts.
/// </summary>
public class ServerTests
{
    public class Row
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public int Score { get; set; }
    }

    [Fact]
    public void The_five_jobs_in_turn_on_PostgreSQL()
    {
        using (var connection = new NpgsqlConnection(Environment.GetEnvironmentVariable("BACKEND_PGSQL")))
        {
            connection.Open();
            Behind.Execute(connection, "DROP TABLE IF EXISTS p009_row; CREATE TABLE p009_row (\"Id\" SERIAL PRIMARY KEY, \"Name\" TEXT NOT NULL, \"Score\" INTEGER NOT NULL)");
            var kept = RunJobs(() => Operation(new BulkOperation<Row>(connection)), sql => Behind.Scalar(connection, sql.Replace("`", "\"")));

            Behind.Run(Operation(new BulkOperation<Row>(connection)), BulkOperationActionType.Synchronize, kept);
            Assert.Equal("1," + kept[1].Id, Behind.Scalar(connection, "SELECT string_agg(\"Id\"::text, ',' ORDER BY \"Id\") FROM p009_row"));
            Behind.Execute(connection, "DROP TABLE p009_row");
        }
    }

    [Fact]
    public void A_merge_on_conflict_do_update_sets_a_column_staged_under_an_alias_on_PostgreSQL()
    {
        using (var connection = new NpgsqlConnection(Environment.GetEnvironmentVariable("BACKEND_PGSQL")))
        {
            connection.Open();
            Behind.Execute(connection, "DROP TABLE IF EXISTS p009_conflict; CREATE TABLE p009_conflict (\"Id\" INTEGER PRIMARY KEY, \"Name\" TEXT NOT NULL, \"Score\" INTEGER NOT NULL); INSERT INTO p009_conflict VALUES (1, 'a', 1)");
            var operation = new BulkOperation<Row>(connection) { DestinationTableName = "p009_conflict", UsePostgreOnMergeSqlInsertOnConflictDoUpdate = true };
            operation.ColumnMappings.Add(new ColumnMapping<Row>(x => x.Id, true));
            operation.ColumnMappings.Add(new ColumnMapping<Row>(x => x.Name));
            operation.ColumnMappings.Add(new ColumnMapping<Row>(x => x.Score) { DestinationAlias = "StagedScore" });

            Behind.Run(operation, BulkOperationActionType.Merge, new List<Row> { new Row { Id = 1, Name = "a", Score = 10 }, new Row { Id = 2, Name = "b", Score = 2 } });
            Assert.Equal("1:10,2:2", Behind.Scalar(connection, "SELECT string_agg(\"Id\" || ':' || \"Score\", ',' ORDER BY \"Id\") FROM p009_conflict"));
            Behind.Execute(connection, "DROP TABLE p009_conflict");
        }
    }

    [Fact]
    public void The_jobs_in_turn_on_MariaDB()
    {
        using (var connection = new MySqlConnection(Environment.GetEnvironmentVariable("BACKEND_MARIADB")))
        {
            connection.Open();
            Behind.Execute(connection, "DROP TABLE IF EXISTS p009_row; CREATE TABLE p009_row (Id INT AUTO_INCREMENT PRIMARY KEY, Name VARCHAR(20) NOT NULL, Score INT NOT NULL)");
            var kept = RunJobs(() => Operation(new BulkOperation<Row>(connection)), sql => Behind.Scalar(connection, sql));

            // As on SQLite, the MySQL synchronize removes the other rows through a nested public
            // BulkDelete, which runs the licence check itself.
            var error = Assert.Throws<Exception>(() => Behind.Run(Operation(new BulkOperation<Row>(connection)), BulkOperationActionType.Synchronize, kept));
            Assert.StartsWith("The trial period is expired.", error.Message);
            Behind.Execute(connection, "DROP TABLE p009_row");
        }
    }

    [Fact]
    public void A_merge_with_no_column_to_insert_counts_only_updates_on_MariaDB()
    {
        using (var connection = new MySqlConnection(Environment.GetEnvironmentVariable("BACKEND_MARIADB")))
        {
            connection.Open();
            Behind.Execute(connection, "DROP TABLE IF EXISTS p009_merge; CREATE TABLE p009_merge (Id INT AUTO_INCREMENT PRIMARY KEY, Name VARCHAR(20) NOT NULL, Score INT NOT NULL); INSERT INTO p009_merge (Name, Score) VALUES ('a', 1), ('b', 2), ('c', 3)");
            var rows = new List<Row> { new Row { Id = 2, Name = "b", Score = 20 }, new Row { Id = 3, Name = "c", Score = 30 } };
            var operation = Operation(new BulkOperation<Row>(connection));
            operation.DestinationTableName = "p009_merge";
            operation.ColumnMappings.Where(x => !x.IsPrimaryKey).ToList().ForEach(x => x.IgnoreOnMergeInsert = true);
            operation.UseRowsAffected = true;

            Behind.Run(operation, BulkOperationActionType.Merge, rows);
            Assert.Equal(51, Convert.ToInt32(Behind.Scalar(connection, "SELECT SUM(Score) FROM p009_merge")));
            Assert.Equal(new[] { 2, 0 }, new[] { operation.ResultInfo.RowsAffectedUpdated, operation.ResultInfo.RowsAffectedInserted });
            Behind.Execute(connection, "DROP TABLE p009_merge");
        }
    }

    /// <summary>The columns mapped the way the DbContext layer maps an entity: the key as input and output.</summary>
    private static BulkOperation<Row> Operation(BulkOperation<Row> operation)
    {
        operation.DestinationTableName = "p009_row";
        operation.ColumnMappings.Add(new ColumnMapping<Row>(x => x.Id, true, ColumnMappingDirectionType.InputOutput));
        operation.ColumnMappings.Add(new ColumnMapping<Row>(x => x.Name));
        operation.ColumnMappings.Add(new ColumnMapping<Row>(x => x.Score));
        return operation;
    }

    /// <summary>Insert (identities back), update, delete and merge in turn; returns the rows to synchronize.</summary>
    private static List<Row> RunJobs(Func<BulkOperation<Row>> operation, Func<string, object> scalar)
    {
        var rows = Enumerable.Range(1, 4).Select(i => new Row { Name = "n" + i, Score = i }).ToList();
        Behind.Run(operation(), BulkOperationActionType.Insert, rows);
        Assert.Equal(new[] { 1, 2, 3, 4 }, rows.Select(x => x.Id));

        rows[0].Score = 10;
        Behind.Run(operation(), BulkOperationActionType.Update, new List<Row> { rows[0] });
        Assert.Equal(10, Convert.ToInt32(scalar("SELECT `Score` FROM p009_row WHERE `Id` = 1")));

        Behind.Run(operation(), BulkOperationActionType.Delete, new List<Row> { rows[3] });
        Assert.Equal(3, Convert.ToInt32(scalar("SELECT COUNT(*) FROM p009_row")));

        rows[1].Score = 20;
        var added = new Row { Name = "new", Score = 5 };
        Behind.Run(operation(), BulkOperationActionType.Merge, new List<Row> { rows[1], added });
        Assert.Equal(20, Convert.ToInt32(scalar("SELECT `Score` FROM p009_row WHERE `Id` = 2")));
        // InnoDB hands out auto-increment values in blocks to a multi-row insert, so the new id is
        // read from the table rather than assumed.
        Assert.Equal(Convert.ToInt32(scalar("SELECT `Id` FROM p009_row WHERE `Name` = 'new'")), added.Id);
        return new List<Row> { rows[0], added };
    }
}
