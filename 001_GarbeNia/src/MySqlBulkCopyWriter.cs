/*
 * Writes a batch's rows to the destination table through a MySqlBulkCopy object. OnInsertStarted
 * calls WriteBulk, which calls ExecuteBulkCopy with the batch's connection and active transaction.
 * ExecuteBulkCopy maps each column by index, sends columns of unknown DbType through UNHEX,
 * streams a data reader built from the same columns, and wraps most failures. The remaining
 * methods run plain commands with optional logging. RestorePendingColumns releases table locks on
 * a new ConnectionInitializer holder.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Linq;
using GarbeNia;
using GarbeNia.Internal;

internal class MySqlBulkCopyWriter : MySqlBulkProvider
{
    public MySqlBulkCopyWriter()
    {
        SqlHelper = new ParameterBinder3();
    }

    public override ConnectionHolder CreateConnectionContext(BulkBatch batch)
    {
        return new ConnectionInitializer(batch.Operation);
    }

    public virtual void WriteBulk(BulkBatch batch)
    {
        ExecuteBulkCopy(batch, batch.Context.Connection, batch.ActiveTransaction);
    }

    //Apparently a connection is not required.
    public void ExecuteBulkCopy(BulkBatch batch, DbConnection connection, DbTransaction transaction)
    {
        BulkOperation bulkOperation = batch.Operation;

        // A null connection argument falls back to the batch context's connection; the transaction
        // is used as given.
        if (connection == null)
            connection = batch.Context.Connection;

        // The object is dynamic, so the property and method names used below are bound only at run
        // time.
        dynamic mySqlBulkCopy = ProviderBulkCopyAdapters.CreateMySqlBulkCopy(bulkOperation, connection, transaction);

        mySqlBulkCopy.BulkCopyTimeout = bulkOperation.Context.BatchTimeout;
        mySqlBulkCopy.DestinationTableName = bulkOperation.Context.TableName;

        var cols = batch.Operation.InsertKeepIdentity ? bulkOperation.Context.AllColumns : bulkOperation.Context.AllColumns;

        for (int index = 0; index < cols.Count; index++)
        {
            var columnInfo = cols[index];

            bool isHex = BulkCopySchemaProvider.HasUnknownDbType(columnInfo);

            // A column of unknown type maps to a variable plus an expression: for example, index 2
            // for column Data gives "@zzz2" and "Data = UNHEX(@zzz2)". Other columns map directly
            // to their name.
            ProviderBulkCopyAdapters.NewMySqlConnectionAddColumnMapping(
                bulkOperation
                , connection
                , mySqlBulkCopy
                , index
                , isHex ? "@zzz" + index : columnInfo.Column.Name
                , isHex ? $"{columnInfo.Column.Name} = UNHEX(@zzz{index})" : null);
        }

        // NotifyAfter is set only when the operation's batch delay interval is positive.
        if (bulkOperation.BatchDelayInterval > 0)
            mySqlBulkCopy.NotifyAfter = bulkOperation.Context.NotifyAfter;

        if (bulkOperation.IsLoggingRequired())
            bulkOperation.Log_AddLogExecutingBulkCopy(mySqlBulkCopy);

        // The reader's fields follow the same column order as the mapping indexes above, and the
        // operation's BatchSize is passed along.
        IDataReader reader = batch.Mappings.CreateDataReader(cols.Select(c => c.Binding), batch.Operation.BatchSize);
        try
        {
            mySqlBulkCopy.WriteToServer(reader);
        }
        catch (NotSupportedException)
        {
            // This exception is rethrown unwrapped, ahead of the general handler below.
            throw;
        }
        catch (Exception ex)
        {
            // A MySQL exception with error number 3948 is also rethrown as is; any other error is
            // wrapped, with the original kept as the inner exception.
            if (ex is DbException dbException && CoreExtensions.IsMySqlException(dbException) && CoreExtensions.GetMySqlErrorNumber(dbException) == 3948)
                throw;

            throw new Exception("Oops! A general error occurred when trying to use 'MySqlBulkCopy' on the destination table. See the inner exception:", ex);
        }

        // This point is reached only after WriteToServer succeeds.
        if (bulkOperation.IsLoggingRequired())
            bulkOperation.Log_AddLogExecutedBulkCopy(mySqlBulkCopy);
    }

    public override DataSet ExecuteDataSet(DbCommand cmd, BulkOperation bulkOperation)
    {
        DataSet table = new DataSet();
        if (bulkOperation.IsLoggingRequired())
            bulkOperation.LogCommandExecuting(cmd);

        using (var result = cmd.ExecuteReader())
        {
            MySqlDataAdapter.Fill(result, table);
        }

        if (bulkOperation.IsLoggingRequired())
            bulkOperation.LogCommandCompleted(cmd, table.Tables.Count + " tables");

        return table;
    }

    public override DataTable ExecuteDataTable(DbCommand cmd, BulkOperation bulkOperation)
    {
        DataTable table = new DataTable();
        if (bulkOperation.IsLoggingRequired())
            bulkOperation.LogCommandExecuting(cmd);

        using (var result = cmd.ExecuteReader())
        {
            MySqlDataAdapter.Fill(result, table);
        }

        if (bulkOperation.IsLoggingRequired())
            bulkOperation.LogCommandCompleted(cmd, table.Rows.Count + " rows");

        return table;
    }

    public override int ExecuteCommand(DbCommand cmd, BulkOperation bulkOperation)
    {
        if (bulkOperation.IsLoggingRequired())
            bulkOperation.LogCommandExecuting(cmd);

        var result = cmd.ExecuteNonQuery();

        if (bulkOperation.IsLoggingRequired())
            bulkOperation.LogCommandCompleted(cmd, result.ToString());

        return result;
    }

    public override void OnInsertStarted(BulkBatch batch)
    {
        WriteBulk(batch);
    }

    public override void RestorePendingColumns(BulkBatch batch)
    {
        using (var connectionHolder = CreateConnectionContext(batch))
            ReleaseTableLocks(batch, connectionHolder);
    }
}
