namespace GarbeNia;

#pragma warning disable

using System;
using System.Data;
using System.Data.Common;

/// <summary>
/// A flexible fake data adapter.
/// </summary>
public class MySqlDataAdapter
{
    /// <summary>
    /// Fills a <see cref="DataTable"/>.
    /// </summary>
    /// <param name="reader">The reader.</param>
    /// <param name="dt">The table.</param>
    public static void Fill(DbDataReader reader, DataTable dt)
    {
        Type fieldType;
        var fieldCount = reader.FieldCount;

        for (var i = 0; i < fieldCount; i++)
        {
            var fieldName = reader.GetName(i);
            fieldType = reader.GetFieldType(i);
            // Columns are appended to any the table already has, so a table with existing columns
            // gets the reader's columns added after them.
            dt.Columns.Add(new DataColumn(fieldName, fieldType));
        }

        while (reader.Read())
        {
            var newRow = new object[fieldCount];
            // GetValues fills the array in column order, matching the columns added above; DBNull
            // values are kept as DBNull.
            reader.GetValues(newRow);
            dt.Rows.Add(newRow);
        }
    }

    /// <summary>
    /// Fills a <see cref="DataSet"/> with the results of a <see cref="DbDataReader"/>.
    /// </summary>
    /// <param name="reader">The reader.</param>
    /// <param name="ds">The dataset.</param>
    public static void Fill(DbDataReader reader, DataSet ds)
    {
        // The first result set is read before NextResult is called, so an empty reader still
        // yields one table with no columns.
        var dt = new DataTable();
        ds.Tables.Add(dt);
        Fill(reader, dt);
        while (reader.NextResult())
        {
            var newDataTable = new DataTable();
            ds.Tables.Add(newDataTable);
            Fill(reader, newDataTable);
        }
    }
}
