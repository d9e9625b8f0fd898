/*
 * Decides which database provider a bulk operation uses, checks that its connection settings are
 * usable, and reads table and column metadata from attributes found by their type name.
 * ResolveProvider2 probes for SQL Server by opening a short-lived connection, while
 * ResolveProviderFromConfig maps a configured provider name to a ProviderType. The Validate
 * methods throw when the connection sources are missing, conflicting or not open. The TryGet
 * helpers share one pattern: find exactly one attribute with a given simple type name, read one
 * property from it by reflection, and return true only when a usable value was found.
 */
using System;
using System.Data.Common;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using GarbeNia.Internal;
using CoreExtensions = GarbeNia.Internal.CoreExtensions;
using System.Configuration;

namespace GarbeNia{
    /// <summary>
    /// Bulk Operation Class
    /// </summary>
    public partial class BulkOperation : IDisposable{
        /// <summary>
        /// Tries to open a SQL Server connection with two connection string builder types in turn,
        /// and sets Provider to SqlServer on the first success. The connectionType flag records
        /// success, and exceptions from either attempt are swallowed. If both attempts fail, the
        /// method throws. Context.IsReadOnly is set to true before any probe, whatever the outcome.
        /// </summary>
        internal void ResolveProvider2(){
            var connectionType = false;
            // An empty or null ConnectionStringSetting falls back to Context.SchemaName as the
            // text to probe with.
            var connectionString = string.IsNullOrEmpty(ConnectionStringSetting) ? Context.SchemaName : ConnectionStringSetting;
            Context.IsReadOnly = true;
            try{
                // The builder is found by full type name and built through its string constructor,
                // so it is held as dynamic in order to set ConnectTimeout. If GetType returns
                // null, the chained GetConstructor call throws, and the catch below sends control
                // to the second attempt.
                dynamic scb = ProviderAssemblies.ResolveSqlClientAssembly(this).GetType("System.Data.SqlClient.SqlConnectionStringBuilder")
                    .GetConstructor(new[]{typeof(string)}).Invoke(new[]{connectionString});
                // A one-second timeout keeps a failed probe short. The builder's rebuilt
                // ConnectionString carries that timeout into the connection, which is opened and
                // then disposed by the using block.
                scb.ConnectTimeout = 1;
                using (var connection = ConnectionUnwrapper.CreateConnection(this)){
                    connection.ConnectionString = scb.ConnectionString;
                    connection.Open();
                }

                // Reached only when Open did not throw.
                Provider = ProviderType.SqlServer;
                connectionType = true;
            }
            catch (Exception){
                //nothing
            }

            if (!connectionType){
                try{
                    // IsComplete is raised before this attempt and lowered again in the catch, so
                    // it stays true only when this builder type succeeded.
                    Context.IsComplete = true;
                    dynamic scb = ProviderAssemblies.ResolveSqlClientAssembly(this).GetType("Microsoft.Data.SqlClient.SqlConnectionStringBuilder")
                        .GetConstructor(new[]{typeof(string)}).Invoke(new[]{connectionString});
                    scb.ConnectTimeout = 1;
                    using (var connection = ConnectionUnwrapper.CreateConnection(this)){
                        connection.ConnectionString = scb.ConnectionString;
                        connection.Open();
                    }

                    Provider = ProviderType.SqlServer;
                    connectionType = true;
                }
                catch (Exception){
                    Context.IsComplete = false;
                }
            }

            // Both probes failed, so no provider was set.
            if (!connectionType){
                throw new Exception("The Provider could not be resolved. You must explicitly set the Provider.");
            }
        }

