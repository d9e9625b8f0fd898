using System;
using System.Data.Common;
using System.Data.Entity;
using System.Xml;
using Z.EntityFramework.Extensions;

namespace Z.EntityFramework.Extensions;

public static partial class DatabaseExtensions
{
    /// <summary>
    /// Execute the query and return an XmlReader.
    /// </summary>
    /// <param name="db">The database on which the query will be executed.</param>
    /// <param name="action">delegate called before the command is executed. You can set your query into the command.</param>
    /// <returns>A task containing the XmlReader.</returns>
    public static async System.Threading.Tasks.Task<XmlReader> FromSqlXmlAsync(this Database db, Action<DbCommand> action, System.Threading.CancellationToken cancellationToken = default(System.Threading.CancellationToken))
    {
        if (db.Connection.GetType().Name == "SqlConnection")
        {
            using (var container = new EntityConnectionContainer(db.GetDbContext()))
            using (DbCommand cmd = container.CreateCommand())
            {
                // ObjectContext.CommandTimeout is nullable; only a set value is copied, otherwise
                // the command keeps its provider default.
                if (((System.Data.Entity.Infrastructure.IObjectContextAdapter)db.GetDbContext()).ObjectContext.CommandTimeout != null)
                    cmd.CommandTimeout = ((System.Data.Entity.Infrastructure.IObjectContextAdapter)db.GetDbContext()).ObjectContext.CommandTimeout.Value;

                // Joining the context's current transaction keeps the query inside it; SQL Server
                // rejects a command without it while a transaction is open on the connection.
                if (db.GetDbTransaction() != null)
                    cmd.Transaction = db.GetDbTransaction();

                action(cmd);

                // An already open connection is reused as is, so the caller's connection state is
                // not changed.
                if (container.State == System.Data.ConnectionState.Closed)
                    await container.OpenAsync(cancellationToken).ConfigureAwait(false);

                // The cast only works for SqlClient commands, which the type-name check above is
                // meant to guarantee.
                var sqlCommand = (System.Data.SqlClient.SqlCommand)cmd;

                // The content is copied into memory so the returned reader does not depend on the
                // connection, which is released when this method returns.
                using (var xmlReader = await sqlCommand.ExecuteXmlReaderAsync(cancellationToken).ConfigureAwait(false))
                {
                    return CopyXmlToMemory(xmlReader);
                }
            }
        }
        throw new Exception("Unsupported Database");
    }
}
