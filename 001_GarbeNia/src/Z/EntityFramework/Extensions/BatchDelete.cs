using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;

namespace Z.EntityFramework.Extensions
{
    /// <summary>
    /// Deletes the rows a query selects with one DELETE statement on the database, without loading
    /// them; EF Core translates the query.
    /// </summary>
    public class BatchDelete
    {
        public int Execute<T>(IQueryable<T> query) where T : class
        {
            return query.ExecuteDelete();
        }

        public Task<int> ExecuteAsync<T>(IQueryable<T> query, CancellationToken cancellationToken) where T : class
        {
            return query.ExecuteDeleteAsync(cancellationToken);
        }
    }
}
