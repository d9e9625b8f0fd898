/*
 * Pulls rows from the select command into tables by opening its reader and handing it to
 * DataTable.Load. Fill(DataSet) adds a new table for the first result set, and adds a second one
 * only when the reader reports another result set.
 */
using System.Data;

namespace System.Data.Common
{
    public class DbDataAdapter : IDisposable
    {
        public void Dispose()
        {

        }

        public void Fill(DataTable dt)
        {
            using (var reader = this.SelectCommand.ExecuteReader())
            {
                dt.Load(reader);
            }
        }

        public void Fill(DataSet ds)
        {

            using (var reader = this.SelectCommand.ExecuteReader())
            {
                var dt = new DataTable();
                ds.Tables.Add(dt);
                dt.Load(reader);

                // Only two result sets are loaded; any after the second are left unread when the
                // reader is disposed at the end of the using block.
                if (reader.NextResult())
                {
                    var dt2 = new DataTable();
                    ds.Tables.Add(dt2);
                    dt2.Load(reader);
                }
            }
        }

        IDbCommand selectCommand;
        public IDbCommand SelectCommand
        {
            get
            {
                return this.selectCommand;
            }
            set
            {
                this.selectCommand = value;
            }
        }
    }
}
