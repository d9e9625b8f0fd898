/*
 * Adds extension methods to Entity Framework's Database. Five of them hand the context behind the
 * database, got through GetDbContext, to a new provider-specific wrapper object. The rest form
 * five families of task-returning query methods, whose results are a DataSet, a DataTable, a
 * sequence of entities, a mapped sequence of entities, or a single entity. Where a family has
 * convenience overloads, they fill in defaults (CommandType.Text, no parameters, no explicit
 * transaction) and forward to one full overload. That overload builds a lambda that prepares the
 * command and passes it to a factory overload. The factory overload runs the matching synchronous
 * Execute method at once and stores its result or exception in a TaskCompletionSource, so the
 * returned task has already finished when the caller receives it.
 */
namespace Z.EntityFramework.Extensions {
	using System;
	using System.Collections.Generic;
	using System.Data;
	using System.Data.Common;
	using System.Data.Entity;
	using System.Threading;
	using System.Threading.Tasks;

	public static partial class DatabaseExtensions {
		#region MySqlDatabase

		/// <summary>
		/// Wrap the Database's context in a MySqlDatabase.
		/// </summary>
		public static MySqlDatabase MySqlDatabase(this Database @this) {
			// The wrapper is built from the DbContext behind this Database, not from the Database
			// itself. A new wrapper is created on every call, and nothing is cached here, so two
			// calls give two separate objects over the same context.
			return new MySqlDatabase(DatabaseExtensions.GetDbContext(@this));
		}

		#endregion

		#region OracleDevArtDatabase

		/// <summary>
		/// Wrap the Database's context in an OracleDevArtDatabase.
		/// </summary>
		public static OracleDevArtDatabase OracleDevArtDatabase(this Database @this) {
			// Follows the same pattern as the MySQL wrapper: a fresh wrapper around the same
			// context on each call.
			return new OracleDevArtDatabase(DatabaseExtensions.GetDbContext(@this));
		}

		#endregion

		#region SqlCeDatabase

		/// <summary>
		/// Wrap the Database's context in a SqlCeDatabase.
		/// </summary>
		public static SqlCeDatabase SqlCeDatabase(this Database @this) {
			return new SqlCeDatabase(DatabaseExtensions.GetDbContext(@this));
		}

		#endregion

		#region SqlDatabase

		/// <summary>
		/// Wrap the Database's context in a SqlDatabase.
		/// </summary>
		public static SqlDatabase SqlDatabase(this Database @this) {
			return new SqlDatabase(DatabaseExtensions.GetDbContext(@this));
		}

		#endregion

		#region SQLiteDatabase

		/// <summary>
		/// Wrap the Database's context in a SQLiteDatabase.
		/// </summary>
		public static SQLiteDatabase SQLiteDatabase(this Database @this) {
			return new SQLiteDatabase(DatabaseExtensions.GetDbContext(@this));
		}

		#endregion

		#region ExecuteDataSetAsync
		
		/// <summary>
		/// Execute the query by using the provided command factory.
		/// </summary>
		public static Task<DataSet> ExecuteDataSetAsync(this Database @this, Action<DbCommand> commandFactory, CancellationToken cancellationToken = default(CancellationToken)) {
			// The source turns the synchronous outcome into a task. Exactly one of the three
			// branches below sets it: a result, a cancellation or a fault.
			TaskCompletionSource<DataSet> tcs = new TaskCompletionSource<DataSet>();

			try {
				// This call runs synchronously on the calling thread. Whatever it throws,
				// including anything from the command factory it is given, is caught below and
				// stored in the task instead of escaping from this method.
				DataSet result = @this.ExecuteDataSet(commandFactory);
				tcs.SetResult(result);
			} catch (Exception ex) {
				// Only TaskCanceledException, or a type derived from it, marks the task as
				// canceled, and awaiting such a task throws TaskCanceledException. A plain
				// OperationCanceledException goes to the else branch and faults the task, so
				// awaiting it rethrows that exception instead.
				if (ex is TaskCanceledException) {
					tcs.SetCanceled();
				} else {
					tcs.SetException(ex);
				}
			}

			// The task is already complete here, so awaiting it continues at once without
			// yielding.
			return tcs.Task;
		}

