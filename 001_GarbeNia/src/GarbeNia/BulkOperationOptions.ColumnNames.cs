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
				return NameList05;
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
				NameList05 = value;
			}
		}
		/// <summary>
		/// List of columns use in the getting the auto inc value to set the TSQL OUTPUT to clause.
		/// </summary>
		public List<string> ColumnAddOrUpdateOutputNames
		{
			get
			{
				return NameList06;
			}
			set
			{
				// This follows the same pattern as the other name lists: queue a callback that
				// copies the value to the bulk operation, then store it locally.
				Callbacks.Add(delegate(BulkOperation bulk)
				{
					bulk.ColumnAddOrUpdateOutputNames = value;
				});
				NameList06 = value;
			}
		}
		/// <summary>
		/// List of primary key column names to override the QueryFilter.
		/// </summary>
		public List<string> QueryFilterPrimaryKeyNames
		{
			get
			{
				return NameList07;
			}
			set
			{
				Callbacks.Add(delegate(BulkOperation bulk)
				{
					bulk.QueryFilterPrimaryKeyNames = value;
				});
				NameList07 = value;
			}
		}
		/// <summary>
		/// List of primary key column names to override the AddToBulkInsert
		/// </summary>
		public List<string> ColumnPrimaryKeyNames
		{
			get
			{
				return NameList08;
			}
			set
			{
				Callbacks.Add(delegate(BulkOperation bulk)
				{
					bulk.ColumnPrimaryKeyNames = value;
				});
				NameList08 = value;
			}
		}
		/// <summary>
		/// List of columns to use to ignore when deleting during a synchronize.
		/// </summary>
		public List<string> ColumnSynchronizeDeleteKeySubsetNames
		{
			get
			{
				return NameList09;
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
				NameList09 = value;
			}
		}
		/// <summary>
		/// List of columns to use in not being merged during insert.
		/// </summary>
		public List<string> IgnoreOnMergeInsertNames
		{
			get
			{
				return NameList10;
			}
			set
			{
				// The ignore list for merge insert is separate from the one for merge update.
				// Setting one does not affect the other.
				Callbacks.Add(delegate(BulkOperation bulk)
				{
					bulk.IgnoreOnMergeInsertNames = value;
				});
				NameList10 = value;
			}
		}
		/// <summary>
		/// List of columns to use in not being merged during update.
		/// </summary>
		public List<string> IgnoreOnMergeUpdateNames
		{
			get
			{
				return NameList11;
			}
			set
			{
				Callbacks.Add(delegate(BulkOperation bulk)
				{
					bulk.IgnoreOnMergeUpdateNames = value;
				});
				NameList11 = value;
			}
		}

		/// <summary>
		/// List of columns to use in not being synchronized during insert.
		/// </summary>
		public List<string> IgnoreOnSynchronizeInsertNames
		{
			get
			{
				return NameList12;
			}
			set
			{
				Callbacks.Add(delegate(BulkOperation bulk)
				{
					bulk.IgnoreOnSynchronizeInsertNames = value;
				});
				NameList12 = value;
			}
		}
		/// <summary>
		/// List of columns to use in not being synchronized during update.
		/// </summary>
		public List<string> IgnoreOnSynchronizeUpdateNames
		{
			get
			{
				return NameList13;
			}
			set
			{
				Callbacks.Add(delegate(BulkOperation bulk)
				{
					bulk.IgnoreOnSynchronizeUpdateNames = value;
				});
				NameList13 = value;
			}
		}
		/// <summary>
		/// List of columns to use in not being inserted.
		/// </summary>
		public List<string> IgnoreOnInsertNames
		{
			get
			{
				return NameList14;
			}
			set
			{
				Callbacks.Add(delegate(BulkOperation bulk)
				{
					bulk.IgnoreOnInsertNames = value;
				});
				NameList14 = value;
			}
		}
		/// <summary>
		/// List of columns to use in not being updated.
		/// </summary>
		public List<string> IgnoreOnUpdateNames
		{
			get
			{
				return NameList15;
			}
			set
			{
				Callbacks.Add(delegate(BulkOperation bulk)
				{
					bulk.IgnoreOnUpdateNames = value;
				});
				NameList15 = value;
			}
		}
		/// <summary>
		/// List of columns to use in the ON condition during method MergeMatchedAnd.
		/// </summary>
		public List<string> MergeMatchedAndConditionNames
		{
			get
			{
				return NameList16;
			}
			set
			{
				// The condition lists for each Matched-And method are independent of one another.
				// Each one reaches the bulk operation only through its own callback.
				Callbacks.Add(delegate(BulkOperation bulk)
				{
					bulk.MergeMatchedAndConditionNames = value;
				});
				NameList16 = value;
			}
		}
		/// <summary>
		/// List of columns to use in the ON NOT condition  during method MergeMatchedAndOneNot.
		/// </summary>
		public List<string> MergeMatchedAndOneNotConditionNames
		{
			get
			{
				return NameList17;
			}
			set
			{
				Callbacks.Add(delegate(BulkOperation bulk)
				{
					bulk.MergeMatchedAndOneNotConditionNames = value;
				});
				NameList17 = value;
			}
		}

		/// <summary>
		/// List of columns to use in the ON condition during method UpdateMatchedAnd.
		/// </summary>
		public List<string> UpdateMatchedAndConditionNames
		{
			get
			{
				return NameList18;
			}
			set
			{
				Callbacks.Add(delegate(BulkOperation bulk)
				{
					bulk.UpdateMatchedAndConditionNames = value;
				});
				NameList18 = value;
			}
		}
		/// <summary>
		/// List of columns to use in the ON NOT condition  during method UpdateMatchedAndOneNot.
		/// </summary>
		public List<string> UpdateMatchedAndOneNotConditionNames
		{
			get
			{
				return NameList19;
			}
			set
			{
				Callbacks.Add(delegate(BulkOperation bulk)
				{
					bulk.UpdateMatchedAndOneNotConditionNames = value;
				});
				NameList19 = value;
			}
		}
		/// <summary>
		/// List of columns to use in the AND condition during method DeleteMatchedAnd.
		/// </summary>
		public List<string> DeleteMatchedAndConditionNames
		{
			get
			{
				return NameList20;
			}
			set
			{
				Callbacks.Add(delegate(BulkOperation bulk)
				{
					bulk.DeleteMatchedAndConditionNames = value;
				});
				NameList20 = value;
			}
		}
		/// <summary>
		/// List of columns to use in the ON NOT condition  during method DeleteMatchedAndOneNot.
		/// </summary>
		public List<string> DeleteMatchedAndOneNotConditionNames
		{
			get
			{
				return NameList21;
			}
			set
			{
				Callbacks.Add(delegate(BulkOperation bulk)
				{
					bulk.DeleteMatchedAndOneNotConditionNames = value;
				});
				NameList21 = value;
			}
		}
		/// <summary>
		/// List of columns to use in the AND condition during method SynchronizeMatchedAnd.
		/// </summary>
		public List<string> SynchronizeMatchedAndConditionNames
		{
			get
			{
				return NameList22;
			}
			set
			{
				Callbacks.Add(delegate(BulkOperation bulk)
				{
					bulk.SynchronizeMatchedAndConditionNames = value;
				});
				NameList22 = value;
			}
		}
		/// <summary>
		/// List of columns to use in the ON NOT condition  during method SynchronizeMatchedAndOneNot.
		/// </summary>
		public List<string> SynchronizeMatchedAndOneNotConditionNames
		{
			get
			{
				return NameList23;
			}
			set
			{
				Callbacks.Add(delegate(BulkOperation bulk)
				{
					bulk.SynchronizeMatchedAndOneNotConditionNames = value;
				});
				NameList23 = value;
			}
		}
		/// <summary>
		/// List of columns to use in not being merged during method MergeMatchedAnd during insert.
		/// </summary>
		public List<string> IgnoreOnMergeMatchedAndConditionNames
		{
			get
			{
				return NameList24;
			}
			set
			{
				Callbacks.Add(delegate(BulkOperation bulk)
				{
					bulk.IgnoreOnMergeMatchedAndConditionNames = value;
				});
				NameList24 = value;
			}
		}
		/// <summary>
		/// List of columns to use in not being merged during method MergeMatchedAndOneNot during insert.
		/// </summary>
		public List<string> IgnoreOnMergeMatchedAndOneNotConditionNames
		{
			get
			{
				return NameList25;
			}
			set
			{
				Callbacks.Add(delegate(BulkOperation bulk)
				{
					bulk.IgnoreOnMergeMatchedAndOneNotConditionNames = value;
				});
				NameList25 = value;
			}
		}
		/// <summary>
		/// List of columns to use in not being merged during method DeleteMatchedAnd during insert.
		/// </summary>
		public List<string> IgnoreOnDeleteMatchedAndConditionNames
		{
			get
			{
				return NameList26;
			}
			set
			{
				// The name of this property refers to insert, but it is still passed to the bulk
				// operation's DeleteMatchedAnd ignore list unchanged.
				Callbacks.Add(delegate(BulkOperation bulk)
				{
					bulk.IgnoreOnDeleteMatchedAndConditionNames = value;
				});
				NameList26 = value;
			}
		}
	}
}
