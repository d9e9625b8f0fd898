using System;
using System.Collections.Generic;
using System.Linq.Expressions;

namespace GarbeNia
{
    /// <summary>Represents bulk operation options </summary>
    public class BulkOperationOptions<TEntity> : BulkOperationOptions where TEntity : class
    {
        /// <summary>
        /// Backing list for ColumnMappings. It starts empty, so the getter never returns null
        /// unless a caller assigns null through the setter.
        /// </summary>
        internal List<ColumnMapping<TEntity>> ColumnMappingStore = new List<ColumnMapping<TEntity>>();

        /// <summary>Gets or sets the column mappings.</summary>
        public List<ColumnMapping<TEntity>> ColumnMappings
        {
            // The getter returns the live list without queueing anything. Items added through this
            // getter reach the bulk operation only if the setter has queued an action holding this
            // same list instance, or if the operation reads this store some other way.
            get => ColumnMappingStore;
            set
            {
                // The store is replaced before the action is queued. If queueing throws, the
                // options already hold the new list while no action was recorded, which is the
                // reverse of the expression setters below.
                ColumnMappingStore = value;
                // The lambda captures the list reference, not a copy. Items added to or removed
                // from this list after assignment, but before the queued actions run, are still
                // seen by the operation. Each assignment appends another action, so assigning
                // twice queues two assignments that run in the order they were added. The cast to
                // BulkOperation<TEntity> throws InvalidCastException if the actions are later
                // applied to an operation built for a different entity type.
                BulkOperationActions.Add(i => ((BulkOperation<TEntity>)i).ColumnMappings = value);
            }
        }

        /// <summary>Gets or sets the expression to specify the column(s) to use as input.</summary>
        public Expression<Func<TEntity, object>> ColumnInputExpression
        {
            // The untyped base field is cast back to the typed lambda. A null field gives null. If
            // something assigned the base field an expression of another delegate shape, this cast
            // throws InvalidCastException on read. Every getter in this class follows the same
            // rule.
            get => (Expression<Func<TEntity, object>>)ColumnInput;
            set
            {
                // The action is queued first and the base field is written second. If queueing
                // throws, the stored value keeps its previous content, so the getter and the
                // queued actions stay consistent. The expression itself is captured by reference.
                // Expression trees are immutable, so later changes cannot alter what is applied.
                BulkOperationActions.Add(i => ((BulkOperation<TEntity>)i).ColumnInputExpression = value);
                // The base field mirrors the last value set, so the getter reports the most recent
                // assignment. The action list still keeps every earlier assignment and replays
                // them in order, with the last one applied last. Assigning null is queued like any
                // other value and stores null.
                ColumnInput = value;
            }
        }

        /// <summary>Gets or sets the expression to specify the column(s) to use as input and output.</summary>
        public Expression<Func<TEntity, object>> ColumnInputOutputExpression
        {
            get => (Expression<Func<TEntity, object>>)ColumnInputOutput;
            set
            {
                // Same pattern as ColumnInputExpression. This value goes to the operation's
                // ColumnInputOutputExpression, which is separate from the input-only and
                // output-only settings, so setting one does not clear the others.
                BulkOperationActions.Add(i => ((BulkOperation<TEntity>)i).ColumnInputOutputExpression = value);
                ColumnInputOutput = value;
            }
        }

        /// <summary>Gets or sets the expression to specify the column(s) to use as output.</summary>
        public Expression<Func<TEntity, object>> ColumnOutputExpression
        {
            get => (Expression<Func<TEntity, object>>)ColumnOutput;
            set
            {
                // Queued for the operation's ColumnOutputExpression. Nothing here checks it
                // against the input or input/output expressions, so overlaps are left for the
                // operation to handle.
                BulkOperationActions.Add(i => ((BulkOperation<TEntity>)i).ColumnOutputExpression = value);
                ColumnOutput = value;
            }
        }

        /// <summary>Gets or sets the expression to specify the column(s) used as the auto map key.</summary>
        public Expression<Func<TEntity, object>> AutoMapKeyExpression
        {
            get => (Expression<Func<TEntity, object>>)AutoMapKeyLambda;
            set
            {
                // AutoMapKeyExpression and AutoMapIdentityExpression are separate queued settings
                // with separate backing fields. Setting one leaves the other unchanged.
                BulkOperationActions.Add(i => ((BulkOperation<TEntity>)i).AutoMapKeyExpression = value);
                AutoMapKeyLambda = value;
            }
        }

