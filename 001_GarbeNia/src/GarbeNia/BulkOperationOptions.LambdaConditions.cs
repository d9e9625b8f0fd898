/*
 * Stores lambda-expression options on BulkOperationOptions in two places: a backing field that the
 * getter reads, and a deferred callback that later copies the value onto a BulkOperation. Each
 * property setter creates a new nested capture object, puts the assigned expression in it, copies
 * it from there into the backing field, and adds the object's Apply method to Callbacks. Each
 * capture class has one field and an Apply method that assigns that field to the BulkOperation
 * property of the same name. The options and the operation share no state except through these
 * callbacks, so an assigned value reaches an operation only when the callbacks are invoked with
 * it.
 */
using System;
using System.Linq.Expressions;

namespace GarbeNia
{
    public partial class BulkOperationOptions : IDisposable
    {
        /// <summary>
        /// The getter reads MergeMatchedAndOneNotConditionExpressionValue, which holds only the most recent assignment.
        /// Callbacks may still hold earlier values, so the getter is not a full record of what will
        /// be applied.
        /// </summary>
        public LambdaExpression LambdaMergeMatchedAndOneNotConditionExpression
        {
            // Reading never touches Callbacks. For example, assigning expression A and then B
            // makes this getter return B, while Callbacks has received two delegates: the first
            // copies A and the second copies B.
            get { return this.MergeMatchedAndOneNotConditionExpressionValue; }
            // The setter does not compare the new value with the current one, so assigning the
            // same expression twice still adds a second callback.
            set
            {
                // A new capture object is created for each assignment, so each callback keeps its
                // own value. If one instance were shared, a later assignment would change what an
                // earlier callback copies.
                var setter = new LambdaMergeMatchedAndOneNotConditionExpressionSetter();
                // The value goes into the capture object first, so the callback created below
                // carries exactly this assignment's expression.
                setter.LambdaMergeMatchedAndOneNotConditionExpressionValue = value;
                // Reading the value back from the capture object returns the reference just
                // written, so at this point the backing field and the pending callback hold the
                // same expression.
                this.MergeMatchedAndOneNotConditionExpressionValue = setter.LambdaMergeMatchedAndOneNotConditionExpressionValue;
                // The delegate binds Apply to this capture object and keeps the object reachable
                // while Callbacks holds the delegate. A null value is not filtered out: it is
                // stored, and the callback will assign null to the operation's property.
                this.Callbacks.Add(new Action<BulkOperation>(setter.Apply));
            }
        }

        /// <summary>
        /// This property follows the same pattern as the one above: store the value, then append
        /// one callback per assignment, backed by UpdateMatchedAndConditionExpressionValue.
        /// </summary>
        public LambdaExpression LambdaUpdateMatchedAndConditionExpression
        {
            get { return this.UpdateMatchedAndConditionExpressionValue; }
            set
            {
                // Like the setter above, this builds its own capture object. Setting this property
                // never changes a callback recorded by another property.
                var setter = new LambdaUpdateMatchedAndConditionExpressionSetter();
                setter.LambdaUpdateMatchedAndConditionExpressionValue = value;
                this.UpdateMatchedAndConditionExpressionValue = setter.LambdaUpdateMatchedAndConditionExpressionValue;
                // Add runs after the backing field is updated. If Add throws, the getter already
                // reports the new value even though no callback was recorded for it.
                this.Callbacks.Add(new Action<BulkOperation>(setter.Apply));
            }
        }

        /// <summary>
        /// This property has its own backing field and its own callbacks, separate from
        /// LambdaUpdateMatchedAndConditionExpression. Setting one leaves the other's getter and
        /// pending callbacks unchanged.
        /// </summary>
        public LambdaExpression LambdaUpdateMatchedAndOneNotConditionExpression
        {
            get { return this.UpdateMatchedAndOneNotConditionExpressionValue; }
            set
            {
                // The Merge, Update, Synchronize and input properties use capture classes whose
                // names end in Setter. The Delete, Ignore and Coalesce properties use classes
                // ending in State. Both kinds work the same way.
                var setter = new LambdaUpdateMatchedAndOneNotConditionExpressionSetter();
                setter.LambdaUpdateMatchedAndOneNotConditionExpressionValue = value;
                this.UpdateMatchedAndOneNotConditionExpressionValue = setter.LambdaUpdateMatchedAndOneNotConditionExpressionValue;
                // One callback is added per assignment, so n assignments to this property add n
                // callbacks, each copying the value given at that time.
                this.Callbacks.Add(new Action<BulkOperation>(setter.Apply));
            }
        }

