/*
 * Works out which database provider a bulk operation uses and checks that its connection settings
 * are usable, then reads mapping metadata from member attributes. Provider resolution works in one
 * of two ways. It either probes a real SQL Server connection, first through System.Data.SqlClient
 * and then Microsoft.Data.SqlClient, or it maps the ProviderName of a named configuration entry to
 * a ProviderType. Both paths write Provider and may set context.UseMicrosoftDataSqlClient. Each
 * Validate method throws a plain Exception when its one rule about Connection,
 * DestinationSchemaName, ConnectionName and ConnectionFactory is broken. The static TryGet helpers
 * find column or table attributes by full type name, read one property through reflection, and
 * return false when zero or several attributes match.
 */
using System.Configuration;
using System.Reflection;
using System.Data.Common;

namespace GarbeNia;

/// <summary>
/// Represents a class to perform bulk operation.
/// </summary>
public partial class BulkOperation : IDisposable
{
    #region Methods
    /// <summary>
    /// Probes SQL Server by opening a real connection with a one-second connect timeout. On
    /// success, Provider becomes SqlServer. If both client libraries fail, the method throws and
    /// Provider keeps its earlier value.
    /// </summary>
    internal void ResolveSqlServerProvider()
    {
        // Records whether either probe succeeded. It decides whether the second probe runs and
        // whether the method ends by throwing.
        var provider = false;
        // DestinationSchemaName takes priority as the connection string; context.SchemaName is used only when it is
        // null or empty.
        var connectionString = string.IsNullOrEmpty(DestinationSchemaName) ? context.SchemaName : DestinationSchemaName;
        // Set before the probe runs, so it stays true even when resolution ends in the exception
        // below.
        context.SqlServerProviderProbed = true;

        try
        {
            // The builder type is loaded by name and driven through dynamic, so neither SqlClient
            // assembly is needed at compile time. A missing type or constructor makes the
            // null-forgiving access throw, and the catch turns that into a failed attempt.
            var signType = AssemblyResolver.GetSqlClientAssembly(this).GetType("System.Data.SqlClient.SqlConnectionStringBuilder");
            var connectionStringBuilder = signType!.GetConstructor(new Type[] { typeof(string) })!.Invoke(new object[] { connectionString });

            dynamic bindingConnectionStringBuilder = connectionStringBuilder;
            // Overriding the timeout keeps a failed probe short. The rebuilt connection string
            // carries this one-second value instead of the caller's own timeout.
            bindingConnectionStringBuilder.ConnectTimeout = 1;
            dynamic bindingConnectionString = bindingConnectionStringBuilder.ConnectionString;

            // The using block closes the probe connection right away, because only the successful
            // Open matters.
            using (var connection = ConnectionBuilder.CreateConnection(this))
            {
                connection.ConnectionString = (string)bindingConnectionString;
                connection.Open();
            }

            Provider = ProviderType.SqlServer;
            provider = true;
        }
        catch (Exception) { }

        // try with micosoft SqlClient
        if (!provider)
        {
            try
            {
                // Set before the assembly lookup and the connection creation, both of which
                // receive this instance. The catch resets it, so a failed probe leaves the flag
                // false.
                context.UseMicrosoftDataSqlClient = true;

                var signType = AssemblyResolver.GetSqlClientAssembly(this).GetType("Microsoft.Data.SqlClient.SqlConnectionStringBuilder");
                var connectionStringBuilder = signType!.GetConstructor(new Type[] { typeof(string) })!.Invoke(new object[] { connectionString });

                dynamic bindingConnectionStringBuilder = connectionStringBuilder;
                bindingConnectionStringBuilder.ConnectTimeout = 1;
                dynamic bindingConnectionString = bindingConnectionStringBuilder.ConnectionString;

                using (var connection = ConnectionBuilder.CreateConnection(this))
                {
                    connection.ConnectionString = (string)bindingConnectionString;
                    connection.Open();
                }

                Provider = ProviderType.SqlServer;
                provider = true;
            }
            catch (Exception)
            {
                context.UseMicrosoftDataSqlClient = false;
            }
        }

        // Reached only when neither client library could open a connection.
        if (!provider)
            throw new Exception("The Provider could not be resolved. You must explicitly set the Provider.");
    }

