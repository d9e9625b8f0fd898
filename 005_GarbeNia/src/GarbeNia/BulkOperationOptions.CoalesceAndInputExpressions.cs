using System;
using System.Collections.Generic;
using System.Linq.Expressions;

namespace GarbeNia
{
	/// <summary>
	/// Represents options for a bulk operation.
	/// </summary>
	public partial class BulkOperationOptions : IDisposable
	{
		#region Properties

		/// <summary>
		/// Each backing field here is matched to its property through the getter and setter.
		/// </summary>
		internal LambdaExpression IgnoreOnDeleteMatchedAndOneNotConditionLambda;

		/// <summary>
		/// Gets or sets the ignore on delete matched and one not condition expression.
		/// </summary>
		/// <value>The ignore on delete matched and one not condition expression.</value>
		public Expression<Func<object, object>> IgnoreOnDeleteMatchedAndOneNotConditionExpression
		{
			// The cast throws InvalidCastException if the internal field was given a lambda of
			// another delegate type. Code that writes the field directly must store an
			// Expression<Func<object, object>> or null.
			get { return (Expression<Func<object, object>>)this.IgnoreOnDeleteMatchedAndOneNotConditionLambda; }
			set
			{
				// The field is written before the callback is recorded, so the getter on this
				// instance returns the new value at once, whether or not the callbacks are ever
				// replayed.
				IgnoreOnDeleteMatchedAndOneNotConditionLambda = value;
				// Each assignment appends a callback instead of replacing one, so setting this
				// twice records two callbacks. When they are replayed in order, the last value
				// wins. Assigning null is recorded too, and replays as a null assignment.
				ActionCallbacks.Add(a => a.IgnoreOnDeleteMatchedAndOneNotConditionExpression = value);
			}
		}


		/// <summary>
		/// Backs IgnoreOnUpdateMatchedAndConditionExpression, not a transform.
		/// </summary>
		internal LambdaExpression IgnoreOnUpdateMatchedAndConditionLambda;

		/// <summary>
		/// Gets or sets the ignore on update matched and condition expression.
		/// </summary>
		/// <value>The ignore on update matched and condition expression.</value>
		public Expression<Func<object, object>> IgnoreOnUpdateMatchedAndConditionExpression
		{
			get { return (Expression<Func<object, object>>)this.IgnoreOnUpdateMatchedAndConditionLambda; }
			set
			{
				IgnoreOnUpdateMatchedAndConditionLambda = value;
				ActionCallbacks.Add(a => a.IgnoreOnUpdateMatchedAndConditionExpression = value);
			}
		}


		/// <summary>
		/// Backs IgnoreOnUpdateMatchedAndOneNotConditionExpression.
		/// </summary>
		internal LambdaExpression IgnoreOnUpdateMatchedAndOneNotConditionLambda;

		/// <summary>
		/// Gets or sets the ignore on update matched and one not condition expression.
		/// </summary>
		/// <value>The ignore on update matched and one not condition expression.</value>
		public Expression<Func<object, object>> IgnoreOnUpdateMatchedAndOneNotConditionExpression
		{
			get { return (Expression<Func<object, object>>)this.IgnoreOnUpdateMatchedAndOneNotConditionLambda; }
			set
			{
				IgnoreOnUpdateMatchedAndOneNotConditionLambda = value;
				ActionCallbacks.Add(a => a.IgnoreOnUpdateMatchedAndOneNotConditionExpression = value);
			}
		}


		/// <summary>
		/// Backs IgnoreOnSynchronizeMatchedAndConditionExpression.
		/// </summary>
		internal LambdaExpression IgnoreOnSynchronizeMatchedAndConditionLambda;

