namespace GarbeNia
{
    using System;
    using System.Reflection;

    /// <summary>
    /// Represents the custom options used by the BulkOperation
    /// </summary>
    public partial class BulkOperationOptions : IDisposable
    {
        #region Options

        ///<summary>Gets or sets a value to add to INSERT INTO SQL statement: OVERRIDING SYSTEM VALUE</summary>
        public bool UsePostgreSqlInsertOverridingSystemValue { get { return UsePostgreSqlInsertOverridingSystemValueFlag; } set { var binder = new UsePostgreSqlInsertOverridingSystemValueBinder(); binder.UsePostgreSqlInsertOverridingSystemValue2 = value; UsePostgreSqlInsertOverridingSystemValueFlag = binder.UsePostgreSqlInsertOverridingSystemValue2; ActionCallbacks.Add(binder.ApplyUsePostgreSqlInsertOverridingSystemValue); } }

        ///<summary>Gets or sets a value that determines if PostgreSQL ON CONFLICT DO UPDATE clause should be used instead of MERGE during the merge operation.</summary>
        public bool UsePostgreOnMergeSqlInsertOnConflictDoUpdate { get { return UsePostgreOnMergeSqlInsertOnConflictDoUpdateValue; } set { var binder = new UsePostgreOnMergeSqlInsertOnConflictDoUpdateBinder(); binder.UsePostgreOnMergeSqlInsertOnConflictDoUpdate2 = value; UsePostgreOnMergeSqlInsertOnConflictDoUpdateValue = binder.UsePostgreOnMergeSqlInsertOnConflictDoUpdate2; ActionCallbacks.Add(binder.ApplyUsePostgreOnMergeSqlInsertOnConflictDoUpdate); } }

        ///<summary>Gets or sets a value to add to INSERT INTO SQL statement: OVERRIDING USER VALUE</summary>
        public bool UsePostgreSqlInsertOverridingUserValue { get { return UsePostgreSqlInsertOverridingUserValueFlag; } set { var binder = new UsePostgreSqlInsertOverridingUserValueBinder(); binder.UsePostgreSqlInsertOverridingUserValue2 = value; UsePostgreSqlInsertOverridingUserValueFlag = binder.UsePostgreSqlInsertOverridingUserValue2; ActionCallbacks.Add(binder.ApplyUsePostgreSqlInsertOverridingUserValue); } }

        ///<summary>Gets or sets PostgreSQL binary import create timeout</summary>
        public TimeSpan PostgreSqlBinaryImportTimeout { get { return PostgreSqlBinaryImportTimeoutValue; } set { var binder = new PostgreSqlBinaryImportTimeoutBinder(); binder.PostgreSqlBinaryImportTimeout2 = value; PostgreSqlBinaryImportTimeoutValue = binder.PostgreSqlBinaryImportTimeout2; ActionCallbacks.Add(binder.ApplyPostgreSqlBinaryImportTimeout); } }

        ///<summary>Gets or sets a value to add to INSERT INTO SQL statement: ON CONFLICT DO NOTHING</summary>
        public bool UsePostgreSqlInsertOnConflictDoNothing { get { return UsePostgreSqlInsertOnConflictDoNothingValue; } set { var binder = new UsePostgreSqlInsertOnConflictDoNothingBinder(); binder.UsePostgreSqlInsertOnConflictDoNothing2 = value; UsePostgreSqlInsertOnConflictDoNothingValue = binder.UsePostgreSqlInsertOnConflictDoNothing2; ActionCallbacks.Add(binder.ApplyUsePostgreSqlInsertOnConflictDoNothing); } }

        ///<summary>Gets or sets a value indicating whether to use the PostgreSQL time zone setting</summary>
        public bool UsePostgreSqlTimeZone { get { return UsePostgreSqlTimeZoneValue; } set { var binder = new UsePostgreSqlTimeZoneBinder(); binder.UsePostgreSqlTimeZone2 = value; UsePostgreSqlTimeZoneValue = binder.UsePostgreSqlTimeZone2; ActionCallbacks.Add(binder.ApplyUsePostgreSqlTimeZone); } }
        
