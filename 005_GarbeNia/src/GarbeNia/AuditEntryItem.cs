/*
 * Holds one column's name with its new and old values as untyped objects, exposed through
 * properties over internal fields.
 */
namespace GarbeNia
{
    public class AuditEntryItem
    {
        internal string ColumnNameValue;
        internal object NewItemValue;
        internal object OldItemValue;

        public string ColumnName { get => ColumnNameValue; set => ColumnNameValue = value; }

        public object NewValue { get => NewItemValue; set => NewItemValue = value; }

        public object OldValue { get => OldItemValue; set => OldItemValue = value; }
    }
}
