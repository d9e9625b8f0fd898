using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Runtime.Caching;

namespace GarbeNia
{
    /// <summary>
    /// Represent the general options available.
    /// </summary>
    public class BulkOperationManager
    {
        /// <summary>
        /// Runs once per AppDomain, so Cache is never null unless a caller sets it to null later.
        /// </summary>
        static BulkOperationManager()
        {
            // Callers may replace this default through the Cache property.
            Cache = MemoryCache.Default;
        }

        /// <summary>
        /// Created lazily by AddValueConverter, so it stays null until the first converter is
        /// registered. Access is unsynchronized.
        /// </summary>
        internal static Dictionary<Type, IBulkValueConverter> ValueConverters { get; set; }

        /// <summary>By using the <see cref="BulkOperationBuilder"/>, it's possible to make some advanced configuration that affect each bulk operation. It's mostly useful to enable tracing or MiniProfiler. Most of the time it needs to be define once. 
        /// <example>BulkOperationManager.BulkOperationBuilder = bu => { bu.EnableStreaming = true; };</example></summary>
        public static System.Action<BulkOperation> BulkOperationBuilder;

        /// <summary>By using the <see cref="ColumnMappingBuilder"/>, it's possible to make some advanced configuration that affect each column mapping in bulk operations. Most of the time it needs to be define once. This is useful for customization of column mapping using convention.
        /// <example>BulkOperationManager.ColumnMappingBuilder = cm => { cm.UseCustomScale = true; };</example></summary>
        public static System.Action<ColumnMapping> ColumnMappingBuilder;

        /// <summary>Add a value converter to the collection.</summary>
        public static void AddValueConverter(Type type, IBulkValueConverter valueConverter)
        {
            // Registering a converter is the only place the dictionary is created.
            if (ValueConverters == null)
                ValueConverters = new Dictionary<Type, IBulkValueConverter>();

            // One converter per type; a duplicate throws rather than replacing the first one.
            if (ValueConverters.ContainsKey(type))
                throw new Exception("Oops! A `BulkValueConverter` has already been added for the following type: '" + type.FullName + "'.");

            ValueConverters.Add(type, valueConverter);
        }

        /// <summary>Add a value converter to the collection.</summary>
        public static void AddValueConverter<T>(BulkValueConverter<T> valueConverter)
        {
            // The adapter wraps the typed converter, so it can be stored under the non-generic
            // interface and keyed by typeof(T).
            var converter = new BulkValueConverterAdapter<T>() { Converter = valueConverter };
            AddValueConverter(typeof(T), converter);
        }

        public static bool IsCommunity { get; set; }

        /// <summary>Set the <see cref="ObjectCache"/> used by the component. If a value is not set, the <see cref="MemoryCache.Default">MemoryCache.Default</see> will be used.</summary>
        public static ObjectCache Cache { get; set; }

        /// <summary>Change the name of the property used when an expando object contains just one property called Value all the time.</summary>
        public static bool ForceExpandoAsDictionaryEntryName { get; set; }

        /// <summary>Set a value indicating if the select will be used to output columns when we don't use use the third parameter.</summary>
        public static bool ForceSelectOutput { get; set; }

        /// <summary>
        ///     Gets or sets the custom provider associated with the application.
        /// </summary>
        /// <value>
        ///     The custom provider.
        /// </value>
        public static CustomProvider CustomProvider { get; set; }

        /// <summary>If many triggers are used, set to true to use a more complex way to get output columns.</summary>
        public static bool ForceTriggerResolution { get; set; }

        /// <summary>Get or set the partial support of Oracle array to insert a collection of entities.</summary>
        public static bool UseOracleArray = true;
        

        /// <summary>
        /// Starts empty and is shared by every operation in the process.
        /// </summary>
        internal static List<string> IgnoredNames = new List<string>();

        public static Func<DbException, int, bool> TmpIsTransientError { get; set; }

        /// <summary>Clear the information schema table cache.</summary>
        public static void ClearInformationTableCache()
        {
            // Clears the schema table cache and the delegate caches together.
            InformationSchemaManager.ClearInformationSchemaTable();
            DelegateCache.ClearCaches();
        }
    }
}
