/*
 * Prepares per-action column choices on the shared Context before bulk merge, synchronize, update
 * and delete work runs. Three patterns recur. Mark methods flag each column of Context.AllColumns
 * whose mapping name is in an ignore list. Resolve methods treat a name list as a whitelist: they
 * check every name and flag all other columns as ignored. Build methods refill a Context list with
 * all non-key columns, then remove the ignored names. This code only ever sets the flags to true,
 * so Mark and Resolve calls add to earlier flags rather than replace them.
 */
#pragma warning disable 1591

using System;
using System.Collections.Generic;
using System.Linq;

namespace GarbeNia
{
	public partial class BulkOperation
	{
		/// <summary>
		/// Names are compared with string ==, which is ordinal and case-sensitive. A name that
		/// matches no column is skipped without error, and if several columns share a mapping name,
		/// all of them are flagged.
		/// </summary>
		private void MarkIgnoredOnMergeInsert()
		{
			foreach (var ignoreName in IgnoreOnMergeInsertNames)
			{
				foreach (var prop in Context.AllColumns.Where(x => ignoreName == x.GetMappingName()))
				{
					prop.IgnoreOnMergeInsert = true;
				}
			}
		}

		/// <summary>
		/// Starts from every non-key column and subtracts the ignored names. With columns Id (key),
		/// Name and Price and the ignore list ["Price"], the result is [Name]. Clearing first keeps
		/// repeated calls from piling up duplicates. An ignored name that matches only a key column
		/// removes nothing, since List.Remove on a missing item just returns false.
		/// </summary>
		private void BuildDeleteMatchedConditionColumns()
		{
			var ignoreConditionNames = IgnoreOnDeleteMatchedAndConditionNames;
			Context.DeleteMatchedAndConditionAllProperties.Clear();
			Context.DeleteMatchedAndConditionAllProperties.AddRange(Context.AllColumns.Where(x => !x.IsPrimaryKey));

			foreach (var ignoreName in ignoreConditionNames)
			{
				foreach (var prop in Context.AllColumns.Where(x => ignoreName == x.GetMappingName()))
				{
					Context.DeleteMatchedAndConditionAllProperties.Remove(prop);
				}
			}
		}

		/// <summary>
		/// Same subtraction for the merge matched-and-condition list. The Clear also discards
		/// anything CollectMergeMatchedConditionColumns appended before this runs.
		/// </summary>
		private void BuildMergeMatchedConditionColumns()
		{
			var ignoreConditionNames = IgnoreOnMergeMatchedAndConditionNames;
			Context.MergeMatchedAndConditionAllProperties.Clear();
			Context.MergeMatchedAndConditionAllProperties.AddRange(Context.AllColumns.Where(x => !x.IsPrimaryKey));

			foreach (var ignoreName in ignoreConditionNames)
			{
				foreach (var prop in Context.AllColumns.Where(x => ignoreName == x.GetMappingName()))
				{
					Context.MergeMatchedAndConditionAllProperties.Remove(prop);
				}
			}
		}

		/// <summary>
		/// Same non-key-minus-ignored rule, written to the delete matched one-not list.
		/// </summary>
		private void BuildDeleteMatchedOneNotColumns()
		{
			var ignoreConditionNames = IgnoreOnDeleteMatchedAndOneNotConditionNames;
			Context.DeleteMatchedAndOneNotConditionAllProperties.Clear();
			Context.DeleteMatchedAndOneNotConditionAllProperties.AddRange(Context.AllColumns.Where(x => !x.IsPrimaryKey));

			foreach (var ignoreName in ignoreConditionNames)
			{
				foreach (var prop in Context.AllColumns.Where(x => ignoreName == x.GetMappingName()))
				{
					Context.DeleteMatchedAndOneNotConditionAllProperties.Remove(prop);
				}
			}
		}

