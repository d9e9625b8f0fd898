/*
 * Runs a database command built by the caller and maps only the first row of its result to a T,
 * returning default(T) when there are no rows. Setup matches the list-returning methods. The
 * context's command timeout and current transaction are copied onto the command, the caller's
 * action fills it in, and a closed connection is opened before the command executes.
 * ExecuteFirstByTypeAsync first looks up T's conceptual entity type by its simple name and throws
 * if it is absent, then maps the row with that schema; ExecuteFirstAsync maps without one.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Data.Entity.Infrastructure;
using System.Data.SqlClient;
using System.Threading;
using System.Threading.Tasks;
using Z.EntityFramework.Extensions;
using Z.EntityFramework.Extensions.Core.SchemaObjectModel;

namespace Z.EntityFramework.Extensions;

public static partial class DatabaseExtensions
{
    private async static Task<T> ExecuteFirstAsync<T>(this System.Data.Entity.Database database, Action<DbCommand> action, CancellationToken cancellationToken) where T : new()
    {
        using (var entityConnection = new EntityConnectionContainer(database.GetDbContext()))
        {
            using (var command = entityConnection.CreateCommand())
            {
                if (((System.Data.Entity.Infrastructure.IObjectContextAdapter)database.GetDbContext()).ObjectContext.CommandTimeout != null)
                    command.CommandTimeout = ((System.Data.Entity.Infrastructure.IObjectContextAdapter)database.GetDbContext()).ObjectContext.CommandTimeout.Value;
                // When the context has a current transaction, the command is attached to it so the
                // query runs within that transaction.
                if (database.GetDbTransaction() != null)
                    command.Transaction = database.GetDbTransaction();
                action(command);

                if (entityConnection.State == ConnectionState.Closed)
                    await entityConnection.OpenAsync(cancellationToken).ConfigureAwait(false);
                using (var dr = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false))
                {
                    // An empty result returns the default value instead of mapping a reader
                    // positioned on no row.
                    if (!await dr.ReadAsync(cancellationToken).ConfigureAwait(false))
                        return default(T);
                    // Only the current row is mapped. Any further rows are left unread and are
                    // dropped when the reader is disposed.
                    return DataReaderExtensions.MapToObject<T>(dr);
                }
            }
        }
    }

    private async static Task<T> ExecuteFirstByTypeAsync<T>(this System.Data.Entity.Database database, Action<DbCommand> action, CancellationToken cancellationToken) where T : new()
    {
        using (var entityConnection = new EntityConnectionContainer(database.GetDbContext()))
        {
            // The lookup happens before the command is created, so an unknown type name throws
            // without touching the database.
            var entityName = typeof(T).Name;
            var entityType = EdmxMetadataExtensions.GetConceptualEntityType(entityConnection.Context, entityName);
            if (entityType == null)
                throw new Exception(string.Format("Entity:{0} not found in DbContext.", entityName));

            using (var command = entityConnection.CreateCommand())
            {
                if (((System.Data.Entity.Infrastructure.IObjectContextAdapter)database.GetDbContext()).ObjectContext.CommandTimeout != null)
                    command.CommandTimeout = ((System.Data.Entity.Infrastructure.IObjectContextAdapter)database.GetDbContext()).ObjectContext.CommandTimeout.Value;
                if (database.GetDbTransaction() != null)
                    command.Transaction = database.GetDbTransaction();
                action(command);

                if (entityConnection.State == ConnectionState.Closed)
                    await entityConnection.OpenAsync(cancellationToken).ConfigureAwait(false);
                using (var dr = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false))
                {
                    // For a class T the empty case yields null, and for a struct a zero-filled
                    // value, not an instance built by new().
                    if (!await dr.ReadAsync(cancellationToken).ConfigureAwait(false))
                        return default(T);
                    // The resolved entity type makes the row map against the model's schema; as in
                    // ExecuteFirstAsync, later rows are never read.
                    return DataReaderExtensions.MapToObjectWithSchema<T>(dr, entityType);
                }
            }
        }
    }
}
