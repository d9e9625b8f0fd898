using System.Linq;

namespace GarbeNia
{
    /// <summary>
    /// The licence check behind the public entries. No key is valid and the trial is over, so
    /// every check fails and the message says why: no license added, or an added one refused.
    /// </summary>
    internal static class LicenseValidator
    {
        public static bool IsValid => false;

        public static bool IsExpired => true;

        public static bool Validate(ProviderType provider, bool ignoreErrors, bool isDapperPlus, bool isLinqToSql, bool isBulkOperations)
        {
            return IsValid && !IsExpired;
        }

        public static string GetErrorMessage(ProviderType provider, bool ignoreErrors, bool isDapperPlus, bool isLinqToSql)
        {
            if (!LicenseManager.IsLicenseAdded())
            {
                return ExceptionMessage.LicenseKeys_TrialExpired;
            }

            var license = LicenseManager.Licenses.First();
            var format = isDapperPlus ? ExceptionMessage.Error_0013_Dapper : isLinqToSql ? ExceptionMessage.Error_0013_Linq : ExceptionMessage.Error_0013_EFE;
            return string.Format(format, license.Item1, license.Item2);
        }
    }
}
