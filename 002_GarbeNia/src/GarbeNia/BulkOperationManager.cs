namespace GarbeNia
{
    /// <summary>Settings shared by every bulk operation of the process.</summary>
    public class BulkOperationManager
    {
        /// <summary>Runs on every new BulkOperation&lt;T&gt;, so global options can be set in one place.</summary>
        public static Action<BulkOperation> BulkOperationBuilder;

        public static CustomProvider CustomProvider;

        /// <summary>Decides for a SQL error number whether the error is transient, instead of the built-in list.</summary>
        public static Func<DbException, int, bool> TmpIsTransientError;

        public static bool IsCommunity;

        public static bool ForceExpandoAsDictionaryEntryName;

        public static bool ForceSelectOutput;

        public static bool ForceTriggerResolution;

        public static bool UseOracleArray = true;

        /// <summary>SQL Server connection strings whose catalog query missed a table; their schema is read with the fallback query.</summary>
        internal static HashSet<string> SchemaFallbackConnectionStrings = new HashSet<string>();

        internal static Dictionary<Type, IBulkValueConverter> ValueConverters;

        public static void AddValueConverter<T>(BulkValueConverter<T> valueConverter)
        {
            ValueConverters ??= new Dictionary<Type, IBulkValueConverter>();
            ValueConverters.Add(typeof(T), new BulkValueConverterAdapter<T> { Converter = valueConverter });
        }
    }
}
