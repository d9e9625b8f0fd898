/*
 * Reads and writes one column of a DataRow or IDataReader, chosen by a fixed index or by a column
 * name. A name is turned into an ordinal on first use and cached together with the table or reader
 * it came from. The ordinal is looked up again only when a different source arrives.
 * GetValue(object) dispatches on the sender's type and may cut the result to Order characters.
 */
using System.Data;

internal class ColumnValueAccessor : MemberAccessor
{
    /// <summary>
    /// Source the cached ordinal belongs to; resolving against a reader clears _table, so a later
    /// table lookup resolves again.
    /// </summary>
    internal IDataReader? _reader;

    internal DataTable? _table;

    internal string? _columnName;
    /// <summary>
    /// When _useOrdinal is true, _ordinal is ready to use: the index constructor sets it at once,
    /// and the name constructor sets it after the first lookup.
    /// </summary>
    internal int _ordinal;
    internal bool _useOrdinal;

    public ColumnValueAccessor(int index) : base([])
    {
        this._useOrdinal = true;
        this._ordinal = index;
    }

    public ColumnValueAccessor(string name) : base([])
    {
        this._columnName = name;
    }

    #region Overrides

    public override object? GetValue(object? sender)
    {
        object? value;

        // Any sender that is not a DataRow is cast to IDataReader, so other types throw
        // InvalidCastException.
        if (sender is DataRow dataRow)
            value = this.GetValue(dataRow);
        else
            value = this.GetValue((IDataReader)sender!);

        #region MaxSize

        if (this.IsEnabled && value != null && value != DBNull.Value)
        {
            // Example: 12345 with Order 3 gives the string "123", and Order 10 on "ab" gives "ab";
            // once cut, the result is a string even if the column held a number.
            if (this.Order > 0)
            {
                var s = value.ToString()!;
                value = s.Substring(0, Math.Min(s.Length, this.Order));
            }
        }

        #endregion
        return value;
    }

    public override void SetValue(object? obj, object? value)
    {
        this.SetValue((DataRow)obj!, value);
    }

    #endregion

    #region DataRow

    public object? GetValue(DataRow dr)
    {
        #region RequireReset

        // An index-built accessor has no name, so its index is used unchanged for every table; a
        // name is resolved again whenever the row comes from another table.
        if (!this._useOrdinal || (this._table != dr.Table && this._columnName is not null))
        {
            this._table = dr.Table;
            // A name missing from the table makes the indexer return null, and the dereference
            // then throws.
            this._ordinal = dr.Table.Columns[this._columnName!]!.Ordinal;
            this._useOrdinal = true;
        }

        #endregion

        return dr[this._ordinal];
    }

    #endregion

    #region IDataRecord

    public int ResolveOrdinal(IDataReader dr)
    {
        #region RequireReset

        // A new reader forces a lookup, and so does a cache last filled from a DataTable, since
        // the column positions in a table and in a reader need not match.
        if (!this._useOrdinal || ((this._reader != dr || this._table is not null) && this._columnName is not null))
        {
            this._table = null;
            this._reader = dr;
            this._ordinal = dr.GetOrdinal(this._columnName!);
            this._useOrdinal = true;
        }

        #endregion

        return this._ordinal;
    }

    #endregion

    #region DataTable
    public int ResolveTableOrdinal(DataTable dt)
    {
        #region RequireReset

        if (!this._useOrdinal || (this._table != dt && this._columnName is not null))
        {
            this._table = dt;
            this._ordinal = dt.Columns[this._columnName!]!.Ordinal;
            this._useOrdinal = true;
        }

        #endregion

        return this._ordinal;
    }

    #endregion

    public object GetValue(IDataReader dr)
    {
        #region RequireReset

        if (!this._useOrdinal || ((this._reader != dr || this._table is not null) && this._columnName is not null))
        {
            this._table = null;
            this._reader = dr;
            this._ordinal = dr.GetOrdinal(this._columnName!);
            this._useOrdinal = true;
        }

        #endregion

        return dr.GetValue(this._ordinal);
    }

    public void SetValue(DataRow dr, object? value)
    {
        #region RequireReset

        // Resolves the same way as GetValue(DataRow), so reads and writes on one table share the
        // cached ordinal.
        if (!this._useOrdinal || (this._table != dr.Table && this._columnName is not null))
        {
            this._table = dr.Table;
            this._ordinal = dr.Table.Columns[this._columnName!]!.Ordinal;
            this._useOrdinal = true;
        }

        #endregion

        dr[this._ordinal] = value;
    }

    #region ToString

    public override string? ToString()
    {
        // The column name or ordinal is returned without being stored in DisplayText; only the
        // path, expression and member forms are built once and cached.
        if (this.DisplayText is null)
        {
            if (this._columnName is not null)
                return this._columnName;

            if (this._useOrdinal)
                return this._ordinal.ToString();

            if (this.Path is not null)
                this.DisplayText = this.PathTypes is null ? this.Path : this.Path + string.Join(".", this.PathTypes.AsEnumerable());
            else if (this.Expression is not null)
                this.DisplayText = this.Expression.ToString();
            else if (this.Members is not null)
                this.DisplayText = string.Join(".", this.Members.Select(i => i.Name));
            else
                throw new Exception("An unknow error occured.");
        }

        return this.DisplayText;
    }

    #endregion
}
