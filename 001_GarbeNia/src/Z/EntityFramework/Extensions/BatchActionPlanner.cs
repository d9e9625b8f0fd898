/*
 * Turns one bulk operation into an ordered list of BulkBatch steps for an executor to run. Execute
 * starts from the context's single data source, may split it into parallel groups, and then asks
 * the builder for the operation's action type to produce steps for each group. Each builder picks
 * a plan from the operation's options. It is a bulk copy, one Direct step per source, or a
 * temporary-table sequence: create, copy, optionally validate, apply from the table, then drop.
 * GenerateTemporaryTableName gives each source its own table name and writes the latest name back
 * to Operation.CurrentTemporaryTableName. Multi-step groups may be wrapped in Chunk or Group
 * steps.
 */
using System;
using System.Text.RegularExpressions;
using System.Threading;

namespace Z.EntityFramework.Extensions
{
	internal class BatchActionPlanner
	{
		#region Properties

		/// <summary>
		/// Placeholder that GenerateTemporaryTableName replaces with the lowercased action type. It
		/// is matched case-insensitively and only at its first occurrence.
		/// </summary>
		private const string ActionToken = "{DRALAVEL_action}";

		/// <summary>
		/// Shared by every planner instance in the process. It is only changed through
		/// Interlocked.Increment, so concurrent name generation still gets distinct sequence
		/// numbers.
		/// </summary>
		public static int SequenceCounter;

		/// <summary>
		/// Read as a positive condition. ShouldUseSqlBulkCopy needs it true to consider a bulk
		/// copy, and AnalyzeBulkOptimization treats it being false as a provider it cannot judge,
		/// except for MySqlConnector.
		/// </summary>
		internal bool DisableDirectCopy;

		/// <summary>
		/// ShouldRunInParallel needs this to be true before it splits the data source.
		/// </summary>
		internal bool DisableParallel;

		/// <summary>
		/// When false, every NeedsWorkingTableFor* check gets past its first test at once.
		/// </summary>
		internal bool SkipTemporaryTable;

		/// <summary>
		/// When true, the NeedsWorkingTableFor* checks return false and small data sets stop
		/// counting as small in the bulk copy checks.
		/// </summary>
		internal bool DisableOptimization;

		/// <summary>
		/// Every builder and check reads its options from here, and Execute expects it to be set
		/// before the call.
		/// </summary>
		internal GarbeNia.BulkOperation Operation;

		/// <summary>
		/// Sequence is used unless the caller picks another strategy. It only matters when the
		/// operation gives no TemporaryTableName and TemporaryTableUseSameName is false.
		/// </summary>
		internal GarbeNia.TemporaryTableNameGenerationType NameGenerationType = GarbeNia.TemporaryTableNameGenerationType.Sequence;

		#endregion
		#region Methods

		/// <summary>
		/// Each Is* helper compares Operation.ActionType with one value. Since the values differ,
		/// at most one of them is true for a given operation, which is what Execute's dispatch
		/// chain relies on.
		/// </summary>
		public bool IsDelete()
		{
			return this.Operation.ActionType == GarbeNia.BulkOperationActionType.Delete;
		}

		public bool IsDeleteFromQuery()
		{
			return this.Operation.ActionType == GarbeNia.BulkOperationActionType.DeleteFromQuery;
		}

		public bool IsInsert()
		{
			return this.Operation.ActionType == GarbeNia.BulkOperationActionType.Insert;
		}

		public bool IsMerge()
		{
			return this.Operation.ActionType == GarbeNia.BulkOperationActionType.Merge;
		}

		public bool IsSynchronize()
		{
			return this.Operation.ActionType == GarbeNia.BulkOperationActionType.Synchronize;
		}

		public bool IsUpdate()
		{
			return this.Operation.ActionType == GarbeNia.BulkOperationActionType.Update;
		}

		public bool IsUpdateFromQuery()
		{
			return this.Operation.ActionType == GarbeNia.BulkOperationActionType.UpdateFromQuery;
		}

		#region Execute()

		/// <summary>
		/// Returns the full step list. With one group the steps are flat. With several parallel
		/// groups there is one Group step per group, whose children are that group's steps. It
		/// throws when the action type has no builder.
		/// </summary>
		public System.Collections.Generic.List<BulkBatch> Execute()
		{
			// Starts as a single group holding the context's whole DataSource. ParallelizeBatches
			// may replace it with many groups of one ColumnSource each.
			var map = new System.Collections.Generic.List<System.Collections.Generic.List<ColumnSource>>()
				  {
					  new System.Collections.Generic.List<ColumnSource>()
					  {
						  this.Operation.Context.DataSource
					  }
				  };

			map = this.ParallelizeBatches(map);

			var result = new System.Collections.Generic.List<BulkBatch>();

			foreach (var s in map)
			{
				System.Collections.Generic.List<BulkBatch> actions = null;

				// Only the first matching branch runs. An action type outside these seven leaves
				// actions null.
				if (this.IsInsert())
					actions = this.BuildInsertActions(s);
				else if (this.IsUpdate())
					actions = this.BuildUpdateActions(s);
				else if (this.IsDelete())
					actions = this.BuildDeleteActions(s);
				else if (this.IsMerge())
					actions = this.BuildMergeActions(s);
				else if (this.IsSynchronize())
					actions = this.BuildSynchronizeActions(s);
				else if (this.IsDeleteFromQuery())
					actions = this.BuildDeleteFromQueryActions(s);
				else if (this.IsUpdateFromQuery())
					actions = this.BuildUpdateFromQueryActions(s);

				if (actions == null)
					throw new Exception("Actions could not been resolved.");

				// Wrapping only happens when BatchChunkCount is above 1, the action is not
				// Synchronize, and the group produced at least two steps. A single step is left
				// unwrapped.
				if (this.HasMultipleBatches() && actions.Count > 1)
				{
					// Fallback used when the product below overflows. The checked multiplication
					// throws, the empty catch swallows it, and the plain BatchSize is kept.
					var batchSize = Operation.Context.BatchSize;
					try
					{
						// Example: BatchSize 10,000 and BatchChunkCount 5 give a chunk size of
						// 50,000.
						batchSize = checked(Operation.Context.BatchSize * Operation.BatchChunkCount);
					}
					catch (Exception)
					{
					}

					// The Chunk step's Mappings is the context's full DataSource and not the
					// group's source.
					var chunk = new BulkBatch()
								{
									Options = ColumnKind.Chunk,
									ChildBatches = actions,
									Mappings = Operation.Context.DataSource,
									BatchSize = batchSize
								};
					// This replaces the group's steps with a single Chunk step that owns them as
					// children.
					actions = new System.Collections.Generic.List<BulkBatch>()
							 {
								 chunk
							 };
				}

				// With one group there is nothing to separate, so its steps go straight into the
				// result.
				if (map.Count == 1)
				{
					result.AddRange(actions);
				}
				else
				{
					// Each parallel group is kept apart under its own Group step, so the order of
					// steps inside a group is preserved.
					var chunk = new BulkBatch()
					{
						Options = ColumnKind.Group,
						ChildBatches = actions
					};
					result.Add(chunk);
				}
			}

			return result;
		}

