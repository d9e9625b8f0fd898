using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.Entity;
using Z.EntityFramework.Extensions;

namespace GarbeNia
{
    /// <summary>
    /// Represents the bulk operation options.
    /// </summary>
    public partial class BulkOperationOptions : IDisposable
    {
        #region ColumnCustomMapping

        /// <summary>
        /// Represents a list of mapping between the entity name and property and another name when going to the database.
        /// </summary>
        internal Dictionary<string, string> ColumnMappings2
        {
            get { return columnAliases; }
            set { columnAliases = value; }
        }

        #endregion

        #region CommandParameter

        /// <summary>
        /// Gets or sets a boolean indicating if the row index should be added at the end of command parameter.
        /// Parameter Name: Name{Suffix} or {Prefix}Name, {Prefix}Name{Suffix}, {Prefix}Name{Index}{Suffix}
        /// </summary>
        public bool CommandParameterAddRowIndex
        {
            // The getter reads the backing field, not the queued actions, so it reports the last
            // value set even before any queued action has been applied.
            get { return CommandParameterAddRowIndexSetting; }
            set
            {
                CommandParameterAddRowIndexSetting = value;
                // The lambda captures this call's value, so later changes to the backing field do
                // not alter what this action applies.
                PostOperationActions.Add(new Action<BulkOperation>(x => x.CommandParameterAddRowIndex = value));
            }
        }

        /// <summary>
        /// Gets or sets the command parameter prefix.
        /// Parameter Name: {Prefix}Name{Suffix}
        /// </summary>
        public string CommandParameterPrefix
        {
            get { return CommandParameterPrefixSetting; }
            set
            {
                CommandParameterPrefixSetting = value;
                PostOperationActions.Add(new Action<BulkOperation>(x => x.CommandParameterPrefix = value));
            }
        }

        /// <summary>
        /// Gets or sets the command parameter suffix.
        /// Parameter Name: {Prefix}Name{Suffix}
        /// </summary>
        public string CommandParameterSuffix
        {
            get { return CommandParameterSuffixSetting; }
            set
            {
                CommandParameterSuffixSetting = value;
                PostOperationActions.Add(new Action<BulkOperation>(x => x.CommandParameterSuffix = value));
            }
        }

        #endregion

        #region Compile

        /// <summary>
        /// Gets or sets a value indicating whether the mapped stored procedure should be compiled.
        /// </summary>
        public bool UseCompile
        {
            get { return UseCompileSetting; }
            set
            {
                UseCompileSetting = value;
                PostOperationActions.Add(new Action<BulkOperation>(x => x.UseCompile = value));
            }
        }

        #endregion

        #region Connection

        /// <summary>
        /// Gets or sets the DbConnection to use.
        /// </summary>
        public virtual DbConnection Connection
        {
            // The getter returns whatever was last assigned, and null until a connection is set.
            // This property is virtual, so a derived class can override it.
            get { return ActiveConnection; }
            set
            {
                ActiveConnection = value;
                // Connection, ConnectionName, ConnectionString and ConnectionFactory each queue
                // their own action, so setting several of them applies all of them to the
                // operation in the order they were set.
                PostOperationActions.Add(new Action<BulkOperation>(x => x.Connection = value));
            }
        }

        #region ConnectionName and ConnectionString

        /// <summary>
        /// Gets or sets the connection string name to use.
        /// </summary>
        public string ConnectionName
        {
            get { return ConnectionNameSetting; }
            set
            {
                ConnectionNameSetting = value;
                PostOperationActions.Add(new Action<BulkOperation>(x => x.ConnectionName = value));
            }
        }

        /// <summary>
        /// Gets or sets the connection string.
        /// </summary>
        public string ConnectionString
        {
            get { return ConnectionStringSetting; }
            set
            {
                ConnectionStringSetting = value;
                PostOperationActions.Add(new Action<BulkOperation>(x => x.ConnectionString = value));
            }
        }

        #endregion

