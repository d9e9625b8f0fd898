using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.Linq.Mapping;
using System.Diagnostics;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Text;

namespace GarbeNia
{
    public partial class BulkOperation : IDisposable
    {
        #region Constructor

        /// <summary>Initializes a new instance of the BulkOperation class.</summary>
        /// <remarks>
        /// By default, settings from the property BulkOperationManager.BulkOperationBuilder are applied. If this property is not null, the
        /// function will be executed.<br />
        /// </remarks>
        public BulkOperation()
        {
            // The global builder runs on every new instance, after field initializers have run. It
            // therefore sees defaults such as CombineMaxCommandSetting and TemporaryTableMinRecord and can
            // replace them. An exception thrown by the builder makes construction fail.
            if (BulkOperationManager.BulkOperationBuilder != null)
                BulkOperationManager.BulkOperationBuilder(this);
        }

        /// <summary>Initializes a new instance of the BulkOperation class by using the specified connection.</summary>
        /// <param name="connection">The connection to the database.</param>
        /// <remarks>
        /// By default, settings from the property BulkOperationManager.BulkOperationBuilder are applied. If this property is not null, the
        /// function will be executed.<br />
        /// </remarks>
        public BulkOperation(DbConnection connection)
        {
            // The builder runs before the connection is stored. A connection it assigns is
            // overwritten by the constructor argument.
            if (BulkOperationManager.BulkOperationBuilder != null)
                BulkOperationManager.BulkOperationBuilder(this);

            // The argument always wins, even when it is null.
            Connection2 = connection;
        }

        #region Option

        private InternalOptions internalOptions = new InternalOptions();

        #endregion

        #endregion

        /// <summary>Releases all resources used by the current instance of the BulkOperation class.</summary>
        public void Dispose()
        {
            // Only the source data reference is dropped. Dispose does not close or dispose the
            // connection or the transaction held by this instance.
            RawDataSource = null;
        }

        #region SourceTable, DestinationTable, & TemporaryTable Name

        /// <summary>
        /// The base class throws. Any type used to build a source query must override this.
        /// </summary>
        internal virtual IQueryable BuildSourceQuery(BulkDataContext context)
        {
            throw new Exception("Not implemented");
        }

        /// <summary>
        /// This also throws unless overridden, so the select command can only be built by a derived
        /// type.
        /// </summary>
        internal virtual DbCommand BuildSelectCommand(BulkDataContext context, Type[] sourceEntityType, LambdaExpression queryExpression)
        {
            throw new Exception("Not implemented");
        }
#endregion
        #region StopwatchForSqlExecutingTime
        /// <summary>Gets or sets a value indicating Use Stopwatch To Track SQL Executing Time.</summary>
        public bool UseStopwatchForSqlExecutingTime { get { return IsTimed; } set { IsTimed = value; } }

        /// <summary>Gets or sets the Stopwatch to use to track SQL Executing Time.</summary>
        public Stopwatch StopwatchForSqlExecutingTime { get { return ExecutionTimer; } set { ExecutionTimer = value; } }
        #endregion

        #region Log
        /// <summary>Gets or sets an Action to log information to as the BulkOperation is executing.</summary>
        public Action<string> Log { get { return DebugWriter; } set { DebugWriter = value; } }

        /// <summary>Gets or sets a StringBuilder to log information to as the BulkOperation is executing.</summary>
        public StringBuilder LogDump { get { return _LogDump; } set { _LogDump = value; } }

        /// <summary>Gets or sets a value indicating whether use log dump should be used.</summary>
        public bool UseLogDump { get { return CaptureSql; } set { CaptureSql = value; } }

        /// <summary>Occurs when an sql command is going to be executed.</summary>
        public Action<object, StringBuilder> AddLogExecuting { get { return LogFormatter; } set { LogFormatter = value; } }
        #endregion

        #region Ignore
        /// <summary>Gets or sets a value indicating whether the update part of a merge should be ignored.</summary>
        public bool IgnoreOnMergeUpdate { get { return IgnoreOnMergeUpdateSetting; } set { IgnoreOnMergeUpdateSetting = value; } }

        /// <summary>Gets or sets a value indicating whether the insert part of a merge should be ignored.</summary>
        public bool IgnoreOnMergeInsert { get { return IgnoreOnMergeInsertSetting; } set { IgnoreOnMergeInsertSetting = value; } }
        #endregion

        #region Oracle
        /// <summary>Gets or sets a hint appended insert sql.</summary>
        public string OracleInsertTableHintSql { get { return OracleInsertTableHintSqlSetting; } set { OracleInsertTableHintSqlSetting = value; } }

