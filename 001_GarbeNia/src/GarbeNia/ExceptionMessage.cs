/*
 * Holds the library's error text in three forms: compile-time constant messages, static string
 * fields built at run time, and helper methods that return a trailing support sentence stamped
 * with the assembly version. Many messages carry composite-format placeholders such as {0} and
 * {1}, which a formatting call must fill before the text is shown. The static constructor reads
 * the assembly version once, stores it, and then builds every non-constant message by calling the
 * helpers, which read that stored version. Constants are copied into calling code at compile time.
 * The fields are read at run time, after the static constructor has finished.
 */
namespace GarbeNia
{
    /// <summary>
    /// Static class with no instances; its runtime state is the static fields below, all assigned
    /// by the static constructor.
    /// </summary>
    public static class ExceptionMessage
    {
        /// <summary>
        /// The assembly's version text, assigned first in the static constructor. Every helper
        /// appends it after "v=". Any call to a helper or any read of a field here runs the static
        /// constructor first, so callers outside this class never see it unset.
        /// </summary>
        internal static string ProductVersion;

        /// <summary>
        /// Set by the static constructor to ", version: " followed by ProductVersion, so it can be
        /// appended directly to a sentence.
        /// </summary>
        internal static string VersionSuffix;

        /// <summary>
        /// A field, not a const, because its text embeds the version, which is only known at run
        /// time. It is built once, so it keeps the version read at type initialization.
        /// </summary>
        public static string GeneralException;

        /// <summary>A custom column mapped output-only cannot be sent by a merge.</summary>
        public const string BulkOperation_InvalidMergeCustomColumn = "Oops! A custom column cannot be mapped with the Output direction only. A custom column must be sent to the database.";

        /// <summary>
        /// Ends with the two placeholders {0} and {1}. They come after the appended support
        /// sentence, which contains no braces, so formatting this text with two arguments fills
        /// only those two slots.
        /// </summary>
        public static string Error13;

        /// <summary>
        /// From here on, each const is a compile-time constant: C# copies its text into every
        /// assembly that uses it. An edit reaches callers only after they are recompiled, and
        /// reading a const never triggers the static constructor.
        /// </summary>
        public const string AccessorIterator_ResolveEnumerableToList_IsFalse = "An error occured while converting the IEnumerable DataSource to a List. Enumerable are not supported yet unless it can be converted to a list. See the inner exception for details.";

        public const string AccessorIterator_ResolveToMemory_IsFalse = "An error occured while converting the DataSource to a Memory DataSource. A Memory DataSource is required when using parallel operation or limiting the temporary table size. See the inner exception for details.";

        public const string AccessorIterator_ResolveToMemory_IsFalse_UnsupportedDataSource = "Unsupported DataSource Type. The DataSource cannot be converted to a Memory DataSource.";

        public const string AutoMap_ResolveSetByName_IsFalse = "An error occured while resolving AutoMap.ByName. See the inner exception for details.";

        public const string AutoMap_ResolveSetByOrdinal_IsFalse = "An error occured while resolving AutoMap.ByOrdinal. See the inner exception for details.";

        public const string AutoMap_ResolveSetByIndexerName_IsFalse = "An error occured while resolving AutoMap.ByIndexerName. See the inner exception for details.";

        public const string AutoMap_ValidateIsSourceOrdinalSupported_IsFalse = "An error occured while resolving SourceOrdinalSupported. See the inner exception for details.";

        public const string Batch_ValidateIsBatchDelayIntervalInRange_IsFalse = "Invalid BatchDelayInterval value. The value must be greater than or equal to Zero.";

        /// <summary>
        /// The text states that BatchSize is accepted from zero up to one million inclusive. If
        /// that range changes, this wording has to change with it.
        /// </summary>
        public const string Batch_ValidateIsBatchSizeInRange_IsFalse = "Invalid BatchSize value. The value must be greater than or equal to Zero and less or equal to one million.";

        public const string Batch_ValidateIsBatchTimeoutInRange_IsFalse = "Invalid BatchTimeout value. The value must be greater than or equal to Zero.";

