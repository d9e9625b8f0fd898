using System;
using System.Collections.Generic;

namespace GarbeNia
{
    /// <summary>One row an audited bulk operation inserted, updated or deleted, with its values.</summary>
    public class AuditEntry
    {
        public AuditActionType Action { get; set; }

        public DateTime Date { get; set; }

        /// <summary>The table name as the operation wrote it in SQL.</summary>
        public string TableName { get; set; }

        /// <summary>The table name without escaping.</summary>
        public string RawTableName { get; set; }

        public List<AuditEntryItem> Values { get; set; } = new List<AuditEntryItem>();
    }
}
