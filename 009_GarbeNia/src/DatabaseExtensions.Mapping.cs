using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.Entity.Infrastructure;
using Z.EntityFramework.Extensions;

namespace Z.EntityFramework.Extensions;

// ReSharper disable once CheckNamespace
public static partial class DatabaseExtensions
{
    #region ExecuteEntity

    /// <summary>
    /// Execute the entity SQL expression into the given clr type or Key/Value pair List.
    /// </summary>
    /// <typeparam name="T">Type of the entity.</typeparam>
    /// <param name="this">The database used during execution.</param>
    /// <param name="cmdText">The entity SQL expresssion to execute.</param>
    /// <param name="parameters">Optional entity SQL parameters.</param>
    /// <param name="commandType">Type of the command.</param>
    /// <returns>
    /// Returns the entity or Key/Value pair List.
    /// </returns>
    public static T ExecuteEntity<T>(this System.Data.Entity.Database @this, string cmdText, DbParameter[] parameters, System.Data.CommandType commandType) where T : new()
    {
        // This forwards with an explicit null transaction. The context's active transaction can
        // still be applied by the overload that receives it.
        return @this.ExecuteEntity<T>(cmdText, parameters, commandType, transaction: null);
    }

    /// <summary>
    /// Execute the following procedure to return the entity with mapping.
    /// </summary>
    /// <typeparam name="T">Type of the entity.</typeparam>
    /// <param name="this">The database used during execution.</param>
    /// <param name="commandFactory">The action used to configure the command to execute.</param>
    /// <returns>
    /// Returns the entity or Key/Value pair List.
    /// </returns>
    public static T ExecuteEntityWithMapping<T>(this System.Data.Entity.Database @this, Action<DbCommand> commandFactory) where T : new()
    {
        // get entity connection
        var connection = new EntityConnectionContainer(@this.GetDbContext());

        // The connection container is disposed in the finally block on every exit path. That
        // covers a failed entity lookup, an exception from the command factory or the database,
        // and a normal return from inside the nested using blocks.
        try
        {
            // find entity type
            var entityType = EdmxMetadataExtensions.GetConceptualEntityType(connection.Context, typeof(T).Name);

            // The conceptual entity is looked up only by the simple CLR type name, without its
            // namespace. A type whose name has no match in the model fails here, before any
            // command is created or any connection is opened.
            if (entityType == null)
                throw new Exception(string.Format("Entity:{0} not found in DbContext.", typeof(T).Name));

            // create command
            using (var command = connection.CreateCommand())
            {
                // set command time out if provided
                if (((IObjectContextAdapter)@this.GetDbContext()).ObjectContext.CommandTimeout != null)
                    command.CommandTimeout = (int)((IObjectContextAdapter)@this.GetDbContext()).ObjectContext.CommandTimeout;

                // set transaction if provided
                if (GetDbTransaction(@this) != null)
                    command.Transaction = GetDbTransaction(@this);

                // configure the command
                commandFactory(command);

                // open connection
                if (connection.State == System.Data.ConnectionState.Closed)
                    connection.Open();

                // execute
                using (var reader = command.ExecuteReader())
                {
                    // move to first row; an empty result gives the default value
                    if (!reader.Read()) return default(T);

                    // map result to entity
                    return DataReaderExtensions.MapToObjectWithSchema<T>(reader, entityType);
                }
            }
        }
        finally
        {
            // Disposal happens after the return value has been computed, so the value handed back
            // must not depend on the open reader or connection.
            if (connection != null)
                connection.Dispose();
        }
    }

    /// <summary>
    /// Execute the entity SQL expression into the given clr type or Key/Value pair List.
    /// </summary>
    /// <typeparam name="T">Type of the entity.</typeparam>
    /// <param name="this">The database used during execution.</param>
    /// <param name="cmdText">The entity SQL expresssion to execute.</param>
    /// <param name="parameters">Optional entity SQL parameters.</param>
    /// <param name="commandType">Type of the command.</param>
    /// <param name="transaction">The database transaction to track the creation and destruction of the transaction.</param>
    /// <returns>
    /// Returns the entity or Key/Value pair List.
    /// </returns>
    public static T ExecuteEntityWithMapping<T>(this System.Data.Entity.Database @this, string cmdText, DbParameter[] parameters, System.Data.CommandType commandType, DbTransaction transaction) where T : new()
    {
        // Text, command type, transaction and parameters are all applied in the factory. The
        // factory runs after the context's timeout and transaction were copied, so these settings
        // take precedence.
        return @this.ExecuteEntityWithMapping<T>(command =>
        {
            // prepare command text
            command.CommandText = cmdText;
            // The command type decides whether the text is sent as a statement or as a stored
            // procedure name, for example.
            command.CommandType = commandType;
            // This assignment runs after the context's active transaction was copied onto the
            // command, so a given transaction replaces it. Passing null keeps the context's
            // transaction on the command.
            if (transaction != null) command.Transaction = transaction;

            // set parameters
            if (parameters != null) command.Parameters.AddRange(parameters);
        });
    }

    /// <summary>
    /// Execute the entity SQL expression into the given clr type or Key/Value pair List.
    /// </summary>
    /// <typeparam name="T">Type of the entity.</typeparam>
    /// <param name="this">The database used during execution.</param>
    /// <param name="cmdText">The entity SQL expresssion to execute.</param>
    /// <returns>
    /// Returns the entity or Key/Value pair List.
    /// </returns>
    public static T ExecuteEntityWithMapping<T>(this System.Data.Entity.Database @this, string cmdText) where T : new()
    {
        // This defaults to plain text with no parameters and no explicit transaction.
        return @this.ExecuteEntityWithMapping<T>(cmdText, parameters: null, commandType: System.Data.CommandType.Text, transaction: null);
    }

