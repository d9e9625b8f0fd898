using System;
using System.Linq.Expressions;

namespace GarbeNia
{
    public partial class BulkOperationOptions : IDisposable
    {
        #region Column
         
        internal LambdaExpression ColumnInputOutputLambda;
        /// <summary>
        /// Gets or sets the column input output expression using anonymous type.
        /// </summary>
        /// <value>The column input output expression.</value>
        public Expression<Func<object, object>> ColumnInputOutputExpression
        {
            // The cast is direct, so this field must hold null or an Expression<Func<object,
            // object>>. Any other lambda assigned through the internal field makes this getter
            // throw InvalidCastException. A null field returns null.
            get { return (Expression<Func<object, object>>) ColumnInputOutputLambda; }
            set
            {
                // The stored lambda is what the getter returns. It is kept separate from the
                // queued callback so reading the option back does not depend on whether the
                // callback has run yet.
                ColumnInputOutputLambda = value;
                // The lambda captures this call's value, not the field. A later set leaves this
                // callback unchanged and adds a second one, so each assignment, including null,
                // queues its own callback.
                PendingCallbacks.Add(bulk => bulk.ColumnInputOutputExpression = value);
            }
        }

        internal LambdaExpression ColumnOutputLambda;
        /// <summary>
        /// Gets or sets the column output expression using anonymous type.
        /// </summary>
        /// <value>The column output expression.</value>
        public Expression<Func<object, object>> ColumnOutputExpression
        {
            // The getter and setter form a pair: this cast holds only while writes come through
            // the setter or assign the same delegate type.
            get { return (Expression<Func<object, object>>) ColumnOutputLambda; }
            set
            {
                ColumnOutputLambda = value;
                // Every set adds an entry and nothing here removes or replaces one. Setting this
                // option repeatedly grows the queue by one each time.
                PendingCallbacks.Add(bulk => bulk.ColumnOutputExpression = value);
            }
        }

        internal LambdaExpression ColumnPrimaryKeyLambda;
        /// <summary>
        /// Gets or sets the column primary key expression using anonymous type.
        /// </summary>
        /// <value>The column primary key expression.</value>
        public Expression<Func<object, object>> ColumnPrimaryKeyExpression
        {
            // Returns null when no key expression was set. Callers must treat null as "not
            // configured".
            get { return (Expression<Func<object, object>>) ColumnPrimaryKeyLambda; }
            set
            {
                // The field is typed LambdaExpression, so internal code can read it without
                // knowing the delegate type. The public property narrows it back by casting.
                ColumnPrimaryKeyLambda = value;
                // Because the captured value is fixed at set time, setting A and then B queues A
                // and then B. The queued assignments apply B last.
                PendingCallbacks.Add(bulk => bulk.ColumnPrimaryKeyExpression = value);
            }
        }

        internal LambdaExpression ColumnSynchronizeDeleteKeySubsetLambda;
        /// <summary>
        /// Gets or sets the column synchronize delete key subset expression using anonymous type.
        /// </summary>
        /// <value>The column synchronize delete key subset expression.</value>
        public Expression<Func<object, object>> ColumnSynchronizeDeleteKeySubsetExpression
        {
            // The same cast rule applies: a non-matching lambda stored in the internal field fails
            // here, not when it is stored.
            get { return (Expression<Func<object, object>>) ColumnSynchronizeDeleteKeySubsetLambda; }
            set
            {
                ColumnSynchronizeDeleteKeySubsetLambda = value;

                // This is queued even when value is null, so clearing the option is also forwarded
                // to the bulk operation as an explicit null assignment.
                PendingCallbacks.Add(bulk => bulk.ColumnSynchronizeDeleteKeySubsetExpression = value);
            }
        }

        internal LambdaExpression IgnoreColumnOutputLambda;
        /// <summary>
        /// Gets or sets the ignore column output expression using anonymous type.
        /// </summary>
        /// <value>The ignore column output expression.</value>
        public Expression<Func<object, object>> IgnoreColumnOutputExpression
        {
            // This getter only reflects the last value set. It does not reflect what the bulk
            // operation currently holds.
            get { return (Expression<Func<object, object>>) IgnoreColumnOutputLambda; }
            set
            {
                IgnoreColumnOutputLambda = value;
                PendingCallbacks.Add(bulk => bulk.IgnoreColumnOutputExpression = value);
            }
        }
        #endregion
         
