/*
 * Keeps a set of lambda expressions as options and makes every assignment replayable on a target
 * operation. Each public property is backed by an internal field. Its getter returns that field.
 * Its setter stores the new value and appends a callback to BulkOperationActions; when run against
 * an operation object, that callback assigns the same value to the operation's property of the
 * same name. Reading has no side effect, but each write adds one more callback, so the list grows
 * with every assignment. The last three properties cast the stored field to
 * Expression<Func<object, object>> on read.
 */
using System;
using System.Linq.Expressions;

namespace GarbeNia
{
    public partial class BulkOperationOptions : IDisposable
    {
        #region LambdaSynchronizeMatchedAndConditionExpression

        /// <summary>
        /// Backing store read by the public getter. Code inside the assembly that writes this field
        /// directly skips BulkOperationActions, so the value is kept here but no callback is queued
        /// to pass it on to an operation.
        /// </summary>
        internal LambdaExpression SynchronizeMatchedAndCondition;

        public LambdaExpression LambdaSynchronizeMatchedAndConditionExpression
        {
            get => SynchronizeMatchedAndCondition;
            // The value is stored first and the callback queued second, so the getter shows the
            // new value at once, whether or not the queued callbacks are ever run.
            set
            {
                SynchronizeMatchedAndCondition = value;
                // The lambda captures this call's value, so each callback carries its own value.
                // Setting the property to A and then to B leaves two callbacks, one assigning A
                // and one assigning B. A null value is stored and queued like any other.
                BulkOperationActions.Add(operation => operation.LambdaSynchronizeMatchedAndConditionExpression = value);
            }
        }

        #endregion

        #region LambdaSynchronizeMatchedAndOneNotConditionExpression

        /// <summary>
        /// Same store-and-queue pattern as the pair above: this field serves reads, and the
        /// setter's callback carries the value to an operation.
        /// </summary>
        internal LambdaExpression SynchronizeMatchedAndOneNotCondition;

        public LambdaExpression LambdaSynchronizeMatchedAndOneNotConditionExpression
        {
            get => SynchronizeMatchedAndOneNotCondition;
            set
            {
                SynchronizeMatchedAndOneNotCondition = value;
                BulkOperationActions.Add(operation => operation.LambdaSynchronizeMatchedAndOneNotConditionExpression = value);
            }
        }

        #endregion

        #region LambdaIgnoreOnMergeMatchedAndConditionExpression

        internal LambdaExpression IgnoreOnMergeMatchedAndCondition;

        public LambdaExpression LambdaIgnoreOnMergeMatchedAndConditionExpression
        {
            // The getter only returns the field; it never adds to or reads BulkOperationActions.
            get => IgnoreOnMergeMatchedAndCondition;
            set
            {
                IgnoreOnMergeMatchedAndCondition = value;
                // Each write adds an entry even if the value equals the one already stored, so
                // repeated identical assignments queue duplicate callbacks.
                BulkOperationActions.Add(operation => operation.LambdaIgnoreOnMergeMatchedAndConditionExpression = value);
            }
        }

        #endregion

        #region LambdaIgnoreOnMergeMatchedAndOneNotConditionExpression

        internal LambdaExpression IgnoreOnMergeMatchedAndOneNotCondition;

        public LambdaExpression LambdaIgnoreOnMergeMatchedAndOneNotConditionExpression
        {
            get => IgnoreOnMergeMatchedAndOneNotCondition;
            set
            {
                IgnoreOnMergeMatchedAndOneNotCondition = value;
                BulkOperationActions.Add(operation => operation.LambdaIgnoreOnMergeMatchedAndOneNotConditionExpression = value);
            }
        }

        #endregion

        #region LambdaIgnoreOnDeleteMatchedAndConditionExpression

        internal LambdaExpression IgnoreOnDeleteMatchedAndCondition;

        public LambdaExpression LambdaIgnoreOnDeleteMatchedAndConditionExpression
        {
            get => IgnoreOnDeleteMatchedAndCondition;
            set
            {
                IgnoreOnDeleteMatchedAndCondition = value;
                BulkOperationActions.Add(operation => operation.LambdaIgnoreOnDeleteMatchedAndConditionExpression = value);
            }
        }

        #endregion

        #region LambdaIgnoreOnDeleteMatchedAndOneNotConditionExpression

        internal LambdaExpression IgnoreOnDeleteMatchedAndOneNotCondition;

        public LambdaExpression LambdaIgnoreOnDeleteMatchedAndOneNotConditionExpression
        {
            get => IgnoreOnDeleteMatchedAndOneNotCondition;
            set
            {
                IgnoreOnDeleteMatchedAndOneNotCondition = value;
                BulkOperationActions.Add(operation => operation.LambdaIgnoreOnDeleteMatchedAndOneNotConditionExpression = value);
            }
        }

        #endregion

