using Z.EntityFramework.Extensions;
using System;
using System.Linq.Expressions;

namespace GarbeNia

{
    /// <summary>Used to configure how bulk operation works.</summary>
    public partial class BulkOperationOptions : IDisposable
    {
        /// <summary>Gets or sets the lambda on synchronize insert input expression.</summary>
        /// <value>The lambda on synchronize insert input expression.</value>
        public LambdaExpression LambdaOnSynchronizeInsertInputExpression
        {
            // The getter returns whatever the setter last stored in OnSynchronizeInsertInputLambda. The
            // queued actions are separate from this, so reading the property tells you nothing
            // about how many actions are waiting.
            get { return OnSynchronizeInsertInputLambda; }
            set
            {
                // A new capture object is made on every set. Each queued action therefore keeps
                // the value it was given, and a later set cannot change what an earlier queued
                // action applies.
                var capture = new LambdaOnSynchronizeInsertInputExpressionCapture();
                capture.LambdaOnSynchronizeInsertInputExpression2 = value;
                // Actions are only ever added here, never replaced or removed. Setting the
                // property twice queues two actions, and both run in the order they were added.
                // Setting null still queues an action that carries null.
                PostOperationActions.Add(capture.ApplyLambdaOnSynchronizeInsertInputExpression);
                // The field is written after the action is queued. If Add throws, the getter keeps
                // returning the previous value.
                OnSynchronizeInsertInputLambda = value;
            }
        }

        /// <summary>Gets or sets the column input.</summary>
        /// <value>The column input.</value>
        public Expression<Func<object, object>> ColumnInputExpression
        {
            // A cast of null yields null, so an unset property reads as null. If the field holds a
            // lambda of some other delegate type, this cast throws InvalidCastException.
            get { return (Expression<Func<object, object>>)ColumnInputLambda; }
            set
            {
                // This follows the same pattern as every setter in this class: snapshot the value,
                // queue its apply action, then store it so the getter can return it.
                var capture = new ColumnInputExpressionCapture();
                capture.ColumnInputExpression4 = value;
                // Assigning the same expression again does not deduplicate. It adds a second
                // action with the same value.
                PostOperationActions.Add(capture.ApplyColumnInputExpression);
                ColumnInputLambda = value;
            }
        }

        /// <summary>Gets or sets the column input output.</summary>
        /// <value>The column input output.</value>
        public Expression<Func<object, object>> ColumnInputOutputExpression
        {
            get { return (Expression<Func<object, object>>)ColumnInputOutputLambda; }
            set
            {
                // Each setter has its own capture type. Input/output columns are queued
                // independently of ColumnInputExpression and ColumnOutputExpression, so setting
                // several of them queues one action per set.
                var capture = new ColumnInputOutputExpressionCapture();
                capture.ColumnInputOutputExpression3 = value;
                PostOperationActions.Add(capture.ApplyColumnInputOutputExpression);
                ColumnInputOutputLambda = value;
            }
        }

        /// <summary>Gets or sets the column output.</summary>
        /// <value>The column output.</value>
        public Expression<Func<object, object>> ColumnOutputExpression
        {
            get { return (Expression<Func<object, object>>)ColumnOutputLambda; }
            set
            {
                // Output columns are queued independently of input columns, so setting both queues
                // two actions.
                var capture = new ColumnOutputExpressionCapture();
                capture.ColumnOutputExpression3 = value;
                PostOperationActions.Add(capture.ApplyColumnOutputExpression);
                ColumnOutputLambda = value;
            }
        }

        /// <summary>Gets or sets the column primary key.</summary>
        /// <value>The column primary key.</value>
        public Expression<Func<object, object>> ColumnPrimaryKeyExpression
        {
            get { return (Expression<Func<object, object>>)ColumnPrimaryKeyLambda; }
            set
            {
                // The primary key choice is applied only when its queued action runs, not at the
                // moment of assignment.
                var capture = new ColumnPrimaryKeyExpressionCapture();
                capture.ColumnPrimaryKeyExpression3 = value;
                PostOperationActions.Add(capture.ApplyColumnPrimaryKeyExpression);
                ColumnPrimaryKeyLambda = value;
            }
        }

        /// <summary>Gets or sets the synchronize delete key subset.</summary>
        /// <value>The synchronize delete key subset.</value>
        public Expression<Func<object, object>> ColumnSynchronizeDeleteKeySubsetExpression
        {
            get { return (Expression<Func<object, object>>)ColumnSynchronizeDeleteKeySubsetLambda; }
            set
            {
                // The synchronize delete key subset is kept apart from the primary key and queued
                // as its own action.
                var capture = new ColumnSynchronizeDeleteKeySubsetExpressionCapture();
                capture.ColumnSynchronizeDeleteKeySubsetExpression3 = value;
                PostOperationActions.Add(capture.ApplyColumnSynchronizeDeleteKeySubsetExpression);
                ColumnSynchronizeDeleteKeySubsetLambda = value;
            }
        }

