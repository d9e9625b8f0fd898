using System;
using System.Linq.Expressions;

namespace GarbeNia {
    public partial class BulkOperationOptions : IDisposable {
        #region MERGE

        /// <summary>
        /// Gets or sets the merge optional and one not condition expression.
        /// </summary>
        /// 
        /// <value>
        /// The merge optional and one not condition expression.
        /// </value>
        public Expression<Func<object, object>> MergeMatchedAndOneNotConditionExpression {
            // The getter casts the stored slot back to this expression type. A null slot comes
            // back as null, but a value of any other type in the slot makes the getter throw. Each
            // property keeps its own slot, so two properties sharing one would overwrite each
            // other's expression.
            get { return (Expression<Func<object, object>>)MergeMatchedAndOneNotConditionExpressionValue; }
            set {
                // The recorded lambda captures this value by reference, so a replay assigns the
                // same expression instance to the target options object. Every assignment, null
                // included, records a new entry and leaves any earlier entry for this property in
                // place.
                Callbacks.Add(bo => bo.MergeMatchedAndOneNotConditionExpression = value);
                // A replay on the target goes through this same setter, so the target records its
                // own entry and fills its own slot, independent of this object.
                MergeMatchedAndOneNotConditionExpressionValue = value;
            }
        }

        #endregion

        #region UPDATE

        /// <summary>
        /// Gets or sets the update optional and condition expression.
        /// </summary>
        /// 
        /// <value>
        /// The update optional and condition expression.
        /// </value>
        public Expression<Func<object, object>> UpdateMatchedAndConditionExpression {
            // This follows the same rule as the merge condition: the cast only succeeds for this
            // exact expression type.
            get { return (Expression<Func<object, object>>)UpdateMatchedAndConditionExpressionValue; }
            set {
                // The update conditions are recorded in the same order they are assigned, so a
                // later assignment is replayed after an earlier one.
                Callbacks.Add(bo => bo.UpdateMatchedAndConditionExpression = value);
                UpdateMatchedAndConditionExpressionValue = value;
            }
        }

        /// <summary>
        /// Gets or sets the update optional and one not condition expression.
        /// </summary>
        /// 
        /// <value>
        /// The update optional and one not condition expression.
        /// </value>
        public Expression<Func<object, object>> UpdateMatchedAndOneNotConditionExpression {
            get { return (Expression<Func<object, object>>)UpdateMatchedAndOneNotConditionExpressionValue; }
            set {
                Callbacks.Add(bo => bo.UpdateMatchedAndOneNotConditionExpression = value);
                UpdateMatchedAndOneNotConditionExpressionValue = value;
            }
        }

        #endregion

        #region DELETE

        /// <summary>
        /// Gets or sets the delete optional and condition expression.
        /// </summary>
        /// 
        /// <value>
        /// The delete optional and condition expression.
        /// </value>
        public Expression<Func<object, object>> DeleteMatchedAndConditionExpression {
            // The delete conditions are kept in named fields instead of numbered slots, but the
            // cast on read works the same way: null passes through, and a mismatched type throws.
            get { return (Expression<Func<object, object>>)DeleteMatchedAndConditionLambda; }
            set {
                // Assigning null records a replay that clears the condition on the running
                // operation, rather than skipping the replay.
                Callbacks.Add(bo => bo.DeleteMatchedAndConditionExpression = value);
                DeleteMatchedAndConditionLambda = value;
            }
        }

        /// <summary>
        /// Gets or sets the delete optional and one not condition expression.
        /// </summary>
        /// 
        /// <value>
        /// The delete optional and one not condition expression.
        /// </value>
        public Expression<Func<object, object>> DeleteMatchedAndOneNotConditionExpression {
            get { return (Expression<Func<object, object>>)DeleteMatchedAndOneNotLambda; }
            set {
                Callbacks.Add(bo => bo.DeleteMatchedAndOneNotConditionExpression = value);
                DeleteMatchedAndOneNotLambda = value;
            }
        }

        #endregion

        #region SYNCHRONIZE

        /// <summary>
        /// Gets or sets the synchronize optional and condition expression.
        /// </summary>
        /// 
        /// <value>
        /// The synchronize optional and condition expression.
        /// </value>
        public Expression<Func<object, object>> SynchronizeMatchedAndConditionExpression {
            // The synchronize conditions have their own slots, separate from the merge, update and
            // delete conditions, so setting one never changes the others.
            get { return (Expression<Func<object, object>>)SynchronizeMatchedAndConditionExpressionValue; }
            set {
                Callbacks.Add(bo => bo.SynchronizeMatchedAndConditionExpression = value);
                SynchronizeMatchedAndConditionExpressionValue = value;
            }
        }

