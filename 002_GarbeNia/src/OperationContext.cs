using GarbeNia;

/// <summary>
/// One planned step of a bulk operation: what it runs (Stage), on which rows (Source, the index
/// range of the current batch), with which connection and transaction, plus the tables a provider
/// keeps between the steps of a batch.
/// </summary>
internal class OperationContext
{
    public BulkOperation BulkOperation;
    public StageKind Stage;
    public List<OperationContext> GroupActions;

    public AccessorIteratorBase Source;
    public AccessorIteratorBase BatchRecords;
    public object ParameterValues;

    public int BatchSize;
    public int StartIndex;
    public int EndIndex;

    public DisposableConnectionBase ConnectionScope;
    public DbTransaction Transaction;

    public string TemporaryTableName;
    public string IdentityTableName;
    public string LockName;
    public bool IsPersisted;
    public bool IsCreated;

    /// <summary>The rows a statement returned (output values, fetched keys).</summary>
    public DataTable ResultTable;
    public object SourceTable;
    public object DestinationTable;
    public object SubsetTable;

    public bool? UseNamedLock;
    public bool? IsSingleKeyMatch;
    public bool NotifyOnError;
    public bool IsExecuted;

    /// <summary>Tables this step created and that must be dropped when it ends or fails.</summary>
    public Lazy<List<string>> TablesToDrop = new Lazy<List<string>>();
}
