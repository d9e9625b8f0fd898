using System;
using System.Linq.Expressions;

// ReSharper disable once CheckNamespace
namespace GarbeNia
{
    /// <summary>
    /// Represents available options for BulkInsert, BulkDelete, BulkMerge, BulkUpdate and BulkSynchronize operations.
    /// </summary>
    public partial class BulkOperationOptions : IDisposable
    {
        /// <summary>
        /// Gets or sets a lambda expression that defines an additional matching condition for DELETE.
        /// </summary>
        /// <value>A lambda expression that defines the condition.</value>
        public LambdaExpression LambdaDeleteMatchedAndConditionExpression
        {
            get
            {
                // Returns the last assigned expression, which may differ from what earlier queued
                // actions will apply.
                return DeleteMatchedAndConditionLambda;
            }
            set
            {
                // The closure holds its own copy of the expression, so the queued action applies
                // the value assigned here even if the property is set again later.
                var closure = new DeleteMatchedAndConditionBinding();
                closure.LambdaDeleteMatchedAndConditionExpression2 = value;
                DeleteMatchedAndConditionLambda = closure.LambdaDeleteMatchedAndConditionExpression2;
                // Each assignment appends a new action and never replaces an earlier one, so
                // setting this property twice queues two actions that both run against the
                // operation, in assignment order.
                PostOperationActions.Add(new Action<BulkOperation>(closure.ApplyLambdaDeleteMatchedAndConditionExpression));
            }
        }

        /// <summary>
        /// Gets or sets a lambda expression that defines an additional NOT matching condition for DELETE.
        /// </summary>
        /// <value>A lambda expression that defines the condition.</value>
        public LambdaExpression LambdaDeleteMatchedAndOneNotConditionExpression
        {
            get
            {
                return DeleteMatchedAndOneNotConditionLambda;
            }
            set
            {
                var closure = new DeleteMatchedAndOneNotConditionBinding();
                closure.LambdaDeleteMatchedAndOneNotConditionExpression2 = value;
                DeleteMatchedAndOneNotConditionLambda = closure.LambdaDeleteMatchedAndOneNotConditionExpression2;
                // Every set adds another action; nothing here removes the earlier ones, so
                // repeated assignment accumulates actions rather than overwriting them.
                PostOperationActions.Add(new Action<BulkOperation>(closure.ApplyLambdaDeleteMatchedAndOneNotConditionExpression));
            }
        }

        /// <summary>
        /// Gets or sets a lambda expression that defines an additional matching condition for SYNCHRONIZE.
        /// </summary>
        /// <value>A lambda expression that defines the condition.</value>
        public LambdaExpression LambdaSynchronizeMatchedAndConditionExpression
        {
            get
            {
                // The getter reads a backing member whose name differs from the property, so any
                // other code writing that member changes what this property reports without
                // queuing an action.
                return SynchronizeMatchedAndConditionLambda;
            }
            set
            {
                // A fresh closure per assignment keeps each queued action bound to the expression
                // given in this call.
                var closure = new LambdaSynchronizeMatchedAndConditionExpressionCapture();
                closure.LambdaSynchronizeMatchedAndConditionExpression2 = value;
                SynchronizeMatchedAndConditionLambda = closure.LambdaSynchronizeMatchedAndConditionExpression2;
                // The action is queued and not run here, so the expression only takes effect when
                // the operation runs the queued actions.
                PostOperationActions.Add(new Action<BulkOperation>(closure.ApplyLambdaSynchronizeMatchedAndConditionExpression));
            }
        }

