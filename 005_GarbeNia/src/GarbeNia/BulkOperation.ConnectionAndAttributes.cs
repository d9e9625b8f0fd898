/*
 * Works out which database provider a BulkOperation uses and checks that its connection settings
 * are usable, then reads mapping values from custom attributes by reflection. TryOpenSqlServer
 * tests SQL Server by opening a short-timeout connection, first through the System.Data.SqlClient
 * builder and then through the Microsoft.Data.SqlClient one, and throws if both fail.
 * DetectProviderFromConfig instead maps the configured provider name to a ProviderType. Each
 * Validate method throws a plain Exception when its connection rule is broken. The TryGet helpers
 * find an attribute by matching text in its ToString() output rather than by its type, and read
 * one property from it through reflection.
 */
using System;
using System.Configuration;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Reflection;
using System.Linq.Expressions;
using System.Transactions;
using GarbeNia.Internal;

namespace GarbeNia
{
	public partial class BulkOperation:IDisposable
	{
		internal void TryOpenSqlServer()
		{
			bool valid = false;
			// An explicit ConnectionString takes precedence; the context's string is only the
			// fallback.
			var connectionString = !string.IsNullOrEmpty(ConnectionString) ? ConnectionString : Context.ConnectionString;
			// This is set before either attempt, so it stays true even when both attempts fail and
			// the method throws.
			Context.TriedSqlServerProvider = true;

			try
			{
				// The builder type is loaded by name from an assembly located at runtime, so it is
				// held as dynamic and its properties are bound late. If the type is missing, the
				// chained call throws, and the empty catch below sends control to the second
				// attempt.
				dynamic builder = ProviderAssemblyLocator.GetSqlClientAssembly(this)
					.GetType("System.Data.SqlClient.SqlConnectionStringBuilder").GetConstructor(new[] { typeof(string) }).Invoke(new object[] { connectionString });
				// A one-second timeout keeps the test short when no server answers.
				builder.ConnectTimeout = 1;
				// The rebuilt string carries the shortened timeout into the test connection.
				var resolveConnectionStringResult = builder.ConnectionString;
				// The connection is opened only as a test and disposed at once. Reaching the next
				// line without an exception is what marks the provider as SQL Server.
				using (var basicConnection = global::ConnectionFactory.CreateSqlConnection(this))
				{
					basicConnection.ConnectionString = resolveConnectionStringResult;
					basicConnection.Open();
				}
				this.Provider = ProviderType.SqlServer;
				valid = true;
			}
			catch (Exception) { }

			if (!valid)
			{
				try
				{
					// The flag is raised before this attempt and lowered again in the catch, so it
					// stays true only when the Microsoft client actually connected.
					Context.IsMicrosoftSqlClient = true;
					dynamic builder = ProviderAssemblyLocator.GetSqlClientAssembly(this)
						.GetType("Microsoft.Data.SqlClient.SqlConnectionStringBuilder").GetConstructor(new[] { typeof(string) }).Invoke(new object[] { connectionString });
					builder.ConnectTimeout = 1;
					var resolveConnectionStringResult = builder.ConnectionString;
					using (var basicConnection = global::ConnectionFactory.CreateSqlConnection(this))
					{
						basicConnection.ConnectionString = resolveConnectionStringResult;
						basicConnection.Open();
					}
					this.Provider = ProviderType.SqlServer;
					valid = true;
				}
				catch (Exception)
				{
					Context.IsMicrosoftSqlClient = false;
				}
			}

			// Both clients failed to open a connection, so no provider could be inferred.
			if (!valid)
			{
				throw new Exception("The Provider could not be resolved. You must explicitly set the Provider.");
			}
		}


