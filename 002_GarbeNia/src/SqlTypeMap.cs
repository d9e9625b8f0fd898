/*
 * Holds static lookup tables for building SQL Server column types: CLR types map to bracketed type
 * names, and bare type names map to default size suffixes. The static constructor fills all three
 * tables once, before any member is first used.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.Common;

#nullable disable
internal class SqlTypeMap
{
  /// <summary>
  /// Lookups need exact types, so nullable or unlisted types such as ushort are absent. Both char
  /// and char[] map to [CHAR].
  /// </summary>
  internal static Dictionary<Type, string> SqlTypeNames;
  internal static Dictionary<string, string> SqlTypeSizes;
  internal static List<string> UnsizedSqlTypes;

  static SqlTypeMap()
  {
    SqlTypeMap.SqlTypeNames = new Dictionary<Type, string>()
    {
      {
        typeof (long),
        "[BIGINT]"
      },
      {
        typeof (byte[]),
        "[VARBINARY]"
      },
      {
        typeof (bool),
        "[BIT]"
      },
      {
        typeof (char),
        "[CHAR]"
      },
      {
        typeof (char[]),
        "[CHAR]"
      },
      {
        typeof (DateTime),
        "[DATETIME2]"
      },
      {
        typeof (DateTimeOffset),
        "[DATETIMEOFFSET]"
      },
      {
        typeof (Decimal),
        "[DECIMAL]"
      },
      {
        typeof (double),
        "[FLOAT]"
      },
      {
        typeof (int),
        "[INT]"
      },
      {
        typeof (string),
        "[NVARCHAR]"
      },
      {
        typeof (float),
        "[REAL]"
      },
      {
        typeof (short),
        "[SMALLINT]"
      },
      {
        typeof (object),
        "[SQL_VARIANT]"
      },
      {
        typeof (TimeSpan),
        "[TIME]"
      },
      {
        typeof (byte),
        "[TINYINT]"
      },
      {
        typeof (Guid),
        "[UNIQUEIDENTIFIER]"
      }
    };
    // Keys are unbracketed and case-sensitive, so a SqlTypeNames value needs its brackets removed
    // first. For example, string gives [NVARCHAR], whose bare name NVARCHAR has the size (max).
    SqlTypeMap.SqlTypeSizes = new Dictionary<string, string>()
    {
      {
        "CHAR",
        "(8000)"
      },
      {
        "DECIMAL",
        "(38,19)"
      },
      {
        "NVARCHAR",
        "(max)"
      },
      {
        "VARCHAR",
        "(max)"
      },
      {
        "VARBINARY",
        "(max)"
      }
    };
    // Lists a type name that takes no size suffix.
    SqlTypeMap.UnsizedSqlTypes = new List<string>() { "ROWVERSION" };
  }
}
