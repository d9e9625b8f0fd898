/*
 * Keeps column-name lists on the options object and later passes each one on to a bulk operation.
 * Every property is backed by its own list field. Each setter first stores the assigned list in
 * that field, then adds a lambda to PostOperationActions. When that lambda is invoked with a bulk
 * operation, it assigns the same list to that operation's property of the same name. Reading a
 * property only returns the field and adds nothing, so a value reaches the bulk operation only
 * through assignment.
 */
#region

using System.Collections.Generic;

#endregion

namespace GarbeNia
{
    public partial class BulkOperationOptions
    {
        /// <summary>
        /// Each assignment adds one action. Setting this property twice leaves two actions in
        /// PostOperationActions, each holding its own captured list, so whichever of them runs last
        /// decides the bulk operation's final value.
        /// </summary>
        public List<string> SynchronizeMatchedAndConditionNames
        {
            // Returns the stored list itself. Adding names to the returned list changes the stored
            // list but adds no new action.
            get { return SynchronizeMatchedAndConditionList; }
            set
            {
                SynchronizeMatchedAndConditionList = value;
                PostOperationActions.Add(
                    bulkOperation =>
                    {
                        // The lambda captures the list reference, not a copy. Names added to that
                        // same list after assignment but before the action runs are still seen by
                        // the bulk operation.
                        bulkOperation.SynchronizeMatchedAndConditionNames = value;
                    });
            }
        }

        /// <summary>
        /// Uses the same store-then-add-action pattern as SynchronizeMatchedAndConditionNames, but
        /// with its own field and its own target property. Setting one of the two never changes the
        /// other.
        /// </summary>
        public List<string> SynchronizeMatchedAndOneNotConditionNames
        {
            get { return SynchronizeMatchedAndOneNotConditionList; }
            set
            {
                // Because the field is written before the action is added, the getter returns the
                // new list at once, before any queued action has run.
                SynchronizeMatchedAndOneNotConditionList = value;
                PostOperationActions.Add(
                    bulkOperation =>
                    {
                        bulkOperation.SynchronizeMatchedAndOneNotConditionNames = value;
                    });
            }
        }

        /// <summary>
        ///     The condition to check for the ignore while do a BulkMerge using the AndAlso (&amp;&amp;) operator.
        /// </summary>
        public List<string> IgnoreOnMergeMatchedAndConditionNames
        {
            get { return IgnoreOnMergeMatchedAndConditionList; }
            set
            {
                // Assigning null stores null here and adds an action that passes null on to the
                // bulk operation. Nothing in this setter checks for it.
                IgnoreOnMergeMatchedAndConditionList = value;
                PostOperationActions.Add(
                    bulkOperation =>
                    {
                        // The action only writes the matching property on the bulk operation it
                        // receives. It reads nothing back from that operation.
                        bulkOperation.IgnoreOnMergeMatchedAndConditionNames = value;
                    });
            }
        }

        /// <summary>
        ///     The condition to check for the ignore while do a BulkMerge using the OrElse (||) operator.
        /// </summary>
        public List<string> IgnoreOnMergeMatchedAndOneNotConditionNames
        {
            get { return IgnoreOnMergeMatchedAndOneNotConditionList; }
            set
            {
                IgnoreOnMergeMatchedAndOneNotConditionList = value;
                // Each assignment adds one more entry to PostOperationActions, and nothing here
                // removes earlier entries.
                PostOperationActions.Add(
                    bulkOperation =>
                    {
                        bulkOperation.IgnoreOnMergeMatchedAndOneNotConditionNames = value;
                    });
            }
        }

        /// <summary>
        ///     The condition to check for the ignore while do a BulkDelete using the AndAlso (&amp;&amp;) operator.
        /// </summary>
        public List<string> IgnoreOnDeleteMatchedAndConditionNames
        {
            get { return IgnoreOnDeleteMatchedAndConditionList; }
            set
            {
                // Example: assign a new list holding "A" and "B", then call Add("C") on the list
                // the getter returns. The field now holds A, B and C, still only one action
                // exists, and when it runs it hands over that same three-name list.
                IgnoreOnDeleteMatchedAndConditionList = value;
                PostOperationActions.Add(
                    bulkOperation =>
                    {
                        bulkOperation.IgnoreOnDeleteMatchedAndConditionNames = value;
                    });
            }
        }

