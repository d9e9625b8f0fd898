/*
 * Holds the text of the library's error messages so that throwing code reads one shared string
 * instead of spelling its own. Fixed texts are constants; the rest are static fields filled once
 * by the static constructor, several of them ending with text from an ExceptionMessage method.
 * Messages with {0} or {1} are templates for string.Format, and the caller supplies the values.
 */
using GarbeNia;

namespace Z.EntityFramework.Extensions
{
    internal class ErrorMessages
    {
        public const string MissingCommandTextMessage = "CommandText is missing for one of your commands.";

        /// <summary>
        /// Two slots: {0} takes the parameter limit and {1} the count found, so formatting with 10
        /// and 12 yields "A command is limited to 10 parameters, one of your command contains 12
        /// parameters".
        /// </summary>
        public const string TooManyParametersMessage = "A command is limited to {0} parameters, one of your command contains {1} parameters";

        /// <summary>
        /// The runtime runs this once, before the first read of any static field below. Reading the
        /// const members does not trigger it, since their values are compiled into the reading
        /// code.
        /// </summary>
        static ErrorMessages()
        {
            // The ExceptionMessage call runs during type initialization; if it throws, the runtime
            // raises TypeInitializationException and every later use of these fields fails the
            // same way.
            DestinationTableNotFoundMessage = "Oops! The destination table name could not be found. That usually means you're using an unsupported provider, but it can also happen when profilers like Glimpse or Hibernating Rhinos override the EF connection type." + ExceptionMessage.PleaseReportTheIssue20();
            UpdateEntriesErrorMessage = "An error occurred while updating the entries. See the inner exception for details.";
            // {0} takes the name of the entity type that was looked up.
            EntityTypeNotFoundMessage = "Oops! We could not find the entityType '{0}'." + ExceptionMessage.PleaseReportTheIssue4();
            // {0} takes the value reported for the untyped list; the same holds for the
            // IncludeGraph message on the next line.
            UntypedListStreamSizeMessage = "Oops! The StreamSize option is not available with untyped list: {0}";
            UntypedListIncludeGraphNamedMessage = "Oops! The IncludeGraph option is not available with untyped list: {0}";
            UntypedListTphTpcTptMessage = "Oops! Untyped list is not compatible with multiple inheritance entity type (TPC, TPH, TPT).";
            UntypedListMultipleInheritanceMessage = "Oops! Untyped list is not compatible with multiple inheritance entity type.";
            UntypedListFunctionMappingMessage = "Oops! Untyped list is not compatible with function mapping.";
            UntypedListParallelMessage = "Oops! Untyped list is not compatible with parallel option.";
            UntypedListIncludeGraphMessage = "Oops! The IncludeGraph option is not available with untyped list.";
            IncludeGraphBulkDeleteMessage = "Oops! 'IncludeGraph' is not supported for 'BulkDelete' or 'BulkSynchronize'." + ExceptionMessage.ContactUsForMoreInformation();
            IncludeGraphProxyErrorMessage = "Oops! An error with `IncludeGraph` occurred, see the InnerException. If you use `Proxy` entities, the option `UnsafeMode` must be turned on (options.UnsafeMode = true)." + ExceptionMessage.ContactUsForMoreInformation();
            ModelNameNotFoundMessage = "Oops! The model name could not be found from either the workspace or the connection string. You can hardcode the model name using `EntityFrameworkManager.ModelName`." + ExceptionMessage.ContactUsForMoreInformation();
            ContextFactoryRequiredMessage = "Your context doesn't have a default constructor. A working context must be provided using EntityFrameworkManager.ContextFactory. This setting is required for some features like IncludeGraph. Read more: https://product-docs.example/context-factory";
            GeneralErrorMessage = "A general error occured." + ExceptionMessage.PleaseReportTheIssue18();
            GeneratedKeysParameterMessage = "Oops! A parameter named 'generated_keys' has been found in the SQL Command." + ExceptionMessage.PleaseReportTheIssue18();
            GeneratedSpecialKeysParameterMessage = "Oops! A parameter named 'generated_zzz_keys_' has been found in the SQL Command." + ExceptionMessage.PleaseReportTheIssue18();
        }

        /// <summary>
        /// These fields are not readonly, so an assignment from elsewhere changes the text for
        /// every later throw that reads them.
        /// </summary>
        public static string DestinationTableNotFoundMessage;

        public static string UpdateEntriesErrorMessage;

        public static string EntityTypeNotFoundMessage;

        public static string UntypedListStreamSizeMessage;

        public static string UntypedListIncludeGraphNamedMessage;

        public static string UntypedListTphTpcTptMessage;

        public static string UntypedListMultipleInheritanceMessage;

        public static string UntypedListFunctionMappingMessage;

        public static string UntypedListParallelMessage;

        public static string UntypedListIncludeGraphMessage;

        public static string IncludeGraphBulkDeleteMessage;

        public static string IncludeGraphProxyErrorMessage;

        public static string ModelNameNotFoundMessage;

        public static string ContextFactoryRequiredMessage;

        /// <summary>
        /// Unlike its neighbours this field is internal, though the class itself is already
        /// internal.
        /// </summary>
        internal static string GeneralErrorMessage;

        public static string GeneratedKeysParameterMessage;

        /// <summary>A command that reports its affected row count returned no row.</summary>
        public const string NoRowReturned = "Oops! The command returned no row holding the number of rows affected.";

        /// <summary>
        /// No field has an initializer, so declaring this one after the constant has no effect on
        /// when it gets its value in the static constructor.
        /// </summary>
        public static string GeneratedSpecialKeysParameterMessage;
    }
}
