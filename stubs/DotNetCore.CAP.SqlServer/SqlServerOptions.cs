// Stand-in for CAP's SqlServer add-on (not served; no SQL Server here): its settings. Plain: the
// storage behind it is PlainDataStorage, which keeps no message.
namespace DotNetCore.CAP
{
    public class SqlServerOptions
    {
        public string ConnectionString { get; set; }

        /// <summary>
        /// Whether the SQL written must suit SQL Server 2008.
        /// </summary>
        public bool IsSqlServer2008 { get; set; }

        public SqlServerOptions UseSqlServer2008()
        {
            IsSqlServer2008 = true;
            return this;
        }
    }
}
