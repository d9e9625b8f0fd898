using System.Collections.Generic;

namespace GarbeNia
{
    public partial class BulkOperationOptions
    {
        /// <summary>
        /// Gets or sets the condition names used with the second "WHEN MATCHED AND " clause to condition the MERGE UPDATE statement.
        /// </summary>
        public List<string> MergeMatchedAndOneNotConditionNames
        {
            // Returns the list stored here, not the value on any bulk operation. The bulk
            // operation gets that value only when the queued callback runs.
            get { return ColumnFilter13; }
            set
            {
                // The local copy of the reference is what the callback captures, so each queued
                // callback keeps the list that was assigned in this call. If the delegate read
                // ColumnFilter13 instead, it would see whatever value the field held when the
                // callback runs.
                var tempValue = this.ColumnFilter13 = value;

                // Every assignment queues another callback, and earlier ones stay queued. Setting
                // the property twice leaves two callbacks that assign different lists to the same
                // bulk operation property.
                PendingCallbacks.Add(
                    delegate(BulkOperation b)
                    {
                        // Only the reference is passed on, not a copy of the list. Names added to
                        // or removed from the list after the setter runs are still seen by the
                        // bulk operation.
                        b.MergeMatchedAndOneNotConditionNames = tempValue;
                    });
            }
        }

        /// <summary>
        /// Gets or sets the condition names used to condition the UPDATE statement.
        /// </summary>
        public List<string> UpdateMatchedAndConditionNames
        {
            get { return ColumnFilter14; }
            set
            {
                // A null value is stored as is and also queued, so the callback will set null on
                // the bulk operation.
                var tempValue = this.ColumnFilter14 = value;

                PendingCallbacks.Add(
                    delegate(BulkOperation b)
                    {
                        // The list is shared with the caller, so changing it after the set still
                        // affects the UPDATE condition.
                        b.UpdateMatchedAndConditionNames = tempValue;
                    });
            }
        }

        /// <summary>
        /// Gets or sets the condition names used with the second condition of the UPDATE statement.
        /// </summary>
        public List<string> UpdateMatchedAndOneNotConditionNames
        {
            get { return ColumnFilter15; }
            set
            {
                // Captured per call like the other setters, so a later assignment does not change
                // what this callback passes on.
                var tempValue = this.ColumnFilter15 = value;

                PendingCallbacks.Add(
                    delegate(BulkOperation b)
                    {
                        b.UpdateMatchedAndOneNotConditionNames = tempValue;
                    });
            }
        }

        /// <summary>
        /// Gets or sets the condition names used to condition the DELETE statement.
        /// </summary>
        public List<string> DeleteMatchedAndConditionNames
        {
            get
            {
                return ColumnFilter16;
            }
            set
            {
                // This follows the same pattern as the other setters: store the list, then queue a
                // copy of the reference for the bulk operation.
                var tempValue = this.ColumnFilter16 = value;

                PendingCallbacks.Add(
                    delegate(BulkOperation b)
                    {
                        b.DeleteMatchedAndConditionNames = tempValue;
                    });
            }
        }

        /// <summary>
        /// Gets or sets the condition names used with the second condition of the DELETE statement.
        /// </summary>
        public List<string> DeleteMatchedAndOneNotConditionNames
        {
            get
            {
                return ColumnFilter17;
            }
            set
            {
                // Assigning an empty list still queues a callback, which passes that empty list to
                // the bulk operation.
                var tempValue = this.ColumnFilter17 = value;

                PendingCallbacks.Add(
                    delegate(BulkOperation b)
                    {
                        b.DeleteMatchedAndOneNotConditionNames = tempValue;
                    });
            }
        }

        /// <summary>
        /// Gets or sets the condition names used with the "WHEN MATCHED AND " clause to condition the SYNCHRONIZE statement.
        /// </summary>
        public List<string> SynchronizeMatchedAndConditionNames
        {
            get
            {
                return ColumnFilter18;
            }
            set
            {
                // The callback queued here fixes the value from this call, even if the property is
                // assigned again before the bulk operation exists.
                var tempValue = this.ColumnFilter18 = value;

                PendingCallbacks.Add(
                    delegate(BulkOperation b)
                    {
                        b.SynchronizeMatchedAndConditionNames = tempValue;
                    });
            }
        }

