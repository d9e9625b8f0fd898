/*
 * Flags IgnoreOnSynchronizeInsert on every mapping whose DestinationName equals a listed name,
 * including several mappings sharing one destination.
 */
using System.Linq;

namespace GarbeNia
{
	public partial class BulkOperation
	{
		private void MarkIgnoreOnSynchronizeInsert()
		{
			foreach (string name in IgnoreOnSynchronizeInsertNames)
			{
				foreach (ColumnMapping2 columnMapping in Context.Mappings.Where(x => x.DestinationName == name))
				{
					columnMapping.IgnoreOnSynchronizeInsert = true;
				}
			}
		}
	}
}
