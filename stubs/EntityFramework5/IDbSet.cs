// Stand-in for Entity Framework 5's System.Data.Entity.IDbSet<T>.
using System.Linq;

namespace System.Data.Entity
{
    public interface IDbSet<TEntity> : IQueryable<TEntity> where TEntity : class
    {
        TEntity Add(TEntity entity);
    }
}
