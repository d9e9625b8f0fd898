/*
 * Holds bulk-operation settings, mostly column-selection and matched-condition lambdas, each
 * exposed as a property whose getter reads one backing field. Every setter works in two steps: it
 * first appends to PostOperationActions a closure that repeats the same assignment on some other
 * object x, then stores the value in the field. The queued closures therefore keep a replayable
 * record of every assignment, in the order the assignments were made. BatchTimeout is the one
 * setter with an extra side effect, since it also recomputes SkipIdentityColumns. No setter checks
 * its value, so null lambdas and zero or negative numbers are stored and queued exactly as given.
 */
using System;
using System.Linq.Expressions;

namespace GarbeNia
{
    public partial class BulkOperationOptions : IDisposable
    {
        /// <summary>
        /// Read by the BatchTimeout getter and written by its setter. The field is internal, so
        /// assembly code that writes it directly changes the value without queuing a replay action
        /// and without recomputing SkipIdentityColumns.
        /// </summary>
        internal int BatchTimeoutSetting;
        /// <summary>
        /// This flag starts false even though BatchTimeoutSetting starts at 0. On a fresh instance,
        /// BatchTimeout therefore reads 0 while this flag is false, and the two only agree once the
        /// BatchTimeout setter has run.
        /// </summary>
        internal bool SkipIdentityColumns = false;
        internal CaseSensitiveType CaseSensitiveSetting;
        /// <summary>
        /// Each lambda field here is written by exactly one property setter below and read by that
        /// property's getter. Because the fields are internal, a direct write from elsewhere in the
        /// assembly bypasses PostOperationActions, so that change is not repeated when the queued
        /// actions are applied.
        /// </summary>
        internal LambdaExpression ColumnInputOutputLambda;
        internal LambdaExpression ColumnOutputLambda;
        internal LambdaExpression ColumnPrimaryKeyLambda;
        internal LambdaExpression ColumnSynchronizeDeleteKeySubsetLambda;
        internal LambdaExpression IgnoreColumnOutputLambda;
        internal LambdaExpression IgnoreOnMergeInsertLambda;
        internal LambdaExpression IgnoreOnMergeUpdateLambda;
        internal LambdaExpression IgnoreOnSynchronizeInsertLambda;
        internal LambdaExpression IgnoreOnSynchronizeUpdateLambda;
        internal LambdaExpression IgnoreOnInsertLambda;
        internal LambdaExpression IgnoreOnUpdateLambda;
        internal LambdaExpression MergeMatchedAndConditionLambda;
        internal LambdaExpression MergeMatchedAndOneNotConditionLambda;
        internal LambdaExpression UpdateMatchedAndConditionLambda;
        internal LambdaExpression UpdateMatchedAndOneNotConditionLambda;
        internal LambdaExpression DeleteMatchedAndConditionLambda;
        internal LambdaExpression DeleteMatchedAndOneNotConditionLambda;
        internal LambdaExpression SynchronizeMatchedAndConditionLambda;

