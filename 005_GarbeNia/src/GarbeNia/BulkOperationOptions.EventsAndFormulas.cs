/*
 * Gives BulkOperationOptions a set of public callback, flag and string properties that all share
 * one pattern. Each getter returns an internal backing field. Each setter builds a new helper
 * object, stores the value on it, copies that value back into the backing field, and registers the
 * helper's Apply method with ActionCallbacks. IsValidationSuppressed is the one exception: it is a
 * plain internal property over a private field and registers nothing. Every assignment registers a
 * new helper, and nothing here removes earlier ones, so the number and order of assignments decide
 * what ActionCallbacks holds.
 */
using System;

namespace GarbeNia
{
    public partial class BulkOperationOptions : IDisposable
    {
        /// <summary>
        /// Backing store for BulkOperationExecuted, null until assigned; because it is internal,
        /// code in the assembly can write it directly, which skips the ActionCallbacks registration
        /// the public setter performs.
        /// </summary>
        internal Action<BulkOperation> BulkOperationExecutedValue;

        /// <summary>
        /// Reads give back only the last stored delegate; writes also leave behind a registered
        /// helper, so assigning twice leaves two helpers registered in ActionCallbacks.
        /// </summary>
        public Action<BulkOperation> BulkOperationExecuted
        {
            get { return BulkOperationExecutedValue; }
            set
            {
                // A fresh helper is made per assignment, so each registered Apply method keeps the
                // exact value passed in this call, not whatever the property holds later.
                BulkOperationExecutedBinder binder = new BulkOperationExecutedBinder();
                binder.BulkOperationExecuted2 = value;
                // The backing field takes the value as the helper holds it after the assignment
                // above, keeping the getter and the registered helper in agreement.
                BulkOperationExecutedValue = binder.BulkOperationExecuted2;
                // Registration happens after the field is written; assigning null still reaches
                // this line and registers a helper carrying null.
                ActionCallbacks.Add(binder.ApplyBulkOperationExecuted);
            }
        }

        /// <summary>
        /// Holds the value of BulkOperationExecuting, which is the
        /// before-operation hook.
        /// </summary>
        internal Action<BulkOperation> BulkOperationExecutingValue;

        /// <summary>
        /// Follows the same store-then-register steps as BulkOperationExecuted, with its own helper
        /// type and backing field.
        /// </summary>
        public Action<BulkOperation> BulkOperationExecuting
        {
            get { return BulkOperationExecutingValue; }
            set
            {
                BulkOperationExecutingBinder binder = new BulkOperationExecutingBinder();
                binder.BulkOperationExecuting2 = value;
                BulkOperationExecutingValue = binder.BulkOperationExecuting2;
                // Each set adds another entry here, even when the same delegate is assigned again.
                ActionCallbacks.Add(binder.ApplyBulkOperationExecuting);
            }
        }

        /// <summary>
        /// Backing store for DeleteFromQueryExecuted; null until the property or assembly code
        /// writes it.
        /// </summary>
        internal Action<BulkOperation> DeleteFromQueryExecutedValue;

        /// <summary>
        /// The getter returns the field, not the helper, so a value written directly to the field
        /// shows here even though no helper was registered for it.
        /// </summary>
        public Action<BulkOperation> DeleteFromQueryExecuted
        {
            get { return DeleteFromQueryExecutedValue; }
            set
            {
                DeleteFromQueryClosure binder = new DeleteFromQueryClosure();
                binder.DeleteFromQueryExecuted2 = value;
                DeleteFromQueryExecutedValue = binder.DeleteFromQueryExecuted2;
                ActionCallbacks.Add(binder.ApplyDeleteFromQueryExecuted);
            }
        }

        /// <summary>
        /// Defaults to false; writing it directly from assembly code changes what the getter
        /// reports without registering an ApplyForceRowsAffectedValidation callback.
        /// </summary>
        internal bool ForceRowsAffectedValidationValue;
        /// <summary>
        /// Private backing field reached only through IsValidationSuppressed; defaults to false.
        /// </summary>
        private bool IsValidationSuppressedValue;

        /// <summary>
        /// Unlike the public properties in this file, setting this only changes the field and adds
        /// nothing to ActionCallbacks.
        /// </summary>
        internal bool IsValidationSuppressed
        {
            get { return IsValidationSuppressedValue; }
            set { IsValidationSuppressedValue = value; }
        }

        /// <summary>
        /// A bool goes through the same helper pattern as the delegates, so setting false still
        /// registers a helper rather than just clearing the flag.
        /// </summary>
        public bool ForceRowsAffectedValidation
        {
            get { return ForceRowsAffectedValidationValue; }
            set
            {
                ForceRowsAffectedClosure binder = new ForceRowsAffectedClosure();
                binder.ForceRowsAffectedValidation2 = value;
                ForceRowsAffectedValidationValue = binder.ForceRowsAffectedValidation2;
                // Assigning true and then false registers two helpers, in that order, one carrying
                // each value.
                ActionCallbacks.Add(binder.ApplyForceRowsAffectedValidation);
            }
        }