		#endregion

		#region BuildDeleteFromQueryActions()

		/// <summary>
		/// Adds one Direct step per source, with no temporary table name. The same shape is used
		/// for UpdateFromQuery.
		/// </summary>
		public System.Collections.Generic.List<BulkBatch> BuildDeleteFromQueryActions(System.Collections.Generic.List<ColumnSource> sources)
		{
			System.Collections.Generic.List<BulkBatch> list = new System.Collections.Generic.List<BulkBatch>();

			foreach (var source in sources)
			{
				list.Add(new BulkBatch()
				{
					Options = ColumnKind.Direct,
					Operation = this.Operation,
					BatchSize = this.Operation.Context.BatchSize,
					Mappings = source
				});
			}

			return list;
		}

		#endregion

		#region NeedsWorkingTableForDelete()

		/// <summary>
		/// True selects the Direct plan in BuildDeleteActions and false selects the temporary-table
		/// sequence. The test matches the merge and update versions.
		/// </summary>
		public bool NeedsWorkingTableForDelete()
		{
			// True when temporary tables are not being skipped, or under Smart resolution the
			// source count is known, below DirectActionMaxCount and no duplicate-key validation is
			// asked for, or WorkingTable resolution is set. Example: DirectActionMaxCount 20 and
			// Count 5 meets the Smart case. A Count of -1 never does.
			var canUseNamedTable = this.SkipTemporaryTable == false
				|| (this.Operation.Resolution == GarbeNia.ResolutionType.Smart && this.Operation.Context.DataSource.Count != -1 && this.Operation.Context.DataSource.Count < this.Operation.DirectActionMaxCount && this.Operation.ValidateNoDuplicateKey == false)
				|| this.Operation.Resolution == GarbeNia.ResolutionType.WorkingTable;

			// Even when the first test passes, DisableOptimization or encrypted columns combined
			// with an encrypted key force the temporary-table plan.
			return canUseNamedTable && this.DisableOptimization == false && (this.Operation.HasColumnEncrypted == false || this.Operation.Context.UsesEncryptedKey == false);
		}

		#endregion

		#region BuildDeleteActions()

		/// <summary>
		/// Delete has no bulk copy option, so it chooses only between the two plans below.
		/// </summary>
		public System.Collections.Generic.List<BulkBatch> BuildDeleteActions(System.Collections.Generic.List<ColumnSource> sources)
		{
			if (this.NeedsWorkingTableForDelete() == false)
				return this.BuildDeleteTemporaryTableActions(sources);

			return this.BuildDeleteNamedActions(sources);
		}

		#region BuildDeleteNamedActions()

		/// <summary>
		/// Each source gets a freshly generated name, and that call also overwrites
		/// Operation.CurrentTemporaryTableName. After the loop it holds the last source's name.
		/// </summary>
		public System.Collections.Generic.List<BulkBatch> BuildDeleteNamedActions(System.Collections.Generic.List<ColumnSource> sources)
		{
			System.Collections.Generic.List<BulkBatch> list = new System.Collections.Generic.List<BulkBatch>();

			foreach (var source in sources)
			{
				var tableName = this.GenerateTemporaryTableName(this.Operation);

				list.Add(new BulkBatch()
				{
					Options = ColumnKind.Direct,
					Operation = this.Operation,
					BatchSize = this.Operation.Context.BatchSize,
					Mappings = source,
					TableName = tableName
				});
			}

			return list;
		}

		#endregion

		#region BuildDeleteTemporaryTableActions()

		/// <summary>
		/// For each source the list holds, in this order: an optional create, the copy into the
		/// table, an optional duplicate-key check, the apply step from the table, and an optional
		/// drop. All of them use that source's generated name.
		/// </summary>
		public System.Collections.Generic.List<BulkBatch> BuildDeleteTemporaryTableActions(System.Collections.Generic.List<ColumnSource> sources)
		{
			var list = new System.Collections.Generic.List<BulkBatch>();

			foreach (var source in sources)
			{
				var tableName = this.GenerateTemporaryTableName(this.Operation);

				// A create step is added when TemporaryTableCreate is set or no TemporaryTableName
				// was supplied. A named table with TemporaryTableCreate false is filled as it is,
				// without being created here.
				if (this.Operation.TemporaryTableCreate || string.IsNullOrWhiteSpace(this.Operation.TemporaryTableName))
				{
					list.Add(new BulkBatch()
					{
						Options = ColumnKind.CreateTemporaryTable,
						Operation = this.Operation,
						TableName = tableName
					});
				}

				// Only the copy step and the apply step carry the source's mappings. The create,
				// validate and drop steps need just the table name.
				list.Add(new BulkBatch()
				{
					Options = ColumnKind.CopyToTemporaryTable,
					Operation = this.Operation,
					TableName = tableName,
					Mappings = source
				});

				// The check sits between the copy and the apply step, so it sees the copied rows
				// before anything reaches the destination.
				if (this.Operation.ValidateNoDuplicateKey)
				{
					list.Add(new BulkBatch()
					{
						Options = ColumnKind.ValidateDuplicateKey,
						Operation = this.Operation,
						TableName = tableName
					});
				}

				// This is the only step in the sequence that carries a BatchSize.
				list.Add(new BulkBatch()
				{
					Options = ColumnKind.FromTemporaryTable,
					Operation = this.Operation,
					TableName = tableName,
					BatchSize = this.Operation.Context.BatchSize,
					Mappings = source
				});

				// When TemporaryTablePersist is set, the table is left in place after the apply
				// step.
				if (this.Operation.TemporaryTablePersist == false)
				{
					list.Add(new BulkBatch()
					{
						Options = ColumnKind.DropTemporaryTable,
						Operation = this.Operation,
						TableName = tableName
					});
				}
			}

			return list;
		}

		#endregion

		#endregion

		#region ShouldUseSqlBulkCopy()