        /// <summary>
        /// Gets or sets a lambda expression that defines an additional NOT matching condition for SYNCHRONIZE.
        /// </summary>
        /// <value>A lambda expression that defines the condition.</value>
        public LambdaExpression LambdaSynchronizeMatchedAndOneNotConditionExpression
        {
            get
            {
                // Backed by a member whose name differs from the property; a write to that member
                // elsewhere bypasses the queued action.
                return SynchronizeMatchedAndOneNotConditionLambda;
            }
            set
            {
                var closure = new LambdaSynchronizeMatchedAndOneNotConditionExpressionCapture();
                closure.LambdaSynchronizeMatchedAndOneNotConditionExpression2 = value;
                SynchronizeMatchedAndOneNotConditionLambda = closure.LambdaSynchronizeMatchedAndOneNotConditionExpression2;
                // Assigning null still queues an action, which is then handed null when it runs.
                PostOperationActions.Add(new Action<BulkOperation>(closure.ApplyLambdaSynchronizeMatchedAndOneNotConditionExpression));
            }
        }

        /// <summary>
        /// Gets or sets a lambda expression that defines an additional matching condition for MERGE on ignored columns.
        /// </summary>
        /// <value>A lambda expression that defines the condition.</value>
        public LambdaExpression LambdaIgnoreOnMergeMatchedAndConditionExpression
        {
            get
            {
                // Returns only the most recent assignment, not the full set of queued actions.
                return IgnoreOnMergeMatchedAndConditionValue;
            }
            set
            {
                var closure = new IgnoreOnMergeMatchedAndConditionBinding();
                closure.LambdaIgnoreOnMergeMatchedAndConditionExpression2 = value;
                IgnoreOnMergeMatchedAndConditionValue = closure.LambdaIgnoreOnMergeMatchedAndConditionExpression2;
                // Appends to the queued actions; earlier assignments stay queued and run before
                // this one.
                PostOperationActions.Add(new Action<BulkOperation>(closure.ApplyLambdaIgnoreOnMergeMatchedAndConditionExpression));
            }
        }

        /// <summary>
        /// Gets or sets a lambda expression that defines an additional NOT matching condition for MERGE on ignored columns.
        /// </summary>
        /// <value>A lambda expression that defines the condition.</value>
        public LambdaExpression LambdaIgnoreOnMergeMatchedAndOneNotConditionExpression
        {
            get
            {
                return IgnoreOnMergeMatchedAndOneNotConditionValue;
            }
            set
            {
                var closure = new IgnoreOnMergeMatchedAndOneNotConditionBinding();
                closure.LambdaIgnoreOnMergeMatchedAndOneNotConditionExpression2 = value;
                IgnoreOnMergeMatchedAndOneNotConditionValue = closure.LambdaIgnoreOnMergeMatchedAndOneNotConditionExpression2;
                // Repeated assignment accumulates actions; clear the queued actions if only the
                // latest expression should apply.
                PostOperationActions.Add(new Action<BulkOperation>(closure.ApplyLambdaIgnoreOnMergeMatchedAndOneNotConditionExpression));
            }
        }

        /// <summary>
        /// Gets or sets a lambda expression that defines an additional matching condition for DELETE on ignored columns.
        /// </summary>
        /// <value>A lambda expression that defines the condition.</value>
        public LambdaExpression LambdaIgnoreOnDeleteMatchedAndConditionExpression
        {
            get
            {
                // The backing member's name differs from the property, so it can be changed
                // elsewhere without queuing an action.
                return IgnoreOnDeleteMatchedAndConditionLambda;
            }
            set
            {
                var closure = new IgnoreOnDeleteMatchedAndConditionBinding();
                closure.LambdaIgnoreOnDeleteMatchedAndConditionExpression2 = value;
                IgnoreOnDeleteMatchedAndConditionLambda = closure.LambdaIgnoreOnDeleteMatchedAndConditionExpression2;
                // Queued for the operation's run; the closure keeps the value passed in this call.
                PostOperationActions.Add(new Action<BulkOperation>(closure.ApplyLambdaIgnoreOnDeleteMatchedAndConditionExpression));
            }
        }