        /// <summary>
        /// Holds InsertNotMatchedAndFormula, an SQL fragment. Each field from here down stores only
        /// the formula of the property just below it.
        /// </summary>
        internal string InsertNotMatchedAndFormulaValue;

        /// <summary>
        /// Null by default; an empty or null string is stored and registered like any other value,
        /// since the setter does no checking.
        /// </summary>
        public string InsertNotMatchedAndFormula
        {
            get { return InsertNotMatchedAndFormulaValue; }
            set
            {
                // Each string property from here down gets its own helper type, created fresh on
                // every assignment.
                InsertNotMatchedAndClosure binder = new InsertNotMatchedAndClosure();
                binder.InsertNotMatchedAndFormula2 = value;
                InsertNotMatchedAndFormulaValue = binder.InsertNotMatchedAndFormula2;
                ActionCallbacks.Add(binder.ApplyInsertNotMatchedAndFormula);
            }
        }

        /// <summary>
        /// Backing store for MergeNotMatchedAndFormula; it has no tie to
        /// InsertNotMatchedAndFormulaValue, and each is set and registered on its own.
        /// </summary>
        internal string MergeNotMatchedAndFormulaValue;

        public string MergeNotMatchedAndFormula
        {
            get { return MergeNotMatchedAndFormulaValue; }
            set
            {
                MergeNotMatchedAndClosure binder = new MergeNotMatchedAndClosure();
                binder.MergeNotMatchedAndFormula2 = value;
                MergeNotMatchedAndFormulaValue = binder.MergeNotMatchedAndFormula2;
                ActionCallbacks.Add(binder.ApplyMergeNotMatchedAndFormula);
            }
        }

        /// <summary>
        /// Backing store for SynchronizeNotMatchedAndFormula, null until assigned.
        /// </summary>
        internal string SynchronizeNotMatchedAndFormulaValue;

        public string SynchronizeNotMatchedAndFormula
        {
            get { return SynchronizeNotMatchedAndFormulaValue; }
            set
            {
                SynchronizeNotMatchedAndClosure binder = new SynchronizeNotMatchedAndClosure();
                binder.SynchronizeNotMatchedAndFormula2 = value;
                SynchronizeNotMatchedAndFormulaValue = binder.SynchronizeNotMatchedAndFormula2;
                // Registration order follows assignment order across all properties, so setting
                // this before MergeNotMatchedAndFormula places its helper earlier in
                // ActionCallbacks.
                ActionCallbacks.Add(binder.ApplySynchronizeNotMatchedAndFormula);
            }
        }

        /// <summary>
        /// Backing store for MergeMatchedAndFormula, null until assigned.
        /// </summary>
        internal string MergeMatchedAndFormulaValue;

        public string MergeMatchedAndFormula
        {
            get { return MergeMatchedAndFormulaValue; }
            set
            {
                MergeMatchedAndClosure binder = new MergeMatchedAndClosure();
                binder.MergeMatchedAndFormula2 = value;
                MergeMatchedAndFormulaValue = binder.MergeMatchedAndFormula2;
                ActionCallbacks.Add(binder.ApplyMergeMatchedAndFormula);
            }
        }

        /// <summary>
        /// Backing store for SynchronizeMatchedAndFormula, null until assigned.
        /// </summary>
        internal string SynchronizeMatchedAndFormulaValue;

        public string SynchronizeMatchedAndFormula
        {
            get { return SynchronizeMatchedAndFormulaValue; }
            set
            {
                SynchronizeMatchedAndClosure binder = new SynchronizeMatchedAndClosure();
                binder.SynchronizeMatchedAndFormula2 = value;
                SynchronizeMatchedAndFormulaValue = binder.SynchronizeMatchedAndFormula2;
                ActionCallbacks.Add(binder.ApplySynchronizeMatchedAndFormula);
            }
        }

        /// <summary>
        /// Backing store for UpdateMatchedAndFormula, null until assigned.
        /// </summary>
        internal string UpdateMatchedAndFormulaValue;

        public string UpdateMatchedAndFormula
        {
            get { return UpdateMatchedAndFormulaValue; }
            set
            {
                UpdateMatchedAndClosure binder = new UpdateMatchedAndClosure();
                binder.UpdateMatchedAndFormula2 = value;
                UpdateMatchedAndFormulaValue = binder.UpdateMatchedAndFormula2;
                ActionCallbacks.Add(binder.ApplyUpdateMatchedAndFormula);
            }
        }

        /// <summary>
        /// Backing store for DeleteMatchedAndFormula, null until assigned.
        /// </summary>
        internal string DeleteMatchedAndFormulaValue;

