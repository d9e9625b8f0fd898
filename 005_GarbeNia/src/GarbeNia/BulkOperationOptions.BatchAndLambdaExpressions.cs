using System;
using System.Data.SqlClient;
using System.Linq;
using System.Linq.Expressions;

namespace GarbeNia
{
    /// <summary>
    /// A class representing options of the bulk insert operation.
    /// </summary>
    public partial class BulkOperationOptions : IDisposable
    {
        /// <summary>
        /// Gets or sets the number of rows in each batch. At the end of each batch.
        /// </summary>
        /// <value>
        /// The number of rows in each batch. At the end of each batch.
        /// </value>
        public int BatchSize
        {
            // The getter reads the stored field, not any value pushed through the callbacks.
            get { return BatchSizeValue; }
            set
            {
                // The field is written before the callback is queued, so the getter reflects the
                // new value at once, whether or not the queued callbacks have run.
                BatchSizeValue = value;
                // Each set appends a new callback and never removes an earlier one. Setting 100
                // and then 500 queues two callbacks. Whatever replays them in order ends with 500,
                // and the getter already returns 500.
                ActionCallbacks.Add(b => b.BatchSize = value);
            }
        }

        /// <summary>
        /// Gets or sets the combine max command. 0 no information (make the consultation).
        /// </summary>
        public int CombineMaxCommand
        {
            get { return CombineMaxCommandValue; }
            set
            {
                // A value of 0 is stored and queued like any other value. No check happens here.
                CombineMaxCommandValue = value;
                // The queued value is the one passed to this call. Setting it again adds another
                // entry rather than updating this one.
                ActionCallbacks.Add(b => b.CombineMaxCommand = value);
            }
        }

        /// <summary>
        /// Gets or sets the time in seconds to wait for the command to execute.
        /// </summary>
        /// <value>
        /// The time in seconds to wait for the command to execute.
        /// </value>
        public int BatchTimeout
        {
            get { return BatchTimeoutSeconds; }
            set
            {
                BatchTimeoutSeconds = value;
                // The callback captures this call's value, not the field. A later set queues a
                // second callback and does not replace this one.
                ActionCallbacks.Add(b => { b.BatchTimeout = value; });
                // IsBatchTimeoutZero is recomputed on every set and is true only when the timeout
                // is exactly 0. Setting any nonzero value turns it back off. For example, setting
                // 30 then 0 leaves it true, and setting 0 then 30 leaves it false.
                IsBatchTimeoutZero = BatchTimeoutSeconds == 0;
            }
        }

        /// <summary>
        /// Gets or sets if the logic to find properties and columns is case sensitive.
        /// </summary>
        /// <value>
        /// The be case sensitive.
        /// </value>
        public CaseSensitiveType CaseSensitive
        {
            get { return CaseSensitivity; }
            set
            {
                // The enum value is stored and queued without validation, so an undefined
                // CaseSensitiveType value also passes through.
                CaseSensitivity = value;
                ActionCallbacks.Add(b => { b.CaseSensitive = value; });
            }
        }

        /// <summary>
        /// Gets or sets a lambda expression to ignore columns while reading the information from the
        /// in-memory table.
        /// </summary>
        /// <value>
        /// The a lambda expression to ignore columns while reading the information from the
        /// in-memory table.
        /// </value>
        public LambdaExpression LambdaInputExpression
        {
            get { return ColumnInputLambda; }
            set
            {
                // A null expression is stored and queued like any other value. Assigning null
                // after a real expression queues both, and the null comes last.
                ColumnInputLambda = value;
                ActionCallbacks.Add(b => { b.LambdaInputExpression = value; });
            }
        }

        /// <summary>
        /// Gets or sets lambda expression to use to specify the properties to ignore for the output value.
        /// </summary>
        public LambdaExpression LambdaInputOutputExpression
        {
            get { return ColumnInputOutputLambda; }
            set
            {
                // The same store-then-queue order applies to every expression property below. The
                // field is readable immediately, and one callback is added per assignment.
                ColumnInputOutputLambda = value;
                ActionCallbacks.Add(b => { b.LambdaInputOutputExpression = value; });
            }
        }

        /// <summary>
        /// Gets or sets lambda expression to use to specify how outputs using the input parameter.
        /// </summary>
        public LambdaExpression LambdaOutputExpression
        {
            get { return ColumnOutputLambda; }
            set
            {
                // The expression is kept by reference, so the getter returns the same instance
                // that was assigned.
                ColumnOutputLambda = value;
                ActionCallbacks.Add(b => { b.LambdaOutputExpression = value; });
            }
        }

