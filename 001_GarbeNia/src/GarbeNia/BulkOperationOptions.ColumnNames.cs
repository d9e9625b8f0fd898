using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Runtime.CompilerServices;

namespace GarbeNia 
{
	public partial class BulkOperationOptions
	{
		/// <summary>
		/// List of columns use in the add or update process to set the SQL OUTPUT INSERTto clause.
		/// </summary>
		public List<string> ColumnAddOrUpdateInputOutputNames
		{
			get
			{
				// This returns the list held by the options object, which is not necessarily what
				// the bulk operation holds. Adding items through this getter does not queue a
				// callback.
				return ColumnAddOrUpdateInputOutputNamesValue;
			}
			// Assigning null is not rejected. It queues a callback that passes null on to the bulk
			// operation.
			set
			{
				// Every assignment queues a new callback, even when the same list or null is
				// assigned again. Earlier callbacks are not removed, so assigning twice leaves two
				// queued callbacks for this one setting.
				Callbacks.Add(delegate(BulkOperation bulk)
				{
					// The lambda captures the list reference, not its contents. Items added to or
					// removed from that same list after assignment are still visible when the
					// callback runs.
					bulk.ColumnAddOrUpdateInputOutputNames = value;
				});
				// The value is stored only after the callback is queued. The getter reads this
				// field, so it reports what was assigned even before any bulk operation has
				// received it.
				ColumnAddOrUpdateInputOutputNamesValue = value;
			}
		}
		/// <summary>
		/// List of columns use in the getting the auto inc value to set the TSQL OUTPUT to clause.
		/// </summary>
		public List<string> ColumnAddOrUpdateOutputNames
		{
			get
			{
				return ColumnAddOrUpdateOutputNamesValue;
			}
			set
			{
				// This follows the same pattern as the other name lists: queue a callback that
				// copies the value to the bulk operation, then store it locally.
				Callbacks.Add(delegate(BulkOperation bulk)
				{
					bulk.ColumnAddOrUpdateOutputNames = value;
				});
				ColumnAddOrUpdateOutputNamesValue = value;
			}
		}
		/// <summary>
		/// List of primary key column names to override the QueryFilter.
		/// </summary>
		public List<string> QueryFilterPrimaryKeyNames
		{
			get
			{
				return QueryFilterPrimaryKeyNamesValue;
			}
			set
			{
				Callbacks.Add(delegate(BulkOperation bulk)
				{
					bulk.QueryFilterPrimaryKeyNames = value;
				});
				QueryFilterPrimaryKeyNamesValue = value;
			}
		}
		/// <summary>
		/// List of primary key column names to override the AddToBulkInsert
		/// </summary>
		public List<string> ColumnPrimaryKeyNames
		{
			get
			{
				return ColumnPrimaryKeyNamesValue;
			}
			set
			{
				Callbacks.Add(delegate(BulkOperation bulk)
				{
					bulk.ColumnPrimaryKeyNames = value;
				});
				ColumnPrimaryKeyNamesValue = value;
			}
		}
		/// <summary>
		/// List of columns to use to ignore when deleting during a synchronize.
		/// </summary>
		public List<string> ColumnSynchronizeDeleteKeySubsetNames
		{
			get
			{
				return ColumnSynchronizeDeleteKeySubsetNamesValue;
			}
			set
			{
				// The deletion rules for these names are applied only when the queued callback
				// runs against a bulk operation. Setting this property alone changes nothing until
				// then.
				Callbacks.Add(delegate(BulkOperation bulk)
				{
					bulk.ColumnSynchronizeDeleteKeySubsetNames = value;
				});
				ColumnSynchronizeDeleteKeySubsetNamesValue = value;
			}
		}
		/// <summary>
		/// List of columns to use in not being merged during insert.
		/// </summary>
		public List<string> IgnoreOnMergeInsertNames
		{
			get
			{
				return IgnoreOnMergeInsertNamesValue;
			}
			set
			{
				// The ignore list for merge insert is separate from the one for merge update.
				// Setting one does not affect the other.
				Callbacks.Add(delegate(BulkOperation bulk)
				{
					bulk.IgnoreOnMergeInsertNames = value;
				});
				IgnoreOnMergeInsertNamesValue = value;
			}
		}
		/// <summary>
		/// List of columns to use in not being merged during update.
		/// </summary>
		public List<string> IgnoreOnMergeUpdateNames
		{
			get
			{
				return IgnoreOnMergeUpdateNamesValue;
			}
			set
			{
				Callbacks.Add(delegate(BulkOperation bulk)
				{
					bulk.IgnoreOnMergeUpdateNames = value;
				});
				IgnoreOnMergeUpdateNamesValue = value;
			}
		}

