using System.Collections.Generic;

#pragma warning disable CS1591

namespace SelnoRen.Sql
{
    /// <summary>
    /// Represents the options that is valid only for SQL Server databases.
    /// </summary>
    public class SqlServerTruncateTableOptions
    {
        /// <summary>
        /// Gets or sets PartitionNumbers.
        /// </summary>
        public System.Collections.Generic.List<int> PartitionNumbers { get; set; }
    }
}
