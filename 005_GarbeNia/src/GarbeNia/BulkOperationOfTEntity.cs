using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Linq.Expressions;

namespace GarbeNia
{
    /// <summary>
    /// A BulkOperation for a specific entity type: the column expressions are typed on TEntity and
    /// DeleteFromQuery can build its query from the entity table.
    /// </summary>
    /// <typeparam name="TEntity">Type of entity for this operation.</typeparam>
    public class BulkOperation<TEntity> : BulkOperation where TEntity : class
    {
        internal List<ColumnMapping<TEntity>> _columnMappings = new List<ColumnMapping<TEntity>>();

        public BulkOperation()
        {
            ElementType = typeof(TEntity);
            ObjectColumnMappings = _columnMappings;
        }

        public BulkOperation(DbConnection connection) : base(connection)
        {
            ElementType = typeof(TEntity);
            ObjectColumnMappings = _columnMappings;
        }

        /// <summary>
        /// The same list instance is read by the base operation, so mappings added to it are used
        /// without copying.
        /// </summary>
        public new List<ColumnMapping<TEntity>> ColumnMappings
        {
            get { return _columnMappings; }
            set
            {
                _columnMappings = value;
                ObjectColumnMappings = value;
            }
        }

        /// <summary>Selects, from the entity table, the entities that DeleteFromQuery removes.</summary>
        internal Func<IQueryable<TEntity>, IEnumerable<TEntity>> FilterIncludeQuery;

        public new Expression<Func<TEntity, object>> ColumnInputExpression
        {
            get { return (Expression<Func<TEntity, object>>)LambdaInputExpression; }
            set { LambdaInputExpression = value; }
        }

        public new Expression<Func<TEntity, object>> ColumnInputOutputExpression
        {
            get { return (Expression<Func<TEntity, object>>)LambdaInputOutputExpression; }
            set { LambdaInputOutputExpression = value; }
        }

        public new Expression<Func<TEntity, object>> ColumnOutputExpression
        {
            get { return (Expression<Func<TEntity, object>>)LambdaOutputExpression; }
            set { LambdaOutputExpression = value; }
        }

        public new Expression<Func<TEntity, object>> AutoMapKeyExpression
        {
            get { return (Expression<Func<TEntity, object>>)LambdaAutoMapKeyExpression; }
            set { LambdaAutoMapKeyExpression = value; }
        }

        public new Expression<Func<TEntity, object>> AutoMapIdentityExpression
        {
            get { return (Expression<Func<TEntity, object>>)LambdaAutoMapIdentityExpression; }
            set { LambdaAutoMapIdentityExpression = value; }
        }

        public new Expression<Func<TEntity, object>> ColumnPrimaryKeyExpression
        {
            get { return (Expression<Func<TEntity, object>>)LambdaPrimaryKeyExpression; }
            set { LambdaPrimaryKeyExpression = value; }
        }

        public new Expression<Func<TEntity, object>> ColumnSynchronizeDeleteKeySubsetExpression
        {
            get { return (Expression<Func<TEntity, object>>)LambdaSynchronizeDeleteKeySubsetExpression; }
            set { LambdaSynchronizeDeleteKeySubsetExpression = value; }
        }

        public new Expression<Func<TEntity, object>> IgnoreOnInsertExpression
        {
            get { return (Expression<Func<TEntity, object>>)LambdaIgnoreOnInsertExpression; }
            set { LambdaIgnoreOnInsertExpression = value; }
        }

        public new Expression<Func<TEntity, object>> IgnoreColumnOutputExpression
        {
            get { return (Expression<Func<TEntity, object>>)LambdaIgnoreColumnOutputExpression; }
            set { LambdaIgnoreColumnOutputExpression = value; }
        }

        public new Expression<Func<TEntity, object>> IgnoreOnUpdateExpression
        {
            get { return (Expression<Func<TEntity, object>>)LambdaIgnoreOnUpdateExpression; }
            set { LambdaIgnoreOnUpdateExpression = value; }
        }

        public new Expression<Func<TEntity, object>> IgnoreOnMergeInsertExpression
        {
            get { return (Expression<Func<TEntity, object>>)LambdaIgnoreOnMergeInsertExpression; }
            set { LambdaIgnoreOnMergeInsertExpression = value; }
        }

        public new Expression<Func<TEntity, object>> IgnoreOnMergeUpdateExpression
        {
            get { return (Expression<Func<TEntity, object>>)LambdaIgnoreOnMergeUpdateExpression; }
            set { LambdaIgnoreOnMergeUpdateExpression = value; }
        }

        public new Expression<Func<TEntity, object>> IgnoreOnSynchronizeInsertExpression
        {
            get { return (Expression<Func<TEntity, object>>)LambdaIgnoreOnSynchronizeInsertExpression; }
            set { LambdaIgnoreOnSynchronizeInsertExpression = value; }
        }