		/// <summary>
		/// List of columns to use in not being synchronized during insert.
		/// </summary>
		public List<string> IgnoreOnSynchronizeInsertNames
		{
			get
			{
				return IgnoreOnSynchronizeInsertNamesValue;
			}
			set
			{
				Callbacks.Add(delegate(BulkOperation bulk)
				{
					bulk.IgnoreOnSynchronizeInsertNames = value;
				});
				IgnoreOnSynchronizeInsertNamesValue = value;
			}
		}
		/// <summary>
		/// List of columns to use in not being synchronized during update.
		/// </summary>
		public List<string> IgnoreOnSynchronizeUpdateNames
		{
			get
			{
				return IgnoreOnSynchronizeUpdateNamesValue;
			}
			set
			{
				Callbacks.Add(delegate(BulkOperation bulk)
				{
					bulk.IgnoreOnSynchronizeUpdateNames = value;
				});
				IgnoreOnSynchronizeUpdateNamesValue = value;
			}
		}
		/// <summary>
		/// List of columns to use in not being inserted.
		/// </summary>
		public List<string> IgnoreOnInsertNames
		{
			get
			{
				return IgnoreOnInsertNamesValue;
			}
			set
			{
				Callbacks.Add(delegate(BulkOperation bulk)
				{
					bulk.IgnoreOnInsertNames = value;
				});
				IgnoreOnInsertNamesValue = value;
			}
		}
		/// <summary>
		/// List of columns to use in not being updated.
		/// </summary>
		public List<string> IgnoreOnUpdateNames
		{
			get
			{
				return IgnoreOnUpdateNamesValue;
			}
			set
			{
				Callbacks.Add(delegate(BulkOperation bulk)
				{
					bulk.IgnoreOnUpdateNames = value;
				});
				IgnoreOnUpdateNamesValue = value;
			}
		}
		/// <summary>
		/// List of columns to use in the ON condition during method MergeMatchedAnd.
		/// </summary>
		public List<string> MergeMatchedAndConditionNames
		{
			get
			{
				return MergeMatchedAndConditionNamesValue;
			}
			set
			{
				// The condition lists for each Matched-And method are independent of one another.
				// Each one reaches the bulk operation only through its own callback.
				Callbacks.Add(delegate(BulkOperation bulk)
				{
					bulk.MergeMatchedAndConditionNames = value;
				});
				MergeMatchedAndConditionNamesValue = value;
			}
		}
		/// <summary>
		/// List of columns to use in the ON NOT condition  during method MergeMatchedAndOneNot.
		/// </summary>
		public List<string> MergeMatchedAndOneNotConditionNames
		{
			get
			{
				return MergeMatchedAndOneNotConditionNamesValue;
			}
			set
			{
				Callbacks.Add(delegate(BulkOperation bulk)
				{
					bulk.MergeMatchedAndOneNotConditionNames = value;
				});
				MergeMatchedAndOneNotConditionNamesValue = value;
			}
		}

