using System;
using System.Collections.Generic;
using System.Linq.Expressions;

namespace GarbeNia
{
    /// <summary>
    /// A bulk operation options class
    /// </summary>
    /// <typeparam name="TEntity">Generic type parameter.</typeparam>
    public class BulkOperationOptions<TEntity> : BulkOperationOptions where TEntity : class
    {
        /// <summary>
        /// Starts as an empty list, so ColumnMappings never reads as null unless a caller assigns
        /// null through the setter.
        /// </summary>
        internal List<ColumnMapping<TEntity>> columnMappings = new List<ColumnMapping<TEntity>>();

        /// <summary>
        /// Initializes a new instance of the BulkOperationOptions class.
        /// </summary>
        public BulkOperationOptions()
        {
        }

        /// <summary>
        /// Gets or sets the column mappings.
        /// </summary>
        public List<ColumnMapping<TEntity>> ColumnMappings
        {
            // Returns the stored list itself, not a copy. Adding to or removing from it changes
            // the options, but queues no new callback. Only an assignment to this property queues
            // one.
            get
            {
                return columnMappings;
            }
            set
            {
                // The stored value is set before the callback is queued, so reading the property
                // right after assignment returns the new list even though the bulk operation is
                // not updated until the callbacks run.
                this.columnMappings = value;
                // The lambda captures this value at assignment time, so a later assignment does
                // not change what an earlier callback passes on. Each assignment adds one more
                // callback, so assigning twice leaves two queued callbacks with different lists.
                // The cast throws InvalidCastException if the callback is given anything that is
                // not a BulkOperation<TEntity>.
                this.ActionCallbacks.Add(x => ((BulkOperation<TEntity>)x).ColumnMappings = value);
            }
        }

        /// <summary>
        /// Gets or sets the column input expression.
        /// </summary>
        public Expression<Func<TEntity, object>> ColumnInputExpression
        {
            // The base class keeps this value as an untyped object, so the getter casts it back. A
            // null field casts to null. A field holding some other type makes the cast throw
            // InvalidCastException.
            get
            {
                return (Expression<Func<TEntity, object>>)this.ColumnInputLambda;
            }
            set
            {
                // This setter and every setter below follow one rule. The value is stored on the
                // base field first, so the getter reflects it at once. A callback is then queued
                // that copies the same expression onto the bulk operation when the callbacks run.
                this.ColumnInputLambda = value;
                // Captures value, so each queued callback keeps the expression from its own
                // assignment. Setting the property three times queues three callbacks, for example
                // with expressions A, B and C, and each callback carries one of them.
                this.ActionCallbacks.Add(x => ((BulkOperation<TEntity>)x).ColumnInputExpression = value);
            }
        }

        /// <summary>
        /// Gets or sets the column input output expression.
        /// </summary>
        public Expression<Func<TEntity, object>> ColumnInputOutputExpression
        {
            get
            {
                // This property and the others below are stored in fields of the base class. Use the
                // field named here when reading or changing this setting.
                return (Expression<Func<TEntity, object>>)this.ColumnInputOutputLambda;
            }
            set
            {
                // Assigning null is accepted. It stores null and still queues a callback that
                // passes null on to the bulk operation.
                this.ColumnInputOutputLambda = value;
                this.ActionCallbacks.Add(x => ((BulkOperation<TEntity>)x).ColumnInputOutputExpression = value);
            }
        }

        /// <summary>
        /// Gets or sets the column output expression.
        /// </summary>
        public Expression<Func<TEntity, object>> ColumnOutputExpression
        {
            get
            {
                // The getter casts the value from its base field. If that field was set elsewhere
                // to a different delegate type, this cast throws InvalidCastException.
                return (Expression<Func<TEntity, object>>)this.ColumnOutputLambda;
            }
            set
            {
                this.ColumnOutputLambda = value;
                this.ActionCallbacks.Add(x => ((BulkOperation<TEntity>)x).ColumnOutputExpression = value);
            }
        }

