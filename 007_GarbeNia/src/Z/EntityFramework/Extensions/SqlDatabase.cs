/*
 * Exposes the context's connection and transaction as SqlClient types and passes Context to each
 * new connection container.
 */
using System.Data.Entity;
using System.Data.SqlClient;
#pragma warning disable 618

namespace Z.EntityFramework.Extensions
{
    public class SqlDatabase : EntityDatabase
    {
        /// <summary>
        /// Cast again on every read; throws InvalidCastException if the context's connection is not
        /// a SqlConnection.
        /// </summary>
        public SqlConnection Connection => (SqlConnection) Context.Database.Connection;

        public SqlTransaction Transaction => Context.Database.GetTransaction<SqlTransaction>();

        public SqlDatabase(DbContext context)
        {
            Context = context;
        }

        /// <summary>
        /// Each call builds a new container from the same Context.
        /// </summary>
        public EntityConnectionContainer CreateConnectionContainer()
        {
            return new EntityConnectionContainer(Context);
        }
    }
}