        /// <summary>Gets or sets the ignore column output.</summary>
        /// <value>The ignore column output.</value>
        public Expression<Func<object, object>> IgnoreColumnOutputExpression
        {
            // The getter returns what the setter stored in IgnoreColumnOutputLambda. Keep the
            // getter and setter on the same field, or a read after a write returns a different
            // value.
            get { return (Expression<Func<object, object>>)IgnoreColumnOutputLambda; }
            set
            {
                var capture = new IgnoreColumnOutputExpressionCapture();
                capture.IgnoreColumnOutputExpression3 = value;
                PostOperationActions.Add(capture.ApplyIgnoreColumnOutputExpression);
                IgnoreColumnOutputLambda = value;
            }
        }

        /// <summary>Gets or sets the ignore on insert.</summary>
        /// <value>The ignore on insert.</value>
        public Expression<Func<object, object>> IgnoreOnInsertExpression
        {
            get { return (Expression<Func<object, object>>)IgnoreOnInsertLambda; }
            set
            {
                // The ignore settings for insert, update, merge insert, merge update, synchronize
                // insert and synchronize update each queue their own action. Setting one does not
                // affect the others.
                var capture = new IgnoreOnInsertExpressionCapture();
                capture.IgnoreOnInsertExpression3 = value;
                PostOperationActions.Add(capture.ApplyIgnoreOnInsertExpression);
                IgnoreOnInsertLambda = value;
            }
        }

        /// <summary>Gets or sets the ignore on update.</summary>
        /// <value>The ignore on update.</value>
        public Expression<Func<object, object>> IgnoreOnUpdateExpression
        {
            get { return (Expression<Func<object, object>>)IgnoreOnUpdateLambda; }
            set
            {
                var capture = new IgnoreOnUpdateExpressionCapture();
                capture.IgnoreOnUpdateExpression3 = value;
                PostOperationActions.Add(capture.ApplyIgnoreOnUpdateExpression);
                IgnoreOnUpdateLambda = value;
            }
        }

        /// <summary>Gets or sets the ignore on merge insert.</summary>
        /// <value>The ignore on merge insert.</value>
        public Expression<Func<object, object>> IgnoreOnMergeInsertExpression
        {
            get { return (Expression<Func<object, object>>)IgnoreOnMergeInsertLambda; }
            set
            {
                var capture = new IgnoreOnMergeInsertExpressionCapture();
                capture.IgnoreOnMergeInsertExpression3 = value;
                PostOperationActions.Add(capture.ApplyIgnoreOnMergeInsertExpression);
                IgnoreOnMergeInsertLambda = value;
            }
        }

        /// <summary>Gets or sets the ignore on merge update.</summary>
        /// <value>The ignore on merge update.</value>
        public Expression<Func<object, object>> IgnoreOnMergeUpdateExpression
        {
            get { return (Expression<Func<object, object>>)IgnoreOnMergeUpdateLambda; }
            set
            {
                var capture = new IgnoreOnMergeUpdateExpressionCapture();
                capture.IgnoreOnMergeUpdateExpression3 = value;
                PostOperationActions.Add(capture.ApplyIgnoreOnMergeUpdateExpression);
                IgnoreOnMergeUpdateLambda = value;
            }
        }

        /// <summary>Gets or sets the ignore on synchronize insert.</summary>
        /// <value>The ignore on synchronize insert.</value>
        public Expression<Func<object, object>> IgnoreOnSynchronizeInsertExpression
        {
            get { return (Expression<Func<object, object>>)IgnoreOnSynchronizeInsertLambda; }
            set
            {
                var capture = new IgnoreOnSynchronizeInsertExpressionCapture();
                capture.IgnoreOnSynchronizeInsertExpression3 = value;
                PostOperationActions.Add(capture.ApplyIgnoreOnSynchronizeInsertExpression);
                IgnoreOnSynchronizeInsertLambda = value;
            }
        }

        /// <summary>Gets or sets the ignore on synchronize update.</summary>
        /// <value>The ignore on synchronize update.</value>
        public Expression<Func<object, object>> IgnoreOnSynchronizeUpdateExpression
        {
            get { return (Expression<Func<object, object>>)IgnoreOnSynchronizeUpdateLambda; }
            set
            {
                var capture = new IgnoreOnSynchronizeUpdateExpressionCapture();
                capture.IgnoreOnSynchronizeUpdateExpression3 = value;
                PostOperationActions.Add(capture.ApplyIgnoreOnSynchronizeUpdateExpression);
                IgnoreOnSynchronizeUpdateLambda = value;
            }
        }

