using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using GarbeNia;

/// <summary>
/// What the PostgreSQL and MySQL statement builders share: the staged rows of a batch, as a
/// derived table named StagingTable (the batch's values as parameters, or the batch's index range
/// of the temporary table), and the column lists of each statement. DestinationTable is the
/// table written to. A column is named in the destination by DbTypeName and in the staging by
/// ColumnName; the staging's ZZZ_Index is the item's position in the source.
/// </summary>
internal abstract class StagingSqlBuilder
{
    /// <summary>Types a parameter after its column's provider type.</summary>
    public Action<DbParameter, object> ValueSetter;

    private readonly BulkSqlBuilder columnRules = new BulkSqlBuilder();

    /// <summary>A name as the provider quotes an alias ("$action").</summary>
    protected abstract string QuoteAlias(string name);

    /// <summary>The rows of a batch given as values, in the provider's syntax.</summary>
    protected abstract string RowsSource(List<List<string>> rows, List<ColumnMappingState> columns);

    protected static List<ColumnMappingState> StagingColumns(BulkContext context)
    {
        var operation = context.Operation;
        return operation.ActionType == BulkOperationActionType.Delete
            ? (operation.Context.AliasedColumns.Count > 0 ? operation.Context.AliasedColumns : operation.Context.ReorderedColumns)
            : operation.Context.AddedColumns;
    }

    protected List<ColumnMappingState> InsertColumns(BulkContext context) => columnRules.GetInsertColumns(context);

    protected List<ColumnMappingState> UpdateColumns(BulkContext context) => columnRules.GetUpdateColumns(context);

    /// <summary>The staged column of a mapping (ZZZ_Index for the index).</summary>
    protected static string StagingName(ColumnMappingState column) => column.ColumnName;

    private static string ParameterName(BulkContext context, int row, int column)
    {
        var operation = context.Operation;
        var rowNumber = operation.UseAbsoluteParameterIndex ? row : row - context.CurrentIndex;
        return "@" + operation.ParameterPrefix + "z" + rowNumber + "_" + column + operation.CommandParameterSuffix;
    }

    private static string RangeName(BulkContext context, string name)
    {
        return "@" + context.Operation.ParameterPrefix + name + context.Operation.CommandParameterSuffix;
    }

    /// <summary>The derived table of the batch's staged rows, creating its parameters.</summary>
    protected string Staging(BulkContext context, DbCommand command)
    {
        var columns = StagingColumns(context);

        if (context.Kind == ActionKind.ExecuteFromTemporaryTable)
        {
            foreach (var name in new[] { "IndexStart", "IndexEnd" })
            {
                var parameter = command.CreateParameter();
                parameter.ParameterName = RangeName(context, name);
                parameter.DbType = DbType.Int32;
                command.Parameters.Add(parameter);
            }

            return "(SELECT * FROM " + context.TemporaryTableName + " WHERE ZZZ_Index >= " + RangeName(context, "IndexStart") + " AND ZZZ_Index <= " + RangeName(context, "IndexEnd") + ") AS StagingTable";
        }

        var rows = new List<List<string>>();
        for (var row = context.CurrentIndex; row <= context.MaxIndex; row++)
        {
            var values = new List<string>();
            for (var index = 0; index < columns.Count; index++)
            {
                var parameter = command.CreateParameter();
                parameter.ParameterName = ParameterName(context, row, index);
                if (ValueSetter != null && columns[index].SchemaColumn.DbType != null)
                {
                    ValueSetter(parameter, columns[index].SchemaColumn.DbType);
                }

                command.Parameters.Add(parameter);
                values.Add(parameter.ParameterName);
            }

            rows.Add(values);
        }

        return "(" + RowsSource(rows, columns) + ") AS StagingTable";
    }

    /// <summary>Sets the staged values of the batch (or its index range).</summary>
    protected void BindStaging(BulkContext context, DbCommand command)
    {
        if (context.Kind == ActionKind.ExecuteFromTemporaryTable)
        {
            command.Parameters[RangeName(context, "IndexStart")].Value = context.CurrentIndex;
            command.Parameters[RangeName(context, "IndexEnd")].Value = context.MaxIndex;
            return;
        }

        var columns = StagingColumns(context);
        for (var row = context.CurrentIndex; row <= context.MaxIndex; row++)
        {
            context.CurrentData.MoveNext();
            for (var index = 0; index < columns.Count; index++)
            {
                var value = context.CurrentData.GetValue(columns[index].Reference);
                command.Parameters[ParameterName(context, row, index)].Value = value ?? DBNull.Value;
            }
        }
    }

    /// <summary>DestinationTable.key = StagingTable.key for each key (NULL matching NULL for composite keys).</summary>
    protected static string KeyJoin(BulkContext context, string destination = "DestinationTable")
    {
        var keys = context.Operation.Context.ConvertedColumns;
        return string.Join(" AND ", keys.Select(c =>
        {
            var equal = destination + "." + c.DbTypeName + " = StagingTable." + StagingName(c);
            return keys.Count > 1 && !context.Operation.DisablePrimaryKeyNullCheck && c.SchemaColumn.IsNullable
                ? "(" + equal + " OR (" + destination + "." + c.DbTypeName + " IS NULL AND StagingTable." + StagingName(c) + " IS NULL))"
                : equal;
        }));
    }

    protected static string InsertNames(List<ColumnMappingState> columns) => string.Join(", ", columns.Select(c => c.DbTypeName));

    protected static string InsertValues(List<ColumnMappingState> columns)
    {
        return string.Join(", ", columns.Select(c => c.Mapping != null && !string.IsNullOrEmpty(c.Mapping.FormulaInsert) ? c.Mapping.FormulaInsert : "StagingTable." + StagingName(c)));
    }

    protected static string UpdateSets(List<ColumnMappingState> columns, string destination)
    {
        return string.Join(", ", columns.Select(c => destination + c.DbTypeName + " = " + (c.Mapping != null && !string.IsNullOrEmpty(c.Mapping.FormulaUpdate) ? c.Mapping.FormulaUpdate : "StagingTable." + StagingName(c))));
    }

    /// <summary>"'ACTION' AS $action" and the values read back (DefaultColumns) as name_zzzinserted.</summary>
    protected string Output(BulkContext context, string action, bool withIndex)
    {
        var columns = new List<string> { "'" + action + "' AS " + QuoteAlias("$action") };
        if (withIndex)
        {
            columns.Add("StagingTable.ZZZ_Index AS ZZZ_Index");
        }

        columns.AddRange(context.Operation.Context.DefaultColumns.Select(c => "DestinationTable." + c.DbTypeName + " AS " + QuoteAlias(c.CollationName + "_zzzinserted")));
        return string.Join(", ", columns);
    }

    /// <summary>Whether the statement returns its rows: for an audit or for values read back.</summary>
    protected static bool HasOutput(BulkContext context)
    {
        var operation = context.Operation;
        return operation.RequiresRowsAffectedValidation || operation.Context.IsTransactional
            || (operation.Context.DefaultColumns.Count > 0 && operation.ActionType != BulkOperationActionType.Delete);
    }
}
