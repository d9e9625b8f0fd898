/*
 * Stores bulk-operation settings. Each setter saves the value in a backing field, which the getter
 * reads back. It also adds an Action<BulkOperation> to PostOperationActions; that action gives a
 * BulkOperation the same setting once the list is run. The first nine properties keep the value on
 * a new state object and queue that object's Apply method. The rest queue a lambda that captures
 * the value. No getter reads PostOperationActions, so a getter reflects the latest assignment
 * while earlier assignments' actions stay queued.
 */
using System;

namespace GarbeNia {
	public partial class BulkOperationOptions : IDisposable {
		public System.Reflection.Assembly ProviderAssembly {
			get {
				return ProviderAssemblySetting;
			}
			set {
				// A new state object per assignment ties each queued action to its own object, so
				// a later assignment does not reuse an earlier action's object.
				ProviderAssemblyState state = new ProviderAssemblyState();
				state.ProviderAssemblyValue = value;
				ProviderAssemblySetting = state.ProviderAssemblyValue;
				// Each assignment calls Add again, so setting the property twice leaves two
				// actions queued for this setting.
				PostOperationActions.Add(new Action<BulkOperation>(state.ApplyProviderAssembly));
			}
		}

		public ResolutionType Resolution {
			get {
				return ResolutionStrategy;
			}
			set {
				ResolutionState state = new ResolutionState();
				state.ResolutionValue = value;
				ResolutionStrategy = state.ResolutionValue;
				PostOperationActions.Add(new Action<BulkOperation>(state.ApplyResolution));
			}
		}

		public bool ForceTriggerResolution {
			get {
				bool? forceTriggerResolution = ForceSchemaRefresh;
				// A null ForceSchemaRefresh means no choice was made on these options, so the
				// global BulkOperationManager.ForceTriggerResolution is returned. For example,
				// with the field null and the global value true, the getter yields true; after the
				// setter stores false, it yields false whatever the global value is.
				bool result = forceTriggerResolution.HasValue ? forceTriggerResolution.GetValueOrDefault() : GarbeNia.BulkOperationManager.ForceTriggerResolution;
				return result;
			}
			set {
				ForceTriggerResolutionState state = new ForceTriggerResolutionState();
				state.ForceTriggerResolutionValue = value;
				// Wrapping the value in a bool? makes it non-null, so from here on the getter
				// stops consulting the global default.
				ForceSchemaRefresh = new bool?(state.ForceTriggerResolutionValue);
				PostOperationActions.Add(new Action<BulkOperation>(state.ApplyForceTriggerResolution));
			}
		}

		public bool DisableInformationSchemaCache {
			get {
				return DisableInformationSchemaCacheSetting;
			}
			set {
				DisableInformationSchemaCacheState state = new DisableInformationSchemaCacheState();
				state.DisableInformationSchemaCacheValue = value;
				DisableInformationSchemaCacheSetting = state.DisableInformationSchemaCacheValue;
				PostOperationActions.Add(new Action<BulkOperation>(state.ApplyDisableInformationSchemaCache));
			}
		}

		public ResultInfo ResultInfo {
			get {
				return Result;
			}
			set {
				ResultInfoState state = new ResultInfoState();
				state.ResultInfoValue = value;
				// Replacing Result also replaces the object that RowsAffected reads and writes
				// through.
				Result = state.ResultInfoValue;
				PostOperationActions.Add(new Action<BulkOperation>(state.ApplyResultInfo));
			}
		}

		public int RowsAffected {
			get {
				// Reads through Result, so Result must be non-null here or a
				// NullReferenceException is thrown.
				return Result.RowsAffected;
			}
			set {
				RowsAffectedState state = new RowsAffectedState();
				state.RowsAffectedValue = value;
				// The count is written into the current Result object, so ResultInfo shows it too;
				// a later ResultInfo assignment swaps in another object and the count written here
				// is no longer visible.
				Result.RowsAffected = state.RowsAffectedValue;
				PostOperationActions.Add(new Action<BulkOperation>(state.ApplyRowsAffected));
			}
		}

		public bool UseRowsAffected {
			get {
				return RowsAffectedEnforced;
			}
			set {
				UseRowsAffectedState state = new UseRowsAffectedState();
				state.UseRowsAffectedValue = value;
				RowsAffectedEnforced = state.UseRowsAffectedValue;
				PostOperationActions.Add(new Action<BulkOperation>(state.ApplyUseRowsAffected));
			}
		}

		public bool ValidateNoDuplicateKey {
			get {
				return ValidateNoDuplicateKeySetting;
			}
			set {
				ValidateNoDuplicateKeyState state = new ValidateNoDuplicateKeyState();
				state.ValidateNoDuplicateKeyValue = value;
				ValidateNoDuplicateKeySetting = state.ValidateNoDuplicateKeyValue;
				PostOperationActions.Add(new Action<BulkOperation>(state.ApplyValidateNoDuplicateKey));
			}
		}

