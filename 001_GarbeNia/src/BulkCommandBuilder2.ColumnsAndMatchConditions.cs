/*
 * Builds SQL fragments and statements for one bulk batch from the operation's settings and the
 * column metadata on info.Operation.Context, and binds range parameters on a prepared DbCommand.
 * Most builders store their text in a field on the first call and return that field unchanged
 * afterwards, so later calls ignore the batch passed in. Only the two value-list builders rebuild
 * on each call, and both write UpdateColumnList. BuildDeleteSql calls BuildMatchCondition and
 * renames its DestinationTable/StagingTable aliases to B/A, so the stored match condition feeds
 * the delete statement.
 */
using System.Data.Common;
using System.Linq;
using GarbeNia;

internal partial class BulkCommandBuilder2
{
    #region Insert Columns

    /// <summary>
    /// Produces the comma-separated insert column list and stores it in InsertColumnList, so the
    /// first batch's settings decide the result for later calls.
    /// </summary>
    public string BuildInsertColumns(BulkBatch info)
    {
        if (!string.IsNullOrEmpty(this.InsertColumnList))
        {
            return this.InsertColumnList;
        }

        // Identity values are written only when the KeepIdentity flag for the current action is
        // set, for example Merge with MergeKeepIdentity; any other action or flag combination
        // takes the else branch.
        if ((info.Operation.ActionType == BulkOperationActionType.Merge && info.Operation.MergeKeepIdentity)
            || (info.Operation.ActionType == BulkOperationActionType.Synchronize && info.Operation.SynchronizeKeepIdentity)
            || (info.Operation.ActionType == BulkOperationActionType.Insert && info.Operation.InsertKeepIdentity))
        {
            // Without IncludeIdentity, identity columns are dropped unless they are also primary
            // keys. With IncludeIdentity, every column in InsertColumnsWithIdentity is kept.
            this.InsertColumnList = string.Join(", ", info.Operation.Context.InsertColumnsWithIdentity
                .Where(x => info.Operation.IncludeIdentity || !x.IsIdentityColumn || x.IsPrimaryKey)
                .Select(x => x.EscapedName));
        }
        else
        {
            // Keeps primary keys plus any insert column that also appears in
            // TemporaryTableColumns. A non-key column absent from the temporary table is left out.
            this.InsertColumnList = string.Join(", ", info.Operation.Context.InsertColumns
                .Where(x => x.IsPrimaryKey || info.Operation.Context.TemporaryTableColumns.Contains(x))
                .Select(x => x.EscapedName));
        }

        return this.InsertColumnList;
    }

    #endregion

    #region Parameters

    /// <summary>
    /// Parameter names must match the ones already on the command. With UseBatchPrefix and RowCount
    /// 500 the names become "@" + prefix + "500_IndexStart" + suffix and "@" + prefix +
    /// "500_IndexEnd" + suffix. Without the prefix, the batch part is empty.
    /// </summary>
    public void BindRangeStart(BulkBatch info, DbCommand command)
    {
        var batchName = info.Operation.UseBatchPrefix ? info.RowCount.ToString() + "_" : "";
        var indexStart = "@" + info.Operation.CommandParameterPrefix + batchName + "IndexStart" + info.Operation.CommandParameterSuffix;
        var indexEnd = "@" + info.Operation.CommandParameterPrefix + batchName + "IndexEnd" + info.Operation.CommandParameterSuffix;

        // IndexStart receives RowCount and IndexEnd receives BatchNumber. Both parameters must
        // already exist in command.Parameters under these exact names.
        command.Parameters[indexStart].Value = info.RowCount;
        command.Parameters[indexEnd].Value = info.BatchNumber;
    }

    /// <summary>
    /// Builds the same names as BindRangeStart, then sets the range from 0 to int.MaxValue, which
    /// spans every non-negative int index.
    /// </summary>
    public void BindRangeEnd(BulkBatch info, DbCommand command)
    {
        var batchName = info.Operation.UseBatchPrefix ? info.RowCount.ToString() + "_" : "";
        var indexStart = "@" + info.Operation.CommandParameterPrefix + batchName + "IndexStart" + info.Operation.CommandParameterSuffix;
        var indexEnd = "@" + info.Operation.CommandParameterPrefix + batchName + "IndexEnd" + info.Operation.CommandParameterSuffix;

        command.Parameters[indexStart].Value = 0;
        command.Parameters[indexEnd].Value = int.MaxValue;
    }

    /// <summary>
    /// Passes both arguments straight to ExecuteByMode and adds no logic of its own.
    /// </summary>
    public void BindBoundaries(BulkBatch info, DbCommand command)
    {
        this.ExecuteByMode(info, command);
    }

    #endregion

    #region Match Condition

