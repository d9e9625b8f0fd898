	/*
	 * Resolves a bulk operation's connection, trying the supplied connection, the factory and then
	 * the context connection string. It takes ownership only of a connection it opened.
	 */
	using System.Data.Common;
	using GarbeNia;

	internal class ConnectionInitializer04 : ConnectionHolder
	{
		public ConnectionInitializer04(BulkOperation operation)
		{
			if (operation.Connection != null)
			{
				this.Connection = operation.Connection;
			}
			else if (operation.ConnectionFactory != null)
			{
				this.Connection = operation.ConnectionFactory();

				// Only a factory connection that comes back closed is opened here, and only then
				// is it disposed along with the holder.
				if (this.Connection.State != System.Data.ConnectionState.Open)
				{
					this.Connection.Open();
					this.OwnsConnection = true;
				}
			}
			else if (!string.IsNullOrEmpty(operation.Context.ConnectionString))
			{
				this.Connection = ConnectionFactory.CreateOracleDataAccessConnection();
				this.Connection.ConnectionString = operation.Context.ConnectionString;
				this.Connection.Open();
				this.OwnsConnection = true;
			}
		}
	}
