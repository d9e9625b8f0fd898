namespace GarbeNia
{
    /// <summary>One audited row: the table, when, which action, and the old and new column values.</summary>
    public class AuditEntry
    {
        public string TableName { get; set; }

        public DateTime Date { get; set; }

        public AuditActionType Action { get; set; }

        public List<AuditEntryItem> Values { get; set; } = new List<AuditEntryItem>();
    }
}
