using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.Common;
using System.Diagnostics;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Text;
using System.Threading;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Update;
using GarbeNia.Internal.InformationSchema;
using Z.EntityFramework.Extensions;

namespace GarbeNia
{
    /// <summary>
    /// The options of a bulk operation (each BulkOperationOptions setting is replayed onto the
    /// property of the same name) and the state one run keeps.
    /// </summary>
    public partial class BulkOperation
    {
        public bool AcceptAllChangesOnSuccess { get; set; } = true;
        public bool AllowConcurrency { get; set; } = true;
        public bool AllowDuplicateKeys { get; set; }
        public bool AllowUpdatePrimaryKeys { get; set; }
        public List<AuditEntry> AuditEntries { get; set; }
        public AuditModeType AuditMode { get; set; }
        public AutoMapType AutoMap { get; set; }
        public Action<string, ColumnMapping> AutoMapColumnBuilder { get; set; }
        public LambdaExpression AutoMapIdentityExpression { get { return AutoMapIdentityExpressionValue; } set { AutoMapIdentityExpressionValue = value; } }
        public string AutoMapIdentityName { get; set; }
        public LambdaExpression AutoMapKeyExpression { get { return AutoMapKeyExpressionValue; } set { AutoMapKeyExpressionValue = value; } }
        public string AutoMapKeyName { get; set; }
        public bool AutoMapOutputDirection { get; set; } = true;
        public Func<string, object, object> AutoMapValueFactory { get; set; }
        public int BatchDelayInterval { get; set; }
        public int BatchSize { get; set; }
        public int BatchTimeout { get; set; }
        public Action<BulkOperation> BulkOperationExecuted { get; set; }
        public Action<BulkOperation> BulkOperationExecuting { get; set; }
        public CaseSensitiveType CaseSensitive { get; set; }
        public LambdaExpression CoalesceDestinationOnMergeUpdateExpression { get { return CoalesceDestinationOnMergeUpdateExpressionValue; } set { CoalesceDestinationOnMergeUpdateExpressionValue = value; } }
        public LambdaExpression CoalesceDestinationOnSynchronizeUpdateExpression { get { return CoalesceDestinationOnSynchronizeUpdateExpressionValue; } set { CoalesceDestinationOnSynchronizeUpdateExpressionValue = value; } }
        public LambdaExpression CoalesceDestinationOnUpdateExpression { get { return CoalesceDestinationOnUpdateExpressionValue; } set { CoalesceDestinationOnUpdateExpressionValue = value; } }
        public LambdaExpression CoalesceOnMergeUpdateExpression { get { return CoalesceOnMergeUpdateExpressionValue; } set { CoalesceOnMergeUpdateExpressionValue = value; } }
        public LambdaExpression CoalesceOnSynchronizeUpdateExpression { get { return CoalesceOnSynchronizeUpdateExpressionValue; } set { CoalesceOnSynchronizeUpdateExpressionValue = value; } }
        public LambdaExpression CoalesceOnUpdateExpression { get { return CoalesceOnUpdateExpressionValue; } set { CoalesceOnUpdateExpressionValue = value; } }
        public LambdaExpression ColumnAddOrUpdateInputExpression { get { return ColumnAddOrUpdateInputExpressionValue; } set { ColumnAddOrUpdateInputExpressionValue = value; } }
        public List<string> ColumnAddOrUpdateInputNames { get; set; }
        public LambdaExpression ColumnAddOrUpdateInputOutputExpression { get { return ColumnAddOrUpdateInputOutputExpressionValue; } set { ColumnAddOrUpdateInputOutputExpressionValue = value; } }
        public List<string> ColumnAddOrUpdateInputOutputNames { get; set; }
        public LambdaExpression ColumnAddOrUpdateOutputExpression { get { return ColumnAddOrUpdateOutputExpressionValue; } set { ColumnAddOrUpdateOutputExpressionValue = value; } }
        public List<string> ColumnAddOrUpdateOutputNames { get; set; }
        public LambdaExpression ColumnInputExpression { get { return ColumnInputExpressionValue; } set { ColumnInputExpressionValue = value; } }
        public List<string> ColumnInputNames { get; set; }
        public LambdaExpression ColumnInputOutputExpression { get { return ColumnInputOutputExpressionValue; } set { ColumnInputOutputExpressionValue = value; } }
        public List<string> ColumnInputOutputNames { get; set; }
        public LambdaExpression ColumnOutputExpression { get { return ColumnOutputExpressionValue; } set { ColumnOutputExpressionValue = value; } }
        public List<string> ColumnOutputNames { get; set; }
        public LambdaExpression ColumnPrimaryKeyExpression { get { return ColumnPrimaryKeyExpressionValue; } set { ColumnPrimaryKeyExpressionValue = value; } }
        public List<string> ColumnPrimaryKeyNames { get; set; }
        public LambdaExpression ColumnStagingTableFormulaExpression { get { return ColumnStagingTableFormulaExpressionValue; } set { ColumnStagingTableFormulaExpressionValue = value; } }
        public LambdaExpression ColumnSynchronizeDeleteKeySubsetExpression { get { return ColumnSynchronizeDeleteKeySubsetExpressionValue; } set { ColumnSynchronizeDeleteKeySubsetExpressionValue = value; } }
        public string ColumnSynchronizeDeleteKeySubsetFormula { get; set; }
        public List<string> ColumnSynchronizeDeleteKeySubsetNames { get; set; }
        public int CombineMaxCommand { get; set; } = 25;
        public bool CommandParameterAddRowIndex { get; set; }
        public string CommandParameterSuffix { get; set; }
        public DbConnection Connection { get; set; }
        public Func<DbConnection> ConnectionFactory { get; set; }
        public string ConnectionName { get; set; }
        public string ConnectionString { get; set; }
        public Func<DbContext, DbContext> ContextFactory { get; set; }
        public CustomProvider CustomProvider { get; set; }
        public object DataSource { get; set; }
        public bool Debug1 { get; set; }
        public Action<BulkOperation> DeleteFromQueryExecuted { get; set; }
        public LambdaExpression DeleteMatchedAndConditionExpression { get { return DeleteMatchedAndConditionExpressionValue; } set { DeleteMatchedAndConditionExpressionValue = value; } }
        public LambdaExpression DeleteMatchedAndOneNotConditionExpression { get { return DeleteMatchedAndOneNotConditionExpressionValue; } set { DeleteMatchedAndOneNotConditionExpressionValue = value; } }
        public string DestinationSchemaName { get; set; }
        public string DestinationTableName { get; set; }
        public IEqualityComparer<object> DictionaryEqualityComparer { get; set; }
        public bool DisableColumnPrimaryKeyAutoInput { get; set; }
        public bool DisableDotCheckForEscapeTableName { get; set; }
        public bool DisableGetShadowValueFromTracking { get; set; }
        public bool DisableInformationSchemaCache { get; set; }
        public bool DisablePostgreSqlSpecializedCastForIdentity { get; set; }
        public bool DisablePrimaryKeyNullCheck { get; set; }
        public bool DisableSqlBulkCopyDirect { get; set; }
        public bool DisableTemporaryTableClusteredIndex { get; set; }
        public bool DisableValueGenerated { get; set; }
        public bool EnableConcurrencyForBulkOperation { get; set; }
        public ErrorModeType ErrorMode { get; set; }
        public List<BulkOperationError> Errors { get; set; }
        public ExplicitValueResolutionMode ExplicitValueResolutionMode { get; set; }
        public bool ForceOutputFromUnmodifiedRow { get; set; }
        public bool ForceRowsAffectedValidation { get; set; }
        public bool ForceSelectOutput { get; set; }
        public bool ForceTriggerResolution { get; set; }
        public bool HasColumnEncrypted { get; set; }
        public LambdaExpression IgnoreColumnOutputExpression { get { return IgnoreColumnOutputExpressionValue; } set { IgnoreColumnOutputExpressionValue = value; } }
        public LambdaExpression IgnoreOnDeleteMatchedAndConditionExpression { get { return IgnoreOnDeleteMatchedAndConditionExpressionValue; } set { IgnoreOnDeleteMatchedAndConditionExpressionValue = value; } }
        public LambdaExpression IgnoreOnDeleteMatchedAndOneNotConditionExpression { get { return IgnoreOnDeleteMatchedAndOneNotConditionExpressionValue; } set { IgnoreOnDeleteMatchedAndOneNotConditionExpressionValue = value; } }
        public LambdaExpression IgnoreOnInsertExpression { get { return IgnoreOnInsertExpressionValue; } set { IgnoreOnInsertExpressionValue = value; } }
        public bool IgnoreOnMergeInsert { get; set; }
        public LambdaExpression IgnoreOnMergeInsertExpression { get { return IgnoreOnMergeInsertExpressionValue; } set { IgnoreOnMergeInsertExpressionValue = value; } }
        public List<string> IgnoreOnMergeInsertNames { get; set; }
        public LambdaExpression IgnoreOnMergeMatchedAndConditionExpression { get { return IgnoreOnMergeMatchedAndConditionExpressionValue; } set { IgnoreOnMergeMatchedAndConditionExpressionValue = value; } }
        public List<string> IgnoreOnMergeMatchedAndConditionNames { get; set; }
        public LambdaExpression IgnoreOnMergeMatchedAndOneNotConditionExpression { get { return IgnoreOnMergeMatchedAndOneNotConditionExpressionValue; } set { IgnoreOnMergeMatchedAndOneNotConditionExpressionValue = value; } }
        public List<string> IgnoreOnMergeMatchedAndOneNotConditionNames { get; set; }
        public bool IgnoreOnMergeUpdate { get; set; }
        public LambdaExpression IgnoreOnMergeUpdateExpression { get { return IgnoreOnMergeUpdateExpressionValue; } set { IgnoreOnMergeUpdateExpressionValue = value; } }
        public List<string> IgnoreOnMergeUpdateNames { get; set; }
        public LambdaExpression IgnoreOnSynchronizeInsertExpression { get { return IgnoreOnSynchronizeInsertExpressionValue; } set { IgnoreOnSynchronizeInsertExpressionValue = value; } }
        public List<string> IgnoreOnSynchronizeInsertNames { get; set; }
        public LambdaExpression IgnoreOnSynchronizeMatchedAndConditionExpression { get { return IgnoreOnSynchronizeMatchedAndConditionExpressionValue; } set { IgnoreOnSynchronizeMatchedAndConditionExpressionValue = value; } }
        public List<string> IgnoreOnSynchronizeMatchedAndConditionNames { get; set; }
        public LambdaExpression IgnoreOnSynchronizeMatchedAndOneNotConditionExpression { get { return IgnoreOnSynchronizeMatchedAndOneNotConditionExpressionValue; } set { IgnoreOnSynchronizeMatchedAndOneNotConditionExpressionValue = value; } }
        public List<string> IgnoreOnSynchronizeMatchedAndOneNotConditionNames { get; set; }
        public LambdaExpression IgnoreOnSynchronizeUpdateExpression { get { return IgnoreOnSynchronizeUpdateExpressionValue; } set { IgnoreOnSynchronizeUpdateExpressionValue = value; } }
        public List<string> IgnoreOnSynchronizeUpdateNames { get; set; }
        public LambdaExpression IgnoreOnUpdateExpression { get { return IgnoreOnUpdateExpressionValue; } set { IgnoreOnUpdateExpressionValue = value; } }
        public LambdaExpression IgnoreOnUpdateMatchedAndConditionExpression { get { return IgnoreOnUpdateMatchedAndConditionExpressionValue; } set { IgnoreOnUpdateMatchedAndConditionExpressionValue = value; } }
        public List<string> IgnoreOnUpdateMatchedAndConditionNames { get; set; }
        public LambdaExpression IgnoreOnUpdateMatchedAndOneNotConditionExpression { get { return IgnoreOnUpdateMatchedAndOneNotConditionExpressionValue; } set { IgnoreOnUpdateMatchedAndOneNotConditionExpressionValue = value; } }
        public List<string> IgnoreOnUpdateMatchedAndOneNotConditionNames { get; set; }
        public List<string> IgnoreOnUpdateNames { get; set; }
        public DbContext InMemoryContext { get; set; }
        public bool IncludeGraph { get; set; }
        public Action<BulkOperation> IncludeGraphOperationBuilder { get; set; }
        public bool InsertIfNotExists { get; set; }
        public bool InsertKeepIdentity { get; set; }
        public string InsertNotMatchedAndFormula { get; set; }
        public string InsertPrimaryKeyAndFormula { get; set; }
        public string InsertStagingTableFilterFormula { get; set; }
        public bool InternalDisableSetUsedValueForForeignKey { get; set; }
        public InternalTransactionType InternalTransaction { get; set; }
        public bool IsCheckConstraintOnInsertDisabled { get; set; }
        public bool IsEFCoreInMemory { get; set; }
        public bool IsReadOnly { get; set; }
        public LambdaExpression LambdaAddOrUpdateInputExpression { get { return ColumnAddOrUpdateInputExpressionValue; } set { ColumnAddOrUpdateInputExpressionValue = value; } }
        public LambdaExpression LambdaAddOrUpdateInputOutputExpression { get { return ColumnAddOrUpdateInputOutputExpressionValue; } set { ColumnAddOrUpdateInputOutputExpressionValue = value; } }
        public LambdaExpression LambdaAddOrUpdateOutputExpression { get { return ColumnAddOrUpdateOutputExpressionValue; } set { ColumnAddOrUpdateOutputExpressionValue = value; } }
        public LambdaExpression LambdaCoalesceDestinationOnMergeUpdateExpression { get { return CoalesceDestinationOnMergeUpdateExpressionValue; } set { CoalesceDestinationOnMergeUpdateExpressionValue = value; } }
        public LambdaExpression LambdaCoalesceDestinationOnSynchronizeUpdateExpression { get { return CoalesceDestinationOnSynchronizeUpdateExpressionValue; } set { CoalesceDestinationOnSynchronizeUpdateExpressionValue = value; } }
        public LambdaExpression LambdaCoalesceDestinationOnUpdateExpression { get { return CoalesceDestinationOnUpdateExpressionValue; } set { CoalesceDestinationOnUpdateExpressionValue = value; } }
        public LambdaExpression LambdaCoalesceOnMergeUpdateExpression { get { return CoalesceOnMergeUpdateExpressionValue; } set { CoalesceOnMergeUpdateExpressionValue = value; } }
        public LambdaExpression LambdaCoalesceOnSynchronizeUpdateExpression { get { return CoalesceOnSynchronizeUpdateExpressionValue; } set { CoalesceOnSynchronizeUpdateExpressionValue = value; } }
        public LambdaExpression LambdaCoalesceOnUpdateExpression { get { return CoalesceOnUpdateExpressionValue; } set { CoalesceOnUpdateExpressionValue = value; } }
        public LambdaExpression LambdaColumnStagingTableFormulaExpression { get { return ColumnStagingTableFormulaExpressionValue; } set { ColumnStagingTableFormulaExpressionValue = value; } }
        public LambdaExpression LambdaDeleteMatchedAndConditionExpression { get { return DeleteMatchedAndConditionExpressionValue; } set { DeleteMatchedAndConditionExpressionValue = value; } }
        public LambdaExpression LambdaDeleteMatchedAndOneNotConditionExpression { get { return DeleteMatchedAndOneNotConditionExpressionValue; } set { DeleteMatchedAndOneNotConditionExpressionValue = value; } }
        public LambdaExpression LambdaIgnoreColumnOutputExpression { get { return IgnoreColumnOutputExpressionValue; } set { IgnoreColumnOutputExpressionValue = value; } }
        public LambdaExpression LambdaIgnoreOnDeleteMatchedAndConditionExpression { get { return IgnoreOnDeleteMatchedAndConditionExpressionValue; } set { IgnoreOnDeleteMatchedAndConditionExpressionValue = value; } }
        public LambdaExpression LambdaIgnoreOnDeleteMatchedAndOneNotConditionExpression { get { return IgnoreOnDeleteMatchedAndOneNotConditionExpressionValue; } set { IgnoreOnDeleteMatchedAndOneNotConditionExpressionValue = value; } }
        public LambdaExpression LambdaIgnoreOnInsertExpression { get { return IgnoreOnInsertExpressionValue; } set { IgnoreOnInsertExpressionValue = value; } }
        public LambdaExpression LambdaIgnoreOnMergeInsertExpression { get { return IgnoreOnMergeInsertExpressionValue; } set { IgnoreOnMergeInsertExpressionValue = value; } }
        public LambdaExpression LambdaIgnoreOnMergeMatchedAndConditionExpression { get { return IgnoreOnMergeMatchedAndConditionExpressionValue; } set { IgnoreOnMergeMatchedAndConditionExpressionValue = value; } }
        public LambdaExpression LambdaIgnoreOnMergeMatchedAndOneNotConditionExpression { get { return IgnoreOnMergeMatchedAndOneNotConditionExpressionValue; } set { IgnoreOnMergeMatchedAndOneNotConditionExpressionValue = value; } }
        public LambdaExpression LambdaIgnoreOnMergeUpdateExpression { get { return IgnoreOnMergeUpdateExpressionValue; } set { IgnoreOnMergeUpdateExpressionValue = value; } }
        public LambdaExpression LambdaIgnoreOnSynchronizeInsertExpression { get { return IgnoreOnSynchronizeInsertExpressionValue; } set { IgnoreOnSynchronizeInsertExpressionValue = value; } }
        public LambdaExpression LambdaIgnoreOnSynchronizeMatchedAndConditionExpression { get { return IgnoreOnSynchronizeMatchedAndConditionExpressionValue; } set { IgnoreOnSynchronizeMatchedAndConditionExpressionValue = value; } }
        public LambdaExpression LambdaIgnoreOnSynchronizeMatchedAndOneNotConditionExpression { get { return IgnoreOnSynchronizeMatchedAndOneNotConditionExpressionValue; } set { IgnoreOnSynchronizeMatchedAndOneNotConditionExpressionValue = value; } }
        public LambdaExpression LambdaIgnoreOnSynchronizeUpdateExpression { get { return IgnoreOnSynchronizeUpdateExpressionValue; } set { IgnoreOnSynchronizeUpdateExpressionValue = value; } }
        public LambdaExpression LambdaIgnoreOnUpdateExpression { get { return IgnoreOnUpdateExpressionValue; } set { IgnoreOnUpdateExpressionValue = value; } }
        public LambdaExpression LambdaInputExpression { get { return ColumnInputExpressionValue; } set { ColumnInputExpressionValue = value; } }
        public LambdaExpression LambdaInputOutputExpression { get { return ColumnInputOutputExpressionValue; } set { ColumnInputOutputExpressionValue = value; } }
        public LambdaExpression LambdaMergeMatchedAndConditionExpression { get { return MergeMatchedAndConditionExpressionValue; } set { MergeMatchedAndConditionExpressionValue = value; } }
        public LambdaExpression LambdaMergeMatchedAndOneNotConditionExpression { get { return MergeMatchedAndOneNotConditionExpressionValue; } set { MergeMatchedAndOneNotConditionExpressionValue = value; } }
        public LambdaExpression LambdaOnMergeInsertInputExpression { get { return OnMergeInsertInputExpressionValue; } set { OnMergeInsertInputExpressionValue = value; } }
        public LambdaExpression LambdaOnMergeUpdateInputExpression { get { return OnMergeUpdateInputExpressionValue; } set { OnMergeUpdateInputExpressionValue = value; } }
        public LambdaExpression LambdaOnSynchronizeInsertInputExpression { get { return OnSynchronizeInsertInputExpressionValue; } set { OnSynchronizeInsertInputExpressionValue = value; } }
        public LambdaExpression LambdaOnSynchronizeUpdateInputExpression { get { return OnSynchronizeUpdateInputExpressionValue; } set { OnSynchronizeUpdateInputExpressionValue = value; } }
        public LambdaExpression LambdaOutputExpression { get { return ColumnOutputExpressionValue; } set { ColumnOutputExpressionValue = value; } }
        public LambdaExpression LambdaPrimaryKeyExpression { get { return ColumnPrimaryKeyExpressionValue; } set { ColumnPrimaryKeyExpressionValue = value; } }
        public LambdaExpression LambdaSynchronizeDeleteKeySubsetExpression { get { return ColumnSynchronizeDeleteKeySubsetExpressionValue; } set { ColumnSynchronizeDeleteKeySubsetExpressionValue = value; } }
        public LambdaExpression LambdaSynchronizeMatchedAndConditionExpression { get { return SynchronizeMatchedAndConditionExpressionValue; } set { SynchronizeMatchedAndConditionExpressionValue = value; } }
        public LambdaExpression LambdaSynchronizeMatchedAndOneNotConditionExpression { get { return SynchronizeMatchedAndOneNotConditionExpressionValue; } set { SynchronizeMatchedAndOneNotConditionExpressionValue = value; } }
        public LambdaExpression LambdaUpdateMatchedAndConditionExpression { get { return UpdateMatchedAndConditionExpressionValue; } set { UpdateMatchedAndConditionExpressionValue = value; } }
        public LambdaExpression LambdaUpdateMatchedAndOneNotConditionExpression { get { return UpdateMatchedAndOneNotConditionExpressionValue; } set { UpdateMatchedAndOneNotConditionExpressionValue = value; } }
        public bool LegacyIncludeGraph { get; set; }
        public bool LoadLazyNavigations { get; set; }
        public Action<string> Log { get; set; }
        public StringBuilder LogDump { get; set; }
        public bool MergeKeepIdentity { get; set; }
        public LambdaExpression MergeMatchedAndConditionExpression { get { return MergeMatchedAndConditionExpressionValue; } set { MergeMatchedAndConditionExpressionValue = value; } }
        public List<string> MergeMatchedAndConditionNames { get; set; }
        public string MergeMatchedAndFormula { get; set; }
        public LambdaExpression MergeMatchedAndOneNotConditionExpression { get { return MergeMatchedAndOneNotConditionExpressionValue; } set { MergeMatchedAndOneNotConditionExpressionValue = value; } }
        public List<string> MergeMatchedAndOneNotConditionNames { get; set; }
        public string MergeNotMatchedAndFormula { get; set; }
        public string MergePrimaryKeyAndFormula { get; set; }
        public string MergeStagingTableFilterFormula { get; set; }
        public bool MySqlDisableLocking { get; set; }
        public bool OnMergeUpdateUseCoalesce { get; set; }
        public bool OnMergeUpdateUseCoalesceDestination { get; set; }
        public bool OnSynchronizeUpdateUseCoalesce { get; set; }
        public bool OnSynchronizeUpdateUseCoalesceDestination { get; set; }
        public bool OnUpdateUseCoalesce { get; set; }
        public bool OnUpdateUseCoalesceDestination { get; set; }
        public string OracleDeleteTableHintSql { get; set; }
        public string OracleInsertTableHintSql { get; set; }
        public string OracleMergeInsertTableHintSql { get; set; }
        public string OracleMergeUpdateTableHintSql { get; set; }
        public string OracleSelectInsertIfNotExistsTableHintSql { get; set; }
        public string OracleUpdateTableHintSql { get; set; }
        public DbContext OriginalContext { get; set; }
        public int ParallelBatchByTask { get; set; }
        public int ParallelMinBatch { get; set; }
        public int ParallelMinRecord { get; set; }
        public TimeSpan PostgreSqlBinaryImportTimeout { get; set; }
        public Action<IEntityType, int> PrototypeOnReaderMoveToCurrentPosition { get; set; }
        public ProviderType Provider { get; set; }
        public Assembly ProviderAssembly { get; set; }
        public string QueryFilterPrimaryKeyAndFormula { get; set; }
        public LambdaExpression QueryFilterPrimaryKeyExpression { get { return QueryFilterPrimaryKeyExpressionValue; } set { QueryFilterPrimaryKeyExpressionValue = value; } }
        public string QueryHint { get; set; }
        public ResolutionType Resolution { get; set; }
        public ResultInfo ResultInfo { get; set; } = new ResultInfo();
        public int RetryCount { get; set; }
        public TimeSpan RetryInterval { get; set; }
        public int RowsAffected { get; set; }
        public Stopwatch StopwatchForSqlExecutingTime { get; set; }
        public int StreamSize { get; set; }
        public string SynchronizeDeleteDestinationTableFilterFormula { get; set; }
        public bool SynchronizeIgnoreInsert { get; set; }
        public bool SynchronizeIgnoreUpdate { get; set; }
        public bool SynchronizeKeepidentity { get; set; }
        public LambdaExpression SynchronizeMatchedAndConditionExpression { get { return SynchronizeMatchedAndConditionExpressionValue; } set { SynchronizeMatchedAndConditionExpressionValue = value; } }
        public List<string> SynchronizeMatchedAndConditionNames { get; set; }
        public string SynchronizeMatchedAndFormula { get; set; }
        public LambdaExpression SynchronizeMatchedAndOneNotConditionExpression { get { return SynchronizeMatchedAndOneNotConditionExpressionValue; } set { SynchronizeMatchedAndOneNotConditionExpressionValue = value; } }
        public List<string> SynchronizeMatchedAndOneNotConditionNames { get; set; }
        public string SynchronizeNotMatchedAndFormula { get; set; }
        public bool SynchronizeOnlyDelete { get; set; }
        public string SynchronizePrimaryKeyAndFormulaDelete { get; set; }
        public string SynchronizePrimaryKeyAndFormulaMerge { get; set; }
        public string SynchronizeSoftDeleteFormula { get; set; }
        public string TableHintSql { get; set; }
        public string TemporaryTableAppendSql { get; set; }
        public int TemporaryTableBatchByTable { get; set; }
        public bool TemporaryTableCreate { get; set; }
        public bool TemporaryTableCreateAndDrop { get; set; }
        public int TemporaryTableInsertBatchSize { get => Context.TemporaryTableBatchSize; set => Context.TemporaryTableBatchSize = value; }
        public bool TemporaryTableIsMemory { get; set; }
        public int TemporaryTableMinRecord { get; set; }
        public string TemporaryTableName { get; set; }
        public bool TemporaryTablePersist { get; set; }
        public string TemporaryTableSchemaName { get; set; }
        public bool TemporaryTableUseSameName { get; set; }
        public bool TemporaryTableUseTableLock { get; set; } = true;
        public bool TestExecuteAsync { get; set; }
        public DbTransaction Transaction { get; set; }
        public LambdaExpression UpdateMatchedAndConditionExpression { get { return UpdateMatchedAndConditionExpressionValue; } set { UpdateMatchedAndConditionExpressionValue = value; } }
        public List<string> UpdateMatchedAndConditionNames { get; set; }
        public string UpdateMatchedAndFormula { get; set; }
        public LambdaExpression UpdateMatchedAndOneNotConditionExpression { get { return UpdateMatchedAndOneNotConditionExpressionValue; } set { UpdateMatchedAndOneNotConditionExpressionValue = value; } }
        public List<string> UpdateMatchedAndOneNotConditionNames { get; set; }
        public string UpdatePrimaryKeyAndFormula { get; set; }
        public string UpdateStagingTableFilterFormula { get; set; }
        public bool UseAudit { get; set; }
        public bool UseCompile { get; set; }
        public bool UseInternalTransaction { get; set; } = true;
        public bool UseLegacyBatchOperation { get; set; }
        public bool UseLogDump { get; set; }
        public bool UseOracleGlobalSequenceIndexTable { get; set; }
        public bool UseParallel { get; set; }
        public bool UsePostgreOnMergeSqlInsertOnConflictDoUpdate { get; set; }
        public bool UsePostgreSqlGetInformationSchema2 { get; set; }
        public bool UsePostgreSqlInsertOnConflictDoNothing { get; set; }
        public bool UsePostgreSqlInsertOverridingSystemValue { get; set; }
        public bool UsePostgreSqlInsertOverridingUserValue { get; set; }
        public bool UsePostgreSqlTimeZone { get; set; }
        public bool UsePostgreSqlUnprepare { get; set; }
        public bool UseRowsAffected { get; set; }
        public bool UseStopwatchForSqlExecutingTime { get; set; }
        public bool UseStream { get; set; }
        public bool UseTableLock { get; set; }
        public bool UseTempDbForColumnEncrypted { get; set; }
        public bool ValidateAllDestinationMapped { get; set; }
        public bool ValidateAllSourceMapped { get; set; }
        public bool ValidateNoDuplicateKey { get; set; }
        /// <summary>The action Execute runs.</summary>
        internal BulkOperationActionType ActionType;

