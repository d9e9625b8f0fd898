using System;
using System.Collections.Generic;
using System.Linq.Expressions;

namespace GarbeNia
{
    /// <summary>
    ///     Represents a bulk operation options.
    /// </summary>
    /// <typeparam name="TEntity">Generic type parameter.</typeparam>
    public class BulkOperationOptions<TEntity> : BulkOperationOptions
        where TEntity : class
    {
        /// <summary>
        ///     Gets or sets the list of column mapping.
        /// </summary>
        /// <value>The list of column mapping.</value>
        public List<ColumnMapping<TEntity>> ColumnMappings { get => ColumnMappingItems; set { ColumnMappingItems = value; PendingCallbacks.Add(x => ((BulkOperation<TEntity>)x).ColumnMappings = value); } }

        /// <summary>
        ///     Gets or sets the column input expression.
        /// </summary>
        /// <value>The column input expression.</value>
        public Expression<Func<TEntity, object>> ColumnInputExpression { get => (Expression<Func<TEntity, object>>)ColumnInputLambda; set { ColumnInputLambda = value; PendingCallbacks.Add(x => ((BulkOperation<TEntity>)x).ColumnInputExpression = value); } }

        /// <summary>
        ///     Gets or sets the column input output expression.
        /// </summary>
        /// <value>The column input output expression.</value>
        public Expression<Func<TEntity, object>> ColumnInputOutputExpression { get => (Expression<Func<TEntity, object>>)ColumnInputOutputLambda; set { ColumnInputOutputLambda = value; PendingCallbacks.Add(x => ((BulkOperation<TEntity>)x).ColumnInputOutputExpression = value); } }

        /// <summary>
        ///     Gets or sets the column output expression.
        /// </summary>
        /// <value>The column output expression.</value>
        public Expression<Func<TEntity, object>> ColumnOutputExpression { get => (Expression<Func<TEntity, object>>)ColumnOutputLambda; set { ColumnOutputLambda = value; PendingCallbacks.Add(x => ((BulkOperation<TEntity>)x).ColumnOutputExpression = value); } }

        /// <summary>
        ///     Gets or sets the auto map key expression.
        /// </summary>
        /// <value>The auto map key expression.</value>
        public Expression<Func<TEntity, object>> AutoMapKeyExpression { get => (Expression<Func<TEntity, object>>)AutoMapKeyExpr; set { AutoMapKeyExpr = value; PendingCallbacks.Add(x => ((BulkOperation<TEntity>)x).AutoMapKeyExpression = value); } }

        /// <summary>
        ///     Gets or sets the auto map identity expression.
        /// </summary>
        /// <value>The auto map identity expression.</value>
        public Expression<Func<TEntity, object>> AutoMapIdentityExpression { get => (Expression<Func<TEntity, object>>)AutoMapIdentityExpr; set { AutoMapIdentityExpr = value; PendingCallbacks.Add(x => ((BulkOperation<TEntity>)x).AutoMapIdentityExpression = value); } }

        /// <summary>
        ///     Gets or sets the column primary key expression.
        /// </summary>
        /// <value>The column primary key expression.</value>
        public Expression<Func<TEntity, object>> ColumnPrimaryKeyExpression { get => (Expression<Func<TEntity, object>>)ColumnPrimaryKeyLambda; set { ColumnPrimaryKeyLambda = value; PendingCallbacks.Add(x => ((BulkOperation<TEntity>)x).ColumnPrimaryKeyExpression = value); } }

        /// <summary>
        /// Gets or sets the column synchronize delete key subset expression.
        /// </summary>
        /// <value>The column synchronize delete key subset expression.</value>
        public Expression<Func<TEntity, object>> ColumnSynchronizeDeleteKeySubsetExpression { get => (Expression<Func<TEntity, object>>)ColumnSynchronizeDeleteKeySubsetLambda; set { ColumnSynchronizeDeleteKeySubsetLambda = value; PendingCallbacks.Add(x => ((BulkOperation<TEntity>)x).ColumnSynchronizeDeleteKeySubsetExpression = value); } }
        /// <summary>
        ///     Gets or sets the ignore on insert expression.
        /// </summary>
        /// <value>The ignore on insert expression.</value>
        public Expression<Func<TEntity, object>> IgnoreOnInsertExpression { get => (Expression<Func<TEntity, object>>)IgnoreOnInsertLambda; set { IgnoreOnInsertLambda = value; PendingCallbacks.Add(x => ((BulkOperation<TEntity>)x).IgnoreOnInsertExpression = value); } }

        /// <summary>
        ///     Gets or sets the ignore column output expression.
        /// </summary>
        /// <value>The ignore column output expression.</value>
        public Expression<Func<TEntity, object>> IgnoreColumnOutputExpression { get => (Expression<Func<TEntity, object>>)IgnoreColumnOutputLambda; set { IgnoreColumnOutputLambda = value; PendingCallbacks.Add(x => ((BulkOperation<TEntity>)x).IgnoreColumnOutputExpression = value); } }

        /// <summary>
        ///     Gets or sets the ignore on update expression.
        /// </summary>
        /// <value>The ignore on update expression.</value>
        public Expression<Func<TEntity, object>> IgnoreOnUpdateExpression { get => (Expression<Func<TEntity, object>>)IgnoreOnUpdateLambda; set { IgnoreOnUpdateLambda = value; PendingCallbacks.Add(x => ((BulkOperation<TEntity>)x).IgnoreOnUpdateExpression = value); } }

        /// <summary>
        ///     Gets or sets the ignore on merge insert expression.
        /// </summary>
        /// <value>The ignore on merge insert expression.</value>
        public Expression<Func<TEntity, object>> IgnoreOnMergeInsertExpression { get => (Expression<Func<TEntity, object>>)IgnoreOnMergeInsertLambda; set { IgnoreOnMergeInsertLambda = value; PendingCallbacks.Add(x => ((BulkOperation<TEntity>)x).IgnoreOnMergeInsertExpression = value); } }

        /// <summary>
        ///     Gets or sets the ignore on merge update expression.
        /// </summary>
        /// <value>The ignore on merge update expression.</value>
        public Expression<Func<TEntity, object>> IgnoreOnMergeUpdateExpression { get => (Expression<Func<TEntity, object>>)IgnoreOnMergeUpdateLambda; set { IgnoreOnMergeUpdateLambda = value; PendingCallbacks.Add(x => ((BulkOperation<TEntity>)x).IgnoreOnMergeUpdateExpression = value); } }

        /// <summary>
        ///     Gets or sets the ignore on synchronize insert expression.
        /// </summary>
        /// <value>The ignore on synchronize insert expression.</value>
        public Expression<Func<TEntity, object>> IgnoreOnSynchronizeInsertExpression { get => (Expression<Func<TEntity, object>>)IgnoreOnSynchronizeInsertLambda; set { IgnoreOnSynchronizeInsertLambda = value; PendingCallbacks.Add(x => ((BulkOperation<TEntity>)x).IgnoreOnSynchronizeInsertExpression = value); } }

        /// <summary>
        ///     Gets or sets the ignore on synchronize update expression.
        /// </summary>
        /// <value>The ignore on synchronize update expression.</value>
        public Expression<Func<TEntity, object>> IgnoreOnSynchronizeUpdateExpression { get => (Expression<Func<TEntity, object>>)IgnoreOnSynchronizeUpdateLambda; set { IgnoreOnSynchronizeUpdateLambda = value; PendingCallbacks.Add(x => ((BulkOperation<TEntity>)x).IgnoreOnSynchronizeUpdateExpression = value); } }

        /// <summary>
        ///     Gets or sets the merge matched and condition expression.
        /// </summary>
        /// <value>The merge matched and condition expression.</value>
        public Expression<Func<TEntity, object>> MergeMatchedAndConditionExpression { get => (Expression<Func<TEntity, object>>)LambdaMergeMatchedAndConditionExpressionValue; set { LambdaMergeMatchedAndConditionExpressionValue = value; PendingCallbacks.Add(x => ((BulkOperation<TEntity>)x).MergeMatchedAndConditionExpression = value); } }

        /// <summary>
        ///     Gets or sets the merge matched and one not condition expression.
        /// </summary>
        /// <value>The merge matched and one not condition expression.</value>
        public Expression<Func<TEntity, object>> MergeMatchedAndOneNotConditionExpression { get => (Expression<Func<TEntity, object>>)LambdaMergeMatchedAndOneNotConditionExpressionValue; set { LambdaMergeMatchedAndOneNotConditionExpressionValue = value; PendingCallbacks.Add(x => ((BulkOperation<TEntity>)x).MergeMatchedAndOneNotConditionExpression = value); } }

        /// <summary>
        ///     Gets or sets the update matched and condition expression.
        /// </summary>
        /// <value>The update matched and condition expression.</value>
        public Expression<Func<TEntity, object>> UpdateMatchedAndConditionExpression { get => (Expression<Func<TEntity, object>>)LambdaUpdateMatchedAndConditionExpressionValue; set { LambdaUpdateMatchedAndConditionExpressionValue = value; PendingCallbacks.Add(x => ((BulkOperation<TEntity>)x).UpdateMatchedAndConditionExpression = value); } }

        /// <summary>
        ///     Gets or sets the update matched and one not condition expression.
        /// </summary>
        /// <value>The update matched and one not condition expression.</value>
        public Expression<Func<TEntity, object>> UpdateMatchedAndOneNotConditionExpression { get => (Expression<Func<TEntity, object>>)LambdaUpdateMatchedAndOneNotConditionExpressionValue; set { LambdaUpdateMatchedAndOneNotConditionExpressionValue = value; PendingCallbacks.Add(x => ((BulkOperation<TEntity>)x).UpdateMatchedAndOneNotConditionExpression = value); } }

        /// <summary>
        ///     Gets or sets the delete matched and condition expression.
        /// </summary>
        /// <value>The delete matched and condition expression.</value>
        public Expression<Func<TEntity, object>> DeleteMatchedAndConditionExpression { get => (Expression<Func<TEntity, object>>)DeleteMatchedAndConditionLambda; set { DeleteMatchedAndConditionLambda = value; PendingCallbacks.Add(x => ((BulkOperation<TEntity>)x).DeleteMatchedAndConditionExpression = value); } }

        /// <summary>
        ///     Gets or sets the delete matched and one not condition expression.
        /// </summary>
        /// <value>The delete matched and one not condition expression.</value>
        public Expression<Func<TEntity, object>> DeleteMatchedAndOneNotConditionExpression { get => (Expression<Func<TEntity, object>>)DeleteMatchedAndOneNotConditionLambda; set { DeleteMatchedAndOneNotConditionLambda = value; PendingCallbacks.Add(x => ((BulkOperation<TEntity>)x).DeleteMatchedAndOneNotConditionExpression = value); } }

        /// <summary>
        ///     Gets or sets the synchronize matched and condition expression.
        /// </summary>
        /// <value>The synchronize matched and condition expression.</value>
        public Expression<Func<TEntity, object>> SynchronizeMatchedAndConditionExpression { get => (Expression<Func<TEntity, object>>)SynchronizeMatchedAndConditionLambda; set { SynchronizeMatchedAndConditionLambda = value; PendingCallbacks.Add(x => ((BulkOperation<TEntity>)x).SynchronizeMatchedAndConditionExpression = value); } }

        /// <summary>
        ///     Gets or sets the synchronize matched and one not condition expression.
        /// </summary>
        /// <value>The synchronize matched and one not condition expression.</value>
        public Expression<Func<TEntity, object>> SynchronizeMatchedAndOneNotConditionExpression { get => (Expression<Func<TEntity, object>>)SynchronizeMatchedAndOneNotConditionLambda; set { SynchronizeMatchedAndOneNotConditionLambda = value; PendingCallbacks.Add(x => ((BulkOperation<TEntity>)x).SynchronizeMatchedAndOneNotConditionExpression = value); } }

        /// <summary>
        ///     Gets or sets the ignore on merge matched and condition expression.
        /// </summary>
        /// <value>The ignore on merge matched and condition expression.</value>
        public Expression<Func<TEntity, object>> IgnoreOnMergeMatchedAndConditionExpression { get => (Expression<Func<TEntity, object>>)IgnoreOnMergeMatchedAndConditionLambda; set { IgnoreOnMergeMatchedAndConditionLambda = value; PendingCallbacks.Add(x => ((BulkOperation<TEntity>)x).IgnoreOnMergeMatchedAndConditionExpression = value); } }

        /// <summary>
        ///     Gets or sets the ignore on merge matched and one not condition expression.
        /// </summary>
        /// <value>The ignore on merge matched and one not condition expression.</value>
        public Expression<Func<TEntity, object>> IgnoreOnMergeMatchedAndOneNotConditionExpression { get => (Expression<Func<TEntity, object>>)IgnoreOnMergeMatchedAndOneNotConditionLambda; set { IgnoreOnMergeMatchedAndOneNotConditionLambda = value; PendingCallbacks.Add(x => ((BulkOperation<TEntity>)x).IgnoreOnMergeMatchedAndOneNotConditionExpression = value); } }

        /// <summary>
        ///     Gets or sets the ignore on delete matched and condition expression.
        /// </summary>
        /// <value>The ignore on delete matched and condition expression.</value>
        public Expression<Func<TEntity, object>> IgnoreOnDeleteMatchedAndConditionExpression { get => (Expression<Func<TEntity, object>>)IgnoreOnDeleteMatchedAndConditionLambda; set { IgnoreOnDeleteMatchedAndConditionLambda = value; PendingCallbacks.Add(x => ((BulkOperation<TEntity>)x).IgnoreOnDeleteMatchedAndConditionExpression = value); } }

        /// <summary>
        ///     Gets or sets the ignore on delete matched and one not condition expression.
        /// </summary>
        /// <value>The ignore on delete matched and one not condition expression.</value>
        public Expression<Func<TEntity, object>> IgnoreOnDeleteMatchedAndOneNotConditionExpression { get => (Expression<Func<TEntity, object>>)IgnoreOnDeleteMatchedAndOneNotConditionLambda; set { IgnoreOnDeleteMatchedAndOneNotConditionLambda = value; PendingCallbacks.Add(x => ((BulkOperation<TEntity>)x).IgnoreOnDeleteMatchedAndOneNotConditionExpression = value); } }

        /// <summary>
        ///     Gets or sets the ignore on update matched and condition expression.
        /// </summary>
        /// <value>The ignore on update matched and condition expression.</value>
        public Expression<Func<TEntity, object>> IgnoreOnUpdateMatchedAndConditionExpression { get => (Expression<Func<TEntity, object>>)IgnoreOnUpdateMatchedAndConditionLambda; set { IgnoreOnUpdateMatchedAndConditionLambda = value; PendingCallbacks.Add(x => ((BulkOperation<TEntity>)x).IgnoreOnUpdateMatchedAndConditionExpression = value); } }

        /// <summary>
        ///     Gets or sets the ignore on update matched and one not condition expression.
        /// </summary>
        /// <value>The ignore on update matched and one not condition expression.</value>
        public Expression<Func<TEntity, object>> IgnoreOnUpdateMatchedAndOneNotConditionExpression { get => (Expression<Func<TEntity, object>>)IgnoreOnUpdateMatchedAndOneNotConditionLambda; set { IgnoreOnUpdateMatchedAndOneNotConditionLambda = value; PendingCallbacks.Add(x => ((BulkOperation<TEntity>)x).IgnoreOnUpdateMatchedAndOneNotConditionExpression = value); } }

        /// <summary>
        ///     Gets or sets the ignore on synchronize matched and condition expression.
        /// </summary>
        /// <value>The ignore on synchronize matched and condition expression.</value>
        public Expression<Func<TEntity, object>> IgnoreOnSynchronizeMatchedAndConditionExpression { get => (Expression<Func<TEntity, object>>)IgnoreOnSynchronizeMatchedAndConditionLambda; set { IgnoreOnSynchronizeMatchedAndConditionLambda = value; PendingCallbacks.Add(x => ((BulkOperation<TEntity>)x).IgnoreOnSynchronizeMatchedAndConditionExpression = value); } }

        /// <summary>
        ///     Gets or sets the ignore on synchronize matched and one not condition expression.
        /// </summary>
        /// <value>The ignore on synchronize matched and one not condition expression.</value>
        public Expression<Func<TEntity, object>> IgnoreOnSynchronizeMatchedAndOneNotConditionExpression { get => (Expression<Func<TEntity, object>>)IgnoreOnSynchronizeMatchedAndOneNotConditionLambda; set { IgnoreOnSynchronizeMatchedAndOneNotConditionLambda = value; PendingCallbacks.Add(x => ((BulkOperation<TEntity>)x).IgnoreOnSynchronizeMatchedAndOneNotConditionExpression = value); } }

        /// <summary>
        ///     Gets or sets the coelesce on merge update expression.
        /// </summary>
        /// <value>The coelesce on merge update expression.</value>
        public Expression<Func<TEntity, object>> CoalesceOnMergeUpdateExpression { get => (Expression<Func<TEntity, object>>)CoalesceOnMergeUpdateLambda; set { CoalesceOnMergeUpdateLambda = value; PendingCallbacks.Add(x => ((BulkOperation<TEntity>)x).CoalesceOnMergeUpdateExpression = value); } }

        /// <summary>
        ///     Gets or sets the coalesce destination on merge update expression.
        /// </summary>
        /// <value>The coalesce destination on merge update expression.</value>
        public Expression<Func<TEntity, object>> CoalesceDestinationOnMergeUpdateExpression { get => (Expression<Func<TEntity, object>>)CoalesceDestinationOnMergeUpdateLambda; set { CoalesceDestinationOnMergeUpdateLambda = value; PendingCallbacks.Add(x => ((BulkOperation<TEntity>)x).CoalesceDestinationOnMergeUpdateExpression = value); } }

        /// <summary>
        ///     Gets or sets the coalesce on synchronize update expression.
        /// </summary>
        /// <value>The coalesce on synchronize update expression.</value>
        public Expression<Func<TEntity, object>> CoalesceOnSynchronizeUpdateExpression { get => (Expression<Func<TEntity, object>>)CoalesceOnSynchronizeUpdateLambda; set { CoalesceOnSynchronizeUpdateLambda = value; PendingCallbacks.Add(x => ((BulkOperation<TEntity>)x).CoalesceOnSynchronizeUpdateExpression = value); } }

        /// <summary>
        ///     Gets or sets the coalesce destination on synchronize update expression.
        /// </summary>
        /// <value>The coalesce destination on synchronize update expression.</value>
        public Expression<Func<TEntity, object>> CoalesceDestinationOnSynchronizeUpdateExpression { get => (Expression<Func<TEntity, object>>)CoalesceDestinationOnSynchronizeUpdateLambda; set { CoalesceDestinationOnSynchronizeUpdateLambda = value; PendingCallbacks.Add(x => ((BulkOperation<TEntity>)x).CoalesceDestinationOnSynchronizeUpdateExpression = value); } }

        /// <summary>
        ///     Gets or sets the coalesce on update expression.
        /// </summary>
        /// <value>The coalesce on update expression.</value>
        public Expression<Func<TEntity, object>> CoalesceOnUpdateExpression { get => (Expression<Func<TEntity, object>>)CoalesceOnUpdateLambda; set { CoalesceOnUpdateLambda = value; PendingCallbacks.Add(x => ((BulkOperation<TEntity>)x).CoalesceOnUpdateExpression = value); } }

        /// <summary>
        ///     Gets or sets the coalesce destination on update expression.
        /// </summary>
        /// <value>The coalesce destination on update expression.</value>
        public Expression<Func<TEntity, object>> CoalesceDestinationOnUpdateExpression { get => (Expression<Func<TEntity, object>>)CoalesceDestinationOnUpdateLambda; set { CoalesceDestinationOnUpdateLambda = value; PendingCallbacks.Add(x => ((BulkOperation<TEntity>)x).CoalesceDestinationOnUpdateExpression = value); } }

        /// <summary>
        ///     Gets or sets the on merge update input expression.
        /// </summary>
        /// <value>The on merge update input expression.</value>
        public Expression<Func<TEntity, object>> OnMergeUpdateInputExpression { get => (Expression<Func<TEntity, object>>)OnMergeUpdateInputLambda; set { OnMergeUpdateInputLambda = value; PendingCallbacks.Add(x => ((BulkOperation<TEntity>)x).OnMergeUpdateInputExpression = value); } }

        /// <summary>
        ///     Gets or sets the on merge insert input expression.
        /// </summary>
        /// <value>The on merge insert input expression.</value>
        public Expression<Func<TEntity, object>> OnMergeInsertInputExpression { get => (Expression<Func<TEntity, object>>)OnMergeInsertInputLambda; set { OnMergeInsertInputLambda = value; PendingCallbacks.Add(x => ((BulkOperation<TEntity>)x).OnMergeInsertInputExpression = value); } }

        /// <summary>
        ///     Gets or sets the on synchronize update input expression.
        /// </summary>
        /// <value>The on synchronize update input expression.</value>
        public Expression<Func<TEntity, object>> OnSynchronizeUpdateInputExpression { get => (Expression<Func<TEntity, object>>)OnSynchronizeUpdateInputLambda; set { OnSynchronizeUpdateInputLambda = value; PendingCallbacks.Add(x => ((BulkOperation<TEntity>)x).OnSynchronizeUpdateInputExpression = value); } }

        /// <summary>
        ///     Gets or sets the on synchronize insert input expression.
        /// </summary>
        /// <value>The on synchronize insert input expression.</value>
        public Expression<Func<TEntity, object>> OnSynchronizeInsertInputExpression { get => (Expression<Func<TEntity, object>>)OnSynchronizeInsertInputLambda; set { OnSynchronizeInsertInputLambda = value; PendingCallbacks.Add(x => ((BulkOperation<TEntity>)x).OnSynchronizeInsertInputExpression = value); } }

        /// <summary>
        ///     Gets or sets the column staging table formula expression.
        /// </summary>
        /// <value>The column staging table formula expression.</value>
        public Expression<Func<TEntity, object>> ColumnStagingTableFormulaExpression { get => (Expression<Func<TEntity, object>>)ColumnStagingTableFormulaLambda; set { ColumnStagingTableFormulaLambda = value; PendingCallbacks.Add(x => ((BulkOperation<TEntity>)x).ColumnStagingTableFormulaExpression = value); } }

        /// <summary>
        ///     Gets or sets the post configuration.
        /// </summary>
        /// <value>The post configuration.</value>
        public Action<BulkOperation<TEntity>> PostConfiguration { get => (Action<BulkOperation<TEntity>>)CustomState; set { CustomState = value; PendingCallbacks.Add(x => ((BulkOperation<TEntity>)x).PostConfiguration = value); } }

        /// <summary>
        /// Backing list for ColumnMappings, created empty so the getter returns a list, never null,
        /// until a caller assigns null. Items added through the getter change only this list and
        /// queue no step; only assigning ColumnMappings queues the step that hands the same list
        /// instance to the BulkOperation&lt;TEntity&gt;. Each assignment queues another step rather
        /// than replacing the earlier one.
        /// </summary>
        internal List<ColumnMapping<TEntity>> ColumnMappingItems = new List<ColumnMapping<TEntity>>();
    }
}
