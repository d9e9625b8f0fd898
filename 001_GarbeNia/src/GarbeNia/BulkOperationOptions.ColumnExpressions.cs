/*
 * Stores column-selection and filter expressions on the options object and defers handing each one
 * to a BulkOperation. Every property setter wraps the assigned expression in a small private
 * capture object and copies the same value into the options' own backing member, so the getter can
 * return it. It then adds that object's Apply method to Callbacks as an Action<BulkOperation>.
 * When those callbacks are later invoked with an operation, each Apply writes its captured
 * expression onto the matching member of that operation, so the getter changes at once while the
 * operation changes only when the callbacks run.
 */
using System;
using System.Linq.Expressions;

namespace GarbeNia
{
    /// <summary>
    /// A class representing all options for performing BulkOperation.
    /// </summary>
    public partial class BulkOperationOptions : IDisposable
    {
        /// <summary>Gets or sets the lambda expression to filter the properties used into the staging table as a formula.</summary>
        /// <value>The lambda expression.</value>
        public LambdaExpression LambdaColumnStagingTableFormulaExpression
        {
            // Reads the backing member directly and ignores Callbacks, so a newly assigned
            // expression shows here at once, before any BulkOperation has received it.
            get { return columnStagingTableFormulaExpression; }
            set
            {
                // A new capture object is made on every assignment, so each queued callback keeps
                // the expression from its own assignment; assigning the property again later
                // cannot change what an earlier callback will write.
                var setter = new LambdaColumnStagingTableFormulaExpressionSetter();
                // The value may be any LambdaExpression, including null; nothing here checks its
                // shape, parameter count or parameter types.
                setter.LambdaColumnStagingTableFormulaExpressionValue = value;
                // Reading the value back from the capture object yields the same reference just
                // stored, so the getter and the queued callback refer to one expression.
                columnStagingTableFormulaExpression = setter.LambdaColumnStagingTableFormulaExpressionValue;
                // Each assignment adds one more callback and nothing here removes earlier ones.
                // For example, assigning A then B leaves two callbacks, one writing A and one
                // writing B, so the value the operation ends with depends on the order in which
                // they are invoked.
                Callbacks.Add(new Action<BulkOperation>(setter.Apply));
            }
        }

        /// <summary>Gets or sets the lambda expression to filter the property used on SynchronizeUpdate insert merge.</summary>
        /// <value>The lambda expression.</value>
        public LambdaExpression LambdaOnSynchronizeUpdateInputExpression
        {
            // Like the staging-table formula getter, this returns the backing member and reflects
            // an assignment before its callback has reached any operation.
            get { return OnSynchronizeUpdateInputExpressionValue; }
            set
            {
                // Same capture-then-queue steps as the formula property; the separate capture
                // object keeps the queued value apart from any later assignment to this property.
                var setter = new LambdaOnSynchronizeUpdateInputExpressionSetter();
                setter.LambdaOnSynchronizeUpdateInputExpressionValue = value;
                OnSynchronizeUpdateInputExpressionValue = setter.LambdaOnSynchronizeUpdateInputExpressionValue;
                // A null assignment is still queued, and its callback will set the operation's
                // expression to null when it runs.
                Callbacks.Add(new Action<BulkOperation>(setter.Apply));
            }
        }

        /// <summary>Gets or sets the lambda expression to filter the property used on SynchronizeInsert merge.</summary>
        /// <value>The lambda expression.</value>
        public LambdaExpression LambdaOnSynchronizeInsertInputExpression
        {
            // The stored value is returned as a plain LambdaExpression with no cast, so any lambda
            // shape assigned to this property can be read back.
            get { return OnSynchronizeInsertInputExpressionValue; }
            set
            {
                // Each call builds its own setter object, so two assignments produce two
                // independent captured values.
                var setter = new LambdaOnSynchronizeInsertInputExpressionSetter();
                setter.LambdaOnSynchronizeInsertInputExpressionValue = value;
                OnSynchronizeInsertInputExpressionValue = setter.LambdaOnSynchronizeInsertInputExpressionValue;
                // The callback is bound to this setter's Apply; nothing in this property applies
                // it to an operation itself.
                Callbacks.Add(new Action<BulkOperation>(setter.Apply));
            }
        }

