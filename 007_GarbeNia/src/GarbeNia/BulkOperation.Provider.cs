/*
 * Works out which database provider a BulkOperation talks to, checks how its connection was
 * supplied, and reads column and table mapping details from attributes through reflection.
 * ResolveSqlServerProvider finds SQL Server by opening a short-timeout test connection. It tries
 * the System.Data.SqlClient builder first and the Microsoft.Data.SqlClient builder second.
 * ResolveProviderFromName instead maps the provider name of a configured connection string to a
 * ProviderType. The Ensure methods throw when the connection sources are missing, conflicting, not
 * found in configuration, or not open. The TryGet helpers match attributes by simple class name
 * rather than by type, and read one property from the match by reflection.
 */
using System;
using System.Configuration;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Reflection;
using GarbeNia.Internal;
using Z.EntityFramework.Extensions;

namespace GarbeNia
{
    /// <summary>
    /// Base class for BulkOperation included
    /// </summary>
    public partial class BulkOperation : IDisposable
    {
        #region Methods

        #region Private Methods

        internal void ResolveSqlServerProvider()
        {
            // Stays false unless one of the two probes below opens a connection; it decides
            // whether the final exception is thrown.
            bool success = false;

            // ConnectionStringValue holds the connection string here; when it is empty the one stored on
            // Context is probed instead.
            string connectionString = string.IsNullOrEmpty(ConnectionStringValue) ? Context.ConnectionString : ConnectionStringValue;
            // Set before any probing, so the flag is already true even when this method ends by
            // throwing.
            Context.IsProviderResolved = true;

            try
            {
                // The builder type is looked up by name in the provider assembly and built with
                // the connection string, and dynamic lets its properties be set without a
                // compile-time reference. If the type is absent, GetType returns null and the
                // chained call throws, which the catch turns into a fallback to the next attempt.
                dynamic cb = AssemblyResolver.GetProviderAssembly(this).GetType("System.Data.SqlClient.SqlConnectionStringBuilder").GetConstructor(new Type[] { typeof(string) }).Invoke(new object[] { connectionString });
                // A one-second connect timeout keeps the probe short when the server cannot be
                // reached.
                cb.ConnectTimeout = 1;
                // Despite its name, this holds the rebuilt connection string that carries the
                // one-second timeout.
                var commandTimeout = cb.ConnectionString;

                // The test connection is disposed right after it opens, so a successful probe
                // leaves no open connection behind.
                using (DbConnection connection = ConnectionUnwrapper2.CreateConnection(this))
                {
                    connection.ConnectionString = commandTimeout;
                    connection.Open();
                }

                Provider = ProviderType.SqlServer;
                success = true;
            }
            catch (Exception)
            {
            }

            if (!success)
            {
                try
                {
                    // Set before the second probe and cleared again in the catch. If the first
                    // probe failed, the flag therefore ends true only when the
                    // Microsoft.Data.SqlClient connection opened.
                    Context.HasErrors = true;

                    dynamic cb = AssemblyResolver.GetProviderAssembly(this).GetType("Microsoft.Data.SqlClient.SqlConnectionStringBuilder").GetConstructor(new Type[] { typeof(string) }).Invoke(new object[] { connectionString });
                    cb.ConnectTimeout = 1;
                    var commandTimeout = cb.ConnectionString;

                    using (DbConnection connection = ConnectionUnwrapper2.CreateConnection(this))
                    {
                        connection.ConnectionString = commandTimeout;
                        connection.Open();
                    }

                    Provider = ProviderType.SqlServer;
                    success = true;
                }
                catch (Exception)
                {
                    Context.HasErrors = false;
                }
            }

            if (!success)
            {
                // Reached only when both probes failed; both catch blocks swallow the underlying
                // error.
                throw new Exception("The Provider could not be resolved. You must explicitly set the Provider.");
            }
        }

