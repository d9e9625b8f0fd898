/*
 * Plain data holder for an audit record: action kind, date, table name, key/value metadata and a
 * list of column items. Each public property reads and writes an internal field that code in the
 * same assembly can also set directly.
 */
namespace GarbeNia
{
    using System;
    using System.Collections.Generic;

    public class AuditEntry
    {
        internal AuditActionType ActionType;
        internal DateTime EntryDate;
        internal Dictionary<object, object> MetaValues;
        internal string TableNameValue;
        internal List<AuditEntryItem> ItemValues;

        public AuditActionType Action { get => ActionType; set => ActionType = value; }

        public DateTime Date { get => EntryDate; set => EntryDate = value; }

        public Dictionary<object, object> Metas { get => MetaValues; set => MetaValues = value; }

        public string TableName { get => TableNameValue; set => TableNameValue = value; }

        public List<AuditEntryItem> Values { get => ItemValues; set => ItemValues = value; }
    }
}