		/// <summary>
		/// Decides whether an insert can use a plain bulk copy step. When OptimizedAnalysis is
		/// present, it also records whether the insert counts as optimized, running the detailed
		/// analysis only when the answer is no.
		/// </summary>
		public bool ShouldUseSqlBulkCopy()
		{
			// With InsertKeepIdentity the column list that includes identity is counted. At least
			// one column is required.
			var hasColumns = (this.Operation.InsertKeepIdentity ? Operation.Context.InsertColumnsWithIdentity : Operation.Context.InsertColumns).Count > 0;

			// Base requirement: DisableDirectCopy true, DisableSqlBulkCopyDirect false, a
			// non-empty column list, and SkipInsertForInternalFeatures false.
			var canBulkCopy = this.DisableDirectCopy && this.Operation.DisableSqlBulkCopyDirect == false && hasColumns && Operation.InternalOptions.SkipInsertForInternalFeatures == false;
			// Covers the four SQL Server provider types, and only when check constraints on insert
			// are disabled. In that case the base requirement alone decides.
			var isCheckConstraintDisabled = this.Operation.IsCheckConstraintOnInsertDisabled && (
				this.Operation.Provider == GarbeNia.ProviderType.SqlServer || 
				this.Operation.Provider == GarbeNia.ProviderType.GlimpseSqlServer || 
				this.Operation.Provider == GarbeNia.ProviderType.HibernatingRhinosAppenderSqlServer || 
				this.Operation.Provider == GarbeNia.ProviderType.MiniProfilerSqlServer
				);
			// An error threshold counts only when errors are not being ignored.
			var hasErrorThreshold = this.Operation.IgnoreErrors == false && this.Operation.ErrorThreshold.HasValue;

			// Every listed feature must be off. It also requires Smart resolution and that the set
			// is not small, meaning a known Count below DirectActionMaxCount with optimization
			// enabled. Example: Count 5 with DirectActionMaxCount 20 makes this false. Count -1
			// passes that part.
			var isSimpleInsert = this.Operation.Resolution == GarbeNia.ResolutionType.Smart && !(this.Operation.Context.DataSource.Count != -1 && this.Operation.Context.DataSource.Count < this.Operation.DirectActionMaxCount && this.DisableOptimization == false) && this.Operation.Context.OutputColumns.Count == 0 && this.Operation.IsMergeStatementRequired == false && this.Operation.InsertIfNotExists == false && this.Operation.AllowDuplicateKeys == false && this.Operation.UsePostgreSqlInsertOverridingSystemValue == false && this.Operation.UsePostgreSqlInsertOverridingUserValue == false && this.Operation.Context.HasDefaultValueResolution == false && this.Operation.RetryCount == 0 && string.IsNullOrEmpty(this.Operation.InsertPrimaryKeyAndFormula) && string.IsNullOrEmpty(this.Operation.InsertStagingTableFilterFormula) && string.IsNullOrEmpty(this.Operation.InsertNotMatchedAndFormula) && this.Operation.ValidateNoDuplicateKey == false && this.Operation.UsesQueryFilter == false && this.Operation.Context.InformationSchemaTable.IsSynonym == false;

			var result = canBulkCopy;
			// Outside the check-constraint case, an error threshold or a simple insert is also
			// needed, together with ErrorMode ThrowException and no SkipOptimizationCheck.
			if (result && !isCheckConstraintDisabled)
				result = (hasErrorThreshold || isSimpleInsert) && Operation.ErrorMode == GarbeNia.ErrorModeType.ThrowException && !Operation.SkipOptimizationCheck;

			// A negative answer runs the detailed analysis, which sets the optimized result
			// itself. A positive answer is recorded directly.
			if (Operation.OptimizedAnalysis != null && result == false)
				this.AnalyzeBulkOptimization(isCheckConstraintDisabled, hasColumns);
			else if (Operation.OptimizedAnalysis != null)
				Operation.OptimizedAnalysis.SetOptimizedResult(result);

			return result;
		}

