using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.Entity;
using System.Data.Entity.Infrastructure;
using System.Data.EntityClient;
using System.Data.Objects;
using System.Data.SqlClient;
using System.Reflection;
using System.Text;
using System.Xml;
using Z.EntityFramework.Extensions;

/// <summary>
/// Entity Framework Database class disposition.
/// </summary>
public static partial class DatabaseExtensions
{
    #region ExecuteReader

    /// <summary>
    /// Provides ExecuteReader for Entity Framework 4 and higher.
    /// </summary>
    /// <param name="this">Entity Framework Database.</param>
    /// <param name="cmdText">The command text to execute. For stored procedures, specify the stored procedure name. For tables, specify the table name.</param>
    /// <param name="parameters">The parameter for the command text.</param>
    /// <param name="readerAction">The action to perform on the reader.</param>
    public static void ExecuteReader(this Database @this, string cmdText, DbParameter[] parameters, Action<DbDataReader> readerAction)
    {
        // Defaults to CommandType.Text and no explicit transaction, so the context's current
        // transaction applies.
        @this.ExecuteReader(cmdText, parameters, CommandType.Text, null, readerAction);
    }

    /// <summary>
    /// Provides ExecuteReader for Entity Framework 4 and higher.
    /// </summary>
    /// <param name="this">Entity Framework Database.</param>
    /// <param name="cmdText">The command text to execute. For stored procedures, specify the stored procedure name. For tables, specify the table name.</param>
    /// <param name="parameters">The parameter for the command text.</param>
    /// <param name="transaction">The transaction used by the reader.</param>
    /// <param name="readerAction">The action to perform on the reader.</param>
    public static void ExecuteReader(this Database @this, string cmdText, DbParameter[] parameters, DbTransaction transaction, Action<DbDataReader> readerAction)
    {
        // An explicit transaction given here replaces the context's one for this command.
        @this.ExecuteReader(cmdText, parameters, CommandType.Text, transaction, readerAction);
    }

    /// <summary>
    /// Provides ExecuteReader for Entity Framework 4 and higher.
    /// </summary>
    /// <param name="this">Entity Framework Database.</param>
    /// <param name="cmdText">The command text to execute. For stored procedures, specify the stored procedure name. For tables, specify the table name.</param>
    /// <param name="parameters">The parameter for the command text.</param>
    /// <param name="commandType">Determine how the SqlCommand interprets the CommandText property.</param>
    /// <param name="readerAction">The action to perform on the reader.</param>
    public static void ExecuteReader(this Database @this, string cmdText, DbParameter[] parameters, CommandType commandType, Action<DbDataReader> readerAction)
    {
        // A null transaction leaves the context's current transaction in effect.
        @this.ExecuteReader(cmdText, parameters, commandType, null, readerAction);
    }

    #endregion ExecuteReader

    #region ExecuteScalar

    /// <summary>
    /// Provides ExecuteScalar for Entity Framework 4 and higher.
    /// </summary>
    /// <param name="this">Entity Framework Database.</param>
    /// <param name="commandFactory">The action to create the command.</param>
    /// <returns>The object represented by a constant.</returns>
    public static object ExecuteScalar(this Database @this, Action<DbCommand> commandFactory)
    {
        // The container wraps the context's connection and is disposed when the call ends. The
        // scalar result is fully read before disposal, so nothing depends on the connection
        // afterwards.
        using (EntityConnectionContainer connection = new EntityConnectionContainer((System.Data.Entity.DbContext)@this.GetDbContext()))
        {
            using (DbCommand cmd = connection.CreateCommand())
            {
                // Copies the context's timeout only when one is set. When it is null, the command
                // keeps the provider's default timeout.
                if (((IObjectContextAdapter)@this.GetDbContext()).ObjectContext.CommandTimeout != null)
                {
                    cmd.CommandTimeout = ((IObjectContextAdapter)@this.GetDbContext()).ObjectContext.CommandTimeout.Value;
                }
                // Enlists the command in any transaction already open on the context's connection.
                // Without this, a command on a connection with a pending local transaction would
                // be rejected by the provider.
                if (@this.GetDbTransaction() != null)
                {
                    cmd.Transaction = @this.GetDbTransaction();
                }
                // Runs after the defaults above, so the factory can override the timeout or
                // transaction. The factory must set CommandText at minimum.
                commandFactory(cmd);

                // Opens the connection only when it is closed. An already-open connection, and the
                // transaction on it, is reused as is.
                if (connection.State == ConnectionState.Closed)
                {
                    connection.Open();
                }
                return cmd.ExecuteScalar();
            }
        }
    }

