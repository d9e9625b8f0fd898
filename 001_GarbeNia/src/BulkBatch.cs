/// <summary>
/// Holds one batch of a bulk operation as public fields, with only two computed names.
/// TemporaryTableName puts a fixed prefix before the operation context's UniqueId, so Operation and
/// its Context must be set before it is read. SequenceIndexTableName returns a fixed name when the
/// operation's global sequence-index flag is on. Otherwise it swaps the first three characters of
/// TableName, so "ZZZ_abc" becomes "ZZY_abc", and it throws if TableName is null or shorter than
/// three characters.
/// </summary>
internal class BulkBatch
{
    public ColumnSource Mappings;

    public ColumnKind Options;

    public System.Collections.Generic.List<BulkBatch> ChildBatches;

    public int BatchSize;

    public GarbeNia.BulkOperation Operation;

    public ConnectionHolder Context;

    public ColumnSource Destination;

    public int BatchNumber;

    public int RowCount;

    public bool IsRunning;

    public bool IsCompleted;

    public System.Data.DataTable BatchTable;

    public object State;

    public object Result;

    public string TableName;

    public System.Data.Common.DbTransaction ActiveTransaction;

    public System.Lazy<System.Collections.Generic.List<string>> PendingColumns = new System.Lazy<System.Collections.Generic.List<string>>();

    public object CachedKey;

    public object CachedValue;

    public object Marker;

    public System.Nullable<bool> HasIdentity;

    public System.Nullable<bool> ForceOutput;

    public string TemporaryTableName
    {
        get
        {
            return "ZZZ_" + Operation.Context.UniqueId;
        }
    }

    public string SequenceIndexTableName
    {
        get
        {
            if (!Operation.UseOracleGlobalSequenceIndexTable)
                return "ZZY" + TableName.Substring(3);
            return "QUARORIX_SEQUENCE_INDEX_V1";
        }
    }
}
