using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.Entity;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Z.EntityFramework.Extensions;

public static partial class DatabaseExtensions
{
    #region Sql Dedicated Methods

    /// <summary>Gets an extension object for extending features specific to MySQL.</summary>
    public static MySqlDatabase MySqlDatabase(this Database @this)
    {
        // Each call builds a new wrapper around the context behind this Database, and nothing is
        // cached. Two calls give two separate objects over the same context.
        return new MySqlDatabase(GetDbContext(@this));
    }

    /// <summary>Gets an extension object for extending features specific to Oracle.</summary>
    public static OracleDevArtDatabase OracleDevArtDatabase(this Database @this)
    {
        // This builds a new wrapper on every call, bound to the context resolved from this
        // Database.
        return new OracleDevArtDatabase(GetDbContext(@this));
    }

    /// <summary>Gets an extension object for extending features specific to SQL Server CE.</summary>
    public static SqlCeDatabase SqlCeDatabase(this Database @this)
    {
        // This builds a new wrapper on every call, bound to the context resolved from this
        // Database.
        return new SqlCeDatabase(GetDbContext(@this));
    }

    /// <summary>Gets an extension object for extending features specific to SQL Server.</summary>
    public static SqlDatabase SqlDatabase(this Database @this)
    {
        // This builds a new wrapper on every call, bound to the context resolved from this
        // Database.
        return new SqlDatabase(GetDbContext(@this));
    }

    /// <summary>Gets an extension object for extending features specific to SQLite.</summary>
    public static SQLiteDatabase SQLiteDatabase(this Database @this)
    {
        // This builds a new wrapper on every call, bound to the context resolved from this
        // Database.
        return new SQLiteDatabase(GetDbContext(@this));
    }

    #endregion

    #region ExecuteDataSetAsync

    /// <summary>An asynchronous version of ExecuteDataSetAsync which executes the get data set as an asynchronous operation.</summary>
    /// <param name="this">The @this to act upon.</param>
    /// <param name="commandFactory">The command factory.</param>
    /// <param name="cancellationToken">Optional parameter. The cancellation token used to propagate notification that the operation should be canceled.</param>
    /// <returns>A Task&lt;DataSet&gt;</returns>
    [AsyncStateMachine(typeof(DataSetAsyncStateMachine))]
    public static Task<DataSet> ExecuteDataSetAsync(this Database @this, Action<DbCommand> commandFactory, CancellationToken cancellationToken = default(CancellationToken))
    {
        // The async method is built by hand. The state machine carries the database, the command
        // callback, the builder and the token, and State = -1 is the builder's "not yet started"
        // value. Changing that starting value or leaving out a field changes the state machine's
        // first step, so keep the initializer complete.
        var stateMachine = new DataSetAsyncStateMachine
        {
            Database = @this,
            Configure = commandFactory,
            Builder = AsyncTaskMethodBuilder<DataSet>.Create(),
            CancellationToken = cancellationToken,
            State = -1
        };
        // Start runs the state machine's first step on the calling thread before this method
        // returns, so any synchronous work inside the state machine, including the command
        // configuration callback, runs here, not on a pool thread. Builder and State must both be
        // set before this call, because Start reads them straight away.
        stateMachine.Builder.Start<DataSetAsyncStateMachine>(ref stateMachine);
        // Builder.Task is read only after Start, from the same variable that was passed by ref.
        // The returned task is whatever the builder exposes once the first step has run, and it
        // may already be completed.
        return stateMachine.Builder.Task;
    }

    /// <summary>An asynchronous version of ExecuteDataSetAsync which executes the get data set as an asynchronous operation.</summary>
    /// <param name="this">The @this to act upon.</param>
    /// <param name="cmdText">The command text.</param>
    /// <param name="parameters">Options for controlling the parameters.</param>
    /// <param name="commandType">Type of the command.</param>
    /// <param name="transaction">The transaction.</param>
    /// <param name="cancellationToken">Optional parameter. The cancellation token used to propagate notification that the operation should be canceled.</param>
    /// <returns>A Task&lt;DataSet&gt;</returns>
    public static Task<DataSet> ExecuteDataSetAsync(this Database @this, string cmdText, DbParameter[] parameters, CommandType commandType, DbTransaction transaction, CancellationToken cancellationToken = default(CancellationToken))
    {
        // This is the full overload that all shorter data set overloads funnel into. They fill in
        // CommandType.Text, a null transaction and null parameters for whatever they omit.
        return @this.ExecuteDataSetAsync(x =>
        {
            // The callback assigns the transaction before the command text and parameters. When
            // the transaction is null, the command runs outside any caller transaction, and that
            // is the default used by every overload below that takes no transaction.
            x.Transaction = transaction;
            x.CommandType = commandType;
            x.CommandText = cmdText;
            // A null parameters array means "no parameters" and is skipped. An empty array adds
            // nothing either way. The array's own DbParameter objects are added, not copies, so
            // the same instances end up attached to this command.
            if (parameters != null)
            {
                // AddRange appends to the command's collection in array order. Providers that bind
                // positionally rely on that order matching the placeholders in the command text.
                x.Parameters.AddRange(parameters);
            }
        }, cancellationToken);
    }