    /// <summary>
    /// Provides ExecuteScalar for Entity Framework 4 and higher.
    /// </summary>
    /// <param name="this">Entity Framework Database.</param>
    /// <param name="cmdText">The command text to execute. For stored procedures, specify the stored procedure name. For tables, specify the table name.</param>
    /// <param name="parameters">The parameter for the command text.</param>
    /// <param name="commandType">Determine how the SqlCommand interprets the CommandText property.</param>
    /// <param name="transaction">The transaction used by the reader.</param>
    /// <returns>The object represented by a constant.</returns>
    public static object ExecuteScalar(this Database @this, string cmdText, DbParameter[] parameters, CommandType commandType, DbTransaction transaction)
    {
        // All string overloads funnel into here. Each fills in null parameters, CommandType.Text
        // or a null transaction for the arguments they omit.
        return @this.ExecuteScalar(cmd =>
        {
            cmd.CommandText = cmdText;
            cmd.CommandType = commandType;
            // An explicit transaction replaces the one picked up from the context. A null
            // transaction keeps the context's transaction rather than clearing it.
            if (transaction != null)
            {
                cmd.Transaction = transaction;
            }
            // Null parameters means no parameters. The same DbParameter instances are added to the
            // command, so they belong to this command while it is in use.
            if (parameters != null)
            {
                cmd.Parameters.AddRange(parameters);
            }
        });
    }

    /// <summary>
    /// Provides ExecuteScalar for Entity Framework 4 and higher.
    /// </summary>
    /// <param name="this">Entity Framework Database.</param>
    /// <param name="cmdText">The command text to execute. For stored procedures, specify the stored procedure name. For tables, specify the table name.</param>
    /// <returns>The object represented by a constant.</returns>
    public static object ExecuteScalar(this Database @this, string cmdText)
    {
        return @this.ExecuteScalar(cmdText, null, CommandType.Text, null);
    }

    /// <summary>
    /// Provides ExecuteScalar for Entity Framework 4 and higher.
    /// </summary>
    /// <param name="this">Entity Framework Database.</param>
    /// <param name="cmdText">The command text to execute. For stored procedures, specify the stored procedure name. For tables, specify the table name.</param>
    /// <param name="transaction">The transaction used by the reader.</param>
    /// <returns>The object represented by a constant.</returns>
    public static object ExecuteScalar(this Database @this, string cmdText, DbTransaction transaction)
    {
        return @this.ExecuteScalar(cmdText, null, CommandType.Text, transaction);
    }

    /// <summary>
    /// Provides ExecuteScalar for Entity Framework 4 and higher.
    /// </summary>
    /// <param name="this">Entity Framework Database.</param>
    /// <param name="cmdText">The command text to execute. For stored procedures, specify the stored procedure name. For tables, specify the table name.</param>
    /// <param name="commandType">Determine how the SqlCommand interprets the CommandText property.</param>
    /// <returns>The object represented by a constant.</returns>
    public static object ExecuteScalar(this Database @this, string cmdText, CommandType commandType)
    {
        return @this.ExecuteScalar(cmdText, null, commandType, null);
    }

    /// <summary>
    /// Provides ExecuteScalar for Entity Framework 4 and higher.
    /// </summary>
    /// <param name="this">Entity Framework Database.</param>
    /// <param name="cmdText">The command text to execute. For stored procedures, specify the stored procedure name. For tables, specify the table name.</param>
    /// <param name="commandType">Determine how the SqlCommand interprets the CommandText property.</param>
    /// <param name="transaction">The transaction used by the reader.</param>
    /// <returns>The object represented by a constant.</returns>
    public static object ExecuteScalar(this Database @this, string cmdText, CommandType commandType, DbTransaction transaction)
    {
        return @this.ExecuteScalar(cmdText, null, commandType, transaction);
    }

    /// <summary>
    /// Provides ExecuteScalar for Entity Framework 4 and higher.
    /// </summary>
    /// <param name="this">Entity Framework Database.</param>
    /// <param name="cmdText">The command text to execute. For stored procedures, specify the stored procedure name. For tables, specify the table name.</param>
    /// <param name="parameters">The parameter for the command text.</param>
    /// <returns>The object represented by a constant.</returns>
    public static object ExecuteScalar(this Database @this, string cmdText, DbParameter[] parameters)
    {
        return @this.ExecuteScalar(cmdText, parameters, CommandType.Text, null);
    }

    /// <summary>
    /// Provides ExecuteScalar for Entity Framework 4 and higher.
    /// </summary>
    /// <param name="this">Entity Framework Database.</param>
    /// <param name="cmdText">The command text to execute. For stored procedures, specify the stored procedure name. For tables, specify the table name.</param>
    /// <param name="parameters">The parameter for the command text.</param>
    /// <param name="transaction">The transaction used by the reader.</param>
    /// <returns>The object represented by a constant.</returns>
    public static object ExecuteScalar(this Database @this, string cmdText, DbParameter[] parameters, DbTransaction transaction)
    {
        return @this.ExecuteScalar(cmdText, parameters, CommandType.Text, transaction);
    }

    /// <summary>
    /// Provides ExecuteScalar for Entity Framework 4 and higher.
    /// </summary>
    /// <param name="this">Entity Framework Database.</param>
    /// <param name="cmdText">The command text to execute. For stored procedures, specify the stored procedure name. For tables, specify the table name.</param>
    /// <param name="parameters">The parameter for the command text.</param>
    /// <param name="commandType">Determine how the SqlCommand interprets the CommandText property.</param>
    /// <returns>The object represented by a constant.</returns>
    public static object ExecuteScalar(this Database @this, string cmdText, DbParameter[] parameters, CommandType commandType)
    {
        return @this.ExecuteScalar(cmdText, parameters, commandType, null);
    }

    #endregion ExecuteScalar

