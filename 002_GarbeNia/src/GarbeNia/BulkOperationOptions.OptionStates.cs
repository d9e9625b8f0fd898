/*
 * Stores BulkOperationOptions values in small private carrier classes. Each class owns one public
 * field and one internal Apply method that assigns the field to the matching member of a
 * BulkOperation passed in. A value is stored first and reaches an operation only when Apply runs,
 * so the operation gets whatever the field holds at that moment. The carriers share no state with
 * each other, and the target operation is always a parameter, so one carrier can be applied to
 * several operations. Every Apply assigns without a condition, so a carrier whose field was never
 * set writes false, 0 or null over the operation's member. bool, int and TimeSpan values are
 * copied on apply, while lists, builders, stopwatches, connections, delegates and expressions are
 * handed over by reference and stay shared.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Diagnostics;
using System.Linq.Expressions;
using System.Reflection;
using System.Text;

namespace GarbeNia
{
    public partial class BulkOperationOptions : IDisposable
    {
        private sealed partial class OnMergeUpdateInputNamesState
        {
            /// <summary>
            /// On apply the list reference itself is handed over, not a copy, so names added to
            /// this list afterwards are also seen through the operation. A null field assigns null.
            /// </summary>
            public List<string> MergeUpdateInputNames;

            /// <summary>
            /// Takes the operation as an argument instead of storing it, so this carrier keeps no
            /// link to any operation after the call. Calling it twice writes the same reference
            /// twice.
            /// </summary>
            internal void ApplyMergeUpdateInputNames(BulkOperation i)
            {
                i.OnMergeUpdateInputNames = MergeUpdateInputNames;
            }
        }

        /// <summary>
        /// Has the same shape as the merge-update carrier but targets only OnMergeInsertInputNames.
        /// Applying it leaves the update-side list on the operation as it was.
        /// </summary>
        private sealed class OnMergeInsertInputNamesState
        {
            /// <summary>
            /// Shared by reference with the operation once applied, so adding or removing names
            /// through either side changes the same list.
            /// </summary>
            public List<string> MergeInsertInputNames;

            internal void ApplyMergeInsertInputNames(BulkOperation i)
            {
                i.OnMergeInsertInputNames = MergeInsertInputNames;
            }
        }

        /// <summary>
        /// The synchronize-side counterpart of the merge-update carrier. Applying it touches only
        /// OnSynchronizeUpdateInputNames.
        /// </summary>
        private sealed class OnSynchronizeUpdateInputNamesState
        {
            public List<string> SynchronizeUpdateInputNames;

            internal void ApplySynchronizeUpdateInputNames(BulkOperation i)
            {
                i.OnSynchronizeUpdateInputNames = SynchronizeUpdateInputNames;
            }
        }

        /// <summary>
        /// Writes only OnSynchronizeInsertInputNames. The insert and update name lists live in
        /// separate carriers, so each must be applied on its own to reach the operation.
        /// </summary>
        private sealed class OnSynchronizeInsertInputNamesState
        {
            public List<string> SynchronizeInsertInputNames;

            internal void ApplySynchronizeInsertInputNames(BulkOperation i)
            {
                i.OnSynchronizeInsertInputNames = SynchronizeInsertInputNames;
            }
        }

        /// <summary>
        /// Carries a list of formula names to the operation's ColumnStagingTableFormulaNames. The
        /// list is passed through without checks for duplicates or empty entries.
        /// </summary>
        private sealed class ColumnStagingTableFormulaNamesState
        {
            public List<string> ColumnStagingTableFormulaNames;

            internal void ApplyColumnStagingTableFormulaNames(BulkOperation i)
            {
                i.ColumnStagingTableFormulaNames = ColumnStagingTableFormulaNames;
            }
        }

        /// <summary>
        /// Passes the IgnoreColumnOutputNames list through by reference. Nothing here filters or
        /// copies the names.
        /// </summary>
        private sealed class IgnoreColumnOutputNamesState
        {
            public List<string> IgnoreColumnOutputNames;

            internal void ApplyIgnoreColumnOutputNames(BulkOperation i)
            {
                i.IgnoreColumnOutputNames = IgnoreColumnOutputNames;
            }
        }

        /// <summary>
        /// A bool carrier. Because bool fields start as false, applying a carrier that was never
        /// set clears AutoMapOutputIdentity on the operation.
        /// </summary>
        private sealed class AutoMapOutputIdentityBinding
        {
            public bool AutoMapOutputIdentity;

            internal void ApplyAutoMapOutputIdentity(BulkOperation i)
            {
                i.AutoMapOutputIdentity = AutoMapOutputIdentity;
            }
        }

        /// <summary>
        /// Holds a single flag that is copied by value, so changing the field after Apply has no
        /// effect on an operation already written to.
        /// </summary>
        private sealed class CommandParameterAddRowIndexState
        {
            public bool CommandParameterAddRowIndex;

            internal void ApplyCommandParameterAddRowIndex(BulkOperation i)
            {
                i.CommandParameterAddRowIndex = CommandParameterAddRowIndex;
            }
        }

        /// <summary>
        /// The prefix and suffix are kept in two separate carriers. Applying one leaves the other
        /// member of the operation unchanged.
        /// </summary>
        private sealed class CommandParameterPrefixState
        {
            /// <summary>
            /// Passed through as given. A null or empty prefix is assigned like any other string.
            /// </summary>
            public string CommandParameterPrefix;

            internal void ApplyCommandParameterPrefix(BulkOperation i)
            {
                i.CommandParameterPrefix = CommandParameterPrefix;
            }
        }

        /// <summary>
        /// Holds CommandParameterSuffix even though the class name mentions only the suffix part.
        /// It works the same way as the prefix carrier.
        /// </summary>
        private sealed class SuffixState
        {
            public string CommandParameterSuffix;

            internal void ApplyCommandParameterSuffix(BulkOperation i)
            {
                i.CommandParameterSuffix = CommandParameterSuffix;
            }
        }

        /// <summary>
        /// Copies the UseCompile flag. An unset carrier applies false.
        /// </summary>
        private sealed class UseCompileState
        {
            public bool UseCompile;

            internal void ApplyUseCompile(BulkOperation i)
            {
                i.UseCompile = UseCompile;
            }
        }

        /// <summary>
        /// One of four separate connection carriers (object, name, string, factory). Each Apply
        /// sets only its own member, so which combination ends up on the operation depends on which
        /// carriers are applied.
        /// </summary>
        private sealed class ConnectionState2
        {
            /// <summary>
            /// The DbConnection instance is shared, not cloned. Opening, closing or disposing it
            /// elsewhere affects the same object the operation now refers to.
            /// </summary>
            public DbConnection Connection;

            internal void ApplyConnection(BulkOperation i)
            {
                i.Connection = Connection;
            }
        }

        private sealed class ConnectionNameState
        {
            /// <summary>
            /// A plain string handed over unchanged. Nothing here resolves it to a connection.
            /// </summary>
            public string ConnectionName;

            internal void ApplyConnectionName(BulkOperation i)
            {
                i.ConnectionName = ConnectionName;
            }
        }

        private sealed class ConnectionStringState
        {
            /// <summary>
            /// Passed through as text. It is not parsed or validated here, and null is assigned
            /// as-is.
            /// </summary>
            public string ConnectionString;

            internal void ApplyConnectionString(BulkOperation i)
            {
                i.ConnectionString = ConnectionString;
            }
        }

        private sealed class ConnectionFactoryState
        {
            /// <summary>
            /// Only the delegate is stored. Applying it does not invoke it, so no DbConnection is
            /// created at this point.
            /// </summary>
            public Func<DbConnection> ConnectionFactory;

            internal void ApplyConnectionFactory(BulkOperation i)
            {
                i.ConnectionFactory = ConnectionFactory;
            }
        }

        /// <summary>
        /// Keeps an Expression&lt;Func&lt;object, object&gt;&gt; as given. The tree is neither
        /// compiled nor inspected before it reaches AutoMapKeyExpression.
        /// </summary>
        private sealed class AutoMapKeyExpressionBinding
        {
            public Expression<Func<object, object>> AutoMapKeyExpression;

            internal void ApplyAutoMapKeyExpression(BulkOperation i)
            {
                i.AutoMapKeyExpression = AutoMapKeyExpression;
            }
        }

        private sealed class CustomProviderState
        {
            /// <summary>
            /// The provider object is assigned by reference, and null passes through unchanged.
            /// </summary>
            public CustomProvider CustomProvider;

            internal void ApplyCustomProvider(BulkOperation i)
            {
                i.CustomProvider = CustomProvider;
            }
        }

        private sealed class DataSourceState
        {
            /// <summary>
            /// Typed as object, so any value, including null, is accepted and assigned without a
            /// type check here.
            /// </summary>
            public object DataSource;

            internal void ApplyDataSource(BulkOperation i)
            {
                i.DataSource = DataSource;
            }
        }

        private sealed class DebugModeState
        {
            /// <summary>
            /// The field is named Debug, but Apply writes it to the operation's Debug1 member, so
            /// look for Debug1 when tracing its effect.
            /// </summary>
            public bool Debug;

            internal void ApplyDebug(BulkOperation i)
            {
                i.Debug1 = Debug;
            }
        }

        /// <summary>
        /// Table and schema names travel in separate carriers, and neither is escaped or trimmed on
        /// the way in.
        /// </summary>
        private sealed class DestinationTableState
        {
            public string DestinationTableName;

            internal void ApplyDestinationTableName(BulkOperation i)
            {
                i.DestinationTableName = DestinationTableName;
            }
        }

        /// <summary>
        /// Assigned as given. Applying an unset carrier writes null over any schema name the
        /// operation already had.
        /// </summary>
        private sealed class DestinationSchemaState
        {
            public string DestinationSchemaName;

            internal void ApplyDestinationSchemaName(BulkOperation i)
            {
                i.DestinationSchemaName = DestinationSchemaName;
            }
        }

        private sealed class DisableDotCheckState
        {
            /// <summary>
            /// A bool flag copied by value to the member with the same name.
            /// </summary>
            public bool DisableDotCheckForEscapeTableName;

            internal void ApplyDisableDotCheckForEscapeTableName(BulkOperation i)
            {
                i.DisableDotCheckForEscapeTableName = DisableDotCheckForEscapeTableName;
            }
        }

        /// <summary>
        /// Works like the key-expression carrier but targets AutoMapIdentityExpression. The
        /// expression is shared, not rebuilt.
        /// </summary>
        private sealed class AutoMapIdentityExpressionBinding
        {
            public Expression<Func<object, object>> AutoMapIdentityExpression;

            internal void ApplyAutoMapIdentityExpression(BulkOperation i)
            {
                i.AutoMapIdentityExpression = AutoMapIdentityExpression;
            }
        }

        private sealed class LegacyBatchState
        {
            /// <summary>
            /// Copied by value. An unset carrier applies false.
            /// </summary>
            public bool UseLegacyBatchOperation;

            internal void ApplyUseLegacyBatchOperation(BulkOperation i)
            {
                i.UseLegacyBatchOperation = UseLegacyBatchOperation;
            }
        }

        /// <summary>
        /// The graph flag and its builder are kept apart. Applying IncludeGraph alone does not set
        /// IncludeGraphOperationBuilder.
        /// </summary>
        private sealed class IncludeGraphState
        {
            public bool IncludeGraph;

            internal void ApplyIncludeGraph(BulkOperation i)
            {
                i.IncludeGraph = IncludeGraph;
            }
        }

        private sealed class IncludeGraphBuilderState
        {
            /// <summary>
            /// Only stored and forwarded. Applying this carrier does not call the
            /// Action&lt;BulkOperation&gt;.
            /// </summary>
            public Action<BulkOperation> IncludeGraphOperationBuilder;

            internal void ApplyIncludeGraphOperationBuilder(BulkOperation i)
            {
                i.IncludeGraphOperationBuilder = IncludeGraphOperationBuilder;
            }
        }

        private sealed class AutoMapValueFactoryBinding
        {
            /// <summary>
            /// A Func&lt;string, object, object&gt; kept by reference. It is not invoked when
            /// applied.
            /// </summary>
            public Func<string, object, object> AutoMapValueFactory;

            internal void ApplyAutoMapValueFactory(BulkOperation i)
            {
                i.AutoMapValueFactory = AutoMapValueFactory;
            }
        }

        private sealed class AutoMapState
        {
            /// <summary>
            /// The class name is shorter than its payload: it carries only AutoMapOutputDirection.
            /// </summary>
            public bool AutoMapOutputDirection;

            internal void ApplyAutoMapOutputDirection(BulkOperation i)
            {
                i.AutoMapOutputDirection = AutoMapOutputDirection;
            }
        }

        private sealed class PrimaryKeyState
        {
            /// <summary>
            /// Copied by value to DisableColumnPrimaryKeyAutoInput.
            /// </summary>
            public bool DisableColumnPrimaryKeyAutoInput;

            internal void ApplyDisableColumnPrimaryKeyAutoInput(BulkOperation i)
            {
                i.DisableColumnPrimaryKeyAutoInput = DisableColumnPrimaryKeyAutoInput;
            }
        }

        private sealed class ErrorModeState
        {
            /// <summary>
            /// The ErrorModeType value is assigned directly, with no check that it is one of the
            /// type's defined values.
            /// </summary>
            public ErrorModeType ErrorMode;

            internal void ApplyErrorMode(BulkOperation i)
            {
                i.ErrorMode = ErrorMode;
            }
        }

        private sealed class ErrorsState
        {
            /// <summary>
            /// The same list instance goes to the operation, so entries later added through either
            /// reference are visible through both.
            /// </summary>
            public List<BulkOperationError> Errors;

            internal void ApplyErrors(BulkOperation i)
            {
                i.Errors = Errors;
            }
        }

        private sealed class ExecutingState
        {
            /// <summary>
            /// Delegates in these three carriers are stored, not run. Applying them only sets the
            /// callback members on the operation.
            /// </summary>
            public Action<BulkOperation> BulkOperationExecuting;

            internal void ApplyBulkOperationExecuting(BulkOperation i)
            {
                i.BulkOperationExecuting = BulkOperationExecuting;
            }
        }

        private sealed class ExecutedState
        {
            /// <summary>
            /// Replaces any BulkOperationExecuted delegate already on the operation instead of
            /// combining with it, since Apply uses plain assignment.
            /// </summary>
            public Action<BulkOperation> BulkOperationExecuted;

            internal void ApplyBulkOperationExecuted(BulkOperation i)
            {
                i.BulkOperationExecuted = BulkOperationExecuted;
            }
        }

        private sealed class DeleteExecutedState
        {
            /// <summary>
            /// Also a plain assignment. A null field clears DeleteFromQueryExecuted on the
            /// operation.
            /// </summary>
            public Action<BulkOperation> DeleteFromQueryExecuted;

            internal void ApplyDeleteFromQueryExecuted(BulkOperation i)
            {
                i.DeleteFromQueryExecuted = DeleteFromQueryExecuted;
            }
        }

        private sealed class AutoMapColumnBuilderBinding
        {
            /// <summary>
            /// Forwards an Action&lt;string, ColumnMapping&gt; by reference without calling it.
            /// </summary>
            public Action<string, ColumnMapping> AutoMapColumnBuilder;

            internal void ApplyAutoMapColumnBuilder(BulkOperation i)
            {
                i.AutoMapColumnBuilder = AutoMapColumnBuilder;
            }
        }

        private sealed class ForceRowsAffectedValidationState
        {
            /// <summary>
            /// Copied by value. An unset carrier applies false to ForceRowsAffectedValidation.
            /// </summary>
            public bool ForceRowsAffectedValidation;

            internal void ApplyForceRowsAffectedValidation(BulkOperation i)
            {
                i.ForceRowsAffectedValidation = ForceRowsAffectedValidation;
            }
        }

        /// <summary>
        /// The filter and formula carriers from here on each hold one raw string. Each passes it
        /// through untouched, so null and empty strings are assigned like any other value.
        /// </summary>
        private sealed class MergeStagingFilterContext
        {
            public string MergeStagingTableFilterFormula;

            internal void ApplyMergeStagingTableFilterFormula(BulkOperation i)
            {
                i.MergeStagingTableFilterFormula = MergeStagingTableFilterFormula;
            }
        }

        private sealed class InsertStagingFilterContext
        {
            /// <summary>
            /// Targets InsertStagingTableFilterFormula only, leaving the merge, update and delete
            /// staging filters alone.
            /// </summary>
            public string InsertStagingTableFilterFormula;

            internal void ApplyInsertStagingTableFilterFormula(BulkOperation i)
            {
                i.InsertStagingTableFilterFormula = InsertStagingTableFilterFormula;
            }
        }

        private sealed class UpdateStagingFilterContext
        {
            /// <summary>
            /// Same pattern as the other staging filters, targeting
            /// UpdateStagingTableFilterFormula.
            /// </summary>
            public string UpdateStagingTableFilterFormula;

            internal void ApplyUpdateStagingTableFilterFormula(BulkOperation i)
            {
                i.UpdateStagingTableFilterFormula = UpdateStagingTableFilterFormula;
            }
        }

        private sealed class DeleteStagingFilterContext
        {
            /// <summary>
            /// Same pattern again, targeting DeleteStagingTableFilterFormula.
            /// </summary>
            public string DeleteStagingTableFilterFormula;

            internal void ApplyDeleteStagingTableFilterFormula(BulkOperation i)
            {
                i.DeleteStagingTableFilterFormula = DeleteStagingTableFilterFormula;
            }
        }

        private sealed class SynchronizeDeleteDestinationFilterContext
        {
            /// <summary>
            /// Holds a filter named for the destination table rather than the staging table. It is
            /// still only a string assignment.
            /// </summary>
            public string SynchronizeDeleteDestinationTableFilterFormula;

            internal void ApplySynchronizeDeleteDestinationTableFilterFormula(BulkOperation i)
            {
                i.SynchronizeDeleteDestinationTableFilterFormula = SynchronizeDeleteDestinationTableFilterFormula;
            }
        }

        private sealed class SynchronizeSoftDeleteFilterContext
        {
            /// <summary>
            /// The soft-delete formula is forwarded unchanged to SynchronizeSoftDeleteFormula.
            /// </summary>
            public string SynchronizeSoftDeleteFormula;

            internal void ApplySynchronizeSoftDeleteFormula(BulkOperation i)
            {
                i.SynchronizeSoftDeleteFormula = SynchronizeSoftDeleteFormula;
            }
        }

        /// <summary>
        /// The NotMatchedAnd carriers for insert, merge and synchronize are separate. Setting one
        /// does not fill the others.
        /// </summary>
        private sealed class InsertNotMatchedFilterContext
        {
            public string InsertNotMatchedAndFormula;

            internal void ApplyInsertNotMatchedAndFormula(BulkOperation i)
            {
                i.InsertNotMatchedAndFormula = InsertNotMatchedAndFormula;
            }
        }

        /// <summary>
        /// Targets only MergeNotMatchedAndFormula.
        /// </summary>
        private sealed class MergeNotMatchedFilterContext
        {
            public string MergeNotMatchedAndFormula;

            internal void ApplyMergeNotMatchedAndFormula(BulkOperation i)
            {
                i.MergeNotMatchedAndFormula = MergeNotMatchedAndFormula;
            }
        }

        /// <summary>
        /// Targets only SynchronizeNotMatchedAndFormula.
        /// </summary>
        private sealed class SynchronizeNotMatchedFilterContext
        {
            public string SynchronizeNotMatchedAndFormula;

            internal void ApplySynchronizeNotMatchedAndFormula(BulkOperation i)
            {
                i.SynchronizeNotMatchedAndFormula = SynchronizeNotMatchedAndFormula;
            }
        }

        /// <summary>
        /// The MatchedAnd formulas for merge, synchronize, update and delete are held apart, each
        /// reaching its own member.
        /// </summary>
        private sealed class MergeMatchedFilterContext
        {
            public string MergeMatchedAndFormula;

            internal void ApplyMergeMatchedAndFormula(BulkOperation i)
            {
                i.MergeMatchedAndFormula = MergeMatchedAndFormula;
            }
        }

        private sealed class SynchronizeMatchedFilterContext
        {
            /// <summary>
            /// Copied by reference as a string, and null is allowed.
            /// </summary>
            public string SynchronizeMatchedAndFormula;

            internal void ApplySynchronizeMatchedAndFormula(BulkOperation i)
            {
                i.SynchronizeMatchedAndFormula = SynchronizeMatchedAndFormula;
            }
        }

        private sealed class UpdateMatchedFilterContext
        {
            /// <summary>
            /// Targets only UpdateMatchedAndFormula.
            /// </summary>
            public string UpdateMatchedAndFormula;

            internal void ApplyUpdateMatchedAndFormula(BulkOperation i)
            {
                i.UpdateMatchedAndFormula = UpdateMatchedAndFormula;
            }
        }

        private sealed class DeleteMatchedFilterContext
        {
            /// <summary>
            /// Targets only DeleteMatchedAndFormula.
            /// </summary>
            public string DeleteMatchedAndFormula;

            internal void ApplyDeleteMatchedAndFormula(BulkOperation i)
            {
                i.DeleteMatchedAndFormula = DeleteMatchedAndFormula;
            }
        }

        /// <summary>
        /// The PrimaryKeyAnd formulas for update, merge, insert and delete each have their own
        /// carrier.
        /// </summary>
        private sealed class UpdatePrimaryKeyFilterContext
        {
            public string UpdatePrimaryKeyAndFormula;

            internal void ApplyUpdatePrimaryKeyAndFormula(BulkOperation i)
            {
                i.UpdatePrimaryKeyAndFormula = UpdatePrimaryKeyAndFormula;
            }
        }

        private sealed class MergePrimaryKeyFilterContext
        {
            /// <summary>
            /// Assigned as given to MergePrimaryKeyAndFormula.
            /// </summary>
            public string MergePrimaryKeyAndFormula;

            internal void ApplyMergePrimaryKeyAndFormula(BulkOperation i)
            {
                i.MergePrimaryKeyAndFormula = MergePrimaryKeyAndFormula;
            }
        }

        private sealed class InsertPrimaryKeyFilterContext
        {
            /// <summary>
            /// Assigned as given to InsertPrimaryKeyAndFormula.
            /// </summary>
            public string InsertPrimaryKeyAndFormula;

            internal void ApplyInsertPrimaryKeyAndFormula(BulkOperation i)
            {
                i.InsertPrimaryKeyAndFormula = InsertPrimaryKeyAndFormula;
            }
        }

        private sealed class DeletePrimaryKeyFilterContext
        {
            /// <summary>
            /// Assigned as given to DeletePrimaryKeyAndFormula.
            /// </summary>
            public string DeletePrimaryKeyAndFormula;

            internal void ApplyDeletePrimaryKeyAndFormula(BulkOperation i)
            {
                i.DeletePrimaryKeyAndFormula = DeletePrimaryKeyAndFormula;
            }
        }

        /// <summary>
        /// Synchronize has two primary-key formulas, one for delete and one for merge, split across
        /// this carrier and SynchronizePrimaryKeyMergeFilterContext.
        /// </summary>
        private sealed class SynchronizePrimaryKeyDeleteFilterContext
        {
            public string SynchronizePrimaryKeyAndFormulaDelete;

            internal void ApplySynchronizePrimaryKeyAndFormulaDelete(BulkOperation i)
            {
                i.SynchronizePrimaryKeyAndFormulaDelete = SynchronizePrimaryKeyAndFormulaDelete;
            }
        }

        private sealed class BatchDelayIntervalState
        {
            /// <summary>
            /// Any int is passed through, including 0 or a negative value, because no range check
            /// happens here.
            /// </summary>
            public int BatchDelayInterval;

            internal void ApplyBatchDelayInterval(BulkOperation i)
            {
                i.BatchDelayInterval = BatchDelayInterval;
            }
        }

        private sealed class SynchronizePrimaryKeyMergeFilterContext
        {
            /// <summary>
            /// The merge half of the synchronize primary-key formulas.
            /// </summary>
            public string SynchronizePrimaryKeyAndFormulaMerge;

            internal void ApplySynchronizePrimaryKeyAndFormulaMerge(BulkOperation i)
            {
                i.SynchronizePrimaryKeyAndFormulaMerge = SynchronizePrimaryKeyAndFormulaMerge;
            }
        }

        private sealed class ColumnSynchronizeDeleteKeySubsetFilterContext
        {
            /// <summary>
            /// A string formula for the synchronize delete key subset, forwarded unchanged.
            /// </summary>
            public string ColumnSynchronizeDeleteKeySubsetFormula;

            internal void ApplyColumnSynchronizeDeleteKeySubsetFormula(BulkOperation i)
            {
                i.ColumnSynchronizeDeleteKeySubsetFormula = ColumnSynchronizeDeleteKeySubsetFormula;
            }
        }

        private sealed class StopwatchUsageContext
        {
            /// <summary>
            /// The stopwatch flag and the Stopwatch object are separate carriers. Applying the flag
            /// does not create a Stopwatch.
            /// </summary>
            public bool UseStopwatchForSqlExecutingTime;

            internal void ApplyUseStopwatchForSqlExecutingTime(BulkOperation i)
            {
                i.UseStopwatchForSqlExecutingTime = UseStopwatchForSqlExecutingTime;
            }
        }

        private sealed class StopwatchContext
        {
            /// <summary>
            /// The Stopwatch instance is shared, so elapsed time read through either reference
            /// reflects any start or stop made through the other.
            /// </summary>
            public Stopwatch StopwatchForSqlExecutingTime;

            internal void ApplyStopwatchForSqlExecutingTime(BulkOperation i)
            {
                i.StopwatchForSqlExecutingTime = StopwatchForSqlExecutingTime;
            }
        }

        private sealed class LogContext
        {
            /// <summary>
            /// The field is called Log, but Apply writes it to the operation's ProgressHandler
            /// member.
            /// </summary>
            public Action<string> Log;

            internal void ApplyLog(BulkOperation i)
            {
                i.ProgressHandler = Log;
            }
        }

        private sealed class LogDumpState
        {
            /// <summary>
            /// The StringBuilder is shared with the operation's
            /// _internalExecutionPerformedStringBuilder, so text appended there shows up in the
            /// builder held here.
            /// </summary>
            public StringBuilder LogDump;

            internal void ApplyLogDump(BulkOperation i)
            {
                i._internalExecutionPerformedStringBuilder = LogDump;
            }
        }

        private sealed class UseLogDumpState
        {
            /// <summary>
            /// The field is called UseLogDump, but the value lands on NotificationsEnabled.
            /// </summary>
            public bool UseLogDump;

            internal void ApplyUseLogDump(BulkOperation i)
            {
                i.NotificationsEnabled = UseLogDump;
            }
        }

        private sealed class BatchSizeState
        {
            /// <summary>
            /// Copied by value. For example, an operation with BatchSize 500 that receives a
            /// carrier whose field was never set ends up with BatchSize 0, because 0 is the int
            /// default and Apply assigns unconditionally.
            /// </summary>
            public int BatchSize;

            internal void ApplyBatchSize(BulkOperation i)
            {
                i.BatchSize = BatchSize;
            }
        }

        private sealed class AddLogExecutingState
        {
            /// <summary>
            /// A two-argument callback taking an object and a StringBuilder. It is stored and not
            /// invoked on apply.
            /// </summary>
            public Action<object, StringBuilder> AddLogExecuting;

            internal void ApplyAddLogExecuting(BulkOperation i)
            {
                i.AddLogExecuting = AddLogExecuting;
            }
        }

        private sealed class AddLogExecutedState
        {
            /// <summary>
            /// The executed-side counterpart of AddLogExecuting. Each is applied independently.
            /// </summary>
            public Action<object, StringBuilder> AddLogExecuted;

            internal void ApplyAddLogExecuted(BulkOperation i)
            {
                i.AddLogExecuted = AddLogExecuted;
            }
        }

        private sealed class IgnoreOnMergeUpdateState
        {
            /// <summary>
            /// The merge-update and merge-insert ignore flags are separate carriers, and each sets
            /// one bool.
            /// </summary>
            public bool IgnoreOnMergeUpdate;

            internal void ApplyIgnoreOnMergeUpdate(BulkOperation i)
            {
                i.IgnoreOnMergeUpdate = IgnoreOnMergeUpdate;
            }
        }

        private sealed class IgnoreOnMergeInsertState
        {
            /// <summary>
            /// Copied by value to IgnoreOnMergeInsert.
            /// </summary>
            public bool IgnoreOnMergeInsert;

            internal void ApplyIgnoreOnMergeInsert(BulkOperation i)
            {
                i.IgnoreOnMergeInsert = IgnoreOnMergeInsert;
            }
        }

        private sealed class TestExecuteAsyncState
        {
            /// <summary>
            /// Copied by value to TestExecuteAsync. An unset carrier applies false.
            /// </summary>
            public bool TestExecuteAsync;

            internal void ApplyTestExecuteAsync(BulkOperation i)
            {
                i.TestExecuteAsync = TestExecuteAsync;
            }
        }

        private sealed class MySqlDisableLockingState
        {
            /// <summary>
            /// A single bool copied to MySqlDisableLocking, with no other side settings touched.
            /// </summary>
            public bool MySqlDisableLocking;

            internal void ApplyMySqlDisableLocking(BulkOperation i)
            {
                i.MySqlDisableLocking = MySqlDisableLocking;
            }
        }

        private sealed class UseOracleGlobalSequenceIndexTableState
        {
            /// <summary>
            /// Copied by value to UseOracleGlobalSequenceIndexTable.
            /// </summary>
            public bool UseOracleGlobalSequenceIndexTable;

            internal void ApplyUseOracleGlobalSequenceIndexTable(BulkOperation i)
            {
                i.UseOracleGlobalSequenceIndexTable = UseOracleGlobalSequenceIndexTable;
            }
        }

        private sealed class CombineMaxCommandState
        {
            /// <summary>
            /// An int copied as-is. Applying an unset carrier writes 0 to CombineMaxCommand.
            /// </summary>
            public int CombineMaxCommand;

            internal void ApplyCombineMaxCommand(BulkOperation i)
            {
                i.CombineMaxCommand = CombineMaxCommand;
            }
        }

        /// <summary>
        /// The Oracle hint carriers each hold one SQL fragment string, passed through unchanged, so
        /// whatever text is stored is what the operation receives.
        /// </summary>
        private sealed class OracleInsertTableHintSqlState
        {
            public string OracleInsertTableHintSql;

            internal void ApplyOracleInsertTableHintSql(BulkOperation i)
            {
                i.OracleInsertTableHintSql = OracleInsertTableHintSql;
            }
        }

        private sealed class OracleSelectInsertIfNotExistsTableHintSqlState
        {
            /// <summary>
            /// Targets OracleSelectInsertIfNotExistsTableHintSql only.
            /// </summary>
            public string OracleSelectInsertIfNotExistsTableHintSql;

            internal void ApplyOracleSelectInsertIfNotExistsTableHintSql(BulkOperation i)
            {
                i.OracleSelectInsertIfNotExistsTableHintSql = OracleSelectInsertIfNotExistsTableHintSql;
            }
        }

        private sealed class OracleUpdateTableHintSqlState
        {
            /// <summary>
            /// Targets OracleUpdateTableHintSql only.
            /// </summary>
            public string OracleUpdateTableHintSql;

            internal void ApplyOracleUpdateTableHintSql(BulkOperation i)
            {
                i.OracleUpdateTableHintSql = OracleUpdateTableHintSql;
            }
        }

        private sealed class OracleDeleteTableHintSqlState
        {
            /// <summary>
            /// Targets OracleDeleteTableHintSql only.
            /// </summary>
            public string OracleDeleteTableHintSql;

            internal void ApplyOracleDeleteTableHintSql(BulkOperation i)
            {
                i.OracleDeleteTableHintSql = OracleDeleteTableHintSql;
            }
        }

        private sealed class OracleMergeInsertTableHintSqlState
        {
            /// <summary>
            /// The merge insert and merge update hints are separate strings, and this one feeds
            /// OracleMergeInsertTableHintSql.
            /// </summary>
            public string OracleMergeInsertTableHintSql;

            internal void ApplyOracleMergeInsertTableHintSql(BulkOperation i)
            {
                i.OracleMergeInsertTableHintSql = OracleMergeInsertTableHintSql;
            }
        }

        private sealed class OracleMergeUpdateTableHintSqlState
        {
            /// <summary>
            /// Feeds OracleMergeUpdateTableHintSql, independent of the merge-insert hint.
            /// </summary>
            public string OracleMergeUpdateTableHintSql;

            internal void ApplyOracleMergeUpdateTableHintSql(BulkOperation i)
            {
                i.OracleMergeUpdateTableHintSql = OracleMergeUpdateTableHintSql;
            }
        }

        private sealed class ForceSelectOutputState
        {
            /// <summary>
            /// Copied by value to ForceSelectOutput.
            /// </summary>
            public bool ForceSelectOutput;

            internal void ApplyForceSelectOutput(BulkOperation i)
            {
                i.ForceSelectOutput = ForceSelectOutput;
            }
        }

        private sealed class ParallelBatchByTaskState
        {
            /// <summary>
            /// The parallel settings ParallelBatchByTask, ParallelMinBatch and ParallelMinRecord
            /// are plain ints copied as-is, with no bounds enforced here.
            /// </summary>
            public int ParallelBatchByTask;

            internal void ApplyParallelBatchByTask(BulkOperation i)
            {
                i.ParallelBatchByTask = ParallelBatchByTask;
            }
        }

        private sealed class BatchTimeoutState
        {
            /// <summary>
            /// Any int goes through to BatchTimeout, including 0.
            /// </summary>
            public int BatchTimeout;

            internal void ApplyBatchTimeout(BulkOperation i)
            {
                i.BatchTimeout = BatchTimeout;
            }
        }

        private sealed class ParallelMinBatchState
        {
            /// <summary>
            /// An int copied as-is to ParallelMinBatch.
            /// </summary>
            public int ParallelMinBatch;

            internal void ApplyParallelMinBatch(BulkOperation i)
            {
                i.ParallelMinBatch = ParallelMinBatch;
            }
        }

        private sealed class ParallelMinRecordState
        {
            /// <summary>
            /// An int copied as-is to ParallelMinRecord.
            /// </summary>
            public int ParallelMinRecord;

            internal void ApplyParallelMinRecord(BulkOperation i)
            {
                i.ParallelMinRecord = ParallelMinRecord;
            }
        }

        private sealed class UseParallelState
        {
            /// <summary>
            /// The field is UseParallel, but Apply writes it to the operation's IsParallel member.
            /// </summary>
            public bool UseParallel;

            internal void ApplyUseParallel(BulkOperation i)
            {
                i.IsParallel = UseParallel;
            }
        }

        private sealed class UsePostgreSqlInsertOverridingSystemValueState
        {
            /// <summary>
            /// The PostgreSQL flags that follow each copy one bool to the member of the same name.
            /// </summary>
            public bool UsePostgreSqlInsertOverridingSystemValue;

            internal void ApplyUsePostgreSqlInsertOverridingSystemValue(BulkOperation i)
            {
                i.UsePostgreSqlInsertOverridingSystemValue = UsePostgreSqlInsertOverridingSystemValue;
            }
        }

        private sealed class UsePostgreOnMergeSqlInsertOnConflictDoUpdateState
        {
            /// <summary>
            /// Copied by value to UsePostgreOnMergeSqlInsertOnConflictDoUpdate.
            /// </summary>
            public bool UsePostgreOnMergeSqlInsertOnConflictDoUpdate;

            internal void ApplyUsePostgreOnMergeSqlInsertOnConflictDoUpdate(BulkOperation i)
            {
                i.UsePostgreOnMergeSqlInsertOnConflictDoUpdate = UsePostgreOnMergeSqlInsertOnConflictDoUpdate;
            }
        }

        private sealed class UsePostgreSqlInsertOverridingUserValueState
        {
            /// <summary>
            /// Kept apart from the overriding-system-value flag. Applying one does not change the
            /// other.
            /// </summary>
            public bool UsePostgreSqlInsertOverridingUserValue;

            internal void ApplyUsePostgreSqlInsertOverridingUserValue(BulkOperation i)
            {
                i.UsePostgreSqlInsertOverridingUserValue = UsePostgreSqlInsertOverridingUserValue;
            }
        }

        private sealed class TimeoutSetterState
        {
            /// <summary>
            /// TimeSpan is a value type, so the operation gets its own copy. An unset carrier
            /// applies TimeSpan.Zero.
            /// </summary>
            public TimeSpan PostgreSqlBinaryImportTimeout;

            internal void ApplyPostgreSqlBinaryImportTimeout(BulkOperation i)
            {
                i.PostgreSqlBinaryImportTimeout = PostgreSqlBinaryImportTimeout;
            }
        }

        private sealed class InsertOnConflictState
        {
            /// <summary>
            /// The class name does not mention PostgreSQL, but the field and target are
            /// UsePostgreSqlInsertOnConflictDoNothing.
            /// </summary>
            public bool UsePostgreSqlInsertOnConflictDoNothing;

            internal void ApplyUsePostgreSqlInsertOnConflictDoNothing(BulkOperation i)
            {
                i.UsePostgreSqlInsertOnConflictDoNothing = UsePostgreSqlInsertOnConflictDoNothing;
            }
        }

        private sealed class TimeZoneState
        {
            /// <summary>
            /// Copied by value to UsePostgreSqlTimeZone.
            /// </summary>
            public bool UsePostgreSqlTimeZone;

            internal void ApplyUsePostgreSqlTimeZone(BulkOperation i)
            {
                i.UsePostgreSqlTimeZone = UsePostgreSqlTimeZone;
            }
        }

        private sealed class SpecializedCastState
        {
            /// <summary>
            /// Copied by value to DisablePostgreSqlSpecializedCastForIdentity.
            /// </summary>
            public bool DisablePostgreSqlSpecializedCastForIdentity;

            internal void ApplyDisablePostgreSqlSpecializedCastForIdentity(BulkOperation i)
            {
                i.DisablePostgreSqlSpecializedCastForIdentity = DisablePostgreSqlSpecializedCastForIdentity;
            }
        }

        private sealed class InformationSchema2State
        {
            /// <summary>
            /// Copied by value to UsePostgreSqlGetInformationSchema2.
            /// </summary>
            public bool UsePostgreSqlGetInformationSchema2;

            internal void ApplyUsePostgreSqlGetInformationSchema2(BulkOperation i)
            {
                i.UsePostgreSqlGetInformationSchema2 = UsePostgreSqlGetInformationSchema2;
            }
        }

        private sealed class UnprepareState
        {
            /// <summary>
            /// Copied by value to UsePostgreSqlUnprepare.
            /// </summary>
            public bool UsePostgreSqlUnprepare;

            internal void ApplyUsePostgreSqlUnprepare(BulkOperation i)
            {
                i.UsePostgreSqlUnprepare = UsePostgreSqlUnprepare;
            }
        }

        private sealed class DuplicateKeysState
        {
            /// <summary>
            /// AllowDuplicateKeys and ValidateNoDuplicateKey live in different carriers, so each
            /// must be applied on its own to reach the operation.
            /// </summary>
            public bool AllowDuplicateKeys;

            internal void ApplyAllowDuplicateKeys(BulkOperation i)
            {
                i.AllowDuplicateKeys = AllowDuplicateKeys;
            }
        }

        private sealed class UpdatePrimaryKeysState
        {
            /// <summary>
            /// Copied by value to AllowUpdatePrimaryKeys.
            /// </summary>
            public bool AllowUpdatePrimaryKeys;

            internal void ApplyAllowUpdatePrimaryKeys(BulkOperation i)
            {
                i.AllowUpdatePrimaryKeys = AllowUpdatePrimaryKeys;
            }
        }

        private sealed class IfNotExistsState
        {
            /// <summary>
            /// Copied by value to InsertIfNotExists.
            /// </summary>
            public bool InsertIfNotExists;

            internal void ApplyInsertIfNotExists(BulkOperation i)
            {
                i.InsertIfNotExists = InsertIfNotExists;
            }
        }

        private sealed class NullCheckState
        {
            /// <summary>
            /// Copied by value to DisablePrimaryKeyNullCheck.
            /// </summary>
            public bool DisablePrimaryKeyNullCheck;

            internal void ApplyDisablePrimaryKeyNullCheck(BulkOperation i)
            {
                i.DisablePrimaryKeyNullCheck = DisablePrimaryKeyNullCheck;
            }
        }

        private sealed class ProviderState
        {
            /// <summary>
            /// The ProviderType value is assigned directly, with no check here against the
            /// connection or provider assembly carriers.
            /// </summary>
            public ProviderType Provider;

            internal void ApplyProvider(BulkOperation i)
            {
                i.Provider = Provider;
            }
        }

        private sealed class CaseSensitiveState
        {
            /// <summary>
            /// The CaseSensitiveType value is passed straight through.
            /// </summary>
            public CaseSensitiveType CaseSensitive;

            internal void ApplyCaseSensitive(BulkOperation i)
            {
                i.CaseSensitive = CaseSensitive;
            }
        }

        private sealed class ProviderAssemblyState
        {
            /// <summary>
            /// The Assembly reference is shared, not reloaded, and null passes through.
            /// </summary>
            public Assembly ProviderAssembly;

            internal void ApplyProviderAssembly(BulkOperation i)
            {
                i.ProviderAssembly = ProviderAssembly;
            }
        }

        private sealed class ResolutionState
        {
            /// <summary>
            /// The ResolutionType value is assigned as-is. ForceTriggerResolution is a separate
            /// carrier.
            /// </summary>
            public ResolutionType Resolution;

            internal void ApplyResolution(BulkOperation i)
            {
                i.Resolution = Resolution;
            }
        }

        private sealed class TriggerResolutionState
        {
            /// <summary>
            /// Copied by value to ForceTriggerResolution.
            /// </summary>
            public bool ForceTriggerResolution;

            internal void ApplyForceTriggerResolution(BulkOperation i)
            {
                i.ForceTriggerResolution = ForceTriggerResolution;
            }
        }

        private sealed class InformationSchemaCacheState
        {
            /// <summary>
            /// Copied by value to DisableInformationSchemaCache.
            /// </summary>
            public bool DisableInformationSchemaCache;

            internal void ApplyDisableInformationSchemaCache(BulkOperation i)
            {
                i.DisableInformationSchemaCache = DisableInformationSchemaCache;
            }
        }

        private sealed class ResultInfoState
        {
            /// <summary>
            /// Whatever ResultInfo reference is held, including null, is assigned unchanged.
            /// </summary>
            public ResultInfo ResultInfo;

            internal void ApplyResultInfo(BulkOperation i)
            {
                i.ResultInfo = ResultInfo;
            }
        }

        private sealed class RowsAffectedState
        {
            /// <summary>
            /// An int copied as-is, so an unset carrier resets RowsAffected to 0 on the operation.
            /// </summary>
            public int RowsAffected;

            internal void ApplyRowsAffected(BulkOperation i)
            {
                i.RowsAffected = RowsAffected;
            }
        }

        private sealed class UseRowsAffectedState
        {
            /// <summary>
            /// Copied by value to UseRowsAffected.
            /// </summary>
            public bool UseRowsAffected;

            internal void ApplyUseRowsAffected(BulkOperation i)
            {
                i.UseRowsAffected = UseRowsAffected;
            }
        }

        private sealed class NoDuplicateKeyState
        {
            /// <summary>
            /// Copied by value to ValidateNoDuplicateKey.
            /// </summary>
            public bool ValidateNoDuplicateKey;

            internal void ApplyValidateNoDuplicateKey(BulkOperation i)
            {
                i.ValidateNoDuplicateKey = ValidateNoDuplicateKey;
            }
        }

        private sealed class TemporaryClusteredIndexState
        {
            /// <summary>
            /// Copied by value to DisableTemporaryTableClusteredIndex.
            /// </summary>
            public bool DisableTemporaryTableClusteredIndex;

            internal void ApplyDisableTemporaryTableClusteredIndex(BulkOperation i)
            {
                i.DisableTemporaryTableClusteredIndex = DisableTemporaryTableClusteredIndex;
            }
        }

        private sealed class AppendSqlState
        {
            /// <summary>
            /// A raw SQL string forwarded unchanged to TemporaryTableAppendSql.
            /// </summary>
            public string TemporaryTableAppendSql;

            internal void ApplyTemporaryTableAppendSql(BulkOperation i)
            {
                i.TemporaryTableAppendSql = TemporaryTableAppendSql;
            }
        }

        private sealed class SqlBulkCopyState
        {
            /// <summary>
            /// Copied by value to DisableSqlBulkCopyDirect.
            /// </summary>
            public bool DisableSqlBulkCopyDirect;

            internal void ApplyDisableSqlBulkCopyDirect(BulkOperation i)
            {
                i.DisableSqlBulkCopyDirect = DisableSqlBulkCopyDirect;
            }
        }

        private sealed class UnmodifiedRowState
        {
            /// <summary>
            /// Copied by value to ForceOutputFromUnmodifiedRow.
            /// </summary>
            public bool ForceOutputFromUnmodifiedRow;

            internal void ApplyForceOutputFromUnmodifiedRow(BulkOperation i)
            {
                i.ForceOutputFromUnmodifiedRow = ForceOutputFromUnmodifiedRow;
            }
        }

        private sealed class AutoTruncateScope
        {
            /// <summary>
            /// Nullable, so true, false and null all reach the operation. An unset carrier passes
            /// null, not false.
            /// </summary>
            public bool? AutoTruncate;

            internal void ApplyAutoTruncate(BulkOperation i)
            {
                i.AutoTruncate = AutoTruncate;
            }
        }

        private sealed class IsReadOnlyScope
        {
            /// <summary>
            /// Copied by value to IsReadOnly.
            /// </summary>
            public bool IsReadOnly;

            internal void ApplyIsReadOnly(BulkOperation i)
            {
                i.IsReadOnly = IsReadOnly;
            }
        }

        private sealed class CheckConstraintScope
        {
            /// <summary>
            /// Copied by value to IsCheckConstraintOnInsertDisabled.
            /// </summary>
            public bool IsCheckConstraintOnInsertDisabled;

            internal void ApplyIsCheckConstraintOnInsertDisabled(BulkOperation i)
            {
                i.IsCheckConstraintOnInsertDisabled = IsCheckConstraintOnInsertDisabled;
            }
        }

        /// <summary>
        /// The lambda carriers from here on store an untyped LambdaExpression in a field whose name
        /// ends in 2. Each Apply writes it to the operation member without the 2.
        /// </summary>
        private sealed class LambdaInputExpressionSetter
        {
            /// <summary>
            /// Untyped LambdaExpression, so nothing here checks that its parameter or return types
            /// suit the operation.
            /// </summary>
            public LambdaExpression LambdaInputExpression2;

            internal void ApplyLambdaInputExpression(BulkOperation i)
            {
                i.LambdaInputExpression = LambdaInputExpression2;
            }
        }

        private sealed class LambdaInputOutputExpressionSetter
        {
            /// <summary>
            /// Forwards the expression to LambdaInputOutputExpression by reference.
            /// </summary>
            public LambdaExpression LambdaInputOutputExpression2;

            internal void ApplyLambdaInputOutputExpression(BulkOperation i)
            {
                i.LambdaInputOutputExpression = LambdaInputOutputExpression2;
            }
        }

        private sealed class LambdaOutputExpressionSetter
        {
            /// <summary>
            /// Forwards the expression to LambdaOutputExpression by reference.
            /// </summary>
            public LambdaExpression LambdaOutputExpression2;

            internal void ApplyLambdaOutputExpression(BulkOperation i)
            {
                i.LambdaOutputExpression = LambdaOutputExpression2;
            }
        }

        private sealed class LambdaPrimaryKeyExpressionSetter
        {
            /// <summary>
            /// Forwards the expression to LambdaPrimaryKeyExpression. It is neither compiled nor
            /// validated here.
            /// </summary>
            public LambdaExpression LambdaPrimaryKeyExpression2;

            internal void ApplyLambdaPrimaryKeyExpression(BulkOperation i)
            {
                i.LambdaPrimaryKeyExpression = LambdaPrimaryKeyExpression2;
            }
        }

        private sealed class LambdaSynchronizeDeleteKeySubsetExpressionSetter
        {
            /// <summary>
            /// Forwards the expression to LambdaSynchronizeDeleteKeySubsetExpression.
            /// </summary>
            public LambdaExpression LambdaSynchronizeDeleteKeySubsetExpression2;

            internal void ApplyLambdaSynchronizeDeleteKeySubsetExpression(BulkOperation i)
            {
                i.LambdaSynchronizeDeleteKeySubsetExpression = LambdaSynchronizeDeleteKeySubsetExpression2;
            }
        }

        private sealed class LambdaIgnoreColumnOutputExpressionSetter
        {
            /// <summary>
            /// Forwards the expression to LambdaIgnoreColumnOutputExpression.
            /// </summary>
            public LambdaExpression LambdaIgnoreColumnOutputExpression2;

            internal void ApplyLambdaIgnoreColumnOutputExpression(BulkOperation i)
            {
                i.LambdaIgnoreColumnOutputExpression = LambdaIgnoreColumnOutputExpression2;
            }
        }

        private sealed class LambdaIgnoreOnInsertExpressionSetter
        {
            /// <summary>
            /// The ignore-on-insert and ignore-on-update expressions are held apart, and each
            /// reaches only its own member.
            /// </summary>
            public LambdaExpression LambdaIgnoreOnInsertExpression2;

            internal void ApplyLambdaIgnoreOnInsertExpression(BulkOperation i)
            {
                i.LambdaIgnoreOnInsertExpression = LambdaIgnoreOnInsertExpression2;
            }
        }

        private sealed class LambdaIgnoreOnUpdateExpressionSetter
        {
            /// <summary>
            /// Forwards the expression to LambdaIgnoreOnUpdateExpression.
            /// </summary>
            public LambdaExpression LambdaIgnoreOnUpdateExpression2;

            internal void ApplyLambdaIgnoreOnUpdateExpression(BulkOperation i)
            {
                i.LambdaIgnoreOnUpdateExpression = LambdaIgnoreOnUpdateExpression2;
            }
        }

        private sealed class LambdaIgnoreOnMergeInsertExpressionSetter
        {
            /// <summary>
            /// The merge and synchronize ignore expressions each have insert and update variants in
            /// four separate carriers.
            /// </summary>
            public LambdaExpression LambdaIgnoreOnMergeInsertExpression2;

            internal void ApplyLambdaIgnoreOnMergeInsertExpression(BulkOperation i)
            {
                i.LambdaIgnoreOnMergeInsertExpression = LambdaIgnoreOnMergeInsertExpression2;
            }
        }

        private sealed class LambdaIgnoreOnMergeUpdateExpressionSetter
        {
            /// <summary>
            /// Forwards the expression to LambdaIgnoreOnMergeUpdateExpression.
            /// </summary>
            public LambdaExpression LambdaIgnoreOnMergeUpdateExpression2;

            internal void ApplyLambdaIgnoreOnMergeUpdateExpression(BulkOperation i)
            {
                i.LambdaIgnoreOnMergeUpdateExpression = LambdaIgnoreOnMergeUpdateExpression2;
            }
        }

        private sealed class LambdaIgnoreOnSynchronizeInsertExpressionSetter
        {
            /// <summary>
            /// Forwards the expression to LambdaIgnoreOnSynchronizeInsertExpression.
            /// </summary>
            public LambdaExpression LambdaIgnoreOnSynchronizeInsertExpression2;

            internal void ApplyLambdaIgnoreOnSynchronizeInsertExpression(BulkOperation i)
            {
                i.LambdaIgnoreOnSynchronizeInsertExpression = LambdaIgnoreOnSynchronizeInsertExpression2;
            }
        }

        private sealed class LambdaIgnoreOnSynchronizeUpdateExpressionSetter
        {
            /// <summary>
            /// Forwards the expression to LambdaIgnoreOnSynchronizeUpdateExpression.
            /// </summary>
            public LambdaExpression LambdaIgnoreOnSynchronizeUpdateExpression2;

            internal void ApplyLambdaIgnoreOnSynchronizeUpdateExpression(BulkOperation i)
            {
                i.LambdaIgnoreOnSynchronizeUpdateExpression = LambdaIgnoreOnSynchronizeUpdateExpression2;
            }
        }

        /// <summary>
        /// For merge, update and delete there is both a MatchedAndCondition and a
        /// MatchedAndOneNotCondition carrier. Applying one form leaves the other untouched.
        /// </summary>
        private sealed class LambdaMergeMatchedAndConditionExpressionSetter
        {
            public LambdaExpression LambdaMergeMatchedAndConditionExpression2;

            internal void ApplyLambdaMergeMatchedAndConditionExpression(BulkOperation i)
            {
                i.LambdaMergeMatchedAndConditionExpression = LambdaMergeMatchedAndConditionExpression2;
            }
        }

        private sealed class LambdaMergeMatchedAndOneNotConditionExpressionSetter
        {
            /// <summary>
            /// Forwards the expression to LambdaMergeMatchedAndOneNotConditionExpression.
            /// </summary>
            public LambdaExpression LambdaMergeMatchedAndOneNotConditionExpression2;

            internal void ApplyLambdaMergeMatchedAndOneNotConditionExpression(BulkOperation i)
            {
                i.LambdaMergeMatchedAndOneNotConditionExpression = LambdaMergeMatchedAndOneNotConditionExpression2;
            }
        }

        private sealed class LambdaUpdateMatchedAndConditionExpressionSetter
        {
            /// <summary>
            /// Forwards the expression to LambdaUpdateMatchedAndConditionExpression.
            /// </summary>
            public LambdaExpression LambdaUpdateMatchedAndConditionExpression2;

            internal void ApplyLambdaUpdateMatchedAndConditionExpression(BulkOperation i)
            {
                i.LambdaUpdateMatchedAndConditionExpression = LambdaUpdateMatchedAndConditionExpression2;
            }
        }

        private sealed class LambdaUpdateMatchedAndOneNotConditionExpressionSetter
        {
            /// <summary>
            /// Forwards the expression to LambdaUpdateMatchedAndOneNotConditionExpression.
            /// </summary>
            public LambdaExpression LambdaUpdateMatchedAndOneNotConditionExpression2;

            internal void ApplyLambdaUpdateMatchedAndOneNotConditionExpression(BulkOperation i)
            {
                i.LambdaUpdateMatchedAndOneNotConditionExpression = LambdaUpdateMatchedAndOneNotConditionExpression2;
            }
        }

        private sealed class LambdaDeleteMatchedAndConditionExpressionSetter
        {
            /// <summary>
            /// Forwards the expression to LambdaDeleteMatchedAndConditionExpression.
            /// </summary>
            public LambdaExpression LambdaDeleteMatchedAndConditionExpression2;

            internal void ApplyLambdaDeleteMatchedAndConditionExpression(BulkOperation i)
            {
                i.LambdaDeleteMatchedAndConditionExpression = LambdaDeleteMatchedAndConditionExpression2;
            }
        }

        private sealed class LambdaDeleteMatchedAndOneNotConditionExpressionSetter
        {
            /// <summary>
            /// The last carrier, with the same rule as the rest: a null field assigns null to
            /// LambdaDeleteMatchedAndOneNotConditionExpression.
            /// </summary>
            public LambdaExpression LambdaDeleteMatchedAndOneNotConditionExpression2;

            internal void ApplyLambdaDeleteMatchedAndOneNotConditionExpression(BulkOperation i)
            {
                i.LambdaDeleteMatchedAndOneNotConditionExpression = LambdaDeleteMatchedAndOneNotConditionExpression2;
            }
        }
    }
}
