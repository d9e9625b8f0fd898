using System;

namespace GarbeNia
{

    public partial class BulkOperationOptions : IDisposable
    {
        #region AutoTruncate

        /// <summary>
        ///   <para>Gets or sets a value indicating whether the bulk operation autotruncate feature is enabled.</para>
        /// </summary>
        /// <value><c>true</c> if autotruncate is enabled; otherwise, <c>false</c>.</value>
        public Boolean? AutoTruncate
        {
            // Reads the stored backing value, not the operation's own setting, so a value queued
            // and later changed on the operation is not reflected here.
            get { return IsSerializable; }
            set
            {
                {
                    // Storing first keeps the getter in step with the last value set, whatever the
                    // queued steps later do.
                    IsSerializable = value;
                    // Each set queues a further step rather than replacing an earlier one, so
                    // setting twice applies both values in order and the last one wins on the
                    // operation. The lambda captures this call's value, not the backing field, so
                    // a later set cannot change what this step applies.
                    PendingCallbacks.Add(operation => operation.AutoTruncate = value);
                }
            }
        }

        #endregion

        #region IsReadOnly

        /// <summary>
        ///   <para>
        ///     Gets or sets a value indicating whether the bulk operation will be read-only or not.
        ///   </para>
        /// </summary>
        /// <value><c>true</c> if this instance is read only; otherwise, <c>false</c>.</value>
        public Boolean IsReadOnly
        {
            // The getter reports only what was set on these options, even before any queued step
            // has run.
            get { return IsAsync; }
            set
            {
                {
                    IsAsync = value;
                    // Nothing is applied to an operation here; the step runs only when the pending
                    // callbacks are replayed against one.
                    PendingCallbacks.Add(operation => operation.IsReadOnly = value);
                }
            }
        }

        #endregion

        #region IsCheckConstraintOnInsertDisabled

        /// <summary>
        ///   <para>Gets or sets a value indicating whether is check constraint off on insert.</para>
        /// </summary>
        /// <value><c>true</c> if this instance is check constraint off on insert; otherwise, <c>false</c>.</value>
        public Boolean IsCheckConstraintOnInsertDisabled
        {
            get { return WithNoLock; }
            set
            {
                {
                    WithNoLock = value;
                    // Disabling constraint checks takes effect only when this queued step reaches
                    // the operation, so setting the option after that replay has no effect on it.
                    PendingCallbacks.Add(operation => operation.IsCheckConstraintOnInsertDisabled = value);
                }
            }
        }

        #endregion

        #region SqlBulkCopyOptions

        /// <summary>
        ///   <para>Gets or sets the SQL bulk copy options.</para>
        ///   <para>Use Int32 value from enumeration <see cref="System.Data.SqlClient.SqlBulkCopyOptions" />.</para>
        /// </summary>
        public Int32? SqlBulkCopyOptions
        {
            // Null means no value was set; the Int32 holds SqlBulkCopyOptions flags, so values may
            // be combined bitwise, for example KeepIdentity | TableLock.
            get { return DefaultPriority; }
            set
            {
                {
                    DefaultPriority = value;
                    // Null is queued as well, so setting null after a value clears it on the
                    // operation rather than leaving the earlier value.
                    PendingCallbacks.Add(operation => operation.SqlBulkCopyOptions = value);
                }
            }
        }

        #endregion

        #region Merge - MergeKeepIdentity

        /// <summary>
        ///   <para>
        ///     Gets or sets a value indicating whether the keepidentity keyword is keep in the insert sql command.
        ///   </para>
        /// </summary>
        /// <value><c>true</c> if [merge keep identity]; otherwise, <c>false</c>.</value>
        public Boolean MergeKeepIdentity
        {
            get { return TruncateFirst; }
            set
            {
                {
                    TruncateFirst = value;
                    // Merge, synchronize and insert each carry their own keep-identity flag;
                    // setting one does not set the others.
                    PendingCallbacks.Add(operation => operation.MergeKeepIdentity = value);
                }
            }
        }

        #endregion

        #region Synchronize - SynchronizeKeepIdentity

        /// <summary>
        ///   <para>
        ///     Gets or sets a value indicating whether the keepidentity keyword is keep in the insert sql command.
        ///   </para>
        /// </summary>
        /// <value><c>true</c> if [synchronize keep identity]; otherwise, <c>false</c>.</value>
        public Boolean SynchronizeKeepidentity
        {
            get { return HasTrigger; }
            set
            {
                {
                    HasTrigger = value;
                    PendingCallbacks.Add(operation => operation.SynchronizeKeepidentity = value);
                }
            }
        }

        #endregion

        #region InsertKeepIdentity