    /// <summary>
    /// Execute the entity SQL expression into the given clr type or Key/Value pair List.
    /// </summary>
    /// <typeparam name="T">Type of the entity.</typeparam>
    /// <param name="this">The database used during execution.</param>
    /// <param name="cmdText">The entity SQL expresssion to execute.</param>
    /// <param name="transaction">The database transaction to track the creation and destruction of the transaction.</param>
    /// <returns>
    /// Returns the entity or Key/Value pair List.
    /// </returns>
    public static T ExecuteEntityWithMapping<T>(this System.Data.Entity.Database @this, string cmdText, DbTransaction transaction) where T : new()
    {
        // This defaults to plain text with no parameters. The given transaction replaces the
        // context's transaction on the command.
        return @this.ExecuteEntityWithMapping<T>(cmdText, parameters: null, commandType: System.Data.CommandType.Text, transaction: transaction);
    }

    /// <summary>
    /// Execute the entity SQL expression into the given clr type or Key/Value pair List.
    /// </summary>
    /// <typeparam name="T">Type of the entity.</typeparam>
    /// <param name="this">The database used during execution.</param>
    /// <param name="cmdText">The entity SQL expresssion to execute.</param>
    /// <param name="commandType">Type of the command.</param>
    /// <returns>
    /// Returns the entity or Key/Value pair List.
    /// </returns>
    public static T ExecuteEntityWithMapping<T>(this System.Data.Entity.Database @this, string cmdText, System.Data.CommandType commandType) where T : new()
    {
        // No parameters are added, and the null transaction keeps any context transaction on
        // the command.
        return @this.ExecuteEntityWithMapping<T>(cmdText, parameters: null, commandType: commandType, transaction: null);
    }

    /// <summary>
    /// Execute the entity SQL expression into the given clr type or Key/Value pair List.
    /// </summary>
    /// <typeparam name="T">Type of the entity.</typeparam>
    /// <param name="this">The database used during execution.</param>
    /// <param name="cmdText">The entity SQL expresssion to execute.</param>
    /// <param name="commandType">Type of the command.</param>
    /// <param name="transaction">The database transaction to track the creation and destruction of the transaction.</param>
    /// <returns>
    /// Returns the entity or Key/Value pair List.
    /// </returns>
    public static T ExecuteEntityWithMapping<T>(this System.Data.Entity.Database @this, string cmdText, System.Data.CommandType commandType, DbTransaction transaction) where T : new()
    {
        // No parameters are added. The given transaction replaces the context's transaction.
        return @this.ExecuteEntityWithMapping<T>(cmdText, parameters: null, commandType: commandType, transaction: transaction);
    }

    /// <summary>
    /// Execute the entity SQL expression into the given clr type or Key/Value pair List.
    /// </summary>
    /// <typeparam name="T">Type of the entity.</typeparam>
    /// <param name="this">The database used during execution.</param>
    /// <param name="cmdText">The entity SQL expresssion to execute.</param>
    /// <param name="parameters">Optional entity SQL parameters.</param>
    /// <returns>
    /// Returns the entity or Key/Value pair List.
    /// </returns>
    public static T ExecuteEntityWithMapping<T>(this System.Data.Entity.Database @this, string cmdText, DbParameter[] parameters) where T : new()
    {
        // This defaults to plain text. The null transaction keeps any context transaction on
        // the command.
        return @this.ExecuteEntityWithMapping<T>(cmdText, parameters, commandType: System.Data.CommandType.Text, transaction: null);
    }

    /// <summary>
    /// Execute the entity SQL expression into the given clr type or Key/Value pair List.
    /// </summary>
    /// <typeparam name="T">Type of the entity.</typeparam>
    /// <param name="this">The database used during execution.</param>
    /// <param name="cmdText">The entity SQL expresssion to execute.</param>
    /// <param name="parameters">Optional entity SQL parameters.</param>
    /// <param name="transaction">The database transaction to track the creation and destruction of the transaction.</param>
    /// <returns>
    /// Returns the entity or Key/Value pair List.
    /// </returns>
    public static T ExecuteEntityWithMapping<T>(this System.Data.Entity.Database @this, string cmdText, DbParameter[] parameters, DbTransaction transaction) where T : new()
    {
        // This defaults to plain text. Parameters and transaction are applied inside the command
        // factory.
        return @this.ExecuteEntityWithMapping<T>(cmdText, parameters, commandType: System.Data.CommandType.Text, transaction: transaction);
    }

    /// <summary>
    /// Execute the entity SQL expression into the given clr type or Key/Value pair List.
    /// </summary>
    /// <typeparam name="T">Type of the entity.</typeparam>
    /// <param name="this">The database used during execution.</param>
    /// <param name="cmdText">The entity SQL expresssion to execute.</param>
    /// <param name="parameters">Optional entity SQL parameters.</param>
    /// <param name="commandType">Type of the command.</param>
    /// <returns>
    /// Returns the entity or Key/Value pair List.
    /// </returns>
    public static T ExecuteEntityWithMapping<T>(this System.Data.Entity.Database @this, string cmdText, DbParameter[] parameters, System.Data.CommandType commandType) where T : new()
    {
        // The null transaction keeps any context transaction on the command.
        return @this.ExecuteEntityWithMapping<T>(cmdText, parameters, commandType: commandType, transaction: null);
    }

    #endregion

    #region ExecuteExpandoObject

