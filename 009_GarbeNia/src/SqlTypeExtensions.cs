/*
 * Translates DataTable rows and column type descriptions into SqlDbType terms. SelectRowsByState
 * picks rows whose state matches a flag mask and returns deleted rows as readable copies. The two
 * converters map an integer code or a type name onto SqlDbType, folding several inputs onto one
 * value and throwing on anything unlisted.
 */
using System;
using System.Collections.Generic;
using System.Data;
using GarbeNia.Internal;

internal static class SqlTypeExtensions
  {
    /// <summary>
    /// Builds the result eagerly. Example: with rowState = Added | Deleted over rows Added,
    /// Unchanged, Deleted, the list holds the original Added row and a copy of the Deleted row.
    /// </summary>
    public static IEnumerable<DataRow> SelectRowsByState(this DataTable @this, DataRowState rowState)
    {
      // Cloned only on the first matching deleted row and reused after that, so a mask without
      // Deleted never clones the table.
      DataTable dataTable = null;
      List<DataRow> dataRowList = new List<DataRow>();
      foreach (DataRow row in @this.Rows)
      {
        // rowState is a flag mask, so several states can be asked for at once; a mask of 0 yields
        // an empty list.
        if ((row.RowState & rowState) != 0)
        {
          // A deleted row's current values cannot be read, so it is copied into the clone rather
          // than returned as is.
          if (row.RowState == DataRowState.Deleted)
          {
            if (dataTable == null)
              dataTable = @this.Clone();
            dataTable.ImportRow(row);
            DataRow dr = dataTable.Rows[dataTable.Rows.Count - 1];
            // Rolls the copy back to its original values, leaving it Unchanged so its data can be
            // read; the source row stays Deleted.
            dr.RejectChanges();
            dataRowList.Add(dr);
          }
          else
            dataRowList.Add(row);
        }
      }
      return dataRowList;
    }

    /// <summary>
    /// Codes outside the listed cases throw; codes 106 and 108 both give Decimal, and 231 and 244
    /// both give NVarChar.
    /// </summary>
    public static SqlDbType ToSqlDbTypeFromCode(this int @this)
    {
      switch (@this)
      {
        case 34:
          return SqlDbType.Image;
        case 35:
          return SqlDbType.Text;
        case 36:
          return SqlDbType.UniqueIdentifier;
        case 40:
          return SqlDbType.Date;
        case 41:
          return SqlDbType.Time;
        case 42:
          return SqlDbType.DateTime2;
        case 43:
          return SqlDbType.DateTimeOffset;
        case 48:
          return SqlDbType.TinyInt;
        case 52:
          return SqlDbType.SmallInt;
        case 56:
          return SqlDbType.Int;
        case 58:
          return SqlDbType.SmallDateTime;
        case 59:
          return SqlDbType.Real;
        case 60:
          return SqlDbType.Money;
        case 61:
          return SqlDbType.DateTime;
        case 62:
          return SqlDbType.Float;
        case 98:
          return SqlDbType.Variant;
        case 99:
          return SqlDbType.NText;
        case 104:
          return SqlDbType.Bit;
        case 106:
          return SqlDbType.Decimal;
        case 108:
          return SqlDbType.Decimal;
        case 122:
          return SqlDbType.SmallMoney;
        case 127:
          return SqlDbType.BigInt;
        case 165:
          return SqlDbType.VarBinary;
        case 167:
          return SqlDbType.VarChar;
        case 173:
          return SqlDbType.Binary;
        case 175:
          return SqlDbType.Char;
        case 189:
          return SqlDbType.Timestamp;
        case 231:
          return SqlDbType.NVarChar;
        case 239:
          return SqlDbType.NChar;
        case 240:
          return SqlDbType.Udt;
        case 241:
          return SqlDbType.Xml;
        case 244:
          return SqlDbType.NVarChar;
        default:
          throw new Exception(string.Format("Unsupported Type: {0}. Please let us know about this type and we will support it: support@bulkvendor.example", @this));
      }
    }

    /// <summary>
    /// Matching ignores letter case only as far as ToLower_InvariantCulture_Core lowers the input;
    /// unlisted names throw, quoting the name as passed in.
    /// </summary>
    public static SqlDbType ToSqlDbTypeFromName(this string @this)
    {
      string lowerInvariantCoreInline = @this.ToLower_InvariantCulture_Core();
      switch (lowerInvariantCoreInline)
      {
        case "image":
          return SqlDbType.Image;
        case "text":
          return SqlDbType.Text;
        case "uniqueidentifier":
          return SqlDbType.UniqueIdentifier;
        case "date":
          return SqlDbType.Date;
        case "time":
          return SqlDbType.Time;
        case "datetime2":
          return SqlDbType.DateTime2;
        case "datetimeoffset":
          return SqlDbType.DateTimeOffset;
        case "tinyint":
          return SqlDbType.TinyInt;
        case "smallint":
          return SqlDbType.SmallInt;
        case "int":
          return SqlDbType.Int;
        case "smalldatetime":
          return SqlDbType.SmallDateTime;
        case "real":
          return SqlDbType.Real;
        case "money":
          return SqlDbType.Money;
        case "datetime":
          return SqlDbType.DateTime;
        case "float":
          return SqlDbType.Float;
        case "sql_variant":
          return SqlDbType.Variant;
        case "ntext":
          return SqlDbType.NText;
        case "bit":
          return SqlDbType.Bit;
        case "decimal":
          return SqlDbType.Decimal;
        // numeric is treated as an alias of decimal, so both yield Decimal.
        case "numeric":
          return SqlDbType.Decimal;
        case "smallmoney":
          return SqlDbType.SmallMoney;
        case "bigint":
          return SqlDbType.BigInt;
        case "varbinary":
          return SqlDbType.VarBinary;
        case "varchar":
          return SqlDbType.VarChar;
        case "binary":
          return SqlDbType.Binary;
        case "char":
          return SqlDbType.Char;
        case "timestamp":
          return SqlDbType.Timestamp;
        case "nvarchar":
          return SqlDbType.NVarChar;
        // sysname and json both come back as NVarChar, so the result alone cannot tell them apart
        // from nvarchar.
        case "sysname":
          return SqlDbType.NVarChar;
        case "nchar":
          return SqlDbType.NChar;
        case "hierarchyid":
          return SqlDbType.Udt;
        case "geometry":
          return SqlDbType.Udt;
        case "geography":
          return SqlDbType.Udt;
        case "xml":
          return SqlDbType.Xml;
        case "json":
          return SqlDbType.NVarChar;
        default:
          throw new Exception(string.Format("Unsupported Type: {0}. Please let us know about this type and we will support it: support@bulkvendor.example", @this));
      }
    }
  }