        /// <summary>
        /// The backing field here is DeleteMatchedAndConditionLambda, not a field ending in
        /// ExpressionValue. Right after assignment, the getter and the new callback still hold the
        /// same value.
        /// </summary>
        public LambdaExpression LambdaDeleteMatchedAndConditionExpression
        {
            get { return this.DeleteMatchedAndConditionLambda; }
            set
            {
                // DeleteMatchedState.Apply writes to
                // operation.LambdaDeleteMatchedAndConditionExpression, the BulkOperation property
                // of the same name.
                var state = new DeleteMatchedState();
                state.LambdaDeleteMatchedAndConditionExpressionValue = value;
                this.DeleteMatchedAndConditionLambda = state.LambdaDeleteMatchedAndConditionExpressionValue;
                // This setter itself changes no BulkOperation. The value reaches an operation only
                // when this delegate is invoked with it.
                this.Callbacks.Add(new Action<BulkOperation>(state.Apply));
            }
        }

        /// <summary>
        /// Backed by DeleteMatchedAndOneNotLambda. It keeps separate state from the
        /// matched-and-condition delete property above.
        /// </summary>
        public LambdaExpression LambdaDeleteMatchedAndOneNotConditionExpression
        {
            get { return this.DeleteMatchedAndOneNotLambda; }
            set
            {
                // DeleteMatchedOneNotState holds just this one expression, so its callback assigns
                // only the one-not delete condition.
                var state = new DeleteMatchedOneNotState();
                state.LambdaDeleteMatchedAndOneNotConditionExpressionValue = value;
                this.DeleteMatchedAndOneNotLambda = state.LambdaDeleteMatchedAndOneNotConditionExpressionValue;
                // If this property is assigned more than once, which value the operation ends with
                // depends on the order in which the callbacks are invoked.
                this.Callbacks.Add(new Action<BulkOperation>(state.Apply));
            }
        }

        public LambdaExpression LambdaSynchronizeMatchedAndConditionExpression
        {
            // Returns SynchronizeMatchedAndConditionExpressionValue, which holds the most recent
            // assignment or the field's initial value if the property was never set.
            get { return this.SynchronizeMatchedAndConditionExpressionValue; }
            set
            {
                // The capture object is local to this setter. After the setter returns, it is
                // reachable only through the delegate added below.
                var setter = new LambdaSynchronizeMatchedAndConditionExpressionSetter();
                setter.LambdaSynchronizeMatchedAndConditionExpressionValue = value;
                this.SynchronizeMatchedAndConditionExpressionValue = setter.LambdaSynchronizeMatchedAndConditionExpressionValue;
                // Each callback takes the target BulkOperation as its only argument. The option
                // object itself is not passed to it.
                this.Callbacks.Add(new Action<BulkOperation>(setter.Apply));
            }
        }

        public LambdaExpression LambdaSynchronizeMatchedAndOneNotConditionExpression
        {
            // Reads the stored one-not synchronize condition. No callback is added or invoked by
            // reading.
            get { return this.SynchronizeMatchedAndOneNotConditionExpressionValue; }
            set
            {
                // The capture object is built and filled before the backing field is set, so both
                // end up with the same reference.
                var setter = new LambdaSynchronizeMatchedAndOneNotConditionExpressionSetter();
                setter.LambdaSynchronizeMatchedAndOneNotConditionExpressionValue = value;
                this.SynchronizeMatchedAndOneNotConditionExpressionValue = setter.LambdaSynchronizeMatchedAndOneNotConditionExpressionValue;
                // As with the other properties, assigning null still records a callback, which
                // will set the operation's property to null.
                this.Callbacks.Add(new Action<BulkOperation>(setter.Apply));
            }
        }

