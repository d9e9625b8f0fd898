// Stand-in for CAP's SqlServer add-on (not served): UseSqlServer registers the plain storage.
using DotNetCore.CAP;
using DotNetCore.CAP.Persistence;
using System;

namespace Microsoft.Extensions.DependencyInjection
{
    public static class CapOptionsSqlServerExtensions
    {
        public static CapOptions UseSqlServer(this CapOptions options, Action<SqlServerOptions> configure)
        {
            options.RegisterExtension(new SqlServerCapOptionsExtension(configure));
            return options;
        }

        private class SqlServerCapOptionsExtension : ICapOptionsExtension
        {
            private readonly Action<SqlServerOptions> configure;

            public SqlServerCapOptionsExtension(Action<SqlServerOptions> configure)
            {
                this.configure = configure;
            }

            public void AddServices(IServiceCollection services)
            {
                services.AddSingleton(new CapStorageMarkerService("SqlServer"));
                services.Configure(configure);
                services.AddSingleton<IDataStorage, PlainDataStorage>();
                services.AddSingleton<IStorageInitializer, PlainStorageInitializer>();
            }
        }
    }
}
