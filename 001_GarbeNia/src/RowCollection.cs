/*
 * Wraps an EntityDataReader's rows in a list of DataRow2 and enumerates and counts that list
 * directly. Rows are added through the public Rows field.
 */
using System.Collections;
using System.Collections.Generic;

/// <summary>
/// Represents the rows collection of <see cref="EntityDataReader"/>
/// </summary>
internal class RowCollection : IEnumerable<DataRow2>
{
    public EntityDataReader OwnerTable;
    public List<DataRow2> Rows;


    public RowCollection(EntityDataReader table)
    {
        OwnerTable = table;
        Rows = new List<DataRow2>();
    }

    public int Count => Rows.Count;

    public IEnumerator<DataRow2> GetEnumerator()
    {
        return Rows.GetEnumerator();
    }

    IEnumerator IEnumerable.GetEnumerator()
    {
        return Rows.GetEnumerator();
    }
}
