	using System.Data.Common;
	using GarbeNia;

	/// <summary>
	/// The SQL Server connection: the operation's connection, then its factory, then a new
	/// SqlClient connection built from the context's connection string.
	/// </summary>
	internal class ConnectionInitializer11 : ConnectionHolder
	{
		public ConnectionInitializer11(BulkOperation operation)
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
				this.Connection = ConnectionFactory.CreateConnection(operation);
				this.Connection.ConnectionString = operation.Context.ConnectionString;
				this.Connection.Open();
				this.OwnsConnection = true;
			}
		}
	}