    /// <summary>An asynchronous version of ExecuteDataSetAsync which executes the get data set as an asynchronous operation.</summary>
    /// <param name="this">The @this to act upon.</param>
    /// <param name="cmdText">The command text.</param>
    /// <param name="cancellationToken">Optional parameter. The cancellation token used to propagate notification that the operation should be canceled.</param>
    /// <returns>A Task&lt;DataSet&gt;</returns>
    public static Task<DataSet> ExecuteDataSetAsync(this Database @this, string cmdText, CancellationToken cancellationToken = default(CancellationToken))
    {
        // For plain text, this uses CommandType.Text with no parameters and no transaction. A
        // default token means the call cannot be cancelled through the token.
        return @this.ExecuteDataSetAsync(cmdText, null, CommandType.Text, null, cancellationToken);
    }

    /// <summary>An asynchronous version of ExecuteDataSetAsync which executes the get data set as an asynchronous operation.</summary>
    /// <param name="this">The @this to act upon.</param>
    /// <param name="cmdText">The command text.</param>
    /// <param name="transaction">The transaction.</param>
    /// <param name="cancellationToken">Optional parameter. The cancellation token used to propagate notification that the operation should be canceled.</param>
    /// <returns>A Task&lt;DataSet&gt;</returns>
    public static Task<DataSet> ExecuteDataSetAsync(this Database @this, string cmdText, DbTransaction transaction, CancellationToken cancellationToken = default(CancellationToken))
    {
        // This uses text with no parameters, enlisted in the given transaction. The transaction
        // may still be null, which is the same as omitting it.
        return @this.ExecuteDataSetAsync(cmdText, null, CommandType.Text, transaction, cancellationToken);
    }

    /// <summary>An asynchronous version of ExecuteDataSetAsync which executes the get data set as an asynchronous operation.</summary>
    /// <param name="this">The @this to act upon.</param>
    /// <param name="cmdText">The command text.</param>
    /// <param name="commandType">Type of the command.</param>
    /// <param name="cancellationToken">Optional parameter. The cancellation token used to propagate notification that the operation should be canceled.</param>
    /// <returns>A Task&lt;DataSet&gt;</returns>
    public static Task<DataSet> ExecuteDataSetAsync(this Database @this, string cmdText, CommandType commandType, CancellationToken cancellationToken = default(CancellationToken))
    {
        // The command type is taken from the caller, for example StoredProcedure, so the text is
        // the procedure name. It runs with no parameters and no transaction.
        return @this.ExecuteDataSetAsync(cmdText, null, commandType, null, cancellationToken);
    }

    /// <summary>An asynchronous version of ExecuteDataSetAsync which executes the get data set as an asynchronous operation.</summary>
    /// <param name="this">The @this to act upon.</param>
    /// <param name="cmdText">The command text.</param>
    /// <param name="commandType">Type of the command.</param>
    /// <param name="transaction">The transaction.</param>
    /// <param name="cancellationToken">Optional parameter. The cancellation token used to propagate notification that the operation should be canceled.</param>
    /// <returns>A Task&lt;DataSet&gt;</returns>
    public static Task<DataSet> ExecuteDataSetAsync(this Database @this, string cmdText, CommandType commandType, DbTransaction transaction, CancellationToken cancellationToken = default(CancellationToken))
    {
        // This uses the caller's command type and transaction and passes null parameters.
        return @this.ExecuteDataSetAsync(cmdText, null, commandType, transaction, cancellationToken);
    }

    /// <summary>An asynchronous version of ExecuteDataSetAsync which executes the get data set as an asynchronous operation.</summary>
    /// <param name="this">The @this to act upon.</param>
    /// <param name="cmdText">The command text.</param>
    /// <param name="parameters">Options for controlling the parameters.</param>
    /// <param name="cancellationToken">Optional parameter. The cancellation token used to propagate notification that the operation should be canceled.</param>
    /// <returns>A Task&lt;DataSet&gt;</returns>
    public static Task<DataSet> ExecuteDataSetAsync(this Database @this, string cmdText, DbParameter[] parameters, CancellationToken cancellationToken = default(CancellationToken))
    {
        // This uses text with parameters and no transaction.
        return @this.ExecuteDataSetAsync(cmdText, parameters, CommandType.Text, null, cancellationToken);
    }

    /// <summary>An asynchronous version of ExecuteDataSetAsync which executes the get data set as an asynchronous operation.</summary>
    /// <param name="this">The @this to act upon.</param>
    /// <param name="cmdText">The command text.</param>
    /// <param name="parameters">Options for controlling the parameters.</param>
    /// <param name="transaction">The transaction.</param>
    /// <param name="cancellationToken">Optional parameter. The cancellation token used to propagate notification that the operation should be canceled.</param>
    /// <returns>A Task&lt;DataSet&gt;</returns>
    public static Task<DataSet> ExecuteDataSetAsync(this Database @this, string cmdText, DbParameter[] parameters, DbTransaction transaction, CancellationToken cancellationToken = default(CancellationToken))
    {
        // This uses text with parameters and the given transaction.
        return @this.ExecuteDataSetAsync(cmdText, parameters, CommandType.Text, transaction, cancellationToken);
    }