        #region LambdaIgnoreOnSynchronizeMatchedAndConditionExpression

        /// <summary>
        /// As with every pair here, the field and the callback receive the same reference, so the
        /// property value and what an operation is given cannot drift apart through the setter.
        /// </summary>
        internal LambdaExpression IgnoreOnSynchronizeMatchedAndCondition;

        public LambdaExpression LambdaIgnoreOnSynchronizeMatchedAndConditionExpression
        {
            get => IgnoreOnSynchronizeMatchedAndCondition;
            set
            {
                IgnoreOnSynchronizeMatchedAndCondition = value;
                BulkOperationActions.Add(operation => operation.LambdaIgnoreOnSynchronizeMatchedAndConditionExpression = value);
            }
        }

        #endregion

        #region LambdaIgnoreOnSynchronizeMatchedAndOneNotConditionExpression

        internal LambdaExpression IgnoreOnSynchronizeMatchedAndOneNotCondition;

        public LambdaExpression LambdaIgnoreOnSynchronizeMatchedAndOneNotConditionExpression
        {
            get => IgnoreOnSynchronizeMatchedAndOneNotCondition;
            set
            {
                IgnoreOnSynchronizeMatchedAndOneNotCondition = value;
                BulkOperationActions.Add(operation => operation.LambdaIgnoreOnSynchronizeMatchedAndOneNotConditionExpression = value);
            }
        }

        #endregion

        #region LambdaCoalesceOnMergeUpdateExpression

        /// <summary>
        /// Same pattern applies to the coalesce options: the field holds the latest value and each
        /// assignment is queued for replay on an operation.
        /// </summary>
        internal LambdaExpression CoalesceOnMergeUpdate;

        public LambdaExpression LambdaCoalesceOnMergeUpdateExpression
        {
            get => CoalesceOnMergeUpdate;
            set
            {
                CoalesceOnMergeUpdate = value;
                BulkOperationActions.Add(operation => operation.LambdaCoalesceOnMergeUpdateExpression = value);
            }
        }

        #endregion

        #region LambdaCoalesceDestinationOnMergeUpdateExpression

        internal LambdaExpression CoalesceDestinationOnMergeUpdate;

        public LambdaExpression LambdaCoalesceDestinationOnMergeUpdateExpression
        {
            get => CoalesceDestinationOnMergeUpdate;
            set
            {
                CoalesceDestinationOnMergeUpdate = value;
                BulkOperationActions.Add(operation => operation.LambdaCoalesceDestinationOnMergeUpdateExpression = value);
            }
        }

        #endregion

        #region LambdaCoalesceOnSynchronizeUpdateExpression

        internal LambdaExpression CoalesceOnSynchronizeUpdate;

        public LambdaExpression LambdaCoalesceOnSynchronizeUpdateExpression
        {
            get => CoalesceOnSynchronizeUpdate;
            set
            {
                CoalesceOnSynchronizeUpdate = value;
                BulkOperationActions.Add(operation => operation.LambdaCoalesceOnSynchronizeUpdateExpression = value);
            }
        }

        #endregion

        #region LambdaCoalesceDestinationOnSynchronizeUpdateExpression

        internal LambdaExpression CoalesceDestinationOnSynchronizeUpdate;

        public LambdaExpression LambdaCoalesceDestinationOnSynchronizeUpdateExpression
        {
            get => CoalesceDestinationOnSynchronizeUpdate;
            set
            {
                CoalesceDestinationOnSynchronizeUpdate = value;
                BulkOperationActions.Add(operation => operation.LambdaCoalesceDestinationOnSynchronizeUpdateExpression = value);
            }
        }

        #endregion

        #region LambdaCoalesceOnUpdateExpression

        internal LambdaExpression CoalesceOnUpdate;

        public LambdaExpression LambdaCoalesceOnUpdateExpression
        {
            get => CoalesceOnUpdate;
            set
            {
                CoalesceOnUpdate = value;
                BulkOperationActions.Add(operation => operation.LambdaCoalesceOnUpdateExpression = value);
            }
        }

        #endregion

        #region LambdaCoalesceDestinationOnUpdateExpression

        internal LambdaExpression CoalesceDestinationOnUpdate;

        public LambdaExpression LambdaCoalesceDestinationOnUpdateExpression
        {
            get => CoalesceDestinationOnUpdate;
            set
            {
                CoalesceDestinationOnUpdate = value;
                BulkOperationActions.Add(operation => operation.LambdaCoalesceDestinationOnUpdateExpression = value);
            }
        }

        #endregion

        #region LambdaOnMergeUpdateInputExpression

        /// <summary>
        /// Field behind the merge insert and update input options, stored and queued the same way
        /// as the conditions above.
        /// </summary>
        internal LambdaExpression OnMergeUpdateInput;