        public const string ColumnExpression_ResolveSetConcurrency_IsFalse = "An error occured while resolving ColumnConcurrency expression. See the inner exception for details.";

        public const string ColumnExpression_ResolveSetInput_IsFalse = "An error occured while resolving ColumnInput expression or name. See the inner exception for details.";

        public const string ColumnExpression_ResolveSetInputOutput_IsFalse = "An error occured while resolving ColumnInputOutput expression or name. See the inner exception for details.";

        public const string ColumnExpression_ResolveSetOutput_IsFalse = "An error occured while resolving ColumnOutput expression or name. See the inner exception for details.";

        public const string ColumnExpression_ResolveSetPrimaryKey_IsFalse = "An error occured while resolving ColumnPrimaryKey expression or name. See the inner exception for details.";

        public const string ColumnExpression_ResolveSetSynchronizeDeleteKey_IsFalse = "An error occured while resolving SynchronizeDeletekey expression. See the inner exception for details.";

        public const string ColumnExpression_ResolveColumnAddOrUpdateInput_step1_IsFalse = "An error occured while resolving ColumnAddOrUpdateInput expression or name (EFE). See the inner exception for details.";

        public const string ColumnExpression_ResolveColumnAddOrUpdateInput_step2_IsFalse = "An error occured while resolving ColumnAddOrUpdateInput expression or name (Bulk). See the inner exception for details.";

        public const string ColumnExpression_ResolveColumnAddOrUpdateOutput_step2_IsFalse = "An error occured while resolving ColumnAddOrUpdateOutput expression or name (EFE). See the inner exception for details.";

        public const string ColumnExpression_ResolveColumnAddOrUpdateOutput_step1_IsFalse = "An error occured while resolving ColumnAddOrUpdateOutput expression or name (Bulk). See the inner exception for details.";

        public const string ColumnExpression_ResolveColumnAddOrUpdateInputOutput_step1_IsFalse = "An error occured while resolving ColumnAddOrUpdateInputOutput expression or name (EFE). See the inner exception for details.";

        public const string ColumnExpression_ResolveColumnAddOrUpdateInputOutput_step2_IsFalse = "An error occured while resolving ColumnAddOrUpdateInputOutput expression or name (Bulk). See the inner exception for details.";

        /// <summary>
        /// This constant and the next have identical text, so the message alone does not tell which
        /// mapping step failed; only the inner exception and the call site distinguish them.
        /// </summary>
        public const string ColumnMapping_ResolveCombineColumnMappings_IsFalse = "An error occured while resolving column mapping. See the inner exception for details.";

        public const string ColumnMapping_ResolveSetMapping_IsFalse = "An error occured while resolving column mapping. See the inner exception for details.";

        public const string ColumnMappingDestination_ResolveDestination_IsFalse = "An error occured while resolving a column expression. See the inner exception for details.";

        /// <summary>
        /// Detail form of the general message above it; {0} takes the column name that was not
        /// found in the table schema.
        /// </summary>
        public const string ColumnMappingDestination_ResolveDestination_IsFalse_Detail = "The following column could not be found in the table schema: '{0}'";

        public const string ColumnMappingDestination_ResolveDestinationCaseSensitive_IsFalse = "An error occured while resolving a column expression. See the inner exception for details.";

        /// <summary>
        /// One message covers two outcomes, no match or more than one match in the schema, so {0}
        /// names the column but not which of the two occurred.
        /// </summary>
        public const string ColumnMappingDestination_ResolveDestinationCaseSensitive_IsFalse_Detail = "The following column could not be found or has been found more than once in the table schema: '{0}'";

        public const string ColumnMappingDestination_ResolveSetFromOrdinal_IsFalse = "An error occured while resolving mapping by ordinal. See the inner exception for details.";

        public const string ColumnMappingDestination_ResolveSetFromExpression_IsFalse = "An error occured while resolving mapping by expression. See the inner exception for details.";

        public const string ColumnMappingDestination_ResolveSetFromName_IsFalse = "An error occured while resolving mapping by name. See the inner exception for details";