		/// <summary>
		/// Execute the query.
		/// </summary>
		public static Task<DataSet> ExecuteDataSetAsync(this Database @this, string cmdText, DbParameter[] parameters, CommandType commandType, DbTransaction transaction, CancellationToken cancellationToken = default(CancellationToken)) {
			// Worked example: calling with ("SELECT 1", null, CommandType.Text, null) builds a
			// lambda that sets the text to "SELECT 1" and the type to Text. It leaves the
			// command's transaction as it is and adds no parameters. The lambda captures these
			// arguments and runs only when the synchronous method invokes the factory.
			return @this.ExecuteDataSetAsync((command) => {
				command.CommandText = cmdText;
				command.CommandType = commandType;
				// A null transaction keeps the context's transaction on the command. A non-null
				// transaction is expected to belong to the same connection the command runs on.
				if (transaction != null) command.Transaction = transaction;

				// A null array adds no parameters. A non-null array is appended to whatever the
				// command already holds, and an empty array adds nothing.
				if (parameters != null) {
					command.Parameters.AddRange(parameters);
				}
			}, cancellationToken);
		}
		
		/// <summary>
		/// Execute the query.
		/// </summary>
		public static Task<DataSet> ExecuteDataSetAsync(this Database @this, string cmdText, CancellationToken cancellationToken = default(CancellationToken)) {
			// This is the simplest form. For example, "SELECT 1" reaches the full overload as
			// ("SELECT 1", null, CommandType.Text, null, token).
			return @this.ExecuteDataSetAsync(cmdText, null, CommandType.Text, null, cancellationToken);
		}
		
		/// <summary>
		/// Execute the query.
		/// </summary>
		public static Task<DataSet> ExecuteDataSetAsync(this Database @this, string cmdText, DbTransaction transaction, CancellationToken cancellationToken = default(CancellationToken)) {
			// Runs a text query under the caller's transaction. Passing null here behaves the same
			// as the overload without a transaction.
			return @this.ExecuteDataSetAsync(cmdText, null, CommandType.Text, transaction, cancellationToken);
		}
		
		/// <summary>
		/// Execute the query.
		/// </summary>
		public static Task<DataSet> ExecuteDataSetAsync(this Database @this, string cmdText, CommandType commandType, CancellationToken cancellationToken = default(CancellationToken)) {
			// Lets the caller choose the command type. With CommandType.StoredProcedure, cmdText
			// is read as the procedure name. No parameters are added.
			return @this.ExecuteDataSetAsync(cmdText, null, commandType, null, cancellationToken);
		}
		
		/// <summary>
		/// Execute the query.
		/// </summary>
		public static Task<DataSet> ExecuteDataSetAsync(this Database @this, string cmdText, CommandType commandType, DbTransaction transaction, CancellationToken cancellationToken = default(CancellationToken)) {
			// Uses the given command type and transaction, and adds no parameters.
			return @this.ExecuteDataSetAsync(cmdText, null, commandType, transaction, cancellationToken);
		}
		
		/// <summary>
		/// Execute the query.
		/// </summary>
		public static Task<DataSet> ExecuteDataSetAsync(this Database @this, string cmdText, DbParameter[] parameters, CancellationToken cancellationToken = default(CancellationToken)) {
			// Runs a parameterized text query with no explicit transaction. The array is forwarded
			// unchanged, so null still means no parameters.
			return @this.ExecuteDataSetAsync(cmdText, parameters, CommandType.Text, null, cancellationToken);
		}
		
		/// <summary>
		/// Execute the query.
		/// </summary>
		public static Task<DataSet> ExecuteDataSetAsync(this Database @this, string cmdText, DbParameter[] parameters, DbTransaction transaction, CancellationToken cancellationToken = default(CancellationToken)) {
			// Runs a parameterized text query under the given transaction. It is the same as the
			// full overload with CommandType.Text.
			return @this.ExecuteDataSetAsync(cmdText, parameters, CommandType.Text, transaction, cancellationToken);
		}
		
		/// <summary>
		/// Execute the query.
		/// </summary>
		public static Task<DataSet> ExecuteDataSetAsync(this Database @this, string cmdText, DbParameter[] parameters, CommandType commandType, CancellationToken cancellationToken = default(CancellationToken)) {
			// Keeps the caller's command type and parameters, with no explicit transaction.
			return @this.ExecuteDataSetAsync(cmdText, parameters, commandType, null, cancellationToken);
		}
		
