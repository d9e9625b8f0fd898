using System;
using System.Linq;

namespace GarbeNia
{
    /// <summary>
    /// The licence check behind LicenseManager and the gates of BulkOperation. No key rule exists in
    /// this library, so no licence is valid and the trial counts as over: every check fails with the
    /// trial-expired message.
    /// </summary>
    internal static class LicenseValidator
    {
        /// <summary>Whether the validator has switched to trial mode; it never does, as the trial is over.</summary>
        internal static bool IsTrial;

        internal static bool IsValid(ProviderType provider, bool suppressErrors, bool isDapperPlus, bool isLinqToSql, bool isSingle)
        {
            return false;
        }

        internal static string GetErrorMessage(ProviderType provider, bool suppressErrors, bool isDapperPlus, bool isLinqToSql)
        {
            return ExceptionMessage.LicenseKeys_TrialExpired;
        }

        internal static bool ValidateLicense(out string errorMessage, ProviderType provider, bool? isEntityFramework, bool? isDapper, bool? isLinqToSql, bool fromLicenseManager)
        {
            errorMessage = GetErrorMessage(provider, false, isDapper == true, isLinqToSql == true);
            return false;
        }

        /// <summary>The trial ended before any run of this library.</summary>
        internal static DateTime GetTrialDate()
        {
            return DateTime.MinValue;
        }

        internal static void ClearValidation()
        {
            IsTrial = false;
        }

        /// <summary>Fills a message's {0} and {1} with the name and key of the licence added, if any.</summary>
        internal static string FormatMessage(string message)
        {
            var license = LicenseManager.Licenses.FirstOrDefault();
            return string.Format(message, license == null ? "" : license.Item1, license == null ? "" : license.Item2);
        }
    }
}
