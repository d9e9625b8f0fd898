/*
 * Bulk copy and command execution for MySQL through MySqlConnector, plus the strategy that wires
 * them together. MySqlBulkCopyStrategy owns one MySqlBulkCopyOperation and one LocalInfileChecker:
 * GetColumns runs the checker to produce batches, and SetColumns passes a batch list to the
 * operation's Execute. For a batch of kind zero, the operation builds a MySqlBulkCopy object, maps
 * columns by index, streams the batch's rows through a data reader and wraps most failures. The
 * query helpers log before and after each command when SQL timing is enabled.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using GarbeNia;
using GarbeNia.Internal;

internal class MySqlBulkCopyOperation : MySqlBulkProvider
{
    public MySqlBulkCopyOperation()
    {
        Helpers = new ParameterSetter();
    }

    public override OwnedConnection CreateContext(BulkBatch bulkOperationInfos)
    {
        return new ConnectionInitializer(bulkOperationInfos.Operation);
    }

    public override void ProcessKindZero(BulkBatch bulkOperationInfos)
    {
        BulkCopy(bulkOperationInfos);
    }

    public virtual void BulkCopy(BulkBatch bulkOperationInfos)
    {
        ExecuteBulkCopy(bulkOperationInfos, bulkOperationInfos.Adapter.Connection, bulkOperationInfos.Transaction);
    }

    public void ExecuteBulkCopy(BulkBatch bulkOperationInfos, DbConnection connection, DbTransaction transaction)
    {
        var bulkOperation = bulkOperationInfos.Operation;

        // A null connection falls back to the adapter's connection, so callers may pass null to
        // mean the batch's own connection; the transaction is used as passed.
        if (connection == null)
        {
            connection = bulkOperationInfos.Adapter.Connection;
        }

        // This is dynamic, so the property names set below are resolved only at runtime.
        dynamic mySqlBulkCopy = BulkCopyCompiler.CreateMySqlBulkCopy(bulkOperation, connection, transaction);
        mySqlBulkCopy.BulkCopyTimeout = bulkOperation.Context.Timeout;
        mySqlBulkCopy.DestinationTableName = bulkOperation.Context.MappedName;


        // The same list drives both the column mappings and the reader's converters below, so
        // mapping index i matches reader ordinal i. For example, with InsertKeepIdentitySetting
        // true and three SortKeys, ordinals 0 to 2 map to those three columns.
        var tableMappings = bulkOperationInfos.Operation.InsertKeepIdentitySetting ? bulkOperation.Context.SortKeys : bulkOperation.Context.ChildTables;
        for (var i = 0; i < tableMappings.Count; ++i)
        {
            var tableMapping = tableMappings[i];
            BulkCopyCompiler.NewMySqlConnectionAddColumnMapping(bulkOperation, connection, mySqlBulkCopy, i, tableMapping.SchemaColumn.Name, null);
        }

        // Progress notification is set only when a batch delay is configured, and it fires every
        // BatchSize rows.
        if (bulkOperation.BatchDelayIntervalValue > 0)
        {
            mySqlBulkCopy.NotifyAfter = bulkOperation.Context.BatchSize;
        }

        if (bulkOperation.IsSqlTimingEnabled())
        {
            bulkOperation.Log_AddLogExecutingBulkCopy(mySqlBulkCopy);
        }

        IDataReader dataReader = null;
        dataReader = bulkOperationInfos.Mappings.ToDataReader(tableMappings.Select(x => x.Converter), bulkOperationInfos.Operation.OperationCancellation);

        try
        {
            mySqlBulkCopy.WriteToServer(dataReader);
        }
        catch (NotSupportedException)
        {
            throw;
        }
        catch (Exception e)
        {
            var dbException = e as DbException;
            // MySQL error number 3948 is rethrown as is; any other failure is wrapped, with the
            // original kept as the inner exception.
            if (dbException != null && CoreExtensions.IsMySqlException(dbException) && CoreExtensions.GetMySqlErrorNumber(dbException) == 3948)
            {
                throw;
            }
            throw new Exception("Oops! A general error occurred when trying to use 'MySqlBulkCopy' on the destination table. See the inner exception:", e);
        }

        if (bulkOperation.IsSqlTimingEnabled())
        {
            bulkOperation.Log_AddLogExecutedBulkCopy(mySqlBulkCopy);
        }
    }

    public override DataSet CreateDataSet(DbCommand dbCommand, BulkOperation bulkOperation)
    {
        var ds = new DataSet();

        if (bulkOperation.IsSqlTimingEnabled())
        {
            bulkOperation.LogExecutingCommand(dbCommand);
        }

        // The adapter is disposed in finally so it is released even when Fill throws; the command
        // itself is not disposed here.
        var da = DataAdapterFactory.CreateMySqlConnectorAdapter();
        try
        {
            da.SelectCommand = dbCommand;
            da.Fill(ds);
        }
        finally
        {
            if (da != null)
            {
                da.Dispose();
            }
        }

        if (bulkOperation.IsSqlTimingEnabled())
        {

            // The log records the table count, for example "2 tables" after a command that returns
            // two result sets.
            bulkOperation.LogExecutedCommand(dbCommand, ds.Tables.Count + " tables");
        }

        return ds;
    }

    public override DataTable FillDataTable(DbCommand dbCommand, BulkOperation bulkOperation)
    {
        var dataTable = new DataTable();

        if (bulkOperation.IsSqlTimingEnabled())
        {
            bulkOperation.LogExecutingCommand(dbCommand);
        }

        var da = DataAdapterFactory.CreateMySqlConnectorAdapter();
        try
        {
            da.SelectCommand = dbCommand;
            da.Fill(dataTable);
        }
        finally
        {
            if (da != null)
            {
                da.Dispose();
            }
        }

        if (bulkOperation.IsSqlTimingEnabled())
        {
            bulkOperation.LogExecutedCommand(dbCommand, dataTable.Rows.Count + " rows");
        }

        return dataTable;
    }

    public override int ExecuteCommand(DbCommand dbCommand, BulkOperation bulkOperation)
    {
        if (bulkOperation.IsSqlTimingEnabled())
        {
            bulkOperation.LogExecutingCommand(dbCommand);
        }

        var result = dbCommand.ExecuteNonQuery();

        if (bulkOperation.IsSqlTimingEnabled())
        {
            bulkOperation.LogExecutedCommand(dbCommand, result.ToString());
        }

        return result;
    }

    public override void FinalizeOperation(BulkBatch bulkOperationInfos)
    {
        // Opens its own connection context, which is disposed together with the command, yet runs
        // the command under the batch's transaction.
        using (var connection = CreateContext(bulkOperationInfos))
        {
            using (var command = connection.Connection.CreateCommand())
            {
                command.CommandTimeout = bulkOperationInfos.Operation.Context.Timeout;
                command.Transaction = bulkOperationInfos.Transaction;

                // Errors from UNLOCK TABLES itself are swallowed.
                try
                {
                    command.CommandText = "UNLOCK TABLES;";
                    command.ExecuteNonQuery();
                }
                catch (Exception)
                {
                }
            }
        }
    }
}

internal class MySqlBulkCopyStrategy : BacktickDialect
{
    #region Fields
    /// <summary>
    /// These single instances are reused for every call on this strategy.
    /// </summary>
    readonly MySqlBulkCopyOperation mySqlBulkOperation = new MySqlBulkCopyOperation();
    readonly LocalInfileChecker mySqlDetectIfLoadLocalInfileAvailable = new LocalInfileChecker();
    #endregion

    #region Properties
    internal override BulkOperationExecutor Context
    {
        get
        {
            return mySqlBulkOperation;
        }
    }
    #endregion

    #region Methods
    internal override GarbeNia.Internal.InformationSchema.Table GetTable()
    {
        // The table takes its name from the mapped name, and its columns are loaded over a
        // connection that is disposed before returning.
        var informationSchemaTable = new GarbeNia.Internal.InformationSchema.Table { Name = Operation.Context.MappedName };

        using (var connection = new ConnectionInitializer(Operation))
        {
            LoadColumns(connection, informationSchemaTable, true);
        }

        return informationSchemaTable;
    }

    internal override string GetSchemaName()
    {
        using (var connection = new ConnectionInitializer(Operation))
        {
            var conn = connection.Connection;
            // The key is the full type name, a semicolon, then DataSource.Database.MappedName, for
            // example "MySqlBulkCopyStrategy;srv.shop.orders".
            return GetType().FullName + ";" + conn.DataSource + "." + conn.Database + "." + Operation.Context.MappedName;
        }
    }

    internal static bool IsUntypedColumn(BulkColumnInfo column)
    {
        // True only for a column with schema info whose DbType, cast to int, equals 255; a null
        // SchemaColumn gives false.
        return column.SchemaColumn != null && (int)column.SchemaColumn.DbType == 255;
    }

    internal override List<BulkBatch> GetColumns()
    {
        return mySqlDetectIfLoadLocalInfileAvailable.Execute(Operation);
    }

    internal override void SetColumns(List<BulkBatch> list)
    {
        mySqlBulkOperation.Execute(list);
    }
    #endregion
}
