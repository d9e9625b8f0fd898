using System;
using System.Collections.Generic;

namespace GarbeNia
{
    /// <summary>
    /// A Bulk Operation result information
    /// </summary>
    public class ResultInfo
    {
        /// <summary>
        /// Plain fields with no synchronization, so concurrent writers must coordinate outside this
        /// class.
        /// </summary>
        private int _rowsAffected;
        private int _rowsAffectedInserted;
        private int _rowsAffectedUpdated;
        private int _rowsAffectedDeleted;
        private int _rowsAffectedSoftDeleted;

        /// <summary>
        /// Total RowsAffected.
        /// </summary>
        public int RowsAffected
        {
            get { return _rowsAffected; }
            // Setters do not keep RowsAffected equal to the sum of the per-kind counts; whoever
            // fills the object keeps them consistent.
            set { _rowsAffected = value; }
        }

        /// <summary>
        /// Total records inserted.
        /// </summary>
        public int RowsAffectedInserted
        {
            get { return _rowsAffectedInserted; }
            set { _rowsAffectedInserted = value; }
        }

        /// <summary>
        /// Total records updated.
        /// </summary>
        public int RowsAffectedUpdated
        {
            get { return _rowsAffectedUpdated; }
            set { _rowsAffectedUpdated = value; }
        }

        /// <summary>
        /// Total records deleted.
        /// </summary>
        public int RowsAffectedDeleted
        {
            get { return _rowsAffectedDeleted; }
            set { _rowsAffectedDeleted = value; }
        }

        /// <summary>
        /// Total records soft deleted.
        /// </summary>
        public int RowsAffectedSoftDeleted
        {
            get { return _rowsAffectedSoftDeleted; }
            set { _rowsAffectedSoftDeleted = value; }
        }

        /// <summary>
        /// Mapping Type
        /// </summary>
        public Type Type
        {
            get { return _type; }
            set { _type = value; }
        }

        /// <summary>
        /// All result detail by table name. This collection will return more than one element when operating with a split mapping or TPT inheritance mapping.
        /// </summary>
        public Dictionary<string, ResultInfo> ResultByTableName
        {
            // Each nested ResultInfo holds one table's counts; split or TPT mappings produce one
            // entry per table.
            get { return _resultByTableName; }
            set { _resultByTableName = value; }
        }

        /// <summary>
        /// Starts empty rather than null, so readers can enumerate it without a null check. The
        /// setter can still assign null.
        /// </summary>
        Dictionary<string, ResultInfo> _resultByTableName = new Dictionary<string, ResultInfo>();
        private Type _type;
    }
}
