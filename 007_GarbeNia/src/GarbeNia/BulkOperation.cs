using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.Text;

namespace GarbeNia
{
	/// <summary>
	/// Manage Bulk Insert, DataSet, DataTable and List of entities.
	/// </summary>
	public partial class BulkOperation : IDisposable
	{
		internal void ExecuteBulk()
		{
			// -1 marks that no row count has been produced yet for this run.
			RowsAffected = -1;
			if (UseLogDump)
			{
				if (LogDump == null)
					LogDump = new StringBuilder();
			}

			if (UseStopwatchForSqlExecutingTime)
			{
				if (StopwatchForSqlExecutingTime == null)
					StopwatchForSqlExecutingTime = new Stopwatch();
			}

			InitializeOperationState();

			CreateSourceIterator();

			// A lazy sequence becomes a list first, because the counts and the in-memory check
			// below enumerate the source more than once.
			if (IsObjectSource())
				ConvertEnumerableToMemory();
			if (IsMemorySource() && !CanCopySource())
				ConvertDataSourceToMemory();

			// An empty source returns here, before any connection work, except for Synchronize.
			if (ShouldSkipEmptyBatch())
				return;

			ValidateBatchDelayInterval();
			ValidateBatchSize();
			ValidateBatchTimeout();

			// The destination name must be resolved before it is validated, and the connection and
			// provider must be known before the schema can be loaded.
			if (!HasDestinationTableName())
				ResolveDestinationTableName();
			ValidateDestinationTableName();

			// The parallel options are checked only when parallel execution is asked for.
			if (GetTriggerFlag())
			{
				ValidateParallelBatchByTask();
				ValidateParallelMinBatch();
				ValidateParallelMinRecord();
			}

			ValidateTemporaryTableBatchByTable();
			ValidateTemporaryTableInsertBatchSize();
			ValidateTemporaryTableMinRecord();

			ValidateTransactionExclusive();
			if (HasInternalTransaction())
				ValidateByOperationTransactionParallel();
			else ValidateExternalTransactionParallel();

			EnsureConnectionSpecified();
			EnsureExclusiveConnection();

			if (HasInitializedState())
				EnsureDynamicConnectionSource();

			if (HasConnectionName())
			{
				EnsureConnectionNameExists();
				LoadConnectionString();
				if (HasProviderName())
					ResolveProviderFromName();
			}

			if (HasConnection())
				EnsureConnectionOpen();

			// A bare connection string is taken as SQL Server; otherwise the provider is resolved
			// another way.
			if (!HasProviderType())
			{
				if (HasConnectionString())
					ResolveSqlServerProvider();
				else ResolveProvider();
			}

			InitializeProviderOperation();

			ApplyNameFormatting();
			if (!string.IsNullOrEmpty(DestinationSchemaName))
				ApplySchemaName();

			LoadSchemaKey();
			// A cached schema skips the database round trip; a cache miss loads the schema and
			// stores it under the key built just above.
			if (TryLoadSchemaFromCache())
				GetCachedSchemaTable();
			else
			{
				LoadSchemaTable();
				CacheSchemaTable();
			}

			MergeColumnMappings();
			ResolveColumnMappings();

			// Each mapping gets its source (expression, ordinal, name, constant or factory) and
			// its destination column (expression, ordinal or name).
			if (HasAnyColumnMappings())
			{
				if (HasExpressionMappings())
					ResolveColumnExpressions();

				if (HasSourceOrdinalMappings())
				{
					if (IsSourceNameValidationNeeded())
						ValidateSourceOrdinals();
					ResolveSourceOrdinals();
				}

				if (HasNameMappings())
					ResolveColumnNames();

				if (HasConstantMappings())
					ResolveConstantValues();

				if (HasValueFactoryMappings())
					ResolveValueFactories();

				if (HasDestinationExpressionMappings())
					ResolveMappingsByAttributes();

				if (HasDestinationOrdinalMappings())
				{
					ValidateDestinationOrdinals();
					ResolveMappingByOrdinal();
				}

				if (HasDestinationNameMappings())
					ResolveMappingsByName();

				ConfigureRowsAffectedValidation();
			}

			// Column options given by expression, then by name: input, input-output, output,
			// primary key and synchronize delete key subset.
			if (HasInputExpression())
				ValidateInputExpression();
			if (HasColumnInputNames())
				ValidateColumnInput();
			if (HasInputOutputExpression())
				ValidateInputOutputExpressions();
			if (HasColumnInputOutput())
				ValidateColumnInputOutput();
			if (HasColumnOutputExpression())
				ValidateOutputExpression();
			if (HasColumnOutput())
				ValidateColumnOutput();
			if (HasColumnPrimaryKeyExpression())
				ResolvePrimaryKeys();
			if (HasColumnPrimaryKeys())
				ResolvePrimaryKeyMappings();
			if (HasColumnSynchronizeDeleteKeySubsetExpression())
				ResolveSynchronizeDeleteKeys();
			if (HasColumnSynchronizeDeleteKeySubset())
				ResolveSynchronizeDeleteKeySubsetMappings();

			ValidateSourceNameMappings();
			ValidateDestinationColumns();
			ValidateUniqueDestinations();

			// Automatic mapping is used only when no mapping was given; the first matching mode
			// wins.
			if (!HasPendingRows())
			{
				if (UsesNameMap())
					ResolveByName();
				else if (UsesOrdinalMap())
					ResolveByOrdinal();
				else if (UsesIndexerMap())
					ResolveByIndexerName();
			}

			ApplyColumnOptions();

			if (NeedsScopeIdentity())
			{
				if (!HasPrimaryKeyMappings())
				{
					// Column matching is only tried when ResolveSchemaPrimaryKeys finds no keys.
					if (!ResolveSchemaPrimaryKeys())
						ResolveMatchingColumns();
				}

				ValidatePrimaryKeys();

				// For Synchronize the run stops here when CanUpdateFromSynchronize is false, so
				// the column sets, batch settings, hooks and audit steps below never run.
				if (!CanUpdateFromSynchronize())
					return;
			}

			ValidateAllSourceMapped();
			ValidateAllDestinationMapped();

			BuildOutputColumnSet();
			BuildUpdateColumnSet();
			CollectMappedColumns();
			CollectWritableColumns();
			BuildInsertedColumnMappings();
			BuildDeletedColumnMappings();
			AddIndexColumnMapping();
			BuildDeleteComparisonColumns();
			ApplyAutoTruncate();
			DetermineDefaultValueUsage();
			ValidateDefaultValueResolution();
			ResolveOutputColumns();
			MapDataTableColumns();

			// A BatchSize2 of 0 means unset and falls back to 10000 rows per batch.
			Context.BatchSize = BatchSize2 != 0 ? BatchSize2 : 10000;
			// Timeout precedence: an explicit batch timeout wins, then the connection's own
			// timeout, then 15 seconds. ResetTimeout overrides all of them with 0, applied after
			// the fallback chain.
			Context.TimeoutSeconds = BatchTimeoutValue != 0 ? BatchTimeoutValue : Connection2 != null ? Connection2.ConnectionTimeout : 15;
			if (ResetTimeout)
				Context.TimeoutSeconds = 0;

			if (Provider == ProviderType.SqlServer || Provider == ProviderType.GlimpseSqlServer || Provider == ProviderType.HibernatingRhinosAppenderSqlServer || Provider == ProviderType.MiniProfilerSqlServer)
			{
				if (HasExplicitValue())
					ValidateBulkCopyOptions();
			}
			else if (Provider == ProviderType.SqlServerCompact)
			{
				ValidateParallelSynchronize();

				// The unique index is chosen only for actions that match existing rows.
				if (ActionType != default(BulkOperationActionType))
				{
					EnsureUniqueIndex();
					SetIndexOrdinalMappings();
				}
			}

			// The provider lowers the batch size to what its parameter limit allows.
			Executor.Run();

			if (BulkOperationExecuting != null)
				BulkOperationExecuting(this);

			// Option combinations are checked after the executing hook, so changes made there are
			// checked too, and cancellation before any row is written.
			ValidateOptions();
			CancellationToken.ThrowIfCancellationRequested();

			var subsetColumns = Executor.GetSubsetColumns();
			ResultContexts = subsetColumns;
			// An internal operation (BulkSaveChanges) only builds its actions; the caller runs
			// the actions of all its operations together on one connection.
			if (!IsInternalOperation)
			{
				// Read-only DataTable columns that receive output values are unlocked for the run
				// and locked again after it.
				UnlockSourceColumns();
				Executor.SetSubsetColumns(subsetColumns);
				LockDestinationColumns();
			}

			if (IsAuditEnabled)
			{
				// A fresh list replaces the audit entries unless KeepAuditEntries is set and a
				// list already exists; only then are new entries appended.
				if (KeepAuditEntries == false || AuditEntries2 == null)
				{
					AuditEntries2 = AuditBag.ToList();
				}
				else
				{
					AuditEntries2.AddRange(AuditBag.ToList());
				}
			}

			// Customization
			if (BulkOperationExecuted != null)
				BulkOperationExecuted(this);

			if (PostExecuteHandler != null)
				PostExecuteHandler(this);
		}

