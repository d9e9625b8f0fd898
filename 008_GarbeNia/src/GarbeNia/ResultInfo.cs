using System;
using System.Collections.Generic;

namespace GarbeNia
{
    /// <summary>
    /// Represents the result of a bulk operation.
    /// </summary>
    public class ResultInfo
    {
        /// <summary>
        /// Rows affected by the bulk operation.
        /// </summary>
        public int RowsAffected { get; set; }

        /// <summary>
        /// Rows affected by the bulk operation.
        /// </summary>
        public int RowsAffectedInserted { get; set; }

        /// <summary>
        /// Rows affected by the bulk operation.
        /// </summary>
        public int RowsAffectedUpdated { get; set; }

        /// <summary>
        /// Rows affected by the bulk operation.
        /// </summary>
        public int RowsAffectedDeleted { get; set; }

        /// <summary>
        /// Rows affected by the bulk operation.
        /// </summary>
        public int RowsAffectedSoftDeleted { get; set; }

        /// <summary>
        /// Entity type used for the BulkOperation.
        /// </summary>
        public Type Type { get; set; }

        /// <summary>
        /// Rows affected for each table name used during the bulk operation.
        /// </summary>
        public Dictionary<string, ResultInfo> ResultByTableName { get; set; } = new Dictionary<string, ResultInfo>();
    }
}