        /// <summary>Gets or sets the column input expression.</summary>
        /// <value>The column input expression.</value>
        public Expression<Func<object, object>> ColumnInputExpression
        {
            // The backing member is cast on read. The setter below only stores an
            // Expression<Func<object, object>> or null, and both pass the cast, so the cast fails
            // only if the member holds some other type.
            get { return (Expression<Func<object, object>>)ColumnInputExpressionValue; }
            set
            {
                // This and every later property use a capture class named with Context and follow
                // the same three steps: capture the value, mirror it into the backing member,
                // queue Apply.
                var context = new ColumnInputContext();
                context.ColumnInputExpressionValue = value;
                ColumnInputExpressionValue = context.ColumnInputExpressionValue;
                // The callback targets ColumnInputContext.Apply, which assigns through the
                // operation's ColumnInputExpression member instead of a member ending in Value.
                Callbacks.Add(new Action<BulkOperation>(context.Apply));
            }
        }

        /// <summary>Gets or sets the column input output expression.</summary>
        /// <value>The column input output expression.</value>
        public Expression<Func<object, object>> ColumnInputOutputExpression
        {
            // Same cast as ColumnInputExpression; a null backing value yields null without error.
            get { return (Expression<Func<object, object>>)ColumnInputOutputExpressionValue; }
            set
            {
                var context = new ColumnInputOutputContext();
                context.ColumnInputOutputExpressionValue = value;
                ColumnInputOutputExpressionValue = context.ColumnInputOutputExpressionValue;
                // Like ColumnInputContext, this context's Apply writes the operation's member
                // without the Value suffix, ColumnInputOutputExpression.
                Callbacks.Add(new Action<BulkOperation>(context.Apply));
            }
        }

        /// <summary>Gets or sets the column output expression.</summary>
        /// <value>The column output expression.</value>
        public Expression<Func<object, object>> ColumnOutputExpression
        {
            // Returns the mirrored value; it matches what the queued callback will write, because
            // both came from the same capture object.
            get { return (Expression<Func<object, object>>)ColumnOutputExpressionValue; }
            set
            {
                var context = new ColumnOutputContext();
                context.ColumnOutputExpressionValue = value;
                ColumnOutputExpressionValue = context.ColumnOutputExpressionValue;
                // ColumnOutputContext.Apply, unlike the two contexts before it, writes the
                // operation's ColumnOutputExpressionValue member directly, and so does every
                // context after it.
                Callbacks.Add(new Action<BulkOperation>(context.Apply));
            }
        }

        /// <summary>Gets or sets the column "add or update" input expression.</summary>
        /// <value>The column "add or update" input expression.</value>
        public Expression<Func<object, object>> ColumnAddOrUpdateInputExpression
        {
            // Cast on read like the other Func-typed properties; null passes through unchanged.
            get { return (Expression<Func<object, object>>)ColumnAddOrUpdateInputExpressionValue; }
            set
            {
                // A fresh context per assignment, so an assignment made after an earlier callback
                // was queued does not change that callback's value.
                var context = new ColumnAddOrUpdateInputContext();
                context.ColumnAddOrUpdateInputExpressionValue = value;
                ColumnAddOrUpdateInputExpressionValue = context.ColumnAddOrUpdateInputExpressionValue;
                // Queued without checking whether a ColumnAddOrUpdateInput callback already
                // exists, so repeated assignments stack up.
                Callbacks.Add(new Action<BulkOperation>(context.Apply));
            }
        }

