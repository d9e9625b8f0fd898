/*
 * Strips wrapper transactions down to the transaction they hold. Two methods build a delegate on
 * first use and cache it in a static field that every caller shares. Each delegate casts a
 * DbTransaction to a type found by name in an assembly from AssemblyLoader and reads one property
 * of it. The third method reads WrappedTransaction through dynamic binding. A null argument
 * returns null, but the cached delegate is still built on that call.
 */
using System;
using System.Data.Common;
using System.Linq.Expressions;
using GarbeNia;
using GarbeNia.Internal;

internal class TransactionUnwrapper
{
    /// <summary>
    /// Null until the first UnwrapGlimpseTransaction call, which compiles it once and reuses it
    /// afterwards.
    /// </summary>
    private static Func<DbTransaction, DbTransaction> _glimpseInnerTransaction;
    private static Func<DbTransaction, DbTransaction> _profiledInnerTransaction;

    public static DbTransaction UnwrapGlimpseTransaction(DbTransaction i)
    {
        if (_glimpseInnerTransaction == null)
        {
            var type = AssemblyLoader.GetGlimpseAssembly().GetType("Glimpse.Ado.AlternateType.GlimpseDbTransaction");
            var param = Expression.Parameter(typeof(DbTransaction));
            // The compiled cast throws InvalidCastException when called with a transaction that is
            // not of the loaded type.
            var body = Expression.Convert(param, type);
            var prop = type.GetPropertyCore("InnerTransaction");
            var propAccess = Expression.Property(body, prop);
            _glimpseInnerTransaction = Expression.Lambda<Func<DbTransaction, DbTransaction>>(propAccess, param).Compile();
        }

        if (i is null)
            return null;

        return _glimpseInnerTransaction(i);
    }

    #region Methods

    public static DbTransaction GetWrappedTransaction(DbTransaction i)
    {
        DbTransaction io = null;

        if (i is not null)
            io = ((dynamic)i).WrappedTransaction;

        return io;
    }

    public static DbTransaction UnwrapProfiledTransaction(DbTransaction i)
    {
        // Same lazy build as the accessor above, but for the type from the second assembly and its
        // Inner property.
        if (_profiledInnerTransaction is null)
        {
            var type = AssemblyLoader.GetHibernatingRhinosAssembly().GetType("HibernatingRhinos.Profiler.Appender.ProfiledDataAccess.ProfiledTransaction");
            var param = Expression.Parameter(typeof(DbTransaction));
            var body = Expression.Convert(param, type);
            var prop = type.GetPropertyCore("Inner");
            var propAccess = Expression.Property(body, prop);
            _profiledInnerTransaction = Expression.Lambda<Func<DbTransaction, DbTransaction>>(propAccess, param).Compile();
        }

        if (i is null)
            return null;

        return _profiledInnerTransaction(i);
    }

    #endregion
}
