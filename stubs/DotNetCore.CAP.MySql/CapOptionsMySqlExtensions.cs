// Stand-in for CAP's MySql add-on (not served): UseMySql registers the plain storage.
using DotNetCore.CAP;
using DotNetCore.CAP.Persistence;
using System;

namespace Microsoft.Extensions.DependencyInjection
{
    public static class CapOptionsMySqlExtensions
    {
        public static CapOptions UseMySql(this CapOptions options, Action<MySqlOptions> configure)
        {
            options.RegisterExtension(new MySqlCapOptionsExtension(configure));
            return options;
        }

        private class MySqlCapOptionsExtension : ICapOptionsExtension
        {
            private readonly Action<MySqlOptions> configure;

            public MySqlCapOptionsExtension(Action<MySqlOptions> configure)
            {
                this.configure = configure;
            }

            public void AddServices(IServiceCollection services)
            {
                services.AddSingleton(new CapStorageMarkerService("MySql"));
                services.Configure(configure);
                services.AddSingleton<IDataStorage, PlainDataStorage>();
                services.AddSingleton<IStorageInitializer, PlainStorageInitializer>();
            }
        }
    }
}
