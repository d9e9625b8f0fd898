/*
 * Holds individual option values in small private carrier types. Each carrier pairs one public
 * field with an internal method that assigns that field to the matching property of a
 * BulkOperation passed in. The carriers never refer to one another and share no state: each reads
 * only its own field and writes one property on the given operation. The field must be set before
 * the Apply call, because Apply reads it at that moment. For value-typed fields, a later change is
 * not seen by the operation until Apply runs again.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.Text;

namespace GarbeNia
{
    public partial class BulkOperationOptions : IDisposable
    {
        /// <summary>
        /// Carries one string for the operation's SynchronizeNotMatchedAndFormula property.
        /// </summary>
        private sealed class SynchronizeNotMatchedState
        {
            /// <summary>
            /// Public and mutable, so any code that can reach the instance may set it. If it is
            /// never assigned, it stays null.
            /// </summary>
            public string SynchronizeNotMatchedAndFormulaValue;

            /// <summary>
            /// Passes the field as it stands, null included, with no check or fallback. Whatever
            /// the property held before is replaced.
            /// </summary>
            internal void ApplySynchronizeNotMatchedAndFormula(BulkOperation operation)
            {
                operation.SynchronizeNotMatchedAndFormula = SynchronizeNotMatchedAndFormulaValue;
            }
        }

        /// <summary>
        /// Same pattern as the carrier above, applied to the merge step's matched formula.
        /// </summary>
        private sealed class MergeMatchedState
        {
            public string MergeMatchedAndFormulaValue;

            /// <summary>
            /// Assigning a string shares the reference. Strings cannot be changed in place, so the
            /// value the operation receives cannot shift after this call.
            /// </summary>
            internal void ApplyMergeMatchedAndFormula(BulkOperation operation)
            {
                operation.MergeMatchedAndFormula = MergeMatchedAndFormulaValue;
            }
        }

        /// <summary>
        /// Carrier for the synchronize matched formula. Its type name uses a Binding suffix while
        /// its neighbours above use State, but the behaviour is the same.
        /// </summary>
        private sealed class SynchronizeMatchedAndFormulaBinding
        {
            public string SynchronizeMatchedAndFormulaValue;

            /// <summary>
            /// Replaces operation.SynchronizeMatchedAndFormula outright. Nothing here combines the
            /// new text with an existing value.
            /// </summary>
            internal void ApplySynchronizeMatchedAndFormula(BulkOperation operation)
            {
                operation.SynchronizeMatchedAndFormula = SynchronizeMatchedAndFormulaValue;
            }
        }

        /// <summary>
        /// Holds the update step's matched formula until Apply copies it across.
        /// </summary>
        private sealed class UpdateMatchedAndFormulaBinding
        {
            public string UpdateMatchedAndFormulaValue;

            internal void ApplyUpdateMatchedAndFormula(BulkOperation operation)
            {
                operation.UpdateMatchedAndFormula = UpdateMatchedAndFormulaValue;
            }
        }

        /// <summary>
        /// Delete step's matched formula. An empty string and null both pass through unchanged,
        /// because Apply does not inspect the text.
        /// </summary>
        private sealed class DeleteMatchedAndFormulaBinding
        {
            public string DeleteMatchedAndFormulaValue;

            internal void ApplyDeleteMatchedAndFormula(BulkOperation operation)
            {
                operation.DeleteMatchedAndFormula = DeleteMatchedAndFormulaValue;
            }
        }

        /// <summary>
        /// Carrier for the primary key formula used by the update step. The next three carriers
        /// follow the same shape for merge, insert and delete.
        /// </summary>
        private sealed class UpdatePrimaryKeyAndFormulaBinding
        {
            public string UpdatePrimaryKeyAndFormulaValue;

            /// <summary>
            /// One assignment, so calling it repeatedly just re-writes the current field value.
            /// </summary>
            internal void ApplyUpdatePrimaryKeyAndFormula(BulkOperation operation)
            {
                operation.UpdatePrimaryKeyAndFormula = UpdatePrimaryKeyAndFormulaValue;
            }
        }

        private sealed class MergePrimaryKeyAndFormulaBinding
        {
            public string MergePrimaryKeyAndFormulaValue;

            internal void ApplyMergePrimaryKeyAndFormula(BulkOperation operation)
            {
                operation.MergePrimaryKeyAndFormula = MergePrimaryKeyAndFormulaValue;
            }
        }

        private sealed class InsertPrimaryKeyAndFormulaBinding
        {
            public string InsertPrimaryKeyAndFormulaValue;

            internal void ApplyInsertPrimaryKeyAndFormula(BulkOperation operation)
            {
                operation.InsertPrimaryKeyAndFormula = InsertPrimaryKeyAndFormulaValue;
            }
        }

        private sealed class DeletePrimaryKeyAndFormulaBinding
        {
            public string DeletePrimaryKeyAndFormulaValue;

            internal void ApplyDeletePrimaryKeyAndFormula(BulkOperation operation)
            {
                operation.DeletePrimaryKeyAndFormula = DeletePrimaryKeyAndFormulaValue;
            }
        }

        /// <summary>
        /// Stores the synchronize delete-side primary key formula. The merge-side counterpart is a
        /// separate carrier further down.
        /// </summary>
        private sealed class SynchronizePrimaryKeyAndFormulaDeleteBinding
        {
            public string SynchronizePrimaryKeyAndFormulaDeleteValue;

            internal void ApplySynchronizePrimaryKeyAndFormulaDelete(BulkOperation operation)
            {
                operation.SynchronizePrimaryKeyAndFormulaDelete = SynchronizePrimaryKeyAndFormulaDeleteValue;
            }
        }

        /// <summary>
        /// Carries a CaseSensitiveType value rather than a string. Apply therefore copies the value
        /// itself instead of sharing a reference.
        /// </summary>
        private sealed class CaseSensitiveState
        {
            /// <summary>
            /// Takes the type's default when never assigned, and Apply sends that default to the
            /// operation.
            /// </summary>
            public CaseSensitiveType CaseSensitiveValue;

            internal void ApplyCaseSensitive(BulkOperation operation)
            {
                operation.CaseSensitive = CaseSensitiveValue;
            }
        }

        /// <summary>
        /// Merge-side partner of the synchronize delete primary key carrier. The two are set and
        /// applied independently.
        /// </summary>
        private sealed class SynchronizePrimaryKeyAndFormulaMergeBinding
        {
            public string SynchronizePrimaryKeyAndFormulaMergeValue;

            internal void ApplySynchronizePrimaryKeyAndFormulaMerge(BulkOperation operation)
            {
                operation.SynchronizePrimaryKeyAndFormulaMerge = SynchronizePrimaryKeyAndFormulaMergeValue;
            }
        }

        /// <summary>
        /// Holds the key subset formula for synchronize delete.
        /// </summary>
        private sealed class ColumnSynchronizeDeleteKeySubsetFormulaBinding
        {
            public string ColumnSynchronizeDeleteKeySubsetFormulaValue;

            internal void ApplyColumnSynchronizeDeleteKeySubsetFormula(BulkOperation operation)
            {
                operation.ColumnSynchronizeDeleteKeySubsetFormula = ColumnSynchronizeDeleteKeySubsetFormulaValue;
            }
        }

        /// <summary>
        /// Carrier for the flag controlling use of a stopwatch for SQL execution time. The
        /// Stopwatch instance itself lives in the next carrier.
        /// </summary>
        private sealed class UseStopwatchBinding
        {
            /// <summary>
            /// Defaults to false when never set.
            /// </summary>
            public bool UseStopwatchForSqlExecutingTimeValue;

            internal void ApplyUseStopwatchForSqlExecutingTime(BulkOperation operation)
            {
                operation.UseStopwatchForSqlExecutingTime = UseStopwatchForSqlExecutingTimeValue;
            }
        }

        /// <summary>
        /// Holds a Stopwatch reference, not a copy.
        /// </summary>
        private sealed class StopwatchBinding
        {
            public Stopwatch StopwatchForSqlExecutingTimeValue;

            /// <summary>
            /// After this call, the operation and this carrier refer to the same Stopwatch. Elapsed
            /// time recorded through one is visible through the other. If the field is null, null
            /// is assigned.
            /// </summary>
            internal void ApplyStopwatchForSqlExecutingTime(BulkOperation operation)
            {
                operation.StopwatchForSqlExecutingTime = StopwatchForSqlExecutingTimeValue;
            }
        }

        /// <summary>
        /// Carries a logging callback that takes a string.
        /// </summary>
        private sealed class LogBinding
        {
            public Action<string> LogValue;

            /// <summary>
            /// Assigns the delegate reference. If several handlers were combined into it, they all
            /// travel together. An unset field gives null.
            /// </summary>
            internal void ApplyLog(BulkOperation operation)
            {
                operation.Log = LogValue;
            }
        }

        /// <summary>
        /// Holds a StringBuilder shared by reference with the operation once Apply runs.
        /// </summary>
        private sealed class LogDumpBinding
        {
            public StringBuilder LogDumpValue;

            /// <summary>
            /// If the operation appends to its LogDump after this call, the text also shows in the
            /// builder referenced here, since no copy is made.
            /// </summary>
            internal void ApplyLogDump(BulkOperation operation)
            {
                operation.LogDump = LogDumpValue;
            }
        }

        /// <summary>
        /// Flag paired with the LogDump carrier above. Each of the two is applied by its own call,
        /// so setting one does not set the other.
        /// </summary>
        private sealed class UseLogDumpBinding
        {
            public bool UseLogDumpValue;

            internal void ApplyUseLogDump(BulkOperation operation)
            {
                operation.UseLogDump = UseLogDumpValue;
            }
        }

        /// <summary>
        /// Carries a callback taking an object and a StringBuilder. It is assigned by reference
        /// like the Log delegate.
        /// </summary>
        private sealed class AddLogExecutingBinding
        {
            public Action<object, StringBuilder> AddLogExecutingValue;

            internal void ApplyAddLogExecuting(BulkOperation operation)
            {
                operation.AddLogExecuting = AddLogExecutingValue;
            }
        }

        /// <summary>
        /// Flag for ignoring on the merge update path. The insert-path flag is a separate carrier
        /// below.
        /// </summary>
        private sealed class IgnoreOnMergeUpdateBinding
        {
            public bool IgnoreOnMergeUpdateValue;

            internal void ApplyIgnoreOnMergeUpdate(BulkOperation operation)
            {
                operation.IgnoreOnMergeUpdate = IgnoreOnMergeUpdateValue;
            }
        }

        private sealed class IgnoreOnMergeInsertBinding
        {
            public bool IgnoreOnMergeInsertValue;

            internal void ApplyIgnoreOnMergeInsert(BulkOperation operation)
            {
                operation.IgnoreOnMergeInsert = IgnoreOnMergeInsertValue;
            }
        }

        /// <summary>
        /// Copies the TestExecuteAsync flag as a plain bool.
        /// </summary>
        private sealed class TestExecuteAsyncBinding
        {
            public bool TestExecuteAsyncValue;

            internal void ApplyTestExecuteAsync(BulkOperation operation)
            {
                operation.TestExecuteAsync = TestExecuteAsyncValue;
            }
        }

        /// <summary>
        /// Carrier name and field name differ, but the field maps one-to-one onto
        /// UseOracleGlobalSequenceIndexTable.
        /// </summary>
        private sealed class UseOracleSequenceBinding
        {
            public bool UseOracleGlobalSequenceIndexTableValue;

            internal void ApplyUseOracleGlobalSequenceIndexTable(BulkOperation operation)
            {
                operation.UseOracleGlobalSequenceIndexTable = UseOracleGlobalSequenceIndexTableValue;
            }
        }

        /// <summary>
        /// Oracle hint text for insert. This and the following hint carriers each target a
        /// different statement kind and are applied separately.
        /// </summary>
        private sealed class OracleInsertTableHintBinding
        {
            public string OracleInsertTableHintSqlValue;

            /// <summary>
            /// The hint string is copied as given. No trimming, validation or wrapping takes place
            /// here.
            /// </summary>
            internal void ApplyOracleInsertTableHintSql(BulkOperation operation)
            {
                operation.OracleInsertTableHintSql = OracleInsertTableHintSqlValue;
            }
        }

        /// <summary>
        /// Hint text for the select-insert-if-not-exists path.
        /// </summary>
        private sealed class OracleSelectInsertTableHintBinding
        {
            public string OracleSelectInsertIfNotExistsTableHintSqlValue;

            internal void ApplyOracleSelectInsertIfNotExistsTableHintSql(BulkOperation operation)
            {
                operation.OracleSelectInsertIfNotExistsTableHintSql = OracleSelectInsertIfNotExistsTableHintSqlValue;
            }
        }

        /// <summary>
        /// Hint carriers for update, delete, merge insert and merge update use a Scope suffix but
        /// behave like the others: one field, one assignment.
        /// </summary>
        private sealed class OracleUpdateHintScope
        {
            public string OracleUpdateTableHintSqlValue;

            internal void ApplyOracleUpdateTableHintSql(BulkOperation operation)
            {
                operation.OracleUpdateTableHintSql = OracleUpdateTableHintSqlValue;
            }
        }

        private sealed class OracleDeleteHintScope
        {
            public string OracleDeleteTableHintSqlValue;

            internal void ApplyOracleDeleteTableHintSql(BulkOperation operation)
            {
                operation.OracleDeleteTableHintSql = OracleDeleteTableHintSqlValue;
            }
        }

        private sealed class OracleMergeInsertHintScope
        {
            public string OracleMergeInsertTableHintSqlValue;

            internal void ApplyOracleMergeInsertTableHintSql(BulkOperation operation)
            {
                operation.OracleMergeInsertTableHintSql = OracleMergeInsertTableHintSqlValue;
            }
        }

        private sealed class OracleMergeUpdateHintScope
        {
            public string OracleMergeUpdateTableHintSqlValue;

            internal void ApplyOracleMergeUpdateTableHintSql(BulkOperation operation)
            {
                operation.OracleMergeUpdateTableHintSql = OracleMergeUpdateTableHintSqlValue;
            }
        }

        /// <summary>
        /// Flag for forcing select output, copied unchanged onto the operation.
        /// </summary>
        private sealed class ForceSelectScope
        {
            public bool ForceSelectOutputValue;

            internal void ApplyForceSelectOutput(BulkOperation operation)
            {
                operation.ForceSelectOutput = ForceSelectOutputValue;
            }
        }

        /// <summary>
        /// Integer carrier for ParallelBatchByTask. It has no range check, so 0 or negative values
        /// reach the operation as they are.
        /// </summary>
        private sealed class ParallelBatchTaskScope
        {
            public int ParallelBatchByTaskValue;

            internal void ApplyParallelBatchByTask(BulkOperation operation)
            {
                operation.ParallelBatchByTask = ParallelBatchByTaskValue;
            }
        }

        /// <summary>
        /// Minimum batch setting for parallel work. Unset, it passes 0.
        /// </summary>
        private sealed class ParallelMinBatchScope
        {
            public int ParallelMinBatchValue;

            internal void ApplyParallelMinBatch(BulkOperation operation)
            {
                operation.ParallelMinBatch = ParallelMinBatchValue;
            }
        }

        /// <summary>
        /// Example: set ParallelMinRecordValue to 500 and call Apply, and
        /// operation.ParallelMinRecord becomes 500. Changing the field to 1000 afterwards leaves
        /// the operation at 500 until Apply runs again.
        /// </summary>
        private sealed class ParallelMinRecordScope
        {
            public int ParallelMinRecordValue;

            internal void ApplyParallelMinRecord(BulkOperation operation)
            {
                operation.ParallelMinRecord = ParallelMinRecordValue;
            }
        }

        /// <summary>
        /// Switch for parallel use, applied independently of the three numeric parallel settings
        /// above.
        /// </summary>
        private sealed class UseParallelScope
        {
            public bool UseParallelValue;

            internal void ApplyUseParallel(BulkOperation operation)
            {
                operation.UseParallel = UseParallelValue;
            }
        }

        /// <summary>
        /// The field name keeps its doubled Value suffix, and Apply maps it onto
        /// UsePostgreSqlInsertOverridingSystemValue.
        /// </summary>
        private sealed class PostgreSqlOverridingSystemScope
        {
            public bool UsePostgreSqlInsertOverridingSystemValueValue;

            internal void ApplyUsePostgreSqlInsertOverridingSystemValue(BulkOperation operation)
            {
                operation.UsePostgreSqlInsertOverridingSystemValue = UsePostgreSqlInsertOverridingSystemValueValue;
            }
        }

        private sealed class PostgreOnMergeConflictScope
        {
            public bool UsePostgreOnMergeSqlInsertOnConflictDoUpdateValue;

            internal void ApplyUsePostgreOnMergeSqlInsertOnConflictDoUpdate(BulkOperation operation)
            {
                operation.UsePostgreOnMergeSqlInsertOnConflictDoUpdate = UsePostgreOnMergeSqlInsertOnConflictDoUpdateValue;
            }
        }

        /// <summary>
        /// Same doubled suffix as the system-value carrier, targeting the user-value property
        /// instead.
        /// </summary>
        private sealed class PostgreSqlOverridingUserScope
        {
            public bool UsePostgreSqlInsertOverridingUserValueValue;

            internal void ApplyUsePostgreSqlInsertOverridingUserValue(BulkOperation operation)
            {
                operation.UsePostgreSqlInsertOverridingUserValue = UsePostgreSqlInsertOverridingUserValueValue;
            }
        }

        /// <summary>
        /// Carries a TimeSpan for the PostgreSQL binary import timeout.
        /// </summary>
        private sealed class PostgreSqlBinaryTimeoutScope
        {
            /// <summary>
            /// A never-assigned field is TimeSpan.Zero, and that is what Apply sends.
            /// </summary>
            public TimeSpan PostgreSqlBinaryImportTimeoutValue;

            /// <summary>
            /// TimeSpan is a value type, so the operation receives its own copy.
            /// </summary>
            internal void ApplyPostgreSqlBinaryImportTimeout(BulkOperation operation)
            {
                operation.PostgreSqlBinaryImportTimeout = PostgreSqlBinaryImportTimeoutValue;
            }
        }

        /// <summary>
        /// Flag for the insert on-conflict do-nothing behaviour.
        /// </summary>
        private sealed class InsertOnConflictNothingScope
        {
            public bool UsePostgreSqlInsertOnConflictDoNothingValue;

            internal void ApplyUsePostgreSqlInsertOnConflictDoNothing(BulkOperation operation)
            {
                operation.UsePostgreSqlInsertOnConflictDoNothing = UsePostgreSqlInsertOnConflictDoNothingValue;
            }
        }

        private sealed class PostgreSqlTimeZoneScope
        {
            public bool UsePostgreSqlTimeZoneValue;

            internal void ApplyUsePostgreSqlTimeZone(BulkOperation operation)
            {
                operation.UsePostgreSqlTimeZone = UsePostgreSqlTimeZoneValue;
            }
        }

        private sealed class DisableIdentityCastScope
        {
            public bool DisablePostgreSqlSpecializedCastForIdentityValue;

            internal void ApplyDisablePostgreSqlSpecializedCastForIdentity(BulkOperation operation)
            {
                operation.DisablePostgreSqlSpecializedCastForIdentity = DisablePostgreSqlSpecializedCastForIdentityValue;
            }
        }

        /// <summary>
        /// Selects the second information schema variant by flag. Default false.
        /// </summary>
        private sealed class PostgreSqlInformationSchemaScope
        {
            public bool UsePostgreSqlGetInformationSchema2Value;

            internal void ApplyUsePostgreSqlGetInformationSchema2(BulkOperation operation)
            {
                operation.UsePostgreSqlGetInformationSchema2 = UsePostgreSqlGetInformationSchema2Value;
            }
        }

        private sealed class PostgreSqlUnprepareScope
        {
            public bool UsePostgreSqlUnprepareValue;

            internal void ApplyUsePostgreSqlUnprepare(BulkOperation operation)
            {
                operation.UsePostgreSqlUnprepare = UsePostgreSqlUnprepareValue;
            }
        }

        /// <summary>
        /// Duplicate-key allowance flag. The separate validation flag near the end of the file is
        /// applied by its own carrier.
        /// </summary>
        private sealed class AllowDuplicateKeysScope
        {
            public bool AllowDuplicateKeysValue;

            internal void ApplyAllowDuplicateKeys(BulkOperation operation)
            {
                operation.AllowDuplicateKeys = AllowDuplicateKeysValue;
            }
        }

        private sealed class AllowPrimaryKeyUpdateScope
        {
            public bool AllowUpdatePrimaryKeysValue;

            internal void ApplyAllowUpdatePrimaryKeys(BulkOperation operation)
            {
                operation.AllowUpdatePrimaryKeys = AllowUpdatePrimaryKeysValue;
            }
        }

        /// <summary>
        /// Flag for insert-if-not-exists, copied as is.
        /// </summary>
        private sealed class InsertIfNotExistsScope
        {
            public bool InsertIfNotExistsValue;

            internal void ApplyInsertIfNotExists(BulkOperation operation)
            {
                operation.InsertIfNotExists = InsertIfNotExistsValue;
            }
        }

        private sealed class DisablePrimaryKeyCheckScope
        {
            public bool DisablePrimaryKeyNullCheckValue;

            internal void ApplyDisablePrimaryKeyNullCheck(BulkOperation operation)
            {
                operation.DisablePrimaryKeyNullCheck = DisablePrimaryKeyNullCheckValue;
            }
        }

        /// <summary>
        /// Carries the ProviderType value for the operation.
        /// </summary>
        private sealed class ProviderScope
        {
            public ProviderType ProviderValue;

            internal void ApplyProvider(BulkOperation operation)
            {
                operation.Provider = ProviderValue;
            }
        }

        /// <summary>
        /// Holds an Assembly reference. The operation ends up pointing at the same Assembly object,
        /// and null passes through when unset.
        /// </summary>
        private sealed class ProviderAssemblyState
        {
            public Assembly ProviderAssemblyValue;

            internal void ApplyProviderAssembly(BulkOperation operation)
            {
                operation.ProviderAssembly = ProviderAssemblyValue;
            }
        }

        /// <summary>
        /// Carries the ResolutionType value. The trigger-resolution flag next to it is applied by
        /// its own call.
        /// </summary>
        private sealed class ResolutionState
        {
            public ResolutionType ResolutionValue;

            internal void ApplyResolution(BulkOperation operation)
            {
                operation.Resolution = ResolutionValue;
            }
        }

        private sealed class ForceTriggerResolutionState
        {
            public bool ForceTriggerResolutionValue;

            internal void ApplyForceTriggerResolution(BulkOperation operation)
            {
                operation.ForceTriggerResolution = ForceTriggerResolutionValue;
            }
        }

        private sealed class DisableInformationSchemaCacheState
        {
            public bool DisableInformationSchemaCacheValue;

            internal void ApplyDisableInformationSchemaCache(BulkOperation operation)
            {
                operation.DisableInformationSchemaCache = DisableInformationSchemaCacheValue;
            }
        }

        /// <summary>
        /// Carries a ResultInfo. Apply assigns it directly, so the operation receives whatever this
        /// field holds, null included.
        /// </summary>
        private sealed class ResultInfoState
        {
            public ResultInfo ResultInfoValue;

            internal void ApplyResultInfo(BulkOperation operation)
            {
                operation.ResultInfo = ResultInfoValue;
            }
        }

        /// <summary>
        /// Copies a stored count into the operation. The direction is only from this carrier into
        /// RowsAffected, never back.
        /// </summary>
        private sealed class RowsAffectedState
        {
            public int RowsAffectedValue;

            internal void ApplyRowsAffected(BulkOperation operation)
            {
                operation.RowsAffected = RowsAffectedValue;
            }
        }

        /// <summary>
        /// Flag paired with the row count above, applied by a separate call.
        /// </summary>
        private sealed class UseRowsAffectedState
        {
            public bool UseRowsAffectedValue;

            internal void ApplyUseRowsAffected(BulkOperation operation)
            {
                operation.UseRowsAffected = UseRowsAffectedValue;
            }
        }

        /// <summary>
        /// Flag for validating that keys are not duplicated.
        /// </summary>
        private sealed class ValidateNoDuplicateKeyState
        {
            public bool ValidateNoDuplicateKeyValue;

            internal void ApplyValidateNoDuplicateKey(BulkOperation operation)
            {
                operation.ValidateNoDuplicateKey = ValidateNoDuplicateKeyValue;
            }
        }

        /// <summary>
        /// Last carrier: a flag for the temporary table clustered index, assigned like the others
        /// with no side effects in this class.
        /// </summary>
        private sealed class DisableTemporaryTableClusteredIndexState
        {
            public bool DisableTemporaryTableClusteredIndexValue;

            internal void ApplyDisableTemporaryTableClusteredIndex(BulkOperation operation)
            {
                operation.DisableTemporaryTableClusteredIndex = DisableTemporaryTableClusteredIndexValue;
            }
        }
    }
}
