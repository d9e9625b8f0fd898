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
    public ConnectionInitializer(BulkOperation context)
    {
        // take connection sent in first
        if (context.Connection != null)
        {
            Connection = context.Connection;
            return;
        }

        // take connection factory
        if (context.ConnectionFactory != null)
        {
            Connection = context.ConnectionFactory();

            if (Connection.State != ConnectionState.Open)
            {
                Connection.Open();
                IsDisposed = true;
            }

            return;
        }

        // create connection from configuration
        if (!string.IsNullOrEmpty(context.context.ConnectionString))
        {
            Connection = ConnectionBuilder.CreateConnection(context);
            Connection.ConnectionString = context.context.ConnectionString;
            Connection.Open();

            IsDisposed = true;
        }
    }
}