        /// <summary>Gets or sets a hint appended update sql.</summary>
        public string OracleUpdateTableHintSql { get { return OracleUpdateTableHintSqlSetting; } set { OracleUpdateTableHintSqlSetting = value; } }

        /// <summary>Gets or sets a hint appended delete sql.</summary>
        public string OracleDeleteTableHintSql { get { return OracleDeleteTableHintSqlSetting; } set { OracleDeleteTableHintSqlSetting = value; } }

        /// <summary>Gets or sets a hint appended to SELECT NOT EXISTS sql.</summary>
        public string OracleSelectInsertIfNotExistsTableHintSql { get { return OracleSelectInsertIfNotExistsTableHintSqlSetting; } set { OracleSelectInsertIfNotExistsTableHintSqlSetting = value; } }

        /// <summary>Gets or sets a hint appended merge insert sql.</summary>
        public string OracleMergeInsertTableHintSql { get { return OracleMergeInsertTableHintSqlSetting; } set { OracleMergeInsertTableHintSqlSetting = value; } }

        /// <summary>Gets or sets a hint appended merge update sql.</summary>
        public string OracleMergeUpdateTableHintSql { get { return OracleMergeUpdateTableHintSqlSetting; } set { OracleMergeUpdateTableHintSqlSetting = value; } }

        /// <summary>Gets or sets GLOBAL_SEQU_PK_NAME the global sequence index in table.</summary>
        public bool UseOracleGlobalSequenceIndexTable { get { return UseOracleGlobalSequenceIndexTableSetting; } set { UseOracleGlobalSequenceIndexTableSetting = value; } }
        #endregion

        #region SQL Query
        /// <summary>Gets or sets the filter formula applied to the staging table on merge.</summary>
        public string MergeStagingTableFilterFormula { get { return MergeStagingTableFilterFormulaSetting; } set { MergeStagingTableFilterFormulaSetting = value; } }

        /// <summary>Gets or sets the filter formula applied to the staging table on insert.</summary>
        public string InsertStagingTableFilterFormula { get { return InsertStagingTableFilterFormulaSetting; } set { InsertStagingTableFilterFormulaSetting = value; } }

        /// <summary>Gets or sets the filter formula applied to the staging table on update.</summary>
        public string UpdateStagingTableFilterFormula { get { return UpdateStagingTableFilterFormulaSetting; } set { UpdateStagingTableFilterFormulaSetting = value; } }

        /// <summary>Gets or sets the filter formula applied to the staging table on delete.</summary>
        public string DeleteStagingTableFilterFormula { get { return DeleteStagingTableFilterFormulaSetting; } set { DeleteStagingTableFilterFormulaSetting = value; } }

        /// <summary>Gets or sets the filter formula applied to the destination table on the delete part of a synchronize.</summary>
        public string SynchronizeDeleteDestinationTableFilterFormula { get { return SynchronizeDeleteDestinationTableFilterFormulaSetting; } set { SynchronizeDeleteDestinationTableFilterFormulaSetting = value; } }

        /// <summary>Gets or sets the soft delete formula used by synchronize.</summary>
        public string SynchronizeSoftDeleteFormula { get { return SynchronizeSoftDeleteFormulaSetting; } set { SynchronizeSoftDeleteFormulaSetting = value; } }

        /// <summary>Gets or sets the buffer size of the internal lo Stream.</summary>
        public int StreamSize { get { return _StreamSize; } set { _StreamSize = value; } }

        /// <summary>Gets or sets the error mode. Controls how BulkException should be thrown.</summary>
        public ErrorModeType ErrorMode { get { return _ErrorMode; } set { _ErrorMode = value; } }

        /// <summary>Gets or sets all errors found that should be thrown after the operation is done.</summary>
        /// <value>To have errors populate in this property, you must set the property ErrorMode.</value>
        public List<BulkOperationError> Errors { get { return _Errors; } set { _Errors = value; } }

        /// <summary>Gets or sets an Action executed while the operation, Delete, Insert, Merge, Synchronize or Update, is executing.</summary>
        public Action<BulkOperation> BulkOperationExecuting { get { return BulkOperationExecutingSetting; } set { BulkOperationExecutingSetting = value; } }

        /// <summary>Gets or sets an Action executed once the operation is done, Delete, Insert, Merge, Synchronize or Update.</summary>
        public Action<BulkOperation> BulkOperationExecuted { get { return BulkOperationExecutedSetting; } set { BulkOperationExecutedSetting = value; } }

