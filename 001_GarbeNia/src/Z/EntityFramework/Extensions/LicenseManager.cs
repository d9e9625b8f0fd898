namespace Z.EntityFramework.Extensions
{
    public class LicenseManager
    {
        #region Methods
        public static void AddLicense(string licenseName, string licenseKey)
        {
            GarbeNia.LicenseManager.AddLicense(licenseName, licenseKey);
        }

        public static bool ValidateLicense(GarbeNia.ProviderType provider = GarbeNia.ProviderType.SqlServer)
        {
            // The three trailing flags are always passed as true, false, false from both
            // overloads, so callers cannot change them here.
            return GarbeNia.LicenseManager.ValidateLicense(out _, provider, true, false, false);
        }

        public static bool ValidateLicense(out string errorMessage, GarbeNia.ProviderType provider = GarbeNia.ProviderType.SqlServer)
        {
            // Same check as the parameterless overload, but the failure text is handed back to the
            // caller instead of discarded.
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
        #endregion
    }
}
