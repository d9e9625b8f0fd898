// Stand-in for Entity Framework 5's InternalQuery<T>: what DbQuery<T>.InternalQuery returns; 009_GarbeNia
// reads its public ObjectQuery property by reflection.
using System.Data.Objects;

namespace System.Data.Entity.Internal
{
    internal class InternalQuery<TElement>
    {
        public InternalQuery(InternalContext internalContext, ObjectQuery<TElement> objectQuery)
        {
            InternalContext = internalContext;
            ObjectQuery = objectQuery;
        }

        public InternalContext InternalContext { get; private set; }

        public ObjectQuery<TElement> ObjectQuery { get; private set; }
    }
}
