using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Runtime.CompilerServices;



internal class ErrorMessages
{
    public static string DestinationTableNotFoundMessage;
    public static string EntryUpdateErrorMessage;
    public static string EntityTypeNotFoundMessage;
    public static string UntypedListStreamSizeMessage;
    public static string UntypedListIncludeGraphMessage;
    public static string UntypedListTpcTphTptMessage;
    public static string UntypedListMultipleInheritanceMessage;
    public static string UntypedListFunctionMappingMessage;
    public static string UntypedListParallelMessage;
    public static string UntypedListIncludeGraphOnlyMessage;
    public static string IncludeGraphBulkDeleteMessage;
    public static string IncludeGraphProxyUnsafeModeMessage;
    public static string ModelNameNotFoundMessage;
    public static string ContextFactoryRequiredMessage;
    public const string CommandTextMissingMessage = "CommandText is missing for one of your commands.";
    public const string ParameterLimitMessage = "A command is limited to {0} parameters, one of your command contains {1} parameters";
    internal static string GeneralErrorMessage;
    public static string GeneratedKeysParameterMessage;
    public static string GeneratedZzzKeysParameterMessage;

    public ErrorMessages()
    {
    }

    static ErrorMessages()
    {
        DestinationTableNotFoundMessage = "Oops! The destination table name could not be found. That usually means you're using an unsupported provider, but it can also happen when profilers like Glimpse or Hibernating Rhinos override the EF connection type." + GarbeNia.ExceptionMessage.PleaseReportTheIssue20();
        EntryUpdateErrorMessage = "An error occurred while updating the entries. See the inner exception for details.";
        EntityTypeNotFoundMessage = "Oops! We could not find the entityType '{0}'." + GarbeNia.ExceptionMessage.PleaseReportTheIssue4();
        UntypedListStreamSizeMessage = "Oops! The StreamSize option is not available with untyped list: {0}";
        UntypedListIncludeGraphMessage = "Oops! The IncludeGraph option is not available with untyped list: {0}";
        UntypedListTpcTphTptMessage = "Oops! Untyped list is not compatible with multiple inheritance entity type (TPC, TPH, TPT).";
        UntypedListMultipleInheritanceMessage = "Oops! Untyped list is not compatible with multiple inheritance entity type.";
        UntypedListFunctionMappingMessage = "Oops! Untyped list is not compatible with function mapping.";
        UntypedListParallelMessage = "Oops! Untyped list is not compatible with parallel option.";
        UntypedListIncludeGraphOnlyMessage = "Oops! The IncludeGraph option is not available with untyped list.";
        IncludeGraphBulkDeleteMessage = "Oops! 'IncludeGraph' is not supported for 'BulkDelete' or 'BulkSynchronize'." + GarbeNia.ExceptionMessage.ContactUsForMoreInformation();
        IncludeGraphProxyUnsafeModeMessage = "Oops! An error with `IncludeGraph` occurred, see the InnerException. If you use `Proxy` entities, the option `UnsafeMode` must be turned on (options.UnsafeMode = true)." + GarbeNia.ExceptionMessage.ContactUsForMoreInformation();
        ModelNameNotFoundMessage = "Oops! The model name could not be found from either the workspace or the connection string. You can hardcode the model name using `EntityFrameworkManager.ModelName`." + GarbeNia.ExceptionMessage.ContactUsForMoreInformation();
        ContextFactoryRequiredMessage = "Your context doesn't have a default constructor. A working context must be provided using EntityFrameworkManager.ContextFactory. This setting is required for some features like IncludeGraph. Read more: https://docs.example/context-factory";
        GeneralErrorMessage = "A general error occured." + GarbeNia.ExceptionMessage.PleaseReportTheIssue18();
        GeneratedKeysParameterMessage = "Oops! A parameter named 'generated_keys' has been found in the SQL Command." + GarbeNia.ExceptionMessage.PleaseReportTheIssue18();
        GeneratedZzzKeysParameterMessage = "Oops! A parameter named 'generated_zzz_keys_' has been found in the SQL Command." + GarbeNia.ExceptionMessage.PleaseReportTheIssue18();
    }
}


internal static class ContextActionRegistry
{
    static ContextActionRegistry()
    {
        ContextActions = new ConditionalWeakTable<DbContext, List<Action<DbContext>>>();
    }
    
    static ConditionalWeakTable<DbContext, List<Action<DbContext>>> _contextActions;
    
    public static ConditionalWeakTable<DbContext, List<Action<DbContext>>> ContextActions {
        get {
            return _contextActions;
        }
        set {
            _contextActions = value;
        }
    }
    
    public static System.Collections.Generic.List<System.Action<System.Data.Entity.DbContext>> GetOrCreateActions(System.Data.Entity.DbContext instance)
    {
        System.Collections.Generic.List<System.Action<System.Data.Entity.DbContext>> actions;
        if ((!ContextActions.TryGetValue(instance, out actions) ? 0 : 1) == 0)
        {
            actions = new System.Collections.Generic.List<System.Action<System.Data.Entity.DbContext>>();
            ContextActions.Add(instance, actions);
        }
        
        return actions;
    }
}
