using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;
using System.Transactions;

namespace GarbeNia
{
    /// <summary>
    /// Represents the options that can be set up when using a bulk operation.
    /// </summary>
    public partial class BulkOperationOptions : IDisposable
    {
        #region Properties

        #region Insert
        #region PostgreSqlBinaryImportTimeout
        /// <summary>
        /// This is the backing store read by the getter; writing it directly skips the queue, so
        /// the running operation is not updated.
        /// </summary>
        internal TimeSpan BinaryImportTimeoutValue;

        /// <summary>
        /// Gets/Sets the Npgsql binary import timeout.
        /// </summary>
        public TimeSpan PostgreSqlBinaryImportTimeout
        {
            get { return BinaryImportTimeoutValue; }
            set
            {
                BinaryImportTimeoutValue = value;
                // Each setter stores the value locally and also queues an action on BulkOperationActions that sets
                // the same property on a BulkOperation. Keeping this pair is what makes a change also reach
                // the running operation. If the queue step is left out, the getter here reports a
                // value the operation never gets.
                BulkOperationActions.Add(x =>

                {

                    // The lambda captures value, not the field, so a later replay applies the
                    // value from the moment this setter ran. Replaying the queue in order makes
                    // the last assignment win.
                    x.PostgreSqlBinaryImportTimeout = value;

                });
            }
        }
        #endregion
        #region UsePostgreSqlInsertOnConflictDoNothing
        internal bool InsertOnConflictDoNothingEnabled;

        /// <summary>
        /// Gets/Sets whether the insert operation must use <c>INSERT ON CONFLICT DO NOTHING</c> for PostgreSQL.
        /// Default is <c>false</c>.
        /// </summary>
        public bool UsePostgreSqlInsertOnConflictDoNothing
        {
            get { return InsertOnConflictDoNothingEnabled; }
            set
            {
                InsertOnConflictDoNothingEnabled = value;
                BulkOperationActions.Add(x =>

                {

                    x.UsePostgreSqlInsertOnConflictDoNothing = value;

                });
            }
        }
        #endregion
        #endregion

        #region PostgreSql
        #region UsePostgreSqlTimeZone
        internal bool TimeZoneEnabled;

        /// <summary>
        /// Gets/Sets whether time zone must be used by Npgsql. Default is <c>false</c>.
        /// </summary>
        public bool UsePostgreSqlTimeZone
        {
            get { return TimeZoneEnabled; }
            set
            {
                TimeZoneEnabled = value;
                BulkOperationActions.Add(x =>

                {

                    x.UsePostgreSqlTimeZone = value;

                });
            }
        }
        #endregion
        #region DisablePostgreSqlSpecializedCastForIdentity
        internal bool SpecializedCastDisabled;

        /// <summary>
        /// Gets/Sets whether PostgreSQL specialized int to long CAST for Identity must be disabled or not.
        /// </summary>
        public bool DisablePostgreSqlSpecializedCastForIdentity
        {
            get { return SpecializedCastDisabled; }
            set
            {
                SpecializedCastDisabled = value;
                BulkOperationActions.Add(x =>

                {

                    x.DisablePostgreSqlSpecializedCastForIdentity = value;

                });
            }
        }
        #endregion
        #region UsePostgreSqlGetInformationSchema2
        internal bool InformationSchema2Enabled;

        /// <summary>
        /// Gets/Sets whether the second information schema retrieval for PostgreSQL
        /// must be enabled or not.
        /// </summary>
        public bool UsePostgreSqlGetInformationSchema2
        {
            get { return InformationSchema2Enabled; }
            set
            {
                InformationSchema2Enabled = value;
                BulkOperationActions.Add(x =>

                {

                    x.UsePostgreSqlGetInformationSchema2 = value;

                });
            }
        }
        #endregion
        #region UsePostgreSqlUnprepare
        internal bool UnprepareEnabled;

        /// <summary>
        /// Gets/Sets whether Unprepare feature must be activated or not.
        /// </summary>
        public bool UsePostgreSqlUnprepare
        {
            get { return UnprepareEnabled; }
            set
            {
                UnprepareEnabled = value;
                BulkOperationActions.Add(x =>

                {

                    x.UsePostgreSqlUnprepare = value;

                });
            }
        }
        #endregion
        #endregion
        #region AllowDuplicateKeys

        /// <summary>
        /// IsTracked is only a wrapper around isTracked. It is not queued on BulkOperationActions, unlike the public
        /// options.
        /// </summary>
        internal bool IsTracked { get { return isTracked; } set { isTracked = value; } }
        private bool isTracked;

