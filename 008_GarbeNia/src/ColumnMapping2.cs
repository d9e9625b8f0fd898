/*
 * Holds the settings for one column mapping as plain fields, with no behavior of its own. It pairs
 * names and table names as first and second values and carries a file name, the database column, a
 * direction and a value accessor. For number and date casts and for overflow, it keeps matching
 * flags for the source side and the destination side.
 */
using System.Data.Common;
using GarbeNia;
using GarbeNia.Internal.InformationSchema;

/// <summary>
/// Represents the column mapping used for the bulk operation.
/// </summary>
internal class ColumnMapping2
{
    /// <summary>
    /// Defaults to -1, which lies outside the range of zero-based positions.
    /// </summary>
    public int Order = -1;

    internal ColumnMapping clone;

    internal bool isSourcePropertyModified;

    internal string sourceNameFirst;

    internal string sourceNameSecond;

    internal string fileName;

    internal Column dbColumn;

    internal string tableNameFirst;

    internal string tableNameSecond;

    internal ColumnMappingDirectionType direction;

    internal bool sourceIsInputStyleSet;
    internal bool destinationIsInputStyleSet;
    internal bool sourceIsStringEmptyToNull;
    internal bool destinationIsStringEmptyToNull;

    internal ValueAccessor valueAccessor;

    internal bool sourceIsCastNumberType;
    internal bool destinationIsCastNumberType;
    internal bool sourceIsCastNullableNumberType;
    internal bool destinationIsCastNullableNumberType;

    /// <summary>
    /// Overflow flags come in threes on each side, for dates and for numbers: a general flag plus
    /// ToMax and ToMin variants.
    /// </summary>
    internal bool sourceIsCastDateTimeOverflow;
    internal bool sourceIsCastDateTimeOverflowToMax;
    internal bool sourceIsCastDateTimeOverflowToMin;
    internal bool destinationIsCastDateTimeOverflow;
    internal bool destinationIsCastDateTimeOverflowToMax;
    internal bool destinationIsCastDateTimeOverflowToMin;

    internal bool sourceIsCastNumberOverflow;
    internal bool sourceIsCastNumberOverflowToMax;
    internal bool sourceIsCastNumberOverflowToMin;
    internal bool destinationIsCastNumberOverflow;
    internal bool destinationIsCastNumberOverflowToMax;
    internal bool destinationIsCastNumberOverflowToMin;
}
