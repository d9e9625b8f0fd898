/*
 * Collects settings for a bulk operation on an options object and replays them onto a
 * BulkOperation later. Each public property setter stores the value in a backing member and also
 * appends a lambda that captures the value to PendingCallbacks. The getter reads only the backing
 * member. ApplyRegisteredActions runs every queued lambda against a given BulkOperation, in the
 * order the setters were called. It then installs ApplyOperationCallback as that operation's
 * FinishedCallback, which passes the operation to LoadFromOperation. Each nested closure class
 * holds one value, and its method matches Action<BulkOperation> and copies that value onto the
 * matching BulkOperation property.
 */
using Z.EntityFramework.Extensions;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq.Expressions;

namespace GarbeNia
{
    /// <summary>
    /// Represents a general options provides to all bulk operation
    /// </summary>
    public partial class BulkOperationOptions : IDisposable
    {
        /// <summary>
        /// Gets or sets a value indicating whether the bulk operation use permanent table instead of temporary.
        /// </summary>
        public bool UsePermanentTable
        {
            // The getter reads IsReentrant and never the BulkOperation, so it returns the last
            // value assigned on this object even before any operation exists, and a read queues
            // nothing.
            get => IsReentrant; set
            {
                // The lambda captures this call's value. Setting true and then false queues two
                // callbacks, and replayed in order they leave the operation with false. The list
                // grows on every assignment, repeats of the same value included.
                PendingCallbacks.Add(bulk => bulk.UsePermanentTable = value);
                // Both writes are needed: the operation only ever sees the queued callback, while
                // this object's getter only sees the backing member.
                IsReentrant = value;
            }
        }

        /// <summary>
        /// Use the same name for temporary table.
        /// </summary>

        public bool TemporaryTableUseSameName
        {
            // The same queue-and-store pattern as UsePermanentTable, with ShouldCommit as the
            // member the getter reads back.
            get => ShouldCommit; set
            {
                PendingCallbacks.Add(bulk => bulk.TemporaryTableUseSameName = value);
                ShouldCommit = value;
            }
        }

        /// <summary>
        /// Gets or sets the name of the table to use to created temporary or permanent (see UsePermanentTable)
        /// </summary>
        public string TemporaryTableName
        {
            // A string reference is captured, so assigning null queues a callback that passes null
            // to the operation's TemporaryTableName unchanged, and the getter then returns null
            // from CollationName.
            get => CollationName; set
            {
                PendingCallbacks.Add(bulk => bulk.TemporaryTableName = value);
                CollationName = value;
            }
        }

        /// <summary>
        /// Gets or sets the the temporary table need to be created. This option concern only temporary table.
        /// </summary>
        public bool TemporaryTableCreate
        {
            // The getter reads ScanForward. Until this setter runs, the queue holds nothing for
            // TemporaryTableCreate, so the operation keeps whatever value it starts with.
            get => ScanForward; set
            {
                PendingCallbacks.Add(bulk => bulk.TemporaryTableCreate = value);
                ScanForward = value;
            }
        }

        /// <summary>
        /// Gets or sets the temporary table need to be droped. This option concern only temporary table.
        /// </summary>
        public bool TemporaryTableCreateAndDrop
        {
            // The value is kept in FlushOnDispose and is also queued for the operation's
            // TemporaryTableCreateAndDrop.
            get => FlushOnDispose; set
            {
                PendingCallbacks.Add(bulk => bulk.TemporaryTableCreateAndDrop = value);
                FlushOnDispose = value;
            }
        }

        /// <summary>
        /// Gets or sets the temporary table persist and not drop. This option concern only temporary table.
        /// </summary>
        public bool TemporaryTablePersist
        {
            // The value is stored in TemporaryTablePersistValue. Like the other options, it
            // reaches the operation only when ApplyRegisteredActions replays the queue.
            get => TemporaryTablePersistValue; set
            {
                PendingCallbacks.Add(bulk => bulk.TemporaryTablePersist = value);
                TemporaryTablePersistValue = value;
            }
        }

