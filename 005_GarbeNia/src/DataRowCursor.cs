/*
 * Cursor over DataRow items: either a list read by index with a known count, or an enumerable read
 * in stream mode through an enumerator taken at construction. Accessors are DataColumnAccessor by
 * index or name, and values are read from the current row.
 */
using System.Collections.Generic;
using System.Data;

internal class DataRowCursor : RowCursor<DataRow>
{
    public IEnumerable<DataRow> RowEnumerable;

    #region Constructor

    /// <summary>
    /// CountValue and AnyItems come from the list; no enumerator is set, so moves go through the
    /// list by index.
    /// </summary>
    public DataRowCursor(IList<DataRow> list)
    {
        this.RowEnumerable = list;
        this.SourceObject = list;
        this.list = list;

        this.StreamMode = false;
        this.CountValue = list.Count;

        this.AnyItems = list.Count > 0;
    }

    /// <summary>
    /// Stream mode has no known count; the enumerator is requested once, here.
    /// </summary>
    public DataRowCursor(IEnumerable<DataRow> enumerable)
    {
        this.RowEnumerable = enumerable;
        this.SourceObject = enumerable;
        this.enumerable = enumerable;

        this.StreamMode = true;
        this.enumerator = enumerable.GetEnumerator();
    }

    #endregion

    #region GetValue Function

    public override object GetValue(IAccessor accessor)
    {
        if (accessor.IsPosition)
        {
            if (accessor is EmptyAccessor)
                return this.PositionValue;
        }

        // Every accessor other than an EmptyAccessor position accessor reads from the current
        // DataRow.
        return accessor.GetValue(this.CurrentItem);
    }

    #endregion

    #region CreateAccessor

    public override IAccessor ForPath(string name)
    {
        // Column names are looked up ignoring case already, so the ignore-case prefix is dropped.
        return IndexedPath(PropertyPath.WithoutIgnoreCasePrefix(name));
    }

    public override IAccessor IndexedPath(int i)
    { return new DataColumnAccessor(i); }
    public override IAccessor AsAccessor(MemberAccessor member)
    {
        return IndexedPath(member.ToString());

    }

    public override IAccessor IndexedPath(string name)
    {
        return new DataColumnAccessor(name);
    }

    #endregion
}
