using System;
using System.Linq.Expressions;

namespace GarbeNia
{
    /// <summary>Provides options to configure a bulk operation.</summary>
    public partial class BulkOperationOptions : IDisposable
    {
        /// <summary>Gets or sets the time in milliseconds to wait between each batch.</summary>
        public int BatchDelayInterval
        {
            // The value is returned unchecked. Zero or a negative interval is stored and replayed
            // as given.
            get { return BatchDelayIntervalValue; }
            set
            {
                // Unlike most setters here, the field is written before the callback is queued. No
                // setter reads the queue, so the order does not change the result.
                BatchDelayIntervalValue = value;

                // The setter both stores the value and queues a callback that replays the same
                // assignment on another options instance. Each set appends a new entry, so setting
                // a property twice queues two callbacks and the later one wins when they are
                // replayed in order.
                Callbacks.Add(self => self.BatchDelayInterval = value);
            }
        }
        
        /// <summary>Gets or sets the number of objects to send per server round trip.</summary>
        public int BatchSize
        {
            // The value is returned unchecked. Zero or negative batch sizes are accepted here and
            // passed on when the callbacks are replayed.
            get { return BatchSizeValue; }
            set
            {
                // The callback captures the value at the time of the set, not a reference to this
                // instance. Replaying it later applies the same number even if this property is
                // changed again afterwards.
                Callbacks.Add(self => self.BatchSize = value);
                BatchSizeValue = value;
            }
        }

        /// <summary>Gets or sets the maximum number of commands combined together.</summary>
        public int CombineMaxCommand
        {
            get { return CombineMaxCommandValue; }
            set
            {
                Callbacks.Add(self => self.CombineMaxCommand = value);
                CombineMaxCommandValue = value;
            }
        }

        /// <summary>Gets or sets the wait time before terminating the attempt to execute a command.</summary>
        public int BatchTimeout
        {
            get { return BatchTimeoutValue; }
            set
            {
                BatchTimeoutValue = value;
                // This reads back through the getter, which returns the value just stored, so a
                // timeout of 0 marks the timeout as default. Any nonzero value, including a
                // negative one, clears the flag.
                BatchTimeoutIsDefault = BatchTimeout == 0;
                Callbacks.Add(self => self.BatchTimeout = value);
            }
        }

        /// <summary>Gets or sets the case sensitive type when comparing strings with bulk operation.</summary>
        public CaseSensitiveType CaseSensitive
        {
            get { return CaseSensitiveValue; }
            set
            {
                Callbacks.Add(self => self.CaseSensitive = value);
                CaseSensitiveValue = value;
            }
        }

        /// <summary>
        /// Gets or sets the add or update command input columns.
        /// This option will also affect the auto entity column mapping.
        /// </summary>
        public LambdaExpression LambdaAddOrUpdateInputExpression
        {
            get { return ColumnAddOrUpdateInputExpressionValue; }
            set
            {
                // Expression properties map onto numbered slots that are not in declaration order.
                // This one uses slot 01, and slot 04 is not used by any property in this file.
                Callbacks.Add(self => self.LambdaAddOrUpdateInputExpression = value);
                // A null expression is stored and also queued, so replaying the callbacks can
                // clear a value set earlier on the target.
                ColumnAddOrUpdateInputExpressionValue = value;
            }
        }

        /// <summary>
        /// Gets or sets the add or update command input and output columns.
        /// </summary>
        public LambdaExpression LambdaAddOrUpdateInputOutputExpression
        {
            get
            {
                return ColumnAddOrUpdateInputOutputExpressionValue;
            }
            set
            {
                // The callback assigns through the public setter on the target. That queues a
                // further callback on the target's own list, so replayed settings can be replayed
                // again from there.
                Callbacks.Add(self => self.LambdaAddOrUpdateInputOutputExpression = value);
                ColumnAddOrUpdateInputOutputExpressionValue = value;
            }
        }

        /// <summary>
        /// Gets or sets the add or update command output columns.
        /// Column provided in output columns will only affect entity mapped to output and
        /// will not have any effect on input.
        /// </summary>
        public LambdaExpression LambdaAddOrUpdateOutputExpression
        {
            get { return ColumnAddOrUpdateOutputExpressionValue; }
            set
            {
                Callbacks.Add(self => self.LambdaAddOrUpdateOutputExpression = value);
                ColumnAddOrUpdateOutputExpressionValue = value;
            }
        }

        /// <summary>Gets or sets the columns to mapped between tables or views.</summary>
        public LambdaExpression LambdaInputExpression
        {
            // Input, input-output and output mappings each keep their own slot, 05, 06 and 07, so
            // setting one never overwrites another.
            get { return ColumnInputExpressionValue; }
            set
            {
                Callbacks.Add(self => self.LambdaInputExpression = value);
                ColumnInputExpressionValue = value;
            }
        }

