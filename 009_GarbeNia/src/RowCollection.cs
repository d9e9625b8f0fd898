/*
 * Holds a list of ReaderRow objects for one reader and exposes its count and enumeration. The list
 * starts empty, and rows reach it only through the public rows field.
 */
using System.Collections;
using System.Collections.Generic;

internal class RowCollection : IEnumerable<ReaderRow>
{
    public EntityDataReader reader;

    public List<ReaderRow> rows;

    public RowCollection(EntityDataReader reader)
    {
        this.reader = reader;
        rows = new List<ReaderRow>();
    }

    public int Count
    {
        get { return rows.Count; }
    }

    public IEnumerator<ReaderRow> GetEnumerator()
    {
        return rows.GetEnumerator();
    }

    IEnumerator IEnumerable.GetEnumerator()
    {
        return rows.GetEnumerator();
    }
}