        ///<summary>Gets or sets a value indicating whether to disable the PostgreSQL specialized cast for identity</summary>
        public bool DisablePostgreSqlSpecializedCastForIdentity { get { return DisablePostgreSqlSpecializedCastValue; } set { var binder = new DisablePostgreSqlSpecializedCastForIdentityBinder(); binder.DisablePostgreSqlSpecializedCastForIdentity2 = value; DisablePostgreSqlSpecializedCastValue = binder.DisablePostgreSqlSpecializedCastForIdentity2; ActionCallbacks.Add(binder.ApplyDisablePostgreSqlSpecializedCastForIdentity); } }
        
        ///<summary>Gets or sets PostgreSQL UseInformationSchema2</summary>
        public bool UsePostgreSqlGetInformationSchema2 { get { return UsePostgreSqlGetInformationSchema2Value; } set { var binder = new UsePostgreSqlGetInformationSchema2Binder(); binder.UsePostgreSqlGetInformationSchema22 = value; UsePostgreSqlGetInformationSchema2Value = binder.UsePostgreSqlGetInformationSchema22; ActionCallbacks.Add(binder.ApplyUsePostgreSqlGetInformationSchema2); } }

        ///<summary>Gets or sets PostgreSQL Unprepare</summary>
        public bool UsePostgreSqlUnprepare { get { return UsePostgreSqlUnprepareValue; } set { var binder = new UsePostgreSqlUnprepareBinder(); binder.UsePostgreSqlUnprepare2 = value; UsePostgreSqlUnprepareValue = binder.UsePostgreSqlUnprepare2; ActionCallbacks.Add(binder.ApplyUsePostgreSqlUnprepare); } }

        /// <summary>
        /// Unlike the public options above, this setter queues no callback in ActionCallbacks, so
        /// changing RetainState only updates the stored value and nothing is applied to the running
        /// operation. It reads and writes RetainStateValue directly, so RetainState and RetainStateValue always
        /// hold the same value, and setting either one changes the other. It is internal, so only
        /// code in this assembly can set it.
        /// </summary>
        internal bool RetainState { get { return RetainStateValue; } set { RetainStateValue = value; } }

        ///<summary>Gets or sets a value indicating whether to allow duplicate keys</summary>
        public bool AllowDuplicateKeys { get { return AllowDuplicateKeysValue; } set { var binder = new AllowDuplicateKeysBinder(); binder.AllowDuplicateKeys2 = value; AllowDuplicateKeysValue = binder.AllowDuplicateKeys2; ActionCallbacks.Add(binder.ApplyAllowDuplicateKeys); } }

        ///<summary>Gets or sets a value indicating whether to allow update of keys in MERGE or fallback mechanism</summary>
        public bool AllowUpdatePrimaryKeys { get { return AllowUpdatePrimaryKeysValue; } set { var binder = new AllowUpdatePrimaryKeysBinder(); binder.AllowUpdatePrimaryKeys2 = value; AllowUpdatePrimaryKeysValue = binder.AllowUpdatePrimaryKeys2; ActionCallbacks.Add(binder.ApplyAllowUpdatePrimaryKeys); } }

        ///<summary>Gets or sets a value indicating whether to use Insert If Not Exists</summary>
        public bool InsertIfNotExists { get { return InsertIfNotExistsValue; } set { var binder = new InsertIfNotExistsBinder(); binder.InsertIfNotExists2 = value; InsertIfNotExistsValue = binder.InsertIfNotExists2; ActionCallbacks.Add(binder.ApplyInsertIfNotExists); } }

