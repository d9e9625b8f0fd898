/*
 * Lets a DbContext attach a command, connection or transaction interceptor by passing the
 * interceptor's BindTo the context's underlying DbConnection together with the context itself.
 */
using System.Collections.Concurrent;
using System.Data.Common;
using Microsoft.EntityFrameworkCore;

namespace Z.EntityFramework.Extensions
{
    public static class BindInterceptorExtensions
    {
        /// <summary>
        /// Each overload reads the connection through Database.GetDbConnection when called, so the
        /// interceptor is bound to the connection the context holds at that moment.
        /// </summary>
        public static void BindInterceptor(this DbContext dbContext, Z.EntityFramework.Extensions.DbCommandInterceptor interceptor) => interceptor.BindTo(dbContext.Database.GetDbConnection(), dbContext);
        public static void BindInterceptor(this DbContext dbContext, Z.EntityFramework.Extensions.DbConnectionInterceptor interceptor) => interceptor.BindTo(dbContext.Database.GetDbConnection(), dbContext);
        public static void BindInterceptor(this DbContext dbContext, Z.EntityFramework.Extensions.DbTransactionInterceptor interceptor) => interceptor.BindTo(dbContext.Database.GetDbConnection(), dbContext);
    }
}
