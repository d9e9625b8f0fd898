/*
 * Recovers the inner DbTransaction from wrapper transaction types by reading their
 * inner-transaction property. Two of the methods compile a typed property getter with expression
 * trees on first use and cache it in a static field. The third method binds the property by name
 * at run time on every call.
 */
using System.Data.Common;
using System.Linq.Expressions;
using GarbeNia.Internal;
using GarbeNia;

#pragma warning disable CS1591, CS0612, CS3021, IDE1006

internal class TransactionUnwrapper
{
    private static Func<DbTransaction, DbTransaction>? _glimpseDbTransactionUnwrapper;
    public static DbTransaction? UnwrapGlimpse(DbTransaction item)
    {
        // The getter is built before the null check, so the first call resolves the wrapper type
        // even when item is null.
        if (_glimpseDbTransactionUnwrapper == null)
        {
            var param = Expression.Parameter(typeof(DbTransaction));
            var type = AssemblyResolver.GetGlimpseAssembly().GetType("Glimpse.Ado.AlternateType.GlimpseDbTransaction");
            var tran = Expression.Convert(param, type);
            var property = type.GetPropertyCore("InnerTransaction");
            // Compiles item => ((wrapper)item).InnerTransaction; an item of any other type makes
            // the cast throw InvalidCastException.
            _glimpseDbTransactionUnwrapper = Expression.Lambda<Func<DbTransaction, DbTransaction>>(Expression.Property(tran, property), param).Compile();
        }

        if (item == null)
            return null;
        return _glimpseDbTransactionUnwrapper(item);
    }

    public static DbTransaction? UnwrapWrapped(DbTransaction? item)
    {
        DbTransaction? result = null;
        // dynamic looks up WrappedTransaction by name at run time, so an item type without that
        // member throws RuntimeBinderException.
        if (item != null)
            result = ((dynamic)item).WrappedTransaction;
        return result;
    }

    private static Func<DbTransaction, DbTransaction>? _profiledTransactionUnwrapper;
    public static DbTransaction? UnwrapProfiled(DbTransaction item)
    {
        if (_profiledTransactionUnwrapper == null)
        {
            var param = Expression.Parameter(typeof(DbTransaction));
            var type = AssemblyResolver.GetCustomAssembly().GetType("HibernatingRhinos.Profiler.Appender.ProfiledDataAccess.ProfiledTransaction");
            var tran = Expression.Convert(param, type);
            var property = type.GetPropertyCore("Inner");
            _profiledTransactionUnwrapper = Expression.Lambda<Func<DbTransaction, DbTransaction>>(Expression.Property(tran, property), param).Compile();
        }

        if (item == null)
            return null;
        return _profiledTransactionUnwrapper(item);
    }

}
