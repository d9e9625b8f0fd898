/*
 * Flags IgnoreOnMergeUpdate on each mapping whose DestinationName equals a listed name; an empty
 * name list changes nothing.
 */
using System.Linq;

namespace GarbeNia
{
	public partial class BulkOperation
	{
        private void MarkIgnoreOnMergeUpdate()
		{
			foreach (string name in IgnoreOnMergeUpdateNames)
			{
				foreach (ColumnMapping2 columnMapping in Context.Mappings.Where(x => x.DestinationName == name))
				{
					columnMapping.IgnoreOnMergeUpdate = true;
				}
			}
		}
	}
}