    /// <summary>
    /// Returned text starts with " AND " or is empty, so callers can append it after a clause such
    /// as "WHERE 1 = 1". It is stored in MatchCondition after the first call.
    /// </summary>
    public string BuildMatchCondition(BulkBatch info)
    {
        if (!string.IsNullOrEmpty(this.MatchCondition))
        {
            return this.MatchCondition;
        }

        // Each concurrency column becomes a null-safe equality. For a column with escaped name E
        // this gives "(DestinationTable.E = StagingTable.E OR (DestinationTable.E IS NULL AND
        // StagingTable.E IS NULL))", and the terms are joined with AND.
        var conditions = info.Operation.Context.ConcurrencyColumns.Select(x =>
             "(DestinationTable." + x.EscapedName + " = StagingTable." + x.EscapedName +
             " OR (DestinationTable." + x.EscapedName + " IS NULL AND StagingTable." + x.EscapedName + " IS NULL))"
            );

        this.MatchCondition = string.Join(" AND ", conditions);

        // With no concurrency columns the string stays empty, and the null-safe block adds
        // nothing.
        if (!string.IsNullOrEmpty(this.MatchCondition))
        {
            this.MatchCondition = " AND ( " + this.MatchCondition + " ) ";
        }

        // For Update, the null-safe block is followed by plain equalities that use the bracketed
        // raw Name on the staging side. Next comes an OR group requiring equality plus a staging
        // value below the destination value, then any user ConcurrencyCondition.
        if (info.Operation.ActionType == BulkOperationActionType.Update)
        {
            if (info.Operation.Context.ConcurrencyColumns.Count > 0)
            {
                this.MatchCondition = this.MatchCondition + $" AND ({string.Join(" AND ", info.Operation.Context.ConcurrencyColumns.Select(x => x.EscapedName + " = StagingTable.[" + x.Name + "]"))})";
            }

            if (info.Operation.Context.ConcurrencyColumns.Count > 0)
            {
                this.MatchCondition = this.MatchCondition + $" AND ({string.Join(" OR ", info.Operation.Context.ConcurrencyColumns.Select(x => $" ({x.EscapedName} = StagingTable.[" + x.Name + "] AND StagingTable.[" + x.Name + "] < DestinationTable.[" + x.Name + "]) "))})";
            }

            if (!string.IsNullOrEmpty(info.Operation.ConcurrencyCondition))
            {
                this.MatchCondition = this.MatchCondition + " AND ( " + info.Operation.ConcurrencyCondition + " ) ";
            }
        }
        else if (info.Operation.ActionType == BulkOperationActionType.Merge)
        {
            if (info.Operation.Context.ConcurrencyColumns.Count > 0)
            {
                this.MatchCondition = this.MatchCondition + $" AND ({string.Join(" AND ", info.Operation.Context.ConcurrencyColumns.Select(x => x.EscapedName + " = StagingTable.[" + x.Name + "]"))})";
            }

            if (info.Operation.Context.ConcurrencyColumns.Count > 0)
            {
                this.MatchCondition = this.MatchCondition + $" AND ({string.Join(" OR ", info.Operation.Context.ConcurrencyColumns.Select(x => $" {x.EscapedName} = StagingTable.[" + x.Name + "]"))})";
            }

            if (!string.IsNullOrEmpty(info.Operation.ConcurrencyMergeCondition))
            {
                this.MatchCondition = this.MatchCondition + " AND ( " + info.Operation.ConcurrencyMergeCondition + " ) ";
            }
        }
        else if (info.Operation.ActionType == BulkOperationActionType.Synchronize)
        {
            if (info.Operation.Context.ConcurrencyColumns.Count > 0)
            {
                this.MatchCondition = this.MatchCondition + $" AND ({string.Join(" AND ", info.Operation.Context.ConcurrencyColumns.Select(x => x.EscapedName + " = StagingTable.[" + x.Name + "]"))})";
            }

            if (info.Operation.Context.ConcurrencyColumns.Count > 0)
            {
                this.MatchCondition = this.MatchCondition + $" AND ({string.Join(" OR ", info.Operation.Context.ConcurrencyColumns.Select(x => $" {x.EscapedName} = StagingTable.[" + x.Name + "] AND StagingTable.[" + x.Name + "] < DestinationTable.[" + x.Name + "]"))})";
            }

            if (!string.IsNullOrEmpty(info.Operation.ConcurrencySynchronizeCondition))
            {
                this.MatchCondition = this.MatchCondition + " AND ( " + info.Operation.ConcurrencySynchronizeCondition + " ) ";
            }
        }
        else if (info.Operation.ActionType == BulkOperationActionType.Delete)
        {
            if (info.Operation.Context.ConcurrencyColumns.Count > 0)
            {
                this.MatchCondition = this.MatchCondition + $" AND ({string.Join(" AND ", info.Operation.Context.ConcurrencyColumns.Select(x => x.EscapedName + " = StagingTable.[" + x.Name + "]"))})";
            }

            if (info.Operation.Context.ConcurrencyColumns.Count > 0)
            {
                this.MatchCondition = this.MatchCondition + $" AND ({string.Join(" OR ", info.Operation.Context.ConcurrencyColumns.Select(x => $" {x.EscapedName} = StagingTable.[" + x.Name + "]"))})";
            }

            if (!string.IsNullOrEmpty(info.Operation.ConcurrencyDeleteCondition))
            {
                this.MatchCondition = this.MatchCondition + " AND ( " + info.Operation.ConcurrencyDeleteCondition + " ) ";
            }
        }

        return this.MatchCondition;
    }

