using System;
using System.Linq.Expressions;

namespace GarbeNia
{
    public partial class BulkOperationOptions : IDisposable
    {
        #region Property

        /// <summary>
        /// Backing fields for the public properties below; each getter returns its field unchanged,
        /// so a field holds the last value assigned through its property.
        /// </summary>
        internal LambdaExpression ColumnInputLambda;

        /// <summary>
        /// Stores the condition for the getter and queues it to be applied to the BulkOperation
        /// later; the operation is not touched at assignment time.
        /// </summary>
        public LambdaExpression LambdaSynchronizeMatchedAndOneNotConditionExpression 
        { 
            get { return SynchronizeMatchedAndOneNotConditionLambda; }
            set 
            {
                // A new capture object is created on every assignment, so each queued action
                // applies the value that was current when it was queued rather than the latest
                // one.
                var capture = new LambdaSynchronizeMatchedAndOneNotConditionExpressionCapture();
                capture.LambdaSynchronizeMatchedAndOneNotConditionExpression2 = value;
                // The field is read back from the capture so the getter and the queued action hold
                // the same reference.
                SynchronizeMatchedAndOneNotConditionLambda = capture.LambdaSynchronizeMatchedAndOneNotConditionExpression2;
                // Every assignment appends another action, even for the same or a null value;
                // setting the property twice queues two applications in assignment order, and the
                // later one runs last.
                PostOperationActions.Add(new Action<BulkOperation>(capture.ApplyLambdaSynchronizeMatchedAndOneNotConditionExpression));
            }
        }

        /// <summary>
        /// Same pattern as the other condition setters: remember the value, then queue an apply
        /// action on PostOperationActions.
        /// </summary>
        public LambdaExpression LambdaIgnoreOnMergeMatchedAndConditionExpression 
        { 
            get { return IgnoreOnMergeMatchedAndConditionLambda; }
            set 
            {
                var capture = new IgnoreOnMergeMatchedAndConditionState();
                capture.LambdaIgnoreOnMergeMatchedAndConditionExpression2 = value;
                IgnoreOnMergeMatchedAndConditionLambda = capture.LambdaIgnoreOnMergeMatchedAndConditionExpression2;
                PostOperationActions.Add(new Action<BulkOperation>(capture.ApplyLambdaIgnoreOnMergeMatchedAndConditionExpression));
            }
        }

        public LambdaExpression LambdaIgnoreOnMergeMatchedAndOneNotConditionExpression 
        { 
            get { return IgnoreOnMergeMatchedAndOneNotConditionLambda; }
            set 
            {
                var capture = new IgnoreOnMergeMatchedAndOneNotConditionState();
                capture.LambdaIgnoreOnMergeMatchedAndOneNotConditionExpression2 = value;
                IgnoreOnMergeMatchedAndOneNotConditionLambda = capture.LambdaIgnoreOnMergeMatchedAndOneNotConditionExpression2;
                PostOperationActions.Add(new Action<BulkOperation>(capture.ApplyLambdaIgnoreOnMergeMatchedAndOneNotConditionExpression));
            }
        }

        public LambdaExpression LambdaIgnoreOnDeleteMatchedAndConditionExpression 
        { 
            get { return IgnoreOnDeleteMatchedAndConditionLambda; }
            set 
            {
                var capture = new IgnoreOnDeleteMatchedAndConditionState();
                capture.LambdaIgnoreOnDeleteMatchedAndConditionExpression2 = value;
                IgnoreOnDeleteMatchedAndConditionLambda = capture.LambdaIgnoreOnDeleteMatchedAndConditionExpression2;
                PostOperationActions.Add(new Action<BulkOperation>(capture.ApplyLambdaIgnoreOnDeleteMatchedAndConditionExpression));
            }
        }

        public LambdaExpression LambdaIgnoreOnDeleteMatchedAndOneNotConditionExpression 
        { 
            get { return IgnoreOnDeleteMatchedAndOneNotConditionLambda; }
            set 
            {
                var capture = new IgnoreOnDeleteMatchedAndOneNotConditionState();
                capture.LambdaIgnoreOnDeleteMatchedAndOneNotConditionExpression2 = value;
                IgnoreOnDeleteMatchedAndOneNotConditionLambda = capture.LambdaIgnoreOnDeleteMatchedAndOneNotConditionExpression2;
                PostOperationActions.Add(new Action<BulkOperation>(capture.ApplyLambdaIgnoreOnDeleteMatchedAndOneNotConditionExpression));
            }
        }

        public LambdaExpression LambdaIgnoreOnSynchronizeMatchedAndConditionExpression 
        { 
            // This getter reads BuildLambda, so the synchronize-matched ignore condition is stored
            // in a field whose name differs from the property; a rename must keep the pairing.
            get { return BuildLambda; }
            set 
            {
                var capture = new IgnoreOnSynchronizeMatchedAndConditionState();
                capture.LambdaIgnoreOnSynchronizeMatchedAndConditionExpression2 = value;
                BuildLambda = capture.LambdaIgnoreOnSynchronizeMatchedAndConditionExpression2;
                PostOperationActions.Add(new Action<BulkOperation>(capture.ApplyLambdaIgnoreOnSynchronizeMatchedAndConditionExpression));
            }
        }

