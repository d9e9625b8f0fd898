using System.Collections.Generic;
using System.Data;

/// <summary>A list of DataRow, of one table or of several with the same columns.</summary>
internal class DataRowSource : ColumnSource
{
    internal IList<DataRow> Rows;

    public DataRowSource(IList<DataRow> rows)
    {
        Rows = rows;
        OriginalSource = rows;
    }

    internal override int Count => Rows.Count;

    internal override bool IsMemoryDataReader => true;

    internal override object Items => Rows;

    internal override bool MoveNext()
    {
        if (CurrentIndex + 1 >= Rows.Count)
        {
            CurrentItem = null;
            return false;
        }

        CurrentIndex++;
        CurrentItem = Rows[CurrentIndex];
        return true;
    }

    internal override object GetObject(int index)
    {
        return Rows[index];
    }

    internal override ColumnBinding CreateBinding(string name)
    {
        return new TableColumnBinding(name.StartsWith("(?i:)") && Rows.Count > 0 ? Rows[0].Table.Columns[name.Substring(5)].ColumnName : name);
    }

    internal override ColumnBinding CreateBinding(PropertyAccessor member)
    {
        return CreateBinding(member.Name);
    }
}