        /// <summary>
        /// Gets or sets the auto map key expression.
        /// </summary>
        public Expression<Func<TEntity, object>> AutoMapKeyExpression
        {
            get
            {
                return (Expression<Func<TEntity, object>>)this.autoMapKeyExpression;
            }
            set
            {
                // Key and identity mapping expressions are stored in their own base fields.
                // Changing one does not affect the other.
                this.autoMapKeyExpression = value;
                this.ActionCallbacks.Add(x => ((BulkOperation<TEntity>)x).AutoMapKeyExpression = value);
            }
        }

        /// <summary>
        /// Gets or sets the automatically map identity expression.
        /// </summary>
        public Expression<Func<TEntity, object>> AutoMapIdentityExpression
        {
            get
            {
                return (Expression<Func<TEntity, object>>)this.AutoMapIdentityExpressionValue;
            }
            set
            {
                // Same pattern as the other setters. Reading AutoMapIdentityExpression after
                // assignment returns the stored expression even before any callback has run.
                this.AutoMapIdentityExpressionValue = value;
                this.ActionCallbacks.Add(x => ((BulkOperation<TEntity>)x).AutoMapIdentityExpression = value);
            }
        }

        /// <summary>
        /// Gets or sets the column primary key expression.
        /// </summary>
        public Expression<Func<TEntity, object>> ColumnPrimaryKeyExpression
        {
            get
            {
                return (Expression<Func<TEntity, object>>)this.ColumnPrimaryKeyLambda;
            }
            set
            {
                // The primary key expression goes to ColumnPrimaryKeyLambda. Changing that field
                // directly on the base class changes what this getter returns, but does not queue
                // a callback.
                this.ColumnPrimaryKeyLambda = value;
                this.ActionCallbacks.Add(x => ((BulkOperation<TEntity>)x).ColumnPrimaryKeyExpression = value);
            }
        }

        /// <summary>
        /// Gets or sets the column synchronize delete key subset expression.
        /// </summary>
        public Expression<Func<TEntity, object>> ColumnSynchronizeDeleteKeySubsetExpression
        {
            get
            {
                return (Expression<Func<TEntity, object>>)this.ColumnSynchronizeDeleteKeySubsetLambda;
            }
            set
            {
                // The subset expression for synchronize delete keys has its own stored value and
                // callback. It is passed on independently of ColumnPrimaryKeyExpression.
                this.ColumnSynchronizeDeleteKeySubsetLambda = value;
                this.ActionCallbacks.Add(x => ((BulkOperation<TEntity>)x).ColumnSynchronizeDeleteKeySubsetExpression = value);
            }
        }

        /// <summary>
        /// Gets or sets the ignore on insert expression.
        /// </summary>
        public Expression<Func<TEntity, object>> IgnoreOnInsertExpression
        {
            get
            {
                return (Expression<Func<TEntity, object>>)this.IgnoreOnInsertLambda;
            }
            set
            {
                // This setting is kept in IgnoreOnInsertLambda. Any other code that writes
                // that base field also changes what IgnoreOnInsertExpression returns.
                this.IgnoreOnInsertLambda = value;
                this.ActionCallbacks.Add(x => ((BulkOperation<TEntity>)x).IgnoreOnInsertExpression = value);
            }
        }

        /// <summary>
        /// Gets or sets the ignore column output expression.
        /// </summary>
        public Expression<Func<TEntity, object>> IgnoreColumnOutputExpression
        {
            get
            {
                return (Expression<Func<TEntity, object>>) this.IgnoreColumnOutputLambda;
            }
            set
            {
                this.IgnoreColumnOutputLambda = value;
                this.ActionCallbacks.Add(x => ((BulkOperation<TEntity>)x).IgnoreColumnOutputExpression = value);
            }
        }

