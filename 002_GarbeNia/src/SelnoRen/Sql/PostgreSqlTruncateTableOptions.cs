using System.Collections.Generic;
using System.Linq;

#pragma warning disable CS1591, CS0612, CS3021, IDE1006

namespace SelnoRen.Sql
{
    /// <summary>
    /// Represents the options that is valid only for PostgreSQL databases.
    /// </summary>
    public class PostgreSqlTruncateTableOptions
    {
        /// <summary>
        /// Gets or sets the names of the tables to truncate.
        /// </summary>
        public List<string> TableNames { get; set; }

        /// <summary>
        /// If set to false (the default behavior), the TRUNCATE is performed for the named table and all of its descendant tables, if any.If set to true, only the named table is affected.
        /// </summary>
        public bool UseOnly { get; set; }

        /// <summary>
        /// Automatically restart sequences owned by columns of the truncated table(s). The default behavior is CONTINUE IDENTITY, which does not alters the sequences.
        /// </summary>
        public bool UseRestartIdentity { get; set; }

        /// <summary>
        /// Automatically truncate all tables that have foreign-key references to any of the named tables, or to any tables added to the group due to CASCADE.
        /// </summary>
        public bool UseCascade { get; set; }

        /// <summary>
        /// Default. Refuse to truncate if any of the tables have foreign-key references from tables that are not listed in the command. RESTRICT prevents inadvertently truncating tables
        /// connected by foreign-keys.
        /// </summary>
        public bool UseRestrict { get; set; }
    }
}
