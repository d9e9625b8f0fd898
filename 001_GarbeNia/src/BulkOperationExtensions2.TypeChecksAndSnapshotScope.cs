/*
 * Classifies CLR types as simple or scalar, with nullable wrappers of simple types and byte arrays
 * also counting as scalar, so int? qualifies but int[] does not. Wraps bulk-operation
 * configuration delegates according to whether an ambient System.Transactions transaction exists
 * when the wrapper is built. Holds EXISTS and NOT EXISTS SQL fragments whose brace-delimited names
 * are literal text, since neither string is $-prefixed.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Collections.Concurrent;
using System.Transactions;
using System.Runtime.CompilerServices;
using System.ComponentModel.Design;
using System.Reflection;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Update;
using Microsoft.EntityFrameworkCore.Update.Internal;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Metadata.Conventions.Internal;
using Microsoft.EntityFrameworkCore.Metadata.Internal;

using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.ChangeTracking.Internal;
using Microsoft.EntityFrameworkCore.Scaffolding;
using Microsoft.EntityFrameworkCore.Scaffolding.Metadata;
using Microsoft.EntityFrameworkCore.Design;
using Microsoft.EntityFrameworkCore.Design.Internal;

using Microsoft.EntityFrameworkCore.Infrastructure.Internal;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.EntityFrameworkCore.Query;
using Microsoft.EntityFrameworkCore.Internal;
using Microsoft.EntityFrameworkCore.ValueGeneration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Configuration;
using GarbeNia;

internal static partial class BulkOperationExtensions2
{
    #region IsScalar
    /// <summary>
    /// True if type is: primitive or decimal or Guid or DateTime or DateTimeOffset or TimeSpan or String
    /// </summary>
    public static bool IsSimpleType(this Type i) =>
        i.IsPrimitive || i == typeof(string) || i == typeof(decimal) || i ==  typeof(Guid) || i == typeof(DateTime) || i == typeof(DateTimeOffset) || i == typeof(TimeSpan);

    /// <summary>
    /// True if the type is: scalar or nullable scalar or byte[]
    /// </summary>
    public static bool IsScalarType(this Type i) =>
        i.IsSimpleType() || (i.IsGenericType && i.GetGenericTypeDefinition() == typeof(Nullable<>) && i.GetGenericArguments()[0].IsSimpleType()) || i == typeof(byte[]);
    #endregion IsScalar

    #region GetDbTransaction
    /// <summary>
    /// Transaction.Current is read once, when this method runs, not when the returned delegate is
    /// later invoked.
    /// </summary>
    internal static Action<BulkOperation<T>> WithSnapshotScope<T>(this Action<BulkOperation<T>> @this)
        where T : class
    {
        bool isTransactionEnable;
        bool isSnapshotTransaction = false;

        if(System.Transactions.Transaction.Current != null )
        {
            isTransactionEnable = true;
            // Reads IsolationLevel only after the null check above, because Transaction.Current is
            // null outside a transaction scope.
            isSnapshotTransaction = System.Transactions.Transaction.Current.IsolationLevel == System.Transactions.IsolationLevel.Snapshot;
        }
        else
            isTransactionEnable = false;

        // With no ambient transaction the original delegate comes back unchanged, even if it is
        // null. Otherwise a new delegate is returned.
        return !isTransactionEnable ? @this : (o) => 
        {
            // The null-conditional call means a null original becomes a no-op delegate inside a
            // transaction, not a null reference.
            @this?.Invoke(o);
        };
    }

    /// <summary>
    /// Same logic as WithSnapshotScope, for the non-generic BulkOperation delegate.
    /// </summary>
    internal static Action<BulkOperation> WithSnapshotScope2(this Action<BulkOperation> @this)
    {
        bool isTransactionEnable;
        bool isSnapshotTransaction = false;

        if(System.Transactions.Transaction.Current != null )
        {
            isTransactionEnable = true;
            isSnapshotTransaction = System.Transactions.Transaction.Current.IsolationLevel == System.Transactions.IsolationLevel.Snapshot;
        }
        else
            isTransactionEnable = false;

        return !isTransactionEnable ? @this : (o) => 
        {
            @this?.Invoke(o);
        };
    }
    #endregion

    #region BuildQueryFilterNotExistsByPrimaryKeyAndFormula[Abstract]
    /// <summary>
    /// The inner {Select} result is aliased QueryFilter, so the key and formula conditions appended
    /// after WHERE can refer to its columns by that alias.
    /// </summary>
    internal static string FilteredSqlTemplate = 
    "NOT EXISTS ( SELECT 1 FROM ( {Select}\r\n                    ) AS QueryFilter WHERE {PrimaryKeys}{QueryFilterPrimaryKeyAndFormula})";
    #endregion

    #region BuildQueryFilterExistsByPrimaryKeyAndFormula[Abstract]
    /// <summary>
    /// Same shape as FilteredSqlTemplate without NOT, so it keeps rows that do have a match in
    /// QueryFilter.
    /// </summary>
    internal static string ExistsTemplate = 
    "EXISTS ( SELECT 1 FROM ( {Select}\r\n                    ) AS QueryFilter WHERE {PrimaryKeys}{QueryFilterPrimaryKeyAndFormula})";
    #endregion
}
