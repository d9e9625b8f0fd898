using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Data.Common;
using System.Data.Entity;
using System.Data.Entity.Core.Common;
using System.Data.SQLite;
using System.Data.SQLite.EF6;
using System.IO;

namespace GarbeNia.Tests
{
    /// <summary>Registers System.Data.SQLite for Entity Framework 6, in code.</summary>
    public class SqliteConfiguration : DbConfiguration
    {
        public SqliteConfiguration()
        {
            SetProviderFactory("System.Data.SQLite", SQLiteFactory.Instance);
            SetProviderFactory("System.Data.SQLite.EF6", SQLiteProviderFactory.Instance);
            SetProviderServices("System.Data.SQLite", (DbProviderServices)SQLiteProviderFactory.Instance.GetService(typeof(DbProviderServices)));
        }
    }

    [Table("Customer")]
    public class Customer
    {
        [Key, DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        public int Id { get; set; }
        public string Name { get; set; }
        public int Points { get; set; }
        public List<Order> Orders { get; set; } = new List<Order>();
    }

    [Table("Order")]
    public class Order
    {
        [Key, DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        public int Id { get; set; }
        public int CustomerId { get; set; }
        public Customer Customer { get; set; }
        public decimal Total { get; set; }
    }

    /// <summary>An entity with a composite key the caller sets.</summary>
    [Table("Stock")]
    public class Stock
    {
        [Key, Column(Order = 0), DatabaseGenerated(DatabaseGeneratedOption.None)]
        public string Warehouse { get; set; }
        [Key, Column(Order = 1), DatabaseGenerated(DatabaseGeneratedOption.None)]
        public int ProductId { get; set; }
        public int Quantity { get; set; }
    }

    [DbConfigurationType(typeof(SqliteConfiguration))]
    public class ShopContext : DbContext
    {
        static ShopContext()
        {
            Database.SetInitializer<ShopContext>(null);
        }

        public ShopContext(DbConnection connection) : base(connection, true)
        {
        }

        public DbSet<Customer> Customers { get; set; }
        public DbSet<Order> Orders { get; set; }
        public DbSet<Stock> Stocks { get; set; }

        /// <summary>A context over a new SQLite file holding the three tables.</summary>
        public static ShopContext Create()
        {
            var file = Path.Combine(Path.GetTempPath(), "p007_" + Guid.NewGuid().ToString("N") + ".db");
            var connection = new SQLiteConnection("Data Source=" + file);
            connection.Open();
            using (var command = connection.CreateCommand())
            {
                command.CommandText = @"
CREATE TABLE ""Customer"" (""Id"" INTEGER PRIMARY KEY AUTOINCREMENT, ""Name"" TEXT NULL, ""Points"" INTEGER NOT NULL);
CREATE TABLE ""Order"" (""Id"" INTEGER PRIMARY KEY AUTOINCREMENT, ""CustomerId"" INTEGER NOT NULL REFERENCES ""Customer"" (""Id""), ""Total"" DECIMAL(18, 2) NOT NULL);
CREATE TABLE ""Stock"" (""Warehouse"" TEXT NOT NULL, ""ProductId"" INTEGER NOT NULL, ""Quantity"" INTEGER NOT NULL, PRIMARY KEY (""Warehouse"", ""ProductId""));";
                command.ExecuteNonQuery();
            }

            connection.Close();
            return new ShopContext(connection) { file = file };
        }

        private string file;

        /// <summary>Closes the connection and removes the database file of Create.</summary>
        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            if (disposing && file != null && File.Exists(file))
            {
                try
                {
                    File.Delete(file);
                }
                catch (IOException)
                {
                    // Still open elsewhere (a reading connection of the test); the temp folder keeps it.
                }
            }
        }

        /// <summary>A new connection to the same database file, for reading without the context's cache.</summary>
        public static SQLiteConnection CloneConnection(ShopContext context)
        {
            return new SQLiteConnection(context.Database.Connection.ConnectionString);
        }
    }
}