        /// <summary>Gets or sets the column "add or update" input output expression.</summary>
        /// <value>The column "add or update" input output expression.</value>
        public Expression<Func<object, object>> ColumnAddOrUpdateInputOutputExpression
        {
            // The getter reflects the latest assignment even when no callback has yet been run
            // against an operation.
            get { return (Expression<Func<object, object>>)ColumnAddOrUpdateInputOutputExpressionValue; }
            set
            {
                var context = new ColumnAddOrUpdateInputOutputContext();
                context.ColumnAddOrUpdateInputOutputExpressionValue = value;
                ColumnAddOrUpdateInputOutputExpressionValue = context.ColumnAddOrUpdateInputOutputExpressionValue;
                // The value reaches an operation only when Callbacks is invoked with it; until
                // then the operation keeps whatever it held before.
                Callbacks.Add(new Action<BulkOperation>(context.Apply));
            }
        }

        /// <summary>Gets or sets the column "add or update" output expression.</summary>
        /// <value>The column "add or update" output expression.</value>
        public Expression<Func<object, object>> ColumnAddOrUpdateOutputExpression
        {
            // Getter and callback share one expression reference, taken from the context's field
            // just after it was set.
            get { return (Expression<Func<object, object>>)ColumnAddOrUpdateOutputExpressionValue; }
            set
            {
                var context = new ColumnAddOrUpdateOutputContext();
                context.ColumnAddOrUpdateOutputExpressionValue = value;
                ColumnAddOrUpdateOutputExpressionValue = context.ColumnAddOrUpdateOutputExpressionValue;
                // Another Action<BulkOperation> is added on each assignment, including assignments
                // of null.
                Callbacks.Add(new Action<BulkOperation>(context.Apply));
            }
        }

        /// <summary>Gets or sets the query filter primary key expression.</summary>
        /// <value>The query filter primary key expression.</value>
        public Expression<Func<object, object>> QueryFilterPrimaryKeyExpression
        {
            // Returns the mirrored backing value cast to the Func form; null stays null.
            get { return (Expression<Func<object, object>>)QueryFilterPrimaryKeyExpressionValue; }
            set
            {
                // The context's field is public so the setter here can fill it before the callback
                // is created.
                var context = new QueryFilterPrimaryKeyContext();
                context.QueryFilterPrimaryKeyExpressionValue = value;
                QueryFilterPrimaryKeyExpressionValue = context.QueryFilterPrimaryKeyExpressionValue;
                // The callback writes QueryFilterPrimaryKeyExpressionValue on the operation,
                // replacing any expression it held.
                Callbacks.Add(new Action<BulkOperation>(context.Apply));
            }
        }

        /// <summary>Gets or sets the column primary key expression.</summary>
        /// <value>The column primary key expression.</value>
        public Expression<Func<object, object>> ColumnPrimaryKeyExpression
        {
            // Same read path as QueryFilterPrimaryKeyExpression: backing member plus cast, no
            // callback involved.
            get { return (Expression<Func<object, object>>)ColumnPrimaryKeyExpressionValue; }
            set
            {
                var context = new ColumnPrimaryKeyContext();
                context.ColumnPrimaryKeyExpressionValue = value;
                ColumnPrimaryKeyExpressionValue = context.ColumnPrimaryKeyExpressionValue;
                // Queued for a later operation; setting this property does not alter any operation
                // right away.
                Callbacks.Add(new Action<BulkOperation>(context.Apply));
            }
        }

        /// <summary>Gets or sets the column synchronize delete key subset expression.</summary>
        /// <value>The column synchronize delete key subset expression.</value>
        public Expression<Func<object, object>> ColumnSynchronizeDeleteKeySubsetExpression
        {
            // Returns the expression last stored in the backing member by this setter or by any
            // other code that writes it.
            get { return (Expression<Func<object, object>>)ColumnSynchronizeDeleteKeySubsetExpressionValue; }
            set
            {
                var context = new ColumnSynchronizeDeleteKeySubsetContext();
                context.ColumnSynchronizeDeleteKeySubsetExpressionValue = value;
                ColumnSynchronizeDeleteKeySubsetExpressionValue = context.ColumnSynchronizeDeleteKeySubsetExpressionValue;
                // One more callback per assignment; for example, three assignments leave three
                // callbacks, each writing its own captured expression.
                Callbacks.Add(new Action<BulkOperation>(context.Apply));
            }
        }

