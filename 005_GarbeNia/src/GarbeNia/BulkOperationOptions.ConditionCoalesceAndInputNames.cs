/*
 * Holds list-valued options for a bulk operation and defers handing them to a BulkOperation. Each
 * property setter creates a new binder object, puts the given list in it, mirrors that same list
 * reference into a matching Store field for the getter, and appends the binder's one-line method
 * to ActionCallbacks. When a queued callback is later invoked with a BulkOperation, it assigns the
 * binder's list to the operation's property of the same name. The Store fields and ActionCallbacks
 * are the shared state. Every set adds one more callback, so callbacks sit in ActionCallbacks in
 * the order the properties were set.
 */
using System;

namespace GarbeNia
{
    public partial class BulkOperationOptions : System.IDisposable
    {
        /// <summary>
        /// Backing store read by the DeleteMatchedAndOneNotConditionNames getter. Within this part,
        /// only that property's setter writes it, and it receives the same List instance the binder
        /// later hands to the operation.
        /// </summary>
        internal System.Collections.Generic.List<string> DeleteMatchedAndOneNotConditionNamesStore;
        /// <summary>
        /// Each Store field pairs with the property whose name drops the Store suffix. It holds
        /// whatever list that property was last given, including null, and it is not refreshed from
        /// any BulkOperation.
        /// </summary>
        internal System.Collections.Generic.List<string> SynchronizeMatchedAndConditionNamesStore;
        /// <summary>
        /// Holds the value of SynchronizeMatchedAndOneNotConditionNames.
        /// </summary>
        internal System.Collections.Generic.List<string> SynchronizeMatchedAndOneNotConditionNamesStore;
        /// <summary>
        /// The IgnoreOn stores come in pairs for Merge, Delete, Update and Synchronize: one
        /// ConditionNames and one OneNotConditionNames list. Each is set on its own, so setting one
        /// queues no callback for its partner and leaves the partner's store unchanged.
        /// </summary>
        internal System.Collections.Generic.List<string> IgnoreOnMergeMatchedAndConditionNamesStore;
        internal System.Collections.Generic.List<string> IgnoreOnMergeMatchedAndOneNotConditionNamesStore;
        internal System.Collections.Generic.List<string> IgnoreOnDeleteMatchedAndConditionNamesStore;
        internal System.Collections.Generic.List<string> IgnoreOnDeleteMatchedAndOneNotConditionNamesStore;
        internal System.Collections.Generic.List<string> IgnoreOnUpdateMatchedAndConditionNamesStore;
        internal System.Collections.Generic.List<string> IgnoreOnUpdateMatchedAndOneNotConditionNamesStore;
        internal System.Collections.Generic.List<string> IgnoreOnSynchronizeMatchedAndConditionNamesStore;
        internal System.Collections.Generic.List<string> IgnoreOnSynchronizeMatchedAndOneNotConditionNamesStore;
        /// <summary>
        /// There are six coalesce stores. Merge-update, synchronize-update and plain update each
        /// have a plain list and a Destination list, and each list goes to the BulkOperation
        /// property with the matching name.
        /// </summary>
        internal System.Collections.Generic.List<string> CoalesceOnMergeUpdateNamesStore;
        internal System.Collections.Generic.List<string> CoalesceDestinationOnMergeUpdateNamesStore;
        internal System.Collections.Generic.List<string> CoalesceOnSynchronizeUpdateNamesStore;
        internal System.Collections.Generic.List<string> CoalesceDestinationOnSynchronizeUpdateNamesStore;
        internal System.Collections.Generic.List<string> CoalesceOnUpdateNamesStore;
        internal System.Collections.Generic.List<string> CoalesceDestinationOnUpdateNamesStore;
        /// <summary>
        /// There are four input-name stores, split by merge or synchronize and by update or insert.
        /// Like the others, each one changes only through its own property setter.
        /// </summary>
        internal System.Collections.Generic.List<string> OnMergeUpdateInputNamesStore;
        internal System.Collections.Generic.List<string> OnMergeInsertInputNamesStore;
        internal System.Collections.Generic.List<string> OnSynchronizeUpdateInputNamesStore;
        internal System.Collections.Generic.List<string> OnSynchronizeInsertInputNamesStore;
        /// <summary>
        /// Last store in this part. Its property follows the same binder-and-callback pattern as
        /// every other list here.
        /// </summary>
        internal System.Collections.Generic.List<string> ColumnStagingTableFormulaNamesStore;
        /// <summary>
        /// The getter returns the store field, so it reports what this options object was last
        /// given. It does not report what an operation received, and before any set it returns
        /// whatever the store field already holds.
        /// </summary>
        public System.Collections.Generic.List<string> DeleteMatchedAndOneNotConditionNames {
            get {
                return DeleteMatchedAndOneNotConditionNamesStore;
            }
            set {
                // A new binder is created on each set so that every queued callback keeps its own
                // value. For example, setting list A and then list B leaves the store at B and
                // queues two callbacks, the first assigning A and the second assigning B.
                BulkOperationOptions.DeleteMatchedAndOneNotConditionNamesBinder binder = new BulkOperationOptions.DeleteMatchedAndOneNotConditionNamesBinder();
                // The list is kept by reference and is not copied or checked. A null value is
                // stored as-is and later assigned to the operation as null.
                binder.DeleteMatchedAndOneNotConditionNames2 = value;
                // The store is read back from the binder, so the getter and the queued callback
                // share one List instance. If ["X"] is set and then "Y" is added to that list
                // before the callback runs, the operation receives ["X","Y"].
                DeleteMatchedAndOneNotConditionNamesStore = binder.DeleteMatchedAndOneNotConditionNames2;
                // Nothing here removes earlier callbacks. Setting the property repeatedly grows
                // ActionCallbacks by one entry per set.
                ActionCallbacks.Add(new System.Action<BulkOperation>(binder.AssignDeleteMatchedAndOneNotConditionNames));
            }
        }
        /// <summary>
        /// Getter and setter use the SynchronizeMatchedAndConditionNamesStore field as the store.
        /// </summary>
        public System.Collections.Generic.List<string> SynchronizeMatchedAndConditionNames {
            get {
                return SynchronizeMatchedAndConditionNamesStore;
            }
            set {
                // Same flow as above: a new binder on each set, and the store and the callback
                // share the caller's list instance.
                BulkOperationOptions.SynchronizeMatchedAndConditionNamesBinder binder = new BulkOperationOptions.SynchronizeMatchedAndConditionNamesBinder();
                binder.SynchronizeMatchedAndConditionNames2 = value;
                SynchronizeMatchedAndConditionNamesStore = binder.SynchronizeMatchedAndConditionNames2;
                // This callback is appended after any callbacks queued by earlier property sets,
                // whichever property those were.
                ActionCallbacks.Add(new System.Action<BulkOperation>(binder.AssignSynchronizeMatchedAndConditionNames));
            }
        }
        /// <summary>
        /// Getter and setter use the SynchronizeMatchedAndOneNotConditionNamesStore field as the store.
        /// </summary>
        public System.Collections.Generic.List<string> SynchronizeMatchedAndOneNotConditionNames {
            get {
                return SynchronizeMatchedAndOneNotConditionNamesStore;
            }
            set {
                // The binder captures this set's value. A later set creates another binder and
                // does not touch this one.
                BulkOperationOptions.SynchronizeMatchedAndOneNotConditionNamesBinder binder = new BulkOperationOptions.SynchronizeMatchedAndOneNotConditionNamesBinder();
                binder.SynchronizeMatchedAndOneNotConditionNames2 = value;
                SynchronizeMatchedAndOneNotConditionNamesStore = binder.SynchronizeMatchedAndOneNotConditionNames2;
                // Queues the assignment onto the operation. Until a queued callback is invoked,
                // only the store reflects the new value.
                ActionCallbacks.Add(new System.Action<BulkOperation>(binder.AssignSynchronizeMatchedAndOneNotConditionNames));
            }
        }
        /// <summary>
        /// The getter shows the last list set here. If the list is changed through that reference
        /// afterwards, the change also shows up in what the pending callback assigns.
        /// </summary>
        public System.Collections.Generic.List<string> IgnoreOnMergeMatchedAndConditionNames {
            get {
                return IgnoreOnMergeMatchedAndConditionNamesStore;
            }
            set {
                BulkOperationOptions.IgnoreOnMergeMatchedAndConditionNamesBinder binder = new BulkOperationOptions.IgnoreOnMergeMatchedAndConditionNamesBinder();
                binder.IgnoreOnMergeMatchedAndConditionNames2 = value;
                IgnoreOnMergeMatchedAndConditionNamesStore = binder.IgnoreOnMergeMatchedAndConditionNames2;
                // Each set queues one callback bound to its own binder instance. Two sets
                // therefore produce two assignments when the callbacks run in order.
                ActionCallbacks.Add(new System.Action<BulkOperation>(binder.AssignIgnoreOnMergeMatchedAndConditionNames));
            }
        }
        /// <summary>
        /// Independent of IgnoreOnMergeMatchedAndConditionNames: setting this list queues a
        /// callback only for its own BulkOperation property.
        /// </summary>
        public System.Collections.Generic.List<string> IgnoreOnMergeMatchedAndOneNotConditionNames {
            get {
                return IgnoreOnMergeMatchedAndOneNotConditionNamesStore;
            }
            set {
                BulkOperationOptions.IgnoreOnMergeMatchedAndOneNotConditionNamesBinder binder = new BulkOperationOptions.IgnoreOnMergeMatchedAndOneNotConditionNamesBinder();
                binder.IgnoreOnMergeMatchedAndOneNotConditionNames2 = value;
                IgnoreOnMergeMatchedAndOneNotConditionNamesStore = binder.IgnoreOnMergeMatchedAndOneNotConditionNames2;
                // The callback targets BulkOperation.IgnoreOnMergeMatchedAndOneNotConditionNames
                // through the binder's Apply method.
                ActionCallbacks.Add(new System.Action<BulkOperation>(binder.ApplyIgnoreOnMergeMatchedAndOneNotConditionNames));
            }
        }
        /// <summary>
        /// The get and set pattern is the same as the merge variant, but the value lands on the
        /// operation's IgnoreOnDeleteMatchedAndConditionNames property.
        /// </summary>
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
        /// <summary>
        /// Pairs with IgnoreOnDeleteMatchedAndConditionNames. Each list keeps its own store and its
        /// own binder.
        /// </summary>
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
        /// <summary>
        /// Setting null here stores null and later assigns null to the operation's property of the
        /// same name.
        /// </summary>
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
        /// <summary>
        /// Every set adds one entry to ActionCallbacks, so setting this list three times queues
        /// three assignments.
        /// </summary>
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
        /// <summary>
        /// The getter returns the shared list reference, so callers reading it can change what a
        /// pending callback will assign.
        /// </summary>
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
        /// <summary>
        /// This is the last of the IgnoreOn properties, and it follows the same store, binder and
        /// callback steps.
        /// </summary>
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
        /// Pairs with CoalesceDestinationOnMergeUpdateNames. The two are stored and queued
        /// separately, and neither setter affects the other.
        /// </summary>
        public System.Collections.Generic.List<string> CoalesceOnMergeUpdateNames {
            get {
                return CoalesceOnMergeUpdateNamesStore;
            }
            set {
                BulkOperationOptions.CoalesceOnMergeUpdateNamesBinder binder = new BulkOperationOptions.CoalesceOnMergeUpdateNamesBinder();
                binder.CoalesceOnMergeUpdateNames2 = value;
                CoalesceOnMergeUpdateNamesStore = binder.CoalesceOnMergeUpdateNames2;
                // Deferred: the operation's CoalesceOnMergeUpdateNames changes only when this
                // queued callback is invoked.
                ActionCallbacks.Add(new System.Action<BulkOperation>(binder.ApplyCoalesceOnMergeUpdateNames));
            }
        }
        /// <summary>
        /// Destination variant for merge update. Its value reaches the operation through its own
        /// binder.
        /// </summary>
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
        /// <summary>
        /// Synchronize-update counterpart of CoalesceOnMergeUpdateNames, with the same deferred
        /// assignment.
        /// </summary>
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
        /// <summary>
        /// Destination list for synchronize update. The store and the binder hold the same
        /// instance.
        /// </summary>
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
        /// <summary>
        /// Plain-update coalesce list. It is still routed through a binder and a queued callback
        /// rather than being set directly on an operation.
        /// </summary>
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
        /// <summary>
        /// Destination list for plain update. If it is set twice before the callbacks run, the
        /// operation ends with whichever assignment runs last.
        /// </summary>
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
        /// The four input-name properties follow the same pattern. This one feeds the operation's
        /// OnMergeUpdateInputNames.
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
        /// <summary>
        /// Insert-side input names for merge. The store is kept separately from the update-side
        /// list.
        /// </summary>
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
        /// <summary>
        /// Update-side input names for synchronize. Every set queues a new callback.
        /// </summary>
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
        /// Getter and setter use the OnSynchronizeInsertInputNamesStore field as the store, so any other code
        /// reading OnSynchronizeInsertInputNamesStore sees this property's value.
        /// </summary>
        public System.Collections.Generic.List<string> OnSynchronizeInsertInputNames {
            // The getter returns the same instance that the pending callback will assign.
            get {
                return OnSynchronizeInsertInputNamesStore;
            }
            set {
                BulkOperationOptions.OnSynchronizeInsertInputNamesBinder binder = new BulkOperationOptions.OnSynchronizeInsertInputNamesBinder();
                binder.OnSynchronizeInsertInputNames2 = value;
                OnSynchronizeInsertInputNamesStore = binder.OnSynchronizeInsertInputNames2;
                ActionCallbacks.Add(new System.Action<BulkOperation>(binder.ApplyOnSynchronizeInsertInputNames));
            }
        }
        /// <summary>
        /// The same pattern applies here: store the reference, then queue one assignment per set.
        /// </summary>
        public System.Collections.Generic.List<string> ColumnStagingTableFormulaNames {
            get {
                return ColumnStagingTableFormulaNamesStore;
            }
            set {
                BulkOperationOptions.ColumnStagingTableFormulaNamesBinder binder = new BulkOperationOptions.ColumnStagingTableFormulaNamesBinder();
                binder.ColumnStagingTableFormulaNames2 = value;
                ColumnStagingTableFormulaNamesStore = binder.ColumnStagingTableFormulaNames2;
                // Like every setter in this part, this line grows ActionCallbacks and never clears
                // it.
                ActionCallbacks.Add(new System.Action<BulkOperation>(binder.ApplyColumnStagingTableFormulaNames));
            }
        }

