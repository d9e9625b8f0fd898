/*
 * Rebuilds Context.DeleteMatchedAndOneNotConditionMappings as every mapping with UseBulkColumn
 * set, then removes those whose DestinationName is listed for ignoring.
 */
using System.Collections.Generic;
using System.Linq;

namespace GarbeNia
{
	public partial class BulkOperation
	{
		private void ResetIgnoreOnDeleteMatchedAndOneNotCondition()
		{
			Context.DeleteMatchedAndOneNotConditionMappings.Clear();
			// add all by default
			Context.DeleteMatchedAndOneNotConditionMappings.AddRange(Context.Mappings.Where(x => x.UseBulkColumn));

			foreach (string name in IgnoreOnDeleteMatchedAndOneNotConditionNames)
			{
				// The UseBulkColumn filter limits removal to mappings the default set actually
				// added, so listed names on other mappings have no effect.
				foreach (ColumnMapping2 columnMapping in Context.Mappings.Where(x => x.UseBulkColumn && x.DestinationName == name))
				{
					Context.DeleteMatchedAndOneNotConditionMappings.Remove(columnMapping);
				}
			}
		}
	}
}
