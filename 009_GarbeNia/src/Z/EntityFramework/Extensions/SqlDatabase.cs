/*
 * Exposes a DbContext's connection and transaction as SqlClient types and builds connection
 * containers over the same context.
 */
namespace Z.EntityFramework.Extensions
{
    using System.Data.Entity;
    using System.Data.SqlClient;

    public class SqlDatabase : EntityDatabase
    {
        public SqlDatabase(DbContext context)
        {
            this.Context = context;
        }

        public SqlConnection Connection
        {
            get
            {
                // The cast throws InvalidCastException whenever the context's underlying
                // connection is not a SqlConnection.
                return (SqlConnection)this.Context.Database.Connection;
            }
        }

        public SqlTransaction Transaction
        {
            get
            {
                return this.Context.Database.GetTransaction<SqlTransaction>();
            }
        }

        public EntityConnectionContainer CreateConnectionContainer()
        {
            return new EntityConnectionContainer(this.Context);
        }
    }
}
