/*
 * Rebuilds Context.MergeMatchedAndConditionMappings as every mapping with UseBulkColumn set, minus
 * those whose DestinationName appears in IgnoreOnMergeMatchedAndConditionNames.
 */
using System.Collections.Generic;
using System.Linq;

namespace GarbeNia
{
	public partial class BulkOperation
	{
		private void ResetIgnoreOnMergeMatchedAndCondition()
		{
			// Clearing first keeps repeated calls from stacking new entries onto earlier contents
			// of the collection.
			Context.MergeMatchedAndConditionMappings.Clear();
			// add all by default
			Context.MergeMatchedAndConditionMappings.AddRange(Context.Mappings.Where(x => x.UseBulkColumn));

			foreach (string name in IgnoreOnMergeMatchedAndConditionNames)
			{
				foreach (ColumnMapping2 columnMapping in Context.Mappings.Where(x => x.UseBulkColumn && x.DestinationName == name))
				{
					Context.MergeMatchedAndConditionMappings.Remove(columnMapping);
				}
			}
		}
	}
}
