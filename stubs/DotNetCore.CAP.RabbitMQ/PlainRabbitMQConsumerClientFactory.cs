// Stand-in for CAP's RabbitMQ add-on (not served): makes the plain consumer clients.
using Microsoft.Extensions.Options;
using System.Threading.Tasks;

namespace DotNetCore.CAP.Transport
{
    public class PlainRabbitMQConsumerClientFactory : IConsumerClientFactory
    {
        private readonly RabbitMQOptions options;

        public PlainRabbitMQConsumerClientFactory(IOptions<RabbitMQOptions> options)
        {
            this.options = options.Value;
        }

        public Task<IConsumerClient> CreateAsync(string groupName, byte groupConcurrent)
        {
            return Task.FromResult<IConsumerClient>(new PlainRabbitMQConsumerClient(new BrokerAddress("RabbitMQ", options.HostName + ":" + options.Port)));
        }
    }
}
