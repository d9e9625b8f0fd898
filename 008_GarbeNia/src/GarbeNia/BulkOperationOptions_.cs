/*
 * Holds optional lambda expressions for a bulk operation and records every assignment so it can be
 * replayed later. Each value lives in an internal LambdaExpression field that other code in the
 * assembly can read directly. The matching public property wraps that field: its getter returns
 * the field, and its setter first appends a callback to PendingCallbacks that repeats the same
 * assignment on a target object, then stores the value. The recorded callbacks form an ordered log
 * of property writes, so replaying them in order leaves each property holding the last value
 * written to it.
 */
using System;
using System.Linq.Expressions;

namespace GarbeNia
{
    /// <summary>
    /// Represents all options available to perform a bulk operation.
    /// </summary>
    public partial class BulkOperationOptions : IDisposable
    {
        /// <summary>
        /// Backing store for ColumnInputExpression. It is typed as LambdaExpression like the other
        /// fields, and the public getter casts it back to its typed form. Writing any of these
        /// fields directly skips PendingCallbacks, so such a write is not part of the replay log.
        /// </summary>
        internal LambdaExpression ColumnInputLambda;
        /// <summary>
        /// Condition fields come in pairs for each operation kind (synchronize, and ignore on
        /// merge, delete or synchronize): one named AndCondition and one named AndOneNotCondition.
        /// Each is wrapped by the public property with the same stem, prefixed with Lambda and
        /// suffixed with Expression.
        /// </summary>
        internal LambdaExpression SynchronizeMatchedAndConditionLambda;
        internal LambdaExpression SynchronizeMatchedAndOneNotConditionLambda;
        internal LambdaExpression IgnoreOnMergeMatchedAndConditionLambda;
        internal LambdaExpression IgnoreOnMergeMatchedAndOneNotConditionLambda;
        internal LambdaExpression IgnoreOnDeleteMatchedAndConditionLambda;
        internal LambdaExpression IgnoreOnDeleteMatchedAndOneNotConditionLambda;
        internal LambdaExpression IgnoreOnSynchronizeMatchedAndConditionLambda;

        /// <summary>
        /// Closes the pairs of condition fields. Every field here starts as null until its property
        /// is set.
        /// </summary>
        internal LambdaExpression IgnoreOnSynchronizeMatchedAndOneNotConditionLambda;
        /// <summary>
        /// Coalesce fields are also paired for merge update, synchronize update and plain update:
        /// one plain and one with Destination in its name. Each pair member has its own property
        /// and its own log entries.
        /// </summary>
        internal LambdaExpression CoalesceOnMergeUpdateLambda;
        internal LambdaExpression CoalesceDestinationOnMergeUpdateLambda;
        internal LambdaExpression CoalesceOnSynchronizeUpdateLambda;
        internal LambdaExpression CoalesceDestinationOnSynchronizeUpdateLambda;
        internal LambdaExpression CoalesceOnUpdateLambda;
        internal LambdaExpression CoalesceDestinationOnUpdateLambda;
        /// <summary>
        /// Input lambdas for the insert and update parts of merge and synchronize. Each is kept
        /// apart, so setting one leaves the others unchanged.
        /// </summary>
        internal LambdaExpression OnMergeUpdateInputLambda;
        internal LambdaExpression OnMergeInsertInputLambda;

        internal LambdaExpression OnSynchronizeUpdateInputLambda;

        internal LambdaExpression OnSynchronizeInsertInputLambda;

        /// <summary>
        /// Formula lambda for the staging table column. It is stored and logged the same way as the
        /// other fields.
        /// </summary>
        internal LambdaExpression ColumnStagingTableFormulaLambda;

        /// <summary>
        /// The getter is a plain field read with no conversion or default. It returns null until a
        /// value has been set through the setter or the field has been written directly.
        /// </summary>
        public System.Linq.Expressions.LambdaExpression LambdaSynchronizeMatchedAndConditionExpression
        {
            get { return SynchronizeMatchedAndConditionLambda; }
            set
            {
                // The callback is added before the field is written, so if Add throws, the field
                // keeps its old value. The closure captures this call's value, so later sets do
                // not change it. For example, setting A and then B logs two callbacks that apply A
                // and then B, which leaves B.
                this.PendingCallbacks.Add(t => t.LambdaSynchronizeMatchedAndConditionExpression = value);
                // Null is stored and logged like any other value, because the setter performs no
                // check.
                this.SynchronizeMatchedAndConditionLambda = value;
            }
        }