    #region ExecuteScalarAs<T>

    /// <summary>
    /// Provides ExecuteScalar for Entity Framework 4 and higher.
    /// </summary>
    /// <param name="this">Entity Framework Database.</param>
    /// <param name="commandFactory">The action to create the command.</param>
    /// <typeparam name="T">Type to cast the result to.</typeparam>
    /// <returns>The object represented by a constant.</returns>
    public static T ExecuteScalarAs<T>(this Database @this, Action<DbCommand> commandFactory)
    {
        using (EntityConnectionContainer connection = new EntityConnectionContainer((System.Data.Entity.DbContext)@this.GetDbContext()))
        {
            using (DbCommand cmd = connection.CreateCommand())
            {
                if (((IObjectContextAdapter)@this.GetDbContext()).ObjectContext.CommandTimeout != null)
                {
                    cmd.CommandTimeout = ((IObjectContextAdapter)@this.GetDbContext()).ObjectContext.CommandTimeout.Value;
                }
                if (@this.GetDbTransaction() != null)
                {
                    cmd.Transaction = @this.GetDbTransaction();
                }
                commandFactory(cmd);

                if (connection.State == ConnectionState.Closed)
                {
                    connection.Open();
                }
                // CastTo is applied to the raw scalar. A null or DBNull result, or one with no
                // rows, is handled by CastTo, not here.
                return ObjectConversionExtensions.CastTo<T>(cmd.ExecuteScalar());
            }
        }
    }

    /// <summary>
    /// Provides ExecuteScalar for Entity Framework 4 and higher.
    /// </summary>
    /// <param name="this">Entity Framework Database.</param>
    /// <param name="cmdText">The command text to execute. For stored procedures, specify the stored procedure name. For tables, specify the table name.</param>
    /// <param name="parameters">The parameter for the command text.</param>
    /// <param name="commandType">Determine how the SqlCommand interprets the CommandText property.</param>
    /// <param name="transaction">The transaction used by the reader.</param>
    /// <typeparam name="T">Type to cast the result to.</typeparam>
    /// <returns>The object represented by a constant.</returns>
    public static T ExecuteScalarAs<T>(this Database @this, string cmdText, DbParameter[] parameters, CommandType commandType, DbTransaction transaction)
    {
        return @this.ExecuteScalarAs<T>(cmd =>
        {
            cmd.CommandText = cmdText;
            cmd.CommandType = commandType;
            // Same rule as the untyped overload: a null transaction keeps the context's
            // transaction.
            if (transaction != null)
            {
                cmd.Transaction = transaction;
            }
            if (parameters != null)
            {
                cmd.Parameters.AddRange(parameters);
            }
        });
    }

    /// <summary>
    /// Provides ExecuteScalar for Entity Framework 4 and higher.
    /// </summary>
    /// <param name="this">Entity Framework Database.</param>
    /// <param name="cmdText">The command text to execute. For stored procedures, specify the stored procedure name. For tables, specify the table name.</param>
    /// <typeparam name="T">Type to cast the result to.</typeparam>
    /// <returns>The object represented by a constant.</returns>
    public static T ExecuteScalarAs<T>(this Database @this, string cmdText)
    {
        return @this.ExecuteScalarAs<T>(cmdText, null, CommandType.Text, null);
    }

    /// <summary>
    /// Provides ExecuteScalar for Entity Framework 4 and higher.
    /// </summary>
    /// <param name="this">Entity Framework Database.</param>
    /// <param name="cmdText">The command text to execute. For stored procedures, specify the stored procedure name. For tables, specify the table name.</param>
    /// <param name="transaction">The transaction used by the reader.</param>
    /// <typeparam name="T">Type to cast the result to.</typeparam>
    /// <returns>The object represented by a constant.</returns>
    public static T ExecuteScalarAs<T>(this Database @this, string cmdText, DbTransaction transaction)
    {
        return @this.ExecuteScalarAs<T>(cmdText, null, CommandType.Text, transaction);
    }

    /// <summary>
    /// Provides ExecuteScalar for Entity Framework 4 and higher.
    /// </summary>
    /// <param name="this">Entity Framework Database.</param>
    /// <param name="cmdText">The command text to execute. For stored procedures, specify the stored procedure name. For tables, specify the table name.</param>
    /// <param name="commandType">Determine how the SqlCommand interprets the CommandText property.</param>
    /// <typeparam name="T">Type to cast the result to.</typeparam>
    /// <returns>The object represented by a constant.</returns>
    public static T ExecuteScalarAs<T>(this Database @this, string cmdText, CommandType commandType)
    {
        return @this.ExecuteScalarAs<T>(cmdText, null, commandType, null);
    }

    /// <summary>
    /// Provides ExecuteScalar for Entity Framework 4 and higher.
    /// </summary>
    /// <param name="this">Entity Framework Database.</param>
    /// <param name="cmdText">The command text to execute. For stored procedures, specify the stored procedure name. For tables, specify the table name.</param>
    /// <param name="commandType">Determine how the SqlCommand interprets the CommandText property.</param>
    /// <param name="transaction">The transaction used by the reader.</param>
    /// <typeparam name="T">Type to cast the result to.</typeparam>
    /// <returns>The object represented by a constant.</returns>
    public static T ExecuteScalarAs<T>(this Database @this, string cmdText, CommandType commandType, DbTransaction transaction)
    {
        return @this.ExecuteScalarAs<T>(cmdText, null, commandType, transaction);
    }

