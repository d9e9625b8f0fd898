	/*
	 * Takes the operation's own connection or the factory's connection, opening and owning the
	 * factory's only if it is closed. With neither, construction throws, because there is no
	 * connection-string fallback.
	 */
	using System;
	using System.Data.Common;
	using GarbeNia;

	internal class ConnectionInitializer09 : ConnectionHolder
	{
		public ConnectionInitializer09(BulkOperation operation)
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
			else
			{
				throw new Exception("Missing Effort Connection");
			}
		}
	}