        public LambdaExpression LambdaIgnoreOnMergeMatchedAndConditionExpression
        {
            // Reads IgnoreOnMergeMatchedAndConditionExpressionValue, the field that the setter
            // below writes.
            get { return this.IgnoreOnMergeMatchedAndConditionExpressionValue; }
            set
            {
                // IgnoreOnMergeMatchedState carries only this expression. The other ignore options
                // each have their own state class.
                var state = new IgnoreOnMergeMatchedState();
                state.LambdaIgnoreOnMergeMatchedAndConditionExpressionValue = value;
                this.IgnoreOnMergeMatchedAndConditionExpressionValue = state.LambdaIgnoreOnMergeMatchedAndConditionExpressionValue;
                // The delegate targets the Apply method of this particular
                // IgnoreOnMergeMatchedState, not a shared instance.
                this.Callbacks.Add(new Action<BulkOperation>(state.Apply));
            }
        }

        public LambdaExpression LambdaIgnoreOnMergeMatchedAndOneNotConditionExpression
        {
            get { return this.IgnoreOnMergeMatchedAndOneNotConditionExpressionValue; }
            set
            {
                // A new IgnoreOnMergeMatchedOneNotState per assignment keeps earlier callbacks
                // pointing at earlier values.
                var state = new IgnoreOnMergeMatchedOneNotState();
                state.LambdaIgnoreOnMergeMatchedAndOneNotConditionExpressionValue = value;
                this.IgnoreOnMergeMatchedAndOneNotConditionExpressionValue = state.LambdaIgnoreOnMergeMatchedAndOneNotConditionExpressionValue;
                this.Callbacks.Add(new Action<BulkOperation>(state.Apply));
            }
        }

        public LambdaExpression LambdaIgnoreOnDeleteMatchedAndConditionExpression
        {
            // Returns the latest stored delete-ignore condition, not the value any BulkOperation
            // currently holds.
            get { return this.IgnoreOnDeleteMatchedAndConditionExpressionValue; }
            set
            {
                // IgnoreOnDeleteMatchedState.Apply writes only
                // LambdaIgnoreOnDeleteMatchedAndConditionExpression on the operation.
                var state = new IgnoreOnDeleteMatchedState();
                state.LambdaIgnoreOnDeleteMatchedAndConditionExpressionValue = value;
                this.IgnoreOnDeleteMatchedAndConditionExpressionValue = state.LambdaIgnoreOnDeleteMatchedAndConditionExpressionValue;
                this.Callbacks.Add(new Action<BulkOperation>(state.Apply));
            }
        }

        public LambdaExpression LambdaIgnoreOnDeleteMatchedAndOneNotConditionExpression
        {
            get { return this.IgnoreOnDeleteMatchedAndOneNotConditionExpressionValue; }
            set
            {
                // The one-not variant uses IgnoreOnDeleteMatchedOneNotState and a separate backing
                // field. Setting it leaves the matched-and-condition delete ignore untouched.
                var state = new IgnoreOnDeleteMatchedOneNotState();
                state.LambdaIgnoreOnDeleteMatchedAndOneNotConditionExpressionValue = value;
                this.IgnoreOnDeleteMatchedAndOneNotConditionExpressionValue = state.LambdaIgnoreOnDeleteMatchedAndOneNotConditionExpressionValue;
                this.Callbacks.Add(new Action<BulkOperation>(state.Apply));
            }
        }

        public LambdaExpression LambdaIgnoreOnSynchronizeMatchedAndConditionExpression
        {
            get { return this.IgnoreOnSynchronizeMatchedAndConditionExpressionValue; }
            set
            {
                // IgnoreOnSynchronizeMatchedState copies this value to the synchronize ignore
                // property when its callback runs.
                var state = new IgnoreOnSynchronizeMatchedState();
                state.LambdaIgnoreOnSynchronizeMatchedAndConditionExpressionValue = value;
                this.IgnoreOnSynchronizeMatchedAndConditionExpressionValue = state.LambdaIgnoreOnSynchronizeMatchedAndConditionExpressionValue;
                this.Callbacks.Add(new Action<BulkOperation>(state.Apply));
            }
        }