    /// <summary>An asynchronous version of ExecuteDataSetAsync which executes the get data set as an asynchronous operation.</summary>
    /// <param name="this">The @this to act upon.</param>
    /// <param name="cmdText">The command text.</param>
    /// <param name="parameters">Options for controlling the parameters.</param>
    /// <param name="commandType">Type of the command.</param>
    /// <param name="cancellationToken">Optional parameter. The cancellation token used to propagate notification that the operation should be canceled.</param>
    /// <returns>A Task&lt;DataSet&gt;</returns>
    public static Task<DataSet> ExecuteDataSetAsync(this Database @this, string cmdText, DbParameter[] parameters, CommandType commandType, CancellationToken cancellationToken = default(CancellationToken))
    {
        // This uses the caller's command type and parameters, with no transaction.
        return @this.ExecuteDataSetAsync(cmdText, parameters, commandType, null, cancellationToken);
    }

    #endregion

    #region ExecuteDataTableAsync

    /// <summary>An asynchronous version of ExecuteDataTableAsync which executes the get data table as an asynchronous operation.</summary>
    /// <param name="this">The @this to act upon.</param>
    /// <param name="commandFactory">The command factory.</param>
    /// <param name="cancellationToken">Optional parameter. The cancellation token used to propagate notification that the operation should be canceled.</param>
    /// <returns>A Task&lt;DataTable&gt;</returns>
    [AsyncStateMachine(typeof(DataTableAsyncStateMachine))]
    public static Task<DataTable> ExecuteDataTableAsync(this Database @this, Action<DbCommand> commandFactory, CancellationToken cancellationToken = default(CancellationToken))
    {
        // This matches the data set version, but the token field is named CancelToken rather than
        // CancellationToken. The names are not interchangeable across the state machine types, so
        // check each type's fields when editing.
        var stateMachine = new DataTableAsyncStateMachine
        {
            Database = @this,
            Configure = commandFactory,
            Builder = AsyncTaskMethodBuilder<DataTable>.Create(),
            CancelToken = cancellationToken,
            State = -1
        };
        // As in the data set version, Start runs the first step synchronously on the caller's
        // thread, so the configuration callback runs before this method returns.
        stateMachine.Builder.Start<DataTableAsyncStateMachine>(ref stateMachine);
        return stateMachine.Builder.Task;
    }

    /// <summary>An asynchronous version of ExecuteDataTableAsync which executes the get data table as an asynchronous operation.</summary>
    /// <param name="this">The @this to act upon.</param>
    /// <param name="cmdText">The command text.</param>
    /// <param name="parameters">Options for controlling the parameters.</param>
    /// <param name="commandType">Type of the command.</param>
    /// <param name="transaction">The transaction.</param>
    /// <param name="cancellationToken">Optional parameter. The cancellation token used to propagate notification that the operation should be canceled.</param>
    /// <returns>A Task&lt;DataTable&gt;</returns>
    public static Task<DataTable> ExecuteDataTableAsync(this Database @this, string cmdText, DbParameter[] parameters, CommandType commandType, DbTransaction transaction, CancellationToken cancellationToken = default(CancellationToken))
    {
        // This is the full data table overload that the shorter ones below forward to, using the
        // same defaults as the data set group.
        return @this.ExecuteDataTableAsync(x =>
        {
            // Same configuration as the data set path. A null transaction leaves the command
            // outside any caller transaction, and null parameters are skipped.
            x.Transaction = transaction;
            x.CommandType = commandType;
            x.CommandText = cmdText;
            // Null parameters are skipped here. The DbParameter instances passed in are attached
            // to this command as they are, not copied.
            if (parameters != null)
            {
                x.Parameters.AddRange(parameters);
            }
        }, cancellationToken);
    }

    /// <summary>An asynchronous version of ExecuteDataTableAsync which executes the get data table as an asynchronous operation.</summary>
    /// <param name="this">The @this to act upon.</param>
    /// <param name="cmdText">The command text.</param>
    /// <param name="cancellationToken">Optional parameter. The cancellation token used to propagate notification that the operation should be canceled.</param>
    /// <returns>A Task&lt;DataTable&gt;</returns>
    public static Task<DataTable> ExecuteDataTableAsync(this Database @this, string cmdText, CancellationToken cancellationToken = default(CancellationToken))
    {
        // This uses text with no parameters and no transaction.
        return @this.ExecuteDataTableAsync(cmdText, null, CommandType.Text, null, cancellationToken);
    }

    /// <summary>An asynchronous version of ExecuteDataTableAsync which executes the get data table as an asynchronous operation.</summary>
    /// <param name="this">The @this to act upon.</param>
    /// <param name="cmdText">The command text.</param>
    /// <param name="transaction">The transaction.</param>
    /// <param name="cancellationToken">Optional parameter. The cancellation token used to propagate notification that the operation should be canceled.</param>
    /// <returns>A Task&lt;DataTable&gt;</returns>
    public static Task<DataTable> ExecuteDataTableAsync(this Database @this, string cmdText, DbTransaction transaction, CancellationToken cancellationToken = default(CancellationToken))
    {
        // This uses text in the given transaction with no parameters.
        return @this.ExecuteDataTableAsync(cmdText, null, CommandType.Text, transaction, cancellationToken);
    }

