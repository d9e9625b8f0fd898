using System;
using System.Linq.Expressions;
using GarbeNia;

namespace GarbeNia
{
    /// <summary>
    /// Bulk Operation Options is an object that contains all configurations to execute any kind of bulk operation.
    /// </summary>
    public partial class BulkOperationOptions : IDisposable
    {
        /// <summary>
        /// A Lambda expression as a object.
        /// </summary>
        internal LambdaExpression ColumnInputLambda;

        /// <summary>
        /// A Lambda expression as a object.
        /// </summary>
        internal LambdaExpression ColumnInputOutputLambda;




















        /// <summary>
        /// Define the synchronize matched "and" condition. <br />
        /// The lambda expression contains the destination alias (d) and input alias (i).
        /// </summary>
        public LambdaExpression LambdaSynchronizeMatchedAndConditionExpression {
            // SynchronizeMatchedAndConditionLambda is the only storage for this property, so this getter returns
            // the value most recently assigned through the setter below, or null if it was never
            // set.
            get {
                return SynchronizeMatchedAndConditionLambda;
            }
            set {
                // The field is set first so the getter shows the new value right away, whether or
                // not the queued callback has run yet.
                SynchronizeMatchedAndConditionLambda = value;
                // The lambda captures the value passed to this setter, not the field. Later
                // assignments cannot change what this callback copies to the operation.
                Action<BulkOperation> changes =
                    (bulkOperation) => { bulkOperation.LambdaSynchronizeMatchedAndConditionExpression = value; };
                // Each assignment adds one more callback, and none is removed. If the property is
                // set twice, both callbacks stay queued. When they run in the order they were
                // added, the later value wins. Assigning null also queues a callback that sets
                // null on the operation.
                ActionCallbacks.Add(changes);
            }
        }

        /// <summary>
        /// Define the synchronize matched "and one not" condition. <br />
        /// The lambda expression contains the destination alias (d) and input alias (i).
        /// </summary>
        public LambdaExpression LambdaSynchronizeMatchedAndOneNotConditionExpression {
            get {
                // SynchronizeMatchedAndOneNotConditionLambda holds the synchronize matched "and one not" condition. The
                // getter reads only this field.
                return SynchronizeMatchedAndOneNotConditionLambda;
            }
            set {
                // This is stored before the callback is queued, so reading the property back
                // matches the last assignment.
                SynchronizeMatchedAndOneNotConditionLambda = value;
                Action<BulkOperation> changes =
                    (bulkOperation) => { bulkOperation.LambdaSynchronizeMatchedAndOneNotConditionExpression = value; };
                ActionCallbacks.Add(changes);
            }
        }
        /// <summary>
        /// Define the merge matched "and" condition that will ignore the update. <br />
        /// The lambda expression contains the destination alias (d) and input alias (i).
        /// </summary>
        public LambdaExpression LambdaIgnoreOnMergeMatchedAndConditionExpression {
            get {
                // IgnoreOnMergeMatchedAndConditionLambda holds the merge matched "and" ignore condition for this
                // property.
                return IgnoreOnMergeMatchedAndConditionLambda;
            }
            set {
                // The field and the queued callback both take the same value, so the options
                // object and the operation stay in step once the callbacks are applied.
                IgnoreOnMergeMatchedAndConditionLambda = value;
                Action<BulkOperation> changes =
                    (bulkOperation) => { bulkOperation.LambdaIgnoreOnMergeMatchedAndConditionExpression = value; };
                ActionCallbacks.Add(changes);
            }
        }

        /// <summary>
        /// Define the merge matched "and one not" condition that will ignore the update. <br />
        /// The lambda expression contains the destination alias (d) and input alias (i).
        /// </summary>
        public LambdaExpression LambdaIgnoreOnMergeMatchedAndOneNotConditionExpression {
            get {
                // IgnoreOnMergeMatchedAndOneNotConditionLambda is the only storage for this
                // property.
                return IgnoreOnMergeMatchedAndOneNotConditionLambda;
            }
            set {
                // Every set appends another callback, so repeated sets pile up in ActionCallbacks.
                IgnoreOnMergeMatchedAndOneNotConditionLambda = value;
                Action<BulkOperation> changes =
                    (bulkOperation) => { bulkOperation.LambdaIgnoreOnMergeMatchedAndOneNotConditionExpression = value; };
                ActionCallbacks.Add(changes);
            }
        }
        /// <summary>
        /// Define the merge matched "and" condition that will ignore the delete. <br />
        /// The lambda expression contains the destination alias (d) and input alias (i).
        /// </summary>
        public LambdaExpression LambdaIgnoreOnDeleteMatchedAndConditionExpression {
            get {
                // IgnoreOnDeleteMatchedAndConditionLambda holds the delete matched "and" ignore condition for this
                // property.
                return IgnoreOnDeleteMatchedAndConditionLambda;
            }
            set {
                // The field and the callback each keep their own reference to the value passed in
                // here.
                IgnoreOnDeleteMatchedAndConditionLambda = value;
                Action<BulkOperation> changes =
                    (bulkOperation) => { bulkOperation.LambdaIgnoreOnDeleteMatchedAndConditionExpression = value; };
                ActionCallbacks.Add(changes);
            }
        }

