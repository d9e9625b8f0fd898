/*
 * Holds bulk operation settings and records each assignment as a deferred action, so the same
 * configuration can later be replayed onto a BulkOperation. Every public setter follows one
 * pattern. It builds a small state object for that assignment, stores the incoming value there,
 * and copies it back into a backing field so the getter reports it at once. It then appends the
 * state's apply method to BulkOperationActions. ToAction hands out a delegate bound to this object
 * that replays that list, and Dispose empties the list without resetting any backing field.
 */
using System;
using System.Data.Common;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using System.Transactions;

namespace GarbeNia
{
    /// <summary>
    /// A class use to represent all Bulk Operation Options.
    /// </summary>
    public partial class BulkOperationOptions : IDisposable
    {
        /// <summary>
        /// The backing fields are internal, so code in this assembly can write them directly. Such
        /// writes bypass the queue and no apply action is recorded for them.
        /// </summary>
        /// <summary>
        /// One action per option set, in the order the options were set; ToAction replays them on
        /// an operation.
        /// </summary>
        internal List<Action<BulkOperation>> BulkOperationActions = new List<Action<BulkOperation>>();

        /// <summary>
        /// Backing value for BatchDelayInterval. It stays 0 until the property is assigned. A
        /// direct write here changes the getter's result but puts nothing in the list, so the
        /// getter and a replay can differ.
        /// </summary>
        internal int batchDelayInterval;
        internal int batchSize;
        internal int batchTimeout;
        /// <summary>
        /// A derived flag that only the BatchTimeout setter keeps in step with batchTimeout. It is
        /// true exactly when the stored timeout is 0, and it has no public setter of its own.
        /// </summary>
        internal bool noBatchTimeout;
        internal CaseSensitiveType caseSensitive;
        /// <summary>
        /// The lambda fields default to null. Assigning null through a property still appends an
        /// action, so clearing an option is itself recorded and replayed.
        /// </summary>
        internal LambdaExpression? PrimaryKeyColumnLambda;
        internal LambdaExpression? AutoMapKeyLambda;
        internal LambdaExpression? AutoMapIdentityLambda;
        internal LambdaExpression? IgnoreOnUpdateMatchedAndConditionLambda;
        internal LambdaExpression? IgnoreOnUpdateMatchedAndOneNotConditionLambda;
        internal CustomProvider customProvider;
        internal LambdaExpression? SynchronizeDeleteKeySubsetLambda;
        internal LambdaExpression? IgnoreColumnOutputLambda;
        internal LambdaExpression? IgnoreOnMergeInsertLambda;
        internal LambdaExpression? IgnoreOnMergeUpdateLambda;
        internal LambdaExpression? IgnoreOnSynchronizeInsertLambda;
        internal LambdaExpression? IgnoreOnSynchronizeUpdateLambda;
        internal LambdaExpression? IgnoreOnInsertLambda;
        internal LambdaExpression? IgnoreOnUpdateLambda;
        internal LambdaExpression? MergeMatchedAndConditionLambda;
        internal LambdaExpression? MergeMatchedAndOneNotConditionLambda;
        internal LambdaExpression? UpdateMatchedAndConditionLambda;
        internal LambdaExpression? UpdateMatchedAndOneNotConditionLambda;
        internal LambdaExpression? DeleteMatchedAndConditionLambda;
        internal LambdaExpression? DeleteMatchedAndOneNotConditionLambda;

        /// <summary>
        /// Represent the <see cref="BulkOperation.BatchDelayInterval"/> value.
        /// </summary>
        public int BatchDelayInterval
        {
            // Reads the field directly, so the value is visible right after the assignment, with
            // no replay needed.
            get => batchDelayInterval;
            set
            {
                // A fresh state object is made for each assignment. The delegate added below is
                // bound to this instance, so later assignments create new objects and never alter
                // an action already queued.
                var state = new BatchDelayIntervalState();
                state.BatchDelayInterval = value;
                // The field is filled from the state object rather than from value, so the getter
                // reports whatever the state stored.
                batchDelayInterval = state.BatchDelayInterval;
                // Appends and never replaces. Setting 10 and then 20 leaves two actions in the
                // list, queued in that order: 10 first, then 20.
                BulkOperationActions.Add(state.ApplyBatchDelayInterval);
            }
        }

