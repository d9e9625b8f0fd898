/*
 * Holds the fixed user-facing texts for the library's exceptions as public string constants in a
 * static class, so there is no state to share, no instance to create and no call order to respect.
 * Most names follow the pattern Area_Check_IsFalse and pair a text with the validate or resolve
 * step whose failure it reports. Entries ending in _Detail, and a few others, are composite format
 * strings that must be filled through string.Format with one argument per placeholder. Because
 * every member is const, each value is copied into the referencing assembly at compile time, so an
 * edited text only reaches callers after they are rebuilt.
 */
using System;
using System.Collections.Generic;

namespace GarbeNia
{
    /// <summary>
    /// Only constants live here, so callers read each text as ExceptionMessage.Name and nothing
    /// needs initializing.
    /// </summary>
    public static class ExceptionMessage
    {
        /// <summary>
        /// Catch-all text; Error13 below carries the same wording behind a numeric code prefix, so
        /// the two can still be told apart in a log.
        /// </summary>
        public const string GeneralException = "Oops! A general error has occurred. Please report the issue including the stack trace to our support team: support@vendor.example";
        public const string Error13 = "Error: 0013: Oops! A general error has occurred. Please report the issue including the stack trace to our support team: support@vendor.example";

        /// <summary>
        /// Texts ending with "See the inner exception for details" assume the thrower attaches the
        /// underlying failure as InnerException; raising one without it leaves the reader nothing
        /// to follow.
        /// </summary>
        public const string AccessorIterator_ResolveEnumerableToList_IsFalse = "An error occured while converting the IEnumerable DataSource to List. Enumerable are not supported yet unless it's can be converted to a list. See the inner exception for details.";
        /// <summary>
        /// The text names the two options that require a memory data source: parallel operation and
        /// a limited temporary table size. The next constant covers a source type that cannot be
        /// converted at all.
        /// </summary>
        public const string AccessorIterator_ResolveToMemory_IsFalse = "An error occured while converting the DataSource to a Memory DataSource. A Memory DataSource is required when using parallel operation or limiting the temporary table size. See the inner exception for details.";
        public const string AccessorIterator_ResolveToMemory_IsFalse_UnsupportedDataSource = "Unsupported DataSource Type. The DataSource cannot be converted to a Memory DataSource.";
        public const string AutoMap_ResolveSetByName_IsFalse = "An error occured while resolving AutoMap.ByName. See the inner exception for details.";
        public const string AutoMap_ResolveSetByOrdinal_IsFalse = "An error occured while resolving AutoMap.ByOrdinal. See the inner exception for details.";
        public const string AutoMap_ResolveSetByIndexerName_IsFalse = "An error occured while resolving AutoMap.ByIndexerName. See the inner exception for details.";
        public const string AutoMap_ValidateIsSourceOrdinalSupported_IsFalse = "An error occured while resolving SourceOrdinalSupported. See the inner exception for details.";
        /// <summary>
        /// The bounds in this group are stated only in text: BatchDelayInterval and BatchTimeout
        /// accept 0 or more, and BatchSize accepts 0 through 1,000,000 inclusive. So 1,000,000
        /// passes and 1,000,001 is out of range.
        /// </summary>
        public const string Batch_ValidateIsBatchDelayIntervalInRange_IsFalse = "Invalid BatchDelayInterval value. The value must be greater than or equal to Zero.";
        public const string Batch_ValidateIsBatchSizeInRange_IsFalse = "Invalid BatchSize value. The value must be greater than or equal to Zero and less or equal to one million.";
        public const string Batch_ValidateIsBatchTimeoutInRange_IsFalse = "Invalid BatchTimeout value. The value must be greater than or equal to Zero.";
        public const string ColumnExpression_ResolveSetConcurrency_IsFalse = "An error occured while resolving ColumnConcurrency expression. See the inner exception for details.";
        public const string ColumnExpression_ResolveSetInput_IsFalse = "An error occured while resolving ColumnInput expression. See the inner exception for details.";
        public const string ColumnExpression_ResolveSetOutput_IsFalse = "An error occured while resolving ColumnOutput expression. See the inner exception for details.";
        public const string ColumnExpression_ResolveSetPrimaryKey_IsFalse = "An error occured while resolving ColumnPrimaryKey expression. See the inner exception for details.";
        public const string ColumnExpression_ResolveSetSynchronizeDeleteKey_IsFalse = "An error occured while resolving SynchronizeDeletekey expression. See the inner exception for details.";
        /// <summary>
        /// Same text as the next constant, so a caught message alone does not show whether
        /// combining or setting the mapping failed; only the constant used where it is thrown does.
        /// </summary>
        public const string ColumnMapping_ResolveCombineColumnMappings_IsFalse = "An error occured while resolving column mapping. See the inner exception for details.";
        public const string ColumnMapping_ResolveSetMapping_IsFalse = "An error occured while resolving column mapping. See the inner exception for details.";
        public const string ColumnMappingDestination_ResolveDestination_IsFalse = "An error occured while resolving a column expression. See the inner exception for details.";
        /// <summary>
        /// Composite format string with one placeholder, {0}, for the missing column name, filled
        /// as string.Format(ColumnMappingDestination_ResolveDestination_IsFalse_Detail, name). Any
        /// literal brace added to the text must be doubled as {{ or }}.
        /// </summary>
        public const string ColumnMappingDestination_ResolveDestination_IsFalse_Detail = "The following column could not be found in the table schema: '{0}'";
        public const string ColumnMappingDestination_ResolveDestinationCaseSensitive_IsFalse = "An error occured while resolving a column expression. See the inner exception for details.";
        /// <summary>
        /// The case-sensitive variant reports both outcomes, no match and more than one match, in a
        /// single text.
        /// </summary>
        public const string ColumnMappingDestination_ResolveDestinationCaseSensitive_IsFalse_Detail = "The following column could not be found or have been found more then once in the table schema: '{0}'";
        public const string ColumnMappingDestination_ResolveSetFromOrdinal_IsFalse = "An error occured while resolving mapping by ordinal. See the inner exception for details.";
        public const string ColumnMappingDestination_ResolveSetFromExpression_IsFalse = "An error occured while resolving mapping by expression. See the inner exception for details.";
        public const string ColumnMappingDestination_ResolveSetFromName_IsFalse = "An error occured while resolving mapping by name. See the inner exception for details";
        public const string ColumnMappingDestination_ValidateIsAllMappingSingle_IsFalse = "One of your column have a destination mapped more then once. See the inner exception for details.";
        public const string ColumnMappingDestination_ValidateIsAllMappingSingle_IsFalse_Detail = "The following destionation column is mapped more then once: '{0}'.";
        public const string ColumnMappingDestination_ValidateIsAllSetted_IsFalse = "An error occured while resolve the destination column mapping.";
        public const string ColumnMappingDestination_ValidateIsOrdinalInRange_IsFalse = "A destination column ordinal is out of range. See the inner exception for details.";
        /// <summary>
        /// Takes two arguments, {0} for the offending ordinal and {1} for the upper bound;
        /// formatting it with only one argument throws FormatException. For ordinal 7 against bound
        /// 4, {0} becomes 7 and {1} becomes 4.
        /// </summary>
        public const string ColumnMappingDestination_ValidateIsOrdinalInRange_IsFalse_Detail = "The destination ordinal: '{0}' is out of range. The ordinal value must be between 0 and '{1}.";
        public const string ColumnMappingSource_ResolveSetAccessor_IsFalse = "";
        public const string ColumnMappingSource_ResolveSetFromExpression_IsFalse = "An error occured while resolving a column expression. See the inner exception for details.";
        public const string ColumnMappingSource_ResolveSetFromName_IsFalse = "An error occured while resolving a column name. See the inner exception for details.";
        /// <summary>
        /// Two placeholders, {0} for the column name and {1} for the accepted value; the double
        /// quotes around {1} are written as \" escapes inside the literal.
        /// </summary>
        public const string ColumnMappingSource_ResolveSetFromName_IsFalse_Detail = "Column Name: '{0}', Valid Value: \"{1}\"";
        public const string ColumnMappingSource_ResolveSetFromOrdinal_IsFalse = "An error occured while resolving a column ordinal. See the inner exception for details.";
        public const string ColumnMappingSource_ResolveSetFromValue_IsFalse = "An error occured while resolving a column constant value. See the inner exception for details.";
        public const string ColumnMappingSource_ResolveSetFromValueFactory_IsFalse = "An error occured while resolving a column value factory. See the inner exception for details.";
        public const string ColumnMappingSource_ValidateIsOrdinalInRange_IsFalse = "A source column ordinal is out of range. See the inner exception for details.";
        /// <summary>
        /// Same two-argument shape as the destination ordinal text: the ordinal first, then the
        /// upper bound.
        /// </summary>
        public const string ColumnMappingSource_ValidateIsOrdinalInRange_IsFalse_Detail = "The source ordinal: '{0}' is out of range. The ordinal value must be between 0 and '{1}.";
        public const string ColumnMappingSource_ValidateIsAllSetted_IsFalse = "An error occured while resolving the source name mapping of one of your columns.";
        /// <summary>
        /// Both provider-resolution steps, by connection and from assembly, share this wording.
        /// </summary>
        public const string Connection_ResolveSetTypeByConnection_IsFalse = "The Provider could not be resolved. You must explicity set the Provider.";
        public const string Connection_ResolveSetTypeFromAssembly_IsFalse = "The Provider could not be resolved. You must explicity set the Provider.";
        /// <summary>
        /// The connection texts state separate rules: dynamic creation needs a connection string, a
        /// name or a factory; exclusivity allows only one of them; and the state check requires a
        /// connection that is already open.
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
        public const string Notification_ValidateIsInRange_IsFalse = "Invalid NotificationAfter value. The value must be greater than or equal to Zero.";
        /// <summary>
        /// Unlike its neighbours, ParallelBatchByTask must be strictly greater than zero, so 0 is
        /// rejected here but accepted for ParallelMinBatch and ParallelMinRecord.
        /// </summary>
        public const string Parallel_ValidateIsBatchByTaskInRange_IsFalse = "Invalid ParallelBatchByTask value. The value must be greater than Zero.";
        public const string Parallel_ValidateIsMinBatchInRange_IsFalse = "Invalid ParallelMinBatch value. The value must be greater than or equal to Zero.";
        public const string Parallel_ValidateIsMinRecordInRange_IsFalse = "Invalid ParallelMinRecord value. The value must be greater than or equal to Zero.";
        public const string PrimaryKey_ValidateIsSetted_IsFalse = "An error occured, no primary could be found or resolved.";
        public const string Provider_ResolveSetProvider_IsFalse = "A general error occured. Unsupported Provider.";
        public const string TemporaryTable_ValidateIsBatchByTableInRange_IsFalse = "Invalid TemporaryTableBatchByTable value. The value must be greater than or equal to Zero.";
        public const string TemporaryTable_ValidateIsBatchInsertBatchSizeInRange_IsFalse = "Invalid TemporaryTableInsertBatchSize value. The value must be greater than or equal to Zero.";
        public const string TemporaryTable_ValidateIsMinRecordInRange_IsFalse = "Invalid TemporaryTableMinRecord value. The value must be greater than or equal to Zero.";
        /// <summary>
        /// Three transaction rules: an external transaction excludes setting InternalTransaction,
        /// parallel runs refuse an external transaction, and parallel runs refuse
        /// InternalTransactionType.ByOperation.
        /// </summary>
        public const string Transaction_ValidateIsExclusive_IsFalse = "The Transaction must be exclusive. You cannot use an external transaction and set an InternalTransaction value.";
        public const string Transaction_ValidateIsValid_IsFalse = "An external transaction cannot be used with parallel. Use an internal transaction instead.";
        public const string Transaction_ValidateTypeIsValid_IsFalse = "The InternalTransaction value 'ByOperation' cannot be used with parallel.";
        /// <summary>
        /// The text states that SqlBulkCopyOptions cannot be combined with the auditing or output
        /// features.
        /// </summary>
        public const string SqlBulkCopy_ValidateIsOptionsCompatible_IsFalse = "SqlBulkCopyOptions feature is not compatibe with auditing or outputing value features.";
        /// <summary>
        /// These texts turn a provider error into guidance: this one points to the
        /// AllowDuplicateKeys property, and the next to a global output option.
        /// </summary>
        public const string SqlServer_Error_8672 = "An error occured because the primary key specified is not unique, you can set the property 'AllowDuplicateKeys' to true to allow duplicate key. See the inner exception for details.";
        public const string SqlServer_Error_4186 = "An error occurred because the OUTPUT clause cannot reference a column with a function (https://msdn.microsoft.com/en-us/library/cc645595.aspx). You can fix this issue by enabling the following option: BulkOperationManager.ForceSelectOutput = true;";
        public const string SqlCe_ResolveColumnIndexOrdinal_IsFalse = "An error occured while setting index ordinal to column mapping. See the inner exception for details.";
        public const string SqlCe_ResolveUniqueIndex_IsFalse = "No unique index has been found with your primary keys. SQL Compact require a primary key containing in an index.";
        /// <summary>
        /// The compact provider refuses both parallel and BulkSynchronize, and the text asks for
        /// UseParallel to be false.
        /// </summary>
        public const string SqlCe_ValidateHasAllSettingSupported_IsFalse = "Parallel and BulkSynchronize is not supported for SQL Compact provider. UseParallel must be set to false.";
        /// <summary>
        /// One placeholder, {0}, placed after the words "transient error:"; the inner exception is
        /// expected to carry the failure that exhausted RetryCount.
        /// </summary>
        public const string RetryCount_Exceeded = "The number of retry (RetryCount property) exceeded the limit allowed for transient error: {0}. See the inner exception for details.";
        public const string LicenseKeys_TrialExpired = "The trial period is expired. Please buy a product license or go to http://www.vendor.example and download the latest trial version.";
        /// <summary>
        /// The Entity Framework variant adds a context-level CommandTimeout setting to the two
        /// BatchTimeout options offered by the plain variant that follows; both show the value 60.
        /// </summary>
        public const string SqlServer_Error_Timeout_EntityFramework = "A timeout error occured. Please increase the timeout globally: ctx.Database.CommandTimeout = 60; or BulkOperationManager.BulkOperationBuilder = operation => operation.BatchTimeout = 60; or by operation: db.BulkSaveChanges(operation => operation.BatchTimeout = 60);";
        public const string SqlServer_Error_Timeout = "A timeout error occured. Please increase the timeout globally: BulkOperationManager.BulkOperationBuilder = operation => operation.BatchTimeout = 60; or by operation: bulkOperation.BatchTimeout = 60;";
        public const string DbBulkOperationConcurrencyException = "A concurrency exception has occured. Entities may have been modified or deleted since entities were loaded.";
        /// <summary>
        /// {0} receives the unmapped source members. The destination text that follows takes the
        /// unmapped columns the same way, and each applies only when its Validate option is
        /// enabled.
        /// </summary>
        public const string Validator_ValidateAllSourceMapped = "One or more member(s) from the source has not been mapped to the destination: '{0}'. When ValidateAllSourceMapped option is enabled, all members from the source must be mapped.";
        public const string Validator_ValidateAllDestinationMapped = "One or more column(s) from the destination has not been mapped to the source: '{0}'. When ValidateAllDestinationMapped option is enabled, all columns from the destination must be mapped.";
    }
}
