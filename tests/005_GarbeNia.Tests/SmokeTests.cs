using System.Collections.Generic;
using System.Data.SQLite;
using GarbeNia;
using Xunit;

public class SmokeTests
{
    public class Item { public int Id { get; set; } public string Name { get; set; } }

    [Fact]
    public void Insert()
    {
        using (var c = new SQLiteConnection("Data Source=:memory:"))
        {
            c.Open();
            using (var cmd = c.CreateCommand()) { cmd.CommandText = "CREATE TABLE Item (Id INTEGER PRIMARY KEY, Name TEXT)"; cmd.ExecuteNonQuery(); }
            var list = new List<Item> { new Item { Name = "a" }, new Item { Name = "b" } };
            var op = new BulkOperation<Item>(c) { DestinationTableName = "Item", DataSource = list };
            op.Action = BulkOperationActionType.Insert;
            if (op.PrepareOperation(true)) op.RunOperation();
            using (var cmd = c.CreateCommand()) { cmd.CommandText = "SELECT COUNT(*) FROM Item"; Assert.Equal(2L, cmd.ExecuteScalar()); }
            Assert.Equal(1, list[0].Id);
        }
    }
}
