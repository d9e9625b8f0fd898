#pragma warning disable 1591

namespace GarbeNia
{

    using System;
    using System.Collections.Generic;
    using Microsoft.EntityFrameworkCore;
    using Microsoft.EntityFrameworkCore.Update;

    /// <summary>
    /// Define BulkOperation options
    /// </summary>
    public partial class BulkOperationOptions : IDisposable
    {

        /// <summary>
        /// Allow setting the column value of a foreign key by their navigation property. Default true. This is an advanced option that should probably be not used externally.
        /// </summary>
        /// <value><c>true</c> if you want to set column value of a foreign key by navigation property; otherwise, <c>false</c>.</value>
        public bool InternalDisableSetUsedValueForForeignKey
        {
            get => InternalDisableSetUsedValueForForeignKeyValue;
            set
            {
                var binder = new InternalDisableSetUsedValueForForeignKeyBinder();
                binder.InternalDisableSetUsedValueForForeignKeyValue = value;
                InternalDisableSetUsedValueForForeignKeyValue = binder.InternalDisableSetUsedValueForForeignKeyValue;
                Callbacks.Add(new Action<BulkOperation>(binder.AssignInternalDisableSetUsedValueForForeignKey));
            }
        }

        /// <summary>
        /// Allow setting how to resolve explicit value like Identity, Computed ...
        /// </summary>
        /// <value>The mode to resolve explicit value.</value>
        public Z.EntityFramework.Extensions.ExplicitValueResolutionMode ExplicitValueResolutionMode
        {
            get => ExplicitValueMode;
            set
            {
                var binder = new ExplicitResolutionState();
                binder.ExplicitValueResolutionModeValue = value;
                ExplicitValueMode = binder.ExplicitValueResolutionModeValue;
                Callbacks.Add(new Action<BulkOperation>(binder.AssignExplicitValueResolutionMode));
            }
        }