        #region Insert / Update
        /// <summary>
        /// This is the backing store for IgnoreOnInsertExpression. The property and the queued
        /// callback both take their value from the same assignment.
        /// </summary>
        internal LambdaExpression IgnoreOnInsertLambda;
        /// <summary>
        /// Gets or sets the ignore on insert expression using anonymous type. Property value not part of insert.
        /// </summary>
        /// <value>The ignore on insert expression.</value>
        public Expression<Func<object, object>> IgnoreOnInsertExpression
        {
            get { return (Expression<Func<object, object>>) IgnoreOnInsertLambda; }
            set
            {
                IgnoreOnInsertLambda = value;
                // The public property and the callback target share a name, but the callback sets
                // the property on the bulk operation, not on this options object. It therefore
                // cannot recurse into this setter.
                PendingCallbacks.Add(bulk => bulk.IgnoreOnInsertExpression = value);
            }
        }
         
        internal LambdaExpression IgnoreOnUpdateLambda;
        /// <summary>
        /// Gets or sets the ignore on update expression using anonymous type. Property value not part of update.
        /// </summary>
        /// <value>The ignore on update expression.</value>
        public Expression<Func<object, object>> IgnoreOnUpdateExpression
        {
            get { return (Expression<Func<object, object>>) IgnoreOnUpdateLambda; }
            set
            {
                // The field is written before the callback is queued, so the getter already
                // returns the new lambda as soon as the setter returns.
                IgnoreOnUpdateLambda = value;
                PendingCallbacks.Add(bulk => bulk.IgnoreOnUpdateExpression = value);
            }
        }
         
        internal LambdaExpression IgnoreOnMergeInsertLambda;
        /// <summary>
        /// Gets or sets the ignore on merge insert expression using anonymous type. Property value not part of merge insert.
        /// </summary>
        /// <value>The ignore on merge insert expression.</value>
        public Expression<Func<object, object>> IgnoreOnMergeInsertExpression
        {
            get { return (Expression<Func<object, object>>) IgnoreOnMergeInsertLambda; }
            set
            {
                IgnoreOnMergeInsertLambda = value;
                // Merge-insert and merge-update ignores are separate options. Setting one queues
                // nothing for the other.
                PendingCallbacks.Add(bulk => bulk.IgnoreOnMergeInsertExpression = value);
            }
        }
         
        internal LambdaExpression IgnoreOnMergeUpdateLambda;
        /// <summary>
        /// Gets or sets the ignore on merge update expression using anonymous type. Property value not part of merge update.
        /// </summary>
        /// <value>The ignore on merge update expression.</value>
        public Expression<Func<object, object>> IgnoreOnMergeUpdateExpression
        {
            get { return (Expression<Func<object, object>>) IgnoreOnMergeUpdateLambda; }
            set
            {
                IgnoreOnMergeUpdateLambda = value;
                // Same pattern: one callback per assignment, holding the assigned lambda.
                PendingCallbacks.Add(bulk => bulk.IgnoreOnMergeUpdateExpression = value);
            }
        }

        internal LambdaExpression IgnoreOnSynchronizeInsertLambda;
        /// <summary>
        /// Gets or sets the ignore on synchronize insert expression using anonymous type. Property value not part of synchronize insert.
        /// </summary>
        /// <value>The ignore on synchronize insert expression.</value>
        public Expression<Func<object, object>> IgnoreOnSynchronizeInsertExpression
        {
            get { return (Expression<Func<object, object>>) IgnoreOnSynchronizeInsertLambda; }
            set
            {
                IgnoreOnSynchronizeInsertLambda = value;
                // Synchronize-insert ignores are held apart from the plain insert ignores. Setting
                // this one does not change IgnoreOnInsertExpression.
                PendingCallbacks.Add(bulk => bulk.IgnoreOnSynchronizeInsertExpression = value);
            }
        }

