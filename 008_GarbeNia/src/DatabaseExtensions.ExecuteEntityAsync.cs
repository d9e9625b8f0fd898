using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.Entity;
using System.Threading;
using System.Threading.Tasks;

public static partial class DatabaseExtensions
{
    #region ExecuteEntityAsync

    /// <summary>
    ///     Creates a raw SQL query that will return elements as the given type.
    /// </summary>
    /// <param name="this">The database.</param>
    /// <param name="cmdText">The SQL command that will return the elements to be mapped to the entity type.</param>
    /// <param name="parameters">The parameters to apply to the SQL query string.</param>
    /// <param name="commandType">The command type.</param>
    /// <param name="transaction">The transaction to enlist in.</param>
    /// <param name="cancellationToken">A cancellation token to observe while waiting for the task to complete.</param>
    /// <returns>A Task containing an object of the given type.</returns>
    public static Task<T> ExecuteEntityAsync<T>(this Database @this, string cmdText, DbParameter[] parameters, CommandType commandType, DbTransaction transaction, CancellationToken cancellationToken = default(CancellationToken)) where T : new()
    {
        // The argument values are copied onto a state object, and its ApplyTo method is handed on
        // as an Action<DbCommand>. The command settings therefore travel with the delegate rather
        // than being captured in a closure. Every field must be assigned before the delegate is
        // created, because the delegate reads whatever the object holds when it runs.
        var state = new EntityCommandState<T>();
        state.CommandText = cmdText;
        state.Parameters = parameters;
        state.CommandType = commandType;
        // A null transaction is stored as given; the shorter overloads always pass null here when
        // the caller supplies none.
        state.Transaction = transaction;
        // This forwards to the overload that takes a command-configuring delegate and the
        // cancellation token. The token is passed through unchanged, so default(CancellationToken)
        // means the call cannot be cancelled.
        return @this.ExecuteEntityAsync<T>(new Action<DbCommand>(state.ApplyTo), cancellationToken);
    }

    /// <summary>
    ///     Creatres a raw SQL query that will return elements as the given type.
    /// </summary>
    /// <param name="this">The database.</param>
    /// <param name="cmdText">The SQL command that will return the elements to be mapped to the entity type.</param>
    /// <param name="cancellationToken">A cancellation token to observe while waiting for the task to complete.</param>
    /// <returns>A Task containing an object of the given type.</returns>
    public static Task<T> ExecuteEntityAsync<T>(this Database @this, string cmdText, CancellationToken cancellationToken = default(CancellationToken)) where T : new()
    {
        // This is the fullest default set: no parameters, plain text command, no transaction. The
        // cast keeps the null typed as the parameter array, so the call binds to the five-argument
        // overload that builds the state object.
        return @this.ExecuteEntityAsync<T>(cmdText, (DbParameter[])null, CommandType.Text, null
            , cancellationToken
            );
    }

    /// <summary>
    ///     Creatres a raw SQL query that will return elements as the given type.
    /// </summary>
    /// <param name="this">The database.</param>
    /// <param name="cmdText">The SQL command that will return the elements to be mapped to the entity type.</param>
    /// <param name="transaction">The transaction to enlist in.</param>
    /// <param name="cancellationToken">A cancellation token to observe while waiting for the task to complete.</param>
    /// <returns>A Task containing an object of the given type.</returns>
    public static Task<T> ExecuteEntityAsync<T>(this Database @this, string cmdText, DbTransaction transaction, CancellationToken cancellationToken = default(CancellationToken)) where T : new()
    {
        // The caller's transaction is kept, while parameters stay null and the command type stays
        // Text.
        return @this.ExecuteEntityAsync<T>(cmdText, (DbParameter[])null, CommandType.Text, transaction, cancellationToken
            );
    }

    /// <summary>
    ///     Creatres a raw SQL query that will return elements as the given type.
    /// </summary>
    /// <param name="this">The database.</param>
    /// <param name="cmdText">The SQL command that will return the elements to be mapped to the entity type.</param>
    /// <param name="commandType">The command type.</param>
    /// <param name="cancellationToken">A cancellation token to observe while waiting for the task to complete.</param>
    /// <returns>A Task containing an object of the given type.</returns>
    public static Task<T> ExecuteEntityAsync<T>(this Database @this, string cmdText, CommandType commandType, CancellationToken cancellationToken = default(CancellationToken)) where T : new()
    {
        // Only the command type comes from the caller; parameters and transaction are null.
        return @this.ExecuteEntityAsync<T>(cmdText, (DbParameter[])null, commandType, null
            , cancellationToken
            );
    }