		#endregion
		#region ExecuteDataTableAsync
		
		/// <summary>
		/// Execute the query by using the provided command factory.
		/// </summary>
		public static Task<DataTable> ExecuteDataTableAsync(this Database @this, Action<DbCommand> commandFactory, CancellationToken cancellationToken = default(CancellationToken)) {
			// Mirrors the DataSet factory overload, except that ExecuteDataTable is the
			// synchronous call whose outcome goes into the source.
			TaskCompletionSource<DataTable> tcs = new TaskCompletionSource<DataTable>();

			try {
				DataTable result = @this.ExecuteDataTable(commandFactory);
				tcs.SetResult(result);
			} catch (Exception ex) {
				// Uses the same exception mapping as the DataSet family: only
				// TaskCanceledException gives a canceled task, and anything else gives a faulted
				// one.
				if (ex is TaskCanceledException) {
					tcs.SetCanceled();
				} else {
					tcs.SetException(ex);
				}
			}

			// Returned already completed, like every factory overload in this class.
			return tcs.Task;
		}

		/// <summary>
		/// Execute the query.
		/// </summary>
		public static Task<DataTable> ExecuteDataTableAsync(this Database @this, string cmdText, DbParameter[] parameters, CommandType commandType, DbTransaction transaction, CancellationToken cancellationToken = default(CancellationToken)) {
			// Builds a copy of the DataSet family's command-setup lambda. Each full overload has
			// its own copy, so a change to how commands are prepared must be repeated in every
			// family.
			return @this.ExecuteDataTableAsync((command) => {
				command.CommandText = cmdText;
				command.CommandType = commandType;
				// A null transaction leaves the command's transaction untouched, as in the DataSet
				// family.
				if (transaction != null) command.Transaction = transaction;

				if (parameters != null) {
					command.Parameters.AddRange(parameters);
				}
			}, cancellationToken);
		}
		
		/// <summary>
		/// Execute the query.
		/// </summary>
		public static Task<DataTable> ExecuteDataTableAsync(this Database @this, string cmdText, CancellationToken cancellationToken = default(CancellationToken)) {
			// Defaults: CommandType.Text, no parameters, no explicit transaction.
			return @this.ExecuteDataTableAsync(cmdText, null, CommandType.Text, null, cancellationToken);
		}
		
		/// <summary>
		/// Execute the query.
		/// </summary>
		public static Task<DataTable> ExecuteDataTableAsync(this Database @this, string cmdText, DbTransaction transaction, CancellationToken cancellationToken = default(CancellationToken)) {
			// Text query with the caller's transaction and no parameters.
			return @this.ExecuteDataTableAsync(cmdText, null, CommandType.Text, transaction, cancellationToken);
		}
		
		/// <summary>
		/// Execute the query.
		/// </summary>
		public static Task<DataTable> ExecuteDataTableAsync(this Database @this, string cmdText, CommandType commandType, CancellationToken cancellationToken = default(CancellationToken)) {
			// Caller-chosen command type, with no parameters and no explicit transaction.
			return @this.ExecuteDataTableAsync(cmdText, null, commandType, null, cancellationToken);
		}
		
		/// <summary>
		/// Execute the query.
		/// </summary>
		public static Task<DataTable> ExecuteDataTableAsync(this Database @this, string cmdText, CommandType commandType, DbTransaction transaction, CancellationToken cancellationToken = default(CancellationToken)) {
			return @this.ExecuteDataTableAsync(cmdText, null, commandType, transaction, cancellationToken);
		}
		
		/// <summary>
		/// Execute the query.
		/// </summary>
		public static Task<DataTable> ExecuteDataTableAsync(this Database @this, string cmdText, DbParameter[] parameters, CancellationToken cancellationToken = default(CancellationToken)) {
			// Parameterized text query with no explicit transaction. A null array still means no
			// parameters.
			return @this.ExecuteDataTableAsync(cmdText, parameters, CommandType.Text, null, cancellationToken);
		}
		
		/// <summary>
		/// Execute the query.
		/// </summary>
		public static Task<DataTable> ExecuteDataTableAsync(this Database @this, string cmdText, DbParameter[] parameters, DbTransaction transaction, CancellationToken cancellationToken = default(CancellationToken)) {
			return @this.ExecuteDataTableAsync(cmdText, parameters, CommandType.Text, transaction, cancellationToken);
		}
		