        /// <summary>
        /// Matches the trimmed, lower-cased provider name in order: the two SqlClient names must
        /// match exactly, and every later name only as a prefix. For example, "  MySqlConnector "
        /// becomes "mysqlconnector" and gives MySqlConnector. "system.data.sqlclient.x" matches no
        /// branch. A name that matches nothing leaves Provider unchanged and does not throw.
        /// </summary>
        private void ResolveProviderFromConfig(){
            // Assumes that a connection string named by ConnectionNameSetting exists and has a non-null
            // ProviderName; otherwise this line throws. ValidateConnectionName checks the first of
            // these.
            var name = CoreExtensions.ToLower_InvariantCulture_Core(ConfigurationManager.ConnectionStrings[ConnectionNameSetting].ProviderName.Trim());
            if (name == "system.data.sqlclient"){
                Provider = ProviderType.SqlServer;
            }
            else if (name == "microsoft.data.sqlclient"){
                // As with the second probe in ResolveProvider2, this client also sets
                // Context.IsComplete.
                Context.IsComplete = true;
                Provider = ProviderType.SqlServer;
            }
            else if (CoreExtensions.StartsWith_InvariantCulture_Core(name, "system.data.sqlserverce")){
                Provider = ProviderType.SqlServerCompact;
            }
            else if (CoreExtensions.StartsWith_InvariantCulture_Core(name, "mysql.data.mysqlclient")){
                Provider = ProviderType.MySql;
            }
            else if (CoreExtensions.StartsWith_InvariantCulture_Core(name, "devart.data.mysql")){
                Provider = ProviderType.MySqlDevArt;
            }
            else if (CoreExtensions.StartsWith_InvariantCulture_Core(name, "mysqlconnector")){
                Provider = ProviderType.MySqlConnector;
            }
            else if (CoreExtensions.StartsWith_InvariantCulture_Core(name, "system.data.sqlite")){
                Provider = ProviderType.SQLite;
            }
            else if (CoreExtensions.StartsWith_InvariantCulture_Core(name, "microsoft.data.sqlite")){
                Provider = ProviderType.SQLiteMicrosoft;
            }
            else if (CoreExtensions.StartsWith_InvariantCulture_Core(name, "devart.data.sqlite")){
                Provider = ProviderType.SQLiteDevArt;
            }
            else if (CoreExtensions.StartsWith_InvariantCulture_Core(name, "firebirdsql.data.firebirdclient")){
                Provider = ProviderType.Firebird;
            }
            else if (CoreExtensions.StartsWith_InvariantCulture_Core(name, "oracle.dataaccess.client")){
                Provider = ProviderType.Oracle;
            }
            else if (CoreExtensions.StartsWith_InvariantCulture_Core(name, "oracle.manageddataaccess.client")){
                Provider = ProviderType.OracleManaged;
            }
            else if (CoreExtensions.StartsWith_InvariantCulture_Core(name, "devart.data.oracle")){
                Provider = ProviderType.OracleDevArt;
            }
            else if (CoreExtensions.StartsWith_InvariantCulture_Core(name, "npgsql") || CoreExtensions.StartsWith_InvariantCulture_Core(name, "postgresql")){
                Provider = ProviderType.PostgreSql;
            }
            else if (CoreExtensions.StartsWith_InvariantCulture_Core(name, "devart.data.postgresql")){
                Provider = ProviderType.PostgreSqlDevArt;
            }
        }

        /// <summary>
        /// Passes when at least one source is present that lets a connection be created: ConnectionStringSetting,
        /// ConnectionNameSetting or ConnectionFactory2. An existing Connection2 alone does not count.
        /// </summary>
        private void ValidateConnectionSource(){
            // Empty strings count as unset, the same as null.
            if (string.IsNullOrEmpty(ConnectionStringSetting) == false || string.IsNullOrEmpty(ConnectionNameSetting) == false || ConnectionFactory2 != null){
                return;
            }

            throw new Exception("The Connection must be created dynamically. You must set a valid _connectionString, ConnectionName or ConnectionFactory");
        }

        /// <summary>
        /// At most one of Connection2, ConnectionStringSetting, ConnectionNameSetting and ConnectionFactory2 may be set. hasCon
        /// records whether an earlier source was seen; each later source fails if one already was.
        /// For example, Connection2 plus ConnectionNameSetting fails, and ConnectionStringSetting alone passes. Having none set
        /// passes this check.
        /// </summary>
        private void ValidateExclusiveConnection(){
            var ok = true;
            var hasCon = Connection2 != null;
            if (string.IsNullOrEmpty(ConnectionStringSetting) == false){
                ok = hasCon == false;
                hasCon = true;
            }

            if (ok){
                if (string.IsNullOrEmpty(ConnectionNameSetting) == false){
                    ok = hasCon == false;
                    hasCon = true;
                }
            }

            if (ok){
                if (ConnectionFactory2 != null){
                    // hasCon is not updated here because no source is checked after the factory.
                    ok = hasCon == false;
                }
            }

            if (!ok){
                throw new Exception("The Connection must be exclusive. You can only set one connection at a time.");
            }
        }

