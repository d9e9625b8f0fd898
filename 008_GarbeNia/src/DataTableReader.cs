/*
 * Reads a DataTable by first copying its rows into a list, so every move is index-based and the
 * row count is known up front. GetListItem reads directly from the table's Rows collection.
 * Columns resolve to DataColumnAccessor. ToDataReader wraps this reader in an ExpandoDataReader
 * and records the cancellation token.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using GarbeNia.Internal;

internal class DataTableReader : CollectionReader<DataRow>
{
    internal DataTable table;

    public DataTableReader(DataTable item)
    {
        source = item;

        table = item;
        // The copy fixes the set of rows at construction time, so moves and knownCount (taken from
        // Rows.Count) agree.
        list2 = CoreExtensions.AsEnumerableCore(item).ToList();
        // enumerator2 is left unset so that MoveNext, MoveLast and MoveAt use the list
        // of rows.
        enumerator2 = null;

        isStreaming = false;

        knownCount = item.Rows.Count;
    }

    public override ValueAccessor ForName(string e)
    {
        return ForIndex(e);
    }

    public override ValueAccessor ForIndex(int i)
    {
        return new DataColumnAccessor(i);
    }

    public override ValueAccessor ForIndex(string e)
    {
        return new DataColumnAccessor(e);
    }

    public override ValueAccessor ForName(MemberAccessor e)
    {
        return ForIndex(e.ToString());
    }

    public override IDataReader ToDataReader(IEnumerable<ValueAccessor> mapping, CancellationToken cancellationToken)
    {
        var expandoDataReader = new ExpandoDataReader(this, mapping.ToList());
        // The token is checked by MoveNext every 1000 rows.
        this.cancellationToken = cancellationToken;
        return expandoDataReader;
    }

    public override object GetListItem(int i)
    {
        return table.Rows[i];
    }

    public override object GetValue(ValueAccessor accessor)
    {
        if (accessor.IsFake && accessor is DefaultAccessor)
            return currentIndex;

        return accessor.GetValue(current);
    }
}