    /// <summary>
    ///     Creatres a raw SQL query that will return elements as the given type.
    /// </summary>
    /// <param name="this">The database.</param>
    /// <param name="cmdText">The SQL command that will return the elements to be mapped to the entity type.</param>
    /// <param name="commandType">The command type.</param>
    /// <param name="transaction">The transaction to enlist in.</param>
    /// <param name="cancellationToken">A cancellation token to observe while waiting for the task to complete.</param>
    /// <returns>A Task containing an object of the given type.</returns>
    public static Task<T> ExecuteEntityAsync<T>(this Database @this, string cmdText, CommandType commandType, DbTransaction transaction, CancellationToken cancellationToken = default(CancellationToken)) where T : new()
    {
        // This passes null parameters, so the state object receives a null array rather than an
        // empty one.
        return @this.ExecuteEntityAsync<T>(cmdText, (DbParameter[])null, commandType, transaction, cancellationToken);
    }

    /// <summary>
    ///     Creatres a raw SQL query that will return elements as the given type.
    /// </summary>
    /// <param name="this">The database.</param>
    /// <param name="cmdText">The SQL command that will return the elements to be mapped to the entity type.</param>
    /// <param name="parameters">The parameters to apply to the SQL query string.</param>
    /// <param name="cancellationToken">A cancellation token to observe while waiting for the task to complete.</param>
    /// <returns>A Task containing an object of the given type.</returns>
    public static Task<T> ExecuteEntityAsync<T>(this Database @this, string cmdText, DbParameter[] parameters, CancellationToken cancellationToken = default(CancellationToken)) where T : new()
    {
        // Parameters are forwarded as given, including null or an empty array; the command type
        // defaults to Text and there is no transaction.
        return @this.ExecuteEntityAsync<T>(cmdText, parameters, CommandType.Text, null
            , cancellationToken
            );
    }

    /// <summary>
    ///     Creatres a raw SQL query that will return elements as the given type.
    /// </summary>
    /// <param name="this">The database.</param>
    /// <param name="cmdText">The SQL command that will return the elements to be mapped to the entity type.</param>
    /// <param name="parameters">The parameters to apply to the SQL query string.</param>
    /// <param name="transaction">The transaction to enlist in.</param>
    /// <param name="cancellationToken">A cancellation token to observe while waiting for the task to complete.</param>
    /// <returns>A Task containing an object of the given type.</returns>
    public static Task<T> ExecuteEntityAsync<T>(this Database @this, string cmdText, DbParameter[] parameters, DbTransaction transaction, CancellationToken cancellationToken = default(CancellationToken)) where T : new()
    {
        // The caller's parameters and transaction are kept, and the command type is fixed to Text.
        return @this.ExecuteEntityAsync<T>(cmdText, parameters, CommandType.Text, transaction
            , cancellationToken
            );
    }

    /// <summary>
    ///     Creatres a raw SQL query that will return elements as the given type.
    /// </summary>
    /// <param name="this">The database.</param>
    /// <param name="cmdText">The SQL command that will return the elements to be mapped to the entity type.</param>
    /// <param name="parameters">The parameters to apply to the SQL query string.</param>
    /// <param name="commandType">The command type.</param>
    /// <param name="cancellationToken">A cancellation token to observe while waiting for the task to complete.</param>
    /// <returns>A Task containing an object of the given type.</returns>
    public static Task<T> ExecuteEntityAsync<T>(this Database @this, string cmdText, DbParameter[] parameters, CommandType commandType, CancellationToken cancellationToken = default(CancellationToken)) where T : new()
    {
        // The caller's parameters and command type are kept, and no transaction is passed.
        return @this.ExecuteEntityAsync<T>(cmdText, parameters, commandType, null
            , cancellationToken
            );
    }

    #endregion

    #region ExecuteExpandoObject

    /// <summary>
    ///     Creates an expando object for the first row.
    /// </summary>
    /// <param name="this">The database.</param>
    /// <param name="cmdText">The SQL command that will return the elements to be mapped to the entity type.</param>
    /// <param name="parameters">The parameters to apply to the SQL query string.</param>
    /// <param name="commandType">The command type.</param>
    /// <param name="transaction">The transaction.</param>
    /// <param name="cancellationToken">A cancellation token to observe while waiting for the task to complete.</param>
    /// <returns>A Task containing a dynamic object.</returns>
    public static Task<object> ExecuteExpandoObjectAsync(this Database @this, string cmdText, DbParameter[] parameters, CommandType commandType, DbTransaction transaction, CancellationToken cancellationToken = default(CancellationToken))
    {
        // This follows the same pattern as the entity path, but uses its own state type because
        // the delegate feeds the single-row expando overload. All four settings must be assigned
        // before ApplyTo is bound below.
        var state = new CommandApplierK();
        state.CommandText = cmdText;
        state.Parameters = parameters;
        state.CommandType = commandType;
        state.Transaction = transaction;
        // Only the delegate and the token reach the delegate-based overload. Any further argument
        // must be added as a field on the state object, not as a parameter here.
        return @this.ExecuteExpandoObjectAsync(new Action<DbCommand>(state.ApplyTo), cancellationToken);
    }

