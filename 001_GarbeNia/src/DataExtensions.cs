/*
 * Extension helpers for ADO.NET data tables and SQL Server parameter types. FilterRowsByState
 * picks the rows of a DataTable whose state matches a flag mask, and hands back copies of deleted
 * rows, held in a cloned table, so their values can still be read. The two ToSqlDbType overloads
 * map either a numeric type code or a type name string onto SqlDbType, and throw for anything not
 * listed.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Extensions = GarbeNia.Internal.CoreExtensions;

/// <summary>An enumerable data table extensions.</summary>
internal static class DataExtensions
{
    /// <summary>Bulk state rows.</summary>
    /// <param name="source"> Source table.</param>
    /// <param name="state">   The state.</param>
    public static IEnumerable<DataRow> FilterRowsByState(this DataTable source, System.Data.DataRowState state)
    {
        // Holds the most recently imported copy and is only used inside the deleted-row branch.
        DataRow drPlaceHolder = null;

        var list = new List<DataRow>();
        // Created lazily on the first deleted match and then reused, so a table with no deleted
        // matches never clones its schema.
        DataTable copyTable = null;
        foreach (DataRow dr in source.Rows)
        {
            // DataRowState is a flags enum, so state may combine values: with Modified | Deleted,
            // an Added row gives 0 here and is skipped, while a Modified row passes.
            if ((dr.RowState & state) == 0) continue;

            // A deleted row's current values cannot be read, so it is copied rather than returned
            // directly.
            if (dr.RowState == DataRowState.Deleted)
            {
                if (copyTable == null)
                {
                    copyTable = source.Clone();
                }

                // ImportRow keeps the row's Deleted state and original values, and the copy
                // becomes the last row of copyTable; RejectChanges then rolls the copy back to
                // Unchanged so its original values are readable. The source row is untouched, and
                // the returned copy belongs to copyTable, not source.
                copyTable.ImportRow(dr);
                drPlaceHolder = copyTable.Rows[copyTable.Rows.Count - 1];
                drPlaceHolder.RejectChanges();

                list.Add(drPlaceHolder);
            }
            else
            {
                list.Add(dr);
            }

        }

        // The list is filled eagerly, and an empty table or no matches yields an empty list.
        // Non-deleted rows are the same instances as in source.
        return list;

    }

    /// <summary>Sql database.</summary>
    public static SqlDbType ToSqlDbType(this int self)
    {
        // Maps numeric type codes straight to SqlDbType, and several codes share a target: both
        // 106 and 108 give Decimal, and both 231 and 244 give NVarChar.
        switch (self)
        {
            case 127:
                return SqlDbType.BigInt;
            case 173:
                return SqlDbType.Binary;
            case 104:
                return SqlDbType.Bit;
            case 175:
                return SqlDbType.Char;
            case 61:
                return SqlDbType.DateTime;
            case 42:
                return SqlDbType.DateTime2;
            case 43:
                return SqlDbType.DateTimeOffset;
            case 106:
                return SqlDbType.Decimal;
            case 108:
                return SqlDbType.Decimal;
            case 62:
                return SqlDbType.Float;
            case 34:
                return SqlDbType.Image;
            case 56:
                return SqlDbType.Int;
            case 60:
                return SqlDbType.Money;
            case 239:
                return SqlDbType.NChar;
            case 99:
                return SqlDbType.NText;
            case 231:
                return SqlDbType.NVarChar;
            case 244:
                return SqlDbType.NVarChar;
            case 58:
                return SqlDbType.SmallDateTime;
            case 52:
                return SqlDbType.SmallInt;
            case 122:
                return SqlDbType.SmallMoney;
            case 59:
                return SqlDbType.Real;
            case 36:
                return SqlDbType.UniqueIdentifier;
            case 189:
                return SqlDbType.Timestamp;
            case 48:
                return SqlDbType.TinyInt;
            case 240:
                return SqlDbType.Udt;
            case 165:
                return SqlDbType.VarBinary;
            case 167:
                return SqlDbType.VarChar;
            case 98:
                return SqlDbType.Variant;
            case 35:
                return SqlDbType.Text;
            case 40:
                return SqlDbType.Date;
            case 41:
                return SqlDbType.Time;
            case 241:
                return SqlDbType.Xml;
            // Any code not listed, including negative values, throws a plain Exception that names
            // the code.
            default:
                //throw an exception
                throw new Exception(string.Format("Unsupported Type: {0}. Please let us know about this type and we will support it: sales@vendor.example", self));
        }
    }

    /// <summary>
    /// Convert a string to SqlDbType.
    /// </summary>
    /// <param name="self">The type converter.</param>
    public static SqlDbType ToSqlDbType(this string self)
    {
        //return SqlDbType enumeration.
        switch (Extensions.ToLower_InvariantCulture_Core(self))
        {
            // The input is first passed through ToLower_InvariantCulture_Core and then matched
            // against these lowercase labels.
            case("datetime2"):
                return SqlDbType.DateTime2;
            case("datetimeoffset"):
                return SqlDbType.DateTimeOffset;
            case("uniqueidentifier"):
                return SqlDbType.UniqueIdentifier;
            case("smalldatetime"):
                return SqlDbType.SmallDateTime;
            case("smallmoney"):
                return SqlDbType.SmallMoney;
            // These three names have no dedicated SqlDbType value, and all of them map to Udt.
            case "geometry":
            case "geography":
            case "hierarchyid":
                return SqlDbType.Udt;
            case "image":
                return SqlDbType.Image;
            case "money":
                return SqlDbType.Money;
            case "float":
                return SqlDbType.Float;
            case "ntext":
                return SqlDbType.NText;
            case "nchar":
                return SqlDbType.NChar;
            case "text":
                return SqlDbType.Text;
            case "time":
                return SqlDbType.Time;
            case "date":
                return SqlDbType.Date;
            case "real":
                return SqlDbType.Real;
            case "char":
                return SqlDbType.Char;
            // json is sent as NVarChar, as are sysname and nvarchar below.
            case "json":
                return SqlDbType.NVarChar;
            case "varbinary":
                return SqlDbType.VarBinary;
            case "timestamp":
                return SqlDbType.Timestamp;
            case "tinyint":
                return SqlDbType.TinyInt;
            case "decimal":
                return SqlDbType.Decimal;
            // numeric and decimal both resolve to Decimal.
            case "numeric":
                return SqlDbType.Decimal;
            case "varchar":
                return SqlDbType.VarChar;
            case "sysname":
                return SqlDbType.NVarChar;
            case "smallint":
                return SqlDbType.SmallInt;
            case "datetime":
                return SqlDbType.DateTime;
            case "nvarchar":
                return SqlDbType.NVarChar;
            case "int":
                return SqlDbType.Int;
            case "bit":
                return SqlDbType.Bit;
            case "xml":
                return SqlDbType.Xml;
            case "sql_variant":
                return SqlDbType.Variant;
            case "bigint":
                return SqlDbType.BigInt;
            case "binary":
                return SqlDbType.Binary;
            default:
                // The message uses the original self, not the lowered text, so the caller sees the
                // name as it was passed in.
                throw new Exception(string.Format("Unsupported Type: {0}. Please let us know about this type and we will support it: sales@vendor.example", self));
        }
    }
}
