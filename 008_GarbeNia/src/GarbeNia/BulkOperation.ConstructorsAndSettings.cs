using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Diagnostics;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using GarbeNia.Internal.InformationSchema;
namespace GarbeNia
{
    public partial class BulkOperation : IDisposable
    {
        #region Constructor
        public BulkOperation()
        {
            // The optional global builder hook is applied to every new instance before any
            // constructor-specific value is assigned.
            if (BulkOperationManager.BulkOperationBuilder != null)
                BulkOperationManager.BulkOperationBuilder(this);
        }
        public BulkOperation(DbConnection connection)
        {
            // In this overload the builder runs before Connection2 is assigned, so the hook sees
            // the instance without the caller's connection.
            if (BulkOperationManager.BulkOperationBuilder != null)
                BulkOperationManager.BulkOperationBuilder(this);

            // Assigned after the builder, so the connection passed in replaces any connection the
            // builder may have set.
            Connection2 = connection;
        }
        #endregion

        #region BulkDelete
        /// <summary>
        /// Gets or sets the include junction table mode.
        /// </summary>
        /// <value>
        /// The include junction table mode.
        /// </value>
        public bool IncludeJunctionTable { get { return IsTrimmed; } set { IsTrimmed = value; } }
        #endregion



        #region BulkInsert
        /// <summary>
        /// Gets or sets if unmodified prorpeties value are inserted or force to default value.
        /// </summary>
        /// <value>
        /// True will insert the value. False will insert `DEFAULT` value.
        /// </value>
        public bool? ForceUpdateUnmodifiedValues { get { return ForceRecreate; } set { ForceRecreate = value; } }
        #endregion


        #region BulkMerge
        /// <summary>
        /// Gets or sets a value indicating whether to ignore the column on the update part of the merge.
        /// </summary>
        public bool IgnoreOnMergeUpdate { get { return IsQuoted; } set { IsQuoted = value; } }

        /// <summary>
        /// Gets or sets a value indicating whether to ignore the column on the insert part of the merge.
        /// </summary>
        public bool IgnoreOnMergeInsert { get { return IsTrimmedNames; } set { IsTrimmedNames = value; } }
        #endregion


        #region BulkOperation


        /// <summary>
        /// Gets or sets the type of the entities used in the bulk operation.
        /// </summary>
        /// <value>
        /// The type of the entities used in the bulk operation.
        /// </value>
        public Type EntityType { get { return targetType; } set { targetType = value; } }

        /// <summary>
        /// Gets or sets a value indicating whether to [skip propagation and accept changes].
        /// </summary>
        /// <value>
        /// <c>true</c> if [skip propagation and accept changes]; otherwise, <c>false</c>.
        /// </value>
        public bool SkipPropagationAndAcceptChanges { get { return IsStreamed; } set { IsStreamed = value; } }

        /// <summary>
        /// The size of each import
        /// </summary>
        public int StreamSize { get { return _StreamSize; } set { _StreamSize = value; } }

        /// <summary>
        /// The mode for handling errors that are encountered during the bulk operation.
        /// </summary>
        public ErrorModeType ErrorMode { get { return _ErrorMode; } set { _ErrorMode = value; } }

        /// <summary>
        /// The errors associated with a bulk operation if the ErrorMode is set to RecordAndContinue.
        /// </summary>
        public List<BulkOperationError> Errors { get { return _Errors; } set { _Errors = value; } }

        /// <summary>
        /// Event handler that allows access to the BulkOperation right before it begins executing
        /// </summary>
        public Action<BulkOperation> BulkOperationExecuting { get { return BeforeExecute; } set { BeforeExecute = value; } }

        /// <summary>
        /// Event handler that allows access to the BulkOperation right before it completes executing
        /// </summary>
        public Action<BulkOperation> BulkOperationExecuted { get { return AfterExecute; } set { AfterExecute = value; } }

        /// <summary>
        /// Event handler that allows access to the BulkOperation right after the delete statement query is executed. (only for DeleteFromQuery)
        /// </summary>
        public Action<BulkOperation> DeleteFromQueryExecuted { get { return OnCompleted; } set { OnCompleted = value; } }

        #endregion
        #region BulkSynchronize
        
        
        #region FilterFormula
        /// <summary>
        /// The MergeStagingTableFilterFormula
        /// </summary>
        public string MergeStagingTableFilterFormula { get { return TextValue15; } set { TextValue15 = value; } }

        /// <summary>
        /// The InsertStagingTableFilterFormula
        /// </summary>
        public string InsertStagingTableFilterFormula { get { return TextValue16; } set { TextValue16 = value; } }

        /// <summary>
        /// The UpdateStagingTableFilterFormula
        /// </summary>
        public string UpdateStagingTableFilterFormula { get { return TextValue17; } set { TextValue17 = value; } }

        /// <summary>
        /// The DeleteStagingTableFilterFormula
        /// </summary>
        public string DeleteStagingTableFilterFormula { get { return TextValue18; } set { TextValue18 = value; } }

        /// <summary>
        /// The SynchronizeDeleteDestinationTableFilterFormula
        /// </summary>
        public string SynchronizeDeleteDestinationTableFilterFormula { get { return TextValue19; } set { TextValue19 = value; } }

