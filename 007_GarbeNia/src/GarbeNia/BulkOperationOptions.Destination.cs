using System;
using System.Collections.Generic;
using System.Data;
using Z.EntityFramework.Extensions;

namespace GarbeNia
{
    public partial class BulkOperationOptions : IDisposable
    {
        /// <summary>
        /// Gets or sets the custom provider.
        /// </summary>
        /// <value>The custom provider.</value>
        public CustomProvider CustomProvider
        {
            // A value set here takes precedence; when none is set, the getter falls back to
            // BulkOperationManager.CustomProvider, so a later change to that global is seen by
            // every options object left unset.
            get { return this.CustomProviderSettings ?? BulkOperationManager.CustomProvider; }
            set
            {
                // The action records the value as it is now, and this.CustomProviderSettings is
                // then updated; each set adds another action, so replaying them in order leaves
                // the operation with the last value assigned.
                this.PostOperationActions.Add(operation => operation.CustomProvider = value);
                this.CustomProviderSettings = value;
            }
        }

        /// <summary>
        /// Gets or sets the data source either a datatable, list, file, ...
        /// </summary>
        /// <value>The data source.</value>
        public object DataSource
        {
            // The getter returns DataSourceValue, the same member the setter writes, so the value read
            // back is whatever was last assigned there.
            get { return this.DataSourceValue; }
            set
            {
                this.PostOperationActions.Add(operation => operation.DataSource = value);
                this.DataSourceValue = value;
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether to output debug message.
        /// </summary>
        /// <value><c>true</c> if debug; otherwise, <c>false</c>.</value>
        public bool Debug1
        {
            // The property is named Debug1 while the action sets operation.Debug; renaming either
            // one leaves the other unchanged.
            get { return this.Debug1Value; }
            set
            {
                this.PostOperationActions.Add(operation => operation.Debug = value);
                this.Debug1Value = value;
            }
        }

        /// <summary>
        /// Gets or sets the destination table name.
        /// </summary>
        /// <value>The destination table name.</value>
        public string DestinationTableName
        {
            get { return this.DestinationTableNameValue; }
            set
            {
                this.PostOperationActions.Add(operation => operation.DestinationTableName = value);
                this.DestinationTableNameValue = value;
            }
        }

        /// <summary>
        /// Gets or sets the destination schema name.
        /// </summary>
        /// <value>The name of the destination schema.</value>
        public string DestinationSchemaName
        {
            get { return this.DestinationSchemaNameValue; }
            set
            {
                this.PostOperationActions.Add(operation => operation.DestinationSchemaName = value);
                this.DestinationSchemaNameValue = value;
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether to disable dot check for table name.
        /// </summary>
        /// <value>
        /// <c>true</c> if disable dot check for table name; otherwise, <c>false</c>.
        /// </value>
        public bool DisableDotCheckForEscapeTableName
        {
            get { return this.DisableDotCheckForEscapeTableNameValue; }
            set
            {
                this.PostOperationActions.Add(operation => operation.DisableDotCheckForEscapeTableName = value);
                this.DisableDotCheckForEscapeTableNameValue = value;
            }
        }

        /// <summary>
        /// Gets or sets the legacy boolean value used to choose between batch operation: (true) Z.EntityFramework.Plus.QueryDeleteResult or (false) Z.EntityFramework.Extensions.BatchDelete
        /// </summary>
        /// <value>The legacy boolean value.</value>
        public bool UseLegacyBatchOperation
        {
            get { return this.UseLegacyBatchOperationValue; }
            set
            {
                this.PostOperationActions.Add(operation => operation.UseLegacyBatchOperation = value);
                this.UseLegacyBatchOperationValue = value;
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether to include object graph.
        /// </summary>
        /// <value><c>true</c> if include graph; otherwise, <c>false</c>.</value>
        public bool IncludeGraph
        {
            get { return this.IncludeGraphValue; }
            set
            {
                this.PostOperationActions.Add(operation => operation.IncludeGraph = value);
                this.IncludeGraphValue = value;
            }
        }

        /// <summary>
        /// Like the other settings, the builder is both kept for reading and queued for replay;
        /// assigning null queues a null assignment.
        /// </summary>
        public Action<BulkOperation> IncludeGraphOperationBuilder
        {
            get { return this.IncludeGraphOperationBuilderValue; }
            set
            {
                this.PostOperationActions.Add(operation => operation.IncludeGraphOperationBuilder = value);
                this.IncludeGraphOperationBuilderValue = value;
            }
        }

        /// <summary>
        /// Unlike the public members, this property adds no action, so the map is not replayed onto
        /// the operation through PostOperationActions.
        /// </summary>
        internal Dictionary<string, string> ColumnNameMap
        {
            get { return this.ColumnNameMapValue; }
            set { this.ColumnNameMapValue = value; }
        }

        /// <summary>
        /// Gets or sets a value indicating whether to automatically detect output direction for input property used to map output data from data source.
        /// </summary>
        /// <value><c>true</c> if automatic map output direction; otherwise, <c>false</c>.</value>
        public bool AutoMapOutputDirection
        {
            get { return this.AutoMapOutputDirectionValue; }
            set
            {
                this.PostOperationActions.Add(operation => operation.AutoMapOutputDirection = value);
                this.AutoMapOutputDirectionValue = value;
            }
        }

        /// <summary>
        /// Gets or sets the batch delete operation builder used and an alternative to legacy Z.EntityFramework.Plus.QueryDeleteResult.
        /// </summary>
        /// <value>The batch delete.</value>
        public Action<BatchDelete> BatchDeleteBuilder
        {
            get { return this.BatchDeleteBuilderValue; }
            set
            {
                this.PostOperationActions.Add(operation => operation.BatchDeleteBuilder = value);
                this.BatchDeleteBuilderValue = value;
            }
        }

        /// <summary>
        /// Gets or sets the batch update operation builder used and an alternative to legacy Z.EntityFramework.Plus.QueryUpdateResult.
        /// </summary>
        /// <value>The batch update.</value>
        public Action<BatchUpdate> BatchUpdateBuilder
        {
            get { return this.BatchUpdateBuilderValue; }
            set
            {
                this.PostOperationActions.Add(operation => operation.BatchUpdateBuilder = value);
                this.BatchUpdateBuilderValue = value;
            }
        }

        /// <summary>
        /// Gets or sets the context factory used to create background <see cref="DbContext"/>.
        /// </summary>
        /// <value>The context factory.</value>
        public Func<System.Data.Entity.DbContext, System.Data.Entity.DbContext> ContextFactory
        {
            // Each assignment adds an action, so setting the factory many times queues one action
            // per assignment, and all of them run in order when replayed.
            get { return this.ContextFactory2; }
            set
            {
                this.PostOperationActions.Add(operation => operation.ContextFactory = value);
                this.ContextFactory2 = value;
            }
        }

        /// <summary>
        /// Gets or sets the post configuration builder called after options are verifier, configured and just before executing.
        /// </summary>
        /// <value>The post configuration.</value>
        public Action<BulkOperation> PostConfiguration
        {
            // The cast assumes PostConfigurationValue holds an Action<BulkOperation> or null; any other
            // object stored there makes this getter throw InvalidCastException.
            get { return (Action<BulkOperation>)this.PostConfigurationValue; }
            set
            {
                this.PostOperationActions.Add(operation => operation.PostConfiguration = value);
                this.PostConfigurationValue = value;
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether to allow concurrency.
        /// </summary>
        /// <value><c>true</c> if allow concurrency; otherwise, <c>false</c>.</value>
        public bool AllowConcurrency
        {
            // The getter reports true only when AllowConcurrencyValue is set and IsReadOnly is
            // false, so reading it back can return false just after it was set to true; the
            // replayed action always passes the raw value set.
            get { return this.AllowConcurrencyValue && !this.IsReadOnly; }
            set
            {
                this.PostOperationActions.Add(operation => operation.AllowConcurrency = value);
                // Only AllowConcurrencyValue is written, and IsReadOnly is left unchanged, which
                // is why the getter can disagree with the value set.
                this.AllowConcurrencyValue = value;
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether to disable stored procedure.
        /// </summary>
        /// <value><c>true</c> if disable stored procedure; otherwise, <c>false</c>.</value>
        public bool DisableStoredProcedure
        {
            get { return this.DisableStoredProcedureValue; }
            set
            {
                this.PostOperationActions.Add(operation => operation.DisableStoredProcedure = value);
                this.DisableStoredProcedureValue = value;
            }
        }

        public bool IncludeJunctionTable
        {
            get { return this.IncludeJunctionTableValue; }
            set
            {
                this.PostOperationActions.Add(operation => operation.IncludeJunctionTable = value);
                this.IncludeJunctionTableValue = value;
            }
        }

        /// <summary>
        /// Gets or sets the force update unmodified values option.
        /// </summary>
        /// <value>The force update unmodified values.</value>
        public bool? ForceUpdateUnmodifiedValues
        {
            // Null is a value of its own, distinct from false, and it is both stored and replayed
            // as null.
            get { return this.ForceUpdateUnmodifiedValuesValue; }
            set
            {
                this.PostOperationActions.Add(operation => operation.ForceUpdateUnmodifiedValues = value);
                this.ForceUpdateUnmodifiedValuesValue = value;
            }
        }

        /// <summary>
        /// Gets or sets the type of entity only required when using a data source not related to a database table and column.
        /// </summary>
        /// <value>The type of entity.</value>
        public Type EntityType
        {
            // The setter records the type for replay and stores it in EntityType2, which the
            // getter returns.
            get { return this.EntityType2; }
            set
            {
                this.PostOperationActions.Add(operation => operation.EntityType = value);
                this.EntityType2 = value;
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether to skip propagation and accept changes after executed.
        /// </summary>
        /// <value><c>true</c> if skip propagation and accept changes; otherwise, <c>false</c>.</value>
        public bool SkipPropagationAndAcceptChanges
        {
            get { return this.SkipPropagationAndAcceptChangesValue; }
            set
            {
                this.PostOperationActions.Add(operation => operation.SkipPropagationAndAcceptChanges = value);
                this.SkipPropagationAndAcceptChangesValue = value;
            }
        }

        /// <summary>
        /// Gets or sets the size use to stream data from data source to the method <see cref="IDataReader.Read"/>.
        /// </summary>
        /// <value>The size of the stream.</value>
        public int StreamSize
        {
            // The getter and setter share StreamSizeValue as their backing member, so reading
            // either one returns the value last written through the other.
            get { return this.StreamSizeValue; }
            set
            {
                this.PostOperationActions.Add(operation => operation.StreamSize = value);
                this.StreamSizeValue = value;
            }
        }
    }
}