        /// <summary>
        ///     The condition to check for the ignore while do a BulkDelete using the OrElse (||) operator.
        /// </summary>
        public List<string> IgnoreOnDeleteMatchedAndOneNotConditionNames
        {
            get { return IgnoreOnDeleteMatchedAndOneNotConditionList; }
            set
            {
                // The delete-side pair uses the same mechanism as the merge-side pair, each with
                // separate fields, so merge and delete settings do not affect each other.
                IgnoreOnDeleteMatchedAndOneNotConditionList = value;
                PostOperationActions.Add(
                    bulkOperation =>
                    {
                        bulkOperation.IgnoreOnDeleteMatchedAndOneNotConditionNames = value;
                    });
            }
        }

        /// <summary>
        ///     The condition to check for the ignore while do a BulkUpdate using the AndAlso (&amp;&amp;) operator.
        /// </summary>
        public List<string> IgnoreOnUpdateMatchedAndConditionNames
        {
            get { return IgnoreOnUpdateMatchedAndConditionList; }
            set
            {
                // A repeated assignment of the same list instance still adds a second action, and
                // both actions carry the same reference.
                IgnoreOnUpdateMatchedAndConditionList = value;
                PostOperationActions.Add(
                    bulkOperation =>
                    {
                        bulkOperation.IgnoreOnUpdateMatchedAndConditionNames = value;
                    });
            }
        }

        /// <summary>
        ///     The condition to check for the ignore while do a BulkUpdate using the OrElse (||) operator.
        /// </summary>
        public List<string> IgnoreOnUpdateMatchedAndOneNotConditionNames
        {
            get { return IgnoreOnUpdateMatchedAndOneNotConditionList; }
            set
            {
                // The value stored here and the value the action passes on are the same object, so
                // the getter and the bulk operation always see the same list contents.
                IgnoreOnUpdateMatchedAndOneNotConditionList = value;
                PostOperationActions.Add(
                    bulkOperation =>
                    {
                        bulkOperation.IgnoreOnUpdateMatchedAndOneNotConditionNames = value;
                    });
            }
        }

        /// <summary>
        ///     The condition to check for the ignore while do a BulkSynchronize using the AndAlso (&amp;&amp;) operator.
        /// </summary>
        public List<string> IgnoreOnSynchronizeMatchedAndConditionNames
        {
            get { return IgnoreOnSynchronizeMatchedAndConditionList; }
            set
            {
                // The synchronize-side pair follows the merge, delete and update pairs: the field
                // is written first, then an action for the bulk operation is added.
                IgnoreOnSynchronizeMatchedAndConditionList = value;
                PostOperationActions.Add(
                    bulkOperation =>
                    {
                        bulkOperation.IgnoreOnSynchronizeMatchedAndConditionNames = value;
                    });
            }
        }

        /// <summary>
        ///     The condition to check for the ignore while do a BulkSynchronize using the OrElse (||) operator.
        /// </summary>
        public List<string> IgnoreOnSynchronizeMatchedAndOneNotConditionNames
        {
            get { return IgnoreOnSynchronizeMatchedAndOneNotConditionList; }
            set
            {
                // The lambda has no effect until PostOperationActions is invoked with a bulk
                // operation, so assigning this property does not reach any bulk operation by
                // itself.
                IgnoreOnSynchronizeMatchedAndOneNotConditionList = value;
                PostOperationActions.Add(
                    bulkOperation =>
                    {
                        bulkOperation.IgnoreOnSynchronizeMatchedAndOneNotConditionNames = value;
                    });
            }
        }

        /// <summary>
        /// The coalesce properties that follow have no summaries of their own. They differ from the
        /// ignore properties only in which field they store to and which bulk-operation property
        /// their action sets.
        /// </summary>
        public List<string> CoalesceOnMergeUpdateNames
        {
            get { return CoalesceOnMergeUpdateList; }
            set
            {
                // CoalesceOnMergeUpdateList and CoalesceDestinationOnMergeUpdateList are separate
                // fields, so assigning one does not change the other.
                CoalesceOnMergeUpdateList = value;
                PostOperationActions.Add(
                    bulkOperation =>
                    {
                        bulkOperation.CoalesceOnMergeUpdateNames = value;
                    });
            }
        }

        public List<string> CoalesceDestinationOnMergeUpdateNames
        {
            get { return CoalesceDestinationOnMergeUpdateList; }
            set
            {
                // The destination variant adds its own action. Setting both merge coalesce lists
                // therefore adds two separate actions.
                CoalesceDestinationOnMergeUpdateList = value;
                PostOperationActions.Add(
                    bulkOperation =>
                    {
                        bulkOperation.CoalesceDestinationOnMergeUpdateNames = value;
                    });
            }
        }