        /// <summary>
        /// Gets or sets the synchronize soft delete formula.
        /// </summary>
        /// <value>
        /// The synchronize soft delete formula.
        /// </value>
        public string SynchronizeSoftDeleteFormula { get { return TextValue20; } set { TextValue20 = value; } }
        #endregion
        #region AndFormula
        /// <summary>
        /// Gets or sets the insert not matched and formula.
        /// </summary>
        /// <value>
        /// The insert not matched and formula.
        /// </value>
        public string InsertNotMatchedAndFormula { get { return TextValue01; } set { TextValue01 = value; } }
        /// <summary>
        /// Gets or sets the merge not matched and formula.
        /// </summary>
        /// <value>
        /// The merge not matched and formula.
        /// </value>
        public string MergeNotMatchedAndFormula { get { return TextValue02; } set { TextValue02 = value; } }
        /// <summary>
        /// Gets or sets the synchronize not matched and formula.
        /// </summary>
        /// <value>
        /// The synchronize not matched and formula.
        /// </value>
        public string SynchronizeNotMatchedAndFormula { get { return TextValue03; } set { TextValue03 = value; } }
        /// <summary>
        /// Gets or sets the merge matched and formula.
        /// </summary>
        /// <value>
        /// The merge matched and formula.
        /// </value>
        public string MergeMatchedAndFormula { get { return TextValue04; } set { TextValue04 = value; } }
        /// <summary>
        /// Gets or sets the synchronize matched and formula.
        /// </summary>
        /// <value>
        /// The synchronize matched and formula.
        /// </value>
        public string SynchronizeMatchedAndFormula { get { return TextValue05; } set { TextValue05 = value; } }
        /// <summary>
        /// Gets or sets the update matched and formula.
        /// </summary>
        /// <value>
        /// The update matched and formula.
        /// </value>
        public string UpdateMatchedAndFormula { get { return TextValue06; } set { TextValue06 = value; } }
        /// <summary>
        /// Gets or sets the delete matched and formula.
        /// </summary>
        /// <value>
        /// The delete matched and formula.
        /// </value>
        public string DeleteMatchedAndFormula { get { return TextValue07; } set { TextValue07 = value; } }
        #endregion
        #region PrimaryKeyAndFormula
        /// <summary>
        /// Gets or sets the update primary key and formula.
        /// </summary>
        /// <value>
        /// The update primary key and formula.
        /// </value>
        public string UpdatePrimaryKeyAndFormula { get { return TextValue08; } set { TextValue08 = value; } }
        /// <summary>
        /// Gets or sets the merge primary key and formula.
        /// </summary>
        /// <value>
        /// The merge primary key and formula.
        /// </value>
        public string MergePrimaryKeyAndFormula { get { return TextValue09; } set { TextValue09 = value; } }
        /// <summary>
        /// Gets or sets the insert primary key and formula.
        /// </summary>
        /// <value>
        /// The insert primary key and formula.
        /// </value>
        public string InsertPrimaryKeyAndFormula { get { return TextValue10; } set { TextValue10 = value; } }
        /// <summary>
        /// Gets or sets the delete primary key and formula.
        /// </summary>
        /// <value>
        /// The delete primary key and formula.
        /// </value>
        public string DeletePrimaryKeyAndFormula { get { return TextValue11; } set { TextValue11 = value; } }
        /// <summary>
        /// Gets or sets the synchronize primary key and formula delete.
        /// </summary>
        /// <value>
        /// The synchronize primary key and formula delete.
        /// </value>
        public string SynchronizePrimaryKeyAndFormulaDelete { get { return TextValue12; } set { TextValue12 = value; } }
        /// <summary>
        /// Gets or sets the synchronize primary key and formula merge.
        /// </summary>
        /// <value>
        /// The synchronize primary key and formula merge.
        /// </value>
        public string SynchronizePrimaryKeyAndFormulaMerge { get { return TextValue13; } set { TextValue13 = value; } }
        #endregion
        #region ColumnSynchronizeFormula

        /// <summary>
        /// Gets or sets the subset column mapping for delete synchronize.
        /// </summary>
        /// <value>
        /// The subset column mapping for delete synchronize.
        /// </value>
        public string ColumnSynchronizeDeleteKeySubsetFormula { get { return TextValue14; } set { TextValue14 = value; } }

        #endregion





        /// <summary>
        /// The base type throws, so a call only succeeds on an instance whose type overrides this.
        /// </summary>
        internal virtual IQueryable BuildQueryable(BulkQuery i)
        {
            throw new Exception("Not implemented");
        }
        /// <summary>
        /// Same as BuildQueryable: the base type always throws, and an override has to supply the
        /// command.
        /// </summary>
        internal virtual DbCommand BuildCommand(BulkQuery i, System.Type[] a, LambdaExpression select)
        {
            throw new Exception("Not implemented");
        }


        #endregion