        ///<summary>Gets or sets a value indicating whether to disable check of null check special code on primary key in SQL statements</summary>
        public bool DisablePrimaryKeyNullCheck { get { return DisablePrimaryKeyNullCheckValue; } set { var binder = new DisablePrimaryKeyNullCheckBinder(); binder.DisablePrimaryKeyNullCheck2 = value; DisablePrimaryKeyNullCheckValue = binder.DisablePrimaryKeyNullCheck2; ActionCallbacks.Add(binder.ApplyDisablePrimaryKeyNullCheck); } }

        ///<summary>Gets or sets the provider to use</summary>
        public ProviderType Provider { get { return ProviderKind; } set { var binder = new ProviderBinder(); binder.Provider2 = value; ProviderKind = binder.Provider2; ActionCallbacks.Add(binder.ApplyProvider); } }

        ///<summary>Gets or sets the provider assembly to use</summary>
        public Assembly ProviderAssembly { get { return ProviderAssembly2; } set { var binder = new ProviderAssemblyBinder(); binder.ProviderAssembly3 = value; ProviderAssembly2 = binder.ProviderAssembly3; ActionCallbacks.Add(binder.ApplyProviderAssembly); } }

        ///<summary>Gets or sets the options for default conflict resolution</summary>
        public ResolutionType Resolution { get { return ResolutionMode; } set { var binder = new ResolutionBinder(); binder.Resolution2 = value; ResolutionMode = binder.Resolution2; ActionCallbacks.Add(binder.ApplyResolution); } }

        ///<summary>Gets or sets the options to force trigger resolution</summary>
        public bool ForceTriggerResolution { get { return ForceTriggerResolutionValue ?? BulkOperationManager.ForceTriggerResolution; } set { var binder = new ForceTriggerResolutionBinder(); binder.ForceTriggerResolution2 = value; ForceTriggerResolutionValue = binder.ForceTriggerResolution2; ActionCallbacks.Add(binder.ApplyForceTriggerResolution); } }

        ///<summary>Gets or sets a value indicating whether to disable InformationSchema cache</summary>
        public bool DisableInformationSchemaCache { get { return DisableInformationSchemaCacheValue; } set { var binder = new DisableInformationSchemaCacheBinder(); binder.DisableInformationSchemaCache2 = value; DisableInformationSchemaCacheValue = binder.DisableInformationSchemaCache2; ActionCallbacks.Add(binder.ApplyDisableInformationSchemaCache); } }

        ///<summary>Gets or sets the ResultInfo</summary>
        public ResultInfo ResultInfo { get { return LastResult; } set { var binder = new ResultInfoBinder(); binder.ResultInfo2 = value; LastResult = binder.ResultInfo2; ActionCallbacks.Add(binder.ApplyResultInfo); } }

        ///<summary>Gets or sets the rows affected</summary>
        public int RowsAffected { get { return LastResult.RowsAffected; } set { var binder = new RowsAffectedBinder(); binder.RowsAffected2 = value; LastResult.RowsAffected = binder.RowsAffected2; ActionCallbacks.Add(binder.ApplyRowsAffected); } }

        ///<summary>Gets or sets a value indicating whether to use rows affected after operations</summary>
        public bool UseRowsAffected { get { return UseRowsAffectedValue; } set { var binder = new UseRowsAffectedBinder(); binder.UseRowsAffected2 = value; UseRowsAffectedValue = binder.UseRowsAffected2; ActionCallbacks.Add(binder.ApplyUseRowsAffected); } }

        ///<summary>Gets or sets a value indicating whether to validate no duplicate key</summary>
        public bool ValidateNoDuplicateKey { get { return ValidateNoDuplicateKeyValue; } set { var binder = new ValidateNoDuplicateKeyBinder(); binder.ValidateNoDuplicateKey2 = value; ValidateNoDuplicateKeyValue = binder.ValidateNoDuplicateKey2; ActionCallbacks.Add(binder.ApplyValidateNoDuplicateKey); } }

        #endregion
    }
}
