// Stand-in for Entity Framework 5's System.Data.Entity.Database: the store connection of a DbContext, and
// the private _internalContext field that 009_GarbeNia reads by reflection.
using System.Data.Common;
using System.Data.Entity.Internal;
using System.Data.EntityClient;

namespace System.Data.Entity
{
    public class Database
    {
        private readonly InternalContext _internalContext;

        internal Database(InternalContext internalContext)
        {
            _internalContext = internalContext;
        }

        /// <summary>The store connection under the context's EntityConnection.</summary>
        public DbConnection Connection
        {
            get { return ((EntityConnection)_internalContext.ObjectContext.Connection).StoreConnection; }
        }
    }
}