    /// <summary>
    ///     Creates an expando object for the first row.
    /// </summary>
    /// <param name="this">The database.</param>
    /// <param name="cmdText">The SQL command that will return the elements to be mapped to the entity type.</param>
    /// <param name="cancellationToken">A cancellation token to observe while waiting for the task to complete.</param>
    /// <returns>A Task containing a dynamic object.</returns>
    public static Task<object> ExecuteExpandoObjectAsync(this Database @this, string cmdText, CancellationToken cancellationToken = default(CancellationToken))
    {
        // The defaults are no parameters, text command and no transaction. The cast pins the null
        // to the parameter array slot of the full overload.
        return @this.ExecuteExpandoObjectAsync(cmdText, (DbParameter[])null, CommandType.Text, null
            , cancellationToken
            );
    }

    /// <summary>
    ///     Creates an expando object for the first row.
    /// </summary>
    /// <param name="this">The database.</param>
    /// <param name="cmdText">The SQL command that will return the elements to be mapped to the entity type.</param>
    /// <param name="transaction">The transaction.</param>
    /// <param name="cancellationToken">A cancellation token to observe while waiting for the task to complete.</param>
    /// <returns>A Task containing a dynamic object.</returns>
    public static Task<object> ExecuteExpandoObjectAsync(this Database @this, string cmdText, DbTransaction transaction, CancellationToken cancellationToken = default(CancellationToken))
    {
        // The caller's transaction is kept, parameters are null, and the command type is Text.
        return @this.ExecuteExpandoObjectAsync(cmdText, (DbParameter[])null, CommandType.Text, transaction
            , cancellationToken
            );
    }

    /// <summary>
    ///     Creates an expando object for the first row.
    /// </summary>
    /// <param name="this">The database.</param>
    /// <param name="cmdText">The SQL command that will return the elements to be mapped to the entity type.</param>
    /// <param name="commandType">The command type.</param>
    /// <param name="cancellationToken">A cancellation token to observe while waiting for the task to complete.</param>
    /// <returns>A Task containing a dynamic object.</returns>
    public static Task<object> ExecuteExpandoObjectAsync(this Database @this, string cmdText, CommandType commandType, CancellationToken cancellationToken = default(CancellationToken))
    {
        // Only the command type is taken from the caller; parameters and transaction stay null.
        return @this.ExecuteExpandoObjectAsync(cmdText, (DbParameter[])null, commandType, null
            , cancellationToken
            );
    }

    /// <summary>
    ///     Creates an expando object for the first row.
    /// </summary>
    /// <param name="this">The database.</param>
    /// <param name="cmdText">The SQL command that will return the elements to be mapped to the entity type.</param>
    /// <param name="commandType">The command type.</param>
    /// <param name="transaction">The transaction.</param>
    /// <param name="cancellationToken">A cancellation token to observe while waiting for the task to complete.</param>
    /// <returns>A Task containing a dynamic object.</returns>
    public static Task<object> ExecuteExpandoObjectAsync(this Database @this, string cmdText, CommandType commandType, DbTransaction transaction, CancellationToken cancellationToken = default(CancellationToken))
    {
        // This forwards command type and transaction; the parameter array is null.
        return @this.ExecuteExpandoObjectAsync(cmdText, (DbParameter[])null, commandType, transaction
            , cancellationToken
            );
    }

    /// <summary>
    ///     Creates an expando object for the first row.
    /// </summary>
    /// <param name="this">The database.</param>
    /// <param name="cmdText">The SQL command that will return the elements to be mapped to the entity type.</param>
    /// <param name="parameters">The parameters to apply to the SQL query string.</param>
    /// <param name="cancellationToken">A cancellation token to observe while waiting for the task to complete.</param>
    /// <returns>A Task containing a dynamic object.</returns>
    public static Task<object> ExecuteExpandoObjectAsync(this Database @this, string cmdText, DbParameter[] parameters, CancellationToken cancellationToken = default(CancellationToken))
    {
        // The parameters are forwarded untouched, the command type is Text, and no transaction is
        // passed.
        return @this.ExecuteExpandoObjectAsync(cmdText, parameters, CommandType.Text, null
            , cancellationToken
            );
    }

