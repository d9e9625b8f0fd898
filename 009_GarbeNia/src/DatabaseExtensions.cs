/*
 * Adds asynchronous extension methods on the Entity Framework Database that run a SQL command and
 * return its result as a typed entity, a dynamic object, a sequence of dynamic objects, a row
 * count, or through a caller-supplied reader callback. Most families are a ladder of overloads:
 * the short ones fill in CommandType.Text, a null parameter array and a null transaction, then
 * forward to one full overload for that family. That full overload wraps its arguments in an
 * Action<DbCommand> that configures a command. The Action-based overload then passes that
 * configurator and the cancellation token to a lower-level extension method that runs it. No state
 * is kept between calls; everything a call needs travels in the captured arguments.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.Entity;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace Z.EntityFramework.Extensions;

public static partial class DatabaseExtensions
	{
		/// <summary>
		/// Shortest entity overload: plain SQL text with no parameters and no transaction. The
		/// defaulted token is CancellationToken.None, so the call cannot be cancelled unless a
		/// token is passed. The new() constraint means T must have a public parameterless
		/// constructor.
		/// </summary>
		public static Task<T> ExecuteEntityAsync<T>(this Database @this, string cmdText, System.Threading.CancellationToken cancellationToken = default(System.Threading.CancellationToken)) where T : new()
		{
			return ExecuteEntityAsync<T>(@this, cmdText, null, CommandType.Text, null, cancellationToken);
		}

		/// <summary>
		/// Same as the text-only form but passes the given transaction on. ADO.NET providers
		/// generally reject a transaction that belongs to a different connection from the one the
		/// command runs on.
		/// </summary>
		public static Task<T> ExecuteEntityAsync<T>(this Database @this, string cmdText, DbTransaction transaction, System.Threading.CancellationToken cancellationToken = default(System.Threading.CancellationToken)) where T : new()
		{
			return ExecuteEntityAsync<T>(@this, cmdText, null, CommandType.Text, transaction, cancellationToken);
		}

		/// <summary>
		/// Lets the caller choose the CommandType. With CommandType.StoredProcedure, cmdText is the
		/// procedure name rather than a SQL statement.
		/// </summary>
		public static Task<T> ExecuteEntityAsync<T>(this Database @this, string cmdText, CommandType commandType, System.Threading.CancellationToken cancellationToken = default(System.Threading.CancellationToken)) where T : new()
		{
			return ExecuteEntityAsync<T>(@this, cmdText, null, commandType, null, cancellationToken);
		}

		public static Task<T> ExecuteEntityAsync<T>(this Database @this, string cmdText, CommandType commandType, DbTransaction transaction, System.Threading.CancellationToken cancellationToken = default(System.Threading.CancellationToken)) where T : new()
		{
			return ExecuteEntityAsync<T>(@this, cmdText, null, commandType, transaction, cancellationToken);
		}

		/// <summary>
		/// Parameterised text query with no transaction; the array is forwarded as is.
		/// </summary>
		public static Task<T> ExecuteEntityAsync<T>(this Database @this, string cmdText, DbParameter[] parameters, System.Threading.CancellationToken cancellationToken = default(System.Threading.CancellationToken)) where T : new()
		{
			return ExecuteEntityAsync<T>(@this, cmdText, parameters, CommandType.Text, null, cancellationToken);
		}

		public static Task<T> ExecuteEntityAsync<T>(this Database @this, string cmdText, DbParameter[] parameters, DbTransaction transaction, System.Threading.CancellationToken cancellationToken = default(System.Threading.CancellationToken)) where T : new()
		{
			return ExecuteEntityAsync<T>(@this, cmdText, parameters, CommandType.Text, transaction, cancellationToken);
		}

		/// <summary>
		/// Covers parameters plus an explicit command type, with the transaction left null.
		/// Together these seven overloads cover every combination of parameters, command type and
		/// transaction short of all three.
		/// </summary>
		public static Task<T> ExecuteEntityAsync<T>(this Database @this, string cmdText, DbParameter[] parameters, CommandType commandType, System.Threading.CancellationToken cancellationToken = default(System.Threading.CancellationToken)) where T : new()
		{
			return ExecuteEntityAsync<T>(@this, cmdText, parameters, commandType, null, cancellationToken);
		}

		/// <summary>
		/// Root of the mapped-entity path. Nothing is executed in this method itself; it returns
		/// the task from ExecuteFirstByTypeAsync directly, without awaiting it.
		/// </summary>
		public static Task<T> ExecuteEntityWithMappingAsync<T>(this Database @this, Action<DbCommand> commandFactory, System.Threading.CancellationToken cancellationToken = default(System.Threading.CancellationToken)) where T : new()
		{
			return @this.ExecuteFirstByTypeAsync<T>(commandFactory, cancellationToken);
		}

		/// <summary>
		/// Full overload of the mapped-entity family; every shorter ExecuteEntityWithMappingAsync
		/// overload below ends here with its defaults filled in.
		/// </summary>
		public static Task<T> ExecuteEntityWithMappingAsync<T>(this Database @this, string cmdText, DbParameter[] parameters, CommandType commandType, DbTransaction transaction, System.Threading.CancellationToken cancellationToken = default(System.Threading.CancellationToken)) where T : new()
		{
			// No command is touched yet. The lambda captures the four arguments and configures
			// whatever command the callee later passes in.
			return @this.ExecuteEntityWithMappingAsync<T>((DbCommand command) =>
			{
				command.CommandText = cmdText;
				command.CommandType = commandType;
				// A null transaction leaves the command's Transaction property as it was rather
				// than clearing it.
				if (transaction != null)
				{
					command.Transaction = transaction;
				}
				// Null and an empty array end the same way, with no parameters added. Each
				// DbParameter instance from the array is added itself, not a copy, and in array
				// order. Order matters for providers that bind placeholders by position.
				if (parameters != null)
				{
					DbParameter[] array = parameters;
					// Because the caller's own parameter objects are attached, a provider such as
					// SqlClient rejects a parameter already held by another command's collection.
					// Reusing one array across overlapping calls can therefore fail.
					foreach (DbParameter dbp in array)
					{
						command.Parameters.Add(dbp);
					}
				}
			}, cancellationToken);
		}

		/// <summary>
		/// Text command with no parameters and no transaction. For example,
		/// ExecuteEntityWithMappingAsync&lt;T&gt;(db, sql) becomes the full call with (db, sql,
		/// null, CommandType.Text, null, token).
		/// </summary>
		public static Task<T> ExecuteEntityWithMappingAsync<T>(this Database @this, string cmdText, System.Threading.CancellationToken cancellationToken = default(System.Threading.CancellationToken)) where T : new()
		{
			return ExecuteEntityWithMappingAsync<T>(@this, cmdText, null, CommandType.Text, null, cancellationToken);
		}

		public static Task<T> ExecuteEntityWithMappingAsync<T>(this Database @this, string cmdText, DbTransaction transaction, System.Threading.CancellationToken cancellationToken = default(System.Threading.CancellationToken)) where T : new()
		{
			return ExecuteEntityWithMappingAsync<T>(@this, cmdText, null, CommandType.Text, transaction, cancellationToken);
		}

		public static Task<T> ExecuteEntityWithMappingAsync<T>(this Database @this, string cmdText, CommandType commandType, System.Threading.CancellationToken cancellationToken = default(System.Threading.CancellationToken)) where T : new()
		{
			return ExecuteEntityWithMappingAsync<T>(@this, cmdText, null, commandType, null, cancellationToken);
		}

		public static Task<T> ExecuteEntityWithMappingAsync<T>(this Database @this, string cmdText, CommandType commandType, DbTransaction transaction, System.Threading.CancellationToken cancellationToken = default(System.Threading.CancellationToken)) where T : new()
		{
			return ExecuteEntityWithMappingAsync<T>(@this, cmdText, null, commandType, transaction, cancellationToken);
		}

		/// <summary>
		/// Parameterised text query without a transaction. The array is enumerated only when the
		/// configurator above runs against a command, not when this method is called.
		/// </summary>
		public static Task<T> ExecuteEntityWithMappingAsync<T>(this Database @this, string cmdText, DbParameter[] parameters, System.Threading.CancellationToken cancellationToken = default(System.Threading.CancellationToken)) where T : new()
		{
			return ExecuteEntityWithMappingAsync<T>(@this, cmdText, parameters, CommandType.Text, null, cancellationToken);
		}

		public static Task<T> ExecuteEntityWithMappingAsync<T>(this Database @this, string cmdText, DbParameter[] parameters, DbTransaction transaction, System.Threading.CancellationToken cancellationToken = default(System.Threading.CancellationToken)) where T : new()
		{
			return ExecuteEntityWithMappingAsync<T>(@this, cmdText, parameters, CommandType.Text, transaction, cancellationToken);
		}

		public static Task<T> ExecuteEntityWithMappingAsync<T>(this Database @this, string cmdText, DbParameter[] parameters, CommandType commandType, System.Threading.CancellationToken cancellationToken = default(System.Threading.CancellationToken)) where T : new()
		{
			return ExecuteEntityWithMappingAsync<T>(@this, cmdText, parameters, commandType, null, cancellationToken);
		}

		/// <summary>
		/// Single dynamic result: returns the Task&lt;object&gt; from ExecuteStoreQueryFirstAsync
		/// unchanged. The object's runtime type is whatever that call produces; nothing here
		/// converts it.
		/// </summary>
		public static Task<object> ExecuteExpandoObjectAsync(this Database @this, Action<DbCommand> commandFactory, System.Threading.CancellationToken cancellationToken = default(System.Threading.CancellationToken))
		{
			return @this.ExecuteStoreQueryFirstAsync(commandFactory, cancellationToken);
		}

		/// <summary>
		/// Full overload for the single-object form. It builds the same configurator as the
		/// mapped-entity family, so the command setup rules are identical across families.
		/// </summary>
		public static Task<object> ExecuteExpandoObjectAsync(this Database @this, string cmdText, DbParameter[] parameters, CommandType commandType, DbTransaction transaction, System.Threading.CancellationToken cancellationToken = default(System.Threading.CancellationToken))
		{
			return @this.ExecuteExpandoObjectAsync((DbCommand command) =>
			{
				command.CommandText = cmdText;
				command.CommandType = commandType;
				// As in the other configurators, the transaction is assigned only when one was
				// supplied.
				if (transaction != null)
				{
					command.Transaction = transaction;
				}
				if (parameters != null)
				{
					DbParameter[] array = parameters;
					foreach (DbParameter dbp in array)
					{
						command.Parameters.Add(dbp);
					}
				}
			}, cancellationToken);
		}

		/// <summary>
		/// The convenience forms from here to the end of this family differ only in which of
		/// parameters, command type and transaction they default.
		/// </summary>
		public static Task<object> ExecuteExpandoObjectAsync(this Database @this, string cmdText, System.Threading.CancellationToken cancellationToken = default(System.Threading.CancellationToken))
		{
			return ExecuteExpandoObjectAsync(@this, cmdText, null, CommandType.Text, null, cancellationToken);
		}

		public static Task<object> ExecuteExpandoObjectAsync(this Database @this, string cmdText, DbTransaction transaction, System.Threading.CancellationToken cancellationToken = default(System.Threading.CancellationToken))
		{
			return ExecuteExpandoObjectAsync(@this, cmdText, null, CommandType.Text, transaction, cancellationToken);
		}

		public static Task<object> ExecuteExpandoObjectAsync(this Database @this, string cmdText, CommandType commandType, System.Threading.CancellationToken cancellationToken = default(System.Threading.CancellationToken))
		{
			return ExecuteExpandoObjectAsync(@this, cmdText, null, commandType, null, cancellationToken);
		}

		public static Task<object> ExecuteExpandoObjectAsync(this Database @this, string cmdText, CommandType commandType, DbTransaction transaction, System.Threading.CancellationToken cancellationToken = default(System.Threading.CancellationToken))
		{
			return ExecuteExpandoObjectAsync(@this, cmdText, null, commandType, transaction, cancellationToken);
		}

		public static Task<object> ExecuteExpandoObjectAsync(this Database @this, string cmdText, DbParameter[] parameters, System.Threading.CancellationToken cancellationToken = default(System.Threading.CancellationToken))
		{
			return ExecuteExpandoObjectAsync(@this, cmdText, parameters, CommandType.Text, null, cancellationToken);
		}

		public static Task<object> ExecuteExpandoObjectAsync(this Database @this, string cmdText, DbParameter[] parameters, DbTransaction transaction, System.Threading.CancellationToken cancellationToken = default(System.Threading.CancellationToken))
		{
			return ExecuteExpandoObjectAsync(@this, cmdText, parameters, CommandType.Text, transaction, cancellationToken);
		}

		public static Task<object> ExecuteExpandoObjectAsync(this Database @this, string cmdText, DbParameter[] parameters, CommandType commandType, System.Threading.CancellationToken cancellationToken = default(System.Threading.CancellationToken))
		{
			return ExecuteExpandoObjectAsync(@this, cmdText, parameters, commandType, null, cancellationToken);
		}

		/// <summary>
		/// Multi-row dynamic result: forwards to ExecuteStoreQueryAsync and returns its
		/// Task&lt;IEnumerable&lt;object&gt;&gt; unchanged.
		/// </summary>
		public static Task<IEnumerable<object>> ExecuteExpandoObjectsAsync(this Database @this, Action<DbCommand> commandFactory, System.Threading.CancellationToken cancellationToken = default(System.Threading.CancellationToken))
		{
			return @this.ExecuteStoreQueryAsync(commandFactory, cancellationToken);
		}

		/// <summary>
		/// Full overload of the sequence form. Its configurator matches the single-object form, so
		/// the only difference between the two is which executor receives it.
		/// </summary>
		public static Task<IEnumerable<object>> ExecuteExpandoObjectsAsync(this Database @this, string cmdText, DbParameter[] parameters, CommandType commandType, DbTransaction transaction, System.Threading.CancellationToken cancellationToken = default(System.Threading.CancellationToken))
		{
			return @this.ExecuteExpandoObjectsAsync((DbCommand command) =>
			{
				command.CommandText = cmdText;
				command.CommandType = commandType;
				if (transaction != null)
				{
					command.Transaction = transaction;
				}
				// Parameters are added after CommandText and CommandType are set, and are skipped
				// entirely when the array is null.
				if (parameters != null)
				{
					DbParameter[] array = parameters;
					foreach (DbParameter dbp in array)
					{
						command.Parameters.Add(dbp);
					}
				}
			}, cancellationToken);
		}

		/// <summary>
		/// Plain text with no parameters or transaction; for example,
		/// ExecuteExpandoObjectsAsync(db, sql) becomes (db, sql, null, CommandType.Text, null,
		/// token).
		/// </summary>
		public static Task<IEnumerable<object>> ExecuteExpandoObjectsAsync(this Database @this, string cmdText, System.Threading.CancellationToken cancellationToken = default(System.Threading.CancellationToken))
		{
			return ExecuteExpandoObjectsAsync(@this, cmdText, null, CommandType.Text, null, cancellationToken);
		}

		public static Task<IEnumerable<object>> ExecuteExpandoObjectsAsync(this Database @this, string cmdText, DbTransaction transaction, System.Threading.CancellationToken cancellationToken = default(System.Threading.CancellationToken))
		{
			return ExecuteExpandoObjectsAsync(@this, cmdText, null, CommandType.Text, transaction, cancellationToken);
		}

		public static Task<IEnumerable<object>> ExecuteExpandoObjectsAsync(this Database @this, string cmdText, CommandType commandType, System.Threading.CancellationToken cancellationToken = default(System.Threading.CancellationToken))
		{
			return ExecuteExpandoObjectsAsync(@this, cmdText, null, commandType, null, cancellationToken);
		}

		public static Task<IEnumerable<object>> ExecuteExpandoObjectsAsync(this Database @this, string cmdText, CommandType commandType, DbTransaction transaction, System.Threading.CancellationToken cancellationToken = default(System.Threading.CancellationToken))
		{
			return ExecuteExpandoObjectsAsync(@this, cmdText, null, commandType, transaction, cancellationToken);
		}

		public static Task<IEnumerable<object>> ExecuteExpandoObjectsAsync(this Database @this, string cmdText, DbParameter[] parameters, System.Threading.CancellationToken cancellationToken = default(System.Threading.CancellationToken))
		{
			return ExecuteExpandoObjectsAsync(@this, cmdText, parameters, CommandType.Text, null, cancellationToken);
		}

		public static Task<IEnumerable<object>> ExecuteExpandoObjectsAsync(this Database @this, string cmdText, DbParameter[] parameters, DbTransaction transaction, System.Threading.CancellationToken cancellationToken = default(System.Threading.CancellationToken))
		{
			return ExecuteExpandoObjectsAsync(@this, cmdText, parameters, CommandType.Text, transaction, cancellationToken);
		}

		public static Task<IEnumerable<object>> ExecuteExpandoObjectsAsync(this Database @this, string cmdText, DbParameter[] parameters, CommandType commandType, System.Threading.CancellationToken cancellationToken = default(System.Threading.CancellationToken))
		{
			return ExecuteExpandoObjectsAsync(@this, cmdText, parameters, commandType, null, cancellationToken);
		}

		/// <summary>
		/// Row-count form: forwards to ExecuteSqlCommandAsync and returns its int task unchanged.
		/// The meaning of the count comes from that call and the provider, not from this code.
		/// </summary>
		public static Task<int> ExecuteNonQueryAsync(this Database @this, Action<DbCommand> commandFactory, System.Threading.CancellationToken cancellationToken = default(System.Threading.CancellationToken))
		{
			return @this.ExecuteSqlCommandAsync(commandFactory, cancellationToken);
		}

		/// <summary>
		/// Full overload for non-query commands. For example, passing a DELETE statement, an array
		/// ps, CommandType.Text and tx produces a command with that text, that type, tx attached
		/// and each element of ps added in order.
		/// </summary>
		public static Task<int> ExecuteNonQueryAsync(this Database @this, string cmdText, DbParameter[] parameters, CommandType commandType, DbTransaction transaction, System.Threading.CancellationToken cancellationToken = default(System.Threading.CancellationToken))
		{
			return @this.ExecuteNonQueryAsync((DbCommand command) =>
			{
				command.CommandText = cmdText;
				command.CommandType = commandType;
				// Setting the transaction here, before the command runs, is what enlists it.
				// Without a transaction argument the command runs under whatever the executor
				// provides.
				if (transaction != null)
				{
					command.Transaction = transaction;
				}
				// An empty array adds nothing, the same as null.
				if (parameters != null)
				{
					DbParameter[] array = parameters;
					foreach (DbParameter dbp in array)
					{
						command.Parameters.Add(dbp);
					}
				}
			}, cancellationToken);
		}

		/// <summary>
		/// Simplest non-query call: plain SQL text with no parameters and no transaction.
		/// </summary>
		public static Task<int> ExecuteNonQueryAsync(this Database @this, string cmdText, System.Threading.CancellationToken cancellationToken = default(System.Threading.CancellationToken))
		{
			return ExecuteNonQueryAsync(@this, cmdText, null, CommandType.Text, null, cancellationToken);
		}

		public static Task<int> ExecuteNonQueryAsync(this Database @this, string cmdText, DbTransaction transaction, System.Threading.CancellationToken cancellationToken = default(System.Threading.CancellationToken))
		{
			return ExecuteNonQueryAsync(@this, cmdText, null, CommandType.Text, transaction, cancellationToken);
		}

		public static Task<int> ExecuteNonQueryAsync(this Database @this, string cmdText, CommandType commandType, System.Threading.CancellationToken cancellationToken = default(System.Threading.CancellationToken))
		{
			return ExecuteNonQueryAsync(@this, cmdText, null, commandType, null, cancellationToken);
		}

		public static Task<int> ExecuteNonQueryAsync(this Database @this, string cmdText, CommandType commandType, DbTransaction transaction, System.Threading.CancellationToken cancellationToken = default(System.Threading.CancellationToken))
		{
			return ExecuteNonQueryAsync(@this, cmdText, null, commandType, transaction, cancellationToken);
		}

		public static Task<int> ExecuteNonQueryAsync(this Database @this, string cmdText, DbParameter[] parameters, System.Threading.CancellationToken cancellationToken = default(System.Threading.CancellationToken))
		{
			return ExecuteNonQueryAsync(@this, cmdText, parameters, CommandType.Text, null, cancellationToken);
		}

		public static Task<int> ExecuteNonQueryAsync(this Database @this, string cmdText, DbParameter[] parameters, DbTransaction transaction, System.Threading.CancellationToken cancellationToken = default(System.Threading.CancellationToken))
		{
			return ExecuteNonQueryAsync(@this, cmdText, parameters, CommandType.Text, transaction, cancellationToken);
		}

		/// <summary>
		/// Last convenience overload of the non-query family: parameters and command type, with the
		/// transaction left null.
		/// </summary>
		public static Task<int> ExecuteNonQueryAsync(this Database @this, string cmdText, DbParameter[] parameters, CommandType commandType, System.Threading.CancellationToken cancellationToken = default(System.Threading.CancellationToken))
		{
			return ExecuteNonQueryAsync(@this, cmdText, parameters, commandType, null, cancellationToken);
		}

		/// <summary>
		/// The reader form has a single overload. The caller supplies both the command configurator
		/// and readerAction, an async callback that receives the DbDataReader; there are no
		/// text-based convenience overloads for it.
		/// </summary>
		public static Task ExecuteReaderAsync(this Database @this, Action<DbCommand> commandFactory, Func<DbDataReader, Task> readerAction, System.Threading.CancellationToken cancellationToken = default(System.Threading.CancellationToken))
		{
			// readerAction is passed before commandFactory here, the reverse of this method's own
			// parameter order. The returned task is handed back without awaiting.
			return @this.FromSqlQueryExecuteAsync(readerAction, commandFactory, cancellationToken);
		}
	}
