using System;
using System.Collections.Concurrent;
using System.Data.SqlClient;
using System.Linq;

namespace GarbeNia
{
    /// <summary>
    ///  Specifies the options used during a bulk operation. 
    /// </summary>
    public partial class BulkOperationOptions : IDisposable
    {
        #region Boolean?
        /// <summary>
        ///   Specifies if the data will be auto-truncate before the bulk operation.
        /// </summary>
        public bool? AutoTruncate
        {
            // The getter reads only the stored member, not the running operation, so it reports
            // the last assigned value even before any callback runs.
            get { return AutoTruncateValue; }
            // Each assignment adds a new callback, so setting the option twice queues two
            // callbacks. Each lambda captures its own copy of value, so a later assignment never
            // changes a callback that is already queued.
            set { AutoTruncateValue = value; ActionCallbacks.Add(b => b.AutoTruncate = value); }
        }
        #endregion

        #region Boolean
        /// <summary>
        ///   Disable SqlBulkCopy with Direct mapping when the <see cref="SqlBulkCopyColumnMappingCollection"/> can be mapped directly from source to target.
        /// </summary>
        public bool DisableSqlBulkCopyDirect
        {
            get { return DisableSqlBulkCopyDirectValue; }
            // The same pattern is used for every option: store the value first, then queue a
            // callback that copies it onto the operation passed in as b.
            set { DisableSqlBulkCopyDirectValue = value; ActionCallbacks.Add(b => b.DisableSqlBulkCopyDirect = value); }
        }
        public bool HasColumnEncrypted
        {
            get { return HasColumnEncryptedValue; }
            // The value is stored even if no operation ever receives the callback, so reading it
            // back always returns what was last assigned.
            set { HasColumnEncryptedValue = value; ActionCallbacks.Add(b => b.HasColumnEncrypted = value); }
        }


        public bool InsertKeepIdentity
        {
            get { return InsertKeepIdentityValue; }
            // A false assignment is queued as well, so setting false after true still adds a
            // callback.
            set { InsertKeepIdentityValue = value; ActionCallbacks.Add(b => b.InsertKeepIdentity = value); }
        }
        public bool IsCheckConstraintOnInsertDisabled
        {
            get { return IsCheckConstraintOnInsertDisabledValue; }
            set { IsCheckConstraintOnInsertDisabledValue = value; ActionCallbacks.Add(b => b.IsCheckConstraintOnInsertDisabled = value); }
        }
        /// <summary>
        ///   Specifies on the bulk operation is in read only mode, so the bulk don't save the change.
        /// </summary>
        public bool IsReadOnly
        {
            get { return IsReadOnlyValue; }
            // The read-only flag is replayed through its own callback, like every other option.
            set { IsReadOnlyValue = value; ActionCallbacks.Add(b => b.IsReadOnly = value); }
        }

        /// <summary>
        /// By default, a clustered index is added to the primary key of the temporary table. 
        /// If you encounter performance issues when merging a large number of entities you can disable this clustered primary key.
        /// </summary>
        public bool DisableTemporaryTableClusteredIndex
        {
            get { return DisableTemporaryTableClusteredIndexValue; }
            set { DisableTemporaryTableClusteredIndexValue = value; ActionCallbacks.Add(b => b.DisableTemporaryTableClusteredIndex = value); }
        }
        public bool ForceOutputFromUnmodifiedRow
        {
            get { return ForceOutputFromUnmodifiedRowValue; }
            set { ForceOutputFromUnmodifiedRowValue = value; ActionCallbacks.Add(b => b.ForceOutputFromUnmodifiedRow = value); }
        }
        public bool MergeKeepIdentity
        {
            get { return MergeKeepIdentityValue; }
            set { MergeKeepIdentityValue = value; ActionCallbacks.Add(b => b.MergeKeepIdentity = value); }
        }
        public bool SynchronizeIgnoreInsert
        {
            get { return SynchronizeIgnoreInsertValue; }
            set { SynchronizeIgnoreInsertValue = value; ActionCallbacks.Add(b => b.SynchronizeIgnoreInsert = value); }
        }
        public bool SynchronizeIgnoreUpdate
        {
            get { return SynchronizeIgnoreUpdateValue; }
            set { SynchronizeIgnoreUpdateValue = value; ActionCallbacks.Add(b => b.SynchronizeIgnoreUpdate = value); }
        }
        public bool SynchronizeKeepidentity
        {
            get { return SynchronizeKeepidentityValue; }
            set { SynchronizeKeepidentityValue = value; ActionCallbacks.Add(b => b.SynchronizeKeepidentity = value); }
        }

