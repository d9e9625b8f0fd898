using System;
using System.Collections.Generic;
using System.Linq.Expressions;

namespace GarbeNia
{
    /// <summary>Represents bulk options.</summary>
    public class BulkOperationOptions<TEntity> : BulkOperationOptions where TEntity : class
    {
        /// <summary>Constructor</summary>
        public BulkOperationOptions()
            : base() { }


        /// <summary>Gets or sets the column mapping collection.</summary>
        /// <value>The column mapping collection.</value>
        public List<ColumnMapping<TEntity>> ColumnMappings
        {
            get { return this.ColumnMappingList2; }
            // Unlike the other members, only this setter replaces a list. Adding items through the
            // getter queues nothing, so the operation only sees them if it gets this same list
            // through another path.
            set
            {
                // The list is stored by reference. Items added to it after this set are also seen
                // by the operation, because the queued action passes on the same list instance.
                this.ColumnMappingList2 = value;
                // Each set queues one more action and never removes earlier ones, so setting this
                // twice queues two copies. When the queue is replayed in list order, the later
                // value is applied last. The lambda captures this call's value, not the property,
                // so it applies the list given here.
                this.PostOperationActions.Add(i => ((BulkOperation<TEntity>)i).ColumnMappings = value);
            }
        }

        /// <summary>
        /// Starts as an empty list, so the getter never returns null unless a caller assigns null.
        /// </summary>
        internal List<ColumnMapping<TEntity>> ColumnMappingList2 = new List<ColumnMapping<TEntity>>();

        /// <summary>Gets or sets the column input lambda expression.</summary>
        /// <value>The column input lambda expression.</value>
        public Expression<Func<TEntity, object>> ColumnInputExpression
        {
            // The cast succeeds for null and for any value stored through this setter. It throws
            // InvalidCastException if the base field holds an object of another type.
            get { return (Expression<Func<TEntity, object>>)this.ColumnInputLambda; }
            set
            {
                // Stored before queuing, so reading the property right after setting it returns
                // the new value even though the operation is not configured yet.
                this.ColumnInputLambda = value;
                // The queued action casts its argument to BulkOperation<TEntity>. Replaying it
                // against an operation of another entity type throws InvalidCastException when it
                // runs, not when this is set.
                this.PostOperationActions.Add(i => ((BulkOperation<TEntity>)i).ColumnInputExpression = value);
            }
        }


        /// <summary>Gets or sets the column input/output lambda expression.</summary>
        /// <value>The column input/output lambda expression.</value>
        public Expression<Func<TEntity, object>> ColumnInputOutputExpression
        {
            get { return (Expression<Func<TEntity, object>>)this.ColumnInputOutputLambda; }
            set
            {
                this.ColumnInputOutputLambda = value;
                // Same capture rule as above: the value given to this call is what the operation
                // receives, even if the property is set again later.
                this.PostOperationActions.Add(i => ((BulkOperation<TEntity>)i).ColumnInputOutputExpression = value);
            }
        }

        /// <summary>Gets or sets the column output lambda expression.</summary>
        /// <value>The column output lambda expression.</value>
        public Expression<Func<TEntity, object>> ColumnOutputExpression
        {
            get { return (Expression<Func<TEntity, object>>)this.ColumnOutputLambda; }
            set
            {
                this.ColumnOutputLambda = value;
                // Each assignment, including assigning null, adds a queued action. Assigning null
                // therefore also clears the value on the operation when replayed.
                this.PostOperationActions.Add(i => ((BulkOperation<TEntity>)i).ColumnOutputExpression = value);
            }
        }



        /// <summary>Gets or sets the auto map key lambda expression.</summary>
        /// <value>The auto map key lambda expression.</value>
        public Expression<Func<TEntity, object>> AutoMapKeyExpression
        {
            get { return (Expression<Func<TEntity, object>>)this.AutoMapKeyLambda; }
            set
            {
                this.AutoMapKeyLambda = value;
                // Queued per call; setting key and identity selectors in either order queues them
                // in that order.
                this.PostOperationActions.Add(i => ((BulkOperation<TEntity>)i).AutoMapKeyExpression = value);
            }
        }

