/*
 * Keeps the DbContext it was built with and passes that same Context to every connection container
 * it creates.
 */
using System.Data.Entity;

namespace Z.EntityFramework.Extensions
{
    public class SqlCeDatabase : EntityDatabase
    {
        public SqlCeDatabase(DbContext context)
        {
            Context = context;
        }

        /// <summary>
        /// Each call builds a new container; Context is not checked for null here.
        /// </summary>
        public EntityConnectionContainer CreateConnectionContainer()
        {
            return new EntityConnectionContainer(Context);
        }
    }
}