        #region Log
        /// <summary>
        /// Use the StopwatchForSqlExecutingTime to measure how many time SQL statements are executing.
        /// </summary>
        public bool UseStopwatchForSqlExecutingTime { get { return IsSchemaQualified; } set { IsSchemaQualified = value; } }
        /// <summary>
        /// A Stopwatch useful to measure how many time SQL statements are executing. Use UseStopwatchForSqlExecutingTime to start the time measure.
        /// </summary>
        public Stopwatch StopwatchForSqlExecutingTime { get { return SqlStopwatch; } set { SqlStopwatch = value; } }
        /// <summary>
        /// Gets or sets the log action. We can log the BulkOperations command by assigning to this Action.
        /// </summary>
        /// <value>
        /// The log action to log the BulkOperations command.
        /// </value>
        public Action<string> Log { get { return ErrorWriter; } set { ErrorWriter = value; } }

        /// <summary>
        /// Gets or sets the LogDump.
        /// </summary>
        /// <value>
        /// The LogDump.
        /// </value>
        public StringBuilder LogDump { get { return SqlBuilder; } set { SqlBuilder = value; } }

        /// <summary>
        /// Gets or sets a value indicating whether [use log dump].
        /// </summary>
        /// <value>
        /// <c>true</c> if [use log dump]; otherwise, <c>false</c>.
        /// </value>
        public bool UseLogDump { get { return IsBuffering; } set { IsBuffering = value; } }

        /// <summary>
        /// Gets or sets the add log action. (internal use)
        /// </summary>
        /// <value>
        /// The log action to log the BulkOperations command.
        /// </value>
        public Action<object, StringBuilder> AddLogExecuting { get { return CommandLogWriter; } set { CommandLogWriter = value; } }
        #endregion



        #region Oracle
        /// <summary>
        /// Gets or sets a value indicating whether [use oracle global sequence index table] in insert key not found.
        /// </summary>
        /// <value>
        /// <c>true</c> if [use oracle global sequence index table] in insert key not found is global; otherwise, <c>false</c> in insert key not found is per rows.
        /// </value>
        public bool UseOracleGlobalSequenceIndexTable { get { return IsIdentityFirst; } set { IsIdentityFirst = value; } }

        /// <summary>
        /// Gets or sets the oracle insert table hint SQL.
        /// </summary>
        /// <value>
        /// The oracle insert table hint SQL.
        /// </value>
        public string OracleInsertTableHintSql { get { return ColumnPrefix; } set { ColumnPrefix = value; } }
        /// <summary>
        /// Gets or sets the oracle select insert if not exists hint SQL.
        /// </summary>
        /// <value>
        /// The oracle select insert if not exists hint SQL.
        /// </value>
        public string OracleSelectInsertIfNotExistsTableHintSql { get { return DbSuffix; } set { DbSuffix = value; } }
        /// <summary>
        /// Gets or sets the oralce update table hint SQL.
        /// </summary>
        /// <value>
        /// The oralce update table hint SQL.
        /// </value>
        public string OracleUpdateTableHintSql { get { return ColumnSuffix; } set { ColumnSuffix = value; } }
        /// <summary>
        /// Gets or sets the oralce delete table hint SQL.
        /// </summary>
        /// <value>
        /// The oralce delete table hint SQL.
        /// </value>
        public string OracleDeleteTableHintSql { get { return DbPrefix; } set { DbPrefix = value; } }
        /// <summary>
        /// Gets or sets the oralce add hint to select merge over insert.
        /// </summary>
        /// <value>
        /// The oralce add hint to select merge over insert.
        /// </value>
        public string OracleMergeInsertTableHintSql { get { return BulkTableName; } set { BulkTableName = value; } }
        /// <summary>
        /// Gets or sets the oralce add hint to select merge over update.
        /// </summary>
        /// <value>
        /// The oralce add hint to select merge over update.
        /// </value>
        public string OracleMergeUpdateTableHintSql { get { return BulkSchemaName; } set { BulkSchemaName = value; } }
        #endregion

        #region Parallel
        /// <summary>
        /// Gets or sets the force output select.
        /// </summary>
        /// <value>
        /// The force output select.
        /// </value>
        public bool ForceSelectOutput { get { return IsMapped; } set { IsMapped = value; } }

        /// <summary>
        /// Gets or sets the parallel batch by task. (Default value is 1)
        /// </summary>
        /// <value>
        /// The batch by task.
        /// For example, set to 3 to create 3 tasks to insert, update, delete, merge and/or syncrhonize in the a table.
        /// </value>
        public int ParallelBatchByTask { get { return parallelBatchByTask; } set { parallelBatchByTask = value; } }

        /// <summary>
        /// Gets or sets the parallel min batch (may be overwrite by batch by task or ParallelBatchByTask).
        /// Used as minimum parallel batch.
        /// </summary>
        /// <value>
        /// The min batch.
        /// </value>
        public int ParallelMinBatch { get { return RowCount; } set { RowCount = value; } }

        /// <summary>
        /// Gets or sets the parallel minimum record (may be overwrite by ParallelMinBatch).
        /// Used as minimum parallel batch.
        /// </summary>
        /// <value>
        /// The parallel minimum record.
        /// </value>
        public int ParallelMinRecord { get { return ErrorCount; } set { ErrorCount = value; } }


