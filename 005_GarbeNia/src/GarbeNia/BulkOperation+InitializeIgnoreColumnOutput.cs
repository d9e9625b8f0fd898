/*
 * Drops from Context.OutputMappings each mapping whose DestinationName equals a name in
 * IgnoreColumnOutputNames; names that match no mapping do nothing.
 */
using System.Collections.Generic;
using System.Linq;

namespace GarbeNia
{
	public partial class BulkOperation
	{
		private void RemoveIgnoreColumnOutput()
		{
			foreach (string name in IgnoreColumnOutputNames)
			{
				foreach (ColumnMapping2 columnMapping in Context.Mappings.Where(x => x.DestinationName == name))
				{
					Context.OutputMappings.Remove(columnMapping);
				}
			}
		}
	}
}