    /// <summary>
    /// Provides ExecuteScalar for Entity Framework 4 and higher.
    /// </summary>
    /// <param name="this">Entity Framework Database.</param>
    /// <param name="cmdText">The command text to execute. For stored procedures, specify the stored procedure name. For tables, specify the table name.</param>
    /// <param name="parameters">The parameter for the command text.</param>
    /// <typeparam name="T">Type to cast the result to.</typeparam>
    /// <returns>The object represented by a constant.</returns>
    public static T ExecuteScalarAs<T>(this Database @this, string cmdText, DbParameter[] parameters)
    {
        return @this.ExecuteScalarAs<T>(cmdText, parameters, CommandType.Text, null);
    }

    /// <summary>
    /// Provides ExecuteScalar for Entity Framework 4 and higher.
    /// </summary>
    /// <param name="this">Entity Framework Database.</param>
    /// <param name="cmdText">The command text to execute. For stored procedures, specify the stored procedure name. For tables, specify the table name.</param>
    /// <param name="parameters">The parameter for the command text.</param>
    /// <param name="transaction">The transaction used by the reader.</param>
    /// <typeparam name="T">Type to cast the result to.</typeparam>
    /// <returns>The object represented by a constant.</returns>
    public static T ExecuteScalarAs<T>(this Database @this, string cmdText, DbParameter[] parameters, DbTransaction transaction)
    {
        return @this.ExecuteScalarAs<T>(cmdText, parameters, CommandType.Text, transaction);
    }

    /// <summary>
    /// Provides ExecuteScalar for Entity Framework 4 and higher.
    /// </summary>
    /// <param name="this">Entity Framework Database.</param>
    /// <param name="cmdText">The command text to execute. For stored procedures, specify the stored procedure name. For tables, specify the table name.</param>
    /// <param name="parameters">The parameter for the command text.</param>
    /// <param name="commandType">Determine how the SqlCommand interprets the CommandText property.</param>
    /// <typeparam name="T">Type to cast the result to.</typeparam>
    /// <returns>The object represented by a constant.</returns>
    public static T ExecuteScalarAs<T>(this Database @this, string cmdText, DbParameter[] parameters, CommandType commandType)
    {
        return @this.ExecuteScalarAs<T>(cmdText, parameters, commandType, null);
    }

    #endregion ExecuteScalarAs<T>

    #region ExecuteScalarTo<T>

    /// <summary>
    /// Provides ExecuteScalar for Entity Framework 4 and higher.
    /// </summary>
    /// <param name="this">Entity Framework Database.</param>
    /// <param name="commandFactory">The action to create the command.</param>
    /// <typeparam name="T">Type to convert the result to.</typeparam>
    /// <returns>The object represented by a constant.</returns>
    public static T ExecuteScalarTo<T>(this Database @this, Action<DbCommand> commandFactory)
    {
        using (EntityConnectionContainer connection = new EntityConnectionContainer((System.Data.Entity.DbContext)@this.GetDbContext()))
        {
            using (DbCommand cmd = connection.CreateCommand())
            {
                if (((IObjectContextAdapter)@this.GetDbContext()).ObjectContext.CommandTimeout != null)
                {
                    cmd.CommandTimeout = ((IObjectContextAdapter)@this.GetDbContext()).ObjectContext.CommandTimeout.Value;
                }
                if (@this.GetDbTransaction() != null)
                {
                    cmd.Transaction = @this.GetDbTransaction();
                }
                commandFactory(cmd);

                if (connection.State == ConnectionState.Closed)
                {
                    connection.Open();
                }
                // Unlike ExecuteScalarAs, this passes the result through ConvertValue, so a value
                // of a different type may be converted rather than just cast.
                return ObjectConversionExtensions.ConvertValue<T>(cmd.ExecuteScalar());
            }
        }
    }

    /// <summary>
    /// Provides ExecuteScalar for Entity Framework 4 and higher.
    /// </summary>
    /// <param name="this">Entity Framework Database.</param>
    /// <param name="cmdText">The command text to execute. For stored procedures, specify the stored procedure name. For tables, specify the table name.</param>
    /// <param name="parameters">The parameter for the command text.</param>
    /// <param name="commandType">Determine how the SqlCommand interprets the CommandText property.</param>
    /// <param name="transaction">The transaction used by the reader.</param>
    /// <typeparam name="T">Type to convert the result to.</typeparam>
    /// <returns>The object represented by a constant.</returns>
    public static T ExecuteScalarTo<T>(this Database @this, string cmdText, DbParameter[] parameters, CommandType commandType, DbTransaction transaction)
    {
        return @this.ExecuteScalarTo<T>(cmd =>
        {
            cmd.CommandText = cmdText;
            cmd.CommandType = commandType;
            // Same rule as the untyped overload: a null transaction keeps the context's
            // transaction.
            if (transaction != null)
            {
                cmd.Transaction = transaction;
            }
            if (parameters != null)
            {
                cmd.Parameters.AddRange(parameters);
            }
        });
    }