    /// <summary>
    ///     Creates an expando object for the first row.
    /// </summary>
    /// <param name="this">The database.</param>
    /// <param name="cmdText">The SQL command that will return the elements to be mapped to the entity type.</param>
    /// <param name="parameters">The parameters to apply to the SQL query string.</param>
    /// <param name="transaction">The transaction.</param>
    /// <param name="cancellationToken">A cancellation token to observe while waiting for the task to complete.</param>
    /// <returns>A Task containing a dynamic object.</returns>
    public static Task<object> ExecuteExpandoObjectAsync(this Database @this, string cmdText, DbParameter[] parameters, DbTransaction transaction, CancellationToken cancellationToken = default(CancellationToken))
    {
        // The parameters and transaction come from the caller, and the command type is fixed to
        // Text.
        return @this.ExecuteExpandoObjectAsync(cmdText, parameters, CommandType.Text, transaction
            , cancellationToken
            );
    }

    /// <summary>
    ///     Creates an expando object for the first row.
    /// </summary>
    /// <param name="this">The database.</param>
    /// <param name="cmdText">The SQL command that will return the elements to be mapped to the entity type.</param>
    /// <param name="parameters">The parameters to apply to the SQL query string.</param>
    /// <param name="commandType">The command type.</param>
    /// <param name="cancellationToken">A cancellation token to observe while waiting for the task to complete.</param>
    /// <returns>A Task containing a dynamic object.</returns>
    public static Task<object> ExecuteExpandoObjectAsync(this Database @this, string cmdText, DbParameter[] parameters, CommandType commandType, CancellationToken cancellationToken = default(CancellationToken))
    {
        // The parameters and command type come from the caller, and the transaction is null.
        return @this.ExecuteExpandoObjectAsync(cmdText, parameters, commandType, null
            , cancellationToken
            );
    }

    #endregion

    #region ExecuteExpandoObjects

    /// <summary>
    ///     Creates an expando object for each row.
    /// </summary>
    /// <param name="this">The database.</param>
    /// <param name="cmdText">The SQL command that will return the elements to be mapped to the entity type.</param>
    /// <param name="parameters">The parameters to apply to the SQL query string.</param>
    /// <param name="commandType">The command type.</param>
    /// <param name="transaction">The transaction.</param>
    /// <param name="cancellationToken">A cancellation token to observe while waiting for the task to complete.</param>
    /// <returns>A Task containing a list of dynamic object.</returns>
    public static Task<IEnumerable<object>> ExecuteExpandoObjectsAsync(this Database @this, string cmdText, DbParameter[] parameters, CommandType commandType, DbTransaction transaction, CancellationToken cancellationToken = default(CancellationToken))
    {
        // A separate state type is used for the multi-row expando path. Its fields are filled in
        // the same order as the other paths before ApplyTo is bound.
        var state = new CommandApplierL();
        state.CommandText = cmdText;
        state.Parameters = parameters;
        state.CommandType = commandType;
        state.Transaction = transaction;
        // The result is the task from the delegate-based overload, returned as is. Nothing here
        // awaits it, so exceptions surface through that task or from the call itself.
        return @this.ExecuteExpandoObjectsAsync(new Action<DbCommand>(state.ApplyTo), cancellationToken);
    }

    /// <summary>
    ///     Creates an expando object for each row.
    /// </summary>
    /// <param name="this">The database.</param>
    /// <param name="cmdText">The SQL command that will return the elements to be mapped to the entity type.</param>
    /// <param name="cancellationToken">A cancellation token to observe while waiting for the task to complete.</param>
    /// <returns>A Task containing a list of dynamic object.</returns>
    public static Task<IEnumerable<object>> ExecuteExpandoObjectsAsync(this Database @this, string cmdText, CancellationToken cancellationToken = default(CancellationToken))
    {
        // This applies the full default set: null parameters, Text, and no transaction.
        return @this.ExecuteExpandoObjectsAsync(cmdText, (DbParameter[])null, CommandType.Text, null
            , cancellationToken
            );
    }

    /// <summary>
    ///     Creates an expando object for each row.
    /// </summary>
    /// <param name="this">The database.</param>
    /// <param name="cmdText">The SQL command that will return the elements to be mapped to the entity type.</param>
    /// <param name="transaction">The transaction.</param>
    /// <param name="cancellationToken">A cancellation token to observe while waiting for the task to complete.</param>
    /// <returns>A Task containing a list of dynamic object.</returns>
    public static Task<IEnumerable<object>> ExecuteExpandoObjectsAsync(this Database @this, string cmdText, DbTransaction transaction, CancellationToken cancellationToken = default(CancellationToken))
    {
        // Only the transaction is supplied; the other settings take their defaults.
        return @this.ExecuteExpandoObjectsAsync(cmdText, (DbParameter[])null, CommandType.Text, transaction
            , cancellationToken
            );
    }