        public LambdaExpression LambdaIgnoreOnSynchronizeMatchedAndOneNotConditionExpression
        {
            get { return this.IgnoreOnSynchronizeMatchedAndOneNotConditionExpressionValue; }
            set
            {
                // The one-not synchronize ignore follows the same capture-then-store-then-add
                // order as the matched variant.
                var state = new IgnoreOnSynchronizeMatchedOneNotState();
                state.LambdaIgnoreOnSynchronizeMatchedAndOneNotConditionExpressionValue = value;
                this.IgnoreOnSynchronizeMatchedAndOneNotConditionExpressionValue = state.LambdaIgnoreOnSynchronizeMatchedAndOneNotConditionExpressionValue;
                this.Callbacks.Add(new Action<BulkOperation>(state.Apply));
            }
        }

        public LambdaExpression LambdaCoalesceOnMergeUpdateExpression
        {
            // Backed by CoalesceOnMergeUpdateLambda. The getter returns the last assigned
            // expression.
            get { return this.CoalesceOnMergeUpdateLambda; }
            set
            {
                // CoalesceOnMergeUpdateState holds the expression until its callback is invoked
                // with a BulkOperation.
                var state = new CoalesceOnMergeUpdateState();
                state.LambdaCoalesceOnMergeUpdateExpressionValue = value;
                this.CoalesceOnMergeUpdateLambda = state.LambdaCoalesceOnMergeUpdateExpressionValue;
                this.Callbacks.Add(new Action<BulkOperation>(state.Apply));
            }
        }

        public LambdaExpression LambdaCoalesceDestinationOnMergeUpdateExpression
        {
            get { return this.CoalesceDestinationOnMergeUpdateLambda; }
            set
            {
                // The destination variant has its own state class,
                // CoalesceDestinationOnMergeUpdateState, so the source and destination merge
                // coalesce options are recorded separately.
                var state = new CoalesceDestinationOnMergeUpdateState();
                state.LambdaCoalesceDestinationOnMergeUpdateExpressionValue = value;
                this.CoalesceDestinationOnMergeUpdateLambda = state.LambdaCoalesceDestinationOnMergeUpdateExpressionValue;
                this.Callbacks.Add(new Action<BulkOperation>(state.Apply));
            }
        }

        public LambdaExpression LambdaCoalesceOnSynchronizeUpdateExpression
        {
            get { return this.CoalesceOnSynchronizeUpdateLambda; }
            set
            {
                // Synchronize coalesce uses CoalesceOnSynchronizeUpdateState. Its callback writes
                // LambdaCoalesceOnSynchronizeUpdateExpression on the operation.
                var state = new CoalesceOnSynchronizeUpdateState();
                state.LambdaCoalesceOnSynchronizeUpdateExpressionValue = value;
                this.CoalesceOnSynchronizeUpdateLambda = state.LambdaCoalesceOnSynchronizeUpdateExpressionValue;
                this.Callbacks.Add(new Action<BulkOperation>(state.Apply));
            }
        }

        public LambdaExpression LambdaCoalesceDestinationOnSynchronizeUpdateExpression
        {
            get { return this.CoalesceDestinationOnSynchronizeUpdateLambda; }
            set
            {
                // The destination synchronize variant stores into
                // CoalesceDestinationOnSynchronizeUpdateLambda and adds its own callback.
                var state = new CoalesceDestinationOnSynchronizeUpdateState();
                state.LambdaCoalesceDestinationOnSynchronizeUpdateExpressionValue = value;
                this.CoalesceDestinationOnSynchronizeUpdateLambda = state.LambdaCoalesceDestinationOnSynchronizeUpdateExpressionValue;
                this.Callbacks.Add(new Action<BulkOperation>(state.Apply));
            }
        }

        public LambdaExpression LambdaCoalesceOnUpdateExpression
        {
            get { return this.CoalesceOnUpdateLambda; }
            set
            {
                // Plain update coalesce is backed by CoalesceOnUpdateLambda and follows the same
                // add-per-assignment rule.
                var state = new CoalesceOnUpdateState();
                state.LambdaCoalesceOnUpdateExpressionValue = value;
                this.CoalesceOnUpdateLambda = state.LambdaCoalesceOnUpdateExpressionValue;
                this.Callbacks.Add(new Action<BulkOperation>(state.Apply));
            }
        }

