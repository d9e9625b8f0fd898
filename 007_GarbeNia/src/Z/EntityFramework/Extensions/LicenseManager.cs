/*
 * Exposes license registration and status checks. The only logic here is in ValidateLicense, which
 * defaults the provider to SqlServer and always passes true, false and false as the last three
 * arguments.
 */
namespace Z.EntityFramework.Extensions {
    /// <summary>
    /// Forwards every call to GarbeNia.LicenseManager.
    /// </summary>
    public class LicenseManager {
        public static void AddLicense(string licenseName, string licenseKey) {
            GarbeNia.LicenseManager.AddLicense(licenseName,licenseKey);
        }

        public static bool ValidateLicense(GarbeNia.ProviderType provider = GarbeNia.ProviderType.SqlServer) {
            // The error message is discarded, so call the overload with the out parameter to learn
            // why validation failed.
            return GarbeNia.LicenseManager.ValidateLicense(out var _, provider, true, false, false);
        }

        public static bool ValidateLicense(out string errorMessage, GarbeNia.ProviderType provider = GarbeNia.ProviderType.SqlServer) {
            return GarbeNia.LicenseManager.ValidateLicense(out errorMessage, provider, true, false, false);
        }

        public static bool IsTrialMode() {
            return GarbeNia.LicenseManager.IsTrialMode();
        }

        public static bool IsTrialExpired() {
            return GarbeNia.LicenseManager.IsTrialExpired();
        }

        public static bool IsLicenseAdded() {
            return GarbeNia.LicenseManager.IsLicenseAdded();
        }
    }
}
