/*
 * Generates batched, parameterized SQLite statements for bulk delete, insert, merge and update
 * over a range of items, and fills their parameter values. Each Build method fills a SQL template
 * once with table-level pieces, caches it in a field, then for every index from EndIndex to
 * StartIndex appends a copy with per-row parameter names and adds matching typed parameters to the
 * command. The matching Bind method walks the same range, advances generator.Keys once per row and
 * sets each value by the identical name, so Build must run first on that command. Output selects
 * tag rows with a ZZZ_Index value and an "$action" label.
 */
using System;
using System.Data;
using System.Linq;
using System.Text;
using GarbeNia;

/// <summary>
/// Holds one set of cached SQL for a single table operation: each batch string and fragment field
/// is filled on first use and reused by every later call, so using the instance for a different
/// table mapping would keep the earlier SQL; setting a field to null or empty makes the next call
/// rebuild it.
/// </summary>
internal class BulkCommandBuilder3
{
    /// <summary>
    /// Placeholders of the form @(Model.Name) are swapped in by plain string.Replace, first the
    /// table-level ones when the batch SQL is cached and then, per row, the key condition and the
    /// ZZZ_Index parameter. This select reads the matching rows before a change so their old values
    /// come back labelled 'Deleted'.
    /// </summary>
    internal const string DeleteWithOutputTemplate = "SELECT @(Model.ZZZ_Index) AS ZZZ_Index, 'Deleted' AS \"$action\", @(Model.PreOutput) FROM @(Model.DestinationTableName) WHERE @(Model.PrimaryKeyStagingJoin);";
    /// <summary>
    /// Same shape as the delete select but with the post-change column list, so it reads the row
    /// after the statement placed before it has run; BuildUpdateCommand appends it after the
    /// UPDATE.
    /// </summary>
    internal const string InsertWithOutputTemplate = "SELECT @(Model.ZZZ_Index) AS ZZZ_Index, 'Inserted' AS \"$action\", @(Model.PostOutput) FROM @(Model.DestinationTableName) WHERE @(Model.PrimaryKeyStagingJoin);";

    /// <summary>
    /// Used when the only output is the table identity: the new key comes straight from
    /// last_insert_rowid(), and for an Insert GetPostOutputList supplies that output's SourceName
    /// as the alias instead of a column list.
    /// </summary>
    internal const string InsertOutputLastRowIdTemplate = "SELECT @(Model.ZZZ_Index) AS ZZZ_Index, 'Inserted' AS \"$action\", last_insert_rowid() AS @(Model.PostOutput);";
    /// <summary>
    /// Reads back the whole just-inserted row by SQLite's ROWID, which last_insert_rowid() gives
    /// for the most recent successful INSERT on the connection.
    /// </summary>
    internal const string InsertOutputByRowIdTemplate = "SELECT @(Model.ZZZ_Index) AS ZZZ_Index, 'Inserted' AS \"$action\", @(Model.PostOutput) FROM @(Model.DestinationTableName) WHERE ROWID = last_insert_rowid();";
    /// <summary>
    /// Serves the merge: after the UPDATE and guarded INSERT, the key condition finds the row
    /// whether it was updated or inserted, and the rowid branch applies only when changes() reports
    /// that the last statement, the INSERT, changed rows; when the key already existed the INSERT
    /// changes none, so only the key match counts.
    /// </summary>
    internal const string InsertOutputByKeyOrRowIdTemplate = "SELECT @(Model.ZZZ_Index) AS ZZZ_Index, 'Inserted' AS \"$action\", @(Model.PostOutput) FROM @(Model.DestinationTableName) WHERE (@(Model.PrimaryKeyStagingJoin)) OR (changes() > 0 AND ROWID = last_insert_rowid());";

    /// <summary>
    /// Column and value lists line up by position, so the column list and the per-row parameter
    /// list must come in the same order.
    /// </summary>
    internal const string InsertTemplate = "INSERT INTO @(Model.DestinationTableName) ( @(Model.InsertColumnNames) ) VALUES ( @(Model.InsertStagingNames) );";
    /// <summary>
    /// Chosen when no members are mapped, so every column takes its default and no value parameters
    /// are needed.
    /// </summary>
    internal const string InsertDefaultValuesTemplate = "INSERT INTO @(Model.DestinationTableName) DEFAULT VALUES;";

