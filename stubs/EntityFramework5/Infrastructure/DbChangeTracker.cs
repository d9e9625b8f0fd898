// Stand-in for Entity Framework 5's DbChangeTracker: Entries over the ObjectStateManager.
using System.Collections.Generic;
using System.Data.Entity.Internal;
using System.Linq;

namespace System.Data.Entity.Infrastructure
{
    public class DbChangeTracker
    {
        private readonly InternalContext _internalContext;

        internal DbChangeTracker(InternalContext internalContext)
        {
            _internalContext = internalContext;
        }

        public IEnumerable<DbEntityEntry> Entries()
        {
            return _internalContext.ObjectContext.ObjectStateManager
                .GetObjectStateEntries(EntityState.Added | EntityState.Deleted | EntityState.Modified | EntityState.Unchanged)
                .Where(x => !x.IsRelationship && x.Entity != null)
                .Select(x => new DbEntityEntry(_internalContext, x.Entity))
                .ToList();
        }
    }
}
