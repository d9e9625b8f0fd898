/*
 * Turns each delete, insert, merge or update action into SQL through one shared command builder,
 * binds its parameters, and runs it. Each Resolve method runs a plain non-query when nothing must
 * be read back. Otherwise it fills a data set, records audit entries from it when auditing is on,
 * and copies the returned output-column values into the entities.
 */
using System.Data.Common;
using System.Data.SqlClient;
using System.Data;
using GarbeNia;

internal partial class SqlActionExecutor
{
	/// <summary>
	/// One builder instance serves every command-text and parameter call made by this executor.
	/// </summary>
	private readonly BulkCommandBuilder3 dyanmicCommandTextBuilder = new BulkCommandBuilder3();

	/// <summary>
	/// Delete
	/// </summary>
	public override void ResolveCommandDelete(BulkOperationContext action, DbCommand command)
	{
		dyanmicCommandTextBuilder.BuildDeleteCommand(action, command);
	}

	/// <summary>
	/// Delete
	/// </summary>
	public override void ResolveParameterDelete(BulkOperationContext action, DbCommand command)
	{
		dyanmicCommandTextBuilder.BindKeyParameters(action, command);
	}

	/// <summary>
	/// Delete
	/// </summary>
	public override void ResolveDelete(BulkOperationContext action, DbCommand command)
	{
		BulkOperation bulkOperation = action.Operation;
		// The non-query path is taken when auditing is off and either there are no output columns
		// or the operation is Delete-type. For example, LogAudit false with 0 output columns runs
		// ExecuteNonQuery and reads nothing back.
		if (!bulkOperation.LogAudit && (bulkOperation.DestinationTableSchemaModel.OutputColumns.Count <= 0 || bulkOperation.ActionType == BulkOperationActionType.Delete))
		{
			ExecuteNonQuery(command, bulkOperation, 0);
			return;
		}
		DataSet ds = ExecuteDataSet(command, bulkOperation);
		if (bulkOperation.LogAudit)
		{
			WriteAuditEntries(bulkOperation, ds, "DELETE");
		}
		// This guard is needed because auditing alone can lead here even when there are no output
		// columns to copy.
		if (bulkOperation.DestinationTableSchemaModel.OutputColumns.Count > 0 && bulkOperation.ActionType != BulkOperationActionType.Delete)
		{
			CopyGeneratedValues(action, ds, "DELETE", bulkOperation.LogAudit);
		}
	}

	/// <summary>
	/// Insert
	/// </summary>
	public override void ResolveCommandInsert(BulkOperationContext action, DbCommand command)
	{
		dyanmicCommandTextBuilder.BuildInsertCommand(action, command);
	}

	/// <summary>
	/// Insert
	/// </summary>
	public override void ResolveParameterInsert(BulkOperationContext action, DbCommand command)
	{
		dyanmicCommandTextBuilder.BindInsertParameters(action, command);
	}

	/// <summary>
	/// Insert
	/// </summary>
	public override void ResolveInsert(BulkOperationContext action, DbCommand command)
	{
		BulkOperation bulkOperation = action.Operation;
		// Same decision as for deletes. With LogAudit false and two output columns on an Insert
		// operation, the data set path runs and values are copied, but no audit entry is written.
		if (!bulkOperation.LogAudit && (bulkOperation.DestinationTableSchemaModel.OutputColumns.Count <= 0 || bulkOperation.ActionType == BulkOperationActionType.Delete))
		{
			ExecuteNonQuery(command, bulkOperation, 0);
			return;
		}
		DataSet ds = ExecuteDataSet(command, bulkOperation);
		if (bulkOperation.LogAudit)
		{
			WriteAuditEntries(bulkOperation, ds, "INSERT");
		}
		if (bulkOperation.DestinationTableSchemaModel.OutputColumns.Count > 0 && bulkOperation.ActionType != BulkOperationActionType.Delete)
		{
			// LogAudit is passed as the pair flag, but for INSERT CopyGeneratedValues ignores it
			// and reads every table.
			CopyGeneratedValues(action, ds, "INSERT", bulkOperation.LogAudit);
		}
	}

	/// <summary>
	/// Merge
	/// </summary>
	public override void ResolveCommandMerge(BulkOperationContext action, DbCommand command)
	{
		dyanmicCommandTextBuilder.BuildMergeCommand(action, command);
	}

	/// <summary>
	/// Merge
	/// </summary>
	public override void ResolveParameterMerge(BulkOperationContext action, DbCommand command)
	{
		dyanmicCommandTextBuilder.BindMergeParameters(action, command);
	}

	/// <summary>
	/// Merge
	/// </summary>
	public override void ResolveMerge(BulkOperationContext action, DbCommand command)
	{
		BulkOperation bulkOperation = action.Operation;
		// Merge makes the same non-query versus data-set choice. Its audit entries become Insert
		// or Update for each table pair, depending on whether the old-value table came back with a
		// row.
		if (!bulkOperation.LogAudit && (bulkOperation.DestinationTableSchemaModel.OutputColumns.Count <= 0 || bulkOperation.ActionType == BulkOperationActionType.Delete))
		{
			ExecuteNonQuery(command, bulkOperation, 0);
			return;
		}
		DataSet ds = ExecuteDataSet(command, bulkOperation);
		if (bulkOperation.LogAudit)
		{
			WriteAuditEntries(bulkOperation, ds, "MERGE");
		}
		if (bulkOperation.DestinationTableSchemaModel.OutputColumns.Count > 0 && bulkOperation.ActionType != BulkOperationActionType.Delete)
		{
			// With auditing on, only the odd-indexed (new-value) tables are read for merge values.
			CopyGeneratedValues(action, ds, "MERGE", bulkOperation.LogAudit);
		}
	}

	/// <summary>
	/// Update
	/// </summary>
	public override void ResolveCommandUpdate(BulkOperationContext action, DbCommand command)
	{
		dyanmicCommandTextBuilder.BuildUpdateCommand(action, command);
	}

	/// <summary>
	/// Update
	/// </summary>
	public override void ResolveParameterUpdate(BulkOperationContext action, DbCommand command)
	{
		dyanmicCommandTextBuilder.BindUpdateParameters(action, command);
	}

	/// <summary>
	/// Update
	/// </summary>
	public override void ResolveUpdate(BulkOperationContext action, DbCommand command)
	{
		BulkOperation bulkOperation = action.Operation;
		// Update makes the same choice, and its audit step expects the tables in old/new pairs.
		if (!bulkOperation.LogAudit && (bulkOperation.DestinationTableSchemaModel.OutputColumns.Count <= 0 || bulkOperation.ActionType == BulkOperationActionType.Delete))
		{
			ExecuteNonQuery(command, bulkOperation, 0);
			return;
		}
		DataSet ds = ExecuteDataSet(command, bulkOperation);
		if (bulkOperation.LogAudit)
		{
			WriteAuditEntries(bulkOperation, ds, "UPDATE");
		}
		if (bulkOperation.DestinationTableSchemaModel.OutputColumns.Count > 0 && bulkOperation.ActionType != BulkOperationActionType.Delete)
		{
			CopyGeneratedValues(action, ds, "UPDATE", bulkOperation.LogAudit);
		}
	}
}
