/*
 * Holds bulk-operation options in two ways at once. Each property setter stores the value in its
 * own backing field, so the getter returns the last assigned value straight away. The setter also
 * creates a small holder object with its own copy of the value and adds that holder's apply method
 * to Callbacks. When those callbacks are later invoked with a BulkOperation, each one copies its
 * value onto the matching member there. Assigning the same property twice queues two callbacks,
 * and each keeps the value it was created with.
 */
using System;

namespace GarbeNia
{
    /// <summary>
    /// A class representing options to customize a bulk operation such as bulk insert, bulk update, bulk delete, bulk merge, or bulk synchronize.
    ///
    /// Each option setter also queues an action so the bulk operation can be customized when it runs.
    /// </summary>
    public partial class BulkOperationOptions : IDisposable
    {
        #region Other properties

        #region TemporaryTable

        /// <summary>
        /// The setter creates a new holder on every assignment instead of reusing one. A queued
        /// callback therefore keeps the value from the moment it was queued, and later assignments
        /// cannot change it. A null string is stored and queued without any check.
        /// </summary>
        public string TemporaryTableAppendSql { get { return TemporaryTableAppendSqlValue; } set { var capture = new TemporaryTableAppendSqlCapture(); capture.TemporaryTableAppendSqlValue = value; TemporaryTableAppendSqlValue = capture.TemporaryTableAppendSqlValue; Callbacks.Add(capture.ApplyTemporaryTableAppendSql); } }

        /// <summary>
        /// The getter reads only the backing field, never the BulkOperation. It reflects the last
        /// assignment whether or not any callback has run.
        /// </summary>
        public bool DisableSqlBulkCopyDirect { get { return DisableSqlBulkCopyDirectValue; } set { var state = new DisableSqlBulkCopyDirectState(); state.DisableSqlBulkCopyDirectValue = value; DisableSqlBulkCopyDirectValue = state.DisableSqlBulkCopyDirectValue; Callbacks.Add(state.ApplyDisableSqlBulkCopyDirect); } }

        /// <summary>
        /// Follows the same pattern as the other setters: it writes the value into a fresh holder
        /// and reads it back into the backing field. Then it appends the holder's callback, so each
        /// assignment adds one more entry to Callbacks.
        /// </summary>
        public bool ForceOutputFromUnmodifiedRow { get { return ForceOutputFromUnmodifiedRowValue; } set { var state = new ForceOutputUnmodifiedState(); state.ForceOutputFromUnmodifiedRowValue = value; ForceOutputFromUnmodifiedRowValue = state.ForceOutputFromUnmodifiedRowValue; Callbacks.Add(state.ApplyForceOutputFromUnmodifiedRow); } }

        /// <summary>
        /// Add the AutoTruncate
        /// </summary>
        public bool? AutoTruncate { get { return AutoTruncateValue; } set { var setter = new AutoTruncateSetter(); setter.AutoTruncateValue = value; AutoTruncateValue = setter.AutoTruncateValue; Callbacks.Add(setter.Apply); } }

        /// <summary>
        /// Set the IsReadOnly property.
        /// </summary>
        public bool IsReadOnly { get { return IsReadOnlyValue; } set { var setter = new IsReadOnlySetter(); setter.IsReadOnlyValue = value; IsReadOnlyValue = setter.IsReadOnlyValue; Callbacks.Add(setter.Apply); } }

        /// <summary>
        /// Allow the bypass of the check constraint on insert.
        /// </summary>
        public bool IsCheckConstraintOnInsertDisabled { get { return IsCheckConstraintOnInsertDisabledValue; } set { var state = new CheckConstraintOnInsertState(); state.IsCheckConstraintOnInsertDisabledValue = value; IsCheckConstraintOnInsertDisabledValue = state.IsCheckConstraintOnInsertDisabledValue; Callbacks.Add(state.Apply); } }

        /// <summary>
        /// Add the SqlBulkCopyOptions for the insert
        /// </summary>
        public int? SqlBulkCopyOptions { get { return SqlBulkCopyOptionsValue; } set { var setter = new SqlBulkCopyOptionsSetter(); setter.SqlBulkCopyOptionsValue = value; SqlBulkCopyOptionsValue = setter.SqlBulkCopyOptionsValue; Callbacks.Add(setter.Apply); } }

        /// <summary>
        /// Control the KeepIdentity flag for the Merge.
        /// </summary>
        public bool MergeKeepIdentity { get { return MergeKeepIdentityValue; } set { var setter = new MergeKeepIdentitySetter(); setter.MergeKeepIdentityValue = value; MergeKeepIdentityValue = setter.MergeKeepIdentityValue; Callbacks.Add(setter.Apply); } }

