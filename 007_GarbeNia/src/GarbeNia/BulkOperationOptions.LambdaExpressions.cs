using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq.Expressions;

namespace GarbeNia
{
    /// <summary>
    /// Represents the settings of a BulkOperation.
    /// </summary>
    public partial class BulkOperationOptions : IDisposable
    {
        /// <summary>
        /// Gets or sets the size of batches for batch processing, determining the number of records processed in each batch.
        /// </summary>
        public int BatchSize
        {
            get { return BatchSize3; }
            set
            {
                // A new holder is created on every assignment, and the queued delegate is bound to
                // that instance. A later assignment never changes the value an earlier queued
                // action will apply. Assigning 100 and then 500 queues two actions, one holding
                // 100 and one holding 500, while the getter returns 500.
                var holder = new BatchSizeHolder();
                holder.BatchSize = value;
                // The getter reads this field directly, so the new value is visible at once,
                // before any queued action has run.
                BatchSize3 = holder.BatchSize;
                // Each assignment adds to PostOperationActions and nothing here removes earlier
                // entries. Setting the same property repeatedly grows the list, and the queued
                // actions run in the order they were added.
                PostOperationActions.Add(holder.ApplyBatchSize);
            }
        }

        /// <summary>
        /// Gets or sets the maximum number of commands that can be combined into a single batch.
        /// </summary>
        public int CombineMaxCommand
        {
            // This returns CombineMaxCommandValue, which is the same field the setter below writes.
            get { return CombineMaxCommandValue; }
            set
            {
                var holder = new CombineMaxCommandHolder();
                holder.CombineMaxCommand = value;
                // The combine limit is stored in CombineMaxCommandValue, not in BatchSize3.
                // CombineMaxCommand and BatchSize are therefore read from separate fields and
                // never overwrite each other.
                CombineMaxCommandValue = holder.CombineMaxCommand;
                PostOperationActions.Add(holder.ApplyCombineMaxCommand);
            }
        }

        /// <summary>
        /// Gets or sets the timeout period (in seconds) for batch operations.
        /// </summary>
        public int BatchTimeout
        {
            // The value is reported back from BatchTimeoutValue, which is the same field the setter
            // writes.
            get { return BatchTimeoutValue; }
            set
            { 
                var holder = new BatchTimeoutHolder();
                holder.BatchTimeout = value;
                // The timeout is stored in BatchTimeoutValue, which is the field the getter reads back.
                // Anything else that writes BatchTimeoutValue also changes what BatchTimeout reports.
                BatchTimeoutValue = holder.BatchTimeout;
                // Key validation is turned on only when the timeout is exactly zero, and turned
                // off by any other value, including negative ones. This flag is recomputed on
                // every assignment, so setting BatchTimeout after setting IsKeyValidationEnabled
                // overwrites that earlier choice.
                IsKeyValidationEnabled = BatchTimeoutValue == 0;
                PostOperationActions.Add(holder.ApplyBatchTimeout);
            }
        }

        /// <summary>
        /// Gets or sets the value that indicates whether the is case sensitive.
        /// </summary>
        public CaseSensitiveType CaseSensitive
        {
            get { return CaseSensitiveValue; }
            set
            {
                var holder = new CaseSensitiveHolder();
                holder.CaseSensitive = value;
                // The setter accepts any CaseSensitiveType value without a range check, and it
                // queues one action per assignment.
                CaseSensitiveValue = holder.CaseSensitive;
                PostOperationActions.Add(holder.ApplyCaseSensitive);
            }
        }
        /// <summary>
        /// Gets or sets the lambda expression to insert the input objects with the value returned.
        /// </summary>
        /// <example>
        /// s.BulkInsertOptimized(x, options =&gt; options.LambdaInputExpression = (input, context) =&gt; new
        /// {
        ///     input.OriginalID,
        ///     input.LocationID,
        ///     input.Description,
        ///     input.QuotaPhase,
        ///     input.ModifiedDate
        /// })
        ///</example>
        public LambdaExpression LambdaInputExpression
        {
            get { return ColumnInputLambda; }
            set
            {
                // No null check is made here, so a null expression is stored and queued like any
                // other value. This holds for every expression property in this class.
                var capture = new LambdaInputExpressionCapture();
                capture.LambdaInputExpression2 = value;
                ColumnInputLambda = capture.LambdaInputExpression2;
                // The capture instance is bound to the delegate, so each assignment queues its own
                // expression. A second assignment adds a second action rather than replacing the
                // first.
                PostOperationActions.Add(capture.ApplyLambdaInputExpression);
            }
        }
        /// <summary>
        /// Gets or sets the lambda expression to insert the input objects and get the result with the value returned.
        /// </summary>
        /// <example>
        /// s.BulkInsertOptimized(x, options =&gt; options.LambdaInputOutputExpression = (input, context) =&gt; new Product
        /// {
        ///     OriginalID = input.OriginalID,
        ///     LocationID = input.LocationID,
        ///     Description = input.Description,
        ///     QuotaPhase = input.QuotaPhase,
        ///     ModifiedDate = input.ModifiedDate
        /// }, (input, context) =&gt; new
        /// {
        ///     CreatedDate = context.ModifiedDate,
        ///     ModifiedDate = context.ModifiedDate,
        /// })
        ///</example>
        public LambdaExpression LambdaInputOutputExpression
        {
            get { return ColumnInputOutputLambda; }
            set
            {
                var capture = new LambdaInputOutputExpressionCapture();
                capture.LambdaInputOutputExpression2 = value;
                ColumnInputOutputLambda = capture.LambdaInputOutputExpression2;
                // As with the other expression setters, this queues one more action per
                // assignment, and the getter returns only the latest value.
                PostOperationActions.Add(capture.ApplyLambdaInputOutputExpression);
            }
        }

