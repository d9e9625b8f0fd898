using System;

namespace GarbeNia
{
    public partial class BulkOperationOptions : System.IDisposable
    {
        /// <summary>
        /// Each list below is the stored value of one public property further down; the getter
        /// returns it as is, and the setter replaces it and queues one callback in ActionCallbacks.
        /// </summary>
        internal System.Collections.Generic.List<string> DeleteMatchedAndOneNotConditionNamesStore;
        /// <summary>
        /// Holds the value of SynchronizeMatchedAndConditionNames, not a separate list of selected
        /// columns; renaming it must keep the getter and setter of that property in step.
        /// </summary>
        internal System.Collections.Generic.List<string> SelectColumns;
        /// <summary>
        /// Holds the value of SynchronizeMatchedAndOneNotConditionNames, despite the field name.
        /// </summary>
        internal System.Collections.Generic.List<string> DefaultColumns;
        internal System.Collections.Generic.List<string> IgnoreOnMergeMatchedAndConditionNamesStore;
        internal System.Collections.Generic.List<string> IgnoreOnMergeMatchedAndOneNotConditionNamesStore;
        internal System.Collections.Generic.List<string> IgnoreOnDeleteMatchedAndConditionNamesStore;
        internal System.Collections.Generic.List<string> IgnoreOnDeleteMatchedAndOneNotConditionNamesStore;
        internal System.Collections.Generic.List<string> IgnoreOnUpdateMatchedAndConditionNamesStore;
        internal System.Collections.Generic.List<string> IgnoreOnUpdateMatchedAndOneNotConditionNamesStore;
        internal System.Collections.Generic.List<string> IgnoreOnSynchronizeMatchedAndConditionNamesStore;
        internal System.Collections.Generic.List<string> IgnoreOnSynchronizeMatchedAndOneNotConditionNamesStore;
        internal System.Collections.Generic.List<string> CoalesceOnMergeUpdateNamesStore;
        internal System.Collections.Generic.List<string> CoalesceDestinationOnMergeUpdateNamesStore;
        internal System.Collections.Generic.List<string> CoalesceOnSynchronizeUpdateNamesStore;
        internal System.Collections.Generic.List<string> CoalesceDestinationOnSynchronizeUpdateNamesStore;
        internal System.Collections.Generic.List<string> CoalesceOnUpdateNamesStore;
        internal System.Collections.Generic.List<string> CoalesceDestinationOnUpdateNamesStore;
        internal System.Collections.Generic.List<string> OnMergeUpdateInputNamesStore;
        internal System.Collections.Generic.List<string> OnMergeInsertInputNamesStore;
        internal System.Collections.Generic.List<string> OnSynchronizeUpdateInputNamesStore;
        /// <summary>
        /// Holds the value of OnSynchronizeInsertInputNames; the getter and setter of that property
        /// read and write this field.
        /// </summary>
        internal System.Collections.Generic.List<string> EscapedColumnNames;
        internal System.Collections.Generic.List<string> ColumnStagingTableFormulaNamesStore;
        /// <summary>
        /// Every setter here follows one pattern: the new list goes into a fresh binder, the store
        /// field takes it back from the binder, and the binder's method is queued to copy it onto a
        /// BulkOperation later. The getter returns the stored list itself, so changing its items
        /// after the set changes what the store field holds.
        /// </summary>
        public System.Collections.Generic.List<string> DeleteMatchedAndOneNotConditionNames {
            get {
                return DeleteMatchedAndOneNotConditionNamesStore;
            }
            set {
                // A new binder per set ties each queued callback to the value given in that one
                // call; reusing a single binder would make earlier callbacks apply the latest
                // value.
                BulkOperationOptions.DeleteMatchedAndOneNotConditionNamesBinder binder = new BulkOperationOptions.DeleteMatchedAndOneNotConditionNamesBinder();
                binder.DeleteMatchedAndOneNotConditionNames2 = value;
                // The store is read back from the binder, so the getter returns the same reference
                // the queued callback holds.
                DeleteMatchedAndOneNotConditionNamesStore = binder.DeleteMatchedAndOneNotConditionNames2;
                // Queued, not applied now: the callback runs only when ActionCallbacks is replayed
                // against a BulkOperation. Setting the property twice queues two callbacks, and in
                // list order the later one runs last.
                ActionCallbacks.Add(new System.Action<BulkOperation>(binder.AssignDeleteMatchedAndOneNotConditionNames));
            }
        }
        /// <summary>
        /// Getter and setter use the SelectColumns field as the store.
        /// </summary>
        public System.Collections.Generic.List<string> SynchronizeMatchedAndConditionNames {
            get {
                return SelectColumns;
            }
            // The same store-and-queue pattern as DeleteMatchedAndOneNotConditionNames; a null
            // value is stored and queued as given, since nothing here checks it.
            set {
                BulkOperationOptions.SynchronizeMatchedAndConditionNamesBinder binder = new BulkOperationOptions.SynchronizeMatchedAndConditionNamesBinder();
                binder.SynchronizeMatchedAndConditionNames2 = value;
                SelectColumns = binder.SynchronizeMatchedAndConditionNames2;
                ActionCallbacks.Add(new System.Action<BulkOperation>(binder.AssignSynchronizeMatchedAndConditionNames));
            }
        }
        /// <summary>
        /// Getter and setter use the DefaultColumns field as the store.
        /// </summary>
        public System.Collections.Generic.List<string> SynchronizeMatchedAndOneNotConditionNames {
            get {
                return DefaultColumns;
            }
            set {
                BulkOperationOptions.SynchronizeMatchedAndOneNotConditionNamesBinder binder = new BulkOperationOptions.SynchronizeMatchedAndOneNotConditionNamesBinder();
                binder.SynchronizeMatchedAndOneNotConditionNames2 = value;
                DefaultColumns = binder.SynchronizeMatchedAndOneNotConditionNames2;
                ActionCallbacks.Add(new System.Action<BulkOperation>(binder.AssignSynchronizeMatchedAndOneNotConditionNames));
            }
        }
        public System.Collections.Generic.List<string> IgnoreOnMergeMatchedAndConditionNames {
            get {
                return IgnoreOnMergeMatchedAndConditionNamesStore;
            }
            set {
                BulkOperationOptions.IgnoreOnMergeMatchedAndConditionNamesBinder binder = new BulkOperationOptions.IgnoreOnMergeMatchedAndConditionNamesBinder();
                binder.IgnoreOnMergeMatchedAndConditionNames2 = value;
                IgnoreOnMergeMatchedAndConditionNamesStore = binder.IgnoreOnMergeMatchedAndConditionNames2;
                ActionCallbacks.Add(new System.Action<BulkOperation>(binder.AssignIgnoreOnMergeMatchedAndConditionNames));
            }
        }
        public System.Collections.Generic.List<string> IgnoreOnMergeMatchedAndOneNotConditionNames {
            get {
                return IgnoreOnMergeMatchedAndOneNotConditionNamesStore;
            }
            set {
                BulkOperationOptions.IgnoreOnMergeMatchedAndOneNotConditionNamesBinder binder = new BulkOperationOptions.IgnoreOnMergeMatchedAndOneNotConditionNamesBinder();
                binder.IgnoreOnMergeMatchedAndOneNotConditionNames2 = value;
                IgnoreOnMergeMatchedAndOneNotConditionNamesStore = binder.IgnoreOnMergeMatchedAndOneNotConditionNames2;
                // From here on the binder methods are named Apply rather than Assign; the queued
                // callback is still whatever method the binder exposes, so a rename must match the
                // binder type.
                ActionCallbacks.Add(new System.Action<BulkOperation>(binder.ApplyIgnoreOnMergeMatchedAndOneNotConditionNames));
            }
        }
        public System.Collections.Generic.List<string> IgnoreOnDeleteMatchedAndConditionNames {
            get {
                return IgnoreOnDeleteMatchedAndConditionNamesStore;
            }
            set {
                BulkOperationOptions.IgnoreOnDeleteMatchedAndConditionNamesBinder binder = new BulkOperationOptions.IgnoreOnDeleteMatchedAndConditionNamesBinder();
                binder.IgnoreOnDeleteMatchedAndConditionNames2 = value;
                IgnoreOnDeleteMatchedAndConditionNamesStore = binder.IgnoreOnDeleteMatchedAndConditionNames2;
                ActionCallbacks.Add(new System.Action<BulkOperation>(binder.ApplyIgnoreOnDeleteMatchedAndConditionNames));
            }
        }
        public System.Collections.Generic.List<string> IgnoreOnDeleteMatchedAndOneNotConditionNames {
            get {
                return IgnoreOnDeleteMatchedAndOneNotConditionNamesStore;
            }
            set {
                BulkOperationOptions.IgnoreOnDeleteMatchedAndOneNotConditionNamesBinder binder = new BulkOperationOptions.IgnoreOnDeleteMatchedAndOneNotConditionNamesBinder();
                binder.IgnoreOnDeleteMatchedAndOneNotConditionNames2 = value;
                IgnoreOnDeleteMatchedAndOneNotConditionNamesStore = binder.IgnoreOnDeleteMatchedAndOneNotConditionNames2;
                ActionCallbacks.Add(new System.Action<BulkOperation>(binder.ApplyIgnoreOnDeleteMatchedAndOneNotConditionNames));
            }
        }
        public System.Collections.Generic.List<string> IgnoreOnUpdateMatchedAndConditionNames {
            get {
                return IgnoreOnUpdateMatchedAndConditionNamesStore;
            }
            set {
                BulkOperationOptions.IgnoreOnUpdateMatchedAndConditionNamesBinder binder = new BulkOperationOptions.IgnoreOnUpdateMatchedAndConditionNamesBinder();
                binder.IgnoreOnUpdateMatchedAndConditionNames2 = value;
                IgnoreOnUpdateMatchedAndConditionNamesStore = binder.IgnoreOnUpdateMatchedAndConditionNames2;
                ActionCallbacks.Add(new System.Action<BulkOperation>(binder.ApplyIgnoreOnUpdateMatchedAndConditionNames));
            }
        }
        public System.Collections.Generic.List<string> IgnoreOnUpdateMatchedAndOneNotConditionNames {
            get {
                return IgnoreOnUpdateMatchedAndOneNotConditionNamesStore;
            }
            set {
                BulkOperationOptions.IgnoreOnUpdateMatchedAndOneNotConditionNamesBinder binder = new BulkOperationOptions.IgnoreOnUpdateMatchedAndOneNotConditionNamesBinder();
                binder.IgnoreOnUpdateMatchedAndOneNotConditionNames2 = value;
                IgnoreOnUpdateMatchedAndOneNotConditionNamesStore = binder.IgnoreOnUpdateMatchedAndOneNotConditionNames2;
                ActionCallbacks.Add(new System.Action<BulkOperation>(binder.ApplyIgnoreOnUpdateMatchedAndOneNotConditionNames));
            }
        }
        public System.Collections.Generic.List<string> IgnoreOnSynchronizeMatchedAndConditionNames {
            get {
                return IgnoreOnSynchronizeMatchedAndConditionNamesStore;
            }
            set {
                BulkOperationOptions.IgnoreOnSynchronizeMatchedAndConditionNamesBinder binder = new BulkOperationOptions.IgnoreOnSynchronizeMatchedAndConditionNamesBinder();
                binder.IgnoreOnSynchronizeMatchedAndConditionNames2 = value;
                IgnoreOnSynchronizeMatchedAndConditionNamesStore = binder.IgnoreOnSynchronizeMatchedAndConditionNames2;
                ActionCallbacks.Add(new System.Action<BulkOperation>(binder.ApplyIgnoreOnSynchronizeMatchedAndConditionNames));
            }
        }
        public System.Collections.Generic.List<string> IgnoreOnSynchronizeMatchedAndOneNotConditionNames {
            get {
                return IgnoreOnSynchronizeMatchedAndOneNotConditionNamesStore;
            }
            set {
                BulkOperationOptions.IgnoreOnSynchronizeMatchedAndOneNotConditionNamesBinder binder = new BulkOperationOptions.IgnoreOnSynchronizeMatchedAndOneNotConditionNamesBinder();
                binder.IgnoreOnSynchronizeMatchedAndOneNotConditionNames2 = value;
                IgnoreOnSynchronizeMatchedAndOneNotConditionNamesStore = binder.IgnoreOnSynchronizeMatchedAndOneNotConditionNames2;
                ActionCallbacks.Add(new System.Action<BulkOperation>(binder.ApplyIgnoreOnSynchronizeMatchedAndOneNotConditionNames));
            }
        }
        /// <summary>
        /// The coalesce lists come in pairs per operation, a plain list and a Destination list,
        /// each with its own store field and its own queued callback; setting one leaves the other
        /// unchanged.
        /// </summary>
        public System.Collections.Generic.List<string> CoalesceOnMergeUpdateNames {
            get {
                return CoalesceOnMergeUpdateNamesStore;
            }
            set {
                BulkOperationOptions.CoalesceOnMergeUpdateNamesBinder binder = new BulkOperationOptions.CoalesceOnMergeUpdateNamesBinder();
                binder.CoalesceOnMergeUpdateNames2 = value;
                CoalesceOnMergeUpdateNamesStore = binder.CoalesceOnMergeUpdateNames2;
                ActionCallbacks.Add(new System.Action<BulkOperation>(binder.ApplyCoalesceOnMergeUpdateNames));
            }
        }
        public System.Collections.Generic.List<string> CoalesceDestinationOnMergeUpdateNames {
            get {
                return CoalesceDestinationOnMergeUpdateNamesStore;
            }
            set {
                BulkOperationOptions.CoalesceDestinationOnMergeUpdateNamesBinder binder = new BulkOperationOptions.CoalesceDestinationOnMergeUpdateNamesBinder();
                binder.CoalesceDestinationOnMergeUpdateNames2 = value;
                CoalesceDestinationOnMergeUpdateNamesStore = binder.CoalesceDestinationOnMergeUpdateNames2;
                ActionCallbacks.Add(new System.Action<BulkOperation>(binder.ApplyCoalesceDestinationOnMergeUpdateNames));
            }
        }
        public System.Collections.Generic.List<string> CoalesceOnSynchronizeUpdateNames {
            get {
                return CoalesceOnSynchronizeUpdateNamesStore;
            }
            set {
                BulkOperationOptions.CoalesceOnSynchronizeUpdateNamesBinder binder = new BulkOperationOptions.CoalesceOnSynchronizeUpdateNamesBinder();
                binder.CoalesceOnSynchronizeUpdateNames2 = value;
                CoalesceOnSynchronizeUpdateNamesStore = binder.CoalesceOnSynchronizeUpdateNames2;
                ActionCallbacks.Add(new System.Action<BulkOperation>(binder.ApplyCoalesceOnSynchronizeUpdateNames));
            }
        }
        public System.Collections.Generic.List<string> CoalesceDestinationOnSynchronizeUpdateNames {
            get {
                return CoalesceDestinationOnSynchronizeUpdateNamesStore;
            }
            set {
                BulkOperationOptions.CoalesceDestinationOnSynchronizeUpdateNamesBinder binder = new BulkOperationOptions.CoalesceDestinationOnSynchronizeUpdateNamesBinder();
                binder.CoalesceDestinationOnSynchronizeUpdateNames2 = value;
                CoalesceDestinationOnSynchronizeUpdateNamesStore = binder.CoalesceDestinationOnSynchronizeUpdateNames2;
                ActionCallbacks.Add(new System.Action<BulkOperation>(binder.ApplyCoalesceDestinationOnSynchronizeUpdateNames));
            }
        }
        public System.Collections.Generic.List<string> CoalesceOnUpdateNames {
            get {
                return CoalesceOnUpdateNamesStore;
            }
            set {
                BulkOperationOptions.CoalesceOnUpdateNamesBinder binder = new BulkOperationOptions.CoalesceOnUpdateNamesBinder();
                binder.CoalesceOnUpdateNames2 = value;
                CoalesceOnUpdateNamesStore = binder.CoalesceOnUpdateNames2;
                ActionCallbacks.Add(new System.Action<BulkOperation>(binder.ApplyCoalesceOnUpdateNames));
            }
        }
        public System.Collections.Generic.List<string> CoalesceDestinationOnUpdateNames {
            get {
                return CoalesceDestinationOnUpdateNamesStore;
            }
            set {
                BulkOperationOptions.CoalesceDestinationOnUpdateNamesBinder binder = new BulkOperationOptions.CoalesceDestinationOnUpdateNamesBinder();
                binder.CoalesceDestinationOnUpdateNames2 = value;
                CoalesceDestinationOnUpdateNamesStore = binder.CoalesceDestinationOnUpdateNames2;
                ActionCallbacks.Add(new System.Action<BulkOperation>(binder.ApplyCoalesceDestinationOnUpdateNames));
            }
        }
        /// <summary>
        /// The input-name lists for merge and synchronize are kept per action, update apart from
        /// insert, and each is applied to the BulkOperation by its own callback.
        /// </summary>
        public System.Collections.Generic.List<string> OnMergeUpdateInputNames {
            get {
                return OnMergeUpdateInputNamesStore;
            }
            set {
                BulkOperationOptions.OnMergeUpdateInputNamesBinder binder = new BulkOperationOptions.OnMergeUpdateInputNamesBinder();
                binder.OnMergeUpdateInputNames2 = value;
                OnMergeUpdateInputNamesStore = binder.OnMergeUpdateInputNames2;
                ActionCallbacks.Add(new System.Action<BulkOperation>(binder.ApplyOnMergeUpdateInputNames));
            }
        }
        public System.Collections.Generic.List<string> OnMergeInsertInputNames {
            get {
                return OnMergeInsertInputNamesStore;
            }
            set {
                BulkOperationOptions.OnMergeInsertInputNamesBinder binder = new BulkOperationOptions.OnMergeInsertInputNamesBinder();
                binder.OnMergeInsertInputNames2 = value;
                OnMergeInsertInputNamesStore = binder.OnMergeInsertInputNames2;
                ActionCallbacks.Add(new System.Action<BulkOperation>(binder.ApplyOnMergeInsertInputNames));
            }
        }
        public System.Collections.Generic.List<string> OnSynchronizeUpdateInputNames {
            get {
                return OnSynchronizeUpdateInputNamesStore;
            }
            set {
                BulkOperationOptions.OnSynchronizeUpdateInputNamesBinder binder = new BulkOperationOptions.OnSynchronizeUpdateInputNamesBinder();
                binder.OnSynchronizeUpdateInputNames2 = value;
                OnSynchronizeUpdateInputNamesStore = binder.OnSynchronizeUpdateInputNames2;
                ActionCallbacks.Add(new System.Action<BulkOperation>(binder.ApplyOnSynchronizeUpdateInputNames));
            }
        }
        /// <summary>
        /// Getter and setter use the EscapedColumnNames field as the store, so any other code
        /// reading EscapedColumnNames sees this property's value.
        /// </summary>
        public System.Collections.Generic.List<string> OnSynchronizeInsertInputNames {
            get {
                return EscapedColumnNames;
            }
            set {
                BulkOperationOptions.OnSynchronizeInsertInputNamesBinder binder = new BulkOperationOptions.OnSynchronizeInsertInputNamesBinder();
                binder.OnSynchronizeInsertInputNames2 = value;
                EscapedColumnNames = binder.OnSynchronizeInsertInputNames2;
                ActionCallbacks.Add(new System.Action<BulkOperation>(binder.ApplyOnSynchronizeInsertInputNames));
            }
        }
        /// <summary>
        /// Follows the same pattern; the list is taken as given and is only copied onto the
        /// BulkOperation when the queued callback runs.
        /// </summary>
        public System.Collections.Generic.List<string> ColumnStagingTableFormulaNames {
            get {
                return ColumnStagingTableFormulaNamesStore;
            }
            set {
                BulkOperationOptions.ColumnStagingTableFormulaNamesBinder binder = new BulkOperationOptions.ColumnStagingTableFormulaNamesBinder();
                binder.ColumnStagingTableFormulaNames2 = value;
                ColumnStagingTableFormulaNamesStore = binder.ColumnStagingTableFormulaNames2;
                ActionCallbacks.Add(new System.Action<BulkOperation>(binder.ApplyColumnStagingTableFormulaNames));
            }
        }
    }
}
