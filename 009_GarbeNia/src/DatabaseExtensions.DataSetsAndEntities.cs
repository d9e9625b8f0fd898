/*
 * Runs raw SQL or stored procedures through an Entity Framework Database and returns the rows as a
 * DataSet, a DataTable, a sequence of mapped objects or one mapped object. Each result shape has
 * one core method that takes an Action<DbCommand>, and the string overloads build that delegate
 * from text, command type, parameters and transaction, using null, CommandType.Text and null for
 * what they omit. Each core method copies the context's command timeout and current transaction
 * onto a new command, lets the delegate configure it, opens the connection if needed and then
 * reads. The table paths pick a DbDataAdapter by connection type name, while the entity paths hand
 * a DbDataReader to mapping helpers.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.Entity;
using System.Data.Entity.Infrastructure;
using System.Data.SqlClient;
using Z.EntityFramework.Extensions;
using Z.EntityFramework.Extensions.Core.SchemaObjectModel;

namespace Z.EntityFramework.Extensions;

public static partial class DatabaseExtensions
{
    /// <summary>
    /// Core DataSet path that every other ExecuteDataSet overload reaches. The connection container
    /// and the command are disposed when the method leaves, whether it returns normally or the
    /// delegate, the open or the fill throws.
    /// </summary>
    public static DataSet ExecuteDataSet(this Database @this, Action<DbCommand> commandFactory)
    {
        // The container is built from the context behind this Database and supplies both the
        // command and the connection state that is checked before executing.
        using (var connectionContainer = new EntityConnectionContainer(GetDbContext(@this)))
        using (var command = connectionContainer.CreateCommand())
        {
            // The timeout is copied only when the ObjectContext has a value set; otherwise the
            // command keeps the timeout it was created with.
            if (((IObjectContextAdapter)GetDbContext(@this)).ObjectContext.CommandTimeout.HasValue)
            {
                command.CommandTimeout = ((IObjectContextAdapter)GetDbContext(@this)).ObjectContext.CommandTimeout.Value;
            }

            // Enlisting the command in the context's current transaction lets the query run inside
            // that transaction. This happens before the delegate runs, so a delegate that sets its
            // own transaction replaces it.
            if (GetDbTransaction(@this) != null)
            {
                command.Transaction = GetDbTransaction(@this);
            }

            // invoke custom command instance
            commandFactory(command);

            // OPEN connection
            if (connectionContainer.State != ConnectionState.Open)
            {
                // Opening comes after the delegate so the command is fully configured first, and a
                // connection that is already open is left as it is.
                connectionContainer.Open();
            }

            var ds = new DataSet();
            // The adapter is chosen by the simple type name of the Database's connection, compared
            // by exact, case-sensitive match. For example, a connection of type
            // System.Data.SqlClient.SqlConnection gives the name SqlConnection and so a
            // SqlDataAdapter.
            var connectionType = @this.Connection.GetType().Name;

            // EXECUTE READER
            DbDataAdapter adapter = null;

            // These are separate if statements rather than else-ifs, but the six names are
            // distinct, so at most one of them assigns the adapter.
            if (connectionType == "SqlConnection") adapter = new SqlDataAdapter();
            if (connectionType == "SqlCeConnection") adapter = DataAdapterFactory.CreateSqlCeAdapter();
            // Only the SQLite adapter is created from the command; it still gets its SelectCommand
            // assigned below like the others.
            if (connectionType == "SQLiteConnection") adapter = DataAdapterFactory.CreateSQLiteAdapterFromCommand(command);
            if (connectionType == "MySqlConnection") adapter = DataAdapterFactory.CreateMySqlAdapter();
            if (connectionType == "NpgsqlConnection") adapter = DataAdapterFactory.CreateNpgsqlAdapter();
            if (connectionType == "OracleConnection") adapter = DataAdapterFactory.CreateDevartOracleAdapter();

            // The adapter is disposed right after the fill, while the command and connection stay
            // alive until the outer using blocks end.
            using (adapter)
            {
                adapter.SelectCommand = command;
                // Fill adds one table to the DataSet for each result set the command returns,
                // named Table, Table1 and so on in order.
                adapter.Fill(ds);
            }

            return ds;
        }
    }

    /// <summary>
    /// Builds the delegate for the core DataSet path. Command text and command type are always set,
    /// while the transaction and parameters are applied only when they are given.
    /// </summary>
    public static DataSet ExecuteDataSet(this Database @this, string cmdText, DbParameter[] parameters, CommandType commandType, DbTransaction transaction)
    {
        return ExecuteDataSet(@this, command =>
        {
            command.CommandText = cmdText;
            command.CommandType = commandType;
            // The transaction is assigned only when one is given, so otherwise the context's own
            // transaction that was set on the command before this delegate runs is kept.
            if (transaction != null)
            {
                command.Transaction = transaction;
            }
            // A null array adds no parameters, so text with parameter placeholders then relies on
            // the provider to report the missing values.
            if (parameters != null)
            {
                foreach (var parameter in parameters)
                {
                    // The caller's DbParameter objects are added to this command's collection in
                    // array order.
                    command.Parameters.Add(parameter);
                }
            }
        });
    }

    /// <summary>
    /// Plain text with no parameters; the command runs in the context's transaction when it has
    /// one.
    /// </summary>
    public static DataSet ExecuteDataSet(this Database @this, string cmdText)
    {
        return ExecuteDataSet(@this, cmdText, null, CommandType.Text, null);
    }

    /// <summary>
    /// Plain text with no parameters, run in the given transaction instead of the context's.
    /// </summary>
    public static DataSet ExecuteDataSet(this Database @this, string cmdText, DbTransaction transaction)
    {
        return ExecuteDataSet(@this, cmdText, null, CommandType.Text, transaction);
    }

    /// <summary>
    /// Lets the text name a stored procedure by passing CommandType.StoredProcedure; no parameters
    /// and no explicit transaction.
    /// </summary>
    public static DataSet ExecuteDataSet(this Database @this, string cmdText, CommandType commandType)
    {
        return ExecuteDataSet(@this, cmdText, null, commandType, null);
    }

    /// <summary>
    /// Command type and transaction are supplied, parameters are left out.
    /// </summary>
    public static DataSet ExecuteDataSet(this Database @this, string cmdText, CommandType commandType, DbTransaction transaction)
    {
        return ExecuteDataSet(@this, cmdText, null, commandType, transaction);
    }

    /// <summary>
    /// Parameterized plain text, in the context's transaction if there is one.
    /// </summary>
    public static DataSet ExecuteDataSet(this Database @this, string cmdText, DbParameter[] parameters)
    {
        return ExecuteDataSet(@this, cmdText, parameters, CommandType.Text, null);
    }

    /// <summary>
    /// Parameterized plain text in the given transaction.
    /// </summary>
    public static DataSet ExecuteDataSet(this Database @this, string cmdText, DbParameter[] parameters, DbTransaction transaction)
    {
        return ExecuteDataSet(@this, cmdText, parameters, CommandType.Text, transaction);
    }

    /// <summary>
    /// Parameters with a chosen command type, typically a stored procedure with arguments.
    /// </summary>
    public static DataSet ExecuteDataSet(this Database @this, string cmdText, DbParameter[] parameters, CommandType commandType)
    {
        return ExecuteDataSet(@this, cmdText, parameters, commandType, null);
    }

    /// <summary>
    /// Same sequence as the DataSet path, except the adapter fills a single DataTable, which
    /// receives the first result set the command returns.
    /// </summary>
    public static DataTable ExecuteDataTable(this Database @this, Action<DbCommand> commandFactory)
    {
        using (var connectionContainer = new EntityConnectionContainer(GetDbContext(@this)))
        using (var command = connectionContainer.CreateCommand())
        {
            if (((IObjectContextAdapter)GetDbContext(@this)).ObjectContext.CommandTimeout.HasValue)
            {
                // As in the DataSet path, the value is read from the context each time rather than
                // stored, so a timeout changed on the context applies to the next call.
                command.CommandTimeout = ((IObjectContextAdapter)GetDbContext(@this)).ObjectContext.CommandTimeout.Value;
            }

            if (GetDbTransaction(@this) != null)
            {
                // Set before the delegate, so a transaction passed to an overload overrides this
                // one.
                command.Transaction = GetDbTransaction(@this);
            }

            // invoke custom command instance
            commandFactory(command);

            // OPEN connection
            if (connectionContainer.State != ConnectionState.Open)
            {
                // The connection is opened only when it is not already open, which covers a
                // context that keeps its connection open.
                connectionContainer.Open();
            }

            var dt = new DataTable();
            // The type name comes from the Database's connection, not from the container, and the
            // same six names as in the DataSet path select the adapter.
            var connectionType = @this.Connection.GetType().Name;

            // EXECUTE READER
            DbDataAdapter adapter = null;

            if (connectionType == "SqlConnection") adapter = new SqlDataAdapter();
            if (connectionType == "SqlCeConnection") adapter = DataAdapterFactory.CreateSqlCeAdapter();
            if (connectionType == "SQLiteConnection") adapter = DataAdapterFactory.CreateSQLiteAdapterFromCommand(command);
            if (connectionType == "MySqlConnection") adapter = DataAdapterFactory.CreateMySqlAdapter();
            if (connectionType == "NpgsqlConnection") adapter = DataAdapterFactory.CreateNpgsqlAdapter();
            if (connectionType == "OracleConnection") adapter = DataAdapterFactory.CreateDevartOracleAdapter();

            using (adapter)
            {
                adapter.SelectCommand = command;
                // Columns of the DataTable are created from the result set's schema during the
                // fill.
                adapter.Fill(dt);
            }

            return dt;
        }
    }

    /// <summary>
    /// Builds the delegate for the core DataTable path with the same rules as the DataSet builder:
    /// text and type always set, transaction and parameters only when non-null.
    /// </summary>
    public static DataTable ExecuteDataTable(this Database @this, string cmdText, DbParameter[] parameters, CommandType commandType, DbTransaction transaction)
    {
        return ExecuteDataTable(@this,
            command =>
            {
                command.CommandText = cmdText;
                command.CommandType = commandType;
                // The transaction is assigned only when one is given, so otherwise the context's
                // own transaction that was set on the command before this delegate runs is kept.
                if (transaction != null)
                {
                    command.Transaction = transaction;
                }
                if (parameters != null)
                {
                    foreach (var parameter in parameters)
                    {
                        // Each parameter object is added to this command's collection as it is.
                        command.Parameters.Add(parameter);
                    }
                }
            });
    }

    /// <summary>
    /// Plain text, no parameters, context transaction if any.
    /// </summary>
    public static DataTable ExecuteDataTable(this Database @this, string cmdText)
    {
        return ExecuteDataTable(@this, cmdText, null, CommandType.Text, null);
    }

    /// <summary>
    /// Plain text in the given transaction.
    /// </summary>
    public static DataTable ExecuteDataTable(this Database @this, string cmdText, DbTransaction transaction)
    {
        return ExecuteDataTable(@this, cmdText, null, CommandType.Text, transaction);
    }

    /// <summary>
    /// Chosen command type with no parameters.
    /// </summary>
    public static DataTable ExecuteDataTable(this Database @this, string cmdText, CommandType commandType)
    {
        return ExecuteDataTable(@this, cmdText, null, commandType, null);
    }

    /// <summary>
    /// Chosen command type in the given transaction.
    /// </summary>
    public static DataTable ExecuteDataTable(this Database @this, string cmdText, CommandType commandType, DbTransaction transaction)
    {
        return ExecuteDataTable(@this, cmdText, null, commandType, transaction);
    }

    /// <summary>
    /// Parameterized plain text.
    /// </summary>
    public static DataTable ExecuteDataTable(this Database @this, string cmdText, DbParameter[] parameters)
    {
        return ExecuteDataTable(@this, cmdText, parameters, CommandType.Text, null);
    }

    /// <summary>
    /// Parameterized plain text in the given transaction.
    /// </summary>
    public static DataTable ExecuteDataTable(this Database @this, string cmdText, DbParameter[] parameters, DbTransaction transaction)
    {
        return ExecuteDataTable(@this, cmdText, parameters, CommandType.Text, transaction);
    }

    /// <summary>
    /// Parameters with a chosen command type and no explicit transaction.
    /// </summary>
    public static DataTable ExecuteDataTable(this Database @this, string cmdText, DbParameter[] parameters, CommandType commandType)
    {
        return ExecuteDataTable(@this, cmdText, parameters, commandType, null);
    }

    /// <summary>
    /// Returns rows as T objects instead of a table: the command is run with ExecuteReader and the
    /// open reader is passed to DataReaderExtensions.MapToList. The new() constraint lets that
    /// helper create T instances.
    /// </summary>
    public static IEnumerable<T> ExecuteEntities<T>(this Database @this, Action<DbCommand> commandFactory)
        where T : new()
    {
        using (var connectionContainer = new EntityConnectionContainer(GetDbContext(@this)))
        using (var command = connectionContainer.CreateCommand())
        {
            if (((IObjectContextAdapter)GetDbContext(@this)).ObjectContext.CommandTimeout.HasValue)
            {
                // The ObjectContext is fetched again from the context here, as in every core
                // method of this class.
                command.CommandTimeout = ((IObjectContextAdapter)GetDbContext(@this)).ObjectContext.CommandTimeout.Value;
            }

            if (GetDbTransaction(@this) != null)
            {
                command.Transaction = GetDbTransaction(@this);
            }

            // invoke custom command instance
            commandFactory(command);

            // OPEN connection
            if (connectionContainer.State != ConnectionState.Open)
            {
                // The connection must be open before ExecuteReader runs, which is why this check
                // comes after the delegate and before the reader is created.
                connectionContainer.Open();
            }

            // EXECUTE READER
            using (DbDataReader reader = command.ExecuteReader())
            {
                // The reader is disposed when this return leaves its using block, after MapToList
                // has returned.
                return DataReaderExtensions.MapToList<T>(reader);
            }
        }
    }

    /// <summary>
    /// Builds the delegate for the core entity-list path; a null transaction keeps the context's,
    /// and a null parameters array adds none.
    /// </summary>
    public static IEnumerable<T> ExecuteEntities<T>(this Database @this, string cmdText, DbParameter[] parameters, CommandType commandType, DbTransaction transaction)
        where T : new()
    {
        return ExecuteEntities<T>(@this,
            command =>
            {
                command.CommandText = cmdText;
                command.CommandType = commandType;
                // The transaction is assigned only when one is given, so otherwise the context's
                // own transaction that was set on the command before this delegate runs is kept.
                if (transaction != null)
                {
                    command.Transaction = transaction;
                }
                if (parameters != null)
                {
                    foreach (var parameter in parameters)
                    {
                        // Parameters are added in the order they appear in the array.
                        command.Parameters.Add(parameter);
                    }
                }
            });
    }

    /// <summary>
    /// Plain text mapped to T, no parameters.
    /// </summary>
    public static IEnumerable<T> ExecuteEntities<T>(this Database @this, string cmdText)
        where T : new()
    {
        return ExecuteEntities<T>(@this, cmdText, null, CommandType.Text, null);
    }

    /// <summary>
    /// Plain text mapped to T in the given transaction.
    /// </summary>
    public static IEnumerable<T> ExecuteEntities<T>(this Database @this, string cmdText, DbTransaction transaction)
        where T : new()
    {
        return ExecuteEntities<T>(@this, cmdText, null, CommandType.Text, transaction);
    }

    /// <summary>
    /// Chosen command type mapped to T, such as a stored procedure without arguments.
    /// </summary>
    public static IEnumerable<T> ExecuteEntities<T>(this Database @this, string cmdText, CommandType commandType)
        where T : new()
    {
        return ExecuteEntities<T>(@this, cmdText, null, commandType, null);
    }

    /// <summary>
    /// Chosen command type in the given transaction.
    /// </summary>
    public static IEnumerable<T> ExecuteEntities<T>(this Database @this, string cmdText, CommandType commandType, DbTransaction transaction)
        where T : new()
    {
        return ExecuteEntities<T>(@this, cmdText, null, commandType, transaction);
    }

    /// <summary>
    /// Parameterized plain text mapped to T.
    /// </summary>
    public static IEnumerable<T> ExecuteEntities<T>(this Database @this, string cmdText, DbParameter[] parameters)
        where T : new()
    {
        return ExecuteEntities<T>(@this, cmdText, parameters, CommandType.Text, null);
    }

    /// <summary>
    /// Parameterized plain text in the given transaction.
    /// </summary>
    public static IEnumerable<T> ExecuteEntities<T>(this Database @this, string cmdText, DbParameter[] parameters, DbTransaction transaction)
        where T : new()
    {
        return ExecuteEntities<T>(@this, cmdText, parameters, CommandType.Text, transaction);
    }

    /// <summary>
    /// Parameters with a chosen command type.
    /// </summary>
    public static IEnumerable<T> ExecuteEntities<T>(this Database @this, string cmdText, DbParameter[] parameters, CommandType commandType)
        where T : new()
    {
        return ExecuteEntities<T>(@this, cmdText, parameters, commandType, null);
    }

    /// <summary>
    /// Maps rows with help from the conceptual model. It looks up the entity type whose name equals
    /// typeof(T).Name, the class name without its namespace, so a class named Customer is matched
    /// against a conceptual entity named Customer.
    /// </summary>
    public static IEnumerable<T> ExecuteEntitiesWithMapping<T>(this Database @this, Action<DbCommand> commandFactory)
        where T : new()
    {
        using (var connectionContainer = new EntityConnectionContainer(GetDbContext(@this)))
        {
            // The container is created first because the lookup needs its Context.
            SchemaEntityType schemaEntityType = EdmxMetadataExtensions.GetConceptualEntityType(connectionContainer.Context, typeof(T).Name);

            // The lookup runs before any command is created or the connection opened, so an
            // unknown name fails with this exception without reaching the database.
            if (schemaEntityType == null)
            {
                throw new Exception(string.Format("Entity:{0} not found in DbContext.", typeof(T).Name));
            }

            using (var command = connectionContainer.CreateCommand())
            {
                // From here on the steps match the other entity path: timeout, transaction,
                // delegate, open, read.
                if (((IObjectContextAdapter)GetDbContext(@this)).ObjectContext.CommandTimeout.HasValue)
                {
                    command.CommandTimeout = ((IObjectContextAdapter)GetDbContext(@this)).ObjectContext.CommandTimeout.Value;
                }

                if (GetDbTransaction(@this) != null)
                {
                    command.Transaction = GetDbTransaction(@this);
                }

                // invoke custom command instance
                commandFactory(command);

                // OPEN connection
                if (connectionContainer.State != ConnectionState.Open)
                {
                    // Opened only if needed, after the delegate has configured the command.
                    connectionContainer.Open();
                }

                // EXECUTE READER
                using (DbDataReader reader = command.ExecuteReader())
                {
                    // The entity type found above is passed along with the reader, which is what
                    // separates this from the plain MapToList path.
                    return DataReaderExtensions.MapToListWithSchema<T>(reader, schemaEntityType);
                }
            }
        }
    }

    /// <summary>
    /// Builds the delegate for the mapping path; text and type are always set, transaction and
    /// parameters only when non-null.
    /// </summary>
    public static IEnumerable<T> ExecuteEntitiesWithMapping<T>(this Database @this, string cmdText, DbParameter[] parameters, CommandType commandType, DbTransaction transaction)
        where T : new()
    {
        return ExecuteEntitiesWithMapping<T>(@this,
            command =>
            {
                command.CommandText = cmdText;
                command.CommandType = commandType;
                // The transaction is assigned only when one is given, so otherwise the context's
                // own transaction that was set on the command before this delegate runs is kept.
                if (transaction != null)
                {
                    command.Transaction = transaction;
                }
                if (parameters != null)
                {
                    foreach (var parameter in parameters)
                    {
                        // Parameters are added to this command in array order.
                        command.Parameters.Add(parameter);
                    }
                }
            });
    }

    /// <summary>
    /// Plain text mapped through the model entity named like T.
    /// </summary>
    public static IEnumerable<T> ExecuteEntitiesWithMapping<T>(this Database @this, string cmdText)
        where T : new()
    {
        return ExecuteEntitiesWithMapping<T>(@this, cmdText, null, CommandType.Text, null);
    }

    /// <summary>
    /// Plain text in the given transaction.
    /// </summary>
    public static IEnumerable<T> ExecuteEntitiesWithMapping<T>(this Database @this, string cmdText, DbTransaction transaction)
        where T : new()
    {
        return ExecuteEntitiesWithMapping<T>(@this, cmdText, null, CommandType.Text, transaction);
    }

    /// <summary>
    /// Chosen command type with no parameters.
    /// </summary>
    public static IEnumerable<T> ExecuteEntitiesWithMapping<T>(this Database @this, string cmdText, CommandType commandType)
        where T : new()
    {
        return ExecuteEntitiesWithMapping<T>(@this, cmdText, null, commandType, null);
    }

    /// <summary>
    /// Chosen command type in the given transaction.
    /// </summary>
    public static IEnumerable<T> ExecuteEntitiesWithMapping<T>(this Database @this, string cmdText, CommandType commandType, DbTransaction transaction)
        where T : new()
    {
        return ExecuteEntitiesWithMapping<T>(@this, cmdText, null, commandType, transaction);
    }

    /// <summary>
    /// Parameterized plain text.
    /// </summary>
    public static IEnumerable<T> ExecuteEntitiesWithMapping<T>(this Database @this, string cmdText, DbParameter[] parameters)
        where T : new()
    {
        return ExecuteEntitiesWithMapping<T>(@this, cmdText, parameters, CommandType.Text, null);
    }

    /// <summary>
    /// Parameterized plain text in the given transaction.
    /// </summary>
    public static IEnumerable<T> ExecuteEntitiesWithMapping<T>(this Database @this, string cmdText, DbParameter[] parameters, DbTransaction transaction)
        where T : new()
    {
        return ExecuteEntitiesWithMapping<T>(@this, cmdText, parameters, CommandType.Text, transaction);
    }

    /// <summary>
    /// Parameters with a chosen command type.
    /// </summary>
    public static IEnumerable<T> ExecuteEntitiesWithMapping<T>(this Database @this, string cmdText, DbParameter[] parameters, CommandType commandType)
        where T : new()
    {
        return ExecuteEntitiesWithMapping<T>(@this, cmdText, parameters, commandType, null);
    }

    /// <summary>
    /// Returns one object built from the first row only; further rows and result sets are not read.
    /// When no row comes back the result is default(T), which is null for a class T.
    /// </summary>
    public static T ExecuteEntity<T>(this Database @this, Action<DbCommand> commandFactory)
        where T : new()
    {
        using (var connectionContainer = new EntityConnectionContainer(GetDbContext(@this)))
        using (var command = connectionContainer.CreateCommand())
        {
            // Same timeout and transaction setup as the other core methods, done before the
            // delegate so it can override them.
            if (((IObjectContextAdapter)GetDbContext(@this)).ObjectContext.CommandTimeout.HasValue)
            {
                command.CommandTimeout = ((IObjectContextAdapter)GetDbContext(@this)).ObjectContext.CommandTimeout.Value;
            }

            if (GetDbTransaction(@this) != null)
            {
                command.Transaction = GetDbTransaction(@this);
            }

            // invoke custom command instance
            commandFactory(command);

            // OPEN connection
            if (connectionContainer.State != ConnectionState.Open)
            {
                // Opened only if needed, after the delegate has configured the command.
                connectionContainer.Open();
            }

            // EXECUTE READER
            using (DbDataReader reader = command.ExecuteReader())
            {
                // Read first record; an empty result gives the default value
                if (!reader.Read()) return default(T);

                // Read above has already moved the reader onto the first row, so MapToObject maps
                // that current row.
                return DataReaderExtensions.MapToObject<T>(reader);
            }
        }
    }

    /// <summary>
    /// Builds the delegate for the single-object path, with the same null handling as the other
    /// builders.
    /// </summary>
    public static T ExecuteEntity<T>(this Database @this, string cmdText, DbParameter[] parameters, CommandType commandType, DbTransaction transaction)
        where T : new()
    {
        return ExecuteEntity<T>(@this,
            command =>
            {
                command.CommandText = cmdText;
                command.CommandType = commandType;
                // The transaction is assigned only when one is given, so otherwise the context's
                // own transaction that was set on the command before this delegate runs is kept.
                if (transaction != null)
                {
                    command.Transaction = transaction;
                }
                if (parameters != null)
                {
                    foreach (var parameter in parameters)
                    {
                        // Each given parameter is added to this command's collection.
                        command.Parameters.Add(parameter);
                    }
                }
            });
    }

    /// <summary>
    /// Plain text, first row mapped to T.
    /// </summary>
    public static T ExecuteEntity<T>(this Database @this, string cmdText)
        where T : new()
    {
        return ExecuteEntity<T>(@this, cmdText, null, CommandType.Text, null);
    }

    /// <summary>
    /// Plain text in the given transaction.
    /// </summary>
    public static T ExecuteEntity<T>(this Database @this, string cmdText, DbTransaction transaction)
        where T : new()
    {
        return ExecuteEntity<T>(@this, cmdText, null, CommandType.Text, transaction);
    }

    /// <summary>
    /// Chosen command type with no parameters.
    /// </summary>
    public static T ExecuteEntity<T>(this Database @this, string cmdText, CommandType commandType)
        where T : new()
    {
        return ExecuteEntity<T>(@this, cmdText, null, commandType, null);
    }

    /// <summary>
    /// Chosen command type in the given transaction.
    /// </summary>
    public static T ExecuteEntity<T>(this Database @this, string cmdText, CommandType commandType, DbTransaction transaction)
        where T : new()
    {
        return ExecuteEntity<T>(@this, cmdText, null, commandType, transaction);
    }

    /// <summary>
    /// Parameterized plain text, first row mapped to T.
    /// </summary>
    public static T ExecuteEntity<T>(this Database @this, string cmdText, DbParameter[] parameters)
        where T : new()
    {
        return ExecuteEntity<T>(@this, cmdText, parameters, CommandType.Text, null);
    }

    /// <summary>
    /// Parameterized plain text in the given transaction; the command type is CommandType.Text.
    /// </summary>
    public static T ExecuteEntity<T>(this Database @this, string cmdText, DbParameter[] parameters, DbTransaction transaction)
        where T : new()
    {
        return ExecuteEntity<T>(@this, cmdText, parameters, CommandType.Text, transaction);
    }
}
