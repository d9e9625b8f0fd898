using System;
using System.Text;
using System.Linq.Expressions;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using System.Data.Common;

using GarbeNia;
using GarbeNia.Internal;

#if EF4
    using ObjectContext = System.Data.Objects.ObjectContext;
#else
    using ObjectContext = System.Data.Entity.Infrastructure.IObjectContextAdapter;
#endif



internal class TransactionHelper {
    public static System.Data.Common.DbTransaction UnwrapGlimpseTransaction(System.Data.Common.DbTransaction transaction) {
        if (TransactionHelper.glimpseUnwrapper == null) {
            Type type = AssemblyLoader.GetGlimpseAssembly().GetType("Glimpse.Ado.AlternateType.GlimpseDbTransaction");
            ParameterExpression parameter = System.Linq.Expressions.Expression.Parameter(typeof(DbTransaction));
            UnaryExpression convert = System.Linq.Expressions.Expression.Convert(parameter, type);
            PropertyInfo property = type.GetPropertyCore("InnerTransaction");

            TransactionHelper.glimpseUnwrapper = System.Linq.Expressions.Expression.Lambda<System.Func<DbTransaction, DbTransaction>>(System.Linq.Expressions.Expression.Property(convert, property), parameter).Compile();
        }
        if (transaction == null) {
            return null;
        }
        return TransactionHelper.glimpseUnwrapper(transaction);
    }
    public static System.Data.Common.DbTransaction UnwrapWrappedTransaction(System.Data.Common.DbTransaction transaction) {
        DbTransaction inner = null;
        if (transaction != null) {
            inner = ((dynamic)transaction).WrappedTransaction;
        }
        return inner;
    }
    public static System.Data.Common.DbTransaction UnwrapProfiledTransaction(System.Data.Common.DbTransaction transaction) {
        if (TransactionHelper.profilerUnwrapper == null) {
            Type type = AssemblyLoader.GetHibernatingRhinosAssembly().GetType("HibernatingRhinos.Profiler.Appender.ProfiledDataAccess.ProfiledTransaction");
            ParameterExpression parameter = System.Linq.Expressions.Expression.Parameter(typeof(DbTransaction));
            UnaryExpression convert = System.Linq.Expressions.Expression.Convert(parameter, type);
            PropertyInfo property = type.GetPropertyCore("Inner");

            TransactionHelper.profilerUnwrapper = System.Linq.Expressions.Expression.Lambda<System.Func<DbTransaction, DbTransaction>>(System.Linq.Expressions.Expression.Property(convert, property), parameter).Compile();
        }
        if (transaction == null) {
            return null;
        }
        return TransactionHelper.profilerUnwrapper(transaction);
    }

    private static Func<DbTransaction, DbTransaction> glimpseUnwrapper;
    private static Func<DbTransaction, DbTransaction> profilerUnwrapper;
}