        /// <summary>
        /// Gets or sets the condition names used with the second "WHEN MATCHED AND " clause to condition the SYNCHRONIZE statement.
        /// </summary>
        public List<string> SynchronizeMatchedAndOneNotConditionNames
        {
            get
            {
                return ColumnFilter19;
            }
            set
            {
                var tempValue = this.ColumnFilter19 = value;

                PendingCallbacks.Add(
                    delegate(BulkOperation b)
                    {
                        b.SynchronizeMatchedAndOneNotConditionNames = tempValue;
                    });
            }
        }

        /// <summary>
        /// Gets or sets the column names to be ignored in the merge operation when condition is true.
        /// </summary>
        public List<string> IgnoreOnMergeMatchedAndConditionNames
        {
            get
            {
                return ColumnFilter20;
            }
            set
            {
                // Each Ignore setter passes the same list object on, so one list assigned to
                // several properties is shared by all of them.
                var tempValue = this.ColumnFilter20 = value;

                PendingCallbacks.Add(
                    delegate(BulkOperation b)
                    {
                        b.IgnoreOnMergeMatchedAndConditionNames = tempValue;
                    });
            }
        }

        /// <summary>
        /// Gets or sets the column names to be ignored in the merge operation when condition is true.
        /// </summary>
        public List<string> IgnoreOnMergeMatchedAndOneNotConditionNames
        {
            get
            {
                return ColumnFilter21;
            }
            set
            {
                var tempValue = this.ColumnFilter21 = value;

                PendingCallbacks.Add(
                    delegate(BulkOperation b)
                    {
                        b.IgnoreOnMergeMatchedAndOneNotConditionNames = tempValue;
                    });
            }
        }

        /// <summary>
        /// Gets or sets the column names to be ignored in the delete operation when condition is true.
        /// </summary>
        public List<string> IgnoreOnDeleteMatchedAndConditionNames
        {
            get
            {
                return ColumnFilter22;
            }
            set
            {
                // The stored field and the bulk operation property will point at the same list
                // once the callback runs.
                var tempValue = this.ColumnFilter22 = value;

                PendingCallbacks.Add(
                    delegate(BulkOperation b)
                    {
                        b.IgnoreOnDeleteMatchedAndConditionNames = tempValue;
                    });
            }
        }

        /// <summary>
        /// Gets or sets the column names to be ignored in the delete operation when condition is true.
        /// </summary>
        public List<string> IgnoreOnDeleteMatchedAndOneNotConditionNames
        {
            get
            {
                return ColumnFilter23;
            }
            set
            {
                var tempValue = this.ColumnFilter23 = value;

                PendingCallbacks.Add(
                    delegate(BulkOperation b)
                    {
                        b.IgnoreOnDeleteMatchedAndOneNotConditionNames = tempValue;
                    });
            }
        }

        /// <summary>
        /// Gets or sets the column names to be ignored in the update operation when condition is true.
        /// </summary>
        public List<string> IgnoreOnUpdateMatchedAndConditionNames
        {
            get
            {
                return ColumnFilter24;
            }
            set
            {
                // Reading this property afterwards returns the same list object that the callback
                // passes on.
                var tempValue = this.ColumnFilter24 = value;

                PendingCallbacks.Add(
                    delegate(BulkOperation b)
                    {
                        b.IgnoreOnUpdateMatchedAndConditionNames = tempValue;
                    });
            }
        }

        /// <summary>
        /// Gets or sets the column names to be ignored in the update operation when condition is true.
        /// </summary>
        public List<string> IgnoreOnUpdateMatchedAndOneNotConditionNames
        {
            get
            {
                return ColumnFilter25;
            }
            set
            {
                var tempValue = this.ColumnFilter25 = value;

                PendingCallbacks.Add(
                    delegate(BulkOperation b)
                    {
                        b.IgnoreOnUpdateMatchedAndOneNotConditionNames = tempValue;
                    });
            }
        }

        /// <summary>
        /// Gets or sets the column names to be ignored in the synchronize operation when condition is true.
        /// </summary>
        public List<string> IgnoreOnSynchronizeMatchedAndConditionNames
        {
            get
            {
                return ColumnFilter26;
            }
            set
            {
                // A second set queues another callback instead of replacing the one queued here.
                var tempValue = this.ColumnFilter26 = value;

                PendingCallbacks.Add(
                    delegate(BulkOperation b)
                    {
                        b.IgnoreOnSynchronizeMatchedAndConditionNames = tempValue;
                    });
            }
        }

