/*
 * Keeps bulk-operation settings so they can be read back and later copied onto an operation
 * object. Each public setter stores the value in a backing field and also appends a lambda to
 * BulkOperationActions that assigns the same value to the matching member of an operation. Getters
 * return only the stored field and queue nothing. Setting a property twice queues two actions; if
 * they run in the order added, the second assignment is the one the operation keeps.
 */
using System;
using System.Text;

namespace GarbeNia;

public partial class BulkOperationOptions : IDisposable
{
        /// <summary>
        /// Backing fields for the properties below. Because they are internal, code in the assembly
        /// can write them directly, but such a write queues no action, so the value never reaches
        /// an operation.
        /// </summary>
        internal bool IgnoreInsertOnMerge;
        internal bool IgnoreUpdateOnMerge;
        internal StringBuilder LogDumpBuffer;
        internal bool LogDumpEnabled;
        internal Action<object, StringBuilder> LogExecutedHandler;
        internal Action<object, StringBuilder> LogExecutingHandler;
        internal int MinBatchSize;
        internal int MinRecordCount;
        internal bool MySqlLockingDisabled;
        internal string OracleDeleteHint;
        internal bool OracleGlobalSequenceIndex;
        internal string OracleInsertHint;
        internal string OracleMergeInsertHint;
        internal string OracleMergeUpdateHint;
        internal string OracleSelectInsertHint;
        internal string OracleUpdateHint;
        internal bool ParallelEnabled;
        internal bool PostgreOnMergeConflictUpdate;
        internal bool PostgreSqlOverridingSystem;
        internal bool PostgreSqlOverridingUser;
        internal bool TestAsyncEnabled;
        /// <summary>
        /// Backs ForceSelectOutput.
        /// </summary>
        internal bool forcedSelect;

    public StringBuilder LogDump
    {
        get { return LogDumpBuffer; }
        set
        {
            // The field is set before the action is queued, so LogDump reads back the new builder
            // at once, before any operation sees it.
            LogDumpBuffer = value;
            // The lambda captures the builder reference, not its text, so the caller's LogDump and
            // the operation's field refer to the same StringBuilder object.
            BulkOperationActions.Add(operation => operation._internalExecutionPerformedStringBuilder = value);
        }
    }

    public bool UseLogDump
    {
        get { return LogDumpEnabled; }
        set
        {
            LogDumpEnabled = value;
            // This flag is copied to the operation's NotificationsEnabled, not to a member named
            // after UseLogDump.
            BulkOperationActions.Add(operation => operation.NotificationsEnabled = value);
        }
    }

    public Action<object, StringBuilder> AddLogExecuting
    {
        get { return LogExecutingHandler; }
        set
        {
            LogExecutingHandler = value;
            // A null handler is stored and queued like any other value, so it replaces a handler
            // queued earlier once the actions run in order.
            BulkOperationActions.Add(operation => operation.AddLogExecuting = value);
        }
    }

    public Action<object, StringBuilder> AddLogExecuted
    {
        get { return LogExecutedHandler; }
        set
        {
            LogExecutedHandler = value;
            BulkOperationActions.Add(operation => operation.AddLogExecuted = value);
        }
    }

    public bool IgnoreOnMergeUpdate
    {
        get { return IgnoreUpdateOnMerge; }
        set
        {
            IgnoreUpdateOnMerge = value;
            // Merge flags are copied as given and do not depend on each other, so both ignore
            // flags can be true together.
            BulkOperationActions.Add(operation => operation.IgnoreOnMergeUpdate = value);
        }
    }

    public bool IgnoreOnMergeInsert
    {
        get { return IgnoreInsertOnMerge; }
        set
        {
            IgnoreInsertOnMerge = value;
            BulkOperationActions.Add(operation => operation.IgnoreOnMergeInsert = value);
        }
    }

    public bool TestExecuteAsync
    {
        get { return TestAsyncEnabled; }
        set
        {
            TestAsyncEnabled = value;
            BulkOperationActions.Add(operation => operation.TestExecuteAsync = value);
        }
    }

    public bool MySqlDisableLocking
    {
        get { return MySqlLockingDisabled; }
        set
        {
            MySqlLockingDisabled = value;
            BulkOperationActions.Add(operation => operation.MySqlDisableLocking = value);
        }
    }

    public bool UseOracleGlobalSequenceIndexTable
    {
        get { return OracleGlobalSequenceIndex; }
        set
        {
            OracleGlobalSequenceIndex = value;
            BulkOperationActions.Add(operation => operation.UseOracleGlobalSequenceIndexTable = value);
        }
    }