    /// <summary>An asynchronous version of ExecuteDataTableAsync which executes the get data table as an asynchronous operation.</summary>
    /// <param name="this">The @this to act upon.</param>
    /// <param name="cmdText">The command text.</param>
    /// <param name="commandType">Type of the command.</param>
    /// <param name="cancellationToken">Optional parameter. The cancellation token used to propagate notification that the operation should be canceled.</param>
    /// <returns>A Task&lt;DataTable&gt;</returns>
    public static Task<DataTable> ExecuteDataTableAsync(this Database @this, string cmdText, CommandType commandType, CancellationToken cancellationToken = default(CancellationToken))
    {
        // This uses the caller's command type with no parameters and no transaction.
        return @this.ExecuteDataTableAsync(cmdText, null, commandType, null, cancellationToken);
    }

    /// <summary>An asynchronous version of ExecuteDataTableAsync which executes the get data table as an asynchronous operation.</summary>
    /// <param name="this">The @this to act upon.</param>
    /// <param name="cmdText">The command text.</param>
    /// <param name="commandType">Type of the command.</param>
    /// <param name="transaction">The transaction.</param>
    /// <param name="cancellationToken">Optional parameter. The cancellation token used to propagate notification that the operation should be canceled.</param>
    /// <returns>A Task&lt;DataTable&gt;</returns>
    public static Task<DataTable> ExecuteDataTableAsync(this Database @this, string cmdText, CommandType commandType, DbTransaction transaction, CancellationToken cancellationToken = default(CancellationToken))
    {
        // This uses the caller's command type and transaction with no parameters.
        return @this.ExecuteDataTableAsync(cmdText, null, commandType, transaction, cancellationToken);
    }

    /// <summary>An asynchronous version of ExecuteDataTableAsync which executes the get data table as an asynchronous operation.</summary>
    /// <param name="this">The @this to act upon.</param>
    /// <param name="cmdText">The command text.</param>
    /// <param name="parameters">Options for controlling the parameters.</param>
    /// <param name="cancellationToken">Optional parameter. The cancellation token used to propagate notification that the operation should be canceled.</param>
    /// <returns>A Task&lt;DataTable&gt;</returns>
    public static Task<DataTable> ExecuteDataTableAsync(this Database @this, string cmdText, DbParameter[] parameters, CancellationToken cancellationToken = default(CancellationToken))
    {
        // This uses text with parameters and no transaction.
        return @this.ExecuteDataTableAsync(cmdText, parameters, CommandType.Text, null, cancellationToken);
    }

    /// <summary>An asynchronous version of ExecuteDataTableAsync which executes the get data table as an asynchronous operation.</summary>
    /// <param name="this">The @this to act upon.</param>
    /// <param name="cmdText">The command text.</param>
    /// <param name="parameters">Options for controlling the parameters.</param>
    /// <param name="transaction">The transaction.</param>
    /// <param name="cancellationToken">Optional parameter. The cancellation token used to propagate notification that the operation should be canceled.</param>
    /// <returns>A Task&lt;DataTable&gt;</returns>
    public static Task<DataTable> ExecuteDataTableAsync(this Database @this, string cmdText, DbParameter[] parameters, DbTransaction transaction, CancellationToken cancellationToken = default(CancellationToken))
    {
        // This uses text with parameters and the given transaction.
        return @this.ExecuteDataTableAsync(cmdText, parameters, CommandType.Text, transaction, cancellationToken);
    }

    /// <summary>An asynchronous version of ExecuteDataTableAsync which executes the get data table as an asynchronous operation.</summary>
    /// <param name="this">The @this to act upon.</param>
    /// <param name="cmdText">The command text.</param>
    /// <param name="parameters">Options for controlling the parameters.</param>
    /// <param name="commandType">Type of the command.</param>
    /// <param name="cancellationToken">Optional parameter. The cancellation token used to propagate notification that the operation should be canceled.</param>
    /// <returns>A Task&lt;DataTable&gt;</returns>
    public static Task<DataTable> ExecuteDataTableAsync(this Database @this, string cmdText, DbParameter[] parameters, CommandType commandType, CancellationToken cancellationToken = default(CancellationToken))
    {
        // This uses the caller's command type and parameters with no transaction.
        return @this.ExecuteDataTableAsync(cmdText, parameters, commandType, null, cancellationToken);
    }

    #endregion

    #region ExecuteEntitiesAsync

    /// <summary>An asynchronous version of ExecuteEntitiesAsync which executes the get entity as an asynchronous operation.</summary>
    /// <typeparam name="T">Generic type parameter.</typeparam>
    /// <param name="this">The @this to act upon.</param>
    /// <param name="commandFactory">The command factory.</param>
    /// <param name="cancellationToken">Optional parameter. The cancellation token used to propagate notification that the operation should be canceled.</param>
    /// <returns>A Task&lt;IEnumerable&lt;T&gt;&gt;</returns>
    [AsyncStateMachine(typeof(EntitiesAsyncStateMachine<>))]
    public static Task<IEnumerable<T>> ExecuteEntitiesAsync<T>(this Database @this, Action<DbCommand> commandFactory, CancellationToken cancellationToken = default(CancellationToken)) where T : new()
    {
        // The entity state machines name their fields TargetDatabase and ConfigureCommand instead
        // of Database and Configure. The where T : new() constraint on this method has to match
        // the state machine's own type parameter for the generic instantiation to compile.
        var stateMachine = new EntitiesAsyncStateMachine<T>
        {
            TargetDatabase = @this,
            ConfigureCommand = commandFactory,
            Builder = AsyncTaskMethodBuilder<IEnumerable<T>>.Create(),
            CancelToken = cancellationToken,
            State = -1
        };
        // Start receives the closed generic type EntitiesAsyncStateMachine<T>. The open type in
        // the attribute above only names the generic definition.
        stateMachine.Builder.Start<EntitiesAsyncStateMachine<T>>(ref stateMachine);
        return stateMachine.Builder.Task;
    }