        /// <summary>
        /// Gets or sets the connection factory.
        /// </summary>
        public Func<DbConnection> ConnectionFactory
        {
            get { return ConnectionFactorySetting; }
            set
            {
                ConnectionFactorySetting = value;
                PostOperationActions.Add(new Action<BulkOperation>(x => x.ConnectionFactory = value));
            }
        }

        #endregion

        #region CustomProvider

        /// <summary>
        /// Gets the custom provider or get the default custom provider from BulkOperationManager.
        /// </summary>
        /// <value>The custom provider.</value>
        public CustomProvider CustomProvider
        {
            get
            {
                // A null instance falls back to BulkOperationManager.CustomProvider on every read.
                // The shared default is looked up at read time, not copied when the options are
                // created.
                return CustomProviderInstance ?? BulkOperationManager.CustomProvider;
            }
            set
            {
                // Assigning null clears the per-options provider, so reads return the manager's
                // default again. The queued action still passes null to the operation.
                CustomProviderInstance = value;
                PostOperationActions.Add(new Action<BulkOperation>(x => x.CustomProvider = value));
            }
        }

        #endregion

        #region DataSource

        /// <summary>
        /// Gets or sets a data source used when a IDataReader or DbDataReader is not provided.
        /// Supported type: DataTable, DbDataReader, IDataReader, IEnumerable
        /// </summary>
        public object DataSource
        {
            // The value is stored as object with no type check here. Whether it is a DataTable,
            // DbDataReader, IDataReader or IEnumerable only matters once the operation consumes
            // it.
            get { return DataSourceSetting; }
            set
            {
                DataSourceSetting = value;
                PostOperationActions.Add(new Action<BulkOperation>(x => x.DataSource = value));
            }
        }

        #endregion

        #region Debug1

        /// <summary>
        /// Gets or sets a value indicating whether to debug1 into the Disgnostics window.
        /// </summary>
        public bool Debug1
        {
            get { return Debug1Setting; }
            set
            {
                Debug1Setting = value;
                PostOperationActions.Add(new Action<BulkOperation>(x => x.Debug1 = value));
            }
        }

        #endregion

        #region DisableDotCheckForEscapeTableName

        /// <summary>
        /// Gets or sets a value indicating whether of the table name should split into tabel and schema.
        /// </summary>
        public bool DisableDotCheckForEscapeTableName
        {
            get { return DisableDotCheckForEscapeTableNameSetting; }
            set
            {
                DisableDotCheckForEscapeTableNameSetting = value;
                PostOperationActions.Add(new Action<BulkOperation>(x => x.DisableDotCheckForEscapeTableName = value));
            }
        }

        #endregion

        #region Table and Schema Name

        /// <summary>
        /// Gets or sets the destination name used.
        /// It can be a table name and schema name such as dbo.SchemaName if the schema is not in the table name.
        /// </summary>
        public string DestinationTableName
        {
            get { return DestinationTableNameSetting; }
            set
            {
                // The name is passed through as given. DisableDotCheckForEscapeTableName decides
                // whether the operation splits a dotted name into schema and table.
                DestinationTableNameSetting = value;
                PostOperationActions.Add(new Action<BulkOperation>(x => x.DestinationTableName = value));
            }
        }

        /// <summary>
        /// Gets or sets the destination schema name.
        /// </summary>
        public string DestinationSchemaName
        {
            get { return DestinationSchemaNameSetting; }
            set
            {
                DestinationSchemaNameSetting = value;
                PostOperationActions.Add(new Action<BulkOperation>(x => x.DestinationSchemaName = value));
            }
        }

        #endregion

        #region IncludeGraph

        /// <summary>
        /// Gets or sets a value indicating whether to include all entities in the graph.
        /// </summary>
        public bool IncludeGraph
        {
            get { return IncludeGraphSetting; }
            set
            {
                IncludeGraphSetting = value;
                PostOperationActions.Add(new Action<BulkOperation>(x => x.IncludeGraph = value));
            }
        }

