/*
 * Carries the row counts of a bulk operation, split into inserted, updated, deleted and
 * soft-deleted rows, plus a Type and one nested ResultInfo per table name. Every property only
 * stores and returns its backing field with no checks, so the counts are whatever callers set.
 */
using System;
using System.Collections.Generic;

namespace GarbeNia
{
    public class ResultInfo
    {
        private int _RowsAffected;
        public int RowsAffected { get { return _RowsAffected; } set { _RowsAffected = value; } }

        private int _RowsAffectedInserted;
        public int RowsAffectedInserted { get { return _RowsAffectedInserted; } set { _RowsAffectedInserted = value; } }

        private int _RowsAffectedUpdated;
        public int RowsAffectedUpdated { get { return _RowsAffectedUpdated; } set { _RowsAffectedUpdated = value; } }

        private int _RowsAffectedDeleted;
        public int RowsAffectedDeleted { get { return _RowsAffectedDeleted; } set { _RowsAffectedDeleted = value; } }

        private int _RowsAffectedSoftDeleted;
        public int RowsAffectedSoftDeleted { get { return _RowsAffectedSoftDeleted; } set { _RowsAffectedSoftDeleted = value; } }

        private Type _Type;
        /// <summary>
        /// Holds a System.Type and is null until it is set.
        /// </summary>
        public Type Type { get { return _Type; } set { _Type = value; } }

        /// <summary>
        /// The dictionary starts empty rather than null, but the setter accepts any value,
        /// including null. Keys use the default string comparer, which is ordinal and
        /// case-sensitive, so "Orders" and "orders" are two separate tables.
        /// </summary>
        private Dictionary<String, ResultInfo> _ResultInfoByTableName = new Dictionary<string, ResultInfo>();
        public Dictionary<String, ResultInfo> ResultByTableName { get { return _ResultInfoByTableName; } set { _ResultInfoByTableName = value; } }
    }
}
