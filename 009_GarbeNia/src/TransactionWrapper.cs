/*
 * Recovers the underlying DbTransaction from transactions wrapped by profiling layers. Two
 * unwrappers look up the wrapper type by name in a provider assembly, compile a delegate that
 * casts to that type and reads its inner-transaction property, and cache the delegate in a static
 * field. The third unwrapper reads a WrappedTransaction member through dynamic binding. Each
 * returns null for a null input.
 */
using System;
using System.Data.Common;
using System.Linq.Expressions;
using System.Reflection;
using GarbeNia.Internal;

internal class TransactionWrapper
{
    /// <summary>
    /// Null until the first unwrapper below compiles it; after that, every call reuses the compiled
    /// delegate.
    /// </summary>
    private static Func<DbTransaction, DbTransaction> glimpseInnerTransaction;

    private static Func<DbTransaction, DbTransaction> profiledInnerTransaction;

    public static DbTransaction UnwrapGlimpseTransaction(DbTransaction transaction)
    {
        #region Method Cache
        if (TransactionWrapper.glimpseInnerTransaction == null)
        {
            Type glimpseDbTransaction = ProviderAssemblies.GetGlimpseAdoAssembly().GetType("Glimpse.Ado.AlternateType.GlimpseDbTransaction");
            ParameterExpression paramDbTransaction = Expression.Parameter(typeof(DbTransaction));

            // The lambda casts its parameter to the wrapper type, so passing a transaction of any
            // other type makes the delegate throw InvalidCastException.
            UnaryExpression convert = Expression.Convert(paramDbTransaction, glimpseDbTransaction);
            PropertyInfo property = glimpseDbTransaction.GetPropertyCore("InnerTransaction");
            // Compiling once replaces repeated reflection; each later call costs one delegate
            // invocation.
            TransactionWrapper.glimpseInnerTransaction = Expression.Lambda<Func<DbTransaction, DbTransaction>>(Expression.Property(convert, property), new[] { paramDbTransaction }).Compile();
        }
        #endregion

        return transaction == null ? null : TransactionWrapper.glimpseInnerTransaction(transaction);
    }

    public static DbTransaction UnwrapWrappedTransaction(DbTransaction transaction)
    {
        DbTransaction item = null;

        if (transaction != null)
        {
            // This is resolved at run time. The object must expose a WrappedTransaction member
            // whose value converts to DbTransaction, or the runtime binder throws.
            item = ((dynamic)transaction).WrappedTransaction;
        }

        return item;
    }

    public static DbTransaction UnwrapProfiledTransaction(DbTransaction transaction)
    {
        #region Method Cache
        if (TransactionWrapper.profiledInnerTransaction == null)
        {
            Type hibernatingDbTransaction = ProviderAssemblies.GetHibernatingRhinosAssembly().GetType("HibernatingRhinos.Profiler.Appender.ProfiledDataAccess.ProfiledTransaction");
            ParameterExpression paramDbTransaction = Expression.Parameter(typeof(DbTransaction));

            UnaryExpression convert = Expression.Convert(paramDbTransaction, hibernatingDbTransaction);
            PropertyInfo property = hibernatingDbTransaction.GetPropertyCore("Inner");
            TransactionWrapper.profiledInnerTransaction = Expression.Lambda<Func<DbTransaction, DbTransaction>>(Expression.Property(convert, property), new[] { paramDbTransaction }).Compile();
        }
        #endregion

        return transaction == null ? null : TransactionWrapper.profiledInnerTransaction(transaction);
    }
}