        /// <summary>Gets or sets the auto map identity lambda expression.</summary>
        /// <value>The auto map identity lambda expression.</value>
        public Expression<Func<TEntity, object>> AutoMapIdentityExpression
        {
            get { return (Expression<Func<TEntity, object>>)this.AutoMapIdentityLambda; }
            set
            {
                this.AutoMapIdentityLambda = value;
                // Same queuing rule: one action per set, applied in the order the sets happened.
                this.PostOperationActions.Add(i => ((BulkOperation<TEntity>)i).AutoMapIdentityExpression = value);
            }
        }

        /// <summary>Gets or sets the column primary key lambda expression.</summary>
        /// <value>The column primary key lambda expression.</value>
        public Expression<Func<TEntity, object>> ColumnPrimaryKeyExpression
        {
            get { return (Expression<Func<TEntity, object>>)this.ColumnPrimaryKeyLambda; }
            set
            {
                this.ColumnPrimaryKeyLambda = value;
                // The operation receives the same expression instance. No copy is made here, so a
                // tree built once can be shared by several options objects.
                this.PostOperationActions.Add(i => ((BulkOperation<TEntity>)i).ColumnPrimaryKeyExpression = value);
            }
        }


        /// <summary>Gets or sets the column synchronize delete key subset lambda expression.</summary>
        /// <value>The column synchronize delete key subset lambda expression.</value>
        public Expression<Func<TEntity, object>> ColumnSynchronizeDeleteKeySubsetExpression
        {
            get { return (Expression<Func<TEntity, object>>)this.ColumnSynchronizeDeleteKeySubsetLambda; }
            set
            {
                this.ColumnSynchronizeDeleteKeySubsetLambda = value;
                // Queued like the others. The subset selector is only copied over, and nothing
                // here checks it against the primary key selector.
                this.PostOperationActions.Add(i => ((BulkOperation<TEntity>)i).ColumnSynchronizeDeleteKeySubsetExpression = value);
            }
        }





        /// <summary>Gets or sets the ignore on insert lambda expression.</summary>
        /// <value>The ignore on insert lambda expression.</value>
        public Expression<Func<TEntity, object>> IgnoreOnInsertExpression
        {
            get { return (Expression<Func<TEntity, object>>)this.IgnoreOnInsertLambda; }
            set
            {
                this.IgnoreOnInsertLambda = value;
                // One queued action per assignment; repeated sets grow the queue.
                this.PostOperationActions.Add(i => ((BulkOperation<TEntity>)i).IgnoreOnInsertExpression = value);
            }
        }

        /// <summary>Gets or sets the ignore column output lambda expression.</summary>
        /// <value>The ignore column output lambda expression.</value>
        public Expression<Func<TEntity, object>> IgnoreColumnOutputExpression
        {
            // The getter returns whatever was last written to this base field. Any other member
            // that writes the same field changes what this property reports.
            get { return (Expression<Func<TEntity, object>>)this.IgnoreColumnOutputLambda; }
            set
            {
                // The value goes into a base field under another name. Keep the getter and setter
                // on the same field, or reading back after a set stops matching.
                this.IgnoreColumnOutputLambda = value;
                this.PostOperationActions.Add(i => ((BulkOperation<TEntity>)i).IgnoreColumnOutputExpression = value);
            }
        }

        /// <summary>Gets or sets the ignore on update lambda expression.</summary>
        /// <value>The ignore on update lambda expression.</value>
        public Expression<Func<TEntity, object>> IgnoreOnUpdateExpression
        {
            get { return (Expression<Func<TEntity, object>>)this.IgnoreOnUpdateLambda; }
            set
            {
                this.IgnoreOnUpdateLambda = value;
                // Queued per set, like the other ignore rules.
                this.PostOperationActions.Add(i => ((BulkOperation<TEntity>)i).IgnoreOnUpdateExpression = value);
            }
        }



        /// <summary>Gets or sets the ignore on merge insert lambda expression.</summary>
        /// <value>The ignore on merge insert lambda expression.</value>
        public Expression<Func<TEntity, object>> IgnoreOnMergeInsertExpression
        {
            get { return (Expression<Func<TEntity, object>>)this.IgnoreOnMergeInsertLambda; }
            set
            {
                this.IgnoreOnMergeInsertLambda = value;
                // Queued per set. The merge insert and merge update ignore rules are separate
                // entries and are applied independently.
                this.PostOperationActions.Add(i => ((BulkOperation<TEntity>)i).IgnoreOnMergeInsertExpression = value);
            }
        }

