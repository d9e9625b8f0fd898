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
            options.RegisterExtension(new PlainStorageCapOptionsExtension<SqlServerOptions>("SqlServer", configure));
            return options;
        }
    }
}
