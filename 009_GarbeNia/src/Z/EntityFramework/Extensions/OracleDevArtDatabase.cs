/*
 * Stores the given DbContext; each CreateConnectionContainer call returns a new container that
 * reads the context's connection and transaction.
 */
using System.Data.Entity;

namespace Z.EntityFramework.Extensions
{
    public class OracleDevArtDatabase : EntityDatabase
    {

        public OracleDevArtDatabase(DbContext context)
        {
            this.Context = context;
        }

        public EntityConnectionContainer CreateConnectionContainer()
        {
            return new EntityConnectionContainer(this.Context);
        }
    }
}
