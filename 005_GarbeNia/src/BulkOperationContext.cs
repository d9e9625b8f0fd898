/*
 * Carries the mutable state of one bulk operation run: data iterators, batch position and size,
 * connection scope, transaction, staging table, result slots and child contexts. Every property
 * reads through BulkOperation, so that field must be set before any property is read.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Collections.Generic;
using System.Linq.Expressions;

using GarbeNia;

internal class BulkOperationContext
{
    public AccessorIteratorBase Iterator;
    public BatchKind Kind;
    public List<BulkOperationContext> ChildContexts;
    public int BatchSize;
    public BulkOperation BulkOperation;
    public DisposableConnection ConnectionScope;
    public AccessorIteratorBase BatchIterator;
    public int BatchOffset;
    public int RowCount;
    /// <summary>
    /// The Lazy builds an empty list with its parameterless constructor only on the first read of
    /// Value, so a context that never reads column names creates none.
    /// </summary>
    public Lazy<List<string>> CachedColumnNames = new Lazy<List<string>>();

    public bool UseMemorySource;
    public bool UseOutputColumns;
    public DataTable StagingTable;
    public object Source;
    public object Destination;
    public string TableName;
    public DbTransaction ActiveTransaction;
    public object Result;
    public object ScratchState;
    public object CustomState;
    public bool? IsIdentityInsert;
    public bool? IsOutputEnabled;

    /// <summary>
    /// The temporary table name is "ZZZ_" followed by BulkOperation.Context.DestinationTableName. It requires
    /// BulkOperation and its Context to be set.
    /// </summary>
    /// <summary>The action, and the temporary-table options, of the operation this context runs.</summary>
    public BulkOperationActionType OperationType { get { return this.BulkOperation.Action; } }
    public bool IsPersisted { get { return this.BulkOperation.TemporaryTablePersist; } }
    public bool IsCreated { get { return this.BulkOperation.TemporaryTableCreate; } }

    public string TempTableName { get { return "ZZZ_" + this.BulkOperation.Context.DestinationTableName; } }
    /// <summary>
    /// With the flag off, the name is "ZZY" plus TableName from its fourth character on, so
    /// "ZZZ_Orders" becomes "ZZY_Orders". TableName must be set and at least three characters long,
    /// or Substring throws.
    /// </summary>
    public string SequenceIndexTableName { get { return this.BulkOperation.UseOracleGlobalSequenceIndexTable ? "QUARORIX_SEQUENCE_INDEX_V1" : "ZZY" + this.TableName.Substring(3); } }
}