    /// <summary>
    /// Provides ExecuteScalar for Entity Framework 4 and higher.
    /// </summary>
    /// <param name="this">Entity Framework Database.</param>
    /// <param name="cmdText">The command text to execute. For stored procedures, specify the stored procedure name. For tables, specify the table name.</param>
    /// <typeparam name="T">Type to convert the result to.</typeparam>
    /// <returns>The object represented by a constant.</returns>
    public static T ExecuteScalarTo<T>(this Database @this, string cmdText)
    {
        return @this.ExecuteScalarTo<T>(cmdText, null, CommandType.Text, null);
    }

    /// <summary>
    /// Provides ExecuteScalar for Entity Framework 4 and higher.
    /// </summary>
    /// <param name="this">Entity Framework Database.</param>
    /// <param name="cmdText">The command text to execute. For stored procedures, specify the stored procedure name. For tables, specify the table name.</param>
    /// <param name="transaction">The transaction used by the reader.</param>
    /// <typeparam name="T">Type to convert the result to.</typeparam>
    /// <returns>The object represented by a constant.</returns>
    public static T ExecuteScalarTo<T>(this Database @this, string cmdText, DbTransaction transaction)
    {
        return @this.ExecuteScalarTo<T>(cmdText, null, CommandType.Text, transaction);
    }

    /// <summary>
    /// Provides ExecuteScalar for Entity Framework 4 and higher.
    /// </summary>
    /// <param name="this">Entity Framework Database.</param>
    /// <param name="cmdText">The command text to execute. For stored procedures, specify the stored procedure name. For tables, specify the table name.</param>
    /// <param name="commandType">Determine how the SqlCommand interprets the CommandText property.</param>
    /// <typeparam name="T">Type to convert the result to.</typeparam>
    /// <returns>The object represented by a constant.</returns>
    public static T ExecuteScalarTo<T>(this Database @this, string cmdText, CommandType commandType)
    {
        return @this.ExecuteScalarTo<T>(cmdText, null, commandType, null);
    }

    /// <summary>
    /// Provides ExecuteScalar for Entity Framework 4 and higher.
    /// </summary>
    /// <param name="this">Entity Framework Database.</param>
    /// <param name="cmdText">The command text to execute. For stored procedures, specify the stored procedure name. For tables, specify the table name.</param>
    /// <param name="commandType">Determine how the SqlCommand interprets the CommandText property.</param>
    /// <param name="transaction">The transaction used by the reader.</param>
    /// <typeparam name="T">Type to convert the result to.</typeparam>
    /// <returns>The object represented by a constant.</returns>
    public static T ExecuteScalarTo<T>(this Database @this, string cmdText, CommandType commandType, DbTransaction transaction)
    {
        return @this.ExecuteScalarTo<T>(cmdText, null, commandType, transaction);
    }

    /// <summary>
    /// Provides ExecuteScalar for Entity Framework 4 and higher.
    /// </summary>
    /// <param name="this">Entity Framework Database.</param>
    /// <param name="cmdText">The command text to execute. For stored procedures, specify the stored procedure name. For tables, specify the table name.</param>
    /// <param name="parameters">The parameter for the command text.</param>
    /// <typeparam name="T">Type to convert the result to.</typeparam>
    /// <returns>The object represented by a constant.</returns>
    public static T ExecuteScalarTo<T>(this Database @this, string cmdText, DbParameter[] parameters)
    {
        return @this.ExecuteScalarTo<T>(cmdText, parameters, CommandType.Text, null);
    }

    /// <summary>
    /// Provides ExecuteScalar for Entity Framework 4 and higher.
    /// </summary>
    /// <param name="this">Entity Framework Database.</param>
    /// <param name="cmdText">The command text to execute. For stored procedures, specify the stored procedure name. For tables, specify the table name.</param>
    /// <param name="parameters">The parameter for the command text.</param>
    /// <param name="transaction">The transaction used by the reader.</param>
    /// <typeparam name="T">Type to convert the result to.</typeparam>
    /// <returns>The object represented by a constant.</returns>
    public static T ExecuteScalarTo<T>(this Database @this, string cmdText, DbParameter[] parameters, DbTransaction transaction)
    {
        return @this.ExecuteScalarTo<T>(cmdText, parameters, CommandType.Text, transaction);
    }

    /// <summary>
    /// Provides ExecuteScalar for Entity Framework 4 and higher.
    /// </summary>
    /// <param name="this">Entity Framework Database.</param>
    /// <param name="cmdText">The command text to execute. For stored procedures, specify the stored procedure name. For tables, specify the table name.</param>
    /// <param name="parameters">The parameter for the command text.</param>
    /// <param name="commandType">Determine how the SqlCommand interprets the CommandText property.</param>
    /// <typeparam name="T">Type to convert the result to.</typeparam>
    /// <returns>The object represented by a constant.</returns>
    public static T ExecuteScalarTo<T>(this Database @this, string cmdText, DbParameter[] parameters, CommandType commandType)
    {
        return @this.ExecuteScalarTo<T>(cmdText, parameters, commandType, null);
    }

    #endregion ExecuteScalarTo<T>

    #region ExecuteXmlReader

