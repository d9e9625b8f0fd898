using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.Entity;
using System.Data.Entity.Infrastructure;
using Z.EntityFramework.Extensions;
using Z.EntityFramework.Extensions.Core.SchemaObjectModel;

/// <summary>
/// A class representing extensions for Database instance.
/// </summary>
public static partial class DatabaseExtensions
{
    /// <summary>
    /// Executes the specified command text for the current context and connection to return an entity. The current connection can be set using the UseSameDbConnection method.
    /// </summary>
    /// 
    /// <typeparam name="T">
    /// Type for the result object(s) return by the command.
    /// </typeparam>
    /// <param name="this">
    /// The instance to execute the command on.
    /// </param>
    /// <param name="cmdText">
    /// The SQL statements to execute against the data source.
    /// </param>
    /// <param name="parameters">
    /// An array of System.Data.Common.DbParameter objects to use with the command. An
    /// System.Data.Common.DbParameter is used to represent a parameter to a System.Data.Common.DbCommand
    /// and optionally its mapping to System.Data.DataSet columns; see <see cref="DbDataAdapter.Update(DataSet)">FillParameters(DbCommand,
    /// DatabaseExtensionsETexecuteOptions, DataRow)</see> for more information.
    /// </param>
    /// <param name="commandType">
    /// A value indicating how the <see cref="P:System.Data.Common.DbCommand.CommandText">CommandText</see>
    /// is to be interpreted.
    /// </param>
    /// <param name="transaction">
    /// Specifies the System.Data.Common.DbTransaction within which the command executes.
    /// <para/> NOTE: The caller must be responsible for disposing the transaction object. It is always
    /// better if the caller created the transaction directly via Connection.BeginTransaction()
    /// </param>
    /// <returns>
    /// Type for the result object(s) return by the command.
    /// </returns>
    public static T ExecuteEntity<T>(this Database @this, string cmdText, DbParameter[] parameters, CommandType commandType, DbTransaction transaction) where T : new()
    {
        // The command text, type, parameters and transaction are applied inside the callback, so
        // they run after the context defaults and replace them. The transaction is assigned even
        // when it is null, which replaces any transaction taken from the context.
        return ExecuteEntity<T>(@this, dbCommand =>
        {
            dbCommand.CommandType = commandType;
            dbCommand.Transaction = transaction;
            // A null parameter array means the command has no parameters. Each DbParameter can
            // belong to only one command's collection at a time, so the same array cannot be
            // reused while another command still holds it.
            if (parameters != null)
            {
                dbCommand.Parameters.AddRange(parameters);
            }
            dbCommand.CommandText = cmdText;
        });
    }

    /// <summary>
    /// The shortest form: text command, no parameters, null transaction.
    /// </summary>
    public static T ExecuteEntity<T>(this Database @this, string cmdText) where T : new()
    {
        return ExecuteEntity<T>(@this, cmdText, null, CommandType.Text, null);
    }

    public static T ExecuteEntity<T>(this Database @this, string cmdText, DbTransaction transaction) where T : new()
    {
        return ExecuteEntity<T>(@this, cmdText, null, CommandType.Text, transaction);
    }

    public static T ExecuteEntity<T>(this Database @this, string cmdText, CommandType commandType) where T : new()
    {
        return ExecuteEntity<T>(@this, cmdText, null, commandType, null);
    }

    public static T ExecuteEntity<T>(this Database @this, string cmdText, CommandType commandType, DbTransaction transaction) where T : new()
    {
        return ExecuteEntity<T>(@this, cmdText, null, commandType, transaction);
    }

    public static T ExecuteEntity<T>(this Database @this, string cmdText, DbParameter[] parameters) where T : new()
    {
        return ExecuteEntity<T>(@this, cmdText, parameters, CommandType.Text, null);
    }

    public static T ExecuteEntity<T>(this Database @this, string cmdText, DbParameter[] parameters, DbTransaction transaction) where T : new()
    {
        return ExecuteEntity<T>(@this, cmdText, parameters, CommandType.Text, transaction);
    }

    public static T ExecuteEntity<T>(this Database @this, string cmdText, DbParameter[] parameters, CommandType commandType) where T : new()
    {
        return ExecuteEntity<T>(@this, cmdText, parameters, commandType, null);
    }