        /// <summary>Gets or sets the merge matched and predicate expression.</summary>
        /// <value>The merge matched and predicate expression.</value>
        public Expression<Func<object, object>> MergeMatchedAndConditionExpression
        {
            get { return (Expression<Func<object, object>>)MergeMatchedAndConditionLambda; }
            set
            {
                // The "And" and "OneNot" variants are independent properties. Setting both queues
                // two separate actions.
                var capture = new MergeMatchedAndConditionExpressionCapture();
                capture.MergeMatchedAndConditionExpression3 = value;
                PostOperationActions.Add(capture.ApplyMergeMatchedAndConditionExpression);
                MergeMatchedAndConditionLambda = value;
            }
        }

        /// <summary>Gets or sets the merge matched and not predicate expression.</summary>
        /// <value>The merge matched and not predicate expression.</value>
        public Expression<Func<object, object>> MergeMatchedAndOneNotConditionExpression
        {
            get { return (Expression<Func<object, object>>)MergeMatchedAndOneNotConditionLambda; }
            set
            {
                var capture = new MergeMatchedAndOneNotConditionExpressionCapture();
                capture.MergeMatchedAndOneNotConditionExpression3 = value;
                PostOperationActions.Add(capture.ApplyMergeMatchedAndOneNotConditionExpression);
                MergeMatchedAndOneNotConditionLambda = value;
            }
        }

        /// <summary>Gets or set the update matched and odd predicate expression.</summary>
        /// <value>The update matched and odd predicate expression.</value>
        public Expression<Func<object, object>> UpdateMatchedAndConditionExpression
        {
            // The getter returns what the setter stored in UpdateMatchedAndConditionLambda. Keep the
            // getter and setter on the same field, or a read after a write returns a different
            // value.
            get { return (Expression<Func<object, object>>)UpdateMatchedAndConditionLambda; }
            set
            {
                // The update condition is queued like all the others. Its value is fixed at the
                // moment of this set.
                var capture = new UpdateMatchedAndConditionExpressionCapture();
                capture.UpdateMatchedAndConditionExpression3 = value;
                PostOperationActions.Add(capture.ApplyUpdateMatchedAndConditionExpression);
                UpdateMatchedAndConditionLambda = value;
            }
        }

        /// <summary>Gets or set the update matched and odd not predicate expression.</summary>
        /// <value>The update matched and odd not predicate expression.</value>
        public Expression<Func<object, object>> UpdateMatchedAndOneNotConditionExpression
        {
            get { return (Expression<Func<object, object>>)UpdateMatchedAndOneNotConditionLambda; }
            set
            {
                var capture = new UpdateMatchedAndOneNotConditionExpressionCapture();
                capture.UpdateMatchedAndOneNotConditionExpression3 = value;
                PostOperationActions.Add(capture.ApplyUpdateMatchedAndOneNotConditionExpression);
                UpdateMatchedAndOneNotConditionLambda = value;
            }
        }

        /// <summary>Gets or set the delete matched and odd predicate expression.</summary>
        /// <value>The delete matched and odd predicate expression.</value>
        public Expression<Func<object, object>> DeleteMatchedAndConditionExpression
        {
            get { return (Expression<Func<object, object>>)DeleteMatchedAndConditionLambda; }
            set
            {
                // The delete matched condition is snapshotted here. Later changes to the property
                // leave this queued action unchanged.
                var capture = new DeleteMatchedAndConditionExpressionCapture();
                capture.DeleteMatchedAndConditionExpression3 = value;
                PostOperationActions.Add(capture.ApplyDeleteMatchedAndConditionExpression);
                DeleteMatchedAndConditionLambda = value;
            }
        }

        /// <summary>Gets or set the delete matched and odd not predicate expression.</summary>
        /// <value>The delete matched and odd not predicate expression.</value>
        public Expression<Func<object, object>> DeleteMatchedAndOneNotConditionExpression
        {
            get { return (Expression<Func<object, object>>)DeleteMatchedAndOneNotConditionLambda; }
            set
            {
                // This is the last option in the class. Like the rest, it adds one queued action
                // per assignment, including assignments of null.
                var capture = new DeleteMatchedAndOneNotConditionExpressionCapture();
                capture.DeleteMatchedAndOneNotConditionExpression3 = value;
                PostOperationActions.Add(capture.ApplyDeleteMatchedAndOneNotConditionExpression);
                DeleteMatchedAndOneNotConditionLambda = value;
            }
        }
    }
}