        /// <summary>
        /// Gets or sets the include graph operation builder.
        /// </summary>
        public Action<BulkOperation> IncludeGraphOperationBuilder
        {
            get { return IncludeGraphOperationBuilderSetting; }
            set
            {
                IncludeGraphOperationBuilderSetting = value;
                // The builder is stored as a delegate reference and is not invoked here. It only
                // runs when the operation calls it.
                PostOperationActions.Add(new Action<BulkOperation>(x => x.IncludeGraphOperationBuilder = value));
            }
        }

        #endregion

        #region AutoMapOutputDirection and OutputDirection

        /// <summary>
        /// Gets or sets a value indicating whether auto map the output direction.
        /// </summary>
        public bool AutoMapOutputDirection
        {
            get { return AutoMapOutputDirectionSetting; }
            set
            {
                AutoMapOutputDirectionSetting = value;
                PostOperationActions.Add(new Action<BulkOperation>(x => x.AutoMapOutputDirection = value));
            }
        }

        #endregion

        #region BatchDeleteBuilder

        /// <summary>
        /// Gets or sets the delete operation builder.
        /// </summary>
        public Action<BatchDelete> BatchDeleteBuilder
        {
            get { return OnBatchDelete; }
            set
            {
                OnBatchDelete = value;
                // Only the builder reference is stored here; the delegate is not invoked by the
                // options.
                PostOperationActions.Add(new Action<BulkOperation>(x => x.BatchDeleteBuilder = value));
            }
        }

        #endregion

        #region BatchUpdateBuilder

        /// <summary>
        /// Gets or sets the update operation builder.
        /// </summary>
        public Action<BatchUpdate> BatchUpdateBuilder
        {
            get { return OnBatchUpdate; }
            set
            {
                OnBatchUpdate = value;
                // Only the builder reference is stored here; the delegate is not invoked by the
                // options.
                PostOperationActions.Add(new Action<BulkOperation>(x => x.BatchUpdateBuilder = value));
            }
        }

        #endregion

        #region ContextFactory

        /// <summary>
        /// Gets or sets the context factory.
        /// </summary>
        public Func<DbContext, DbContext> ContextFactory
        {
            get { return ContextFactorySetting; }
            set
            {
                ContextFactorySetting = value;
                // The factory receives a DbContext and returns one. It is not invoked here, only
                // passed on to the operation.
                PostOperationActions.Add(new Action<BulkOperation>(x => x.ContextFactory = value));
            }
        }

        #endregion

        #region PostConfiguration

        /// <summary>
        /// Gets or sets the post configuration tasks.
        /// </summary>
        public Action<BulkOperation> PostConfiguration
        {
            // The backing field is stored untyped and cast on read. If anything other than an
            // Action<BulkOperation> is placed in the field, this cast throws InvalidCastException.
            get { return (Action<BulkOperation>)PostConfigurationSetting; }
            set
            {
                // The assignment needs no cast because an Action<BulkOperation> converts
                // implicitly to the field's type.
                PostConfigurationSetting = value;
                PostOperationActions.Add(new Action<BulkOperation>(x => x.PostConfiguration = value));
            }
        }

        #endregion

        #region AllowConcurrency

        /// <summary>
        /// Gets or sets a value indicating whether the operation should disable a NOLOCK or it can allow concurrency.
        /// </summary>
        public bool AllowConcurrency
        {
            // The getter can return false after true was assigned, because IsReadOnly also gates
            // it. For example, set true with IsReadOnly true and it reads false. The queued action
            // still applies the raw value true to the operation.
            get { return AllowConcurrencySetting && !IsReadOnly; }
            set
            {
                // Only the stored flag changes here; IsReadOnly is left untouched and is combined
                // with it only when read.
                AllowConcurrencySetting = value;
                PostOperationActions.Add(new Action<BulkOperation>(x => x.AllowConcurrency = value));
            }
        }

        #endregion

    }
}