        /// <summary>
        /// Gets or sets the if the temporary is created as memory table. This option concern only temporary table width sql server 2014 or upper.
        /// </summary>
        public bool TemporaryTableIsMemory
        {
            // The value is kept in IsWritable. The flag is forwarded as is, and this code does no
            // check of the server version mentioned in the summary.
            get => IsWritable; set
            {
                PendingCallbacks.Add(bulk => bulk.TemporaryTableIsMemory = value);
                IsWritable = value;
            }
        }


        /// <summary>
        /// Gets or sets the specified <see cref="DbTransaction"/>.
        /// </summary>
        public DbTransaction Transaction
        {
            // The same DbTransaction reference assigned here is handed to the operation, so
            // committing or disposing it elsewhere affects the object the operation later uses.
            get => ActiveTransaction; set
            {
                PendingCallbacks.Add(bulk => bulk.Transaction = value);
                ActiveTransaction = value;
            }
        }

        /// <summary>
        /// Gets or sets the internal transaction use by the operation.
        /// </summary>
        public InternalTransactionType InternalTransaction
        {
            // The enum value is forwarded unchanged and stored in InternalTransactionValue. It is
            // separate from the InternalTransactionEnabled field below, which no setter here
            // updates.
            get => InternalTransactionValue; set
            {
                PendingCallbacks.Add(bulk => bulk.InternalTransaction = value);
                InternalTransactionValue = value;
            }
        }

        /// <summary>
        /// Gets or sets the <see cref="IsolationLevel"/> used internally.
        /// </summary>
        public IsolationLevel? TransactionIsolationLevel
        {
            // The property is nullable. Assigning null queues a callback that sets the operation's
            // TransactionIsolationLevel to null, and TransactionIsolation then also holds null.
            get => TransactionIsolation; set
            {
                PendingCallbacks.Add(bulk => bulk.TransactionIsolationLevel = value);
                TransactionIsolation = value;
            }
        }

        private List<Action<BulkOperation>> PostConfigureActions = new List<Action<BulkOperation>>();

        /// <summary>
        /// Gets or sets the retry count for operation.
        /// </summary>
        public int RetryCount
        {
            // No range check is made here. Zero or a negative count is stored in RetryCountValue
            // and forwarded to the operation exactly as given.
            get => RetryCountValue; set
            {
                PendingCallbacks.Add(bulk => bulk.RetryCount = value);
                RetryCountValue = value;
            }
        }

        /// <summary>
        /// Gets or sets the retry time for operation.
        /// </summary>
        public TimeSpan RetryInterval
        {
            // The TimeSpan is copied into the lambda when set. TimeSpan.Zero or a negative
            // interval passes through unchanged.
            get => RetryIntervalValue; set
            {
                PendingCallbacks.Add(bulk => bulk.RetryInterval = value);
                RetryIntervalValue = value;
            }
        }

        /// <summary>
        /// Gets or sets a value indicating if we need to unsafe the query for direct copy
        /// </summary>
        public bool UnsafeMode
        {
            // The value is stored in UnsafeModeValue and queued for the operation's UnsafeMode.
            get => UnsafeModeValue; set
            {
                PendingCallbacks.Add(bulk => bulk.UnsafeMode = value);
                UnsafeModeValue = value;
            }
        }

        /// <summary>
        /// Gets or sets the value if validate all the source property are mapped.
        /// </summary>
        public bool ValidateAllSourceMapped
        {
            // The getter reads IsNested. The value is queued for the operation's
            // ValidateAllSourceMapped.
            get => IsNested; set
            {
                PendingCallbacks.Add(bulk => bulk.ValidateAllSourceMapped = value);
                IsNested = value;
            }
        }

        /// <summary>
        /// Gets or sets the value if validate all the destination property are mapped.
        /// </summary>
        public bool ValidateAllDestinationMapped
        {
            // The getter reads AutoRollback. The value is queued for the operation's
            // ValidateAllDestinationMapped.
            get => AutoRollback; set
            {
                PendingCallbacks.Add(bulk => bulk.ValidateAllDestinationMapped = value);
                AutoRollback = value;
            }
        }