    /// <summary>
    /// Executes the specified command text for the current context and connection to return an entity. The current connection can be set using the UseSameDbConnection method.
    /// </summary>
    /// 
    /// <typeparam name="T">
    /// Type for the result object(s) return by the command.
    /// </typeparam>
    /// <param name="this">
    /// The instance to execute the command on.
    /// </param>
    /// <param name="cmdText">
    /// The SQL statements to execute against the data source.
    /// </param>
    /// <param name="parameters">
    /// An array of System.Data.Common.DbParameter objects to use with the command. An
    /// System.Data.Common.DbParameter is used to represent a parameter to a System.Data.Common.DbCommand
    /// and optionally its mapping to System.Data.DataSet columns; see <see cref="DbDataAdapter.Update(DataSet)">FillParameters(DbCommand,
    /// DatabaseExtensionsETexecuteOptions, DataRow)</see> for more information.
    /// </param>
    /// <param name="commandType">
    /// A value indicating how the <see cref="P:System.Data.Common.DbCommand.CommandText">CommandText</see>
    /// is to be interpreted.
    /// </param>
    /// <param name="transaction">
    /// Specifies the System.Data.Common.DbTransaction within which the command executes.
    /// <para/> NOTE: The caller must be responsible for disposing the transaction object. It is always
    /// better if the caller created the transaction directly via Connection.BeginTransaction()
    /// </param>
    /// <returns>
    /// Type for the result object(s) return by the command.
    /// </returns>
    public static T ExecuteEntityWithMapping<T>(this Database @this, string cmdText, DbParameter[] parameters, CommandType commandType, DbTransaction transaction) where T : new()
    {
        // The same callback shape as ExecuteEntity is used. Transaction is assigned only when
        // not null, so passing null keeps the context's transaction on this command.
        return ExecuteEntityWithMapping<T>(@this, dbCommand =>
        {
            dbCommand.CommandType = commandType;
            if (transaction != null)
            {
                dbCommand.Transaction = transaction;
            }
            if (parameters != null)
            {
                dbCommand.Parameters.AddRange(parameters);
            }
            dbCommand.CommandText = cmdText;
        });
    }

    /// <summary>
    /// The shortest form: text command, no parameters, null transaction.
    /// </summary>
    public static T ExecuteEntityWithMapping<T>(this Database @this, string cmdText) where T : new()
    {
        return ExecuteEntityWithMapping<T>(@this, cmdText, null, CommandType.Text, null);
    }

    public static T ExecuteEntityWithMapping<T>(this Database @this, string cmdText, DbTransaction transaction) where T : new()
    {
        return ExecuteEntityWithMapping<T>(@this, cmdText, null, CommandType.Text, transaction);
    }

    public static T ExecuteEntityWithMapping<T>(this Database @this, string cmdText, CommandType commandType) where T : new()
    {
        return ExecuteEntityWithMapping<T>(@this, cmdText, null, commandType, null);
    }

    public static T ExecuteEntityWithMapping<T>(this Database @this, string cmdText, CommandType commandType, DbTransaction transaction) where T : new()
    {
        return ExecuteEntityWithMapping<T>(@this, cmdText, null, commandType, transaction);
    }

    public static T ExecuteEntityWithMapping<T>(this Database @this, string cmdText, DbParameter[] parameters) where T : new()
    {
        return ExecuteEntityWithMapping<T>(@this, cmdText, parameters, CommandType.Text, null);
    }

    public static T ExecuteEntityWithMapping<T>(this Database @this, string cmdText, DbParameter[] parameters, DbTransaction transaction) where T : new()
    {
        return ExecuteEntityWithMapping<T>(@this, cmdText, parameters, CommandType.Text, transaction);
    }

    public static T ExecuteEntityWithMapping<T>(this Database @this, string cmdText, DbParameter[] parameters, CommandType commandType) where T : new()
    {
        return ExecuteEntityWithMapping<T>(@this, cmdText, parameters, commandType, null);
    }

