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
            options.RegisterExtension(new PlainStorageCapOptionsExtension<MySqlOptions>("MySql", configure));
            return options;
        }
    }
}
