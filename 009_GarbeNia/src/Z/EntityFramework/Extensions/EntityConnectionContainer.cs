namespace Z.EntityFramework.Extensions
{
    using System;
    using System.Data;
    using System.Data.Common;
    using System.Data.Entity;
    using System.Threading;
    using System.Threading.Tasks;

    /// <summary>
    /// Represents a connection container that shares the context's connection and transaction.
    /// </summary>
    public class EntityConnectionContainer : IDisposable
    {
        /// <summary>
        /// True only when Open or OpenAsync found the connection closed; Dispose then closes it
        /// again.
        /// </summary>
        internal bool OwnsConnection;
        private DbContext context;
        private DbConnection connection;
        private DbTransaction transaction;

        /// <summary>
        /// Gets or sets the entity framework context.
        /// </summary>
        /// <value>The context.</value>
        public DbContext Context
        {
            get { return this.context; }
            internal set { this.context = value; }
        }

        /// <summary>
        /// Gets or sets the database connection.
        /// </summary>
        /// <value>The connection.</value>
        public DbConnection Connection
        {
            get { return this.connection; }
            internal set { this.connection = value; }
        }

        /// <summary>
        /// Gets or sets the database transaction.
        /// </summary>
        /// <value>The transaction.</value>
        public DbTransaction Transaction
        {
            get { return this.transaction; }
            internal set { this.transaction = value; }
        }

        /// <summary>
        /// Gets the state.
        /// </summary>
        /// <value>The state.</value>
        public ConnectionState State
        {
            get { return this.Connection.State; }
        }

        /// <summary>
        /// Initializes a new instance of the EntityConnectionContainer class.
        /// </summary>
        /// <param name="context">The context.</param>
        public EntityConnectionContainer(DbContext context)
        {
            this.Context = context;

            // The connection and transaction are read once here, so a transaction begun on the
            // context later is not seen by this container.
            this.Connection = context.Database.Connection;
            this.Transaction = DatabaseExtensions.GetDbTransaction(context.Database);
        }

        /// <summary>
        /// Closes the connection if it was opened by this container.
        /// </summary>
        public void Dispose()
        {
            // Close the connection if it was opened here
            if (this.OwnsConnection)
                DbContextExtensions.CloseOwnedConnection(this.Connection, this.Context);
        }

        /// <summary>
        /// Open the connection. The action is done only if the connection is closed.
        /// </summary>
        public void Open()
        {
            // A connection that is already open (or opening) is left as is and is not closed on
            // Dispose.
            this.OwnsConnection = this.Connection.State == ConnectionState.Closed;

            // Open the connection if it's not
            if (this.OwnsConnection)
                DbContextExtensions.OpenConnection(this.Connection, this.Context);
        }

        /// <summary>
        /// Open the connection asynchrounously. The action is done only if the connection is closed.
        /// </summary>
        public Task OpenAsync(CancellationToken cancellationToken = default(CancellationToken))
        {
            // Set before returning the task, so Dispose closes the connection even if the
            // asynchronous open has not completed.
            this.OwnsConnection = this.Connection.State == ConnectionState.Closed;

            // Open the connection if it's not
            if (this.OwnsConnection)
                return DbContextExtensions.OpenConnectionAsync(this.Connection, this.Context, cancellationToken);

            // Completed task for the case where nothing needs to be opened.
            return Task.FromResult(true);
        }

        /// <summary>
        /// Create a command attached to the connection.
        /// </summary>
        /// <returns>Returns a new command attached to the connection.</returns>
        public DbCommand CreateCommand()
        {
            // Created on the shared connection; the caller owns and disposes the command.
            DbCommand command = this.Connection.CreateCommand();
            // The command joins the context's transaction, which may be null when none is active.
            command.Transaction = this.Transaction;

            return command;
        }
    }
}
