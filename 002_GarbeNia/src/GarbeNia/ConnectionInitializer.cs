using System.Data;
using System.Linq;
using System.Transactions;

#if NET || NETCOREAPP
using System.Data.Common;

#else
using System.Data.SqlClient;
using System.Data.Odbc;
#endif

namespace GarbeNia;

internal class ConnectionInitializer : DisposableConnectionBase
{
    public ConnectionInitializer(BulkOperation bulkOperation)
    {
        // take connection sent in first
        if (bulkOperation.Connection != null)
        {
            Connection = bulkOperation.Connection;
            return;
        }

        // take connection factory
        if (bulkOperation.ConnectionFactory != null)
        {
            Connection = bulkOperation.ConnectionFactory();

            if (Connection.State != ConnectionState.Open)
            {
                Connection.Open();
                IsDisposed = true;
            }

            return;
        }

        // create connection from configuration
        if (!string.IsNullOrEmpty(bulkOperation.context.ConnectionString))
        {
            Connection = ConnectionBuilder.CreateConnection(bulkOperation);
            Connection.ConnectionString = bulkOperation.context.ConnectionString;
            Connection.Open();

            IsDisposed = true;
        }
    }
}
