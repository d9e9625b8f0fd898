using System;
using System.Collections.Generic;
using GarbeNia;

namespace GarbeNia.Internal.InformationSchema
{
    /// <summary>
    /// A destination table as read from the database schema: its columns, keys, identity column
    /// and the lookups a bulk operation uses to match source members to columns.
    /// </summary>
    public class Table
    {
        internal string Name;
        internal string FullName;
        internal string ServerInformation;
        internal string SequenceName;
        internal string FullSequenceIdentityName;
        internal string ReadSql;
        internal object TableInfo;

        internal List<Column> Columns = new List<Column>();
        internal List<Column> PrimaryKeys = new List<Column>();
        internal Column IdentityColumn;

        /// <summary>Columns by exact name.</summary>
        internal Dictionary<string, Column> ColumnsByName = new Dictionary<string, Column>();

        /// <summary>Columns by name whatever the case; the first of names differing only by case wins.</summary>
        internal Dictionary<string, Column> ColumnsByNameInsensitive = new Dictionary<string, Column>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Names that stand more than once when the case is ignored.</summary>
        internal HashSet<string> DuplicateNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        internal List<LoadOptions> Indexes = new List<LoadOptions>();
        internal LoadOptions PrimaryKeyIndex;

        internal bool HasInsertTrigger;
        internal bool HasUpdateTrigger;
        internal bool HasDeleteTrigger;
        internal bool HasNullableColumn;
        internal bool HasTemporaryTable;
        internal bool HasUserDefineMapping;
        internal bool IsInformationIncomplete;
        internal bool IsResolvedFromTemporaryTable;
        internal bool IsSqlAzure;
        internal bool AvoidUseGlobalTempTable;
        internal bool UseTableVariable;
        internal bool UseMergeStatement;

        /// <summary>Whether the server takes LOAD DATA LOCAL INFILE (MySQL bulk copy); null until checked.</summary>
        internal bool? IsLocalInfileEnabled;
        internal bool IsNotCacheable;
        internal bool ResolveExtendedProperties;

        /// <summary>
        /// The columns a source member name may match: by exact name when the operation is case
        /// sensitive, else whatever the case.
        /// </summary>
        internal Dictionary<string, Column> GetAvailableColumns(BulkOperation operation)
        {
            return operation.CaseSensitive2 ? ColumnsByName : ColumnsByNameInsensitive;
        }

        /// <summary>The columns by exact name, whatever the operation's case sensitivity.</summary>
        internal Dictionary<string, Column> GetColumnPrimaryKeySmart(BulkOperation operation)
        {
            return ColumnsByName;
        }

        /// <summary>
        /// Names that can't be matched to one column: those standing more than once when the case
        /// is ignored, unless the operation is case sensitive.
        /// </summary>
        internal HashSet<string> GetColumnComputedSmart(BulkOperation operation)
        {
            return operation.CaseSensitive2 ? new HashSet<string>() : DuplicateNames;
        }
    }
}
