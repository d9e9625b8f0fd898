using System;
using System.Data.Common;

namespace GarbeNia
{
    /// <summary>
    /// A provider the library does not know by name: the provider it behaves as, and the calls its
    /// commands need for array binding.
    /// </summary>
    public class CustomProvider
    {
        public CustomProvider(ProviderType providerType)
        {
            ProviderType = providerType;
        }

        public ProviderType ProviderType { get; set; }

        public Action<DbCommand, bool> SetBindByName { get; set; }

        public Action<DbCommand, int> SetArrayBindCount { get; set; }

        public Func<DbCommand, int, int> ExecuteArray { get; set; }
    }
}