        /// <summary>Gets or sets the expression to specify the column(s) used as the auto map identity.</summary>
        public Expression<Func<TEntity, object>> AutoMapIdentityExpression
        {
            get => (Expression<Func<TEntity, object>>)AutoMapIdentityLambda;
            set
            {
                BulkOperationActions.Add(i => ((BulkOperation<TEntity>)i).AutoMapIdentityExpression = value);
                AutoMapIdentityLambda = value;
            }
        }

        /// <summary>Gets or sets the expression to specify the column(s) to use as the primary key.</summary>
        public Expression<Func<TEntity, object>> ColumnPrimaryKeyExpression
        {
            get => (Expression<Func<TEntity, object>>)PrimaryKeyColumnLambda;
            set
            {
                // The typed property name differs from its backing field name,
                // PrimaryKeyColumnLambda. Renaming either side must keep this getter and setter
                // pointing at the same field.
                BulkOperationActions.Add(i => ((BulkOperation<TEntity>)i).ColumnPrimaryKeyExpression = value);
                PrimaryKeyColumnLambda = value;
            }
        }

        /// <summary>Gets or sets the expression to specify the column from the destination used as a simple subset for the synchronize delete.</summary>
        public Expression<Func<TEntity, object>> ColumnSynchronizeDeleteKeySubsetExpression
        {
            get => (Expression<Func<TEntity, object>>)SynchronizeDeleteKeySubsetLambda;
            set
            {
                // This value goes to the operation's ColumnSynchronizeDeleteKeySubsetExpression.
                // The base field kept here is SynchronizeDeleteKeySubsetLambda, without the Column
                // prefix.
                BulkOperationActions.Add(i => ((BulkOperation<TEntity>)i).ColumnSynchronizeDeleteKeySubsetExpression = value);
                SynchronizeDeleteKeySubsetLambda = value;
            }
        }

        /// <summary>Gets or sets the expression to specify the column(s) to be ignored on insert.</summary>
        public Expression<Func<TEntity, object>> IgnoreOnInsertExpression
        {
            get => (Expression<Func<TEntity, object>>)IgnoreOnInsertLambda;
            set
            {
                // Each ignore setting, such as insert, output, update, merge insert/update and
                // synchronize insert/update, has its own field and its own queued action. None of
                // them implies another, so ignoring a column on update does not ignore it on merge
                // update.
                BulkOperationActions.Add(i => ((BulkOperation<TEntity>)i).IgnoreOnInsertExpression = value);
                IgnoreOnInsertLambda = value;
            }
        }

        /// <summary>Gets or sets the expression to specify the column(s) to be ignored on output.</summary>
        public Expression<Func<TEntity, object>> IgnoreColumnOutputExpression
        {
            get => (Expression<Func<TEntity, object>>)IgnoreColumnOutputLambda;
            set
            {
                BulkOperationActions.Add(i => ((BulkOperation<TEntity>)i).IgnoreColumnOutputExpression = value);
                IgnoreColumnOutputLambda = value;
            }
        }

        /// <summary>Gets or sets the expression to specify the column(s) to be ignored on update.</summary>
        public Expression<Func<TEntity, object>> IgnoreOnUpdateExpression
        {
            get => (Expression<Func<TEntity, object>>)IgnoreOnUpdateLambda;
            set
            {
                BulkOperationActions.Add(i => ((BulkOperation<TEntity>)i).IgnoreOnUpdateExpression = value);
                IgnoreOnUpdateLambda = value;
            }
        }

        /// <summary>Gets or sets the expression to specify the column(s) to be ignored on merge insert.</summary>
        public Expression<Func<TEntity, object>> IgnoreOnMergeInsertExpression
        {
            get => (Expression<Func<TEntity, object>>)IgnoreOnMergeInsertLambda;
            set
            {
                BulkOperationActions.Add(i => ((BulkOperation<TEntity>)i).IgnoreOnMergeInsertExpression = value);
                IgnoreOnMergeInsertLambda = value;
            }
        }

