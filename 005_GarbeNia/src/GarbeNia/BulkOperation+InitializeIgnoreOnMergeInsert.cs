/*
 * Flags IgnoreOnMergeInsert on every mapping whose DestinationName equals a name in
 * IgnoreOnMergeInsertNames; unmatched names are skipped.
 */
using System.Linq;

namespace GarbeNia
{
	public partial class BulkOperation
	{
		private void MarkIgnoreOnMergeInsert()
		{
			foreach (string name in IgnoreOnMergeInsertNames)
			{
				foreach (ColumnMapping2 columnMapping in Context.Mappings.Where(x => x.DestinationName == name))
				{
					columnMapping.IgnoreOnMergeInsert = true;
				}
			}
		}
	}
}
