using System;
using System.Collections.Generic;

namespace GarbeNia
{
    /// <summary>One row an audited bulk operation inserted, updated or deleted.</summary>
    public class AuditEntry
    {
        public AuditActionType Action { get; set; }
        public DateTime Date { get; set; }
        public string TableName { get; set; }
        public List<AuditEntryItem> Values { get; set; }
    }
}