        /// <summary>
        /// Represent the <see cref="BulkOperation.BatchSize"/> value.
        /// </summary>
        public int BatchSize
        {
            // Returns batchSize, which is separate from the bulkBatchSize field that
            // CombineMaxCommand reads and writes.
            get => batchSize;
            set
            {
                var state = new BatchSizeState();
                state.BatchSize = value;
                batchSize = state.BatchSize;
                // The list grows by one on every set, even when the value equals the current one,
                // because no comparison is made before adding.
                BulkOperationActions.Add(state.ApplyBatchSize);
            }
        }

        /// <summary>
        /// Represent the <see cref="BulkOperation.CombineMaxCommand"/> value.
        /// </summary>
        public int CombineMaxCommand
        {
            // CombineMaxCommand is stored in bulkBatchSize, not in batchSize. Changing BatchSize
            // does not change what this getter returns, and the reverse holds too.
            get => bulkBatchSize;
            set
            {
                var state = new CombineMaxCommandState();
                state.CombineMaxCommand = value;
                // The same read-back step as the other setters: bulkBatchSize takes the value held
                // by the state object, not the raw argument.
                bulkBatchSize = state.CombineMaxCommand;
                BulkOperationActions.Add(state.ApplyCombineMaxCommand);
            }
        }

        /// <summary>
        /// Represent the <see cref="BulkOperation.BatchTimeout"/> value.
        /// </summary>
        public int BatchTimeout
        {
            get => batchTimeout;
            set
            {
                var state = new BatchTimeoutState();
                state.BatchTimeout = value;
                batchTimeout = state.BatchTimeout;
                // Computed from the stored value after the read-back, so it matches the getter. A
                // timeout of 0 gives true, 30 gives false, and any nonzero value, including a
                // negative one, gives false.
                noBatchTimeout = batchTimeout == 0;
                // One action is queued per assignment. The noBatchTimeout flag is updated in this
                // object but gets no separate entry in the list.
                BulkOperationActions.Add(state.ApplyBatchTimeout);
            }
        }

        /// <summary>
        /// The <see cref="BulkOperation.CaseSensitive"/> value.
        /// </summary>
        public CaseSensitiveType CaseSensitive
        {
            // Until this setter runs, caseSensitive holds its type's default value, and nothing is
            // queued for that default.
            get => caseSensitive;
            set
            {
                var state = new CaseSensitiveState();
                state.CaseSensitive = value;
                // Same pattern: the state object carries the value, the field mirrors it, and the
                // state's apply method is queued next.
                caseSensitive = state.CaseSensitive;
                BulkOperationActions.Add(state.ApplyCaseSensitive);
            }
        }

        /// <summary>
        /// Represent the <see cref="BulkOperation.LambdaInputExpression"/> value.
        /// </summary>
        public LambdaExpression? LambdaInputExpression
        {
            // The getter reads ColumnInput, whose name differs from the property. Code that
            // inspects the input expression directly must use that field.
            get => ColumnInput;
            set
            {
                var state = new LambdaInputExpressionSetter();
                state.LambdaInputExpression2 = value;
                // ColumnInput is shared storage. Writing it elsewhere changes what this getter
                // returns without adding anything to BulkOperationActions.
                ColumnInput = state.LambdaInputExpression2;
                BulkOperationActions.Add(state.ApplyLambdaInputExpression);
            }
        }

        /// <summary>
        /// Represent the <see cref="BulkOperation.LambdaInputOutputExpression"/> value.
        /// </summary>
        public LambdaExpression? LambdaInputOutputExpression
        {
            // Pairs with ColumnInputOutput. The input, input-output and output expressions live in
            // three separate fields, so setting one leaves the other two as they were.
            get => ColumnInputOutput;
            set
            {
                var state = new LambdaInputOutputExpressionSetter();
                state.LambdaInputOutputExpression2 = value;
                ColumnInputOutput = state.LambdaInputOutputExpression2;
                BulkOperationActions.Add(state.ApplyLambdaInputOutputExpression);
            }
        }