        /// <summary>
        /// Gets/Sets whether duplicate can be inserted to the table.
        /// </summary>
        public bool AllowDuplicateKeys
        {
            get { return DuplicateKeysAllowed; }
            set
            {
                DuplicateKeysAllowed = value;
                BulkOperationActions.Add(x =>

                {

                    x.AllowDuplicateKeys = value;

                });
            }
        }
        /// <summary>
        /// This is the backing field for AllowDuplicateKeys. Writing it directly is not queued, so
        /// the running operation does not see the change.
        /// </summary>
        internal bool DuplicateKeysAllowed;

        #endregion
        #region AllowUpdatePrimaryKeys
        /// <summary>
        /// Gets/Sets whether primary key can be updated.
        /// </summary>
        public bool AllowUpdatePrimaryKeys
        {
            get { return PrimaryKeyUpdatesAllowed; }
            set
            {
                PrimaryKeyUpdatesAllowed = value;
                BulkOperationActions.Add(x =>

                {

                    x.AllowUpdatePrimaryKeys = value;

                });
            }
        }
        internal bool PrimaryKeyUpdatesAllowed;
        #endregion

        /// <summary>
        /// Gets/Sets this value to <c>true</c> to insert an object only if it does not exists.
        /// </summary>
        public bool InsertIfNotExists
        {
            get { return InsertIfMissing; }
            set
            {
                InsertIfMissing = value;
                BulkOperationActions.Add(x =>

                {

                    x.InsertIfNotExists = value;

                });
            }
        }
        /// <summary>
        /// This is the backing field for InsertIfNotExists; direct writes are not queued.
        /// </summary>
        internal bool InsertIfMissing;

        /// <summary>
        /// Gets/Sets this value to <c>true</c> to disable PrimaryKey NULL check for a column marked as NOT NULL.
        /// </summary>
        public bool DisablePrimaryKeyNullCheck
        {
            get { return PrimaryKeyNullCheckDisabled; }
            set
            {
                PrimaryKeyNullCheckDisabled = value;
                BulkOperationActions.Add(x =>

                {

                    x.DisablePrimaryKeyNullCheck = value;

                });
            }
        }
        internal bool PrimaryKeyNullCheckDisabled;
        #region Provider
        /// <summary>
        /// Gets/Sets a value indicating which provider must be used to execute the bulk operation.
        /// </summary>
        public ProviderType Provider
        {
            get { return ProviderKind; }
            set
            {
                ProviderKind = value;
                BulkOperationActions.Add(x =>

                {

                    x.Provider = value;

                });
            }
        }
        /// <summary>
        /// This is the backing field for Provider; direct writes are not queued.
        /// </summary>
        internal ProviderType ProviderKind;
        /// <summary>
        /// Gets/Sets the provider assembly to be used.
        /// </summary>
        public Assembly ProviderAssembly
        {
            get { return ProviderAssemblyOverride; }
            set
            {
                ProviderAssemblyOverride = value;
                BulkOperationActions.Add(x =>

                {

                    x.ProviderAssembly = value;

                });
            }
        }
        /// <summary>
        /// A null value here is stored and queued as it is.
        /// </summary>
        internal Assembly ProviderAssemblyOverride;
        #endregion

        #region Resolution
        /// <summary>
        /// Gets/Sets a value indicating which solution to use to resolve collections, subCollections, validate output value from insertion and trigger resolution.
        /// </summary>
        public ResolutionType Resolution
        {
            get { return ResolutionMode; }
            set
            {
                ResolutionMode = value;
                BulkOperationActions.Add(x =>

                {

                    x.Resolution = value;

                });
            }
        }
        /// <summary>
        /// This is the backing field for Resolution; direct writes are not queued.
        /// </summary>
        internal ResolutionType ResolutionMode;
        /// <summary>
        /// Gets/Sets a value indicating whether ForceTriggerResolution feature should be enabled or not.
        /// </summary>
        public bool ForceTriggerResolution
        {
            // When no value has been set, the getter falls back to
            // BulkOperationManager.ForceTriggerResolution, so the global setting can still take
            // effect until this option is assigned. Assigning false stores an explicit override
            // and stops the fallback.
            get { return TriggerResolutionOverride.GetValueOrDefault(BulkOperationManager.ForceTriggerResolution);}
            set
            {
                // The override is stored as a non-null bool here, so after any assignment the
                // global default no longer affects this instance.
                TriggerResolutionOverride = value;
                BulkOperationActions.Add(x =>

                {

                    x.ForceTriggerResolution = value;

                });
            }
        }
        /// <summary>
        /// A null value means "not set here" and defers to the global setting; keep it nullable so
        /// that false can be told apart from unset.
        /// </summary>
        internal bool? TriggerResolutionOverride;
        #endregion