        /// <summary>Holds a value given to DeleteMatchedAndOneNotConditionNames until the queued callback copies it onto the operation.</summary>
        internal class DeleteMatchedAndOneNotConditionNamesBinder
        {
            /// <summary>
            /// Set once by the property setter right after construction. This binder's method reads
            /// it later, when the queued callback runs.
            /// </summary>
            internal System.Collections.Generic.List<string> DeleteMatchedAndOneNotConditionNames2;

            /// <summary>
            /// Matches System.Action&lt;BulkOperation&gt; so it can be queued as a callback. It
            /// copies the held reference, which may be null, onto the operation it is given.
            /// </summary>
            internal void AssignDeleteMatchedAndOneNotConditionNames(BulkOperation bulkOperation)
            {
                // This is a reference assignment, so the operation and the options store end up
                // holding the same List instance.
                bulkOperation.DeleteMatchedAndOneNotConditionNames = DeleteMatchedAndOneNotConditionNames2;
            }
        }

        /// <summary>Holds a value given to SynchronizeMatchedAndConditionNames until the queued callback copies it onto the operation.</summary>
        internal class SynchronizeMatchedAndConditionNamesBinder
        {
            internal System.Collections.Generic.List<string> SynchronizeMatchedAndConditionNames2;

            /// <summary>
            /// Runs once for each time its delegate is invoked. Invoking it again re-assigns the
            /// same captured list.
            /// </summary>
            internal void AssignSynchronizeMatchedAndConditionNames(BulkOperation bulkOperation)
            {
                bulkOperation.SynchronizeMatchedAndConditionNames = SynchronizeMatchedAndConditionNames2;
            }
        }

