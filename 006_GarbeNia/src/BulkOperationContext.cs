/*
 * Bundles what one bulk operation step works with: the entities and keys, the provider, the schema
 * holder and transaction, the index range, a working table, and any nested child steps, plus a
 * derived sequence index table name.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using GarbeNia;

internal class BulkOperationContext
{
    public IDataSource Entities;
    public DatabaseKind Provider;
    public List<BulkOperationContext> ChildOperations;
    public int Position;
    public BulkOperation Operation;
    public ConnectionHolder Schema;
    public IDataSource Keys;
    public int StartIndex;
    public int EndIndex;
    public DataTable WorkTable;
    public object Source;
    public object Target;
    public string BaseTableName;
    public DbTransaction Transaction;
    public object Result;
    public object State;

    public string SequenceIndexTableName
    {
        get
        {
            // With the global table option off, the first three characters of BaseTableName are
            // replaced, so "#T_Items" gives "ZZYItems"; a name shorter than three characters
            // throws.
            return 
            (!Operation.UseOracleGlobalSequenceIndexTable
                ? "ZZY" + BaseTableName.Substring(3)
                : "QUARORIX_SEQUENCE_INDEX_V1");
        }
    }

    /// <summary>
    /// The default Lazy constructor makes an empty list on first access to Value.
    /// </summary>
    public Lazy<List<string>> ColumnNameCache = new Lazy<List<string>>();
}