        #region Information Schema
        /// <summary>
        /// Gets/Sets whether the Information Schema cache should be used or not. Default is <c>false</c>.
        /// </summary>
        public bool DisableInformationSchemaCache
        {
            get { return InformationSchemaCacheDisabled; }
            set
            {
                InformationSchemaCacheDisabled = value;
                BulkOperationActions.Add(x =>

                {

                    x.DisableInformationSchemaCache = value;

                });
            }
        }
        internal bool InformationSchemaCacheDisabled;
        /// <summary>
        /// Gets/Sets the result information of the bulk operation.
        /// </summary>
        public ResultInfo ResultInfo
        {
            get { return ResultDetails; }
            set
            {
                // Replacing the ResultInfo drops any count stored in the earlier instance, and
                // RowsAffected afterwards reads and writes the new object.
                ResultDetails = value;
                BulkOperationActions.Add(x =>

                {

                    x.ResultInfo = value;

                });
            }
        }


        /// <summary>
        /// Gets the number of row affected.
        /// </summary>
        public int RowsAffected
        {
            // This reads through ResultDetails, so it throws NullReferenceException when
            // ResultInfo is null. The same holds for the setter below.
            get { return ResultDetails.RowsAffected; }
            set
            {
                // The count is written into the shared ResultInfo object, so anyone holding that
                // instance sees the change. The queued action then sets the value again on the
                // target options.
                ResultDetails.RowsAffected = value;
                BulkOperationActions.Add(x =>

                {

                    x.RowsAffected = value;

                });
            }
        }
        /// <summary>
        /// Gets/Sets whether the number of row affected must be return or not.
        /// </summary>
        public bool UseRowsAffected
        {
            get { return RowsAffectedUsed; }
            set
            {
                RowsAffectedUsed = value;
                BulkOperationActions.Add(x =>

                {

                    x.UseRowsAffected = value;

                });
            }
        }
        /// <summary>
        /// This is the backing field for UseRowsAffected; direct writes are not queued.
        /// </summary>
        internal bool RowsAffectedUsed;
        #endregion

        /// <summary>
        /// Gets/Sets this value to <c>true</c> to check the bulk insert list and throw an exception if duplicated key are found.
        /// </summary>
        public bool ValidateNoDuplicateKey
        {
            get { return NoDuplicateKeyValidation; }
            set
            {
                NoDuplicateKeyValidation = value;
                BulkOperationActions.Add(x =>

                {

                    x.ValidateNoDuplicateKey = value;

                });
            }
        }
        internal bool NoDuplicateKeyValidation;

        /// <summary>
        /// Gets/Sets this value to <c>true</c> to disable the auto-creation of a clustered index in combination with the physical column position or the primary keys.
        /// </summary>
        public bool DisableTemporaryTableClusteredIndex
        {
            get { return TemporaryClusteredIndexDisabled; }
            set
            {
                TemporaryClusteredIndexDisabled = value;
                BulkOperationActions.Add(x =>

                {

                    x.DisableTemporaryTableClusteredIndex = value;

                });
            }
        }
        internal bool TemporaryClusteredIndexDisabled;

        /// <summary>
        /// Gets/Sets additional text to append to the create table command.
        /// </summary>
        public string TemporaryTableAppendSql
        {
            get { return TemporaryAppendSql; }
            set
            {
                // The text is stored and queued exactly as given, including null or empty.
                TemporaryAppendSql = value;
                BulkOperationActions.Add(x =>

                {

                    x.TemporaryTableAppendSql = value;

                });
            }
        }
        internal string TemporaryAppendSql;

        /// <summary>
        /// Gets/Sets this value to <c>true</c> to disable the use of SqlBulkCopy on <c>DataTable</c> and <c>IDataReader</c> objects.
        /// </summary>
        public bool DisableSqlBulkCopyDirect
        {
            get { return SqlBulkCopyDirectDisabled; }
            set
            {
                SqlBulkCopyDirectDisabled = value;
                BulkOperationActions.Add(x =>

                {

                    x.DisableSqlBulkCopyDirect = value;

                });
            }
        }
        internal bool SqlBulkCopyDirectDisabled;

        /// <summary>
        /// Gets/Sets this value to <c>true</c> to force the output even if did not change.
        /// </summary>
        public bool ForceOutputFromUnmodifiedRow
        {
            get { return UnmodifiedRowOutput; }
            set
            {
                UnmodifiedRowOutput = value;
                BulkOperationActions.Add(x =>

                {

                    x.ForceOutputFromUnmodifiedRow = value;

                });
            }
        }
        internal bool UnmodifiedRowOutput;
        #endregion
    }
}