    /// <summary>
    /// Both the SET list and the key condition are per-row strings of parameter references built in
    /// BuildUpdateCommand.
    /// </summary>
    internal const string UpdateTemplate = "UPDATE @(Model.DestinationTableName) SET @(Model.UpdateSetStagingNames) WHERE @(Model.PrimaryKeyStagingJoin);";
    internal const string DeleteTemplate = "DELETE FROM @(Model.DestinationTableName) WHERE @(Model.PrimaryKeyStagingJoin);";
    /// <summary>
    /// The UPDATE runs first; the INSERT then copies the row only if no row with the same key
    /// exists, so a key the UPDATE already matched is not inserted a second time. Both statements
    /// and the NOT EXISTS probe receive the same per-row key condition.
    /// </summary>
    internal const string MergeTemplate = "\r\nUPDATE @(Model.DestinationTableName) SET @(Model.UpdateSetStagingNames) WHERE @(Model.PrimaryKeyStagingJoin);\r\n"
        + "INSERT INTO @(Model.DestinationTableName) ( @(Model.InsertColumnNames) ) SELECT @(Model.InsertStagingNames)\r\n"
        + "WHERE NOT EXISTS (SELECT 1 FROM @(Model.DestinationTableName) WHERE @(Model.PrimaryKeyStagingJoin));\r\n";

    /// <summary>
    /// Cached templates with the table-level pieces filled in but the per-row placeholders (key
    /// condition, staging names, ZZZ_Index) still present; each is built once by its Build method.
    /// </summary>
    public string DeleteBatchSql;
    public string InsertBatchSql;
    public string MergeBatchSql;
    public string UpdateBatchSql;
    /// <summary>
    /// Cached fragments returned by the Get methods; a null or empty value means not built yet.
    /// </summary>
    public string InsertColumnList;
    public string ExpressionColumnList;
    public string PreOutputList;
    public string PostOutputList;
    public string ReservedCacheOne;
    public string ReservedCacheTwo;
    public string ReservedCacheThree;
    /// <summary>
    /// One cached key-join string per action type, since each type can use its own match
    /// expression.
    /// </summary>
    public string KeyJoinCondition;
    public string DeleteKeyJoinCondition;
    public string MergeKeyJoinCondition;
    public string UpdateKeyJoinCondition;
    public string SyncKeyJoinCondition;
    public string ReservedCacheFour;
    public string ReservedCacheFive;
    public string SetColumnList;

    /// <summary>
    /// Builds one DELETE, optionally preceded by a select of the rows about to go, for each item in
    /// the range, and adds the key and ZZZ_Index parameters to cmd without values;
    /// BindKeyParameters fills those.
    /// </summary>
    public void BuildDeleteCommand(BulkOperationContext generator, System.Data.Common.DbCommand cmd)
    {
        if (string.IsNullOrEmpty(DeleteBatchSql))
        {
            var operation = generator.Operation;
            var isOutputPreSupported = operation.SupportsActionOutput;
            var isOutputPostSupported = operation.TableMapping.OutputColumns.Count > 0;
            // The select has to come before the DELETE, since afterwards the rows no longer exist
            // to be read.
            var sql = isOutputPreSupported ? DeleteWithOutputTemplate + DeleteTemplate : DeleteTemplate;
            // The table name and column expressions go into the SQL text as given, while row
            // values travel only as parameters.
            sql = sql.Replace("@(Model.DestinationTableName)", generator.Operation.TableMapping.DestinationTableName);
            if (isOutputPreSupported)
                sql = sql.Replace("@(Model.PreOutput)", this.GetPreOutputList(generator));
            else if (isOutputPostSupported)
                sql = sql.Replace("@(Model.PostOutput)", this.GetPostOutputList(generator));
            DeleteBatchSql = sql;
        }
        var batchSQL = new StringBuilder();
        // The range is inclusive and runs upward from EndIndex to StartIndex; if EndIndex is above
        // StartIndex the loop never runs and CommandText ends up empty. Example: EndIndex 10 and
        // StartIndex 12 give rows 10, 11 and 12 with relative indexes 0, 1 and 2.
        var loopFrom = generator.EndIndex;
        while (loopFrom <= generator.StartIndex)
        {
            var pks = string.Join(" AND ", generator.Operation.TableMapping.PrimaryKeys
                .Select((item, pkIndex) =>
                {
                    // The name is @pk_, the table prefix, the row index (absolute loopFrom or
                    // relative to EndIndex), an underscore, the key's position and the suffix.
                    // With prefix t, no suffix and relative indexing, the first key of row 11 in
                    // the range 10 to 12 is @pk_t1_0. BindKeyParameters rebuilds the exact same
                    // string to set the value.
                    var parameterName = $"@pk_{generator.Operation.TableConfigPrefix}{(generator.Operation.UseAbsoluteParameterIndex ? loopFrom + "_" : loopFrom - generator.EndIndex + "_")}{pkIndex}{generator.Operation.CommandParameterSuffix}";
                    var pkParameter = cmd.CreateParameter();
                    pkParameter.ParameterName = parameterName;
                    // The source type and size are set here, before any value is bound.
                    pkParameter.DbType = (DbType)item.Column.SourceParameterDbType;
                    pkParameter.Size = item.Column.SourceParameterSize;
                    cmd.Parameters.Add(pkParameter);
                    return $"{item.Expression} = {parameterName}";
                }));

            // The ZZZ_Index name always uses the relative index, even when
            // UseAbsoluteParameterIndex is set, while the value bound to it is the absolute index.
            var ZZZ_IndexParameter = cmd.CreateParameter();
            ZZZ_IndexParameter.ParameterName = "@ZZZ_Index_" + (loopFrom - generator.EndIndex);
            ZZZ_IndexParameter.DbType = DbType.Int32;
            cmd.Parameters.Add(ZZZ_IndexParameter);
            // Each row gets its own copy of the cached SQL with its key condition and index filled
            // in, one line per row; the cached string keeps its placeholders.
            batchSQL.AppendLine(DeleteBatchSql
                .Replace("@(Model.PrimaryKeyStagingJoin)", pks)
                .Replace("@(Model.ZZZ_Index)", ZZZ_IndexParameter.ParameterName)
            );
            loopFrom++;
        }
        // CommandText is replaced while parameters accumulate on cmd, so calling this again on the
        // same command adds a second set with the same names.
        cmd.CommandText = batchSQL.ToString();
    }