        /// <summary>
        /// Gets or sets a lambda expression that defines an additional NOT matching condition for DELETE on ignored columns.
        /// </summary>
        /// <value>A lambda expression that defines the condition.</value>
        public LambdaExpression LambdaIgnoreOnDeleteMatchedAndOneNotConditionExpression
        {
            get
            {
                // Backed by a member whose name differs from the property, so external writes to
                // it skip the queued action.
                return IgnoreOnDeleteMatchedAndOneNotConditionLambda;
            }
            set
            {
                var closure = new IgnoreOnDeleteMatchedAndOneNotConditionBinding();
                closure.LambdaIgnoreOnDeleteMatchedAndOneNotConditionExpression2 = value;
                IgnoreOnDeleteMatchedAndOneNotConditionLambda = closure.LambdaIgnoreOnDeleteMatchedAndOneNotConditionExpression2;
                // Each set appends another action; previous actions are not removed.
                PostOperationActions.Add(new Action<BulkOperation>(closure.ApplyLambdaIgnoreOnDeleteMatchedAndOneNotConditionExpression));
            }
        }

        /// <summary>
        /// Gets or sets a lambda expression that defines an additional matching condition for SYNCHRONIZE on ignored columns.
        /// </summary>
        /// <value>A lambda expression that defines the condition.</value>
        public LambdaExpression LambdaIgnoreOnSynchronizeMatchedAndConditionExpression
        {
            get
            {
                return IgnoreOnSynchronizeMatchedAndConditionValue;
            }
            set
            {
                var closure = new IgnoreOnSynchronizeMatchedAndConditionBinding();
                closure.LambdaIgnoreOnSynchronizeMatchedAndConditionExpression2 = value;
                IgnoreOnSynchronizeMatchedAndConditionValue = closure.LambdaIgnoreOnSynchronizeMatchedAndConditionExpression2;
                // The queued action runs later with the expression captured in this closure, not
                // with whatever the property holds at that point.
                PostOperationActions.Add(new Action<BulkOperation>(closure.ApplyLambdaIgnoreOnSynchronizeMatchedAndConditionExpression));
            }
        }

        /// <summary>
        /// Gets or sets a lambda expression that defines an additional NOT matching condition for SYNCHRONIZE on ignored columns.
        /// </summary>
        /// <value>A lambda expression that defines the condition.</value>
        public LambdaExpression LambdaIgnoreOnSynchronizeMatchedAndOneNotConditionExpression
        {
            get
            {
                return IgnoreOnSynchronizeMatchedAndOneNotConditionValue;
            }
            set
            {
                var closure = new IgnoreOnSynchronizeMatchedAndOneNotConditionBinding();
                closure.LambdaIgnoreOnSynchronizeMatchedAndOneNotConditionExpression2 = value;
                IgnoreOnSynchronizeMatchedAndOneNotConditionValue = closure.LambdaIgnoreOnSynchronizeMatchedAndOneNotConditionExpression2;
                // Assigning again adds a second action rather than replacing the first.
                PostOperationActions.Add(new Action<BulkOperation>(closure.ApplyLambdaIgnoreOnSynchronizeMatchedAndOneNotConditionExpression));
            }
        }

        /// <summary>
        /// Gets or sets a lambda expression that defines the columns to coalesce on the MERGE update.
        /// </summary>
        /// <value>A lambda expression that defines the columns.</value>
        public LambdaExpression LambdaCoalesceOnMergeUpdateExpression
        {
            get
            {
                return CoalesceOnMergeUpdateValue;
            }
            set
            {
                var closure = new CoalesceOnMergeUpdateBinding();
                closure.LambdaCoalesceOnMergeUpdateExpression2 = value;
                CoalesceOnMergeUpdateValue = closure.LambdaCoalesceOnMergeUpdateExpression2;
                // The stored value and the queued action come from the same closure field, so both
                // see the same expression at assignment time.
                PostOperationActions.Add(new Action<BulkOperation>(closure.ApplyLambdaCoalesceOnMergeUpdateExpression));
            }
        }

