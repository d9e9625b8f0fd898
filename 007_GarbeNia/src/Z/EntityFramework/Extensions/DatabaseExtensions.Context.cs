using System;
using System.Data;
using System.Data.Common;
using System.Data.Entity;
using System.Data.Entity.Core.EntityClient;
using System.Data.Entity.Infrastructure;
using System.Reflection;

namespace Z.EntityFramework.Extensions
{
    public static partial class DatabaseExtensions
    {
        /// <summary>The context a Database belongs to (Entity Framework keeps it internal).</summary>
        public static DbContext GetDbContext(this Database @this)
        {
            var internalContext = typeof(Database).GetField("_internalContext", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(@this);
            return (DbContext)internalContext.GetType().GetProperty("Owner", BindingFlags.Instance | BindingFlags.Public).GetValue(internalContext, null);
        }

        /// <summary>The current transaction of the database, as the provider's transaction type.</summary>
        [Obsolete("Use GetDbTransaction.")]
        public static T GetTransaction<T>(this Database @this) where T : DbTransaction
        {
            return (T)GetDbTransaction(@this);
        }

        /// <summary>The provider transaction the context's commands run in, or null.</summary>
        public static DbTransaction GetDbTransaction(this Database @this)
        {
            return @this.CurrentTransaction == null ? null : @this.CurrentTransaction.UnderlyingTransaction;
        }

        public static EntityConnection GetEntityConnection(this Database @this)
        {
            return (EntityConnection)((IObjectContextAdapter)@this.GetDbContext()).ObjectContext.Connection;
        }

        /// <summary>Begins a transaction on the context, at the given isolation level or the provider's default.</summary>
        public static DbContextTransaction BeginTransaction(this Database @this, IsolationLevel? isolationLevel)
        {
            return isolationLevel.HasValue ? @this.BeginTransaction(isolationLevel.Value) : @this.BeginTransaction();
        }
    }
}
