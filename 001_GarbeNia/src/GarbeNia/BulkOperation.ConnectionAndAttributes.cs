/*
 * Works out which database provider a BulkOperation targets, checks its connection settings, and
 * reads mapping hints from data-annotation attributes on members. ProbeSqlServerProvider tries a
 * real SQL Server connection, first through System.Data.SqlClient and then through
 * Microsoft.Data.SqlClient, and throws if neither opens. ResolveProviderByName instead maps the
 * provider name of a configured connection string to a ProviderType, and it relies on
 * ValidateConnectionName having passed. Each Validate method throws a plain Exception for one rule
 * about Connection, ConnectionString, ConnectionName and ConnectionFactory. The TryGetAttribute
 * helpers match attributes by full type name and read their properties by reflection, so they need
 * no compile-time reference to the assemblies that define them.
 */
using System;
using System.Collections.Concurrent;
using System.Configuration;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Transactions;
using GarbeNia.Internal;
using Z.EntityFramework.Extensions;

namespace GarbeNia
{
    /// <summary>Class which provides methods for easily performing bulk operations.</summary>
    public partial class BulkOperation : IDisposable
    {
        /// <summary>
        /// Confirms SQL Server by opening a throwaway connection; on success it sets Provider,
        /// otherwise it throws. Context.IsProviderResolvedDynamically is set true before any
        /// attempt and stays true even when both attempts fail.
        /// </summary>
        internal void ProbeSqlServerProvider()
        {
            // i records whether either attempt opened a connection; it gates the second attempt
            // and the final throw.
            bool i = false;
            // ConnectionString wins over Context.ConnectionString whenever it is non-empty.
            string s = ((!string.IsNullOrEmpty(ConnectionString)) ? ConnectionString : Context.ConnectionString);
            Context.IsProviderResolvedDynamically = true;
            try
            {
                // The builder type is looked up by name in the assembly AssemblyLoader returns, so
                // the connection string is parsed by that client library. If the type is absent,
                // GetType returns null and the next call throws; that failure, like any other
                // here, lands in the empty catch and moves on to the second attempt.
                object obj = AssemblyLoader.GetSqlClientAssembly(this).GetType("System.Data.SqlClient.SqlConnectionStringBuilder").GetConstructor(new Type[1]
                {
                    typeof(string)
                })
                    .Invoke(new string[1]
                    {
                        s
                    });
                (
#nullable disable
                    (dynamic)obj).ConnectTimeout = 1;
                // ConnectTimeout was set to 1 just above, so the rebuilt string carries a
                // one-second timeout and an unreachable server fails fast instead of waiting for
                // the client's default.
                dynamic obj2 = (
#nullable disable
                    (dynamic)obj).ConnectionString;
                // global::ConnectionFactory is a type at global scope, not the ConnectionFactory
                // property checked in the Validate methods. Only Open proves the server is
                // reachable, and the finally disposes the connection at once, so nothing from the
                // probe stays open.
                DbConnection dbConnection = global::ConnectionFactory.CreateConnection(this);
                try
                {
                    dbConnection.ConnectionString = obj2;
                    dbConnection.Open();
                }
                finally
                {
                    dbConnection?.Dispose();
                }
                // Reached only if Open did not throw.
                Provider = ProviderType.SqlServer;
                i = true;
            }
            catch (Exception)
            {
            }
            if (!i)
            {
                try
                {
                    // The flag is set before the builder lookup and the connection creation, both
                    // of which receive this instance, and the catch resets it to false so a failed
                    // attempt leaves it off.
                    Context.UseMicrosoftDataSqlClient = true;
                    object obj3 = AssemblyLoader.GetSqlClientAssembly(this).GetType("Microsoft.Data.SqlClient.SqlConnectionStringBuilder").GetConstructor(new Type[1]
                    {
                        typeof(string)
                    })
                        .Invoke(new string[1]
                        {
                            s
                        });
                    (
#nullable disable
                        (dynamic)obj3).ConnectTimeout = 1;
                    dynamic obj4 = (
#nullable disable
                        (dynamic)obj3).ConnectionString;
                    DbConnection dbConnection2 = global::ConnectionFactory.CreateConnection(this);
                    try
                    {
                        dbConnection2.ConnectionString = obj4;
                        dbConnection2.Open();
                    }
                    finally
                    {
                        dbConnection2?.Dispose();
                    }
                    Provider = ProviderType.SqlServer;
                    i = true;
                }
                catch (Exception)
                {
                    Context.UseMicrosoftDataSqlClient = false;
                }
            }
            // Neither client could open a connection, so the caller must set Provider explicitly.
            if (!i)
            {
                throw new Exception("The Provider could not be resolved. You must explicitly set the Provider.");
            }
        }

