// Stand-in for Entity Framework 5's System.Data.Entity.Infrastructure.IObjectContextAdapter.
using System.Data.Objects;

namespace System.Data.Entity.Infrastructure
{
    public interface IObjectContextAdapter
    {
        ObjectContext ObjectContext { get; }
    }
}
