/*
 * Lets the adapter be built with its select command, or without one, in which case SelectCommand
 * must be set before Fill is called.
 */
using System.Data;

namespace System.Data.SqlClient
{
    public class SqlDataAdapter : Common.DbDataAdapter
    {
        public SqlDataAdapter()
        {

        }

        public SqlDataAdapter(IDbCommand command)
        {
            SelectCommand = command;
        }
    }
}
