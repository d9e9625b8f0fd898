/*
 * Reads or writes one column of a DataRow or IDataReader, chosen by ordinal or by name. On first
 * access a name is looked up and turned into an ordinal. That ordinal is cached along with the
 * table or reader it came from, and is looked up again when a different one arrives.
 * GetValue(object) dispatches on the sender type, then may shorten the result to a string.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Data;

internal class ColumnAccessor : MemberAccessor
{
    internal IDataReader reader;
    /// <summary>
    /// These record which reader or table the cached ordinal was resolved against. Reader lookups
    /// clear table, so a later DataRow call sees a mismatch and resolves the name again.
    /// </summary>
    internal DataTable table;
    internal string columnName;
    internal int ordinal;
    /// <summary>
    /// Name-based instances start false and turn true after their first lookup. When columnName is
    /// null, the ordinal given to the constructor is never replaced.
    /// </summary>
    internal bool isOrdinalBased;

    public ColumnAccessor(int ordinal)
        : base(new MemberInfo[0])
    {
        this.isOrdinalBased = true;
        this.ordinal = ordinal;
    }

    public ColumnAccessor(string columnName)
        : base(new MemberInfo[0])
    {
        this.columnName = columnName;
    }

    public override object GetValue(object sender)
    {
        string s;
        var dr = sender as DataRow;

        // Any sender that is not a DataRow is cast to IDataReader, so other types throw
        // InvalidCastException.
        object o = (dr != null) ? this.GetValue(dr) : this.GetValue((IDataReader)sender);

        if (this.IsOptional && o != null && o != DBNull.Value)
        {
            s = o.ToString();
            // A positive Precision turns the value into a string cut to that length; for example
            // "abcdef" with Precision 3 gives "abc". Null, DBNull and Precision 0 leave the value
            // as read.
            if (this.Precision > 0)
                o = s.Substring(0, Math.Min(s.Length, this.Precision));
        }

        return o;
    }

    public override void SetValue(object obj, object value)
    {
        this.SetValue((DataRow)obj, value);
    }

    public object GetValue(DataRow dr)
    {
        if (this.isOrdinalBased == false || (this.table != dr.Table && this.columnName != null))
        {
            this.table = dr.Table;
            this.ordinal = dr.Table.Columns[this.columnName].Ordinal;
            this.isOrdinalBased = true;
        }

        return dr[this.ordinal];
    }

    public int ResolveReaderOrdinal(IDataReader dr)
    {
        // This uses the same check as GetValue(IDataReader): look the name up again when the
        // reader changed or the last lookup was against a table.
        if (this.isOrdinalBased == false || ((this.reader != dr || this.table != null) && this.columnName != null))
        {
            this.table = null;
            this.reader = dr;
            this.ordinal = dr.GetOrdinal(this.columnName);
            this.isOrdinalBased = true;
        }

        return this.ordinal;
    }

    public int ResolveTableOrdinal(DataTable table)
    {
        if (this.isOrdinalBased == false || (this.table != table && this.columnName != null))
        {
            this.table = table;
            this.ordinal = table.Columns[this.columnName].Ordinal;
            this.isOrdinalBased = true;
        }

        return this.ordinal;
    }

    public object GetValue(IDataReader dr)
    {
        if (this.isOrdinalBased == false || ((this.reader != dr || this.table != null) && this.columnName != null))
        {
            this.table = null;
            this.reader = dr;
            this.ordinal = dr.GetOrdinal(this.columnName);
            this.isOrdinalBased = true;
        }

        return dr.GetValue(this.ordinal);
    }

    public void SetValue(DataRow dr, object value)
    {
        if (this.isOrdinalBased == false || (this.table != dr.Table && this.columnName != null))
        {
            this.table = dr.Table;
            this.ordinal = dr.Table.Columns[this.columnName].Ordinal;
            this.isOrdinalBased = true;
        }

        dr[this.ordinal] = value;
    }

    public override string ToString()
    {
        if (this.CachedName == null)
        {
            if (this.columnName != null)
                return this.columnName;
            if (this.isOrdinalBased)
                return this.ordinal.ToString();

            if (this.Path != null)
                this.CachedName = (ParameterTypes == null) ?
                    this.Path :
                    this.Path + string.Join(".", this.ParameterTypes.AsEnumerable());
            else if (this.Expression != null)
                this.CachedName = this.Expression.ToString();
            else if (this.Members != null)
                this.CachedName = string.Join(".", this.Members.Select(x => x.Name));
            else
                throw new Exception("An unknow error occured.");
        }

        return this.CachedName;
    }
}
