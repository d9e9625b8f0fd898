// Stand-in for Entity Framework 5's EagerInternalContext: the internal context of a DbContext built on an
// ObjectContext (the runtime type whose base type holds _owner).
using System.Data.Objects;

namespace System.Data.Entity.Internal
{
    internal class EagerInternalContext : InternalContext
    {
        private readonly ObjectContext _objectContext;
        private readonly bool _ownsObjectContext;

        public EagerInternalContext(DbContext owner, ObjectContext objectContext, bool ownsObjectContext)
            : base(owner)
        {
            _objectContext = objectContext;
            _ownsObjectContext = ownsObjectContext;
        }

        public override ObjectContext ObjectContext
        {
            get { return _objectContext; }
        }

        public override void Dispose()
        {
            if (_ownsObjectContext)
            {
                var connection = _objectContext.Connection;
                _objectContext.Dispose();
                connection.Dispose();
            }
        }
    }
}