    /// <summary>
    /// Execute the following procedure to return ExpandoObject with mapping.
    /// </summary>
    /// <param name="this">The database used during execution.</param>
    /// <param name="commandFactory">The action used to configure the command to execute.</param>
    /// <returns>
    /// Returns the ExpandoObject Key/Value pair List.
    /// </returns>
    public static dynamic ExecuteExpandoObject(this System.Data.Entity.Database @this, Action<DbCommand> commandFactory)
    {
        // get entity connection
        var connection = new EntityConnectionContainer(@this.GetDbContext());

        // The connection container is disposed on every exit path, including exceptions thrown by
        // the command factory or by the reader.
        try
        {
            // create command
            using (var command = connection.CreateCommand())
            {
                // set command time out if provided
                if (((IObjectContextAdapter)@this.GetDbContext()).ObjectContext.CommandTimeout != null)
                    command.CommandTimeout = (int)((IObjectContextAdapter)@this.GetDbContext()).ObjectContext.CommandTimeout;

                // set transaction if provided
                if (GetDbTransaction(@this) != null)
                    command.Transaction = GetDbTransaction(@this);

                // configure the command
                commandFactory(command);

                // open connection
                if (connection.State == System.Data.ConnectionState.Closed)
                    connection.Open();

                // execute
                using (var reader = command.ExecuteReader())
                {
                    // move to first row; an empty result gives null
                    if (!reader.Read()) return null;

                    // map result to entity
                    return DataReaderExtensions.ToExpando(reader);
                }
            }
        }
        finally
        {
            // Disposal happens after ToExpando has built the result from the reader's current row.
            if (connection != null)
                connection.Dispose();
        }
    }

    /// <summary>
    /// Execute the entity SQL expression into the Key/Value pair List.
    /// </summary>
    /// <param name="this">The database used during execution.</param>
    /// <param name="cmdText">The entity SQL expresssion to execute.</param>
    /// <param name="parameters">Optional entity SQL parameters.</param>
    /// <param name="commandType">Type of the command.</param>
    /// <param name="transaction">The database transaction to track the creation and destruction of the transaction.</param>
    /// <returns>
    /// Returns the Key/Value pair List.
    /// </returns>
    public static dynamic ExecuteExpandoObject(this System.Data.Entity.Database @this, string cmdText, DbParameter[] parameters, System.Data.CommandType commandType, DbTransaction transaction)
    {
        // Text, command type, transaction and parameters are applied in the factory, after the
        // context defaults, so they take precedence.
        return @this.ExecuteExpandoObject(command =>
        {
            // prepare command text
            command.CommandText = cmdText;
            // The command type decides how the provider interprets the command text.
            command.CommandType = commandType;
            // This runs after the context's transaction was applied, so the transaction passed in
            // here replaces it. A null argument keeps the context's transaction on the command.
            if (transaction != null) command.Transaction = transaction;

            // set parameters
            if (parameters != null) command.Parameters.AddRange(parameters);
        });
    }

    /// <summary>
    /// Execute the entity SQL expression into the Key/Value pair List.
    /// </summary>
    /// <param name="this">The database used during execution.</param>
    /// <param name="cmdText">The entity SQL expresssion to execute.</param>
    /// <returns>
    /// Returns the Key/Value pair List.
    /// </returns>
    public static dynamic ExecuteExpandoObject(this System.Data.Entity.Database @this, string cmdText)
    {
        // This defaults to plain text with no parameters. The null transaction keeps any context
        // transaction.
        return @this.ExecuteExpandoObject(cmdText, parameters: null, commandType: System.Data.CommandType.Text, transaction: null);
    }

    /// <summary>
    /// Execute the entity SQL expression into the Key/Value pair List.
    /// </summary>
    /// <param name="this">The database used during execution.</param>
    /// <param name="cmdText">The entity SQL expresssion to execute.</param>
    /// <param name="transaction">The database transaction to track the creation and destruction of the transaction.</param>
    /// <returns>
    /// Returns the Key/Value pair List.
    /// </returns>
    public static dynamic ExecuteExpandoObject(this System.Data.Entity.Database @this, string cmdText, DbTransaction transaction)
    {
        // This defaults to plain text with no parameters. The given transaction replaces the
        // context's transaction.
        return @this.ExecuteExpandoObject(cmdText, parameters: null, commandType: System.Data.CommandType.Text, transaction: transaction);
    }

    /// <summary>
    /// Execute the entity SQL expression into the Key/Value pair List.
    /// </summary>
    /// <param name="this">The database used during execution.</param>
    /// <param name="cmdText">The entity SQL expresssion to execute.</param>
    /// <param name="commandType">Type of the command.</param>
    /// <returns>
    /// Returns the Key/Value pair List.
    /// </returns>
    public static dynamic ExecuteExpandoObject(this System.Data.Entity.Database @this, string cmdText, System.Data.CommandType commandType)
    {
        // No parameters are added, and the null transaction keeps any context transaction.
        return @this.ExecuteExpandoObject(cmdText, parameters: null, commandType: commandType, transaction: null);
    }

    /// <summary>
    /// Execute the entity SQL expression into the Key/Value pair List.
    /// </summary>
    /// <param name="this">The database used during execution.</param>
    /// <param name="cmdText">The entity SQL expresssion to execute.</param>
    /// <param name="commandType">Type of the command.</param>
    /// <param name="transaction">The database transaction to track the creation and destruction of the transaction.</param>
    /// <returns>
    /// Returns the Key/Value pair List.
    /// </returns>
    public static dynamic ExecuteExpandoObject(this System.Data.Entity.Database @this, string cmdText, System.Data.CommandType commandType, DbTransaction transaction)
    {
        // No parameters are added. The given transaction replaces the context's transaction.
        return @this.ExecuteExpandoObject(cmdText, parameters: null, commandType: commandType, transaction: transaction);
    }