        /// <summary>Gets or sets an Action executed once the operation started by the method DeleteFromQuery() has been executed.</summary>
        public Action<BulkOperation> DeleteFromQueryExecuted { get { return DeleteFromQueryExecutedSetting; } set { DeleteFromQueryExecutedSetting = value; } }

        /// <summary>Gets or sets the insert not matched and clause.</summary>
        /// <value>A sql boolean formula for WHEN NOT MATCHED AND predicate THEN (insert or ignore).</value>
        public string InsertNotMatchedAndFormula { get { return InsertNotMatchedAndFormulaSetting; } set { InsertNotMatchedAndFormulaSetting = value; } }

        /// <summary>Gets or sets the merge insert not matched and clause.</summary>
        /// <value>A sql boolean formula for WHEN NOT MATCHED AND predicate THEN (insert or ignore).</value>
        public string MergeNotMatchedAndFormula { get { return MergeNotMatchedAndFormulaSetting; } set { MergeNotMatchedAndFormulaSetting = value; } }

        /// <summary>Gets or sets the synchronize insert not matched and clause.</summary>
        /// <value>A sql boolean formula for WHEN NOT MATCHED AND predicate THEN (insert or ignore).</value>
        public string SynchronizeNotMatchedAndFormula { get { return SynchronizeNotMatchedAndFormulaSetting; } set { SynchronizeNotMatchedAndFormulaSetting = value; } }

        /// <summary>Gets or sets the merge update matched and clause.</summary>
        /// <value>A sql boolean formula for WHEN MATCHED AND predicate THEN (update or ignore).</value>
        public string MergeMatchedAndFormula { get { return MergeMatchedAndFormulaSetting; } set { MergeMatchedAndFormulaSetting = value; } }

        /// <summary>Gets or sets the synchronize update matched and clause.</summary>
        /// <value>A sql boolean formula for WHEN MATCHED AND predicate THEN (update or ignore).</value>
        public string SynchronizeMatchedAndFormula { get { return SynchronizeMatchedAndFormulaSetting; } set { SynchronizeMatchedAndFormulaSetting = value; } }

        /// <summary>Gets or sets the bulk update and clause.</summary>
        /// <value>A sql boolean formula for WHEN MATCHED AND predicate THEN (update or ignore).</value>
        public string UpdateMatchedAndFormula { get { return UpdateMatchedAndFormulaSetting; } set { UpdateMatchedAndFormulaSetting = value; } }

        /// <summary>Gets or sets the delete and clause.</summary>
        /// <value>A sql boolean formula that will be apply to a clause WHERE to limit the match</value>
        public string DeleteMatchedAndFormula { get { return DeleteMatchedAndFormulaSetting; } set { DeleteMatchedAndFormulaSetting = value; } }

        /// <summary>Gets or sets the update primary key and clause.</summary>
        /// <value>A sql boolean formula that will be apply to a clause WHERE to limit the match</value>
        public string UpdatePrimaryKeyAndFormula { get { return UpdatePrimaryKeyAndFormulaSetting; } set { UpdatePrimaryKeyAndFormulaSetting = value; } }

        /// <summary>Gets or sets the merge primary key and clause.</summary>
        /// <value>A sql boolean formula that will be apply to a clause WHERE to limit the match</value>
        public string MergePrimaryKeyAndFormula { get { return MergePrimaryKeyAndFormulaSetting; } set { MergePrimaryKeyAndFormulaSetting = value; } }

        /// <summary>Gets or sets the insert primary key and clause.</summary>
        /// <value>A sql boolean formula that will be apply to limit the match.</value>
        public string InsertPrimaryKeyAndFormula { get { return InsertPrimaryKeyAndFormulaSetting; } set { InsertPrimaryKeyAndFormulaSetting = value; } }

        /// <summary>Gets or sets the delete primary key and clause.</summary>
        /// <value> A sql boolean formula that will be apply to a clause WHERE to limit the match.</value>
        public string DeletePrimaryKeyAndFormula { get { return DeletePrimaryKeyAndFormulaSetting; } set { DeletePrimaryKeyAndFormulaSetting = value; } }

        /// <summary>Gets or sets the synchronize delete primary key and clause.</summary>
        /// <value>A sql boolean formula that will be apply to a clause WHERE to limit the match</value>
        public string SynchronizePrimaryKeyAndFormulaDelete { get { return SynchronizePrimaryKeyAndFormulaDeleteSetting; } set { SynchronizePrimaryKeyAndFormulaDeleteSetting = value; } }