        /// <summary>
        /// Gets or sets the ignore on update expression.
        /// </summary>
        public Expression<Func<TEntity, object>> IgnoreOnUpdateExpression
        {
            get
            {
                return (Expression<Func<TEntity, object>>)this.IgnoreOnUpdateLambda;
            }
            set
            {
                // Each ignore setting for insert, update, merge and synchronize uses a separate
                // field and a separate callback, so setting one never clears another.
                this.IgnoreOnUpdateLambda = value;
                this.ActionCallbacks.Add(x => ((BulkOperation<TEntity>)x).IgnoreOnUpdateExpression = value);
            }
        }


        /// <summary>
        /// Gets or sets the ignore merge insert expression.
        /// </summary>
        public Expression<Func<TEntity, object>> IgnoreOnMergeInsertExpression
        {
            get
            {
                return (Expression<Func<TEntity, object>>)this.IgnoreOnMergeInsertLambda;
            }
            set
            {
                this.IgnoreOnMergeInsertLambda = value;
                this.ActionCallbacks.Add(x => ((BulkOperation<TEntity>)x).IgnoreOnMergeInsertExpression = value);
            }
        }


        /// <summary>
        /// Gets or sets the ignore merge update expression.
        /// </summary>
        public Expression<Func<TEntity, object>> IgnoreOnMergeUpdateExpression
        {
            get
            {
                return (Expression<Func<TEntity, object>>)this.IgnoreOnMergeUpdateLambda;
            }
            set
            {
                this.IgnoreOnMergeUpdateLambda = value;
                this.ActionCallbacks.Add(x => ((BulkOperation<TEntity>)x).IgnoreOnMergeUpdateExpression = value);
            }
        }

        /// <summary>
        /// Gets or sets the ignore synchronize insert expression.
        /// </summary>
        public Expression<Func<TEntity, object>> IgnoreOnSynchronizeInsertExpression
        {
            get
            {
                return (Expression<Func<TEntity, object>>)this.IgnoreOnSynchronizeInsertLambda;
            }
            set
            {
                this.IgnoreOnSynchronizeInsertLambda = value;
                this.ActionCallbacks.Add(x => ((BulkOperation<TEntity>)x).IgnoreOnSynchronizeInsertExpression = value);
            }
        }


        /// <summary>
        /// Gets or sets the ignore synchronize update expression.
        /// </summary>
        public Expression<Func<TEntity, object>> IgnoreOnSynchronizeUpdateExpression
        {
            get
            {
                return (Expression<Func<TEntity, object>>)this.IgnoreOnSynchronizeUpdateLambda;
            }
            set
            {
                this.IgnoreOnSynchronizeUpdateLambda = value;
                this.ActionCallbacks.Add(x => ((BulkOperation<TEntity>)x).IgnoreOnSynchronizeUpdateExpression = value);
            }
        }

        /// <summary>
        /// Gets or sets the merge matched and condition expression.
        /// </summary>

        public Expression<Func<TEntity, object>> MergeMatchedAndConditionExpression
        {
            get
            {
                return (Expression<Func<TEntity, object>>)this.MergeMatchedAndConditionLambda;
            }
            set
            {
                // This condition is kept in MergeMatchedAndConditionLambda. Other writers of that base field
                // change the value read here, but their writes queue no callback through this
                // property.
                this.MergeMatchedAndConditionLambda = value;
                this.ActionCallbacks.Add(x => ((BulkOperation<TEntity>)x).MergeMatchedAndConditionExpression = value);
            }
        }

        /// <summary>
        /// Gets or sets the merge matched and one not condition expression.
        /// </summary>
        public Expression<Func<TEntity, object>> MergeMatchedAndOneNotConditionExpression
        {
            get
            {
                return (Expression<Func<TEntity, object>>)this.MergeMatchedAndOneNotConditionLambda;
            }
            set
            {
                this.MergeMatchedAndOneNotConditionLambda = value;
                this.ActionCallbacks.Add(x => ((BulkOperation<TEntity>)x).MergeMatchedAndOneNotConditionExpression = value);
            }
        }

        /// <summary>
        /// Gets or sets the update matched and condition expression.
        /// </summary>

