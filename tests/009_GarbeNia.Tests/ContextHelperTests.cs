using System.Collections.Generic;
using System.Data;
using System.Linq;
using Z.EntityFramework.Extensions;
using Xunit;

/// <summary>FutureAction, ToDataTable / ToDataReader and IDbSet.AddOrUpdate on a context of the shipped model.</summary>
public class ContextHelperTests
{
    [Fact]
    public void FutureAction_runs_the_queued_actions_in_order_once_ExecuteFutureAction_is_called()
    {
        using (var db = new SqliteDatabase())
        using (var ctx = db.CreateContext())
        {
            var ran = new List<string>();
            ctx.FutureAction(x => ran.Add("first"));
            ctx.FutureAction(x => ran.Add("second"));
            Assert.Empty(ran);

            ctx.ExecuteFutureAction();
            ctx.ExecuteFutureAction();

            Assert.Equal(new[] { "first", "second" }, ran);
        }
    }

    [Fact]
    public void ToDataTable_and_ToDataReader_give_the_mapped_columns_of_the_entities()
    {
        using (var db = new SqliteDatabase())
        using (var ctx = db.CreateContext())
        {
            var invoices = new List<Invoice> { new Invoice { Number = 1, Line = 2, CustomerId = 7, Amount = 25 } };

            DataTable table = ctx.ToDataTable(invoices);
            Assert.Equal(new[] { "Number", "Line", "CustomerId", "Amount" }, table.Columns.Cast<DataColumn>().Select(x => x.ColumnName));
            Assert.Equal(25, table.Rows[0]["Amount"]);

            IDataReader reader = ctx.ToDataReader(invoices);
            Assert.True(reader.Read());
            Assert.Equal(7L, reader.GetValue(reader.GetOrdinal("CustomerId")));
            Assert.False(reader.Read());
        }
    }

    [Fact]
    public void ToDataTable_keeps_the_values_of_a_spatial_column_it_retypes()
    {
        var table = new DataTable();
        table.Columns.Add("Shape", typeof(System.Data.Spatial.DbGeometry));
        var shape = System.Data.Spatial.DbGeometry.FromText("POINT(1 2)");
        table.Rows.Add(shape);
        EntityFrameworkManager.SqlTypeLoaded = true; // as when the SQL types assembly is at hand

        DbContextExtensions.RemoveSpatialColumns(table);

        Assert.Equal(typeof(object), table.Columns["Shape"].DataType);
        Assert.Same(shape, table.Rows[0]["Shape"]);
    }

    [Fact]
    public void AddOrUpdateExtension_adds_the_new_entities_and_updates_the_matched_ones()
    {
        using (var db = new SqliteDatabase())
        using (var ctx = db.CreateContext())
        {
            db.Execute("INSERT INTO p009_customer (Name, Score) VALUES ('a', 1)");
            ctx.Customers.AddOrUpdateExtension(x => x.Name, new List<Customer> { new Customer { Name = "a", Score = 9 }, new Customer { Name = "b", Score = 2 } });
            ctx.SaveChanges();
            Assert.Equal("a:9,b:2", string.Join(",", ctx.Customers.OrderBy(x => x.Id).ToList().Select(x => x.Name + ":" + x.Score)));
        }
    }
}
