/*
 * Bulk inserts into MySQL through MySqlBulkCopy, with logged helpers for running ordinary
 * commands. SchemaInfoProvider is the dialect entry point. GetSubsetColumns asks
 * LocalInfileChecker to decide, once per schema table, whether bulk copy is allowed, and gets back
 * the planned contexts. SetSubsetColumns hands those contexts to the single shared BulkCopyWriter.
 * In the writer, OnInsertAction leads to RunBulkCopy, which maps columns, streams a data reader to
 * the server and wraps most failures. Both writer classes send UNLOCK TABLES when an action
 * aborts. They differ in the connection holder and the parameter binder they use.
 */
using System;
using Z.EntityFramework.Extensions;
using Z.EntityFramework.Extensions.Core;
using System.Collections.Generic;
using System.Linq;
using Microsoft.CSharp.RuntimeBinder;
using Z.EntityFramework.Extensions.Core.Mapping;
using Z.EntityFramework.Extensions.Core.SchemaObjectModel;
using Z.EntityFramework;
using System.Reflection;

/// <summary>
/// Provider that opens connections through DirectConnectionOpener and sends inserts through
/// MySqlBulkCopy. Its query helpers write a log entry before and after each command, but only when
/// logging is enabled on the operation.
/// </summary>
internal class BulkCopyWriter : BulkSqlProvider
{
    public BulkCopyWriter()
    {
        // Routes every parameter value through the MySqlConnector DbType setter that
        // ParameterBinder installs.
        this.Helper = new ParameterBinder();
    }

    public override ConnectionHolder CreateConnectionHandle(BulkContext i)
    {
        // Each call builds a new holder, and the caller must dispose it, as OnActionAborted does
        // with using.
        return new DirectConnectionOpener(i.Operation);
    }

    public virtual void ExecuteBulkCopy(BulkContext i)
    {
        // Passes the context's own connection and transaction. RunBulkCopy replaces the connection
        // only when it is null and never replaces the transaction.
        this.RunBulkCopy(i, i.ConnectionHandle.Connection, i.Transaction);
    }

