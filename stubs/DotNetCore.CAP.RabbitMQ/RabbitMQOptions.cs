// Stand-in for CAP's RabbitMQ add-on (not served): its connection settings. Plain: no broker is
// reached (see PlainRabbitMQTransport).
namespace DotNetCore.CAP
{
    public class RabbitMQOptions
    {
        public string HostName { get; set; } = "localhost";

        public int Port { get; set; } = 5672;

        public string UserName { get; set; }

        public string Password { get; set; }

        public string VirtualHost { get; set; } = "/";
    }
}
