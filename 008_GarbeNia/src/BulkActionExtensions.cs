/*
 * Wraps bulk-operation configuration delegates so extra settings are applied after the caller's
 * own configuration runs. Each helper takes an Action, which may be null, and returns either that
 * same Action or a delegate that invokes it and then sets a planning flag, merge-output options
 * from the ambient System.Transactions transaction, or a cancellation token. Because each wrapper
 * writes its setting last, that setting wins over any value the wrapped action assigned.
 */
using System;
using System.Data.Entity;
using System.Data.SqlClient;
using System.Data.Common;
using System.Threading;
using System.Transactions;
using GarbeNia;
using Z.EntityFramework.Extensions;

internal static class BulkActionExtensions
{
    /// <summary>
    /// IsPlanned is set after the wrapped action, so a caller's own value is overwritten with true.
    /// A null input yields a delegate that only sets the flag.
    /// </summary>
    internal static Action<BulkOperation<T>> MarkCompleted<T>(this Action<BulkOperation<T>> @this)
        where T : class
    {
        return delegate(BulkOperation<T> entityBulkOperation)
        {
            if (@this != null)
                @this(entityBulkOperation);

            entityBulkOperation.IsPlanned = true;
        };
    }

    internal static Action<BulkOperation> MarkCompleted2(this Action<BulkOperation> @this)
    {
        return delegate(BulkOperation sqlBulkOperation)
        {
            if (@this != null)
                @this(sqlBulkOperation);

            sqlBulkOperation.IsPlanned = true;
        };
    }

    internal static Action<BulkOperation<T>> WithSnapshotIsolation<T>(this Action<BulkOperation<T>> @this)
        where T : class
    {
        // Transaction.Current is read once, when the wrapper is built, not when the returned
        // delegate runs, so a scope opened or closed afterwards is not seen.
        var hasTransactionScope = false;
        var hasSnapshotTransactionScope = false;

        if (Transaction.Current != null)
        {
            hasTransactionScope = true;
            hasSnapshotTransactionScope =
                Transaction.Current.IsolationLevel == IsolationLevel.Snapshot;
        }

        // Without an ambient transaction the input comes back unchanged, possibly null. Inside
        // one, merge output is always on, and HasOutputMapping is true only under Snapshot; a
        // Serializable scope gives UseMergeOutput true and HasOutputMapping false.
        return hasTransactionScope
            ? delegate(BulkOperation<T> entityBulkOperation)
            {
                if (@this != null)
                    @this(entityBulkOperation);

                entityBulkOperation.UseMergeOutput = true;

                entityBulkOperation.HasOutputMapping =
                    hasSnapshotTransactionScope;
            }
            : @this;
    }

    /// <summary>
    /// Same build-time capture and rules as WithSnapshotIsolation, for the non-generic
    /// BulkOperation.
    /// </summary>
    internal static Action<BulkOperation> WithSnapshotIsolation2(this Action<BulkOperation> @this)
    {
        var hasTransactionScope = false;
        var hasSnapshotTransactionScope = false;

        if (Transaction.Current != null)
        {
            hasTransactionScope = true;
            hasSnapshotTransactionScope =
                Transaction.Current.IsolationLevel == IsolationLevel.Snapshot;
        }

        return hasTransactionScope
            ? delegate(BulkOperation sqlBulkOperation)
            {
                if (@this != null)
                    @this(sqlBulkOperation);

                sqlBulkOperation.UseMergeOutput = true;

                sqlBulkOperation.HasOutputMapping =
                    hasSnapshotTransactionScope;
            }
            : @this;
    }

    /// <summary>
    /// A cancellation token that can be used to cancel the task
    /// </summary>
    public static Action<BulkOperation> WithCancellation(this Action<BulkOperation> @this,
        CancellationToken token)
    {
        Action<BulkOperation> action = @this;


        // A token equal to default, such as CancellationToken.None, leaves the input untouched, so
        // null stays null. Any other token is assigned after the wrapped action, replacing any
        // token that action set.
        if (token != default(CancellationToken))
        {
            action = (@this != null)
                ? delegate(BulkOperation sqlBulkOperation)
                {
                    @this(sqlBulkOperation);
                    sqlBulkOperation.OperationCancellationToken = token;
                }
                : (Action<BulkOperation>) delegate(BulkOperation sqlBulkOperation)
                {
                    sqlBulkOperation.OperationCancellationToken =
                        token;
                };
        }

        return action;
    }

    /// <summary>
    /// A cancellation token that can be used to cancel the task
    /// </summary>
    public static Action<EntityBulkOperation<T>> WithCancellation2<T>(
        this Action<EntityBulkOperation<T>> @this, CancellationToken token)
        where T : class
    {
        Action<EntityBulkOperation<T>> action = @this;

        if (token != default(CancellationToken))
        {
            // The null branch still yields a delegate, so a caller with no configuration of its
            // own gets one that only sets the token.
            action = (@this != null)
                ? delegate(EntityBulkOperation<T> entityBulkOperation)
                {
                    @this(entityBulkOperation);
                    entityBulkOperation.OperationCancellationToken = token;
                }
                : (Action<EntityBulkOperation<T>>) delegate(EntityBulkOperation<T> entityBulkOperation)
                {
                    entityBulkOperation.OperationCancellationToken =
                        token;
                };
        }

        return action;
    }
}