        public const string Column_ResolveGuidIdentity_IsFalse = "Oops! Column_ResolveGuidIdentity_IsFalse error";

        public const string ColumnMappingDestination_ValidateIsAllMappingSingle_IsFalse = "One of your column have a destination mapped more than once. See the inner exception for details.";

        /// <summary>
        /// {0} takes the destination column name that appears in more than one mapping.
        /// </summary>
        public const string ColumnMappingDestination_ValidateIsAllMappingSingle_IsFalse_Detail = "The following destination column is mapped more than once: '{0}'.";

        public const string ColumnMappingDestination_ValidateIsAllSetted_IsFalse = "An error occured while resolving the destination column mapping.";

        public const string ColumnMappingDestination_ValidateIsOrdinalInRange_IsFalse = "A destination column ordinal is out of range. See the inner exception for details.";

        /// <summary>
        /// {0} takes the rejected ordinal and {1} the highest allowed one; for example, formatting
        /// with 5 and 3 reports ordinal 5 against an upper bound of 3.
        /// </summary>
        public const string ColumnMappingDestination_ValidateIsOrdinalInRange_IsFalse_Detail = "The destination ordinal: '{0}' is out of range. The ordinal value must be between 0 and '{1}.";

        public const string ColumnMappingSource_ResolveSetAccessor_IsFalse = "";

        public const string ColumnMappingSource_ResolveSetFromExpression_IsFalse = "An error occured while resolving a column expression. See the inner exception for details.";

        public const string ColumnMappingSource_ResolveSetFromName_IsFalse = "An error occured while resolving a column name. See the inner exception for details.";

        /// <summary>
        /// {0} takes the column name and {1} a valid value; the \" escapes put literal double
        /// quotes around that value.
        /// </summary>
        public const string ColumnMappingSource_ResolveSetFromName_IsFalse_Detail = "Column Name: '{0}', Valid Value: \"{1}\"";

        public const string ColumnMappingSource_ResolveSetFromOrdinal_IsFalse = "An error occured while resolving a column ordinal. See the inner exception for details.";

        public const string ColumnMappingSource_ResolveSetFromValue_IsFalse = "An error occured while resolving a column constant value. See the inner exception for details.";

        public const string ColumnMappingSource_ResolveSetFromValueFactory_IsFalse = "An error occured while resolving a column value factory. See the inner exception for details.";

        public const string ColumnMappingSource_ValidateIsOrdinalInRange_IsFalse = "A source column ordinal is out of range. See the inner exception for details.";

        /// <summary>
        /// Same shape as the destination ordinal detail: {0} is the rejected source ordinal and {1}
        /// the upper bound.
        /// </summary>
        public const string ColumnMappingSource_ValidateIsOrdinalInRange_IsFalse_Detail = "The source ordinal: '{0}' is out of range. The ordinal value must be between 0 and '{1}.";

        public const string ColumnMappingSource_ValidateIsAllSetted_IsFalse = "An error occured while resolving the source name mapping of one of your columns.";

        /// <summary>
        /// This constant and the next have identical text, so both ways of resolving the provider
        /// report the same message.
        /// </summary>
        public const string Connection_ResolveSetTypeByConnection_IsFalse = "The Provider could not be resolved. You must explicitly set the Provider.";

        public const string Connection_ResolveSetTypeFromAssembly_IsFalse = "The Provider could not be resolved. You must explicitly set the Provider.";

        public const string Connection_ValidateIsDynamic_IsFalse = "The Connection must be created dynamically. You must set a valid _connectionString, ConnectionName or ConnectionFactory";

        public const string Connection_ValidateIsExclusive_IsFalse = "The Connection must be exclusive. You can only set one connection at a time.";

        public const string Connection_ValidateIsNameExists_IsFalse = "The ConnectionName doesn't exists. You must specify a valid ConnectionName.";

        public const string Connection_ValidateIsSetted_IsFalse = "The Connection cannot be null. You must specify a valid Connection, _connectionString, ConnectionName or ConnectionFactory.";

        /// <summary>
        /// Stated precondition: a supplied connection must already be open when the operation runs.
        /// </summary>
        public const string Connection_ValidateIsStateOpen_IsFalse = "The Connection State is invalid. The Connection State must be open.";