    /// <summary>
    /// Builds one INSERT, plus an optional read-back select, per item in the range; value
    /// parameters are named @ plus prefix, row index, member position and suffix, and are filled
    /// later by BindInsertParameters.
    /// </summary>
    public void BuildInsertCommand(BulkOperationContext generator, System.Data.Common.DbCommand cmd)
    {
        if (string.IsNullOrEmpty(InsertBatchSql))
        {
            var operation = generator.Operation;
            var isOutputPreSupported = operation.SupportsActionOutput;
            var isOutputPostSupported = operation.TableMapping.OutputColumns.Count > 0;
            var isInsertValuesAvailable = operation.TableMapping.MemberMapping.Count > 0;
            var insertCommandSQL = isInsertValuesAvailable ? InsertTemplate : InsertDefaultValuesTemplate;
            // With exactly one output that is the identity column, the new id comes from
            // last_insert_rowid() alone; otherwise the full row is re-read by ROWID.
            var isSingleIdentityOutput = operation.TableMapping.InsertOutputList.Count == 1 && operation.TableMapping.InsertOutputList[0].Column.IsTableIdentityColumn;
            var sql = (isOutputPreSupported || isOutputPostSupported)
                ? insertCommandSQL + (isSingleIdentityOutput ? InsertOutputLastRowIdTemplate : InsertOutputByRowIdTemplate)
                : insertCommandSQL;
            sql = sql
                .Replace("@(Model.InsertColumnNames)", this.GetInsertColumnList(generator))
                .Replace("@(Model.PrimaryKeyStagingJoin)", !operation.SupportsUpdateMatch ? "1 = 2" : this.GetKeyJoinCondition(generator))
                .Replace("@(Model.DestinationTableName)", generator.Operation.TableMapping.DestinationTableName);

            if (isOutputPreSupported)
                sql = sql
                    .Replace("@(Model.PostOutput)", this.GetPostOutputList(generator))
                    .Replace("@(Model.IdentityColumn)", operation.TableMapping.TableIdentityColumn.MappingProperty.DbName);
            else if (isOutputPostSupported)
                sql = sql.Replace("@(Model.PostOutput)", this.GetPostOutputList(generator));

            InsertBatchSql = sql;
        }
        var batchSQL = new StringBuilder();
        var loopFrom = generator.EndIndex;
        while (loopFrom <= generator.StartIndex)
        {
            // One parameter per mapped member in MemberMapping order; vIndex here is the same
            // position BindInsertParameters uses as ci.
            var values = string.Join(", ", generator.Operation.TableMapping.MemberMapping.Select((item, vIndex) =>
            {
                var parameterName = $"@{generator.Operation.TableConfigPrefix}{(generator.Operation.UseAbsoluteParameterIndex ? loopFrom + "_" : loopFrom - generator.EndIndex + "_")}{vIndex}{generator.Operation.CommandParameterSuffix}";
                var valueParameter = cmd.CreateParameter();
                valueParameter.ParameterName = parameterName;
                valueParameter.DbType = (DbType)item.Column.SourceParameterDbType;
                valueParameter.Size = item.Column.SourceParameterSize;
                cmd.Parameters.Add(valueParameter);
                return parameterName;
            }));
            var ZZZ_IndexParameter = cmd.CreateParameter();
            ZZZ_IndexParameter.ParameterName = "@ZZZ_Index_" + (loopFrom - generator.EndIndex);
            ZZZ_IndexParameter.DbType = DbType.Int32;
            cmd.Parameters.Add(ZZZ_IndexParameter);
            batchSQL.AppendLine(InsertBatchSql.Replace("@(Model.InsertStagingNames)", values).Replace("@(Model.ZZZ_Index)", ZZZ_IndexParameter.ParameterName));
            loopFrom++;
        }
        cmd.CommandText = batchSQL.ToString();
    }

