namespace GarbeNia
{
    /// <summary>The rows an operation affected, in total and per destination table.</summary>
    public class ResultInfo
    {
        public int RowsAffected;
        public int RowsAffectedInserted;
        public int RowsAffectedUpdated;
        public int RowsAffectedDeleted;
        public int RowsAffectedSoftDeleted;

        /// <summary>The entity type whose rows the entry counts.</summary>
        public Type Type;

        public Dictionary<string, ResultInfo> ResultByTableName = new Dictionary<string, ResultInfo>();
    }
}
