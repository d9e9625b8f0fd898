using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.Entity;
using GarbeNia;

/// <summary>
/// One planned step of a bulk operation (create, fill or drop a temporary table, run the
/// statement, a batch or a group of steps), with the rows, connection and transaction it runs on.
/// A bulk save changes uses it too, for the context and the operation builder it hands on.
/// </summary>
internal class BulkContext
{
    internal ActionKind Kind;
    internal BulkOperation Operation;

    /// <summary>The child steps of a Batch or Group step.</summary>
    internal List<BulkContext> Actions;

    internal int BatchSize;

    /// <summary>The rows of the step.</summary>
    internal BulkDataWriter DataSource;

    /// <summary>The rows of the batch being run, and the first and last index of the batch in them.</summary>
    internal BulkDataWriter CurrentData;
    internal int CurrentIndex;
    internal int MaxIndex;

    internal string TemporaryTableName;
    internal string IdentityTableName;

    /// <summary>The temporary tables created by the step, dropped when the step is aborted.</summary>
    internal Lazy<List<string>> TemporaryTables = new Lazy<List<string>>();

    internal ConnectionHolder ConnectionHandle;
    internal DbTransaction Transaction;
    internal bool? IsIdentityInsertEnabled;

    /// <summary>The rows a statement returned (output of generated values or of the audit).</summary>
    internal DataTable OutputTable;

    /// <summary>The key tables of a synchronize: source keys, destination keys and the subset values.</summary>
    internal DataTable SourceKeyTable;
    internal DataTable DestinationKeyTable;
    internal DataTable SqlBulkDataTable;

    internal Dictionary<string, object> ParameterValues;

    internal bool IsCompleted;
    internal bool NotifyOnFailure;
    internal bool RequiresCleanup;

    // A bulk save changes: the context saved, the builder applied to each operation, and what
    // the save opened itself.
    internal DbContext Context;
    internal Action<BulkOperation> OnBuild;
    internal bool ConnectionOpenedByUs;
    internal DbTransaction OwnedTransaction;
}
