/*
 * Walks DataRow items either as an indexed list or as a streamed sequence, chosen by the
 * constructor overload. Columns are resolved as DataColumnAccessor by index or name, and values
 * are read from the current row. A fake DefaultAccessor yields the current row index instead.
 */
using System.Collections.Generic;
using System.Data;

internal class DataRowReader : CollectionReader<DataRow>
{
    /// <summary>
    /// Keeps the input as given, whichever constructor was used.
    /// </summary>
    public IEnumerable<DataRow> rows;

    public DataRowReader(IList<DataRow> item)
    {
        rows = item;

        source = item;
        list2 = item;

        isStreaming = false;

        knownCount = item.Count;
        hasElements = item.Count > 0;
    }

    public DataRowReader(IEnumerable<DataRow> item)
    {
        rows = item;

        source = item;
        enumerable = item;

        isStreaming = true;
        enumerator2 = item.GetEnumerator();
    }

    public override object GetValue(ValueAccessor accessor)
    {
        if (accessor.IsFake && accessor is DefaultAccessor)
            return currentIndex;

        return accessor.GetValue(current);
    }

    public override ValueAccessor ForName(string e)
    {
        return ForIndex(e);
    }

    public override ValueAccessor ForIndex(int i)
    {
        return new DataColumnAccessor(i);
    }

    public override ValueAccessor ForName(MemberAccessor e)
    {
        return ForIndex(e.ToString());
    }

    public override ValueAccessor ForIndex(string e)
    {
        return new DataColumnAccessor(e);
    }
}