        /// <summary>
        /// Gets or sets the synchronize optional and one not condition expression.
        /// </summary>
        /// 
        /// <value>
        /// The synchronize optional and one not condition expression.
        /// </value>
        public Expression<Func<object, object>> SynchronizeMatchedAndOneNotConditionExpression {
            get { return (Expression<Func<object, object>>)SynchronizeMatchedAndOneNotConditionExpressionValue; }
            set {
                Callbacks.Add(bo => bo.SynchronizeMatchedAndOneNotConditionExpression = value);
                SynchronizeMatchedAndOneNotConditionExpressionValue = value;
            }
        }

        #endregion

        #region IGNORE

        /// <summary>
        /// Gets or sets the ignore on merge optional and condition expression.
        /// </summary>
        /// 
        /// <value>
        /// The ignore on merge optional and condition expression.
        /// </value>
        public Expression<Func<object, object>> IgnoreOnMergeMatchedAndConditionExpression {
            // Each ignore condition is stored and replayed separately from the condition for the
            // same operation. Setting an ignore expression leaves the matching merge, update,
            // delete or synchronize condition untouched, and the reverse holds too.
            get { return (Expression<Func<object, object>>)IgnoreOnMergeMatchedAndConditionExpressionValue; }
            set {
                // The replay targets the ignore property and not the merge condition, so both can
                // be set on the same options object and both reach the running operation.
                Callbacks.Add(bo => bo.IgnoreOnMergeMatchedAndConditionExpression = value);
                IgnoreOnMergeMatchedAndConditionExpressionValue = value;
            }
        }

        /// <summary>
        /// Gets or sets the ignore on merge optional and one not condition expression.
        /// </summary>
        /// 
        /// <value>
        /// The ignore on merge optional and one not condition expression.
        /// </value>
        public Expression<Func<object, object>> IgnoreOnMergeMatchedAndOneNotConditionExpression {
            get { return (Expression<Func<object, object>>)IgnoreOnMergeMatchedAndOneNotConditionExpressionValue; }
            set {
                Callbacks.Add(bo => bo.IgnoreOnMergeMatchedAndOneNotConditionExpression = value);
                IgnoreOnMergeMatchedAndOneNotConditionExpressionValue = value;
            }
        }

        /// <summary>
        /// Gets or sets the ignore on delete optional and condition expression.
        /// </summary>
        /// 
        /// <value>
        /// The ignore on delete optional and condition expression.
        /// </value>
        public Expression<Func<object, object>> IgnoreOnDeleteMatchedAndConditionExpression {
            get { return (Expression<Func<object, object>>)IgnoreOnDeleteMatchedAndConditionExpressionValue; }
            set {
                Callbacks.Add(bo => bo.IgnoreOnDeleteMatchedAndConditionExpression = value);
                IgnoreOnDeleteMatchedAndConditionExpressionValue = value;
            }
        }

        /// <summary>
        /// Gets or sets the ignore on delete optional and one not condition expression.
        /// </summary>
        /// 
        /// <value>
        /// The ignore on delete optional and one not condition expression.
        /// </value>
        public Expression<Func<object, object>> IgnoreOnDeleteMatchedAndOneNotConditionExpression {
            get { return (Expression<Func<object, object>>)IgnoreOnDeleteMatchedAndOneNotConditionExpressionValue; }
            set {
                Callbacks.Add(bo => bo.IgnoreOnDeleteMatchedAndOneNotConditionExpression = value);
                IgnoreOnDeleteMatchedAndOneNotConditionExpressionValue = value;
            }
        }

        /// <summary>
        /// Gets or sets the ignore on update optional and condition expression.
        /// </summary>
        /// 
        /// <value>
        /// The ignore on update optional and condition expression.
        /// </value>
        public Expression<Func<object, object>> IgnoreOnUpdateMatchedAndConditionExpression {
            get { return (Expression<Func<object, object>>)IgnoreOnUpdateMatchedAndConditionExpressionValue; }
            set {
                Callbacks.Add(bo => bo.IgnoreOnUpdateMatchedAndConditionExpression = value);
                IgnoreOnUpdateMatchedAndConditionExpressionValue = value;
            }
        }

        /// <summary>
        /// Gets or sets the ignore on update optional and one not condition expression.
        /// </summary>
        /// 
        /// <value>
        /// The ignore on update optional and one not condition expression.
        /// </value>
        public Expression<Func<object, object>> IgnoreOnUpdateMatchedAndOneNotConditionExpression {
            get { return (Expression<Func<object, object>>)IgnoreOnUpdateMatchedAndOneNotConditionExpressionValue; }
            set {
                Callbacks.Add(bo => bo.IgnoreOnUpdateMatchedAndOneNotConditionExpression = value);
                IgnoreOnUpdateMatchedAndOneNotConditionExpressionValue = value;
            }
        }

