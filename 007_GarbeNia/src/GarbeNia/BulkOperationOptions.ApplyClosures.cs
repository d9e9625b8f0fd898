/*
 * Defines private holder types nested in the options class, each keeping one value in a public
 * field and offering one internal method that assigns that value to the matching member of a
 * BulkOperation passed in. Each apply method takes a BulkOperation and returns void, so it fits
 * Action<BulkOperation>. A value set on a holder reaches an operation only when that method is
 * invoked, and it is the field's value at that moment that is written. Holders of strings, lists,
 * delegates, expressions, a StringBuilder, a Stopwatch and an Assembly hand over references the
 * operation then shares. Bool, int and TimeSpan holders hand over copies.
 */
namespace GarbeNia
#pragma warning restore CS0219, CS8600, CS8601, CS8602, CS8603, CS8604, CS8618, CS8625, CS8632
{
    public partial class BulkOperationOptions : System.IDisposable
    {
        /// <summary>
        /// Carries the insert staging-table filter formula text. A holder whose field is never
        /// assigned still writes null onto the operation's member, because string fields default to
        /// null; the apply method does not skip the assignment in that case.
        /// </summary>
        private sealed class InsertStagingTableFilterFormulaState
        {
            /// <summary>
            /// Public and writable after construction. The string held here when the apply method
            /// runs is what the operation receives, so an assignment made after the holder is built
            /// but before the call still takes effect.
            /// </summary>
            public string InsertStagingTableFilterFormula;
            /// <summary>
            /// Does nothing beyond what the implicit parameterless constructor would do, so the
            /// field starts at null.
            /// </summary>
            public InsertStagingTableFilterFormulaState() { }
            /// <summary>
            /// If i is null, the member access throws NullReferenceException before anything is
            /// written, since nothing here checks the argument.
            /// </summary>
            internal void ApplyInsertStagingTableFilterFormula(BulkOperation i)
            {
                i.InsertStagingTableFilterFormula = InsertStagingTableFilterFormula;
            }
        }
        /// <summary>
        /// Same shape for the update staging-table filter formula. Running the apply method twice
        /// against one operation writes the field's current value both times, so a change to the
        /// field in between shows up on the second run.
        /// </summary>
        private sealed class UpdateStagingTableFilterFormulaState
        {
            public string UpdateStagingTableFilterFormula;
            public UpdateStagingTableFilterFormulaState() { }
            internal void ApplyUpdateStagingTableFilterFormula(BulkOperation i)
            {
                i.UpdateStagingTableFilterFormula = UpdateStagingTableFilterFormula;
            }
        }
        /// <summary>
        /// Delete counterpart of the two staging-table filter holders. Each of the three targets a
        /// different member, so applying one leaves the other two members of the operation as they
        /// were.
        /// </summary>
        private sealed class DeleteStagingTableFilterFormulaState
        {
            public string DeleteStagingTableFilterFormula;
            public DeleteStagingTableFilterFormulaState() { }
            internal void ApplyDeleteStagingTableFilterFormula(BulkOperation i)
            {
                i.DeleteStagingTableFilterFormula = DeleteStagingTableFilterFormula;
            }
        }
        /// <summary>
        /// Holds the destination-table filter formula for synchronize deletes. One holder instance
        /// can be applied to several operations, and each receives the same string reference.
        /// </summary>
        private sealed class SynchronizeDeleteDestinationTableFilterFormulaState
        {
            public string SynchronizeDeleteDestinationTableFilterFormula;
            public SynchronizeDeleteDestinationTableFilterFormulaState() { }
            internal void ApplySynchronizeDeleteDestinationTableFilterFormula(BulkOperation i)
            {
                i.SynchronizeDeleteDestinationTableFilterFormula = SynchronizeDeleteDestinationTableFilterFormula;
            }
        }
        /// <summary>
        /// Carries the synchronize soft-delete formula. An empty string and null are distinct
        /// values here, and the apply method passes either one through unchanged.
        /// </summary>
        private sealed class SynchronizeSoftDeleteFormulaState
        {
            public string SynchronizeSoftDeleteFormula;
            public SynchronizeSoftDeleteFormulaState() { }
            internal void ApplySynchronizeSoftDeleteFormula(BulkOperation i)
            {
                i.SynchronizeSoftDeleteFormula = SynchronizeSoftDeleteFormula;
            }
        }
        /// <summary>
        /// Starts a run of NotMatchedAnd formula holders for insert, merge and synchronize. Each
        /// has its own holder and its own target member, so setting one implies nothing about the
        /// others.
        /// </summary>
        private sealed class InsertNotMatchedAndFormulaState
        {
            public string InsertNotMatchedAndFormula;
            public InsertNotMatchedAndFormulaState() { }
            internal void ApplyInsertNotMatchedAndFormula(BulkOperation i)
            {
                i.InsertNotMatchedAndFormula = InsertNotMatchedAndFormula;
            }
        }
        private sealed class MergeNotMatchedAndFormulaState
        {
            public string MergeNotMatchedAndFormula;
            public MergeNotMatchedAndFormulaState() { }
            internal void ApplyMergeNotMatchedAndFormula(BulkOperation i)
            {
                i.MergeNotMatchedAndFormula = MergeNotMatchedAndFormula;
            }
        }
        /// <summary>
        /// Synchronize variant of the not-matched formula; its apply method writes only
        /// SynchronizeNotMatchedAndFormula.
        /// </summary>
        private sealed class SynchronizeNotMatchedAndFormulaState
        {
            public string SynchronizeNotMatchedAndFormula;
            public SynchronizeNotMatchedAndFormulaState() { }
            internal void ApplySynchronizeNotMatchedAndFormula(BulkOperation i)
            {
                i.SynchronizeNotMatchedAndFormula = SynchronizeNotMatchedAndFormula;
            }
        }
        /// <summary>
        /// Starts the MatchedAnd formula holders for merge, synchronize, update and delete. They
        /// are independent of the not-matched holders above and of the expression-based condition
        /// holders further down.
        /// </summary>
        private sealed class MergeMatchedAndFormulaState
        {
            public string MergeMatchedAndFormula;
            public MergeMatchedAndFormulaState() { }
            internal void ApplyMergeMatchedAndFormula(BulkOperation i)
            {
                i.MergeMatchedAndFormula = MergeMatchedAndFormula;
            }
        }
        private sealed class SynchronizeMatchedAndFormulaState
        {
            public string SynchronizeMatchedAndFormula;
            public SynchronizeMatchedAndFormulaState() { }
            internal void ApplySynchronizeMatchedAndFormula(BulkOperation i)
            {
                i.SynchronizeMatchedAndFormula = SynchronizeMatchedAndFormula;
            }
        }
        /// <summary>
        /// Update variant. The string is passed as-is, with no trimming, parsing or validation in
        /// this type.
        /// </summary>
        private sealed class UpdateMatchedAndFormulaState
        {
            public string UpdateMatchedAndFormula;
            public UpdateMatchedAndFormulaState() { }
            internal void ApplyUpdateMatchedAndFormula(BulkOperation i)
            {
                i.UpdateMatchedAndFormula = UpdateMatchedAndFormula;
            }
        }
        /// <summary>
        /// Delete variant, following the same assign-on-apply pattern as the other MatchedAnd
        /// holders.
        /// </summary>
        private sealed class DeleteMatchedAndFormulaState
        {
            public string DeleteMatchedAndFormula;
            public DeleteMatchedAndFormulaState() { }
            internal void ApplyDeleteMatchedAndFormula(BulkOperation i)
            {
                i.DeleteMatchedAndFormula = DeleteMatchedAndFormula;
            }
        }
        /// <summary>
        /// Starts the PrimaryKeyAnd formula holders. The update and merge holders have class names
        /// that mirror their targets; the ones after them do not.
        /// </summary>
        private sealed class UpdatePrimaryKeyAndFormulaState
        {
            public string UpdatePrimaryKeyAndFormula;
            public UpdatePrimaryKeyAndFormulaState() { }
            internal void ApplyUpdatePrimaryKeyAndFormula(BulkOperation i)
            {
                i.UpdatePrimaryKeyAndFormula = UpdatePrimaryKeyAndFormula;
            }
        }
        private sealed class MergePrimaryKeyAndFormulaState
        {
            public string MergePrimaryKeyAndFormula;
            public MergePrimaryKeyAndFormulaState() { }
            internal void ApplyMergePrimaryKeyAndFormula(BulkOperation i)
            {
                i.MergePrimaryKeyAndFormula = MergePrimaryKeyAndFormula;
            }
        }
        /// <summary>
        /// The class name says KeyFormula, but the apply body writes InsertPrimaryKeyAndFormula.
        /// Match holders to targets by their assignment, not by the class name.
        /// </summary>
        private sealed class InsertKeyFormulaState
        {
            public string InsertPrimaryKeyAndFormula;
            public InsertKeyFormulaState() { }
            internal void ApplyInsertPrimaryKeyAndFormula(BulkOperation i)
            {
                i.InsertPrimaryKeyAndFormula = InsertPrimaryKeyAndFormula;
            }
        }
        /// <summary>
        /// Named DeleteKeyFormulaState, yet its target is DeletePrimaryKeyAndFormula, as its apply
        /// body shows.
        /// </summary>
        private sealed class DeleteKeyFormulaState
        {
            public string DeletePrimaryKeyAndFormula;
            public DeleteKeyFormulaState() { }
            internal void ApplyDeletePrimaryKeyAndFormula(BulkOperation i)
            {
                i.DeletePrimaryKeyAndFormula = DeletePrimaryKeyAndFormula;
            }
        }
        /// <summary>
        /// Holds a CaseSensitiveType value. An unfilled holder writes default(CaseSensitiveType) to
        /// the operation.
        /// </summary>
        private sealed class CaseSensitiveHolder
        {
            public CaseSensitiveType CaseSensitive;
            public CaseSensitiveHolder() { }
            internal void ApplyCaseSensitive(BulkOperation i)
            {
                i.CaseSensitive = CaseSensitive;
            }
        }
        /// <summary>
        /// Targets SynchronizePrimaryKeyAndFormulaDelete. The merge-side counterpart below is a
        /// separate holder, so both must be applied when both values matter.
        /// </summary>
        private sealed class SyncDeleteKeyFormulaState
        {
            public string SynchronizePrimaryKeyAndFormulaDelete;
            public SyncDeleteKeyFormulaState() { }
            internal void ApplySynchronizePrimaryKeyAndFormulaDelete(BulkOperation i)
            {
                i.SynchronizePrimaryKeyAndFormulaDelete = SynchronizePrimaryKeyAndFormulaDelete;
            }
        }
        private sealed class SyncMergeKeyFormulaState
        {
            public string SynchronizePrimaryKeyAndFormulaMerge;
            public SyncMergeKeyFormulaState() { }
            internal void ApplySynchronizePrimaryKeyAndFormulaMerge(BulkOperation i)
            {
                i.SynchronizePrimaryKeyAndFormulaMerge = SynchronizePrimaryKeyAndFormulaMerge;
            }
        }
        /// <summary>
        /// Carries ColumnSynchronizeDeleteKeySubsetFormula. The shortened class name is a loose
        /// link at best, so read the apply body to confirm the target.
        /// </summary>
        private sealed class ColumnSyncDeleteKeyFormulaState
        {
            public string ColumnSynchronizeDeleteKeySubsetFormula;
            public ColumnSyncDeleteKeyFormulaState() { }
            internal void ApplyColumnSynchronizeDeleteKeySubsetFormula(BulkOperation i)
            {
                i.ColumnSynchronizeDeleteKeySubsetFormula = ColumnSynchronizeDeleteKeySubsetFormula;
            }
        }
        /// <summary>
        /// Carries only the on/off flag. The Stopwatch itself comes from the next holder, and the
        /// two are applied independently, so setting the flag does not supply a stopwatch.
        /// </summary>
        private sealed class StopwatchFlagState
        {
            public bool UseStopwatchForSqlExecutingTime;
            public StopwatchFlagState() { }
            internal void ApplyUseStopwatchForSqlExecutingTime(BulkOperation i)
            {
                i.UseStopwatchForSqlExecutingTime = UseStopwatchForSqlExecutingTime;
            }
        }
        private sealed class StopwatchTimerState
        {
            /// <summary>
            /// A reference, not a snapshot. Once applied, starting, stopping or resetting this
            /// Stopwatch through the operation is visible through this field too, and the reverse.
            /// </summary>
            public System.Diagnostics.Stopwatch StopwatchForSqlExecutingTime;
            public StopwatchTimerState() { }
            internal void ApplyStopwatchForSqlExecutingTime(BulkOperation i)
            {
                i.StopwatchForSqlExecutingTime = StopwatchForSqlExecutingTime;
            }
        }
        /// <summary>
        /// Carries a string-taking delegate. The operation receives the same delegate reference,
        /// and a null field gives it a null delegate.
        /// </summary>
        private sealed class LogSinkState
        {
            public System.Action<string> Log;
            public LogSinkState() { }
            internal void ApplyLog(BulkOperation i)
            {
                i.Log = Log;
            }
        }
        private sealed class LogDumpState
        {
            /// <summary>
            /// Shared builder: text appended through the operation after apply lands in this same
            /// StringBuilder, so code keeping a reference to it can read what accumulated.
            /// </summary>
            public System.Text.StringBuilder LogDump;
            public LogDumpState() { }
            internal void ApplyLogDump(BulkOperation i)
            {
                i.LogDump = LogDump;
            }
        }
        private sealed class UseLogDumpState
        {
            /// <summary>
            /// The UseLogDump flag travels separately from the builder above. Applying this holder
            /// does not create or attach a StringBuilder.
            /// </summary>
            public bool UseLogDump;
            public UseLogDumpState() { }
            internal void ApplyUseLogDump(BulkOperation i)
            {
                i.UseLogDump = UseLogDump;
            }
        }
        private sealed class LogExecutingState
        {
            /// <summary>
            /// Delegate taking an object and a StringBuilder. Only the reference is passed on;
            /// nothing here invokes it.
            /// </summary>
            public System.Action<object, System.Text.StringBuilder> AddLogExecuting;
            public LogExecutingState() { }
            internal void ApplyAddLogExecuting(BulkOperation i)
            {
                i.AddLogExecuting = AddLogExecuting;
            }
        }
        private sealed class IgnoreMergeUpdateState
        {
            /// <summary>
            /// Merge-update ignore flag as a plain bool. The value is copied, so changing this
            /// field after apply does not change the operation.
            /// </summary>
            public bool IgnoreOnMergeUpdate;
            public IgnoreMergeUpdateState() { }
            internal void ApplyIgnoreOnMergeUpdate(BulkOperation i)
            {
                i.IgnoreOnMergeUpdate = IgnoreOnMergeUpdate;
            }
        }
        private sealed class IgnoreMergeInsertState
        {
            /// <summary>
            /// Insert-side counterpart of the merge ignore flag, applied on its own.
            /// </summary>
            public bool IgnoreOnMergeInsert;
            public IgnoreMergeInsertState() { }
            internal void ApplyIgnoreOnMergeInsert(BulkOperation i)
            {
                i.IgnoreOnMergeInsert = IgnoreOnMergeInsert;
            }
        }
        private sealed class TestExecuteAsyncState
        {
            /// <summary>
            /// Bool copied on apply; it is false when the holder is never filled.
            /// </summary>
            public bool TestExecuteAsync;
            public TestExecuteAsyncState() { }
            internal void ApplyTestExecuteAsync(BulkOperation i)
            {
                i.TestExecuteAsync = TestExecuteAsync;
            }
        }
        /// <summary>
        /// Starts the Oracle-related holders: one flag, then six hint strings for insert,
        /// select-insert-if-not-exists, update, delete, merge insert and merge update.
        /// </summary>
        private sealed class OracleSequenceIndexState
        {
            public bool UseOracleGlobalSequenceIndexTable;
            public OracleSequenceIndexState() { }
            internal void ApplyUseOracleGlobalSequenceIndexTable(BulkOperation i)
            {
                i.UseOracleGlobalSequenceIndexTable = UseOracleGlobalSequenceIndexTable;
            }
        }
        private sealed class OracleInsertHintState
        {
            /// <summary>
            /// Hint text passed unchanged. This type adds no SQL syntax or escaping around it.
            /// </summary>
            public string OracleInsertTableHintSql;
            public OracleInsertHintState() { }
            internal void ApplyOracleInsertTableHintSql(BulkOperation i)
            {
                i.OracleInsertTableHintSql = OracleInsertTableHintSql;
            }
        }
        private sealed class OracleSelectInsertHintState
        {
            public string OracleSelectInsertIfNotExistsTableHintSql;
            public OracleSelectInsertHintState() { }
            internal void ApplyOracleSelectInsertIfNotExistsTableHintSql(BulkOperation i)
            {
                i.OracleSelectInsertIfNotExistsTableHintSql = OracleSelectInsertIfNotExistsTableHintSql;
            }
        }
        private sealed class OracleUpdateHintState
        {
            public string OracleUpdateTableHintSql;
            public OracleUpdateHintState() { }
            internal void ApplyOracleUpdateTableHintSql(BulkOperation i)
            {
                i.OracleUpdateTableHintSql = OracleUpdateTableHintSql;
            }
        }
        private sealed class OracleDeleteHintState
        {
            public string OracleDeleteTableHintSql;
            public OracleDeleteHintState() { }
            internal void ApplyOracleDeleteTableHintSql(BulkOperation i)
            {
                i.OracleDeleteTableHintSql = OracleDeleteTableHintSql;
            }
        }
        private sealed class OracleMergeInsertHintState
        {
            public string OracleMergeInsertTableHintSql;
            public OracleMergeInsertHintState() { }
            internal void ApplyOracleMergeInsertTableHintSql(BulkOperation i)
            {
                i.OracleMergeInsertTableHintSql = OracleMergeInsertTableHintSql;
            }
        }
        /// <summary>
        /// Last of the six hint holders. Each hint targets its own member, so they can be applied
        /// in any order.
        /// </summary>
        private sealed class OracleMergeUpdateHintState
        {
            public string OracleMergeUpdateTableHintSql;
            public OracleMergeUpdateHintState() { }
            internal void ApplyOracleMergeUpdateTableHintSql(BulkOperation i)
            {
                i.OracleMergeUpdateTableHintSql = OracleMergeUpdateTableHintSql;
            }
        }
        /// <summary>
        /// Holders from here use the Setter suffix but follow the same pattern: one field, one
        /// apply method and a plain assignment.
        /// </summary>
        private sealed class ForceSelectOutputSetter
        {
            public bool ForceSelectOutput;
            public ForceSelectOutputSetter() { }
            internal void ApplyForceSelectOutput(BulkOperation i)
            {
                i.ForceSelectOutput = ForceSelectOutput;
            }
        }
        private sealed class ParallelBatchByTaskSetter
        {
            /// <summary>
            /// Int fields default to 0, so an unfilled holder writes 0. Example: if the field is
            /// set to 4 and then to 8 before apply, the operation receives 8. If it is set to 8
            /// after apply, the operation keeps 4, because the int was copied.
            /// </summary>
            public int ParallelBatchByTask;
            public ParallelBatchByTaskSetter() { }
            internal void ApplyParallelBatchByTask(BulkOperation i)
            {
                i.ParallelBatchByTask = ParallelBatchByTask;
            }
        }
        private sealed class ParallelMinBatchSetter
        {
            /// <summary>
            /// Independent of ParallelBatchByTask. Applying one of the three parallel counts writes
            /// nothing to the other two.
            /// </summary>
            public int ParallelMinBatch;
            public ParallelMinBatchSetter() { }
            internal void ApplyParallelMinBatch(BulkOperation i)
            {
                i.ParallelMinBatch = ParallelMinBatch;
            }
        }
        private sealed class ParallelMinRecordSetter
        {
            public int ParallelMinRecord;
            public ParallelMinRecordSetter() { }
            internal void ApplyParallelMinRecord(BulkOperation i)
            {
                i.ParallelMinRecord = ParallelMinRecord;
            }
        }
        private sealed class UseParallelSetter
        {
            /// <summary>
            /// The UseParallel flag is separate from the three counts above. Applying this holder
            /// leaves the operation's count members untouched.
            /// </summary>
            public bool UseParallel;
            public UseParallelSetter() { }
            internal void ApplyUseParallel(BulkOperation i)
            {
                i.UseParallel = UseParallel;
            }
        }
        /// <summary>
        /// Starts the PostgreSQL flags. Each bool is copied when applied and is false when the
        /// holder is never filled.
        /// </summary>
        private sealed class UsePostgreSqlInsertOverridingSystemValueSetter
        {
            public bool UsePostgreSqlInsertOverridingSystemValue;
            public UsePostgreSqlInsertOverridingSystemValueSetter() { }
            internal void ApplyUsePostgreSqlInsertOverridingSystemValue(BulkOperation i)
            {
                i.UsePostgreSqlInsertOverridingSystemValue = UsePostgreSqlInsertOverridingSystemValue;
            }
        }
        private sealed class UsePostgreOnMergeSqlInsertOnConflictDoUpdateSetter
        {
            public bool UsePostgreOnMergeSqlInsertOnConflictDoUpdate;
            public UsePostgreOnMergeSqlInsertOnConflictDoUpdateSetter() { }
            internal void ApplyUsePostgreOnMergeSqlInsertOnConflictDoUpdate(BulkOperation i)
            {
                i.UsePostgreOnMergeSqlInsertOnConflictDoUpdate = UsePostgreOnMergeSqlInsertOnConflictDoUpdate;
            }
        }
        /// <summary>
        /// OverridingUserValue flag, held apart from the OverridingSystemValue flag above. Applying
        /// one does not touch the other.
        /// </summary>
        private sealed class UsePostgreSqlInsertOverridingUserValueSetter
        {
            public bool UsePostgreSqlInsertOverridingUserValue;
            public UsePostgreSqlInsertOverridingUserValueSetter() { }
            internal void ApplyUsePostgreSqlInsertOverridingUserValue(BulkOperation i)
            {
                i.UsePostgreSqlInsertOverridingUserValue = UsePostgreSqlInsertOverridingUserValue;
            }
        }
        private sealed class PostgreSqlBinaryImportTimeoutSetter
        {
            /// <summary>
            /// TimeSpan is a value type: it starts at TimeSpan.Zero and is copied on apply. Later
            /// edits to this field do not reach an operation it was already applied to.
            /// </summary>
            public System.TimeSpan PostgreSqlBinaryImportTimeout;
            public PostgreSqlBinaryImportTimeoutSetter() { }
            internal void ApplyPostgreSqlBinaryImportTimeout(BulkOperation i)
            {
                i.PostgreSqlBinaryImportTimeout = PostgreSqlBinaryImportTimeout;
            }
        }
        private sealed class UsePostgreSqlInsertOnConflictDoNothingSetter
        {
            public bool UsePostgreSqlInsertOnConflictDoNothing;
            public UsePostgreSqlInsertOnConflictDoNothingSetter() { }
            internal void ApplyUsePostgreSqlInsertOnConflictDoNothing(BulkOperation i)
            {
                i.UsePostgreSqlInsertOnConflictDoNothing = UsePostgreSqlInsertOnConflictDoNothing;
            }
        }
        private sealed class UsePostgreSqlTimeZoneSetter
        {
            public bool UsePostgreSqlTimeZone;
            public UsePostgreSqlTimeZoneSetter() { }
            internal void ApplyUsePostgreSqlTimeZone(BulkOperation i)
            {
                i.UsePostgreSqlTimeZone = UsePostgreSqlTimeZone;
            }
        }
        private sealed class DisablePostgreSqlSpecializedCastForIdentitySetter
        {
            public bool DisablePostgreSqlSpecializedCastForIdentity;
            public DisablePostgreSqlSpecializedCastForIdentitySetter() { }
            internal void ApplyDisablePostgreSqlSpecializedCastForIdentity(BulkOperation i)
            {
                i.DisablePostgreSqlSpecializedCastForIdentity = DisablePostgreSqlSpecializedCastForIdentity;
            }
        }
        private sealed class UsePostgreSqlGetInformationSchema2Setter
        {
            public bool UsePostgreSqlGetInformationSchema2;
            public UsePostgreSqlGetInformationSchema2Setter() { }
            internal void ApplyUsePostgreSqlGetInformationSchema2(BulkOperation i)
            {
                i.UsePostgreSqlGetInformationSchema2 = UsePostgreSqlGetInformationSchema2;
            }
        }
        private sealed class UsePostgreSqlUnprepareSetter
        {
            public bool UsePostgreSqlUnprepare;
            public UsePostgreSqlUnprepareSetter() { }
            internal void ApplyUsePostgreSqlUnprepare(BulkOperation i)
            {
                i.UsePostgreSqlUnprepare = UsePostgreSqlUnprepare;
            }
        }
        /// <summary>
        /// Key-handling flags begin here. AllowDuplicateKeys and ValidateNoDuplicateKey further
        /// down are separate holders, and nothing in this type reconciles them.
        /// </summary>
        private sealed class AllowDuplicateKeysSetter
        {
            public bool AllowDuplicateKeys;
            public AllowDuplicateKeysSetter() { }
            internal void ApplyAllowDuplicateKeys(BulkOperation i)
            {
                i.AllowDuplicateKeys = AllowDuplicateKeys;
            }
        }
        private sealed class AllowUpdatePrimaryKeysSetter
        {
            public bool AllowUpdatePrimaryKeys;
            public AllowUpdatePrimaryKeysSetter() { }
            internal void ApplyAllowUpdatePrimaryKeys(BulkOperation i)
            {
                i.AllowUpdatePrimaryKeys = AllowUpdatePrimaryKeys;
            }
        }
        private sealed class InsertIfNotExistsSetter
        {
            /// <summary>
            /// Bool copied on apply. Like the key flags around it, it carries no check against
            /// conflicting settings.
            /// </summary>
            public bool InsertIfNotExists;
            public InsertIfNotExistsSetter() { }
            internal void ApplyInsertIfNotExists(BulkOperation i)
            {
                i.InsertIfNotExists = InsertIfNotExists;
            }
        }
        private sealed class DisablePrimaryKeyNullCheckSetter
        {
            public bool DisablePrimaryKeyNullCheck;
            public DisablePrimaryKeyNullCheckSetter() { }
            internal void ApplyDisablePrimaryKeyNullCheck(BulkOperation i)
            {
                i.DisablePrimaryKeyNullCheck = DisablePrimaryKeyNullCheck;
            }
        }
        private sealed class ProviderSetter
        {
            /// <summary>
            /// Holds a ProviderType value. Unfilled, it writes default(ProviderType).
            /// </summary>
            public ProviderType Provider;
            public ProviderSetter() { }
            internal void ApplyProvider(BulkOperation i)
            {
                i.Provider = Provider;
            }
        }
        private sealed class ProviderAssemblySetter
        {
            /// <summary>
            /// Assembly reference passed as-is. A null field gives the operation a null
            /// ProviderAssembly.
            /// </summary>
            public System.Reflection.Assembly ProviderAssembly;
            public ProviderAssemblySetter() { }
            internal void ApplyProviderAssembly(BulkOperation i)
            {
                i.ProviderAssembly = ProviderAssembly;
            }
        }
        private sealed class ResolutionSetter
        {
            public ResolutionType Resolution;
            public ResolutionSetter() { }
            internal void ApplyResolution(BulkOperation i)
            {
                i.Resolution = Resolution;
            }
        }
        private sealed class ForceTriggerResolutionSetter
        {
            public bool ForceTriggerResolution;
            public ForceTriggerResolutionSetter() { }
            internal void ApplyForceTriggerResolution(BulkOperation i)
            {
                i.ForceTriggerResolution = ForceTriggerResolution;
            }
        }
        private sealed class DisableInformationSchemaCacheSetter
        {
            public bool DisableInformationSchemaCache;
            public DisableInformationSchemaCacheSetter() { }
            internal void ApplyDisableInformationSchemaCache(BulkOperation i)
            {
                i.DisableInformationSchemaCache = DisableInformationSchemaCache;
            }
        }
        private sealed class ResultInfoSetter
        {
            /// <summary>
            /// Holds a ResultInfo. Unfilled, the operation receives default(ResultInfo).
            /// </summary>
            public ResultInfo ResultInfo;
            public ResultInfoSetter() { }
            internal void ApplyResultInfo(BulkOperation i)
            {
                i.ResultInfo = ResultInfo;
            }
        }
        private sealed class RowsAffectedSetter
        {
            /// <summary>
            /// A count written onto the operation on apply. It starts at 0 when never filled, and
            /// UseRowsAffected below is a separate holder.
            /// </summary>
            public int RowsAffected;
            public RowsAffectedSetter() { }
            internal void ApplyRowsAffected(BulkOperation i)
            {
                i.RowsAffected = RowsAffected;
            }
        }
        private sealed class UseRowsAffectedSetter
        {
            public bool UseRowsAffected;
            public UseRowsAffectedSetter() { }
            internal void ApplyUseRowsAffected(BulkOperation i)
            {
                i.UseRowsAffected = UseRowsAffected;
            }
        }
        private sealed class ValidateNoDuplicateKeySetter
        {
            public bool ValidateNoDuplicateKey;
            public ValidateNoDuplicateKeySetter() { }
            internal void ApplyValidateNoDuplicateKey(BulkOperation i)
            {
                i.ValidateNoDuplicateKey = ValidateNoDuplicateKey;
            }
        }
        private sealed class DisableTemporaryTableClusteredIndexSetter
        {
            public bool DisableTemporaryTableClusteredIndex;
            public DisableTemporaryTableClusteredIndexSetter() { }
            internal void ApplyDisableTemporaryTableClusteredIndex(BulkOperation i)
            {
                i.DisableTemporaryTableClusteredIndex = DisableTemporaryTableClusteredIndex;
            }
        }
        private sealed class TemporaryTableAppendSqlSetter
        {
            /// <summary>
            /// Appended SQL text passed unchanged; it is null when never filled.
            /// </summary>
            public string TemporaryTableAppendSql;
            public TemporaryTableAppendSqlSetter() { }
            internal void ApplyTemporaryTableAppendSql(BulkOperation i)
            {
                i.TemporaryTableAppendSql = TemporaryTableAppendSql;
            }
        }
        // One captured value each, written onto the operation when the queued action runs.
        private sealed class IgnoreOnSynchronizeInsertHolder
        {
            /// <summary>
            /// List reference, not a copy. Names added to or removed from this list after apply are
            /// seen by the operation, but assigning a new list to this field after apply is not.
            /// </summary>
            public System.Collections.Generic.List<string> IgnoreOnSynchronizeInsertNames;
            /// <summary>
            /// One-line form of the same assignment. There is no explicit constructor, so the
            /// implicit one leaves the list null.
            /// </summary>
            internal void ApplyIgnoreOnSynchronizeInsertNames(BulkOperation i) { i.IgnoreOnSynchronizeInsertNames = IgnoreOnSynchronizeInsertNames; }
        }
        private sealed class IgnoreOnSynchronizeUpdateHolder
        {
            public System.Collections.Generic.List<string> IgnoreOnSynchronizeUpdateNames;
            internal void ApplyIgnoreOnSynchronizeUpdateNames(BulkOperation i) { i.IgnoreOnSynchronizeUpdateNames = IgnoreOnSynchronizeUpdateNames; }
        }
        private sealed class IgnoreOnInsertHolder
        {
            public System.Collections.Generic.List<string> IgnoreOnInsertNames;
            internal void ApplyIgnoreOnInsertNames(BulkOperation i) { i.IgnoreOnInsertNames = IgnoreOnInsertNames; }
        }
        private sealed class IgnoreOnUpdateHolder
        {
            public System.Collections.Generic.List<string> IgnoreOnUpdateNames;
            internal void ApplyIgnoreOnUpdateNames(BulkOperation i) { i.IgnoreOnUpdateNames = IgnoreOnUpdateNames; }
        }
        /// <summary>
        /// MergeMatchedAnd condition names. The paired OneNot holder that follows targets a
        /// different member, so each list is applied on its own.
        /// </summary>
        private sealed class MergeMatchedAndConditionHolder
        {
            public System.Collections.Generic.List<string> MergeMatchedAndConditionNames;
            internal void ApplyMergeMatchedAndConditionNames(BulkOperation i) { i.MergeMatchedAndConditionNames = MergeMatchedAndConditionNames; }
        }
        private sealed class MergeMatchedAndOneNotConditionHolder
        {
            public System.Collections.Generic.List<string> MergeMatchedAndOneNotConditionNames;
            internal void ApplyMergeMatchedAndOneNotConditionNames(BulkOperation i) { i.MergeMatchedAndOneNotConditionNames = MergeMatchedAndOneNotConditionNames; }
        }
        /// <summary>
        /// Update pair of condition-name lists. They have the same sharing rule as the merge pair:
        /// list contents stay linked after apply, but field reassignments do not.
        /// </summary>
        private sealed class UpdateMatchedAndConditionHolder
        {
            public System.Collections.Generic.List<string> UpdateMatchedAndConditionNames;
            internal void ApplyUpdateMatchedAndConditionNames(BulkOperation i) { i.UpdateMatchedAndConditionNames = UpdateMatchedAndConditionNames; }
        }
        private sealed class UpdateMatchedAndOneNotConditionHolder
        {
            public System.Collections.Generic.List<string> UpdateMatchedAndOneNotConditionNames;
            internal void ApplyUpdateMatchedAndOneNotConditionNames(BulkOperation i) { i.UpdateMatchedAndOneNotConditionNames = UpdateMatchedAndOneNotConditionNames; }
        }
        /// <summary>
        /// Delete pair of condition-name lists, each written to its own member.
        /// </summary>
        private sealed class DeleteMatchedAndConditionHolder
        {
            public System.Collections.Generic.List<string> DeleteMatchedAndConditionNames;
            internal void ApplyDeleteMatchedAndConditionNames(BulkOperation i) { i.DeleteMatchedAndConditionNames = DeleteMatchedAndConditionNames; }
        }
        private sealed class DeleteMatchedAndOneNotConditionHolder
        {
            public System.Collections.Generic.List<string> DeleteMatchedAndOneNotConditionNames;
            internal void ApplyDeleteMatchedAndOneNotConditionNames(BulkOperation i) { i.DeleteMatchedAndOneNotConditionNames = DeleteMatchedAndOneNotConditionNames; }
        }
        /// <summary>
        /// Synchronize pair of condition-name lists, completing the non-ignore set for merge,
        /// update, delete and synchronize.
        /// </summary>
        private sealed class SynchronizeMatchedAndConditionHolder
        {
            public System.Collections.Generic.List<string> SynchronizeMatchedAndConditionNames;
            internal void ApplySynchronizeMatchedAndConditionNames(BulkOperation i) { i.SynchronizeMatchedAndConditionNames = SynchronizeMatchedAndConditionNames; }
        }
        private sealed class SynchronizeMatchedAndOneNotConditionHolder
        {
            public System.Collections.Generic.List<string> SynchronizeMatchedAndOneNotConditionNames;
            internal void ApplySynchronizeMatchedAndOneNotConditionNames(BulkOperation i) { i.SynchronizeMatchedAndOneNotConditionNames = SynchronizeMatchedAndOneNotConditionNames; }
        }
        /// <summary>
        /// Ignore-side condition-name lists start here. There is one And/AndOneNot pair each for
        /// merge, delete, update and synchronize.
        /// </summary>
        private sealed class IgnoreOnMergeMatchedAndConditionHolder
        {
            public System.Collections.Generic.List<string> IgnoreOnMergeMatchedAndConditionNames;
            internal void ApplyIgnoreOnMergeMatchedAndConditionNames(BulkOperation i) { i.IgnoreOnMergeMatchedAndConditionNames = IgnoreOnMergeMatchedAndConditionNames; }
        }
        private sealed class IgnoreOnMergeMatchedAndOneNotConditionHolder
        {
            public System.Collections.Generic.List<string> IgnoreOnMergeMatchedAndOneNotConditionNames;
            internal void ApplyIgnoreOnMergeMatchedAndOneNotConditionNames(BulkOperation i) { i.IgnoreOnMergeMatchedAndOneNotConditionNames = IgnoreOnMergeMatchedAndOneNotConditionNames; }
        }
        private sealed class IgnoreOnDeleteMatchedAndConditionHolder
        {
            public System.Collections.Generic.List<string> IgnoreOnDeleteMatchedAndConditionNames;
            internal void ApplyIgnoreOnDeleteMatchedAndConditionNames(BulkOperation i) { i.IgnoreOnDeleteMatchedAndConditionNames = IgnoreOnDeleteMatchedAndConditionNames; }
        }
        private sealed class IgnoreOnDeleteMatchedAndOneNotConditionHolder
        {
            public System.Collections.Generic.List<string> IgnoreOnDeleteMatchedAndOneNotConditionNames;
            internal void ApplyIgnoreOnDeleteMatchedAndOneNotConditionNames(BulkOperation i) { i.IgnoreOnDeleteMatchedAndOneNotConditionNames = IgnoreOnDeleteMatchedAndOneNotConditionNames; }
        }
        private sealed class IgnoreOnUpdateMatchedAndConditionHolder
        {
            public System.Collections.Generic.List<string> IgnoreOnUpdateMatchedAndConditionNames;
            internal void ApplyIgnoreOnUpdateMatchedAndConditionNames(BulkOperation i) { i.IgnoreOnUpdateMatchedAndConditionNames = IgnoreOnUpdateMatchedAndConditionNames; }
        }
        private sealed class IgnoreOnUpdateMatchedAndOneNotConditionHolder
        {
            public System.Collections.Generic.List<string> IgnoreOnUpdateMatchedAndOneNotConditionNames;
            internal void ApplyIgnoreOnUpdateMatchedAndOneNotConditionNames(BulkOperation i) { i.IgnoreOnUpdateMatchedAndOneNotConditionNames = IgnoreOnUpdateMatchedAndOneNotConditionNames; }
        }
        private sealed class IgnoreOnSynchronizeMatchedAndConditionHolder
        {
            public System.Collections.Generic.List<string> IgnoreOnSynchronizeMatchedAndConditionNames;
            internal void ApplyIgnoreOnSynchronizeMatchedAndConditionNames(BulkOperation i) { i.IgnoreOnSynchronizeMatchedAndConditionNames = IgnoreOnSynchronizeMatchedAndConditionNames; }
        }
        private sealed class IgnoreOnSynchronizeMatchedAndOneNotConditionHolder
        {
            public System.Collections.Generic.List<string> IgnoreOnSynchronizeMatchedAndOneNotConditionNames;
            /// <summary>
            /// Last list holder. An unfilled one writes a null list rather than an empty one.
            /// </summary>
            internal void ApplyIgnoreOnSynchronizeMatchedAndOneNotConditionNames(BulkOperation i) { i.IgnoreOnSynchronizeMatchedAndOneNotConditionNames = IgnoreOnSynchronizeMatchedAndOneNotConditionNames; }
        }
        /// <summary>
        /// Int holders without explicit constructors. Each starts at 0 and copies its value on
        /// apply.
        /// </summary>
        private sealed class BatchSizeHolder
        {
            public int BatchSize;
            internal void ApplyBatchSize(BulkOperation i) { i.BatchSize = BatchSize; }
        }
        private sealed class CombineMaxCommandHolder
        {
            public int CombineMaxCommand;
            internal void ApplyCombineMaxCommand(BulkOperation i) { i.CombineMaxCommand = CombineMaxCommand; }
        }
        private sealed class BatchTimeoutHolder
        {
            /// <summary>
            /// BatchTimeout is copied like the other ints, so a later change to this field is not
            /// seen by an operation it was already applied to.
            /// </summary>
            public int BatchTimeout;
            internal void ApplyBatchTimeout(BulkOperation i) { i.BatchTimeout = BatchTimeout; }
        }
        /// <summary>
        /// Expression holders from here name their field PendingExpression and their method Apply.
        /// The target member appears only in the apply body; this one writes
        /// SynchronizeMatchedAndOneNotConditionExpression.
        /// </summary>
        private sealed class SynchronizeMatchedAndOneNotConditionState
        {
            /// <summary>
            /// Stores the expression tree itself. Apply neither compiles nor inspects it, and a
            /// null field writes null.
            /// </summary>
            public System.Linq.Expressions.Expression<System.Func<object, object>> PendingExpression;
            /// <summary>
            /// Each class has a single Apply method, so a method group such as state.Apply converts
            /// unambiguously to Action&lt;BulkOperation&gt;.
            /// </summary>
            internal void Apply(BulkOperation i) { i.SynchronizeMatchedAndOneNotConditionExpression = PendingExpression; }
        }
        private sealed class IgnoreOnMergeMatchedAndConditionState
        {
            public System.Linq.Expressions.Expression<System.Func<object, object>> PendingExpression;
            internal void Apply(BulkOperation i) { i.IgnoreOnMergeMatchedAndConditionExpression = PendingExpression; }
        }
        private sealed class IgnoreOnMergeMatchedAndOneNotConditionState
        {
            public System.Linq.Expressions.Expression<System.Func<object, object>> PendingExpression;
            internal void Apply(BulkOperation i) { i.IgnoreOnMergeMatchedAndOneNotConditionExpression = PendingExpression; }
        }
        /// <summary>
        /// Expression trees are immutable. Sharing the reference between holder and operation
        /// cannot let either side alter the other's tree; only reassigning the field breaks the
        /// link.
        /// </summary>
        private sealed class IgnoreOnDeleteMatchedAndConditionState
        {
            public System.Linq.Expressions.Expression<System.Func<object, object>> PendingExpression;
            internal void Apply(BulkOperation i) { i.IgnoreOnDeleteMatchedAndConditionExpression = PendingExpression; }
        }
        private sealed class IgnoreOnDeleteMatchedAndOneNotConditionState
        {
            public System.Linq.Expressions.Expression<System.Func<object, object>> PendingExpression;
            internal void Apply(BulkOperation i) { i.IgnoreOnDeleteMatchedAndOneNotConditionExpression = PendingExpression; }
        }
        private sealed class IgnoreOnUpdateMatchedAndConditionState
        {
            public System.Linq.Expressions.Expression<System.Func<object, object>> PendingExpression;
            internal void Apply(BulkOperation i) { i.IgnoreOnUpdateMatchedAndConditionExpression = PendingExpression; }
        }
        private sealed class IgnoreOnUpdateMatchedAndOneNotConditionState
        {
            public System.Linq.Expressions.Expression<System.Func<object, object>> PendingExpression;
            internal void Apply(BulkOperation i) { i.IgnoreOnUpdateMatchedAndOneNotConditionExpression = PendingExpression; }
        }
        private sealed class IgnoreOnSynchronizeMatchedAndConditionState
        {
            public System.Linq.Expressions.Expression<System.Func<object, object>> PendingExpression;
            internal void Apply(BulkOperation i) { i.IgnoreOnSynchronizeMatchedAndConditionExpression = PendingExpression; }
        }
        private sealed class IgnoreOnSynchronizeMatchedAndOneNotConditionState
        {
            public System.Linq.Expressions.Expression<System.Func<object, object>> PendingExpression;
            internal void Apply(BulkOperation i) { i.IgnoreOnSynchronizeMatchedAndOneNotConditionExpression = PendingExpression; }
        }
        /// <summary>
        /// Coalesce expressions begin here. Merge update, synchronize update and plain update each
        /// have a plain variant and a Destination variant in separate holders.
        /// </summary>
        private sealed class CoalesceOnMergeUpdateState
        {
            public System.Linq.Expressions.Expression<System.Func<object, object>> PendingExpression;
            internal void Apply(BulkOperation i) { i.CoalesceOnMergeUpdateExpression = PendingExpression; }
        }
        private sealed class CoalesceDestinationOnMergeUpdateState
        {
            public System.Linq.Expressions.Expression<System.Func<object, object>> PendingExpression;
            internal void Apply(BulkOperation i) { i.CoalesceDestinationOnMergeUpdateExpression = PendingExpression; }
        }
        private sealed class CoalesceOnSynchronizeUpdateState
        {
            public System.Linq.Expressions.Expression<System.Func<object, object>> PendingExpression;
            internal void Apply(BulkOperation i) { i.CoalesceOnSynchronizeUpdateExpression = PendingExpression; }
        }
        private sealed class CoalesceDestinationOnSynchronizeUpdateState
        {
            public System.Linq.Expressions.Expression<System.Func<object, object>> PendingExpression;
            internal void Apply(BulkOperation i) { i.CoalesceDestinationOnSynchronizeUpdateExpression = PendingExpression; }
        }
        private sealed class CoalesceOnUpdateState
        {
            public System.Linq.Expressions.Expression<System.Func<object, object>> PendingExpression;
            internal void Apply(BulkOperation i) { i.CoalesceOnUpdateExpression = PendingExpression; }
        }
        private sealed class CoalesceDestinationOnUpdateState
        {
            public System.Linq.Expressions.Expression<System.Func<object, object>> PendingExpression;
            internal void Apply(BulkOperation i) { i.CoalesceDestinationOnUpdateExpression = PendingExpression; }
        }
        /// <summary>
        /// Input expressions for merge update, merge insert and synchronize update. Each is applied
        /// separately, with no shared state between the three holders.
        /// </summary>
        private sealed class OnMergeUpdateInputState
        {
            public System.Linq.Expressions.Expression<System.Func<object, object>> PendingExpression;
            internal void Apply(BulkOperation i) { i.OnMergeUpdateInputExpression = PendingExpression; }
        }
        private sealed class OnMergeInsertInputState
        {
            public System.Linq.Expressions.Expression<System.Func<object, object>> PendingExpression;
            internal void Apply(BulkOperation i) { i.OnMergeInsertInputExpression = PendingExpression; }
        }
        private sealed class OnSynchronizeUpdateInputState
        {
            public System.Linq.Expressions.Expression<System.Func<object, object>> PendingExpression;
            /// <summary>
            /// Last holder. Like the rest, it assigns a single member and returns nothing.
            /// </summary>
            internal void Apply(BulkOperation i) { i.OnSynchronizeUpdateInputExpression = PendingExpression; }
        }
    }
}
