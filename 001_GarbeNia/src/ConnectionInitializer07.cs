	/*
	 * Gives a bulk operation its connection: the supplied one, else the factory's, else one
	 * created from the context connection string. Ownership is taken only for a connection opened
	 * here.
	 */
	using System.Data.Common;
	using GarbeNia;

	internal class ConnectionInitializer07 : ConnectionHolder
	{
		public ConnectionInitializer07(BulkOperation operation)
		{
			if (operation.Connection != null)
			{
				this.Connection = operation.Connection;
			}
			else if (operation.ConnectionFactory != null)
			{
				this.Connection = operation.ConnectionFactory();

				// An already-open factory connection is used as is and stays unowned, so the
				// caller must close it.
				if (this.Connection.State != System.Data.ConnectionState.Open)
				{
					this.Connection.Open();
					this.OwnsConnection = true;
				}
			}
			else if (!string.IsNullOrEmpty(operation.Context.ConnectionString))
			{
				this.Connection = ConnectionFactory.CreateDevartPostgreSqlConnection();
				this.Connection.ConnectionString = operation.Context.ConnectionString;
				this.Connection.Open();
				this.OwnsConnection = true;
			}
		}
	}
