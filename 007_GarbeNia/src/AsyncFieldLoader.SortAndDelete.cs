/*
 * Orders pending entity commands into batches that respect their dependencies, and deletes rows in
 * bulk. SortInBatches gathers and validates entries on bulkTarget, builds the command graph, and
 * runs the sort reflectively through sortMethod. If the sort fails, the vertices it could not
 * place become the thrown exception. TryBatchTopologicalSort runs a Kahn-style sort and mutates
 * the orderer's vertex set, in-degree map and edge map as it goes. ExecuteBulkDelete builds a
 * DataTable with one row per command and passes it to an EntityBulkOperation.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Entity;
using System.Data.Entity.Core.Common.CommandTrees;
using System.Data.Entity.Core.Metadata.Edm;
using System.Data.Entity.Spatial;
using System.Linq;
using System.Threading;
using Z.EntityFramework.Extensions;
using System.Data.Common;
using System.Data.Entity.Core.Common;
using System.Data.Entity.Infrastructure;
using GarbeNia;
using System.Collections;
using System.Collections.Concurrent;
using System.Reflection;
using Z.EntityFramework.Plus;

internal partial class AsyncFieldLoader
{
	/// <summary>
	/// Returns false for exceptions treated as fatal. Types are matched exactly, so a subclass of
	/// OutOfMemoryException still counts as recoverable. Security exceptions, by contrast, are
	/// matched together with all their subclasses.
	/// </summary>
	public static bool IsRecoverable(Exception exception)
	{
		Type type = exception.GetType();

		return (
			type != typeof(StackOverflowException) &&
			type != typeof(OutOfMemoryException) &&
			type != typeof(ThreadAbortException) &&
			type != typeof(NullReferenceException) &&
			type != typeof(AccessViolationException) &&
			!typeof(System.Security.SecurityException).IsAssignableFrom(type));
	}

	public List<List<object>> SortInBatches()
	{
		// These steps fill and check bulkTarget before the graph is built, so they must run in
		// this order.
		pullModifiedEntries(bulkTarget);
		pullUnchangedEntries(bulkTarget);
		validateConstraints(bulkTarget);
		validateGraphAcyclic(bulkTarget);

		IEnumerable<object> entries = produceDynamicCommands(bulkTarget);
		IEnumerable<object> rows = produceFunctionCommands(bulkTarget);
		object orderer = combineEnumerables(bulkTarget, entries, rows);

		// The result is Item1 for success, Item2 for the batches, and Item3 for the vertices that
		// could not be ordered.
		var tupleResult = (Tuple<bool, List<List<object>>, IEnumerable>)sortMethod.Invoke(this, new object[] { orderer });

		if (tupleResult.Item1 == false)
		{
			// Item3 holds the vertices left over after the sort, which means they still have unmet
			// dependencies.
			throw buildException(bulkTarget, tupleResult.Item3);
		}

		return tupleResult.Item2;
	}

	/// <summary>
	/// Sorts the vertices of the orderer topologically into batches.
	/// </summary>
	public static Tuple<bool, List<List<object>>, IEnumerable> TryBatchTopologicalSort<TVertex>(object orderer)
	{
		// The SortedSet returns ready vertices in Comparer order through Min, so the batches come
		// out deterministically.
		var holdingList = new SortedSet<TVertex>(Comparer<TVertex>.Default);
		var holdingSet = (HashSet<TVertex>)getVertexSet(orderer);
		Dictionary<TVertex, int> dependentsCounter = (Dictionary<TVertex, int>)getInDegreeMap(orderer);
		Dictionary<TVertex, HashSet<TVertex>> dependencies = (Dictionary<TVertex, HashSet<TVertex>>)getEdgeMap(orderer);

		foreach (TVertex vertex in holdingSet)
		{
			// A vertex with no in-degree entry or a count of zero has no dependencies and is ready
			// at the start.
			if (!dependentsCounter.TryGetValue(vertex, out int dependentsCount) ||
				(dependentsCount == 0))
			{
				holdingList.Add(vertex);
			}
		}

		int sum;
		List<List<object>> result = new();
		List<object> lastBatchOfVertices = [];
		// Each outer round builds one batch. It starts with any batch carried over from the
		// previous round.
		while (0 < holdingList.Count)
		{
			List<object> smallestBatchVertices = [];
			List<object> currentOrderedBatch = [];

			if (lastBatchOfVertices.Count > 0)
				currentOrderedBatch.AddRange(lastBatchOfVertices);

			lastBatchOfVertices = [];
			bool? lastCommandHasSub = null;
			// Only vertices that were ready at the start of the round are drained here. Successors
			// that become ready wait in smallestBatchVertices until the round ends.
			while (0 < holdingList.Count)
			{
				TVertex vertex = holdingList.Min;
				holdingList.Remove(vertex);
				if (dependencies.TryGetValue(vertex, out HashSet<TVertex> outgoing))
				{
					foreach (TVertex next in outgoing)
					{
						// Example: if C depends on A and B, its count is 2. Popping A leaves 1,
						// popping B leaves 0, and C then queues for the next round.
						sum = dependentsCounter[next] - 1;
						dependentsCounter[next] = sum;

						if (sum == 0)
						{
							smallestBatchVertices.Add(next);
						}
					}

					// Removing the edges of a placed vertex keeps them from being counted twice.
					dependencies.Remove(vertex);
				}
				currentOrderedBatch.Add(vertex);

				// Whatever remains in holdingSet at the end could not be placed, which indicates a
				// cycle.
				holdingSet.Remove(vertex);
				holdingList.Remove(vertex);

				// The flag is set from the first vertex of the round only. If that vertex has no
				// non-public Operator property, the flag is false.
				if (!lastCommandHasSub.HasValue)
				{
					PropertyInfo cmdProperty = vertex.GetType().GetProperty("Operator", BindingFlags.Instance | BindingFlags.NonPublic);
					lastCommandHasSub = false;
					if (cmdProperty != null)
					{
						const int MergeCommandType = 2;

						object cmdType = cmdProperty.GetValue(vertex, null);
						int cmdTypeValue = Convert.ToInt32(cmdType);
						// The flag is true when Operator converts to an integer other than 2. In
						// that case the round stops after that single vertex.
						lastCommandHasSub = (cmdTypeValue != MergeCommandType);
					}

					// next batch
					if (lastCommandHasSub.Value)
						break;
				}
			}

			// A round stopped by the flag is not emitted. Its vertices are carried into the next
			// round's batch instead.
			if (lastCommandHasSub.HasValue && lastCommandHasSub.Value)
			{
				lastBatchOfVertices.AddRange(currentOrderedBatch);
			}
			else
			{
				result.Add(currentOrderedBatch);
			}

			// Vertices freed in this round become ready only now, so each one lands in a later
			// batch than the vertices it depends on.
			if (smallestBatchVertices.Count > 0)
				smallestBatchVertices.ForEach(item => holdingList.Add((TVertex)item));
		}

		// A batch still being carried when the queue empties is emitted last.
		if (lastBatchOfVertices.Count > 0)
			result.Add(lastBatchOfVertices);

		// Success means every vertex was placed. Otherwise the leftover vertices are returned with
		// the partial batches.
		if (holdingSet.Count == 0)
		{
			return Tuple.Create(
				true,
				ObjectExtensions.ToListOptimized<List<object>>(result, 0),
				(IEnumerable)Enumerable.Empty<TVertex>());
		}

		return Tuple.Create(
			false,
			ObjectExtensions.ToListOptimized<List<object>>(result, 0),
			(IEnumerable)holdingSet);
	}

	/// <summary>
	/// Deletes the rows of the commands with a bulk operation.
	/// </summary>
	/// <param name="orderedCommandTreeList">The commands.</param>
	/// <param name="useCommandInfo">Passed on when the columns of the delete predicate are collected.</param>
	/// <exception cref="System.Exception">The SQL types assembly could not be resolved.</exception>
#pragma warning disable SA1313 // Parameter names must begin with lower-case letter
	public void ExecuteBulkDelete(List<BulkCommand> orderedCommandTreeList, bool useCommandInfo)
#pragma warning restore SA1313 // Parameter names must begin with lower-case letter
	{
		// Geography, geometry and HierarchyId columns are recorded here. They are typed as object
		// and converted per row.
		Dictionary<string, Type> entitySqlTypeDictionary = [];
		List<string> allZ_UpdateGeneratedColumns = [];
		List<string> allZ_DeleteGeneratedColumns = [];

		// The table layout comes from the first command. Later commands' WhereClauses keys must
		// match these column names, or the row assignment throws. An empty list fails at index 0.
		DataTable dataTable = new();

		// First capture a list of all properties
		BulkCommand firstCommand = orderedCommandTreeList[0];
		ColumnPropertyResolver propertyResolver = new() { Source = firstCommand };
		foreach (EdmProperty property in firstCommand.WhereClauses.Select(propertyResolver.ResolveProperty))
		{
			Type propertyType = TypeResolver.GetTypeFromName(property.TypeName, property.PrimitiveType);
			// Non-key where properties become concurrency columns. Key members fall through to the
			// plain mapping further down.
			if (!isKeyMember(property))
			{
				allZ_UpdateGeneratedColumns.Add(property.Name);
			}

			if ((propertyType == typeof(DbGeography)) || (propertyType == typeof(DbGeometry)) || (propertyType == Z.EntityFramework.Extensions.EntityFrameworkManager.HierarchyIdType.Value))
			{
				entitySqlTypeDictionary.Add(property.Name, propertyType);
				propertyType = typeof(object);
			}

			dataTable.Columns.Add(property.Name, propertyType);
		}
		if (firstCommand.CommandTree is DbDeleteCommandTree deleteTree)
		{
			// Predicate columns that are not already in the table are added as object columns,
			// which stay null in every row.
			foreach (string columnName in AsyncFieldLoader.CollectPredicateColumns(deleteTree.Predicate, useCommandInfo))
			{
				if (!dataTable.Columns.Contains(columnName))
				{
					dataTable.Columns.Add(columnName, typeof(object));
					allZ_DeleteGeneratedColumns.Add(columnName);
				}
			}
		}

		// add extra column for the command
		dataTable.Columns.Add("zzz_UpdateCommand", typeof(object));

		bool hasSqlTypes = entitySqlTypeDictionary.Count > 0;

		if (hasSqlTypes)
		{
			// Conversion to SQL spatial and hierarchy types needs that assembly, so the check runs
			// before any row is built.
			if (!EntityFrameworkManager.IsSqlTypeAssemblyLoaded)
			{
				throw new Exception("SqlTypeAssembly could not be resolved. Please report us this error to help us to fix this issue (sales@vendor.example).");
			}
		}

		foreach (BulkCommand command in orderedCommandTreeList)
		{
			DataRow row = dataTable.NewRow();
			dataTable.Rows.Add(row);
			foreach (KeyValuePair<string, object> columnList in command.WhereClauses)
			{
				string columnName = columnList.Key;

				// DBNull is stored as it is and skips conversion.
				if (columnList.Value == DBNull.Value)
				{
					row[columnName] = DBNull.Value;
					continue;
				}

				if (hasSqlTypes)
				{
					if (entitySqlTypeDictionary.TryGetValue(columnName, out Type type))
					{
						object resultValue;
						if (type == typeof(DbGeometry))
						{
							var databaseGeometry = (DbGeometry)columnList.Value;
							resultValue = EntityFrameworkManager.ConvertToSqlGeometry(databaseGeometry);
						}
						else if (type == Z.EntityFramework.Extensions.EntityFrameworkManager.HierarchyIdType.Value)
						{
							object databaseGeometry2 = columnList.Value;
							resultValue = EntityFrameworkManager.ConvertToSqlHierarchyId(databaseGeometry2);
						}
						else
						{
							var databaseGeography = (DbGeography)columnList.Value;
							resultValue = EntityFrameworkManager.ConvertToSqlGeography(databaseGeography);
						}

						row[columnName] = resultValue;
						continue;
					}
				}

				row[columnName] = columnList.Value;
			}

			// Predicate-only columns get no values from WhereClauses, so they are set to null
			// explicitly.
			foreach (string columnName in allZ_DeleteGeneratedColumns)
			{
				row[columnName] = null;
			}

			row["zzz_UpdateCommand"] = command.Command;
		}

		EntityBulkOperation bulkOperation = new(dbContext.Database.Connection);
		try
		{
			// The bulk operation is configured first. Its column mappings are then derived from
			// the table.
			configureOperation(bulkOperation);

			foreach (DataColumn column in dataTable.Columns)
			{
				if (column.ColumnName == "zzz_UpdateCommand")
					continue;

				// Non-key and predicate-only columns are mapped as concurrency columns with
				// direction None.
				if (allZ_UpdateGeneratedColumns.Contains(column.ColumnName))
				{
					ColumnMapping mapping = new() {
						IsConcurrencyColumn = true,
						Direction = ColumnMappingDirectionType.None,
						SourceName = column.ColumnName,
						DestinationName = column.ColumnName
					};

					bulkOperation.ColumnMappings.Add(mapping);
				}
				else if (allZ_DeleteGeneratedColumns.Contains(column.ColumnName))
				{
					ColumnMapping mapping = new() {
						IsConcurrencyColumn = true,
						Direction = ColumnMappingDirectionType.None,
						SourceName = column.ColumnName,
						DestinationName = column.ColumnName
					};

					bulkOperation.ColumnMappings.Add(mapping);
				}
				else bulkOperation.ColumnMappings.Add(column.ColumnName, true);
			}

			bulkOperation.CaseSensitive2 = true;

			// When a hook is set, the table is passed through it before it becomes the source
			// data.
			if (Z.EntityFramework.Extensions.EntityFrameworkManager.SetDataSourceDeletedAction != null)
			{
				bulkOperation.SourceData = Z.EntityFramework.Extensions.EntityFrameworkManager.SetDataSourceDeletedAction(dataTable);
			}
			else
			{
				bulkOperation.SourceData = dataTable;
			}

			bulkOperation.TableName = firstCommand.TableName;

			// PostConfiguration runs after the source and table name are set, so it sees the final
			// setup just before the delete.
			bulkOperation.PostConfiguration?.Invoke(bulkOperation);

			bulkOperation.BulkDelete();
		}
		finally
		{
			((IDisposable)bulkOperation)?.Dispose();
		}
	}
}
