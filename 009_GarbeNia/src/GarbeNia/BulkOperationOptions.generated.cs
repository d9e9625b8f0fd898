/*
 * Gives typed, public access to expression-valued options, each kept in a backing member and
 * recorded for replay. Every setter stores the new expression and then appends to
 * PostOperationActions a delegate that assigns the same value to the same property on the object
 * it receives. Running those delegates in the order they were queued copies these settings onto
 * another options object. Because that replay goes through the same setters, it also records
 * matching actions in the target's own PostOperationActions. The three object-to-object properties
 * at the end expose their members through a cast rather than as plain LambdaExpression.
 */
using System;
using System.Linq.Expressions;

namespace GarbeNia
{
    public partial class BulkOperationOptions : IDisposable
    {
        #region Property

        /// <summary>
        /// Internal backing member for ColumnInputExpression. It is typed as LambdaExpression, so
        /// internal code can store a lambda of any delegate shape here, which the public getter may
        /// then fail to cast.
        /// </summary>
        internal LambdaExpression ColumnInputLambda;

        /// <summary>
        /// Getter and setter share one backing member, so a read returns the last value stored
        /// either here or by direct internal assignment.
        /// </summary>
        public LambdaExpression LambdaSynchronizeMatchedAndOneNotConditionExpression 
        { 
            get { return SynchronizeMatchedAndOneNotConditionLambda; }
            set 
            {
                SynchronizeMatchedAndOneNotConditionLambda = value;
                // The lambda captures the value passed to this call, so a replay applies that
                // value even if the property is set again later. Setting it twice queues two
                // actions; replayed in order, the second one wins.
                PostOperationActions.Add(x => x.LambdaSynchronizeMatchedAndOneNotConditionExpression = value);
            }
        }

        /// <summary>
        /// The merge, delete and synchronize ignore conditions below all follow the same
        /// store-then-record pattern. Only assignments through these properties are queued; writes
        /// straight to the backing members are not replayed.
        /// </summary>
        public LambdaExpression LambdaIgnoreOnMergeMatchedAndConditionExpression 
        { 
            get { return IgnoreOnMergeMatchedAndConditionLambda; }
            set 
            {
                IgnoreOnMergeMatchedAndConditionLambda = value;
                PostOperationActions.Add(x => x.LambdaIgnoreOnMergeMatchedAndConditionExpression = value);
            }
        }

        public LambdaExpression LambdaIgnoreOnMergeMatchedAndOneNotConditionExpression 
        { 
            get { return IgnoreOnMergeMatchedAndOneNotConditionLambda; }
            set 
            {
                IgnoreOnMergeMatchedAndOneNotConditionLambda = value;
                PostOperationActions.Add(x => x.LambdaIgnoreOnMergeMatchedAndOneNotConditionExpression = value);
            }
        }

        /// <summary>
        /// Assigning null is recorded like any other value, so a replay will also clear the
        /// target's condition.
        /// </summary>
        public LambdaExpression LambdaIgnoreOnDeleteMatchedAndConditionExpression 
        { 
            get { return IgnoreOnDeleteMatchedAndConditionLambda; }
            set 
            {
                IgnoreOnDeleteMatchedAndConditionLambda = value;
                PostOperationActions.Add(x => x.LambdaIgnoreOnDeleteMatchedAndConditionExpression = value);
            }
        }

        public LambdaExpression LambdaIgnoreOnDeleteMatchedAndOneNotConditionExpression 
        { 
            get { return IgnoreOnDeleteMatchedAndOneNotConditionLambda; }
            set 
            {
                IgnoreOnDeleteMatchedAndOneNotConditionLambda = value;
                PostOperationActions.Add(x => x.LambdaIgnoreOnDeleteMatchedAndOneNotConditionExpression = value);
            }
        }

        public LambdaExpression LambdaIgnoreOnSynchronizeMatchedAndConditionExpression 
        { 
            // This getter reads IgnoreOnSynchronizeMatchedAndConditionLambda, where the synchronize-matched ignore condition is stored.
            get { return IgnoreOnSynchronizeMatchedAndConditionLambda; }
            set 
            {
                IgnoreOnSynchronizeMatchedAndConditionLambda = value;
                PostOperationActions.Add(x => x.LambdaIgnoreOnSynchronizeMatchedAndConditionExpression = value);
            }
        }

        public LambdaExpression LambdaIgnoreOnSynchronizeMatchedAndOneNotConditionExpression 
        { 
            // The synchronize-matched one-not ignore condition lives in IgnoreOnSynchronizeMatchedAndOneNotConditionLambda; reading or
            // writing IgnoreOnSynchronizeMatchedAndOneNotConditionLambda directly bypasses the queued apply step.
            get { return IgnoreOnSynchronizeMatchedAndOneNotConditionLambda; }
            set 
            {
                IgnoreOnSynchronizeMatchedAndOneNotConditionLambda = value;
                PostOperationActions.Add(x => x.LambdaIgnoreOnSynchronizeMatchedAndOneNotConditionExpression = value);
            }
        }

        /// <summary>
        /// The coalesce pairs for merge, synchronize and plain update each keep the source and
        /// destination expressions in separate backing members. Setting one does not change or
        /// queue the other.
        /// </summary>
        public LambdaExpression LambdaCoalesceOnMergeUpdateExpression 
        { 
            get { return CoalesceOnMergeUpdateExpressionValue; }
            set 
            {
                CoalesceOnMergeUpdateExpressionValue = value;
                PostOperationActions.Add(x => x.LambdaCoalesceOnMergeUpdateExpression = value);
            }
        }