        /// <summary>
        /// Gets or sets whether to use parallel parsing and extraction (change ParallelMode to change behavior).
        /// </summary>
        /// <value>
        /// The use paralell.
        /// </value>
        public bool UseParallel { get { return DisableMemorySource; } set { DisableMemorySource = value; } }
        #endregion
        #region ValidateNoDuplicateKey
        /// <summary>
        /// Gets or sets a value indicating whether duplicate keys are allowed.
        /// </summary>
        /// <value>
        /// The allow duplicate keys.
        /// </value>
        public bool AllowDuplicateKeys { get { return HasComputed; } set { HasComputed = value; } }


        /// <summary>
        /// Gets or sets a value indicating whether to [allow update primary keys] in BulkMerge and BulkUpdate operations.
        /// </summary>
        /// <value>
        /// <c>true</c> if [allow update primary keys]; otherwise, <c>false</c>.
        /// </value>
        public bool AllowUpdatePrimaryKeys { get { return ExcludePrimaryKeys; } set { ExcludePrimaryKeys = value; } }


        /// <summary>
        /// Enable a BulkInsert operation without identity column set only if the row primary key value is not value.
        /// </summary>
        /// <value>
        ///   <c>true</c> if [insert if not exists]; otherwise, <c>false</c>.
        /// </value>
        public bool InsertIfNotExists { get { return IsSynchronized; } set { IsSynchronized = value; } }

        /// <summary>
        /// Gets or sets a value indicating whether [DisablePrimaryKeyNullCheck] in BulkMerge for SQL Server.
        /// </summary>
        /// <value>
        ///   <c>true</c> if [DisablePrimaryKeyNullCheck]; otherwise, <c>false</c>.
        /// </value>
        public bool DisablePrimaryKeyNullCheck { get { return IsSequenced; } set { IsSequenced = value; } }
        #endregion
        #region PostgreSql
        /// <summary>
        /// Gets or sets a value indicating whether [disable SQL bulk copy direct] for SQLServer.
        /// </summary>
        /// <value>
        /// <c>true</c> if [disable SQL bulk copy direct]; otherwise, <c>false</c>.
        /// </value>
        public bool DisableSqlBulkCopyDirect { get { return IsMatched; } set { IsMatched = value; } }

        /// <summary>
        /// Gets or sets a value indicating whether to force the output from unmodified rows.
        /// </summary>
        public bool ForceOutputFromUnmodifiedRow { get { return IsTableLocked; } set { IsTableLocked = value; } }
        #endregion

        #region ProviderType
        /// <summary>
        /// The provider type to use (for connection that use DbProvider, Universal or AdoNet Native connections).
        /// </summary>
        public ProviderType Provider { get { return DatabaseProvider; } set { DatabaseProvider = value; } }

        /// <summary>
        /// The provider type to use (for connection that use DbProvider, Universal or AdoNet Native connections).
        /// </summary>
        public Assembly ProviderAssembly { get { return _Assembly; } set { _Assembly = value; } }
        #endregion

        #region Resolution
        /// <summary>
        /// Gets or sets the type of the resolution. (some forced resolution type may be overwrite by bulk operation.)
        /// </summary>
        /// <value>
        /// The type of the resolution.
        /// </value>
        public ResolutionType Resolution { get { return _ResolutionType; } set { _ResolutionType = value; } }
        #endregion

        #region Sql Server
        /// <summary>
        /// Gets or sets whether trigger are used for output.
        /// </summary>
        public bool ForceTriggerResolution
        {
            get
            {
                // A null local value means no per-instance choice was made. The global default is
                // then read on every access, so a later change to
                // BulkOperationManager.ForceTriggerResolution is still seen by this instance.
                if (UseDefaultSchema == null)
                    return BulkOperationManager.ForceTriggerResolution;
                // Once a value is set locally it always wins over the global default.
                return UseDefaultSchema.GetValueOrDefault();
            }
            // The setter takes a plain bool, so once assigned, this property cannot put the
            // instance back on the global default.
            set { UseDefaultSchema = value; }
        }

        /// <summary>
        /// Disable InformationSchema Cache. Set to false to get more accurate information schema for column informations like ColumnEncrypted.
        /// </summary>
        public bool DisableInformationSchemaCache { get { return IsUpdating; } set { IsUpdating = value; } }
        /// <summary>
        /// Contains information about the operation: row affected...
        /// </summary>
        public ResultInfo ResultInfo { get { return ResultInfoValue; } set { ResultInfoValue = value; } }

        /// <summary>
        /// The ResultInfo.RowsAffected is [internal use] only. The BulkOperation actions' return the result of the operation instead of this property.
        /// </summary>
        public int RowsAffected { get { return ResultInfoValue.RowsAffected; } set { ResultInfoValue.RowsAffected = value; } }



        /// <summary>
        /// Use SqlServer OUTPUT instead of the COUNT used by default to count the rows affected.
        /// </summary>
        public bool UseRowsAffected { get { return IsInserting; } set { IsInserting = value; } }

        /// <summary>
        /// Allows duplicate key during a Merge in a Merge method.
        /// </summary>
        public bool ValidateNoDuplicateKey { get { return IsBatchOnly; } set { IsBatchOnly = value; } }
        #endregion




