/*
 * Exposes public static license calls that each forward unchanged to GarbeNia.LicenseManager,
 * adding only SQL Server as the default provider for validation.
 */
using GarbeNia;

namespace Z.EntityFramework.Extensions
{
    public class LicenseManager
    {
        public static void AddLicense(string licenseName, string licenseKey)
        {
            GarbeNia.LicenseManager.AddLicense(licenseName, licenseKey);
        }


        public static bool ValidateLicense(ProviderType provider = ProviderType.SqlServer)
        {
            string errorMessage;
            // This overload discards the error text. Both ValidateLicense overloads pass the same
            // fixed flags (true, false, false), so they differ only in whether the message reaches
            // the caller.
            return GarbeNia.LicenseManager.ValidateLicense(out errorMessage, provider, true, false, false);
        }


        public static bool ValidateLicense(out string errorMessage, ProviderType provider = ProviderType.SqlServer)
        {
            return GarbeNia.LicenseManager.ValidateLicense(out errorMessage, provider, true, false, false);
        }


        public static bool IsTrialMode()
        {
            return GarbeNia.LicenseManager.IsTrialMode();
        }


        public static bool IsTrialExpired()
        {
            return GarbeNia.LicenseManager.IsTrialExpired();
        }


        public static bool IsLicenseAdded()
        {
            return GarbeNia.LicenseManager.IsLicenseAdded();
        }
    }
}