        /// <summary>Holds a value given to SynchronizeMatchedAndOneNotConditionNames until the queued callback copies it onto the operation.</summary>
        internal class SynchronizeMatchedAndOneNotConditionNamesBinder
        {
            internal System.Collections.Generic.List<string> SynchronizeMatchedAndOneNotConditionNames2;

            /// <summary>
            /// Uses the list captured when this binder's setter call happened, not the current
            /// store value.
            /// </summary>
            internal void AssignSynchronizeMatchedAndOneNotConditionNames(BulkOperation bulkOperation)
            {
                bulkOperation.SynchronizeMatchedAndOneNotConditionNames = SynchronizeMatchedAndOneNotConditionNames2;
            }
        }

        /// <summary>Holds a value given to IgnoreOnMergeMatchedAndConditionNames until the queued callback copies it onto the operation.</summary>
        internal class IgnoreOnMergeMatchedAndConditionNamesBinder
        {
            internal System.Collections.Generic.List<string> IgnoreOnMergeMatchedAndConditionNames2;

            /// <summary>
            /// Each binder instance belongs to exactly one set call of its property.
            /// </summary>
            internal void AssignIgnoreOnMergeMatchedAndConditionNames(BulkOperation bulkOperation)
            {
                bulkOperation.IgnoreOnMergeMatchedAndConditionNames = IgnoreOnMergeMatchedAndConditionNames2;
            }
        }

