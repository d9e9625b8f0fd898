using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace GarbeNia
{
    /// <summary>
    /// Defines the concurrency exception thrown when the provided entities have been modified or deleted and have updated rows that can't be found.
    /// </summary>
    public class DbBulkOperationConcurrencyException : Exception
    {
        /// <summary>
        /// Gets the entries in the bulk operation that failed to update.
        /// </summary>
        public IEnumerable<object> Entries;

        /// <summary>
        /// The base message is always the fixed concurrency text. Entries stays null when
        /// source.Count is -1, and it is set only when the count is known.
        /// </summary>
        internal DbBulkOperationConcurrencyException(DataTable dataSource, AccessorIteratorBase source, int dataTableBeginIndex, int dataTableEndIndex) : base(ExceptionMessage.DbBulkOperationConcurrencyException)
        {
            if (source.Count != -1)
            {
                // This set collects the ZZZ_Index values that came back from the database. Any
                // index in the batch range that is missing from it belongs to a row that was not
                // updated.
                var indexFoundHashSet = new HashSet<int>();

                // Find the rows that were found
                for (var i = 0; i < dataSource.Rows.Count; i++)
                {
                    // Every row in dataSource must have a ZZZ_Index column that holds a value
                    // convertible to an int. Otherwise the column lookup or Convert.ToInt32
                    // throws.
                    indexFoundHashSet.Add(Convert.ToInt32(dataSource.Rows[i]["ZZZ_Index"]));
                }

                // Get the invalid indexes
                var indexGapList = new List<int>();

                // Both bounds are inclusive. For example, with begin 10 and end 14, and rows
                // returned for 10, 12 and 14, the gap list is 11 and 13.
                for (var i = dataTableBeginIndex; i <= dataTableEndIndex; i++)
                {
                    if (!indexFoundHashSet.Contains(i))
                        indexGapList.Add(i);
                }

                // Convert indexes to entities
                var data = indexGapList.Select<int, object>(source.GetItemAt);
                Entries = data;
            }
        }


        internal object Owner;
    }
}
