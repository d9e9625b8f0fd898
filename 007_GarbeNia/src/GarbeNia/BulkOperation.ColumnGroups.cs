using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace GarbeNia
{
	public partial class BulkOperation : IDisposable
	{
		/// <summary>
		/// Rebuilds the hierarchy group from scratch: every sized column the attribute predicate
		/// accepts, minus those picked by IgnoreOnDeleteMatchedAndConditionExpressionValue. Clearing first keeps repeated calls
		/// from stacking entries, but it also drops whatever AddHierarchyColumns appended, so AddHierarchyColumns has to run
		/// after this.
		/// </summary>
		private void RebuildHierarchyColumns()
		{
			var list = LambdaExpressionExtensions.GetMemberPaths(IgnoreOnDeleteMatchedAndConditionExpressionValue);
			Context.HierarchyColumns.Clear();
			Context.HierarchyColumns.AddRange(Context.SizedColumns.Where(ColumnMatchCache.AttributePredicates.IsHierarchyColumn));

			foreach (var name in list)
			{
				var filter = new KeyPredicateA { Key = name };
				// One member path can match several mappings, and each one is removed. With no
				// paths the group keeps exactly the attribute defaults.
				foreach (var columnMapping in Context.SizedColumns.Where(filter.MatchesKey))
				{
					Context.HierarchyColumns.Remove(columnMapping);
				}
			}
		}

		/// <summary>
		/// Same steps as RebuildHierarchyColumns for the fixed-length group; AddFixedLengthColumns must run after this or its
		/// additions are cleared.
		/// </summary>
		private void RebuildFixedLengthColumns()
		{
			var list = LambdaExpressionExtensions.GetMemberPaths(IgnoreOnDeleteMatchedAndOneNotConditionExpressionValue);
			Context.FixedLengthColumns.Clear();
			Context.FixedLengthColumns.AddRange(Context.SizedColumns.Where(ColumnMatchCache.AttributePredicates.IsFixedLengthColumn));

			foreach (var name in list)
			{
				var filter = new KeyPredicateB { Key = name };
				foreach (var columnMapping in Context.SizedColumns.Where(filter.MatchesKey))
				{
					Context.FixedLengthColumns.Remove(columnMapping);
				}
			}
		}

		/// <summary>
		/// Same steps as RebuildHierarchyColumns for the encrypted group; AddEncryptedColumns must run after this.
		/// </summary>
		private void RebuildEncryptedColumns()
		{
			var list = LambdaExpressionExtensions.GetMemberPaths(IgnoreOnUpdateMatchedAndConditionExpressionValue);
			Context.EncryptedColumns.Clear();
			Context.EncryptedColumns.AddRange(Context.SizedColumns.Where(ColumnMatchCache.AttributePredicates.IsEncryptedColumn));

			foreach (var name in list)
			{
				var filter = new KeyPredicateC { Key = name };
				foreach (var columnMapping in Context.SizedColumns.Where(filter.MatchesKey))
				{
					Context.EncryptedColumns.Remove(columnMapping);
				}
			}
		}

		/// <summary>
		/// Same steps as RebuildHierarchyColumns for the spatial group; AddSpatialColumns must run after this.
		/// </summary>
		private void RebuildSpatialColumns()
		{
			var list = LambdaExpressionExtensions.GetMemberPaths(IgnoreOnUpdateMatchedAndOneNotConditionExpressionValue);
			Context.SpatialColumns.Clear();
			Context.SpatialColumns.AddRange(Context.SizedColumns.Where(ColumnMatchCache.AttributePredicates.IsSpatialColumn));

			foreach (var name in list)
			{
				var filter = new KeyPredicateD { Key = name };
				foreach (var columnMapping in Context.SizedColumns.Where(filter.MatchesKey))
				{
					Context.SpatialColumns.Remove(columnMapping);
				}
			}
		}

		/// <summary>
		/// Flags are only ever set to true here. Unmatched columns keep their value, and nothing
		/// resets a flag set by an earlier call.
		/// </summary>
		private void SetIsForeignKeyFlags()
		{
			foreach (var name in LambdaExpressionExtensions.GetMemberPaths(IgnoreOnUpdateExpressionValue))
			{
				var filter = new KeyPredicateE { Key = name };
				foreach (var c in Context.SizedColumns.Where(filter.MatchesKey))
				{
					c.IsForeignKey = true;
				}
			}
		}

		/// <summary>
		/// Same one-way rule as SetIsForeignKeyFlags: IsOutput is set, never cleared.
		/// </summary>
		private void SetIsOutputFlags()
		{
			foreach (var name in LambdaExpressionExtensions.GetMemberPaths(IgnoreOnSynchronizeInsertExpressionValue))
			{
				var filter = new KeyPredicateF { Key = name };
				foreach (var c in Context.SizedColumns.Where(filter.MatchesKey))
				{
					c.IsOutput = true;
				}
			}
		}

		/// <summary>
		/// Same one-way rule as SetIsForeignKeyFlags: IsInput is set, never cleared.
		/// </summary>
		private void SetIsInputFlags()
		{
			foreach (var name in LambdaExpressionExtensions.GetMemberPaths(IgnoreOnSynchronizeUpdateExpressionValue))
			{
				var filter = new KeyPredicateG { Key = name };
				foreach (var c in Context.SizedColumns.Where(filter.MatchesKey))
				{
					c.IsInput = true;
				}
			}
		}

		/// <summary>
		/// Same one-way rule as SetIsForeignKeyFlags: HasCustomSource is set, never cleared.
		/// </summary>
		private void SetHasCustomSourceFlags()
		{
			foreach (var name in LambdaExpressionExtensions.GetMemberPaths(CoalesceDestinationOnMergeUpdateExpressionValue))
			{
				var filter = new KeyPredicateH { Key = name };
				foreach (var c in Context.SizedColumns.Where(filter.MatchesKey))
				{
					c.HasCustomSource = true;
				}
			}
		}

		/// <summary>
		/// Same one-way rule as SetIsForeignKeyFlags: IsRowVersion is set, never cleared.
		/// </summary>
		private void SetIsRowVersionFlags()
		{
			foreach (var name in LambdaExpressionExtensions.GetMemberPaths(CoalesceOnMergeUpdateExpressionValue))
			{
				var filter = new KeyPredicateI { Key = name };
				foreach (var c in Context.SizedColumns.Where(filter.MatchesKey))
				{
					c.IsRowVersion = true;
				}
			}
		}

		/// <summary>
		/// Same clear, refill and subtract steps as RebuildHierarchyColumns, for the timestamp group. No Add
		/// method in this class extends this group.
		/// </summary>
		private void RebuildTimestampColumns()
		{
			var list = LambdaExpressionExtensions.GetMemberPaths(IgnoreOnMergeMatchedAndConditionExpressionValue);
			Context.TimestampColumns.Clear();
			Context.TimestampColumns.AddRange(Context.SizedColumns.Where(ColumnMatchCache.AttributePredicates.IsTimestampColumn));

			foreach (var name in list)
			{
				var filter = new KeyPredicateJ { Key = name };
				foreach (var columnMapping in Context.SizedColumns.Where(filter.MatchesKey))
				{
					Context.TimestampColumns.Remove(columnMapping);
				}
			}
		}

		/// <summary>
		/// Same steps as RebuildHierarchyColumns for the row-version group; AddRowVersionColumns must run after this.
		/// </summary>
		private void RebuildRowVersionColumns()
		{
			var list = LambdaExpressionExtensions.GetMemberPaths(IgnoreOnMergeMatchedAndOneNotConditionExpressionValue);
			Context.RowVersionColumns.Clear();
			Context.RowVersionColumns.AddRange(Context.SizedColumns.Where(ColumnMatchCache.AttributePredicates.IsRowVersionColumn));

			foreach (var name in list)
			{
				var filter = new KeyPredicateK { Key = name };
				foreach (var columnMapping in Context.SizedColumns.Where(filter.MatchesKey))
				{
					Context.RowVersionColumns.Remove(columnMapping);
				}
			}
		}

		/// <summary>
		/// Same steps as RebuildHierarchyColumns for the variable-length group; AddVariableLengthColumns must run after this.
		/// </summary>
		private void RebuildVariableLengthColumns()
		{
			var list = LambdaExpressionExtensions.GetMemberPaths(IgnoreOnSynchronizeMatchedAndConditionExpressionValue);
			Context.VariableLengthColumns.Clear();
			Context.VariableLengthColumns.AddRange(Context.SizedColumns.Where(ColumnMatchCache.AttributePredicates.IsVariableLengthColumn));

			foreach (var name in list)
			{
				var filter = new KeyPredicateL { Key = name };
				foreach (var columnMapping in Context.SizedColumns.Where(filter.MatchesKey))
				{
					Context.VariableLengthColumns.Remove(columnMapping);
				}
			}
		}

		/// <summary>
		/// Add is called even for a column the rebuild already placed in the group; no membership
		/// check is made here.
		/// </summary>
		private void AddHierarchyColumns()
		{
			foreach (var name in LambdaExpressionExtensions.GetMemberPaths(DeleteMatchedAndConditionExpressionValue))
			{
				var filter = new KeyPredicateM { Key = name };
				foreach (var columnMapping in Context.SizedColumns.Where(filter.MatchesKey))
				{
					Context.HierarchyColumns.Add(columnMapping);
				}
			}
		}

		private void AddEncryptedColumns()
		{
			foreach (var name in LambdaExpressionExtensions.GetMemberPaths(UpdateMatchedAndConditionExpressionValue))
			{
				var filter = new KeyPredicateN { Key = name };
				foreach (var columnMapping in Context.SizedColumns.Where(filter.MatchesKey))
				{
					Context.EncryptedColumns.Add(columnMapping);
				}
			}
		}

		private void AddFixedLengthColumns()
		{
			foreach (var name in LambdaExpressionExtensions.GetMemberPaths(DeleteMatchedAndOneNotConditionExpressionValue))
			{
				var filter = new KeyPredicateO { Key = name };
				foreach (var columnMapping in Context.SizedColumns.Where(filter.MatchesKey))
				{
					Context.FixedLengthColumns.Add(columnMapping);
				}
			}
		}

		private void AddSpatialColumns()
		{
			foreach (var name in LambdaExpressionExtensions.GetMemberPaths(UpdateMatchedAndOneNotConditionExpressionValue))
			{
				var filter = new KeyPredicateP { Key = name };
				foreach (var columnMapping in Context.SizedColumns.Where(filter.MatchesKey))
				{
					Context.SpatialColumns.Add(columnMapping);
				}
			}
		}

		private void AddVariableLengthColumns()
		{
			foreach (var name in LambdaExpressionExtensions.GetMemberPaths(SynchronizeMatchedAndConditionExpressionValue))
			{
				var filter = new KeyPredicateQ { Key = name };
				foreach (var columnMapping in Context.SizedColumns.Where(filter.MatchesKey))
				{
					Context.VariableLengthColumns.Add(columnMapping);
				}
			}
		}

		/// <summary>
		/// Same steps as RebuildHierarchyColumns for the custom-source group; AddCustomSourceColumns must run after this.
		/// </summary>
		private void RebuildCustomSourceColumns()
		{
			var list = LambdaExpressionExtensions.GetMemberPaths(IgnoreOnSynchronizeMatchedAndOneNotConditionExpressionValue);
			Context.CustomSourceColumns.Clear();
			Context.CustomSourceColumns.AddRange(Context.SizedColumns.Where(ColumnMatchCache.AttributePredicates.IsCustomSourceColumn));

			foreach (var name in list)
			{
				var filter = new KeyPredicateR { Key = name };
				foreach (var columnMapping in Context.SizedColumns.Where(filter.MatchesKey))
				{
					Context.CustomSourceColumns.Remove(columnMapping);
				}
			}
		}

		private void AddCustomSourceColumns()
		{
			foreach (var name in LambdaExpressionExtensions.GetMemberPaths(SynchronizeMatchedAndOneNotConditionExpressionValue))
			{
				var filter = new KeyPredicateS { Key = name };
				foreach (var columnMapping in Context.SizedColumns.Where(filter.MatchesKey))
				{
					Context.CustomSourceColumns.Add(columnMapping);
				}
			}
		}

		private void AddRowVersionColumns()
		{
			foreach (var name in LambdaExpressionExtensions.GetMemberPaths(MergeMatchedAndOneNotConditionExpressionValue))
			{
				var filter = new KeyPredicateT { Key = name };
				foreach (var columnMapping in Context.SizedColumns.Where(filter.MatchesKey))
				{
					Context.RowVersionColumns.Add(columnMapping);
				}
			}
		}
	}
}