        /// <summary>
        /// Gets or sets the lambda expression to output the input objects with the value returned.
        /// </summary>
        /// <example>
        /// s.BulkInsertOptimized(x, options =&gt; options.LambdaOutputExpression = (input, context) =&gt; new
        /// {
        ///     input.ModifiedDate
        /// })
        ///</example>
        public LambdaExpression LambdaOutputExpression
        {
            get { return ColumnOutputLambda; }
            set
            {
                var capture = new LambdaOutputExpressionCapture();
                capture.LambdaOutputExpression2 = value;
                ColumnOutputLambda = capture.LambdaOutputExpression2;
                PostOperationActions.Add(capture.ApplyLambdaOutputExpression);
            }
        }

        /// <summary>
        /// Gets or sets the lambda expression that specifies the property used as the primary key. Default property is `Id`.
        /// </summary>
        /// <example>
        /// The bulk operation method with a MERGE statement requires in some cases to override the primary key used
        /// in the MERGE ON clause.
        /// class ItemMCD:
        /// s.BulkMerge(x, options =&gt; options.LambdaPrimaryKeyExpression = (x) =&gt; x.MCD)
        /// class ItemMCDSubCategory:
        /// s.BulkMerge(x, options =&gt; options.LambdaPrimaryKeyExpression = (x) =&gt; x.MCD + "-" + x.SubCategory)
        /// </example>
        public LambdaExpression LambdaPrimaryKeyExpression
        {
            get { return ColumnPrimaryKeyLambda; }
            set
            {
                var capture = new LambdaPrimaryKeyExpressionCapture();
                capture.LambdaPrimaryKeyExpression2 = value;
                // The stored key expression can be any lambda, including a composite such as a
                // concatenation. No shape check is made before it is stored and queued.
                ColumnPrimaryKeyLambda = capture.LambdaPrimaryKeyExpression2;
                PostOperationActions.Add(capture.ApplyLambdaPrimaryKeyExpression);
            }
        }

        /// <summary>
        /// (Experimental) 
        /// Gets or sets the key subset when using synchronizes and soft delete option.
        /// </summary>
        /// <example>
        /// The synchronize method has a soft delete option that can be useful when setting a 
        /// reference field to null to insert the object again.
        /// But when using it, the soft-deleted rows can be not desired as they are, so using 
        /// this options you can exclude them from the MERGE scope.
        /// </example>
        public LambdaExpression LambdaSynchronizeDeleteKeySubsetExpression
        {
            get { return ColumnSynchronizeDeleteKeySubsetLambda; }
            set
            {
                var capture = new LambdaSynchronizeDeleteKeySubsetExpressionCapture();
                capture.LambdaSynchronizeDeleteKeySubsetExpression2 = value;
                ColumnSynchronizeDeleteKeySubsetLambda = capture.LambdaSynchronizeDeleteKeySubsetExpression2;
                // The subset expression is stored and queued exactly like the other expressions.
                // Nothing here ties it to the soft delete setting being enabled.
                PostOperationActions.Add(capture.ApplyLambdaSynchronizeDeleteKeySubsetExpression);
            }
        }

        /// <summary>
        /// Gets or sets the lambda expression that specifies the columns that must be ignored in the output.
        /// </summary>
        public LambdaExpression LambdaIgnoreColumnOutputExpression
        {
            // This property reads IgnoreColumnOutputLambda, which is the same field its setter
            // writes.
            get { return IgnoreColumnOutputLambda; }
            set
            {
                var capture = new LambdaIgnoreColumnOutputExpressionCapture();
                capture.LambdaIgnoreColumnOutputExpression2 = value;
                // The ignore-on-output expression is stored in IgnoreColumnOutputLambda. Any other
                // writer of that field changes what this getter returns.
                IgnoreColumnOutputLambda = capture.LambdaIgnoreColumnOutputExpression2;
                PostOperationActions.Add(capture.ApplyLambdaIgnoreColumnOutputExpression);
            }
        }