    // Methods
    public void RunBulkCopy(BulkContext i, System.Data.Common.DbConnection s, System.Data.Common.DbTransaction @as)
    {
        int columnIndex = default;
        ColumnMappingState column = default;
        GarbeNia.BulkOperation bulkOperation = i.Operation;
        if (s is null)
        {
            s = i.ConnectionHandle.Connection;
        }

        // The helper returns a dynamic object, so each member used below is bound at runtime. A
        // missing member raises a RuntimeBinderException here instead of a compile error.
        dynamic mySqlBulkCopy = ProviderBulkCopyHelper.CreateMySqlBulkCopy(bulkOperation, s, @as);
        mySqlBulkCopy.BulkCopyTimeout = bulkOperation.Context.TimeoutSeconds;
        mySqlBulkCopy.DestinationTableName = bulkOperation.Context.TargetName;
        // The InsertKeepIdentity flag chooses which of the two column lists drives both the column mapping and
        // the reader. The two must come from the same list so that mapping index n matches reader
        // column n.
        var mapping = i.Operation.InsertKeepIdentity ? bulkOperation.Context.ExpressionColumns : bulkOperation.Context.SkippedColumns;

        // Maps list position to destination column name. With mapping A, B, C, reader column 0
        // goes to A, 1 to B and 2 to C.
        while (columnIndex < mapping.Count)
        {
            column = mapping[columnIndex];
            ProviderBulkCopyHelper.NewMySqlConnectionAddColumnMapping(bulkOperation, s, mySqlBulkCopy, columnIndex, column.SchemaColumn.Name, null);
            columnIndex++;
        }
        // NotifyAfter is set to the batch size only for a positive delay interval. Otherwise the
        // bulk copy object's own setting is left as it is.
        if (bulkOperation.DelayIntervalValue > 0)
        {
            mySqlBulkCopy.NotifyAfter = bulkOperation.Context.BatchSize;
        }

        if (bulkOperation.IsLoggingEnabled())
        {
            bulkOperation.Log_AddLogExecutingBulkCopy(mySqlBulkCopy);
        }

        System.Data.IDataReader dataReaderCustom = null;
        // CurrentData is used when it is not null, and DataSource otherwise. The reader yields
        // each mapping entry's Reference in mapping order and observes the operation's
        // cancellation token.
        dataReaderCustom = (i.CurrentData ?? i.DataSource).ToDataReader(mapping.Select(p => p.Reference), i.Operation.CancellationToken);
        try
        {
            mySqlBulkCopy.WriteToServer(dataReaderCustom);
        }
        catch (NotSupportedException)
        {
            // A NotSupportedException propagates unchanged, so the general handler below never
            // wraps it.
            throw;
        }
        catch (Exception ex)
        {
            var exCast = ex as System.Data.Common.DbException;
            // Only a MySQL DbException whose error number is 3948 is rethrown as is. Every other
            // failure is wrapped, with the original kept as the inner exception.
            if (exCast != null && GarbeNia.Internal.CoreExtensions.IsMySqlException(exCast) && GarbeNia.Internal.CoreExtensions.GetMySqlErrorNumber(exCast) == 3948)
            {
                throw;
            }

            throw new Exception("Oops! A general error occurred when trying to use 'MySqlBulkCopy' on the destination table. See the inner exception:", ex);
        }

        // This is reached only after WriteToServer returns, so a failed copy logs no executed
        // entry.
        if (bulkOperation.IsLoggingEnabled())
        {
            bulkOperation.Log_AddLogExecutedBulkCopy(mySqlBulkCopy);
        }
    }
    /// <summary>
    /// Fills a DataSet from the command's reader and logs how many tables came back, for example "2
    /// tables". The reader is disposed before the executed entry is logged.
    /// </summary>
    public override System.Data.DataSet RunDataSetQuery(System.Data.Common.DbCommand i, GarbeNia.BulkOperation s)
    {
        System.Data.DataSet dataSet = new System.Data.DataSet();
        if (s.IsLoggingEnabled())
        {
            s.LogCommandExecuting(i);
        }

        using (System.Data.Common.DbDataReader dataReader = i.ExecuteReader())
        {
            GarbeNia.MySqlDataAdapter.Fill(dataReader, dataSet);
        }

        if (s.IsLoggingEnabled())
        {
            s.LogCommandExecuted(i, dataSet.Tables.Count.ToString() + " tables");
        }

        return dataSet;
    }
    /// <summary>
    /// Same pattern as RunDataSetQuery, but fills one DataTable and logs its row count, so 150 rows
    /// logs "150 rows".
    /// </summary>
    public override System.Data.DataTable RunDataTableQuery(System.Data.Common.DbCommand i, GarbeNia.BulkOperation s)
    {
        System.Data.DataTable dataTable = new System.Data.DataTable();
        if (s.IsLoggingEnabled())
        {
            s.LogCommandExecuting(i);
        }

        using (System.Data.Common.DbDataReader dataReader = i.ExecuteReader())
        {
            GarbeNia.MySqlDataAdapter.Fill(dataReader, dataTable);
        }

        if (s.IsLoggingEnabled())
        {
            s.LogCommandExecuted(i, dataTable.Rows.Count.ToString() + " rows");
        }

        return dataTable;
    }
    public override int RunNonQuery(System.Data.Common.DbCommand i, GarbeNia.BulkOperation s)
    {
        if (s.IsLoggingEnabled())
        {
            s.LogCommandExecuting(i);
        }

        // Returns the affected-row count from ExecuteNonQuery and logs it as a bare number.
        int num = i.ExecuteNonQuery();
        if (s.IsLoggingEnabled())
        {
            s.LogCommandExecuted(i, num.ToString());
        }

        return num;
    }
    public override void OnInsertAction(BulkContext i)
    {
        // Every insert action is sent to the bulk copy path.
        this.ExecuteBulkCopy(i);
    }
    public override void OnActionAborted(BulkContext i)
    {
        // Opens a new handle and sends UNLOCK TABLES in the context's transaction, using the
        // operation's timeout. Failures while setting or executing the command are swallowed.
        // Failures while creating the handle or command are not caught.
        using (ConnectionHolder dataReaderCustom = this.CreateConnectionHandle(i))
        {
            using (System.Data.Common.DbCommand dbCommand = dataReaderCustom.Connection.CreateCommand())
            {
                dbCommand.CommandTimeout = i.Operation.Context.TimeoutSeconds;
                dbCommand.Transaction = i.Transaction;
                try
                {
                    dbCommand.CommandText = "UNLOCK TABLES;";
                    dbCommand.ExecuteNonQuery();
                }
                catch (Exception)
                {
                }
            }
        }
    }
}
/// <summary>
/// Works out whether LOAD DATA LOCAL INFILE can be used and caches the answer on the schema table.
/// Every later call with that schema table reuses the cached value without probing again.
/// </summary>
internal class LocalInfileChecker
{
    public System.Collections.Generic.List<BulkContext> Execute(GarbeNia.BulkOperation bulkOperation)
    {
        bool isEnabled = false;
        if (!bulkOperation.Context.SchemaTable.IsLocalInfileEnabled.HasValue)
        {
            // Check if LOAD DATA LOCAL INFILE is enabled in the MySQL server
            if (bulkOperation.Connection != null)
            {
                // Use reflection to check AllowLoadLocalInfile property
                var allowLoadLocalInfileProperty = bulkOperation.Connection.GetType().GetProperty("AllowLoadLocalInfile", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                // If the connection type has no AllowLoadLocalInfile property, the check fails at
                // once.
                if (allowLoadLocalInfileProperty != null)
                {
                    bool allowLoadLocalInfileValue = (bool)allowLoadLocalInfileProperty.GetValue(bulkOperation.Connection);
                    if (allowLoadLocalInfileValue)
                    {
                        // Check if MySqlBulkCopy is available
                        var mySqlBulkCopyType = bulkOperation.Connection.GetType().Assembly.GetType("MySqlConnector.MySqlBulkCopy");
                        // The type is searched for only in the connection's own assembly, so only
                        // a connection from an assembly that defines it can pass.
                        isEnabled = mySqlBulkCopyType != null;
                    }
                    else
                    {
                        isEnabled = false;
                    }
                }
                else
                {
                    isEnabled = false;
                }

                // Also check at MySQL server level
                if (isEnabled)
                {
                    // Execute a simple SHOW VARIABLES command to check local_infile setting
                    isEnabled = false;
                    try
                    {
                        using (System.Data.Common.DbCommand command = bulkOperation.Connection.CreateCommand())
                        {
                            command.CommandText = "SHOW VARIABLES LIKE 'local_infile';";
                            using (var reader = command.ExecuteReader())
                            {
                                // If no row comes back, the value stays false.
                                if (reader.Read())
                                {
                                    string value = reader.GetString(reader.GetOrdinal("Value"));
                                    // The comparison ignores case, so "on" also counts. Any other
                                    // value, such as "OFF", leaves bulk copy off.
                                    isEnabled = string.Equals(value, "ON", StringComparison.OrdinalIgnoreCase);
                                }
                            }
                        }
                    }
                    catch
                    {
                        // If we cannot check the server setting, assume it's not enabled
                    }
                }
            }

            // A null connection also reaches this line, so false is cached for it.
            bulkOperation.Context.SchemaTable.IsLocalInfileEnabled = isEnabled;
        }

        // MySqlBulkCopy is allowed only when the cached check found LOCAL INFILE on.
        return (new BulkExecution { Operation = bulkOperation, BulkCopyAllowed = bulkOperation.Context.SchemaTable.IsLocalInfileEnabled.Value, ParallelEnabled = true, ResolutionCheckEnabled = false }).Execute();
    }
}
/// <summary>
/// MySQL dialect that reads the target table's schema over a fresh direct connection and builds a
/// cache key. It splits the work between the checker, which plans the contexts, and the writer,
/// which runs them.
/// </summary>
internal class SchemaInfoProvider : MySqlDialect
{
    // Fields
    private readonly BulkCopyWriter bulkCopyWriter = new BulkCopyWriter();