        /// <summary>
        /// Define the merge matched "and one not" condition that will ignore the delete.  <br />
        /// The lambda expression contains the destination alias (d) and input alias (i).
        /// </summary>
        public LambdaExpression LambdaIgnoreOnDeleteMatchedAndOneNotConditionExpression {
            get {
                // IgnoreOnDeleteMatchedAndOneNotConditionLambda is the only storage for this property.
                return IgnoreOnDeleteMatchedAndOneNotConditionLambda;
            }
            set {
                // A later assignment replaces this field, but it does not remove callbacks that
                // were queued before it.
                IgnoreOnDeleteMatchedAndOneNotConditionLambda = value;
                Action<BulkOperation> changes =
                    (bulkOperation) => { bulkOperation.LambdaIgnoreOnDeleteMatchedAndOneNotConditionExpression = value; };
                ActionCallbacks.Add(changes);
            }
        }

        /// <summary>
        /// Define the merge matched "and" condition that will ignore the synchronize. <br />
        /// The lambda expression contains the destination alias (d) and input alias (i).
        /// </summary>
        public LambdaExpression LambdaIgnoreOnSynchronizeMatchedAndConditionExpression {
            get {
                // IgnoreOnSynchronizeMatchedAndConditionLambda holds the synchronize matched "and" ignore condition for this
                // property.
                return IgnoreOnSynchronizeMatchedAndConditionLambda;
            }
            set {
                // The field is updated before the callback is queued, in the same order as the
                // other setters.
                IgnoreOnSynchronizeMatchedAndConditionLambda = value;
                Action<BulkOperation> changes =
                    (bulkOperation) => { bulkOperation.LambdaIgnoreOnSynchronizeMatchedAndConditionExpression = value; };
                ActionCallbacks.Add(changes);
            }
        }

        /// <summary>
        /// Define the merge matched "and one not" condition that will ignore the synchronize.  <br />
        /// The lambda expression contains the destination alias (d) and input alias (i).
        /// </summary>
        public LambdaExpression LambdaIgnoreOnSynchronizeMatchedAndOneNotConditionExpression {
            get {
                // IgnoreOnSynchronizeMatchedAndOneNotConditionLambda holds the synchronize matched "and one not" ignore condition
                // for this property.
                return IgnoreOnSynchronizeMatchedAndOneNotConditionLambda;
            }
            set {
                // The callback below carries this same value to the operation.
                IgnoreOnSynchronizeMatchedAndOneNotConditionLambda = value;
                Action<BulkOperation> changes =
                    (bulkOperation) => { bulkOperation.LambdaIgnoreOnSynchronizeMatchedAndOneNotConditionExpression = value; };
                ActionCallbacks.Add(changes);
            }
        }

        /// <summary>
        /// Define a column to be coalesce during a merge update. The lambda expression represents the column.
        /// </summary>
        public LambdaExpression LambdaCoalesceOnMergeUpdateExpression {
            get {
                // MergeUpdateCoalesceExpression is the only storage for this property.
                return MergeUpdateCoalesceExpression;
            }
            set {
                // One callback is queued for each assignment, and they are applied in the order
                // they were assigned.
                MergeUpdateCoalesceExpression = value;
                Action<BulkOperation> changes =
                    (bulkOperation) => { bulkOperation.LambdaCoalesceOnMergeUpdateExpression = value; };
                ActionCallbacks.Add(changes);
            }
        }