        /// <summary>
        /// Gets or sets a lambda expression that defines the destination columns to coalesce on the MERGE update.
        /// </summary>
        /// <value>A lambda expression that defines the columns.</value>
        public LambdaExpression LambdaCoalesceDestinationOnMergeUpdateExpression
        {
            get
            {
                return CoalesceDestinationOnMergeUpdateValue;
            }
            set
            {
                var closure = new CoalesceDestinationOnMergeUpdateBinding();
                closure.LambdaCoalesceDestinationOnMergeUpdateExpression2 = value;
                CoalesceDestinationOnMergeUpdateValue = closure.LambdaCoalesceDestinationOnMergeUpdateExpression2;
                // Actions accumulate across assignments and run in the order they were added.
                PostOperationActions.Add(new Action<BulkOperation>(closure.ApplyLambdaCoalesceDestinationOnMergeUpdateExpression));
            }
        }

        /// <summary>
        /// Gets or sets a lambda expression that defines the columns to coalesce on the SYNCHRONIZE update.
        /// </summary>
        /// <value>A lambda expression that defines the columns.</value>
        public LambdaExpression LambdaCoalesceOnSynchronizeUpdateExpression
        {
            get
            {
                return CoalesceOnSynchronizeUpdateValue;
            }
            set
            {
                var closure = new CoalesceOnSynchronizeUpdateBinding();
                closure.LambdaCoalesceOnSynchronizeUpdateExpression2 = value;
                CoalesceOnSynchronizeUpdateValue = closure.LambdaCoalesceOnSynchronizeUpdateExpression2;
                // The expression is applied when the operation runs, not when this property is
                // set.
                PostOperationActions.Add(new Action<BulkOperation>(closure.ApplyLambdaCoalesceOnSynchronizeUpdateExpression));
            }
        }

        /// <summary>
        /// Gets or sets a lambda expression that defines the destination columns to coalesce on the SYNCHRONIZE update.
        /// </summary>
        /// <value>A lambda expression that defines the columns.</value>
        public LambdaExpression LambdaCoalesceDestinationOnSynchronizeUpdateExpression
        {
            get
            {
                return CoalesceDestinationOnSynchronizeUpdateValue;
            }
            set
            {
                var closure = new CoalesceDestinationOnSynchronizeUpdateBinding();
                closure.LambdaCoalesceDestinationOnSynchronizeUpdateExpression2 = value;
                CoalesceDestinationOnSynchronizeUpdateValue = closure.LambdaCoalesceDestinationOnSynchronizeUpdateExpression2;
                // Each assignment queues its own action; nothing deduplicates them.
                PostOperationActions.Add(new Action<BulkOperation>(closure.ApplyLambdaCoalesceDestinationOnSynchronizeUpdateExpression));
            }
        }

        /// <summary>
        /// Gets or sets a lambda expression that defines the columns to coalesce on UPDATE.
        /// </summary>
        /// <value>A lambda expression that defines the columns.</value>
        public LambdaExpression LambdaCoalesceOnUpdateExpression
        {
            get
            {
                return CoalesceOnUpdateValue;
            }
            set
            {
                var closure = new CoalesceOnUpdateBinding();
                closure.LambdaCoalesceOnUpdateExpression2 = value;
                CoalesceOnUpdateValue = closure.LambdaCoalesceOnUpdateExpression2;
                // Repeated sets leave earlier actions queued alongside this one.
                PostOperationActions.Add(new Action<BulkOperation>(closure.ApplyLambdaCoalesceOnUpdateExpression));
            }
        }

        /// <summary>
        /// Gets or sets a lambda expression that defines the destination columns to coalesce on UPDATE.
        /// </summary>
        /// <value>A lambda expression that defines the columns.</value>
        public LambdaExpression LambdaCoalesceDestinationOnUpdateExpression
        {
            get
            {
                return CoalesceDestinationOnUpdateValue;
            }
            set
            {
                var closure = new CoalesceDestinationOnUpdateBinding();
                closure.LambdaCoalesceDestinationOnUpdateExpression2 = value;
                CoalesceDestinationOnUpdateValue = closure.LambdaCoalesceDestinationOnUpdateExpression2;
                // The closure captures this call's value, so a later assignment does not change
                // what this action applies.
                PostOperationActions.Add(new Action<BulkOperation>(closure.ApplyLambdaCoalesceDestinationOnUpdateExpression));
            }
        }