        private void ResolveProviderFromName()
        {
            // An unknown ConnectionName2 makes the indexer return null, and this dereference then
            // throws, because nothing in this method checks for it. The name is trimmed and
            // lower-cased so that, for example, " Npgsql " becomes "npgsql" and maps to
            // PostgreSql.
            var cleanedProviderName = ConfigurationManager.ConnectionStrings[ConnectionName2].ProviderName.Trim().ToLower_InvariantCulture_Core();

            // The two SqlClient names must match exactly, while every later test is a prefix
            // match. A name that matches nothing leaves Provider unchanged.
            if (cleanedProviderName == "system.data.sqlclient")
            {
                Provider = ProviderType.SqlServer;
            }
            else if (cleanedProviderName == "microsoft.data.sqlclient")
            {
                Provider = ProviderType.SqlServer;
                // Marks the Microsoft client in the same flag that a successful second probe in
                // ResolveSqlServerProvider sets.
                Context.HasErrors = true;
            }
            else if (cleanedProviderName.StartsWith_InvariantCulture_Core("system.data.sqlserverce"))
            {
                Provider = ProviderType.SqlServerCompact;
            }
            else if (cleanedProviderName.StartsWith_InvariantCulture_Core("mysql.data.mysqlclient"))
            {
                Provider = ProviderType.MySql;
            }
            else if (cleanedProviderName.StartsWith_InvariantCulture_Core("devart.data.mysql"))
            {
                Provider = ProviderType.MySqlDevArt;
            }
            else if (cleanedProviderName.StartsWith_InvariantCulture_Core("mysqlconnector"))
            {
                Provider = ProviderType.MySqlConnector;
            }
            else if (cleanedProviderName.StartsWith_InvariantCulture_Core("system.data.sqlite"))
            {
                Provider = ProviderType.SQLite;
            }
            else if (cleanedProviderName.StartsWith_InvariantCulture_Core("microsoft.data.sqlite"))
            {
                Provider = ProviderType.SQLiteMicrosoft;
            }
            else if (cleanedProviderName.StartsWith_InvariantCulture_Core("devart.data.sqlite"))
            {
                Provider = ProviderType.SQLiteDevArt;
            }
            else if (cleanedProviderName.StartsWith_InvariantCulture_Core("firebirdsql.data.firebirdclient"))
            {
                Provider = ProviderType.Firebird;
            }
            else if (cleanedProviderName.StartsWith_InvariantCulture_Core("oracle.dataaccess.client"))
            {
                Provider = ProviderType.Oracle;
            }
            else if (cleanedProviderName.StartsWith_InvariantCulture_Core("oracle.manageddataaccess.client"))
            {
                Provider = ProviderType.OracleManaged;
            }
            else if (cleanedProviderName.StartsWith_InvariantCulture_Core("devart.data.oracle"))
            {
                Provider = ProviderType.OracleDevArt;
            }
            else if (cleanedProviderName.StartsWith_InvariantCulture_Core("npgsql") || cleanedProviderName.StartsWith_InvariantCulture_Core("postgresql"))
            {
                Provider = ProviderType.PostgreSql;
            }
            else if (cleanedProviderName.StartsWith_InvariantCulture_Core("devart.data.postgresql"))
            {
                Provider = ProviderType.PostgreSqlDevArt;
            }
        }

        private void EnsureDynamicConnectionSource()
        {
            // Connection2 alone does not satisfy this check; only a connection string, a
            // connection name or a factory lets a connection be created.
            if (string.IsNullOrEmpty(ConnectionStringValue) && string.IsNullOrEmpty(ConnectionName2) && ConnectionFactory2 == null)
                throw new Exception("The Connection must be created dynamically. You must set a valid _connectionString, ConnectionName or ConnectionFactory");
        }

