/*
 * Carries bulk-operation settings on an options object and transfers them onto a BulkOperation.
 * Setting one of the shown properties stores the value in its backing field and appends a delegate
 * to PostOperationActions that writes the same value onto an operation. ApplyOptions later replays
 * that list, in insertion order, against one operation and then registers
 * ApplyDeferredConfiguration as its PostExecuteHandler, which hands the operation to
 * CopyFromOperation. The internal fields hold per-instance starting values. The nested capture
 * classes each hold one value and expose a method of the Action<BulkOperation> shape that copies
 * it onto the matching operation member.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq.Expressions;
namespace GarbeNia
{
    public partial class BulkOperationOptions : IDisposable
    {
        /// <summary>
        /// Each set both updates UnsafeModeValue, which the getter reads, and appends a new
        /// delegate to PostOperationActions; the delegate captures this call's value, so earlier
        /// entries are not replaced. Example: setting true and then false queues two delegates,
        /// ApplyOptions runs them in that order, and the operation ends with UnsafeMode false,
        /// matching the getter.
        /// </summary>
        public bool UnsafeMode { get { return UnsafeModeValue; } set { UnsafeModeValue = value; PostOperationActions.Add(delegate (BulkOperation bulkOperation) { bulkOperation.UnsafeMode = value; }); } }

        /// <summary>
        /// Same record-and-queue pattern as UnsafeMode, but the option name differs from its
        /// target: the queued delegate writes CheckAllSourceMapped on the operation.
        /// </summary>
        public bool ValidateAllSourceMapped {
            get { return ValidateAllSourceMappedValue; }
            // The list grows by one entry per assignment, even when the new value equals the old
            // one. Only the last queued write decides the operation's value, because ApplyOptions
            // runs the entries front to back.
            set { ValidateAllSourceMappedValue = value; PostOperationActions.Add(delegate (BulkOperation bulkOperation) { bulkOperation.CheckAllSourceMapped = value; }); }
        }

        /// <summary>
        /// Reading this property returns the backing field at once, while the operation only sees
        /// the value once ApplyOptions runs; the target member is CheckAllDestinationMapped.
        /// </summary>
        public bool ValidateAllDestinationMapped {
            get { return ValidateAllDestinationMappedValue; }
            // The delegate closes over the setter's value parameter. A direct write to
            // ValidateAllDestinationMappedValue that bypasses this setter queues nothing, so that
            // write never reaches the operation.
            set { ValidateAllDestinationMappedValue = value; PostOperationActions.Add(delegate (BulkOperation bulkOperation) { bulkOperation.CheckAllDestinationMapped = value; }); }
        }

        /// <summary>
        /// Field initializers run for each new instance before the empty constructor body. Every
        /// options object therefore starts with the internal transaction on, 25 for the combine
        /// limit and no default-value resolution.
        /// </summary>
        internal bool UseInternalTransactionValue = true;
        internal int CombineMaxCommandValue = 25;
        internal DefaultValueResolutionType DefaultValueResolution2 = DefaultValueResolutionType.None;
        /// <summary>
        /// Each instance gets a fresh, empty mapping list. Because this is a reference, any code
        /// holding the list sees later additions made through the options object.
        /// </summary>
        internal System.Collections.Generic.List<ColumnMapping> ColumnMappingList = new List<ColumnMapping>();
        internal bool AutoMapOutputDirectionValue = true;
        internal bool AllowConcurrencyValue = true;
        internal int ParallelBatchByTaskValue = 1;
        /// <summary>
        /// Each options instance gets its own ResultInfo rather than sharing one.
        /// </summary>
        internal GarbeNia.ResultInfo Result = new ResultInfo();
        /// <summary>
        /// Starts at 11 for every new instance.
        /// </summary>
        internal int TemporaryTableMinRecordValue = 11;
        internal bool TemporaryTableUseTableLockValue = true;
        /// <summary>
        /// This list of operation actions is separate from PostOperationActions; ApplyOptions does
        /// not iterate it.
        /// </summary>
        private List<System.Action<BulkOperation>> PendingActions = new List<System.Action<BulkOperation>>();
        /// <summary>
        /// Adds nothing to PostOperationActions itself; delegates are queued only when a property
        /// setter runs.
        /// </summary>
        public BulkOperationOptions()
        {
        }
        /// <summary>
        /// Pushes the queued settings onto one operation. Actions run in the order their setters
        /// were called, so for a property set several times the last assignment wins. The handler
        /// is registered only after the loop finishes: if any action throws, the exception leaves
        /// this method and no PostExecuteHandler is set.
        /// </summary>
        private void ApplyOptions(GarbeNia.BulkOperation bulkOperation)
        {
            // The explicit enumerator behaves like foreach. List<T>'s enumerator throws
            // InvalidOperationException if PostOperationActions gains or loses an entry while it
            // is being walked, so a queued action must not assign an options property that queues
            // another delegate. The using block disposes the enumerator even when an action
            // throws.
            using (System.Collections.Generic.List<System.Action<GarbeNia.BulkOperation>>.Enumerator enumerator = PostOperationActions.GetEnumerator()) {
                while (enumerator.MoveNext()) {
                    {
                        System.Action<GarbeNia.BulkOperation> action = enumerator.Current;
                        {
                            // Each action writes one value onto bulkOperation. The list is left
                            // intact, so calling ApplyOptions again for another operation replays
                            // the same settings.
                            action.Invoke(bulkOperation);
                        }

                    }
                }
            }

            // Plain assignment replaces any PostExecuteHandler the operation already had,
            // including one an action above might have set. The delegate is bound to this
            // instance, so the operation keeps a reference to these options.
            bulkOperation.PostExecuteHandler = new System.Action<GarbeNia.BulkOperation>(ApplyDeferredConfiguration);
        }
        /// <summary>
        /// Invoked through the operation's PostExecuteHandler, it passes that same operation back
        /// into this options object through CopyFromOperation. It does no work of its own.
        /// </summary>
        private void ApplyDeferredConfiguration(GarbeNia.BulkOperation bulkOperation)
        {
            {
                this.CopyFromOperation(bulkOperation);
            }
        }

        /// <summary>
        /// Each nested capture class below pairs one stored field with one method that assigns it
        /// to a single BulkOperation member. The method takes a BulkOperation and returns nothing,
        /// so it fits System.Action&lt;BulkOperation&gt;, the element type of PostOperationActions.
        /// The field is read when the method runs, not when the instance is created, so changing it
        /// before the call changes what is written.
        /// </summary>
        private sealed class DisableSqlBulkCopyDirectCapture
        {
            public bool DisableSqlBulkCopyDirect2;
            internal void ApplyDisableSqlBulkCopyDirect(BulkOperation bulkOperation) { bulkOperation.DisableSqlBulkCopyDirect = DisableSqlBulkCopyDirect2; }
        }

        /// <summary>
        /// Writes ForceOutputFromUnmodifiedRow as a plain bool, so the default false is written if
        /// the field was never assigned.
        /// </summary>
        private sealed class ForceOutputFromUnmodifiedRowCapture
        {
            public bool ForceOutputFromUnmodifiedRow2;
            internal void ApplyForceOutputFromUnmodifiedRow(BulkOperation bulkOperation) { bulkOperation.ForceOutputFromUnmodifiedRow = ForceOutputFromUnmodifiedRow2; }
        }

        /// <summary>
        /// Holds a nullable bool: null is copied through as null, which stays distinct from an
        /// explicit false on the operation.
        /// </summary>
        private sealed class AutoTruncateCapture
        {
            public bool? AutoTruncate2;
            internal void ApplyAutoTruncate(BulkOperation bulkOperation) { bulkOperation.AutoTruncate = AutoTruncate2; }
        }

        /// <summary>
        /// IsReadOnly2 is copied as is; nothing here checks it against other settings.
        /// </summary>
        private sealed class IsReadOnlyCapture
        {
            public bool IsReadOnly2;
            internal void ApplyIsReadOnly(BulkOperation bulkOperation) { bulkOperation.IsReadOnly = IsReadOnly2; }
        }

        private sealed class IsCheckConstraintOnInsertDisabledCapture
        {
            public bool IsCheckConstraintOnInsertDisabled2;
            internal void ApplyIsCheckConstraintOnInsertDisabled(BulkOperation bulkOperation) { bulkOperation.IsCheckConstraintOnInsertDisabled = IsCheckConstraintOnInsertDisabled2; }
        }

        /// <summary>
        /// SqlBulkCopyOptions is kept as a nullable int. Null passes through, and any integer,
        /// including a combination of flag bits, is written without a range check.
        /// </summary>
        private sealed class SqlBulkCopyOptionsCapture
        {
            public int? SqlBulkCopyOptions2;
            internal void ApplySqlBulkCopyOptions(BulkOperation bulkOperation) { bulkOperation.SqlBulkCopyOptions = SqlBulkCopyOptions2; }
        }

        /// <summary>
        /// MergeKeepIdentity, SynchronizeKeepIdentity and InsertKeepIdentity are three separate
        /// captures writing three separate members. Applying one leaves the other two operation
        /// values untouched.
        /// </summary>
        private sealed class MergeKeepIdentityCapture
        {
            public bool MergeKeepIdentity2;
            internal void ApplyMergeKeepIdentity(BulkOperation bulkOperation) { bulkOperation.MergeKeepIdentity = MergeKeepIdentity2; }
        }

        /// <summary>
        /// Unlike its neighbours, the field has no numeric suffix and shares the target member's
        /// name. The assignment still reads this capture's field, not the operation's.
        /// </summary>
        private sealed class SynchronizeKeepIdentityCapture
        {
            public bool SynchronizeKeepIdentity;
            internal void ApplySynchronizeKeepIdentity(BulkOperation bulkOperation) { bulkOperation.SynchronizeKeepIdentity = SynchronizeKeepIdentity; }
        }

        private sealed class InsertKeepIdentityCapture
        {
            public bool InsertKeepIdentity2;
            internal void ApplyInsertKeepIdentity(BulkOperation bulkOperation) { bulkOperation.InsertKeepIdentity = InsertKeepIdentity2; }
        }

        /// <summary>
        /// HasColumnEncrypted and the UseTempDbForColumnEncrypted capture below write independent
        /// flags; nothing here makes one depend on the other.
        /// </summary>
        private sealed class HasColumnEncryptedCapture
        {
            public bool HasColumnEncrypted2;
            internal void ApplyHasColumnEncrypted(BulkOperation bulkOperation) { bulkOperation.HasColumnEncrypted = HasColumnEncrypted2; }
        }

        private sealed class UseTempDbForColumnEncryptedCapture
        {
            public bool UseTempDbForColumnEncrypted2;
            internal void ApplyUseTempDbForColumnEncrypted(BulkOperation bulkOperation) { bulkOperation.UseTempDbForColumnEncrypted = UseTempDbForColumnEncrypted2; }
        }

        /// <summary>
        /// The synchronize flags for only-delete, ignore-update and ignore-insert are each applied
        /// on their own. Any combination, including all three true, reaches the operation
        /// unchanged.
        /// </summary>
        private sealed class SynchronizeOnlyDeleteCapture
        {
            public bool SynchronizeOnlyDelete2;
            internal void ApplySynchronizeOnlyDelete(BulkOperation bulkOperation) { bulkOperation.SynchronizeOnlyDelete = SynchronizeOnlyDelete2; }
        }

        private sealed class SynchronizeIgnoreUpdateCapture
        {
            public bool SynchronizeIgnoreUpdate2;
            internal void ApplySynchronizeIgnoreUpdate(BulkOperation bulkOperation) { bulkOperation.SynchronizeIgnoreUpdate = SynchronizeIgnoreUpdate2; }
        }

        private sealed class SynchronizeIgnoreInsertCapture
        {
            public bool SynchronizeIgnoreInsert2;
            internal void ApplySynchronizeIgnoreInsert(BulkOperation bulkOperation) { bulkOperation.SynchronizeIgnoreInsert = SynchronizeIgnoreInsert2; }
        }

        /// <summary>
        /// QueryHint2 is a string reference; null or any text is assigned unchanged, with no
        /// trimming or validation here.
        /// </summary>
        private sealed class QueryHintCapture
        {
            public string QueryHint2;
            internal void ApplyQueryHint(BulkOperation bulkOperation) { bulkOperation.QueryHint = QueryHint2; }
        }

        /// <summary>
        /// The int is copied as is; zero or a negative count is not rejected here.
        /// </summary>
        private sealed class TemporaryTableBatchByTableCapture
        {
            public int TemporaryTableBatchByTable2;
            internal void ApplyTemporaryTableBatchByTable(BulkOperation bulkOperation) { bulkOperation.TemporaryTableBatchByTable = TemporaryTableBatchByTable2; }
        }

        private sealed class TemporaryTableInsertBatchSizeCapture
        {
            public int TemporaryTableInsertBatchSize2;
            internal void ApplyTemporaryTableInsertBatchSize(BulkOperation bulkOperation) { bulkOperation.TemporaryTableInsertBatchSize = TemporaryTableInsertBatchSize2; }
        }

        /// <summary>
        /// Writes the operation's TemporaryTableMinRecord. The options field
        /// TemporaryTableMinRecordValue, which starts at 11, is a separate value that this class
        /// does not read.
        /// </summary>
        private sealed class TemporaryTableMinRecordCapture
        {
            public int TemporaryTableMinRecord2;
            internal void ApplyTemporaryTableMinRecord(BulkOperation bulkOperation) { bulkOperation.TemporaryTableMinRecord = TemporaryTableMinRecord2; }
        }

        /// <summary>
        /// The options field TemporaryTableUseTableLockValue defaults to true, but this capture's
        /// field defaults to false until assigned, so an unset instance writes false.
        /// </summary>
        private sealed class TemporaryTableUseTableLockCapture
        {
            public bool TemporaryTableUseTableLock2;
            internal void ApplyTemporaryTableUseTableLock(BulkOperation bulkOperation) { bulkOperation.TemporaryTableUseTableLock = TemporaryTableUseTableLock2; }
        }

        private sealed class UseTableLockCapture
        {
            public bool UseTableLock2;
            internal void ApplyUseTableLock(BulkOperation bulkOperation) { bulkOperation.UseTableLock = UseTableLock2; }
        }

        /// <summary>
        /// TableHintSql2 is handed to the operation as raw text, unchanged.
        /// </summary>
        private sealed class TableHintSqlCapture
        {
            public string TableHintSql2;
            internal void ApplyTableHintSql(BulkOperation bulkOperation) { bulkOperation.TableHintSql = TableHintSql2; }
        }

        private sealed class TemporaryTableSchemaNameCapture
        {
            public string TemporaryTableSchemaName2;
            internal void ApplyTemporaryTableSchemaName(BulkOperation bulkOperation) { bulkOperation.TemporaryTableSchemaName = TemporaryTableSchemaName2; }
        }

        private sealed class UsePermanentTableCapture
        {
            public bool UsePermanentTable2;
            internal void ApplyUsePermanentTable(BulkOperation bulkOperation) { bulkOperation.UsePermanentTable = UsePermanentTable2; }
        }

        private sealed class TemporaryTableUseSameNameCapture
        {
            public bool TemporaryTableUseSameName2;
            internal void ApplyTemporaryTableUseSameName(BulkOperation bulkOperation) { bulkOperation.TemporaryTableUseSameName = TemporaryTableUseSameName2; }
        }

        /// <summary>
        /// TemporaryTableName2 is copied by reference; null is written as null.
        /// </summary>
        private sealed class TemporaryTableNameCapture
        {
            public string TemporaryTableName2;
            internal void ApplyTemporaryTableName(BulkOperation bulkOperation) { bulkOperation.TemporaryTableName = TemporaryTableName2; }
        }

        /// <summary>
        /// TemporaryTableCreate, TemporaryTableCreateAndDrop and TemporaryTablePersist are separate
        /// bools. Applying these captures does not check them against each other.
        /// </summary>
        private sealed class TemporaryTableCreateCapture
        {
            public bool TemporaryTableCreate2;
            internal void ApplyTemporaryTableCreate(BulkOperation bulkOperation) { bulkOperation.TemporaryTableCreate = TemporaryTableCreate2; }
        }

        private sealed class TemporaryTableCreateAndDropCapture
        {
            public bool TemporaryTableCreateAndDrop2;
            internal void ApplyTemporaryTableCreateAndDrop(BulkOperation bulkOperation) { bulkOperation.TemporaryTableCreateAndDrop = TemporaryTableCreateAndDrop2; }
        }

        private sealed class TemporaryTablePersistCapture
        {
            public bool TemporaryTablePersist2;
            internal void ApplyTemporaryTablePersist(BulkOperation bulkOperation) { bulkOperation.TemporaryTablePersist = TemporaryTablePersist2; }
        }

        private sealed class TemporaryTableIsMemoryCapture
        {
            public bool TemporaryTableIsMemory2;
            internal void ApplyTemporaryTableIsMemory(BulkOperation bulkOperation) { bulkOperation.TemporaryTableIsMemory = TemporaryTableIsMemory2; }
        }

        /// <summary>
        /// Holds a DbTransaction reference. The operation receives the same transaction object, not
        /// a copy, so committing or disposing it elsewhere affects what the operation holds.
        /// </summary>
        private sealed class TransactionCapture
        {
            public DbTransaction Transaction3;
            internal void ApplyTransaction(BulkOperation bulkOperation) { bulkOperation.Transaction = Transaction3; }
        }

        /// <summary>
        /// The enum value is copied as is, whatever its numeric value.
        /// </summary>
        private sealed class InternalTransactionCapture
        {
            public InternalTransactionType InternalTransaction2;
            internal void ApplyInternalTransaction(BulkOperation bulkOperation) { bulkOperation.InternalTransaction = InternalTransaction2; }
        }

        /// <summary>
        /// Nullable IsolationLevel: null is written as null, which is distinct from every
        /// IsolationLevel member.
        /// </summary>
        private sealed class TransactionIsolationLevelCapture
        {
            public IsolationLevel? TransactionIsolationLevel2;
            internal void ApplyTransactionIsolationLevel(BulkOperation bulkOperation) { bulkOperation.TransactionIsolationLevel = TransactionIsolationLevel2; }
        }

        /// <summary>
        /// RetryCount3 is a plain int written without bounds checking. It and the RetryInterval
        /// capture below set the two retry members independently.
        /// </summary>
        private sealed class RetryCountCapture
        {
            public int RetryCount3;
            internal void ApplyRetryCount(BulkOperation bulkOperation) { bulkOperation.RetryCount = RetryCount3; }
        }

        /// <summary>
        /// TimeSpan is a value type, so the operation receives its own copy. TimeSpan.Zero and
        /// negative spans pass through unchanged.
        /// </summary>
        private sealed class RetryIntervalCapture
        {
            public TimeSpan RetryInterval2;
            internal void ApplyRetryInterval(BulkOperation bulkOperation) { bulkOperation.RetryInterval = RetryInterval2; }
        }

        /// <summary>
        /// Writes UnsafeMode from a stored field, whereas the UnsafeMode property setter queues a
        /// delegate closed over the setter's value instead of an instance of this class.
        /// </summary>
        private sealed class UnsafeModeCapture
        {
            public bool UnsafeModeValue;
            internal void ApplyUnsafeMode(BulkOperation bulkOperation) { bulkOperation.UnsafeMode = UnsafeModeValue; }
        }

        /// <summary>
        /// The field name matches the options backing field ValidateAllSourceMappedValue, but it
        /// belongs to this nested instance; assigning one does not change the other.
        /// </summary>
        private sealed class ValidateAllSourceMappedCapture
        {
            public bool ValidateAllSourceMappedValue;
            internal void ApplyValidateAllSourceMapped(BulkOperation bulkOperation) { bulkOperation.CheckAllSourceMapped = ValidateAllSourceMappedValue; }
        }

        /// <summary>
        /// As above, this field is separate from the options field of the same name, and it writes
        /// CheckAllDestinationMapped.
        /// </summary>
        private sealed class ValidateAllDestinationMappedCapture
        {
            public bool ValidateAllDestinationMappedValue;
            internal void ApplyValidateAllDestinationMapped(BulkOperation bulkOperation) { bulkOperation.CheckAllDestinationMapped = ValidateAllDestinationMappedValue; }
        }

        /// <summary>
        /// The Lambda captures carry an untyped LambdaExpression, so a tree of any delegate type is
        /// accepted. The expression object itself is shared with the operation, not cloned.
        /// </summary>
        private sealed class LambdaInputExpressionCapture
        {
            public LambdaExpression LambdaInputExpression2;
            internal void ApplyLambdaInputExpression(BulkOperation bulkOperation) { bulkOperation.LambdaInputExpression = LambdaInputExpression2; }
        }

        private sealed class LambdaInputOutputExpressionCapture
        {
            public LambdaExpression LambdaInputOutputExpression2;
            internal void ApplyLambdaInputOutputExpression(BulkOperation bulkOperation) { bulkOperation.LambdaInputOutputExpression = LambdaInputOutputExpression2; }
        }

        private sealed class LambdaOutputExpressionCapture
        {
            public LambdaExpression LambdaOutputExpression2;
            internal void ApplyLambdaOutputExpression(BulkOperation bulkOperation) { bulkOperation.LambdaOutputExpression = LambdaOutputExpression2; }
        }

        /// <summary>
        /// The primary key expression is stored and assigned by reference; a null field sets the
        /// operation's member to null when applied.
        /// </summary>
        private sealed class LambdaPrimaryKeyExpressionCapture
        {
            public LambdaExpression LambdaPrimaryKeyExpression2;
            internal void ApplyLambdaPrimaryKeyExpression(BulkOperation bulkOperation) { bulkOperation.LambdaPrimaryKeyExpression = LambdaPrimaryKeyExpression2; }
        }

        private sealed class LambdaSynchronizeDeleteKeySubsetExpressionCapture
        {
            public LambdaExpression LambdaSynchronizeDeleteKeySubsetExpression2;
            internal void ApplyLambdaSynchronizeDeleteKeySubsetExpression(BulkOperation bulkOperation) { bulkOperation.LambdaSynchronizeDeleteKeySubsetExpression = LambdaSynchronizeDeleteKeySubsetExpression2; }
        }

        private sealed class LambdaIgnoreColumnOutputExpressionCapture
        {
            public LambdaExpression LambdaIgnoreColumnOutputExpression2;
            internal void ApplyLambdaIgnoreColumnOutputExpression(BulkOperation bulkOperation) { bulkOperation.LambdaIgnoreColumnOutputExpression = LambdaIgnoreColumnOutputExpression2; }
        }

        /// <summary>
        /// The ignore-on captures for insert, update, merge and synchronize each target a distinct
        /// operation member, so applying one never changes the others.
        /// </summary>
        private sealed class LambdaIgnoreOnInsertExpressionCapture
        {
            public LambdaExpression LambdaIgnoreOnInsertExpression2;
            internal void ApplyLambdaIgnoreOnInsertExpression(BulkOperation bulkOperation) { bulkOperation.LambdaIgnoreOnInsertExpression = LambdaIgnoreOnInsertExpression2; }
        }

        private sealed class LambdaIgnoreOnUpdateExpressionCapture
        {
            public LambdaExpression LambdaIgnoreOnUpdateExpression2;
            internal void ApplyLambdaIgnoreOnUpdateExpression(BulkOperation bulkOperation) { bulkOperation.LambdaIgnoreOnUpdateExpression = LambdaIgnoreOnUpdateExpression2; }
        }

        private sealed class LambdaIgnoreOnMergeInsertExpressionCapture
        {
            public LambdaExpression LambdaIgnoreOnMergeInsertExpression2;
            internal void ApplyLambdaIgnoreOnMergeInsertExpression(BulkOperation bulkOperation) { bulkOperation.LambdaIgnoreOnMergeInsertExpression = LambdaIgnoreOnMergeInsertExpression2; }
        }

        private sealed class LambdaIgnoreOnMergeUpdateExpressionCapture
        {
            public LambdaExpression LambdaIgnoreOnMergeUpdateExpression2;
            internal void ApplyLambdaIgnoreOnMergeUpdateExpression(BulkOperation bulkOperation) { bulkOperation.LambdaIgnoreOnMergeUpdateExpression = LambdaIgnoreOnMergeUpdateExpression2; }
        }

        private sealed class LambdaIgnoreOnSynchronizeInsertExpressionCapture
        {
            public LambdaExpression LambdaIgnoreOnSynchronizeInsertExpression2;
            internal void ApplyLambdaIgnoreOnSynchronizeInsertExpression(BulkOperation bulkOperation) { bulkOperation.LambdaIgnoreOnSynchronizeInsertExpression = LambdaIgnoreOnSynchronizeInsertExpression2; }
        }

        private sealed class LambdaIgnoreOnSynchronizeUpdateExpressionCapture
        {
            public LambdaExpression LambdaIgnoreOnSynchronizeUpdateExpression2;
            internal void ApplyLambdaIgnoreOnSynchronizeUpdateExpression(BulkOperation bulkOperation) { bulkOperation.LambdaIgnoreOnSynchronizeUpdateExpression = LambdaIgnoreOnSynchronizeUpdateExpression2; }
        }

        /// <summary>
        /// Matched-and and matched-and-one-not conditions are held in separate captures, so
        /// applying both sets both operation members independently.
        /// </summary>
        private sealed class LambdaMergeMatchedAndConditionExpressionCapture
        {
            public LambdaExpression LambdaMergeMatchedAndConditionExpression2;
            internal void ApplyLambdaMergeMatchedAndConditionExpression(BulkOperation bulkOperation) { bulkOperation.LambdaMergeMatchedAndConditionExpression = LambdaMergeMatchedAndConditionExpression2; }
        }

        private sealed class LambdaMergeMatchedAndOneNotConditionExpressionCapture
        {
            public LambdaExpression LambdaMergeMatchedAndOneNotConditionExpression2;
            internal void ApplyLambdaMergeMatchedAndOneNotConditionExpression(BulkOperation bulkOperation) { bulkOperation.LambdaMergeMatchedAndOneNotConditionExpression = LambdaMergeMatchedAndOneNotConditionExpression2; }
        }

        private sealed class LambdaUpdateMatchedAndConditionExpressionCapture
        {
            public LambdaExpression LambdaUpdateMatchedAndConditionExpression2;
            internal void ApplyLambdaUpdateMatchedAndConditionExpression(BulkOperation bulkOperation) { bulkOperation.LambdaUpdateMatchedAndConditionExpression = LambdaUpdateMatchedAndConditionExpression2; }
        }

        private sealed class LambdaUpdateMatchedAndOneNotConditionExpressionCapture
        {
            public LambdaExpression LambdaUpdateMatchedAndOneNotConditionExpression2;
            internal void ApplyLambdaUpdateMatchedAndOneNotConditionExpression(BulkOperation bulkOperation) { bulkOperation.LambdaUpdateMatchedAndOneNotConditionExpression = LambdaUpdateMatchedAndOneNotConditionExpression2; }
        }

        /// <summary>
        /// Named Binding rather than Capture, but it has the same shape as the classes above: one
        /// field and one assignment.
        /// </summary>
        private sealed class DeleteMatchedAndConditionBinding
        {
            public LambdaExpression LambdaDeleteMatchedAndConditionExpression2;
            internal void ApplyLambdaDeleteMatchedAndConditionExpression(BulkOperation bulkOperation) { bulkOperation.LambdaDeleteMatchedAndConditionExpression = LambdaDeleteMatchedAndConditionExpression2; }
        }

        private sealed class DeleteMatchedAndOneNotConditionBinding
        {
            public LambdaExpression LambdaDeleteMatchedAndOneNotConditionExpression2;
            internal void ApplyLambdaDeleteMatchedAndOneNotConditionExpression(BulkOperation bulkOperation) { bulkOperation.LambdaDeleteMatchedAndOneNotConditionExpression = LambdaDeleteMatchedAndOneNotConditionExpression2; }
        }

        private sealed class LambdaSynchronizeMatchedAndConditionExpressionCapture
        {
            public LambdaExpression LambdaSynchronizeMatchedAndConditionExpression2;
            internal void ApplyLambdaSynchronizeMatchedAndConditionExpression(BulkOperation bulkOperation) { bulkOperation.LambdaSynchronizeMatchedAndConditionExpression = LambdaSynchronizeMatchedAndConditionExpression2; }
        }

        private sealed class LambdaSynchronizeMatchedAndOneNotConditionExpressionCapture
        {
            public LambdaExpression LambdaSynchronizeMatchedAndOneNotConditionExpression2;
            internal void ApplyLambdaSynchronizeMatchedAndOneNotConditionExpression(BulkOperation bulkOperation) { bulkOperation.LambdaSynchronizeMatchedAndOneNotConditionExpression = LambdaSynchronizeMatchedAndOneNotConditionExpression2; }
        }

        /// <summary>
        /// Ignore-on-matched condition for merge. As with every class here, the expression is
        /// stored untyped and is not compiled or inspected before assignment.
        /// </summary>
        private sealed class IgnoreOnMergeMatchedAndConditionBinding
        {
            public LambdaExpression LambdaIgnoreOnMergeMatchedAndConditionExpression2;
            internal void ApplyLambdaIgnoreOnMergeMatchedAndConditionExpression(BulkOperation bulkOperation) { bulkOperation.LambdaIgnoreOnMergeMatchedAndConditionExpression = LambdaIgnoreOnMergeMatchedAndConditionExpression2; }
        }

        private sealed class IgnoreOnMergeMatchedAndOneNotConditionBinding
        {
            public LambdaExpression LambdaIgnoreOnMergeMatchedAndOneNotConditionExpression2;
            internal void ApplyLambdaIgnoreOnMergeMatchedAndOneNotConditionExpression(BulkOperation bulkOperation) { bulkOperation.LambdaIgnoreOnMergeMatchedAndOneNotConditionExpression = LambdaIgnoreOnMergeMatchedAndOneNotConditionExpression2; }
        }

        private sealed class IgnoreOnDeleteMatchedAndConditionBinding
        {
            public LambdaExpression LambdaIgnoreOnDeleteMatchedAndConditionExpression2;
            internal void ApplyLambdaIgnoreOnDeleteMatchedAndConditionExpression(BulkOperation bulkOperation) { bulkOperation.LambdaIgnoreOnDeleteMatchedAndConditionExpression = LambdaIgnoreOnDeleteMatchedAndConditionExpression2; }
        }

        private sealed class IgnoreOnDeleteMatchedAndOneNotConditionBinding
        {
            public LambdaExpression LambdaIgnoreOnDeleteMatchedAndOneNotConditionExpression2;
            internal void ApplyLambdaIgnoreOnDeleteMatchedAndOneNotConditionExpression(BulkOperation bulkOperation) { bulkOperation.LambdaIgnoreOnDeleteMatchedAndOneNotConditionExpression = LambdaIgnoreOnDeleteMatchedAndOneNotConditionExpression2; }
        }

        private sealed class IgnoreOnSynchronizeMatchedAndConditionBinding
        {
            public LambdaExpression LambdaIgnoreOnSynchronizeMatchedAndConditionExpression2;
            internal void ApplyLambdaIgnoreOnSynchronizeMatchedAndConditionExpression(BulkOperation bulkOperation) { bulkOperation.LambdaIgnoreOnSynchronizeMatchedAndConditionExpression = LambdaIgnoreOnSynchronizeMatchedAndConditionExpression2; }
        }

        private sealed class IgnoreOnSynchronizeMatchedAndOneNotConditionBinding
        {
            public LambdaExpression LambdaIgnoreOnSynchronizeMatchedAndOneNotConditionExpression2;
            internal void ApplyLambdaIgnoreOnSynchronizeMatchedAndOneNotConditionExpression(BulkOperation bulkOperation) { bulkOperation.LambdaIgnoreOnSynchronizeMatchedAndOneNotConditionExpression = LambdaIgnoreOnSynchronizeMatchedAndOneNotConditionExpression2; }
        }

        /// <summary>
        /// The source and destination coalesce variants for merge write different operation
        /// members: LambdaCoalesceOnMergeUpdateExpression and
        /// LambdaCoalesceDestinationOnMergeUpdateExpression.
        /// </summary>
        private sealed class CoalesceOnMergeUpdateBinding
        {
            public LambdaExpression LambdaCoalesceOnMergeUpdateExpression2;
            internal void ApplyLambdaCoalesceOnMergeUpdateExpression(BulkOperation bulkOperation) { bulkOperation.LambdaCoalesceOnMergeUpdateExpression = LambdaCoalesceOnMergeUpdateExpression2; }
        }

        private sealed class CoalesceDestinationOnMergeUpdateBinding
        {
            public LambdaExpression LambdaCoalesceDestinationOnMergeUpdateExpression2;
            internal void ApplyLambdaCoalesceDestinationOnMergeUpdateExpression(BulkOperation bulkOperation) { bulkOperation.LambdaCoalesceDestinationOnMergeUpdateExpression = LambdaCoalesceDestinationOnMergeUpdateExpression2; }
        }

        private sealed class CoalesceOnSynchronizeUpdateBinding
        {
            public LambdaExpression LambdaCoalesceOnSynchronizeUpdateExpression2;
            internal void ApplyLambdaCoalesceOnSynchronizeUpdateExpression(BulkOperation bulkOperation) { bulkOperation.LambdaCoalesceOnSynchronizeUpdateExpression = LambdaCoalesceOnSynchronizeUpdateExpression2; }
        }

        private sealed class CoalesceDestinationOnSynchronizeUpdateBinding
        {
            public LambdaExpression LambdaCoalesceDestinationOnSynchronizeUpdateExpression2;
            internal void ApplyLambdaCoalesceDestinationOnSynchronizeUpdateExpression(BulkOperation bulkOperation) { bulkOperation.LambdaCoalesceDestinationOnSynchronizeUpdateExpression = LambdaCoalesceDestinationOnSynchronizeUpdateExpression2; }
        }

        /// <summary>
        /// AuditEntries3 is a List&lt;AuditEntry&gt; reference. After the method runs, the
        /// operation and whoever set this field hold the same list, so entries added through either
        /// reference show up in both.
        /// </summary>
        private sealed class AuditEntriesCapture
        {
            public List<AuditEntry> AuditEntries3;
            internal void ApplyAuditEntries(BulkOperation bulkOperation) { bulkOperation.AuditEntries = AuditEntries3; }
        }

        /// <summary>
        /// Coalesce-on-update pair for the plain update path, separate from the merge and
        /// synchronize variants above.
        /// </summary>
        private sealed class CoalesceOnUpdateBinding
        {
            public LambdaExpression LambdaCoalesceOnUpdateExpression2;
            internal void ApplyLambdaCoalesceOnUpdateExpression(BulkOperation bulkOperation) { bulkOperation.LambdaCoalesceOnUpdateExpression = LambdaCoalesceOnUpdateExpression2; }
        }

        private sealed class CoalesceDestinationOnUpdateBinding
        {
            public LambdaExpression LambdaCoalesceDestinationOnUpdateExpression2;
            internal void ApplyLambdaCoalesceDestinationOnUpdateExpression(BulkOperation bulkOperation) { bulkOperation.LambdaCoalesceDestinationOnUpdateExpression = LambdaCoalesceDestinationOnUpdateExpression2; }
        }

        private sealed class LambdaOnMergeUpdateInputExpressionCapture
        {
            public LambdaExpression LambdaOnMergeUpdateInputExpression2;
            internal void ApplyLambdaOnMergeUpdateInputExpression(BulkOperation bulkOperation) { bulkOperation.LambdaOnMergeUpdateInputExpression = LambdaOnMergeUpdateInputExpression2; }
        }

        private sealed class LambdaOnMergeInsertInputExpressionCapture
        {
            public LambdaExpression LambdaOnMergeInsertInputExpression2;
            internal void ApplyLambdaOnMergeInsertInputExpression(BulkOperation bulkOperation) { bulkOperation.LambdaOnMergeInsertInputExpression = LambdaOnMergeInsertInputExpression2; }
        }

        /// <summary>
        /// The staging-table formula expression is copied as an untyped LambdaExpression, like the
        /// other Lambda captures.
        /// </summary>
        private sealed class ColumnStagingTableFormulaBinding
        {
            public LambdaExpression LambdaColumnStagingTableFormulaExpression2;
            internal void ApplyLambdaColumnStagingTableFormulaExpression(BulkOperation bulkOperation) { bulkOperation.LambdaColumnStagingTableFormulaExpression = LambdaColumnStagingTableFormulaExpression2; }
        }

        private sealed class LambdaOnSynchronizeUpdateInputExpressionCapture
        {
            public LambdaExpression LambdaOnSynchronizeUpdateInputExpression2;
            internal void ApplyLambdaOnSynchronizeUpdateInputExpression(BulkOperation bulkOperation) { bulkOperation.LambdaOnSynchronizeUpdateInputExpression = LambdaOnSynchronizeUpdateInputExpression2; }
        }

        private sealed class LambdaOnSynchronizeInsertInputExpressionCapture
        {
            public LambdaExpression LambdaOnSynchronizeInsertInputExpression2;
            internal void ApplyLambdaOnSynchronizeInsertInputExpression(BulkOperation bulkOperation) { bulkOperation.LambdaOnSynchronizeInsertInputExpression = LambdaOnSynchronizeInsertInputExpression2; }
        }

        /// <summary>
        /// From here, the Column and Ignore captures use Expression&lt;Func&lt;object,
        /// object&gt;&gt;, a typed tree that takes and returns object, unlike the untyped
        /// LambdaExpression fields above. Both kinds are still assigned by reference.
        /// </summary>
        private sealed class ColumnInputExpressionCapture
        {
            public Expression<Func<object, object>> ColumnInputExpression4;
            internal void ApplyColumnInputExpression(BulkOperation bulkOperation) { bulkOperation.ColumnInputExpression = ColumnInputExpression4; }
        }

        private sealed class ColumnInputOutputExpressionCapture
        {
            public Expression<Func<object, object>> ColumnInputOutputExpression3;
            internal void ApplyColumnInputOutputExpression(BulkOperation bulkOperation) { bulkOperation.ColumnInputOutputExpression = ColumnInputOutputExpression3; }
        }

        private sealed class ColumnOutputExpressionCapture
        {
            public Expression<Func<object, object>> ColumnOutputExpression3;
            internal void ApplyColumnOutputExpression(BulkOperation bulkOperation) { bulkOperation.ColumnOutputExpression = ColumnOutputExpression3; }
        }

        /// <summary>
        /// AuditMode is an enum copied by value and is independent of the UseAudit flag captured
        /// further down; applying one does not set the other.
        /// </summary>
        private sealed class AuditModeCapture
        {
            public AuditModeType AuditMode2;
            internal void ApplyAuditMode(BulkOperation bulkOperation) { bulkOperation.AuditMode = AuditMode2; }
        }

        private sealed class ColumnPrimaryKeyExpressionCapture
        {
            public Expression<Func<object, object>> ColumnPrimaryKeyExpression3;
            internal void ApplyColumnPrimaryKeyExpression(BulkOperation bulkOperation) { bulkOperation.ColumnPrimaryKeyExpression = ColumnPrimaryKeyExpression3; }
        }

        private sealed class ColumnSynchronizeDeleteKeySubsetExpressionCapture
        {
            public Expression<Func<object, object>> ColumnSynchronizeDeleteKeySubsetExpression3;
            internal void ApplyColumnSynchronizeDeleteKeySubsetExpression(BulkOperation bulkOperation) { bulkOperation.ColumnSynchronizeDeleteKeySubsetExpression = ColumnSynchronizeDeleteKeySubsetExpression3; }
        }

        private sealed class IgnoreColumnOutputExpressionCapture
        {
            public Expression<Func<object, object>> IgnoreColumnOutputExpression3;
            internal void ApplyIgnoreColumnOutputExpression(BulkOperation bulkOperation) { bulkOperation.IgnoreColumnOutputExpression = IgnoreColumnOutputExpression3; }
        }

        private sealed class IgnoreOnInsertExpressionCapture
        {
            public Expression<Func<object, object>> IgnoreOnInsertExpression3;
            internal void ApplyIgnoreOnInsertExpression(BulkOperation bulkOperation) { bulkOperation.IgnoreOnInsertExpression = IgnoreOnInsertExpression3; }
        }

        private sealed class IgnoreOnUpdateExpressionCapture
        {
            public Expression<Func<object, object>> IgnoreOnUpdateExpression3;
            internal void ApplyIgnoreOnUpdateExpression(BulkOperation bulkOperation) { bulkOperation.IgnoreOnUpdateExpression = IgnoreOnUpdateExpression3; }
        }

        private sealed class IgnoreOnMergeInsertExpressionCapture
        {
            public Expression<Func<object, object>> IgnoreOnMergeInsertExpression3;
            internal void ApplyIgnoreOnMergeInsertExpression(BulkOperation bulkOperation) { bulkOperation.IgnoreOnMergeInsertExpression = IgnoreOnMergeInsertExpression3; }
        }

        private sealed class IgnoreOnMergeUpdateExpressionCapture
        {
            public Expression<Func<object, object>> IgnoreOnMergeUpdateExpression3;
            internal void ApplyIgnoreOnMergeUpdateExpression(BulkOperation bulkOperation) { bulkOperation.IgnoreOnMergeUpdateExpression = IgnoreOnMergeUpdateExpression3; }
        }

        private sealed class IgnoreOnSynchronizeInsertExpressionCapture
        {
            public Expression<Func<object, object>> IgnoreOnSynchronizeInsertExpression3;
            internal void ApplyIgnoreOnSynchronizeInsertExpression(BulkOperation bulkOperation) { bulkOperation.IgnoreOnSynchronizeInsertExpression = IgnoreOnSynchronizeInsertExpression3; }
        }

        private sealed class IgnoreOnSynchronizeUpdateExpressionCapture
        {
            public Expression<Func<object, object>> IgnoreOnSynchronizeUpdateExpression3;
            internal void ApplyIgnoreOnSynchronizeUpdateExpression(BulkOperation bulkOperation) { bulkOperation.IgnoreOnSynchronizeUpdateExpression = IgnoreOnSynchronizeUpdateExpression3; }
        }

        /// <summary>
        /// The merge matched-and condition in typed object-to-object form. Its Lambda counterpart
        /// writes a different member, LambdaMergeMatchedAndConditionExpression.
        /// </summary>
        private sealed class MergeMatchedAndConditionExpressionCapture
        {
            public Expression<Func<object, object>> MergeMatchedAndConditionExpression3;
            internal void ApplyMergeMatchedAndConditionExpression(BulkOperation bulkOperation) { bulkOperation.MergeMatchedAndConditionExpression = MergeMatchedAndConditionExpression3; }
        }

        /// <summary>
        /// UseAudit2 is an independent bool; false is written if it was never set.
        /// </summary>
        private sealed class UseAuditCapture
        {
            public bool UseAudit2;
            internal void ApplyUseAudit(BulkOperation bulkOperation) { bulkOperation.UseAudit = UseAudit2; }
        }

        private sealed class MergeMatchedAndOneNotConditionExpressionCapture
        {
            public Expression<Func<object, object>> MergeMatchedAndOneNotConditionExpression3;
            internal void ApplyMergeMatchedAndOneNotConditionExpression(BulkOperation bulkOperation) { bulkOperation.MergeMatchedAndOneNotConditionExpression = MergeMatchedAndOneNotConditionExpression3; }
        }

        private sealed class UpdateMatchedAndConditionExpressionCapture
        {
            public Expression<Func<object, object>> UpdateMatchedAndConditionExpression3;
            internal void ApplyUpdateMatchedAndConditionExpression(BulkOperation bulkOperation) { bulkOperation.UpdateMatchedAndConditionExpression = UpdateMatchedAndConditionExpression3; }
        }

        private sealed class UpdateMatchedAndOneNotConditionExpressionCapture
        {
            public Expression<Func<object, object>> UpdateMatchedAndOneNotConditionExpression3;
            internal void ApplyUpdateMatchedAndOneNotConditionExpression(BulkOperation bulkOperation) { bulkOperation.UpdateMatchedAndOneNotConditionExpression = UpdateMatchedAndOneNotConditionExpression3; }
        }

        /// <summary>
        /// Delete matched conditions in typed form. The Binding classes earlier carry the untyped
        /// Lambda versions, which write separate operation members.
        /// </summary>
        private sealed class DeleteMatchedAndConditionExpressionCapture
        {
            public Expression<Func<object, object>> DeleteMatchedAndConditionExpression3;
            internal void ApplyDeleteMatchedAndConditionExpression(BulkOperation bulkOperation) { bulkOperation.DeleteMatchedAndConditionExpression = DeleteMatchedAndConditionExpression3; }
        }

        private sealed class DeleteMatchedAndOneNotConditionExpressionCapture
        {
            public Expression<Func<object, object>> DeleteMatchedAndOneNotConditionExpression3;
            internal void ApplyDeleteMatchedAndOneNotConditionExpression(BulkOperation bulkOperation) { bulkOperation.DeleteMatchedAndOneNotConditionExpression = DeleteMatchedAndOneNotConditionExpression3; }
        }

        private sealed partial class PendingExpressionCapture
        {
            /// <summary>
            /// Holds a single expression for SynchronizeMatchedAndConditionExpression.
            /// </summary>
            public Expression<Func<object, object>> PendingExpression;
            /// <summary>
            /// Writes SynchronizeMatchedAndConditionExpression, the typed counterpart of
            /// LambdaSynchronizeMatchedAndConditionExpression. The method is named Apply and takes
            /// the operation as i, but it fits Action&lt;BulkOperation&gt; like the other capture
            /// methods.
            /// </summary>
            internal void Apply(BulkOperation i) { i.SynchronizeMatchedAndConditionExpression = PendingExpression; }
        }
    }
}
