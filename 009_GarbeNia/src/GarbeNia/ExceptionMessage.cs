/*
 * Keeps the library's user-facing error texts in one place. Plain messages are compile-time
 * constants. Messages that carry a support suffix are static strings built once when the type
 * initializes, using helper methods whose results all embed the assembly version after "v=".
 * Internal Error constants are named by area, step and _IsFalse and describe failed validation or
 * resolution steps. External Error constants cover database errors, timeouts, concurrency and
 * mapping checks. Texts containing {0} or {1} are composite format strings.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace GarbeNia
{
    public static class ExceptionMessage
    {
        /// <summary>
        /// Static fields initialize in textual order, so Version must stay above every field that
        /// uses a helper. Placed lower, it would still be null while those fields are built, and
        /// their suffix would end at "v=".
        /// </summary>
        internal static string Version = typeof(ExceptionMessage).Assembly.GetName().Version.ToString();
        internal static string VersionText = ", version: " + Version;

        /// <summary>
        /// Not a const, because it concatenates a method result; the value is fixed at first use of
        /// the type. Being non-readonly, any later assignment replaces it for all readers.
        /// </summary>
        public static string GeneralException = "Oops! A general error has occurred." + PleaseReportTheIssue();

        /// <summary>
        /// Format slots: {0} takes the license name and {1} the key. The embedded version contains
        /// only digits and dots, so it adds no braces that string.Format could misread.
        /// </summary>
        public static string Error13 = "Error: 0013: Oops! A general error has occurred." + PleaseReportTheIssue() + ". LicenseName:{0}; LicenseKey:{1}";

        #region Constant

#region Internal Error

        /// <summary>
        /// Texts for failing to turn the source into a list or into an in-memory source. Per the
        /// text, parallel runs and temporary-table size limits need the in-memory form.
        /// </summary>
        public const string AccessorIterator_ResolveEnumerableToList_IsFalse = "An error occured while converting the IEnumerable DataSource to a List. Enumerable are not supported yet unless it can be converted to a list. See the inner exception for details.";
        public const string AccessorIterator_ResolveToMemory_IsFalse = "An error occured while converting the DataSource to a Memory DataSource. A Memory DataSource is required when using parallel operation or limiting the temporary table size. See the inner exception for details.";
        public const string AccessorIterator_ResolveToMemory_IsFalse_UnsupportedDataSource = "Unsupported DataSource Type. The DataSource cannot be converted to a Memory DataSource.";

        /// <summary>
        /// One text per automatic mapping mode (by name, by ordinal, by indexer name), plus the
        /// source-ordinal support check.
        /// </summary>
        public const string AutoMap_ResolveSetByName_IsFalse = "An error occured while resolving AutoMap.ByName. See the inner exception for details.";
        public const string AutoMap_ResolveSetByOrdinal_IsFalse = "An error occured while resolving AutoMap.ByOrdinal. See the inner exception for details.";
        public const string AutoMap_ResolveSetByIndexerName_IsFalse = "An error occured while resolving AutoMap.ByIndexerName. See the inner exception for details.";
        public const string AutoMap_ValidateIsSourceOrdinalSupported_IsFalse = "An error occured while resolving SourceOrdinalSupported. See the inner exception for details.";

        /// <summary>
        /// These texts state the accepted ranges. Delay and timeout accept zero or more, and the
        /// batch size accepts 0 through 1,000,000 inclusive, so 1,000,001 is outside it.
        /// </summary>
        public const string Batch_ValidateIsBatchDelayIntervalInRange_IsFalse = "Invalid BatchDelayInterval value. The value must be greater than or equal to Zero.";
        public const string Batch_ValidateIsBatchSizeInRange_IsFalse = "Invalid BatchSize value. The value must be greater than or equal to Zero and less or equal to one million.";
        public const string Batch_ValidateIsBatchTimeoutInRange_IsFalse = "Invalid BatchTimeout value. The value must be greater than or equal to Zero.";

        /// <summary>
        /// Column expression resolution texts, one per column role: concurrency, input,
        /// input-output, output, primary key and synchronize-delete key.
        /// </summary>
        public const string ColumnExpression_ResolveSetConcurrency_IsFalse = "An error occured while resolving ColumnConcurrency expression. See the inner exception for details.";
        public const string ColumnExpression_ResolveSetInput_IsFalse = "An error occured while resolving ColumnInput expression or name. See the inner exception for details.";
        public const string ColumnExpression_ResolveSetInputOutput_IsFalse = "An error occured while resolving ColumnInputOutput expression or name. See the inner exception for details.";
        public const string ColumnExpression_ResolveSetOutput_IsFalse = "An error occured while resolving ColumnOutput expression or name. See the inner exception for details.";
        public const string ColumnExpression_ResolveSetPrimaryKey_IsFalse = "An error occured while resolving ColumnPrimaryKey expression or name. See the inner exception for details.";
        public const string ColumnExpression_ResolveSetSynchronizeDeleteKey_IsFalse = "An error occured while resolving SynchronizeDeletekey expression. See the inner exception for details.";
        /// <summary>
        /// Each step1/step2 pair is told apart by the (EFE) or (Bulk) tag in its text. For Input
        /// and InputOutput, step1 carries (EFE); for Output, step1 carries (Bulk).
        /// </summary>
        public const string ColumnExpression_ResolveColumnAddOrUpdateInput_step1_IsFalse = "An error occured while resolving ColumnAddOrUpdateInput expression or name (EFE). See the inner exception for details.";
        public const string ColumnExpression_ResolveColumnAddOrUpdateInput_step2_IsFalse = "An error occured while resolving ColumnAddOrUpdateInput expression or name (Bulk). See the inner exception for details.";
        public const string ColumnExpression_ResolveColumnAddOrUpdateOutput_step2_IsFalse = "An error occured while resolving ColumnAddOrUpdateOutput expression or name (EFE). See the inner exception for details.";
        public const string ColumnExpression_ResolveColumnAddOrUpdateOutput_step1_IsFalse = "An error occured while resolving ColumnAddOrUpdateOutput expression or name (Bulk). See the inner exception for details.";
        public const string ColumnExpression_ResolveColumnAddOrUpdateInputOutput_step1_IsFalse = "An error occured while resolving ColumnAddOrUpdateInputOutput expression or name (EFE). See the inner exception for details.";
        public const string ColumnExpression_ResolveColumnAddOrUpdateInputOutput_step2_IsFalse = "An error occured while resolving ColumnAddOrUpdateInputOutput expression or name (Bulk). See the inner exception for details.";

        /// <summary>
        /// Both names share one text, so the message alone does not show which mapping step failed.
        /// </summary>
        public const string ColumnMapping_ResolveCombineColumnMappings_IsFalse = "An error occured while resolving column mapping. See the inner exception for details.";
        public const string ColumnMapping_ResolveSetMapping_IsFalse = "An error occured while resolving column mapping. See the inner exception for details.";

        public const string ColumnMappingDestination_ResolveDestination_IsFalse = "An error occured while resolving a column expression. See the inner exception for details.";
        /// <summary>
        /// {0} takes a column name; e.g. 'Price' gives "The following column could not be found in
        /// the table schema: 'Price'".
        /// </summary>
        public const string ColumnMappingDestination_ResolveDestination_IsFalse_Detail = "The following column could not be found in the table schema: '{0}'";

        public const string ColumnMappingDestination_ResolveDestinationCaseSensitive_IsFalse = "An error occured while resolving a column expression. See the inner exception for details.";
        /// <summary>
        /// Case-sensitive variant with the same {0} slot. Its text covers both a missing column and
        /// one found more than once.
        /// </summary>
        public const string ColumnMappingDestination_ResolveDestinationCaseSensitive_IsFalse_Detail = "The following column could not be found or has been found more than once in the table schema: '{0}'";

        public const string ColumnMappingDestination_ResolveSetFromOrdinal_IsFalse = "An error occured while resolving mapping by ordinal. See the inner exception for details.";
        public const string ColumnMappingDestination_ResolveSetFromExpression_IsFalse = "An error occured while resolving mapping by expression. See the inner exception for details.";
        public const string ColumnMappingDestination_ResolveSetFromName_IsFalse = "An error occured while resolving mapping by name. See the inner exception for details";

        /// <summary>
        /// The text repeats its own constant name, so the message itself identifies the step.
        /// </summary>
        public const string Column_ResolveGuidIdentity_IsFalse = "Oops! Column_ResolveGuidIdentity_IsFalse error";

        public const string ColumnMappingDestination_ValidateIsAllMappingSingle_IsFalse = "One of your column have a destination mapped more than once. See the inner exception for details.";
        /// <summary>
        /// {0} takes the destination column that appears in more than one mapping.
        /// </summary>
        public const string ColumnMappingDestination_ValidateIsAllMappingSingle_IsFalse_Detail = "The following destination column is mapped more than once: '{0}'.";
        public const string ColumnMappingDestination_ValidateIsAllSetted_IsFalse = "An error occured while resolving the destination column mapping.";
        public const string ColumnMappingDestination_ValidateIsOrdinalInRange_IsFalse = "A destination column ordinal is out of range. See the inner exception for details.";
        /// <summary>
        /// {0} takes the offending ordinal and {1} the upper bound; e.g. 7 and 4 report ordinal 7
        /// against the range 0 to 4.
        /// </summary>
        public const string ColumnMappingDestination_ValidateIsOrdinalInRange_IsFalse_Detail = "The destination ordinal: '{0}' is out of range. The ordinal value must be between 0 and '{1}.";

        public const string ColumnMappingSource_ResolveSetAccessor_IsFalse = "";
        public const string ColumnMappingSource_ResolveSetFromExpression_IsFalse = "An error occured while resolving a column expression. See the inner exception for details.";
        public const string ColumnMappingSource_ResolveSetFromName_IsFalse = "An error occured while resolving a column name. See the inner exception for details.";
        /// <summary>
        /// {0} takes the column name, and {1} the valid value, which the text shows in double
        /// quotes.
        /// </summary>
        public const string ColumnMappingSource_ResolveSetFromName_IsFalse_Detail = "Column Name: '{0}', Valid Value: \"{1}\"";
        public const string ColumnMappingSource_ResolveSetFromOrdinal_IsFalse = "An error occured while resolving a column ordinal. See the inner exception for details.";
        public const string ColumnMappingSource_ResolveSetFromValue_IsFalse = "An error occured while resolving a column constant value. See the inner exception for details.";
        public const string ColumnMappingSource_ResolveSetFromValueFactory_IsFalse = "An error occured while resolving a column value factory. See the inner exception for details.";
        public const string ColumnMappingSource_ValidateIsOrdinalInRange_IsFalse = "A source column ordinal is out of range. See the inner exception for details.";
        /// <summary>
        /// Source-side counterpart of the destination ordinal detail, with the same {0} ordinal and
        /// {1} upper bound slots.
        /// </summary>
        public const string ColumnMappingSource_ValidateIsOrdinalInRange_IsFalse_Detail = "The source ordinal: '{0}' is out of range. The ordinal value must be between 0 and '{1}.";
        public const string ColumnMappingSource_ValidateIsAllSetted_IsFalse = "An error occured while resolving the source name mapping of one of your columns.";

        /// <summary>
        /// Resolving the provider from the connection and from an assembly both yield the same
        /// text.
        /// </summary>
        public const string Connection_ResolveSetTypeByConnection_IsFalse = "The Provider could not be resolved. You must explicitly set the Provider.";
        public const string Connection_ResolveSetTypeFromAssembly_IsFalse = "The Provider could not be resolved. You must explicitly set the Provider.";
        /// <summary>
        /// Connection texts cover, in order: dynamic creation, supplying only one connection
        /// source, a known name, a non-null connection, and an open state.
        /// </summary>
        public const string Connection_ValidateIsDynamic_IsFalse = "The Connection must be created dynamically. You must set a valid _connectionString, ConnectionName or ConnectionFactory";
        public const string Connection_ValidateIsExclusive_IsFalse = "The Connection must be exclusive. You can only set one connection at a time.";
        public const string Connection_ValidateIsNameExists_IsFalse = "The ConnectionName doesn't exists. You must specify a valid ConnectionName.";
        public const string Connection_ValidateIsSetted_IsFalse = "The Connection cannot be null. You must specify a valid Connection, _connectionString, ConnectionName or ConnectionFactory.";
        public const string Connection_ValidateIsStateOpen_IsFalse = "The Connection State is invalid. The Connection State must be open.";

        public const string DataSource_ResolveToAccessorIterator_IsFalse = "An error occured while converting the DataSource to AccessorIterator. See the inner exception for details.";
        public const string DataSource_ValidateIsSetted_IsFalse = "The DataSource property cannot be null. You must specify a valid DataSource.";

        public const string DestinationTableName_ValidateIsSetted_IsFalse = "The DestinationTableName cannot be null or empty. You must specify a valid DestinationTableName.";

        public const string InformationSchemaTable_ResolveAddToMemory_IsFalse = "An error occured while adding the InformationSchemaTable to the Memory Dictionary. See the inner exception for details.";
        public const string InformationSchemaTable_ResolveSetFromDatabase_IsFalse = "An error occured while retrieving the InformationSchemaTable information. See the inner exception for details.";
        public const string InformationSchemaTable_ResolveSetFromMemory_IsFalse = "An error occured while retrieving the InformationSchemaTable from the Memory Dictionary. See the inner exception for details.";
        public const string InformationSchemaTable_ResolveSetKey_IsFalse = "An error occured while retrieving the InformationSchemaTable Key. See the inner exception for details.";

        /// <summary>
        /// Notification, parallel and temporary-table settings share one rule: zero or more is
        /// accepted. The exception is ParallelBatchByTask, whose text requires a value above zero.
        /// </summary>
        public const string Notification_ValidateIsInRange_IsFalse = "Invalid NotificationAfter value. The value must be greater than or equal to Zero.";

        public const string Parallel_ValidateIsBatchByTaskInRange_IsFalse = "Invalid ParallelBatchByTask value. The value must be greater than Zero.";
        public const string Parallel_ValidateIsMinBatchInRange_IsFalse = "Invalid ParallelMinBatch value. The value must be greater than or equal to Zero.";
        public const string Parallel_ValidateIsMinRecordInRange_IsFalse = "Invalid ParallelMinRecord value. The value must be greater than or equal to Zero.";

        public const string PrimaryKey_ValidateIsSetted_IsFalse = "An error occured, no primary key could be found or resolved.";

        public const string Provider_ResolveSetProvider_IsFalse = "A general error occured. Unsupported Provider.";

        public const string TemporaryTable_ValidateIsBatchByTableInRange_IsFalse = "Invalid TemporaryTableBatchByTable value. The value must be greater than or equal to Zero.";
        public const string TemporaryTable_ValidateIsBatchInsertBatchSizeInRange_IsFalse = "Invalid TemporaryTableInsertBatchSize value. The value must be greater than or equal to Zero.";
        public const string TemporaryTable_ValidateIsMinRecordInRange_IsFalse = "Invalid TemporaryTableMinRecord value. The value must be greater than or equal to Zero.";

        /// <summary>
        /// Transaction texts: an external transaction excludes an InternalTransaction value, and
        /// parallel runs accept neither an external transaction nor the ByOperation internal mode.
        /// </summary>
        public const string Transaction_ValidateIsExclusive_IsFalse = "The Transaction must be exclusive. You cannot use an external transaction and set an InternalTransaction value.";
        public const string Transaction_ValidateIsValid_IsFalse = "An external transaction cannot be used with parallel. Use an internal transaction instead.";
        public const string Transaction_ValidateTypeIsValid_IsFalse = "The InternalTransaction value 'ByOperation' cannot be used with parallel.";


        /// <summary>
        /// Text for combining SqlBulkCopyOptions, the SQL Server bulk-copy options, with auditing
        /// or output features.
        /// </summary>
        public const string SqlBulkCopy_ValidateIsOptionsCompatible_IsFalse = "SqlBulkCopyOptions feature is not compatibe with auditing or outputting value features.";

        #endregion Internal Error

        #region External Error

#region Sql Server

        /// <summary>
        /// Three forms of one non-unique key text. The first has no slots, the second takes {0} as
        /// the key and {1} as the table, and the third takes {0} as the table alone. The argument
        /// order therefore differs between the two formatted forms.
        /// </summary>
        public const string SqlServer_Error_8672 = "An error occured because the primary key specified is not unique, you can set the property 'AllowDuplicateKeys' to true to allow duplicate key. See the inner exception for details.";
        public const string SqlServer_Error_8672_Key_Table = "An error occured because the primary key ({0}) specified is not unique for the table {1}, you can set the property 'AllowDuplicateKeys' to true to allow duplicate key. See the inner exception for details.";
        public const string SqlServer_Error_8672_Table = "An error occured because the primary key specified is not unique for the table {0}, you can set the property 'AllowDuplicateKeys' to true to allow duplicate key. See the inner exception for details.";

        /// <summary>
        /// Points the user to setting BulkOperationManager.ForceSelectOutput to true when the
        /// OUTPUT clause references a column with a function.
        /// </summary>
        public const string SqlServer_Error_4186 = "An error occurred because the OUTPUT clause cannot reference a column with a function (https://msdn.microsoft.com/en-us/library/cc645595.aspx). You can fix this issue by enabling the following option: BulkOperationManager.ForceSelectOutput = true;";

        /// <summary>
        /// This duplicate-key text is repeated word for word under MySQL and PostgreSQL, each keyed
        /// by that server's error number, so a wording change has to be made in all three.
        /// </summary>
        public const string SqlServer_Error_2627 = "Oops! Duplicate keys have been found in the DataSource. The option `InsertIfNotExists` will insert data that doesn't exist in the database but doesn't check for a duplicate key within the list of entities to insert provided. You can use the option `AllowDuplicateKeys = true` to use only the latest entity for each unique key. See the inner exception for details.";
#endregion Sql Server

#region MySQL

        public const string MySQL_Error_1062 = "Oops! Duplicate keys have been found in the DataSource. The option `InsertIfNotExists` will insert data that doesn't exist in the database but doesn't check for a duplicate key within the list of entities to insert provided. You can use the option `AllowDuplicateKeys = true` to use only the latest entity for each unique key. See the inner exception for details.";
#endregion MySQL

#region MySQL

        /// <summary>
        /// Tells the user that MySqlBulkCopy needs local data loading enabled on the server, for
        /// example with local_infile=ON.
        /// </summary>
        public const string MySQL_Error_3948 = "Oops! Loading local data is disabled. To use MySqlBulkCopy, you must enable this feature on the MySQL server (for example, add local_infile=ON to your MySQL my.ini file and restart the server). See the inner exception for details.";
#endregion MySQL

#region PostgreSQL

        public const string PostgreSQL_Error_23505 = "Oops! Duplicate keys have been found in the DataSource. The option `InsertIfNotExists` will insert data that doesn't exist in the database but doesn't check for a duplicate key within the list of entities to insert provided. You can use the option `AllowDuplicateKeys = true` to use only the latest entity for each unique key. See the inner exception for details.";
#endregion PostgreSQL

#region SqlCE

        /// <summary>
        /// SQL Compact texts: index ordinal mapping, primary keys without a unique index, and
        /// rejection of parallel and BulkSynchronize.
        /// </summary>
        public const string SqlCe_ResolveColumnIndexOrdinal_IsFalse = "An error occured while setting index ordinal to column mapping. See the inner exception for details.";
        public const string SqlCe_ResolveUniqueIndex_IsFalse = "No unique index has been found with your primary keys. SQL Compact requires a primary key containing an index.";
        public const string SqlCe_ValidateHasAllSettingSupported_IsFalse = "Parallel and BulkSynchronize is not supported for SQL Compact provider. UseParallel must be set to false.";


#endregion SqlCE

        /// <summary>
        /// {0} takes the retry count that was exceeded.
        /// </summary>
        public const string RetryCount_Exceeded = "The number of retry (RetryCount property) allowed for transient error is exceeded: {0}. See the inner exception for details.";

        public const string LicenseKeys_TrialExpired = "The trial period is expired. Please buy a product license or go to http://www.vendor.example and download the latest trial version.";

#region Timeout

        /// <summary>
        /// The timeout texts share {0} for the current timeout. They differ only in the code they
        /// suggest: Entity Framework saves, DeleteFromQuery, UpdateFromQuery, and a plain bulk
        /// operation.
        /// </summary>
        public const string SqlServer_Error_Timeout_EntityFramework = "A timeout error occured (Current Timeout = {0}). Please increase the timeout globally: ctx.Database.CommandTimeout = timeoutValue; or BulkOperationManager.BulkOperationBuilder = operation => operation.BatchTimeout = timeoutValue; or by operation: db.BulkSaveChanges(operation => operation.BatchTimeout = timeoutValue);";
        public const string SqlServer_Error_Timeout_EntityFramework_DeleteFromQuery = "A timeout error occured (Current Timeout = {0}). Please increase the timeout globally: ctx.Database.CommandTimeout = timeoutValue; or BulkOperationManager.BulkOperationBuilder = operation => operation.BatchTimeout = timeoutValue; or by operation: q.DeleteFromQuery(operation => operation.BatchTimeout = timeoutValue);";
        public const string SqlServer_Error_Timeout_EntityFramework_UpdateFromQuery = "A timeout error occured (Current Timeout = {0}). Please increase the timeout globally: ctx.Database.CommandTimeout = timeoutValue; or BulkOperationManager.BulkOperationBuilder = operation => operation.BatchTimeout = timeoutValue; or by operation: q.UpdateFromQuery(expression, operation => operation.BatchTimeout = timeoutValue);";
        /// <summary>
        /// The only timeout text without the ctx.Database.CommandTimeout suggestion.
        /// </summary>
        public const string SqlServer_Error_Timeout = "A timeout error occured (Current Timeout = {0}). Please increase the timeout globally: BulkOperationManager.BulkOperationBuilder = operation => operation.BatchTimeout = timeoutValue; or by operation: bulkOperation.BatchTimeout = timeoutValue;";

#endregion Timeout

        #endregion External Error

        #region External Error

        /// <summary>
        /// Base message passed to the Exception constructor by DbBulkOperationConcurrencyException.
        /// </summary>
        public const string DbBulkOperationConcurrencyException = "A concurrency exception has occured. Entities may have been modified or deleted since entities were loaded.";

        /// <summary>
        /// {0} takes the unmapped source members or destination columns. Per the text, each check
        /// applies only when its Validate option is enabled.
        /// </summary>
        public const string Validator_ValidateAllSourceMapped = "One or more member(s) from the source has not been mapped to the destination: '{0}'. When ValidateAllSourceMapped option is enabled, all members from the source must be mapped.";
        public const string Validator_ValidateAllDestinationMapped = "One or more column(s) from the destination has not been mapped to the source: '{0}'. When ValidateAllDestinationMapped option is enabled, all columns from the destination must be mapped.";
        #endregion External Error

        /// <summary>
        /// {0} takes the type name and {1} the provider. Like the other static texts, it is built
        /// once at type initialization, here with the PleaseReportTheIssue4 suffix.
        /// </summary>
        public static string Type_NotSupported = "The following type '{0}' is not yet supported for the provider '{1}'." + PleaseReportTheIssue4();

        /// <summary>
        /// Has no slots; states that a merge needs columns to update or columns to insert.
        /// </summary>
        public const string NothingToMerge = "A BulkMerge requires either columns to UPDATE or column to INSERT.";

        /// <summary>
        /// Pairs a fixed ERROR_190613 tag with the PleaseReportTheIssue6 suffix, which asks for
        /// that error number.
        /// </summary>
        public static string ResolveCommandOutputToTemporaryTable_ObsoleteTriggerResolution = "ERROR_190613: This internal method should not be longer used." + PleaseReportTheIssue6();

        /// <summary>
        /// Four license texts with the same {0} license name and {1} license key slots; they differ
        /// only in the pricing page they name.
        /// </summary>
        public const string Error_0013_Bulk = "ERROR_0013: You currently use an illegal license, LicenseName:{0}; LicenseKey:{1}. If you would like to help us and make this project better, please purchase a legal license: https://product-one.example/pricing. Otherwise, you can use for free the library by downloading the latest version at the beginning of every month.";
        public const string Error_0013_EFE = "ERROR_0013: You currently use an illegal license, LicenseName:{0}; LicenseKey:{1}. If you would like to help us and make this project better, please purchase a legal license: https://product-two.example/pricing. Otherwise, you can use for free the library by downloading the latest version at the beginning of every month.";
        public const string Error_0013_Dapper = "ERROR_0013: You currently use an illegal license, LicenseName:{0}; LicenseKey:{1}. If you would like to help us and make this project better, please purchase a legal license: https://product-three.example/pricing. Otherwise, you can use for free the library by downloading the latest version at the beginning of every month.";
        public const string Error_0013_Linq = "ERROR_0013: You currently use an illegal license, LicenseName:{0}; LicenseKey:{1}. If you would like to help us and make this project better, please purchase a legal license: https://product-four.example/pricing. Otherwise, you can use for free the library by downloading the latest version at the beginning of every month.";

        /// <summary>
        /// Static rather than const because both embed a helper result; MySql_Error29 adds a period
        /// after its suffix.
        /// </summary>
        public static string MySql_NoOutput = "Error: 'MySql_NoOutput " + PleaseReportTheIssue40();
        public static string MySql_Error29 = "Error: 0029: Oops! A general error has occurred." + PleaseReportTheIssue() + ".";
        #endregion
        #region Helper

        /// <summary>
        /// Each call builds a new string with the current Version after "v=". Most helpers start
        /// with a space so they can follow a finished sentence directly.
        /// </summary>
        public static string ContactUsForMoreInformation()
        {
            return " Contact our support team for more information: info@vendor.example , v=" + Version;
        }

        /// <summary>
        /// Shared by GeneralException, Error13 and MySql_Error29 in this class.
        /// </summary>
        public static string PleaseReportTheIssue()
        {
            return " Please report the issue including the stack trace to our support team: info@vendor.example , v=" + Version;
        }

        public static string PleaseReportTheIssue2()
        {
            return " Please report the issue our support team: info@vendor.example , v=" + Version;
        }

        public static string PleaseReportTheIssue3()
        {
            return " If the problem persists, please contact us with the formula you currently use info@vendor.example , v=" + Version;
        }

        /// <summary>
        /// Used by Type_NotSupported.
        /// </summary>
        public static string PleaseReportTheIssue4()
        {
            return " Please report the issue to our support team: info@vendor.example , v=" + Version;
        }

        public static string PleaseReportTheIssue5()
        {
            // Ends with "the following query:", leaving the query text to be appended after it.
            return " The query cannot be resolved, please report us (info@vendor.example, v= " + Version + ") the following query:";
        }

        public static string PleaseReportTheIssue6()
        {
            // Used by ResolveCommandOutputToTemporaryTable_ObsoleteTriggerResolution.
            return " Please report the issue with the error number to our support team: info@vendor.example , v=" + Version;
        }

        public static string PleaseReportTheIssue8()
        {
            return " Please report the error to our support team info@vendor.example , v=" + Version;
        }

        public static string PleaseReportTheIssue9()
        {
            return " Please contact us with this error: info@vendor.example , v=" + Version;
        }

        public static string PleaseReportTheIssue10()
        {
            // Continues past the version with a second option, disabling FIPS.
            return " You can contact our support team to have a license compatible with FIPS: info@vendor.example , v=" + Version + ", or disable FIPS: https://product-two.example/md5-exception";
        }

        public static string PleaseReportTheIssue11()
        {
            return " You can contact our support team to get a renewal discount at info@vendor.example , v=" + Version;
        }

        public static string PleaseReportTheIssue12()
        {
            return " If you wish to upgrade your license to support other Entity Framework version, please contact info@vendor.example , v=" + Version;
        }

        public static string PleaseReportTheIssue14()
        {
            // Starts without a leading space and ends with a colon, so it works as a lead-in
            // followed by the required license name.
            return "The following license is required to perform such operation (contact us info@vendor.example , v=" + Version + ", for more information):";
        }

        public static string PleaseReportTheIssue15()
        {
            return " Please report the issue with a copy of your json file to our support team: info@vendor.example , v=" + Version;
        }

        public static string PleaseReportTheIssue17()
        {
            return " You can report it here: info@vendor.example , v=" + Version;
        }

        public static string PleaseReportTheIssue18()
        {
            return " Please report information to help us to debug this error at: info@vendor.example , v=" + Version;
        }

        public static string PleaseReportTheIssue19()
        {
            return " Please disable this feature 'context.Configuration.BatchMigration.IsEnabled = false;' and report this issue to our support team: info@vendor.example , v=" + Version;
        }

        public static string PleaseReportTheIssue20()
        {
            return " Please report the issue to our support team : info@vendor.example , v=" + Version;
        }

        public static string PleaseReportTheIssue22()
        {
            return " We add provider on demand, so if you wish we support it, report this message to 'info@vendor.example' , v=" + Version;
        }

        public static string PleaseReportTheIssue23()
        {
            return " Please report this error to our support team: info@vendor.example , v=" + Version;
        }

        public static string PleaseReportTheIssue24()
        {
            return " Please report this message to our support team: info@vendor.example , v=" + Version;
        }

        public static string PleaseReportTheIssue25()
        {
            // This and the next two helpers end with ": ", leaving the connection, transaction or
            // command text to be appended.
            return " Please report to info@vendor.example , v=" + Version + ", the current connection: ";
        }

        public static string PleaseReportTheIssue26()
        {
            return " Please report to info@vendor.example , v=" + Version + ", the current transaction: ";
        }

        public static string PleaseReportTheIssue27()
        {
            return " Please report to info@vendor.example , v=" + Version + ", the current command: ";
        }

        public static string PleaseReportTheIssue28()
        {
            return " Please report the LINQ query to our support team: info@vendor.example , v=" + Version;
        }

        public static string PleaseReportTheIssue29()
        {
            return " Please report this scenario to our support team: info@vendor.example , v=" + Version;
        }

        public static string PleaseReportTheIssue30()
        {
            return " If you believe it's a mistake, please report this message to our support team: info@vendor.example , v=" + Version;
        }

        public static string PleaseReportTheIssue31()
        {
            return " You can report this issue to our support team: info@vendor.example , v=" + Version;
        }

        public static string PleaseReportTheIssue32()
        {
            return " Please report this issue to our support team: info@vendor.example , v=" + Version;
        }

        public static string PleaseReportTheIssue33()
        {
            return " Please contact our support team: info@vendor.example , v=" + Version;
        }

        public static string PleaseReportTheIssue34()
        {
            return " Please report this scenario to info@vendor.example , v=" + Version;
        }

        public static string PleaseReportTheIssue35()
        {
            return " Please report the issue to our support team if you believe this error should not appear: info@vendor.example , v=" + Version;
        }

        public static string PleaseReportTheIssue36()
        {
            // Ends with "commandText: ", so the command text follows directly.
            return " If you believe this is a mistake in our library, please report us this issue here: info@vendor.example , v=" + Version + ", with the following commandText: ";
        }

        public static string PleaseReportTheIssue37()
        {
            return " If you believe that's a mistake, you can report this error here: info@vendor.example , v=" + Version;
        }

        public static string PleaseReportTheIssue38()
        {
            // After the version, adds the text's note that the error can be skipped with
            // UnsafeMode = true.
            return " Please report this error to our support team: info@vendor.example , v=" + Version + ", (That error can be ignored by using `UnsafeMode = true` option)";
        }

        public static string PleaseReportTheIssue39()
        {
            return " Report this error to our support team: info@vendor.example , v=" + Version;
        }

        public static string PleaseReportTheIssue40()
        {
            // Used by MySql_NoOutput.
            return " This situation should never happen, please report this to our support team: info@vendor.example , v=" + Version;
        }

        #endregion
    }
}
