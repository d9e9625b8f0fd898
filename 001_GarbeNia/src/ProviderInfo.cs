/// <summary>What the provider of a connection supports.</summary>
internal class ProviderInfo
{
    internal ProviderFeatures Features = new ProviderFeatures();
}
