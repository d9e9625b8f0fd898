using Microsoft.EntityFrameworkCore;
using System;
using System.Reflection;

namespace GarbeNia
{
    /// <summary>
    /// Options to use with one bulk operation call, this overloads all other options set.
    /// </summary>
    public partial class BulkOperationOptions : IDisposable
    {
        /// <summary>
        /// <para>Force bulk operation to use option 'INSERT .. ON CONFLICT (id) DO UPDATE'.</para>
        /// <para> </para>
        /// <para>Supported Provider:</para>
        /// <para>✓ PostgreSQL</para>
        /// </summary>
        public bool UsePostgreOnMergeSqlInsertOnConflictDoUpdate
        {
            // The getter returns the backing field, which always holds the last assigned value,
            // whatever callbacks are still queued.
            get => MergeUpdateFlag;
            set
            {
                // Every setter follows the same pattern: store the value in a fresh capture
                // object, mirror it into the backing field so the getter sees it at once, then
                // queue the capture's apply method.
                var state = new MergeUpdateState();
                state.PostgreMergeConflictUpdate = value;
                MergeUpdateFlag = state.PostgreMergeConflictUpdate;
                // The capture object is queued rather than applied now, so the value is replayed
                // onto whatever this options instance is later copied or applied to; each
                // assignment adds another callback, so setting a property twice leaves two entries
                // in order.
                Callbacks.Add(state.ApplyPostgreMergeConflictUpdate);
            }
        }

        /// <summary>
        /// <para>Postgre only. Insert values with 'OVERRIDING USER VALUE'.</para>
        /// <para> </para>
        /// <para>Supported Provider:</para>
        /// <para>✓ PostgreSQL</para>
        /// </summary>
        public bool UsePostgreSqlInsertOverridingUserValue
        {
            get => UsePostgreSqlInsertOverridingUserValueValue;
            set
            {
                var state = new OverridingUserValueState();
                state.PostgreSqlOverridingUserValue = value;
                UsePostgreSqlInsertOverridingUserValueValue = state.PostgreSqlOverridingUserValue;
                Callbacks.Add(state.ApplyPostgreSqlOverridingUserValue);
            }
        }

        /// <summary>
        /// <para>Postgre only. This option change the timeout while doing COPY operation to import data.</para>
        /// <para> </para>
        /// <para>Supported Provider:</para>
        /// <para>✓ PostgreSQL</para>
        /// </summary>
        public TimeSpan PostgreSqlBinaryImportTimeout
        {
            get => BinaryImportTimeoutValue;
            set
            {
                var state = new BinaryImportTimeoutState();
                // The TimeSpan is stored as given; no range check happens here, so zero or
                // negative values reach the COPY import unchanged.
                state.PostgreSqlBinaryImportTimeoutValue = value;
                BinaryImportTimeoutValue = state.PostgreSqlBinaryImportTimeoutValue;
                Callbacks.Add(state.ApplyPostgreSqlBinaryImportTimeout);
            }
        }

        /// <summary>
        /// <para>Postgre only. Use 'INSERT .. ON CONFLICT DO NOTHING'.</para>
        /// <para> </para>
        /// <para>Supported Provider:</para>
        /// <para>✓ PostgreSQL</para>
        /// </summary>
        public bool UsePostgreSqlInsertOnConflictDoNothing
        {
            get => ConflictDoNothingFlag;
            set
            {
                var state = new ConflictDoNothingState();
                state.PostgreSqlConflictDoNothing = value;
                ConflictDoNothingFlag = state.PostgreSqlConflictDoNothing;
                // Enabling this together with UsePostgreOnMergeSqlInsertOnConflictDoUpdate is not
                // rejected here; both flags are stored independently.
                Callbacks.Add(state.ApplyPostgreSqlConflictDoNothing);
            }
        }

        /// <summary>
        /// <para>Postgre only. Time zone handling for date values.</para>
        /// <para> </para>
        /// <para>Supported Provider:</para>
        /// <para>✓ PostgreSQL</para>
        /// </summary>
        public bool UsePostgreSqlTimeZone
        {
            get => UsePostgreSqlTimeZoneValue;
            set
            {
                var state = new PostgreSqlTimeZoneCapture();
                state.PostgreSqlTimeZone = value;
                UsePostgreSqlTimeZoneValue = state.PostgreSqlTimeZone;
                Callbacks.Add(state.ApplyPostgreSqlTimeZone);
            }
        }