        /// <summary>Gets or sets the expression to specify the column(s) to be ignored on merge update.</summary>
        public Expression<Func<TEntity, object>> IgnoreOnMergeUpdateExpression
        {
            get => (Expression<Func<TEntity, object>>)IgnoreOnMergeUpdateLambda;
            set
            {
                BulkOperationActions.Add(i => ((BulkOperation<TEntity>)i).IgnoreOnMergeUpdateExpression = value);
                IgnoreOnMergeUpdateLambda = value;
            }
        }

        /// <summary>Gets or sets the expression to specify the column(s) to be ignored on synchronize insert.</summary>
        public Expression<Func<TEntity, object>> IgnoreOnSynchronizeInsertExpression
        {
            get => (Expression<Func<TEntity, object>>)IgnoreOnSynchronizeInsertLambda;
            set
            {
                BulkOperationActions.Add(i => ((BulkOperation<TEntity>)i).IgnoreOnSynchronizeInsertExpression = value);
                IgnoreOnSynchronizeInsertLambda = value;
            }
        }

        /// <summary>Gets or sets the expression to specify the column(s) to be ignored on synchronize update.</summary>
        public Expression<Func<TEntity, object>> IgnoreOnSynchronizeUpdateExpression
        {
            get => (Expression<Func<TEntity, object>>)IgnoreOnSynchronizeUpdateLambda;
            set
            {
                BulkOperationActions.Add(i => ((BulkOperation<TEntity>)i).IgnoreOnSynchronizeUpdateExpression = value);
                IgnoreOnSynchronizeUpdateLambda = value;
            }
        }

        /// <summary>Gets or sets the expression to specify the column(s) used as an additional condition on matched rows for the merge operation.</summary>
        public Expression<Func<TEntity, object>> MergeMatchedAndConditionExpression
        {
            get => (Expression<Func<TEntity, object>>)MergeMatchedAndConditionLambda;
            set
            {
                // The "matched and" condition and the "matched and one not" condition are stored
                // and queued independently for each operation kind: merge, update, delete and
                // synchronize. Setting one does not set its companion.
                BulkOperationActions.Add(i => ((BulkOperation<TEntity>)i).MergeMatchedAndConditionExpression = value);
                MergeMatchedAndConditionLambda = value;
            }
        }

        /// <summary>Gets or sets the expression to specify the column(s) of which at least one must differ on matched rows for the merge operation.</summary>
        public Expression<Func<TEntity, object>> MergeMatchedAndOneNotConditionExpression
        {
            get => (Expression<Func<TEntity, object>>)MergeMatchedAndOneNotConditionLambda;
            set
            {
                BulkOperationActions.Add(i => ((BulkOperation<TEntity>)i).MergeMatchedAndOneNotConditionExpression = value);
                MergeMatchedAndOneNotConditionLambda = value;
            }
        }

        /// <summary>Gets or sets the expression to specify the column(s) used as an additional condition on matched rows for the update operation.</summary>
        public Expression<Func<TEntity, object>> UpdateMatchedAndConditionExpression
        {
            get => (Expression<Func<TEntity, object>>)UpdateMatchedAndConditionLambda;
            set
            {
                BulkOperationActions.Add(i => ((BulkOperation<TEntity>)i).UpdateMatchedAndConditionExpression = value);
                UpdateMatchedAndConditionLambda = value;
            }
        }

        /// <summary>Gets or sets the expression to specify the column(s) of which at least one must differ on matched rows for the update operation.</summary>
        public Expression<Func<TEntity, object>> UpdateMatchedAndOneNotConditionExpression
        {
            get => (Expression<Func<TEntity, object>>)UpdateMatchedAndOneNotConditionLambda;
            set
            {
                BulkOperationActions.Add(i => ((BulkOperation<TEntity>)i).UpdateMatchedAndOneNotConditionExpression = value);
                UpdateMatchedAndOneNotConditionLambda = value;
            }
        }

        /// <summary>Gets or sets the expression to specify the column(s) used as an additional condition on matched rows for the delete operation.</summary>
        public Expression<Func<TEntity, object>> DeleteMatchedAndConditionExpression
        {
            get => (Expression<Func<TEntity, object>>)DeleteMatchedAndConditionLambda;
            set
            {
                BulkOperationActions.Add(i => ((BulkOperation<TEntity>)i).DeleteMatchedAndConditionExpression = value);
                DeleteMatchedAndConditionLambda = value;
            }
        }