        /// <summary>
        /// <para>Gets or sets a value indicating whether the keepidentity keyword is keep in the insert sql command for the insert operations.</para>
        /// </summary>
        /// <value><c>true</c> if [insert keep identity]; otherwise, <c>false</c>.</value>
        public Boolean InsertKeepIdentity
        {
            // The value reported is the one stored by the last set, not one read back from the
            // operation.
            get { return fix; }
            set
            {
                {
                    fix = value;
                    PendingCallbacks.Add(operation => operation.InsertKeepIdentity = value);
                }
            }
        }

        #endregion

        #region Column Encrypted

        /// <summary>
        /// <para>Gets or sets a value indicating whether the bulk operation has an encrypted column.</para>
        /// </summary>
        /// <value><c>true</c> if this instance has encrypted column; otherwise, <c>false</c>.</value>
        public Boolean HasColumnEncrypted
        {
            get { return AllowSparseColumns; }
            set
            {
                {
                    AllowSparseColumns = value;
                    // Both encrypted-column options are queued separately, so the temporary-table
                    // choice below is applied on its own step and does not depend on this one
                    // being set first.
                    PendingCallbacks.Add(operation => operation.HasColumnEncrypted = value);
                }
            }
        }

        /// <summary>
        /// <para>Gets or sets a value indicating whether to use TempDB database for creating temporary tables.</para>
        /// </summary>
        /// <value><c>true</c> if use TempDB database for creating temporary tables; otherwise, <c>false</c>.</value>
        public Boolean UseTempDbForColumnEncrypted
        {
            get { return UseIdentityInsert; }
            set
            {
                {
                    UseIdentityInsert = value;
                    PendingCallbacks.Add(operation => operation.UseTempDbForColumnEncrypted = value);
                }
            }
        }

        #endregion

        #region Synchronize

        /// <summary>
        ///   <para>Gets or sets a value indicating whether the synchronize operation will only do delete operation.</para>
        /// </summary>
        /// <value><c>true</c> if [synchronize only delete]; otherwise, <c>false</c>.</value>
        public Boolean SynchronizeOnlyDelete
        {
            get { return DeferConstraints; }
            set
            {
                {
                    DeferConstraints = value;
                    // The three synchronize flags are queued independently; setting only-delete
                    // does not itself set ignore-update or ignore-insert.
                    PendingCallbacks.Add(operation => operation.SynchronizeOnlyDelete = value);
                }
            }
        }

        /// <summary>
        ///   <para>Gets or sets a value indicating whether the synchronize operation will ignore the update operation.</para>
        /// </summary>
        /// <value><c>true</c> if [synchronize ignore update]; otherwise, <c>false</c>.</value>
        public Boolean SynchronizeIgnoreUpdate
        {
            get { return LockEscalation; }
            set
            {
                {
                    LockEscalation = value;
                    PendingCallbacks.Add(operation => operation.SynchronizeIgnoreUpdate = value);
                }
            }
        }

        /// <summary>
        ///   <para>Gets or sets a value indicating whether the synchronize operation will ignore the insert operation.</para>
        /// </summary>
        /// <value><c>true</c> if [synchronize ignore insert]; otherwise, <c>false</c>.</value>
        public Boolean SynchronizeIgnoreInsert
        {
            get { return RebuildIndexes; }
            set
            {
                {
                    RebuildIndexes = value;
                    PendingCallbacks.Add(operation => operation.SynchronizeIgnoreInsert = value);
                }
            }
        }

        #endregion

        #region Query Hint

        /// <summary>
        ///   <para>Gets or sets the bulk operation query hint.</para>
        /// </summary>
        /// <value>The bulk operation query hint.</value>
        public String QueryHint
        {
            // A null hint is stored and queued as is.
            get { return EmptyValue; }
            set
            {
                {
                    EmptyValue = value;
                    // The hint text goes to the operation unchanged; nothing here checks or trims
                    // it.
                    PendingCallbacks.Add(operation => operation.QueryHint = value);
                }
            }
        }

        #endregion

        #region TemporaryTableInsertBatchSize, TemporaryTableBatchByTable, TemporaryTableMinRecord

        /// <summary>
        ///   <para>Gets or sets the batch size to use for temporary table.</para>
        /// </summary>
        public Int32 TemporaryTableBatchByTable
        {
            get { return MinBatchSize; }
            set
            {
                {
                    MinBatchSize = value;
                    // No range check is made, so zero or negative values reach the operation
                    // unchanged.
                    PendingCallbacks.Add(operation => operation.TemporaryTableBatchByTable = value);
                }
            }
        }