    /// <summary>
    /// Executes the command returned by the command factory to return an entity using the current context and connection. The current connection can be set using the UseSameDbConnection method.
    /// </summary>
    /// 
    /// <typeparam name="T">
    /// Type for the result object(s) return by the command.
    /// </typeparam>
    /// <param name="this">
    /// The instance to execute the command on.
    /// </param>
    /// <param name="commandFactory">
    /// A callback that is used to initialize the command. This is where you would set the command text, the command
    /// type, parameters, etc.
    /// </param>
    /// <returns>
    /// Type for the result object(s) return by the command.
    /// </returns>
    /// 
    /// <example>
    /// This sample shows how to call the ExecuteEntityWithMapping{T}(Database, Action{DbCommand}) method.
    /// <code language="cs">
    /// <![CDATA[
    /// var query = context.Database.ExecuteEntityWithMapping<Employee>(dbCommand =>
    /// {
    ///     dbCommand.CommandText = "SELECT * FROM dbo.Employee";                  
    /// });
    /// // var query = SQL:
    /// // SELECT * FROM dbo.Employee,
    /// ]]>
    /// </code>
    /// </example>
    public static T ExecuteEntityWithMapping<T>(this Database @this, Action<DbCommand> commandFactory) where T : new()
    {
        // The container wraps the context's own connection, so commands here share the connection,
        // and through GetDbTransaction the transaction, that the context is already using.
        using (var entityConnection = new EntityConnectionContainer(GetDbContext(@this)))
        {
            // The entity type is looked up by the short CLR type name only, so two classes with
            // the same name in different namespaces resolve to the same metadata entry.
            var itye = EntityMetadataLocator.GetEntityType(entityConnection.Context, typeof(T).Name);
            // This check runs before any command is created or the connection is opened, so an
            // unmapped T fails without touching the database.
            if (itye == null)
            {
                throw new Exception(string.Format("Entity:{0} not found in DbContext.", typeof(T).Name));
            }

            using (var dbCommand = entityConnection.CreateCommand())
            {
                // The context's CommandTimeout is copied only when it has a value; otherwise the
                // provider's default timeout stays in place.
                if (((IObjectContextAdapter)@this).ObjectContext.CommandTimeout.HasValue)
                {
                    dbCommand.CommandTimeout = ((IObjectContextAdapter)@this).ObjectContext.CommandTimeout.Value;
                }
                // The context's current transaction is attached before the caller's callback runs.
                // A command on a connection with an open transaction is normally rejected by the
                // provider unless it is enlisted in that transaction.
                if (GetDbTransaction(@this) != null)
                {
                    dbCommand.Transaction = GetDbTransaction(@this);
                }

                // The callback runs after the timeout and transaction defaults are set, so
                // anything it assigns, including Transaction or CommandTimeout, overrides them.
                // Reordering these steps would make the context values win instead.
                commandFactory(dbCommand);

                // The connection is opened only when it is closed, so a connection the context
                // already holds open is reused rather than opened twice.
                if (entityConnection.State == ConnectionState.Closed)
                {
                    entityConnection.Open();
                }

                // The reader is disposed when this block ends, so the mapper must finish reading
                // the row before returning.
                using (DbDataReader reader = dbCommand.ExecuteReader())
                {
                    // Move to the first record; an empty result gives the default value
                    if (!reader.Read()) return default(T);

                    // Only the first row is mapped. Any further rows and result sets are discarded
                    // when the reader is disposed.
                    return EntityReaderMapper.MapRecordByMapping<T>(reader, itye);
                }
            }
        }
    }

    /// <summary>
    /// Executes the specified command text for the current context and connection to return an dynamic object(ExpandoObject). The current connection can be set using the UseSameDbConnection method.
    /// </summary>
    /// 
    /// <param name="this">
    /// The instance to execute the command on.
    /// </param>
    /// <param name="cmdText">
    /// The SQL statements to execute against the data source.
    /// </param>
    /// <param name="parameters">
    /// An array of System.Data.Common.DbParameter objects to use with the command. An
    /// System.Data.Common.DbParameter is used to represent a parameter to a System.Data.Common.DbCommand
    /// and optionally its mapping to System.Data.DataSet columns; see <see cref="DbDataAdapter.Update(DataSet)">FillParameters(DbCommand,
    /// DatabaseExtensionsETexecuteOptions, DataRow)</see> for more information.
    /// </param>
    /// <param name="commandType">
    /// A value indicating how the <see cref="P:System.Data.Common.DbCommand.CommandText">CommandText</see>
    /// is to be interpreted.
    /// </param>
    /// <param name="transaction">
    /// Specifies the System.Data.Common.DbTransaction within which the command executes.
    /// <para/> NOTE: The caller must be responsible for disposing the transaction object. It is always
    /// better if the caller created the transaction directly via Connection.BeginTransaction()
    /// </param>
    /// <returns>
    /// Type for the result object(s) return by the command.
    /// </returns>
    public static object ExecuteExpandoObject(this Database @this, string cmdText, DbParameter[] parameters, CommandType commandType, DbTransaction transaction)
    {
        // Transaction is assigned inside the callback only when not null, so a null argument keeps
        // the context transaction on the command.
        return @this.ExecuteExpandoObject(dbCommand =>
        {
            dbCommand.CommandType = commandType;
            if (transaction != null)
            {
                dbCommand.Transaction = transaction;
            }
            if (parameters != null)
            {
                dbCommand.Parameters.AddRange(parameters);
            }
            dbCommand.CommandText = cmdText;
        });
    }

