using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace GarbeNia
{
    /// <summary>
    /// Represents a Bulk Operation generics options to customize the execution.
    /// </summary>
    public class BulkOperationOptions<TEntity> : BulkOperationOptions where TEntity : class
    {
        /// <summary>
        /// Backing store for SourceQuery. Assigning this field directly stores the value but queues
        /// no callback, so the running operation never receives it.
        /// </summary>
        internal Expression<Func<TEntity, IQueryable<TEntity>>>? SourceQueryValue;

        /// <summary>
        /// Backing store for TargetQuery. Like the source field, writing it directly bypasses the
        /// callback list.
        /// </summary>
        internal Expression<Func<TEntity, IQueryable<TEntity>>>? TargetQueryValue;

        internal Expression<Func<TEntity, IQueryable<TEntity>>>? SourceQuery
        {
            get => SourceQueryValue;
            set
            {
                // The value is stored here as well as captured in the callback so that the getter
                // can return it before any operation exists. The callback captures this value, not
                // the field, so a later direct write to the field does not change what the
                // callback applies.
                SourceQueryValue = value;
                // Every assignment appends a new callback rather than replacing an earlier one.
                // Setting the property twice queues two callbacks, and if they run in the order
                // they were added, the later value is applied last and wins.
                Callbacks.Add(x => ((BulkOperation<TEntity>)x).SourceQuery = value);
            }
        }

        internal Expression<Func<TEntity, IQueryable<TEntity>>>? TargetQuery
        {
            get => TargetQueryValue;
            set
            {
                // Stored for the getter, then queued the same way as SourceQuery. Each set adds
                // one more entry to Callbacks.
                TargetQueryValue = value;
                // The cast assumes the callback only ever runs against a BulkOperation<TEntity>
                // for the same TEntity. Any other target makes the cast throw InvalidCastException
                // when the callback is invoked.
                Callbacks.Add(x => ((BulkOperation<TEntity>)x).TargetQuery = value);
            }
        }

        /// <summary>
        /// Starts as an empty list, so the getter never returns null unless a caller assigns null
        /// through the setter. Items added to this list through the getter queue no callback. Only
        /// assigning a whole new list through ColumnMappings queues one.
        /// </summary>
        internal List<ColumnMapping<TEntity>> ColumnMappingList = new List<ColumnMapping<TEntity>>();

        /// <summary>
        /// Initializes a new instance of the <see cref="BulkOperationOptions{TEntity}"/> class.
        /// </summary>
        public BulkOperationOptions()
        {
        }

        /// <summary>
        /// Gets or sets the entity column mappings.
        /// </summary>
        public List<ColumnMapping<TEntity>> ColumnMappings
        {
            // This returns the live list, not a copy. Mutations made through it are visible here,
            // but they reach the operation only if the same list instance is later handed over by
            // a callback.
            get => ColumnMappingList;
            set
            {
                // The replaced list is simply dropped. Any earlier callback still holds its own
                // reference and applies the old list when it runs.
                ColumnMappingList = value;
                // The list reference is captured, not its contents. Items added to that same
                // instance after this assignment but before the callback runs are therefore still
                // seen by the operation.
                Callbacks.Add(x => ((BulkOperation<TEntity>)x).ColumnMappings = value);
            }
        }

        /// <summary>
        ///     Expression to indicate the input columns during the operation.
        /// </summary>
        public Expression<Func<TEntity, object>>? ColumnInputExpression
        {
            // The typed getter sits over an untyped inherited slot. The cast succeeds only while
            // the slot holds null or an Expression<Func<TEntity, object>>. Anything else stored in
            // the slot from elsewhere makes the getter throw.
            get => (Expression<Func<TEntity, object>>?)ColumnInputExpressionValue;
            set
            {
                // Every expression property below repeats this two-step pattern: store into the
                // shared slot, then queue a callback. Keep both steps together when editing, or
                // the getter and the applied operation will disagree.
                ColumnInputExpressionValue = value;
                Callbacks.Add(x => ((BulkOperation<TEntity>)x).ColumnInputExpression = value);
            }
        }

        /// <summary>
        ///     Expression to indicate the input and output columns during the operation.
        /// </summary>
        public Expression<Func<TEntity, object>>? ColumnInputOutputExpression
        {
            get => (Expression<Func<TEntity, object>>?)ColumnInputOutputExpressionValue;
            set
            {
                ColumnInputOutputExpressionValue = value;
                Callbacks.Add(x => ((BulkOperation<TEntity>)x).ColumnInputOutputExpression = value);
            }
        }

        /// <summary>
        ///     Expression to indicate the output columns during the operation.
        /// </summary>
        public Expression<Func<TEntity, object>>? ColumnOutputExpression
        {
            get => (Expression<Func<TEntity, object>>?)ColumnOutputExpressionValue;
            set
            {
                ColumnOutputExpressionValue = value;
                Callbacks.Add(x => ((BulkOperation<TEntity>)x).ColumnOutputExpression = value);
            }
        }

        /// <summary>
        ///     Expression to indicate the input columns during the AddOrUpdate operation.
        /// </summary>
        public Expression<Func<TEntity, object>>? ColumnAddOrUpdateInputExpression
        {
            // The AddOrUpdate properties map to slots 01, 03 and 02 in that order, so the slot
            // number does not follow declaration order. Check the slot, not the position, when
            // adding a property, so that two properties never share one slot.
            get => (Expression<Func<TEntity, object>>?)ColumnAddOrUpdateInputExpressionValue;
            set
            {
                ColumnAddOrUpdateInputExpressionValue = value;
                Callbacks.Add(x => ((BulkOperation<TEntity>)x).ColumnAddOrUpdateInputExpression = value);
            }
        }

        /// <summary>
        ///     Expression to indicate the output columns during the AddOrUpdate operation.
        /// </summary>
        public Expression<Func<TEntity, object>>? ColumnAddOrUpdateOutputExpression
        {
            get => (Expression<Func<TEntity, object>>?)ColumnAddOrUpdateOutputExpressionValue;
            set
            {
                ColumnAddOrUpdateOutputExpressionValue = value;
                Callbacks.Add(x => ((BulkOperation<TEntity>)x).ColumnAddOrUpdateOutputExpression = value);
            }
        }

        /// <summary>
        ///     Expression to indicate the input and output columns during the AddOrUpdate operation.
        /// </summary>
        public Expression<Func<TEntity, object>>? ColumnAddOrUpdateInputOutputExpression
        {
            get => (Expression<Func<TEntity, object>>?)ColumnAddOrUpdateInputOutputExpressionValue;
            set
            {
                ColumnAddOrUpdateInputOutputExpressionValue = value;
                Callbacks.Add(x => ((BulkOperation<TEntity>)x).ColumnAddOrUpdateInputOutputExpression = value);
            }
        }

        /// <summary>
        ///     Expression to indicate the primary key used by the query filter.
        /// </summary>
        public Expression<Func<TEntity, object>>? QueryFilterPrimaryKeyExpression
        {
            // This property owns slot 04. Reusing the slot for another property would make the two
            // getters read each other's value, while their callbacks still set different operation
            // members.
            get => (Expression<Func<TEntity, object>>?)QueryFilterPrimaryKeyExpressionValue;
            set
            {
                QueryFilterPrimaryKeyExpressionValue = value;
                Callbacks.Add(x => ((BulkOperation<TEntity>)x).QueryFilterPrimaryKeyExpression = value);
            }
        }

        /// <summary>
        ///     Expression to override key used to match source and destination.
        /// </summary>
        public Expression<Func<TEntity, object>>? AutoMapKeyExpression
        {
            // This property uses a named inherited field instead of a numbered slot. The cast rule
            // is the same: the field must hold null or an Expression<Func<TEntity, object>>.
            get => (Expression<Func<TEntity, object>>?)AutoMapKeyExpressionValue;
            set
            {
                AutoMapKeyExpressionValue = value;
                Callbacks.Add(x => ((BulkOperation<TEntity>)x).AutoMapKeyExpression = value);
            }
        }

        /// <summary>
        ///     Expression to override the identity used by the auto mapping.
        /// </summary>
        public Expression<Func<TEntity, object>>? AutoMapIdentityExpression
        {
            get => (Expression<Func<TEntity, object>>?)AutoMapIdentityExpressionValue;
            set
            {
                AutoMapIdentityExpressionValue = value;
                Callbacks.Add(x => ((BulkOperation<TEntity>)x).AutoMapIdentityExpression = value);
            }
        }

        /// <summary>
        ///     Expression to indicate the columns to be used as Primary Key.
        /// </summary>
        public Expression<Func<TEntity, object>>? ColumnPrimaryKeyExpression
        {
            get => (Expression<Func<TEntity, object>>?)ColumnPrimaryKeyExpressionValue;
            set
            {
                ColumnPrimaryKeyExpressionValue = value;
                Callbacks.Add(x => ((BulkOperation<TEntity>)x).ColumnPrimaryKeyExpression = value);
            }
        }

        /// <summary>
        ///     Expression to indicate the columns to be used as the subset key of the SynchronizeDelete.
        /// </summary>
        public Expression<Func<TEntity, object>>? ColumnSynchronizeDeleteKeySubsetExpression
        {
            get => (Expression<Func<TEntity, object>>?)ColumnSynchronizeDeleteKeySubsetExpressionValue;
            set
            {
                ColumnSynchronizeDeleteKeySubsetExpressionValue = value;
                Callbacks.Add(x => ((BulkOperation<TEntity>)x).ColumnSynchronizeDeleteKeySubsetExpression = value);
            }
        }

        /// <summary>
        ///     Expression to override the list of columns to ignore during the Insert operation.
        /// </summary>
        public Expression<Func<TEntity, object>>? IgnoreOnInsertExpression
        {
            // The ignore expressions use slots 15, 10, 16, 11, 12, 13 and 14 in declaration order,
            // so the numbering is not sequential here either.
            get => (Expression<Func<TEntity, object>>?)IgnoreOnInsertExpressionValue;
            set
            {
                IgnoreOnInsertExpressionValue = value;
                Callbacks.Add(x => ((BulkOperation<TEntity>)x).IgnoreOnInsertExpression = value);
            }
        }

        /// <summary>
        ///     Expression to override the list of output columns to ignore.
        /// </summary>
        public Expression<Func<TEntity, object>>? IgnoreColumnOutputExpression
        {
            get => (Expression<Func<TEntity, object>>?)IgnoreColumnOutputExpressionValue;
            set
            {
                IgnoreColumnOutputExpressionValue = value;
                Callbacks.Add(x => ((BulkOperation<TEntity>)x).IgnoreColumnOutputExpression = value);
            }
        }

        /// <summary>
        ///     Expression to override the list of columns to ignore during Update operation
        /// </summary>
        public Expression<Func<TEntity, object>>? IgnoreOnUpdateExpression
        {
            get => (Expression<Func<TEntity, object>>?)IgnoreOnUpdateExpressionValue;
            set
            {
                IgnoreOnUpdateExpressionValue = value;
                Callbacks.Add(x => ((BulkOperation<TEntity>)x).IgnoreOnUpdateExpression = value);
            }
        }

        /// <summary>
        ///     Expression to override the list of columns to ignore during the Merge operation on Insert.
        /// </summary>
        public Expression<Func<TEntity, object>>? IgnoreOnMergeInsertExpression
        {
            get => (Expression<Func<TEntity, object>>?)IgnoreOnMergeInsertExpressionValue;
            set
            {
                IgnoreOnMergeInsertExpressionValue = value;
                Callbacks.Add(x => ((BulkOperation<TEntity>)x).IgnoreOnMergeInsertExpression = value);
            }
        }

        /// <summary>
        ///     Expression to override the list of columns to ignore during the Merge operation on Update.
        /// </summary>
        public Expression<Func<TEntity, object>>? IgnoreOnMergeUpdateExpression
        {
            get => (Expression<Func<TEntity, object>>?)IgnoreOnMergeUpdateExpressionValue;
            set
            {
                IgnoreOnMergeUpdateExpressionValue = value;
                Callbacks.Add(x => ((BulkOperation<TEntity>)x).IgnoreOnMergeUpdateExpression = value);
            }
        }

        /// <summary>
        ///     Expression to override the list of columns to ignore during the Synchronize operation on Insert.
        /// </summary>
        public Expression<Func<TEntity, object>>? IgnoreOnSynchronizeInsertExpression
        {
            get => (Expression<Func<TEntity, object>>?)IgnoreOnSynchronizeInsertExpressionValue;
            set
            {
                IgnoreOnSynchronizeInsertExpressionValue = value;
                Callbacks.Add(x => ((BulkOperation<TEntity>)x).IgnoreOnSynchronizeInsertExpression = value);
            }
        }

        /// <summary>
        ///     Expression to override the list of columns to ignore during the Synchronize operation on Update.
        /// </summary>
        public Expression<Func<TEntity, object>>? IgnoreOnSynchronizeUpdateExpression
        {
            get => (Expression<Func<TEntity, object>>?)IgnoreOnSynchronizeUpdateExpressionValue;
            set
            {
                IgnoreOnSynchronizeUpdateExpressionValue = value;
                Callbacks.Add(x => ((BulkOperation<TEntity>)x).IgnoreOnSynchronizeUpdateExpression = value);
            }
        }

        /// <summary>
        ///     The condition for appending the WHEN MATCHED AND to a MERGE statement.
        /// </summary>
        public Expression<Func<TEntity, object>>? MergeMatchedAndConditionExpression
        {
            get => (Expression<Func<TEntity, object>>?)MergeMatchedAndConditionExpressionValue;
            set
            {
                // Each condition property comes in a pair: the plain form and a OneNot form. The
                // members of a pair use separate slots and separate callbacks, so setting one
                // never clears or replaces the other.
                MergeMatchedAndConditionExpressionValue = value;
                Callbacks.Add(x => ((BulkOperation<TEntity>)x).MergeMatchedAndConditionExpression = value);
            }
        }


        /// <summary>
        ///     The condition for appending the WHEN MATCHED AND to a MERGE statement. It's "AND NOT".
        /// </summary>
        public Expression<Func<TEntity, object>>? MergeMatchedAndOneNotConditionExpression
        {
            get => (Expression<Func<TEntity, object>>?)MergeMatchedAndOneNotConditionExpressionValue;
            set
            {
                MergeMatchedAndOneNotConditionExpressionValue = value;
                Callbacks.Add(x => ((BulkOperation<TEntity>)x).MergeMatchedAndOneNotConditionExpression = value);
            }
        }

        /// <summary>
        ///     The condition for appending the And with WHEN MATCHED AND to a MERGE UPDATE statement.
        /// </summary>
        public Expression<Func<TEntity, object>>? UpdateMatchedAndConditionExpression
        {
            get => (Expression<Func<TEntity, object>>?)UpdateMatchedAndConditionExpressionValue;
            set
            {
                UpdateMatchedAndConditionExpressionValue = value;
                Callbacks.Add(x => ((BulkOperation<TEntity>)x).UpdateMatchedAndConditionExpression = value);
            }
        }

        /// <summary>
        ///     The condition for appending the And with WHEN MATCHED AND to a MERGE UPDATE statement. It's "AND NOT".
        /// </summary>
        public Expression<Func<TEntity, object>>? UpdateMatchedAndOneNotConditionExpression
        {
            get => (Expression<Func<TEntity, object>>?)UpdateMatchedAndOneNotConditionExpressionValue;
            set
            {
                UpdateMatchedAndOneNotConditionExpressionValue = value;
                Callbacks.Add(x => ((BulkOperation<TEntity>)x).UpdateMatchedAndOneNotConditionExpression = value);
            }
        }

        /// <summary>
        ///     The condition for appending the And with WHEN MATCHED AND to a MERGE DELETE statement.
        /// </summary>
        public Expression<Func<TEntity, object>>? DeleteMatchedAndConditionExpression
        {
            // The delete-matched pair is stored in named fields rather than slots 21 and 22. Those
            // slot numbers are not used by any property shown here.
            get => (Expression<Func<TEntity, object>>?)DeleteMatchedAndConditionLambda;
            set
            {
                DeleteMatchedAndConditionLambda = value;
                Callbacks.Add(x => ((BulkOperation<TEntity>)x).DeleteMatchedAndConditionExpression = value);
            }
        }

        /// <summary>
        ///  The condition for appending the And with WHEN MATCHED AND to a MERGE DELETE statement. It's "AND NOT".
        /// </summary>
        public Expression<Func<TEntity, object>>? DeleteMatchedAndOneNotConditionExpression
        {
            get => (Expression<Func<TEntity, object>>?)DeleteMatchedAndOneNotLambda;
            set
            {
                DeleteMatchedAndOneNotLambda = value;
                Callbacks.Add(x => ((BulkOperation<TEntity>)x).DeleteMatchedAndOneNotConditionExpression = value);
            }
        }


        /// <summary>
        ///     The condition for appending the And with WHEN MATCHED AND to a MERGE.
        /// </summary>
        public Expression<Func<TEntity, object>>? SynchronizeMatchedAndConditionExpression
        {
            get => (Expression<Func<TEntity, object>>?)SynchronizeMatchedAndConditionExpressionValue;
            set
            {
                SynchronizeMatchedAndConditionExpressionValue = value;
                Callbacks.Add(x => ((BulkOperation<TEntity>)x).SynchronizeMatchedAndConditionExpression = value);
            }
        }

        /// <summary>
        ///     The condition for appending the And with WHEN MATCHED AND to a MERGE. It's "AND NOT".
        /// </summary>
        public Expression<Func<TEntity, object>>? SynchronizeMatchedAndOneNotConditionExpression
        {
            get => (Expression<Func<TEntity, object>>?)SynchronizeMatchedAndOneNotConditionExpressionValue;
            set
            {
                SynchronizeMatchedAndOneNotConditionExpressionValue = value;
                Callbacks.Add(x => ((BulkOperation<TEntity>)x).SynchronizeMatchedAndOneNotConditionExpression = value);
            }
        }


        /// <summary>
        ///     The columns to ignore in the WHEN MATCHED AND condition of a MERGE statement.
        /// </summary>
        public Expression<Func<TEntity, object>>? IgnoreOnMergeMatchedAndConditionExpression
        {
            get => (Expression<Func<TEntity, object>>?)IgnoreOnMergeMatchedAndConditionExpressionValue;
            set
            {
                IgnoreOnMergeMatchedAndConditionExpressionValue = value;
                Callbacks.Add(x => ((BulkOperation<TEntity>)x).IgnoreOnMergeMatchedAndConditionExpression = value);
            }
        }


        /// <summary>
        ///  The columns to ignore in the WHEN MATCHED AND condition of a MERGE statement. It's "AND NOT".
        /// </summary>
        public Expression<Func<TEntity, object>>? IgnoreOnMergeMatchedAndOneNotConditionExpression
        {
            get => (Expression<Func<TEntity, object>>?)IgnoreOnMergeMatchedAndOneNotConditionExpressionValue;
            set
            {
                IgnoreOnMergeMatchedAndOneNotConditionExpressionValue = value;
                Callbacks.Add(x => ((BulkOperation<TEntity>)x).IgnoreOnMergeMatchedAndOneNotConditionExpression = value);
            }
        }

        /// <summary>
        ///  The columns to ignore in the WHEN MATCHED AND condition of a MERGE DELETE statement.
        /// </summary>
        public Expression<Func<TEntity, object>>? IgnoreOnDeleteMatchedAndConditionExpression
        {
            get => (Expression<Func<TEntity, object>>?)IgnoreOnDeleteMatchedAndConditionExpressionValue;
            set
            {
                IgnoreOnDeleteMatchedAndConditionExpressionValue = value;
                Callbacks.Add(x => ((BulkOperation<TEntity>)x).IgnoreOnDeleteMatchedAndConditionExpression = value);
            }
        }

        /// <summary>
        ///  The columns to ignore in the WHEN MATCHED AND condition of a MERGE DELETE statement. It's "AND NOT".
        /// </summary>
        public Expression<Func<TEntity, object>>? IgnoreOnDeleteMatchedAndOneNotConditionExpression
        {
            get => (Expression<Func<TEntity, object>>?)IgnoreOnDeleteMatchedAndOneNotConditionExpressionValue;
            set
            {
                IgnoreOnDeleteMatchedAndOneNotConditionExpressionValue = value;
                Callbacks.Add(x => ((BulkOperation<TEntity>)x).IgnoreOnDeleteMatchedAndOneNotConditionExpression = value);
            }
        }

        /// <summary>
        ///     The columns to ignore in the WHEN MATCHED AND condition of a MERGE UPDATE statement.
        /// </summary>
        public Expression<Func<TEntity, object>>? IgnoreOnUpdateMatchedAndConditionExpression
        {
            get => (Expression<Func<TEntity, object>>?)IgnoreOnUpdateMatchedAndConditionExpressionValue;
            set
            {
                IgnoreOnUpdateMatchedAndConditionExpressionValue = value;
                Callbacks.Add(x => ((BulkOperation<TEntity>)x).IgnoreOnUpdateMatchedAndConditionExpression = value);
            }
        }

        /// <summary>
        ///     The columns to ignore in the WHEN MATCHED AND condition of a MERGE UPDATE statement. It's "AND NOT".
        /// </summary>
        public Expression<Func<TEntity, object>>? IgnoreOnUpdateMatchedAndOneNotConditionExpression
        {
            get => (Expression<Func<TEntity, object>>?)IgnoreOnUpdateMatchedAndOneNotConditionExpressionValue;
            set
            {
                IgnoreOnUpdateMatchedAndOneNotConditionExpressionValue = value;
                Callbacks.Add(x => ((BulkOperation<TEntity>)x).IgnoreOnUpdateMatchedAndOneNotConditionExpression = value);
            }
        }


        /// <summary>
        ///     The columns to ignore in the WHEN MATCHED AND condition of a Synchronize MERGE.
        /// </summary>
        public Expression<Func<TEntity, object>>? IgnoreOnSynchronizeMatchedAndConditionExpression
        {
            get => (Expression<Func<TEntity, object>>?)IgnoreOnSynchronizeMatchedAndConditionExpressionValue;
            set
            {
                IgnoreOnSynchronizeMatchedAndConditionExpressionValue = value;
                Callbacks.Add(x => ((BulkOperation<TEntity>)x).IgnoreOnSynchronizeMatchedAndConditionExpression = value);
            }
        }

        /// <summary>
        ///     The columns to ignore in the WHEN MATCHED AND condition of a Synchronize MERGE. It's "AND NOT".
        /// </summary>
        public Expression<Func<TEntity, object>>? IgnoreOnSynchronizeMatchedAndOneNotConditionExpression
        {
            get => (Expression<Func<TEntity, object>>?)IgnoreOnSynchronizeMatchedAndOneNotConditionExpressionValue;
            set
            {
                IgnoreOnSynchronizeMatchedAndOneNotConditionExpressionValue = value;
                Callbacks.Add(x => ((BulkOperation<TEntity>)x).IgnoreOnSynchronizeMatchedAndOneNotConditionExpression = value);
            }
        }


        /// <summary>
        ///     The list of columns to coalesce on merge update expression
        /// </summary>
        public Expression<Func<TEntity, object>>? CoalesceOnMergeUpdateExpression
        {
            // The coalesce properties use named lambda fields, except
            // CoalesceDestinationOnUpdateExpression, which uses slot 38. Keep that mix in mind
            // when searching for where a value is stored.
            get => (Expression<Func<TEntity, object>>?)CoalesceOnMergeUpdateLambda;
            set
            {
                CoalesceOnMergeUpdateLambda = value;
                Callbacks.Add(x => ((BulkOperation<TEntity>)x).CoalesceOnMergeUpdateExpression = value);
            }
        }

        /// <summary>
        ///     The list of columns to coalesce destination on merge update expression
        /// </summary>
        public Expression<Func<TEntity, object>>? CoalesceDestinationOnMergeUpdateExpression
        {
            get => (Expression<Func<TEntity, object>>?)CoalesceDestinationOnMergeUpdateLambda;
            set
            {
                CoalesceDestinationOnMergeUpdateLambda = value;
                Callbacks.Add(x => ((BulkOperation<TEntity>)x).CoalesceDestinationOnMergeUpdateExpression = value);
            }
        }

        /// <summary>
        ///     The list of columns to coalesce on synchronize update expression
        /// </summary>
        public Expression<Func<TEntity, object>>? CoalesceOnSynchronizeUpdateExpression
        {
            get => (Expression<Func<TEntity, object>>?)CoalesceOnSynchronizeUpdateLambda;
            set
            {
                CoalesceOnSynchronizeUpdateLambda = value;
                Callbacks.Add(x => ((BulkOperation<TEntity>)x).CoalesceOnSynchronizeUpdateExpression = value);
            }
        }

        /// <summary>
        ///     The list of columns to coalesce destination on synchronize update expression
        /// </summary>
        public Expression<Func<TEntity, object>>? CoalesceDestinationOnSynchronizeUpdateExpression
        {
            get => (Expression<Func<TEntity, object>>?)CoalesceDestinationOnSynchronizeUpdateLambda;
            set
            {
                CoalesceDestinationOnSynchronizeUpdateLambda = value;
                Callbacks.Add(x => ((BulkOperation<TEntity>)x).CoalesceDestinationOnSynchronizeUpdateExpression = value);
            }
        }

        /// <summary>
        ///     The list of columns to coalesce on update expression
        /// </summary>
        public Expression<Func<TEntity, object>>? CoalesceOnUpdateExpression
        {
            get => (Expression<Func<TEntity, object>>?)CoalesceOnUpdateLambda;
            set
            {
                CoalesceOnUpdateLambda = value;
                Callbacks.Add(x => ((BulkOperation<TEntity>)x).CoalesceOnUpdateExpression = value);
            }
        }

        /// <summary>
        ///     The list of columns to coalesce destination on update expression
        /// </summary>
        public Expression<Func<TEntity, object>>? CoalesceDestinationOnUpdateExpression
        {
            get => (Expression<Func<TEntity, object>>?)CoalesceDestinationOnUpdateExpressionValue;
            set
            {
                CoalesceDestinationOnUpdateExpressionValue = value;
                Callbacks.Add(x => ((BulkOperation<TEntity>)x).CoalesceDestinationOnUpdateExpression = value);
            }
        }

        /// <summary>
        ///     The input expression for the update part of the MERGE.
        /// </summary>
        public Expression<Func<TEntity, object>>? OnMergeUpdateInputExpression
        {
            get => (Expression<Func<TEntity, object>>?)OnMergeUpdateInputExpressionValue;
            set
            {
                OnMergeUpdateInputExpressionValue = value;
                Callbacks.Add(x => ((BulkOperation<TEntity>)x).OnMergeUpdateInputExpression = value);
            }
        }

        /// <summary>
        ///     The input expression for the insert part of the MERGE.
        /// </summary>
        public Expression<Func<TEntity, object>>? OnMergeInsertInputExpression
        {
            get => (Expression<Func<TEntity, object>>?)OnMergeInsertInputExpressionValue;
            set
            {
                OnMergeInsertInputExpressionValue = value;
                Callbacks.Add(x => ((BulkOperation<TEntity>)x).OnMergeInsertInputExpression = value);
            }
        }

        /// <summary>
        ///     The input expression for the update part of the Synchronize MERGE.
        /// </summary>
        public Expression<Func<TEntity, object>>? OnSynchronizeUpdateInputExpression
        {
            get => (Expression<Func<TEntity, object>>?)OnSynchronizeUpdateInputExpressionValue;
            set
            {
                OnSynchronizeUpdateInputExpressionValue = value;
                Callbacks.Add(x => ((BulkOperation<TEntity>)x).OnSynchronizeUpdateInputExpression = value);
            }
        }

        /// <summary>
        ///     The input expression for the insert part of the Synchronize MERGE.
        /// </summary>
        public Expression<Func<TEntity, object>>? OnSynchronizeInsertInputExpression
        {
            get => (Expression<Func<TEntity, object>>?)OnSynchronizeInsertInputExpressionValue;
            set
            {
                OnSynchronizeInsertInputExpressionValue = value;
                Callbacks.Add(x => ((BulkOperation<TEntity>)x).OnSynchronizeInsertInputExpression = value);
            }
        }


        /// <summary>
        ///     The formula applied to the columns of the staging table.
        /// </summary>
        public Expression<Func<TEntity, object>>? ColumnStagingTableFormulaExpression
        {
            // This backing field is named in lower camel case, unlike the others, but it follows
            // the same store-then-queue rule.
            get => (Expression<Func<TEntity, object>>?)columnStagingTableFormulaExpression;
            set
            {
                columnStagingTableFormulaExpression = value;
                Callbacks.Add(x => ((BulkOperation<TEntity>)x).ColumnStagingTableFormulaExpression = value);
            }
        }

        /// <summary>
        ///     Gets or sets an action to be performed after the configuration is initialized and before the operation.
        /// </summary>
        /// <value>The post configuration action.</value>
        public Action<BulkOperation<TEntity>>? PostConfiguration
        {
            // The post-configuration action is kept in the inherited PostConfigurationValue member and cast back
            // on read. The getter works only while PostConfigurationValue holds null or an
            // Action<BulkOperation<TEntity>>. Any other object placed there through the base type
            // makes this getter throw InvalidCastException.
            get => (Action<BulkOperation<TEntity>>?)PostConfigurationValue;
            set
            {
                PostConfigurationValue = value;
                // The action itself is handed to the operation. It is not invoked at this point.
                Callbacks.Add(x => ((BulkOperation<TEntity>)x).PostConfiguration = value);
            }
        }
    }
}
