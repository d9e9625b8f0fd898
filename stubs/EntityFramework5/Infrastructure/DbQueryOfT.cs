// Stand-in for Entity Framework 5's DbQuery<T>: a LINQ query over an ObjectQuery<T>, holding it in the
// non-public InternalQuery property that 009_GarbeNia reads by reflection.
using System.Collections;
using System.Collections.Generic;
using System.Data.Entity.Internal;
using System.Linq;
using System.Linq.Expressions;

namespace System.Data.Entity.Infrastructure
{
    public class DbQuery<TResult> : IOrderedQueryable<TResult>
    {
        private readonly InternalQuery<TResult> _internalQuery;

        internal DbQuery(InternalQuery<TResult> internalQuery)
        {
            _internalQuery = internalQuery;
        }

        internal InternalQuery<TResult> InternalQuery
        {
            get { return _internalQuery; }
        }

        public Type ElementType
        {
            get { return typeof(TResult); }
        }

        public Expression Expression
        {
            get { return ((IQueryable)_internalQuery.ObjectQuery).Expression; }
        }

        public IQueryProvider Provider
        {
            get { return new DbQueryProvider(_internalQuery.InternalContext, ((IQueryable)_internalQuery.ObjectQuery).Provider); }
        }

        public IEnumerator<TResult> GetEnumerator()
        {
            return ((IEnumerable<TResult>)_internalQuery.ObjectQuery).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public override string ToString()
        {
            return _internalQuery.ObjectQuery.ToTraceString();
        }
    }
}