    /// <summary>An asynchronous version of ExecuteEntitiesAsync which executes the get entity as an asynchronous operation.</summary>
    /// <typeparam name="T">Generic type parameter.</typeparam>
    /// <param name="this">The @this to act upon.</param>
    /// <param name="cmdText">The command text.</param>
    /// <param name="parameters">Options for controlling the parameters.</param>
    /// <param name="commandType">Type of the command.</param>
    /// <param name="transaction">The transaction.</param>
    /// <param name="cancellationToken">Optional parameter. The cancellation token used to propagate notification that the operation should be canceled.</param>
    /// <returns>A Task&lt;IEnumerable&lt;T&gt;&gt;</returns>
    public static Task<IEnumerable<T>> ExecuteEntitiesAsync<T>(this Database @this, string cmdText, DbParameter[] parameters, CommandType commandType, DbTransaction transaction, CancellationToken cancellationToken = default(CancellationToken)) where T : new()
    {
        // This is the full entities overload. The shorter ones forward here with CommandType.Text,
        // a null transaction and null parameters as defaults. The explicit <T> is needed because T
        // cannot be inferred from the lambda.
        return @this.ExecuteEntitiesAsync<T>(x =>
        {
            // Same configuration as the other paths. The callback only sets properties on the
            // command it is given, so where the command comes from and how it is disposed are
            // decided by the state machine.
            x.Transaction = transaction;
            x.CommandType = commandType;
            x.CommandText = cmdText;
            // Null parameters are skipped here, and a non-null array's instances are attached in
            // order.
            if (parameters != null)
            {
                x.Parameters.AddRange(parameters);
            }
        }, cancellationToken);
    }

    /// <summary>An asynchronous version of ExecuteEntitiesAsync which executes the get entity as an asynchronous operation.</summary>
    /// <typeparam name="T">Generic type parameter.</typeparam>
    /// <param name="this">The @this to act upon.</param>
    /// <param name="cmdText">The command text.</param>
    /// <param name="cancellationToken">Optional parameter. The cancellation token used to propagate notification that the operation should be canceled.</param>
    /// <returns>A Task&lt;IEnumerable&lt;T&gt;&gt;</returns>
    public static Task<IEnumerable<T>> ExecuteEntitiesAsync<T>(this Database @this, string cmdText, CancellationToken cancellationToken = default(CancellationToken)) where T : new()
    {
        // This uses text with no parameters and no transaction. T must still be given explicitly.
        return @this.ExecuteEntitiesAsync<T>(cmdText, null, CommandType.Text, null, cancellationToken);
    }

    /// <summary>An asynchronous version of ExecuteEntitiesAsync which executes the get entity as an asynchronous operation.</summary>
    /// <typeparam name="T">Generic type parameter.</typeparam>
    /// <param name="this">The @this to act upon.</param>
    /// <param name="cmdText">The command text.</param>
    /// <param name="transaction">The transaction.</param>
    /// <param name="cancellationToken">Optional parameter. The cancellation token used to propagate notification that the operation should be canceled.</param>
    /// <returns>A Task&lt;IEnumerable&lt;T&gt;&gt;</returns>
    public static Task<IEnumerable<T>> ExecuteEntitiesAsync<T>(this Database @this, string cmdText, DbTransaction transaction, CancellationToken cancellationToken = default(CancellationToken)) where T : new()
    {
        // This uses text in the given transaction with no parameters.
        return @this.ExecuteEntitiesAsync<T>(cmdText, null, CommandType.Text, transaction, cancellationToken);
    }

    /// <summary>An asynchronous version of ExecuteEntitiesAsync which executes the get entity as an asynchronous operation.</summary>
    /// <typeparam name="T">Generic type parameter.</typeparam>
    /// <param name="this">The @this to act upon.</param>
    /// <param name="cmdText">The command text.</param>
    /// <param name="commandType">Type of the command.</param>
    /// <param name="cancellationToken">Optional parameter. The cancellation token used to propagate notification that the operation should be canceled.</param>
    /// <returns>A Task&lt;IEnumerable&lt;T&gt;&gt;</returns>
    public static Task<IEnumerable<T>> ExecuteEntitiesAsync<T>(this Database @this, string cmdText, CommandType commandType, CancellationToken cancellationToken = default(CancellationToken)) where T : new()
    {
        // This uses the caller's command type with no parameters and no transaction.
        return @this.ExecuteEntitiesAsync<T>(cmdText, null, commandType, null, cancellationToken);
    }

