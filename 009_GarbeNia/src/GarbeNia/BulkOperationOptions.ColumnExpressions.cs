using System;
using System.Collections.Concurrent;
using System.Linq.Expressions;
using GarbeNia;
namespace GarbeNia
{
	public partial class BulkOperationOptions : IDisposable
	{
		/// <summary>
		/// A column to use instead of the primary key as the column to match for the bulk operation.
		/// </summary>
		public Expression<Func<object, object>> ColumnPrimaryKeyExpression { get { return (Expression<Func<object, object>>)ColumnPrimaryKeyLambda; }
			// The field is written before the action is queued, so the getter returns the new
			// expression at once, even though the running BulkOperation receives it only when the
			// queued actions are applied.
			set
			{
				// Every assignment appends another action and nothing here removes earlier ones.
				// Setting the property twice queues two actions, and each applies the value it was
				// given.
				ColumnPrimaryKeyLambda = value; PostOperationActions.Add(new Action<BulkOperation>(delegate (BulkOperation fd) { fd.ColumnPrimaryKeyExpression = value; })); }
		}
		/// <summary>
		/// Indicates the subset of external data.
		/// </summary>
		public Expression<Func<object, object>> ColumnSynchronizeDeleteKeySubsetExpression { get { return (Expression<Func<object, object>>)ColumnSynchronizeDeleteKeySubsetLambda; }
			set
			{
				// This one controls the subset of external data for synchronize-delete matching.
				// It follows the same store-then-queue pattern as the key expression above.
				ColumnSynchronizeDeleteKeySubsetLambda = value; PostOperationActions.Add(new Action<BulkOperation>(delegate (BulkOperation fd) { fd.ColumnSynchronizeDeleteKeySubsetExpression = value; })); }
		}
		/// <summary>
		/// Represents a list of column you don't want to return from the database. These columns will be ignored and not be returned.
		/// </summary>
		public Expression<Func<object, object>> IgnoreColumnOutputExpression { get { return (Expression<Func<object, object>>)IgnoreColumnOutputLambda; }
			set
			{
				// This keeps the chosen columns out of the values returned from the database. It
				// does not affect which columns are written.
				IgnoreColumnOutputLambda = value; PostOperationActions.Add(new Action<BulkOperation>(delegate (BulkOperation fd) { fd.IgnoreColumnOutputExpression = value; })); }
		}
		/// <summary>
		/// Specifies the columns to exclude from the INSERT.
		/// </summary>
		public Expression<Func<object, object>> IgnoreOnInsertExpression { get { return (Expression<Func<object, object>>)IgnoreOnInsertLambda; }
			set
			{
				// Applies only to the INSERT. Update, merge and synchronize each have their own
				// setting, so a column must be listed in each one it should be skipped in.
				IgnoreOnInsertLambda = value; PostOperationActions.Add(new Action<BulkOperation>(delegate (BulkOperation fd) { fd.IgnoreOnInsertExpression = value; })); }
		}
		/// <summary>
		/// Specifies the columns to exclude from the UPDATE.
		/// </summary>
		public Expression<Func<object, object>> IgnoreOnUpdateExpression { get { return (Expression<Func<object, object>>)IgnoreOnUpdateLambda; }
			set
			{
				// The backing field is IgnoreOnUpdateLambda, and the getter reads the same field, so
				// reading this property returns whatever was last stored in IgnoreOnUpdateLambda.
				IgnoreOnUpdateLambda = value; PostOperationActions.Add(new Action<BulkOperation>(delegate (BulkOperation fd) { fd.IgnoreOnUpdateExpression = value; })); }
		}
		/// <summary>
		/// Specifies the columns to exclude from the MERGE INSERT.
		/// </summary>
		public Expression<Func<object, object>> IgnoreOnMergeInsertExpression { get { return (Expression<Func<object, object>>)IgnoreOnMergeInsertLambda; }
			set
			{
				IgnoreOnMergeInsertLambda = value; PostOperationActions.Add(new Action<BulkOperation>(delegate (BulkOperation fd) { fd.IgnoreOnMergeInsertExpression = value; })); }
		}
		/// <summary>
		/// Specifies the columns to exclude from the MERGE UPDATE.
		/// </summary>
		public Expression<Func<object, object>> IgnoreOnMergeUpdateExpression { get { return (Expression<Func<object, object>>)IgnoreOnMergeUpdateLambda; }
			set
			{
				IgnoreOnMergeUpdateLambda = value; PostOperationActions.Add(new Action<BulkOperation>(delegate (BulkOperation fd) { fd.IgnoreOnMergeUpdateExpression = value; })); }
		}
		/// <summary>
		/// Specifies the columns to exclude from the SYNC INSERT.
		/// </summary>
		public Expression<Func<object, object>> IgnoreOnSynchronizeInsertExpression { get { return (Expression<Func<object, object>>)IgnoreOnSynchronizeInsertLambda; }
			set
			{
				// The backing field is IgnoreOnSynchronizeInsertLambda. The getter and setter both use it, so the two
				// stay consistent with each other.
				IgnoreOnSynchronizeInsertLambda = value; PostOperationActions.Add(new Action<BulkOperation>(delegate (BulkOperation fd) { fd.IgnoreOnSynchronizeInsertExpression = value; })); }
		}
		/// <summary>
		/// Specifies the columns to exclude from the SYNC UPDATE.
		/// </summary>
		public Expression<Func<object, object>> IgnoreOnSynchronizeUpdateExpression { get { return (Expression<Func<object, object>>)IgnoreOnSynchronizeUpdateLambda; }
			set
			{
				IgnoreOnSynchronizeUpdateLambda = value; PostOperationActions.Add(new Action<BulkOperation>(delegate (BulkOperation fd) { fd.IgnoreOnSynchronizeUpdateExpression = value; })); }
		}
		/// <summary>
		/// Specifies the line by line extra condition to UPDATE.
		/// </summary>
		public Expression<Func<object, object>> MergeMatchedAndConditionExpression { get { return (Expression<Func<object, object>>)MergeMatchedAndConditionLambda; }
			set
			{
				// The condition is evaluated line by line. A null value still queues an assignment
				// that replaces whatever the operation held.
				MergeMatchedAndConditionLambda = value; PostOperationActions.Add(new Action<BulkOperation>(delegate (BulkOperation fd) { fd.MergeMatchedAndConditionExpression = value; })); }
		}
		/// <summary>
		/// Specifies if one of the extra condition is false, apply an UPDATE.
		/// </summary>
		public Expression<Func<object, object>> MergeMatchedAndOneNotConditionExpression { get { return (Expression<Func<object, object>>)MergeMatchedAndOneNotConditionLambda; }
			set
			{
				// MergeMatchedAndOneNotConditionLambda backs this property. Per the summary, a single false extra
				// condition is enough to apply the UPDATE.
				MergeMatchedAndOneNotConditionLambda = value; PostOperationActions.Add(new Action<BulkOperation>(delegate (BulkOperation fd) { fd.MergeMatchedAndOneNotConditionExpression = value; })); }
		}
		/// <summary>
		/// Specifies the line by line extra condition to UPDATE.
		/// </summary>
		public Expression<Func<object, object>> UpdateMatchedAndConditionExpression { get { return (Expression<Func<object, object>>)UpdateMatchedAndConditionLambda; }
			set
			{
				// UpdateMatchedAndConditionLambda backs this property. It is queued separately from the merge
				// variant, so setting one does not set the other.
				UpdateMatchedAndConditionLambda = value; PostOperationActions.Add(new Action<BulkOperation>(delegate (BulkOperation fd) { fd.UpdateMatchedAndConditionExpression = value; })); }
		}
		/// <summary>
		/// Specifies if one of the extra condition is false, apply an UPDATE.
		/// </summary>
		public Expression<Func<object, object>> UpdateMatchedAndOneNotConditionExpression { get { return (Expression<Func<object, object>>)UpdateMatchedAndOneNotConditionLambda; }
			set
			{
				// UpdateMatchedAndOneNotConditionLambda backs this property. It is the "one not" counterpart of the UPDATE
				// condition above.
				UpdateMatchedAndOneNotConditionLambda = value; PostOperationActions.Add(new Action<BulkOperation>(delegate (BulkOperation fd) { fd.UpdateMatchedAndOneNotConditionExpression = value; })); }
		}
		/// <summary>
		/// Specifies the line by line extra condition to DELETE.
		/// </summary>
		public Expression<Func<object, object>> DeleteMatchedAndConditionExpression { get { return (Expression<Func<object, object>>)DeleteMatchedAndConditionLambda; }
			set
			{
				DeleteMatchedAndConditionLambda = value; PostOperationActions.Add(new Action<BulkOperation>(delegate (BulkOperation fd) { fd.DeleteMatchedAndConditionExpression = value; })); }
		}
		/// <summary>
		/// Specifies if one of the extra condition is false, apply an DELETE.
		/// </summary>
		public Expression<Func<object, object>> DeleteMatchedAndOneNotConditionExpression { get { return (Expression<Func<object, object>>)DeleteMatchedAndOneNotConditionLambda; }
			set
			{
				// DeleteMatchedAndOneNotConditionLambda backs this property. Per the summary, a single false extra
				// condition leads to the DELETE.
				DeleteMatchedAndOneNotConditionLambda = value; PostOperationActions.Add(new Action<BulkOperation>(delegate (BulkOperation fd) { fd.DeleteMatchedAndOneNotConditionExpression = value; })); }
		}
		public Expression<Func<object, object>> SynchronizeMatchedAndConditionExpression { get { return (Expression<Func<object, object>>)SynchronizeMatchedAndConditionLambda; }
			set
			{
				// SynchronizeMatchedAndConditionLambda backs this property. Like the others, the value reaches the running
				// operation only through the queued action.
				SynchronizeMatchedAndConditionLambda = value; PostOperationActions.Add(new Action<BulkOperation>(delegate (BulkOperation fd) { fd.SynchronizeMatchedAndConditionExpression = value; })); }
		}
		public Expression<Func<object, object>> SynchronizeMatchedAndOneNotConditionExpression { get { return (Expression<Func<object, object>>)SynchronizeMatchedAndOneNotConditionLambda; }
			set
			{
				SynchronizeMatchedAndOneNotConditionLambda = value; PostOperationActions.Add(new Action<BulkOperation>(delegate (BulkOperation fd) { fd.SynchronizeMatchedAndOneNotConditionExpression = value; })); }
		}
		public Expression<Func<object, object>> IgnoreOnMergeMatchedAndConditionExpression { get { return (Expression<Func<object, object>>)IgnoreOnMergeMatchedAndConditionLambda; }
			set
			{
				// This uses the same pattern. The stored lambda and the queued action always
				// receive the same value.
				IgnoreOnMergeMatchedAndConditionLambda = value; PostOperationActions.Add(new Action<BulkOperation>(delegate (BulkOperation fd) { fd.IgnoreOnMergeMatchedAndConditionExpression = value; })); }
		}
		public Expression<Func<object, object>> IgnoreOnMergeMatchedAndOneNotConditionExpression { get { return (Expression<Func<object, object>>)IgnoreOnMergeMatchedAndOneNotConditionLambda; }
			set
			{
				IgnoreOnMergeMatchedAndOneNotConditionLambda = value; PostOperationActions.Add(new Action<BulkOperation>(delegate (BulkOperation fd) { fd.IgnoreOnMergeMatchedAndOneNotConditionExpression = value; })); }
		}
		/// <summary>
		/// Specifies the line by line extra condition for DELETE.
		/// </summary>
		public Expression<Func<object, object>> IgnoreOnDeleteMatchedAndConditionExpression { get { return (Expression<Func<object, object>>)IgnoreOnDeleteMatchedAndConditionLambda; }
			set
			{
				// This is an extra line-by-line condition for DELETE. It is queued independently
				// of DeleteMatchedAndConditionExpression.
				IgnoreOnDeleteMatchedAndConditionLambda = value; PostOperationActions.Add(new Action<BulkOperation>(delegate (BulkOperation fd) { fd.IgnoreOnDeleteMatchedAndConditionExpression = value; })); }
		}
		/// <summary>
		/// Specifies if one of the extra condition is false, no DELETE.
		/// </summary>
		public Expression<Func<object, object>> IgnoreOnDeleteMatchedAndOneNotConditionExpression { get { return (Expression<Func<object, object>>)IgnoreOnDeleteMatchedAndOneNotConditionLambda; }
			set
			{
				// Per the summary, if one of the extra conditions is false, the row is not
				// deleted.
				IgnoreOnDeleteMatchedAndOneNotConditionLambda = value; PostOperationActions.Add(new Action<BulkOperation>(delegate (BulkOperation fd) { fd.IgnoreOnDeleteMatchedAndOneNotConditionExpression = value; })); }
		}
	}
}
