/*
 * Effort and EFCore in-memory providers are never supported; any other provider is supported only
 * while the feature flags report enabled and not disabled.
 */
using GarbeNia;

/// <summary>
/// A class that contains provider helper methods
/// </summary>
internal class ProviderSupport
{
    #region Updating

    public static bool IsSupported(ProviderType providerType)
    {
        switch (providerType)
        {
            case ProviderType.Effort:
            case ProviderType.EFCoreInMemory:
                return false;
        }

        if (!BulkFeatureFlags.IsDisabled && BulkFeatureFlags.IsEnabled)
        {
            return true;
        }

        return false;
    }
    #endregion
}
