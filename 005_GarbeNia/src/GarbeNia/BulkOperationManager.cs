using System;
using System.Collections.Generic;
using System.Runtime.Caching;
using System.Data.Common;

namespace GarbeNia
{
	/// <summary>Manager for bulk operations.</summary>
	public class BulkOperationManager
	{
		/// <summary>A dictionary containing value converters per type</summary>
		private static Dictionary<Type, IBulkValueConverter> valueConverter;

		/// <summary>Gets the value converter.</summary>
		///
		/// <value>The value converter.</value>
		internal static Dictionary<Type, IBulkValueConverter> ValueConverters
		{
			// This stays null until the first AddValueConverter call, so readers must handle null.
			get { return valueConverter; }
			set { valueConverter = value; }
		}

		/// <summary>Adds a value converter.</summary>
		///
		/// <exception cref="Exception">Thrown when an exception error condition occurs.</exception>
		///
		/// <param name="type">        The type.</param>
		/// <param name="valueConverter">The value converter.</param>
		public static void AddValueConverter(Type type, IBulkValueConverter valueConverter)
		{
			// The dictionary is created lazily on the first registration.
			if (ValueConverters == null) { ValueConverters = new Dictionary<Type, IBulkValueConverter>(); }
			// Each type can have only one converter, so a second registration throws instead of
			// replacing the first.
			if (ValueConverters.ContainsKey(type))
			{
				throw new Exception("Oops! A `BulkValueConverter` has already been added for the following type: '" + type.FullName + "'.");
			}
			ValueConverters.Add(type, valueConverter);
		}

		/// <summary>Adds a value converter for the type T.</summary>
		///
		/// <typeparam name="T">Generic type parameter.</typeparam>
		///
		/// <param name="valueConverter">The value converter.</param>
		public static void AddValueConverter<T>(BulkValueConverter<T> valueConverter)
		{
			// The typed converter is wrapped so that it can be stored under typeof(T) in the same
			// dictionary. Because of that, it collides with a non-generic registration for the
			// same type.
			var c = new ConverterAdapter<T> { Converter = valueConverter };
			AddValueConverter(typeof(T), c);
		}

		/// <summary>The community.</summary>
		private static bool isCommunity;

		/// <summary>Gets or sets a value indicating whether this object is a community version.</summary>
		///
		/// <value>true if this object is community version, false if not.</value>
		public static bool IsCommunity
		{
			get { return isCommunity; }
			set { isCommunity = value; }
		}

		/// <summary>The column name list.</summary>
		internal static List<string> columnNameList = new List<string>();

		/// <summary>The cache.</summary>
		private static ObjectCache cache = MemoryCache.Default;

		/// <summary>Gets or sets the cache.</summary>
		///
		/// <value>The cache.</value>
		public static ObjectCache Cache
		{
			// The default is the process-wide MemoryCache.Default, so entries share space with
			// anything else that uses that cache. Assigning a new instance redirects all later
			// caching.
			get { return cache; }
			set { cache = value; }
		}

		/// <summary>Specifies whether to use Oracle set instead of arrays</summary>
		public static bool UseOracleArray = true;

		/// <summary>The force expando as dictionary entry name.</summary>
		private static bool forceExpandoAsDictionaryEntryName;

		/// <summary>Gets or sets a value indicating whether the force expando as dictionary entry name.</summary>
		///
		/// <value>true if force expando as dictionary entry name, false if not.</value>
		public static bool ForceExpandoAsDictionaryEntryName
		{
			get { return forceExpandoAsDictionaryEntryName; }
			set { forceExpandoAsDictionaryEntryName = value; }
		}

		/// <summary>The force select output.</summary>
		private static bool forceSelectOutput;

		/// <summary>Gets or sets a value indicating whether the force select output.</summary>
		///
		/// <value>true if force select output, false if not.</value>
		public static bool ForceSelectOutput
		{
			get { return forceSelectOutput; }
			set { forceSelectOutput = value; }
		}

		/// <summary>The custom provider.</summary>
		private static CustomProvider customProvider;

		/// <summary>Gets or sets the custom provider.</summary>
		///
		/// <value>The custom provider.</value>
		public static CustomProvider CustomProvider
		{
			get { return customProvider; }
			set { customProvider = value; }
		}

		/// <summary>The force trigger resolution.</summary>
		private static bool forceTriggerResolution;

		/// <summary>Gets or sets a value indicating whether the force trigger resolution.</summary>
		///
		/// <value>true if force trigger resolution, false if not.</value>
		public static bool ForceTriggerResolution
		{
			get { return forceTriggerResolution; }
			set { forceTriggerResolution = value; }
		}

		/// <summary>The transient.</summary>
		private static Func<DbException, int, bool> isTransientError;

		/// <summary>Gets or sets the custom transient error function.</summary>
		///
		/// <value>The custom transient error function.</value>
		public static Func<DbException, int, bool> TmpIsTransientError
		{
			// This is a static delegate, so one handler applies to every bulk operation in the
			// application domain. A null value means no custom handler is set.
			get { return isTransientError; }
			set { isTransientError = value; }
		}

		/// <summary>Bulk operation builder.</summary>
		public static Action<BulkOperation> BulkOperationBuilder;

		/// <summary>The column mapping builder.</summary>
		public static Action<ColumnMapping> ColumnMappingBuilder;

		/// <summary>Clears the cache.</summary>
		public static void ClearInformationTableCache()
		{
			// Both the schema information and the delegate caches are cleared together, so cached
			// table details and the delegates built from them are cleared in the same call.
			InformationSchemaManager.ClearInformationSchemaTable();
			DelegateCache.ClearCaches();
		}
	}
}
