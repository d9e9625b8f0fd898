using System;

// ReSharper disable once CheckNamespace
namespace GarbeNia
{
    /// <summary>
    /// Represents the option used to change the behavior during a bulk operation.
    /// </summary>
    public partial class BulkOperationOptions : IDisposable
    {

        /// <summary>
        /// Force to execute an optimized trigger procedure to return identity value.
        /// Switch to BulkOperationOptions.UseTrigger = true
        /// otherwise it is automatically activated when required
        /// </summary>
        /// <value>
        /// true to force trigger, false otherwise.
        /// </value>
        public bool ForceTriggerResolution
        {
            get
            {
                // A null field means the value was never set on this instance, so the getter falls
                // back to the global BulkOperationManager value. Once the setter runs, the field
                // is never null again, and later global changes no longer affect this instance.
                if (ForceTriggerResolutionValue == null)
                {
                    return BulkOperationManager.ForceTriggerResolution;
                }

                // The field is known to be non-null here, so GetValueOrDefault simply unwraps it.
                return ForceTriggerResolutionValue.GetValueOrDefault();
            }
            set
            {
                // The value is copied into its own setter object, so the queued action keeps the
                // value from this assignment even if the property is changed again later.
                var setter = new ForceTriggerResolutionSetter();
                setter.ForceTriggerResolution = value;
                ForceTriggerResolutionValue = setter.ForceTriggerResolution;
                // Each assignment appends another action and never replaces an earlier one.
                // Setting the property twice queues two actions, which run against the operation
                // in the order they were added.
                PostOperationActions.Add(new Action<BulkOperation>(setter.ApplyForceTriggerResolution));
            }
        }

        /// <summary>
        /// Disable the CACHE for the information schema scripts.
        /// </summary>
        public bool DisableInformationSchemaCache
        {
            get { return DisableInformationSchemaCacheValue; }
            set
            {
                var setter = new DisableInformationSchemaCacheSetter();
                setter.DisableInformationSchemaCache = value;
                // Per the property comment, true bypasses the cache for the information schema
                // scripts, so each operation queries the schema again.
                DisableInformationSchemaCacheValue = setter.DisableInformationSchemaCache;
                PostOperationActions.Add(new Action<BulkOperation>(setter.ApplyDisableInformationSchemaCache));
            }
        }

        /// <summary>
        /// If not null, it will return the result from the events in AfterExecute(e)
        /// </summary>
        public ResultInfo ResultInfo
        {
            // This may return null. The comment on the property says AfterExecute results are
            // reported only when a ResultInfo is supplied.
            get { return Result; }
            set
            {
                var setter = new ResultInfoSetter();
                setter.ResultInfo = value;
                Result = setter.ResultInfo;
                // The stored reference is queued as well, so the running operation and this
                // options object share the same ResultInfo instance.
                PostOperationActions.Add(new Action<BulkOperation>(setter.ApplyResultInfo));
            }
        }

        /// <summary>
        /// Get or sets the Rows Affected.
        /// </summary>
        public int RowsAffected
        {
            // Result must already hold a ResultInfo before RowsAffected is read or written.
            // Neither accessor creates one, so a null Result throws a NullReferenceException.
            get { return Result.RowsAffected; }
            set
            {
                var setter = new RowsAffectedSetter();
                setter.RowsAffected = value;
                // This writes into the shared ResultInfo object, so anyone holding the same
                // instance through the ResultInfo property sees the new count.
                Result.RowsAffected = setter.RowsAffected;
                PostOperationActions.Add(new Action<BulkOperation>(setter.ApplyRowsAffected));
            }
        }

        /// <summary>
        /// Use the Store Procedure return parameter for the Rows Affected. Only required for EF6, this can be
        /// removed with EF Core. Automatically configured for later version.
        /// </summary>
        public bool UseRowsAffected
        {
            get { return UseRowsAffectedValue; }
            set
            {
                var setter = new UseRowsAffectedSetter();
                setter.UseRowsAffected = value;
                // Per the property comment, this reads the affected-row count from the stored
                // procedure return parameter and is needed only under EF6.
                UseRowsAffectedValue = setter.UseRowsAffected;
                PostOperationActions.Add(new Action<BulkOperation>(setter.ApplyUseRowsAffected));
            }
        }

