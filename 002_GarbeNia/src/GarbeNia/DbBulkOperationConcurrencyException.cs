namespace GarbeNia
{
    /// <summary>
    /// Thrown when fewer rows come back from a batch than it sent: the missing rows were changed
    /// or deleted by someone else.
    /// </summary>
    public class DbBulkOperationConcurrencyException : Exception
    {
        /// <summary>The source items whose rows did not come back.</summary>
        public List<object> Entries = new List<object>();

        internal DbBulkOperationConcurrencyException(DataTable table, AccessorIteratorBase records, int startIndex, int endIndex)
            : base("A concurrency exception has occured. Entities may have been modified or deleted since entities were loaded.")
        {
            if (records == null || records.Count == -1 || !table.Columns.Contains("ZZZ_Index"))
                return;

            var returned = new HashSet<int>(table.Rows.Cast<DataRow>().Select(row => Convert.ToInt32(row["ZZZ_Index"])));

            for (var index = startIndex; index <= endIndex; index++)
            {
                if (!returned.Contains(index))
                    Entries.Add(records.GetItemAt(index));
            }
        }
    }
}