		/// <summary>
		/// Execute the query.
		/// </summary>
		public static Task<DataTable> ExecuteDataTableAsync(this Database @this, string cmdText, DbParameter[] parameters, CommandType commandType, CancellationToken cancellationToken = default(CancellationToken)) {
			// Keeps the caller's command type and parameters, with no explicit transaction.
			return @this.ExecuteDataTableAsync(cmdText, parameters, commandType, null, cancellationToken);
		}
		
		#endregion
		#region ExecuteEntitiesAsync
		
		/// <summary>
		/// Execute the query by using the provided command factory.
		/// </summary>
		public static Task<IEnumerable<T>> ExecuteEntitiesAsync<T>(this Database @this, Action<DbCommand> commandFactory, CancellationToken cancellationToken = default(CancellationToken)) where T : new() {
			// The new() constraint on T is declared on every overload in this family and passed
			// unchanged to ExecuteEntities<T>.
			TaskCompletionSource<IEnumerable<T>> tcs = new TaskCompletionSource<IEnumerable<T>>();

			try {
				// The enumerable returned by ExecuteEntities is stored as is, so the task's result
				// is that same object.
				IEnumerable<T> result = @this.ExecuteEntities<T>(commandFactory);
				tcs.SetResult(result);
			} catch (Exception ex) {
				// Only TaskCanceledException leads to a canceled task. Other exceptions fault it
				// and are rethrown when it is awaited.
				if (ex is TaskCanceledException) {
					tcs.SetCanceled();
				} else {
					tcs.SetException(ex);
				}
			}

			return tcs.Task;
		}

		/// <summary>
		/// Execute the query.
		/// </summary>
		public static Task<IEnumerable<T>> ExecuteEntitiesAsync<T>(this Database @this, string cmdText, DbParameter[] parameters, CommandType commandType, DbTransaction transaction, CancellationToken cancellationToken = default(CancellationToken)) where T : new() {
			// Prepares the command the same way as the other families. For example, (sql, parms,
			// CommandType.Text, null) sets the text and type, keeps the command's transaction, and
			// appends the parms array.
			return @this.ExecuteEntitiesAsync<T>((command) => {
				command.CommandText = cmdText;
				command.CommandType = commandType;
				if (transaction != null) command.Transaction = transaction;

				if (parameters != null) {
					command.Parameters.AddRange(parameters);
				}
			}, cancellationToken);
		}
		
		/// <summary>
		/// Execute the query.
		/// </summary>
		public static Task<IEnumerable<T>> ExecuteEntitiesAsync<T>(this Database @this, string cmdText, CancellationToken cancellationToken = default(CancellationToken)) where T : new() {
			// Defaults: CommandType.Text, no parameters, no explicit transaction.
			return @this.ExecuteEntitiesAsync<T>(cmdText, null, CommandType.Text, null, cancellationToken);
		}
		
		/// <summary>
		/// Execute the query.
		/// </summary>
		public static Task<IEnumerable<T>> ExecuteEntitiesAsync<T>(this Database @this, string cmdText, DbTransaction transaction, CancellationToken cancellationToken = default(CancellationToken)) where T : new() {
			// Text query under the given transaction, with no parameters.
			return @this.ExecuteEntitiesAsync<T>(cmdText, null, CommandType.Text, transaction, cancellationToken);
		}
		
		/// <summary>
		/// Execute the query.
		/// </summary>
		public static Task<IEnumerable<T>> ExecuteEntitiesAsync<T>(this Database @this, string cmdText, CommandType commandType, CancellationToken cancellationToken = default(CancellationToken)) where T : new() {
			return @this.ExecuteEntitiesAsync<T>(cmdText, null, commandType, null, cancellationToken);
		}
		
		/// <summary>
		/// Execute the query.
		/// </summary>
		public static Task<IEnumerable<T>> ExecuteEntitiesAsync<T>(this Database @this, string cmdText, CommandType commandType, DbTransaction transaction, CancellationToken cancellationToken = default(CancellationToken)) where T : new() {
			return @this.ExecuteEntitiesAsync<T>(cmdText, null, commandType, transaction, cancellationToken);
		}
		
