/*
 * Rebuilds Context.DeleteMatchedAndConditionMappings as every mapping with UseBulkColumn set,
 * minus those whose DestinationName appears in IgnoreOnDeleteMatchedAndConditionNames.
 */
using System.Collections.Generic;
using System.Linq;

namespace GarbeNia
{
	public partial class BulkOperation
	{
		private void ResetIgnoreOnDeleteMatchedAndCondition()
		{
			// Clearing first means repeated calls give the same result rather than stacking onto
			// earlier contents.
			Context.DeleteMatchedAndConditionMappings.Clear();
			// add all by default
			Context.DeleteMatchedAndConditionMappings.AddRange(Context.Mappings.Where(x => x.UseBulkColumn));

			foreach (string name in IgnoreOnDeleteMatchedAndConditionNames)
			{
				foreach (ColumnMapping2 columnMapping in Context.Mappings.Where(x => x.UseBulkColumn && x.DestinationName == name))
				{
					Context.DeleteMatchedAndConditionMappings.Remove(columnMapping);
				}
			}
		}
	}
}
