namespace GarbeNia
{
    /// <summary>The old and new value of one column of an audited row.</summary>
    public class AuditEntryItem
    {
        public string ColumnName { get; set; }

        public object OldValue { get; set; }

        public object NewValue { get; set; }
    }
}