        /// <summary>
        /// Requires ConnectionNameSetting to name an entry in the application's connectionStrings
        /// configuration.
        /// </summary>
        private void ValidateConnectionName(){
            // The ConfigurationManager.ConnectionStrings indexer returns null for a name that is
            // not configured.
            if (ConfigurationManager.ConnectionStrings[ConnectionNameSetting] != null){
                return;
            }

            throw new Exception("The ConnectionName doesn't exists. You must specify a valid ConnectionName.");
        }

        /// <summary>
        /// Throws only when none of the four sources is set. Unlike ValidateConnectionSource, an
        /// existing Connection2 counts here.
        /// </summary>
        private void ValidateConnectionPresent(){
            if (!(Connection2 != null || string.IsNullOrEmpty(ConnectionStringSetting) == false || string.IsNullOrEmpty(ConnectionNameSetting) == false || ConnectionFactory2 != null)){
                throw new Exception("The Connection cannot be null. You must specify a valid Connection, _connectionString, ConnectionName or ConnectionFactory.");
            }
        }

        /// <summary>
        /// Reads Connection2.State directly, so Connection2 must not be null. Any state other than
        /// Open throws, including Connecting and Broken.
        /// </summary>
        private void ValidateConnectionOpen(){
            if (Connection2.State == System.Data.ConnectionState.Open){
                return;
            }

            throw new Exception("The Connection State is invalid. The Connection State must be open.");
        }

