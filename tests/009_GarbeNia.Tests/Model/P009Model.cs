using System.Collections.Generic;
using System.Data.Entity;
using System.Data.Objects;
using System.Data.SQLite;
using System.IO;

/// <summary>The entities of the Database-First model the tests ship (Model/P009Model.csdl, .ssdl, .msl).</summary>
public class Customer
{
    public long Id { get; set; }
    public string Name { get; set; }
    public int Score { get; set; }
    public ICollection<Invoice> Invoices { get; set; }
    public ICollection<Note> Notes { get; set; }
}

public class Invoice
{
    public int Number { get; set; }
    public int Line { get; set; }
    public long CustomerId { get; set; }
    public int Amount { get; set; }
    public Customer Customer { get; set; }
}

/// <summary>A note of a customer (Customer.Notes); its CustomerId column is mapped through the association alone.</summary>
public class Note
{
    public long Id { get; set; }
    public string Text { get; set; }
}

public class P009Context : DbContext
{
    public P009Context(string connectionString) : base(connectionString)
    {
    }

    public DbSet<Customer> Customers { get { return Set<Customer>(); } }

    public DbSet<Invoice> Invoices { get { return Set<Invoice>(); } }

    public DbSet<Note> Notes { get { return Set<Note>(); } }
}

/// <summary>A SQLite database file with the model's tables, and the entity connection string on it.</summary>
public sealed class SqliteDatabase : System.IDisposable
{
    public SqliteDatabase()
    {
        Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "p009_" + System.Guid.NewGuid().ToString("N") + ".db");
        Execute("CREATE TABLE p009_customer (Id INTEGER PRIMARY KEY AUTOINCREMENT, Name TEXT, Score INT NOT NULL)",
                "CREATE TABLE p009_invoice (Number INT NOT NULL, Line INT NOT NULL, CustomerId INTEGER NOT NULL, Amount INT NOT NULL, PRIMARY KEY (Number, Line))",
                "CREATE TABLE p009_note (Id INTEGER PRIMARY KEY AUTOINCREMENT, Text TEXT, CustomerId INTEGER NOT NULL)");
        ConnectionString = "metadata=res://009_GarbeNia.Tests/P009Model.csdl|res://009_GarbeNia.Tests/P009Model.ssdl|res://009_GarbeNia.Tests/P009Model.msl;provider=System.Data.SQLite;provider connection string=\"Data Source=" + Path + "\"";
    }

    public string Path { get; private set; }

    public string ConnectionString { get; private set; }

    public P009Context CreateContext()
    {
        return new P009Context(ConnectionString);
    }

    public ObjectContext CreateObjectContext()
    {
        // The EF5 stand-in serves the model schemas Mono lacks once its DbContext type is initialized.
        System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(DbContext).TypeHandle);
        return new ObjectContext(ConnectionString) { DefaultContainerName = "P009Entities" };
    }

    public void Execute(params string[] sql)
    {
        using (var connection = new SQLiteConnection("Data Source=" + Path))
        {
            connection.Open();
            foreach (var text in sql)
            {
                Behind.Execute(connection, text);
            }
        }
    }

    public object Scalar(string sql)
    {
        using (var connection = new SQLiteConnection("Data Source=" + Path))
        {
            connection.Open();
            return Behind.Scalar(connection, sql);
        }
    }

    public void Dispose()
    {
        SQLiteConnection.ClearAllPools();
        File.Delete(Path);
    }
}