        public Expression<Func<TEntity, object>> UpdateMatchedAndConditionExpression
        {
            get
            {
                return (Expression<Func<TEntity, object>>)this.UpdateMatchedAndConditionLambda;
            }
            set
            {
                // This condition is kept in UpdateMatchedAndConditionLambda, and the next property uses
                // UpdateMatchedAndOneNotConditionLambda. Keep each property paired with its own field when editing, or
                // the getters and callbacks will drift apart.
                this.UpdateMatchedAndConditionLambda = value;
                this.ActionCallbacks.Add(x => ((BulkOperation<TEntity>)x).UpdateMatchedAndConditionExpression = value);
            }
        }

        /// <summary>
        /// Gets or sets the update matched and one not condition expression.
        /// </summary>
        public Expression<Func<TEntity, object>> UpdateMatchedAndOneNotConditionExpression
        {
            get
            {
                return (Expression<Func<TEntity, object>>)this.UpdateMatchedAndOneNotConditionLambda;
            }
            set
            {
                this.UpdateMatchedAndOneNotConditionLambda = value;
                this.ActionCallbacks.Add(x => ((BulkOperation<TEntity>)x).UpdateMatchedAndOneNotConditionExpression = value);
            }
        }

        /// <summary>
        /// Gets or sets the delete matched and condition expression.
        /// </summary>

        public Expression<Func<TEntity, object>> DeleteMatchedAndConditionExpression
        {
            get
            {
                return (Expression<Func<TEntity, object>>)this.DeleteMatchedAndConditionLambda;
            }
            set
            {
                this.DeleteMatchedAndConditionLambda = value;
                this.ActionCallbacks.Add(x => ((BulkOperation<TEntity>)x).DeleteMatchedAndConditionExpression = value);
            }
        }

        /// <summary>
        /// Gets or sets the delete matched and one not condition expression.
        /// </summary>
        public Expression<Func<TEntity, object>> DeleteMatchedAndOneNotConditionExpression
        {
            get
            {
                return (Expression<Func<TEntity, object>>)this.DeleteMatchedAndOneNotConditionLambda;
            }
            set
            {
                this.DeleteMatchedAndOneNotConditionLambda = value;
                this.ActionCallbacks.Add(x => ((BulkOperation<TEntity>)x).DeleteMatchedAndOneNotConditionExpression = value);
            }
        }

        /// <summary>
        /// Gets or sets the synchronize matched and condition expression.
        /// </summary>

        public Expression<Func<TEntity, object>> SynchronizeMatchedAndConditionExpression
        {
            get
            {
                return (Expression<Func<TEntity, object>>)this.SynchronizeMatchedAndConditionLambda;
            }
            set
            {
                // Synchronize conditions are kept in SynchronizeMatchedAndConditionLambda and
                // SynchronizeMatchedAndOneNotConditionLambda. These fields are only where the values are stored; what
                // they do is decided by the property each callback assigns.
                this.SynchronizeMatchedAndConditionLambda = value;
                this.ActionCallbacks.Add(x => ((BulkOperation<TEntity>)x).SynchronizeMatchedAndConditionExpression = value);
            }
        }

        /// <summary>
        /// Gets or sets the synchronize matched and one not condition expression.
        /// </summary>
        public Expression<Func<TEntity, object>> SynchronizeMatchedAndOneNotConditionExpression
        {
            get
            {
                return (Expression<Func<TEntity, object>>)this.SynchronizeMatchedAndOneNotConditionLambda;
            }
            set
            {
                this.SynchronizeMatchedAndOneNotConditionLambda = value;
                this.ActionCallbacks.Add(x => ((BulkOperation<TEntity>)x).SynchronizeMatchedAndOneNotConditionExpression = value);
            }
        }

        /// <summary>
        /// Gets or sets the ignore merge matched and condition expression.
        /// </summary>