    /// <summary>
    /// Provides ExecuteXmlReader for Entity Framework 4 and higher.
    /// </summary>
    /// <param name="this">Entity Framework Database.</param>
    /// <param name="commandFactory">The action to create the command.</param>
    /// <returns>An System.Xml.XmlReader object.</returns>
    public static XmlReader ExecuteXmlReader(this Database @this, Action<DbCommand> commandFactory)
    {
        // The provider is matched by type name. Only SQL Server's command type offers
        // ExecuteXmlReader, which requires the cast to SqlCommand below.
        if (@this.Connection.GetType().Name == "SqlConnection")
        {
            using (EntityConnectionContainer connection = new EntityConnectionContainer((System.Data.Entity.DbContext)@this.GetDbContext()))
            {
                using (DbCommand cmd = connection.CreateCommand())
                {
                    if (((IObjectContextAdapter)@this.GetDbContext()).ObjectContext.CommandTimeout != null)
                    {
                        cmd.CommandTimeout = ((IObjectContextAdapter)@this.GetDbContext()).ObjectContext.CommandTimeout.Value;
                    }
                    if (@this.GetDbTransaction() != null)
                    {
                        cmd.Transaction = @this.GetDbTransaction();
                    }
                    commandFactory(cmd);

                    if (connection.State == ConnectionState.Closed)
                    {
                        connection.Open();
                    }
                    // The cast holds because the check above limited this path to SqlConnection,
                    // so the container creates SqlCommand instances.
                    return ((SqlCommand)cmd).ExecuteXmlReader();
                }
            }
        }

        // Every other provider reaches this throw without opening a connection or creating a
        // command.
        throw new Exception("Unsupported Database");
    }

    /// <summary>
    /// Provides ExecuteXmlReader for Entity Framework 4 and higher.
    /// </summary>
    /// <param name="this">Entity Framework Database.</param>
    /// <param name="cmdText">The command text to execute. For stored procedures, specify the stored procedure name. For tables, specify the table name.</param>
    /// <param name="commandType">Determine how the SqlCommand interprets the CommandText property.</param>
    /// <param name="transaction">The transaction used by the reader.</param>
    /// <param name="parameters">The parameter for the command text.</param>
    /// <returns>An System.Xml.XmlReader object.</returns>
    public static XmlReader ExecuteXmlReader(this Database @this, string cmdText, DbParameter[] parameters, CommandType commandType, DbTransaction transaction)
    {
        return @this.ExecuteXmlReader(cmd =>
        {
            cmd.CommandText = cmdText;
            cmd.CommandType = commandType;
            // Same rule as the untyped overload: a null transaction keeps the context's
            // transaction.
            if (transaction != null)
            {
                cmd.Transaction = transaction;
            }
            if (parameters != null)
            {
                cmd.Parameters.AddRange(parameters);
            }
        });
    }

    /// <summary>
    /// Provides ExecuteXmlReader for Entity Framework 4 and higher.
    /// </summary>
    /// <param name="this">Entity Framework Database.</param>
    /// <param name="cmdText">The command text to execute. For stored procedures, specify the stored procedure name. For tables, specify the table name.</param>
    /// <returns>An System.Xml.XmlReader object.</returns>
    public static XmlReader ExecuteXmlReader(this Database @this, string cmdText)
    {
        return @this.ExecuteXmlReader(cmdText, null, CommandType.Text, null);
    }

    /// <summary>
    /// Provides ExecuteXmlReader for Entity Framework 4 and higher.
    /// </summary>
    /// <param name="this">Entity Framework Database.</param>
    /// <param name="cmdText">The command text to execute. For stored procedures, specify the stored procedure name. For tables, specify the table name.</param>
    /// <param name="transaction">The transaction used by the reader.</param>
    /// <returns>An System.Xml.XmlReader object.</returns>
    public static XmlReader ExecuteXmlReader(this Database @this, string cmdText, DbTransaction transaction)
    {
        return @this.ExecuteXmlReader(cmdText, null, CommandType.Text, transaction);
    }

    /// <summary>
    /// Provides ExecuteXmlReader for Entity Framework 4 and higher.
    /// </summary>
    /// <param name="this">Entity Framework Database.</param>
    /// <param name="cmdText">The command text to execute. For stored procedures, specify the stored procedure name. For tables, specify the table name.</param>
    /// <param name="commandType">Determine how the SqlCommand interprets the CommandText property.</param>
    /// <returns>An System.Xml.XmlReader object.</returns>
    public static XmlReader ExecuteXmlReader(this Database @this, string cmdText, CommandType commandType)
    {
        return @this.ExecuteXmlReader(cmdText, null, commandType, null);
    }

    /// <summary>
    /// Provides ExecuteXmlReader for Entity Framework 4 and higher.
    /// </summary>
    /// <param name="this">Entity Framework Database.</param>
    /// <param name="cmdText">The command text to execute. For stored procedures, specify the stored procedure name. For tables, specify the table name.</param>
    /// <param name="commandType">Determine how the SqlCommand interprets the CommandText property.</param>
    /// <param name="transaction">The transaction used by the reader.</param>
    /// <returns>An System.Xml.XmlReader object.</returns>
    public static XmlReader ExecuteXmlReader(this Database @this, string cmdText, CommandType commandType, DbTransaction transaction)
    {
        return @this.ExecuteXmlReader(cmdText, null, commandType, transaction);
    }