        /// <summary>Gets or sets the synchronize merge primary key and clause.</summary>
        /// <value>A sql boolean formula that will be apply to a clause WHERE to limit the match</value>
        public string SynchronizePrimaryKeyAndFormulaMerge { get { return SynchronizePrimaryKeyAndFormulaMergeSetting; } set { SynchronizePrimaryKeyAndFormulaMergeSetting = value; } }
        #endregion

        #region StreamSize

        /// <summary>Gets or sets the and clause for primary key.</summary>
        /// <value>A sql boolean formula that will be apply to a clause WHERE to limit the match</value>
        public string ColumnSynchronizeDeleteKeySubsetFormula { get { return ColumnSynchronizeDeleteKeySubsetFormulaSetting; } set { ColumnSynchronizeDeleteKeySubsetFormulaSetting = value; } }
        #endregion

        #region BulkInsertBatching
        /// <summary>Gets or sets a value indicating whether the output should be selected.</summary>
        public bool ForceSelectOutput { get { return ForceSelectRequested; } set { ForceSelectRequested = value; } }

        /// <summary>Gets or sets the number of batches handled by each parallel task.</summary>
        public int ParallelBatchByTask { get { return ParallelBatchTaskValue; } set { ParallelBatchTaskValue = value; } }

        /// <summary>Gets or sets the minimal number of batches before parallel execution is used.</summary>
        public int ParallelMinBatch { get { return ParallelMinBatchValue; } set { ParallelMinBatchValue = value; } }

        /// <summary>Gets or sets the minimal number of records before parallel execution is used.</summary>
        public int ParallelMinRecord { get { return ParallelMinRecordValue; } set { ParallelMinRecordValue = value; } }

        /// <summary>Gets or sets a value indicating whether bulk insert record should be split.</summary>
        public bool UseParallel { get { return UseParallelSetting; } set { UseParallelSetting = value; } }

        /// <summary>
        /// Defaults to one batch per parallel task. It is exposed as ParallelBatchByTask and can be
        /// changed by the builder or the caller.
        /// </summary>
        internal int ParallelBatchTaskValue = 1;
        #endregion

        #region SQlQuery
        /// <summary>Gets or sets a value indicating whether identity keys are not checked for duplicate entries.</summary>
        public bool AllowDuplicateKeys { get { return AllowDuplicateKeysSetting; } set { AllowDuplicateKeysSetting = value; } }

        /// <summary>Gets or sets a value indicating whether Allow Update Primary Keys.</summary>
        public bool AllowUpdatePrimaryKeys { get { return AllowUpdatePrimaryKeysSetting; } set { AllowUpdatePrimaryKeysSetting = value; } }
        #endregion

        #region Bulk Operation

        /// <summary>
        /// Initial batch size for each instance. The global builder runs after this and may change
        /// it.
        /// </summary>
        internal int CombineMaxCommandSetting = 25;
        internal bool AutoMapOutputDirectionSetting = true;
        internal bool AllowConcurrencySetting = true;
        /// <summary>
        /// No default value resolution is applied unless the builder or caller sets one.
        /// </summary>
        internal DefaultValueResolutionType defaultResolution = DefaultValueResolutionType.None;
        #endregion

        #region BulkInsert

        /// <summary>Gets or sets a value indicating whether Insert Or Ignore should use a If Not Exist statement for detecting new rows.</summary>
        public bool InsertIfNotExists { get { return InsertIfNotExistsSetting; } set { InsertIfNotExistsSetting = value; } }
        #endregion

        #region Bulk Operation

        /// <summary>
        /// Created per instance so that RowsAffected can read and write through it right away.
        /// Assigning ResultInfo replaces this object, and RowsAffected then follows the new one.
        /// Assigning null makes RowsAffected throw NullReferenceException.
        /// </summary>
        internal ResultInfo ResultInfoValue = new ResultInfo();

        /// <summary>Gets or sets the number of rows affected by the current operation.</summary>
        public int RowsAffected { get { return ResultInfoValue.RowsAffected; } set { ResultInfoValue.RowsAffected = value; } }

        /// <summary>Indicate if the rows affected should be hold by the local instance.</summary>
        public bool UseRowsAffected { get { return UseRowsAffectedSetting; } set { UseRowsAffectedSetting = value; } }

        /// <summary>Gets or sets a disable the check primary key null.</summary>
        public bool DisablePrimaryKeyNullCheck { get { return DisablePrimaryKeyNullCheckSetting; } set { DisablePrimaryKeyNullCheckSetting = value; } }


        /// <summary>Gets or sets the database provider used to connect to the database.</summary>
        public ProviderType Provider { get { return Provider2; } set { Provider2 = value; } }

