using System;
using System.Collections.Generic;
using System.Data.Common;

namespace GarbeNia
{
    /// <summary>
    /// This class represents a BulkOperationOptions and contain additional option for the operation to perform.
    /// Some options can have no effect based on the BulkOperationsManager used. Be sure to select the right manager.
    /// </summary>
    public partial class BulkOperationOptions : IDisposable
    {
        /// <summary>
        /// Gets or sets the result columns names to ignore on BatchBulkInsert.
        /// </summary>
        /// <value>The ignore column result names.</value>
        public List<string> IgnoreColumnOutputNames
        {
            get { return IgnoreColumnOutputNamesStore; }
            set
            {
                // A fresh binder is created on each assignment, so a queued callback keeps the
                // value from its own assignment. Later assignments do not change what an earlier
                // callback will apply.
                var binder = new IgnoreColumnOutputNamesBinder();
                binder.IgnoreColumnOutputNames2 = value;
                // The value is read back from the binder instead of from value, so the getter
                // returns whatever the binder holds. That is the same object that the queued
                // callback will apply.
                IgnoreColumnOutputNamesStore = binder.IgnoreColumnOutputNames2;
                // Every assignment appends a new callback and never replaces an earlier one.
                // Setting this property twice queues two callbacks, each holding its own binder
                // and value. Reading the property returns only the latest value.
                ActionCallbacks.Add(new Action<BulkOperation>(binder.ApplyIgnoreColumnOutputNames));
            }
        }

        /// <summary>
        /// Get or Set the value to add the RowIndex to the CommandText. Default is False.
        /// </summary>
        /// <value>True or False</value>
        public bool CommandParameterAddRowIndex
        {
            get { return AddRowIndexEnabled; }
            set
            {
                var binder = new AddRowIndexState();
                // The flag is captured per assignment, and its callback is added even when the
                // value equals the current one.
                binder.CommandParameterAddRowIndex2 = value;
                AddRowIndexEnabled = binder.CommandParameterAddRowIndex2;
                ActionCallbacks.Add(new Action<BulkOperation>(binder.ApplyCommandParameterAddRowIndex));
            }
        }

        /// <summary>
        /// Get or Set the CommandParameterPrefix. Default can vary from one manager to another.
        /// </summary>
        /// <value>The command parameter prefix to use</value>
        public string CommandParameterPrefix
        {
            get { return ParameterPrefixValue; }
            set
            {
                var binder = new CommandParameterPrefixBinder();
                // The prefix is stored as given; no trimming or validation happens here. An empty
                // or null prefix is queued unchanged.
                binder.CommandParameterPrefix2 = value;
                ParameterPrefixValue = binder.CommandParameterPrefix2;
                ActionCallbacks.Add(new Action<BulkOperation>(binder.ApplyCommandParameterPrefix));
            }
        }