    /// <summary>
    /// Execute the entity SQL expression into the Key/Value pair List.
    /// </summary>
    /// <param name="this">The database used during execution.</param>
    /// <param name="cmdText">The entity SQL expresssion to execute.</param>
    /// <param name="parameters">Optional entity SQL parameters.</param>
    /// <returns>
    /// Returns the Key/Value pair List.
    /// </returns>
    public static dynamic ExecuteExpandoObject(this System.Data.Entity.Database @this, string cmdText, DbParameter[] parameters)
    {
        // This defaults to plain text. The null transaction keeps any context transaction.
        return @this.ExecuteExpandoObject(cmdText, parameters, commandType: System.Data.CommandType.Text, transaction: null);
    }

    /// <summary>
    /// Execute the entity SQL expression into the Key/Value pair List.
    /// </summary>
    /// <param name="this">The database used during execution.</param>
    /// <param name="cmdText">The entity SQL expresssion to execute.</param>
    /// <param name="parameters">Optional entity SQL parameters.</param>
    /// <param name="transaction">The database transaction to track the creation and destruction of the transaction.</param>
    /// <returns>
    /// Returns the Key/Value pair List.
    /// </returns>
    public static dynamic ExecuteExpandoObject(this System.Data.Entity.Database @this, string cmdText, DbParameter[] parameters, DbTransaction transaction)
    {
        // This defaults to plain text. Parameters and transaction are applied in the factory.
        return @this.ExecuteExpandoObject(cmdText, parameters, commandType: System.Data.CommandType.Text, transaction: transaction);
    }

    /// <summary>
    /// Execute the entity SQL expression into the Key/Value pair List.
    /// </summary>
    /// <param name="this">The database used during execution.</param>
    /// <param name="cmdText">The entity SQL expresssion to execute.</param>
    /// <param name="parameters">Optional entity SQL parameters.</param>
    /// <param name="commandType">Type of the command.</param>
    /// <returns>
    /// Returns the Key/Value pair List.
    /// </returns>
    public static dynamic ExecuteExpandoObject(this System.Data.Entity.Database @this, string cmdText, DbParameter[] parameters, System.Data.CommandType commandType)
    {
        // The null transaction keeps any context transaction on the command.
        return @this.ExecuteExpandoObject(cmdText, parameters, commandType: commandType, transaction: null);
    }

    #endregion

    #region ExecuteExpandoObjects

    /// <summary>
    /// Execute the following procedure to return an enumerable of ExpandoObject with mapping.
    /// </summary>
    /// <param name="this">The database used during execution.</param>
    /// <param name="commandFactory">The action used to configure the command to execute.</param>
    /// <returns>
    /// Returns an enumerable ExpandoObject Key/Value pair List.
    /// </returns>
    public static IEnumerable<dynamic> ExecuteExpandoObjects(this System.Data.Entity.Database @this, Action<DbCommand> commandFactory)
    {
        // get entity connection
        var connection = new EntityConnectionContainer(@this.GetDbContext());

        // The connection container is disposed on every exit path. The reader and command are
        // disposed before it, because the using blocks close first.
        try
        {
            // create command
            using (var command = connection.CreateCommand())
            {
                // set command time out if provided
                if (((IObjectContextAdapter)@this.GetDbContext()).ObjectContext.CommandTimeout != null)
                    command.CommandTimeout = (int)((IObjectContextAdapter)@this.GetDbContext()).ObjectContext.CommandTimeout;

                // set transaction if provided
                if (GetDbTransaction(@this) != null)
                    command.Transaction = GetDbTransaction(@this);

                // configure the command
                commandFactory(command);

                // open connection
                if (connection.State == System.Data.ConnectionState.Closed)
                    connection.Open();

                // execute
                using (var reader = command.ExecuteReader())
                {
                    // map result to entity
                    return DataReaderExtensions.ToExpandoList(reader);
                }
            }
        }
        finally
        {
            // Disposal happens after ToExpandoList has been called on the reader. Whatever it
            // returns is handed back after the reader and connection are gone.
            if (connection != null)
                connection.Dispose();
        }
    }

    /// <summary>
    /// Execute the entity SQL expression into an enumerable Key/Value pair List.
    /// </summary>
    /// <param name="this">The database used during execution.</param>
    /// <param name="cmdText">The entity SQL expresssion to execute.</param>
    /// <param name="parameters">Optional entity SQL parameters.</param>
    /// <param name="commandType">Type of the command.</param>
    /// <param name="transaction">The database transaction to track the creation and destruction of the transaction.</param>
    /// <returns>
    /// Returns an enumerable Key/Value pair List.
    /// </returns>
    public static IEnumerable<dynamic> ExecuteExpandoObjects(this System.Data.Entity.Database @this, string cmdText, DbParameter[] parameters, System.Data.CommandType commandType, DbTransaction transaction)
    {
        // Text, command type, transaction and parameters are applied in the factory, after the
        // context defaults, so they take precedence.
        return @this.ExecuteExpandoObjects(command =>
        {
            // prepare command text
            command.CommandText = cmdText;
            // The command type decides how the provider interprets the command text.
            command.CommandType = commandType;
            // This runs after the context's transaction was applied, so the transaction passed in
            // here replaces it. A null argument keeps the context's transaction on the command.
            if (transaction != null) command.Transaction = transaction;

            // set parameters
            if (parameters != null) command.Parameters.AddRange(parameters);
        });
    }

