using System;
using System.Collections.Generic;
using System.Data.Common;

namespace GarbeNia
{
    /// <summary>
    /// Represents the options that can execute a bulk operation
    /// </summary>
    public partial class BulkOperationOptions : IDisposable
    {
        internal Action<BulkOperation> bulkOperationExecuted;
        internal Action<BulkOperation> bulkOperationExecuting;
        internal Dictionary<string, string> columnMappings;
        internal string commandParameterSuffix;
        internal DbConnection connection;
        internal Func<DbConnection> connectionFactory;
        internal string connectionName;
        internal string connectionString;
        internal object dataSource;
        internal bool debugMode;
        internal Action<BulkOperation> deleteFromQueryExecuted;
        internal string destinationSchemaName;
        internal string destinationTableName;
        internal bool disableColumnPrimaryKeyAutoInput;
        internal bool disableDotCheckForEscapeTableName;
        internal ErrorModeType errorMode;
        internal List<BulkOperationError> errors;
        internal bool forceRowsAffectedValidation;
        internal bool includeGraph;
        internal Action<BulkOperation> includeGraphOperationBuilder;
        internal bool skipValidation;
        internal bool useCompile;
        internal bool useLegacyBatchOperation;

        /// <summary>
        /// Gets or sets the SQL Command parameter suffix.
        /// </summary>
        /// <value>The command parameter suffix</value>
        public string CommandParameterSuffix
        {
            get
            {
                return commandParameterSuffix;
            }
            set
            {
                // Every setter queues a step before storing the field, so replaying the queue on a
                // bulk operation gives it the same value; each assignment adds a step, so setting
                // this twice queues two steps and the last one replayed wins.
                BulkOperationActions.Add(option => option.CommandParameterSuffix = value);
                this.commandParameterSuffix = value;
            }
        }

        /// <summary>
        /// Specifiy if you want to use compile pattern for bulk operation.
        /// </summary>
        public bool UseCompile
        {
            get
            {
                return useCompile;
            }
            set
            {
                BulkOperationActions.Add(option => option.UseCompile = value);
                this.useCompile = value;
            }
        }

        /// <summary>
        /// Gets or sets the connection
        /// </summary>
        public virtual DbConnection Connection
        {
            get
            {
                return connection;
            }
            set
            {
                // The captured connection is the same instance handed to the operation when the
                // queue is replayed; no copy of the connection is made here.
                BulkOperationActions.Add(option => option.Connection = value);
                this.connection = value;
            }
        }

        /// <summary>
        /// Gets or sets the factory for connection
        /// </summary>
        public Func<DbConnection> ConnectionFactory
        {
            get
            {
                return connectionFactory;
            }
            set
            {
                // The factory delegate is queued as given and is not invoked at assignment time,
                // so no connection is created by setting it.
                BulkOperationActions.Add(option => option.ConnectionFactory = value);
                this.connectionFactory = value;
            }
        }

        /// <summary>
        /// Gets or sets the name of the connection
        /// </summary>
        /// <value>The name of the connection</value>
        public string ConnectionName
        {
            get
            {
                return connectionName;
            }
            set
            {
                BulkOperationActions.Add(option => option.ConnectionName = value);
                this.connectionName = value;
            }
        }

        /// <summary>
        /// Gets or sets the connection string
        /// </summary>
        /// <value>The connection string</value>
        public string ConnectionString
        {
            get
            {
                return connectionString;
            }
            set
            {
                BulkOperationActions.Add(option => option.ConnectionString = value);
                this.connectionString = value;
            }
        }

        /// <summary>
        /// Gets or sets the custom provider.
        /// </summary>
        /// <value>The custom provider</value>
        public CustomProvider CustomProvider
        {
            // A null field means no per-instance provider was set, so the getter falls back to the
            // global BulkOperationManager.CustomProvider; a queued null is replayed as null and
            // still shows the global provider on the target.
            get { return customProvider ?? BulkOperationManager.CustomProvider; }
            set
            {
                BulkOperationActions.Add(option => option.CustomProvider = value);
                this.customProvider = value;
            }
        }