        /// <summary>
        /// <para>Postgre only. Disable the use of :: (double colon) which is specific to Postgres when casting the identity field.</para>
        /// <para> </para>
        /// <para>Supported Provider:</para>
        /// <para>✓ PostgreSQL</para>
        /// </summary>
        public bool DisablePostgreSqlSpecializedCastForIdentity
        {
            get => DisableSpecializedCastFlag;
            set
            {
                var state = new PostgreSqlIdentityCastCapture();
                state.DisablePostgreSqlIdentityCast = value;
                DisableSpecializedCastFlag = state.DisablePostgreSqlIdentityCast;
                Callbacks.Add(state.ApplyDisablePostgreSqlIdentityCast);
            }
        }

        /// <summary>
        /// <para>Postgre only. Use an alternative way to get the information schema.</para>
        /// <para> </para>
        /// <para>Supported Provider:</para>
        /// <para>✓ PostgreSQL</para>
        /// </summary>
        public bool UsePostgreSqlGetInformationSchema2
        {
            get => InformationSchemaFlag;
            set
            {
                var state = new InformationSchemaState();
                state.PostgreSqlInformationSchema2 = value;
                InformationSchemaFlag = state.PostgreSqlInformationSchema2;
                Callbacks.Add(state.ApplyPostgreSqlInformationSchema2);
            }
        }

        /// <summary>
        /// <para>Postgre only. Do not prepare the command being executed.</para>
        /// <para> </para>
        /// <para>Supported Provider:</para>
        /// <para>✓ PostgreSQL</para>
        /// </summary>
        public bool UsePostgreSqlUnprepare
        {
            get => UsePostgreSqlUnprepareValue;
            set
            {
                var state = new PostgreSqlUnprepareCapture();
                state.PostgreSqlUnprepare = value;
                UsePostgreSqlUnprepareValue = state.PostgreSqlUnprepare;
                Callbacks.Add(state.ApplyPostgreSqlUnprepare);
            }
        }

        /// <summary>
        /// Unlike the public options, this setter queues no callback, so the value lives only on
        /// this instance.
        /// </summary>
        internal bool BulkModeEnabled { get => BulkModeEnabledValue; set => BulkModeEnabledValue = value; }

        /// <summary>
        /// <para>Allow to insert duplicate keys.</para>
        /// </summary>
        public bool AllowDuplicateKeys
        {
            get => DuplicateKeysFlag;
            set
            {
                var state = new AllowDuplicateKeysCapture();
                state.AllowDuplicateKeysValue = value;
                DuplicateKeysFlag = state.AllowDuplicateKeysValue;
                Callbacks.Add(state.ApplyAllowDuplicateKeys);
            }
        }

        /// <summary>
        /// <para>Allow primary key values to be updated.</para>
        /// </summary>
        public bool AllowUpdatePrimaryKeys
        {
            get => AllowUpdatePrimaryKeysValue;
            set
            {
                var state = new AllowUpdatePrimaryKeysCapture();
                state.AllowUpdatePrimaryKeysValue = value;
                AllowUpdatePrimaryKeysValue = state.AllowUpdatePrimaryKeysValue;
                Callbacks.Add(state.ApplyAllowUpdatePrimaryKeys);
            }
        }

        /// <summary>
        /// <para>Insert row only if they don't already exist based on their ids.</para>
        /// </summary>
        public bool InsertIfNotExists
        {
            get => InsertIfNotExistsFlag;
            set
            {
                var state = new InsertIfNotExistsCapture();
                state.InsertIfNotExistsValue = value;
                InsertIfNotExistsFlag = state.InsertIfNotExistsValue;
                // As with the other options, InsertIfNotExists and AllowDuplicateKeys are not
                // checked against each other when set.
                Callbacks.Add(state.ApplyInsertIfNotExists);
            }
        }

        /// <summary>
        /// <para>Disable client verification enforcing primary key is defined on all rows.</para>
        /// </summary>
        public bool DisablePrimaryKeyNullCheck
        {
            get => DisablePrimaryKeyNullCheckValue;
            set
            {
                var state = new PrimaryKeyNullCheckCapture();
                state.DisablePrimaryKeyNullCheckValue = value;
                DisablePrimaryKeyNullCheckValue = state.DisablePrimaryKeyNullCheckValue;
                Callbacks.Add(state.ApplyDisablePrimaryKeyNullCheck);
            }
        }

        /// <summary>
        /// <para>The database provider to use.</para>
        /// </summary>
        public ProviderType Provider
        {
            get => ProviderKind;
            set
            {
                var state = new ProviderCapture();
                state.ProviderValue = value;
                ProviderKind = state.ProviderValue;
                Callbacks.Add(state.ApplyProvider);
            }
        }

        /// <summary>
        /// <para>Allow to get or set the assembly of the database provider.</para>
        /// </summary>
        public Assembly ProviderAssembly
        {
            get => ProviderAssemblyValue;
            set
            {
                var state = new ProviderAssemblyCapture();
                // A null assembly is accepted and queued like any other value.
                state.ProviderAssemblyValue = value;
                ProviderAssemblyValue = state.ProviderAssemblyValue;
                Callbacks.Add(state.ApplyProviderAssembly);
            }
        }