    /// <summary>
    /// The shortest form: text command, no parameters, null transaction.
    /// </summary>
    public static object ExecuteExpandoObject(this Database @this, string cmdText)
    {
        return @this.ExecuteExpandoObject(cmdText, null, CommandType.Text, null);
    }

    public static object ExecuteExpandoObject(this Database @this, string cmdText, DbTransaction transaction)
    {
        return @this.ExecuteExpandoObject(cmdText, null, CommandType.Text, transaction);
    }

    public static object ExecuteExpandoObject(this Database @this, string cmdText, CommandType commandType)
    {
        return @this.ExecuteExpandoObject(cmdText, null, commandType, null);
    }

    public static object ExecuteExpandoObject(this Database @this, string cmdText, CommandType commandType, DbTransaction transaction)
    {
        return @this.ExecuteExpandoObject(cmdText, null, commandType, transaction);
    }

    public static object ExecuteExpandoObject(this Database @this, string cmdText, DbParameter[] parameters)
    {
        return @this.ExecuteExpandoObject(cmdText, parameters, CommandType.Text, null);
    }

    public static object ExecuteExpandoObject(this Database @this, string cmdText, DbParameter[] parameters, DbTransaction transaction)
    {
        return @this.ExecuteExpandoObject(cmdText, parameters, CommandType.Text, transaction);
    }

    public static object ExecuteExpandoObject(this Database @this, string cmdText, DbParameter[] parameters, CommandType commandType)
    {
        return @this.ExecuteExpandoObject(cmdText, parameters, commandType, null);
    }

    /// <summary>
    /// Executes the command returned by the command factory to return an dynamic object(ExpandoObject) using the current context and connection. The current connection can be set using the UseSameDbConnection method.
    /// </summary>
    /// 
    /// <param name="this">
    /// The instance to execute the command on.
    /// </param>
    /// <param name="commandFactory">
    /// A callback that is used to initialize the command. This is where you would set the command text, the command
    /// type, parameters, etc.
    /// </param>
    /// <returns>
    /// Type for the result object(s) return by the command.
    /// </returns>
    /// 
    /// <example>
    /// This sample shows how to call the ExecuteExpandoObject(Database, Action{DbCommand}) method.
    /// <code language="cs">
    /// <![CDATA[
    /// var query = context.Database.ExecuteExpandoObject(dbCommand =>
    /// {
    ///     dbCommand.CommandText = "SELECT * FROM dbo.Employee";                  
    /// });
    /// // var query = SQL:
    /// // SELECT * FROM dbo.Employee,
    /// ]]>
    /// </code>
    /// </example>
    public static object ExecuteExpandoObject(this Database @this, Action<DbCommand> commandFactory)
    {
        // The same sequence as ExecuteEntityWithMapping applies, without the entity metadata
        // check, because the result is shaped from the reader's own columns.
        using (var entityConnection = new EntityConnectionContainer(GetDbContext(@this)))
        {
            using (var dbCommand = entityConnection.CreateCommand())
            {
                // The timeout is copied only when the context sets one.
                if (((IObjectContextAdapter)@this).ObjectContext.CommandTimeout.HasValue)
                {
                    dbCommand.CommandTimeout = ((IObjectContextAdapter)@this).ObjectContext.CommandTimeout.Value;
                }
                // The context transaction is attached first so that the callback can still replace
                // it.
                if (GetDbTransaction(@this) != null)
                {
                    dbCommand.Transaction = GetDbTransaction(@this);
                }

                // Set command options
                commandFactory(dbCommand);

                // An already open connection is left open and reused.
                if (entityConnection.State == ConnectionState.Closed)
                {
                    entityConnection.Open();
                }

                using (DbDataReader reader = dbCommand.ExecuteReader())
                {
                    // Move to the first record; an empty result gives null
                    if (!reader.Read()) return null;

                    // One dynamic object is built from the current row. The reader is disposed
                    // right after, so nothing may keep reading from it later.
                    return EntityReaderMapper.ToExpando(reader);
                }
            }
        }
    }

