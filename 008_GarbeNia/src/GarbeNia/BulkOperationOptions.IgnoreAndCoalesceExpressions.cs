/*
 * Stores lambda expressions, a list of column mappings and one boolean flag on a shared options
 * object. Each public property is a thin wrapper over an internal field. Its getter reads that
 * field. Its setter first appends a callback to PendingCallbacks that repeats the same assignment
 * on another object, then stores the value. Replaying those callbacks in order on a second
 * instance reproduces every setting made through the public setters, and the last assignment of a
 * property wins. Writes made straight to the internal fields add no callback, so replay never
 * repeats them.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using GarbeNia;

namespace GarbeNia
{
	public partial class BulkOperationOptions : IDisposable
	{
		/// <summary>
		/// Held as the untyped LambdaExpression, while the public getter casts it. Internal code
		/// that puts any other lambda type here, such as one with a typed parameter, makes the
		/// getter throw InvalidCastException. A null field reads back as null without error.
		/// </summary>
		internal LambdaExpression IgnoreOnMergeMatchedAndOneNotConditionLambda;

		public Expression<Func<object, object>> IgnoreOnMergeMatchedAndOneNotConditionExpression
		{
			// The explicit cast adds no conversion: a tree assigned through the setter comes back
			// as the same instance.
			get { return (Expression<Func<object, object>>) IgnoreOnMergeMatchedAndOneNotConditionLambda; }
			set
			{
				{
					// The callback captures value, so replay assigns this same expression tree
					// instance rather than a copy. Each set adds one more entry, so setting the
					// property twice records two callbacks, and replaying them in order ends on
					// the later value.
					this.PendingCallbacks.Add(x => x.IgnoreOnMergeMatchedAndOneNotConditionExpression = value);
					// The callback is added before the field is written. If Add throws, the field
					// keeps its old value.
					IgnoreOnMergeMatchedAndOneNotConditionLambda = value;
				}
			}
		}

		/// <summary>
		/// Same record-then-store pattern as the property above, with its own separate field.
		/// Setting one of these properties never touches another's field or callback.
		/// </summary>
		internal LambdaExpression IgnoreOnDeleteMatchedAndConditionLambda;

		public Expression<Func<object, object>> IgnoreOnDeleteMatchedAndConditionExpression
		{
			get { return (Expression<Func<object, object>>) IgnoreOnDeleteMatchedAndConditionLambda; }
			set
			{
				{
					this.PendingCallbacks.Add(x => x.IgnoreOnDeleteMatchedAndConditionExpression = value);
					IgnoreOnDeleteMatchedAndConditionLambda = value;
				}
			}
		}
		/// <summary>
		/// Every Lambda field below follows the same shape and cast rule. Null is a legal value
		/// that the setter records and stores like any other.
		/// </summary>
		internal LambdaExpression IgnoreOnDeleteMatchedAndOneNotConditionLambda;

		public Expression<Func<object, object>> IgnoreOnDeleteMatchedAndOneNotConditionExpression
		{
			get { return (Expression<Func<object, object>>) IgnoreOnDeleteMatchedAndOneNotConditionLambda; }
			set
			{
				{
					this.PendingCallbacks.Add(x => x.IgnoreOnDeleteMatchedAndOneNotConditionExpression = value);
					IgnoreOnDeleteMatchedAndOneNotConditionLambda = value;
				}
			}
		}

		internal LambdaExpression IgnoreOnUpdateMatchedAndConditionLambda;

		public Expression<Func<object, object>> IgnoreOnUpdateMatchedAndConditionExpression
		{
			get { return (Expression<Func<object, object>>) IgnoreOnUpdateMatchedAndConditionLambda; }
			set
			{
				{
					this.PendingCallbacks.Add(x => x.IgnoreOnUpdateMatchedAndConditionExpression = value);
					IgnoreOnUpdateMatchedAndConditionLambda = value;
				}
			}
		}

		internal LambdaExpression IgnoreOnUpdateMatchedAndOneNotConditionLambda;

		public Expression<Func<object, object>> IgnoreOnUpdateMatchedAndOneNotConditionExpression
		{
			get { return (Expression<Func<object, object>>) IgnoreOnUpdateMatchedAndOneNotConditionLambda; }
			set
			{
				{
					this.PendingCallbacks.Add(x => x.IgnoreOnUpdateMatchedAndOneNotConditionExpression = value);
					IgnoreOnUpdateMatchedAndOneNotConditionLambda = value;
				}
			}
		}

		internal LambdaExpression IgnoreOnSynchronizeMatchedAndConditionLambda;

		public Expression<Func<object, object>> IgnoreOnSynchronizeMatchedAndConditionExpression
		{
			get { return (Expression<Func<object, object>>) IgnoreOnSynchronizeMatchedAndConditionLambda; }
			set
			{
				{
					this.PendingCallbacks.Add(x => x.IgnoreOnSynchronizeMatchedAndConditionExpression = value);
					IgnoreOnSynchronizeMatchedAndConditionLambda = value;
				}
			}
		}

		internal LambdaExpression IgnoreOnSynchronizeMatchedAndOneNotConditionLambda;

		public Expression<Func<object, object>> IgnoreOnSynchronizeMatchedAndOneNotConditionExpression
		{
			get { return (Expression<Func<object, object>>) IgnoreOnSynchronizeMatchedAndOneNotConditionLambda; }
			set
			{
				{
					this.PendingCallbacks.Add(x => x.IgnoreOnSynchronizeMatchedAndOneNotConditionExpression = value);
					IgnoreOnSynchronizeMatchedAndOneNotConditionLambda = value;
				}
			}
		}

		/// <summary>
		/// These coalesce fields are independent: setting one leaves the others null unless they
		/// are set themselves.
		/// </summary>
		internal LambdaExpression CoalesceOnMergeUpdateLambda;

		public Expression<Func<object, object>> CoalesceOnMergeUpdateExpression
		{
			get { return (Expression<Func<object, object>>) CoalesceOnMergeUpdateLambda; }
			set
			{
				{
					this.PendingCallbacks.Add(x => x.CoalesceOnMergeUpdateExpression = value);
					CoalesceOnMergeUpdateLambda = value;
				}
			}
		}

		/// <summary>
		/// The getter cast applies here too. A field filled directly with a differently typed
		/// lambda cannot be read through this property.
		/// </summary>
		internal LambdaExpression CoalesceDestinationOnMergeUpdateLambda;

		public Expression<Func<object, object>> CoalesceDestinationOnMergeUpdateExpression
		{
			get { return (Expression<Func<object, object>>) CoalesceDestinationOnMergeUpdateLambda; }
			set
			{
				{
					this.PendingCallbacks.Add(x => x.CoalesceDestinationOnMergeUpdateExpression = value);
					CoalesceDestinationOnMergeUpdateLambda = value;
				}
			}
		}

		internal LambdaExpression CoalesceOnSynchronizeUpdateLambda;

		public Expression<Func<object, object>> CoalesceOnSynchronizeUpdateExpression
		{
			get { return (Expression<Func<object, object>>) CoalesceOnSynchronizeUpdateLambda; }
			set
			{
				{
					this.PendingCallbacks.Add(x => x.CoalesceOnSynchronizeUpdateExpression = value);
					CoalesceOnSynchronizeUpdateLambda = value;
				}
			}
		}

		internal LambdaExpression CoalesceDestinationOnSynchronizeUpdateLambda;

		public Expression<Func<object, object>> CoalesceDestinationOnSynchronizeUpdateExpression
		{
			get { return (Expression<Func<object, object>>) CoalesceDestinationOnSynchronizeUpdateLambda; }
			set
			{
				{
					this.PendingCallbacks.Add(x => x.CoalesceDestinationOnSynchronizeUpdateExpression = value);
					CoalesceDestinationOnSynchronizeUpdateLambda = value;
				}
			}
		}

		internal LambdaExpression CoalesceOnUpdateLambda;

		public Expression<Func<object, object>> CoalesceOnUpdateExpression
		{
			get { return (Expression<Func<object, object>>) CoalesceOnUpdateLambda; }
			set
			{
				{
					this.PendingCallbacks.Add(x => x.CoalesceOnUpdateExpression = value);
					CoalesceOnUpdateLambda = value;
				}
			}
		}

		internal LambdaExpression CoalesceDestinationOnUpdateLambda;

		public Expression<Func<object, object>> CoalesceDestinationOnUpdateExpression
		{
			get { return (Expression<Func<object, object>>) CoalesceDestinationOnUpdateLambda; }
			set
			{
				{
					this.PendingCallbacks.Add(x => x.CoalesceDestinationOnUpdateExpression = value);
					CoalesceDestinationOnUpdateLambda = value;
				}
			}
		}

		/// <summary>
		/// This input group uses the same pattern. A replay restores each expression only if it was
		/// set through its property, not through the field.
		/// </summary>
		internal LambdaExpression OnMergeUpdateInputLambda;

		public Expression<Func<object, object>> OnMergeUpdateInputExpression
		{
			get { return (Expression<Func<object, object>>) OnMergeUpdateInputLambda; }
			set
			{
				{
					this.PendingCallbacks.Add(x => x.OnMergeUpdateInputExpression = value);
					OnMergeUpdateInputLambda = value;
				}
			}
		}

		internal LambdaExpression OnMergeInsertInputLambda;

		public Expression<Func<object, object>> OnMergeInsertInputExpression
		{
			get { return (Expression<Func<object, object>>) OnMergeInsertInputLambda; }
			set
			{
				{
					this.PendingCallbacks.Add(x => x.OnMergeInsertInputExpression = value);
					OnMergeInsertInputLambda = value;
				}
			}
		}

		internal LambdaExpression OnSynchronizeUpdateInputLambda;

		public Expression<Func<object, object>> OnSynchronizeUpdateInputExpression
		{
			get { return (Expression<Func<object, object>>) OnSynchronizeUpdateInputLambda; }
			set
			{
				{
					this.PendingCallbacks.Add(x => x.OnSynchronizeUpdateInputExpression = value);
					OnSynchronizeUpdateInputLambda = value;
				}
			}
		}

		internal LambdaExpression OnSynchronizeInsertInputLambda;

		public Expression<Func<object, object>> OnSynchronizeInsertInputExpression
		{
			get { return (Expression<Func<object, object>>) OnSynchronizeInsertInputLambda; }
			set
			{
				{
					this.PendingCallbacks.Add(x => x.OnSynchronizeInsertInputExpression = value);
					OnSynchronizeInsertInputLambda = value;
				}
			}
		} 
		

		/// <summary>
		/// Again a single Expression&lt;Func&lt;object, object&gt;&gt; stored through the same
		/// callback-then-field sequence.
		/// </summary>
		internal LambdaExpression ColumnStagingTableFormulaLambda;

		public Expression<Func<object, object>> ColumnStagingTableFormulaExpression
		{
			get { return (Expression<Func<object, object>>) ColumnStagingTableFormulaLambda; }
			set
			{
				{
					this.PendingCallbacks.Add(x => x.ColumnStagingTableFormulaExpression = value);
					ColumnStagingTableFormulaLambda = value;
				}
			}
		}

		/// <summary>
		/// May be null. The getter hands out the field itself, so callers who change the returned
		/// list change this object's mappings without adding a callback.
		/// </summary>
		internal List<ColumnMapping> ColumnMappingList;

		public List<ColumnMapping> ColumnMappings
		{
			get { return ColumnMappingList; }
			set
			{
				{
					// The callback holds a reference to this same List, not a copy. Replaying it
					// makes both options objects share one list, so later edits to the list show
					// up in both.
					this.PendingCallbacks.Add(x => x.ColumnMappings = value);
					ColumnMappingList = value;
				}
			}
		}

		/// <summary>
		/// Backing field for the flag. It defaults to false until the setter or internal code
		/// changes it.
		/// </summary>
		internal bool OnMergeUpdateUseCoalesceFlag;
		public bool OnMergeUpdateUseCoalesce {
			get { return OnMergeUpdateUseCoalesceFlag; }
			// Here value is a bool, so the callback keeps the value from this call. Setting false
			// is recorded too, which lets a replay turn the flag off on an object where it was on.
			set { this.PendingCallbacks.Add(x => x.OnMergeUpdateUseCoalesce = value);
				OnMergeUpdateUseCoalesceFlag = value; }
		}
	}
}
