/*
 * Builds MySQL command text for batched delete, insert, update and merge operations, and fills in
 * the parameter values for each batch. The delete, insert, merge and update builders each pick a
 * SQL template and replace its @(Model.X) placeholders with column lists, key joins, lock
 * statements and match conditions. They then expand @(Model.StagingTable) into a UNION ALL of one
 * parameterised SELECT per batch row and append the result to the command. SetParameterValues
 * later assigns values to those same parameters by rebuilding each name from the same row and
 * column indexes.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.Linq.Mapping;
using System.Linq;
using System.Text;
using System.Transactions;
using GarbeNia;

/// <summary>
/// Instance fields act as caches shared by every call on one builder. A column list, join or
/// condition built for one context is returned for any later context passed to the same instance.
/// </summary>
internal class BulkSqlBuilder
{
	/// <summary>
	/// Table locks placed around identity inserts. Under LOCK TABLES, MySQL requires every alias a
	/// statement uses to be locked too, so the table is locked by name and again under the
	/// DestinationTable alias. The read form allows only reads through the alias; the write form,
	/// used by merge, also allows writes through it.
	/// </summary>
	internal const string LockTablesReadSql = "LOCK TABLES @(Model.DestinationTableName) WRITE, @(Model.DestinationTableName) AS DestinationTable READ;";
	internal const string LockTablesWriteSql = "LOCK TABLES @(Model.DestinationTableName) WRITE, @(Model.DestinationTableName) AS DestinationTable WRITE;";
	internal const string UnlockTablesSql = "UNLOCK TABLES;";
	/// <summary>
	/// Named-lock alternative to LOCK TABLES, keyed on the context's TempTableName. GET_LOCK with a
	/// negative timeout waits without limit. SELECT ... INTO a user variable makes the call return
	/// no result set, so it adds nothing to the rows the command returns.
	/// </summary>
	internal const string GetNameLockSql = "SELECT GET_LOCK('@(Model.DRALAVELNameLock)',-1) into @DRALAVEL_notPrint1;";
	internal const string ReleaseNameLockSql = "SELECT RELEASE_LOCK('@(Model.DRALAVELNameLock)') into @DRALAVEL_notPrint2;";
	/// <summary>
	/// LINQ to SQL XML mapping for the destination table; CreateColumnMapping fills in the table
	/// name, the entity type and one Column element per staging column.
	/// </summary>
	internal const string ColumnMappingXmlTemplate = "<?xml version=\"1.0\" encoding=\"utf-8\" ?>\r\n<Database Name=\"DRALAVEL_Projects\" xmlns=\"http://schemas.microsoft.com/linqtosql/mapping/2007\">\r\n\t<Table Name=\"@(Model.DestinationTableName)\" Member=\"@(Model.EntityType)\">\r\n\t\t<Type Name=\"@(Model.EntityType)\">\r\n\t\t\t@(Model.ColumnMappings)\r\n\t\t</Type>\r\n\t</Table>\r\n</Database>";
	/// <summary>
	/// Every template repeats the staging rows as an inline derived table aliased StagingTable and
	/// joins it to the destination aliased DestinationTable. The conditions built below refer to
	/// these two aliases.
	/// </summary>
	internal const string DeleteMatchedTemplate = "DELETE  DestinationTable\r\nFROM @(Model.DestinationTableName) AS DestinationTable\r\nINNER JOIN (\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nON @(Model.PrimaryKeyStagingJoin)\r\n@(Model.WhereMatched)\r\n;";
	/// <summary>
	/// Output form of the delete. The matched rows are selected first, with their staging ZZZ_Index
	/// and a literal 'DELETE' action, because they cannot be read once the DELETE has run. Both
	/// statements use the same staging SELECT and join, so they address the same rows.
	/// </summary>
	internal const string DeleteOutputTemplate = "SELECT StagingTable.ZZZ_Index, 'DELETE' AS $action, @(Model.OutputDeleted)\r\nFROM @(Model.DestinationTableName) AS DestinationTable\r\nINNER JOIN (\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nON @(Model.PrimaryKeyStagingJoin)\r\n@(Model.WhereMatched);\r\n\r\nDELETE  DestinationTable\r\nFROM @(Model.DestinationTableName) AS DestinationTable\r\nINNER JOIN (\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nON @(Model.PrimaryKeyStagingJoin)\r\n@(Model.WhereMatched)\r\n;";
	/// <summary>
	/// Inserts from the staging rows in ZZZ_Index order, so that auto-increment values are handed
	/// out in staging order. @(Model.WhereNotExists) is empty unless InsertIfNotExists is set.
	/// </summary>
	internal const string InsertWhereNotExistsTemplate = "INSERT  INTO @(Model.DestinationTableName)\r\n(@(Model.InsertColumnNames))\r\nSELECT  @(Model.InsertStagingNames)\r\nFROM    (\r\n@(Model.StagingTable)\r\n) AS StagingTable@(Model.WhereNotExists)\r\nORDER BY ZZZ_Index;\r\n";
	/// <summary>
	/// Chosen when inserted rows can be found again through the key join, that is, when there is no
	/// identity column or the identity values are supplied. After the insert, the destination is
	/// joined to the same staging rows to read the inserted values.
	/// </summary>
	internal const string InsertOutputTemplate = "\r\nINSERT  INTO @(Model.DestinationTableName)\r\n(@(Model.InsertColumnNames))\r\nSELECT  @(Model.InsertStagingNames)\r\nFROM    (\r\n@(Model.StagingTable)\r\n) AS StagingTable@(Model.WhereNotExists)\r\nORDER BY ZZZ_Index;\r\n\r\nSELECT StagingTable.ZZZ_Index, 'INSERT' AS $action, @(Model.OutputInserted)\r\nFROM @(Model.DestinationTableName) AS DestinationTable\r\nINNER JOIN (\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nON @(Model.PrimaryKeyStagingJoin)\r\n";
	/// <summary>
	/// After the insert, the rows are read back by the range of generated ids. LAST_INSERT_ID()
	/// gives the first id of the multi-row insert and row_count() gives the number of rows
	/// inserted. For example, 3 rows that get ids 100 to 102 are selected by 100 &lt;= id &lt; 103.
	/// The id is returned as ZZZ_Index, and both statements run between BeginLock and ReleaseLock.
	/// </summary>
	internal const string InsertIdentityTemplate = "@(Model.BeginLock)\r\n\r\nINSERT  INTO @(Model.DestinationTableName)\r\n(@(Model.InsertColumnNames))\r\nSELECT  @(Model.InsertStagingNames)\r\nFROM    (\r\n@(Model.StagingTable)\r\n) AS StagingTable@(Model.WhereNotExists)\r\nORDER BY ZZZ_Index;\r\n\r\nSELECT  @(Model.IdentityColumnName) AS ZZZ_Index,\r\n        'INSERT' AS $action,\r\n        @(Model.OutputInserted)\r\nFROM     @(Model.DestinationTableName) AS DestinationTable\r\nWHERE   @(Model.IdentityColumnName) >= LAST_INSERT_ID()\r\n        AND @(Model.IdentityColumnName)  < LAST_INSERT_ID() + row_count()\r\nORDER BY @(Model.IdentityColumnName);\r\n\r\n@(Model.ReleaseLock);\r\n";
	/// <summary>
	/// Chosen when no column is inserted. AppendInsertCommand replaces @(Model.EmptyValueList) with
	/// one empty tuple per batch row, so every column takes its default.
	/// </summary>
	internal const string InsertValuesTemplate = "INSERT  INTO @(Model.DestinationTableName)\r\nVALUES @(Model.EmptyValueList)\r\n;";
	internal const string InsertValuesIdentityTemplate = "@(Model.BeginLock)\r\n\r\nINSERT  INTO @(Model.DestinationTableName)\r\nVALUES @(Model.EmptyValueList);\r\n\r\nSELECT  @(Model.IdentityColumnName) AS ZZZ_Index,\r\n        'INSERT' AS $action,\r\n        @(Model.OutputInserted)\r\nFROM     @(Model.DestinationTableName) AS DestinationTable\r\nWHERE   @(Model.IdentityColumnName) >= LAST_INSERT_ID()\r\n        AND @(Model.IdentityColumnName)  < LAST_INSERT_ID() + row_count()\r\nORDER BY @(Model.IdentityColumnName);\r\n\r\n@(Model.ReleaseLock);\r\n";
	/// <summary>
	/// Updates the destination rows joined to the staging rows on the key join, narrowed by the
	/// optional matched-and condition.
	/// </summary>
	internal const string UpdateTemplate = "UPDATE  @(Model.DestinationTableName) AS DestinationTable\r\nINNER JOIN (\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nON @(Model.PrimaryKeyStagingJoin) @(Model.ResolveSqlMergeMatchedAndColumn)\r\nSET     @(Model.UpdateSetStagingNames)\r\n;";
	/// <summary>
	/// Single output form: only the values after the update are selected, labelled 'UPDATE'.
	/// </summary>
	internal const string UpdateOutputTemplate = "UPDATE  @(Model.DestinationTableName) AS DestinationTable\r\nINNER JOIN (\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nON @(Model.PrimaryKeyStagingJoin) @(Model.ResolveSqlMergeMatchedAndColumn)\r\nSET     @(Model.UpdateSetStagingNames);\r\n\r\nSELECT StagingTable.ZZZ_Index, 'UPDATE' AS $action, @(Model.OutputInserted)\r\nFROM @(Model.DestinationTableName) AS DestinationTable\r\nINNER JOIN (\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nON @(Model.PrimaryKeyStagingJoin) @(Model.ResolveSqlMergeMatchedAndColumn)\r\n;";
	/// <summary>
	/// Dual output form: the old values are selected before the update and the new values after it.
	/// The after-select uses the And2 condition, which leaves out the MatchedAndConditionMappings
	/// equality.
	/// </summary>
	internal const string UpdateDualOutputTemplate = "SELECT StagingTable.ZZZ_Index, 'UPDATE' AS $action, @(Model.OutputDeleted)\r\nFROM @(Model.DestinationTableName) AS DestinationTable\r\nINNER JOIN (\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nON @(Model.PrimaryKeyStagingJoin) @(Model.ResolveSqlMergeMatchedAndColumn);\r\n\r\nUPDATE  @(Model.DestinationTableName) AS DestinationTable\r\nINNER JOIN (\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nON @(Model.PrimaryKeyStagingJoin) @(Model.ResolveSqlMergeMatchedAndColumn)\r\nSET     @(Model.UpdateSetStagingNames);\r\n\r\nSELECT StagingTable.ZZZ_Index, 'UPDATE' AS $action, @(Model.OutputInserted)\r\nFROM @(Model.DestinationTableName) AS DestinationTable\r\nINNER JOIN (\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nON @(Model.PrimaryKeyStagingJoin) @(Model.ResolveSqlMergeMatchedAnd2Column);\r\n";
	/// <summary>
	/// Insert pieces used by the merge builder for @(Model.Insert) and @(Model.InsertOrderBy). NOT
	/// EXISTS skips every staging row whose key already matches a destination row.
	/// </summary>
	internal const string InsertIfNotExistsTemplate = "INSERT  INTO @(Model.DestinationTableName)\r\n(@(Model.InsertColumnNames))\r\nSELECT  @(Model.InsertStagingNames)\r\nFROM    (\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nWHERE NOT EXISTS (SELECT 1 FROM @(Model.DestinationTableName) AS DestinationTable WHERE \r\n    @(Model.PrimaryKeyStagingJoin)\r\n);";
	internal const string InsertIfNotExistsOrderedTemplate = "INSERT  INTO @(Model.DestinationTableName)\r\n(@(Model.InsertColumnNames))\r\nSELECT  @(Model.InsertStagingNames)\r\nFROM    (\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nWHERE NOT EXISTS (SELECT 1 FROM @(Model.DestinationTableName) AS DestinationTable WHERE \r\n    @(Model.PrimaryKeyStagingJoin)\r\n)\r\nORDER BY ZZZ_Index;";
	internal const string UpdateSetTemplate = "UPDATE  @(Model.DestinationTableName) AS DestinationTable\r\nINNER JOIN (\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nON @(Model.PrimaryKeyStagingJoin) @(Model.ResolveSqlMergeMatchedAndColumn) \r\nSET     @(Model.UpdateSetStagingNames);";
	/// <summary>
	/// The update runs before the insert. By the time the insert's NOT EXISTS check runs, every row
	/// the update matched by key already exists and is skipped.
	/// </summary>
	internal const string UpdateInsertTemplate = "@(Model.Update)\r\n\r\n@(Model.Insert)";
	/// <summary>
	/// Synchronize output form. The old values are selected, then the update and insert run, and
	/// finally every joined row is selected with the label 'TOCHECK' rather than 'UPDATE'.
	/// </summary>
	internal const string SynchronizeTemplate = "SELECT StagingTable.ZZZ_Index, 'UPDATE' AS $action, @(Model.OutputDeleted)\r\nFROM @(Model.DestinationTableName) AS DestinationTable\r\nINNER JOIN (\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nON @(Model.PrimaryKeyStagingJoin) @(Model.ResolveSqlMergeMatchedAndColumn);\r\n\r\n@(Model.Update)\r\n\r\n@(Model.Insert)\r\n\r\nSELECT StagingTable.ZZZ_Index, 'TOCHECK' AS $action, @(Model.OutputInserted)\r\nFROM @(Model.DestinationTableName) AS DestinationTable\r\nINNER JOIN (\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nON @(Model.PrimaryKeyStagingJoin) @(Model.ResolveSqlMergeMatchedAnd2Column) \r\nORDER BY ZZZ_Index;\r\n";
	internal const string UpdateInsertOutputTemplate = "SELECT StagingTable.ZZZ_Index, 'UPDATE' AS $action, @(Model.OutputDeleted)\r\nFROM @(Model.DestinationTableName) AS DestinationTable\r\nINNER JOIN (\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nON @(Model.PrimaryKeyStagingJoin) @(Model.ResolveSqlMergeMatchedAndColumn);\r\n\r\n@(Model.Update)\r\n\r\n@(Model.Insert)\r\n\r\nSELECT StagingTable.ZZZ_Index, 'UPDATE' AS $action, @(Model.OutputInserted)\r\nFROM @(Model.DestinationTableName) AS DestinationTable\r\nINNER JOIN (\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nON @(Model.PrimaryKeyStagingJoin) @(Model.ResolveSqlMergeMatchedAnd2Column)\r\nORDER BY ZZZ_Index;\r\n";
	/// <summary>
	/// Merge with a server-generated identity. It selects the old and new values of updated rows,
	/// then runs the ordered insert under the lock and reads the inserted rows back by the
	/// LAST_INSERT_ID() range before releasing the lock.
	/// </summary>
	internal const string MergeWithIdentityTemplate = "SELECT StagingTable.ZZZ_Index, 'UPDATE' AS $action, @(Model.OutputDeleted)\r\nFROM @(Model.DestinationTableName) AS DestinationTable\r\nINNER JOIN (\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nON @(Model.PrimaryKeyStagingJoin) @(Model.ResolveSqlMergeMatchedAndColumn);\r\n\r\n@(Model.Update)\r\n\r\nSELECT StagingTable.ZZZ_Index, 'UPDATE' AS $action, @(Model.OutputInserted)\r\nFROM @(Model.DestinationTableName) AS DestinationTable\r\nINNER JOIN (\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nON @(Model.PrimaryKeyStagingJoin) @(Model.ResolveSqlMergeMatchedAnd2Column);\r\n\r\n@(Model.BeginLock)\r\n\r\n@(Model.InsertOrderBy)\r\n\r\nSELECT  @(Model.IdentityColumnName) AS ZZZ_Index,\r\n        'INSERT' AS $action,\r\n        @(Model.OutputInserted)\r\nFROM     @(Model.DestinationTableName) AS DestinationTable\r\nWHERE   @(Model.IdentityColumnName) >= LAST_INSERT_ID()\r\n        AND @(Model.IdentityColumnName)  < LAST_INSERT_ID() + row_count()\r\nORDER BY ZZZ_Index;\r\n\r\n@(Model.ReleaseLock);\r\n";
	/// <summary>
	/// Same update-then-insert, followed by one ordered select of the joined rows labelled
	/// 'UPDATE'. Because the insert has run by then, new rows are included.
	/// </summary>
	internal const string UpdateInsertOrderByTemplate = "\r\n@(Model.Update)\r\n\r\n@(Model.Insert)\r\n\r\nSELECT StagingTable.ZZZ_Index, 'UPDATE' AS $action, @(Model.OutputInserted)\r\nFROM @(Model.DestinationTableName) AS DestinationTable\r\nINNER JOIN (\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nON @(Model.PrimaryKeyStagingJoin) @(Model.ResolveSqlMergeMatchedAndColumn)\r\nORDER BY ZZZ_Index;\r\n";
	/// <summary>
	/// Like MergeWithIdentityTemplate, but without the select of the old values before the update.
	/// </summary>
	internal const string UpdateInsertLockTemplate = "\r\n@(Model.Update)\r\n\r\nSELECT StagingTable.ZZZ_Index, 'UPDATE' AS $action, @(Model.OutputInserted)\r\nFROM @(Model.DestinationTableName) AS DestinationTable\r\nINNER JOIN (\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nON @(Model.PrimaryKeyStagingJoin) @(Model.ResolveSqlMergeMatchedAndColumn);\r\n\r\n@(Model.BeginLock)\r\n\r\n@(Model.InsertOrderBy)\r\n\r\nSELECT  @(Model.IdentityColumnName) AS ZZZ_Index,\r\n        'INSERT' AS $action,\r\n        @(Model.OutputInserted)\r\nFROM     @(Model.DestinationTableName) AS DestinationTable\r\nWHERE   @(Model.IdentityColumnName) >= LAST_INSERT_ID()\r\n        AND @(Model.IdentityColumnName)  < LAST_INSERT_ID() + row_count()\r\nORDER BY ZZZ_Index;\r\n\r\n@(Model.ReleaseLock)\r\n";
	/// <summary>
	/// MERGE form that inserts only unmatched staging rows. The output variant returns $action,
	/// ZZZ_Index and the deleted and inserted column lists.
	/// </summary>
	internal const string MergeInsertTemplate = "MERGE INTO @(Model.DestinationTableName) WITH (HOLDLOCK) AS DestinationTable\r\nUSING\r\n(\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nON @(Model.PrimaryKeyStagingJoin)\r\nWHEN NOT MATCHED THEN\r\n    INSERT ( @(Model.InsertColumnNames) )\r\n    VALUES ( @(Model.InsertStagingNames) )\r\n;";
	internal const string MergeInsertOutputTemplate = "MERGE INTO @(Model.DestinationTableName) WITH (HOLDLOCK) AS DestinationTable\r\nUSING\r\n(\r\n@(Model.StagingTable)\r\n) AS StagingTable\r\nON @(Model.PrimaryKeyStagingJoin)\r\nWHEN NOT MATCHED THEN\r\n    INSERT ( @(Model.InsertColumnNames) )\r\n    VALUES ( @(Model.InsertStagingNames) )\r\nOUTPUT\r\n    $action,\r\n    StagingTable.ZZZ_Index,\r\n    @(Model.OutputDeleted),\r\n    @(Model.OutputInserted)\r\n;";

	/// <summary>
	/// Lazy caches for the Get and Build methods below. Each field is rebuilt while it is null or
	/// empty; after that, its first non-empty value is returned on every call.
	/// </summary>
	public string InsertColumnNames;
	public string InsertStagingNames;
	public string OutputDeletedNames;
	public string OutputInsertedNames;
	public string DeletePrimaryKeyJoin;
	public string MergePrimaryKeyJoin;
	public string UpdatePrimaryKeyJoin;
	public string InsertPrimaryKeyJoin;
	public string SynchronizePrimaryKeyJoin;
	public string CachedKeyCondition;
	public string CachedIdentityCondition;
	public string UpdateSetStagingNames;
	public string ResolveMatchedAnd2Condition;
	public string ResolveMatchedAndCondition;

	/// <summary>
	/// Called for each parameter created in BuildStagingSelect, with the destination column's
	/// DbType. It can be replaced per instance to bind types differently.
	/// </summary>
	public Action<DbParameter, object> DbTypeSetter = ProviderParameterBinders.SetMySqlDbType;

	/// <summary>
	/// Writes value into context.IsOutputEnabled only when isOutputRequired is true; otherwise the
	/// context keeps its current value. The insert and merge builders pass useNameLock as value.
	/// </summary>
	internal void SetNullableFlag(BulkOperationContext context, bool isOutputRequired, bool value)
	{
		if (isOutputRequired)
		{
			context.IsOutputEnabled = value;
		}
	}

	/// <summary>
	/// True returns the full condition, including the MatchedAndConditionMappings equality; false
	/// returns the And2 variant without it. Either result is an empty string or text starting with
	/// " AND", so it can be appended directly after a join.
	/// </summary>
	public string GetResolveMatchedCondition(BulkOperationContext context, bool isOutputRequired)
	{
		if (isOutputRequired)
		{
			BuildResolveMatchedAndCondition(context);
			return ResolveMatchedAndCondition;
		}

		BuildResolveMatchedAnd2Condition(context);
		return ResolveMatchedAnd2Condition;
	}

	/// <summary>
	/// Builds the cached condition once it is first asked for. The general
	/// MatchedAndConditionMappings part comes first, followed by the Update, Merge or Delete
	/// specific parts for the current action.
	/// </summary>
	public void BuildResolveMatchedAndCondition(BulkOperationContext context)
	{
		if (string.IsNullOrEmpty(ResolveMatchedAndCondition))
		{
			const string separator = " AND ";
			// Null-safe equality: plain = fails when both sides are NULL, so the OR branch counts
			// two NULLs as equal.
			var source = context.BulkOperation.Context.MatchedAndConditionMappings.Select(column => "(DestinationTable." + column.DestinationEscapedName + " = StagingTable." + column.StagingName + " OR (DestinationTable." + column.DestinationEscapedName + " IS NULL AND StagingTable." + column.StagingName + " IS NULL))");
			ResolveMatchedAndCondition = string.Join(separator, source);
			if (!string.IsNullOrEmpty(ResolveMatchedAndCondition))
			{
				// Wrapped only when non-empty. Mappings A and B give " AND ( (...A...) AND
				// (...B...) ) ".
				ResolveMatchedAndCondition = " AND ( " + ResolveMatchedAndCondition + " ) ";
			}

			if (context.BulkOperation.Action == BulkOperationActionType.Update)
			{
				if (context.BulkOperation.Context.UpdateMatchedAndOneNotConditionMappings.Count > 0)
				{
					// Null-safe inequality per column, joined with OR, so a row matches when at
					// least one listed column differs. With a single column C, a NULL destination
					// value and a non-NULL staging value match through the first branch.
					var source1 = context.BulkOperation.Context.UpdateMatchedAndOneNotConditionMappings.Select(column => string.Format("((DestinationTable.{0} IS NULL AND StagingTable.{1} IS NOT NULL) OR (DestinationTable.{0} IS NOT NULL AND StagingTable.{1} IS NULL) OR DestinationTable.{0} <> StagingTable.{1})", column.DestinationEscapedName, column.StagingName));
					ResolveMatchedAndCondition = ResolveMatchedAndCondition + " AND (" + string.Join(" OR ", source1) + ")";
				}

				if (context.BulkOperation.Context.UpdateMatchedAndConditionMappings.Count > 0)
				{
					// Null-safe equality per column, joined with AND, so every listed column must
					// be equal.
					var source2 = context.BulkOperation.Context.UpdateMatchedAndConditionMappings.Select(column => string.Format("((DestinationTable.{0} IS NULL AND StagingTable.{1} IS NULL) OR DestinationTable.{0} = StagingTable.{1})", column.DestinationEscapedName, column.StagingName));
					ResolveMatchedAndCondition = ResolveMatchedAndCondition + " AND (" + string.Join(" AND ", source2) + ")";
				}

				// The user formula is inserted as raw SQL and may refer to the DestinationTable
				// and StagingTable aliases.
				if (!string.IsNullOrEmpty(context.BulkOperation.UpdateMatchedAndFormula))
				{
					ResolveMatchedAndCondition = ResolveMatchedAndCondition + " AND ( " + context.BulkOperation.UpdateMatchedAndFormula + " ) ";
				}
			}
			else if (context.BulkOperation.Action == BulkOperationActionType.Merge)
			{
				// Same three parts as the Update branch, taken from the Merge mappings and
				// MergeMatchedAndFormula.
				if (context.BulkOperation.Context.MergeMatchedAndOneNotConditionMappings.Count > 0)
				{
					var source1 = context.BulkOperation.Context.MergeMatchedAndOneNotConditionMappings.Select(column => string.Format("((DestinationTable.{0} IS NULL AND StagingTable.{1} IS NOT NULL) OR (DestinationTable.{0} IS NOT NULL AND StagingTable.{1} IS NULL) OR DestinationTable.{0} <> StagingTable.{1})", column.DestinationEscapedName, column.StagingName));
					ResolveMatchedAndCondition = ResolveMatchedAndCondition + " AND (" + string.Join(" OR ", source1) + ")";
				}

				if (context.BulkOperation.Context.MergeMatchedAndConditionMappings.Count > 0)
				{
					var source2 = context.BulkOperation.Context.MergeMatchedAndConditionMappings.Select(column => string.Format("((DestinationTable.{0} IS NULL AND StagingTable.{1} IS NULL) OR DestinationTable.{0} = StagingTable.{1})", column.DestinationEscapedName, column.StagingName));
					ResolveMatchedAndCondition = ResolveMatchedAndCondition + " AND (" + string.Join(" AND ", source2) + ")";
				}

				if (!string.IsNullOrEmpty(context.BulkOperation.MergeMatchedAndFormula))
				{
					ResolveMatchedAndCondition = ResolveMatchedAndCondition + " AND ( " + context.BulkOperation.MergeMatchedAndFormula + " ) ";
				}
			}
			else if (context.BulkOperation.Action == BulkOperationActionType.Delete)
			{
				// Same three parts, taken from the Delete mappings and DeleteMatchedAndFormula.
				if (context.BulkOperation.Context.DeleteMatchedAndOneNotConditionMappings.Count > 0)
				{
					var source1 = context.BulkOperation.Context.DeleteMatchedAndOneNotConditionMappings.Select(column => string.Format("((DestinationTable.{0} IS NULL AND StagingTable.{1} IS NOT NULL) OR (DestinationTable.{0} IS NOT NULL AND StagingTable.{1} IS NULL) OR DestinationTable.{0} <> StagingTable.{1})", column.DestinationEscapedName, column.StagingName));
					ResolveMatchedAndCondition = ResolveMatchedAndCondition + " AND (" + string.Join(" OR ", source1) + ")";
				}

				if (context.BulkOperation.Context.DeleteMatchedAndConditionMappings.Count > 0)
				{
					var source2 = context.BulkOperation.Context.DeleteMatchedAndConditionMappings.Select(column => string.Format("((DestinationTable.{0} IS NULL AND StagingTable.{1} IS NULL) OR DestinationTable.{0} = StagingTable.{1})", column.DestinationEscapedName, column.StagingName));
					ResolveMatchedAndCondition = ResolveMatchedAndCondition + " AND (" + string.Join(" AND ", source2) + ")";
				}

				if (!string.IsNullOrEmpty(context.BulkOperation.DeleteMatchedAndFormula))
				{
					ResolveMatchedAndCondition = ResolveMatchedAndCondition + " AND ( " + context.BulkOperation.DeleteMatchedAndFormula + " ) ";
				}
			}
		}
	}

	/// <summary>
	/// Same action-specific parts as BuildResolveMatchedAndCondition, but without the general
	/// MatchedAndConditionMappings equality. For Insert or Synchronize nothing is appended, the
	/// field stays empty, and it is rebuilt as empty on each call.
	/// </summary>
	public void BuildResolveMatchedAnd2Condition(BulkOperationContext context)
	{
		if (string.IsNullOrEmpty(ResolveMatchedAnd2Condition))
		{
			if (context.BulkOperation.Action == BulkOperationActionType.Update)
			{
				if (context.BulkOperation.Context.UpdateMatchedAndOneNotConditionMappings.Count > 0)
				{
					var source1 = context.BulkOperation.Context.UpdateMatchedAndOneNotConditionMappings.Select(column => string.Format("((DestinationTable.{0} IS NULL AND StagingTable.{1} IS NOT NULL) OR (DestinationTable.{0} IS NOT NULL AND StagingTable.{1} IS NULL) OR DestinationTable.{0} <> StagingTable.{1})", column.DestinationEscapedName, column.StagingName));
					ResolveMatchedAnd2Condition = ResolveMatchedAnd2Condition + " AND (" + string.Join(" OR ", source1) + ")";
				}

				if (context.BulkOperation.Context.UpdateMatchedAndConditionMappings.Count > 0)
				{
					var source2 = context.BulkOperation.Context.UpdateMatchedAndConditionMappings.Select(column => string.Format("((DestinationTable.{0} IS NULL AND StagingTable.{1} IS NULL) OR DestinationTable.{0} = StagingTable.{1})", column.DestinationEscapedName, column.StagingName));
					ResolveMatchedAnd2Condition = ResolveMatchedAnd2Condition + " AND (" + string.Join(" AND ", source2) + ")";
				}

				if (!string.IsNullOrEmpty(context.BulkOperation.UpdateMatchedAndFormula))
				{
					ResolveMatchedAnd2Condition = ResolveMatchedAnd2Condition + " AND ( " + context.BulkOperation.UpdateMatchedAndFormula + " ) ";
				}
			}
			else if (context.BulkOperation.Action == BulkOperationActionType.Merge)
			{
				if (context.BulkOperation.Context.MergeMatchedAndOneNotConditionMappings.Count > 0)
				{
					var source1 = context.BulkOperation.Context.MergeMatchedAndOneNotConditionMappings.Select(column => string.Format("((DestinationTable.{0} IS NULL AND StagingTable.{1} IS NOT NULL) OR (DestinationTable.{0} IS NOT NULL AND StagingTable.{1} IS NULL) OR DestinationTable.{0} <> StagingTable.{1})", column.DestinationEscapedName, column.StagingName));
					ResolveMatchedAnd2Condition = ResolveMatchedAnd2Condition + " AND (" + string.Join(" OR ", source1) + ")";
				}

				if (context.BulkOperation.Context.MergeMatchedAndConditionMappings.Count > 0)
				{
					var source2 = context.BulkOperation.Context.MergeMatchedAndConditionMappings.Select(column => string.Format("((DestinationTable.{0} IS NULL AND StagingTable.{1} IS NULL) OR DestinationTable.{0} = StagingTable.{1})", column.DestinationEscapedName, column.StagingName));
					ResolveMatchedAnd2Condition = ResolveMatchedAnd2Condition + " AND (" + string.Join(" AND ", source2) + ")";
				}

				if (!string.IsNullOrEmpty(context.BulkOperation.MergeMatchedAndFormula))
				{
					ResolveMatchedAnd2Condition = ResolveMatchedAnd2Condition + " AND ( " + context.BulkOperation.MergeMatchedAndFormula + " ) ";
				}
			}
			else if (context.BulkOperation.Action == BulkOperationActionType.Delete)
			{
				if (context.BulkOperation.Context.DeleteMatchedAndOneNotConditionMappings.Count > 0)
				{
					var source1 = context.BulkOperation.Context.DeleteMatchedAndOneNotConditionMappings.Select(column => string.Format("((DestinationTable.{0} IS NULL AND StagingTable.{1} IS NOT NULL) OR (DestinationTable.{0} IS NOT NULL AND StagingTable.{1} IS NULL) OR DestinationTable.{0} <> StagingTable.{1})", column.DestinationEscapedName, column.StagingName));
					ResolveMatchedAnd2Condition = ResolveMatchedAnd2Condition + " AND (" + string.Join(" OR ", source1) + ")";
				}

				if (context.BulkOperation.Context.DeleteMatchedAndConditionMappings.Count > 0)
				{
					var source2 = context.BulkOperation.Context.DeleteMatchedAndConditionMappings.Select(column => string.Format("((DestinationTable.{0} IS NULL AND StagingTable.{1} IS NULL) OR DestinationTable.{0} = StagingTable.{1})", column.DestinationEscapedName, column.StagingName));
					ResolveMatchedAnd2Condition = ResolveMatchedAnd2Condition + " AND (" + string.Join(" AND ", source2) + ")";
				}

				if (!string.IsNullOrEmpty(context.BulkOperation.DeleteMatchedAndFormula))
				{
					ResolveMatchedAnd2Condition = ResolveMatchedAnd2Condition + " AND ( " + context.BulkOperation.DeleteMatchedAndFormula + " ) ";
				}
			}
		}
	}

	/// <summary>
	/// Computes IsIdentityInsert once per context, since a value already set is kept. The insert
	/// and merge builders read it to decide whether inserted rows are found through the key join or
	/// through the LAST_INSERT_ID() range.
	/// </summary>
	public void InitializeNullableFlag(BulkOperationContext context, string primaryKeyJoin)
	{
		if (!context.IsIdentityInsert.HasValue)
		{
			context.IsIdentityInsert = RequiresIdentityCheck(context.BulkOperation, primaryKeyJoin);
		}
	}

	/// <summary>
	/// Returns true when inserted rows must be found through the key join instead of through the
	/// generated id range. This holds either when identity values are kept, or when a custom key
	/// that excludes the identity column is used.
	/// </summary>
	public static bool RequiresIdentityCheck(BulkOperation operation, string primaryKeyJoin)
	{
		if (operation.Action == BulkOperationActionType.Merge && operation.MergeKeepIdentity
			|| operation.Action == BulkOperationActionType.Synchronize && operation.SynchronizeKeepidentity
			|| operation.Action == BulkOperationActionType.Insert && operation.InsertKeepIdentity)
		{
			// When identity values are kept, the key join can find the rows only if the identity
			// column is the sole primary key. Two primary key mappings give false even when the
			// identity column is one of them.
			var identityColumn = operation.Context.Table.IdentityColumn;
			if (identityColumn != null && identityColumn.IsPrimaryKey && !string.IsNullOrEmpty(primaryKeyJoin) && operation.Context.PrimaryKeyMappings.Count == 1)
			{
				return true;
			}

			return false;
		}

		var result = false;
		if (operation.Context.Table.IdentityColumn != null && operation.Context.Table.IdentityColumn.IsPrimaryKey && !string.IsNullOrEmpty(primaryKeyJoin))
		{
			// A custom key lambda whose join text does not name the identity column, compared
			// case-insensitively as a substring, gives true. A join that does mention it gives
			// false.
			if (operation.LambdaPrimaryKeyExpression != null && primaryKeyJoin.IndexOf(operation.Context.Table.IdentityColumn.Name, StringComparison.OrdinalIgnoreCase) == -1)
			{
				result = true;
			}
		}

		return result;
	}

	/// <summary>
	/// Appends a DELETE of the destination rows that match the batch's staging rows. With
	/// validation or deleted-output mappings, a select of those rows is placed first.
	/// </summary>
	public void AppendDeleteCommand(BulkOperationContext context, DbCommand dbCommand)
	{
		var operation = context.BulkOperation;
		var isOutputNeeded = operation.IsValidationRequired || operation.Context.HasOutputDeleted;

		var outputDeletedDRALAVELBulkOp = isOutputNeeded ? DeleteOutputTemplate : DeleteMatchedTemplate;

		// Example: a condition " AND ( X ) " becomes "WHERE 1 = 1  AND ( X ) ". The leading 1 = 1
		// lets the condition keep its own AND. An empty condition leaves no WHERE clause.
		var whereMatched = GetResolveMatchedCondition(context, true);
		whereMatched = string.IsNullOrEmpty(whereMatched) ? "" : "WHERE 1 = 1 " + whereMatched;

		// Placeholders are replaced before the staging rows are expanded. The staging SELECT holds
		// only parameter names and staging aliases, so it adds no placeholders of its own.
		outputDeletedDRALAVELBulkOp = outputDeletedDRALAVELBulkOp.Replace("@(Model.DestinationTableName)", operation.Context.DestinationTableName).Replace("@(Model.PrimaryKeyStagingJoin)", GetPrimaryKeyJoin(context)).Replace("@(Model.RowNumberCondition)", operation.AllowDuplicateKeys ? "AND ZZZ_Row_Number = 1 " : "").Replace("@(Model.WhereMatched)", whereMatched);
		outputDeletedDRALAVELBulkOp = ApplyStagingParameters(context, dbCommand, outputDeletedDRALAVELBulkOp);

		if (isOutputNeeded)
		{
			// Only the output template contains @(Model.OutputDeleted).
			outputDeletedDRALAVELBulkOp = outputDeletedDRALAVELBulkOp.Replace("@(Model.OutputDeleted)", GetOutputDeletedNames(context));
		}

		dbCommand.CommandText += outputDeletedDRALAVELBulkOp;
	}

	/// <summary>
	/// Appends the INSERT for the batch and, when output is needed, the statements that read the
	/// inserted rows back. It also chooses between returning those rows through the key join and
	/// through the locked LAST_INSERT_ID() range.
	/// </summary>
	public void AppendInsertCommand(BulkOperationContext context, DbCommand dbCommand)
	{
		var operation = context.BulkOperation;
		// Output is needed for validation or for any output mapping; in that case the inserted
		// rows must be read back.
		var usesIdentity = operation.IsValidationRequired || operation.Context.OutputMappings.Count > 0;
		var primaryKeyJoin = GetPrimaryKeyJoin(context);
		InitializeNullableFlag(context, primaryKeyJoin);
		string sql = null;

		// With no explicit or ambient transaction, the MySqlUseGetLock option decides which lock
		// is used. Inside a transaction the GET_LOCK form is always chosen, since LOCK TABLES
		// implicitly commits an open MySQL transaction.
		var useNameLock = operation.Transaction == null && Transaction.Current == null ? context.BulkOperation.MySqlUseGetLock : true;
		var beginLock = "";
		var releaseLock = "";

		// Fills beginLock and releaseLock; when MySqlDisableLocking is set, both stay empty and
		// the statements run without a lock. It is called only on the LAST_INSERT_ID() and
		// empty-column paths, never on the key-join output path.
		void SetLockStatements()
		{
			if (!operation.MySqlDisableLocking)
			{
				SetNullableFlag(context, usesIdentity, useNameLock);
				beginLock = useNameLock ? GetNameLockSql : LockTablesReadSql;
				releaseLock = useNameLock ? ReleaseNameLockSql : UnlockTablesSql;

				if (useNameLock)
				{
					beginLock = beginLock.Replace("@(Model.DRALAVELNameLock)", context.TempTableName);
					releaseLock = releaseLock.Replace("@(Model.DRALAVELNameLock)", context.TempTableName);
				}
			}
		}

		var insertStagingNames = GetInsertStagingNames(context);
		if (insertStagingNames.Length != 0)
		{
			// Inserted rows can be re-read through the key join when there is no identity column
			// or identity values are supplied. Without a key join that is impossible, so an
			// exception is thrown.
			if (usesIdentity && (operation.Context.Table.IdentityColumn == null || context.IsIdentityInsert.HasValue && context.IsIdentityInsert.Value))
			{
				if (string.IsNullOrEmpty(primaryKeyJoin))
				{
					throw new Exception(ExceptionMessage.MySql_NoOutput);
				}

				sql = InsertOutputTemplate;
			}
			else
			{
				// The identity template needs the lock so that the id range belongs to this insert
				// alone. The plain template takes the lock as well.
				sql = usesIdentity ? InsertIdentityTemplate : InsertWhereNotExistsTemplate;
				SetLockStatements();
			}
		}
		else
		{
			// No insertable column: empty-VALUES templates are used, and the lock is set for them
			// too.
			sql = usesIdentity ? InsertValuesIdentityTemplate : InsertValuesTemplate;
			SetLockStatements();
		}

		var insertColumnNames = GetInsertColumnNames(context);

		// WhereNotExists is replaced before DestinationTableName because the clause it inserts
		// still contains the @(Model.DestinationTableName) placeholder.
		sql = sql.Replace("@(Model.BeginLock)", beginLock)
			.Replace("@(Model.ReleaseLock)", releaseLock)
			.Replace("@(Model.WhereNotExists)", WhereNotExistsClause(context))
			.Replace("@(Model.DestinationTableName)", operation.Context.DestinationTableName)
			.Replace("@(Model.InsertColumnNames)", insertColumnNames)
			.Replace("@(Model.InsertStagingNames)", insertStagingNames);

		sql = ApplyStagingParameters(context, dbCommand, sql);

		if (string.IsNullOrEmpty(insertColumnNames))
		{
			// An insert with no columns has no key values to check for existence, so
			// InsertIfNotExists cannot apply.
			if (context.BulkOperation.InsertIfNotExists)
			{
				throw new Exception("Oops! You cannot perform an insert with no columns when using the InsertIfNotExists option. At least one column must be included in the insert.");
			}

			// RowCount is the first and BatchOffset the last row index of the batch, both
			// inclusive. With RowCount 10 and BatchOffset 12, three rows give "(), (), ()".
			var rowCount = context.BatchOffset - context.RowCount + 1;
			var emptyValueList = new StringBuilder();
			for (var index = 0; index < rowCount; index++)
			{
				if (index > 0)
				{
					emptyValueList.Append(", ");
				}

				emptyValueList.Append("()");
			}

			sql = sql.Replace("@(Model.EmptyValueList)", emptyValueList.ToString());
		}

		if (usesIdentity)
		{
			// A server-generated identity fills in the id column of the range select. Otherwise
			// the rows are re-read through the key join, and an empty join leaves no way to find
			// them.
			if (operation.Context.Table.IdentityColumn != null && (!context.IsIdentityInsert.HasValue || !context.IsIdentityInsert.Value))
			{
				sql = sql.Replace("@(Model.OutputInserted)", GetOutputInsertedNames(context)).Replace("@(Model.IdentityColumnName)", operation.Context.Table.IdentityColumn.EscapedName);
			}
			else if (!string.IsNullOrEmpty(primaryKeyJoin))
			{
				sql = sql.Replace("@(Model.OutputInserted)", GetOutputInsertedNames(context)).Replace("@(Model.PrimaryKeyStagingJoin)", primaryKeyJoin);
			}
			else
			{
				throw new Exception(ExceptionMessage.MySql_NoOutput);
			}
		}

		dbCommand.CommandText += sql;
	}

	/// <summary>
	/// Appends the MySQL form of a merge: an UPDATE of matched rows followed by an INSERT ... WHERE
	/// NOT EXISTS of the others, with optional output selects. The template depends on whether
	/// there are update or insert columns, whether output is needed, and whether identity values
	/// must be read back through the locked id range.
	/// </summary>
	public void AppendMergeCommand(BulkOperationContext context, DbCommand dbCommand)
	{
		var outputDRALAVELBulkOp = "";
		var replaceIdentityOutput = false;
		var replaceInsertedOutput = false;
		var replaceAllOutput = false;
		var isUpdateEmpty = false;

		var primaryKeyJoin = GetPrimaryKeyJoin(context);
		InitializeNullableFlag(context, primaryKeyJoin);
		var insertStagingNames = GetInsertStagingNames(context);
		var isInsertEmpty = insertStagingNames.Length == 0;
		var operation = context.BulkOperation;
		var hasOutputColumns = operation.Context.OutputMappings.Count > 0;
		var isOutputNeeded = operation.IsValidationRequired || context.BulkOperation.Context.HasOutputDeleted;
		var useNameLock = operation.Transaction == null && Transaction.Current == null ? context.BulkOperation.MySqlUseGetLock : true;

		var updateSetStagingNames = "";
		var beginLock = "";
		var releaseLock = "";

		// The update is skipped when there are no update columns or when all of them are filtered
		// out.
		if (operation.Context.UpdateColumns.Count > 0)
		{
			updateSetStagingNames = GetUpdateSetNames(context);
			if (updateSetStagingNames.Length == 0)
			{
				isUpdateEmpty = true;
			}
		}
		else
		{
			isUpdateEmpty = true;
		}

		// The caller learns the update was skipped unless ForceOutputFromUnmodifiedRow asks for
		// output from unmodified rows.
		operation.IsMergeUpdateSkipped = isUpdateEmpty && !operation.ForceOutputFromUnmodifiedRow;

		// Without a server-generated identity, inserted rows can be found again through the key
		// join, so no lock or LAST_INSERT_ID() range is needed; nor is it when nothing is inserted.
		if (operation.Context.Table.IdentityColumn == null || context.IsIdentityInsert.HasValue && context.IsIdentityInsert.Value || isInsertEmpty)
		{
			if (isInsertEmpty)
			{
				// With nothing to insert, the update plus an optional output select is enough,
				// whichever identity case applies.
				outputDRALAVELBulkOp = isOutputNeeded ? UpdateInsertOutputTemplate : hasOutputColumns ? UpdateInsertOrderByTemplate : UpdateInsertTemplate;

				if (isOutputNeeded)
				{
					replaceAllOutput = true;
				}
				else if (hasOutputColumns)
				{
					replaceInsertedOutput = true;
				}
			}
			else
			{
				// Output mappings with an empty update and no forced output also use the check
				// template, so rows left unchanged are still returned.
				var isCheckOutput = isOutputNeeded || hasOutputColumns && isUpdateEmpty && !operation.ForceOutputFromUnmodifiedRow;
				outputDRALAVELBulkOp = isCheckOutput ? SynchronizeTemplate : hasOutputColumns ? UpdateInsertOrderByTemplate : UpdateInsertTemplate;

				if (isCheckOutput)
				{
					replaceAllOutput = true;
				}
				else if (hasOutputColumns)
				{
					replaceInsertedOutput = true;
				}
			}
		}
		else
		{
			// The identity path: inserted rows are read back through the LAST_INSERT_ID() range,
			// so the insert runs between BeginLock and ReleaseLock. The write lock is used because
			// the update statements write through the DestinationTable alias.
			outputDRALAVELBulkOp = isOutputNeeded ? MergeWithIdentityTemplate : hasOutputColumns ? UpdateInsertLockTemplate : UpdateInsertTemplate;

			if (!operation.MySqlDisableLocking)
			{
				// Both operands are bool, so | gives the same result as ||.
				SetNullableFlag(context, hasOutputColumns | isOutputNeeded, useNameLock);

				beginLock = useNameLock ? GetNameLockSql : LockTablesWriteSql;
				releaseLock = useNameLock ? ReleaseNameLockSql : UnlockTablesSql;

				if (useNameLock)
				{
					beginLock = beginLock.Replace("@(Model.DRALAVELNameLock)", context.TempTableName);
					releaseLock = releaseLock.Replace("@(Model.DRALAVELNameLock)", context.TempTableName);
				}
			}

			// The identity path needs the identity column name as well as both output lists.
			replaceIdentityOutput = hasOutputColumns | isOutputNeeded;
		}

		if (isUpdateEmpty)
		{
			// Update and insert slots are filled before the shared replacements below, because the
			// templates put into them still contain placeholders such as DestinationTableName and
			// the key join.
			outputDRALAVELBulkOp = outputDRALAVELBulkOp.Replace("@(Model.Update)", "");
		}
		else
		{
			outputDRALAVELBulkOp = outputDRALAVELBulkOp.Replace("@(Model.Update)", UpdateSetTemplate);
		}

		if (isInsertEmpty)
		{
			outputDRALAVELBulkOp = outputDRALAVELBulkOp.Replace("@(Model.Insert)", "").Replace("@(Model.InsertOrderBy)", "");
		}
		else
		{
			// Only templates with a lock contain @(Model.InsertOrderBy); the others use
			// @(Model.Insert).
			outputDRALAVELBulkOp = outputDRALAVELBulkOp.Replace("@(Model.Insert)", InsertIfNotExistsTemplate)
				.Replace("@(Model.InsertOrderBy)", InsertIfNotExistsOrderedTemplate);
		}

		// Raised after the template work, but before anything is added to the command.
		if (isInsertEmpty & isUpdateEmpty)
		{
			throw new Exception("A BulkMerge requires either columns to UPDATE or column to INSERT.");
		}

		// Both variants of the matched condition are put in; templates that lack the And2
		// placeholder ignore it.
		outputDRALAVELBulkOp = outputDRALAVELBulkOp.Replace("@(Model.BeginLock)", beginLock)
			.Replace("@(Model.ReleaseLock)", releaseLock)
			.Replace("@(Model.DestinationTableName)", operation.Context.DestinationTableName)
			.Replace("@(Model.PrimaryKeyStagingJoin)", primaryKeyJoin)
			.Replace("@(Model.UpdateSetStagingNames)", updateSetStagingNames)
			.Replace("@(Model.InsertColumnNames)", GetInsertColumnNames(context))
			.Replace("@(Model.InsertStagingNames)", insertStagingNames)
			.Replace("@(Model.RowNumberCondition)", operation.AllowDuplicateKeys ? "AND ZZZ_Row_Number = 1 " : "")
			.Replace("@(Model.ResolveSqlMergeMatchedAndColumn)", GetResolveMatchedCondition(context, true))
			.Replace("@(Model.ResolveSqlMergeMatchedAnd2Column)", GetResolveMatchedCondition(context, false));

		// Expands the staging rows once per occurrence of @(Model.StagingTable). Each occurrence
		// gets the same parameter names, and the parameters are added to the command again for
		// each one.
		outputDRALAVELBulkOp = ApplyStagingParameters(context, dbCommand, outputDRALAVELBulkOp);

		// Only one branch applies. Templates without output placeholders, such as
		// UpdateInsertTemplate, take none of them.
		if (replaceIdentityOutput)
		{
			outputDRALAVELBulkOp = outputDRALAVELBulkOp.Replace("@(Model.OutputDeleted)", GetOutputDeletedNames(context))
				.Replace("@(Model.OutputInserted)", GetOutputInsertedNames(context))
				.Replace("@(Model.IdentityColumnName)", operation.Context.Table.IdentityColumn.EscapedName);
		}
		else if (replaceInsertedOutput)
		{
			outputDRALAVELBulkOp = outputDRALAVELBulkOp.Replace("@(Model.OutputInserted)", GetOutputInsertedNames(context));
		}
		else if (replaceAllOutput)
		{
			outputDRALAVELBulkOp = outputDRALAVELBulkOp.Replace("@(Model.OutputDeleted)", GetOutputDeletedNames(context))
				.Replace("@(Model.OutputInserted)", GetOutputInsertedNames(context));
		}

		dbCommand.CommandText += outputDRALAVELBulkOp;
	}

	/// <summary>
	/// Expands the staging rows into the SQL and registers their parameters; returns the resulting
	/// text.
	/// </summary>
	public string ApplyStagingParameters(BulkOperationContext context, DbCommand dbCommand, string sql)
	{
		sql = BuildStagingSelect(context, dbCommand, sql);
		return sql;
	}

	/// <summary>
	/// Replaces @(Model.StagingTable) with one SELECT per batch row and adds an unvalued parameter
	/// for each cell. SetParameterValues assigns values later by the same names, so both must use
	/// the same column list and the same index order.
	/// </summary>
	public string BuildStagingSelect(BulkOperationContext context, DbCommand dbCommand, string sql)
	{
		var operation = context.BulkOperation;
		// Delete sends only key columns: DeleteKeyMappings when any exist, otherwise the primary
		// key. Every other action sends all staging columns. SetParameterValues uses the same
		// choice.
		var columns = context.BulkOperation.Action == BulkOperationActionType.Delete
			? operation.Context.DeleteKeyMappings.Count > 0 ? operation.Context.DeleteKeyMappings : operation.Context.PrimaryKeyMappings
			: operation.Context.StagingColumns;
		var selects = new List<string>();

		// Row indexes run from RowCount to BatchOffset inclusive, so a batch from 10 to 12 yields
		// three SELECTs.
		for (var index = context.RowCount; index <= context.BatchOffset; index++)
		{
			var values = new List<string>();

			for (var j = 0; j < columns.Count; j++)
			{
				var column = columns[j];
				// The parameter name is built as alias + row + "_" + column + suffix. Without
				// CommandParameterAddRowIndex the row number is relative to the batch, so row 12 of a
				// batch starting at 10 gives "@X2_3" for column 3. SetParameterValues must build
				// exactly the same name to find this parameter again.
				var commandParameterName = "@" + context.BulkOperation.CommandParameterPrefix + (!context.BulkOperation.CommandParameterAddRowIndex ? (index - context.RowCount).ToString() : index.ToString()) + "_" + j + context.BulkOperation.CommandParameterSuffix;

				// A destination DbType equal to 0 with a non-zero Precision casts the parameter,
				// for example to DECIMAL(18, 2), before aliasing it to the staging name.
				if (Equals(column.DestinationColumn.DbType, 0) && column.DestinationColumn.Precision != 0)
				{
					values.Add(string.Format("CAST({0} AS DECIMAL({1}, {2}))", commandParameterName, column.DestinationColumn.Precision, column.DestinationColumn.Scale) + " AS " + column.StagingName);
				}
				else
				{
					values.Add(commandParameterName + " AS " + column.StagingName);
				}

				// Parameters are created without a value; only the name, the type through
				// DbTypeSetter, and the Size are set here.
				var parameter = dbCommand.CreateParameter();
				parameter.ParameterName = commandParameterName;
				DbTypeSetter(parameter, column.DestinationColumn.DbType);
				parameter.Size = column.DestinationColumn.Size;
				dbCommand.Parameters.Add(parameter);
			}

			selects.Add("SELECT " + string.Join(", ", values));
		}

		// Two rows with two columns give "SELECT @p0_0 AS a, @p0_1 AS b", a new line, then "UNION
		// ALL SELECT @p1_0 AS a, @p1_1 AS b". Any replaced placeholder that was not present leaves
		// the text unchanged.
		var stagingTable = string.Join(Environment.NewLine + "UNION ALL ", selects);
		sql = sql.Replace("@(Model.StagingTable)", stagingTable);
		return sql;
	}

	public void AppendUnsupportedCommand(BulkOperationContext context, DbCommand dbCommand)
	{
		// Actions without a command builder end here with an exception.
		throw new Exception("Unsupported");
	}

	/// <summary>
	/// Appends an UPDATE joined to the staging rows. Depending on whether output is needed, it also
	/// selects the new values, or both the old and the new values.
	/// </summary>
	public void AppendUpdateCommand(BulkOperationContext context, DbCommand dbCommand)
	{
		var operation = context.BulkOperation;
		var hasOutputColumns = operation.Context.OutputMappings.Count > 0;
		var isOutputNeeded = operation.IsValidationRequired || context.BulkOperation.Context.HasOutputDeleted;

		// Validation or deleted output needs the old values too, so the dual template is used.
		// Output mappings alone need only the new values.
		var sql = isOutputNeeded ? UpdateDualOutputTemplate : hasOutputColumns ? UpdateOutputTemplate : UpdateTemplate;

		sql = sql.Replace("@(Model.DestinationTableName)", operation.Context.DestinationTableName)
			.Replace("@(Model.PrimaryKeyStagingJoin)", GetPrimaryKeyJoin(context))
			.Replace("@(Model.UpdateSetStagingNames)", GetUpdateSetNames(context))
			.Replace("@(Model.ResolveSqlMergeMatchedAndColumn)", GetResolveMatchedCondition(context, true))
			.Replace("@(Model.ResolveSqlMergeMatchedAnd2Column)", GetResolveMatchedCondition(context, false))
			.Replace("@(Model.RowNumberCondition)", operation.AllowDuplicateKeys ? "AND ZZZ_Row_Number = 1 " : "");
		sql = ApplyStagingParameters(context, dbCommand, sql);

		// The plain UpdateTemplate has no output placeholders, so it needs no output replacement.
		if (isOutputNeeded | hasOutputColumns)
		{
			sql = sql.Replace("@(Model.OutputDeleted)", GetOutputDeletedNames(context)).Replace("@(Model.OutputInserted)", GetOutputInsertedNames(context));
		}

		dbCommand.CommandText += sql;
	}

	/// <summary>
	/// Builds a LINQ to SQL mapping from the destination table name, the element type's full name
	/// and each staging column that is not a technical identity. It then parses the result with
	/// XmlMappingSource.FromXml.
	/// </summary>
	public ExecutionResult CreateColumnMapping(BulkOperationContext context)
	{
		var bulkOperation = context.BulkOperation;
		var xml = ColumnMappingXmlTemplate;

		var sql4 = xml.Replace("@(Model.DestinationTableName)", bulkOperation.Context.DestinationTableName).Replace("@(Model.EntityType)", bulkOperation.ElementType.FullName);
		// Each column maps DestinationName to the string form of its Accessor. Technical identity
		// columns are left out.
		xml = sql4.Replace("@(Model.ColumnMappings)", string.Join(Environment.NewLine, bulkOperation.Context.StagingColumns.Where(column => !column.IsTechnicalIdentity).Select(column => "<Column Name=\"" + column.DestinationName + "\" Member=\"" + column.Accessor.ToString() + "\" />")));

		return new ExecutionResult(bulkOperation.Connection2, XmlMappingSource.FromXml(xml));
	}

	/// <summary>
	/// Despite the Append name, this adds no SQL text; it only fills the parameter values already
	/// created for the batch.
	/// </summary>
	public void AppendDeleteFromQueryCommand(BulkOperationContext context, DbCommand dbCommand)
	{
		AppendDataCommand(context, dbCommand);
	}

	/// <summary>
	/// Same as the delete-from-query case: values only, no SQL text.
	/// </summary>
	public void AppendUpdateFromQueryCommand(BulkOperationContext context, DbCommand dbCommand)
	{
		AppendDataCommand(context, dbCommand);
	}

	/// <summary>
	/// Same as the delete-from-query case: values only, no SQL text.
	/// </summary>
	public void AppendSaveChangesCommand(BulkOperationContext context, DbCommand dbCommand)
	{
		AppendDataCommand(context, dbCommand);
	}

	/// <summary>
	/// Shared entry point for filling a batch's values; it delegates to SetParameterValues.
	/// </summary>
	public void AppendDataCommand(BulkOperationContext context, DbCommand dbCommand)
	{
		SetParameterValues(context, dbCommand);
	}

	/// <summary>
	/// Moves the batch iterator once per row and copies each column's value into the matching
	/// parameter, with a null value becoming DBNull.Value. For Synchronize, it also records key
	/// values in the result table and, where subset mappings exist, soft-delete values in
	/// CustomState.
	/// </summary>
	public void SetParameterValues(BulkOperationContext context, DbCommand dbCommand)
	{
		var operation = context.BulkOperation;
		// The same column choice as BuildStagingSelect, so column j here is parameter column j
		// there.
		var columns = context.BulkOperation.Action == BulkOperationActionType.Delete
			? operation.Context.DeleteKeyMappings.Count > 0 ? operation.Context.DeleteKeyMappings : operation.Context.PrimaryKeyMappings
			: operation.Context.StagingColumns;

		// Soft-delete subset values go to the DataTable held in CustomState, with one row added
		// per batch row.
		var hasSoftDelete = context.BulkOperation.Context.SynchronizeDeleteKeySubsetMappings.Count > 0;
		DataTable softDeleteTable = null;
		if (hasSoftDelete)
		{
			softDeleteTable = (DataTable)context.CustomState;
		}

		if (operation.Action == BulkOperationActionType.Synchronize)
		{
			// For Synchronize, context.Result holds a DataTable that gets one new row per batch
			// row. The row is added before its values are set.
			var dataTable = (DataTable)context.Result;
			for (var i = context.RowCount; i <= context.BatchOffset; i++)
			{
				var dataRow = dataTable.NewRow();
				dataTable.Rows.Add(dataRow);
				// BatchIterator is advanced once per row, before any column is read. This
				// keeps the enumerator in step with the row index used in the parameter names.
				context.BatchIterator.MoveNext();

				for (var j = 0; j < columns.Count; j++)
				{
					var column = columns[j];
					var commandParameterName = "@" + context.BulkOperation.CommandParameterPrefix + (!context.BulkOperation.CommandParameterAddRowIndex ? (i - context.RowCount).ToString() : i.ToString()) + "_" + j + context.BulkOperation.CommandParameterSuffix;
					var propertyValue = context.BatchIterator.GetValue(column.Accessor);
					dbCommand.Parameters[commandParameterName].Value = propertyValue ?? DBNull.Value;
					// Only columns that belong to PrimaryKeyMappings are written into the result
					// row. Other columns are sent to the server but are not recorded here.
					if (operation.Context.PrimaryKeyMappings.Contains(column))
					{
						dataRow[column.DestinationEscapedName] = propertyValue;
					}
				}

				if (hasSoftDelete)
				{
					var softDeleteRow = softDeleteTable.NewRow();
					softDeleteTable.Rows.Add(softDeleteRow);

					foreach (var item in context.BulkOperation.Context.SynchronizeDeleteKeySubsetMappings)
					{
						var propertyValue = context.BatchIterator.GetValue(item.Accessor);
						// Subset columns are stored under SubsetPrefix plus the destination name,
						// read from the same current item as the parameters.
						softDeleteRow[SubsetBulkOperation.SubsetPrefix + item.DestinationName] = propertyValue;
					}
				}
			}

			return;
		}

		// Non-Synchronize path: parameter values only, with the same naming and iterator stepping
		// as above.
		for (var i = context.RowCount; i <= context.BatchOffset; i++)
		{
			context.BatchIterator.MoveNext();
			for (var j = 0; j < columns.Count; j++)
			{
				var column = columns[j];
				var commandParameterName = "@" + context.BulkOperation.CommandParameterPrefix + (!context.BulkOperation.CommandParameterAddRowIndex ? (i - context.RowCount).ToString() : i.ToString()) + "_" + j + context.BulkOperation.CommandParameterSuffix;
				var propertyValue = context.BatchIterator.GetValue(column.Accessor);
				dbCommand.Parameters[commandParameterName].Value = propertyValue ?? DBNull.Value;
			}
		}
	}

	public void SetIndexParameters(BulkOperationContext context, DbCommand dbCommand)
	{
		var indexStart = "@" + context.BulkOperation.CommandParameterPrefix + (context.BulkOperation.CommandParameterAddRowIndex ? context.RowCount.ToString() + "_" : "") + "IndexStart" + context.BulkOperation.CommandParameterSuffix;
		var indexEnd = "@" + context.BulkOperation.CommandParameterPrefix + (context.BulkOperation.CommandParameterAddRowIndex ? context.RowCount.ToString() + "_" : "") + "IndexEnd" + context.BulkOperation.CommandParameterSuffix;

		// The range 0 to int.MaxValue places no restriction on the index. The parameter names must
		// match the ones created with the same CommandParameterAddRowIndex rule.
		dbCommand.Parameters[indexStart].Value = 0;
		dbCommand.Parameters[indexEnd].Value = int.MaxValue;
	}

	public void AppendSynchronizeCommand(BulkOperationContext context, DbCommand dbCommand)
	{
		AppendDataCommand(context, dbCommand);
	}

	/// <summary>
	/// Returns an empty string unless InsertIfNotExists is set. Otherwise it returns a new line
	/// plus a NOT EXISTS check on the primary key mappings, with the optional insert formula
	/// appended.
	/// </summary>
	public string WhereNotExistsClause(BulkOperationContext context)
	{
		if (context.BulkOperation.InsertIfNotExists)
		{
			var primaryKeyInsert = "";
			var keys = context.BulkOperation.Context.PrimaryKeyMappings;

			if (!context.BulkOperation.DisablePrimaryKeyNullCheck && keys.Count > 1)
			{
				// Null-safe key comparison is used only with more than one key and only when the
				// null check is enabled; a single key uses plain equality.
				primaryKeyInsert = string.Join(" AND ", keys.Select(column => BuildColumnJoinCondition(context.BulkOperation, column)));
			}
			else
			{
				primaryKeyInsert = string.Join(" AND ", keys.Select(column => "DestinationTable." + column.DestinationEscapedName + " = StagingTable." + column.StagingName));
			}

			if (!string.IsNullOrEmpty(context.BulkOperation.InsertPrimaryKeyAndFormula))
			{
				primaryKeyInsert = primaryKeyInsert + " AND ( " + context.BulkOperation.InsertPrimaryKeyAndFormula + " )";
			}

			// The clause still holds the @(Model.DestinationTableName) placeholder, so callers
			// must replace it after inserting the clause.
			return Environment.NewLine + "WHERE NOT EXISTS (SELECT 1 FROM @(Model.DestinationTableName) AS DestinationTable WHERE " + primaryKeyInsert + ")";
		}

		return "";
	}

	/// <summary>
	/// Builds and caches the comma-separated destination column list for the insert. Its filter
	/// must keep the same columns in the same order as GetInsertStagingNames, because the two lists
	/// are matched by position.
	/// </summary>
	public string GetInsertColumnNames(BulkOperationContext context)
	{
		if (string.IsNullOrEmpty(InsertColumnNames))
		{
			List<ColumnMapping2> columns;
			// When identity values are kept, the identity column is included in the insert.
			if (context.BulkOperation.Action == BulkOperationActionType.Merge && context.BulkOperation.MergeKeepIdentity
				|| context.BulkOperation.Action == BulkOperationActionType.Synchronize && context.BulkOperation.SynchronizeKeepidentity
				|| context.BulkOperation.Action == BulkOperationActionType.Insert && context.BulkOperation.InsertKeepIdentity)
			{
				columns = context.BulkOperation.Context.InsertColumnsWithIdentity;
			}
			else
			{
				columns = context.BulkOperation.Context.InsertColumns;
			}

			// Insert and Merge drop columns ignored on the column or on its mapping. Synchronize
			// keeps a column only if neither ignores it on synchronize insert. Other actions keep
			// every column.
			InsertColumnNames = string.Join(", ", columns.Where(column =>
				{
					if (context.BulkOperation.Action == BulkOperationActionType.Insert)
					{
						if (column.IgnoreOnInsert || column.Mapping != null && column.Mapping.IgnoreOnInsert)
						{
							return false;
						}
					}

					if (context.BulkOperation.Action == BulkOperationActionType.Merge)
					{
						if (column.IgnoreOnMergeInsert || column.Mapping != null && column.Mapping.IgnoreOnMergeInsert)
						{
							return false;
						}
					}

					if (context.BulkOperation.Action == BulkOperationActionType.Synchronize)
					{
						if (!column.IgnoreOnSynchronizeInsert)
						{
							return column.Mapping == null || !column.Mapping.IgnoreOnSynchronizeInsert;
						}

						return false;
					}

					return true;
				})
				.Select(column => column.DestinationEscapedName));
		}

		return InsertColumnNames;
	}

	/// <summary>
	/// Builds the SELECT list that feeds the insert, with the same filter as GetInsertColumnNames
	/// so that values line up with columns.
	/// </summary>
	public string GetInsertStagingNames(BulkOperationContext context)
	{
		if (string.IsNullOrEmpty(InsertStagingNames))
		{
			List<ColumnMapping2> columns;
			if (context.BulkOperation.Action == BulkOperationActionType.Merge && context.BulkOperation.MergeKeepIdentity
				|| context.BulkOperation.Action == BulkOperationActionType.Synchronize && context.BulkOperation.SynchronizeKeepidentity
				|| context.BulkOperation.Action == BulkOperationActionType.Insert && context.BulkOperation.InsertKeepIdentity)
			{
				columns = context.BulkOperation.Context.InsertColumnsWithIdentity;
			}
			else
			{
				columns = context.BulkOperation.Context.InsertColumns;
			}

			InsertStagingNames = string.Join(", ", columns.Where(column =>
				{
					if (context.BulkOperation.Action == BulkOperationActionType.Insert)
					{
						if (column.IgnoreOnInsert || column.Mapping != null && column.Mapping.IgnoreOnInsert)
						{
							return false;
						}
					}

					if (context.BulkOperation.Action == BulkOperationActionType.Merge)
					{
						if (column.IgnoreOnMergeInsert || column.Mapping != null && column.Mapping.IgnoreOnMergeInsert)
						{
							return false;
						}
					}

					if (context.BulkOperation.Action == BulkOperationActionType.Synchronize)
					{
						if (!column.IgnoreOnSynchronizeInsert)
						{
							return column.Mapping == null || !column.Mapping.IgnoreOnSynchronizeInsert;
						}

						return false;
					}

					return true;
				})
				.Select(column =>
				{
					// A mapping's FormulaInsert takes the column's place as raw SQL; otherwise the
					// staging alias is used.
					if (column.Mapping != null)
					{
						if (!string.IsNullOrEmpty(column.Mapping.FormulaInsert))
						{
							return column.Mapping.FormulaInsert;
						}
					}

					return column.StagingName;
				}));
		}

		return InsertStagingNames;
	}

	/// <summary>
	/// Builds the list of destination values selected as output, each aliased to its staging name.
	/// With no mappings it is "1", so the SELECT list after $action stays valid.
	/// </summary>
	public string GetOutputDeletedNames(BulkOperationContext context)
	{
		if (string.IsNullOrEmpty(OutputDeletedNames))
		{
			OutputDeletedNames = string.Join(", ", context.BulkOperation.Context.OutputDeletedMappings.Select(column => "DestinationTable." + column.DestinationEscapedName + " AS " + column.StagingName));
			if (string.IsNullOrEmpty(OutputDeletedNames))
			{
				OutputDeletedNames = "1";
			}
		}

		return OutputDeletedNames;
	}

	/// <summary>
	/// Same as GetOutputDeletedNames, for OutputInsertedMappings. Both read from the
	/// DestinationTable alias, so whether values are old or new depends on where the select runs.
	/// </summary>
	public string GetOutputInsertedNames(BulkOperationContext context)
	{
		if (string.IsNullOrEmpty(OutputInsertedNames))
		{
			OutputInsertedNames = string.Join(", ", context.BulkOperation.Context.OutputInsertedMappings.Select(column => "DestinationTable." + column.DestinationEscapedName + " AS " + column.StagingName));
			if (string.IsNullOrEmpty(OutputInsertedNames))
			{
				OutputInsertedNames = "1";
			}
		}

		return OutputInsertedNames;
	}

	/// <summary>
	/// Returns the key join for the current action, cached in one field per action. The Delete join
	/// is rebuilt on every call. Any other action throws.
	/// </summary>
	public string GetPrimaryKeyJoin(BulkOperationContext context)
	{
		if (context.BulkOperation.Action == BulkOperationActionType.Update)
		{
			if (string.IsNullOrEmpty(UpdatePrimaryKeyJoin))
			{
				UpdatePrimaryKeyJoin = BuildPrimaryKeyJoin(context.BulkOperation);
			}

			return UpdatePrimaryKeyJoin;
		}

		if (context.BulkOperation.Action == BulkOperationActionType.Insert)
		{
			if (string.IsNullOrEmpty(InsertPrimaryKeyJoin))
			{
				InsertPrimaryKeyJoin = BuildPrimaryKeyJoin(context.BulkOperation);
			}

			return InsertPrimaryKeyJoin;
		}

		if (context.BulkOperation.Action == BulkOperationActionType.Delete)
		{
			// The Delete join is assigned on every call without checking the field first.
			DeletePrimaryKeyJoin = BuildPrimaryKeyJoin(context.BulkOperation);
			return DeletePrimaryKeyJoin;
		}

		if (context.BulkOperation.Action == BulkOperationActionType.Merge)
		{
			if (string.IsNullOrEmpty(MergePrimaryKeyJoin))
			{
				MergePrimaryKeyJoin = BuildPrimaryKeyJoin(context.BulkOperation);
			}

			return MergePrimaryKeyJoin;
		}

		if (context.BulkOperation.Action == BulkOperationActionType.Synchronize)
		{
			if (string.IsNullOrEmpty(SynchronizePrimaryKeyJoin))
			{
				SynchronizePrimaryKeyJoin = BuildPrimaryKeyJoin(context.BulkOperation);
			}

			return SynchronizePrimaryKeyJoin;
		}

		throw new Exception("Unsupport Action!!!");
	}

	/// <summary>
	/// Joins the primary key mappings into an ON condition for the action. An empty key list gives
	/// an empty string, which the insert and identity checks treat as having no usable key.
	/// </summary>
	public static string BuildPrimaryKeyJoin(BulkOperation provider)
	{
		string primaryKey;
		var keys = provider.Context.PrimaryKeyMappings;

		if (provider.Action == BulkOperationActionType.Update)
		{
			// Multiple keys with the null check enabled use BuildColumnJoinCondition, which
			// applies a per-column formula or null-safe equality.
			if (!provider.DisablePrimaryKeyNullCheck && keys.Count > 1)
			{
				primaryKey = string.Join(" AND ", keys.Select(item => BuildColumnJoinCondition(provider, item)));
			}
			else
			{
				// A single key, or a disabled null check, compares directly, unless the mapping
				// provides a FormulaPrimaryKeyUpdate to put on the right-hand side.
				primaryKey = string.Join(" AND ", keys.Select(item =>
				{
					if (item.Mapping != null && !string.IsNullOrEmpty(item.Mapping.FormulaPrimaryKeyUpdate))
					{
						return "DestinationTable." + item.DestinationEscapedName + " = " + item.Mapping.FormulaPrimaryKeyUpdate;
					}

					return "DestinationTable." + item.DestinationEscapedName + " = StagingTable." + item.StagingName;
				}));
			}

			// The action-level formula is added as one more AND term; Insert, Delete and Merge do
			// the same with their own formulas.
			if (!string.IsNullOrEmpty(provider.UpdatePrimaryKeyAndFormula))
			{
				primaryKey = primaryKey + " AND ( " + provider.UpdatePrimaryKeyAndFormula + " )";
			}

			return primaryKey;
		}

		if (provider.Action == BulkOperationActionType.Insert)
		{
			if (!provider.DisablePrimaryKeyNullCheck && keys.Count > 1)
			{
				primaryKey = string.Join(" AND ", keys.Select(item => BuildColumnJoinCondition(provider, item)));
			}
			else
			{
				primaryKey = string.Join(" AND ", keys.Select(item => "DestinationTable." + item.DestinationEscapedName + " = StagingTable." + item.StagingName));
			}

			if (!string.IsNullOrEmpty(provider.InsertPrimaryKeyAndFormula))
			{
				primaryKey = primaryKey + " AND ( " + provider.InsertPrimaryKeyAndFormula + " )";
			}

			return primaryKey;
		}

		if (provider.Action == BulkOperationActionType.Delete)
		{
			if (!provider.DisablePrimaryKeyNullCheck && keys.Count > 1)
			{
				primaryKey = string.Join(" AND ", keys.Select(item => BuildColumnJoinCondition(provider, item)));
			}
			else
			{
				primaryKey = string.Join(" AND ", keys.Select(item =>
				{
					if (item.Mapping != null && !string.IsNullOrEmpty(item.Mapping.FormulaPrimaryKeyDelete))
					{
						return "DestinationTable." + item.DestinationEscapedName + " = " + item.Mapping.FormulaPrimaryKeyDelete;
					}

					return "DestinationTable." + item.DestinationEscapedName + " = StagingTable." + item.StagingName;
				}));
			}

			if (!string.IsNullOrEmpty(provider.DeletePrimaryKeyAndFormula))
			{
				primaryKey = primaryKey + " AND ( " + provider.DeletePrimaryKeyAndFormula + " )";
			}

			return primaryKey;
		}

		if (provider.Action == BulkOperationActionType.Merge)
		{
			if (!provider.DisablePrimaryKeyNullCheck && keys.Count > 1)
			{
				primaryKey = string.Join(" AND ", keys.Select(item => BuildColumnJoinCondition(provider, item)));
			}
			else
			{
				primaryKey = string.Join(" AND ", keys.Select(item =>
				{
					if (item.Mapping != null && !string.IsNullOrEmpty(item.Mapping.FormulaPrimaryKeyMerge))
					{
						return "DestinationTable." + item.DestinationEscapedName + " = " + item.Mapping.FormulaPrimaryKeyMerge;
					}

					return "DestinationTable." + item.DestinationEscapedName + " = StagingTable." + item.StagingName;
				}));
			}

			if (!string.IsNullOrEmpty(provider.MergePrimaryKeyAndFormula))
			{
				primaryKey = primaryKey + " AND ( " + provider.MergePrimaryKeyAndFormula + " )";
			}

			return primaryKey;
		}

		// Synchronize accepts per-column formulas but has no action-level AND formula.
		if (provider.Action == BulkOperationActionType.Synchronize)
		{
			if (!provider.DisablePrimaryKeyNullCheck && keys.Count > 1)
			{
				primaryKey = string.Join(" AND ", keys.Select(item => BuildColumnJoinCondition(provider, item)));
			}
			else
			{
				primaryKey = string.Join(" AND ", keys.Select(item =>
				{
					if (item.Mapping != null && !string.IsNullOrEmpty(item.Mapping.FormulaPrimaryKeySynchronize))
					{
						return "DestinationTable." + item.DestinationEscapedName + " = " + item.Mapping.FormulaPrimaryKeySynchronize;
					}

					return "DestinationTable." + item.DestinationEscapedName + " = StagingTable." + item.StagingName;
				}));
			}

			return primaryKey;
		}

		throw new Exception("Unsupport Action!!!");
	}

	/// <summary>
	/// Builds the comparison for one key column. A formula for the action replaces the staging
	/// side; otherwise a nullable destination column gets a null-safe match.
	/// </summary>
	public static string BuildColumnJoinCondition(BulkOperation provider, ColumnMapping2 item)
	{
		string join;
		var condition = "";

		if (item.Mapping != null)
		{
			// Insert has no case here, so its key columns never use a formula.
			switch (provider.Action)
			{
				case BulkOperationActionType.Delete:
					condition = item.Mapping.FormulaPrimaryKeyDelete;
					break;
				case BulkOperationActionType.Merge:
					condition = item.Mapping.FormulaPrimaryKeyMerge;
					break;
				case BulkOperationActionType.Update:
					condition = item.Mapping.FormulaPrimaryKeyUpdate;
					break;
				case BulkOperationActionType.DeleteFromQuery:
				case BulkOperationActionType.UpdateFromQuery:
				case BulkOperationActionType.SaveChanges:
					//nothing to add
					break;
				case BulkOperationActionType.Synchronize:
					condition = item.Mapping.FormulaPrimaryKeySynchronize;
					break;
			}
		}

		if (string.IsNullOrEmpty(condition))
		{
			// For a nullable column C, "(DestinationTable.C = StagingTable.C OR (both IS NULL))"
			// lets NULL keys match each other.
			if (item.DestinationColumn != null && item.DestinationColumn.IsNullable)
			{
				join = "(DestinationTable." + item.DestinationEscapedName + " = StagingTable." + item.StagingName + " OR (DestinationTable." + item.DestinationEscapedName + " IS NULL AND StagingTable." + item.StagingName + " IS NULL))";
			}
			else
			{
				join = "DestinationTable." + item.DestinationEscapedName + " = StagingTable." + item.StagingName;
			}
		}
		else
		{
			join = "DestinationTable." + item.DestinationEscapedName + " = " + condition;
		}

		return join;
	}

	/// <summary>
	/// Builds and caches the SET list for updates. A soft delete run from Synchronize uses
	/// SynchronizeSoftDeleteFormula as the whole list.
	/// </summary>
	public string GetUpdateSetNames(BulkOperationContext context)
	{
		if (string.IsNullOrEmpty(UpdateSetStagingNames))
		{
			if (context.BulkOperation.InternalOptions.IsBulkUpdateFromSynchronizeSoftDelete)
			{
				UpdateSetStagingNames = context.BulkOperation.SynchronizeSoftDeleteFormula;
			}
			else
			{
				// Columns ignored for the current action, on the column or on its mapping, are
				// dropped. An empty result makes merge skip its update.
				UpdateSetStagingNames = string.Join(", ", context.BulkOperation.Context.UpdateColumns.Where(column =>
					{
						if (context.BulkOperation.Action == BulkOperationActionType.Update)
						{
							if (column.IgnoreOnUpdate || column.Mapping != null && column.Mapping.IgnoreOnUpdate)
							{
								return false;
							}
						}

						if (context.BulkOperation.Action == BulkOperationActionType.Merge)
						{
							if (column.IgnoreOnMergeUpdate || column.Mapping != null && column.Mapping.IgnoreOnMergeUpdate)
							{
								return false;
							}
						}

						if (context.BulkOperation.Action == BulkOperationActionType.Synchronize)
						{
							if (!column.IgnoreOnSynchronizeUpdate)
							{
								return column.Mapping == null || !column.Mapping.IgnoreOnSynchronizeUpdate;
							}

							return false;
						}

						return true;
					})
					.Select(column => BuildUpdateValue(context, column)));
			}
		}

		return UpdateSetStagingNames;
	}

	/// <summary>
	/// Chooses the right-hand side of one SET assignment. In order of precedence: a FormulaUpdate,
	/// then keeping the destination value when staging is NULL, then filling only a NULL
	/// destination, then plain assignment.
	/// </summary>
	private static string BuildUpdateValue(BulkOperationContext context, ColumnMapping2 column)
	{
		var operation = context.BulkOperation;

		if (column.Mapping != null && !string.IsNullOrEmpty(column.Mapping.FormulaUpdate))
		{
			return "DestinationTable." + column.DestinationEscapedName + " = " + column.Mapping.FormulaUpdate;
		}

		// IFNULL(staging, destination) keeps the destination value when the staging value is NULL.
		// For example, staging NULL with destination 5 stays 5.
		if (column.Mapping != null && column.Mapping.FormulaType == ColumnMappingFormulaType.UpdateIfNotNull
			|| operation.Action == BulkOperationActionType.Update && operation.OnUpdateUseCoalesce
			|| operation.Action == BulkOperationActionType.Merge && operation.OnMergeUpdateUseCoalesce
			|| operation.Action == BulkOperationActionType.Synchronize && operation.OnSynchronizeUpdateUseCoalesce
			|| operation.Action == BulkOperationActionType.Update && column.CoalesceOnUpdate
			|| operation.Action == BulkOperationActionType.Merge && column.CoalesceOnMergeUpdate
			|| operation.Action == BulkOperationActionType.Synchronize && column.CoalesceOnSynchronizeUpdate)
		{
			return "DestinationTable." + column.DestinationEscapedName + " = IFNULL(StagingTable." + column.StagingName + ", DestinationTable." + column.DestinationEscapedName + ")";
		}

		// IFNULL(destination, staging) writes the staging value only when the destination is NULL.
		// For example, destination 5 with staging 7 stays 5.
		if (operation.Action == BulkOperationActionType.Update && operation.OnUpdateUseCoalesceDestination
			|| operation.Action == BulkOperationActionType.Merge && operation.OnMergeUpdateUseCoalesceDestination
			|| operation.Action == BulkOperationActionType.Synchronize && operation.OnSynchronizeUpdateUseCoalesceDestination
			|| operation.Action == BulkOperationActionType.Update && column.CoalesceDestinationOnUpdate
			|| operation.Action == BulkOperationActionType.Merge && column.CoalesceDestinationOnMergeUpdate
			|| operation.Action == BulkOperationActionType.Synchronize && column.CoalesceDestinationOnSynchronizeUpdate)
		{
			return "DestinationTable." + column.DestinationEscapedName + " = IFNULL(DestinationTable." + column.DestinationEscapedName + ", StagingTable." + column.StagingName + ")";
		}

		return "DestinationTable." + column.DestinationEscapedName + " = StagingTable." + column.StagingName;
	}
}
