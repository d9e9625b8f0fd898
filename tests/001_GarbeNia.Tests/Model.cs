using System;
using Microsoft.EntityFrameworkCore;

namespace GarbeNia.Tests
{
    public class Customer
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public int Age { get; set; }
    }

    /// <summary>The test model, on SQLite (a temporary file), PostgreSQL or MariaDB.</summary>
    public class TestContext : DbContext
    {
        private readonly Action<DbContextOptionsBuilder> configure;

        public TestContext(Action<DbContextOptionsBuilder> configure)
        {
            this.configure = configure;
        }

        public DbSet<Customer> Customers { get; set; }

        protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder) => configure(optionsBuilder);

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            modelBuilder.Entity<Customer>().ToTable("p001_customer");
        }
    }
}
