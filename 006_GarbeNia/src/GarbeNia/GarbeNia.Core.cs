/*
 * Holds shared metadata and helpers for bulk database work, plus a license registry. BulkContext
 * gathers ColumnDescriptor lists for a run; each descriptor points to a MappedColumn and an
 * IAccessor. TableDescriptor keeps those MappedColumns, name lookups and ColumnGroup indexes, and
 * derives a cached legacy-Azure flag from the server version text. IDataSource and IAccessor
 * describe how element values are walked, read and written. LicenseManager keeps a static bag of
 * trimmed name/key pairs, filled from app settings when the type initializes and later by
 * AddLicense, and its ValidateLicense overloads forward to iv.cil.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Reflection;
using System.ComponentModel;
using System.Configuration;
using System.Linq;
using System.Collections.Generic;
using System.Collections.Concurrent;
using Marshal=System.Runtime.InteropServices.Marshal;
using Microsoft.CSharp.RuntimeBinder;
using Binder=Microsoft.CSharp.RuntimeBinder.Binder;
using CallSiteBinder=System.Runtime.CompilerServices.CallSiteBinder;
using ExpressionType=System.Linq.Expressions.ExpressionType;
using GarbeNia;

#region TransientErrorExtensions (class)
static class TransientErrorExtensions {
	/// <summary>
	/// Returns true only when Number equals one of the six listed error codes, and false for every
	/// other number, including 0.
	/// </summary>
	public static bool IsTransient(this SqlException i)
	{
		return(i.Number == 4060 || (i.Number == 10928 || (i.Number == 10929 || (i.Number == 40197 || (i.Number == 40501 || i.Number == 40613)))));
	}
}
#endregion

#region ColumnDescriptor (class)
/// <summary>
/// Ordinal starts at -1 and stays there until code sets it, so -1 means no ordinal has been
/// assigned yet.
/// </summary>
class ColumnDescriptor {
	public int Ordinal = -1;
	internal ColumnMapping Mapping;
	internal string SourceName;
	internal string DestinationName;
	internal MappedColumn Column;
	internal string Expression;
	internal string Formula;
	internal ColumnMappingDirectionType Direction;
	internal bool IsIgnored;
	internal bool IsKey;
	internal bool IsNullable;
	internal bool IsIdentity;
	internal IAccessor Accessor;
	internal bool IsMatched;
	internal bool IsComputed;
	internal bool IsSpecial;
	internal bool IsAutoTruncated;
	internal bool IsExcluded;
}
#endregion

#region BulkContext (class)
class BulkContext {
	internal List<ColumnDescriptor> MatchedColumns = new List<ColumnDescriptor>();
	internal List<ColumnDescriptor> UnmatchedColumns = new List<ColumnDescriptor>();
	internal List<MappedColumn> Columns;
	internal int ColumnCount;
	internal List<ColumnDescriptor> PrimaryKeyColumns = new List<ColumnDescriptor>();
	internal List<ColumnDescriptor> IdentityColumns = new List<ColumnDescriptor>();
	internal List<ColumnDescriptor> ComputedColumns = new List<ColumnDescriptor>();
	internal List<ColumnDescriptor> NullableColumns = new List<ColumnDescriptor>();
	internal List<ColumnDescriptor> KeyColumns = new List<ColumnDescriptor>();
	internal List<ColumnDescriptor> InsertColumns = new List<ColumnDescriptor>();
	internal List<ColumnDescriptor> UpdateColumns = new List<ColumnDescriptor>();
	internal List<ColumnDescriptor> DeleteColumns = new List<ColumnDescriptor>();
	internal List<ColumnDescriptor> MergeColumns = new List<ColumnDescriptor>();
	internal List<ColumnDescriptor> SourceOnlyColumns = new List<ColumnDescriptor>();
	internal List<ColumnDescriptor> TargetOnlyColumns = new List<ColumnDescriptor>();
	internal List<ColumnMapping> ColumnMappings = new List<ColumnMapping>();
	internal List<ColumnDescriptor> SourceColumns = new List<ColumnDescriptor>();
	internal List<ColumnDescriptor> TargetColumns = new List<ColumnDescriptor>();
	internal List<ColumnDescriptor> IgnoredColumns = new List<ColumnDescriptor>();
	internal List<ColumnDescriptor> AuditColumns = new List<ColumnDescriptor>();
	internal List<ColumnDescriptor> ExcludedColumns = new List<ColumnDescriptor>();
	internal List<ColumnDescriptor> IncludedColumns = new List<ColumnDescriptor>();
	internal List<ColumnDescriptor> FormulaColumns = new List<ColumnDescriptor>();
	internal List<ColumnDescriptor> OutputColumns = new List<ColumnDescriptor>();
	internal List<ColumnDescriptor> InputColumns = new List<ColumnDescriptor>();
	internal List<ColumnDescriptor> InputOutputColumns = new List<ColumnDescriptor>();
	internal List<ColumnDescriptor> SpecialColumns = new List<ColumnDescriptor>();
	internal List<ColumnDescriptor> AutoTruncateColumns = new List<ColumnDescriptor>();
	internal List<ColumnDescriptor> DirtyColumns = new List<ColumnDescriptor>();
	internal List<ColumnDescriptor> UnchangedColumns = new List<ColumnDescriptor>();
	internal List<ColumnDescriptor> BatchColumns = new List<ColumnDescriptor>();
	internal List<ColumnDescriptor> ReaderColumns = new List<ColumnDescriptor>();
	internal List<ColumnDescriptor> WriterColumns = new List<ColumnDescriptor>();
	internal bool HasIdentity;
	internal IDataSource DataSource;
	internal int BatchSize;
	internal int Timeout;
	internal List<DataColumn> SchemaColumns;
	internal string TableName;
	internal bool IsTempTable;
	internal string SchemaName;
	internal ColumnGroup PrimaryKey;
	internal bool KeepIdentity;
	internal TableDescriptor Table;
	internal string ServerVersion;
	/// <summary>
	/// ConcurrentDictionary allows this string-to-string cache to be read and filled from several
	/// threads without outside locking.
	/// </summary>
	internal ConcurrentDictionary<string, string> NameCache = new ConcurrentDictionary<string, string>();
	internal bool IsTransactional;
	internal int RetryCount;
}
#endregion

#region MappedColumn (class)
class MappedColumn {
	public string Name;
	public string ColumnName;
	public object DefaultValue;
	public string DataTypeName;
	public bool IsNullableColumn;
	public bool IsPrimaryKeyColumn;
	public int Precision;
	public int Scale;
	public string CollationName;
	public string DefaultExpression;
	public int MaxLength;
	public int Position;
}
#endregion

#region ColumnGroup (class)
class ColumnGroup {
	public List<string> Values;
	public bool IsUnique;
	public bool IsClustered;
	public string Name;
}
#endregion

#region TableDescriptor (class)
class TableDescriptor {
	internal List<MappedColumn> Columns = new List<MappedColumn>();
	internal MappedColumn IdentityColumn;
	/// <summary>
	/// The default string comparer makes this lookup case-sensitive, unlike ColumnsByNameIgnoreCase
	/// below; "Id" and "ID" are different keys here.
	/// </summary>
	internal Dictionary<string, MappedColumn> ColumnsByName = new Dictionary<string, MappedColumn>();
	public List<ColumnGroup> Indexes;
	/// <summary>
	/// OrdinalIgnoreCase makes "Id" and "ID" collide, so adding both through Add would throw on the
	/// second one.
	/// </summary>
	internal Dictionary<string, MappedColumn> ColumnsByNameIgnoreCase = new Dictionary<string, MappedColumn>(StringComparer.OrdinalIgnoreCase);
	internal string Name;
	internal HashSet<string> NamesIgnoreCase = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
	internal List<MappedColumn> ColumnsSnapshot = new List<MappedColumn>();
	public ColumnGroup KeyIndex;
	internal string ServerVersionText;
	/// <summary>
	/// Null means not yet computed; IsLegacyAzure fills it on first read.
	/// </summary>
	internal bool? LegacyAzureCache;
	internal bool HasComputedColumns;
	internal bool HasTriggers;
	internal bool HasForeignKeys;
	internal bool HasCheckConstraints;
	internal bool HasDefaults;
	public string SchemaText;
	/// <summary>
	/// Computed once and then served from LegacyAzureCache, so ServerVersionText must be set before
	/// the first read; later changes to it are not picked up.
	/// </summary>
	internal bool IsLegacyAzure 
{
		get{
			if (!this.LegacyAzureCache.HasValue) {
				{
					this.LegacyAzureCache = false;
					// Text without " Azure ", including null text, leaves the result false without
					// parsing.
					if (this.ServerVersionText != null && this.ServerVersionText.Contains(" Azure ")) {
						try {
							// Takes the text after the first '-' and before its first '.', as an
							// integer. Example: "X Azure Y - 11.0.2000" gives " 11.0.2000", then "
							// 11", then 11, and 11 < 12 gives true; "12.0" gives false.
							if (Convert.ToInt32(this.ServerVersionText.Split('-')[1].Split('.')[0].Trim()) < 12) {
								this.LegacyAzureCache = true;
							}
						}
						catch (Exception) {
							{
								// A missing '-' (index out of range) or a non-numeric segment
								// (format error) lands here, so text that cannot be parsed counts
								// as not legacy.
								this.LegacyAzureCache = false;
							}
						}
					}
				}
			}
			return this.LegacyAzureCache.Value;
		}
	}
}
#endregion

#region FnvHasher (class)
sealed class FnvHasher {
	/// <summary>
	/// 32-bit FNV-1a over UTF-16 chars rather than bytes: start from the offset basis, XOR in each
	/// whole char, then multiply by the FNV prime. Null returns 0, while "" returns the offset
	/// basis 2166136261, so the two hash differently.
	/// </summary>
	internal static uint ComputeHash(string i)
	{
		uint s;
		string @as;
		s = 0;
		@as = i;
		if ((@as != null)) {
			{
				s = unchecked((uint)(-2128831035));
				{
					int by;
					by = 0;
					while ((by < i.Length)) {
						{
							// The multiplication wraps modulo 2^32 in the default unchecked
							// context, which keeps the value within uint.
							s = ((i[by] ^ s) * 16777619);
							by += 1;
						}
					}
				}
			}
		}
		return s;
	}
}
#endregion

#region IDataSource (interface)
interface IDataSource : IDisposable {
	bool IsStreaming {
		get;
	}
	bool HasElement {
		get;
	}
	int Count {
		get;
	}
	int Position {
		get;
		set;
	}
	object Source {
		get;
	}
	bool MoveNext();
	bool MoveLast();
	bool MoveAt(int position);
	/// <summary>
	/// Returns a separate IDataSource that covers the next batchSize elements.
	/// </summary>
	IDataSource GetNextBatch(int batchSize);
	object GetElementAt(int ordinal);
	System.Data.IDataReader ToDataReader();
	System.Data.IDataReader ToDataReader(IEnumerable<IAccessor> acessors);
	IAccessor CreateAccessor(string accessorExpresionPath);
	IAccessor CreateAccessor(params MemberInfo[] members);
	IAccessor CreateAccessor(Accessor accessor);
	IAccessor CreateIndexerAccessor(int ordinal);
	IAccessor CreateIndexerAccessor(string name);
	object GetValue(IAccessor accessor);
	System.Type GetValueType(IAccessor accessor);
	void SetValue(IAccessor accessor, object value);
	void SetValue(int position, IAccessor accessor, object value);
}
#endregion

#region IAccessor (interface)
interface IAccessor {
	bool AutoTruncate {
		get;
		set;
	}
	int AutoTruncateSize {
		get;
		set;
	}
	bool IsSpecial {
		get;
	}
	/// <summary>
	/// The parameterless GetValue and SetValue overloads take no target object, while the obj
	/// overloads read from or write to the object passed in.
	/// </summary>
	System.Type GetValueType(object obj);
	object GetValue();
	object GetValue(IEnumerable<object> parameterValues);
	object GetValue(params object[] parameterValues);
	/// <summary>
	/// C# binds a call with one non-array argument to this overload rather than the params one, so
	/// parameter values for an indexer must be passed as an object[] to reach GetValue(params
	/// object[]).
	/// </summary>
	object GetValue(object obj);
	object GetValue(object obj, IEnumerable<object> parameterValues);
	object GetValue(object obj, params object[] parameterValues);
	void SetValue(object value);
	void SetValue(object value, IEnumerable<object> parameterValues);
	void SetValue(object value, params object[] parameterValues);
	/// <summary>
	/// A call with two plain objects binds here, setting value on obj, and not to SetValue(object
	/// value, params object[]), which needs an explicit array.
	/// </summary>
	void SetValue(object obj, object value);
	void SetValue(object obj, object value, IEnumerable<object> parameterValues);
	void SetValue(object obj, object value, params object[] parameterValues);
}
#endregion

#region ITypedAccessor<T0> (interface)
/// <summary>
/// The out variance lets an ITypedAccessor&lt;string&gt; be used as ITypedAccessor&lt;object&gt;.
/// The new members hide the object-returning IAccessor ones only when called through this interface
/// type.
/// </summary>
interface ITypedAccessor<out T0> : IAccessor {
	new T0 GetValue();
	new T0 GetValue(IEnumerable<object> parameterValues);
	new T0 GetValue(params object[] parameterValues);
	new T0 GetValue(object obj);
	new T0 GetValue(object obj, IEnumerable<object> parameterValues);
	new T0 GetValue(object obj, params object[] parameterValues);
}
#endregion

#region IRowWriter (interface)
interface IRowWriter {
	void SetValue(int position, IAccessor accessor, object value);
	object GetValue(IAccessor p0);
	void SetColumns(List<ColumnDescriptor> p0);
	object GetValueAt(int p0);
}
#endregion

#region IAdvancedHolder (interface)
interface IAdvancedHolder {
	object InternalAdvanced {
		get;
	}
}
#endregion

#region DatabaseKind (enum)
enum DatabaseKind {
	Default = 0,
	Standard = 1,
	Extended = 2,
	Legacy = 3,
	Cloud = 4,
	Hybrid = 5,
	Local = 6,
	Remote = 7,
	Custom = 8,
}
#endregion

#region ConnectionMode (enum)
enum ConnectionMode {
	Default = 0,
}
#endregion

#region ToggleState (enum)
enum ToggleState {
	Disabled = 0,
	Enabled = 1,
}
#endregion

#region SourceKind (enum)
enum SourceKind {
	Default = 0,
	Manual = 1,
	Explicit = 2,
	Inherited = 3,
}
#endregion

namespace GarbeNia {
	public class LicenseManager {
		internal static ConcurrentBag<Tuple<string, string>> Licenses;
		/// <summary>
		/// Each of the three name/key setting pairs is registered only when both values are
		/// non-empty; the first test is written as !(A || B), which is equivalent to the other two.
		/// An exception from AddLicense here reaches callers as a TypeInitializationException on
		/// first use of LicenseManager.
		/// </summary>
		static LicenseManager()
		{
			Licenses = new ConcurrentBag<Tuple<string, string>>();
			{
				if ((!(string.IsNullOrEmpty(ConfigurationManager.AppSettings["Z_BulkOperations_LicenseName"]) || string.IsNullOrEmpty(ConfigurationManager.AppSettings["Z_BulkOperations_LicenseKey"])))) {
					{
						AddLicense(ConfigurationManager.AppSettings["Z_BulkOperations_LicenseName"], ConfigurationManager.AppSettings["Z_BulkOperations_LicenseKey"]);
					}
				}
				if ((!string.IsNullOrEmpty(ConfigurationManager.AppSettings["Z_EntityFramework_Extensions_LicenseName"]) && !string.IsNullOrEmpty(ConfigurationManager.AppSettings["Z_EntityFramework_Extensions_LicenseKey"]))) {
					{
						AddLicense(ConfigurationManager.AppSettings["Z_EntityFramework_Extensions_LicenseName"], ConfigurationManager.AppSettings["Z_EntityFramework_Extensions_LicenseKey"]);
					}
				}
				if ((!string.IsNullOrEmpty(ConfigurationManager.AppSettings["Z_Dapper_Plus_LicenseName"]) && !string.IsNullOrEmpty(ConfigurationManager.AppSettings["Z_Dapper_Plus_LicenseKey"]))) {
					{
						AddLicense(ConfigurationManager.AppSettings["Z_Dapper_Plus_LicenseName"], ConfigurationManager.AppSettings["Z_Dapper_Plus_LicenseKey"]);
					}
				}
			}
		}
		
		/// <summary>
		/// Same as the overload below but discards the message; both pass null for the two bool?
		/// flags instead of explicit values.
		/// </summary>
		public static bool ValidateLicense(ProviderType provider = ProviderType.SqlServer)
		{
			string i;
			return iv.cil(out i, provider, (bool?)null, (bool?)null);
		}
		
		public static bool ValidateLicense(out string errorMessage, ProviderType provider = ProviderType.SqlServer)
		{
			return iv.cil(out errorMessage, provider, (bool?)null, (bool?)null);
		}
		
		public static bool ValidateLicense(out string errorMessage, ProviderType provider, bool isEntityFramework, bool isDapper)
		{
			return iv.cil(out errorMessage, provider, isEntityFramework, isDapper);
		}
		
		/// <summary>
		/// The checks run in a fixed order. The iv.cnr test comes first, then the placeholder texts
		/// (compared case-insensitively on the untrimmed input), then null or empty. A placeholder
		/// therefore reports the placeholder message, not the empty one.
		/// </summary>
		public static void AddLicense(string licenseName, string licenseKey)
		{
			if (iv.cnr) {
				throw new Exception("The trial is enabled, a license cannot be added once the trial is enabled. For more information, contact us: info@vendor.example");
			}
			if ((licenseName != null && (licenseName.ToLower() == "licensename" || licenseName.ToLower() == "[licensename]"))) {
				throw new Exception("The License name cannot be the placeholder \'[licenseName]. Make sure to use the license name provided.");
			}
			if ((licenseKey != null && (licenseKey.ToLower() == "licensekey" || licenseKey.ToLower() == "[licensekey]"))) {
				throw new Exception("The License key cannot be the placeholder \'[licenseKey]. Make sure to use the license key provided.");
			}
			if ((string.IsNullOrEmpty(licenseName))) {
				throw new Exception("The License Name cannot be null or empty.");
			}
			if ((string.IsNullOrEmpty(licenseKey))) {
				throw new Exception("The License Key cannot be null or empty.");
			}
			string s;
			string @as;
			// Duplicates are compared after trimming, with case-sensitive ordinal equality.
			// AddLicense(" A ", "K") followed by AddLicense("A", "K ") stores one pair, and the
			// second call returns without adding.
			foreach (Tuple<string, string> by in Licenses) {
				s = licenseName.Trim();
				@as = licenseKey.Trim();
				if ((by.Item1 == s && by.Item2 == @as)) {
					return;
				}
			}
			Licenses.Add(new Tuple<string, string>(licenseName.Trim(), licenseKey.Trim()));
		}
	}
	public class LogEntry {
	}
	/// <summary>
	/// The values differ from BulkOperationActionType, where Insert is 0 and Delete is 1, so
	/// casting an int between the two enums swaps Insert and Delete.
	/// </summary>
	public enum AuditActionType {
		Delete = 0,
		Insert = 1,
		Update = 2,
	}
	public enum AuditModeType {
		IncludeAll = 0,
		ExcludeAll = 1,
	}
	public enum AutoMapType {
		ByName = 0,
		ByOrdinal = 1,
		ByIndexerName = 2,
	}
	enum BulkOperationActionType {
		Insert = 0,
		Delete = 1,
		Update = 2,
		Merge = 3,
		DeleteFromQuery = 4,
		UpdateFromQuery = 5,
		SaveChanges = 6,
		Synchronize = 7,
	}
	public enum CaseSensitiveType {
		Sensitive = 0,
		Insensitive = 1,
		SourceInsensitive = 2,
		DestinationInsensitive = 3,
	}
	/// <summary>
	/// Inherit takes 0 and shifts the other values by one compared with AuditModeType, so a numeric
	/// cast between the two does not keep the meaning.
	/// </summary>
	public enum ColumnMappingAuditModeType {
		Inherit = 0,
		Include = 1,
		Exclude = 2,
	}
	/// <summary>
	/// Inherit at 0 shifts every value by one relative to CaseSensitiveType; Sensitive is 1 here
	/// but 0 there, so convert by name, not by number.
	/// </summary>
	public enum ColumnMappingCaseSensitiveType {
		Inherit = 0,
		Sensitive = 1,
		Insensitive = 2,
		SourceInsensitive = 3,
		DestinationInsensitive = 4,
	}
	/// <summary>
	/// FormulaOutput is declared as its own value, 5, rather than built as a flag combination; 4 |
	/// 1 gives 5, but this enum is not marked [Flags].
	/// </summary>
	public enum ColumnMappingDirectionType {
		None = 0,
		Input = 1,
		Output = 2,
		InputOutput = 3,
		Formula = 4,
		FormulaOutput = 5,
	}
	public enum ColumnMappingFormulaType {
		None = 0,
		UpdateIfNotNull = 1,
	}
}
