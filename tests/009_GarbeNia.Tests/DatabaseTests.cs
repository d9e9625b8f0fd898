using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Z.EntityFramework.Extensions;
using Xunit;

/// <summary>The Database helpers that run raw SQL on the context's connection, over SQLite.</summary>
public class DatabaseTests
{
    [Fact]
    public void Raw_SQL_reads_into_entities_ExpandoObjects_a_scalar_and_a_DataTable()
    {
        using (var db = new SqliteDatabase())
        using (var ctx = db.CreateContext())
        {
            db.Execute("INSERT INTO p009_customer (Name, Score) VALUES ('a', 1)", "INSERT INTO p009_customer (Name, Score) VALUES ('b', 5)");
            const string sql = "SELECT Id, Name, Score FROM p009_customer ORDER BY Id";

            Assert.Equal(new[] { "a", "b" }, ctx.Database.ExecuteEntities<Customer>(sql).Select(x => x.Name));
            Assert.Equal(5, ctx.Database.ExecuteEntityWithMapping<Customer>("SELECT Id, Name, Score FROM p009_customer WHERE Name = 'b'").Score);
            Assert.Equal(new object[] { "a", "b" }, ctx.Database.ExecuteExpandoObjects(sql).Select(x => (object)((IDictionary<string, object>)x)["Name"]));
            Assert.Equal(6L, ctx.Database.ExecuteScalarAs<long>("SELECT SUM(Score) FROM p009_customer"));
            Assert.Equal(2, ctx.Database.ExecuteDataTable(sql).Rows.Count);
        }
    }

    [Fact]
    public async Task Raw_SQL_reads_the_first_entity_asynchronously_and_the_default_when_no_row_matches()
    {
        using (var db = new SqliteDatabase())
        using (var ctx = db.CreateContext())
        {
            db.Execute("INSERT INTO p009_customer (Name, Score) VALUES ('b', 5)");
            Assert.Equal(5, (await ctx.Database.ExecuteEntityWithMappingAsync<Customer>("SELECT Id, Name, Score FROM p009_customer WHERE Name = 'b'")).Score);
            Assert.Null(await ctx.Database.ExecuteEntityWithMappingAsync<Customer>("SELECT Id, Name, Score FROM p009_customer WHERE Name = 'c'"));
        }
    }
}