    /// <summary>An asynchronous version of ExecuteEntitiesAsync which executes the get entity as an asynchronous operation.</summary>
    /// <typeparam name="T">Generic type parameter.</typeparam>
    /// <param name="this">The @this to act upon.</param>
    /// <param name="cmdText">The command text.</param>
    /// <param name="commandType">Type of the command.</param>
    /// <param name="transaction">The transaction.</param>
    /// <param name="cancellationToken">Optional parameter. The cancellation token used to propagate notification that the operation should be canceled.</param>
    /// <returns>A Task&lt;IEnumerable&lt;T&gt;&gt;</returns>
    public static Task<IEnumerable<T>> ExecuteEntitiesAsync<T>(this Database @this, string cmdText, CommandType commandType, DbTransaction transaction, CancellationToken cancellationToken = default(CancellationToken)) where T : new()
    {
        // This uses the caller's command type and transaction with no parameters.
        return @this.ExecuteEntitiesAsync<T>(cmdText, null, commandType, transaction, cancellationToken);
    }

    /// <summary>An asynchronous version of ExecuteEntitiesAsync which executes the get entity as an asynchronous operation.</summary>
    /// <typeparam name="T">Generic type parameter.</typeparam>
    /// <param name="this">The @this to act upon.</param>
    /// <param name="cmdText">The command text.</param>
    /// <param name="parameters">Options for controlling the parameters.</param>
    /// <param name="cancellationToken">Optional parameter. The cancellation token used to propagate notification that the operation should be canceled.</param>
    /// <returns>A Task&lt;IEnumerable&lt;T&gt;&gt;</returns>
    public static Task<IEnumerable<T>> ExecuteEntitiesAsync<T>(this Database @this, string cmdText, DbParameter[] parameters, CancellationToken cancellationToken = default(CancellationToken)) where T : new()
    {
        // This uses text with parameters and no transaction.
        return @this.ExecuteEntitiesAsync<T>(cmdText, parameters, CommandType.Text, null, cancellationToken);
    }

    /// <summary>An asynchronous version of ExecuteEntitiesAsync which executes the get entity as an asynchronous operation.</summary>
    /// <typeparam name="T">Generic type parameter.</typeparam>
    /// <param name="this">The @this to act upon.</param>
    /// <param name="cmdText">The command text.</param>
    /// <param name="parameters">Options for controlling the parameters.</param>
    /// <param name="transaction">The transaction.</param>
    /// <param name="cancellationToken">Optional parameter. The cancellation token used to propagate notification that the operation should be canceled.</param>
    /// <returns>A Task&lt;IEnumerable&lt;T&gt;&gt;</returns>
    public static Task<IEnumerable<T>> ExecuteEntitiesAsync<T>(this Database @this, string cmdText, DbParameter[] parameters, DbTransaction transaction, CancellationToken cancellationToken = default(CancellationToken)) where T : new()
    {
        // This uses text with parameters and the given transaction.
        return @this.ExecuteEntitiesAsync<T>(cmdText, parameters, CommandType.Text, transaction, cancellationToken);
    }

    /// <summary>An asynchronous version of ExecuteEntitiesAsync which executes the get entity as an asynchronous operation.</summary>
    /// <typeparam name="T">Generic type parameter.</typeparam>
    /// <param name="this">The @this to act upon.</param>
    /// <param name="cmdText">The command text.</param>
    /// <param name="parameters">Options for controlling the parameters.</param>
    /// <param name="commandType">Type of the command.</param>
    /// <param name="cancellationToken">Optional parameter. The cancellation token used to propagate notification that the operation should be canceled.</param>
    /// <returns>A Task&lt;IEnumerable&lt;T&gt;&gt;</returns>
    public static Task<IEnumerable<T>> ExecuteEntitiesAsync<T>(this Database @this, string cmdText, DbParameter[] parameters, CommandType commandType, CancellationToken cancellationToken = default(CancellationToken)) where T : new()
    {
        // This uses the caller's command type and parameters with no transaction.
        return @this.ExecuteEntitiesAsync<T>(cmdText, parameters, commandType, null, cancellationToken);
    }

    #endregion

    #region ExecuteEntitiesWithMappingAsync

    /// <summary>An asynchronous version of ExecuteEntitiesWithMappingAsync which executes the get entity as an asynchronous operation.</summary>
    /// <typeparam name="T">Generic type parameter.</typeparam>
    /// <param name="this">The @this to act upon.</param>
    /// <param name="commandFactory">The command factory.</param>
    /// <param name="cancellationToken">Optional parameter. The cancellation token used to propagate notification that the operation should be canceled.</param>
    /// <returns>A Task&lt;IEnumerable&lt;T&gt;&gt;</returns>
    [AsyncStateMachine(typeof(EntitiesWithMappingAsyncStateMachine<>))]
    public static Task<IEnumerable<T>> ExecuteEntitiesWithMappingAsync<T>(this Database @this, Action<DbCommand> commandFactory, CancellationToken cancellationToken = default(CancellationToken)) where T : new()
    {
        // This mirrors the plain entities state machine field for field. It differs only in the
        // state machine type, so the two paths stay separate in how results are produced while
        // sharing this setup.
        var stateMachine = new EntitiesWithMappingAsyncStateMachine<T>
        {
            TargetDatabase = @this,
            ConfigureCommand = commandFactory,
            Builder = AsyncTaskMethodBuilder<IEnumerable<T>>.Create(),
            CancelToken = cancellationToken,
            State = -1
        };
        stateMachine.Builder.Start<EntitiesWithMappingAsyncStateMachine<T>>(ref stateMachine);
        return stateMachine.Builder.Task;
    }