        /// <summary>
        /// This setter shows the two-step pattern every property in the class follows: queue the
        /// assignment for x, then store the value.
        /// </summary>
        public int CombineMaxCommand
        {
            get { return this.CombineMaxCommandSetting; }
            set
            {
                // The closure captures this call's value, not the field. Each queued action keeps
                // the number from its own assignment: setting 5 then 10 queues two actions holding
                // 5 and 10, while the field ends at 10. Queuing comes before the store, so if Add
                // throws, the field keeps its old value.
                this.PostOperationActions.Add(x => x.CombineMaxCommand = value);
                this.CombineMaxCommandSetting = value;
            }
        }
        /// <summary>
        /// One assignment here updates three things: the identity flag, the action queue and the
        /// timeout field.
        /// </summary>
        public int BatchTimeout
        {
            get { return this.BatchTimeoutSetting; }
            set
            {
                // The flag is true only when the new timeout is exactly zero: setting 30 leaves it
                // false, and setting 30 then 0 leaves it true.
                this.SkipIdentityColumns = (value == 0);
                // The queued action carries only the timeout. SkipIdentityColumns itself is never
                // queued as a separate action.
                this.PostOperationActions.Add(x => x.BatchTimeout = value);
                this.BatchTimeoutSetting = value;
            }
        }
        /// <summary>
        /// Any CaseSensitiveType value, including a cast number outside the enum's named members,
        /// is stored and queued unchanged.
        /// </summary>
        public CaseSensitiveType CaseSensitive
        {
            get { return this.CaseSensitiveSetting; }
            set
            {
                this.PostOperationActions.Add(x => x.CaseSensitive = value);
                this.CaseSensitiveSetting = value;
            }
        }
        /// <summary>
        /// This property pairs with ColumnInputLambda. Assigning null stores null and also queues
        /// an action that assigns null on x, so a cleared lambda is replayed as cleared rather than
        /// skipped.
        /// </summary>
        public LambdaExpression LambdaInputExpression
        {
            get { return this.ColumnInputLambda; }
            set
            {
                this.PostOperationActions.Add(x => x.LambdaInputExpression = value);
                this.ColumnInputLambda = value;
            }
        }
        public LambdaExpression LambdaInputOutputExpression
        {
            get { return this.ColumnInputOutputLambda; }
            set
            {
                this.PostOperationActions.Add(x => x.LambdaInputOutputExpression = value);
                this.ColumnInputOutputLambda = value;
            }
        }
        public LambdaExpression LambdaOutputExpression
        {
            get { return this.ColumnOutputLambda; }
            set
            {
                this.PostOperationActions.Add(x => x.LambdaOutputExpression = value);
                this.ColumnOutputLambda = value;
            }
        }
        /// <summary>
        /// The key lambda is an untyped LambdaExpression, so nothing here checks its parameter or
        /// return types. Any lambda is accepted and handed on through the queued action.
        /// </summary>
        public LambdaExpression LambdaPrimaryKeyExpression
        {
            get { return this.ColumnPrimaryKeyLambda; }
            set
            {
                this.PostOperationActions.Add(x => x.LambdaPrimaryKeyExpression = value);
                this.ColumnPrimaryKeyLambda = value;
            }
        }
        public LambdaExpression LambdaSynchronizeDeleteKeySubsetExpression
        {
            get { return this.ColumnSynchronizeDeleteKeySubsetLambda; }
            set
            {
                this.PostOperationActions.Add(x => x.LambdaSynchronizeDeleteKeySubsetExpression = value);
                this.ColumnSynchronizeDeleteKeySubsetLambda = value;
            }
        }
        /// <summary>
        /// The output-ignore lambda is kept apart from LambdaOutputExpression and
        /// LambdaInputOutputExpression. Setting one of these three leaves the other two as they
        /// were.
        /// </summary>
        public LambdaExpression LambdaIgnoreColumnOutputExpression
        {
            get { return this.IgnoreColumnOutputLambda; }
            set
            {
                this.PostOperationActions.Add(x => x.LambdaIgnoreColumnOutputExpression = value);
                this.IgnoreColumnOutputLambda = value;
            }
        }
        public LambdaExpression LambdaIgnoreOnInsertExpression
        {
            get { return this.IgnoreOnInsertLambda; }
            set
            {
                this.PostOperationActions.Add(x => x.LambdaIgnoreOnInsertExpression = value);
                this.IgnoreOnInsertLambda = value;
            }
        }
        /// <summary>
        /// The backing field names below do not match their properties.
        /// LambdaIgnoreOnUpdateExpression uses IgnoreOnUpdateLambda,
        /// LambdaIgnoreOnSynchronizeInsertExpression uses IgnoreOnSynchronizeInsertLambda, the MatchedAndOneNot and
        /// UpdateMatched pairs use MergeMatchedAndOneNotConditionLambda, UpdateMatchedAndConditionLambda and UpdateMatchedAndOneNotConditionLambda, and
        /// LambdaSynchronizeMatchedAndConditionExpression uses SynchronizeMatchedAndConditionLambda. Any field that is
        /// renamed or reused has to keep these pairings.
        /// </summary>
        public LambdaExpression LambdaIgnoreOnUpdateExpression
        {
            get { return this.IgnoreOnUpdateLambda; }
            set
            {
                this.PostOperationActions.Add(x => x.LambdaIgnoreOnUpdateExpression = value);
                this.IgnoreOnUpdateLambda = value;
            }
        }
        /// <summary>
        /// The merge and synchronize ignore lambdas each have their own field. Setting the
        /// merge-insert variant leaves the merge-update, synchronize and plain insert/update ignore
        /// lambdas unchanged.
        /// </summary>
        public LambdaExpression LambdaIgnoreOnMergeInsertExpression
        {
            get { return this.IgnoreOnMergeInsertLambda; }
            set
            {
                this.PostOperationActions.Add(x => x.LambdaIgnoreOnMergeInsertExpression = value);
                this.IgnoreOnMergeInsertLambda = value;
            }
        }
        public LambdaExpression LambdaIgnoreOnMergeUpdateExpression
        {
            get { return this.IgnoreOnMergeUpdateLambda; }
            set
            {
                this.PostOperationActions.Add(x => x.LambdaIgnoreOnMergeUpdateExpression = value);
                this.IgnoreOnMergeUpdateLambda = value;
            }
        }
        public LambdaExpression LambdaIgnoreOnSynchronizeInsertExpression
        {
            get { return this.IgnoreOnSynchronizeInsertLambda; }
            set
            {
                this.PostOperationActions.Add(x => x.LambdaIgnoreOnSynchronizeInsertExpression = value);
                this.IgnoreOnSynchronizeInsertLambda = value;
            }
        }
        public LambdaExpression LambdaIgnoreOnSynchronizeUpdateExpression
        {
            get { return this.IgnoreOnSynchronizeUpdateLambda; }
            set
            {
                this.PostOperationActions.Add(x => x.LambdaIgnoreOnSynchronizeUpdateExpression = value);
                this.IgnoreOnSynchronizeUpdateLambda = value;
            }
        }
        /// <summary>
        /// Every matched-condition lambda, here and below, is stored on its own. Setting the And
        /// condition does not clear or change the OneNot condition for the same operation, so both
        /// can be set at once.
        /// </summary>
        public LambdaExpression LambdaMergeMatchedAndConditionExpression
        {
            get { return this.MergeMatchedAndConditionLambda; }
            set
            {
                this.PostOperationActions.Add(x => x.LambdaMergeMatchedAndConditionExpression = value);
                this.MergeMatchedAndConditionLambda = value;
            }
        }
        public LambdaExpression LambdaMergeMatchedAndOneNotConditionExpression
        {
            get { return this.MergeMatchedAndOneNotConditionLambda; }
            set
            {
                this.PostOperationActions.Add(x => x.LambdaMergeMatchedAndOneNotConditionExpression = value);
                this.MergeMatchedAndOneNotConditionLambda = value;
            }
        }
        public LambdaExpression LambdaUpdateMatchedAndConditionExpression
        {
            get { return this.UpdateMatchedAndConditionLambda; }
            set
            {
                this.PostOperationActions.Add(x => x.LambdaUpdateMatchedAndConditionExpression = value);
                this.UpdateMatchedAndConditionLambda = value;
            }
        }
        public LambdaExpression LambdaUpdateMatchedAndOneNotConditionExpression
        {
            get { return this.UpdateMatchedAndOneNotConditionLambda; }
            set
            {
                this.PostOperationActions.Add(x => x.LambdaUpdateMatchedAndOneNotConditionExpression = value);
                this.UpdateMatchedAndOneNotConditionLambda = value;
            }
        }
        /// <summary>
        /// The delete pair follows the same split as the merge and update pairs: one field for the
        /// And condition and one for the OneNot condition.
        /// </summary>
        public LambdaExpression LambdaDeleteMatchedAndConditionExpression
        {
            get { return this.DeleteMatchedAndConditionLambda; }
            set
            {
                this.PostOperationActions.Add(x => x.LambdaDeleteMatchedAndConditionExpression = value);
                this.DeleteMatchedAndConditionLambda = value;
            }
        }
        public LambdaExpression LambdaDeleteMatchedAndOneNotConditionExpression
        {
            get { return this.DeleteMatchedAndOneNotConditionLambda; }
            set
            {
                this.PostOperationActions.Add(x => x.LambdaDeleteMatchedAndOneNotConditionExpression = value);
                this.DeleteMatchedAndOneNotConditionLambda = value;
            }
        }
        /// <summary>
        /// Any new setting added alongside these must keep the same shape, with the getter and
        /// setter on the same field and the setter queuing its assignment before storing.
        /// Otherwise, replaying PostOperationActions would no longer reproduce this object's
        /// values.
        /// </summary>
        public LambdaExpression LambdaSynchronizeMatchedAndConditionExpression
        {
            get { return this.SynchronizeMatchedAndConditionLambda; }
            set
            {
                this.PostOperationActions.Add(x => x.LambdaSynchronizeMatchedAndConditionExpression = value);
                this.SynchronizeMatchedAndConditionLambda = value;
            }
        }
    }
}