		/// <summary>
		/// Explains a negative bulk copy decision through tips and sets the optimized result. The
		/// result is false only when at least one check below counts as a penalty.
		/// </summary>
		internal void AnalyzeBulkOptimization(bool isCheckConstraintDisabled, bool hasColumns)
		{
			// Stays null, so every tip is added without an entity type.
			var entityType = default(Type);

			var analysis = Operation.OptimizedAnalysis;

			var hasErrorThreshold = this.Operation.IgnoreErrors == false && this.Operation.ErrorThreshold.HasValue;
			// True only for MySqlConnector while DisableDirectCopy is false.
			var needsMySqlBulkCopy = this.Operation.Provider == GarbeNia.ProviderType.MySqlConnector && this.DisableDirectCopy == false;

			// When DisableDirectCopy is false on any provider except MySqlConnector, the analysis
			// stops here with a tip about supported providers and reports the insert as optimized.
			if (this.DisableDirectCopy == false && needsMySqlBulkCopy == false)
			{
				analysis.AddTip(entityType, $"Only SQL Server, PostgreSQL, and MySqlConnector is currently supported for determining if your bulk insert is optimized. We are actively working on extending this capability to other providers.", false);
				Operation.OptimizedAnalysis.SetOptimizedResult(true);
				return;
			}

			// No columns, a skipped optimization check, or a small known set without an error
			// threshold all report optimized without adding tips, because another plan handles
			// those cases.
			if (hasColumns == false || Operation.SkipOptimizationCheck || (hasErrorThreshold == false && Operation.Context.DataSource.Count != -1 && Operation.Context.DataSource.Count < Operation.DirectActionMaxCount && this.DisableOptimization == false))
			{
				Operation.OptimizedAnalysis.SetOptimizedResult(true);
				return;
			}

			// Collects whether any check found a cost. Several checks can add tips, and the final
			// result depends only on this flag.
			var hasPenalty = false;

			if (needsMySqlBulkCopy)
			{
				hasPenalty = true;
				analysis.AddTip(entityType, $"To be optimized, you must allow MySqlBulkCopy. You need to add 'AllowLoadLocalInfile=true;' to your connection string and enable 'local_infile=ON' on your MySQL my.ini file and restart the server (The server is sometimes already enabled without this line by default).", false);
			}

			if (Operation.DisableSqlBulkCopyDirect)
			{
				hasPenalty = true;
				analysis.AddTip(entityType, $"The option `DisableSqlBulkCopyDirect = true` makes it impossible to perform bulk copy operations.", false);
			}

			if (Operation.InternalOptions.SkipInsertForInternalFeatures)
			{
				hasPenalty = true;
				analysis.AddTip(entityType, $"The option `InternalOptions.SkipInsertForInternalFeatures = true` forces the use of a less efficient strategy, resulting in a considerable performance penalty.", false);
			}

			if (!isCheckConstraintDisabled)
			{
				if (!hasErrorThreshold)
				{
					if (Operation.Context.OutputColumns.Count != 0)
					{
						// With BulkCopyLevel above 1 the output-columns case adds a tip but no
						// penalty. Without provider info, or at a lower level, it is a penalty.
						if (Operation.ProviderInfo != null && Operation.ProviderInfo.Features.BulkCopyLevel > 1)
						{
							analysis.AddTip(entityType, $"To enable MySqlBulkCopy and optimize performance, add AllowLoadLocalInfile=true; to your connection string. On the server side, enable local_infile=ON in your MySQL my.ini file and restart the server (this option may already be enabled by default).", false);
						}
						else
						{
							analysis.AddTip(entityType, $"One or more columns are outputting, forces the use of a less efficient strategy, resulting in a considerable performance penalty.", false);
							hasPenalty = true;
						}
					}

					if (Operation.Resolution != GarbeNia.ResolutionType.Smart)
					{
						hasPenalty = true;
						analysis.AddTip(entityType, $"The option `Resolution != ResolutionType.Smart` forces the use of a less efficient strategy, resulting in a considerable performance penalty.", false);
					}

					if (this.Operation.InsertIfNotExists)
					{
						hasPenalty = true;
						analysis.AddTip(entityType, $"The option `InsertIfNotExists = true` forces the use of a less efficient strategy, resulting in a considerable performance penalty.", false);
					}

					if (this.Operation.UsesQueryFilter)
					{
						hasPenalty = true;
						analysis.AddTip(entityType, $"The option that use 'Query Filter' feature forces the use of a less efficient strategy, resulting in a considerable performance penalty.", false);
					}

					if (this.Operation.AllowDuplicateKeys)
					{
						hasPenalty = true;
						analysis.AddTip(entityType, $"The option `AllowDuplicateKeys = true` forces the use of a less efficient strategy, resulting in a considerable performance penalty.", false);
					}

					if (this.Operation.UsePostgreSqlInsertOverridingSystemValue)
					{
						hasPenalty = true;
						analysis.AddTip(entityType, $"The option `UsePostgreSqlInsertOverridingSystemValue = true` forces the use of a less efficient strategy, resulting in a considerable performance penalty.", false);
					}

					if (this.Operation.UsePostgreSqlInsertOverridingUserValue)
					{
						hasPenalty = true;
						analysis.AddTip(entityType, $"The option `UsePostgreSqlInsertOverridingUserValue = true` forces the use of a less efficient strategy, resulting in a considerable performance penalty.", false);
					}

					if (this.Operation.Context.HasDefaultValueResolution)
					{
						hasPenalty = true;
						analysis.AddTip(entityType, $"The option `DefaultValueResolution` forces the use of a less efficient strategy, resulting in a considerable performance penalty.", false);
					}

					if (this.Operation.RetryCount != 0)
					{
						hasPenalty = true;
						analysis.AddTip(entityType, $"The option `RetryCount != 0` forces the use of a less efficient strategy, resulting in a considerable performance penalty.", false);
					}

					// Audit and rows-affected options only count when a merge statement is
					// required.
					if (this.Operation.IsMergeStatementRequired)
					{
						if (this.Operation.UseAudit)
						{
							hasPenalty = true;
							analysis.AddTip(entityType, $"The option `UseAudit = true` forces the use of a less efficient strategy, resulting in a considerable performance penalty.", false);
						}

						if (this.Operation.UseRowsAffected)
						{
							hasPenalty = true;
							analysis.AddTip(entityType, $"The option `UseRowsAffected = true` forces the use of a less efficient strategy, resulting in a considerable performance penalty.", false);
						}

						if (this.Operation.ForceRowsAffectedValidation)
						{
							hasPenalty = true;
							analysis.AddTip(entityType, $"The option `ForceRowsAffectedValidation = true` forces the use of a less efficient strategy, resulting in a considerable performance penalty.", false);
						}
					}

					if (!string.IsNullOrEmpty(this.Operation.InsertPrimaryKeyAndFormula))
					{
						hasPenalty = true;
						analysis.AddTip(entityType, $"The option `InsertPrimaryKeyAndFormula != \"\"` forces the use of a less efficient strategy, resulting in a considerable performance penalty.", false);
					}

					if (!string.IsNullOrEmpty(this.Operation.InsertStagingTableFilterFormula))
					{
						hasPenalty = true;
						analysis.AddTip(entityType, $"The option `InsertStagingTableFilterFormula != \"\"` forces the use of a less efficient strategy, resulting in a considerable performance penalty.", false);
					}

					if (!string.IsNullOrEmpty(this.Operation.InsertNotMatchedAndFormula))
					{
						hasPenalty = true;
						analysis.AddTip(entityType, $"The option `InsertNotMatchedAndFormula != \"\"` forces the use of a less efficient strategy, resulting in a considerable performance penalty.", false);
					}

					if (this.Operation.ValidateNoDuplicateKey)
					{
						hasPenalty = true;
						analysis.AddTip(entityType, $"The option `ValidateNoDuplicateKey = true` forces the use of a less efficient strategy, resulting in a considerable performance penalty.", false);
					}

					if (this.Operation.Context.InformationSchemaTable.IsSynonym)
					{
						hasPenalty = true;
						analysis.AddTip(entityType, $"Using a synonym as the destination table forces the use of a less efficient strategy, resulting in a considerable performance penalty.", false);
					}
				}

				// This check sits outside the error-threshold block, so any ErrorMode other than
				// ThrowException is a penalty, unless check constraints are disabled on a SQL
				// Server provider.
				if (GarbeNia.ErrorModeType.ThrowException != this.Operation.ErrorMode)
				{
					hasPenalty = true;
					analysis.AddTip(entityType, $"The option `BulkOperation.ErrorMode != ErrorModeType.ThrowException` forces the use of a less efficient strategy, resulting in a considerable performance penalty.", false);
				}
			}

			// The optimized result is always set on this path, so a caller reading
			// OptimizedAnalysis gets a value for every negative decision.
			if (hasPenalty)
				Operation.OptimizedAnalysis.SetOptimizedResult(false);
			else
				Operation.OptimizedAnalysis.SetOptimizedResult(true);
		}

		#endregion
		#region Insert
		#region NeedsWorkingTableForInsert()