    /// <summary>
    /// Execute the entity SQL expression into an enumerable Key/Value pair List.
    /// </summary>
    /// <param name="this">The database used during execution.</param>
    /// <param name="cmdText">The entity SQL expresssion to execute.</param>
    /// <returns>
    /// Returns an enumerable Key/Value pair List.
    /// </returns>
    public static IEnumerable<dynamic> ExecuteExpandoObjects(this System.Data.Entity.Database @this, string cmdText)
    {
        // This defaults to plain text with no parameters. The null transaction keeps any context
        // transaction.
        return @this.ExecuteExpandoObjects(cmdText, parameters: null, commandType: System.Data.CommandType.Text, transaction: null);
    }

    /// <summary>
    /// Execute the entity SQL expression into an enumerable Key/Value pair List.
    /// </summary>
    /// <param name="this">The database used during execution.</param>
    /// <param name="cmdText">The entity SQL expresssion to execute.</param>
    /// <param name="transaction">The database transaction to track the creation and destruction of the transaction.</param>
    /// <returns>
    /// Returns an enumerable Key/Value pair List.
    /// </returns>
    public static IEnumerable<dynamic> ExecuteExpandoObjects(this System.Data.Entity.Database @this, string cmdText, DbTransaction transaction)
    {
        // This defaults to plain text with no parameters. The given transaction replaces the
        // context's transaction.
        return @this.ExecuteExpandoObjects(cmdText, parameters: null, commandType: System.Data.CommandType.Text, transaction: transaction);
    }

    /// <summary>
    /// Execute the entity SQL expression into an enumerable Key/Value pair List.
    /// </summary>
    /// <param name="this">The database used during execution.</param>
    /// <param name="cmdText">The entity SQL expresssion to execute.</param>
    /// <param name="commandType">Type of the command.</param>
    /// <returns>
    /// Returns an enumerable Key/Value pair List.
    /// </returns>
    public static IEnumerable<dynamic> ExecuteExpandoObjects(this System.Data.Entity.Database @this, string cmdText, System.Data.CommandType commandType)
    {
        // No parameters are added, and the null transaction keeps any context transaction.
        return @this.ExecuteExpandoObjects(cmdText, parameters: null, commandType: commandType, transaction: null);
    }

    /// <summary>
    /// Execute the entity SQL expression into an enumerable Key/Value pair List.
    /// </summary>
    /// <param name="this">The database used during execution.</param>
    /// <param name="cmdText">The entity SQL expresssion to execute.</param>
    /// <param name="commandType">Type of the command.</param>
    /// <param name="transaction">The database transaction to track the creation and destruction of the transaction.</param>
    /// <returns>
    /// Returns an enumerable Key/Value pair List.
    /// </returns>
    public static IEnumerable<dynamic> ExecuteExpandoObjects(this System.Data.Entity.Database @this, string cmdText, System.Data.CommandType commandType, DbTransaction transaction)
    {
        // No parameters are added. The given transaction replaces the context's transaction.
        return @this.ExecuteExpandoObjects(cmdText, parameters: null, commandType: commandType, transaction: transaction);
    }

    /// <summary>
    /// Execute the entity SQL expression into an enumerable Key/Value pair List.
    /// </summary>
    /// <param name="this">The database used during execution.</param>
    /// <param name="cmdText">The entity SQL expresssion to execute.</param>
    /// <param name="parameters">Optional entity SQL parameters.</param>
    /// <returns>
    /// Returns an enumerable Key/Value pair List.
    /// </returns>
    public static IEnumerable<dynamic> ExecuteExpandoObjects(this System.Data.Entity.Database @this, string cmdText, DbParameter[] parameters)
    {
        // This defaults to plain text. The null transaction keeps any context transaction.
        return @this.ExecuteExpandoObjects(cmdText, parameters, commandType: System.Data.CommandType.Text, transaction: null);
    }

    /// <summary>
    /// Execute the entity SQL expression into an enumerable Key/Value pair List.
    /// </summary>
    /// <param name="this">The database used during execution.</param>
    /// <param name="cmdText">The entity SQL expresssion to execute.</param>
    /// <param name="parameters">Optional entity SQL parameters.</param>
    /// <param name="transaction">The database transaction to track the creation and destruction of the transaction.</param>
    /// <returns>
    /// Returns an enumerable Key/Value pair List.
    /// </returns>
    public static IEnumerable<dynamic> ExecuteExpandoObjects(this System.Data.Entity.Database @this, string cmdText, DbParameter[] parameters, DbTransaction transaction)
    {
        // This defaults to plain text. Parameters and transaction are applied in the factory.
        return @this.ExecuteExpandoObjects(cmdText, parameters, commandType: System.Data.CommandType.Text, transaction: transaction);
    }

    /// <summary>
    /// Execute the entity SQL expression into an enumerable Key/Value pair List.
    /// </summary>
    /// <param name="this">The database used during execution.</param>
    /// <param name="cmdText">The entity SQL expresssion to execute.</param>
    /// <param name="parameters">Optional entity SQL parameters.</param>
    /// <param name="commandType">Type of the command.</param>
    /// <returns>
    /// Returns an enumerable Key/Value pair List.
    /// </returns>
    public static IEnumerable<dynamic> ExecuteExpandoObjects(this System.Data.Entity.Database @this, string cmdText, DbParameter[] parameters, System.Data.CommandType commandType)
    {
        // The null transaction keeps any context transaction on the command.
        return @this.ExecuteExpandoObjects(cmdText, parameters, commandType: commandType, transaction: null);
    }

    #endregion

    #region ExecuteNonQuery