        /// <summary>
        /// This property is backed by CoalesceDestinationOnUpdateExpressionValue, unlike its sibling coalesce properties,
        /// which use named fields. The behaviour is otherwise the same.
        /// </summary>
        public LambdaExpression LambdaCoalesceDestinationOnUpdateExpression
        {
            get { return this.CoalesceDestinationOnUpdateExpressionValue; }
            set
            {
                // CoalesceDestinationOnUpdateState.Apply assigns the captured value to the
                // operation's LambdaCoalesceDestinationOnUpdateExpression.
                var state = new CoalesceDestinationOnUpdateState();
                state.LambdaCoalesceDestinationOnUpdateExpressionValue = value;
                this.CoalesceDestinationOnUpdateExpressionValue = state.LambdaCoalesceDestinationOnUpdateExpressionValue;
                this.Callbacks.Add(new Action<BulkOperation>(state.Apply));
            }
        }

        public LambdaExpression LambdaOnMergeUpdateInputExpression
        {
            get { return this.OnMergeUpdateInputExpressionValue; }
            set
            {
                // The merge update input expression is captured by
                // LambdaOnMergeUpdateInputExpressionSetter before being stored.
                var setter = new LambdaOnMergeUpdateInputExpressionSetter();
                setter.LambdaOnMergeUpdateInputExpressionValue = value;
                this.OnMergeUpdateInputExpressionValue = setter.LambdaOnMergeUpdateInputExpressionValue;
                // After two assignments to this property, two callbacks exist, each carrying the
                // expression given at that time.
                this.Callbacks.Add(new Action<BulkOperation>(setter.Apply));
            }
        }

        /// <summary>
        /// This property has the same append-on-every-assignment rule as the rest. Its value is
        /// read back from the setter before being stored in OnMergeInsertInputExpressionValue.
        /// </summary>
        public LambdaExpression LambdaOnMergeInsertInputExpression
        {
            get { return this.OnMergeInsertInputExpressionValue; }
            set
            {
                // LambdaOnMergeInsertInputExpressionSetter carries the insert input expression,
                // which is kept separate from the update input above.
                var setter = new LambdaOnMergeInsertInputExpressionSetter();
                setter.LambdaOnMergeInsertInputExpressionValue = value;
                this.OnMergeInsertInputExpressionValue = setter.LambdaOnMergeInsertInputExpressionValue;
                this.Callbacks.Add(new Action<BulkOperation>(setter.Apply));
            }
        }

        // Each capture class below holds one option value and copies it onto the BulkOperation
        // when the callback it was added as runs.
        private sealed class LambdaMergeMatchedAndOneNotConditionExpressionSetter
        {
            /// <summary>
            /// Within this file this field is written once, by the setter that created the
            /// instance. Apply then reads it.
            /// </summary>
            public LambdaExpression LambdaMergeMatchedAndOneNotConditionExpressionValue;

            /// <summary>
            /// Apply is the method bound into the Action&lt;BulkOperation&gt; delegate. A null
            /// operation causes a NullReferenceException when the property is assigned.
            /// </summary>
            internal void Apply(BulkOperation operation)
            {
                // Apply copies the captured value as it is; it does no validation, combining or
                // null check.
                operation.LambdaMergeMatchedAndOneNotConditionExpression = LambdaMergeMatchedAndOneNotConditionExpressionValue;
            }
        }

        private sealed class LambdaUpdateMatchedAndConditionExpressionSetter
        {
            /// <summary>
            /// Holds one update-matched condition. A separate instance exists for each assignment.
            /// </summary>
            public LambdaExpression LambdaUpdateMatchedAndConditionExpressionValue;

            internal void Apply(BulkOperation operation)
            {
                // Apply overwrites the operation's property, so a later call with another instance
                // replaces this value.
                operation.LambdaUpdateMatchedAndConditionExpression = LambdaUpdateMatchedAndConditionExpressionValue;
            }
        }

        private sealed class LambdaUpdateMatchedAndOneNotConditionExpressionSetter
        {
            public LambdaExpression LambdaUpdateMatchedAndOneNotConditionExpressionValue;

