using System;
using System.Collections.Concurrent;
using System.Linq;

namespace GarbeNia
{
    /// <summary>
    /// The licenses added to the process. No key rule exists here: an added license is recorded
    /// but never validated, and the trial counts as over.
    /// </summary>
    public class LicenseManager
    {
        internal static ConcurrentBag<Tuple<string, string>> Licenses = new ConcurrentBag<Tuple<string, string>>();

        public static void AddLicense(string licenseName, string licenseKey)
        {
            if (!Licenses.Any(x => x.Item1 == licenseName && x.Item2 == licenseKey))
            {
                Licenses.Add(Tuple.Create(licenseName, licenseKey));
            }
        }

        public static bool ValidateLicense(out string errorMessage, ProviderType provider, bool isEntityFramework, bool isDapperPlus, bool isLinqToSql)
        {
            var isValid = LicenseValidator.Validate(provider, false, isDapperPlus, isLinqToSql, false);
            errorMessage = isValid ? null : LicenseValidator.GetErrorMessage(provider, false, isDapperPlus, isLinqToSql);
            return isValid;
        }

        public static bool IsTrialMode()
        {
            return !IsLicenseAdded();
        }

        public static bool IsTrialExpired()
        {
            return LicenseValidator.IsExpired;
        }

        public static bool IsLicenseAdded()
        {
            return !Licenses.IsEmpty;
        }
    }
}
