using System.Data;

namespace Z.EntityFramework.Extensions.Shared.BatchSaveChanges
{
    /// <summary>The settings of BatchSaveChanges.</summary>
    public class BatchSaveChangesOptions
    {
        /// <summary>The most commands sent in one round trip; 0 for no limit.</summary>
        public int BatchSize { get; set; }

        /// <summary>The isolation level of the transaction the save begins, when it begins one.</summary>
        public IsolationLevel? IsolationLevel { get; set; }
    }
}
