using System;
using System.Data.Common;
using System.Linq;
using System.Linq.Expressions;
using System.Collections.Concurrent;
using Z.EntityFramework.Extensions;

namespace GarbeNia
{
    /// <summary>
    /// A bulk operation options.
    /// </summary>
    public partial class BulkOperationOptions : IDisposable
    {
        /// <summary>
        /// Gets Expression to add condition when synchronizing matched rows.
        /// </summary>
        /// <value>
        /// The synchronize matched and condition expression.
        /// </value>
        public Expression<Func<object, object>> SynchronizeMatchedAndConditionExpression
        {
            // The cast is a reference conversion, so it throws InvalidCastException if the shared
            // backing member holds an object of another type. A null backing value casts to null
            // without error.
            get { return (Expression<Func<object, object>>)SynchronizeMatchedAndConditionLambda; }
            set
            {
                // Each assignment creates a new capture object, so every set queues its own action
                // holding the value given to that set. Setting the property twice queues two
                // actions, and both run in the order they were added.
                var state = new PendingExpressionCapture();
                state.PendingExpression = value;
                // The getter reads SynchronizeMatchedAndConditionLambda, so
                // anything else that writes SynchronizeMatchedAndConditionLambda also changes what this property
                // returns.
                SynchronizeMatchedAndConditionLambda = state.PendingExpression;
                // The expression is stored right away for the getter, but it reaches the running
                // operation only when PostOperationActions runs state.Apply. Reading the property
                // before that point does not show that the operation has received it.
                PostOperationActions.Add(state.Apply);
            }
        }

        /// <summary>
        /// Gets Expression to add the condition to synchronize only if at leat one or more property from
        /// Include, IncludeSynchronizeExpression, Exlude, ExludeSynchronizeExpression are not equals.
        /// </summary>
        /// <value>
        /// The synchronize matched and one not condition expression.
        /// </value>
        public Expression<Func<object, object>> SynchronizeMatchedAndOneNotConditionExpression
        {
            // This getter reads SynchronizeMatchedAndOneNotConditionLambda. Any other code that assigns
            // SynchronizeMatchedAndOneNotConditionLambda also changes the value seen here.
            get { return (Expression<Func<object, object>>)SynchronizeMatchedAndOneNotConditionLambda; }
            set
            {
                // Assigning null still queues an Apply action, so null is passed along to the
                // operation in the same way as a real expression.
                var state = new SynchronizeMatchedAndOneNotConditionState();
                state.PendingExpression = value;
                SynchronizeMatchedAndOneNotConditionLambda = state.PendingExpression;
                PostOperationActions.Add(state.Apply);
            }
        }

        /// <summary>
        /// Gets Expression to add the condition to ignore matched rows when merging.
        /// </summary>
        /// <value>
        /// The ignore on merge matched and condition expression.
        /// </value>
        public Expression<Func<object, object>> IgnoreOnMergeMatchedAndConditionExpression
        {
            // Unlike the match-condition setters, this one keeps its value in a backing member
            // named after the property.
            get { return (Expression<Func<object, object>>)IgnoreOnMergeMatchedAndConditionValue; }
            set
            {
                var state = new IgnoreOnMergeMatchedAndConditionState();
                // The backing member is set from state.PendingExpression, so the getter returns
                // the same value that the queued Apply action holds.
                state.PendingExpression = value;
                IgnoreOnMergeMatchedAndConditionValue = state.PendingExpression;
                PostOperationActions.Add(state.Apply);
            }
        }

        /// <summary>
        /// Gets Expression to add the condition to ignore matched rows when merging if
        /// at least one or more propery from Include, IncludeSynchronizeExpression, Exlude, ExludeSynchronizeExpression are not equals.
        /// </summary>
        /// <value>
        /// The ignore on merge matched and one not condition expression.
        /// </value>
        public Expression<Func<object, object>> IgnoreOnMergeMatchedAndOneNotConditionExpression
        {
            get { return (Expression<Func<object, object>>)IgnoreOnMergeMatchedAndOneNotConditionValue; }
            set
            {
                // This setter follows the same pattern: a new state object per set, the value
                // stored for the getter, and Apply queued for later.
                var state = new IgnoreOnMergeMatchedAndOneNotConditionState();
                state.PendingExpression = value;
                IgnoreOnMergeMatchedAndOneNotConditionValue = state.PendingExpression;
                PostOperationActions.Add(state.Apply);
            }
        }

