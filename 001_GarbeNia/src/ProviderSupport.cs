/*
 * Reports bulk support as false for the Effort and EFCoreInMemory providers, otherwise only when
 * LicenseValidator reports a valid, unexpired license.
 */
using GarbeNia;

internal class ProviderSupport
{
    public static bool IsBulkSupported(ProviderType providerType)
    {
        // Checked before the license, so these two providers return false whatever the license
        // state.
        if (providerType == ProviderType.Effort || providerType == ProviderType.EFCoreInMemory)
        {
            return false;
        }

        if (!LicenseValidator.IsExpired && LicenseValidator.IsValid)
        {
            return true;
        }

        return false;
    }
}