    /// <summary>
    ///     Creates an expando object for each row.
    /// </summary>
    /// <param name="this">The database.</param>
    /// <param name="cmdText">The SQL command that will return the elements to be mapped to the entity type.</param>
    /// <param name="commandType">The command type.</param>
    /// <param name="cancellationToken">A cancellation token to observe while waiting for the task to complete.</param>
    /// <returns>A Task containing a list of dynamic object.</returns>
    public static Task<IEnumerable<object>> ExecuteExpandoObjectsAsync(this Database @this, string cmdText, CommandType commandType, CancellationToken cancellationToken = default(CancellationToken))
    {
        // Only the command type is supplied; parameters and transaction are null.
        return @this.ExecuteExpandoObjectsAsync(cmdText, (DbParameter[])null, commandType, null
            , cancellationToken
            );
    }

    /// <summary>
    ///     Creates an expando object for each row.
    /// </summary>
    /// <param name="this">The database.</param>
    /// <param name="cmdText">The SQL command that will return the elements to be mapped to the entity type.</param>
    /// <param name="commandType">The command type.</param>
    /// <param name="transaction">The transaction.</param>
    /// <param name="cancellationToken">A cancellation token to observe while waiting for the task to complete.</param>
    /// <returns>A Task containing a list of dynamic object.</returns>
    public static Task<IEnumerable<object>> ExecuteExpandoObjectsAsync(this Database @this, string cmdText, CommandType commandType, DbTransaction transaction, CancellationToken cancellationToken = default(CancellationToken))
    {
        // This forwards command type and transaction with a null parameter array.
        return @this.ExecuteExpandoObjectsAsync(cmdText, (DbParameter[])null, commandType, transaction
            , cancellationToken
            );
    }

    /// <summary>
    ///     Creates an expando object for each row.
    /// </summary>
    /// <param name="this">The database.</param>
    /// <param name="cmdText">The SQL command that will return the elements to be mapped to the entity type.</param>
    /// <param name="parameters">The parameters to apply to the SQL query string.</param>
    /// <param name="cancellationToken">A cancellation token to observe while waiting for the task to complete.</param>
    /// <returns>A Task containing a list of dynamic object.</returns>
    public static Task<IEnumerable<object>> ExecuteExpandoObjectsAsync(this Database @this, string cmdText, DbParameter[] parameters, CancellationToken cancellationToken = default(CancellationToken))
    {
        // Parameters are forwarded as given, with Text and no transaction.
        return @this.ExecuteExpandoObjectsAsync(cmdText, parameters, CommandType.Text, null
            , cancellationToken
            );
    }

    /// <summary>
    ///     Creates an expando object for each row.
    /// </summary>
    /// <param name="this">The database.</param>
    /// <param name="cmdText">The SQL command that will return the elements to be mapped to the entity type.</param>
    /// <param name="parameters">The parameters to apply to the SQL query string.</param>
    /// <param name="transaction">The transaction.</param>
    /// <param name="cancellationToken">A cancellation token to observe while waiting for the task to complete.</param>
    /// <returns>A Task containing a list of dynamic object.</returns>
    public static Task<IEnumerable<object>> ExecuteExpandoObjectsAsync(this Database @this, string cmdText, DbParameter[] parameters, DbTransaction transaction, CancellationToken cancellationToken = default(CancellationToken))
    {
        // Parameters and transaction are forwarded, and the command type is fixed to Text.
        return @this.ExecuteExpandoObjectsAsync(cmdText, parameters, CommandType.Text, transaction
            , cancellationToken
            );
    }

    /// <summary>
    ///     Creates an expando object for each row.
    /// </summary>
    /// <param name="this">The database.</param>
    /// <param name="cmdText">The SQL command that will return the elements to be mapped to the entity type.</param>
    /// <param name="parameters">The parameters to apply to the SQL query string.</param>
    /// <param name="commandType">The command type.</param>
    /// <param name="cancellationToken">A cancellation token to observe while waiting for the task to complete.</param>
    /// <returns>A Task containing a list of dynamic object.</returns>
    public static Task<IEnumerable<object>> ExecuteExpandoObjectsAsync(this Database @this, string cmdText, DbParameter[] parameters, CommandType commandType, CancellationToken cancellationToken = default(CancellationToken))
    {
        // Parameters and command type are forwarded, and the transaction is null.
        return @this.ExecuteExpandoObjectsAsync(cmdText, parameters, commandType, null
            , cancellationToken
            );
    }

    #endregion

    #region ExecuteEntityWithMappingAsync

