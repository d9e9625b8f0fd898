/*
 * Holds process-wide static settings shared by bulk operations: type-keyed value converters,
 * optional builder callbacks, a cache and several behavior flags. Converters are registered one
 * per type, and generic ones are wrapped in an adapter first. The static constructor assigns the
 * default in-memory cache before any member is used.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Runtime.Caching;

namespace GarbeNia
{
	public class BulkOperationManager
	{
		/// <summary>
		/// Stays null until the first AddValueConverter call, or until assigned through
		/// ValueConverters.
		/// </summary>
		static Dictionary<Type, IBulkValueConverter> valueConverterDictionary;
		internal static Dictionary<Type, IBulkValueConverter> ValueConverters
		{
			get { return valueConverterDictionary; }
			set { valueConverterDictionary = value; }
		}

		public static Action<BulkOperation> BulkOperationBuilder;
		public static Action<ColumnMapping> ColumnMappingBuilder;

		static bool isCommunity;
		internal static List<string> tableNames = new List<string>();
		static ObjectCache cache;

		/// <summary>
		/// Creates the dictionary on first use. A second registration for the same type throws
		/// instead of replacing the existing converter.
		/// </summary>
		public static void AddValueConverter(Type type, IBulkValueConverter valueConverter)
		{
			if (ValueConverters == null)
			{
				ValueConverters = new Dictionary<Type, IBulkValueConverter>();
			}

			if (ValueConverters.ContainsKey(type))
			{
				throw new Exception("Oops! A `BulkValueConverter` has already been added for the following type: '" + type.FullName + "'.");
			}

			ValueConverters.Add(type, valueConverter);
		}

		/// <summary>
		/// Wraps the typed converter in an adapter so it can be stored under typeof(T) in the
		/// non-generic dictionary.
		/// </summary>
		public static void AddValueConverter<T>(BulkValueConverter<T> valueConverter)
		{
			var valueConverterInternal = new ValueConverterAdapter<T>() {
				Converter = valueConverter
			};

			AddValueConverter(typeof(T), valueConverterInternal);
		}

		public static bool IsCommunity
		{
			get { return isCommunity; }
			set { isCommunity = value; }
		}

		public static ObjectCache Cache
		{
			get { return cache; }
			set { cache = value; }
		}
		static BulkOperationManager()
		{
			// The Cache setter can replace this default later.
			Cache = MemoryCache.Default;
		}

		public static bool UseOracleArray = true;

		public static bool ForceExpandoAsDictionaryEntryName { get; set; }

		public static bool ForceSelectOutput { get; set; }

		public static CustomProvider CustomProvider { get; set; }

		public static bool ForceTriggerResolution { get; set; }

		public static Func<DbException, int, bool> TmpIsTransientError { get; set; }

		/// <summary>
		/// Clear the current values stored in memory.
		/// </summary>
		public static void ClearInformationTableCache()
		{
			InformationSchemaManager.ClearInformationSchemaTable();
			DelegateCache2.ClearCaches();
		}
	}
}
