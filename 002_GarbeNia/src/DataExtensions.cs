/*
 * Provides extension helpers for bulk data work. They collect the rows of a DataTable that match a
 * row-state mask, with deleted rows returned in a readable copy, and they map SQL type identifiers
 * to SqlDbType. One mapping takes a numeric type code and the other takes a type name. Both
 * mappings throw on any input they do not recognize, and the methods share no state.
 */
using System;
using System.Collections.Generic;
using System.Data;
using GarbeNia.Internal;

internal static class DataExtensions
{
    /// <summary>
    /// Builds and returns a fresh list rather than a lazy sequence, so the result does not track
    /// later changes to the table's Rows collection. rowState is a flags mask, so passing Added |
    /// Modified returns rows in either state.
    /// </summary>
    public static IEnumerable<DataRow> FilterRows(this DataTable dataTable, DataRowState rowState)
    {
        // Created at most once per call, and only if a deleted row is found, so a table with no
        // deleted rows never gets cloned.
        DataTable deletedRowsTable = null;
        var rows = new List<DataRow>();
        foreach (var dataRow in dataTable.Rows)
        {
            var that = dataRow as DataRow;
            // Keeps a row only when its state shares a bit with the mask. With a mask of Deleted,
            // an Unchanged row gives 0 and is skipped.
            if ((that.RowState & rowState) == 0)
            {
                continue;
            }

            // A deleted row's current values cannot be read, so it is copied to a side table and
            // restored there instead of being returned directly.
            if (that.RowState == DataRowState.Deleted)
            {
                if (deletedRowsTable == null)
                {
                    // Clone copies the schema but no rows, so imported rows keep the same columns
                    // and the source table is left untouched.
                    deletedRowsTable = dataTable.Clone();
                }

                // ImportRow keeps the row's state and its original and current values, so the copy
                // arrives still marked Deleted.
                deletedRowsTable.ImportRow(that);

                // ImportRow appends the copy, so the last row of the side table is the one just
                // imported.
                var row = deletedRowsTable.Rows[deletedRowsTable.Rows.Count - 1];

                // Rejecting changes on a Deleted row puts it back to Unchanged with its original
                // values, which makes its fields readable. The source row stays deleted.
                row.RejectChanges();

                // This row belongs to the cloned table, not to dataTable. Edits to it do not reach
                // the source, and its RowState now reads Unchanged rather than Deleted.
                rows.Add(row);
            }
            else
            {
                rows.Add(that);
            }
        }

        return rows;
    }

    /// <summary>
    /// Maps a numeric type code to SqlDbType through a fixed table, with the type named in each
    /// case comment. Some codes share a target: 106 and 108 both give Decimal.
    /// </summary>
    public static SqlDbType ToSqlDbTypeFromCode(this int that)
    {
        switch (that)
        {
            case 34: // Image
                return SqlDbType.Image;

            case 35: // Text
                return SqlDbType.Text;

            case 36: // Guid
                return SqlDbType.UniqueIdentifier;

            case 40: // Date
                return SqlDbType.Date;

            case 41: // Time
                return SqlDbType.Time;

            case 42: // DateTime2
                return SqlDbType.DateTime2;

            case 43: // DateTimeOffset
                return SqlDbType.DateTimeOffset;

            case 48: // TinyInt
                return SqlDbType.TinyInt;

            case 52: // SmallInt
                return SqlDbType.SmallInt;

            case 56: // Int
                return SqlDbType.Int;

            case 58: // SmallDateTime
                return SqlDbType.SmallDateTime;

            case 59: // Real
                return SqlDbType.Real;

            case 60: // Money
                return SqlDbType.Money;

            case 61: // DateTime
                return SqlDbType.DateTime;

            case 62: // Float
                return SqlDbType.Float;

            case 98: // Variant
                return SqlDbType.Variant;

            case 99: // NText
                return SqlDbType.NText;

            case 104: // Bit
                return SqlDbType.Bit;

            case 106: // Decimal
                return SqlDbType.Decimal;

            case 108: // Decimal
                return SqlDbType.Decimal;

            case 122: // SmallMoney
                return SqlDbType.SmallMoney;

            case 127: // BigInt
                return SqlDbType.BigInt;

            case 165: // VarBinary
                return SqlDbType.VarBinary;

            case 167: // VarChar
                return SqlDbType.VarChar;

            case 173: // Binary
                return SqlDbType.Binary;

            case 175: // Char
                return SqlDbType.Char;

            case 189: // Timestamp
                return SqlDbType.Timestamp;

            case 231: // NVarChar
                return SqlDbType.NVarChar;

            case 239: // NChar
                return SqlDbType.NChar;

            // A single code covers both spatial types, and both come back as Udt, so the caller
            // cannot tell them apart from the result.
            case 240: // Geography & Geometry
                return SqlDbType.Udt;

            case 241: // XML
                return SqlDbType.Xml;

            // JSON has no SqlDbType member of its own and is sent as NVarChar.
            case 244: // JSON
                return SqlDbType.NVarChar;

            default:
                // Any code not listed above, including 0 or a negative number, raises a plain
                // Exception whose message holds the code.
                throw new Exception(string.Format("Unsupported Type: {0}. Please let us know about this type and we will support it: sales@bulkvendor.example", that));
        }
    }

