using System.Text;

namespace GarbeNia
{
    /// <summary>Options the library sets on the operations it runs for its own features.</summary>
    public class InternalOptions
    {
        /// <summary>The update runs for the soft delete of a synchronize.</summary>
        public bool IsBulkUpdateFromSynchronizeSoftDelete { get; set; }

        /// <summary>The rows only go to a temporary table that a later statement of the feature reads.</summary>
        public bool SkipInsertForInternalFeatures { get; set; }

        /// <summary>The name of that temporary table, shared by the operations of the feature.</summary>
        public StringBuilder ToCopyTableName { get; set; }
    }
}