        public System.Linq.Expressions.LambdaExpression LambdaSynchronizeMatchedAndOneNotConditionExpression
        {
            get { return SynchronizeMatchedAndOneNotConditionLambda; }
            set
            {
                // Setting the same value twice still logs two callbacks, because entries are
                // appended and never merged or removed.
                this.PendingCallbacks.Add(t => t.LambdaSynchronizeMatchedAndOneNotConditionExpression = value);
                this.SynchronizeMatchedAndOneNotConditionLambda = value;
            }
        }

        public System.Linq.Expressions.LambdaExpression LambdaIgnoreOnMergeMatchedAndConditionExpression
        {
            get { return IgnoreOnMergeMatchedAndConditionLambda; }
            set
            {
                this.PendingCallbacks.Add(t => t.LambdaIgnoreOnMergeMatchedAndConditionExpression = value);
                this.IgnoreOnMergeMatchedAndConditionLambda = value;
            }
        }

        public System.Linq.Expressions.LambdaExpression LambdaIgnoreOnMergeMatchedAndOneNotConditionExpression
        {
            get { return IgnoreOnMergeMatchedAndOneNotConditionLambda; }
            set
            {
                // Each log entry assigns through the target's property and not its field, so the
                // target's own setter logic runs during replay.
                this.PendingCallbacks.Add(t => t.LambdaIgnoreOnMergeMatchedAndOneNotConditionExpression = value);
                this.IgnoreOnMergeMatchedAndOneNotConditionLambda = value;
            }
        }

        public System.Linq.Expressions.LambdaExpression LambdaIgnoreOnDeleteMatchedAndConditionExpression
        {
            get { return IgnoreOnDeleteMatchedAndConditionLambda; }
            set
            {
                this.PendingCallbacks.Add(t => t.LambdaIgnoreOnDeleteMatchedAndConditionExpression = value);
                this.IgnoreOnDeleteMatchedAndConditionLambda = value;
            }
        }

        public System.Linq.Expressions.LambdaExpression LambdaIgnoreOnDeleteMatchedAndOneNotConditionExpression
        {
            get { return IgnoreOnDeleteMatchedAndOneNotConditionLambda; }
            set
            {
                this.PendingCallbacks.Add(t => t.LambdaIgnoreOnDeleteMatchedAndOneNotConditionExpression = value);
                this.IgnoreOnDeleteMatchedAndOneNotConditionLambda = value;
            }
        }

        public System.Linq.Expressions.LambdaExpression LambdaIgnoreOnSynchronizeMatchedAndConditionExpression
        {
            get { return IgnoreOnSynchronizeMatchedAndConditionLambda; }
            set
            {
                // The ignore-on-synchronize pair follows the same log-then-store order as every
                // setter in this class.
                this.PendingCallbacks.Add(t => t.LambdaIgnoreOnSynchronizeMatchedAndConditionExpression = value);
                this.IgnoreOnSynchronizeMatchedAndConditionLambda = value;
            }
        }

        public System.Linq.Expressions.LambdaExpression LambdaIgnoreOnSynchronizeMatchedAndOneNotConditionExpression
        {
            get { return IgnoreOnSynchronizeMatchedAndOneNotConditionLambda; }
            set
            {
                this.PendingCallbacks.Add(t => t.LambdaIgnoreOnSynchronizeMatchedAndOneNotConditionExpression = value);
                this.IgnoreOnSynchronizeMatchedAndOneNotConditionLambda = value;
            }
        }

        public System.Linq.Expressions.LambdaExpression LambdaCoalesceOnMergeUpdateExpression
        {
            get { return CoalesceOnMergeUpdateLambda; }
            set
            {
                // Coalesce settings are recorded one by one. Replaying the log therefore restores
                // the plain and the Destination variant independently.
                this.PendingCallbacks.Add(t => t.LambdaCoalesceOnMergeUpdateExpression = value);
                this.CoalesceOnMergeUpdateLambda = value;
            }
        }

        public System.Linq.Expressions.LambdaExpression LambdaCoalesceDestinationOnMergeUpdateExpression
        {
            get { return CoalesceDestinationOnMergeUpdateLambda; }
            set
            {
                this.PendingCallbacks.Add(t => t.LambdaCoalesceDestinationOnMergeUpdateExpression = value);
                this.CoalesceDestinationOnMergeUpdateLambda = value;
            }
        }

        public System.Linq.Expressions.LambdaExpression LambdaCoalesceOnSynchronizeUpdateExpression
        {
            get { return CoalesceOnSynchronizeUpdateLambda; }
            set
            {
                this.PendingCallbacks.Add(t => t.LambdaCoalesceOnSynchronizeUpdateExpression = value);
                this.CoalesceOnSynchronizeUpdateLambda = value;
            }
        }