        /// <summary>The provider dialect: schema, SQL and the executor.</summary>
        internal BulkOperationBase Mapper;

        /// <summary>The audit entries the batches add, possibly from several threads.</summary>
        internal ConcurrentBag<AuditEntry> AuditBag = new ConcurrentBag<AuditEntry>();

        public bool SynchronizeKeepIdentity { get; set; }

        /// <summary>Parameter names number rows from the start of the source rather than of the batch.</summary>
        internal bool UseAbsoluteParameterIndex;

        /// <summary>Parameter names carry the batch prefix, so commands of several batches can run together.</summary>
        internal bool UseBatchPrefix;

        internal string BatchPrefix;

        /// <summary>The staging rows are numbered per key, so one row a key is merged.</summary>
        internal bool EnableRowNumber;

        internal bool UsePermanentTable;

        /// <summary>A configuration callback has already run on this operation.</summary>
        internal bool IsPreconfigured;

        internal bool IncludeGraphMerge;

        internal bool IncludeGraphUpdate;

        /// <summary>Rows of derived types are written with the given entity type.</summary>
        internal bool ForceUseSpecificType;

        /// <summary>The graph of entities a save or an IncludeGraph operation works through.</summary>
        internal SavingSelector SavingSelector;

        internal object ReaderOptions;

