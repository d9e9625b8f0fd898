/*
 * Turns lists of column names taken from the operation's options into per-cell settings on
 * Context.Cells. The Flag methods set a boolean on each cell whose SourceName (or DestinationName,
 * for the destination coalesce options) equals a listed name. The Collect methods append matching
 * cells to Context.Aggregates or Context.Partitions. The Build methods refill Aggregates, Joins,
 * Partitions or Filters from a base set minus the named cells. The Prepare methods treat a list as
 * an allow-list and mark every other cell as ignored. The Has methods let callers skip an option
 * whose list is null or empty, since the other methods enumerate their lists without a null check.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace GarbeNia
{
	public partial class BulkOperation : IDisposable
	{
		/// <summary>
		/// Null and empty both count as "option not set"; only a list with at least one name
		/// returns true.
		/// </summary>
		private bool HasIgnoreOnDeleteMatchedAndConditionNames()
		{
			return IgnoreOnDeleteMatchedAndConditionNames != null && IgnoreOnDeleteMatchedAndConditionNames.Count > 0;
		}

		private bool HasIgnoreOnDeleteMatchedAndOneNotConditionNames()
		{
			return IgnoreOnDeleteMatchedAndOneNotConditionNames != null && IgnoreOnDeleteMatchedAndOneNotConditionNames.Count > 0;
		}

		/// <summary>
		/// Matches on DestinationName rather than SourceName. A name matching no cell is skipped
		/// silently, and a name matching several cells flags each of them.
		/// </summary>
		private void FlagSynchronizeUpdateCoalesceDestinationColumns()
		{
			foreach (var name in CoalesceDestinationOnSynchronizeUpdateNames)
			{
				foreach (var item in Context.Cells.Where(c => c.DestinationName == name))
				{
					item.IsCoalesceDestinationOnSynchronizeUpdate = true;
				}
			}
		}

		/// <summary>
		/// Same null-or-empty test as the other Has methods; callers can use it to decide whether
		/// PrepareOnMergeInsertInputs should run.
		/// </summary>
		private bool HasOnMergeInsertInputNames()
		{
			return OnMergeInsertInputNames != null && OnMergeInsertInputNames.Count > 0;
		}

		private bool HasOnSynchronizeUpdateInputNames()
		{
			return OnSynchronizeUpdateInputNames != null && OnSynchronizeUpdateInputNames.Count > 0;
		}

		private bool HasOnSynchronizeInsertInputNames()
		{
			return OnSynchronizeInsertInputNames != null && OnSynchronizeInsertInputNames.Count > 0;
		}

		private bool HasOnMergeUpdateInputNames()
		{
			return OnMergeUpdateInputNames != null && OnMergeUpdateInputNames.Count > 0;
		}

		/// <summary>
		/// Matches on DestinationName; flags are only ever set to true here, never cleared.
		/// </summary>
		private void FlagMergeUpdateCoalesceDestinationColumns()
		{
			foreach (var name in CoalesceDestinationOnMergeUpdateNames)
			{
				foreach (var item in Context.Cells.Where(c => c.DestinationName == name))
				{
					item.IsCoalesceDestinationOnMergeUpdate = true;
				}
			}
		}

		/// <summary>
		/// Flags only the cells whose DestinationName matches; a null name list throws when
		/// enumerated.
		/// </summary>
		private void FlagUpdateCoalesceDestinationColumns()
		{
			foreach (var name in CoalesceDestinationOnUpdateNames)
			{
				foreach (var item in Context.Cells.Where(c => c.DestinationName == name))
				{
					item.IsCoalesceDestinationOnUpdate = true;
				}
			}
		}

		/// <summary>
		/// Unlike the destination variant, this matches on SourceName.
		/// </summary>
		private void FlagSynchronizeUpdateCoalesceColumns()
		{
			foreach (var name in CoalesceOnSynchronizeUpdateNames)
			{
				foreach (var item in Context.Cells.Where(c => c.SourceName == name))
				{
					item.IsCoalesceOnSynchronizeUpdate = true;
				}
			}
		}

		private void FlagMergeUpdateCoalesceColumns()
		{
			foreach (var name in CoalesceOnMergeUpdateNames)
			{
				foreach (var item in Context.Cells.Where(c => c.SourceName == name))
				{
					item.IsCoalesceOnMergeUpdate = true;
				}
			}
		}

		/// <summary>
		/// Sets IsCoalesceOnUpdate on every cell whose SourceName matches; unmatched names are
		/// ignored.
		/// </summary>
		private void FlagUpdateCoalesceColumns()
		{
			foreach (var name in CoalesceOnUpdateNames)
			{
				foreach (var columnMapping in Context.Cells.Where(c => c.SourceName == name))
				{
					columnMapping.IsCoalesceOnUpdate = true;
				}
			}
		}

		/// <summary>
		/// Appends without clearing or removing duplicates, so a name listed twice adds its cells
		/// twice and earlier contents of Aggregates stay.
		/// </summary>
		private void CollectDeleteMatchedColumns()
		{
			foreach (var name in DeleteMatchedAndConditionNames)
			{
				foreach (var item in Context.Cells.Where(c => c.SourceName == name))
				{
					Context.Aggregates.Add(item);
				}
			}
		}

		/// <summary>
		/// Same append-only behaviour as CollectDeleteMatchedColumns, but into Partitions.
		/// </summary>
		private void CollectDeleteMatchedOneNotColumns()
		{
			foreach (var name in DeleteMatchedAndOneNotConditionNames)
			{
				foreach (var item in Context.Cells.Where(c => c.SourceName == name))
				{
					Context.Partitions.Add(item);
				}
			}
		}

		/// <summary>
		/// Only removes cells from Parameters; it does not fill it, so Parameters must already hold
		/// the cells before this runs.
		/// </summary>
		private void ExcludeIgnoredOutputColumns()
		{
			foreach (var name in IgnoreColumnOutputNames)
			{
				foreach (var item in Context.Cells.Where(c => c.SourceName == name))
				{
					Context.Parameters.Remove(item);
				}
			}
		}

		/// <summary>
		/// Marks matching cells so later insert handling can leave them out; the flag is never
		/// reset here.
		/// </summary>
		private void FlagIgnoreOnInsertColumns()
		{
			foreach (var name in IgnoreOnInsertNames)
			{
				foreach (var item in Context.Cells.Where(p => p.SourceName == name))
				{
					item.IgnoreOnInsert = true;
				}
			}
		}

		private void FlagIgnoreOnMergeInsertColumns()
		{
			foreach (var name in IgnoreOnMergeInsertNames)
			{
				foreach (var item in Context.Cells.Where(p => p.SourceName == name))
				{
					item.IgnoreOnMergeInsert = true;
				}
			}
		}


		/// <summary>
		/// Result is all input cells minus the named ones. Example: input cells A, B, C with names
		/// [B] leaves Aggregates as [A, C].
		/// </summary>
		private void BuildIgnoreOnDeleteMatchedColumns()
		{
			var names = IgnoreOnDeleteMatchedAndConditionNames;
			// Clearing first replaces whatever was there, including cells added by
			// CollectDeleteMatchedColumns.
			Context.Aggregates.Clear();
			Context.Aggregates.AddRange(Context.Cells.Where(c => c.IsInput));
			foreach (var name in names)
			{
				foreach (var item in Context.Cells.Where(c => c.SourceName == name))
				{
					Context.Aggregates.Remove(item);
				}
			}
		}

		/// <summary>
		/// The base set is cells with IsOutput false, not IsInput, so a cell that is neither input
		/// nor output is included.
		/// </summary>
		private void BuildIgnoreOnMergeMatchedColumns()
		{
			var names = IgnoreOnMergeMatchedAndConditionNames;
			Context.Joins.Clear();
			Context.Joins.AddRange(Context.Cells.Where(c => c.IsOutput == false));
			foreach (var name in names)
			{
				foreach (var item in Context.Cells.Where(c => c.SourceName == name))
				{
					Context.Joins.Remove(item);
				}
			}
		}

		/// <summary>
		/// Mirrors BuildIgnoreOnDeleteMatchedColumns but fills Partitions; a name with no matching
		/// cell removes nothing.
		/// </summary>
		private void BuildIgnoreOnDeleteMatchedOneNotColumns()
		{
			var names = IgnoreOnDeleteMatchedAndOneNotConditionNames;
			Context.Partitions.Clear();
			Context.Partitions.AddRange(Context.Cells.Where(c => c.IsInput));
			foreach (var name in names)
			{
				foreach (var item in Context.Cells.Where(c => c.SourceName == name))
				{
					Context.Partitions.Remove(item);
				}
			}
		}

		/// <summary>
		/// Same non-output base set as BuildIgnoreOnMergeMatchedColumns, written into Filters.
		/// </summary>
		private void BuildIgnoreOnMergeMatchedOneNotColumns()
		{
			var names = IgnoreOnMergeMatchedAndOneNotConditionNames;
			Context.Filters.Clear();
			Context.Filters.AddRange(Context.Cells.Where(c => c.IsOutput == false));
			foreach (var name in names)
			{
				foreach (var item in Context.Cells.Where(c => c.SourceName == name))
				{
					Context.Filters.Remove(item);
				}
			}
		}

		/// <summary>
		/// Each listed name must exist in Context.Cells and among GetWritableColumns, or an
		/// exception naming the column is thrown. Every unlisted cell then gets
		/// IgnoreOnMergeInsert. Example: cells A, B, C with names [A] flags B and C; A keeps
		/// whatever flag it already had.
		/// </summary>
		private void PrepareOnMergeInsertInputs()
		{
			var names = OnMergeInsertInputNames;
			var columns = new List<ColumnMapping2>();
			foreach (var name in names)
			{
				var cols = Context.Cells.Where(c => c.SourceName == name).ToList();
				var colIdentity = GetWritableColumns().FirstOrDefault(c => c.SourceName == name);
				// Existence is checked before validity, so a missing column reports "not found"
				// rather than "invalid".
				if (cols.Count == 0)
				{
					throw new Exception("Oops! a column `" + name + "` has been specified but was not found for the option 'OnMergeInsertInputNames'.");
				}
				if (colIdentity == null)
				{
					throw new Exception("Oops! a column `" + name + "` has been specified but was invalid  for the option 'OnMergeInsertInputNames'.");
				}
				foreach (var column in cols)
				{
					columns.Add(column);
				}
			}
			// Runs only after all names pass validation, so a thrown exception leaves no cell
			// flagged by this method.
			foreach (var column in Context.Cells.Where(c => columns.Contains(c) == false))
			{
				column.IgnoreOnMergeInsert = true;
			}
		}

		/// <summary>
		/// Validates against GetReadableColumns, unlike the insert variants which use
		/// GetWritableColumns.
		/// </summary>
		private void PrepareOnSynchronizeUpdateInputs()
		{
			var names = OnSynchronizeUpdateInputNames;
			var columns = new List<ColumnMapping2>();
			foreach (var name in names)
			{
				var cols = Context.Cells.Where(c => c.SourceName == name).ToList();
				var colIdentity = GetReadableColumns().FirstOrDefault(c => c.SourceName == name);
				if (cols.Count == 0)
				{
					throw new Exception("Oops! a column `" + name + "` has been specified but was not found for the option 'OnSynchronizeUpdateInputNames'.");
				}
				if (colIdentity == null)
				{
					throw new Exception("Oops! a column `" + name + "` has been specified but was invalid  for the option 'OnSynchronizeUpdateInputNames'.");
				}
				foreach (var column in cols)
				{
					columns.Add(column);
				}
			}
			foreach (var column in Context.Cells.Where(c => columns.Contains(c) == false))
			{
				column.IgnoreOnSynchronizeUpdate = true;
			}
		}

		/// <summary>
		/// Same allow-list pattern as PrepareOnMergeInsertInputs, setting IgnoreOnSynchronizeInsert
		/// instead.
		/// </summary>
		private void PrepareOnSynchronizeInsertInputs()
		{
			var names = OnSynchronizeInsertInputNames;
			var columns = new List<ColumnMapping2>();
			foreach (var name in names)
			{
				var cols = Context.Cells.Where(c => c.SourceName == name).ToList();
				var colIdentity = GetWritableColumns().FirstOrDefault(c => c.SourceName == name);
				if (cols.Count == 0)
				{
					throw new Exception("Oops! a column `" + name + "` has been specified but was not found for the option 'OnSynchronizeInsertInputNames'.");
				}
				if (colIdentity == null)
				{
					throw new Exception("Oops! a column `" + name + "` has been specified but was invalid  for the option 'OnSynchronizeInsertInputNames'.");
				}
				foreach (var column in cols)
				{
					columns.Add(column);
				}
			}
			foreach (var column in Context.Cells.Where(c => columns.Contains(c) == false))
			{
				column.IgnoreOnSynchronizeInsert = true;
			}
		}

		/// <summary>
		/// Readable-column validation as in PrepareOnSynchronizeUpdateInputs; unlisted cells get
		/// IgnoreOnMergeUpdate.
		/// </summary>
		private void PrepareOnMergeUpdateInputs()
		{
			var names = OnMergeUpdateInputNames;
			var columns = new List<ColumnMapping2>();
			foreach (var name in names)
			{
				var cols = Context.Cells.Where(c => c.SourceName == name).ToList();
				var colIdentity = GetReadableColumns().FirstOrDefault(c => c.SourceName == name);
				if (cols.Count == 0)
				{
					throw new Exception("Oops! a column `" + name + "` has been specified but was not found for the option 'OnMergeUpdateInputNames'.");
				}
				if (colIdentity == null)
				{
					throw new Exception("Oops! a column `" + name + "` has been specified but was invalid  for the option 'OnMergeUpdateInputNames'.");
				}
				foreach (var column in cols)
				{
					columns.Add(column);
				}
			}
			foreach (var column in Context.Cells.Where(c => columns.Contains(c) == false))
			{
				column.IgnoreOnMergeUpdate = true;
			}
		}

		/// <summary>
		/// Sets IgnoreOnMergeUpdate by name, in addition to any flags already set by
		/// PrepareOnMergeUpdateInputs.
		/// </summary>
		private void FlagIgnoreOnMergeUpdateColumns()
		{
			foreach (var name in IgnoreOnMergeUpdateNames)
			{
				foreach (var item in Context.Cells.Where(p => p.SourceName == name))
				{
					item.IgnoreOnMergeUpdate = true;
				}
			}
		}
	}
}