        public Expression<Func<TEntity, object>> IgnoreOnMergeMatchedAndConditionExpression
        {
            get
            {
                return (Expression<Func<TEntity, object>>)this.IgnoreOnMergeMatchedAndConditionLambda;
            }
            set
            {
                // Each ignore-condition property below is stored in a base field named after it
                // (Lambda for Expression), such as IgnoreOnMergeMatchedAndConditionLambda, IgnoreOnDeleteMatchedAndConditionLambda or IgnoreOnUpdateMatchedAndConditionLambda. The
                // pairing must stay one-to-one so that each getter returns what its own setter
                // stored.
                this.IgnoreOnMergeMatchedAndConditionLambda = value;
                this.ActionCallbacks.Add(x => ((BulkOperation<TEntity>)x).IgnoreOnMergeMatchedAndConditionExpression = value);
            }
        }

        /// <summary>
        /// Gets or sets the ignore merge matched and one not condition expression.
        /// </summary>
        public Expression<Func<TEntity, object>> IgnoreOnMergeMatchedAndOneNotConditionExpression
        {
            get
            {
                return (Expression<Func<TEntity, object>>)this.IgnoreOnMergeMatchedAndOneNotConditionLambda;
            }
            set
            {
                this.IgnoreOnMergeMatchedAndOneNotConditionLambda = value;
                this.ActionCallbacks.Add(x => ((BulkOperation<TEntity>)x).IgnoreOnMergeMatchedAndOneNotConditionExpression = value);
            }
        }

        /// <summary>
        /// Gets or sets the ignore delete matched and condition expression.
        /// </summary>
        public Expression<Func<TEntity, object>> IgnoreOnDeleteMatchedAndConditionExpression
        {
            get
            {
                return (Expression<Func<TEntity, object>>)this.IgnoreOnDeleteMatchedAndConditionLambda;
            }
            set
            {
                this.IgnoreOnDeleteMatchedAndConditionLambda = value;
                this.ActionCallbacks.Add(x => ((BulkOperation<TEntity>)x).IgnoreOnDeleteMatchedAndConditionExpression = value);
            }
        }

        /// <summary>
        /// Gets or sets the ignore delete matched and one not condition expression.
        /// </summary>
        public Expression<Func<TEntity, object>> IgnoreOnDeleteMatchedAndOneNotConditionExpression
        {
            get
            {
                return (Expression<Func<TEntity, object>>)this.IgnoreOnDeleteMatchedAndOneNotConditionLambda;
            }
            set
            {
                this.IgnoreOnDeleteMatchedAndOneNotConditionLambda = value;
                this.ActionCallbacks.Add(x => ((BulkOperation<TEntity>)x).IgnoreOnDeleteMatchedAndOneNotConditionExpression = value);
            }
        }

        /// <summary>
        /// Gets or sets the ignore update matched and condition expression.
        /// </summary>
        public Expression<Func<TEntity, object>> IgnoreOnUpdateMatchedAndConditionExpression
        {
            get
            {
                return (Expression<Func<TEntity, object>>)this.IgnoreOnUpdateMatchedAndConditionLambda;
            }
            set
            {
                this.IgnoreOnUpdateMatchedAndConditionLambda = value;
                this.ActionCallbacks.Add(x => ((BulkOperation<TEntity>)x).IgnoreOnUpdateMatchedAndConditionExpression = value);
            }
        }

        /// <summary>
        /// Gets or sets the ignore update matched and one not condition expression.
        /// </summary>
        public Expression<Func<TEntity, object>> IgnoreOnUpdateMatchedAndOneNotConditionExpression
        {
            get
            {
                return (Expression<Func<TEntity, object>>)this.IgnoreOnUpdateMatchedAndOneNotConditionLambda;
            }
            set
            {
                this.IgnoreOnUpdateMatchedAndOneNotConditionLambda = value;
                this.ActionCallbacks.Add(x => ((BulkOperation<TEntity>)x).IgnoreOnUpdateMatchedAndOneNotConditionExpression = value);
            }
        }

