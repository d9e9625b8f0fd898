/*
 * Appends to Context.DeleteMatchedAndOneNotConditionMappings each mapping whose DestinationName
 * equals a listed name; existing entries in that collection are kept.
 */
using System.Linq;

namespace GarbeNia
{
	public partial class BulkOperation
	{
		private void CollectDeleteMatchedAndOneNotCondition()
		{
			foreach (string name in DeleteMatchedAndOneNotConditionNames)
			{
				foreach (ColumnMapping2 columnMapping in Context.Mappings.Where(x => x.DestinationName == name))
				{
					Context.DeleteMatchedAndOneNotConditionMappings.Add(columnMapping);
				}
			}
		}
	}
}