        /// <summary>Gets or sets the ignore column output expression.</summary>
        /// <value>The ignore column output expression.</value>
        public Expression<Func<object, object>> IgnoreColumnOutputExpression
        {
            // Cast on read; a value stored by the setter below always passes.
            get { return (Expression<Func<object, object>>)IgnoreColumnOutputExpressionValue; }
            set
            {
                var context = new IgnoreColumnOutputContext();
                context.IgnoreColumnOutputExpressionValue = value;
                IgnoreColumnOutputExpressionValue = context.IgnoreColumnOutputExpressionValue;
                // The queued Apply sets IgnoreColumnOutputExpressionValue on the operation when
                // the callbacks run.
                Callbacks.Add(new Action<BulkOperation>(context.Apply));
            }
        }

        /// <summary>Gets or sets the ignore on insert expression.</summary>
        /// <value>The ignore on insert expression.</value>
        public Expression<Func<object, object>> IgnoreOnInsertExpression
        {
            // Reflects the latest assignment immediately, independent of whether callbacks have
            // been applied.
            get { return (Expression<Func<object, object>>)IgnoreOnInsertExpressionValue; }
            set
            {
                var context = new IgnoreOnInsertContext();
                context.IgnoreOnInsertExpressionValue = value;
                IgnoreOnInsertExpressionValue = context.IgnoreOnInsertExpressionValue;
                // Adds a callback even when the assigned value equals the current one, so
                // identical assignments still lengthen Callbacks.
                Callbacks.Add(new Action<BulkOperation>(context.Apply));
            }
        }

        /// <summary>Gets or sets the ignore on update expression.</summary>
        /// <value>The ignore on update expression.</value>
        public Expression<Func<object, object>> IgnoreOnUpdateExpression
        {
            // Same backing-member-plus-cast read as the other ignore expressions.
            get { return (Expression<Func<object, object>>)IgnoreOnUpdateExpressionValue; }
            set
            {
                var context = new IgnoreOnUpdateContext();
                context.IgnoreOnUpdateExpressionValue = value;
                IgnoreOnUpdateExpressionValue = context.IgnoreOnUpdateExpressionValue;
                // Queues IgnoreOnUpdateContext.Apply; the operation is untouched until that
                // callback is invoked.
                Callbacks.Add(new Action<BulkOperation>(context.Apply));
            }
        }

        /// <summary>Gets or sets the ignore on merge insert expression.</summary>
        /// <value>The ignore on merge insert expression.</value>
        public Expression<Func<object, object>> IgnoreOnMergeInsertExpression
        {
            // Null casts to null, so reading before any assignment does not throw when the member
            // holds null.
            get { return (Expression<Func<object, object>>)IgnoreOnMergeInsertExpressionValue; }
            set
            {
                var context = new IgnoreOnMergeInsertContext();
                context.IgnoreOnMergeInsertExpressionValue = value;
                IgnoreOnMergeInsertExpressionValue = context.IgnoreOnMergeInsertExpressionValue;
                // The captured expression is written to IgnoreOnMergeInsertExpressionValue on
                // whichever operation the callback is invoked with.
                Callbacks.Add(new Action<BulkOperation>(context.Apply));
            }
        }

        /// <summary>Gets or sets the ignore on merge update expression.</summary>
        /// <value>The ignore on merge update expression.</value>
        public Expression<Func<object, object>> IgnoreOnMergeUpdateExpression
        {
            // Returns the mirrored value shared with the most recently queued callback.
            get { return (Expression<Func<object, object>>)IgnoreOnMergeUpdateExpressionValue; }
            set
            {
                var context = new IgnoreOnMergeUpdateContext();
                context.IgnoreOnMergeUpdateExpressionValue = value;
                IgnoreOnMergeUpdateExpressionValue = context.IgnoreOnMergeUpdateExpressionValue;
                // The callback is bound to this assignment's own context, so its value is fixed at
                // the moment of assignment.
                Callbacks.Add(new Action<BulkOperation>(context.Apply));
            }
        }

