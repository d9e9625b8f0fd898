/*
 * Appends to Context.DeleteMatchedAndConditionMappings each mapping whose DestinationName equals a
 * listed name, without first clearing what that collection already holds.
 */
using System.Linq;

namespace GarbeNia
{
	public partial class BulkOperation
	{
		private void CollectDeleteMatchedAndCondition()
		{
			foreach (string name in DeleteMatchedAndConditionNames)
			{
				foreach (ColumnMapping2 columnMapping in Context.Mappings.Where(x => x.DestinationName == name))
				{
					Context.DeleteMatchedAndConditionMappings.Add(columnMapping);
				}
			}
		}
	}
}
