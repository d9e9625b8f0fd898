using System;
using System.Data;

/// <summary>
/// The rows of a data reader, read forward only. A reader over the entities of a context
/// (IRowSource) knows its row count and takes values written back to its rows.
/// </summary>
internal class DataReaderSource : ColumnSource
{
    internal IDataReader Reader;

    public DataReaderSource(IDataReader reader)
    {
        Reader = reader;
        OriginalSource = reader;
    }

    internal override int Count => Reader is IRowSource ? Reader.RecordsAffected : -1;

    internal override bool MoveNext()
    {
        if (!Reader.Read())
        {
            CurrentItem = null;
            return false;
        }

        CurrentIndex++;
        CurrentItem = Reader;
        return true;
    }

    internal override object GetObject(int index)
    {
        if (index != CurrentIndex)
        {
            throw new InvalidOperationException("Oops! A data reader source only gives its current row.");
        }

        return CurrentItem;
    }

    internal override object GetValue(ColumnBinding binding)
    {
        if (binding == null || binding is ExpandoIndexBinding)
        {
            return CurrentIndex;
        }

        if (Reader is IRowSource rowSource && !(binding is ConstantValue) && !(binding is ColumnValueWrapper))
        {
            return rowSource.GetValue(binding);
        }

        return binding is PropertyAccessor accessor ? Reader[accessor.Name] : binding.GetValue(Reader);
    }

    internal override void SetValue(ColumnBinding binding, object value)
    {
        SetValue(CurrentIndex, binding, value);
    }

    internal override void SetValue(int index, ColumnBinding binding, object value)
    {
        if (!(Reader is IRowSource rowSource))
        {
            throw new InvalidOperationException("Oops! Values cannot be written back to a data reader.");
        }

        rowSource.SetValue(index, binding, value);
    }

    internal override ColumnBinding CreateBinding(string name)
    {
        if (name.StartsWith("(?i:)"))
        {
            name = name.Substring(5);

            for (int i = 0; i < Reader.FieldCount; i++)
            {
                if (string.Equals(Reader.GetName(i), name, StringComparison.OrdinalIgnoreCase))
                {
                    name = Reader.GetName(i);
                    break;
                }
            }
        }

        return Reader is IRowSource ? new PropertyAccessor(name) : new TableColumnBinding(name);
    }

    internal override ColumnBinding CreateBinding(PropertyAccessor member)
    {
        return Reader is IRowSource ? member : new TableColumnBinding(member.Name);
    }

    /// <summary>Reads the next rows, at most size of them, into a table.</summary>
    internal DataRowSource ReadBatch(int size)
    {
        var table = new DataTable();

        for (int i = 0; i < Reader.FieldCount; i++)
        {
            table.Columns.Add(Reader.GetName(i), Reader.GetFieldType(i));
        }

        var values = new object[Reader.FieldCount];

        while (table.Rows.Count < size && MoveNext())
        {
            Reader.GetValues(values);
            table.Rows.Add(values);
        }

        var rows = new System.Collections.Generic.List<DataRow>();

        foreach (DataRow row in table.Rows)
        {
            rows.Add(row);
        }

        return new DataRowSource(rows);
    }

    internal override ColumnSource TakeBatch(int size)
    {
        return ReadBatch(size);
    }
}
