using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Reflection.Emit;
using GarbeNia;

internal partial class AccessorIterator
{
    /// <summary>
    /// Initializes a new instance of the <see cref="AccessorIterator" /> class.
    /// </summary>
    internal AccessorIterator()
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="AccessorIterator" /> class from an IList.
    /// </summary>
    /// <param name="value">The value.</param>
    public AccessorIterator(IList value)
    {
        source = value;
        // A list has a known size, so HasElements and Count are answered without walking it.
        hasElements = value.Count > 0;
        knownCount = value.Count;
        isStreaming = false;

        list = value;
        enumerator = value.GetEnumerator();
    }

    /// <summary>
    /// Create a new iterator from the value.
    /// </summary>
    /// <param name="value">The value.</param>
    /// <returns>BulkDataReaderFactory.</returns>
    /// <exception cref="System.Exception">Unsupported Source</exception>
    public static BulkDataReaderFactory CreateIterator(object value)
    {
        // Order matters: DataRow lists must be matched before the general IList and IEnumerable
        // cases or they would be read as plain objects.
        if (value is DataTable)
        {
            return new DataTableReader((DataTable) value);
        }
        if (value is IList<System.Data.DataRow> s1)
        {
            return new DataRowReader(s1);
        }
        if (value is IEnumerable<System.Data.DataRow> s2)
        {
            return new DataRowReader(s2);
        }
        if (value is IList)
        {
            return new AccessorIterator((IList) value);
        }
        if (value is IEnumerable<object> objects1)
        {
            return new CollectionReader<object>(objects1);
        }
        // Readers are tested after object sequences, so a reader that is also an object sequence
        // is read as a collection.
        if (value is IDataReader dataReader)
        {
            return new DataReaderAdapter(dataReader);
        }
        if (value is IEnumerator<object> objects2)
        {
            return new CollectionReader<object>(objects2);
        }

        throw new Exception("Unsupported Source");
    }
}
