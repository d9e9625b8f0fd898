using System;
using System.Collections.Generic;
using System.Transactions;

namespace GarbeNia
{
	public partial class BulkOperationOptions : IDisposable
	{
		/// <summary>
		/// Backing field for IgnoreOnUpdateMatchedAndConditionExpression. Writing it directly
		/// changes the value without queuing an action, so a running operation never sees the
		/// change. The getter casts it to Expression&lt;Func&lt;object, object&gt;&gt;, so it must
		/// hold that type or null. A null field reads back as null.
		/// </summary>
		internal System.Linq.Expressions.LambdaExpression IgnoreOnUpdateMatchedAndConditionExpressionValue;
		/// <summary>
		/// Gets or sets an expression that specifiec the do not update columns when rows are matched and the condition is true.
		/// </summary>
		/// <value>The expression for the on update do not update column.</value>
		public System.Linq.Expressions.Expression<Func<object, object>> IgnoreOnUpdateMatchedAndConditionExpression
		{
			// The cast only narrows the stored LambdaExpression back to the declared type. Any
			// other lambda type stored here would throw InvalidCastException on read.
			get { return (System.Linq.Expressions.Expression<Func<object, object>>)this.IgnoreOnUpdateMatchedAndConditionExpressionValue; }
			set
			{
				// The local field is set before the action is queued, so reading the property
				// right after the set returns the new value.
				this.IgnoreOnUpdateMatchedAndConditionExpressionValue = value;
				// Each set adds one more action and none are removed. Setting the property three
				// times queues three actions; they run in order, so the last value wins. The
				// lambda captures this call's value, so a later set does not change what an
				// earlier action assigns.
				this.PostOperationActions.Add(o => o.IgnoreOnUpdateMatchedAndConditionExpression = value);
			}
		}

		/// <summary>
		/// Backing field for IgnoreOnUpdateMatchedAndOneNotConditionExpression. The same rules
		/// apply: direct writes skip the queue, and it must hold an Expression&lt;Func&lt;object,
		/// object&gt;&gt; or null.
		/// </summary>
		internal System.Linq.Expressions.LambdaExpression IgnoreOnUpdateMatchedAndOneNotConditionExpressionValue;
		/// <summary>
		/// Gets or sets an expression that specifiec the do not update columns when rows are matched and one of the condition is true.
		/// </summary>
		/// <value>The expression for the on update do not update column.</value>
		public System.Linq.Expressions.Expression<Func<object, object>> IgnoreOnUpdateMatchedAndOneNotConditionExpression
		{
			get { return (System.Linq.Expressions.Expression<Func<object, object>>)this.IgnoreOnUpdateMatchedAndOneNotConditionExpressionValue; }
			set
			{
				this.IgnoreOnUpdateMatchedAndOneNotConditionExpressionValue = value;
				this.PostOperationActions.Add(o => o.IgnoreOnUpdateMatchedAndOneNotConditionExpression = value);
			}
		}

		/// <summary>
		/// Backing field for IgnoreOnSynchronizeMatchedAndConditionExpression. The same type rule
		/// as the other expression fields applies.
		/// </summary>
		internal System.Linq.Expressions.LambdaExpression IgnoreOnSynchronizeMatchedAndConditionLambda;
		/// <summary>
		/// Gets or sets an expression that specifiec the do not synchronize columns when rows are matched and the condition is true.
		/// </summary>
		/// <value>The expression for the on synchronize do not synchronize column.</value>
		public System.Linq.Expressions.Expression<Func<object, object>> IgnoreOnSynchronizeMatchedAndConditionExpression
		{
			get { return (System.Linq.Expressions.Expression<Func<object, object>>)this.IgnoreOnSynchronizeMatchedAndConditionLambda; }
			set
			{
				this.IgnoreOnSynchronizeMatchedAndConditionLambda = value;
				this.PostOperationActions.Add(o => o.IgnoreOnSynchronizeMatchedAndConditionExpression = value);
			}
		}