        /// <summary>
        /// Validate No Duplicate Key during the BulkInsert operation.
        /// </summary>
        public bool ValidateNoDuplicateKey
        {
            get { return ValidateNoDuplicateKeyValue; }
            set
            {
                var setter = new ValidateNoDuplicateKeySetter();
                setter.ValidateNoDuplicateKey = value;
                // Per the property comment, duplicate keys are validated only during BulkInsert.
                ValidateNoDuplicateKeyValue = setter.ValidateNoDuplicateKey;
                PostOperationActions.Add(new Action<BulkOperation>(setter.ApplyValidateNoDuplicateKey));
            }
        }

        /// <summary>
        /// Disable the creation of clustered index on a temporary table.
        /// </summary>
        public bool DisableTemporaryTableClusteredIndex
        {
            get { return DisableTemporaryTableClusteredIndexValue; }
            set
            {
                var setter = new DisableTemporaryTableClusteredIndexSetter();
                setter.DisableTemporaryTableClusteredIndex = value;
                // Per the property comment, true skips the clustered index on the temporary table.
                DisableTemporaryTableClusteredIndexValue = setter.DisableTemporaryTableClusteredIndex;
                PostOperationActions.Add(new Action<BulkOperation>(setter.ApplyDisableTemporaryTableClusteredIndex));
            }
        }

        /// <summary>
        /// Gets or sets a custom string to append to the creation of the temporary table.
        /// </summary>
        public string TemporaryTableAppendSql
        {
            // This returns the text last assigned, or null if nothing was set.
            get { return TemporaryTableAppendSqlValue; }
            set
            {
                var setter = new TemporaryTableAppendSqlSetter();
                setter.TemporaryTableAppendSql = value;
                // The text is stored as given and queued for the temporary table creation. A null
                // or empty string is passed on the same way.
                TemporaryTableAppendSqlValue = setter.TemporaryTableAppendSql;
                PostOperationActions.Add(new Action<BulkOperation>(setter.ApplyTemporaryTableAppendSql));
            }
        }

        /// <summary>
        /// Disable the SqlBulkCopy strategy based on WriteToServer(DataTable).
        /// </summary>
        public bool DisableSqlBulkCopyDirect
        {
            get { return DisableSqlBulkCopyDirectValue; }
            set
            {
                // The Capture types follow the same pattern as the Setter types above: copy the
                // value, store it in the field, then queue an action that applies it.
                var capture = new DisableSqlBulkCopyDirectCapture();
                capture.DisableSqlBulkCopyDirect2 = value;
                DisableSqlBulkCopyDirectValue = capture.DisableSqlBulkCopyDirect2;
                // Per the property comment, true disables the strategy based on
                // WriteToServer(DataTable).
                PostOperationActions.Add(new Action<BulkOperation>(capture.ApplyDisableSqlBulkCopyDirect));
            }
        }

        /// <summary>
        /// Force the provider to use the OUTPUT clause instead of MERGE to output unmodified rows too.
        /// MERGE ignores unmodified rows while OUTPUT include them.
        /// </summary>
        public bool ForceOutputFromUnmodifiedRow
        {
            get { return ForceOutputFromUnmodifiedRowValue; }
            set
            {
                var capture = new ForceOutputFromUnmodifiedRowCapture();
                capture.ForceOutputFromUnmodifiedRow2 = value;
                ForceOutputFromUnmodifiedRowValue = capture.ForceOutputFromUnmodifiedRow2;
                // Per the property comment, enabling this switches from MERGE output to OUTPUT so
                // unmodified rows are returned as well.
                PostOperationActions.Add(new Action<BulkOperation>(capture.ApplyForceOutputFromUnmodifiedRow));
            }
        }