    /// <summary>
    ///     Creatres a raw SQL query that will return elements as the given type.
    /// </summary>
    /// <param name="this">The database.</param>
    /// <param name="cmdText">The SQL command that will return the elements to be mapped to the entity type.</param>
    /// <param name="parameters">The parameters to apply to the SQL query string.</param>
    /// <param name="commandType">The command type.</param>
    /// <param name="transaction">The transaction to enlist in.</param>
    /// <param name="cancellationToken">A cancellation token to observe while waiting for the task to complete.</param>
    /// <returns>A Task containing an object of the given type.</returns>
    public static Task<T> ExecuteEntityWithMappingAsync<T>(this Database @this, string cmdText, DbParameter[] parameters, CommandType commandType, DbTransaction transaction, CancellationToken cancellationToken = default(CancellationToken)) where T : new()
    {
        // The mapping variant carries the same four settings on its own generic state type, so
        // that ApplyTo can be bound for this T. The fields are set before the delegate is built.
        var state = new EntityWithMappingCommandState<T>();
        state.CommandText = cmdText;
        state.Parameters = parameters;
        state.CommandType = commandType;
        state.Transaction = transaction;
        // The type argument T is passed explicitly, so this call resolves to the generic
        // delegate-based overload for the same type.
        return @this.ExecuteEntityWithMappingAsync<T>(new Action<DbCommand>(state.ApplyTo), cancellationToken);
    }

    /// <summary>
    ///     Creatres a raw SQL query that will return elements as the given type.
    /// </summary>
    /// <param name="this">The database.</param>
    /// <param name="cmdText">The SQL command that will return the elements to be mapped to the entity type.</param>
    /// <param name="cancellationToken">A cancellation token to observe while waiting for the task to complete.</param>
    /// <returns>A Task containing an object of the given type.</returns>
    public static Task<T> ExecuteEntityWithMappingAsync<T>(this Database @this, string cmdText, CancellationToken cancellationToken = default(CancellationToken)) where T : new()
    {
        // The defaults here match the other families: null parameters, Text, and no transaction.
        return @this.ExecuteEntityWithMappingAsync<T>(cmdText, (DbParameter[])null, CommandType.Text, null
            , cancellationToken
            );
    }

    /// <summary>
    ///     Creatres a raw SQL query that will return elements as the given type.
    /// </summary>
    /// <param name="this">The database.</param>
    /// <param name="cmdText">The SQL command that will return the elements to be mapped to the entity type.</param>
    /// <param name="transaction">The transaction to enlist in.</param>
    /// <param name="cancellationToken">A cancellation token to observe while waiting for the task to complete.</param>
    /// <returns>A Task containing an object of the given type.</returns>
    public static Task<T> ExecuteEntityWithMappingAsync<T>(this Database @this, string cmdText, DbTransaction transaction, CancellationToken cancellationToken = default(CancellationToken)) where T : new()
    {
        // The caller's transaction is kept, and the other settings are defaulted.
        return @this.ExecuteEntityWithMappingAsync<T>(cmdText, (DbParameter[])null, CommandType.Text, transaction, cancellationToken
            );
    }

    /// <summary>
    ///     Creatres a raw SQL query that will return elements as the given type.
    /// </summary>
    /// <param name="this">The database.</param>
    /// <param name="cmdText">The SQL command that will return the elements to be mapped to the entity type.</param>
    /// <param name="commandType">The command type.</param>
    /// <param name="cancellationToken">A cancellation token to observe while waiting for the task to complete.</param>
    /// <returns>A Task containing an object of the given type.</returns>
    public static Task<T> ExecuteEntityWithMappingAsync<T>(this Database @this, string cmdText, CommandType commandType, CancellationToken cancellationToken = default(CancellationToken)) where T : new()
    {
        // The caller's command type is kept, with null parameters and no transaction.
        return @this.ExecuteEntityWithMappingAsync<T>(cmdText, (DbParameter[])null, commandType, null
            , cancellationToken
            );
    }

    /// <summary>
    ///     Creatres a raw SQL query that will return elements as the given type.
    /// </summary>
    /// <param name="this">The database.</param>
    /// <param name="cmdText">The SQL command that will return the elements to be mapped to the entity type.</param>
    /// <param name="commandType">The command type.</param>
    /// <param name="transaction">The transaction to enlist in.</param>
    /// <param name="cancellationToken">A cancellation token to observe while waiting for the task to complete.</param>
    /// <returns>A Task containing an object of the given type.</returns>
    public static Task<T> ExecuteEntityWithMappingAsync<T>(this Database @this, string cmdText, CommandType commandType, DbTransaction transaction, CancellationToken cancellationToken = default(CancellationToken)) where T : new()
    {
        // This forwards command type and transaction and passes no parameters.
        return @this.ExecuteEntityWithMappingAsync<T>(cmdText, (DbParameter[])null, commandType, transaction, cancellationToken);
    }