        public LambdaExpression LambdaIgnoreOnSynchronizeMatchedAndOneNotConditionExpression 
        { 
            // The synchronize-matched one-not ignore condition lives in CopyLambda; reading or
            // writing CopyLambda directly bypasses the queued apply step.
            get { return CopyLambda; }
            set 
            {
                var capture = new IgnoreOnSynchronizeMatchedAndOneNotConditionState();
                capture.LambdaIgnoreOnSynchronizeMatchedAndOneNotConditionExpression2 = value;
                CopyLambda = capture.LambdaIgnoreOnSynchronizeMatchedAndOneNotConditionExpression2;
                PostOperationActions.Add(new Action<BulkOperation>(capture.ApplyLambdaIgnoreOnSynchronizeMatchedAndOneNotConditionExpression));
            }
        }

        /// <summary>
        /// Null-coalescing rule for merge updates; applied later through the queued action, not at
        /// assignment.
        /// </summary>
        public LambdaExpression LambdaCoalesceOnMergeUpdateExpression 
        { 
            get { return CoalesceOnMergeUpdateExpressionValue; }
            set 
            {
                var capture = new CoalesceOnMergeUpdateState();
                capture.LambdaCoalesceOnMergeUpdateExpression2 = value;
                CoalesceOnMergeUpdateExpressionValue = capture.LambdaCoalesceOnMergeUpdateExpression2;
                PostOperationActions.Add(new Action<BulkOperation>(capture.ApplyLambdaCoalesceOnMergeUpdateExpression));
            }
        }

        /// <summary>
        /// Destination-side counterpart of the merge-update coalesce rule, stored and queued
        /// separately so either can be set alone.
        /// </summary>
        public LambdaExpression LambdaCoalesceDestinationOnMergeUpdateExpression 
        { 
            get { return CoalesceDestinationOnMergeUpdateExpressionValue; }
            set 
            {
                var capture = new CoalesceDestinationOnMergeUpdateState();
                capture.LambdaCoalesceDestinationOnMergeUpdateExpression2 = value;
                CoalesceDestinationOnMergeUpdateExpressionValue = capture.LambdaCoalesceDestinationOnMergeUpdateExpression2;
                PostOperationActions.Add(new Action<BulkOperation>(capture.ApplyLambdaCoalesceDestinationOnMergeUpdateExpression));
            }
        }

        public LambdaExpression LambdaCoalesceOnSynchronizeUpdateExpression 
        { 
            get { return CoalesceOnSynchronizeUpdateExpressionValue; }
            set 
            {
                var capture = new CoalesceOnSynchronizeUpdateState();
                capture.LambdaCoalesceOnSynchronizeUpdateExpression2 = value;
                CoalesceOnSynchronizeUpdateExpressionValue = capture.LambdaCoalesceOnSynchronizeUpdateExpression2;
                PostOperationActions.Add(new Action<BulkOperation>(capture.ApplyLambdaCoalesceOnSynchronizeUpdateExpression));
            }
        }

        public LambdaExpression LambdaCoalesceDestinationOnSynchronizeUpdateExpression 
        { 
            get { return CoalesceDestinationOnSynchronizeUpdateExpressionValue; }
            set 
            {
                var capture = new CoalesceDestinationOnSynchronizeUpdateState();
                capture.LambdaCoalesceDestinationOnSynchronizeUpdateExpression2 = value;
                CoalesceDestinationOnSynchronizeUpdateExpressionValue = capture.LambdaCoalesceDestinationOnSynchronizeUpdateExpression2;
                PostOperationActions.Add(new Action<BulkOperation>(capture.ApplyLambdaCoalesceDestinationOnSynchronizeUpdateExpression));
            }
        }

        /// <summary>
        /// Coalesce rule for plain updates; kept apart from the merge and synchronize variants, and
        /// each is queued on its own.
        /// </summary>
        public LambdaExpression LambdaCoalesceOnUpdateExpression 
        { 
            get { return CoalesceOnUpdateExpressionValue; }
            set 
            {
                var capture = new CoalesceOnUpdateState();
                capture.LambdaCoalesceOnUpdateExpression2 = value;
                CoalesceOnUpdateExpressionValue = capture.LambdaCoalesceOnUpdateExpression2;
                PostOperationActions.Add(new Action<BulkOperation>(capture.ApplyLambdaCoalesceOnUpdateExpression));
            }
        }

        public LambdaExpression LambdaCoalesceDestinationOnUpdateExpression 
        { 
            get { return CoalesceDestinationOnUpdateExpressionValue; }
            set 
            {
                var capture = new CoalesceDestinationOnUpdateState();
                capture.LambdaCoalesceDestinationOnUpdateExpression2 = value;
                CoalesceDestinationOnUpdateExpressionValue = capture.LambdaCoalesceDestinationOnUpdateExpression2;
                PostOperationActions.Add(new Action<BulkOperation>(capture.ApplyLambdaCoalesceDestinationOnUpdateExpression));
            }
        }