        /// <summary>The rows come from the change tracker's modification commands.</summary>
        internal bool UsesModificationCommands;

        internal List<ModificationCommand> ModificationCommands;

        public CancellationToken CancellationToken { get; set; }

        /// <summary>Runs once the operation and its batches are done.</summary>
        internal Action<BulkOperation> CompletedCallback;

        public Type EntityType { get; set; }

        /// <summary>The entity type of the context model the rows belong to.</summary>
        internal IEntityType ModelEntityType;

        /// <summary>The self-hierarchy settings of an IncludeGraph operation.</summary>
        internal BulkOperationInfo BulkOperationInfo;

        /// <summary>Destination column names by source name.</summary>
        internal Dictionary<string, string> ColumnNameMappings;

        /// <summary>Runs before each command or bulk copy, with the text logged for it.</summary>
        public Action<object, StringBuilder> AddLogExecuting { get; set; }

        /// <summary>Runs after each command or bulk copy, with the text logged for it.</summary>
        public Action<object, StringBuilder> AddLogExecuted { get; set; }

        /// <summary>Starts the name of every parameter the generated commands use.</summary>
        public string CommandParameterPrefix { get; set; }

        /// <summary>
        /// The statements return the rows they touch even when no column asks for it: for the audit,
        /// and to count the rows affected.
        /// </summary>
        internal bool ForceOutput => UseAudit || UseRowsAffected || ForceRowsAffectedValidation;