        /// <summary>
        /// Gets Expression to add the condition to ignore matched rows when deleting.
        /// </summary>
        /// <value>
        /// The ignore on delete matched and condition expression.
        /// </value>
        public Expression<Func<object, object>> IgnoreOnDeleteMatchedAndConditionExpression
        {
            // Ignore-on-delete is read from IgnoreOnDeleteMatchedAndConditionLambda. Changing IgnoreOnDeleteMatchedAndConditionLambda
            // elsewhere changes this property too.
            get { return (Expression<Func<object, object>>)IgnoreOnDeleteMatchedAndConditionLambda; }
            set
            {
                var state = new IgnoreOnDeleteMatchedAndConditionState();
                state.PendingExpression = value;
                IgnoreOnDeleteMatchedAndConditionLambda = state.PendingExpression;
                PostOperationActions.Add(state.Apply);
            }
        }

        /// <summary>
        /// Gets Expression to add the condition to ignore matched rows when deleting if
        /// at least one or more propery from Include, IncludeSynchronizeExpression, Exlude, ExludeSynchronizeExpression are not equals.
        /// </summary>
        /// <value>
        /// The ignore on delete matched and one not condition expression.
        /// </value>
        public Expression<Func<object, object>> IgnoreOnDeleteMatchedAndOneNotConditionExpression
        {
            // This getter reads IgnoreOnDeleteMatchedAndOneNotConditionLambda, a member that is shared by name with
            // other uses.
            get { return (Expression<Func<object, object>>)IgnoreOnDeleteMatchedAndOneNotConditionLambda; }
            set
            {
                var state = new IgnoreOnDeleteMatchedAndOneNotConditionState();
                state.PendingExpression = value;
                IgnoreOnDeleteMatchedAndOneNotConditionLambda = state.PendingExpression;
                PostOperationActions.Add(state.Apply);
            }
        }

        /// <summary>
        /// Gets Expression to add the condition to ignore matched rows when updating.
        /// </summary>
        /// <value>
        /// The ignore on update matched and condition expression.
        /// </value>
        public Expression<Func<object, object>> IgnoreOnUpdateMatchedAndConditionExpression
        {
            // Ignore-on-update is read from IgnoreOnUpdateMatchedAndConditionLambda, so both names refer to the
            // same value.
            get { return (Expression<Func<object, object>>)IgnoreOnUpdateMatchedAndConditionLambda; }
            set
            {
                var state = new IgnoreOnUpdateMatchedAndConditionState();
                state.PendingExpression = value;
                IgnoreOnUpdateMatchedAndConditionLambda = state.PendingExpression;
                PostOperationActions.Add(state.Apply);
            }
        }

        /// <summary>
        /// Gets Expression to add the condition to ignore matched rows when updating if
        /// at least one or more propery from Include, IncludeSynchronizeExpression, Exlude, ExludeSynchronizeExpression are not equals.
        /// </summary>
        /// <value>
        /// The ignore on update matched and one not condition expression.
        /// </value>
        public Expression<Func<object, object>> IgnoreOnUpdateMatchedAndOneNotConditionExpression
        {
            // This getter reads IgnoreOnUpdateMatchedAndOneNotConditionLambda, so its value is tied to that member.
            get { return (Expression<Func<object, object>>)IgnoreOnUpdateMatchedAndOneNotConditionLambda; }
            set
            {
                var state = new IgnoreOnUpdateMatchedAndOneNotConditionState();
                state.PendingExpression = value;
                IgnoreOnUpdateMatchedAndOneNotConditionLambda = state.PendingExpression;
                PostOperationActions.Add(state.Apply);
            }
        }

