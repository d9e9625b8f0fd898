namespace Z.EntityFramework.Extensions {
    /// <summary>
    /// Forwards every call to BulkOperations.LicenseManager.
    /// </summary>
    public class LicenseManager {
        public static void AddLicense(string licenseName, string licenseKey) {
            BulkOperations.LicenseManager.AddLicense(licenseName,licenseKey);
        }

        /// <summary>
        /// Defaults to SQL Server. Both overloads pass the same fixed trailing flags, so they
        /// differ only in returning the error message.
        /// </summary>
        public static bool ValidateLicense(BulkOperations.ProviderType provider = BulkOperations.ProviderType.SqlServer) {
            return BulkOperations.LicenseManager.ValidateLicense(out var _, provider, true, false, false);
        }

        public static bool ValidateLicense(out string errorMessage, BulkOperations.ProviderType provider = BulkOperations.ProviderType.SqlServer) {
            return BulkOperations.LicenseManager.ValidateLicense(out errorMessage, provider, true, false, false);
        }

        public static bool IsTrialMode() {
            return BulkOperations.LicenseManager.IsTrialMode();
        }

        public static bool IsTrialExpired() {
            return BulkOperations.LicenseManager.IsTrialExpired();
        }

        public static bool IsLicenseAdded() {
            return BulkOperations.LicenseManager.IsLicenseAdded();
        }
    }
}