        /// <summary>Gets or sets the ignore on merge update lambda expression.</summary>
        /// <value>The ignore on merge update lambda expression.</value>
        public Expression<Func<TEntity, object>> IgnoreOnMergeUpdateExpression
        {
            get { return (Expression<Func<TEntity, object>>)this.IgnoreOnMergeUpdateLambda; }
            set
            {
                this.IgnoreOnMergeUpdateLambda = value;
                // Same queuing rule as the merge insert rule above.
                this.PostOperationActions.Add(i => ((BulkOperation<TEntity>)i).IgnoreOnMergeUpdateExpression = value);
            }
        }

        /// <summary>Gets or sets the ignore on synchronize insert lambda expression.</summary>
        /// <value>The ignore on synchronize insert lambda expression.</value>
        public Expression<Func<TEntity, object>> IgnoreOnSynchronizeInsertExpression
        {
            get { return (Expression<Func<TEntity, object>>)this.IgnoreOnSynchronizeInsertLambda; }
            set
            {
                this.IgnoreOnSynchronizeInsertLambda = value;
                // Queued per set. The synchronize insert and update ignore rules are independent
                // entries.
                this.PostOperationActions.Add(i => ((BulkOperation<TEntity>)i).IgnoreOnSynchronizeInsertExpression = value);
            }
        }

        /// <summary>Gets or sets the ignore on synchronize update lambda expression.</summary>
        /// <value>The ignore on synchronize update lambda expression.</value>
        public Expression<Func<TEntity, object>> IgnoreOnSynchronizeUpdateExpression
        {
            get { return (Expression<Func<TEntity, object>>)this.IgnoreOnSynchronizeUpdateLambda; }
            set
            {
                this.IgnoreOnSynchronizeUpdateLambda = value;
                // Same queuing rule as the synchronize insert rule.
                this.PostOperationActions.Add(i => ((BulkOperation<TEntity>)i).IgnoreOnSynchronizeUpdateExpression = value);
            }
        }




        /// <summary>Gets or sets the merge matched and condition lambda expression.</summary>
        /// <value>The merge matched and condition lambda expression.</value>
        public Expression<Func<TEntity, object>> MergeMatchedAndConditionExpression
        {
            get { return (Expression<Func<TEntity, object>>)this.MergeMatchedAndConditionLambda; }
            set
            {
                this.MergeMatchedAndConditionLambda = value;
                // The condition is passed on unchanged; this class does not compile or check the
                // expression.
                this.PostOperationActions.Add(i => ((BulkOperation<TEntity>)i).MergeMatchedAndConditionExpression = value);
            }
        }
        /// <summary>Gets or sets the merge matched and one not condition lambda expression.</summary>
        /// <value>The merge matched and one not condition lambda expression.</value>
        public Expression<Func<TEntity, object>> MergeMatchedAndOneNotConditionExpression
        {
            get { return (Expression<Func<TEntity, object>>)this.MergeMatchedAndOneNotConditionLambda; }
            set
            {
                this.MergeMatchedAndOneNotConditionLambda = value;
                // Queued after any earlier sets, so a later set overrides an earlier one when
                // replayed in order.
                this.PostOperationActions.Add(i => ((BulkOperation<TEntity>)i).MergeMatchedAndOneNotConditionExpression = value);
            }
        }
        /// <summary>Gets or sets the update matched and condition lambda expression.</summary>
        /// <value>The update matched and condition lambda expression.</value>
        public Expression<Func<TEntity, object>> UpdateMatchedAndConditionExpression
        {
            // Reads a base field named differently from the property. Whatever that field holds is
            // what this returns.
            get { return (Expression<Func<TEntity, object>>)this.UpdateMatchedAndConditionLambda; }
            set
            {
                this.UpdateMatchedAndConditionLambda = value;
                // The stored field and the operation property differ in name, but both receive the
                // same value in this setter.
                this.PostOperationActions.Add(i => ((BulkOperation<TEntity>)i).UpdateMatchedAndConditionExpression = value);
            }
        }