		/// <summary>
		/// Gets or sets the ignore on synchronize matched and condition expression.
		/// </summary>
		/// <value>The ignore on synchronize matched and condition expression.</value>
		public Expression<Func<object, object>> IgnoreOnSynchronizeMatchedAndConditionExpression
		{
			get { return (Expression<Func<object, object>>)this.IgnoreOnSynchronizeMatchedAndConditionLambda; }
			set
			{
				IgnoreOnSynchronizeMatchedAndConditionLambda = value;
				ActionCallbacks.Add(a => a.IgnoreOnSynchronizeMatchedAndConditionExpression = value);
			}
		}


		/// <summary>
		/// Backs IgnoreOnSynchronizeMatchedAndOneNotConditionExpression.
		/// </summary>
		internal LambdaExpression IgnoreOnSynchronizeMatchedAndOneNotConditionLambda;

		/// <summary>
		/// Gets or sets the ignore on synchronize matched and one not condition expression.
		/// </summary>
		/// <value>The ignore on synchronize matched and one not condition expression.</value>
		public Expression<Func<object, object>> IgnoreOnSynchronizeMatchedAndOneNotConditionExpression
		{
			get { return (Expression<Func<object, object>>)this.IgnoreOnSynchronizeMatchedAndOneNotConditionLambda; }
			set
			{
				IgnoreOnSynchronizeMatchedAndOneNotConditionLambda = value;
				ActionCallbacks.Add(a => a.IgnoreOnSynchronizeMatchedAndOneNotConditionExpression = value);
			}
		}


		internal LambdaExpression MergeUpdateCoalesceExpression;

		/// <summary>
		/// Gets or sets the coalesce on merge update expression.
		/// </summary>
		/// <value>The coalesce on merge update expression.</value>
		public Expression<Func<object, object>> CoalesceOnMergeUpdateExpression
		{
			get { return (Expression<Func<object, object>>)this.MergeUpdateCoalesceExpression; }
			set
			{
				MergeUpdateCoalesceExpression = value;
				ActionCallbacks.Add(a => a.CoalesceOnMergeUpdateExpression = value);
			}
		}


		internal LambdaExpression MergeUpdateCoalesceDestinationExpression;

		/// <summary>
		/// Gets or sets the coalesce destination on merge update expression.
		/// </summary>
		/// <value>The coalesce destination on merge update expression.</value>
		public Expression<Func<object, object>> CoalesceDestinationOnMergeUpdateExpression
		{
			get { return (Expression<Func<object, object>>)this.MergeUpdateCoalesceDestinationExpression; }
			set
			{
				MergeUpdateCoalesceDestinationExpression = value;
				ActionCallbacks.Add(a => a.CoalesceDestinationOnMergeUpdateExpression = value);
			}
		}




		/// <summary>
		/// Backs CoalesceOnSynchronizeUpdateExpression, not a count.
		/// </summary>
		internal LambdaExpression CoalesceOnSynchronizeUpdateLambda;

		/// <summary>
		/// Gets or sets the coalesce on synchronize update expression.
		/// </summary>
		/// <value>The coalesce on synchronize update expression.</value>
		public Expression<Func<object, object>> CoalesceOnSynchronizeUpdateExpression
		{
			get { return (Expression<Func<object, object>>)this.CoalesceOnSynchronizeUpdateLambda; }
			set
			{
				CoalesceOnSynchronizeUpdateLambda = value;
				ActionCallbacks.Add(a => a.CoalesceOnSynchronizeUpdateExpression = value);
			}
		}


		/// <summary>
		/// Backs CoalesceDestinationOnSynchronizeUpdateExpression.
		/// </summary>
		internal LambdaExpression CoalesceDestinationOnSynchronizeUpdateLambda;

		/// <summary>
		/// Gets or sets the coalesce destination on synchronize update expression.
		/// </summary>
		/// <value>The coalesce destination on synchronize update expression.</value>
		public Expression<Func<object, object>> CoalesceDestinationOnSynchronizeUpdateExpression
		{
			get { return (Expression<Func<object, object>>)this.CoalesceDestinationOnSynchronizeUpdateLambda; }
			set
			{
				CoalesceDestinationOnSynchronizeUpdateLambda = value;
				ActionCallbacks.Add(a => a.CoalesceDestinationOnSynchronizeUpdateExpression = value);
			}
		}