    /// <summary>
    /// Matches a type name without regard to case by first switching on its length and then on one
    /// distinguishing character. Only then is the full string compared. A name with a size suffix,
    /// such as "varchar(50)", matches no case and throws.
    /// </summary>
    public static SqlDbType ToSqlDbTypeFromName(this string that)
    {
        // Lower-casing first lets "NVarChar" and "nvarchar" take the same path. Every later
        // comparison is against a lower-case literal.
        var value = that.ToLower_InvariantCulture_Core();

        // If the lowered value is null, the switch is skipped and the method falls through to the
        // exception at the end.
        if (value != null)
        {
            // The length picks a bucket, and the index checked inside it is chosen so that each
            // name in that bucket differs at that position. For example, "datetime" has length 8,
            // its first char 'd' leads to the datetime check, and the result is DateTime.
            switch (value.Length)
            {
                case 4:
                    switch (value[0])
                    {
                        case 'c': // char
                            if (value == "char")
                            {
                                return SqlDbType.Char;
                            }
                            break;

                        case 't': // text, time
                            if (value == "text")
                            {
                                return SqlDbType.Text;
                            }
                            if (value == "time")
                            {
                                return SqlDbType.Time;
                            }
                            break;

                        case 'r': // real
                            if (value == "real")
                            {
                                return SqlDbType.Real;
                            }
                            break;

                        case 'd': // date
                            if (value == "date")
                            {
                                return SqlDbType.Date;
                            }
                            break;

                        case 'j': // json
                            if (value == "json")
                            {
                                return SqlDbType.NVarChar;
                            }
                            break;
                    }
                    break;

                // The five-letter names share first letters ("nchar" and "ntext"), so the second
                // character separates them: 'c', 't', 'l', 'm' and 'o'.
                case 5:
                    switch (value[1])
                    {
                        case 'c': // nchar
                            if (value == "nchar")
                            {
                                return SqlDbType.NChar;
                            }
                            break;

                        case 't': // ntext
                            if (value == "ntext")
                            {
                                return SqlDbType.NText;
                            }
                            break;

                        case 'l': // float
                            if (value == "float")
                            {
                                return SqlDbType.Float;
                            }
                            break;

                        case 'm': // image
                            if (value == "image")
                            {
                                return SqlDbType.Image;
                            }
                            break;

                        case 'o': // money
                            if (value == "money")
                            {
                                return SqlDbType.Money;
                            }
                            break;
                    }
                    break;

                // "bigint" and "binary" share their first two letters, so the third character ('g'
                // or 'n') tells them apart.
                case 6:
                    switch (value[2])
                    {
                        case 'g': // bigint
                            if (value == "bigint")
                            {
                                return SqlDbType.BigInt;
                            }
                            break;

                        case 'n': // binary
                            if (value == "binary")
                            {
                                return SqlDbType.Binary;
                            }
                            break;
                    }
                    break;

                case 7:
                    switch (value[0])
                    {
                        case 't': // tinyint
                            if (value == "tinyint")
                            {
                                return SqlDbType.TinyInt;
                            }
                            break;

                        case 'd': // decimal
                            if (value == "decimal")
                            {
                                return SqlDbType.Decimal;
                            }
                            break;

                        // "numeric" is treated as a synonym and gives the same Decimal as
                        // "decimal".
                        case 'n': // numeric
                            if (value == "numeric")
                            {
                                return SqlDbType.Decimal;
                            }
                            break;

                        case 'v': // varchar
                            if (value == "varchar")
                            {
                                return SqlDbType.VarChar;
                            }
                            break;

                        // "sysname" maps to NVarChar rather than to a type of its own.
                        case 's': // sysname
                            if (value == "sysname")
                            {
                                return SqlDbType.NVarChar;
                            }
                            break;
                    }
                    break;

                case 8:
                    switch (value[0])
                    {
                        case 's': // smallint
                            if (value == "smallint")
                            {
                                return SqlDbType.SmallInt;
                            }
                            break;

                        case 'd': // datetime
                            if (value == "datetime")
                            {
                                return SqlDbType.DateTime;
                            }
                            break;

                        case 'n': // nvarchar
                            if (value == "nvarchar")
                            {
                                return SqlDbType.NVarChar;
                            }
                            break;

                        case 'g': // geometry
                            if (value == "geometry")
                            {
                                return SqlDbType.Udt;
                            }
                            break;
                    }
                    break;

                // Three-letter names are checked here, after longer buckets. Order among cases
                // does not matter because each length goes to exactly one bucket.
                case 3:
                    switch (value[0])
                    {
                        case 'i': // int
                            if (value == "int")
                            {
                                return SqlDbType.Int;
                            }
                            break;

                        case 'b': // bit
                            if (value == "bit")
                            {
                                return SqlDbType.Bit;
                            }
                            break;

                        case 'x': // xml
                            if (value == "xml")
                            {
                                return SqlDbType.Xml;
                            }
                            break;
                    }
                    break;

                case 9:
                    switch (value[0])
                    {
                        case 'd': // datetime2
                            if (value == "datetime2")
                            {
                                return SqlDbType.DateTime2;
                            }
                            break;

                        case 'v': // varbinary
                            if (value == "varbinary")
                            {
                                return SqlDbType.VarBinary;
                            }
                            break;

                        case 't': // timestamp
                            if (value == "timestamp")
                            {
                                return SqlDbType.Timestamp;
                            }
                            break;

                        case 'g': // geography
                            if (value == "geography")
                            {
                                return SqlDbType.Udt;
                            }
                            break;
                    }
                    break;

                // Both eleven-letter names differ in their first char: "hierarchyid" gives Udt and
                // "sql_variant" gives Variant.
                case 11:
                    switch (value[0])
                    {
                        case 'h': // hierarchyid
                            if (value == "hierarchyid")
                            {
                                return SqlDbType.Udt;
                            }
                            break;

                        case 's': // sql_variant
                            if (value == "sql_variant")
                            {
                                return SqlDbType.Variant;
                            }
                            break;
                    }
                    break;

                // Lengths 13, 14 and 16 each hold a single name, so no inner switch on a character
                // is needed.
                case 14:
                    if (value == "datetimeoffset")
                    {
                        return SqlDbType.DateTimeOffset;
                    }
                    break;

                case 13:
                    if (value == "smalldatetime")
                    {
                        return SqlDbType.SmallDateTime;
                    }
                    break;

                case 16:
                    if (value == "uniqueidentifier")
                    {
                        return SqlDbType.UniqueIdentifier;
                    }
                    break;

                case 10:
                    if (value == "smallmoney")
                    {
                        return SqlDbType.SmallMoney;
                    }
                    break;
            }
        }

        // Reached for an unknown length, a bucket character with no case, a failed full-string
        // match, or a null lowered value. The exception message contains the original, unlowered
        // argument.
        throw new Exception(string.Format("Unsupported Type: {0}. Please let us know about this type and we will support it: sales@bulkvendor.example", that));
    }
}
