/*
 * Rebuilds Context.MergeMatchedAndOneNotConditionMappings as every mapping with UseBulkColumn set,
 * then removes those whose DestinationName is listed for ignoring.
 */
using System.Collections.Generic;
using System.Linq;

namespace GarbeNia
{
	public partial class BulkOperation
	{
		private void ResetIgnoreOnMergeMatchedAndOneNotCondition()
		{
			Context.MergeMatchedAndOneNotConditionMappings.Clear();
			// add all by default
			Context.MergeMatchedAndOneNotConditionMappings.AddRange(Context.Mappings.Where(x => x.UseBulkColumn));

			foreach (string name in IgnoreOnMergeMatchedAndOneNotConditionNames)
			{
				// Only mappings with UseBulkColumn set were added above, so the same filter keeps
				// removal to mappings actually present.
				foreach (ColumnMapping2 columnMapping in Context.Mappings.Where(x => x.UseBulkColumn && x.DestinationName == name))
				{
					Context.MergeMatchedAndOneNotConditionMappings.Remove(columnMapping);
				}
			}
		}
	}
}
