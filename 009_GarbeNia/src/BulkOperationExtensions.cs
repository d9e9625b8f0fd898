/*
 * Wraps an optional bulk-operation configuration delegate in a new delegate that runs the caller's
 * delegate first, if there is one, and then sets extra options on the operation. Each wrapper
 * takes and returns the same delegate type, so wrappers can be chained. The options written last
 * override anything the caller's delegate set. The snapshot wrappers read the ambient
 * System.Transactions transaction when the wrapper is built, not when the operation runs. The
 * cancellation wrappers return the delegate untouched for a default token.
 */
using System;
using System.Collections.Concurrent;
using System.Data.Common;
using System.Data.Entity;
using System.Data.SqlClient;
using System.Linq.Expressions;
using System.Threading;
using GarbeNia;
using Z.EntityFramework.Extensions;

internal static class BulkOperationExtensions
{
    /// <summary>
    /// Never returns null: a null input yields a delegate that only sets IsSqlServer. The flag is
    /// assigned after the caller's delegate runs, so a caller that sets it to false is overridden.
    /// </summary>
    internal static Action<BulkOperation<TEntity>> WithCompletionMark<TEntity>(
        this Action<BulkOperation<TEntity>> @this)
        where TEntity : class
    {
        return (o) =>
                   {
                       if (@this != null)
                           @this(o);

                       o.IsSqlServer = true;
                   };
    }

    /// <summary>
    /// Same wrapping as WithCompletionMark, applied to the non-generic BulkOperation.
    /// </summary>
    internal static Action<BulkOperation> WithCompletionMark2(this Action<BulkOperation> @this)
    {
        return (o) =>
                   {
                       if (@this != null)
                           @this(o);

                       o.IsSqlServer = true;
                   };
    }

    internal static Action<BulkOperation<TEntity>> WithSnapshotCapture<TEntity>(this Action<BulkOperation<TEntity>> @this)
        where TEntity : class
    {
        bool isExternalTransaction = false;
        bool isSnapshot = false;
        // Transaction.Current is read only once, here. For example, a wrapper built inside a
        // TransactionScope with Snapshot isolation sets IsDeferred2 and KeepSourceOrder to true,
        // even when the wrapper is invoked after the scope has ended.
        if (System.Transactions.Transaction.Current != null)
        {
            isExternalTransaction = true;
            isSnapshot = System.Transactions.Transaction.Current.IsolationLevel == System.Transactions.IsolationLevel.Snapshot;
        }

        // With no ambient transaction the input is returned as is, and it may be null, so callers
        // must still handle a null delegate.
        return isExternalTransaction ? (o) =>
                   {
                       if (@this != null)
                           @this(o);

                       o.IsDeferred2 = isExternalTransaction;
                       o.KeepSourceOrder = isSnapshot;
                   } : @this;
    }

    internal static Action<BulkOperation> WithSnapshotCapture2(this Action<BulkOperation> @this)
    {
        bool isExternalTransaction = false;
        bool isSnapshot = false;
        if (System.Transactions.Transaction.Current != null)
        {
            isExternalTransaction = true;
            isSnapshot = System.Transactions.Transaction.Current.IsolationLevel == System.Transactions.IsolationLevel.Snapshot;
        }

        return isExternalTransaction ? (o) =>
                   {
                       if (@this != null)
                           @this(o);

                       o.IsDeferred2 = isExternalTransaction;
                       o.KeepSourceOrder = isSnapshot;
                   } : @this;
    }

    public static Action<BulkOperation> WithCancellation(this Action<BulkOperation> @this, System.Threading.CancellationToken cancellationToken)
    {
        Action<BulkOperation> value = @this;
        // A default token, which equals CancellationToken.None, returns @this unchanged and
        // possibly null. Otherwise the token is set after the caller's delegate runs, replacing
        // any token that delegate assigned.
        if (cancellationToken != default(System.Threading.CancellationToken))
        {
            if (@this != null)
            {
                value = (o) =>
                {
                    @this(o);
                    o.OperationCancellation = cancellationToken;
                };
            }
            else
            {
                value = (o) =>
                {
                    o.OperationCancellation = cancellationToken;
                };
            }
        }

        return value;
    }

    public static Action<EntityBulkOperation<TEntity>> WithCancellation2<TEntity>(this Action<EntityBulkOperation<TEntity>> @this, System.Threading.CancellationToken cancellationToken) where TEntity : class
    {
        Action<EntityBulkOperation<TEntity>> value = @this;
        if (cancellationToken != default(System.Threading.CancellationToken))
        {
            if (@this != null)
            {
                value = (o) =>
                {
                    @this(o);
                    o.OperationCancellation = cancellationToken;
                };
            }
            else
            {
                value = (o) =>
                {
                    o.OperationCancellation = cancellationToken;
                };
            }
        }

        return value;
    }
}
