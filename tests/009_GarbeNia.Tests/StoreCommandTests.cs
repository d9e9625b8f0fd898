using System.Data.SQLite;
using Xunit;

/// <summary>Parameters copied from one provider command to another.</summary>
public class StoreCommandTests
{
    [Fact]
    public void CopyParameters_gives_the_target_command_the_source_command_parameters()
    {
        using (var db = new SqliteDatabase())
        using (var connection = new SQLiteConnection("Data Source=" + db.Path))
        {
            db.Execute("INSERT INTO p009_customer (Name, Score) VALUES ('a', 1)", "INSERT INTO p009_customer (Name, Score) VALUES ('b', 2)");
            connection.Open();
            using (var source = connection.CreateCommand())
            using (var target = connection.CreateCommand())
            {
                source.Parameters.AddWithValue("@name", "b");
                target.CommandText = "SELECT Score FROM p009_customer WHERE Name = @name";

                target.CopyParameters(source.Parameters);

                Assert.Equal(2L, System.Convert.ToInt64(target.ExecuteScalar()));
            }
        }
    }
}