        /// <summary>Holds a value given to IgnoreOnMergeMatchedAndOneNotConditionNames until the queued callback copies it onto the operation.</summary>
        internal class IgnoreOnMergeMatchedAndOneNotConditionNamesBinder
        {
            internal System.Collections.Generic.List<string> IgnoreOnMergeMatchedAndOneNotConditionNames2;

            /// <summary>
            /// The bulkOperation argument is dereferenced directly, so invoking the callback with
            /// null throws NullReferenceException.
            /// </summary>
            internal void ApplyIgnoreOnMergeMatchedAndOneNotConditionNames(BulkOperation bulkOperation)
            {
                bulkOperation.IgnoreOnMergeMatchedAndOneNotConditionNames = IgnoreOnMergeMatchedAndOneNotConditionNames2;
            }
        }

        /// <summary>Holds a value given to IgnoreOnDeleteMatchedAndConditionNames until the queued callback copies it onto the operation.</summary>
        internal class IgnoreOnDeleteMatchedAndConditionNamesBinder
        {
            internal System.Collections.Generic.List<string> IgnoreOnDeleteMatchedAndConditionNames2;

            /// <summary>
            /// Assigns the captured list to the operation's IgnoreOnDeleteMatchedAndConditionNames.
            /// </summary>
            internal void ApplyIgnoreOnDeleteMatchedAndConditionNames(BulkOperation bulkOperation)
            {
                bulkOperation.IgnoreOnDeleteMatchedAndConditionNames = IgnoreOnDeleteMatchedAndConditionNames2;
            }
        }

