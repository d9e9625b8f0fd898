// Stand-in for Entity Framework 5's System.Data.Entity.DbSet<T>: a DbQuery<T> over the context's ObjectSet<T>,
// adding through it.
using System.Data.Entity.Infrastructure;
using System.Data.Entity.Internal;
using System.Data.Objects;

namespace System.Data.Entity
{
    public class DbSet<TEntity> : DbQuery<TEntity>, IDbSet<TEntity> where TEntity : class
    {
        internal DbSet(InternalContext internalContext)
            : this(internalContext, internalContext.ObjectContext.CreateObjectSet<TEntity>())
        {
        }

        private DbSet(InternalContext internalContext, ObjectSet<TEntity> objectSet)
            : base(new InternalQuery<TEntity>(internalContext, objectSet))
        {
            ObjectSet = objectSet;
        }

        internal ObjectSet<TEntity> ObjectSet { get; private set; }

        public TEntity Add(TEntity entity)
        {
            ObjectSet.AddObject(entity);
            return entity;
        }
    }
}