        /// <summary>
        /// Represent the <see cref="BulkOperation.LambdaOutputExpression"/> value.
        /// </summary>
        public LambdaExpression? LambdaOutputExpression
        {
            // Pairs with ColumnOutput. As with the other expression options, a null value is
            // stored and queued rather than skipped.
            get => ColumnOutput;
            set
            {
                var state = new LambdaOutputExpressionSetter();
                state.LambdaOutputExpression2 = value;
                ColumnOutput = state.LambdaOutputExpression2;
                BulkOperationActions.Add(state.ApplyLambdaOutputExpression);
            }
        }

        /// <summary>
        /// Represent the <see cref="BulkOperation.LambdaPrimaryKeyExpression"/> value.
        /// </summary>
        public LambdaExpression? LambdaPrimaryKeyExpression
        {
            // The primary key expression is kept in PrimaryKeyColumnLambda, another field whose
            // name differs from its property.
            get => PrimaryKeyColumnLambda;
            set
            {
                var state = new LambdaPrimaryKeyExpressionSetter();
                state.LambdaPrimaryKeyExpression2 = value;
                PrimaryKeyColumnLambda = state.LambdaPrimaryKeyExpression2;
                BulkOperationActions.Add(state.ApplyLambdaPrimaryKeyExpression);
            }
        }

        /// <summary>
        /// Represent the <see cref="BulkOperation.LambdaSynchronizeDeleteKeySubsetExpression"/> value.
        /// </summary>
        public LambdaExpression? LambdaSynchronizeDeleteKeySubsetExpression
        {
            // Stored in SynchronizeDeleteKeySubsetLambda. Each assignment adds one action, whether
            // or not the expression is null.
            get => SynchronizeDeleteKeySubsetLambda;
            set
            {
                var state = new LambdaSynchronizeDeleteKeySubsetExpressionSetter();
                state.LambdaSynchronizeDeleteKeySubsetExpression2 = value;
                SynchronizeDeleteKeySubsetLambda = state.LambdaSynchronizeDeleteKeySubsetExpression2;
                BulkOperationActions.Add(state.ApplyLambdaSynchronizeDeleteKeySubsetExpression);
            }
        }

        /// <summary>
        /// Represent the <see cref="BulkOperation.LambdaIgnoreColumnOutputExpression"/> value.
        /// </summary>
        public LambdaExpression? LambdaIgnoreColumnOutputExpression
        {
            // Held apart from the ColumnOutput field used by LambdaOutputExpression, so setting
            // one does not touch the other.
            get => IgnoreColumnOutputLambda;
            set
            {
                var state = new LambdaIgnoreColumnOutputExpressionSetter();
                state.LambdaIgnoreColumnOutputExpression2 = value;
                IgnoreColumnOutputLambda = state.LambdaIgnoreColumnOutputExpression2;
                BulkOperationActions.Add(state.ApplyLambdaIgnoreColumnOutputExpression);
            }
        }

        /// <summary>
        /// Represent the <see cref="BulkOperation.LambdaIgnoreOnInsertExpression"/> value.
        /// </summary>
        public LambdaExpression? LambdaIgnoreOnInsertExpression
        {
            // The insert and update ignore expressions are independent fields. Each property
            // updates only its own field and queues only its own action.
            get => IgnoreOnInsertLambda;
            set
            {
                var state = new LambdaIgnoreOnInsertExpressionSetter();
                state.LambdaIgnoreOnInsertExpression2 = value;
                IgnoreOnInsertLambda = state.LambdaIgnoreOnInsertExpression2;
                BulkOperationActions.Add(state.ApplyLambdaIgnoreOnInsertExpression);
            }
        }

        /// <summary>
        /// Represent the <see cref="BulkOperation.LambdaIgnoreOnUpdateExpression"/> value.
        /// </summary>
        public LambdaExpression? LambdaIgnoreOnUpdateExpression
        {
            get => IgnoreOnUpdateLambda;
            set
            {
                var state = new LambdaIgnoreOnUpdateExpressionSetter();
                state.LambdaIgnoreOnUpdateExpression2 = value;
                IgnoreOnUpdateLambda = state.LambdaIgnoreOnUpdateExpression2;
                BulkOperationActions.Add(state.ApplyLambdaIgnoreOnUpdateExpression);
            }
        }

