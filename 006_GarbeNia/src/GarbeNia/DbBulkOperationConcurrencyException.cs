/*
 * Builds a concurrency exception whose Entries are the source items a bulk step expected but did
 * not get back. The rows of the table carry ZZZ_Index values, and any index in the inclusive
 * start-to-end range with no matching row is mapped back to its source element.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Linq;

namespace GarbeNia
{
    /// <summary>
    ///     Represents an exception that is the result of mutually exclusive concurrent database operations.
    /// </summary>
        public class DbBulkOperationConcurrencyException : Exception
        {
            public IEnumerable<object> Entries;
            internal object ConflictedEntity;
            internal DbBulkOperationConcurrencyException(DataTable table, IDataSource source, int indexStart, int indexEnd)
                : base(
                    "A concurrency exception has occured. Entities may have been modified or deleted since entities were loaded.")
            {
                // When the source count is -1, no comparison is done and Entries stays null.
                if (source.Count != -1)
                {
                    // A hash set keeps each "is this index returned" lookup cheap inside the range
                    // loop.
                    var indexList = new HashSet<int>();
                    for (int index = 0; index < table.Rows.Count; index++)
                    {
                        indexList.Add(Convert.ToInt32(table.Rows[index]["ZZZ_Index"]));
                    }

                    var indexMissingList = new List<int>();
                    // For example, with start 0, end 4 and returned indexes 0, 1 and 3, the
                    // missing list is 2 and 4.
                    for (int index = indexStart; index <= indexEnd; index++)
                    {
                        if (!indexList.Contains(index))
                        {
                            indexMissingList.Add(index);
                        }
                    }

                    // Select is deferred, so GetElementAt runs only when Entries is enumerated.
                    IEnumerable<object> results = indexMissingList.Select(new Func<int, object>(source.GetElementAt));
                    Entries = results;
                }
            }
        }
}
