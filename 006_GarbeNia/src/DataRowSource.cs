/*
 * Wraps a list or sequence of DataRow so the TypedDataSource cursor walks rows, and every accessor
 * handed out reads a row column by name or by ordinal. The list constructor fixes the count and
 * leaves the enumerator null, so MoveNext indexes the list and MoveAt and MoveLast work. The
 * sequence constructor keeps only an enumerator and leaves the count at -1, so reading is forward
 * only.
 */
using System.Collections;
using System.Collections.Generic;
using System.Data;

#region DataRows
/// <summary>
/// Data source over a list or sequence of DataRow.
/// </summary>
internal class DataRowSource : TypedDataSource<DataRow>
{
    #region RowSequence
    public IEnumerable<DataRow> RowSequence;
    #endregion
    public DataRowSource(IList<DataRow> items)
    {
        this.RowSequence = items;
        this.SourceObject = items;
        this.TypedList = items;
        this.IsStreamed = false;
        this.ItemCount = items.Count;
        this.HasElements = items.Count > 0;
    }
    public DataRowSource(IEnumerable<DataRow> items)
    {
        this.RowSequence = items;
        this.SourceObject = items;
        this.TypedEnumerable = items;
        this.IsStreamed = true;
        // Because this instance is streamed and its count stays -1, HasElement throws here instead
        // of answering.
        this.TypedEnumerator = items.GetEnumerator();
    }

    public override object GetValue(IAccessor accessor)
    {
        // SpecialAccessor returns the current position
        if (accessor.IsSpecial)
        {
            if (accessor is SpecialAccessor) return CurrentPosition;
        }

        return accessor.GetValue(CurrentItem);
    }

    public override IAccessor CreateAccessor(string accessorExpresionPath)
    {
        return CreateIndexerAccessor(accessorExpresionPath);
    }

    public override IAccessor CreateIndexerAccessor(int ordinal)
    {
        return new DataRowAccessor(ordinal);
    }

    public override IAccessor CreateAccessor(Accessor accessor)
    {
        return CreateIndexerAccessor(accessor.ToString());
    }

    public override IAccessor CreateIndexerAccessor(string name)
    {
        return new DataRowAccessor(name);
    }
}
#endregion