		/// <summary>
		/// Backing field for IgnoreOnSynchronizeMatchedAndOneNotConditionExpression. The same type
		/// rule as the other expression fields applies.
		/// </summary>
		internal System.Linq.Expressions.LambdaExpression IgnoreOnSynchronizeMatchedAndOneNotConditionLambda;
		/// <summary>
		/// Gets or sets an expression that specifiec the do not synchronize columns when rows are matched and one of the condition is true.
		/// </summary>
		/// <value>The expression for the on synchronize do not synchronize column.</value>
		public System.Linq.Expressions.Expression<Func<object, object>> IgnoreOnSynchronizeMatchedAndOneNotConditionExpression
		{
			get { return (System.Linq.Expressions.Expression<Func<object, object>>)this.IgnoreOnSynchronizeMatchedAndOneNotConditionLambda; }
			set
			{
				this.IgnoreOnSynchronizeMatchedAndOneNotConditionLambda = value;
				this.PostOperationActions.Add(o => o.IgnoreOnSynchronizeMatchedAndOneNotConditionExpression = value);
			}
		}

		/// <summary>
		/// The coalesce expressions come in pairs: one names source columns, the other destination
		/// columns. Each pair has its own backing field and its own queued action, so setting one
		/// leaves the other unchanged.
		/// </summary>
		internal System.Linq.Expressions.LambdaExpression CoalesceOnMergeUpdateExpressionValue;
		/// <summary>
		/// Gets or sets an expression that specifiec the source column to use with coalesce.
		/// </summary>
		public System.Linq.Expressions.Expression<Func<object, object>> CoalesceOnMergeUpdateExpression
		{
			get { return (System.Linq.Expressions.Expression<Func<object, object>>)this.CoalesceOnMergeUpdateExpressionValue; }
			set
			{
				this.CoalesceOnMergeUpdateExpressionValue = value;
				this.PostOperationActions.Add(o => o.CoalesceOnMergeUpdateExpression = value);
			}
		}

		internal System.Linq.Expressions.LambdaExpression CoalesceDestinationOnMergeUpdateExpressionValue;
		/// <summary>
		/// Gets or sets an expression that specifiec the destination column to use with coalesce.
		/// </summary>
		public System.Linq.Expressions.Expression<Func<object, object>> CoalesceDestinationOnMergeUpdateExpression
		{
			get { return (System.Linq.Expressions.Expression<Func<object, object>>)this.CoalesceDestinationOnMergeUpdateExpressionValue; }
			set
			{
				this.CoalesceDestinationOnMergeUpdateExpressionValue = value;
				this.PostOperationActions.Add(o => o.CoalesceDestinationOnMergeUpdateExpression = value);
			}
		}

		internal System.Linq.Expressions.LambdaExpression CoalesceOnSynchronizeUpdateExpressionValue;
		/// <summary>
		/// Gets or sets an expression that specifiec the source column to use with coalesce.
		/// </summary>
		public System.Linq.Expressions.Expression<Func<object, object>> CoalesceOnSynchronizeUpdateExpression
		{
			get { return (System.Linq.Expressions.Expression<Func<object, object>>)this.CoalesceOnSynchronizeUpdateExpressionValue; }
			set
			{
				this.CoalesceOnSynchronizeUpdateExpressionValue = value;
				this.PostOperationActions.Add(o => o.CoalesceOnSynchronizeUpdateExpression = value);
			}
		}

		internal System.Linq.Expressions.LambdaExpression CoalesceDestinationOnSynchronizeUpdateExpressionValue;
		/// <summary>
		/// Gets or sets an expression that specifiec the destination column to use with coalesce.
		/// </summary>
		public System.Linq.Expressions.Expression<Func<object, object>> CoalesceDestinationOnSynchronizeUpdateExpression
		{
			get { return (System.Linq.Expressions.Expression<Func<object, object>>)this.CoalesceDestinationOnSynchronizeUpdateExpressionValue; }
			set
			{
				this.CoalesceDestinationOnSynchronizeUpdateExpressionValue = value;
				this.PostOperationActions.Add(o => o.CoalesceDestinationOnSynchronizeUpdateExpression = value);
			}
		}

		internal System.Linq.Expressions.LambdaExpression CoalesceOnUpdateExpressionValue;
		/// <summary>
		/// Gets or sets an expression that specifiec the source column to use with coalesce.
		/// </summary>
		public System.Linq.Expressions.Expression<Func<object, object>> CoalesceOnUpdateExpression
		{
			get { return (System.Linq.Expressions.Expression<Func<object, object>>)this.CoalesceOnUpdateExpressionValue; }
			set
			{
				this.CoalesceOnUpdateExpressionValue = value;
				this.PostOperationActions.Add(o => o.CoalesceOnUpdateExpression = value);
			}
		}