    /// <summary>
    /// Maps the trimmed, lower-cased ProviderName of the ConnectionName entry to a ProviderType.
    /// The two SqlClient names must match exactly, while the others are prefix tests, so
    /// "npgsql.something" still gives PostgreSql. A name that matches no test falls through every
    /// branch and leaves Provider unchanged.
    /// </summary>
    private void ResolveProviderFromConfig()
    {
        // Indexing assumes the entry exists; ValidateConnectionNameExists is the check that throws
        // for a missing name.
        var providerName = ConfigurationManager.ConnectionStrings[ConnectionName].ProviderName.Trim().ToLower_InvariantCulture_Core();

        if (providerName is "system.data.sqlclient")
        {
            Provider = ProviderType.SqlServer;
            return;
        }

        // The only config branch that sets UseMicrosoftDataSqlClient; every other branch leaves
        // that flag as it was.
        if (providerName is "microsoft.data.sqlclient")
        {
            context.UseMicrosoftDataSqlClient = true;
            Provider = ProviderType.SqlServer;
            return;
        }

        if (providerName.StartsWith_InvariantCulture_Core("system.data.sqlserverce"))
        {
            Provider = ProviderType.SqlServerCompact;
            return;
        }

        if (providerName.StartsWith_InvariantCulture_Core("mysql.data.mysqlclient"))
        {
            Provider = ProviderType.MySql;
            return;
        }

        if (providerName.StartsWith_InvariantCulture_Core("devart.data.mysql"))
        {
            Provider = ProviderType.MySqlDevArt;
            return;
        }

        if (providerName.StartsWith_InvariantCulture_Core("mysqlconnector"))
        {
            Provider = ProviderType.MySqlConnector;
            return;
        }

        if (providerName.StartsWith_InvariantCulture_Core("system.data.sqlite"))
        {
            Provider = ProviderType.SQLite;
            return;
        }

        if (providerName.StartsWith_InvariantCulture_Core("microsoft.data.sqlite"))
        {
            Provider = ProviderType.SQLiteMicrosoft;
            return;
        }

        if (providerName.StartsWith_InvariantCulture_Core("devart.data.sqlite"))
        {
            Provider = ProviderType.SQLiteDevArt;
            return;
        }

        if (providerName.StartsWith_InvariantCulture_Core("firebirdsql.data.firebirdclient"))
        {
            Provider = ProviderType.Firebird;
            return;
        }

        if (providerName.StartsWith_InvariantCulture_Core("oracle.dataaccess.client"))
        {
            Provider = ProviderType.Oracle;
            return;
        }

        if (providerName.StartsWith_InvariantCulture_Core("oracle.manageddataaccess.client"))
        {
            Provider = ProviderType.OracleManaged;
            return;
        }

        if (providerName.StartsWith_InvariantCulture_Core("devart.data.oracle"))
        {
            Provider = ProviderType.OracleDevArt;
            return;
        }

        if (providerName.StartsWith_InvariantCulture_Core("npgsql") || providerName.StartsWith_InvariantCulture_Core("postgresql"))
        {
            Provider = ProviderType.PostgreSql;
            return;
        }

        if (providerName.StartsWith_InvariantCulture_Core("devart.data.postgresql"))
        {
            Provider = ProviderType.PostgreSqlDevArt;
        }
    }

    /// <summary>
    /// Unlike ValidateConnectionSpecified, an existing Connection does not count here, because
    /// this is the path where the connection has to be built from settings.
    /// </summary>
    private void ValidateConnectionSource()
    {
        // Any one of these three is enough here. Whether more than one is set is left to
        // ValidateExclusiveConnection.
        if (string.IsNullOrEmpty(DestinationSchemaName) == false || string.IsNullOrEmpty(ConnectionName) == false || ConnectionFactory != null)
            return;

        throw new Exception("The Connection must be created dynamically. You must set a valid _connectionString, ConnectionName or ConnectionFactory");
    }

    /// <summary>
    /// Throws when more than one of Connection, DestinationSchemaName, ConnectionName and ConnectionFactory
    /// is set. Each set source clears exclusive if an earlier one was already present, and later
    /// checks are skipped once it is false. For example, DestinationSchemaName plus ConnectionFactory gives
    /// hasConnection true at the factory step, so exclusive becomes false. None set is accepted
    /// here; ValidateConnectionSpecified rejects that case.
    /// </summary>
    private void ValidateExclusiveConnection()
    {
        var exclusive = true;
        // An existing Connection counts as the first source, so any later source set alongside it
        // breaks exclusivity.
        var hasConnection = Connection != null;

        if (string.IsNullOrEmpty(DestinationSchemaName) == false)
        {
            exclusive = !hasConnection;
            hasConnection = true;
        }

        if (exclusive && string.IsNullOrEmpty(ConnectionName) == false)
        {
            exclusive = !hasConnection;
            hasConnection = true;
        }

        // No hasConnection update follows, because no further source is checked.
        if (exclusive && ConnectionFactory != null)
        {
            exclusive = !hasConnection;
        }

        if (exclusive)
            return;

        throw new Exception("The Connection must be exclusive. You can only set one connection at a time.");
    }

