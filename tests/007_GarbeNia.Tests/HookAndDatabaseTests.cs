using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.Entity;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xunit;
using Z.EntityFramework.Extensions;

namespace GarbeNia.Tests
{
    public class HookAndDatabaseTests
    {
        private static ShopContext Seeded()
        {
            var context = ShopContext.Create();
            context.Customers.AddRange(new[] { new Customer { Name = "Ann", Points = 1 }, new Customer { Name = "Bob", Points = 2 } });
            context.SaveChanges();
            return context;
        }

        private sealed class RecordingHook : IQueryHook
        {
            internal readonly List<string> Commands = new List<string>();

            public void Execute(DbCommand command, DbContext context)
            {
                Commands.Add(command.CommandText);
            }
        }

        [Fact]
        public void HookExecuting_sees_and_may_change_the_command_of_its_query_only()
        {
            using (var context = Seeded())
            {
                var seen = new List<string>();
                var hooked = context.Customers.Where(x => x.Points > 0).HookExecuting((command, owner) =>
                {
                    seen.Add(command.CommandText);
                    Assert.Same(context, owner);
                    command.CommandText += " LIMIT 1";
                });

                var names = hooked.OrderBy(x => x.Id).Select(x => x.Name).ToList();
                var unhooked = context.Customers.Where(x => x.Points > 0).Select(x => x.Name).ToList();

                Assert.Single(seen);
                Assert.Contains("Customer", seen[0]);
                Assert.Single(names);
                Assert.Equal(2, unhooked.Count);
            }
        }

        [Fact]
        public void Hook_runs_a_query_hook_object()
        {
            using (var context = Seeded())
            {
                var hook = new RecordingHook();

                var count = context.Customers.Hook(hook).Count();

                Assert.Equal(2, count);
                Assert.Single(hook.Commands);
            }
        }

        [Fact]
        public async Task SqlQueryAsync_and_the_Execute_helpers_run_commands_on_the_context_connection()
        {
            using (var context = Seeded())
            {
                var table = await context.Database.SqlQueryAsync(x => x.CommandText = "SELECT \"Name\", \"Points\" FROM \"Customer\" ORDER BY \"Id\"", CancellationToken.None);
                Assert.Equal(new[] { "Ann", "Bob" }, table.Rows.Cast<DataRow>().Select(x => (string)x["Name"]));

                var rows = await context.Database.SqlQueryAsync<NameAndPoints>(x => x.CommandText = "SELECT \"Name\", \"Points\" FROM \"Customer\" ORDER BY \"Id\"", CancellationToken.None);
                Assert.Equal(new[] { "Ann:1", "Bob:2" }, rows.Select(x => x.Name + ":" + x.Points));

                var total = await context.Database.ExecuteScalarAsync<long>(x => x.CommandText = "SELECT SUM(\"Points\") FROM \"Customer\"", CancellationToken.None);
                Assert.Equal(3L, total);

                var changed = await context.Database.ExecuteNonQueryAsync(x =>
                {
                    x.CommandText = "UPDATE \"Customer\" SET \"Points\" = \"Points\" + @p";
                    var p = x.CreateParameter();
                    p.ParameterName = "@p";
                    p.Value = 5;
                    x.Parameters.Add(p);
                }, CancellationToken.None);
                Assert.Equal(2, changed);

                var scalar = await context.Database.ExecuteScalarAsync(x => x.CommandText = "SELECT MAX(\"Points\") FROM \"Customer\"", CancellationToken.None);
                Assert.Equal(7L, scalar);
            }
        }

        public class NameAndPoints
        {
            public string Name { get; set; }
            public long Points { get; set; }
        }
    }
}