            internal void Apply(BulkOperation operation)
            {
                // Apply assigns the one-not update condition on the operation, not the
                // matched-and-condition one.
                operation.LambdaUpdateMatchedAndOneNotConditionExpression = LambdaUpdateMatchedAndOneNotConditionExpressionValue;
            }
        }

        private sealed class DeleteMatchedState
        {
            public LambdaExpression LambdaDeleteMatchedAndConditionExpressionValue;

            internal void Apply(BulkOperation operation)
            {
                // Apply writes only the delete condition. No other property of the operation is
                // touched.
                operation.LambdaDeleteMatchedAndConditionExpression = LambdaDeleteMatchedAndConditionExpressionValue;
            }
        }

        private sealed class DeleteMatchedOneNotState
        {
            public LambdaExpression LambdaDeleteMatchedAndOneNotConditionExpressionValue;

            internal void Apply(BulkOperation operation)
            {
                // Apply writes only LambdaDeleteMatchedAndOneNotConditionExpression on the given
                // operation.
                operation.LambdaDeleteMatchedAndOneNotConditionExpression = LambdaDeleteMatchedAndOneNotConditionExpressionValue;
            }
        }

        private sealed class LambdaSynchronizeMatchedAndConditionExpressionSetter
        {
            public LambdaExpression LambdaSynchronizeMatchedAndConditionExpressionValue;

            internal void Apply(BulkOperation operation)
            {
                // Apply copies the synchronize condition and does not read the options object.
                operation.LambdaSynchronizeMatchedAndConditionExpression = LambdaSynchronizeMatchedAndConditionExpressionValue;
            }
        }

        private sealed class LambdaSynchronizeMatchedAndOneNotConditionExpressionSetter
        {
            public LambdaExpression LambdaSynchronizeMatchedAndOneNotConditionExpressionValue;

            internal void Apply(BulkOperation operation)
            {
                // Apply sets the one-not synchronize condition from the value captured at
                // assignment.
                operation.LambdaSynchronizeMatchedAndOneNotConditionExpression = LambdaSynchronizeMatchedAndOneNotConditionExpressionValue;
            }
        }

        private sealed class IgnoreOnMergeMatchedState
        {
            public LambdaExpression LambdaIgnoreOnMergeMatchedAndConditionExpressionValue;

            internal void Apply(BulkOperation operation)
            {
                // Apply copies the merge ignore condition onto the operation.
                operation.LambdaIgnoreOnMergeMatchedAndConditionExpression = LambdaIgnoreOnMergeMatchedAndConditionExpressionValue;
            }
        }

        private sealed class IgnoreOnMergeMatchedOneNotState
        {
            public LambdaExpression LambdaIgnoreOnMergeMatchedAndOneNotConditionExpressionValue;

            internal void Apply(BulkOperation operation)
            {
                // Apply copies the one-not merge ignore condition.
                operation.LambdaIgnoreOnMergeMatchedAndOneNotConditionExpression = LambdaIgnoreOnMergeMatchedAndOneNotConditionExpressionValue;
            }
        }

        private sealed class IgnoreOnDeleteMatchedState
        {
            public LambdaExpression LambdaIgnoreOnDeleteMatchedAndConditionExpressionValue;

            internal void Apply(BulkOperation operation)
            {
                // Apply copies the delete ignore condition.
                operation.LambdaIgnoreOnDeleteMatchedAndConditionExpression = LambdaIgnoreOnDeleteMatchedAndConditionExpressionValue;
            }
        }

        private sealed class IgnoreOnDeleteMatchedOneNotState
        {
            public LambdaExpression LambdaIgnoreOnDeleteMatchedAndOneNotConditionExpressionValue;

            internal void Apply(BulkOperation operation)
            {
                // Apply copies the one-not delete ignore condition.
                operation.LambdaIgnoreOnDeleteMatchedAndOneNotConditionExpression = LambdaIgnoreOnDeleteMatchedAndOneNotConditionExpressionValue;
            }
        }

        private sealed class IgnoreOnSynchronizeMatchedState
        {
            public LambdaExpression LambdaIgnoreOnSynchronizeMatchedAndConditionExpressionValue;