        #region Temporary Table
        /// <summary>
        /// Disable using the Sql Server CLUSTERED INDEX option on the primary key of the Temporary Table.
        /// 
        /// Option can be useful to improve performance when using the default cache mode (not strict).
        /// </summary>
        public bool DisableTemporaryTableClusteredIndex { get { return IsWriteBack; } set { IsWriteBack = value; } }

        /// <summary>
        /// Use the value as the temporary table name.
        /// 
        /// Open space during BulkSynchronize for temp table append is: _BulkOperationStagingTable_<Time>_<rnd>
        /// 
        /// If the value is not override with a custom name using field, the value will use this format:
        /// [schema].[tableName][optional append content] => _#_BulkOperations_Destination_@_Dbo_@_MyTable
        /// </summary>
        public string TemporaryTableAppendSql { get { return HintText; } set { HintText = value; } }

        #endregion
        #region Nullable
        /// <summary>
        /// Gets or sets whether table creation supporte NULL.
        /// Select true to create tables with [NULL] flag.
        /// 
        /// Select false to create tables with [NOT NULL] flag.
        /// Select false when the table is read only for 
        /// </summary>
        public bool? AutoTruncate { get { return UseOutputClause; } set { UseOutputClause = value; } }
        #endregion
        #region BulkOperationAction

        /// <summary>
        /// Declare if the current bulk operation instance can be reused or not. 
        /// 
        /// True when the default table (temp table, table, procedure...) are readonly. They are created in
        /// the initialization and can be reused.
        /// 
        /// False when the default table can be override temporary like a global temp table for exemple.
        /// </summary>
        public bool IsReadOnly { get { return IsSorted; } set { IsSorted = value; } }

        /// <summary>
        /// Disable or enable constraint check for the insert action.
        /// 
        /// Avoid deadlock on Oracle SP_LOCK.
        /// </summary>
        public bool IsCheckConstraintOnInsertDisabled { get { return IsRowLocked; } set { IsRowLocked = value; } }

        /// <summary>
        /// Option to pass to the SQLBulkCopy during a BulkInsert.
        /// </summary>
        public int? SqlBulkCopyOptions { get { return MaxRetries; } set { MaxRetries = value; } }

        #endregion

        #region BulkAction BulkMerge

        /// <summary>
        /// Allows keeping the identity column during the insert or the update action of the merge.
        /// </summary>
        public bool MergeKeepIdentity { get { return IsCached; } set { IsCached = value; } }

        #endregion

        #region BulkAction BulkSynchronize

        /// <summary>
        /// Allows keeping the identity column during the insert or the update action of the merge.
        /// </summary>
        public bool SynchronizeKeepidentity { get { return IsCompiled; } set { IsCompiled = value; } }

        #endregion

        #region BulkAction BulkInsert

        /// <summary>
        /// Allows keeping the identity column during the insert or the update action of the merge.
        /// </summary>
        public bool InsertKeepIdentity { get { return IsTraced; } set { IsTraced = value; } }

        #endregion


        #region Encryption
        /// <summary>
        /// Has column encrypted used. Automatically calculated and managed by the library.
        /// </summary>
        public bool HasColumnEncrypted { get { return IsReadOnly2; } set { IsReadOnly2 = value; } }

        /// <summary>
        /// Use temp database for column encrypted.
        /// </summary>
        public bool UseTempDbForColumnEncrypted { get { return IsPaged; } set { IsPaged = value; } }
        #endregion
        #region SynchronizeActions
        /// <summary>
        /// Gets or sets whether to only delete entities that are not in the database. 
        /// </summary>
        public bool SynchronizeOnlyDelete { get { return IsHinted; } set { IsHinted = value; } }

        /// <summary>
        /// Changes whether the a synchronize operation should ignore the Updates or not.
        /// </summary>
        public bool SynchronizeIgnoreUpdate { get { return IsLocking; } set { IsLocking = value; } }
        /// <summary>
        /// Changes whether the a synchronize operation should ignore the Inserts or not.
        /// </summary>
        public bool SynchronizeIgnoreInsert { get { return IsNoLock; } set { IsNoLock = value; } }
        #endregion
        #region SqlServer
        /// <summary>
        /// Query hint
        /// </summary>
        public string QueryHint { get { return TagText; } set { TagText = value; } }
        #endregion
        #region TemporaryTable Batch temporary table mode