        /// <summary>Gets or sets the ignore on synchronize insert expression.</summary>
        /// <value>The ignore on synchronize insert expression.</value>
        public Expression<Func<object, object>> IgnoreOnSynchronizeInsertExpression
        {
            // Cast on read like the other Func-typed properties.
            get { return (Expression<Func<object, object>>)IgnoreOnSynchronizeInsertExpressionValue; }
            set
            {
                var context = new IgnoreOnSynchronizeInsertContext();
                context.IgnoreOnSynchronizeInsertExpressionValue = value;
                IgnoreOnSynchronizeInsertExpressionValue = context.IgnoreOnSynchronizeInsertExpressionValue;
                // Queued as another Action<BulkOperation>; earlier callbacks for this property
                // remain in place.
                Callbacks.Add(new Action<BulkOperation>(context.Apply));
            }
        }

        /// <summary>Gets or sets the ignore on synchronize update expression.</summary>
        /// <value>The ignore on synchronize update expression.</value>
        public Expression<Func<object, object>> IgnoreOnSynchronizeUpdateExpression
        {
            // The getter does not reflect what any operation currently holds, only what was stored
            // on the options.
            get { return (Expression<Func<object, object>>)IgnoreOnSynchronizeUpdateExpressionValue; }
            set
            {
                var context = new IgnoreOnSynchronizeUpdateContext();
                context.IgnoreOnSynchronizeUpdateExpressionValue = value;
                IgnoreOnSynchronizeUpdateExpressionValue = context.IgnoreOnSynchronizeUpdateExpressionValue;
                // The callback writes IgnoreOnSynchronizeUpdateExpressionValue on the operation
                // when run.
                Callbacks.Add(new Action<BulkOperation>(context.Apply));
            }
        }

        /// <summary>Gets or sets the merge matched and condition expression.</summary>
        /// <value>The merge matched and condition expression.</value>
        public Expression<Func<object, object>> MergeMatchedAndConditionExpression
        {
            // Last of the Func-typed properties; it reads and casts its backing member the same
            // way.
            get { return (Expression<Func<object, object>>)MergeMatchedAndConditionExpressionValue; }
            set
            {
                var context = new MergeMatchedAndConditionContext();
                context.MergeMatchedAndConditionExpressionValue = value;
                MergeMatchedAndConditionExpressionValue = context.MergeMatchedAndConditionExpressionValue;
                // The queued Apply sets MergeMatchedAndConditionExpressionValue on the operation,
                // overwriting any condition it had.
                Callbacks.Add(new Action<BulkOperation>(context.Apply));
            }
        }

        // Each capture class below holds one option value and copies it onto the BulkOperation
        // when the callback it was added as runs.
        private sealed class LambdaColumnStagingTableFormulaExpressionSetter
        {
            /// <summary>
            /// Public field so the outer setter can assign it directly; it holds the captured
            /// formula expression, possibly null.
            /// </summary>
            public LambdaExpression LambdaColumnStagingTableFormulaExpressionValue;

            /// <summary>
            /// Matches Action&lt;BulkOperation&gt;, so the setter can add it to Callbacks as a
            /// delegate bound to this instance.
            /// </summary>
            internal void Apply(BulkOperation operation)
            {
                // Assigns through the operation's property of the same name as the options
                // property.
                operation.LambdaColumnStagingTableFormulaExpression = LambdaColumnStagingTableFormulaExpressionValue;
            }
        }

        private sealed class LambdaOnSynchronizeUpdateInputExpressionSetter
        {
            /// <summary>
            /// One instance exists per assignment of the options property, so this field is written
            /// once, before the callback is queued.
            /// </summary>
            public LambdaExpression LambdaOnSynchronizeUpdateInputExpressionValue;