        public const string DataSource_ResolveToAccessorIterator_IsFalse = "An error occured while converting the DataSource to AccessorIterator. See the inner exception for details.";

        public const string DataSource_ValidateIsSetted_IsFalse = "The DataSource property cannot be null. You must specify a valid DataSource.";

        public const string DestinationTableName_ValidateIsSetted_IsFalse = "The DestinationTableName cannot be null or empty. You must specify a valid DestinationTableName.";

        public const string InformationSchemaTable_ResolveAddToMemory_IsFalse = "An error occured while adding the InformationSchemaTable to the Memory Dictionary. See the inner exception for details.";

        public const string InformationSchemaTable_ResolveSetFromDatabase_IsFalse = "An error occured while retrieving the InformationSchemaTable information. See the inner exception for details.";

        public const string InformationSchemaTable_ResolveSetFromMemory_IsFalse = "An error occured while retrieving the InformationSchemaTable from the Memory Dictionary. See the inner exception for details.";

        public const string InformationSchemaTable_ResolveSetKey_IsFalse = "An error occured while retrieving the InformationSchemaTable Key. See the inner exception for details.";

        public const string Notification_ValidateIsInRange_IsFalse = "Invalid NotificationAfter value. The value must be greater than or equal to Zero.";

        /// <summary>
        /// Unlike the neighbouring parallel settings, which accept zero, this text requires
        /// ParallelBatchByTask to be strictly greater than zero.
        /// </summary>
        public const string Parallel_ValidateIsBatchByTaskInRange_IsFalse = "Invalid ParallelBatchByTask value. The value must be greater than Zero.";

        public const string Parallel_ValidateIsMinBatchInRange_IsFalse = "Invalid ParallelMinBatch value. The value must be greater than or equal to Zero.";

        public const string Parallel_ValidateIsMinRecordInRange_IsFalse = "Invalid ParallelMinRecord value. The value must be greater than or equal to Zero.";

        public const string PrimaryKey_ValidateIsSetted_IsFalse = "An error occured, no primary key could be found or resolved.";

        public const string Provider_ResolveSetProvider_IsFalse = "A general error occured. Unsupported Provider.";

        public const string TemporaryTable_ValidateIsBatchByTableInRange_IsFalse = "Invalid TemporaryTableBatchByTable value. The value must be greater than or equal to Zero.";

        public const string TemporaryTable_ValidateIsBatchInsertBatchSizeInRange_IsFalse = "Invalid TemporaryTableInsertBatchSize value. The value must be greater than or equal to Zero.";

        public const string TemporaryTable_ValidateIsMinRecordInRange_IsFalse = "Invalid TemporaryTableMinRecord value. The value must be greater than or equal to Zero.";

        /// <summary>
        /// The three transaction messages state the rules together: an external transaction
        /// excludes an internal setting, an external transaction is rejected with parallel
        /// execution, and the 'ByOperation' internal value is rejected with parallel execution.
        /// </summary>
        public const string Transaction_ValidateIsExclusive_IsFalse = "The Transaction must be exclusive. You cannot use an external transaction and set an InternalTransaction value.";

        public const string Transaction_ValidateIsValid_IsFalse = "An external transaction cannot be used with parallel. Use an internal transaction instead.";

        public const string Transaction_ValidateTypeIsValid_IsFalse = "The InternalTransaction value 'ByOperation' cannot be used with parallel.";

        /// <summary>
        /// States that the bulk-copy options cannot be combined with auditing or with returning
        /// output values.
        /// </summary>
        public const string SqlBulkCopy_ValidateIsOptionsCompatible_IsFalse = "SqlBulkCopyOptions feature is not compatibe with auditing or outputting value features.";

        /// <summary>
        /// Three forms of the same message: this one has no placeholders, the next takes the key in
        /// {0} and the table in {1}, and the last takes only the table in {0}. {0} therefore means
        /// the key in one formatted form and the table in the other.
        /// </summary>
        public const string SqlServer_Error_8672 = "An error occured because the primary key specified is not unique, you can set the property 'AllowDuplicateKeys' to true to allow duplicate key. See the inner exception for details.";

