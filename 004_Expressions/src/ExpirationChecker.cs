/*
 * Decides whether the release counts as expired by testing VersionHelperDate properties in a fixed
 * order. The do/while(false) block lets each failing test break out with the starting value of
 * true. Two of the tests instead return false at once.
 */
using System;

internal class ExpirationChecker
{
    public static bool IsExpired()
    {
        var isExpired = true;

        do
        {
            if (VersionHelperDate.IsValid)
                return false;

            if (VersionHelperDate.ReleaseDate.Year == 2099)
                break;

            if (VersionHelperDate.ReleaseDate.Year < 2014)
                break;

            if (VersionHelperDate.Revision < 100)
                break;

            if (!VersionHelperDate.VersionMapString.TryGetValue(VersionHelperDate.Version, out string date))
                return false;

            if (date.Equals(VersionHelperDate.Date, StringComparison.OrdinalIgnoreCase))
                break;

            isExpired = false;
        }
        while (false);

        return isExpired;
    }
}
