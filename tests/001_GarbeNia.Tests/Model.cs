using System;
using Microsoft.EntityFrameworkCore;

namespace GarbeNia.Tests
{
    public class Customer
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public int Age { get; set; }

        public System.Collections.Generic.List<Order> Orders { get; set; }
    }

    public class Order
    {
        public int Id { get; set; }
        public int CustomerId { get; set; }
        public Customer Customer { get; set; }
        public int Total { get; set; }
    }

    /// <summary>A label per code and language: a composite key.</summary>
    public class Tag
    {
        public string Code { get; set; }
        public string Lang { get; set; }
        public string Label { get; set; }
    }

    /// <summary>A context whose constructor takes its typed options, as a registered context's does.</summary>
    public class TypedOptionsContext : DbContext
    {
        public TypedOptionsContext(DbContextOptions<TypedOptionsContext> options) : base(options)
        {
        }
    }

    /// <summary>A source whose one property holds the columns, each sub-property naming its own.</summary>
    public class Signup
    {
        public SignupDetails Details { get; set; }
    }

    public class SignupDetails
    {
        [System.ComponentModel.DataAnnotations.Schema.Column("Name")]
        public string FullName { get; set; }

        [System.ComponentModel.DataAnnotations.Schema.Column("Age")]
        public int Years { get; set; }
    }

    /// <summary>A member whose address is an owned type kept in the member's table.</summary>
    public class Member
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public MemberAddress Address { get; set; }
    }

    public class MemberAddress
    {
        public string Street { get; set; }
    }

    /// <summary>Members with their owned address, in EF Core's in-memory store.</summary>
    public class OwnedTestContext(Action<DbContextOptionsBuilder> configure) : DbContext
    {
        public DbSet<Member> Members { get; set; }

        protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder) => configure(optionsBuilder);

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            modelBuilder.Entity<Member>().ToTable("p001_member").OwnsOne(x => x.Address);
        }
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

        public DbSet<Order> Orders { get; set; }

        public DbSet<Tag> Tags { get; set; }

        protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder) => configure(optionsBuilder);

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            modelBuilder.Entity<Customer>().ToTable("p001_customer");
            modelBuilder.Entity<Order>().ToTable("p001_order");
            modelBuilder.Entity<Tag>().ToTable("p001_tag").HasKey(x => new { x.Code, x.Lang });
            modelBuilder.Entity<Tag>().Property(x => x.Code).HasMaxLength(20);
            modelBuilder.Entity<Tag>().Property(x => x.Lang).HasMaxLength(5);
        }
    }
}
