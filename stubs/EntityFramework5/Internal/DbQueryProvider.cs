// Stand-in for Entity Framework 5's DbQueryProvider: LINQ over a DbQuery<T> runs on the ObjectQuery's own
// provider, and a composed query is handed back as a DbQuery<T> again.
using System.Data.Entity.Infrastructure;
using System.Data.Objects;
using System.Linq;
using System.Linq.Expressions;

namespace System.Data.Entity.Internal
{
    internal class DbQueryProvider : IQueryProvider
    {
        private readonly InternalContext _internalContext;
        private readonly IQueryProvider _objectQueryProvider;

        public DbQueryProvider(InternalContext internalContext, IQueryProvider objectQueryProvider)
        {
            _internalContext = internalContext;
            _objectQueryProvider = objectQueryProvider;
        }

        /// <summary>The context the query runs on; 009_GarbeNia reads it by reflection to find the DbContext.</summary>
        public InternalContext InternalContext
        {
            get { return _internalContext; }
        }

        public IQueryable<TElement> CreateQuery<TElement>(Expression expression)
        {
            var objectQuery = (ObjectQuery<TElement>)_objectQueryProvider.CreateQuery<TElement>(expression);
            return new DbQuery<TElement>(new InternalQuery<TElement>(_internalContext, objectQuery));
        }

        public IQueryable CreateQuery(Expression expression)
        {
            var elementType = expression.Type.GetGenericArguments()[0];
            return (IQueryable)GetType().GetMethods().First(x => x.Name == "CreateQuery" && x.IsGenericMethod).MakeGenericMethod(elementType).Invoke(this, new object[] { expression });
        }

        public TResult Execute<TResult>(Expression expression)
        {
            return _objectQueryProvider.Execute<TResult>(expression);
        }

        public object Execute(Expression expression)
        {
            return _objectQueryProvider.Execute(expression);
        }
    }
}
