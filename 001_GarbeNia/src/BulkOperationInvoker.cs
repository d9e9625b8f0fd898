/*
 * Runs Z.EntityFramework.Extensions bulk operations when the entity type is known only as a
 * runtime Type. Each *Info property looks up a method on DbContextExtensions or
 * PublicInternalBulkOperationManager by name and parameter types the first time it is read, then
 * keeps it in the matching static field. The Execute and Analyze methods first pass the caller's
 * Action<BulkOperation> through CreateAction, closed over the entity type. They then close the
 * chosen bulk method over the same type and invoke it statically with the context, the source and
 * that converted action. The async variants also pass the cancellation token and return the
 * library's task without awaiting it.
 */
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using GarbeNia;
using Z.EntityFramework.Extensions;

internal class BulkOperationInvoker
{
    /// <summary>
    /// Filled on the first read of CreateActionInfo, with null meaning not looked up yet; each
    /// field below pairs with its *Info property the same way.
    /// </summary>
    internal static MethodInfo CreateActionMethod = null;
    internal static MethodInfo BulkInsertOptimizedMethod = null;
    internal static MethodInfo BulkInsertMethod = null;
    internal static MethodInfo BulkUpdateMethod = null;
    internal static MethodInfo BulkMergeMethod = null;
    internal static MethodInfo BulkDeleteMethod = null;
    internal static MethodInfo BulkSynchronizeMethod = null;

    /// <summary>
    /// Async counterparts, found by a signature that ends with a CancellationToken parameter.
    /// </summary>
    internal static MethodInfo BulkInsertOptimizedAsyncMethod = null;
    internal static MethodInfo BulkInsertAsyncMethod = null;
    internal static MethodInfo BulkUpdateAsyncMethod = null;
    internal static MethodInfo BulkMergeAsyncMethod = null;
    internal static MethodInfo BulkDeleteAsyncMethod = null;
    internal static MethodInfo BulkSynchronizeAsyncMethod = null;

    /// <summary>
    /// Looks up CreateAction by name alone, so that name must be unambiguous on the type: GetMethod
    /// throws AmbiguousMatchException when several public overloads share it.
    /// </summary>
    internal static MethodInfo CreateActionInfo
    {
        get
        {
            // A lookup that finds nothing leaves the field null, so the next read searches again.
            if (CreateActionMethod == null)
            {
                CreateActionMethod = typeof(PublicInternalBulkOperationManager).GetMethod("CreateAction");
            }

            return CreateActionMethod;
        }
    }

    /// <summary>
    /// Matches the three-parameter signature (context, entities, options action). The methods below
    /// close the result over the entity type with MakeGenericMethod on every call, so only the open
    /// method is cached.
    /// </summary>
    internal static MethodInfo BulkInsertOptimizedInfo
    {
        get
        {
            if (BulkInsertOptimizedMethod == null)
            {
                BulkInsertOptimizedMethod = typeof(DbContextExtensions).GetMethod("BulkInsertOptimized", new Type[] { typeof(DbContext), typeof(IEnumerable<object>), typeof(Action<BulkOperation>) });
            }

            return BulkInsertOptimizedMethod;
        }
    }
    /// <summary>
    /// BulkInsert, BulkUpdate, BulkMerge, BulkDelete and BulkSynchronize follow the same lazy
    /// pattern with the same three parameter types; only the method name differs.
    /// </summary>
    internal static MethodInfo BulkInsertInfo
    {
        get
        {
            if (BulkInsertMethod == null)
            {
                BulkInsertMethod = typeof(DbContextExtensions).GetMethod("BulkInsert", new Type[] { typeof(DbContext), typeof(IEnumerable<object>), typeof(Action<BulkOperation>) });
            }

            return BulkInsertMethod;
        }
    }
    internal static MethodInfo BulkUpdateInfo
    {
        get
        {
            if (BulkUpdateMethod == null)
            {
                BulkUpdateMethod = typeof(DbContextExtensions).GetMethod("BulkUpdate", new Type[] { typeof(DbContext), typeof(IEnumerable<object>), typeof(Action<BulkOperation>) });
            }

            return BulkUpdateMethod;
        }
    }
    internal static MethodInfo BulkMergeInfo
    {
        get
        {
            if (BulkMergeMethod == null)
            {
                BulkMergeMethod = typeof(DbContextExtensions).GetMethod("BulkMerge", new Type[] { typeof(DbContext), typeof(IEnumerable<object>), typeof(Action<BulkOperation>) });
            }

            return BulkMergeMethod;
        }
    }
    internal static MethodInfo BulkDeleteInfo
    {
        get
        {
            if (BulkDeleteMethod == null)
            {
                BulkDeleteMethod = typeof(DbContextExtensions).GetMethod("BulkDelete", new Type[] { typeof(DbContext), typeof(IEnumerable<object>), typeof(Action<BulkOperation>) });
            }

            return BulkDeleteMethod;
        }
    }
    internal static MethodInfo BulkSynchronizeInfo
    {
        get
        {
            if (BulkSynchronizeMethod == null)
            {
                BulkSynchronizeMethod = typeof(DbContextExtensions).GetMethod("BulkSynchronize", new Type[] { typeof(DbContext), typeof(IEnumerable<object>), typeof(Action<BulkOperation>) });
            }

            return BulkSynchronizeMethod;
        }
    }