    // Methods
    internal override GarbeNia.Internal.InformationSchema.Table GetSubsetTable()
    {
        // The table takes the target name, and PopulateColumns fills its columns while the
        // connection is open.
        GarbeNia.Internal.InformationSchema.Table result = new GarbeNia.Internal.InformationSchema.Table()
        {
            Name = this.CurrentOperation.Context.TargetName
        };
        // The connection is disposed as soon as the columns have been read.
        using (DirectConnectionOpener con = new DirectConnectionOpener(this.CurrentOperation))
        {
            this.PopulateColumns(con, result, true);
        }

        return result;
    }
    internal override string GetSubsetName()
    {
        string result;
        using (DirectConnectionOpener con = new DirectConnectionOpener(this.CurrentOperation))
        {
            var dadaCon = con.Connection;
            // The key is the type's full name, then the data source, database and target. For data
            // source db1, database sales and target orders, it becomes "<type
            // name>;db1.sales.orders".
            string str = GetType().FullName + ";";
            str = str + dadaCon.DataSource + ".";
            str = str + dadaCon.Database + ".";
            str += this.CurrentOperation.Context.TargetName;
            result = str;
        }

        return result;
    }
    internal static bool IsUnsupportedColumn(ColumnMappingState i)
    {
        // True only when a SchemaColumn exists and its DbType, cast to int, equals 255. A null
        // SchemaColumn gives false.
        return i.SchemaColumn is not null && (int)i.SchemaColumn.DbType == 255;
    }

