/*
 * Provides three independent helpers: one selects DataTable rows by row state and returns readable
 * copies of deleted rows, and two map a numeric code or a type name to a SqlDbType through fixed
 * switch tables. They share no state, and both lookups throw a plain Exception naming the input
 * when it has no case.
 */
using System.Diagnostics.CodeAnalysis;
using System.Collections.Generic;
using System.Data;
using System.Linq.Expressions;
using System;
using GarbeNia.Internal;

internal static class DataExtensions
{
    /// <summary>
    /// Returns a new list, in table order, of the rows whose RowState shares a flag with rowStates,
    /// so a rowStates of zero matches nothing. With Added | Deleted, a Modified row ANDs to zero
    /// and is skipped, and Added rows come back as the table's own objects.
    /// </summary>
    [SuppressMessage("ReSharper", "PossibleInvalidCastExceptionInForeachLoop")]
    public static IEnumerable<DataRow> FilterRowsByState(this DataTable @this, DataRowState rowStates)
    {
        var dataRows = new List<DataRow>();

        // Cloned lazily on the first deleted row, so tables without deletions never make it, and
        // all deleted rows go into this single copy.
        DataTable deletedRows = null;

        foreach (DataRow row in @this.Rows)
        {
            if ((row.RowState & rowStates) == 0) continue;

            if (row.RowState == DataRowState.Deleted)
            {
                if (deletedRows == null)
                {
                    deletedRows = @this.Clone();
                }

                // ImportRow copies the row with its Deleted state and original values, and leaves
                // the source row as it is.
                deletedRows.ImportRow(row);

                // ImportRow returns nothing, so the copy is taken as the clone's last row.
                DataRow dataRow = deletedRows.Rows[deletedRows.Rows.Count - 1];
                // Reading the current values of a Deleted row throws. Rejecting changes on the
                // copy makes it Unchanged with its original values, so callers can read the
                // deleted data. The source row stays deleted, and edits to the copy do not reach
                // the source table.
                dataRow.RejectChanges();
                dataRows.Add(dataRow);
            }
            else
            {
                dataRows.Add(row);
            }
        }

        return dataRows;
    }

    [SuppressMessage("ReSharper", "MissingBlankLines")]
    public static System.Data.SqlDbType ToSqlDbTypeFromCode(this int code)
    {
        switch (code)
        {
            case 34:
                return System.Data.SqlDbType.Image;
            case 35:
                return System.Data.SqlDbType.Text;
            case 36:
                return System.Data.SqlDbType.UniqueIdentifier;
            case 40:
                return System.Data.SqlDbType.Date;
            case 41:
                return System.Data.SqlDbType.Time;
            case 42:
                return System.Data.SqlDbType.DateTime2;
            case 43:
                return System.Data.SqlDbType.DateTimeOffset;
            case 48:
                return System.Data.SqlDbType.TinyInt;
            case 52:
                return System.Data.SqlDbType.SmallInt;
            case 56:
                return System.Data.SqlDbType.Int;
            case 58:
                return System.Data.SqlDbType.SmallDateTime;
            case 59:
                return System.Data.SqlDbType.Real;
            case 60:
                return System.Data.SqlDbType.Money;
            case 61:
                return System.Data.SqlDbType.DateTime;
            case 62:
                return System.Data.SqlDbType.Float;
            case 98:
                return System.Data.SqlDbType.Variant;
            case 99:
                return System.Data.SqlDbType.NText;
            case 104:
                return System.Data.SqlDbType.Bit;
            case 106:
                return System.Data.SqlDbType.Decimal;
            // Both 106 and 108 give Decimal, and below, both 231 and 244 give NVarChar.
            case 108:
                return System.Data.SqlDbType.Decimal;
            case 122:
                return System.Data.SqlDbType.SmallMoney;
            case 127:
                return System.Data.SqlDbType.BigInt;
            case 165:
                return System.Data.SqlDbType.VarBinary;
            case 167:
                return System.Data.SqlDbType.VarChar;
            case 173:
                return System.Data.SqlDbType.Binary;
            case 175:
                return System.Data.SqlDbType.Char;
            case 189:
                return System.Data.SqlDbType.Timestamp;
            case 231:
            case 244:
                return System.Data.SqlDbType.NVarChar;
            case 239:
                return System.Data.SqlDbType.NChar;
            case 240:
                return System.Data.SqlDbType.Udt;
            case 241:
                return System.Data.SqlDbType.Xml;
        }

        // Reached only when no case matched.
        throw new System.Exception($"Unsupported Type: {code}. Please let us know about this type and we will support it: sales@vendor.example");
    }

    /// <summary>
    /// Each case label is lower-case, and the name is first passed through
    /// CoreExtensions.ToLower_InvariantCulture_Core. Only an exact match of that result is
    /// accepted, so a sized name such as "varchar(50)" throws.
    /// </summary>
    public static System.Data.SqlDbType ToSqlDbTypeFromName(this string name)
    {
        switch (CoreExtensions.ToLower_InvariantCulture_Core(name))
        {
            case "image": return System.Data.SqlDbType.Image;
            case "text": return System.Data.SqlDbType.Text;
            case "uniqueidentifier": return System.Data.SqlDbType.UniqueIdentifier;
            case "date": return System.Data.SqlDbType.Date;
            case "time": return System.Data.SqlDbType.Time;
            case "datetime2": return System.Data.SqlDbType.DateTime2;
            case "datetimeoffset": return System.Data.SqlDbType.DateTimeOffset;
            case "tinyint": return System.Data.SqlDbType.TinyInt;
            case "smallint": return System.Data.SqlDbType.SmallInt;
            case "int": return System.Data.SqlDbType.Int;
            case "smalldatetime": return System.Data.SqlDbType.SmallDateTime;
            case "real": return System.Data.SqlDbType.Real;
            case "money": return System.Data.SqlDbType.Money;
            case "datetime": return System.Data.SqlDbType.DateTime;
            case "float": return System.Data.SqlDbType.Float;
            case "sql_variant": return System.Data.SqlDbType.Variant;
            case "ntext": return System.Data.SqlDbType.NText;
            case "bit": return System.Data.SqlDbType.Bit;
            case "decimal": return System.Data.SqlDbType.Decimal;
            case "numeric": return System.Data.SqlDbType.Decimal;
            case "smallmoney": return System.Data.SqlDbType.SmallMoney;
            case "bigint": return System.Data.SqlDbType.BigInt;
            case "varbinary": return System.Data.SqlDbType.VarBinary;
            case "varchar": return System.Data.SqlDbType.VarChar;
            case "binary": return System.Data.SqlDbType.Binary;
            case "char": return System.Data.SqlDbType.Char;
            case "timestamp": return System.Data.SqlDbType.Timestamp;
            case "nvarchar": return System.Data.SqlDbType.NVarChar;
            case "sysname": return System.Data.SqlDbType.NVarChar;
            case "nchar": return System.Data.SqlDbType.NChar;
            // hierarchyid, geometry and geography all map to Udt, just as sysname and json map to
            // NVarChar, so the result alone does not tell which name came in.
            case "hierarchyid": return System.Data.SqlDbType.Udt;
            case "geometry": return System.Data.SqlDbType.Udt;
            case "geography": return System.Data.SqlDbType.Udt;
            case "xml": return System.Data.SqlDbType.Xml;
            case "json": return System.Data.SqlDbType.NVarChar;
        }

        throw new System.Exception($"Unsupported Type: {name}. Please let us know about this type and we will support it: sales@vendor.example");
    }
}
