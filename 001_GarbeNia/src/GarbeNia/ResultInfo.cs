using System;
using System.Collections.Generic;

namespace GarbeNia
{
    /// <summary>The rows a bulk operation affected, in all and by kind, and by table.</summary>
    public class ResultInfo
    {
        public int RowsAffected { get; set; }

        public int RowsAffectedInserted { get; set; }

        public int RowsAffectedUpdated { get; set; }

        public int RowsAffectedDeleted { get; set; }

        public int RowsAffectedSoftDeleted { get; set; }

        /// <summary>The entity type of the rows of a table's entry.</summary>
        public Type Type { get; set; }

        public Dictionary<string, ResultInfo> ResultByTableName { get; set; } = new Dictionary<string, ResultInfo>();
    }
}