		/// <summary>
		/// List of columns to use in the ON condition during method UpdateMatchedAnd.
		/// </summary>
		public List<string> UpdateMatchedAndConditionNames
		{
			get
			{
				return UpdateMatchedAndConditionNamesValue;
			}
			set
			{
				Callbacks.Add(delegate(BulkOperation bulk)
				{
					bulk.UpdateMatchedAndConditionNames = value;
				});
				UpdateMatchedAndConditionNamesValue = value;
			}
		}
		/// <summary>
		/// List of columns to use in the ON NOT condition  during method UpdateMatchedAndOneNot.
		/// </summary>
		public List<string> UpdateMatchedAndOneNotConditionNames
		{
			get
			{
				return UpdateMatchedAndOneNotConditionNamesValue;
			}
			set
			{
				Callbacks.Add(delegate(BulkOperation bulk)
				{
					bulk.UpdateMatchedAndOneNotConditionNames = value;
				});
				UpdateMatchedAndOneNotConditionNamesValue = value;
			}
		}
		/// <summary>
		/// List of columns to use in the AND condition during method DeleteMatchedAnd.
		/// </summary>
		public List<string> DeleteMatchedAndConditionNames
		{
			get
			{
				return DeleteMatchedAndConditionNamesValue;
			}
			set
			{
				Callbacks.Add(delegate(BulkOperation bulk)
				{
					bulk.DeleteMatchedAndConditionNames = value;
				});
				DeleteMatchedAndConditionNamesValue = value;
			}
		}
		/// <summary>
		/// List of columns to use in the ON NOT condition  during method DeleteMatchedAndOneNot.
		/// </summary>
		public List<string> DeleteMatchedAndOneNotConditionNames
		{
			get
			{
				return DeleteMatchedAndOneNotConditionNamesValue;
			}
			set
			{
				Callbacks.Add(delegate(BulkOperation bulk)
				{
					bulk.DeleteMatchedAndOneNotConditionNames = value;
				});
				DeleteMatchedAndOneNotConditionNamesValue = value;
			}
		}
		/// <summary>
		/// List of columns to use in the AND condition during method SynchronizeMatchedAnd.
		/// </summary>
		public List<string> SynchronizeMatchedAndConditionNames
		{
			get
			{
				return SynchronizeMatchedAndConditionNamesValue;
			}
			set
			{
				Callbacks.Add(delegate(BulkOperation bulk)
				{
					bulk.SynchronizeMatchedAndConditionNames = value;
				});
				SynchronizeMatchedAndConditionNamesValue = value;
			}
		}
		/// <summary>
		/// List of columns to use in the ON NOT condition  during method SynchronizeMatchedAndOneNot.
		/// </summary>
		public List<string> SynchronizeMatchedAndOneNotConditionNames
		{
			get
			{
				return SynchronizeMatchedAndOneNotConditionNamesValue;
			}
			set
			{
				Callbacks.Add(delegate(BulkOperation bulk)
				{
					bulk.SynchronizeMatchedAndOneNotConditionNames = value;
				});
				SynchronizeMatchedAndOneNotConditionNamesValue = value;
			}
		}
		/// <summary>
		/// List of columns to use in not being merged during method MergeMatchedAnd during insert.
		/// </summary>
		public List<string> IgnoreOnMergeMatchedAndConditionNames
		{
			get
			{
				return IgnoreOnMergeMatchedAndConditionNamesValue;
			}
			set
			{
				Callbacks.Add(delegate(BulkOperation bulk)
				{
					bulk.IgnoreOnMergeMatchedAndConditionNames = value;
				});
				IgnoreOnMergeMatchedAndConditionNamesValue = value;
			}
		}
		/// <summary>
		/// List of columns to use in not being merged during method MergeMatchedAndOneNot during insert.
		/// </summary>
		public List<string> IgnoreOnMergeMatchedAndOneNotConditionNames
		{
			get
			{
				return IgnoreOnMergeMatchedAndOneNotConditionNamesValue;
			}
			set
			{
				Callbacks.Add(delegate(BulkOperation bulk)
				{
					bulk.IgnoreOnMergeMatchedAndOneNotConditionNames = value;
				});
				IgnoreOnMergeMatchedAndOneNotConditionNamesValue = value;
			}
		}
		/// <summary>
		/// List of columns to use in not being merged during method DeleteMatchedAnd during insert.
		/// </summary>
		public List<string> IgnoreOnDeleteMatchedAndConditionNames
		{
			get
			{
				return IgnoreOnDeleteMatchedAndConditionNamesValue;
			}
			set
			{
				// The name of this property refers to insert, but it is still passed to the bulk
				// operation's DeleteMatchedAnd ignore list unchanged.
				Callbacks.Add(delegate(BulkOperation bulk)
				{
					bulk.IgnoreOnDeleteMatchedAndConditionNames = value;
				});
				IgnoreOnDeleteMatchedAndConditionNamesValue = value;
			}
		}
	}
}
