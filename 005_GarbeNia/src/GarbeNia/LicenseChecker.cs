using System;

namespace GarbeNia
{
    /// <summary>
    /// The licence validator behind LicenseManager and the engine's gates. No key rule and no trial
    /// date exist, so no key is valid and the trial counts as over: every check refuses.
    /// </summary>
    internal static class LicenseChecker
    {
        internal const string InvalidLicense = "Invalid License.";

        /// <summary>No trial is ever started, since the trial counts as over.</summary>
        internal static bool IsTrialEnabled;

        internal static bool IsValid
        {
            get { return ValidateLicense(out _, ProviderType.SqlServer, null, null, null, false); }
        }

        internal static bool IsExpired
        {
            get { return DateTime.Now >= GetTrialTiming(); }
        }

        internal static DateTime GetTrialTiming()
        {
            return DateTime.MinValue;
        }

        internal static void ResetTrial()
        {
            IsTrialEnabled = false;
        }

        internal static bool IsLicensed(ProviderType provider, bool isEntityFramework, bool isDapper, bool isLinqToSql, bool isPublicCheck)
        {
            return ValidateLicense(out _, provider, isEntityFramework, isDapper, isLinqToSql, isPublicCheck);
        }

        internal static bool ValidateLicense(out string errorMessage, ProviderType provider, bool? isEntityFramework, bool? isDapper, bool? isLinqToSql, bool isPublicCheck)
        {
            errorMessage = InvalidLicense;
            return false;
        }
    }
}