        internal LambdaExpression IgnoreOnSynchronizeUpdateLambda;
        /// <summary>
        /// Gets or sets the ignore on synchronize update expression using anonymous type. Property value not part of synchronize update.
        /// </summary>
        /// <value>The ignore on synchronize update expression.</value>
        public Expression<Func<object, object>> IgnoreOnSynchronizeUpdateExpression
        {
            get { return (Expression<Func<object, object>>) IgnoreOnSynchronizeUpdateLambda; }
            set
            {
                IgnoreOnSynchronizeUpdateLambda = value;
                PendingCallbacks.Add(bulk => bulk.IgnoreOnSynchronizeUpdateExpression = value);
            }
        }

        #endregion

        #region LINQ Expression (Merge / Update / Delete)
        
        /// <summary>
        /// This field's name differs from the property's name and from the field naming used
        /// elsewhere in this file. Code that accesses the fields directly must use this exact name.
        /// </summary>
        internal LambdaExpression LambdaMergeMatchedAndConditionExpressionValue;
        /// <summary>
        /// Gets or sets the merge matched and condition expression using Lambda Expression. Apply a WHERE on matched rows.
        /// </summary>
        /// <value>The merge matched and condition expression.</value>
        public Expression<Func<object, object>> MergeMatchedAndConditionExpression
        {
            get { return (Expression<Func<object, object>>) LambdaMergeMatchedAndConditionExpressionValue; }
            set
            {
                LambdaMergeMatchedAndConditionExpressionValue = value;

                // Forwards the condition applied to matched rows in a merge. Each set queues a
                // fresh forward.
                PendingCallbacks.Add(bulk => bulk.MergeMatchedAndConditionExpression = value);
            }
        }

        internal LambdaExpression LambdaMergeMatchedAndOneNotConditionExpressionValue;
        /// <summary>
        /// Gets or sets the merge matched and one not condition expression using Lambda Expression. Apply a WHERE on matched rows.
        /// </summary>
        /// <value>The merge matched and one not condition expression.</value>
        public Expression<Func<object, object>> MergeMatchedAndOneNotConditionExpression
        {
            get { return (Expression<Func<object, object>>) LambdaMergeMatchedAndOneNotConditionExpressionValue; }
            set
            {
                LambdaMergeMatchedAndOneNotConditionExpressionValue = value;

                // The "one not" condition is a separate option from the plain matched condition.
                // Both can be set, and each queues its own callback.
                PendingCallbacks.Add(bulk => bulk.MergeMatchedAndOneNotConditionExpression = value);
            }
        }

        internal LambdaExpression LambdaUpdateMatchedAndConditionExpressionValue;
        /// <summary>
        /// Gets or sets the update matched and condition expression using Lambda Expression. Apply a WHERE on matched rows.
        /// </summary>
        /// <value>The update matched and condition expression.</value>
        public Expression<Func<object, object>> UpdateMatchedAndConditionExpression
        {
            get { return (Expression<Func<object, object>>) LambdaUpdateMatchedAndConditionExpressionValue; }
            set
            {
                LambdaUpdateMatchedAndConditionExpressionValue = value;

                // Queued just like the merge variant. Setting this one does not touch
                // MergeMatchedAndConditionExpression.
                PendingCallbacks.Add(bulk => bulk.UpdateMatchedAndConditionExpression = value);
            }
        }

        internal LambdaExpression LambdaUpdateMatchedAndOneNotConditionExpressionValue;
        /// <summary>
        /// Gets or sets the update matched and one not condition expression using Lambda Expression. Apply a WHERE on matched rows.
        /// </summary>
        /// <value>The update matched and one not condition expression.</value>
        public Expression<Func<object, object>> UpdateMatchedAndOneNotConditionExpression
        {
            get { return (Expression<Func<object, object>>) LambdaUpdateMatchedAndOneNotConditionExpressionValue; }
            set
            {
                LambdaUpdateMatchedAndOneNotConditionExpressionValue = value;

                PendingCallbacks.Add(bulk => bulk.UpdateMatchedAndOneNotConditionExpression = value);
            }
        }

