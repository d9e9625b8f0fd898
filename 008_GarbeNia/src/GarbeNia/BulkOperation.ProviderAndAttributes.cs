/*
 * Works out which database provider a bulk operation targets, checks how its connection is
 * supplied, and reads mapping attributes from members by reflection. ResolveSqlServerProvider
 * probes SQL Server by opening a short-timeout connection, first with System.Data.SqlClient and
 * then with Microsoft.Data.SqlClient. ResolveProviderFromName maps a configured connection
 * string's provider name to a ProviderType. The Validate methods throw a plain Exception when the
 * connection sources are missing, duplicated, unknown or closed. The static TryGet helpers find
 * exactly one matching attribute on a member and read a named property from it, returning false
 * when the attribute is absent, repeated or its value is empty.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Reflection;
using Microsoft.CSharp.RuntimeBinder;
using System.Configuration;
using GarbeNia.Internal;
namespace GarbeNia
{
	public partial class BulkOperation : IDisposable
	{

		#region private methods

		#region Connection

		internal void ResolveSqlServerProvider()
		{
			var success = false;
			// When ConnectionStringValue is null or empty, Context.SchemaName is what the probe
			// passes to the builder as a connection string.
			var connectionString = !string.IsNullOrEmpty(ConnectionStringValue) ? ConnectionStringValue : Context.SchemaName;
			// SkipProvider is set before probing and is not reset here, even when both probes fail
			// and the method throws.
			Context.SkipProvider = true;

			// SqlServer
			try
			{
				// The builder type is fetched from the loaded assembly and built through
				// reflection, and dynamic sets ConnectTimeout at runtime without a compile-time
				// reference to the client type.
				var constructor = AssemblyLoader.LoadSqlClientAssembly(this).GetType("System.Data.SqlClient.SqlConnectionStringBuilder").GetConstructor(new[] { typeof(string) });
				dynamic builder = constructor.Invoke(new object[] { connectionString });
				// A one-second timeout keeps a failed probe short; only testConnectionString
				// carries it, and the stored connection string is left as it was.
				builder.ConnectTimeout = 1;
				var testConnectionString = builder.ConnectionString;

				// The using block closes the probe connection. Any exception from loading,
				// reflection or Open falls into the catch and leaves success false.
				using (var connection = global::ConnectionFactory.CreateSqlServerConnection(this))
				{
					connection.ConnectionString = testConnectionString;
					connection.Open();
				}

				Provider = ProviderType.SqlServer;
				success = true;
			}
			catch (Exception)
			{
				// ignored
			}

			// SqlServer - Try again with the other SQLClient
			if (!success)
			{
				try
				{
					// The flag is set before the load and connection calls, which receive this
					// instance. It is cleared again in the catch, so a failed second probe leaves
					// it false.
					Context.UseMicrosoftDataSqlClient = true;
					var constructor = AssemblyLoader.LoadSqlClientAssembly(this).GetType("Microsoft.Data.SqlClient.SqlConnectionStringBuilder").GetConstructor(new[] { typeof(string) });
					dynamic builder = constructor.Invoke(new object[] { connectionString });
					builder.ConnectTimeout = 1;
					var testConnectionString = builder.ConnectionString;

					using (var connection = global::ConnectionFactory.CreateSqlServerConnection(this))
					{
						connection.ConnectionString = testConnectionString;
						connection.Open();
					}

					Provider = ProviderType.SqlServer;
					success = true;
				}
				catch (Exception)
				{
					Context.UseMicrosoftDataSqlClient = false;
				}
			}

			// if not success, we throw an exception
			if (!success)
				throw new Exception("The Provider could not be resolved. You must explicitly set the Provider.");
		}

		private void ResolveProviderFromName()
		{
			var name = ConfiguredConnectionName;
			// The indexer yields null for an unknown name, so ProviderName would throw here;
			// ValidateConnectionNameExists checks for that case. Trimming and lowercasing make "
			// System.Data.SqlClient " match the first branch.
			var providerName = System.Configuration.ConfigurationManager.ConnectionStrings[name].ProviderName.Trim().ToLower_InvariantCulture_Core();

			// SqlServer
			if (providerName == "system.data.sqlclient")
			{
				Provider = ProviderType.SqlServer;
			}
			else if (providerName == "microsoft.data.sqlclient")
			{
				Context.UseMicrosoftDataSqlClient = true;
				Provider = ProviderType.SqlServer;
			}

			// SqlServer Compact
			else if (providerName.StartsWith_InvariantCulture_Core("system.data.sqlserverce"))
			{
				Provider = ProviderType.SqlServerCompact;
			}

			// MySql
			else if (providerName.StartsWith_InvariantCulture_Core("mysql.data.mysqlclient"))
			{
				Provider = ProviderType.MySql;
			}

			// MySql - DevArt
			else if (providerName.StartsWith_InvariantCulture_Core("devart.data.mysql"))
			{
				Provider = ProviderType.MySqlDevArt;
			}

			// MySql - MySqlConnector
			else if (providerName.StartsWith_InvariantCulture_Core("mysqlconnector"))
			{
				Provider = ProviderType.MySqlConnector;
			}

			// SQLite
			else if (providerName.StartsWith_InvariantCulture_Core("system.data.sqlite"))
			{
				Provider = ProviderType.SQLite;
			}

			// SQLite - Microsoft
			else if (providerName.StartsWith_InvariantCulture_Core("microsoft.data.sqlite"))
			{
				Provider = ProviderType.SQLiteMicrosoft;
			}

			// SQLite - DevArt
			else if (providerName.StartsWith_InvariantCulture_Core("devart.data.sqlite"))
			{
				Provider = ProviderType.SQLiteDevArt;
			}

			// Firebird
			else if (providerName.StartsWith_InvariantCulture_Core("firebirdsql.data.firebirdclient"))
			{
				Provider = ProviderType.Firebird;
			}

			// Oracle
			else if (providerName.StartsWith_InvariantCulture_Core("oracle.dataaccess.client"))
			{
				Provider = ProviderType.Oracle;
			}

			// OracleManaged
			else if (providerName.StartsWith_InvariantCulture_Core("oracle.manageddataaccess.client"))
			{
				Provider = ProviderType.OracleManaged;
			}

			// Oracle - DevArt
			else if (providerName.StartsWith_InvariantCulture_Core("devart.data.oracle"))
			{
				Provider = ProviderType.OracleDevArt;
			}

			// PostgreSQL
			else if (providerName.StartsWith_InvariantCulture_Core("npgsql") || providerName.StartsWith_InvariantCulture_Core("postgresql"))
			{
				Provider = ProviderType.PostgreSql;
			}

			// PostgreSql - DevArt
			else if (providerName.StartsWith_InvariantCulture_Core("devart.data.postgresql"))
			{
				Provider = ProviderType.PostgreSqlDevArt;
			}
		}

		private void ValidateConnectionSource()
		{
			// Passes when any one of the three dynamic sources is set. Connection2 is not
			// considered here.
			if (!string.IsNullOrEmpty(ConnectionStringValue) || !string.IsNullOrEmpty(ConfiguredConnectionName) || ConnectionFactory2 != null) return;

			throw new Exception("The Connection must be created dynamically. You must set a valid _connectionString, ConnectionName or ConnectionFactory");
		}

		private void ValidateExclusiveConnection()
		{
			// An existing Connection2 counts as the first source. Example: with Connection2 set
			// and ConfiguredConnectionName set, hasConnection is already true at the name check,
			// so that check throws.
			var hasConnection = Connection2 != null;

			if (!string.IsNullOrEmpty(ConnectionStringValue))
			{
				if (hasConnection) throw new Exception("The Connection must be exclusive. You can only set one connection at a time.");
				hasConnection = true;
			}
			if (!string.IsNullOrEmpty(ConfiguredConnectionName))
			{
				if (hasConnection) throw new Exception("The Connection must be exclusive. You can only set one connection at a time.");
				hasConnection = true;
			}
			if (ConnectionFactory2 != null)
			{
				if (hasConnection) throw new Exception("The Connection must be exclusive. You can only set one connection at a time.");
			}
		}

		private void ValidateConnectionNameExists()
		{
			if (System.Configuration.ConfigurationManager.ConnectionStrings[ConfiguredConnectionName] == null)
				throw new Exception("The ConnectionName doesn't exists. You must specify a valid ConnectionName.");
		}

		private void ValidateConnectionNotNull()
		{
			// Throws only when all four sources are absent. A single one of them is enough to
			// pass.
			if (Connection2 == null && string.IsNullOrEmpty(ConnectionStringValue) && string.IsNullOrEmpty(ConfiguredConnectionName) && ConnectionFactory2 == null)
				throw new Exception("The Connection cannot be null. You must specify a valid Connection, _connectionString, ConnectionName or ConnectionFactory.");
		}

		private void ValidateConnectionOpen()
		{
			// Connection2 must be non-null before this is called, since its State is read
			// directly.
			if (Connection2.State != ConnectionState.Open)
				throw new Exception("The Connection State is invalid. The Connection State must be open.");
		}

		#endregion

		#region reflection


		internal static bool TryGetTypeNameAttribute(MemberInfo p, out string anonymousIdentifier)
		{
			anonymousIdentifier = null;
			// Passing false ignores inherited attributes. Only an exact count of one is read, so
			// zero or two matching attributes return false.
			var attributes = p.GetCustomAttributes(false);
			var keys = attributes.Where(BulkPredicates.MappingPredicateSource.IsTypeNameAttribute).ToArray();
			if (keys.Length == 1)
			{
				object att = keys[0];
				// The property is looked up by name on the attribute's runtime type, so any
				// attribute accepted by the predicate works if it exposes TypeName.
				var propertyTypeName = att.GetType().GetProperty("TypeName");
				if(propertyTypeName != null)
				{
					var value = propertyTypeName.GetValue(att, null);
					// An empty string is treated the same as no value: the out value stays null
					// and the method returns false.
					if (value != null && !string.IsNullOrEmpty(value.ToString()))
					{
						anonymousIdentifier = value.ToString();
						return true;
					}
				}
			}
			return false;
		}

		internal static bool TryGetValueAttribute(MemberInfo p, out object anonymous)
		{
			anonymous = null;
			var attributes = p.GetCustomAttributes(false);
			var keys = attributes.Where(BulkPredicates.MappingPredicateSource.IsValueAttribute).ToArray();
			if (keys.Length == 1)
			{
				object att = keys[0];
				var propertyTypeValue = att.GetType().GetProperty("Value");
				if (propertyTypeValue != null)
				{
					var value = propertyTypeValue.GetValue(att, null);
					// Any non-null object counts, including an empty string, unlike the TypeName
					// check above.
					if (value != null)
					{
						anonymous = value;
						return true;
					}
				}
			}
			return false;
		}

		internal static bool TryGetLengthAttribute(MemberInfo p, out int length)
		{
			length = -1;
			var attributes = p.GetCustomAttributes(false);
			var keys = attributes.Where(BulkPredicates.MappingPredicateSource.IsLengthAttribute).ToArray();
			if (keys.Length == 1)
			{
				object att = keys[0];
				var propertyLengthValue = att.GetType().GetProperty("Length");
				if (propertyLengthValue != null)
				{
					var lengthValue = propertyLengthValue.GetValue(att, null);
					if (lengthValue != null && !string.IsNullOrEmpty(lengthValue.ToString()))
					{
						// The TryParse result is not checked. For a value of "abc", length becomes
						// 0 and the method still returns true.
						int.TryParse(lengthValue.ToString(), out length);
						return true;
					}
				}
			}
			return false;
		}

		internal static bool TryGetMaxLengthAttribute(MemberInfo p, out int length)
		{
			length = -1;
			var attributes = p.GetCustomAttributes(false);
			var keys = attributes.Where(BulkPredicates.MappingPredicateSource.IsMaxLengthAttribute).ToArray();
			if (keys.Length == 1)
			{
				object att = keys[0];
				// The same flow as TryGetLengthAttribute, but it reads the MaximumLength property,
				// and 0 with true likewise follows when parsing fails.
				var propertyLengthValue = att.GetType().GetProperty("MaximumLength");
				if (propertyLengthValue != null)
				{
					var lengthValue = propertyLengthValue.GetValue(att, null);
					if (lengthValue != null && !string.IsNullOrEmpty(lengthValue.ToString()))
					{
						int.TryParse(lengthValue.ToString(), out length);
						return true;
					}
				}
			}
			return false;
		}

		internal static bool TryGetNameAndSchemaAttribute(MemberInfo p, out string name, out string schema)
		{
			name = null;
			schema = null;
			// Becomes true when either name or schema is found, so a true result can still leave
			// one of them null.
			var att = false;

			var attributes = p.GetCustomAttributes(false);
			var keys = attributes.Where(BulkPredicates.MappingPredicateSource.IsNameAndSchemaAttribute).ToArray();
			if (keys.Length == 1)
			{
				object key = keys[0];
				var nameProperty = key.GetType().GetProperty("Name");
				if (nameProperty != null)
				{
					var nameValue = nameProperty.GetValue(key, null);
					if (nameValue != null && !string.IsNullOrEmpty(nameValue.ToString()))
					{
						name = nameValue.ToString();
						att = true;
					}
				}
				var schemaProperty = key.GetType().GetProperty("Schema");
				if (schemaProperty != null)
				{
					var schemaValue = schemaProperty.GetValue(key, null);
					if (schemaValue != null && !string.IsNullOrEmpty(schemaValue.ToString()))
					{
						schema = schemaValue.ToString();
						att = true;
					}
				}
			}

			return att;
		}
		#endregion

		#endregion
	}
}