        /// <summary>
        /// Throws when more than one of Connection2, ConnectionStringValue, ConnectionName2 and
        /// ConnectionFactory2 is set. Each later source is checked only while no conflict has been
        /// found. For example, Connection2 plus ConnectionName2 fails at the name check, and the
        /// factory is never looked at.
        /// </summary>
        private void EnsureExclusiveConnection()
        {
            bool isExclusive = true;
            bool hasConnection = Connection2 != null;

            if (!string.IsNullOrEmpty(ConnectionStringValue))
            {
                // If a Connection2 was already counted, the string makes two sources and the check
                // fails.
                isExclusive = !hasConnection;
                hasConnection = true;
            }

            if (isExclusive)
            {
                if (!string.IsNullOrEmpty(ConnectionName2))
                {
                    isExclusive = !hasConnection;
                    hasConnection = true;
                }
            }

            if (isExclusive)
            {
                if (ConnectionFactory2 != null)
                {
                    // The factory is the last source checked, so hasConnection no longer needs
                    // updating.
                    isExclusive = !hasConnection;
                }
            }

            if (!isExclusive)
                throw new Exception("The Connection must be exclusive. You can only set one connection at a time.");
        }

        private void EnsureConnectionNameExists()
        {
            // ConfigurationManager returns null for a name that is not in the connectionStrings
            // section.
            if (ConfigurationManager.ConnectionStrings[ConnectionName2] == null)
                throw new Exception("The ConnectionName doesn't exists. You must specify a valid ConnectionName.");
        }

        private void EnsureConnectionSpecified()
        {
            // Any one of the four sources is enough to pass this check.
            if(Connection2 == null && string.IsNullOrEmpty(ConnectionStringValue) && string.IsNullOrEmpty(ConnectionName2) && ConnectionFactory2 == null)
                throw new Exception("The Connection cannot be null. You must specify a valid Connection, _connectionString, ConnectionName or ConnectionFactory.");
        }

        private void EnsureConnectionOpen()
        {
            // Any state other than exactly Open is rejected, including Connecting and Broken.
            // Connection2 must not be null here.
            if (Connection2.State != ConnectionState.Open)
                throw new Exception("The Connection State is invalid. The Connection State must be open.");
        }

        internal static bool TryGetTypeName(MemberInfo p, out string name)
        {
            object attribute = null;
            PropertyInfo attributeTypeName = null;

            name = null;

            // Passing false reads only attributes declared on the member itself, not inherited
            // ones.
            object[] attributes = p.GetCustomAttributes(false);
            // Matching on the simple type name accepts a ColumnAttribute from any namespace or
            // assembly.
            object[] attributesKeyColumn = attributes.Where(m => m.GetType().Name == "ColumnAttribute").ToArray();

            // Exactly one match is required. With none, or with two, name stays null and the
            // method returns false.
            if (attributesKeyColumn.Length == 1)
            {
                attribute = attributesKeyColumn[0];
                attributeTypeName = attribute.GetType().GetProperty("TypeName");

                if (attributeTypeName != null)
                {
                    var result = attributeTypeName.GetValue(attribute, null);
                    // An empty TypeName counts as not set, so Column(TypeName = "") returns false.
                    if (result != null && !string.IsNullOrEmpty(result.ToString()))
                    {
                        name = result.ToString();
                        return true;
                    }
                }
            }

            return false;
        }

        internal static bool TryGetValue(MemberInfo p, out object value)
        {
            object attribute = null;
            PropertyInfo attributePropertyValue = null;

            value = null;

            object[] attributes = p.GetCustomAttributes(false);
            // Matches any attribute class named DefaultValueAttribute, in the same way as
            // TryGetTypeName.
            object[] attributesKeyColumn = attributes.Where(m => m.GetType().Name == "DefaultValueAttribute").ToArray();

            if (attributesKeyColumn.Length == 1)
            {
                attribute = attributesKeyColumn[0];
                attributePropertyValue = attribute.GetType().GetProperty("Value");

                if (attributePropertyValue != null)
                {
                    var result = attributePropertyValue.GetValue(attribute, null);
                    // A DefaultValue whose Value is null gives the same false result as having no
                    // attribute at all.
                    if (result != null)
                    {
                        value = result;
                        return true;
                    }
                }
            }

            return false;
        }

