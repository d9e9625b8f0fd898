namespace GarbeNia.Internal.InformationSchema
{
    /// <summary>
    /// A destination table as the provider's schema query describes it: its columns with
    /// lookups by name, keys, identity, indexes and the server facts the SQL builders check.
    /// </summary>
    public class Table
    {
        public string Name;
        public string ServerVersion;
        public string SequenceName;
        public string IdentitySequenceName;

        public List<Column> Columns = new List<Column>();
        public List<Column> PrimaryKeys = new List<Column>();
        public Column IdentityColumn;

        public Dictionary<string, Column> ColumnsByName = new Dictionary<string, Column>();
        public Dictionary<string, Column> ColumnsByNameIgnoreCase = new Dictionary<string, Column>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Names that two columns share when case is ignored.</summary>
        public HashSet<string> DuplicateColumnNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        internal List<ColumnOptions> Indexes = new List<ColumnOptions>();
        internal ColumnOptions PrimaryKeyIndex;

        /// <summary>The provider's own table object (Effort in-memory tables).</summary>
        public object DbObject;

        public bool HasInsertTrigger;
        public bool HasUpdateTrigger;
        public bool HasDeleteTrigger;
        public bool IsSynonym;
        public bool HasUserDefinedType;
        public bool how;
        public bool hoz;

        /// <summary>Set for tables that belong to one session and are kept out of the schema cache.</summary>
        public bool SkipCache;

        public bool AllowMappedPrimaryKey;
        public bool ForceMergeStatement;
        public bool UseMergeForDelete;
        public bool UseTableVariable;
        public bool UsingMergeHoldlockSemantices;

        /// <summary>Whether the MySQL server accepts LOAD DATA LOCAL INFILE; null until asked.</summary>
        public bool? LocalInfile;

        public bool HasTrigger => HasInsertTrigger || HasUpdateTrigger || HasDeleteTrigger;

        public bool IsSqlServer => ServerVersion != null && ServerVersion.Contains("SQL Server");

        public bool IsSqlServer2008 => ServerVersion != null && ServerVersion.Contains("SQL Server 2008");

        public bool IsSqlAzure => ServerVersion != null && ServerVersion.Contains("Azure");

        internal Dictionary<string, Column> GetColumnsByName(BulkOperation bulkOperation)
        {
            return ColumnsByName;
        }

        internal Dictionary<string, Column> GetColumnsByNameIgnoreCase(BulkOperation bulkOperation)
        {
            return ColumnsByNameIgnoreCase;
        }

        internal HashSet<string> GetDuplicateColumnNames(BulkOperation bulkOperation)
        {
            return DuplicateColumnNames;
        }
    }
}