        /// <summary>
        /// Gets or sets the temporary table by batch size.
        /// 
        /// If the value is strictly greater than 0, the temporary table is batch by group. If the number of rows to update is higher than the TemporaryTableBatchByTable size, the
        /// update is done by group. When a group is finished, the insert data in the table and then delete all information in the temporary table is called 
        /// (for sql server, this last operation is done faster by renaming the table).
        /// 
        /// Batch temporary table is more memory consumtion because a temporary table is not used at full capacity. Only X rows is used at a time. This may help prevent an OutOfMemory exception.
        /// It can also help to prevent SAN or other storage system to go offline. For example, 300 million rows memory stream is to big for sql server and cause SAN to disconnect.
        /// In this case, 50 million rows temporary table batch should be use to offload the memory usage on a SAN.
        /// </summary>
        /// <value>
        /// The temporary table batch by table size.
        /// </value>
        public int TemporaryTableBatchByTable { get { return TimeoutSeconds; } set { TimeoutSeconds = value; } }
        /// <summary>
        /// Gets or sets the size of the temporary table batch insert size.
        /// </summary>
        /// <value>
        /// The size of the temporary table batch insert.
        /// </value>
        public int TemporaryTableInsertBatchSize { get { return RetryDelay; } set { RetryDelay = value; } }
        /// <summary>
        /// Gets or sets the record level when using the the [BulkSynchronize ALLOW_PAGE_LOCKS = ON] to force table escallation instead of page level.
        /// </summary>
        /// <value>
        /// The temporary table minimum record.
        /// </value>
        public int TemporaryTableMinRecord { get { return TemporaryTableMinRecordValue; } set { TemporaryTableMinRecordValue = value; } }
        /// <summary>
        /// Gets or sets a value indicating whether [temporary table use table lock].
        /// </summary>
        /// <value>
        ///   <c>true</c> if [temporary table use table lock]; otherwise, <c>false</c>.
        /// </value>
        public bool TemporaryTableUseTableLock { get { return TemporaryTableUseTableLockValue; } set { TemporaryTableUseTableLockValue = value; } }

        #endregion
        #region TableLock

        /// <summary>
        /// TableLock is None by Default for Merge and Update and TableLock for Insert and Delete.
        /// </summary>
        public bool UseTableLock { get { return IsSkipped; } set { IsSkipped = value; } }

        /// <summary>
        /// Gets or sets the TableHint SQL.
        /// </summary>
        /// <value>
        /// The MTermpTablebleHintSql.
        /// </value>
        public string TableHintSql { get { return SortOrder; } set { SortOrder = value; } }
        #endregion
        #region TemporaryTable
        /// <summary>
        /// The temporary table schema name. By default, the it is the dbo schema.
        /// </summary>
        public string TemporaryTableSchemaName { get { return CollationName; } set { CollationName = value; } }

        /// <summary>
        /// Pass this option to use a permanet table instead of the temporary one.
        /// If the useDestinationSchema option is false, the default destination schema will be TempDb.
        /// 
        /// Using this options could be uselfull to debug npgsql destination table attributs with the ReBuildTable automatic action
        /// which is currently bugged on npgsql.
        /// In this case (specific to npgsql) you need to delete each time the destination table before inserting or updating.
        /// 
        /// This option could be used for performance that are faster for inserting.
        /// </summary>
        public bool UsePermanentTable { get { return IsTransactional; } set { IsTransactional = value; } }

        /// <summary>
        /// Normally, the temporary table create with the bulk operation is created as a global temp table with the specific name: _#_BulkOperations_... and the update,
        /// merge and or synchronize are done against this temporary table.
        /// 
        /// By activating this option, the bulk operation will be done with the temporary table replaced with a global temporary table using destination table name directly.
        /// 
        /// So instead of BulkUpdate on the Person table we update the #Person global temporary table.
        /// 
        /// This option is more consumming on toe server due to a temporary data table that is generated. Be careful, this option doesn't work for inserting.
        /// </summary>
        public bool TemporaryTableUseSameName { get { return IsDryRun; } set { IsDryRun = value; } }


        /// <summary>
        /// Force using a specific temporary table name instead of a calculated one.
        /// 
        /// Schema is not supported as this value is always the default schema of the connection user.
        /// 
        /// Do not use this option with the UseParallel = True.
        /// </summary>
        public string TemporaryTableName { get { return SequenceName; } set { SequenceName = value; } }

        /// <summary>
        /// (read only)
        /// 
        /// Contains the effective tableName used for the temporary table.
        /// </summary>
        public string ResolvedTemporaryTableName
        {
            get
            {
                // The name can be read when parallel is off, or when UnsafeMode is on. With
                // UseParallel true and UnsafeMode false, every read throws.
                if (UseParallel == false || UnsafeMode == true)
                    return JournalName;
                else
                    throw new Exception("Oops! ResolvedTemporaryTableName cannot be accessed when UseParallel is enabled without UnsafeMode. Either disable UseParallel or enable UnsafeMode to continue.");
            }
        }

        /// <summary>
        /// Create or not the temporary table. By default, the value is set to true.
        /// 
        /// If the value is set to false, the TemporaryTable should be created within the Transaction.
        /// </summary>
        public bool TemporaryTableCreate { get { return IsTruncated; } set { IsTruncated = value; } }

        /// <summary>
        /// This property is obsolete and replaced by the TemporaryTableCreate and TemporaryTablePersist.
        /// 
        /// This property create or drop the temporary table at the end of the process. By default, the temporary table is dropped automatically.
        ///
        /// If the value is set to false, the TemporaryTable should be drop within the Transaction.
        /// </summary>
        public bool TemporaryTableCreateAndDrop
        {
            // Reports true only when both underlying flags are true. If TemporaryTableCreate is
            // set to false on its own, this reads false even though the second flag was not
            // changed.
            get { return (IsTruncated == true && IsJournaled == true); }
            // Setting this writes both flags, so it overwrites any separate TemporaryTableCreate
            // value. Setting it to true and then TemporaryTableCreate to false makes this read
            // false.
            set
            {
                IsTruncated = value;
                IsJournaled = value;
            }
        }

