/*
 * Builds bulk delete, insert and update SQL by filling text templates. AppendDeleteCommand,
 * AppendInsertCommand, AppendUpdateCommand and AppendUpdateOnlyCommand each pick a template from
 * the operation's flags and replace its placeholders with the table name, key join, column lists
 * and a staging table. The staging table is one parameterized SELECT per source row, joined with
 * UNION ALL, and the result is appended to the command text. BuildStagingSql creates the
 * parameters without values; BindParameters later fills them from the context's Keys using the
 * same name formula, so the Append step must run first for the same row range. Column lists and
 * join conditions are cached in instance fields on first use and reused by later calls.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Text;
using GarbeNia;

/// <summary>
/// Holds the SQL templates and the fragment caches. A cache is filled from whatever context arrives
/// first and is then reused, so a later context with different columns still gets the fragments
/// built for the first one.
/// </summary>
internal class BulkSqlBuilder2
{
	/// <summary>
	/// Mapping XML with placeholders for the destination table name, the entity type and the column
	/// mapping elements.
	/// </summary>
	internal const string MappingXmlTemplate = @"<?xml version=""1.0"" encoding=""utf-8"" ?>
<Database Name=""Example_Database"" xmlns=""http://schemas.microsoft.com/linqtosql/mapping/2007"">
	<Table Name=""@(Model.DestinationTableName)"" Member=""@(Model.EntityType)"">
		<Type Name=""@(Model.EntityType)"">
			@(Model.ColumnMappings)
		</Type>
	</Table>
</Database>";

	/// <summary>
	/// Deletes each destination row that matches a staging row on the key join; no result set is
	/// produced.
	/// </summary>
	internal const string DeleteOnlyScript = @"DELETE  DestinationTable
FROM @(Model.DestinationTableName) AS DestinationTable
INNER JOIN (
@(Model.StagingTable)
) AS StagingTable
ON @(Model.PrimaryKeyStagingJoin)
;";

	/// <summary>
	/// Reads the old values of the matched rows before the DELETE, because the join finds nothing
	/// afterwards; each output row carries the staging row's DRALAVEL_Index and the literal
	/// 'DELETE'.
	/// </summary>
	internal const string DeleteWithOutputScript = @"SELECT StagingTable.DRALAVEL_Index, 'DELETE' AS $action, @(Model.OutputDeleted)
FROM @(Model.DestinationTableName) AS DestinationTable
INNER JOIN (
@(Model.StagingTable)
) AS StagingTable
ON @(Model.PrimaryKeyStagingJoin);

DELETE  DestinationTable
FROM @(Model.DestinationTableName) AS DestinationTable
INNER JOIN (
@(Model.StagingTable)
) AS StagingTable
ON @(Model.PrimaryKeyStagingJoin)
;";
	/// <summary>
	/// Inserts the staging rows through INSERT ... SELECT over the explicit column list, returning
	/// no rows.
	/// </summary>
	internal const string InsertScript = @"INSERT  INTO @(Model.DestinationTableName)
(@(Model.InsertColumnNames))
SELECT  @(Model.InsertStagingNames)
FROM    (
@(Model.StagingTable)
) AS StagingTable;
";
	/// <summary>
	/// Inserts in DRALAVEL_Index order, then reads the new rows back by identity range.
	/// LAST_INSERT_ID() gives the first generated id and row_count() the number of rows inserted,
	/// so a first id of 100 with 3 rows returns ids 100 to 102. This relies on those ids being
	/// consecutive.
	/// </summary>
	internal const string InsertWithIdentityOutputScript = @"
INSERT  INTO @(Model.DestinationTableName)
(@(Model.InsertColumnNames))
SELECT  @(Model.InsertStagingNames)
FROM    (
@(Model.StagingTable)
) AS StagingTable
ORDER BY DRALAVEL_Index;

SELECT  @(Model.IdentityColumnName) AS DRALAVEL_Index,
        'INSERT' AS $action,
        @(Model.OutputInserted)
FROM     @(Model.DestinationTableName) AS DestinationTable
WHERE   @(Model.IdentityColumnName) >= LAST_INSERT_ID()
        AND @(Model.IdentityColumnName)  < LAST_INSERT_ID() + row_count()
ORDER BY @(Model.IdentityColumnName);
";
	/// <summary>
	/// Same insert and read-back as the identity output script, wrapped in LOCK TABLES. The alias
	/// DestinationTable is locked separately because MySQL requires every alias used under a lock
	/// to be listed.
	/// </summary>
	internal const string InsertWithTableLockScript = @"LOCK TABLES @(Model.DestinationTableName) WRITE, @(Model.DestinationTableName) AS DestinationTable READ;

INSERT  INTO @(Model.DestinationTableName)
(@(Model.InsertColumnNames))
SELECT  @(Model.InsertStagingNames)
FROM    (
@(Model.StagingTable)
) AS StagingTable
ORDER BY DRALAVEL_Index;

SELECT  @(Model.IdentityColumnName) AS DRALAVEL_Index,
        'INSERT' AS $action,
        @(Model.OutputInserted)
FROM     @(Model.DestinationTableName) AS DestinationTable
WHERE   @(Model.IdentityColumnName) >= LAST_INSERT_ID()
        AND @(Model.IdentityColumnName)  < LAST_INSERT_ID() + row_count()
ORDER BY @(Model.IdentityColumnName);

UNLOCK TABLES;
";
	/// <summary>
	/// Used for mappings with no insert columns: inserts one all-default row per source row, using
	/// the "()" list built in AppendInsertCommand.
	/// </summary>
	internal const string InsertValuesScript = @"INSERT  INTO @(Model.DestinationTableName)
VALUES @(Model.EmptyValueList)
;";
	/// <summary>
	/// Default-row insert followed by the same identity-range read-back as the column insert.
	/// </summary>
	internal const string InsertValuesIdentityOutputScript = @"
INSERT  INTO @(Model.DestinationTableName)
VALUES @(Model.EmptyValueList);

SELECT  @(Model.IdentityColumnName) AS DRALAVEL_Index,
        'INSERT' AS $action,
        @(Model.OutputInserted)
FROM     @(Model.DestinationTableName) AS DestinationTable
WHERE   @(Model.IdentityColumnName) >= LAST_INSERT_ID()
        AND @(Model.IdentityColumnName)  < LAST_INSERT_ID() + row_count()
ORDER BY @(Model.IdentityColumnName);
";
	/// <summary>
	/// Locked form of the default-row insert with read-back, released by UNLOCK TABLES at the end.
	/// </summary>
	internal const string InsertValuesLockScript = @"LOCK TABLES @(Model.DestinationTableName) WRITE, @(Model.DestinationTableName) AS DestinationTable READ;

INSERT  INTO @(Model.DestinationTableName)
VALUES @(Model.EmptyValueList);

SELECT  @(Model.IdentityColumnName) AS DRALAVEL_Index,
        'INSERT' AS $action,
        @(Model.OutputInserted)
FROM     @(Model.DestinationTableName) AS DestinationTable
WHERE   @(Model.IdentityColumnName) >= LAST_INSERT_ID()
        AND @(Model.IdentityColumnName)  < LAST_INSERT_ID() + row_count()
ORDER BY @(Model.IdentityColumnName);

UNLOCK TABLES;
";
	/// <summary>
	/// Updates the matched destination rows from the staging values with a multi-table UPDATE join.
	/// </summary>
	internal const string UpdateScript = @"UPDATE  @(Model.DestinationTableName) AS DestinationTable
INNER JOIN (
@(Model.StagingTable)
) AS StagingTable
ON @(Model.PrimaryKeyStagingJoin)
SET     @(Model.UpdateSetStagingNames)
;";
	/// <summary>
	/// Updates first and then selects the joined rows, so the output shows the new values.
	/// </summary>
	internal const string UpdateWithOutputScript = @"UPDATE  @(Model.DestinationTableName) AS DestinationTable
INNER JOIN (
@(Model.StagingTable)
) AS StagingTable
ON @(Model.PrimaryKeyStagingJoin)
SET     @(Model.UpdateSetStagingNames);

SELECT StagingTable.DRALAVEL_Index, 'UPDATE' AS $action, @(Model.OutputInserted)
FROM @(Model.DestinationTableName) AS DestinationTable
INNER JOIN (
@(Model.StagingTable)
) AS StagingTable
ON @(Model.PrimaryKeyStagingJoin)
;";

	/// <summary>
	/// Brackets the UPDATE with two SELECTs: the first returns old values through OutputDeleted,
	/// the second new values through OutputInserted, both tagged 'UPDATE'.
	/// </summary>
	internal const string UpdateDeleteOutputScript = @"SELECT StagingTable.DRALAVEL_Index, 'UPDATE' AS $action, @(Model.OutputDeleted)
FROM @(Model.DestinationTableName) AS DestinationTable
INNER JOIN (
@(Model.StagingTable)
) AS StagingTable
ON @(Model.PrimaryKeyStagingJoin);

UPDATE  @(Model.DestinationTableName) AS DestinationTable
INNER JOIN (
@(Model.StagingTable)
) AS StagingTable
ON @(Model.PrimaryKeyStagingJoin)
SET     @(Model.UpdateSetStagingNames);

SELECT StagingTable.DRALAVEL_Index, 'UPDATE' AS $action, @(Model.OutputInserted)
FROM @(Model.DestinationTableName) AS DestinationTable
INNER JOIN (
@(Model.StagingTable)
) AS StagingTable
ON @(Model.PrimaryKeyStagingJoin);
";
	/// <summary>
	/// Upsert in two steps. The UPDATE changes rows whose keys already exist, then the INSERT adds
	/// only staging rows for which NOT EXISTS finds no destination row with the same key, so no key
	/// is written twice.
	/// </summary>
	internal const string UpdateThenInsertScript = @"UPDATE  @(Model.DestinationTableName) AS DestinationTable
INNER JOIN (
@(Model.StagingTable)
) AS StagingTable
ON @(Model.PrimaryKeyStagingJoin)
SET     @(Model.UpdateSetStagingNames);

INSERT  INTO @(Model.DestinationTableName)
(@(Model.InsertColumnNames))
SELECT  @(Model.InsertStagingNames)
FROM    (
@(Model.StagingTable)
) AS StagingTable
WHERE NOT EXISTS (SELECT 1 FROM @(Model.DestinationTableName) AS DestinationTable WHERE 
    @(Model.PrimaryKeyStagingJoin)
)
;";
	/// <summary>
	/// Upsert with output. Old values are read before the update, then the update and insert run. A
	/// single UNION ALL result follows, with updated rows tagged 'UPDATE' and rows in the new
	/// identity range tagged 'INSERT', sorted by DRALAVEL_Index.
	/// </summary>
	internal const string UpdateThenInsertWithOutputScript = @"SELECT StagingTable.DRALAVEL_Index, 'UPDATE' AS $action, @(Model.OutputDeleted)
FROM @(Model.DestinationTableName) AS DestinationTable
INNER JOIN (
@(Model.StagingTable)
) AS StagingTable
ON @(Model.PrimaryKeyStagingJoin);

UPDATE  @(Model.DestinationTableName) AS DestinationTable
INNER JOIN (
@(Model.StagingTable)
) AS StagingTable
ON @(Model.PrimaryKeyStagingJoin)
SET     @(Model.UpdateSetStagingNames);

INSERT  INTO @(Model.DestinationTableName)
(@(Model.InsertColumnNames))
SELECT  @(Model.InsertStagingNames)
FROM    (
@(Model.StagingTable)
) AS StagingTable
WHERE NOT EXISTS (SELECT 1 FROM @(Model.DestinationTableName) AS DestinationTable WHERE 
    @(Model.PrimaryKeyStagingJoin)
);

SELECT StagingTable.DRALAVEL_Index, 'UPDATE' AS $action, @(Model.OutputInserted)
FROM @(Model.DestinationTableName) AS DestinationTable
INNER JOIN (
@(Model.StagingTable)
) AS StagingTable
ON @(Model.PrimaryKeyStagingJoin)
UNION ALL
SELECT  @(Model.IdentityColumnName) AS DRALAVEL_Index,
        'INSERT' AS $action,
        @(Model.OutputInserted)
FROM     @(Model.DestinationTableName) AS DestinationTable
WHERE   @(Model.IdentityColumnName) >= LAST_INSERT_ID()
        AND @(Model.IdentityColumnName)  < LAST_INSERT_ID() + row_count()
ORDER BY DRALAVEL_Index;
";
	/// <summary>
	/// Same steps, but the insert and its identity read-back run inside LOCK TABLES; the update and
	/// its before and after SELECTs run before the lock is taken.
	/// </summary>
	internal const string UpdateThenInsertLockedScript = @"SELECT StagingTable.DRALAVEL_Index, 'UPDATE' AS $action, @(Model.OutputDeleted)
FROM @(Model.DestinationTableName) AS DestinationTable
INNER JOIN (
@(Model.StagingTable)
) AS StagingTable
ON @(Model.PrimaryKeyStagingJoin);

UPDATE  @(Model.DestinationTableName) AS DestinationTable
INNER JOIN (
@(Model.StagingTable)
) AS StagingTable
ON @(Model.PrimaryKeyStagingJoin)
SET     @(Model.UpdateSetStagingNames);

SELECT StagingTable.DRALAVEL_Index, 'UPDATE' AS $action, @(Model.OutputInserted)
FROM @(Model.DestinationTableName) AS DestinationTable
INNER JOIN (
@(Model.StagingTable)
) AS StagingTable
ON @(Model.PrimaryKeyStagingJoin);

LOCK TABLES @(Model.DestinationTableName) WRITE, @(Model.DestinationTableName) AS DestinationTable WRITE;

INSERT  INTO @(Model.DestinationTableName)
(@(Model.InsertColumnNames))
SELECT  @(Model.InsertStagingNames)
FROM    (
@(Model.StagingTable)
) AS StagingTable
WHERE NOT EXISTS (SELECT 1 FROM @(Model.DestinationTableName) AS DestinationTable WHERE 
    @(Model.PrimaryKeyStagingJoin)
)
ORDER BY DRALAVEL_Index;

SELECT  @(Model.IdentityColumnName) AS DRALAVEL_Index,
        'INSERT' AS $action,
        @(Model.OutputInserted)
FROM     @(Model.DestinationTableName) AS DestinationTable
WHERE   @(Model.IdentityColumnName) >= LAST_INSERT_ID()
        AND @(Model.IdentityColumnName)  < LAST_INSERT_ID() + row_count()
ORDER BY DRALAVEL_Index;

UNLOCK TABLES;
";
	/// <summary>
	/// Upsert that returns only new values: after the update and insert, a UNION ALL of the joined
	/// rows and the identity range, with no old-value SELECT.
	/// </summary>
	internal const string UpdateThenInsertUnionScript = @"
UPDATE  @(Model.DestinationTableName) AS DestinationTable
INNER JOIN (
@(Model.StagingTable)
) AS StagingTable
ON @(Model.PrimaryKeyStagingJoin)
SET     @(Model.UpdateSetStagingNames);

INSERT  INTO @(Model.DestinationTableName)
(@(Model.InsertColumnNames))
SELECT  @(Model.InsertStagingNames)
FROM    (
@(Model.StagingTable)
) AS StagingTable
WHERE NOT EXISTS (SELECT 1 FROM @(Model.DestinationTableName) AS DestinationTable WHERE 
    @(Model.PrimaryKeyStagingJoin)
);

SELECT StagingTable.DRALAVEL_Index, 'UPDATE' AS $action, @(Model.OutputInserted)
FROM @(Model.DestinationTableName) AS DestinationTable
INNER JOIN (
@(Model.StagingTable)
) AS StagingTable
ON @(Model.PrimaryKeyStagingJoin)
UNION ALL
SELECT  @(Model.IdentityColumnName) AS DRALAVEL_Index,
        'INSERT' AS $action,
        @(Model.OutputInserted)
FROM     @(Model.DestinationTableName) AS DestinationTable
WHERE   @(Model.IdentityColumnName) >= LAST_INSERT_ID()
        AND @(Model.IdentityColumnName)  < LAST_INSERT_ID() + row_count()
ORDER BY DRALAVEL_Index;
";
	/// <summary>
	/// Locked form of the union upsert; updated rows are selected before locking and inserted rows
	/// inside the lock.
	/// </summary>
	internal const string UpdateThenInsertUnionLockedScript = @"
UPDATE  @(Model.DestinationTableName) AS DestinationTable
INNER JOIN (
@(Model.StagingTable)
) AS StagingTable
ON @(Model.PrimaryKeyStagingJoin)
SET     @(Model.UpdateSetStagingNames);

SELECT StagingTable.DRALAVEL_Index, 'UPDATE' AS $action, @(Model.OutputInserted)
FROM @(Model.DestinationTableName) AS DestinationTable
INNER JOIN (
@(Model.StagingTable)
) AS StagingTable
ON @(Model.PrimaryKeyStagingJoin);

LOCK TABLES @(Model.DestinationTableName) WRITE, @(Model.DestinationTableName) AS DestinationTable WRITE;

INSERT  INTO @(Model.DestinationTableName)
(@(Model.InsertColumnNames))
SELECT  @(Model.InsertStagingNames)
FROM    (
@(Model.StagingTable)
) AS StagingTable
WHERE NOT EXISTS (SELECT 1 FROM @(Model.DestinationTableName) AS DestinationTable WHERE 
    @(Model.PrimaryKeyStagingJoin)
)
ORDER BY DRALAVEL_Index;

SELECT  @(Model.IdentityColumnName) AS DRALAVEL_Index,
        'INSERT' AS $action,
        @(Model.OutputInserted)
FROM     @(Model.DestinationTableName) AS DestinationTable
WHERE   @(Model.IdentityColumnName) >= LAST_INSERT_ID()
        AND @(Model.IdentityColumnName)  < LAST_INSERT_ID() + row_count()
ORDER BY DRALAVEL_Index;

UNLOCK TABLES;
";
	/// <summary>
	/// MERGE that inserts only the staging rows without a key match and leaves matched rows
	/// unchanged.
	/// </summary>
	internal const string MergeInsertScript = @"MERGE INTO @(Model.DestinationTableName) WITH (HOLDLOCK) AS DestinationTable
USING
(
@(Model.StagingTable)
) AS StagingTable
ON @(Model.PrimaryKeyStagingJoin)
WHEN NOT MATCHED THEN
    INSERT ( @(Model.InsertColumnNames) )
    VALUES ( @(Model.InsertStagingNames) )
;";
	/// <summary>
	/// Same MERGE with an OUTPUT clause returning $action, the staging index and the deleted and
	/// inserted column lists.
	/// </summary>
	internal const string MergeInsertWithOutputScript = @"MERGE INTO @(Model.DestinationTableName) WITH (HOLDLOCK) AS DestinationTable
USING
(
@(Model.StagingTable)
) AS StagingTable
ON @(Model.PrimaryKeyStagingJoin)
WHEN NOT MATCHED THEN
    INSERT ( @(Model.InsertColumnNames) )
    VALUES ( @(Model.InsertStagingNames) )
OUTPUT
    $action,
    StagingTable.DRALAVEL_Index,
    @(Model.OutputDeleted),
    @(Model.OutputInserted)
;";

	/// <summary>
	/// Fragment caches, each filled by its getter on first use. An empty string counts as not yet
	/// built, so a fragment that comes out empty is rebuilt on every call.
	/// </summary>
	public string InsertColumnNamesCache;
	public string InsertStagingNamesCache;
	public string OutputDeletedCache;
	public string OutputInsertedCache;

	/// <summary>
	/// Join caches are kept per action type because each action may use its own key expression
	/// override.
	/// </summary>
	public string DeleteJoinCache;
	public string MergeJoinCache;
	public string PrimaryKeyJoinCache;
	public string SynchronizeJoinCache;
	public string SpareCacheOne;
	public string SpareCacheTwo;
	public string UpdateSetCache;

	/// <summary>
	/// Called for every parameter BuildStagingSql creates, with the column's provider type; assign
	/// another delegate to apply that type differently.
	/// </summary>
	public Action<DbParameter, object> parameterValueSetter = ProviderParameterSetters.SetMySqlDbType;

	/// <summary>
	/// Appends a DELETE for the current row range, choosing the output script when the operation
	/// asks for output.
	/// </summary>
	public void AppendDeleteCommand(BulkOperationContext ei, DbCommand command)
	{
		BulkOperation operation = ei.Operation;
		bool useOutput = operation.UseOutput;

		string cmd;
		if (useOutput)
		{
			cmd = BulkSqlBuilder2.DeleteWithOutputScript;
		}
		else
		{
			cmd = BulkSqlBuilder2.DeleteOnlyScript;
		}

		// Placeholders are filled before the staging SQL. The row-number condition is added only
		// when a parent-to-child mapping exists and is erased otherwise.
		cmd = cmd.Replace("@(Model.DestinationTableName)", operation.MappingInfo.FormattedTableName)
			.Replace("@(Model.PrimaryKeyStagingJoin)", this.GetPrimaryKeyJoin(ei))
			.Replace("@(Model.RowNumberCondition)", operation.HasParentToChildMapping ? "AND DRALAVEL_Row_Number = 1 " : "");

		// String.Replace changes every occurrence, so both staging subqueries in the output script
		// get the same text and share one set of parameters.
		cmd = PrepareStagingSql(ei, command, cmd);

		// Only the output script contains an OutputDeleted placeholder.
		if (useOutput)
		{
			cmd = cmd.Replace("@(Model.OutputDeleted)", this.GetOutputDeletedColumns(ei));
		}

		// The text is appended rather than assigned, so several commands can build up in one
		// DbCommand.
		command.CommandText += cmd;
	}

	/// <summary>
	/// Appends an INSERT for the current row range; the template depends on whether output is
	/// needed, whether a transaction is set and whether any insert columns exist.
	/// </summary>
	public void AppendInsertCommand(BulkOperationContext ei, DbCommand command)
	{
		BulkOperation operation = ei.Operation;

		// Output is needed when it is requested explicitly or when the mapping has output columns.
		bool hasOutput = operation.UseOutput || operation.MappingInfo.OutputColumns.Count > 0;
		// Without a transaction the locked templates are used. In MySQL, LOCK TABLES would
		// implicitly commit an open transaction, so the unlocked identity scripts are chosen when
		// one is set.
		bool hasTransaction = operation.Transaction != null;
		bool hasInsertColumns = operation.MappingInfo.InsertColumns.Count > 0;

		string cmd;
		if (hasInsertColumns)
		{
			if (hasOutput)
				cmd = hasTransaction ? BulkSqlBuilder2.InsertWithIdentityOutputScript : BulkSqlBuilder2.InsertWithTableLockScript;
			else
				cmd = BulkSqlBuilder2.InsertScript;
		}
		else
		{
			if (hasOutput)
				cmd = hasTransaction ? BulkSqlBuilder2.InsertValuesIdentityOutputScript : BulkSqlBuilder2.InsertValuesLockScript;
			else
				cmd = BulkSqlBuilder2.InsertValuesScript;
		}

		cmd = cmd.Replace("@(Model.DestinationTableName)", operation.MappingInfo.FormattedTableName)
				.Replace("@(Model.InsertColumnNames)", this.GetInsertColumnNames(ei))
				.Replace("@(Model.InsertStagingNames)", this.GetInsertStagingNames(ei));

		// Parameters are created even for the values templates, which contain no staging SQL, so
		// BindParameters still finds every name it sets.
		cmd = PrepareStagingSql(ei, command, cmd);

		// Same test as hasInsertColumns; the values templates need one "()" per row.
		if (operation.MappingInfo.InsertColumns.Count == 0)
		{
			// Rows run from EndIndex up to StartIndex inclusive, so EndIndex 3 and StartIndex 5
			// give 3 and the list "(), (), ()". When StartIndex is below EndIndex the count is
			// zero or less and the list stays empty.
			int count = ei.StartIndex - ei.EndIndex + 1;

			var sb = new StringBuilder();
			for (int i = 0; i < count; i++)
			{
				if (i > 0)
					sb.Append(", ");
				sb.Append("()");
			}

			cmd = cmd.Replace("@(Model.EmptyValueList)", sb.ToString());
		}

		// The identity column is read only here, so IdentityColumn must be set whenever output is
		// needed.
		if (hasOutput)
		{
			cmd = cmd.Replace("@(Model.OutputInserted)", this.GetOutputInsertedColumns(ei))
				.Replace("@(Model.IdentityColumnName)", operation.MappingInfo.IdentityColumn.Column.Name);
		}

		command.CommandText += cmd;
	}

	/// <summary>
	/// Appends an upsert that updates matching rows and then inserts the missing ones; the output
	/// variant is chosen by UseOutput, the output columns and the transaction.
	/// </summary>
	public void AppendUpdateCommand(BulkOperationContext ei, DbCommand command)
	{
		BulkOperation operation = ei.Operation;

		bool hasOutputColumns = operation.MappingInfo.OutputColumns.Count > 0;
		bool useOutput = operation.UseOutput;
		bool hasTransaction = operation.Transaction != null;

		// UseOutput picks the scripts that also return old values, output columns alone pick the
		// union scripts with new values only, and neither picks the plain upsert.
		string cmd;
		if (useOutput)
			cmd = hasTransaction ? BulkSqlBuilder2.UpdateThenInsertWithOutputScript : BulkSqlBuilder2.UpdateThenInsertLockedScript;
		else if (hasOutputColumns)
			cmd = hasTransaction ? BulkSqlBuilder2.UpdateThenInsertUnionScript : BulkSqlBuilder2.UpdateThenInsertUnionLockedScript;
		else
			cmd = BulkSqlBuilder2.UpdateThenInsertScript;

		// GetPrimaryKeyJoin throws for action types other than Update, Delete, Merge and
		// Synchronize, so this method works only under those.
		cmd = cmd.Replace("@(Model.DestinationTableName)", operation.MappingInfo.FormattedTableName)
			.Replace("@(Model.PrimaryKeyStagingJoin)", this.GetPrimaryKeyJoin(ei))
			.Replace("@(Model.UpdateSetStagingNames)", this.GetUpdateSetStagingNames(ei))
			.Replace("@(Model.InsertColumnNames)", this.GetInsertColumnNames(ei))
			.Replace("@(Model.InsertStagingNames)", this.GetInsertStagingNames(ei))
			.Replace("@(Model.RowNumberCondition)", operation.HasParentToChildMapping ? "AND DRALAVEL_Row_Number = 1 " : "");

		cmd = PrepareStagingSql(ei, command, cmd);

		// Output placeholders are filled after the staging SQL, in every template that returns
		// rows.
		if (hasOutputColumns || useOutput)
		{
			cmd = cmd.Replace("@(Model.OutputDeleted)", this.GetOutputDeletedColumns(ei))
				.Replace("@(Model.OutputInserted)", this.GetOutputInsertedColumns(ei))
				.Replace("@(Model.IdentityColumnName)", operation.MappingInfo.IdentityColumn.Column.Name);
		}

		command.CommandText += cmd;
	}

	/// <summary>
	/// Wrapper around BuildStagingSql, used by every Append method that expands a staging table.
	/// </summary>
	public string PrepareStagingSql(BulkOperationContext ei, DbCommand command, string cmd)
	{
		cmd = BuildStagingSql(ei, command, cmd);

		return cmd;
	}

	/// <summary>
	/// Expands the staging placeholder into one SELECT per row and adds a matching parameter,
	/// without a value, for each row and column.
	/// </summary>
	public string BuildStagingSql(BulkOperationContext ei, DbCommand command, string cmd)
	{
		BulkOperation operation = ei.Operation;

		// Delete stages only its own column set; every other action stages StagingColumns.
		List<ColumnDescriptor> ucm;
		if (ei.Operation.ActionType == BulkOperationActionType.Delete)
			ucm = operation.MappingInfo.DeleteColumns;
		else
			ucm = operation.MappingInfo.StagingColumns;

		List<string> selects = new List<string>();

		// Index runs from EndIndex up to StartIndex inclusive.
		int index = ei.EndIndex;
		while (index <= ei.StartIndex)
		{
			List<string> values = new List<string>();
			for (int i = 0; i < ucm.Count; i++)
			{
				var mp = ucm[i];
				// Name format is "@" + CommandName + row part + "_" + column position + suffix.
				// With CommandName "Cmd", EndIndex 10, row 11, column 2 and no suffix, it gives
				// "@Cmd1_2", or "@Cmd11_2" when FixSqlCommandMaxParameter uses the absolute index.
				// BindParameters repeats this formula, so both must change together.
				string paraName = "@" + ei.Operation.CommandName + (ei.Operation.FixSqlCommandMaxParameter ? index + "_" : (index - ei.EndIndex) + "_") + i + ei.Operation.CommandParameterSuffix;

				values.Add(paraName + " AS " + mp.SourceName);

				// No value is set here; BindParameters assigns it later by name.
				DbParameter parameter = command.CreateParameter();
				parameter.ParameterName = paraName;
				this.parameterValueSetter(parameter, mp.Column.ProviderType);
				parameter.Size = mp.Column.Size;
				command.Parameters.Add(parameter);
			}

			selects.Add("SELECT " + string.Join(", ", values));
			index++;
		}

		// With two rows and columns A and B, this gives "SELECT @Cmd0_0 AS A, @Cmd0_1 AS B", a
		// newline, then "UNION ALL SELECT @Cmd1_0 AS A, @Cmd1_1 AS B". With no rows the result is
		// an empty string.
		string stagingTable = string.Join(Environment.NewLine + "UNION ALL ", selects);

		cmd = cmd.Replace("@(Model.StagingTable)", stagingTable);

		return cmd;
	}

	/// <summary>
	/// Throws a general Exception with the message "Unsupported" for any arguments.
	/// </summary>
	public void ThrowUnsupported(BulkOperationContext ei, DbCommand command)
	{
		throw new Exception("Unsupported");
	}

	/// <summary>
	/// Appends an UPDATE without the insert step. UseOutput returns old and new values, while
	/// output columns alone return only new values.
	/// </summary>
	public void AppendUpdateOnlyCommand(BulkOperationContext ei, DbCommand command)
	{
		BulkOperation operation = ei.Operation;

		bool hasOutputColumns = operation.MappingInfo.OutputColumns.Count > 0;
		bool useOutput = operation.UseOutput;

		string cmd;
		if (useOutput)
			cmd = BulkSqlBuilder2.UpdateDeleteOutputScript;
		else if (hasOutputColumns)
			cmd = BulkSqlBuilder2.UpdateWithOutputScript;
		else
			cmd = BulkSqlBuilder2.UpdateScript;

		cmd = cmd.Replace("@(Model.DestinationTableName)", operation.MappingInfo.FormattedTableName)
			.Replace("@(Model.PrimaryKeyStagingJoin)", this.GetPrimaryKeyJoin(ei))
			.Replace("@(Model.UpdateSetStagingNames)", this.GetUpdateSetStagingNames(ei))
			.Replace("@(Model.RowNumberCondition)", operation.HasParentToChildMapping ? "AND DRALAVEL_Row_Number = 1 " : "");

		cmd = PrepareStagingSql(ei, command, cmd);

		// The identity placeholder is not replaced because none of these three update templates
		// reads an identity range.
		if (useOutput || hasOutputColumns)
		{
			cmd = cmd.Replace("@(Model.OutputDeleted)", this.GetOutputDeletedColumns(ei))
				.Replace("@(Model.OutputInserted)", this.GetOutputInsertedColumns(ei));
		}

		command.CommandText += cmd;
	}

	/// <summary>
	/// Merge, synchronize, insert-or-update and default actions add no SQL here and only bind
	/// values, so their command text and parameters must already exist.
	/// </summary>
	public void AppendMergeCommand(BulkOperationContext ei, DbCommand command)
	{
		AppendDataCommand(ei, command);
	}

	public void AppendSynchronizeCommand(BulkOperationContext ei, DbCommand command)
	{
		AppendDataCommand(ei, command);
	}

	public void AppendInsertOrUpdateCommand(BulkOperationContext ei, DbCommand command)
	{
		AppendDataCommand(ei, command);
	}

	/// <summary>
	/// Shared entry point for the actions that only bind values.
	/// </summary>
	public void AppendDataCommand(BulkOperationContext ei, DbCommand command)
	{
		BindParameters(ei, command);
	}

	/// <summary>
	/// Moves the source values into the command parameters and, for the Synchronize action, stores the key values in the result DataTable.
	/// </summary>
	public void BindParameters(BulkOperationContext ei, DbCommand command)
	{
		// Uses the same column-set choice as BuildStagingSql, because parameter names include the
		// column position.
		BulkOperation operation = ei.Operation;

		List<ColumnDescriptor> ucm;
		if (ei.Operation.ActionType == BulkOperationActionType.Delete)
			ucm = operation.MappingInfo.DeleteColumns;
		else
			ucm = operation.MappingInfo.StagingColumns;

		int i;

		// Synchronize also adds one result row per source row, holding that row's key column
		// values.
		if (operation.ActionType == BulkOperationActionType.Synchronize)
		{
			// The context's Result must be a DataTable for Synchronize, or the cast throws.
			var table = (DataTable)ei.Result;

			for (int index = ei.EndIndex; index <= ei.StartIndex; index++)
			{
				DataRow row = table.NewRow();

				table.Rows.Add(row);

				// MoveNext is called once per row and its return value is not checked, so the row
				// range must not exceed the items Keys can supply.
				ei.Keys.MoveNext();
				for (i = 0; i < ucm.Count; i++)
				{
					var mp = ucm[i];
					string paraName = "@" + ei.Operation.CommandName + (ei.Operation.FixSqlCommandMaxParameter ? index + "_" : (index - ei.EndIndex) + "_") + i + ei.Operation.CommandParameterSuffix;

					var value = ei.Keys.GetValue(mp.Accessor);
					// A null value becomes DBNull.Value, which ADO.NET providers expect for SQL
					// NULL.
					command.Parameters[paraName].Value = value ?? DBNull.Value;
					// Only key columns are copied, into the result column named by the column's
					// Expression.
					if (operation.MappingInfo.KeyColumns.Contains(mp))
					{
						row[mp.Expression] = value;
					}
				}
			}
			return;
		}

		// Every other action does the same walk without recording results.
		int index2 = ei.EndIndex;

		while (index2 <= ei.StartIndex)
		{
			ei.Keys.MoveNext();

			for (i = 0; i < ucm.Count; i++)
			{
				var mp = ucm[i];
				// Must produce exactly the names BuildStagingSql registered for this row range.
				string paraName = "@" + ei.Operation.CommandName + (ei.Operation.FixSqlCommandMaxParameter ? index2 + "_" : (index2 - ei.EndIndex) + "_") + (i) + ei.Operation.CommandParameterSuffix;

				var value = ei.Keys.GetValue(mp.Accessor);
				command.Parameters[paraName].Value = value ?? DBNull.Value;
			}

			index2++;
		}
	}

	/// <summary>
	/// Sets the index-range parameters to 0 and int.MaxValue, the widest range. The names include
	/// EndIndex only when FixSqlCommandMaxParameter is set, and these parameters must already be in
	/// the command.
	/// </summary>
	public void BindIndexRangeParameters(BulkOperationContext ei, DbCommand command)
	{
		string indexStart = "@" + ei.Operation.CommandName + (ei.Operation.FixSqlCommandMaxParameter ? ei.EndIndex + "_" : "") + "IndexStart" + ei.Operation.CommandParameterSuffix;
		string indexEnd = "@" + ei.Operation.CommandName + (ei.Operation.FixSqlCommandMaxParameter ? ei.EndIndex + "_" : "") + "IndexEnd" + ei.Operation.CommandParameterSuffix;

		command.Parameters[indexStart].Value = 0;
		command.Parameters[indexEnd].Value = int.MaxValue;
	}

	/// <summary>
	/// The default action binds values the same way as merge and synchronize.
	/// </summary>
	public void AppendDefaultCommand(BulkOperationContext ei, DbCommand command)
	{
		AppendDataCommand(ei, command);
	}

	/// <summary>
	/// Builds comma-separated destination column expressions, such as "Id, Name". With no insert
	/// columns the result is empty, so it is never cached.
	/// </summary>
	public string GetInsertColumnNames(BulkOperationContext ei)
	{
		if (string.IsNullOrEmpty(this.InsertColumnNamesCache))
		{
			this.InsertColumnNamesCache = string.Join(", ", ei.Operation.MappingInfo.InsertColumns.Select(upColumn => upColumn.Expression));
		}

		return this.InsertColumnNamesCache;
	}

	/// <summary>
	/// Uses the same order as the insert column names, so each value lines up with its column; a
	/// mapping's InsertExpression replaces the plain staging name.
	/// </summary>
	public string GetInsertStagingNames(BulkOperationContext ei)
	{
		if (string.IsNullOrEmpty(this.InsertStagingNamesCache))
		{
			this.InsertStagingNamesCache = string.Join(", ", ei.Operation.MappingInfo.InsertColumns.Select(
				upColumn => upColumn.Mapping != null && !String.IsNullOrEmpty(upColumn.Mapping.InsertExpression) ? upColumn.Mapping.InsertExpression : upColumn.SourceName));
		}

		return this.InsertStagingNamesCache;
	}

	/// <summary>
	/// Builds the old-value columns as "DestinationTable.X AS Y" items.
	/// </summary>
	public string GetOutputDeletedColumns(BulkOperationContext ei)
	{
		if (String.IsNullOrEmpty(this.OutputDeletedCache))
		{
			this.OutputDeletedCache = string.Join(", ",
				ei.Operation.MappingInfo.OutputDeletedColumns.Select(
					y => "DestinationTable." + y.Expression + " AS " + y.SourceName));

			// "1" keeps the SELECT or OUTPUT list valid when there are no columns, for example
			// "..., 'DELETE' AS $action, 1".
			if (String.IsNullOrEmpty(this.OutputDeletedCache))
				this.OutputDeletedCache = "1";
		}

		return this.OutputDeletedCache;
	}

	/// <summary>
	/// Builds the new-value columns the same way as the old-value list.
	/// </summary>
	public string GetOutputInsertedColumns(BulkOperationContext ei)
	{
		if (String.IsNullOrEmpty(this.OutputInsertedCache))
		{
			this.OutputInsertedCache = string.Join(", ",
				   ei.Operation.MappingInfo.OutputInsertedColumns
				   .Select(y => "DestinationTable." + y.Expression + " AS " + y.SourceName));

			if (String.IsNullOrEmpty(this.OutputInsertedCache))
				this.OutputInsertedCache = "1";
		}

		return this.OutputInsertedCache;
	}

	/// <summary>
	/// Builds key equality conditions joined by " AND ", such as "DestinationTable.Id =
	/// StagingTable.Id AND DestinationTable.Code = StagingTable.Code"; a mapping expression for the
	/// current action replaces the right-hand side.
	/// </summary>
	public string GetPrimaryKeyJoin(BulkOperationContext ei)
	{
		switch (ei.Operation.ActionType)
		{
			case BulkOperationActionType.Update:
				if (string.IsNullOrEmpty(this.PrimaryKeyJoinCache))
				{
					this.PrimaryKeyJoinCache = string.Join(" AND ",
							ei.Operation.MappingInfo.KeyColumns.Select(
								upColumn => upColumn.Mapping != null && !string.IsNullOrEmpty(upColumn.Mapping.UpdateExpression) ?
								"DestinationTable." + upColumn.Expression + " = " + upColumn.Mapping.UpdateExpression :
								"DestinationTable." + upColumn.Expression + " = StagingTable." + upColumn.SourceName));
				}
				return this.PrimaryKeyJoinCache;
			case BulkOperationActionType.Delete:
				if (string.IsNullOrEmpty(this.DeleteJoinCache))
				{
					this.DeleteJoinCache = string.Join(" AND ",
								ei.Operation.MappingInfo.KeyColumns.Select(
									upColumn => upColumn.Mapping != null && !string.IsNullOrEmpty(upColumn.Mapping.DeleteExpression) ?
									"DestinationTable." + upColumn.Expression + " = " + upColumn.Mapping.DeleteExpression :
									"DestinationTable." + upColumn.Expression + " = StagingTable." + upColumn.SourceName));
				}
				return this.DeleteJoinCache;
			case BulkOperationActionType.Merge:
				if (string.IsNullOrEmpty(this.MergeJoinCache))
				{
					this.MergeJoinCache = string.Join(" AND ",
							ei.Operation.MappingInfo.KeyColumns.Select(
								upColumn => upColumn.Mapping != null && !string.IsNullOrEmpty(upColumn.Mapping.MergeExpression) ?
								"DestinationTable." + upColumn.Expression + " = " + upColumn.Mapping.MergeExpression :
								"DestinationTable." + upColumn.Expression + " = StagingTable." + upColumn.SourceName));
				}
				return this.MergeJoinCache;
			case BulkOperationActionType.Synchronize:
				if (string.IsNullOrEmpty(this.SynchronizeJoinCache))
				{
					this.SynchronizeJoinCache = string.Join(" AND ",
								ei.Operation.MappingInfo.KeyColumns.Select(
									upColumn => upColumn.Mapping != null && !string.IsNullOrEmpty(upColumn.Mapping.SynchronizeExpression) ?
									"DestinationTable." + upColumn.Expression + " = " + upColumn.Mapping.SynchronizeExpression :
									"DestinationTable." + upColumn.Expression + " = StagingTable." + upColumn.SourceName));
				}
				return this.SynchronizeJoinCache;
			// Insert and any other action type have no join and throw.
			default:
				throw new Exception("Unsupport Action!!!");
		}
	}

	/// <summary>
	/// Builds the SET list with one assignment per update column.
	/// </summary>
	public string GetUpdateSetStagingNames(BulkOperationContext ei)
	{
		if (string.IsNullOrEmpty(this.UpdateSetCache))
		{
			// Precedence for each column: the coalesce formula comes first, giving
			// "DestinationTable.Name = IFNULL(StagingTable.Name, DestinationTable.Name)", so a
			// null staging value keeps the existing one. UpdateActionExpression comes next, and
			// otherwise the value is copied from staging.
			this.UpdateSetCache = string.Join(", ", ei.Operation.MappingInfo.UpdateColumns.Select(
				upColumn => (upColumn.Mapping != null && upColumn.Mapping.FormulaType == ColumnMappingFormulaType.CoalesceStagingWithDestination) ? "DestinationTable." + upColumn.Expression + " = IFNULL(StagingTable." + upColumn.SourceName + ", DestinationTable." + upColumn.Expression + ")" :
					(upColumn.Mapping != null && !String.IsNullOrEmpty(upColumn.Mapping.UpdateActionExpression)) ? "DestinationTable." + upColumn.Expression + " = " + upColumn.Mapping.UpdateActionExpression :
					"DestinationTable." + upColumn.Expression + " = StagingTable." + upColumn.SourceName
				));
		}

		return this.UpdateSetCache;
	}
}
