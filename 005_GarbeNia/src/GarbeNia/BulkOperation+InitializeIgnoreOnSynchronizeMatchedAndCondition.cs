/*
 * Rebuilds Context.SynchronizeMatchedAndConditionMappings as every mapping with UseBulkColumn set,
 * minus those whose DestinationName appears in IgnoreOnSynchronizeMatchedAndConditionNames.
 */
using System.Collections.Generic;
using System.Linq;

namespace GarbeNia
{
	public partial class BulkOperation
	{
		private void ResetIgnoreOnSynchronizeMatchedAndCondition()
		{
			Context.SynchronizeMatchedAndConditionMappings.Clear();
			// add all by default
			Context.SynchronizeMatchedAndConditionMappings.AddRange(Context.Mappings.Where(x => x.UseBulkColumn));

			foreach (string name in IgnoreOnSynchronizeMatchedAndConditionNames)
			{
				// Filtering on UseBulkColumn again confines removal to mappings the default set
				// added, so a listed non-bulk column is left alone.
				foreach (ColumnMapping2 columnMapping in Context.Mappings.Where(x => x.UseBulkColumn && x.DestinationName == name))
				{
					Context.SynchronizeMatchedAndConditionMappings.Remove(columnMapping);
				}
			}
		}
	}
}