    /// <summary>
    ///     Creatres a raw SQL query that will return elements as the given type.
    /// </summary>
    /// <param name="this">The database.</param>
    /// <param name="cmdText">The SQL command that will return the elements to be mapped to the entity type.</param>
    /// <param name="parameters">The parameters to apply to the SQL query string.</param>
    /// <param name="cancellationToken">A cancellation token to observe while waiting for the task to complete.</param>
    /// <returns>A Task containing an object of the given type.</returns>
    public static Task<T> ExecuteEntityWithMappingAsync<T>(this Database @this, string cmdText, DbParameter[] parameters, CancellationToken cancellationToken = default(CancellationToken)) where T : new()
    {
        // Parameters are forwarded as given, with Text and no transaction.
        return @this.ExecuteEntityWithMappingAsync<T>(cmdText, parameters, CommandType.Text, null
            , cancellationToken
            );
    }

    /// <summary>
    ///     Creatres a raw SQL query that will return elements as the given type.
    /// </summary>
    /// <param name="this">The database.</param>
    /// <param name="cmdText">The SQL command that will return the elements to be mapped to the entity type.</param>
    /// <param name="parameters">The parameters to apply to the SQL query string.</param>
    /// <param name="transaction">The transaction to enlist in.</param>
    /// <param name="cancellationToken">A cancellation token to observe while waiting for the task to complete.</param>
    /// <returns>A Task containing an object of the given type.</returns>
    public static Task<T> ExecuteEntityWithMappingAsync<T>(this Database @this, string cmdText, DbParameter[] parameters, DbTransaction transaction, CancellationToken cancellationToken = default(CancellationToken)) where T : new()
    {
        // Parameters and transaction are forwarded, and the command type is fixed to Text.
        return @this.ExecuteEntityWithMappingAsync<T>(cmdText, parameters, CommandType.Text, transaction
            , cancellationToken
            );
    }

    /// <summary>
    ///     Creatres a raw SQL query that will return elements as the given type.
    /// </summary>
    /// <param name="this">The database.</param>
    /// <param name="cmdText">The SQL command that will return the elements to be mapped to the entity type.</param>
    /// <param name="parameters">The parameters to apply to the SQL query string.</param>
    /// <param name="commandType">The command type.</param>
    /// <param name="cancellationToken">A cancellation token to observe while waiting for the task to complete.</param>
    /// <returns>A Task containing an object of the given type.</returns>
    public static Task<T> ExecuteEntityWithMappingAsync<T>(this Database @this, string cmdText, DbParameter[] parameters, CommandType commandType, CancellationToken cancellationToken = default(CancellationToken)) where T : new()
    {
        // Parameters and command type are forwarded, and the transaction is null.
        return @this.ExecuteEntityWithMappingAsync<T>(cmdText, parameters, commandType, null
            , cancellationToken
            );
    }

    #endregion

    #region ExecuteNonQueryAsync

    /// <summary>
    ///     Executes the given SQL command against the database.
    /// </summary>
    /// <param name="this">The database.</param>
    /// <param name="cmdText">The SQL command to execute.</param>
    /// <param name="parameters">The parameters to apply to the SQL query string.</param>
    /// <param name="commandType">The command type.</param>
    /// <param name="transaction">The transaction to enlist in.</param>
    /// <param name="cancellationToken">A cancellation token to observe while waiting for the task to complete.</param>
    /// <returns>A Task containing a result count.</returns>
    public static Task<int> ExecuteNonQueryAsync(this Database @this, string cmdText, DbParameter[] parameters, CommandType commandType, DbTransaction transaction, CancellationToken cancellationToken = default(CancellationToken))
    {
        // The non-query path uses its own state type in the same way; all settings are assigned
        // before ApplyTo is bound.
        var state = new CommandApplierN();
        state.CommandText = cmdText;
        state.Parameters = parameters;
        state.CommandType = commandType;
        state.Transaction = transaction;
        // The task's int result comes from the delegate-based overload and is passed back
        // unchanged.
        return @this.ExecuteNonQueryAsync(new Action<DbCommand>(state.ApplyTo), cancellationToken);
    }

    /// <summary>
    ///     Executes the given SQL command against the database.
    /// </summary>
    /// <param name="this">The database.</param>
    /// <param name="cmdText">The SQL command to execute.</param>
    /// <param name="cancellationToken">A cancellation token to observe while waiting for the task to complete.</param>
    /// <returns>A Task containing a result count.</returns>
    public static Task<int> ExecuteNonQueryAsync(this Database @this, string cmdText, CancellationToken cancellationToken = default(CancellationToken))
    {
        // This applies the full default set: null parameters, Text, and no transaction.
        return @this.ExecuteNonQueryAsync(cmdText, (DbParameter[])null, CommandType.Text, null
            , cancellationToken
            );
    }