        /// <summary>
        /// Gets or sets lambda expression to use to specify the primary keys as the input.
        /// </summary>
        public LambdaExpression LambdaPrimaryKeyExpression
        {
            get { return ColumnPrimaryKeyLambda; }
            set
            {
                // No check ties the key expression to the other expressions. Each property is
                // stored and queued on its own.
                ColumnPrimaryKeyLambda = value;
                ActionCallbacks.Add(b => { b.LambdaPrimaryKeyExpression = value; });
            }
        }

        /// <summary>
        /// Gets or sets lambda expression to use to specify properties to ignore keys while synchronizing the information..
        /// </summary>
        public LambdaExpression LambdaSynchronizeDeleteKeySubsetExpression
        {
            get { return ColumnSynchronizeDeleteKeySubsetLambda; }
            set
            {
                // Assigning the same expression twice still queues two identical callbacks.
                ColumnSynchronizeDeleteKeySubsetLambda = value;
                ActionCallbacks.Add(b => { b.LambdaSynchronizeDeleteKeySubsetExpression = value; });
            }
        }

        /// <summary>
        /// Gets or sets lambda expression to use to specify the properties to ignore after the output.
        /// </summary>
        public LambdaExpression LambdaIgnoreColumnOutputExpression
        {
            get { return IgnoreColumnOutputLambda; }
            set
            {
                // This queues only the output-ignore expression. LambdaOutputExpression is left
                // unchanged.
                IgnoreColumnOutputLambda = value;
                ActionCallbacks.Add(b => { b.LambdaIgnoreColumnOutputExpression = value; });
            }
        }

        /// <summary>
        /// Gets or sets a lambda expression to ignore properties on insert  and allow the database value to be used.
        /// </summary>
        public LambdaExpression LambdaIgnoreOnInsertExpression
        {
            get { return IgnoreOnInsertLambda; }
            set
            {
                // This and the merge and synchronize ignore variants below are separate fields.
                // Setting one does not fill in the others.
                IgnoreOnInsertLambda = value;
                ActionCallbacks.Add(b => { b.LambdaIgnoreOnInsertExpression = value; });
            }
        }

        /// <summary>
        /// Gets or sets a lambda expression to ignore on updated properties.
        /// </summary>
        public LambdaExpression LambdaIgnoreOnUpdateExpression
        {
            get { return IgnoreOnUpdateLambda; }
            set
            {
                // This queues only the plain update variant. The merge and synchronize update
                // ignores keep their own values.
                IgnoreOnUpdateLambda = value;
                ActionCallbacks.Add(b => { b.LambdaIgnoreOnUpdateExpression = value; });
            }
        }

        /// <summary>
        /// Gets or sets a lambda expression to ignore properties on merge insert and allow the
        /// database value to be used.
        /// </summary>
        public LambdaExpression LambdaIgnoreOnMergeInsertExpression
        {
            get { return IgnoreOnMergeInsertLambda; }
            set
            {
                // This is stored separately from LambdaIgnoreOnInsertExpression. Both may be set,
                // and each queues its own callback.
                IgnoreOnMergeInsertLambda = value;
                ActionCallbacks.Add(b => { b.LambdaIgnoreOnMergeInsertExpression = value; });
            }
        }

        /// <summary>
        /// Gets or sets a lambda expression to ignore on merge updated properties.
        /// </summary>
        public LambdaExpression LambdaIgnoreOnMergeUpdateExpression
        {
            get { return IgnoreOnMergeUpdateLambda; }
            set
            {
                // This is independent of LambdaIgnoreOnUpdateExpression. Neither setter reads or
                // changes the other.
                IgnoreOnMergeUpdateLambda = value;
                ActionCallbacks.Add(b => { b.LambdaIgnoreOnMergeUpdateExpression = value; });
            }
        }

        /// <summary>
        /// Gets or sets a lambda expression to ignore properties on synchronize insert and allow the database value
        /// to be used.
        /// </summary>
        public LambdaExpression LambdaIgnoreOnSynchronizeInsertExpression
        {
            get { return IgnoreOnSynchronizeInsertLambda; }
            set
            {
                // This is kept apart from the insert and merge insert ignores. Only this field and
                // its callback change.
                IgnoreOnSynchronizeInsertLambda = value;
                ActionCallbacks.Add(b => { b.LambdaIgnoreOnSynchronizeInsertExpression = value; });
            }
        }

        /// <summary>
        /// Gets or sets a lambda expression to ignore on synchronize updated properties.
        /// </summary>
        public LambdaExpression LambdaIgnoreOnSynchronizeUpdateExpression
        {
            get { return IgnoreOnSynchronizeUpdateLambda; }
            set
            {
                // Each assignment queues one callback that carries the value passed at that
                // moment.
                IgnoreOnSynchronizeUpdateLambda = value;
                ActionCallbacks.Add(b => { b.LambdaIgnoreOnSynchronizeUpdateExpression = value; });
            }
        }

