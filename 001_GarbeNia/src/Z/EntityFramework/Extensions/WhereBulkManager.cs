/*
 * Holds process-wide static settings read by bulk operations. The settings have no locking, and
 * every caller in the process shares them.
 */
using System;
using System.Runtime.CompilerServices;
using GarbeNia;

namespace Z.EntityFramework.Extensions
{
    public static class WhereBulkManager
    {
        /// <summary>
        /// Internal field backing BulkOperationBuilder, so code in the same assembly can read or
        /// set it directly.
        /// </summary>
        internal static Action<BulkOperation> bulkOperationBuilder;

        public static bool ReplaceFirstTableNameOccurenceOnly { get; set; }

        public static Action<BulkOperation> BulkOperationBuilder
        {
            get { return bulkOperationBuilder; }
            set { bulkOperationBuilder = value; }
        }

        public static bool DisableFixedTemporaryTableName { get; set; }
    }
}
