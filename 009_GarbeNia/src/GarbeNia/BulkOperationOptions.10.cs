using System;

namespace GarbeNia {
	public partial class BulkOperationOptions : IDisposable {
		/// <summary>
		/// The getter always returns the stored field, so it reflects the last assignment even
		/// before any queued action has run. Every setter in this class follows the same order:
		/// store the value first, then queue the action.
		/// </summary>
		public System.Reflection.Assembly ProviderAssembly {
			get {
				return ProviderAssembly2;
			}
			// Each assignment appends another action to PostOperationActions, and nothing here
			// removes earlier ones. Assigning twice queues two actions, which run in the order
			// they were added.
			set {
				// A new state object per assignment captures this value. A queued action therefore
				// keeps the value from its own assignment, not whatever the property holds later.
				ProviderAssemblyState state = new ProviderAssemblyState();
				state.ProviderAssembly2 = value;
				ProviderAssembly2 = state.ProviderAssembly2;
				PostOperationActions.Add(new Action<BulkOperation>(state.ApplyProviderAssembly));
			}
		}

		public ResolutionType Resolution {
			get {
				return ResolutionStrategy;
			}
			set {
				ResolutionState state = new ResolutionState();
				state.Resolution2 = value;
				ResolutionStrategy = state.Resolution2;
				PostOperationActions.Add(new Action<BulkOperation>(state.ApplyResolution));
			}
		}

		public bool ForceTriggerResolution {
			get {
				bool? forceTriggerResolution = ForceSchemaRefresh;
				// A null ForceSchemaRefresh means the option was never set on this instance, so
				// the global BulkOperationManager.ForceTriggerResolution is used. For example, if
				// it was never set and the global is true, the getter returns true. After
				// assigning false, it returns false whatever the global is.
				bool result = forceTriggerResolution.HasValue ? forceTriggerResolution.GetValueOrDefault() : GarbeNia.BulkOperationManager.ForceTriggerResolution;
				return result;
			}
			set {
				ForceTriggerResolutionState state = new ForceTriggerResolutionState();
				state.ForceTriggerResolution2 = value;
				// The value is wrapped as non-null, so once assigned, the global default no longer
				// applies to this instance.
				ForceSchemaRefresh = new bool?(state.ForceTriggerResolution2);
				PostOperationActions.Add(new Action<BulkOperation>(state.ApplyForceTriggerResolution));
			}
		}

		public bool DisableInformationSchemaCache {
			get {
				return IsMapped;
			}
			set {
				DisableInformationSchemaCacheState state = new DisableInformationSchemaCacheState();
				state.DisableInformationSchemaCache2 = value;
				IsMapped = state.DisableInformationSchemaCache2;
				PostOperationActions.Add(new Action<BulkOperation>(state.ApplyDisableInformationSchemaCache));
			}
		}

		public ResultInfo ResultInfo {
			get {
				return Result;
			}
			set {
				ResultInfoState state = new ResultInfoState();
				state.ResultInfo2 = value;
				// Result is the object that RowsAffected reads and writes. Assigning null here
				// makes both the RowsAffected getter and setter throw NullReferenceException.
				Result = state.ResultInfo2;
				PostOperationActions.Add(new Action<BulkOperation>(state.ApplyResultInfo));
			}
		}

		public int RowsAffected {
			get {
				// This throws NullReferenceException when Result is null.
				return Result.RowsAffected;
			}
			set {
				RowsAffectedState state = new RowsAffectedState();
				state.RowsAffected2 = value;
				// This writes into the shared Result object, so the change is also visible through
				// ResultInfo.RowsAffected.
				Result.RowsAffected = state.RowsAffected2;
				PostOperationActions.Add(new Action<BulkOperation>(state.ApplyRowsAffected));
			}
		}

		public bool UseRowsAffected {
			get {
				return RowsAffectedEnforced;
			}
			set {
				UseRowsAffectedState state = new UseRowsAffectedState();
				state.UseRowsAffected2 = value;
				RowsAffectedEnforced = state.UseRowsAffected2;
				PostOperationActions.Add(new Action<BulkOperation>(state.ApplyUseRowsAffected));
			}
		}

		public bool ValidateNoDuplicateKey {
			get {
				return UseNoLock;
			}
			set {
				ValidateNoDuplicateKeyState state = new ValidateNoDuplicateKeyState();
				state.ValidateNoDuplicateKey2 = value;
				UseNoLock = state.ValidateNoDuplicateKey2;
				PostOperationActions.Add(new Action<BulkOperation>(state.ApplyValidateNoDuplicateKey));
			}
		}

		public bool DisableTemporaryTableClusteredIndex {
			get {
				return UseSnapshot;
			}
			set {
				DisableTemporaryTableClusteredIndexState state = new DisableTemporaryTableClusteredIndexState();
				state.DisableTemporaryTableClusteredIndex2 = value;
				UseSnapshot = state.DisableTemporaryTableClusteredIndex2;
				PostOperationActions.Add(new Action<BulkOperation>(state.ApplyDisableTemporaryTableClusteredIndex));
			}
		}

		public string TemporaryTableAppendSql {
			get {
				return SourceSchema;
			}
			set {
				TemporaryTableAppendSqlCapture state = new TemporaryTableAppendSqlCapture();
				state.TemporaryTableAppendSql2 = value;
				SourceSchema = state.TemporaryTableAppendSql2;
				PostOperationActions.Add(new Action<BulkOperation>(state.ApplyTemporaryTableAppendSql));
			}
		}

