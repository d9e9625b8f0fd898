/*
 * Returns true only when LicenseState.bue is false and one of four checks holds: the year of bua
 * is 2099 or before 2014, bud is below 100, or bty maps buc to a value equal to bub ignoring case.
 */
using System;

internal class TrialExpiryChecker
{
    public static bool IsTrialExpired()
    {
        string? value = null;

        if (!LicenseState.bue)
        {
            var now = LicenseState.bua;

            if (now.Year == 2099)
                return true;

            if (now.Year < 2014)
                return true;

            if (LicenseState.bud < 100)
                return true;

            if (LicenseState.bty.TryGetValue(LicenseState.buc, out value) && value.Equals(LicenseState.bub, StringComparison.OrdinalIgnoreCase))
                return true;
        }

        return false;
    }
}