        /// <summary>
        /// Gets Expression to add the condition to ignore matched rows when synchronizing.
        /// </summary>
        /// <value>
        /// The ignore on synchronize matched and condition expression.
        /// </value>
        public Expression<Func<object, object>> IgnoreOnSynchronizeMatchedAndConditionExpression
        {
            get { return (Expression<Func<object, object>>)IgnoreOnSynchronizeMatchedAndConditionValue; }
            set
            {
                // Every set queues one more action. Assigning this property repeatedly grows
                // PostOperationActions and later applies each value in turn.
                var state = new IgnoreOnSynchronizeMatchedAndConditionState();
                state.PendingExpression = value;
                IgnoreOnSynchronizeMatchedAndConditionValue = state.PendingExpression;
                PostOperationActions.Add(state.Apply);
            }
        }

        /// <summary>
        /// Gets Expression to add the condition to ignore matched rows when synchronizing if
        /// at least one or more propery from Include, IncludeSynchronizeExpression, Exlude, ExludeSynchronizeExpression are not equals.
        /// </summary>
        /// <value>
        /// The ignore on synchronize matched and one not condition expression.
        /// </value>
        public Expression<Func<object, object>> IgnoreOnSynchronizeMatchedAndOneNotConditionExpression
        {
            get { return (Expression<Func<object, object>>)IgnoreOnSynchronizeMatchedAndOneNotConditionValue; }
            set
            {
                var state = new IgnoreOnSynchronizeMatchedAndOneNotConditionState();
                state.PendingExpression = value;
                IgnoreOnSynchronizeMatchedAndOneNotConditionValue = state.PendingExpression;
                PostOperationActions.Add(state.Apply);
            }
        }

        /// <summary>
        /// Gets expression to add custom value when merge update the destination per column.
        /// </summary>
        /// <value>
        /// The expression used to build the when matched (update) statement.
        /// </value>
        public Expression<Func<object, object>> CoalesceOnMergeUpdateExpression
        {
            get { return (Expression<Func<object, object>>)CoalesceOnMergeUpdateValue; }
            set
            {
                // Coalesce-on-merge and coalesce-destination-on-merge are stored in separate
                // members, so setting one leaves the other unchanged.
                var state = new CoalesceOnMergeUpdateState();
                state.PendingExpression = value;
                CoalesceOnMergeUpdateValue = state.PendingExpression;
                PostOperationActions.Add(state.Apply);
            }
        }

        /// <summary>
        /// Gets expression to add custom value when merge update the destination per column.
        /// </summary>
        /// <value>
        /// The expression used to build the when matched (update) statement.
        /// </value>
        public Expression<Func<object, object>> CoalesceDestinationOnMergeUpdateExpression
        {
            get { return (Expression<Func<object, object>>)CoalesceDestinationOnMergeUpdateValue; }
            set
            {
                var state = new CoalesceDestinationOnMergeUpdateState();
                state.PendingExpression = value;
                CoalesceDestinationOnMergeUpdateValue = state.PendingExpression;
                PostOperationActions.Add(state.Apply);
            }
        }

        /// <summary>
        /// Gets the coalesce on synchronize update expression.
        /// </summary>
        /// <value>
        /// The coalesce on synchronize update expression.
        /// </value>
        public Expression<Func<object, object>> CoalesceOnSynchronizeUpdateExpression
        {
            get { return (Expression<Func<object, object>>)CoalesceOnSynchronizeUpdateValue; }
            set
            {
                // This setter queues its own CoalesceOnSynchronizeUpdateState action, separate
                // from the merge and update variants.
                var state = new CoalesceOnSynchronizeUpdateState();
                state.PendingExpression = value;
                CoalesceOnSynchronizeUpdateValue = state.PendingExpression;
                PostOperationActions.Add(state.Apply);
            }
        }