		/// <summary>
		/// Same test as the delete version, with one extra condition: SkipInsertForInternalFeatures
		/// must be false, so the internal-features path always goes to the temporary-table plan.
		/// </summary>
		public bool NeedsWorkingTableForInsert()
		{
			var canUseNamedTable = this.SkipTemporaryTable == false
				|| (this.Operation.Resolution == GarbeNia.ResolutionType.Smart && this.Operation.Context.DataSource.Count != -1 && this.Operation.Context.DataSource.Count < this.Operation.DirectActionMaxCount && this.Operation.ValidateNoDuplicateKey == false)
				|| this.Operation.Resolution == GarbeNia.ResolutionType.WorkingTable;

			return canUseNamedTable && Operation.InternalOptions.SkipInsertForInternalFeatures == false && this.DisableOptimization == false && (this.Operation.HasColumnEncrypted == false || this.Operation.Context.UsesEncryptedKey == false);
		}

		#endregion

		#region BuildInsertActions()

		/// <summary>
		/// Tries the three plans in a fixed order. Bulk copy wins whenever ShouldUseSqlBulkCopy
		/// allows it, then the Direct plan, and otherwise the temporary-table sequence.
		/// </summary>
		public System.Collections.Generic.List<BulkBatch> BuildInsertActions(System.Collections.Generic.List<ColumnSource> sources)
		{
			// Must run first, because it also fills OptimizedAnalysis when that is present.
			var useBulkCopy = this.ShouldUseSqlBulkCopy();

			if (useBulkCopy)
				return this.BuildInsertDirectActions(sources);

			if (this.NeedsWorkingTableForInsert())
				return this.BuildInsertNamedActions(sources);

			return this.BuildInsertTemporaryTableActions(sources);
		}

		#region BuildInsertDirectActions()

		/// <summary>
		/// Adds one BulkCopy step per source, with no temporary table.
		/// </summary>
		public System.Collections.Generic.List<BulkBatch> BuildInsertDirectActions(System.Collections.Generic.List<ColumnSource> sources)
		{
			System.Collections.Generic.List<BulkBatch> list = new System.Collections.Generic.List<BulkBatch>();

			foreach (var source in sources)
			{
				list.Add(new BulkBatch()
						 {
							 Options = ColumnKind.BulkCopy,
							 Operation = this.Operation,
							 BatchSize = this.Operation.Context.BatchSize,
							 Mappings = source
						 });
			}

			return list;
		}

		#endregion

		#region BuildInsertNamedActions()

		/// <summary>
		/// Each source gets its own generated name on its Direct step, and
		/// CurrentTemporaryTableName ends with the last one.
		/// </summary>
		public System.Collections.Generic.List<BulkBatch> BuildInsertNamedActions(System.Collections.Generic.List<ColumnSource> sources)
		{
			System.Collections.Generic.List<BulkBatch> list = new System.Collections.Generic.List<BulkBatch>();

			foreach (var source in sources)
			{
				var tableName = this.GenerateTemporaryTableName(this.Operation);

				list.Add(new BulkBatch()
				{
					Options = ColumnKind.Direct,
					Operation = this.Operation,
					BatchSize = this.Operation.Context.BatchSize,
					Mappings = source,
					TableName = tableName
				});
			}

			return list;
		}

		#endregion

		#region BuildInsertTemporaryTableActions()

		/// <summary>
		/// Same sequence as the other temporary-table builders. With SkipInsertForInternalFeatures
		/// it stops after the copy step, so the table is created and filled but not validated,
		/// applied or dropped.
		/// </summary>
		public System.Collections.Generic.List<BulkBatch> BuildInsertTemporaryTableActions(System.Collections.Generic.List<ColumnSource> sources)
		{
			var list = new System.Collections.Generic.List<BulkBatch>();

			foreach (var source in sources)
			{
				var tableName = this.GenerateTemporaryTableName(this.Operation);

				if (this.Operation.TemporaryTableCreate || string.IsNullOrWhiteSpace(this.Operation.TemporaryTableName))
				{
					// Makes ToCopyTableName hold one shared table name. The first call writes its
					// generated name into the empty buffer, and later calls reuse what is there
					// instead of their own name. This only happens when a create step is being
					// added.
					if (Operation.InternalOptions.SkipInsertForInternalFeatures && Operation.InternalOptions.ToCopyTableName != null)
					{
						// An empty buffer means no name has been shared yet.
						var str = Operation.InternalOptions.ToCopyTableName.ToString();
						if (string.IsNullOrEmpty(str))
							Operation.InternalOptions.ToCopyTableName.Append(tableName);
						else
							tableName = str;
					}

					list.Add(new BulkBatch()
					{
						Options = ColumnKind.CreateTemporaryTable,
						Operation = this.Operation,
						TableName = tableName
					});
				}

				list.Add(new BulkBatch()
				{
					Options = ColumnKind.CopyToTemporaryTable,
					Operation = this.Operation,
					TableName = tableName,
					Mappings = source
				});

				// The steps below run only for a normal insert. For internal features the filled
				// table is the result.
				if (Operation.InternalOptions.SkipInsertForInternalFeatures == false)
				{
					if (this.Operation.ValidateNoDuplicateKey)
					{
						list.Add(new BulkBatch()
						{
							Options = ColumnKind.ValidateDuplicateKey,
							Operation = this.Operation,
							TableName = tableName
						});
					}

					list.Add(new BulkBatch()
					{
						Options = ColumnKind.FromTemporaryTable,
						Operation = this.Operation,
						TableName = tableName,
						BatchSize = this.Operation.Context.BatchSize,
						Mappings = source
					});

					if (this.Operation.TemporaryTablePersist == false)
					{
						list.Add(new BulkBatch()
						{
							Options = ColumnKind.DropTemporaryTable,
							Operation = this.Operation,
							TableName = tableName
						});
					}
				}
			}

			return list;
		}

		#endregion

		#endregion
		#endregion
		#region NeedsWorkingTableForMerge()

		/// <summary>
		/// Same test as NeedsWorkingTableForDelete. True selects the Direct merge plan, false the
		/// temporary-table sequence.
		/// </summary>
		public bool NeedsWorkingTableForMerge()
		{
			var canUseNamedTable = this.SkipTemporaryTable == false
				|| (this.Operation.Resolution == GarbeNia.ResolutionType.Smart && this.Operation.Context.DataSource.Count != -1 && this.Operation.Context.DataSource.Count < this.Operation.DirectActionMaxCount && this.Operation.ValidateNoDuplicateKey == false)
				|| this.Operation.Resolution == GarbeNia.ResolutionType.WorkingTable;

			return canUseNamedTable && this.DisableOptimization == false && (this.Operation.HasColumnEncrypted == false || this.Operation.Context.UsesEncryptedKey == false);
		}