    internal override BulkExecutor TargetContext
    {
        get
        {
            // Returns the same writer instance that SetSubsetColumns uses.
            return this.bulkCopyWriter;
        }
    }

    private readonly LocalInfileChecker localInfileChecker = new LocalInfileChecker();
    internal override System.Collections.Generic.List<BulkContext> GetSubsetColumns()
    {
        return this.localInfileChecker.Execute(this.CurrentOperation);
    }

    internal override void SetSubsetColumns(System.Collections.Generic.List<BulkContext> i)
    {
        // Runs the given contexts through the shared writer's inherited Execute.
        this.bulkCopyWriter.Execute(i);
    }
}
internal class ParameterBinder : ParameterBinderBase
{
    // Methods
    public ParameterBinder()
    {
        // Every parameter value set through this binder goes through the MySqlConnector DbType
        // setter.
        this.ValueSetter = new Action<System.Data.Common.DbParameter, object>(ProviderParameterSetters.SetMySqlConnectorDbType);
    }
}
/// <summary>
/// Has the same query helpers and abort handling as BulkCopyWriter. It uses ReusedConnectionOpener
/// and ParameterBinder2 instead, and defines no insert override.
/// </summary>
internal class DirectBulkWriter : BulkSqlProvider
{
    // Methods
    public override void OnActionAborted(BulkContext i)
    {
        // Runs UNLOCK TABLES on a ReusedConnectionOpener handle. Errors from the statement itself
        // are swallowed.
        using (ConnectionHolder dataReaderCustom = this.CreateConnectionHandle(i))
        {
            using (System.Data.Common.DbCommand dbCommand = dataReaderCustom.Connection.CreateCommand())
            {
                dbCommand.CommandTimeout = i.Operation.Context.TimeoutSeconds;
                dbCommand.Transaction = i.Transaction;
                try
                {
                    dbCommand.CommandText = "UNLOCK TABLES;";
                    dbCommand.ExecuteNonQuery();
                }
                catch (Exception)
                {
                }
            }
        }
    }
    public DirectBulkWriter()
    {
        this.Helper = new ParameterBinder2();
    }

    public override ConnectionHolder CreateConnectionHandle(BulkContext i)
    {
        // Returns a ReusedConnectionOpener, where BulkCopyWriter creates a DirectConnectionOpener.
        return new ReusedConnectionOpener(i.Operation);
    }

    public override System.Data.DataSet RunDataSetQuery(System.Data.Common.DbCommand i, GarbeNia.BulkOperation s)
    {
        System.Data.DataSet dataSet = new System.Data.DataSet();
        if (s.IsLoggingEnabled())
        {
            s.LogCommandExecuting(i);
        }

        using (System.Data.Common.DbDataReader dataReader = i.ExecuteReader())
        {
            // Fills the DataSet the same way as the BulkCopyWriter version and logs the table
            // count.
            GarbeNia.MySqlDataAdapter.Fill(dataReader, dataSet);
        }

        if (s.IsLoggingEnabled())
        {
            s.LogCommandExecuted(i, dataSet.Tables.Count.ToString() + " tables");
        }

        return dataSet;
    }
    public override System.Data.DataTable RunDataTableQuery(System.Data.Common.DbCommand i, GarbeNia.BulkOperation s)
    {
        System.Data.DataTable dataTable = new System.Data.DataTable();
        if (s.IsLoggingEnabled())
        {
            s.LogCommandExecuting(i);
        }

        using (System.Data.Common.DbDataReader dataReader = i.ExecuteReader())
        {
            // Fills the DataTable and logs its row count, for example "0 rows" for an empty
            // result.
            GarbeNia.MySqlDataAdapter.Fill(dataReader, dataTable);
        }

        if (s.IsLoggingEnabled())
        {
            s.LogCommandExecuted(i, dataTable.Rows.Count.ToString() + " rows");
        }

        return dataTable;
    }
    public override int RunNonQuery(System.Data.Common.DbCommand i, GarbeNia.BulkOperation s)
    {
        if (s.IsLoggingEnabled())
        {
            s.LogCommandExecuting(i);
        }

        // Returns the affected-row count and logs it as a bare number.
        int num = i.ExecuteNonQuery();
        if (s.IsLoggingEnabled())
        {
            s.LogCommandExecuted(i, num.ToString());
        }

        return num;
    }
}