        /// <summary>
        /// Define the lambda expression that's represent the destination or left table name used to coalesce during a merge update.
        /// The lambda expression represents the column.
        /// </summary>
        public LambdaExpression LambdaCoalesceDestinationOnMergeUpdateExpression {
            get {
                // MergeUpdateCoalesceDestinationExpression is the only storage for this property.
                return MergeUpdateCoalesceDestinationExpression;
            }
            set {
                // This property is stored separately from LambdaCoalesceOnMergeUpdateExpression,
                // and the two are set independently.
                MergeUpdateCoalesceDestinationExpression = value;
                Action<BulkOperation> changes =
                    (bulkOperation) => { bulkOperation.LambdaCoalesceDestinationOnMergeUpdateExpression = value; };
                ActionCallbacks.Add(changes);
            }
        }

        /// <summary>
        /// Define a column to be coalesce during a sychronize update statement. The lambda expression represents the column.
        /// </summary>
        public LambdaExpression LambdaCoalesceOnSynchronizeUpdateExpression {
            get {
                // CoalesceOnSynchronizeUpdateLambda holds the synchronize update coalesce column for this property.
                return CoalesceOnSynchronizeUpdateLambda;
            }
            set {
                // The value is copied to the operation's
                // LambdaCoalesceOnSynchronizeUpdateExpression when the callback runs.
                CoalesceOnSynchronizeUpdateLambda = value;
                Action<BulkOperation> changes =
                    (bulkOperation) => { bulkOperation.LambdaCoalesceOnSynchronizeUpdateExpression = value; };
                ActionCallbacks.Add(changes);
            }
        }

        /// <summary>
        /// Define the lambda expression that's represent the destination or left table name used to coalesce during a synchronize update.
        /// The lambda expression represents the column.
        /// </summary>
        public LambdaExpression LambdaCoalesceDestinationOnSynchronizeUpdateExpression {
            get {
                // CoalesceDestinationOnSynchronizeUpdateLambda holds the synchronize update coalesce destination for this
                // property.
                return CoalesceDestinationOnSynchronizeUpdateLambda;
            }
            set {
                // A callback is queued even when the assigned value equals the current one.
                CoalesceDestinationOnSynchronizeUpdateLambda = value;
                Action<BulkOperation> changes =
                    (bulkOperation) => { bulkOperation.LambdaCoalesceDestinationOnSynchronizeUpdateExpression = value; };
                ActionCallbacks.Add(changes);
            }
        }

        /// <summary>
        /// Define a column to be coalesce during an update.The lambda expression represents the column.
        /// </summary>
        public LambdaExpression LambdaCoalesceOnUpdateExpression {
            get {
                // CoalesceOnUpdateLambda holds the update coalesce column for this property.
                return CoalesceOnUpdateLambda;
            }
            set {
                // The operation receives this value only when the queued callback runs.
                CoalesceOnUpdateLambda = value;
                Action<BulkOperation> changes =
                    (bulkOperation) => { bulkOperation.LambdaCoalesceOnUpdateExpression = value; };
                ActionCallbacks.Add(changes);
            }
        }

        /// <summary>
        /// Define the lambda expression that's represent the destination or left table name used to coalesce during an update.
        /// The lambda expression represents the column.
        /// </summary>
        public LambdaExpression LambdaCoalesceDestinationOnUpdateExpression {
            get {
                // CoalesceDestinationOnUpdateLambda holds the update coalesce destination for this property.
                return CoalesceDestinationOnUpdateLambda;
            }
            set {
                // Repeated assignments leave earlier callbacks in the list, and the last one
                // applied wins.
                CoalesceDestinationOnUpdateLambda = value;
                Action<BulkOperation> changes =
                    (bulkOperation) => { bulkOperation.LambdaCoalesceDestinationOnUpdateExpression = value; };
                ActionCallbacks.Add(changes);
            }
        }

        /// <summary>
        /// Define the merge update input. It represents the column value that's will used to perform the merge update.
        /// The lambda expression represents the column input.
        /// </summary>
        public LambdaExpression LambdaOnMergeUpdateInputExpression {
            get {
                // MergeUpdateInputExpression is the only storage for this property.
                return MergeUpdateInputExpression;
            }
            set {
                // The callback copies this value to the operation's
                // LambdaOnMergeUpdateInputExpression.
                MergeUpdateInputExpression = value;
                Action<BulkOperation> changes =
                    (bulkOperation) => { bulkOperation.LambdaOnMergeUpdateInputExpression = value; };
                ActionCallbacks.Add(changes);
            }
        }