        /// <summary>
        /// Indicate if truncation should happen.
        /// Default is set to false to avoid it and make the operation slower.
        /// BulkInsert - NULL will automatically choose the most perfomant
        /// BulkMerge - NULL is equal to false
        /// BulkMerge/BulkSynchronize are using false by default.
        /// </summary>
        public bool? AutoTruncate
        {
            // Null is a third state, not false. The property comment says BulkInsert then picks
            // the strategy itself, while BulkMerge treats it as false. Do not collapse this field
            // to bool.
            get { return AutoTruncateValue; }
            set
            {
                var capture = new AutoTruncateCapture();
                capture.AutoTruncate2 = value;
                // The nullable value is stored as given, so assigning null after true restores the
                // automatic behavior for later reads.
                AutoTruncateValue = capture.AutoTruncate2;
                PostOperationActions.Add(new Action<BulkOperation>(capture.ApplyAutoTruncate));
            }
        }

        /// <summary>
        /// Indicate if SqlBulkCopy should flag the ReadOnly property to prevent unauthorized
        /// changes from happening.
        /// </summary>
        public bool IsReadOnly
        {
            get { return IsReadOnlyValue; }
            set
            {
                var capture = new IsReadOnlyCapture();
                capture.IsReadOnly2 = value;
                // Per the property comment, this sets the ReadOnly flag used with SqlBulkCopy.
                IsReadOnlyValue = capture.IsReadOnly2;
                PostOperationActions.Add(new Action<BulkOperation>(capture.ApplyIsReadOnly));
            }
        }

        /// <summary>
        /// Disable the CHECK constraints for foreign key on the temporary table. This is currently not
        /// working as expected and any insert will fail. This might evolve in the future.
        /// </summary>
        public bool IsCheckConstraintOnInsertDisabled
        {
            get { return IsCheckConstraintOnInsertDisabledValue; }
            set
            {
                var capture = new IsCheckConstraintOnInsertDisabledCapture();
                capture.IsCheckConstraintOnInsertDisabled2 = value;
                IsCheckConstraintOnInsertDisabledValue = capture.IsCheckConstraintOnInsertDisabled2;
                // The property comment warns that inserts fail while this is enabled, so leave it
                // false unless that behavior is wanted.
                PostOperationActions.Add(new Action<BulkOperation>(capture.ApplyIsCheckConstraintOnInsertDisabled));
            }
        }

        /// <summary>
        /// Specify custom options for the SqlBulkCopy provider. There are used by default:
        /// - CheckConstraints = 2,
        /// - FireTriggers = 16,
        /// - KeepIdentity = 1,
        /// - KeepNulls = 8,
        /// - TableLock = 4,
        /// - Default = 0
        /// </summary>
        public int? SqlBulkCopyOptions
        {
            // The value is a bit mask of the flags listed in the property comment. For example,
            // KeepIdentity (1) plus TableLock (4) gives 5. Null leaves the provider's own defaults
            // in place, while 0 asks for Default explicitly.
            get { return SqlBulkCopyOptionsValue; }
            set
            {
                var capture = new SqlBulkCopyOptionsCapture();
                capture.SqlBulkCopyOptions2 = value;
                // The mask is stored as given; no check limits it to the listed flag values.
                SqlBulkCopyOptionsValue = capture.SqlBulkCopyOptions2;
                PostOperationActions.Add(new Action<BulkOperation>(capture.ApplySqlBulkCopyOptions));
            }
        }

        /// <summary>
        /// When using BulkMerge, the property IncludeGraph will be automatically set to true,
        /// will update and keep identity for entity that are already existing.
        /// Please note that not all providers are supported.
        /// </summary>
        public bool MergeKeepIdentity
        {
            get { return MergeKeepIdentityValue; }
            set
            {
                var capture = new MergeKeepIdentityCapture();
                capture.MergeKeepIdentity2 = value;
                MergeKeepIdentityValue = capture.MergeKeepIdentity2;
                // The property comment says BulkMerge will also turn on IncludeGraph when this is
                // true, which widens the operation beyond the root entities.
                PostOperationActions.Add(new Action<BulkOperation>(capture.ApplyMergeKeepIdentity));
            }
        }