    public void BuildMergeCommand(BulkOperationContext generator, System.Data.Common.DbCommand cmd)
    {

        if (string.IsNullOrEmpty(MergeBatchSql))
        {
            var operation = generator.Operation;
            var isOutputPreSupported = operation.SupportsActionOutput;
            var isOutputPostSupported = operation.TableMapping.OutputColumns.Count > 0;
            // With action output the pre-image select runs before the UPDATE so old values are
            // captured; with only output columns the read-back select alone is added; otherwise
            // just the pair.
            var sql = isOutputPreSupported ? DeleteWithOutputTemplate + MergeTemplate + InsertOutputByKeyOrRowIdTemplate : (isOutputPostSupported ? MergeTemplate + InsertOutputByKeyOrRowIdTemplate : MergeTemplate);

            if (isOutputPreSupported)
                sql = sql.Replace("@(Model.PreOutput)", this.GetPreOutputList(generator));
            if (isOutputPreSupported || isOutputPostSupported)
                sql = sql.Replace("@(Model.PostOutput)", this.GetPostOutputList(generator));
            sql = sql
                .Replace("@(Model.InsertColumnNames)", this.GetInsertColumnList(generator))
                .Replace("@(Model.DestinationTableName)", generator.Operation.TableMapping.DestinationTableName);
            MergeBatchSql = sql;
        }

        var batchSQL = new StringBuilder();
        var loopFrom = generator.EndIndex;
        while (loopFrom <= generator.StartIndex)
        {
            var insertValues = string.Join(", ", generator.Operation.TableMapping.MemberMapping.Select((item, vIndex) =>
            {
                var parameterName = $"@i_{generator.Operation.TableConfigPrefix}{(generator.Operation.UseAbsoluteParameterIndex ? loopFrom + "_" : loopFrom - generator.EndIndex + "_")}{vIndex}{generator.Operation.CommandParameterSuffix}";
                var valueParameter = cmd.CreateParameter();
                valueParameter.ParameterName = parameterName;
                valueParameter.DbType = (DbType)item.Column.SourceParameterDbType;
                valueParameter.Size = item.Column.SourceParameterSize;
                cmd.Parameters.Add(valueParameter);
                return parameterName;
            }));

            // The update group is kept apart from the insert group because ValueMapping and
            // MemberMapping can hold different members; the distinct prefixes let both sets sit in
            // one command.
            var updateValues = string.Join(", ", generator.Operation.TableMapping.ValueMapping.Select((item, vIndex) =>
            {
                var parameterName = $"@u_{generator.Operation.TableConfigPrefix}{(generator.Operation.UseAbsoluteParameterIndex ? loopFrom + "_" : loopFrom - generator.EndIndex + "_")}{vIndex}{generator.Operation.CommandParameterSuffix}";
                var valueParameter = cmd.CreateParameter();
                valueParameter.ParameterName = parameterName;
                valueParameter.DbType = (DbType)item.Column.SourceParameterDbType;
                valueParameter.Size = item.Column.SourceParameterSize;
                cmd.Parameters.Add(valueParameter);
                return $"{item.Expression} = {parameterName}";
            }));

            // The same key string fills the UPDATE's WHERE, the NOT EXISTS probe and any output
            // select, so all of them refer to the same @pk_ parameters.
            var pks = string.Join(" AND ", generator.Operation.TableMapping.PrimaryKeys
                .Select((item, pkIndex) =>
                {
                    var parameterName = $"@pk_{generator.Operation.TableConfigPrefix}{(generator.Operation.UseAbsoluteParameterIndex ? loopFrom + "_" : loopFrom - generator.EndIndex + "_")}{pkIndex}{generator.Operation.CommandParameterSuffix}";
                    var pkParameter = cmd.CreateParameter();
                    pkParameter.ParameterName = parameterName;
                    pkParameter.DbType = (DbType)item.Column.SourceParameterDbType;
                    pkParameter.Size = item.Column.SourceParameterSize;
                    cmd.Parameters.Add(pkParameter);
                    return $"{item.Expression} = {parameterName}";
                }));

            var ZZZ_IndexParameter = cmd.CreateParameter();
            ZZZ_IndexParameter.ParameterName = "@ZZZ_Index_" + (loopFrom - generator.EndIndex);
            ZZZ_IndexParameter.DbType = DbType.Int32;
            cmd.Parameters.Add(ZZZ_IndexParameter);
            // Replacements are made per row on a copy of the cached string; MergeBatchSql itself
            // keeps its placeholders for the next row.
            batchSQL.AppendLine(MergeBatchSql
                    .Replace("@(Model.InsertStagingNames)", insertValues)
                    .Replace("@(Model.UpdateSetStagingNames)", updateValues)
                    .Replace("@(Model.PrimaryKeyStagingJoin)", pks)
                    .Replace("@(Model.ZZZ_Index)", ZZZ_IndexParameter.ParameterName));

            loopFrom++;
        }
        cmd.CommandText = batchSQL.ToString();
    }

