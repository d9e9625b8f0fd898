using System;
using System.Linq;
using System.Linq.Expressions;

namespace GarbeNia
{
    /// <summary>
    /// Represents the base options to manage a bulk operation.
    /// </summary>
    public partial class BulkOperationOptions : IDisposable
    {
		#region property
        internal LambdaExpression ColumnOutputLambda;
		/// <summary>
		/// Gets or sets column output expression use to force output column.
		/// </summary>
		public Expression<Func<object, object>> ColumnOutputExpression
		{
			// The cast is safe when this property's setter stored the field. Internal code may
			// assign the field any LambdaExpression. If it holds another delegate type, this
			// getter throws InvalidCastException instead of returning null.
			get { return (Expression<Func<object, object>>)this.ColumnOutputLambda; }
			set
			{
				// The field is stored first so the getter reflects the new value at once. The
				// queued callback does not read the field later; it captures value as it was at
				// assignment.
				this.ColumnOutputLambda = value;
				// Each assignment adds a callback and never replaces one. Setting the property
				// twice queues both expressions, and both are applied in assignment order. The
				// getter returns only the last. Assigning null also queues a call, passing null.
				this.ActionCallbacks.Add(bulk => bulk.ColumnOutputExpression = value);
			}
		}
        
        internal LambdaExpression ColumnPrimaryKeyLambda;
		/// <summary>
		/// Gets or sets column primary key expression use to override identified well known primary key.
		/// </summary>
		public Expression<Func<object, object>> ColumnPrimaryKeyExpression
		{
			get { return (Expression<Func<object, object>>)this.ColumnPrimaryKeyLambda; }
			set
			{
				this.ColumnPrimaryKeyLambda = value;
				// As with every setter here, the lambda closes over value, not the field. Changing
				// the field through internal code afterwards does not change what is applied to
				// the operation.
				this.ActionCallbacks.Add(bulk => bulk.ColumnPrimaryKeyExpression = value);
			}
		}
        
        internal LambdaExpression ColumnSynchronizeDeleteKeySubsetLambda;
		/// <summary>
		/// Gets or sets column synchronize delete key subset expression use to delete only on a subset of the data based on the specified column.
		/// </summary>
		public Expression<Func<object, object>> ColumnSynchronizeDeleteKeySubsetExpression
		{
			get { return (Expression<Func<object, object>>)this.ColumnSynchronizeDeleteKeySubsetLambda; }
			set
			{
				this.ColumnSynchronizeDeleteKeySubsetLambda = value;
				// Queued separately from ColumnPrimaryKey. The relative order of the two calls
				// depends on which property the caller sets first.
				this.ActionCallbacks.Add(bulk => bulk.ColumnSynchronizeDeleteKeySubsetExpression = value);
			}
		}
        
        internal LambdaExpression IgnoreColumnOutputLambda;
		/// <summary>
		/// Gets or sets ignore column output expression use to ignore output column.
		/// </summary>
		public Expression<Func<object, object>> IgnoreColumnOutputExpression
		{
			get { return (Expression<Func<object, object>>)this.IgnoreColumnOutputLambda; }
			set
			{
				this.IgnoreColumnOutputLambda = value;
				this.ActionCallbacks.Add(bulk => bulk.IgnoreColumnOutputExpression = value);
			}
		}
        
        /// <summary>
        /// This field, not a field named after the property, holds the IgnoreOnInsertExpression
        /// value. Internal readers must use this name to see what the caller set.
        /// </summary>
        internal LambdaExpression IgnoreOnInsertLambda;
		/// <summary>
		/// Gets or sets ignore on insert expression use to ignore specific properties from the entity columns in the SQL INSERT statement.
		/// </summary>
		public Expression<Func<object, object>> IgnoreOnInsertExpression
		{
			get { return (Expression<Func<object, object>>)this.IgnoreOnInsertLambda; }
			set
			{
				this.IgnoreOnInsertLambda = value;
				// Passes the same value that was stored in IgnoreOnInsertLambda, so the getter
				// and the queued call agree until the field is reassigned internally.
				this.ActionCallbacks.Add(bulk => bulk.IgnoreOnInsertExpression = value);
			}
		}
        
