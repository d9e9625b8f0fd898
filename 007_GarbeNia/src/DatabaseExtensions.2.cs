/*
 * Three async extension methods on Database run a caller-configured command and turn at most the
 * first row of its result into one value: a new T, a T mapped together with the conceptual entity
 * type found by T's class name, or an object from ReadExpando. Each follows the same order: wrap
 * the context's connection, create a command, copy the database's timeout and current transaction
 * onto it, let the caller configure it, open the connection only if it is closed, then execute
 * through EF's interception dispatcher. Rows after the first are never read.
 */
using System.Data.Common;
using System.Data.Entity.Infrastructure.Interception;
using Z.EntityFramework.Extensions;
using Z.EntityFramework.Extensions.Core;
using Z.EntityFramework.Extensions.Core.Mapping;
using Z.EntityFramework.Extensions.Core.SchemaObjectModel;
using System;
using System.Data;
using System.Data.Entity;
using System.Data.Entity.Core;
using System.Data.Entity.Core.Common;
using System.Data.Entity.Core.Metadata.Edm;
using System.Data.Entity.Core.Objects;
using System.Data.Entity.Core.Objects.DataClasses;
using System.Data.Entity.Infrastructure;
using System.Data.Entity.Infrastructure.DependencyResolution;
using System.Data.SqlClient;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;



public static partial class DatabaseExtensions
{
	/// <summary>
	/// Runs the caller's command and maps only the first row to a new T. An empty result set
	/// returns the default of T without reaching the mapper.
	/// </summary>
	public async static Task<T> SqlQueryAsync<T>(this Database database, Action<DbCommand> commandAction, CancellationToken cancellationToken) where T : new()
	{
		using EntityConnectionContainer connectionContainer = new EntityConnectionContainer(GetDbContext(database));

		using DbCommand command = connectionContainer.CreateCommand();
		// The timeout is copied before commandAction runs, so the caller's action can still
		// override it.
		if (database.CommandTimeout != null)
		{
			command.CommandTimeout = database.CommandTimeout.Value;
		}

		// GetDbTransaction is called twice here, once to test and once to assign; with no current
		// transaction the command keeps its own.
		if (GetDbTransaction(database) != null)
		{
			command.Transaction = GetDbTransaction(database);
		}

		// The caller sets the command text, type and parameters here; because this runs last,
		// anything it sets wins over the values copied above.
		commandAction(command);

		// Only a closed connection is opened, so a connection that is already open is reused as it
		// is.
		if (connectionContainer.State == ConnectionState.Closed)
		{
			await connectionContainer.OpenAsync(cancellationToken).ConfigureAwait(false);
		}

		var interceptionContext = new DbCommandInterceptionContext(InterceptionContextFactory.CreateInterceptionContext(DbContextExtensions.GetObjectContext(GetDbContext(database))));

		// Executing through DbInterception.Dispatch rather than calling the command directly lets
		// registered EF command interceptors see the call.
		DbDataReader reader = await DbInterception.Dispatch.Command.ReaderAsync(command, interceptionContext, cancellationToken).ConfigureAwait(false);

		try
		{
			// An empty result returns default(T), which is null for reference types, and the
			// mapper is never called.
			if (!await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
			{
				return default(T);
			}

			// Only the current row is mapped; further rows are left unread.
			T instance = DataReaderExtensions.MapReaderToObject<T>(reader);
			return instance;
		}
		finally
		{
			// The reader is disposed here, before the using declarations dispose the command and
			// then the connection container.
			reader?.Dispose();
		}
	}

	/// <summary>
	/// Works like SqlQueryAsync&lt;T&gt;, but the entity type is looked up by T's simple name
	/// before any command is created, so an unknown T throws and no query is sent.
	/// </summary>
	public async static Task<T> SqlQueryEntityAsync<T>(this Database database, Action<DbCommand> commandAction, CancellationToken cancellationToken) where T : new()
	{
		using EntityConnectionContainer connectionContainer = new EntityConnectionContainer(GetDbContext(database));

		SchemaEntityType entityInfoFinal = ModelResourceExtensions.GetConceptualEntityType(connectionContainer.Context, typeof(T).Name);

		if (entityInfoFinal == null)
		{
			throw new Exception(string.Format("Entity:{0} not found in DbContext.", typeof(T).Name));
		}

		using DbCommand command = connectionContainer.CreateCommand();
		if (database.CommandTimeout != null)
		{
			command.CommandTimeout = database.CommandTimeout.Value;
		}

		if (GetDbTransaction(database) != null)
		{
			command.Transaction = GetDbTransaction(database);
		}

		commandAction(command);

		if (connectionContainer.State == ConnectionState.Closed)
		{
			await connectionContainer.OpenAsync(cancellationToken).ConfigureAwait(false);
		}

		var interceptionContext = new DbCommandInterceptionContext(InterceptionContextFactory.CreateInterceptionContext(DbContextExtensions.GetObjectContext(GetDbContext(database))));

		DbDataReader reader = await DbInterception.Dispatch.Command.ReaderAsync(command, interceptionContext, cancellationToken).ConfigureAwait(false);

		try
		{
			if (!await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
			{
				return default(T);
			}

			// The entity type resolved above is passed to the mapper together with the reader.
			T instance = DataReaderExtensions.MapReaderToObjectWithSchema<T>(reader, entityInfoFinal);
			return instance;
		}
		finally
		{
			reader?.Dispose();
		}
	}

	/// <summary>
	/// This untyped variant returns null for an empty result; otherwise it returns the first row as
	/// read by ReadExpando.
	/// </summary>
	public async static Task<object> SqlQueryAsync(this Database database, Action<DbCommand> commandAction, CancellationToken cancellationToken)
	{
		using EntityConnectionContainer connectionContainer = new EntityConnectionContainer(GetDbContext(database));

		using DbCommand command = connectionContainer.CreateCommand();
		if (database.CommandTimeout != null)
		{
			command.CommandTimeout = database.CommandTimeout.Value;
		}

		if (GetDbTransaction(database) != null)
		{
			command.Transaction = GetDbTransaction(database);
		}

		commandAction(command);

		if (connectionContainer.State == ConnectionState.Closed)
		{
			await connectionContainer.OpenAsync(cancellationToken).ConfigureAwait(false);
		}

		var interceptionContext = new DbCommandInterceptionContext(InterceptionContextFactory.CreateInterceptionContext(DbContextExtensions.GetObjectContext(GetDbContext(database))));

		DbDataReader reader = await DbInterception.Dispatch.Command.ReaderAsync(command, interceptionContext, cancellationToken).ConfigureAwait(false);

		try
		{
			if (!await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
			{
				return null;
			}

			object instance = DataReaderExtensions.ReadExpando(reader);
			return instance;
		}
		finally
		{
			reader?.Dispose();
		}
	}
}
