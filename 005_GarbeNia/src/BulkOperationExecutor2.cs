/*
 * Bulk-writes rows through a connection scope and runs commands with optional logging. Both copy
 * paths turn the context's row iterator into a data reader over the chosen columns' accessors and
 * hand it to BulkCopyBinder.WritePgSqlLoader. The direct path writes to the destination table. The
 * temporary-insert path writes to the lowercased context table name. The three Execute methods
 * share one sequence: optional log, InvokeUnpreparedExecute, run the command, then optional log
 * with a count.
 */
using System;
using System.Linq;
using System.Data.Common;
using System.Data;
using GarbeNia;

class BulkOperationExecutor2: PostgreSqlBulkWriter
{
 public BulkOperationExecutor2()
 {
  // Runs on construction, so the inherited Helper is set before any override below is called.
  Helper = new ParameterBinder();
 }

 public override DisposableConnection CreateConnectionScope(BulkOperationContext context)
 {
  // The scope is built from the context's BulkOperation alone.
  return new ResolvingConnectionInitializer(context.BulkOperation);
 }

 public override void ExecuteBulkCopyDirect(BulkOperationContext context)
 {
  BulkInsert(context, context.ConnectionScope.Connection, context.ActiveTransaction);
 }

 public void BulkInsert(BulkOperationContext context, DbConnection i_DbConnection, DbTransaction i_DbTransaction)
 {
  /// Common Parameters
  /// Mandatory
  var bo = context.BulkOperation;
  // end Common Parameters
  
  #region implementation
  
        if (i_DbConnection == null) { i_DbConnection = context.ConnectionScope.Connection; }

        // The destination table name is passed unchanged, unlike BulkMerge, which lowercases its
        // target.
        string strTableName = bo.Context.DestinationTableName;
        
        // The column array and the reader's accessors both come from StagingColumns in the same
        // order, so each reader field pairs with its column.
        var arrColumns = bo.Context.StagingColumns.ToArray();
        // The reader honours the operation's cancellation token while the loader pulls rows.
        BulkCopyBinder.WritePgSqlLoader(i_DbConnection, strTableName, arrColumns, context.Iterator
          .ToDataReader(bo.Context.StagingColumns.Select(x => x.Accessor), context.BulkOperation.CancellationToken), true);
  
  #endregion
 }
 public override void ExecuteTemporaryInsert(BulkOperationContext context)
 {
     // Always passes a command timeout of 0.
     BulkMerge(context, context.ConnectionScope.Connection, context.ActiveTransaction, 0);
 }
 public bool BulkMerge(BulkOperationContext context, DbConnection i_ConnectionOptional, DbTransaction i_TransactionOptional, int i_CommandTimeout = 0)
 {
  /// Common Parameters
  /// Mandatory
  var bo = context.BulkOperation;
  // end Common Parameters
  
  #region implementation
  
       var colsToCopy = (bo.Action == GarbeNia.BulkOperationActionType.Delete) ? bo.Context.DeleteKeyMappings : bo.Context.StagingColumns;
       // A null connection falls back to the scope's connection.
       if (i_ConnectionOptional == null) { i_ConnectionOptional = context.ConnectionScope.Connection; }

       // The reader's accessors come from the same colsToCopy sequence passed as columns below,
       // keeping fields and columns aligned.
       var reader = context.Iterator.ToDataReader(colsToCopy.Select(x => x.Accessor), context.BulkOperation.CancellationToken);
       // The target is lowercased, for example "StagingTable" becomes "stagingtable".
       BulkCopyBinder.WritePgSqlLoader(i_ConnectionOptional
        , context.TableName.ToLowerInvariant()
        , colsToCopy.ToArray()
        , reader
        , false
        );
       
       // The result is true whenever the load returns; a failure leaves as an exception instead.
       return true;

  #endregion
 }

 public override DataSet ExecuteDataSet(DbCommand command, GarbeNia.BulkOperation bo, int CommandTimeout = 0)
 {
  var result = new DataSet();

                if (bo.IsStopwatchRequired())
                {
                    bo.LogExecutingCommand(command);
                }
                // Runs on the command before the adapter executes it.
                OracleProviderCompat.InvokeUnpreparedExecute(command);

                // The finally block disposes the adapter even when Fill throws.
                var adapter = DataAdapterFactory.CreateDevartPostgreSqlAdapter();
                try
                {
                    adapter.SelectCommand = command;
                    adapter.Fill(result);
                }
                finally
                {
                    if (adapter != null) { ((IDisposable)adapter).Dispose(); }
                }

                if (bo.IsStopwatchRequired())
                {
                    // Logs the number of filled tables, for example "2 tables".
                    bo.LogExecutedCommand(command, result.Tables.Count.ToString() + " tables");
                }

                return result;
 }
 public override DataTable ExecuteDataTable(DbCommand command, BulkOperation bo, int CommandTimeout = 0)
 {
                var result = new DataTable();

                if (bo.IsStopwatchRequired())
                {
                    bo.LogExecutingCommand(command);
                }
                OracleProviderCompat.InvokeUnpreparedExecute(command);

                var adapter = DataAdapterFactory.CreateDevartPostgreSqlAdapter();
                try
                {
                    adapter.SelectCommand = command;
                    adapter.Fill(result);
                }
                finally
                {
                    if (adapter != null) { ((IDisposable)adapter).Dispose(); }
                }

                if (bo.IsStopwatchRequired())
                {
                    // Logs the filled row count, for example "15 rows".
                    bo.LogExecutedCommand(command, result.Rows.Count.ToString() + " rows");
                }

                return result;
 }
 public override int ExecuteNonQuery(DbCommand command, BulkOperation bo, int CommandTimeout = 0)
 {
                if (bo.IsStopwatchRequired())
                {
                    bo.LogExecutingCommand(command);
                }
                OracleProviderCompat.InvokeUnpreparedExecute(command);
                // The count is whatever the provider reports for the statement.
                var result = command.ExecuteNonQuery();
                if (bo.IsStopwatchRequired())
                {
                    bo.LogExecutedCommand(command, result.ToString());
                }

                return result;
 }
}
