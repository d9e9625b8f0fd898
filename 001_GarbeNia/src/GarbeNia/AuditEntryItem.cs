namespace GarbeNia
{
    /// <summary>One column of an audited row: its value before and after the action.</summary>
    public class AuditEntryItem
    {
        public string ColumnName { get; set; }

        public object OldValue { get; set; }

        public object NewValue { get; set; }
    }
}