		/// <summary>
		/// Execute the query.
		/// </summary>
		public static Task<IEnumerable<T>> ExecuteEntitiesAsync<T>(this Database @this, string cmdText, DbParameter[] parameters, CancellationToken cancellationToken = default(CancellationToken)) where T : new() {
			// Parameterized text query with no explicit transaction.
			return @this.ExecuteEntitiesAsync<T>(cmdText, parameters, CommandType.Text, null, cancellationToken);
		}
		
		/// <summary>
		/// Execute the query.
		/// </summary>
		public static Task<IEnumerable<T>> ExecuteEntitiesAsync<T>(this Database @this, string cmdText, DbParameter[] parameters, DbTransaction transaction, CancellationToken cancellationToken = default(CancellationToken)) where T : new() {
			return @this.ExecuteEntitiesAsync<T>(cmdText, parameters, CommandType.Text, transaction, cancellationToken);
		}
		
		/// <summary>
		/// Execute the query.
		/// </summary>
		public static Task<IEnumerable<T>> ExecuteEntitiesAsync<T>(this Database @this, string cmdText, DbParameter[] parameters, CommandType commandType, CancellationToken cancellationToken = default(CancellationToken)) where T : new() {
			return @this.ExecuteEntitiesAsync<T>(cmdText, parameters, commandType, null, cancellationToken);
		}
		
		#endregion
		#region ExecuteEntitiesWithMappingAsync
		
		/// <summary>
		/// Execute the query by using the provided command factory.
		/// </summary>
		public static Task<IEnumerable<T>> ExecuteEntitiesWithMappingAsync<T>(this Database @this, Action<DbCommand> commandFactory, CancellationToken cancellationToken = default(CancellationToken)) where T : new() {
			// This family differs from ExecuteEntitiesAsync only in the synchronous method it
			// calls, ExecuteEntitiesWithMapping<T>. The task wrapping is the same.
			TaskCompletionSource<IEnumerable<T>> tcs = new TaskCompletionSource<IEnumerable<T>>();

			try {
				// The result is stored in the task exactly as the synchronous call returns it.
				IEnumerable<T> result = @this.ExecuteEntitiesWithMapping<T>(commandFactory);
				tcs.SetResult(result);
			} catch (Exception ex) {
				// Cancellation is recognised only through TaskCanceledException. Every other
				// exception becomes the task's fault.
				if (ex is TaskCanceledException) {
					tcs.SetCanceled();
				} else {
					tcs.SetException(ex);
				}
			}

			return tcs.Task;
		}

		/// <summary>
		/// Execute the query.
		/// </summary>
		public static Task<IEnumerable<T>> ExecuteEntitiesWithMappingAsync<T>(this Database @this, string cmdText, DbParameter[] parameters, CommandType commandType, DbTransaction transaction, CancellationToken cancellationToken = default(CancellationToken)) where T : new() {
			// Another copy of the command-setup lambda. Keep it in step with the other families
			// when the way commands are prepared changes.
			return @this.ExecuteEntitiesWithMappingAsync<T>((command) => {
				command.CommandText = cmdText;
				command.CommandType = commandType;
				// Skipping a null transaction keeps the one the command already has.
				if (transaction != null) command.Transaction = transaction;

				if (parameters != null) {
					command.Parameters.AddRange(parameters);
				}
			}, cancellationToken);
		}
		
		/// <summary>
		/// Execute the query.
		/// </summary>
		public static Task<IEnumerable<T>> ExecuteEntitiesWithMappingAsync<T>(this Database @this, string cmdText, CancellationToken cancellationToken = default(CancellationToken)) where T : new() {
			// Defaults: CommandType.Text, no parameters, no explicit transaction.
			return @this.ExecuteEntitiesWithMappingAsync<T>(cmdText, null, CommandType.Text, null, cancellationToken);
		}
		
		/// <summary>
		/// Execute the query.
		/// </summary>
		public static Task<IEnumerable<T>> ExecuteEntitiesWithMappingAsync<T>(this Database @this, string cmdText, DbTransaction transaction, CancellationToken cancellationToken = default(CancellationToken)) where T : new() {
			return @this.ExecuteEntitiesWithMappingAsync<T>(cmdText, null, CommandType.Text, transaction, cancellationToken);
		}
		