        /// <summary>
        /// Gets or sets the lambda expression that specifies the columns that must be ignored on the INSERT.
        /// </summary>
        /// <example>
        /// s.BulkInsertOptimized(x, options =&gt; options.LambdaIgnoreOnInsertExpression = (x) =&gt; new
        /// {
        ///     x.Codename,
        ///     x.ProductNumber
        /// })
        /// </example>
        public LambdaExpression LambdaIgnoreOnInsertExpression
        {
            get { return IgnoreOnInsertLambda; }
            set
            {
                var capture = new LambdaIgnoreOnInsertExpressionCapture();
                capture.LambdaIgnoreOnInsertExpression2 = value;
                IgnoreOnInsertLambda = capture.LambdaIgnoreOnInsertExpression2;
                // The insert, update, merge and synchronize ignore expressions each use their own
                // field, so setting one never clears another.
                PostOperationActions.Add(capture.ApplyLambdaIgnoreOnInsertExpression);
            }
        }

        /// <summary>
        /// Gets or sets the lambda expression that specifies the columns that must be ignored on the UPDATE.
        /// </summary>
        /// <example>
        /// s.BulkUpdateOptimized(x, options =&gt; options.LambdaIgnoreOnUpdateExpression = (x) =&gt; new
        /// {
        ///     x.CreatedDate
        /// })
        /// </example>
        public LambdaExpression LambdaIgnoreOnUpdateExpression
        {
            get { return IgnoreOnUpdateLambda; }
            set
            {
                var capture = new LambdaIgnoreOnUpdateExpressionCapture();
                capture.LambdaIgnoreOnUpdateExpression2 = value;
                IgnoreOnUpdateLambda = capture.LambdaIgnoreOnUpdateExpression2;
                PostOperationActions.Add(capture.ApplyLambdaIgnoreOnUpdateExpression);
            }
        }

        /// <summary>
        /// Gets or sets the lambda expression that specifies the columns that must be ignored on the MERGE (WHEN NOT MATCHED).
        /// </summary>
        public LambdaExpression LambdaIgnoreOnMergeInsertExpression
        {
            get { return IgnoreOnMergeInsertLambda; }
            set
            {
                var capture = new LambdaIgnoreOnMergeInsertExpressionCapture();
                capture.LambdaIgnoreOnMergeInsertExpression2 = value;
                IgnoreOnMergeInsertLambda = capture.LambdaIgnoreOnMergeInsertExpression2;
                // The MERGE insert and MERGE update ignore lists are kept separately. Setting only
                // one of them leaves the other at its previous value.
                PostOperationActions.Add(capture.ApplyLambdaIgnoreOnMergeInsertExpression);
            }
        }

        /// <summary>
        /// Gets or sets the lambda expression that specifies the columns that must be ignored on the MERGE (WHEN MATCHED).
        /// </summary>
        public LambdaExpression LambdaIgnoreOnMergeUpdateExpression
        {
            get { return IgnoreOnMergeUpdateLambda; }
            set
            {
                var capture = new LambdaIgnoreOnMergeUpdateExpressionCapture();
                capture.LambdaIgnoreOnMergeUpdateExpression2 = value;
                IgnoreOnMergeUpdateLambda = capture.LambdaIgnoreOnMergeUpdateExpression2;
                PostOperationActions.Add(capture.ApplyLambdaIgnoreOnMergeUpdateExpression);
            }
        }

        /// <summary>
        /// Gets or sets the lambda expression that specifies the columns that must be ignored on the insert part of a synchronize.
        /// </summary>
        public LambdaExpression LambdaIgnoreOnSynchronizeInsertExpression
        {
            get { return IgnoreOnSynchronizeInsertLambda; }
            set
            {
                var capture = new LambdaIgnoreOnSynchronizeInsertExpressionCapture();
                capture.LambdaIgnoreOnSynchronizeInsertExpression2 = value;
                IgnoreOnSynchronizeInsertLambda = capture.LambdaIgnoreOnSynchronizeInsertExpression2;
                // The synchronize insert ignore expression is kept separate from the plain insert
                // one, so each must be set on its own.
                PostOperationActions.Add(capture.ApplyLambdaIgnoreOnSynchronizeInsertExpression);
            }
        }

