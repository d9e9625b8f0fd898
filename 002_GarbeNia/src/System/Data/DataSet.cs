/*
 * Groups tables in a plain public list that Fill(DataSet) appends to.
 */
using System.Collections.Generic;

namespace System.Data
{
    public class DataSet
    {
        public List<DataTable> Tables;

        public DataSet()
        {
            Tables = new List<DataTable>();
        }
    }
}