        public const string SqlServer_Error_8672_Key_Table = "An error occured because the primary key ({0}) specified is not unique for the table {1}, you can set the property 'AllowDuplicateKeys' to true to allow duplicate key. See the inner exception for details.";

        public const string SqlServer_Error_8672_Table = "An error occured because the primary key specified is not unique for the table {0}, you can set the property 'AllowDuplicateKeys' to true to allow duplicate key. See the inner exception for details.";

        public const string SqlServer_Error_4186 = "An error occurred because the OUTPUT clause cannot reference a column with a function (https://msdn.microsoft.com/en-us/library/cc645595.aspx). You can fix this issue by enabling the following option: BulkOperationManager.ForceSelectOutput = true;";

        /// <summary>
        /// These three provider messages share the same wording, so a change to one usually needs
        /// to be copied to the other two.
        /// </summary>
        public const string SqlServer_Error_2627 = "Oops! Duplicate keys have been found in the DataSource. The option `InsertIfNotExists` will insert data that doesn't exist in the database but doesn't check for a duplicate key within the list of entities to insert provided. You can use the option `AllowDuplicateKeys = true` to use only the latest entity for each unique key. See the inner exception for details.";

        public const string MySQL_Error_1062 = "Oops! Duplicate keys have been found in the DataSource. The option `InsertIfNotExists` will insert data that doesn't exist in the database but doesn't check for a duplicate key within the list of entities to insert provided. You can use the option `AllowDuplicateKeys = true` to use only the latest entity for each unique key. See the inner exception for details.";

        public const string MySQL_Error_3948 = "Oops! Loading local data is disabled. To use MySqlBulkCopy, you must enable this feature on the MySQL server (for example, add local_infile=ON to your MySQL my.ini file and restart the server). See the inner exception for details.";

        public const string PostgreSQL_Error_23505 = "Oops! Duplicate keys have been found in the DataSource. The option `InsertIfNotExists` will insert data that doesn't exist in the database but doesn't check for a duplicate key within the list of entities to insert provided. You can use the option `AllowDuplicateKeys = true` to use only the latest entity for each unique key. See the inner exception for details.";

        public const string SqlCe_ResolveColumnIndexOrdinal_IsFalse = "An error occured while setting index ordinal to column mapping. See the inner exception for details.";

        public const string SqlCe_ResolveUniqueIndex_IsFalse = "No unique index has been found with your primary keys. SQL Compact requires a primary key containing an index.";

        public const string SqlCe_ValidateHasAllSettingSupported_IsFalse = "Parallel and BulkSynchronize is not supported for SQL Compact provider. UseParallel must be set to false.";

        /// <summary>
        /// {0} takes the retry count that was exceeded.
        /// </summary>
        public const string RetryCount_Exceeded = "The number of retry (RetryCount property) allowed for transient error is exceeded: {0}. See the inner exception for details.";

        public const string LicenseKeys_TrialExpired = "The trial period is expired. Please buy a product license or go to http://www.vendor.example and download the latest trial version.";

        /// <summary>
        /// The four timeout messages each put the current timeout in {0} and differ only in where
        /// they tell the user to raise it.
        /// </summary>
        public const string SqlServer_Error_Timeout_EntityFramework = "A timeout error occured (Current Timeout = {0}). Please increase the timeout globally: ctx.Database.SetCommandTimeout(timeoutValue); or BulkOperationManager.BulkOperationBuilder = operation => operation.BatchTimeout = timeoutValue; or by operation: db.BulkSaveChanges(operation => operation.BatchTimeout = timeoutValue);";

        public const string SqlServer_Error_Timeout_EntityFramework_DeleteFromQuery = "A timeout error occured (Current Timeout = {0}). Please increase the timeout globally: ctx.Database.CommandTimeout = timeoutValue; or BulkOperationManager.BulkOperationBuilder = operation => operation.BatchTimeout = timeoutValue; or by operation: q.DeleteFromQuery(operation => operation.BatchTimeout = timeoutValue);";