        /// <summary>
        /// Control the KeepIdentity flag for the Synchronize.
        /// </summary>
        public bool SynchronizeKeepidentity { get { return SynchronizeKeepidentityValue; } set { var setter = new SynchronizeKeepIdentitySetter(); setter.SynchronizeKeepIdentityValue = value; SynchronizeKeepidentityValue = setter.SynchronizeKeepIdentityValue; Callbacks.Add(setter.Apply); } }

        /// <summary>
        /// Control the KeepIdentity flag for the Insert.
        /// </summary>
        public bool InsertKeepIdentity { get { return InsertKeepIdentityValue; } set { var setter = new InsertKeepIdentitySetter(); setter.InsertKeepIdentityValue = value; InsertKeepIdentityValue = setter.InsertKeepIdentityValue; Callbacks.Add(setter.Apply); } }

        /// <summary>
        /// Control if the Encrypted Column are handled by the bulk operation.
        /// </summary>
        public bool HasColumnEncrypted { get { return HasColumnEncryptedValue; } set { var setter = new HasColumnEncryptedSetter(); setter.HasColumnEncryptedValue = value; HasColumnEncryptedValue = setter.HasColumnEncryptedValue; Callbacks.Add(setter.Apply); } }

        /// <summary>
        /// Control if a temporary table is used when processing Encrypted Column.
        /// </summary>
        public bool UseTempDbForColumnEncrypted { get { return UseTempDbForColumnEncryptedValue; } set { var setter = new UseTempDbForColumnEncryptedSetter(); setter.UseTempDbForColumnEncryptedValue = value; UseTempDbForColumnEncryptedValue = setter.UseTempDbForColumnEncryptedValue; Callbacks.Add(setter.Apply); } }

        /// <summary>
        /// Only perform the delete part of the synchronize method.
        /// </summary>
        public bool SynchronizeOnlyDelete { get { return SynchronizeOnlyDeleteValue; } set { var setter = new SynchronizeOnlyDeleteSetter(); setter.SynchronizeOnlyDeleteValue = value; SynchronizeOnlyDeleteValue = setter.SynchronizeOnlyDeleteValue; Callbacks.Add(setter.Apply); } }

        /// <summary>
        /// Pass over the update part of the synchronize methods.
        /// </summary>
        public bool SynchronizeIgnoreUpdate { get { return SynchronizeIgnoreUpdateValue; } set { var setter = new SynchronizeIgnoreUpdateSetter(); setter.SynchronizeIgnoreUpdateValue = value; SynchronizeIgnoreUpdateValue = setter.SynchronizeIgnoreUpdateValue; Callbacks.Add(setter.Apply); } }

        /// <summary>
        /// Pass over the insert part of the synchronize methods.
        /// </summary>
        public bool SynchronizeIgnoreInsert { get { return SynchronizeIgnoreInsertValue; } set { var setter = new SynchronizeIgnoreInsertSetter(); setter.SynchronizeIgnoreInsertValue = value; SynchronizeIgnoreInsertValue = setter.SynchronizeIgnoreInsertValue; Callbacks.Add(setter.Apply); } }

        /// <summary>
        /// Allow to specify a query hint for the internal bulk operation query.
        /// </summary>
        public string QueryHint { get { return QueryHintValue; } set { var setter = new QueryHintSetter(); setter.QueryHintValue = value; QueryHintValue = setter.QueryHintValue; Callbacks.Add(setter.Apply); } }
        #endregion

        #region TemporaryTable

        /// <summary>
        /// There is no range check. Zero or negative values are stored and forwarded to
        /// BulkOperation.TemporaryTableBatchByTable unchanged, and any limits are left to the code
        /// that reads that property.
        /// </summary>
        public int TemporaryTableBatchByTable { get { return TemporaryTableBatchByTableValue; } set { var setter = new TemporaryTableBatchByTableSetter(); setter.TemporaryTableBatchByTableValue = value; TemporaryTableBatchByTableValue = setter.TemporaryTableBatchByTableValue; Callbacks.Add(setter.Apply); } }

        /// <summary>
        /// Stores and forwards the value as given, with no validation of zero or negative sizes. If
        /// the callbacks run in the order they were added, the last assignment is the one that
        /// remains on the BulkOperation.
        /// </summary>
        public int TemporaryTableInsertBatchSize { get { return TemporaryTableInsertBatchSizeValue; } set { var setter = new TemporaryTableInsertBatchSizeSetter(); setter.TemporaryTableInsertBatchSizeValue = value; TemporaryTableInsertBatchSizeValue = setter.TemporaryTableInsertBatchSizeValue; Callbacks.Add(setter.Apply); } }

