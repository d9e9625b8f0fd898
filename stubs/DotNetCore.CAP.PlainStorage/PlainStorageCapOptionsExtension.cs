// Stand-in behind the plain SqlServer add-on of CAP (not served): registers the
// add-on's settings and the plain storage behind them.
using Microsoft.Extensions.DependencyInjection;
using System;

namespace DotNetCore.CAP.Persistence
{
    public class PlainStorageCapOptionsExtension<TOptions> : ICapOptionsExtension where TOptions : class
    {
        private readonly string name;
        private readonly Action<TOptions> configure;

        public PlainStorageCapOptionsExtension(string name, Action<TOptions> configure)
        {
            this.name = name;
            this.configure = configure;
        }

        public void AddServices(IServiceCollection services)
        {
            services.AddSingleton(new CapStorageMarkerService(name));
            services.Configure(configure);
            services.AddSingleton<IDataStorage, PlainDataStorage>();
            services.AddSingleton<IStorageInitializer, PlainStorageInitializer>();
        }
    }
}