        /// <summary>
        /// Maps the configured provider name to a ProviderType, and the first test that matches
        /// wins. For example, ' MySql.Data.MySqlClient ' becomes 'mysql.data.mysqlclient' and gives
        /// MySql. A name matching no branch returns without setting Provider, so Provider keeps its
        /// earlier value.
        /// </summary>
        private void ResolveProviderByName()
        {
            // Throws if ConnectionName is not configured or its ProviderName is null, so
            // ValidateConnectionName should run first. The name is trimmed and lowercased, so
            // matching ignores case and surrounding spaces.
            string s = ConfigurationManager.ConnectionStrings[ConnectionName].ProviderName.Trim().ToLower_InvariantCulture_Core();
            if (s == "system.data.sqlclient")
            {
                Provider = ProviderType.SqlServer;
                return;
            }
            // Only this name also turns on Context.UseMicrosoftDataSqlClient; the
            // System.Data.SqlClient branch leaves that flag as it is.
            if (s == "microsoft.data.sqlclient")
            {
                Provider = ProviderType.SqlServer;
                Context.UseMicrosoftDataSqlClient = true;
                return;
            }
            // From here the tests compare prefixes, so longer names also match;
            // 'system.data.sqlserverce.4.0', for example, gives SqlServerCompact. The two
            // SqlClient names above must match exactly.
            if (s.StartsWith_InvariantCulture_Core("system.data.sqlserverce"))
            {
                Provider = ProviderType.SqlServerCompact;
                return;
            }
            if (s.StartsWith_InvariantCulture_Core("mysql.data.mysqlclient"))
            {
                Provider = ProviderType.MySql;
                return;
            }
            if (s.StartsWith_InvariantCulture_Core("devart.data.mysql"))
            {
                Provider = ProviderType.MySqlDevArt;
                return;
            }
            if (s.StartsWith_InvariantCulture_Core("mysqlconnector"))
            {
                Provider = ProviderType.MySqlConnector;
                return;
            }
            if (s.StartsWith_InvariantCulture_Core("system.data.sqlite"))
            {
                Provider = ProviderType.SQLite;
                return;
            }
            if (s.StartsWith_InvariantCulture_Core("microsoft.data.sqlite"))
            {
                Provider = ProviderType.SQLiteMicrosoft;
                return;
            }
            if (s.StartsWith_InvariantCulture_Core("devart.data.sqlite"))
            {
                Provider = ProviderType.SQLiteDevArt;
                return;
            }
            if (s.StartsWith_InvariantCulture_Core("firebirdsql.data.firebirdclient"))
            {
                Provider = ProviderType.Firebird;
                return;
            }
            if (s.StartsWith_InvariantCulture_Core("oracle.dataaccess.client"))
            {
                Provider = ProviderType.Oracle;
                return;
            }
            if (s.StartsWith_InvariantCulture_Core("oracle.manageddataaccess.client"))
            {
                Provider = ProviderType.OracleManaged;
                return;
            }
            if (s.StartsWith_InvariantCulture_Core("devart.data.oracle"))
            {
                Provider = ProviderType.OracleDevArt;
                return;
            }
            // Either prefix gives PostgreSql. 'devart.data.postgresql' starts with neither prefix,
            // so it passes this test and reaches the branch below.
            if (s.StartsWith_InvariantCulture_Core("npgsql") || s.StartsWith_InvariantCulture_Core("postgresql"))
            {
                Provider = ProviderType.PostgreSql;
                return;
            }
            if (s.StartsWith_InvariantCulture_Core("devart.data.postgresql"))
            {
                Provider = ProviderType.PostgreSqlDevArt;
            }
        }

