using System;
using System.Data;
using System.Data.Common;
using System.Data.Entity;
using System.Data.Entity.Infrastructure;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;
using Z.EntityFramework.Extensions;
using Z.EntityFramework.Extensions.Core.SchemaObjectModel;

/// <summary>
/// Extension methods to run SQL commands against a Database and map the result.
/// </summary>
public static partial class DatabaseExtensions
{
    /// <summary>
    /// SQL Query and return the first row as an entity using a async query
    /// </summary>
    /// <typeparam name="T">The type of entity.</typeparam>
    /// <param name="database">The database.</param>
    /// <param name="actionCommand">The action command.</param>
    /// <param name="cancellationToken">A token to cancel the asynchronous operation.</param>
    public static async Task<T> SqlQueryEntityAsync<T>(this Database database, Action<DbCommand> actionCommand, CancellationToken cancellationToken) where T: new()
    {
        // Disposing the container at the end of the block ends its hold on the context's
        // connection.
        using (var container = new EntityConnectionContainer(database.GetDbContext()))
        {
            // The entity is looked up by the simple type name of T only, so T's name must match an
            // entity type in the context's model.
            var typeEntity = EntityMetadataLocator.GetEntityType(container.Context, typeof(T).Name);
            if(typeEntity==null)
                throw new Exception(string.Format("Entity:{0} not found in DbContext.", typeof(T).Name));

            using (var cmd = container.CreateCommand())
            {
                // set timeout
                if (((IObjectContextAdapter)database).ObjectContext.CommandTimeout != null)
                    cmd.CommandTimeout = ((IObjectContextAdapter)database).ObjectContext.CommandTimeout.Value;

                // set transaction
                if (database.GetDbTransaction() != null)
                    cmd.Transaction = database.GetDbTransaction();

                // The caller's action runs after the timeout and transaction are set, so it can
                // set the command text and parameters and can also override either value.
                actionCommand(cmd);

                // The connection is opened only when closed, so a connection the context already
                // holds open, such as one carrying the current transaction, is reused as is.
                if (container.State == ConnectionState.Closed)
                    await container.OpenAsync(cancellationToken).ConfigureAwait(false);

                using (var dr = await cmd.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false))
                {
                    // Advances the reader onto the first row; only that row is mapped, and any
                    // further rows are dropped when the reader is disposed.
                    if (!await dr.ReadAsync(cancellationToken).ConfigureAwait(false))
                        return default(T);
                    // Columns are mapped through the entity's model mapping rather than by
                    // property name, so this can differ from SqlQueryAsync for the same T.
                    return EntityReaderMapper.MapRecordByMapping<T>(dr, typeEntity);
                }
            }
        }
    }

    /// <summary>
    /// SQL Query and return the first row as a different class using a async query
    /// </summary>
    /// <typeparam name="T">The type of entity.</typeparam>
    /// <param name="database">The database.</param>
    /// <param name="actionCommand">The action command.</param>
    /// <param name="cancellationToken">A token to cancel the asynchronous operation.</param>
    public static async Task<T> SqlQueryAsync<T>(this Database database, Action<DbCommand> actionCommand, CancellationToken cancellationToken) where T:new()
    {
        using (var container = new EntityConnectionContainer(database.GetDbContext()))
        using (var cmd = container.CreateCommand())
        {
            // set timeout
            if (((IObjectContextAdapter)database).ObjectContext.CommandTimeout != null)
                cmd.CommandTimeout = ((IObjectContextAdapter)database).ObjectContext.CommandTimeout.Value;

            // set transaction
            if (database.GetDbTransaction() != null)
                cmd.Transaction = database.GetDbTransaction();

            actionCommand(cmd);

            if (container.State == ConnectionState.Closed)
                await container.OpenAsync(cancellationToken).ConfigureAwait(false);
            
            using (var dr = await cmd.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false))
            {
                if (!await dr.ReadAsync(cancellationToken).ConfigureAwait(false))
                    return default(T);
                // Columns are mapped straight onto T, which need not be part of the model; the
                // new() constraint lets the mapper create the instance.
                return EntityReaderMapper.MapRecord<T>(dr);
            }
        }
    }

    /// <summary>
    /// SQL Query and return the first row as a dynamic object using a async query
    /// </summary>
    /// <param name="database">The database.</param>
    /// <param name="actionCommand">The action command.</param>
    /// <param name="cancellationToken">A token to cancel the asynchronous operation.</param>
    public static async Task<object> SqlQueryExpandoAsync(this Database database, Action<DbCommand> actionCommand, CancellationToken cancellationToken)
    {
        using (var container = new EntityConnectionContainer(database.GetDbContext()))
        using (var cmd = container.CreateCommand())
        {
            // set timeout
            if (((IObjectContextAdapter)database).ObjectContext.CommandTimeout != null)
                cmd.CommandTimeout = ((IObjectContextAdapter)database).ObjectContext.CommandTimeout.Value;

            // set transaction
            if (database.GetDbTransaction() != null)
                cmd.Transaction = database.GetDbTransaction();

            actionCommand(cmd);

            if (container.State == ConnectionState.Closed)
                await container.OpenAsync(cancellationToken).ConfigureAwait(false);

            using (var dr = await cmd.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false))
            {
                if (!await dr.ReadAsync(cancellationToken).ConfigureAwait(false))
                    return null;
                // Builds a dynamic object from the current row's columns, so no type or model
                // lookup is needed.
                return EntityReaderMapper.ToExpando(dr);
            }
        }
    }
}
