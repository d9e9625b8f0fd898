/*
 * Holds the state of one bulk batch: its options, source and column mappings, connection, command
 * and transaction objects, the StartIndex and EndIndex bounds, a result table and nested child
 * batches. Its only logic derives the sequence index table name.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using GarbeNia;

internal class BulkBatch
{
    #region Property

    public DataSource2 Mappings;
    public BatchOptions Configuration;
    public List<BulkBatch> ChildBatches;

    public int BatchSize;

    public BulkOperation Operation;
    public OwnedConnection Adapter;
    public DataSource2 ColumnMappings;
    public int StartIndex;
    public int EndIndex;
    public bool IsExternalConnection;
    public bool IsTemporaryTableUsed;
    public DataTable Table;
    public object Connection;
    public object Command;
    public string TableName;
    public DbTransaction Transaction;
    public object Parameters;
    public object Translator;
    public object Sequence;

    public bool? IsOutputEnabled;

    public bool IsSynchronized;

    public string SequenceIndexTableName
    {
        get
        {
            // TableName needs at least three characters or Substring throws; e.g. "ABC_Orders"
            // gives "ZZY_Orders". When UseOracleGlobalSequenceIndexTable is set, the shared
            // DefaultSequenceName is used instead.
            return !Operation.UseOracleGlobalSequenceIndexTable ? ("ZZY" + TableName.Substring(3)) : DefaultSequenceName;
        }
    }

    const string DefaultSequenceName = "QUARORIX_SEQUENCE_INDEX_V1";

    /// <summary>
    /// The parameterless Lazy creates an empty List on the first read of Value, and every later
    /// read returns that same list.
    /// </summary>
    public Lazy<List<string>> LazyColumnNames = new Lazy<List<string>>();
    #endregion
}