        /// <summary>
        /// <para>Gets or sets the resolution to use.</para>
        /// </summary>
        public ResolutionType Resolution
        {
            get => ResolutionKind;
            set
            {
                var state = new ResolutionCapture();
                state.ResolutionValue = value;
                ResolutionKind = state.ResolutionValue;
                Callbacks.Add(state.ApplyResolution);
            }
        }

        /// <summary>
        /// Force the trigger resolution. When not set, the global setting is used.
        /// </summary>
        public bool ForceTriggerResolution
        {
            // When no per-call value has been set, the getter falls back to
            // BulkOperationManager.ForceTriggerResolution, so changing the global setting still
            // affects instances that never assigned this property.
            get => ForceTriggerResolutionValue ?? BulkOperationManager.ForceTriggerResolution;
            set
            {
                var state = new ForceTriggerResolutionCapture();
                state.ForceTriggerResolutionValue = value;
                // Once assigned, even with false, the nullable field is no longer null and the
                // global setting stops applying to this instance.
                ForceTriggerResolutionValue = state.ForceTriggerResolutionValue;
                Callbacks.Add(state.ApplyForceTriggerResolution);
            }
        }

        /// <summary>
        /// <para>Disable internal cache code used by default for information schema database table description fetching.</para>
        /// </summary>
        public bool DisableInformationSchemaCache
        {
            get => InformationSchemaCacheFlag;
            set
            {
                var state = new InformationSchemaCacheCapture();
                state.DisableInformationSchemaCacheValue = value;
                InformationSchemaCacheFlag = state.DisableInformationSchemaCacheValue;
                Callbacks.Add(state.ApplyDisableInformationSchemaCache);
            }
        }

        /// <summary>
        /// <para>Gets or sets the result information of the operation.</para>
        /// </summary>
        public ResultInfo ResultInfo
        {
            get => ResultInfoStore;
            set
            {
                var state = new ResultInfoCapture();
                // The same ResultInfo reference is stored in the capture and in this instance, so
                // the queued callback hands on that reference rather than a snapshot.
                state.ResultInfoValue = value;
                ResultInfoStore = state.ResultInfoValue;
                Callbacks.Add(state.ApplyResultInfo);
            }
        }

        /// <summary>
        /// <para>Gets or sets the ResultInfo.RowsAffected value.</para>
        /// </summary>
        public int RowsAffected
        {
            // This reads through ResultInfoStore, so if ResultInfo was set to null the getter
            // throws NullReferenceException instead of returning zero.
            get => ResultInfoStore.RowsAffected;
            set
            {
                var state = new RowsAffectedCapture();
                state.RowsAffectedValue = value;
                // The value is written into the current ResultInfo object, not a copy; assigning
                // ResultInfo afterwards replaces that object and drops this count.
                ResultInfoStore.RowsAffected = state.RowsAffectedValue;
                Callbacks.Add(state.ApplyRowsAffected);
            }
        }

        /// <summary>
        /// <para>Return a ResultInfo.RowsAffected value for the operation.</para>
        /// </summary>
        public bool UseRowsAffected
        {
            get => UseRowsAffectedValue;
            set
            {
                var state = new UseRowsAffectedCapture();
                state.UseRowsAffectedValue = value;
                UseRowsAffectedValue = state.UseRowsAffectedValue;
                Callbacks.Add(state.ApplyUseRowsAffected);
            }
        }

        /// <summary>
        /// <para>Validate that there is no duplicate key.</para>
        /// </summary>
        public bool ValidateNoDuplicateKey
        {
            get => NoDuplicateKeyFlag;
            set
            {
                var state = new NoDuplicateKeyState();
                state.ValidateNoDuplicateKeyValue = value;
                NoDuplicateKeyFlag = state.ValidateNoDuplicateKeyValue;
                Callbacks.Add(state.ApplyValidateNoDuplicateKey);
            }
        }

        /// <summary>
        /// <para>Disable clustered index creation for the temporary table.</para>
        /// </summary>
        public bool DisableTemporaryTableClusteredIndex
        {
            get => ClusteredIndexFlag;
            set
            {
                var state = new ClusteredIndexState();
                state.DisableTemporaryTableClusteredIndexValue = value;
                ClusteredIndexFlag = state.DisableTemporaryTableClusteredIndexValue;
                Callbacks.Add(state.ApplyDisableTemporaryTableClusteredIndex);
            }
        }

        // Each capture class below holds one option value and copies it onto the BulkOperation
        // when the callback it was added as runs.
    }
}