        /// <summary>Holds a value given to IgnoreOnDeleteMatchedAndOneNotConditionNames until the queued callback copies it onto the operation.</summary>
        internal class IgnoreOnDeleteMatchedAndOneNotConditionNamesBinder
        {
            internal System.Collections.Generic.List<string> IgnoreOnDeleteMatchedAndOneNotConditionNames2;

            /// <summary>
            /// Copies the captured list reference onto the operation. Later changes made through
            /// the caller's list reference remain visible there.
            /// </summary>
            internal void ApplyIgnoreOnDeleteMatchedAndOneNotConditionNames(BulkOperation bulkOperation)
            {
                bulkOperation.IgnoreOnDeleteMatchedAndOneNotConditionNames = IgnoreOnDeleteMatchedAndOneNotConditionNames2;
            }
        }

        /// <summary>Holds a value given to IgnoreOnUpdateMatchedAndConditionNames until the queued callback copies it onto the operation.</summary>
        internal class IgnoreOnUpdateMatchedAndConditionNamesBinder
        {
            internal System.Collections.Generic.List<string> IgnoreOnUpdateMatchedAndConditionNames2;

            /// <summary>
            /// Each callback targets the given operation, so the same queued callback can be
            /// invoked with different operations.
            /// </summary>
            internal void ApplyIgnoreOnUpdateMatchedAndConditionNames(BulkOperation bulkOperation)
            {
                bulkOperation.IgnoreOnUpdateMatchedAndConditionNames = IgnoreOnUpdateMatchedAndConditionNames2;
            }
        }

        /// <summary>Holds a value given to IgnoreOnUpdateMatchedAndOneNotConditionNames until the queued callback copies it onto the operation.</summary>
        internal class IgnoreOnUpdateMatchedAndOneNotConditionNamesBinder
        {
            internal System.Collections.Generic.List<string> IgnoreOnUpdateMatchedAndOneNotConditionNames2;

            /// <summary>
            /// Assigns the captured list; null is passed through as null.
            /// </summary>
            internal void ApplyIgnoreOnUpdateMatchedAndOneNotConditionNames(BulkOperation bulkOperation)
            {
                bulkOperation.IgnoreOnUpdateMatchedAndOneNotConditionNames = IgnoreOnUpdateMatchedAndOneNotConditionNames2;
            }
        }