        /// <summary>
        /// Gets or sets the lambda expression that specifies the columns that must be ignored on the update part of a synchronize.
        /// </summary>
        public LambdaExpression LambdaIgnoreOnSynchronizeUpdateExpression
        {
            get { return IgnoreOnSynchronizeUpdateLambda; }
            set
            {
                var capture = new LambdaIgnoreOnSynchronizeUpdateExpressionCapture();
                capture.LambdaIgnoreOnSynchronizeUpdateExpression2 = value;
                IgnoreOnSynchronizeUpdateLambda = capture.LambdaIgnoreOnSynchronizeUpdateExpression2;
                // The synchronize update ignore expression is kept separate from the plain update
                // one, so each must be set on its own.
                PostOperationActions.Add(capture.ApplyLambdaIgnoreOnSynchronizeUpdateExpression);
            }
        }

        /// <summary>
        /// Gets or sets the lambda expression that specifies the MERGE WHEN MATCHED AND x.
        /// </summary>
        public LambdaExpression LambdaMergeMatchedAndConditionExpression
        {
            get { return MergeMatchedAndConditionLambda; }
            set
            {
                var capture = new LambdaMergeMatchedAndConditionExpressionCapture();
                capture.LambdaMergeMatchedAndConditionExpression2 = value;
                MergeMatchedAndConditionLambda = capture.LambdaMergeMatchedAndConditionExpression2;
                // The matched-and condition and the matched-and-not condition are stored in
                // separate fields. Both may be set at the same time.
                PostOperationActions.Add(capture.ApplyLambdaMergeMatchedAndConditionExpression);
            }
        }

        /// <summary>
        /// Gets or sets the lambda expression that specifies the MERGE WHEN MATCHED AND NOT x.
        /// </summary>
        /// <example>
        /// s.BulkMerge(x, options =&gt; options.LambdaMergeMatchedAndOneNotConditionExpression = (input, target) =&gt;
        /// input.ModifiedDate != target.ModifiedDate)
        /// </example>
        public LambdaExpression LambdaMergeMatchedAndOneNotConditionExpression
        {
            get { return MergeMatchedAndOneNotConditionLambda; }
            set
            {
                var capture = new LambdaMergeMatchedAndOneNotConditionExpressionCapture();
                capture.LambdaMergeMatchedAndOneNotConditionExpression2 = value;
                MergeMatchedAndOneNotConditionLambda = capture.LambdaMergeMatchedAndOneNotConditionExpression2;
                // This queues the negated-condition action independently of the positive one. The
                // order in which the two are assigned is the order in which their actions are
                // queued.
                PostOperationActions.Add(capture.ApplyLambdaMergeMatchedAndOneNotConditionExpression);
            }
        }

        /// <summary>
        /// Gets or sets the lambda expression that specifies the UPDATE WHERE AND x.
        /// </summary>
        /// <example>
        /// //Only update the record if it's not up to date.
        /// s.BulkUpdateOptimized(x, options =&gt; options.LambdaUpdateMatchedAndConditionExpression = (input, target) =&gt;
        /// input.ModifiedDate &gt; target.ModifiedDate)
        /// </example>
        public LambdaExpression LambdaUpdateMatchedAndConditionExpression
        {
            // This property reads UpdateMatchedAndConditionLambda, which is the same field its setter
            // writes.
            get { return UpdateMatchedAndConditionLambda; }
            set
            {
                var capture = new LambdaUpdateMatchedAndConditionExpressionCapture();
                capture.LambdaUpdateMatchedAndConditionExpression2 = value;
                // The UPDATE condition is stored in UpdateMatchedAndConditionLambda. Any other writer of
                // that field changes what this getter returns.
                UpdateMatchedAndConditionLambda = capture.LambdaUpdateMatchedAndConditionExpression2;
                PostOperationActions.Add(capture.ApplyLambdaUpdateMatchedAndConditionExpression);
            }
        }

        /// <summary>
        /// Gets or sets the lambda expression that specifies the UPDATE WHERE AND NOT x.
        /// </summary>
        /// <example>
        /// s.BulkUpdateOptimized(x, options =&gt; options.LambdaUpdateMatchedAndOneNotConditionExpression = (input, target) =&gt;
        /// input.ModifiedDate != target.ModifiedDate)
        /// </example>
        public LambdaExpression LambdaUpdateMatchedAndOneNotConditionExpression
        {
            get { return UpdateMatchedAndOneNotConditionLambda; }
            set
            {
                var capture = new LambdaUpdateMatchedAndOneNotConditionExpressionCapture();
                capture.LambdaUpdateMatchedAndOneNotConditionExpression2 = value;
                // The UPDATE and-not condition is stored apart from UpdateMatchedAndConditionLambda, so
                // it does not replace the positive UPDATE condition.
                UpdateMatchedAndOneNotConditionLambda = capture.LambdaUpdateMatchedAndOneNotConditionExpression2;
                PostOperationActions.Add(capture.ApplyLambdaUpdateMatchedAndOneNotConditionExpression);
            }
        }
    }
}