        /// <summary>
        /// Keep the original identity value for the BulkSynchronize operation.
        /// </summary>
        public bool SynchronizeKeepidentity
        {
            get { return SynchronizeKeepidentityValue; }
            set
            {
                var capture = new SynchronizeKeepIdentityCapture();
                capture.SynchronizeKeepIdentity = value;
                // This capture type names its field without the trailing 2 used by the others.
                // Keep that name when editing.
                SynchronizeKeepidentityValue = capture.SynchronizeKeepIdentity;
                PostOperationActions.Add(new Action<BulkOperation>(capture.ApplySynchronizeKeepIdentity));
            }
        }

        /// <summary>
        /// Use the value inserted from the Entity Identity instead of letting SQL Server does it.
        /// This is only useful for SQL Server
        /// </summary>
        public bool InsertKeepIdentity
        {
            get { return InsertKeepIdentityValue; }
            set
            {
                var capture = new InsertKeepIdentityCapture();
                capture.InsertKeepIdentity2 = value;
                // Per the property comment, this keeps identity values supplied by the entities on
                // insert and applies to SQL Server only.
                InsertKeepIdentityValue = capture.InsertKeepIdentity2;
                PostOperationActions.Add(new Action<BulkOperation>(capture.ApplyInsertKeepIdentity));
            }
        }

        /// <summary>
        /// When data are encrypted with SQL Server, the client need to have data masked.
        /// </summary>
        public bool HasColumnEncrypted
        {
            get { return HasColumnEncryptedValue; }
            set
            {
                var capture = new HasColumnEncryptedCapture();
                capture.HasColumnEncrypted2 = value;
                // Per the property comment, this marks that the target has encrypted columns so
                // the client handles masked data.
                HasColumnEncryptedValue = capture.HasColumnEncrypted2;
                PostOperationActions.Add(new Action<BulkOperation>(capture.ApplyHasColumnEncrypted));
            }
        }

        /// <summary>
        /// Use the temporary table created in the TEMPORARY database instead of the dedicated database
        /// This is required in a few cases
        /// when BulkInsert containing encrypted columns.
        /// </summary>
        public bool UseTempDbForColumnEncrypted
        {
            get { return UseTempDbForColumnEncryptedValue; }
            set
            {
                var capture = new UseTempDbForColumnEncryptedCapture();
                capture.UseTempDbForColumnEncrypted2 = value;
                // Per the property comment, this places the temporary table in the temporary
                // database, which some BulkInsert cases with encrypted columns require.
                UseTempDbForColumnEncryptedValue = capture.UseTempDbForColumnEncrypted2;
                PostOperationActions.Add(new Action<BulkOperation>(capture.ApplyUseTempDbForColumnEncrypted));
            }
        }

        /// <summary>
        /// Indicate if the synchronize operation should only perform the delete operation.
        /// By default, all operations are executed: Insert, Update and Delete.
        /// </summary>
        public bool SynchronizeOnlyDelete
        {
            get { return SynchronizeOnlyDeleteValue; }
            set
            {
                var capture = new SynchronizeOnlyDeleteCapture();
                capture.SynchronizeOnlyDelete2 = value;
                // Per the property comment, true limits BulkSynchronize to its delete step. Insert
                // and update are skipped.
                SynchronizeOnlyDeleteValue = capture.SynchronizeOnlyDelete2;
                PostOperationActions.Add(new Action<BulkOperation>(capture.ApplySynchronizeOnlyDelete));
            }
        }

        /// <summary>
        /// Indicate if the synchronize operation should ignore the update operation.
        /// By default, all operations are executed: Insert, Update and Delete.
        /// </summary>
        public bool SynchronizeIgnoreUpdate
        {
            get { return SynchronizeIgnoreUpdateValue; }
            set
            {
                var capture = new SynchronizeIgnoreUpdateCapture();
                capture.SynchronizeIgnoreUpdate2 = value;
                // Per the property comment, true skips only the update step of BulkSynchronize.
                // Insert and delete still run.
                SynchronizeIgnoreUpdateValue = capture.SynchronizeIgnoreUpdate2;
                PostOperationActions.Add(new Action<BulkOperation>(capture.ApplySynchronizeIgnoreUpdate));
            }
        }
    }
}