            internal void Apply(BulkOperation operation)
            {
                // Apply copies the synchronize ignore condition.
                operation.LambdaIgnoreOnSynchronizeMatchedAndConditionExpression = LambdaIgnoreOnSynchronizeMatchedAndConditionExpressionValue;
            }
        }

        private sealed class IgnoreOnSynchronizeMatchedOneNotState
        {
            public LambdaExpression LambdaIgnoreOnSynchronizeMatchedAndOneNotConditionExpressionValue;

            internal void Apply(BulkOperation operation)
            {
                // Apply copies the one-not synchronize ignore condition.
                operation.LambdaIgnoreOnSynchronizeMatchedAndOneNotConditionExpression = LambdaIgnoreOnSynchronizeMatchedAndOneNotConditionExpressionValue;
            }
        }

        private sealed class CoalesceOnMergeUpdateState
        {
            public LambdaExpression LambdaCoalesceOnMergeUpdateExpressionValue;

            internal void Apply(BulkOperation operation)
            {
                // Apply copies the merge update coalesce expression.
                operation.LambdaCoalesceOnMergeUpdateExpression = LambdaCoalesceOnMergeUpdateExpressionValue;
            }
        }

        private sealed class CoalesceDestinationOnMergeUpdateState
        {
            public LambdaExpression LambdaCoalesceDestinationOnMergeUpdateExpressionValue;

            internal void Apply(BulkOperation operation)
            {
                // Apply copies the merge update destination coalesce expression.
                operation.LambdaCoalesceDestinationOnMergeUpdateExpression = LambdaCoalesceDestinationOnMergeUpdateExpressionValue;
            }
        }

        private sealed class CoalesceOnSynchronizeUpdateState
        {
            public LambdaExpression LambdaCoalesceOnSynchronizeUpdateExpressionValue;

            internal void Apply(BulkOperation operation)
            {
                // Apply copies the synchronize update coalesce expression.
                operation.LambdaCoalesceOnSynchronizeUpdateExpression = LambdaCoalesceOnSynchronizeUpdateExpressionValue;
            }
        }

        private sealed class CoalesceDestinationOnSynchronizeUpdateState
        {
            public LambdaExpression LambdaCoalesceDestinationOnSynchronizeUpdateExpressionValue;

            internal void Apply(BulkOperation operation)
            {
                // Apply copies the synchronize update destination coalesce expression.
                operation.LambdaCoalesceDestinationOnSynchronizeUpdateExpression = LambdaCoalesceDestinationOnSynchronizeUpdateExpressionValue;
            }
        }

        private sealed class CoalesceOnUpdateState
        {
            public LambdaExpression LambdaCoalesceOnUpdateExpressionValue;

            internal void Apply(BulkOperation operation)
            {
                // Apply copies the update coalesce expression.
                operation.LambdaCoalesceOnUpdateExpression = LambdaCoalesceOnUpdateExpressionValue;
            }
        }

        private sealed class CoalesceDestinationOnUpdateState
        {
            public LambdaExpression LambdaCoalesceDestinationOnUpdateExpressionValue;

            internal void Apply(BulkOperation operation)
            {
                // Apply copies the update destination coalesce expression.
                operation.LambdaCoalesceDestinationOnUpdateExpression = LambdaCoalesceDestinationOnUpdateExpressionValue;
            }
        }

        private sealed class LambdaOnMergeUpdateInputExpressionSetter
        {
            public LambdaExpression LambdaOnMergeUpdateInputExpressionValue;

            internal void Apply(BulkOperation operation)
            {
                // Apply copies the merge update input expression onto the operation.
                operation.LambdaOnMergeUpdateInputExpression = LambdaOnMergeUpdateInputExpressionValue;
            }
        }

        private sealed class LambdaOnMergeInsertInputExpressionSetter
        {
            public LambdaExpression LambdaOnMergeInsertInputExpressionValue;

            internal void Apply(BulkOperation operation)
            {
                // Apply copies the merge insert input expression, the value captured when
                // LambdaOnMergeInsertInputExpression was assigned.
                operation.LambdaOnMergeInsertInputExpression = LambdaOnMergeInsertInputExpressionValue;
            }
        }
    }
}
