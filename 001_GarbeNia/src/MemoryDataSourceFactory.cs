using System.Collections.Generic;
using System.Data;
using System.Linq;

/// <summary>Makes the in-memory column source for a list of rows or of objects.</summary>
internal static class MemoryDataSourceFactory
{
    internal static ColumnSource Create(List<DataRow> rows)
    {
        return new DataRowSource(rows);
    }

    internal static ColumnSource Create<T>(List<T> items)
    {
        return new ObjectRecordSource(items.Cast<object>().ToList());
    }
}