        private void ValidateConnectionSource()
        {
            // Passes if any one of the connection string, the connection name or the factory is
            // set. An existing Connection alone is not enough here.
            if (!string.IsNullOrEmpty(ConnectionString) || (!string.IsNullOrEmpty(ConnectionName) || ConnectionFactory != null))
            {
                return;
            }
            throw new Exception("The Connection must be created dynamically. You must set a valid _connectionString, ConnectionName or ConnectionFactory");
        }

        /// <summary>
        /// Throws when more than one of Connection, ConnectionString, ConnectionName and
        /// ConnectionFactory is set. flag2 records whether a source has already been seen,
        /// and flag turns false on the second one. For example, a connection plus a name gives flag
        /// = false, and it throws. When none are set, it does not throw; that case is left to
        /// ValidateConnectionPresent.
        /// </summary>
        private void ValidateExclusiveConnection()
        {
            bool flag = true;
            bool flag2 = Connection != null;
            if (!string.IsNullOrEmpty(ConnectionString))
            {
                flag = !flag2;
                flag2 = true;
            }
            if (flag && !string.IsNullOrEmpty(ConnectionName))
            {
                flag = !flag2;
                flag2 = true;
            }
            // flag2 is not updated after this last check because no later source is tested.
            if (flag && ConnectionFactory != null)
            {
                flag = !flag2;
            }
            if (!flag)
            {
                throw new Exception("The Connection must be exclusive. You can only set one connection at a time.");
            }
        }

        /// <summary>
        /// The ConnectionStrings indexer returns null for an unknown name, and that is the case
        /// this catches before ResolveProviderByName dereferences the same entry.
        /// </summary>
        private void ValidateConnectionName()
        {
            if (ConfigurationManager.ConnectionStrings[ConnectionName] == null)
            {
                throw new Exception("The ConnectionName doesn't exists. You must specify a valid ConnectionName.");
            }
        }

        /// <summary>
        /// Unlike ValidateConnectionSource, this also accepts a supplied Connection. Run together
        /// with ValidateExclusiveConnection, it ensures that exactly one connection source is set.
        /// </summary>
        private void ValidateConnectionPresent()
        {
            if (Connection != null || !string.IsNullOrEmpty(ConnectionString) || !string.IsNullOrEmpty(ConnectionName) || ConnectionFactory != null)
            {
                return;
            }
            throw new Exception("The Connection cannot be null. You must specify a valid Connection, _connectionString, ConnectionName or ConnectionFactory.");
        }

        private void ValidateConnectionOpen()
        {
            // Dereferences Connection, so it only suits the path where a connection object was
            // supplied.
            if (Connection.State != ConnectionState.Open)
            {
                throw new Exception("The Connection State is invalid. The Connection State must be open.");
            }
        }

