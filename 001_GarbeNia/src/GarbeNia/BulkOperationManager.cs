using System;
using System.Collections.Generic;
using System.Data.Common;

namespace GarbeNia
{
    /// <summary>The process-wide settings every bulk operation starts from.</summary>
    public class BulkOperationManager
    {
        /// <summary>Configures each BulkOperation when it is created.</summary>
        public static Action<BulkOperation> BulkOperationBuilder { get; set; }

        /// <summary>The provider an operation uses when it sets none itself.</summary>
        public static CustomProvider CustomProvider { get; set; }

        /// <summary>Reads output values with a SELECT after the action instead of an OUTPUT clause.</summary>
        public static bool ForceSelectOutput { get; set; }

        public static bool ForceTriggerResolution { get; set; }

        public static bool IsCommunity { get; set; }

        /// <summary>Replaces the built-in list of transient error codes when set.</summary>
        public static Func<DbException, int, bool> TmpIsTransientError { get; set; }

        /// <summary>The converters applied to values of a type before they are sent.</summary>
        public static Dictionary<Type, IBulkValueConverter> ValueConverts { get; set; }
    }
}