        internal static bool TryGetLength(MemberInfo p, out int length)
        {
            object attribute = null;
            PropertyInfo attributePropertyLength = null;

            length = -1;

            object[] attributes = p.GetCustomAttributes(false);
            // Matches any attribute class named MaxLengthAttribute, for example one written as
            // MaxLength(50).
            object[] attributesKeyColumn = attributes.Where(m => m.GetType().Name == "MaxLengthAttribute").ToArray();

            if (attributesKeyColumn.Length == 1)
            {
                attribute = attributesKeyColumn[0];
                attributePropertyLength = attribute.GetType().GetProperty("Length");

                if (attributePropertyLength != null)
                {
                    var result = attributePropertyLength.GetValue(attribute, null);
                    if (result != null && !string.IsNullOrEmpty(result.ToString()))
                    {
                        // The value is round-tripped through its string form, so MaxLength(50)
                        // yields 50. The TryParse result is not checked: an unparsable value
                        // leaves length at 0 and the method still returns true.
                        int.TryParse(result.ToString(), out length);
                        return true;
                    }
                }
            }

            return false;
        }

        internal static bool TryGetMaximumLength(MemberInfo p, out int length)
        {
            object attribute = null;
            PropertyInfo attributePropertyLength = null;

            length = -1;

            object[] attributes = p.GetCustomAttributes(false);
            // Matches any attribute class named StringLengthAttribute and reads its MaximumLength.
            object[] attributesKeyColumn = attributes.Where(m => m.GetType().Name == "StringLengthAttribute").ToArray();

            if (attributesKeyColumn.Length == 1)
            {
                attribute = attributesKeyColumn[0];
                attributePropertyLength = attribute.GetType().GetProperty("MaximumLength");

                if (attributePropertyLength != null)
                {
                    var result = attributePropertyLength.GetValue(attribute, null);
                    if (result != null && !string.IsNullOrEmpty(result.ToString()))
                    {
                        // For StringLength(100) this yields 100 and true. As in TryGetLength, a
                        // failed parse leaves 0 while still returning true.
                        int.TryParse(result.ToString(), out length);
                        return true;
                    }
                }
            }

            return false;
        }

        internal static bool TryGetNameAndSchema(MemberInfo p, out string name, out string schemaName)
        {
            object attribute = null;
            PropertyInfo attributePropertyName = null;
            PropertyInfo attributePropertySchema = null;

            name = null;
            schemaName = null;

            var returnValue = false;

            object[] attributes = p.GetCustomAttributes(false);
            // Matches any attribute class named TableAttribute, and reads Name and Schema
            // independently of each other.
            object[] attributesKeyColumn = attributes.Where(m => m.GetType().Name == "TableAttribute").ToArray();

            if (attributesKeyColumn.Length == 1)
            {
                attribute = attributesKeyColumn[0];
                attributePropertyName = attribute.GetType().GetProperty("Name");

                if (attributePropertyName != null)
                {
                    var result = attributePropertyName.GetValue(attribute, null);
                    if (result != null && !string.IsNullOrEmpty(result.ToString()))
                    {
                        name = result.ToString();
                        // Either value alone makes the method return true, so a caller may receive
                        // a true result with name still null.
                        returnValue = true;
                    }
                }

                // The schema is read even when Name was missing. For example, Table("Orders",
                // Schema = "sales") gives name "Orders", schemaName "sales" and true.
                attributePropertySchema = attribute.GetType().GetProperty("Schema");

                if (attributePropertySchema != null)
                {
                    var result = attributePropertySchema.GetValue(attribute, null);
                    if (result != null && !string.IsNullOrEmpty(result.ToString()))
                    {
                        schemaName = result.ToString();
                        returnValue = true;
                    }
                }
            }

            // The result is false only when neither Name nor Schema held a non-empty value, or
            // when the member did not carry exactly one TableAttribute.
            return returnValue;
        }
        #endregion Private Methods

        #endregion Methods
    }
}
