/*
 * Exposes expression-valued options for bulk operations. Each option is a property over its own
 * backing member. A setter keeps the value locally so the getter can read it back, and it also
 * appends a deferred assignment to the shared BulkOperationActions list. An operation receives
 * nothing until those recorded actions are run against it. A value set after the actions have been
 * run reaches an operation only if they are run again.
 */
using System;
using System.Data.Common;
using System.Linq.Expressions;

namespace GarbeNia;

public partial class BulkOperationOptions : IDisposable
{
    #region General

    /// <summary>
    /// Each setter below follows one pattern: store the value in a backing member, then append a
    /// closure to BulkOperationActions that copies the same value onto an operation. Setting a property
    /// twice appends two closures; when they are replayed in order, the last assignment wins.
    /// </summary>
    public Expression<Func<object, object>> ColumnPrimaryKeyExpression
    {
        // The getter reads the backing member, not an operation, so it reports the most recent set
        // even when no recorded action has run yet; a null backing value casts to null.
        get => (Expression<Func<object, object>>)PrimaryKeyColumnLambda;
        set
        {
            PrimaryKeyColumnLambda = value;
            // The lambda captures this call's own value parameter, so each appended action keeps
            // the value it was given: setting X then Y leaves two actions, and running both in
            // order assigns X, then Y, ending with Y on the operation.
            BulkOperationActions.Add((operation) =>
            {
                // The assignment is unconditional, so setting the property to null appends an
                // action that writes null, which replaces any earlier value on the operation once
                // the actions run in order.
                operation.LambdaPrimaryKeyExpression = value;
            });
        }
    }

    /// <summary>
    /// Each property pairs one backing member with one operation member, and its action writes only
    /// that member, so setting one option never alters what another option recorded.
    /// </summary>
    public Expression<Func<object, object>> ColumnSynchronizeDeleteKeySubsetExpression
    {
        get => (Expression<Func<object, object>>)SynchronizeDeleteKeySubsetLambda;
        set
        {
            SynchronizeDeleteKeySubsetLambda = value;
            BulkOperationActions.Add((operation) =>
            {
                operation.LambdaSynchronizeDeleteKeySubsetExpression
                    = value;
            });
        }
    }

    /// <summary>
    /// The list only grows: setting the same property inside a loop adds one action per iteration,
    /// even when the value is unchanged, and every one of them runs.
    /// </summary>
    public Expression<Func<object, object>> IgnoreColumnOutputExpression
    {
        get => (Expression<Func<object, object>>)IgnoreColumnOutputLambda;
        set
        {
            IgnoreColumnOutputLambda = value;
            BulkOperationActions.Add((operation) =>
            {
                operation.LambdaIgnoreColumnOutputExpression = value;
            });
        }
    }

    /// <summary>
    /// Getter and operation can diverge: after a set, the getter already returns the new value,
    /// while an operation configured by an earlier run of the actions still holds the old one.
    /// </summary>
    public Expression<Func<object, object>> IgnoreOnInsertExpression
    {
        get => (Expression<Func<object, object>>)IgnoreOnInsertLambda;
        set
        {
            IgnoreOnInsertLambda = value;
            BulkOperationActions.Add((operation) =>
            {
                operation.LambdaIgnoreOnInsertExpression = value;
            });
        }
    }

    /// <summary>
    /// Same record-and-defer scheme; renaming the operation member means changing only the lambda
    /// body, while the getter and backing member stay untouched.
    /// </summary>
    public Expression<Func<object, object>> IgnoreOnUpdateExpression
    {
        get => (Expression<Func<object, object>>)IgnoreOnUpdateLambda;
        set
        {
            IgnoreOnUpdateLambda = value;
            BulkOperationActions.Add((operation) =>
            {
                operation.LambdaIgnoreOnUpdateExpression = value;
            });
        }
    }

    public Expression<Func<object, object>> IgnoreOnMergeInsertExpression
    {
        get => (Expression<Func<object, object>>)IgnoreOnMergeInsertLambda;
        set
        {
            IgnoreOnMergeInsertLambda = value;
            BulkOperationActions.Add((operation) =>
            {
                operation.LambdaIgnoreOnMergeInsertExpression = value;
            });
        }
    }