        /// <summary>
        /// This field and the ones through IsDefaultSchemaEnabled are plain fields with initial
        /// values, not setters. Assigning them adds nothing to PendingCallbacks, so
        /// ApplyRegisteredActions does not copy them onto the operation.
        /// </summary>
        internal bool InternalTransactionEnabled = true;
        internal int BatchSize3 = 25;
        internal List<ColumnMapping> ColumnMappingList = new List<ColumnMapping>();
        internal DefaultValueResolutionType DefaultValueResolution2 = DefaultValueResolutionType.None;
        internal bool AutoMapOutputDirectionValue = true;
        internal bool IsSynchronizeEnabled = true;
        internal int MaxDegreeOfParallelism = 1;
        /// <summary>
        /// Each options instance starts with its own ResultInfo, so two option objects never share
        /// one.
        /// </summary>
        internal ResultInfo ResultInfoValue = new ResultInfo();
        /// <summary>
        /// The timeout starts at 11 here and is read by other code, not by anything in this part of
        /// the class.
        /// </summary>
        internal int CommandTimeoutSeconds = 11;
        internal bool IsDefaultSchemaEnabled = true;

        /// <summary>
        /// The body is empty because all starting state comes from field initializers, and
        /// PendingCallbacks starts with nothing queued from this part of the class.
        /// </summary>
        public BulkOperationOptions()
        {
        }

        /// <summary>
        /// Call this once the target BulkOperation exists and every option has been set. Setters
        /// called later are queued but are not applied to this operation unless the method runs
        /// again. Running it twice on the same operation replays the whole queue again.
        /// </summary>
        private void ApplyRegisteredActions(BulkOperation bulk)
        {
            // Callbacks run in insertion order, which is what makes the last assignment to a
            // property win when it was set more than once.
            foreach (var action in PendingCallbacks)
            {
                // If a callback throws, the loop stops, so later options are never applied and
                // FinishedCallback is not installed.
                action(bulk);
            }

            // This is assigned after the loop, so it replaces any FinishedCallback a queued
            // callback may have set. The operation invokes this handler when it finishes, which
            // links the operation back to this options object.
            bulk.FinishedCallback = ApplyOperationCallback;
        }


        /// <summary>
        /// The signature matches Action&lt;BulkOperation&gt;, so the method group can be assigned
        /// to FinishedCallback. It only forwards the finished operation to LoadFromOperation.
        /// </summary>
        private void ApplyOperationCallback(BulkOperation bulk)
        {
            LoadFromOperation(bulk);
        }

        /// <summary>
        /// Each closure class below follows one shape: a public field set before use, and an Apply
        /// method that assigns that field to one BulkOperation property. The method's signature
        /// fits Action&lt;BulkOperation&gt;, so an instance's Apply method can be queued and
        /// replayed like the setter lambdas.
        /// </summary>
        private sealed class TemporaryTableAppendSqlClosure
        {
            /// <summary>
            /// This field is read when ApplyTemporaryTableAppendSql runs, not when it is assigned.
            /// Changing it after queuing changes what the operation receives.
            /// </summary>
            public string TemporaryTableAppendSqlValue;

            public TemporaryTableAppendSqlClosure()
            {
            }

            internal void ApplyTemporaryTableAppendSql(BulkOperation bulk)
            {
                bulk.TemporaryTableAppendSql = TemporaryTableAppendSqlValue;
            }
        }

        private sealed class DisableSqlBulkCopyDirectClosure
        {
            /// <summary>
            /// The value is applied to DisableSqlBulkCopyDirect when the Apply method is invoked.
            /// </summary>
            public bool DisableSqlBulkCopyDirectValue;

            public DisableSqlBulkCopyDirectClosure()
            {
            }

            internal void ApplyDisableSqlBulkCopyDirect(BulkOperation bulk)
            {
                bulk.DisableSqlBulkCopyDirect = DisableSqlBulkCopyDirectValue;
            }
        }

        private sealed class ForceOutputFromUnmodifiedRowClosure
        {
            public bool ForceOutputFromUnmodifiedRowValue;

            public ForceOutputFromUnmodifiedRowClosure()
            {
            }

            internal void ApplyForceOutputFromUnmodifiedRow(BulkOperation bulk)
            {
                bulk.ForceOutputFromUnmodifiedRow = ForceOutputFromUnmodifiedRowValue;
            }
        }

        private sealed class AutoTruncateClosure
        {
            /// <summary>
            /// The field is nullable, so null is forwarded to the operation's AutoTruncate as is,
            /// rather than being turned into false.
            /// </summary>
            public bool? AutoTruncateValue;