        /// <summary>
        /// Gets or sets the ignore synchronize matched and condition expression.
        /// </summary>
        public Expression<Func<TEntity, object>> IgnoreOnSynchronizeMatchedAndConditionExpression
        {
            get
            {
                return (Expression<Func<TEntity, object>>)this.IgnoreOnSynchronizeMatchedAndConditionLambda;
            }
            set
            {
                this.IgnoreOnSynchronizeMatchedAndConditionLambda = value;
                this.ActionCallbacks.Add(x => ((BulkOperation<TEntity>)x).IgnoreOnSynchronizeMatchedAndConditionExpression = value);
            }
        }

        /// <summary>
        /// Gets or sets the ignore synchronize matched and one not condition expression.
        /// </summary>
        public Expression<Func<TEntity, object>> IgnoreOnSynchronizeMatchedAndOneNotConditionExpression
        {
            get
            {
                return (Expression<Func<TEntity, object>>)this.IgnoreOnSynchronizeMatchedAndOneNotConditionLambda;
            }
            set
            {
                this.IgnoreOnSynchronizeMatchedAndOneNotConditionLambda = value;
                this.ActionCallbacks.Add(x => ((BulkOperation<TEntity>)x).IgnoreOnSynchronizeMatchedAndOneNotConditionExpression = value);
            }
        }

        /// <summary>
        /// Gets or sets the coalesce on merge update expression.
        /// </summary>

        public Expression<Func<TEntity, object>> CoalesceOnMergeUpdateExpression
        {
            get
            {
                return (Expression<Func<TEntity, object>>)this.MergeUpdateCoalesceExpression;
            }
            set
            {
                // Coalesce settings for merge, synchronize and plain update each come in a source
                // form and a destination form. That gives six separate fields and six separate
                // callbacks, and none of them implies another.
                this.MergeUpdateCoalesceExpression = value;
                this.ActionCallbacks.Add(x => ((BulkOperation<TEntity>)x).CoalesceOnMergeUpdateExpression = value);
            }
        }

        /// <summary>
        /// Gets or sets the coalesce destination on merge update expression.
        /// </summary>

        public Expression<Func<TEntity, object>> CoalesceDestinationOnMergeUpdateExpression
        {
            get
            {
                return (Expression<Func<TEntity, object>>)this.MergeUpdateCoalesceDestinationExpression;
            }
            set
            {
                this.MergeUpdateCoalesceDestinationExpression = value;
                this.ActionCallbacks.Add(x => ((BulkOperation<TEntity>)x).CoalesceDestinationOnMergeUpdateExpression = value);
            }
        }

        /// <summary>
        /// Gets or sets the coalesce on synchronize update expression.
        /// </summary>

        public Expression<Func<TEntity, object>> CoalesceOnSynchronizeUpdateExpression
        {
            get
            {
                return (Expression<Func<TEntity, object>>)this.CoalesceOnSynchronizeUpdateLambda;
            }
            set
            {
                // This value is kept in CoalesceOnSynchronizeUpdateLambda, and the following properties use
                // CoalesceDestinationOnSynchronizeUpdateLambda, CoalesceOnUpdateLambda and CoalesceDestinationOnUpdateLambda. Typed LambdaExpression,
                // these fields hold coalesce column selectors of type Expression<Func<TEntity,
                // object>>.
                this.CoalesceOnSynchronizeUpdateLambda = value;
                this.ActionCallbacks.Add(x => ((BulkOperation<TEntity>)x).CoalesceOnSynchronizeUpdateExpression = value);
            }
        }

        /// <summary>
        /// Gets or sets the coalesce destination on synchronize update expression.
        /// </summary>

        public Expression<Func<TEntity, object>> CoalesceDestinationOnSynchronizeUpdateExpression
        {
            get
            {
                return (Expression<Func<TEntity, object>>)this.CoalesceDestinationOnSynchronizeUpdateLambda;
            }
            set
            {
                this.CoalesceDestinationOnSynchronizeUpdateLambda = value;
                this.ActionCallbacks.Add(x => ((BulkOperation<TEntity>)x).CoalesceDestinationOnSynchronizeUpdateExpression = value);
            }
        }

        /// <summary>
        /// Gets or sets the coalesce on update expression.
        /// </summary>