        /// <summary>Gets or sets the expression to specify the column(s) of which at least one must differ on matched rows for the delete operation.</summary>
        public Expression<Func<TEntity, object>> DeleteMatchedAndOneNotConditionExpression
        {
            get => (Expression<Func<TEntity, object>>)DeleteMatchedAndOneNotConditionLambda;
            set
            {
                BulkOperationActions.Add(i => ((BulkOperation<TEntity>)i).DeleteMatchedAndOneNotConditionExpression = value);
                DeleteMatchedAndOneNotConditionLambda = value;
            }
        }

        /// <summary>Gets or sets the expression to specify the column(s) used as an additional condition on matched rows for the synchronize operation.</summary>
        public Expression<Func<TEntity, object>> SynchronizeMatchedAndConditionExpression
        {
            // The backing field names in this group are not uniform. The synchronize fields have
            // no Lambda suffix, while the update and delete ones do. Keep each getter and setter
            // on the same field when editing.
            get => (Expression<Func<TEntity, object>>)SynchronizeMatchedAndCondition;
            set
            {
                BulkOperationActions.Add(i => ((BulkOperation<TEntity>)i).SynchronizeMatchedAndConditionExpression = value);
                SynchronizeMatchedAndCondition = value;
            }
        }

        /// <summary>Gets or sets the expression to specify the column(s) of which at least one must differ on matched rows for the synchronize operation.</summary>
        public Expression<Func<TEntity, object>> SynchronizeMatchedAndOneNotConditionExpression
        {
            get => (Expression<Func<TEntity, object>>)SynchronizeMatchedAndOneNotCondition;
            set
            {
                BulkOperationActions.Add(i => ((BulkOperation<TEntity>)i).SynchronizeMatchedAndOneNotConditionExpression = value);
                SynchronizeMatchedAndOneNotCondition = value;
            }
        }

        /// <summary>Gets or sets the expression to specify the column(s) to ignore in the matched condition of the merge operation.</summary>
        public Expression<Func<TEntity, object>> IgnoreOnMergeMatchedAndConditionExpression
        {
            get => (Expression<Func<TEntity, object>>)IgnoreOnMergeMatchedAndCondition;
            set
            {
                // The ignore-on-matched settings are queued as their own properties on the
                // operation. They do not modify the MergeMatchedAndConditionLambda values stored above.
                BulkOperationActions.Add(i => ((BulkOperation<TEntity>)i).IgnoreOnMergeMatchedAndConditionExpression = value);
                IgnoreOnMergeMatchedAndCondition = value;
            }
        }

        /// <summary>Gets or sets the expression to specify the column(s) to ignore in the matched "one not" condition of the merge operation.</summary>
        public Expression<Func<TEntity, object>> IgnoreOnMergeMatchedAndOneNotConditionExpression
        {
            get => (Expression<Func<TEntity, object>>)IgnoreOnMergeMatchedAndOneNotCondition;
            set
            {
                BulkOperationActions.Add(i => ((BulkOperation<TEntity>)i).IgnoreOnMergeMatchedAndOneNotConditionExpression = value);
                IgnoreOnMergeMatchedAndOneNotCondition = value;
            }
        }

        /// <summary>Gets or sets the expression to specify the column(s) to ignore in the matched condition of the delete operation.</summary>
        public Expression<Func<TEntity, object>> IgnoreOnDeleteMatchedAndConditionExpression
        {
            get => (Expression<Func<TEntity, object>>)IgnoreOnDeleteMatchedAndCondition;
            set
            {
                BulkOperationActions.Add(i => ((BulkOperation<TEntity>)i).IgnoreOnDeleteMatchedAndConditionExpression = value);
                IgnoreOnDeleteMatchedAndCondition = value;
            }
        }

        /// <summary>Gets or sets the expression to specify the column(s) to ignore in the matched "one not" condition of the delete operation.</summary>
        public Expression<Func<TEntity, object>> IgnoreOnDeleteMatchedAndOneNotConditionExpression
        {
            get => (Expression<Func<TEntity, object>>)IgnoreOnDeleteMatchedAndOneNotCondition;
            set
            {
                BulkOperationActions.Add(i => ((BulkOperation<TEntity>)i).IgnoreOnDeleteMatchedAndOneNotConditionExpression = value);
                IgnoreOnDeleteMatchedAndOneNotCondition = value;
            }
        }

