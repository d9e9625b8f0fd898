/*
 * Three asynchronous extensions on an Entity Framework Database run a raw command that the caller
 * builds and turn its rows into results. The first returns a DataTable, the second a sequence of T
 * mapped from the reader, and the third a sequence of T mapped against the context's conceptual
 * entity type named like T. Each copies the database's command timeout and current transaction
 * onto the command before calling the caller's callback. Each then opens the connection only if it
 * is closed and executes through the interception dispatcher, so registered command interceptors
 * observe the call.
 */
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.Entity;
using System.Data.Entity.Infrastructure.Interception;
using System.Data.Entity.Core.EntityClient;
using System.Data.Entity.Core.Objects;
using System.Threading;
using System.Threading.Tasks;
using Z.EntityFramework.Extensions;

public static partial class DatabaseExtensions
{
  

		/// <summary>
		/// DataTable.Load pulls the rows into memory before the reader is disposed, so the returned
		/// table stays usable afterward.
		/// </summary>
		public static async System.Threading.Tasks.Task<System.Data.DataTable> SqlQueryAsync(this System.Data.Entity.Database source, System.Action<System.Data.Common.DbCommand> beforeExecuting, System.Threading.CancellationToken cancellationToken)
		{
			using (EntityConnectionContainer container = new EntityConnectionContainer(source.GetDbContext()))
			using (var command = container.CreateCommand())
			{
				// setup parameter
				if (source.CommandTimeout != null)
					command.CommandTimeout = source.CommandTimeout.Value;

				// transaction
				if (source.GetDbTransaction() != null)
					command.Transaction = source.GetDbTransaction();

				// custom
				beforeExecuting(command);

				// The callback runs after the timeout and transaction are copied, so it can
				// override either, and the command text is left to it. The open is skipped when
				// the connection is already open, so an existing open state is left as it is.
				if(container.State == ConnectionState.Closed)
				{
				await container.OpenAsync(cancellationToken).ConfigureAwait(false);
				}

			    var dataTable = new System.Data.DataTable();

			    var interceptionContext = new DbCommandInterceptionContext(InterceptionContextFactory.CreateInterceptionContext(DbContextExtensions.GetObjectContext(source.GetDbContext())));
				
			    // Dispatching through DbInterception rather than calling the command's own reader
			    // method lets interceptors registered with Entity Framework see this execution.
			    using (var reader = await DbInterception.Dispatch.Command.ReaderAsync(command, interceptionContext, cancellationToken)
																			   .ConfigureAwait(false))
				{
				dataTable.Load(reader);
				return dataTable;
				}
			}
		}

		public static async System.Threading.Tasks.Task<System.Collections.Generic.IEnumerable<T>> SqlQueryAsync<T>(this System.Data.Entity.Database source, System.Action<System.Data.Common.DbCommand> beforeExecuting, System.Threading.CancellationToken cancellationToken) where T : new()
		{
			using (EntityConnectionContainer container = new EntityConnectionContainer(source.GetDbContext()))
			using (var command = container.CreateCommand())
			{
				// setup parameter
				if (source.CommandTimeout != null)
					command.CommandTimeout = source.CommandTimeout.Value;

				// transaction
				if (source.GetDbTransaction() != null)
					command.Transaction = source.GetDbTransaction();

				// custom
				beforeExecuting(command);

				if(container.State == ConnectionState.Closed)
				{
				await container.OpenAsync(cancellationToken).ConfigureAwait(false);
				}

			    var interceptionContext = new DbCommandInterceptionContext(InterceptionContextFactory.CreateInterceptionContext(DbContextExtensions.GetObjectContext(source.GetDbContext())));
                
			    using (var sqlReader = await DbInterception.Dispatch.Command.ReaderAsync(command, interceptionContext, cancellationToken)
			                                                                       .ConfigureAwait(false))
			    {
			        // The await sits inside the using, so the reader is disposed only after
			        // mapping has finished with it. Returning the task without awaiting would
			        // dispose the reader first.
			        return await DataReaderExtensions.MapReaderToListAsync<T>(sqlReader, cancellationToken).ConfigureAwait(false);
			    }
			}
		}

		public static async System.Threading.Tasks.Task<System.Collections.Generic.IEnumerable<T>> SqlQueryWithEntityTypeAsync<T>(this System.Data.Entity.Database source, System.Action<System.Data.Common.DbCommand> beforeExecuting, System.Threading.CancellationToken cancellationToken) where T : new()
		{
			// Only the simple type name is used, so types with the same name in different
			// namespaces produce the same lookup string.
			string entityAlias = typeof(T).Name;

			using (var container = new EntityConnectionContainer(source.GetDbContext()))
			{
				var entityType = ModelResourceExtensions.GetConceptualEntityType(container.Context, entityAlias);

				// The lookup runs before any command is created or the connection opened, so an
				// unknown type fails with an exception without touching the database.
				if (entityType == null)
				{
					throw new System.Exception(string.Format("Entity:{0} not found in DbContext.", entityAlias));
				}

			    using (var command = container.CreateCommand())
			    {
				    // setup parameter
				    if (source.CommandTimeout != null)
					    command.CommandTimeout = source.CommandTimeout.Value;

				    // transaction
				    if (source.GetDbTransaction() != null)
					    command.Transaction = source.GetDbTransaction();

				    // custom
				    beforeExecuting(command);

				    if (container.State == ConnectionState.Closed)
				    {
					    await container.OpenAsync(cancellationToken).ConfigureAwait(false);
				    }

			        var interceptionContext = new DbCommandInterceptionContext(InterceptionContextFactory.CreateInterceptionContext(DbContextExtensions.GetObjectContext(source.GetDbContext())));

			        using (var sqlReader = await DbInterception.Dispatch.Command.ReaderAsync(command, interceptionContext, cancellationToken)
			                                            .ConfigureAwait(false))
			        {
			            // Unlike the overload above, the mapper also receives the entity type
			            // found for T.
			            return await DataReaderExtensions.MapReaderWithSchemaToListAsync<T>(sqlReader, entityType, cancellationToken).ConfigureAwait(false);
			        }
			    }
			}
		}
}