		#endregion

		#region BuildMergeActions()

		/// <summary>
		/// Merge has no bulk copy option, so it chooses only between the Direct and temporary-table
		/// plans.
		/// </summary>
		public System.Collections.Generic.List<BulkBatch> BuildMergeActions(System.Collections.Generic.List<ColumnSource> sources)
		{
			if (this.NeedsWorkingTableForMerge() == false)
				return this.BuildMergeTemporaryTableActions(sources);

			return this.BuildMergeNamedActions(sources);
		}

		#region BuildMergeNamedActions()

		/// <summary>
		/// Adds one Direct step per source, each with its own generated table name.
		/// </summary>
		public System.Collections.Generic.List<BulkBatch> BuildMergeNamedActions(System.Collections.Generic.List<ColumnSource> sources)
		{
			System.Collections.Generic.List<BulkBatch> list = new System.Collections.Generic.List<BulkBatch>();

			foreach (var source in sources)
			{
				var tableName = this.GenerateTemporaryTableName(this.Operation);

				list.Add(new BulkBatch()
				{
					Options = ColumnKind.Direct,
					Operation = this.Operation,
					BatchSize = this.Operation.Context.BatchSize,
					Mappings = source,
					TableName = tableName
				});
			}

			return list;
		}

		#endregion

		#region BuildMergeTemporaryTableActions()

		/// <summary>
		/// Builds the same create, copy, optional validate, apply and optional drop sequence for
		/// each source as the delete and update builders.
		/// </summary>
		public System.Collections.Generic.List<BulkBatch> BuildMergeTemporaryTableActions(System.Collections.Generic.List<ColumnSource> sources)
		{
			var list = new System.Collections.Generic.List<BulkBatch>();

			foreach (var source in sources)
			{
				var tableName = this.GenerateTemporaryTableName(this.Operation);

				if (this.Operation.TemporaryTableCreate || string.IsNullOrWhiteSpace(this.Operation.TemporaryTableName))
				{
					list.Add(new BulkBatch()
					{
						Options = ColumnKind.CreateTemporaryTable,
						Operation = this.Operation,
						TableName = tableName
					});
				}

				list.Add(new BulkBatch()
				{
					Options = ColumnKind.CopyToTemporaryTable,
					Operation = this.Operation,
					TableName = tableName,
					Mappings = source
				});

				if (this.Operation.ValidateNoDuplicateKey)
				{
					list.Add(new BulkBatch()
					{
						Options = ColumnKind.ValidateDuplicateKey,
						Operation = this.Operation,
						TableName = tableName
					});
				}

				list.Add(new BulkBatch()
				{
					Options = ColumnKind.FromTemporaryTable,
					Operation = this.Operation,
					TableName = tableName,
					BatchSize = this.Operation.Context.BatchSize,
					Mappings = source
				});

				if (this.Operation.TemporaryTablePersist == false)
				{
					list.Add(new BulkBatch()
					{
						Options = ColumnKind.DropTemporaryTable,
						Operation = this.Operation,
						TableName = tableName
					});
				}
			}

			return list;
		}

		#endregion

		#endregion

		#region ShouldRunInParallel()

		/// <summary>
		/// True only when DisableParallel and SkipValidation are both true, the record and batch
		/// minimums are met, and the action is not Synchronize.
		/// </summary>
		public bool ShouldRunInParallel()
		{
			// The batch count is Count divided by BatchSize, rounded up. Example: Count 25,000 and
			// BatchSize 10,000 give (25,000 + 9,999) / 10,000 = 3 batches, which must exceed
			// ParallelMinBatchCount when ParallelBatchByTask is non-zero.
			return this.DisableParallel && this.Operation.SkipValidation && (this.Operation.ParallelMinRecord == 0 || this.Operation.Context.DataSource.Count > this.Operation.ParallelMinRecord) && (this.Operation.ParallelBatchByTask == 0 || (this.Operation.Context.DataSource.Count + this.Operation.Context.BatchSize - 1) / this.Operation.Context.BatchSize > this.Operation.ParallelMinBatchCount) && !(this.Operation.ActionType == GarbeNia.BulkOperationActionType.Synchronize);
		}

		/// <summary>
		/// Returns the input unchanged when parallel splitting does not apply. Execute's
		/// single-group layout therefore stays the default.
		/// </summary>
		public System.Collections.Generic.List<System.Collections.Generic.List<ColumnSource>> ParallelizeBatches(System.Collections.Generic.List<System.Collections.Generic.List<ColumnSource>> sources)
		{
			if (this.ShouldRunInParallel())
				sources = this.SplitBatchesByLimit(sources);

			return sources;
		}

		#endregion

		#region SplitBatchesByLimit()

		/// <summary>
		/// Flattens every group into groups of exactly one ColumnSource. Sources larger than the
		/// limit are cut into pieces, and each piece becomes its own group.
		/// </summary>
		public System.Collections.Generic.List<System.Collections.Generic.List<ColumnSource>> SplitBatchesByLimit(System.Collections.Generic.List<System.Collections.Generic.List<ColumnSource>> sources)
		{
			var list = new System.Collections.Generic.List<System.Collections.Generic.List<ColumnSource>>();
			var limit = Operation.Context.BatchSize;
			try
			{
				// Example: BatchSize 10,000 and ParallelBatchFactor 4 give a limit of 40,000. If
				// the product overflows, the limit stays at BatchSize.
				limit = checked(Operation.Context.BatchSize * Operation.ParallelBatchFactor);
			}
			catch (Exception)
			{
			}

			foreach (var sourceList in sources)
			{
				foreach (var item in sourceList)
				{
					// A source of exactly the limit, or with Count -1, is kept whole.
					if (item.Count > limit)
					{
						// The loop relies on TakeBatch moving item.CurrentIndex forward. It ends
						// once the index reaches Count - 1.
						while (item.CurrentIndex < item.Count - 1)
						{
							list.Add(new System.Collections.Generic.List<ColumnSource>()
									 {
										 item.TakeBatch(limit)
									 });
						}
					}
					else
					{
						list.Add(new System.Collections.Generic.List<ColumnSource>()
								 {
									 item
								 });
					}
				}
			}

			return list;
		}

		#endregion

		#region BuildSynchronizeActions()