		/// <summary>
		/// Backs CoalesceOnUpdateExpression.
		/// </summary>
		internal LambdaExpression CoalesceOnUpdateLambda;

		/// <summary>
		/// Gets or sets the coalesce on update expression.
		/// </summary>
		/// <value>The coalesce on update expression.</value>
		public Expression<Func<object, object>> CoalesceOnUpdateExpression
		{
			get { return (Expression<Func<object, object>>)this.CoalesceOnUpdateLambda; }
			set
			{
				CoalesceOnUpdateLambda = value;
				ActionCallbacks.Add(a => a.CoalesceOnUpdateExpression = value);
			}
		}


		/// <summary>
		/// Backs CoalesceDestinationOnUpdateExpression.
		/// </summary>
		internal LambdaExpression CoalesceDestinationOnUpdateLambda;

		/// <summary>
		/// Gets or sets the coalesce destination on update expression.
		/// </summary>
		/// <value>The coalesce destination on update expression.</value>
		public Expression<Func<object, object>> CoalesceDestinationOnUpdateExpression
		{
			get { return (Expression<Func<object, object>>)this.CoalesceDestinationOnUpdateLambda; }
			set
			{
				CoalesceDestinationOnUpdateLambda = value;
				ActionCallbacks.Add(a => a.CoalesceDestinationOnUpdateExpression = value);
			}
		}



		internal LambdaExpression MergeUpdateInputExpression;

		/// <summary>
		/// Gets or sets the on merge update input expression.
		/// </summary>
		/// <value>The on merge update input expression.</value>
		public Expression<Func<object, object>> OnMergeUpdateInputExpression
		{
			get { return (Expression<Func<object, object>>)this.MergeUpdateInputExpression; }
			set
			{
				MergeUpdateInputExpression = value;
				ActionCallbacks.Add(a => a.OnMergeUpdateInputExpression = value);
			}
		}

		internal LambdaExpression MergeInsertInputExpression;

		/// <summary>
		/// Gets or sets the on merge insert input expression.
		/// </summary>
		/// <value>The on merge insert input expression.</value>
		public Expression<Func<object, object>> OnMergeInsertInputExpression
		{
			get { return (Expression<Func<object, object>>)this.MergeInsertInputExpression; }
			set
			{
				MergeInsertInputExpression = value;
				ActionCallbacks.Add(a => a.OnMergeInsertInputExpression = value);
			}
		}

		/// <summary>
		/// Backs OnSynchronizeUpdateInputExpression.
		/// </summary>
		internal LambdaExpression OnSynchronizeUpdateInputLambda;

		/// <summary>
		/// Gets or sets the on synchronize update input expression.
		/// </summary>
		/// <value>The on synchronize update input expression.</value>
		public Expression<Func<object, object>> OnSynchronizeUpdateInputExpression
		{
			get { return (Expression<Func<object, object>>)this.OnSynchronizeUpdateInputLambda; }
			set
			{
				OnSynchronizeUpdateInputLambda = value;
				ActionCallbacks.Add(a => a.OnSynchronizeUpdateInputExpression = value);
			}
		}

		/// <summary>
		/// Backs OnSynchronizeInsertInputExpression.
		/// </summary>
		internal LambdaExpression OnSynchronizeInsertInputLambda;

		/// <summary>
		/// Gets or sets the on synchronize insert input expression.
		/// </summary>
		/// <value>The on synchronize insert input expression.</value>
		public Expression<Func<object, object>> OnSynchronizeInsertInputExpression
		{
			get { return (Expression<Func<object, object>>)this.OnSynchronizeInsertInputLambda; }
			set
			{
				OnSynchronizeInsertInputLambda = value;
				ActionCallbacks.Add(a => a.OnSynchronizeInsertInputExpression = value);
			}
		}

		/// <summary>
		/// Backs ColumnStagingTableFormulaExpression.
		/// </summary>
		internal LambdaExpression ColumnStagingTableFormulaLambda;