        /// <summary>
        /// Automatically detect computed properties, disable value generated on update/insert and refresh computed property after.
        /// </summary>
        /// <value><c>true</c> if disable value generated; otherwise, <c>false</c>.</value>
        public bool DisableValueGenerated
        {
            get => DisableValueGeneratedValue;
            set
            {
                var binder = new DisableValueGeneratedBinder();
                binder.DisableValueGeneratedValue = value;
                DisableValueGeneratedValue = binder.DisableValueGeneratedValue;
                Callbacks.Add(new Action<BulkOperation>(binder.AssignDisableValueGenerated));
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether accept all changes if there is no exception.
        /// </summary>
        /// <value><c>true</c> if accept all changes on success; otherwise, <c>false</c>.</value>
        public bool AcceptAllChangesOnSuccess
        {
            get => acceptAllChanges;
            set
            {
                var binder = new AcceptAllChangesOnSuccessBinder();
                binder.AcceptAllChangesOnSuccessValue = value;
                acceptAllChanges = binder.AcceptAllChangesOnSuccessValue;
                Callbacks.Add(new Action<BulkOperation>(binder.AssignAcceptAllChangesOnSuccess));
            }
        }

        /// <summary>
        /// Allows customizing BatchDelete build.
        /// </summary>
        /// <value>The delegate builder used to build the action.</value>
        public Action<global::Z.EntityFramework.Extensions.BatchDelete> BatchDeleteBuilder
        {
            get => BatchDeleteCallback;
            set
            {
                var binder = new BatchDeleteBuilderBinder();
                binder.BatchDeleteBuilderValue = value;
                BatchDeleteCallback = binder.BatchDeleteBuilderValue;
                Callbacks.Add(new Action<BulkOperation>(binder.AssignBatchDeleteBuilder));
            }
        }

        /// <summary>
        /// Allows customizing BatchUpdate build.
        /// </summary>
        /// <value>The delegate builder used to build the action.</value>
        public Action<global::Z.EntityFramework.Extensions.BatchUpdate> BatchUpdateBuilder
        {
            get => BatchUpdateCallback;
            set
            {
                var binder = new BatchUpdateBuilderBinder();
                binder.BatchUpdateBuilderValue = value;
                BatchUpdateCallback = binder.BatchUpdateBuilderValue;
                Callbacks.Add(new Action<BulkOperation>(binder.AssignBatchUpdateBuilder));
            }
        }

#if !Z_EXPRESSION
        /// <summary>
        /// Gets or sets a value indicating whether this instance is the in-memory bulk extensions.
        /// </summary>
        /// <value><c>true</c> if this instance is designed for use with an in memory database otherwise, <c>false</c>.</value>
        public bool IsEFCoreInMemory
        {
            get => IsEFCoreInMemoryValue;
            set
            {
                var binder = new InMemoryFlagState();
                binder.IsEFCoreInMemoryValue = value;
                IsEFCoreInMemoryValue = binder.IsEFCoreInMemoryValue;
                Callbacks.Add(new Action<BulkOperation>(binder.AssignIsEFCoreInMemory));
            }
        }
#endif

        /// <summary>
        /// Allow to define an in memory database to work when using BulkSaveChanges/BulkSaveChangesAsync
        /// </summary>
        /// <value>A DbContext with an in memory database assigned to it</value>
        public DbContext InMemoryContext
        {
            get => ContextForBulk;
            set
            {
                var binder = new InMemoryContextBinder();
                binder.InMemoryContextValue = value;
                ContextForBulk = binder.InMemoryContextValue;
                Callbacks.Add(new Action<BulkOperation>(binder.AssignInMemoryContext));
            }
        }
        internal bool StagingEnabled { get => StagingEnabledValue; set => StagingEnabledValue = value; }
        internal DbContext StagingContext { get => StagingContextValue; set => StagingContextValue = value; }
        internal DbContext TransactionContext { get => TransactionContextValue; set => TransactionContextValue = value; }
        internal global::SavingSelector SelectorForSaving { get => SavingSelectorValue; set => SavingSelectorValue = value; }

        internal List<ModificationCommand> ModificationCommands
        {
            get => InsertCommands;
            set
            {
                InsertCommands = value;
                UpdateCommands = value;
            }
        }

#if !Z_EXPRESSION
        /// <summary>
        /// Gets or sets the delegate used to create a temporary context when required.
        /// </summary>
        /// <value>The delegate used to create a temporary context when required.</value>
        public Func<DbContext, DbContext> ContextFactory
        {
            get => ContextFactoryValue;
            set
            {
                var binder = new ContextFactoryBinder();
                binder.ContextFactoryValue = value;
                ContextFactoryValue = binder.ContextFactoryValue;
                Callbacks.Add(new Action<BulkOperation>(binder.AssignContextFactory));
            }
        }
#endif

        /// <summary>
        /// Gets or sets the action executed after the configuration of the bulk operation.
        /// </summary>
        /// <value>The action executed after the configuration of the bulk operation.</value>
        public Action<BulkOperation> PostConfiguration
        {
            set
            {
                var binder = new PostConfigurationBinder();
                binder.PostConfigurationValue = value;
                PostConfigurationValue = binder.PostConfigurationValue;
                Callbacks.Add(new Action<BulkOperation>(binder.AssignPostConfiguration));
            }
            get => (Action<BulkOperation>)PostConfigurationValue;
        }

        /// <summary>
        /// This property allow concurrency on Bulk<em>XXX</em> methods or BulkSaveChanges/BulkSaveChangesAsync. Default is false.
        /// When this options is enabled, it can slightly decrease performance. Do not use this option in singe transaction (e.g, BulkSaveChanges, BulkInsert, BulkMerge).
        /// </summary>
        /// <value><c>true</c> if concurrency is allowed on the bulk operation; otherwise, <c>false</c>.</value>
        public bool AllowConcurrency
        {
            set
            {
                var binder = new AllowConcurrencyBinder();
                binder.AllowConcurrencyValue = value;
                concurrencyDisabled = binder.AllowConcurrencyValue;
                Callbacks.Add(new Action<BulkOperation>(binder.AssignAllowConcurrency));
            }
            get => concurrencyDisabled && !IsReadOnly;
        }

        /// <summary>
        /// Determines the number of items held in memory in each batch while enimerating IEnumerable/IQuerybale (default: 0).
        /// When 0, the stream size is based on StreamItemSize and StreamMemoryAvailable.
        /// When using AUTO Increment column with EF Provider, this option is disabled.
        /// </summary>
        /// <value>The stream size used to control the number of items held in memory.</value>
        public int StreamSize
        {
            get => StreamSizeValue;
            set
            {
                var binder = new StreamSizeBinder();
                binder.StreamSizeValue = value;
                StreamSizeValue = binder.StreamSizeValue;
                Callbacks.Add(new Action<BulkOperation>(binder.AssignStreamSize));
            }
        }

        /// <summary>
        /// (v9.1.0.0) Use stream to enumerate the list.
        /// </summary>
        /// <value><c>true</c> if use stream enumeration; otherwise, <c>false</c>.</value>
        public bool UseStream
        {
            get => UseStreamValue;
            set
            {
                var binder = new UseStreamBinder();
                binder.UseStreamValue = value;
                UseStreamValue = binder.UseStreamValue;
                Callbacks.Add(new Action<BulkOperation>(binder.AssignUseStream));
            }
        }

        /// <summary>
        /// Gets or sets the way error is handled during a bulk operation.
        /// </summary>
        /// <value>The error mode to use during bulk operation.</value>
        public ErrorModeType ErrorMode
        {
            get => ErrorModeValue;
            set
            {
                var binder = new ErrorModeBinder();
                binder.ErrorModeValue = value;
                ErrorModeValue = binder.ErrorModeValue;
                Callbacks.Add(new Action<BulkOperation>(binder.AssignErrorMode));
            }
        }

#if !Z_EXPRESSION
        /// <summary>
        /// Gets or sets the errors that happened during the bulk operation.
        /// </summary>
        /// <value>The list of errors.</value>
        public List<BulkOperationError> Errors
        {
            get => ErrorList;
            set
            {
                var binder = new ErrorsBinder();
                binder.ErrorsValue = value;
                ErrorList = binder.ErrorsValue;
                Callbacks.Add(new Action<BulkOperation>(binder.AssignErrors));
            }
        }

        /// <summary>
        /// Gets or sets the action executing just before the bulk operation.
        /// </summary>
        /// <value>The action to execute just before the bulk operation.</value>
        public Action<BulkOperation> BulkOperationExecuting
        {
            set
            {
                var binder = new BulkOperationExecutingBinder();
                binder.BulkOperationExecutingValue = value;
                BulkOperationExecutingValue = binder.BulkOperationExecutingValue;
                Callbacks.Add(new Action<BulkOperation>(binder.AssignBulkOperationExecuting));
            }
            get => BulkOperationExecutingValue;
        }

        /// <summary>
        /// Gets or sets the action executed just after the bulk operation.
        /// </summary>
        /// <value>The action to execute just after the bulk operation.</value>
        public Action<BulkOperation> BulkOperationExecuted
        {
            get => BulkOperationExecutedValue;
            set
            {
                var binder = new BulkOperationExecutedBinder();
                binder.BulkOperationExecutedValue = value;
                BulkOperationExecutedValue = binder.BulkOperationExecutedValue;
                Callbacks.Add(new Action<BulkOperation>(binder.AssignBulkOperationExecuted));
            }
        }

        /// <summary>
        /// Gets or sets the action executed just after the delete from query operation.
        /// </summary>
        /// <value>The action to execute after the delete from query operation.</value>
        public Action<BulkOperation> DeleteFromQueryExecuted
        {
            get => DeleteFromQueryExecutedValue;
            set
            {
                var binder = new DeleteFromQueryExecutedBinder();
                binder.DeleteFromQueryExecutedValue = value;
                DeleteFromQueryExecutedValue = binder.DeleteFromQueryExecutedValue;
                Callbacks.Add(new Action<BulkOperation>(binder.AssignDeleteFromQueryExecuted));
            }
        }
#endif

        internal bool SkipRowsAffectedCheck { get => SkipRowsAffectedCheckValue; set => SkipRowsAffectedCheckValue = value; }

        /// <summary>
        /// Gets or sets a value indicating whether force the validation of the rows affected by a SQL statement.
        /// </summary>
        /// <value><c>true</c> if you want to force the validation of the rows affected;otherwise, <c>false</c>.</value>
        public bool ForceRowsAffectedValidation
        {
            set
            {
                var binder = new ForceRowsAffectedValidationBinder();
                binder.ForceRowsAffectedValidationValue = value;
                ForceRowsAffectedValidationValue = binder.ForceRowsAffectedValidationValue;
                Callbacks.Add(new Action<BulkOperation>(binder.AssignForceRowsAffectedValidation));
            }
            get => ForceRowsAffectedValidationValue;
        }

        /// <summary>
        /// Gets or sets the formula used in the merge when matching data.
        /// </summary>
        /// <value>The formula used in the merge when matching data.</value>
        public string MergeStagingTableFilterFormula
        {
            set
            {
                var binder = new MergeFilterFormulaState();
                binder.MergeStagingTableFilterFormulaValue = value;
                MergeStagingTableFilterFormulaValue = binder.MergeStagingTableFilterFormulaValue;
                Callbacks.Add(new Action<BulkOperation>(binder.AssignMergeStagingTableFilterFormula));
            }
            get => MergeStagingTableFilterFormulaValue;
        }

        /// <summary>
        /// Gets or sets the formula used in the insert when matching data.
        /// </summary>
        /// <value>The formula used in the insert when matching data.</value>
        public string InsertStagingTableFilterFormula
        {
            set
            {
                var binder = new InsertFilterFormulaState();
                binder.InsertStagingTableFilterFormulaValue = value;
                InsertStagingTableFilterFormulaValue = binder.InsertStagingTableFilterFormulaValue;
                Callbacks.Add(new Action<BulkOperation>(binder.AssignInsertStagingTableFilterFormula));
            }
            get => InsertStagingTableFilterFormulaValue;
        }

        // Each capture class below holds one option value and copies it onto the BulkOperation
        // when the callback it was added as runs.
        private sealed class InternalDisableSetUsedValueForForeignKeyBinder
        {
            public bool InternalDisableSetUsedValueForForeignKeyValue;

            internal void AssignInternalDisableSetUsedValueForForeignKey(BulkOperation operation)
            {
                operation.InternalDisableSetUsedValueForForeignKey = InternalDisableSetUsedValueForForeignKeyValue;
            }
        }

        private sealed class ExplicitResolutionState
        {
            public Z.EntityFramework.Extensions.ExplicitValueResolutionMode ExplicitValueResolutionModeValue;

            internal void AssignExplicitValueResolutionMode(BulkOperation operation)
            {
                operation.ExplicitValueResolutionMode = ExplicitValueResolutionModeValue;
            }
        }

        private sealed class DisableValueGeneratedBinder
        {
            public bool DisableValueGeneratedValue;

            internal void AssignDisableValueGenerated(BulkOperation operation)
            {
                operation.DisableValueGenerated = DisableValueGeneratedValue;
            }
        }

        private sealed class AcceptAllChangesOnSuccessBinder
        {
            public bool AcceptAllChangesOnSuccessValue;

            internal void AssignAcceptAllChangesOnSuccess(BulkOperation operation)
            {
                operation.AcceptAllChangesOnSuccess = AcceptAllChangesOnSuccessValue;
            }
        }

        private sealed class BatchDeleteBuilderBinder
        {
            public Action<global::Z.EntityFramework.Extensions.BatchDelete> BatchDeleteBuilderValue;

            internal void AssignBatchDeleteBuilder(BulkOperation operation)
            {
                operation.BatchDeleteBuilder = BatchDeleteBuilderValue;
            }
        }

        private sealed class BatchUpdateBuilderBinder
        {
            public Action<global::Z.EntityFramework.Extensions.BatchUpdate> BatchUpdateBuilderValue;

            internal void AssignBatchUpdateBuilder(BulkOperation operation)
            {
                operation.BatchUpdateBuilder = BatchUpdateBuilderValue;
            }
        }

        private sealed class InMemoryFlagState
        {
            public bool IsEFCoreInMemoryValue;

            internal void AssignIsEFCoreInMemory(BulkOperation operation)
            {
                operation.IsEFCoreInMemory = IsEFCoreInMemoryValue;
            }
        }

        private sealed class InMemoryContextBinder
        {
            public DbContext InMemoryContextValue;

            internal void AssignInMemoryContext(BulkOperation operation)
            {
                operation.InMemoryContext = InMemoryContextValue;
            }
        }

        private sealed class ContextFactoryBinder
        {
            public Func<DbContext, DbContext> ContextFactoryValue;

            internal void AssignContextFactory(BulkOperation operation)
            {
                operation.ContextFactory = ContextFactoryValue;
            }
        }

        private sealed class PostConfigurationBinder
        {
            public Action<BulkOperation> PostConfigurationValue;

            internal void AssignPostConfiguration(BulkOperation operation)
            {
                operation._postConfiguration = PostConfigurationValue;
            }
        }

        private sealed class AllowConcurrencyBinder
        {
            public bool AllowConcurrencyValue;

            internal void AssignAllowConcurrency(BulkOperation operation)
            {
                operation.AllowConcurrency = AllowConcurrencyValue;
            }
        }

        private sealed class StreamSizeBinder
        {
            public int StreamSizeValue;

            internal void AssignStreamSize(BulkOperation operation)
            {
                operation.StreamSize = StreamSizeValue;
            }
        }

        private sealed class UseStreamBinder
        {
            public bool UseStreamValue;

            internal void AssignUseStream(BulkOperation operation)
            {
                operation.UseStream = UseStreamValue;
            }
        }

        private sealed class ErrorModeBinder
        {
            public ErrorModeType ErrorModeValue;

            internal void AssignErrorMode(BulkOperation operation)
            {
                operation.ErrorMode = ErrorModeValue;
            }
        }

        private sealed class ErrorsBinder
        {
            public List<BulkOperationError> ErrorsValue;

            internal void AssignErrors(BulkOperation operation)
            {
                operation.Errors = ErrorsValue;
            }
        }

        private sealed class BulkOperationExecutingBinder
        {
            public Action<BulkOperation> BulkOperationExecutingValue;

            internal void AssignBulkOperationExecuting(BulkOperation operation)
            {
                operation.BulkOperationExecuting = BulkOperationExecutingValue;
            }
        }

        private sealed class BulkOperationExecutedBinder
        {
            public Action<BulkOperation> BulkOperationExecutedValue;

            internal void AssignBulkOperationExecuted(BulkOperation operation)
            {
                operation.BulkOperationExecuted = BulkOperationExecutedValue;
            }
        }

        private sealed class DeleteFromQueryExecutedBinder
        {
            public Action<BulkOperation> DeleteFromQueryExecutedValue;

            internal void AssignDeleteFromQueryExecuted(BulkOperation operation)
            {
                operation.DeleteFromQueryExecuted = DeleteFromQueryExecutedValue;
            }
        }

        private sealed class ForceRowsAffectedValidationBinder
        {
            public bool ForceRowsAffectedValidationValue;

            internal void AssignForceRowsAffectedValidation(BulkOperation operation)
            {
                operation.ForceRowsAffectedValidation = ForceRowsAffectedValidationValue;
            }
        }

        private sealed class MergeFilterFormulaState
        {
            public string MergeStagingTableFilterFormulaValue;

            internal void AssignMergeStagingTableFilterFormula(BulkOperation operation)
            {
                operation.MergeStagingTableFilterFormula = MergeStagingTableFilterFormulaValue;
            }
        }

        private sealed class InsertFilterFormulaState
        {
            public string InsertStagingTableFilterFormulaValue;

            internal void AssignInsertStagingTableFilterFormula(BulkOperation operation)
            {
                operation.InsertStagingTableFilterFormula = InsertStagingTableFilterFormulaValue;
            }
        }
    }
}
#pragma warning restore 1591