        public const string SqlServer_Error_Timeout_EntityFramework_UpdateFromQuery = "A timeout error occured (Current Timeout = {0}). Please increase the timeout globally: ctx.Database.CommandTimeout = timeoutValue; or BulkOperationManager.BulkOperationBuilder = operation => operation.BatchTimeout = timeoutValue; or by operation: q.UpdateFromQuery(expression, operation => operation.BatchTimeout = timeoutValue);";

        public const string SqlServer_Error_Timeout = "A timeout error occured (Current Timeout = {0}). Please increase the timeout globally: BulkOperationManager.BulkOperationBuilder = operation => operation.BatchTimeout = timeoutValue; or by operation: bulkOperation.BatchTimeout = timeoutValue;";

        public const string DbBulkOperationConcurrencyException = "A concurrency exception has occured. Entities may have been modified or deleted since entities were loaded.";

        /// <summary>
        /// {0} takes the unmapped source member names; the next message takes the unmapped
        /// destination column names in the same slot.
        /// </summary>
        public const string Validator_ValidateAllSourceMapped = "One or more member(s) from the source has not been mapped to the destination: '{0}'. When ValidateAllSourceMapped option is enabled, all members from the source must be mapped.";

        public const string Validator_ValidateAllDestinationMapped = "One or more column(s) from the destination has not been mapped to the source: '{0}'. When ValidateAllDestinationMapped option is enabled, all columns from the destination must be mapped.";

        /// <summary>
        /// Assigned in the static constructor with a support sentence appended. {0} takes the type
        /// and {1} the provider.
        /// </summary>
        public static string Type_NotSupported;

        /// <summary>
        /// Stated rule: a merge needs at least one column to update or at least one column to
        /// insert.
        /// </summary>
        public const string NothingToMerge = "A BulkMerge requires either columns to UPDATE or column to INSERT.";

        /// <summary>
        /// Assigned in the static constructor from the sixth support helper.
        /// </summary>
        public static string ResolveCommandOutputToTemporaryTable_ObsoleteTriggerResolution;

        /// <summary>
        /// The four license messages differ only in the pricing site they name. Each puts the
        /// license name in {0} and the license key in {1}, so formatting one writes the key into
        /// the message text.
        /// </summary>
        public const string Error_0013_Bulk = "ERROR_0013: You currently use an illegal license, LicenseName:{0}; LicenseKey:{1}. If you would like to help us and make this project better, please purchase a legal license: https://product-a.example/pricing. Otherwise, you can use for free the library by downloading the latest version at the beginning of every month.";

        public const string Error_0013_EFE = "ERROR_0013: You currently use an illegal license, LicenseName:{0}; LicenseKey:{1}. If you would like to help us and make this project better, please purchase a legal license: https://product-b.example/pricing. Otherwise, you can use for free the library by downloading the latest version at the beginning of every month.";

        public const string Error_0013_Dapper = "ERROR_0013: You currently use an illegal license, LicenseName:{0}; LicenseKey:{1}. If you would like to help us and make this project better, please purchase a legal license: https://product-c.example/pricing. Otherwise, you can use for free the library by downloading the latest version at the beginning of every month.";

        public const string Error_0013_Linq = "ERROR_0013: You currently use an illegal license, LicenseName:{0}; LicenseKey:{1}. If you would like to help us and make this project better, please purchase a legal license: https://product-d.example/pricing. Otherwise, you can use for free the library by downloading the latest version at the beginning of every month.";

        /// <summary>
        /// Assigned in the static constructor from the fortieth helper.
        /// </summary>
        public static string MySql_NoOutput;

        /// <summary>
        /// Assigned in the static constructor with the general support sentence and a closing
        /// period.
        /// </summary>
        public static string MySql_Error29;

        /// <summary>
        /// Each helper concatenates a new string on every call, starting with a space so it can
        /// follow a message that ends in a period. A helper reflects ProductVersion as it is at the
        /// time of the call, while the fields above keep the text built once in the static
        /// constructor.
        /// </summary>
        public static string ContactUsForMoreInformation()
        {
            return " Contact our support team for more information: support@vendor.example , v=" + ProductVersion;
        }

