namespace GarbeNia
{
    /// <summary>
    /// The messages of the errors the library throws, and the support hints appended to them.
    /// </summary>
    internal static class ExceptionMessage
    {
        /// <summary>The version of this assembly, named in every support hint.</summary>
        internal static readonly string ProductVersion = typeof(ExceptionMessage).Assembly.GetName().Version.ToString();

        public const string LicenseKeys_TrialExpired = "The trial period is expired. Please buy a product license or go to http://www.vendor.example and download the latest trial version.";

        /// <summary>{0} takes the licence name and {1} the licence key.</summary>
        public static readonly string Error13 = "ERROR_0013: You currently use an illegal license, LicenseName:{0}; LicenseKey:{1}. If you would like to help us and make this project better, please purchase a legal license: https://vendor.example/pricing. Otherwise, you can use for free the library by downloading the latest version at the beginning of every month.";

        public const string DbBulkOperationConcurrencyException = "A concurrency exception has occured. Entities may have been modified or deleted since entities were loaded.";

        public static readonly string GeneralException = "Oops! A general error has occurred." + PleaseReportTheIssue();

        /// <summary>{0} takes the type and {1} the provider.</summary>
        public static readonly string Type_NotSupported = "The following type '{0}' is not yet supported for the provider '{1}'." + PleaseReportTheIssue4();

        public static readonly string ResolveCommandOutputToTemporaryTable_ObsoleteTriggerResolution = "ERROR_190613: This internal method should not be longer used." + PleaseReportTheIssue();

        public static string ContactUsForMoreInformation()
        {
            return " Contact our support team for more information: support@vendor.example , v=" + ProductVersion;
        }

        public static string PleaseReportTheIssue()
        {
            return " Please report the issue including the stack trace to our support team: support@vendor.example , v=" + ProductVersion;
        }

        public static string PleaseReportTheIssue2()
        {
            return " Please report the issue our support team: support@vendor.example , v=" + ProductVersion;
        }

        public static string PleaseReportTheIssue3()
        {
            return " If the problem persists, please contact us with the formula you currently use support@vendor.example , v=" + ProductVersion;
        }

        public static string PleaseReportTheIssue4()
        {
            return " Please report the issue to our support team: support@vendor.example , v=" + ProductVersion;
        }

        public static string PleaseReportTheIssue11()
        {
            return " You can contact our support team to get a renewal discount at support@vendor.example , v=" + ProductVersion;
        }

        public static string PleaseReportTheIssue14()
        {
            return "The following license is required to perform such operation (contact us support@vendor.example , v=" + ProductVersion + ", for more information):";
        }

        public static string PleaseReportTheIssue18()
        {
            return " Please report information to help us to debug this error at: support@vendor.example , v=" + ProductVersion;
        }

        public static string PleaseReportTheIssue20()
        {
            return " Please report the issue to our support team : support@vendor.example , v=" + ProductVersion;
        }

        public static string PleaseReportTheIssue23()
        {
            return " Please report this error to our support team: support@vendor.example , v=" + ProductVersion;
        }

        public static string PleaseReportTheIssue29()
        {
            return " Please report this scenario to our support team: support@vendor.example , v=" + ProductVersion;
        }

        public static string PleaseReportTheIssue30()
        {
            return " If you believe it's a mistake, please report this message to our support team: support@vendor.example , v=" + ProductVersion;
        }

        public static string PleaseReportTheIssue39()
        {
            return " Report this error to our support team: support@vendor.example , v=" + ProductVersion;
        }

        public static string PleaseReportTheIssue40()
        {
            return " This situation should never happen, please report this to our support team: support@vendor.example , v=" + ProductVersion;
        }
    }
}
