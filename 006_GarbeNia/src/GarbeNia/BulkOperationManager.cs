using System;
using System.Collections.Generic;
using System.Data.Common;

namespace GarbeNia
{
    /// <summary>
    /// Bulk Operation Manager
    /// </summary>
    public class BulkOperationManager
    {
        /// <summary>
        /// Action to execute when a <see cref="BulkOperation"/> object is created.
        /// </summary>
        public static Action<BulkOperation> BulkOperationBuilder;
        
        /// <summary>
        /// Action to execute when a <see cref="ColumnMapping"/> object is created.
        /// </summary>
        public static Action<ColumnMapping> ColumnMappingBuilder;
        
        /// <summary>
        /// These static fields are shared by the whole process. Changing one through its property
        /// affects every bulk operation that reads it afterwards, and nothing here synchronizes
        /// access between threads.
        /// </summary>
        private static bool internalForceExpandoAsDictionaryEntryName = false;
        private static bool internalForceSelectOutput = false;
        /// <summary>
        /// Null by default, which leaves provider handling to the library; setting it supersedes
        /// the library's own providers.
        /// </summary>
        private static CustomProvider internalCustomProvider = null;
        private static bool internalForceTriggerResolution = false;

        /// <summary>
        /// Gets or sets whether trigger resolution is forced.
        /// 
        /// Default: false
        /// </summary>
        public static bool ForceTriggerResolution
        {
            // Defaults to false through its backing field.
            get { return internalForceTriggerResolution; }
            set { internalForceTriggerResolution = value; }
        }

        /// <summary>
        /// Gets or sets whether output values are retrieved with a SELECT rather than an OUTPUT clause.
        /// </summary>
        public static bool ForceSelectOutput
        {
            // Defaults to false, so output values are taken from an OUTPUT clause unless this is
            // turned on.
            get { return internalForceSelectOutput; }
            set { internalForceSelectOutput = value; }
        }

        /// <summary>
        /// Gets or sets whether expando entries are handled by their dictionary entry name.
        /// </summary>
        public static bool ForceExpandoAsDictionaryEntryName
        {
            // Defaults to false through its backing field.
            get { return internalForceExpandoAsDictionaryEntryName; }
            set { internalForceExpandoAsDictionaryEntryName = value; }
        }

        /// <summary>
        /// Custom provider that supersedes the ones managed by this library.
        /// </summary>
        public static CustomProvider CustomProvider
        {
            get { return internalCustomProvider; }
            set { internalCustomProvider = value; }
        }

        /// <summary>
        /// A process-wide list with no locking here; it is only reachable inside this assembly.
        /// </summary>
        internal static List<string> RegisteredColumnNames = new List<string>();

        /// <summary>
        /// A public mutable field, not a property, and true by default; it is shared by every
        /// operation in the process.
        /// </summary>
        public static bool UseOracleArray = true;
    }
}