        /// <summary>
        /// This property create a temporary table, truncate it if existing and don't drop at the end of the process. By default, the temporary table is persisted between execution.
        /// 
        /// This allow create big temp tables on tempdbs and keep a local state by script. This is not compatible with UseParallel, as each parallel thread create the same temp table.
        ///
        /// If the value is set to true, the temporary table will be drop only when the script is a new one.
        /// </summary>
        public bool TemporaryTablePersist { get { return IsCaseFolded; } set { IsCaseFolded = value; } }

        /// <summary>
        /// Create the table as a in memory table
        ///
        /// If the value is set to true, the temporary table will be initialized as a memory table. By default, global temporary table used minter use and force the server to use memory
        /// as quick as possible by pushing the entire table in memory when the table is accessed. By setting this option to true, we force the server to keep the data in memory as much
        /// as possible: A persistent temporary is then created with on table storce mode. Not all servers have a this memory engine table support.
        /// </summary>
        public bool TemporaryTableIsMemory { get { return IsFiltered; } set { IsFiltered = value; } }
        #endregion
        #region Transaction
        /// <summary>
        /// Gets or sets the transaction.
        /// </summary>
        /// <value>
        /// The transaction.
        /// </value>
        public DbTransaction Transaction { get { return ActiveTransaction; } set { ActiveTransaction = value; } }

        /// <summary>
        /// Gets or sets the type of the transaction.
        /// </summary>
        /// <value>
        /// The type of the transaction.
        /// </value>
        public InternalTransactionType InternalTransaction { get { return TransactionKind; } set { TransactionKind = value; } }

        /// <summary>
        /// Gets or sets the transaction isolation level used with UseInternalTransaction.
        /// </summary>
        /// <value>
        /// The transaction isolation level.
        /// </value>
        public IsolationLevel? TransactionIsolationLevel { get { return Isolation; } set { Isolation = value; } }

        /// <summary>
        /// Gets or sets the transaction retry.
        /// </summary>
        /// <value>
        /// The number of retry.
        /// </value>
        public int RetryCount { get { return LockTimeout; } set { LockTimeout = value; } }

        /// <summary>
        /// Gets or sets the transaction interval retry.
        /// </summary>
        /// <value>
        /// The interval retry.
        /// </value>
        public TimeSpan RetryInterval { get { return Delay; } set { Delay = value; } }
        #endregion

        #region Debug
        /// <summary>
        /// Specified to use debug mode.
        /// </summary>
        public bool UnsafeMode { get { return IsAutoCommit; } set { IsAutoCommit = value; } }

        #endregion



        #region Validation
        /// <summary>
        /// Gets or sets whether to validate that all insert source are mapped. May cause exception when inserting or updating with
        /// no results for non mapped source.
        /// </summary>
        public bool ValidateAllSourceMapped { get { return IsRolledBack; } set { IsRolledBack = value; } }
        /// <summary>
        /// Gets or sets whether to validate that all insert source are mapped. May cause exception when inserting or updating with
        /// no results for non mapped source.
        /// </summary>
        public bool ValidateAllDestinationMapped { get { return IsSavepointed; } set { IsSavepointed = value; } }
        #endregion
        #region Transaction

        /// <summary>
        /// Create his own transaction or use the current one when true.
        /// </summary>
        public bool UseInternalTransaction { get { return InternalTransactionEnabledValue; } set { InternalTransactionEnabledValue = value; } }


        #endregion


        #region Properties Internal
        private InternalOptions InternalOptionsValue = new InternalOptions();
        internal int DefaultBatchSizeValue = 25;
        /// <summary>
        /// Starts as an empty list rather than null, so mappings can be added without creating it
        /// first.
        /// </summary>
        internal List<ColumnMapping> ColumnMappings2 = new List<ColumnMapping>();

        internal DefaultValueResolutionType resolvedDefaultValueMode = DefaultValueResolutionType.None;

        internal bool AutoMapColumnsValue = true;
        internal bool TempTableCleanupValue = true;

        /// <summary>
        /// Backs ParallelBatchByTask, so the default is one task per table, as its documentation
        /// states.
        /// </summary>
        internal int parallelBatchByTask = 1;

        /// <summary>
        /// Created up front so RowsAffected can be read or written without a null check. If
        /// ResultInfo is later set to null, RowsAffected throws when accessed.
        /// </summary>
        internal ResultInfo ResultInfoValue = new ResultInfo();
        /// <summary>
        /// Backs TemporaryTableMinRecord, so that property defaults to 11 until it is set.
        /// </summary>
        internal int TemporaryTableMinRecordValue = 11;

        /// <summary>
        /// Backs TemporaryTableUseTableLock, so that property defaults to true.
        /// </summary>
        internal bool TemporaryTableUseTableLockValue = true;

        /// <summary>
        /// A ConcurrentBag allows audit entries to be added from several tasks at once, which
        /// matters when UseParallel spreads work across tasks.
        /// </summary>
        internal ConcurrentBag<AuditEntry> AuditBag = new ConcurrentBag<AuditEntry>();

