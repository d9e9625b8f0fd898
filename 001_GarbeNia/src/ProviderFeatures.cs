/// <summary>The features of a provider; BulkCopyLevel above 1 means bulk copy can read values back.</summary>
internal class ProviderFeatures
{
    internal int BulkCopyLevel;
}