        /// <summary>
        /// Gets or sets lambda expression to use to specify the additional condition(s) that must be met for
        /// a match to be considered valid between the source (specified through
        /// <b>SetSource</b>) and target (specified through <b>&lt;T&gt;</b>).
        /// </summary>
        public LambdaExpression LambdaMergeMatchedAndConditionExpression
        {
            get { return MergeMatchedAndConditionLambda; }
            set
            {
                // This is paired with LambdaMergeMatchedAndOneNotConditionExpression. The two are
                // stored and queued independently, and neither setter clears the other.
                MergeMatchedAndConditionLambda = value;
                ActionCallbacks.Add(b => { b.LambdaMergeMatchedAndConditionExpression = value; });
            }
        }

        /// <summary>
        /// Gets or sets lambda expression to use to specify the additional condition(s) that must be met for
        /// a match to be considered valid between source (specified through
        /// <b>SetSource</b>) and target (specified through <b>&lt;T&gt;</b>).
        /// </summary>
        public LambdaExpression LambdaMergeMatchedAndOneNotConditionExpression
        {
            get { return MergeMatchedAndOneNotConditionLambda; }
            set
            {
                // Setting this does not touch LambdaMergeMatchedAndConditionExpression. Any
                // combination of the two may be queued.
                MergeMatchedAndOneNotConditionLambda = value;
                ActionCallbacks.Add(b => { b.LambdaMergeMatchedAndOneNotConditionExpression = value; });
            }
        }


        /// <summary>
        /// Gets or sets lambda expression to use to specify the additional condition(s) that must be met for
        /// a match to be considered valid between the source (specified through
        /// <b>SetSource</b>) and target (specified through <b>&lt;T&gt;</b>) for the UPDATE clause.
        /// </summary>
        public LambdaExpression LambdaUpdateMatchedAndConditionExpression
        {
            get { return UpdateMatchedAndConditionLambda; }
            set
            {
                // This is the UPDATE-clause condition. It is stored apart from the merge
                // conditions, so setting it leaves those untouched.
                UpdateMatchedAndConditionLambda = value;
                ActionCallbacks.Add(b => { b.LambdaUpdateMatchedAndConditionExpression = value; });
            }
        }

        /// <summary>
        /// Gets or sets lambda expression to use to specify the additional condition(s) that must be met for
        /// a match to be considered valid between source (specified through
        /// <b>SetSource</b>) and target (specified through <b>&lt;T&gt;</b>) for the UPDATE clause.
        /// </summary>
        public LambdaExpression LambdaUpdateMatchedAndOneNotConditionExpression
        {
            get { return UpdateMatchedAndOneNotConditionLambda; }
            set
            {
                // This is independent of LambdaUpdateMatchedAndConditionExpression. Each queues
                // its own callback.
                UpdateMatchedAndOneNotConditionLambda = value;
                ActionCallbacks.Add(b => { b.LambdaUpdateMatchedAndOneNotConditionExpression = value; });
            }
        }

        /// <summary>
        /// Gets or sets lambda expression to use to specify the additional condition(s) that must be met for
        /// a match to be considered valid between the source (specified through
        /// <b>SetSource</b>) and target (specified through <b>&lt;T&gt;</b>) for the DELETE clause.
        /// </summary>
        public LambdaExpression LambdaDeleteMatchedAndConditionExpression
        {
            get { return DeleteMatchedAndConditionLambda; }
            set
            {
                // This is the DELETE-clause condition. It follows the same store-then-queue rule
                // as the UPDATE pair.
                DeleteMatchedAndConditionLambda = value;
                ActionCallbacks.Add(b => { b.LambdaDeleteMatchedAndConditionExpression = value; });
            }
        }

        /// <summary>
        /// Gets or sets lambda expression to use to specify the additional condition(s) that must be met for
        /// a match to be considered valid between source (specified through
        /// <b>SetSource</b>) and target (specified through <b>&lt;T&gt;</b>) for the DELETE clause.
        /// </summary>
        public LambdaExpression LambdaDeleteMatchedAndOneNotConditionExpression
        {
            get { return DeleteMatchedAndOneNotConditionLambda; }
            set
            {
                // This is independent of LambdaDeleteMatchedAndConditionExpression. Assigning null
                // still queues a callback carrying null.
                DeleteMatchedAndOneNotConditionLambda = value;
                ActionCallbacks.Add(b => { b.LambdaDeleteMatchedAndOneNotConditionExpression = value; });
            }
        }
    }
}
