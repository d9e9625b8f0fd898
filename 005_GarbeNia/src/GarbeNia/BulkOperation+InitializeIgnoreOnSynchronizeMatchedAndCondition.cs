using System.Collections.Generic;
using System.Linq;

namespace GarbeNia
{
	public partial class BulkOperation
	{
		private void ResetIgnoreOnSynchronizeMatchedAndCondition()
		{
			// Clearing first rebuilds the list on every call. Example: bulk columns A, B, C
			// ignoring B leave A, C.
			Context._CurrentSynchronizeMatchedAndColumnMappings.Clear();
			// add all by default
			Context._CurrentSynchronizeMatchedAndColumnMappings.AddRange(Context._CurrentColumnMappings.Where(x => x.UseBulkColumn));

			foreach (string name in IgnoreOnSynchronizeMatchedAndConditionNames)
			{
				foreach (ColumnMapping2 columnMapping in Context._CurrentColumnMappings.Where(x => x.UseBulkColumn && x.DestinationName == name))
				{
					Context._CurrentSynchronizeMatchedAndColumnMappings.Remove(columnMapping);
				}
			}
		}
	}
}