        /// <summary>Gets or sets custom assembly used to find database provider.</summary>
        public Assembly ProviderAssembly { get { return _ProviderAssembly; } set { _ProviderAssembly = value; } }

        /// <summary>Gets or sets the resolution type.</summary>
        public ResolutionType Resolution { get { return _Resolution; } set { _Resolution = value; } }

        /// <summary>Gets or sets a value indicating if the BulkOperation should force Trigger resolution.</summary>
        /// <remarks>When not set, the property BulkOperationManager.ForceTriggerResolution is used.<br /></remarks>
        public bool ForceTriggerResolution { get { return ForceSync ?? BulkOperationManager.ForceTriggerResolution; } set { ForceSync = value; } }

        /// <summary>Gets or sets a value indicating whether the cache for Information Schema is disabled.</summary>
        public bool DisableInformationSchemaCache { get { return DisableInformationSchemaCacheSetting; } set { DisableInformationSchemaCacheSetting = value; } }

        /// <summary>Gets or sets information about the current operation.</summary>
        public ResultInfo ResultInfo { get { return ResultInfoValue; } set { ResultInfoValue = value; } }

        /// <summary>Gets or sets a value indicating whether validate no duplicate key.</summary>
        public bool ValidateNoDuplicateKey { get { return ValidateNoDuplicateKeySetting; } set { ValidateNoDuplicateKeySetting = value; } }

        /// <summary>Disable added Clustered Index on temporary table.</summary>
        public bool DisableTemporaryTableClusteredIndex { get { return DisableTemporaryTableClusteredIndexSetting; } set { DisableTemporaryTableClusteredIndexSetting = value; } }
        #endregion

        #region Bulk Operation
        /// <summary>Gets or sets an append sql on creation of the temporary table.</summary>
        /// <remarks>This is used when you want to add specific sql on creation of the temporary table. <example>TemporaryTableAppendSql = " on [default]"</example>.</remarks>
        public string TemporaryTableAppendSql { get { return TemporaryTableAppendSqlSetting; } set { TemporaryTableAppendSqlSetting = value; } }

        /// <summary>Gets or sets a disable sql bulk copy direct.</summary>
        public bool DisableSqlBulkCopyDirect { get { return DisableSqlBulkCopyDirectSetting; } set { DisableSqlBulkCopyDirectSetting = value; } }

        /// <summary>Indicate if the UPDATED/INSERTED result virtual table should be fill with data coming from the destination table.</summary>
        public bool ForceOutputFromUnmodifiedRow { get { return ForceOutputFromUnmodifiedRowSetting; } set { ForceOutputFromUnmodifiedRowSetting = value; } }
        #endregion
        #region SQlQuery
        /// <summary>Gets or sets the truncate the temporary table before insert new data.</summary>
        public bool? AutoTruncate { get { return AutoTruncateSetting; } set { AutoTruncateSetting = value; } }

        /// <summary>Gets or sets a value indicating whether SQL operations should not be executed for loading EntityMap or a ObjectDataReader.</summary>
        public bool IsReadOnly { get { return IsReadOnlySetting; } set { IsReadOnlySetting = value; } }

        /// <summary>Gets or sets a value indicating whether check contraint should be disabled when inserting into destination table  (SQL Server Only).</summary>
        public bool IsCheckConstraintOnInsertDisabled { get { return IsCheckConstraintOnInsertDisabledSetting; } set { IsCheckConstraintOnInsertDisabledSetting = value; } }

        /// <summary>Gets or sets a value indicating SqlBulkCopyOptions pass to the SQLBulkCopy.</summary>
        public int? SqlBulkCopyOptions { get { return SqlBulkCopyOptionsSetting; } set { SqlBulkCopyOptionsSetting = value; } }
        #endregion

        #region BulkMerge

        /// <summary>Gets or sets a value indicating whether Ignore Identity from insert or update on merge.</summary>
        public bool MergeKeepIdentity { get { return MergeKeepIdentitySetting; } set { MergeKeepIdentitySetting = value; } }
        #endregion

        #region BulkSynchronize

        /// <summary>Gets or sets a value indicating whether Ignore Identity from insert or update on synchronize.</summary>
        public bool SynchronizeKeepidentity { get { return SynchronizeKeepidentitySetting; } set { SynchronizeKeepidentitySetting = value; } }
        #endregion

        #region BulkInsert

        /// <summary>Gets or sets a value indicating whether Ignore Identity from insert operation.</summary>
        public bool InsertKeepIdentity { get { return InsertKeepIdentitySetting; } set { InsertKeepIdentitySetting = value; } }
        #endregion