        /// <summary>Gets or sets the update matched and one not condition lambda expression.</summary>
        /// <value>The update matched and one not condition lambda expression.</value>
        public Expression<Func<TEntity, object>> UpdateMatchedAndOneNotConditionExpression
        {
            get { return (Expression<Func<TEntity, object>>)this.UpdateMatchedAndOneNotConditionLambda; }
            set
            {
                this.UpdateMatchedAndOneNotConditionLambda = value;
                // Queued per set, like the other condition selectors.
                this.PostOperationActions.Add(i => ((BulkOperation<TEntity>)i).UpdateMatchedAndOneNotConditionExpression = value);
            }
        }

        /// <summary>Gets or sets the delete matched and condition lambda expression.</summary>
        /// <value>The delete matched and condition lambda expression.</value>
        public Expression<Func<TEntity, object>> DeleteMatchedAndConditionExpression
        {
            get { return (Expression<Func<TEntity, object>>)this.DeleteMatchedAndConditionLambda; }
            set
            {
                this.DeleteMatchedAndConditionLambda = value;
                // Queued per set. The delete condition is applied only when the queue is replayed
                // against the operation.
                this.PostOperationActions.Add(i => ((BulkOperation<TEntity>)i).DeleteMatchedAndConditionExpression = value);
            }
        }

        /// <summary>Gets or sets the delete matched and one not condition lambda expression.</summary>
        /// <value>The delete matched and one not condition lambda expression.</value>
        public Expression<Func<TEntity, object>> DeleteMatchedAndOneNotConditionExpression
        {
            get { return (Expression<Func<TEntity, object>>)this.DeleteMatchedAndOneNotConditionLambda; }
            set
            {
                this.DeleteMatchedAndOneNotConditionLambda = value;
                // Same rule: one action per assignment, replayed in order.
                this.PostOperationActions.Add(i => ((BulkOperation<TEntity>)i).DeleteMatchedAndOneNotConditionExpression = value);
            }
        }

        /// <summary>Gets or sets the synchronize matched and condition lambda expression.</summary>
        /// <value>The synchronize matched and condition lambda expression.</value>
        public Expression<Func<TEntity, object>> SynchronizeMatchedAndConditionExpression
        {
            // The getter reads a base field under another name. Writes to that field from
            // elsewhere show up here.
            get { return (Expression<Func<TEntity, object>>)this.SynchronizeMatchedAndConditionLambda; }
            set
            {
                this.SynchronizeMatchedAndConditionLambda = value;
                // Stored and queued in the same call, so the stored value and the queued one
                // always match for this assignment.
                this.PostOperationActions.Add(i => ((BulkOperation<TEntity>)i).SynchronizeMatchedAndConditionExpression = value);
            }
        }

        /// <summary>Gets or sets the synchronize matched and one not condition lambda expression.</summary>
        /// <value>The synchronize matched and one not condition lambda expression.</value>
        public Expression<Func<TEntity, object>> SynchronizeMatchedAndOneNotConditionExpression
        {
            get { return (Expression<Func<TEntity, object>>)this.SynchronizeMatchedAndOneNotConditionLambda; }
            set
            {
                this.SynchronizeMatchedAndOneNotConditionLambda = value;
                // Same pairing of base field and queued action as the condition above.
                this.PostOperationActions.Add(i => ((BulkOperation<TEntity>)i).SynchronizeMatchedAndOneNotConditionExpression = value);
            }
        }

        /// <summary>Gets or sets the ignore on merge matched and condition lambda expression.</summary>
        /// <value>The ignore on merge matched and condition lambda expression.</value>
        public Expression<Func<TEntity, object>> IgnoreOnMergeMatchedAndConditionExpression
        {
            get { return (Expression<Func<TEntity, object>>)this.IgnoreOnMergeMatchedAndConditionValue; }
            set
            {
                this.IgnoreOnMergeMatchedAndConditionValue = value;
                // Queued per set; the stored value is returned by the getter before any replay.
                this.PostOperationActions.Add(i => ((BulkOperation<TEntity>)i).IgnoreOnMergeMatchedAndConditionExpression = value);
            }
        }