        /// <summary>
        /// Returns the TypeName of a single ColumnAttribute on the member. No match, several
        /// matches, a null TypeName or an empty one each give false, with s left null. Because
        /// matching uses the full type name, an attribute with that name from any assembly counts.
        /// </summary>
        internal static bool TryGetAttributeString(MemberInfo i, out string s)
        {
            s = null;
            object[] array = (from d in i.GetCustomAttributes(inherit: false)
                              where d.GetType().FullName == "System.ComponentModel.DataAnnotations.Schema.ColumnAttribute"
                              select d).ToArray();
            if (array.Length == 1)
            {
                PropertyInfo property = array[0].GetType().GetProperty("TypeName");
                if (property != null)
                {
                    object value = property.GetValue(array[0], null);
                    if (value != null && !string.IsNullOrEmpty(value.ToString()))
                    {
                        s = value.ToString();
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Despite its name, this reads a property named "Value" from DefaultValueAttribute. If
        /// no such property exists, it returns false.
        /// </summary>
        internal static bool TryGetAttributeObject(MemberInfo i, out object s)
        {
            s = null;
            object[] array = (from d in i.GetCustomAttributes(inherit: false)
                              where d.GetType().FullName == "System.ComponentModel.DefaultValueAttribute"
                              select d).ToArray();
            if (array.Length == 1)
            {
                PropertyInfo property = array[0].GetType().GetProperty("Value");
                if (property != null)
                {
                    object value = property.GetValue(array[0], null);
                    // A null Value counts as absent, so [DefaultValue(null)] gives false, just as
                    // a member with no attribute does.
                    if (value != null)
                    {
                        s = value;
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Reads Length from a single MaxLengthAttribute, and s stays -1 whenever the method
        /// returns false. For example, a Length of 50 becomes the string '50' and parses back to s
        /// = 50.
        /// </summary>
        internal static bool TryGetAttributeInt(MemberInfo i, out int s)
        {
            s = -1;
            object[] array = (from d in i.GetCustomAttributes(inherit: false)
                              where d.GetType().FullName == "System.ComponentModel.DataAnnotations.MaxLengthAttribute"
                              select d).ToArray();
            if (array.Length == 1)
            {
                PropertyInfo property = array[0].GetType().GetProperty("Length");
                if (property != null)
                {
                    object value = property.GetValue(array[0], null);
                    if (value != null && !string.IsNullOrEmpty(value.ToString()))
                    {
                        int.TryParse(value.ToString(), out s);
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Follows the same pattern as TryGetAttributeInt but reads
        /// StringLengthAttribute.MaximumLength, so [StringLength(100)] gives s = 100 and true.
        /// </summary>
        internal static bool TryGetAttributeMaxLength(MemberInfo i, out int s)
        {
            s = -1;
            object[] array = (from d in i.GetCustomAttributes(inherit: false)
                              where d.GetType().FullName == "System.ComponentModel.DataAnnotations.StringLengthAttribute"
                              select d).ToArray();
            if (array.Length == 1)
            {
                PropertyInfo property = array[0].GetType().GetProperty("MaximumLength");
                if (property != null)
                {
                    object value = property.GetValue(array[0], null);
                    if (value != null && !string.IsNullOrEmpty(value.ToString()))
                    {
                        int.TryParse(value.ToString(), out s);
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Reads Name and Schema from a single TableAttribute, and result is true if either one is
        /// non-empty. For example, [Table("Orders", Schema = "sales")] gives s = 'Orders', schema =
        /// 'sales' and true, while an attribute whose Name and Schema are both empty gives false.
        /// </summary>
        internal static bool TryGetAttributeNameAndSchema(MemberInfo i, out string s, out string schema)
        {
            s = null;
            schema = null;
            bool result = false;
            object[] array = (from d in i.GetCustomAttributes(inherit: false)
                              where d.GetType().FullName == "System.ComponentModel.DataAnnotations.Schema.TableAttribute"
                              select d).ToArray();
            if (array.Length == 1)
            {
                PropertyInfo property = array[0].GetType().GetProperty("Name");
                if (property != null)
                {
                    object value = property.GetValue(array[0], null);
                    if (value != null && !string.IsNullOrEmpty(value.ToString()))
                    {
                        s = value.ToString();
                        result = true;
                    }
                }
                // Schema is read even when Name was empty, so a caller can get a schema with s
                // still null.
                PropertyInfo property2 = array[0].GetType().GetProperty("Schema");
                if (property2 != null)
                {
                    object value2 = property2.GetValue(array[0], null);
                    if (value2 != null && !string.IsNullOrEmpty(value2.ToString()))
                    {
                        schema = value2.ToString();
                        result = true;
                    }
                }
            }
            return result;
        }
    }
}