		private void DetectProviderFromConfig()
		{
			// Trim and invariant lowercasing make the match ignore case and surrounding spaces, so
			// " System.Data.SqlClient " becomes "system.data.sqlclient". The code expects
			// ConnectionName to exist in configuration, which ValidateConnectionName checks.
			var currentProvider = ConfigurationManager.ConnectionStrings[ConnectionName].ProviderName.Trim().ToLower_InvariantCulture_Core();

			switch (currentProvider)
			{
				case "system.data.sqlclient":
					Provider = ProviderType.SqlServer;
					break;

				case "microsoft.data.sqlclient":
					Context.IsMicrosoftSqlClient = true;
					Provider = ProviderType.SqlServer;
					break;

				default:

					// Prefix matches also accept longer invariant names that start with a known
					// provider. PostgreSQL accepts either "npgsql" or "postgresql".
					if (currentProvider.StartsWith_InvariantCulture_Core("system.data.sqlserverce"))
					{
						Provider = ProviderType.SqlServerCompact;
					}
					else if (currentProvider.StartsWith_InvariantCulture_Core("mysql.data.mysqlclient"))
					{
						Provider = ProviderType.MySql;
					}
					else if (currentProvider.StartsWith_InvariantCulture_Core("devart.data.mysql"))
					{
						Provider = ProviderType.MySqlDevArt;
					}
					else if (currentProvider.StartsWith_InvariantCulture_Core("mysqlconnector"))
					{
						Provider = ProviderType.MySqlConnector;
					}
					else if (currentProvider.StartsWith_InvariantCulture_Core("system.data.sqlite"))
					{
						Provider = ProviderType.SQLite;
					}
					else if (currentProvider.StartsWith_InvariantCulture_Core("microsoft.data.sqlite"))
					{
						Provider = ProviderType.SQLiteMicrosoft;
					}
					else if (currentProvider.StartsWith_InvariantCulture_Core("devart.data.sqlite"))
					{
						Provider = ProviderType.SQLiteDevArt;
					}
					else if (currentProvider.StartsWith_InvariantCulture_Core("firebirdsql.data.firebirdclient"))
					{
						Provider = ProviderType.Firebird;
					}
					else if (currentProvider.StartsWith_InvariantCulture_Core("oracle.dataaccess.client"))
					{
						Provider = ProviderType.Oracle;
					}
					else if (currentProvider.StartsWith_InvariantCulture_Core("oracle.manageddataaccess.client"))
					{
						Provider = ProviderType.OracleManaged;
					}
					else if (currentProvider.StartsWith_InvariantCulture_Core("devart.data.oracle"))
					{
						Provider = ProviderType.OracleDevArt;
					}
					else if (currentProvider.StartsWith_InvariantCulture_Core("npgsql") || currentProvider.StartsWith_InvariantCulture_Core("postgresql"))
					{
						Provider = ProviderType.PostgreSql;
					}
					else if (currentProvider.StartsWith_InvariantCulture_Core("devart.data.postgresql"))
					{
						Provider = ProviderType.PostgreSqlDevArt;
					}

					// If no prefix matches, Provider keeps whatever value it already had.
					break;
			}
		}

		private void ValidateDynamicConnection()
		{
			// This passes when at least one of the three dynamic sources is set. An existing
			// Connection2 alone does not satisfy it.
			if (!(!string.IsNullOrEmpty(ConnectionString) || !string.IsNullOrEmpty(ConnectionName) || (ConnectionFactory2 != null)))
			{
				throw new Exception("The Connection must be created dynamically. You must set a valid _connectionString, ConnectionName or ConnectionFactory");
			}
		}

		private void ValidateExclusiveConnection()
		{
			// The sources are checked in order. hasConnection records whether an earlier source
			// was seen, and sameConnection turns false at the second one. With Connection2 and
			// ConnectionName set, ConnectionName finds hasConnection already true and the method
			// throws. With only ConnectionFactory2 set, sameConnection = !false and it passes.
			// With no source at all it also passes, because ValidateConnectionPresent covers that
			// case.
			var sameConnection = true;
			var hasConnection = Connection2 != null;

			if (!string.IsNullOrEmpty(ConnectionString))
			{
				sameConnection = !hasConnection;
				hasConnection = true;
			}

			if (sameConnection)
			{
				if (!string.IsNullOrEmpty(ConnectionName))
				{
					sameConnection = !hasConnection;
					hasConnection = true;
				}
			}

			if (sameConnection)
			{
				if (ConnectionFactory2 != null)
				{
					sameConnection = !hasConnection;
				}
			}


			if (!sameConnection)
			{
				throw new Exception("The Connection must be exclusive. You can only set one connection at a time.");
			}
		}

		private void ValidateConnectionName()
		{
			// The name is looked up among the application's configured connection strings.
			if (ConfigurationManager.ConnectionStrings[ConnectionName] == null)
			{
				throw new Exception("The ConnectionName doesn't exists. You must specify a valid ConnectionName.");
			}
		}

		private void ValidateConnectionPresent()
		{
			if ((Connection2 == null) && string.IsNullOrEmpty(ConnectionString) && string.IsNullOrEmpty(ConnectionName) && (ConnectionFactory2 == null))
			{
				throw new Exception("The Connection cannot be null. You must specify a valid Connection, _connectionString, ConnectionName or ConnectionFactory.");
			}
		}

		private void ValidateConnectionOpen()
		{
			// This assumes Connection2 is not null. ValidateConnectionPresent does not guarantee
			// that, because a string, name or factory also satisfies it.
			if (Connection2.State != ConnectionState.Open)
			{
				throw new Exception("The Connection State is invalid. The Connection State must be open.");
			}
		}


