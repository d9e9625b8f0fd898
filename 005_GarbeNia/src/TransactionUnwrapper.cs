/*
 * Gets the real transaction out of wrapper transactions that profilers or proxies put around it.
 * Two unwrappers compile an expression-tree getter on their first call, store it in a static field
 * and reuse it afterwards. One unwrapper reads a WrappedTransaction property through dynamic
 * binding. The last two walk a chain of inner-transaction properties by reflection until the
 * current type no longer has the property.
 */
using System;
using System.Data.Common;
using System.Linq.Expressions;
using System.Text;
using GarbeNia.Internal;

/// <summary>
/// Reflection at its finest!
/// </summary>
internal class TransactionUnwrapper
{
    /// <summary>
    /// Built once by UnwrapGlimpseTransaction; it casts its argument to the wrapper type and reads
    /// InnerTransaction.
    /// </summary>
    static Func<DbTransaction, DbTransaction> _glimpseGetter;
    public static DbTransaction UnwrapGlimpseTransaction(DbTransaction t)
    {
        if (_glimpseGetter is null)
        {
            // The wrapper type is resolved by name from an assembly that ProviderAssemblyLocator
            // supplies, so this step runs on the first call even when t is null.
            var type = ProviderAssemblyLocator.GetGlimpseAdoAssembly().GetType("Glimpse.Ado.AlternateType.GlimpseDbTransaction");

            var glimpseTransactionParameter = Expression.Parameter(typeof(DbTransaction));

            var glimpseTransactionParameterCastToGlimpseDbTransaction = Expression.Convert(glimpseTransactionParameter, type);
            var propertyInfo = type.GetPropertyCore("InnerTransaction");
            // Compiling once avoids a reflection lookup on every later call; the cast inside the
            // lambda throws if t is not of the wrapper type.
            _glimpseGetter = Expression.Lambda<Func<DbTransaction, DbTransaction>>(Expression.Property(glimpseTransactionParameterCastToGlimpseDbTransaction, propertyInfo), glimpseTransactionParameter).Compile();
        }
        return t == null ? null : _glimpseGetter(t);
    }

    public static DbTransaction GetWrappedTransaction(DbTransaction t)
    {
        // Dynamic binding reads WrappedTransaction on the runtime type; a type without that member
        // fails at runtime with a binder exception.
        return t == null ? null : (DbTransaction)((dynamic)t).WrappedTransaction;
    }

    static Func<DbTransaction, DbTransaction> _mvcTransactionGetter;
    public static DbTransaction UnwrapProfiledTransaction(DbTransaction t)
    {
        if (_mvcTransactionGetter is null)
        {
            var type = ProviderAssemblyLocator.GetHibernatingRhinosAssembly().GetType("HibernatingRhinos.Profiler.Appender.ProfiledDataAccess.ProfiledTransaction");

            var parameter = Expression.Parameter(typeof(DbTransaction));

            // Same pattern as the getter above, but for a profiled transaction whose inner object
            // is exposed as "Inner".
            var parameterCastToMiniProfiledTransaction = Expression.Convert(parameter, type);
            var innerPropertyInfo = type.GetPropertyCore("Inner");
            _mvcTransactionGetter = Expression.Lambda<Func<DbTransaction, DbTransaction>>(Expression.Property(parameterCastToMiniProfiledTransaction, innerPropertyInfo), parameter).Compile();
        }
        return t == null ? null : _mvcTransactionGetter(t);
    }
    /// <summary>
    /// Walks the "InnerTransaction" chain to the innermost transaction; one without the property
    /// comes back unchanged.
    /// </summary>
    public static DbTransaction UnwrapInnerTransaction(DbTransaction transaction)
    {
        // GetType is called before any check, so transaction must not be null.
        var property = transaction.GetType().GetProperty("InnerTransaction");
        while (property != null)
        {
            transaction = (DbTransaction)property.GetValue(transaction, null);
            // The property is looked up again on each inner transaction's own type, so the walk
            // stops at the first level that lacks InnerTransaction.
            property = transaction.GetType().GetProperty("InnerTransaction");
        }
        return transaction;
    }

    /// <summary>
    /// Like ConnectionFactory.UnwrapConnectionChain: follows "InnerTransaction", or "Inner" when the
    /// outermost transaction has no "InnerTransaction".
    /// </summary>
    public static DbTransaction UnwrapTransactionChain(DbTransaction transaction)
    {
        // The name is chosen once from the outermost type. For example, if the outer type has
        // InnerTransaction, the walk follows InnerTransaction at every level and stops at an inner
        // transaction that exposes only Inner.
        var name = transaction.GetType().GetProperty("InnerTransaction") != null ? "InnerTransaction" : "Inner";
        var property = transaction.GetType().GetProperty(name);
        while (property != null)
        {
            transaction = (DbTransaction)property.GetValue(transaction, null);
            property = transaction.GetType().GetProperty(name);
        }
        return transaction;
    }
}
