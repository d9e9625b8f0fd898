	/*
	 * Resolves a bulk operation's connection like the other initializers, but opens it inside a
	 * loop bounded by the operation's RetryCount and paced by RetryInterval. A supplied connection
	 * is used as is. A closed factory connection, or one built from the context connection string,
	 * is opened with logging around each attempt when logging is required, and is then owned.
	 * Transient DbExceptions are retried, while other failures are logged and rethrown.
	 */
	using System;
	using System.Data.Common;
	using GarbeNia;
	using System.Threading;

	internal class RetryingConnectionInitializer : ConnectionHolder
	{
		public RetryingConnectionInitializer(BulkOperation operation)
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
					// The retry counter counts failed transient attempts; the loop leaves through
					// break on success or by throwing.
					var retry = 0;
					while (retry <= operation.RetryCount)
					{
						try
						{
							if (operation.IsLoggingRequired())
							{
								operation.LogConnectionOpening(this.CurrentConnection);
							}
							this.Connection.Open();
							if (operation.IsLoggingRequired())
							{
								operation.LogConnectionCompleted(this.CurrentConnection);
							}
							break;
						}
						catch (DbException ex)
						{
							// A transient error is retried only when RetryCount is positive; with
							// RetryCount 0 it falls through to the non-transient path and is
							// rethrown unchanged.
							if (TransientErrorExtensions.IsTransientError(ex) && operation.RetryCount > 0)
							{
								// At most RetryCount retries are made: with RetryCount 3,
								// attempts run at retry 0, 1, 2 and 3, and the fourth transient
								// failure throws the wrapped exception.
								if (retry < operation.RetryCount)
								{
									if (operation.IsLoggingRequired())
									{
										operation.LogRetry(ex, operation.RetryInterval);
									}
									// A zero RetryInterval retries immediately without sleeping.
									if (operation.RetryInterval != default(TimeSpan))
									{
										Thread.Sleep(operation.RetryInterval);
									}
									retry++;
									continue;
								}
								// Once the retries run out, the last transient error becomes the
								// inner exception of a new one that reports the configured count.
								var exception = new Exception(string.Format("The number of retry (RetryCount property) allowed for transient error is exceeded: {0}. See the inner exception for details.", operation.RetryCount), ex);
								if (operation.IsLoggingRequired())
								{
									operation.LogException(exception);
								}
								throw exception;
							}
							// Non-transient errors are logged as command errors and rethrown with
							// their original stack.
							if (operation.IsLoggingRequired())
							{
								operation.LogCommandError(ex);
							}
							throw;
						}
					}
					// After the loop breaks on a successful Open, the connection is owned and
					// disposed with this holder, while an already-open factory connection never
					// gets here.
					this.OwnsConnection = true;
				}
			}
			else if (!string.IsNullOrEmpty(operation.Context.ConnectionString))
			{
				// Here the connection is always created by this class, so unlike the factory
				// branch it is opened and owned unconditionally.
				this.Connection = ConnectionFactory.CreateConnection(operation);
				this.Connection.ConnectionString = operation.Context.ConnectionString;
				var retry = 0;
				while (retry <= operation.RetryCount)
				{
					try
					{
						if (operation.IsLoggingRequired())
						{
							operation.LogConnectionOpening(this.CurrentConnection);
						}
						this.Connection.Open();
						if (operation.IsLoggingRequired())
						{
							operation.LogConnectionCompleted(this.CurrentConnection);
						}
						break;
					}
					catch (DbException ex)
					{
						if (TransientErrorExtensions.IsTransientError(ex) && operation.RetryCount > 0)
						{
							// Same bound as the factory branch: RetryCount 3 gives four attempts
							// in total.
							if (retry < operation.RetryCount)
							{
								if (operation.IsLoggingRequired())
								{
									operation.LogRetry(ex, operation.RetryInterval);
								}
								if (operation.RetryInterval != default(TimeSpan))
								{
									Thread.Sleep(operation.RetryInterval);
								}
								retry++;
								continue;
							}
							var exception = new Exception(string.Format("The number of retry (RetryCount property) allowed for transient error is exceeded: {0}. See the inner exception for details.", operation.RetryCount), ex);
							if (operation.IsLoggingRequired())
							{
								operation.LogException(exception);
							}
							throw exception;
						}
						if (operation.IsLoggingRequired())
						{
							operation.LogCommandError(ex);
						}
						throw;
					}
				}
				this.OwnsConnection = true;
			}
		}

		/// <summary>
		/// Exposes the held connection to the logging calls, which receive it before and after each
		/// Open attempt.
		/// </summary>
		public DbConnection CurrentConnection
		{
			get { return this.Connection; }
		}
	}
