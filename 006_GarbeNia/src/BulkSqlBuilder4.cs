/*
 * Builds and caches the T-SQL text for bulk insert, update, merge, synchronize and delete
 * operations against a SQL Server destination table, along with the staging and output temporary
 * tables they use. Each Build*Command method fills a template's operation-dependent placeholders
 * once and caches the result in an instance field. On every call it then splices in the staging
 * source, the destination table name and the output table name, and writes the command text. The
 * staging source is either a UNION ALL of per-row parameters or an index-range SELECT over a
 * staging temporary table, chosen by context.Provider. The matching Set*Parameters methods must
 * run after the build, because they look parameters up by the names the build added.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Linq;
using GarbeNia;

/// <summary>
/// One instance holds the caches for one operation's shape. Once a cache field is set, that field
/// no longer sees later changes to the operation's options, table info or action type. The
/// exception is a field whose result came out empty: it stays unset and is rebuilt on the next
/// call.
/// </summary>
internal class BulkSqlBuilder4
{
	/// <summary>
	/// Brackets a statement so explicit values can be written into the destination's identity
	/// column; the ON and OFF lines are placed in the same command text as the statement they
	/// surround.
	/// </summary>
	internal const string SetIdentityInsertOn = "SET IDENTITY_INSERT @(Model.DestinationTableName) ON";

	internal const string SetIdentityInsertOff = "SET IDENTITY_INSERT @(Model.DestinationTableName) OFF";

	internal const string LinqToSqlMappingXml = "<?xml version=\"1.0\" encoding=\"utf-8\" ?>\r\n<Database Name=\"DRALAVEL_Projects\" xmlns=\"http://schemas.microsoft.com/linqtosql/mapping/2007\">\r\n\t<Table Name=\"@(Model.DestinationTableName)\" Member=\"@(Model.EntityType)\">\r\n\t\t<Type Name=\"@(Model.EntityType)\">\r\n\t\t\t@(Model.ColumnMappings)\r\n\t\t</Type>\r\n\t</Table>\r\n</Database>";

	/// <summary>
	/// Removes destination rows that have no staging row with the same key, at most BatchSize rows
	/// per execution. The DELETE ... FROM form lets the alias DestinationTable be both the target
	/// and the correlated source.
	/// </summary>
	internal const string DeleteNotInStagingSql = "DELETE TOP (@(Model.BatchSize)) FROM DestinationTable\r\nFROM @(Model.DestinationTableName) AS DestinationTable\r\nWHERE NOT EXISTS (SELECT 1 FROM (\r\n@(Model.StagingTable)\r\n) AS StagingTable \r\nWHERE @(Model.PrimaryKeyStagingJoin))\r\n;";

	/// <summary>
	/// Output variant: a removed row has no staging row, so its index column is the constant -1 and
	/// its action is the literal 'DELETE'.
	/// </summary>
	internal const string DeleteNotInStagingOutputSql = "DELETE TOP (@(Model.BatchSize)) FROM DestinationTable\r\nOUTPUT\r\n    'DELETE' AS [$action],\r\n    -1 AS DRALAVEL_Index,\r\n    @(Model.OutputDeleted)\r\n@(Model.OutputTable)\r\nFROM @(Model.DestinationTableName) AS DestinationTable\r\nWHERE NOT EXISTS (SELECT 1 FROM (\r\n@(Model.StagingTable)\r\n) AS StagingTable \r\nWHERE @(Model.PrimaryKeyStagingJoin))\r\n;";

	/// <summary>
	/// Same as the not-in-staging delete, but a destination row is a candidate only if it also
	/// matches some staging row on the subset columns, so rows outside the staged subset are kept.
	/// </summary>
	internal const string DeleteSubsetSql = "DELETE TOP (@(Model.BatchSize)) FROM DestinationTable\r\nFROM @(Model.DestinationTableName) AS DestinationTable\r\nWHERE NOT EXISTS (SELECT 1 FROM (\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nWHERE @(Model.PrimaryKeyStagingJoin))\r\nAND EXISTS (SELECT 1 FROM (\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nWHERE @(Model.PrimaryKeyStagingJoinSubset))\r\n;";

	internal const string DeleteSubsetOutputSql = "DELETE TOP (@(Model.BatchSize)) FROM DestinationTable\r\nOUTPUT\r\n    'DELETE' AS [$action],\r\n    -1 AS DRALAVEL_Index,\r\n    @(Model.OutputDeleted)\r\n@(Model.OutputTable)\r\nFROM @(Model.DestinationTableName) AS DestinationTable\r\nWHERE NOT EXISTS (SELECT 1 FROM (\r\n@(Model.StagingTable)\r\n) AS StagingTable \r\nWHERE @(Model.PrimaryKeyStagingJoin))\r\nAND EXISTS (SELECT 1 FROM (\r\n@(Model.StagingTable)\r\n) AS StagingTable \r\nWHERE @(Model.PrimaryKeyStagingJoinSubset))\r\n;";

	/// <summary>
	/// RowNumberCondition and ConcurrencyCondition sit side by side with no AND between them,
	/// because each filled value is either empty or begins with AND.
	/// </summary>
	internal const string MergeDeleteSql = "MERGE INTO @(Model.DestinationTableName) AS DestinationTable\r\nUSING\r\n(\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nON @(Model.PrimaryKeyStagingJoin)\r\nWHEN MATCHED @(Model.RowNumberCondition) @(Model.ConcurrencyCondition) THEN\r\n    DELETE\r\n;";

	/// <summary>
	/// Output variant: OUTPUT lists the action, the staging index, then the deleted columns,
	/// matching the column order BuildTempTableDefinition gives the output table.
	/// </summary>
	internal const string MergeDeleteOutputSql = "MERGE INTO @(Model.DestinationTableName) AS DestinationTable\r\nUSING\r\n(\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nON @(Model.PrimaryKeyStagingJoin)\r\nWHEN MATCHED @(Model.RowNumberCondition) @(Model.ConcurrencyCondition) THEN\r\n    DELETE\r\nOUTPUT\r\n    $action,\r\n    StagingTable.DRALAVEL_Index,\r\n    @(Model.OutputDeleted)\r\n@(Model.OutputTable)\r\n;";

	/// <summary>
	/// Inserts only staging rows with no key match; BuildMergeInsertCommand may set the join to 1 =
	/// 2 so that every staging row is inserted.
	/// </summary>
	internal const string MergeInsertSql = "MERGE INTO @(Model.DestinationTableName) AS DestinationTable\r\nUSING\r\n(\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nON @(Model.PrimaryKeyStagingJoin)\r\nWHEN NOT MATCHED THEN\r\n    INSERT ( @(Model.InsertColumnNames) )\r\n    VALUES ( @(Model.InsertStagingNames) )\r\n;";

	internal const string MergeInsertOutputSql = "MERGE INTO @(Model.DestinationTableName) AS DestinationTable\r\nUSING\r\n(\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nON @(Model.PrimaryKeyStagingJoin)\r\nWHEN NOT MATCHED THEN\r\n    INSERT ( @(Model.InsertColumnNames) )\r\n    VALUES ( @(Model.InsertStagingNames) )\r\nOUTPUT\r\n    $action,\r\n    StagingTable.DRALAVEL_Index,\r\n    @(Model.OutputInserted)\r\n@(Model.OutputTable)\r\n;";

	/// <summary>
	/// ON 1 = 2 never matches, so each staging row inserts one row made entirely of column
	/// defaults; this template is used when there are no insert columns.
	/// </summary>
	internal const string MergeInsertDefaultValuesSql = "MERGE INTO @(Model.DestinationTableName) AS DestinationTable\r\nUSING\r\n(\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nON 1 = 2\r\nWHEN NOT MATCHED THEN\r\n    INSERT DEFAULT VALUES\r\n;";

	internal const string MergeInsertDefaultValuesOutputSql = "MERGE INTO @(Model.DestinationTableName) AS DestinationTable\r\nUSING\r\n(\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nON 1 = 2\r\nWHEN NOT MATCHED THEN\r\n    INSERT DEFAULT VALUES\r\nOUTPUT\r\n    $action,\r\n    StagingTable.DRALAVEL_Index,\r\n    @(Model.OutputInserted)\r\n@(Model.OutputTable)\r\n;";

	/// <summary>
	/// Updates matched rows only; unmatched staging rows are ignored.
	/// </summary>
	internal const string MergeUpdateSql = "MERGE INTO @(Model.DestinationTableName) AS DestinationTable\r\nUSING\r\n(\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nON @(Model.PrimaryKeyStagingJoin)\r\nWHEN MATCHED @(Model.RowNumberCondition) @(Model.ConcurrencyCondition) THEN\r\n    UPDATE\r\n    SET     @(Model.UpdateSetStagingNames)\r\n;";

	internal const string MergeUpdateOutputSql = "MERGE INTO @(Model.DestinationTableName) AS DestinationTable\r\nUSING\r\n(\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nON @(Model.PrimaryKeyStagingJoin)\r\nWHEN MATCHED @(Model.RowNumberCondition) @(Model.ConcurrencyCondition) THEN\r\n    UPDATE\r\n    SET     @(Model.UpdateSetStagingNames)\r\nOUTPUT\r\n    $action,\r\n    StagingTable.DRALAVEL_Index,\r\n    @(Model.OutputDeleted),\r\n    @(Model.OutputInserted)\r\n@(Model.OutputTable)\r\n;";

	/// <summary>
	/// Upsert: a matched row is updated when the row-number and concurrency filters pass, and an
	/// unmatched row is inserted. A matched row that fails the filters is neither updated nor
	/// inserted.
	/// </summary>
	internal const string MergeUpdateInsertSql = "MERGE INTO @(Model.DestinationTableName) AS DestinationTable\r\nUSING\r\n(\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nON @(Model.PrimaryKeyStagingJoin)\r\nWHEN MATCHED @(Model.RowNumberCondition) @(Model.ConcurrencyCondition) THEN\r\n    UPDATE\r\n    SET     @(Model.UpdateSetStagingNames)\r\nWHEN NOT MATCHED THEN\r\n    INSERT ( @(Model.InsertColumnNames) )\r\n    VALUES ( @(Model.InsertStagingNames) )\r\n;";

	internal const string MergeUpdateInsertOutputSql = "MERGE INTO @(Model.DestinationTableName) AS DestinationTable\r\nUSING\r\n(\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nON @(Model.PrimaryKeyStagingJoin)\r\nWHEN MATCHED @(Model.RowNumberCondition) @(Model.ConcurrencyCondition) THEN\r\n    UPDATE\r\n    SET     @(Model.UpdateSetStagingNames)\r\nWHEN NOT MATCHED THEN\r\n    INSERT ( @(Model.InsertColumnNames) )\r\n    VALUES ( @(Model.InsertStagingNames) )\r\nOUTPUT\r\n    $action,\r\n    StagingTable.DRALAVEL_Index,\r\n    @(Model.OutputDeleted),\r\n    @(Model.OutputInserted)\r\n@(Model.OutputTable)\r\n;";

	internal const string InsertNotMatchedSql = "MERGE INTO @(Model.DestinationTableName) AS DestinationTable\r\nUSING\r\n(\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nON @(Model.PrimaryKeyStagingJoin)\r\nWHEN NOT MATCHED THEN\r\n    INSERT ( @(Model.InsertColumnNames) )\r\n    VALUES ( @(Model.InsertStagingNames) )\r\n;";

	/// <summary>
	/// Used when output is wanted but there are no update columns. The SELECT first reports every
	/// key-matched row as an 'UPDATE' with its current destination values, then the MERGE inserts
	/// only unmatched rows. Because the SELECT runs before the insert, newly inserted rows are not
	/// reported by it.
	/// </summary>
	internal const string UpdateInsertSelectMergeSql = "\r\nSELECT \r\n    'UPDATE' AS [$action],\r\n    StagingTable.DRALAVEL_Index,\r\n    @(Model.OutputInsertedSelect)\r\nFROM @(Model.DestinationTableName) AS DestinationTable\r\nINNER JOIN (\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nON @(Model.PrimaryKeyStagingJoin);\r\n\r\nMERGE INTO @(Model.DestinationTableName) AS DestinationTable\r\nUSING\r\n(\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nON @(Model.PrimaryKeyStagingJoin)\r\nWHEN NOT MATCHED THEN\r\n    INSERT ( @(Model.InsertColumnNames) )\r\n    VALUES ( @(Model.InsertStagingNames) )\r\nOUTPUT\r\n    $action,\r\n    StagingTable.DRALAVEL_Index,\r\n    @(Model.OutputDeleted),\r\n    @(Model.OutputInserted)\r\n@(Model.OutputTable)\r\n;";

	/// <summary>
	/// @@(Model.TemporaryTableName) becomes '@' followed by the table name. A table variable with
	/// that name is declared, then copied, empty, into a real table of the same name by SELECT
	/// INTO.
	/// </summary>
	internal const string TempTableSelectIntoSql = "DECLARE @@(Model.TemporaryTableName) TABLE ( @(Model.TemporaryTableColumnCreate) ); SELECT * INTO @(Model.TemporaryTableName) FROM @@(Model.TemporaryTableName)";

	/// <summary>
	/// TOP 0 creates an empty table whose column types come from the destination table, using the
	/// column list from BuildTempColumnNames; this is the encrypted-column path.
	/// </summary>
	internal const string TempTableCreateFromDestinationSql = "SELECT TOP 0 @(Model.TemporaryColumnNames) INTO @(Model.TemporaryTableName) FROM @(Model.DestinationTableName)";

	internal const string CreateTempTableSql = "CREATE TABLE @(Model.TemporaryTableName) ( @(Model.TemporaryTableColumnCreate) )";

	/// <summary>
	/// Adds a clustered primary key on DRALAVEL_Index. Callers fill TemporaryTableNamePK with the
	/// table name with its dots removed, so the constraint name is a single identifier.
	/// </summary>
	internal const string CreateTempTablePrimaryKeySql = "CREATE TABLE @(Model.TemporaryTableName) ( @(Model.TemporaryTableColumnCreate) CONSTRAINT PK_@(Model.TemporaryTableNamePK) PRIMARY KEY CLUSTERED ( DRALAVEL_Index ASC) )";

	internal const string SelectOutputTableSql = "SELECT * FROM @(Model.OutputTableName)";

	internal const string DropTempTableSql = "DROP TABLE @(Model.TemporaryTableName)";

	/// <summary>
	/// Both bounds are inclusive: IndexStart 0 and IndexEnd 99 select 100 staged rows.
	/// </summary>
	internal const string SelectIndexRangeSql = "SELECT * FROM @(Model.TemporaryTableName)\r\nWHERE DRALAVEL_Index >= @(Model.IndexStart) AND DRALAVEL_Index <= @(Model.IndexEnd)";

	/// <summary>
	/// DRALAVEL_Row_Number is read by the "= 1" condition in the MATCHED branches.
	/// </summary>
	internal const string RowNumberStagingSql = "SELECT *, ROW_NUMBER() OVER ( PARTITION BY @(Model.PrimaryKeysName) ORDER BY DRALAVEL_Index DESC ) AS DRALAVEL_Row_Number FROM \r\n(@(Model.StagingTableTemplate))  AS StagingTable\r\n";

	/// <summary>
	/// A is the output table and B is the destination. The join condition is filled with pairs of
	/// output key columns, not with the merge key join.
	/// </summary>
	internal const string OutputJoinSql = "SELECT *, @(Model.OutputInserted) FROM @(Model.OutputTableName) AS A\r\nINNER JOIN @(Model.DestinationTableName) AS B ON  @(Model.PrimaryKeyStagingJoin)";

	/// <summary>
	/// This and the next three fields hold merge texts whose option-dependent placeholders are
	/// filled, while the staging source, destination name and output table name are still
	/// placeholders, so one cached text serves every batch.
	/// </summary>
	public string cachedMergeDelete;

	public string cachedMergeInsert;

	public string cachedMergeUpdateInsert;

	public string cachedMergeUpdate;

	/// <summary>
	/// The remaining fields cache SQL fragments. Each is rebuilt only while it is null or empty, so
	/// a fragment that comes out empty is recomputed on every call.
	/// </summary>
	public string cachedInsertColumnNames;

	public string cachedInsertStagingNames;

	public string cachedOutputDeletedNames;

	public string cachedOutputInsertedNames;

	public string cachedTempTableColumns;

	public string cachedDropTableSql;

	public string cachedOutputJoin;

	public string cachedJoinCondition;

	public string cachedDeleteJoinCondition;

	public string cachedMergeJoinCondition;

	public string cachedUpdateJoinCondition;

	public string cachedSynchronizeJoinCondition;

	public string cachedSubsetJoinCondition;

	public string cachedColumnNames;

	public string cachedSourceColumnNames;

	public string cachedUpdateSetNames;

	public string cachedConcurrencyCondition;

	/// <summary>
	/// Sets, rather than appends to, CommandText with the merge-delete for the current batch.
	/// Output is produced when it is forced or when the table info asks for delete output.
	/// </summary>
	public void BuildMergeDeleteCommand(BulkOperationContext context, DbCommand command)
	{
		if (string.IsNullOrEmpty(this.cachedMergeDelete))
		{
			BulkOperation operation = context.Operation;
			bool hasOutput = operation.ForceOutput || operation.TableInfo.HasDeleteOutput;
			string text = hasOutput ? MergeDeleteOutputSql : MergeDeleteSql;
			// AllowDuplicateKeys adds the row-number filter; this relies on the
			// DRALAVEL_Row_Number column that BuildStagingSourceSql adds under the same option.
			text = text.Replace("@(Model.PrimaryKeyStagingJoin)", BuildPrimaryKeyJoin(context)).Replace("@(Model.ConcurrencyCondition)", BuildConcurrencyCondition(context)).Replace("@(Model.RowNumberCondition)", operation.AllowDuplicateKeys ? "AND DRALAVEL_Row_Number = 1 " : "");
			if (hasOutput)
			{
				text = text.Replace("@(Model.OutputDeleted)", BuildOutputDeletedNames(context));
				// delete: true and insert: false, so an output table, if one is used, gets deleted
				// columns only.
				text = WrapWithTempOutputTable(context, text, delete: true, insert: false);
			}
			this.cachedMergeDelete = text;
		}
		// Per-call step: the staging source and its parameters are added, then the table names are
		// filled. Example: BaseTableName "#Stage" gives the output table "#Stagez", and
		// "dbo.Stage" gives the constraint suffix "dboStagez".
		command.CommandText = BuildStagingSourceSql(context, command, this.cachedMergeDelete).Replace("@(Model.DestinationTableName)", context.Operation.TableInfo.DestinationTableName).Replace("@(Model.OutputTableName)", context.BaseTableName + "z")
			.Replace("@(Model.OutputTableNamePK)", context.BaseTableName.Replace(".", "") + "z");
	}

	/// <summary>
	/// Output here is enabled by ForceOutput or by any output column, unlike the delete builder,
	/// which checks HasDeleteOutput.
	/// </summary>
	public void BuildMergeInsertCommand(BulkOperationContext context, DbCommand command)
	{
		if (string.IsNullOrEmpty(this.cachedMergeInsert))
		{
			BulkOperation operation = context.Operation;
			bool hasOutput = operation.ForceOutput || operation.TableInfo.OutputColumns.Count > 0;
			string text;
			// With no insert columns, the DEFAULT VALUES templates are used, so each staging row
			// still inserts one row.
			if (operation.TableInfo.InsertColumns.Count > 0)
			{
				text = hasOutput ? MergeInsertOutputSql : MergeInsertSql;
			}
			else
			{
				text = hasOutput ? MergeInsertDefaultValuesOutputSql : MergeInsertDefaultValuesSql;
			}
			// Without InsertIfNotExists the join is 1 = 2, so no staging row matches and all of
			// them are inserted; with it, rows whose key already exists are skipped. In the
			// DEFAULT VALUES templates the column placeholders are absent, and those replacements
			// change nothing.
			text = text.Replace("@(Model.InsertColumnNames)", BuildInsertColumnNames(context)).Replace("@(Model.PrimaryKeyStagingJoin)", operation.InsertIfNotExists ? BuildPrimaryKeyJoin(context) : "1 = 2").Replace("@(Model.InsertStagingNames)", BuildInsertStagingNames(context));
			if (hasOutput)
			{
				text = text.Replace("@(Model.OutputInserted)", BuildOutputInsertedNames(context));
				text = WrapWithTempOutputTable(context, text, delete: false, insert: true);
			}
			// Identity insert applies only when InsertKeepIdentity is set and the destination has
			// an identity column. The ON/OFF lines wrap the output table creation and drop as
			// well, so these run while it is on.
			if (operation.InsertKeepIdentity && operation.TableInfo.DestinationTable.IdentityColumn != null)
			{
				text = SetIdentityInsertOn + Environment.NewLine + text + Environment.NewLine + SetIdentityInsertOff;
			}
			this.cachedMergeInsert = text;
		}
		command.CommandText = BuildStagingSourceSql(context, command, this.cachedMergeInsert).Replace("@(Model.DestinationTableName)", context.Operation.TableInfo.DestinationTableName).Replace("@(Model.OutputTableName)", context.BaseTableName + "z")
			.Replace("@(Model.OutputTableNamePK)", context.BaseTableName.Replace(".", "") + "z");
	}

	/// <summary>
	/// Shared by Merge and Synchronize; which keep-identity flag applies depends on ActionType.
	/// </summary>
	public void BuildMergeUpdateInsertCommand(BulkOperationContext context, DbCommand command)
	{
		if (string.IsNullOrEmpty(this.cachedMergeUpdateInsert))
		{
			BulkOperation operation = context.Operation;
			bool hasOutput = operation.ForceOutput || operation.TableInfo.OutputColumns.Count > 0;
			bool selectUpdated = false;
			string text;
			if (operation.TableInfo.UpdateColumns.Count > 0)
			{
				text = hasOutput ? MergeUpdateInsertOutputSql : MergeUpdateInsertSql;
			}
			else
			{
				// With no update columns there is nothing to SET, so only the insert branch is
				// kept. When output is requested, the SELECT-then-MERGE template still reports
				// matched rows.
				selectUpdated = hasOutput;
				text = hasOutput ? UpdateInsertSelectMergeSql : InsertNotMatchedSql;
			}
			// Replacements for placeholders absent from the chosen template leave it unchanged, so
			// one chain serves all four templates.
			text = text.Replace("@(Model.PrimaryKeyStagingJoin)", BuildPrimaryKeyJoin(context)).Replace("@(Model.ConcurrencyCondition)", BuildConcurrencyCondition(context)).Replace("@(Model.UpdateSetStagingNames)", BuildUpdateSetNames(context))
				.Replace("@(Model.InsertColumnNames)", BuildInsertColumnNames(context))
				.Replace("@(Model.InsertStagingNames)", BuildInsertStagingNames(context))
				.Replace("@(Model.RowNumberCondition)", operation.AllowDuplicateKeys ? "AND DRALAVEL_Row_Number = 1 " : "");
			if (hasOutput)
			{
				text = text.Replace("@(Model.OutputDeleted)", BuildOutputDeletedNames(context)).Replace("@(Model.OutputInserted)", BuildOutputInsertedNames(context));
				if (selectUpdated)
				{
					// The leading SELECT in UpdateInsertSelectMergeSql has no INSERTED
					// pseudo-table, so the inserted column list is rewritten to read
					// DestinationTable: 'INSERTED.Name AS Name' becomes 'DestinationTable.Name AS
					// Name'.
					text = text.Replace("@(Model.OutputInsertedSelect)", BuildOutputInsertedNames(context).Replace("INSERTED.", "DestinationTable."));
				}
				text = WrapWithTempOutputTable(context, text, delete: true, insert: true);
			}
			// Keep identity applies for Merge with MergeKeepIdentity or Synchronize with
			// SynchronizeKeepIdentity, and only when the destination has an identity column.
			if (((operation.ActionType == BulkOperationActionType.Merge && operation.MergeKeepIdentity) || (operation.ActionType == BulkOperationActionType.Synchronize && operation.SynchronizeKeepIdentity)) && operation.TableInfo.DestinationTable.IdentityColumn != null)
			{
				text = SetIdentityInsertOn + Environment.NewLine + text + Environment.NewLine + SetIdentityInsertOff;
			}
			this.cachedMergeUpdateInsert = text;
		}
		command.CommandText = BuildStagingSourceSql(context, command, this.cachedMergeUpdateInsert).Replace("@(Model.DestinationTableName)", context.Operation.TableInfo.DestinationTableName).Replace("@(Model.OutputTableName)", context.BaseTableName + "z")
			.Replace("@(Model.OutputTableNamePK)", context.BaseTableName.Replace(".", "") + "z");
	}

	/// <summary>
	/// Decides where OUTPUT rows go and resolves @(Model.OutputTable). It is either removed, so
	/// rows return directly, or becomes INTO the output table, which is then read and dropped in
	/// the same text. Table name placeholders are left for the caller to fill.
	/// </summary>
	public string WrapWithTempOutputTable(BulkOperationContext context, string sql, bool delete, bool insert, bool includeIndex = false)
	{
		BulkOperation operation = context.Operation;
		// Keys-only output, unless includeIndex is set, captures only key columns into the output
		// table; the join query then reads the other inserted columns back from the destination by
		// those keys. Deleted rows are no longer in the destination, so the delete builder passes
		// includeIndex to skip this path.
		if (operation.TableInfo.OutputKeysOnly && !includeIndex)
		{
			string createSql = BuildTempTableDefinition(context, delete, insert).Replace("@(Model.TemporaryTableName)", "@(Model.OutputTableName)").Replace("@(Model.TemporaryTableNamePK)", "@(Model.OutputTableNamePK)");
			string joinSql = BuildOutputInsertedJoin(context);
			string dropSql = BuildDropTableSql(context).Replace("@(Model.TemporaryTableName)", "@(Model.OutputTableName)");
			sql = createSql + Environment.NewLine + sql + Environment.NewLine + joinSql + Environment.NewLine + dropSql;
			return sql.Replace("@(Model.OutputTable)", "INTO @(Model.OutputTableName)");
		}
		// SQL Server rejects an OUTPUT clause without INTO when the target table has enabled
		// triggers, so a destination trigger for the current action forces the INTO path. Merge
		// counts both insert and update triggers, and Synchronize never takes this path.
		bool hasTrigger = (operation.TableInfo.DestinationTable.HasInsertTrigger && (operation.ActionType == BulkOperationActionType.Insert || operation.ActionType == BulkOperationActionType.Merge))
			|| (operation.TableInfo.DestinationTable.HasUpdateTrigger && (operation.ActionType == BulkOperationActionType.Update || operation.ActionType == BulkOperationActionType.Merge))
			|| (operation.TableInfo.DestinationTable.HasDeleteTrigger && operation.ActionType == BulkOperationActionType.Delete);
		if (!hasTrigger)
		{
			// No relevant trigger: OUTPUT rows go straight to the caller's result set.
			return sql.Replace("@(Model.OutputTable)", "");
		}
		// Creates the output table, runs the statement writing into it, returns its rows with
		// SELECT *, then drops it.
		string createTableSql = BuildTempTableDefinition(context, delete, insert).Replace("@(Model.TemporaryTableName)", "@(Model.OutputTableName)").Replace("@(Model.TemporaryTableNamePK)", "@(Model.OutputTableNamePK)");
		string selectSql = BuildOutputSelectSql(context);
		string dropTableSql = BuildDropTableSql(context).Replace("@(Model.TemporaryTableName)", "@(Model.OutputTableName)");
		sql = createTableSql + Environment.NewLine + sql + Environment.NewLine + selectSql + Environment.NewLine + dropTableSql;
		return sql.Replace("@(Model.OutputTable)", "INTO @(Model.OutputTableName)");
	}

	/// <summary>
	/// The Parameters provider inlines the batch rows as parameters; any other provider reads them
	/// from the staging temporary table by index range. Both paths add parameters to command.
	/// </summary>
	public string BuildStagingSourceSql(BulkOperationContext context, DbCommand command, string sql)
	{
		if (context.Provider == DatabaseKind.Parameters)
		{
			sql = BuildStagingUnionSql(context, command, sql);
		}
		else
		{
			sql = BuildIndexRangeSql(context, command, sql);
		}
		return sql;
	}

	/// <summary>
	/// Builds one SELECT of parameters per row, from EndIndex up to StartIndex inclusive, joined
	/// with UNION ALL. Update uses UpdateStagingColumns and other actions use StagingColumns;
	/// SetRowParameterValues uses the same list and order.
	/// </summary>
	public string BuildStagingUnionSql(BulkOperationContext context, DbCommand command, string sql)
	{
		BulkOperation operation = context.Operation;
		List<ColumnDescriptor> columns = (operation.ActionType == BulkOperationActionType.Update) ? operation.TableInfo.UpdateStagingColumns : operation.TableInfo.StagingColumns;
		List<string> selects = new List<string>();
		for (int index = context.EndIndex; index <= context.StartIndex; index++)
		{
			List<string> values = new List<string>();
			for (int columnIndex = 0; columnIndex < columns.Count; columnIndex++)
			{
				ColumnDescriptor column = columns[columnIndex];
				// Name is '@' + prefix + row number + '_' + column position + suffix, where the
				// row number is the absolute index under UseIndexInParameterName and otherwise the
				// offset within the batch. Example: prefix 'p', empty suffix, EndIndex 10, row 11,
				// column 2 gives '@p1_2', or '@p11_2' with absolute indexes.
				string parameterName = "@" + operation.ParameterPrefix + (operation.UseIndexInParameterName ? index : (index - context.EndIndex)) + "_" + columnIndex + operation.CommandParameterSuffix;
				// Each value is aliased to the column's SourceName, which is how the templates
				// refer to it as StagingTable.<SourceName>.
				values.Add(parameterName + " AS " + column.SourceName);
				// Type, size, precision and scale are taken from fields of column.Column; no value
				// is set here.
				SqlParameter sqlParameter = new SqlParameter(parameterName, (SqlDbType)column.Column.DefaultValue, column.Column.Scale)
				{
					Precision = Convert.ToByte(column.Column.MaxLength),
					Scale = Convert.ToByte(column.Column.Position)
				};
				command.Parameters.Add(sqlParameter);
			}
			selects.Add("SELECT " + string.Join(", ", values));
		}
		// Example: two rows of one column Id give 'SELECT @p0_0 AS Id', then a new line, then
		// 'UNION ALL SELECT @p1_0 AS Id'.
		string staging = string.Join(Environment.NewLine + "UNION ALL ", selects);
		// With duplicate keys allowed, ROW_NUMBER partitions by key and orders by DRALAVEL_Index
		// DESC, so row 1 is the last occurrence of each key in the batch. The "DRALAVEL_Row_Number
		// = 1" condition in the MATCHED branches then touches each destination row once. Insert is
		// excluded because the insert templates carry no row number condition.
		if (operation.AllowDuplicateKeys && operation.ActionType != BulkOperationActionType.Insert)
		{
			// PrimaryKeysName becomes the comma-separated key SourceNames used in PARTITION BY.
			staging = RowNumberStagingSql.Replace("@(Model.StagingTableTemplate)", staging).Replace("@(Model.PrimaryKeysName)", string.Join(",", operation.TableInfo.PrimaryKeyColumns.Select((ColumnDescriptor z) => z.SourceName)));
		}
		sql = sql.Replace("@(Model.StagingTable)", staging);
		return sql;
	}

	/// <summary>
	/// Selects the batch's rows from the staging temporary table named by context.BaseTableName,
	/// filtered by two int parameters that are added here without values. SetIndexRangeParameters
	/// or SetUnboundedIndexRange fills them.
	/// </summary>
	public string BuildIndexRangeSql(BulkOperationContext context, DbCommand command, string sql)
	{
		BulkOperation operation = context.Operation;
		// Example: prefix 'p', empty suffix, UseIndexInParameterName set and EndIndex 500 give
		// '@p500_IndexStart' and '@p500_IndexEnd'; without the flag the names are '@pIndexStart'
		// and '@pIndexEnd'.
		string indexStartName = "@" + operation.ParameterPrefix + (operation.UseIndexInParameterName ? context.EndIndex + "_" : "") + "IndexStart" + operation.CommandParameterSuffix;
		string indexEndName = "@" + operation.ParameterPrefix + (operation.UseIndexInParameterName ? context.EndIndex + "_" : "") + "IndexEnd" + operation.CommandParameterSuffix;
		string staging = SelectIndexRangeSql;
		if (operation.AllowDuplicateKeys && operation.ActionType != BulkOperationActionType.Insert)
		{
			// Same row-number wrapping as the parameter path, here around the index-range SELECT.
			staging = RowNumberStagingSql.Replace("@(Model.StagingTableTemplate)", staging).Replace("@(Model.PrimaryKeysName)", string.Join(",", operation.TableInfo.PrimaryKeyColumns.Select((ColumnDescriptor z) => z.SourceName)));
		}
		// TemporaryTableName is replaced after the splice because SelectIndexRangeSql carries that
		// placeholder.
		sql = sql.Replace("@(Model.StagingTable)", staging).Replace("@(Model.TemporaryTableName)", context.BaseTableName).Replace("@(Model.IndexStart)", indexStartName)
			.Replace("@(Model.IndexEnd)", indexEndName);
		command.Parameters.Add(new SqlParameter(indexStartName, SqlDbType.Int));
		command.Parameters.Add(new SqlParameter(indexEndName, SqlDbType.Int));
		return sql;
	}

	/// <summary>
	/// Unlike the merge builders, this neither caches nor overwrites: it appends to CommandText, so
	/// it can follow text added earlier. Output is produced only when ForceOutput is set.
	/// </summary>
	public void BuildDeleteCommand(BulkOperationContext context, DbCommand command)
	{
		BulkOperation operation = context.Operation;
		bool hasOutput = operation.ForceOutput;
		bool hasSubset = operation.TableInfo.SubsetColumns.Count > 0;
		string text;
		if (hasSubset)
		{
			text = hasOutput ? DeleteSubsetOutputSql : DeleteSubsetSql;
		}
		else
		{
			text = hasOutput ? DeleteNotInStagingOutputSql : DeleteNotInStagingSql;
		}
		// BatchSize fills the TOP limit. The destination name and key join are filled before the
		// staging source because they appear outside it.
		text = text.Replace("@(Model.DestinationTableName)", operation.TableInfo.DestinationTableName).Replace("@(Model.PrimaryKeyStagingJoin)", BuildPrimaryKeyJoin(context)).Replace("@(Model.BatchSize)", operation.TableInfo.BatchSize.ToString());
		if (hasSubset)
		{
			// The subset join exists only in the subset templates. BuildPrimaryKeySubsetJoin
			// throws for any action but Synchronize, so a subset delete needs that action type.
			text = text.Replace("@(Model.PrimaryKeyStagingJoinSubset)", BuildPrimaryKeySubsetJoin(context));
		}
		text = BuildStagingSourceSql(context, command, text);
		if (hasOutput)
		{
			text = text.Replace("@(Model.OutputDeleted)", BuildOutputDeletedNames(context));
			// Output names and table names are filled here, in the same call, because this text is
			// not cached.
			text = WrapWithTempOutputTable(context, text, delete: true, insert: false, includeIndex: true);
			text = text.Replace("@(Model.OutputTableName)", context.BaseTableName + "z").Replace("@(Model.OutputTableNamePK)", context.BaseTableName.Replace(".", "") + "z");
		}
		command.CommandText += text;
	}

	/// <summary>
	/// Appends the statement that creates the staging temporary table named context.BaseTableName.
	/// </summary>
	public void BuildCreateTempTableCommand(BulkOperationContext context, DbCommand command)
	{
		// With encrypted columns the table is made by SELECT TOP 0 ... INTO from the destination,
		// so column types are copied from it rather than spelled out.
		if (context.Operation.HasColumnEncrypted)
		{
			string selectInto = TempTableCreateFromDestinationSql.Replace("@(Model.TemporaryTableName)", context.BaseTableName).Replace("@(Model.TemporaryColumnNames)", BuildTempColumnNames(context)).Replace("@(Model.DestinationTableName)", context.Operation.TableInfo.DestinationTableName);
			command.CommandText += selectInto;
			return;
		}
		string text;
		// A clustered key on DRALAVEL_Index takes priority over the table variable option.
		if (context.Operation.TableInfo.DestinationTable.RequiresClusteredIndex)
		{
			text = CreateTempTablePrimaryKeySql;
		}
		else if (!context.Operation.TableInfo.DestinationTable.UseTableVariable)
		{
			text = CreateTempTableSql;
		}
		else
		{
			text = TempTableSelectIntoSql;
		}
		// TemporaryTableNamePK takes the name without dots: 'dbo.Stage' gives the constraint
		// PK_dboStage.
		text = text.Replace("@(Model.TemporaryTableName)", context.BaseTableName).Replace("@(Model.TemporaryTableNamePK)", context.BaseTableName.Replace(".", "")).Replace("@(Model.TemporaryTableColumnCreate)", BuildTempTableColumnDefinitions(context));
		command.CommandText += text;
	}

	/// <summary>
	/// Appends DROP TABLE for the staging table with no separator, so the existing CommandText must
	/// end where a new statement can begin.
	/// </summary>
	public void BuildDropTempTableCommand(BulkOperationContext context, DbCommand command)
	{
		string str = DropTempTableSql.Replace("@(Model.TemporaryTableName)", context.BaseTableName);
		command.CommandText += str;
	}

	/// <summary>
	/// Same caching and per-call steps as the merge-delete builder, for update-only merges. Output
	/// includes both the deleted (old) and inserted (new) columns.
	/// </summary>
	public void BuildMergeUpdateCommand(BulkOperationContext context, DbCommand command)
	{
		if (string.IsNullOrEmpty(this.cachedMergeUpdate))
		{
			BulkOperation operation = context.Operation;
			bool hasOutput = operation.ForceOutput || operation.TableInfo.OutputColumns.Count > 0;
			string text = hasOutput ? MergeUpdateOutputSql : MergeUpdateSql;
			text = text.Replace("@(Model.PrimaryKeyStagingJoin)", BuildPrimaryKeyJoin(context)).Replace("@(Model.ConcurrencyCondition)", BuildConcurrencyCondition(context)).Replace("@(Model.UpdateSetStagingNames)", BuildUpdateSetNames(context))
				.Replace("@(Model.RowNumberCondition)", operation.AllowDuplicateKeys ? "AND DRALAVEL_Row_Number = 1 " : "");
			if (hasOutput)
			{
				text = text.Replace("@(Model.OutputDeleted)", BuildOutputDeletedNames(context)).Replace("@(Model.OutputInserted)", BuildOutputInsertedNames(context));
				text = WrapWithTempOutputTable(context, text, delete: true, insert: true);
			}
			this.cachedMergeUpdate = text;
		}
		command.CommandText = BuildStagingSourceSql(context, command, this.cachedMergeUpdate).Replace("@(Model.DestinationTableName)", context.Operation.TableInfo.DestinationTableName).Replace("@(Model.OutputTableName)", context.BaseTableName + "z")
			.Replace("@(Model.OutputTableNamePK)", context.BaseTableName.Replace(".", "") + "z");
	}

	/// <summary>
	/// This wrapper, the next two and SetDeleteParameters all route to SetBatchParameters; each
	/// must run after the matching build for the same batch.
	/// </summary>
	public void SetMergeUpdateParameters(BulkOperationContext context, DbCommand command)
	{
		SetBatchParameters(context, command);
	}

	public void SetMergeInsertParameters(BulkOperationContext context, DbCommand command)
	{
		SetBatchParameters(context, command);
	}

	public void SetMergeDeleteParameters(BulkOperationContext context, DbCommand command)
	{
		SetBatchParameters(context, command);
	}

	/// <summary>
	/// Picks the setter that matches the staging source BuildStagingSourceSql chose for the same
	/// provider.
	/// </summary>
	public void SetBatchParameters(BulkOperationContext context, DbCommand command)
	{
		if (context.Provider == DatabaseKind.Parameters)
		{
			SetRowParameterValues(context, command);
			return;
		}
		SetIndexRangeParameters(context, command);
	}

	/// <summary>
	/// Writes each row's column values into the parameters of the same names built by
	/// BuildStagingUnionSql, for rows EndIndex to StartIndex. context.Keys must be positioned just
	/// before the batch's first row.
	/// </summary>
	public void SetRowParameterValues(BulkOperationContext context, DbCommand command)
	{
		BulkOperation operation = context.Operation;
		List<ColumnDescriptor> columns = (operation.ActionType == BulkOperationActionType.Update) ? operation.TableInfo.UpdateStagingColumns : operation.TableInfo.StagingColumns;
		for (int index = context.EndIndex; index <= context.StartIndex; index++)
		{
			// Each row consumes one MoveNext, so the range must not run past the rows context.Keys
			// holds.
			context.Keys.MoveNext();
			for (int columnIndex = 0; columnIndex < columns.Count; columnIndex++)
			{
				ColumnDescriptor column = columns[columnIndex];
				string parameterName = "@" + operation.ParameterPrefix + (operation.UseIndexInParameterName ? index : (index - context.EndIndex)) + "_" + columnIndex + operation.CommandParameterSuffix;
				object value = context.Keys.GetValue(column.Accessor);
				// Null becomes DBNull.Value, which ADO.NET needs to send SQL NULL.
				command.Parameters[parameterName].Value = value ?? DBNull.Value;
			}
		}
	}

	/// <summary>
	/// IndexStart gets EndIndex and IndexEnd gets StartIndex, because EndIndex is the lower bound,
	/// as in the row loops. Example: EndIndex 0 and StartIndex 999 select indexes 0 through 999.
	/// </summary>
	public void SetIndexRangeParameters(BulkOperationContext context, DbCommand command)
	{
		string parameterName = "@" + context.Operation.ParameterPrefix + (context.Operation.UseIndexInParameterName ? context.EndIndex + "_" : "") + "IndexStart" + context.Operation.CommandParameterSuffix;
		string parameterName2 = "@" + context.Operation.ParameterPrefix + (context.Operation.UseIndexInParameterName ? context.EndIndex + "_" : "") + "IndexEnd" + context.Operation.CommandParameterSuffix;
		command.Parameters[parameterName].Value = context.EndIndex;
		command.Parameters[parameterName2].Value = context.StartIndex;
	}

	/// <summary>
	/// Sets the range 0 to int.MaxValue, so every staged row with a non-negative index is selected
	/// in one execution.
	/// </summary>
	public void SetUnboundedIndexRange(BulkOperationContext context, DbCommand command)
	{
		string parameterName = "@" + context.Operation.ParameterPrefix + (context.Operation.UseIndexInParameterName ? context.EndIndex + "_" : "") + "IndexStart" + context.Operation.CommandParameterSuffix;
		string parameterName2 = "@" + context.Operation.ParameterPrefix + (context.Operation.UseIndexInParameterName ? context.EndIndex + "_" : "") + "IndexEnd" + context.Operation.CommandParameterSuffix;
		command.Parameters[parameterName].Value = 0;
		command.Parameters[parameterName2].Value = int.MaxValue;
	}

	public void SetDeleteParameters(BulkOperationContext context, DbCommand command)
	{
		SetBatchParameters(context, command);
	}

	/// <summary>
	/// Builds the extra filter placed after WHEN MATCHED. Every piece starts with ' AND ', so it
	/// can follow the row-number condition or stand alone. Example: one concurrency column Version
	/// gives ' AND DestinationTable.Version = StagingTable.Version'.
	/// </summary>
	public string BuildConcurrencyCondition(BulkOperationContext context)
	{
		if (string.IsNullOrEmpty(this.cachedConcurrencyCondition))
		{
			this.cachedConcurrencyCondition = string.Join(" AND ", context.Operation.TableInfo.ConcurrencyColumns.Select((ColumnDescriptor z) => "DestinationTable." + z.Expression + " = StagingTable." + z.SourceName));
			if (!string.IsNullOrEmpty(this.cachedConcurrencyCondition))
			{
				this.cachedConcurrencyCondition = " AND " + this.cachedConcurrencyCondition;
			}
			// The two match-condition lists below apply only to Merge.
			if (context.Operation.ActionType == BulkOperationActionType.Merge)
			{
				if (context.Operation.TableInfo.MatchedAndConditionColumns.Count > 0)
				{
					// Null-safe equality, where NULL on both sides counts as equal, so a
					// key-matched row is touched only when every listed column agrees.
					this.cachedConcurrencyCondition = this.cachedConcurrencyCondition + " AND " + string.Join(" AND ", context.Operation.TableInfo.MatchedAndConditionColumns.Select((ColumnDescriptor z) => string.Format("((DestinationTable.{0} IS NULL AND StagingTable.{1} IS NULL) OR DestinationTable.{0} = StagingTable.{1})", z.Expression, z.SourceName)));
				}
				if (context.Operation.TableInfo.MatchedAndOneNotConditionColumns.Count > 0)
				{
					// An OR of null-safe inequalities, so a key-matched row is touched only when
					// at least one listed column differs; NULL against a non-NULL value counts as
					// different.
					this.cachedConcurrencyCondition = this.cachedConcurrencyCondition + " AND (" + string.Join(" OR ", context.Operation.TableInfo.MatchedAndOneNotConditionColumns.Select((ColumnDescriptor z) => string.Format("((DestinationTable.{0} IS NULL AND StagingTable.{1} IS NOT NULL) OR (DestinationTable.{0} IS NOT NULL AND StagingTable.{1} IS NULL) OR DestinationTable.{0} <> StagingTable.{1})", z.Expression, z.SourceName))) + ")";
				}
			}
		}
		return this.cachedConcurrencyCondition;
	}

	/// <summary>
	/// The insert column list uses the identity-inclusive columns when keep identity applies to the
	/// action. It shares its list and filter with BuildInsertStagingNames, so INSERT column i lines
	/// up with VALUES item i.
	/// </summary>
	public string BuildInsertColumnNames(BulkOperationContext context)
	{
		if (string.IsNullOrEmpty(this.cachedInsertColumnNames))
		{
			BulkOperation operation = context.Operation;
			List<ColumnDescriptor> columns = UsesIdentityInsertColumns(operation) ? operation.TableInfo.InsertColumnsWithIdentity : operation.TableInfo.InsertColumns;
			this.cachedInsertColumnNames = string.Join(", ", columns.Where((ColumnDescriptor z) => IsInsertable(operation, z)).Select((ColumnDescriptor z) => z.Expression));
		}
		return this.cachedInsertColumnNames;
	}

	public string BuildInsertStagingNames(BulkOperationContext context)
	{
		if (string.IsNullOrEmpty(this.cachedInsertStagingNames))
		{
			BulkOperation operation = context.Operation;
			List<ColumnDescriptor> columns = UsesIdentityInsertColumns(operation) ? operation.TableInfo.InsertColumnsWithIdentity : operation.TableInfo.InsertColumns;
			// An InsertFormula replaces the staging value with that SQL expression.
			this.cachedInsertStagingNames = string.Join(", ", columns.Where((ColumnDescriptor z) => IsInsertable(operation, z)).Select((ColumnDescriptor z) => (z.Mapping != null && !string.IsNullOrEmpty(z.Mapping.InsertFormula)) ? z.Mapping.InsertFormula : z.SourceName));
		}
		return this.cachedInsertStagingNames;
	}

	/// <summary>
	/// True when the keep-identity flag for the current action is set; Update and Delete never
	/// qualify.
	/// </summary>
	private static bool UsesIdentityInsertColumns(BulkOperation operation)
	{
		return (operation.ActionType == BulkOperationActionType.Merge && operation.MergeKeepIdentity)
			|| (operation.ActionType == BulkOperationActionType.Synchronize && operation.SynchronizeKeepIdentity)
			|| (operation.ActionType == BulkOperationActionType.Insert && operation.InsertKeepIdentity);
	}

	/// <summary>
	/// Only Merge filters columns, leaving out computed ones and those mapped with
	/// IgnoreOnMergeInsert; other actions insert every listed column.
	/// </summary>
	private static bool IsInsertable(BulkOperation operation, ColumnDescriptor column)
	{
		if (operation.ActionType != BulkOperationActionType.Merge)
		{
			return true;
		}
		if (column.IsComputed)
		{
			return false;
		}
		return column.Mapping == null || !column.Mapping.IgnoreOnMergeInsert;
	}

	public string BuildOutputDeletedNames(BulkOperationContext context)
	{
		if (string.IsNullOrEmpty(this.cachedOutputDeletedNames))
		{
			// Aliases use SourceName, and OUTPUT INTO fills the output table by position, so this
			// order must match the deleted columns in BuildTempTableDefinition.
			this.cachedOutputDeletedNames = string.Join(", ", context.Operation.TableInfo.OutputDeletedColumns.Select((ColumnDescriptor z) => "DELETED." + z.Expression + " AS " + z.SourceName));
			if (string.IsNullOrEmpty(this.cachedOutputDeletedNames))
			{
				// "1" keeps the OUTPUT list valid when there are no deleted columns. It fills the
				// DRALAVEL_Deleted INT column that the temporary table then defines.
				this.cachedOutputDeletedNames = "1";
			}
		}
		return this.cachedOutputDeletedNames;
	}

	/// <summary>
	/// Builds the query that returns keys-only output rows with the full inserted columns, read
	/// from the destination by joining on the output table's keys. Key columns use
	/// MappedColumn.DataTypeName as the column name on both sides.
	/// </summary>
	public string BuildOutputInsertedJoin(BulkOperationContext context)
	{
		if (string.IsNullOrEmpty(this.cachedOutputJoin))
		{
			// Each inserted column comes from the destination side, e.g. 'B.Name AS Name'.
			string text = string.Join(", ", context.Operation.TableInfo.OutputInsertedColumns.Select((ColumnDescriptor z) => "B." + z.Expression + " AS " + z.SourceName));
			string text2 = string.Join(" AND ", context.Operation.TableInfo.OutputKeyColumns.Select((MappedColumn z) => "A." + z.DataTypeName + " = " + "B." + z.DataTypeName));
			this.cachedOutputJoin = OutputJoinSql.Replace("@(Model.OutputInserted)", text).Replace("@(Model.PrimaryKeyStagingJoin)", text2);
		}
		return this.cachedOutputJoin;
	}

	/// <summary>
	/// Keys-only output lists only INSERTED key columns, and the join from BuildOutputInsertedJoin
	/// later adds the rest.
	/// </summary>
	public string BuildOutputInsertedNames(BulkOperationContext context)
	{
		if (string.IsNullOrEmpty(this.cachedOutputInsertedNames))
		{
			this.cachedOutputInsertedNames = context.Operation.TableInfo.OutputKeysOnly ? string.Join(", ", context.Operation.TableInfo.OutputKeyColumns.Select((MappedColumn z) => "INSERTED." + z.DataTypeName)) : string.Join(", ", context.Operation.TableInfo.OutputInsertedColumns.Select((ColumnDescriptor z) => "INSERTED." + z.Expression + " AS " + z.SourceName));
			if (string.IsNullOrEmpty(this.cachedOutputInsertedNames))
			{
				// Same placeholder for inserted columns, filling DRALAVEL_Inserted.
				this.cachedOutputInsertedNames = "1";
			}
		}
		return this.cachedOutputInsertedNames;
	}

	/// <summary>
	/// Builds the CREATE TABLE for an output table, with columns in the order the OUTPUT clauses
	/// write them: [$action], DRALAVEL_Index, deleted, inserted. The result is cached on the first
	/// call, so later calls get the same columns whatever includeDeleted and includeInserted they
	/// pass.
	/// </summary>
	public string BuildTempTableDefinition(BulkOperationContext context, bool includeDeleted, bool includeInserted)
	{
		if (string.IsNullOrEmpty(this.cachedTempTableColumns))
		{
			// With RequiresClusteredIndex the output table also gets the clustered key on
			// DRALAVEL_Index; WrapWithTempOutputTable renames its constraint placeholder.
			string text = context.Operation.TableInfo.DestinationTable.RequiresClusteredIndex ? CreateTempTablePrimaryKeySql : CreateTempTableSql;
			List<string> list = new List<string>();
			list.Add("[$action] VARCHAR(100) NULL");
			list.Add("DRALAVEL_Index INT NULL");
			if (includeDeleted && context.Operation.TableInfo.OutputDeletedColumns != null)
			{
				if (context.Operation.TableInfo.OutputDeletedColumns.Count > 0)
				{
					list.AddRange(context.Operation.TableInfo.OutputDeletedColumns.Select((ColumnDescriptor z) => z.SourceName + " " + z.Column.ColumnName));
				}
				else
				{
					// Receives the '1' written by BuildOutputDeletedNames when there are no
					// deleted columns.
					list.Add("DRALAVEL_Deleted INT NULL");
				}
			}
			if (includeInserted && context.Operation.TableInfo.OutputInsertedColumns != null)
			{
				if (context.Operation.TableInfo.OutputKeysOnly)
				{
					// Keys-only output: each definition is DataTypeName followed by ColumnName,
					// matching the INSERTED key list.
					list.AddRange(context.Operation.TableInfo.OutputKeyColumns.Select((MappedColumn z) => z.DataTypeName + " " + z.ColumnName));
				}
				else if (context.Operation.TableInfo.OutputInsertedColumns.Count > 0)
				{
					list.AddRange(context.Operation.TableInfo.OutputInsertedColumns.Select((ColumnDescriptor z) => z.SourceName + " " + z.Column.ColumnName));
				}
				else
				{
					list.Add("DRALAVEL_Inserted INT NULL");
				}
			}
			this.cachedTempTableColumns = text.Replace("@(Model.TemporaryTableColumnCreate)", string.Join(", ", list));
		}
		return this.cachedTempTableColumns;
	}

	/// <summary>
	/// Returns the drop template with its table name placeholder unfilled; callers rename it to the
	/// output table.
	/// </summary>
	public string BuildDropTableSql(BulkOperationContext context)
	{
		if (string.IsNullOrEmpty(this.cachedDropTableSql))
		{
			this.cachedDropTableSql = DropTempTableSql;
		}
		return this.cachedDropTableSql;
	}

	/// <summary>
	/// Returns SELECT * over the output table, so rows come back in the table's column order.
	/// </summary>
	public string BuildOutputSelectSql(BulkOperationContext context)
	{
		if (string.IsNullOrEmpty(this.cachedOutputJoin))
		{
			this.cachedOutputJoin = SelectOutputTableSql;
		}
		return this.cachedOutputJoin;
	}

	/// <summary>
	/// Builds the ON condition between destination and staging rows from the primary key columns,
	/// with a separate cache per action type so each keeps its own key formula. With more than one
	/// key, each comparison also matches NULL to NULL. Example: keys A and B give
	/// '(DestinationTable.A = StagingTable.A OR (DestinationTable.A IS NULL AND StagingTable.A IS
	/// NULL)) AND' the same for B.
	/// </summary>
	public string BuildPrimaryKeyJoin(BulkOperationContext context)
	{
		List<ColumnDescriptor> keys = context.Operation.TableInfo.PrimaryKeyColumns;
		switch (context.Operation.ActionType)
		{
		// Insert uses no key formula.
		case BulkOperationActionType.Insert:
			if (string.IsNullOrEmpty(this.cachedJoinCondition))
			{
				bool nullSafe = keys.Count > 1;
				this.cachedJoinCondition = string.Join(" AND ", keys.Select((ColumnDescriptor z) => KeyJoin(z, null, nullSafe)));
			}
			return this.cachedJoinCondition;
		case BulkOperationActionType.Update:
			if (string.IsNullOrEmpty(this.cachedUpdateJoinCondition))
			{
				bool nullSafe = keys.Count > 1;
				this.cachedUpdateJoinCondition = string.Join(" AND ", keys.Select((ColumnDescriptor z) => KeyJoin(z, (z.Mapping != null) ? z.Mapping.UpdateKeyFormula : null, nullSafe)));
			}
			return this.cachedUpdateJoinCondition;
		case BulkOperationActionType.Delete:
			if (string.IsNullOrEmpty(this.cachedDeleteJoinCondition))
			{
				bool nullSafe = keys.Count > 1;
				this.cachedDeleteJoinCondition = string.Join(" AND ", keys.Select((ColumnDescriptor z) => KeyJoin(z, (z.Mapping != null) ? z.Mapping.DeleteKeyFormula : null, nullSafe)));
			}
			return this.cachedDeleteJoinCondition;
		case BulkOperationActionType.Merge:
			if (string.IsNullOrEmpty(this.cachedMergeJoinCondition))
			{
				bool nullSafe = keys.Count > 1;
				this.cachedMergeJoinCondition = string.Join(" AND ", keys.Select((ColumnDescriptor z) => KeyJoin(z, (z.Mapping != null) ? z.Mapping.MergeKeyFormula : null, nullSafe)));
			}
			return this.cachedMergeJoinCondition;
		case BulkOperationActionType.Synchronize:
			if (string.IsNullOrEmpty(this.cachedSynchronizeJoinCondition))
			{
				bool nullSafe = keys.Count > 1;
				this.cachedSynchronizeJoinCondition = string.Join(" AND ", keys.Select((ColumnDescriptor z) => KeyJoin(z, (z.Mapping != null) ? z.Mapping.SynchronizeKeyFormula : null, nullSafe)));
			}
			return this.cachedSynchronizeJoinCondition;
		// Any other action type throws.
		default:
			throw new Exception("Unsupported Action!!!");
		}
	}

	/// <summary>
	/// Condition on SubsetColumns for subset deletes. It throws for any action but Synchronize and
	/// uses the synchronize key formulas.
	/// </summary>
	public string BuildPrimaryKeySubsetJoin(BulkOperationContext context)
	{
		if (context.Operation.ActionType != BulkOperationActionType.Synchronize)
		{
			throw new Exception("Unsupported Action!!!");
		}
		if (string.IsNullOrEmpty(this.cachedSubsetJoinCondition))
		{
			List<ColumnDescriptor> keys = context.Operation.TableInfo.SubsetColumns;
			bool nullSafe = keys.Count > 1;
			this.cachedSubsetJoinCondition = string.Join(" AND ", keys.Select((ColumnDescriptor z) => KeyJoin(z, (z.Mapping != null) ? z.Mapping.SynchronizeKeyFormula : null, nullSafe)));
		}
		return this.cachedSubsetJoinCondition;
	}

	/// <summary>
	/// A non-empty formula replaces the staging side and is compared with plain equality; otherwise
	/// nullSafe chooses between the NULL-aware and the plain comparison.
	/// </summary>
	private static string KeyJoin(ColumnDescriptor column, string formula, bool nullSafe)
	{
		if (!string.IsNullOrEmpty(formula))
		{
			return "DestinationTable." + column.Expression + " = " + formula;
		}
		if (nullSafe)
		{
			return "(DestinationTable." + column.Expression + " = StagingTable." + column.SourceName + " OR (DestinationTable." + column.Expression + " IS NULL AND StagingTable." + column.SourceName + " IS NULL))";
		}
		return "DestinationTable." + column.Expression + " = StagingTable." + column.SourceName;
	}

	/// <summary>
	/// Column list for SELECT TOP 0 ... INTO when the staging table is created from the
	/// destination. IsMatched columns become constants and nullable columns CONVERT(INT, 1); others
	/// select their destination expression, which carries its type. Update aliases every case by
	/// SourceName, while other actions alias the constant cases by Expression.
	/// </summary>
	public string BuildTempColumnNames(BulkOperationContext context)
	{
		if (context.Operation.ActionType == BulkOperationActionType.Update)
		{
			if (string.IsNullOrEmpty(this.cachedColumnNames))
			{
				this.cachedColumnNames = string.Join(", ", context.Operation.TableInfo.UpdateStagingColumns.Select((ColumnDescriptor z) =>
				{
					if (z.IsMatched)
					{
						return "0 AS " + z.SourceName;
					}
					if (z.Column != null && z.Column.IsNullableColumn)
					{
						return "CONVERT(INT, 1) AS " + z.SourceName;
					}
					return z.Expression + " AS " + z.SourceName;
				}));
			}
			return this.cachedColumnNames;
		}
		if (string.IsNullOrEmpty(this.cachedSourceColumnNames))
		{
			this.cachedSourceColumnNames = string.Join(", ", context.Operation.TableInfo.StagingColumns.Select((ColumnDescriptor z) =>
			{
				if (z.IsMatched)
				{
					return "1 AS " + z.Expression;
				}
				if (z.Column != null && z.Column.IsNullableColumn)
				{
					return "CONVERT(INT, 1) AS " + z.Expression;
				}
				return z.Expression + " AS " + z.SourceName;
			}));
		}
		return this.cachedSourceColumnNames;
	}

	/// <summary>
	/// Column definitions for the staging table's CREATE TABLE, each being SourceName followed by
	/// Column.ColumnName. The column list follows the action as in BuildStagingUnionSql, so staged
	/// columns and parameter rows share names.
	/// </summary>
	public string BuildTempTableColumnDefinitions(BulkOperationContext context)
	{
		if (context.Operation.ActionType == BulkOperationActionType.Update)
		{
			if (string.IsNullOrEmpty(this.cachedColumnNames))
			{
				this.cachedColumnNames = string.Join(", ", context.Operation.TableInfo.UpdateStagingColumns.Select((ColumnDescriptor z) => z.SourceName + " " + z.Column.ColumnName));
			}
			return this.cachedColumnNames;
		}
		if (string.IsNullOrEmpty(this.cachedSourceColumnNames))
		{
			this.cachedSourceColumnNames = string.Join(", ", context.Operation.TableInfo.StagingColumns.Select((ColumnDescriptor z) => z.SourceName + " " + z.Column.ColumnName));
		}
		return this.cachedSourceColumnNames;
	}

	/// <summary>
	/// Builds the SET list for the MATCHED update. For Merge, IsSpecial columns and those mapped
	/// with IgnoreOnMergeUpdate are skipped.
	/// </summary>
	public string BuildUpdateSetNames(BulkOperationContext context)
	{
		if (string.IsNullOrEmpty(this.cachedUpdateSetNames))
		{
			BulkOperation operation = context.Operation;
			this.cachedUpdateSetNames = string.Join(", ", operation.TableInfo.UpdateColumns.Where((ColumnDescriptor z) =>
			{
				if (operation.ActionType != BulkOperationActionType.Merge)
				{
					return true;
				}
				if (z.IsSpecial)
				{
					return false;
				}
				return z.Mapping == null || !z.Mapping.IgnoreOnMergeUpdate;
			}).Select((ColumnDescriptor z) =>
			{
				// IgnoreNull keeps the destination value when the staging value is NULL: 'Name =
				// ISNULL(StagingTable.Name, DestinationTable.Name)'.
				if (z.Mapping != null && z.Mapping.FormulaType == ColumnMappingFormulaType.IgnoreNull)
				{
					return z.Expression + " = ISNULL(StagingTable." + z.SourceName + ", DestinationTable." + z.Expression + ")";
				}
				// An UpdateFormula replaces the staging value; IgnoreNull is checked first and
				// takes precedence.
				if (z.Mapping != null && !string.IsNullOrEmpty(z.Mapping.UpdateFormula))
				{
					return z.Expression + " = " + z.Mapping.UpdateFormula;
				}
				return z.Expression + " = StagingTable." + z.SourceName;
			}));
		}
		return this.cachedUpdateSetNames;
	}
}
