using System.Collections.Generic;
using System.Data;

/// <summary>Provides access to a list of data rows as a cursor.</summary>
internal class DataRowCursor : SequenceCursor<DataRow>
{
    #region Members

    /// <summary>Source rows.</summary>
    public IEnumerable<DataRow> SourceRows;

    #endregion

    #region Constructors

    /// <summary>Constructor for a list of rows.</summary>
    /// <param name="items">Rows to be used as read-only</param>
    public DataRowCursor(IList<DataRow> items)
    {
        // The list constructor sets the count, so rows can be reached by index.
        SourceRows = items;
        Source = items;
        List = items;
        IsStreaming = false;
        ElementCount = items.Count;
        HasElements = items.Count > 0;
    }

    /// <summary>Constructor for an enumerable of rows.</summary>
    /// <param name="items">Rows to be used as read-only</param>
    public DataRowCursor(IEnumerable<DataRow> items)
    {
        // The enumerable constructor reads rows forward only; MoveLast and MoveAt throw for such a
        // cursor.
        SourceRows = items;
        Source = items;
        Enumerable = items;
        IsStreaming = true;
        Enumerator2 = items.GetEnumerator();
    }

    #endregion

    #region Methods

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
        // Other accessors read from the current row, so MoveNext must have been called first.
        return accessor.GetValue(CurrentItem);
    }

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
        // Rows are always read through column accessors, by ordinal or by name.
        return new ColumnAccessor(name);
    }

    /// <summary>Gets a new accessor for a property/column name.</summary>
    /// <param name="name">Property/column name.</param>
    /// <returns>The new accessor for this property/column.</returns>
    public override ColumnValue CreateAccessor(MemberAccessor name)
    {
        return CreateIndexAccessor(name.ToString());
    }

    /// <summary>Gets a new accessor for a property/column name.</summary>
    /// <param name="name">Property/column name.</param>
    /// <returns>The new accessor for this property/column.</returns>
    public override ColumnValue CreateIndexAccessor(string name)
    {
        return new ColumnAccessor(name);
    }

    #endregion
}