    /// <summary>
    /// The async lookups add CancellationToken as a fourth parameter type, which selects the
    /// overloads that take a token.
    /// </summary>
    internal static MethodInfo BulkInsertOptimizedAsyncInfo
    {
        get
        {
            if (BulkInsertOptimizedAsyncMethod == null)
            {
                BulkInsertOptimizedAsyncMethod = typeof(DbContextExtensions).GetMethod("BulkInsertOptimizedAsync", new Type[] { typeof(DbContext), typeof(IEnumerable<object>), typeof(Action<BulkOperation>), typeof(CancellationToken) });
            }

            return BulkInsertOptimizedAsyncMethod;
        }
    }
    internal static MethodInfo BulkInsertAsyncInfo
    {
        get
        {
            if (BulkInsertAsyncMethod == null)
            {
                BulkInsertAsyncMethod = typeof(DbContextExtensions).GetMethod("BulkInsertAsync", new Type[] { typeof(DbContext), typeof(IEnumerable<object>), typeof(Action<BulkOperation>), typeof(CancellationToken) });
            }

            return BulkInsertAsyncMethod;
        }
    }
    internal static MethodInfo BulkUpdateAsyncInfo
    {
        get
        {
            if (BulkUpdateAsyncMethod == null)
            {
                BulkUpdateAsyncMethod = typeof(DbContextExtensions).GetMethod("BulkUpdateAsync", new Type[] { typeof(DbContext), typeof(IEnumerable<object>), typeof(Action<BulkOperation>), typeof(CancellationToken) });
            }

            return BulkUpdateAsyncMethod;
        }
    }
    internal static MethodInfo BulkMergeAsyncInfo
    {
        get
        {
            if (BulkMergeAsyncMethod == null)
            {
                BulkMergeAsyncMethod = typeof(DbContextExtensions).GetMethod("BulkMergeAsync", new Type[] { typeof(DbContext), typeof(IEnumerable<object>), typeof(Action<BulkOperation>), typeof(CancellationToken) });
            }

            return BulkMergeAsyncMethod;
        }
    }
    internal static MethodInfo BulkDeleteAsyncInfo
    {
        get
        {
            if (BulkDeleteAsyncMethod == null)
            {
                BulkDeleteAsyncMethod = typeof(DbContextExtensions).GetMethod("BulkDeleteAsync", new Type[] { typeof(DbContext), typeof(IEnumerable<object>), typeof(Action<BulkOperation>), typeof(CancellationToken) });
            }

            return BulkDeleteAsyncMethod;
        }
    }
    internal static MethodInfo BulkSynchronizeAsyncInfo
    {
        get
        {
            if (BulkSynchronizeAsyncMethod == null)
            {
                BulkSynchronizeAsyncMethod = typeof(DbContextExtensions).GetMethod("BulkSynchronizeAsync", new Type[] { typeof(DbContext), typeof(IEnumerable<object>), typeof(Action<BulkOperation>), typeof(CancellationToken) });
            }

            return BulkSynchronizeAsyncMethod;
        }
    }

    /// <summary>
    /// Runs one synchronous bulk operation, chosen by actionType, for entities of entityType.
    /// Because the call goes through MethodInfo.Invoke, an exception thrown inside the library
    /// arrives wrapped in a TargetInvocationException. An actionType with no case below does
    /// nothing and returns normally.
    /// </summary>
    internal static void ExecuteBulkOperation(DbContext context, Type entityType, IEnumerable<object> source, Action<BulkOperation> bulkAction, BulkOperationActionType actionType)
    {
        object action = null;

        // A null bulkAction is not converted, so the bulk method receives null as its action
        // argument.
        if (bulkAction != null)
        {
            // CreateAction is static and generic in the entity type, so the target is null. Its
            // result is passed as a plain object into the bulk method's action parameter.
            action = CreateActionInfo.MakeGenericMethod(new Type[] { entityType }).Invoke(null, new object[] { bulkAction });
        }

        switch (actionType)
        {
            case BulkOperationActionType.Insert:
                // The target is null because the extension methods are static. The argument order
                // must match the looked-up signature: context, source, action.
                BulkInsertInfo.MakeGenericMethod(new Type[] { entityType }).Invoke(null, new object[] { context, source, action });
                break;

            case BulkOperationActionType.Update:
                BulkUpdateInfo.MakeGenericMethod(new Type[] { entityType }).Invoke(null, new object[] { context, source, action });
                break;

            case BulkOperationActionType.Merge:
                BulkMergeInfo.MakeGenericMethod(new Type[] { entityType }).Invoke(null, new object[] { context, source, action });
                break;

            case BulkOperationActionType.Delete:
                BulkDeleteInfo.MakeGenericMethod(new Type[] { entityType }).Invoke(null, new object[] { context, source, action });
                break;

            case BulkOperationActionType.Synchronize:
                BulkSynchronizeInfo.MakeGenericMethod(new Type[] { entityType }).Invoke(null, new object[] { context, source, action });
                break;
        }
    }

