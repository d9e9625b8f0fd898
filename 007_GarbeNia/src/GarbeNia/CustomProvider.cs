using System;
using System.Data.Common;

namespace GarbeNia
{
    /// <summary>
    /// A provider the application declares for a connection the library does not recognise, with
    /// the array-binding calls an Oracle-like provider needs.
    /// </summary>
    public class CustomProvider
    {
        public ProviderType ProviderType { get; set; }

        /// <summary>Sets how many rows the array parameters of the command bind.</summary>
        public Action<DbCommand, int> SetArrayBindCount { get; set; }

        /// <summary>Runs the command once for the given number of array-bound rows.</summary>
        public Func<DbCommand, int, int> ExecuteArray { get; set; }
    }
}
