/*
 * Cursor over a DataTable that copies the table's rows into a list at construction and then moves
 * through that list by index. Accessors are DataColumnAccessor by column index or name, and values
 * are read from the current row. ToDataReader wraps the cursor in a BulkDataReader over the given
 * accessors.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using GarbeNia.Internal;

internal class DataTableCursor : RowCursor<DataRow>
{
    internal DataTable Table;

    #region Constructor

    public DataTableCursor(DataTable dataTable)
    {
        this.SourceObject = dataTable;
        this.Table = dataTable;

        this.list = dataTable.AsEnumerableCore().ToList();

        // The enumerator is left unset, so MoveNext, MoveLast and MoveAt use the list by index.
        this.enumerator = null;

        this.StreamMode = false;
        // CountValue is the row count at construction; rows added to the table later are missing
        // from the list, but GetItemAt reads Table.Rows directly and does see them.
        this.CountValue = dataTable.Rows.Count;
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

    public override IAccessor IndexedPath(string name)
    {
        return new DataColumnAccessor(name);
    }

    public override IAccessor AsAccessor(MemberAccessor member)
    {
        return IndexedPath(member.ToString());

    }

    #endregion

    #region ToDataReader

    /// <summary>
    /// The token is kept on the cursor, where MoveNext checks it before each step after the first.
    /// </summary>
    public override IDataReader ToDataReader(IEnumerable<IAccessor> accessors, CancellationToken cancellationToken)
    {
        var tableImpl = new BulkDataReader(this, accessors.ToList());
        CancelToken = cancellationToken;

        return tableImpl;
    }

    #endregion

    #region GetItemAt

    public override object GetItemAt(int propertyPosition)
    {
        return Table.Rows[propertyPosition];
    }

    #endregion

    #region GetValue

    /// <summary>
    /// Only an EmptyAccessor position accessor returns PositionValue; every other accessor reads
    /// from the current DataRow.
    /// </summary>
    public override object GetValue(IAccessor accessor)
    {
        if (accessor.IsPosition)
        {
            if (accessor is EmptyAccessor)
                return this.PositionValue;
        }

        return accessor.GetValue(this.CurrentItem);
    }
    #endregion
}