		/// <summary>
		/// Gets or sets the column staging table formula expression.
		/// </summary>
		/// <value>The column staging table formula expression.</value>
		public Expression<Func<object, object>> ColumnStagingTableFormulaExpression
		{
			get { return (Expression<Func<object, object>>)this.ColumnStagingTableFormulaLambda; }
			set
			{
				ColumnStagingTableFormulaLambda = value;
				ActionCallbacks.Add(a => a.ColumnStagingTableFormulaExpression = value);
			}
		}


		/// <summary>
		/// Gets or sets the column mappings.
		/// </summary>
		/// <value>The column mappings.</value>
		public List<ColumnMapping> ColumnMappings
		{
			get { return this.ColumnMappings2; }
			set
			{
				this.ColumnMappings2 = value;
				// The callback captures the list reference, not a copy. Items added to or removed
				// from the list after this assignment are seen by the callback when it is
				// replayed.
				ActionCallbacks.Add(a => a.ColumnMappings = value);
			}
		}


		/// <summary>
		/// Defaults to false until OnMergeUpdateUseCoalesce is set.
		/// </summary>
		internal bool MergeUpdateUseCoalesceFlag;

		/// <summary>
		/// Gets or sets a value indicating whether on merge update by use only coalesce.
		/// </summary>
		/// <value><c>true</c> if on merge update by use only coalesce; otherwise, <c>false</c>.</value>
		public bool OnMergeUpdateUseCoalesce
		{
			get { return this.MergeUpdateUseCoalesceFlag; }
			set
			{
				MergeUpdateUseCoalesceFlag = value;
				// Setting a flag to false also records a callback, so a later replay clears the
				// flag on the target even when it was already false here.
				ActionCallbacks.Add(a => a.OnMergeUpdateUseCoalesce = value);
			}
		}

		/// <summary>
		/// Backs OnMergeUpdateUseCoalesceDestination, not an identity setting.
		/// </summary>
		internal bool OnMergeUpdateUseCoalesceDestinationValue;

		/// <summary>
		/// Gets or sets a value indicating whether on merge update by use destination.
		/// </summary>
		/// <value><c>true</c> if on merge update by use destination; otherwise, <c>false</c>.</value>
		public bool OnMergeUpdateUseCoalesceDestination
		{
			get { return this.OnMergeUpdateUseCoalesceDestinationValue; }
			set
			{
				OnMergeUpdateUseCoalesceDestinationValue = value;
				ActionCallbacks.Add(a => a.OnMergeUpdateUseCoalesceDestination = value);
			}
		}

		/// <summary>
		/// Backs OnUpdateUseCoalesce, not output identity.
		/// </summary>
		internal bool OnUpdateUseCoalesceValue;

		/// <summary>
		/// Gets or sets a value indicating whether on update by use coalesce.
		/// </summary>
		/// <value><c>true</c> if on update by use coalesce; otherwise, <c>false</c>.</value>
		public bool OnUpdateUseCoalesce
		{
			get { return this.OnUpdateUseCoalesceValue; }
			set
			{
				OnUpdateUseCoalesceValue = value;
				ActionCallbacks.Add(a => a.OnUpdateUseCoalesce = value);
			}
		}

		/// <summary>
		/// Backs OnUpdateUseCoalesceDestination, not timestamps.
		/// </summary>
		internal bool OnUpdateUseCoalesceDestinationValue;

		/// <summary>
		/// Gets or sets a value indicating whether on update by use destination.
		/// </summary>
		/// <value><c>true</c> if on update by use destination; otherwise, <c>false</c>.</value>
		public bool OnUpdateUseCoalesceDestination
		{
			get { return this.OnUpdateUseCoalesceDestinationValue; }
			set
			{
				OnUpdateUseCoalesceDestinationValue = value;
				ActionCallbacks.Add(a => a.OnUpdateUseCoalesceDestination = value);
			}
		}

		#endregion
	}
}