		internal ProviderType GetProvider()
		{
			if (Connection2 == null)
				throw new Exception("Yo oublie pas de set la connection seul truc utile pour check une connection xD");

			InitializeOperationState();
			PrepareSource();

			if (Provider == default(ProviderType))
				throw new Exception("NEED TEXT!");

			return Provider;
		}

		internal void PrepareSource()
		{
			if (!HasProviderType())
			{
				if (HasConnectionString())
				{
					ResolveSqlServerProvider();
					return;
				}

				ResolveProvider();
			}
		}

		private bool ShouldSkipEmptyBatch()
		{
			// An empty source skips the batch except for Synchronize, which still has to run with
			// no rows.
			return Context.Metadata.Count == 0 && ActionType != BulkOperationActionType.Synchronize;
		}

		private bool IsObjectSource()
		{
			// Only object sequences already held in memory qualify; DataRow sources are also
			// IEnumerable<object>, so they match too.
			return !Context.Metadata.IsStreaming2 && SourceData is IEnumerable<object>;
		}

		private bool IsMemorySource()
		{
			return !Context.Metadata.IsStreaming2;
		}

		private bool CanCopySource()
		{
			return !DisableSourceCopy;
		}

		/// <summary>
		/// The whole sequence is copied into a list, so a source that cannot be enumerated fully
		/// fails here rather than mid-batch.
		/// </summary>
		private void ConvertEnumerableToMemory()
		{
			var converted = false;
			Exception error = null;

			try
			{
				if (SourceData is IEnumerable<DataRow> rows)
					Context.Metadata = AccessorIterator.Create(rows.ToList());
				else if (SourceData is IEnumerable<object> items)
					Context.Metadata = AccessorIterator.Create<object>(items.ToList());
				else
					throw new Exception("Unsupported DataSource Type. The DataSource cannot be converted to a Memory DataSource.");

				converted = true;
			}
			catch (Exception ex)
			{
				error = ex;
			}

			// Any failure, including the unsupported-type case, is rethrown with the original as
			// inner exception.
			if (!converted)
				throw new Exception("An error occured while converting the IEnumerable DataSource to a List. Enumerable are not supported yet unless it can be converted to a list. See the inner exception for details.", error);
		}