		internal System.Linq.Expressions.LambdaExpression CoalesceDestinationOnUpdateExpressionValue;
		/// <summary>
		/// Gets or sets an expression that specifiec the destination column to use with coalesce.
		/// </summary>
		public System.Linq.Expressions.Expression<Func<object, object>> CoalesceDestinationOnUpdateExpression
		{
			get { return (System.Linq.Expressions.Expression<Func<object, object>>)this.CoalesceDestinationOnUpdateExpressionValue; }
			set
			{
				this.CoalesceDestinationOnUpdateExpressionValue = value;
				this.PostOperationActions.Add(o => o.CoalesceDestinationOnUpdateExpression = value);
			}
		}

		/// <summary>
		/// Backing field for OnMergeUpdateInputExpression. Writing it directly skips the queued
		/// action.
		/// </summary>
		internal System.Linq.Expressions.LambdaExpression OnMergeUpdateInputLambda;
		/// <summary>
		/// Gets or sets the expression of the on merge that set table input output and allow customizing data.
		/// </summary>
		public System.Linq.Expressions.Expression<Func<object, object>> OnMergeUpdateInputExpression
		{
			get { return (System.Linq.Expressions.Expression<Func<object, object>>)this.OnMergeUpdateInputLambda; }
			set
			{
				this.OnMergeUpdateInputLambda = value;
				this.PostOperationActions.Add(o => o.OnMergeUpdateInputExpression = value);
			}
		}

		internal System.Linq.Expressions.LambdaExpression OnMergeInsertInputExpressionValue;
		/// <summary>
		/// Gets or sets the expression of the on merge that set table input output and allow customizing data.
		/// </summary>
		public System.Linq.Expressions.Expression<Func<object, object>> OnMergeInsertInputExpression
		{
			get { return (System.Linq.Expressions.Expression<Func<object, object>>)this.OnMergeInsertInputExpressionValue; }
			set
			{
				this.OnMergeInsertInputExpressionValue = value;
				this.PostOperationActions.Add(o => o.OnMergeInsertInputExpression = value);
			}
		}


		/// <summary>
		/// Backing field for OnSynchronizeUpdateInputExpression. The same cast rule as the other
		/// expression fields applies.
		/// </summary>
		internal System.Linq.Expressions.LambdaExpression OnSynchronizeUpdateInputLambda;
		/// <summary>
		/// Gets or sets the expression of the on synchronize that set table input output and allow customizing data.
		/// </summary>
		public System.Linq.Expressions.Expression<Func<object, object>> OnSynchronizeUpdateInputExpression
		{
			get { return (System.Linq.Expressions.Expression<Func<object, object>>)this.OnSynchronizeUpdateInputLambda; }
			set
			{
				this.OnSynchronizeUpdateInputLambda = value;
				this.PostOperationActions.Add(o => o.OnSynchronizeUpdateInputExpression = value);
			}
		}

		/// <summary>
		/// Backing field for OnSynchronizeInsertInputExpression. The same cast rule as the other
		/// expression fields applies.
		/// </summary>
		internal System.Linq.Expressions.LambdaExpression OnSynchronizeInsertInputLambda;
		/// <summary>
		/// Gets or sets the expression of the on synchronize that set table input output and allow customizing data.
		/// </summary>
		public System.Linq.Expressions.Expression<Func<object, object>> OnSynchronizeInsertInputExpression
		{
			get { return (System.Linq.Expressions.Expression<Func<object, object>>)this.OnSynchronizeInsertInputLambda; }
			set
			{
				this.OnSynchronizeInsertInputLambda = value;
				this.PostOperationActions.Add(o => o.OnSynchronizeInsertInputExpression = value);
			}
		}

		/// <summary>
		/// Backing field for ColumnStagingTableFormulaExpression. The same cast rule as the other
		/// expression fields applies.
		/// </summary>
		internal System.Linq.Expressions.LambdaExpression ColumnStagingTableFormulaExpressionValue;
		/// <summary>
		/// Gets or sets the expression that set the staging column name.
		/// </summary>
		/// <value>The column staging table mapping expression.</value>
		public System.Linq.Expressions.Expression<Func<object, object>> ColumnStagingTableFormulaExpression
		{
			get { return (System.Linq.Expressions.Expression<Func<object, object>>)this.ColumnStagingTableFormulaExpressionValue; }
			set
			{
				this.ColumnStagingTableFormulaExpressionValue = value;
				this.PostOperationActions.Add(o => o.ColumnStagingTableFormulaExpression = value);
			}
		}
        /// <summary>
        /// The list of column mappings use to mapping a column.
        /// </summary>
        /// <value>The column mappings.</value>
        public List<ColumnMapping> ColumnMappings
        {
            get { return this.ColumnMappingsSetting; }
            set
            {
                // Only assigning a new list queues an action; adding to or removing from the
                // current list does not. The action captures the list reference, not a copy, so
                // items changed after the set are the ones seen when the action runs.
                this.ColumnMappingsSetting = value;
                this.PostOperationActions.Add(o => o.ColumnMappings = value);
            }
        }


