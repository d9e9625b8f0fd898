/*
 * Runs a synchronous action-set factory on the thread pool and awaits it, with one runner for each
 * of three result shapes. Each runner creates a ConnectionScope only when the connection is closed
 * and disposes it once the factory finishes. Before running, each runner wraps the bulk options
 * builder through BulkOptionsHelper.ForSingleItem, at most once per action set. SpanCasts
 * reinterprets a reference as a span, or as an element of another type.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Threading.Tasks;
using SelnoRen.Plus;

#pragma warning disable 1591

internal static class AsyncActionSetRunner
{
    internal static async Task<DapperPlusActionSetForAsync<T>> RunActionSetAsync<T>(Func<DapperPlusActionSetForAsync<T>> actionSetFactory, BaseDapperPlusActionSet actionSet)
    {
        // Read before the builder can be replaced, so ForSingleItem receives the builder as it
        // stood before this call.
        var builder = actionSet.BulkOptionsBuilder;

        // A null connection throws before any scope is created or any wrapping is done.
        if (actionSet.Connection == null) throw new Exception("Oops! The connection cannot be null. This situation should never happen, please report this to our support team: support@vendor.example");
        // An already open connection is left alone and scope stays null, so the finally block does
        // nothing.
        var scope = actionSet.Connection.State == ConnectionState.Closed ? new ConnectionScope(actionSet.Connection) : null;

        try
        {
            // The flag stops a later run on the same action set from wrapping the already wrapped
            // builder again.
            if (!actionSet.IsBulkOptionsBuilderWrapped)
            {
                actionSet.BulkOptionsBuilder = BulkOptionsHelper.ForSingleItem(builder);

                actionSet.IsBulkOptionsBuilderWrapped = true;
            }

            // The scope is disposed only after the factory's task completes, including when it
            // throws.
            return await Task.Run(actionSetFactory).ConfigureAwait(false);
        }
        finally
        {
            ((IDisposable)scope)?.Dispose();
        }
    }

    /// <summary>
    /// Same steps as RunActionSetAsync, for a factory returning an enumerable interface result.
    /// </summary>
    internal static async Task<IDapperPlusActionSetForAsync<IEnumerable<T>>> RunEnumerableActionSetAsync<T>(Func<IDapperPlusActionSetForAsync<IEnumerable<T>>> actionSetFactory, BaseDapperPlusActionSet actionSet)
    {
        var builder = actionSet.BulkOptionsBuilder;

        if (actionSet.Connection == null) throw new Exception("Oops! The connection cannot be null. This situation should never happen, please report this to our support team: support@vendor.example");
        var scope = actionSet.Connection.State == ConnectionState.Closed ? new ConnectionScope(actionSet.Connection) : null;

        try
        {
            if (!actionSet.IsBulkOptionsBuilderWrapped)
            {
                actionSet.BulkOptionsBuilder = BulkOptionsHelper.ForSingleItem(builder);

                actionSet.IsBulkOptionsBuilderWrapped = true;
            }

            return await Task.Run(actionSetFactory).ConfigureAwait(false);
        }
        finally
        {
            ((IDisposable)scope)?.Dispose();
        }
    }

    /// <summary>
    /// Same steps as RunActionSetAsync, for a factory returning an interface result.
    /// </summary>
    internal static async Task<IDapperPlusActionSetForAsync<T>> RunInterfaceActionSetAsync<T>(Func<IDapperPlusActionSetForAsync<T>> actionSetFactory, BaseDapperPlusActionSet actionSet)
    {
        var builder = actionSet.BulkOptionsBuilder;

        if (actionSet.Connection == null) throw new Exception("Oops! The connection cannot be null. This situation should never happen, please report this to our support team: support@vendor.example");
        var scope = actionSet.Connection.State == ConnectionState.Closed ? new ConnectionScope(actionSet.Connection) : null;

        try
        {
            if (!actionSet.IsBulkOptionsBuilderWrapped)
            {
                actionSet.BulkOptionsBuilder = BulkOptionsHelper.ForSingleItem(builder);

                actionSet.IsBulkOptionsBuilderWrapped = true;
            }

            return await Task.Run(actionSetFactory).ConfigureAwait(false);
        }
        finally
        {
            ((IDisposable)scope)?.Dispose();
        }
    }
}

internal sealed class SpanCasts
{
    /// <summary>
    /// Views length T1 elements starting at the address of value, with no bounds check; the memory
    /// there must really hold that many T1 values.
    /// </summary>
    internal static ReadOnlySpan<T1> ReadOnlySpanFromRef<T0, T1>(in T0 value, int length)
    {
        return System.Runtime.InteropServices.MemoryMarshal.CreateReadOnlySpan(
            in System.Runtime.CompilerServices.Unsafe.As<T0, T1>(ref System.Runtime.CompilerServices.Unsafe.AsRef(in value)), length);
    }

    /// <summary>
    /// Offset counts in T1 units, not bytes: with T1 as int, offset 2 is 8 bytes past value. There
    /// is no bounds check.
    /// </summary>
    internal static ref T1 RefElementAt<T0, T1>(ref T0 value, int offset)
    {
        return ref System.Runtime.CompilerServices.Unsafe.Add(ref System.Runtime.CompilerServices.Unsafe.As<T0, T1>(ref value), offset);
    }
}

#pragma warning restore 1591
