/*
 * Wraps configuration delegates for Z.EntityFramework.Extensions bulk operations in new delegates
 * that first run the caller's delegate, if there is one, and then set extra options on the
 * operation. Because the extra options are assigned last, they override whatever the caller set
 * for the same properties. Callers can chain the wrappers, since each takes and returns the same
 * delegate type.
 */
using System;
using System.Threading;
using System.Transactions;
using GarbeNia;
using Z.EntityFramework.Extensions;

internal static class BulkOperationExtensions
{
    /// <summary>
    /// The returned delegate is never null, even when self is null, so IsJoin is always set to
    /// true.
    /// </summary>
    internal static Action<BulkOperation<T>> WithCompletion<T>(this Action<BulkOperation<T>> self)
        where T : class
    {
        return x => { if (self != null) self(x); x.IsJoin = true; };
    }

    internal static Action<BulkOperation> WithCompletion2(this Action<BulkOperation> self)
    {
        return x => { if (self != null) self(x); x.IsJoin = true; };
    }

    internal static Action<BulkOperation<T>> WithSnapshotIsolation<T>(this Action<BulkOperation<T>> self)
        where T : class
    {
        bool enable;
        bool disableSnapshotMode;

        // Transaction.Current is read once, when the wrapper is built, not each time the operation
        // runs; a transaction opened later is not seen.
        if (Transaction.Current != null)
        {
            enable = true;
            disableSnapshotMode = Transaction.Current.IsolationLevel == IsolationLevel.Snapshot;
        }
        else
        {
            enable = false;
            disableSnapshotMode = false;
        }

        if (!enable)
        {
            // With no ambient transaction the delegate comes back unchanged, which may be null.
            return self;
        }

        return x =>
        {
            if (self != null) self(x);
            x.IsBatchEnabled = enable;
            // IsOutputEnabled is true only when the ambient isolation level is Snapshot; for
            // example, a Serializable transaction gives false while IsBatchEnabled stays true.
            x.IsOutputEnabled = disableSnapshotMode;
        };
    }

    internal static Action<BulkOperation> WithSnapshotIsolation2(this Action<BulkOperation> self)
    {
        bool enable;
        bool disableSnapshotMode;

        if (Transaction.Current != null)
        {
            enable = true;
            disableSnapshotMode = Transaction.Current.IsolationLevel == IsolationLevel.Snapshot;
        }
        else
        {
            enable = false;
            disableSnapshotMode = false;
        }

        if (!enable)
        {
            return self;
        }

        return x =>
        {
            if (self != null) self(x);
            x.IsBatchEnabled = enable;
            x.IsOutputEnabled = disableSnapshotMode;
        };
    }

    public static Action<BulkOperation> WithCancellation(this Action<BulkOperation> @this, CancellationToken token)
    {
        Action<BulkOperation> x = @this;

        // A default token (CancellationToken.None) leaves the delegate as it is, possibly null.
        if (token != default(CancellationToken))
        {
            if (@this != null)
            {
                x = bulk =>
                {
                    @this(bulk);
                    // The token is assigned after the caller's delegate runs, so it replaces any
                    // token the caller set.
                    bulk.CancellationToken = token;
                };
            }
            else
            {
                x = bulk => { bulk.CancellationToken = token; };
            }
        }
        
        return x;
    }

    public static Action<EntityBulkOperation<T>> WithCancellation2<T>(this Action<EntityBulkOperation<T>> @this, CancellationToken token) where T : class
    {
        Action<EntityBulkOperation<T>> x = @this;

        if (token != default(CancellationToken))
        {
            if (@this != null)
            {
                x = bulk =>
                {
                    @this(bulk);
                    bulk.CancellationToken = token;
                };
            }
            else
            {
                x = bulk => { bulk.CancellationToken = token; };
            }
        }

        return x;
    }
}