        /// <summary>Gets or sets the ignore on merge matched and one not condition lambda expression.</summary>
        /// <value>The ignore on merge matched and one not condition lambda expression.</value>
        public Expression<Func<TEntity, object>> IgnoreOnMergeMatchedAndOneNotConditionExpression
        {
            get { return (Expression<Func<TEntity, object>>)this.IgnoreOnMergeMatchedAndOneNotConditionValue; }
            set
            {
                this.IgnoreOnMergeMatchedAndOneNotConditionValue = value;
                // Same queuing rule as the merge matched ignore condition above.
                this.PostOperationActions.Add(i => ((BulkOperation<TEntity>)i).IgnoreOnMergeMatchedAndOneNotConditionExpression = value);
            }
        }

        /// <summary>Gets or sets the ignore on delete matched and condition lambda expression.</summary>
        /// <value>The ignore on delete matched and condition lambda expression.</value>
        public Expression<Func<TEntity, object>> IgnoreOnDeleteMatchedAndConditionExpression
        {
            get { return (Expression<Func<TEntity, object>>)this.IgnoreOnDeleteMatchedAndConditionLambda; }
            set
            {
                // Backed by a base field with an unrelated name. Keep this setter and its getter
                // on the same field.
                this.IgnoreOnDeleteMatchedAndConditionLambda = value;
                this.PostOperationActions.Add(i => ((BulkOperation<TEntity>)i).IgnoreOnDeleteMatchedAndConditionExpression = value);
            }
        }

        /// <summary>Gets or sets the ignore on delete matched and one not condition lambda expression.</summary>
        /// <value>The ignore on delete matched and one not condition lambda expression.</value>
        public Expression<Func<TEntity, object>> IgnoreOnDeleteMatchedAndOneNotConditionExpression
        {
            get { return (Expression<Func<TEntity, object>>)this.IgnoreOnDeleteMatchedAndOneNotConditionLambda; }
            set
            {
                this.IgnoreOnDeleteMatchedAndOneNotConditionLambda = value;
                // Same shared-field rule as the delete matched ignore condition above.
                this.PostOperationActions.Add(i => ((BulkOperation<TEntity>)i).IgnoreOnDeleteMatchedAndOneNotConditionExpression = value);
            }
        }

        /// <summary>Gets or sets the ignore on update matched and condition lambda expression.</summary>
        /// <value>The ignore on update matched and condition lambda expression.</value>
        public Expression<Func<TEntity, object>> IgnoreOnUpdateMatchedAndConditionExpression
        {
            get { return (Expression<Func<TEntity, object>>)this.IgnoreOnUpdateMatchedAndConditionLambda; }
            set
            {
                // The getter and setter both use the same base field; the operation gets the value
                // through the queued action.
                this.IgnoreOnUpdateMatchedAndConditionLambda = value;
                this.PostOperationActions.Add(i => ((BulkOperation<TEntity>)i).IgnoreOnUpdateMatchedAndConditionExpression = value);
            }
        }

        /// <summary>Gets or sets the ignore on update matched and one not condition lambda expression.</summary>
        /// <value>The ignore on update matched and one not condition lambda expression.</value>
        public Expression<Func<TEntity, object>> IgnoreOnUpdateMatchedAndOneNotConditionExpression
        {
            get { return (Expression<Func<TEntity, object>>)this.IgnoreOnUpdateMatchedAndOneNotConditionLambda; }
            set
            {
                // Same storage and queuing pattern as the update matched ignore condition.
                this.IgnoreOnUpdateMatchedAndOneNotConditionLambda = value;
                this.PostOperationActions.Add(i => ((BulkOperation<TEntity>)i).IgnoreOnUpdateMatchedAndOneNotConditionExpression = value);
            }
        }

        /// <summary>Gets or sets the ignore on synchronize matched and condition lambda expression.</summary>
        /// <value>The ignore on synchronize matched and condition lambda expression.</value>
        public Expression<Func<TEntity, object>> IgnoreOnSynchronizeMatchedAndConditionExpression
        {
            get { return (Expression<Func<TEntity, object>>)this.IgnoreOnSynchronizeMatchedAndConditionValue; }
            set
            {
                this.IgnoreOnSynchronizeMatchedAndConditionValue = value;
                // Queued per set, like the other ignore conditions.
                this.PostOperationActions.Add(i => ((BulkOperation<TEntity>)i).IgnoreOnSynchronizeMatchedAndConditionExpression = value);
            }
        }

