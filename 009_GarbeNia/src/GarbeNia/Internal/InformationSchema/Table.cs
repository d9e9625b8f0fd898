using System;
using System.Collections.Generic;
using System.Linq;

namespace GarbeNia.Internal.InformationSchema
{
    /// <summary>
    /// Schema of one destination table as read by a provider: its columns, keys, identity and the
    /// lookups by name that column mapping uses.
    /// </summary>
    public class Table
    {
        /// <summary>All the columns of the table, in database order.</summary>
        public List<Column> Columns = new List<Column>();

        /// <summary>The primary key columns of the table.</summary>
        public List<Column> PrimaryKeys = new List<Column>();

        /// <summary>The name of the table.</summary>
        public string Name;

        internal Column IdentityColumn;

        /// <summary>Columns by exact name.</summary>
        internal Dictionary<string, Column> ColumnsDictionary = new Dictionary<string, Column>();

        /// <summary>Columns by name in any casing; the first column of a name is kept.</summary>
        internal Dictionary<string, Column> ColumnsDictionaryInsensitive = new Dictionary<string, Column>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Names found more than once when the casing is ignored.</summary>
        internal HashSet<string> DuplicateColumnNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        internal Dictionary<string, Column> MatchedColumns;
        internal Dictionary<string, Column> MatchedColumnsInsensitive;
        internal HashSet<string> MatchedDuplicateNames;
        internal object SyncRoot = new object();

        internal string ServerVersion;
        internal bool? SqlAzureCache;
        internal string SequenceName;
        internal List<NumericConstants> Indexes;
        internal NumericConstants PrimaryKey;
        internal bool HasInsertTrigger;
        internal bool HasUpdateTrigger;
        internal bool HasDeleteTrigger;
        internal bool IsSynonym;
        internal bool IsTempTable;
        internal bool IsTransactionUnsafe;
        internal bool IsUdtPresent;
        internal bool UseTableVariable;
        internal bool UseMergeStatement;
        internal bool HasDatabaseGeneratedOption;
        internal bool AllowIdentityFallback;
        internal bool? IsLoadLocalInfileAvailable;
        internal object ExternalConnection;
        internal List<Column> OutputColumns;
        internal object EffortTableInfo;

        /// <summary>Gets if the table is hosted on SQL Azure (a server version below 12).</summary>
        public bool IsSqlAzure
        {
            get
            {
                if (!SqlAzureCache.HasValue)
                {
                    SqlAzureCache = false;
                    if (ServerVersion != null && ServerVersion.Contains(" Azure "))
                    {
                        try
                        {
                            SqlAzureCache = Convert.ToInt32(ServerVersion.Split('-')[1].Split('.')[0].Trim()) < 12;
                        }
                        catch (Exception)
                        {
                            SqlAzureCache = false;
                        }
                    }
                }

                return SqlAzureCache.Value;
            }
        }

        internal Dictionary<string, Column> GetColumnsByName(BulkOperation bulk)
        {
            if (!bulk.HasMatchNameRule)
                return ColumnsDictionary;

            EnsureMatchedLookups(bulk);
            return bulk.SourceTableColumns ?? MatchedColumns;
        }

        internal Dictionary<string, Column> GetColumnsByNormalizedName(BulkOperation bulk)
        {
            if (!bulk.HasMatchNameRule)
                return ColumnsDictionaryInsensitive;

            EnsureMatchedLookups(bulk);
            return bulk.TargetTableColumns ?? MatchedColumnsInsensitive;
        }

        internal HashSet<string> GetAmbiguousColumnNames(BulkOperation bulk)
        {
            if (!bulk.HasMatchNameRule)
                return DuplicateColumnNames;

            EnsureMatchedLookups(bulk);
            return bulk.ExcludedNames ?? MatchedDuplicateNames;
        }

        /// <summary>
        /// Builds the lookups keyed by the matched form of each name: without a factory the
        /// underscores are removed ("First_Name" matches "FirstName"). A factory is the
        /// operation's own rule, so its lookups are kept on the operation, not on the shared table.
        /// </summary>
        private void EnsureMatchedLookups(BulkOperation bulk)
        {
            var factory = bulk.MatchNameFactory;

            if (factory == null)
            {
                if (MatchedColumns != null)
                    return;

                lock (SyncRoot)
                {
                    if (MatchedColumns != null)
                        return;

                    Func<string, string> removeUnderscores = name => name.Replace("_", "");
                    MatchedColumnsInsensitive = BuildLookup(ColumnsDictionaryInsensitive, removeUnderscores, StringComparer.OrdinalIgnoreCase);
                    MatchedDuplicateNames = new HashSet<string>(DuplicateColumnNames.Select(removeUnderscores), StringComparer.OrdinalIgnoreCase);
                    MatchedColumns = BuildLookup(ColumnsDictionary, removeUnderscores, StringComparer.Ordinal);
                }
            }
            else if (bulk.SourceTableColumns == null)
            {
                bulk.TargetTableColumns = BuildLookup(ColumnsDictionaryInsensitive, factory, StringComparer.OrdinalIgnoreCase);
                bulk.ExcludedNames = new HashSet<string>(DuplicateColumnNames.Select(factory), StringComparer.OrdinalIgnoreCase);
                bulk.SourceTableColumns = BuildLookup(ColumnsDictionary, factory, StringComparer.Ordinal);
            }
        }

        private static Dictionary<string, Column> BuildLookup(Dictionary<string, Column> columns, Func<string, string> matchName, StringComparer comparer)
        {
            var conflicts = columns.Keys.GroupBy(matchName, comparer).Where(x => x.Count() > 1).ToList();
            if (conflicts.Count > 0)
            {
                var names = string.Join(", ", conflicts.Select(x => "'" + x.First() + "'"));
                throw new Exception("Oops! The option 'MatchNamesWithUnderscores' cannot be used on this table since one of your columns will not be unique: " + names);
            }

            var lookup = new Dictionary<string, Column>(comparer);
            foreach (var pair in columns)
                lookup.Add(matchName(pair.Key), pair.Value);

            return lookup;
        }
    }
}