    /// <summary>An asynchronous version of ExecuteEntitiesWithMappingAsync which executes the get entity as an asynchronous operation.</summary>
    /// <typeparam name="T">Generic type parameter.</typeparam>
    /// <param name="this">The @this to act upon.</param>
    /// <param name="cmdText">The command text.</param>
    /// <param name="parameters">Options for controlling the parameters.</param>
    /// <param name="commandType">Type of the command.</param>
    /// <param name="transaction">The transaction.</param>
    /// <param name="cancellationToken">Optional parameter. The cancellation token used to propagate notification that the operation should be canceled.</param>
    /// <returns>A Task&lt;IEnumerable&lt;T&gt;&gt;</returns>
    public static Task<IEnumerable<T>> ExecuteEntitiesWithMappingAsync<T>(this Database @this, string cmdText, DbParameter[] parameters, CommandType commandType, DbTransaction transaction, CancellationToken cancellationToken = default(CancellationToken)) where T : new()
    {
        // This is the full overload for the mapping variant. The shorter ones forward here with
        // the same defaults as the other groups.
        return @this.ExecuteEntitiesWithMappingAsync<T>(x =>
        {
            // Same configuration as the other paths. Transaction, command type and text are set
            // unconditionally, so a null cmdText is passed straight through to the command.
            x.Transaction = transaction;
            x.CommandType = commandType;
            x.CommandText = cmdText;
            // Null parameters are skipped here, and a non-null array's instances are attached in
            // order.
            if (parameters != null)
            {
                x.Parameters.AddRange(parameters);
            }
        }, cancellationToken);
    }

    /// <summary>An asynchronous version of ExecuteEntitiesWithMappingAsync which executes the get entity as an asynchronous operation.</summary>
    /// <typeparam name="T">Generic type parameter.</typeparam>
    /// <param name="this">The @this to act upon.</param>
    /// <param name="cmdText">The command text.</param>
    /// <param name="cancellationToken">Optional parameter. The cancellation token used to propagate notification that the operation should be canceled.</param>
    /// <returns>A Task&lt;IEnumerable&lt;T&gt;&gt;</returns>
    public static Task<IEnumerable<T>> ExecuteEntitiesWithMappingAsync<T>(this Database @this, string cmdText, CancellationToken cancellationToken = default(CancellationToken)) where T : new()
    {
        // This uses text with no parameters and no transaction.
        return @this.ExecuteEntitiesWithMappingAsync<T>(cmdText, null, CommandType.Text, null, cancellationToken);
    }

    /// <summary>An asynchronous version of ExecuteEntitiesWithMappingAsync which executes the get entity as an asynchronous operation.</summary>
    /// <typeparam name="T">Generic type parameter.</typeparam>
    /// <param name="this">The @this to act upon.</param>
    /// <param name="cmdText">The command text.</param>
    /// <param name="transaction">The transaction.</param>
    /// <param name="cancellationToken">Optional parameter. The cancellation token used to propagate notification that the operation should be canceled.</param>
    /// <returns>A Task&lt;IEnumerable&lt;T&gt;&gt;</returns>
    public static Task<IEnumerable<T>> ExecuteEntitiesWithMappingAsync<T>(this Database @this, string cmdText, DbTransaction transaction, CancellationToken cancellationToken = default(CancellationToken)) where T : new()
    {
        // This uses text in the given transaction with no parameters.
        return @this.ExecuteEntitiesWithMappingAsync<T>(cmdText, null, CommandType.Text, transaction, cancellationToken);
    }

    /// <summary>An asynchronous version of ExecuteEntitiesWithMappingAsync which executes the get entity as an asynchronous operation.</summary>
    /// <typeparam name="T">Generic type parameter.</typeparam>
    /// <param name="this">The @this to act upon.</param>
    /// <param name="cmdText">The command text.</param>
    /// <param name="commandType">Type of the command.</param>
    /// <param name="cancellationToken">Optional parameter. The cancellation token used to propagate notification that the operation should be canceled.</param>
    /// <returns>A Task&lt;IEnumerable&lt;T&gt;&gt;</returns>
    public static Task<IEnumerable<T>> ExecuteEntitiesWithMappingAsync<T>(this Database @this, string cmdText, CommandType commandType, CancellationToken cancellationToken = default(CancellationToken)) where T : new()
    {
        // This uses the caller's command type with no parameters and no transaction.
        return @this.ExecuteEntitiesWithMappingAsync<T>(cmdText, null, commandType, null, cancellationToken);
    }