            internal void Apply(BulkOperation operation)
            {
                // Writes null onto the operation if null was assigned to the options property.
                operation.LambdaOnSynchronizeUpdateInputExpression = LambdaOnSynchronizeUpdateInputExpressionValue;
            }
        }

        private sealed class LambdaOnSynchronizeInsertInputExpressionSetter
        {
            /// <summary>
            /// Holds the expression captured when LambdaOnSynchronizeInsertInputExpression was
            /// assigned.
            /// </summary>
            public LambdaExpression LambdaOnSynchronizeInsertInputExpressionValue;

            internal void Apply(BulkOperation operation)
            {
                // Assigns through the operation's LambdaOnSynchronizeInsertInputExpression member.
                operation.LambdaOnSynchronizeInsertInputExpression = LambdaOnSynchronizeInsertInputExpressionValue;
            }
        }

        private sealed class ColumnInputContext
        {
            /// <summary>
            /// Typed as Expression&lt;Func&lt;object, object&gt;&gt;, matching the options
            /// property, so no cast is needed when applying it.
            /// </summary>
            public Expression<Func<object, object>> ColumnInputExpressionValue;

            internal void Apply(BulkOperation operation)
            {
                // Assigns the operation's ColumnInputExpression member rather than a member ending
                // in Value.
                operation.ColumnInputExpression = ColumnInputExpressionValue;
            }
        }

        private sealed class ColumnInputOutputContext
        {
            public Expression<Func<object, object>> ColumnInputOutputExpressionValue;

            internal void Apply(BulkOperation operation)
            {
                // Assigns the operation's ColumnInputOutputExpression member.
                operation.ColumnInputOutputExpression = ColumnInputOutputExpressionValue;
            }
        }

        private sealed class ColumnOutputContext
        {
            public Expression<Func<object, object>> ColumnOutputExpressionValue;

            internal void Apply(BulkOperation operation)
            {
                // From this context onward, Apply writes the operation's member ending in Value
                // directly.
                operation.ColumnOutputExpressionValue = ColumnOutputExpressionValue;
            }
        }

        private sealed class ColumnAddOrUpdateInputContext
        {
            public Expression<Func<object, object>> ColumnAddOrUpdateInputExpressionValue;

            internal void Apply(BulkOperation operation)
            {
                // Overwrites the operation's ColumnAddOrUpdateInputExpressionValue with the
                // captured value.
                operation.ColumnAddOrUpdateInputExpressionValue = ColumnAddOrUpdateInputExpressionValue;
            }
        }

        private sealed class ColumnAddOrUpdateInputOutputContext
        {
            public Expression<Func<object, object>> ColumnAddOrUpdateInputOutputExpressionValue;

            internal void Apply(BulkOperation operation)
            {
                // Overwrites the operation's ColumnAddOrUpdateInputOutputExpressionValue.
                operation.ColumnAddOrUpdateInputOutputExpressionValue = ColumnAddOrUpdateInputOutputExpressionValue;
            }
        }

        private sealed class ColumnAddOrUpdateOutputContext
        {
            public Expression<Func<object, object>> ColumnAddOrUpdateOutputExpressionValue;

            internal void Apply(BulkOperation operation)
            {
                // Overwrites the operation's ColumnAddOrUpdateOutputExpressionValue.
                operation.ColumnAddOrUpdateOutputExpressionValue = ColumnAddOrUpdateOutputExpressionValue;
            }
        }

        private sealed class QueryFilterPrimaryKeyContext
        {
            public Expression<Func<object, object>> QueryFilterPrimaryKeyExpressionValue;

            internal void Apply(BulkOperation operation)
            {
                // Writes the captured primary key filter expression onto the operation.
                operation.QueryFilterPrimaryKeyExpressionValue = QueryFilterPrimaryKeyExpressionValue;
            }
        }