            public AutoTruncateClosure()
            {
            }

            internal void ApplyAutoTruncate(BulkOperation bulk)
            {
                bulk.AutoTruncate = AutoTruncateValue;
            }
        }

        private sealed class IsReadOnlyClosure
        {
            public bool IsReadOnlyValue;

            public IsReadOnlyClosure()
            {
            }

            internal void ApplyIsReadOnly(BulkOperation bulk)
            {
                bulk.IsReadOnly = IsReadOnlyValue;
            }
        }

        private sealed class IsCheckConstraintOnInsertDisabledClosure
        {
            public bool IsCheckConstraintOnInsertDisabledValue;

            public IsCheckConstraintOnInsertDisabledClosure()
            {
            }

            internal void ApplyIsCheckConstraintOnInsertDisabled(BulkOperation bulk)
            {
                bulk.IsCheckConstraintOnInsertDisabled = IsCheckConstraintOnInsertDisabledValue;
            }
        }

        private sealed class SqlBulkCopyOptionsClosure
        {
            /// <summary>
            /// The field is a nullable int, so null is forwarded to SqlBulkCopyOptions unchanged,
            /// and any non-null integer passes through without validation.
            /// </summary>
            public int? SqlBulkCopyOptionsValue;

            public SqlBulkCopyOptionsClosure()
            {
            }

            internal void ApplySqlBulkCopyOptions(BulkOperation bulk)
            {
                bulk.SqlBulkCopyOptions = SqlBulkCopyOptionsValue;
            }
        }

        private sealed class MergeKeepIdentityClosure
        {
            public bool MergeKeepIdentityValue;

            public MergeKeepIdentityClosure()
            {
            }

            internal void ApplyMergeKeepIdentity(BulkOperation bulk)
            {
                bulk.MergeKeepIdentity = MergeKeepIdentityValue;
            }
        }

        private sealed class SynchronizeKeepIdentityClosure
        {
            public bool SynchronizeKeepIdentityValue;

            public SynchronizeKeepIdentityClosure()
            {
            }

            internal void ApplySynchronizeKeepIdentity(BulkOperation bulk)
            {
                // The target property is spelled SynchronizeKeepidentity on BulkOperation, and
                // this assignment uses that name as it stands.
                bulk.SynchronizeKeepidentity = SynchronizeKeepIdentityValue;
            }
        }

        private sealed class InsertKeepIdentityClosure
        {
            public bool InsertKeepIdentityValue;

            public InsertKeepIdentityClosure()
            {
            }

            internal void ApplyInsertKeepIdentity(BulkOperation bulk)
            {
                bulk.InsertKeepIdentity = InsertKeepIdentityValue;
            }
        }

        private sealed class HasColumnEncryptedClosure
        {
            public bool HasColumnEncryptedValue;

            public HasColumnEncryptedClosure()
            {
            }

            internal void ApplyHasColumnEncrypted(BulkOperation bulk)
            {
                bulk.HasColumnEncrypted = HasColumnEncryptedValue;
            }
        }

        private sealed class UseTempDbForColumnEncryptedClosure
        {
            public bool UseTempDbForColumnEncryptedValue;

            public UseTempDbForColumnEncryptedClosure()
            {
            }

            internal void ApplyUseTempDbForColumnEncrypted(BulkOperation bulk)
            {
                bulk.UseTempDbForColumnEncrypted = UseTempDbForColumnEncryptedValue;
            }
        }

        private sealed class SynchronizeOnlyDeleteClosure
        {
            public bool SynchronizeOnlyDeleteValue;

            public SynchronizeOnlyDeleteClosure()
            {
            }

            internal void ApplySynchronizeOnlyDelete(BulkOperation bulk)
            {
                bulk.SynchronizeOnlyDelete = SynchronizeOnlyDeleteValue;
            }
        }

        private sealed class SynchronizeIgnoreUpdateClosure
        {
            public bool SynchronizeIgnoreUpdateValue;

            public SynchronizeIgnoreUpdateClosure()
            {
            }

            internal void ApplySynchronizeIgnoreUpdate(BulkOperation bulk)
            {
                bulk.SynchronizeIgnoreUpdate = SynchronizeIgnoreUpdateValue;
            }
        }