    public void BuildUpdateCommand(BulkOperationContext generator, System.Data.Common.DbCommand cmd)
    {
        if (string.IsNullOrEmpty(UpdateBatchSql))
        {
            var operation = generator.Operation;
            var isOutputPreSupported = operation.SupportsActionOutput;
            var isOutputPostSupported = operation.TableMapping.OutputColumns.Count > 0;
            // Order matters: the 'Deleted' select reads the row before the UPDATE changes it and
            // the 'Inserted' select reads it afterwards.
            var sql = isOutputPreSupported ? DeleteWithOutputTemplate + UpdateTemplate + InsertWithOutputTemplate : (isOutputPostSupported ? UpdateTemplate + InsertWithOutputTemplate : UpdateTemplate);
            sql = sql.Replace("@(Model.DestinationTableName)", generator.Operation.TableMapping.DestinationTableName);

            if (isOutputPreSupported)
                sql = sql
                    .Replace("@(Model.PreOutput)", this.GetPreOutputList(generator))
                    .Replace("@(Model.PostOutput)", this.GetPostOutputList(generator));
            else if (isOutputPostSupported)
                sql = sql.Replace("@(Model.PostOutput)", this.GetPostOutputList(generator));
            UpdateBatchSql = sql;
        }

        var batchSQL = new StringBuilder();
        var loopFrom = generator.EndIndex;
        while (loopFrom <= generator.StartIndex)
        {
            var set = string.Join(", ", generator.Operation.TableMapping.ValueMapping.Select((item, vIndex) =>
            {
                var parameterName = $"@{generator.Operation.TableConfigPrefix}{(generator.Operation.UseAbsoluteParameterIndex ? loopFrom + "_" : loopFrom - generator.EndIndex + "_")}{vIndex}{generator.Operation.CommandParameterSuffix}";
                var valueParameter = cmd.CreateParameter();
                valueParameter.ParameterName = parameterName;
                valueParameter.DbType = (DbType)item.Column.SourceParameterDbType;
                valueParameter.Size = item.Column.SourceParameterSize;
                cmd.Parameters.Add(valueParameter);
                // For UpdateIfNotNull members a null parameter leaves the column as it is: with
                // @t0_1 null, Name = CASE WHEN @t0_1 IS NULL THEN Name ELSE @t0_1 END keeps the
                // current Name.
                if (item.Mapping?.FormulaType == ColumnMappingFormulaType.UpdateIfNotNull)
                    return $"{item.Expression} = CASE WHEN {parameterName} IS NULL THEN {item.Expression} ELSE {parameterName} END";
                return $"{item.Expression} = {parameterName}";
            }));

            var pks = string.Join(" AND ", generator.Operation.TableMapping.PrimaryKeys.Select((item, pkIndex) =>
            {
                var parameterName = $"@pk_{generator.Operation.TableConfigPrefix}{(generator.Operation.UseAbsoluteParameterIndex ? loopFrom + "_" : loopFrom - generator.EndIndex + "_")}{pkIndex}{generator.Operation.CommandParameterSuffix}";
                var pkParameter = cmd.CreateParameter();
                pkParameter.ParameterName = parameterName;
                pkParameter.DbType = (DbType)item.Column.SourceParameterDbType;
                pkParameter.Size = item.Column.SourceParameterSize;
                cmd.Parameters.Add(pkParameter);
                return $"{item.Expression} = {parameterName}";
            }));

            var ZZZ_IndexParameter = cmd.CreateParameter();
            ZZZ_IndexParameter.ParameterName = "@ZZZ_Index_" + (loopFrom - generator.EndIndex);
            ZZZ_IndexParameter.DbType = DbType.Int32;
            cmd.Parameters.Add(ZZZ_IndexParameter);

            batchSQL.AppendLine(UpdateBatchSql
                .Replace("@(Model.UpdateSetStagingNames)", set)
                .Replace("@(Model.PrimaryKeyStagingJoin)", pks)
                .Replace("@(Model.ZZZ_Index)", ZZZ_IndexParameter.ParameterName)
            );
            loopFrom++;
        }
        cmd.CommandText = batchSQL.ToString();
    }