		/// <summary>
		/// Uses a Direct step per source for the SQLite and MySql provider types, and the full
		/// temporary-table sequence for every other provider. Every source gets a generated name
		/// either way.
		/// </summary>
		public System.Collections.Generic.List<BulkBatch> BuildSynchronizeActions(System.Collections.Generic.List<ColumnSource> sources)
		{
			string tableName = null;
			System.Collections.Generic.List<BulkBatch> list = new System.Collections.Generic.List<BulkBatch>();

			foreach (var source in sources)
			{
				tableName = this.GenerateTemporaryTableName(this.Operation);

				switch (this.Operation.Provider)
				{
					case GarbeNia.ProviderType.SQLite:
					case GarbeNia.ProviderType.SQLiteDevArt:
					case GarbeNia.ProviderType.SQLiteMicrosoft:
					case GarbeNia.ProviderType.MySql:
					case GarbeNia.ProviderType.MySqlConnector:
					case GarbeNia.ProviderType.MySqlDevArt:
						list.Add(new BulkBatch()
						{
							Options = ColumnKind.Direct,
							Operation = this.Operation,
							BatchSize = this.Operation.Context.BatchSize,
							Mappings = source,
							TableName = tableName
						});
						break;
					// Every provider not listed above, SQL Server included, goes through the same
					// create, copy, validate, apply and drop sequence as the other builders.
					default:
						if (this.Operation.TemporaryTableCreate || string.IsNullOrWhiteSpace(this.Operation.TemporaryTableName))
						{
							list.Add(new BulkBatch()
							{
								Options = ColumnKind.CreateTemporaryTable,
								Operation = this.Operation,
								TableName = tableName
							});
						}

						list.Add(new BulkBatch()
						{
							Options = ColumnKind.CopyToTemporaryTable,
							Operation = this.Operation,
							TableName = tableName,
							Mappings = source
						});

						if (this.Operation.ValidateNoDuplicateKey)
						{
							list.Add(new BulkBatch()
							{
								Options = ColumnKind.ValidateDuplicateKey,
								Operation = this.Operation,
								TableName = tableName
							});
						}

						list.Add(new BulkBatch()
						{
							Options = ColumnKind.FromTemporaryTable,
							Operation = this.Operation,
							TableName = tableName,
							BatchSize = this.Operation.Context.BatchSize,
							Mappings = source
						});

						if (this.Operation.TemporaryTablePersist == false)
						{
							list.Add(new BulkBatch()
							{
								Options = ColumnKind.DropTemporaryTable,
								Operation = this.Operation,
								TableName = tableName
							});
						}
						break;
				}
			}

			return list;
		}

		#endregion

		#region HasMultipleBatches()

		/// <summary>
		/// Synchronize is excluded, so its steps are never wrapped in a Chunk by Execute.
		/// </summary>
		public bool HasMultipleBatches()
		{
			return Operation.BatchChunkCount > 1 && Operation.ActionType != GarbeNia.BulkOperationActionType.Synchronize;
		}

		#region SplitBatchesWhenMultiple()

		/// <summary>
		/// Cuts sources to the chunk size only when HasMultipleBatches holds, and otherwise returns
		/// the input as it is.
		/// </summary>
		public System.Collections.Generic.List<System.Collections.Generic.List<ColumnSource>> SplitBatchesWhenMultiple(System.Collections.Generic.List<System.Collections.Generic.List<ColumnSource>> sources)
		{
			if (this.HasMultipleBatches() == true)
				sources = this.SplitBatchesByBatchSize(sources);

			return sources;
		}

		#endregion

		#endregion

		#region GenerateTemporaryTableName()

		/// <summary>
		/// Picks a table name in order of precedence: an explicit TemporaryTableName, a name built
		/// from the destination table, or one made by NameGenerationType. It then adds the schema,
		/// fills in the action token and stores the result on the operation.
		/// </summary>
		public string GenerateTemporaryTableName(GarbeNia.BulkOperation operation)
		{
			string s = "";
			// An explicit name is used as given, and only the schema prefix and token replacement
			// below can change it.
			if (!string.IsNullOrEmpty(operation.TemporaryTableName))
			{
				s = operation.TemporaryTableName;
			}
			else if (operation.TemporaryTableUseSameName)
			{
				// Every character outside ASCII letters and digits becomes an underscore, so
				// "dbo.Order Lines" becomes "dbo_Order_Lines".
				Regex r = new Regex("[^a-zA-Z0-9]");
				var safeName = r.Replace(operation.DestinationTableName, "_");
				// The action token is left in the name here and replaced further down with the
				// lowercased action, for example "#DRALAVEL_merge_dbo_Order_Lines".
				s = "#DRALAVEL_{DRALAVEL_action}_" + safeName;
			}
			else
			{
				// If NameGenerationType matches none of these cases, the name stays empty and only
				// the schema prefix can be added.
				switch (this.NameGenerationType)
				{
					case GarbeNia.TemporaryTableNameGenerationType.Guid:
						{
							// The hyphens of the default GUID format become underscores. This
							// variant has no leading '#', unlike HashGuid.
							s = "QuaroRix_" + Guid.NewGuid().ToString().Replace("-", "_");
							break;
						}
					case GarbeNia.TemporaryTableNameGenerationType.HashGuid:
						{
							// Same as Guid, but with a leading '#'.
							s = "#QuaroRix_" + Guid.NewGuid().ToString().Replace("-", "_");
							break;
						}
					case GarbeNia.TemporaryTableNameGenerationType.Sequence:
						{
							// A new Random is created on each call. The counter part is what keeps
							// names distinct within the process, and the random part varies them
							// across processes.
							var random = new Random();
							var array = new object[]
										{
											"QUARORIX_",
											Interlocked.Increment(ref SequenceCounter),
											"_",
											random.Next(0, int.MaxValue)
										};
							s = string.Concat(array);

							// The name is capped at 30 characters. For example, "QUARORIX_12_"
							// plus a 10-digit random value is 22 characters and is kept whole.
							// Only longer values are cut.
							s = s.Substring(0, Math.Min(s.Length, 30));
							break;
						}
				}
			}

			// The schema name is prefixed with a dot, for example "tmp.QUARORIX_12_345", and this
			// happens before token replacement.
			s = string.IsNullOrEmpty(this.Operation.TemporaryTableSchemaName) ? s : this.Operation.TemporaryTableSchemaName + "." + s;

			// The search runs on every name, so an explicit TemporaryTableName containing the
			// token is also filled in.
			var index = s.IndexOf(ActionToken, StringComparison.OrdinalIgnoreCase);
			if (index != -1)
			{
				var prefix = s.Substring(0, index);
				var suffix = s.Substring(index + ActionToken.Length);
				// Example: ActionType Merge gives "merge", which produces
				// "#DRALAVEL_merge_dbo_Order_Lines".
				s = prefix + operation.ActionType.ToString().ToLowerInvariant() + suffix;
			}

			// The schema and the token-replaced name are taken from this.Operation, while the
			// other parts come from the parameter. Every caller here passes this.Operation.
			Operation.CurrentTemporaryTableName = s;

			return s;
		}