        private sealed class SynchronizeIgnoreInsertClosure
        {
            public bool SynchronizeIgnoreInsertValue;

            public SynchronizeIgnoreInsertClosure()
            {
            }

            internal void ApplySynchronizeIgnoreInsert(BulkOperation bulk)
            {
                bulk.SynchronizeIgnoreInsert = SynchronizeIgnoreInsertValue;
            }
        }

        private sealed class QueryHintClosure
        {
            /// <summary>
            /// The query hint string is passed through without any check, so null or empty text
            /// reaches the operation as given.
            /// </summary>
            public string QueryHintValue;

            public QueryHintClosure()
            {
            }

            internal void ApplyQueryHint(BulkOperation bulk)
            {
                bulk.QueryHint = QueryHintValue;
            }
        }

        private sealed class TemporaryTableBatchByTableClosure
        {
            /// <summary>
            /// This integer and the other temporary-table sizes below are forwarded without range
            /// checks, so zero or negative values pass straight to the operation.
            /// </summary>
            public int TemporaryTableBatchByTableValue;

            public TemporaryTableBatchByTableClosure()
            {
            }

            internal void ApplyTemporaryTableBatchByTable(BulkOperation bulk)
            {
                bulk.TemporaryTableBatchByTable = TemporaryTableBatchByTableValue;
            }
        }

        private sealed class TemporaryTableInsertBatchSizeClosure
        {
            public int TemporaryTableInsertBatchSizeValue;

            public TemporaryTableInsertBatchSizeClosure()
            {
            }

            internal void ApplyTemporaryTableInsertBatchSize(BulkOperation bulk)
            {
                bulk.TemporaryTableInsertBatchSize = TemporaryTableInsertBatchSizeValue;
            }
        }

        private sealed class TemporaryTableMinRecordClosure
        {
            public int TemporaryTableMinRecordValue;

            public TemporaryTableMinRecordClosure()
            {
            }

            internal void ApplyTemporaryTableMinRecord(BulkOperation bulk)
            {
                bulk.TemporaryTableMinRecord = TemporaryTableMinRecordValue;
            }
        }

        private sealed class TemporaryTableUseTableLockClosure
        {
            public bool TemporaryTableUseTableLockValue;

            public TemporaryTableUseTableLockClosure()
            {
            }

            internal void ApplyTemporaryTableUseTableLock(BulkOperation bulk)
            {
                bulk.TemporaryTableUseTableLock = TemporaryTableUseTableLockValue;
            }
        }

        private sealed class UseTableLockClosure
        {
            public bool UseTableLockValue;

            public UseTableLockClosure()
            {
            }

            internal void ApplyUseTableLock(BulkOperation bulk)
            {
                bulk.UseTableLock = UseTableLockValue;
            }
        }

        private sealed class TableHintSqlClosure
        {
            public string TableHintSqlValue;

            public TableHintSqlClosure()
            {
            }

            internal void ApplyTableHintSql(BulkOperation bulk)
            {
                bulk.TableHintSql = TableHintSqlValue;
            }
        }

        private sealed class TemporaryTableSchemaNameClosure
        {
            public string TemporaryTableSchemaNameValue;

            public TemporaryTableSchemaNameClosure()
            {
            }

            internal void ApplyTemporaryTableSchemaName(BulkOperation bulk)
            {
                bulk.TemporaryTableSchemaName = TemporaryTableSchemaNameValue;
            }
        }

        private sealed class LambdaInputExpressionClosure
        {
            /// <summary>
            /// The LambdaExpression reference is assigned directly, so the operation receives the
            /// same expression tree instance that was stored here.
            /// </summary>
            public LambdaExpression LambdaInputExpressionValue;

            public LambdaInputExpressionClosure()
            {
            }

            internal void ApplyLambdaInputExpression(BulkOperation bulk)
            {
                bulk.LambdaInputExpression = LambdaInputExpressionValue;
            }
        }

        private sealed partial class LambdaInputExpressionHolder
        {
            /// <summary>
            /// The holder only keeps a LambdaExpression reference, and in this part of the class it
            /// has no method that applies that reference to an operation.
            /// </summary>
            public LambdaExpression LambdaInputExpressionHolderValue;
        }
    }
}
