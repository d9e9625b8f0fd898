// Stand-in for Entity Framework 5's non-generic DbQuery (the base of a non-generic set). 009_GarbeNia only
// tests a query against this type; this stand-in creates no non-generic query.
using System.Collections;
using System.Linq;
using System.Linq.Expressions;

namespace System.Data.Entity.Infrastructure
{
    public abstract class DbQuery : IOrderedQueryable
    {
        public abstract Type ElementType { get; }

        public abstract Expression Expression { get; }

        public abstract IQueryProvider Provider { get; }

        public abstract IEnumerator GetEnumerator();
    }
}