    /// <summary>
    /// Sets the values of the parameters BuildDeleteCommand created, so that method must run first
    /// on the same command with the same range, prefix, suffix and indexing mode, or the name
    /// lookups will not match.
    /// </summary>
    public void BindKeyParameters(BulkOperationContext generator, System.Data.Common.DbCommand cmd)
    {
        var mappingItems = generator.Operation.TableMapping.PrimaryKeys;

        var loopFrom = generator.EndIndex;
        while (loopFrom <= generator.StartIndex)
        {
            // Advances the shared key enumerator once per row, so its current item lines up with
            // loopFrom only if it starts just before the item at EndIndex; the result of MoveNext
            // is not checked.
            generator.Keys.MoveNext();
            for (int ci = 0; ci < mappingItems.Count; ci++)
            {
                var propMapping = mappingItems[ci];
                // A null member value is sent as DBNull.Value, which ADO.NET uses for SQL NULL.
                cmd.Parameters["@pk_" + generator.Operation.TableConfigPrefix + (generator.Operation.UseAbsoluteParameterIndex ? loopFrom + "_" : loopFrom - generator.EndIndex + "_") + ci + generator.Operation.CommandParameterSuffix].Value = generator.Keys.GetValue(propMapping.Accessor) ?? DBNull.Value;
            }
            // The absolute item index, returned by the output selects as ZZZ_Index.
            cmd.Parameters["@ZZZ_Index_" + (loopFrom - generator.EndIndex)].Value = loopFrom;
            loopFrom++;
        }
    }

    /// <summary>
    /// Fills the @-prefixed value parameters from BuildInsertCommand in MemberMapping order; ci
    /// must match the vIndex used there.
    /// </summary>
    public void BindInsertParameters(BulkOperationContext generator, System.Data.Common.DbCommand cmd)
    {
        var mappingItems = generator.Operation.TableMapping.MemberMapping;

        var loopFrom = generator.EndIndex;
        while (loopFrom <= generator.StartIndex)
        {
            generator.Keys.MoveNext();
            for (int ci = 0; ci < mappingItems.Count; ci++)
            {
                var propMapping = mappingItems[ci];
                cmd.Parameters["@" + generator.Operation.TableConfigPrefix + (generator.Operation.UseAbsoluteParameterIndex ? loopFrom + "_" : loopFrom - generator.EndIndex + "_") + ci + generator.Operation.CommandParameterSuffix].Value = generator.Keys.GetValue(propMapping.Accessor) ?? DBNull.Value;
            }
            cmd.Parameters["@ZZZ_Index_" + (loopFrom - generator.EndIndex)].Value = loopFrom;
            loopFrom++;
        }
    }

    public void BindMergeParameters(BulkOperationContext generator, System.Data.Common.DbCommand cmd)
    {
        var insertValueMapping = generator.Operation.TableMapping.MemberMapping;
        var updateValueMapping = generator.Operation.TableMapping.ValueMapping;
        var pkMapping = generator.Operation.TableMapping.PrimaryKeys;

        var loopFrom = generator.EndIndex;
        while (loopFrom <= generator.StartIndex)
        {
            generator.Keys.MoveNext();
            for (int ci = 0; ci < insertValueMapping.Count; ci++)
            {
                var propMapping = insertValueMapping[ci];
                cmd.Parameters["@i_" + generator.Operation.TableConfigPrefix + (generator.Operation.UseAbsoluteParameterIndex ? loopFrom + "_" : loopFrom - generator.EndIndex + "_") + ci + generator.Operation.CommandParameterSuffix].Value = generator.Keys.GetValue(propMapping.Accessor) ?? DBNull.Value;
            }

            for (int ci = 0; ci < updateValueMapping.Count; ci++)
            {
                var propMapping = updateValueMapping[ci];
                cmd.Parameters["@u_" + generator.Operation.TableConfigPrefix + (generator.Operation.UseAbsoluteParameterIndex ? loopFrom + "_" : loopFrom - generator.EndIndex + "_") + ci + generator.Operation.CommandParameterSuffix].Value = generator.Keys.GetValue(propMapping.Accessor) ?? DBNull.Value;
            }

            for (int ci = 0; ci < pkMapping.Count; ci++)
            {
                var propMapping = pkMapping[ci];
                cmd.Parameters["@pk_" + generator.Operation.TableConfigPrefix + (generator.Operation.UseAbsoluteParameterIndex ? loopFrom + "_" : loopFrom - generator.EndIndex + "_") + ci + generator.Operation.CommandParameterSuffix].Value = generator.Keys.GetValue(propMapping.Accessor) ?? DBNull.Value;
            }

            cmd.Parameters["@ZZZ_Index_" + (loopFrom - generator.EndIndex)].Value = loopFrom;
            loopFrom++;
        }
    }