        public Expression<Func<TEntity, object>> CoalesceOnUpdateExpression
        {
            get
            {
                return (Expression<Func<TEntity, object>>)this.CoalesceOnUpdateLambda;
            }
            set
            {
                this.CoalesceOnUpdateLambda = value;
                this.ActionCallbacks.Add(x => ((BulkOperation<TEntity>)x).CoalesceOnUpdateExpression = value);
            }
        }

        /// <summary>
        /// Gets or sets the coalesce destination on update expression.
        /// </summary>

        public Expression<Func<TEntity, object>> CoalesceDestinationOnUpdateExpression
        {
            get
            {
                return (Expression<Func<TEntity, object>>)this.CoalesceDestinationOnUpdateLambda;
            }
            set
            {
                this.CoalesceDestinationOnUpdateLambda = value;
                this.ActionCallbacks.Add(x => ((BulkOperation<TEntity>)x).CoalesceDestinationOnUpdateExpression = value);
            }
        }

        /// <summary>
        /// Gets or sets the on merge update input expression.
        /// </summary>

        public Expression<Func<TEntity, object>> OnMergeUpdateInputExpression
        {
            get
            {
                return (Expression<Func<TEntity, object>>)this.MergeUpdateInputExpression;
            }
            set
            {
                // Input expressions for merge update and merge insert are separate. Setting only
                // the update one leaves the insert one at whatever value its field already holds.
                this.MergeUpdateInputExpression = value;
                this.ActionCallbacks.Add(x => ((BulkOperation<TEntity>)x).OnMergeUpdateInputExpression = value);
            }
        }

        /// <summary>
        /// Gets or sets the on merge insert input expression.
        /// </summary>

        public Expression<Func<TEntity, object>> OnMergeInsertInputExpression
        {
            get
            {
                return (Expression<Func<TEntity, object>>)this.MergeInsertInputExpression;
            }
            set
            {
                this.MergeInsertInputExpression = value;
                this.ActionCallbacks.Add(x => ((BulkOperation<TEntity>)x).OnMergeInsertInputExpression = value);
            }
        }


        /// <summary>
        /// Gets or sets the on synchronize update input expression.
        /// </summary>
        public Expression<Func<TEntity, object>> OnSynchronizeUpdateInputExpression
        {
            get
            {
                return (Expression<Func<TEntity, object>>)this.OnSynchronizeUpdateInputLambda;
            }
            set
            {
                // The synchronize input expressions are kept in OnSynchronizeUpdateInputLambda and
                // OnSynchronizeInsertInputLambda. The cast in each getter depends on nothing else writing an
                // incompatible type into those fields.
                this.OnSynchronizeUpdateInputLambda = value;
                this.ActionCallbacks.Add(x => ((BulkOperation<TEntity>)x).OnSynchronizeUpdateInputExpression = value);
            }
        }

        /// <summary>
        /// Gets or sets the on synchronize insert input expression.
        /// </summary>
        public Expression<Func<TEntity, object>> OnSynchronizeInsertInputExpression
        {
            get
            {
                return (Expression<Func<TEntity, object>>)this.OnSynchronizeInsertInputLambda;
            }
            set
            {
                this.OnSynchronizeInsertInputLambda = value;
                this.ActionCallbacks.Add(x => ((BulkOperation<TEntity>)x).OnSynchronizeInsertInputExpression = value);
            }
        }


        /// <summary>
        /// Gets or sets the column staging table formula expression.
        /// </summary>
        public Expression<Func<TEntity, object>> ColumnStagingTableFormulaExpression
        {
            get
            {
                return (Expression<Func<TEntity, object>>)this.ColumnStagingTableFormulaLambda;
            }
            set
            {
                // The staging table formula is kept in ColumnStagingTableFormulaLambda. As with every setter here,
                // assigning it again queues another callback rather than replacing the earlier
                // one.
                this.ColumnStagingTableFormulaLambda = value;
                this.ActionCallbacks.Add(x => ((BulkOperation<TEntity>)x).ColumnStagingTableFormulaExpression = value);
            }
        }


    }
}