        internal LambdaExpression IgnoreOnUpdateLambda;
		/// <summary>
		/// Gets or sets ignore on update expression use to ignore specific properties from the entity columns in the SQL UPDATE statement.
		/// </summary>
		public Expression<Func<object, object>> IgnoreOnUpdateExpression
		{
			get { return (Expression<Func<object, object>>)this.IgnoreOnUpdateLambda; }
			set
			{
				this.IgnoreOnUpdateLambda = value;
				this.ActionCallbacks.Add(bulk => bulk.IgnoreOnUpdateExpression = value);
			}
		}
        
        internal LambdaExpression IgnoreOnMergeInsertLambda;
		/// <summary>
		/// Gets or sets ignore on merge insert expression use to ignore specific properties from the entity columns in the SQL MERGE statement INSERT clause.
		/// </summary>
		public Expression<Func<object, object>> IgnoreOnMergeInsertExpression
		{
			get { return (Expression<Func<object, object>>)this.IgnoreOnMergeInsertLambda; }
			set
			{
				this.IgnoreOnMergeInsertLambda = value;
				this.ActionCallbacks.Add(bulk => bulk.IgnoreOnMergeInsertExpression = value);
			}
		}
        
        internal LambdaExpression IgnoreOnMergeUpdateLambda;
		/// <summary>
		/// Gets or sets ignore on merge update expression use to ignore specific properties from the entity columns in the SQL MERGE statement UPDATE clause.
		/// </summary>
		public Expression<Func<object, object>> IgnoreOnMergeUpdateExpression
		{
			get { return (Expression<Func<object, object>>)this.IgnoreOnMergeUpdateLambda; }
			set
			{
				this.IgnoreOnMergeUpdateLambda = value;
				this.ActionCallbacks.Add(bulk => bulk.IgnoreOnMergeUpdateExpression = value);
			}
		}
        
        internal LambdaExpression IgnoreOnSynchronizeInsertLambda;
		/// <summary>
		/// Gets or sets ignore o n synchronize insert expression use to ignore specific properties from the entity columns in the SQL MERGE statement INSERT clause while in Synchronize mode.
		/// </summary>
		public Expression<Func<object, object>> IgnoreOnSynchronizeInsertExpression
		{
			get { return (Expression<Func<object, object>>)this.IgnoreOnSynchronizeInsertLambda; }
			set
			{
				this.IgnoreOnSynchronizeInsertLambda = value;
				this.ActionCallbacks.Add(bulk => bulk.IgnoreOnSynchronizeInsertExpression = value);
			}
		}
        
        internal LambdaExpression IgnoreOnSynchronizeUpdateLambda;
		/// <summary>
		/// Gets or sets ignore o n synchronize update expression use to ignore specific properties from the entity columns in the SQL MERGE statement UPDATE clause while in Synchronize mode.
		/// </summary>
		public Expression<Func<object, object>> IgnoreOnSynchronizeUpdateExpression
		{
			get { return (Expression<Func<object, object>>)this.IgnoreOnSynchronizeUpdateLambda; }
			set
			{
				this.IgnoreOnSynchronizeUpdateLambda = value;
				this.ActionCallbacks.Add(bulk => bulk.IgnoreOnSynchronizeUpdateExpression = value);
			}
		}
        
        /// <summary>
        /// Holds the MergeMatchedAndConditionExpression value. It is separate from
        /// MergeMatchedAndOneNotConditionLambda, and each has its own queued call.
        /// </summary>
        internal LambdaExpression MergeMatchedAndConditionLambda;
		/// <summary>
		/// Gets or sets merge matched and condition expression use to add certain conditions after the MERGE predicate on the SQL MATCHED with INSERT, UPDATE and DELETE clauses.
		/// </summary>
		public Expression<Func<object, object>> MergeMatchedAndConditionExpression
		{
			get { return (Expression<Func<object, object>>)this.MergeMatchedAndConditionLambda; }
			set
			{
				this.MergeMatchedAndConditionLambda = value;
				// The callback receives value typed as Expression<Func<object, object>>, not the
				// stored LambdaExpression field.
				this.ActionCallbacks.Add(bulk => bulk.MergeMatchedAndConditionExpression = value);
			}
		}
        