    /// <summary>
    /// Fills the value and key parameters created by BuildUpdateCommand; an UpdateIfNotNull member
    /// bound to DBNull.Value keeps its column unchanged.
    /// </summary>
    public void BindUpdateParameters(BulkOperationContext generator, System.Data.Common.DbCommand cmd)
    {
        var valueMapping = generator.Operation.TableMapping.ValueMapping;
        var pkMapping = generator.Operation.TableMapping.PrimaryKeys;

        var loopFrom = generator.EndIndex;
        while (loopFrom <= generator.StartIndex)
        {
            generator.Keys.MoveNext();
            for (int ci = 0; ci < valueMapping.Count; ci++)
            {
                var propMapping = valueMapping[ci];
                cmd.Parameters["@" + generator.Operation.TableConfigPrefix + (generator.Operation.UseAbsoluteParameterIndex ? loopFrom + "_" : loopFrom - generator.EndIndex + "_") + ci + generator.Operation.CommandParameterSuffix].Value = generator.Keys.GetValue(propMapping.Accessor) ?? DBNull.Value;
            }

            for (int ci = 0; ci < pkMapping.Count; ci++)
            {
                var propMapping = pkMapping[ci];
                cmd.Parameters["@pk_" + generator.Operation.TableConfigPrefix + (generator.Operation.UseAbsoluteParameterIndex ? loopFrom + "_" : loopFrom - generator.EndIndex + "_") + ci + generator.Operation.CommandParameterSuffix].Value = generator.Keys.GetValue(propMapping.Accessor) ?? DBNull.Value;
            }

            cmd.Parameters["@ZZZ_Index_" + (loopFrom - generator.EndIndex)].Value = loopFrom;
            loopFrom++;
        }
    }

    /// <summary>
    /// Picks the INSERT column list: KeyMapping when the action is a merge that updates existing
    /// rows, a synchronize that updates on difference, or an insert-if-not-exists; otherwise
    /// MemberMapping. The result is cached for later calls.
    /// </summary>
    public string GetInsertColumnList(BulkOperationContext generator)
    {
        if (string.IsNullOrEmpty(InsertColumnList))
        {
            var operation = generator.Operation;
            var items = (operation.ActionType == BulkOperationActionType.Merge && operation.UpdateIfExist) || (operation.ActionType == BulkOperationActionType.Synchronize && operation.UpdateOnCompareDifference) || (operation.ActionType == BulkOperationActionType.Insert && operation.InsertIfNotExists)
                ? operation.TableMapping.KeyMapping
                : operation.TableMapping.MemberMapping;
            InsertColumnList = string.Join(", ", items.Select(item => item.Expression));
        }
        return InsertColumnList;
    }

    /// <summary>
    /// Same list choice as GetInsertColumnList, but each item yields its InsertExpression when one
    /// is set and its SourceName otherwise; also cached.
    /// </summary>
    public string GetExpressionColumnList(BulkOperationContext generator)
    {
        if (string.IsNullOrEmpty(ExpressionColumnList))
        {
            var operation = generator.Operation;
            var items = (operation.ActionType == BulkOperationActionType.Merge && operation.UpdateIfExist) || (operation.ActionType == BulkOperationActionType.Synchronize && operation.UpdateOnCompareDifference) || (operation.ActionType == BulkOperationActionType.Insert && operation.InsertIfNotExists)
                ? operation.TableMapping.KeyMapping
                : operation.TableMapping.MemberMapping;
            ExpressionColumnList = string.Join(", ", items.Select(item =>
            {
                if (item.Mapping != null && !string.IsNullOrEmpty(item.Mapping.InsertExpression))
                    return item.Mapping.InsertExpression;
                return item.SourceName;
            }));
        }
        return ExpressionColumnList;
    }

    /// <summary>
    /// Builds 'expression AS source name' for each delete output column. An empty list becomes 1
    /// because the templates place this fragment after a comma, and nothing there would leave a
    /// dangling comma.
    /// </summary>
    public string GetPreOutputList(BulkOperationContext generator)
    {
        if (string.IsNullOrEmpty(PreOutputList))
        {
            PreOutputList = string.Join(", ", generator.Operation.TableMapping.DeleteOutputList.Select(x => x.Expression + " AS " + x.SourceName));
            if (string.IsNullOrEmpty(PreOutputList))
                PreOutputList = "1";
        }
        return PreOutputList;
    }

    /// <summary>
    /// Unlike the other getters this recomputes on each call, writing PostOutputList without ever
    /// reading it back. For an Insert whose only output is the identity column it returns just that
    /// output's SourceName, which InsertOutputLastRowIdTemplate uses as the alias after
    /// last_insert_rowid(); that early return leaves the field untouched.
    /// </summary>
    public string GetPostOutputList(BulkOperationContext generator)
    {
        var count = generator.Operation.TableMapping.InsertOutputList.Count;
        if (count == 1)
        {
            var isGeneratedIDTableIdentity = generator.Operation.TableMapping.InsertOutputList[0].Column.IsTableIdentityColumn;
            if (generator.Operation.ActionType == BulkOperationActionType.Insert && isGeneratedIDTableIdentity)
                return generator.Operation.TableMapping.InsertOutputList[0].SourceName;
        }
        PostOutputList = string.Join(", ", generator.Operation.TableMapping.InsertOutputList.Select(x => x.Expression + " AS " + x.SourceName));
        // 1 keeps the select list valid when no output columns are mapped.
        if (string.IsNullOrEmpty(PostOutputList))
            PostOutputList = "1";
        return PostOutputList;
    }