		public bool DisableTemporaryTableClusteredIndex {
			get {
				return DisableTemporaryTableClusteredIndexSetting;
			}
			set {
				DisableTemporaryTableClusteredIndexState state = new DisableTemporaryTableClusteredIndexState();
				state.DisableTemporaryTableClusteredIndexValue = value;
				DisableTemporaryTableClusteredIndexSetting = state.DisableTemporaryTableClusteredIndexValue;
				PostOperationActions.Add(new Action<BulkOperation>(state.ApplyDisableTemporaryTableClusteredIndex));
			}
		}

		public string TemporaryTableAppendSql {
			get {
				return TemporaryTableAppendSqlSetting;
			}
			set {
				TemporaryTableAppendSqlSetting = value;
				// The lambda captures this call's value, so the queued action assigns what was
				// given here even if the property is set again later.
				PostOperationActions.Add(x => x.TemporaryTableAppendSql = value);
			}
		}

		public bool DisableSqlBulkCopyDirect {
			get {
				return DisableSqlBulkCopyDirectSetting;
			}
			set {
				DisableSqlBulkCopyDirectSetting = value;
				PostOperationActions.Add(x => x.DisableSqlBulkCopyDirect = value);
			}
		}

		public bool ForceOutputFromUnmodifiedRow {
			get {
				return ForceOutputFromUnmodifiedRowSetting;
			}
			set {
				ForceOutputFromUnmodifiedRowSetting = value;
				PostOperationActions.Add(x => x.ForceOutputFromUnmodifiedRow = value);
			}
		}

		public bool? AutoTruncate {
			get {
				return AutoTruncateSetting;
			}
			set {
				AutoTruncateSetting = value;
				// A null is stored and forwarded as is, not turned into false.
				PostOperationActions.Add(x => x.AutoTruncate = value);
			}
		}

		public bool IsReadOnly {
			get {
				return IsReadOnlySetting;
			}
			set {
				IsReadOnlySetting = value;
				PostOperationActions.Add(x => x.IsReadOnly = value);
			}
		}

		public bool IsCheckConstraintOnInsertDisabled {
			get {
				return IsCheckConstraintOnInsertDisabledSetting;
			}
			set {
				IsCheckConstraintOnInsertDisabledSetting = value;
				PostOperationActions.Add(x => x.IsCheckConstraintOnInsertDisabled = value);
			}
		}

		public int? SqlBulkCopyOptions {
			get {
				return SqlBulkCopyOptionsSetting;
			}
			set {
				SqlBulkCopyOptionsSetting = value;
				// The int? is stored and forwarded unchanged, null included.
				PostOperationActions.Add(x => x.SqlBulkCopyOptions = value);
			}
		}

		/// <summary>Backing value for MergeKeepIdentity.</summary>
		internal bool MergeKeepIdentitySetting;

		public bool MergeKeepIdentity {
			get {
				// The getter returns MergeKeepIdentitySetting as is.
				return MergeKeepIdentitySetting;
			}
			set {
				// MergeKeepIdentitySetting is internal, so code can assign it directly; that
				// changes this getter but queues nothing for the BulkOperation.
				MergeKeepIdentitySetting = value;
				PostOperationActions.Add(x => x.MergeKeepIdentity = value);
			}
		}

		public bool SynchronizeKeepidentity {
			get {
				return SynchronizeKeepidentitySetting;
			}
			set {
				SynchronizeKeepidentitySetting = value;
				// The BulkOperation member carries the same spelling, SynchronizeKeepidentity, so
				// renaming only one side stops this from compiling.
				PostOperationActions.Add(x => x.SynchronizeKeepidentity = value);
			}
		}

		public bool InsertKeepIdentity {
			get {
				return InsertKeepIdentitySetting;
			}
			set {
				InsertKeepIdentitySetting = value;
				PostOperationActions.Add(x => x.InsertKeepIdentity = value);
			}
		}

		public bool HasColumnEncrypted {
			get {
				return HasColumnEncryptedSetting;
			}
			set {
				HasColumnEncryptedSetting = value;
				PostOperationActions.Add(x => x.HasColumnEncrypted = value);
			}
		}

		public bool UseTempDbForColumnEncrypted {
			get {
				return UseTempDbForColumnEncryptedSetting;
			}
			set {
				UseTempDbForColumnEncryptedSetting = value;
				// This flag and HasColumnEncrypted are stored and queued independently; nothing
				// here makes one depend on the other.
				PostOperationActions.Add(x => x.UseTempDbForColumnEncrypted = value);
			}
		}

		public bool SynchronizeOnlyDelete {
			get {
				return SynchronizeOnlyDeleteSetting;
			}
			set {
				SynchronizeOnlyDeleteSetting = value;
				// Setting true and then false leaves false in the field while both assignments
				// remain queued as separate actions.
				PostOperationActions.Add(x => x.SynchronizeOnlyDelete = value);
			}
		}
	}
}