        public string DeleteMatchedAndFormula
        {
            get { return DeleteMatchedAndFormulaValue; }
            set
            {
                DeleteMatchedAndClosure binder = new DeleteMatchedAndClosure();
                binder.DeleteMatchedAndFormula2 = value;
                DeleteMatchedAndFormulaValue = binder.DeleteMatchedAndFormula2;
                ActionCallbacks.Add(binder.ApplyDeleteMatchedAndFormula);
            }
        }

        /// <summary>
        /// Backing store for UpdatePrimaryKeyAndFormula, null until assigned.
        /// </summary>
        internal string UpdatePrimaryKeyAndFormulaValue;

        public string UpdatePrimaryKeyAndFormula
        {
            get { return UpdatePrimaryKeyAndFormulaValue; }
            set
            {
                UpdatePrimaryKeyAndClosure binder = new UpdatePrimaryKeyAndClosure();
                binder.UpdatePrimaryKeyAndFormula2 = value;
                UpdatePrimaryKeyAndFormulaValue = binder.UpdatePrimaryKeyAndFormula2;
                ActionCallbacks.Add(binder.ApplyUpdatePrimaryKeyAndFormula);
            }
        }

        /// <summary>
        /// Backing store for MergePrimaryKeyAndFormula, null until assigned.
        /// </summary>
        internal string MergePrimaryKeyAndFormulaValue;

        public string MergePrimaryKeyAndFormula
        {
            get { return MergePrimaryKeyAndFormulaValue; }
            set
            {
                MergePrimaryKeyAndClosure binder = new MergePrimaryKeyAndClosure();
                binder.MergePrimaryKeyAndFormula2 = value;
                MergePrimaryKeyAndFormulaValue = binder.MergePrimaryKeyAndFormula2;
                ActionCallbacks.Add(binder.ApplyMergePrimaryKeyAndFormula);
            }
        }

        /// <summary>
        /// Backing store for InsertPrimaryKeyAndFormula, null until assigned.
        /// </summary>
        internal string InsertPrimaryKeyAndFormulaValue;

        public string InsertPrimaryKeyAndFormula
        {
            get { return InsertPrimaryKeyAndFormulaValue; }
            set
            {
                InsertPrimaryKeyAndClosure binder = new InsertPrimaryKeyAndClosure();
                binder.InsertPrimaryKeyAndFormula2 = value;
                InsertPrimaryKeyAndFormulaValue = binder.InsertPrimaryKeyAndFormula2;
                ActionCallbacks.Add(binder.ApplyInsertPrimaryKeyAndFormula);
            }
        }

        /// <summary>
        /// Backing store for DeletePrimaryKeyAndFormula, null until assigned.
        /// </summary>
        internal string DeletePrimaryKeyAndFormulaValue;

        public string DeletePrimaryKeyAndFormula
        {
            get { return DeletePrimaryKeyAndFormulaValue; }
            set
            {
                DeletePrimaryKeyAndClosure binder = new DeletePrimaryKeyAndClosure();
                binder.DeletePrimaryKeyAndFormula2 = value;
                DeletePrimaryKeyAndFormulaValue = binder.DeletePrimaryKeyAndFormula2;
                ActionCallbacks.Add(binder.ApplyDeletePrimaryKeyAndFormula);
            }
        }

        /// <summary>
        /// Backing store for SynchronizePrimaryKeyAndFormulaDelete; its name ends in Delete rather
        /// than the Formula suffix, but it follows the same pattern.
        /// </summary>
        internal string SynchronizePrimaryKeyAndFormulaDeleteValue;

        public string SynchronizePrimaryKeyAndFormulaDelete
        {
            get { return SynchronizePrimaryKeyAndFormulaDeleteValue; }
            set
            {
                // Uses a helper type named with Binder, like the callback properties at the top,
                // yet the steps are identical to those of the Closure helpers.
                SynchronizePrimaryKeyAndFormulaDeleteBinder binder = new SynchronizePrimaryKeyAndFormulaDeleteBinder();
                binder.SynchronizePrimaryKeyAndFormulaDelete2 = value;
                SynchronizePrimaryKeyAndFormulaDeleteValue = binder.SynchronizePrimaryKeyAndFormulaDelete2;
                ActionCallbacks.Add(binder.ApplySynchronizePrimaryKeyAndFormulaDelete);
            }
        }

        /// <summary>
        /// Backing store for SynchronizePrimaryKeyAndFormulaMerge, kept apart from the Delete
        /// variant above, so the two can hold different strings.
        /// </summary>
        internal string SynchronizePrimaryKeyAndFormulaMergeValue;