    /// <summary>
    /// Executes the specified command text for the current context and connection to return an collection of dynamic objects(ExpandoObject). The current connection can be set using the UseSameDbConnection method.
    /// </summary>
    /// 
    /// <param name="this">
    /// The instance to execute the command on.
    /// </param>
    /// <param name="cmdText">
    /// The SQL statements to execute against the data source.
    /// </param>
    /// <param name="parameters">
    /// An array of System.Data.Common.DbParameter objects to use with the command. An
    /// System.Data.Common.DbParameter is used to represent a parameter to a System.Data.Common.DbCommand
    /// and optionally its mapping to System.Data.DataSet columns; see <see cref="DbDataAdapter.Update(DataSet)">FillParameters(DbCommand,
    /// DatabaseExtensionsETexecuteOptions, DataRow)</see> for more information.
    /// </param>
    /// <param name="commandType">
    /// A value indicating how the <see cref="P:System.Data.Common.DbCommand.CommandText">CommandText</see>
    /// is to be interpreted.
    /// </param>
    /// <param name="transaction">
    /// Specifies the System.Data.Common.DbTransaction within which the command executes.
    /// <para/> NOTE: The caller must be responsible for disposing the transaction object. It is always
    /// better if the caller created the transaction directly via Connection.BeginTransaction()
    /// </param>
    /// <returns>
    /// Type for the result object(s) return by the command.
    /// </returns>
    public static IEnumerable<object> ExecuteExpandoObjects(this Database @this, string cmdText, DbParameter[] parameters, CommandType commandType, DbTransaction transaction)
    {
        // Transaction is assigned only when not null, so a null argument keeps any context transaction.
        return @this.ExecuteExpandoObjects(dbCommand =>
        {
            dbCommand.CommandType = commandType;
            if (transaction != null)
            {
                dbCommand.Transaction = transaction;
            }
            if (parameters != null)
            {
                dbCommand.Parameters.AddRange(parameters);
            }
            dbCommand.CommandText = cmdText;
        });
    }

    /// <summary>
    /// The shortest form: text command, no parameters, null transaction.
    /// </summary>
    public static IEnumerable<object> ExecuteExpandoObjects(this Database @this, string cmdText)
    {
        return @this.ExecuteExpandoObjects(cmdText, null, CommandType.Text, null);
    }

    public static IEnumerable<object> ExecuteExpandoObjects(this Database @this, string cmdText, DbTransaction transaction)
    {
        return @this.ExecuteExpandoObjects(cmdText, null, CommandType.Text, transaction);
    }

    public static IEnumerable<object> ExecuteExpandoObjects(this Database @this, string cmdText, CommandType commandType)
    {
        return @this.ExecuteExpandoObjects(cmdText, null, commandType, null);
    }

    public static IEnumerable<object> ExecuteExpandoObjects(this Database @this, string cmdText, CommandType commandType, DbTransaction transaction)
    {
        return @this.ExecuteExpandoObjects(cmdText, null, commandType, transaction);
    }

    public static IEnumerable<object> ExecuteExpandoObjects(this Database @this, string cmdText, DbParameter[] parameters)
    {
        return @this.ExecuteExpandoObjects(cmdText, parameters, CommandType.Text, null);
    }

    public static IEnumerable<object> ExecuteExpandoObjects(this Database @this, string cmdText, DbParameter[] parameters, DbTransaction transaction)
    {
        return @this.ExecuteExpandoObjects(cmdText, parameters, CommandType.Text, transaction);
    }

    public static IEnumerable<object> ExecuteExpandoObjects(this Database @this, string cmdText, DbParameter[] parameters, CommandType commandType)
    {
        return @this.ExecuteExpandoObjects(cmdText, parameters, commandType, null);
    }

