using System;
using GarbeNia;

namespace Z.EntityFramework.Extensions
{
    /// <summary>The settings of WhereBulkContains and WhereBulkNotContains, shared by every context.</summary>
    public static class WhereBulkManager
    {
        /// <summary>Replaces only the first occurrence of the table name in the query's SQL.</summary>
        public static bool ReplaceFirstTableNameOccurenceOnly { get; set; }

        /// <summary>Lets each call name its own temporary table instead of the fixed name.</summary>
        public static bool DisableFixedTemporaryTableName { get; set; }

        /// <summary>Configures the bulk insert that fills the temporary table of the list.</summary>
        public static Action<BulkOperation> BulkOperationOptions { get; set; }
    }
}