        internal bool _isDapperPlus;

        internal bool _isLinqToSql;

        /// <summary>The PostConfiguration callback of BulkOperation&lt;T&gt;, run before the operation executes.</summary>
        internal Delegate _postConfiguration;

        /// <summary>The property mappings the column resolution reads, by mapping name.</summary>
        internal Dictionary<string, PropertyZInfo> _propertyMappings = new Dictionary<string, PropertyZInfo>();

        internal List<string> _addOrUpdateInputNames;

        internal List<string> _addOrUpdateInputOutputNames;

        internal List<string> _addOrUpdateOutputNames;

        internal LambdaExpression ColumnAddOrUpdateInputExpressionValue;

        internal LambdaExpression ColumnAddOrUpdateInputOutputExpressionValue;

        internal LambdaExpression ColumnAddOrUpdateOutputExpressionValue;

        internal LambdaExpression AutoMapKeyExpressionValue;

        internal LambdaExpression AutoMapIdentityExpressionValue;

        internal LambdaExpression QueryFilterPrimaryKeyExpressionValue;
        internal LambdaExpression LambdaQueryFilterPrimaryKeyExpression { get { return QueryFilterPrimaryKeyExpressionValue; } set { QueryFilterPrimaryKeyExpressionValue = value; } }

        internal bool AlwaysBuildCommand;

