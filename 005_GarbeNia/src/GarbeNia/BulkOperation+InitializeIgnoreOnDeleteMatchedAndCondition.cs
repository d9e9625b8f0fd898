using System.Collections.Generic;
using System.Linq;

namespace GarbeNia
{
	public partial class BulkOperation
	{
		private void ResetIgnoreOnDeleteMatchedAndCondition()
		{
			// Clearing first makes each call rebuild the list instead of appending. Example: bulk
			// columns A, B, C ignoring B leave A, C.
			Context._CurrentDeleteMatchedAndColumnMappings.Clear();
			// add all by default
			Context._CurrentDeleteMatchedAndColumnMappings.AddRange(Context._CurrentColumnMappings.Where(x => x.UseBulkColumn));

			foreach (string name in IgnoreOnDeleteMatchedAndConditionNames)
			{
				foreach (ColumnMapping2 columnMapping in Context._CurrentColumnMappings.Where(x => x.UseBulkColumn && x.DestinationName == name))
				{
					Context._CurrentDeleteMatchedAndColumnMappings.Remove(columnMapping);
				}
			}
		}
	}
}