    public string OracleInsertTableHintSql
    {
        get { return OracleInsertHint; }
        set
        {
            OracleInsertHint = value;
            // Hint strings pass through unchecked; null or empty text is stored and queued exactly
            // as set.
            BulkOperationActions.Add(operation => operation.OracleInsertTableHintSql = value);
        }
    }

    public string OracleSelectInsertIfNotExistsTableHintSql
    {
        get { return OracleSelectInsertHint; }
        set
        {
            OracleSelectInsertHint = value;
            BulkOperationActions.Add(operation => operation.OracleSelectInsertIfNotExistsTableHintSql = value);
        }
    }

    public string OracleUpdateTableHintSql
    {
        get { return OracleUpdateHint; }
        set
        {
            OracleUpdateHint = value;
            BulkOperationActions.Add(operation => operation.OracleUpdateTableHintSql = value);
        }
    }

    public string OracleDeleteTableHintSql
    {
        get { return OracleDeleteHint; }
        set
        {
            OracleDeleteHint = value;
            BulkOperationActions.Add(operation => operation.OracleDeleteTableHintSql = value);
        }
    }

    public string OracleMergeInsertTableHintSql
    {
        get { return OracleMergeInsertHint; }
        set
        {
            OracleMergeInsertHint = value;
            BulkOperationActions.Add(operation => operation.OracleMergeInsertTableHintSql = value);
        }
    }

    public string OracleMergeUpdateTableHintSql
    {
        get { return OracleMergeUpdateHint; }
        set
        {
            OracleMergeUpdateHint = value;
            BulkOperationActions.Add(operation => operation.OracleMergeUpdateTableHintSql = value);
        }
    }

    public bool ForceSelectOutput
    {
        get { return forcedSelect; }
        set
        {
            forcedSelect = value;
            // The operation member name matches the property name here, unlike the lowercase
            // backing field.
            BulkOperationActions.Add(operation => operation.ForceSelectOutput = value);
        }
    }

    public int ParallelBatchByTask
    {
        // The backing field for this property is BatchPerTask, not a field listed above.
        get { return BatchPerTask; }
        set
        {
            BatchPerTask = value;
            BulkOperationActions.Add(operation => operation.ParallelBatchByTask = value);
        }
    }

    public int ParallelMinBatch
    {
        get { return MinBatchSize; }
        set
        {
            // No range check: zero or a negative number is stored and copied unchanged.
            MinBatchSize = value;
            BulkOperationActions.Add(operation => operation.ParallelMinBatch = value);
        }
    }

    public int ParallelMinRecord
    {
        get { return MinRecordCount; }
        set
        {
            // Same rule as ParallelMinBatch: for example, setting -1 stores -1 and queues an
            // action that assigns -1 to ParallelMinRecord.
            MinRecordCount = value;
            BulkOperationActions.Add(operation => operation.ParallelMinRecord = value);
        }
    }

    public bool UseParallel
    {
        get { return ParallelEnabled; }
        set
        {
            ParallelEnabled = value;
            // Copied to the operation's IsParallel. Setting true and then false queues two
            // actions, and run in that order they leave IsParallel false, matching the getter.
            BulkOperationActions.Add(operation => operation.IsParallel = value);
        }
    }

    public bool UsePostgreSqlInsertOverridingSystemValue
    {
        get { return PostgreSqlOverridingSystem; }
        set
        {
            PostgreSqlOverridingSystem = value;
            // The system-value and user-value overriding flags are kept apart, so setting both to
            // true queues both assignments with no conflict check.
            BulkOperationActions.Add(operation => operation.UsePostgreSqlInsertOverridingSystemValue = value);
        }
    }

    public bool UsePostgreOnMergeSqlInsertOnConflictDoUpdate
    {
        get { return PostgreOnMergeConflictUpdate; }
        set
        {
            PostgreOnMergeConflictUpdate = value;
            // Copied to the operation member of the same name. Each set adds one action, so
            // toggling this flag often grows BulkOperationActions with every change.
            BulkOperationActions.Add(operation => operation.UsePostgreOnMergeSqlInsertOnConflictDoUpdate = value);
        }
    }

    public bool UsePostgreSqlInsertOverridingUserValue
    {
        get { return PostgreSqlOverridingUser; }
        set
        {
            PostgreSqlOverridingUser = value;
            BulkOperationActions.Add(operation => operation.UsePostgreSqlInsertOverridingUserValue = value);
        }
    }
}
