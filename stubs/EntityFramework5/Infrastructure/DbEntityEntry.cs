// Stand-in for Entity Framework 5's DbEntityEntry: an entity's tracked state, read and set through its
// ObjectStateEntry.
using System.Data.Entity.Internal;
using System.Data.Objects;

namespace System.Data.Entity.Infrastructure
{
    public class DbEntityEntry
    {
        private readonly InternalContext _internalContext;

        internal DbEntityEntry(InternalContext internalContext, object entity)
        {
            _internalContext = internalContext;
            Entity = entity;
        }

        public object Entity { get; private set; }

        public EntityState State
        {
            get
            {
                ObjectStateEntry entry;
                return _internalContext.ObjectContext.ObjectStateManager.TryGetObjectStateEntry(Entity, out entry) ? entry.State : EntityState.Detached;
            }
            set
            {
                _internalContext.ObjectContext.ObjectStateManager.ChangeObjectState(Entity, value);
            }
        }
    }
}