        public new Expression<Func<TEntity, object>> IgnoreOnSynchronizeUpdateExpression
        {
            get { return (Expression<Func<TEntity, object>>)LambdaIgnoreOnSynchronizeUpdateExpression; }
            set { LambdaIgnoreOnSynchronizeUpdateExpression = value; }
        }

        public new Expression<Func<TEntity, object>> MergeMatchedAndConditionExpression
        {
            get { return (Expression<Func<TEntity, object>>)LambdaMergeMatchedAndConditionExpression; }
            set { LambdaMergeMatchedAndConditionExpression = value; }
        }

        public new Expression<Func<TEntity, object>> MergeMatchedAndOneNotConditionExpression
        {
            get { return (Expression<Func<TEntity, object>>)LambdaMergeMatchedAndOneNotConditionExpression; }
            set { LambdaMergeMatchedAndOneNotConditionExpression = value; }
        }

        public new Expression<Func<TEntity, object>> UpdateMatchedAndConditionExpression
        {
            get { return (Expression<Func<TEntity, object>>)LambdaUpdateMatchedAndConditionExpression; }
            set { LambdaUpdateMatchedAndConditionExpression = value; }
        }

        public new Expression<Func<TEntity, object>> UpdateMatchedAndOneNotConditionExpression
        {
            get { return (Expression<Func<TEntity, object>>)LambdaUpdateMatchedAndOneNotConditionExpression; }
            set { LambdaUpdateMatchedAndOneNotConditionExpression = value; }
        }

        public new Expression<Func<TEntity, object>> DeleteMatchedAndConditionExpression
        {
            get { return (Expression<Func<TEntity, object>>)LambdaDeleteMatchedAndConditionExpression; }
            set { LambdaDeleteMatchedAndConditionExpression = value; }
        }

        public new Expression<Func<TEntity, object>> DeleteMatchedAndOneNotConditionExpression
        {
            get { return (Expression<Func<TEntity, object>>)LambdaDeleteMatchedAndOneNotConditionExpression; }
            set { LambdaDeleteMatchedAndOneNotConditionExpression = value; }
        }

        public new Expression<Func<TEntity, object>> SynchronizeMatchedAndConditionExpression
        {
            get { return (Expression<Func<TEntity, object>>)LambdaSynchronizeMatchedAndConditionExpression; }
            set { LambdaSynchronizeMatchedAndConditionExpression = value; }
        }

        public new Expression<Func<TEntity, object>> SynchronizeMatchedAndOneNotConditionExpression
        {
            get { return (Expression<Func<TEntity, object>>)LambdaSynchronizeMatchedAndOneNotConditionExpression; }
            set { LambdaSynchronizeMatchedAndOneNotConditionExpression = value; }
        }

        public new Expression<Func<TEntity, object>> IgnoreOnMergeMatchedAndConditionExpression
        {
            get { return (Expression<Func<TEntity, object>>)LambdaIgnoreOnMergeMatchedAndConditionExpression; }
            set { LambdaIgnoreOnMergeMatchedAndConditionExpression = value; }
        }

        public new Expression<Func<TEntity, object>> IgnoreOnMergeMatchedAndOneNotConditionExpression
        {
            get { return (Expression<Func<TEntity, object>>)LambdaIgnoreOnMergeMatchedAndOneNotConditionExpression; }
            set { LambdaIgnoreOnMergeMatchedAndOneNotConditionExpression = value; }
        }

        public new Expression<Func<TEntity, object>> IgnoreOnDeleteMatchedAndConditionExpression
        {
            get { return (Expression<Func<TEntity, object>>)LambdaIgnoreOnDeleteMatchedAndConditionExpression; }
            set { LambdaIgnoreOnDeleteMatchedAndConditionExpression = value; }
        }

        public new Expression<Func<TEntity, object>> IgnoreOnDeleteMatchedAndOneNotConditionExpression
        {
            get { return (Expression<Func<TEntity, object>>)LambdaIgnoreOnDeleteMatchedAndOneNotConditionExpression; }
            set { LambdaIgnoreOnDeleteMatchedAndOneNotConditionExpression = value; }
        }

        public new Expression<Func<TEntity, object>> IgnoreOnUpdateMatchedAndConditionExpression
        {
            get { return (Expression<Func<TEntity, object>>)LambdaIgnoreOnUpdateMatchedAndConditionExpression; }
            set { LambdaIgnoreOnUpdateMatchedAndConditionExpression = value; }
        }