        /// <summary>
        /// Stored in the field named TemporaryTableMinRecordValue, so reading that field yields this
        /// minimum-record value and writing it changes what this property returns.
        /// </summary>
        public int TemporaryTableMinRecord { get { return TemporaryTableMinRecordValue; } set { var setter = new TemporaryTableMinRecordSetter(); setter.TemporaryTableMinRecordValue = value; TemporaryTableMinRecordValue = setter.TemporaryTableMinRecordValue; Callbacks.Add(setter.Apply); } }

        /// <summary>
        /// Stored in the field named TemporaryTableUseTableLockValue; the getter and setter share it, so anything else
        /// that writes TemporaryTableUseTableLockValue also changes this property.
        /// </summary>
        public bool TemporaryTableUseTableLock { get { return TemporaryTableUseTableLockValue; } set { var setter = new TemporaryTableUseTableLockSetter(); setter.TemporaryTableUseTableLockValue = value; TemporaryTableUseTableLockValue = setter.TemporaryTableUseTableLockValue; Callbacks.Add(setter.Apply); } }

        /// <summary>
        /// Separate from TemporaryTableUseTableLock. This one goes to BulkOperation.UseTableLock,
        /// the other goes to BulkOperation.TemporaryTableUseTableLock, and setting one does not
        /// affect the other.
        /// </summary>
        public bool UseTableLock { get { return UseTableLockValue; } set { var setter = new UseTableLockSetter(); setter.UseTableLockValue = value; UseTableLockValue = setter.UseTableLockValue; Callbacks.Add(setter.Apply); } }

        /// <summary>
        /// The hint text is passed through verbatim, including null or empty strings. Nothing here
        /// validates or escapes it before it reaches BulkOperation.TableHintSql.
        /// </summary>
        public string TableHintSql { get { return TableHintSqlValue; } set { var setter = new TableHintSqlSetter(); setter.TableHintSqlValue = value; TableHintSqlValue = setter.TableHintSqlValue; Callbacks.Add(setter.Apply); } }
        #endregion

        #endregion

        // Each capture class below holds one option value and copies it onto the BulkOperation
        // when the callback it was added as runs.
        private sealed class IsReadOnlySetter
        {
            /// <summary>
            /// The field is public so the enclosing property setter can write the value before it
            /// queues Apply.
            /// </summary>
            public bool IsReadOnlyValue;

            /// <summary>
            /// Apply's parameter list is what lets the setter pass it to Callbacks.Add as a method
            /// group. Changing the parameter would break every setter that registers it.
            /// </summary>
            internal void Apply(BulkOperation operation)
            {
                // A plain assignment, so running this callback again just writes the same value
                // again.
                operation.IsReadOnly = IsReadOnlyValue;
            }
        }

        private sealed class CheckConstraintOnInsertState
        {
            /// <summary>
            /// Holds true when the insert check-constraint bypass was requested at the time this
            /// holder was created.
            /// </summary>
            public bool IsCheckConstraintOnInsertDisabledValue;

            internal void Apply(BulkOperation operation)
            {
                // Invoking the callback copies the captured flag onto the operation. The latest
                // flag is kept only if later holders run after earlier ones.
                operation.IsCheckConstraintOnInsertDisabled = IsCheckConstraintOnInsertDisabledValue;
            }
        }

        private sealed class SqlBulkCopyOptionsSetter
        {
            /// <summary>
            /// Nullable, so a null assignment stays null all the way to the operation and is not
            /// turned into zero.
            /// </summary>
            public int? SqlBulkCopyOptionsValue;

            internal void Apply(BulkOperation operation)
            {
                // The target member is named BulkCopyOptions on BulkOperation, not
                // SqlBulkCopyOptions. The nullable int is assigned as is.
                operation.BulkCopyOptions = SqlBulkCopyOptionsValue;
            }
        }

        private sealed class MergeKeepIdentitySetter
        {
            /// <summary>
            /// Captured per assignment. Each MergeKeepIdentity write produces its own holder and
            /// callback.
            /// </summary>
            public bool MergeKeepIdentityValue;

            internal void Apply(BulkOperation operation)
            {
                // Sets the merge identity flag only. The insert and synchronize identity flags
                // have their own holders and are untouched here.
                operation.MergeKeepIdentity = MergeKeepIdentityValue;
            }
        }

        private sealed class SynchronizeKeepIdentitySetter
        {
            public bool SynchronizeKeepIdentityValue;

            internal void Apply(BulkOperation operation)
            {
                // The operation member is spelled SynchronizeKeepidentity, with a lower-case i,
                // matching the options property rather than this holder's field name.
                operation.SynchronizeKeepidentity = SynchronizeKeepIdentityValue;
            }
        }

        private sealed class InsertKeepIdentitySetter
        {
            public bool InsertKeepIdentityValue;