        /// <summary>Gets or sets the expression to specify the column(s) to ignore in the matched condition of the update operation.</summary>
        public Expression<Func<TEntity, object>> IgnoreOnUpdateMatchedAndConditionExpression
        {
            get => (Expression<Func<TEntity, object>>)IgnoreOnUpdateMatchedAndConditionLambda;
            set
            {
                BulkOperationActions.Add(i => ((BulkOperation<TEntity>)i).IgnoreOnUpdateMatchedAndConditionExpression = value);
                IgnoreOnUpdateMatchedAndConditionLambda = value;
            }
        }

        /// <summary>Gets or sets the expression to specify the column(s) to ignore in the matched "one not" condition of the update operation.</summary>
        public Expression<Func<TEntity, object>> IgnoreOnUpdateMatchedAndOneNotConditionExpression
        {
            get => (Expression<Func<TEntity, object>>)IgnoreOnUpdateMatchedAndOneNotConditionLambda;
            set
            {
                BulkOperationActions.Add(i => ((BulkOperation<TEntity>)i).IgnoreOnUpdateMatchedAndOneNotConditionExpression = value);
                IgnoreOnUpdateMatchedAndOneNotConditionLambda = value;
            }
        }

        /// <summary>Gets or sets the expression to specify the column(s) to ignore in the matched condition of the synchronize operation.</summary>
        public Expression<Func<TEntity, object>> IgnoreOnSynchronizeMatchedAndConditionExpression
        {
            get => (Expression<Func<TEntity, object>>)IgnoreOnSynchronizeMatchedAndCondition;
            set
            {
                BulkOperationActions.Add(i => ((BulkOperation<TEntity>)i).IgnoreOnSynchronizeMatchedAndConditionExpression = value);
                IgnoreOnSynchronizeMatchedAndCondition = value;
            }
        }

        /// <summary>Gets or sets the expression to specify the column(s) to ignore in the matched "one not" condition of the synchronize operation.</summary>
        public Expression<Func<TEntity, object>> IgnoreOnSynchronizeMatchedAndOneNotConditionExpression
        {
            get => (Expression<Func<TEntity, object>>)IgnoreOnSynchronizeMatchedAndOneNotCondition;
            set
            {
                BulkOperationActions.Add(i => ((BulkOperation<TEntity>)i).IgnoreOnSynchronizeMatchedAndOneNotConditionExpression = value);
                IgnoreOnSynchronizeMatchedAndOneNotCondition = value;
            }
        }

        /// <summary>Gets or sets the expression used to replace the destination data with the input data if not null and keep if both are null.</summary>
        public Expression<Func<TEntity, object>> CoalesceOnMergeUpdateExpression
        {
            get => (Expression<Func<TEntity, object>>)CoalesceOnMergeUpdate;
            set
            {
                // CoalesceOnMergeUpdate and CoalesceDestinationOnMergeUpdate are two separate
                // settings. Nothing here prevents the same column from appearing in both, and each
                // is forwarded as set.
                BulkOperationActions.Add(i => ((BulkOperation<TEntity>)i).CoalesceOnMergeUpdateExpression = value);
                CoalesceOnMergeUpdate = value;
            }
        }

        /// <summary>Gets or sets the expression used to keep the original destination data if not null, if null use input data.</summary>
        public Expression<Func<TEntity, object>> CoalesceDestinationOnMergeUpdateExpression
        {
            get => (Expression<Func<TEntity, object>>)CoalesceDestinationOnMergeUpdate;
            set
            {
                BulkOperationActions.Add(i => ((BulkOperation<TEntity>)i).CoalesceDestinationOnMergeUpdateExpression = value);
                CoalesceDestinationOnMergeUpdate = value;
            }
        }

        /// <summary>Gets or sets the expression used to replace the destination data with the input data if not null and keep if both are null.</summary>
        public Expression<Func<TEntity, object>> CoalesceOnSynchronizeUpdateExpression
        {
            get => (Expression<Func<TEntity, object>>)CoalesceOnSynchronizeUpdate;
            set
            {
                // The synchronize and update coalesce pairs below follow the merge pair exactly.
                // Each is queued for its own operation property and kept in its own field.
                BulkOperationActions.Add(i => ((BulkOperation<TEntity>)i).CoalesceOnSynchronizeUpdateExpression = value);
                CoalesceOnSynchronizeUpdate = value;
            }
        }