        /// <summary>
        ///   Only delete the entity when the merge is perform.
        /// </summary>
        public bool SynchronizeOnlyDelete
        {
            get { return SynchronizeOnlyDeleteValue; }
            set { SynchronizeOnlyDeleteValue = value; ActionCallbacks.Add(b => b.SynchronizeOnlyDelete = value); }
        }
        /// <summary>
        ///   Specifies if the sql bulk operation use the table hint <b>TABLOCK</b> with the temporary table.
        ///   <para>For more information, see <see href="https://msdn.microsoft.com/en-CA/library/ms187373.aspx"/>.</para>
        /// </summary>
        public bool TemporaryTableUseTableLock
        {
            get { return TemporaryTableUseTableLockValue; }
            // This flag and UseTableLock have separate members and callbacks, so setting one never
            // changes the other.
            set { TemporaryTableUseTableLockValue = value; ActionCallbacks.Add(b => b.TemporaryTableUseTableLock = value); }
        }
        /// <summary>
        ///   Specifies if the sql bulk operation use the table hint <b>TABLOCK</b>.
        ///   <para>For more information, see <see href="https://msdn.microsoft.com/en-CA/library/ms187373.aspx"/>.</para>
        /// </summary>
        public bool UseTableLock
        {
            get { return UseTableLockValue; }
            set { UseTableLockValue = value; ActionCallbacks.Add(b => b.UseTableLock = value); }
        }
        public bool UseTempDbForColumnEncrypted
        {
            get { return UseTempDbForColumnEncryptedValue; }
            set { UseTempDbForColumnEncryptedValue = value; ActionCallbacks.Add(b => b.UseTempDbForColumnEncrypted = value); }
        }

        #endregion

        #region Int?
        /// <summary>
        ///   Specifies if the operation use the <see cref="SqlBulkCopyOptions"/> or the original performance options.
        /// </summary>
        public int? SqlBulkCopyOptions
        {
            get { return SqlBulkCopyOptionsValue; }
            // Null is stored and queued like any other value, so assigning null adds a callback
            // that sets null on the operation.
            set { SqlBulkCopyOptionsValue = value; ActionCallbacks.Add(b => b.SqlBulkCopyOptions = value); }
        }
        #endregion

        #region Int
        /// <summary>
        ///   Specifies the number of temporary table use for the sql bulk operation.
        ///   That property is usefull when you have a lots of concurrency operation ( multi-threaded operation ).
        /// </summary>
        public int TemporaryTableBatchByTable
        {
            get { return TemporaryTableBatchByTableValue; }
            // Any int is accepted here, including zero and negative values. No range check is made
            // before the value is queued.
            set { TemporaryTableBatchByTableValue = value; ActionCallbacks.Add(b => b.TemporaryTableBatchByTable = value); }
        }
        /// <summary>
        ///   Specifies the batch insert size used when the bulk data is inserted into the temporary table.
        ///     <list type="bullet">
        ///         <item>
        ///             <description>A value of less than or equal to 0 disable the batch insert.</description>
        ///         </item>
        ///     </list>
        /// </summary>
        public int TemporaryTableInsertBatchSize
        {
            get { return TemporaryTableInsertBatchSizeValue; }
            // Per the summary, zero or less turns off batch insert. The value is queued unchanged
            // either way.
            set { TemporaryTableInsertBatchSizeValue = value; ActionCallbacks.Add(b => b.TemporaryTableInsertBatchSize = value); }
        }
        /// <summary>
        ///   Specifies if the sql bulk operation will use <see cref="SqlBulkCopy"/> or <see cref="SqlCommand"/> with insert when the temporary table is use for the sql bulk operation.
        ///   When the amount of record is less than this <see cref="TemporaryTableMinRecord"/> the insert use a <see cref="SqlCommand"/> otherwise use <see cref="SqlBulkCopy"/>.
        /// </summary>
        public int TemporaryTableMinRecord
        {
            get { return TemporaryTableMinRecordValue; }
            // This value is kept in TemporaryTableMinRecordValue. The threshold it feeds is compared against the record
            // count only by the operation that receives the callback.
            set { TemporaryTableMinRecordValue = value; ActionCallbacks.Add(b => b.TemporaryTableMinRecord = value); }
        }
        #endregion

        #region String
        /// <summary>
        ///   Specifies sql hint to be used on the main table.
        ///   For more information, see <see href="https://msdn.microsoft.com/en-us/library/ms187373.aspx"/>.
        /// </summary>
        public string TableHintSql
        {
            get { return TableHintSqlValue; }
            // The hint text is stored and queued as given, without validation. Null or empty
            // strings are passed through unchanged.
            set { TableHintSqlValue = value; ActionCallbacks.Add(b => b.TableHintSql = value); }
        }
        /// <summary>
        ///   Specifies sql appended to the temporary table when it is created.
        /// </summary>
        public string TemporaryTableAppendSql
        {
            get { return TemporaryTableAppendSqlValue; }
            // The appended SQL is queued exactly as assigned.
            set { TemporaryTableAppendSqlValue = value; ActionCallbacks.Add(b => b.TemporaryTableAppendSql = value); }
        }

        /// <summary>
        ///   Specifies sql query hint to be used on the merge statement or the update statement without using a temporary table.
        ///   For more information, see <see href="https://msdn.microsoft.com/en-us/library/ms181714.aspx"/>.
        /// </summary>
        public string QueryHint
        {
            get { return QueryHintValue; }
            // Like the other string options, every assignment queues its own callback, even when
            // the text repeats the previous value.
            set { QueryHintValue = value; ActionCallbacks.Add(b => b.QueryHint = value); }
        }
        #endregion
    }
}
