/*
 * Async extension methods on a Database that run a raw command on the context's own connection and
 * return the result as a mapped entity, one dynamic row, a list of dynamic rows or an affected-row
 * count. Each method builds its command the same way. It takes the ObjectContext command timeout
 * when one is set and the transaction from GetDbTransaction when there is one, then hands the
 * command to the caller's callback. The connection is opened after that, and only if it is closed.
 * EntityConnectionContainer closes it on dispose only when it opened it, so a connection the
 * caller had already opened stays open.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.Entity;
using System.Threading;
using System.Threading.Tasks;
using Z.EntityFramework.Extensions;
using Z.EntityFramework.Extensions.Core.SchemaObjectModel;

namespace Z.EntityFramework.Extensions;

public static partial class DatabaseExtensions
{
	/// <summary>
	/// Maps only the first result row onto a T, using the conceptual entity type named
	/// typeof(T).Name; any further rows are ignored.
	/// </summary>
	public static async Task<T> ExecuteStoreQueryAsync<T>(this Database obj, Action<DbCommand> commandOptions, CancellationToken cancellationToken = default(CancellationToken)) where T : new()
	{
		using (EntityConnectionContainer entityConnectionContainer = new EntityConnectionContainer(GetDbContext(obj)))
		{
			// The entity type is looked up before any command is created, so an unknown type
			// throws without opening the connection.
			SchemaEntityType schemaEntityType = EdmxMetadataExtensions.GetConceptualEntityType(entityConnectionContainer.Context, typeof(T).Name);
			if (schemaEntityType == null)
			{
				throw new Exception(string.Format("Entity:{0} not found in DbContext.", typeof(T).Name));
			}
			using (DbCommand dbCommand = entityConnectionContainer.CreateCommand())
			{
				// A null timeout leaves the provider's default timeout on the command.
				int? commandTimeout = ((System.Data.Entity.Infrastructure.IObjectContextAdapter)GetDbContext(obj)).ObjectContext.CommandTimeout;
				if (commandTimeout.HasValue)
				{
					dbCommand.CommandTimeout = ((System.Data.Entity.Infrastructure.IObjectContextAdapter)GetDbContext(obj)).ObjectContext.CommandTimeout.Value;
				}
				// When GetDbTransaction returns a transaction, the command is enlisted in it;
				// otherwise the command runs without one.
				if (GetDbTransaction(obj) != null)
				{
					dbCommand.Transaction = GetDbTransaction(obj);
				}
				// The callback runs before the connection is opened, so it works on a command
				// whose connection may still be closed. Because it runs last, it can also replace
				// the timeout and transaction set above.
				commandOptions.Invoke(dbCommand);
				// An already open connection is used as it is, and the container leaves it open on
				// dispose.
				if (entityConnectionContainer.State == ConnectionState.Closed)
				{
					await entityConnectionContainer.OpenAsync(cancellationToken).ConfigureAwait(false);
				}
				// The reader is disposed before the command and the container, so a connection
				// opened here is closed only after reading ends.
				using (DbDataReader dataReader = await dbCommand.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false))
				{
					// An empty result gives the default value instead of mapping a reader
					// positioned on no row.
					if (!await dataReader.ReadAsync(cancellationToken).ConfigureAwait(false))
						return default(T);
					return DataReaderExtensions.MapToObjectWithSchema<T>(dataReader, schemaEntityType);
				}
			}
		}
	}

	/// <summary>
	/// Returns the first row as an expando object, or null when there is no row; later rows are
	/// ignored.
	/// </summary>
	public static async Task<object> ExecuteStoreQueryFirstAsync(this Database obj, Action<DbCommand> commandOptions, CancellationToken cancellationToken = default(CancellationToken))
	{
		using (EntityConnectionContainer entityConnectionContainer = new EntityConnectionContainer(GetDbContext(obj)))
		{
			using (DbCommand dbCommand = entityConnectionContainer.CreateCommand())
			{
				int? commandTimeout = ((System.Data.Entity.Infrastructure.IObjectContextAdapter)GetDbContext(obj)).ObjectContext.CommandTimeout;
				if (commandTimeout.HasValue)
				{
					dbCommand.CommandTimeout = ((System.Data.Entity.Infrastructure.IObjectContextAdapter)GetDbContext(obj)).ObjectContext.CommandTimeout.Value;
				}
				if (GetDbTransaction(obj) != null)
				{
					dbCommand.Transaction = GetDbTransaction(obj);
				}
				commandOptions.Invoke(dbCommand);
				if (entityConnectionContainer.State == ConnectionState.Closed)
				{
					await entityConnectionContainer.OpenAsync(cancellationToken).ConfigureAwait(false);
				}
				using (DbDataReader dataReader = await dbCommand.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false))
				{
					// Zero rows give null instead of running ToExpando on a reader positioned
					// before any row.
					if (!await dataReader.ReadAsync(cancellationToken).ConfigureAwait(false))
						return null;
					return DataReaderExtensions.ToExpando(dataReader);
				}
			}
		}
	}

	/// <summary>
	/// Reads all rows through ToExpandoListAsync, which gets the same cancellation token.
	/// </summary>
	public static async Task<IEnumerable<object>> ExecuteStoreQueryAsync(this Database obj, Action<DbCommand> commandOptions, CancellationToken cancellationToken = default(CancellationToken))
	{
		using (EntityConnectionContainer entityConnectionContainer = new EntityConnectionContainer(GetDbContext(obj)))
		{
			using (DbCommand dbCommand = entityConnectionContainer.CreateCommand())
			{
				int? commandTimeout = ((System.Data.Entity.Infrastructure.IObjectContextAdapter)GetDbContext(obj)).ObjectContext.CommandTimeout;
				if (commandTimeout.HasValue)
				{
					dbCommand.CommandTimeout = ((System.Data.Entity.Infrastructure.IObjectContextAdapter)GetDbContext(obj)).ObjectContext.CommandTimeout.Value;
				}
				if (GetDbTransaction(obj) != null)
				{
					dbCommand.Transaction = GetDbTransaction(obj);
				}
				commandOptions.Invoke(dbCommand);
				if (entityConnectionContainer.State == ConnectionState.Closed)
				{
					await entityConnectionContainer.OpenAsync(cancellationToken).ConfigureAwait(false);
				}
				using (DbDataReader dataReader = await dbCommand.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false))
				{
					return await DataReaderExtensions.ToExpandoListAsync(dataReader, cancellationToken).ConfigureAwait(false);
				}
			}
		}
	}

	/// <summary>
	/// Runs the command without a reader and returns the count that ExecuteNonQueryAsync reports.
	/// </summary>
	public static async Task<int> ExecuteSqlCommandAsync(this Database obj, Action<DbCommand> commandOptions, CancellationToken cancellationToken = default(CancellationToken))
	{
		using (EntityConnectionContainer entityConnectionContainer = new EntityConnectionContainer(GetDbContext(obj)))
		{
			using (DbCommand dbCommand = entityConnectionContainer.CreateCommand())
			{
				int? commandTimeout = ((System.Data.Entity.Infrastructure.IObjectContextAdapter)GetDbContext(obj)).ObjectContext.CommandTimeout;
				if (commandTimeout.HasValue)
				{
					dbCommand.CommandTimeout = ((System.Data.Entity.Infrastructure.IObjectContextAdapter)GetDbContext(obj)).ObjectContext.CommandTimeout.Value;
				}
				if (GetDbTransaction(obj) != null)
				{
					dbCommand.Transaction = GetDbTransaction(obj);
				}
				commandOptions.Invoke(dbCommand);
				if (entityConnectionContainer.State == ConnectionState.Closed)
				{
					await entityConnectionContainer.OpenAsync(cancellationToken).ConfigureAwait(false);
				}
				// The result is awaited inside the using blocks, so the command is disposed, and a
				// connection opened here is closed, only after the statement finishes.
				return await dbCommand.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
			}
		}
	}
}
