namespace Z.EntityFramework.Extensions
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Data.Common;
    using System.Data.Entity;
    using System.Data.Entity.Infrastructure;
    using System.Data.EntityClient;
    using System.Data.Objects;
    using System.Data.SqlClient;
    using System.IO;
    using System.Reflection;
    using System.Text;
    using System.Xml;

    /// <summary>
    /// A database extensions.
    /// </summary>
    public static partial class DatabaseExtensions
    {
        /// <summary>An Database extension method that executes the scalar operation.</summary>
        /// <param name="this">Entity Framework Database.</param>
        /// <param name="cmdText">The command text.</param>
        /// <param name="parameters">the parameters.</param>
        /// <param name="commandType">the command type.</param>
        /// <param name="transaction">the transaction.</param>
        /// <returns>
        /// An object.
        /// </returns>
        public static object ExecuteScalar(this Database @this, string cmdText, DbParameter[] parameters, CommandType commandType, DbTransaction transaction)
        {
            return @this.ExecuteScalar(x =>
            {
                // The text and command type are set on every call. A null transaction or null
                // parameter array leaves the command as it already is.
                x.CommandText = cmdText;
                x.CommandType = commandType;

                // When transaction is null, the command keeps whatever transaction it already has.
                if (transaction != null)
                {
                    x.Transaction = transaction;
                }

                // A null array adds nothing. AddRange adds the parameters in array order, and a
                // given parameter object normally cannot belong to two commands at once.
                if (parameters != null)
                {
                    x.Parameters.AddRange(parameters);
                }
            });
        }

        /// <summary>An Database extension method that executes the scalar operation.</summary>
        /// <param name="this">Entity Framework Database.</param>
        /// <param name="cmdText">The command text.</param>
        /// <returns>
        /// An object.
        /// </returns>
        public static object ExecuteScalar(this Database @this, string cmdText)
        {
            // Defaults to plain text, with no parameters and no explicit transaction.
            return ExecuteScalar(@this, cmdText, null, CommandType.Text, null);
        }

        /// <summary>An Database extension method that executes the scalar operation.</summary>
        /// <param name="this">Entity Framework Database.</param>
        /// <param name="cmdText">The command text.</param>
        /// <param name="transaction">The transaction.</param>
        /// <returns>
        /// An object.
        /// </returns>
        public static object ExecuteScalar(this Database @this, string cmdText, DbTransaction transaction)
        {
            // Defaults to plain text with no parameters. The transaction is used only when it is
            // non-null.
            return ExecuteScalar(@this, cmdText, null, CommandType.Text, transaction);
        }

        /// <summary>An Database extension method that executes the scalar operation.</summary>
        /// <param name="this">Entity Framework Database.</param>
        /// <param name="cmdText">The command text.</param>
        /// <param name="commandType">the command type.</param>
        /// <returns>
        /// An object.
        /// </returns>
        public static object ExecuteScalar(this Database @this, string cmdText, CommandType commandType)
        {
            // Uses the given command type, with no parameters and no explicit transaction.
            return ExecuteScalar(@this, cmdText, null, commandType, null);
        }

        /// <summary>An Database extension method that executes the scalar operation.</summary>
        /// <param name="this">Entity Framework Database.</param>
        /// <param name="cmdText">The command text.</param>
        /// <param name="commandType">the command type.</param>
        /// <param name="transaction">Specifies the transaction.</param>
        /// <returns>
        /// An object.
        /// </returns>
        public static object ExecuteScalar(this Database @this, string cmdText, CommandType commandType, DbTransaction transaction)
        {
            return ExecuteScalar(@this, cmdText, null, commandType, transaction);
        }

        /// <summary>An Database extension method that executes the scalar operation.</summary>
        /// <param name="this">Entity Framework Database.</param>
        /// <param name="cmdText">The command text.</param>
        /// <param name="parameters">the parameters.</param>
        /// <returns>
        /// An object.
        /// </returns>
        public static object ExecuteScalar(this Database @this, string cmdText, DbParameter[] parameters)
        {
            return ExecuteScalar(@this, cmdText, parameters, CommandType.Text, null);
        }

        /// <summary>An Database extension method that executes the scalar operation.</summary>
        /// <param name="this">Entity Framework Database.</param>
        /// <param name="cmdText">The command text.</param>
        /// <param name="parameters">the parameters.</param>
        /// <param name="transaction">the transaction.</param>
        /// <returns>
        /// An object.
        /// </returns>
        public static object ExecuteScalar(this Database @this, string cmdText, DbParameter[] parameters, DbTransaction transaction)
        {
            return ExecuteScalar(@this, cmdText, parameters, CommandType.Text, transaction);
        }

        /// <summary>An Database extension method that executes the scalar operation.</summary>
        /// <param name="this">Entity Framework Database.</param>
        /// <param name="cmdText">The command text.</param>
        /// <param name="parameters">the parameters.</param>
        /// <param name="commandType">the command type.</param>
        /// <returns>
        /// An object.
        /// </returns>
        public static object ExecuteScalar(this Database @this, string cmdText, DbParameter[] parameters, CommandType commandType)
        {
            return ExecuteScalar(@this, cmdText, parameters, commandType, null);
        }

        /// <summary>An Database extension method that executes the scalar as operation.</summary>
        /// <typeparam name="T">Generic type parameter.</typeparam>
        /// <param name="this">Entity Framework database.</param>
        /// <param name="commandFactory">The command factory.</param>
        /// <returns>
        /// A T.
        /// </returns>
        public static T ExecuteScalarAs<T>(this Database @this, Action<DbCommand> commandFactory)
        {
            using (EntityConnectionContainer conn = new EntityConnectionContainer(@this.GetDbContext()))
            {
                using (var cmd = conn.CreateCommand())
                {
                    // A null ObjectContext.CommandTimeout means no timeout was set on the session,
                    // so the command keeps the provider's default. Only an explicit value is
                    // copied across.
                    if (((IObjectContextAdapter)@this.GetDbContext()).ObjectContext.CommandTimeout.HasValue)
                    {
                        cmd.CommandTimeout = ((IObjectContextAdapter)@this.GetDbContext()).ObjectContext.CommandTimeout.Value;
                    }

                    // When the session has an open transaction, it is attached before the factory
                    // runs. Otherwise the command would fail on a connection that has a pending
                    // local transaction.
                    if (@this.GetDbTransaction() != null)
                    {
                        cmd.Transaction = @this.GetDbTransaction();
                    }

                    // The factory runs after the timeout and transaction are set, so anything it
                    // assigns, such as an explicit transaction, replaces those defaults.
                    commandFactory(cmd);

                    // The connection is opened only when it is not already open. This reuses an
                    // open session connection, along with any transaction on it.
                    if (conn.State != ConnectionState.Open)
                    {
                        conn.Open();
                    }

                    // The raw scalar is passed to CastTo<T>, whereas ExecuteScalarTo uses
                    // ConvertValue<T>. Those two helpers are the only difference between the two
                    // families of methods.
                    return ObjectExtensions.CastTo<T>(cmd.ExecuteScalar());
                }
            }
        }

        /// <summary>An Database extension method that executes the scalar as operation.</summary>
        /// <typeparam name="T">Generic type parameter.</typeparam>
        /// <param name="this">Entity Framework Database.</param>
        /// <param name="cmdText">The command text.</param>
        /// <param name="parameters">the parameters.</param>
        /// <param name="commandType">the command type.</param>
        /// <param name="transaction">the transaction.</param>
        /// <returns>
        /// A T.
        /// </returns>
        public static T ExecuteScalarAs<T>(this Database @this, string cmdText, DbParameter[] parameters, CommandType commandType, DbTransaction transaction)
        {
            return @this.ExecuteScalarAs<T>(x =>
            {
                // The caller's text and command type are applied after the session timeout and
                // transaction have already been set on the command.
                x.CommandText = cmdText;
                x.CommandType = commandType;

                // Only a non-null transaction replaces the session transaction attached in
                // ExecuteScalarAs(Action).
                if (transaction != null)
                {
                    x.Transaction = transaction;
                }

                // A null parameter array means the command has no parameters.
                if (parameters != null)
                {
                    x.Parameters.AddRange(parameters);
                }
            });
        }

        /// <summary>An Database extension method that executes the scalar as operation.</summary>
        /// <typeparam name="T">Specifies the type to be returned.</typeparam>
        /// <param name="this">Entity Framework Database.</param>
        /// <param name="cmdText">The command text.</param>
        /// <returns>
        /// A T.
        /// </returns>
        public static T ExecuteScalarAs<T>(this Database @this, string cmdText)
        {
            // Defaults to plain text, with no parameters and no explicit transaction, so the
            // session transaction applies.
            return ExecuteScalarAs<T>(@this, cmdText, null, CommandType.Text, null);
        }

        /// <summary>An Database extension method that executes the scalar as operation.</summary>
        /// <typeparam name="T">Generic type parameter.</typeparam>
        /// <param name="this">Entity Framework Database.</param>
        /// <param name="cmdText">The command text.</param>
        /// <param name="transaction">The transaction.</param>
        /// <returns>
        /// A T.
        /// </returns>
        public static T ExecuteScalarAs<T>(this Database @this, string cmdText, DbTransaction transaction)
        {
            return ExecuteScalarAs<T>(@this, cmdText, null, CommandType.Text, transaction);
        }

        /// <summary>An Database extension method that executes the scalar as operation.</summary>
        /// <typeparam name="T">Generic type parameter.</typeparam>
        /// <param name="this">Entity Framework Database.</param>
        /// <param name="cmdText">The command text.</param>
        /// <param name="commandType">the command type.</param>
        /// <returns>
        /// A T.
        /// </returns>
        public static T ExecuteScalarAs<T>(this Database @this, string cmdText, CommandType commandType)
        {
            return ExecuteScalarAs<T>(@this, cmdText, null, commandType, null);
        }

        /// <summary>An Database extension method that executes the scalar as operation.</summary>
        /// <typeparam name="T">Generic type parameter.</typeparam>
        /// <param name="this">Entity Framework Database.</param>
        /// <param name="cmdText">The command text.</param>
        /// <param name="commandType">the command type.</param>
        /// <param name="transaction">Specifies the transaction.</param>
        /// <returns>
        /// A T.
        /// </returns>
        public static T ExecuteScalarAs<T>(this Database @this, string cmdText, CommandType commandType, DbTransaction transaction)
        {
            return ExecuteScalarAs<T>(@this, cmdText, null, commandType, transaction);
        }

        /// <summary>An Database extension method that executes the scalar as operation.</summary>
        /// <typeparam name="T">Generic type parameter.</typeparam>
        /// <param name="this">Entity Framework Database.</param>
        /// <param name="cmdText">The command text.</param>
        /// <param name="parameters">the parameters.</param>
        /// <returns>
        /// A T.
        /// </returns>
        public static T ExecuteScalarAs<T>(this Database @this, string cmdText, DbParameter[] parameters)
        {
            return ExecuteScalarAs<T>(@this, cmdText, parameters, CommandType.Text, null);
        }

        /// <summary>An Database extension method that executes the scalar as operation.</summary>
        /// <typeparam name="T">Specifies the type to be returned.</typeparam>
        /// <param name="this">Entity Framework Database.</param>
        /// <param name="cmdText">The command text.</param>
        /// <param name="parameters">the parameters.</param>
        /// <param name="transaction">the transaction.</param>
        /// <returns>
        /// A T.
        /// </returns>
        public static T ExecuteScalarAs<T>(this Database @this, string cmdText, DbParameter[] parameters, DbTransaction transaction)
        {
            return ExecuteScalarAs<T>(@this, cmdText, parameters, CommandType.Text, transaction);
        }

        /// <summary>An Database extension method that executes the scalar as operation.</summary>
        /// <typeparam name="T">Specifies the type to be returned.</typeparam>
        /// <param name="this">Entity Framework Database.</param>
        /// <param name="cmdText">The command text.</param>
        /// <param name="parameters">the parameters.</param>
        /// <param name="commandType">the command type.</param>
        /// <returns>
        /// A T.
        /// </returns>
        public static T ExecuteScalarAs<T>(this Database @this, string cmdText, DbParameter[] parameters, CommandType commandType)
        {
            return ExecuteScalarAs<T>(@this, cmdText, parameters, commandType, null);
        }

        /// <summary>An Database extension method that executes the scalar to operation.</summary>
        /// <typeparam name="T">Generic type parameter.</typeparam>
        /// <param name="this">Entity Framework database.</param>
        /// <param name="commandFactory">The command factory.</param>
        /// <returns>
        /// A T.
        /// </returns>
        public static T ExecuteScalarTo<T>(this Database @this, Action<DbCommand> commandFactory)
        {
            using (EntityConnectionContainer conn = new EntityConnectionContainer(@this.GetDbContext()))
            {
                using (var cmd = conn.CreateCommand())
                {
                    // The same rule applies as in ExecuteScalarAs: a session timeout is copied
                    // only when it has a value.
                    if (((IObjectContextAdapter)@this.GetDbContext()).ObjectContext.CommandTimeout.HasValue)
                    {
                        cmd.CommandTimeout = ((IObjectContextAdapter)@this.GetDbContext()).ObjectContext.CommandTimeout.Value;
                    }

                    // The session transaction is attached first, so the factory can still replace
                    // it.
                    if (@this.GetDbTransaction() != null)
                    {
                        cmd.Transaction = @this.GetDbTransaction();
                    }

                    // The factory is applied last, so its settings take precedence over the
                    // session defaults.
                    commandFactory(cmd);

                    // An already-open session connection is reused and is not reopened.
                    if (conn.State != ConnectionState.Open)
                    {
                        conn.Open();
                    }

                    // ConvertValue<T> is applied to the raw scalar, which is the difference from
                    // ExecuteScalarAs<T>.
                    return ObjectExtensions.ConvertValue<T>(cmd.ExecuteScalar());
                }
            }
        }

        /// <summary>An Database extension method that executes the scalar to operation.</summary>
        /// <typeparam name="T">Specifies the type to be returned.</typeparam>
        /// <param name="this">Entity Framework database.</param>
        /// <param name="cmdText">The command text.</param>
        /// <param name="parameters">the parameters.</param>
        /// <param name="commandType">the command type.</param>
        /// <param name="transaction">the transaction.</param>
        /// <returns>
        /// A T.
        /// </returns>
        public static T ExecuteScalarTo<T>(this Database @this, string cmdText, DbParameter[] parameters, CommandType commandType, DbTransaction transaction)
        {
            return @this.ExecuteScalarTo<T>(x =>
            {
                // The caller's text and command type are applied after the session defaults are
                // set.
                x.CommandText = cmdText;
                x.CommandType = commandType;

                // Only a non-null transaction replaces the session transaction.
                if (transaction != null)
                {
                    x.Transaction = transaction;
                }

                // A null parameter array adds nothing.
                if (parameters != null)
                {
                    x.Parameters.AddRange(parameters);
                }
            });
        }

        /// <summary>An Database extension method that executes the scalar to operation.</summary>
        /// <typeparam name="T">Generic type parameter.</typeparam>
        /// <param name="this">Entity Framework database.</param>
        /// <param name="cmdText">The command text.</param>
        /// <returns>
        /// A T.
        /// </returns>
        public static T ExecuteScalarTo<T>(this Database @this, string cmdText)
        {
            // Defaults to plain text, with no parameters and no explicit transaction, so the
            // session transaction applies.
            return ExecuteScalarTo<T>(@this, cmdText, null, CommandType.Text, null);
        }

        /// <summary>An Database extension method that executes the scalar to operation.</summary>
        /// <typeparam name="T">Generic type parameter.</typeparam>
        /// <param name="this">Entity Framework database.</param>
        /// <param name="cmdText">The command text.</param>
        /// <param name="transaction">The transaction.</param>
        /// <returns>
        /// A T.
        /// </returns>
        public static T ExecuteScalarTo<T>(this Database @this, string cmdText, DbTransaction transaction)
        {
            return ExecuteScalarTo<T>(@this, cmdText, null, CommandType.Text, transaction);
        }

        /// <summary>An Database extension method that executes the scalar to operation.</summary>
        /// <typeparam name="T">Generic type parameter.</typeparam>
        /// <param name="this">Entity Framework database.</param>
        /// <param name="cmdText">The command text.</param>
        /// <param name="commandType">the command type.</param>
        /// <returns>
        /// A T.
        /// </returns>
        public static T ExecuteScalarTo<T>(this Database @this, string cmdText, CommandType commandType)
        {
            return ExecuteScalarTo<T>(@this, cmdText, null, commandType, null);
        }

        /// <summary>An Database extension method that executes the scalar to operation.</summary>
        /// <typeparam name="T">Generic type parameter.</typeparam>
        /// <param name="this">Entity Framework database.</param>
        /// <param name="cmdText">The command text.</param>
        /// <param name="commandType">the command type.</param>
        /// <param name="transaction">Specifies the transaction.</param>
        /// <returns>
        /// A T.
        /// </returns>
        public static T ExecuteScalarTo<T>(this Database @this, string cmdText, CommandType commandType, DbTransaction transaction)
        {
            return ExecuteScalarTo<T>(@this, cmdText, null, commandType, transaction);
        }

        /// <summary>An Database extension method that executes the scalar to operation.</summary>
        /// <typeparam name="T">Generic type parameter.</typeparam>
        /// <param name="this">Entity Framework database.</param>
        /// <param name="cmdText">The command text.</param>
        /// <param name="parameters">the parameters.</param>
        /// <returns>
        /// A T.
        /// </returns>
        public static T ExecuteScalarTo<T>(this Database @this, string cmdText, DbParameter[] parameters)
        {
            return ExecuteScalarTo<T>(@this, cmdText, parameters, CommandType.Text, null);
        }

        /// <summary>An Database extension method that executes the scalar to operation.</summary>
        /// <typeparam name="T">Generic type parameter.</typeparam>
        /// <param name="this">Entity Framework database.</param>
        /// <param name="cmdText">The command text.</param>
        /// <param name="parameters">the parameters.</param>
        /// <param name="transaction">the transaction.</param>
        /// <returns>
        /// A T.
        /// </returns>
        public static T ExecuteScalarTo<T>(this Database @this, string cmdText, DbParameter[] parameters, DbTransaction transaction)
        {
            return ExecuteScalarTo<T>(@this, cmdText, parameters, CommandType.Text, transaction);
        }

        /// <summary>An Database extension method that executes the scalar to operation.</summary>
        /// <typeparam name="T">Specifies the type to be returned.</typeparam>
        /// <param name="this">Entity Framework database.</param>
        /// <param name="cmdText">The command text.</param>
        /// <param name="parameters">the parameters.</param>
        /// <param name="commandType">the command type.</param>
        /// <returns>
        /// A T.
        /// </returns>
        public static T ExecuteScalarTo<T>(this Database @this, string cmdText, DbParameter[] parameters, CommandType commandType)
        {
            return ExecuteScalarTo<T>(@this, cmdText, parameters, commandType, null);
        }

        /// <summary>An Database extension method that executes the XML reader operation.</summary>
        /// <param name="this">Entity Framework database.</param>
        /// <param name="commandFactory">The command factory.</param>
        /// <returns>
        /// An XmlReader.
        /// </returns>
        public static XmlReader ExecuteXmlReader(this Database @this, Action<DbCommand> commandFactory)
        {
            // The provider is recognised by the runtime type name only, so any connection class
            // whose name is exactly "SqlConnection" passes, and every other provider reaches the
            // exception below.
            if (@this.Connection.GetType().Name == "SqlConnection")
            {
                using (EntityConnectionContainer conn = new EntityConnectionContainer(@this.GetDbContext()))
                {
                    using (var cmd = conn.CreateCommand())
                    {
                        // The session timeout is copied only when it is set.
                        if (((IObjectContextAdapter)@this.GetDbContext()).ObjectContext.CommandTimeout.HasValue)
                        {
                            cmd.CommandTimeout = ((IObjectContextAdapter)@this.GetDbContext()).ObjectContext.CommandTimeout.Value;
                        }

                        // The session transaction is attached before the factory runs, so an
                        // explicit transaction from the factory wins.
                        if (@this.GetDbTransaction() != null)
                        {
                            cmd.Transaction = @this.GetDbTransaction();
                        }

                        commandFactory(cmd);

                        // The connection is opened only when it is not already open.
                        if (conn.State != ConnectionState.Open)
                        {
                            conn.Open();
                        }

                        // The cast to SqlCommand assumes that the container creates SqlClient
                        // commands for a SqlConnection. ExecuteXmlReader exists only on
                        // SqlCommand, not on DbCommand.
                        using (XmlReader reader = ((SqlCommand)cmd).ExecuteXmlReader())
                        {
                            return CopyXmlToMemory(reader);
                        }
                    }
                }
            }

            // Any connection that failed the name check above ends here.
            throw new Exception("Unsupported Database");
        }

        /// <summary>
        /// Copies the reader's content into memory, so the returned reader stays readable after the
        /// command and connection are released.
        /// </summary>
        internal static XmlReader CopyXmlToMemory(XmlReader xmlReader)
        {
            var builder = new StringBuilder();
            using (var writer = XmlWriter.Create(builder, new XmlWriterSettings { ConformanceLevel = ConformanceLevel.Fragment }))
            {
                xmlReader.Read();
                while (!xmlReader.EOF)
                {
                    writer.WriteNode(xmlReader, true);
                }
            }

            return XmlReader.Create(new StringReader(builder.ToString()), new XmlReaderSettings { ConformanceLevel = ConformanceLevel.Fragment });
        }

        /// <summary>An Database extension method that executes the XML reader operation.</summary>
        /// <param name="this">Entity Framework Database.</param>
        /// <param name="cmdText">The command text.</param>
        /// <param name="parameters">the parameters.</param>
        /// <param name="commandType">the command type.</param>
        /// <param name="transaction">the transaction.</param>
        /// <returns>
        /// An XmlReader.
        /// </returns>
        public static XmlReader ExecuteXmlReader(this Database @this, string cmdText, DbParameter[] parameters, CommandType commandType, DbTransaction transaction)
        {
            return @this.ExecuteXmlReader(x =>
            {
                // The caller's text and command type are applied after the session defaults are
                // set.
                x.CommandText = cmdText;
                x.CommandType = commandType;

                // Only a non-null transaction replaces the session transaction.
                if (transaction != null)
                {
                    x.Transaction = transaction;
                }

                // A null parameter array adds nothing.
                if (parameters != null)
                {
                    x.Parameters.AddRange(parameters);
                }
            });
        }

        /// <summary>An Database extension method that executes the XML reader operation.</summary>
        /// <param name="this">Entity Framework database.</param>
        /// <param name="cmdText">The command text.</param>
        /// <returns>
        /// An XmlReader.
        /// </returns>
        public static XmlReader ExecuteXmlReader(this Database @this, string cmdText)
        {
            // Defaults to plain text, with no parameters and no explicit transaction, so the
            // session transaction applies.
            return ExecuteXmlReader(@this, cmdText, null, CommandType.Text, null);
        }

        /// <summary>An Database extension method that executes the XML reader operation.</summary>
        /// <param name="this">Entity Framework database.</param>
        /// <param name="cmdText">The command text.</param>
        /// <param name="transaction">The transaction.</param>
        /// <returns>
        /// An XmlReader.
        /// </returns>
        public static XmlReader ExecuteXmlReader(this Database @this, string cmdText, DbTransaction transaction)
        {
            return ExecuteXmlReader(@this, cmdText, null, CommandType.Text, transaction);
        }

        /// <summary>An Database extension method that executes the XML reader operation.</summary>
        /// <param name="this">Entity Framework database.</param>
        /// <param name="cmdText">The command text.</param>
        /// <param name="commandType">the command type.</param>
        /// <returns>
        /// An XmlReader.
        /// </returns>
        public static XmlReader ExecuteXmlReader(this Database @this, string cmdText, CommandType commandType)
        {
            return ExecuteXmlReader(@this, cmdText, null, commandType, null);
        }

        /// <summary>An Database extension method that executes the XML reader operation.</summary>
        /// <param name="this">Entity Framework database.</param>
        /// <param name="cmdText">The command text.</param>
        /// <param name="commandType">the command type.</param>
        /// <param name="transaction">Specifies the transaction.</param>
        /// <returns>
        /// An XmlReader.
        /// </returns>
        public static XmlReader ExecuteXmlReader(this Database @this, string cmdText, CommandType commandType, DbTransaction transaction)
        {
            return ExecuteXmlReader(@this, cmdText, null, commandType, transaction);
        }

        /// <summary>An Database extension method that executes the XML reader operation.</summary>
        /// <param name="this">Entity Framework database.</param>
        /// <param name="cmdText">The command text.</param>
        /// <param name="parameters">the parameters.</param>
        /// <returns>
        /// An XmlReader.
        /// </returns>
        public static XmlReader ExecuteXmlReader(this Database @this, string cmdText, DbParameter[] parameters)
        {
            return ExecuteXmlReader(@this, cmdText, parameters, CommandType.Text, null);
        }

        /// <summary>An Database extension method that executes the XML reader operation.</summary>
        /// <param name="this">Entity Framework database.</param>
        /// <param name="cmdText">The command text.</param>
        /// <param name="parameters">the parameters.</param>
        /// <param name="transaction">the transaction.</param>
        /// <returns>
        /// An XmlReader.
        /// </returns>
        public static XmlReader ExecuteXmlReader(this Database @this, string cmdText, DbParameter[] parameters, DbTransaction transaction)
        {
            return ExecuteXmlReader(@this, cmdText, parameters, CommandType.Text, transaction);
        }

        /// <summary>An Database extension method that executes the XML reader operation.</summary>
        /// <param name="this">Entity Framework database.</param>
        /// <param name="cmdText">The command text.</param>
        /// <param name="parameters">the parameters.</param>
        /// <param name="commandType">the command type.</param>
        /// <returns>
        /// An XmlReader.
        /// </returns>
        public static XmlReader ExecuteXmlReader(this Database @this, string cmdText, DbParameter[] parameters, CommandType commandType)
        {
            return ExecuteXmlReader(@this, cmdText, parameters, commandType, null);
        }

        /// <summary>DbConnection extension method that gets a connection.</summary>
        /// <typeparam name="T">Generic type parameter.</typeparam>
        /// <param name="this">Entity Framework Database.</param>
        /// <returns>
        /// The connection.
        /// </returns>
        public static T GetConnection<T>(this Database @this) where T : DbConnection
        {
            // This is a direct cast, so asking for a connection type other than the actual store
            // connection throws InvalidCastException.
            return (T)(@this.Connection);
        }

        /// <summary>DbConnection extension method that gets a context.</summary>
        /// <typeparam name="T">Generic type parameter.</typeparam>
        /// <param name="this">Entity Framework Database.</param>
        /// <returns>
        /// The context.
        /// </returns>
        public static T GetContext<T>(this Database @this)
        {
            // Reads the private "_internalContext" field of the Entity Framework Database by
            // reflection, because the owning context is not public on Database. If the field is
            // renamed, GetField returns null and the chained GetValue throws
            // NullReferenceException.
            object internalContext = @this.GetType().GetField("_internalContext", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(@this);

            // "_owner" is looked up on BaseType because the runtime type of the internal context
            // is a subclass, and the field is declared one level up. The result is cast to T, so T
            // must be a type the context can be cast to, or InvalidCastException is thrown.
            return (T)internalContext.GetType().BaseType.GetField("_owner", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(internalContext);
        }

        /// <summary>
        /// DbConnection extension method that gets the database context.
        /// </summary>
        /// <param name="this">Entity Framework database.</param>
        /// <returns>
        /// The database context.
        /// </returns>
        public static DbContext GetDbContext(this Database @this)
        {
            // Uses the same reflection path as GetContext<T>. Every ExecuteScalarAs,
            // ExecuteScalarTo and ExecuteXmlReader call goes through here several times, so a
            // change to this lookup affects all of them.
            object internalContext = @this.GetType().GetField("_internalContext", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(@this);

            // The owner is cast to DbContext. This only succeeds when the Database was obtained
            // from a DbContext.
            return (DbContext)internalContext.GetType().BaseType.GetField("_owner", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(internalContext);
        }

        /// <summary>
        /// DbConnection extension method that gets a transaction.
        /// </summary>
        /// <param name="this">Entity Framework Database.</param>
        /// <returns>
        /// The transaction.
        /// </returns>
        public static DbTransaction GetDbTransaction(this Database @this)
        {
            object objectInternalConnection = null;
            object objectTransaction = null;

            var connection = @this.Connection;
            // A closed connection cannot carry a transaction, so a closed connection yields null
            // without any reflection.
            if (connection.State == ConnectionState.Open)
            {
                // InnerConnection is a non-public property of the store connection. When the
                // provider's connection type has no such property, the result is null rather than
                // an exception.
                var propertyConnectionInfo = @this.Connection.GetType().GetProperty("InnerConnection", BindingFlags.Instance | BindingFlags.NonPublic);
                if (propertyConnectionInfo != null)
                {
                    objectInternalConnection = propertyConnectionInfo.GetValue(connection, null);

                    // On the inner connection object, AvailableInternalTransaction holds the
                    // internal transaction currently open on that connection, or null when there
                    // is none.
                    var entityConnectionAvailableInternalTransactionPropertyInfo = objectInternalConnection.GetType().GetProperty("AvailableInternalTransaction", BindingFlags.Instance | BindingFlags.NonPublic);
                    objectTransaction = entityConnectionAvailableInternalTransactionPropertyInfo.GetValue(objectInternalConnection, null);

                    if (objectTransaction != null)
                    {
                        // The internal transaction's non-public "Parent" property is the public
                        // DbTransaction that wraps it. That wrapper is what a command's
                        // Transaction property must be given.
                        var entitytransactionParentPropertyInfo = objectTransaction.GetType().GetProperty("Parent", BindingFlags.Instance | BindingFlags.NonPublic);
                        return (DbTransaction)entitytransactionParentPropertyInfo.GetValue(objectTransaction, null);
                    }
                }

                // Reached when the connection is open but exposes no inner connection, or has no
                // active transaction.
                return null;
            }

            return null;
        }

        /// <summary>An EntityTransaction extension method that gets a database transaction.</summary>
        /// <param name="this">Entity Framework EntityTransaction.</param>
        /// <returns>
        /// The db transaction.
        /// </returns>
        public static DbTransaction GetDbTransaction(this EntityTransaction @this)
        {
            // A null EntityTransaction gives a null result, so callers can pass the result of
            // GetEntityTransaction straight through.
            if (@this == null)
            {
                return null;
            }

            // The EntityTransaction keeps the store-level transaction in the private
            // "_storeTransaction" field. Commands created on the store connection need that one,
            // not the EntityTransaction itself.
            return (DbTransaction)@this.GetType().GetField("_storeTransaction", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(@this);
        }

        /// <summary>
        /// Database extension method that gets entity connection.
        /// </summary>
        /// <param name="this">Entity Framework database.</param>
        /// <returns>
        /// The entity connection.
        /// </returns>
        public static EntityConnection GetEntityConnection(this Database @this)
        {
            var internalContext = @this.GetType().GetField("_internalContext", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(@this);
            // GetObjectContextWithoutDatabaseInitialization is used so that fetching the
            // connection does not trigger database initialization as a side effect.
            return (EntityConnection)((ObjectContext)internalContext.GetType().GetMethod("GetObjectContextWithoutDatabaseInitialization", BindingFlags.Instance | BindingFlags.Public).Invoke(internalContext, null)).Connection;
        }

        /// <summary>
        /// Database extension method that gets entity transaction.
        /// </summary>
        /// <param name="this">Entity Framework database.</param>
        /// <returns>
        /// The entity transaction.
        /// </returns>
        public static EntityTransaction GetEntityTransaction(this Database @this)
        {
            EntityConnection entityConnection = @this.GetEntityConnection();
            // "_currentTransaction" is null when no transaction has been begun on the
            // EntityConnection, so this method can return null.
            return (EntityTransaction)entityConnection.GetType().GetField("_currentTransaction", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(entityConnection);
        }

        /// <summary>DbConnection extension method that gets a transaction.</summary>
        /// <typeparam name="TTransaction">Type of the transaction.</typeparam>
        /// <param name="this">Entity Framework Database.</param>
        /// <returns>
        /// The transaction.
        /// </returns>
        public static TTransaction GetTransaction<TTransaction>(this Database @this) where TTransaction : DbTransaction
        {
            // A null transaction casts to null. A transaction of a different type throws
            // InvalidCastException.
            return (TTransaction)@this.GetDbTransaction();
        }

        /// <summary>An EntityTransaction extension method that gets a database transaction.</summary>
        /// <typeparam name="TTransaction">Generic type parameter.</typeparam>
        /// <param name="this">Entity Framework EntityTransaction.</param>
        /// <returns>
        /// The transaction.
        /// </returns>
        public static TTransaction GetTransaction<TTransaction>(this EntityTransaction @this) where TTransaction : DbTransaction
        {
            // A null EntityTransaction returns null through GetDbTransaction, and the cast of null
            // to TTransaction succeeds.
            return (TTransaction)@this.GetDbTransaction();
        }

        /// <summary>
        /// Gets the id of the item for a EntityKey.
        /// </summary>
        /// <param name="this">The EntityKey this method applies to.</param>
        /// <returns>The id of the item.</returns>
        internal static string EntityKeyToString(this EntityKey @this)
        {
            var result = new StringBuilder();
            // For a set "Orders" with key Id=5, the result is "EntitySet=OrdersId=5;". No
            // separator is written after the set name, and each key member ends with ';'.
            result.Append("EntitySet=").Append(@this.EntitySetName);

            // A temporary key has no key values yet, so only the "EntitySet=..." part is produced.
            if (!@this.IsTemporary)
            {
                EntityKeyMember[] entityKeyMembers = @this.EntityKeyValues;
                foreach (EntityKeyMember entityKeyMember in entityKeyMembers)
                {
                    // Key values are appended with their default string form. A composite key such
                    // as A=1, B=2 produces "A=1;B=2;" in EntityKeyValues order.
                    result.Append(entityKeyMember.Key).Append("=").Append(entityKeyMember.Value);
                    result.Append(';');
                }
            }

            return result.ToString();
        }
    }
}