        /// <summary>
        /// The general support sentence; the static constructor appends it to GeneralException,
        /// Error13 and MySql_Error29.
        /// </summary>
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

        /// <summary>
        /// Puts the version inside parentheses and ends with a colon, so the caller appends the
        /// query text directly after it.
        /// </summary>
        public static string PleaseReportTheIssue5()
        {
            return " The query cannot be resolved, please report us (support@vendor.example, v= " + ProductVersion + ") the following query:";
        }

        public static string PleaseReportTheIssue6()
        {
            return " Please report the issue with the error number to our support team: support@vendor.example , v=" + ProductVersion;
        }

        public static string PleaseReportTheIssue8()
        {
            return " Please report the error to our support team support@vendor.example , v=" + ProductVersion;
        }

        public static string PleaseReportTheIssue9()
        {
            return " Please contact us with this error: support@vendor.example , v=" + ProductVersion;
        }

        public static string PleaseReportTheIssue10()
        {
            return " You can contact our support team to have a license compatible with FIPS: support@vendor.example , v=" + ProductVersion + ", or disable FIPS: https://product-b.example/md5-exception";
        }

        public static string PleaseReportTheIssue11()
        {
            return " You can contact our support team to get a renewal discount at support@vendor.example , v=" + ProductVersion;
        }

        public static string PleaseReportTheIssue12()
        {
            return " If you wish to upgrade your license to support other Entity Framework version, please contact support@vendor.example , v=" + ProductVersion;
        }

        /// <summary>
        /// Unlike most helpers, it starts without a leading space and ends with a colon, so it
        /// reads as a lead-in to the text placed after it.
        /// </summary>
        public static string PleaseReportTheIssue14()
        {
            return "The following license is required to perform such operation (contact us support@vendor.example , v=" + ProductVersion + ", for more information):";
        }

        public static string PleaseReportTheIssue15()
        {
            return " Please report the issue with a copy of your json file to our support team: support@vendor.example , v=" + ProductVersion;
        }

        public static string PleaseReportTheIssue17()
        {
            return " You can report it here: support@vendor.example , v=" + ProductVersion;
        }

        public static string PleaseReportTheIssue18()
        {
            return " Please report information to help us to debug this error at: support@vendor.example , v=" + ProductVersion;
        }

        public static string PleaseReportTheIssue19()
        {
            return " Please disable this feature 'context.Configuration.BatchMigration.IsEnabled = false;' and report this issue to our support team: support@vendor.example , v=" + ProductVersion;
        }

        public static string PleaseReportTheIssue20()
        {
            return " Please report the issue to our support team : support@vendor.example , v=" + ProductVersion;
        }

        public static string PleaseReportTheIssue22()
        {
            return " We add provider on demand, so if you wish we support it, report this message to 'support@vendor.example' , v=" + ProductVersion;
        }

        public static string PleaseReportTheIssue23()
        {
            return " Please report this error to our support team: support@vendor.example , v=" + ProductVersion;
        }

        public static string PleaseReportTheIssue24()
        {
            return " Please report this message to our support team: support@vendor.example , v=" + ProductVersion;
        }

        /// <summary>
        /// This helper and the next two end with a colon and a space, so the connection,
        /// transaction or command text can be appended directly.
        /// </summary>
        public static string PleaseReportTheIssue25()
        {
            return " Please report to support@vendor.example , v=" + ProductVersion + ", the current connection: ";
        }

        public static string PleaseReportTheIssue26()
        {
            return " Please report to support@vendor.example , v=" + ProductVersion + ", the current transaction: ";
        }

        public static string PleaseReportTheIssue27()
        {
            return " Please report to support@vendor.example , v=" + ProductVersion + ", the current command: ";
        }

        public static string PleaseReportTheIssue28()
        {
            return " Please report the LINQ query to our support team: support@vendor.example , v=" + ProductVersion;
        }

        public static string PleaseReportTheIssue29()
        {
            return " Please report this scenario to our support team: support@vendor.example , v=" + ProductVersion;
        }