        /// <summary>
        /// Matches the attribute by simple type name only, so an attribute of that name from any
        /// namespace qualifies; inherited attributes are not searched. Zero matches or two or more
        /// matches return false. On success the property value's ToString text is returned, and an
        /// empty text counts as not found.
        /// </summary>
        internal static bool TryGetDatabaseGeneratedAttribute(MemberInfo memberInfo, out string outputDatabaseGeneratedOption){
            PropertyInfo databaseGeneratedOptionProperty = null;
            object dboAttribute = null;
            outputDatabaseGeneratedOption = null;

            var memberAttributes = memberInfo.GetCustomAttributes(false);
            var dboAttribs = memberAttributes.Where(q => q.GetType().Name == "DatabaseGeneratedAttribute").ToArray();
            if (dboAttribs.Length == 1){
                dboAttribute = dboAttribs[0];
                databaseGeneratedOptionProperty = dboAttribute.GetType().GetProperty("DatabaseGeneratedOption");
                if (databaseGeneratedOptionProperty != null){
                    var val1 = databaseGeneratedOptionProperty.GetValue(dboAttribute, null);
                    if (val1 != null && string.IsNullOrEmpty(val1.ToString()) == false){
                        outputDatabaseGeneratedOption = val1.ToString();
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Same pattern as TryGetDatabaseGeneratedAttribute, reading the TypeName property of an
        /// attribute named ColumnAttribute.
        /// </summary>
        internal static bool TryGetTypeNameAttribute(MemberInfo memberInfo, out string outputTypeName){
            PropertyInfo typeNameProperty = null;
            object columnAttribute = null;
            outputTypeName = null;

            var memberAttributes = memberInfo.GetCustomAttributes(false);
            var dataTypeAttribs = memberAttributes.Where(q => q.GetType().Name == "ColumnAttribute").ToArray();
            if (dataTypeAttribs.Length == 1){
                columnAttribute = dataTypeAttribs[0];
                typeNameProperty = columnAttribute.GetType().GetProperty("TypeName");
                if (typeNameProperty != null){
                    var val1 = typeNameProperty.GetValue(columnAttribute, null);
                    if (val1 != null && string.IsNullOrEmpty(val1.ToString()) == false){
                        outputTypeName = val1.ToString();
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Reads the Length property of a single StringLengthAttribute, and outputStringLength
        /// stays -1 when false is returned. For example, a value of 50 becomes the text "50" and
        /// parses to 50. Once a non-empty value is found, the method returns true even if the parse
        /// fails, and then outputStringLength is 0, because int.TryParse sets it to 0 on failure.
        /// </summary>
        internal static bool TryGetLengthAttribute(MemberInfo memberInfo, out int outputStringLength){
            PropertyInfo stringLengthProperty = null;
            object stringLengthAttribute = null;
            outputStringLength = -1;

            var memberAttributes = memberInfo.GetCustomAttributes(false);
            var dataTypeAttribs = memberAttributes.Where(q => q.GetType().Name == "StringLengthAttribute").ToArray();
            if (dataTypeAttribs.Length == 1){
                stringLengthAttribute = dataTypeAttribs[0];
                stringLengthProperty = stringLengthAttribute.GetType().GetProperty("Length");
                if (stringLengthProperty != null){
                    var val1 = stringLengthProperty.GetValue(stringLengthAttribute, null);
                    if (val1 != null && string.IsNullOrEmpty(val1.ToString()) == false){
                        int.TryParse(val1.ToString(), out outputStringLength);
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Looks up the same StringLengthAttribute as TryGetLengthAttribute but reads MaximumLength
        /// instead of Length. The rest of the flow is the same: -1 when false, and true with 0 when
        /// the text does not parse.
        /// </summary>
        internal static bool TryGetMaxLengthAttribute(MemberInfo memberInfo, out int outputStringLength){
            PropertyInfo stringLengthProperty = null;
            object stringLengthAttribute = null;
            outputStringLength = -1;

            var memberAttributes = memberInfo.GetCustomAttributes(false);
            var dataTypeAttribs = memberAttributes.Where(q => q.GetType().Name == "StringLengthAttribute").ToArray();
            if (dataTypeAttribs.Length == 1){
                stringLengthAttribute = dataTypeAttribs[0];
                stringLengthProperty = stringLengthAttribute.GetType().GetProperty("MaximumLength");
                if (stringLengthProperty != null){
                    var val1 = stringLengthProperty.GetValue(stringLengthAttribute, null);
                    if (val1 != null && string.IsNullOrEmpty(val1.ToString()) == false){
                        int.TryParse(val1.ToString(), out outputStringLength);
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Reads Name and Schema separately from a single TableAttribute and returns true when
        /// either one is non-empty. For example, an attribute with Schema "dbo" and no Name returns
        /// true, with outputTableName null and outputSchemaName "dbo". Callers must therefore check
        /// each output for null.
        /// </summary>
        internal static bool TryGetNameAndSchemaAttributes(MemberInfo memberInfo, out string outputTableName, out string outputSchemaName){
            PropertyInfo tableProperty = null;
            PropertyInfo schemaProperty = null;
            object tableAttribute = null;
            outputTableName = null;
            outputSchemaName = null;
            var result = false;

            var memberAttributes = memberInfo.GetCustomAttributes(false);
            var tableAttribs = memberAttributes.Where(q => q.GetType().Name == "TableAttribute").ToArray();
            if (tableAttribs.Length == 1){
                tableAttribute = tableAttribs[0];
                tableProperty = tableAttribute.GetType().GetProperty("Name");
                if (tableProperty != null){
                    var val1 = tableProperty.GetValue(tableAttribute, null);
                    if (val1 != null && string.IsNullOrEmpty(val1.ToString()) == false){
                        outputTableName = val1.ToString();
                        result = true;
                    }
                }

                // The schema is read even when the name was missing, so result can come from this
                // block alone.
                schemaProperty = tableAttribute.GetType().GetProperty("Schema");
                if (schemaProperty != null){
                    var val1 = schemaProperty.GetValue(tableAttribute, null);
                    if (val1 != null && string.IsNullOrEmpty(val1.ToString()) == false){
                        outputSchemaName = val1.ToString();
                        result = true;
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Returns the Value property of a single SpatialDataTypeAttribute as the raw object.
        /// Unlike the string helpers, there is no emptiness check: any non-null value counts as
        /// found.
        /// </summary>
        internal static bool TryGetValueAttribute(MemberInfo memberInfo, out object outputSpatialDataType){
            PropertyInfo valueProperty = null;
            object spatialDataTypeAttribute = null;
            outputSpatialDataType = null;

            var memberAttributes = memberInfo.GetCustomAttributes(false);
            var spatialDataTypeAttribs = memberAttributes.Where(q => q.GetType().Name == "SpatialDataTypeAttribute").ToArray();
            if (spatialDataTypeAttribs.Length == 1){
                spatialDataTypeAttribute = spatialDataTypeAttribs[0];
                valueProperty = spatialDataTypeAttribute.GetType().GetProperty("Value");
                if (valueProperty != null){
                    var val1 = valueProperty.GetValue(spatialDataTypeAttribute, null);
                    if (val1 != null){
                        outputSpatialDataType = val1;
                        return true;
                    }
                }
            }

            return false;
        }
    }
}
