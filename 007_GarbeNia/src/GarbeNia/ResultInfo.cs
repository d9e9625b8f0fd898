using System;
using System.Collections.Generic;

namespace GarbeNia
{
    /// <summary>The rows a bulk operation affected, in total and by table.</summary>
    public class ResultInfo
    {
        public Type Type { get; set; }
        public int RowsAffected { get; set; }
        public int RowsAffectedInserted { get; set; }
        public int RowsAffectedUpdated { get; set; }
        public int RowsAffectedDeleted { get; set; }
        public int RowsAffectedSoftDeleted { get; set; }
        public Dictionary<string, ResultInfo> ResultByTableName { get; set; } = new Dictionary<string, ResultInfo>();
    }
}