        internal bool AuditRetainList;

        /// <summary>The column mappings a BasicBulkOperation gives by name and direction.</summary>
        internal IEnumerable<BasicColumnMapping> basicMappings;

        /// <summary>The column mappings a BasicBulkOperation&lt;T&gt; gives.</summary>
        internal IEnumerable<ColumnMappingBase> sourceMappings;

        /// <summary>The ColumnMappings of BulkOperation&lt;T&gt;.</summary>
        internal IEnumerable<ColumnMapping> objectSources;

        internal int BatchChunkCount;

        internal int? BulkCopyOptions;

        internal bool BulkInsertDeferred;

        internal bool? BulkInsertType;

        internal bool BulkMergeType;

        internal bool BulkUpdateType;

        internal bool BulkSynchronizePreserveInsertOrder;

        internal List<PropertyAccessor> ColumnMappingsExtended = new List<PropertyAccessor>();

        internal List<string> ColumnMappingNamesExtended = new List<string>();

        /// <summary>The destination column of each model property BuildColumnMappings mapped, by path.</summary>
        internal Dictionary<string, string> AddedColumns;

        internal Dictionary<ColumnMapping, BulkPropertyResolver> ColumnMappingsDic = new Dictionary<ColumnMapping, BulkPropertyResolver>();