    /// <summary>
    /// The MergeInsert, MergeUpdate, SynchronizeInsert and SynchronizeUpdate variants are
    /// independent properties with separate backing members, so setting IgnoreOnInsertExpression
    /// does not fill any of them.
    /// </summary>
    public Expression<Func<object, object>> IgnoreOnMergeUpdateExpression
    {
        get => (Expression<Func<object, object>>)IgnoreOnMergeUpdateLambda;
        set
        {
            IgnoreOnMergeUpdateLambda = value;
            BulkOperationActions.Add((operation) =>
            {
                operation.LambdaIgnoreOnMergeUpdateExpression = value;
            });
        }
    }

    public Expression<Func<object, object>> IgnoreOnSynchronizeInsertExpression
    {
        get => (Expression<Func<object, object>>)IgnoreOnSynchronizeInsertLambda;
        set
        {
            IgnoreOnSynchronizeInsertLambda = value;
            BulkOperationActions.Add((operation) =>
            {
                operation.LambdaIgnoreOnSynchronizeInsertExpression = value;
            });
        }
    }

    public Expression<Func<object, object>> IgnoreOnSynchronizeUpdateExpression
    {
        get => (Expression<Func<object, object>>)IgnoreOnSynchronizeUpdateLambda;
        set
        {
            IgnoreOnSynchronizeUpdateLambda = value;
            BulkOperationActions.Add((operation) =>
            {
                operation.LambdaIgnoreOnSynchronizeUpdateExpression = value;
            });
        }
    }
    #endregion

    #region Merge

    /// <summary>
    /// The getters' casts hold for values stored here, because these setters only ever store
    /// Expression&lt;Func&lt;object, object&gt;&gt; values or null.
    /// </summary>
    public Expression<Func<object, object>> MergeMatchedAndConditionExpression
    {
        get => (Expression<Func<object, object>>)MergeMatchedAndConditionLambda;
        set
        {
            MergeMatchedAndConditionLambda = value;
            BulkOperationActions.Add((operation) =>
            {
                operation.LambdaMergeMatchedAndConditionExpression = value;
            });
        }
    }

    public Expression<Func<object, object>> MergeMatchedAndOneNotConditionExpression
    {
        get => (Expression<Func<object, object>>)MergeMatchedAndOneNotConditionLambda;
        set
        {
            MergeMatchedAndOneNotConditionLambda = value;
            BulkOperationActions.Add((operation) =>
            {
                operation.LambdaMergeMatchedAndOneNotConditionExpression = value;
            });
        }
    }

    /// <summary>
    /// The Update pair below mirrors the Merge pair above but writes different operation members,
    /// so setting one pair leaves the other unset.
    /// </summary>
    public Expression<Func<object, object>> UpdateMatchedAndConditionExpression
    {
        get => (Expression<Func<object, object>>)UpdateMatchedAndConditionLambda;
        set
        {
            UpdateMatchedAndConditionLambda = value;
            BulkOperationActions.Add((operation) =>
            {
                operation.LambdaUpdateMatchedAndConditionExpression = value;
            });
        }
    }

    public Expression<Func<object, object>> UpdateMatchedAndOneNotConditionExpression
    {
        get => (Expression<Func<object, object>>)UpdateMatchedAndOneNotConditionLambda;
        set
        {
            UpdateMatchedAndOneNotConditionLambda = value;
            BulkOperationActions.Add((operation) =>
            {
                operation.LambdaUpdateMatchedAndOneNotConditionExpression = value;
            });
        }
    }

    /// <summary>
    /// Like its neighbours, this setter stores first and appends second; both steps are needed,
    /// because the getter never consults the action list and the operation never consults the
    /// backing member.
    /// </summary>
    public Expression<Func<object, object>> DeleteMatchedAndConditionExpression
    {
        get => (Expression<Func<object, object>>)DeleteMatchedAndConditionLambda;
        set
        {
            DeleteMatchedAndConditionLambda = value;
            BulkOperationActions.Add((operation) =>
            {
                operation.LambdaDeleteMatchedAndConditionExpression = value;
            });
        }
    }

