using System;

namespace GarbeNia
{
    public partial class BulkOperationOptions : IDisposable
    {
        /// <summary>
        /// Holds the value of BulkOperationExecuted; the getter and setter below read and write
        /// only this field.
        /// </summary>
        internal Action<BulkOperation> AfterOperationCallback;

        public Action<BulkOperation> BulkOperationExecuted
        {
            get { return AfterOperationCallback; }
            // Every assignment queues one more reapply entry, even with the same delegate or null.
            // Assigning twice leaves two entries in ActionCallbacks, replayed in the order they
            // were assigned.
            set
            {
                // A new binder is created per assignment, so each queued entry keeps the value
                // from its own assignment and not whatever the property holds later.
                BulkOperationExecutedBinder binder = new BulkOperationExecutedBinder();
                binder.BulkOperationExecuted2 = value;
                AfterOperationCallback = binder.BulkOperationExecuted2;
                ActionCallbacks.Add(binder.ApplyBulkOperationExecuted);
            }
        }

        /// <summary>
        /// Holds the value of BulkOperationExecuting, which despite the field name is the
        /// before-operation hook.
        /// </summary>
        internal Action<BulkOperation> OnErrorCallback;

        public Action<BulkOperation> BulkOperationExecuting
        {
            get { return OnErrorCallback; }
            // Same pattern as BulkOperationExecuted: store the value, then queue its
            // reapplication. A null assignment still queues an entry.
            set
            {
                BulkOperationExecutingBinder binder = new BulkOperationExecutingBinder();
                binder.BulkOperationExecuting2 = value;
                OnErrorCallback = binder.BulkOperationExecuting2;
                ActionCallbacks.Add(binder.ApplyBulkOperationExecuting);
            }
        }

        /// <summary>
        /// Holds the value of DeleteFromQueryExecuted.
        /// </summary>
        internal Action<BulkOperation> OnCompleteCallback;

        public Action<BulkOperation> DeleteFromQueryExecuted
        {
            get { return OnCompleteCallback; }
            set
            {
                DeleteFromQueryClosure binder = new DeleteFromQueryClosure();
                binder.DeleteFromQueryExecuted2 = value;
                OnCompleteCallback = binder.DeleteFromQueryExecuted2;
                ActionCallbacks.Add(binder.ApplyDeleteFromQueryExecuted);
            }
        }

        /// <summary>
        /// Holds the value of ForceRowsAffectedValidation, not a completion flag; nothing in this
        /// class sets it except that property's setter.
        /// </summary>
        internal bool IsCompleted;
        /// <summary>
        /// Storage for IsValidationSuppressed only. Unlike the public settings, changing it queues
        /// nothing in ActionCallbacks.
        /// </summary>
        private bool IsRunning;

        /// <summary>
        /// Internal switch with no reapply entry, so a later replay of ActionCallbacks never
        /// restores it.
        /// </summary>
        internal bool IsValidationSuppressed
        {
            get { return IsRunning; }
            set { IsRunning = value; }
        }

        public bool ForceRowsAffectedValidation
        {
            get { return IsCompleted; }
            // Assigning false also queues an entry, so a replay can turn the check off again after
            // something else turned it on.
            set
            {
                ForceRowsAffectedClosure binder = new ForceRowsAffectedClosure();
                binder.ForceRowsAffectedValidation2 = value;
                IsCompleted = binder.ForceRowsAffectedValidation2;
                ActionCallbacks.Add(binder.ApplyForceRowsAffectedValidation);
            }
        }

        /// <summary>
        /// Holds InsertNotMatchedAndFormula, an SQL fragment. The field names from here down do not
        /// describe their contents; each one stores only the formula of the property just below it.
        /// </summary>
        internal string TableAlias;

        public string InsertNotMatchedAndFormula
        {
            get { return TableAlias; }
            // The string is stored exactly as given, with no trimming or validation. A null or
            // empty fragment is stored and queued the same way as any other value.
            set
            {
                InsertNotMatchedAndClosure binder = new InsertNotMatchedAndClosure();
                binder.InsertNotMatchedAndFormula2 = value;
                TableAlias = binder.InsertNotMatchedAndFormula2;
                ActionCallbacks.Add(binder.ApplyInsertNotMatchedAndFormula);
            }
        }

        /// <summary>
        /// Holds MergeNotMatchedAndFormula.
        /// </summary>
        internal string SchemaOwner;

        public string MergeNotMatchedAndFormula
        {
            get { return SchemaOwner; }
            set
            {
                MergeNotMatchedAndClosure binder = new MergeNotMatchedAndClosure();
                binder.MergeNotMatchedAndFormula2 = value;
                SchemaOwner = binder.MergeNotMatchedAndFormula2;
                ActionCallbacks.Add(binder.ApplyMergeNotMatchedAndFormula);
            }
        }

        /// <summary>
        /// Holds SynchronizeNotMatchedAndFormula.
        /// </summary>
        internal string CatalogName;