        internal Func<string, object, object> ColumnValueFunction;

        internal string ConcurrencyCondition;

        internal string ConcurrencyDeleteCondition;

        internal string ConcurrencyMergeCondition;

        internal string ConcurrencySynchronizeCondition;

        /// <summary>How each mapped model property is read and written back, by path.</summary>
        internal Dictionary<string, BulkPropertyResolver> PropertyResolvers = new Dictionary<string, BulkPropertyResolver>();

        internal string CurrentTemporaryTableName;

        internal IEnumerable<BulkBatch> DataRows;

        internal bool DefaultRowCheck;

        internal int DirectActionMaxCount = 20;

        internal bool DisableTemporaryTableIndex;

        /// <summary>Unchanged rows are left out of the output.</summary>
        internal bool ExcludeUnmodifiedRowsFromOutput;

        /// <summary>The operation runs for BulkSaveChanges.</summary>
        internal bool IsBulkSaveChanges;

        /// <summary>The identity column to read inserted rows back by, when keys are not read back.</summary>
        internal Column OutputIdentityColumn;

        internal bool dwi;

        internal bool dwk;

        internal bool DropTemporaryTable;

        internal int? ErrorThreshold;

        internal bool ExcludeComputedColumns;

        internal bool ExcludeIdentityColumns;

