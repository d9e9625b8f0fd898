// Stand-in for CAP's RabbitMQ add-on (not served): a plain transport. No RabbitMQ broker can be had
// here and a working client would outgrow AddCapMQ, so every send answers that it was not sent.
using DotNetCore.CAP.Messages;
using Microsoft.Extensions.Options;
using System;
using System.Threading.Tasks;

namespace DotNetCore.CAP.Transport
{
    public class PlainRabbitMQTransport : ITransport
    {
        private readonly RabbitMQOptions options;

        public PlainRabbitMQTransport(IOptions<RabbitMQOptions> options)
        {
            this.options = options.Value;
        }

        public BrokerAddress BrokerAddress => new BrokerAddress("RabbitMQ", options.HostName + ":" + options.Port);

        public Task<OperateResult> SendAsync(TransportMessage message)
        {
            var error = new InvalidOperationException($"No RabbitMQ broker stands behind this stand-in: message '{message.GetName()}' was not sent to {BrokerAddress}.");
            return Task.FromResult(OperateResult.Failed(error));
        }
    }
}
