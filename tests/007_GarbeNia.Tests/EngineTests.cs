using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using MySqlConnector;
using Npgsql;
using Xunit;

namespace GarbeNia.Tests
{
    /// <summary>A row of the engine tests' table.</summary>
    public class Member
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public int Points { get; set; }
    }

    /// <summary>
    /// The bulk engine on PostgreSQL and MariaDB through plain connections, behind the licence gate
    /// (each action runs BulkOperation.ExecuteBulk). The table p007_member is made anew by each test.
    /// </summary>
    public abstract class EngineTests
    {
        protected abstract DbConnection Open();
        protected abstract string CreateTableSql { get; }
        protected abstract string Table { get; }

        /// <summary>Whether the synchronize deletes the missing rows through a nested operation (MySQL, SQLite) rather than in its own statement (PostgreSQL).</summary>
        protected virtual bool DeletesThroughNestedOperation => false;

        protected DbConnection Fresh()
        {
            var connection = Open();
            Run(connection, "DROP TABLE IF EXISTS " + Table);
            Run(connection, CreateTableSql);
            return connection;
        }

        protected static void Run(DbConnection connection, string sql)
        {
            using (var command = connection.CreateCommand())
            {
                command.CommandText = sql;
                command.ExecuteNonQuery();
            }
        }

        protected List<Member> Read(DbConnection connection)
        {
            var rows = new List<Member>();
            using (var command = connection.CreateCommand())
            {
                command.CommandText = "SELECT id, name, points FROM " + Table + " ORDER BY id";
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        rows.Add(new Member { Id = Convert.ToInt32(reader.GetValue(0)), Name = reader.GetString(1), Points = Convert.ToInt32(reader.GetValue(2)) });
                    }
                }
            }

            return rows;
        }

        private protected void Execute(DbConnection connection, BulkOperationActionType action, IEnumerable<Member> rows, Action<BulkOperation> options = null)
        {
            using (var operation = new BulkOperation { Connection = connection, DestinationTableName = Table, DataSource = rows.ToList() })
            {
                // The key is sent for matching and its generated value read back.
                operation.ColumnMappings.Add("Id", true, ColumnMappingDirectionType.InputOutput);
                operation.ColumnMappings.Add("Name", false, ColumnMappingDirectionType.Input);
                operation.ColumnMappings.Add("Points", false, ColumnMappingDirectionType.Input);
                options?.Invoke(operation);
                operation.ActionType = action;
                operation.ExecuteBulk();
            }
        }

        private List<Member> Seed(DbConnection connection)
        {
            var rows = new List<Member> { new Member { Name = "Ann", Points = 1 }, new Member { Name = "Bob", Points = 2 }, new Member { Name = "Cid", Points = 3 } };
            Execute(connection, BulkOperationActionType.Insert, rows);
            return rows;
        }

        [Fact]
        public void Insert_returns_the_generated_keys()
        {
            using (var connection = Fresh())
            {
                var rows = Seed(connection);

                Assert.All(rows, x => Assert.True(x.Id > 0));
                Assert.Equal(rows.Select(x => x.Id), Read(connection).Select(x => x.Id));
                Assert.Equal(new[] { "Ann", "Bob", "Cid" }, Read(connection).Select(x => x.Name));
            }
        }

        [Fact]
        public void Update_and_delete_match_rows_by_key()
        {
            using (var connection = Fresh())
            {
                var rows = Seed(connection);

                Execute(connection, BulkOperationActionType.Update, new[] { new Member { Id = rows[0].Id, Name = "Anna", Points = 10 } });
                Execute(connection, BulkOperationActionType.Delete, new[] { rows[2] });

                var read = Read(connection);
                Assert.Equal(new[] { "Anna:10", "Bob:2" }, read.Select(x => x.Name + ":" + x.Points));
            }
        }

        [Fact]
        public void Merge_updates_and_inserts()
        {
            using (var connection = Fresh())
            {
                var rows = Seed(connection);
                var merged = new List<Member> { new Member { Id = rows[1].Id, Name = "Bobby", Points = 20 }, new Member { Name = "Dee", Points = 4 } };

                Execute(connection, BulkOperationActionType.Merge, merged);

                Assert.True(merged[1].Id > rows[2].Id);
                Assert.Equal(new[] { "Ann", "Bobby", "Cid", "Dee" }, Read(connection).Select(x => x.Name));
            }
        }

        [Fact]
        public void Merge_in_a_transaction_returns_each_key_to_its_row()
        {
            using (var connection = Fresh())
            {
                var rows = Seed(connection);
                var merged = new List<Member> { new Member { Id = rows[0].Id, Name = "Anna", Points = 10 }, new Member { Name = "Dee", Points = 4 } };

                using (var transaction = connection.BeginTransaction())
                {
                    Execute(connection, BulkOperationActionType.Merge, merged, x => x.Transaction = transaction);
                    transaction.Commit();
                }

                Assert.Equal(rows[0].Id, merged[0].Id);
                Assert.Equal(Read(connection).Single(x => x.Name == "Dee").Id, merged[1].Id);
            }
        }

        [Fact]
        public void Synchronize_merges_and_deletes_the_rest()
        {
            using (var connection = Fresh())
            {
                var rows = Seed(connection);
                var wanted = new List<Member> { new Member { Id = rows[1].Id, Name = "Bob", Points = 22 }, new Member { Name = "Eve", Points = 5 } };

                if (!DeletesThroughNestedOperation)
                {
                    Execute(connection, BulkOperationActionType.Synchronize, wanted);

                    Assert.Equal(new[] { "Bob:22", "Eve:5" }, Read(connection).Select(x => x.Name + ":" + x.Points));
                    return;
                }

                // The merge lands; the delete step is a nested public BulkDelete that checks the
                // licence again and refuses.
                var error = Assert.Throws<Exception>(() => Execute(connection, BulkOperationActionType.Synchronize, wanted));
                Assert.Contains("trial period is expired", error.Message);
                Assert.Equal(new[] { "Ann:1", "Bob:22", "Cid:3", "Eve:5" }, Read(connection).Select(x => x.Name + ":" + x.Points));
            }
        }
    }

    public class PostgreSqlEngineTests : EngineTests
    {
        protected override string Table => "p007_member";

        protected override string CreateTableSql => "CREATE TABLE p007_member (id SERIAL PRIMARY KEY, name TEXT NOT NULL, points INT NOT NULL)";

        protected override DbConnection Open()
        {
            var connection = new NpgsqlConnection(Environment.GetEnvironmentVariable("BACKEND_PGSQL"));
            connection.Open();
            return connection;
        }

        /// <summary>Read through the information schema, a same-named table in another schema lends it no key.</summary>
        [Fact]
        public void Update_takes_the_key_from_the_table_s_own_schema()
        {
            using (var connection = Open())
            {
                Run(connection, "DROP TABLE IF EXISTS p007_keyed; CREATE TABLE p007_keyed (id INT PRIMARY KEY, name TEXT NOT NULL, points INT NOT NULL); INSERT INTO p007_keyed VALUES (1, 'Ann', 1)");
                Run(connection, "CREATE SCHEMA IF NOT EXISTS p007_other; DROP TABLE IF EXISTS p007_other.p007_keyed; CREATE TABLE p007_other.p007_keyed (name TEXT PRIMARY KEY)");

                using (var operation = new BulkOperation { Connection = connection, DestinationTableName = "public.p007_keyed", DataSource = new List<Member> { new Member { Id = 1, Name = "Anna", Points = 10 } }, UsePostgreSqlGetInformationSchema2 = true, ActionType = BulkOperationActionType.Update })
                {
                    operation.ExecuteBulk();
                }

                using (var command = connection.CreateCommand())
                {
                    command.CommandText = "SELECT name FROM p007_keyed";
                    Assert.Equal("Anna", command.ExecuteScalar());
                }
            }
        }
    }

    public class MariaDbEngineTests : EngineTests
    {
        protected override string Table => "p007_member";

        protected override bool DeletesThroughNestedOperation => true;

        protected override string CreateTableSql => "CREATE TABLE p007_member (id INT AUTO_INCREMENT PRIMARY KEY, name VARCHAR(50) NOT NULL, points INT NOT NULL)";

        protected override DbConnection Open()
        {
            var connection = new MySqlConnection(Environment.GetEnvironmentVariable("BACKEND_MARIADB"));
            connection.Open();
            return connection;
        }

        /// <summary>
        /// Two destination rows share the delete key subset's value: the rows missing from the
        /// source are still told apart by their keys, and the run reaches the nested delete, which
        /// the licence refuses.
        /// </summary>
        [Fact]
        public void Synchronize_with_a_delete_key_subset_keys_destination_rows_by_their_key()
        {
            using (var connection = Fresh())
            {
                var rows = new List<Member> { new Member { Name = "Ann", Points = 1 }, new Member { Name = "Bob", Points = 1 }, new Member { Name = "Cid", Points = 2 } };
                Execute(connection, BulkOperationActionType.Insert, rows);
                var wanted = new List<Member> { new Member { Id = rows[1].Id, Name = "Bobby", Points = 1 } };

                var error = Assert.Throws<Exception>(() => Execute(connection, BulkOperationActionType.Synchronize, wanted, x => x.ColumnSynchronizeDeleteKeySubsetNames = new List<string> { "Points" }));
                Assert.Contains("trial period is expired", error.Message);
                Assert.Equal(new[] { "Ann:1", "Bobby:1", "Cid:2" }, Read(connection).Select(x => x.Name + ":" + x.Points));
            }
        }
    }
}