        /// <summary>
        /// Get or Set the CommandParameterSuffix. Default can vary from one manager to another.
        /// </summary>
        /// <value>The command parameter suffix to use</value>
        public string CommandParameterSuffix
        {
            get { return ParameterSuffixValue; }
            set
            {
                var binder = new CommandParameterSuffixBinder();
                // The suffix is stored as given; no trimming or validation happens here. An empty
                // or null suffix is queued unchanged.
                binder.CommandParameterSuffix2 = value;
                ParameterSuffixValue = binder.CommandParameterSuffix2;
                ActionCallbacks.Add(new Action<BulkOperation>(binder.ApplyCommandParameterSuffix));
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether the properties used on the generator are should be compiled or interpreted.
        /// </summary>
        public bool UseCompile
        {
            get { return CompileEnabled; }
            set
            {
                var binder = new CompileState();
                // This assignment queues a callback even when the value is unchanged, so toggling
                // the property repeatedly grows ActionCallbacks.
                binder.UseCompile2 = value;
                CompileEnabled = binder.UseCompile2;
                ActionCallbacks.Add(new Action<BulkOperation>(binder.ApplyUseCompile));
            }
        }

        /// <summary>
        /// Gets or sets the DbConnection used to perform the bulk operation.
        /// </summary>
        /// <value>The DbConnection</value>
        public virtual DbConnection Connection
        {
            // This returns only the value assigned here. It does not resolve ConnectionName,
            // ConnectionString or ConnectionFactory into a connection.
            get { return Connection3; }
            set
            {
                var binder = new ConnectionBinder();
                // Each connection source (Connection, ConnectionName, ConnectionString,
                // ConnectionFactory) has its own binder and callback. Setting more than one queues
                // several callbacks on the same list.
                binder.Connection4 = value;
                Connection3 = binder.Connection4;
                ActionCallbacks.Add(new Action<BulkOperation>(binder.ApplyConnection));
            }
        }

        /// <summary>
        /// Gets or sets the connection name used to perform the bulk operation.
        /// The connection string will be retrieved from configuration file.
        /// https://msdn.microsoft.com/en-us/library/bb397840.aspx
        /// </summary>
        /// <value>The connection name.</value>
        public string ConnectionName
        {
            // The name is kept as given. This setter does not look up the configuration file.
            get { return ConnectionNameValue; }
            set
            {
                var binder = new ConnectionNameBinder();
                binder.ConnectionName2 = value;
                ConnectionNameValue = binder.ConnectionName2;
                ActionCallbacks.Add(new Action<BulkOperation>(binder.ApplyConnectionName));
            }
        }

        /// <summary>
        /// Gets or sets the database connection string.
        /// </summary>
        /// <value>The connection string.</value>
        public string ConnectionString
        {
            get { return ConnectionStringValue; }
            set
            {
                var binder = new ConnectionStringBinder();
                binder.ConnectionString2 = value;
                ConnectionStringValue = binder.ConnectionString2;
                ActionCallbacks.Add(new Action<BulkOperation>(binder.ApplyConnectionString));
            }
        }

        /// <summary>
        /// Gets or sets function to return a DB connection
        /// </summary>
        public Func<DbConnection> ConnectionFactory
        {
            get { return ConnectionFactory3; }
            set
            {
                var binder = new ConnectionFactoryBinder();
                // The factory delegate is stored, not invoked. No connection is created when this
                // property is assigned.
                binder.ConnectionFactory4 = value;
                ConnectionFactory3 = binder.ConnectionFactory4;
                ActionCallbacks.Add(new Action<BulkOperation>(binder.ApplyConnectionFactory));
            }
        }

        /// <summary>
        /// Gets or sets the CustomProvider used to determine database type.
        /// </summary>
        /// <value>The custom provider.</value>
        public CustomProvider CustomProvider
        {
            // A null stored value is not returned as null. The getter falls back to
            // BulkOperationManager.CustomProvider, so clearing this setting restores the
            // manager-wide provider rather than leaving no provider at all.
            get { return CustomProviderInstance ?? BulkOperationManager.CustomProvider; }
            set
            {
                var binder = new CustomProviderBinder();
                binder.CustomProvider2 = value;
                CustomProviderInstance = binder.CustomProvider2;
                ActionCallbacks.Add(new Action<BulkOperation>(binder.ApplyCustomProvider));
            }
        }

        /// <summary>
        /// Gets or sets the DataSource used to perform the bulk operation.
        /// </summary>
        /// <value>The data source.</value>
        public object DataSource
        {
            get { return DataSourceValue; }
            set
            {
                var binder = new DataSourceBinder();
                // DataSource is typed as object, and no type check happens here, so any value,
                // including null, is stored and queued.
                binder.DataSource2 = value;
                DataSourceValue = binder.DataSource2;
                ActionCallbacks.Add(new Action<BulkOperation>(binder.ApplyDataSource));
            }
        }

        /// <summary>
        /// Gets or sets a boolean value indicating if we are in debug mode.
        /// </summary>
        public bool Debug1
        {
            get { return DebugEnabled; }
            set
            {
                var binder = new DebugEnabledBinder();
                // The binder's field shares the name of this class's backing field, but they are
                // separate; this class reads its value back from the binder.
                binder.DebugEnabled = value;
                DebugEnabled = binder.DebugEnabled;
                ActionCallbacks.Add(new Action<BulkOperation>(binder.ApplyDebugEnabled));
            }
        }

        /// <summary>
        /// Gets or sets the name of the destination table used to perform the bulk operation.
        /// </summary>
        /// <value>The name of the destination table.</value>
        public string DestinationTableName
        {
            get { return DestinationTable; }
            set
            {
                var binder = new DestinationTableNameBinder();
                // The table name is kept as given. Any escaping or splitting on dots is not done
                // in this setter.
                binder.DestinationTableName2 = value;
                DestinationTable = binder.DestinationTableName2;
                ActionCallbacks.Add(new Action<BulkOperation>(binder.ApplyDestinationTableName));
            }
        }

        /// <summary>
        /// Gets or sets the name of the destination schema used to perform the bulk operation.
        /// </summary>
        /// <value>The name of the destination schema.</value>
        public string DestinationSchemaName
        {
            get { return DestinationSchema; }
            set
            {
                var binder = new DestinationSchemaNameBinder();
                // The schema name is stored separately from DestinationTableName, and each gets
                // its own queued callback.
                binder.DestinationSchemaName2 = value;
                DestinationSchema = binder.DestinationSchemaName2;
                ActionCallbacks.Add(new Action<BulkOperation>(binder.ApplyDestinationSchemaName));
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether to disable dot check for escape table name.
        /// </summary>
        /// <value><c>true</c> if to disable dot check for escape table name; otherwise, <c>false</c>.</value>
        public bool DisableDotCheckForEscapeTableName
        {
            get { return DisableDotCheckForEscapeTableNameValue; }
            set
            {
                var binder = new DisableDotCheckForEscapeTableNameBinder();
                binder.DisableDotCheckForEscapeTableName2 = value;
                // The getter reads back the field written here, so the value round-trips even
                // though it is stored under a different name.
                DisableDotCheckForEscapeTableNameValue = binder.DisableDotCheckForEscapeTableName2;
                ActionCallbacks.Add(new Action<BulkOperation>(binder.ApplyDisableDotCheckForEscapeTableName));
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether it should perform a legacy batch operation.
        /// </summary>
        /// <value><c>true</c> if we do a legacy batch operation; otherwise, <c>false</c>.</value>
        public bool UseLegacyBatchOperation
        {
            get { return UseLegacyBatchOperationValue; }
            set
            {
                var binder = new LegacyBatchState();
                binder.UseLegacyBatchOperation2 = value;
                // The getter returns exactly this stored flag, so reading the property after
                // assignment yields the assigned value.
                UseLegacyBatchOperationValue = binder.UseLegacyBatchOperation2;
                ActionCallbacks.Add(new Action<BulkOperation>(binder.ApplyUseLegacyBatchOperation));
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether to include graph.
        /// </summary>
        /// <value><c>true</c> if to include graph; otherwise, <c>false</c>.</value>
        public bool IncludeGraph
        {
            get { return IncludeGraphValue; }
            set
            {
                var binder = new GraphState();
                binder.IncludeGraph2 = value;
                // The getter reads the same field that this setter writes, so IncludeGraph
                // round-trips the assigned value.
                IncludeGraphValue = binder.IncludeGraph2;
                ActionCallbacks.Add(new Action<BulkOperation>(binder.ApplyIncludeGraph));
            }
        }

        /// <summary>
        /// Gets or sets the include graph operation builder.
        /// </summary>
        /// <value>The include graph operation builder.</value>
        public Action<BulkOperation> IncludeGraphOperationBuilder
        {
            // The delegate is stored and queued as given, and this setter never invokes it. A null
            // delegate is queued like any other value.
            get { return IncludeGraphOperationBuilderValue; }
            set
            {
                var binder = new GraphBuilderState();
                binder.IncludeGraphOperationBuilder2 = value;
                IncludeGraphOperationBuilderValue = binder.IncludeGraphOperationBuilder2;
                ActionCallbacks.Add(new Action<BulkOperation>(binder.ApplyIncludeGraphOperationBuilder));
            }
        }

        /// <summary>
        /// Unlike the public settings, this map only stores its value and queues no callback.
        /// Assigning it has no effect through ActionCallbacks, and setting it to null is kept as
        /// is.
        /// </summary>
        internal Dictionary<string, string> ColumnMap
        {
            get { return ColumnMapStore; }
            // The reference is stored directly, so a caller that mutates the dictionary afterwards
            // changes the map this instance exposes.
            set { ColumnMapStore = value; }
        }

        /// <summary>
        /// Gets or sets a value indicating whether the OutputDirection info display column (bulk insert batch) are added automatically if needed. Default is False.
        /// </summary>
        /// <value><c>true</c> if [automatic map output direction]; otherwise, <c>false</c>.</value>
        public bool AutoMapOutputDirection
        {
            get { return AutoMapOutputDirectionValue; }
            set
            {
                var binder = new AutoMapOutputDirectionBinder();
                binder.AutoMapOutputDirection2 = value;
                // The getter reads this field, so the property returns the last assigned value.
                AutoMapOutputDirectionValue = binder.AutoMapOutputDirection2;
                ActionCallbacks.Add(new Action<BulkOperation>(binder.ApplyAutoMapOutputDirection));
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether we disable the column primary key auto input.
        /// </summary>
        /// <value><c>true</c> if [disable column primary key automatic input]; otherwise, <c>false</c>.</value>
        public bool DisableColumnPrimaryKeyAutoInput
        {
            get { return DisableColumnPrimaryKeyAutoInputValue; }
            set
            {
                var binder = new DisableColumnPrimaryKeyAutoInputBinder();
                binder.DisableColumnPrimaryKeyAutoInput2 = value;
                // The getter reads this same field, which keeps get and set consistent for this
                // property.
                DisableColumnPrimaryKeyAutoInputValue = binder.DisableColumnPrimaryKeyAutoInput2;
                ActionCallbacks.Add(new Action<BulkOperation>(binder.ApplyDisableColumnPrimaryKeyAutoInput));
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether we do not care about errors. Default is ThrowsException.
        /// </summary>
        /// <value>The error mode to use.</value>
        public ErrorModeType ErrorMode
        {
            get { return ErrorMode2; }
            set
            {
                var binder = new ErrorModeBinder();
                // The chosen mode is captured in this binder, so each assignment queues its own
                // ErrorModeType value for the operation.
                binder.ErrorMode3 = value;
                ErrorMode2 = binder.ErrorMode3;
                ActionCallbacks.Add(new Action<BulkOperation>(binder.ApplyErrorMode));
            }
        }

        /// <summary>
        /// Gets or sets a value indicating a list of error encountered.
        /// </summary>
        /// <value>The errors.</value>
        public List<BulkOperationError> Errors
        {
            // The getter returns the list reference itself. Errors added to that list are visible
            // to anyone holding the same reference.
            get { return ErrorList; }
            set
            {
                var binder = new ErrorsBinder();
                binder.Errors2 = value;
                // Assigning a new list replaces the stored reference and queues a callback
                // carrying that list. A null assignment is stored and queued unchanged.
                ErrorList = binder.Errors2;
                ActionCallbacks.Add(new Action<BulkOperation>(binder.ApplyErrors));
            }
        }
    }
}