        /// <summary>
        /// Gets or sets a lambda expression that defines the input values used on the MERGE update.
        /// </summary>
        /// <value>A lambda expression that defines the input values.</value>
        public LambdaExpression LambdaOnMergeUpdateInputExpression
        {
            get
            {
                // The backing member's name differs from the property; it can be written elsewhere
                // without an action being queued.
                return OnMergeUpdateInputLambda;
            }
            set
            {
                var closure = new LambdaOnMergeUpdateInputExpressionCapture();
                closure.LambdaOnMergeUpdateInputExpression2 = value;
                OnMergeUpdateInputLambda = closure.LambdaOnMergeUpdateInputExpression2;
                // Appends rather than replaces; assigning twice applies both expressions in order.
                PostOperationActions.Add(new Action<BulkOperation>(closure.ApplyLambdaOnMergeUpdateInputExpression));
            }
        }

        /// <summary>
        /// Gets or sets a lambda expression that defines the input values used on the MERGE insert.
        /// </summary>
        /// <value>A lambda expression that defines the input values.</value>
        public LambdaExpression LambdaOnMergeInsertInputExpression
        {
            get
            {
                // Backed by a member whose name differs from the property, so direct writes to it
                // bypass the queued action.
                return OnMergeInsertInputLambda;
            }
            set
            {
                var closure = new LambdaOnMergeInsertInputExpressionCapture();
                closure.LambdaOnMergeInsertInputExpression2 = value;
                OnMergeInsertInputLambda = closure.LambdaOnMergeInsertInputExpression2;
                // The queued action keeps this call's expression even if the property is assigned
                // again.
                PostOperationActions.Add(new Action<BulkOperation>(closure.ApplyLambdaOnMergeInsertInputExpression));
            }
        }

        /// <summary>
        /// Gets or sets a lambda expression that defines the staging table column formulas.
        /// </summary>
        /// <value>A lambda expression that defines the formulas.</value>
        public LambdaExpression LambdaColumnStagingTableFormulaExpression
        {
            get
            {
                return ColumnStagingTableFormulaLambda;
            }
            set
            {
                var closure = new ColumnStagingTableFormulaBinding();
                closure.LambdaColumnStagingTableFormulaExpression2 = value;
                // The getter returns this stored value, but the operation uses every queued
                // action, not just the latest.
                ColumnStagingTableFormulaLambda = closure.LambdaColumnStagingTableFormulaExpression2;
                // Assigning null still queues an action, which receives null when it runs.
                PostOperationActions.Add(new Action<BulkOperation>(closure.ApplyLambdaColumnStagingTableFormulaExpression));
            }
        }

        /// <summary>
        /// Gets or sets a lambda expression that defines the input values used on the SYNCHRONIZE update.
        /// </summary>
        /// <value>A lambda expression that defines the input values.</value>
        public LambdaExpression LambdaOnSynchronizeUpdateInputExpression
        {
            get
            {
                // The backing member's name differs from the property; writes to it elsewhere skip
                // the queued action.
                return OnSynchronizeUpdateInputLambda;
            }
            set
            {
                var closure = new LambdaOnSynchronizeUpdateInputExpressionCapture();
                closure.LambdaOnSynchronizeUpdateInputExpression2 = value;
                OnSynchronizeUpdateInputLambda = closure.LambdaOnSynchronizeUpdateInputExpression2;
                // Each set adds another action that runs against the operation in assignment
                // order.
                PostOperationActions.Add(new Action<BulkOperation>(closure.ApplyLambdaOnSynchronizeUpdateInputExpression));
            }
        }
    }
}