        /// <summary>Gets or sets the ignore on synchronize matched and one not condition lambda expression.</summary>
        /// <value>The ignore on synchronize matched and one not condition lambda expression.</value>
        public Expression<Func<TEntity, object>> IgnoreOnSynchronizeMatchedAndOneNotConditionExpression
        {
            get { return (Expression<Func<TEntity, object>>)this.IgnoreOnSynchronizeMatchedAndOneNotConditionValue; }
            set
            {
                this.IgnoreOnSynchronizeMatchedAndOneNotConditionValue = value;
                // Same rule as the synchronize matched ignore condition above.
                this.PostOperationActions.Add(i => ((BulkOperation<TEntity>)i).IgnoreOnSynchronizeMatchedAndOneNotConditionExpression = value);
            }
        }



        /// <summary>Gets or sets the coalesce on merge update lambda expression.</summary>
        /// <value>The coalesce on merge update lambda expression.</value>
        public Expression<Func<TEntity, object>> CoalesceOnMergeUpdateExpression
        {
            get { return (Expression<Func<TEntity, object>>)this.CoalesceOnMergeUpdateValue; }
            set
            {
                this.CoalesceOnMergeUpdateValue = value;
                // The coalesce rule is only passed on here. This class does not decide which
                // columns it affects.
                this.PostOperationActions.Add(i => ((BulkOperation<TEntity>)i).CoalesceOnMergeUpdateExpression = value);
            }
        }

        /// <summary>Gets or sets the coalesce destination on merge update lambda expression.</summary>
        /// <value>The coalesce destination on merge update lambda expression.</value>
        public Expression<Func<TEntity, object>> CoalesceDestinationOnMergeUpdateExpression
        {
            get { return (Expression<Func<TEntity, object>>)this.CoalesceDestinationOnMergeUpdateValue; }
            set
            {
                this.CoalesceDestinationOnMergeUpdateValue = value;
                // Queued separately from the source coalesce rule, so either can be set without
                // the other.
                this.PostOperationActions.Add(i => ((BulkOperation<TEntity>)i).CoalesceDestinationOnMergeUpdateExpression = value);
            }
        }

        /// <summary>Gets or sets the coalesce on synchronize update lambda expression.</summary>
        /// <value>The coalesce on synchronize update lambda expression.</value>
        public Expression<Func<TEntity, object>> CoalesceOnSynchronizeUpdateExpression
        {
            get { return (Expression<Func<TEntity, object>>)this.CoalesceOnSynchronizeUpdateValue; }
            set
            {
                this.CoalesceOnSynchronizeUpdateValue = value;
                // Queued per set, independent of the merge update coalesce rules.
                this.PostOperationActions.Add(i => ((BulkOperation<TEntity>)i).CoalesceOnSynchronizeUpdateExpression = value);
            }
        }

        /// <summary>Gets or sets the coalesce destination on synchronize update lambda expression.</summary>
        /// <value>The coalesce destination on synchronize update lambda expression.</value>
        public Expression<Func<TEntity, object>> CoalesceDestinationOnSynchronizeUpdateExpression
        {
            get { return (Expression<Func<TEntity, object>>)this.CoalesceDestinationOnSynchronizeUpdateValue; }
            set
            {
                this.CoalesceDestinationOnSynchronizeUpdateValue = value;
                // Same queuing rule as the synchronize coalesce rule above.
                this.PostOperationActions.Add(i => ((BulkOperation<TEntity>)i).CoalesceDestinationOnSynchronizeUpdateExpression = value);
            }
        }

        /// <summary>Gets or sets the coalesce on update lambda expression.</summary>
        /// <value>The coalesce on update lambda expression.</value>
        public Expression<Func<TEntity, object>> CoalesceOnUpdateExpression
        {
            get { return (Expression<Func<TEntity, object>>)this.CoalesceOnUpdateValue; }
            set
            {
                this.CoalesceOnUpdateValue = value;
                // Queued per set; applies to plain update, separate from the merge and synchronize
                // variants.
                this.PostOperationActions.Add(i => ((BulkOperation<TEntity>)i).CoalesceOnUpdateExpression = value);
            }
        }

        /// <summary>Gets or sets the coalesce destination on update lambda expression.</summary>
        /// <value>The coalesce destination on update lambda expression.</value>
        public Expression<Func<TEntity, object>> CoalesceDestinationOnUpdateExpression
        {
            get { return (Expression<Func<TEntity, object>>)this.CoalesceDestinationOnUpdateValue; }
            set
            {
                this.CoalesceDestinationOnUpdateValue = value;
                // Same rule as the update coalesce rule above.
                this.PostOperationActions.Add(i => ((BulkOperation<TEntity>)i).CoalesceDestinationOnUpdateExpression = value);
            }
        }

