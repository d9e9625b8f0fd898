using System;
using System.Collections.Concurrent;

namespace GarbeNia
{
    /// <summary>
    /// Holds the licences added by the application and answers whether the product may run. No
    /// licence key is valid here and the trial counts as over, so every check refuses.
    /// </summary>
    public static class LicenseManager
    {
        internal static readonly ConcurrentDictionary<string, string> Licenses = new ConcurrentDictionary<string, string>();

        /// <summary>Adds a licence name and key to the licences checked before an operation runs.</summary>
        public static void AddLicense(string licenseName, string licenseKey)
        {
            if (string.IsNullOrEmpty(licenseName))
            {
                throw new Exception("The License Name cannot be null or empty.");
            }

            Licenses[licenseName] = licenseKey;
        }

        /// <summary>True when at least one licence was added.</summary>
        public static bool IsLicenseAdded()
        {
            return !Licenses.IsEmpty;
        }

        /// <summary>True while no licence is added: the product then runs as a trial.</summary>
        public static bool IsTrialMode()
        {
            return !IsLicenseAdded();
        }

        /// <summary>The trial period counts as over.</summary>
        public static bool IsTrialExpired()
        {
            return true;
        }

        /// <summary>
        /// Validates the licences for the provider; errorMessage tells why they are refused.
        /// </summary>
        public static bool ValidateLicense(out string errorMessage, ProviderType provider, bool isEntityFramework, bool isDapperPlus, bool isLinqToSql)
        {
            if (BulkFeatureFlags.IsProviderEnabled(provider, isEntityFramework, isDapperPlus, isLinqToSql, false))
            {
                errorMessage = "";
                return true;
            }

            errorMessage = BulkFeatureFlags.GetProviderErrorMessage(provider, isEntityFramework, isDapperPlus, isLinqToSql);
            return false;
        }
    }
}
