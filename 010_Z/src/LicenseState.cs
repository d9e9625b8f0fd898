using System;
using System.Collections.Generic;

/// <summary>
/// The licence state TrialExpiryChecker reads. This build holds no licence key and no trial date:
/// bue (licensed) stays false and bua (the trial date) stays unset, so the trial counts as over.
/// </summary>
internal static class LicenseState
{
    internal static readonly bool bue;

    internal static readonly DateTime bua;

    internal static readonly int bud;

    internal static readonly Dictionary<string, string> bty = new Dictionary<string, string>();

    internal static readonly string buc = "";

    internal static readonly string bub = "";
}
