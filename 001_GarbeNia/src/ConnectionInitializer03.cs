	/*
	 * Chooses the connection for a bulk operation: the supplied one, else the factory's, else one
	 * built from the context connection string. Ownership follows whether this class opened it.
	 */
	using System.Data.Common;
	using GarbeNia;

	internal class ConnectionInitializer03 : ConnectionHolder
	{
		public ConnectionInitializer03(BulkOperation operation)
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
				// Reached only for a non-empty connection string; when none of the three sources
				// is present, Connection stays null and Dispose does nothing.
				this.Connection = ConnectionFactory.CreateMySqlConnection();
				this.Connection.ConnectionString = operation.Context.ConnectionString;
				this.Connection.Open();
				this.OwnsConnection = true;
			}
		}
	}