    /// <summary>
    /// Executes the command returned by the command factory to return an collection of dynamic objects(ExpandoObject) using the current context and connection. The current connection can be set using the UseSameDbConnection method.
    /// </summary>
    /// 
    /// <param name="this">
    /// The instance to execute the command on.
    /// </param>
    /// <param name="commandFactory">
    /// A callback that is used to initialize the command. This is where you would set the command text, the command
    /// type, parameters, etc.
    /// </param>
    /// <returns>
    /// Type for the result object(s) return by the command.
    /// </returns>
    /// 
    /// <example>
    /// This sample shows how to call the ExecuteExpandoObjects(Database, Action{DbCommand}) method.
    /// <code language="cs">
    /// <![CDATA[
    /// var query = context.Database.ExecuteExpandoObjects(dbCommand =>
    /// {
    ///     dbCommand.CommandText = "SELECT * FROM dbo.Employee";                  
    /// });
    /// // var query = SQL:
    /// // SELECT * FROM dbo.Employee,
    /// ]]>
    /// </code>
    /// </example>
    public static IEnumerable<object> ExecuteExpandoObjects(this Database @this, Action<DbCommand> commandFactory)
    {
        // The same setup as the single-object variant applies, but every row is read.
        using (var entityConnection = new EntityConnectionContainer(GetDbContext(@this)))
        {
            using (var dbCommand = entityConnection.CreateCommand())
            {
                // The timeout is copied only when the context sets one.
                if (((IObjectContextAdapter)@this).ObjectContext.CommandTimeout.HasValue)
                {
                    dbCommand.CommandTimeout = ((IObjectContextAdapter)@this).ObjectContext.CommandTimeout.Value;
                }
                // The context transaction is attached before the callback, so the callback can
                // override it.
                if (GetDbTransaction(@this) != null)
                {
                    dbCommand.Transaction = GetDbTransaction(@this);
                }

                commandFactory(dbCommand);

                // Opened only if closed, so a shared open connection is reused.
                if (entityConnection.State == ConnectionState.Closed)
                {
                    entityConnection.Open();
                }

                // The reader, command and container are all disposed as this method returns, so
                // the collection must be fully built before the return. A lazily evaluated
                // sequence would be read after disposal.
                using (DbDataReader reader = dbCommand.ExecuteReader())
                {
                    return EntityReaderMapper.ToExpandoList(reader);
                }
            }
        }
    }

    /// <summary>
    /// Executes the specified command text against the connection and returns the number of rows affected. For UPDATE, INSERT, and DELETE statements, the return value is the number of rows affected by the command. When a trigger exists on the table, the return value also includes the number of rows affected by the trigger or triggers. If a rollback occurs, the return value is also affected. For all other types of statements, the return value is -1. The current connection can be set using the UseSameDbConnection method.
    /// </summary>
    /// <param name="this">
    /// The instance to execute the command on.
    /// </param>
    /// <param name="cmdText">
    /// The SQL statements to execute against the data source.
    /// </param>
    /// <param name="parameters">
    /// An array of System.Data.Common.DbParameter objects to use with the command. An
    /// System.Data.Common.DbParameter is used to represent a parameter to a System.Data.Common.DbCommand
    /// and optionally its mapping to System.Data.DataSet columns; see <see cref="DbDataAdapter.Update(DataSet)">FillParameters(DbCommand,
    /// DatabaseExtensionsETexecuteOptions, DataRow)</see> for more information.
    /// </param>
    /// <param name="commandType">
    /// A value indicating how the <see cref="P:System.Data.Common.DbCommand.CommandText">CommandText</see>
    /// is to be interpreted.
    /// </param>
    /// <param name="transaction">
    /// Specifies the System.Data.Common.DbTransaction within which the command executes.
    /// <para/> NOTE: The caller must be responsible for disposing the transaction object. It is always
    /// better if the caller created the transaction directly via Connection.BeginTransaction()
    /// </param>
    /// <returns>
    /// The number of rows affected. For UPDATE, INSERT, and DELETE statements, the return value
    /// is the number of rows affected by the command. When a trigger exists on the table, the return value
    /// also includes the number of rows affected by the trigger or triggers. If a rollback occurs, the
    /// return value is also affected.
    /// <para/> For all other types of statements, the return value is -1.
    /// </returns>
    public static int ExecuteNonQuery(this Database @this, string cmdText, DbParameter[] parameters, CommandType commandType, DbTransaction transaction)
    {
        // Transaction is assigned only when not null, so a null argument keeps the context
        // transaction for this command.
        return ExecuteNonQuery(@this, dbCommand =>
        {
            dbCommand.CommandType = commandType;
            if (transaction != null)
            {
                dbCommand.Transaction = transaction;
            }
            if (parameters != null)
            {
                dbCommand.Parameters.AddRange(parameters);
            }
            dbCommand.CommandText = cmdText;
        });
    }