        /// <summary>
        /// Backing field for OnMergeUpdateUseCoalesce, whatever its name suggests. Setting the
        /// field directly skips the queue.
        /// </summary>
        internal bool OnMergeUpdateUseCoalesceSetting;
        /// <summary>
        /// Gets or sets if coalesce is used on update when merge.
        /// </summary>
        /// <value><c>true</c> if [on merge update use coalesce]; otherwise, <c>false</c>.</value>
        public bool OnMergeUpdateUseCoalesce
        {
            get { return this.OnMergeUpdateUseCoalesceSetting; }
            set
            {
                // Even setting the same value again queues another action. Setting true then false
                // queues two, and false is applied last.
                this.OnMergeUpdateUseCoalesceSetting = value;
                this.PostOperationActions.Add(o => o.OnMergeUpdateUseCoalesce = value);
            }
        }


        /// <summary>
        /// Backing field for OnMergeUpdateUseCoalesceDestination. The source flag and this
        /// destination flag are stored and queued separately.
        /// </summary>
        internal bool OnMergeUpdateUseCoalesceDestinationSetting;
        /// <summary>
        /// Gets or sets if coalesce is used on destination update when merge.
        /// </summary>
        /// <value><c>true</c> if [on merge update use coalesce]; otherwise, <c>false</c>.</value>
        public bool OnMergeUpdateUseCoalesceDestination
        {
            get { return this.OnMergeUpdateUseCoalesceDestinationSetting; }
            set
            {
                this.OnMergeUpdateUseCoalesceDestinationSetting = value;
                this.PostOperationActions.Add(o => o.OnMergeUpdateUseCoalesceDestination = value);
            }
        }



        /// <summary>
        /// Backing field for OnUpdateUseCoalesce. It defaults to false until set.
        /// </summary>
        internal bool OnUpdateUseCoalesceValue;
        /// <summary>
        /// Gets or sets if coalesce is used on update.
        /// </summary>
        /// <value><c>true</c> if [on update use coalesce]; otherwise, <c>false</c>.</value>
        public bool OnUpdateUseCoalesce
        {
            get { return this.OnUpdateUseCoalesceValue; }
            set
            {
                this.OnUpdateUseCoalesceValue = value;
                this.PostOperationActions.Add(o => o.OnUpdateUseCoalesce = value);
            }
        }

        /// <summary>
        /// Backing field for OnUpdateUseCoalesceDestination. It defaults to false until set.
        /// </summary>
        internal bool OnUpdateUseCoalesceDestinationValue;
        /// <summary>
        /// Gets or sets if coalesce is used on destination update.
        /// </summary>
        /// <value><c>true</c> if [on update use coalesce]; otherwise, <c>false</c>.</value>
        public bool OnUpdateUseCoalesceDestination
        {
            get { return this.OnUpdateUseCoalesceDestinationValue; }
            set
            {
                this.OnUpdateUseCoalesceDestinationValue = value;
                this.PostOperationActions.Add(o => o.OnUpdateUseCoalesceDestination = value);
            }
        }


        /// <summary>
        /// Backing field for OnSynchronizeUpdateUseCoalesce. Direct writes skip the queued action.
        /// </summary>
        internal bool OnSynchronizeUpdateUseCoalesceSetting;
        /// <summary>
        /// Gets or sets if coalesce is used on update when synchronize.
        /// </summary>
        /// <value><c>true</c> if [on synchronize update use coalesce]; otherwise, <c>false</c>.</value>
        public bool OnSynchronizeUpdateUseCoalesce
        {
            get { return this.OnSynchronizeUpdateUseCoalesceSetting; }
            set
            {
                this.OnSynchronizeUpdateUseCoalesceSetting = value;
                this.PostOperationActions.Add(o => o.OnSynchronizeUpdateUseCoalesce = value);
            }
        }
    }
}
