/*
 * Runs a database command built by the caller against the context behind an Entity Framework
 * Database, and maps every row the reader returns into a sequence of T. Both methods set up the
 * command the same way. The context's command timeout and current transaction are copied onto it,
 * the caller's action fills in the rest, and the connection is opened only if it is still closed.
 * ExecuteByTypeAsync first resolves T to a conceptual entity type so the mapper can use that
 * schema, while ExecuteAsync maps without one.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.Entity.Infrastructure;
using System.Threading;
using System.Threading.Tasks;
using Z.EntityFramework.Extensions;
using Z.EntityFramework.Extensions.Core;

namespace Z.EntityFramework.Extensions;

public static partial class DatabaseExtensions
{
    private async static Task<IEnumerable<T>> ExecuteAsync<T>(this System.Data.Entity.Database database, Action<DbCommand> action, CancellationToken cancellationToken) where T : new()
    {
        // The command and the reader are created inside this block, so all of them are disposed
        // once mapping finishes or throws.
        using (var entityConnection = new EntityConnectionContainer(database.GetDbContext()))
        {
            using (var command = entityConnection.CreateCommand())
            {
                // A null timeout leaves the command's default in place; only a value that is set
                // gets copied.
                if (((System.Data.Entity.Infrastructure.IObjectContextAdapter)database.GetDbContext()).ObjectContext.CommandTimeout != null)
                    command.CommandTimeout = ((System.Data.Entity.Infrastructure.IObjectContextAdapter)database.GetDbContext()).ObjectContext.CommandTimeout.Value;
                if (database.GetDbTransaction() != null)
                    command.Transaction = database.GetDbTransaction();
                // The action runs before the connection is opened, so at this point the connection
                // may still be closed.
                action(command);

                if (entityConnection.State == ConnectionState.Closed)
                    await entityConnection.OpenAsync(cancellationToken).ConfigureAwait(false);
                using (var dr = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false))
                {
                    return await DataReaderExtensions.MapToListAsync<T>(dr, cancellationToken).ConfigureAwait(false);
                }
            }
        }
    }

    private async static Task<IEnumerable<T>> ExecuteByTypeAsync<T>(this System.Data.Entity.Database database, Action<DbCommand> action, CancellationToken cancellationToken) where T : new()
    {
        using (var entityConnection = new EntityConnectionContainer(database.GetDbContext()))
        {
            // Only the simple type name is matched, so the namespace of T plays no part in the
            // lookup.
            var entityName = typeof(T).Name;
            var entityType = EdmxMetadataExtensions.GetConceptualEntityType(entityConnection.Context, entityName);
            // A missing entity fails here, before any command is built or sent.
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
                    // The resolved entity type is passed on so that columns are mapped using the
                    // model's schema for T.
                    return await DataReaderExtensions.MapToListWithSchemaAsync<T>(dr, entityType, cancellationToken).ConfigureAwait(false);
                }
            }
        }
    }
}