    #endregion

    #region Column Lists

    /// <summary>
    /// Uses the same identity-flag test as BuildInsertColumns to choose the source list, then keeps
    /// only primary keys. The result is stored in KeyColumnList.
    /// </summary>
    public string BuildKeyColumns(BulkBatch info)
    {
        if (!string.IsNullOrEmpty(this.KeyColumnList))
        {
            return this.KeyColumnList;
        }

        var columns = (info.Operation.ActionType == BulkOperationActionType.Merge && info.Operation.MergeKeepIdentity)
            || (info.Operation.ActionType == BulkOperationActionType.Synchronize && info.Operation.SynchronizeKeepIdentity)
            || (info.Operation.ActionType == BulkOperationActionType.Insert && info.Operation.InsertKeepIdentity)
            ? info.Operation.Context.InsertColumnsWithIdentity
            : info.Operation.Context.InsertColumns;

        this.KeyColumnList = string.Join(", ", columns
            .Where(x => x.IsPrimaryKey)
            .Select(x => x.EscapedName));

        return this.KeyColumnList;
    }

    /// <summary>
    /// Rebuilt on every call into the shared UpdateColumnList field, which BuildValueListWhenSet also
    /// writes. "1" stands in for an empty list so that the SELECT still has an expression.
    /// </summary>
    public string BuildValueList(BulkBatch info)
    {
        this.UpdateColumnList = string.Join(", ", info.Operation.Context.UpdateColumns.Select(x => x.EscapedName));

        if (string.IsNullOrEmpty(this.UpdateColumnList))
        {
            this.UpdateColumnList = "1";
        }

        return this.UpdateColumnList;
    }

    /// <summary>
    /// When UseAllColumns is set the list is always "1". Otherwise it is the escaped update
    /// columns, with the same "1" fallback when there are none.
    /// </summary>
    public string BuildValueListWhenSet(BulkBatch info)
    {
        if (info.Operation.Context.UseAllColumns)
        {
            this.UpdateColumnList = "1";
        }
        else
        {
            this.UpdateColumnList = string.Join(", ", info.Operation.Context.UpdateColumns.Select(x => x.EscapedName));
        }

        if (string.IsNullOrEmpty(this.UpdateColumnList))
        {
            this.UpdateColumnList = "1";
        }

        return this.UpdateColumnList;
    }

    /// <summary>
    /// Stored in MatchColumnList after the first call. UseAllColumns selects the primary keys,
    /// otherwise the output columns, and an empty result becomes "1".
    /// </summary>
    public string BuildMatchColumns(BulkBatch info)
    {
        if (!string.IsNullOrEmpty(this.MatchColumnList))
        {
            return this.MatchColumnList;
        }

        if (info.Operation.Context.UseAllColumns)
        {
            this.MatchColumnList = string.Join(", ", info.Operation.Context.PrimaryKeyColumns.Select(x => x.EscapedName));
        }
        else
        {
            this.MatchColumnList = string.Join(", ", info.Operation.Context.OutputColumns.Select(x => x.EscapedName));
        }

        if (string.IsNullOrEmpty(this.MatchColumnList))
        {
            this.MatchColumnList = "1";
        }

        return this.MatchColumnList;
    }

    #endregion

    #region Statements