        public string SynchronizePrimaryKeyAndFormulaMerge
        {
            get { return SynchronizePrimaryKeyAndFormulaMergeValue; }
            set
            {
                SynchronizePrimaryKeyAndFormulaMergeBinder binder = new SynchronizePrimaryKeyAndFormulaMergeBinder();
                binder.SynchronizePrimaryKeyAndFormulaMerge2 = value;
                SynchronizePrimaryKeyAndFormulaMergeValue = binder.SynchronizePrimaryKeyAndFormulaMerge2;
                ActionCallbacks.Add(binder.ApplySynchronizePrimaryKeyAndFormulaMerge);
            }
        }

        /// <summary>
        /// Backing store for MergeStagingTableFilterFormula, null until assigned.
        /// </summary>
        internal string MergeStagingTableFilterFormulaValue;

        public string MergeStagingTableFilterFormula
        {
            get { return MergeStagingTableFilterFormulaValue; }
            set
            {
                MergeStagingFilterClosure binder = new MergeStagingFilterClosure();
                binder.MergeStagingTableFilterFormula2 = value;
                MergeStagingTableFilterFormulaValue = binder.MergeStagingTableFilterFormula2;
                ActionCallbacks.Add(binder.ApplyMergeStagingTableFilterFormula);
            }
        }

        /// <summary>
        /// Backing store for InsertStagingTableFilterFormula, null until assigned.
        /// </summary>
        internal string InsertStagingTableFilterFormulaValue;

        public string InsertStagingTableFilterFormula
        {
            get { return InsertStagingTableFilterFormulaValue; }
            set
            {
                InsertStagingFilterClosure binder = new InsertStagingFilterClosure();
                binder.InsertStagingTableFilterFormula2 = value;
                InsertStagingTableFilterFormulaValue = binder.InsertStagingTableFilterFormula2;
                ActionCallbacks.Add(binder.ApplyInsertStagingTableFilterFormula);
            }
        }

        /// <summary>
        /// Backing store for UpdateStagingTableFilterFormula, null until assigned.
        /// </summary>
        internal string UpdateStagingTableFilterFormulaValue;

        public string UpdateStagingTableFilterFormula
        {
            get { return UpdateStagingTableFilterFormulaValue; }
            set
            {
                UpdateStagingFilterClosure binder = new UpdateStagingFilterClosure();
                binder.UpdateStagingTableFilterFormula2 = value;
                UpdateStagingTableFilterFormulaValue = binder.UpdateStagingTableFilterFormula2;
                ActionCallbacks.Add(binder.ApplyUpdateStagingTableFilterFormula);
            }
        }

        /// <summary>
        /// Backing store for DeleteStagingTableFilterFormula, null until assigned.
        /// </summary>
        internal string DeleteStagingTableFilterFormulaValue;

        public string DeleteStagingTableFilterFormula
        {
            get { return DeleteStagingTableFilterFormulaValue; }
            set
            {
                DeleteStagingFilterClosure binder = new DeleteStagingFilterClosure();
                binder.DeleteStagingTableFilterFormula2 = value;
                DeleteStagingTableFilterFormulaValue = binder.DeleteStagingTableFilterFormula2;
                ActionCallbacks.Add(binder.ApplyDeleteStagingTableFilterFormula);
            }
        }

        /// <summary>
        /// Backing store for SynchronizeDeleteDestinationTableFilterFormula, null until assigned.
        /// </summary>
        internal string SynchronizeDeleteDestinationTableFilterFormulaValue;

        public string SynchronizeDeleteDestinationTableFilterFormula
        {
            get { return SynchronizeDeleteDestinationTableFilterFormulaValue; }
            set
            {
                SynchronizeDeleteDestinationFilterClosure binder = new SynchronizeDeleteDestinationFilterClosure();
                binder.SynchronizeDeleteDestinationTableFilterFormula2 = value;
                SynchronizeDeleteDestinationTableFilterFormulaValue = binder.SynchronizeDeleteDestinationTableFilterFormula2;
                ActionCallbacks.Add(binder.ApplySynchronizeDeleteDestinationTableFilterFormula);
            }
        }

        /// <summary>
        /// Backing store for SynchronizeSoftDeleteFormula, null until assigned.
        /// </summary>
        internal string SynchronizeSoftDeleteFormulaValue;

        public string SynchronizeSoftDeleteFormula
        {
            get { return SynchronizeSoftDeleteFormulaValue; }
            set
            {
                SynchronizeSoftDeleteClosure binder = new SynchronizeSoftDeleteClosure();
                binder.SynchronizeSoftDeleteFormula2 = value;
                SynchronizeSoftDeleteFormulaValue = binder.SynchronizeSoftDeleteFormula2;
                // Like every setter in this file, this only registers the helper; what
                // ApplySynchronizeSoftDeleteFormula does with its value is decided where
                // ActionCallbacks is consumed.
                ActionCallbacks.Add(binder.ApplySynchronizeSoftDeleteFormula);
            }
        }
    }
}
