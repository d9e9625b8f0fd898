using System;
using System.Data;
using System.Data.Common;
using GarbeNia;

/// <summary>
/// Runs the Firebird batches of AnsiDialect: BulkSqlBuilder3 writes each statement over a staging
/// SELECT of parameters and binds the rows; values read back come through the RETURNING output
/// parameters, one row per command (Firebird's batch size is 1 when values are read back).
/// </summary>
internal class BulkOperationExecutor3 : BulkOperationProcessor
{
    internal BulkSqlBuilder3 Statements = new BulkSqlBuilder3();

    public override DisposableConnection CreateConnectionScope(BulkOperationContext context)
    {
        return new ValidatedConnectionInitializer(context.BulkOperation);
    }

    public override void BeforeDelete(BulkOperationContext context, DbCommand command)
    {
        Statements.PrepareDelete(context, command);
    }

    public override void OnDelete(BulkOperationContext context, DbCommand command)
    {
        Statements.BindValues(context, command);
    }

    public override void AfterDelete(BulkOperationContext context, DbCommand command)
    {
        Run(context, command, BulkOperation.OperationKind.Deleted);
    }

    public override void BeforeInsert(BulkOperationContext context, DbCommand command)
    {
        Statements.PrepareInsert(context, command);
    }

    public override void OnInsert(BulkOperationContext context, DbCommand command)
    {
        Statements.BindInsertValues(context, command);
    }

    public override void AfterInsert(BulkOperationContext context, DbCommand command)
    {
        Run(context, command, BulkOperation.OperationKind.Inserted);
    }

    public override void BeforeMerge(BulkOperationContext context, DbCommand command)
    {
        Statements.PrepareMerge(context, command);
    }

    public override void OnMerge(BulkOperationContext context, DbCommand command)
    {
        Statements.BindMergeValues(context, command);
    }

    public override void AfterMerge(BulkOperationContext context, DbCommand command)
    {
        Run(context, command, BulkOperation.OperationKind.Total);
    }

    public override void BeforeUpdate(BulkOperationContext context, DbCommand command)
    {
        Statements.PrepareUpdate(context, command);
    }

    public override void OnUpdate(BulkOperationContext context, DbCommand command)
    {
        Statements.BindUpdateValues(context, command);
    }

    public override void AfterUpdate(BulkOperationContext context, DbCommand command)
    {
        Run(context, command, BulkOperation.OperationKind.Updated);
    }

    /// <summary>
    /// Runs the command, counts the rows, and copies the RETURNING output parameters
    /// ("@out_" + column) back into the row of the batch.
    /// </summary>
    private void Run(BulkOperationContext context, DbCommand command, BulkOperation.OperationKind kind)
    {
        var operation = context.BulkOperation;

        if (operation.IsStopwatchRequired())
            operation.LogExecutingCommand(command);

        int rowsAffected = command.ExecuteNonQuery();

        if (operation.IsStopwatchRequired())
            operation.LogExecutedCommand(command, rowsAffected.ToString());

        if (rowsAffected > 0)
        {
            operation.AddRowsAffected(BulkOperation.OperationKind.Total, rowsAffected);
            if (kind != BulkOperation.OperationKind.Total)
                operation.AddRowsAffected(kind, rowsAffected);
        }

        if (operation.Action != BulkOperationActionType.Delete)
        {
            foreach (ColumnMapping2 column in operation.Context.OutputMappings)
            {
                var parameterName = "@out_" + column.DestinationName;
                if (!command.Parameters.Contains(parameterName))
                    continue;

                var value = command.Parameters[parameterName].Value;
                context.Iterator.SetValue(context.RowCount, column.Accessor, value == DBNull.Value ? null : value);
            }
        }
    }
}