        /// <summary>
        /// Represent the <see cref="BulkOperation.LambdaIgnoreOnMergeInsertExpression"/> value.
        /// </summary>
        public LambdaExpression? LambdaIgnoreOnMergeInsertExpression
        {
            // The merge insert and merge update ignore expressions are distinct from the plain
            // insert and update ones, each with its own field and its own state type.
            get => IgnoreOnMergeInsertLambda;
            set
            {
                var state = new LambdaIgnoreOnMergeInsertExpressionSetter();
                state.LambdaIgnoreOnMergeInsertExpression2 = value;
                IgnoreOnMergeInsertLambda = state.LambdaIgnoreOnMergeInsertExpression2;
                BulkOperationActions.Add(state.ApplyLambdaIgnoreOnMergeInsertExpression);
            }
        }

        /// <summary>
        /// Represent the <see cref="BulkOperation.LambdaIgnoreOnMergeUpdateExpression"/> value.
        /// </summary>
        public LambdaExpression? LambdaIgnoreOnMergeUpdateExpression
        {
            get => IgnoreOnMergeUpdateLambda;
            set
            {
                var state = new LambdaIgnoreOnMergeUpdateExpressionSetter();
                state.LambdaIgnoreOnMergeUpdateExpression2 = value;
                IgnoreOnMergeUpdateLambda = state.LambdaIgnoreOnMergeUpdateExpression2;
                BulkOperationActions.Add(state.ApplyLambdaIgnoreOnMergeUpdateExpression);
            }
        }

        /// <summary>
        /// Represent the <see cref="BulkOperation.LambdaIgnoreOnSynchronizeInsertExpression"/> value.
        /// </summary>
        public LambdaExpression? LambdaIgnoreOnSynchronizeInsertExpression
        {
            // The synchronize insert and update ignore expressions are a third independent pair,
            // separate from both the plain and the merge variants.
            get => IgnoreOnSynchronizeInsertLambda;
            set
            {
                var state = new LambdaIgnoreOnSynchronizeInsertExpressionSetter();
                state.LambdaIgnoreOnSynchronizeInsertExpression2 = value;
                IgnoreOnSynchronizeInsertLambda = state.LambdaIgnoreOnSynchronizeInsertExpression2;
                BulkOperationActions.Add(state.ApplyLambdaIgnoreOnSynchronizeInsertExpression);
            }
        }

        /// <summary>
        /// Represent the <see cref="BulkOperation.LambdaIgnoreOnSynchronizeUpdateExpression"/> value.
        /// </summary>
        public LambdaExpression? LambdaIgnoreOnSynchronizeUpdateExpression
        {
            get => IgnoreOnSynchronizeUpdateLambda;
            set
            {
                var state = new LambdaIgnoreOnSynchronizeUpdateExpressionSetter();
                state.LambdaIgnoreOnSynchronizeUpdateExpression2 = value;
                IgnoreOnSynchronizeUpdateLambda = state.LambdaIgnoreOnSynchronizeUpdateExpression2;
                BulkOperationActions.Add(state.ApplyLambdaIgnoreOnSynchronizeUpdateExpression);
            }
        }

        /// <summary>
        /// Represent the <see cref="BulkOperation.LambdaMergeMatchedAndConditionExpression"/> value.
        /// </summary>
        public LambdaExpression? LambdaMergeMatchedAndConditionExpression
        {
            // The matched-and-condition and matched-and-one-not-condition expressions come in
            // pairs for merge, update and delete. Each of the six has its own field, so setting
            // the merge one has no effect on the update or delete ones.
            get => MergeMatchedAndConditionLambda;
            set
            {
                var state = new LambdaMergeMatchedAndConditionExpressionSetter();
                state.LambdaMergeMatchedAndConditionExpression2 = value;
                MergeMatchedAndConditionLambda = state.LambdaMergeMatchedAndConditionExpression2;
                BulkOperationActions.Add(state.ApplyLambdaMergeMatchedAndConditionExpression);
            }
        }

