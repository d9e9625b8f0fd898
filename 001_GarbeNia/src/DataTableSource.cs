using System.Collections.Generic;
using System.Data;
using System.Linq;

/// <summary>The rows of a DataTable.</summary>
internal class DataTableSource : ColumnSource
{
    internal DataTable Table;

    public DataTableSource(DataTable table)
    {
        Table = table;
        OriginalSource = table;
    }

    internal override int Count => Table.Rows.Count;

    internal override bool IsMemoryDataReader => true;

    internal override bool MoveNext()
    {
        if (CurrentIndex + 1 >= Table.Rows.Count)
        {
            CurrentItem = null;
            return false;
        }

        CurrentIndex++;
        CurrentItem = Table.Rows[CurrentIndex];
        return true;
    }

    internal override object GetObject(int index)
    {
        return Table.Rows[index];
    }

    internal override ColumnBinding CreateBinding(string name)
    {
        return new TableColumnBinding(name.StartsWith("(?i:)") ? Table.Columns[name.Substring(5)].ColumnName : name);
    }

    internal override ColumnBinding CreateBinding(PropertyAccessor member)
    {
        return CreateBinding(member.Name);
    }

    internal override IDataReader CreateDataReader(IEnumerable<ColumnBinding> bindings, object options = null)
    {
        return new DataRowReader(this, bindings.ToList());
    }

    internal override ColumnSource TakeBatch(int size)
    {
        var rows = new List<DataRow>();

        while (rows.Count < size && MoveNext())
        {
            rows.Add((DataRow)CurrentItem);
        }

        return new DataRowSource(rows);
    }
}