    public Expression<Func<object, object>> DeleteMatchedAndOneNotConditionExpression
    {
        get => (Expression<Func<object, object>>)DeleteMatchedAndOneNotConditionLambda;
        set
        {
            DeleteMatchedAndOneNotConditionLambda = value;
            BulkOperationActions.Add((operation) =>
            {
                operation.LambdaDeleteMatchedAndOneNotConditionExpression = value;
            });
        }
    }

    #endregion

    #region Synchronize

    /// <summary>
    /// Here the backing members are named without the Lambda suffix, while the operation members
    /// still carry the Lambda prefix; any rename has to keep this getter, backing member and action
    /// target paired.
    /// </summary>
    public Expression<Func<object, object>> SynchronizeMatchedAndConditionExpression
    {
        get => (Expression<Func<object, object>>)SynchronizeMatchedAndCondition;
        set
        {
            SynchronizeMatchedAndCondition = value;
            BulkOperationActions.Add((operation) =>
            {
                operation.LambdaSynchronizeMatchedAndConditionExpression = value;
            });
        }
    }

    /// <summary>
    /// Reading this property back returns only the last value set, even though BulkOperationActions
    /// may still hold several earlier assignments to the same operation member.
    /// </summary>
    public Expression<Func<object, object>> SynchronizeMatchedAndOneNotConditionExpression
    {
        get => (Expression<Func<object, object>>)SynchronizeMatchedAndOneNotCondition;
        set
        {
            SynchronizeMatchedAndOneNotCondition = value;
            BulkOperationActions.Add((operation) =>
            {
                operation.LambdaSynchronizeMatchedAndOneNotConditionExpression = value;
            });
        }
    }
    #endregion

    #region Merge

    /// <summary>
    /// This second Merge region uses block-bodied accessors and a lambda without parentheses around
    /// its parameter, but it behaves exactly like the expression-bodied properties above.
    /// </summary>
    public Expression<Func<object, object>> IgnoreOnMergeMatchedAndConditionExpression
    {
        get
        {
            return (Expression<Func<object, object>>)IgnoreOnMergeMatchedAndCondition;
        }
        set
        {
            IgnoreOnMergeMatchedAndCondition = value;

            BulkOperationActions.Add(operation =>
            {
                operation.LambdaIgnoreOnMergeMatchedAndConditionExpression = value;
            });
        }
    }

    /// <summary>
    /// Set this and its MatchedAndCondition partner in any order; each writes its own operation
    /// member, so their relative order in the action list does not matter.
    /// </summary>
    public Expression<Func<object, object>> IgnoreOnMergeMatchedAndOneNotConditionExpression
    {
        get
        {
            return (Expression<Func<object, object>>)IgnoreOnMergeMatchedAndOneNotCondition;
        }
        set
        {
            IgnoreOnMergeMatchedAndOneNotCondition = value;

            BulkOperationActions.Add(operation =>
            {
                operation.LambdaIgnoreOnMergeMatchedAndOneNotConditionExpression = value;
            });
        }
    }

    #endregion

    #region Delete

    /// <summary>
    /// The Delete ignore conditions use the same mechanism: nothing reaches an operation until
    /// BulkOperationActions is run against it.
    /// </summary>
    public Expression<Func<object, object>> IgnoreOnDeleteMatchedAndConditionExpression
    {
        get
        {
            return (Expression<Func<object, object>>)IgnoreOnDeleteMatchedAndCondition;
        }
        set
        {
            IgnoreOnDeleteMatchedAndCondition = value;

            BulkOperationActions.Add(operation =>
            {
                operation.LambdaIgnoreOnDeleteMatchedAndConditionExpression = value;
            });
        }
    }

    public Expression<Func<object, object>> IgnoreOnDeleteMatchedAndOneNotConditionExpression
    {
        get
        {
            return (Expression<Func<object, object>>)IgnoreOnDeleteMatchedAndOneNotCondition;
        }
        set
        {
            IgnoreOnDeleteMatchedAndOneNotCondition = value;

            // Each set of any property here appends rather than replaces an entry, so
            // BulkOperationActions grows by one per assignment, not per distinct property.
            BulkOperationActions.Add(operation =>
            {
                operation.LambdaIgnoreOnDeleteMatchedAndOneNotConditionExpression = value;
            });
        }
    }
    #endregion
}
