using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using GarbeNia.Internal;

/// <summary>Provides access to DataTable rows as a cursor.</summary>
internal class DataTableCursor : SequenceCursor<DataRow>
{
    #region Members

    internal DataTable Table;
    #endregion

    #region Constructors

    /// <summary>Constructor for DataTable.</summary>
    /// <param name="items">DataTable items to be used as read-only</param>
    public DataTableCursor(DataTable items)
    {
        Source = items;
        Table = items;
        // The rows are copied to a list so they can be reached by index.
        List = items.AsEnumerableCore().ToList();
        // Enumerator2 is left unset, so the cursor moves through the list by index.
        Enumerator2 = null;
        IsStreaming = false;
        // The count is taken from the table's rows at construction; rows added later are not
        // counted.
        ElementCount = items.Rows.Count;
    }

    #endregion

    #region Methods

    /// <summary>Gets a new accessor for a property/column name.</summary>
    /// <param name="name">Property/column name.</param>
    /// <returns>The new accessor for this property/column.</returns>
    public override ColumnValue CreateAccessor(string name)
    {
        return CreateIndexAccessor(name);
    }

    /// <summary>Gets a new accessor for a column ordinal.</summary>
    /// <param name="name">Column ordinal.</param>
    /// <returns>The new accessor for this column.</returns>
    public override ColumnValue CreateIndexAccessor(int name)
    {
        return new ColumnAccessor(name);
    }

    /// <summary>Gets a new accessor for a property/column name.</summary>
    /// <param name="name">Property/column name.</param>
    /// <returns>The new accessor for this property/column.</returns>
    public override ColumnValue CreateIndexAccessor(string name)
    {
        return new ColumnAccessor(name);
    }

    /// <summary>Gets a new accessor for a property/column name.</summary>
    /// <param name="name">Property/column name.</param>
    /// <returns>The new accessor for this property/column.</returns>
    public override ColumnValue CreateAccessor(MemberAccessor name)
    {
        return CreateIndexAccessor(name.ToString());
    }

    /// <summary>Returns a data reader limited to the specified columns.</summary>
    /// <param name="accessors">Column accessors.</param>
    /// <param name="cancellationToken">Token used to cancel the reading.</param>
    public override IDataReader ToDataReader(IEnumerable<ColumnValue> accessors, CancellationToken cancellationToken)
    {
        // The token is set before any row is read through the returned reader.
        EntityDataReader reader = new EntityDataReader(this, accessors.ToList());
        CancellationToken = cancellationToken;
        return reader;
    }

    /// <summary>Returns the row at a position.</summary>
    /// <param name="i">Position of the row.</param>
    /// <returns>The row.</returns>
    public override object GetItemAt(int i)
    {
        // Reads from the table, not the copied list, so it reflects the table's current rows.
        return Table.Rows[i];
    }

    /// <summary>Gets the value of a column given a column accessor.</summary>
    /// <param name="accessor">Column accessor.</param>
    /// <returns>The value.</returns>
    public override object GetValue(ColumnValue accessor)
    {
        // A zero root accessor returns the row position instead of a column value.
        if (accessor.CanCache)
        {
            if (accessor is RootAccessor)
            {
                return Position;
            }
        }
        // Other accessors read from the current row, so the cursor must be on a row.
        return accessor.GetValue(CurrentItem);
    }

    #endregion
}
