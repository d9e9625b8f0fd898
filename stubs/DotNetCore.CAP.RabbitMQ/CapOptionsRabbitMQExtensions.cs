// Stand-in for CAP's RabbitMQ add-on (not served): UseRabbitMQ registers the plain transport.
using DotNetCore.CAP;
using DotNetCore.CAP.Transport;
using System;

namespace Microsoft.Extensions.DependencyInjection
{
    public static class CapOptionsRabbitMQExtensions
    {
        public static CapOptions UseRabbitMQ(this CapOptions options, Action<RabbitMQOptions> configure)
        {
            options.RegisterExtension(new RabbitMQCapOptionsExtension(configure));
            return options;
        }

        private class RabbitMQCapOptionsExtension : ICapOptionsExtension
        {
            private readonly Action<RabbitMQOptions> configure;

            public RabbitMQCapOptionsExtension(Action<RabbitMQOptions> configure)
            {
                this.configure = configure;
            }

            public void AddServices(IServiceCollection services)
            {
                services.AddSingleton(new CapMessageQueueMakerService("RabbitMQ"));
                services.Configure(configure);
                services.AddSingleton<ITransport, PlainRabbitMQTransport>();
                services.AddSingleton<IConsumerClientFactory, PlainRabbitMQConsumerClientFactory>();
            }
        }
    }
}
