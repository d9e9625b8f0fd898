// Stand-in for CAP's MySql add-on (not served): its settings. Plain: the storage behind it is
// PlainDataStorage, which keeps no message.
namespace DotNetCore.CAP
{
    public class MySqlOptions
    {
        public string ConnectionString { get; set; }
    }
}
