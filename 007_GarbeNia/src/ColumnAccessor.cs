using System;
using System.Data;
using System.Linq;

/// <summary>
/// Represent a data reader mapping.
/// </summary>
internal class ColumnAccessor : MemberAccessor
{
    /// <summary>
    /// The source data reader.
    /// </summary>
    internal IDataReader Reader;

    /// <summary>
    /// The source data table.
    /// </summary>
    internal DataTable Table;

    /// <summary>
    /// The name of the column.
    /// </summary>
    internal string ColumnName;

    /// <summary>
    /// The column index.
    /// </summary>
    internal int Ordinal;

    /// <summary>
    /// Whether the column index is resolved.
    /// </summary>
    internal bool IsBound;

    /// <summary>
    /// Initializes a new instance of the <see cref="ColumnAccessor" /> class.
    /// </summary>
    /// <param name="columnOrdinal">The column index of the value to get.</param>
    public ColumnAccessor(int columnOrdinal) : base(new System.Reflection.MemberInfo[0])
    {
        // A fixed ordinal counts as already resolved, and with no column name the rebinding checks
        // never look it up by name again.
        IsBound = true;
        Ordinal = columnOrdinal;
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="ColumnAccessor" /> class.
    /// </summary>
    /// <param name="columnName">The name of the column of the value to get.</param>
    public ColumnAccessor(string columnName) : base(new System.Reflection.MemberInfo[0])
    {
        this.ColumnName = columnName;
    }

    /// <summary>
    /// Gets the value of the member represented by this <see cref="MemberAccessor" />.
    /// </summary>
    /// <param name="sender">The object whose member value will be returned.</param>
    /// <returns>
    /// An <see cref="T:System.Object" /> containing the value of the member reflected by this
    /// <see cref="MemberAccessor" /> for the specified object.
    /// </returns>
    public override object GetValue(object sender)
    {
        // Any sender that is not a DataRow is cast to IDataReader, so any other type throws an
        // invalid cast here.
        object obj = (sender is DataRow ? GetValue((DataRow)sender) : GetValue((IDataReader)sender));

        // Only key values are turned into strings and cut to Size; for example a key of "ABCDEFGH"
        // with Size 5 gives "ABCDE". A Size of zero or less keeps the whole string.
        if (this.IsKey && obj != null && obj != DBNull.Value)
        {
            String str = obj.ToString();

            if (this.Size > 0)
            {
                obj = str.Substring(0, Math.Min(str.Length, this.Size));
            }
        }

        return obj;
    }

    /// <summary>
    /// Sets the value of the member represented by this <see cref="MemberAccessor" />.
    /// </summary>
    /// <param name="obj">The object whose value will be set.</param>
    /// <param name="value">The value to set to the object.</param>
    public override void SetValue(object obj, object value)
    {
        SetValue((DataRow)obj, value);
    }

    /// <summary>
    /// Gets the value of the member represented by this <see cref="MemberAccessor" />.
    /// </summary>
    /// <param name="dr">The data row whose member value will be returned.</param>
    /// <returns>An <see cref="T:System.Object" /> for the specified object.</returns>
    public object GetValue(DataRow dr)
    {
        // The ordinal is cached per table; it is looked up again only when an unbound accessor
        // sees its first row or a row from another table, and only if a column name exists.
        if (!IsBound || (Table != dr.Table && ColumnName != null))
        {
            Table = dr.Table;
            // If the table has no column with this name, the indexer returns null and reading
            // Ordinal throws.
            Ordinal = dr.Table.Columns[ColumnName].Ordinal;
            IsBound = true;
        }
        return dr[Ordinal];
    }

    /// <summary>
    /// Returns the column ordinal of the data reader associated with this
    /// <see cref="ColumnAccessor" />.
    /// </summary>
    /// <param name="source">The source data reader.</param>
    /// <returns>The column index of the data reader associated with this <see cref="ColumnAccessor" />.</returns>
    public int ResolveReaderOrdinal(IDataReader source)
    {
        // Same caching rule as for rows: the reader's ordinal is looked up again only when the
        // reader instance changes.
        if (!this.IsBound || ((this.Reader != source || this.Table != null) && this.ColumnName != null))
        {
            this.Table = null;
            this.Reader = source;
            this.Ordinal = source.GetOrdinal(this.ColumnName);
            this.IsBound = true;
        }
        return this.Ordinal;
    }

    /// <summary>
    /// Returns the column ordinal of the data table associated with this
    /// <see cref="ColumnAccessor" />.
    /// </summary>
    /// <returns>The column index of the data table associated with this <see cref="ColumnAccessor" />.</returns>
    public int ResolveTableOrdinal(DataTable table)
    {
        if (!this.IsBound || (this.Table != table && this.ColumnName != null))
        {
            this.Table = table;
            Ordinal = table.Columns[this.ColumnName].Ordinal;
            IsBound = true;
        }
        return Ordinal;
    }

    /// <summary>
    /// Gets the value of the member represented by this <see cref="MemberAccessor" />.
    /// </summary>
    /// <param name="dr">The object whose member value will be returned.</param>
    /// <returns>An <see cref="T:System.Object" /> for the specified object.</returns>
    public object GetValue(IDataReader dr)
    {
        if (!this.IsBound || ((this.Reader != dr || this.Table != null) && this.ColumnName != null))
        {
            Table = null;
            Reader = dr;
            Ordinal = dr.GetOrdinal(this.ColumnName);
            IsBound = true;
        }

        // The reader must already be positioned on a row; this reads the current record only.
        return dr.GetValue(this.Ordinal);
    }

    /// <summary>
    /// Sets the value of the member represented by this <see cref="MemberAccessor" />.
    /// </summary>
    /// <param name="dr">The object whose member value will be returned.</param>
    /// <param name="value">The value to set to the object.</param>
    public void SetValue(DataRow dr, object value)
    {
        // The ordinal is resolved the same way as in the read path, so one accessor can read from
        // and write to rows of several tables.
        if (!IsBound || (Table != dr.Table && ColumnName != null))
        {
            Table = dr.Table;
            Ordinal = dr.Table.Columns[ColumnName].Ordinal;
            IsBound = true;
        }

        dr[Ordinal] = value;
    }

    /// <summary>
    /// Returns a string that represents the current object.
    /// </summary>
    /// <returns>A string that represents the current object.</returns>
    public override string ToString()
    {
        // A column name or a bound ordinal is returned directly without filling Text; the other
        // forms are built once and cached in Text.
        if (Text == null)
        {
            if (ColumnName != null)
            {
                return this.ColumnName;
            }
            else if (IsBound)
            {
                return this.Ordinal.ToString();
            }
            else if (this.Path != null)
            {
                this.Text = this.PathTypes == null ? this.Path : this.Path + string.Join(".", this.PathTypes);
            }
            else if (this.Lambda != null)
            {
                this.Text = this.Lambda.ToString();
            }
            else if (this.Members != null)
            {
                this.Text = string.Join(".", this.Members.Select(i => i.Name));
            }
            else
            {
                throw new Exception("An unknow error occured.");
            }
        }
        return this.Text;
    }
}
