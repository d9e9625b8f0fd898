using System.Collections.Concurrent;

namespace GarbeNia
{
    /// <summary>
    /// Provides a set of static methods for managing the InformationSchema Table.
    /// </summary>
    public class InformationSchemaManager
    {
        /// <summary>
        /// Clear the InformationSchema cache.
        /// </summary>
        public static void ClearInformationSchemaTable()
        {
            // Replaces the cache with a new dictionary instead of clearing it, so a caller that
            // already holds the old instance keeps reading its stale entries.
            InformationSchemaTable = new ConcurrentDictionary<string, TableDescriptor>();
        }
        /// <summary>
        /// Holds cached table descriptors keyed by string. ConcurrentDictionary lets parallel
        /// operations read and add entries without extra locking.
        /// </summary>
        internal static ConcurrentDictionary<string, TableDescriptor> InformationSchemaTable = new ConcurrentDictionary<string, TableDescriptor>();
    }
}