        /// <summary>Gets or sets the columns to mapped between tables or views.</summary>
        public LambdaExpression LambdaInputOutputExpression
        {
            get { return ColumnInputOutputExpressionValue; }
            set
            {
                Callbacks.Add(self => self.LambdaInputOutputExpression = value);
                ColumnInputOutputExpressionValue = value;
            }
        }

        /// <summary>Gets or sets the columns to mapped between tables or views.</summary>
        public LambdaExpression LambdaOutputExpression
        {
            get { return ColumnOutputExpressionValue; }
            set
            {
                Callbacks.Add(self => self.LambdaOutputExpression = value);
                ColumnOutputExpressionValue = value;
            }
        }

        /// <summary>Gets or sets the primary key columns.</summary>
        public LambdaExpression LambdaPrimaryKeyExpression
        {
            get { return ColumnPrimaryKeyExpressionValue; }
            set
            {
                Callbacks.Add(self => self.LambdaPrimaryKeyExpression = value);
                ColumnPrimaryKeyExpressionValue = value;
            }
        }

        /// <summary>Gets or sets the primary key columns used to subset the target data when synchronizing the source rows.</summary>
        public LambdaExpression LambdaSynchronizeDeleteKeySubsetExpression
        {
            get { return ColumnSynchronizeDeleteKeySubsetExpressionValue; }
            set
            {
                Callbacks.Add(self => self.LambdaSynchronizeDeleteKeySubsetExpression = value);
                ColumnSynchronizeDeleteKeySubsetExpressionValue = value;
            }
        }

        /// <summary>Gets or sets the columns to ignore for output columns.</summary>
        public LambdaExpression LambdaIgnoreColumnOutputExpression
        {
            get { return IgnoreColumnOutputExpressionValue; }
            set
            {
                Callbacks.Add(self => self.LambdaIgnoreColumnOutputExpression = value);
                IgnoreColumnOutputExpressionValue = value;
            }
        }

        /// <summary>Gets or sets the columns to ignore on insert.</summary>
        public LambdaExpression LambdaIgnoreOnInsertExpression
        {
            // The insert and update ignore expressions use slots 15 and 16. The merge and
            // synchronize ignore expressions use slots 11 to 14.
            get { return IgnoreOnInsertExpressionValue; }
            set
            {
                Callbacks.Add(self => self.LambdaIgnoreOnInsertExpression = value);
                IgnoreOnInsertExpressionValue = value;
            }
        }

        /// <summary>Gets or sets the columns to ignore on update.</summary>
        public LambdaExpression LambdaIgnoreOnUpdateExpression
        {
            get { return IgnoreOnUpdateExpressionValue; }
            set
            {
                Callbacks.Add(self => self.LambdaIgnoreOnUpdateExpression = value);
                IgnoreOnUpdateExpressionValue = value;
            }
        }

        /// <summary>Gets or sets the columns to ignore on merge insert.</summary>
        public LambdaExpression LambdaIgnoreOnMergeInsertExpression
        {
            get { return IgnoreOnMergeInsertExpressionValue; }
            set
            {
                Callbacks.Add(self => self.LambdaIgnoreOnMergeInsertExpression = value);
                IgnoreOnMergeInsertExpressionValue = value;
            }
        }

        /// <summary>Gets or sets the columns to ignore on merge update.</summary>
        public LambdaExpression LambdaIgnoreOnMergeUpdateExpression
        {
            get { return IgnoreOnMergeUpdateExpressionValue; }
            set
            {
                Callbacks.Add(self => self.LambdaIgnoreOnMergeUpdateExpression = value);
                IgnoreOnMergeUpdateExpressionValue = value;
            }
        }

        /// <summary>Gets or sets the columns to ignore on synchronize insert.</summary>
        public LambdaExpression LambdaIgnoreOnSynchronizeInsertExpression
        {
            get { return IgnoreOnSynchronizeInsertExpressionValue; }
            set
            {
                Callbacks.Add(self => self.LambdaIgnoreOnSynchronizeInsertExpression = value);
                IgnoreOnSynchronizeInsertExpressionValue = value;
            }
        }

        /// <summary>Gets or sets the columns to ignore on synchronize update.</summary>
        public LambdaExpression LambdaIgnoreOnSynchronizeUpdateExpression
        {
            get { return IgnoreOnSynchronizeUpdateExpressionValue; }
            set
            {
                Callbacks.Add(self => self.LambdaIgnoreOnSynchronizeUpdateExpression = value);
                IgnoreOnSynchronizeUpdateExpressionValue = value;
            }
        }

        /// <summary>Gets or sets the matched columns and condition used in the action for a merge operation when update or delete is performed on the target data.</summary>
        public LambdaExpression LambdaMergeMatchedAndConditionExpression
        {
            // Slot 17 is the highest slot used by any property in this file.
            get { return MergeMatchedAndConditionExpressionValue; }
            set
            {
                Callbacks.Add(self => self.LambdaMergeMatchedAndConditionExpression = value);
                MergeMatchedAndConditionExpressionValue = value;
            }
        }
    }
}