    /// <summary>
    /// Provides ExecuteXmlReader for Entity Framework 4 and higher.
    /// </summary>
    /// <param name="this">Entity Framework Database.</param>
    /// <param name="cmdText">The command text to execute. For stored procedures, specify the stored procedure name. For tables, specify the table name.</param>
    /// <param name="parameters">The parameter for the command text.</param>
    /// <returns>An System.Xml.XmlReader object.</returns>
    public static XmlReader ExecuteXmlReader(this Database @this, string cmdText, DbParameter[] parameters)
    {
        return @this.ExecuteXmlReader(cmdText, parameters, CommandType.Text, null);
    }

    /// <summary>
    /// Provides ExecuteXmlReader for Entity Framework 4 and higher.
    /// </summary>
    /// <param name="this">Entity Framework Database.</param>
    /// <param name="cmdText">The command text to execute. For stored procedures, specify the stored procedure name. For tables, specify the table name.</param>
    /// <param name="parameters">The parameter for the command text.</param>
    /// <param name="transaction">The transaction used by the reader.</param>
    /// <returns>An System.Xml.XmlReader object.</returns>
    public static XmlReader ExecuteXmlReader(this Database @this, string cmdText, DbParameter[] parameters, DbTransaction transaction)
    {
        return @this.ExecuteXmlReader(cmdText, parameters, CommandType.Text, transaction);
    }

    /// <summary>
    /// Provides ExecuteXmlReader for Entity Framework 4 and higher.
    /// </summary>
    /// <param name="this">Entity Framework Database.</param>
    /// <param name="cmdText">The command text to execute. For stored procedures, specify the stored procedure name. For tables, specify the table name.</param>
    /// <param name="parameters">The parameter for the command text.</param>
    /// <param name="commandType">Determine how the SqlCommand interprets the CommandText property.</param>
    /// <returns>An System.Xml.XmlReader object.</returns>
    public static XmlReader ExecuteXmlReader(this Database @this, string cmdText, DbParameter[] parameters, CommandType commandType)
    {
        return @this.ExecuteXmlReader(cmdText, parameters, commandType, null);
    }

    #endregion ExecuteXmlReader

    #region Get*

