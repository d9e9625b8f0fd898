namespace GarbeNia
{
    /// <summary>Options the library sets on the operations it creates for its own features.</summary>
    public class InternalOptions
    {
        internal bool _autoMapOutputIdentity;

        /// <summary>Set on the update that a synchronize with a soft-delete formula runs.</summary>
        public bool IsBulkUpdateFromSynchronizeSoftDelete;

        public bool SkipInsertForInternalFeatures;

        /// <summary>When set, the staging rows are also copied into this table.</summary>
        public System.Text.StringBuilder ToCopyTableName;
    }
}