        public static string PleaseReportTheIssue30()
        {
            return " If you believe it's a mistake, please report this message to our support team: support@vendor.example , v=" + ProductVersion;
        }

        public static string PleaseReportTheIssue31()
        {
            return " You can report this issue to our support team: support@vendor.example , v=" + ProductVersion;
        }

        public static string PleaseReportTheIssue32()
        {
            return " Please report this issue to our support team: support@vendor.example , v=" + ProductVersion;
        }

        public static string PleaseReportTheIssue33()
        {
            return " Please contact our support team: support@vendor.example , v=" + ProductVersion;
        }

        public static string PleaseReportTheIssue34()
        {
            return " Please report this scenario to support@vendor.example , v=" + ProductVersion;
        }

        public static string PleaseReportTheIssue35()
        {
            return " Please report the issue to our support team if you believe this error should not appear: support@vendor.example , v=" + ProductVersion;
        }

        public static string PleaseReportTheIssue36()
        {
            // Ends with a colon and a space so the command text can follow it.
            return " If you believe this is a mistake in our library, please report us this issue here: support@vendor.example , v=" + ProductVersion + ", with the following commandText: ";
        }

        public static string PleaseReportTheIssue37()
        {
            return " If you believe that's a mistake, you can report this error here: support@vendor.example , v=" + ProductVersion;
        }

        public static string PleaseReportTheIssue38()
        {
            // Also tells the user that the UnsafeMode option makes this error ignorable.
            return " Please report this error to our support team: support@vendor.example , v=" + ProductVersion + ", (That error can be ignored by using `UnsafeMode = true` option)";
        }

        public static string PleaseReportTheIssue39()
        {
            return " Report this error to our support team: support@vendor.example , v=" + ProductVersion;
        }

        /// <summary>
        /// Used only by MySql_NoOutput in the static constructor.
        /// </summary>
        public static string PleaseReportTheIssue40()
        {
            return " This situation should never happen, please report this to our support team: support@vendor.example , v=" + ProductVersion;
        }

        /// <summary>
        /// Runs once, before the first read of any static field or call to any static method of
        /// this class; the runtime guarantees one execution even under concurrent first access. The
        /// version must be assigned before the messages are built, because each message embeds a
        /// helper result that reads ProductVersion.
        /// </summary>
        static ExceptionMessage()
        {
            // The version of the assembly that contains this class, in Version.ToString form with
            // up to four dot-separated parts.
            ProductVersion = typeof(ExceptionMessage).Assembly.GetName().Version.ToString();
            // Set once and not refreshed if ProductVersion is reassigned later.
            VersionSuffix = ", version: " + ProductVersion;
            // Concatenates the general text with the support sentence, so GeneralException holds
            // the version read just above.
            GeneralException = "Oops! A general error has occurred." + PleaseReportTheIssue();
            // The trailing ". LicenseName:{0}; LicenseKey:{1}" keeps two placeholders, so this
            // field must be formatted before display, unlike GeneralException.
            Error13 = "Error: 0013: Oops! A general error has occurred." + PleaseReportTheIssue() + ". LicenseName:{0}; LicenseKey:{1}";
            // The placeholders come before the appended support sentence, so formatting with the
            // type and the provider leaves the sentence unchanged.
            Type_NotSupported = "The following type '{0}' is not yet supported for the provider '{1}'." + PleaseReportTheIssue4();
            // Built from the sixth helper, which asks the user to report the error number together
            // with the version.
            ResolveCommandOutputToTemporaryTable_ObsoleteTriggerResolution = "ERROR_190613: This internal method should not be longer used." + PleaseReportTheIssue6();
            // Combines a fixed prefix with the fortieth helper's sentence, which calls the
            // situation one that should never happen.
            MySql_NoOutput = "Error: 'MySql_NoOutput " + PleaseReportTheIssue40();
            // Same shape as GeneralException, with its own prefix and a closing period.
            MySql_Error29 = "Error: 0029: Oops! A general error has occurred." + PleaseReportTheIssue() + ".";
        }
    }
}