    /// <summary>
    ///     Executes the given SQL command against the database.
    /// </summary>
    /// <param name="this">The database.</param>
    /// <param name="cmdText">The SQL command to execute.</param>
    /// <param name="transaction">The transaction to enlist in.</param>
    /// <param name="cancellationToken">A cancellation token to observe while waiting for the task to complete.</param>
    /// <returns>A Task containing a result count.</returns>
    public static Task<int> ExecuteNonQueryAsync(this Database @this, string cmdText, DbTransaction transaction, CancellationToken cancellationToken = default(CancellationToken))
    {
        // Only the transaction is supplied; parameters are null and the command type is Text.
        return @this.ExecuteNonQueryAsync(cmdText, (DbParameter[])null, CommandType.Text, transaction
            , cancellationToken
            );
    }

    /// <summary>
    ///     Executes the given SQL command against the database.
    /// </summary>
    /// <param name="this">The database.</param>
    /// <param name="cmdText">The SQL command to execute.</param>
    /// <param name="commandType">The command type.</param>
    /// <param name="cancellationToken">A cancellation token to observe while waiting for the task to complete.</param>
    /// <returns>A Task containing a result count.</returns>
    public static Task<int> ExecuteNonQueryAsync(this Database @this, string cmdText, CommandType commandType, CancellationToken cancellationToken = default(CancellationToken))
    {
        // Only the command type is supplied; parameters and transaction are null.
        return @this.ExecuteNonQueryAsync(cmdText, (DbParameter[])null, commandType, null
            , cancellationToken
            );
    }

    /// <summary>
    ///     Executes the given SQL command against the database.
    /// </summary>
    /// <param name="this">The database.</param>
    /// <param name="cmdText">The SQL command to execute.</param>
    /// <param name="commandType">The command type.</param>
    /// <param name="transaction">The transaction to enlist in.</param>
    /// <param name="cancellationToken">A cancellation token to observe while waiting for the task to complete.</param>
    /// <returns>A Task containing a result count.</returns>
    public static Task<int> ExecuteNonQueryAsync(this Database @this, string cmdText, CommandType commandType, DbTransaction transaction, CancellationToken cancellationToken = default(CancellationToken))
    {
        // This forwards command type and transaction with a null parameter array.
        return @this.ExecuteNonQueryAsync(cmdText, (DbParameter[])null, commandType, transaction, cancellationToken);
    }

    /// <summary>
    ///     Executes the given SQL command against the database.
    /// </summary>
    /// <param name="this">The database.</param>
    /// <param name="cmdText">The SQL command to execute.</param>
    /// <param name="parameters">The parameters to apply to the SQL query string.</param>
    /// <param name="cancellationToken">A cancellation token to observe while waiting for the task to complete.</param>
    /// <returns>A Task containing a result count.</returns>
    public static Task<int> ExecuteNonQueryAsync(this Database @this, string cmdText, DbParameter[] parameters, CancellationToken cancellationToken = default(CancellationToken))
    {
        // Parameters are forwarded untouched, with Text and no transaction.
        return @this.ExecuteNonQueryAsync(cmdText, parameters, CommandType.Text, null
            , cancellationToken
            );
    }

    /// <summary>
    ///     Executes the given SQL command against the database.
    /// </summary>
    /// <param name="this">The database.</param>
    /// <param name="cmdText">The SQL command to execute.</param>
    /// <param name="parameters">The parameters to apply to the SQL query string.</param>
    /// <param name="transaction">The transaction to enlist in.</param>
    /// <param name="cancellationToken">A cancellation token to observe while waiting for the task to complete.</param>
    /// <returns>A Task containing a result count.</returns>
    public static Task<int> ExecuteNonQueryAsync(this Database @this, string cmdText, DbParameter[] parameters, DbTransaction transaction, CancellationToken cancellationToken = default(CancellationToken))
    {
        // Parameters and transaction are forwarded, and the command type is fixed to Text.
        return @this.ExecuteNonQueryAsync(cmdText, parameters, CommandType.Text, transaction
            , cancellationToken
            );
    }

    /// <summary>
    ///     Executes the given SQL command against the database.
    /// </summary>
    /// <param name="this">The database.</param>
    /// <param name="cmdText">The SQL command to execute.</param>
    /// <param name="parameters">The parameters to apply to the SQL query string.</param>
    /// <param name="commandType">The command type.</param>
    /// <param name="cancellationToken">A cancellation token to observe while waiting for the task to complete.</param>
    /// <returns>A Task containing a result count.</returns>
    public static Task<int> ExecuteNonQueryAsync(this Database @this, string cmdText, DbParameter[] parameters, CommandType commandType, CancellationToken cancellationToken = default(CancellationToken))
    {
        // Parameters and command type are forwarded, and no transaction is passed.
        return @this.ExecuteNonQueryAsync(cmdText, parameters, commandType, null
            , cancellationToken
            );
    }

    #endregion
}
