	/*
	 * Picks a bulk operation's connection from the supplied connection, then the factory, then the
	 * context connection string. It marks ownership only for connections it opened itself.
	 */
	using System.Data.Common;
	using GarbeNia;

	internal class ConnectionInitializer01 : ConnectionHolder
	{
		public ConnectionInitializer01(BulkOperation operation)
		{
			if (operation.Connection != null)
			{
				this.Connection = operation.Connection;
			}
			else if (operation.ConnectionFactory != null)
			{
				this.Connection = operation.ConnectionFactory();

				if (this.Connection.State != System.Data.ConnectionState.Open)
				{
					this.Connection.Open();
					this.OwnsConnection = true;
				}
			}
			else if (!string.IsNullOrEmpty(operation.Context.ConnectionString))
			{
				var conn = ConnectionFactory.CreateConnection(operation);
				conn.ConnectionString = operation.Context.ConnectionString;
				// The connection string goes on the raw connection before wrapping, and the
				// wrapper is what gets opened and later disposed.
				this.Connection = ConnectionFactory.WrapWithGlimpse(conn);
				this.Connection.Open();
				this.OwnsConnection = true;
			}
		}
	}