    /// <summary>
    /// Joins one equality per primary key with AND, comparing the DestinationTable alias to the
    /// StagingTable alias, and caches a separate string per action type. Update, Delete, Merge and
    /// Synchronize let a key's mapping supply its own right-hand match expression; Insert always
    /// compares with the staging column. Example: keys Id and Code with matching source names give
    /// DestinationTable.Id = StagingTable.Id AND DestinationTable.Code = StagingTable.Code.
    /// </summary>
    public string GetKeyJoinCondition(BulkOperationContext generator)
    {
        var primaryKeys = generator.Operation.TableMapping.PrimaryKeys;
        if (generator.Operation.ActionType == BulkOperationActionType.Insert)
        {
            if (string.IsNullOrEmpty(KeyJoinCondition))
                KeyJoinCondition = string.Join(" AND ", primaryKeys.Select(x => "DestinationTable." + x.Expression + " = StagingTable." + x.SourceName));
            return KeyJoinCondition;
        }
        if (generator.Operation.ActionType == BulkOperationActionType.Update)
        {
            if (string.IsNullOrEmpty(UpdateKeyJoinCondition))
                UpdateKeyJoinCondition = string.Join(" AND ", primaryKeys.Select(x =>
                {
                    if (x.Mapping != null && !string.IsNullOrEmpty(x.Mapping.UpdateMatchExpression))
                        return "DestinationTable." + x.Expression + " = " + x.Mapping.UpdateMatchExpression;
                    return "DestinationTable." + x.Expression + " = StagingTable." + x.SourceName;
                }));
            return UpdateKeyJoinCondition;
        }
        if (generator.Operation.ActionType == BulkOperationActionType.Delete)
        {
            if (string.IsNullOrEmpty(DeleteKeyJoinCondition))
                DeleteKeyJoinCondition = string.Join(" AND ", primaryKeys.Select(x =>
                {
                    if (x.Mapping != null && !string.IsNullOrEmpty(x.Mapping.DeleteMatchExpression))
                        return "DestinationTable." + x.Expression + " = " + x.Mapping.DeleteMatchExpression;
                    return "DestinationTable." + x.Expression + " = StagingTable." + x.SourceName;
                }));
            return DeleteKeyJoinCondition;
        }
        if (generator.Operation.ActionType == BulkOperationActionType.Merge)
        {
            if (string.IsNullOrEmpty(MergeKeyJoinCondition))
                MergeKeyJoinCondition = string.Join(" AND ", primaryKeys.Select(x =>
                {
                    if (x.Mapping != null && !string.IsNullOrEmpty(x.Mapping.MergeMatchExpression))
                        return "DestinationTable." + x.Expression + " = " + x.Mapping.MergeMatchExpression;
                    return "DestinationTable." + x.Expression + " = StagingTable." + x.SourceName;
                }));
            return MergeKeyJoinCondition;
        }
        if (generator.Operation.ActionType == BulkOperationActionType.Synchronize)
        {
            if (string.IsNullOrEmpty(SyncKeyJoinCondition))
                SyncKeyJoinCondition = string.Join(" AND ", primaryKeys.Select(x =>
                {
                    if (x.Mapping != null && !string.IsNullOrEmpty(x.Mapping.SynchronizeMatchExpression))
                        return "DestinationTable." + x.Expression + " = " + x.Mapping.SynchronizeMatchExpression;
                    return "DestinationTable." + x.Expression + " = StagingTable." + x.SourceName;
                }));
            return SyncKeyJoinCondition;
        }
        // Any other action type has no key join and throws.
        throw new Exception("Unsupported Action!!!");
    }

    /// <summary>
    /// Builds the cached SET list per value member: UpdateIfNotNull uses ISNULL(StagingTable
    /// column, DestinationTable column), an UpdateExpression replaces the source value outright,
    /// and otherwise the staging column is copied. The UpdateIfNotNull check comes first, so it
    /// wins when both are set.
    /// </summary>
    public string GetSetColumnList(BulkOperationContext generator)
    {
        if (string.IsNullOrEmpty(SetColumnList))
        {
            SetColumnList = string.Join(", ", generator.Operation.TableMapping.ValueMapping.Select(item =>
            {
                if (item.Mapping != null && item.Mapping.FormulaType == ColumnMappingFormulaType.UpdateIfNotNull)
                    return item.Expression + " = ISNULL(StagingTable." + item.SourceName + ", DestinationTable." + item.Expression + ")";
                if (item.Mapping != null && !string.IsNullOrEmpty(item.Mapping.UpdateExpression))
                    return item.Expression + " = " + item.Mapping.UpdateExpression;
                return item.Expression + " = StagingTable." + item.SourceName;
            }));
        }
        return SetColumnList;
    }
}