            internal void Apply(BulkOperation operation)
            {
                // Affects only the insert path flag on the operation. It is independent of
                // MergeKeepIdentity and SynchronizeKeepidentity.
                operation.InsertKeepIdentity = InsertKeepIdentityValue;
            }
        }

        private sealed class HasColumnEncryptedSetter
        {
            public bool HasColumnEncryptedValue;

            internal void Apply(BulkOperation operation)
            {
                // Copies the encrypted-column flag. UseTempDbForColumnEncrypted is queued by its
                // own holder and is not set here.
                operation.HasColumnEncrypted = HasColumnEncryptedValue;
            }
        }

        private sealed class UseTempDbForColumnEncryptedSetter
        {
            public bool UseTempDbForColumnEncryptedValue;

            internal void Apply(BulkOperation operation)
            {
                // Assigned independently of HasColumnEncrypted. Setting this without
                // HasColumnEncrypted still queues and applies it.
                operation.UseTempDbForColumnEncrypted = UseTempDbForColumnEncryptedValue;
            }
        }

        private sealed class SynchronizeOnlyDeleteSetter
        {
            public bool SynchronizeOnlyDeleteValue;

            internal void Apply(BulkOperation operation)
            {
                // Copies the only-delete flag for synchronize. No check here prevents it from
                // being combined with the ignore-update or ignore-insert flags.
                operation.SynchronizeOnlyDelete = SynchronizeOnlyDeleteValue;
            }
        }

        private sealed class SynchronizeIgnoreUpdateSetter
        {
            public bool SynchronizeIgnoreUpdateValue;

            internal void Apply(BulkOperation operation)
            {
                // Writes only SynchronizeIgnoreUpdate on the operation. Other synchronize flags
                // keep whatever their own callbacks set.
                operation.SynchronizeIgnoreUpdate = SynchronizeIgnoreUpdateValue;
            }
        }

        private sealed class SynchronizeIgnoreInsertSetter
        {
            public bool SynchronizeIgnoreInsertValue;

            internal void Apply(BulkOperation operation)
            {
                // Mirrors SynchronizeIgnoreUpdateSetter but targets the insert part flag.
                operation.SynchronizeIgnoreInsert = SynchronizeIgnoreInsertValue;
            }
        }

        private sealed class QueryHintSetter
        {
            /// <summary>
            /// May be null. The holder copies the reference from the setter without checks.
            /// </summary>
            public string QueryHintValue;

            internal void Apply(BulkOperation operation)
            {
                // Passes the hint text unchanged to BulkOperation.QueryHint.
                operation.QueryHint = QueryHintValue;
            }
        }

        private sealed class TemporaryTableBatchByTableSetter
        {
            public int TemporaryTableBatchByTableValue;

            internal void Apply(BulkOperation operation)
            {
                // Copies the integer without clamping, so a value of 0 reaches the operation as 0.
                operation.TemporaryTableBatchByTable = TemporaryTableBatchByTableValue;
            }
        }

        private sealed class TemporaryTableInsertBatchSizeSetter
        {
            public int TemporaryTableInsertBatchSizeValue;

            internal void Apply(BulkOperation operation)
            {
                // Same direct copy as the batch-by-table holder, targeting
                // TemporaryTableInsertBatchSize.
                operation.TemporaryTableInsertBatchSize = TemporaryTableInsertBatchSizeValue;
            }
        }

        private sealed class TemporaryTableMinRecordSetter
        {
            public int TemporaryTableMinRecordValue;

            internal void Apply(BulkOperation operation)
            {
                // Assigns the captured minimum record count onto the operation exactly as it was
                // set on the options.
                operation.TemporaryTableMinRecord = TemporaryTableMinRecordValue;
            }
        }

        private sealed class TemporaryTableUseTableLockSetter
        {
            public bool TemporaryTableUseTableLockValue;

            internal void Apply(BulkOperation operation)
            {
                // Targets the temporary-table lock flag. UseTableLockSetter handles the separate
                // UseTableLock member.
                operation.TemporaryTableUseTableLock = TemporaryTableUseTableLockValue;
            }
        }

        private sealed class UseTableLockSetter
        {
            public bool UseTableLockValue;

            internal void Apply(BulkOperation operation)
            {
                // A direct copy of the captured flag onto BulkOperation.UseTableLock.
                operation.UseTableLock = UseTableLockValue;
            }
        }

        private sealed class TableHintSqlSetter
        {
            public string TableHintSqlValue;

            internal void Apply(BulkOperation operation)
            {
                // Copies the captured hint text reference onto the operation. Strings are
                // immutable, so later option changes cannot alter what this callback assigns.
                operation.TableHintSql = TableHintSqlValue;
            }
        }
    }
}
