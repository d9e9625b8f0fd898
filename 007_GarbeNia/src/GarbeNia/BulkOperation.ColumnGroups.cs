/*
 * Builds per-operation column lists and per-column flags on Context from the member paths that
 * LambdaExpressionExtensions.GetMemberPaths extracts from the configured expression values.
 * Rebuild methods clear a Context list, refill it from Context.SizedColumns through a
 * ColumnMatchCache attribute predicate, and then remove every sized column matched by an ignore
 * path. Add methods append the sized columns matched by their own paths, and Flag methods set a
 * boolean on matched columns. Each method tests each path against SizedColumns through a key
 * predicate object whose Key is that path. An Add method must run after its Rebuild counterpart,
 * because Rebuild clears the list first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace GarbeNia
{
	public partial class BulkOperation : IDisposable
	{
		/// <summary>
		/// Rebuilds DeleteMatchedAndConditionColumns from scratch: every sized column the attribute predicate
		/// accepts, minus those picked by IgnoreOnDeleteMatchedAndConditionExpressionValue. Clearing first keeps repeated calls
		/// from stacking entries, but it also drops whatever AddDeleteMatchedAndConditionColumns appended, so AddDeleteMatchedAndConditionColumns has to run
		/// after this.
		/// </summary>
		private void RebuildDeleteMatchedAndConditionColumns()
		{
			// The paths are read before Clear, so if GetMemberPaths throws, the earlier contents
			// of DeleteMatchedAndConditionColumns stay as they were.
			var list = LambdaExpressionExtensions.GetMemberPaths(IgnoreOnDeleteMatchedAndConditionExpressionValue);
			Context.DeleteMatchedAndConditionColumns.Clear();
			// Worked example: SizedColumns holds {Id, Name, Price}, the predicate accepts Name and
			// Price, and the ignore paths are {"Price"}. The list is {Name, Price} here and {Name}
			// after the loop.
			Context.DeleteMatchedAndConditionColumns.AddRange(Context.SizedColumns.Where(ColumnMatchCache.AttributePredicates.IsCoalesceOnSynchronizeUpdateColumn));

			foreach (var name in list)
			{
				var filter = new KeyPredicateA { Key = name };
				// The loop enumerates SizedColumns, not the list being edited, so the Remove calls
				// below never change the sequence under iteration. A path that matches no sized
				// column removes nothing.
				foreach (var columnMapping in Context.SizedColumns.Where(filter.MatchesKey))
				{
					Context.DeleteMatchedAndConditionColumns.Remove(columnMapping);
				}
			}
		}

		/// <summary>
		/// Same steps as RebuildDeleteMatchedAndConditionColumns for the DeleteMatchedAndOneNotConditionColumns list; AddDeleteMatchedAndOneNotConditionColumns must run after this or its
		/// additions are cleared.
		/// </summary>
		private void RebuildDeleteMatchedAndOneNotConditionColumns()
		{
			var list = LambdaExpressionExtensions.GetMemberPaths(IgnoreOnDeleteMatchedAndOneNotConditionExpressionValue);
			Context.DeleteMatchedAndOneNotConditionColumns.Clear();
			Context.DeleteMatchedAndOneNotConditionColumns.AddRange(Context.SizedColumns.Where(ColumnMatchCache.AttributePredicates.IsCoalesceDestinationOnSynchronizeUpdateColumn));

			foreach (var name in list)
			{
				// A new filter is built for each path, so each pass matches only on that path as
				// its Key.
				var filter = new KeyPredicateB { Key = name };
				foreach (var columnMapping in Context.SizedColumns.Where(filter.MatchesKey))
				{
					Context.DeleteMatchedAndOneNotConditionColumns.Remove(columnMapping);
				}
			}
		}

		/// <summary>
		/// Same steps as RebuildDeleteMatchedAndConditionColumns for the UpdateMatchedAndConditionColumns list; AddUpdateMatchedAndConditionColumns must run after this.
		/// </summary>
		private void RebuildUpdateMatchedAndConditionColumns()
		{
			var list = LambdaExpressionExtensions.GetMemberPaths(IgnoreOnUpdateMatchedAndConditionExpressionValue);
			Context.UpdateMatchedAndConditionColumns.Clear();
			// The seed comes from IsCoalesceOnUpdateColumn. Only ignore paths, not the flags set
			// by the Flag methods in this class, are subtracted afterwards.
			Context.UpdateMatchedAndConditionColumns.AddRange(Context.SizedColumns.Where(ColumnMatchCache.AttributePredicates.IsCoalesceOnUpdateColumn));

			foreach (var name in list)
			{
				var filter = new KeyPredicateC { Key = name };
				foreach (var columnMapping in Context.SizedColumns.Where(filter.MatchesKey))
				{
					Context.UpdateMatchedAndConditionColumns.Remove(columnMapping);
				}
			}
		}

		/// <summary>
		/// Same steps as RebuildDeleteMatchedAndConditionColumns for the UpdateMatchedAndOneNotConditionColumns list; AddUpdateMatchedAndOneNotConditionColumns must run after this.
		/// </summary>
		private void RebuildUpdateMatchedAndOneNotConditionColumns()
		{
			var list = LambdaExpressionExtensions.GetMemberPaths(IgnoreOnUpdateMatchedAndOneNotConditionExpressionValue);
			Context.UpdateMatchedAndOneNotConditionColumns.Clear();
			Context.UpdateMatchedAndOneNotConditionColumns.AddRange(Context.SizedColumns.Where(ColumnMatchCache.AttributePredicates.IsCoalesceDestinationOnUpdateColumn));

			foreach (var name in list)
			{
				var filter = new KeyPredicateD { Key = name };
				foreach (var columnMapping in Context.SizedColumns.Where(filter.MatchesKey))
				{
					Context.UpdateMatchedAndOneNotConditionColumns.Remove(columnMapping);
				}
			}
		}

		/// <summary>
		/// Sets IgnoreOnUpdate on every sized column matched by a path from
		/// IgnoreOnUpdateExpressionValue. Nothing is cleared first, unlike the Rebuild methods, and
		/// the flag is only ever set to true. A column flagged by an earlier call therefore stays
		/// flagged even if the expression no longer names it.
		/// </summary>
		private void FlagIgnoreOnUpdateColumns()
		{
			foreach (var name in LambdaExpressionExtensions.GetMemberPaths(IgnoreOnUpdateExpressionValue))
			{
				var filter = new KeyPredicateE { Key = name };
				// One path may match several sized columns, and each of them is flagged.
				foreach (var c in Context.SizedColumns.Where(filter.MatchesKey))
				{
					// Assigning through the foreach variable compiles only for a reference type.
					// The flag therefore lands on the shared mapping object, and every Context
					// list holding that object sees the change.
					c.IgnoreOnUpdate = true;
				}
			}
		}

		/// <summary>
		/// Same one-way rule as FlagIgnoreOnUpdateColumns: IgnoreOnSynchronizeInsert is set, never cleared.
		/// </summary>
		private void FlagIgnoreOnSynchronizeInsertColumns()
		{
			foreach (var name in LambdaExpressionExtensions.GetMemberPaths(IgnoreOnSynchronizeInsertExpressionValue))
			{
				var filter = new KeyPredicateF { Key = name };
				foreach (var c in Context.SizedColumns.Where(filter.MatchesKey))
				{
					c.IgnoreOnSynchronizeInsert = true;
				}
			}
		}

		/// <summary>
		/// Same one-way rule as FlagIgnoreOnUpdateColumns: IgnoreOnSynchronizeUpdate is set, never cleared.
		/// </summary>
		private void FlagIgnoreOnSynchronizeUpdateColumns()
		{
			foreach (var name in LambdaExpressionExtensions.GetMemberPaths(IgnoreOnSynchronizeUpdateExpressionValue))
			{
				var filter = new KeyPredicateG { Key = name };
				foreach (var c in Context.SizedColumns.Where(filter.MatchesKey))
				{
					c.IgnoreOnSynchronizeUpdate = true;
				}
			}
		}

		/// <summary>
		/// Same one-way rule as FlagIgnoreOnUpdateColumns: CoalesceDestinationOnMergeUpdate is set, never cleared.
		/// </summary>
		private void FlagCoalesceDestinationOnMergeUpdateColumns()
		{
			foreach (var name in LambdaExpressionExtensions.GetMemberPaths(CoalesceDestinationOnMergeUpdateExpressionValue))
			{
				var filter = new KeyPredicateH { Key = name };
				// As in the other Flag methods, a path that matches no sized column changes
				// nothing.
				foreach (var c in Context.SizedColumns.Where(filter.MatchesKey))
				{
					c.CoalesceDestinationOnMergeUpdate = true;
				}
			}
		}

		/// <summary>
		/// Same one-way rule as FlagIgnoreOnUpdateColumns: CoalesceOnMergeUpdate is set, never cleared.
		/// </summary>
		private void FlagCoalesceOnMergeUpdateColumns()
		{
			foreach (var name in LambdaExpressionExtensions.GetMemberPaths(CoalesceOnMergeUpdateExpressionValue))
			{
				var filter = new KeyPredicateI { Key = name };
				foreach (var c in Context.SizedColumns.Where(filter.MatchesKey))
				{
					c.CoalesceOnMergeUpdate = true;
				}
			}
		}

		/// <summary>
		/// Same clear, refill and subtract steps as RebuildDeleteMatchedAndConditionColumns, for the MergeMatchedAndConditionColumns list. No Add
		/// method in this class extends this group.
		/// </summary>
		private void RebuildMergeMatchedAndConditionColumns()
		{
			var list = LambdaExpressionExtensions.GetMemberPaths(IgnoreOnMergeMatchedAndConditionExpressionValue);
			Context.MergeMatchedAndConditionColumns.Clear();
			// This list is seeded by IsTimestampColumn, while the other Rebuild methods use
			// coalesce- or key-based predicates.
			Context.MergeMatchedAndConditionColumns.AddRange(Context.SizedColumns.Where(ColumnMatchCache.AttributePredicates.IsTimestampColumn));

			foreach (var name in list)
			{
				var filter = new KeyPredicateJ { Key = name };
				foreach (var columnMapping in Context.SizedColumns.Where(filter.MatchesKey))
				{
					Context.MergeMatchedAndConditionColumns.Remove(columnMapping);
				}
			}
		}

		/// <summary>
		/// Same steps as RebuildDeleteMatchedAndConditionColumns for the MergeMatchedAndOneNotConditionColumns list; AddMergeMatchedAndOneNotConditionColumns must run after this.
		/// </summary>
		private void RebuildMergeMatchedAndOneNotConditionColumns()
		{
			var list = LambdaExpressionExtensions.GetMemberPaths(IgnoreOnMergeMatchedAndOneNotConditionExpressionValue);
			Context.MergeMatchedAndOneNotConditionColumns.Clear();
			Context.MergeMatchedAndOneNotConditionColumns.AddRange(Context.SizedColumns.Where(ColumnMatchCache.AttributePredicates.IsCoalesceOnMergeUpdateColumn));

			foreach (var name in list)
			{
				var filter = new KeyPredicateK { Key = name };
				foreach (var columnMapping in Context.SizedColumns.Where(filter.MatchesKey))
				{
					Context.MergeMatchedAndOneNotConditionColumns.Remove(columnMapping);
				}
			}
		}

		/// <summary>
		/// Same steps as RebuildDeleteMatchedAndConditionColumns for the SynchronizeMatchedAndConditionColumns list; AddSynchronizeMatchedAndConditionColumns must run after this.
		/// </summary>
		private void RebuildSynchronizeMatchedAndConditionColumns()
		{
			var list = LambdaExpressionExtensions.GetMemberPaths(IgnoreOnSynchronizeMatchedAndConditionExpressionValue);
			Context.SynchronizeMatchedAndConditionColumns.Clear();
			// Seeded by IsNonKeyColumn. With no ignore paths and nothing added afterwards, the
			// list holds exactly the sized columns that predicate accepts.
			Context.SynchronizeMatchedAndConditionColumns.AddRange(Context.SizedColumns.Where(ColumnMatchCache.AttributePredicates.IsNonKeyColumn));

			foreach (var name in list)
			{
				var filter = new KeyPredicateL { Key = name };
				foreach (var columnMapping in Context.SizedColumns.Where(filter.MatchesKey))
				{
					Context.SynchronizeMatchedAndConditionColumns.Remove(columnMapping);
				}
			}
		}

		/// <summary>
		/// Appends every sized column matched by a path from
		/// DeleteMatchedAndConditionExpressionValue to the list that
		/// RebuildDeleteMatchedAndConditionColumns built. Continuing the Rebuild example, a path
		/// "Id" turns {Name} into {Name, Id}. If this runs before that Rebuild, its additions are
		/// lost to the Clear.
		/// </summary>
		private void AddDeleteMatchedAndConditionColumns()
		{
			foreach (var name in LambdaExpressionExtensions.GetMemberPaths(DeleteMatchedAndConditionExpressionValue))
			{
				var filter = new KeyPredicateM { Key = name };
				foreach (var columnMapping in Context.SizedColumns.Where(filter.MatchesKey))
				{
					// Add is called without a presence check, so whether a column already in the
					// list gets a second entry depends on the list type. Since additions follow
					// the subtraction, a column named both here and in the ignore expression ends
					// up in the list.
					Context.DeleteMatchedAndConditionColumns.Add(columnMapping);
				}
			}
		}

		/// <summary>
		/// Extends UpdateMatchedAndConditionColumns after RebuildUpdateMatchedAndConditionColumns
		/// has seeded and trimmed it. If the order is reversed, these columns are cleared away.
		/// </summary>
		private void AddUpdateMatchedAndConditionColumns()
		{
			foreach (var name in LambdaExpressionExtensions.GetMemberPaths(UpdateMatchedAndConditionExpressionValue))
			{
				var filter = new KeyPredicateN { Key = name };
				foreach (var columnMapping in Context.SizedColumns.Where(filter.MatchesKey))
				{
					// No duplicate check is made here either, so paths that resolve to the same
					// column may each add it.
					Context.UpdateMatchedAndConditionColumns.Add(columnMapping);
				}
			}
		}

		/// <summary>
		/// Extends DeleteMatchedAndOneNotConditionColumns with the columns named by
		/// DeleteMatchedAndOneNotConditionExpressionValue. It must follow
		/// RebuildDeleteMatchedAndOneNotConditionColumns.
		/// </summary>
		private void AddDeleteMatchedAndOneNotConditionColumns()
		{
			foreach (var name in LambdaExpressionExtensions.GetMemberPaths(DeleteMatchedAndOneNotConditionExpressionValue))
			{
				var filter = new KeyPredicateO { Key = name };
				foreach (var columnMapping in Context.SizedColumns.Where(filter.MatchesKey))
				{
					Context.DeleteMatchedAndOneNotConditionColumns.Add(columnMapping);
				}
			}
		}

		/// <summary>
		/// Extends UpdateMatchedAndOneNotConditionColumns with the columns named by
		/// UpdateMatchedAndOneNotConditionExpressionValue. It must follow
		/// RebuildUpdateMatchedAndOneNotConditionColumns, which clears the list.
		/// </summary>
		private void AddUpdateMatchedAndOneNotConditionColumns()
		{
			foreach (var name in LambdaExpressionExtensions.GetMemberPaths(UpdateMatchedAndOneNotConditionExpressionValue))
			{
				var filter = new KeyPredicateP { Key = name };
				foreach (var columnMapping in Context.SizedColumns.Where(filter.MatchesKey))
				{
					Context.UpdateMatchedAndOneNotConditionColumns.Add(columnMapping);
				}
			}
		}

		/// <summary>
		/// Adds the columns named by SynchronizeMatchedAndConditionExpressionValue on top of the
		/// IsNonKeyColumn seed. A path that matches no sized column adds nothing.
		/// </summary>
		private void AddSynchronizeMatchedAndConditionColumns()
		{
			foreach (var name in LambdaExpressionExtensions.GetMemberPaths(SynchronizeMatchedAndConditionExpressionValue))
			{
				var filter = new KeyPredicateQ { Key = name };
				foreach (var columnMapping in Context.SizedColumns.Where(filter.MatchesKey))
				{
					Context.SynchronizeMatchedAndConditionColumns.Add(columnMapping);
				}
			}
		}

		/// <summary>
		/// Same steps as RebuildDeleteMatchedAndConditionColumns for the SynchronizeMatchedAndOneNotConditionColumns list; AddSynchronizeMatchedAndOneNotConditionColumns must run after this.
		/// </summary>
		private void RebuildSynchronizeMatchedAndOneNotConditionColumns()
		{
			var list = LambdaExpressionExtensions.GetMemberPaths(IgnoreOnSynchronizeMatchedAndOneNotConditionExpressionValue);
			Context.SynchronizeMatchedAndOneNotConditionColumns.Clear();
			// The seed uses IsCoalesceDestinationOnMergeUpdateColumn, so this list starts from the
			// same predicate picks as a merge-update coalesce group, not a synchronize-specific
			// one.
			Context.SynchronizeMatchedAndOneNotConditionColumns.AddRange(Context.SizedColumns.Where(ColumnMatchCache.AttributePredicates.IsCoalesceDestinationOnMergeUpdateColumn));

			foreach (var name in list)
			{
				var filter = new KeyPredicateR { Key = name };
				foreach (var columnMapping in Context.SizedColumns.Where(filter.MatchesKey))
				{
					Context.SynchronizeMatchedAndOneNotConditionColumns.Remove(columnMapping);
				}
			}
		}

		/// <summary>
		/// Extends SynchronizeMatchedAndOneNotConditionColumns after
		/// RebuildSynchronizeMatchedAndOneNotConditionColumns. Columns named here are kept even if
		/// an ignore path also names them, because they are added after the subtraction.
		/// </summary>
		private void AddSynchronizeMatchedAndOneNotConditionColumns()
		{
			foreach (var name in LambdaExpressionExtensions.GetMemberPaths(SynchronizeMatchedAndOneNotConditionExpressionValue))
			{
				var filter = new KeyPredicateS { Key = name };
				foreach (var columnMapping in Context.SizedColumns.Where(filter.MatchesKey))
				{
					Context.SynchronizeMatchedAndOneNotConditionColumns.Add(columnMapping);
				}
			}
		}

		/// <summary>
		/// Extends MergeMatchedAndOneNotConditionColumns, seeded by IsCoalesceOnMergeUpdateColumn,
		/// with the columns named by MergeMatchedAndOneNotConditionExpressionValue. It must run
		/// after RebuildMergeMatchedAndOneNotConditionColumns.
		/// </summary>
		private void AddMergeMatchedAndOneNotConditionColumns()
		{
			foreach (var name in LambdaExpressionExtensions.GetMemberPaths(MergeMatchedAndOneNotConditionExpressionValue))
			{
				var filter = new KeyPredicateT { Key = name };
				foreach (var columnMapping in Context.SizedColumns.Where(filter.MatchesKey))
				{
					// Columns are added in SizedColumns order for each path, and the paths are
					// taken in the order GetMemberPaths returns them.
					Context.MergeMatchedAndOneNotConditionColumns.Add(columnMapping);
				}
			}
		}
	}
}