		/// <summary>
		/// Execute the query.
		/// </summary>
		public static Task<IEnumerable<T>> ExecuteEntitiesWithMappingAsync<T>(this Database @this, string cmdText, CommandType commandType, CancellationToken cancellationToken = default(CancellationToken)) where T : new() {
			// Caller-chosen command type, with no parameters and no explicit transaction.
			return @this.ExecuteEntitiesWithMappingAsync<T>(cmdText, null, commandType, null, cancellationToken);
		}
		
		/// <summary>
		/// Execute the query.
		/// </summary>
		public static Task<IEnumerable<T>> ExecuteEntitiesWithMappingAsync<T>(this Database @this, string cmdText, CommandType commandType, DbTransaction transaction, CancellationToken cancellationToken = default(CancellationToken)) where T : new() {
			return @this.ExecuteEntitiesWithMappingAsync<T>(cmdText, null, commandType, transaction, cancellationToken);
		}
		
		/// <summary>
		/// Execute the query.
		/// </summary>
		public static Task<IEnumerable<T>> ExecuteEntitiesWithMappingAsync<T>(this Database @this, string cmdText, DbParameter[] parameters, CancellationToken cancellationToken = default(CancellationToken)) where T : new() {
			return @this.ExecuteEntitiesWithMappingAsync<T>(cmdText, parameters, CommandType.Text, null, cancellationToken);
		}
		
		/// <summary>
		/// Execute the query.
		/// </summary>
		public static Task<IEnumerable<T>> ExecuteEntitiesWithMappingAsync<T>(this Database @this, string cmdText, DbParameter[] parameters, DbTransaction transaction, CancellationToken cancellationToken = default(CancellationToken)) where T : new() {
			// Parameterized text query under the given transaction.
			return @this.ExecuteEntitiesWithMappingAsync<T>(cmdText, parameters, CommandType.Text, transaction, cancellationToken);
		}
		
		/// <summary>
		/// Execute the query.
		/// </summary>
		public static Task<IEnumerable<T>> ExecuteEntitiesWithMappingAsync<T>(this Database @this, string cmdText, DbParameter[] parameters, CommandType commandType, CancellationToken cancellationToken = default(CancellationToken)) where T : new() {
			return @this.ExecuteEntitiesWithMappingAsync<T>(cmdText, parameters, commandType, null, cancellationToken);
		}
		
		#endregion
		#region ExecuteEntityAsync
		
		/// <summary>
		/// Execute the query by using the provided command factory.
		/// </summary>
		public static Task<T> ExecuteEntityAsync<T>(this Database @this, Action<DbCommand> commandFactory, CancellationToken cancellationToken = default(CancellationToken)) where T : new() {
			// Here the task carries a single T: whatever ExecuteEntity<T> returns is set as the
			// result.
			TaskCompletionSource<T> tcs = new TaskCompletionSource<T>();

			try {
				// The query runs synchronously here, before the task is returned to the caller.
				T result = @this.ExecuteEntity<T>(commandFactory);
				tcs.SetResult(result);
			} catch (Exception ex) {
				// Same rule as the other families: only TaskCanceledException cancels the task.
				if (ex is TaskCanceledException) {
					tcs.SetCanceled();
				} else {
					tcs.SetException(ex);
				}
			}

			// The task has already completed; awaiting it gives the stored entity or rethrows the
			// stored exception.
			return tcs.Task;
		}

		/// <summary>
		/// Execute the query.
		/// </summary>
		public static Task<T> ExecuteEntityAsync<T>(this Database @this, string cmdText, DbParameter[] parameters, CommandType commandType, DbTransaction transaction, CancellationToken cancellationToken = default(CancellationToken)) where T : new() {
			// Callers who want the defaults pass them explicitly to this overload, for example
			// ExecuteEntityAsync<T>(sql, null, CommandType.Text, null). The lambda then sets only
			// the text and type.
			return @this.ExecuteEntityAsync<T>((command) => {
				command.CommandText = cmdText;
				command.CommandType = commandType;
				if (transaction != null) command.Transaction = transaction;

				if (parameters != null) {
					// Parameters are appended to the command's collection only when the array is
					// not null.
					command.Parameters.AddRange(parameters);
				}
			}, cancellationToken);
		}
		
		#endregion
	}
}