        internal LambdaExpression MergeMatchedAndOneNotConditionLambda;
		/// <summary>
		/// Gets or sets merge matched and one not condition expression use to add certain conditions after the MERGE predicate on the SQL MATCHED with INSERT, UPDATE and DELETE clauses.
		/// </summary>
		public Expression<Func<object, object>> MergeMatchedAndOneNotConditionExpression
		{
			get { return (Expression<Func<object, object>>)this.MergeMatchedAndOneNotConditionLambda; }
			set
			{
				this.MergeMatchedAndOneNotConditionLambda = value;
				this.ActionCallbacks.Add(bulk => bulk.MergeMatchedAndOneNotConditionExpression = value);
			}
		}
        
        /// <summary>
        /// Holds the UpdateMatchedAndConditionExpression value. Reading or writing this field
        /// directly skips the callback queue.
        /// </summary>
        internal LambdaExpression UpdateMatchedAndConditionLambda;
		/// <summary>
		/// Gets or sets update matched and condition expression use to add certain conditions after the MERGE predicate on the SQL MATCHED with UPDATE clauses.
		/// </summary>
		public Expression<Func<object, object>> UpdateMatchedAndConditionExpression
		{
			get { return (Expression<Func<object, object>>)this.UpdateMatchedAndConditionLambda; }
			set
			{
				this.UpdateMatchedAndConditionLambda = value;
				this.ActionCallbacks.Add(bulk => bulk.UpdateMatchedAndConditionExpression = value);
			}
		}
        
        /// <summary>
        /// Holds the UpdateMatchedAndOneNotConditionExpression value. Reading or writing this field
        /// directly skips the callback queue.
        /// </summary>
        internal LambdaExpression UpdateMatchedAndOneNotConditionLambda;
		/// <summary>
		/// Gets or sets update matched and one not condition expression use to add certain conditions after the MERGE predicate on the SQL MATCHED with UPDATE clauses.
		/// </summary>
		public Expression<Func<object, object>> UpdateMatchedAndOneNotConditionExpression
		{
			get { return (Expression<Func<object, object>>)this.UpdateMatchedAndOneNotConditionLambda; }
			set
			{
				this.UpdateMatchedAndOneNotConditionLambda = value;
				this.ActionCallbacks.Add(bulk => bulk.UpdateMatchedAndOneNotConditionExpression = value);
			}
		}
        
        internal LambdaExpression DeleteMatchedAndConditionLambda;
		/// <summary>
		/// Gets or sets delete matched and condition expression use to add certain conditions after the MERGE predicate on the SQL MATCHED with DELETE clauses.
		/// </summary>
		public Expression<Func<object, object>> DeleteMatchedAndConditionExpression
		{
			get { return (Expression<Func<object, object>>)this.DeleteMatchedAndConditionLambda; }
			set
			{
				this.DeleteMatchedAndConditionLambda = value;
				this.ActionCallbacks.Add(bulk => bulk.DeleteMatchedAndConditionExpression = value);
			}
		}
        
        internal LambdaExpression DeleteMatchedAndOneNotConditionLambda;
		/// <summary>
		/// Gets or sets delete matched and one not condition expression use to add certain conditions after the MERGE predicate on the SQL MATCHED with DELETE clauses.
		/// </summary>
		public Expression<Func<object, object>> DeleteMatchedAndOneNotConditionExpression
		{
			get { return (Expression<Func<object, object>>)this.DeleteMatchedAndOneNotConditionLambda; }
			set
			{
				this.DeleteMatchedAndOneNotConditionLambda = value;
				this.ActionCallbacks.Add(bulk => bulk.DeleteMatchedAndOneNotConditionExpression = value);
			}
		}
        