        #region BulkOperation

        /// <summary>Gets or sets a value indicating whether operation has a ColumnAttribute Encrypted</summary>
        public bool HasColumnEncrypted { get { return HasColumnEncryptedSetting; } set { HasColumnEncryptedSetting = value; } }

        /// <summary>[ColumnEncrypted] Gets or sets a value indicating whether temporary table should be create on tempdb.</summary>
        public bool UseTempDbForColumnEncrypted { get { return UseTempDbForColumnEncryptedSetting; } set { UseTempDbForColumnEncryptedSetting = value; } }
        #endregion

        #region BulkSynchronize

        /// <summary>Gets or sets a value indicating whether only rows that exist in the destination table should participate in the comparison.</summary>
        public bool SynchronizeOnlyDelete { get { return SynchronizeOnlyDeleteSetting; } set { SynchronizeOnlyDeleteSetting = value; } }

        /// <summary>Gets or sets a value indicating whether Ignore All Update which disable the Update of existing data on the destination table.</summary>
        public bool SynchronizeIgnoreUpdate { get { return SynchronizeIgnoreUpdateSetting; } set { SynchronizeIgnoreUpdateSetting = value; } }

        /// <summary>Gets or sets a value indicating whether Ignore All Insert which disable the Insert of missing data on the destination table.</summary>
        public bool SynchronizeIgnoreInsert { get { return SynchronizeIgnoreInsertSetting; } set { SynchronizeIgnoreInsertSetting = value; } }
        #endregion

        #region SQlQuery
        /// <summary>Gets or sets a SQl query Hint WITH hint_id.</summary>
        public string QueryHint { get { return QueryHintSetting; } set { QueryHintSetting = value; } }
        #endregion

        #region BatchingByTable

        /// <summary>Gets or sets the number of temporary table for mass insert.</summary>
        public int TemporaryTableBatchByTable { get { return TemporaryTableBatchByTableSetting; } set { TemporaryTableBatchByTableSetting = value; } }
        #endregion

        #region BatchingBySize

        /// <summary>Gets or sets the batching insert size of temporary table minimum records.</summary>
        public int TemporaryTableInsertBatchSize { get { return TemporaryTableInsertBatchSizeSetting; } set { TemporaryTableInsertBatchSizeSetting = value; } }
        #endregion

        #region Insert
        /// <summary>
        /// Initial value of TemporaryTableMinRecord. It can be replaced by the builder or through
        /// the public property.
        /// </summary>
        internal int temporaryTableMinRecord = 11;
        /// <summary>
        /// The temporary table is locked by default. Set TemporaryTableUseTableLock to false to
        /// change this.
        /// </summary>
        internal bool temporaryTableUseTableLockValue = true;

        /// <summary>Gets or sets the minimal number of record before the use a temporary table for mass insert.</summary>
        public int TemporaryTableMinRecord { get { return temporaryTableMinRecord; } set { temporaryTableMinRecord = value; } }

        /// <summary>Gets or sets a value indicating whether TemporaryTableLock should be used.</summary>
        public bool TemporaryTableUseTableLock { get { return temporaryTableUseTableLockValue; } set { temporaryTableUseTableLockValue = value; } }
        #endregion

        #region BulkDelete
        /// <summary>Gets or sets a value indicating whether UseTableLock should be use on the destination table.</summary>
        public bool UseTableLock { get { return UseTableLockSetting; } set { UseTableLockSetting = value; } }

        /// <summary>Gets or sets a Hint on for example: UPDATE sbo.Table [Hint value HERE] SET...</summary>
        public string TableHintSql { get { return TableHintSqlSetting; } set { TableHintSqlSetting = value; } }
        #endregion

        #region Bulk Operations

        /// <summary>Gets or sets the database or schema where the temporary table should be created.</summary>
        public string TemporaryTableSchemaName { get { return TemporaryTableSchemaNameSetting; } set { TemporaryTableSchemaNameSetting = value; } }

        /// <summary>
        /// Starts as an empty list rather than null, so mappings can be added without a null check.
        /// </summary>
        internal List<ColumnMapping> ColumnMappingsSetting = new List<ColumnMapping>();

        /// <summary>Gets or sets a value indicating whether permanent table should be use.</summary>
        public bool UsePermanentTable { get { return UsePermanentTableSetting; } set { UsePermanentTableSetting = value; } }

        /// <summary>Gets or sets a value indicating whether TemporaryTableUseSameName should be use.</summary>
        public bool TemporaryTableUseSameName { get { return TemporaryTableUseSameNameSetting; } set { TemporaryTableUseSameNameSetting = value; } }