        public new Expression<Func<TEntity, object>> IgnoreOnUpdateMatchedAndOneNotConditionExpression
        {
            get { return (Expression<Func<TEntity, object>>)LambdaIgnoreOnUpdateMatchedAndOneNotConditionExpression; }
            set { LambdaIgnoreOnUpdateMatchedAndOneNotConditionExpression = value; }
        }

        public new Expression<Func<TEntity, object>> IgnoreOnSynchronizeMatchedAndConditionExpression
        {
            get { return (Expression<Func<TEntity, object>>)LambdaIgnoreOnSynchronizeMatchedAndConditionExpression; }
            set { LambdaIgnoreOnSynchronizeMatchedAndConditionExpression = value; }
        }

        public new Expression<Func<TEntity, object>> IgnoreOnSynchronizeMatchedAndOneNotConditionExpression
        {
            get { return (Expression<Func<TEntity, object>>)LambdaIgnoreOnSynchronizeMatchedAndOneNotConditionExpression; }
            set { LambdaIgnoreOnSynchronizeMatchedAndOneNotConditionExpression = value; }
        }

        public new Expression<Func<TEntity, object>> CoalesceOnMergeUpdateExpression
        {
            get { return (Expression<Func<TEntity, object>>)LambdaCoalesceOnMergeUpdateExpression; }
            set { LambdaCoalesceOnMergeUpdateExpression = value; }
        }

        public new Expression<Func<TEntity, object>> CoalesceDestinationOnMergeUpdateExpression
        {
            get { return (Expression<Func<TEntity, object>>)LambdaCoalesceDestinationOnMergeUpdateExpression; }
            set { LambdaCoalesceDestinationOnMergeUpdateExpression = value; }
        }

        public new Expression<Func<TEntity, object>> CoalesceOnSynchronizeUpdateExpression
        {
            get { return (Expression<Func<TEntity, object>>)LambdaCoalesceOnSynchronizeUpdateExpression; }
            set { LambdaCoalesceOnSynchronizeUpdateExpression = value; }
        }

        public new Expression<Func<TEntity, object>> CoalesceDestinationOnSynchronizeUpdateExpression
        {
            get { return (Expression<Func<TEntity, object>>)LambdaCoalesceDestinationOnSynchronizeUpdateExpression; }
            set { LambdaCoalesceDestinationOnSynchronizeUpdateExpression = value; }
        }

        public new Expression<Func<TEntity, object>> CoalesceOnUpdateExpression
        {
            get { return (Expression<Func<TEntity, object>>)LambdaCoalesceOnUpdateExpression; }
            set { LambdaCoalesceOnUpdateExpression = value; }
        }

        public new Expression<Func<TEntity, object>> CoalesceDestinationOnUpdateExpression
        {
            get { return (Expression<Func<TEntity, object>>)LambdaCoalesceDestinationOnUpdateExpression; }
            set { LambdaCoalesceDestinationOnUpdateExpression = value; }
        }

        public new Expression<Func<TEntity, object>> OnMergeUpdateInputExpression
        {
            get { return (Expression<Func<TEntity, object>>)LambdaOnMergeUpdateInputExpression; }
            set { LambdaOnMergeUpdateInputExpression = value; }
        }

        public new Expression<Func<TEntity, object>> OnMergeInsertInputExpression
        {
            get { return (Expression<Func<TEntity, object>>)LambdaOnMergeInsertInputExpression; }
            set { LambdaOnMergeInsertInputExpression = value; }
        }

        public new Expression<Func<TEntity, object>> OnSynchronizeUpdateInputExpression
        {
            get { return (Expression<Func<TEntity, object>>)LambdaOnSynchronizeUpdateInputExpression; }
            set { LambdaOnSynchronizeUpdateInputExpression = value; }
        }

        public new Expression<Func<TEntity, object>> OnSynchronizeInsertInputExpression
        {
            get { return (Expression<Func<TEntity, object>>)LambdaOnSynchronizeInsertInputExpression; }
            set { LambdaOnSynchronizeInsertInputExpression = value; }
        }

        public new Expression<Func<TEntity, object>> ColumnStagingTableFormulaExpression
        {
            get { return (Expression<Func<TEntity, object>>)LambdaColumnStagingTableFormulaExpression; }
            set { LambdaColumnStagingTableFormulaExpression = value; }
        }

        internal override IQueryable GetQueryable(ExecutionResult context)
        {
            return FilterIncludeQuery(context.GetTable<TEntity>()).AsQueryable();
        }

        internal override DbCommand GetSelectCommand(ExecutionResult context, Type[] types, LambdaExpression selector)
        {
            var query = GetQueryable(context);
            var select = Expression.Call(typeof(Queryable), "Select", types, query.Expression, Expression.Quote(selector));
            return context.GetCommand(query.Provider.CreateQuery(select));
        }
    }
}