		/// <summary>
		/// Same rule for the merge matched one-not list.
		/// </summary>
		private void BuildMergeMatchedOneNotColumns()
		{
			var ignoreConditionNames = IgnoreOnMergeMatchedAndOneNotConditionNames;
			Context.MergeMatchedAndOneNotConditionAllProperties.Clear();
			Context.MergeMatchedAndOneNotConditionAllProperties.AddRange(Context.AllColumns.Where(x => !x.IsPrimaryKey));

			foreach (var ignoreName in ignoreConditionNames)
			{
				foreach (var prop in Context.AllColumns.Where(x => ignoreName == x.GetMappingName()))
				{
					Context.MergeMatchedAndOneNotConditionAllProperties.Remove(prop);
				}
			}
		}

		/// <summary>
		/// Inverts OnMergeInsertInputNames: only the named columns stay available for merge insert,
		/// and every other column is flagged. Columns Id, Name, Price with inputs ["Name"] leave Id
		/// and Price flagged. An empty input list collects nothing, so every column gets flagged.
		/// </summary>
		private void ResolveOnMergeInsertInputs()
		{
			var specifiedProperties1 = new List<ColumnMapping2>();

			foreach (var propertyName in OnMergeInsertInputNames)
			{
				var specifiedProperties = Context.AllColumns.Where(x => x.GetMappingName() == propertyName).ToList();
				// The insertable lookup only decides whether the name is valid. The columns kept
				// come from AllColumns, so every column with that name is kept once the name
				// passes.
				var specifiedProperty = GetInsertableColumns().FirstOrDefault(x => x.GetMappingName() == propertyName);

				// The not-found check runs first, so a name absent from AllColumns reports "not
				// found" rather than "invalid".
				if (specifiedProperties.Count == 0)
				{
					throw new Exception($"Oops! a column `{propertyName}` has been specified but was not found for the option 'OnMergeInsertInputNames'.");
				}

				if (specifiedProperty == null)
				{
					throw new Exception($"Oops! a column `{propertyName}` has been specified but was invalid  for the option 'OnMergeInsertInputNames'.");
				}

				// A name listed twice adds its columns twice; this only affects the Contains test
				// below, not the outcome.
				foreach (var property in specifiedProperties)
				{
					specifiedProperties1.Add(property);
				}
			}

			// Columns that were collected keep their current flag. A flag set earlier by
			// MarkIgnoredOnMergeInsert therefore survives even when the column is whitelisted.
			foreach (var prop in Context.AllColumns.Where(x => !specifiedProperties1.Contains(x)))
			{
				prop.IgnoreOnMergeInsert = true;
			}
		}

		/// <summary>
		/// Update counterpart of the whitelist rule for synchronize, validated against
		/// GetUpdatableColumns and setting IgnoreOnSynchronizeUpdate on every column not named.
		/// </summary>
		private void ResolveOnSynchronizeUpdateInputs()
		{
			var specifiedProperties1 = new List<ColumnMapping2>();

			foreach (var propertyName in OnSynchronizeUpdateInputNames)
			{
				var specifiedProperties = Context.AllColumns.Where(x => x.GetMappingName() == propertyName).ToList();
				var specifiedProperty = GetUpdatableColumns().FirstOrDefault(x => x.GetMappingName() == propertyName);

				if (specifiedProperties.Count == 0)
				{
					throw new Exception($"Oops! a column `{propertyName}` has been specified but was not found for the option 'OnSynchronizeUpdateInputNames'.");
				}

				if (specifiedProperty == null)
				{
					throw new Exception($"Oops! a column `{propertyName}` has been specified but was invalid  for the option 'OnSynchronizeUpdateInputNames'.");
				}

				foreach (var property in specifiedProperties)
				{
					specifiedProperties1.Add(property);
				}
			}

			foreach (var prop in Context.AllColumns.Where(x => !specifiedProperties1.Contains(x)))
			{
				prop.IgnoreOnSynchronizeUpdate = true;
			}
		}