        /// <summary>Gets or sets the name of the temporary table for mass insert.</summary>
        public string TemporaryTableName { get { return TemporaryTableNameSetting; } set { TemporaryTableNameSetting = value; } }

        /// <summary>Gets the real name of the current temporary table.</summary>
        public string ResolvedTemporaryTableName
        {
            // With UseParallel off, the stored name is returned directly. With UseParallel on,
            // reading it throws unless UnsafeMode is set.
            get
            {
                // This check only returns early. A null or empty name with UseParallel off still
                // falls through to the final return, which yields the same value rather than
                // throwing.
                if (!UseParallel && !string.IsNullOrEmpty(EncodingName))
                    return EncodingName;

                // This is the only path that throws. With UseParallel and UnsafeMode both set, the
                // stored name is returned unchanged.
                if (UseParallel && !UnsafeMode)
                    throw new Exception("Oops! ResolvedTemporaryTableName cannot be accessed when UseParallel is enabled without UnsafeMode. Either disable UseParallel or enable UnsafeMode to continue.");

                return EncodingName;
            }
        }

        /// <summary>Gets or sets a value indicating whether the temporary table has to be create or not.</summary>
        public bool TemporaryTableCreate { get { return TemporaryTableCreateSetting; } set { TemporaryTableCreateSetting = value; } }


        /// <summary>Gets or sets a value indicating whether TemporaryTable should create and dropped at the end of bulk operation.</summary>
        /// <value>Setting it sets both the creation and the drop of the temporary table.</value>
        public bool TemporaryTableCreateAndDrop { get { return TemporaryTableCreateSetting && UseCompression; } set { TemporaryTableCreateSetting = value; UseCompression = value; } }

        /// <summary>Gets or sets a value indicating whether drop table while done.</summary>
        public bool TemporaryTablePersist { get { return TemporaryTablePersistSetting; } set { TemporaryTablePersistSetting = value; } }

        /// <summary>Gets or sets a value indicating whether in memory.</summary>
        public bool TemporaryTableIsMemory { get { return TemporaryTableIsMemorySetting; } set { TemporaryTableIsMemorySetting = value; } }
        #endregion

        #region Bulk Operations

        /// <summary>
        /// Internal transactions are on by default. UseInternalTransaction reads and writes this
        /// field directly.
        /// </summary>
        internal bool UseInternalTransactionValue = true;

        /// <summary>Gets or sets a value indicating whether use internal uses the specific transaction.</summary>
        public bool UseInternalTransaction { get { return UseInternalTransactionValue; } set { UseInternalTransactionValue = value; } }

        /// <summary>Gets or sets the DbTransaction to use.</summary>
        public DbTransaction Transaction { get { return _Transaction; } set { _Transaction = value; } }

        /// <summary>Gets or sets which transaction mode to use.</summary>
        public InternalTransactionType InternalTransaction { get { return TransactionMode; } set { TransactionMode = value; } }

        /// <summary>Gets or sets the isolation level of the SqlTransaction to use.</summary>
        public IsolationLevel? TransactionIsolationLevel { get { return IsolationLevel; } set { IsolationLevel = value; } }

        /// <summary>Gets or sets the number of retries after a failure.</summary>
        public int RetryCount { get { return RetryCountSetting; } set { RetryCountSetting = value; } }

        /// <summary>Gets or sets the interval between each retry after a failure.</summary>
        public TimeSpan RetryInterval { get { return _RetryInterval; } set { _RetryInterval = value; } }

        /// <summary>
        /// A ConcurrentBag allows audit entries to be added from several threads without external
        /// locking. It starts empty for each instance.
        /// </summary>
        internal ConcurrentBag<AuditEntry> AuditBag = new ConcurrentBag<AuditEntry>();
        /// <summary>
        /// Holds the column collections that RemoveEntry edits. It is created per instance, so
        /// separate operations do not share column state.
        /// </summary>
        internal BulkMappingState Context = new BulkMappingState();
        #endregion

        #region BulkOperation

        /// <summary>Gets or sets a value indicating whether unsafe access, such as reading ResolvedTemporaryTableName while UseParallel is enabled, is allowed.</summary>
        public bool UnsafeMode { get { return UnsafeModeSetting; } set { UnsafeModeSetting = value; } }



        /// <summary>Gets or sets a value indicating whether validate if all source column is mapped, if not exception sent.</summary>
        public bool ValidateAllSourceMapped { get { return ValidateAllSourceMappedSetting; } set { ValidateAllSourceMappedSetting = value; } }

