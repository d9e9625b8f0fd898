/*
 * Strips wrapper transactions and returns the DbTransaction underneath. Two unwrappers find a
 * wrapper type by name in an assembly from AssemblyResolver. Each compiles, once, a delegate that
 * casts its argument to that type and reads an inner-transaction property, then caches the
 * delegate in a static field for reuse. The third reads a WrappedTransaction member through
 * dynamic binding on every call. All three return null for a null argument.
 */
#nullable disable warnings
#pragma warning disable CS1591
#pragma warning disable CS0169
#pragma warning disable CS1573
#pragma warning disable CS0162
#pragma warning disable CS8019
#pragma warning disable CS8321

using System;
using System.Data.Common;
using System.Linq.Expressions;
using GarbeNia.Internal;

internal class TransactionHelper {
    /// <summary>
    /// Cached compiled accessor for the first wrapper type; stays null until the first unwrap call
    /// builds it.
    /// </summary>
    private static System.Func<System.Data.Common.DbTransaction, System.Data.Common.DbTransaction> glimpseInnerTransaction;
    /// <summary>
    /// Cached compiled accessor for the second wrapper type, built by the last method on its first
    /// call.
    /// </summary>
    private static System.Func<System.Data.Common.DbTransaction, System.Data.Common.DbTransaction> profiledInnerTransaction;

    public static DbTransaction UnwrapGlimpseTransaction(System.Data.Common.DbTransaction transaction) {
        if (glimpseInnerTransaction is null) {
            var transactionType = AssemblyResolver.GetGlimpseAssembly().GetType("Glimpse.Ado.AlternateType.GlimpseDbTransaction");
            var parameter = System.Linq.Expressions.Expression.Parameter(typeof(System.Data.Common.DbTransaction));
            // The delegate takes any DbTransaction, so passing one that is not of the wrapper type
            // throws InvalidCastException when it runs.
            var converted = System.Linq.Expressions.Expression.Convert(parameter, transactionType);
            System.Reflection.PropertyInfo property = CoreExtensions.GetPropertyCore(transactionType, "InnerTransaction");
            glimpseInnerTransaction = System.Linq.Expressions.Expression.Lambda<System.Func<System.Data.Common.DbTransaction, System.Data.Common.DbTransaction>>(System.Linq.Expressions.Expression.Property(converted, property), parameter).Compile();

        }
        // The delegate is built before this null check, so even a null argument triggers the type
        // lookup and compilation on the first call.
        return transaction is null
        ? default
        : glimpseInnerTransaction(transaction);
    }

    public static DbTransaction GetWrappedTransaction(System.Data.Common.DbTransaction transaction) {
        System.Data.Common.DbTransaction? wrapped = default(System.Data.Common.DbTransaction);
        // The member is resolved at run time against the object's actual type; if it is missing,
        // or its value is not a DbTransaction, a RuntimeBinderException is thrown.
        if (transaction is not null)
            wrapped = ((dynamic)transaction).WrappedTransaction;
        return wrapped;
    }

    public static DbTransaction UnwrapProfiledTransaction(System.Data.Common.DbTransaction transaction) {
        if (profiledInnerTransaction is null) {
            var transactionType = AssemblyResolver.GetHibernatingRhinosAssembly().GetType("HibernatingRhinos.Profiler.Appender.ProfiledDataAccess.ProfiledTransaction");
            var parameter = System.Linq.Expressions.Expression.Parameter(typeof(System.Data.Common.DbTransaction));
            var converted = System.Linq.Expressions.Expression.Convert(parameter, transactionType);
            // This wrapper exposes its inner transaction as Inner, whereas the first wrapper uses
            // InnerTransaction.
            System.Reflection.PropertyInfo property = CoreExtensions.GetPropertyCore(transactionType, "Inner");
            profiledInnerTransaction = System.Linq.Expressions.Expression.Lambda<System.Func<System.Data.Common.DbTransaction, System.Data.Common.DbTransaction>>(System.Linq.Expressions.Expression.Property(converted, property), parameter).Compile();

        }
        return transaction is null
        ? default
        : profiledInnerTransaction(transaction);
    }
}
