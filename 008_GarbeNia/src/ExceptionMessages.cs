/// <summary>
/// Holds the text of the library's error messages: two compile-time constants, and static fields
/// that the static constructor fills once. Several of these strings end in a shared suffix taken
/// from GarbeNia.ExceptionMessage, and a few have {0} or {1} slots for the caller to format.
/// </summary>
internal class ExceptionMessages
{
    public static string DestinationTableNotFoundMessage;
    public static string UpdateEntriesErrorMessage;
    public static string EntityTypeNotFoundMessage;
    public static string StreamSizeUntypedMessage;
    public static string IncludeGraphUntypedListMessage;
    public static string UntypedInheritanceTpcMessage;
    public static string UntypedInheritanceMessage;
    public static string UntypedFunctionMappingMessage;
    public static string UntypedParallelMessage;
    public static string IncludeGraphUntypedMessage;
    public static string IncludeGraphDeleteSyncMessage;
    public static string IncludeGraphErrorMessage;
    public static string ModelNameNotFoundMessage;
    public static string MissingDefaultConstructorMessage;

    /// <summary>
    /// Constants are inlined at their use sites, so reading them does not run the static
    /// constructor.
    /// </summary>
    public const string CommandTextMissingMessage = "CommandText is missing for one of your commands.";
    /// <summary>
    /// It has two format slots: {0} is the limit and {1} is the actual count. Formatting it with 10
    /// and 12 gives "A command is limited to 10 parameters, one of your command contains 12
    /// parameters".
    /// </summary>
    public const string ParameterLimitMessage = "A command is limited to {0} parameters, one of your command contains {1} parameters";

    internal static string GeneralErrorMessage;
    public static string GeneratedKeysParameterMessage;
    public static string GeneratedAltKeysParameterMessage;

    /// <summary>
    /// This runs before any static field of the class is first read, so callers never see these
    /// fields unset.
    /// </summary>
    static ExceptionMessages()
    {
        // Each suffix is fetched once and then appended to several messages, so those messages end
        // with the same text.
        var pleaseReportIssue = GarbeNia.ExceptionMessage.PleaseReportTheIssue20();
        var pleaseReportIssueShort = GarbeNia.ExceptionMessage.PleaseReportTheIssue18();

        DestinationTableNotFoundMessage = "Oops! The destination table name could not be found. That usually means you're using an unsupported provider, but it can also happen when profilers like Glimpse or Hibernating Rhinos override the EF connection type." + pleaseReportIssue;
        GeneralErrorMessage = "A general error occured." + pleaseReportIssueShort;
        // The {0} slot takes the name of the entity type that was not found.
        EntityTypeNotFoundMessage = "Oops! We could not find the entityType '{0}'." + GarbeNia.ExceptionMessage.PleaseReportTheIssue4();
        // EntityFrameworkManager.AddEntitiesWithFallback wraps other failures in an exception with
        // this message and keeps the original failure as the InnerException.
        IncludeGraphErrorMessage = "Oops! An error with `IncludeGraph` occurred, see the InnerException. If you use `Proxy` entities, the option `UnsafeMode` must be turned on (options.UnsafeMode = true)." + GarbeNia.ExceptionMessage.ContactUsForMoreInformation();
        IncludeGraphDeleteSyncMessage = "Oops! 'IncludeGraph' is not supported for 'BulkDelete' or 'BulkSynchronize'." + GarbeNia.ExceptionMessage.ContactUsForMoreInformation();
        // GetOrCreateContext throws this text when no factory gives a context and no parameterless
        // constructor exists, and AddEntitiesWithFallback rethrows any exception whose message
        // starts with this field. Both read the same field, so an edit here keeps that check
        // working.
        MissingDefaultConstructorMessage = "Your context doesn't have a default constructor. A working context must be provided using EntityFrameworkManager.ContextFactory. This setting is required for some features like IncludeGraph. Read more: https://docs.example/context-factory";
        UpdateEntriesErrorMessage = "An error occurred while updating the entries. See the inner exception for details.";
        ModelNameNotFoundMessage = "Oops! The model name could not be found from either the workspace or the connection string. You can hardcode the model name using `EntityFrameworkManager.ModelName`." + GarbeNia.ExceptionMessage.ContactUsForMoreInformation();

        // From here on the messages have no report suffix; only the IncludeGraph and StreamSize
        // list messages have a {0} slot.
        UntypedInheritanceMessage = "Oops! Untyped list is not compatible with multiple inheritance entity type.";
        UntypedInheritanceTpcMessage = "Oops! Untyped list is not compatible with multiple inheritance entity type (TPC, TPH, TPT).";
        IncludeGraphUntypedListMessage = "Oops! The IncludeGraph option is not available with untyped list: {0}";
        IncludeGraphUntypedMessage = "Oops! The IncludeGraph option is not available with untyped list.";
        UntypedFunctionMappingMessage = "Oops! Untyped list is not compatible with function mapping.";
        UntypedParallelMessage = "Oops! Untyped list is not compatible with parallel option.";
        StreamSizeUntypedMessage = "Oops! The StreamSize option is not available with untyped list: {0}";
        // The two parameter-name messages differ only in the name they quote, and both end with
        // the short suffix.
        GeneratedKeysParameterMessage = "Oops! A parameter named 'generated_keys' has been found in the SQL Command." + pleaseReportIssueShort;
        GeneratedAltKeysParameterMessage = "Oops! A parameter named 'generated_zzz_keys_' has been found in the SQL Command." + pleaseReportIssueShort;
    }
}