        /// <summary>Gets or sets a value indicating whether validate if all destination column are mapped, if not exception send.</summary>
        public bool ValidateAllDestinationMapped { get { return ValidateAllDestinationMappedSetting; } set { ValidateAllDestinationMappedSetting = value; } }
        #endregion

        #region Invoke

        /// <summary>
        /// Each Invoke method forwards to the matching public operation and adds no logic of its
        /// own.
        /// </summary>
        private void InvokeBulkDelete()
        {
            BulkDelete();
        }

        private void InvokeBulkInsert()
        {
            BulkInsert();
        }

        private void InvokeBulkMerge()
        {
            BulkMerge();
        }

        private void InvokeBulkSynchronize()
        {
            BulkSynchronize();
        }

        private void InvokeBulkUpdate()
        {
            BulkUpdate();
        }
        #endregion

        #region Column

        /// <summary>
        /// Removes a column from every collection in Context that tracks it, so later steps no
        /// longer see it.
        /// </summary>
        private void RemoveEntry(BulkColumnInfo column)
        {
            Context.Chunks.Remove(column);
            Context.Triggers.Remove(column);

            // Only ParentTables is guarded by Contains. Chunks and Triggers are removed from
            // without a check.
            if (Context.ParentTables.Contains(column))
                Context.ParentTables.Remove(column);
        }

        /// <summary>
        /// Decides whether a column takes part in the SET list of an update, merge or synchronize.
        /// It returns false only when the column is flagged to be skipped for the current
        /// ActionType, is not IsIgnored, and is not an identity column in the schema. Every other
        /// case returns true.
        /// </summary>
        private bool ShouldUpdateColumn(BulkColumnInfo column)
        {
            bool isIgnoredForAction = false;

            // Each action type checks its own column flag or its own mapping flag. When Mapping is
            // null, only the column flag counts. Insert, Delete and any other action type match no
            // branch, so the flag stays false and the method returns true.
            if (ActionType == BulkOperationActionType.Update && (column.SkipOnDelete || (column.Mapping != null && column.Mapping.IgnoreOnUpdate)))
                isIgnoredForAction = true;
            else if (ActionType == BulkOperationActionType.Merge && (column.IsUnique || (column.Mapping != null && column.Mapping.IgnoreOnMergeUpdate)))
                isIgnoredForAction = true;
            else if (ActionType == BulkOperationActionType.Synchronize && (column.IsForeignKey || (column.Mapping != null && column.Mapping.IgnoreOnSynchronizeUpdate)))
                isIgnoredForAction = true;

            // A flagged column is kept only if its schema column exists and is marked IsIdentity.
            // A null SchemaColumn counts as not identity, so the column is dropped. A column that
            // is already IsIgnored skips this test and falls through to true.
            if (isIgnoredForAction && !column.IsIgnored)
                return column.SchemaColumn != null && column.SchemaColumn.IsIdentity;

            // Reached when the action does not flag the column, or when the column is already
            // IsIgnored.
            return true;
        }

        /// <summary>
        /// Mirrors ShouldUpdateColumn for the INSERT part of an insert, merge or synchronize. Each
        /// action has its own column flag and mapping flag. It returns false only for a flagged
        /// column that is neither IsIgnored nor an identity column.
        /// </summary>
        private bool ShouldInsertColumn(BulkColumnInfo column)
        {
            bool isIgnoredForAction = false;

            // With a null Mapping, only the column flag for the current action is checked. Action
            // types other than Insert, Merge and Synchronize never set the flag.
            if (ActionType == BulkOperationActionType.Insert && (column.SkipOnUpdate || (column.Mapping != null && column.Mapping.IgnoreOnInsert)))
                isIgnoredForAction = true;
            else if (ActionType == BulkOperationActionType.Merge && (column.IsReadOnly || (column.Mapping != null && column.Mapping.IgnoreOnMergeInsert)))
                isIgnoredForAction = true;
            else if (ActionType == BulkOperationActionType.Synchronize && (column.IsIndexed || (column.Mapping != null && column.Mapping.IgnoreOnSynchronizeInsert)))
                isIgnoredForAction = true;

            // The same identity rule as for updates applies: a flagged column with no
            // SchemaColumn, or with a non-identity SchemaColumn, is excluded.
            if (isIgnoredForAction && !column.IsIgnored)
                return column.SchemaColumn != null && column.SchemaColumn.IsIdentity;

            // Unflagged columns, and flagged columns already marked IsIgnored, are always
            // inserted.
            return true;
        }
        #endregion
    }

}