        /// <summary>Holds a value given to IgnoreOnSynchronizeMatchedAndConditionNames until the queued callback copies it onto the operation.</summary>
        internal class IgnoreOnSynchronizeMatchedAndConditionNamesBinder
        {
            internal System.Collections.Generic.List<string> IgnoreOnSynchronizeMatchedAndConditionNames2;

            /// <summary>
            /// Has the same one-assignment body as the other binders, for the synchronize-matched
            /// condition list.
            /// </summary>
            internal void ApplyIgnoreOnSynchronizeMatchedAndConditionNames(BulkOperation bulkOperation)
            {
                bulkOperation.IgnoreOnSynchronizeMatchedAndConditionNames = IgnoreOnSynchronizeMatchedAndConditionNames2;
            }
        }

        /// <summary>Holds a value given to IgnoreOnSynchronizeMatchedAndOneNotConditionNames until the queued callback copies it onto the operation.</summary>
        internal class IgnoreOnSynchronizeMatchedAndOneNotConditionNamesBinder
        {
            internal System.Collections.Generic.List<string> IgnoreOnSynchronizeMatchedAndOneNotConditionNames2;

            /// <summary>
            /// Writes the list captured at set time, even if the options property has since been
            /// set to another list.
            /// </summary>
            internal void ApplyIgnoreOnSynchronizeMatchedAndOneNotConditionNames(BulkOperation bulkOperation)
            {
                bulkOperation.IgnoreOnSynchronizeMatchedAndOneNotConditionNames = IgnoreOnSynchronizeMatchedAndOneNotConditionNames2;
            }
        }

        /// <summary>Holds a value given to CoalesceOnMergeUpdateNames until the queued callback copies it onto the operation.</summary>
        internal class CoalesceOnMergeUpdateNamesBinder
        {
            internal System.Collections.Generic.List<string> CoalesceOnMergeUpdateNames2;

            /// <summary>
            /// Sets the operation's CoalesceOnMergeUpdateNames to the list captured by this binder.
            /// </summary>
            internal void ApplyCoalesceOnMergeUpdateNames(BulkOperation bulkOperation)
            {
                bulkOperation.CoalesceOnMergeUpdateNames = CoalesceOnMergeUpdateNames2;
            }
        }

        /// <summary>Holds a value given to CoalesceDestinationOnMergeUpdateNames until the queued callback copies it onto the operation.</summary>
        internal class CoalesceDestinationOnMergeUpdateNamesBinder
        {
            internal System.Collections.Generic.List<string> CoalesceDestinationOnMergeUpdateNames2;

            /// <summary>
            /// Destination counterpart: it writes only the destination property and leaves the
            /// plain coalesce property alone.
            /// </summary>
            internal void ApplyCoalesceDestinationOnMergeUpdateNames(BulkOperation bulkOperation)
            {
                bulkOperation.CoalesceDestinationOnMergeUpdateNames = CoalesceDestinationOnMergeUpdateNames2;
            }
        }

        /// <summary>Holds a value given to CoalesceOnSynchronizeUpdateNames until the queued callback copies it onto the operation.</summary>
        internal class CoalesceOnSynchronizeUpdateNamesBinder
        {
            internal System.Collections.Generic.List<string> CoalesceOnSynchronizeUpdateNames2;

            /// <summary>
            /// Assigns the captured synchronize-update coalesce list to the operation.
            /// </summary>
            internal void ApplyCoalesceOnSynchronizeUpdateNames(BulkOperation bulkOperation)
            {
                bulkOperation.CoalesceOnSynchronizeUpdateNames = CoalesceOnSynchronizeUpdateNames2;
            }
        }

        /// <summary>Holds a value given to CoalesceDestinationOnSynchronizeUpdateNames until the queued callback copies it onto the operation.</summary>
        internal class CoalesceDestinationOnSynchronizeUpdateNamesBinder
        {
            internal System.Collections.Generic.List<string> CoalesceDestinationOnSynchronizeUpdateNames2;

            /// <summary>
            /// Writes the destination list for synchronize update and touches no other property.
            /// </summary>
            internal void ApplyCoalesceDestinationOnSynchronizeUpdateNames(BulkOperation bulkOperation)
            {
                bulkOperation.CoalesceDestinationOnSynchronizeUpdateNames = CoalesceDestinationOnSynchronizeUpdateNames2;
            }
        }