        internal LambdaExpression IncludeQueryFilter;

        internal LambdaExpression ExcludeQueryFilter;

        internal List<string> FirstColumnList;

        internal List<string> SecondColumnList;

        internal List<string> ThirdColumnList;

        internal List<BulkOperation> GraphOperations;

        internal BulkOperation GraphParent;

        internal bool HasComputedColumns;

        internal bool HasDuplicateAlias;

        internal bool HasIdentityColumn;

        internal bool HasKeyColumns;

        internal bool HasMixedEntityTypes;

        internal bool hasNoActionOutput;

        internal bool HasOutput;

        internal bool IgnoreIdentityColumn;

        internal Delegate IncludeGraphBuilder;

        internal bool IncludeIdentity;

        internal string InputColumnNames;

        internal string OutputColumnNames;

        internal bool InputValuesOnly;

        internal bool OutputValuesOnly;

        internal int InternalBatchSize;

        internal InternalBulkAction InternalBulkAction;

        internal bool InternalIncludeGraph;

        internal InternalOptions InternalOptions = new InternalOptions();

        internal InternalTransactionType InternalTransactionMode;

        internal bool IsBatchPart;

        internal bool IsColumnsFromMetadata;

        internal bool IsConnectionOwned;

        internal bool IsMergeStatementRequired;

        internal bool IsPrepareOnly;

        internal bool IsSingleAction;

        internal bool IsSyncFromDatabaseValues;

        internal bool IsTransactional => Transaction != null;