        /// <summary>Gets or sets the expression used to keep the original destination data if not null, if null use input data.</summary>
        public Expression<Func<TEntity, object>> CoalesceDestinationOnSynchronizeUpdateExpression
        {
            get => (Expression<Func<TEntity, object>>)CoalesceDestinationOnSynchronizeUpdate;
            set
            {
                BulkOperationActions.Add(i => ((BulkOperation<TEntity>)i).CoalesceDestinationOnSynchronizeUpdateExpression = value);
                CoalesceDestinationOnSynchronizeUpdate = value;
            }
        }

        /// <summary>Gets or sets the expression used to replace the destination data with the input data if not null and keep if both are null.</summary>
        public Expression<Func<TEntity, object>> CoalesceOnUpdateExpression
        {
            get => (Expression<Func<TEntity, object>>)CoalesceOnUpdate;
            set
            {
                BulkOperationActions.Add(i => ((BulkOperation<TEntity>)i).CoalesceOnUpdateExpression = value);
                CoalesceOnUpdate = value;
            }
        }

        /// <summary>Gets or sets the expression used to keep the original destination data if not null, if null use input data.</summary>
        public Expression<Func<TEntity, object>> CoalesceDestinationOnUpdateExpression
        {
            get => (Expression<Func<TEntity, object>>)CoalesceDestinationOnUpdate;
            set
            {
                BulkOperationActions.Add(i => ((BulkOperation<TEntity>)i).CoalesceDestinationOnUpdateExpression = value);
                CoalesceDestinationOnUpdate = value;
            }
        }

        /// <summary>Gets or sets the expression to specify the column(s) with a custom input value on merge update.</summary>
        public Expression<Func<TEntity, object>> OnMergeUpdateInputExpression
        {
            get => (Expression<Func<TEntity, object>>)OnMergeUpdateInput;
            set
            {
                // The custom-input expressions for merge update, merge insert, synchronize update
                // and synchronize insert are forwarded unchanged. No compile or check of the
                // lambda happens at assignment, so a malformed expression only fails when the
                // operation uses it.
                BulkOperationActions.Add(i => ((BulkOperation<TEntity>)i).OnMergeUpdateInputExpression = value);
                OnMergeUpdateInput = value;
            }
        }

        /// <summary>Gets or sets the expression to specify the column(s) with a custom input value on merge insert.</summary>
        public Expression<Func<TEntity, object>> OnMergeInsertInputExpression
        {
            get => (Expression<Func<TEntity, object>>)OnMergeInsertInput;
            set
            {
                BulkOperationActions.Add(i => ((BulkOperation<TEntity>)i).OnMergeInsertInputExpression = value);
                OnMergeInsertInput = value;
            }
        }

        /// <summary>Gets or sets the expression to specify the column(s) with a custom input value on synchronize update.</summary>
        public Expression<Func<TEntity, object>> OnSynchronizeUpdateInputExpression
        {
            get => (Expression<Func<TEntity, object>>)OnSynchronizeUpdateInput;
            set
            {
                BulkOperationActions.Add(i => ((BulkOperation<TEntity>)i).OnSynchronizeUpdateInputExpression = value);
                OnSynchronizeUpdateInput = value;
            }
        }

        /// <summary>Gets or sets the expression to specify the column(s) with a custom input value on synchronize insert.</summary>
        public Expression<Func<TEntity, object>> OnSynchronizeInsertInputExpression
        {
            get => (Expression<Func<TEntity, object>>)OnSynchronizeInsertInput;
            set
            {
                BulkOperationActions.Add(i => ((BulkOperation<TEntity>)i).OnSynchronizeInsertInputExpression = value);
                OnSynchronizeInsertInput = value;
            }
        }

        /// <summary>Gets or sets the expression to specify the column(s) with a formula used in the staging table.</summary>
        public Expression<Func<TEntity, object>> ColumnStagingTableFormulaExpression
        {
            get => (Expression<Func<TEntity, object>>)ColumnStagingTableFormula;
            set
            {
                // Like every setter here, this setter records an action for later and does not
                // touch any bulk operation directly. The value only takes effect once the queued
                // BulkOperationActions are run against a BulkOperation<TEntity>.
                BulkOperationActions.Add(i => ((BulkOperation<TEntity>)i).ColumnStagingTableFormulaExpression = value);
                ColumnStagingTableFormula = value;
            }
        }
    }
}