        /// <summary>Holds a value given to CoalesceOnUpdateNames until the queued callback copies it onto the operation.</summary>
        internal class CoalesceOnUpdateNamesBinder
        {
            internal System.Collections.Generic.List<string> CoalesceOnUpdateNames2;

            /// <summary>
            /// Copies the captured plain-update coalesce list onto the operation.
            /// </summary>
            internal void ApplyCoalesceOnUpdateNames(BulkOperation bulkOperation)
            {
                bulkOperation.CoalesceOnUpdateNames = CoalesceOnUpdateNames2;
            }
        }

        /// <summary>Holds a value given to CoalesceDestinationOnUpdateNames until the queued callback copies it onto the operation.</summary>
        internal class CoalesceDestinationOnUpdateNamesBinder
        {
            internal System.Collections.Generic.List<string> CoalesceDestinationOnUpdateNames2;

            /// <summary>
            /// Assigns the captured destination list for plain update.
            /// </summary>
            internal void ApplyCoalesceDestinationOnUpdateNames(BulkOperation bulkOperation)
            {
                bulkOperation.CoalesceDestinationOnUpdateNames = CoalesceDestinationOnUpdateNames2;
            }
        }

        /// <summary>Holds a value given to OnMergeUpdateInputNames until the queued callback copies it onto the operation.</summary>
        internal class OnMergeUpdateInputNamesBinder
        {
            internal System.Collections.Generic.List<string> OnMergeUpdateInputNames2;

            /// <summary>
            /// Hands the captured merge-update input list to the operation by reference.
            /// </summary>
            internal void ApplyOnMergeUpdateInputNames(BulkOperation bulkOperation)
            {
                bulkOperation.OnMergeUpdateInputNames = OnMergeUpdateInputNames2;
            }
        }

        /// <summary>Holds a value given to OnMergeInsertInputNames until the queued callback copies it onto the operation.</summary>
        internal class OnMergeInsertInputNamesBinder
        {
            internal System.Collections.Generic.List<string> OnMergeInsertInputNames2;

            /// <summary>
            /// Assigns the captured merge-insert input list.
            /// </summary>
            internal void ApplyOnMergeInsertInputNames(BulkOperation bulkOperation)
            {
                bulkOperation.OnMergeInsertInputNames = OnMergeInsertInputNames2;
            }
        }

        /// <summary>Holds a value given to OnSynchronizeUpdateInputNames until the queued callback copies it onto the operation.</summary>
        internal class OnSynchronizeUpdateInputNamesBinder
        {
            internal System.Collections.Generic.List<string> OnSynchronizeUpdateInputNames2;

            /// <summary>
            /// Assigns the captured synchronize-update input list.
            /// </summary>
            internal void ApplyOnSynchronizeUpdateInputNames(BulkOperation bulkOperation)
            {
                bulkOperation.OnSynchronizeUpdateInputNames = OnSynchronizeUpdateInputNames2;
            }
        }

        /// <summary>Holds a value given to OnSynchronizeInsertInputNames until the queued callback copies it onto the operation.</summary>
        internal class OnSynchronizeInsertInputNamesBinder
        {
            internal System.Collections.Generic.List<string> OnSynchronizeInsertInputNames2;

            /// <summary>
            /// Assigns the captured synchronize-insert input list. It shares the instance with
            /// OnSynchronizeInsertInputNamesStore.
            /// </summary>
            internal void ApplyOnSynchronizeInsertInputNames(BulkOperation bulkOperation)
            {
                bulkOperation.OnSynchronizeInsertInputNames = OnSynchronizeInsertInputNames2;
            }
        }

        /// <summary>Holds a value given to ColumnStagingTableFormulaNames until the queued callback copies it onto the operation.</summary>
        internal class ColumnStagingTableFormulaNamesBinder
        {
            internal System.Collections.Generic.List<string> ColumnStagingTableFormulaNames2;

            /// <summary>
            /// The last binder method. Like the others, it performs one reference assignment and
            /// keeps no state of its own beyond the captured field.
            /// </summary>
            internal void ApplyColumnStagingTableFormulaNames(BulkOperation bulkOperation)
            {
                // Replaces the operation's ColumnStagingTableFormulaNames with the captured list,
                // null included.
                bulkOperation.ColumnStagingTableFormulaNames = ColumnStagingTableFormulaNames2;
            }
        }
    }
}
