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
			ValidateBatchDelayInterval();
			ValidateBatchSize();
			ValidateBatchTimeout();

			// The destination name must be resolved before it is validated, and the connection and
			// provider must be known before the schema can be loaded.
			if (!HasDestinationTableName())
				ResolveDestinationTableName();
			ValidateDestinationTableName();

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

			if (HasAnyColumnMappings())
			{
				if (HasExpressionMappings())
					ResolveColumnExpressions();

				if (HasNameMappings())
					ResolveColumnNames();

				if (HasInputColumns())
					ResolveMappingsByAttributes();

				if (HasOutputColumns())
					ResolveMappingsByName();
			}

			if (HasColumnSelector())
				ValidateInputExpression();

			if (HasKeyColumnExpression())
				ResolvePrimaryKeys();

			ValidateSourceNameMappings();
			ValidateDestinationColumns();
			ValidateUniqueDestinations();

			if (!HasPendingRows())
			{
				if (UsesNameMap())
					ResolveByName();
			}

			if (NeedsScopeIdentity())
			{
				if (!HasPrimaryKeyMappings())
				{
					// Column matching is only tried when ResolvePrimaryKeys2 finds no keys.
					if (!ResolvePrimaryKeys2())
						ResolveMatchingColumns();
				}

				ValidatePrimaryKeys();

				// For Synchronize the run stops here when CanUpdateFromSynchronize is false, so
				// the column sets, batch settings, hooks and audit steps below never run.
				if (!CanUpdateFromSynchronize())
					return;
			}

			BuildOutputColumnSet();
			BuildUpdateColumnSet();

			// A BatchSize2 of 0 means unset and falls back to 10000 rows per batch.
			Context.BatchSize = BatchSize2 != 0 ? BatchSize2 : 10000;
			// Timeout precedence: an explicit batch timeout wins, then the connection's own
			// timeout, then 15 seconds. ResetTimeout overrides all of them with 0, applied after
			// the fallback chain.
			Context.TimeoutSeconds = BatchTimeoutValue != 0 ? BatchTimeoutValue : Connection2 != null ? Connection2.ConnectionTimeout : 15;
			if (ResetTimeout)
				Context.TimeoutSeconds = 0;

			// The provider lowers the batch size to what its parameter limit allows.
			Executor.Run();

			if (BulkOperationExecuting != null)
				BulkOperationExecuting(this);

			var subsetColumns = Executor.GetSubsetColumns();
			ResultContexts = subsetColumns;
			// An internal operation (BulkSaveChanges) only builds its actions; the caller runs
			// the actions of all its operations together on one connection.
			if (!IsInternalOperation)
				Executor.SetSubsetColumns(subsetColumns);

			if (SkipAudit)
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