		private void ConvertDataSourceToMemory()
		{
			var converted = false;
			Exception error = null;

			try
			{
				// A reader is read to its end into a DataTable and cannot be read again
				// afterwards.
				if (SourceData is IDataReader reader)
				{
					var table = new DataTable();
					table.Load(reader);
					Context.Metadata = new DataTableCursor(table);
				}
				else if (SourceData is IEnumerable<DataRow> rows)
					Context.Metadata = AccessorIterator.Create(rows.ToList());
				else if (SourceData is IEnumerable)
					Context.Metadata = AccessorIterator.Create<object>(((IEnumerable<object>)SourceData).ToList());
				else
					throw new Exception("Unsupported DataSource Type. The DataSource cannot be converted to a Memory DataSource.");

				converted = true;
			}
			catch (Exception ex)
			{
				error = ex;
			}

			if (!converted)
				throw new Exception("An error occured while converting the DataSource to a Memory DataSource. A Memory DataSource is required when using parallel operation or limiting the temporary table size. See the inner exception for details.", error);
		}

		private bool HasPendingRows()
		{
			return Context.SizedColumns.Count > 0;
		}

		private bool UsesIndexerMap()
		{
			return AutoMapMode == AutoMapType.ByIndexerName;
		}

		private bool UsesNameMap()
		{
			return AutoMapMode == AutoMapType.ByName;
		}

		private bool UsesOrdinalMap()
		{
			return AutoMapMode == AutoMapType.ByOrdinal;
		}
	}
}
