using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Threading.Tasks;
using GarbeNia;
using Xunit;

/// <summary>
/// No licence key is valid here and the trial counts as over, so the public jobs
/// refuse with the product's message and LicenseManager answers accordingly.
/// </summary>
public class LicenceTests
{
    [Fact]
    public void A_public_job_without_a_licence_refuses()
    {
        using (var connection = new SQLiteConnection("Data Source=:memory:"))
        {
            connection.Open();
            Behind.Execute(connection, "CREATE TABLE p005_order (Id INTEGER PRIMARY KEY, Name TEXT, Quantity INTEGER)");
            var operation = new BulkOperation<Order>(connection) { DestinationTableName = "p005_order" };

            var error = Assert.Throws<Exception>(() => operation.BulkInsert(new List<Order> { new Order { Name = "a" } }));

            Assert.Equal("Invalid License.", error.Message);
            Assert.Equal(0L, Behind.Scalar(connection, "SELECT COUNT(*) FROM p005_order"));
        }
    }

    [Fact]
    public async Task The_async_jobs_refuse_the_same_way()
    {
        using (var connection = new SQLiteConnection("Data Source=:memory:"))
        {
            connection.Open();
            Behind.Execute(connection, "CREATE TABLE p005_order (Id INTEGER PRIMARY KEY, Name TEXT, Quantity INTEGER)");
            var basic = new BasicBulkOperation<Order> { Connection = connection, DestinationTableName = "p005_order" };
            var orders = new List<Order> { new Order { Name = "a" } };

            foreach (var job in new Func<Task>[] { () => basic.BulkInsertAsync(orders), () => basic.BulkUpdateAsync(orders), () => basic.BulkDeleteAsync(orders), () => basic.BulkMergeAsync(orders), () => basic.BulkSynchronizeAsync(orders) })
            {
                var error = await Assert.ThrowsAsync<Exception>(job);
                Assert.Equal("Invalid License.", error.Message);
            }
        }
    }

    [Fact]
    public void LicenseManager_accepts_no_key()
    {
        LicenseManager.AddLicense("p005-name", "p005-key");

        string message;
        Assert.False(LicenseManager.ValidateLicense(out message, ProviderType.SQLite));
        Assert.Equal("Invalid License.", message);
        Assert.False(LicenseManager.ValidateLicense());
        Assert.True(LicenseManager.IsLicenseAdded());
        Assert.True(LicenseManager.IsTrialExpired());
        Assert.False(LicenseManager.IsTrialMode());

        LicenseManager.AddLicense("ClearLicense", null);
        Assert.False(LicenseManager.IsLicenseAdded());
        Assert.False(LicenseManager.IsTrialMode());
    }
}
