using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq.Expressions;

namespace GarbeNia
{
    /// <summary>Represents an options class to customize bulk operations.</summary>
    public partial class BulkOperationOptions:IDisposable
    {
        #region Properties
        /// <summary>
        /// These backing fields hold only what the caller last assigned. The running operation gets
        /// its values when the actions queued by each setter are replayed onto it. Writing a field
        /// directly skips that queue, so the operation would never see the value.
        /// </summary>
        internal List<string> synchronizeMatchedAndOneNotConditionNames;
        internal List<string> ignoreOnMergeMatchedAndConditionNames;
        internal List<string> ignoreOnMergeMatchedAndOneNotConditionNames;
        internal List<string> ignoreOnDeleteMatchedAndConditionNames;
        internal List<string> ignoreOnDeleteMatchedAndOneNotConditionNames;
        internal List<string> ignoreOnUpdateMatchedAndConditionNames;
        internal List<string> ignoreOnUpdateMatchedAndOneNotConditionNames;
        internal List<string> ignoreOnSynchronizeMatchedAndConditionNames;
        internal List<string> ignoreOnSynchronizeMatchedAndOneNotConditionNames;
        internal List<string> coalesceOnMergeUpdateNames;
        internal List<string> coalesceDestinationOnMergeUpdateNames;
        internal List<string> coalesceOnSynchronizeUpdateNames;
        internal List<string> coalesceDestinationOnSynchronizeUpdateNames;
        internal List<string> coalesceOnUpdateNames;
        internal List<string> coalesceDestinationOnUpdateNames;
        internal List<string> onMergeUpdateInputNames;
        internal List<string> onMergeInsertInputNames;
        internal List<string> onSynchronizeUpdateInputNames;
        internal List<string> onSynchronizeInsertInputNames;
        internal List<string> columnStagingTableFormulaNames;
        internal List<string> ignoreColumnOutputNames;
        /// <summary>
        /// Unlike the list settings, this flag defaults to false rather than null. Assigning false
        /// still queues an action that explicitly sets false on the operation.
        /// </summary>
        internal bool commandParameterAddRowIndex;
        /// <summary>
        /// Null until assigned. Assigning null or an empty string still queues an action, which
        /// passes that exact value on to the operation.
        /// </summary>
        internal string commandParameterPrefix;
        /// <summary>Gets or sets a list of column names to synchronize when matched and one of the conditions is not true on destination. Default value is null.</summary>
        public List<string> SynchronizeMatchedAndOneNotConditionNames
        {
            // Returns the options' own copy of the reference. Reading it does not show what the
            // running operation currently holds.
            get { return this.synchronizeMatchedAndOneNotConditionNames; }
            set
            {
                // The field is written before the action is queued, so the getter reflects the new
                // value at once. The operation itself keeps its old value until the queued actions
                // are applied.
                this.synchronizeMatchedAndOneNotConditionNames = value;
                // Each assignment appends a new action and never replaces an earlier one. Setting
                // this property twice queues two actions, and if they run in queue order, the
                // later one wins. The list reference is captured, not copied. Items added to or
                // removed from the same list after assignment are therefore visible to the
                // operation when the action runs.
                this.BulkOperationActions.Add(bulkOperation =>
                {
                    // A null value is forwarded as null, not as an empty list. Assigning null
                    // after an earlier list queues a second action that sets the operation's value
                    // back to null.
                    bulkOperation.SynchronizeMatchedAndOneNotConditionNames = value;
                });
            }
        }
        /// <summary>Gets or sets a list of column names to ignore on merge when matched and conditions on destination. Default value is null.</summary>
        public List<string> IgnoreOnMergeMatchedAndConditionNames
        {
            get { return this.ignoreOnMergeMatchedAndConditionNames; }
            set
            {
                this.ignoreOnMergeMatchedAndConditionNames = value;
                // The same queue pattern applies here. Every set adds another action, even when
                // the value is unchanged.
                this.BulkOperationActions.Add(bulkOperation =>
                {
                    bulkOperation.IgnoreOnMergeMatchedAndConditionNames = value;
                });
            }
        }
        /// <summary>Gets or sets a list of column names to ignore on merge when matched and one of the conditions are not true on destination. Default value is null.</summary>
        public List<string> IgnoreOnMergeMatchedAndOneNotConditionNames
        {
            get { return this.ignoreOnMergeMatchedAndOneNotConditionNames; }
            set
            {
                this.ignoreOnMergeMatchedAndOneNotConditionNames = value;
                this.BulkOperationActions.Add(bulkOperation =>
                {
                    bulkOperation.IgnoreOnMergeMatchedAndOneNotConditionNames = value;
                });
            }
        }
        /// <summary>Gets or sets a list of column names to ignore on delete when matched and conditions on destination. Default value is null.</summary>
        public List<string> IgnoreOnDeleteMatchedAndConditionNames
        {
            get { return this.ignoreOnDeleteMatchedAndConditionNames; }
            set
            {
                this.ignoreOnDeleteMatchedAndConditionNames = value;
                this.BulkOperationActions.Add(bulkOperation =>
                {
                    bulkOperation.IgnoreOnDeleteMatchedAndConditionNames = value;
                });
            }
        }
        /// <summary>Gets or sets a list of column names to ignore on delete when matched and one of the conditions are not true on destination. Default value is null.</summary>
        public List<string> IgnoreOnDeleteMatchedAndOneNotConditionNames
        {
            get { return this.ignoreOnDeleteMatchedAndOneNotConditionNames; }
            set
            {
                this.ignoreOnDeleteMatchedAndOneNotConditionNames = value;
                this.BulkOperationActions.Add(bulkOperation =>
                {
                    bulkOperation.IgnoreOnDeleteMatchedAndOneNotConditionNames = value;
                });
            }
        }
        /// <summary>Gets or sets a list of column names to ignore on update when matched and conditions on destination. Default value is null.</summary>
        public List<string> IgnoreOnUpdateMatchedAndConditionNames
        {
            get { return this.ignoreOnUpdateMatchedAndConditionNames; }
            set
            {
                this.ignoreOnUpdateMatchedAndConditionNames = value;
                this.BulkOperationActions.Add(bulkOperation =>
                {
                    bulkOperation.IgnoreOnUpdateMatchedAndConditionNames = value;
                });
            }
        }
        /// <summary>Gets or sets a list of column names to ignore on update when matched and one of the conditions are not true on destination. Default value is null.</summary>
        public List<string> IgnoreOnUpdateMatchedAndOneNotConditionNames
        {
            get { return this.ignoreOnUpdateMatchedAndOneNotConditionNames; }
            set
            {
                this.ignoreOnUpdateMatchedAndOneNotConditionNames = value;
                this.BulkOperationActions.Add(bulkOperation =>
                {
                    bulkOperation.IgnoreOnUpdateMatchedAndOneNotConditionNames = value;
                });
            }
        }
        /// <summary>Gets or sets a list of column names to ignore on synchronize when matched and conditions on destination. Default value is null.</summary>
        public List<string> IgnoreOnSynchronizeMatchedAndConditionNames
        {
            get { return this.ignoreOnSynchronizeMatchedAndConditionNames; }
            set
            {
                this.ignoreOnSynchronizeMatchedAndConditionNames = value;
                this.BulkOperationActions.Add(bulkOperation =>
                {
                    bulkOperation.IgnoreOnSynchronizeMatchedAndConditionNames = value;
                });
            }
        }
        /// <summary>Gets or sets a list of column names to ignore on synchronize when matched and one of the conditions are not true on destination. Default value is null.</summary>
        public List<string> IgnoreOnSynchronizeMatchedAndOneNotConditionNames
        {
            get { return this.ignoreOnSynchronizeMatchedAndOneNotConditionNames; }
            set
            {
                this.ignoreOnSynchronizeMatchedAndOneNotConditionNames = value;
                this.BulkOperationActions.Add(bulkOperation =>
                {
                    bulkOperation.IgnoreOnSynchronizeMatchedAndOneNotConditionNames = value;
                });
            }
        }
        /// <summary>Gets or sets a list of column names to coalesce values on merge when matched and finding a matching row where column value is null. Default value is null.</summary>
        public List<string> CoalesceOnMergeUpdateNames
        {
            get { return this.coalesceOnMergeUpdateNames; }
            set
            {
                // The field and the queued action always receive the same reference. Mutating the
                // list later affects both the getter result and the value handed to the operation.
                this.coalesceOnMergeUpdateNames = value;
                this.BulkOperationActions.Add(bulkOperation =>
                {
                    bulkOperation.CoalesceOnMergeUpdateNames = value;
                });
            }
        }
        /// <summary>Gets or sets a list of column names to coalesce values on merge when matched and finding a matching row where column value is null on destination.</summary>
        public List<string> CoalesceDestinationOnMergeUpdateNames
        {
            get { return this.coalesceDestinationOnMergeUpdateNames; }
            set
            {
                // This is paired with CoalesceOnMergeUpdateNames but set independently. Each one
                // queues its own action, and neither clears the other.
                this.coalesceDestinationOnMergeUpdateNames = value;
                this.BulkOperationActions.Add(bulkOperation =>
                {
                    bulkOperation.CoalesceDestinationOnMergeUpdateNames = value;
                });
            }
        }
        /// <summary>Gets or sets a list of column names to coalesce values on synchronize when matched and finding a matching row where column value is null. Default value is null.</summary>
        public List<string> CoalesceOnSynchronizeUpdateNames
        {
            get { return this.coalesceOnSynchronizeUpdateNames; }
            set
            {
                this.coalesceOnSynchronizeUpdateNames = value;
                this.BulkOperationActions.Add(bulkOperation =>
                {
                    bulkOperation.CoalesceOnSynchronizeUpdateNames = value;
                });
            }
        }
        /// <summary>Gets or sets a list of column names to coalesce values on synchronize when matched and finding a matching row where column value is null on destination.</summary>
        public List<string> CoalesceDestinationOnSynchronizeUpdateNames
        {
            get { return this.coalesceDestinationOnSynchronizeUpdateNames; }
            set
            {
                this.coalesceDestinationOnSynchronizeUpdateNames = value;
                this.BulkOperationActions.Add(bulkOperation =>
                {
                    bulkOperation.CoalesceDestinationOnSynchronizeUpdateNames = value;
                });
            }
        }
        /// <summary>Gets or sets a list of column names to coalesce values on update when matched and finding a matching row where column value is null. Default value is null.</summary>
        public List<string> CoalesceOnUpdateNames
        {
            get { return this.coalesceOnUpdateNames; }
            set
            {
                this.coalesceOnUpdateNames = value;
                this.BulkOperationActions.Add(bulkOperation =>
                {
                    bulkOperation.CoalesceOnUpdateNames = value;
                });
            }
        }
        /// <summary>Gets or sets a list of column names to coalesce values on update when matched and finding a matching row where column value is null on destination. Default value is null.</summary>
        public List<string> CoalesceDestinationOnUpdateNames
        {
            get { return this.coalesceDestinationOnUpdateNames; }
            set
            {
                // Assigning this does not touch CoalesceOnUpdateNames. Both lists can be set at
                // once and are forwarded separately.
                this.coalesceDestinationOnUpdateNames = value;
                this.BulkOperationActions.Add(bulkOperation =>
                {
                    bulkOperation.CoalesceDestinationOnUpdateNames = value;
                });
            }
        }
        /// <summary>Gets or sets a list of column names to get when merging values. Default value is null.</summary>
        public List<string> OnMergeUpdateInputNames
        {
            get { return this.onMergeUpdateInputNames; }
            set
            {
                // The update and insert input lists for merge are separate properties. Setting one
                // leaves the other at whatever was last assigned, or null.
                this.onMergeUpdateInputNames = value;
                this.BulkOperationActions.Add(bulkOperation =>
                {
                    bulkOperation.OnMergeUpdateInputNames = value;
                });
            }
        }
        /// <summary>Gets or sets a list of column names to get when merging values. Default value is null.</summary>
        public List<string> OnMergeInsertInputNames
        {
            get { return this.onMergeInsertInputNames; }
            set
            {
                this.onMergeInsertInputNames = value;
                this.BulkOperationActions.Add(bulkOperation =>
                {
                    bulkOperation.OnMergeInsertInputNames = value;
                });
            }
        }
        /// <summary>Gets or sets a list of column names to get when synchronizing values. Default value is null.</summary>
        public List<string> OnSynchronizeUpdateInputNames
        {
            get { return this.onSynchronizeUpdateInputNames; }
            set
            {
                // This mirrors OnMergeUpdateInputNames for synchronize. The two are forwarded
                // independently, so setting one does not carry over to the other.
                this.onSynchronizeUpdateInputNames = value;
                this.BulkOperationActions.Add(bulkOperation =>
                {
                    bulkOperation.OnSynchronizeUpdateInputNames = value;
                });
            }
        }
        /// <summary>Gets or sets a list of column names to get when synchronizing values. Default value is null.</summary>
        public List<string> OnSynchronizeInsertInputNames
        {
            get { return this.onSynchronizeInsertInputNames; }
            set
            {
                this.onSynchronizeInsertInputNames = value;
                this.BulkOperationActions.Add(bulkOperation =>
                {
                    bulkOperation.OnSynchronizeInsertInputNames = value;
                });
            }
        }
        /// <summary>Gets or sets a list of column names to add an expression to existing values. Default value is null.</summary>
        public List<string> ColumnStagingTableFormulaNames
        {
            get { return this.columnStagingTableFormulaNames; }
            set
            {
                // The list is forwarded exactly as given, with no check that the names exist or
                // are unique. Duplicates or unknown names reach the operation unchanged.
                this.columnStagingTableFormulaNames = value;
                this.BulkOperationActions.Add(bulkOperation =>
                {
                    bulkOperation.ColumnStagingTableFormulaNames = value;
                });
            }
        }
        /// <summary>Gets or sets a list of column names to ignore in the output. Default value is null.</summary>
        public List<string> IgnoreColumnOutputNames
        {
            get { return this.ignoreColumnOutputNames; }
            set
            {
                // As with the other lists, a later assignment queues a further action instead of
                // merging with the earlier list.
                this.ignoreColumnOutputNames = value;
                this.BulkOperationActions.Add(bulkOperation =>
                {
                    bulkOperation.IgnoreColumnOutputNames = value;
                });
            }
        }
        /// <summary>Gets or sets an indicator to add a row index counter to command parameters when executing the query. Default value is false.</summary>
        public bool CommandParameterAddRowIndex
        {
            get { return this.commandParameterAddRowIndex; }
            set
            {
                // The value is captured per assignment. Toggling true then false queues both
                // actions, and if they run in queue order the operation ends with false.
                this.commandParameterAddRowIndex = value;
                this.BulkOperationActions.Add(bulkOperation =>
                {
                    bulkOperation.CommandParameterAddRowIndex = value;
                });
            }
        }
        /// <summary>Gets or sets the prefix to use for command parameters. Default value is null.</summary>
        public string CommandParameterPrefix
        {
            get { return this.commandParameterPrefix; }
            set
            {
                // The prefix is captured as given, whether null or not, and is applied on replay.
                // Changing it later queues an additional action.
                this.commandParameterPrefix = value;
                this.BulkOperationActions.Add(bulkOperation =>
                {
                    bulkOperation.CommandParameterPrefix = value;
                });
            }
        }
        #endregion
    }
}