    /// <summary>
    /// The shortest form: text command, no parameters, null transaction.
    /// </summary>
    public static int ExecuteNonQuery(this Database @this, string cmdText)
    {
        return ExecuteNonQuery(@this, cmdText, null, CommandType.Text, null);
    }

    public static int ExecuteNonQuery(this Database @this, string cmdText, DbTransaction transaction)
    {
        return ExecuteNonQuery(@this, cmdText, null, CommandType.Text, transaction);
    }

    public static int ExecuteNonQuery(this Database @this, string cmdText, CommandType commandType)
    {
        return ExecuteNonQuery(@this, cmdText, null, commandType, null);
    }

    public static int ExecuteNonQuery(this Database @this, string cmdText, CommandType commandType, DbTransaction transaction)
    {
        return ExecuteNonQuery(@this, cmdText, null, commandType, transaction);
    }

    public static int ExecuteNonQuery(this Database @this, string cmdText, DbParameter[] parameters)
    {
        return ExecuteNonQuery(@this, cmdText, parameters, CommandType.Text, null);
    }

    public static int ExecuteNonQuery(this Database @this, string cmdText, DbParameter[] parameters, DbTransaction transaction)
    {
        return ExecuteNonQuery(@this, cmdText, parameters, CommandType.Text, transaction);
    }

    public static int ExecuteNonQuery(this Database @this, string cmdText, DbParameter[] parameters, CommandType commandType)
    {
        return ExecuteNonQuery(@this, cmdText, parameters, commandType, null);
    }

    /// <summary>
    /// Executes the command returned by the command factory against the connection and returns the number of rows affected. For UPDATE, INSERT, and DELETE statements, the return value is the number of rows affected by the command. When a trigger exists on the table, the return value also includes the number of rows affected by the trigger or triggers. If a rollback occurs, the return value is also affected. For all other types of statements, the return value is -1.
    /// </summary>
    /// <param name="this">
    /// The instance to execute the command on.
    /// </param>
    /// <param name="commandFactory">
    /// A callback that is used to initialize the command. This is where you would set the command text, the command
    /// type, parameters, etc.
    /// </param>
    /// <returns>
    /// The number of rows affected. For UPDATE, INSERT, and DELETE statements, the return value
    /// is the number of rows affected by the command. When a trigger exists on the table, the return value
    /// also includes the number of rows affected by the trigger or triggers. If a rollback occurs, the
    /// return value is also affected.
    /// <para/> For all other types of statements, the return value is -1.
    /// </returns>
    public static int ExecuteNonQuery(this Database @this, Action<DbCommand> commandFactory)
    {
        // This is the only variant with no reader; the provider's row count is returned unchanged,
        // including -1 for statements that report no count.
        using (var entityConnection = new EntityConnectionContainer(GetDbContext(@this)))
        {
            using (var dbCommand = entityConnection.CreateCommand())
            {
                // The timeout is copied only when the context sets one.
                if (((IObjectContextAdapter)@this).ObjectContext.CommandTimeout.HasValue)
                {
                    dbCommand.CommandTimeout = ((IObjectContextAdapter)@this).ObjectContext.CommandTimeout.Value;
                }
                // The context transaction is attached first so the callback's own setting wins.
                if (GetDbTransaction(@this) != null)
                {
                    dbCommand.Transaction = GetDbTransaction(@this);
                }

                // Whatever the callback sets is final; nothing after this line changes the
                // command.
                commandFactory(dbCommand);

                // The connection is opened only when it is closed, so a connection opened
                // elsewhere is not reopened.
                if (entityConnection.State == ConnectionState.Closed)
                {
                    entityConnection.Open();
                }

                return dbCommand.ExecuteNonQuery();
            }
        }
    }