        public LambdaExpression LambdaCoalesceDestinationOnMergeUpdateExpression 
        { 
            get { return CoalesceDestinationOnMergeUpdateExpressionValue; }
            set 
            {
                CoalesceDestinationOnMergeUpdateExpressionValue = value;
                PostOperationActions.Add(x => x.LambdaCoalesceDestinationOnMergeUpdateExpression = value);
            }
        }

        public LambdaExpression LambdaCoalesceOnSynchronizeUpdateExpression 
        { 
            get { return CoalesceOnSynchronizeUpdateExpressionValue; }
            set 
            {
                CoalesceOnSynchronizeUpdateExpressionValue = value;
                PostOperationActions.Add(x => x.LambdaCoalesceOnSynchronizeUpdateExpression = value);
            }
        }

        public LambdaExpression LambdaCoalesceDestinationOnSynchronizeUpdateExpression 
        { 
            get { return CoalesceDestinationOnSynchronizeUpdateExpressionValue; }
            set 
            {
                CoalesceDestinationOnSynchronizeUpdateExpressionValue = value;
                PostOperationActions.Add(x => x.LambdaCoalesceDestinationOnSynchronizeUpdateExpression = value);
            }
        }

        public LambdaExpression LambdaCoalesceOnUpdateExpression 
        { 
            get { return CoalesceOnUpdateExpressionValue; }
            set 
            {
                CoalesceOnUpdateExpressionValue = value;
                PostOperationActions.Add(x => x.LambdaCoalesceOnUpdateExpression = value);
            }
        }

        public LambdaExpression LambdaCoalesceDestinationOnUpdateExpression 
        { 
            get { return CoalesceDestinationOnUpdateExpressionValue; }
            set 
            {
                CoalesceDestinationOnUpdateExpressionValue = value;
                PostOperationActions.Add(x => x.LambdaCoalesceDestinationOnUpdateExpression = value);
            }
        }

        /// <summary>
        /// Unlike the insert and formula inputs, which use members ending in ExpressionValue, this
        /// one uses a member ending in Lambda. The recorded action still targets the public
        /// property name.
        /// </summary>
        public LambdaExpression LambdaOnMergeUpdateInputExpression 
        { 
            // The merge-update input expression is stored in OnMergeUpdateInputLambda.
            get { return OnMergeUpdateInputLambda; }
            set 
            {
                OnMergeUpdateInputLambda = value;
                PostOperationActions.Add(x => x.LambdaOnMergeUpdateInputExpression = value);
            }
        }

        public LambdaExpression LambdaOnMergeInsertInputExpression 
        { 
            get { return OnMergeInsertInputExpressionValue; }
            set 
            {
                OnMergeInsertInputExpressionValue = value;
                PostOperationActions.Add(x => x.LambdaOnMergeInsertInputExpression = value);
            }
        }

        /// <summary>
        /// The staging-table formula is queued like the others. Replay order across different
        /// properties follows the order of assignment.
        /// </summary>
        public LambdaExpression LambdaColumnStagingTableFormulaExpression 
        { 
            get { return ColumnStagingTableFormulaExpressionValue; }
            set 
            {
                ColumnStagingTableFormulaExpressionValue = value;
                PostOperationActions.Add(x => x.LambdaColumnStagingTableFormulaExpression = value);
            }
        }

        public LambdaExpression LambdaOnSynchronizeUpdateInputExpression 
        { 
            // The synchronize-update input expression is stored in OnSynchronizeUpdateInputLambda.
            get { return OnSynchronizeUpdateInputLambda; }
            set 
            {
                OnSynchronizeUpdateInputLambda = value;
                PostOperationActions.Add(x => x.LambdaOnSynchronizeUpdateInputExpression = value);
            }
        }

        public LambdaExpression LambdaOnSynchronizeInsertInputExpression 
        { 
            // The synchronize-insert input expression is stored in OnSynchronizeInsertInputLambda.
            get { return OnSynchronizeInsertInputLambda; }
            set 
            {
                OnSynchronizeInsertInputLambda = value;
                PostOperationActions.Add(x => x.LambdaOnSynchronizeInsertInputExpression = value);
            }
        }

        /// <summary>
        /// Same store-then-record behaviour, but typed as a lambda from object to object over the
        /// shared LambdaExpression member.
        /// </summary>
        public Expression<Func<object, object>> ColumnInputExpression
        {
            // Null passes through the cast as null. A LambdaExpression of any other delegate type
            // stored in ColumnInputLambda makes this getter throw InvalidCastException.
            get { return (Expression<Func<object, object>>)ColumnInputLambda; }
            set { ColumnInputLambda = value;
                // A replay assigns through this typed property, so the value lands in the target's
                // ColumnInputLambda and queues one more action there.
                PostOperationActions.Add(x => x.ColumnInputExpression = value); }
        }

        public Expression<Func<object, object>> ColumnInputOutputExpression
        {
            // ColumnInputOutputLambda has the same cast constraint: only a lambda of object to
            // object, or null, reads back without an exception.
            get { return (Expression<Func<object, object>>)ColumnInputOutputLambda; }
            set { ColumnInputOutputLambda = value;
                PostOperationActions.Add(x => x.ColumnInputOutputExpression = value); }
        }

        public Expression<Func<object, object>> ColumnOutputExpression
        {
            // Reading ColumnOutputExpression fails in the same way if ColumnOutputLambda holds a
            // lambda of a different delegate type.
            get { return (Expression<Func<object, object>>)ColumnOutputLambda; }
            set { ColumnOutputLambda = value;
                // Each assignment adds one entry, so PostOperationActions grows with every set of
                // any property in this file.
                PostOperationActions.Add(x => x.ColumnOutputExpression = value); }
        }
        #endregion
    }
}
