/*
 * Two kinds of ADO.NET helpers: one collects the rows of a DataTable whose state matches a flag
 * mask, handing back readable copies for deleted rows, and two map either an integer code or a
 * type name onto a SqlDbType value. Both mappings throw on any input they do not list, and the
 * name mapping lowercases with the invariant culture from ReflectionHelpers before matching.
 */
using System;
using System.Collections.Generic;
using System.Data;
using ReflectionHelpers;

// ReSharper disable once CheckNamespace
static class DataExtensions
{
  /// <summary>
  /// Builds the list eagerly in table order; matching non-deleted rows are the table's own rows,
  /// while deleted ones are copies that live in a separate cloned table.
  /// </summary>
  public static IEnumerable<DataRow> GetRowsByState(this DataTable @this, DataRowState state)
  {
    var rows = new List<DataRow>();
    // Created only when the first matching deleted row appears, so tables without matching
    // deletions never pay for the clone.
    DataTable deletedTable = null;

    foreach (var item in @this.Rows)
    {
      var row = (DataRow) item;

      // State is tested as a flag mask: passing Added | Deleted keeps rows in either state, and 0
      // keeps nothing. The else below pairs with the inner Deleted test, so rows failing this mask
      // are skipped.
      if ((row.RowState & state) != 0)
        if (row.RowState == DataRowState.Deleted)
        {
          if (deletedTable == null)
            deletedTable = @this.Clone();

          // ImportRow carries the Deleted state and original values over; RejectChanges then
          // returns the copy to Unchanged so its column values can be read, which a Deleted row
          // does not allow.
          deletedTable.ImportRow(row);
          var dr = deletedTable.Rows[deletedTable.Rows.Count - 1];
          dr.RejectChanges();
          rows.Add(dr);
        }
        else
          rows.Add((DataRow) item);
    }

    return rows;
  }

  public static SqlDbType ToSqlDbTypeFromCode(this int @this)
  {
    // Several codes share a result, as 106 and 108 both give Decimal; any unlisted code throws.
    switch (@this)
    {
      case 34: return SqlDbType.Image;
      case 35: return SqlDbType.Text;
      case 36: return SqlDbType.UniqueIdentifier;
      case 40: return SqlDbType.Date;
      case 41: return SqlDbType.Time;
      case 42: return SqlDbType.DateTime2;
      case 43: return SqlDbType.DateTimeOffset;
      case 48: return SqlDbType.TinyInt;
      case 52: return SqlDbType.SmallInt;
      case 56: return SqlDbType.Int;
      case 58: return SqlDbType.SmallDateTime;
      case 59: return SqlDbType.Real;
      case 60: return SqlDbType.Money;
      case 61: return SqlDbType.DateTime;
      case 62: return SqlDbType.Float;
      case 98: return SqlDbType.Variant;
      case 99: return SqlDbType.NText;
      case 104: return SqlDbType.Bit;
      case 106: return SqlDbType.Decimal;
      case 108: return SqlDbType.Decimal;
      case 122: return SqlDbType.SmallMoney;
      case 127: return SqlDbType.BigInt;
      case 165: return SqlDbType.VarBinary;
      case 167: return SqlDbType.VarChar;
      case 173: return SqlDbType.Binary;
      case 175: return SqlDbType.Char;
      case 189: return SqlDbType.Timestamp;
      case 231: return SqlDbType.NVarChar;
      case 239: return SqlDbType.NChar;
      case 240: return SqlDbType.Udt;
      case 241: return SqlDbType.Xml;
      default:
        throw new Exception(string.Format(
          "Unsupported Type: {0}. Please let us know about this type and we will support it: sales@vendor.example", @this));
    }
  }

  public static SqlDbType ToSqlDbTypeFromName(this string @this)
  {
    // Matching ignores case, so "NVARCHAR" gives NVarChar; aliases collapse, with numeric giving
    // Decimal, sysname giving NVarChar, and hierarchyid, geometry and geography all giving Udt. A
    // null name fails in the lowercasing call before the switch.
    switch (@this.ToLower_InvariantCulture_Core())
    {
      case "image": return SqlDbType.Image;
      case "text": return SqlDbType.Text;
      case "uniqueidentifier": return SqlDbType.UniqueIdentifier;
      case "date": return SqlDbType.Date;
      case "time": return SqlDbType.Time;
      case "datetime2": return SqlDbType.DateTime2;
      case "datetimeoffset": return SqlDbType.DateTimeOffset;
      case "tinyint": return SqlDbType.TinyInt;
      case "smallint": return SqlDbType.SmallInt;
      case "int": return SqlDbType.Int;
      case "smalldatetime": return SqlDbType.SmallDateTime;
      case "real": return SqlDbType.Real;
      case "money": return SqlDbType.Money;
      case "datetime": return SqlDbType.DateTime;
      case "float": return SqlDbType.Float;
      case "sql_variant": return SqlDbType.Variant;
      case "ntext": return SqlDbType.NText;
      case "bit": return SqlDbType.Bit;
      case "decimal": return SqlDbType.Decimal;
      case "numeric": return SqlDbType.Decimal;
      case "smallmoney": return SqlDbType.SmallMoney;
      case "bigint": return SqlDbType.BigInt;
      case "varbinary": return SqlDbType.VarBinary;
      case "varchar": return SqlDbType.VarChar;
      case "binary": return SqlDbType.Binary;
      case "char": return SqlDbType.Char;
      case "timestamp": return SqlDbType.Timestamp;
      case "nvarchar": return SqlDbType.NVarChar;
      case "sysname": return SqlDbType.NVarChar;
      case "nchar": return SqlDbType.NChar;
      case "hierarchyid": return SqlDbType.Udt;
      case "geometry": return SqlDbType.Udt;
      case "geography": return SqlDbType.Udt;
      case "xml": return SqlDbType.Xml;

      default:
        throw new Exception(string.Format(
          "Unsupported Type: {0}. Please let us know about this type and we will support it: sales@vendor.example", @this));
    }
  }
}
