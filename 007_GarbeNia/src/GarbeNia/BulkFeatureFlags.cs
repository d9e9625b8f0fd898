using System;
using System.Linq;

namespace GarbeNia
{
    /// <summary>
    /// The licence validator behind the licence checks of the operations. It knows no valid key
    /// and counts the trial as over, so no provider is enabled.
    /// </summary>
    internal static class BulkFeatureFlags
    {
        /// <summary>True when the licences added are valid; no key is.</summary>
        internal static bool IsDisabled
        {
            get { return false; }
        }

        /// <summary>True when a licence was added, which then is checked as an illegal one.</summary>
        internal static bool IsEnabled
        {
            get { return LicenseManager.IsLicenseAdded(); }
        }

        /// <summary>
        /// Whether the provider may run for the calling product (Entity Framework, Dapper or
        /// LINQ to SQL). A valid licence is needed once the trial is over, and no key is valid.
        /// </summary>
        internal static bool IsProviderEnabled(ProviderType provider, bool isEntityFramework, bool isDapperPlus, bool isLinqToSql, bool throwOnError)
        {
            if (LicenseManager.IsTrialMode() && !LicenseManager.IsTrialExpired())
            {
                return true;
            }

            return false;
        }

        /// <summary>The message of a refusal: an illegal licence when one was added, else the trial is over.</summary>
        internal static string GetProviderErrorMessage(ProviderType provider, bool isEntityFramework, bool isDapperPlus, bool isLinqToSql)
        {
            if (LicenseManager.IsLicenseAdded())
            {
                return FormatLicenseError(ExceptionMessage.Error13);
            }

            return ExceptionMessage.LicenseKeys_TrialExpired;
        }

        /// <summary>Fills the licence name and key into a message such as ERROR_0013.</summary>
        internal static string FormatLicenseError(string message)
        {
            var license = LicenseManager.Licenses.FirstOrDefault();
            return string.Format(message, license.Key, license.Value);
        }
    }
}
