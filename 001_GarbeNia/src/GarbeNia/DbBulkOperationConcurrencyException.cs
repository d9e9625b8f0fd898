/*
 * Builds a concurrency exception for one bulk batch. Each index from startIndex to endIndex with
 * no matching ZZZ_Index row in the proxy table counts as a conflict, and the record for that index
 * is exposed through Entries.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace GarbeNia
{
	public class DbBulkOperationConcurrencyException : Exception
	{
		public IEnumerable<object> Entries;
		internal object Tag;

		internal DbBulkOperationConcurrencyException(DataTable proxyTable, ColumnSource bulkOperation, int startIndex, int endIndex)
			: base("A concurrency exception has occured. Entities may have been modified or deleted since entities were loaded.")
		{
			// When Count is -1, Entries stays null.
			if (bulkOperation.Count != -1)
			{
				List<int> indexesWithConcurrencyException = new List<int>();
				HashSet<int> hashSetIndex = new HashSet<int>();
				for (int i = 0; i < proxyTable.Rows.Count; ++i)
				{
					hashSetIndex.Add(Convert.ToInt32(proxyTable.Rows[i]["ZZZ_Index"]));
				}

				// Inclusive range. For example, with range 0..4 and rows indexed 0, 1, 3, this
				// yields 2 and 4.
				for (int i = startIndex; i <= endIndex; ++i)
				{
					if (!hashSetIndex.Contains(i))
					{
						indexesWithConcurrencyException.Add(i);
					}
				}

				// Select is deferred, so GetRecord runs whenever Entries is enumerated.
				IEnumerable<object> entries = indexesWithConcurrencyException.Select<int, object>(bulkOperation.GetRecord);
				Entries = entries;
			}
		}
	}
}