        public LambdaExpression LambdaOnMergeUpdateInputExpression 
        { 
            // The merge-update input expression is stored in DecodeLambda, not in a field named
            // after the property.
            get { return DecodeLambda; }
            set 
            {
                var capture = new LambdaOnMergeUpdateInputExpressionCapture();
                capture.LambdaOnMergeUpdateInputExpression2 = value;
                DecodeLambda = capture.LambdaOnMergeUpdateInputExpression2;
                PostOperationActions.Add(new Action<BulkOperation>(capture.ApplyLambdaOnMergeUpdateInputExpression));
            }
        }

        public LambdaExpression LambdaOnMergeInsertInputExpression 
        { 
            get { return OnMergeInsertInputExpressionValue; }
            set 
            {
                var capture = new LambdaOnMergeInsertInputExpressionCapture();
                capture.LambdaOnMergeInsertInputExpression2 = value;
                OnMergeInsertInputExpressionValue = capture.LambdaOnMergeInsertInputExpression2;
                PostOperationActions.Add(new Action<BulkOperation>(capture.ApplyLambdaOnMergeInsertInputExpression));
            }
        }

        /// <summary>
        /// Formula used for the staging table column; like the others, it takes effect only when
        /// the queued action runs against the operation.
        /// </summary>
        public LambdaExpression LambdaColumnStagingTableFormulaExpression 
        { 
            get { return ColumnStagingTableFormulaExpressionValue; }
            set 
            {
                var capture = new ColumnStagingTableFormulaState();
                capture.LambdaColumnStagingTableFormulaExpression2 = value;
                ColumnStagingTableFormulaExpressionValue = capture.LambdaColumnStagingTableFormulaExpression2;
                PostOperationActions.Add(new Action<BulkOperation>(capture.ApplyLambdaColumnStagingTableFormulaExpression));
            }
        }

        public LambdaExpression LambdaOnSynchronizeUpdateInputExpression 
        { 
            // The synchronize-update input expression is stored in GuardLambda.
            get { return GuardLambda; }
            set 
            {
                var capture = new LambdaOnSynchronizeUpdateInputExpressionCapture();
                capture.LambdaOnSynchronizeUpdateInputExpression2 = value;
                GuardLambda = capture.LambdaOnSynchronizeUpdateInputExpression2;
                PostOperationActions.Add(new Action<BulkOperation>(capture.ApplyLambdaOnSynchronizeUpdateInputExpression));
            }
        }

        public LambdaExpression LambdaOnSynchronizeInsertInputExpression 
        { 
            // The synchronize-insert input expression is stored in CacheLambda.
            get { return CacheLambda; }
            set 
            {
                var capture = new LambdaOnSynchronizeInsertInputExpressionCapture();
                capture.LambdaOnSynchronizeInsertInputExpression2 = value;
                CacheLambda = capture.LambdaOnSynchronizeInsertInputExpression2;
                PostOperationActions.Add(new Action<BulkOperation>(capture.ApplyLambdaOnSynchronizeInsertInputExpression));
            }
        }

        /// <summary>
        /// Converter from a column value to the value written; typed as Func&lt;object, object&gt;,
        /// so callers box and unbox values themselves.
        /// </summary>
        public Expression<Func<object, object>> ColumnInputExpression
        {
            // The stored field is typed LambdaExpression, so this cast throws InvalidCastException
            // if the field was assigned a lambda of another delegate type directly; it returns
            // null when nothing was set.
            get { return (Expression<Func<object, object>>)ColumnInputLambda; }
            // Same store-then-queue order as the lambda properties: the field is set before the
            // apply action is added.
            set { var capture = new ColumnInputExpressionCapture();
                capture.ColumnInputExpression4 = value;
                ColumnInputLambda = capture.ColumnInputExpression4;
                PostOperationActions.Add(new Action<BulkOperation>(capture.ApplyColumnInputExpression)); }
        }

        /// <summary>
        /// Converter used on both input and output; stored in its own field and queued
        /// independently of ColumnInputExpression and ColumnOutputExpression.
        /// </summary>
        public Expression<Func<object, object>> ColumnInputOutputExpression
        {
            get { return (Expression<Func<object, object>>)ColumnInputOutputLambda; }
            set { var capture = new ColumnInputOutputExpressionCapture();
                capture.ColumnInputOutputExpression3 = value;
                ColumnInputOutputLambda = capture.ColumnInputOutputExpression3;
                PostOperationActions.Add(new Action<BulkOperation>(capture.ApplyColumnInputOutputExpression)); }
        }

        /// <summary>
        /// Converter applied to values read back from the operation; the getter cast behaves as for
        /// ColumnInputExpression.
        /// </summary>
        public Expression<Func<object, object>> ColumnOutputExpression
        {
            get { return (Expression<Func<object, object>>)ColumnOutputLambda; }
            set { var capture = new ColumnOutputExpressionCapture();
                capture.ColumnOutputExpression3 = value;
                ColumnOutputLambda = capture.ColumnOutputExpression3;
                PostOperationActions.Add(new Action<BulkOperation>(capture.ApplyColumnOutputExpression)); }
        }
        #endregion
    }
}