        /// <summary>Gets or sets the on merge update input lambda expression.</summary>
        /// <value>The on merge update input lambda expression.</value>
        public Expression<Func<TEntity, object>> OnMergeUpdateInputExpression
        {
            // The getter reads a base field under another name; anything else writing that field
            // changes this value.
            get { return (Expression<Func<TEntity, object>>)this.OnMergeUpdateInputLambda; }
            set
            {
                this.OnMergeUpdateInputLambda = value;
                // Stored and queued together, so the getter and the operation see the same
                // expression for this set.
                this.PostOperationActions.Add(i => ((BulkOperation<TEntity>)i).OnMergeUpdateInputExpression = value);
            }
        }

        /// <summary>Gets or sets the on merge insert input lambda expression.</summary>
        /// <value>The on merge insert input lambda expression.</value>
        public Expression<Func<TEntity, object>> OnMergeInsertInputExpression
        {
            // Same shared-field pattern as the merge update input above.
            get { return (Expression<Func<TEntity, object>>)this.OnMergeInsertInputLambda; }
            set
            {
                this.OnMergeInsertInputLambda = value;
                this.PostOperationActions.Add(i => ((BulkOperation<TEntity>)i).OnMergeInsertInputExpression = value);
            }
        }

        /// <summary>Gets or sets the on synchronize update input lambda expression.</summary>
        /// <value>The on synchronize update input lambda expression.</value>
        public Expression<Func<TEntity, object>> OnSynchronizeUpdateInputExpression
        {
            // The getter reads a base field under another name; keep the setter on the same field.
            get { return (Expression<Func<TEntity, object>>)this.OnSynchronizeUpdateInputLambda; }
            set
            {
                this.OnSynchronizeUpdateInputLambda = value;
                this.PostOperationActions.Add(i => ((BulkOperation<TEntity>)i).OnSynchronizeUpdateInputExpression = value);
            }
        }

        /// <summary>Gets or sets the on synchronize insert input lambda expression.</summary>
        /// <value>The on synchronize insert input lambda expression.</value>
        public Expression<Func<TEntity, object>> OnSynchronizeInsertInputExpression
        {
            // Same pattern as the synchronize update input above.
            get { return (Expression<Func<TEntity, object>>)this.OnSynchronizeInsertInputLambda; }
            set
            {
                this.OnSynchronizeInsertInputLambda = value;
                this.PostOperationActions.Add(i => ((BulkOperation<TEntity>)i).OnSynchronizeInsertInputExpression = value);
            }
        }

        /// <summary>Gets or sets a lambda expression that represents a staging table formula.</summary>
        /// <value>A lambda expression that represents a staging table formula.</value>
        public Expression<Func<TEntity, object>> ColumnStagingTableFormulaExpression
        {
            // The cast throws InvalidCastException if the base field holds something other than
            // this expression type.
            get { return (Expression<Func<TEntity, object>>)this.ColumnStagingTableFormulaLambda; }
            set
            {
                this.ColumnStagingTableFormulaLambda = value;
                // Queued per set; the formula reaches the operation only when the queue is
                // replayed.
                this.PostOperationActions.Add(i => ((BulkOperation<TEntity>)i).ColumnStagingTableFormulaExpression = value);
            }
        }

        /// <summary>Gets or sets the post configuration action used to configure the options.</summary>
        /// <value>The post configuration action used to configure the options.</value>
        public Action<BulkOperation<TEntity>> PostConfiguration
        {
            // The action is kept in a base field typed loosely enough to need this cast. A value
            // of another delegate type there makes the getter throw InvalidCastException.
            get { return (Action<BulkOperation<TEntity>>)this.PostConfigurationValue; }
            set
            {
                this.PostConfigurationValue = value;
                // This copies the delegate onto the operation; it does not invoke it. Because each
                // set queues one more action, the last value set is the one the operation keeps
                // after replay.
                this.PostOperationActions.Add(i => ((BulkOperation<TEntity>)i).PostConfiguration = value);
            }
        }
    }
}
