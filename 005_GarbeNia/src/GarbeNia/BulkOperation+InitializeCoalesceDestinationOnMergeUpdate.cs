/*
 * Sets CoalesceDestinationOnMergeUpdate on every mapping whose DestinationName equals a listed
 * name; a name that matches nothing is skipped.
 */
using System.Linq;

namespace GarbeNia
{
	public partial class BulkOperation
	{
		private void MarkCoalesceDestinationOnMergeUpdate()
		{
			foreach (string name in CoalesceDestinationOnMergeUpdateNames)
			{
				foreach (ColumnMapping2 columnMapping in Context.Mappings.Where(x => x.DestinationName == name))
				{
					columnMapping.CoalesceDestinationOnMergeUpdate = true;
				}
			}
		}
	}
}