        /// <summary>
        /// Represent the <see cref="BulkOperation.LambdaMergeMatchedAndOneNotConditionExpression"/> value.
        /// </summary>
        public LambdaExpression? LambdaMergeMatchedAndOneNotConditionExpression
        {
            // The one-not-condition variant of the merge pair. It is stored and queued
            // independently of LambdaMergeMatchedAndConditionExpression.
            get => MergeMatchedAndOneNotConditionLambda;
            set
            {
                var state = new LambdaMergeMatchedAndOneNotConditionExpressionSetter();
                state.LambdaMergeMatchedAndOneNotConditionExpression2 = value;
                MergeMatchedAndOneNotConditionLambda = state.LambdaMergeMatchedAndOneNotConditionExpression2;
                BulkOperationActions.Add(state.ApplyLambdaMergeMatchedAndOneNotConditionExpression);
            }
        }

        /// <summary>
        /// Represent the <see cref="BulkOperation.LambdaUpdateMatchedAndConditionExpression"/> value.
        /// </summary>
        public LambdaExpression? LambdaUpdateMatchedAndConditionExpression
        {
            get => UpdateMatchedAndConditionLambda;
            set
            {
                // Repeated assignments queue repeated actions here as everywhere else. Two sets
                // mean two entries, kept in the order they were made.
                var state = new LambdaUpdateMatchedAndConditionExpressionSetter();
                state.LambdaUpdateMatchedAndConditionExpression2 = value;
                UpdateMatchedAndConditionLambda = state.LambdaUpdateMatchedAndConditionExpression2;
                BulkOperationActions.Add(state.ApplyLambdaUpdateMatchedAndConditionExpression);
            }
        }

        /// <summary>
        /// Represent the <see cref="BulkOperation.LambdaUpdateMatchedAndOneNotConditionExpression"/> value.
        /// </summary>
        public LambdaExpression? LambdaUpdateMatchedAndOneNotConditionExpression
        {
            get => UpdateMatchedAndOneNotConditionLambda;
            set
            {
                var state = new LambdaUpdateMatchedAndOneNotConditionExpressionSetter();
                state.LambdaUpdateMatchedAndOneNotConditionExpression2 = value;
                UpdateMatchedAndOneNotConditionLambda = state.LambdaUpdateMatchedAndOneNotConditionExpression2;
                BulkOperationActions.Add(state.ApplyLambdaUpdateMatchedAndOneNotConditionExpression);
            }
        }

        /// <summary>
        /// Represent the <see cref="BulkOperation.LambdaDeleteMatchedAndConditionExpression"/> value.
        /// </summary>
        public LambdaExpression? LambdaDeleteMatchedAndConditionExpression
        {
            get => DeleteMatchedAndConditionLambda;
            set
            {
                // Delete-condition expressions follow the same record-then-queue order: the field
                // is written before the action is appended.
                var state = new LambdaDeleteMatchedAndConditionExpressionSetter();
                state.LambdaDeleteMatchedAndConditionExpression2 = value;
                DeleteMatchedAndConditionLambda = state.LambdaDeleteMatchedAndConditionExpression2;
                BulkOperationActions.Add(state.ApplyLambdaDeleteMatchedAndConditionExpression);
            }
        }

        /// <summary>
        /// Represent the <see cref="BulkOperation.LambdaDeleteMatchedAndOneNotConditionExpression"/> value.
        /// </summary>
        public LambdaExpression? LambdaDeleteMatchedAndOneNotConditionExpression
        {
            get => DeleteMatchedAndOneNotConditionLambda;
            set
            {
                var state = new LambdaDeleteMatchedAndOneNotConditionExpressionSetter();
                state.LambdaDeleteMatchedAndOneNotConditionExpression2 = value;
                DeleteMatchedAndOneNotConditionLambda = state.LambdaDeleteMatchedAndOneNotConditionExpression2;
                BulkOperationActions.Add(state.ApplyLambdaDeleteMatchedAndOneNotConditionExpression);
            }
        }

        /// <summary>An action that applies every option set so far, in order, to an operation.</summary>
        internal Action<BulkOperation> ToAction()
        {
            // Returns a method-group delegate bound to this instance, not a copy of
            // BulkOperationActions. Holding the delegate keeps this options object reachable.
            return InvokeConfigurationActions;
        }

        /// <summary>Forgets the options queued so far.</summary>
        public void Dispose()
        {
            // Clears only the action list. Every backing field keeps its last value, so after
            // Dispose the getters still report the old settings while the list is empty. A later
            // assignment adds a new entry as usual.
            BulkOperationActions.Clear();
        }
    }
}
