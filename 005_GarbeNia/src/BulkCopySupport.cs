/*
 * Decides whether bulk copy can run: Effort and EFCoreInMemory providers get false before the
 * license is checked, even with a valid license.
 */
using GarbeNia;

internal class BulkCopySupport
{
    public static bool IsSupported(ProviderType providerType)
    {
        if (providerType == ProviderType.Effort || providerType == ProviderType.EFCoreInMemory)
        {
            return false;
        }

        if (!LicenseChecker.IsExpired && LicenseChecker.IsValid)
        {
            return true;
        }

        return false;
    }
}
