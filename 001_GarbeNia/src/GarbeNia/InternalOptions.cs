using System.Text;

namespace GarbeNia
{
    /// <summary>Settings one internal feature passes to the bulk operation it runs.</summary>
    public class InternalOptions
    {
        /// <summary>The insert into the destination is left out; only the staging table is filled.</summary>
        public bool SkipInsertForInternalFeatures { get; set; }

        /// <summary>Receives the name of the staging table the rows were copied to.</summary>
        public StringBuilder ToCopyTableName { get; set; }

        /// <summary>The update stands for the soft delete of a synchronize.</summary>
        public bool IsBulkUpdateFromSynchronizeSoftDelete { get; set; }

        public bool DoNotUse_IsBulkUpdate { get; set; }
    }
}