        /// <summary>
        /// Gets or sets the data source.
        /// </summary>
        /// <value>The data source</value>
        public object DataSource
        {
            get
            {
                return dataSource;
            }
            set
            {
                // The step captures the object reference, not a snapshot, so changes made to the
                // data source after this assignment are what the replayed operation sees.
                BulkOperationActions.Add(option => option.DataSource = value);
                this.dataSource = value;
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether [debug 1].
        /// </summary>
        /// <value><c>true</c> if [debug 1]; otherwise, <c>false</c>.</value>
        public bool Debug1
        {
            get { return debugMode; }
            set
            {
                // The public name Debug1 stores into the field debugMode, so both names refer to
                // the same setting.
                BulkOperationActions.Add(option => option.Debug1 = value);
                debugMode = value;
            }
        }

        /// <summary>
        /// Gets or sets the name of the destination table name.
        /// </summary>
        /// <value>The name of the destination table</value>
        public string DestinationTableName
        {
            get { return destinationTableName; }
            set
            {
                BulkOperationActions.Add(option => option.DestinationTableName = value);
                // Null and empty names are queued and stored unchecked, so a null table name
                // reaches the operation unchanged.
                this.destinationTableName = value;
            }
        }

        /// <summary>
        /// Gets or sets the name of the destination schema name.
        /// </summary>
        /// <value>The name of the destination schema</value>
        public string DestinationSchemaName
        {
            get
            {
                return destinationSchemaName;
            }
            set
            {
                BulkOperationActions.Add(option => option.DestinationSchemaName = value);
                // A null schema name is queued and stored the same way as any other value.
                destinationSchemaName = value;
            }
        }

        /// <summary>
        /// Determine if the related graph should be included in the operation.
        /// </summary>
        /// <value>
        ///   <c>true</c> if the graph should be included; otherwise, <c>false</c>.
        /// </value>
        public bool IncludeGraph
        {
            get { return includeGraph; }
            set
            {
                BulkOperationActions.Add(option => option.IncludeGraph = value);
                this.includeGraph = value;
            }
        }

        /// <summary>
        /// Allow to alter the bulk operation generated for each graph.
        /// </summary>
        /// <value>
        /// The bulk operation graph builder.
        /// </value>
        public Action<BulkOperation> IncludeGraphOperationBuilder
        {
            get { return includeGraphOperationBuilder; }
            set
            {
                // The builder delegate is replayed as given; queuing it does not run it.
                BulkOperationActions.Add(option => option.IncludeGraphOperationBuilder = value);
                this.includeGraphOperationBuilder = value;
            }
        }

        /// <summary>
        /// No step is queued here, so column mappings set through this property stay on the options
        /// object and are not replayed onto the bulk operation.
        /// </summary>
        internal Dictionary<string, string> ColumnMappings2
        {
            get { return columnMappings; }
            set { columnMappings = value; }
        }

        /// <summary>
        /// Specify this option to use the legacy batch operation.
        /// </summary>
        /// <value>
        ///   <c>true</c> if [use legacy bulk operation]; otherwise, <c>false</c>.
        /// </value>
        public bool UseLegacyBatchOperation
        {
            get { return useLegacyBatchOperation; }
            set
            {
                BulkOperationActions.Add(option => option.UseLegacyBatchOperation = value);
                this.useLegacyBatchOperation = value;
            }
        }

        /// <summary>
        /// Specifies if INSERT and UPDATE operations should automatically map Output values back to model object.
        /// </summary>
        public bool AutoMapOutputDirection
        {
            get { return autoMapOutputDirection; }
            set
            {
                BulkOperationActions.Add(option => option.AutoMapOutputDirection = value);
                this.autoMapOutputDirection = value;
            }
        }

        /// <summary>
        /// Disable the addition of a primary key (auto input = identity).
        /// </summary>
        public bool DisableColumnPrimaryKeyAutoInput
        {
            get { return disableColumnPrimaryKeyAutoInput; }
            set
            {
                BulkOperationActions.Add(option => option.DisableColumnPrimaryKeyAutoInput = value);
                this.disableColumnPrimaryKeyAutoInput = value;
            }
        }

        /// <summary>
        /// Disable the check for '.' in table name.
        /// </summary>
        public bool DisableDotCheckForEscapeTableName
        {
            get { return disableDotCheckForEscapeTableName; }
            set
            {
                BulkOperationActions.Add(option => option.DisableDotCheckForEscapeTableName = value);
                this.disableDotCheckForEscapeTableName = value;
            }
        }

        /// <summary>
        /// Specify the behavior to adopt when an exception happen on database.
        /// </summary>
        public ErrorModeType ErrorMode
        {
            get { return errorMode; }
            set
            {
                // The error mode is queued like the other settings, so the replayed operation
                // starts with the same mode set here.
                BulkOperationActions.Add(option => option.ErrorMode = value);
                this.errorMode = value;
            }
        }

        /// <summary>
        /// Get BulkOperationError list that happen during operation.
        /// </summary>
        public List<BulkOperationError> Errors
        {
            get { return errors; }
            set
            {
                // Here the field is stored before the step is queued; since neither statement
                // reads the other, both orders leave the same field value and the same queued
                // step.
                errors = value;
                // The step captures the list reference itself, so the target operation and these
                // options end up sharing one Errors list rather than separate copies.
                BulkOperationActions.Add(option => option.Errors = value);
            }
        }

        /// <summary>
        /// Gets or sets the Action to be call after the bulk operation build. Use it for debug purpose
        /// </summary>
        public Action<BulkOperation> BulkOperationExecuted
        {
            get { return bulkOperationExecuted; }
            set
            {
                // Both callbacks are stored as single delegates, so assigning one replaces the
                // earlier handler rather than adding to it, and the replay repeats that
                // replacement.
                BulkOperationActions.Add(option => option.BulkOperationExecuted = value);
                this.bulkOperationExecuted = value;
            }
        }

        /// <summary>
        /// Gets or sets the Action to be call before the bulk operation build. Use it for debug purpose
        /// </summary>
        public Action<BulkOperation> BulkOperationExecuting
        {
            get { return bulkOperationExecuting; }
            set
            {
                BulkOperationActions.Add(option => option.BulkOperationExecuting = value);
                this.bulkOperationExecuting = value;
            }
        }

        /// <summary>
        /// Gets or sets the Action to be call after the bulk operation on query. Use it for debug purpose
        /// </summary>
        public Action<BulkOperation> DeleteFromQueryExecuted
        {
            get { return deleteFromQueryExecuted; }
            set
            {
                BulkOperationActions.Add(option => option.DeleteFromQueryExecuted = value);
                this.deleteFromQueryExecuted = value;
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether the rows affected validation is forced.
        /// </summary>
        public bool ForceRowsAffectedValidation
        {
            get { return forceRowsAffectedValidation; }
            set
            {
                BulkOperationActions.Add(option => option.ForceRowsAffectedValidation = value);
                this.forceRowsAffectedValidation = value;
            }
        }
        /// <summary>
        /// Like ColumnMappings2, this setter queues no step, so the flag is never replayed and
        /// applies only where this options object is read directly.
        /// </summary>
        internal bool SkipValidation
        {
            get { return skipValidation; }
            set { skipValidation = value; }
        }
    }
}