        /// <summary>
        /// Each instance gets its own context, so the Cells, UniqueKeys and Procedures collections
        /// edited by RemoveColumnMapping are never shared between operations.
        /// </summary>
        internal BulkOperationContext Context = new BulkOperationContext();

        /// <summary>
        /// Backs UseInternalTransaction, so by default an operation uses that setting's
        /// internal-transaction behaviour unless the caller turns it off.
        /// </summary>
        internal bool InternalTransactionEnabledValue = true;
        #endregion

        /// <summary>
        /// Only the data source reference is cleared. Connection2 and Transaction are neither
        /// closed nor disposed here, so they stay with whoever supplied them.
        /// </summary>
        public void Dispose()
        {
            DataSource2 = null;
        }

        /// <summary>
        /// These private runners only forward to the public action methods. Each adds no checks of
        /// its own.
        /// </summary>
        private void RunBulkDelete()
        {
            BulkDelete();
        }

        private void RunBulkInsert()
        {
            BulkInsert();
        }

        private void RunBulkMerge()
        {
            BulkMerge();
        }

        private void RunBulkSynchronize()
        {
            BulkSynchronize();
        }

        private void RunBulkUpdate()
        {
            BulkUpdate();
        }

        /// <summary>
        /// Removes the mapping from Cells, UniqueKeys and Procedures, so no later step still sees
        /// the column as a cell, a key or a procedure entry.
        /// </summary>
        private void RemoveColumnMapping(ColumnMapping2 columnMap)
        {
            Context.Cells.Remove(columnMap);
            Context.UniqueKeys.Remove(columnMap);
            // Only Procedures is checked with Contains before removal; Cells and UniqueKeys are
            // removed without a check.
            if (Context.Procedures.Contains(columnMap))
                Context.Procedures.Remove(columnMap);
        }

        /// <summary>
        /// Decides whether a column takes part in the update half of the current action. Only the
        /// ignore flag that matches ActionType is checked, so for Insert or Delete this always
        /// returns true.
        /// </summary>
        private bool ShouldUpdateColumn(ColumnMapping2 columnMap)
        {
            bool isIgnored = false;

            // Each ignore flag is read in two places: on the ColumnMapping2 itself and on its
            // nested ColumnMapping when one is set. Either being true marks the column as ignored.
            // The else-if chain means only one action's flag ever counts.
            if (ActionType == BulkOperationActionType.Update
                && (columnMap.IgnoreOnUpdate || (columnMap.ColumnMapping != null && columnMap.ColumnMapping.IgnoreOnUpdate)))
                isIgnored = true;
            else if (ActionType == BulkOperationActionType.Merge
                && (columnMap.IgnoreOnMergeUpdate || (columnMap.ColumnMapping != null && columnMap.ColumnMapping.IgnoreOnMergeUpdate)))
                isIgnored = true;
            else if (ActionType == BulkOperationActionType.Synchronize
                && (columnMap.IgnoreOnSynchronizeUpdate || (columnMap.ColumnMapping != null && columnMap.ColumnMapping.IgnoreOnSynchronizeUpdate)))
                isIgnored = true;

            // A key column is kept even when it is flagged as ignored, so the ignore flags can
            // only drop ordinary columns. For example, a Merge column with IgnoreOnMergeUpdate set
            // and IsKey true still returns true.
            if (!isIgnored || columnMap.IsKey)
                return true;

            // An ignored non-key column is still kept if it is an identity column. When Column is
            // null it cannot be identified as identity, so it is dropped. For example, a Merge
            // column with IgnoreOnMergeUpdate set, IsKey false and Column null returns false.
            return columnMap.Column != null && columnMap.Column.IsIdentity;
        }

        /// <summary>
        /// The insert counterpart of ShouldUpdateColumn, with the same rule: only the flag for the
        /// current ActionType is checked, and keys and identity columns override it. For Update or
        /// Delete this always returns true.
        /// </summary>
        private bool ShouldInsertColumn(ColumnMapping2 columnMap)
        {
            bool isIgnored = false;

            // This reads IgnoreOnInsert, IgnoreOnMergeInsert or IgnoreOnSynchronizeInsert, never
            // the update flags. A column can therefore be kept for one half of a Merge or
            // Synchronize and dropped for the other.
            if (ActionType == BulkOperationActionType.Insert
                && (columnMap.IgnoreOnInsert || (columnMap.ColumnMapping != null && columnMap.ColumnMapping.IgnoreOnInsert)))
                isIgnored = true;
            else if (ActionType == BulkOperationActionType.Merge
                && (columnMap.IgnoreOnMergeInsert || (columnMap.ColumnMapping != null && columnMap.ColumnMapping.IgnoreOnMergeInsert)))
                isIgnored = true;
            else if (ActionType == BulkOperationActionType.Synchronize
                && (columnMap.IgnoreOnSynchronizeInsert || (columnMap.ColumnMapping != null && columnMap.ColumnMapping.IgnoreOnSynchronizeInsert)))
                isIgnored = true;

            // Same override as the update check: a key column is never excluded here.
            if (!isIgnored || columnMap.IsKey)
                return true;

            // An ignored non-key column is kept only when its Column is known and is an identity
            // column.
            return columnMap.Column != null && columnMap.Column.IsIdentity;
        }
    }
}
