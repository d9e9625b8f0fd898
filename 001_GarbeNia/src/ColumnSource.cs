using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

/// <summary>
/// The rows of a bulk operation: a cursor over them (MoveNext, CurrentItem), the values of the
/// current row through bindings, and the bindings themselves, made from source names.
/// CurrentIndex is the position of the row last read, -1 before the first.
/// </summary>
internal abstract class ColumnSource
{
    /// <summary>The data the user handed in.</summary>
    internal object OriginalSource;

    internal int CurrentIndex = -1;

    internal object CurrentItem;

    /// <summary>The number of rows, or -1 when the source cannot tell before it is read.</summary>
    internal virtual int Count => -1;

    internal bool IsEmpty => Count == 0;

    /// <summary>The rows are held in memory, so they can be read by position and in slices.</summary>
    internal virtual bool IsMemoryDataReader => false;

    internal bool IsStreaming => !IsMemoryDataReader;

    /// <summary>The underlying collection of rows.</summary>
    internal virtual object Items => OriginalSource;

    internal abstract bool MoveNext();

    /// <summary>The row at a position.</summary>
    internal abstract object GetObject(int index);

    /// <summary>The row at a position, as reported with an error.</summary>
    internal object GetRecord(int index)
    {
        return GetObject(index);
    }

    internal virtual object GetValue(ColumnBinding binding)
    {
        // A null binding stands for the row index column (ZZZ_Index).
        return binding == null || binding is ExpandoIndexBinding ? CurrentIndex : binding.GetValue(CurrentItem);
    }

    internal virtual void SetValue(ColumnBinding binding, object value)
    {
        binding.SetValue(CurrentItem, value);
    }

    internal virtual void SetValue(int index, ColumnBinding binding, object value)
    {
        binding.SetValue(GetObject(index), value);
    }

    /// <summary>
    /// The binding for a source name. A name starting with "(?i:)" is matched without case.
    /// </summary>
    internal virtual ColumnBinding CreateBinding(string name)
    {
        return new PropertyAccessor(name);
    }

    internal virtual ColumnBinding CreateBinding(int ordinal)
    {
        return new TableColumnBinding(ordinal);
    }

    internal virtual ColumnBinding CreateBinding(PropertyAccessor member)
    {
        return member;
    }

    /// <summary>The member path for a name, for a source of objects.</summary>
    internal PropertyAccessor GetMemberExpression(string name)
    {
        return new PropertyAccessor(name);
    }

    internal PropertyAccessor GetMemberExpression(PropertyAccessor member)
    {
        return member;
    }

    internal string GetSourceName(object key)
    {
        return key?.ToString();
    }

    /// <summary>A reader over the rows left, with one field per binding.</summary>
    internal virtual IDataReader CreateDataReader(IEnumerable<ColumnBinding> bindings, object options = null)
    {
        return new ColumnSourceDataReader(this, bindings.ToList());
    }

    internal IDataReader CreateDataReader(IEnumerable<ColumnBinding> bindings, bool requiresConversion, object options)
    {
        return CreateDataReader(bindings, options);
    }

    /// <summary>
    /// The next rows, at most size of them, as a source of their own; the rows are read from
    /// this source, so its CurrentIndex moves past them.
    /// </summary>
    internal virtual ColumnSource TakeBatch(int size)
    {
        var rows = new List<object>();

        while (rows.Count < size && MoveNext())
        {
            rows.Add(CurrentItem);
        }

        return new ObjectRecordSource(rows);
    }
}
