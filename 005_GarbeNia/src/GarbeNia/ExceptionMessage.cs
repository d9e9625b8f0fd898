/*
 * Holds the user-facing text for the library's exceptions. Most messages are public const strings,
 * which the compiler copies into every assembly that reads them, so changing one means rebuilding
 * those callers. Messages that need the assembly version are static fields instead, filled in by
 * the static constructor from VersionText and the contact helper methods. Names ending in _IsFalse
 * describe a failed check and often point to an inner exception, while matching _Detail strings
 * carry {0} and {1} placeholders for the specific column, ordinal or value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace GarbeNia
{
    public static class ExceptionMessage

    {
        /// <summary>
        /// VersionText is the version of the assembly that declares this class, read once by the
        /// static constructor and appended by the contact helpers below; VersionSuffix prefixes the
        /// same value with ", version: ".
        /// </summary>
        internal static string VersionText;
        internal static string VersionSuffix;


        /// <summary>
        /// GeneralException and Error13 are static fields, not constants, because their text
        /// includes the runtime version. They are filled by the static constructor, which the
        /// runtime runs before any static member is first used, so code outside that constructor
        /// never reads them unset.
        /// </summary>
        public static string GeneralException;

        public static string Error13;

        /// <summary>
        /// Each helper below builds a new string on every call by joining fixed contact wording
        /// with VersionText, so it reflects VersionText at call time. All but
        /// PleaseReportTheIssue14 begin with a space so they can be appended straight after a
        /// sentence.
        /// </summary>
        public static string ContactUsForMoreInformation() => " Contact our support team for more information: help@vendor.example , v=" + VersionText;
        public static string PleaseReportTheIssue() => " Please report the issue including the stack trace to our support team: help@vendor.example , v=" + VersionText;

        public static string PleaseReportTheIssue2() => " Please report the issue our support team: help@vendor.example , v=" + VersionText;
        public static string PleaseReportTheIssue3() => " If the problem persists, please contact us with the formula you currently use help@vendor.example , v=" + VersionText;

        public static string PleaseReportTheIssue4() => " Please report the issue to our support team: help@vendor.example , v=" + VersionText;

        /// <summary>
        /// Unlike most helpers, this one puts the version inside parentheses and ends with "the
        /// following query:", so the caller appends the query text after it.
        /// </summary>
        public static string PleaseReportTheIssue5() => " The query cannot be resolved, please report us (help@vendor.example, v= " + VersionText + ") the following query:";

        public static string PleaseReportTheIssue6() => " Please report the issue with the error number to our support team: help@vendor.example , v=" + VersionText;

        public static string PleaseReportTheIssue8() => " Please report the error to our support team help@vendor.example , v=" + VersionText;

        public static string PleaseReportTheIssue9() => " Please contact us with this error: help@vendor.example , v=" + VersionText;

        public static string PleaseReportTheIssue10() => " You can contact our support team to have a license compatible with FIPS: help@vendor.example , v=" + VersionText + ", or disable FIPS: https://product-two.example/md5-exception";

        public static string PleaseReportTheIssue11() => " You can contact our support team to get a renewal discount at help@vendor.example , v=" + VersionText;

        public static string PleaseReportTheIssue12() => " If you wish to upgrade your license to support other Entity Framework version, please contact help@vendor.example , v=" + VersionText;

        /// <summary>
        /// The only helper that does not begin with a space; it reads as the opening of a message
        /// and ends with a colon so the required license name can follow.
        /// </summary>
        public static string PleaseReportTheIssue14() => "The following license is required to perform such operation (contact us help@vendor.example , v=" + VersionText + ", for more information):";

        public static string PleaseReportTheIssue15() => " Please report the issue with a copy of your json file to our support team: help@vendor.example , v=" + VersionText;

        public static string PleaseReportTheIssue17() => " You can report it here: help@vendor.example , v=" + VersionText;

        public static string PleaseReportTheIssue18() => " Please report information to help us to debug this error at: help@vendor.example , v=" + VersionText;

        public static string PleaseReportTheIssue19() => " Please disable this feature 'context.Configuration.BatchMigration.IsEnabled = false;' and report this issue to our support team: help@vendor.example , v=" + VersionText;

        public static string PleaseReportTheIssue20() => " Please report the issue to our support team : help@vendor.example , v=" + VersionText;

        public static string PleaseReportTheIssue22() => " We add provider on demand, so if you wish we support it, report this message to 'help@vendor.example' , v=" + VersionText;

        public static string PleaseReportTheIssue23() => " Please report this error to our support team: help@vendor.example , v=" + VersionText;

        public static string PleaseReportTheIssue24() => " Please report this message to our support team: help@vendor.example , v=" + VersionText;

        /// <summary>
        /// PleaseReportTheIssue25, 26 and 27 end with "the current connection: ", "transaction: "
        /// or "command: " including a trailing space, so a description of that object can be
        /// appended directly.
        /// </summary>
        public static string PleaseReportTheIssue25() => " Please report to help@vendor.example , v=" + VersionText + ", the current connection: ";

        public static string PleaseReportTheIssue26() => " Please report to help@vendor.example , v=" + VersionText + ", the current transaction: ";

        public static string PleaseReportTheIssue27() => " Please report to help@vendor.example , v=" + VersionText + ", the current command: ";

        public static string PleaseReportTheIssue28() => " Please report the LINQ query to our support team: help@vendor.example , v=" + VersionText;

        public static string PleaseReportTheIssue29() => " Please report this scenario to our support team: help@vendor.example , v=" + VersionText;

        public static string PleaseReportTheIssue30() => " If you believe it's a mistake, please report this message to our support team: help@vendor.example , v=" + VersionText;

        public static string PleaseReportTheIssue31() => " You can report this issue to our support team: help@vendor.example , v=" + VersionText;

        public static string PleaseReportTheIssue32() => " Please report this issue to our support team: help@vendor.example , v=" + VersionText;

        public static string PleaseReportTheIssue33() => " Please contact our support team: help@vendor.example , v=" + VersionText;

        public static string PleaseReportTheIssue34() => " Please report this scenario to help@vendor.example , v=" + VersionText;

        public static string PleaseReportTheIssue35() => " Please report the issue to our support team if you believe this error should not appear: help@vendor.example , v=" + VersionText;

        /// <summary>
        /// Ends with "commandText: " and a trailing space, so the command text can be appended
        /// after the version.
        /// </summary>
        public static string PleaseReportTheIssue36() => " If you believe this is a mistake in our library, please report us this issue here: help@vendor.example , v=" + VersionText + ", with the following commandText: ";

        public static string PleaseReportTheIssue37() => " If you believe that's a mistake, you can report this error here: help@vendor.example , v=" + VersionText;

        public static string PleaseReportTheIssue38() => " Please report this error to our support team: help@vendor.example , v=" + VersionText + ", (That error can be ignored by using `UnsafeMode = true` option)";

        public static string PleaseReportTheIssue39() => " Report this error to our support team: help@vendor.example , v=" + VersionText;

        public static string PleaseReportTheIssue40() => " This situation should never happen, please report this to our support team: help@vendor.example , v=" + VersionText;


        /// <summary>
        /// Runs once, before the first access to any static member. Order matters: VersionText is
        /// assigned first because the helpers read it, and the messages are built afterwards.
        /// Building a message before that assignment would embed an empty version, since
        /// concatenating a null string in C# adds nothing.
        /// </summary>
        static ExceptionMessage()
        {
            VersionText = typeof(ExceptionMessage).Assembly.GetName().Version.ToString();
            VersionSuffix = ", version: " + VersionText;

            GeneralException = "Oops! A general error has occurred." + PleaseReportTheIssue();
            // Error13 embeds the general report text and then keeps {0} for the license name and
            // {1} for the license key. The version part holds only digits and dots, so it adds no
            // braces that would disturb those format items.
            Error13 = "Error: 0013: Oops! A general error has occurred." + PleaseReportTheIssue() + ". LicenseName:{0}; LicenseKey:{1}";
            // {0} is the unsupported type and {1} the provider; the closing contact text comes
            // from PleaseReportTheIssue4.
            Type_NotSupported = "The following type '{0}' is not yet supported for the provider '{1}'." + PleaseReportTheIssue4();
            ResolveCommandOutputToTemporaryTable_ObsoleteTriggerResolution = "ERROR_190613: This internal method should not be longer used." + PleaseReportTheIssue6();
            MySql_NoOutput = "Error: 'MySql_NoOutput " + PleaseReportTheIssue40();
            // Follows the Error13 pattern with the general report text, but has no placeholders
            // and closes with a period.
            MySql_Error29 = "Error: 0029: Oops! A general error has occurred." + PleaseReportTheIssue() + ".";
        }

        #region AccessorIterator

        /// <summary>
        /// The first two AccessorIterator texts end by pointing to the inner exception, so they
        /// wrap a caught failure. The unsupported-data-source text has no such reference and serves
        /// as the message for that case on its own.
        /// </summary>
        public const string AccessorIterator_ResolveEnumerableToList_IsFalse = "An error occured while converting the IEnumerable DataSource to a List. Enumerable are not supported yet unless it can be converted to a list. See the inner exception for details.";
        public const string AccessorIterator_ResolveToMemory_IsFalse = "An error occured while converting the DataSource to a Memory DataSource. A Memory DataSource is required when using parallel operation or limiting the temporary table size. See the inner exception for details.";

        public const string AccessorIterator_ResolveToMemory_IsFalse_UnsupportedDataSource = "Unsupported DataSource Type. The DataSource cannot be converted to a Memory DataSource.";

        #endregion

        #region AutoMap

        /// <summary>
        /// All four AutoMap texts defer to the inner exception; they wrap the failure raised while
        /// resolving the mapping mode named in each.
        /// </summary>
        public const string AutoMap_ResolveSetByName_IsFalse = "An error occured while resolving AutoMap.ByName. See the inner exception for details.";
        public const string AutoMap_ResolveSetByOrdinal_IsFalse = "An error occured while resolving AutoMap.ByOrdinal. See the inner exception for details.";
        public const string AutoMap_ResolveSetByIndexerName_IsFalse = "An error occured while resolving AutoMap.ByIndexerName. See the inner exception for details.";
        public const string AutoMap_ValidateIsSourceOrdinalSupported_IsFalse = "An error occured while resolving SourceOrdinalSupported. See the inner exception for details.";

        #endregion

        #region BatchSize

        /// <summary>
        /// The batch texts state the bounds users must meet: the delay interval and timeout accept
        /// zero and up, and the batch size accepts zero through one million inclusive. If the
        /// accepted range changes, the wording has to change with it.
        /// </summary>
        public const string Batch_ValidateIsBatchDelayIntervalInRange_IsFalse = "Invalid BatchDelayInterval value. The value must be greater than or equal to Zero.";

        public const string Batch_ValidateIsBatchSizeInRange_IsFalse = "Invalid BatchSize value. The value must be greater than or equal to Zero and less or equal to one million.";
        public const string Batch_ValidateIsBatchTimeoutInRange_IsFalse = "Invalid BatchTimeout value. The value must be greater than or equal to Zero.";

        #endregion

        #region ColumnExpression

        /// <summary>
        /// Every column-expression message is a wrapper pointing to the inner exception. The
        /// constant name says which column role was being resolved: concurrency, input,
        /// input-output, output, primary key or synchronize-delete key.
        /// </summary>
        public const string ColumnExpression_ResolveSetConcurrency_IsFalse = "An error occured while resolving ColumnConcurrency expression. See the inner exception for details.";
        public const string ColumnExpression_ResolveSetInput_IsFalse = "An error occured while resolving ColumnInput expression or name. See the inner exception for details.";
        public const string ColumnExpression_ResolveSetInputOutput_IsFalse = "An error occured while resolving ColumnInputOutput expression or name. See the inner exception for details.";
        public const string ColumnExpression_ResolveSetOutput_IsFalse = "An error occured while resolving ColumnOutput expression or name. See the inner exception for details.";
        public const string ColumnExpression_ResolveSetPrimaryKey_IsFalse = "An error occured while resolving ColumnPrimaryKey expression or name. See the inner exception for details.";
        public const string ColumnExpression_ResolveSetSynchronizeDeleteKey_IsFalse = "An error occured while resolving SynchronizeDeletekey expression. See the inner exception for details.";

        /// <summary>
        /// The step pairs carry a tag in parentheses. For Input and InputOutput, step1 is tagged
        /// (EFE) and step2 (Bulk). For Output, step1 is tagged (Bulk) and step2 (EFE). Choose a
        /// constant by its tag rather than assuming the step numbers line up across the three
        /// pairs.
        /// </summary>
        public const string ColumnExpression_ResolveColumnAddOrUpdateInput_step1_IsFalse = "An error occured while resolving ColumnAddOrUpdateInput expression or name (EFE). See the inner exception for details.";
        public const string ColumnExpression_ResolveColumnAddOrUpdateInput_step2_IsFalse = "An error occured while resolving ColumnAddOrUpdateInput expression or name (Bulk). See the inner exception for details.";

        public const string ColumnExpression_ResolveColumnAddOrUpdateOutput_step2_IsFalse = "An error occured while resolving ColumnAddOrUpdateOutput expression or name (EFE). See the inner exception for details.";
        public const string ColumnExpression_ResolveColumnAddOrUpdateOutput_step1_IsFalse = "An error occured while resolving ColumnAddOrUpdateOutput expression or name (Bulk). See the inner exception for details.";

        public const string ColumnExpression_ResolveColumnAddOrUpdateInputOutput_step1_IsFalse = "An error occured while resolving ColumnAddOrUpdateInputOutput expression or name (EFE). See the inner exception for details.";
        public const string ColumnExpression_ResolveColumnAddOrUpdateInputOutput_step2_IsFalse = "An error occured while resolving ColumnAddOrUpdateInputOutput expression or name (Bulk). See the inner exception for details.";

        #endregion

        #region ColumnMapping

        /// <summary>
        /// Both column-mapping constants hold the same text, so the message alone does not show
        /// which of the two resolutions failed; only the constant name used where it is raised
        /// differs.
        /// </summary>
        public const string ColumnMapping_ResolveCombineColumnMappings_IsFalse = "An error occured while resolving column mapping. See the inner exception for details.";

        public const string ColumnMapping_ResolveSetMapping_IsFalse = "An error occured while resolving column mapping. See the inner exception for details.";

        #endregion

        #region ColumnMappingDestination

        /// <summary>
        /// This wrapper pairs with the _Detail string below it, whose {0} is the column name
        /// missing from the table schema. The case-sensitive pair that follows works the same way,
        /// but its detail also covers a name found more than once.
        /// </summary>
        public const string ColumnMappingDestination_ResolveDestination_IsFalse = "An error occured while resolving a column expression. See the inner exception for details.";

        /// <summary>
        /// {0} = Column Name
        /// </summary>
        public const string ColumnMappingDestination_ResolveDestination_IsFalse_Detail = "The following column could not be found in the table schema: '{0}'";

        public const string ColumnMappingDestination_ResolveDestinationCaseSensitive_IsFalse = "An error occured while resolving a column expression. See the inner exception for details.";

        /// <summary>
        /// {0} = Column Name
        /// </summary>
        public const string ColumnMappingDestination_ResolveDestinationCaseSensitive_IsFalse_Detail = "The following column could not be found or has been found more than once in the table schema: '{0}'";

        public const string ColumnMappingDestination_ResolveSetFromOrdinal_IsFalse = "An error occured while resolving mapping by ordinal. See the inner exception for details.";

        public const string ColumnMappingDestination_ResolveSetFromExpression_IsFalse = "An error occured while resolving mapping by expression. See the inner exception for details.";

        public const string ColumnMappingDestination_ResolveSetFromName_IsFalse = "An error occured while resolving mapping by name. See the inner exception for details";

        public const string Column_ResolveGuidIdentity_IsFalse = "Oops! Column_ResolveGuidIdentity_IsFalse error";

        /// <summary>
        /// Pairs with the _Detail text below it, whose {0} is the destination column mapped more
        /// than once.
        /// </summary>
        public const string ColumnMappingDestination_ValidateIsAllMappingSingle_IsFalse = "One of your column have a destination mapped more than once. See the inner exception for details.";

        /// <summary>
        /// {0} = Column Name
        /// </summary>
        public const string ColumnMappingDestination_ValidateIsAllMappingSingle_IsFalse_Detail = "The following destination column is mapped more than once: '{0}'.";

        public const string ColumnMappingDestination_ValidateIsAllSetted_IsFalse = "An error occured while resolving the destination column mapping.";

        /// <summary>
        /// Pairs with the _Detail text below it: {0} receives the offending destination ordinal and
        /// {1} the maximum allowed value.
        /// </summary>
        public const string ColumnMappingDestination_ValidateIsOrdinalInRange_IsFalse = "A destination column ordinal is out of range. See the inner exception for details.";

        /// <summary>
        /// {0} = Ordinal, {1} = Maximum value
        /// </summary>
        public const string ColumnMappingDestination_ValidateIsOrdinalInRange_IsFalse_Detail = "The destination ordinal: '{0}' is out of range. The ordinal value must be between 0 and '{1}.";

        #endregion

        #region ColumnMappingSource

        public const string ColumnMappingSource_ResolveSetAccessor_IsFalse = "";

        public const string ColumnMappingSource_ResolveSetFromExpression_IsFalse = "An error occured while resolving a column expression. See the inner exception for details.";

        /// <summary>
        /// Pairs with the _Detail text below it: {0} is the column name and {1} a valid value,
        /// which is wrapped in escaped double quotes inside the literal.
        /// </summary>
        public const string ColumnMappingSource_ResolveSetFromName_IsFalse = "An error occured while resolving a column name. See the inner exception for details.";

        /// <summary>
        /// {0} = Column Name, {1} = Valid Value
        /// </summary>
        public const string ColumnMappingSource_ResolveSetFromName_IsFalse_Detail = "Column Name: '{0}', Valid Value: \"{1}\"";

        public const string ColumnMappingSource_ResolveSetFromOrdinal_IsFalse = "An error occured while resolving a column ordinal. See the inner exception for details.";

        public const string ColumnMappingSource_ResolveSetFromValue_IsFalse = "An error occured while resolving a column constant value. See the inner exception for details.";

        public const string ColumnMappingSource_ResolveSetFromValueFactory_IsFalse = "An error occured while resolving a column value factory. See the inner exception for details.";

        /// <summary>
        /// Source-side counterpart of the destination ordinal messages, with {0} the ordinal and
        /// {1} the maximum.
        /// </summary>
        public const string ColumnMappingSource_ValidateIsOrdinalInRange_IsFalse = "A source column ordinal is out of range. See the inner exception for details.";

        /// <summary>
        /// {0} = Ordinal, {1} = Maximum value
        /// </summary>
        public const string ColumnMappingSource_ValidateIsOrdinalInRange_IsFalse_Detail = "The source ordinal: '{0}' is out of range. The ordinal value must be between 0 and '{1}.";

        public const string ColumnMappingSource_ValidateIsAllSetted_IsFalse = "An error occured while resolving the source name mapping of one of your columns.";

        #endregion

        #region Connection

        /// <summary>
        /// Both provider-resolution texts are identical, whether the provider was looked up from
        /// the connection or from an assembly, and both ask the caller to set the provider
        /// explicitly.
        /// </summary>
        public const string Connection_ResolveSetTypeByConnection_IsFalse = "The Provider could not be resolved. You must explicitly set the Provider.";

        public const string Connection_ResolveSetTypeFromAssembly_IsFalse = "The Provider could not be resolved. You must explicitly set the Provider.";

        /// <summary>
        /// The connection texts list the accepted ways to supply a connection: an object, a
        /// connection string, a configured name or a factory. "Exclusive" means only one of these
        /// may be set at a time.
        /// </summary>
        public const string Connection_ValidateIsDynamic_IsFalse = "The Connection must be created dynamically. You must set a valid _connectionString, ConnectionName or ConnectionFactory";

        public const string Connection_ValidateIsExclusive_IsFalse = "The Connection must be exclusive. You can only set one connection at a time.";

        public const string Connection_ValidateIsNameExists_IsFalse = "The ConnectionName doesn't exists. You must specify a valid ConnectionName.";

        public const string Connection_ValidateIsSetted_IsFalse = "The Connection cannot be null. You must specify a valid Connection, _connectionString, ConnectionName or ConnectionFactory.";

        public const string Connection_ValidateIsStateOpen_IsFalse = "The Connection State is invalid. The Connection State must be open.";

        #endregion

        #region DataSource

        public const string DataSource_ResolveToAccessorIterator_IsFalse = "An error occured while converting the DataSource to AccessorIterator. See the inner exception for details.";

        /// <summary>
        /// Like the destination table name text below, this is a plain message for an unset value,
        /// with no placeholders and no inner-exception reference.
        /// </summary>
        public const string DataSource_ValidateIsSetted_IsFalse = "The DataSource property cannot be null. You must specify a valid DataSource.";

        #endregion

        #region DestinationTableName

        public const string DestinationTableName_ValidateIsSetted_IsFalse = "The DestinationTableName cannot be null or empty. You must specify a valid DestinationTableName.";

        #endregion

        #region InformationSchemaTable
        /// <summary>
        /// The InformationSchemaTable wrappers cover adding the table to a memory dictionary,
        /// reading it from there, reading it from the database, and computing its key; each defers
        /// to the inner exception.
        /// </summary>
        public const string InformationSchemaTable_ResolveAddToMemory_IsFalse = "An error occured while adding the InformationSchemaTable to the Memory Dictionary. See the inner exception for details.";

        public const string InformationSchemaTable_ResolveSetFromDatabase_IsFalse = "An error occured while retrieving the InformationSchemaTable information. See the inner exception for details.";

        public const string InformationSchemaTable_ResolveSetFromMemory_IsFalse = "An error occured while retrieving the InformationSchemaTable from the Memory Dictionary. See the inner exception for details.";

        public const string InformationSchemaTable_ResolveSetKey_IsFalse = "An error occured while retrieving the InformationSchemaTable Key. See the inner exception for details.";

        #endregion

        #region Notification

        /// <summary>
        /// NotificationAfter accepts zero, matching the other count settings worded "greater than
        /// or equal to Zero".
        /// </summary>
        public const string Notification_ValidateIsInRange_IsFalse = "Invalid NotificationAfter value. The value must be greater than or equal to Zero.";

        #endregion

        #region Parallel

        /// <summary>
        /// Batches per task must be strictly above zero, while the minimum batch and minimum record
        /// settings accept zero.
        /// </summary>
        public const string Parallel_ValidateIsBatchByTaskInRange_IsFalse = "Invalid ParallelBatchByTask value. The value must be greater than Zero.";
        public const string Parallel_ValidateIsMinBatchInRange_IsFalse = "Invalid ParallelMinBatch value. The value must be greater than or equal to Zero.";
        public const string Parallel_ValidateIsMinRecordInRange_IsFalse = "Invalid ParallelMinRecord value. The value must be greater than or equal to Zero.";

        #endregion

        #region PrimaryKey

        public const string PrimaryKey_ValidateIsSetted_IsFalse = "An error occured, no primary key could be found or resolved.";

        #endregion

        #region Provider

        public const string Provider_ResolveSetProvider_IsFalse = "A general error occured. Unsupported Provider.";

        #endregion

        #region TemporaryTable

        /// <summary>
        /// All three temporary-table settings accept zero and up.
        /// </summary>
        public const string TemporaryTable_ValidateIsBatchByTableInRange_IsFalse = "Invalid TemporaryTableBatchByTable value. The value must be greater than or equal to Zero.";
        public const string TemporaryTable_ValidateIsBatchInsertBatchSizeInRange_IsFalse = "Invalid TemporaryTableInsertBatchSize value. The value must be greater than or equal to Zero.";
        public const string TemporaryTable_ValidateIsMinRecordInRange_IsFalse = "Invalid TemporaryTableMinRecord value. The value must be greater than or equal to Zero.";

        #endregion

        #region Transaction

        /// <summary>
        /// Taken together, these transaction texts say an external transaction excludes both an
        /// InternalTransaction setting and parallel runs, and that the ByOperation internal mode is
        /// also refused with parallel runs.
        /// </summary>
        public const string Transaction_ValidateIsExclusive_IsFalse = "The Transaction must be exclusive. You cannot use an external transaction and set an InternalTransaction value.";
        public const string Transaction_ValidateIsValid_IsFalse = "An external transaction cannot be used with parallel. Use an internal transaction instead.";

        public const string Transaction_ValidateTypeIsValid_IsFalse = "The InternalTransaction value 'ByOperation' cannot be used with parallel.";


        #endregion

        #region Provider

        /// <summary>
        /// This region reuses the name Provider. #region labels are only editor markers, so the
        /// repeated name has no effect on compilation.
        /// </summary>
        public const string SqlBulkCopy_ValidateIsOptionsCompatible_IsFalse = "SqlBulkCopyOptions feature is not compatibe with auditing or outputting value features.";

        #endregion

        #region SqlServer

        /// <summary>
        /// The three 8672 variants differ in detail. The plain one has no placeholders, _Key_Table
        /// takes {0} for the key and {1} for the table, and _Table takes only {0} for the table.
        /// </summary>
        public const string SqlServer_Error_8672 = "An error occured because the primary key specified is not unique, you can set the property 'AllowDuplicateKeys' to true to allow duplicate key. See the inner exception for details.";
        public const string SqlServer_Error_8672_Key_Table = "An error occured because the primary key ({0}) specified is not unique for the table {1}, you can set the property 'AllowDuplicateKeys' to true to allow duplicate key. See the inner exception for details.";
        public const string SqlServer_Error_8672_Table = "An error occured because the primary key specified is not unique for the table {0}, you can set the property 'AllowDuplicateKeys' to true to allow duplicate key. See the inner exception for details.";

        public const string SqlServer_Error_4186 = "An error occurred because the OUTPUT clause cannot reference a column with a function (https://msdn.microsoft.com/en-us/library/cc645595.aspx). You can fix this issue by enabling the following option: BulkOperationManager.ForceSelectOutput = true;";

        /// <summary>
        /// The SQL Server 2627, MySQL 1062 and PostgreSQL 23505 constants hold identical text, so
        /// the duplicate-key explanation reads the same whichever provider reports it.
        /// </summary>
        public const string SqlServer_Error_2627 = "Oops! Duplicate keys have been found in the DataSource. The option `InsertIfNotExists` will insert data that doesn't exist in the database but doesn't check for a duplicate key within the list of entities to insert provided. You can use the option `AllowDuplicateKeys = true` to use only the latest entity for each unique key. See the inner exception for details.";

        public const string MySQL_Error_1062 = "Oops! Duplicate keys have been found in the DataSource. The option `InsertIfNotExists` will insert data that doesn't exist in the database but doesn't check for a duplicate key within the list of entities to insert provided. You can use the option `AllowDuplicateKeys = true` to use only the latest entity for each unique key. See the inner exception for details.";

        public const string MySQL_Error_3948 = "Oops! Loading local data is disabled. To use MySqlBulkCopy, you must enable this feature on the MySQL server (for example, add local_infile=ON to your MySQL my.ini file and restart the server). See the inner exception for details.";

        public const string PostgreSQL_Error_23505 = "Oops! Duplicate keys have been found in the DataSource. The option `InsertIfNotExists` will insert data that doesn't exist in the database but doesn't check for a duplicate key within the list of entities to insert provided. You can use the option `AllowDuplicateKeys = true` to use only the latest entity for each unique key. See the inner exception for details.";

        #endregion

        #region SqlCe

        /// <summary>
        /// The SqlCe texts cover setting the index ordinal, the need for a unique index over the
        /// primary key columns, and the refusal of parallel and synchronize operations under that
        /// provider.
        /// </summary>
        public const string SqlCe_ResolveColumnIndexOrdinal_IsFalse = "An error occured while setting index ordinal to column mapping. See the inner exception for details.";

        public const string SqlCe_ResolveUniqueIndex_IsFalse = "No unique index has been found with your primary keys. SQL Compact requires a primary key containing an index.";

        public const string SqlCe_ValidateHasAllSettingSupported_IsFalse = "Parallel and BulkSynchronize is not supported for SQL Compact provider. UseParallel must be set to false.";

        #endregion

        /// <summary>
        /// {0} = Amount of Retry Count 
        /// </summary>
        public const string RetryCount_Exceeded = "The number of retry (RetryCount property) allowed for transient error is exceeded: {0}. See the inner exception for details.";

        public const string LicenseKeys_TrialExpired = "The trial period is expired. Please buy a product license or go to http://www.vendor.example and download the latest trial version.";

        /// <summary>
        /// Each timeout text takes {0} as the current timeout. The code snippets inside contain no
        /// braces, so {0} is their only format item. The variants differ in the per-operation
        /// example they show, and the last one omits the context-level setting.
        /// </summary>
        public const string SqlServer_Error_Timeout_EntityFramework = "A timeout error occured (Current Timeout = {0}). Please increase the timeout globally: ctx.Database.CommandTimeout = timeoutValue; or BulkOperationManager.BulkOperationBuilder = operation => operation.BatchTimeout = timeoutValue; or by operation: db.BulkSaveChanges(operation => operation.BatchTimeout = timeoutValue);";
        public const string SqlServer_Error_Timeout_EntityFramework_DeleteFromQuery = "A timeout error occured (Current Timeout = {0}). Please increase the timeout globally: ctx.Database.CommandTimeout = timeoutValue; or BulkOperationManager.BulkOperationBuilder = operation => operation.BatchTimeout = timeoutValue; or by operation: q.DeleteFromQuery(operation => operation.BatchTimeout = timeoutValue);";
        public const string SqlServer_Error_Timeout_EntityFramework_UpdateFromQuery = "A timeout error occured (Current Timeout = {0}). Please increase the timeout globally: ctx.Database.CommandTimeout = timeoutValue; or BulkOperationManager.BulkOperationBuilder = operation => operation.BatchTimeout = timeoutValue; or by operation: q.UpdateFromQuery(expression, operation => operation.BatchTimeout = timeoutValue);";

        public const string SqlServer_Error_Timeout = "A timeout error occured (Current Timeout = {0}). Please increase the timeout globally: BulkOperationManager.BulkOperationBuilder = operation => operation.BatchTimeout = timeoutValue; or by operation: bulkOperation.BatchTimeout = timeoutValue;";

        /// <summary>
        /// Passed to the Exception base constructor by DbBulkOperationConcurrencyException, which
        /// reports the unmatched entries separately in its Entries field rather than in this text.
        /// </summary>
        public const string DbBulkOperationConcurrencyException = "A concurrency exception has occured. Entities may have been modified or deleted since entities were loaded.";

        /// <summary>
        /// {0} receives the unmapped source members here and the unmapped destination columns in
        /// the next text.
        /// </summary>
        public const string Validator_ValidateAllSourceMapped = "One or more member(s) from the source has not been mapped to the destination: '{0}'. When ValidateAllSourceMapped option is enabled, all members from the source must be mapped.";

        public const string Validator_ValidateAllDestinationMapped = "One or more column(s) from the destination has not been mapped to the source: '{0}'. When ValidateAllDestinationMapped option is enabled, all columns from the destination must be mapped.";

        /// <summary>
        /// Assigned in the static constructor because it appends PleaseReportTheIssue4, which needs
        /// the version.
        /// </summary>
        public static string Type_NotSupported;

        public const string NothingToMerge = "A BulkMerge requires either columns to UPDATE or column to INSERT.";

        /// <summary>
        /// Assigned by the static constructor, which appends the text from PleaseReportTheIssue6.
        /// </summary>
        public static string ResolveCommandOutputToTemporaryTable_ObsoleteTriggerResolution;


        /// <summary>
        /// The four ERROR_0013 texts share {0} for the license name and {1} for the license key and
        /// differ only in the pricing page they name. Unlike Error13, they are compile-time
        /// constants with no version text.
        /// </summary>
        public const string Error_0013_Bulk = "ERROR_0013: You currently use an illegal license, LicenseName:{0}; LicenseKey:{1}. If you would like to help us and make this project better, please purchase a legal license: https://product-one.example/pricing. Otherwise, you can use for free the library by downloading the latest version at the beginning of every month.";
        public const string Error_0013_EFE = "ERROR_0013: You currently use an illegal license, LicenseName:{0}; LicenseKey:{1}. If you would like to help us and make this project better, please purchase a legal license: https://product-two.example/pricing. Otherwise, you can use for free the library by downloading the latest version at the beginning of every month.";
        public const string Error_0013_Dapper = "ERROR_0013: You currently use an illegal license, LicenseName:{0}; LicenseKey:{1}. If you would like to help us and make this project better, please purchase a legal license: https://product-three.example/pricing. Otherwise, you can use for free the library by downloading the latest version at the beginning of every month.";
        public const string Error_0013_Linq = "ERROR_0013: You currently use an illegal license, LicenseName:{0}; LicenseKey:{1}. If you would like to help us and make this project better, please purchase a legal license: https://product-four.example/pricing. Otherwise, you can use for free the library by downloading the latest version at the beginning of every month.";


        /// <summary>
        /// Set by the static constructor, which appends the text from PleaseReportTheIssue40.
        /// </summary>
        public static string MySql_NoOutput;

        public static string MySql_Error29;

    }
}
