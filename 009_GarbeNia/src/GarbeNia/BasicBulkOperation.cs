/*
 * Wraps a single BulkOperation and exposes a simpler surface for bulk insert, update, delete,
 * merge and synchronize calls, alongside two plain data classes that describe audit entries. Every
 * configuration property of BasicBulkOperation reads and writes straight through to that inner
 * operation, so the wrapper keeps no settings of its own. Each action method sets the inner
 * operation's ActionType and then calls Execute, so the action that runs is the one set by the
 * latest call. Overloads that take a data source assign it first, DataTable overloads first keep
 * only rows in the requested DataRowState, and the async variants store the token on the inner
 * operation and run the matching synchronous method on the thread pool.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace GarbeNia
{
    /// <summary>
    /// Holds one audit record: the action, when it happened, the table, free-form metadata and one
    /// item per changed column. The public properties only wrap the internal fields, so code in the
    /// same assembly can set the fields directly with the same effect.
    /// </summary>
    public class AuditEntry
    {
        internal AuditActionType ActionKind;
        internal DateTime CreatedAt;
        /// <summary>
        /// Neither this dictionary nor the item list below is created by the class, so Metas and
        /// Values stay null until something assigns them.
        /// </summary>
        internal Dictionary<object, object> MetaData;
        internal string TargetTable;
        internal List<AuditEntryItem> EntryItems;

        public AuditActionType Action
        {
            get { return ActionKind; }
            set { ActionKind = value; }
        }

        public DateTime Date
        {
            get { return CreatedAt; }
            set { CreatedAt = value; }
        }

        public Dictionary<object, object> Metas
        {
            get { return MetaData; }
            set { MetaData = value; }
        }

        public string TableName
        {
            get { return TargetTable; }
            set { TargetTable = value; }
        }

        public List<AuditEntryItem> Values
        {
            get { return EntryItems; }
            set { EntryItems = value; }
        }
    }

    /// <summary>
    /// Describes one column's change inside an audit entry, pairing the column name with its value
    /// before and after; as in AuditEntry, the properties only wrap internal fields.
    /// </summary>
    public class AuditEntryItem
    {
        internal string ColumnKey;
        internal object NewData;
        internal object OldData;

        public string ColumnName
        {
            get { return ColumnKey; }
            set { ColumnKey = value; }
        }

        public object NewValue
        {
            get { return NewData; }
            set { NewData = value; }
        }

        public object OldValue
        {
            get { return OldData; }
            set { OldData = value; }
        }
    }

    [Obsolete("Use BulkOperation class instead. This class will be removed at the start of 2019.")]
    public class BasicBulkOperation : IDisposable
    {
        /// <summary>
        /// The one operation that every property and action forwards to; being readonly it lives as
        /// long as the wrapper, and Advanced hands it out for settings this class does not expose.
        /// </summary>
        internal readonly BulkOperation InnerOperation = new BulkOperation();

        public BasicBulkOperation()
        {
            // Starts with an empty mapping list so callers can add to ColumnMappings without
            // creating a list themselves.
            InnerOperation.BasicMappings = new List<BasicColumnMapping>();
        }

        public BulkOperation Advanced
        {
            get { return InnerOperation; }
        }

        public int BatchSize
        {
            get { return InnerOperation.BatchSize; }
            set { InnerOperation.BatchSize = value; }
        }

        /// <summary>
        /// Assigning a list replaces the inner operation's mappings outright; nothing is merged
        /// with the mappings already present.
        /// </summary>
        public List<BasicColumnMapping> ColumnMappings
        {
            get { return InnerOperation.BasicMappings; }
            set { InnerOperation.BasicMappings = value; }
        }

        public System.Data.Common.DbConnection Connection
        {
            get { return InnerOperation.Connection; }
            set { InnerOperation.Connection = value; }
        }

        /// <summary>
        /// Stored on the inner operation; the object overloads of the action methods overwrite it,
        /// and it stays set after the call, so a later parameterless call reuses the same data.
        /// </summary>
        public object DataSource
        {
            get { return InnerOperation.DataSource; }
            set { InnerOperation.DataSource = value; }
        }

        public string DestinationTableName
        {
            get { return InnerOperation.DestinationTableName; }
            set { InnerOperation.DestinationTableName = value; }
        }

        public System.Data.Common.DbTransaction Transaction
        {
            get { return InnerOperation.Transaction; }
            set { InnerOperation.Transaction = value; }
        }

        /// <summary>
        /// The ActionType assignment has to come before Execute, because Execute runs whatever
        /// action the shared inner operation holds at that moment.
        /// </summary>
        public void BulkDelete()
        {
            InnerOperation.ActionType = BulkOperationActionType.Delete;
            InnerOperation.Execute();
        }

        public void BulkDelete(object datasource)
        {
            DataSource = datasource;
            BulkDelete();
        }

        public void BulkDelete(DataTable datasource, DataRowState dataRowState)
        {
            // Only rows in the given state are kept, copied into a List<DataRow> that becomes the
            // data source; when no row matches, the list is empty and Execute is still called.
            DataSource = SqlTypeExtensions.SelectRowsByState(datasource, dataRowState).ToList();
            BulkDelete();
        }

        /// <summary>
        /// The token is stored on the inner operation before the task starts so Execute can see it;
        /// passed to Task.Run it only stops a task that has not begun yet, in which case the
        /// returned task ends cancelled.
        /// </summary>
        public virtual Task BulkDeleteAsync(CancellationToken cancellationToken = default(CancellationToken))
        {
            Advanced.OperationCancellation = cancellationToken;
            return Task.Run(() => { BulkDelete(); }, cancellationToken);
        }

        public virtual Task BulkDeleteAsync(object datasource, CancellationToken cancellationToken = default(CancellationToken))
        {
            Advanced.OperationCancellation = cancellationToken;
            return Task.Run(() => { BulkDelete(datasource); }, cancellationToken);
        }

        public virtual Task BulkDeleteAsync(DataTable datasource, DataRowState dataRowState, CancellationToken cancellationToken = default(CancellationToken))
        {
            Advanced.OperationCancellation = cancellationToken;
            return Task.Run(() => { BulkDelete(datasource, dataRowState); }, cancellationToken);
        }

        public void BulkInsert()
        {
            InnerOperation.ActionType = BulkOperationActionType.Insert;
            InnerOperation.Execute();
        }

        public void BulkInsert(object datasource)
        {
            DataSource = datasource;
            BulkInsert();
        }

        public void BulkInsert(DataTable datasource, DataRowState dataRowState)
        {
            DataSource = SqlTypeExtensions.SelectRowsByState(datasource, dataRowState).ToList();
            BulkInsert();
        }

        public virtual Task BulkInsertAsync(CancellationToken cancellationToken = default(CancellationToken))
        {
            Advanced.OperationCancellation = cancellationToken;
            return Task.Run(() => { BulkInsert(); }, cancellationToken);
        }

        public virtual Task BulkInsertAsync(object datasource, CancellationToken cancellationToken = default(CancellationToken))
        {
            Advanced.OperationCancellation = cancellationToken;
            return Task.Run(() => { BulkInsert(datasource); }, cancellationToken);
        }

        public virtual Task BulkInsertAsync(DataTable datasource, DataRowState dataRowState, CancellationToken cancellationToken = default(CancellationToken))
        {
            Advanced.OperationCancellation = cancellationToken;
            return Task.Run(() => { BulkInsert(datasource, dataRowState); }, cancellationToken);
        }

        public void BulkMerge()
        {
            InnerOperation.ActionType = BulkOperationActionType.Merge;
            InnerOperation.Execute();
        }

        public void BulkMerge(object datasource)
        {
            DataSource = datasource;
            BulkMerge();
        }

        public void BulkMerge(DataTable datasource, DataRowState dataRowState)
        {
            DataSource = SqlTypeExtensions.SelectRowsByState(datasource, dataRowState).ToList();
            BulkMerge();
        }

        public virtual Task BulkMergeAsync(CancellationToken cancellationToken = default(CancellationToken))
        {
            Advanced.OperationCancellation = cancellationToken;
            return Task.Run(() => { BulkMerge(); }, cancellationToken);
        }

        public virtual Task BulkMergeAsync(object datasource, CancellationToken cancellationToken = default(CancellationToken))
        {
            Advanced.OperationCancellation = cancellationToken;
            return Task.Run(() => { BulkMerge(datasource); }, cancellationToken);
        }

        public virtual Task BulkMergeAsync(DataTable datasource, DataRowState dataRowState, CancellationToken cancellationToken = default(CancellationToken))
        {
            Advanced.OperationCancellation = cancellationToken;
            return Task.Run(() => { BulkMerge(datasource, dataRowState); }, cancellationToken);
        }

        /// <summary>
        /// Splits the table's rows by state and runs an insert for added rows, then an update for
        /// modified rows, then a delete for deleted rows, skipping any empty group. Each step goes
        /// through the object overload, so DataSource ends up holding the last non-empty group.
        /// Example: 2 added, 0 modified and 3 deleted rows give one insert of 2 rows, no update,
        /// and one delete of 3 rows, leaving DataSource as the deleted list.
        /// </summary>
        public virtual void BulkSaveChanges(DataTable dt)
        {
            // All three lists are built before any action runs, so the row states used are the
            // ones the table had on entry.
            List<DataRow> added = SqlTypeExtensions.SelectRowsByState(dt, DataRowState.Added).ToList();
            List<DataRow> updated = SqlTypeExtensions.SelectRowsByState(dt, DataRowState.Modified).ToList();
            List<DataRow> deleted = SqlTypeExtensions.SelectRowsByState(dt, DataRowState.Deleted).ToList();

            if (added.Count > 0)
            {
                BulkInsert(added);
            }

            if (updated.Count > 0)
            {
                BulkUpdate(updated);
            }

            if (deleted.Count > 0)
            {
                BulkDelete(deleted);
            }
        }

        /// <summary>
        /// Runs the whole insert, update and delete sequence on one thread-pool task, with the
        /// token stored once and shared by all three steps.
        /// </summary>
        public virtual Task BulkSaveChangesAsync(DataTable dt, CancellationToken cancellationToken = default(CancellationToken))
        {
            Advanced.OperationCancellation = cancellationToken;
            return Task.Run(() => { BulkSaveChanges(dt); }, cancellationToken);
        }

        public virtual void BulkSynchronize()
        {
            InnerOperation.ActionType = BulkOperationActionType.Synchronize;
            InnerOperation.Execute();
        }

        /// <summary>
        /// Assigns RawDataSource on the inner operation, not the DataSource property that the other
        /// object overloads set.
        /// </summary>
        public virtual void BulkSynchronize(object datasource)
        {
            InnerOperation.RawDataSource = datasource;
            BulkSynchronize();
        }

        public virtual Task BulkSynchronizeAsync(CancellationToken cancellationToken = default(CancellationToken))
        {
            Advanced.OperationCancellation = cancellationToken;
            return Task.Run(() => { BulkSynchronize(); }, cancellationToken);
        }

        public virtual Task BulkSynchronizeAsync(object datasource, CancellationToken cancellationToken = default(CancellationToken))
        {
            Advanced.OperationCancellation = cancellationToken;
            return Task.Run(() => { BulkSynchronize(datasource); }, cancellationToken);
        }

        public void BulkUpdate()
        {
            InnerOperation.ActionType = BulkOperationActionType.Update;
            InnerOperation.Execute();
        }

        public void BulkUpdate(object datasource)
        {
            DataSource = datasource;
            BulkUpdate();
        }

        public void BulkUpdate(DataTable datasource, DataRowState dataRowState)
        {
            DataSource = SqlTypeExtensions.SelectRowsByState(datasource, dataRowState).ToList();
            BulkUpdate();
        }

        public virtual Task BulkUpdateAsync(CancellationToken cancellationToken = default(CancellationToken))
        {
            Advanced.OperationCancellation = cancellationToken;
            return Task.Run(() => { BulkUpdate(); }, cancellationToken);
        }

        public virtual Task BulkUpdateAsync(object datasource, CancellationToken cancellationToken = default(CancellationToken))
        {
            Advanced.OperationCancellation = cancellationToken;
            return Task.Run(() => { BulkUpdate(datasource); }, cancellationToken);
        }

        public virtual Task BulkUpdateAsync(DataTable datasource, DataRowState dataRowState, CancellationToken cancellationToken = default(CancellationToken))
        {
            Advanced.OperationCancellation = cancellationToken;
            return Task.Run(() => { BulkUpdate(datasource, dataRowState); }, cancellationToken);
        }

        /// <summary>
        /// Only clears the data source so the wrapper no longer holds it; the connection and
        /// transaction are not touched or closed here.
        /// </summary>
        public void Dispose()
        {
            DataSource = null;
        }
    }
}