    /// <summary>An asynchronous version of ExecuteEntitiesWithMappingAsync which executes the get entity as an asynchronous operation.</summary>
    /// <typeparam name="T">Generic type parameter.</typeparam>
    /// <param name="this">The @this to act upon.</param>
    /// <param name="cmdText">The command text.</param>
    /// <param name="commandType">Type of the command.</param>
    /// <param name="transaction">The transaction.</param>
    /// <param name="cancellationToken">Optional parameter. The cancellation token used to propagate notification that the operation should be canceled.</param>
    /// <returns>A Task&lt;IEnumerable&lt;T&gt;&gt;</returns>
    public static Task<IEnumerable<T>> ExecuteEntitiesWithMappingAsync<T>(this Database @this, string cmdText, CommandType commandType, DbTransaction transaction, CancellationToken cancellationToken = default(CancellationToken)) where T : new()
    {
        // This uses the caller's command type and transaction with no parameters.
        return @this.ExecuteEntitiesWithMappingAsync<T>(cmdText, null, commandType, transaction, cancellationToken);
    }

    /// <summary>An asynchronous version of ExecuteEntitiesWithMappingAsync which executes the get entity as an asynchronous operation.</summary>
    /// <typeparam name="T">Generic type parameter.</typeparam>
    /// <param name="this">The @this to act upon.</param>
    /// <param name="cmdText">The command text.</param>
    /// <param name="parameters">Options for controlling the parameters.</param>
    /// <param name="cancellationToken">Optional parameter. The cancellation token used to propagate notification that the operation should be canceled.</param>
    /// <returns>A Task&lt;IEnumerable&lt;T&gt;&gt;</returns>
    public static Task<IEnumerable<T>> ExecuteEntitiesWithMappingAsync<T>(this Database @this, string cmdText, DbParameter[] parameters, CancellationToken cancellationToken = default(CancellationToken)) where T : new()
    {
        // This uses text with parameters and no transaction.
        return @this.ExecuteEntitiesWithMappingAsync<T>(cmdText, parameters, CommandType.Text, null, cancellationToken);
    }

    /// <summary>An asynchronous version of ExecuteEntitiesWithMappingAsync which executes the get entity as an asynchronous operation.</summary>
    /// <typeparam name="T">Generic type parameter.</typeparam>
    /// <param name="this">The @this to act upon.</param>
    /// <param name="cmdText">The command text.</param>
    /// <param name="parameters">Options for controlling the parameters.</param>
    /// <param name="transaction">The transaction.</param>
    /// <param name="cancellationToken">Optional parameter. The cancellation token used to propagate notification that the operation should be canceled.</param>
    /// <returns>A Task&lt;IEnumerable&lt;T&gt;&gt;</returns>
    public static Task<IEnumerable<T>> ExecuteEntitiesWithMappingAsync<T>(this Database @this, string cmdText, DbParameter[] parameters, DbTransaction transaction, CancellationToken cancellationToken = default(CancellationToken)) where T : new()
    {
        // This uses text with parameters and the given transaction.
        return @this.ExecuteEntitiesWithMappingAsync<T>(cmdText, parameters, CommandType.Text, transaction, cancellationToken);
    }

    /// <summary>An asynchronous version of ExecuteEntitiesWithMappingAsync which executes the get entity as an asynchronous operation.</summary>
    /// <typeparam name="T">Generic type parameter.</typeparam>
    /// <param name="this">The @this to act upon.</param>
    /// <param name="cmdText">The command text.</param>
    /// <param name="parameters">Options for controlling the parameters.</param>
    /// <param name="commandType">Type of the command.</param>
    /// <param name="cancellationToken">Optional parameter. The cancellation token used to propagate notification that the operation should be canceled.</param>
    /// <returns>A Task&lt;IEnumerable&lt;T&gt;&gt;</returns>
    public static Task<IEnumerable<T>> ExecuteEntitiesWithMappingAsync<T>(this Database @this, string cmdText, DbParameter[] parameters, CommandType commandType, CancellationToken cancellationToken = default(CancellationToken)) where T : new()
    {
        // This uses the caller's command type and parameters with no transaction.
        return @this.ExecuteEntitiesWithMappingAsync<T>(cmdText, parameters, commandType, null, cancellationToken);
    }

    #endregion

    #region ExecuteEntityAsync

    /// <summary>An asynchronous version of ExecuteEntityAsync which executes the get entity as an asynchronous operation.</summary>
    /// <typeparam name="T">Generic type parameter.</typeparam>
    /// <param name="this">The @this to act upon.</param>
    /// <param name="commandFactory">The command factory.</param>
    /// <param name="cancellationToken">Optional parameter. The cancellation token used to propagate notification that the operation should be canceled.</param>
    /// <returns>A Task&lt;T&gt;</returns>
    [AsyncStateMachine(typeof(EntityAsyncStateMachine<>))]
    public static Task<T> ExecuteEntityAsync<T>(this Database @this, Action<DbCommand> commandFactory, CancellationToken cancellationToken = default(CancellationToken)) where T : new()
    {
        // This path returns a single T rather than a sequence, so the builder is
        // AsyncTaskMethodBuilder<T>. T must be the same type that the state machine's generic
        // argument is closed over.
        var stateMachine = new EntityAsyncStateMachine<T>
        {
            TargetDatabase = @this,
            ConfigureCommand = commandFactory,
            Builder = AsyncTaskMethodBuilder<T>.Create(),
            CancelToken = cancellationToken,
            State = -1
        };
        stateMachine.Builder.Start<EntityAsyncStateMachine<T>>(ref stateMachine);
        return stateMachine.Builder.Task;
    }
    #endregion
}