        /// <summary>
        /// Holds the SynchronizeMatchedAndConditionExpression value. Reading or writing this field
        /// directly skips the callback queue.
        /// </summary>
        internal LambdaExpression SynchronizeMatchedAndConditionLambda;
		/// <summary>
		/// Gets or sets synchronize matched and condition expression use to add certain conditions after the MERGE predicate on the SQL MATCHED with INSERT, UPDATE and DELETE clauses when in Synchronize mode.
		/// </summary>
		public Expression<Func<object, object>> SynchronizeMatchedAndConditionExpression
		{
			get { return (Expression<Func<object, object>>)this.SynchronizeMatchedAndConditionLambda; }
			set
			{
				this.SynchronizeMatchedAndConditionLambda = value;
				// Synchronize conditions are queued like the others, so the callbacks take effect
				// when the queue is applied, not at assignment.
				this.ActionCallbacks.Add(bulk => bulk.SynchronizeMatchedAndConditionExpression = value);
			}
		}
        
        /// <summary>
        /// Holds the SynchronizeMatchedAndOneNotConditionExpression value. Reading or writing this
        /// field directly skips the callback queue.
        /// </summary>
        internal LambdaExpression SynchronizeMatchedAndOneNotConditionLambda;
		/// <summary>
		/// Gets or sets synchronize matched and one not condition expression use to add certain conditions after the MERGE predicate on the SQL MATCHED with INSERT, UPDATE and DELETE clauses when in Synchronize mode.
		/// </summary>
		public Expression<Func<object, object>> SynchronizeMatchedAndOneNotConditionExpression
		{
			get { return (Expression<Func<object, object>>)this.SynchronizeMatchedAndOneNotConditionLambda; }
			set
			{
				this.SynchronizeMatchedAndOneNotConditionLambda = value;
				this.ActionCallbacks.Add(bulk => bulk.SynchronizeMatchedAndOneNotConditionExpression = value);
			}
		}
        
        /// <summary>
        /// Holds the IgnoreOnMergeMatchedAndConditionExpression value. Reading or writing this
        /// field directly skips the callback queue.
        /// </summary>
        internal LambdaExpression IgnoreOnMergeMatchedAndConditionLambda;
		/// <summary>
		/// Gets or sets ignore on merge matched and condition expression use to ignore specific properties on INSERT, UPDATE and DELETE SQL MATCHED statements.
		/// </summary>
		public Expression<Func<object, object>> IgnoreOnMergeMatchedAndConditionExpression
		{
			get { return (Expression<Func<object, object>>)this.IgnoreOnMergeMatchedAndConditionLambda; }
			set
			{
				this.IgnoreOnMergeMatchedAndConditionLambda = value;
				this.ActionCallbacks.Add(bulk => bulk.IgnoreOnMergeMatchedAndConditionExpression = value);
			}
		}
        
        internal LambdaExpression IgnoreOnMergeMatchedAndOneNotConditionLambda;
		/// <summary>
		/// Gets or sets ignore on merge matched and one not condition expression use to ignore specific properties on INSERT, UPDATE and DELETE SQL MATCHED statements.
		/// </summary>
		public Expression<Func<object, object>> IgnoreOnMergeMatchedAndOneNotConditionExpression
		{
			get { return (Expression<Func<object, object>>)this.IgnoreOnMergeMatchedAndOneNotConditionLambda; }
			set
			{
				this.IgnoreOnMergeMatchedAndOneNotConditionLambda = value;
				this.ActionCallbacks.Add(bulk => bulk.IgnoreOnMergeMatchedAndOneNotConditionExpression = value);
			}
		}
        
        /// <summary>
        /// Holds the IgnoreOnDeleteMatchedAndConditionExpression value. Reading or writing this
        /// field directly skips the callback queue.
        /// </summary>
        internal LambdaExpression IgnoreOnDeleteMatchedAndConditionLambda;
		/// <summary>
		/// Gets or sets ignore on delete matched and condition expression use to ignore specific properties on DELETE SQL MATCHED statements.
		/// </summary>
		public Expression<Func<object, object>> IgnoreOnDeleteMatchedAndConditionExpression
		{
			get { return (Expression<Func<object, object>>)this.IgnoreOnDeleteMatchedAndConditionLambda; }
			set
			{
				this.IgnoreOnDeleteMatchedAndConditionLambda = value;
				this.ActionCallbacks.Add(bulk => bulk.IgnoreOnDeleteMatchedAndConditionExpression = value);
			}
		}
        #endregion
    }
}