		public bool DisableSqlBulkCopyDirect {
			get {
				return UseXlock;
			}
			set {
				DisableSqlBulkCopyDirectCapture state = new DisableSqlBulkCopyDirectCapture();
				state.DisableSqlBulkCopyDirect2 = value;
				UseXlock = state.DisableSqlBulkCopyDirect2;
				PostOperationActions.Add(new Action<BulkOperation>(state.ApplyDisableSqlBulkCopyDirect));
			}
		}

		public bool ForceOutputFromUnmodifiedRow {
			get {
				return UseTablock;
			}
			set {
				ForceOutputFromUnmodifiedRowCapture state = new ForceOutputFromUnmodifiedRowCapture();
				state.ForceOutputFromUnmodifiedRow2 = value;
				UseTablock = state.ForceOutputFromUnmodifiedRow2;
				PostOperationActions.Add(new Action<BulkOperation>(state.ApplyForceOutputFromUnmodifiedRow));
			}
		}

		/// <summary>
		/// Null is a distinct third state. It is stored and queued as null rather than being turned
		/// into false.
		/// </summary>
		public bool? AutoTruncate {
			get {
				return UseDefaultSchema;
			}
			set {
				AutoTruncateCapture state = new AutoTruncateCapture();
				state.AutoTruncate2 = value;
				UseDefaultSchema = state.AutoTruncate2;
				PostOperationActions.Add(new Action<BulkOperation>(state.ApplyAutoTruncate));
			}
		}

		public bool IsReadOnly {
			get {
				return RebuildIndexes;
			}
			set {
				IsReadOnlyCapture state = new IsReadOnlyCapture();
				state.IsReadOnly2 = value;
				RebuildIndexes = state.IsReadOnly2;
				PostOperationActions.Add(new Action<BulkOperation>(state.ApplyIsReadOnly));
			}
		}

		public bool IsCheckConstraintOnInsertDisabled {
			get {
				return UsePageLock;
			}
			set {
				IsCheckConstraintOnInsertDisabledCapture state = new IsCheckConstraintOnInsertDisabledCapture();
				state.IsCheckConstraintOnInsertDisabled2 = value;
				UsePageLock = state.IsCheckConstraintOnInsertDisabled2;
				PostOperationActions.Add(new Action<BulkOperation>(state.ApplyIsCheckConstraintOnInsertDisabled));
			}
		}

		/// <summary>
		/// Null is stored and queued unchanged. A non-null value is kept as the given int, with no
		/// range check here.
		/// </summary>
		public int? SqlBulkCopyOptions {
			get {
				return MaxDegreeOfParallelism;
			}
			set {
				SqlBulkCopyOptionsCapture state = new SqlBulkCopyOptionsCapture();
				state.SqlBulkCopyOptions2 = value;
				MaxDegreeOfParallelism = state.SqlBulkCopyOptions2;
				PostOperationActions.Add(new Action<BulkOperation>(state.ApplySqlBulkCopyOptions));
			}
		}

		public bool MergeKeepIdentity {
			get {
				// The value is kept in the field named fix, and the getter returns that field as
				// is.
				return fix;
			}
			set {
				MergeKeepIdentityCapture state = new MergeKeepIdentityCapture();
				state.MergeKeepIdentity2 = value;
				fix = state.MergeKeepIdentity2;
				PostOperationActions.Add(new Action<BulkOperation>(state.ApplyMergeKeepIdentity));
			}
		}

		public bool SynchronizeKeepidentity {
			get {
				return DisableIndexes;
			}
			set {
				SynchronizeKeepIdentityCapture state = new SynchronizeKeepIdentityCapture();
				state.SynchronizeKeepIdentity = value;
				DisableIndexes = state.SynchronizeKeepIdentity;
				PostOperationActions.Add(new Action<BulkOperation>(state.ApplySynchronizeKeepIdentity));
			}
		}

		public bool InsertKeepIdentity {
			get {
				return TruncateFirst;
			}
			set {
				InsertKeepIdentityCapture state = new InsertKeepIdentityCapture();
				state.InsertKeepIdentity2 = value;
				TruncateFirst = state.InsertKeepIdentity2;
				PostOperationActions.Add(new Action<BulkOperation>(state.ApplyInsertKeepIdentity));
			}
		}

		public bool HasColumnEncrypted {
			get {
				return SkipValidation;
			}
			set {
				HasColumnEncryptedCapture state = new HasColumnEncryptedCapture();
				state.HasColumnEncrypted2 = value;
				SkipValidation = state.HasColumnEncrypted2;
				PostOperationActions.Add(new Action<BulkOperation>(state.ApplyHasColumnEncrypted));
			}
		}

		public bool UseTempDbForColumnEncrypted {
			get {
				return EnforceNotNull;
			}
			set {
				UseTempDbForColumnEncryptedCapture state = new UseTempDbForColumnEncryptedCapture();
				state.UseTempDbForColumnEncrypted2 = value;
				EnforceNotNull = state.UseTempDbForColumnEncrypted2;
				PostOperationActions.Add(new Action<BulkOperation>(state.ApplyUseTempDbForColumnEncrypted));
			}
		}

		public bool SynchronizeOnlyDelete {
			get {
				return UpdateStatistics;
			}
			set {
				SynchronizeOnlyDeleteCapture state = new SynchronizeOnlyDeleteCapture();
				state.SynchronizeOnlyDelete2 = value;
				UpdateStatistics = state.SynchronizeOnlyDelete2;
				PostOperationActions.Add(new Action<BulkOperation>(state.ApplySynchronizeOnlyDelete));
			}
		}
	}
}
