using Microsoft.Extensions.Configuration;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BRIVOVIO.Common.Helpers
{
    /// <summary>
    /// Reads the app's settings by section path: App("AppSettings", "RabbitMQ", "HostName") reads
    /// AppSettings:RabbitMQ:HostName. Until the app hands in its configuration, appsettings.json beside
    /// the running assembly is read.
    /// </summary>
    public class AppSettingHelper
    {
        private static IConfiguration Configuration { get; set; } = new ConfigurationBuilder()
            .SetBasePath(AppContext.BaseDirectory)
            .AddJsonFile("appsettings.json", optional: true)
            .Build();

        /// <summary>
        /// Points the helper at the app's configuration (appsettings.json and the host's other sources).
        /// </summary>
        public AppSettingHelper(IConfiguration configuration)
        {
            Configuration = configuration;
        }

        /// <summary>
        /// One setting; empty path parts are skipped and a missing key gives null. The cipher of
        /// settings kept encrypted (isDecrypt) is not part of this code base, so they are read as
        /// written.
        /// </summary>
        public static string App(string section, string name, string key, bool isDecrypt = false)
        {
            return Configuration[string.Join(":", new[] { section, name, key }.Where(s => !string.IsNullOrEmpty(s)))];
        }

        /// <summary>
        /// A list of settings objects; a missing section gives an empty list.
        /// </summary>
        public static List<T> App<T>(params string[] sections)
        {
            return Configuration.GetSection(string.Join(":", sections)).Get<List<T>>() ?? new List<T>();
        }
    }
}
