/*
 * Holds bulk-operation settings as properties that read and write a backing member. Each public
 * setter also appends a lambda to PendingCallbacks that assigns the same value to the same-named
 * property of the object later passed to it. The getters read the backing member back, so a new
 * value is visible at once, and the queued lambdas let it be applied again elsewhere. The two
 * internal properties touch their field only and queue nothing.
 */
namespace GarbeNia
{
    using System;
    using System.Collections.Generic;
    using System.Data.Entity;
    using Z.EntityFramework.Extensions;

    public partial class BulkOperationOptions : IDisposable
    {
        /// <summary>
        /// The setter's lambda captures the value given to this assignment, so a later change to
        /// BeforeOperation does not alter what this queued callback assigns.
        /// </summary>
        public Action<BulkOperation> IncludeGraphOperationBuilder
        {
            get { return BeforeOperation; }

            set
            {
                BeforeOperation = value;
                // Every assignment appends a new entry, so setting the property twice leaves two
                // callbacks, the second carrying the newer value.
                PendingCallbacks.Add(x => x.IncludeGraphOperationBuilder = value);
            }
        }

        /// <summary>
        /// Exposes columnMappings directly and queues no callback, so changes made through it are
        /// not reapplied by PendingCallbacks; the dictionary reference is stored as given.
        /// </summary>
        internal Dictionary<string, string> ColumnMappings3
        {
            get { return columnMappings; }
            set { columnMappings = value; }
        }

        public bool AutoMapOutputDirection
        {
            get { return AutoMapOutputDirectionValue; }
        
            set
            {
                AutoMapOutputDirectionValue = value;
                PendingCallbacks.Add(x => x.AutoMapOutputDirection = value);
            }
        }

        public Action<BatchDelete> BatchDeleteBuilder
        {
            get { return BatchDeleteAction; }

            set
            {
                BatchDeleteAction = value;
                PendingCallbacks.Add(x => x.BatchDeleteBuilder = value);
            }
        }

        public Action<BatchUpdate> BatchUpdateBuilder
        {
            get { return BatchUpdateAction; }

            set
            {
                BatchUpdateAction = value;
                PendingCallbacks.Add(x => x.BatchUpdateBuilder = value);
            }
        }

        /// <summary>
        /// The factory delegate is stored and queued as the same reference; nothing here invokes
        /// it.
        /// </summary>
        public Func<DbContext, DbContext> ContextFactory
        {
            get { return ContextFactory2; }

            set
            {
                ContextFactory2 = value;
                PendingCallbacks.Add(x => x.ContextFactory = value);
            }
        }

        public Action<BulkOperation> PostConfiguration
        {
            // CustomState is cast on every read: null gives null, while a non-null object of
            // another type makes the cast throw InvalidCastException.
            get { return (Action<BulkOperation>) CustomState; }

            set
            {
                CustomState = value;
                PendingCallbacks.Add(x => x.PostConfiguration = value);
            }
        }

        public bool AllowConcurrency
        {
            // The getter also depends on IsReadOnly, which the setter never changes: after setting
            // true while IsReadOnly is true, the getter still returns false.
            get { return IsReadOnly == false && IsSynchronizeEnabled; }

            set
            {
                IsSynchronizeEnabled = value;
                PendingCallbacks.Add(x => x.AllowConcurrency = value);
            }
        }

        public bool DisableStoredProcedure
        {
            get { return DisableStoredProcedureValue; }

            set
            {
                DisableStoredProcedureValue = value;
                PendingCallbacks.Add(x => x.DisableStoredProcedure = value);
            }
        }

        public bool IncludeJunctionTable
        {
            get { return IncludeJunctionTableValue; }

            set
            {
                IncludeJunctionTableValue = value;
                PendingCallbacks.Add(x => x.IncludeJunctionTable = value);
            }
        }

        /// <summary>
        /// Null is stored and queued as well, so null, false and true stay three distinct states.
        /// </summary>
        public bool? ForceUpdateUnmodifiedValues
        {
            get { return ForceCommit; }

            set
            {
                ForceCommit = value;
                PendingCallbacks.Add(x => x.ForceUpdateUnmodifiedValues = value);
            }
        }

        public Type EntityType
        {
            get { return EntityType2; }

            set
            {
                EntityType2 = value;
                PendingCallbacks.Add(x => x.EntityType = value);
            }
        }

        public bool SkipPropagationAndAcceptChanges
        {
            get { return SkipPropagationAndAcceptChangesValue; }

            set
            {
                SkipPropagationAndAcceptChangesValue = value;
                PendingCallbacks.Add(x => x.SkipPropagationAndAcceptChanges = value);
            }
        }

        public int StreamSize
        {
            // StreamSize reads and writes CommandTimeout, so assigning either one changes the
            // value the other returns.
            get { return CommandTimeout; }

            set
            {
                CommandTimeout = value;
                PendingCallbacks.Add(x => x.StreamSize = value);
            }
        }

        public ErrorModeType ErrorMode
        {
            get { return ErrorMode2; }

            set
            {
                ErrorMode2 = value;
                PendingCallbacks.Add(x => x.ErrorMode = value);
            }
        }

        /// <summary>
        /// The list is held by reference: the callback hands the same list object on, so items
        /// added later through either holder appear in both.
        /// </summary>
        public List<BulkOperationError> Errors
        {
            get { return ErrorItems; }

            set
            {
                ErrorItems = value;
                PendingCallbacks.Add(x => x.Errors = value);
            }
        }

        public Action<BulkOperation> BulkOperationExecuting
        {
            get { return BeforeExecute; }

            set
            {
                BeforeExecute = value;
                PendingCallbacks.Add(x => x.BulkOperationExecuting = value);
            }
        }

        public Action<BulkOperation> BulkOperationExecuted
        {
            get { return AfterOperation; }

            set
            {
                AfterOperation = value;
                PendingCallbacks.Add(x => x.BulkOperationExecuted = value);
            }
        }

        public Action<BulkOperation> DeleteFromQueryExecuted
        {
            get { return DeleteFromQueryExecutedAction; }

            set
            {
                DeleteFromQueryExecutedAction = value;
                PendingCallbacks.Add(x => x.DeleteFromQueryExecuted = value);
            }
        }

        /// <summary>
        /// Reads and writes isDisposed and queues no callback, so setting this property changes
        /// what isDisposed holds in the rest of the class.
        /// </summary>
        internal bool RowsAffectedValidation
        {
            get { return isDisposed; }
            set { isDisposed = value; }
        }

        public bool ForceRowsAffectedValidation
        {
            get { return ForceRowsAffectedValidationValue; }

            set
            {
                ForceRowsAffectedValidationValue = value;
                PendingCallbacks.Add(x => x.ForceRowsAffectedValidation = value);
            }
        }

        /// <summary>
        /// Formula text is stored and queued exactly as given, including null or empty, with no
        /// parsing or checks here.
        /// </summary>
        public string MergeStagingTableFilterFormula
        {
            get { return MergeStagingTableFilterFormulaValue; }

            set
            {
                MergeStagingTableFilterFormulaValue = value;
                PendingCallbacks.Add(x => x.MergeStagingTableFilterFormula = value);
            }
        }

        /// <summary>
        /// Follows the same store-then-queue pattern as the merge formula, kept in its own backing
        /// field.
        /// </summary>
        public string InsertStagingTableFilterFormula
        {
            get { return InsertStagingTableFilterFormulaValue; }

            set
            {
                InsertStagingTableFilterFormulaValue = value;
                PendingCallbacks.Add(x => x.InsertStagingTableFilterFormula = value);
            }
        }
    }
}