        private sealed class ColumnPrimaryKeyContext
        {
            public Expression<Func<object, object>> ColumnPrimaryKeyExpressionValue;

            internal void Apply(BulkOperation operation)
            {
                // Writes the captured primary key column expression onto the operation.
                operation.ColumnPrimaryKeyExpressionValue = ColumnPrimaryKeyExpressionValue;
            }
        }

        private sealed class ColumnSynchronizeDeleteKeySubsetContext
        {
            public Expression<Func<object, object>> ColumnSynchronizeDeleteKeySubsetExpressionValue;

            internal void Apply(BulkOperation operation)
            {
                // Writes the captured synchronize delete key subset expression onto the operation.
                operation.ColumnSynchronizeDeleteKeySubsetExpressionValue = ColumnSynchronizeDeleteKeySubsetExpressionValue;
            }
        }

        private sealed class IgnoreColumnOutputContext
        {
            public Expression<Func<object, object>> IgnoreColumnOutputExpressionValue;

            internal void Apply(BulkOperation operation)
            {
                // Writes the captured output-ignore expression onto the operation.
                operation.IgnoreColumnOutputExpressionValue = IgnoreColumnOutputExpressionValue;
            }
        }

        private sealed class IgnoreOnInsertContext
        {
            public Expression<Func<object, object>> IgnoreOnInsertExpressionValue;

            internal void Apply(BulkOperation operation)
            {
                // Writes the captured ignore-on-insert expression onto the operation.
                operation.IgnoreOnInsertExpressionValue = IgnoreOnInsertExpressionValue;
            }
        }

        private sealed class IgnoreOnUpdateContext
        {
            public Expression<Func<object, object>> IgnoreOnUpdateExpressionValue;

            internal void Apply(BulkOperation operation)
            {
                // Writes the captured ignore-on-update expression onto the operation.
                operation.IgnoreOnUpdateExpressionValue = IgnoreOnUpdateExpressionValue;
            }
        }

        private sealed class IgnoreOnMergeInsertContext
        {
            public Expression<Func<object, object>> IgnoreOnMergeInsertExpressionValue;

            internal void Apply(BulkOperation operation)
            {
                // Writes the captured merge-insert ignore expression onto the operation.
                operation.IgnoreOnMergeInsertExpressionValue = IgnoreOnMergeInsertExpressionValue;
            }
        }

        private sealed class IgnoreOnMergeUpdateContext
        {
            public Expression<Func<object, object>> IgnoreOnMergeUpdateExpressionValue;

            internal void Apply(BulkOperation operation)
            {
                // Writes the captured merge-update ignore expression onto the operation.
                operation.IgnoreOnMergeUpdateExpressionValue = IgnoreOnMergeUpdateExpressionValue;
            }
        }

        private sealed class IgnoreOnSynchronizeInsertContext
        {
            public Expression<Func<object, object>> IgnoreOnSynchronizeInsertExpressionValue;

            internal void Apply(BulkOperation operation)
            {
                // Writes the captured synchronize-insert ignore expression onto the operation.
                operation.IgnoreOnSynchronizeInsertExpressionValue = IgnoreOnSynchronizeInsertExpressionValue;
            }
        }

        private sealed class IgnoreOnSynchronizeUpdateContext
        {
            public Expression<Func<object, object>> IgnoreOnSynchronizeUpdateExpressionValue;

            internal void Apply(BulkOperation operation)
            {
                // Writes the captured synchronize-update ignore expression onto the operation.
                operation.IgnoreOnSynchronizeUpdateExpressionValue = IgnoreOnSynchronizeUpdateExpressionValue;
            }
        }

        private sealed class MergeMatchedAndConditionContext
        {
            public Expression<Func<object, object>> MergeMatchedAndConditionExpressionValue;

            internal void Apply(BulkOperation operation)
            {
                // Writes the captured merge matched condition onto the operation, null included.
                operation.MergeMatchedAndConditionExpressionValue = MergeMatchedAndConditionExpressionValue;
            }
        }
    }
}