    /// <summary>
    /// Execute the following procedure as non query to returns the number of rows affected.
    /// </summary>
    /// <param name="this">The database used during execution.</param>
    /// <param name="commandFactory">The action used to configure the command to execute.</param>
    /// <returns>
    /// Returns the number of rows affected.
    /// </returns>
    public static int ExecuteNonQuery(this System.Data.Entity.Database @this, Action<DbCommand> commandFactory)
    {
        // get entity connection
        var connection = new EntityConnectionContainer(@this.GetDbContext());

        // The connection container is disposed on every exit path, including when ExecuteNonQuery
        // throws.
        try
        {
            // create command
            using (var command = connection.CreateCommand())
            {
                // set command time out if provided
                if (((IObjectContextAdapter)@this.GetDbContext()).ObjectContext.CommandTimeout != null)
                    command.CommandTimeout = (int)((IObjectContextAdapter)@this.GetDbContext()).ObjectContext.CommandTimeout;

                // set transaction if provided
                if (GetDbTransaction(@this) != null)
                    command.Transaction = GetDbTransaction(@this);

                // configure the command
                commandFactory(command);

                // open connection
                if (connection.State == System.Data.ConnectionState.Closed)
                    connection.Open();

                // execute
                return command.ExecuteNonQuery();
            }
        }
        finally
        {
            // Disposal happens after the affected-row count has been read.
            if (connection != null)
                connection.Dispose();
        }
    }

    /// <summary>
    /// Execute the entity SQL expression as non query.
    /// </summary>
    /// <param name="this">The database used during execution.</param>
    /// <param name="cmdText">The entity SQL expresssion to execute.</param>
    /// <param name="parameters">Optional entity SQL parameters.</param>
    /// <param name="commandType">Type of the command.</param>
    /// <param name="transaction">The database transaction to track the creation and destruction of the transaction.</param>
    /// <returns>
    /// Returns the number of rows affected.
    /// </returns>
    public static int ExecuteNonQuery(this System.Data.Entity.Database @this, string cmdText, DbParameter[] parameters, System.Data.CommandType commandType, DbTransaction transaction)
    {
        // Text, command type, transaction and parameters are applied in the factory, after the
        // context defaults, so they take precedence.
        return @this.ExecuteNonQuery(command =>
        {
            // prepare command text
            command.CommandText = cmdText;
            // The command type decides how the provider interprets the command text.
            command.CommandType = commandType;
            // This runs after the context's transaction was applied, so the transaction passed in
            // here replaces it. A null argument keeps the context's transaction on the command.
            if (transaction != null) command.Transaction = transaction;

            // set parameters
            if (parameters != null) command.Parameters.AddRange(parameters);
        });
    }

    /// <summary>
    /// Execute the entity SQL expression as non query.
    /// </summary>
    /// <param name="this">The database used during execution.</param>
    /// <param name="cmdText">The entity SQL expresssion to execute.</param>
    /// <returns>
    /// Returns the number of rows affected.
    /// </returns>
    public static int ExecuteNonQuery(this System.Data.Entity.Database @this, string cmdText)
    {
        // This defaults to plain text with no parameters. The null transaction keeps any context
        // transaction.
        return @this.ExecuteNonQuery(cmdText, parameters: null, commandType: System.Data.CommandType.Text, transaction: null);
    }

    /// <summary>
    /// Execute the entity SQL expression as non query.
    /// </summary>
    /// <param name="this">The database used during execution.</param>
    /// <param name="cmdText">The entity SQL expresssion to execute.</param>
    /// <param name="transaction">The database transaction to track the creation and destruction of the transaction.</param>
    /// <returns>
    /// Returns the number of rows affected.
    /// </returns>
    public static int ExecuteNonQuery(this System.Data.Entity.Database @this, string cmdText, DbTransaction transaction)
    {
        // This defaults to plain text with no parameters. The given transaction replaces the
        // context's transaction.
        return @this.ExecuteNonQuery(cmdText, parameters: null, commandType: System.Data.CommandType.Text, transaction: transaction);
    }

    /// <summary>
    /// Execute the entity SQL expression as non query.
    /// </summary>
    /// <param name="this">The database used during execution.</param>
    /// <param name="cmdText">The entity SQL expresssion to execute.</param>
    /// <param name="commandType">Type of the command.</param>
    /// <returns>
    /// Returns the number of rows affected.
    /// </returns>
    public static int ExecuteNonQuery(this System.Data.Entity.Database @this, string cmdText, System.Data.CommandType commandType)
    {
        // No parameters are added, and the null transaction keeps any context transaction.
        return @this.ExecuteNonQuery(cmdText, parameters: null, commandType: commandType, transaction: null);
    }

    /// <summary>
    /// Execute the entity SQL expression as non query.
    /// </summary>
    /// <param name="this">The database used during execution.</param>
    /// <param name="cmdText">The entity SQL expresssion to execute.</param>
    /// <param name="commandType">Type of the command.</param>
    /// <param name="transaction">The database transaction to track the creation and destruction of the transaction.</param>
    /// <returns>
    /// Returns the number of rows affected.
    /// </returns>
    public static int ExecuteNonQuery(this System.Data.Entity.Database @this, string cmdText, System.Data.CommandType commandType, DbTransaction transaction)
    {
        // No parameters are added. The given transaction replaces the context's transaction.
        return @this.ExecuteNonQuery(cmdText, parameters: null, commandType: commandType, transaction: transaction);
    }

    /// <summary>
    /// Execute the entity SQL expression as non query.
    /// </summary>
    /// <param name="this">The database used during execution.</param>
    /// <param name="cmdText">The entity SQL expresssion to execute.</param>
    /// <param name="parameters">Optional entity SQL parameters.</param>
    /// <returns>
    /// Returns the number of rows affected.
    /// </returns>
    public static int ExecuteNonQuery(this System.Data.Entity.Database @this, string cmdText, DbParameter[] parameters)
    {
        // This defaults to plain text. The null transaction keeps any context transaction.
        return @this.ExecuteNonQuery(cmdText, parameters, commandType: System.Data.CommandType.Text, transaction: null);
    }

