/*
 * Flags IgnoreOnInsert on each mapping whose DestinationName equals a listed name; the flag is
 * only set here, never cleared.
 */
using System.Linq;

namespace GarbeNia
{
	public partial class BulkOperation
	{
		private void MarkIgnoreOnInsert()
		{
			foreach (string name in IgnoreOnInsertNames)
			{
				foreach (ColumnMapping2 columnMapping in Context.Mappings.Where(x => x.DestinationName == name))
				{
					columnMapping.IgnoreOnInsert = true;
				}
			}
		}
	}
}
