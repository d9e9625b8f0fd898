using System;
using System.Collections.Generic;
using System.Linq;

namespace GarbeNia.Internal.InformationSchema
{
    /// <summary>
    /// The destination table as the database describes it: its columns, keys, identity and
    /// indexes. Each schema provider fills one and it is cached by name.
    /// </summary>
    public class Table
    {
        public string Name;

        public List<Column> Columns = new List<Column>();

        public List<Column> PrimaryKeys = new List<Column>();

        /// <summary>The identity (auto-increment) column, or null.</summary>
        public Column IdentityColumn;

        internal Dictionary<string, Column> ColumnsByName = new Dictionary<string, Column>();

        /// <summary>The first column for each name compared without case.</summary>
        internal Dictionary<string, Column> ColumnsByNameInsensitive = new Dictionary<string, Column>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Names that two columns share when case is ignored.</summary>
        internal List<string> DuplicateInsensitiveColumnNames = new List<string>();

        internal List<IndexInfo> Indexes = new List<IndexInfo>();

        internal IndexInfo PrimaryKeyIndex;

        /// <summary>The sequence behind the identity column (Oracle).</summary>
        internal string IdentitySequenceName;

        /// <summary>The in-memory table object of a provider without SQL (Effort).</summary>
        internal dynamic EntityTable;

        internal bool IsFromCache;

        internal bool IsSqlAzure;

        internal bool UseTableVariable;

        internal bool UseMergeStatement;

        internal bool HasSimpleColumnFilter;

        internal bool HasTriggers;

        internal bool HasComputedColumns;

        internal bool IsSystemVersioned;

        internal bool IsSqlAzureDw;

        /// <summary>
        /// A copy with its own lists and dictionaries; the column objects are shared.
        /// </summary>
        internal Table Clone()
        {
            var table = (Table)MemberwiseClone();
            table.Columns = new List<Column>(Columns);
            table.PrimaryKeys = new List<Column>(PrimaryKeys);
            table.ColumnsByName = new Dictionary<string, Column>(ColumnsByName);
            table.ColumnsByNameInsensitive = new Dictionary<string, Column>(ColumnsByNameInsensitive, StringComparer.OrdinalIgnoreCase);
            table.DuplicateInsensitiveColumnNames = new List<string>(DuplicateInsensitiveColumnNames);
            table.Indexes = new List<IndexInfo>(Indexes);
            return table;
        }

        /// <summary>The destination name is a synonym of another table.</summary>
        internal bool IsSynonym;

        /// <summary>
        /// The columns by name without case. Two columns whose names differ only by case keep the
        /// first one.
        /// </summary>
        internal Dictionary<string, Column> GetSchemaColumnInsensitiveDictionary(BulkOperation bulkOperation)
        {
            var dictionary = new Dictionary<string, Column>(StringComparer.OrdinalIgnoreCase);

            foreach (var column in Columns)
            {
                if (!dictionary.ContainsKey(column.Name))
                {
                    dictionary.Add(column.Name, column);
                }
            }

            return dictionary;
        }

        /// <summary>The columns by their exact name.</summary>
        internal Dictionary<string, Column> GetSchemaColumnSensitiveDictionary(BulkOperation bulkOperation)
        {
            var dictionary = new Dictionary<string, Column>();

            foreach (var column in Columns)
            {
                dictionary[column.Name] = column;
            }

            return dictionary;
        }

        /// <summary>
        /// The names, normalized as FindColumn normalizes them, that two columns share when case
        /// is ignored: a name found there cannot pick one column.
        /// </summary>
        internal HashSet<string> GetSchemaColumnConflictsInsensitiveList(BulkOperation bulkOperation)
        {
            var names = Columns.Select(x => bulkOperation.UseSmartMatchNames ? x.Name.Replace(".", "").Replace("_", "").Replace(" ", "") : x.Name.Replace(".", "_"));
            return new HashSet<string>(names.GroupBy(x => x, StringComparer.OrdinalIgnoreCase).Where(x => x.Count() > 1).Select(x => x.Key), StringComparer.OrdinalIgnoreCase);
        }
    }
}
