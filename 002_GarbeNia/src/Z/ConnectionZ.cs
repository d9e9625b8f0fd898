/*
 * Plain public fields carrying a provider name and a connection string.
 */
namespace Z
{
    public class ConnectionZ
    {
        public string ProviderName;
        public string ConnectionString;
    }
}
