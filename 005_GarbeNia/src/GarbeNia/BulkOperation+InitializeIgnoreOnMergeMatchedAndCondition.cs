using System.Collections.Generic;
using System.Linq;

namespace GarbeNia
{
	public partial class BulkOperation
	{
		private void ResetIgnoreOnMergeMatchedAndCondition()
		{
			// The list is rebuilt on each call from UseBulkColumn mappings. Example: A, B, C
			// ignoring C leave A, B.
			Context._CurrentMergeMatchedAndColumnMappings.Clear();
			// add all by default
			Context._CurrentMergeMatchedAndColumnMappings.AddRange(Context._CurrentColumnMappings.Where(x => x.UseBulkColumn));

			foreach (string name in IgnoreOnMergeMatchedAndConditionNames)
			{
				foreach (ColumnMapping2 columnMapping in Context._CurrentColumnMappings.Where(x => x.UseBulkColumn && x.DestinationName == name))
				{
					Context._CurrentMergeMatchedAndColumnMappings.Remove(columnMapping);
				}
			}
		}
	}
}