        public LambdaExpression LambdaOnMergeUpdateInputExpression
        {
            get => OnMergeUpdateInput;
            set
            {
                OnMergeUpdateInput = value;
                BulkOperationActions.Add(operation => operation.LambdaOnMergeUpdateInputExpression = value);
            }
        }

        #endregion

        #region LambdaOnMergeInsertInputExpression

        internal LambdaExpression OnMergeInsertInput;

        public LambdaExpression LambdaOnMergeInsertInputExpression
        {
            get => OnMergeInsertInput;
            set
            {
                OnMergeInsertInput = value;
                BulkOperationActions.Add(operation => operation.LambdaOnMergeInsertInputExpression = value);
            }
        }

        #endregion

        #region LambdaColumnStagingTableFormulaExpression

        /// <summary>
        /// Stored and queued like every other option; the getter reads this field only and does not
        /// consult BulkOperationActions.
        /// </summary>
        internal LambdaExpression ColumnStagingTableFormula;

        public LambdaExpression LambdaColumnStagingTableFormulaExpression
        {
            get => ColumnStagingTableFormula;
            set
            {
                ColumnStagingTableFormula = value;
                BulkOperationActions.Add(operation => operation.LambdaColumnStagingTableFormulaExpression = value);
            }
        }

        #endregion

        #region LambdaOnSynchronizeUpdateInputExpression

        /// <summary>
        /// The synchronize input options repeat the merge input pair with their own fields and
        /// callbacks.
        /// </summary>
        internal LambdaExpression OnSynchronizeUpdateInput;

        public LambdaExpression LambdaOnSynchronizeUpdateInputExpression
        {
            get => OnSynchronizeUpdateInput;
            set
            {
                OnSynchronizeUpdateInput = value;
                BulkOperationActions.Add(operation => operation.LambdaOnSynchronizeUpdateInputExpression = value);
            }
        }

        #endregion

        #region LambdaOnSynchronizeInsertInputExpression

        internal LambdaExpression OnSynchronizeInsertInput;

        public LambdaExpression LambdaOnSynchronizeInsertInputExpression
        {
            get => OnSynchronizeInsertInput;
            set
            {
                OnSynchronizeInsertInput = value;
                BulkOperationActions.Add(operation => operation.LambdaOnSynchronizeInsertInputExpression = value);
            }
        }

        #endregion

        #region ColumnInputExpression

        /// <summary>
        /// Declared as the general LambdaExpression even though the public property takes only
        /// Expression&lt;Func&lt;object, object&gt;&gt;. The setter can store its value here
        /// without conversion, since that type derives from LambdaExpression.
        /// </summary>
        internal LambdaExpression ColumnInput;

        /// <summary>
        /// Unlike the properties above, this one is typed as Expression&lt;Func&lt;object,
        /// object&gt;&gt;, so callers can assign only lambdas of that exact shape through it.
        /// </summary>
        public Expression<Func<object, object>> ColumnInputExpression
        {
            // The explicit cast returns null when the field is null. It throws
            // InvalidCastException if code elsewhere in the assembly stored a LambdaExpression of
            // another delegate type directly in the field, so that field must hold null or an
            // Expression<Func<object, object>>.
            get => (Expression<Func<object, object>>)ColumnInput;
            set
            {
                ColumnInput = value;
                // The captured value already has the typed form, so the callback can assign it to
                // the operation's property of the same name without casting.
                BulkOperationActions.Add(operation => operation.ColumnInputExpression = value);
            }
        }

        #endregion

        #region ColumnInputOutputExpression

        /// <summary>
        /// Same untyped-field, typed-property arrangement as ColumnInput; the cast in the getter
        /// carries the same requirement on what the field may hold.
        /// </summary>
        internal LambdaExpression ColumnInputOutput;

        public Expression<Func<object, object>> ColumnInputOutputExpression
        {
            // Returns null for an unset field and throws InvalidCastException if the field holds a
            // lambda of any delegate type other than Func<object, object>.
            get => (Expression<Func<object, object>>)ColumnInputOutput;
            set
            {
                ColumnInputOutput = value;
                BulkOperationActions.Add(operation => operation.ColumnInputOutputExpression = value);
            }
        }

        #endregion

        #region ColumnOutputExpression

        /// <summary>
        /// Backing field for the output expression, kept apart from the input and input-output
        /// fields so that each is stored and queued on its own.
        /// </summary>
        internal LambdaExpression ColumnOutput;

        public Expression<Func<object, object>> ColumnOutputExpression
        {
            // Cast on read, as in the two properties above; a null field gives null.
            get => (Expression<Func<object, object>>)ColumnOutput;
            set
            {
                ColumnOutput = value;
                // Each assignment appends another callback, so setting this property several times
                // queues one callback per value.
                BulkOperationActions.Add(operation => operation.ColumnOutputExpression = value);
            }
        }

        #endregion
    }
}
