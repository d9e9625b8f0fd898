using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.Common;

namespace GarbeNia
{
    /// <summary>The global settings every bulk operation starts from.</summary>
    public static class BulkOperationManager
    {
        /// <summary>Applied to each new bulk operation, before the caller's own settings.</summary>
        public static Action<BulkOperation> BulkOperationBuilder { get; set; }

        public static CustomProvider CustomProvider { get; set; }

        /// <summary>Value converters by the CLR type they convert.</summary>
        public static Dictionary<Type, IBulkValueConverter> TypesConverterStore { get; set; }

        /// <summary>Decides which SQL Server errors (by number) are transient and retried.</summary>
        public static Func<DbException, int, bool> TmpIsTransientError { get; set; }

        public static bool ForceSelectOutput { get; set; }
        public static bool ForceTriggerResolution { get; set; }
        public static bool ForceExpandoAsDictionaryEntryName { get; set; }
        public static bool UseOracleArray { get; set; }

        /// <summary>The community edition allows Single* operations on one row only.</summary>
        public static bool IsCommunity { get; set; }

        /// <summary>The connection strings found to point at SQL Azure.</summary>
        internal static readonly ConcurrentBag<string> IsAzureSqlServer = new ConcurrentBag<string>();
    }
}