        /// <summary>
        /// Gets or sets the ignore on synchronize optional and condition expression.
        /// </summary>
        /// 
        /// <value>
        /// The ignore on synchronize optional and condition expression.
        /// </value>
        public Expression<Func<object, object>> IgnoreOnSynchronizeMatchedAndConditionExpression {
            get { return (Expression<Func<object, object>>)IgnoreOnSynchronizeMatchedAndConditionExpressionValue; }
            set {
                Callbacks.Add(bo => bo.IgnoreOnSynchronizeMatchedAndConditionExpression = value);
                IgnoreOnSynchronizeMatchedAndConditionExpressionValue = value;
            }
        }

        /// <summary>
        /// Gets or sets the ignore on synchronize optional and one not condition expression.
        /// </summary>
        /// 
        /// <value>
        /// The ignore on synchronize optional and one not condition expression.
        /// </value>
        public Expression<Func<object, object>> IgnoreOnSynchronizeMatchedAndOneNotConditionExpression {
            get { return (Expression<Func<object, object>>)IgnoreOnSynchronizeMatchedAndOneNotConditionExpressionValue; }
            set {
                Callbacks.Add(bo => bo.IgnoreOnSynchronizeMatchedAndOneNotConditionExpression = value);
                IgnoreOnSynchronizeMatchedAndOneNotConditionExpressionValue = value;
            }
        }

        #endregion

        #region COALESCE

        /// <summary>
        /// Gets or sets the coalesce on merge update expression.
        /// </summary>
        /// 
        /// <value>
        /// The coalesce on merge update expression.
        /// </value>
        public Expression<Func<object, object>> CoalesceOnMergeUpdateExpression {
            // The coalesce expressions follow the same store-and-record pattern. This file only
            // keeps them and hands them back; it never evaluates them.
            get { return (Expression<Func<object, object>>)CoalesceOnMergeUpdateLambda; }
            set {
                Callbacks.Add(bo => bo.CoalesceOnMergeUpdateExpression = value);
                CoalesceOnMergeUpdateLambda = value;
            }
        }

        /// <summary>
        /// Gets or sets the coalesce destination on merge update expression.
        /// </summary>
        /// 
        /// <value>
        /// The coalesce destination on merge update expression.
        /// </value>
        public Expression<Func<object, object>> CoalesceDestinationOnMergeUpdateExpression {
            // The destination variant has a field of its own, separate from the plain merge
            // coalesce expression, so each can be set or cleared alone.
            get { return (Expression<Func<object, object>>)CoalesceDestinationOnMergeUpdateLambda; }
            set {
                Callbacks.Add(bo => bo.CoalesceDestinationOnMergeUpdateExpression = value);
                CoalesceDestinationOnMergeUpdateLambda = value;
            }
        }

        /// <summary>
        /// Gets or sets the coalesce on synchronize update expression.
        /// </summary>
        /// 
        /// <value>
        /// The coalesce on synchronize update expression.
        /// </value>
        public Expression<Func<object, object>> CoalesceOnSynchronizeUpdateExpression {
            get { return (Expression<Func<object, object>>)CoalesceOnSynchronizeUpdateLambda; }
            set {
                Callbacks.Add(bo => bo.CoalesceOnSynchronizeUpdateExpression = value);
                CoalesceOnSynchronizeUpdateLambda = value;
            }
        }

        /// <summary>
        /// Gets or sets the coalesce destination on synchronize update expression.
        /// </summary>
        /// 
        /// <value>
        /// The coalesce destination on synchronize update expression.
        /// </value>
        public Expression<Func<object, object>> CoalesceDestinationOnSynchronizeUpdateExpression {
            get { return (Expression<Func<object, object>>)CoalesceDestinationOnSynchronizeUpdateLambda; }
            set {
                Callbacks.Add(bo => bo.CoalesceDestinationOnSynchronizeUpdateExpression = value);
                CoalesceDestinationOnSynchronizeUpdateLambda = value;
            }
        }

        /// <summary>
        /// Gets or sets the coalesce on update expression.
        /// </summary>
        /// 
        /// <value>
        /// The coalesce on update expression.
        /// </value>
        public Expression<Func<object, object>> CoalesceOnUpdateExpression {
            get { return (Expression<Func<object, object>>)CoalesceOnUpdateLambda; }
            set {
                // The plain update coalesce expression is the only one here without a destination
                // counterpart. Like every setter in this class, it records for replay before
                // storing.
                Callbacks.Add(bo => bo.CoalesceOnUpdateExpression = value);
                CoalesceOnUpdateLambda = value;
            }
        }

        #endregion
    }
}