    private void ValidateConnectionNameExists()
    {
        // The indexer yields null for an unknown name, and that null becomes this message here
        // rather than failing later in ResolveProviderFromConfig.
        if (ConfigurationManager.ConnectionStrings[ConnectionName] == null)
            throw new Exception("The ConnectionName doesn't exists. You must specify a valid ConnectionName.");
    }

    private void ValidateConnectionSpecified()
    {
        // Passes when at least one source is set, including an already supplied Connection. It
        // throws only when all four are absent.
        if (Connection != null || string.IsNullOrEmpty(DestinationSchemaName) == false || string.IsNullOrEmpty(ConnectionName) == false || ConnectionFactory != null)
            return;

        throw new Exception("The Connection cannot be null. You must specify a valid Connection, _connectionString, ConnectionName or ConnectionFactory.");
    }

    /// <summary>
    /// Assumes Connection is non-null, so it should run only after a connection has been
    /// confirmed.
    /// </summary>
    private void ValidateConnectionOpen()
    {
        // Only an exact Open passes. Closed, Connecting, Broken or any other state value throws.
        if (Connection!.State == ConnectionState.Open)
            return;

        throw new Exception("The Connection State is invalid. The Connection State must be open.");
    }

    /// <summary>
    /// Returns true only when exactly one column attribute is present and its TypeName is
    /// non-empty. Two matching attributes are treated as none.
    /// </summary>
    internal static bool TryGetTypeNameAttribute(MemberInfo memberInfo, out string value)
    {
        // The out value stays null whenever false is returned.
        value = null!;

        var attributes = memberInfo.GetCustomAttributes(false);

        // Attributes are matched by exact full type name, so both the LINQ to SQL and the
        // DataAnnotations ColumnAttribute qualify without referencing either assembly. A subclass
        // with another name does not match.
        var typeAttribute = attributes.Where(x => x.GetType().ToString() == "System.Data.Linq.Mapping.ColumnAttribute" || x.GetType().ToString() == "System.ComponentModel.DataAnnotations.Schema.ColumnAttribute");
        if (typeAttribute.Count() == 1)
        {
            var tableAttribute = typeAttribute.ToArray()[0];
            // The property is looked up on the matched attribute's runtime type. An attribute
            // without a TypeName property gives false.
            var nameProperty = tableAttribute.GetType().GetProperty("TypeName");

            if (nameProperty != null)
            {
                var nameValue = nameProperty.GetValue(tableAttribute, null);
                if (nameValue != null && !string.IsNullOrEmpty(nameValue.ToString()))
                {
                    value = nameValue.ToString();
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Reads the Value property of the single matching column attribute and returns the object
    /// unconverted. A null value counts as absent.
    /// </summary>
    internal static bool TryGetValueAttribute(MemberInfo memberInfo, out object value)
    {
        value = null!;

        var attributes = memberInfo.GetCustomAttributes(false);
        var columnAttribute = attributes.Where(x => x.GetType().ToString() == "System.Data.Linq.Mapping.ColumnAttribute" || x.GetType().ToString() == "System.ComponentModel.DataAnnotations.Schema.ColumnAttribute");
        if (columnAttribute.Count() == 1)
        {
            var tableAttribute = columnAttribute.ToArray()[0];
            var dbTypeProperty = tableAttribute.GetType().GetProperty("Value");
            if (dbTypeProperty != null)
            {
                var dbTypeValue = dbTypeProperty.GetValue(tableAttribute, null);
                if (dbTypeValue != null)
                {
                    value = dbTypeValue;
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// StringLengthAttribute joins the column attributes here, so a member with both a column
    /// attribute and StringLength has two matches and gets false. Length is read as text and
    /// parsed: 50 gives value 50, while unparseable text still returns true with value 0, since
    /// int.TryParse sets its output to 0 on failure.
    /// </summary>
    internal static bool TryGetLengthAttribute(MemberInfo memberInfo, out int value)
    {
        value = -1;

        var attributes = memberInfo.GetCustomAttributes(false);
        var columnAttribute = attributes.Where(x => x.GetType().ToString() == "System.Data.Linq.Mapping.ColumnAttribute" || x.GetType().ToString() == "System.ComponentModel.DataAnnotations.Schema.ColumnAttribute" || x.GetType().ToString() == "System.ComponentModel.DataAnnotations.StringLengthAttribute");

        if (columnAttribute.Count() == 1)
        {
            var lengthAttribute = columnAttribute.ToArray()[0];
            var lengthProperty = lengthAttribute.GetType().GetProperty("Length");

            if (lengthProperty != null)
            {
                var dbSizeValue = lengthProperty.GetValue(lengthAttribute, null);
                if (dbSizeValue != null)
                {
                    if (!string.IsNullOrEmpty(dbSizeValue.ToString()))
                    {
                        _ = int.TryParse(dbSizeValue.ToString(), out value);
                        return true;
                    }
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Uses the same matching rules as TryGetLengthAttribute but reads MaximumLength, so
    /// StringLength(100) gives 100. The -1 default survives only when false is returned.
    /// </summary>
    internal static bool TryGetMaximumLengthAttribute(MemberInfo memberInfo, out int value)
    {
        value = -1;

        var attributes = memberInfo.GetCustomAttributes(false);
        var columnAttribute = attributes.Where(x => x.GetType().ToString() == "System.Data.Linq.Mapping.ColumnAttribute" || x.GetType().ToString() == "System.ComponentModel.DataAnnotations.Schema.ColumnAttribute" || x.GetType().ToString() == "System.ComponentModel.DataAnnotations.StringLengthAttribute");

        if (columnAttribute.Count() == 1)
        {
            var columnAttributeValue = columnAttribute.ToArray()[0];
            var lengthProperty = columnAttributeValue.GetType().GetProperty("MaximumLength");

            if (lengthProperty != null)
            {
                var dbTypeSize = lengthProperty.GetValue(columnAttributeValue, null);
                if (dbTypeSize != null)
                {
                    if (!string.IsNullOrEmpty(dbTypeSize.ToString()))
                    {
                        _ = int.TryParse(dbTypeSize.ToString(), out value);
                        return true;
                    }
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Returns true if either Name or Schema is non-empty, so a true result can still leave one
    /// output null. It matches the LINQ to SQL TypeAttribute or the DataAnnotations TableAttribute,
    /// and only when exactly one is present.
    /// </summary>
    internal static bool TryGetNameAndSchemaAttributes(MemberInfo memberInfo, out string name, out string schema)
    {
        name = null!;
        schema = null!;

        var valid = false;

        var attributes = memberInfo.GetCustomAttributes(false);

        var typeAttribute = attributes.Where(x => x.GetType().ToString() == "System.Data.Linq.Mapping.TypeAttribute" || x.GetType().ToString() == "System.ComponentModel.DataAnnotations.Schema.TableAttribute");
        if (typeAttribute.Count() == 1)
        {
            var tableAttribute = typeAttribute.ToArray()[0];
            var nameProperty = tableAttribute.GetType().GetProperty("Name");
            if (nameProperty != null)
            {
                var nameValue = nameProperty.GetValue(tableAttribute, null);
                if (nameValue != null && !string.IsNullOrEmpty(nameValue.ToString()))
                {
                    name = nameValue.ToString();
                    valid = true;
                }
            }

            // Checked independently of Name, so a table attribute with only Schema set still makes
            // the result true.
            var schemaProperty = tableAttribute.GetType().GetProperty("Schema");
            if (schemaProperty != null)
            {
                var schemaValue = schemaProperty.GetValue(tableAttribute, null);
                if (schemaValue != null && !string.IsNullOrEmpty(schemaValue.ToString()))
                {
                    schema = schemaValue.ToString();
                    valid = true;
                }
            }
        }

        return valid;
    }

    /// <summary>
    /// Returns the option as its ToString text, for example "Identity" for
    /// DatabaseGeneratedOption.Identity. A matched attribute whose type has no
    /// DatabaseGeneratedOption property gives false.
    /// </summary>
    internal static bool TryGetDatabaseGeneratedOptionAttribute(MemberInfo memberInfo, out string value)
    {
        value = null!;

        var attributes = memberInfo.GetCustomAttributes(false);
        // The LINQ to SQL ColumnAttribute and DatabaseGeneratedAttribute both count, so a member
        // carrying one of each has two matches and gets false.
        var databaseGeneratedAttribute = attributes.Where(x => x.GetType().ToString() == "System.Data.Linq.Mapping.ColumnAttribute" || x.GetType().ToString() == "System.ComponentModel.DataAnnotations.Schema.DatabaseGeneratedAttribute");
        if (databaseGeneratedAttribute.Count() == 1)
        {
            var tableAttribute = databaseGeneratedAttribute.ToArray()[0];
            var dbGeneratedOptionProperty = tableAttribute.GetType().GetProperty("DatabaseGeneratedOption");
            if (dbGeneratedOptionProperty != null)
            {
                var dbGeneratedOptionValue = dbGeneratedOptionProperty.GetValue(tableAttribute, null);
                if (dbGeneratedOptionValue != null && !string.IsNullOrEmpty(dbGeneratedOptionValue.ToString()))
                {
                    value = dbGeneratedOptionValue.ToString()!;
                    return true;
                }
            }
        }

        return false;
    }
    #endregion
}