        internal int MaxCommandsPerSet;

        internal bool SynchronizeUsesMergeResult;

        internal BulkOptimizedAnalysis OptimizedAnalysis;

        internal string OptionClause;

        internal bool OutputIdentity;

        internal int ParallelBatchFactor;

        internal int ParallelMinBatchCount;

        internal SavingSelector ParentSavingSelector;

        internal List<BulkBatch> PendingBatches;

        internal ProviderInfo ProviderInfo;

        internal string QueryHintSql;

        internal Dictionary<string, string> RelationalModificationColumnNameByName = new Dictionary<string, string>();

        internal bool RequiresWritableMode;

        internal bool ResolveTableNames;

        internal List<string> RetainedNames;

        internal List<string> RetainedAlternateNames;

        internal List<string> RetainedSecondaryNames;

        internal bool SkipInternalTransaction;

        internal bool SkipOptimizationCheck;

        internal bool SkipTypeGrouping;

        internal bool SkipValidation;

        internal LambdaExpression SourceQuery;

        internal LambdaExpression TargetQuery;

        internal List<Func<DbCommand, string, string>> StagingTableFilterFormulaParameters = new List<Func<DbCommand, string, string>>();

        internal bool UnlimitedTimeout;

        internal bool UseBulkOptions;

        internal bool UseExternalEntityType;

        internal bool UseIncludeGraph;

        internal bool UseResultTracking;

        internal bool UseRowVersion;

        internal bool UseSelectForExisting;

        internal bool UseSelectOutput;

        internal bool UsesQueryFilter;

        internal bool UseSmartMatchNames;

        /// <summary>The inserted entities stay tracked by the context after the operation.</summary>
        public bool TrackInsertedEntities { get; set; }

        /// <summary>Customizes the BatchDelete a DeleteFromQuery of this operation builds.</summary>
        public Action<Z.EntityFramework.Extensions.BatchDelete> BatchDeleteBuilder { get; set; }

        /// <summary>Customizes the BatchUpdate an UpdateFromQuery of this operation builds.</summary>
        public Action<Z.EntityFramework.Extensions.BatchUpdate> BatchUpdateBuilder { get; set; }

        /// <summary>The updated entities stay tracked by the context after the operation.</summary>
        public bool TrackUpdatedEntities { get; set; }

        /// <summary>The entries of the operation are made in the context's own state manager.</summary>
        public bool UseContextStateManager { get; set; }

        internal bool HasIncludeGraphOperationBuilder => IncludeGraphOperationBuilder != null;

        /// <summary>The members ColumnAddOrUpdateInputExpression selects.</summary>
        internal IEnumerable<PropertyAccessor> ColumnAddOrUpdateInputMembers => ExpressionExtensions2.ToMemberPaths(ColumnAddOrUpdateInputExpressionValue);

        internal IEnumerable<PropertyAccessor> ColumnAddOrUpdateInputOutputMembers => ExpressionExtensions2.ToMemberPaths(ColumnAddOrUpdateInputOutputExpressionValue);

        internal IEnumerable<PropertyAccessor> ColumnAddOrUpdateOutputMembers => ExpressionExtensions2.ToMemberPaths(ColumnAddOrUpdateOutputExpressionValue);

        /// <summary>Values are read as the entities hold them, none made by a value generator.</summary>
        internal bool RequiresValueGeneration()
        {
            return DisableValueGenerated;
        }

        /// <summary>Computed columns are left out of the mapping.</summary>
        internal bool IsComputedColumnDisabled()
        {
            return ExcludeComputedColumns;
        }

        /// <summary>The user mapped the columns already, so the model adds none.</summary>
        internal bool HasUserColumnMappings()
        {
            return (ColumnMappings != null && ColumnMappings.Count > 0) || (objectSources != null && objectSources.Any());
        }

        /// <summary>The operations of a graph append their audit entries to one list.</summary>
        internal void InitializeAuditIncludeGraph()
        {
            if (UseAudit)
            {
                AuditRetainList = true;
                AuditEntries ??= new List<AuditEntry>();
            }
        }

        /// <summary>The columns an insert can write: input columns that are not identity columns.</summary>
        private List<ColumnMapping2> GetInsertableColumns()
        {
            return Context.InputColumns.Where(x => x.Column == null || !x.Column.IsIdentity).ToList();
        }

        /// <summary>The columns an update can set: input columns that are neither keys nor identity columns.</summary>
        private List<ColumnMapping2> GetUpdatableColumns()
        {
            return Context.InputColumns.Where(x => !x.IsPrimaryKey && (x.Column == null || !x.Column.IsIdentity)).ToList();
        }

        /// <summary>
        /// Batches moved back into a queue that already holds batches for the same temporary
        /// table get a table of their own, so the two never share one.
        /// </summary>
        internal static void MergeBatches(List<BulkBatch> batches, List<BulkBatch> allBatches)
        {
            var usedNames = new HashSet<string>(allBatches.Except(batches).Where(x => x.TableName != null).Select(x => x.TableName));

            foreach (var group in batches.Where(x => x.TableName != null && usedNames.Contains(x.TableName)).GroupBy(x => x.TableName).ToList())
            {
                var newName = group.Key + "_" + Guid.NewGuid().ToString("N");
                foreach (var batch in group)
                {
                    batch.TableName = newName;
                }
            }
        }
    }
}
