namespace GarbeNia
{
    /// <summary>The texts the library appends to its exception messages.</summary>
    public static class ExceptionMessage
    {
        internal static string VersionText = typeof(ExceptionMessage).Assembly.GetName().Version.ToString();

        public static string GeneralException = "Oops! A general error has occurred." + PleaseReportTheIssue();

        public static string MySql_NoOutput = "Error: 'MySql_NoOutput " + PleaseReportTheIssue40();

        public static string ResolveCommandOutputToTemporaryTable_ObsoleteTriggerResolution = "ERROR_190613: This internal method should not be longer used." + PleaseReportTheIssue2();

        public static string Type_NotSupported = "The following type '{0}' is not yet supported for the provider '{1}'." + PleaseReportTheIssue();

        public static string ContactUsForMoreInformation() => " Contact our support team for more information: help@vendor.example , v=" + VersionText;

        public static string PleaseReportTheIssue() => " Please report the issue including the stack trace to our support team: help@vendor.example , v=" + VersionText;

        public static string PleaseReportTheIssue2() => " Please report the issue our support team: help@vendor.example , v=" + VersionText;

        public static string PleaseReportTheIssue3() => " If the problem persists, please contact us with the formula you currently use help@vendor.example , v=" + VersionText;

        public static string PleaseReportTheIssue11() => " You can contact our support team to get a renewal discount at help@vendor.example , v=" + VersionText;

        public static string PleaseReportTheIssue39() => " Report this error to our support team: help@vendor.example , v=" + VersionText;

        public static string PleaseReportTheIssue40() => " This situation should never happen, please report this to our support team: help@vendor.example , v=" + VersionText;
    }
}
