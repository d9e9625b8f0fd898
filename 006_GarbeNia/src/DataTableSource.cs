using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;

#region DataTable
/// <summary>
/// Data source over the rows of a DataTable.
/// </summary>
internal class DataTableSource : TypedDataSource<DataRow>
{
    #region SourceTable
    internal DataTable SourceTable;
    #endregion
    #region Constructor
    /// <summary>
    /// Creates a new instance of the DataTableSource class.
    /// </summary>
    /// <param name="items">The items to set as a data source</param>
    public DataTableSource(DataTable items)
    {
        this.SourceObject = items;
        this.SourceTable = items;
        // The rows are copied into a list once, so rows added to the table later are not visited.
        this.TypedList = ReflectionHelpers.CoreExtensions.AsEnumerableCore(items).ToList();
        // Both the enumerator and the list are set, so MoveNext walks the enumerator, while
        // MoveLast and MoveAt throw because the enumerator is not null.
        this.TypedEnumerator = TypedList.GetEnumerator();
        this.IsStreamed = false;
        // The count comes from the table itself and matches the copied list when the source is
        // built.
        this.ItemCount = items.Rows.Count;
    }
    #endregion

    /// <summary>
    /// Canonical create accessor for all indexable sources.
    /// </summary>
    /// <param name="accessorExpresionPath">The column name</param>
    /// <returns>The created accessor</returns>
    public override IAccessor CreateAccessor(string accessorExpresionPath)
    {
        return CreateIndexerAccessor(accessorExpresionPath);
    }

    /// <summary>
    /// Canonical create accessor for all indexable sources.
    /// </summary>
    /// <param name="ordinal">The column ordinal</param>
    /// <returns>The created accessor</returns>
    public override IAccessor CreateIndexerAccessor(int ordinal)
    {
        return new DataRowAccessor(ordinal);
    }

    /// <summary>
    /// Canonical create accessor for all indexable sources.
    /// </summary>
    /// <param name="name">The column name</param>
    /// <returns>The created accessor</returns>
    public override IAccessor CreateIndexerAccessor(string name)
    {
        return new DataRowAccessor(name);
    }

    /// <summary>
    /// Create an accessor according to a specific path.
    /// </summary>
    /// <param name="accessor">The accessor</param>
    /// <returns>The created accessor</returns>
    public override IAccessor CreateAccessor(Accessor accessor)
    {
        return CreateIndexerAccessor(accessor.ToString());
    }

    /// <summary>
    /// Gets a data reader from the accessors.
    /// </summary>
    /// <param name="accessors">The accessors to use</param>
    /// <returns>The created IDataReader</returns>
    public override IDataReader ToDataReader(IEnumerable<IAccessor> accessors)
    {
        return new TableProjection(this, accessors.ToList());
    }

    /// <summary>
    /// Get the element at a specific ordinal position
    /// </summary>
    /// <param name="ordinal">The ordinal in the source</param>
    /// <returns>The row at the ordinal position</returns>
    public override object GetElementAt(int ordinal)
    {
        // Reads go directly to the table's rows and not to the copied list.
        return SourceTable.Rows[ordinal];
    }

    /// <summary>
    /// Gets the item property value
    /// </summary>
    /// <param name="accessor">The accessor</param>
    /// <returns>The value of the accessor</returns>
    public override object GetValue(IAccessor accessor)
    {
        // SpecialAccessor returns the current position
        if (accessor.IsSpecial)
        {
            if (accessor is SpecialAccessor) return CurrentPosition;
        }

        // Like DataRowSource, no truncation or null-item check is done here.
        return accessor.GetValue(CurrentItem);
    }
}
#endregion