		#endregion

		#region SplitBatchesByBatchSize()

		/// <summary>
		/// Keeps one output group per input group, in the same order, and cuts each oversized
		/// source into pieces of at most the chunk size.
		/// </summary>
		public System.Collections.Generic.List<System.Collections.Generic.List<ColumnSource>> SplitBatchesByBatchSize(System.Collections.Generic.List<System.Collections.Generic.List<ColumnSource>> sources)
		{
			var list = new System.Collections.Generic.List<System.Collections.Generic.List<ColumnSource>>();
			// Used only when BatchSize times BatchChunkCount overflows. Unlike
			// SplitBatchesByLimit, the fallback here is this fixed value and not BatchSize.
			int limit = 1000000;
			try
			{
				limit = checked(Operation.Context.BatchSize * Operation.BatchChunkCount);
			}
			catch (Exception)
			{
			}


			foreach (var sourceList in sources)
			{
				var current = sourceList;
				var chunks = new System.Collections.Generic.List<ColumnSource>();
				// The group is added before it is filled, so an input group with no sources still
				// yields an empty output group.
				list.Add(chunks);
				foreach (var item in current)
				{
					if (item.Count > limit)
					{
						// As in SplitBatchesByLimit, this loop ends only once TakeBatch has moved
						// CurrentIndex to Count - 1.
						while (item.CurrentIndex < item.Count - 1)
						{
							chunks.Add(item.TakeBatch(limit));
						}
					}
					else
					{
						chunks.Add(item);
					}
				}
			}

			return list;
		}

		#endregion

		#region BuildUpdateFromQueryActions()

		/// <summary>
		/// Adds one Direct step per source, with no temporary table. Query-based actions are never
		/// split into temporary-table stages.
		/// </summary>
		public System.Collections.Generic.List<BulkBatch> BuildUpdateFromQueryActions(System.Collections.Generic.List<ColumnSource> sources)
		{
			System.Collections.Generic.List<BulkBatch> list = new System.Collections.Generic.List<BulkBatch>();

			foreach (var source in sources)
			{
				list.Add(new BulkBatch()
				{
					Options = ColumnKind.Direct,
					Operation = this.Operation,
					BatchSize = this.Operation.Context.BatchSize,
					Mappings = source
				});
			}

			return list;
		}

		#endregion

		#region NeedsWorkingTableForUpdate()

		/// <summary>
		/// Same test as the delete and merge versions. True selects the Direct update plan, false
		/// the temporary-table sequence.
		/// </summary>
		public bool NeedsWorkingTableForUpdate()
		{
			var canUseNamedTable = this.SkipTemporaryTable == false
				|| (this.Operation.Resolution == GarbeNia.ResolutionType.Smart && this.Operation.Context.DataSource.Count != -1 && this.Operation.Context.DataSource.Count < this.Operation.DirectActionMaxCount && this.Operation.ValidateNoDuplicateKey == false)
				|| this.Operation.Resolution == GarbeNia.ResolutionType.WorkingTable;

			return canUseNamedTable && this.DisableOptimization == false && (this.Operation.HasColumnEncrypted == false || this.Operation.Context.UsesEncryptedKey == false);
		}

		#endregion

		#region BuildUpdateActions()

		/// <summary>
		/// Update has no bulk copy option, so it chooses only between the Direct and
		/// temporary-table plans.
		/// </summary>
		public System.Collections.Generic.List<BulkBatch> BuildUpdateActions(System.Collections.Generic.List<ColumnSource> sources)
		{
			if (this.NeedsWorkingTableForUpdate() == false)
				return this.BuildUpdateTemporaryTableActions(sources);

			return this.BuildUpdateNamedActions(sources);
		}

		#region BuildUpdateNamedActions()

		/// <summary>
		/// Adds one Direct step per source, each carrying its own generated table name.
		/// </summary>
		public System.Collections.Generic.List<BulkBatch> BuildUpdateNamedActions(System.Collections.Generic.List<ColumnSource> sources)
		{
			System.Collections.Generic.List<BulkBatch> list = new System.Collections.Generic.List<BulkBatch>();

			foreach (var source in sources)
			{
				var tableName = this.GenerateTemporaryTableName(this.Operation);

				list.Add(new BulkBatch()
				{
					Options = ColumnKind.Direct,
					Operation = this.Operation,
					BatchSize = this.Operation.Context.BatchSize,
					Mappings = source,
					TableName = tableName
				});
			}

			return list;
		}

		#endregion

		#region BuildUpdateTemporaryTableActions()

		/// <summary>
		/// Builds the shared temporary-table sequence for each source: optional create, copy,
		/// optional duplicate-key check, apply, and drop unless the table is meant to persist.
		/// </summary>
		public System.Collections.Generic.List<BulkBatch> BuildUpdateTemporaryTableActions(System.Collections.Generic.List<ColumnSource> sources)
		{
			var list = new System.Collections.Generic.List<BulkBatch>();

			foreach (var source in sources)
			{
				var tableName = this.GenerateTemporaryTableName(this.Operation);

				if (this.Operation.TemporaryTableCreate || string.IsNullOrWhiteSpace(this.Operation.TemporaryTableName))
				{
					list.Add(new BulkBatch()
					{
						Options = ColumnKind.CreateTemporaryTable,
						Operation = this.Operation,
						TableName = tableName
					});
				}

				list.Add(new BulkBatch()
				{
					Options = ColumnKind.CopyToTemporaryTable,
					Operation = this.Operation,
					TableName = tableName,
					Mappings = source
				});

				if (this.Operation.ValidateNoDuplicateKey)
				{
					list.Add(new BulkBatch()
					{
						Options = ColumnKind.ValidateDuplicateKey,
						Operation = this.Operation,
						TableName = tableName
					});
				}

				list.Add(new BulkBatch()
				{
					Options = ColumnKind.FromTemporaryTable,
					Operation = this.Operation,
					TableName = tableName,
					BatchSize = this.Operation.Context.BatchSize,
					Mappings = source
				});

				if (this.Operation.TemporaryTablePersist == false)
				{
					list.Add(new BulkBatch()
					{
						Options = ColumnKind.DropTemporaryTable,
						Operation = this.Operation,
						TableName = tableName
					});
				}
			}

			return list;
		}

		#endregion

		#endregion

		#endregion
	}
}
