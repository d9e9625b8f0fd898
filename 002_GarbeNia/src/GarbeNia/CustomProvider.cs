namespace GarbeNia
{
    /// <summary>
    /// Describes a connection type the library does not recognise: which provider's SQL it takes,
    /// and how its commands bind arrays.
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
