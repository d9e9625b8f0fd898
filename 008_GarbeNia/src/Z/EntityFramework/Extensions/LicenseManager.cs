using GarbeNia;

// ReSharper disable once CheckNamespace

namespace Z.EntityFramework.Extensions
{
    /// <summary>
    /// Used to manage licenses when using Z.EntityFramework.Extensions.
    /// </summary>
    public class LicenseManager
    {
        /// <summary>
        /// Adds a license for a specific library. Choice are "Z.EntityFramework.Extensions".
        /// </summary>
        /// <param name="licenseName">Licensee name, e.g. "Z.EntityFramework.Extensions".</param>
        /// <param name="licenseKey">Licensee Key, e.g. "XXXXXXXXXX".</param>
        public static void AddLicense(string licenseName, string licenseKey)
        {
            // Forwards to the bulk operations license manager, so licenses added here and there
            // are shared.
            GarbeNia.LicenseManager.AddLicense(licenseName, licenseKey);
        }

        /// <summary>
        /// Determines whether the license is valid for the bulk operations library.
        /// </summary>
        /// <param name="provider">The provider that must be included in the license.</param>
        /// <returns>
        ///   <c>true</c> if the lincense is valid; otherwise, <c>false</c>.
        /// </returns>
        public static bool ValidateLicense(ProviderType provider = ProviderType.SqlServer)
        {
            string errorMessage;
            // The error text is thrown away. Use the overload with an out parameter to get it.
            // logError is always true, so a failed check is logged either way.
            return GarbeNia.LicenseManager.ValidateLicense(out errorMessage, provider, logError: true);
        }

        /// <summary>
        /// Determines whether the license is valid for the bulk operations library.
        /// </summary>
        /// <param name="errorMessage">The error message if the license is invalid.</param>
        /// <param name="provider">The provider that must be included in the license.</param>
        /// <returns>
        ///   <c>true</c> if the lincense is valid; otherwise, <c>false</c>.
        /// </returns>
        public static bool ValidateLicense(out string errorMessage, ProviderType provider = ProviderType.SqlServer)
        {
            // errorMessage comes from the underlying validator and is always assigned, because it
            // is an out parameter.
            return GarbeNia.LicenseManager.ValidateLicense(out errorMessage, provider, logError: true);
        }

        /// <summary>
        /// Returns true is the mode is trial mode.
        /// </summary>
        public static bool IsTrialMode()
        {
            return GarbeNia.LicenseManager.IsTrialMode();
        }

        /// <summary>
        /// Returns true is the current trial is expired.
        /// </summary>
        public static bool IsTrialExpired()
        {
            return GarbeNia.LicenseManager.IsTrialExpired();
        }

        /// <summary>
        /// Returns true is a license has already been added.
        /// </summary>
        public static bool IsLicenseAdded()
        {
            return GarbeNia.LicenseManager.IsLicenseAdded();
        }
    }
}