        public List<string> CoalesceOnSynchronizeUpdateNames
        {
            get { return CoalesceOnSynchronizeUpdateList; }
            set
            {
                // The synchronize coalesce lists use separate fields from the merge coalesce
                // lists, even where their names overlap in meaning.
                CoalesceOnSynchronizeUpdateList = value;
                PostOperationActions.Add(
                    bulkOperation =>
                    {
                        bulkOperation.CoalesceOnSynchronizeUpdateNames = value;
                    });
            }
        }

        public List<string> CoalesceDestinationOnSynchronizeUpdateNames
        {
            get { return CoalesceDestinationOnSynchronizeUpdateList; }
            set
            {
                // As with the others, changing the returned list later is seen by the queued
                // action because the action holds the same reference.
                CoalesceDestinationOnSynchronizeUpdateList = value;
                PostOperationActions.Add(
                    bulkOperation =>
                    {
                        bulkOperation.CoalesceDestinationOnSynchronizeUpdateNames = value;
                    });
            }
        }

        public List<string> CoalesceOnUpdateNames
        {
            get { return CoalesceOnUpdateList; }
            set
            {
                // The plain update coalesce lists keep their own fields apart from the merge and
                // synchronize ones.
                CoalesceOnUpdateList = value;
                PostOperationActions.Add(
                    bulkOperation =>
                    {
                        bulkOperation.CoalesceOnUpdateNames = value;
                    });
            }
        }

        public List<string> CoalesceDestinationOnUpdateNames
        {
            get { return CoalesceDestinationOnUpdateList; }
            set
            {
                // An assignment made after the queued actions have already run only updates this
                // field and adds an action. It does not change that earlier bulk operation.
                CoalesceDestinationOnUpdateList = value;
                PostOperationActions.Add(
                    bulkOperation =>
                    {
                        bulkOperation.CoalesceDestinationOnUpdateNames = value;
                    });
            }
        }

        public List<string> OnMergeUpdateInputNames
        {
            get { return OnMergeUpdateInputList; }
            set
            {
                // The input-name lists store separate lists for the update and insert branches of
                // a merge. Each assignment adds one action for the matching bulk-operation
                // property.
                OnMergeUpdateInputList = value;
                PostOperationActions.Add(
                    bulkOperation =>
                    {
                        bulkOperation.OnMergeUpdateInputNames = value;
                    });
            }
        }

        public List<string> OnMergeInsertInputNames
        {
            get { return OnMergeInsertInputList; }
            set
            {
                // Insert and update lists are independent. Leaving one unassigned adds no action
                // for it, so the bulk operation's corresponding property is not set from here.
                OnMergeInsertInputList = value;
                PostOperationActions.Add(
                    bulkOperation =>
                    {
                        bulkOperation.OnMergeInsertInputNames = value;
                    });
            }
        }

        public List<string> OnSynchronizeUpdateInputNames
        {
            get { return OnSynchronizeUpdateInputList; }
            set
            {
                // The synchronize input lists mirror the merge input lists, with their own fields
                // and target properties.
                OnSynchronizeUpdateInputList = value;
                PostOperationActions.Add(
                    bulkOperation =>
                    {
                        bulkOperation.OnSynchronizeUpdateInputNames = value;
                    });
            }
        }

        public List<string> OnSynchronizeInsertInputNames
        {
            get { return OnSynchronizeInsertInputList; }
            set
            {
                // Like every setter here, the field is written before the action is added, so the
                // getter reflects the new value even if the action never runs.
                OnSynchronizeInsertInputList = value;
                PostOperationActions.Add(
                    bulkOperation =>
                    {
                        bulkOperation.OnSynchronizeInsertInputNames = value;
                    });
            }
        }

        public List<string> ColumnStagingTableFormulaNames
        {
            get { return ColumnStagingTableFormulaList; }
            set
            {
                // Passes the list on to the bulk operation's ColumnStagingTableFormulaNames
                // through the same deferred action as the other properties.
                ColumnStagingTableFormulaList = value;
                PostOperationActions.Add(
                    bulkOperation =>
                    {
                        bulkOperation.ColumnStagingTableFormulaNames = value;
                    });
            }
        }

        public List<string> IgnoreColumnOutputNames
        {
            get { return IgnoreColumnOutputList; }
            set
            {
                // This is the last property in the file and follows the same pattern: store the
                // list, then add an action that copies the reference to IgnoreColumnOutputNames on
                // the bulk operation.
                IgnoreColumnOutputList = value;
                PostOperationActions.Add(
                    bulkOperation =>
                    {
                        bulkOperation.IgnoreColumnOutputNames = value;
                    });
            }
        }
    }
}
