/*
 * Flags CoalesceDestinationOnUpdate on each mapping whose DestinationName exactly equals a listed
 * name; an unmatched name changes nothing.
 */
using System.Linq;

namespace GarbeNia
{
	public partial class BulkOperation
	{
		private void MarkCoalesceDestinationOnUpdate()
		{
			foreach (string name in CoalesceDestinationOnUpdateNames)
			{
				foreach (ColumnMapping2 columnMapping in Context.Mappings.Where(x => x.DestinationName == name))
				{
					columnMapping.CoalesceDestinationOnUpdate = true;
				}
			}
		}
	}
}