        /// <summary>
        /// Gets or sets the column names to be ignored in the synchronize operation when condition is true.
        /// </summary>
        public List<string> IgnoreOnSynchronizeMatchedAndOneNotConditionNames
        {
            get
            {
                return ColumnFilter27;
            }
            set
            {
                var tempValue = this.ColumnFilter27 = value;

                PendingCallbacks.Add(
                    delegate(BulkOperation b)
                    {
                        b.IgnoreOnSynchronizeMatchedAndOneNotConditionNames = tempValue;
                    });
            }
        }

        /// <summary>
        /// Gets or sets the column names to be coalesced in the MERGE UPDATE statement.
        /// </summary>
        public List<string> CoalesceOnMergeUpdateNames
        {
            get
            {
                return ColumnFilter28;
            }
            set
            {
                // The coalesce lists follow the same rule as the other setters: the reference is
                // captured when this setter runs and is passed on without being copied.
                var tempValue = this.ColumnFilter28 = value;

                PendingCallbacks.Add(
                    delegate(BulkOperation b)
                    {
                        b.CoalesceOnMergeUpdateNames = tempValue;
                    });
            }
        }

        /// <summary>
        /// Gets or sets the column names coalesced with destination scalar value in the MERGE UPDATE statement.
        /// </summary>
        public List<string> CoalesceDestinationOnMergeUpdateNames
        {
            get
            {
                return ColumnFilter29;
            }
            set
            {
                // Mutating the returned list from the getter also changes what the bulk operation
                // receives, because they are the same object.
                var tempValue = this.ColumnFilter29 = value;

                PendingCallbacks.Add(
                    delegate(BulkOperation b)
                    {
                        b.CoalesceDestinationOnMergeUpdateNames = tempValue;
                    });
            }
        }

        /// <summary>
        /// Gets or sets the column names to be coalesced in the SYNCHRONIZE UPDATE statement.
        /// </summary>
        public List<string> CoalesceOnSynchronizeUpdateNames
        {
            get
            {
                return ColumnFilter30;
            }
            set
            {
                // Null is passed through unchanged, so clearing the property queues a null
                // assignment rather than removing the earlier callback.
                var tempValue = this.ColumnFilter30 = value;

                PendingCallbacks.Add(
                    delegate(BulkOperation b)
                    {
                        b.CoalesceOnSynchronizeUpdateNames = tempValue;
                    });
            }
        }

        /// <summary>
        /// Gets or sets the column names coalesced with destination scalar value in the SYNCHRONIZE UPDATE statement.
        /// </summary>
        public List<string> CoalesceDestinationOnSynchronizeUpdateNames
        {
            get
            {
                return ColumnFilter31;
            }
            set
            {
                // The value captured here is the one assigned in this call, whatever the field
                // holds later.
                var tempValue = this.ColumnFilter31 = value;

                PendingCallbacks.Add(
                    delegate(BulkOperation b)
                    {
                        b.CoalesceDestinationOnSynchronizeUpdateNames = tempValue;
                    });
            }
        }

        /// <summary>
        /// Gets or sets the column names to be coalesced in the UPDATE statement.
        /// </summary>
        public List<string> CoalesceOnUpdateNames
        {
            get
            {
                return ColumnFilter32;
            }
            set
            {
                // Each assignment adds to PendingCallbacks, so repeated sets make that list grow
                // with every call.
                var tempValue = this.ColumnFilter32 = value;

                PendingCallbacks.Add(
                   delegate(BulkOperation b)
                   {
                       b.CoalesceOnUpdateNames = tempValue;
                   });
            }
        }

        /// <summary>
        /// Gets or sets the column names coalesced with destination scalar value in the UPDATE statement.
        /// </summary>
        public List<string> CoalesceDestinationOnUpdateNames
        {
            get
            {
                return ColumnFilter33;
            }
            set
            {
                // The reference is stored and queued together, so the getter and the eventual bulk
                // operation value start out as the same list.
                var tempValue = this.ColumnFilter33 = value;

                PendingCallbacks.Add(
                   delegate(BulkOperation b)
                   {
                       b.CoalesceDestinationOnUpdateNames = tempValue;
                   });
            }
        }
    }
}