    /// <summary>
    /// This overload takes parameters but forwards readerAction unchanged, and the callback sees
    /// the reader only while it is still open.
    /// </summary>
    public static void ExecuteReader(this Database @this, string cmdText, DbParameter[] parameters, CommandType commandType, DbTransaction transaction, Action<DbDataReader> readerAction)
    {
        // Transaction is assigned only when not null, so a null argument keeps the context
        // transaction for this command.
        @this.ExecuteReader(dbCommand =>
        {
            dbCommand.CommandType = commandType;
            if (transaction != null)
            {
                dbCommand.Transaction = transaction;
            }
            if (parameters != null)
            {
                dbCommand.Parameters.AddRange(parameters);
            }
            dbCommand.CommandText = cmdText;
        }, readerAction);
    }

    /// <summary>
    /// The shortest form: text command, no parameters, null transaction.
    /// </summary>
    public static void ExecuteReader(this Database @this, string cmdText, Action<DbDataReader> readerAction)
    {
        @this.ExecuteReader(cmdText, null, CommandType.Text, null, readerAction);
    }

    public static void ExecuteReader(this Database @this, string cmdText, DbTransaction transaction, Action<DbDataReader> readerAction)
    {
        @this.ExecuteReader(cmdText, null, CommandType.Text, transaction, readerAction);
    }

    public static void ExecuteReader(this Database @this, string cmdText, CommandType commandType, Action<DbDataReader> readerAction)
    {
        @this.ExecuteReader(cmdText, null, commandType, null, readerAction);
    }

    public static void ExecuteReader(this Database @this, string cmdText, CommandType commandType, DbTransaction transaction, Action<DbDataReader> readerAction)
    {
        @this.ExecuteReader(cmdText, null, commandType, transaction, readerAction);
    }

    /// <summary>
    /// Executes the command returned by the command factory and provides a System.Data.Common.DbDataReader. The current connection can be set using the UseSameDbConnection method.
    /// </summary>
    /// <param name="this">
    /// The instance to execute the command on.
    /// </param>
    /// <param name="commandFactory">
    /// A callback that is used to initialize the retrieve command. This is where you would set the command text,
    /// the command type, parameters, etc.
    /// </param>
    /// <param name="readerAction">
    /// A callback that is invoked each time the provider needs to load the next record or block of records.
    /// This callback is different than the one U:ADONETdbf.ExecuteReader(ObjectContext,Func{EntityCommand},Action{IteratorWrapper})
    /// in that it directly provides the applications access to the underlying System.Data.Common.DbDataReader.
    /// </param>
    /// <example>
    /// This sample shows how to call the <see cref="ExecuteReader(Database,Action{DbCommand},Action{DbDataReader})"/> method.
    /// <code language="cs">
    /// <![CDATA[
    /// context.Database.ExecuteReader(
    ///     command =>
    ///     {
    ///         command.CommandText = "SELECT * FROM dbo.Employee";
    ///     },
    ///     reader =>
    ///     {
    ///         while (reader.Read())
    ///         {
    ///            Console.WriteLine(reader["FirstName"]);
    ///         }
    ///     }
    /// );
    /// // SQL: SELECT * FROM dbo.Employee,
    /// ]]>
    /// </code>
    /// </example>
    public static void ExecuteReader(this Database @this, Action<DbCommand> commandFactory, Action<DbDataReader> readerAction)
    {
        // The reader is handed to the caller's action rather than mapped here, so all reading must
        // happen inside readerAction.
        using (var entityConnection = new EntityConnectionContainer(GetDbContext(@this)))
        {
            using (var dbCommand = entityConnection.CreateCommand())
            {
                // The timeout is copied only when the context sets one.
                if (((IObjectContextAdapter)@this).ObjectContext.CommandTimeout.HasValue)
                {
                    dbCommand.CommandTimeout = ((IObjectContextAdapter)@this).ObjectContext.CommandTimeout.Value;
                }
                // The context transaction is attached before the callback so the callback can
                // replace it.
                if (GetDbTransaction(@this) != null)
                {
                    dbCommand.Transaction = GetDbTransaction(@this);
                }

                // Call user for command initialization
                commandFactory(dbCommand);

                // An already open shared connection is reused as is.
                if (entityConnection.State == ConnectionState.Closed)
                {
                    entityConnection.Open();
                }

                // The reader is disposed as soon as readerAction returns. Rows not read by then
                // are discarded, and a reader reference kept by the caller becomes unusable.
                using (DbDataReader reader = dbCommand.ExecuteReader())
                {
                    readerAction(reader);
                }
            }
        }
    }
}