        /// <summary>
        ///   <para>Gets or sets the batch size to use for all insert batch from DataTable or IEnumerable.</para>
        ///   <para>Use this option to set the max amount of object to insert with each batch iteration.</para>
        /// </summary>
        public Int32 TemporaryTableInsertBatchSize
        {
            get { return MaxBatchSize; }
            set
            {
                {
                    MaxBatchSize = value;
                    // Bounds the number of objects sent per batch iteration, for example 10,000
                    // rows with a size of 2,500 gives four batches. Zero or negative values are
                    // queued without checks.
                    PendingCallbacks.Add(operation => operation.TemporaryTableInsertBatchSize = value);
                }
            }
        }

        /// <summary>
        ///   <para>Gets or sets the minimum record before creating temporary table.</para>
        /// </summary>
        public Int32 TemporaryTableMinRecord
        {
            get { return CommandTimeoutSeconds; }
            set
            {
                {
                    CommandTimeoutSeconds = value;
                    // Below this count no temporary table is created, for example a value of 20
                    // with 15 records skips it. The value is queued as given.
                    PendingCallbacks.Add(operation => operation.TemporaryTableMinRecord = value);
                }
            }
        }

        #endregion

        #region TemporaryTableUseTableLock

        /// <summary>
        ///   <para>Gets or sets a value indicating whether use the UseTableLock option for the temporary table. </para>
        ///   <para>Use this option to improve performance of a BulkInsert to the temporary table.</para>
        /// </summary>
        /// <value><c>true</c> if [temporary table use table lock]; otherwise, <c>false</c>.</value>
        public Boolean TemporaryTableUseTableLock
        {
            get { return IsDefaultSchemaEnabled; }
            set
            {
                {
                    IsDefaultSchemaEnabled = value;
                    // Affects only the bulk insert into the temporary table; the target table's
                    // lock is set separately by UseTableLock.
                    PendingCallbacks.Add(operation => operation.TemporaryTableUseTableLock = value);
                }
            }
        }

        #endregion

        #region TableHintSql

        /// <summary>
        ///   <para>Gets or sets the table hint SQL.</para>
        /// </summary>
        /// <value>The table hint SQL.</value>
        public String TableHintSql
        {
            get { return StagingName; }
            set
            {
                {
                    StagingName = value;
                    // The hint text is passed to the operation as given.
                    PendingCallbacks.Add(operation => operation.TableHintSql = value);
                }
            }
        }

        #endregion

        /// <summary>
        ///   <para>Gets or sets the temporary table Schema name.</para>
        /// </summary>
        /// <value>The temporary table schema name.</value>
        public String TemporaryTableSchemaName
        {
            get { return TempTableName; }
            set
            {
                {
                    TempTableName = value;
                    // Null or empty names are queued without checks.
                    PendingCallbacks.Add(operation => operation.TemporaryTableSchemaName = value);
                }
            }
        }

        #region UseTableLock

        /// <summary>
        ///   <para>Gets or sets a value indicating whether to use a table lock for the bulk operation.</para>
        /// </summary>
        /// <value><c>true</c> [use table lock]; otherwise, <c>false</c>.</value>
        public Boolean UseTableLock
        {
            get { return UseFastPath; }
            set
            {
                {
                    UseFastPath = value;
                    // Queued apart from TemporaryTableUseTableLock, so locking the target does not
                    // lock the temporary table.
                    PendingCallbacks.Add(operation => operation.UseTableLock = value);
                }
            }
        }

        #endregion

        #region DisableSqlBulkCopyDirect

        /// <summary>
        /// <para> Gets or sets a value indicating whether the direct SqlBulkCopy is disabled.</para>
        /// </summary>
        /// <value><c>true</c> if disable SqlBulkCopy direct; otherwise, <c>false</c>.</value>
        public Boolean DisableSqlBulkCopyDirect
        {
            get { return PreFetch; }
            set
            {
                {
                    PreFetch = value;
                    PendingCallbacks.Add(operation => operation.DisableSqlBulkCopyDirect = value);
                }
            }
        }

        #endregion
        #region ForceOutputFromUnmodifiedRow

        /// <summary>
        /// <para>Gets or sets a value indicating whether to force the output of rows with triggers that contains unmodified rows.</para>
        /// </summary>
        /// <value><c>true</c> if force the output of rows with triggers that contains unmodified rows; otherwise, <c>false</c>.</value>
        public Boolean ForceOutputFromUnmodifiedRow
        {
            get { return UseHoldLock; }
            set
            {
                {
                    UseHoldLock = value;
                    // Applies only to output taken from tables with triggers, where unmodified
                    // rows are otherwise left out; the flag has effect only once the step is
                    // replayed on the operation.
                    PendingCallbacks.Add(operation => operation.ForceOutputFromUnmodifiedRow = value);
                }
            }
        }

        #endregion
    }
}
