/*
 * Returns the inner transaction wrapped by a Glimpse or a HibernatingRhinos profiler transaction
 * wrapper. It reads the wrapper's InnerTransaction or Inner property through a compiled expression
 * cached on first use. Each unwrapper expects its own wrapper type, and passing any other
 * DbTransaction throws InvalidCastException from the cast in the delegate.
 */
using System;
using System.Data.Common;
using System.Linq.Expressions;
using ReflectionHelpers;

internal class TransactionUnwrappers
{
    private static Func<DbTransaction, DbTransaction> _unwrapGlimpseDbTransaction;
    private static Func<DbTransaction, DbTransaction> _unwrapHibernatingRhinosProfiledTransaction;

    public static DbTransaction UnwrapGlimpseTransaction(DbTransaction transaction)
    {
        if (_unwrapGlimpseDbTransaction == null)
        {
            // If Glimpse.Ado is not loaded, GetGlimpseAssembly returns null and this line throws
            // NullReferenceException. The field stays null, so the next call retries.
            var type = ProviderAssemblies.GetGlimpseAssembly().GetType("Glimpse.Ado.AlternateType.GlimpseDbTransaction");
            var exInstance = Expression.Parameter(typeof(DbTransaction));
            var exConvert = Expression.Convert(exInstance, type);
            var prop = type.GetPropertyCore("InnerTransaction");
            _unwrapGlimpseDbTransaction = Expression.Lambda<Func<DbTransaction, DbTransaction>>(Expression.Property(exConvert, prop), exInstance).Compile();
        }

        return _unwrapGlimpseDbTransaction(transaction);
    }

    public static DbTransaction UnwrapProfiledTransaction(DbTransaction transaction)
    {
        if (_unwrapHibernatingRhinosProfiledTransaction == null)
        {
            // The profiler's wrapper exposes its wrapped transaction as Inner rather than
            // InnerTransaction.
            var type = ProviderAssemblies.GetProfilerAssembly().GetType("HibernatingRhinos.Profiler.Appender.ProfiledDataAccess.ProfiledTransaction");
            var exInstance = Expression.Parameter(typeof(DbTransaction));
            var exConvert = Expression.Convert(exInstance, type);
            var prop = type.GetPropertyCore("Inner");
            _unwrapHibernatingRhinosProfiledTransaction = Expression.Lambda<Func<DbTransaction, DbTransaction>>(Expression.Property(exConvert, prop), exInstance).Compile();
        }

        return _unwrapHibernatingRhinosProfiledTransaction(transaction);
    }
}