    /// <summary>
    /// Execute the entity SQL expression as non query.
    /// </summary>
    /// <param name="this">The database used during execution.</param>
    /// <param name="cmdText">The entity SQL expresssion to execute.</param>
    /// <param name="parameters">Optional entity SQL parameters.</param>
    /// <param name="transaction">The database transaction to track the creation and destruction of the transaction.</param>
    /// <returns>
    /// Returns the number of rows affected.
    /// </returns>
    public static int ExecuteNonQuery(this System.Data.Entity.Database @this, string cmdText, DbParameter[] parameters, DbTransaction transaction)
    {
        // This defaults to plain text. Parameters and transaction are applied in the factory.
        return @this.ExecuteNonQuery(cmdText, parameters, commandType: System.Data.CommandType.Text, transaction: transaction);
    }

    /// <summary>
    /// Execute the entity SQL expression as non query.
    /// </summary>
    /// <param name="this">The database used during execution.</param>
    /// <param name="cmdText">The entity SQL expresssion to execute.</param>
    /// <param name="parameters">Optional entity SQL parameters.</param>
    /// <param name="commandType">Type of the command.</param>
    /// <returns>
    /// Returns the number of rows affected.
    /// </returns>
    public static int ExecuteNonQuery(this System.Data.Entity.Database @this, string cmdText, DbParameter[] parameters, System.Data.CommandType commandType)
    {
        // The null transaction keeps any context transaction on the command.
        return @this.ExecuteNonQuery(cmdText, parameters, commandType: commandType, transaction: null);
    }

    #endregion

    #region ExecuteReader

    /// <summary>
    /// Execute the following procedure and handle the data reader with an action.
    /// </summary>
    /// <param name="this">The database used during execution.</param>
    /// <param name="commandFactory">The action used to configure the command to execute.</param>
    /// <param name="readerAction">The action used to handle the data reader.</param>
    public static void ExecuteReader(this System.Data.Entity.Database @this, Action<DbCommand> commandFactory, Action<DbDataReader> readerAction)
    {
        // get entity connection
        var connection = new EntityConnectionContainer(@this.GetDbContext());

        // The reader action runs while the reader, command and connection are still alive. All
        // three are disposed after it returns, so the action must not keep the reader for later
        // use.
        try
        {
            // create command
            using (var command = connection.CreateCommand())
            {
                // set command time out if provided
                if (((IObjectContextAdapter)@this.GetDbContext()).ObjectContext.CommandTimeout != null)
                    command.CommandTimeout = (int)((IObjectContextAdapter)@this.GetDbContext()).ObjectContext.CommandTimeout;

                // set transaction if provided
                if (GetDbTransaction(@this) != null)
                    command.Transaction = GetDbTransaction(@this);

                // configure the command
                commandFactory(command);

                // open connection
                if (connection.State == System.Data.ConnectionState.Closed)
                    connection.Open();

                // execute
                using (var reader = command.ExecuteReader())
                {
                    // handle the reader
                    readerAction(reader);
                }
            }
        }
        finally
        {
            // Disposal happens after the reader action has finished and the reader has closed.
            if (connection != null)
                connection.Dispose();
        }
    }

    /// <summary>
    /// Execute the entity SQL expression and handle the data reader with an action.
    /// </summary>
    /// <param name="this">The database used during execution.</param>
    /// <param name="cmdText">The entity SQL expresssion to execute.</param>
    /// <param name="parameters">Optional entity SQL parameters.</param>
    /// <param name="commandType">Type of the command.</param>
    /// <param name="transaction">The database transaction to track the creation and destruction of the transaction.</param>
    /// <param name="readerAction">The action used to handle the data reader.</param>
    public static void ExecuteReader(this System.Data.Entity.Database @this, string cmdText, DbParameter[] parameters, System.Data.CommandType commandType, DbTransaction transaction, Action<DbDataReader> readerAction)
    {
        // Text, command type, transaction and parameters are applied in the factory, after the
        // context defaults. The reader action is passed through unchanged.
        @this.ExecuteReader(command =>
        {
            // prepare command text
            command.CommandText = cmdText;
            // The command type decides how the provider interprets the command text.
            command.CommandType = commandType;
            // This runs after the context's transaction was applied, so the transaction passed in
            // here replaces it. A null argument keeps the context's transaction on the command.
            if (transaction != null) command.Transaction = transaction;

            // set parameters
            if (parameters != null) command.Parameters.AddRange(parameters);
        }, readerAction);
    }

    /// <summary>
    /// Execute the entity SQL expression and handle the data reader with an action.
    /// </summary>
    /// <param name="this">The database used during execution.</param>
    /// <param name="cmdText">The entity SQL expresssion to execute.</param>
    /// <param name="readerAction">The action used to handle the data reader.</param>
    public static void ExecuteReader(this System.Data.Entity.Database @this, string cmdText, Action<DbDataReader> readerAction)
    {
        // This defaults to plain text with no parameters. The null transaction keeps any context
        // transaction.
        @this.ExecuteReader(cmdText, parameters: null, commandType: System.Data.CommandType.Text, transaction: null, readerAction: readerAction);
    }

    /// <summary>
    /// Execute the entity SQL expression and handle the data reader with an action.
    /// </summary>
    /// <param name="this">The database used during execution.</param>
    /// <param name="cmdText">The entity SQL expresssion to execute.</param>
    /// <param name="transaction">The database transaction to track the creation and destruction of the transaction.</param>
    /// <param name="readerAction">The action used to handle the data reader.</param>
    public static void ExecuteReader(this System.Data.Entity.Database @this, string cmdText, DbTransaction transaction, Action<DbDataReader> readerAction)
    {
        // This defaults to plain text with no parameters. The given transaction replaces the
        // context's transaction.
        @this.ExecuteReader(cmdText, parameters: null, commandType: System.Data.CommandType.Text, transaction: transaction, readerAction: readerAction);
    }

