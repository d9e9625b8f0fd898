/*
 * Turns a bulk insert, update, delete or merge into SQL text and command parameters for one batch
 * of rows. PrepareInsert, PrepareUpdate, PrepareMerge and PrepareDelete each take a string
 * template, swap its @(Model.…) tokens for fragments built from the context's column mappings, and
 * call BuildStagingTable, which adds one parameter per row and column and, where the template has
 * a StagingTable token, a UNION ALL of one-row selects from RDB$DATABASE. The Bind methods later
 * walk BatchIterator over the same rows, RowCount through BatchOffset inclusive, and set those
 * parameters by name. Both sides name parameters through GetParameterName with the same column
 * positions, so a command must be prepared before it is bound.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using GarbeNia;

/// <summary>
/// Holds no fields. Every method reads the operation, its column lists and the row range from the
/// BulkOperationContext it is given, so the result depends only on that context and the command.
/// </summary>
internal class BulkSqlBuilder3
{
  /// <summary>
  /// Selects the full destination row whose key columns equal the parameters that
  /// BuildSetClauseFromParameters names. Tokens are filled with plain string Replace, so each token
  /// must be spelled exactly as the prepare methods spell it.
  /// </summary>
  internal const string AuditSelectSql = "SELECT * FROM @(Model.DestinationTableName) AS DestinationTable WHERE @(Model.AuditPK)";

  /// <summary>
  /// These one-row templates label their result with a ZZZ_Index value and a literal $action
  /// column. As with every template here, filling them is plain text replacement, with no quoting
  /// applied to what is inserted.
  /// </summary>
  internal const string DeleteStagingSelectSql = "SELECT @(Model.ZZZ_Index) AS ZZZ_Index, 'Deleted' AS \"$action\", @(Model.PreOutput) FROM @(Model.DestinationTableName) WHERE @(Model.PrimaryKeyStagingJoin);";

  internal const string InsertedSelectSql = "SELECT @(Model.ZZZ_Index) AS ZZZ_Index, 'Inserted' AS \"$action\", @(Model.PostOutput) FROM @(Model.DestinationTableName) WHERE @(Model.PrimaryKeyStagingJoin);";

  internal const string InsertedRowIdSelectSql = "SELECT @(Model.ZZZ_Index) AS ZZZ_Index, 'Inserted' AS \"$action\", last_insert_rowid() AS @(Model.PostOutput);";

  internal const string InsertedByRowIdSql = "SELECT @(Model.ZZZ_Index) AS ZZZ_Index, 'Inserted' AS \"$action\", @(Model.PostOutput) FROM @(Model.DestinationTableName) WHERE ROWID = last_insert_rowid();";

  internal const string InsertedOrRowIdSql = "SELECT @(Model.ZZZ_Index) AS ZZZ_Index, 'Inserted' AS \"$action\", @(Model.PostOutput) FROM @(Model.DestinationTableName) WHERE (@(Model.PrimaryKeyStagingJoin)) OR ROWID = last_insert_rowid();";

  /// <summary>
  /// PrepareDelete fills this template. PrimaryKeyWhere becomes an OR of one parenthesized AND
  /// group per row. The template has no StagingTable token, so the staging step only adds the key
  /// parameters and leaves the text unchanged.
  /// </summary>
  internal const string DeleteByKeySql =
    "DELETE  FROM @(Model.DestinationTableName)  AS DestinationTable\r\n" +
    "WHERE @(Model.PrimaryKeyWhere)\r\n" +
    ";";

  /// <summary>
  /// The SELECT comes before the DELETE so that it can read the rows while they still exist,
  /// labelled with the staging row's ZZZ_Index. The DELETE then removes the same rows through the
  /// same join.
  /// </summary>
  internal const string DeleteStagingJoinSql =
    "SELECT StagingTable.ZZZ_Index, 'DELETE' AS $action, @(Model.OutputDeleted)\r\n" +
    "FROM @(Model.DestinationTableName) AS DestinationTable\r\n" +
    "INNER JOIN (\r\n" +
    "@(Model.StagingTable)\r\n" +
    ") AS StagingTable\r\n" +
    "ON @(Model.PrimaryKeyStagingJoin);\r\n" +
    "\r\n" +
    "DELETE  DestinationTable\r\n" +
    "FROM @(Model.DestinationTableName) AS DestinationTable\r\n" +
    "INNER JOIN (\r\n" +
    "@(Model.StagingTable)\r\n" +
    ") AS StagingTable\r\n" +
    "ON @(Model.PrimaryKeyStagingJoin)\r\n" +
    ";";

  /// <summary>
  /// The staging source is a UNION ALL with one SELECT per row, so the whole batch is inserted by a
  /// single INSERT … SELECT statement.
  /// </summary>
  internal const string InsertFromStagingSql =
    "INSERT  INTO @(Model.DestinationTableName) (@(Model.InsertColumnNames))\r\n" +
    "@(Model.StagingTable)\r\n";

  /// <summary>
  /// The VALUES list holds the parameters of only one row (RowCount), so this form inserts a single
  /// row and returns its columns through RETURNING.
  /// </summary>
  internal const string InsertReturningSql =
    "INSERT  INTO @(Model.DestinationTableName) (@(Model.InsertColumnNames))\r\n" +
    "VALUES (@(Model.InsertValues)) RETURNING @(Model.Returning)\r\n";

  internal const string InsertEmptyValuesSql =
    "INSERT  INTO @(Model.DestinationTableName)\r\n" +
    "VALUES @(Model.EmptyValueList)\r\n" +
    ";";

  /// <summary>
  /// Reads back the rows just inserted by the identity range LAST_INSERT_ID() up to
  /// LAST_INSERT_ID() + row_count(), ordered by identity, and labels each one with its identity as
  /// ZZZ_Index.
  /// </summary>
  internal const string MysqlInsertSelectSql =
    "\r\n" +
    "INSERT  INTO @(Model.DestinationTableName)\r\n" +
    "VALUES @(Model.EmptyValueList);\r\n" +
    "\r\n" +
    "SELECT  @(Model.IdentityColumnName) AS ZZZ_Index,\r\n" +
    "        'INSERT' AS $action,\r\n" +
    "        @(Model.OutputInserted)\r\n" +
    "FROM     @(Model.DestinationTableName) AS DestinationTable\r\n" +
    "WHERE   @(Model.IdentityColumnName) >= LAST_INSERT_ID()\r\n" +
    "        AND @(Model.IdentityColumnName)  < LAST_INSERT_ID() + row_count()\r\n" +
    "ORDER BY @(Model.IdentityColumnName);\r\n";

  /// <summary>
  /// The table is locked under its plain name for writing and under the DestinationTable alias for
  /// reading, because the SELECT uses the alias. The lock spans the INSERT and the read-back, and
  /// UNLOCK TABLES ends the script.
  /// </summary>
  internal const string MysqlLockedInsertSql =
    "LOCK TABLES @(Model.DestinationTableName) WRITE, @(Model.DestinationTableName) AS DestinationTable READ;\r\n" +
    "\r\n" +
    "INSERT  INTO @(Model.DestinationTableName)\r\n" +
    "VALUES @(Model.EmptyValueList);\r\n" +
    "\r\n" +
    "SELECT  @(Model.IdentityColumnName) AS ZZZ_Index,\r\n" +
    "        'INSERT' AS $action,\r\n" +
    "        @(Model.OutputInserted)\r\n" +
    "FROM     @(Model.DestinationTableName) AS DestinationTable\r\n" +
    "WHERE   @(Model.IdentityColumnName) >= LAST_INSERT_ID()\r\n" +
    "        AND @(Model.IdentityColumnName)  < LAST_INSERT_ID() + row_count()\r\n" +
    "ORDER BY @(Model.IdentityColumnName);\r\n" +
    "\r\n" +
    "UNLOCK TABLES;\r\n";

  /// <summary>
  /// Has only a WHEN MATCHED branch, so staging rows without a matching destination row are
  /// ignored. ConcurrencyCondition is either empty or starts with " AND ", so it can follow WHEN
  /// MATCHED directly.
  /// </summary>
  internal const string MergeUpdateSql =
    "MERGE INTO @(Model.DestinationTableName) AS DestinationTable\r\n" +
    "USING\r\n" +
    "(\r\n" +
    "@(Model.StagingTable)\r\n" +
    ") AS StagingTable\r\n" +
    "ON @(Model.PrimaryKeyStagingJoin)\r\n" +
    "WHEN MATCHED @(Model.ConcurrencyCondition) THEN\r\n" +
    "    UPDATE\r\n" +
    "    SET     @(Model.UpdateSetStagingNames)\r\n";

  /// <summary>
  /// Has no StagingTable token. The key comparison and the SET values are parameters of the batch's
  /// first row, so this statement updates one row and returns it.
  /// </summary>
  internal const string UpdateReturningSql =
    "UPDATE  @(Model.DestinationTableName) AS DestinationTable\r\n" +
    "SET @(Model.UpdateSetStagingNames)\r\n" +
    "WHERE @(Model.PrimaryKeyStagingJoin) RETURNING @(Model.Returning)\r\n";

  /// <summary>
  /// Selects the old values, updates through the same join, and then selects the new values. Both
  /// result sets carry StagingTable.ZZZ_Index, so each before-and-after pair can be matched to its
  /// source row.
  /// </summary>
  internal const string UpdateStagingJoinSql =
    "SELECT StagingTable.ZZZ_Index, 'UPDATE' AS $action, @(Model.OutputDeleted)\r\n" +
    "FROM @(Model.DestinationTableName) AS DestinationTable\r\n" +
    "INNER JOIN (\r\n" +
    "@(Model.StagingTable)\r\n" +
    ") AS StagingTable\r\n" +
    "ON @(Model.PrimaryKeyStagingJoin);\r\n" +
    "\r\n" +
    "UPDATE  @(Model.DestinationTableName) AS DestinationTable\r\n" +
    "INNER JOIN (\r\n" +
    "@(Model.StagingTable)\r\n" +
    ") AS StagingTable\r\n" +
    "ON @(Model.PrimaryKeyStagingJoin)\r\n" +
    "SET     @(Model.UpdateSetStagingNames);\r\n" +
    "\r\n" +
    "SELECT StagingTable.ZZZ_Index, 'UPDATE' AS $action, @(Model.OutputInserted)\r\n" +
    "FROM @(Model.DestinationTableName) AS DestinationTable\r\n" +
    "INNER JOIN (\r\n" +
    "@(Model.StagingTable)\r\n" +
    ") AS StagingTable\r\n" +
    "ON @(Model.PrimaryKeyStagingJoin);\r\n";

  /// <summary>
  /// PrepareMerge uses this template when UpdateColumns is not empty. Rows that match are updated,
  /// subject to the concurrency condition, and rows that don't match are inserted from their
  /// staging columns.
  /// </summary>
  internal const string MergeInsertUpdateSql =
    "MERGE INTO @(Model.DestinationTableName) AS DestinationTable\r\n" +
    "USING\r\n" +
    "(\r\n" +
    "@(Model.StagingTable)\r\n" +
    ") AS StagingTable\r\n" +
    "ON @(Model.PrimaryKeyStagingJoin)\r\n" +
    "WHEN MATCHED @(Model.ConcurrencyCondition) THEN\r\n" +
    "    UPDATE\r\n" +
    "    SET     @(Model.UpdateSetStagingNames)\r\n" +
    "WHEN NOT MATCHED THEN\r\n" +
    "    INSERT ( @(Model.InsertColumnNames) )\r\n" +
    "    VALUES ( @(Model.InsertStagingNames) )";

  /// <summary>
  /// Filled by PrepareMerge when audit or output is on. MATCHING lists every key destination name,
  /// and the values are the parameters of one row. RETURNING is filled later by
  /// AddOutputParameters.
  /// </summary>
  internal const string UpsertMatchingSql =
    "UPDATE or INSERT INTO @(Model.DestinationTableName) \r\n" +
    "(@(Model.MergeColumnNames))\r\n" +
    "VALUES (@(Model.MergeValues))\r\n" +
    "MATCHING (@(Model.MergeMatching)) RETURNING @(Model.Returning)";

  /// <summary>
  /// PrepareMerge uses this template when UpdateColumns is empty. Only unmatched rows are inserted,
  /// and matched rows are left as they are.
  /// </summary>
  internal const string MergeInsertOnlySql =
    "MERGE INTO @(Model.DestinationTableName) AS DestinationTable\r\n" +
    "USING\r\n" +
    "(\r\n" +
    "@(Model.StagingTable)\r\n" +
    ") AS StagingTable\r\n" +
    "ON @(Model.PrimaryKeyStagingJoin)\r\n" +
    "WHEN NOT MATCHED THEN\r\n" +
    "    INSERT ( @(Model.InsertColumnNames) )\r\n" +
    "    VALUES ( @(Model.InsertStagingNames) )";

  /// <summary>
  /// Keeps a range lock on the destination for the whole MERGE. OUTPUT returns $action, the staging
  /// ZZZ_Index and the deleted and inserted column lists for each row it changes.
  /// </summary>
  internal const string MergeHoldLockSql =
    "MERGE INTO @(Model.DestinationTableName) WITH (HOLDLOCK) AS DestinationTable\r\n" +
    "USING\r\n" +
    "(\r\n" +
    "@(Model.StagingTable)\r\n" +
    ") AS StagingTable\r\n" +
    "ON @(Model.PrimaryKeyStagingJoin)\r\n" +
    "WHEN NOT MATCHED THEN\r\n" +
    "    INSERT ( @(Model.InsertColumnNames) )\r\n" +
    "    VALUES ( @(Model.InsertStagingNames) )\r\n" +
    "OUTPUT\r\n" +
    "    $action,\r\n" +
    "    StagingTable.ZZZ_Index,\r\n" +
    "    @(Model.OutputDeleted),\r\n" +
    "    @(Model.OutputInserted)\r\n" +
    ";";

  /// <summary>
  /// BuildStagingSelects casts each destination column's integer DbType to this enum. A value that
  /// matches no member also matches no case in that switch, and the parameter is then left without
  /// a CAST.
  /// </summary>
  private enum FirebirdDbType
  {
    BigInt = 1,
    Binary = 2,
    Boolean = 3,
    Char = 4,
    Date = 5,
    Decimal = 6,
    Double = 7,
    Float = 8,
    Guid = 9,
    Integer = 10,
    Numeric = 11,
    SmallInt = 12,
    Text = 13,
    Time = 14,
    TimeStamp = 15,
    VarChar = 16
  }

  /// <summary>
  /// Creates no parameters. The key condition it writes names parameters of the batch's first row,
  /// which must already be on the command.
  /// </summary>
  public void PrepareAuditQuery(BulkOperationContext context, DbCommand command)
  {
    BulkOperation bulk = context.BulkOperation;
    string commandText = AuditSelectSql
      .Replace("@(Model.DestinationTableName)", bulk.Context.DestinationTableName)
      .Replace("@(Model.AuditPK)", BuildSetClauseFromParameters(context));
    command.CommandText = commandText;
  }

  public string AddOutputParameters(BulkOperationContext context, DbCommand command, string commandText)
  {
    // With no output mappings, "1" keeps the RETURNING clause syntactically complete, and no
    // output parameters are added.
    if (context.BulkOperation.Context.OutputMappings.Count == 0)
    {
      return commandText.Replace("@(Model.Returning)", "1");
    }

    var columns = context.BulkOperation.Context.OutputMappings;
    var returning = new List<string>();
    for (int i = 0; i < columns.Count; i++)
    {
      ColumnMapping2 column = columns[i];
      // This name does not go through GetParameterName, so it carries no prefix, suffix or row
      // index.
      string parameterName = "@out_" + column.DestinationName;
      DbParameter parameter = command.CreateParameter();
      parameter.ParameterName = parameterName;
      ProviderParameterBinders.SetFirebirdDbType(parameter, column.DestinationColumn.DbType);
      parameter.Direction = ParameterDirection.Output;
      command.Parameters.Add(parameter);
      returning.Add(column.DestinationName);
    }

    return commandText.Replace("@(Model.Returning)", string.Join(", ", returning));
  }

  public string BuildSetClauseFromParameters(BulkOperationContext context)
  {
    BulkOperation bulk = context.BulkOperation;
    var columns = bulk.Context.PrimaryKeyMappings;
    var assignments = new List<string>();
    for (int i = 0; i < columns.Count; i++)
    {
      ColumnMapping2 column = columns[i];
      // The parameter is chosen by the key column's position in UpdateColumns, not in the key
      // list.
      int parameterIndex = bulk.Context.UpdateColumns.IndexOf(column);
      // A key mapping whose source is ZZZ_Index gets no condition. If every key is like that, the
      // result is an empty string.
      if (column.SourceName != "ZZZ_Index")
      {
        // The batch's first row names the key, as the update's key match does.
        string parameterName = GetParameterName(context, "@", context.RowCount, parameterIndex);
        assignments.Add("DestinationTable." + column.DestinationName + " = " + parameterName);
      }
    }
    return string.Join(" AND ", assignments);
  }

  /// <summary>
  /// Lists every key mapping's destination name, including any whose source is ZZZ_Index, for the
  /// MATCHING clause.
  /// </summary>
  public string BuildMergeMatching(BulkOperationContext context)
  {
    var columns = context.BulkOperation.Context.PrimaryKeyMappings;
    return string.Join(", ", columns.Select(x => x.DestinationName));
  }

  public string BuildMergeValues(BulkOperationContext context)
  {
    // ZZZ_Index is filtered out first; each value takes the position of its column in
    // UpdateColumns, the index the staging parameters were named with.
    var columns = context.BulkOperation.Context.UpdateColumns.Where(x => x.SourceName != "ZZZ_Index").ToList();
    var values = new List<string>();
    for (int columnIndex = 0; columnIndex < columns.Count; columnIndex++)
    {
      int rowIndex = context.RowCount;
      if (columns[columnIndex].SourceName != "ZZZ_Index")
      {
        values.Add(GetParameterName(context, "@", rowIndex, context.BulkOperation.Context.UpdateColumns.IndexOf(columns[columnIndex])));
      }
    }
    return string.Join(", ", values);
  }

  /// <summary>
  /// Returns either an empty string or a string that starts with " AND ", so it can be appended
  /// after WHEN MATCHED. Example: one concurrency mapping Version gives " AND
  /// DestinationTable.Version = StagingTable." followed by that mapping's staging name.
  /// </summary>
  public string BuildConcurrencyCondition(BulkOperationContext context)
  {
    BulkOperation bulk = context.BulkOperation;
    string condition = string.Join(" AND ", bulk.Context.ConcurrencyMappings.Select(x => "DestinationTable." + x.DestinationName + " = StagingTable." + x.StagingName));
    if (!string.IsNullOrEmpty(condition))
    {
      condition = " AND " + condition;
    }

    if (bulk.Action == BulkOperationActionType.Merge)
    {
      // Every listed column must be equal, and two NULLs count as equal.
      if (bulk.Context.MatchedAndConditionMappings.Count > 0)
      {
        condition = condition + " AND " + string.Join(" AND ", bulk.Context.MatchedAndConditionMappings.Select(x => string.Format("((DestinationTable.{0} IS NULL AND StagingTable.{1} IS NULL) OR DestinationTable.{0} = StagingTable.{1})", x.DestinationName, x.StagingName)));
      }
      // At least one listed column must differ. NULL against a non-NULL value counts as a
      // difference, while two NULLs do not.
      if (bulk.Context.MatchedAndOneNotConditionMappings.Count > 0)
      {
        condition = condition + " AND (" + string.Join(" OR ", bulk.Context.MatchedAndOneNotConditionMappings.Select(x => string.Format("((DestinationTable.{0} IS NULL AND StagingTable.{1} IS NOT NULL) OR (DestinationTable.{0} IS NOT NULL AND StagingTable.{1} IS NULL) OR DestinationTable.{0} <> StagingTable.{1})", x.DestinationName, x.StagingName))) + ")";
      }
    }
    return condition;
  }

  public string BuildPrimaryKeyWhere(BulkOperationContext context)
  {
    BulkOperation bulk = context.BulkOperation;
    if (bulk.Action == BulkOperationActionType.Delete)
    {
      var columns = bulk.Context.PrimaryKeyMappings;
      var rowConditions = new List<string>();
      for (int rowIndex = context.RowCount; rowIndex <= context.BatchOffset; rowIndex++)
      {
        var conditions = new List<string>();
        for (int columnIndex = 0; columnIndex < columns.Count; columnIndex++)
        {
          ColumnMapping2 column = columns[columnIndex];
          if (column.SourceName != "ZZZ_Index")
          {
            string parameterName = GetParameterName(context, "@", rowIndex, columnIndex);
            conditions.Add("DestinationTable." + column.DestinationName + " = " + parameterName);
          }
        }
        rowConditions.Add("(" + string.Join(" AND ", conditions) + ")");
      }
      return string.Join(" OR ", rowConditions);
    }

    // For any other action, builds one AND group whose names use the "@PK_" prefix and row index
    // 0.
    var keyColumns = bulk.Context.PrimaryKeyMappings;
    var keyConditions = new List<string>();
    for (int columnIndex = 0; columnIndex < keyColumns.Count; columnIndex++)
    {
      int rowIndex = 0;
      ColumnMapping2 column = keyColumns[columnIndex];
      if (column.SourceName != "ZZZ_Index")
      {
        string parameterName = GetParameterName(context, "@PK_", rowIndex, columnIndex);
        keyConditions.Add("DestinationTable." + column.DestinationName + " = " + parameterName);
      }
    }
    return string.Join(" AND ", keyConditions);
  }

  /// <summary>
  /// Builds the parameters for one row, RowCount, in insert-column order. They match the names
  /// BuildStagingSelects creates for the same row during an insert.
  /// </summary>
  public string BuildInsertValues(BulkOperationContext context)
  {
    var values = new List<string>();
    var columns = GetInsertColumns(context.BulkOperation);
    int rowIndex = context.RowCount;
    for (int columnIndex = 0; columnIndex < columns.Count; columnIndex++)
    {
      values.Add(GetParameterName(context, "@", rowIndex, columnIndex));
    }
    return string.Join(", ", values);
  }

  /// <summary>
  /// Uses the same ZZZ_Index filter as BuildMergeValues, so the column list and the value list line
  /// up position by position.
  /// </summary>
  public string BuildMergeColumnNames(BulkOperationContext context)
  {
    var columns = context.BulkOperation.Context.UpdateColumns.Where(x => x.SourceName != "ZZZ_Index");
    return string.Join(", ", columns.Select(x => x.DestinationName));
  }

  /// <summary>
  /// The Delete action makes BuildStagingTable create one parameter per key column and row. The
  /// WHERE clause built above refers to exactly those names.
  /// </summary>
  public void PrepareDelete(BulkOperationContext context, DbCommand command)
  {
    BulkOperation bulk = context.BulkOperation;
    string commandText = DeleteByKeySql
      .Replace("@(Model.DestinationTableName)", bulk.Context.DestinationTableName)
      .Replace("@(Model.PrimaryKeyWhere)", BuildPrimaryKeyWhere(context));
    commandText = BuildStagingTable(context, command, commandText);
    command.CommandText = commandText;
  }

  /// <summary>
  /// Audit or output mode switches to a single-row INSERT … RETURNING. Otherwise one INSERT …
  /// SELECT covers every row in the batch.
  /// </summary>
  public void PrepareInsert(BulkOperationContext context, DbCommand command)
  {
    BulkOperation bulk = context.BulkOperation;
    bool isAudit = bulk.UseAudit || bulk.Context.OutputMappings.Count > 0;

    if (!isAudit)
    {
      string commandText = InsertFromStagingSql
        .Replace("@(Model.DestinationTableName)", bulk.Context.DestinationTableName)
        .Replace("@(Model.InsertColumnNames)", BuildInsertColumnNames(context));
      commandText = BuildStagingTable(context, command, commandText);
      command.CommandText = commandText;
      return;
    }

    // Only the first row's parameters appear in this text, but BuildStagingTable still creates
    // parameters for every row in the range. AddOutputParameters adds the output parameters.
    string returningText = InsertReturningSql
      .Replace("@(Model.DestinationTableName)", bulk.Context.DestinationTableName)
      .Replace("@(Model.InsertColumnNames)", BuildInsertColumnNames(context))
      .Replace("@(Model.InsertValues)", BuildInsertValues(context))
      .Replace("@(Model.Returning)", BuildReturningList(context));
    returningText = BuildStagingTable(context, command, returningText);
    returningText = AddOutputParameters(context, command, returningText);
    command.CommandText = returningText;
  }

  /// <summary>
  /// Without audit or output, a MERGE covers the whole batch. With audit or output, a Firebird
  /// UPDATE OR INSERT for the first row's values is built instead.
  /// </summary>
  public void PrepareMerge(BulkOperationContext context, DbCommand command)
  {
    BulkOperation bulk = context.BulkOperation;
    bool isAudit = bulk.UseAudit || bulk.Context.OutputMappings.Count > 0;

    if (!isAudit)
    {
      // With no update columns, the insert-only merge is used. This also avoids an empty SET list.
      string commandText = bulk.Context.UpdateColumns.Count > 0 ? MergeInsertUpdateSql : MergeInsertOnlySql;
      commandText = commandText
        .Replace("@(Model.DestinationTableName)", bulk.Context.DestinationTableName)
        .Replace("@(Model.PrimaryKeyStagingJoin)", BuildPrimaryKeyJoin(context))
        .Replace("@(Model.UpdateSetStagingNames)", BuildUpdateSetClause(context))
        .Replace("@(Model.ConcurrencyCondition)", BuildConcurrencyCondition(context))
        .Replace("@(Model.InsertColumnNames)", BuildInsertColumnNames(context))
        .Replace("@(Model.InsertStagingNames)", BuildInsertStagingNames(context));
      commandText = BuildStagingTable(context, command, commandText);
      command.CommandText = commandText;
      return;
    }

    string upsertText = UpsertMatchingSql
      .Replace("@(Model.DestinationTableName)", bulk.Context.DestinationTableName)
      .Replace("@(Model.MergeColumnNames)", BuildMergeColumnNames(context))
      .Replace("@(Model.MergeValues)", BuildMergeValues(context))
      .Replace("@(Model.MergeMatching)", BuildMergeMatching(context));
    upsertText = BuildStagingTable(context, command, upsertText);
    upsertText = AddOutputParameters(context, command, upsertText);
    command.CommandText = upsertText;
  }

  /// <summary>
  /// Only forwards to BuildStagingSource. It is the single entry point the prepare methods use for
  /// staging.
  /// </summary>
  public string BuildStagingTable(BulkOperationContext context, DbCommand command, string commandText)
  {
    commandText = BuildStagingSource(context, command, commandText);
    return commandText;
  }

  /// <summary>
  /// Picks the column list by action: insert columns, key mappings, or UpdateColumns for both
  /// Update and Merge. Parameter names carry each column's position in the list chosen here, so the
  /// binder and the key and set builders must use the same list. Any other action adds no
  /// parameters and returns the text unchanged.
  /// </summary>
  public string BuildStagingSource(BulkOperationContext context, DbCommand command, string commandText)
  {
    BulkOperation bulk = context.BulkOperation;
    if (bulk.Action == BulkOperationActionType.Insert)
    {
      var columns = GetInsertColumns(bulk);
      return BuildStagingSelects(context, command, columns, commandText);
    }
    if (bulk.Action == BulkOperationActionType.Delete)
    {
      return BuildStagingSelects(context, command, bulk.Context.PrimaryKeyMappings, commandText);
    }
    if (bulk.Action == BulkOperationActionType.Update)
    {
      return BuildStagingSelects(context, command, bulk.Context.UpdateColumns, commandText);
    }
    if (bulk.Action == BulkOperationActionType.Merge)
    {
      var columns = bulk.Context.UpdateColumns;
      return BuildStagingSelects(context, command, columns, commandText);
    }
    return commandText;
  }

  /// <summary>
  /// Has an empty body and does nothing with its arguments.
  /// </summary>
  public void ApplyStagingValues(BulkOperationContext context, DbCommand command, List<ColumnMapping2> columns)
  {
  }

  /// <summary>
  /// For each row from RowCount to BatchOffset, builds one SELECT from RDB$DATABASE, which returns
  /// one row. Each value is a parameter CAST to the destination column's type and aliased to its
  /// staging name. A matching parameter is created with that column's type and size.
  /// </summary>
  public string BuildStagingSelects(BulkOperationContext context, DbCommand command, List<ColumnMapping2> columns, string commandText)
  {
    var selects = new List<string>();
    for (int rowIndex = context.RowCount; rowIndex <= context.BatchOffset; rowIndex++)
    {
      var values = new List<string>();
      for (int columnIndex = 0; columnIndex < columns.Count; columnIndex++)
      {
        ColumnMapping2 column = columns[columnIndex];
        // The skip happens after columnIndex is assigned, so the later columns keep their
        // positions in the full list. With [ZZZ_Index, Id, Name], Id and Name become @0_1 and
        // @0_2, not @0_0 and @0_1.
        if (column.SourceName == "ZZZ_Index")
        {
          continue;
        }

        string parameterName = GetParameterName(context, "@", rowIndex, columnIndex);
        string value = parameterName;
        var destinationColumn = column.DestinationColumn;

        switch ((FirebirdDbType)destinationColumn.DbType)
        {
          case FirebirdDbType.BigInt:
            value = "CAST(" + value + " AS BIGINT)";
            break;
          case FirebirdDbType.Binary:
            // A Size of int.MaxValue marks an unbounded binary value, which is cast to BLOB. Any
            // other size becomes a fixed CHAR, for example Size 16 gives CHAR(16).
            if (destinationColumn.Size == int.MaxValue)
            {
              value = "CAST(" + value + " AS BLOB)";
            }
            else
            {
              value = "CAST(" + value + " AS CHAR(" + destinationColumn.Size.ToString() + "))";
            }
            break;
          case FirebirdDbType.Boolean:
            value = "CAST(" + value + " AS BOOLEAN)";
            break;
          case FirebirdDbType.Char:
            value = "CAST(" + value + " AS CHAR(" + destinationColumn.Size.ToString() + "))";
            break;
          case FirebirdDbType.Date:
            value = "CAST(" + value + " AS DATE)";
            break;
          case FirebirdDbType.Decimal:
            // Precision and scale come from the destination column. For example, 18 and 4 give
            // "CAST(@0_1 AS DECIMAL(18, 4))".
            value = "CAST(" + value + " AS DECIMAL(" + destinationColumn.Precision.ToString() + ", " + destinationColumn.Scale.ToString() + "))";
            break;
          case FirebirdDbType.Double:
            value = "CAST(" + value + " AS DOUBLE PRECISION)";
            break;
          case FirebirdDbType.Float:
            value = "CAST(" + value + " AS FLOAT)";
            break;
          case FirebirdDbType.Guid:
            value = "CAST(" + value + " AS GUID)";
            break;
          case FirebirdDbType.Integer:
            value = "CAST(" + value + " AS INT)";
            break;
          case FirebirdDbType.Numeric:
            value = "CAST(" + value + " AS NUMERIC(" + destinationColumn.Precision.ToString() + ", " + destinationColumn.Scale.ToString() + "))";
            break;
          case FirebirdDbType.SmallInt:
            value = "CAST(" + value + " AS SMALLINT)";
            break;
          case FirebirdDbType.Text:
            value = "CAST(" + value + " AS BLOB SUB_TYPE TEXT)";
            break;
          case FirebirdDbType.Time:
            value = "CAST(" + value + " AS TIME)";
            break;
          case FirebirdDbType.TimeStamp:
            value = "CAST(" + value + " AS TIMESTAMP)";
            break;
          case FirebirdDbType.VarChar:
            value = "CAST(" + value + " AS VARCHAR(" + destinationColumn.Size.ToString() + "))";
            break;
        }

        // The alias is the staging name, which is how the join, SET and insert fragments refer to
        // this value.
        values.Add(value + " AS " + column.StagingName);

        DbParameter parameter = command.CreateParameter();
        parameter.ParameterName = parameterName;
        ProviderParameterBinders.SetFirebirdDbType(parameter, destinationColumn.DbType);
        // Size is copied from the destination column for every type, including types whose CAST
        // carries no length.
        parameter.Size = destinationColumn.Size;
        command.Parameters.Add(parameter);
      }

      string select = "SELECT " + string.Join(", ", values) + " FROM RDB$DATABASE";
      selects.Add(select);
    }

    // Three rows give three SELECTs joined by two "UNION ALL" separators. When RowCount exceeds
    // BatchOffset, there are no selects and the token is replaced by an empty string.
    string stagingTable = string.Join(Environment.NewLine + "UNION ALL ", selects);
    commandText = commandText.Replace("@(Model.StagingTable)", stagingTable);
    return commandText;
  }

  public void RejectUnsupported(BulkOperationContext context, DbCommand command)
  {
    throw new Exception("Unsupported");
  }

  /// <summary>
  /// Without audit or output, an update-only MERGE covers the whole batch. With audit or output, an
  /// UPDATE … RETURNING uses the first row's parameters, while staging parameters are still created
  /// for every row.
  /// </summary>
  public void PrepareUpdate(BulkOperationContext context, DbCommand command)
  {
    BulkOperation bulk = context.BulkOperation;
    bool isAudit = bulk.UseAudit || bulk.Context.OutputMappings.Count > 0;

    if (!isAudit)
    {
      string commandText = MergeUpdateSql
        .Replace("@(Model.DestinationTableName)", bulk.Context.DestinationTableName)
        .Replace("@(Model.PrimaryKeyStagingJoin)", BuildPrimaryKeyJoin(context))
        .Replace("@(Model.UpdateSetStagingNames)", BuildUpdateSetClause(context))
        .Replace("@(Model.ConcurrencyCondition)", BuildConcurrencyCondition(context));
      commandText = BuildStagingTable(context, command, commandText);
      command.CommandText = commandText;
      return;
    }

    string returningText = UpdateReturningSql
      .Replace("@(Model.DestinationTableName)", bulk.Context.DestinationTableName)
      .Replace("@(Model.PrimaryKeyStagingJoin)", BuildPrimaryKeyJoin(context))
      .Replace("@(Model.UpdateSetStagingNames)", BuildUpdateSetClause(context));
    returningText = BuildStagingTable(context, command, returningText);
    returningText = AddOutputParameters(context, command, returningText);
    command.CommandText = returningText;
  }

  /// <summary>
  /// Always returns null, whatever the context holds.
  /// </summary>
  public ExecutionResult CreateNullResult(BulkOperationContext context)
  {
    return null;
  }

  public void BindInsertValues(BulkOperationContext context, DbCommand command)
  {
    BindValues(context, command);
  }

  public void BindUpdateValues(BulkOperationContext context, DbCommand command)
  {
    BindValues(context, command);
  }

  public void BindMergeValues(BulkOperationContext context, DbCommand command)
  {
    BindValues(context, command);
  }

  /// <summary>
  /// Every Bind entry point above ends here, so all actions bind parameters the same way.
  /// </summary>
  public void BindValues(BulkOperationContext context, DbCommand command)
  {
    BindBulkParameters(context, command);
  }

  /// <summary>
  /// Sets the values of parameters that already exist, looking each one up by the name
  /// GetParameterName gives. A null source value becomes DBNull.Value, so the parameter is sent as
  /// SQL NULL. The iterator must sit just before row RowCount, because each row begins with
  /// MoveNext.
  /// </summary>
  public void BindBulkParameters(BulkOperationContext context, DbCommand command)
  {
    BulkOperation bulk = context.BulkOperation;

    // Uses the same column list and positions as the insert staging, so every name created during
    // preparation gets a value.
    if (bulk.Action == BulkOperationActionType.Insert)
    {
      var columns = GetInsertColumns(bulk);
      for (int rowIndex = context.RowCount; rowIndex <= context.BatchOffset; rowIndex++)
      {
        // Each row reads its values through BatchIterator. MoveNext is called once per row,
        // before the row's columns are read by source ordinal.
        context.BatchIterator.MoveNext();
        for (int columnIndex = 0; columnIndex < columns.Count; columnIndex++)
        {
          ColumnMapping2 column = columns[columnIndex];
          string parameterName = GetParameterName(context, "@", rowIndex, columnIndex);
          object value = context.BatchIterator.GetValue(column.Accessor);
          command.Parameters[parameterName].Value = value ?? DBNull.Value;
        }
      }
      return;
    }

    // Binds the key columns by their position in PrimaryKeyMappings, which matches the delete
    // staging and BuildPrimaryKeyWhere.
    if (bulk.Action == BulkOperationActionType.Delete)
    {
      for (int rowIndex = context.RowCount; rowIndex <= context.BatchOffset; rowIndex++)
      {
        context.BatchIterator.MoveNext();
        var columns = bulk.Context.PrimaryKeyMappings;
        for (int columnIndex = 0; columnIndex < columns.Count; columnIndex++)
        {
          ColumnMapping2 column = columns[columnIndex];
          string parameterName = GetParameterName(context, "@", rowIndex, columnIndex);
          object value = context.BatchIterator.GetValue(column.Accessor);
          command.Parameters[parameterName].Value = value ?? DBNull.Value;
        }
      }
      return;
    }

    // Skips ZZZ_Index but keeps the full-list column index, which matches how BuildStagingSelects
    // named these parameters.
    if (bulk.Action == BulkOperationActionType.Update)
    {
      var columns = bulk.Context.UpdateColumns;
      for (int rowIndex = context.RowCount; rowIndex <= context.BatchOffset; rowIndex++)
      {
        context.BatchIterator.MoveNext();
        for (int columnIndex = 0; columnIndex < columns.Count; columnIndex++)
        {
          ColumnMapping2 column = columns[columnIndex];
          if (column.SourceName != "ZZZ_Index")
          {
            string parameterName = GetParameterName(context, "@", rowIndex, columnIndex);
            object value = context.BatchIterator.GetValue(column.Accessor);
            command.Parameters[parameterName].Value = value ?? DBNull.Value;
          }
        }
      }
      return;
    }

    if (bulk.Action == BulkOperationActionType.Merge)
    {
      var columns = bulk.Action == BulkOperationActionType.Delete ? bulk.Context.DeleteKeyMappings : bulk.Context.UpdateColumns;
      // ZZZ_Index is filtered out here; the merge loop below names each value by its column's
      // position in UpdateColumns, the index the staging parameters were named with.
      columns = columns.Where(x => x.SourceName != "ZZZ_Index").ToList();

      if (bulk.Action == BulkOperationActionType.Synchronize)
      {
        var table = (DataTable)context.Result;
        for (int rowIndex = context.RowCount; rowIndex <= context.BatchOffset; rowIndex++)
        {
          DataRow row = table.NewRow();
          table.Rows.Add(row);
          context.BatchIterator.MoveNext();
          for (int columnIndex = 0; columnIndex < columns.Count; columnIndex++)
          {
            ColumnMapping2 column = columns[columnIndex];
            string parameterName = GetParameterName(context, "@", rowIndex, columnIndex);
            object value = context.BatchIterator.GetValue(column.Accessor);
            command.Parameters[parameterName].Value = value ?? DBNull.Value;
            if (bulk.Context.PrimaryKeyMappings.Contains(column))
            {
              row[column.DestinationName] = value;
            }
          }
        }
        return;
      }

      for (int rowIndex = context.RowCount; rowIndex <= context.BatchOffset; rowIndex++)
      {
        context.BatchIterator.MoveNext();
        for (int columnIndex = 0; columnIndex < columns.Count; columnIndex++)
        {
          ColumnMapping2 column = columns[columnIndex];
          // Example: with UpdateColumns [ZZZ_Index, Id, Name], the filtered list holds Id at 0 and
          // Name at 1, but IndexOf gives 1 and 2. On the first row, the names are therefore @0_1
          // and @0_2.
          string parameterName = GetParameterName(context, "@", rowIndex, bulk.Context.UpdateColumns.IndexOf(column));
          object value = context.BatchIterator.GetValue(column.Accessor);
          command.Parameters[parameterName].Value = value ?? DBNull.Value;
        }
      }
    }
  }

  public void SetIndexRangeParameters(BulkOperationContext context, DbCommand command)
  {
    BulkOperation bulk = context.BulkOperation;
    // Both names follow the same pattern: CommandParameterPrefix, then the RowCount part when
    // CommandParameterAddRowIndex is set, then the suffix.
    string startName = "@" + bulk.CommandParameterPrefix + (bulk.CommandParameterAddRowIndex ? context.RowCount.ToString() + "_" : "") + "IndexStart" + bulk.CommandParameterSuffix;
    string endName = "@" + bulk.CommandParameterPrefix + (bulk.CommandParameterAddRowIndex ? context.RowCount.ToString() + "_" : "") + "IndexEnd" + bulk.CommandParameterSuffix;
    command.Parameters[startName].Value = 0;
    command.Parameters[endName].Value = int.MaxValue;
  }

  public void BindBatchValues(BulkOperationContext context, DbCommand command)
  {
    BindValues(context, command);
  }

  /// <summary>
  /// Comes from GetInsertColumns, like the insert staging and binding, so the column order matches
  /// the order of the staging values.
  /// </summary>
  public string BuildInsertColumnNames(BulkOperationContext context)
  {
    var columns = GetInsertColumns(context.BulkOperation);
    return string.Join(", ", columns.Select(x => x.DestinationName));
  }

  /// <summary>
  /// A column's FormulaInsert text, when it is set, is written in place of the staging column
  /// reference, exactly as given.
  /// </summary>
  public string BuildInsertStagingNames(BulkOperationContext context)
  {
    var columns = GetInsertColumns(context.BulkOperation);
    return string.Join(", ", columns.Select(x =>
    {
      if (x.Mapping != null && !string.IsNullOrEmpty(x.Mapping.FormulaInsert))
      {
        return x.Mapping.FormulaInsert;
      }
      return x.StagingName;
    }));
  }

  /// <summary>
  /// Returns "1" when there are no inserted-output mappings, so the select list is never empty.
  /// </summary>
  public string BuildOutputColumns(BulkOperationContext context)
  {
    string output = string.Join(", ", context.BulkOperation.Context.OutputInsertedMappings.Select(x => "DestinationTable." + x.DestinationName + " AS " + x.StagingName));
    if (string.IsNullOrEmpty(output))
    {
      output = "1";
    }
    return output;
  }

  /// <summary>
  /// Insert returns bare destination names. Other actions qualify each name with the
  /// DestinationTable alias and rename it to the staging name. With no output mappings, the result
  /// is "1".
  /// </summary>
  public string BuildReturningList(BulkOperationContext context)
  {
    BulkOperation bulk = context.BulkOperation;
    if (bulk.Context.OutputMappings.Count == 0)
    {
      return "1";
    }

    if (bulk.Action == BulkOperationActionType.Insert)
    {
      return string.Join(", ", bulk.Context.OutputMappings.Select(x => x.DestinationName));
    }

    return string.Join(", ", bulk.Context.OutputMappings.Select(x => "DestinationTable." + x.DestinationName + " AS " + x.StagingName));
  }

  /// <summary>
  /// Picks the action's key formula for each column. Keys with more than one column use the
  /// NULL-safe comparison, and a single key uses plain equality. An audit update compares against
  /// the first row's parameters instead of a staging join. An action with no branch here throws.
  /// </summary>
  public string BuildPrimaryKeyJoin(BulkOperationContext context)
  {
    BulkOperation bulk = context.BulkOperation;
    bool isAudit = bulk.UseAudit || bulk.Context.OutputMappings.Count > 0;
    var keyColumns = bulk.Context.PrimaryKeyMappings;

    if (bulk.Action == BulkOperationActionType.Update)
    {
      if (!isAudit)
      {
        if (keyColumns.Count > 1)
        {
          // Example: keys A and B with no formulas give two "(DestinationTable.X = StagingTable.Y
          // OR (both IS NULL))" groups joined by AND.
          return string.Join(" AND ", keyColumns.Select(x => BuildNullSafeKeyJoin(x, x.Mapping != null ? x.Mapping.FormulaPrimaryKeyUpdate : null)));
        }
        return string.Join(" AND ", keyColumns.Select(x => BuildKeyJoin(x, x.Mapping != null ? x.Mapping.FormulaPrimaryKeyUpdate : null)));
      }

      var conditions = new List<string>();
      for (int i = 0; i < keyColumns.Count; i++)
      {
        int rowIndex = context.RowCount;
        ColumnMapping2 column = keyColumns[i];
        // Parameters were created in UpdateColumns order, so the key column's position in that
        // list picks its parameter. A key that is not in UpdateColumns gives -1.
        int parameterIndex = bulk.Context.UpdateColumns.IndexOf(column);
        if (column.SourceName != "ZZZ_Index")
        {
          string parameterName = GetParameterName(context, "@", rowIndex, parameterIndex);
          conditions.Add("DestinationTable." + column.DestinationName + " = " + parameterName);
        }
      }
      return string.Join(" AND ", conditions);
    }

    if (bulk.Action == BulkOperationActionType.Delete)
    {
      if (keyColumns.Count > 1)
      {
        return string.Join(" AND ", keyColumns.Select(x => BuildNullSafeKeyJoin(x, x.Mapping != null ? x.Mapping.FormulaPrimaryKeyDelete : null)));
      }
      return string.Join(" AND ", keyColumns.Select(x => BuildKeyJoin(x, x.Mapping != null ? x.Mapping.FormulaPrimaryKeyDelete : null)));
    }

    if (bulk.Action == BulkOperationActionType.Merge)
    {
      if (keyColumns.Count > 1)
      {
        return string.Join(" AND ", keyColumns.Select(x => BuildNullSafeKeyJoin(x, x.Mapping != null ? x.Mapping.FormulaPrimaryKeyMerge : null)));
      }
      return string.Join(" AND ", keyColumns.Select(x => BuildKeyJoin(x, x.Mapping != null ? x.Mapping.FormulaPrimaryKeyMerge : null)));
    }

    if (bulk.Action == BulkOperationActionType.Synchronize)
    {
      if (keyColumns.Count > 1)
      {
        return string.Join(" AND ", keyColumns.Select(x => BuildNullSafeKeyJoin(x, x.Mapping != null ? x.Mapping.FormulaPrimaryKeySynchronize : null)));
      }
      return string.Join(" AND ", keyColumns.Select(x => BuildKeyJoin(x, x.Mapping != null ? x.Mapping.FormulaPrimaryKeySynchronize : null)));
    }

    throw new Exception("Unsupport Action!!!");
  }

  /// <summary>
  /// A non-audit update and every other action assign each column from its staging value through
  /// BuildSetAssignment. An audit update assigns from the first row's parameters instead and leaves
  /// out ZZZ_Index.
  /// </summary>
  public string BuildUpdateSetClause(BulkOperationContext context)
  {
    BulkOperation bulk = context.BulkOperation;

    if (bulk.Action == BulkOperationActionType.Update)
    {
      bool isAudit = bulk.UseAudit || bulk.Context.OutputMappings.Count > 0;
      if (!isAudit)
      {
        return string.Join(", ", bulk.Context.UpdateColumns.Select(x => BuildSetAssignment(x)));
      }

      var columns = bulk.Context.UpdateColumns.Where(x => x.SourceName != "ZZZ_Index").ToList();
      var assignments = new List<string>();
      for (int i = 0; i < columns.Count; i++)
      {
        int rowIndex = context.RowCount;
        ColumnMapping2 column = columns[i];
        if (column.SourceName != "ZZZ_Index")
        {
          // The position in the unfiltered UpdateColumns list picks the same parameter that the
          // staging select created for this column.
          int parameterIndex = bulk.Context.UpdateColumns.IndexOf(column);
          string parameterName = GetParameterName(context, "@", rowIndex, parameterIndex);
          assignments.Add("DestinationTable." + column.DestinationName + " = " + parameterName);
        }
      }
      return string.Join(", ", assignments);
    }

    return string.Join(", ", bulk.Context.UpdateColumns.Select(x => BuildSetAssignment(x)));
  }

  /// <summary>
  /// Every insert builder and the insert binder get their columns here, so they all agree on the
  /// list and its positions.
  /// </summary>
  private static List<ColumnMapping2> GetInsertColumns(BulkOperation bulk)
  {
    var columns = bulk.Context.InsertColumns;
    // When InsertKeepIdentity is set, StagingColumns is used so that identity values from the source
    // are inserted as well.
    if (bulk.InsertKeepIdentity)
    {
      columns = bulk.Context.StagingColumns;
    }
    return columns;
  }

  private static string GetParameterName(BulkOperationContext context, string prefix, int rowIndex, int columnIndex)
  {
    BulkOperation bulk = context.BulkOperation;
    // Example: CommandParameterPrefix "ZZZ", RowCount 10, rowIndex 12, columnIndex 3 and an empty suffix
    // give "@ZZZ2_3" by default, or "@ZZZ12_3" when CommandParameterAddRowIndex is set. The staging
    // selects, the binders and the key and set builders must all name parameters through this
    // method so the names match.
    return prefix + bulk.CommandParameterPrefix + (bulk.CommandParameterAddRowIndex ? rowIndex.ToString() + "_" : (rowIndex - context.RowCount).ToString() + "_") + columnIndex + bulk.CommandParameterSuffix;
  }

  /// <summary>
  /// With a formula, the comparison is a plain equality to the formula and has no NULL handling.
  /// Without one, the key matches when both sides are equal or both are NULL.
  /// </summary>
  private static string BuildNullSafeKeyJoin(ColumnMapping2 column, string formula)
  {
    if (!string.IsNullOrEmpty(formula))
    {
      return "DestinationTable." + column.DestinationName + " = " + formula;
    }
    return "(DestinationTable." + column.DestinationName + " = StagingTable." + column.StagingName + " OR (DestinationTable." + column.DestinationName + " IS NULL AND StagingTable." + column.StagingName + " IS NULL))";
  }

  /// <summary>
  /// Plain equality only, so a NULL key on either side never matches.
  /// </summary>
  private static string BuildKeyJoin(ColumnMapping2 column, string formula)
  {
    if (!string.IsNullOrEmpty(formula))
    {
      return "DestinationTable." + column.DestinationName + " = " + formula;
    }
    return "DestinationTable." + column.DestinationName + " = StagingTable." + column.StagingName;
  }

  private static string BuildSetAssignment(ColumnMapping2 column)
  {
    // UpdateIfNotNull keeps the current value when the staging value is NULL. It comes before
    // Mapping.FormulaUpdate, so that formula is ignored for this formula type.
    if (column.Mapping != null && column.Mapping.FormulaType == ColumnMappingFormulaType.UpdateIfNotNull)
    {
      return "DestinationTable." + column.DestinationName + " = IFNULL(StagingTable." + column.StagingName + ", DestinationTable." + column.DestinationName + ")";
    }
    // FormulaUpdate is placed verbatim as the right-hand side of the assignment.
    if (column.Mapping != null && !string.IsNullOrEmpty(column.Mapping.FormulaUpdate))
    {
      return "DestinationTable." + column.DestinationName + " = " + column.Mapping.FormulaUpdate;
    }
    // When there is no mapping and no formula, the column takes the staging value, including NULL.
    return "DestinationTable." + column.DestinationName + " = StagingTable." + column.StagingName;
  }
}