        /// <summary>
        /// Define the merge insert input. It represents the column value that's will used to perform the merge insert.
        /// The lambda expression represents the column input.
        /// </summary>
        public LambdaExpression LambdaOnMergeInsertInputExpression {
            get {
                // MergeInsertInputExpression is the only storage for this property.
                return MergeInsertInputExpression;
            }
            set {
                // This is set independently of the merge update input above.
                MergeInsertInputExpression = value;
                Action<BulkOperation> changes =
                    (bulkOperation) => { bulkOperation.LambdaOnMergeInsertInputExpression = value; };
                ActionCallbacks.Add(changes);
            }
        }

        /// <summary>
        /// Define the synchronize update input. It represents the column value that's will used to perform the synchronize update.
        /// The lambda expression represents the column input.
        /// </summary>
        public LambdaExpression LambdaOnSynchronizeUpdateInputExpression {
            get {
                // OnSynchronizeUpdateInputLambda holds the synchronize update input for this property.
                return OnSynchronizeUpdateInputLambda;
            }
            set {
                // The callback copies this value to the operation's
                // LambdaOnSynchronizeUpdateInputExpression.
                OnSynchronizeUpdateInputLambda = value;
                Action<BulkOperation> changes =
                    (bulkOperation) => { bulkOperation.LambdaOnSynchronizeUpdateInputExpression = value; };
                ActionCallbacks.Add(changes);
            }
        }

        /// <summary>
        /// Define the synchronize insert input. It represents the column value that's will used to perform the synchronize insert.
        /// The lambda expression represents the column input.
        /// </summary>
        public LambdaExpression LambdaOnSynchronizeInsertInputExpression {
            get {
                // OnSynchronizeInsertInputLambda holds the synchronize insert input for this property.
                return OnSynchronizeInsertInputLambda;
            }
            set {
                // This is stored before the callback is queued, so the getter reflects the
                // assignment immediately.
                OnSynchronizeInsertInputLambda = value;
                Action<BulkOperation> changes =
                    (bulkOperation) => { bulkOperation.LambdaOnSynchronizeInsertInputExpression = value; };
                ActionCallbacks.Add(changes);
            }
        }

        /// <summary>
        /// Define the column input. It represents the column value that's will received.
        /// </summary>
        public Expression<Func<object, object>> ColumnInputExpression {
            get {
                // ColumnInputLambda is typed as LambdaExpression, so this cast works only if the
                // field holds an Expression<Func<object, object>> or null. A null field returns
                // null. Any other lambda type stored in the field throws InvalidCastException
                // here.
                return (Expression<Func<object, object>>)ColumnInputLambda;
            }
            set {
                // Assigning the typed expression to the LambdaExpression field is an implicit
                // upcast, which keeps the cast in the getter valid.
                ColumnInputLambda = value;
                // The operation's property here is LambdaInputExpression, which differs in
                // name from this options property.
                Action<BulkOperation> changes = (bulkOperation) => { bulkOperation.LambdaInputExpression = value; };
                ActionCallbacks.Add(changes);
            }
        }

        /// <summary>
        /// Define the column input / Output. It represents the column value that's will received + changed.
        /// </summary>
        public Expression<Func<object, object>> ColumnInputOutputExpression {
            get {
                // This cast has the same rule as ColumnInputExpression: ColumnInputOutputLambda must
                // hold an Expression<Func<object, object>> or null, or an InvalidCastException is
                // thrown.
                return (Expression<Func<object, object>>)ColumnInputOutputLambda;
            }
            set {
                // Values set through this property always fit the cast in the getter.
                ColumnInputOutputLambda = value;
                // The operation's property here is LambdaInputOutputExpression.
                Action<BulkOperation> changes =
                    (bulkOperation) => { bulkOperation.LambdaInputOutputExpression = value; };
                ActionCallbacks.Add(changes);
            }
        }

        /// <summary>
        /// Define the column staging formula. It represents the column value that's will be used inside the staging table.
        /// The lambda expression represents the column output.
        /// </summary>
        public LambdaExpression LambdaColumnStagingTableFormulaExpression {
            get {
                // ColumnStagingTableFormulaLambda holds the staging table formula for this property.
                return ColumnStagingTableFormulaLambda;
            }
            set {
                // Each assignment queues its own callback, and the last one applied determines the
                // operation's staging formula.
                ColumnStagingTableFormulaLambda = value;
                Action<BulkOperation> changes =
                    (bulkOperation) => { bulkOperation.LambdaColumnStagingTableFormulaExpression = value; };
                ActionCallbacks.Add(changes);
            }
        }
    }
}