    /// <summary>
    /// Execute the entity SQL expression and handle the data reader with an action.
    /// </summary>
    /// <param name="this">The database used during execution.</param>
    /// <param name="cmdText">The entity SQL expresssion to execute.</param>
    /// <param name="commandType">Type of the command.</param>
    /// <param name="readerAction">The action used to handle the data reader.</param>
    public static void ExecuteReader(this System.Data.Entity.Database @this, string cmdText, System.Data.CommandType commandType, Action<DbDataReader> readerAction)
    {
        // No parameters are added, and the null transaction keeps any context transaction.
        @this.ExecuteReader(cmdText, parameters: null, commandType: commandType, transaction: null, readerAction: readerAction);
    }

    /// <summary>
    /// Execute the entity SQL expression and handle the data reader with an action.
    /// </summary>
    /// <param name="this">The database used during execution.</param>
    /// <param name="cmdText">The entity SQL expresssion to execute.</param>
    /// <param name="commandType">Type of the command.</param>
    /// <param name="transaction">The database transaction to track the creation and destruction of the transaction.</param>
    /// <param name="readerAction">The action used to handle the data reader.</param>
    public static void ExecuteReader(this System.Data.Entity.Database @this, string cmdText, System.Data.CommandType commandType, DbTransaction transaction, Action<DbDataReader> readerAction)
    {
        // No parameters are added. The given transaction replaces the context's transaction.
        @this.ExecuteReader(cmdText, parameters: null, commandType: commandType, transaction: transaction, readerAction: readerAction);
    }

    /// <summary>
    /// Execute the entity SQL expression and handle the data reader with an action.
    /// </summary>
    /// <param name="this">The database used during execution.</param>
    /// <param name="cmdText">The entity SQL expresssion to execute.</param>
    /// <param name="parameters">Optional entity SQL parameters.</param>
    /// <param name="readerAction">The action used to handle the data reader.</param>
    public static void ExecuteReader(this System.Data.Entity.Database @this, string cmdText, DbParameter[] parameters, Action<DbDataReader> readerAction)
    {
        // This defaults to plain text. The null transaction keeps any context transaction.
        @this.ExecuteReader(cmdText, parameters: parameters, commandType: System.Data.CommandType.Text, transaction: null, readerAction: readerAction);
    }

    /// <summary>
    /// Execute the entity SQL expression and handle the data reader with an action.
    /// </summary>
    /// <param name="this">The database used during execution.</param>
    /// <param name="cmdText">The entity SQL expresssion to execute.</param>
    /// <param name="parameters">Optional entity SQL parameters.</param>
    /// <param name="transaction">The database transaction to track the creation and destruction of the transaction.</param>
    /// <param name="readerAction">The action used to handle the data reader.</param>
    public static void ExecuteReader(this System.Data.Entity.Database @this, string cmdText, DbParameter[] parameters, DbTransaction transaction, Action<DbDataReader> readerAction)
    {
        // This defaults to plain text. Parameters and transaction are applied in the factory.
        @this.ExecuteReader(cmdText, parameters: parameters, commandType: System.Data.CommandType.Text, transaction: transaction, readerAction: readerAction);
    }

    /// <summary>
    /// Execute the entity SQL expression and handle the data reader with an action.
    /// </summary>
    /// <param name="this">The database used during execution.</param>
    /// <param name="cmdText">The entity SQL expresssion to execute.</param>
    /// <param name="parameters">Optional entity SQL parameters.</param>
    /// <param name="commandType">Type of the command.</param>
    /// <param name="readerAction">The action used to handle the data reader.</param>
    public static void ExecuteReader(this System.Data.Entity.Database @this, string cmdText, DbParameter[] parameters, System.Data.CommandType commandType, Action<DbDataReader> readerAction)
    {
        // The null transaction keeps any context transaction on the command.
        @this.ExecuteReader(cmdText, parameters: parameters, commandType: commandType, transaction: null, readerAction: readerAction);
    }

    #endregion

    #region ExecuteScalar

    /// <summary>
    /// Execute the following procedure as scalar.
    /// </summary>
    /// <param name="this">The database used during execution.</param>
    /// <param name="commandFactory">The action used to configure the command to execute.</param>
    /// <returns>
    /// Returns the first scalar value returned by the operation.
    /// </returns>
    public static object ExecuteScalar(this System.Data.Entity.Database @this, Action<DbCommand> commandFactory)
    {
        // get entity connection
        var connection = new EntityConnectionContainer(@this.GetDbContext());

        // The connection container is disposed on every exit path, including when ExecuteScalar
        // throws.
        try
        {
            // create command
            using (var command = connection.CreateCommand())
            {
                // set command time out if provided
                if (((IObjectContextAdapter)@this.GetDbContext()).ObjectContext.CommandTimeout != null)
                    command.CommandTimeout = (int)((IObjectContextAdapter)@this.GetDbContext()).ObjectContext.CommandTimeout;

                // set transaction if provided
                if (GetDbTransaction(@this) != null)
                    command.Transaction = GetDbTransaction(@this);

                // configure the command
                commandFactory(command);

                // open connection
                if (connection.State == System.Data.ConnectionState.Closed)
                    connection.Open();

                // execute
                return command.ExecuteScalar();
            }
        }
        finally
        {
            // Disposal happens after the scalar value has been read.
            if (connection != null)
                connection.Dispose();
        }
    }

    #endregion
}
