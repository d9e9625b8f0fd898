/*
 * Specialises BulkActionResolver for another MySQL client stack. Its constructor replaces
 * CommandResolver with ParameterBindingHandler, so commands built for every action bind parameters
 * through that handler's setter. Connections come from StringConnectionOpenerOne, and DataSets and
 * DataTables are filled through the adapter from CreateDevartMySqlAdapter. The Resolve methods
 * inherited from the base class call these overrides, so audit and value copy-back work on results
 * read through this adapter.
 */
using System.Data;
using System.Data.Common;
using GarbeNia;

internal class DefaultActionExecutor : BulkActionResolver
{
    public DefaultActionExecutor()
    {
        // Replaces the builder set by the base field initializer, which runs before this
        // constructor body.
        CommandResolver = new ParameterBindingHandler();
    }

    public override ConnectionHolder GetConnectionContainer(BulkOperationContext action)
    {
        return new StringConnectionOpenerOne(action.Operation);
    }

    /// <summary>
    /// Same logging flow as the base version, but fills through the CreateDevartMySqlAdapter
    /// adapter.
    /// </summary>
    public override DataSet ExecuteDataSet(DbCommand command, BulkOperation bulkOperation)
    {
        var ds = new DataSet();

        if (bulkOperation.Log == null && !bulkOperation.LogToTrace)
        {
            using (var da = DataAdapterFactory.CreateDevartMySqlAdapter())
            {
                da.SelectCommand = command;
                da.Fill(ds);
            }
        }
        else
        {
            bulkOperation.LogCommandStart(command);

            using (var da = DataAdapterFactory.CreateDevartMySqlAdapter())
            {
                da.SelectCommand = command;
                da.Fill(ds);
            }

            if (bulkOperation.Log != null || bulkOperation.LogToTrace)
            {
                bulkOperation.LogCommandComplete(command, ds.Tables.Count + " tables");
            }
        }

        return ds;
    }

    /// <summary>
    /// Same logging flow as the base version, but fills the DataTable through the
    /// CreateDevartMySqlAdapter adapter.
    /// </summary>
    public override DataTable ExecuteDataTable(DbCommand command, BulkOperation bulkOperation)
    {
        var dt = new DataTable();

        if (bulkOperation.Log == null && !bulkOperation.LogToTrace)
        {
            using (var da = DataAdapterFactory.CreateDevartMySqlAdapter())
            {
                da.SelectCommand = command;
                da.Fill(dt);
            }
        }
        else
        {
            bulkOperation.LogCommandStart(command);

            using (var da = DataAdapterFactory.CreateDevartMySqlAdapter())
            {
                da.SelectCommand = command;
                da.Fill(dt);
            }

            if (bulkOperation.Log != null || bulkOperation.LogToTrace)
            {
                bulkOperation.LogCommandComplete(command, dt.Rows.Count + " rows");
            }
        }

        return dt;
    }

    /// <summary>
    /// Same behaviour as the base method: runs the command and logs the affected count only when
    /// logging is enabled.
    /// </summary>
    public override int ExecuteNonQuery(DbCommand command, BulkOperation bulkOperation)
    {
        if (bulkOperation.Log == null && !bulkOperation.LogToTrace)
        {
            var i = command.ExecuteNonQuery();

            return i;
        }

        {
            bulkOperation.LogCommandStart(command);

            var i = command.ExecuteNonQuery();

            bulkOperation.LogCommandComplete(command, i.ToString());

            return i;
        }
    }
}