        /// <summary>
        /// Gets the coalesce destination on synchronize update expression.
        /// </summary>
        /// <value>
        /// The coalesce destination on synchronize update expression.
        /// </value>
        public Expression<Func<object, object>> CoalesceDestinationOnSynchronizeUpdateExpression
        {
            get { return (Expression<Func<object, object>>)CoalesceDestinationOnSynchronizeUpdateValue; }
            set
            {
                var state = new CoalesceDestinationOnSynchronizeUpdateState();
                state.PendingExpression = value;
                CoalesceDestinationOnSynchronizeUpdateValue = state.PendingExpression;
                PostOperationActions.Add(state.Apply);
            }
        }

        /// <summary>
        /// Gets the coalesce on update expression.
        /// </summary>
        /// <value>
        /// The coalesce on update expression.
        /// </value>
        public Expression<Func<object, object>> CoalesceOnUpdateExpression
        {
            get { return (Expression<Func<object, object>>)CoalesceOnUpdateValue; }
            set
            {
                // Coalesce-on-update follows the same capture-and-queue pattern as the other
                // setters.
                var state = new CoalesceOnUpdateState();
                state.PendingExpression = value;
                CoalesceOnUpdateValue = state.PendingExpression;
                PostOperationActions.Add(state.Apply);
            }
        }

        /// <summary>
        /// Gets the coalesce destination on update expression.
        /// </summary>
        /// <value>
        /// The coalesce destination on update expression.
        /// </value>
        public Expression<Func<object, object>> CoalesceDestinationOnUpdateExpression
        {
            get { return (Expression<Func<object, object>>)CoalesceDestinationOnUpdateValue; }
            set
            {
                // The destination variant stores its value in its own member and queues its own
                // action, so it is applied independently of CoalesceOnUpdateExpression.
                var state = new CoalesceDestinationOnUpdateState();
                state.PendingExpression = value;
                CoalesceDestinationOnUpdateValue = state.PendingExpression;
                PostOperationActions.Add(state.Apply);
            }
        }

        /// <summary>
        /// Gets or sets the on merge update input expression.
        /// </summary>
        /// <value>
        /// The on merge update input expression.
        /// </value>
        public Expression<Func<object, object>> OnMergeUpdateInputExpression
        {
            // This getter reads OnMergeUpdateInputLambda. Code that writes OnMergeUpdateInputLambda directly
            // replaces this expression but queues no Apply action.
            get { return (Expression<Func<object, object>>)OnMergeUpdateInputLambda; }
            set
            {
                var state = new OnMergeUpdateInputState();
                state.PendingExpression = value;
                OnMergeUpdateInputLambda = state.PendingExpression;
                PostOperationActions.Add(state.Apply);
            }
        }

        /// <summary>
        /// Gets or sets the on merge insert input expression.
        /// </summary>
        /// <value>
        /// The on merge insert input expression.
        /// </value>
        public Expression<Func<object, object>> OnMergeInsertInputExpression
        {
            // This getter reads OnMergeInsertInputLambda. A direct write to that member skips the
            // post-operation queue.
            get { return (Expression<Func<object, object>>)OnMergeInsertInputLambda; }
            set
            {
                // The merge-insert input expression is stored in OnMergeInsertInputLambda, while
                // the merge-update input expression uses OnMergeUpdateInputLambda.
                var state = new OnMergeInsertInputState();
                state.PendingExpression = value;
                OnMergeInsertInputLambda = state.PendingExpression;
                PostOperationActions.Add(state.Apply);
            }
        }

        /// <summary>
        /// Gets or sets the on synchronize update input expression.
        /// </summary>
        /// <value>
        /// The on synchronize update input expression.
        /// </value>
        public Expression<Func<object, object>> OnSynchronizeUpdateInputExpression
        {
            // This getter reads OnSynchronizeUpdateInputLambda. A direct write to that member does not queue
            // an Apply action.
            get { return (Expression<Func<object, object>>)OnSynchronizeUpdateInputLambda; }
            set
            {
                var state = new OnSynchronizeUpdateInputState();
                state.PendingExpression = value;
                OnSynchronizeUpdateInputLambda = state.PendingExpression;
                PostOperationActions.Add(state.Apply);
            }
        }
    }
}