		internal static bool TryGetTypeName(System.Reflection.MemberInfo member, out string value)
		{
			value = null;
			// GetCustomAttributes(false) ignores inherited attributes. Exactly one match is
			// required, so zero or two matches return false.
			var customAttributes = member.GetCustomAttributes(false).Where(q => q.ToString().Contains("BulkTableColumnOrder")).ToArray();
			if (customAttributes.Length == 1)
			{
				var customAttribute = customAttributes[0];
				var propertyInfoTypeName = customAttribute.GetType().GetProperty("TypeName");


				if (propertyInfoTypeName != null)
				{
					var propertyValueTypeName = propertyInfoTypeName.GetValue(customAttribute, null);
					if (propertyValueTypeName != null)
					{
						// An empty TypeName is treated the same as a missing one.
						if (!string.IsNullOrEmpty(propertyValueTypeName.ToString()))
						{
							value = propertyValueTypeName.ToString();
							return true;
						}
					}
				}
			}
			return false;
		}


		internal static bool TryGetValueAttribute(System.Reflection.MemberInfo member, out object value)
		{
			value = null;
			// Any non-null Value is returned unchanged as an object. There is no empty-string
			// check here, so "" counts as a default value.
			var customAttributes = member.GetCustomAttributes(false).Where(q => q.ToString().Contains("BulkTableDefaultValue")).ToArray();
			if (customAttributes.Length == 1)
			{
				var customAttribute = customAttributes[0];
				var propertyInfoValue = customAttribute.GetType().GetProperty("Value");

				if (propertyInfoValue != null)
				{
					var propertyValueValue = propertyInfoValue.GetValue(customAttribute, null);
					if (propertyValueValue != null)
					{
						value = propertyValueValue;
						return true;
					}
				}
			}
			return false;
		}

		internal static bool TryGetLengthAttribute(System.Reflection.MemberInfo member, out int value)
		{
			value = -1;
			var customAttributes = member.GetCustomAttributes(false).Where(q => q.ToString().Contains("BulkTableLength")).ToArray();
			if (customAttributes.Length == 1)
			{
				var customAttribute = customAttributes[0];
				var propertyInfoValue = customAttribute.GetType().GetProperty("Length");

				if (propertyInfoValue != null)
				{
					var propertyValueValue = propertyInfoValue.GetValue(customAttribute, null);
					if (propertyValueValue != null)
					{
						if (!string.IsNullOrEmpty(propertyValueValue.ToString()))
						{
							// The method returns true whenever the text is non-empty. TryParse
							// writes 0 to value when the text isn't an integer: "12" gives 12, and
							// "abc" gives 0 while still returning true.
							int.TryParse(propertyValueValue.ToString(), out value);
							return true;
						}
					}
				}
			}
			return false;
		}

		internal static bool TryGetMaximumLength(System.Reflection.MemberInfo member, out int value)
		{
			value = -1;
			var customAttributes = member.GetCustomAttributes(false).Where(q => q.ToString().Contains("BulkTableMaximumLength")).ToArray();
			if (customAttributes.Length == 1)
			{
				var customAttribute = customAttributes[0];
				var propertyInfoValue = customAttribute.GetType().GetProperty("MaximumLength");

				if (propertyInfoValue != null)
				{
					var propertyValueValue = propertyInfoValue.GetValue(customAttribute, null);
					if (propertyValueValue != null)
					{
						if (!string.IsNullOrEmpty(propertyValueValue.ToString()))
						{
							// As with Length, a non-integer MaximumLength returns true with value
							// 0.
							int.TryParse(propertyValueValue.ToString(), out value);
							return true;
						}
					}
				}
			}
			return false;
		}

		internal static bool TryGetNameAndSchema(System.Reflection.MemberInfo member, out string name, out string schema)
		{
			name = null;
			schema = null;
			// The result is true if either Name or Schema is found. An attribute with only a
			// Schema returns true with name still null.
			var valid = false;
			var customAttributes =
				member.GetCustomAttributes(false)
					.Where(q => q.ToString().Contains("BulkTableAttribute"))
					.ToArray();
			if (customAttributes.Length == 1)
			{
				var customAttribute = customAttributes[0];
				var propertyName = customAttribute.GetType().GetProperty("Name");

				if (propertyName != null)
				{
					var valueName = propertyName.GetValue(customAttribute, null);
					if (valueName != null)
					{
						if (!string.IsNullOrEmpty(valueName.ToString()))
						{
							name = valueName.ToString();
							valid = true;
						}
					}
				}

				var propertySchema = customAttribute.GetType().GetProperty("Schema");

				if (propertySchema != null)
				{
					var valueSchema = propertySchema.GetValue(customAttribute, null);
					if (valueSchema != null)
					{
						if (!string.IsNullOrEmpty(valueSchema.ToString()))
						{
							schema = valueSchema.ToString();
							valid = true;
						}
					}
				}
			}
			return valid;
		}

	}
}