		/// <summary>
		/// Synchronize insert whitelist, validated against GetInsertableColumns; unnamed columns
		/// get IgnoreOnSynchronizeInsert.
		/// </summary>
		private void ResolveOnSynchronizeInsertInputs()
		{
			var specifiedProperties1 = new List<ColumnMapping2>();

			foreach (var propertyName in OnSynchronizeInsertInputNames)
			{
				var specifiedProperties = Context.AllColumns.Where(x => x.GetMappingName() == propertyName).ToList();
				var specifiedProperty = GetInsertableColumns().FirstOrDefault(x => x.GetMappingName() == propertyName);

				if (specifiedProperties.Count == 0)
				{
					throw new Exception($"Oops! a column `{propertyName}` has been specified but was not found for the option 'OnSynchronizeInsertInputNames'.");
				}

				if (specifiedProperty == null)
				{
					throw new Exception($"Oops! a column `{propertyName}` has been specified but was invalid  for the option 'OnSynchronizeInsertInputNames'.");
				}

				foreach (var property in specifiedProperties)
				{
					specifiedProperties1.Add(property);
				}
			}

			foreach (var prop in Context.AllColumns.Where(x => !specifiedProperties1.Contains(x)))
			{
				prop.IgnoreOnSynchronizeInsert = true;
			}
		}

		/// <summary>
		/// Merge update whitelist, validated against GetUpdatableColumns; unnamed columns get
		/// IgnoreOnMergeUpdate.
		/// </summary>
		private void ResolveOnMergeUpdateInputs()
		{
			var specifiedProperties1 = new List<ColumnMapping2>();

			foreach (var propertyName in OnMergeUpdateInputNames)
			{
				var specifiedProperties = Context.AllColumns.Where(x => x.GetMappingName() == propertyName).ToList();
				var specifiedProperty = GetUpdatableColumns().FirstOrDefault(x => x.GetMappingName() == propertyName);

				if (specifiedProperties.Count == 0)
				{
					throw new Exception($"Oops! a column `{propertyName}` has been specified but was not found for the option 'OnMergeUpdateInputNames'.");
				}

				if (specifiedProperty == null)
				{
					throw new Exception($"Oops! a column `{propertyName}` has been specified but was invalid  for the option 'OnMergeUpdateInputNames'.");
				}

				foreach (var property in specifiedProperties)
				{
					specifiedProperties1.Add(property);
				}
			}

			foreach (var prop in Context.AllColumns.Where(x => !specifiedProperties1.Contains(x)))
			{
				prop.IgnoreOnMergeUpdate = true;
			}
		}

		/// <summary>
		/// Blacklist counterpart for merge update. It can run alongside ResolveOnMergeUpdateInputs,
		/// since both only set the flag.
		/// </summary>
		private void MarkIgnoredOnMergeUpdate()
		{
			foreach (var ignoreName in IgnoreOnMergeUpdateNames)
			{
				foreach (var prop in Context.AllColumns.Where(x => ignoreName == x.GetMappingName()))
				{
					prop.IgnoreOnMergeUpdate = true;
				}
			}
		}

		/// <summary>
		/// Blacklist for synchronize insert, matched by mapping name with the same case-sensitive
		/// rule.
		/// </summary>
		private void MarkIgnoredOnSynchronizeInsert()
		{
			foreach (var ignoreName in IgnoreOnSynchronizeInsertNames)
			{
				foreach (var prop in Context.AllColumns.Where(x => ignoreName == x.GetMappingName()))
				{
					prop.IgnoreOnSynchronizeInsert = true;
				}
			}
		}

		/// <summary>
		/// Rebuilds the synchronize matched-and-condition list from non-key columns minus
		/// IgnoreOnSynchronizeMatchedAndConditionNames.
		/// </summary>
		private void BuildSynchronizeMatchedConditionColumns()
		{
			var ignoreConditionNames = IgnoreOnSynchronizeMatchedAndConditionNames;
			Context.SynchronizeMatchedAndConditionAllProperties.Clear();
			Context.SynchronizeMatchedAndConditionAllProperties.AddRange(Context.AllColumns.Where(x => !x.IsPrimaryKey));

			foreach (var ignoreName in ignoreConditionNames)
			{
				foreach (var prop in Context.AllColumns.Where(x => ignoreName == x.GetMappingName()))
				{
					Context.SynchronizeMatchedAndConditionAllProperties.Remove(prop);
				}
			}
		}