    /// <summary>
    /// Inserts through BulkInsertOptimized and returns the BulkOptimizedAnalysis the library
    /// produces, cast from the object that Invoke returns. The options action is converted the same
    /// way as in ExecuteBulkOperation.
    /// </summary>
    internal static BulkOptimizedAnalysis AnalyzeBulkOptimized(DbContext context, Type entityType, IEnumerable<object> source, Action<BulkOperation> bulkAction, BulkOperationActionType actionType)
    {
        object action = null;

        if (bulkAction != null)
        {
            action = CreateActionInfo.MakeGenericMethod(new Type[] { entityType }).Invoke(null, new object[] { bulkAction });
        }

        return (BulkOptimizedAnalysis)BulkInsertOptimizedInfo.MakeGenericMethod(new Type[] { entityType }).Invoke(null, new object[] { context, source, action });
    }

    /// <summary>
    /// Starts the async form of the chosen operation and hands back the library's task without
    /// awaiting it, so completion and failures are seen where the caller awaits. An actionType with
    /// no case leaves task null, and null is returned.
    /// </summary>
    internal static Task ExecuteBulkOperationAsync(DbContext context, Type entityType, IEnumerable<object> source, Action<BulkOperation> bulkAction, CancellationToken cancellationToken, BulkOperationActionType actionType)
    {
        Task task = null;
        object action = null;

        if (bulkAction != null)
        {
            action = CreateActionInfo.MakeGenericMethod(new Type[] { entityType }).Invoke(null, new object[] { bulkAction });
        }

        switch (actionType)
        {
            case BulkOperationActionType.Insert:
                // The token is appended as the fourth argument to match the four-parameter lookup,
                // and the object that Invoke returns is cast to Task.
                task = (Task)BulkInsertAsyncInfo.MakeGenericMethod(new Type[] { entityType }).Invoke(null, new object[] { context, source, action, cancellationToken });
                break;

            case BulkOperationActionType.Update:
                task = (Task)BulkUpdateAsyncInfo.MakeGenericMethod(new Type[] { entityType }).Invoke(null, new object[] { context, source, action, cancellationToken });
                break;

            case BulkOperationActionType.Merge:
                task = (Task)BulkMergeAsyncInfo.MakeGenericMethod(new Type[] { entityType }).Invoke(null, new object[] { context, source, action, cancellationToken });
                break;

            case BulkOperationActionType.Delete:
                task = (Task)BulkDeleteAsyncInfo.MakeGenericMethod(new Type[] { entityType }).Invoke(null, new object[] { context, source, action, cancellationToken });
                break;

            case BulkOperationActionType.Synchronize:
                task = (Task)BulkSynchronizeAsyncInfo.MakeGenericMethod(new Type[] { entityType }).Invoke(null, new object[] { context, source, action, cancellationToken });
                break;
        }

        return task;
    }

    /// <summary>
    /// Async form of AnalyzeBulkOptimized. The returned Task&lt;BulkOptimizedAnalysis&gt; is the
    /// library's own task, cast from the object that Invoke returns.
    /// </summary>
    internal static Task<BulkOptimizedAnalysis> AnalyzeBulkOptimizedAsync(DbContext context, Type entityType, IEnumerable<object> source, Action<BulkOperation> bulkAction, CancellationToken cancellationToken, BulkOperationActionType actionType)
    {
        object action = null;

        if (bulkAction != null)
        {
            action = CreateActionInfo.MakeGenericMethod(new Type[] { entityType }).Invoke(null, new object[] { bulkAction });
        }

        return (Task<BulkOptimizedAnalysis>)BulkInsertOptimizedAsyncInfo.MakeGenericMethod(new Type[] { entityType }).Invoke(null, new object[] { context, source, action, cancellationToken });
    }
}
