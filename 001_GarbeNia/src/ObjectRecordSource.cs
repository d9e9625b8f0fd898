using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;

/// <summary>A source of objects held in a list: entities, expando objects or dictionaries.</summary>
internal class ObjectRecordSource : ColumnSource
{
    internal IList<object> Values;

    public ObjectRecordSource() : this(new List<object>())
    {
    }

    public ObjectRecordSource(IList<object> values)
    {
        Values = values;
        OriginalSource = values;
    }

    /// <summary>The source that fits the data the user handed in.</summary>
    internal static ColumnSource Create(object data)
    {
        ColumnSource source = data switch
        {
            DataTable table => new DataTableSource(table),
            IEnumerable<DataRow> rows => new DataRowSource(rows.ToList()),
            IDataReader reader => new DataReaderSource(reader),
            IEnumerable items => new ObjectRecordSource(items.Cast<object>().ToList()),
            _ => throw new Exception("Oops! The DataSource type '" + data.GetType().FullName + "' is not supported."),
        };

        source.OriginalSource = data;
        return source;
    }

    internal override int Count => Values.Count;

    internal override bool IsMemoryDataReader => true;

    internal override object Items => Values;

    internal object Current => CurrentItem;

    internal override bool MoveNext()
    {
        if (CurrentIndex + 1 >= Values.Count)
        {
            CurrentItem = null;
            return false;
        }

        CurrentIndex++;
        CurrentItem = Values[CurrentIndex];
        return true;
    }

    internal override object GetObject(int index)
    {
        return Values[index];
    }

    internal override ColumnBinding CreateBinding(string name)
    {
        if (name.StartsWith("(?i:)"))
        {
            name = name.Substring(5);
            var first = Values.FirstOrDefault(x => x != null);

            if (first != null && !(first is IDictionary<string, object>))
            {
                var member = first.GetType().GetMembers().FirstOrDefault(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase));

                if (member != null)
                {
                    name = member.Name;
                }
            }
        }

        return new PropertyAccessor(name);
    }
}