    /// <summary>
    /// Stored in DeleteOutputCommandText. The returned SQL selects the staging rows joined to the
    /// destination rows they match, tagged with an 'DELETE' $action column.
    /// </summary>
    public string BuildDeleteSql(BulkBatch info)
    {
        if (!string.IsNullOrEmpty(this.DeleteOutputCommandText))
        {
            return this.DeleteOutputCommandText;
        }

        // The destination's update columns are emitted with the B alias. When there are none, the
        // fallback "1" keeps the select list valid.
        var outputDeleted = string.Join(", ", info.Operation.Context.UpdateColumns.Select(x => "B." + x.EscapedName));
        string primaryKeyJoin;

        // Both branches build the same join, for example "A.Id = B.Id AND A.Tenant = B.Tenant" for
        // two keys.
        if (info.Operation.Context.PrimaryKeyColumns.Count > 1)
        {
            primaryKeyJoin = string.Join(" AND ", info.Operation.Context.PrimaryKeyColumns.Select(x => "A." + x.EscapedName + " = B." + x.EscapedName));
        }
        else
        {
            primaryKeyJoin = string.Join(" AND ", info.Operation.Context.PrimaryKeyColumns.Select(x => "A." + x.EscapedName + " = B." + x.EscapedName));
        }

        if (string.IsNullOrEmpty(outputDeleted))
        {
            outputDeleted = "1";
        }

        var template = "SELECT 'DELETE' AS [$action], A.* , @(Model.OutputDeleted) FROM (\r\n@(Model.StagingTable)\r\n) AS A\r\nINNER JOIN @(Model.DestinationTableName) AS B @(IsLock) ON  @(Model.PrimaryKeyStagingJoin)\r\nWHERE 1 = 1 @(Model.ConcurrencyCondition)\r\n;"
            .Replace("@(Model.OutputDeleted)", outputDeleted)
            .Replace("@(Model.PrimaryKeyStagingJoin)", primaryKeyJoin);

        // A non-empty TableHintSql takes precedence. Otherwise UseTableLock yields "WITH
        // (HOLDLOCK)", and with neither the placeholder becomes empty.
        var lockHint = !string.IsNullOrEmpty(info.Operation.TableHintSql)
            ? info.Operation.TableHintSql
            : info.Operation.UseTableLock ? "WITH (HOLDLOCK)" : "";

        // The match condition is written with DestinationTable/StagingTable aliases, so those
        // words are renamed to B and A to fit this statement's aliases.
        this.DeleteOutputCommandText = template
            .Replace("@(IsLock)", lockHint)
            .Replace("@(Model.ConcurrencyCondition)", this.BuildMatchCondition(info).Replace("DestinationTable", "B").Replace("StagingTable", "A"));

        return this.DeleteOutputCommandText;
    }

    /// <summary>
    /// Stored in InsertOutputSql. The statement joins the output table A to the destination B on
    /// the primary keys, returning A.* plus the destination's output columns.
    /// </summary>
    public string BuildInsertOutputSql(BulkBatch info)
    {
        if (!string.IsNullOrEmpty(this.InsertOutputSql))
        {
            return this.InsertOutputSql;
        }

        var outputInserted = string.Join(", ", info.Operation.Context.OutputColumns.Select(x => "B." + x.EscapedName));
        string primaryKeyJoin;

        if (info.Operation.Context.PrimaryKeyColumns.Count == 1)
        {
            primaryKeyJoin = string.Join(" AND ", info.Operation.Context.PrimaryKeyColumns.Select(x => "A." + x.EscapedName + " = B." + x.EscapedName));
        }
        else
        {
            primaryKeyJoin = string.Join(" AND ", info.Operation.Context.PrimaryKeyColumns.Select(x => "A." + x.EscapedName + " = B." + x.EscapedName));
        }

        if (string.IsNullOrEmpty(outputInserted))
        {
            outputInserted = "1";
        }

        // The table-variable template keeps an extra "@" in front of the output table placeholder.
        // Both templates leave the output and destination table placeholders in the returned text.
        var template = info.Operation.Context.InformationSchemaTable.UseTableVariable
            ? "SELECT  A.* ,@(Model.OutputInserted) FROM @@(Model.OutputTableName) AS A\r\nINNER JOIN @(Model.DestinationTableName) AS B @(IsLock) ON  @(Model.PrimaryKeyStagingJoin)\r\n;"
            : "SELECT   A.* ,@(Model.OutputInserted) FROM @(Model.OutputTableName) AS A\r\nINNER JOIN @(Model.DestinationTableName) AS B @(IsLock) ON  @(Model.PrimaryKeyStagingJoin)\r\n;";

        // Uses the same hint precedence as BuildDeleteSql: TableHintSql first, then HOLDLOCK when
        // UseTableLock is set, otherwise nothing.
        var lockHint = !string.IsNullOrEmpty(info.Operation.TableHintSql)
            ? info.Operation.TableHintSql
            : info.Operation.UseTableLock ? "WITH (HOLDLOCK)" : "";

        this.InsertOutputSql = template
            .Replace("@(Model.OutputInserted)", outputInserted)
            .Replace("@(Model.PrimaryKeyStagingJoin)", primaryKeyJoin)
            .Replace("@(IsLock)", lockHint);

        return this.InsertOutputSql;
    }

    #endregion
}
