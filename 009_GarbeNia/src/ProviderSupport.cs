using GarbeNia;

/// <summary>
/// Tells whether the licence in force lets a provider run the bulk copy path. In-memory providers
/// never do; every other provider only with a valid licence (none is valid in this library).
/// </summary>
internal class ProviderSupport
{
    public static bool IsBulkCopySupported(ProviderType providerType)
    {
        if (providerType == ProviderType.Effort || providerType == ProviderType.EFCoreInMemory)
            return false;

        return LicenseValidator.IsValid(providerType, false, false, false, false);
    }
}
