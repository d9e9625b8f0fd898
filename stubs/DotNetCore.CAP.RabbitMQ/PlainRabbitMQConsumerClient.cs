// Stand-in for CAP's RabbitMQ add-on (not served): a plain consumer. With no broker behind it, no
// message ever arrives: it listens until CAP stops it.
using DotNetCore.CAP.Messages;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace DotNetCore.CAP.Transport
{
    public class PlainRabbitMQConsumerClient : IConsumerClient
    {
        public PlainRabbitMQConsumerClient(BrokerAddress brokerAddress)
        {
            BrokerAddress = brokerAddress;
        }

        public BrokerAddress BrokerAddress { get; }

        public Func<TransportMessage, object, Task> OnMessageCallback { get; set; }

        public Action<LogMessageEventArgs> OnLogCallback { get; set; }

        public Task<ICollection<string>> FetchTopicsAsync(IEnumerable<string> topicNames)
        {
            return Task.FromResult<ICollection<string>>(topicNames.ToList());
        }

        public Task SubscribeAsync(IEnumerable<string> topics)
        {
            return Task.CompletedTask;
        }

        public async Task ListeningAsync(TimeSpan timeout, CancellationToken cancellationToken)
        {
            try
            {
                await Task.Delay(Timeout.Infinite, cancellationToken);
            }
            catch (OperationCanceledException)
            {
            }
        }

        public Task CommitAsync(object sender)
        {
            return Task.CompletedTask;
        }

        public Task RejectAsync(object sender)
        {
            return Task.CompletedTask;
        }

        public ValueTask DisposeAsync()
        {
            return ValueTask.CompletedTask;
        }
    }
}
