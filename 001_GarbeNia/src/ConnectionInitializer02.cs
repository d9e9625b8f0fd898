	/*
	 * Resolves a bulk operation's connection from the supplied connection, the factory or the
	 * context connection string, in that order. It owns only a connection it opens itself.
	 */
	using System.Data.Common;
	using GarbeNia;

	internal class ConnectionInitializer02 : ConnectionHolder
	{
		public ConnectionInitializer02(BulkOperation operation)
		{
			if (operation.Connection != null)
			{
				this.Connection = operation.Connection;
			}
			else if (operation.ConnectionFactory != null)
			{
				this.Connection = operation.ConnectionFactory();

				// A factory connection that arrives already open is left unowned, so disposing
				// this holder does not close it.
				if (this.Connection.State != System.Data.ConnectionState.Open)
				{
					this.Connection.Open();
					this.OwnsConnection = true;
				}
			}
			else if (!string.IsNullOrEmpty(operation.Context.ConnectionString))
			{
				this.Connection = ConnectionFactory.CreateDevartMySqlConnection();
				this.Connection.ConnectionString = operation.Context.ConnectionString;
				this.Connection.Open();
				this.OwnsConnection = true;
			}
		}
	}
