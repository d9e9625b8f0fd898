using System.Data;

/// <summary>A column of a DataTable or a data reader, by name or by ordinal.</summary>
internal class TableColumnBinding : ColumnBinding
{
    internal readonly string Name;

    internal readonly int Ordinal = -1;

    public TableColumnBinding(string name)
    {
        Name = name;
    }

    public TableColumnBinding(int ordinal)
    {
        Ordinal = ordinal;
    }

    internal int GetOrdinal(DataTable table)
    {
        return Name == null ? Ordinal : table.Columns[Name].Ordinal;
    }

    internal override object GetValue(object item)
    {
        if (item is DataRow row)
        {
            return Name == null ? row[Ordinal] : row[Name];
        }

        var record = (IDataRecord)item;
        return Name == null ? record.GetValue(Ordinal) : record[Name];
    }

    internal override void SetValue(object item, object value)
    {
        var row = (DataRow)item;

        if (Name == null)
        {
            row[Ordinal] = value ?? System.DBNull.Value;
        }
        else
        {
            row[Name] = value ?? System.DBNull.Value;
        }
    }

    public override string ToString()
    {
        return Name ?? Ordinal.ToString();
    }
}