        public System.Linq.Expressions.LambdaExpression LambdaCoalesceDestinationOnSynchronizeUpdateExpression
        {
            get { return CoalesceDestinationOnSynchronizeUpdateLambda; }
            set
            {
                this.PendingCallbacks.Add(t => t.LambdaCoalesceDestinationOnSynchronizeUpdateExpression = value);
                this.CoalesceDestinationOnSynchronizeUpdateLambda = value;
            }
        }

        public System.Linq.Expressions.LambdaExpression LambdaCoalesceOnUpdateExpression
        {
            get { return CoalesceOnUpdateLambda; }
            set
            {
                // This applies to plain updates, separate from the merge and synchronize coalesce
                // fields above. Setting it affects only this field and its log entry.
                this.PendingCallbacks.Add(t => t.LambdaCoalesceOnUpdateExpression = value);
                this.CoalesceOnUpdateLambda = value;
            }
        }

        public System.Linq.Expressions.LambdaExpression LambdaCoalesceDestinationOnUpdateExpression
        {
            get { return CoalesceDestinationOnUpdateLambda; }
            set
            {
                this.PendingCallbacks.Add(t => t.LambdaCoalesceDestinationOnUpdateExpression = value);
                this.CoalesceDestinationOnUpdateLambda = value;
            }
        }

        public System.Linq.Expressions.LambdaExpression LambdaOnMergeUpdateInputExpression
        {
            get { return OnMergeUpdateInputLambda; }
            set
            {
                // Merge update and merge insert inputs each get their own log entry. Their order
                // in PendingCallbacks matches the order in which the caller set them.
                this.PendingCallbacks.Add(t => t.LambdaOnMergeUpdateInputExpression = value);
                this.OnMergeUpdateInputLambda = value;
            }
        }

        public System.Linq.Expressions.LambdaExpression LambdaOnMergeInsertInputExpression
        {
            get { return OnMergeInsertInputLambda; }
            set
            {
                this.PendingCallbacks.Add(t => t.LambdaOnMergeInsertInputExpression = value);
                this.OnMergeInsertInputLambda = value;
            }
        }

        public System.Linq.Expressions.LambdaExpression LambdaColumnStagingTableFormulaExpression
        {
            get { return ColumnStagingTableFormulaLambda; }
            set
            {
                // The staging table formula setter sits between the merge and synchronize input
                // setters in this class. Only the call order, not the declaration order, decides
                // its place in the log.
                this.PendingCallbacks.Add(t => t.LambdaColumnStagingTableFormulaExpression = value);
                this.ColumnStagingTableFormulaLambda = value;
            }
        }

        public System.Linq.Expressions.LambdaExpression LambdaOnSynchronizeUpdateInputExpression
        {
            get { return OnSynchronizeUpdateInputLambda; }
            set
            {
                this.PendingCallbacks.Add(t => t.LambdaOnSynchronizeUpdateInputExpression = value);
                this.OnSynchronizeUpdateInputLambda = value;
            }
        }

        public System.Linq.Expressions.LambdaExpression LambdaOnSynchronizeInsertInputExpression
        {
            get { return OnSynchronizeInsertInputLambda; }
            set
            {
                // This is the last of the untyped LambdaExpression properties. The typed
                // ColumnInputExpression follows.
                this.PendingCallbacks.Add(t => t.LambdaOnSynchronizeInsertInputExpression = value);
                this.OnSynchronizeInsertInputLambda = value;
            }
        }

        /// <summary>
        /// This is the one property with a typed delegate signature, Func&lt;object, object&gt;.
        /// Callers can therefore assign a lambda such as x =&gt; x directly without building a
        /// LambdaExpression themselves.
        /// </summary>
        public System.Linq.Expressions.Expression<System.Func<object, object>> ColumnInputExpression
        {
            // The cast succeeds for anything stored through the setter below, and a null field
            // yields null. A different lambda type placed directly in the internal field would
            // make this cast throw InvalidCastException.
            get { return (System.Linq.Expressions.Expression<System.Func<object, object>>)ColumnInputLambda; }
            set
            {
                // The callback reassigns the typed value through the typed property. Replay
                // therefore restores the same Expression<Func<object, object>> the caller
                // supplied.
                this.PendingCallbacks.Add(t => t.ColumnInputExpression = value);
                this.ColumnInputLambda = value;
            }
        }
    }
}