        /// <summary>
        /// The delete-matched options use the Lambda suffix, unlike the merge and update fields
        /// above.
        /// </summary>
        internal LambdaExpression DeleteMatchedAndConditionLambda;
        /// <summary>
        /// Gets or sets the delete matched and condition expression using Lambda Expression. Apply a WHERE on matched rows.
        /// </summary>
        /// <value>The delete matched and condition expression.</value>
        public Expression<Func<object, object>> DeleteMatchedAndConditionExpression
        {
            get { return (Expression<Func<object, object>>) DeleteMatchedAndConditionLambda; }
            set
            {
                DeleteMatchedAndConditionLambda = value;

                // The value is captured at set time. A later change to the field through internal
                // code is not seen by this callback.
                PendingCallbacks.Add(bulk => bulk.DeleteMatchedAndConditionExpression = value);
            }
        }

        internal LambdaExpression DeleteMatchedAndOneNotConditionLambda;
        /// <summary>
        /// Gets or sets the delete matched and one not condition expression using Lambda Expression. Apply a WHERE on matched rows.
        /// </summary>
        /// <value>The delete matched and one not condition expression.</value>
        public Expression<Func<object, object>> DeleteMatchedAndOneNotConditionExpression
        {
            get { return (Expression<Func<object, object>>) DeleteMatchedAndOneNotConditionLambda; }
            set
            {
                DeleteMatchedAndOneNotConditionLambda = value;

                PendingCallbacks.Add(bulk => bulk.DeleteMatchedAndOneNotConditionExpression = value);
            }
        }

        internal LambdaExpression SynchronizeMatchedAndConditionLambda;
        /// <summary>
        /// Gets or sets the synchronize matched and condition expression using Lambda Expression. Apply a WHERE on matched rows.
        /// </summary>
        /// <value>The synchronize matched and condition expression.</value>
        public Expression<Func<object, object>> SynchronizeMatchedAndConditionExpression
        {
            get { return (Expression<Func<object, object>>) SynchronizeMatchedAndConditionLambda; }
            set
            {
                SynchronizeMatchedAndConditionLambda = value;

                // This callback is queued even if the bulk operation never performs a synchronize.
                PendingCallbacks.Add(bulk => bulk.SynchronizeMatchedAndConditionExpression = value);
            }
        }

        internal LambdaExpression SynchronizeMatchedAndOneNotConditionLambda;
        /// <summary>
        /// Gets or sets the synchronize matched and one not condition expression using Lambda Expression. Apply a WHERE on matched rows.
        /// </summary>
        /// <value>The synchronize matched and one not condition expression.</value>
        public Expression<Func<object, object>> SynchronizeMatchedAndOneNotConditionExpression
        {
            get { return (Expression<Func<object, object>>) SynchronizeMatchedAndOneNotConditionLambda; }
            set
            {
                SynchronizeMatchedAndOneNotConditionLambda = value;

                // Each assignment appends a callback, so setting the same option N times queues N
                // callbacks.
                PendingCallbacks.Add(bulk => bulk.SynchronizeMatchedAndOneNotConditionExpression = value);
            }
        }

        internal LambdaExpression IgnoreOnMergeMatchedAndConditionLambda;
        /// <summary>
        /// Gets or sets the ignore on merge matched and condition expression lambda expression. Apply a WHERE on matched rows.
        /// </summary>
        /// <value>The ignore on merge matched and condition expression lambda expression.</value>
        public Expression<Func<object, object>> IgnoreOnMergeMatchedAndConditionExpression
        {
            get { return (Expression<Func<object, object>>) IgnoreOnMergeMatchedAndConditionLambda; }
            set
            {
                // This ignore condition is stored apart from MergeMatchedAndConditionExpression,
                // and each has its own callback.
                IgnoreOnMergeMatchedAndConditionLambda = value;

                PendingCallbacks.Add(bulk => bulk.IgnoreOnMergeMatchedAndConditionExpression = value);
            }
        }
        #endregion
    }
}