        public string SynchronizeNotMatchedAndFormula
        {
            get { return CatalogName; }
            set
            {
                SynchronizeNotMatchedAndClosure binder = new SynchronizeNotMatchedAndClosure();
                binder.SynchronizeNotMatchedAndFormula2 = value;
                CatalogName = binder.SynchronizeNotMatchedAndFormula2;
                ActionCallbacks.Add(binder.ApplySynchronizeNotMatchedAndFormula);
            }
        }

        /// <summary>
        /// Holds MergeMatchedAndFormula.
        /// </summary>
        internal string ServerName;

        public string MergeMatchedAndFormula
        {
            get { return ServerName; }
            set
            {
                MergeMatchedAndClosure binder = new MergeMatchedAndClosure();
                binder.MergeMatchedAndFormula2 = value;
                ServerName = binder.MergeMatchedAndFormula2;
                ActionCallbacks.Add(binder.ApplyMergeMatchedAndFormula);
            }
        }

        /// <summary>
        /// Holds SynchronizeMatchedAndFormula.
        /// </summary>
        internal string InstanceName;

        public string SynchronizeMatchedAndFormula
        {
            get { return InstanceName; }
            set
            {
                SynchronizeMatchedAndClosure binder = new SynchronizeMatchedAndClosure();
                binder.SynchronizeMatchedAndFormula2 = value;
                InstanceName = binder.SynchronizeMatchedAndFormula2;
                ActionCallbacks.Add(binder.ApplySynchronizeMatchedAndFormula);
            }
        }

        /// <summary>
        /// Holds UpdateMatchedAndFormula.
        /// </summary>
        internal string LoginName;

        public string UpdateMatchedAndFormula
        {
            get { return LoginName; }
            set
            {
                UpdateMatchedAndClosure binder = new UpdateMatchedAndClosure();
                binder.UpdateMatchedAndFormula2 = value;
                LoginName = binder.UpdateMatchedAndFormula2;
                ActionCallbacks.Add(binder.ApplyUpdateMatchedAndFormula);
            }
        }

        /// <summary>
        /// Holds DeleteMatchedAndFormula.
        /// </summary>
        internal string AuthenticationMode;

        public string DeleteMatchedAndFormula
        {
            get { return AuthenticationMode; }
            set
            {
                DeleteMatchedAndClosure binder = new DeleteMatchedAndClosure();
                binder.DeleteMatchedAndFormula2 = value;
                AuthenticationMode = binder.DeleteMatchedAndFormula2;
                ActionCallbacks.Add(binder.ApplyDeleteMatchedAndFormula);
            }
        }

        /// <summary>
        /// Holds UpdatePrimaryKeyAndFormula.
        /// </summary>
        internal string HostName;

        public string UpdatePrimaryKeyAndFormula
        {
            get { return HostName; }
            set
            {
                UpdatePrimaryKeyAndClosure binder = new UpdatePrimaryKeyAndClosure();
                binder.UpdatePrimaryKeyAndFormula2 = value;
                HostName = binder.UpdatePrimaryKeyAndFormula2;
                ActionCallbacks.Add(binder.ApplyUpdatePrimaryKeyAndFormula);
            }
        }

        /// <summary>
        /// Holds MergePrimaryKeyAndFormula as a string.
        /// </summary>
        internal string PortNumber;

        public string MergePrimaryKeyAndFormula
        {
            get { return PortNumber; }
            set
            {
                MergePrimaryKeyAndClosure binder = new MergePrimaryKeyAndClosure();
                binder.MergePrimaryKeyAndFormula2 = value;
                PortNumber = binder.MergePrimaryKeyAndFormula2;
                ActionCallbacks.Add(binder.ApplyMergePrimaryKeyAndFormula);
            }
        }

        /// <summary>
        /// Holds InsertPrimaryKeyAndFormula.
        /// </summary>
        internal string DataSourceName;

        public string InsertPrimaryKeyAndFormula
        {
            get { return DataSourceName; }
            set
            {
                InsertPrimaryKeyAndClosure binder = new InsertPrimaryKeyAndClosure();
                binder.InsertPrimaryKeyAndFormula2 = value;
                DataSourceName = binder.InsertPrimaryKeyAndFormula2;
                ActionCallbacks.Add(binder.ApplyInsertPrimaryKeyAndFormula);
            }
        }

        /// <summary>
        /// Holds DeletePrimaryKeyAndFormula.
        /// </summary>
        internal string InitialCatalog;

        public string DeletePrimaryKeyAndFormula
        {
            get { return InitialCatalog; }
            set
            {
                DeletePrimaryKeyAndClosure binder = new DeletePrimaryKeyAndClosure();
                binder.DeletePrimaryKeyAndFormula2 = value;
                InitialCatalog = binder.DeletePrimaryKeyAndFormula2;
                ActionCallbacks.Add(binder.ApplyDeletePrimaryKeyAndFormula);
            }
        }

