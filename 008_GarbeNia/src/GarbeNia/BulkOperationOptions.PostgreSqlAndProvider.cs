namespace GarbeNia
{
    #region using

    using System;
    using System.Reflection;
    using Z.EntityFramework.Extensions;

    #endregion

    /// <summary>
    /// A class representing options for a BulkOperation.
    /// </summary>
    public partial class BulkOperationOptions : IDisposable
    {
        /// <summary>
        /// Gets or sets the timeout of PostgreSQL binary import.
        /// </summary>
        public TimeSpan PostgreSqlBinaryImportTimeout
        {
            get { return LockTimeout; }
            set
            {
                // This value shares its backing member with LockTimeout, so setting either one
                // changes what the other returns.
                LockTimeout = value;
                // Every setter first stores the value locally so the getter answers at once, then
                // queues a callback that sets the same property on the target instance later.
                // Callbacks run in the order they were added, so when a property is set twice the
                // later value wins on replay as well.
                PendingCallbacks.Add(instance => instance.PostgreSqlBinaryImportTimeout = value);
            }
        }

        /// <summary>
        /// Gets or sets whether insert on conflict do nothing must be added to PostgreSQL Insert operation.
        /// </summary>
        public bool UsePostgreSqlInsertOnConflictDoNothing
        {
            get { return IsCancelled; }
            set
            {
                // The backing member is shared with IsCancelled, so setting this option also
                // changes what IsCancelled reads.
                IsCancelled = value;
                PendingCallbacks.Add(instance => instance.UsePostgreSqlInsertOnConflictDoNothing = value);
            }
        }

        /// <summary>
        /// Gets or sets whether PostgreSQL Bulk Insert should be executed inside a single timezone.
        /// </summary>
        public bool UsePostgreSqlTimeZone
        {
            get { return UsePostgreSqlTimeZoneFlag; }
            set
            {
                UsePostgreSqlTimeZoneFlag = value;
                PendingCallbacks.Add(instance => instance.UsePostgreSqlTimeZone = value);
            }
        }

        /// <summary>
        /// Gets or sets whether the specialized cast for identity should be disabled with PostgreSQL.
        /// </summary>
        public bool DisablePostgreSqlSpecializedCastForIdentity
        {
            get { return DisablePostgreSqlSpecializedCastForIdentityFlag; }
            set
            {
                DisablePostgreSqlSpecializedCastForIdentityFlag = value;
                PendingCallbacks.Add(instance => instance.DisablePostgreSqlSpecializedCastForIdentity = value);
            }
        }

        /// <summary>
        /// Gets or sets whether the second information schema method should be used for PostgreSQL.
        /// </summary>
        public bool UsePostgreSqlGetInformationSchema2
        {
            get { return NeedsRetry; }
            set
            {
                // Shares its backing member with NeedsRetry; writing one changes what the other
                // returns.
                NeedsRetry = value;
                PendingCallbacks.Add(instance => instance.UsePostgreSqlGetInformationSchema2 = value);
            }
        }

        /// <summary>
        /// Gets or sets whether unprepare should be used for PostgreSQL Bulk Insert.
        /// </summary>
        public bool UsePostgreSqlUnprepare
        {
            get { return CanRetry; }
            set
            {
                // Shares its backing member with CanRetry; writing one changes what the other
                // returns.
                CanRetry = value;
                PendingCallbacks.Add(instance => instance.UsePostgreSqlUnprepare = value);
            }
        }

        /// <summary>
        /// Not queued as a callback, so this setting stays on this instance only and is never
        /// replayed on the target.
        /// </summary>
        internal bool CompatibilityMode
        {
            get { return this.compatibilityMode; }
            set { this.compatibilityMode = value; }
        }

        /// <summary>
        /// Gets or sets whether duplicate keys are allowed to be inserted into database. By default, this option is not enable which will caused a BulkOperationException to be thrown. Enabling the AllowDuplicateKeys option might create duplicate keys if the AllowUpdatePrimaryKeys or InsertIfNotExists option is not set.
        /// </summary>
        /// <value>
        /// A boolean indicating if duplicate keys are allowed to be inserted into database.
        /// </value>
        public bool AllowDuplicateKeys
        {
            get { return this.AllowDuplicateKeysFlag; }
            set
            {
                this.AllowDuplicateKeysFlag = value;
                // The value is captured when the callback is created, so changing the property
                // afterwards adds another callback rather than editing this one.
                this.PendingCallbacks.Add(instance => instance.AllowDuplicateKeys = value);
            }
        }

        /// <summary>
        /// Gets or sets whether Primary Key are allowed to be updated when using Upsert.
        /// </summary>
        /// <value>
        /// A boolean indicating if Primary Key are allowed to be updated.
        /// </value>
        public bool AllowUpdatePrimaryKeys
        {
            get { return this.AllowUpdatePrimaryKeysFlag; }
            set
            {
                this.AllowUpdatePrimaryKeysFlag = value;
                this.PendingCallbacks.Add(instance => instance.AllowUpdatePrimaryKeys = value);
            }
        }

        /// <summary>
        /// Gets or sets if the data should only be inserted when the data doesn't already exists in database. If the data already exists in database, always nothing occur.
        /// </summary>
        /// <remarks>
        /// Set this option to True to ensure data is insert only if the data doesn't already exists in database.
        /// </remarks>
        /// <value>
        /// A boolean indicating if the data should only be inserted when the data doesn't already exists in database.
        /// </value>
        public bool InsertIfNotExists
        {
            get { return this.InsertIfNotExistsFlag; }
            set
            {
                this.InsertIfNotExistsFlag = value;
                this.PendingCallbacks.Add(instance => instance.InsertIfNotExists = value);
            }
        }

        /// <summary>
        /// Gets or sets whether the primary keys of each entities must be not null. By default, no primary keys are allowed to be null.
        /// </summary>
        /// <value>
        /// A boolean indicating if the primary key null check is disabled.
        /// </value>
        public bool DisablePrimaryKeyNullCheck
        {
            get { return this.DisablePrimaryKeyNullCheckFlag; }
            set
            {
                this.DisablePrimaryKeyNullCheckFlag = value;
                this.PendingCallbacks.Add(instance => instance.DisablePrimaryKeyNullCheck = value);
            }
        }

        /// <summary>
        /// Gets or sets the Provider to execute the BulkOperation.
        /// </summary>
        /// <value>
        /// The provider type to execute the BulkOperation.
        /// </value>
        public ProviderType Provider
        {
            get { return this.ProviderKind; }
            set
            {
                this.ProviderKind = value;
                this.PendingCallbacks.Add(instance => instance.Provider = value);
            }
        }

        /// <summary>
        /// Gets or sets the Assembly containing the ADO.NET provider specific to the technology.
        /// </summary>
        /// <value>
        /// The Assembly containing the ADO.NET provider specific the technology.
        /// </value>
        public Assembly ProviderAssembly
        {
            get { return this.ProviderAssembly2; }
            set
            {
                this.ProviderAssembly2 = value;
                // A null assembly is stored and replayed as given; no check happens here.
                this.PendingCallbacks.Add(instance => instance.ProviderAssembly = value);
            }
        }

        /// <summary>
        /// Gets or sets the resolution how to insert the data back to their original entities;
        /// </summary>
        /// <value>
        /// The resolution how to insert the data back to their original entities.
        /// </value>
        public ResolutionType Resolution
        {
            get { return this.ResolutionValue; }
            set
            {
                this.ResolutionValue = value;
                this.PendingCallbacks.Add(instance => instance.Resolution = value);
            }
        }

        /// <summary>
        /// 	Determines whether trigger detection should be ignored and either merge output or output identity should always be used.
        /// 	When used, it will force an insert back resolution, but may break auto generate or computed column.
        /// </summary>
        public bool ForceTriggerResolution
        {
            // When no value has been set, the getter falls back to the global
            // BulkOperationManager.ForceTriggerResolution, so a local setting only ever overrides
            // it; once set here it stays fixed for this instance even if the global value changes.
            get { return (this.EnforceOrder ?? BulkOperationManager.ForceTriggerResolution); }
            set
            {
                // Storing the value makes the backing field non-null, which stops the fallback to
                // the global default for this instance.
                this.EnforceOrder = value;
                this.PendingCallbacks.Add(instance => instance.ForceTriggerResolution = value);
            }
        }

        /// <summary>
        /// Gets or sets if the cache of information schema of each tables should be disabled.
        /// </summary>
        /// <remarks>
        /// If set to True, this increase the query timing by querying each information each time. The cache is enable by default.
        /// </remarks>
        /// <value>
        /// A boolean indicating if the cache of information schema of each tables should be disabled.
        /// </value>
        public bool DisableInformationSchemaCache
        {
            get { return this.DisableInformationSchemaCacheFlag; }
            set
            {
                this.DisableInformationSchemaCacheFlag = value;
                this.PendingCallbacks.Add(instance => instance.DisableInformationSchemaCache = value);
            }
        }

        /// <summary>
        /// Gets or sets the result information of the bulk operation.
        /// </summary>
        /// <value>
        /// The result information of the bulk operation.
        /// </value>
        public ResultInfo ResultInfo
        {
            get { return this.ResultInfoValue; }
            set
            {
                this.ResultInfoValue = value;
                // Replaying passes the same ResultInfo reference to the target, so counts the
                // target records can be read back through this object.
                this.PendingCallbacks.Add(instance => instance.ResultInfo = value);
            }
        }

        /// <summary>
        /// Gets the number of rows affected by the bulk operation.
        /// </summary>
        public int RowsAffected
        {
            // Reads through ResultInfoValue, so this throws NullReferenceException when ResultInfo
            // has been set to null.
            get { return ResultInfoValue.RowsAffected; }
            set
            {
                // Writes into the current ResultInfoValue object, not a copy, so any other holder
                // of the same ResultInfo sees the new count too.
                ResultInfoValue.RowsAffected = value;
                // The queued callback replays the count on the target instance, whose own
                // ResultInfo must be non-null at that point.
                PendingCallbacks.Add(instance => instance.RowsAffected = value);
            }
        }

        /// <summary>
        /// Gets or sets whether to update the number of rows affected by the operation..
        /// </summary>
        /// <value>
        /// A boolean indicating if the numver of rows affected by the operation must be updated.
        /// </value>
        public bool UseRowsAffected
        {
            // The backing member name differs from the property name; only the property name
            // carries meaning for callers.
            get { return this.RowsValidationOverride; }
            set
            {
                this.RowsValidationOverride = value;
                this.PendingCallbacks.Add(instance => instance.UseRowsAffected = value);
            }
        }

        /// <summary>
        /// Gets or sets whether to validate that the entities provided don't contain duplicate keys.
        /// </summary>
        /// <value>
        /// A boolean indicating if the entities provided don't contain duplicate keys.
        /// </value>
        public bool ValidateNoDuplicateKey
        {
            get { return this.EnableTracing; }
            set
            {
                // Shares its backing member with EnableTracing, so turning validation on or off
                // also changes what EnableTracing reads.
                this.EnableTracing = value;
                this.PendingCallbacks.Add(instance => instance.ValidateNoDuplicateKey = value);
            }
        }

        /// <summary>
        /// Gets or sets whether the temporary table created can contain clustered index if provider support it.
        /// </summary>
        /// <value>
        /// A boolean indicating if the temporary table created should have a clustered primary key for providers supporting it.
        /// </value>
        public bool DisableTemporaryTableClusteredIndex
        {
            get { return this.ConvertNulls; }
            set
            {
                // Shares its backing member with ConvertNulls, so the two always read the same
                // value.
                this.ConvertNulls = value;
                this.PendingCallbacks.Add(instance => instance.DisableTemporaryTableClusteredIndex = value);
            }
        }

        /// <summary>
        /// Gets or sets the sql statement to append to the creation of temporary table.
        /// </summary>
        /// <value>
        /// The sql statement to append to the creation of temporary table.
        /// </value>
        public string TemporaryTableAppendSql
        {
            get { return this.NullValue; }
            set
            {
                // Shares its backing member with NullValue. A null or empty string is stored and
                // replayed unchanged.
                this.NullValue = value;
                PendingCallbacks.Add(instance => instance.TemporaryTableAppendSql = value);
            }
        }
    }
}