		/// <summary>
		/// Rebuilds the synchronize matched one-not list the same way.
		/// </summary>
		private void BuildSynchronizeMatchedOneNotColumns()
		{
			var ignoreConditionNames = IgnoreOnSynchronizeMatchedAndOneNotConditionNames;
			Context.SynchronizeMatchedAndOneNotConditionAllProperties.Clear();
			Context.SynchronizeMatchedAndOneNotConditionAllProperties.AddRange(Context.AllColumns.Where(x => !x.IsPrimaryKey));

			foreach (var ignoreName in ignoreConditionNames)
			{
				foreach (var prop in Context.AllColumns.Where(x => ignoreName == x.GetMappingName()))
				{
					Context.SynchronizeMatchedAndOneNotConditionAllProperties.Remove(prop);
				}
			}
		}

		/// <summary>
		/// Blacklist for synchronize update; names with no matching column are skipped.
		/// </summary>
		private void MarkIgnoredOnSynchronizeUpdate()
		{
			foreach (var ignoreName in IgnoreOnSynchronizeUpdateNames)
			{
				foreach (var prop in Context.AllColumns.Where(x => ignoreName == x.GetMappingName()))
				{
					prop.IgnoreOnSynchronizeUpdate = true;
				}
			}
		}

		/// <summary>
		/// Blacklist for plain update, setting IgnoreOnUpdate on each matching column.
		/// </summary>
		private void MarkIgnoredOnUpdate()
		{
			foreach (var ignoreName in IgnoreOnUpdateNames)
			{
				foreach (var prop in Context.AllColumns.Where(x => ignoreName == x.GetMappingName()))
				{
					prop.IgnoreOnUpdate = true;
				}
			}
		}

		/// <summary>
		/// Rebuilds the update matched-and-condition list from non-key columns minus the ignored
		/// names.
		/// </summary>
		private void BuildUpdateMatchedConditionColumns()
		{
			var ignoreConditionNames = IgnoreOnUpdateMatchedAndConditionNames;
			Context.UpdateMatchedAndConditionAllProperties.Clear();
			Context.UpdateMatchedAndConditionAllProperties.AddRange(Context.AllColumns.Where(x => !x.IsPrimaryKey));

			foreach (var ignoreName in ignoreConditionNames)
			{
				foreach (var prop in Context.AllColumns.Where(x => ignoreName == x.GetMappingName()))
				{
					Context.UpdateMatchedAndConditionAllProperties.Remove(prop);
				}
			}
		}

		/// <summary>
		/// Rebuilds the update matched one-not list the same way.
		/// </summary>
		private void BuildUpdateMatchedOneNotColumns()
		{
			var ignoreConditionNames = IgnoreOnUpdateMatchedAndOneNotConditionNames;
			Context.UpdateMatchedAndOneNotConditionAllProperties.Clear();
			Context.UpdateMatchedAndOneNotConditionAllProperties.AddRange(Context.AllColumns.Where(x => !x.IsPrimaryKey));

			foreach (var ignoreName in ignoreConditionNames)
			{
				foreach (var prop in Context.AllColumns.Where(x => ignoreName == x.GetMappingName()))
				{
					Context.UpdateMatchedAndOneNotConditionAllProperties.Remove(prop);
				}
			}
		}

		/// <summary>
		/// Appends to the list that BuildMergeMatchedConditionColumns clears, so a Build run after
		/// this erases these additions. Nothing is cleared or de-duplicated here, and key columns
		/// are not excluded. A named column already placed there by Build appears twice.
		/// </summary>
		private void CollectMergeMatchedConditionColumns()
		{
			foreach (var conditionName in MergeMatchedAndConditionNames)
			{
				foreach (var prop in Context.AllColumns.Where(x => conditionName == x.GetMappingName()))
				{
					Context.MergeMatchedAndConditionAllProperties.Add(prop);
				}
			}
		}
	}
}