    /// <summary>
    /// Provides database object context for Entity Framework 4 and higher.
    /// </summary>
    /// <param name="this">Entity Framework Database.</param>
    /// <typeparam name="T">The TContext type of the <see cref="System.Data.Entity.DbContext"/> class.</typeparam>
    /// <returns>The object context.</returns>
    public static T GetContext<T>(this Database @this)
    {
        // Database keeps its internal context in a private field. The owning DbContext is held in
        // the private _owner field declared on that object's base type, so the lookup goes through
        // BaseType.
        object internalContext = @this.GetType().GetField("_internalContext", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(@this);
        // The cast is unchecked against T. Asking for a type the owner is not throws
        // InvalidCastException.
        return ((T)internalContext.GetType().BaseType.GetField("_owner", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(internalContext));
    }

    /// <summary>
    /// Provides database context for Entity Framework 4 and higher.
    /// </summary>
    /// <param name="this">Entity Framework Database.</param>
    /// <returns>The database context.</returns>
    public static System.Data.Entity.DbContext GetDbContext(this Database @this)
    {
        return @this.GetContext<System.Data.Entity.DbContext>();
    }

    /// <summary>
    /// Provides database connection for Entity Framework 4 and higher.
    /// </summary>
    /// <param name="this">Entity Framework Database.</param>
    /// <typeparam name="T">The T type of the <see cref="System.Data.Common.DbConnection"/> class.</typeparam>
    /// <returns>The connection object.</returns>
    public static T GetConnection<T>(this Database @this) where T : System.Data.Common.DbConnection
    {
        // Unchecked cast: asking for a connection type the context does not use throws
        // InvalidCastException.
        return ((T)@this.Connection);
    }

    /// <summary>
    /// Provides database transaction for Entity Framework 4 and higher.
    /// </summary>
    /// <param name="this">Entity Framework Database.</param>
    /// <returns>The database transaction.</returns>
    public static DbTransaction GetDbTransaction(this Database @this)
    {
        // Reads the store connection behind the context, not the EntityConnection wrapper, because
        // the transaction is tracked on the store connection.
        IDbConnection connection = @this.Connection;
        // A transaction can only exist on an open connection. Returning early also avoids
        // reflecting into a closed connection's internal state.
        if (connection.State != ConnectionState.Open)
        {
            return null;
        }

        // InnerConnection is a non-public member looked up by name. Providers without it fall
        // through to the null return, so for them no ambient transaction is detected.
        PropertyInfo property = @this.Connection.GetType()
            .GetProperty("InnerConnection", BindingFlags.NonPublic | BindingFlags.Instance);

        if (property != null)
        {
            object internalConnection = property.GetValue(connection, null);
            // Reads the transaction currently bound to the provider's internal connection through
            // non-public members. If the provider type lacks this property, the call below throws
            // rather than returning null.
            object internalTransaction = internalConnection.GetType().GetProperty("AvailableInternalTransaction", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(internalConnection, null);
            if (internalTransaction != null)
            {
                // The internal transaction's Parent is the public transaction object that user
                // code started. Returning it lets commands built here join that transaction.
                object transaction = internalTransaction.GetType().GetProperty("Parent", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(internalTransaction, null);

                // transaction is DbTransaction
                return ((DbTransaction)transaction);
            }
        }

        // Null means either no transaction is active or the provider exposes no InnerConnection.
        // Callers treat both cases as "run without a transaction".
        return null;
    }

    /// <summary>
    /// Provides database transaction for Entity Framework 4 and higher.
    /// </summary>
    /// <param name="this">Entity Framework Database.</param>
    /// <returns>The database transaction.</returns>
    public static DbTransaction GetDbTransaction(this EntityTransaction @this)
    {
        // A null receiver is allowed so the result of GetEntityTransaction can be chained directly
        // even when no transaction exists.
        if (@this == null)
        {
            return null;
        }

        // The store-level transaction sits in a private field of EntityTransaction. This is the
        // DbTransaction that raw commands must be given to join it.
        FieldInfo fieldStoreTransaction = @this.GetType().GetField("_storeTransaction", BindingFlags.Instance | BindingFlags.NonPublic);
        return ((DbTransaction)fieldStoreTransaction.GetValue(@this));
    }

    /// <summary>
    /// Provides entity connection for Entity Framework 4 and higher.
    /// </summary>
    /// <param name="this">Entity Framework Database.</param>
    /// <returns>The entity connection.</returns>
    public static EntityConnection GetEntityConnection(this Database @this)
    {
        object internalContext = @this.GetType().GetField("_internalContext", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(@this);
        // Goes through GetObjectContextWithoutDatabaseInitialization on the internal context
        // instead of the public ObjectContext path, so no initialization step runs just to reach
        // the connection.
        MethodInfo methodGetObjectContext = internalContext.GetType().GetMethod("GetObjectContextWithoutDatabaseInitialization", BindingFlags.Instance | BindingFlags.Public);
        object ctxt = methodGetObjectContext.Invoke(internalContext, null);
        return (EntityConnection)((System.Data.Objects.ObjectContext)ctxt).Connection;
    }

    /// <summary>
    /// Provides entity transaction for Entity Framework 4 and higher.
    /// </summary>
    /// <param name="this">Entity Framework Database.</param>
    /// <returns>The entity transaction.</returns>
    public static EntityTransaction GetEntityTransaction(this Database @this)
    {
        EntityConnection connection = @this.GetEntityConnection();
        // EntityConnection keeps its active EntityTransaction in a private field. It is null when
        // no transaction was started through the entity connection.
        FieldInfo fieldStoreTransaction = connection.GetType().GetField("_currentTransaction", BindingFlags.Instance | BindingFlags.NonPublic);
        return ((EntityTransaction)fieldStoreTransaction.GetValue(connection));
    }

    /// <summary>
    /// Provides database transaction for Entity Framework 4 and higher.
    /// </summary>
    /// <param name="this">Entity Framework Database.</param>
    /// <typeparam name="TTransaction">Type for the <see cref="System.Data.Common.DbTransaction"/>.</typeparam>
    /// <returns>The database transaction.</returns>
    public static TTransaction GetTransaction<TTransaction>(this Database @this) where TTransaction : System.Data.Common.DbTransaction
    {
        // A null transaction casts to null, so this returns null when none is active. A
        // transaction of another provider type throws InvalidCastException.
        return ((TTransaction)@this.GetDbTransaction());
    }

    /// <summary>
    /// Provides database transaction for Entity Framework 4 and higher.
    /// </summary>
    /// <param name="this">Entity Framework Database.</param>
    /// <typeparam name="TTransaction">Type for the <see cref="System.Data.Common.DbTransaction"/>.</typeparam>
    /// <returns>The database transaction.</returns>
    public static TTransaction GetTransaction<TTransaction>(this EntityTransaction @this) where TTransaction : System.Data.Common.DbTransaction
    {
        // A null EntityTransaction yields null through GetDbTransaction, and the cast keeps it
        // null.
        return ((TTransaction)@this.GetDbTransaction());
    }

    /// <summary>
    /// Provides string representation of the this for Entity Framework 4 and higher.
    /// </summary>
    /// <param name="this">Entity Framework EntityKey.</param>
    /// <returns>The string representation of the this.</returns>
    internal static string BuildKeyString(this EntityKey @this)
    {
        System.Text.StringBuilder result = new StringBuilder();
        // Builds a key text such as "EntitySet=Orders;Id=5;Line=2". Members appear in
        // EntityKeyValues order.
        result.Append("EntitySet=").Append(@this.EntitySetName);

        // Temporary keys have no key values, so only the "EntitySet=..." part is written for them.
        if (!@this.IsTemporary)
        {
            foreach (EntityKeyMember entityKeyValue in @this.EntityKeyValues)
            {
                result.Append(';');
                // Values are written with their default ToString. A null value appends nothing,
                // giving "Id=".
                result.Append(entityKeyValue.Key).Append("=").Append(entityKeyValue.Value);
            }
        }

        return result.ToString();
    }

    #endregion Get*
}