        /// <summary>
        /// Holds SynchronizePrimaryKeyAndFormulaDelete. It is kept apart from the Merge variant
        /// below, so the two synchronize key fragments can differ.
        /// </summary>
        internal string ApplicationName;

        public string SynchronizePrimaryKeyAndFormulaDelete
        {
            get { return ApplicationName; }
            set
            {
                SynchronizePrimaryKeyAndFormulaDeleteBinder binder = new SynchronizePrimaryKeyAndFormulaDeleteBinder();
                binder.SynchronizePrimaryKeyAndFormulaDelete2 = value;
                ApplicationName = binder.SynchronizePrimaryKeyAndFormulaDelete2;
                ActionCallbacks.Add(binder.ApplySynchronizePrimaryKeyAndFormulaDelete);
            }
        }

        /// <summary>
        /// Holds SynchronizePrimaryKeyAndFormulaMerge.
        /// </summary>
        internal string WorkstationId;

        public string SynchronizePrimaryKeyAndFormulaMerge
        {
            get { return WorkstationId; }
            set
            {
                SynchronizePrimaryKeyAndFormulaMergeBinder binder = new SynchronizePrimaryKeyAndFormulaMergeBinder();
                binder.SynchronizePrimaryKeyAndFormulaMerge2 = value;
                WorkstationId = binder.SynchronizePrimaryKeyAndFormulaMerge2;
                ActionCallbacks.Add(binder.ApplySynchronizePrimaryKeyAndFormulaMerge);
            }
        }

        /// <summary>
        /// Holds MergeStagingTableFilterFormula, the filter fragment for the merge staging table.
        /// </summary>
        internal string TimeZoneName;

        public string MergeStagingTableFilterFormula
        {
            get { return TimeZoneName; }
            set
            {
                MergeStagingFilterClosure binder = new MergeStagingFilterClosure();
                binder.MergeStagingTableFilterFormula2 = value;
                TimeZoneName = binder.MergeStagingTableFilterFormula2;
                ActionCallbacks.Add(binder.ApplyMergeStagingTableFilterFormula);
            }
        }

        /// <summary>
        /// Holds InsertStagingTableFilterFormula.
        /// </summary>
        internal string CultureName;

        public string InsertStagingTableFilterFormula
        {
            get { return CultureName; }
            set
            {
                InsertStagingFilterClosure binder = new InsertStagingFilterClosure();
                binder.InsertStagingTableFilterFormula2 = value;
                CultureName = binder.InsertStagingTableFilterFormula2;
                ActionCallbacks.Add(binder.ApplyInsertStagingTableFilterFormula);
            }
        }

        /// <summary>
        /// Holds UpdateStagingTableFilterFormula.
        /// </summary>
        internal string DateFormat;

        public string UpdateStagingTableFilterFormula
        {
            get { return DateFormat; }
            set
            {
                UpdateStagingFilterClosure binder = new UpdateStagingFilterClosure();
                binder.UpdateStagingTableFilterFormula2 = value;
                DateFormat = binder.UpdateStagingTableFilterFormula2;
                ActionCallbacks.Add(binder.ApplyUpdateStagingTableFilterFormula);
            }
        }

        /// <summary>
        /// Holds DeleteStagingTableFilterFormula.
        /// </summary>
        internal string NumberFormat;

        public string DeleteStagingTableFilterFormula
        {
            get { return NumberFormat; }
            set
            {
                DeleteStagingFilterClosure binder = new DeleteStagingFilterClosure();
                binder.DeleteStagingTableFilterFormula2 = value;
                NumberFormat = binder.DeleteStagingTableFilterFormula2;
                ActionCallbacks.Add(binder.ApplyDeleteStagingTableFilterFormula);
            }
        }

        /// <summary>
        /// Holds SynchronizeDeleteDestinationTableFilterFormula. It filters the destination table,
        /// not a staging table.
        /// </summary>
        internal string EncodingName;

        public string SynchronizeDeleteDestinationTableFilterFormula
        {
            get { return EncodingName; }
            set
            {
                SynchronizeDeleteDestinationFilterClosure binder = new SynchronizeDeleteDestinationFilterClosure();
                binder.SynchronizeDeleteDestinationTableFilterFormula2 = value;
                EncodingName = binder.SynchronizeDeleteDestinationTableFilterFormula2;
                ActionCallbacks.Add(binder.ApplySynchronizeDeleteDestinationTableFilterFormula);
            }
        }

        /// <summary>
        /// Holds SynchronizeSoftDeleteFormula.
        /// </summary>
        internal string CollationName;

        public string SynchronizeSoftDeleteFormula
        {
            get { return CollationName; }
            set
            {
                SynchronizeSoftDeleteClosure binder = new SynchronizeSoftDeleteClosure();
                binder.SynchronizeSoftDeleteFormula2 = value;
                CollationName = binder.SynchronizeSoftDeleteFormula2;
                ActionCallbacks.Add(binder.ApplySynchronizeSoftDeleteFormula);
            }
        }
    }
}
